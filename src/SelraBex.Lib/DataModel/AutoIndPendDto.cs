using System;

namespace SelraBex.Lib.DataModel
{
    /// <summary>
    /// A row of the employer's participant table auto_ind_pend.
    /// </summary>
    public class AutoIndPendDto
    {
        public int Id { get; set; }
        public string PerCode { get; set; }
        public int? Status { get; set; }
        public int? EndReason { get; set; }
        public string EndReasonDesc { get; set; }
        public DateTime? BegDate { get; set; }
        public DateTime? EndDate { get; set; }
        public DateTime? SyncDate { get; set; }
    }
}
