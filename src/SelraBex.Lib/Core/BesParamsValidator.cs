/*
 * Runs start-up checks over BesParams and keeps what it finds. Each failing check appends a line
 * to ErrMessages and sets BesParams.HasErrors. The database and network checks also set
 * CanConnectToDb and ConnectionStatus. The three Validate methods share only these fields.
 */
using System;
using System.Net.Http;
using Npgsql;
using SelraBex.Lib.Api;
using SelraBex.Lib.Enums;

namespace SelraBex.Lib.Core
{
    /// <summary>
    /// The start check of the settings: each fault found is a line of ErrMessages.
    /// </summary>
    public class BesParamsValidator
    {
        public string ErrMessages { get; private set; } = string.Empty;

        private void AddError(string message)
        {
            // A newline goes only between messages, so a single fault gives a single line with no
            // line break.
            ErrMessages += (ErrMessages.Length > 0 ? Environment.NewLine : string.Empty) + message;
            BesParams.HasErrors = true;
        }

        public void ValidateDbConnection()
        {
            try
            {
                using var connection = new NpgsqlConnection(BesParams.ConnectionString);
                connection.Open();
                BesParams.CanConnectToDb = true;
            }
            catch (Exception ex)
            {
                BesParams.CanConnectToDb = false;
                AddError($"Veritabanı bağlantısı kurulamadı: {ex.Message}");
            }
        }

        public void ValidateInternetConnection()
        {
            foreach (var policyParam in BesParams.PolicyParams)
            {
                // A policy without an absolute Url is skipped here without an error.
                if (!Uri.TryCreate(policyParam.Url, UriKind.Absolute, out var uri))
                    continue;

                // When the system proxy would be used for this address, no request is sent and the
                // status becomes ProxyExists.
                if (!HttpClient.DefaultProxy.IsBypassed(uri))
                {
                    BesParams.ConnectionStatus = ConnectionStatus.ProxyExists;
                    continue;
                }

                try
                {
                    using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                    client.GetAsync(uri).GetAwaiter().GetResult().Dispose();
                    // Any HTTP answer, even an error status, counts as Connected, and only an
                    // exception counts as no connection. With several policies, the status left
                    // behind is the one from the last policy checked.
                    BesParams.ConnectionStatus = ConnectionStatus.Connected;
                }
                catch (Exception)
                {
                    BesParams.ConnectionStatus = ConnectionStatus.NoConnection;
                    AddError($"{policyParam.Url} adresine bağlantı kurulamadı. İnternet bağlantınızı kontrol ediniz.");
                }
            }
        }

        public void ValidatePolicyParams()
        {
            if (BesParams.ReadError.Length > 0)
                AddError(BesParams.ReadError);

            if (BesParams.PolicyParams.Count == 0)
            {
                AddError("Poliçe tanımı bulunamadı. BesParams.json dosyasına poliçe bilgilerini giriniz.");
                return;
            }

            foreach (var policyParam in BesParams.PolicyParams)
            {
                // The tax number is null because only the settings are checked here; nothing is
                // sent.
                var lines = new BesApi(policyParam.GroupPolicyNumber, policyParam, null).ValidateParameters();
                if (lines.Length > 0)
                    AddError(lines);
            }
        }
    }
}
