/*
 * One bes_data row as BesManager.Read fills it: the row's columns plus its deserialized JSON
 * document. The document is null when the column is NULL, and it has no participants under the
 * collection-only settings.
 */
using System;

namespace SelraBex.Lib.DataModel
{
    /// <summary>
    /// A row of bes_data with its document.
    /// </summary>
    public class CompanyInfoDto
    {
        public int Id { get; set; }
        public string FileName { get; set; }
        public string FirmTaxNo { get; set; }
        public int? YearOfPer { get; set; }
        public int? MonthOfPer { get; set; }
        public byte DataType { get; set; }
        public DateTime? OperationDate { get; set; }
        public DateTime? AnsDate { get; set; }
        public DateTime? CreateDateTime { get; set; }
        public RequestCompanyInfo RequestCompanyInfo { get; set; }
    }
}
