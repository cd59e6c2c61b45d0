using System.Collections.Generic;

namespace SelraBex.Lib.DataModel
{
    /// <summary>
    /// The document of a file (bes_data.json): its collection part and its participants.
    /// </summary>
    public class RequestCompanyInfo
    {
        public string GroupPolicyNumber { get; set; }
        public string CollectionFileNumber { get; set; }
        public List<CustomerInfo> CustomerInfo { get; set; }
    }
}
