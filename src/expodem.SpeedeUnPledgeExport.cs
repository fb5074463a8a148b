/*
 * Exports pledge and unpledge transfer rows from exchspeedepm into fixed-width and comma-separated
 * files, then stamps the exported rows with the file numbers they went into. One method reads the
 * exchange parameters and selects the request's rows, then writes them in two passes split on
 * receipt_isin: 0 gives BU files and 1 gives DO files. Within a pass, a new file starts whenever
 * sourcedptype changes, and each file number is taken from the slip book, whose nextno is advanced
 * and committed before the file is opened. Two further queries write one LEIS file per target DP.
 * Status travels through loLdcommon.gcErrormessage, and the finally block disposes the shared
 * connection and sets it to null.
 */
using System;
using System.Collections.Generic;
using BLL;
using Oracle.ManagedDataAccess.Client;
using System.IO;
using System.Data;

using System.Text.RegularExpressions;


namespace exportdemat
{
    public partial class expodem : BLL.BllDisposable
    {
        /// <summary>
        /// Returns the speedepmuserattr2 table with one added row per file written, its exportdemat
        /// column holding the full path. On failure it returns null and leaves the reason in
        /// loLdcommon.gcErrormessage. tblOutExportpledge receives a copy of the selected transfer
        /// rows only on success. A tnEntireseries of 1 ignores tnStartserialno and tnEndserialno.
        /// tcExchangeoperation is matched against drequestno and tcPledgordpid against pledgorpid.
        /// tnGrosslevelRRQ and tnUseAgreementnumber choose between line layouts.
        /// </summary>
        public DataTable SpeedeUnPledgeExport(int tnEntireseries, long tnStartserialno, long tnEndserialno, int tnTransnet, Ldcommon.ldclasslibrary loLdcommon,
            string tcFilePath, DateTime tdExecutiondate, int tnDirectexport, string tcExchangecode, string tcExchangeoperation, string tcBackend, LdAddon.ldclasslibrary
            loLdAddon, string tcPledgordpid, out DataTable tblOutExportpledge, int tnGrosslevelRRQ, int tnUseAgreementnumber)
        {
            String lcSqlStatement = "";
            // The command is created once and reused for every slip-book update and for the final
            // array-bound updates, so its parameter list has to be emptied before each new
            // statement that adds parameters.
            OracleCommand oCmd = loLdcommon.gcConn.CreateCommand();
            // Holds whichever transaction is open. It is set back to null after each commit, so
            // the catch block rolls back only work that has not been committed.
            OracleTransaction dataTrans = null;
            // Assigned at once because an out parameter must be set on every return path,
            // including the many null returns below.
            tblOutExportpledge = null;
            // The writer for the file currently being filled. Each file reassigns it, and the
            // catch block closes whichever writer it last refers to.
            StreamWriter lcfile = null;
            try
            {

                // Everything below assumes gcConn is an open connection. A closed one ends the
                // call at once, and the finally block still disposes it.
                if (loLdcommon.gcConn.State != ConnectionState.Open)
                {
                    loLdcommon.gcErrormessage = "Connection not open"; return null;
                }
                // On a 64-bit OS the call refuses to run in a 32-bit process: it closes the
                // connection and returns null with a configuration message.
                if (Environment.Is64BitOperatingSystem)
                {
                    if (!Environment.Is64BitProcess)
                    {
                        loLdcommon.gcErrormessage = "Please configure the NSDL application pool to run in 64 bit mode"; if (loLdcommon.gcConn.State == ConnectionState.Open)
                        {
                            loLdcommon.gcConn.Close();
                        }
                        return null;
                    }
                }
                String lcFilepath = String.Empty;
                // A blank path falls back to the temp folder. File names are later joined to this
                // path by plain string concatenation, so a caller-supplied path needs its own
                // trailing separator, as GetTempPath already has.
                if (tcFilePath.Trim() == "")
                {
                    lcFilepath = Path.GetTempPath();
                }
                else
                {
                    lcFilepath = tcFilePath.Trim();
                }

                try
                {
                    // CreateDirectory does nothing when the folder already exists. Any failure is
                    // logged and ends the call before any database read.
                    Directory.CreateDirectory(lcFilepath);
                }
                catch (System.Exception loexecp)
                {
                    String lcTagline = String.Empty;
                    loLdcommon.gcErrormessage = "Create directory for this path " + lcFilepath + " in issue ";
                    // Failures are logged under the name speebuyexport.cs together with
                    // lcSqlStatement, which is still empty at this point.
                    loLdcommon.WriteToErrorLog("speebuyexport.cs", loexecp.StackTrace, loLdcommon.gcErrormessage, lcTagline, "", lcSqlStatement);
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }

                DataTable lbltemparam = new DataTable();
                // Single quotes are doubled because the exchange code is spliced into SQL text for
                // getExchangeparameter and getslipbook. A null code becomes an empty literal.
                String lcExchangecodeliteral = (tcExchangecode ?? String.Empty).Replace("'", "''");
                // Both patterns are substring matches, so any trade type containing PLEDGE
                // qualifies. The search is restricted to the CM and CD segments and the session's
                // financial year.
                String lcSearchcriteriadp = ("(tradetype like '%UNPLEDGE%' OR tradetype like '%PLEDGE%') and  exchangecode = '" + lcExchangecodeliteral + "' and segment_type in ('CM','CD') and financialyear ='" + loLdcommon.gcFinancialyear + "'");
                lbltemparam = loLdAddon.getExchangeparameter(1, 1, lcSearchcriteriadp, "", tcBackend, "", tcExchangecode, tcExchangeoperation, loLdcommon);
                // getExchangeparameter reports its status through the shared gcErrormessage, and
                // only a message starting with OK lets the export continue. Later steps read
                // Rows[0] of lbltemparam for wrapping, physicalsegattrbs, fre11, targetdptype and
                // targettype, so at least one parameter row is assumed.
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }

                DataTable tbluserattr2 = new DataTable();

                // The whole table is loaded to give the result its schema and its existing rows.
                // Each file written below appends a row whose exportdemat column holds the file's
                // path, and this table is what the caller gets back.
                lcSqlStatement = "SELECT * FROM speedepmuserattr2";
                // The adapter lives in the shared moDataadapter field and is replaced for each
                // query. The finally block disposes whichever adapter is in the field last.
                loLdcommon.moDataadapter = new OracleDataAdapter(lcSqlStatement, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(tbluserattr2);


                DataTable tblFindata = new DataTable();
                lcSqlStatement = "";
                // Both halves of the UNION ALL list the same columns in the same order, and ORDER
                // BY 8, 9 relies on that: position 8 is sourceexchtransno and position 9 is
                // targetexchcode.
                lcSqlStatement += "select confirm, match, incharge, executiondate, firmno, status, sourceexchcode, sourceexchtransno, targetexchcode, targetexchtransno, targexchtransrecon, hostofsource, hostoftarget, exchangecode, exchangename, countryname,";
                lcSqlStatement += "orderno, trdorderno, tradedate, trdeliverydate, targetcdslid, targetaccnt, targettype, targeerrmsg, targetremarks, targeterrcode, sourcecdslid, sourceaccnt, sourcetype, sourceerrmsg, sourceremarks, sourceerrcode, targetdptype, targetdpid, targetdpname,";
                lcSqlStatement += " targetseries, sourceseries, targetisin, targettransferqty, targetprice, targetprofvalue, grosstransferqty, grossprice, grossprofvalue, issuer, sgllevyslipno, sgllevyslipdate, sgllevyamt, sgllevyreason, cmslipno, cmslipdate, targetexchflag, targettranpriority, sourceexchflag, sourcedptype, sourcedpname, speedetransactiontype, sourceoffmarketbuyer,";
                lcSqlStatement += "sourcedpid, targetidtyp, targetctrpty, targettrcds, targetctrpty2, targetoffmarseller, targetoffmarbuyer, sourcetrcds, sourcectrpty, sourcectrpty2, nsdltransstatus, cdsltransstatus, issuename, occupationcode, executiontime, tradeexecutiontime, nonliquid, custodianodinstrid, pooracctnumber, prodsettlementvarcode, poracctname, dtradeexecutiontime,";
                // The execution date is written into the SQL text as a to_date literal rather than
                // bound. :firmnumber appears as a constant column, so every row carries
                // maintfirmnumber.
                lcSqlStatement += ":firmnumber as maintfirmnumber, " + (String.Format("to_date('{0:dd/MMM/yyyy}','dd/MON/yyyy')", tdExecutiondate)) + " as maintexecutiondate, receipt_isin, rrowsno, reqserialno";
                // Only rows whose source or target DP appears in defaultdpmap qualify. This first
                // half takes the recordtype 1 rows of the request number.
                lcSqlStatement += " from exchspeedepm where (source_dp_id in (select dpid from defaultdpmap ) or target_dp_id in (select dpid from defaultdpmap )) and drequestno = :drequestno and recordtype = 1  ";
                lcSqlStatement += " and pledgorpid = :pledgorpid";
                // When tnEntireseries is not 1, an inclusive range is applied: to
                // sourceexchtransno in this half and to targetexchtransno in the second half. The
                // long values are concatenated straight into the text. For example, 100 and 250
                // give sourceexchtransno >= 100 and sourceexchtransno <= 250.
                lcSqlStatement += (tnEntireseries == 1 ? "" : " and sourceexchtransno >= " + tnStartserialno + " and sourceexchtransno <= " + tnEndserialno +
                    "");
                lcSqlStatement += " union all ";
                lcSqlStatement += "select confirm, match, incharge, executiondate, firmno, status, sourceexchcode, sourceexchtransno, targetexchcode, targetexchtransno, targexchtransrecon, hostofsource, hostoftarget, exchangecode, exchangename, countryname,";
                lcSqlStatement += "orderno, trdorderno, tradedate, trdeliverydate, targetcdslid, targetaccnt, targettype, targeerrmsg, targetremarks, targeterrcode, sourcecdslid, sourceaccnt, sourcetype, sourceerrmsg, sourceremarks, sourceerrcode, targetdptype, targetdpid, targetdpname,";
                lcSqlStatement += " targetseries, sourceseries, targetisin, targettransferqty, targetprice, targetprofvalue, grosstransferqty, grossprice, grossprofvalue, issuer, sgllevyslipno, sgllevyslipdate, sgllevyamt, sgllevyreason, cmslipno, cmslipdate, targetexchflag, targettranpriority, sourceexchflag, sourcedptype, sourcedpname, speedetransactiontype, sourceoffmarketbuyer,";
                lcSqlStatement += "sourcedpid, targetidtyp, targetctrpty, targettrcds, targetctrpty2, targetoffmarseller, targetoffmarbuyer, sourcetrcds, sourcectrpty, sourcectrpty2, nsdltransstatus, cdsltransstatus, issuename, occupationcode, executiontime, tradeexecutiontime, nonliquid, custodianodinstrid, pooracctnumber, prodsettlementvarcode, poracctname, dtradeexecutiontime,";
                lcSqlStatement += ":firmnumber as maintfirmnumber, " + (String.Format("to_date('{0:dd/MMM/yyyy}','dd/MON/yyyy')", tdExecutiondate)) + " as maintexecutiondate, receipt_isin, rrowsno, reqserialno";
                // The second half takes the recordtype 4, 5 and 6 rows of the same request and
                // pledgor DP.
                lcSqlStatement += " from  exchspeedepm where (source_dp_id in (select dpid from defaultdpmap ) or target_dp_id in (select dpid from defaultdpmap )) and drequestno = :drequestno and recordtype in ( 4,5,6) ";
                lcSqlStatement += " and pledgorpid = :pledgorpid";
                lcSqlStatement += (tnEntireseries == 1 ? "" : " and targetexchtransno >= " + tnStartserialno + " and targetexchtransno <= " + tnEndserialno + "");
                // ORDER BY applies to the whole union, so rows from both halves interleave by
                // source transaction number and then target exchange code. The sourcedptype
                // changes between consecutive rows in this order decide where the BU and DO files
                // split.
                lcSqlStatement += "  order by 8, 9";
                loLdcommon.moDataadapter = new OracleDataAdapter(lcSqlStatement, loLdcommon.gcConn);
                // BindByName lets each of :firmnumber, :drequestno and :pledgorpid be added once
                // and still serve both halves of the union.
                loLdcommon.moDataadapter.SelectCommand.BindByName = true;
                loLdcommon.moDataadapter.SelectCommand.Parameters.Add(":firmnumber", Convert.ToString(loLdcommon.gcFirmnumber));
                loLdcommon.moDataadapter.SelectCommand.Parameters.Add(":drequestno", Convert.ToString(tcExchangeoperation));
                loLdcommon.moDataadapter.SelectCommand.Parameters.Add(":pledgorpid", Convert.ToString(tcPledgordpid));
                loLdcommon.moDataadapter.Fill(tblFindata);

                // An empty selection returns null with a message, before any slip-book number is
                // consumed or any file is created.
                if (tblFindata.Rows.Count == 0)
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    loLdcommon.gcErrormessage = "No transactions available to be exported"; return null;
                }
                // lnRows and lnSerialno collect the key pair of every exported row across both
                // passes. lnSerialreference receives each row's file number as the row is written.
                // The three lists must stay the same length and in the same order, because the
                // final updates bind them element by element.
                List<Int64> lnRows = new List<long>();
                List<Int64> lnSerialno = new List<long>();
                List<Int64> lnSerialreference = new List<long>();
                String lcIsin = string.Empty;
                // lnFirstrow is the index of the current pass's first row and supplies its header
                // fields. lnNoofrece counts that pass's rows.
                Int32 lnFirstrow = 0;
                Int32 lnNoofrece = 0;
                // Pre-scan of the receipt_isin 0 rows. Keys are recorded in table order, the same
                // order in which the writing loop later appends file numbers, which keeps the
                // lists aligned. lcIsin takes the first non-empty targetisin.
                for (int i = 0; i <= tblFindata.Rows.Count - 1; i++)
                {
                    // Convert.ToInt16 throws on a null receipt_isin, which sends the call to the
                    // catch block.
                    if (Convert.ToInt16(tblFindata.Rows[i]["receipt_isin"]) == 0)
                    {
                        lnRows.Add(Convert.ToInt64(tblFindata.Rows[i]["rrowsno"]));
                        lnSerialno.Add(Convert.ToInt64(tblFindata.Rows[i]["reqserialno"]));
                        lnNoofrece = lnNoofrece + 1;
                        if (String.IsNullOrEmpty(lcIsin))
                        {
                            lcIsin = Convert.ToString(tblFindata.Rows[i]["targetisin"]);
                            lnFirstrow = i;
                        }
                    }
                }
                DataRow dr = null;
                // lnTotalrows counts all selected rows and is passed to every file's statistics
                // call, whatever number of rows that file holds.
                int lnTotalrows = tblFindata.Rows.Count;
                // lnNoofrecnsdl counts detail lines across the whole pass. It is not reset when
                // the pass splits into several files, so each file's statistics receive the
                // running total.
                int lnNoofrecnsdl = 0;
                String lcfilename = String.Empty;
                String lcSdptype = String.Empty;
                // The BU pass runs only when at least one receipt_isin 0 row exists; otherwise it
                // takes no slip-book number.
                if (lnNoofrece != 0)
                {
                    Int32 lnFileno = 1;
                    // The slip-book entries for transtype 11 of this exchange supply the file
                    // number. Status again comes back through gcErrormessage, and an empty result
                    // aborts the call.
                    DataTable tbltempslipbook = loLdAddon.getslipbook(1, 1, "", "(( exchangecode = '" + lcExchangecodeliteral + "')) and (transtype in ( 11))", "", loLdcommon);

                    if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                    {
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                        {
                            loLdcommon.gcConn.Close();
                        }
                        return null;
                    }
                    if (tbltempslipbook.Rows.Count == 0)
                    {
                        loLdcommon.gcErrormessage = "Issue in fetching information from the slip book"; if (loLdcommon.gcConn.State == ConnectionState.Open)
                        {
                            loLdcommon.gcConn.Close();
                        }
                        return null;
                    }
                    // The file number is locking_number plus the current nextno. For example,
                    // locking_number 5000 and nextno 17 give file 5017, and nextno becomes 18.
                    lnFileno = Convert.ToInt32(tbltempslipbook.Rows[0]["locking_number"]) + Convert.ToInt32(tbltempslipbook.Rows[0]["nextno"]);
                    // nextno is increased in the in-memory row first, so the UPDATE below stores
                    // the incremented value and reserves this file number.
                    tbltempslipbook.Rows[0]["nextno"] = Convert.ToInt32(tbltempslipbook.Rows[0]["nextno"]) + 1;
                    oCmd.CommandType = CommandType.Text;
                    // The slip-book update has its own transaction and is committed before the
                    // file is written. The number therefore stays consumed even if the export
                    // fails later, and the catch block's rollback cannot undo it.
                    dataTrans = loLdcommon.gcConn.BeginTransaction();
                    oCmd.Transaction = dataTrans;
                    oCmd.CommandText = "Update slipbook set nextno = :nextno  where  firmnumber = :firmnumber and ";
                    oCmd.CommandText += "financialyear = :financialyear and exchangecode = :exchangecode and ";
                    oCmd.CommandText += "transtype = :transtype and segmenttype = :segmenttype";
                    // oCmd does not set BindByName, so values bind by position. They are added in
                    // exactly the order the placeholders appear, and reordering either side would
                    // put values into the wrong columns.
                    oCmd.Parameters.Add(":nextno", Convert.ToInt32(tbltempslipbook.Rows[0]["nextno"]));
                    oCmd.Parameters.Add(":firmnumber", loLdcommon.gcFirmnumber);
                    oCmd.Parameters.Add(":financialyear", tbltempslipbook.Rows[0]["financialyear"]);
                    oCmd.Parameters.Add(":exchangecode", tbltempslipbook.Rows[0]["exchangecode"]);
                    oCmd.Parameters.Add(":transtype", tbltempslipbook.Rows[0]["transtype"]);
                    oCmd.Parameters.Add(":segmenttype", tbltempslipbook.Rows[0]["segmenttype"]);
                    oCmd.ExecuteNonQuery();
                    dataTrans.Commit();
                    // Clearing the reference after commit keeps the catch block and the final
                    // commit away from a finished transaction.
                    dataTrans = null;
                    // GetRandomFileName makes every upload file name unique, so two runs never
                    // write to the same file. BU or DO is taken from the first row of the pass.
                    lcfilename = lcFilepath + "DEMATEXP_" + tcExchangecode.Trim() + (Convert.ToInt16(tblFindata.Rows[lnFirstrow]["receipt_isin"]) == 0 ? "BU" : "DO") + "_" + System.IO.Path.GetRandomFileName() + "_.scm";
                    try
                    {
                        // A leftover file with the same name is removed first. If deletion fails,
                        // only a warning is set, and the StreamWriter below then opens the same
                        // path, overwriting it.
                        if (File.Exists(lcfilename))
                        {
                            File.Delete(lcfilename);
                        }
                    }
                    catch (System.Exception)
                    {
                        loLdcommon.gcWarningmessage = "File already exist can not delete the file " + lcfilename + "";
                    }
                    lcfile = new System.IO.StreamWriter(lcfilename);
                    // Each file opened adds one row to the returned table, before any content is
                    // written to it.
                    dr = tbluserattr2.NewRow();
                    dr["exportdemat"] = lcfilename;
                    tbluserattr2.Rows.Add(dr);
                    // Header record 001 holds, in order: the file number zero-padded to 8; the
                    // upper-case ISIN; 1 or a space from the wrapping parameter; the first row's
                    // sourceexchtransno padded to 6; today's date; the user id cut or padded to
                    // exactly 8; physicalsegattrbs padded to 8; and two spaces. PadLeft never
                    // truncates, so a file number above eight digits widens the record.
                    lcfile.WriteLine(lnFileno.ToString().Trim().PadLeft(8, '0') + "001" + (lcIsin.Trim().ToUpper()) + (Convert.ToInt16(lbltemparam.Rows[0]["wrapping"]) == 1 ?
                        "1" : " ") + (Convert.ToInt32(tblFindata.Rows[lnFirstrow]["sourceexchtransno"])).ToString().Trim().PadLeft(6, '0') + (System.DateTime.Now.ToString("yyyyMMdd")) +
                        (loLdcommon.gcUserid.Trim().PadRight(8, ' ')).Substring(0, 8) + Convert.ToString(lbltemparam.Rows[0]["physicalsegattrbs"]).Trim().PadRight(8, ' ') +
                        (" ").PadLeft(2, ' '));
                    // lcSdptype holds the source DP type of the open file. A row with a different
                    // value closes that file and opens a new one.
                    lcSdptype = Convert.ToString(tblFindata.Rows[lnFirstrow]["sourcedptype"]);
                    String lcExchangeorder = String.Empty;
                    // lnTransqty sums the unscaled quantities of the open file for its trailer,
                    // and lnSrnos numbers the file's detail lines from 1.
                    double lnTransqty = 0;
                    Int32 lnSrnos = 1;
                    String lcTransqty = String.Empty;
                    for (Int32 i = 0; i <= tblFindata.Rows.Count - 1; i++)
                    {
                        if (Convert.ToInt16(tblFindata.Rows[i]["receipt_isin"]) == 0)
                        {
                            // A change of sourcedptype closes the current file with its trailer
                            // and opens a new one under a fresh slip-book number before the
                            // current row is written. Each BU file therefore holds one unbroken
                            // run of rows sharing a source DP type.
                            if (lcSdptype != Convert.ToString(tblFindata.Rows[i]["sourcedptype"]))
                            {
                                // Quantities are multiplied by 1000 and zero-padded to 18
                                // characters. A total of 12.5 becomes 12500 and is written as
                                // 000000000000012500.
                                lcTransqty = (lnTransqty * 1000).ToString().Trim().PadLeft(18, '0');
                                // Trailer record 005 is the file number followed by fixed zero and
                                // space fillers around the file total, which appears twice.
                                lcfile.WriteLine(lnFileno.ToString().Trim().PadLeft(8, '0') + "005" +
                                    ("0").PadLeft(36, '0') + (" ").PadLeft(15, ' ') + ("0").PadLeft(126, '0') + lcTransqty +
                                    ("0").PadLeft(144, '0') + ("0").PadRight(90, '0') + (" ").PadLeft(30, ' ') + lcTransqty);
                                // Close flushes the writer, so the size and last-write time read
                                // next describe the complete file.
                                if (lcfile != null)
                                {
                                    lcfile.Close();
                                    // Registers the finished file in the shared import-file
                                    // statistics, passing all selected rows as the total and the
                                    // pass's running detail count.
                                    loLdcommon.setUserImportFilesstat(tdExecutiondate, "." + "DEMATEXP" + "." + "scm" + ".", lcfilename, tcExchangecode,
                                        "", 0, lnTotalrows, lnNoofrecnsdl, (new FileInfo(lcfilename)).Length, File.GetLastWriteTime(lcfilename), 0, 0);
                                }

                                // The same slip-book allocation as before the loop, repeated for
                                // every split file.
                                tbltempslipbook = loLdAddon.getslipbook(1, 1, "", "(( exchangecode = '" + lcExchangecodeliteral + "')) and (transtype in ( 11))", "", loLdcommon);
                                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                                {
                                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                                    {
                                        loLdcommon.gcConn.Close();
                                    }
                                    return null;
                                }
                                if (tbltempslipbook.Rows.Count == 0)
                                {
                                    loLdcommon.gcErrormessage = "Issue in fetching information from the slip book"; if (loLdcommon.gcConn.State == ConnectionState.Open)
                                    {
                                        loLdcommon.gcConn.Close();
                                    }
                                    return null;
                                }
                                lnFileno = Convert.ToInt32(tbltempslipbook.Rows[0]["locking_number"]) + Convert.ToInt32(tbltempslipbook.Rows[0]["nextno"]);
                                tbltempslipbook.Rows[0]["nextno"] = Convert.ToInt32(tbltempslipbook.Rows[0]["nextno"]) + 1;
                                oCmd.CommandType = CommandType.Text;
                                dataTrans = loLdcommon.gcConn.BeginTransaction();
                                oCmd.Transaction = dataTrans;
                                oCmd.CommandText = "Update slipbook set nextno = :nextno  where  firmnumber = :firmnumber and ";
                                oCmd.CommandText += "financialyear = :financialyear and exchangecode = :exchangecode and ";
                                oCmd.CommandText += "transtype = :transtype and segmenttype = :segmenttype";
                                // Clear is needed because the command still holds the previous
                                // update's parameters. Adding them again without it would leave
                                // duplicate entries in the positional list.
                                oCmd.Parameters.Clear();
                                oCmd.Parameters.Add(":nextno", Convert.ToInt32(tbltempslipbook.Rows[0]["nextno"]));
                                oCmd.Parameters.Add(":firmnumber", loLdcommon.gcFirmnumber);
                                oCmd.Parameters.Add(":financialyear", tbltempslipbook.Rows[0]["financialyear"]);
                                oCmd.Parameters.Add(":exchangecode", tbltempslipbook.Rows[0]["exchangecode"]);
                                oCmd.Parameters.Add(":transtype", tbltempslipbook.Rows[0]["transtype"]);
                                oCmd.Parameters.Add(":segmenttype", tbltempslipbook.Rows[0]["segmenttype"]);
                                oCmd.ExecuteNonQuery();
                                dataTrans.Commit();
                                dataTrans = null;
                                // The BU/DO suffix is decided by the current row, which in this
                                // pass always has receipt_isin 0.
                                lcfilename = lcFilepath + "DEMATEXP_" + tcExchangecode.Trim() + (Convert.ToInt16(tblFindata.Rows[i]["receipt_isin"]) == 0 ? "BU" : "DO") + "_" + System.IO.Path.GetRandomFileName() + "_.scm";
                                try
                                {
                                    if (File.Exists(lcfilename))
                                    {
                                        File.Delete(lcfilename);
                                    }
                                }
                                catch (System.Exception)
                                {
                                    loLdcommon.gcWarningmessage = "File already exist can not delete the file " + lcfilename + "";
                                }
                                lcfile = new System.IO.StreamWriter(lcfilename);
                                dr = tbluserattr2.NewRow();
                                dr["exportdemat"] = lcfilename;
                                tbluserattr2.Rows.Add(dr);
                                // A split file's header uses the current row's sourceexchtransno.
                                // lcIsin is not reassigned, so the header still carries the ISIN
                                // found by the pre-scan.
                                lcfile.WriteLine(lnFileno.ToString().Trim().PadLeft(8, '0') + "001" + (lcIsin.Trim().ToUpper()) + (Convert.ToInt16(lbltemparam.Rows[0]["wrapping"]) == 1 ? "1" : " ")
                                    + Convert.ToInt32(tblFindata.Rows[i]["sourceexchtransno"]).ToString().Trim().PadLeft(6, '0') + (System.DateTime.Now.ToString("yyyyMMdd")) +
                                    (loLdcommon.gcUserid.Trim().PadRight(8, ' ')).Substring(0, 8) + Convert.ToString(lbltemparam.Rows[0]["physicalsegattrbs"]).Trim().PadRight(8, ' ') + (" ").PadLeft(2, ' '));
                                // The new file adopts the current row's source DP type and
                                // restarts the serial numbers and the running total.
                                lcSdptype = Convert.ToString(tblFindata.Rows[i]["sourcedptype"]);
                                lnSrnos = 1;
                                lnTransqty = 0;
                            }
                            // The source transaction number is zero-padded to 14 and then
                            // space-padded to fill a 35-wide field in the detail record.
                            lcExchangeorder = tblFindata.Rows[i]["sourceexchtransno"].ToString().Trim().PadLeft(14, '0');
                            // Appending here, in the same order in which the pre-scan added keys,
                            // pairs this row's key with the file number it was written under.
                            lnSerialreference.Add(lnFileno);
                            lcTransqty = (Convert.ToDouble(tblFindata.Rows[i]["targettransferqty"]) * 1000).ToString().Trim().PadLeft(18, '0');
                            // Detail record 002 holds, in order: the file number; the line serial
                            // padded to 6; BB; orderno padded to 14; sourcecdslid; the ISIN; the
                            // scaled quantity; the execution date; the source DP and account; and
                            // the exchange order field. Then comes trdorderno padded to 35 when
                            // tnUseAgreementnumber is non-zero, or 35 spaces when it is 0,
                            // followed by space fillers. Trimmed fields such as sourcecdslid and
                            // sourceaccnt are not padded, so their own lengths decide where later
                            // fields fall.
                            lcfile.WriteLine(lnFileno.ToString().Trim().PadLeft(8, '0') + "002" + lnSrnos.ToString().Trim().PadLeft(6, '0') + "BB" +
                                Convert.ToString(tblFindata.Rows[i]["orderno"]).PadLeft(14, '0') + Convert.ToString(tblFindata.Rows[i]["sourcecdslid"]).Trim() +
                                Convert.ToString(tblFindata.Rows[i]["targetisin"]) + lcTransqty + (" ").PadRight(25, ' ') + tdExecutiondate.ToString("yyyyMMdd") +
                                (" ").PadRight(6, ' ') + Convert.ToString(tblFindata.Rows[i]["sourcedpid"]).Trim() + Convert.ToString(tblFindata.Rows[i]["sourceaccnt"]).Trim() +
                                (" ").PadRight(27, ' ') + lcExchangeorder.PadRight(35, ' ') + (" ").PadLeft(50, ' ') + (" ").PadLeft(50, ' ') +
                                (tnUseAgreementnumber == 0 ? (" ").PadLeft(35, ' ') : Convert.ToString(tblFindata.Rows[i]["trdorderno"]).Trim().PadRight(35, ' ')) +
                                (" ").PadRight(14, ' ') + Convert.ToString(tblFindata.Rows[i]["sourcedpid"]).Trim() + " " + (" ").PadRight(398, ' '));
                            lnNoofrecnsdl = lnNoofrecnsdl + 1;
                            lnSrnos = lnSrnos + 1;
                            // The raw quantity is summed, and scaling by 1000 happens once when
                            // the trailer is formatted.
                            lnTransqty = lnTransqty + Convert.ToDouble(tblFindata.Rows[i]["targettransferqty"]);
                        }
                    }
                    // The file still open when the loop ends gets its trailer here, since a split
                    // only closes a file that is followed by another row.
                    lcTransqty = (lnTransqty * 1000).ToString().Trim().PadLeft(18, '0');
                    lcfile.WriteLine(lnFileno.ToString().Trim().PadLeft(8, '0') + "005" +
                        ("0").PadLeft(36, '0') + (" ").PadLeft(15, ' ') + ("0").PadLeft(126, '0') + lcTransqty +
                        ("0").PadLeft(144, '0') + ("0").PadRight(90, '0') + (" ").PadLeft(30, ' ') + lcTransqty);
                    if (lcfile != null)
                    {
                        lcfile.Close();
                        loLdcommon.setUserImportFilesstat(tdExecutiondate, "." + "DEMATEXP" + "." + "scm" + ".", lcfilename, tcExchangecode,
                            "", 0, lnTotalrows, lnNoofrecnsdl, (new FileInfo(lcfilename)).Length, File.GetLastWriteTime(lcfilename), 0, 0);
                    }
                    tbltempslipbook = null;
                    // Marks the BU pass as successful in the shared status.
                    loLdcommon.gcErrormessage = "OK";
                }
                // The DO pass reuses the same locals. The key lists are not cleared, so DO keys
                // are appended after the BU keys and the three lists stay aligned.
                lcIsin = string.Empty;
                lcSdptype = string.Empty;
                lnNoofrece = 0;
                for (int i = 0; i <= tblFindata.Rows.Count - 1; i++)
                {
                    // Pre-scan of the receipt_isin 1 rows. Here the first row also sets lcSdptype,
                    // which the 061 header writes.
                    if (Convert.ToInt16(tblFindata.Rows[i]["receipt_isin"]) == 1)
                    {
                        lnRows.Add(Convert.ToInt64(tblFindata.Rows[i]["rrowsno"]));
                        lnSerialno.Add(Convert.ToInt64(tblFindata.Rows[i]["reqserialno"]));
                        lnNoofrece = lnNoofrece + 1;
                        if (String.IsNullOrEmpty(lcIsin))
                        {
                            lcIsin = Convert.ToString(tblFindata.Rows[i]["targetisin"]);
                            lcSdptype = Convert.ToString(tblFindata.Rows[i]["sourcedptype"]);
                            lnFirstrow = i;
                        }
                    }
                }
                dr = null;
                // lnTotalrows is recomputed with the same all-rows count, and the detail count
                // restarts for the DO pass.
                lnTotalrows = tblFindata.Rows.Count;
                lnNoofrecnsdl = 0;
                lcfilename = String.Empty;
                // The DO pass runs only when at least one receipt_isin 1 row exists.
                if (lnNoofrece != 0)
                {
                    Int32 lnFileno = 1;
                    DataTable tbltempslipbook = loLdAddon.getslipbook(1, 1, "", "(( exchangecode = '" + lcExchangecodeliteral + "')) and (transtype in ( 11))", "", loLdcommon);

                    if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                    {
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                        {
                            loLdcommon.gcConn.Close();
                        }
                        return null;
                    }
                    if (tbltempslipbook.Rows.Count == 0)
                    {
                        loLdcommon.gcErrormessage = "Issue in fetching information from the slip book"; if (loLdcommon.gcConn.State == ConnectionState.Open)
                        {
                            loLdcommon.gcConn.Close();
                        }
                        return null;
                    }
                    lnFileno = Convert.ToInt32(tbltempslipbook.Rows[0]["locking_number"]) + Convert.ToInt32(tbltempslipbook.Rows[0]["nextno"]);
                    tbltempslipbook.Rows[0]["nextno"] = Convert.ToInt32(tbltempslipbook.Rows[0]["nextno"]) + 1;
                    oCmd.CommandType = CommandType.Text;
                    dataTrans = loLdcommon.gcConn.BeginTransaction();
                    oCmd.Transaction = dataTrans;
                    oCmd.CommandText = "Update slipbook set nextno = :nextno  where  firmnumber = :firmnumber and ";
                    oCmd.CommandText += "financialyear = :financialyear and exchangecode = :exchangecode and ";
                    oCmd.CommandText += "transtype = :transtype and segmenttype = :segmenttype";
                    // Clear is required here because the BU pass may have left its slip-book
                    // parameters on the command.
                    oCmd.Parameters.Clear();
                    oCmd.Parameters.Add(":nextno", Convert.ToInt32(tbltempslipbook.Rows[0]["nextno"]));
                    oCmd.Parameters.Add(":firmnumber", loLdcommon.gcFirmnumber);
                    oCmd.Parameters.Add(":financialyear", tbltempslipbook.Rows[0]["financialyear"]);
                    oCmd.Parameters.Add(":exchangecode", tbltempslipbook.Rows[0]["exchangecode"]);
                    oCmd.Parameters.Add(":transtype", tbltempslipbook.Rows[0]["transtype"]);
                    oCmd.Parameters.Add(":segmenttype", tbltempslipbook.Rows[0]["segmenttype"]);
                    oCmd.ExecuteNonQuery();
                    dataTrans.Commit();
                    dataTrans = null;
                    oCmd.Parameters.Clear();
                    lcfilename = lcFilepath + "DEMATEXP_" + tcExchangecode.Trim() + (Convert.ToInt16(tblFindata.Rows[lnFirstrow]["receipt_isin"]) == 0 ? "BU" : "DO") + "_" + System.IO.Path.GetRandomFileName() + "_.scm";
                    try
                    {
                        if (File.Exists(lcfilename))
                        {
                            File.Delete(lcfilename);
                        }
                    }
                    catch (System.Exception)
                    {
                        loLdcommon.gcWarningmessage = "File already exist can not delete the file " + lcfilename + "";
                    }
                    lcfile = new System.IO.StreamWriter(lcfilename);
                    dr = tbluserattr2.NewRow();
                    dr["exportdemat"] = lcfilename;
                    tbluserattr2.Rows.Add(dr);
                    // The pass's first file opens with a 010001 line followed by a 061 header, and
                    // after its 065 trailer a second 010001 line closes it.
                    lcfile.WriteLine("010001");
                    // The 061 header holds the file number padded to 7 (one digit narrower than
                    // the BU layout), the ISIN, the source DP type, the DO row count padded to 5,
                    // today's date and the time to hundredths of a second, then VERIFIER. The
                    // count is lnNoofrece, the number of DO rows in the whole pass, not in this
                    // file.
                    lcfile.WriteLine(lnFileno.ToString().Trim().PadLeft(7, '0') + "061" + (lcIsin.Trim().ToUpper()) + (lcSdptype.Trim().ToUpper()) + (Convert.ToInt32(lnNoofrece)).ToString().Trim().PadLeft(5, '0') + (System.DateTime.Now.ToString("yyyyMMdd")) + (System.DateTime.Now.ToString("HHmmssff")) + "VERIFIER");
                    double lnTransqty = 0;
                    Int32 lnSrnos = 1;
                    String lcTransqty = String.Empty;
                    for (Int32 i = 0; i <= tblFindata.Rows.Count - 1; i++)
                    {
                        if (Convert.ToInt16(tblFindata.Rows[i]["receipt_isin"]) == 1)
                        {
                            if (lcSdptype != Convert.ToString(tblFindata.Rows[i]["sourcedptype"]))
                            {
                                // DO quantities use a 15-character field, so 12.5 scaled by 1000
                                // becomes 000000000012500.
                                lcTransqty = (lnTransqty * 1000).ToString().Trim().PadLeft(15, '0');
                                // Trailer 065 is the file number padded to 7, 45 zeros, the file
                                // total, 60 zeros, and the total again.
                                lcfile.WriteLine(lnFileno.ToString().Trim().PadLeft(7, '0') + "065" +
                                    ("0").PadLeft(45, '0') + lcTransqty + ("0").PadLeft(60, '0') + lcTransqty);
                                // The outgoing file gets its 065 trailer and closing 010001 line
                                // before the slip-book number for the next file is taken.
                                lcfile.WriteLine("010001");
                                if (lcfile != null)
                                {
                                    lcfile.Close();
                                    loLdcommon.setUserImportFilesstat(tdExecutiondate, "." + "DEMATEXP" + "." + "scm" + ".", lcfilename, tcExchangecode,
                                        "", 0, lnTotalrows, lnNoofrecnsdl, (new FileInfo(lcfilename)).Length, File.GetLastWriteTime(lcfilename), 0, 0);
                                }

                                tbltempslipbook = loLdAddon.getslipbook(1, 1, "", "(( exchangecode = '" + lcExchangecodeliteral + "')) and (transtype in ( 11))", "", loLdcommon);
                                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                                {
                                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                                    {
                                        loLdcommon.gcConn.Close();
                                    }
                                    return null;
                                }
                                if (tbltempslipbook.Rows.Count == 0)
                                {
                                    loLdcommon.gcErrormessage = "Issue in fetching information from the slip book"; if (loLdcommon.gcConn.State == ConnectionState.Open)
                                    {
                                        loLdcommon.gcConn.Close();
                                    }
                                    return null;
                                }
                                lnFileno = Convert.ToInt32(tbltempslipbook.Rows[0]["locking_number"]) + Convert.ToInt32(tbltempslipbook.Rows[0]["nextno"]);
                                tbltempslipbook.Rows[0]["nextno"] = Convert.ToInt32(tbltempslipbook.Rows[0]["nextno"]) + 1;
                                oCmd.CommandType = CommandType.Text;
                                dataTrans = loLdcommon.gcConn.BeginTransaction();
                                oCmd.Transaction = dataTrans;
                                oCmd.CommandText = "Update slipbook set nextno = :nextno  where  firmnumber = :firmnumber and ";
                                oCmd.CommandText += "financialyear = :financialyear and exchangecode = :exchangecode and ";
                                oCmd.CommandText += "transtype = :transtype and segmenttype = :segmenttype";
                                oCmd.Parameters.Clear();
                                oCmd.Parameters.Add(":nextno", Convert.ToInt32(tbltempslipbook.Rows[0]["nextno"]));
                                oCmd.Parameters.Add(":firmnumber", loLdcommon.gcFirmnumber);
                                oCmd.Parameters.Add(":financialyear", tbltempslipbook.Rows[0]["financialyear"]);
                                oCmd.Parameters.Add(":exchangecode", tbltempslipbook.Rows[0]["exchangecode"]);
                                oCmd.Parameters.Add(":transtype", tbltempslipbook.Rows[0]["transtype"]);
                                oCmd.Parameters.Add(":segmenttype", tbltempslipbook.Rows[0]["segmenttype"]);
                                oCmd.ExecuteNonQuery();
                                dataTrans.Commit();
                                dataTrans = null;
                                lcfilename = lcFilepath + "DEMATEXP_" + tcExchangecode.Trim() + (Convert.ToInt16(tblFindata.Rows[i]["receipt_isin"]) == 0 ? "BU" : "DO") + "_" + System.IO.Path.GetRandomFileName() + "_.scm";
                                try
                                {
                                    if (File.Exists(lcfilename))
                                    {
                                        File.Delete(lcfilename);
                                    }
                                }
                                catch (System.Exception)
                                {
                                    loLdcommon.gcWarningmessage = "File already exist can not delete the file " + lcfilename + "";
                                }
                                lcfile = new System.IO.StreamWriter(lcfilename);
                                dr = tbluserattr2.NewRow();
                                dr["exportdemat"] = lcfilename;
                                tbluserattr2.Rows.Add(dr);
                                // A file opened at a DO split starts with a 001-style header: an
                                // 8-digit number, a space where the wrapping flag goes, and no
                                // physicalsegattrbs. It does not get the 010001 and 061 lines of
                                // the pass's first file, while its 002 and 065 lines keep the
                                // 7-digit layout.
                                lcfile.WriteLine(lnFileno.ToString().Trim().PadLeft(8, '0') + "001" + (lcIsin.Trim().ToUpper()) + " "
                                    + Convert.ToInt32(tblFindata.Rows[i]["sourceexchtransno"]).ToString().Trim().PadLeft(6, '0') + (System.DateTime.Now.ToString("yyyyMMdd")) +
                                    (loLdcommon.gcUserid.Trim().PadRight(8, ' ')).Substring(0, 8) + (" ").PadLeft(2, ' '));
                                lcSdptype = Convert.ToString(tblFindata.Rows[i]["sourcedptype"]);
                                lnSrnos = 1;
                                lnTransqty = 0;
                            }
                            // The file number is recorded in the same order as the DO pre-scan
                            // keys, keeping the three lists aligned.
                            lnSerialreference.Add(lnFileno);
                            lcTransqty = (Convert.ToDouble(tblFindata.Rows[i]["targettransferqty"]) * 1000).ToString().Trim().PadLeft(15, '0');
                            // DO detail record 002 holds the file number padded to 7, the serial
                            // padded to 5, BB, targexchtransrecon padded to 9, the ISIN, the
                            // scaled quantity in 15 characters, the execution date, 8 spaces, the
                            // source DP and account, and 51 spaces of filler.
                            lcfile.WriteLine(lnFileno.ToString().Trim().PadLeft(7, '0') + "002" + lnSrnos.ToString().Trim().PadLeft(5, '0') + "BB" +
                                Convert.ToString(tblFindata.Rows[i]["targexchtransrecon"]).PadLeft(9, '0') + Convert.ToString(tblFindata.Rows[i]["targetisin"]) + lcTransqty +
                                tdExecutiondate.ToString("yyyyMMdd") + (" ").PadRight(8, ' ') + Convert.ToString(tblFindata.Rows[i]["sourcedpid"]).Trim() +
                                Convert.ToString(tblFindata.Rows[i]["sourceaccnt"]).Trim() + (" ").PadLeft(35, ' ') + (" ").PadRight(16, ' '));
                            lnNoofrecnsdl = lnNoofrecnsdl + 1;
                            lnSrnos = lnSrnos + 1;
                            lnTransqty = lnTransqty + Convert.ToDouble(tblFindata.Rows[i]["targettransferqty"]);
                        }
                    }
                    lcTransqty = (lnTransqty * 1000).ToString().Trim().PadLeft(15, '0');
                    lcfile.WriteLine(lnFileno.ToString().Trim().PadLeft(7, '0') + "065" +
                        ("0").PadLeft(45, '0') + lcTransqty + ("0").PadLeft(60, '0') + lcTransqty);
                    // A second 010001 line ends the file after its trailer, matching the line it
                    // began with.
                    lcfile.WriteLine("010001");

                    if (lcfile != null)
                    {
                        lcfile.Close();
                        loLdcommon.setUserImportFilesstat(tdExecutiondate, "." + "DEMATEXP" + "." + "scm" + ".", lcfilename, tcExchangecode,
                            "", 0, lnTotalrows, lnNoofrecnsdl, (new FileInfo(lcfilename)).Length, File.GetLastWriteTime(lcfilename), 0, 0);
                    }
                    tbltempslipbook = null;
                    loLdcommon.gcErrormessage = "OK";
                }
                DataTable tblLeisdata = new DataTable();
                lcSqlStatement = "";
                lcSqlStatement += "select confirm, match, incharge, executiondate, firmno, status, sourceexchcode, sourceexchtransno, targetexchcode, targetexchtransno, targexchtransrecon, hostofsource, hostoftarget, exchangecode, exchangename, countryname,";
                lcSqlStatement += "orderno, trdorderno, tradedate, trdeliverydate, targetcdslid, targetaccnt, targettype, targeerrmsg, targetremarks, targeterrcode, sourcecdslid, sourceaccnt, sourcetype, sourceerrmsg, sourceremarks, sourceerrcode, targetdptype, targetdpid, targetdpname,";
                lcSqlStatement += " targetseries, sourceseries, targetisin, targettransferqty, targetprice, targetprofvalue, grosstransferqty, grossprice, grossprofvalue, issuer, sgllevyslipno, sgllevyslipdate, sgllevyamt, sgllevyreason, cmslipno, cmslipdate, targetexchflag, targettranpriority, sourceexchflag, sourcedptype, sourcedpname, speedetransactiontype, sourceoffmarketbuyer,";
                lcSqlStatement += "sourcedpid, targetidtyp, targetctrpty, targettrcds, targetctrpty2, targetoffmarseller, targetoffmarbuyer, sourcetrcds, sourcectrpty, sourcectrpty2, nsdltransstatus, cdsltransstatus, issuename, occupationcode, executiontime, tradeexecutiontime, nonliquid, custodianodinstrid, pooracctnumber, prodsettlementvarcode, poracctname, dtradeexecutiontime,";
                lcSqlStatement += ":firmnumber as maintfirmnumber, " + (String.Format("to_date('{0:dd/MMM/yyyy}','dd/MON/yyyy')", tdExecutiondate)) + " as maintexecutiondate";
                // This LEIS query reads recordtype 4, 5 and 6 rows for the pledgor DP with no
                // drequestno condition, so it is not limited to tcExchangeoperation.
                lcSqlStatement += " from  exchspeedepm where (source_dp_id in (select dpid from defaultdpmap ) or target_dp_id in (select dpid from defaultdpmap )) and recordtype in ( 4,5,6) ";
                lcSqlStatement += " and pledgorpid = :pledgorpid";
                lcSqlStatement += (tnEntireseries == 1 ? "" : " and targetexchtransno >= " + tnStartserialno + " and targetexchtransno <= " + tnEndserialno + "");
                // Position 34 is targetdpid and 9 is targetexchcode, so all rows of one target DP
                // arrive together, which the file-per-DP loop below depends on.
                lcSqlStatement += "  order by 34, 9";
                loLdcommon.moDataadapter = new OracleDataAdapter(lcSqlStatement, loLdcommon.gcConn);
                loLdcommon.moDataadapter.SelectCommand.BindByName = true;
                loLdcommon.moDataadapter.SelectCommand.Parameters.Add(":firmnumber", Convert.ToString(loLdcommon.gcFirmnumber));
                loLdcommon.moDataadapter.SelectCommand.Parameters.Add(":pledgorpid", Convert.ToString(tcPledgordpid));
                loLdcommon.moDataadapter.Fill(tblLeisdata);
                // lnTotalrows now counts the LEIS rows, and the detail count restarts for these
                // files.
                lnTotalrows = tblLeisdata.Rows.Count;
                lnNoofrecnsdl = 0;
                String lcTargetdpid = String.Empty;
                for (Int32 i = 0; i <= tblLeisdata.Rows.Count - 1; i++)
                {
                    // A new targetdpid closes the previous LEIS file, if there is one, and opens
                    // the next. Because rows arrive sorted by targetdpid, each target DP gets one
                    // file.
                    if (lcTargetdpid != Convert.ToString(tblLeisdata.Rows[i]["targetdpid"]))
                    {
                        // The empty starting value means the first row only opens a file. The BU
                        // or DO writer still referenced by lcfile was closed when its pass ended
                        // and is not touched here.
                        if (!String.IsNullOrEmpty(lcTargetdpid))
                        {
                            lcfile.Close();
                            loLdcommon.setUserImportFilesstat(tdExecutiondate, "." + "DEMATEXP_LEIS" + "." + "scm" + ".", lcfilename, tcExchangecode,
                            "", 0, lnTotalrows, lnNoofrecnsdl, (new FileInfo(lcfilename)).Length, File.GetLastWriteTime(lcfilename), 0, 0);
                        }
                        lcTargetdpid = Convert.ToString(tblLeisdata.Rows[i]["targetdpid"]);
                        // In either mode the name is
                        // DEMATEXP_LEIS_<targetdpid>_BU_<yyyyMMdd>_.scm. With no random part, a
                        // rerun for the same DP and execution date deletes and replaces the
                        // earlier file.
                        if (tnGrosslevelRRQ == 1)
                        {
                            lcfilename = lcFilepath + "DEMATEXP_LEIS_" + lcTargetdpid + "_BU_" + tdExecutiondate.ToString("yyyyMMdd") + "_.scm";
                        }
                        else
                        {
                            lcfilename = lcFilepath + "DEMATEXP_LEIS_" + lcTargetdpid + "_BU_" + tdExecutiondate.ToString("yyyyMMdd") + "_.scm";
                        }
                        try
                        {
                            if (File.Exists(lcfilename))
                            {
                                File.Delete(lcfilename);
                            }
                        }
                        catch (System.Exception)
                        {
                            loLdcommon.gcWarningmessage = "File already exist can not delete the file " + lcfilename + "";
                        }
                        lcfile = new System.IO.StreamWriter(lcfilename);
                        dr = tbluserattr2.NewRow();
                        dr["exportdemat"] = lcfilename;
                        tbluserattr2.Rows.Add(dr);


                    }
                    // Gross-level mode writes seven comma-separated fields; the other mode appends
                    // orderno and tradedate, for nine.
                    if (tnGrosslevelRRQ == 1)
                    {
                        // Field 2 is fre11 when the row's targetdpid is literally NSDL, otherwise
                        // the parameter targetdptype. Rows with targettype B get the ISIN and
                        // leave the last two fields empty. Other rows leave the ISIN empty, take
                        // fre11 or targetdptype depending on the parameter row's targettype, then
                        // add targetaccnt. Quantities are written as stored, without the 1000
                        // scaling used in the fixed-width files.
                        lcfile.WriteLine(Convert.ToString(tblLeisdata.Rows[i]["targetdpid"]) + "," +
                            (Convert.ToString(tblLeisdata.Rows[i]["targetdpid"]) == "NSDL" ? Convert.ToString(lbltemparam.Rows[0]["fre11"]) :
                            Convert.ToString(lbltemparam.Rows[0]["targetdptype"]).Trim()) + "," + Convert.ToString(tblLeisdata.Rows[i]["pooracctnumber"]).Trim() + "," +
                            Convert.ToString(tblLeisdata.Rows[i]["targettransferqty"]).Trim() + "," +
                            (Convert.ToString(tblLeisdata.Rows[i]["targettype"]) == "B" ? Convert.ToString(tblLeisdata.Rows[i]["targetisin"]) : "") + "," +
                            (Convert.ToString(tblLeisdata.Rows[i]["targettype"]) == "B" ? "" : (Convert.ToString(lbltemparam.Rows[0]["targettype"]) == "B" ?
                            Convert.ToString(lbltemparam.Rows[0]["fre11"]) : Convert.ToString(lbltemparam.Rows[0]["targetdptype"]).Trim())) + "," +
                            (Convert.ToString(tblLeisdata.Rows[i]["targettype"]) == "B" ? "" : Convert.ToString(tblLeisdata.Rows[i]["targetaccnt"]).Trim()));
                    }
                    else
                    {
                        lcfile.WriteLine(Convert.ToString(tblLeisdata.Rows[i]["targetdpid"]) + "," +
                            (Convert.ToString(tblLeisdata.Rows[i]["targetdpid"]) == "NSDL" ? Convert.ToString(lbltemparam.Rows[0]["fre11"]) :
                            Convert.ToString(lbltemparam.Rows[0]["targetdptype"]).Trim()) + "," + Convert.ToString(tblLeisdata.Rows[i]["pooracctnumber"]).Trim() + "," +
                            Convert.ToString(tblLeisdata.Rows[i]["targettransferqty"]).Trim() + "," +
                            (Convert.ToString(tblLeisdata.Rows[i]["targettype"]) == "B" ? Convert.ToString(tblLeisdata.Rows[i]["targetisin"]) : "") + "," +
                            (Convert.ToString(tblLeisdata.Rows[i]["targettype"]) == "B" ? "" : (Convert.ToString(lbltemparam.Rows[0]["targettype"]) == "B" ?
                            Convert.ToString(lbltemparam.Rows[0]["fre11"]) : Convert.ToString(lbltemparam.Rows[0]["targetdptype"]).Trim())) + "," +
                            (Convert.ToString(tblLeisdata.Rows[i]["targettype"]) == "B" ? "" : Convert.ToString(tblLeisdata.Rows[i]["targetaccnt"]).Trim()) + "," +
                            Convert.ToString(tblLeisdata.Rows[i]["orderno"]) + "," + Convert.ToString(tblLeisdata.Rows[i]["tradedate"]).Trim());
                    }
                    lnNoofrecnsdl = lnNoofrecnsdl + 1;
                }
                // Only when LEIS rows existed is the last per-DP file closed and registered here.
                if (lnTotalrows > 0)
                {
                    if (lcfile != null)
                    {
                        lcfile.Close();
                        loLdcommon.setUserImportFilesstat(tdExecutiondate, "." + "DEMATEXP_LEIS" + "." + "scm" + ".", lcfilename, tcExchangecode,
                        "", 0, lnTotalrows, lnNoofrecnsdl, (new FileInfo(lcfilename)).Length, File.GetLastWriteTime(lcfilename), 0, 0);
                    }
                }
                // The second LEIS export repeats the same query and sort and writes one file per
                // target DP in a shorter DO layout.
                tblLeisdata = new DataTable();
                lcSqlStatement = "";
                lcSqlStatement += "select confirm, match, incharge, executiondate, firmno, status, sourceexchcode, sourceexchtransno, targetexchcode, targetexchtransno, targexchtransrecon, hostofsource, hostoftarget, exchangecode, exchangename, countryname,";
                lcSqlStatement += "orderno, trdorderno, tradedate, trdeliverydate, targetcdslid, targetaccnt, targettype, targeerrmsg, targetremarks, targeterrcode, sourcecdslid, sourceaccnt, sourcetype, sourceerrmsg, sourceremarks, sourceerrcode, targetdptype, targetdpid, targetdpname,";
                lcSqlStatement += " targetseries, sourceseries, targetisin, targettransferqty, targetprice, targetprofvalue, grosstransferqty, grossprice, grossprofvalue, issuer, sgllevyslipno, sgllevyslipdate, sgllevyamt, sgllevyreason, cmslipno, cmslipdate, targetexchflag, targettranpriority, sourceexchflag, sourcedptype, sourcedpname, speedetransactiontype, sourceoffmarketbuyer,";
                lcSqlStatement += "sourcedpid, targetidtyp, targetctrpty, targettrcds, targetctrpty2, targetoffmarseller, targetoffmarbuyer, sourcetrcds, sourcectrpty, sourcectrpty2, nsdltransstatus, cdsltransstatus, issuename, occupationcode, executiontime, tradeexecutiontime, nonliquid, custodianodinstrid, pooracctnumber, prodsettlementvarcode, poracctname, dtradeexecutiontime,";
                lcSqlStatement += ":firmnumber as maintfirmnumber, " + (String.Format("to_date('{0:dd/MMM/yyyy}','dd/MON/yyyy')", tdExecutiondate)) + " as maintexecutiondate";
                lcSqlStatement += " from  exchspeedepm where (source_dp_id in (select dpid from defaultdpmap ) or target_dp_id in (select dpid from defaultdpmap )) and recordtype in ( 4,5,6) ";
                lcSqlStatement += " and pledgorpid = :pledgorpid";
                lcSqlStatement += (tnEntireseries == 1 ? "" : " and targetexchtransno >= " + tnStartserialno + " and targetexchtransno <= " + tnEndserialno + "");
                lcSqlStatement += "  order by 34, 9";
                loLdcommon.moDataadapter = new OracleDataAdapter(lcSqlStatement, loLdcommon.gcConn);
                loLdcommon.moDataadapter.SelectCommand.BindByName = true;
                loLdcommon.moDataadapter.SelectCommand.Parameters.Add(":firmnumber", Convert.ToString(loLdcommon.gcFirmnumber));
                loLdcommon.moDataadapter.SelectCommand.Parameters.Add(":pledgorpid", Convert.ToString(tcPledgordpid));
                loLdcommon.moDataadapter.Fill(tblLeisdata);
                lnTotalrows = tblLeisdata.Rows.Count;
                lnNoofrecnsdl = 0;
                lcTargetdpid = String.Empty;
                for (Int32 i = 0; i <= tblLeisdata.Rows.Count - 1; i++)
                {
                    if (lcTargetdpid != Convert.ToString(tblLeisdata.Rows[i]["targetdpid"]))
                    {
                        if (!String.IsNullOrEmpty(lcTargetdpid))
                        {
                            lcfile.Close();
                            loLdcommon.setUserImportFilesstat(tdExecutiondate, "." + "DEMATEXP_LEIS" + "." + "scm" + ".", lcfilename, tcExchangecode,
                            "", 0, lnTotalrows, lnNoofrecnsdl, (new FileInfo(lcfilename)).Length, File.GetLastWriteTime(lcfilename), 0, 0);
                        }
                        lcTargetdpid = Convert.ToString(tblLeisdata.Rows[i]["targetdpid"]);
                        // The name carries fre11 from the parameter row in place of BU. A rerun
                        // for the same DP and execution date again replaces the earlier file.
                        lcfilename = lcFilepath + "DEMATEXP_LEIS_" + lcTargetdpid + "_" + Convert.ToString(lbltemparam.Rows[0]["fre11"]) + "_" + tdExecutiondate.ToString("yyyyMMdd") + "_.scm";
                        try
                        {
                            if (File.Exists(lcfilename))
                            {
                                File.Delete(lcfilename);
                            }
                        }
                        catch (System.Exception)
                        {
                            loLdcommon.gcWarningmessage = "File already exist can not delete the file " + lcfilename + "";
                        }
                        lcfile = new System.IO.StreamWriter(lcfilename);
                        dr = tbluserattr2.NewRow();
                        dr["exportdemat"] = lcfilename;
                        tbluserattr2.Rows.Add(dr);



                    }
                    // Each line holds fre11 twice, then targetaccnt, the literal DO, the trimmed
                    // ISIN and the unscaled quantity, all comma-separated.
                    lcfile.WriteLine(Convert.ToString(lbltemparam.Rows[0]["fre11"]) + "," + Convert.ToString(lbltemparam.Rows[0]["fre11"]) + "," + Convert.ToString(tblLeisdata.Rows[i]["targetaccnt"]) + ",DO," + Convert.ToString(tblLeisdata.Rows[i]["targetisin"]).Trim() + "," + Convert.ToString(tblLeisdata.Rows[i]["targettransferqty"]).Trim());
                    lnNoofrecnsdl = lnNoofrecnsdl + 1;
                }
                if (lnTotalrows > 0)
                {
                    if (lcfile != null)
                    {
                        lcfile.Close();
                        loLdcommon.setUserImportFilesstat(tdExecutiondate, "." + "DEMATEXP_LEIS" + "." + "scm" + ".", lcfilename, tcExchangecode,
                        "", 0, lnTotalrows, lnNoofrecnsdl, (new FileInfo(lcfilename)).Length, File.GetLastWriteTime(lcfilename), 0, 0);
                    }
                }

                // Only keys collected in the BU and DO pre-scans are stamped, so rows read only by
                // the LEIS queries are not marked here.
                if (lnRows.Count > 0)
                {
                    // One transaction covers both updates and is committed after this block, so
                    // the two statements are committed or rolled back together.
                    dataTrans = loLdcommon.gcConn.BeginTransaction();
                    oCmd.Transaction = dataTrans;

                    OracleParameter ltrrowsno;
                    // These parameter objects are reused by both updates. Parameters.Clear
                    // detaches them so they can be added to the command again.
                    ltrrowsno = new OracleParameter(":rrowsno", OracleDbType.NChar);
                    OracleParameter ltreqserialno;
                    ltreqserialno = new OracleParameter(":reqserialno", OracleDbType.NChar);
                    OracleParameter ExportFileNo;
                    ExportFileNo = new OracleParameter(":exportfileno", OracleDbType.NChar);
                    OracleParameter ltlockuser = new OracleParameter(":lockuser", OracleDbType.Varchar2);
                    OracleParameter ltfirmnumber = new OracleParameter(":firmnumber", OracleDbType.Varchar2);
                    // Array binding needs every bound parameter to be an array with ArrayBindCount
                    // elements, so the constant lock user and firm number are repeated once per
                    // row.
                    String[] lcLockusers = new String[lnRows.Count];
                    String[] lcFirmnumbers = new String[lnRows.Count];
                    for (int x = 0; x < lnRows.Count; x++)
                    {
                        lcLockusers[x] = loLdcommon.gcUserid;
                        lcFirmnumbers[x] = Convert.ToString(loLdcommon.gcFirmnumber);
                    }
                    lcSqlStatement = "";
                    lcSqlStatement += "update  exchspeedepm set  exportfileno = :exportfileno ";
                    lcSqlStatement += " , exportdate = sysdate ";
                    lcSqlStatement += ", lockuser = :lockuser ";
                    lcSqlStatement += ", timestamp = sysdate ";
                    lcSqlStatement += ", agreementno =0 ";
                    lcSqlStatement += ", firmnumber = :firmnumber ";
                    // Each array position i updates the row matching lnRows[i] and lnSerialno[i]
                    // and sets exportfileno to lnSerialreference[i]. This statement handles
                    // recordtype 1 and the next handles every other record type, so a key present
                    // under several record types is marked in each.
                    lcSqlStatement += "  where RRowSNO = :rrowsno ";
                    lcSqlStatement += " and reqserialno = :reqserialno ";
                    lcSqlStatement += " and recordType=1 ";
                    oCmd.CommandText = lcSqlStatement;
                    // ArrayBindCount must equal the length of every bound array. Because all three
                    // lists grew together, lnRows.Count is valid for each of them.
                    oCmd.ArrayBindCount = Convert.ToInt32(lnRows.Count);
                    oCmd.Parameters.Clear();
                    // Values are attached in placeholder order because oCmd binds by position:
                    // exportfileno, lockuser, firmnumber, rrowsno, reqserialno.
                    oCmd.Parameters.Add(ExportFileNo).Value = lnSerialreference.ToArray();
                    oCmd.Parameters.Add(ltlockuser).Value = lcLockusers;
                    oCmd.Parameters.Add(ltfirmnumber).Value = lcFirmnumbers;
                    oCmd.Parameters.Add(ltrrowsno).Value = lnRows.ToArray();
                    oCmd.Parameters.Add(ltreqserialno).Value = lnSerialno.ToArray();
                    oCmd.ExecuteNonQuery();
                    lcSqlStatement = "";
                    lcSqlStatement += "update  exchspeedepm set  exportfileno = :exportfileno ";
                    lcSqlStatement += " , exportdate = sysdate ";
                    lcSqlStatement += ", lockuser = :lockuser ";
                    lcSqlStatement += ", timestamp = sysdate ";
                    lcSqlStatement += ", agreementno =0 ";
                    lcSqlStatement += ", firmnumber = :firmnumber ";
                    lcSqlStatement += " where RRowSNO = :rrowsno ";
                    lcSqlStatement += " and reqserialno = :reqserialno ";
                    lcSqlStatement += " and recordType <>1 ";
                    oCmd.CommandText = lcSqlStatement;
                    oCmd.ArrayBindCount = Convert.ToInt32(lnRows.Count);
                    oCmd.Parameters.Clear();
                    oCmd.Parameters.Add(ExportFileNo).Value = lnSerialreference.ToArray();
                    oCmd.Parameters.Add(ltlockuser).Value = lcLockusers;
                    oCmd.Parameters.Add(ltfirmnumber).Value = lcFirmnumbers;
                    oCmd.Parameters.Add(ltrrowsno).Value = lnRows.ToArray();
                    oCmd.Parameters.Add(ltreqserialno).Value = lnSerialno.ToArray();
                    oCmd.ExecuteNonQuery();
                    // Parameters are cleared before being disposed, so the command no longer
                    // refers to them.
                    oCmd.Parameters.Clear();
                    ltrrowsno.Dispose();
                    ltreqserialno.Dispose();
                    ExportFileNo.Dispose();
                    ltlockuser.Dispose();
                    ltfirmnumber.Dispose();
                    ltrrowsno = null;
                    ltreqserialno = null;
                    ExportFileNo = null;
                }
                // This commits the export-marking transaction.
                if (dataTrans != null)
                {
                    // Only the marking transaction can still be open here, since every slip-book
                    // transaction was set back to null after its own commit.
                    dataTrans.Commit();
                }
                if (dataTrans != null)
                {
                    dataTrans.Dispose();
                }
                dataTrans = null;
                lnRows.Clear();
                lnSerialno.Clear();
                lnSerialreference.Clear();
                lnRows = null;
                lnSerialno = null;
                lnSerialreference = null;
                if (oCmd != null)
                {
                    oCmd.Dispose();
                }
                oCmd = null;
                lcSqlStatement = null;
                tblLeisdata.Clear();
                tblLeisdata = null;
                loLdAddon = null;
                if (lcfile != null)
                {
                    lcfile.Dispose();
                }
                lcfile = null;
                lbltemparam.Dispose();
                lbltemparam = null;
                // The status becomes OK only after all files are closed and the marks committed;
                // callers read it together with the non-null result.
                loLdcommon.gcErrormessage = "OK";
                // The caller gets a copy because tblFindata is disposed right after. The copy
                // holds every row from both halves of the union.
                tblOutExportpledge = tblFindata.Copy();
                tblFindata.Dispose();
                tblFindata = null;
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                // The returned table holds the loaded speedepmuserattr2 rows plus one row per file
                // written in this call.
                return tbluserattr2;
            }
            catch (System.Exception loexecp)
            {
                // When the stack trace contains Row: followed by digits at a position past its
                // start, the text beginning six characters after the marker is parsed as the row
                // number; otherwise 0 is reported. The message names this method through
                // reflection.
                Int32 lnRow = 0;
                if (Regex.IsMatch(loexecp.StackTrace, "Row:(\\d+)"))
                {
                    if (Regex.Match(loexecp.StackTrace, "Row:(\\d+)").Index > 0)
                    {
                        lnRow = Convert.ToInt32(loexecp.StackTrace.Substring(loexecp.StackTrace.IndexOf("Row:", 0) + 6));
                    }
                }
                loLdcommon.gcErrormessage = "Error : " + loexecp.Message + Environment.NewLine + "StackTrace : " + System.Reflection.MethodBase.GetCurrentMethod().Name + "   Row Number : "
                    + lnRow;
                // The log receives whatever text lcSqlStatement last held. Slip-book updates are
                // built in oCmd.CommandText instead, so a failure there logs the select that ran
                // before it.
                loLdcommon.WriteToErrorLog("speebuyexport.cs", loexecp.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid, lcSqlStatement);
                // Only a transaction not yet committed is rolled back. Slip-book numbers already
                // committed and files already written stay as they are.
                if (dataTrans != null)
                {
                    dataTrans.Rollback();
                }
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                // Closing the writer releases its file handle, and the file keeps whatever had
                // been written before the failure.
                if (lcfile != null)
                {
                    lcfile.Close();
                }
                return null;
            }
            finally
            {
                // The finally block also runs after the early null returns inside the try. The
                // adapter and the shared connection are disposed and gcConn is left null, so the
                // caller must supply a new connection before calling again.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn.Dispose();
                loLdcommon.gcConn = null;
            }
        }
    }
}
