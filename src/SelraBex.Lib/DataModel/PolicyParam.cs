using SelraBex.Lib.Enums;

namespace SelraBex.Lib.DataModel
{
    /// <summary>
    /// One group policy of BesParams.json and the service account it is sent with.
    /// </summary>
    public class PolicyParam
    {
        public string GroupPolicyNumber { get; set; }
        public BesFirmType FirmType { get; set; }
        public string Url { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
