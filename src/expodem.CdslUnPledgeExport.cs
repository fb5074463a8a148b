/*
 * Exports pledge and unpledge records for one firm and execution date to text and CSV files, and
 * returns a table listing the default mail ids followed by every file it created. It checks the
 * open connection, process bitness and output folder, then loads the exchange parameters. It runs
 * three queries in turn, and each writes its own set of files, starting a new file whenever a
 * grouping column changes. Every finished file is reported through setUserImportFilesstat. Once
 * all files are written, two array-bound update statements run in a single transaction over every
 * exported row. The finally block disposes loLdcommon's connection and sets it to null on every
 * exit path, including early returns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using Oracle.ManagedDataAccess.Client;

namespace exportdemat
{
	public partial class expodem : BLL.BllDisposable
	{
		/// <summary>
		/// Returns null on every failure, with the reason in loLdcommon.gcErrormessage. On success
		/// it returns the mail id table, and tblOutExportpledge receives a detached copy of the
		/// main query's rows. The caller must pass a connection that is already open, because this
		/// method never opens one.
		/// </summary>
		public DataTable CdslUnPledgeExport(int tnEntireseries, long tnStartserialno, long tnEndserialno, int tnTransnet, Ldcommon.ldclasslibrary loLdcommon, string tcFilePath, System.DateTime tdExecutiondate, int tnDirectexport, string tcExchangecode, string tcExchangeoperation, string tcBackend, LdAddon.ldclasslibrary loLdAddon, string tcPledgordpid, out DataTable tblOutExportpledge, int tnEncryptedfile, int tnGrosslevelRRQ, int tnCommonFileformat, int tnDirectPayin)
		{
			string lcstrerrorMessagelog = string.Empty;
			StreamWriter objStreamWriter = null;
			// The command is created before the try block so that finally can dispose it. It is
			// used only for the transactional updates near the end.
			OracleCommand loOraclecmd = loLdcommon.gcConn.CreateCommand();
			// Stays null until the updates begin, so the catch block rolls back only when a
			// transaction actually exists.
			OracleTransaction loSqlTransaction = null;
			// Assigned first because an out parameter must be set before any return, so every
			// early exit leaves it null.
			tblOutExportpledge = null;
			string cstrfilepath;
			DataTable tblExchangeparam;
			string lcstring;
			DataTable tblfilemailid;
			DataTable tblDataTable;
			List<long> tcHoldernumberList;
			List<long> tcExchangerefnoList;
			List<long> loSequencenoList;
			string lcPreviousdpid;
			string lcPreviousclid;
			bool llFirstrow;
			int lnCustomcount;
			DataRow loDatarow;
			int count;
			int i;
			string lcExportfile;
			DataTable tblexport;
			string lcGrosslevel;
			int lnSequencenoNsdl;
			string lcSequencenoNsdl;
			int lnExchangerefno;
			string lcExchangerefno;
			int lnLineno;
			string lcQuantity;
			string lcEmailid;
			string lcReferenceno;
			string lcPledgerecord;

			try
			{
				if (loLdcommon.gcConn.State != ConnectionState.Open)
				{
					loLdcommon.gcErrormessage = StringTable.Get(122);
					return null;
				}

				// Rejects a 32-bit process running on a 64-bit operating system before any query
				// or file work starts.
				if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
				{
					loLdcommon.gcErrormessage = StringTable.Get(1);
					if (loLdcommon.gcConn.State == ConnectionState.Open)
					{
						loLdcommon.gcConn.Close();
					}
					return null;
				}

				// A blank or all-whitespace path falls back to the user's temp folder; any other
				// path is used trimmed.
				if (tcFilePath.Trim() == "")
				{
					cstrfilepath = Path.GetTempPath();
				}
				else
				{
					cstrfilepath = tcFilePath.Trim();
				}

				try
				{
					// CreateDirectory also succeeds when the folder already exists, so only a real
					// failure such as a permission error reaches the catch.
					Directory.CreateDirectory(cstrfilepath);
				}
				catch (Exception ex)
				{
					loLdcommon.gcErrormessage = "Not able to create folder for PledgeOut Export," + cstrfilepath + "Pl. create Manually.";
					loLdcommon.WriteToErrorLog("View Error files", ex.StackTrace, loLdcommon.gcErrormessage, "", "", lcstrerrorMessagelog);

					if (loLdcommon.gcConn.State == ConnectionState.Open)
					{
						loLdcommon.gcConn.Close();
					}
					return null;
				}

				// The filter joins exchange code and financial year with a pipe: exchange "ABC"
				// and year "FY1" give KEYFIELD='ABC|FY1'.
				lcstring = "KEYFIELD='" + tcExchangecode + "|" + loLdcommon.gcFinancialyear + "'";
				tblExchangeparam = loLdAddon.getExchangeparameter(1, 1, lcstring, "", tcBackend, "", tcExchangecode, tcExchangeoperation, loLdcommon);
				// getExchangeparameter reports success only through the first two characters of
				// gcErrormessage. Any other prefix ends the export here. A message shorter than
				// two characters throws instead and is handled by the outer catch, which also
				// returns null.
				if (loLdcommon.gcErrormessage.Substring(0, 2) != StringTable.Get(1160))
				{
					if (loLdcommon.gcConn.State == ConnectionState.Open)
					{
						loLdcommon.gcConn.Close();
					}
					return null;
				}

				// This table becomes the return value. It holds one row per default mail id, and
				// each created file appends a row in which only FILENAME is set.
				tblfilemailid = new DataTable();
				lcstring = "SELECT RTRIM(EMAILID) EMAILID FROM  DEFAULTMAILID WHERE DEFAULTTYPE='1'";
				loLdcommon.moDataadapter = new OracleDataAdapter(lcstring, loLdcommon.gcConn);
				loLdcommon.moDataadapter.Fill(tblfilemailid);
				tblfilemailid.Columns.Add("FILENAME", typeof(string));

				tblDataTable = new DataTable();
				lcstring = string.Empty;
				// The query is assembled from string-table fragments in order. Text inputs pass
				// through QuoteSqlText, while firm number, date and serial numbers are inserted as
				// they are.
				lcstring += JoinText(145486, 170605, 4259, 4374, 145576, 4616, 4756, 4896, 170630, 146225);
				lcstring = lcstring + StringTable.Get(146332) + QuoteSqlText(tcExchangeoperation) + "'";
				lcstring += JoinText(170774, 146583, 170904, 146641, 146752, 146869, 146999, 147104, 147191, 147270,
					147377, 147464, 147561, 170953, 171083, 148175, 148282, 148405, 148514, 148623,
					148740, 148829, 148910, 148943, 149052, 149119, 149228, 149297, 149406, 149489,
					149598, 149675, 149784, 149851, 149960, 150039, 150148, 150217, 66012, 148943,
					150282, 149119, 150331, 149297, 150380, 149489, 150429, 149675, 150478, 149851,
					150527, 150039, 150576, 150625, 150698, 150805, 150924, 151019, 151134, 151237,
					171198, 151409, 151470, 151569, 151676, 151779, 151902, 152025, 152140, 171340,
					171397, 152936, 153017, 153084, 153214, 153774, 153845, 153977, 171567, 171668,
					171806, 171933, 154096, 154187);
				lcstring = lcstring + StringTable.Get(155016) + loLdcommon.gcFirmnumber + "'";
				lcstring = lcstring + StringTable.Get(155091) + tdExecutiondate.ToString("dd/MM/yyyy") + StringTable.Get(155180);
				lcstring = lcstring + StringTable.Get(155213) + QuoteSqlText(tcPledgordpid) + "'";
				lcstring += StringTable.Get(172069);
				// With tnEntireseries equal to 1 no serial-number filter is added; any other value
				// limits both parts of the query to the start and end serial numbers.
				if (tnEntireseries != 1)
				{
					lcstring = lcstring + StringTable.Get(155375) + tnStartserialno.ToString() + StringTable.Get(155442) + tnEndserialno.ToString();
				}
				lcstring += JoinText(155509, 155608, 155631, 155744, 155865, 155999, 156108, 147191, 156189, 147377,
					156300, 156401, 172152, 156645, 156946, 157057, 157184, 157297, 157410, 157531,
					157624, 148910, 157709, 149052, 157822, 149228, 157935, 149406, 158048, 149598,
					158161, 149784, 158274, 149960, 158387, 150148, 150217, 148910, 157709, 150282,
					157822, 150331, 157935, 150380, 158048, 150429, 158161, 150478, 158274, 150527,
					158387, 150576, 150625, 158500, 158611, 158734, 158833, 158952, 159059, 172286,
					159310, 151470, 151569, 151676, 151779, 151902, 152025, 152140, 172448, 172505,
					159556, 153017, 159645, 159779, 153774, 160229, 160365, 154096, 154187);
				lcstring = lcstring + StringTable.Get(160724) + loLdcommon.gcFirmnumber + "'";
				lcstring = lcstring + StringTable.Get(160803) + tdExecutiondate.ToString("dd/MM/yyyy") + StringTable.Get(155180);
				lcstring = lcstring + StringTable.Get(172588) + QuoteSqlText(tcPledgordpid) + "'";
				if (tnEntireseries != 1)
				{
					lcstring = lcstring + StringTable.Get(160979) + tnStartserialno.ToString() + StringTable.Get(161050) + tnEndserialno.ToString();
				}
				lcstring += JoinText(172657, 161208, 13141, 172744, 172791, 161356, 161399, 161440, 89706, 172840, 172903, 172992);

				loLdcommon.moDataadapter = new OracleDataAdapter(lcstring, loLdcommon.gcConn);
				loLdcommon.moDataadapter.Fill(tblDataTable);

				// An empty result stops the export before any file is created or any row is
				// updated.
				if (tblDataTable.Rows.Count == 0)
				{
					if (loLdcommon.gcConn.State == ConnectionState.Open)
					{
						loLdcommon.gcConn.Close();
					}
					loLdcommon.gcErrormessage = StringTable.Get(166984);
					return null;
				}

				// These three lists are bound element by element in the final updates. Both loops
				// visit every row of tblDataTable, so all three end with the same count.
				tcHoldernumberList = new List<long>();
				tcExchangerefnoList = new List<long>();
				loSequencenoList = new List<long>();
				lcPreviousdpid = string.Empty;
				lcPreviousclid = string.Empty;
				llFirstrow = true;
				lnCustomcount = 0;

				// Collects holder and exchange reference numbers for every row. Only the first row
				// sets the DP and client id used in file names: a flag value of 0 takes one column
				// pair, anything else takes the other.
				for (int j = 0; j <= tblDataTable.Rows.Count - 1; j++)
				{
					tcHoldernumberList.Add(Convert.ToInt64(tblDataTable.Rows[j][StringTable.Get(167091)]));
					tcExchangerefnoList.Add(Convert.ToInt64(tblDataTable.Rows[j][StringTable.Get(167120)]));
					// Ends equal to the row count, which is nonzero here because an empty result
					// has already returned.
					lnCustomcount += 1;

					if (llFirstrow)
					{
						if (Convert.ToInt16(tblDataTable.Rows[j][StringTable.Get(167155)]) == 0)
						{
							lcPreviousdpid = Convert.ToString(tblDataTable.Rows[j][StringTable.Get(23264)]);
							lcPreviousclid = Convert.ToString(tblDataTable.Rows[j][StringTable.Get(23289)]);
						}
						else
						{
							lcPreviousdpid = Convert.ToString(tblDataTable.Rows[j][StringTable.Get(167186)]);
							lcPreviousclid = Convert.ToString(tblDataTable.Rows[j][StringTable.Get(167197)]);
						}
						llFirstrow = false;
					}
				}

				loDatarow = null;
				// count is the row total passed to the file statistics, and i counts rows written
				// so far.
				count = tblDataTable.Rows.Count;
				i = 0;
				lcExportfile = string.Empty;

				if (lnCustomcount != 0)
				{
					tblexport = new DataTable();
					lcstring = "SELECT SEQUENCENO FROM EXCHANGEREFERENCENUMBER";
					loLdcommon.moDataadapter = new OracleDataAdapter(lcstring, loLdcommon.gcConn);
					loLdcommon.moDataadapter.Fill(tblexport);
					// The sequence number comes from the first row of EXCHANGEREFERENCENUMBER and
					// is zero-padded to five digits, so 42 becomes "00042". A longer number keeps
					// its length, and an empty table throws into the catch.
					lnSequencenoNsdl = Convert.ToInt32(tblexport.Rows[0]["SEQUENCENO"]);
					lcSequencenoNsdl = lnSequencenoNsdl.ToString().Trim().PadLeft(5, '0');

					// A non-direct export names the file after DP id and execution date. Direct
					// exports use today's date and vary by format and encryption, and the common
					// format also adds a .csv extension. With a trimmed DP id "ABCDEFGH",
					// Substring(3, 5) yields "DEFGH" and Substring(2, 6) yields "CDEFGH".
					if (tnDirectexport == 0)
					{
						lcExportfile = cstrfilepath + StringTable.Get(167241) + lcPreviousdpid.Trim() + "_" + tdExecutiondate.ToString("dd-MM-yy") + "_" + lcSequencenoNsdl;
					}
					else if (tnCommonFileformat == 0)
					{
						if (tnEncryptedfile == 0)
						{
							lcExportfile = cstrfilepath + StringTable.Get(73236) + lcPreviousdpid.Trim() + lcPreviousclid.Trim() + "_" + DateTime.Now.ToString("dd-MM-yy") + "_" + lcSequencenoNsdl;
						}
						else
						{
							lcExportfile = cstrfilepath + StringTable.Get(167248) + lcPreviousdpid.Trim().Substring(3, 5) + "_" + DateTime.Now.ToString("dd-MM-yy") + "_" + lcSequencenoNsdl;
						}
					}
					else
					{
						if (tnEncryptedfile == 0)
						{
							lcExportfile = cstrfilepath + StringTable.Get(73236) + lcPreviousdpid.Trim() + lcPreviousclid.Trim() + "_" + DateTime.Now.ToString("dd-MM-yy") + StringTable.Get(167257) + lcPreviousdpid.Trim().Substring(2, 6) + StringTable.Get(23948) + DateTime.Now.ToString(StringTable.Get(167276)) + StringTable.Get(23948) + lcSequencenoNsdl + ".csv";
						}
						else
						{
							lcExportfile = cstrfilepath + StringTable.Get(167248) + lcPreviousdpid.Trim().Substring(3, 5) + "_" + DateTime.Now.ToString("dd-MM-yy") + StringTable.Get(167257) + lcPreviousdpid.Trim().Substring(2, 6) + StringTable.Get(23948) + DateTime.Now.ToString(StringTable.Get(167276)) + StringTable.Get(23948) + lcSequencenoNsdl + ".csv";
						}
					}
					// A failed delete only records a warning. The StreamWriter constructor below
					// then creates or overwrites the file, and it throws if the file is still
					// locked.
					try
					{
						if (File.Exists(lcExportfile))
						{
							File.Delete(lcExportfile);
						}
					}
					catch (Exception)
					{
						loLdcommon.gcWarningmessage = "Cannot create/delete this file" + lcExportfile + "";
					}

					objStreamWriter = new StreamWriter(lcExportfile);
					loDatarow = tblfilemailid.NewRow();
					loDatarow["FILENAME"] = lcExportfile;
					tblfilemailid.Rows.Add(loDatarow);

					Convert.ToInt16(tblDataTable.Rows[0][StringTable.Get(173089)]);
					// From here on, splits compare against this client id column of row 0, even if
					// the file name used the other column pair.
					lcPreviousclid = Convert.ToString(tblDataTable.Rows[0][StringTable.Get(23289)]);
					lnExchangerefno = Convert.ToInt32(tblDataTable.Rows[0]["EXCHANGEREFERENCENO"]);
					// The exchange reference number is zero-padded to six digits, so 123 becomes
					// "000123".
					lcExchangerefno = lnExchangerefno.ToString().Trim().PadLeft(6, '0');

					// The header line takes DP id characters 3 to 8, the reference and sequence
					// numbers and the execution date. A direct export writes it without a line
					// break but with a suffix, and the common format writes a fixed header line
					// instead.
					if (tnCommonFileformat == 0)
					{
						if (tnDirectexport == 0)
						{
							objStreamWriter.WriteLine(lcPreviousdpid.Substring(2, 6) + StringTable.Get(63582) + lcExchangerefno + lcSequencenoNsdl + tdExecutiondate.ToString("dd-MM-yy"));
						}
						else
						{
							objStreamWriter.Write(lcPreviousdpid.Substring(2, 6) + StringTable.Get(63582) + lcExchangerefno + lcSequencenoNsdl + tdExecutiondate.ToString("dd-MM-yy") + StringTable.Get(63595));
						}
					}
					else
					{
						objStreamWriter.WriteLine(StringTable.Get(73347));
					}

					// Line numbers restart at 1 in each file and appear only in the common CSV
					// layout.
					lnLineno = 1;

					for (int j = 0; j <= tblDataTable.Rows.Count - 1; j++)
					{
						// A new file starts whenever the client id differs from the previous
						// row's, so rows for one client go to one file only if they are adjacent.
						// For example, client ids A, A, B produce two files.
						if (lcPreviousclid != Convert.ToString(tblDataTable.Rows[j][StringTable.Get(23289)]))
						{
							if (objStreamWriter != null)
							{
								objStreamWriter.Close();
								// i is not reset per file, so the row figure reported here is
								// cumulative across all files of this section.
								loLdcommon.setUserImportFilesstat(tdExecutiondate, "External Pledge", lcExportfile, tcExchangecode, "", 0, count, i, new FileInfo(lcExportfile).Length, File.GetLastWriteTime(lcExportfile), 0, 0);
							}

							tblexport = new DataTable();
							lcstring = "SELECT SEQUENCENO FROM EXCHANGEREFERENCENUMBER";
							loLdcommon.moDataadapter = new OracleDataAdapter(lcstring, loLdcommon.gcConn);
							loLdcommon.moDataadapter.Fill(tblexport);
							lnSequencenoNsdl = Convert.ToInt32(tblexport.Rows[0]["SEQUENCENO"]);
							lcSequencenoNsdl = lnSequencenoNsdl.ToString().Trim().PadLeft(5, '0');
							// The client id is updated before the file name is built, so the
							// non-encrypted names carry the new client.
							lcPreviousclid = Convert.ToString(tblDataTable.Rows[j][StringTable.Get(23289)]);

							if (tnDirectexport == 0)
							{
								lcExportfile = cstrfilepath + StringTable.Get(167241) + lcPreviousdpid.Trim() + "_" + tdExecutiondate.ToString("dd-MM-yy") + "_" + lcSequencenoNsdl;
							}
							else if (tnCommonFileformat == 0)
							{
								if (tnEncryptedfile == 0)
								{
									lcExportfile = cstrfilepath + StringTable.Get(73236) + lcPreviousdpid.Trim() + lcPreviousclid.Trim() + "_" + DateTime.Now.ToString("dd-MM-yy") + "_" + lcSequencenoNsdl;
								}
								else
								{
									lcExportfile = cstrfilepath + StringTable.Get(167248) + lcPreviousdpid.Trim().Substring(3, 5) + "_" + DateTime.Now.ToString("dd-MM-yy") + "_" + lcSequencenoNsdl;
								}
							}
							else
							{
								if (tnEncryptedfile == 0)
								{
									lcExportfile = cstrfilepath + StringTable.Get(73236) + lcPreviousdpid.Trim() + lcPreviousclid.Trim() + "_" + DateTime.Now.ToString("dd-MM-yy") + StringTable.Get(167257) + lcPreviousdpid.Trim().Substring(2, 6) + StringTable.Get(23948) + DateTime.Now.ToString(StringTable.Get(167276)) + StringTable.Get(23948) + lcSequencenoNsdl + ".csv";
								}
								else
								{
									lcExportfile = cstrfilepath + StringTable.Get(167248) + lcPreviousdpid.Trim().Substring(3, 5) + "_" + DateTime.Now.ToString("dd-MM-yy") + StringTable.Get(167257) + lcPreviousdpid.Trim().Substring(2, 6) + StringTable.Get(23948) + DateTime.Now.ToString(StringTable.Get(167276)) + StringTable.Get(23948) + lcSequencenoNsdl + ".csv";
								}
							}

							try
							{
								if (File.Exists(lcExportfile))
								{
									File.Delete(lcExportfile);
								}
							}
							catch (Exception)
							{
								loLdcommon.gcWarningmessage = "Cannot create/delete this file" + lcExportfile + "";
							}

							objStreamWriter = new StreamWriter(lcExportfile);
							loDatarow = tblfilemailid.NewRow();
							loDatarow["FILENAME"] = lcExportfile;
							tblfilemailid.Rows.Add(loDatarow);

							lnExchangerefno = Convert.ToInt32(tblDataTable.Rows[j]["EXCHANGEREFERENCENO"]);
							lcExchangerefno = lnExchangerefno.ToString().Trim().PadLeft(6, '0');

							if (tnCommonFileformat == 0)
							{
								if (tnDirectexport == 0)
								{
									objStreamWriter.WriteLine(lcPreviousdpid.Substring(2, 6) + StringTable.Get(63582) + lcExchangerefno + lcSequencenoNsdl + tdExecutiondate.ToString("dd-MM-yy"));
								}
								else
								{
									objStreamWriter.Write(lcPreviousdpid.Substring(2, 6) + StringTable.Get(63582) + lcExchangerefno + lcSequencenoNsdl + tdExecutiondate.ToString("dd-MM-yy") + StringTable.Get(63595));
								}
							}
							else
							{
								objStreamWriter.WriteLine(StringTable.Get(73347));
							}
							lnLineno = 1;
							Convert.ToInt16(tblDataTable.Rows[j][StringTable.Get(173089)]);
							lcPreviousclid = Convert.ToString(tblDataTable.Rows[j][StringTable.Get(23289)]);
						}

						lcEmailid = Convert.ToString(tblExchangeparam.Rows[0]["EMAILID"]).PadRight(8, ' ');
						// The quantity is formatted from the row's numeric value using a
						// string-table format string, then trimmed.
						lcQuantity = string.Format(StringTable.Get(63598), Convert.ToDouble(tblDataTable.Rows[j][StringTable.Get(167370)])).Trim();
						lcReferenceno = tblDataTable.Rows[j][StringTable.Get(167397)].ToString().Trim().PadRight(16, ' ');

						// One sequence number is added per written row, keeping this list in step
						// with the holder and reference lists.
						loSequencenoList.Add(Convert.ToInt64(lcSequencenoNsdl));

						if (tnCommonFileformat == 0)
						{
							lcPledgerecord = "1" + Convert.ToString(tblDataTable.Rows[j][StringTable.Get(167509)]).Trim() + StringTable.Get(173149) + Convert.ToString(tblDataTable.Rows[j][StringTable.Get(168135)]).Trim() + StringTable.Get(173240) + Convert.ToString(tblDataTable.Rows[j][StringTable.Get(167186)]).Trim() + Convert.ToString(tblDataTable.Rows[j][StringTable.Get(167197)]).Trim() + StringTable.Get(167709) + Convert.ToString(tblDataTable.Rows[j][StringTable.Get(23264)]).Trim() + Convert.ToString(tblDataTable.Rows[j][StringTable.Get(23289)]).Trim() + StringTable.Get(167744) + Convert.ToString(tblDataTable.Rows[j][StringTable.Get(167775)]) + StringTable.Get(173269) + Convert.ToString(tblDataTable.Rows[j][StringTable.Get(167397)]) + StringTable.Get(173306) + lcQuantity + StringTable.Get(173347) + DateTime.Now.ToString(StringTable.Get(168064));
							if (tnDirectPayin == 0)
							{
								if (tnDirectexport == 0)
								{
									objStreamWriter.Write(lcPledgerecord + StringTable.Get(173380));
								}
								else
								{
									objStreamWriter.Write(lcPledgerecord + StringTable.Get(173399));
								}
							}
							else
							{
								objStreamWriter.Write(lcPledgerecord + StringTable.Get(173380));
							}
						}
						else
						{
							objStreamWriter.WriteLine(lcSequencenoNsdl + "," + loLdcommon.gcUserid + ",7S," + lnLineno.ToString().PadLeft(6, '0') + StringTable.Get(134329) + Convert.ToString(tblDataTable.Rows[j][StringTable.Get(167186)]).Trim() + Convert.ToString(tblDataTable.Rows[j][StringTable.Get(167197)]).Trim() + "," + Convert.ToString(tblDataTable.Rows[j][StringTable.Get(167775)]) + "," + lcQuantity + StringTable.Get(134329) + lcPreviousdpid + lcPreviousclid + StringTable.Get(173846) + tdExecutiondate.ToString(StringTable.Get(79290)) + StringTable.Get(173863) + Convert.ToString(tblDataTable.Rows[j][StringTable.Get(168135)]).Trim() + StringTable.Get(174011));
							lnLineno++;
						}
						i = i + 1;
					}

					// Closes and reports the last file, because the loop closes a file only when
					// the next one opens.
					if (objStreamWriter != null)
					{
						objStreamWriter.Close();
						loLdcommon.setUserImportFilesstat(tdExecutiondate, "External Pledge", lcExportfile, tcExchangecode, "", 0, count, i, new FileInfo(lcExportfile).Length, File.GetLastWriteTime(lcExportfile), 0, 0);
					}
				}

				// The second section runs a query chosen by tnGrosslevelRRQ and writes one file
				// per value of the grouping column. With value 1 the file is named
				// "<group>_INP_<dd-MM-yy>.txt"; otherwise the name uses "_INPM_".
				tblexport = new DataTable();
				lcstring = string.Empty;
				lcstring += JoinText(174181, 174222, 174358, 174459, 174562, 174663, 174762, 174843, 174934, 175025,
					175116, 175207, 175298, 175389, 175480, 175571, 175662, 175753, 175846, 175963,
					176064, 176163, 176194);
				if (tnGrosslevelRRQ == 1)
				{
					lcstring += JoinText(176259, 176360, 147191, 176504, 157297, 157410, 157531, 157624, 159310, 176597,
						176682, 176775, 66012, 157709, 176868, 157822, 176909, 157935, 176950, 158048,
						176991, 158161, 177032, 158274, 176950, 158387, 177073, 177114, 159556, 153017,
						159645, 159779, 177175, 177272, 177406, 177481, 177619);
					lcstring = lcstring + StringTable.Get(160724) + loLdcommon.gcFirmnumber + "'";
					lcstring = lcstring + StringTable.Get(160803) + tdExecutiondate.ToString("dd/MM/yyyy") + StringTable.Get(155180);
					lcstring = lcstring + StringTable.Get(177753) + QuoteSqlText(tcPledgordpid) + "'";
					if (tnEntireseries != 1)
					{
						lcstring = lcstring + StringTable.Get(160979) + tnStartserialno.ToString() + StringTable.Get(161050) + tnEndserialno.ToString();
					}
					lcstring += JoinText(172657, 161208, 177822, 177843, 177918, 177971, 178022, 178103, 178188, 178259,
						178326, 178387, 178452, 66012, 157709, 176868, 157822, 176909, 157935, 176950,
						158048, 176991, 158161, 177032, 158274, 176950, 158387, 177073, 178517, 13141,
						178542);
				}
				else
				{
					lcstring += JoinText(176259, 172286, 176360, 147191, 176504, 157297, 157410, 157531, 157624, 176597,
						176682, 176775, 66012, 157709, 176868, 157822, 176909, 157935, 176950, 158048,
						176991, 158161, 177032, 158274, 176950, 158387, 177073, 177114, 159556, 153017,
						159645, 159779, 177175, 177272, 177406, 177481, 177619);
					lcstring = lcstring + StringTable.Get(160724) + loLdcommon.gcFirmnumber + "'";
					lcstring = lcstring + StringTable.Get(160803) + tdExecutiondate.ToString("dd/MM/yyyy") + StringTable.Get(155180);
					lcstring = lcstring + StringTable.Get(172588) + QuoteSqlText(tcPledgordpid) + "'";
					if (tnEntireseries != 1)
					{
						lcstring = lcstring + StringTable.Get(160979) + tnStartserialno.ToString() + StringTable.Get(161050) + tnEndserialno.ToString();
					}
					lcstring += JoinText(172657, 161208, 177822, 177843, 178589, 177918, 177971, 178022, 178103, 178188,
						178259, 178326, 178387, 178452, 66012, 157709, 176868, 157822, 176909, 157935,
						176950, 158048, 176991, 158161, 177032, 158274, 176950, 158387, 177073, 178517,
						13141, 178542);
				}

				loLdcommon.moDataadapter = new OracleDataAdapter(lcstring, loLdcommon.gcConn);
				loLdcommon.moDataadapter.Fill(tblexport);

				// count and i are reset, so statistics for this section's files count only this
				// section's rows.
				count = tblexport.Rows.Count;
				i = 0;
				lcGrosslevel = string.Empty;

				// lcGrosslevel starts empty, so the first row with a different value opens the
				// first file. Each later change closes and reports the previous file before
				// opening the next.
				for (int j = 0; j <= tblexport.Rows.Count - 1; j++)
				{
					if (lcGrosslevel != Convert.ToString(tblexport.Rows[j][StringTable.Get(178702)]))
					{
						if (!string.IsNullOrEmpty(lcGrosslevel))
						{
							objStreamWriter.Close();
							loLdcommon.setUserImportFilesstat(tdExecutiondate, StringTable.Get(178731), lcExportfile, tcExchangecode, "", 0, count, i, new FileInfo(lcExportfile).Length, File.GetLastWriteTime(lcExportfile), 0, 0);
						}

						lcGrosslevel = Convert.ToString(tblexport.Rows[j][StringTable.Get(178702)]);

						if (tnGrosslevelRRQ == 1)
						{
							lcExportfile = cstrfilepath + "\\" + lcGrosslevel + "_INP_" + tdExecutiondate.ToString("dd-MM-yy") + ".txt";
						}
						else
						{
							lcExportfile = cstrfilepath + "\\" + lcGrosslevel + "_INPM_" + tdExecutiondate.ToString("dd-MM-yy") + ".txt";
						}
						try
						{
							if (File.Exists(lcExportfile))
							{
								File.Delete(lcExportfile);
							}
						}
						catch (Exception)
						{
							loLdcommon.gcWarningmessage = "Cannot create/delete this file" + lcExportfile + "";
						}

						objStreamWriter = new StreamWriter(lcExportfile);
						loDatarow = tblfilemailid.NewRow();
						loDatarow["FILENAME"] = lcExportfile;
						tblfilemailid.Rows.Add(loDatarow);
					}

					// Each line starts with the group value, then EMAILID when that value is "INR"
					// or the trimmed OUTPUTPATH otherwise. Three later fields switch on whether a
					// row column equals a string-table value. The non-1 layout adds two more
					// trailing fields.
					if (tnGrosslevelRRQ == 1)
					{
						objStreamWriter.WriteLine(Convert.ToString(tblexport.Rows[j][StringTable.Get(178702)]) + "," + (Convert.ToString(tblexport.Rows[j][StringTable.Get(178702)]) == "INR" ? Convert.ToString(tblExchangeparam.Rows[0]["EMAILID"]) : Convert.ToString(tblExchangeparam.Rows[0]["OUTPUTPATH"]).Trim()) + ",," + Convert.ToString(tblexport.Rows[j][StringTable.Get(178841)]).Trim() + "," + Convert.ToString(tblexport.Rows[j][StringTable.Get(167370)]).Trim() + StringTable.Get(178862) + (Convert.ToString(tblexport.Rows[j][StringTable.Get(178871)]) == StringTable.Get(22542) ? Convert.ToString(tblexport.Rows[j][StringTable.Get(167775)]) : StringTable.Get(178906)) + "," + (Convert.ToString(tblexport.Rows[j][StringTable.Get(178871)]) == StringTable.Get(22542) ? StringTable.Get(178906) : Convert.ToString(tblExchangeparam.Rows[0][StringTable.Get(178911)]) == StringTable.Get(22542) ? Convert.ToString(tblExchangeparam.Rows[0]["EMAILID"]) : Convert.ToString(tblExchangeparam.Rows[0]["OUTPUTPATH"]).Trim()) + "," + (Convert.ToString(tblexport.Rows[j][StringTable.Get(178871)]) == StringTable.Get(22542) ? StringTable.Get(178906) : Convert.ToString(tblexport.Rows[j][StringTable.Get(23102)]).Trim()) + StringTable.Get(178934));
					}
					else
					{
						objStreamWriter.WriteLine(Convert.ToString(tblexport.Rows[j][StringTable.Get(178702)]) + "," + (Convert.ToString(tblexport.Rows[j][StringTable.Get(178702)]) == "INR" ? Convert.ToString(tblExchangeparam.Rows[0]["EMAILID"]) : Convert.ToString(tblExchangeparam.Rows[0]["OUTPUTPATH"]).Trim()) + StringTable.Get(178941) + Convert.ToString(tblexport.Rows[j][StringTable.Get(178841)]).Trim() + "," + Convert.ToString(tblexport.Rows[j][StringTable.Get(167370)]).Trim() + StringTable.Get(178862) + (Convert.ToString(tblexport.Rows[j][StringTable.Get(178871)]) == StringTable.Get(22542) ? Convert.ToString(tblexport.Rows[j][StringTable.Get(167775)]) : StringTable.Get(178906)) + "," + (Convert.ToString(tblexport.Rows[j][StringTable.Get(178871)]) == StringTable.Get(22542) ? StringTable.Get(178906) : Convert.ToString(tblExchangeparam.Rows[0][StringTable.Get(178911)]) == StringTable.Get(22542) ? Convert.ToString(tblExchangeparam.Rows[0]["EMAILID"]) : Convert.ToString(tblExchangeparam.Rows[0]["OUTPUTPATH"]).Trim()) + "," + (Convert.ToString(tblexport.Rows[j][StringTable.Get(178871)]) == StringTable.Get(22542) ? StringTable.Get(178906) : Convert.ToString(tblexport.Rows[j][StringTable.Get(23102)]).Trim()) + StringTable.Get(178862) + Convert.ToString(tblexport.Rows[j][StringTable.Get(168135)]) + "," + Convert.ToString(tblexport.Rows[j][StringTable.Get(178972)]).Trim() + StringTable.Get(178983));
					}
					i = i + 1;
				}

				// With no rows in this section, the writer and file left over from the previous
				// section were already closed and counted.
				if (objStreamWriter != null && count > 0)
				{
					objStreamWriter.Close();
					loLdcommon.setUserImportFilesstat(tdExecutiondate, StringTable.Get(178731), lcExportfile, tcExchangecode, "", 0, count, i, new FileInfo(lcExportfile).Length, File.GetLastWriteTime(lcExportfile), 0, 0);
				}

				// The third section repeats the base query. When tcExchangeoperation trims to
				// "Invocation", that choice selects both the filter fragments and the file-name
				// prefix. Each line holds EMAILID twice, followed by the row's fields.
				tblexport = new DataTable();
				lcstring = string.Empty;
				lcstring += JoinText(174181, 174222, 174358, 174459, 174562, 174663, 174762, 174843, 174934, 175025,
					175116, 175207, 175298, 175389, 175480, 175571, 175662, 175753, 175846, 175963,
					176064, 176163, 176194);
				lcstring += JoinText(176259, 178988, 147191, 157297, 157410, 157531, 157624, 159310, 176597, 176682, 176775);
				if (tcExchangeoperation.Trim() == "Invocation")
				{
					lcstring += JoinText(66012, 157709, 176868, 157822, 176909, 157935, 176950, 158048, 176991, 158161,
						177032, 158274, 176950, 158387, 177073, 177114);
				}
				else
				{
					lcstring += JoinText(66012, 157709, 176868, 157822, 179126, 157935, 179169, 158048, 179212, 158161,
						179255, 158274, 179300, 158387, 177073, 177114);
				}
				lcstring += JoinText(159556, 153017, 159645, 159779, 177175, 177272);
				lcstring = lcstring + StringTable.Get(160724) + loLdcommon.gcFirmnumber + "'";
				lcstring = lcstring + StringTable.Get(160803) + tdExecutiondate.ToString("dd/MM/yyyy") + StringTable.Get(155180);
				lcstring = lcstring + StringTable.Get(177753) + QuoteSqlText(tcPledgordpid) + "'";
				if (tnEntireseries != 1)
				{
					lcstring = lcstring + StringTable.Get(160979) + tnStartserialno.ToString() + StringTable.Get(161050) + tnEndserialno.ToString();
				}
				lcstring += JoinText(172657, 161208, 177822, 177843, 177918, 178022, 178103, 178188, 178259, 178326, 178387, 178452);
				if (tcExchangeoperation.Trim() == "Invocation")
				{
					lcstring += JoinText(66012, 157709, 176868, 157822, 176909, 157935, 176950, 158048, 176991, 158161,
						177032, 158274, 176950, 158387, 177073, 178517);
				}
				else
				{
					lcstring += JoinText(66012, 157709, 176868, 157822, 179126, 157935, 179169, 158048, 179212, 158161,
						179255, 158274, 179300, 158387, 177073, 178517);
				}
				lcstring += JoinText(13141, 179343, 179392);

				loLdcommon.moDataadapter = new OracleDataAdapter(lcstring, loLdcommon.gcConn);
				loLdcommon.moDataadapter.Fill(tblexport);

				count = tblexport.Rows.Count;
				i = 0;
				lcGrosslevel = string.Empty;

				// Grouping works the same way as in the section above: a change in the grouping
				// column closes the current file and opens a new one.
				for (int j = 0; j <= tblexport.Rows.Count - 1; j++)
				{
					if (lcGrosslevel != Convert.ToString(tblexport.Rows[j][StringTable.Get(178702)]))
					{
						if (!string.IsNullOrEmpty(lcGrosslevel))
						{
							objStreamWriter.Close();
							loLdcommon.setUserImportFilesstat(tdExecutiondate, StringTable.Get(178731), lcExportfile, tcExchangecode, "", 0, count, i, new FileInfo(lcExportfile).Length, File.GetLastWriteTime(lcExportfile), 0, 0);
						}

						lcGrosslevel = Convert.ToString(tblexport.Rows[j][StringTable.Get(178702)]);

						if (tcExchangeoperation.Trim() == "Invocation")
						{
							lcExportfile = cstrfilepath + StringTable.Get(179429) + lcGrosslevel + StringTable.Get(23948) + Convert.ToString(tblExchangeparam.Rows[0]["EMAILID"]) + StringTable.Get(23948) + tdExecutiondate.ToString("dd-MM-yy") + ".txt";
						}
						else
						{
							lcExportfile = cstrfilepath + StringTable.Get(179438) + lcGrosslevel + StringTable.Get(23948) + Convert.ToString(tblExchangeparam.Rows[0]["EMAILID"]) + StringTable.Get(23948) + tdExecutiondate.ToString("dd-MM-yy") + ".txt";
						}
						try
						{
							if (File.Exists(lcExportfile))
							{
								File.Delete(lcExportfile);
							}
						}
						catch (Exception)
						{
							loLdcommon.gcWarningmessage = "Cannot create/delete this file" + lcExportfile + "";
						}

						objStreamWriter = new StreamWriter(lcExportfile);
						loDatarow = tblfilemailid.NewRow();
						loDatarow["FILENAME"] = lcExportfile;
						tblfilemailid.Rows.Add(loDatarow);
					}

					objStreamWriter.WriteLine(Convert.ToString(tblExchangeparam.Rows[0]["EMAILID"]) + "," + Convert.ToString(tblExchangeparam.Rows[0]["EMAILID"]) + "," + Convert.ToString(tblexport.Rows[j][StringTable.Get(23102)]) + StringTable.Get(79285) + Convert.ToString(tblexport.Rows[j][StringTable.Get(167775)]).Trim() + "," + Convert.ToString(tblexport.Rows[j][StringTable.Get(167370)]).Trim() + StringTable.Get(179451));
					i = i + 1;
				}

				// With no rows in this section, the last writer was already closed and reported by
				// an earlier section, which the count check skips.
				if (objStreamWriter != null && count > 0)
				{
					objStreamWriter.Close();
					loLdcommon.setUserImportFilesstat(tdExecutiondate, StringTable.Get(178731), lcExportfile, tcExchangecode, "", 0, count, i, new FileInfo(lcExportfile).Length, File.GetLastWriteTime(lcExportfile), 0, 0);
				}

				// This interim message is overwritten by the final status a few lines below.
				loLdcommon.gcErrormessage = "Export PledgeOut Succeeded...";

				// The lists hold one entry per main-query row, and an empty result returned
				// earlier, so this block always runs and the transaction always begins here.
				if (tcHoldernumberList.Count > 0)
				{
					loSqlTransaction = loLdcommon.gcConn.BeginTransaction();
					loOraclecmd.Transaction = loSqlTransaction;
					// The managed Oracle command binds parameters by position unless BindByName is
					// set. The Add order is therefore what matters: sequence numbers first, then
					// holder numbers, then exchange reference numbers.
					OracleParameter loParameter1 = new OracleParameter("holdernumber", OracleDbType.NChar);
					OracleParameter loParameter2 = new OracleParameter("CLID", OracleDbType.NChar);
					OracleParameter loParameter3 = new OracleParameter("exchangecode", OracleDbType.NChar);
					lcstring = StringTable.Get(169294);
					lcstring += StringTable.Get(169343);
					lcstring = lcstring + StringTable.Get(169404) + loLdcommon.gcUserid + StringTable.Get(169459);
					lcstring += StringTable.Get(169466);
					lcstring += StringTable.Get(169529);
					lcstring = lcstring + StringTable.Get(169594) + loLdcommon.gcFirmnumber + "'";
					lcstring += StringTable.Get(169671);
					lcstring += StringTable.Get(169784);
					lcstring += StringTable.Get(169909);

					loOraclecmd.CommandText = lcstring;
					// With array binding the statement runs once per array element in a single
					// call, so three rows mean three executions, and every bound array must hold
					// that many elements.
					loOraclecmd.ArrayBindCount = tcHoldernumberList.Count;
					loOraclecmd.Parameters.Clear();
					loOraclecmd.Parameters.Add(loParameter3).Value = loSequencenoList.ToArray();
					loOraclecmd.Parameters.Add(loParameter1).Value = tcHoldernumberList.ToArray();
					loOraclecmd.Parameters.Add(loParameter2).Value = tcExchangerefnoList.ToArray();
					loOraclecmd.ExecuteNonQuery();

					// The second update binds the same three arrays in the same order within the
					// same transaction.
					lcstring = StringTable.Get(169994);
					lcstring += StringTable.Get(169343);
					lcstring = lcstring + StringTable.Get(169404) + loLdcommon.gcUserid + StringTable.Get(169459);
					lcstring += StringTable.Get(169466);
					lcstring += StringTable.Get(169529);
					lcstring = lcstring + StringTable.Get(170047) + loLdcommon.gcFirmnumber + "'";
					lcstring += StringTable.Get(170128);
					lcstring += StringTable.Get(170245);
					lcstring += StringTable.Get(170375);

					loOraclecmd.CommandText = lcstring;
					loOraclecmd.ArrayBindCount = tcHoldernumberList.Count;
					loOraclecmd.Parameters.Clear();
					loOraclecmd.Parameters.Add(loParameter3).Value = loSequencenoList.ToArray();
					loOraclecmd.Parameters.Add(loParameter1).Value = tcHoldernumberList.ToArray();
					loOraclecmd.Parameters.Add(loParameter2).Value = tcExchangerefnoList.ToArray();
					loOraclecmd.ExecuteNonQuery();

					loParameter1?.Dispose();
					loParameter3?.Dispose();
					loParameter2?.Dispose();

					loParameter1 = null;
					loParameter3 = null;
					loParameter2 = null;
				}

				// Both updates commit together. An exception before this point reaches the catch,
				// which rolls them back, but files already written stay on disk.
				if (loSqlTransaction != null)
				{
					loSqlTransaction.Commit();
				}

				loSqlTransaction?.Dispose();
				loSqlTransaction = null;

				loOraclecmd.Parameters.Clear();
				loOraclecmd?.Dispose();
				loOraclecmd = null;

				loLdcommon.gcErrormessage = StringTable.Get(170464);

				// The table is copied before disposal so the caller's table does not depend on the
				// disposed one.
				tblOutExportpledge = tblDataTable.Copy();

				objStreamWriter?.Dispose();
				objStreamWriter = null;

				tblDataTable?.Dispose();
				tblDataTable = null;

				tblExchangeparam?.Dispose();
				tblExchangeparam = null;

				tblexport?.Dispose();
				tblexport = null;

				lcstring = null;

				loDatarow = null;

				tcHoldernumberList?.Clear();
				tcExchangerefnoList?.Clear();
				loSequencenoList?.Clear();

				tcHoldernumberList = null;
				tcExchangerefnoList = null;
				loSequencenoList = null;

				if (loLdcommon.gcConn.State == ConnectionState.Open)
				{
					loLdcommon.gcConn.Close();
				}

				return tblfilemailid;
			}
			catch (Exception ex)
			{
				// The line number is extracted only when the stack trace matches a string-table
				// pattern at a position past its start; otherwise it stays 0.
				int lnErrorLineNo = 0;
				if (System.Text.RegularExpressions.Regex.IsMatch(ex.StackTrace, StringTable.Get(52324)))
				{
					if (System.Text.RegularExpressions.Regex.Match(ex.StackTrace, StringTable.Get(52324)).Index > 0)
					{
						// The line number is the digits after the first ":line "; it stays 0 when
						// there are none.
						int.TryParse(System.Text.RegularExpressions.Regex.Match(ex.StackTrace, @":line (\d+)").Groups[1].Value, out lnErrorLineNo);
					}
				}

				loLdcommon.gcErrormessage = StringTable.Get(52335) + ex.Message + Environment.NewLine + StringTable.Get(52382) + MethodBase.GetCurrentMethod().Name + ",Line :" + lnErrorLineNo.ToString();
				loLdcommon.WriteToErrorLog("View Error files", ex.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid, lcstrerrorMessagelog);

				// Rolls back only when the updates had begun; earlier failures have no transaction
				// to undo.
				if (loSqlTransaction != null)
				{
					loSqlTransaction.Rollback();
				}

				if (loLdcommon.gcConn.State == ConnectionState.Open)
				{
					loLdcommon.gcConn.Close();
				}

				// Closes any half-written file so its handle is released; the file itself remains
				// on disk.
				if (objStreamWriter != null)
				{
					objStreamWriter.Close();
				}

				objStreamWriter?.Dispose();
				objStreamWriter = null;

				return null;
			}
			finally
			{
				// Runs after every return, including the early ones. It disposes the connection
				// and sets gcConn to null, so the caller must supply a new connection before the
				// next call.
				loOraclecmd?.Dispose();
				loLdcommon.moDataadapter?.Dispose();
				loLdcommon.moDataadapter = null;
				loLdcommon.gcConn?.Dispose();
				loLdcommon.gcConn = null;
			}
		}

		/// <summary>
		/// Concatenates string-table entries in argument order; an empty argument list returns an
		/// empty string.
		/// </summary>
		private static string JoinText(params int[] tnTextIds)
		{
			string lcText = string.Empty;
			foreach (int lnTextId in tnTextIds)
			{
				lcText += StringTable.Get(lnTextId);
			}
			return lcText;
		}

		/// <summary>
		/// Treats null as an empty string and doubles each single quote so the value fits inside a
		/// quoted SQL literal: "A'B" becomes "A''B".
		/// </summary>
		private static string QuoteSqlText(string tcValue)
		{
			return (tcValue ?? string.Empty).Replace("'", "''");
		}
	}
}
