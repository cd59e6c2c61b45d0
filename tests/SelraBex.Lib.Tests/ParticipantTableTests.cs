/*
 * These tests seed four auto_ind_pend rows before each test. They call BesManager to read or
 * update those rows and then read the rows back through the same query. Each update stamps the
 * shared sync date, and the tests compare that stamp on re-read. One test stores a sync date on a
 * bes_data file row and checks it with a raw query.
 */
using System;
using System.Linq;
using SelraBex.Lib.Core;
using SelraBex.Lib.DataModel;
using SelraBex.Lib.Enums;
using Xunit;
using static SelraBex.Lib.Tests.TestDatabase;

namespace SelraBex.Lib.Tests
{
    /// <summary>
    /// UsersDialog's jobs on the employer's participant table auto_ind_pend and the file's sync date.
    /// </summary>
    public class ParticipantTableTests
    {
        /// <summary>
        /// Every update in these tests writes this stamp, and the assertions read it back
        /// unchanged.
        /// </summary>
        private readonly DateTime _syncDate = new DateTime(2026, 12, 5, 10, 30, 15);

        /// <summary>
        /// xUnit creates a new instance for each test, so the rebuild and seed run before every
        /// test. Updates made in one test therefore never reach another.
        /// </summary>
        public ParticipantTableTests()
        {
            Reset();
            // Row 3 shares P001 with row 1 but belongs to F02. Row 4 starts after the requested
            // period. Row 2 is already ended, with an end reason and an end date.
            Execute("INSERT INTO auto_ind_pend (id, firm_code, per_code, status, end_reason, beg_date, end_date) VALUES " +
                    "(1, 'F01', 'P001', 1, 0, '2025-01-01', NULL), " +
                    "(2, 'F01', 'P002', 3, 5, '2025-03-01', '2026-06-30'), " +
                    "(3, 'F02', 'P001', 1, 0, '2025-01-01', NULL), " +
                    "(4, 'F01', 'P003', 1, 0, '2026-12-01', NULL)");
        }

        /// <summary>
        /// This reads through the same firm and period query as the tests, with an empty filter
        /// text. Single throws when the id is not in that result, so only ids 1 and 2 can be
        /// fetched here.
        /// </summary>
        private static AutoIndPendDto Row(int id)
        {
            return BesManager.GetAllAutoIndPendData("F01", 2026, 11, string.Empty).Single(x => x.Id == id);
        }

        [Fact]
        public void TableRowsOfTheFirmAndPeriodComeWithTheirEndReason()
        {
            var rows = BesManager.GetAllAutoIndPendData("F01", 2026, 11, string.Empty);

            // The sequence comparison also fixes the order: id 1 before id 2. Row 3 drops out by
            // firm and row 4 by its begin date.
            Assert.Equal(new[] { 1, 2 }, rows.Select(x => x.Id));
            // The stored end reason code 5 is expected to come back as its description text.
            Assert.Equal("Diğer Nedenler", rows[1].EndReasonDesc);
            Assert.Equal(new DateTime(2026, 6, 30), rows[1].EndDate);
            Assert.Null(rows[0].EndDate);

            // The per-code filter runs on the list already fetched, not on the database.
            var participant = BesManager.GetAutoIndPendDataFilter(rows, "P002");
            Assert.Equal(2, Assert.Single(participant).Id);
        }

        [Fact]
        public void UpdateWritesTheAnswerIntoTheTable()
        {
            // left: status 1 without an end date, the answer "Alımında" with its quit date
            var quitDate = new DateTime(2026, 10, 31);
            // The arguments are row id, end date, sync date, status and end reason, and each is
            // checked separately on re-read.
            Assert.True(BesManager.UpdateStatus(1, quitDate, _syncDate, (int)BesPolicyStatus.Pasif, (int)BesEndReason.DigerNedenler).Success);
            var left = Row(1);
            Assert.Equal((int)BesPolicyStatus.Pasif, left.Status);
            Assert.Equal(quitDate, left.EndDate);
            Assert.Equal((int)BesEndReason.DigerNedenler, left.EndReason);
            Assert.Equal(_syncDate, left.SyncDate);

            // came back: passive for "Diğer Nedenler", the answer "Aktif"
            Assert.True(BesManager.UpdateStatusEndDateNull(2, _syncDate, (int)BesPolicyStatus.Aktif, 0).Success);
            // UpdateStatusEndDateNull clears the end date and writes end reason 0 along with the
            // new status.
            var back = Row(2);
            Assert.Equal((int)BesPolicyStatus.Aktif, back.Status);
            Assert.Null(back.EndDate);
            Assert.Equal(0, back.EndReason);
            Assert.Equal(_syncDate, back.SyncDate);

            // This step relies on the first UpdateStatus: the status must still read Pasif after
            // UpdateEndDate.
            var laterQuit = new DateTime(2026, 11, 15);
            var laterSync = _syncDate.AddDays(1);
            // UpdateEndDate changes only the end date and the sync date.
            Assert.True(BesManager.UpdateEndDate(1, laterQuit, laterSync).Success);
            left = Row(1);
            Assert.Equal(laterQuit, left.EndDate);
            Assert.Equal(laterSync, left.SyncDate);
            Assert.Equal((int)BesPolicyStatus.Pasif, left.Status);
        }

        [Fact]
        public void SyncDateOfTheFileIsStored()
        {
            // InsertFile returns the generated id of the new bes_data row.
            var id = InsertFile("kasim", "Selra", "1234567890", 2026, 11, 1, 1, Document("AV-100200", "TF-001"));

            Assert.True(BesManager.UpdateSyncDate(id, _syncDate).Success);
            // Scalar returns a boxed value, so the column must read back as a DateTime for Equal
            // to pass.
            Assert.Equal(_syncDate, Scalar($"SELECT sync_date FROM bes_data WHERE id = {id}"));
        }

        [Fact]
        public void UpdateOfAnUnknownRowFails()
        {
            // Id 99 was never seeded, so the update is expected to report failure with a message
            // instead of throwing.
            var response = BesManager.UpdateStatus(99, _syncDate, _syncDate, (int)BesPolicyStatus.Pasif, (int)BesEndReason.DigerNedenler);

            Assert.False(response.Success);
            Assert.False(string.IsNullOrEmpty(response.ErrorDescription));
        }
    }
}
