/*
 * Sets up the PostgreSQL database shared by all tests and turns off parallel test runs, because
 * every test rebuilds the same tables. Reset points BesParams at the database, drops three tables
 * and recreates them from Schema.sql. Execute and Scalar each open a short-lived connection for
 * one statement. InsertFile stores a bes_data row whose json column holds a serialized document
 * built with Document and Customer.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Npgsql;
using SelraBex.Lib.Core;
using SelraBex.Lib.DataModel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelraBex.Lib.Tests
{
    /// <summary>
    /// The tests' database: tables made anew from Schema.sql, rows inserted by the tests themselves.
    /// </summary>
    public static class TestDatabase
    {
        /// <summary>
        /// An environment variable overrides the local default, so the tests can target another
        /// server.
        /// </summary>
        public static readonly string ConnectionString = Environment.GetEnvironmentVariable("SELRABEX_TEST_DB")
                                                         ?? "Host=127.0.0.1;Database=selrabex_test;Username=selrabex;Password=selrabex";

        public static void Reset()
        {
            // BesParams is static, so both values are set again on every reset. Without that, a
            // value left by an earlier test would persist.
            BesParams.ConnectionString = ConnectionString;
            BesParams.Vkn = string.Empty;
            // The drop and the schema script go as one command text, so the script always runs
            // against missing tables.
            Execute("DROP TABLE IF EXISTS bes_data, auto_ind_pend, bes_end_reason;" +
                    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql")));
        }

        /// <summary>
        /// The command has no parameters, so only fixed SQL text should be passed. The connection
        /// is disposed when the method returns.
        /// </summary>
        public static void Execute(string sql)
        {
            using var connection = new NpgsqlConnection(ConnectionString);
            connection.Open();
            using var command = new NpgsqlCommand(sql, connection);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// This returns the first column of the first row, or null when the query yields no rows.
        /// </summary>
        public static object Scalar(string sql)
        {
            using var connection = new NpgsqlConnection(ConnectionString);
            connection.Open();
            using var command = new NpgsqlCommand(sql, connection);
            return command.ExecuteScalar();
        }

        /// <summary>
        /// The insert is parameterized, and RETURNING id lets ExecuteScalar yield the new key. The
        /// cast to int requires an integer id column.
        /// </summary>
        public static int InsertFile(string fileName, string firmName, string taxNo, int year, int month, int dataType, int contType,
            RequestCompanyInfo document, DateTime? operationDate = null, DateTime? ansDate = null)
        {
            using var connection = new NpgsqlConnection(ConnectionString);
            connection.Open();
            using var command = new NpgsqlCommand(
                "INSERT INTO bes_data (file_name, firm_name, firm_tax_no, year_of_per, month_of_per, data_type, cont_type, json, operation_date, ans_date) " +
                "VALUES (@file_name, @firm_name, @firm_tax_no, @year, @month, @data_type, @cont_type, @json, @operation_date, @ans_date) RETURNING id", connection);
            command.Parameters.AddWithValue("file_name", fileName);
            command.Parameters.AddWithValue("firm_name", firmName);
            command.Parameters.AddWithValue("firm_tax_no", taxNo);
            command.Parameters.AddWithValue("year", year);
            command.Parameters.AddWithValue("month", month);
            // Both values are passed as short, so Npgsql sends them as smallint.
            command.Parameters.AddWithValue("data_type", (short)dataType);
            command.Parameters.AddWithValue("cont_type", (short)contType);
            // The document is serialized with Newtonsoft and sent as a UTF-8 byte array.
            command.Parameters.AddWithValue("json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(document)));
            // Casting to object lets ?? choose DBNull.Value, which is how a SQL NULL is passed for
            // a missing date.
            command.Parameters.AddWithValue("operation_date", (object)operationDate ?? DBNull.Value);
            command.Parameters.AddWithValue("ans_date", (object)ansDate ?? DBNull.Value);
            return (int)command.ExecuteScalar();
        }

        /// <summary>
        /// When no customers are given, the customer list is built from an empty array.
        /// </summary>
        public static RequestCompanyInfo Document(string groupPolicyNumber, string collectionFileNumber, params CustomerInfo[] customers)
        {
            return new RequestCompanyInfo
            {
                GroupPolicyNumber = groupPolicyNumber,
                CollectionFileNumber = collectionFileNumber,
                CustomerInfo = new(customers)
            };
        }

        /// <summary>
        /// Each call generates a new Guid, so customers built here never share one. The policy
        /// status defaults to 1.
        /// </summary>
        public static CustomerInfo Customer(string nameSurname, string identityNumber, int policyStatus = 1)
        {
            return new CustomerInfo { NameSurname = nameSurname, IdentityNumber = identityNumber, PolicyStatus = policyStatus, CustomerGuid = Guid.NewGuid().ToString() };
        }
    }
}
