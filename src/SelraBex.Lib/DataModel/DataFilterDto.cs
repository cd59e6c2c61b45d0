/*
 * Holds the search conditions for BesManager.GetAllBesData. An empty string, a zero year or month,
 * or a None value each means no condition.
 */
using SelraBex.Lib.Enums;

namespace SelraBex.Lib.DataModel
{
    public class DataFilterDto
    {
        public int Year { get; set; }
        public int Month { get; set; }
        public string Vkn { get; set; }
        public string FileName { get; set; }
        public string Firm { get; set; }
        public string IdentityNumber { get; set; }
        public string NameSurname { get; set; }
        public string GroupPolicyNo { get; set; }
        public string CollectionFileNumber { get; set; }
        public DataType DataType { get; set; }
        public ContType ContType { get; set; }
        public FileStatus FileStatus { get; set; }
        public PolicyStatus PolicyStatus { get; set; }

        /// <summary>
        /// When this is true, matching needs the document's participants, so the collection-only
        /// settings make every row fail.
        /// </summary>
        public bool HasDetailFilter => !string.IsNullOrEmpty(IdentityNumber) || !string.IsNullOrEmpty(NameSurname) || PolicyStatus != PolicyStatus.None;
    }
}
