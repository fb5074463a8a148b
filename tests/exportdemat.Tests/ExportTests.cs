using System;
using System.Data;
using Oracle.ManagedDataAccess.Client;
using Xunit;

namespace exportdemat.Tests
{
    /// <summary>
    /// No Oracle server can be had here, so each export starts at the check it makes first: a
    /// session whose connection was never opened.
    /// </summary>
    public class ExportTests
    {
        private readonly Ldcommon.ldclasslibrary loLdcommon = new Ldcommon.ldclasslibrary { gcConn = new OracleConnection(), gcFirmnumber = "1", gcUserid = "USER1", gcFinancialyear = "2026" };
        private readonly LdAddon.ldclasslibrary loLdAddon = new LdAddon.ldclasslibrary();
        private readonly expodem loExpodem = new expodem();

        private void AssertRefused(DataTable tblResult, DataTable tblOutExportpledge, string tcMessage)
        {
            Assert.Null(tblResult);
            Assert.Null(tblOutExportpledge);
            Assert.Equal(tcMessage, loLdcommon.gcErrormessage);
            Assert.Null(loLdcommon.gcConn);
            Assert.Null(loLdcommon.moDataadapter);
        }

        [Fact]
        public void CdslPledgeExport_RefusesAClosedConnection()
        {
            // The second call brings a new connection to the session whose adapter the first
            // call released.
            for (int lnCall = 1; lnCall <= 2; lnCall++)
            {
                loLdcommon.gcConn = new OracleConnection();
                DataTable tblOut;
                DataTable tblResult = loExpodem.CdslPledgeExport(1, 0, 0, 0, loLdcommon, "", DateTime.Today, 0, "11", "PLG", "", loLdAddon, "IN300000", out tblOut, 0, "", "", 0, 0);
                AssertRefused(tblResult, tblOut, "NO CONNECTION AVAILABLE.");
            }
        }

        [Fact]
        public void NsdlPledgeExport_RefusesAClosedConnection()
        {
            DataTable tblOut;
            DataTable tblResult = loExpodem.NsdlPledgeExport(1, 0, 0, 0, loLdcommon, "", DateTime.Today, 0, "11", "PLG", "", loLdAddon, "IN300000", out tblOut, 0, 0);
            AssertRefused(tblResult, tblOut, "104-Invalid Connection object.Please, login and repeat this operation.");
        }

        [Fact]
        public void NsdlUnPledgeExport_RefusesAClosedConnection()
        {
            DataTable tblOut;
            DataTable tblResult = loExpodem.NsdlUnPledgeExport(1, 0, 0, 0, loLdcommon, "", DateTime.Today, 0, "11", "UPL", "", loLdAddon, "IN300000", out tblOut, 0, 0, 0);
            AssertRefused(tblResult, tblOut, "Connection is not open");
        }

        [Fact]
        public void SpeedePledgeExport_RefusesAClosedConnection()
        {
            // The second call brings a new connection to the session whose adapter the first
            // call released.
            for (int lnCall = 1; lnCall <= 2; lnCall++)
            {
                loLdcommon.gcConn = new OracleConnection();
                DataTable tblOut;
                DataTable tblResult = loExpodem.SpeedePledgeExport(1, 0, 0, 0, loLdcommon, "", DateTime.Today, 0, "11", "EPLE", "", loLdAddon, "IN300000", out tblOut, "", "", "", 0);
                AssertRefused(tblResult, tblOut, "Connection Error");
            }
        }

        [Fact]
        public void SpeedeUnPledgeExport_RefusesAClosedConnection()
        {
            // The second call brings a new connection to the session whose adapter the first
            // call released.
            for (int lnCall = 1; lnCall <= 2; lnCall++)
            {
                loLdcommon.gcConn = new OracleConnection();
                DataTable tblOut;
                DataTable tblResult = loExpodem.SpeedeUnPledgeExport(1, 0, 0, 0, loLdcommon, "", DateTime.Today, 0, "11", "UPL", "", loLdAddon, "IN300000", out tblOut, 0, 0);
                AssertRefused(tblResult, tblOut, "Connection not open");
            }
        }
    }
}
