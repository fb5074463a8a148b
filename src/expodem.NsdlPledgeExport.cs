/*
 * Exports pledge instructions for one execution date, firm and pledgor DP id into one or more
 * batch files, either fixed-width text or CSV, and then marks the exported source rows as
 * processed. It reads exchange parameters through the LdAddon helper and loads the matching
 * instruction rows in one query. For each file it opens, it takes a batch number from the
 * pickingbtchnobook counter. Detail lines stream into the current file, and a new file starts when
 * clmetype changes or after 5000 rows. Two array-bound updates then stamp every exported row with
 * its file's batch number. State is shared through loLdcommon: it must hold an open connection on
 * entry, gcErrormessage carries the status, and the connection is disposed and set to null on
 * every exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Data;
using System.Data.Common;
using Oracle.ManagedDataAccess.Client;
using LdAddon;
using Ldcommon;

namespace exportdemat
{
public partial class expodem : BLL.BllDisposable
{
    /// <summary>
    /// Returns a one-column table of the created file paths, or null on any failure with the reason
    /// left in loLdcommon.gcErrormessage. tblOutExportpledge receives a copy of the fetched rows
    /// only on success. When tnEntireseries is 1 the serial range is ignored. When
    /// tnCommonfileformat is 0 the output is fixed-width text, and any other value gives CSV. When
    /// tnUseAgreementnumber is 0 the fixed-width agreement field is blanked.
    /// </summary>
    public System.Data.DataTable NsdlPledgeExport(int tnEntireseries, System.Int64 tnStartserialno, System.Int64 tnEndserialno, int tnTransnet, Ldcommon.ldclasslibrary loLdcommon, string tcFilePath, System.DateTime tdExecutiondate, int tnDirectexport, string tcExchangecode, string tcExchangeoperation, string tcBackend, LdAddon.ldclasslibrary loLdAddon, string tcPledgordpid, out System.Data.DataTable tblOutExportpledge, int tnUseAgreementnumber, int tnCommonfileformat)
    {
        string tcErrorfile = string.Empty;
        StreamWriter loStreamWriter = null;
        // The command is created from the shared connection before the try, so the batch-counter
        // updates and the final status updates all reuse this one object. Its Transaction property
        // is reassigned before each use.
        OracleCommand cmd = loLdcommon.gcConn.CreateCommand();
        // Holds the currently open transaction or null. The catch block rolls back only a non-null
        // value, so it is set back to null right after each commit.
        OracleTransaction transaction = null;

        // Assigned first so that every early return leaves the out table null.
        tblOutExportpledge = null;

        // Every return inside this try, the early ones included, passes through the finally, which
        // disposes loLdcommon.gcConn and sets it to null. A caller must therefore supply a new
        // open connection before calling again.
        try
        {
            // Without an open connection no query can run, so the export stops before touching the
            // folder or the database.
            if (loLdcommon.gcConn.State != ConnectionState.Open)
            {
                loLdcommon.gcErrormessage = "104-Invalid Connection object.Please, login and repeat this operation.";
                return null;
            }

            // On a 64-bit operating system the export refuses to run in a 32-bit process. On a
            // 32-bit operating system the check is skipped entirely.
            if (Environment.Is64BitOperatingSystem)
            {
                if (!Environment.Is64BitProcess)
                {
                    loLdcommon.gcErrormessage = "1-This Version Of Export Pledge Files Does Not Run On This 64 BIT System..";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                        loLdcommon.gcConn.Close();
                    return null;
                }
            }
            string lcFilepath;

            // A blank or whitespace-only path falls back to the current user's temp folder.
            // Otherwise the trimmed path is used as given.
            if (tcFilePath.Trim() == "")
                lcFilepath = Path.GetTempPath();
            else
                lcFilepath = tcFilePath.Trim();

            try
            {
                // CreateDirectory does nothing when the folder already exists, so this step fails
                // only for a path that cannot be created. Such a failure is logged and aborts the
                // export.
                Directory.CreateDirectory(lcFilepath);
            }
            catch (Exception e)
            {
                loLdcommon.gcErrormessage = "Error In Folder Path " + lcFilepath + ".Please, contact Developers for this issue. ";
                loLdcommon.WriteToErrorLog(@"exportpledge/create file in folder", e.StackTrace, loLdcommon.gcErrormessage, "", "", tcErrorfile);

                if (loLdcommon.gcConn.State == ConnectionState.Open)
                    loLdcommon.gcConn.Close();
                return null;

            }

            // The criteria string goes to the helper as raw SQL text, so single quotes are doubled
            // to keep each literal intact; an exchange code O'X becomes 'O''X'.
            string lcCriteria = "select * from objectexchangecode where exchangecode = '" + tcExchangecode.Replace("'", "''") + "' and financialyear = '" + loLdcommon.gcFinancialyear.Replace("'", "''") + "' ";
            // The first row of tblExchangeparam supplies istestrun, custodianid, participantcode,
            // clmintype, memberid and messageoption for every header and detail line written
            // below.
            DataTable tblExchangeparam = loLdAddon.getExchangeparameter(1, 1, lcCriteria, "", tcBackend, "exportpledge", tcExchangecode, tcExchangeoperation, loLdcommon);
            // Helper calls report success with a message that begins with "OK".
            if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
            {
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                    loLdcommon.gcConn.Close();
                return null;
            }


            DataTable tblinformation = new DataTable();

            // The condition 1 = 2 matches no row, so Fill only builds a one-column schema named
            // filename. One row is added per file opened, and this table is the method's return
            // value.
            string tcSql = " select cast(null as varchar2(500)) filename from dual where 1 = 2 ";
            loLdcommon.moDataadapter = new OracleDataAdapter(tcSql, loLdcommon.gcConn);
            loLdcommon.moDataadapter.Fill(tblinformation);

            DataTable tnOutPutTable = new DataTable();

            tcSql = "";
            // The query joins each instruction in objectexchangecode to its depositary participant
            // in membermaster and to its pledge settings in pledgemaster, each matched within the
            // same firm. clmintype is selected twice; the copy aliased clmetype decides file
            // splits and several header codes.
            tcSql = tcSql +
               "select obe.exchangecode, obe.exchangename, obe.banknameandaddress,  ";

            tcSql = tcSql +
                  "obe.memberid, obe.demategtype, obe.clmintype, obe.faceValue, obe.clmintype clmetype,  ";
            tcSql = tcSql +
            " obe.settlementtype, obe.settlementnumber, obe.message, obe.forsubstituteorign, ";
            tcSql = tcSql +
             " obe.repeatition, obe.batchnumber, obe.instructionserialnumber, obe.incomingorg executiondate, ";

            tcSql = tcSql +
            "  mem.depositaryparticipantcode,mem.depositaryparticipantname, ";
            tcSql = tcSql +
              " obe.marketcustodianid custodianparticipant,";

            tcSql = tcSql +
              " obe.receivingrejectcode, obe.receivingrejectreason, ";
            tcSql = tcSql +
             " obe.deliveryrejectcode, obe.deliveryrejectreason, ";
            tcSql = tcSql +
              " obe.receivingslipno, obe.deliveryslipno, ";

            tcSql = tcSql +
              " obe.periodfromdate, obe.periodtodate, ";
            tcSql = tcSql +
             " obe.totalrecordsinfile, obe.totalrecordsread,";

            tcSql = tcSql +
              " obe.totalrecordserror, obe.totalrecordsgenerated, obe.rejectedrecords ,";

            tcSql = tcSql +
                " pcu.dami, pcu.sgbv, pcu.dphmt, ";
            tcSql = tcSql +
               " obe.pledgeeworkflow, pcu.cldpm ";
            tcSql = tcSql +
               ", pcu.achn, pcu.clmeref, pcu.cozm, pcu.cpid, pcu.dbid, pcu.feval, pcu.hvnr, pcu.tavi, pcu.tmemf ";
            tcSql = tcSql +
               ", obe.custcntctid, obe.custodianflag, obe.earmarkingremarks, obe.eventnumber, obe.isin, obe.transId ";

            tcSql = tcSql +
               " from objectexchangecode obe, membermaster mem, pledgemaster pcu ";

            tcSql = tcSql +
              " where obe.marketcustodianid = mem.depositaryparticipantcode ";
            tcSql = tcSql +
            " and obe.firmnumber = mem.firmnumber  ";

            tcSql = tcSql +
               " and obe.pledgeeworkflow = pcu.cldpm ";
            tcSql = tcSql +
                "   and  pcu.firmnumber = obe.firmnumber ";

            // firmnumber appears twice in the statement. Because BindByName is set on the command
            // below, the single parameter named firmnumber serves both places.
            tcSql = tcSql +
               " and obe.exchangeoperation = :exchangeoperation and obe.firmnumber = :firmnumber";
            // The execution date is placed inline as day, abbreviated month name and four-digit
            // year, then converted back with to_date. Only instructions for that one day are
            // fetched.
            tcSql = tcSql +
               " and obe.executiondate = to_date('" + tdExecutiondate.ToString("dd/MMM/yyyy") + "','dd/Mon/yyyy')";
            tcSql = tcSql +
                " and pcu.firmnumber = :firmnumber and pcu.cldpm = :pledgordpid";


            // Unless tnEntireseries is 1, only serial numbers from tnStartserialno to
            // tnEndserialno are fetched, both ends included.
            if (tnEntireseries != 1)
                tcSql = tcSql + " and obe.instructionserialnumber >= " +
                    tnStartserialno + " and obe.instructionserialnumber <= " + tnEndserialno + " ";
            // rownum < 10000 limits the fetch to at most 9999 rows. The ordering by custtodseqno
            // and then instructionserialnumber decides how consecutive rows group into files.
            tcSql = tcSql +
           " and rownum < 10000 order by  obe.custtodseqno,obe.instructionserialnumber ";


            OracleDataAdapter loPledgeadapter = new OracleDataAdapter(tcSql, loLdcommon.gcConn);
            loPledgeadapter.SelectCommand.BindByName = true;
            loPledgeadapter.SelectCommand.Parameters.Add("exchangeoperation", tcExchangeoperation);
            loPledgeadapter.SelectCommand.Parameters.Add("firmnumber", loLdcommon.gcFirmnumber);
            loPledgeadapter.SelectCommand.Parameters.Add("pledgordpid", tcPledgordpid);
            // The adapter is stored on loLdcommon, so the finally block disposes it along with the
            // shared state.
            loLdcommon.moDataadapter = loPledgeadapter;
            loLdcommon.moDataadapter.Fill(tnOutPutTable);


                // An empty result is reported as an error and aborts before any file or counter is
                // touched.
                if (tnOutPutTable.Rows.Count == 0)
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                        loLdcommon.gcConn.Close();

                    loLdcommon.gcErrormessage = "No records retrived. Please, check the Generation config. Operation aborted.";
                    return null;
                }

                // tntotalrecords is filled later, with one entry per detail line written. By the
                // final update it therefore lines up, element for element, with these two lists.
                List<long> tnExchangecode = new List<long>();
                List<long> tnObjectserialnumber = new List<long>();
                List<long> tntotalrecords = new List<long>();
                string lcExchangecode = string.Empty;
                int tnRowTot = 0;
                for (int irow = 0; irow <= tnOutPutTable.Rows.Count - 1; irow++)
                {
                    // These three lists are filled in the same row order and later array-bound
                    // together, so they must always have equal length.
                    tnExchangecode.Add(Convert.ToInt64(tnOutPutTable.Rows[irow]["exchangecode"]));
                    tnObjectserialnumber.Add(Convert.ToInt64(tnOutPutTable.Rows[irow]["instructionserialnumber"]));
                    tnRowTot = tnRowTot + 1;
                    // lcExchangecode is overwritten on each row, so the last row decides it: dphmt
                    // when its cldpm is 0, dami otherwise. The value goes into every fixed-width
                    // header and supplies part of each CSV file name.
                    if (Convert.ToInt16(tnOutPutTable.Rows[irow]["cldpm"]) == 0)

                        lcExchangecode = Convert.ToString(tnOutPutTable.Rows[irow]["dphmt"]);
                    else
                        lcExchangecode = Convert.ToString(tnOutPutTable.Rows[irow]["dami"]);

                }
                DataRow row = null;
                // Here tnRowTot equals the fetched row count, which is at least one after the
                // empty-result check, so this block always runs.
                if (tnRowTot != 0)
                {
                    int lnBatchno = 1;
                    // The single slip book row holds the batch counter. The batch number is
                    // lefthandside plus pickingnumber, and pickingnumber is advanced once for each
                    // file opened.
                    DataTable tblpickepbatch = loLdAddon.getslipbook(1, 1, "", "select * from pickingbtchnobook where exchangecode = '" + tcExchangecode.Replace("'", "''") + "'", "", loLdcommon);
                    if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                    {
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                            loLdcommon.gcConn.Close();

                        return null;
                    }
                    // Without a counter row no batch number can be formed, so the export aborts
                    // before creating any file.
                    if (tblpickepbatch.Rows.Count == 0)
                    {
                        loLdcommon.gcErrormessage = "Operation Aborted - Tax Period Not Available.Pls. Contact Developer";
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                            loLdcommon.gcConn.Close();

                        return null;
                    }
                    // For example, lefthandside 700000 and pickingnumber 41 give batch 700041.
                    // pickingnumber 42 is then written back, so the next file or run gets 700042.
                    lnBatchno = Convert.ToInt32(tblpickepbatch.Rows[0]["lefthandside"]) + Convert.ToInt32(tblpickepbatch.Rows[0]["pickingnumber"]);
                    tblpickepbatch.Rows[0]["pickingnumber"] = Convert.ToInt32(tblpickepbatch.Rows[0]["pickingnumber"]) + 1;


                    cmd.CommandType = CommandType.Text;
                    // The counter update runs in its own transaction and is committed before the
                    // file is written. A later failure therefore does not roll back a batch number
                    // that has already been handed out.
                    transaction = loLdcommon.gcConn.BeginTransaction();
                    cmd.Transaction = transaction;
                    cmd.CommandText = "update pickingbtchnobook set pickingnumber = :pickingnumber ";
                    cmd.CommandText = cmd.CommandText + " where firmnumber = :firmnumber and exchangecode = :exchangecode ";
                    cmd.CommandText = cmd.CommandText + " and lefthandside = :lefthandside ";
                    cmd.CommandText = cmd.CommandText + " and exchange = :exchange and segment = :segment ";
                    cmd.Parameters.Add("pickingnumber", Convert.ToInt32(tblpickepbatch.Rows[0]["pickingnumber"]));

                    cmd.Parameters.Add("firmnumber", loLdcommon.gcFirmnumber);
                    cmd.Parameters.Add("exchangecode", tblpickepbatch.Rows[0]["exchangecode"]);
                    cmd.Parameters.Add("lefthandside", tblpickepbatch.Rows[0]["lefthandside"]);
                    cmd.Parameters.Add("exchange", tblpickepbatch.Rows[0]["exchange"]);
                    cmd.Parameters.Add("segment", tblpickepbatch.Rows[0]["segment"]);
                    cmd.ExecuteNonQuery();
                    transaction.Commit();
                    transaction = null;

                    // Clears the counter parameters so the same command can be reused for the next
                    // counter update or for the final status updates.
                    cmd.Parameters.Clear();
                    string tcBatchfileName = string.Empty;
                    #region file name
                    int lnTotRowsInFile;
                    // A file name joins the folder, the trimmed exchange code and a random segment
                    // from GetRandomFileName, so names differ between runs and between files. CSV
                    // names also add characters 2 to 7 of lcExchangecode, which must be at least
                    // eight characters long, plus today's date as yyyyMMdd.
                    if (tnCommonfileformat == 0)
                        tcBatchfileName = lcFilepath + @"\" + tcExchangecode.Trim() + "_" + System.IO.Path.GetRandomFileName() + ".txt";
                    else
                        tcBatchfileName = lcFilepath + @"\" + tcExchangecode.Trim() + "_" + System.IO.Path.GetRandomFileName() + "_" +
                            lcExchangecode.Trim().Substring(2, 6) + "_" + DateTime.Now.ToString("yyyyMMdd") + ".csv";
                    #endregion
                    try
                    {
                        // A failed delete only sets a warning. The StreamWriter constructor below
                        // overwrites any existing file at that path when it can open it.
                        if (File.Exists(tcBatchfileName))
                        {
                            File.Delete(tcBatchfileName);
                        }
                    }
                    catch (Exception)
                    {
                        loLdcommon.gcWarningmessage = "Error Deleting File " + tcBatchfileName + ".Pls. Contact Dev.";
                    }
                    loStreamWriter = new StreamWriter(tcBatchfileName);




                    // The path of each opened file goes into the return table as soon as the file
                    // is created, before any line is written to it.
                    row = tblinformation.NewRow();
                    row["filename"] = tcBatchfileName;
                    tblinformation.Rows.Add(row);
                    // The header count is the number of rows still to export, capped at the
                    // 5000-row split size. For example, 7200 rows sharing one clmetype give 5000
                    // in this header and 2200 in the next file's header.
                    lnTotRowsInFile = tnRowTot;
                    if (tnRowTot > 5000)
                        lnTotRowsInFile = 5000;

                    if (tnCommonfileformat == 0)
                    {
                        // The fixed-width header is built from these parts in order: the batch
                        // number zero-padded to 8 digits; a fixed code; the uppercased
                        // lcExchangecode; a 6-character code; the record count padded to 6;
                        // today's date; the user id cut or padded to exactly 8; an 8-character id;
                        // and two spaces. The 6-character code is N00011 when clmetype is 1, the
                        // run is a test run or cldpm is 1, and N00001 otherwise. The id is
                        // custodianid when cldpm is 1, participantcode when clmetype is 1, and
                        // clmintype otherwise.
                        loStreamWriter.WriteLine(lnBatchno.ToString().Trim().PadLeft(8, '0')
                     + @"0005402"
                     + lcExchangecode.Trim().ToUpper()
                     + ((Convert.ToInt16(tnOutPutTable.Rows[0]["clmetype"]) == 1) ? "N00011" : (Convert.ToInt16(tblExchangeparam.Rows[0]["istestrun"]) == 1) ? "N00011" :
                     (Convert.ToInt16(tnOutPutTable.Rows[0]["cldpm"]) == 1) ? "N00011" : "N00001")

                     + lnTotRowsInFile.ToString().Trim().PadLeft(6, '0') + DateTime.Now.ToString("yyyyMMdd")
                     + loLdcommon.gcUserid.Trim().PadRight(8, ' ').Substring(0, 8)
                     + ((Convert.ToInt16(tnOutPutTable.Rows[0]["cldpm"]) == 1) ? Convert.ToString(tblExchangeparam.Rows[0]["custodianid"]).Trim().PadRight(8, ' ')
                     : (Convert.ToInt16(tnOutPutTable.Rows[0]["clmetype"]) == 1) ? Convert.ToString(tblExchangeparam.Rows[0]["participantcode"]).Trim().PadRight(8, ' ') :
                        Convert.ToString(tblExchangeparam.Rows[0]["clmintype"]).Trim().PadRight(8, ' ')) + "  ");
                    }
                    else
                    {
                        // Each CSV file starts with this line of column names. No trailer is
                        // written in CSV mode.
                        loStreamWriter.WriteLine(@"TRANSACTIONNUMBER,UserID,COUNTERNUMBER,SGBV,TOTALINSTRUCTIONS,HeaderRecordDate,HeaderRecordTime,PLEDGEECMID,PLEDGEEMEMBERID,PLEDGORDPID,ACCOUNTEFFECTIVEDATE,ACCOUNTEFFECTIVETIME,REJECTEDRECORDTIMESTAMP,TRANSACTIONTYPE,EXECUTIONDATE,PLEDGOREXECUTINGID,PLEDGOREXECUTINGNAME,ACCOUNTID,ISIN,QUANTITY,EARMARKINGSATHIST,EVENTNUMBER,INSTRUCTIONSTATUS,AGREEMENTNUMBER");
                    }

                    int lnRecordcount = tnOutPutTable.Rows.Count;

                    int lnExportedcount = 0;
                    string lcaccountnumber = string.Empty;

                    // totalquantity sums tavi for the current file only and is reset at each
                    // split. lnRownumber numbers detail lines from 1 within each file, and
                    // lnFilerecords counts them against the 5000 limit.
                    double totalquantity = 0;
                    int lnFilerecords = 0;
                    int lnRownumber = 1;
                    int lnPrevclmetype = -1;
                    string stotalquantity = string.Empty;


                    for (int irow = 0; irow <= tnOutPutTable.Rows.Count - 1; irow++)
                    {
                        // A new batch file starts when the clmetype value changes between
                        // consecutive rows or when 5000 detail records have gone into the current
                        // file. The first row never triggers this, because lnPrevclmetype
                        // starts at -1.
                        if ((lnPrevclmetype != -1 && lnPrevclmetype != Convert.ToInt16(tnOutPutTable.Rows[irow]["clmetype"])) || lnFilerecords == 5000)
                        {
                            if (tnCommonfileformat == 0)
                            {
                                // The fixed-width trailer carries the file's total quantity,
                                // scaled by 1000 and zero-padded to 18 characters, twice between
                                // fixed zero and space fillers. For example, a total of 250.5
                                // becomes 250500, written as twelve zeros followed by 250500.
                                stotalquantity = (totalquantity * 1000).ToString().Trim();
                                stotalquantity = stotalquantity.PadLeft(18, '0');
                                loStreamWriter.WriteLine(lnBatchno.ToString().Trim().PadLeft(8, '0')
                                   + @"0005506"
                                   + "".PadLeft(36, '0')
                                   + " ".PadLeft(15, ' ')
                                   + "".PadLeft(72, '0')
                                   + stotalquantity
                                   + "".PadLeft(54, '0')
                                   + "".PadLeft(144, '0')
                                   + "".PadRight(90, '0')
                                   + " ".PadLeft(30, ' ')
                                   + stotalquantity);
                            }
                            if (loStreamWriter != null)
                            {
                                loStreamWriter.Close();
                                // The file is closed before it is recorded, so the logged length
                                // and write time reflect every line written to it.
                                loLdcommon.setUserImportFilesstat(tdExecutiondate, "Export Client Pledge Instruction", tcBatchfileName, tcExchangecode, "", 0, lnRecordcount, lnExportedcount, new System.IO.FileInfo(tcBatchfileName).Length, System.IO.File.GetLastWriteTime(tcBatchfileName), 0, 0);
                            }
                            // Row numbering, the per-file record count and the quantity total all
                            // restart for the next file.
                            lnFilerecords = 0;
                            lnRownumber = 1;
                            totalquantity = 0;

                            if (tnCommonfileformat == 0)
                                tcBatchfileName = lcFilepath + @"\" + tcExchangecode.Trim() + "_" + System.IO.Path.GetRandomFileName() + ".txt";
                            else
                                tcBatchfileName = lcFilepath + @"\" + tcExchangecode.Trim() + "_" + System.IO.Path.GetRandomFileName() + "_" +
                                    lcExchangecode.Trim().Substring(2, 6) + "_" + DateTime.Now.ToString("yyyyMMdd") + ".csv";

                            try
                            {
                                if (File.Exists(tcBatchfileName))
                                {
                                    File.Delete(tcBatchfileName);
                                }
                            }
                            catch (Exception)
                            {
                                loLdcommon.gcWarningmessage = "Error Deleting File " + tcBatchfileName + ".Pls. Contact Dev.";
                            }
                            loStreamWriter = new StreamWriter(tcBatchfileName);

                            row = tblinformation.NewRow();
                            row["filename"] = tcBatchfileName;
                            tblinformation.Rows.Add(row);

                            // When clmetype changed, the next header count restarts from this
                            // row's totalrecordsread. After a 5000-row split it is the previous
                            // remainder minus 5000.
                            if (lnPrevclmetype != Convert.ToInt16(tnOutPutTable.Rows[irow]["clmetype"]))
                            {
                                tnRowTot = Convert.ToInt32(tnOutPutTable.Rows[irow]["totalrecordsread"]);
                            }
                            else
                            {

                                tnRowTot = tnRowTot - 5000;
                            }
                            lnTotRowsInFile = tnRowTot;
                            if (tnRowTot > 5000)
                                lnTotRowsInFile = 5000;
                            // Each new file takes a fresh batch number and commits the advanced
                            // counter before its header is written, exactly as for the first file.
                            lnBatchno = Convert.ToInt32(tblpickepbatch.Rows[0]["lefthandside"]) + Convert.ToInt32(tblpickepbatch.Rows[0]["pickingnumber"]);
                            tblpickepbatch.Rows[0]["pickingnumber"] = Convert.ToInt32(tblpickepbatch.Rows[0]["pickingnumber"]) + 1;

                            cmd.CommandType = CommandType.Text;
                            transaction = loLdcommon.gcConn.BeginTransaction();
                            cmd.Transaction = transaction;
                            cmd.CommandText = "update pickingbtchnobook set pickingnumber = :pickingnumber ";
                            cmd.CommandText = cmd.CommandText + " where firmnumber = :firmnumber and exchangecode = :exchangecode ";
                            cmd.CommandText = cmd.CommandText + " and lefthandside = :lefthandside ";
                            cmd.CommandText = cmd.CommandText + " and exchange = :exchange and segment = :segment ";
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add("pickingnumber", Convert.ToInt32(tblpickepbatch.Rows[0]["pickingnumber"]));
                            cmd.Parameters.Add("firmnumber", loLdcommon.gcFirmnumber);
                            cmd.Parameters.Add("exchangecode", tblpickepbatch.Rows[0]["exchangecode"]);
                            cmd.Parameters.Add("lefthandside", tblpickepbatch.Rows[0]["lefthandside"]);
                            cmd.Parameters.Add("exchange", tblpickepbatch.Rows[0]["exchange"]);
                            cmd.Parameters.Add("segment", tblpickepbatch.Rows[0]["segment"]);
                            cmd.ExecuteNonQuery();
                            transaction.Commit();
                            transaction = null;

                            cmd.Parameters.Clear();


                            if (tnCommonfileformat == 0)
                            {
                                // This header repeats the first file's layout but reads clmetype
                                // and cldpm from the current row, except for the middle
                                // 6-character code, whose cldpm test reads the first fetched row.
                                loStreamWriter.WriteLine(lnBatchno.ToString().Trim().PadLeft(8, '0')
                             + @"0005402"
                             + lcExchangecode.Trim().ToUpper()
                             + ((Convert.ToInt16(tnOutPutTable.Rows[irow]["clmetype"]) == 1) ? "N00011" : (Convert.ToInt16(tblExchangeparam.Rows[0]["istestrun"]) == 1) ? "N00011" :
                             (Convert.ToInt16(tnOutPutTable.Rows[0]["cldpm"]) == 1) ? "N00011" : "N00001")

                             + lnTotRowsInFile.ToString().Trim().PadLeft(6, '0') + DateTime.Now.ToString("yyyyMMdd")
                             + loLdcommon.gcUserid.Trim().PadRight(8, ' ').Substring(0, 8)
                             + ((Convert.ToInt16(tnOutPutTable.Rows[irow]["cldpm"]) == 1) ? Convert.ToString(tblExchangeparam.Rows[0]["custodianid"]).Trim().PadRight(8, ' ')
                             : (Convert.ToInt16(tnOutPutTable.Rows[irow]["clmetype"]) == 1) ? Convert.ToString(tblExchangeparam.Rows[0]["participantcode"]).Trim().PadRight(8, ' ') :
                                Convert.ToString(tblExchangeparam.Rows[0]["clmintype"]).Trim().PadRight(8, ' ')) + "  ");
                            }
                        }
                        // custcntctid becomes the account field in both formats. Fixed-width pads
                        // it to 35 characters, and CSV writes it trimmed.
                        lcaccountnumber = tnOutPutTable.Rows[irow]["custcntctid"].ToString().Trim();
                        // The current file's batch number is queued for this row. The final update
                        // stores it in totalrecordsgenerated, so each source row records which
                        // batch file it went into.
                        tntotalrecords.Add(lnBatchno);
                        // From here on lnPrevclmetype holds this row's clmetype. The tests on it
                        // below refer to the current row, and the split check on the next row
                        // compares against it.
                        lnPrevclmetype = Convert.ToInt16(tnOutPutTable.Rows[irow]["clmetype"]);
                        // Each detail line carries its own quantity scaled by 1000 and zero-padded
                        // to 18; tavi 12.5 gives 12500 preceded by thirteen zeros.
                        stotalquantity = (Convert.ToDouble(tnOutPutTable.Rows[irow]["tavi"]) * 1000).ToString().Trim();
                        stotalquantity = stotalquantity.PadLeft(18, '0');

                        short lnCldpm = Convert.ToInt16(tnOutPutTable.Rows[irow]["cldpm"]);
                        // The message option flag, the test-run flag and the row's cldpm together
                        // choose which ids, codes and status text appear in both output formats.
                        bool llMessageoption = Convert.ToString(tblExchangeparam.Rows[0]["messageoption"]) == "Y";
                        short lnTestrun = Convert.ToInt16(tblExchangeparam.Rows[0]["istestrun"]);
                        // The participant field is blanked in two cases: a test run where cldpm is
                        // 0 and clmetype is not 1, or a test run with message option Y where cldpm
                        // is 1. For example, istestrun 1, cldpm 0 and clmetype 0 give a blank
                        // field.
                        bool llBlankparticipant = (lnTestrun == 1 && lnCldpm == 0 && lnPrevclmetype != 1)
                            || (lnCldpm == 1 && llMessageoption && lnTestrun == 1);

                        if (tnCommonfileformat == 0)
                        {
                            // The line joins literal codes, row fields and space fillers. Trimmed
                            // fields such as feval, cpid, dbid, dami and dphmt have no fixed
                            // width, so line length depends on the data. When cldpm is 0, achn is
                            // replaced by 14 spaces and dphmt closes the line; otherwise achn is
                            // zero-padded to 14 and tmemf closes it. The code after cozm comes
                            // from tcExchangeoperation: PLG, UPL, INV, CLS and CNF each map to a
                            // code, and any other value gives N00000.
                            loStreamWriter.WriteLine(lnBatchno.ToString().Trim().PadLeft(8, '0') + @"0005501"
                    + lnRownumber.ToString().Trim().PadLeft(6, '0') + @"C"
                    + ((lnCldpm == 0) ? " ".PadLeft(14, ' ') :
                       Convert.ToString(tnOutPutTable.Rows[irow]["achn"]).PadLeft(14, '0'))
                       + Convert.ToString(tnOutPutTable.Rows[irow]["feval"]).Trim()
                       + Convert.ToString(tnOutPutTable.Rows[irow]["isin"])
                       + stotalquantity
                       + "BU"
                       + " ".PadRight(8, ' ')
                       + " ".PadRight(16, ' ')
                       + tdExecutiondate.ToString("yyyyMMdd")
                       + " ".PadRight(6, ' ')
                       + Convert.ToString(tnOutPutTable.Rows[irow]["cpid"]).Trim()
                       + Convert.ToString(tnOutPutTable.Rows[irow]["dbid"]).Trim()
                       + " ".PadLeft(2, ' ')
                       + " ".PadLeft(8, ' ')
                       + " ".PadRight(17, ' ')
                       + lcaccountnumber.PadRight(35, ' ')
                       + " ".PadLeft(50, ' ')
                       + " ".PadLeft(50, ' ')
                       + ((tnUseAgreementnumber == 0) ? " ".PadLeft(35, ' ') : Convert.ToString(tnOutPutTable.Rows[irow]["transId"]).Trim().PadRight(35, ' '))
                       + "PL"
                       + " ".PadLeft(16, ' ')
                       + ((lnCldpm == 1 && llMessageoption && lnTestrun == 1)
                            ? " ".PadRight(8, ' ')
                            : Convert.ToString(tnOutPutTable.Rows[irow]["dami"]).Trim())
                       + ((lnCldpm != 0 && lnPrevclmetype != 1)
                            ? ((llMessageoption && lnTestrun == 1) ? "N00002" : "0005501")
                            : "N00001")
                       + (llBlankparticipant
                            ? " ".PadRight(8, ' ')
                            : Convert.ToString(tblExchangeparam.Rows[0]["participantcode"]).Trim().PadRight(8, ' '))
                       + ((lnCldpm != 1 && llMessageoption)
                            ? Convert.ToString(tblExchangeparam.Rows[0]["clmintype"]).Trim().PadRight(8, ' ')
                            : Convert.ToString(tblExchangeparam.Rows[0]["memberid"]).Trim().PadRight(8, ' '))
                       + ((lnCldpm != 0 && llMessageoption && (lnTestrun != 0 || lnCldpm != 1))
                            ? Convert.ToString(tnOutPutTable.Rows[irow]["hvnr"])
                            : Convert.ToString(tblExchangeparam.Rows[0]["memberid"]).Trim().PadRight(8, ' '))
                       + Convert.ToString(tnOutPutTable.Rows[irow]["cozm"])
                       + ((tcExchangeoperation.Trim() == "PLG") ? "N00001"
                            : (tcExchangeoperation.Trim() == "UPL") ? "0005501"
                            : (tcExchangeoperation.Trim() == "INV") ? "N00002"
                            : (tcExchangeoperation.Trim() == "CLS") ? "N00011"
                            : (tcExchangeoperation.Trim() == "CNF") ? "N00011"
                            : "N00000")
                       + ((lnPrevclmetype == 1)
                            ? "N00001"
                            : Convert.ToString(tnOutPutTable.Rows[irow]["clmeref"]).Trim().PadLeft(2, '0'))
                       + " ".PadLeft(12, ' ')
                       + @"IN"
                       + ((lnCldpm == 0)
                            ? Convert.ToString(tnOutPutTable.Rows[irow]["dphmt"]).Trim()
                            : Convert.ToString(tnOutPutTable.Rows[irow]["tmemf"]).Trim())
                       + " ".PadRight(338, ' '));
                        }
                        else
                        {
                            // The CSV detail line writes values unquoted and unpadded except for
                            // the batch number, row number, quantity and the 8-character ids. The
                            // custodian column holds custodianid when the row's custodianflag is
                            // Y, and cozm otherwise. The status is INITIATED unless cldpm is
                            // non-zero and clmetype is not 1; in that case it is TESTED for a test
                            // run with message option Y, and ACCEPTED otherwise.
                            loStreamWriter.WriteLine(lnBatchno.ToString().PadLeft(8, '0')
                           + "," + loLdcommon.gcUserid
                           + "," + lnRownumber.ToString().PadLeft(6, '0')
                           + "," + Convert.ToString(tnOutPutTable.Rows[irow]["dami"]).Trim()
                           + "," + Convert.ToString(tnOutPutTable.Rows[irow]["feval"]).Trim()
                           + "," + Convert.ToString(tnOutPutTable.Rows[irow]["isin"])
                           + "," + stotalquantity
                           + "," + Convert.ToString(tnOutPutTable.Rows[irow]["cpid"]).Trim()
                           + "," + Convert.ToString(tnOutPutTable.Rows[irow]["dbid"]).Trim()
                           + "," + tdExecutiondate.ToString("yyyyMMdd")
                           + "," + ((Convert.ToString(tnOutPutTable.Rows[irow]["custodianflag"]) == "Y")
                                ? Convert.ToString(tblExchangeparam.Rows[0]["custodianid"]).Trim()
                                : Convert.ToString(tnOutPutTable.Rows[irow]["cozm"]))
                           + "," + ((lnCldpm != 1 && llMessageoption)
                                ? Convert.ToString(tblExchangeparam.Rows[0]["clmintype"]).Trim().PadRight(8, ' ')
                                : Convert.ToString(tblExchangeparam.Rows[0]["memberid"]).Trim().PadRight(8, ' '))
                           + "," + (llBlankparticipant
                                ? " ".PadRight(8, ' ')
                                : Convert.ToString(tblExchangeparam.Rows[0]["participantcode"]).Trim().PadRight(8, ' '))
                           + "," + Convert.ToString(tnOutPutTable.Rows[irow]["earmarkingremarks"])
                           + "," + ((lnCldpm != 0 && llMessageoption && (lnTestrun != 0 || lnCldpm != 1))
                                ? Convert.ToString(tnOutPutTable.Rows[irow]["hvnr"])
                                : Convert.ToString(tblExchangeparam.Rows[0]["memberid"]).Trim().PadRight(8, ' '))
                           + "," + Convert.ToString(tnOutPutTable.Rows[irow]["eventnumber"])
                           + "," + lcaccountnumber
                           + "," + ((lnCldpm != 0 && lnPrevclmetype != 1)
                                ? ((llMessageoption && lnTestrun == 1) ? "TESTED" : "ACCEPTED")
                                : "INITIATED")
                           + ",");

                        }
                        // lnExportedcount keeps rising across all files, while the other three
                        // counters belong to the current file only.
                        lnExportedcount = lnExportedcount + 1;
                        lnRownumber = lnRownumber + 1;
                        totalquantity = totalquantity + Convert.ToDouble(tnOutPutTable.Rows[irow]["tavi"]);
                        lnFilerecords = lnFilerecords + 1;
                    }

                    // The last file gets its trailer here, because the loop writes trailers only
                    // when a split happens.
                    if (tnCommonfileformat == 0)
                    {
                        stotalquantity = (totalquantity * 1000).ToString().Trim();
                        stotalquantity = stotalquantity.PadLeft(18, '0');
                        loStreamWriter.WriteLine(lnBatchno.ToString().Trim().PadLeft(8, '0')
                       + @"0005506"
                       + "".PadLeft(36, '0')
                       + " ".PadLeft(15, ' ')
                       + "".PadLeft(72, '0')
                       + stotalquantity
                       + "".PadLeft(54, '0')
                       + "".PadLeft(144, '0')
                       + "".PadRight(90, '0')
                       + " ".PadLeft(30, ' ')
                       + stotalquantity);
                    }

                    // Each closed file is logged with its size and write time. lnRecordcount is the
                    // total number of rows fetched, while lnExportedcount is the running count of rows
                    // written so far.

                    if (loStreamWriter != null)
                    {
                        loStreamWriter.Close();
                        loLdcommon.setUserImportFilesstat(tdExecutiondate, "Export Client Pledge Instruction", tcBatchfileName, tcExchangecode, "", 0, lnRecordcount, lnExportedcount, new System.IO.FileInfo(tcBatchfileName).Length, System.IO.File.GetLastWriteTime(tcBatchfileName), 0, 0);
                    }
                    // This message is replaced by the success message once the status updates have
                    // been committed.
                    loLdcommon.gcErrormessage = "File(s)Created in Folder.";

                    tblpickepbatch?.Dispose();
                    tblpickepbatch = null;

                }

                // The two status updates share one transaction that is committed below. If the
                // second update throws, the catch rolls back both.
                if (tnExchangecode.Count > 0)
                {
                    transaction = loLdcommon.gcConn.BeginTransaction();
                    cmd.Transaction = transaction;
                    // These parameters are built once and re-added after each Clear, with arrays
                    // as their values. ArrayBindCount makes each ExecuteNonQuery run the statement
                    // once per element, so all five arrays must hold tnExchangecode.Count entries.
                    OracleParameter oraparamExchangecode = new OracleParameter("exchangecode", OracleDbType.NChar);
                    OracleParameter oraparamObjectserialnumber = new OracleParameter("objectserialnumber", OracleDbType.NChar);

                    OracleParameter oraparamtotalrecordsgenerated = new OracleParameter("totalrecordsgenerated", OracleDbType.NChar);
                    OracleParameter oraparamChangedby = new OracleParameter("changedby", OracleDbType.NVarchar2);
                    OracleParameter oraparamFirmnumber = new OracleParameter("firmnumber", OracleDbType.NVarchar2);
                    // changedby and firmnumber are the same for every row, so they are repeated to
                    // the array length that array binding requires.
                    string[] lcChangedby = Enumerable.Repeat(loLdcommon.gcUserid, tnExchangecode.Count).ToArray();
                    string[] lcFirmnumber = Enumerable.Repeat(loLdcommon.gcFirmnumber, tnExchangecode.Count).ToArray();

                    // Sets status 1 on each exported instruction and stores the batch number of
                    // its file in totalrecordsgenerated, matched by exchange code, serial number
                    // and firm.
                    tcSql = @" update ObjectExchangeCode  set status = 1, changedby = :changedby" +
                   ", totalrecordsgenerated = :totalrecordsgenerated" +
                   ",  changedon = sysdate where exchangecode = :exchangecode " +
                   " and instructionserialnumber = :objectserialnumber and firmnumber = :firmnumber ";
                    cmd.CommandText = tcSql;
                    cmd.BindByName = true;

                cmd.ArrayBindCount = tnExchangecode.Count;
                    cmd.Parameters.Clear();
                    oraparamtotalrecordsgenerated.Value = tntotalrecords.ToArray();
                    oraparamtotalrecordsgenerated = cmd.Parameters.Add(oraparamtotalrecordsgenerated);
                    oraparamExchangecode.Value = tnExchangecode.ToArray();
                    oraparamExchangecode = cmd.Parameters.Add(oraparamExchangecode);
                    oraparamObjectserialnumber.Value = tnObjectserialnumber.ToArray();
                    oraparamObjectserialnumber = cmd.Parameters.Add(oraparamObjectserialnumber);
                    oraparamChangedby.Value = lcChangedby;
                    oraparamChangedby = cmd.Parameters.Add(oraparamChangedby);
                    oraparamFirmnumber.Value = lcFirmnumber;
                    oraparamFirmnumber = cmd.Parameters.Add(oraparamFirmnumber);

                    cmd.ExecuteNonQuery();


                    // The matching rows in processedobjectexchangecode are updated only while
                    // still at status 0, and only when their executiondate text equals the current
                    // database date as yyyyMMdd, not tdExecutiondate.
                    tcSql = @" update processedobjectexchangecode ttrn set status = 1, changedby = :changedby" +
                   ", totalrecordsgenerated = :totalrecordsgenerated" +
                   ",  changedon = sysdate where ttrn.status = 0 and exchangecode = :exchangecode " +
                   " and instructionserialnumber = :objectserialnumber and firmnumber = :firmnumber " +
                   " and ttrn.executiondate = (select cast(to_char(sysdate,'yyyyMMdd') as varchar2(8)) curdate from dual)";


                    cmd.CommandText = tcSql;
                    cmd.ArrayBindCount = tnExchangecode.Count;
                    cmd.Parameters.Clear();
                    oraparamtotalrecordsgenerated.Value = tntotalrecords.ToArray();
                    oraparamtotalrecordsgenerated = cmd.Parameters.Add(oraparamtotalrecordsgenerated);
                    oraparamExchangecode.Value = tnExchangecode.ToArray();
                    oraparamExchangecode = cmd.Parameters.Add(oraparamExchangecode);
                    oraparamObjectserialnumber.Value = tnObjectserialnumber.ToArray();
                    oraparamObjectserialnumber = cmd.Parameters.Add(oraparamObjectserialnumber);
                    oraparamChangedby.Value = lcChangedby;
                    oraparamChangedby = cmd.Parameters.Add(oraparamChangedby);
                    oraparamFirmnumber.Value = lcFirmnumber;
                    oraparamFirmnumber = cmd.Parameters.Add(oraparamFirmnumber);

                    cmd.ExecuteNonQuery();
                    oraparamExchangecode?.Dispose();
                    oraparamObjectserialnumber?.Dispose();
                    oraparamtotalrecordsgenerated?.Dispose();
                    oraparamChangedby?.Dispose();
                    oraparamFirmnumber?.Dispose();
                }

                // Commits both status updates together. The transaction is null here only when no
                // status update ran.
                if (transaction != null)
                    transaction.Commit();
                loLdcommon.gcErrormessage = "Pledge Export File(s) Executed Succesfully..";


                // A copy is returned because tnOutPutTable itself is disposed below.
                tblOutExportpledge = tnOutPutTable.Copy();

                cmd.Parameters.Clear();
                cmd.Dispose();
                cmd = null;
                if (transaction != null)
                {
                    transaction.Dispose();
                }
                transaction = null;
                tcSql = null;
                if (loStreamWriter != null)
                {
                    loStreamWriter.Dispose();
                }
                loStreamWriter = null;
                tntotalrecords?.Clear();
                tnExchangecode?.Clear();
                tnObjectserialnumber?.Clear();
                tntotalrecords = null;
                tnExchangecode = null;
                tnObjectserialnumber = null;


                tblExchangeparam?.Dispose();
                tblExchangeparam = null;

                tnOutPutTable?.Dispose();
                tnOutPutTable = null;

                // The connection is closed here, and the finally block then disposes it and clears
                // loLdcommon.gcConn.
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                    loLdcommon.gcConn.Close();

                return tblinformation;

            }
            catch (Exception err)
            {
                int lnLineno = 0;
                if (Regex.IsMatch(err.StackTrace, @":line \d+"))
                {
                    if (Regex.Match(err.StackTrace, @":line \d+").Index > 0)
                        lnLineno = Convert.ToInt32(Regex.Match(err.StackTrace.Substring(err.StackTrace.IndexOf(":line ", 0) + 6), @"^\d+").Value);
                }

                loLdcommon.gcErrormessage = "Error : " + err.Message + System.Environment.NewLine
                    + " Method : " + System.Reflection.MethodBase.GetCurrentMethod().Name + " Line Number = " + lnLineno;

                loLdcommon.WriteToErrorLog(@"exportpledge/create file in folder", err.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid, tcErrorfile);

                // Only a transaction still open at the failure is rolled back. Batch-counter
                // increments committed earlier remain, so those batch numbers stay used.
                if (transaction != null)
                {
                    transaction.Rollback();
                }
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                    loLdcommon.gcConn.Close();
                // Closing the writer flushes whatever was written, so a partial file can remain on
                // disk. Its path is not returned, because the method returns null.
                if (loStreamWriter != null)
                    loStreamWriter.Close();

                return null;
            }
            finally
            {
                // This runs after the success path, the catch and every early return. loLdcommon
                // is always left without an adapter or a connection.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn.Dispose();
                loLdcommon.gcConn = null;
            }

        }
    }
}
