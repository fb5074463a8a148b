/*
 * Exports the pending pledge records for one exchange, operation, pledgor DP id and execution day
 * into one or more fixed-width text files, then updates the status columns of those records.
 * SpeedePledgeExport works over the connection held by loLdcommon. It reads the exchange
 * parameters and the matching records, then takes a batch number from the slip book for each file.
 * Each file gets a header, one line per record and a trailer, and a new file is opened once 5000
 * records are in the current one. The equtype of the first record picks one of two line layouts.
 * File paths come back as rows of the result table, the records are updated in one transaction
 * after all files are closed, and the shared connection is closed and released before the method
 * returns, on success or failure.
 */
using System;
using System.Data;
using Oracle.ManagedDataAccess.Client;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using BLL;

namespace exportdemat
{
    public partial class expodem : BLL.BllDisposable
    {
        /// <summary>
        /// On success the method returns a table with one row per written file, whose ExportedFile
        /// column holds the file path, and sets tblOutExportpledge to a copy of the exported
        /// records. On failure it returns null and leaves the reason in loLdcommon.gcErrormessage;
        /// tblOutExportpledge is assigned only on the final success step. In every case the finally
        /// block disposes loLdcommon.gcConn and sets it to null, so each call needs a newly
        /// supplied open connection.
        /// </summary>
        public System.Data.DataTable SpeedePledgeExport(int tnEntireseries,long tnStartserialno,long tnEndserialno,int tnTransnet,Ldcommon.ldclasslibrary loLdcommon,string tcFilePath,DateTime tdExecutiondate,int tnDirectexport,string tcExchangecode
        ,string tcExchangeoperation,string tcBackend,LdAddon.ldclasslibrary loLdAddon,string tcPledgordpid, out System.Data.DataTable tblOutExportpledge,string tcPoaid,string tcDdpiPoaid,string tcDdpiPoacode,int tnUseAgreementnumber)
        {
            string pcSqlmsg = string.Empty;
            System.IO.StreamWriter loFile = null;
            // The command is created before the open check and reused for every batch-number
            // update and both status updates; its Transaction is reassigned each time a new
            // transaction begins.
            Oracle.ManagedDataAccess.Client.OracleCommand loCmd = loLdcommon.gcConn.CreateCommand();
            // loTrans holds the transaction currently open, or null. Each batch-number update
            // commits and clears it, so the catch block can only roll back the one transaction
            // still open when the failure happened.
            Oracle.ManagedDataAccess.Client.OracleTransaction loTrans = null; 
            tblOutExportpledge = null;
            try
            {
                // The caller must pass an open connection, since nothing opens it here. Even an
                // early return runs the finally block, which disposes the connection.
                if (loLdcommon.gcConn.State != System.Data.ConnectionState.Open)
                {
                    loLdcommon.gcErrormessage = "Connection Error";
                    return null;
                }

                // A 32-bit process on a 64-bit system is refused with a message; on a 32-bit
                // system the check is skipped entirely.
                if (Environment.Is64BitOperatingSystem == true)
                {
                    if (Environment.Is64BitProcess == false)
                    {
                        loLdcommon.gcErrormessage = "Use x64 or AnyCPU Build";
                        if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                        {
                            loLdcommon.gcConn.Close();
                        }
                        return null;
                    }
                }

                string pcImportfolder;
                // A blank or all-space path falls back to the user's temp folder. Trim is called
                // on tcFilePath, so it must not be null.
                if (tcFilePath.Trim() == "")
                {
                    pcImportfolder = Path.GetTempPath();
                }
                else
                {
                    pcImportfolder = tcFilePath.Trim();
                }
                try
                {
                    // CreateDirectory also creates missing parent folders and does nothing when a
                    // folder already exists. Both folders must exist before any StreamWriter below
                    // opens a file in the exchange-code subfolder.
                    Directory.CreateDirectory(pcImportfolder);
                    Directory.CreateDirectory(pcImportfolder + @"\" + tcExchangecode.Trim());

                }
                catch (Exception oErr1)
                {
                    // A folder failure is logged with the exception's stack trace and returns
                    // null, with no query run and no batch number taken.
                    loLdcommon.gcErrormessage = "Error creating folder: " + pcImportfolder + System.Environment.NewLine;
                    loLdcommon.WriteToErrorLog("ExportDemat.DB.expodem.SpeedePledgeExport", oErr1.StackTrace, loLdcommon.gcErrormessage, "",
                     "", pcSqlmsg);
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;

                }

                System.Data.DataTable dtExchangeParms;
                // The query joins each exchange parameter row a to the row b with the same llkey,
                // exchange, financial year and corpact_sl whose operation is a's target operation.
                // One result row therefore carries both a's settings and the target_ columns. Only
                // rows with corpact_sl 0 are read. Text values are embedded with single quotes
                // doubled, while the firm number and financial year are embedded as they are.
                string pcSql2 = "select a.teisexch_backend,a.teisexch_typusetyp,a.teisexch_cdsldef,a.teisexch_cdselltype, ";
                pcSql2 += " a.teisexch_cdbuydef,a.teisexch_cdbuytype,a.teisexch_iscustodianbroker, ";
                pcSql2 += " a.teisexch_isownaccred,isustax_iscustodianbroker,b.teisexch_backend as target_backend, ";
                pcSql2 += " b.teisexch_typusetyp as target_typusetyp, b.teisexch_cdsldef as target_cdsldef, ";
                pcSql2 += " b.teisexch_cdselltype as target_cdselltype,b.teisexch_cdbuydef as target_cdbuydef, ";
                pcSql2 += " b.teisexch_cdbuytype as target_cdbuytype,b.teisexch_iscustodianbroker as target_iscustodianbroker, ";
                // equtype is '001' for the listed exchange operations and a blank otherwise. The
                // detail query marks its rows 1 or 0 the same way, to choose the file layout.
                pcSql2 += " b.teisexch_isownaccred as target_isownaccred, case when a.teisexch_operation in ('GDEC','EDEC','CONVG','CONVE','GBCM','GB07','GBDT','GR98') then '001' else ' ' ";
                pcSql2 += " end as equtype from itca_system_exchangeparms a, itca_system_exchangeparms b where a.teisexch_corpact_sl=0 ";
                pcSql2 += " and a.teisexch_llkey = " + loLdcommon.gcFirmnumber + " and a.teisexch_cdexch = '" + (tcExchangecode ?? "").Replace("'", "''") + "' ";
                pcSql2 += " and a.teisexch_cdopsn = '" + (tcExchangeoperation ?? "").Replace("'", "''") + "' and a.teisexch_finyear='" + loLdcommon.gcFinancialyear + "' ";
                pcSql2 +=" and a.teisexch_llkey = b.teisexch_llkey  and a.teisexch_cdexch = b.teisexch_cdexch  and a.TEISEXCH_TARGET_cdopsn = b.teisexch_cdopsn ";
                pcSql2 +=" and a.TEISEXCH_FINYEAR = b.TEISEXCH_FINYEAR and a.TEISEXCH_CORPACT_SL = b.TEISEXCH_CORPACT_SL ";
                // getExchangeparameter reports through loLdcommon.gcErrormessage, whose first two
                // characters must be OK for the export to go on. Only the first row of
                // dtExchangeParms is read below.
                dtExchangeParms = loLdAddon.getExchangeparameter(1, 1, pcSql2, "", tcBackend, "", tcExchangecode, tcExchangeoperation, loLdcommon);
               
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }
                // dtSlipDetails becomes the return value. The condition 1 = 2 matches no row, so
                // Fill only copies the column layout of pp_demtat_outgoingpledge. ExportedFile is
                // then added, and each opened file adds a row in which only that column is set.
                System.Data.DataTable dtSlipDetails = new System.Data.DataTable();
                pcSql2 = @"select a.teispledge_dpcode as dpcode,a.teispledge_pldgordropid as pldgordropid,a.TEISPLEDGE_EXECUTIONTIME as executiontime,a.teispledge_qty as qty,";
                pcSql2 += @"a.teispledge_qtyinaction as qtyinaction,a.teispledge_slipno as slipno,";
                pcSql2 += @"a.ROWID as ExportRowids ";
                pcSql2 += @" from pp_demtat_outgoingpledge a where 1 = 2 ";
                loLdcommon.moDataadapter = new OracleDataAdapter(pcSql2, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(dtSlipDetails);
                dtSlipDetails.Columns.Add("ExportedFile", typeof(string));
                System.Data.DataTable dtExpsortdatadetail = new System.Data.DataTable();
                pcSql2 = string.Empty;
                // txn_execution_date and txn_date are divided by 86400000 to count days after
                // 1970-01-01, so 86400000 gives 02-01-1970. Quantity is rounded to 3 decimals, and
                // null client text columns become a single space. Rowscount is count(*) over the
                // whole result, so every row holds the total row count.
                pcSql2 += "select a.serialno as serialno,a.dpserialno as dpserialno,a.agreementnumber as agreementnumber,a.productcode as productcode, ";
                pcSql2 += @"a.productname as productname,a.productcategory as productcategory,a.dtisinnumber as dtisinnumber, ";
                pcSql2 += @"a.fromcdslaccount as fromcdslaccount,a.tocdslaccount as tocdslaccount, ";
                pcSql2 += @"to_char(date '1970-01-01' + a.txn_execution_date/86400000,'dd-MM-yyyy') as txn_execution_date, ";
                pcSql2 += @"to_char(date '1970-01-01' + a.txn_date/86400000,'dd-MM-yyyy') as txn_date, ";
                pcSql2 += @"round(a.quantity,3) as quantity,a.slipno as slipno,a.slipletter as slipletter,a.batchno as batchno, ";
                pcSql2 += @"a.fromclientname as fromclientname,a.toclientname as toclientname,a.fromdpid as fromdpid, ";
                pcSql2 += @"a.todpid as todpid,a.pledgetype as pledgetype,a.toclientdpcode as toclientdpcode,";
                pcSql2 += "a.toclientdpid as toclientdpid, ";
                pcSql2 += "nvl(a.client_language,' ') as language, ";
                pcSql2 += "nvl(a.client_telephone,' ') as telephone, ";
                pcSql2 += "nvl(a.client_facsimile,' ')  as facsimile, ";
                pcSql2 += "nvl(a.client_nationality,' ') as nationality, ";
                pcSql2 += "nvl(a.client_email,' ') as email, ";
                pcSql2 += "nvl(rtrim(ltrim(replace(a.client_residentialindicator,'&',''))),' ') as residentialindicator, ";
                pcSql2 += "nvl(a.client_category,' ') as clientcategory, ";
                pcSql2 += "nvl(a.client_mobile,' ')  as mobile, ";
                pcSql2 += @" nvl(a.client_pan,' ') as panno,nvl(a.client_address,' ') as address,nvl(a.client_city,' ') as city,nvl(a.client_country,' ') as country,nvl(a.client_pincode,' ') as pincode ";
                pcSql2 += ",a.fromclientname as firstname,a.broker_dp_id as broker_dp_id,a.broker_client_id as broker_client_id,";
                pcSql2 += @"nvl(a.client_middlename,' ') as middlename,nvl(a.client_lastname,' ') as lastname ";
                // executiontime is the latest execution time among outgoing pledge rows for the
                // same operation whose exchange code, financial year and slip number,
                // concatenated, equal the record's.
                pcSql2 += @",(select max(b.teispledge_executiontime) from pp_demtat_outgoingpledge b where b.teispledge_exchcode||b.teispledge_finyear||b.teispledge_slipno = a.exchcode||a.finyear||cast(a.exchslipno as varchar2(20)) and b.teispledge_exchoperation = :pOperation) as executiontime ";
                // equtype and teispledge_exchoperation depend only on the bound operation, so
                // every row of the result holds the same value for each of them.
                pcSql2 += @",:pOperation as teispledge_exchoperation,case when :pOperation in ('GDEC','EDEC','CONVG','CONVE','GBCM','GB07','GBDT','GR98') then 1 else 0 end as equtype,count(*) over () as Rowscount ";
                pcSql2 += @" from demat_pledgor_info a where a.firmnumber = " + loLdcommon.gcFirmnumber + " ";
                pcSql2 += @"and a.exchangecode = '" + (tcExchangecode ?? "").Replace("'", "''") + "'  ";
                // The execution date column holds epoch milliseconds; its day is compared with the
                // bound execution date.
                pcSql2 += @"and trunc(date '1970-01-01' + a.txn_execution_date/86400000) = :pExecutiondate";
                pcSql2 += @" and a.pledgor_dpid = '" + (tcPledgordpid ?? "").Replace("'", "''") + "' ";
                // A tnEntireseries of 1 exports every serial number. Any other value keeps rows
                // from tnStartserialno to tnEndserialno, with both ends included by BETWEEN.
                if (tnEntireseries != 1)
                {
                    pcSql2 += @" and  a.serialno between " + tnStartserialno.ToString() + " and " + tnEndserialno.ToString() + "";
                }
                // A non-empty tcPoaid keeps only rows whose poaid equals it; null or empty applies
                // no POA filter.
                if (!string.IsNullOrEmpty(tcPoaid))
                {
                    pcSql2 += @" and  a.poaid = '" + tcPoaid.Replace("'", "''") + "' ";
                }

                // Rows are picked only when pledge type is 1, 2, 3, 13, 14, 16 or 18, uploadflag
                // is 1, txn_status is 0 and exception_flag is not 'N'. A null exception_flag also
                // fails the last test. Once committed, the status updates at the end set
                // txn_status to 3, so exported rows no longer match on a later run.
                pcSql2 += @" and a.pledgetype in (1,2,3,13,14,16,18) ";
                pcSql2 += @" and a.uploadflag=1 and a.txn_status = 0 and a.exception_flag <> 'N' ";
                pcSql2 += @" and a.pledgor_dpid ='" + (tcPledgordpid ?? "").Replace("'", "''") + "' ";
                // A record qualifies only when its concatenated exchange code, financial year and
                // slip number equal the same concatenation of an outgoing pledge row for this
                // exchange and operation.
                pcSql2 += "and a.exchcode||a.finyear||cast(a.exchslipno as varchar2(20)) in ( ";
                pcSql2 += "select a.teispledge_exchcode||a.teispledge_finyear||a.teispledge_slipno from pp_demtat_outgoingpledge a where a.TEISPLEDGE_EXCHCODE ='" + (tcExchangecode ?? "").Replace("'", "''") + "' ";
                pcSql2 += " and a.TEISPLEDGE_exchoperation='" + (tcExchangeoperation ?? "").Replace("'", "''") + "')";

                loLdcommon.moDataadapter = new OracleDataAdapter(pcSql2, loLdcommon.gcConn);
                // Binding by name lets one pExecutiondate and one pOperation parameter fill every
                // occurrence. :pOperation appears three times and before :pExecutiondate in the
                // text, so positional binding would not line up with the two parameters added.
                loLdcommon.moDataadapter.SelectCommand.BindByName = true;
                // Date drops the time of day, so it compares equal to the truncated execution day
                // computed in the query.
                loLdcommon.moDataadapter.SelectCommand.Parameters.Add("pExecutiondate", OracleDbType.Date).Value = tdExecutiondate.Date;
                loLdcommon.moDataadapter.SelectCommand.Parameters.Add("pOperation", OracleDbType.Varchar2).Value = tcExchangeoperation ?? "";
                loLdcommon.moDataadapter.Fill(dtExpsortdatadetail);

                // An empty result counts as failure: null is returned with a message, and no batch
                // number is taken and no file is written.
                if (dtExpsortdatadetail.Rows.Count == 0)
                {
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    loLdcommon.gcErrormessage = "No data's exist for export";
                    return null;
                }

                // The lists gather the keys of every fetched row. Both layouts below write every
                // row, so the status updates cover exactly the exported records.
                List<long> laSerialno = new List<long>();
                List<long> laDpserialno = new List<long>();
                List<long> laBatchno = new List<long>();
                List<string> laProductcode = new List<string>();
                string pcSlipletter = string.Empty;
                string pcBatchno = string.Empty;
                int lnCount = 0;
                foreach (System.Data.DataRow loDr in dtExpsortdatadetail.Rows)
                {
                    laSerialno.Add(Convert.ToInt64(loDr["serialno"]));
                    laDpserialno.Add(Convert.ToInt64(loDr["dpserialno"]));
                    laProductcode.Add(Convert.ToString(loDr["productcode"]));
                    lnCount = lnCount + 1;
                    // pcSlipletter and pcBatchno are overwritten on each pass, so every record
                    // header uses the values of the last row fetched.
                    pcSlipletter = Convert.ToString(loDr["slipletter"]);
                    pcBatchno = Convert.ToString(loDr["batchno"]);
         
                }
                System.Data.DataRow loDrexportpath;
                // lnCount equals the number of fetched rows, which the check above made non-zero,
                // so this block always runs. lnCount is reused below as the count of rows still to
                // write.
                if (lnCount != 0)
                {
                    int lnBatchno = 1;
                    // getslipbook reports through gcErrormessage like getExchangeparameter. An
                    // error or an empty slip book ends the export before any batch number is
                    // stored or any file is written.
                    System.Data.DataTable dtSlipBook = loLdAddon.getslipbook(1, 1, "", "teisslbk_exchcode = '" + (tcExchangecode ?? "").Replace("'", "''") + "'", "", loLdcommon);
                    if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                    {
                        if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                        {
                            loLdcommon.gcConn.Close();
                        }
                        return null;
                    }
                    if (dtSlipBook.Rows.Count == 0)
                    {
                        loLdcommon.gcErrormessage = "Slipletter is not Created";
                        if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                        {
                            loLdcommon.gcConn.Close();
                        }
                        return null;
                    }
                    // Each file's batch number is sequence plus noincrease from the first slip
                    // book row. For example, sequence 100 and noincrease 4 give batch 104 and
                    // store 5, so the next file gets 105.
                    lnBatchno = Convert.ToInt32(dtSlipBook.Rows[0]["teisslbk_sequence"]) + Convert.ToInt32(dtSlipBook.Rows[0]["teisslbk_noincrease"]);

                    // The increment goes into the in-memory row and later batch numbers are
                    // computed from it, so numbers stay consecutive within this run without
                    // rereading the slip book.
                    dtSlipBook.Rows[0]["teisslbk_noincrease"] = Convert.ToInt32(dtSlipBook.Rows[0]["teisslbk_noincrease"]) + 1;

                    loCmd.CommandType = System.Data.CommandType.Text;
                    // The new noincrease value is written to teissera_batchnumber in a transaction
                    // of its own that commits at once, before the file exists, so the number stays
                    // taken even if the export fails later.
                    loTrans = loLdcommon.gcConn.BeginTransaction();
                    loCmd.Transaction = loTrans;
                    loCmd.CommandText = "update itca_system_exchangeparms set teissera_batchnumber=:a";
                    loCmd.CommandText += " where teissera_exchange_corpactyear = :b ";
                    loCmd.CommandText += " and teissera_llkey = :c and teissera_cdexch = :d ";

                    // ODP.NET binds by position unless BindByName is set, and it is not set on
                    // this command, so the four values must be added in the order :a, :b, :c, :d.
                    loCmd.Parameters.Add(":a", Convert.ToInt32(dtSlipBook.Rows[0]["teisslbk_noincrease"]));
                    loCmd.Parameters.Add(":b", loLdcommon.gcFirmnumber);
                    loCmd.Parameters.Add(":c", dtSlipBook.Rows[0]["teisslbk_llkey"]);
                    loCmd.Parameters.Add(":d", dtSlipBook.Rows[0]["teisslbk_cdexchcoll"]);

                    loCmd.ExecuteNonQuery();
                    loTrans.Commit();
                    // Clearing loTrans after the commit keeps the catch block from rolling back a
                    // finished transaction.
                    loTrans = null;

                    // Each file gets a random name under a subfolder named after the trimmed
                    // exchange code, made with the export folder above.
                    string filepath2 = pcImportfolder + @"\" + tcExchangecode.Trim() + @"\" + System.IO.Path.GetRandomFileName() + ".csv";
                    // GetRandomFileName rarely names an existing file. If it does, the old file is
                    // deleted, and a failed delete only sets a warning.
                    if (System.IO.File.Exists(filepath2))
                    {
                        try
                        {
                            System.IO.File.Delete(filepath2);
                        }
                        catch (Exception)
                        {
                            loLdcommon.gcWarningmessage = "Unable to delete file: " + filepath2;
                        }
                    }
               
                    // StreamWriter(path) creates or overwrites the file and writes UTF-8 without a
                    // byte order mark.
                    loFile = new System.IO.StreamWriter(filepath2);

                    // Every opened file adds its own row, so the returned table lists the files in
                    // the order they were written.
                    loDrexportpath = dtSlipDetails.NewRow();
                    loDrexportpath["ExportedFile"] = filepath2;
                    dtSlipDetails.Rows.Add(loDrexportpath);
                    // The count in the first record header is capped at 5000, the most records one
                    // file takes; 7300 rows give 5000 here.
                    int lnSeriesCount = laDpserialno.Count;
                    if (laDpserialno.Count > 5000)
                    {
                        lnSeriesCount = 5000;
                    }
                    // The first row's equtype picks the layout for the whole run. 0 gives 5-digit
                    // serial numbers and 15-digit quantities; any other value gives 6-digit serial
                    // numbers and 18-digit quantities.
                    if (Convert.ToInt16(dtExpsortdatadetail.Rows[0]["equtype"]) == 0)
                    {
                        // Layout 0 opens each file with a batch line holding the batch number
                        // zero-padded to 7 digits, so 104 becomes 0000104.
                        loFile.WriteLine("00000000ESBOBD00ESBO" + lnBatchno.ToString().Trim().PadLeft(7, '0') + "99999");
                        if (tcExchangeoperation.Trim() == "EPLE" && Convert.ToInt16(dtExpsortdatadetail.Rows[0]["equtype"]) == 0)
                        {
                            // The header holds teisexch_cdsldef upper-cased and padded to 8, the
                            // last row's slip letter and batch number, and the capped count padded
                            // to 5. A type letter follows, C when equtype is 1 and otherwise G
                            // whatever teisexch_typusetyp holds, then 12 spaces.
                            loFile.WriteLine("02" + "01288" + dtExchangeParms.Rows[0]["teisexch_cdsldef"].ToString().Trim().ToUpper().PadRight(8, ' ') +
                            "CA" + pcSlipletter.Trim().ToUpper() + pcBatchno.Trim().ToUpper() + lnSeriesCount.ToString().Trim().PadLeft(5, '0') +
                            (Convert.ToInt16(dtExpsortdatadetail.Rows[0]["equtype"]) == 1 ? ("C") : (Convert.ToInt16(dtExchangeParms.Rows[0]["teisexch_typusetyp"]) == 1 ? ("G") : "G"))
                            + "".PadLeft(12, ' '));
                        }
                        else
                        {
                            loFile.WriteLine("02" + "01288" + dtExchangeParms.Rows[0]["teisexch_cdsldef"].ToString().Trim().ToUpper().PadRight(8, ' ') +
                            "CA" + pcSlipletter.Trim().ToUpper() + pcBatchno.Trim().ToUpper() + lnSeriesCount.ToString().Trim().PadLeft(5, '0') +
                            (Convert.ToInt16(dtExpsortdatadetail.Rows[0]["equtype"]) == 1 ? ("C") : (Convert.ToInt16(dtExchangeParms.Rows[0]["teisexch_typusetyp"]) == 1 ? ("G") : "G"))
                            + "".PadLeft(12, ' '));
                        }

                        // lnRecordcount stays the total row count and lnApprovedCount is never
                        // reset. Each file's statistics therefore report the run total and the
                        // records written up to and including that file.
                        int lnRecordcount = dtExpsortdatadetail.Rows.Count;
                        int lnApprovedCount = 0;
                        // lnTmpTotQty and lnRollCount cover the current file only and reset on
                        // rollover. lnPrevEquType starts at -1, so the first row never triggers a
                        // rollover.
                        double lnTmpTotQty = 0;
                        int lnFileSrlNo = 1;
                        int lnRollCount = 0;
                        int lnPrevEquType = -1;
                        string lsQty = string.Empty;
                        int lnSrlno = 0;
                        foreach (System.Data.DataRow loDr in dtExpsortdatadetail.Rows)
                        {
                           
                            // Before a row is written, the current file is closed and a new one
                            // opened if equtype differs from the previous row's or 5000 records
                            // are already in the file. equtype is the same on every row, so only
                            // the 5000 limit can fire: 12000 rows give files of 5000, 5000 and
                            // 2000.
                            if ((lnPrevEquType != -1 && (lnPrevEquType != (Convert.ToInt16(loDr["equtype"])) )) || lnRollCount==5000)
                            {
                                // The trailer carries the file's total quantity in thousandths,
                                // padded to 15 digits; quantities 12.5 and 3 give 000000000015500.
                                // The batch line is then repeated to end the file.
                                lsQty = (lnTmpTotQty * 1000).ToString().Trim();
                                lsQty = lsQty.PadLeft(15, '0');
                                loFile.WriteLine("01" + "01288" + "".PadLeft(120, '0') + lsQty + "".PadLeft(90, '0')
                                + "".PadLeft(7, ' ') + lsQty);
                                loFile.WriteLine("00000000ESBOBD00ESBO" + lnBatchno.ToString().Trim().PadLeft(7, '0') + "99999");
                               
                                if (loFile != null)
                                {
                                    loFile.Close();
                                   // setUserImportFilesstat records the file's size and last write
                                   // time. The writer is closed first so that all buffered text is
                                   // on disk when these are read.
                                   loLdcommon.setUserImportFilesstat(tdExecutiondate, "EXPORT", filepath2, tcExchangecode, "", 0, lnRecordcount, lnApprovedCount, new System.IO.FileInfo(filepath2).Length, System.IO.File.GetLastWriteTime(filepath2), 0, 0);
                                }
                                // The next file takes the next batch number, committed at once in
                                // its own transaction as for the first file.
                                lnBatchno = Convert.ToInt32(dtSlipBook.Rows[0]["teisslbk_sequence"]) + Convert.ToInt32(dtSlipBook.Rows[0]["teisslbk_noincrease"]);

                                dtSlipBook.Rows[0]["teisslbk_noincrease"] = Convert.ToInt32(dtSlipBook.Rows[0]["teisslbk_noincrease"]) + 1;
                                loCmd.CommandType = System.Data.CommandType.Text;
                                loTrans = loLdcommon.gcConn.BeginTransaction();
                                loCmd.Transaction = loTrans;
                                loCmd.CommandText = "update itca_system_exchangeparms set teissera_batchnumber=:a";
                                loCmd.CommandText += " where teissera_exchange_corpactyear = :b ";
                                loCmd.CommandText += " and teissera_llkey = :c and teissera_cdexch = :d ";
                                // The command still holds the four values from the previous
                                // update, so without Clear it would carry eight parameters.
                                loCmd.Parameters?.Clear();

                                loCmd.Parameters.Add(":a", Convert.ToInt32(dtSlipBook.Rows[0]["teisslbk_noincrease"]));
                                loCmd.Parameters.Add(":b", loLdcommon.gcFirmnumber);
                                loCmd.Parameters.Add(":c", dtSlipBook.Rows[0]["teisslbk_llkey"]);
                                loCmd.Parameters.Add(":d", dtSlipBook.Rows[0]["teisslbk_cdexchcoll"]);

                                loCmd.ExecuteNonQuery();
                                loTrans.Commit();
                                loTrans = null;
                                loCmd.Parameters?.Clear();

                                //Write new file
                                filepath2 = pcImportfolder + @"\" + tcExchangecode.Trim() + @"\" + System.IO.Path.GetRandomFileName() + ".csv";

                                try
                                {
                                    if (System.IO.File.Exists(filepath2))
                                    {
                                        System.IO.File.Delete(filepath2);
                                    }
                                }
                                catch (Exception)
                                {
                                    loLdcommon.gcWarningmessage = "Unable to delete file: " + filepath2;
                                }
  
                                loFile = new System.IO.StreamWriter(filepath2);

                                loDrexportpath = dtSlipDetails.NewRow();
                                loDrexportpath["ExportedFile"] = filepath2;
                                dtSlipDetails.Rows.Add(loDrexportpath);
                                // For a change of equtype, lnCount restarts from Rowscount.
                                // Otherwise 5000 rows were just written and are taken off what
                                // remains: 12000 gives 7000 for the second file, capped to 5000,
                                // and 2000 for the third.
                                if (lnPrevEquType != (Convert.ToInt16(loDr["equtype"])))
                                {
                                    lnCount = Convert.ToInt32(loDr["Rowscount"]);
                                }
                                else
                                {
                                    lnCount -= 5000;
                                }
                                // Record serial numbers restart at 1 in each file, and the header
                                // below uses the current row's equtype instead of the first row's.
                                lnFileSrlNo = 1;

                                lnSeriesCount = lnCount;
                                if (lnSeriesCount > 5000)
                                {
                                    lnSeriesCount = 5000;
                                }
                                lnRollCount = 0;
                                lnTmpTotQty = 0.0;
                                loFile.WriteLine("00000000ESBOBD00ESBO" + lnBatchno.ToString().Trim().PadLeft(7, '0') + "99999");
                                loFile.WriteLine("02" + "01288" + dtExchangeParms.Rows[0]["teisexch_cdsldef"].ToString().Trim().ToUpper().PadRight(8, ' ') +
                                "CA" + pcSlipletter.Trim().ToUpper() + pcBatchno.Trim().ToUpper() + lnSeriesCount.ToString().Trim().PadLeft(5, '0') +
                                (Convert.ToInt16(loDr["equtype"]) == 1 ? ("C") : (Convert.ToInt16(dtExchangeParms.Rows[0]["teisexch_typusetyp"]) == 1 ? ("G") : "G"))
                                + "".PadLeft(12, ' '));
                            }

                            string pcFromClientId2 = dtExpsortdatadetail.Rows[lnSrlno]["broker_client_id"].ToString().Trim();
                            
                            lnPrevEquType = Convert.ToInt16(dtExpsortdatadetail.Rows[lnSrlno]["equtype"]);
                            // One entry is added per exported record, in row order.
                            laBatchno.Add(lnBatchno);
                            // Quantity is written in thousandths with no decimal point, so 7
                            // becomes 7000 and then 000000000007000.
                            lsQty = (Convert.ToDouble(dtExpsortdatadetail.Rows[lnSrlno]["quantity"]) * 1000).ToString().Trim();
                            lsQty = lsQty.PadLeft(15, '0');
                            // Fields in order: serial number padded to 5, todpid, quantity,
                            // execution date as ddMMyyyy, dtisinnumber, agreement number, and
                            // broker_client_id zero-padded to 20. Then come teisexch_cdsldef only
                            // for equtype 1, teisexch_cdselltype only when target_isownaccred is
                            // not 0, and executiontime. The operation adds GNPO for GDEC, 01288
                            // for EDEC or EPLE, C0017 for TRF, and nothing otherwise. The pledge
                            // type is padded to 2, or G for equtype 1.
                            loFile.WriteLine("01" + "01288" + lnFileSrlNo.ToString().Trim().PadLeft(5, '0') +
                            "ES" + Convert.ToString(dtExpsortdatadetail.Rows[lnSrlno]["todpid"]) + lsQty + tdExecutiondate.ToString("ddMMyyyy") +
                            "" + "".PadLeft(8, ' ') + Convert.ToString(dtExpsortdatadetail.Rows[lnSrlno]["dtisinnumber"]).Trim() +
                            Convert.ToString(dtExpsortdatadetail.Rows[lnSrlno]["agreementnumber"]).Trim() + Convert.ToString(dtExpsortdatadetail.Rows[lnSrlno]["broker_client_id"]).Trim().PadLeft(20, '0') +
                            "".PadLeft(20, ' ') + "".PadLeft(2, ' ') + "".PadLeft(8, ' ')
                            + ((Convert.ToInt32(dtExpsortdatadetail.Rows[lnSrlno]["equtype"]) == 1) ? Convert.ToString(dtExchangeParms.Rows[0]["teisexch_cdsldef"]).PadRight(8, ' ') : "".PadRight(8, ' '))
                            + ((Convert.ToInt16(dtExchangeParms.Rows[0]["target_isownaccred"]) == 0) ? "".PadRight(8, ' ') : Convert.ToString(dtExchangeParms.Rows[0]["teisexch_cdselltype"]).Trim().PadRight(8, ' '))
                            + Convert.ToString(dtExpsortdatadetail.Rows[lnSrlno]["executiontime"]) + (tcExchangeoperation.Trim() == "GDEC" ? "GNPO" : tcExchangeoperation.Trim() == "EDEC" ? "01288" : tcExchangeoperation.Trim() == "TRF" ? "C0017" : tcExchangeoperation.Trim() == "EPLE" ? "01288" : "") + (Convert.ToInt32(dtExpsortdatadetail.Rows[lnSrlno]["equtype"]) == 1 ? ("G") : Convert.ToString(dtExpsortdatadetail.Rows[lnSrlno]["pledgetype"]).Trim().PadLeft(2, '0')) +
                            (Convert.ToString(dtExpsortdatadetail.Rows[lnSrlno]["teispledge_exchoperation"]) == "PPRI" ? tcDdpiPoaid.Trim().PadLeft(8, ' ') : Convert.ToString(dtExpsortdatadetail.Rows[lnSrlno]["productcode"]).Trim().PadLeft(8, ' ')) +
                            "".PadLeft(12, ' ') +
                            "" +
                            (Convert.ToString(dtExpsortdatadetail.Rows[lnSrlno]["teispledge_exchoperation"]) == "PPRI" ? ("00000000") : ("")) +
              (tnUseAgreementnumber == 0 ? ("".PadLeft(401, ' ')) : ("".PadLeft(339, ' '))) + (tnUseAgreementnumber == 0 ? ("") : (Convert.ToString(dtExpsortdatadetail.Rows[lnSrlno]["lspSeaId"]).Trim().PadRight(20, ' '))) + (tnUseAgreementnumber==0?(""):("".PadRight(42, ' '))));
                            
                            lnPrevEquType = Convert.ToInt16(dtExpsortdatadetail.Rows[lnSrlno]["equtype"]);
                            // These counters advance once per written record. lnSrlno moves in
                            // step with the foreach, so Rows[lnSrlno] is always the same row as
                            // loDr.
                            lnApprovedCount = lnApprovedCount + 1;
                            lnFileSrlNo = lnFileSrlNo + 1;
                            lnRollCount = lnRollCount + 1;
                            lnTmpTotQty = lnTmpTotQty + Convert.ToDouble(dtExpsortdatadetail.Rows[lnSrlno]["quantity"]);

                            lnSrlno = lnSrlno + 1;
                        }
                        // After the loop the last file gets the same trailer and closing batch
                        // line as a file closed on rollover, and its statistics are recorded.
                        lsQty = (lnTmpTotQty * 1000).ToString().Trim();
                        lsQty = lsQty.PadLeft(15, '0');
                        loFile.WriteLine("01" + "01288" + "".PadLeft(120, '0') + lsQty + "".PadLeft(90, '0')
                        + "".PadLeft(7, ' ') + lsQty);
                        loFile.WriteLine("00000000ESBOBD00ESBO" + lnBatchno.ToString().Trim().PadLeft(7, '0') + "99999");
                        if (loFile != null)
                        {
                            loFile.Close();
                            loLdcommon.setUserImportFilesstat(tdExecutiondate, "EXPORT", filepath2, tcExchangecode, "", 0, lnRecordcount, lnApprovedCount, new System.IO.FileInfo(filepath2).Length, System.IO.File.GetLastWriteTime(filepath2), 0, 0);
                        }
                    }
                    else
                    {
                        // Layout 1 has no separate batch line. Its header holds 0 and the batch
                        // number padded to 8, teisexch_cdsldef, a code chosen by equtype and
                        // teisexch_typusetyp, and the capped count padded to 6. Then come today's
                        // date from the clock instead of the execution date, the user id cut or
                        // padded to exactly 8 characters, and teisexch_cdsldef or
                        // teisexch_cdselltype padded to 8.
                        loFile.WriteLine("0" + lnBatchno.ToString().Trim().PadLeft(8, '0') + "BD000192" + "BD" + Convert.ToString(dtExchangeParms.Rows[0]["teisexch_cdsldef"]).Trim().ToUpper() + (Convert.ToInt16(dtExpsortdatadetail.Rows[0]["equtype"]) == 1 ? ("00325822") : (Convert.ToInt16(dtExchangeParms.Rows[0]["teisexch_typusetyp"]) == 1 ? ("00022927") : "00325822")) + "" + lnSeriesCount.ToString().Trim().PadLeft(6, '0') +
                            DateTime.Now.ToString("ddMMyyyy") + loLdcommon.gcUserid.Trim().PadRight(8, ' ').Substring(0, 8) + (Convert.ToInt16(dtExpsortdatadetail.Rows[0]["equtype"]) == 1 ? Convert.ToString(dtExchangeParms.Rows[0]["teisexch_cdsldef"]).Trim().PadRight(8,' ') : (Convert.ToInt16(dtExchangeParms.Rows[0]["teisexch_typusetyp"]) == 1 ? Convert.ToString(dtExchangeParms.Rows[0]["teisexch_cdsldef"]).Trim().PadRight(8, ' ') : Convert.ToString(dtExchangeParms.Rows[0]["teisexch_cdselltype"]).Trim().PadRight(8, ' '))) + "".PadLeft(2, ' '));
                        int lnRecordcount = dtExpsortdatadetail.Rows.Count;
                        // lnRecordcount2 takes the place of lnApprovedCount from layout 0 and is
                        // likewise not reset per file.
                        int lnRecordcount2 = 0;
                        string lsQty = string.Empty;
                        int lnFileSrlno = 1;
                        int lnRollCount = 0;
                        int lnPrevEquType = -1;
                        double lnTmpTotQty = 0;
                        int lnSrlno = 0;
                        foreach (System.Data.DataRow loDr in dtExpsortdatadetail.Rows)
                        {
                            
                            // As in layout 0, equtype cannot change between rows, so only the 5000
                            // limit starts a new file.
                            if ((lnPrevEquType != -1 && lnPrevEquType != Convert.ToInt16(loDr["equtype"]) ) || lnRollCount == 5000)
                            {
                                // The layout 1 trailer writes the file total twice, in thousandths
                                // padded to 18 digits, and unlike layout 0 no batch line follows
                                // it.
                                lsQty = (lnTmpTotQty * 1000).ToString().Trim();
                                lsQty = lsQty.PadLeft(18, '0');
                                loFile.WriteLine("0" + lnBatchno.ToString().Trim().PadLeft(8, '0') +
                                "99" + "9".PadLeft(36, '0') + "".PadLeft(15, ' ') + "9".PadLeft(72, '0') +
                                lsQty + "9".PadLeft(54, '0') + "9".PadLeft(144, '0') +
                                "9".PadRight(90, '0') + "".PadLeft(30, ' ') + lsQty);
                            
                                if (loFile != null)
                                {
                                    loFile.Close();
                                    loLdcommon.setUserImportFilesstat(tdExecutiondate, "EXPORT", filepath2, tcExchangecode, "", 0, lnRecordcount, lnRecordcount2, new System.IO.FileInfo(filepath2).Length, System.IO.File.GetLastWriteTime(filepath2), 0, 0);
                                }
                                // Here the counters are reset and the new file opened before the
                                // next batch number is taken, the reverse of layout 0. The header
                                // is written only after the update, so it carries the new number.
                                lnRollCount = 0;
                                lnFileSrlno = 1;
                                lnTmpTotQty = 0;
                                filepath2 = pcImportfolder + @"\" + tcExchangecode.Trim() + @"\" + System.IO.Path.GetRandomFileName() + ".csv";

                                try
                                {
                                    if (System.IO.File.Exists(filepath2))
                                    {
                                        System.IO.File.Delete(filepath2);
                                    }
                                }
                                catch (Exception)
                                {
                                    loLdcommon.gcWarningmessage = "Unable to delete file: " + filepath2;
                                }

                                loFile = new System.IO.StreamWriter(filepath2);

                                loDrexportpath = dtSlipDetails.NewRow();
                                loDrexportpath["ExportedFile"] = filepath2;
                                dtSlipDetails.Rows.Add(loDrexportpath);
                                // The remaining-count logic is the same as in layout 0; 12000 rows
                                // give header counts of 5000, 5000 and 2000.
                                if (lnPrevEquType != (Convert.ToInt16(loDr["equtype"])))
                                {
                                    lnCount = Convert.ToInt32(loDr["Rowscount"]);
                                }
                                else
                                {
                                    lnCount -= 5000;
                                }

                                lnSeriesCount = lnCount;
                                if (lnSeriesCount > 5000)
                                {
                                    lnSeriesCount = 5000;
                                }

                                lnBatchno = Convert.ToInt32(dtSlipBook.Rows[0]["teisslbk_sequence"]) + Convert.ToInt32(dtSlipBook.Rows[0]["teisslbk_noincrease"]);

                                dtSlipBook.Rows[0]["teisslbk_noincrease"] = Convert.ToInt32(dtSlipBook.Rows[0]["teisslbk_noincrease"]) + 1;
                                loCmd.CommandType = System.Data.CommandType.Text;
                                loTrans = loLdcommon.gcConn.BeginTransaction();
                                loCmd.Transaction = loTrans;
                                loCmd.CommandText = "update itca_system_exchangeparms set teissera_batchnumber=:a";
                                loCmd.CommandText += " where teissera_exchange_corpactyear = :b ";
                                loCmd.CommandText += " and teissera_llkey = :c and teissera_cdexch = :d ";
                                // Clear drops the previous update's values so that only these four
                                // are bound, in positional order.
                                loCmd.Parameters?.Clear();

                                loCmd.Parameters.Add(":a", Convert.ToInt32(dtSlipBook.Rows[0]["teisslbk_noincrease"]));
                                loCmd.Parameters.Add(":b", loLdcommon.gcFirmnumber);
                                loCmd.Parameters.Add(":c", dtSlipBook.Rows[0]["teisslbk_llkey"]);
                                loCmd.Parameters.Add(":d", dtSlipBook.Rows[0]["teisslbk_cdexchcoll"]);

                                loCmd.ExecuteNonQuery();
                                loTrans.Commit();
                                loTrans = null;
                               

                                loFile.WriteLine("0" + lnBatchno.ToString().Trim().PadLeft(8, '0') + "BD000192" + "BD" + Convert.ToString(dtExchangeParms.Rows[0]["teisexch_cdsldef"]).Trim().ToUpper() + (Convert.ToInt16(loDr["equtype"]) == 1 ? ("00325822") : (Convert.ToInt16(dtExchangeParms.Rows[0]["teisexch_typusetyp"]) == 1 ? ("00022927") : "00325822")) + "" + lnSeriesCount.ToString().Trim().PadLeft(6, '0') +
                                DateTime.Now.ToString("ddMMyyyy") + loLdcommon.gcUserid.Trim().PadRight(8, ' ').Substring(0, 8) + (Convert.ToInt16(loDr["equtype"]) == 1 ? Convert.ToString(dtExchangeParms.Rows[0]["teisexch_cdsldef"]).Trim().PadRight(8, ' ') : (Convert.ToInt16(dtExchangeParms.Rows[0]["teisexch_typusetyp"]) == 1 ? Convert.ToString(dtExchangeParms.Rows[0]["teisexch_cdsldef"]).Trim().PadRight(8, ' ') : Convert.ToString(dtExchangeParms.Rows[0]["teisexch_cdselltype"]).Trim().PadRight(8, ' '))) + "".PadLeft(2, ' '));

                            }
                            // pcFromClientId2 is the trimmed broker_client_id, written again later
                            // in the record padded to 35 characters.
                            string pcFromClientId2 = dtExpsortdatadetail.Rows[lnSrlno]["broker_client_id"].ToString().Trim();
                            // laBatchno gets its entry before the record is written, so
                            // laBatchno.Count is 1 only while the run's first record is built,
                            // which the record below tests.
                            laBatchno.Add(lnBatchno);
                            lnPrevEquType = Convert.ToInt16(dtExpsortdatadetail.Rows[lnSrlno]["equtype"]);
                            lsQty = (Convert.ToDouble(dtExpsortdatadetail.Rows[lnSrlno]["quantity"]) * 1000).ToString().Trim();
                            lsQty = lsQty.PadLeft(18, '0');
                            // The record opens with the batch number padded to 8, 02 and the
                            // serial number padded to 6. todpid zero-padded to 14 appears only for
                            // equtype 1, else 14 spaces. fromdpid and broker_client_id follow the
                            // execution date, and todpid is repeated unless productcategory is
                            // EQT. The next code is 01288 when target_cdsldef is IN300480 and
                            // target_isownaccred is 1, otherwise 11593. The first record of an
                            // equtype 1 run always gets 11593.
                            loFile.WriteLine("0" + lnBatchno.ToString().Trim().PadLeft(8, '0') +
                                            "02" + lnFileSrlno.ToString().Trim().PadLeft(6, '0') +
                                            "".PadLeft(4, ' ') +
                                            (Convert.ToInt16(dtExpsortdatadetail.Rows[lnSrlno]["equtype"]) == 0 ?
                                            ("".PadLeft(14, ' ')) : Convert.ToString(dtExpsortdatadetail.Rows[lnSrlno]["todpid"]).PadLeft(14, '0')) +
                                            Convert.ToString(dtExpsortdatadetail.Rows[lnSrlno]["productcode"]).Trim() +
                                            Convert.ToString(dtExpsortdatadetail.Rows[lnSrlno]["dtisinnumber"]) +
                                            lsQty + "BD00" + "" +
                                            "".PadLeft(8, ' ') + "".PadRight(16, ' ') + tdExecutiondate.ToString("ddMMyyyy") +
                                            "".PadRight(6, ' ') + Convert.ToString(dtExpsortdatadetail.Rows[lnSrlno]["fromdpid"]).Trim() + Convert.ToString(dtExpsortdatadetail.Rows[lnSrlno]["broker_client_id"]).Trim() +
                                            "".PadLeft(2, ' ') + "".PadLeft(8, ' ') + "".PadRight(17, ' ') +
                                            pcFromClientId2.PadRight(35, ' ') + "".PadLeft(50, ' ') + "".PadLeft(50, ' ') + "".PadLeft(35, ' ') + "TW" + "".PadLeft(16, ' ') +
                                            (Convert.ToString(dtExpsortdatadetail.Rows[lnSrlno]["productcategory"]) == "EQT" ? ("".PadRight(8, ' ')) : (Convert.ToString(dtExpsortdatadetail.Rows[lnSrlno]["todpid"]).Trim())) +
                                            (Convert.ToInt16(dtExpsortdatadetail.Rows[lnSrlno]["equtype"]) == 0 || laBatchno.Count != 1 ? ((Convert.ToString(dtExchangeParms.Rows[0]["target_cdsldef"]) == "IN300480" && (Convert.ToInt16(dtExchangeParms.Rows[0]["target_isownaccred"]) == 1) ? ("01288"):"11593")) : "11593") +
                                            (tcExchangeoperation.Trim() == "GDEC" ? "GNPO" : tcExchangeoperation.Trim() == "EDEC" ? "01288" : tcExchangeoperation.Trim() == "TRF" ? "C0017" : tcExchangeoperation.Trim() == "EPLE" ? "01288" : "") + (Convert.ToInt16(dtExpsortdatadetail.Rows[lnSrlno]["equtype"]) == 1 ? "01288" : Convert.ToString(dtExpsortdatadetail.Rows[lnSrlno]["pledgetype"]).Trim().PadLeft(2, '0')) +
                                            (Convert.ToString(dtExpsortdatadetail.Rows[lnSrlno]["teispledge_exchoperation"]) == "PPRI" ? tcDdpiPoaid.Trim().PadLeft(8, ' ') : Convert.ToString(dtExpsortdatadetail.Rows[lnSrlno]["productcode"]).Trim().PadLeft(8, ' ')) +
                                            "".PadRight(16, ' ') + "9".PadRight(24, ' ') + (Convert.ToString(dtExpsortdatadetail.Rows[lnSrlno]["teispledge_exchoperation"]) == "PPRI" ? ("00000000") : ("")) + "".PadRight(338, ' '));
                            
                            // These counters advance once per written record, in step with lnSrlno
                            // and the foreach row.
                            lnFileSrlno = lnFileSrlno + 1;
                            lnRollCount = lnRollCount + 1;
                            lnTmpTotQty = lnTmpTotQty + Convert.ToDouble(dtExpsortdatadetail.Rows[lnSrlno]["quantity"]);
                            lnRecordcount2++;
                            lnSrlno = lnSrlno + 1;
                        }

                        // The last file gets the same trailer as one closed on rollover, followed
                        // by its statistics.
                        lsQty = (lnTmpTotQty * 1000).ToString().Trim();
                        lsQty = lsQty.PadLeft(18, '0');
                        loFile.WriteLine("0" + lnBatchno.ToString().Trim().PadLeft(8, '0') +
                                "99" + "9".PadLeft(36, '0') + "".PadLeft(15, ' ') + "9".PadLeft(72, '0') +
                                lsQty + "9".PadLeft(54, '0') + "9".PadLeft(144, '0') +
                                "9".PadRight(90, '0') + "".PadLeft(30, ' ') + lsQty);
                        if (loFile != null)
                        {
                            loFile.Close();
                            loLdcommon.setUserImportFilesstat(tdExecutiondate, "EXPORT", filepath2, tcExchangecode, "", 0, lnRecordcount, lnRecordcount2, new System.IO.FileInfo(filepath2).Length, System.IO.File.GetLastWriteTime(filepath2), 0, 0);
                        }

                    }
                    

                    // The message is set to OK whatever setUserImportFilesstat left in it.
                    loLdcommon.gcErrormessage = "OK";
                }

                // Records are updated only after every file is written and closed. Both updates
                // share one transaction, committed below. The first sets txn_status 3,
                // exception_flag U, the six error codes to 0, and the user and time. The second
                // then sets exception_flag to S, so committed rows end with S.
                if (laSerialno.Count > 0)
                {
                    loTrans = loLdcommon.gcConn.BeginTransaction();
                    loCmd.Transaction = loTrans;
                    // The three parameter objects are built once and added to both updates in the
                    // order their placeholders appear in the text, :pc1, :pc2, :pc3, as positional
                    // binding needs.
                    OracleParameter p_serialno = new OracleParameter(":pc2", OracleDbType.NChar);
                    OracleParameter p_dpserialno = new OracleParameter(":pc3", OracleDbType.NChar);
                    OracleParameter p_productcode = new OracleParameter(":pc1", OracleDbType.NChar);

                    string pcsql = @"update demat_pledgor_info set txn_status = 3,exception_flag='U',error_code1=0,error_code2=0,error_code3=0,error_code4=0,error_code5=0,error_code6=0,";
                    // The user id is embedded with single quotes doubled, and a null id becomes
                    // empty; the firm number is embedded as it is.
                    pcsql += @"txn_user = '" + (loLdcommon.gcUserid ?? "").Replace("'", "''") + "',";
                    pcsql += @"txn_date = sysdate ";
                    pcsql += @"where firmnumber = " + loLdcommon.gcFirmnumber + " ";
                    pcsql += @"and productcode = :pc1 ";
                    pcsql += @"and serialno = :pc2 ";
                    pcsql += @" and dpserialno = :pc3 ";
                    loCmd.CommandText = pcsql;
                    // With array binding, the statement runs once per array element, pairing :pc1,
                    // :pc2 and :pc3 by index. All three arrays must have the same length as
                    // laSerialno and be in the same row order.
                    loCmd.ArrayBindCount = laSerialno.Count;
                    loCmd.Parameters?.Clear();
                    loCmd.Parameters.Add(p_productcode).Value = laProductcode.ToArray();
                    loCmd.Parameters.Add(p_serialno).Value = laSerialno.ToArray();
                    loCmd.Parameters.Add(p_dpserialno).Value = laDpserialno.ToArray();

                    loCmd.ExecuteNonQuery();

                    // The second update matches the same rows by the same three keys, using the
                    // arrays bound again after Clear.
                    pcsql = @"update demat_pledgor_info set exception_flag='S',";
                    pcsql += @"txn_user = '" + (loLdcommon.gcUserid ?? "").Replace("'", "''") + "',";
                    pcsql += @"txn_date = sysdate ";
                    pcsql += @"where firmnumber = " + loLdcommon.gcFirmnumber + " ";
                    pcsql += @"and productcode = :pc1 ";
                    pcsql += @"and serialno = :pc2 ";
                    pcsql += @"and dpserialno = :pc3 ";
                    loCmd.CommandText = pcsql;
                    loCmd.ArrayBindCount = laSerialno.Count;
                    loCmd.Parameters?.Clear();
                    loCmd.Parameters.Add(p_productcode).Value = laProductcode.ToArray();
                    loCmd.Parameters.Add(p_serialno).Value = laSerialno.ToArray();
                    loCmd.Parameters.Add(p_dpserialno).Value = laDpserialno.ToArray();

                    loCmd.ExecuteNonQuery();

                    // The parameters are disposed once both updates have run; the command itself
                    // is disposed below and not reused.
                    p_serialno?.Dispose();
                    p_dpserialno?.Dispose();
                    p_productcode?.Dispose();
                    p_serialno = null;
                    p_dpserialno = null;
                    p_productcode = null;


                }
                // loTrans is non-null here only after the status updates, since the batch-number
                // transactions were committed and cleared earlier.
                if (loTrans != null)
                {
                    loTrans.Commit();
                }
                loLdcommon.gcErrormessage = "OK";
                // The copy is taken before the detail table is disposed. It keeps the computed
                // equtype, executiontime, teispledge_exchoperation and Rowscount columns.
                tblOutExportpledge = dtExpsortdatadetail.Copy();
                dtExchangeParms?.Dispose();
                dtExchangeParms = null;
                dtExpsortdatadetail?.Dispose();
                dtExpsortdatadetail = null;
                // loFile was already closed after its trailer, so this Dispose only releases the
                // reference.
                loFile?.Dispose();
                loFile = null;
                loCmd?.Dispose();
                loCmd = null;
                loTrans?.Dispose();
                loTrans = null;
                laSerialno?.Clear();
                laSerialno = null;
                laDpserialno?.Clear();
                laDpserialno = null;
                laBatchno?.Clear();
                laBatchno = null;
            
                if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                return dtSlipDetails;
            }
            catch (Exception oErr2)
            {
                // lnLineofcode is the number after the first ":line" marker, or 0 without one.
                int lnLineofcode=0;
                if (System.Text.RegularExpressions.Regex.IsMatch(oErr2.StackTrace, @":line (\d)+") == true)
                {
                    Match loMatch = System.Text.RegularExpressions.Regex.Match(oErr2.StackTrace, @":line (\d)+");
                    if (loMatch.Index > 0)
                    {
                        lnLineofcode = Convert.ToInt32(loMatch.Value.Substring(6));

                    }
                }
                // The message carries the exception text and the method name taken through
                // reflection.
                loLdcommon.gcErrormessage = "Error proceess: " + oErr2.Message + System.Environment.NewLine +
                 "Method: " + System.Reflection.MethodBase.GetCurrentMethod().Name + " Lineno: " + lnLineofcode.ToString();
                loLdcommon.WriteToErrorLog("Demat.DB.expodem.SpeedePledgeExport() ", oErr2.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber,
                loLdcommon.gcUserid, pcSqlmsg);
                // Rollback reaches only the transaction still open. Committed batch numbers, files
                // already closed and rows added to dtSlipDetails stay, and null is returned
                // instead of the table.
                if (loTrans != null)
                {
                    loTrans.Rollback();
                }
                if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }

                // Closing the writer releases the partly written file, which is left on disk.
                if (loFile != null)
                {
                    loFile.Close();
                }
                
                return null;
            }
            finally
            {
                // This block runs after every return, the early ones included, so the adapter and
                // the shared connection are disposed and set to null on loLdcommon in every case.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn.Dispose();
                loLdcommon.gcConn = null;
            }


        }
    }
}
