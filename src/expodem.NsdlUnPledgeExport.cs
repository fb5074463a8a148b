using System;
using System.Data;
using Oracle.ManagedDataAccess.Client;
using System.Reflection;
using System.IO;
using System.Collections.Generic;

namespace exportdemat
{
    public partial class expodem : BLL.BllDisposable
    {
        public DataTable NsdlUnPledgeExport(Int32 tnEntireseries, long tnStartserialno, long tnEndserialno, Int32 tnTransnet, Ldcommon.ldclasslibrary loLdcommon, String tcFilePath, DateTime tdExecutiondate, Int32 tnDirectexport, String tcExchangecode, String tcExchangeoperation, String tcBackend, LdAddon.ldclasslibrary loLdAddon, String tcPledgordpid, out DataTable tblOutExportpledge, Int32 tnGrosslevelRRQ, Int32 tnUseAgreementnumber, Int32 tnCommonfileformat)
        {
            String LcErrormessage = String.Empty;
            StreamWriter loSw = null;
            OracleCommand loUcmdCn = loLdcommon.gcConn.CreateCommand();
            OracleTransaction loUTran = null;
            tblOutExportpledge = null;

            try
            {
                if (loLdcommon.gcConn.State != System.Data.ConnectionState.Open)
                {
#if DEBUG1
#else
                    loLdcommon.gcErrormessage = "Connection is not open";
                    return null;
#endif
                }

                if (Environment.Is64BitOperatingSystem == true)
                {
                    if (Environment.Is64BitProcess == false)
                    {
#if DEBUG1
#else
                        loLdcommon.gcErrormessage = "This should be run as 64 bit application only";
                        if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                            loLdcommon.gcConn.Close();
                        return null;
#endif
                    }

                }

                string lcExportpath;
                if (tcFilePath.Trim() == "")
                    lcExportpath = System.IO.Path.GetTempPath();
                else
                    lcExportpath = tcFilePath.Trim();

                try
                {
                    Directory.CreateDirectory(lcExportpath);
                }
                catch (Exception loError)
                {
                    loLdcommon.gcErrormessage = "Folder is not present cannot export file: " + lcExportpath + " >>> Contact system administrator";
                    loLdcommon.WriteToErrorLog("expodem.cs", loError.StackTrace, loLdcommon.gcErrormessage, "", "", LcErrormessage);
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                        loLdcommon.gcConn.Close();
                    // Assign the return value.
                    return null;
                }

                String pcSql = "Select pathaccessexamp,settlementid,settlementtype,useespinonsdl,revalidateespinformat from firmparameter";
                pcSql += " Where firmid = '" + tcExchangecode.Replace("'", "''") + "'" + " and finyear = '" + loLdcommon.gcFinancialyear.Replace("'", "''") + "'";

                DataTable pldtblfiles = loLdAddon.getExchangeparameter(1, 1, pcSql, "", tcBackend, "Cannot retrieve details from exchange parameters", tcExchangecode, tcExchangeoperation, loLdcommon);

                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {

                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                        loLdcommon.gcConn.Close();
                    return null;
                }
                DataTable pldtblcount = new DataTable();
                String pcSqlstring = "Select count(*) as count from securitypledgedetail";
                loLdcommon.moDataadapter = new OracleDataAdapter(pcSqlstring, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(pldtblcount);
                pldtblcount.Columns.Add("filepath", typeof(string));
                DataTable pldtblexportpledge;
                pldtblexportpledge = new System.Data.DataTable();
                pcSqlstring = String.Empty;
                pcSqlstring += "Select ";
                pcSqlstring += "";
                pcSqlstring += " exportslip.trandate Trandate,";
                pcSqlstring += " exportslip.settno Settno,";
                pcSqlstring += " exportslip.sertype Sertype,";
                pcSqlstring += " exportslip.scripcd Scripcd,";
                pcSqlstring += " exportslip.fromdpid FromdpId,";
                pcSqlstring += " exportslip.frombenposid Frombenposid,";
                pcSqlstring += " exportslip.partyid Partyid,";
                pcSqlstring += " exportslip.isin Isin,";
                pcSqlstring += " exportslip.qty Qty,";
                pcSqlstring += " exportslip.todpid ToDpId,";
                pcSqlstring += " exportslip.tobenposid Tobenposid,";
                pcSqlstring += " exportslip.expoflag Expoflag,";
                pcSqlstring += " exportslip.remarks Remarks,";
                pcSqlstring += " exportslip.slipno Slipno,";
                pcSqlstring += " exportslip.slipbookcode Slipbookcode,";
                pcSqlstring += " exportslip.slipserial Slipserial,";
                pcSqlstring += " exportslip.id ID,";
                pcSqlstring += " exportslip.downloadafter Downloadafter,";
                pcSqlstring += " exportslip.expirydate Expirydate,";
                pcSqlstring += " exportslip.internalrefdocno Internalrefdocno,";
                pcSqlstring += " exportslip.partybenposid Partybenposid,";
                pcSqlstring += " exportslip.trastype Trastype";
                pcSqlstring += ", exportslip.isinternal IsInternal";
                pcSqlstring += ",'' as strFiller01,'' as strFiller02,'' as strFiller03,'' as strFiller04,'' as strFiller05";
                pcSqlstring += ",'' as strFiller06,'' as strFiller07,'' as strFiller08,'' as strFiller09,'' as strFiller10, 0 as strFiller11 ";

                pcSqlstring += " from exportslip inner join";
                pcSqlstring += " (Select";
                pcSqlstring += " securitypledgedetail.compcode as compcode,";
                pcSqlstring += " securitypledgedetail.pledgeornoc as pledgeornoc,";
                pcSqlstring += " securitypledgedetail.scripcd as scripcd,";
                pcSqlstring += " securitypledgedetail.partyid as partyid,";
                pcSqlstring += " securitypledgedetail.downloadflag as downloadflag,";
                pcSqlstring += " securitypledgedetail.exchangecode as exchangecode,";
                pcSqlstring += " securitypledgedetail.startofday as startofday,";
                pcSqlstring += " securitypledgedetail.serial";
                pcSqlstring += " from securitypledgedetail";
                pcSqlstring += " Where securitypledgedetail.compcode='" + loLdcommon.gcFirmnumber.Replace("'", "''") + "' and";
                pcSqlstring += " securitypledgedetail.pledgeornoc='" + tcExchangeoperation.Replace("'", "''") + "' and";
                pcSqlstring += " securitypledgedetail.startofday='" + tdExecutiondate.ToString("yyyy-MMM-dd HH:mm:ss") + "' and ";
                pcSqlstring += " securitypledgedetail.exchangecode = '" + tcExchangecode.Trim().Replace("'", "''") + "'";

                if (tnEntireseries != 1)
                {
                    pcSqlstring += " and securitypledgedetail.serial between " + tnStartserialno.ToString() + " and " + tnEndserialno.ToString() + "";
                }

                pcSqlstring += " ) securitypledgedetail";
                pcSqlstring += "";
                pcSqlstring += " on exportslip.trastype=securitypledgedetail.exchangecode || '-' ||";
                pcSqlstring += " securitypledgedetail.pledgeornoc ||'-'|| to_char(securitypledgedetail.startofday,'DDMonYYYY') ||'-'|| securitypledgedetail.serial ";
                pcSqlstring += "";
                pcSqlstring += " Where exportslip.compcode='" + loLdcommon.gcFirmnumber.Replace("'", "''") + "' and";
                pcSqlstring += " exportslip.trandate='" + tdExecutiondate.ToString("dd/MMM/yyyy") + "' and ";
                pcSqlstring += " exportslip.trastype='" + tcPledgordpid.Replace("'", "''") + "' ";
                if (tnEntireseries != 1)
                {
                    pcSqlstring += " and exportslip.slipserial between " + tnStartserialno.ToString() + " and " + tnEndserialno.ToString() + " ";
                }

                pcSqlstring += " order by";
                pcSqlstring += " exportslip.Trandate asc";
                loLdcommon.moDataadapter = new OracleDataAdapter(pcSqlstring, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(pldtblexportpledge);

                if (pldtblexportpledge.Rows.Count == 0)
                {
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                        loLdcommon.gcConn.Close();
                    loLdcommon.gcErrormessage = "No records for export after checking Immediate Pledge setting in System-pledged and Pledged securities/ in the slip series given";
                    return null;
                }

                List<Int64> tnScripserialno = new List<Int64>();
                List<Int64> tnQty = new List<Int64>();
                List<Int64> tnSlipserial = new List<Int64>();


                String pcReturnslipno = String.Empty;
                Int32 mnSelect = 0;
                for (int i = 0; i <= pldtblexportpledge.Rows.Count - 1; i++)
                {
                    if (Convert.ToInt16(pldtblexportpledge.Rows[i]["strFiller11"]) == 0)
                    {
                        tnScripserialno.Add(Convert.ToInt64(pldtblexportpledge.Rows[i]["Scripcd"]));
                        tnQty.Add(Convert.ToInt64(pldtblexportpledge.Rows[i]["Qty"]));
                        mnSelect++;
                        if (string.IsNullOrEmpty(pcReturnslipno))
                            pcReturnslipno = Convert.ToString(pldtblexportpledge.Rows[i]["slipno"]);

                    }
                }

                DataRow firnsdlslipfilesrow = null;
                Int32 mnslipcount = pldtblexportpledge.Rows.Count;
                Int32 mnExportedslipcount = 0;
                String lcFilename = String.Empty;
                if (mnSelect != 0)
                {

                    Int32 mnExportFolderno = 1;
                    DataTable dltSlip = loLdAddon.getslipbook(1, 1, "", "Slipbookmaster.slipbookcode = '" + tcExchangecode.Replace("'", "''") + "'", "", loLdcommon);
                    if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                    {

                        if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                            loLdcommon.gcConn.Close();
                        return null;
                    }

                    if (dltSlip.Rows.Count == 0)
                    {
                        loLdcommon.gcErrormessage = "No data in Slip Book master for NSDL exchange";
                        if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                            loLdcommon.gcConn.Close();
                        return null;
                    }

                    mnExportFolderno = Convert.ToInt32(dltSlip.Rows[0]["slipserial"]) + Convert.ToInt32(dltSlip.Rows[0]["exportfileid"]);
                    dltSlip.Rows[0]["exportfileid"] = Convert.ToInt32(dltSlip.Rows[0]["exportfileid"]) + 1;
                    loUcmdCn.CommandType = CommandType.Text;
                    loUTran = loLdcommon.gcConn.BeginTransaction();
                    loUcmdCn.Transaction = loUTran;
                    loUcmdCn.CommandText = "Update slipbookmaster set exportfileid = :exportfileid";
                    loUcmdCn.CommandText += " where slipbookcode = :slipbookcode";
                    loUcmdCn.CommandText += " and finyear = :finyear";
                    loUcmdCn.CommandText += " and slipbookid = :slipbookid and slipprefix = :slipprefix and lastslipno = :lastslipno";

                    OracleParameter vnExportfileid = loUcmdCn.Parameters.Add("exportfileid", Convert.ToInt32(dltSlip.Rows[0]["exportfileid"]));
                    OracleParameter vcSlipbookcode = loUcmdCn.Parameters.Add("slipbookcode", tcExchangecode);
                    OracleParameter vcFinyear = loUcmdCn.Parameters.Add("finyear", dltSlip.Rows[0]["finyear"]);
                    OracleParameter vnSlipbookid = loUcmdCn.Parameters.Add("slipbookid", dltSlip.Rows[0]["slipbookid"]);
                    OracleParameter vnSlipprefix = loUcmdCn.Parameters.Add("slipprefix", dltSlip.Rows[0]["slipprefix"]);
                    OracleParameter vnLastslipserial = loUcmdCn.Parameters.Add("lastslipno", dltSlip.Rows[0]["lastslipno"]);
                    loUcmdCn.ExecuteNonQuery();
                    loUTran.Commit();
                    loUTran = null;
                    loUcmdCn.Parameters.Clear();

                    if (tnCommonfileformat == 0)
                    {
                        lcFilename = lcExportpath + "FIR" + tcExchangecode.Trim() + (Convert.ToInt16(pldtblexportpledge.Rows[0]["isInternal"]) == 0 ? "BSE" : "NSE") + "PLG" + System.IO.Path.GetRandomFileName() + ".TXT";
                    }
                    else
                    {
                        lcFilename = lcExportpath + "FIR" + tcExchangecode.Trim() + (Convert.ToInt16(pldtblexportpledge.Rows[0]["isInternal"]) == 0 ? "BSE" : "NSE") + "PLG" + System.IO.Path.GetRandomFileName() + "_SId-" + pcReturnslipno.Trim().Substring(2, 6) + "_IndDt-" + DateTime.Now.ToString("ddMMMyyyhhmmss") + ".TXT";
                    }

                    try
                    {
                        if (System.IO.File.Exists(lcFilename) == true)
                        {
                            System.IO.File.Delete(lcFilename);
                        }
                    }
                    catch (Exception)
                    {
                        loLdcommon.gcWarningmessage = "Cannot create file " + lcFilename + ". Check folder path";
                    }
                    loSw = new StreamWriter(lcFilename);

                    firnsdlslipfilesrow = pldtblcount.NewRow();
                    firnsdlslipfilesrow["filepath"] = lcFilename;
                    pldtblcount.Rows.Add(firnsdlslipfilesrow);
                    if (tnCommonfileformat == 0)
                    {
                        loSw.WriteLine(mnExportFolderno.ToString().Trim().PadLeft(8, '0') + "" + "".PadLeft(14, ' ') + "IEX".PadLeft(3, ' ') + LcErrormessage.Trim().PadLeft(6, '0') + DateTime.Now.ToString("ddMMMyyyhhmmss") + "".PadLeft(14, ' ') + (loLdcommon.gcUserid.Trim().PadRight(8, ' ').Substring(0, 8)).PadRight(8, ' ') + Convert.ToString(pldtblfiles.Rows[0]["exchangecode"]).Trim().PadRight(8, ' ') + "".PadLeft(2, ' '));
                    }
                    else
                    {
                        loSw.WriteLine("SERIAL_NO||INSTAGRT_SERIAL_NO||TRAS_TYPE||USER_DEFINED_NUMBER||USER_DEFINED_DATE");
                    }
                    var mcIsin = Convert.ToString(pldtblexportpledge.Rows[0]["isin"]);
                    string lcSlipno = string.Empty;
                    Double mnGQty = 0;
                    Int64 mncount = 1;
                    string lcQuantity = string.Empty;
                    Double loQty;
                    for (int i = 0; i <= pldtblexportpledge.Rows.Count - 1; i++)
                    {
                        if (Convert.ToInt16(pldtblexportpledge.Rows[i]["strFiller11"]) == 0)
                        {
                            if (mcIsin != Convert.ToString(pldtblexportpledge.Rows[i]["isin"]))
                            {
                                if (tnCommonfileformat == 0)
                                {
                                    loQty = mnGQty * 1000;
                                    lcQuantity = loQty.ToString().Trim();
                                    lcQuantity = lcQuantity.PadLeft(18, '0');
                                    loSw.WriteLine(mnExportFolderno.ToString().Trim().PadLeft(8, '0') + "EOD" + "".PadLeft(36, '0') + "".PadLeft(15, ' ') + "".PadLeft(126, '0') + lcQuantity + "".PadLeft(144, '0') + "".PadRight(90, '0') + "".PadLeft(30, ' ') + lcQuantity);
                                }

                                if (loSw != null)
                                {
                                    loSw.Close();
                                    loLdcommon.setUserImportFilesstat(tdExecutiondate, "", lcFilename, tcExchangecode, "", 0, mnslipcount, mnExportedslipcount, (new FileInfo(lcFilename).Length), System.IO.File.GetLastWriteTime(lcFilename), 0, 0);
                                }

                                dltSlip = new DataTable();
                                dltSlip = loLdAddon.getslipbook(1, 1, "", "Slipbookmaster.slipbookcode = '" + tcExchangecode.Replace("'", "''") + "'", "", loLdcommon);
                                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                                {

                                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                                        loLdcommon.gcConn.Close();
                                    return null;
                                }

                                if (dltSlip.Rows.Count == 0)
                                {
                                    loLdcommon.gcErrormessage = "No data in Slip Book master for NSDL exchange";
                                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                                        loLdcommon.gcConn.Close();
                                    return null;
                                }
                                mnExportFolderno = Convert.ToInt32(dltSlip.Rows[0]["slipserial"]) + Convert.ToInt32(dltSlip.Rows[0]["exportfileid"]);
                                dltSlip.Rows[0]["exportfileid"] = Convert.ToInt32(dltSlip.Rows[0]["exportfileid"]) + 1;
                                loUcmdCn.CommandType = CommandType.Text;
                                loUTran = loLdcommon.gcConn.BeginTransaction();
                                loUcmdCn.Transaction = loUTran;
                                loUcmdCn.CommandText = "Update slipbookmaster set exportfileid = :exportfileid";
                                loUcmdCn.CommandText += " where slipbookcode = :slipbookcode";
                                loUcmdCn.CommandText += " and finyear = :finyear";
                                loUcmdCn.CommandText += " and slipbookid = :slipbookid and slipprefix = :slipprefix and lastslipno = :lastslipno";
                                loUcmdCn.Parameters.Clear();
                                vnExportfileid = loUcmdCn.Parameters.Add("exportfileid", Convert.ToInt32(dltSlip.Rows[0]["exportfileid"]));
                                vcSlipbookcode = loUcmdCn.Parameters.Add("slipbookcode", tcExchangecode);
                                vcFinyear = loUcmdCn.Parameters.Add("finyear", dltSlip.Rows[0]["finyear"]);
                                vnSlipbookid = loUcmdCn.Parameters.Add("slipbookid", dltSlip.Rows[0]["slipbookid"]);
                                vnSlipprefix = loUcmdCn.Parameters.Add("slipprefix", dltSlip.Rows[0]["slipprefix"]);
                                vnLastslipserial = loUcmdCn.Parameters.Add("lastslipno", dltSlip.Rows[0]["lastslipno"]);
                                loUcmdCn.ExecuteNonQuery();
                                loUTran.Commit();
                                loUTran = null;
                                loUcmdCn.Parameters.Clear();
                                if (tnCommonfileformat == 0)
                                {
                                    lcFilename = lcExportpath + "FIR" + tcExchangecode.Trim() + (Convert.ToInt16(pldtblexportpledge.Rows[i]["isInternal"]) == 0 ? "BSE" : "NSE") + "PLG" + System.IO.Path.GetRandomFileName() + ".TXT";
                                }
                                else
                                {
                                    lcFilename = lcExportpath + "FIR" + tcExchangecode.Trim() + (Convert.ToInt16(pldtblexportpledge.Rows[i]["isInternal"]) == 0 ? "BSE" : "NSE") + "PLG" + System.IO.Path.GetRandomFileName() + "_SId-" + pcReturnslipno.Trim().Substring(2, 6) + "_IndDt-" + DateTime.Now.ToString("ddMMMyyyhhmmss") + ".TXT";
                                }

                                try
                                {
                                    if (System.IO.File.Exists(lcFilename) == true)
                                    {
                                        System.IO.File.Delete(lcFilename);
                                    }
                                }
                                catch (Exception)
                                {
                                    loLdcommon.gcWarningmessage = "Cannot create file " + lcFilename + ". Check folder path";
                                }

                                loSw = new StreamWriter(lcFilename);

                                firnsdlslipfilesrow = pldtblcount.NewRow();
                                firnsdlslipfilesrow["filepath"] = lcFilename;
                                pldtblcount.Rows.Add(firnsdlslipfilesrow);
                                if (tnCommonfileformat == 0)
                                {
                                    loSw.WriteLine(mnExportFolderno.ToString().Trim().PadLeft(8, '0') + "" + "".PadLeft(14, ' ') + "IEX".PadLeft(3, ' ') + LcErrormessage.Trim().PadLeft(6, '0') + DateTime.Now.ToString("ddMMMyyyhhmmss") + "".PadLeft(14, ' ') + (loLdcommon.gcUserid.Trim().PadRight(8, ' ').Substring(0, 8)).PadRight(8, ' ') + Convert.ToString(pldtblfiles.Rows[0]["exchangecode"]).Trim().PadRight(8, ' ') + "".PadLeft(2, ' '));
                                }
                                else
                                {
                                    loSw.WriteLine("SERIAL_NO||INSTAGRT_SERIAL_NO||TRAS_TYPE||USER_DEFINED_NUMBER||USER_DEFINED_DATE");
                                }
                                mcIsin = Convert.ToString(pldtblexportpledge.Rows[i]["isin"]);
                                mncount = 1;
                                mnGQty = 0;

                            }
                            String mcInstslipnochar;


                            mcInstslipnochar = Convert.ToString(pldtblfiles.Rows[0]["IEX"]).PadRight(8, ' ');
                            lcSlipno = pldtblexportpledge.Rows[i]["slipno"].ToString().Trim().PadLeft(14, '0');
                            tnSlipserial.Add(Convert.ToInt64(pldtblexportpledge.Rows[i]["Slipserial"]));

                            loQty = Convert.ToDouble(pldtblexportpledge.Rows[i]["Qty"]) * 1000;
                            lcQuantity = loQty.ToString().Trim();
                            lcQuantity = lcQuantity.PadLeft(18, '0');

                            if (tnCommonfileformat == 0)
                            {
                                loSw.WriteLine(mnExportFolderno.ToString().Trim().PadLeft(8, '0') + "TIO" + mncount.ToString().Trim().PadLeft(6, '0') + "L" + Convert.ToString(pldtblexportpledge.Rows[i]["FromdpId"]).PadLeft(14, '0') + Convert.ToString(pldtblexportpledge.Rows[i]["Frombenposid"]).Trim() + Convert.ToString(pldtblexportpledge.Rows[i]["Isin"]) + lcQuantity + "O" + "".PadRight(25, ' ') + tdExecutiondate.ToString("ddMMMyyyhhmmss") + "".PadRight(6, ' ') + Convert.ToString(pldtblexportpledge.Rows[i]["Partyid"]).Trim() + Convert.ToString(pldtblexportpledge.Rows[i]["Remarks"]).Trim() + "".PadRight(27, ' ') + lcSlipno.PadRight(35, ' ') + "".PadLeft(50, ' ') + "".PadLeft(50, ' ') + (tnUseAgreementnumber == 0 ? "".PadLeft(35, ' ') : Convert.ToString(pldtblexportpledge.Rows[i]["Internalrefdocno"]).Trim().PadRight(35, ' ')) + "T" + "".PadRight(14, ' ') + Convert.ToString(pldtblexportpledge.Rows[i]["Partyid"]).Trim() + "I" + "".PadRight(398, ' '));
                            }
                            else
                            {
                                loSw.WriteLine(mnExportFolderno.ToString().PadLeft(8, '0') + "||" + loLdcommon.gcUserid + "||" + mncount.ToString().PadLeft(6, '0') + "||" + Convert.ToString(pldtblexportpledge.Rows[i]["trastype"]).Trim() + "||" + Convert.ToString(pldtblexportpledge.Rows[i]["FromdpId"]) + "||" + Convert.ToString(pldtblexportpledge.Rows[i]["Frombenposid"]) + "||" + Convert.ToString(pldtblexportpledge.Rows[i]["trandate"]) + "||" + lcSlipno);
                            }


                            mnGQty += Convert.ToDouble(pldtblexportpledge.Rows[i]["Qty"]);
                            mncount++;
                            mnExportedslipcount++;
                        }
                    }

                    if (tnCommonfileformat == 0)
                    {
                        loQty = mnGQty * 1000;
                        lcQuantity = loQty.ToString().Trim();
                        lcQuantity = lcQuantity.PadLeft(18, '0');
                        loSw.WriteLine(mnExportFolderno.ToString().Trim().PadLeft(8, '0') + "EOD" + "".PadLeft(36, '0') + "".PadLeft(15, ' ') + "".PadLeft(126, '0') + lcQuantity + "".PadLeft(144, '0') + "".PadRight(90, '0') + "".PadLeft(30, ' ') + lcQuantity);
                    }
                    if (loSw != null)
                    {
                        loSw.Close();
                        loLdcommon.setUserImportFilesstat(tdExecutiondate, "", lcFilename, tcExchangecode, "", 0, mnslipcount, mnExportedslipcount, (new FileInfo(lcFilename).Length), System.IO.File.GetLastWriteTime(lcFilename), 0, 0);
                    }

                    loLdcommon.gcErrormessage = "OK";
                    dltSlip.Dispose();
                    dltSlip = null;

                }

                pcReturnslipno = String.Empty;
                mnSelect = 0;
                for (int i = 0; i <= pldtblexportpledge.Rows.Count - 1; i++)
                {
                    if (Convert.ToInt16(pldtblexportpledge.Rows[i]["strFiller11"]) == 1)
                    {
                        tnScripserialno.Add(Convert.ToInt64(pldtblexportpledge.Rows[i]["Scripcd"]));
                        tnQty.Add(Convert.ToInt64(pldtblexportpledge.Rows[i]["Qty"]));
                        mnSelect++;
                        if (string.IsNullOrEmpty(pcReturnslipno))
                            pcReturnslipno = Convert.ToString(pldtblexportpledge.Rows[i]["slipno"]);
                    }
                }

                firnsdlslipfilesrow = null;
                mnslipcount = pldtblexportpledge.Rows.Count;
                mnExportedslipcount = 0;
                lcFilename = String.Empty;
                if (mnSelect != 0)
                {
                    Int32 mnExportFolderno = 1;
                    DataTable dltSlip = loLdAddon.getslipbook(1, 1, "", "Slipbookmaster.slipbookcode = '" + tcExchangecode.Replace("'", "''") + "'", "", loLdcommon);
                    if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                    {

                        if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                            loLdcommon.gcConn.Close();
                        return null;
                    }

                    if (dltSlip.Rows.Count == 0)
                    {
                        loLdcommon.gcErrormessage = "No data in Slip Book master for NSDL exchange";
                        if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                            loLdcommon.gcConn.Close();
                        return null;
                    }

                    mnExportFolderno = Convert.ToInt32(dltSlip.Rows[0]["slipserial"]) + Convert.ToInt32(dltSlip.Rows[0]["exportfileid"]);
                    dltSlip.Rows[0]["exportfileid"] = Convert.ToInt32(dltSlip.Rows[0]["exportfileid"]) + 1;
                    loUcmdCn.CommandType = CommandType.Text;
                    loUTran = loLdcommon.gcConn.BeginTransaction();
                    loUcmdCn.Transaction = loUTran;
                    loUcmdCn.CommandText = "Update slipbookmaster set exportfileid = :exportfileid";
                    loUcmdCn.CommandText += " where slipbookcode = :slipbookcode";
                    loUcmdCn.CommandText += " and finyear = :finyear";
                    loUcmdCn.CommandText += " and slipbookid = :slipbookid and slipprefix = :slipprefix and lastslipno = :lastslipno";
                    loUcmdCn.Parameters.Clear();
                    OracleParameter vnExportfileid = loUcmdCn.Parameters.Add("exportfileid", Convert.ToInt32(dltSlip.Rows[0]["exportfileid"]));
                    OracleParameter vcSlipbookcode = loUcmdCn.Parameters.Add("slipbookcode", tcExchangecode);
                    OracleParameter vcFinyear = loUcmdCn.Parameters.Add("finyear", dltSlip.Rows[0]["finyear"]);
                    OracleParameter vnSlipbookid = loUcmdCn.Parameters.Add("slipbookid", dltSlip.Rows[0]["slipbookid"]);
                    OracleParameter vnSlipprefix = loUcmdCn.Parameters.Add("slipprefix", dltSlip.Rows[0]["slipprefix"]);
                    OracleParameter vnLastslipserial = loUcmdCn.Parameters.Add("lastslipno", dltSlip.Rows[0]["lastslipno"]);

                    loUcmdCn.ExecuteNonQuery();
                    loUTran.Commit();
                    loUTran = null;
                    loUcmdCn.Parameters.Clear();
                    if (tnCommonfileformat == 0)
                    {
                        lcFilename = lcExportpath + "FIR" + tcExchangecode.Trim() + (Convert.ToInt16(pldtblexportpledge.Rows[0]["isinternal"]) == 0 ? "BSE" : "NSE") + "NCL" + System.IO.Path.GetRandomFileName() + ".TXT";
                    }
                    else
                    {
                        lcFilename = lcExportpath + "FIR" + tcExchangecode.Trim() + (Convert.ToInt16(pldtblexportpledge.Rows[0]["isinternal"]) == 0 ? "BSE" : "NSE") + "NCL" + System.IO.Path.GetRandomFileName() + "_SId-" + pcReturnslipno.Trim().Substring(2, 6) + "_IndDt-" + DateTime.Now.ToString("ddMMMyyyhhmmss") + ".TXT";
                    }
                    try
                    {
                        if (System.IO.File.Exists(lcFilename) == true)
                        {
                            System.IO.File.Delete(lcFilename);
                        }
                    }
                    catch (Exception)
                    {
                        loLdcommon.gcWarningmessage = "Cannot create file " + lcFilename + ". Check folder path";
                    }
                    loSw = new StreamWriter(lcFilename);

                    firnsdlslipfilesrow = pldtblcount.NewRow();
                    firnsdlslipfilesrow["filepath"] = lcFilename;
                    pldtblcount.Rows.Add(firnsdlslipfilesrow);
                    if (tnCommonfileformat == 0)
                    {
                        loSw.WriteLine(mnExportFolderno.ToString().Trim().PadLeft(8, '0') + "" + "".PadLeft(14, ' ') + "IEX".PadLeft(3, ' ') + LcErrormessage.Trim().PadLeft(6, '0') + DateTime.Now.ToString("ddMMMyyyhhmmss") + "".PadLeft(14, ' ') + (loLdcommon.gcUserid.Trim().PadRight(8, ' ').Substring(0, 8)).PadRight(8, ' ') + Convert.ToString(pldtblfiles.Rows[0]["exchangecode"]).Trim().PadRight(8, ' ') + "".PadLeft(2, ' '));
                    }
                    else
                    {
                        loSw.WriteLine("SERIAL_NO||INSTAGRT_SERIAL_NO||TRAS_TYPE||USER_DEFINED_NUMBER||USER_DEFINED_DATE");
                    }
                    var mcIsin = Convert.ToString(pldtblexportpledge.Rows[0]["isin"]);
                    var lcSlipno = string.Empty;
                    Double mnGQty = 0;
                    Int64 mncount = 1;
                    string lcQuantity = string.Empty;
                    Double loQty;
                    for (int i = 0; i <= pldtblexportpledge.Rows.Count - 1; i++)
                    {
                        if (Convert.ToInt16(pldtblexportpledge.Rows[i]["strFiller11"]) == 1)
                        {
                            if (mcIsin != Convert.ToString(pldtblexportpledge.Rows[i]["isin"]))
                            {
                                if (tnCommonfileformat == 0)
                                {
                                    loQty = mnGQty * 1000;
                                    lcQuantity = loQty.ToString().Trim();
                                    lcQuantity = lcQuantity.PadLeft(18, '0');
                                    loSw.WriteLine(mnExportFolderno.ToString().Trim().PadLeft(8, '0') + "EOD" + "".PadLeft(36, '0') + "".PadLeft(15, ' ') + "".PadLeft(126, '0') + lcQuantity + "".PadLeft(144, '0') + "".PadRight(90, '0') + "".PadLeft(30, ' ') + lcQuantity);
                                }

                                if (loSw != null)
                                {
                                    loSw.Close();
                                    loLdcommon.setUserImportFilesstat(tdExecutiondate, "", lcFilename, tcExchangecode, "", 0, mnslipcount, mnExportedslipcount, (new FileInfo(lcFilename).Length), System.IO.File.GetLastWriteTime(lcFilename), 0, 0);
                                }

                                dltSlip = new DataTable();
                                dltSlip = loLdAddon.getslipbook(1, 1, "", "Slipbookmaster.slipbookcode = '" + tcExchangecode.Replace("'", "''") + "'", "", loLdcommon);
                                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                                {

                                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                                        loLdcommon.gcConn.Close();
                                    return null;
                                }

                                if (dltSlip.Rows.Count == 0)
                                {
                                    loLdcommon.gcErrormessage = "No data in Slip Book master for NSDL exchange";
                                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                                        loLdcommon.gcConn.Close();
                                    return null;
                                }
                                mnExportFolderno = Convert.ToInt32(dltSlip.Rows[0]["slipserial"]) + Convert.ToInt32(dltSlip.Rows[0]["exportfileid"]);
                                dltSlip.Rows[0]["exportfileid"] = Convert.ToInt32(dltSlip.Rows[0]["exportfileid"]) + 1;
                                loUcmdCn.CommandType = CommandType.Text;
                                loUTran = loLdcommon.gcConn.BeginTransaction();
                                loUcmdCn.Transaction = loUTran;
                                loUcmdCn.CommandText = "Update slipbookmaster set exportfileid = :exportfileid";
                                loUcmdCn.CommandText += " where slipbookcode = :slipbookcode";
                                loUcmdCn.CommandText += " and finyear = :finyear";
                                loUcmdCn.CommandText += " and slipbookid = :slipbookid and slipprefix = :slipprefix and lastslipno = :lastslipno";
                                loUcmdCn.Parameters.Clear();
                                vnExportfileid = loUcmdCn.Parameters.Add("exportfileid", Convert.ToInt32(dltSlip.Rows[0]["exportfileid"]));
                                vcSlipbookcode = loUcmdCn.Parameters.Add("slipbookcode", tcExchangecode);
                                vcFinyear = loUcmdCn.Parameters.Add("finyear", dltSlip.Rows[0]["finyear"]);
                                vnSlipbookid = loUcmdCn.Parameters.Add("slipbookid", dltSlip.Rows[0]["slipbookid"]);
                                vnSlipprefix = loUcmdCn.Parameters.Add("slipprefix", dltSlip.Rows[0]["slipprefix"]);
                                vnLastslipserial = loUcmdCn.Parameters.Add("lastslipno", dltSlip.Rows[0]["lastslipno"]);
                                loUcmdCn.ExecuteNonQuery();
                                loUTran.Commit();
                                loUTran = null;
                                loUcmdCn.Parameters.Clear();
                                if (tnCommonfileformat == 0)
                                {
                                    lcFilename = lcExportpath + "FIR" + tcExchangecode.Trim() + (Convert.ToInt16(pldtblexportpledge.Rows[i]["isinternal"]) == 0 ? "BSE" : "NSE") + "NCL" + System.IO.Path.GetRandomFileName() + ".TXT";
                                }
                                else
                                {
                                    lcFilename = lcExportpath + "FIR" + tcExchangecode.Trim() + (Convert.ToInt16(pldtblexportpledge.Rows[i]["isinternal"]) == 0 ? "BSE" : "NSE") + "NCL" + System.IO.Path.GetRandomFileName() + "_SId-" + pcReturnslipno.Trim().Substring(2, 6) + "_IndDt-" + DateTime.Now.ToString("ddMMMyyyhhmmss") + ".TXT";
                                }
                                try
                                {

                                    if (System.IO.File.Exists(lcFilename) == true)
                                    {
                                        System.IO.File.Delete(lcFilename);
                                    }
                                }
                                catch (Exception)
                                {
                                    loLdcommon.gcWarningmessage = "Cannot create file " + lcFilename + ". Check folder path";
                                }

                                loSw = new StreamWriter(lcFilename);

                                firnsdlslipfilesrow = pldtblcount.NewRow();
                                firnsdlslipfilesrow["filepath"] = lcFilename;
                                pldtblcount.Rows.Add(firnsdlslipfilesrow);
                                if (tnCommonfileformat == 0)
                                {
                                    loSw.WriteLine(mnExportFolderno.ToString().Trim().PadLeft(8, '0') + "" + "".PadLeft(14, ' ') + "IEX".PadLeft(3, ' ') + LcErrormessage.Trim().PadLeft(6, '0') + DateTime.Now.ToString("ddMMMyyyhhmmss") + "".PadLeft(14, ' ') + (loLdcommon.gcUserid.Trim().PadRight(8, ' ').Substring(0, 8)).PadRight(8, ' ') + Convert.ToString(pldtblfiles.Rows[0]["exchangecode"]).Trim().PadRight(8, ' ') + "".PadLeft(2, ' '));
                                }
                                else
                                {
                                    loSw.WriteLine("SERIAL_NO||INSTAGRT_SERIAL_NO||TRAS_TYPE||USER_DEFINED_NUMBER||USER_DEFINED_DATE");
                                }
                                mcIsin = Convert.ToString(pldtblexportpledge.Rows[i]["isin"]);
                                mncount = 1;
                                mnGQty = 0;

                            }

                            String mcInstslipnochar;

                            mcInstslipnochar = Convert.ToString(pldtblfiles.Rows[0]["IEX"]).PadRight(8, ' ');
                            lcSlipno = Convert.ToString(pldtblexportpledge.Rows[i]["slipno"]).Trim().PadLeft(14, '0');
                            tnSlipserial.Add(Convert.ToInt64(pldtblexportpledge.Rows[i]["Slipserial"]));

                            loQty = Convert.ToDouble(pldtblexportpledge.Rows[i]["Qty"]) * 1000;
                            lcQuantity = loQty.ToString().Trim();
                            lcQuantity = lcQuantity.PadLeft(18, '0');
                            if (tnCommonfileformat == 0)
                            {
                                loSw.WriteLine(mnExportFolderno.ToString().Trim().PadLeft(8, '0') + "PNO" + mncount.ToString().Trim().PadLeft(6, '0') + "L" + Convert.ToString(pldtblexportpledge.Rows[i]["FromdpId"]).PadLeft(14, '0') + Convert.ToString(pldtblexportpledge.Rows[i]["Frombenposid"]).Trim() + Convert.ToString(pldtblexportpledge.Rows[i]["Isin"]) + lcQuantity + "O" + "".PadRight(25, ' ') + tdExecutiondate.ToString("ddMMMyyyhhmmss") + "".PadRight(6, ' ') + Convert.ToString(pldtblexportpledge.Rows[i]["Partyid"]).Trim() + Convert.ToString(pldtblexportpledge.Rows[i]["Remarks"]).Trim() + "".PadRight(27, ' ') + lcSlipno.PadRight(35, ' ') + "".PadLeft(50, ' ') + "".PadLeft(50, ' ') + "".PadLeft(35, ' ') + "T" + "".PadRight(14, ' ') + Convert.ToString(pldtblexportpledge.Rows[i]["Partyid"]).Trim() + "B" + "".PadRight(398, ' '));
                            }
                            else
                            {
                                loSw.WriteLine(mnExportFolderno.ToString().PadLeft(8, '0') + "||" + loLdcommon.gcUserid + "||" + mncount.ToString().PadLeft(6, '0') + "||" + Convert.ToString(pldtblexportpledge.Rows[i]["trastype"]).Trim() + "||" + Convert.ToString(pldtblexportpledge.Rows[i]["FromdpId"]) + "||" + Convert.ToString(pldtblexportpledge.Rows[i]["Frombenposid"]) + "||" + Convert.ToString(pldtblexportpledge.Rows[i]["trandate"]) + "||" + lcSlipno);
                            }

                            mnGQty += Convert.ToDouble(pldtblexportpledge.Rows[i]["Qty"]);
                            mncount++;
                            mnExportedslipcount++;
                        }
                    }
                    if (tnCommonfileformat == 0)
                    {
                        loQty = mnGQty * 1000;
                        lcQuantity = loQty.ToString().Trim();
                        lcQuantity = lcQuantity.PadLeft(18, '0');
                        loSw.WriteLine(mnExportFolderno.ToString().Trim().PadLeft(8, '0') + "EOD" + "".PadLeft(36, '0') + "".PadLeft(15, ' ') + "".PadLeft(126, '0') + lcQuantity + "".PadLeft(144, '0') + "".PadRight(90, '0') + "".PadLeft(30, ' ') + lcQuantity);
                    }
                    if (loSw != null)
                    {
                        loSw.Close();
                        loLdcommon.setUserImportFilesstat(tdExecutiondate, "", lcFilename, tcExchangecode, "", 0, mnslipcount, mnExportedslipcount, (new FileInfo(lcFilename).Length), System.IO.File.GetLastWriteTime(lcFilename), 0, 0);
                    }

                    loLdcommon.gcErrormessage = "OK";
                    dltSlip?.Dispose();
                    dltSlip = null;

                }

                DataTable pldtblresult = new System.Data.DataTable();
                pcSqlstring = String.Empty;
                if (tnGrosslevelRRQ == 1)
                {
                    pcSqlstring = "select exportslip.isin, exportslipdp.id Exportslipdp_2,exportslipdp.tobenposid Exportslipdp_3, ";
                    pcSqlstring += " Exportslip.tobenposid Exportslip_18,Exportslip.partyid Exportslip_19,";
                    pcSqlstring += " Exportslip.Remarks Exportslip_20,Exportslip.Remarks Exportslip_21,";
                    pcSqlstring += " Exportslip.Remarks Exportslip_22,Exportslip.Remarks Exportslip_23,";
                    pcSqlstring += " Exportslip.Remarks Exportslip_24,Exportslip.internalrefdocno Exportslip_25,";
                    pcSqlstring += " Exportslip.todpid Exportslip_26,Exportslip.trastype Exportslip_27,";
                    pcSqlstring += " Exportslip.strFiller08 Exportslip_28,Exportslip.strFiller01 Exportslip_29,";
                    pcSqlstring += " Exportslip.strFiller02 Exportslip_34,Exportslip.strFiller03 Exportslip_35,";
                    pcSqlstring += " Exportslip.strFiller07 Exportslip_36,Exportslip.strFiller05 Exportslip_37,";
                    pcSqlstring += " Exportslip.strFiller09 Exportslip_38,Exportslip.expoflag Exportslip_39,";
                    pcSqlstring += " Exportslip.remarks Exportslip_40,Exportslip.expirydate Exportslip_41,";
                    pcSqlstring += " Exportslip.settno Exportslip_42,Exportslip.sertype Exportslip_43,";
                    pcSqlstring += " Exportslip.slipbookcode Exportslip_50,Exportslip.slipno Exportslip_45,";
                    pcSqlstring += " Exportslip.slipserial Exportslip_46,Exportslip.trandate Exportslip_47,";
                    pcSqlstring += " Exportslip.qty Exportslip_48,Exportslip.id Exportslip_54,";
                    pcSqlstring += " Exportslip.downloadafter Exportslip_55,Exportslip.compcode Exportslip_49";
                    pcSqlstring += " from Exportslip ";
                    pcSqlstring += "  left outer join exportslipdp on exportslip.id = exportslipdp.id ";
                    pcSqlstring += " and Exportslip.slipserial =exportslipdp.slipserial";
                    pcSqlstring += " Where ";
                    pcSqlstring += " Exportslip.compcode = '" + loLdcommon.gcFirmnumber.Trim().Replace("'", "''") + "' and Exportslip.trastype='" + tcPledgordpid.Replace("'", "''") + "' ";
                    pcSqlstring += " and Exportslip.trandate='" + tdExecutiondate.ToString("dd/MMM/yyyy") + "' ";
                    if (tnEntireseries != 1)
                    {
                        pcSqlstring += " and Exportslip.slipserial between " + tnStartserialno.ToString() + " and " + tnEndserialno.ToString() + " ";
                    }
                }
                else
                {
                    pcSqlstring = "select exportslip.isin, exportslipdp.id Exportslipdp_2,exportslipdp.tobenposid Exportslipdp_3, ";
                    pcSqlstring += " Exportslip.tobenposid Exportslip_18,Exportslip.partyid Exportslip_19,";
                    pcSqlstring += " Exportslip.Remarks Exportslip_20,Exportslip.Remarks Exportslip_21,";
                    pcSqlstring += " Exportslip.Remarks Exportslip_22,Exportslip.Remarks Exportslip_23,";
                    pcSqlstring += " Exportslip.Remarks Exportslip_24,Exportslip.internalrefdocno Exportslip_25,";
                    pcSqlstring += " Exportslip.todpid Exportslip_26,Exportslip.trastype Exportslip_27,";
                    pcSqlstring += " Exportslip.frombenposid Exportslip_28,Exportslip.fromdpId Exportslip_29,";
                    pcSqlstring += " Exportslip.partybenposid Exportslip_34,Exportslip.partyid Exportslip_35,";
                    pcSqlstring += " Exportslip.expoflag Exportslip_39,";
                    pcSqlstring += " Exportslip.remarks Exportslip_40,Exportslip.expirydate Exportslip_41,";
                    pcSqlstring += " Exportslip.settno Exportslip_42,Exportslip.sertype Exportslip_43,";
                    pcSqlstring += " Exportslip.slipbookcode Exportslip_50,Exportslip.slipno Exportslip_45,";
                    pcSqlstring += " Exportslip.slipserial Exportslip_46,Exportslip.trandate Exportslip_47,";
                    pcSqlstring += " Exportslip.qty Exportslip_48,Exportslip.id Exportslip_54,";
                    pcSqlstring += " Exportslip.downloadafter Exportslip_55,Exportslip.compcode Exportslip_49";
                    pcSqlstring += " from Exportslip ";
                    pcSqlstring += "  left outer join exportslipdp on exportslip.id = exportslipdp.id ";
                    pcSqlstring += " and Exportslip.slipserial =exportslipdp.slipserial";
                    pcSqlstring += " Where ";
                    pcSqlstring += " Exportslip.compcode = '" + loLdcommon.gcFirmnumber.Trim().Replace("'", "''") + "' and Exportslip.trastype='" + tcPledgordpid.Replace("'", "''") + "' ";
                    pcSqlstring += " and Exportslip.trandate='" + tdExecutiondate.ToString("dd/MMM/yyyy") + "' ";
                    if (tnEntireseries != 1)
                    {
                        pcSqlstring += " and Exportslip.slipserial between " + tnStartserialno.ToString() + " and " + tnEndserialno.ToString() + " ";
                    }
                }


                loLdcommon.moDataadapter = new OracleDataAdapter(pcSqlstring, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(pldtblresult);

                mnslipcount = pldtblresult.Rows.Count;
                mnExportedslipcount = 0;
                pcSqlstring = string.Empty;
                for (int i = 0; i <= pldtblresult.Rows.Count - 1; i++)
                {
                    if (pcSqlstring != Convert.ToString(pldtblresult.Rows[i]["Exportslip_27"]))
                    {
                        if (string.IsNullOrEmpty(pcSqlstring) == false)
                        {
                            loSw.Close();
                            loLdcommon.setUserImportFilesstat(tdExecutiondate, "", lcFilename, tcExchangecode, "", 0, mnslipcount, mnExportedslipcount, (new FileInfo(lcFilename).Length), System.IO.File.GetLastWriteTime(lcFilename), 0, 0);

                        }



                        pcSqlstring = Convert.ToString(pldtblresult.Rows[i]["Exportslip_27"]);
                        if (tnGrosslevelRRQ == 1)
                            lcFilename = lcExportpath + "N" + pcSqlstring + "A" + tdExecutiondate.ToString("ddMMyyyy") + ".csv";
                        else
                            lcFilename = lcExportpath + "P" + pcSqlstring + "A" + tdExecutiondate.ToString("ddMMyyyy") + ".csv";
                        try
                        {
                            if (System.IO.File.Exists(lcFilename) == true)
                            {
                                System.IO.File.Delete(lcFilename);
                            }
                        }
                        catch (Exception)
                        {
                            loLdcommon.gcWarningmessage = "Cannot create file " + lcFilename + ". Check folder path";
                        }
                        loSw = new StreamWriter(lcFilename);

                        firnsdlslipfilesrow = pldtblcount.NewRow();
                        firnsdlslipfilesrow["filepath"] = lcFilename;
                        pldtblcount.Rows.Add(firnsdlslipfilesrow);
                    }
                    if (tnGrosslevelRRQ == 1)
                    {
                        loSw.WriteLine(Convert.ToString(pldtblresult.Rows[i]["Exportslip_27"]) + "," + (Convert.ToString(pldtblresult.Rows[i]["Exportslip_27"]) == "noc" ? Convert.ToString(pldtblfiles.Rows[0]["exchangecode"]).Trim() : Convert.ToString(pldtblfiles.Rows[0]["dpid"]).Trim()) + "," + Convert.ToString(pldtblresult.Rows[i]["exportslip_45"]) + "," + Convert.ToString(pldtblresult.Rows[i]["isin"]).Trim() + "," + Convert.ToString(pldtblresult.Rows[i]["exportslip_47"]) + "," + tdExecutiondate.ToString("dd/MM/yyyy") + "," + Convert.ToString(pldtblresult.Rows[i]["exportslip_10"]));
                    }
                    else
                    {
                        loSw.WriteLine(Convert.ToString(pldtblresult.Rows[i]["Exportslip_27"]) + "," + Convert.ToString(pldtblfiles.Rows[0]["dpid"]).Trim() + "," + Convert.ToString(pldtblresult.Rows[i]["exportslip_45"]) + "," + Convert.ToString(pldtblresult.Rows[i]["isin"]).Trim() + "," + Convert.ToString(pldtblresult.Rows[i]["exportslip_47"]) + "," + tdExecutiondate.ToString("dd/MM/yyyy") + "," + Convert.ToString(pldtblresult.Rows[i]["strFiller13"]));
                    }
                    mnExportedslipcount++;
                }
                if (mnslipcount > 0 && loSw != null)
                {
                    loSw.Close();
                    loLdcommon.setUserImportFilesstat(tdExecutiondate, "", lcFilename, tcExchangecode, "", 0, mnslipcount, mnExportedslipcount, (new FileInfo(lcFilename).Length), System.IO.File.GetLastWriteTime(lcFilename), 0, 0);
                }

                pldtblresult = new System.Data.DataTable();
                pcSqlstring = String.Empty;
                pcSqlstring = "select distinct ";
                pcSqlstring += " Exportslip.frombenposid Exportslip_28,Exportslip.fromdpId Exportslip_29,";
                pcSqlstring += " Exportslip.partybenposid Exportslip_34,Exportslip.partyid Exportslip_35,";
                pcSqlstring += " Exportslip.expoflag Exportslip_39,";
                pcSqlstring += " Exportslip.remarks Exportslip_40,";
                pcSqlstring += " Exportslip.trastype Exportslip_37,";
                pcSqlstring += " Exportslip.id Exportslip_54,";
                pcSqlstring += " Scripmaster.scripcd as scripcd,";
                pcSqlstring += " Exportslip.tobenposid Tobenposid,Exportslip.isin Isin,Exportslip.qty Qty,";
                pcSqlstring += " Exportslip.downloadafter Exportslip_55,Exportslip.compcode Exportslip_49";
                pcSqlstring += " from Exportslip ";
                pcSqlstring += " left outer join scripmaster on exportslip.isin =scripmaster.isin ";
                pcSqlstring += " Where ";
                pcSqlstring += " Exportslip.compcode = '" + loLdcommon.gcFirmnumber.Trim().Replace("'", "''") + "' and Exportslip.trastype='" + tcPledgordpid.Replace("'", "''") + "' ";
                pcSqlstring += " and Exportslip.trandate='" + tdExecutiondate.ToString("dd/MMM/yyyy") + "' ";
                if (tnEntireseries != 1)
                {
                    pcSqlstring += " and Exportslip.slipserial between " + tnStartserialno.ToString() + " and " + tnEndserialno.ToString() + " ";
                }
                loLdcommon.moDataadapter = new OracleDataAdapter(pcSqlstring, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(pldtblresult);
                mnslipcount = pldtblresult.Rows.Count;
                mnExportedslipcount = 0;
                pcSqlstring = string.Empty;
                for (int i = 0; i <= pldtblresult.Rows.Count - 1; i++)
                {
                    if (pcSqlstring != Convert.ToString(pldtblresult.Rows[i]["Exportslip_37"]))
                    {
                        if (string.IsNullOrEmpty(pcSqlstring) == false)
                        {
                            loSw.Close();
                            loLdcommon.setUserImportFilesstat(tdExecutiondate, "", lcFilename, tcExchangecode, "", 0, mnslipcount, mnExportedslipcount, (new FileInfo(lcFilename).Length), System.IO.File.GetLastWriteTime(lcFilename), 0, 0);

                        }
                        pcSqlstring = Convert.ToString(pldtblresult.Rows[i]["Exportslip_37"]);
                        lcFilename = lcExportpath + "validatescrip_scrip_published_pledge-" + pcSqlstring + "-" + Convert.ToString(pldtblfiles.Rows[0]["IEX"]) + "-" + tdExecutiondate.ToString("ddMMyyyy") + ".csv";
                        try
                        {
                            if (System.IO.File.Exists(lcFilename) == true)
                            {
                                System.IO.File.Delete(lcFilename);
                            }
                        }
                        catch (Exception)
                        {
                            loLdcommon.gcWarningmessage = "Cannot create file " + lcFilename + ". Check folder path";
                        }
                        loSw = new StreamWriter(lcFilename);

                        firnsdlslipfilesrow = pldtblcount.NewRow();
                        firnsdlslipfilesrow["filepath"] = lcFilename;
                        pldtblcount.Rows.Add(firnsdlslipfilesrow);
                    }
                    loSw.WriteLine(Convert.ToString(pldtblfiles.Rows[0]["IEX"]) + "," + Convert.ToString(pldtblfiles.Rows[0]["IEX"]) + "," + Convert.ToString(pldtblresult.Rows[i]["tobenposid"]) + "," + Convert.ToString(pldtblresult.Rows[i]["Isin"]).Trim() + "," + Convert.ToString(pldtblresult.Rows[i]["Qty"]).Trim());
                    mnExportedslipcount++;
                }
                if (mnslipcount > 0 && loSw != null)
                {
                    loSw.Close();
                    loLdcommon.setUserImportFilesstat(tdExecutiondate, "", lcFilename, tcExchangecode, "", 0, mnslipcount, mnExportedslipcount, (new FileInfo(lcFilename).Length), System.IO.File.GetLastWriteTime(lcFilename), 0, 0);
                }

                if (tnScripserialno.Count > 0)
                {
                    loUTran = loLdcommon.gcConn.BeginTransaction();
                    loUcmdCn.Transaction = loUTran;
                    OracleParameter vnscripcd = new OracleParameter("scripcd_1", OracleDbType.NChar);
                    OracleParameter vnQty = new OracleParameter("qty_1", OracleDbType.NChar);
                    OracleParameter vnslipserial = new OracleParameter("slipserial_1", OracleDbType.NChar);
                    pcSqlstring = "Update securitypledgedetail";
                    pcSqlstring += " set downloadflag = 1,";
                    pcSqlstring += " exportuser = '" + loLdcommon.gcUserid.Replace("'", "''") + "',";
                    pcSqlstring += " function4 ='import.show'";
                    pcSqlstring += Environment.NewLine;
                    pcSqlstring += " where compcode = '" + loLdcommon.gcFirmnumber.Replace("'", "''") + "'";
                    pcSqlstring += " and scripcd = :scripcd_1";
                    pcSqlstring += " and qty = :qty_1";
                    pcSqlstring += " and slipserial = :slipserial_1";

                    loUcmdCn.CommandText = pcSqlstring;
                    loUcmdCn.BindByName = true;
                    loUcmdCn.ArrayBindCount = tnScripserialno.Count;
                    loUcmdCn.Parameters.Clear();
                    loUcmdCn.Parameters.Add(vnslipserial).Value = tnSlipserial.ToArray();
                    loUcmdCn.Parameters.Add(vnscripcd).Value = tnScripserialno.ToArray();
                    loUcmdCn.Parameters.Add(vnQty).Value = tnQty.ToArray();
                    loUcmdCn.ExecuteNonQuery();

                    //Update non-NSDL pledge
                    pcSqlstring = "Update securitypledgeinternal";
                    pcSqlstring += " set downloadflag = 1,";
                    pcSqlstring += " exportuser = '" + loLdcommon.gcUserid.Replace("'", "''") + "',";
                    pcSqlstring += " function4 ='import.show'";
                    pcSqlstring += Environment.NewLine;
                    pcSqlstring += " where securitypledgeinternal.compcode = '" + loLdcommon.gcFirmnumber.Replace("'", "''") + "'";
                    pcSqlstring += " and securitypledgeinternal.scripcd = :scripcd_1";
                    pcSqlstring += " and securitypledgeinternal.qty = :qty_1";
                    pcSqlstring += " and securitypledgeinternal.slipserial = :slipserial_1";

                    loUcmdCn.CommandText = pcSqlstring;
                    loUcmdCn.ArrayBindCount = tnScripserialno.Count;
                    loUcmdCn.Parameters.Clear();
                    loUcmdCn.Parameters.Add(vnslipserial).Value = tnSlipserial.ToArray();
                    loUcmdCn.Parameters.Add(vnscripcd).Value = tnScripserialno.ToArray();
                    loUcmdCn.Parameters.Add(vnQty).Value = tnQty.ToArray();
                    loUcmdCn.ExecuteNonQuery();


                    vnslipserial.Dispose();
                    vnscripcd.Dispose();
                    vnQty.Dispose();
                    vnslipserial = null;
                    vnscripcd = null;
                    vnQty = null;
                }
                if (loUTran != null)
                {
                    loUTran.Commit();
                }

                loUTran?.Dispose();
                loUTran = null;
                loLdcommon.gcErrormessage = "OK";
                tblOutExportpledge = pldtblexportpledge.Copy();
                // Close Open Objects:
                loUcmdCn?.Dispose();
                loUcmdCn = null;
                pldtblfiles?.Dispose();
                pldtblfiles = null;
                pldtblexportpledge?.Dispose();
                pldtblexportpledge = null;
                pldtblresult?.Dispose();
                pldtblresult = null;
                LcErrormessage = null;

                tnScripserialno?.Clear();
                tnQty?.Clear();
                tnSlipserial?.Clear();
                tnScripserialno = null;
                tnQty = null;
                tnSlipserial = null;
                // Close Connection
                if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                    loLdcommon.gcConn.Close();
                return pldtblcount;

            }
            catch (Exception Ex)
            {
                Int32 lnlinenumber = 0;

                if (System.Text.RegularExpressions.Regex.IsMatch(Ex.StackTrace, "Exportdemat") == true)
                    if (System.Text.RegularExpressions.Regex.Match(Ex.StackTrace, "Exportdemat").Index > 0)
                    {
                        Int32.TryParse(Ex.StackTrace.Substring(Ex.StackTrace.IndexOf("Exportdemat.", 0) + 6), out lnlinenumber);

                    }
                loLdcommon.gcErrormessage = "NSDL export .Net error: " + Ex.Message + System.Environment.NewLine + "Program: " + MethodBase.GetCurrentMethod().Name + ", Line Number#: " + lnlinenumber.ToString();
                loLdcommon.WriteToErrorLog("Exportdemat.cs", Ex.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid, LcErrormessage);
                // Rollback Transaction.
                if (loUTran != null)
                {
                    loUTran.Rollback();
                }

                if (loLdcommon.gcConn.State == ConnectionState.Open)
                    loLdcommon.gcConn.Close();
                if (loSw != null)
                    loSw.Close();
                loSw?.Dispose();
                loSw = null;
                // Assign the return value.
                return null;
            }
            finally
            {
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn?.Dispose();
                loLdcommon.gcConn = null;
            }

        }
    }
}
