/*
 * One participant of a stored document. The serialized members round-trip through the bes_data
 * json column, where RespondBulkCustomerRequest fills the Reply fields, MarkPolicyDifference and
 * FundChoice from the service's answer. The JsonIgnore members are never read from or written to
 * that JSON, so they hold only values set in memory.
 */
using Newtonsoft.Json;

namespace SelraBex.Lib.DataModel
{
    /// <summary>
    /// A participant of a file with the answer of the BES service; the ignored members are worked out by UsersDialog.
    /// </summary>
    public class CustomerInfo
    {
        public string CustomerGuid { get; set; }
        public string NameSurname { get; set; }
        public string IdentityNumber { get; set; }
        public string CustomerRegistrationNumber { get; set; }
        public string CompanyRegistrationNumber { get; set; }
        public int PolicyStatus { get; set; }
        public int? FundChoice { get; set; }
        /// <summary>
        /// The service's status code; it is 0 when no reply matched this participant's identity
        /// number.
        /// </summary>
        public int ReplyPolicyStatus { get; set; }
        public string ReplyQuitDate { get; set; }
        public int ReplyTablePolicyStatus { get; set; }
        public int MarkPolicyDifference { get; set; }

        [JsonIgnore] public int TablePolicyStatus { get; set; }
        [JsonIgnore] public int TableEndReason { get; set; }
        [JsonIgnore] public string TableEndReasonDesc { get; set; }
        [JsonIgnore] public string TableSyncDate { get; set; }
        [JsonIgnore] public string TableBegDate { get; set; }
        [JsonIgnore] public string TableEndDate { get; set; }
        [JsonIgnore] public int TableId { get; set; }
        [JsonIgnore] public int MarkBackDownDifference { get; set; }
        [JsonIgnore] public string SyncDescription { get; set; }
        [JsonIgnore] public bool CanUpdateStatus { get; set; }
        [JsonIgnore] public bool CanEnableStatusControls { get; set; }
        [JsonIgnore] public bool CanShowStatusControls { get; set; }
    }
}
