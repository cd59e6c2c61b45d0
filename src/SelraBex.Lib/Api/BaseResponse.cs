namespace SelraBex.Lib.Api
{
    public class BaseResponse
    {
        public bool Success { get; set; }
        public string ErrorDescription { get; set; }
    }

    /// <summary>
    /// What the query of a sent file returns: the service's validation lines, one a line.
    /// </summary>
    public class BulkCustomerResponse : BaseResponse
    {
        public string Validations { get; set; }
    }
}
