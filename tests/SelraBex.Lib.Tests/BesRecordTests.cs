using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Npgsql;
using SelraBex.Lib.Core;
using SelraBex.Lib.DataModel;
using SelraBex.Lib.Enums;
using Xunit;
using static SelraBex.Lib.Tests.TestDatabase;

namespace SelraBex.Lib.Tests
{
    /// <summary>
    /// MainWindow's jobs on bes_data: the start's database check, the list and its filters, participants, JSON, delete.
    /// </summary>
    public class BesRecordTests
    {
        public BesRecordTests()
        {
            Reset();
        }

        [Fact]
        public void StartCheckConnectsToTheDatabaseAndGivesTheReasonWhenItCannot()
        {
            var validator = new BesParamsValidator();
            validator.ValidateDbConnection();
            Assert.True(BesParams.CanConnectToDb);
            Assert.Equal(string.Empty, validator.ErrMessages);

            BesParams.ConnectionString = new NpgsqlConnectionStringBuilder(ConnectionString) { Password = "wrong" }.ConnectionString;
            validator = new BesParamsValidator();
            validator.ValidateDbConnection();
            Assert.False(BesParams.CanConnectToDb);
            Assert.True(BesParams.HasErrors);
            Assert.StartsWith("Veritabanı bağlantısı kurulamadı", validator.ErrMessages);
            Assert.Contains("password authentication failed", validator.ErrMessages);
        }

        [Fact]
        public void StartListsThePeriodsNewestFirstAndTheFilesOfTheNewest()
        {
            InsertFile("eski", "Selra", "1234567890", 2025, 12, 1, 1, Document("AV-1", "T1"));
            var first = InsertFile("kasim1", "Selra", "1234567890", 2026, 11, 1, 1, Document("AV-1", "T2", Customer("Ayşe Yılmaz", "10000000146")));
            InsertFile("ekim", "Selra", "1234567890", 2026, 10, 1, 1, Document("AV-1", "T3"));
            var second = InsertFile("kasim2", "Selra", "1234567890", 2026, 11, 1, 1, Document("AV-1", "T4"));

            var periods = BesManager.GetDistinctPeriods();
            Assert.Equal(new[] { "11/2026", "10/2026", "12/2025" }, periods.Select(p => p.PerStr));

            var newest = periods.First();
            var files = BesManager.GetAllInPeriod(newest.Year, newest.Month);
            Assert.Equal(new[] { second, first }, files.Select(f => f.Id));
            Assert.Equal("T2", files[1].RequestCompanyInfo.CollectionFileNumber);
            Assert.Null(files[1].RequestCompanyInfo.CustomerInfo);
        }

        [Fact]
        public void QueryKeepsOnlyTheFilesThatMatchEachFilter()
        {
            var a = InsertFile("AVV_Kasim", "Selra Yazılım", "1234567890", 2026, 11, 1, 1,
                Document("AV-100200", "TF-001", Customer("Ayşe Yılmaz", "10000000146", 1)));
            var b = InsertFile("KOC_Kasim", "Deniz Gıda", "9876543210", 2026, 11, 2, 2,
                Document("KA-300400", "TF-002", Customer("Mehmet Kaya", "20000000292", 3)), operationDate: DateTime.Today);
            var c = InsertFile("AVV_Ekim", "Selra Yazılım", "1234567890", 2026, 10, 1, 2,
                Document("AV-100200", "TF-003", Customer("Ayşe Demir", "30000000338", 2)), DateTime.Today.AddDays(-3), DateTime.Today);

            IEnumerable<int> Ids(DataFilterDto filter)
            {
                var settings = filter.HasDetailFilter ? BesParams.DefaultJsonSerializerSettings : BesParams.TahsilatOnlyJsonSerializerSettings;
                return BesManager.GetAllBesData(filter, settings).Select(x => x.Id);
            }

            Assert.Equal(new[] { c, b, a }, Ids(new DataFilterDto()));
            Assert.Equal(new[] { b, a }, Ids(new DataFilterDto { Year = 2026, Month = 11 }));
            Assert.Equal(new[] { b }, Ids(new DataFilterDto { Vkn = "98765" }));
            Assert.Equal(new[] { c, a }, Ids(new DataFilterDto { FileName = "avv" }));
            Assert.Equal(new[] { c, a }, Ids(new DataFilterDto { Firm = "selra" }));
            Assert.Equal(new[] { b }, Ids(new DataFilterDto { DataType = (DataType)BesDataType.GroupPension }));
            Assert.Equal(new[] { c, b }, Ids(new DataFilterDto { ContType = (ContType)2 }));
            Assert.Equal(new[] { a }, Ids(new DataFilterDto { FileStatus = FileStatus.Waiting }));
            Assert.Equal(new[] { b }, Ids(new DataFilterDto { FileStatus = FileStatus.Sent }));
            Assert.Equal(new[] { c }, Ids(new DataFilterDto { FileStatus = FileStatus.Answered }));
            Assert.Equal(new[] { b }, Ids(new DataFilterDto { GroupPolicyNo = "ka-300" }));
            Assert.Equal(new[] { c }, Ids(new DataFilterDto { CollectionFileNumber = "TF-003" }));
            Assert.Equal(new[] { a }, Ids(new DataFilterDto { IdentityNumber = "1000000" }));
            Assert.Equal(new[] { c, a }, Ids(new DataFilterDto { NameSurname = "AYŞE" }));
            Assert.Equal(new[] { b }, Ids(new DataFilterDto { PolicyStatus = (PolicyStatus)BesPolicyStatus.Pasif }));
            Assert.Equal(new[] { a }, Ids(new DataFilterDto { NameSurname = "ayşe", Year = 2026, Month = 11 }));
        }

        [Fact]
        public void ClientInstallSeesOnlyItsOwnFirm()
        {
            var own = InsertFile("own", "Selra", "1234567890", 2026, 11, 1, 1, Document("AV-1", "T1"));
            InsertFile("other", "Deniz", "9876543210", 2026, 12, 1, 1, Document("AV-1", "T2"));
            BesParams.Vkn = "1234567890";

            Assert.Equal(new[] { "11/2026" }, BesManager.GetDistinctPeriods().Select(p => p.PerStr));
            Assert.Equal(new[] { own }, BesManager.GetAllBesData(new DataFilterDto(), BesParams.TahsilatOnlyJsonSerializerSettings).Select(x => x.Id));
            Assert.Empty(BesManager.GetAllBesData(new DataFilterDto { Vkn = "9876543210" }, BesParams.TahsilatOnlyJsonSerializerSettings));
        }

        [Fact]
        public void ParticipantsOfAFileComeWithItsDocumentAndNotOnceItIsDeleted()
        {
            var id = InsertFile("kasim", "Selra", "1234567890", 2026, 11, 1, 1,
                Document("AV-100200", "TF-001", Customer("Ayşe Yılmaz", "10000000146"), Customer("Mehmet Kaya", "20000000292")));

            var record = BesManager.GetSingle(id, BesParams.DefaultJsonSerializerSettings);
            Assert.Equal("1234567890", record.FirmTaxNo);
            Assert.Equal((byte)BesDataType.AutomaticEnrollment, record.DataType);
            Assert.Equal(new[] { "Ayşe Yılmaz", "Mehmet Kaya" }, record.RequestCompanyInfo.CustomerInfo.Select(c => c.NameSurname));

            Execute($"DELETE FROM bes_data WHERE id = {id}");
            Assert.Null(BesManager.GetSingle(id, BesParams.DefaultJsonSerializerSettings));
        }

        [Fact]
        public void JsonDownloadGivesTheStoredBytes()
        {
            var id = InsertFile("kasim", "Selra", "1234567890", 2026, 11, 1, 1, Document("AV-100200", "TF-001", Customer("Ayşe Yılmaz", "10000000146")));

            BesManager.GetJsonBytes(id, out var bytes);
            Assert.Equal((byte[])Scalar($"SELECT json FROM bes_data WHERE id = {id}"), bytes);
            Assert.Contains("\"GroupPolicyNumber\":\"AV-100200\"", Encoding.UTF8.GetString(bytes));

            BesManager.GetJsonBytes(id + 1, out bytes);
            Assert.Null(bytes);
        }

        [Fact]
        public void DeleteRemovesTheFileAndFailsForOneThatIsGone()
        {
            var id = InsertFile("kasim", "Selra", "1234567890", 2026, 11, 1, 1, Document("AV-100200", "TF-001"));

            Assert.True(BesManager.Delete(id).Success);
            Assert.Empty(BesManager.GetAllInPeriod(2026, 11));

            var again = BesManager.Delete(id);
            Assert.False(again.Success);
            Assert.False(string.IsNullOrEmpty(again.ErrorDescription));
        }
    }
}
