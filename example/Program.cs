/*
 * Reads eight command-line arguments and an Oracle connection string from EXPORTDEMAT_CONNECTION,
 * fills a session object with firm, user, financial year and an opened connection, then runs
 * SpeedeUnPledgeExport and prints the exportdemat column of each returned row. Exit code 2 means a
 * wrong argument count, 1 a missing connection string, a failed open or a null export result, and
 * 0 success.
 */
using System;
using System.Data;
using System.Globalization;
using Oracle.ManagedDataAccess.Client;

namespace exportdemat.example
{
    /// <summary>
    /// Runs SpeedeUnPledgeExport for the entire series and prints the files it wrote.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] taArgs)
        {
            if (taArgs.Length != 8)
            {
                Console.Error.WriteLine("Usage: example FIRMNUMBER USERID FINANCIALYEAR EXCHANGECODE EXCHANGEOPERATION PLEDGORDPID EXECUTIONDATE(yyyy-MM-dd) OUTPUTFOLDER");
                Console.Error.WriteLine("The Oracle connection string is read from EXPORTDEMAT_CONNECTION.");
                return 2;
            }

            string lcConnection = Environment.GetEnvironmentVariable("EXPORTDEMAT_CONNECTION");
            if (string.IsNullOrWhiteSpace(lcConnection))
            {
                Console.Error.WriteLine("Cannot connect: EXPORTDEMAT_CONNECTION holds no Oracle connection string.");
                return 1;
            }

            Ldcommon.ldclasslibrary loLdcommon = new Ldcommon.ldclasslibrary();
            loLdcommon.gcFirmnumber = taArgs[0];
            loLdcommon.gcUserid = taArgs[1];
            loLdcommon.gcFinancialyear = taArgs[2];
            // Parsed in the invariant culture and the exact yyyy-MM-dd form before any connection
            // is made.
            DateTime ldExecutiondate = DateTime.ParseExact(taArgs[6], "yyyy-MM-dd", CultureInfo.InvariantCulture);
            try
            {
                loLdcommon.gcConn = new OracleConnection(lcConnection);
                loLdcommon.gcConn.Open();
            }
            catch (Exception loError)
            {
                Console.Error.WriteLine("Cannot connect: " + loError.Message);
                return 1;
            }

            DataTable tblOutExportpledge;
            using (expodem loExpodem = new expodem())
            {
                // Arguments 3 to 7 become exchange code, operation, pledgor DP id, execution date
                // and output folder; a fresh lookup object is passed, and the second output table
                // is not read.
                DataTable tblFiles = loExpodem.SpeedeUnPledgeExport(1, 0, 0, 0, loLdcommon, taArgs[7], ldExecutiondate, 0, taArgs[3], taArgs[4], "", new LdAddon.ldclasslibrary(), taArgs[5], out tblOutExportpledge, 0, 0);
                // A null result means the export failed, with its reason left in the session's
                // gcErrormessage.
                if (tblFiles == null)
                {
                    Console.Error.WriteLine(loLdcommon.gcErrormessage);
                    return 1;
                }
                foreach (DataRow loRow in tblFiles.Rows)
                {
                    Console.WriteLine(loRow["exportdemat"]);
                }
            }
            return 0;
        }
    }
}
