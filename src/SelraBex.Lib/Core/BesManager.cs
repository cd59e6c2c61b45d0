/*
 * Holds the database work behind the windows, mainly on bes_data (stored documents and their send
 * state) and auto_ind_pend (participant rows), together with the steps that move a document
 * through the BES service. RequestBulkCustomerInfo sends a document and records request_id and
 * operation_date. RespondBulkCustomerRequest then fetches the answer, merges it into the stored
 * JSON and sets ans_date, and the FileStatus filter reads those two dates. Reads build SQL text
 * and parameters on one NpgsqlCommand and run it through ReadAll. Writes go through Execute, which
 * turns zero affected rows or an exception into a failed BaseResponse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using SelraBex.Lib.Api;
using SelraBex.Lib.DataModel;
using SelraBex.Lib.Enums;
using SelraBex.Lib.Extensions;
using SelraBex.Lib.Utils;

namespace SelraBex.Lib.Core
{
    /// <summary>
    /// The jobs of the windows on the database and the BES service; each call opens its own connection.
    /// </summary>
    public static class BesManager
    {
        /// <summary>
        /// This column order fixes the ordinals Read uses, from 0 for id to 9 for json, so adding
        /// or moving a column means changing those indexes.
        /// </summary>
        private const string BesDataColumns = "id, file_name, firm_tax_no, year_of_per, month_of_per, data_type, operation_date, ans_date, create_date_time, json";
        private const string RecordNotFound = "Kayıt bulunamadı. Kayıt silinmiş olabilir.";
        private const string ParticipantNotFound = "Katılımcı tablosunda kayıt bulunamadı.";

        /// <summary>
        /// The caller owns the open connection and must dispose it. The connection string is read
        /// from BesParams on every call.
        /// </summary>
        private static NpgsqlConnection Open()
        {
            var connection = new NpgsqlConnection(BesParams.ConnectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// SQL NULL becomes default(T): null for reference and nullable types, and 0 for short, so
        /// a NULL data_type reads as 0.
        /// </summary>
        private static T Field<T>(NpgsqlDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal) ? default : reader.GetFieldValue<T>(ordinal);
        }

        /// <summary>
        /// In a client firm's install only that firm's rows are seen.
        /// </summary>
        private static void RestrictToClient(StringBuilder sql, NpgsqlCommand command)
        {
            if (string.IsNullOrEmpty(BesParams.Vkn))
                return;

            // This appends an AND condition, so it must be called while the SQL still ends inside
            // its WHERE clause, before ORDER BY is added.
            sql.Append(" AND firm_tax_no = @client_vkn");
            command.Parameters.AddWithValue("client_vkn", BesParams.Vkn);
        }

        /// <summary>
        /// Parameters are bound by name. Zero affected rows means the id matched nothing and
        /// returns the notFound text, while an exception returns its message.
        /// </summary>
        private static BaseResponse Execute(string sql, string notFound, params (string Name, object Value)[] parameters)
        {
            try
            {
                using var connection = Open();
                using var command = new NpgsqlCommand(sql, connection);
                foreach (var (name, value) in parameters)
                    command.Parameters.AddWithValue(name, value);

                if (command.ExecuteNonQuery() > 0)
                    return new BaseResponse { Success = true };
                return new BaseResponse { ErrorDescription = notFound };
            }
            catch (Exception ex)
            {
                return new BaseResponse { ErrorDescription = ex.Message };
            }
        }

        /// <summary>
        /// The caller fills the command's parameters beforehand, and this method attaches a new
        /// connection and the final SQL. The reader and connection close once the list is built, so
        /// map must copy values out rather than keep the reader.
        /// </summary>
        private static List<T> ReadAll<T>(NpgsqlCommand command, string sql, Func<NpgsqlDataReader, T> map)
        {
            using var connection = Open();
            command.Connection = connection;
            command.CommandText = sql;
            using var reader = command.ExecuteReader();
            var list = new List<T>();
            while (reader.Read())
                list.Add(map(reader));
            return list;
        }

        public static List<PeriodDto> GetDistinctPeriods()
        {
            using var command = new NpgsqlCommand();
            // Rows with a NULL year or month are left out, so the list holds only complete
            // periods, newest first.
            var sql = new StringBuilder("SELECT DISTINCT year_of_per, month_of_per FROM bes_data WHERE year_of_per IS NOT NULL AND month_of_per IS NOT NULL");
            RestrictToClient(sql, command);
            sql.Append(" ORDER BY year_of_per DESC, month_of_per DESC");
            return ReadAll(command, sql.ToString(), reader => new PeriodDto { Year = reader.GetInt32(0), Month = reader.GetInt32(1) });
        }

        public static List<CompanyInfoDto> GetAllInPeriod(int year, int month)
        {
            // These settings skip participants, so each result's CustomerInfo is not read from the
            // JSON.
            return GetAllBesData(new DataFilterDto { Year = year, Month = month }, BesParams.TahsilatOnlyJsonSerializerSettings);
        }

        public static List<CompanyInfoDto> GetAllBesData(DataFilterDto filter, JsonSerializerSettings jsonSettings)
        {
            using var command = new NpgsqlCommand();
            // Starting with "WHERE true" lets each later condition be appended as " AND ...",
            // whether or not another came before it.
            var sql = new StringBuilder($"SELECT {BesDataColumns} FROM bes_data WHERE true");
            // The period is filtered only when both year and month are positive. A zero in either
            // one drops the period condition.
            if (filter.Year > 0 && filter.Month > 0)
            {
                sql.Append(" AND year_of_per = @year AND month_of_per = @month");
                command.Parameters.AddWithValue("year", filter.Year);
                command.Parameters.AddWithValue("month", filter.Month);
            }

            // The parameter is named after its column, so each column can be used by only one of
            // these filters in a query.
            AddContains(sql, command, "firm_tax_no", filter.Vkn);
            AddContains(sql, command, "file_name", filter.FileName);
            AddContains(sql, command, "firm_name", filter.Firm);
            // None means no filter. Other values are compared as their integer codes.
            if (filter.DataType != DataType.None)
            {
                sql.Append(" AND data_type = @data_type");
                command.Parameters.AddWithValue("data_type", (int)filter.DataType);
            }

            if (filter.ContType != ContType.None)
            {
                sql.Append(" AND cont_type = @cont_type");
                command.Parameters.AddWithValue("cont_type", (int)filter.ContType);
            }

            // Waiting means never sent, Sent means sent but not yet answered, and Answered means
            // an answer was stored. Any other status adds no condition.
            sql.Append(filter.FileStatus switch
            {
                FileStatus.Waiting => " AND operation_date IS NULL",
                FileStatus.Sent => " AND operation_date IS NOT NULL AND ans_date IS NULL",
                FileStatus.Answered => " AND ans_date IS NOT NULL",
                _ => string.Empty
            });

            // The group policy, collection file and participant filters look inside the
            // deserialized document, so they run in memory after the SQL query.
            IEnumerable<CompanyInfoDto> list = Read(command, sql, jsonSettings);
            if (!string.IsNullOrEmpty(filter.GroupPolicyNo))
                list = list.Where(x => x.RequestCompanyInfo.GroupPolicyNumber.InvariantContains(filter.GroupPolicyNo));
            if (!string.IsNullOrEmpty(filter.CollectionFileNumber))
                list = list.Where(x => x.RequestCompanyInfo.CollectionFileNumber.InvariantContains(filter.CollectionFileNumber));

            if (filter.HasDetailFilter)
            {
                // Starts from a predicate that is always true and ANDs in each participant
                // condition that is given. With only a name filter, a participant needs just a
                // matching name.
                var participant = PredicateBuilder.True<CustomerInfo>();
                if (!string.IsNullOrEmpty(filter.IdentityNumber))
                    participant = participant.And(c => c.IdentityNumber.InvariantContains(filter.IdentityNumber));
                if (!string.IsNullOrEmpty(filter.NameSurname))
                    participant = participant.And(c => c.NameSurname.InvariantContains(filter.NameSurname));
                if (filter.PolicyStatus != PolicyStatus.None)
                    participant = participant.And(c => c.PolicyStatus == (int)filter.PolicyStatus);

                var matches = participant.Compile();
                // A row is kept when at least one participant meets all the conditions together. A
                // document whose CustomerInfo is null, for example one read with the
                // collection-only settings, never matches.
                list = list.Where(x => x.RequestCompanyInfo.CustomerInfo?.Any(matches) == true);
            }

            return list.ToList();
        }

        private static void AddContains(StringBuilder sql, NpgsqlCommand command, string column, string value)
        {
            if (string.IsNullOrEmpty(value))
                return;

            // position(lower(value) in lower(column)) > 0 is a case-insensitive contains that
            // treats % and _ in the value literally, so 'abc' matches 'xABCy'. A NULL column gives
            // NULL, which drops the row.
            sql.Append($" AND position(lower(@{column}) in lower({column})) > 0");
            command.Parameters.AddWithValue(column, value);
        }

        private static List<CompanyInfoDto> Read(NpgsqlCommand command, StringBuilder sql, JsonSerializerSettings jsonSettings)
        {
            // Read adds the client restriction and the ordering itself, so callers pass SQL that
            // is still open in its WHERE clause.
            RestrictToClient(sql, command);
            sql.Append(" ORDER BY id DESC");

            return ReadAll(command, sql.ToString(), reader =>
            {
                // json is a byte column holding UTF-8 text; a NULL leaves RequestCompanyInfo null.
                var json = Field<byte[]>(reader, 9);
                return new CompanyInfoDto
                {
                    Id = reader.GetInt32(0),
                    FileName = Field<string>(reader, 1),
                    FirmTaxNo = Field<string>(reader, 2),
                    YearOfPer = Field<int?>(reader, 3),
                    MonthOfPer = Field<int?>(reader, 4),
                    DataType = (byte)Field<short>(reader, 5),
                    OperationDate = Field<DateTime?>(reader, 6),
                    AnsDate = Field<DateTime?>(reader, 7),
                    CreateDateTime = Field<DateTime?>(reader, 8),
                    RequestCompanyInfo = json == null ? null : JsonConvert.DeserializeObject<RequestCompanyInfo>(Encoding.UTF8.GetString(json), jsonSettings)
                };
            });
        }

        public static CompanyInfoDto GetSingle(int id, JsonSerializerSettings jsonSettings)
        {
            using var command = new NpgsqlCommand();
            command.Parameters.AddWithValue("id", id);
            // Returns null when no row has that id, or when RestrictToClient hides the row because
            // it belongs to another firm.
            return Read(command, new StringBuilder($"SELECT {BesDataColumns} FROM bes_data WHERE id = @id"), jsonSettings).FirstOrDefault();
        }

        public static void GetJsonBytes(int id, out byte[] bytes)
        {
            using var connection = Open();
            using var command = new NpgsqlCommand("SELECT json FROM bes_data WHERE id = @id", connection);
            command.Parameters.AddWithValue("id", id);
            // bytes is null both when no row exists (ExecuteScalar returns null) and when json is
            // NULL (DBNull fails the as cast).
            bytes = command.ExecuteScalar() as byte[];
        }

        public static BaseResponse Delete(int id)
        {
            return Execute("DELETE FROM bes_data WHERE id = @id", RecordNotFound, ("id", id));
        }

        public static List<AutoIndPendDto> GetAllAutoIndPendData(string firmCode, int year, int month, string perCode)
        {
            var sql = new StringBuilder("SELECT a.id, a.per_code, a.status, a.end_reason, r.description, a.beg_date, a.end_date, a.sync_date " +
                                        "FROM auto_ind_pend a LEFT JOIN bes_end_reason r ON r.id = a.end_reason " +
                                        "WHERE a.firm_code = @firm_code AND a.beg_date < @period_end");
            using var command = new NpgsqlCommand();
            command.Parameters.AddWithValue("firm_code", firmCode);
            // The bound is the first day of the next month, and AddMonths rolls month 12 into
            // January of the next year. Rows that begin any time before the period closes are
            // included, whatever their end date.
            command.Parameters.AddWithValue("period_end", new DateTime(year, month, 1).AddMonths(1));
            if (!string.IsNullOrEmpty(perCode))
            {
                sql.Append(" AND a.per_code = @per_code");
                command.Parameters.AddWithValue("per_code", perCode);
            }

            return ReadAll(command, sql.Append(" ORDER BY a.id").ToString(), reader => new AutoIndPendDto
            {
                Id = reader.GetInt32(0),
                PerCode = Field<string>(reader, 1),
                Status = Field<short?>(reader, 2),
                EndReason = Field<short?>(reader, 3),
                EndReasonDesc = Field<string>(reader, 4),
                BegDate = Field<DateTime?>(reader, 5),
                EndDate = Field<DateTime?>(reader, 6),
                SyncDate = Field<DateTime?>(reader, 7)
            });
        }

        public static List<AutoIndPendDto> GetAutoIndPendDataFilter(List<AutoIndPendDto> list, string perCode)
        {
            // This is an exact, case-sensitive match; a null perCode selects the rows whose
            // PerCode is null.
            return list.Where(x => x.PerCode == perCode).ToList();
        }

        public static BaseResponse UpdateStatus(int id, DateTime endDate, DateTime syncDate, int status, int endReason)
        {
            return Execute("UPDATE auto_ind_pend SET status = @status, end_date = @end_date, end_reason = @end_reason, sync_date = @sync_date WHERE id = @id",
                ParticipantNotFound, ("status", status), ("end_date", endDate), ("end_reason", endReason), ("sync_date", syncDate), ("id", id));
        }

        public static BaseResponse UpdateStatusEndDateNull(int id, DateTime syncDate, int status, int endReason)
        {
            // Unlike UpdateStatus, this writes NULL to end_date instead of a date.
            return Execute("UPDATE auto_ind_pend SET status = @status, end_date = NULL, end_reason = @end_reason, sync_date = @sync_date WHERE id = @id",
                ParticipantNotFound, ("status", status), ("end_reason", endReason), ("sync_date", syncDate), ("id", id));
        }

        public static BaseResponse UpdateEndDate(int id, DateTime endDate, DateTime syncDate)
        {
            return Execute("UPDATE auto_ind_pend SET end_date = @end_date, sync_date = @sync_date WHERE id = @id",
                ParticipantNotFound, ("end_date", endDate), ("sync_date", syncDate), ("id", id));
        }

        public static BaseResponse UpdateSyncDate(int id, DateTime syncDate)
        {
            // This updates bes_data, not auto_ind_pend, so id is a document id.
            return Execute("UPDATE bes_data SET sync_date = @sync_date WHERE id = @id", RecordNotFound, ("sync_date", syncDate), ("id", id));
        }

        /// <summary>
        /// The client for that group policy; where none is defined, its ValidateParameters says so.
        /// </summary>
        public static BesApi GetApi(string groupPolicyNumber, string firmTaxNo)
        {
            // When several entries share a group policy number, the first one wins.
            var policyParam = BesParams.PolicyParams.FirstOrDefault(p => p.GroupPolicyNumber == groupPolicyNumber);
            return new BesApi(groupPolicyNumber, policyParam, firmTaxNo);
        }

        public static BaseResponse Login(BesApi api)
        {
            var lines = api.ValidateParameters();
            // Login is attempted only when every setting is present, because BesApi.Login reads
            // the user name and password from the policy.
            return lines.Length > 0 ? new BaseResponse { ErrorDescription = lines } : api.Login();
        }

        public static BaseResponse RequestBulkCustomerInfo(int id, byte[] bytes, BesApi api)
        {
            var response = api.SendBulkCustomerInfo(bytes, out var requestId);
            // If sending fails, nothing is written, and the row keeps its previous state.
            if (!response.Success)
                return response;

            // Storing the new request id and clearing ans_date and create_date_time moves the row
            // back to Sent under the FileStatus filter, even when an earlier answer was stored.
            return Execute("UPDATE bes_data SET request_id = @request_id, operation_date = @operation_date, ans_date = NULL, create_date_time = NULL WHERE id = @id",
                RecordNotFound, ("request_id", requestId), ("operation_date", DateTime.Now), ("id", id));
        }

        /// <summary>
        /// Fetches the answer of a sent file and writes it into the stored document, participant by participant.
        /// </summary>
        public static BulkCustomerResponse RespondBulkCustomerRequest(int id, BesApi api)
        {
            try
            {
                using var command = new NpgsqlCommand();
                command.Parameters.AddWithValue("id", id);
                // The row is read directly instead of through Read, so no client restriction
                // applies here.
                var rows = ReadAll(command, "SELECT request_id, json FROM bes_data WHERE id = @id",
                    reader => (RequestId: Field<string>(reader, 0), Json: Field<byte[]>(reader, 1)));
                if (rows.Count == 0)
                    return new BulkCustomerResponse { ErrorDescription = RecordNotFound };

                var (requestId, json) = rows[0];
                // An empty request_id means RequestBulkCustomerInfo has never succeeded for this
                // row.
                if (string.IsNullOrEmpty(requestId))
                    return new BulkCustomerResponse { ErrorDescription = "Dosya henüz BES sistemine gönderilmemiş. Önce gönderim yapınız." };

                var response = api.GetBulkCustomerInfo(requestId, out var answer);
                if (!response.Success)
                    return new BulkCustomerResponse { ErrorDescription = response.ErrorDescription };

                // DateParseHandling.None keeps date strings exactly as written, so writing the
                // document back does not change their format.
                var document = JsonConvert.DeserializeObject<JObject>(Encoding.UTF8.GetString(json),
                    new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
                // A document without CustomerInfo is written back unchanged apart from the two
                // dates.
                foreach (var customer in document["CustomerInfo"]?.Children<JObject>() ?? Enumerable.Empty<JObject>())
                {
                    // Participants are paired with replies by exact identity number. With no
                    // reply, the participant gets status 0, an empty quit date, no difference mark
                    // and a null fund choice.
                    var reply = answer.Customers.FirstOrDefault(c => c.IdentityNumber == (string)customer["IdentityNumber"]);
                    var status = reply?.PolicyStatus ?? 0;
                    customer["ReplyPolicyStatus"] = status;
                    customer["ReplyQuitDate"] = reply?.QuitDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;
                    // The status is capped at the Pasif code, so any higher reply status shows as
                    // Pasif in the table column.
                    customer["ReplyTablePolicyStatus"] = Math.Min(status, (int)BesPolicyStatus.Pasif);
                    // The mark is 1 only when a reply exists and its status differs from the
                    // document's PolicyStatus. A missing PolicyStatus converts to null and so
                    // always differs.
                    customer["MarkPolicyDifference"] = reply != null && status != (int?)customer["PolicyStatus"] ? 1 : 0;
                    customer["FundChoice"] = reply?.FundChoice;
                }

                // The whole document is written back in compact form, together with the local
                // answer time and the service's CreateDateTime.
                var saved = Execute("UPDATE bes_data SET json = @json, ans_date = @ans_date, create_date_time = @create_date_time WHERE id = @id",
                    RecordNotFound, ("json", Encoding.UTF8.GetBytes(document.ToString(Formatting.None))), ("ans_date", DateTime.Now),
                    ("create_date_time", answer.CreateDateTime), ("id", id));
                if (!saved.Success)
                    return new BulkCustomerResponse { ErrorDescription = saved.ErrorDescription };

                // The service's validation lines are joined with newlines; an empty list gives an
                // empty string.
                return new BulkCustomerResponse { Success = true, Validations = string.Join(Environment.NewLine, answer.Validations) };
            }
            catch (Exception ex)
            {
                return new BulkCustomerResponse { ErrorDescription = ex.Message };
            }
        }
    }
}
