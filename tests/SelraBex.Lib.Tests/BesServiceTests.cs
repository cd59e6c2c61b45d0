using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Loader;
using SelraBex.Lib.Core;
using SelraBex.Lib.DataModel;
using SelraBex.Lib.Enums;
using Xunit;
using static SelraBex.Lib.Tests.TestDatabase;

namespace SelraBex.Lib.Tests
{
    /// <summary>
    /// MainWindow's jobs with the BES service: the start's checks, "Gönder" and the row's "Sorgula", against the stand-in.
    /// </summary>
    public class BesServiceTests : IClassFixture<BesServiceFixture>
    {
        private const string TaxNumber = "1234567890";
        private readonly BesServiceFixture _service;

        public BesServiceTests(BesServiceFixture service)
        {
            _service = service;
            Reset();
            BesParams.PolicyParams = new List<PolicyParam> { Policy("AV-100200", _service.Url, "avivasa.pass") };
        }

        private static PolicyParam Policy(string groupPolicyNumber, string url, string password)
        {
            return new PolicyParam { GroupPolicyNumber = groupPolicyNumber, FirmType = BesFirmType.Avivasa, Url = url, UserName = "avivasa.user", Password = password };
        }

        private static int InsertAvivasaFile(params CustomerInfo[] customers)
        {
            return InsertFile("kasim", "Selra", TaxNumber, 2026, 11, 1, 1, Document("AV-100200", "TF-001", customers));
        }

        // BtnSend_OnClick: the stored bytes, login, send
        private static string Send(CompanyInfoDto file)
        {
            BesManager.GetJsonBytes(file.Id, out var bytes);
            var besApi = BesManager.GetApi(file.RequestCompanyInfo.GroupPolicyNumber, file.FirmTaxNo);
            var loginResult = BesManager.Login(besApi);
            if (!loginResult.Success)
                return loginResult.ErrorDescription;
            var result = BesManager.RequestBulkCustomerInfo(file.Id, bytes, besApi);
            return result.Success ? string.Empty : result.ErrorDescription;
        }

        private static CompanyInfoDto File(int id)
        {
            return BesManager.GetSingle(id, BesParams.DefaultJsonSerializerSettings);
        }

        [Fact]
        public void StartCheckTellsConnectedNoConnectionAndProxy()
        {
            var validator = new BesParamsValidator();
            validator.ValidateInternetConnection();
            Assert.Equal(ConnectionStatus.Connected, BesParams.ConnectionStatus);
            Assert.Equal(string.Empty, validator.ErrMessages);

            var closed = $"http://127.0.0.1:{BesServiceFixture.FreePort()}/";
            BesParams.PolicyParams = new List<PolicyParam> { Policy("AV-100200", closed, "avivasa.pass") };
            validator.ValidateInternetConnection();
            Assert.Equal(ConnectionStatus.NoConnection, BesParams.ConnectionStatus);
            Assert.Contains(closed, validator.ErrMessages);

            var systemProxy = HttpClient.DefaultProxy;
            HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:3128");
            try
            {
                validator = new BesParamsValidator();
                validator.ValidateInternetConnection();
                Assert.Equal(ConnectionStatus.ProxyExists, BesParams.ConnectionStatus);
            }
            finally
            {
                HttpClient.DefaultProxy = systemProxy;
            }
        }

        [Fact]
        public void PolicyCheckNamesWhatIsMissing()
        {
            BesParams.PolicyParams = new List<PolicyParam>();
            var validator = new BesParamsValidator();
            validator.ValidatePolicyParams();
            Assert.StartsWith("Poliçe tanımı bulunamadı", validator.ErrMessages);

            BesParams.PolicyParams = new List<PolicyParam> { Policy("AV-100200", _service.Url, "") };
            validator = new BesParamsValidator();
            validator.ValidatePolicyParams();
            Assert.Equal("AV-100200 grup poliçesi için şifre tanımlanmamış.", validator.ErrMessages);

            // A settings file that can't be parsed, read by a fresh copy of the library as a new start would.
            var settingsFile = System.IO.Path.Combine(AppContext.BaseDirectory, "BesParams.json");
            System.IO.File.WriteAllText(settingsFile, "{ \"ConnectionString\": ");
            try
            {
                var freshLibrary = new AssemblyLoadContext(null, true).LoadFromAssemblyPath(typeof(BesParams).Assembly.Location);
                dynamic freshValidator = Activator.CreateInstance(freshLibrary.GetType(typeof(BesParamsValidator).FullName));
                freshValidator.ValidatePolicyParams();
                Assert.StartsWith("BesParams.json dosyası okunamadı", (string)freshValidator.ErrMessages);
            }
            finally
            {
                System.IO.File.Delete(settingsFile);
            }
        }

        [Fact]
        public void SendStoresTheRequestAndAWrongPasswordFailsAtLogin()
        {
            var id = InsertAvivasaFile(Customer("Ayşe Yılmaz", "10000000146"));

            Assert.Equal(string.Empty, Send(File(id)));
            Assert.NotNull(Scalar($"SELECT request_id FROM bes_data WHERE id = {id}") as string);
            Assert.NotNull(File(id).OperationDate);

            BesParams.PolicyParams = new List<PolicyParam> { Policy("AV-100200", _service.Url, "wrong") };
            Assert.Contains("Kullanıcı adı, şifre veya vergi numarası hatalı.", Send(File(id)));
        }

        [Fact]
        public void QueryStoresTheAnswerOfEachParticipant()
        {
            var id = InsertAvivasaFile(Customer("Ayşe Yılmaz", "10000000146", 1), Customer("Can Öz", "30000000338", 1),
                Customer("Bilinmeyen", "99999999999"), Customer("Hatalı", "123"));
            Assert.Equal(string.Empty, Send(File(id)));

            var besApi = BesManager.GetApi("AV-100200", TaxNumber);
            Assert.True(BesManager.Login(besApi).Success);
            var result = BesManager.RespondBulkCustomerRequest(id, besApi);

            Assert.True(result.Success, result.ErrorDescription);
            Assert.Equal(new[] { "99999999999: kimlik numarasına ait katılımcı bulunamadı.", "123: kimlik numarası 11 haneli olmalıdır." },
                result.Validations.Split(Environment.NewLine));

            var file = File(id);
            Assert.NotNull(file.AnsDate);
            Assert.NotNull(file.CreateDateTime);
            var customers = file.RequestCompanyInfo.CustomerInfo;

            var same = customers[0];
            Assert.Equal((1, "", 1, 0, 1), (same.ReplyPolicyStatus, same.ReplyQuitDate, same.ReplyTablePolicyStatus, same.MarkPolicyDifference, same.FundChoice));
            var left = customers[1];
            Assert.Equal((5, "2026-10-31", 3, 1, 0), (left.ReplyPolicyStatus, left.ReplyQuitDate, left.ReplyTablePolicyStatus, left.MarkPolicyDifference, left.FundChoice));
            var unknown = customers[2];
            Assert.Equal((0, 0, (int?)null), (unknown.ReplyTablePolicyStatus, unknown.MarkPolicyDifference, unknown.FundChoice));

            var neverSent = InsertAvivasaFile(Customer("Ayşe Yılmaz", "10000000146"));
            var notSent = BesManager.RespondBulkCustomerRequest(neverSent, besApi);
            Assert.False(notSent.Success);
            Assert.Contains("gönderilmemiş", notSent.ErrorDescription);
        }

        [Fact]
        public void UndefinedGroupPolicyCannotBeSent()
        {
            var besApi = BesManager.GetApi("XX-999", TaxNumber);

            Assert.Null(besApi.FirmType);
            Assert.Equal("XX-999 grup poliçe numarası için poliçe tanımı bulunamadı.", besApi.ValidateParameters());
            Assert.Equal(besApi.ValidateParameters(), BesManager.Login(besApi).ErrorDescription);
        }
    }
}
