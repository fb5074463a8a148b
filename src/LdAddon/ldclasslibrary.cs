using System;
using System.Data;
using Oracle.ManagedDataAccess.Client;

namespace LdAddon
{
    /// <summary>
    /// Lookups that the exports make through the session's connection. Each one sets
    /// gcErrormessage to "OK" and returns the table, or sets the error's message and returns null.
    /// </summary>
    public class ldclasslibrary
    {
        /// <summary>
        /// Runs tcCriteria as given when it is a whole SELECT, else as the condition on
        /// exchangeparameter followed by the backend suffix.
        /// </summary>
        public DataTable getExchangeparameter(int tnOption1, int tnOption2, string tcCriteria, string tcOption3, string tcBackend, string tcOption4, string tcExchangecode, string tcExchangeoperation, Ldcommon.ldclasslibrary loLdcommon)
        {
            return GetTable(tcCriteria, "exchangeparameter" + tcBackend, loLdcommon);
        }

        /// <summary>
        /// The same lookup on slipbookmaster.
        /// </summary>
        public DataTable getslipbook(int tnOption1, int tnOption2, string tcOption3, string tcCriteria, string tcOption4, Ldcommon.ldclasslibrary loLdcommon)
        {
            return GetTable(tcCriteria, "slipbookmaster", loLdcommon);
        }

        private static DataTable GetTable(string tcCriteria, string tcTable, Ldcommon.ldclasslibrary loLdcommon)
        {
            string lcSql = tcCriteria.TrimStart().StartsWith("select", StringComparison.OrdinalIgnoreCase) ? tcCriteria : "select * from " + tcTable + " where " + tcCriteria;
            DataTable loTable = new DataTable();
            try
            {
                using (OracleDataAdapter loAdapter = new OracleDataAdapter(lcSql, loLdcommon.gcConn))
                {
                    loAdapter.Fill(loTable);
                }
                loLdcommon.gcErrormessage = "OK";
                return loTable;
            }
            catch (Exception loError)
            {
                loLdcommon.gcErrormessage = loError.Message;
                loTable.Dispose();
                return null;
            }
        }
    }
}
