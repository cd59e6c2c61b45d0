using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using SelraBex.Lib.DataModel;
using SelraBex.Lib.Enums;

namespace SelraBex.Lib.Core
{
    /// <summary>
    /// The settings, read on first use from BesParams.json beside the program; a missing or unreadable file leaves them empty.
    /// </summary>
    public static class BesParams
    {
        static BesParams()
        {
            var path = Path.Combine(AppContext.BaseDirectory, "BesParams.json");
            if (!File.Exists(path))
                return;

            try
            {
                var json = JObject.Parse(File.ReadAllText(path));
                ConnectionString = (string)json["ConnectionString"] ?? string.Empty;
                Vkn = (string)json["Vkn"] ?? string.Empty;
                PolicyParams = json["PolicyParams"]?.ToObject<List<PolicyParam>>() ?? new List<PolicyParam>();
            }
            catch (Exception ex)
            {
                ReadError = $"BesParams.json dosyası okunamadı: {ex.Message}";
            }
        }

        /// <summary>
        /// Why BesParams.json could not be read or parsed; empty when it was, or when there is none.
        /// </summary>
        public static string ReadError { get; private set; } = string.Empty;

        public static string ConnectionString { get; set; } = string.Empty;

        /// <summary>
        /// Empty in the accounting office; a client firm's tax number in its own install.
        /// </summary>
        public static string Vkn { get; set; } = string.Empty;

        public static List<PolicyParam> PolicyParams { get; set; } = new List<PolicyParam>();

        public static string ProxyUserName { get; set; }
        public static string ProxyPassword { get; set; }

        public static int CurrentMonth => DateTime.Today.Month;
        public static int CurrentYear => DateTime.Today.Year;

        public static bool CanConnectToDb { get; set; }
        public static ConnectionStatus ConnectionStatus { get; set; }
        public static bool HasErrors { get; set; }

        public static JsonSerializerSettings DefaultJsonSerializerSettings { get; } = new JsonSerializerSettings();

        /// <summary>
        /// Reads only the collection part of a document: the participants are left out.
        /// </summary>
        public static JsonSerializerSettings TahsilatOnlyJsonSerializerSettings { get; } = new JsonSerializerSettings
        {
            ContractResolver = new TahsilatOnlyContractResolver()
        };

        private class TahsilatOnlyContractResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                if (property.DeclaringType == typeof(RequestCompanyInfo) && property.PropertyName == nameof(RequestCompanyInfo.CustomerInfo))
                    property.Ignored = true;
                return property;
            }
        }
    }
}
