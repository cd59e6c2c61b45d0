namespace SelraBex.Lib.DataModel
{
    public class UserDialogFilterDto
    {
        public string NameSurname { get; set; }
        public string IdentityNumber { get; set; }
        public int? FundChoice { get; set; }
        public int? PolicyStatus { get; set; }
    }
}
