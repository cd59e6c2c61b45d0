/*
 * Wraps the JSON HTTP calls to the BES service for one group policy. ValidateParameters checks the
 * policy's settings. Login posts the credentials and keeps the returned token, and every later
 * call on the same instance sends that token as a Bearer header. SendBulkCustomerInfo posts a
 * stored document and returns the service's request id, and GetBulkCustomerInfo later fetches the
 * answer for that id as a BesAnswer. All three calls go through Send, which builds a new
 * HttpClient each time, blocks on the async calls, and turns any HTTP or network failure into a
 * BaseResponse instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SelraBex.Lib.Core;
using SelraBex.Lib.DataModel;
using SelraBex.Lib.Enums;

namespace SelraBex.Lib.Api
{
    /// <summary>
    /// Client of a pension company's BES web service, for one group policy and one firm.
    /// </summary>
    public class BesApi
    {
        private readonly string _groupPolicyNumber;
        private readonly PolicyParam _policyParam;
        private readonly string _taxNumber;
        /// <summary>
        /// Only a successful Login sets this; while it is null, Send adds no Authorization header.
        /// </summary>
        private string _token;

        public BesApi(string groupPolicyNumber, PolicyParam policyParam, string taxNumber)
        {
            _groupPolicyNumber = groupPolicyNumber;
            _policyParam = policyParam;
            _taxNumber = taxNumber;
        }

        /// <summary>
        /// The pension company; null where the group policy is not defined.
        /// </summary>
        public BesFirmType? FirmType => _policyParam?.FirmType;

        /// <summary>
        /// Empty, or one line for each missing setting.
        /// </summary>
        public string ValidateParameters()
        {
            // A missing policy gives one line and skips the field checks below, which read members
            // of the policy.
            if (_policyParam == null)
                return $"{_groupPolicyNumber} grup poliçe numarası için poliçe tanımı bulunamadı.";

            var lines = new List<string>();
            if (string.IsNullOrWhiteSpace(_policyParam.Url))
                lines.Add($"{_groupPolicyNumber} grup poliçesi için servis adresi tanımlanmamış.");
            if (string.IsNullOrWhiteSpace(_policyParam.UserName))
                lines.Add($"{_groupPolicyNumber} grup poliçesi için kullanıcı adı tanımlanmamış.");
            if (string.IsNullOrWhiteSpace(_policyParam.Password))
                lines.Add($"{_groupPolicyNumber} grup poliçesi için şifre tanımlanmamış.");
            // An empty list joins to an empty string, and callers treat a Length of zero as no
            // faults.
            return string.Join(Environment.NewLine, lines);
        }

        public BaseResponse Login()
        {
            // The property names of the anonymous object become the JSON names UserName, Password
            // and TaxNumber. _policyParam must not be null here, which BesManager.Login ensures by
            // calling ValidateParameters first.
            var body = JsonConvert.SerializeObject(new { _policyParam.UserName, _policyParam.Password, TaxNumber = _taxNumber });
            var response = Send(HttpMethod.Post, "login", new StringContent(body, Encoding.UTF8, "application/json"), out var answer);
            // If the answer has no Token property, the cast gives null, and later calls go out
            // without authorization.
            if (response.Success)
                _token = (string)answer["Token"];
            return response;
        }

        public BaseResponse SendBulkCustomerInfo(byte[] document, out string requestId)
        {
            // The bytes are sent as they are, labelled as JSON with no charset.
            var content = new ByteArrayContent(document);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            var response = Send(HttpMethod.Post, "bulk-customer-info", content, out var answer);
            // requestId is null whenever the call failed.
            requestId = response.Success ? (string)answer["RequestId"] : null;
            return response;
        }

        public BaseResponse GetBulkCustomerInfo(string requestId, out BesAnswer besAnswer)
        {
            // Escaping keeps characters such as '/' in the id inside a single path segment.
            var response = Send(HttpMethod.Get, $"bulk-customer-info/{Uri.EscapeDataString(requestId)}", null, out var answer);
            besAnswer = response.Success ? answer.ToObject<BesAnswer>() : null;
            return response;
        }

        private BaseResponse Send(HttpMethod method, string path, HttpContent content, out JObject answer)
        {
            // An out parameter must be assigned on every path, including the catch, so it is set
            // first.
            answer = null;
            try
            {
                using var client = CreateClient();
                // Trimming a trailing slash from Url avoids a double slash: a Url ending in /api/
                // with path login gives .../api/login.
                using var request = new HttpRequestMessage(method, $"{_policyParam.Url.TrimEnd('/')}/{path}") { Content = content };
                if (_token != null)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);

                // This blocks the calling thread until the answer arrives. A timeout (60 seconds,
                // from CreateClient) or a network error ends up in the catch below.
                using var response = client.SendAsync(request).GetAwaiter().GetResult();
                var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                // An empty body becomes an empty JObject so callers can index it without a null
                // check. A body that is not JSON makes Parse throw, and the catch handles it.
                answer = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
                if (response.IsSuccessStatusCode)
                    return new BaseResponse { Success = true };

                // A rejected request reports the numeric status and the answer's Error property.
                // For example, 401 with an Error of x gives "(401): x", and a missing Error leaves
                // the text after the colon empty.
                return new BaseResponse { ErrorDescription = $"BES servisi isteği kabul etmedi ({(int)response.StatusCode}): {answer["Error"]}" };
            }
            catch (Exception ex)
            {
                return new BaseResponse { ErrorDescription = $"BES servisine ulaşılamadı: {ex.Message}" };
            }
        }

        /// <summary>
        /// A client over the system proxy, with the proxy credentials of BesParams when they are given.
        /// </summary>
        private static HttpClient CreateClient()
        {
            var handler = new HttpClientHandler();
            if (!string.IsNullOrEmpty(BesParams.ProxyUserName))
                handler.DefaultProxyCredentials = new NetworkCredential(BesParams.ProxyUserName, BesParams.ProxyPassword);
            // Each call gets its own handler and client, which the using in Send disposes.
            return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };
        }
    }

    /// <summary>
    /// The service's answer to a sent file.
    /// </summary>
    public class BesAnswer
    {
        public DateTime CreateDateTime { get; set; }
        public List<BesCustomerReply> Customers { get; set; } = new List<BesCustomerReply>();
        public List<string> Validations { get; set; } = new List<string>();
    }

    public class BesCustomerReply
    {
        public string IdentityNumber { get; set; }
        /// <summary>
        /// The integer status code that RespondBulkCustomerRequest copies into the stored document.
        /// </summary>
        public int PolicyStatus { get; set; }
        public int? FundChoice { get; set; }
        public DateTime? QuitDate { get; set; }
    }
}
