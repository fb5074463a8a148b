using System;
using System.IO;
using Oracle.ManagedDataAccess.Client;

namespace Ldcommon
{
    /// <summary>
    /// The caller's session: its open connection, firm, user, table names and messages, and the
    /// error and request logs that the exports write to.
    /// </summary>
    public class ldclasslibrary
    {
        public OracleConnection gcConn;
        public OracleDataAdapter moDataadapter = new OracleDataAdapter();

        public string gcErrormessage = string.Empty;
        public string gcWarningmessage = string.Empty;
        public string gcFirmnumber = string.Empty;
        public string gcUserid = string.Empty;
        public string gcFinancialyear = string.Empty;
        public string gcAccmaster = string.Empty;
        public string gcUseractivities = string.Empty;

        /// <summary>
        /// Appends one dated entry with all six values to the error log in the temp folder.
        /// </summary>
        public void WriteToErrorLog(string tcSource, string tcStacktrace, string tcMessage, string tcFirmnumber, string tcUserid, string tcSql)
        {
            string lcEntry = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + tcSource + Environment.NewLine
                + "Message: " + tcMessage + Environment.NewLine
                + "Firm: " + tcFirmnumber + " | User: " + tcUserid + Environment.NewLine
                + "SQL: " + tcSql + Environment.NewLine
                + "Stack trace: " + tcStacktrace + Environment.NewLine + Environment.NewLine;
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "exportdemat_error.log"), lcEntry);
        }

        /// <summary>
        /// Request log for file-wise export statistics: appends one dated line with the values to
        /// the request log in the temp folder.
        /// </summary>
        public string setUserImportFilesstat(DateTime tdExecutiondate, string tcFiletype, string tcFilename, string tcExchangecode, string tcRemarks, int tnStatus, long tnTotalrecords, long tnExportedrecords, long tnFilesize, DateTime tdFiletime, int tnErrors, int tnWarnings)
        {
            string lcLine = string.Join(" | ", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), tdExecutiondate.ToString("yyyy-MM-dd"), tcFiletype, tcFilename, tcExchangecode, tcRemarks,
                tnStatus, tnTotalrecords, tnExportedrecords, tnFilesize, tdFiletime.ToString("yyyy-MM-dd HH:mm:ss"), tnErrors, tnWarnings);
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "exportdemat_request.log"), lcLine + Environment.NewLine);
            return "OK";
        }
    }
}
