/*
 * Exports the pledge rows for one pledgor id from an Oracle view into one or more flat files, then
 * marks the matching user activities as processed. The method checks the connection and process
 * bitness, prepares the output folder, loads exchange parameters and runs one grouped query. Every
 * returned row is written to a file, and its EXECUTIONID and SERIALNO are kept for an array-bound
 * status update inside a transaction. A new file starts when consecutive rows differ in
 * EXECUTIONID or the current file reaches 9000 records, and each file is named from the LDFILE
 * series value. File names come back as rows of the returned table, the queried rows through
 * tblOutExportpledge, and the connection held by loLdcommon is disposed on every exit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using Oracle.ManagedDataAccess.Client;
using BLL;
using System.Text.RegularExpressions;


namespace exportdemat
{
    public partial class expodem : BllDisposable
    {
        //Cdsl Export Files
        public DataTable CdslPledgeExport(int tnEntireseries, long tnStartserialno, long tnEndserialno, int tnTransnet, Ldcommon.ldclasslibrary loLdcommon, string tcFilePath, DateTime tdExecutiondate, int tnDirectexport, string tcExchangecode, string tcExchangeoperation, string tcBackend, LdAddon.ldclasslibrary loLdAddon, string tcPledgordpid, out DataTable tblOutExportpledge, int tnEncryptedfile, string tcDdpiPoaid, string  tcDdpiPoacode, int tnUseAgreementnumber, int tnCommonfileformat)
        {
            // Declared outside the try so the catch block can close a partly written file when an
            // exception occurs mid-export.
            StreamWriter tfwrite = null;
            // Created from the shared connection before any checks; it is only used later for the
            // status updates, and it is disposed on the success path.
            var loOraclecmd = loLdcommon.gcConn.CreateCommand();
            // Stays null until the status updates begin, so the catch block rolls back only when a
            // transaction was actually started.
            OracleTransaction loOracletrans = null;
            var lcSql = "";
            // The out parameter must be set on every path; it stays null on each early return and
            // in the catch block, and gets a copy of the rows only on success.
            tblOutExportpledge = null;

            try
            {
                // Every early return still runs the finally block, which disposes the connection,
                // so even a failed call leaves loLdcommon without a connection.
                if (loLdcommon.gcConn.State != ConnectionState.Open)
                {
                    loLdcommon.gcErrormessage = "NO CONNECTION AVAILABLE.";
                    return null;
                }

                // The bitness check runs only on a 64-bit OS, where a 32-bit process stops here
                // with an error message; on a 32-bit OS no check is made.
                if (Environment.Is64BitOperatingSystem)
                {
                    if (!Environment.Is64BitProcess)
                    {
                        loLdcommon.gcErrormessage = @"Client applicaation must be 64-Bit. Unable to Connect!.";
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                            loLdcommon.gcConn.Close();
                        return null;
                    }
                }

                string lcFilepath;
                // A blank or whitespace-only path falls back to the user's temp folder; a null
                // path makes Trim throw, which lands in the outer catch.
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
                    // CreateDirectory does nothing when the folder already exists, so this only
                    // fails on a bad path or missing rights; lcSql is still empty when that
                    // failure is logged.
                    Directory.CreateDirectory(lcFilepath);
                }
                catch (Exception loError)
                {
                    loLdcommon.gcErrormessage = "UNABLE TO CREATE/ACCESS EXPORT FILES PATH - " + lcFilepath + ".";
                    loLdcommon.WriteToErrorLog($"CDSL Pledge Export | {MethodInfo.GetCurrentMethod().Name}", loError.StackTrace, loLdcommon.gcErrormessage, "", "", lcSql);
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                        loLdcommon.gcConn.Close();
                    return null;
                }

                // Filter text for the parameter lookup, built by plain interpolation; for example,
                // exchange code 12 gives "nTransNetCode = 12 AND nFinyear = " followed by the
                // financial year.
                var lcCriteria = $"nTransNetCode = {tcExchangecode} AND nFinyear = {loLdcommon.gcFinancialyear}";
                var loDtexport = loLdAddon.getExchangeparameter(1, 1, lcCriteria, "", tcBackend, "*", tcExchangecode, tcExchangeoperation, loLdcommon);

                // The lookup reports success only through gcErrormessage, so the export continues
                // only when that message starts with OK; the first row of loDtexport later
                // supplies COMPANY_ID to every record written under tnCommonfileformat 0.
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                        loLdcommon.gcConn.Close();
                    loDtexport?.Dispose();
                    return null;
                }

                // This table becomes the return value: it first holds one row per cCtclid from the
                // account master, and each file created later is added as a new row carrying only
                // I_FILENAME.
                var loDtfiles = new DataTable();

                //Get the CDSL Member ID 
                lcSql = $"SELECT cCtclid FROM {loLdcommon.gcAccmaster} {tcBackend}";
                loLdcommon.moDataadapter = new OracleDataAdapter(lcSql, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(loDtfiles);
                // The column is added after Fill, so the cCtclid rows have a null I_FILENAME and
                // only the rows added per file carry a name.
                loDtfiles.Columns.Add("I_FILENAME", typeof(string));

                var loDtpledge = new DataTable();

                //New pledge 
                lcSql = "SELECT ";
                // When n_psn_num is set and non-zero, C_ACCTNO becomes '000000000000000B' and
                // PSNACNO the padded number (345 gives 0000000000000345); otherwise C_ACCTNO is
                // the account padded to 16 with zeros and PSNACNO is sixteen zeros.
                lcSql += "CASE WHEN dd_pldg_mstr.n_psn_num NOT IN (0) AND dd_pldg_mstr.n_psn_num IS NOT NULL THEN lpad('B', 16,'0') ELSE lpad(nvl(dd_pldg_mstr.pldgacct.c_acctno, 0), 16,'0') END AS c_acctno, ";
                lcSql += "CASE WHEN dd_pldg_mstr.n_psn_num NOT IN (0) AND dd_pldg_mstr.n_psn_num IS NOT NULL THEN lpad(dd_pldg_mstr.n_psn_num, 16, '0') ELSE '0000000000000000' END AS psnacno, ";
                lcSql += "lpad(nvl(dd_pldg_mstr.pleacct.c_pleacctno, 0), 16,'0') AS pleacctno, ";
                lcSql += "dd_pldg_mstr.c_pldgid, ";
                lcSql += "dd_pldg_mstr.n_trnsnet, ";
                lcSql += "rpad(dd_pldg_mstr.is_in_id,  11,' ') AS pledgorid, ";
                // Maps 'CR' to P and every other value to R; a null c_trntype also fails the
                // comparison and becomes R.
                lcSql += "CASE WHEN dd_pldg_mstr.c_trntype = 'CR' THEN 'P' ELSE 'R' END AS c_trntype,  ";
                // The transaction number is zero-padded to 8 and then space-padded to 16; for
                // example 42 becomes '00000042' followed by eight spaces.
                lcSql += "rpad(lpad(dd_pldg_mstr.n_trnno, 8, '0'), 16, ' ') AS referenceno, ";
                lcSql += $"RPAD(dd_pldg_mstr.ISIN_CD, 16, ' ') AS ISIN_CD, LPAD(dd_pldg_mstr.N_QTY, 20, '0') AS n_qty, RPAD(NVL(dd_pldg_mstr.C_NOTAG_RMKS, ' '), 3, ' ') AS C_NOTAG_RMKS, RPAD(NVL(dd_pldg_mstr.C_CXTYPSH2_NCX,' '), 15, ' ') AS C_CXTYPSH2_NCX, dd_pldg_mstr.N_QTY, ";
                lcSql += "RPAD(NVL(dd_pldg_mstr.BCLASS, ' '),3, ' ') AS BCLASS, dd_pldg_mstr.typ_sctn, TO_CHAR(dd_pldg_mstr.D_TRNPLDGDT, 'DDMMYY') AS d_trnpldgdt, ";
                // These are the only aggregates: SCHM_PERC is summed, NAV_AMT is the sum of
                // N_QTY*NAV_AMT/100 (qty 200 at 150 gives 300.00), and N_DIS_ID is summed and
                // padded to two digits, so 3 gives '03' while Oracle LPAD cuts 123 down to '12'.
                lcSql += $"DD_PLDG_MSTR.ISIN_CD,NVL(dd_pldg_mstr.C_PLDGTYP,' ') as C_PLDGTYP, DD_PLDG_MSTR.MKT_CD_RMKS, NVL(DD_PLDG_MSTR.MKT_CD,' ') AS MKT_CD, DD_PLDG_MSTR.SCHM_ID,ROUND(SUM(DD_PLDG_MSTR.SCHM_PERC),2) AS SCHM_PERC,ROUND(SUM(DD_PLDG_MSTR.N_QTY*DD_PLDG_MSTR.NAV_AMT/  100),2) AS NAV_AMT ,NVL(DD_PLDG_MSTR.PAGMT_ID,' ') AS PAGMT_ID,LPAD(SUM(DD_PLDG_MSTR.N_DIS_ID), 2, '0') AS N_DIS_ID, ";
                lcSql += $" RPAD(DD_PLDG_MSTR.CMBPCH2_CODE,15, ' ') AS CMBPCH2_CODE, ";
                lcSql += $" RPAD(DD_PLDG_MSTR.TACCT_CD,10, ' ') AS TACCT_CD, ";
                lcSql += $" LPAD(DD_PLDG_MSTR.TACCT_QTY,15,'0') AS TACCT_QTY,DD_PLDG_MSTR.KRA_ID AS KRA_ID,RPAD(NVL(DD_PLDG_MSTR.PPLPCH2_CODE,' '),15,' ') AS PPLPCH2_CODE ";

                // Power-of-attorney ids are space-padded to 8 characters, so a null id becomes
                // eight spaces rather than an empty field in the fixed-width records.
                lcSql += $",RPAD(NVL(DD_PLDG_MSTR.pldgacct.c_poaid,' '),8,' ') AS PLPOAID ";
                lcSql += $",RPAD(NVL(DD_PLDG_MSTR.pleacct.c_poaid,' '),8,' ') AS PLEPOAID ";
                lcSql += $",RPAD(NVL(DD_PLDG_MSTR.plepoa.c_ddpiid1,' '),8,' ') AS PLEDDPIPOAID1 ";
                lcSql += $",RPAD(NVL(DD_PLDG_MSTR.plepoa.c_ddpiid2,' '),8,' ') AS PLEDDPIPOAID2 ";

                lcSql += $",to_char(sysdate, 'DD/MM/YYYY') AS C_SYSDATE,DD_PLDG_MSTR.C_PLDGID,DD_PLDG_MSTR.ISIN_CD,DD_PLDG_MSTR.TYP_SCTN,DD_PLDG_MSTR.C_PLDGTYP,DD_PLDG_MSTR.A_LCKUNLCK,DD_PLDG_MSTR.C_AUTOMAN,DD_PLDG_MSTR.C_CMPFLG,DD_PLDG_MSTR.C_TRNTYPE,DD_PLDG_MSTR.MKT_CD,DD_PLDG_MSTR.MKT_CD_RMKS,DD_PLDG_MSTR.SCHM_ID,DD_PLDG_MSTR.SCHM_PERC,DD_PLDG_MSTR.NAV_AMT,DD_PLDG_MSTR.PAGMT_ID,DD_PLDG_MSTR.N_DIS_ID ";
                lcSql += $" ,RPAD(NVL(DD_PLDG_MSTR.CLPCH2_CODE,' '),15,' ') AS CLPCH2_CODE ";
                // The analytic COUNT is evaluated after GROUP BY, so RUNNINGCOUNT is the number of
                // grouped rows sharing this EXECUTIONID in the whole result, not a running
                // position; it feeds the record count in each file header.
                lcSql += " ,DD_PLDG_MSTR.EXECUTIONID,DD_PLDG_MSTR.SERIALNO,COUNT(*) OVER (PARTITION BY DD_PLDG_MSTR.EXECUTIONID) AS RUNNINGCOUNT,DD_PLDG_MSTR.EXECUTIONDATE,DD_PLDG_MSTR.C_OFFICECODE,DD_PLDG_MSTR.N_TRNNO,NVL(DD_PLDG_MSTR.N_PSN_NUM,0) AS N_PSN_NUM ";
                lcSql += " ,RPAD(NVL(DD_PLDG_MSTR.plepoa.c_ddpiid3,' '),8,' ') AS PLEDDPIPOAID3,RPAD(NVL(DD_PLDG_MSTR.plepoa.c_ddpiid4,' '),8,' ') AS PLEDDPIPOAID4,RPAD(NVL(DD_PLDG_MSTR.plepoa.c_ddpiid5,' '),8,' ') AS PLEDDPIPOAID5,RPAD(NVL(DD_PLDG_MSTR.plepoa.c_ddpiid6,' '),8,' ') AS PLEDDPIPOAID6,RPAD(NVL(DD_PLDG_MSTR.plepoa.c_ddpiid7,' '),8,' ') AS PLEDDPIPOAID7 ";
                lcSql += " ,DD_PLDG_MSTR.C_CNTR_NO,DD_PLDG_MSTR.C_IN_CONT_NO,DD_PLDG_MSTR.C_DDPIPANNO,DD_PLDG_MSTR.CERTIFICATE_NO,DD_PLDG_MSTR.C_INTR_CODE,DD_PLDG_MSTR.CERTI_FLAG,DD_PLDG_MSTR.C_MAKING_DEPOSITORY,DD_PLDG_MSTR.DEMAT_PLEDGE,DD_PLDG_MSTR.EXE_MODE,DD_PLDG_MSTR.C_POOL_ACCTNO,DD_PLDG_MSTR.AGREEMENTNUMBER ";

                lcSql += " FROM DDATA.dd_pldg_mstr_vw dd_pldg_mstr ";
                // tnTransnet is concatenated as an integer, and the pledgor id is bound as one
                // value, so the IN list matches exactly one id.
                lcSql += "WHERE dd_pldg_mstr.n_trnsnet IN (" + tnTransnet + ")";
                lcSql = lcSql + " AND dd_pldg_mstr.c_pldgid IN (:pPledgordpid)";

                // The transaction-number range is applied only when tnEntireseries is not 1;
                // BETWEEN is inclusive, so bounds 100 and 250 export both 100 and 250.
                if (tnEntireseries != 1)
                {
                    lcSql = lcSql + " AND dd_pldg_mstr.n_trnno BETWEEN " + tnStartserialno + @" AND " + tnEndserialno + "";
                }

                // The GROUP BY must repeat each non-aggregated SELECT expression exactly as
                // written, or Oracle rejects the query; any column added to the SELECT list has to
                // be added here too.
                lcSql = lcSql + " GROUP BY CASE WHEN dd_pldg_mstr.n_psn_num NOT IN (0) AND dd_pldg_mstr.n_psn_num IS NOT NULL THEN lpad('B', 16,'0') ELSE lpad(nvl(dd_pldg_mstr.pldgacct.c_acctno, 0), 16,'0') END, CASE WHEN dd_pldg_mstr.n_psn_num NOT IN (0) AND dd_pldg_mstr.n_psn_num IS NOT NULL THEN lpad(dd_pldg_mstr.n_psn_num, 16, '0') ELSE '0000000000000000' END, lpad(nvl(dd_pldg_mstr.pleacct.c_pleacctno, 0), 16,'0'),";
                lcSql = lcSql + "dd_pldg_mstr.c_pldgid, dd_pldg_mstr.n_trnsnet, rpad(dd_pldg_mstr.is_in_id, 11,' '), dd_pldg_mstr.c_trntype, dd_pldg_mstr.n_trnno, RPAD(DD_PLDG_MSTR.ISIN_CD,16, ' '), LPAD(DD_PLDG_MSTR.N_QTY, 20, '0'),TO_CHAR (DD_PLDG_MSTR.D_TRNPLDGDT,'DDMMYY'),";
                lcSql += $"RPAD(NVL(C_NOTAG_RMKS, ' '), 3, ' '), RPAD(NVL(C_CXTYPSH2_NCX, ' '), 15, ' '), dd_pldg_mstr.pldgacct.c_poaid, dd_pldg_mstr.pleacct.c_poaid, dd_pldg_mstr.plepoa.c_ddpiid1, dd_pldg_mstr.plepoa.c_ddpiid2,";
                lcSql += $"NVL(DD_PLDG_MSTR.C_PLDGTYP,' '),DD_PLDG_MSTR.MKT_CD_RMKS,NVL(DD_PLDG_MSTR.MKT_CD,' '),DD_PLDG_MSTR.SCHM_ID,NVL(DD_PLDG_MSTR.PAGMT_ID,' '),RPAD(DD_PLDG_MSTR.CMBPCH2_CODE,15, ' '), RPAD(DD_PLDG_MSTR.TACCT_CD,10, ' '), LPAD(DD_PLDG_MSTR.TACCT_QTY,15,'0'),DD_PLDG_MSTR.KRA_ID,NVL(DD_PLDG_MSTR.PPLPCH2_CODE,' '),DD_PLDG_MSTR.C_PLDGID,DD_PLDG_MSTR.ISIN_CD,DD_PLDG_MSTR.TYP_SCTN,DD_PLDG_MSTR.A_LCKUNLCK,DD_PLDG_MSTR.C_AUTOMAN,DD_PLDG_MSTR.C_CMPFLG,DD_PLDG_MSTR.C_TRNTYPE,BCLASS,RPAD(NVL(DD_PLDG_MSTR.CLPCH2_CODE,' '),15,' ')";
                lcSql += ",DD_PLDG_MSTR.N_QTY,DD_PLDG_MSTR.C_PLDGTYP,DD_PLDG_MSTR.MKT_CD,DD_PLDG_MSTR.SCHM_PERC,DD_PLDG_MSTR.NAV_AMT,DD_PLDG_MSTR.PAGMT_ID,DD_PLDG_MSTR.N_DIS_ID";
                lcSql += ",DD_PLDG_MSTR.EXECUTIONID,DD_PLDG_MSTR.SERIALNO,DD_PLDG_MSTR.EXECUTIONDATE,DD_PLDG_MSTR.C_OFFICECODE,DD_PLDG_MSTR.N_PSN_NUM,DD_PLDG_MSTR.plepoa.c_ddpiid3,DD_PLDG_MSTR.plepoa.c_ddpiid4,DD_PLDG_MSTR.plepoa.c_ddpiid5,DD_PLDG_MSTR.plepoa.c_ddpiid6,DD_PLDG_MSTR.plepoa.c_ddpiid7";
                lcSql += ",DD_PLDG_MSTR.C_CNTR_NO,DD_PLDG_MSTR.C_IN_CONT_NO,DD_PLDG_MSTR.C_DDPIPANNO,DD_PLDG_MSTR.CERTIFICATE_NO,DD_PLDG_MSTR.C_INTR_CODE,DD_PLDG_MSTR.CERTI_FLAG,DD_PLDG_MSTR.C_MAKING_DEPOSITORY,DD_PLDG_MSTR.DEMAT_PLEDGE,DD_PLDG_MSTR.EXE_MODE,DD_PLDG_MSTR.C_POOL_ACCTNO,DD_PLDG_MSTR.AGREEMENTNUMBER";
                // Rows are sorted by pledgor id and transaction number, not by EXECUTIONID, so the
                // file split below happens wherever two consecutive rows carry different execution
                // ids.
                lcSql = lcSql + " ORDER BY dd_pldg_mstr.c_pldgid, dd_pldg_mstr.n_trnno";

                loLdcommon.moDataadapter = new OracleDataAdapter(lcSql, loLdcommon.gcConn);
                // The single placeholder :pPledgordpid receives tcPledgordpid; with only one
                // parameter, the command's default positional binding cannot mismatch.
                loLdcommon.moDataadapter.SelectCommand.Parameters.Add("pPledgordpid", OracleDbType.Varchar2).Value = tcPledgordpid;
                loLdcommon.moDataadapter.Fill(loDtpledge);

                // With no rows, no file is written and no status is changed; the caller gets null
                // and the NO DATA FOUND message.
                if (loDtpledge.Rows.Count == 0)
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                        loLdcommon.gcConn.Close();
                    loLdcommon.gcErrormessage = @"NO DATA FOUND.";
                    loDtexport?.Dispose();
                    loDtpledge?.Dispose();
                    return null;
                }

                // The two lists stay parallel, since each row adds one entry to both, so index k
                // in each refers to the same row; they become the array-bound values of the status
                // update.
                var lnExecutionids = new List<long> { };
                var lnSerialnos = new List<long> { };

                var lcPledgorid = string.Empty;
                var lcPleacctno = string.Empty;

                var lnDekfilerecord = 0;

                //Code to count total deks in a batch.
                for (int i = 0; i <= loDtpledge.Rows.Count - 1; i++)
                {
                    // Gathers the keys of every row before any file is written, so the status
                    // update later covers exactly the rows in the output.
                    lnExecutionids.Add(Convert.ToInt64(loDtpledge.Rows[i]["EXECUTIONID"]));
                    lnSerialnos.Add(Convert.ToInt64(loDtpledge.Rows[i]["SERIALNO"]));

                    lnDekfilerecord++;

                    //Pledgee dp id      
                    if (Convert.ToInt16(loDtpledge.Rows[i]["TYP_SCTN"]) == 0)
                    {
                        // TYP_SCTN 0 takes the pledgor account and anything else takes PSNACNO;
                        // both variables are overwritten on each row, so after the loop they hold
                        // the last row's values, which name every file and fill every header.
                        lcPledgorid = Convert.ToString(loDtpledge.Rows[i]["C_ACCTNO"]);
                        lcPleacctno = Convert.ToString(loDtpledge.Rows[i]["PLEACCTNO"]);
                    }
                    else
                    {
                        lcPledgorid = Convert.ToString(loDtpledge.Rows[i]["PSNACNO"]);
                        lcPleacctno = Convert.ToString(loDtpledge.Rows[i]["PLEACCTNO"]);
                    }
                }

                DataRow myDataRow = null;

                if (lnDekfilerecord != 0)
                {
                    //Get the initial sequence number for this batch.
                    var loDtfilecount = new DataTable();
                    // The series value is only read here, never incremented; if the LDFILE row is
                    // missing, the scalar subquery returns null and the Convert.ToInt32 below
                    // throws into the outer catch.
                    lcSql = "SELECT (SELECT N_CURR_NO FROM APPLICATION.LDSERIES WHERE C_SERIESCODE='LDFILE') AS N_CURR_NO FROM DUAL";
                    loLdcommon.moDataadapter = new OracleDataAdapter(lcSql, loLdcommon.gcConn);
                    loLdcommon.moDataadapter.Fill(loDtfilecount);

                    // From here lnDekfilerecord means the rows still to be written for the current
                    // execution id, starting with the first row's RUNNINGCOUNT.
                    lnDekfilerecord = Convert.ToInt32(loDtpledge.Rows[0]["RUNNINGCOUNT"]);
                    var lnBatchcount = lnDekfilerecord;

                    // The header count is capped at 9000 to match the per-file record limit; 12000
                    // rows give a first header count of 9000, and 250 rows give 250.
                    if (lnDekfilerecord > 9000)
                    {
                        lnBatchcount = 9000;
                    }

                    var lnFileno = Convert.ToInt32(loDtfilecount.Rows[0]["N_CURR_NO"]);

                    // The file number is padded to five digits, for example 37 becomes 00037;
                    // numbers longer than five digits are kept in full.
                    var lcFileno = lnFileno.ToString().Trim().PadLeft(5, '0');
                    var lcFilename = string.Empty;

                    // tnDirectexport 0 gives EXPORT_PLD names; otherwise tnCommonfileformat 0
                    // gives EXPORT_REM or EXPORT_ENCREM, and any other value adds a second date,
                    // part of the pledgor id and a .gpg suffix.
                    if (tnDirectexport == 0)
                    {
                        lcFilename = lcFilepath + "\\EXPORT_PLD" + lcPledgorid.Trim() + "." + DateTime.Now.ToString("yyyyMMdd") + "." + lcFileno;
                    }
                    else
                    {
                        if (tnCommonfileformat == 0) //AGENCY
                        {
                            if (tnEncryptedfile == 0) //  if normal file
                            {
                                lcFilename = lcFilepath + "\\EXPORT_REM" + lcPledgorid.Trim() + lcPleacctno.Trim() + "." + DateTime.Now.ToString("yyyyMMdd") + "." + lcFileno;
                            }
                            else
                            {
                                // Substring(3, 5) needs at least 8 characters in the trimmed
                                // pledgor id; the 16-character padded account values from the
                                // query meet this.
                                lcFilename = lcFilepath + "\\EXPORT_ENCREM" + lcPledgorid.Trim().Substring(3, 5) + "." + DateTime.Now.ToString("yyyyMMdd") + "." + lcFileno;
                            }
                        }
                        else //RDRAGENT
                        {
                            if (tnEncryptedfile == 0) //  if normal file
                            {
                                // This name carries the date twice and ends in .gpg whether or not
                                // tnEncryptedfile is set, so only the prefix differs between the
                                // two formats.
                                lcFilename = lcFilepath + "\\EXPORT_REM" + lcPledgorid.Trim() + lcPleacctno.Trim() + "." + DateTime.Now.ToString("yyyyMMdd") + "." + lcPledgorid.Trim().Substring(2, 6) + "." + DateTime.Now.ToString("yyyyMMdd") + "." + lcFileno + ".gpg";
                            }
                            else
                            {
                                lcFilename = lcFilepath + "\\EXPORT_ENCREM" + lcPledgorid.Trim().Substring(3, 5) + "." + DateTime.Now.ToString("yyyyMMdd") + "." + lcPledgorid.Trim().Substring(2, 6) + "." + DateTime.Now.ToString("yyyyMMdd") + "." + lcFileno + ".gpg";
                            }
                        }
                    }

                    try
                    {
                        // An existing file with the same name is removed first; if deletion fails,
                        // only a warning is recorded, and the StreamWriter below either overwrites
                        // the file or throws into the outer catch.
                        if (File.Exists(lcFilename))
                        {
                            File.Delete(lcFilename);
                        }
                    }
                    catch (Exception)
                    {
                        loLdcommon.gcWarningmessage = @"File is open by another user. Please try again after sometime. Unable to Commit : " + lcFilename + ".";
                    }

                    // The path constructor creates or truncates the file; each new writer replaces
                    // the previous one, which must be closed first.
                    tfwrite = new StreamWriter(lcFilename);
                    // Every file opened is recorded here, so the returned table lists all outputs
                    // in the order they were created.
                    myDataRow = loDtfiles.NewRow();
                    myDataRow["I_FILENAME"] = lcFilename;
                    loDtfiles.Rows.Add(myDataRow);

                    // Six-digit record count for the header, for example 250 becomes 000250.
                    var lcSer = lnBatchcount.ToString().Trim().PadLeft(6, '0');
                    if (tnCommonfileformat == 0) //AGENCY
                    {
                        if (tnDirectexport == 0)
                        {
                            // Header layout: characters 2 to 7 of the pledgor id, the literal 01,
                            // the six-digit count, the five-digit file number and today's
                            // yyyyMMdd; pledgor 1201234500000001 with 250 rows and file 37 starts
                            // with 01234501000250 followed by 00037.
                            tfwrite.WriteLine(lcPledgorid.Substring(2, 6) + "01" + lcSer + lcFileno + DateTime.Now.ToString("yyyyMMdd"));
                        }
                        else
                        {
                            tfwrite.Write(lcPledgorid.Substring(2, 6) + "01" + lcSer + lcFileno + DateTime.Now.ToString("yyyyMMdd") + Environment.NewLine);
                        }
                    }
                    else //RDRAGENT
                    {
                        // The other layout has a fixed 00 header with no count or file number,
                        // followed by an extra line break.
                        tfwrite.WriteLine("00" + Environment.NewLine);
                    }

                    // The total row count of the whole query is passed unchanged to the statistics
                    // of every file, not a per-file count.
                    var lnRecordcount = loDtpledge.Rows.Count;
                    var execcount = 0;
                    // -1 marks that no row has been written yet, so the first row never triggers a
                    // file split.
                    long lnPrevexecid = -1;
                    var lnCounter = 0;

                    // Sequence number of the comma-separated records; it is never reset, so
                    // numbering continues across files.
                    var lnDekcount = 1;
                    for (int i = 0; i <= loDtpledge.Rows.Count - 1; i++)
                    {
                        // && binds tighter than ||, so a split happens when the execution id
                        // changes after the first row, or when the current file already holds 9000
                        // records.
                        if (lnPrevexecid != -1 && lnPrevexecid != Convert.ToInt64(loDtpledge.Rows[i]["EXECUTIONID"]) || lnCounter == 9000)
                        {
                            if (tfwrite != null)
                            {
                                // The writer is closed before the statistics call so that FileInfo
                                // length and last write time reflect the flushed content.
                                tfwrite.Close();
                            }

                            //Update the Requestlog for file-wise export statistics.
                            loLdcommon.setUserImportFilesstat(tdExecutiondate, "PLD", lcFilename, tcExchangecode, "", 0, lnRecordcount, execcount, new FileInfo(lcFilename).Length, File.GetLastWriteTime(lcFilename), 0, 0);

                            // The series value is read again for the next file's name and header;
                            // the naming below repeats the scheme used for the first file and must
                            // be kept in step with it.
                            var loDtneworacletrans = new DataTable();
                            lcSql = "SELECT (SELECT N_CURR_NO FROM APPLICATION.LDSERIES WHERE C_SERIESCODE='LDFILE') AS N_CURR_NO FROM DUAL";
                            loLdcommon.moDataadapter = new OracleDataAdapter(lcSql, loLdcommon.gcConn);
                            loLdcommon.moDataadapter.Fill(loDtneworacletrans);

                            lnFileno = Convert.ToInt32(loDtneworacletrans.Rows[0][0]);
                            lcFileno = lnFileno.ToString().Trim().PadLeft(5, '0');
                            if (tnDirectexport == 0)
                            {
                                lcFilename = lcFilepath + "\\EXPORT_PLD" + lcPledgorid.Trim() + "." + DateTime.Now.ToString("yyyyMMdd") + "." + lcFileno;
                            }
                            else
                            {
                                if (tnCommonfileformat == 0) //AGENCY
                                {
                                    if (tnEncryptedfile == 0) //  if normal file
                                    {
                                        lcFilename = lcFilepath + "\\EXPORT_REM" + lcPledgorid.Trim() + lcPleacctno.Trim() + "." + DateTime.Now.ToString("yyyyMMdd") + "." + lcFileno;
                                    }
                                    else
                                    {
                                        lcFilename = lcFilepath + "\\EXPORT_ENCREM" + lcPledgorid.Trim().Substring(3, 5) + "." + DateTime.Now.ToString("yyyyMMdd") + "." + lcFileno;
                                    }
                                }
                                else //RDRAGENT
                                {
                                    if (tnEncryptedfile == 0) //  if normal file
                                    {
                                        lcFilename = lcFilepath + "\\EXPORT_REM" + lcPledgorid.Trim() + lcPleacctno.Trim() + "." + DateTime.Now.ToString("yyyyMMdd") + "." + lcPledgorid.Trim().Substring(2, 6) + "." + DateTime.Now.ToString("yyyyMMdd") + "." + lcFileno + ".gpg";
                                    }
                                    else
                                    {
                                        lcFilename = lcFilepath + "\\EXPORT_ENCREM" + lcPledgorid.Trim().Substring(3, 5) + "." + DateTime.Now.ToString("yyyyMMdd") + "." + lcPledgorid.Trim().Substring(2, 6) + "." + DateTime.Now.ToString("yyyyMMdd") + "." + lcFileno + ".gpg";
                                    }
                                }
                            }

                            try
                            {
                                if (File.Exists(lcFilename))
                                {
                                    File.Delete(lcFilename);
                                }
                            }
                            catch (Exception)
                            {
                                loLdcommon.gcWarningmessage = @"File is open by another user. Please try again after sometime. Unable to Commit : " + lcFilename + ".";
                            }

                            tfwrite = new StreamWriter(lcFilename);
                            myDataRow = loDtfiles.NewRow();
                            myDataRow["I_FILENAME"] = lcFilename;
                            loDtfiles.Rows.Add(myDataRow);

                            // Rows written into the closed file are subtracted from the remainder;
                            // an execution with 20000 rows gets header counts 9000, 9000 and then
                            // 2000 across its three files.
                            lnDekfilerecord = lnDekfilerecord - lnCounter;
                            lnCounter = 0;

                            // On a change of execution id, the remainder restarts from that
                            // execution's RUNNINGCOUNT, again capped at 9000; otherwise this is a
                            // split at the 9000 limit within the same execution.
                            if (lnPrevexecid != Convert.ToInt64(loDtpledge.Rows[i]["EXECUTIONID"]))
                            {
                                lnDekfilerecord = Convert.ToInt32(loDtpledge.Rows[i]["RUNNINGCOUNT"]);
                                if (Convert.ToInt32(loDtpledge.Rows[i]["RUNNINGCOUNT"]) > 9000)
                                {
                                    lcSer = 9000.ToString().Trim().PadLeft(6, '0');
                                }
                                else
                                {
                                    lcSer = Convert.ToInt32(loDtpledge.Rows[i]["RUNNINGCOUNT"]).ToString().Trim().PadLeft(6, '0');
                                }
                            }
                            else if (lnDekfilerecord > 9000)
                            {
                                lcSer = 9000.ToString().Trim().PadLeft(6, '0');
                            }
                            else
                            {
                                lcSer = lnDekfilerecord.ToString().Trim().PadLeft(6, '0');
                            }

                            if (tnCommonfileformat == 0) //AGENCY
                            {
                                if (tnDirectexport == 0)
                                {
                                    tfwrite.WriteLine(lcPledgorid.Substring(2, 6) + "01" + lcSer + lcFileno + DateTime.Now.ToString("yyyyMMdd"));
                                }
                                else
                                {
                                    tfwrite.Write(lcPledgorid.Substring(2, 6) + "01" + lcSer + lcFileno + DateTime.Now.ToString("yyyyMMdd") + Environment.NewLine);
                                }
                            }
                            else //RDRAGENT
                            {
                                tfwrite.WriteLine("00" + Environment.NewLine);
                            }
                        }

                        // Saved after any split so the next row is compared against this one's
                        // execution id.
                        lnPrevexecid = Convert.ToInt64(loDtpledge.Rows[i]["EXECUTIONID"]);
                        var sBrcode = Convert.ToString(loDtpledge.Rows[i]["C_OFFICECODE"]).PadRight(8, ' ');
                        // Quantity formatted with two decimals for the comma-separated layout, for
                        // example 150 becomes 150.00.
                        var dQty = string.Format("{0:0.00}", Convert.ToDouble(loDtpledge.Rows[i]["N_QTY"])).Trim();
                        var sIsinid = loDtpledge.Rows[i]["ISIN_CD"].ToString().Trim().PadRight(16, ' ');

                        // Execution id and serial number are space-padded to 10 characters; for
                        // the comma-separated layout only the execution id is written.
                        var lcExecutionid = loDtpledge.Rows[i]["EXECUTIONID"].ToString().Trim().PadRight(10, ' ');
                        var lcSerialno = loDtpledge.Rows[i]["SERIALNO"].ToString().Trim().PadRight(10, ' ');
                        // A null EXECUTIONDATE makes this conversion throw, which aborts the
                        // export in the outer catch after earlier files have already been written.
                        var ldExecutiondate = Convert.ToDateTime(loDtpledge.Rows[i]["EXECUTIONDATE"]);

                        // Layout 0 writes REM records by plain concatenation with no separators;
                        // widths come from the padding in the query, while trimmed fields such as
                        // C_ACCTNO and ISIN_CD vary in length.
                        if (tnCommonfileformat == 0) //AGENCY
                        {
                            if (tnDirectexport == 0)
                            {
                                // Contract numbers are added only when N_TRNNO is 0, C_CNTR_NO
                                // when N_PSN_NUM is also 0, otherwise C_IN_CONT_NO; this variant
                                // also carries the certificate, making depository, demat pledge
                                // and pledge type fields.
                                tfwrite.WriteLine(@"REM" +
                                      Convert.ToString(loDtpledge.Rows[i]["PSNACNO"]) +
                                      Convert.ToString(loDtpledge.Rows[i]["C_ACCTNO"]).Trim() +
                                      Convert.ToString(loDtpledge.Rows[i]["PLPOAID"]).Trim() +
                                      Convert.ToString(loDtpledge.Rows[i]["PLEPOAID"]).Trim() +
                                      Convert.ToString(loDtpledge.Rows[i]["PLEACCTNO"]) +
                                      Convert.ToString(loDtpledge.Rows[i]["PLEDDPIPOAID1"]) +
                                      Convert.ToString(loDtpledge.Rows[i]["PLEDDPIPOAID2"]) +
                                      Convert.ToString(loDtpledge.Rows[i]["PLEDDPIPOAID3"]) +
                                      Convert.ToString(loDtpledge.Rows[i]["PLEDDPIPOAID4"]) +
                                      Convert.ToString(loDtpledge.Rows[i]["PLEDDPIPOAID5"]) +
                                      Convert.ToString(loDtpledge.Rows[i]["PLEDDPIPOAID6"]) +
                                      Convert.ToString(loDtpledge.Rows[i]["PLEDDPIPOAID7"]) +
                                      Convert.ToString(loDtpledge.Rows[i]["C_TRNTYPE"]).Trim() +
                                      Convert.ToString(loDtpledge.Rows[i]["referenceno"]).Trim() +
                                      (Convert.ToInt64(loDtpledge.Rows[i]["N_TRNNO"]) == 0 ? ((Convert.ToInt64(loDtpledge.Rows[i]["N_PSN_NUM"]) == 0) ? Convert.ToString(loDtpledge.Rows[i]["C_CNTR_NO"]) : Convert.ToString(loDtpledge.Rows[i]["C_IN_CONT_NO"])) : "") +
                                      Convert.ToString(loDtpledge.Rows[i]["PAGMT_ID"]) +
                                      Convert.ToString(loDtexport.Rows[0]["COMPANY_ID"]).Trim() +
                                      Convert.ToString(loDtpledge.Rows[i]["C_DDPIPANNO"]).Trim() +
                                      Convert.ToString(loDtpledge.Rows[i]["NAV_AMT"]) +
                                      Convert.ToString(loDtpledge.Rows[i]["PPLPCH2_CODE"]) +
                                      Convert.ToString(loDtpledge.Rows[i]["ISIN_CD"]).Trim() +
                                      Convert.ToString(loDtpledge.Rows[i]["N_QTY"]) +
                                      Convert.ToString(loDtpledge.Rows[i]["BCLASS"]).Trim() +
                                      Convert.ToString(loDtpledge.Rows[i]["certificate_no"]) +
                                      Convert.ToString(loDtpledge.Rows[i]["C_INTR_CODE"]) +
                                      Convert.ToString(loDtpledge.Rows[i]["certi_flag"]) +
                                      Convert.ToString(loDtpledge.Rows[i]["C_MAKING_DEPOSITORY"]) +
                                      Convert.ToString(loDtpledge.Rows[i]["demat_pledge"]) +
                                      Convert.ToString(loDtpledge.Rows[i]["C_PLDGTYP"]) +
                                      Convert.ToString(loDtpledge.Rows[i]["exe_mode"]) +
                                      Convert.ToString(loDtpledge.Rows[i]["C_POOL_ACCTNO"]) +
                                      DateTime.Now.ToString("dd/MM/yyyy") + Environment.NewLine);
                            }
                            else if (Convert.ToInt16(loDtpledge.Rows[i]["N_TRNSNET"]) == 0)
                            {
                                // For N_TRNSNET 0 the record puts C_INTR_CODE right after the
                                // contract number and leaves out the certificate, making
                                // depository, demat pledge and pledge type fields.
                                tfwrite.Write(@"REM" +
                                 Convert.ToString(loDtpledge.Rows[i]["PSNACNO"]) +
                                 Convert.ToString(loDtpledge.Rows[i]["C_ACCTNO"]).Trim() +
                                 Convert.ToString(loDtpledge.Rows[i]["PLPOAID"]).Trim() +
                                 Convert.ToString(loDtpledge.Rows[i]["PLEPOAID"]).Trim() +
                                 Convert.ToString(loDtpledge.Rows[i]["PLEACCTNO"]) +
                                 Convert.ToString(loDtpledge.Rows[i]["PLEDDPIPOAID1"]) +
                                 Convert.ToString(loDtpledge.Rows[i]["PLEDDPIPOAID2"]) +
                                 Convert.ToString(loDtpledge.Rows[i]["PLEDDPIPOAID3"]) +
                                 Convert.ToString(loDtpledge.Rows[i]["PLEDDPIPOAID4"]) +
                                 Convert.ToString(loDtpledge.Rows[i]["PLEDDPIPOAID5"]) +
                                 Convert.ToString(loDtpledge.Rows[i]["PLEDDPIPOAID6"]) +
                                 Convert.ToString(loDtpledge.Rows[i]["PLEDDPIPOAID7"]) +
                                 Convert.ToString(loDtpledge.Rows[i]["C_TRNTYPE"]).Trim() +
                                 Convert.ToString(loDtpledge.Rows[i]["referenceno"]).Trim() +
                                 (Convert.ToInt64(loDtpledge.Rows[i]["N_TRNNO"]) == 0 ? ((Convert.ToInt64(loDtpledge.Rows[i]["N_PSN_NUM"]) == 0) ? Convert.ToString(loDtpledge.Rows[i]["C_CNTR_NO"]) : Convert.ToString(loDtpledge.Rows[i]["C_IN_CONT_NO"])) : "") +
                                 Convert.ToString(loDtpledge.Rows[i]["C_INTR_CODE"]) +
                                 Convert.ToString(loDtpledge.Rows[i]["PAGMT_ID"]) +
                                 Convert.ToString(loDtexport.Rows[0]["COMPANY_ID"]).Trim() +
                                 Convert.ToString(loDtpledge.Rows[i]["C_DDPIPANNO"]).Trim() +
                                 Convert.ToString(loDtpledge.Rows[i]["NAV_AMT"]) +
                                 Convert.ToString(loDtpledge.Rows[i]["PPLPCH2_CODE"]) +
                                 Convert.ToString(loDtpledge.Rows[i]["ISIN_CD"]).Trim() +
                                 Convert.ToString(loDtpledge.Rows[i]["N_QTY"]) +
                                 Convert.ToString(loDtpledge.Rows[i]["BCLASS"]).Trim() +
                                 Convert.ToString(loDtpledge.Rows[i]["exe_mode"]) +
                                 Convert.ToString(loDtpledge.Rows[i]["C_POOL_ACCTNO"]) +
                                 DateTime.Now.ToString("dd/MM/yyyy").Trim() + Environment.NewLine);
                            }
                            else
                            {
                                // For any other N_TRNSNET the record leaves out the seven DDPI
                                // ids, C_INTR_CODE and PAGMT_ID, and otherwise keeps the same
                                // order.
                                tfwrite.Write(@"REM" + Convert.ToString(loDtpledge.Rows[i]["PSNACNO"]) + Convert.ToString(loDtpledge.Rows[i]["C_ACCTNO"]).Trim() + Convert.ToString(loDtpledge.Rows[i]["PLPOAID"]).Trim() + Convert.ToString(loDtpledge.Rows[i]["PLEPOAID"]).Trim() + Convert.ToString(loDtpledge.Rows[i]["PLEACCTNO"]) + Convert.ToString(loDtpledge.Rows[i]["C_TRNTYPE"]).Trim() + Convert.ToString(loDtpledge.Rows[i]["referenceno"]).Trim() + (Convert.ToInt64(loDtpledge.Rows[i]["N_TRNNO"]) == 0 ? ((Convert.ToInt64(loDtpledge.Rows[i]["N_PSN_NUM"]) == 0) ? Convert.ToString(loDtpledge.Rows[i]["C_CNTR_NO"]) : Convert.ToString(loDtpledge.Rows[i]["C_IN_CONT_NO"])) : "") + Convert.ToString(loDtexport.Rows[0]["COMPANY_ID"]).Trim() + Convert.ToString(loDtpledge.Rows[i]["C_DDPIPANNO"]).Trim() + Convert.ToString(loDtpledge.Rows[i]["NAV_AMT"]) + Convert.ToString(loDtpledge.Rows[i]["PPLPCH2_CODE"]) + Convert.ToString(loDtpledge.Rows[i]["ISIN_CD"]).Trim() + Convert.ToString(loDtpledge.Rows[i]["N_QTY"]) + Convert.ToString(loDtpledge.Rows[i]["BCLASS"]).Trim() + Convert.ToString(loDtpledge.Rows[i]["exe_mode"]) + Convert.ToString(loDtpledge.Rows[i]["C_POOL_ACCTNO"]) + DateTime.Now.ToString("dd/MM/yyyy").Trim() + Environment.NewLine);
                            }
                        }
                        else
                        {
                            //RDR
                            tfwrite.WriteLine(lcFileno + "," + loLdcommon.gcUserid + "," + lnDekcount.ToString().PadLeft(6, '0') + "," + lcFileno + "," + lcPledgorid.Trim().Substring(3, 5) + "," + lcPledgorid.Trim() + Convert.ToString(loDtpledge.Rows[i]["referenceno"]).Trim() + Convert.ToString(loDtpledge.Rows[i]["C_ACCTNO"]).Substring(3, 5) + "ISIN" + Convert.ToString(loDtpledge.Rows[i]["ISIN_CD"]) + ",TaxID,BatchAmount," + ldExecutiondate.ToString("yyyy-MM-dd") + "," + tdExecutiondate.ToString("yyyy-MM-dd") + "," + sBrcode + ",PROCESSED," + Convert.ToString(loDtpledge.Rows[i]["PPLPCH2_CODE"]).Trim() + "," + dQty + "," + (Convert.ToInt64(loDtpledge.Rows[i]["N_TRNNO"]) == 0 ? "Demat" : "Pledge") + "," + Convert.ToString(loDtpledge.Rows[i]["PAGMT_ID"]) + "," + ((tnUseAgreementnumber == 1) ? Convert.ToString(loDtpledge.Rows[i]["AGREEMENTNUMBER"]).Trim() : "") + "," + lcExecutionid + "," + sIsinid + "," + ((tnUseAgreementnumber == 1) ? (Convert.ToInt64(loDtpledge.Rows[i]["N_TRNNO"]) == 0 ? "" : "," + Convert.ToString(loDtpledge.Rows[i]["N_TRNNO"]) + ",1") : "") + ",COMMSTATUS");
                            // The comma-separated record above writes Demat when N_TRNNO is 0 and
                            // Pledge otherwise, adds the agreement number only when
                            // tnUseAgreementnumber is 1, and in that case appends the transaction
                            // number and 1 for non-zero N_TRNNO.
                            lnDekcount = lnDekcount + 1;
                        }

                        // execcount counts rows since the loop began and feeds each file's
                        // statistics, while lnCounter counts rows in the current file and drives
                        // the 9000 split.
                        execcount = execcount + 1;
                        lnCounter = lnCounter + 1;
                    }

                    // The last file is still open here; it is closed and its statistics are
                    // logged, just as each earlier file was at its split.
                    if (tfwrite != null)
                    {
                        tfwrite.Close();
                        loLdcommon.setUserImportFilesstat(tdExecutiondate, "PLD", lcFilename, tcExchangecode, "", 0, lnRecordcount, execcount, new FileInfo(lcFilename).Length, File.GetLastWriteTime(lcFilename), 0, 0);
                    }

                    loLdcommon.gcErrormessage = @"OK";
                }

                // The status update runs only when rows were collected, which is always the case
                // here because an empty result returned earlier.
                if (lnExecutionids.Count > 0)
                {
                    // Only the status updates run inside this transaction; the files are already
                    // on disk, so a rollback leaves them in place.
                    loOracletrans = loLdcommon.gcConn.BeginTransaction();
                    loOraclecmd.Transaction = loOracletrans;

                    // The command binds by position by default, so these parameters must be added
                    // in the same order as the placeholders appear in the SQL.
                    var loExecutionid = new OracleParameter("lcExecutionid", OracleDbType.NChar);
                    var loSerialno = new OracleParameter("lcSerialno", OracleDbType.NChar);
                    var loExecutiondate = new OracleParameter("ldExecutiondate", OracleDbType.Date);

                    // Only activities that are still unprocessed on the execution date for this
                    // firm match (N_STATUS 0, N_LOCAL_PROCESS 2, N_LOCAL_MCH 0); they are set to
                    // N_STATUS 1, N_LOCAL_PROCESS 10 and N_LOCAL_MCH 1, so a matched row no longer
                    // meets the filter afterwards.
                    lcSql = "UPDATE " + loLdcommon.gcUseractivities + $" SET N_STATUS=1,N_LOCAL_PROCESS=10,N_LOCAL_USER='{loLdcommon.gcUserid}',N_LOCAL_MCH=1,N_LOCAL_PROCNUM=0,N_LOCAL_PROCAMT=1,N_LOCAL_ERRORS=0,N_LOCAL_WARNS=0,N_PROCESS=1 WHERE N_STATUS=0 AND D_SYSDATE=:ldExecutiondate AND N_LOCAL_PROCESS=2 AND N_LOCAL_MCH=0 AND C_USERID = '{loLdcommon.gcFirmnumber}' AND EXECUTIONID=:lcExecutionid AND SERIALNO=:lcSerialno";
                    loOraclecmd.CommandText = lcSql;
                    // With ArrayBindCount set, the statement runs once per element, and each
                    // parameter value must be an array of exactly that length; the date is
                    // repeated to fill its array.
                    loOraclecmd.ArrayBindCount = lnExecutionids.Count;
                    loOraclecmd.Parameters.Clear();
                    loOraclecmd.Parameters.Add(loExecutiondate).Value = Enumerable.Repeat(tdExecutiondate.Date, lnExecutionids.Count).ToArray();
                    loOraclecmd.Parameters.Add(loExecutionid).Value = lnExecutionids.ToArray();
                    loOraclecmd.Parameters.Add(loSerialno).Value = lnSerialnos.ToArray();

                    loOraclecmd.ExecuteNonQuery();

                    lcSql = "UPDATE " + loLdcommon.gcUseractivities + $" SET N_STATUS=1,N_LOCAL_PROCESS=10,N_LOCAL_USER='{loLdcommon.gcUserid}',N_LOCAL_MCH=1,N_LOCAL_PROCNUM=0,N_LOCAL_PROCAMT=1,N_LOCAL_ERRORS=0,N_LOCAL_WARNS=0,N_PROCESS=1 WHERE N_STATUS=0 AND D_SYSDATE=:ldExecutiondate AND N_LOCAL_PROCESS=2 AND N_LOCAL_MCH=0 AND C_USERID = '{loLdcommon.gcFirmnumber}' AND EXECUTIONID=:lcExecutionid AND SERIALNO=:lcSerialno";
                    loOraclecmd.CommandText = lcSql;
                    loOraclecmd.ArrayBindCount = lnExecutionids.Count;
                    loOraclecmd.Parameters.Clear();
                    loOraclecmd.Parameters.Add(loExecutiondate).Value = Enumerable.Repeat(tdExecutiondate.Date, lnExecutionids.Count).ToArray();
                    loOraclecmd.Parameters.Add(loExecutionid).Value = lnExecutionids.ToArray();
                    loOraclecmd.Parameters.Add(loSerialno).Value = lnSerialnos.ToArray();

                    loOraclecmd.ExecuteNonQuery();

                    loExecutionid?.Dispose();
                    loSerialno?.Dispose();
                    loExecutiondate?.Dispose();

                    loExecutionid = null;
                    loSerialno = null;
                    loExecutiondate = null;
                }

                // Commit happens only after both updates succeed; any failure before this point
                // jumps to the catch block and rolls back.
                loOracletrans?.Commit();

                loLdcommon.gcErrormessage = @"OK";
                // Copy gives the caller rows that outlive the disposal of loDtpledge just below.
                tblOutExportpledge = loDtpledge.Copy();

                loDtpledge?.Dispose();
                loDtpledge = null;
                loDtexport?.Dispose();
                loDtexport = null;
                lcSql = null;
                loOracletrans?.Dispose();
                loOracletrans = null;
                loOraclecmd.Parameters.Clear();
                loOraclecmd?.Dispose();
                loOraclecmd = null;
                myDataRow = null;

                lnExecutionids?.Clear();
                lnSerialnos?.Clear();

                lnExecutionids = null;
                lnSerialnos = null;

                if (loLdcommon.gcConn.State == ConnectionState.Open)
                    loLdcommon.gcConn.Close();

                // The caller receives the cCtclid rows followed by one row per exported file name.
                return loDtfiles;
            }
            catch (Exception loError)
            {
                var lnLineno = 0;
                if (Regex.IsMatch(loError.StackTrace, @"\.cs"))
                {
                    if (Regex.Match(loError.StackTrace, @"\.cs").Index > 0)
                    {
                        int.TryParse(Regex.Match(loError.StackTrace, @":line (\d+)").Groups[1].Value, out lnLineno);
                    }
                }
                loLdcommon.gcErrormessage = "CDSL Pledge Dek Export : " + loError.Message + Environment.NewLine + $"Error in Function: {MethodInfo.GetCurrentMethod().Name}" + $" (Line No: {lnLineno})";

                loLdcommon.WriteToErrorLog($"CDSL Pledge Export | {MethodInfo.GetCurrentMethod().Name}", loError.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid, lcSql);

                // Rolls back only the status updates; files written before the failure are left on
                // disk.
                if (loOracletrans != null)
                    loOracletrans.Rollback();

                if (loLdcommon.gcConn.State == ConnectionState.Open)
                    loLdcommon.gcConn.Close();

                // Closing the writer releases the handle on the partly written file so it can be
                // removed or replaced by the next run.
                if (tfwrite != null)
                {
                    tfwrite.Close();
                }

                tfwrite?.Dispose();
                tfwrite = null;

                return null;
            }
            finally
            {
                // Runs on every exit, including early returns: the shared adapter and connection
                // are disposed and gcConn is set to null, so loLdcommon needs a new connection
                // before it can be used again.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn.Dispose();
                loLdcommon.gcConn = null;
            }
        }
    }
}
