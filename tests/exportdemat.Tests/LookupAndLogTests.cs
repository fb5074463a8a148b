/*
 * Checks the session's two temp-folder logs and the exchangeparameter lookup without a database
 * server. The log tests tag their values with a fresh GUID so their own entry can be found among
 * entries that earlier runs appended, and the lookup test uses a never-opened connection so the
 * fill fails.
 */
using System;
using System.Data;
using System.IO;
using Oracle.ManagedDataAccess.Client;
using Xunit;

namespace exportdemat.Tests
{
    public class LookupAndLogTests
    {
        [Fact]
        public void WriteToErrorLog_AppendsOneEntryWithAllSixValues()
        {
            string lcMarker = Guid.NewGuid().ToString("N");
            new Ldcommon.ldclasslibrary().WriteToErrorLog("source " + lcMarker, "stack " + lcMarker, "message " + lcMarker, "firm " + lcMarker, "user " + lcMarker, "sql " + lcMarker);

            string lcLog = File.ReadAllText(Path.Combine(Path.GetTempPath(), "exportdemat_error.log"));
            Assert.Matches(@"\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2} \| source " + lcMarker, lcLog);
            // Cutting the log at this entry's source marker keeps the later checks from matching
            // an older entry.
            string lcEntry = lcLog.Substring(lcLog.IndexOf("source " + lcMarker));
            foreach (string lcValue in new[] { "stack ", "message ", "firm ", "user ", "sql " })
            {
                Assert.Contains(lcValue + lcMarker, lcEntry);
            }
        }

        [Fact]
        public void SetUserImportFilesstat_AppendsOneLineAndAnswersOk()
        {
            string lcFilename = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            string lcResult = new Ldcommon.ldclasslibrary().setUserImportFilesstat(new DateTime(2026, 12, 13), "PLD", lcFilename, "11", "", 0, 7, 5, 120, new DateTime(2026, 12, 13, 10, 0, 0), 0, 0);

            Assert.Equal("OK", lcResult);
            string[] laLines = File.ReadAllLines(Path.Combine(Path.GetTempPath(), "exportdemat_request.log"));
            string lcLine = Array.Find(laLines, lcItem => lcItem.Contains(lcFilename));
            Assert.NotNull(lcLine);
            // Contains rather than Equal, since the line opens with the current time and ends with
            // the error and warning counts; the empty remarks leave two spaces between pipes.
            Assert.Contains("2026-12-13 | PLD | " + lcFilename + " | 11 |  | 0 | 7 | 5 | 120 | 2026-12-13 10:00:00", lcLine);
        }

        [Fact]
        public void GetExchangeparameter_ReturnsNullWithTheReasonWhenTheQueryFails()
        {
            // Preset to OK so the assertions show that the failure overwrote it; the criteria has
            // no leading select, so the query becomes select * from exchangeparameter where
            // KEYFIELD='11|2026'.
            Ldcommon.ldclasslibrary loLdcommon = new Ldcommon.ldclasslibrary { gcConn = new OracleConnection(), gcErrormessage = "OK" };
            DataTable tblResult = new LdAddon.ldclasslibrary().getExchangeparameter(1, 1, "KEYFIELD='11|2026'", "", "", "", "11", "PLG", loLdcommon);

            Assert.Null(tblResult);
            Assert.False(string.IsNullOrEmpty(loLdcommon.gcErrormessage));
            Assert.False(loLdcommon.gcErrormessage.StartsWith("OK"));
        }
    }
}
