/*
 * Runs one upload pass of a backup. It builds connection strings for a temp queue store (SQL
 * Server or a Jet .mdb) and for a backup catalog, connects through ConnectHSFTP, reads queued rows
 * into objDTtransfer and sends each prepared cache file with FileTransfer. Rows flagged Split are
 * sent part by part from the Split table and are catalogued only after every queried part is
 * recorded. Each outcome is written to row i (ProcessStage, Status, drive IDs) and then to the
 * catalog, patch and temp tables, the counters and the log. BackupProgressStatus is re-read
 * between steps so Cancel and Pause take effect, and ST_TransferStatus ends as Completed,
 * Disconnected or Error.
 */
using Dart.Ftp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows.Forms;
using Xceed.Compression;
using Xceed.Zip;
using Delimon.Win32.IO;
using Dart.PowerTCP.Ftp;

namespace VelreVel
{
    public partial class TransferLibrary
    {
        #region ST_StartTransfer
        /// <summary>
        /// Takes no arguments and returns nothing. Every input comes from members (paths, database
        /// names, credentials, BackupProgressStatus, the ST_ settings), and every result goes back
        /// to members such as ST_TransferStatus, sTransferProgress, ST_FileID, objDTtransfer and
        /// the transfer counters, so a caller reads those after this returns.
        /// </summary>
        private void StartTransfer()
        {
            strVersion = Version;
            lngLogSize = ST_LogSize;
            // strLog is only replaced when ST_LOGFolder is neither null nor empty; otherwise it
            // keeps whatever path it already held. For example, a folder of C:\Logs gives
            // C:\Logs\Transfer.log.
            if(!(((ST_LOGFolder == null))))
            {
                if(!((ST_LOGFolder == "")))
                {
                    strLog = ST_LOGFolder + "\\" + "Transfer.log";
                }
            }
            
            strBackupLog = BackupLogPath;
            string sSubFolder = "";
            string sBBOrigName = "";
            long lngBBCatID = 0;
            // Queue size passed to ST_GetTransDetails. It stays 100 unless FTPQueueLimit is
            // positive, so a limit of 0 or less keeps 100, and a limit of 250 passes 250.
            int intMaxFilQueue = 100;
            string sFileName_ext = "";
            string sSourcePath = "";
            string sOrgFilePath = "";
            int intFileID = 0;
            long lngFilePathID = 0;
            long lngTraOriFileSize = 0;
            long lngTraPrepSize = 0;
            bool bRetryInteg = false;
            // sFilePathforBitBackup keeps the row's Filename and is the key for the objDTpatch
            // lookup during patch bookkeeping; sLastBitType keeps the row's Extension for the same
            // calls.
            string sFilePathforBitBackup = "";
            string sLastBitType = "";
            bool bPlugin = false;
            string sPlugin = "";
            // Verbose tracing throughout this method is gated on strNpLog being exactly True or
            // Trans, an ordinal, case-sensitive string compare. Lines written without that check
            // are logged on every run.
            if (strNpLog == "True" || strNpLog == "Trans")
            WriteLogFile("Calling StartTransfer().", 0, 1);
            string ActiveSQLTempDBConnString = string.Empty;
            string ActiveSQLBackupConnDBConnString = string.Empty;
            DataTable dtsplit = new DataTable();
            // Key used for every query and delete on the Split table: the row's ID for a SQL temp
            // store, or its CatID for an .mdb temp store.
            long lngID = 0;
            string sProcessStage = "";
            string BasePatchName = "";
            int PatchCount = 0;
            int PatchStatus = 0;
            string LastBaseName = "";
            // Set only when a connection attempt fails without a pending Cancel. It blocks the
            // final assignment of Completed, so Disconnected reaches the caller.
            bool bDisconnected = false;
			if(FTPQueueLimit > 0)
			{
				intMaxFilQueue = FTPQueueLimit;
			}
			try
			{
				if (strNpLog == "True" || strNpLog == "Trans")
				{
					WriteLogFile("StartTransfer(). --> 1.1", 0, 1);
				}
				// Temp queue connection. It uses integrated security by default and switches to a
				// SQL login only when both SQLUserName and SQLPassword are non-empty. Conn_Timeout
				// is appended unchanged to the end in both forms.
				if (IsSQLTempDatabase)
				{
					ActiveSQLTempDBConnString = "Server=" + SQLServerName + ";Integrated security=SSPI;database=" + SqlTempDatabaseName + Conn_Timeout;
					if (!string.IsNullOrEmpty(SQLUserName) && !string.IsNullOrEmpty(SQLPassword))
					ActiveSQLTempDBConnString = "Server=" + SQLServerName + ";database=" + SqlTempDatabaseName + ";uid=" + SQLUserName + ";pwd=" + SQLPassword + ";Trusted_Connection=False" + Conn_Timeout;
					// Only the SQL case is copied into the member of the same name. The split
					// branch reads that member when it queries the Split table on SQL, while every
					// other call in this method uses the local.
					this.ActiveSQLTempDBConnString = ActiveSQLTempDBConnString;
				}
				else
				{
					// .mdb temp case: a Jet OLE DB string pointing at SR_TempDBLocation joined
					// with SR_TempDBName through AppendBS.
					ActiveSQLTempDBConnString = "Provider=Microsoft.Jet.Oledb.4.0; Data Source=" + AppendBS(SR_TempDBLocation) + SR_TempDBName + "; Mode=16";
				}

				// Backup catalog connection. DBType 0 selects a Jet .mdb at MDBPath and MDBName.
				// Any other value selects the RBBACKUP database on SQLServerName, with the same
				// credential rule as the temp string.
				if (DBType == 0)
				{
					ActiveSQLBackupConnDBConnString = "Provider=Microsoft.Jet.Oledb.4.0; Data Source=" + AppendBS(MDBPath) + MDBName + "; Mode=16";
				}
				else
				{
					ActiveSQLBackupConnDBConnString = "Server=" + SQLServerName + ";Integrated security=SSPI;database=RBBACKUP" + Conn_Timeout;
					if (!string.IsNullOrEmpty(SQLUserName) && !string.IsNullOrEmpty(SQLPassword))
						ActiveSQLBackupConnDBConnString = "Server=" + SQLServerName + ";database=RBBACKUP;uid=" + SQLUserName + ";pwd=" + SQLPassword + ";Trusted_Connection=False" + Conn_Timeout;
				}
				// UpdateDBTemp_SQL is later called with SQLBTempConnString, so for a SQL temp
				// store that member holds the catalog string built just above. For an .mdb temp
				// store, ST_DBTempConnString is used instead and this member is left as it was.
				if(IsSQLTempDatabase)
				SQLBTempConnString = ActiveSQLBackupConnDBConnString;


				// A Cancel raised before the pass starts closes out the temp data through
				// UpdateDBTemp_* and reports Completed when that call returns true. It does not
				// return, though: the connection and queue read below still run, and the row loop
				// then stops on its first row when it sees Cancel again.
				if (BackupProgressStatus == "Cancel")
				{
				    if (IsSQLTempDatabase)
                    {
						if (UpdateDBTemp_SQL(SQLBTempConnString, true) == true)
						{
							ST_TransferStatus = "Completed";
						}
					}
                    else
                    {
						if (UpdateDBTemp_MDB(ST_DBTempConnString, true) == true)
						{
							ST_TransferStatus = "Completed";
						}
					}					
				}

				if (strNpLog == "True" || strNpLog == "Trans")
				{
					WriteLogFile("StartTransfer(). --> 1.2", 0, 1);
				}
				// A successful connection leads to reading the queue. On failure, objDTtransfer is
				// set to null so all row processing below is skipped.
				if (ConnectHSFTP() == true)
				{
				    // When no login record ID is held yet, one is obtained by a round trip of
				    // %session$info.ini. The local file is sent, downloaded back under the same
				    // name and its Session/RcdID value read. A false return at either step leaves
				    // ST_LoginRcdID unchanged, and the transfer carries on regardless.
				    if (sLoginRcdID.Trim()=="")
				    {
				        string sSessionID = "";
				        var ini_SessionIDPath = new INIFile(AppendBS(MDBPath) + "%session$info.ini");
				        if(SendSessionInfo(AppendBS(MDBPath) + "%session$info.ini","%session$info.ini"))
				        {
				            if(DownloadSessionInfo("%session$info.ini",AppendBS(MDBPath) + "%session$info.ini"))
				            {
				                sSessionID =ini_SessionIDPath.IniReadValue("Session", "RcdID");
				                if (!string.IsNullOrEmpty(sSessionID))
				                {
                                    ST_LoginRcdID = sSessionID;
				                    WriteLogFile("RCDProcess(). --> RCDID : " + sSessionID,3,1);
				                    // Writes the ID it just read back into the local INI under
				                    // Session/RcdID, and it has already been copied into
				                    // ST_LoginRcdID.
				                    ini_SessionIDPath.IniWriteValue("Session", "RcdID", sSessionID.ToString());
				                }
				            }
				        }
				    }

					// ST_GetTransDetails takes the queue size plus the .mdb location and name, and
					// the SQL case passes empty strings for those. When the .mdb file does not
					// exist, objDTtransfer is not assigned here and keeps its current value.
					if (IsSQLTempDatabase)
					{
						objDTtransfer = ST_GetTransDetails(intMaxFilQueue, "", "");
					}
					else
					{
						if (System.IO.File.Exists(AppendBS(SR_TempDBLocation) + SR_TempDBName) == true)
							objDTtransfer = ST_GetTransDetails(intMaxFilQueue, SR_TempDBLocation, SR_TempDBName);
					}

				}
				else
				{
					// Connection failed. A pending Cancel still closes the temp data out as
					// Completed. Any other state reports Disconnected and sets bDisconnected, so
					// the end of the method keeps that status.
					if (BackupProgressStatus == "Cancel")
					{
					    if (IsSQLTempDatabase)
                        {
							if (UpdateDBTemp_SQL(SQLBTempConnString, true) == true)
							{
								ST_TransferStatus = "Completed";
							}
						}
                        else
                        {
							if (UpdateDBTemp_MDB(ST_DBTempConnString, true) == true)
							{
								ST_TransferStatus = "Completed";
							}
						}
					}
					else
					{
						ST_TransferStatus = "Disconnected";
						bDisconnected = true;
					}
					objDTtransfer = null;
				}

				if (strNpLog == "True" || strNpLog == "Trans")
				{
					WriteLogFile("StartTransfer(). --> 1.3", 0, 1);
				}
				// Everything below needs at least one queued row. A null or empty table goes
				// straight to the disposal and the final status.
				if ((objDTtransfer != null) && (objDTtransfer.Rows.Count > 0))
				{
					if (strNpLog == "True" || strNpLog == "Trans")
					{
						WriteLogFile("StartTransfer(). --> 2.1", 0, 1);
					}

					// Diagnostic pass only: it logs every queued row before any transfer starts.
					// It writes into the same locals the main loop uses, but the main loop
					// reassigns each of them for every row. The path checked here is SR_TemPath
					// plus StoreName without the SubFolder segment, so its File Exists result can
					// differ from the path the main loop actually uses.
					if (strNpLog == "True" || strNpLog == "Trans")
					{
						for (int ixnew = 0; ixnew < objDTtransfer.Rows.Count; ixnew++)  
						{
							sSourcePath = AppendBS(SR_TemPath) + objDTtransfer.Rows[ixnew]["StoreName"].ToString();
							intFileID = Convert.ToInt32(objDTtransfer.Rows[ixnew]["ID"].ToString());
							lngTraOriFileSize = Convert.ToInt64(objDTtransfer.Rows[ixnew]["OrigSize"].ToString());
							lngTraPrepSize = Convert.ToInt64(objDTtransfer.Rows[ixnew]["PrepSize"].ToString());
							sOrgFilePath = Convert.ToString(objDTtransfer.Rows[ixnew]["Filename"].ToString());

							if (string.IsNullOrEmpty(objDTtransfer.Rows[ixnew]["BBOrigName"].ToString()))
							{
								sBBOrigName = "";
							}
							else
							{
								sBBOrigName = Convert.ToString(objDTtransfer.Rows[ixnew]["BBOrigName"].ToString());
							}

							if (string.IsNullOrEmpty(objDTtransfer.Rows[ixnew]["BBCatID"].ToString()))
							{
								lngBBCatID = 0;
							}
							else
							{
								lngBBCatID = Convert.ToInt64(objDTtransfer.Rows[ixnew]["BBCatID"].ToString());
							}

							sProcessStage = Convert.ToString(objDTtransfer.Rows[ixnew]["ProcessStage"].ToString());
							lngFilePathID = Convert.ToInt64(objDTtransfer.Rows[ixnew]["LPathID"].ToString());

							sFilePathforBitBackup = Convert.ToString(objDTtransfer.Rows[ixnew]["Filename"].ToString());
							sLastBitType = Convert.ToString(objDTtransfer.Rows[ixnew]["Extension"].ToString());


							WriteLogFile("StartTransfer(). --> sProcessStage : " + sProcessStage, 0, 1);
							WriteLogFile("StartTransfer(). --> objDTtransfer.Rows.Count : " + objDTtransfer.Rows.Count.ToString(), 0, 1);
							WriteLogFile("StartTransfer(). --> sSourcePath : " + sSourcePath.ToString() + " (FileID : " + intFileID.ToString() + ")", 0, 1);
							WriteLogFile("StartTransfer(). --> sorgFilePath : " + sOrgFilePath.ToString() + " - (Orig Size : " + lngTraOriFileSize.ToString() + ") - (Prep Size : " + lngTraPrepSize.ToString() + ")", 0, 1);
							if (System.IO.File.Exists(sSourcePath) == true)
								WriteLogFile("StartTransfer(). --> File Exists : TRUE", 0, 1);
							else
								WriteLogFile("StartTransfer(). --> File Exists : FALSE", 0, 1);
						}
					}

					if (strNpLog == "True" || strNpLog == "Trans")
					{
						WriteLogFile("StartTransfer(). --> 2.2", 0, 1);
					}

					// Patch details for bit backup are read once per pass into objDTpatch and
					// later filtered by FileName for each transferred row. For an .mdb temp store
					// they are only read when the .mdb file exists.
					if (IsSQLTempDatabase)
					{
						objDTpatch = ST_GetPatchDetails("","");
					}
                    else
                    {
						if (System.IO.File.Exists(AppendBS(SR_TempDBLocation) + SR_TempDBName) == true)
							objDTpatch = ST_GetPatchDetails(SR_TempDBLocation, SR_TempDBName);
					}


					// Main row loop. Several paths set objDTtransfer to null on Cancel, and each
					// of them must also leave this loop with break. Without that, the loop
					// condition would read Rows on a null table and throw.
					for (int i = 0; i < objDTtransfer.Rows.Count; i++)
					{
						if (strNpLog == "True" || strNpLog == "Trans")
						{
							WriteLogFile("StartTransfer(). --> 3.1", 0, 1);
						}
						// Reset for every row. It decides whether the catalog insert, the
						// archive-bit reset and the patch updates run for this row.
						IsFileTransferred = false;
                        // Logged at level 3 for every row, whatever strNpLog holds.
                        WriteLogFile("StartTransfer(). --> BackupProgressStatus : " + BackupProgressStatus.ToString(), 3, 1);
						// Cancel abandons the remaining rows. The temp data is closed out through
						// UpdateDBTemp_*, Completed is set when that call returns true, and the
						// loop ends.
						if (BackupProgressStatus == "Cancel")
						{
							i = 0;
							objDTtransfer = null;
							if (IsSQLTempDatabase)
                            {
								if (UpdateDBTemp_SQL(SQLBTempConnString, true) == true)
								{
									ST_TransferStatus = "Completed";
								}
							}
							else
                            {
								if (UpdateDBTemp_MDB(ST_DBTempConnString, true) == true)
								{
									ST_TransferStatus = "Completed";
								}
							}
							break;
						}
						
						// Pause steps i back so that the loop's increment lands on the same row
						// again, for example 4 becomes 3 and then 4. The loop keeps re-reading
						// BackupProgressStatus this way until it changes, with no wait between
						// checks in this method.
						if (BackupProgressStatus == "Pause")
						{
							i--;
						}
						else
						{
							if (strNpLog == "True" || strNpLog == "Trans")
							{
								WriteLogFile("StartTransfer(). --> 4.1", 0, 1);
							}

							// The connection is confirmed or re-established before every row. On
							// failure the loop ends. With Cancel pending, Completed is set
							// whatever UpdateDBTemp_* returns; otherwise the status is
							// Disconnected and bDisconnected is set.
							if (ConnectHSFTP() == true)
							{
							}
							else
							{
								if (BackupProgressStatus == "Cancel")
								{
									if (IsSQLTempDatabase)
									{
										if (UpdateDBTemp_SQL(SQLBTempConnString, true) == true)
										{
										}
									}
									else
									{
										if (UpdateDBTemp_MDB(ST_DBTempConnString, true) == true)
										{
										}
									}
									ST_TransferStatus = "Completed";
								}
								else
								{
									ST_TransferStatus = "Disconnected";
									bDisconnected = true;
								}
								break;
							}

							// Slashes are stripped from SubFolder before it is used as a path
							// segment, so /set1/ becomes set1 and a/b becomes ab.
							sSubFolder = Convert.ToString(objDTtransfer.Rows[i]["SubFolder"].ToString());
							sSubFolder = sSubFolder.Replace("/", "");
							sFileName_ext = objDTtransfer.Rows[i]["StoreName"].ToString();
							// Local cache path of the prepared file: SR_TemPath, then the cleaned
							// SubFolder, then StoreName, each joined through AppendBS.
							sSourcePath = AppendBS(SR_TemPath)  + AppendBS(sSubFolder) + objDTtransfer.Rows[i]["StoreName"].ToString();
							intFileID = Convert.ToInt32(objDTtransfer.Rows[i]["ID"].ToString());
							lngTraOriFileSize = Convert.ToInt64(objDTtransfer.Rows[i]["OrigSize"].ToString());
							lngTraPrepSize = Convert.ToInt64(objDTtransfer.Rows[i]["PrepSize"].ToString());
							sOrgFilePath = Convert.ToString(objDTtransfer.Rows[i]["Filename"].ToString());

							// An empty BBOrigName or BBCatID column becomes an empty string or 0.
							// Later, a BBCatID above 0 gives a successful row Status 3 instead of
							// 2, and a non-empty BBOrigName stops ResetArchieveBit from running on
							// the original file.
							if (string.IsNullOrEmpty(objDTtransfer.Rows[i]["BBOrigName"].ToString()))
							{
								sBBOrigName = "";
							}
							else
							{
								sBBOrigName = Convert.ToString(objDTtransfer.Rows[i]["BBOrigName"].ToString());
							}

							if (string.IsNullOrEmpty(objDTtransfer.Rows[i]["BBCatID"].ToString()))
							{
								lngBBCatID = 0;
							}
							else
							{
								lngBBCatID = Convert.ToInt64(objDTtransfer.Rows[i]["BBCatID"].ToString());
							}

							if (strNpLog == "True" || strNpLog == "Trans")
							{
								WriteLogFile("StartTransfer() --> sBBOrigName: " + sBBOrigName, 0, 1);
								WriteLogFile("StartTransfer() --> lngBBCatID: " + lngBBCatID, 0, 1);
							}

							// The OneDriveDownloadFileID column may be absent. The exception is
							// swallowed and the ID stays empty. A non-empty ID only changes the
							// verified log lines, which then end with sOneDriveDownloadFileText.
							try
							{
								sOneDriveDownloadFileID = "";
								IsOneDriveDownloadFile = false;
								if (string.IsNullOrEmpty(objDTtransfer.Rows[i]["OneDriveDownloadFileID"].ToString()))
								{
									sOneDriveDownloadFileID = "";
								}
								else
								{
									sOneDriveDownloadFileID = Convert.ToString(objDTtransfer.Rows[i]["OneDriveDownloadFileID"].ToString());
								}
							}
							catch (Exception ex)
							{

							}

							if(!string.IsNullOrEmpty(sOneDriveDownloadFileID))
								IsOneDriveDownloadFile = true;

							if (strNpLog == "True" || strNpLog == "Trans")
							{
								WriteLogFile("StartTransfer() --> sOneDriveDownloadFileID: " + sOneDriveDownloadFileID, 0, 1);
								WriteLogFile("StartTransfer() --> IsOneDriveDownloadFile: " + IsOneDriveDownloadFile.ToString(), 0, 1);
							}
							sProcessStage = Convert.ToString(objDTtransfer.Rows[i]["ProcessStage"].ToString());

							sFilePathforBitBackup = Convert.ToString(objDTtransfer.Rows[i]["Filename"].ToString());
							sLastBitType = Convert.ToString(objDTtransfer.Rows[i]["Extension"].ToString());

							// The patch columns exist only in the SQL temp table, so each read is
							// wrapped in its own try. A missing or unreadable column falls back to
							// an empty or zero value.
							if (ST_BitBackup)
							{
								if (IsSQLTempDatabase)
								{
									try
									{
										BasePatchName = Convert.ToString(objDTtransfer.Rows[i]["BasePatchName"].ToString());
									}
									catch
									{
										BasePatchName = "";
									}
									try
									{
										PatchCount = Convert.ToInt32(objDTtransfer.Rows[i]["PatchCount"].ToString());
									}
									catch
									{
										PatchCount = 0;
									}
									try
									{
										PatchStatus = Convert.ToInt32(objDTtransfer.Rows[i]["PatchStatus"].ToString());
									}
									catch
									{
										PatchStatus = 0;
									}
									try
									{
										LastBaseName = Convert.ToString(objDTtransfer.Rows[i]["LastBaseName"].ToString());
									}
									catch
									{
										LastBaseName = "";
									}
								}
							}

							// Plugin is read twice. bPlugin is true for any non-empty value and
							// suppresses ResetArchieveBit. sPlugin keeps the text so that one
							// specific plugin value can be excluded from the patch bookkeeping. A
							// missing column yields false and an empty string.
							try
							{
								if (string.IsNullOrEmpty(objDTtransfer.Rows[i]["Plugin"].ToString()))
								{
									bPlugin = false;
								}
								else
								{
									bPlugin = true;
								}
							}
							catch (Exception ex)
							{
								bPlugin = false;
							}

							try
							{
								if (string.IsNullOrEmpty(objDTtransfer.Rows[i]["Plugin"].ToString()))
								{
									sPlugin = "";
								}
								else
								{
									sPlugin = objDTtransfer.Rows[i]["Plugin"].ToString();
								}
							}
							catch (Exception ex)
							{
								sPlugin = "";
							}

							// For a positive LPathID, sOrgFilePath is replaced by the
							// ST_GetFileName_256_* lookup for that ID, taken from the .mdb or SQL
							// catalog according to DBType. The same ID is later passed to
							// DeleteLongPath256_* when the row fails. An ID of 0 keeps the
							// Filename column.
							lngFilePathID = Convert.ToInt64(objDTtransfer.Rows[i]["LPathID"].ToString());
							if (lngFilePathID > 0)
							{
								if (DBType == 0)
								{
									sOrgFilePath = ST_GetFileName_256_MDB(ActiveSQLBackupConnDBConnString, lngFilePathID);
								}
								else
								{
									sOrgFilePath = ST_GetFileName_256_SQL(lngFilePathID);
								}
							}

							// ST_OverrideNGTransfer forces every row into stage 5, and only stage
							// 5 sets bRetryInteg. With bRetryInteg false, a failed upload only
							// clears the row's temp entry. With it true, the failure is also
							// counted as not transferred, written to the catalog as an exception
							// record and set on row i as stage 3, status 1.
							if (ST_OverrideNGTransfer)
								sProcessStage = "5";

							if (sProcessStage == "5")
								bRetryInteg = true;
							else
								bRetryInteg = false;

							string sReturn_str = "";
							string sSplitName = string.Empty;
							// Convert.ToBoolean throws for a DBNull in the Split column, and that
							// ends the whole pass in the outer catch with status Error. True
							// selects part-by-part upload from the Split table; false uploads the
							// single cache file.
							if (Convert.ToBoolean(objDTtransfer.Rows[i]["Split"]))
							{
								// lngSplitOrgSiz sums the sizes of parts uploaded so far and is
								// the amount counted as not transferred when the file fails.
								// lngTranscnt counts parts uploaded and recorded. filesToClean
								// lists their store names so they can be deleted from the server
								// when the file is abandoned.
								long lngSplitOrgSiz = 0;
								// bSplit is a member that is set here and not cleared anywhere in
								// this method. The Cancel check after the part loop reads it.
								bSplit = true;
								if (strNpLog == "True" || strNpLog == "Trans")
								WriteLogFile("StartTransfer(). --> 4.2", 0, 1);
								string sSplitFileName = string.Empty;
								long lngSplitCompSize = 0;
								long lngTranscnt = 0;
								List<string> filesToClean = new List<string>();
								string strPathSplit = string.Empty;
								try
								{
									try
									{
										// Parts already marked status 3 in the Split table are
										// excluded from the query, so a later pass only fetches
										// and uploads the parts still pending for this file.
										if (IsSQLTempDatabase)
											lngID = Convert.ToInt64(objDTtransfer.Rows[i]["ID"]);
										else
											lngID = Convert.ToInt64(objDTtransfer.Rows[i]["CatID"]);

										string strQuerySplit = "SELECT * from [Split] Where [status] <> '3' AND [CatID]= " + lngID;
										
										if(IsSQLTempDatabase)
											dtsplit = GetData_TempSQL(this.ActiveSQLTempDBConnString, strQuerySplit, "Split");
										else
											dtsplit = GetData_MDB(SR_TempDBLocation, SR_TempDBName, strQuerySplit, "Split");

										if (strNpLog == "True" || strNpLog == "Trans")
										{
											WriteLogFile("Transfer Split Data : CatID " + lngID.ToString(), 3, 1);
											WriteLogFile("Transfer Split Data : QUERY " + strQuerySplit, 3, 1);
											WriteLogFile("Transfer Split Data : SR_TempDBLocation  " + SR_TempDBLocation, 3, 1);
											WriteLogFile("Transfer Split Data : SR_TempDBName  " + SR_TempDBName, 3, 1);
										}
										// sSplitName is cut back to the folder of the first part,
										// so C:\Temp\parts\data.001 gives C:\Temp\parts; that
										// folder is deleted once the file is catalogued. A name
										// with no backslash makes LastIndexOf return -1, and
										// Substring then throws. The catch below logs that, and
										// the file's parts are skipped.
										if (dtsplit != null && dtsplit.Rows.Count > 0)
										{
											sSplitName = dtsplit.Rows[0]["SplitName"].ToString();
											if (!string.IsNullOrEmpty(sSplitName))
											{
												sSplitName = sSplitName.Substring(0, sSplitName.LastIndexOf("\\"));
												if (strNpLog == "True" || strNpLog == "Trans")
													WriteLogFile("[splittemp] " + sSplitName, 0, 1);
											}
											// Part loop. Each part is uploaded, optionally
											// size-checked with one retry, and marked status 3 in
											// the Split table. Once the count of recorded parts
											// equals the number of queried parts, the file is
											// catalogued inside this loop.
											for (int j = 0; j < dtsplit.Rows.Count; j++)
											{
												// Cancel before a part. After the temp data is
												// closed out, every part already uploaded for this
												// file is deleted from the server, reconnecting
												// first if ftpClnt has dropped; a failed delete is
												// only logged. The break leaves only this loop, and
												// the Cancel check after it then leaves the row
												// loop.
												if (BackupProgressStatus == "Cancel")
												{
													WriteLogFile("Split Cancel Backup..", 3, 1);
													i = 0;
													objDTtransfer = null;
													if (IsSQLTempDatabase)
													{
														if (UpdateDBTemp_SQL(SQLBTempConnString, true) == true)
														{
															foreach (string strFilesToClean in filesToClean)
															{
																try
																{
																	WriteLogFile("Split Cancel Backup.." + strFilesToClean.ToString(), 3, 1);
																	if (ftpClnt.Connected)
																	{
																		ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strFilesToClean);
																		WriteLogFile("Split Cancel Backup.. Deleting File from Server" + strFilesToClean.ToString(), 3, 1);
																	}
																	else
																	{
																		if (ConnectHSFTP() == true)
																		{
																			ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strFilesToClean);
																		}
																	}
																}
																catch (Exception ex)
																{
																	WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1);
																}
															}

															ST_TransferStatus = "Completed";
														}
													}
													else
													{
														if (UpdateDBTemp_MDB(ST_DBTempConnString, true) == true)
														{
															foreach (string strFilesToClean in filesToClean)
															{
																try
																{
																	WriteLogFile("Split Cancel Backup.." + strFilesToClean.ToString(), 3, 1);
																	if (ftpClnt.Connected)
																	{
																		ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strFilesToClean);
																		WriteLogFile("Split Cancel Backup.. Deleting File from Server" + strFilesToClean.ToString(), 3, 1);
																	}
																	else
																	{
																		if (ConnectHSFTP() == true)
																		{
																			ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strFilesToClean);
																		}
																	}
																}
																catch (Exception ex)
																{
																	WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1);
																}
															}

															ST_TransferStatus = "Completed";
														}
													}
													break;
												}
												// Each part is read from the same cache subfolder as
												// whole files, under its own Storename.
												string sLocalPathSplit = AppendBS(SR_TemPath) + AppendBS(sSubFolder) + dtsplit.Rows[j]["Storename"].ToString();
												strPathSplit = AppendBS(SR_TemPath) + AppendBS(sSubFolder);
												if (strNpLog == "True" || strNpLog == "Trans")
												{
													WriteLogFile("Transfer Split Data : [SplitID] " + dtsplit.Rows[j]["SplitID"].ToString(), 3, 1);
													WriteLogFile("Transfer Split Data : [CatID] " + dtsplit.Rows[j]["CatID"].ToString(), 3, 1);
													WriteLogFile("Transfer Split Data : [StoreName] " + dtsplit.Rows[j]["Storename"].ToString(), 3, 1);
													WriteLogFile("Transfer Split Data : [SplitName] " + dtsplit.Rows[j]["SplitName"].ToString(), 3, 1);
													WriteLogFile("Transfer Split Data : [SplitSize] " + dtsplit.Rows[j]["SplitSize"].ToString(), 3, 1);
													WriteLogFile("Transfer Split Data : [CreatedDate] " + dtsplit.Rows[j]["CreatedDate"].ToString(), 3, 1);
													WriteLogFile("Transfer Split Data : [CreatedDate] " + AppendBS(SR_TemPath) + AppendBS(sSubFolder) + dtsplit.Rows[j]["Storename"].ToString(), 3, 1);
												}

												// A missing part abandons the whole file. The else
												// branch at the end of this if deletes the parts
												// already uploaded and marks the row failed.
												if (System.IO.File.Exists(sLocalPathSplit))
												{
													// mlngFileRetryCNT is reset before each upload. The
													// progress text shows the whole file's original size
													// rather than the part size.
													mlngFileRetryCNT = 0;
													ini_Culture = new INIFile(sCulturePath);
													// When sCulturePath is empty, the English text is
													// used. Otherwise, any culture other than English US
													// reads the label from the culture INI and falls
													// back to Transferring when the key is absent.
													if (ini_Culture == null || string.IsNullOrEmpty(sCulturePath))
														sTransferProgress = "Transferring (" + FileSize(lngTraOriFileSize) + ")";
													else
													{
														if (sCulture != "English US")
															sTransferProgress = ini_Culture.IniReadValue("frmZalroVel", "sTransferProgress2", "Transferring") + " (" + FileSize(lngTraOriFileSize) + ")";
														else
															sTransferProgress = "Transferring (" + FileSize(lngTraOriFileSize) + ")";
													}

													// Any leftover BCTransfer.ini in MDBPath is deleted
													// before each upload, and a failed delete is
													// ignored.
													try
													{
														System.IO.File.Delete(AppendBS(MDBPath) + "BCTransfer.ini");
													}
													catch
													{
													}

													// The part size is read from disk, with the
													// SplitSize column used only if the file has gone
													// since the existence check. The same value is
													// passed to FileTransfer as both the prepared and
													// the original size.
													System.IO.FileInfo fileInfo = new System.IO.FileInfo(sLocalPathSplit);

													lngSplitCompSize = fileInfo.Exists ? fileInfo.Length : Convert.ToInt64(dtsplit.Rows[j]["SplitSize"]);
													// Name used in the log lines: the original path plus
													// the part's extension. For example, D:\docs\a.txt
													// with part name a.txt.003 gives D:\docs\a.txt.003.
													sReturn_str = sOrgFilePath + System.IO.Path.GetExtension(dtsplit.Rows[j]["SplitName"].ToString());

													if (FileTransfer(sLocalPathSplit, sSubFolder, dtsplit.Rows[j]["Storename"].ToString(), sOrgFilePath, lngSplitCompSize, bRetryInteg, lngSplitCompSize) == true)
													{
														if (strNpLog == "True" || strNpLog == "Trans")
														{
															int ixcnt = j + 1;
															WriteLogFile("Counters [J+1] " + ixcnt, 3, 1);
															WriteLogFile("Counters [J+1] " + dtsplit.Rows.Count, 3, 1);
														}
														// The part counts as uploaded as soon as
														// FileTransfer succeeds, before any size check. A
														// part that then fails the check is therefore also
														// deleted by the cleanup loops below.
														lngSplitOrgSiz = lngSplitOrgSiz + lngSplitCompSize;
														filesToClean.Add(dtsplit.Rows[j]["Storename"].ToString());

														if (strNpLog == "True" || strNpLog == "Trans")
															WriteLogFile("Start Transfer SplitModule File Transferred Sucessfully..." + sLocalPathSplit, 3, 1);

														// Cancel after a successful part. This is the same
														// close-out and server cleanup as before an upload,
														// and it includes the part just sent.
														if (BackupProgressStatus == "Cancel")
														{
															WriteLogFile("Split Cancel Backup..", 3, 1);
															i = 0;
															objDTtransfer = null;
															if (IsSQLTempDatabase)
															{
																if (UpdateDBTemp_SQL(SQLBTempConnString, true) == true)
																{
																	foreach (string strFilesToClean in filesToClean)
																	{
																		try
																		{
																			WriteLogFile("Split Cancel Backup.." + strFilesToClean.ToString(), 3, 1);
																			if (ftpClnt.Connected)
																			{
																				ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strFilesToClean);
																				WriteLogFile("Split Cancel Backup.. Deleting File from Server" + strFilesToClean.ToString(), 3, 1);
																			}
																			else
																			{
																				if (ConnectHSFTP() == true)
																				{
																					ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strFilesToClean);
																				}
																			}
																		}
																		catch (Exception ex)
																		{
																			WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1);
																		}
																	}

																	ST_TransferStatus = "Completed";
																}
															}
															else
															{
																if (UpdateDBTemp_MDB(ST_DBTempConnString, true) == true)
																{
																	foreach (string strFilesToClean in filesToClean)
																	{
																		try
																		{
																			WriteLogFile("Split Cancel Backup.." + strFilesToClean.ToString(), 3, 1);
																			if (ftpClnt.Connected)
																			{
																				ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strFilesToClean);
																				WriteLogFile("Split Cancel Backup.. Deleting File from Server" + strFilesToClean.ToString(), 3, 1);
																			}
																			else
																			{
																				if (ConnectHSFTP() == true)
																				{
																					ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strFilesToClean);
																				}
																			}
																		}
																		catch (Exception ex)
																		{
																			WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1);
																		}
																	}

																	ST_TransferStatus = "Completed";
																}
															}
															break;
														}

														// Server check: VerifyServer returns the remote
														// size, which is compared with the local part size.
														// A larger remote file is deleted before the single
														// retry; a smaller one is retried without a delete.
														// For example, local 1,048,576 against remote
														// 1,050,000 deletes and retries, while remote
														// 500,000 retries only.
														if (ST_VerifyFileinServer == true)
														{
															sSplitFileName = dtsplit.Rows[j]["Storename"].ToString();
															long lngFileSize = 0;
															lngFileSize = VerifyServer(AppendFS(sFTPDirectory, sSubFolder) + sSplitFileName, 0);
															if (lngFileSize != lngSplitCompSize)
															{
																if (strNpLog == "True" || strNpLog == "Trans")
																{
																	WriteLogFile("Start Transfer SplitModule File Size [lngFileSize] ..." + lngFileSize.ToString(), 3, 1);
																	WriteLogFile("Start Transfer SplitModule File Size [lngSplitCompSize] ..." + lngSplitCompSize.ToString(), 3, 1);
																}
																if (lngFileSize > lngSplitCompSize)
																{
																	try
																	{
																		if (ftpClnt.Connected)
																		{
																			ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sSplitFileName);
																		}
																		else
																		{
																			if (ConnectHSFTP() == true)
																				ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sSplitFileName);
																		}
																	}
																	catch (Exception ex)
																	{
																		WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1);
																	}
																}
																WriteLogFile("StartTransfer(). --> Retry filetransfer...", 3, 1);

																// One retry only. If it fails or the size still
																// differs, the file's temp entry and all its Split
																// rows are cleared and the part loop is left.
																// lngTranscnt then never reaches the part count, so
																// nothing is catalogued for this file.
																if (FileTransfer(sLocalPathSplit, sSubFolder, dtsplit.Rows[j]["Storename"].ToString(), sOrgFilePath, lngSplitCompSize, bRetryInteg, lngSplitCompSize) == true)
																{
																	lngFileSize = VerifyServer(AppendFS(sFTPDirectory, sSubFolder) + sSplitFileName, 0);
																	if (lngFileSize != lngSplitCompSize)
																	{
																		IsFileTransferred = false;
																		// The last two arguments, true and lngID, differ
																		// from the whole-file calls, which pass false and 0.
																		ClearCatalogTempforServerTransfer_MDB(ActiveSQLTempDBConnString, intFileID, bRetryInteg, true, lngID);
																		try
																		{
																			string strquery = "Delete from [Split] Where [CatID]=" + lngID;
																			if (Docrudoperation(ActiveSQLTempDBConnString, strquery) == true)
																			{
																				if (strNpLog == "True" || strNpLog == "Trans")
																				{
																					WriteLogFile("Transfer [Split] IsFileTransferred " + IsFileTransferred.ToString(), 3, 1);
																					WriteLogFile("Transfer [Split] query " + strquery, 3, 1);
																					WriteLogFile("Transfer [Split] Status Split temp data cleared sucessfully ", 3, 1);
																				}
																			}
																		}
																		catch(Exception ex)
																		{
																		}
																		// Only a stage 5 row is recorded as a final failure.
																		// Its uploaded parts are removed from the server,
																		// the bytes of the parts sent so far are counted as
																		// not transferred, row i becomes stage 3 with status
																		// 1, and an exception record with code 504 is
																		// written to the catalog.
																		if (bRetryInteg)
																		{
																			WriteLogFile("File is not transferred. FileName : " + sFileName_ext.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes)", 0, 1);
																			WriteLogFile("FILE INTEGRITY VERIFIED FAILED: " + sOrgFilePath.ToString() + " - (Orig.Size: " + lngTraOriFileSize.ToString() + " Bytes)", 0, 0);
																			foreach (string strFilesToClean in filesToClean)
																			{
																				try
																				{
																					if (ftpClnt.Connected)
																						ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strFilesToClean);
																					else
																					{
																						if (ConnectHSFTP() == true)
																							ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strFilesToClean);
																					}
																				}
																				catch (Exception ex)
																				{
																					WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1);
																				}
																			}
																			IncrementFilesNotTransferred(lngSplitOrgSiz);
																			objDTtransfer.Rows[i]["ProcessStage"] = "3";
																			objDTtransfer.Rows[i]["Status"] = 1;
																			WriteLogFile("StartTransfer(). --> State : 2", 3, 1);
																			WriteLogFile("StartTransfer(). --> lngFileSize : " + lngFileSize.ToString(), 3, 1);
																			WriteLogFile("StartTransfer(). --> lngTraPrepSize : " + lngTraPrepSize.ToString(), 3, 1);
																			if (DBType == 0)
																				WriteException_MDB(ActiveSQLBackupConnDBConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE INTEGRITY VERIFIED FAILED.", 504);
																			else
																				WriteException_SQL(ActiveSQLBackupConnDBConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE INTEGRITY VERIFIED FAILED.", 504);
																		}
																		break;
																	}
																	else
																	{
																		// Verified after the retry. The handling is the same
																		// as when the first size check matches.
																		IsFileTransferred = true;
																		try
																		{
																			if (Delimon.Win32.IO.File.Delete(sLocalPathSplit))
																			{
																				WriteLogFile("Split File Deleted from Cache" + sLocalPathSplit, 3, 1);
																			}
																		}
																		catch (Exception ex)
																		{
																		}
																		// Only the last part counts the file. With 3 parts
																		// of 10 MB, j = 0 and j = 1 each add 10 MB to
																		// FTPBytesTransferred, and j = 2 calls
																		// IncrementFilesTransferred with the whole file's
																		// original and prepared sizes. A single-part file is
																		// counted on its only part.
																		if (dtsplit.Rows.Count == 1)
																		{
																			IncrementFilesTransferred(lngTraOriFileSize, lngTraPrepSize);
																		}
																		else
																		{
																			if ((j + 1) == dtsplit.Rows.Count)
																			{
																				IncrementFilesTransferred(lngTraOriFileSize, lngTraPrepSize);
																			}
																			else
																			{
																				FTPBytesTransferred = FTPBytesTransferred + (lngSplitCompSize);
																			}
																		}
																		// Row i is marked stage 4 after every good part, not
																		// just the last. Status is 3 when BBCatID is
																		// positive and 2 otherwise. The drive IDs are copied
																		// from the GoogleDriveFileID and OneDriveFileID
																		// members as they stand after this upload.
																		objDTtransfer.Rows[i]["ProcessStage"] = "4";
																		if (lngBBCatID > 0)
																			objDTtransfer.Rows[i]["Status"] = 3;
																		else
																			objDTtransfer.Rows[i]["Status"] = 2;

																		objDTtransfer.Rows[i]["GoogleDriveFileID"] = GoogleDriveFileID;
																		objDTtransfer.Rows[i]["OneDriveFileID"] = OneDriveFileID;

																		WriteLogFile("STORED as : " + AppendBS(sSubFolder) + sFileName_ext + " - (Comp.Size: " + lngSplitCompSize.ToString() + " Bytes)", 3, 1);
																		WriteLogFile("TRANSFERRED : " + sSourcePath + " - (Orig.Size: " + lngSplitCompSize.ToString() + " Bytes)", 3, 1);
																		WriteLogFile("STORED SIZE: " + sReturn_str + " - (Comp.Size: " + lngSplitCompSize.ToString() + " Bytes)", 2, 0);
																		if (IsOneDriveDownloadFile)
																			WriteLogFile("FILE INTEGRITY VERIFIED: " + sReturn_str + " - (Orig.Size: " + lngSplitCompSize.ToString() + " Bytes)" + sOneDriveDownloadFileText, 1, 0);
																		else
																			WriteLogFile("FILE INTEGRITY VERIFIED: " + sReturn_str + " - (Orig.Size: " + lngSplitCompSize.ToString() + " Bytes)", 1, 0);

																		WriteLogFile("Trans.Size : " + lngFileSize.ToString(), 3, 1);
																		WriteLogFile("File Transferred - [F.ID] = " + intFileID.ToString() + " - [FileName] = " + sOrgFilePath + "[" + mlngFilesTransferred + "] - [Size] = " + lngTraOriFileSize + " - [P.Stage] = " + sProcessStage.ToString(), 3, 1);
																	}
																}
																else
																{
																	// The retry upload itself failed. The same clearing
																	// and, for stage 5, the same failure recording as a
																	// failed size check follow, and then the part loop
																	// ends.
																	IsFileTransferred = false;
																	ClearCatalogTempforServerTransfer_MDB(ActiveSQLTempDBConnString, intFileID, bRetryInteg, true, lngID);
																	try
																	{
																		string strquery = "Delete from [Split] Where [CatID]=" + lngID;
																		if (Docrudoperation(ActiveSQLTempDBConnString, strquery) == true)
																		{
																			if (strNpLog == "True" || strNpLog == "Trans")
																			{
																				WriteLogFile("Transfer [Split] IsFileTransferred " + IsFileTransferred.ToString(), 3, 1);
																				WriteLogFile("Transfer [Split] query " + strquery, 3, 1);
																				WriteLogFile("Transfer [Split] Status Split temp data cleared sucessfully ", 3, 1);
																			}
																		}
																	}
																	catch(Exception ex)
																	{
																	}
																	if (bRetryInteg)
																	{
																		WriteLogFile("StartTransfer(). --> State : 1", 3, 1);
																		WriteLogFile("StartTransfer(). --> lngFileSize : " + lngFileSize.ToString(), 3, 1);
																		WriteLogFile("StartTransfer(). --> lngTraPrepSize : " + lngTraPrepSize.ToString(), 3, 1);
																		IncrementFilesNotTransferred(lngSplitOrgSiz);
																		WriteLogFile("File is not transferred. FileName : " + sFileName_ext.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes)", 0, 1);
																		WriteLogFile("FILE INTEGRITY VERIFIED FAILED: " + sOrgFilePath.ToString() + " - (Orig.Size: " + lngTraOriFileSize.ToString() + " Bytes)", 0, 0);
																		foreach (string strFilesToClean in filesToClean)
																		{
																			try
																			{
																				if (ftpClnt.Connected)
																					ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strFilesToClean);
																				else
																				{
																					if (ConnectHSFTP() == true)
																						ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strFilesToClean);
																				}
																			}
																			catch (Exception ex)
																			{
																				WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1);
																			}
																		}
																		objDTtransfer.Rows[i]["ProcessStage"] = "3";
																		objDTtransfer.Rows[i]["Status"] = 1;
																		if (DBType == 0)
																			WriteException_MDB(ActiveSQLBackupConnDBConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE INTEGRITY VERIFIED FAILED.", 504);
																		else
																			WriteException_SQL(ActiveSQLBackupConnDBConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE INTEGRITY VERIFIED FAILED.", 504);
																	}
																	break;
																}
															}
															else
															{
																// The size matched on the first check, so the part
																// is recorded as good without a retry.
																IsFileTransferred = true;
																try
																{
																	if (Delimon.Win32.IO.File.Delete(sLocalPathSplit))
																	{
																		WriteLogFile("Split File Deleted from Cache" + sLocalPathSplit, 3, 1);
																	}
																}
																catch (Exception ex)
																{
																}
																if (dtsplit.Rows.Count == 1)
																{
																	IncrementFilesTransferred(lngTraOriFileSize, lngTraPrepSize);
																}
																else
																{
																	if ((j + 1) == dtsplit.Rows.Count)
																	{
																		IncrementFilesTransferred(lngTraOriFileSize, lngTraPrepSize);
																	}
																	else
																	{
																		FTPBytesTransferred = FTPBytesTransferred + (lngSplitCompSize);
																	}
																}
																objDTtransfer.Rows[i]["ProcessStage"] = "4";
																if (lngBBCatID > 0)
																	objDTtransfer.Rows[i]["Status"] = 3;
																else
																	objDTtransfer.Rows[i]["Status"] = 2;

																objDTtransfer.Rows[i]["GoogleDriveFileID"] = GoogleDriveFileID;
																objDTtransfer.Rows[i]["OneDriveFileID"] = OneDriveFileID;

																WriteLogFile("STORED as : " + AppendBS(sSubFolder) + sFileName_ext + " - (Comp.Size: " + lngSplitCompSize.ToString() + " Bytes)", 3, 1);
																WriteLogFile("TRANSFERRED : " + sSourcePath + " - (Orig.Size: " + lngSplitCompSize.ToString() + " Bytes)", 3, 1);
																WriteLogFile("STORED SIZE: " + sReturn_str + " - (Comp.Size: " + lngSplitCompSize.ToString() + " Bytes)", 2, 0);
																if (IsOneDriveDownloadFile)
																	WriteLogFile("FILE INTEGRITY VERIFIED: " + sReturn_str + " - (Orig.Size: " + lngSplitCompSize.ToString() + " Bytes)" + sOneDriveDownloadFileText, 1, 0);
																else
																	WriteLogFile("FILE INTEGRITY VERIFIED: " + sReturn_str + " - (Orig.Size: " + lngSplitCompSize.ToString() + " Bytes)", 1, 0);

																WriteLogFile("Trans.Size : " + lngFileSize.ToString(), 3, 1);
																WriteLogFile("File Transferred - [F.ID] = " + intFileID.ToString() + " - [FileName] = " + sOrgFilePath + "[" + mlngFilesTransferred + "] - [Size] = " + lngTraOriFileSize + " - [P.Stage] = " + sProcessStage.ToString(), 3, 1);
															}
														}
														else
														{
															// Server check disabled: the FileTransfer result
															// alone decides. The closing log line says
															// TRANSFERRED instead of FILE INTEGRITY VERIFIED.
															IsFileTransferred = true;
															try
															{
																if (Delimon.Win32.IO.File.Delete(sLocalPathSplit))
																{
																	WriteLogFile("Split File Deleted from Cache" + sLocalPathSplit, 3, 1);
																}
															}
															catch (Exception ex)
															{
															}
															if (dtsplit.Rows.Count == 1)
															{
																IncrementFilesTransferred(lngTraOriFileSize, lngTraPrepSize);
															}
															else
															{
																if ((j + 1) == dtsplit.Rows.Count)
																{
																	IncrementFilesTransferred(lngTraOriFileSize, lngTraPrepSize);
																}
																else
																{
																	FTPBytesTransferred = FTPBytesTransferred + (lngSplitCompSize);
																}
															}
															objDTtransfer.Rows[i]["ProcessStage"] = "4";
															if (lngBBCatID > 0)
																objDTtransfer.Rows[i]["Status"] = 3;
															else
																objDTtransfer.Rows[i]["Status"] = 2;

															objDTtransfer.Rows[i]["GoogleDriveFileID"] = GoogleDriveFileID;
															objDTtransfer.Rows[i]["OneDriveFileID"] = OneDriveFileID;

															WriteLogFile("STORED as : " + AppendBS(sSubFolder) + sFileName_ext + " - (Comp.Size: " + lngSplitCompSize.ToString() + " Bytes)", 3, 1);
															WriteLogFile("TRANSFERRED : " + sSourcePath + " - (Orig.Size: " + lngSplitCompSize.ToString() + " Bytes)", 3, 1);
															WriteLogFile("STORED SIZE: " + sReturn_str + " - (Comp.Size: " + lngSplitCompSize.ToString() + " Bytes)", 2, 0);
															WriteLogFile("TRANSFERRED: " + sReturn_str + " - (Orig.Size: " + lngSplitCompSize.ToString() + " Bytes)", 1, 0);
															WriteLogFile("File Transferred - [F.ID] = " + intFileID.ToString() + " - [FileName] = " + sOrgFilePath + "[" + mlngFilesTransferred + "] - [Size] = " + lngTraOriFileSize + " - [P.Stage] = " + sProcessStage.ToString(), 3, 1);
														}
														// Every good part is marked status 3 in the temp
														// Split table, matched by StoreName against this
														// part's SplitName value. The drive IDs are also
														// kept in dtsplit for the SPLIT_DATA insert. A
														// failure here is ignored, and lngTranscnt has
														// already been increased before the query runs.
														if (IsFileTransferred)
														{
															try
															{
																lngTranscnt = lngTranscnt + 1;
																string strQuery = "UPDATE [Split] SET GoogleDriveFileID = '" + GoogleDriveFileID.Replace("'", "''") + "',OneDriveFileID='" + OneDriveFileID.Replace("'", "''") + "', [Status] = 3 WHERE [StoreName] = '" + dtsplit.Rows[j]["SplitName"].ToString().Replace("'", "''") + "'";
																dtsplit.Rows[j]["GoogleDriveFileID"] = GoogleDriveFileID;
																dtsplit.Rows[j]["OneDriveFileID"] = OneDriveFileID;
																Docrudoperation(ActiveSQLTempDBConnString, strQuery);
															}
															catch (Exception ex)
															{
															}
														}
													}
													else
													{
														// FileTransfer failed for this part. Cancel ends the
														// part loop, and the row loop after it. Pause steps
														// i back so this row comes round again once it
														// finishes, but the failure handling below still
														// runs first.
														if (BackupProgressStatus == "Cancel")
														{
															i = 0;
															objDTtransfer = null;
															if (IsSQLTempDatabase)
															{
																if (UpdateDBTemp_SQL(SQLBTempConnString, true) == true)
																	ST_TransferStatus = "Completed";
															}
															else
															{
																if (UpdateDBTemp_MDB(ST_DBTempConnString, true) == true)
																	ST_TransferStatus = "Completed";
															}
															break;
														}
														else if (BackupProgressStatus == "Pause")
														{
															i--;
														}

														WriteLogFile("StartTransfer() => bRetryInteg(1) : " + bRetryInteg.ToString(), 3, 1);

														// Unlike the size-check failures, this path does not
														// leave the part loop, so later parts are still
														// attempted. lngTranscnt can no longer reach the
														// part count, so the file is not catalogued on this
														// pass.
														IsFileTransferred = false;
														ClearCatalogTempforServerTransfer_MDB(ActiveSQLTempDBConnString, intFileID, bRetryInteg, false, 0);
														try
														{
															string strquery = "Delete from [Split] Where [CatID]=" + lngID;
															if (Docrudoperation(ActiveSQLTempDBConnString, strquery) == true)
															{
																if (strNpLog == "True" || strNpLog == "Trans")
																{
																	WriteLogFile("Transfer [Split] IsFileTransferred " + IsFileTransferred.ToString(), 3, 1);
																	WriteLogFile("Transfer [Split] query " + strquery, 3, 1);
																	WriteLogFile("Transfer [Split] Status Split temp data cleared sucessfully ", 3, 1);
																}
															}
														}
														catch(Exception ex)
														{
														}
														// For stage 5, the remote name removed here is the
														// row's StoreName (sFileName_ext), not a part name.
														// The exception text shows FTPFileRetry as both
														// numbers, with code 604.
														if (bRetryInteg)
														{
															try
															{
																if (ftpClnt.Connected)
																{
																	ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sFileName_ext);
																}
																else
																{
																	if (ConnectHSFTP() == true)
																	{
																		ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sFileName_ext);
																	}
																}
															}
															catch (Exception ex)
															{
																WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1);
															}
															IncrementFilesNotTransferred(lngSplitOrgSiz);
															WriteLogFile("File is not transferred. FileName : " + sFileName_ext.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes)", 0, 1);
															WriteLogFile("FILE NOT TRANSFERRED: " + sFileName_ext.ToString() + " - (Orig.Size: " + lngTraOriFileSize.ToString() + " Bytes)", 0, 0);
															objDTtransfer.Rows[i]["ProcessStage"] = "3";
															objDTtransfer.Rows[i]["Status"] = 1;

															if (lngFilePathID > 0)
															{
																if (DBType == 0)
																{
																	DeleteLongPath256_MDB(ActiveSQLBackupConnDBConnString, lngFilePathID);
																}
																else
																{
																	DeleteLongPath256_SQL(lngFilePathID);
																}
															}

															if (DBType == 0)
															{
																WriteException_MDB(ActiveSQLBackupConnDBConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE NOT TRANSFERRED. Maximum retry count reached (" + FTPFileRetry.ToString() + " out of " + FTPFileRetry.ToString() + ")", 604);
															}
															else
															{
																WriteException_SQL(ActiveSQLBackupConnDBConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE NOT TRANSFERRED. Maximum retry count reached (" + FTPFileRetry.ToString() + " out of " + FTPFileRetry.ToString() + ")", 604);
															}
														}

														// Runs for every stage: all parts uploaded so far
														// for this file are deleted from the server,
														// reconnecting first when ftpClnt is not connected.
														// Each failed delete is only logged.
														foreach (string strFilesToClean in filesToClean)
														{
															try
															{
																if (ftpClnt.Connected)
																	ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strFilesToClean);
																else
																{
																	if (ConnectHSFTP() == true)
																		ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strFilesToClean);
																}
															}
															catch (Exception ex)
															{
																WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1);
															}
														}
													}

													// This check runs inside the part loop but only
													// fires once lngTranscnt equals the number of parts
													// queried on this pass, which means after the last
													// one is recorded. For example, 3 pending parts give
													// counts 1, 2 and 3 and catalogue on the third; a
													// resumed pass with 1 pending part catalogues after
													// that part.
													long lngFileCnt = 0;
													if (lngTranscnt == dtsplit.Rows.Count)
													{
														if (DBType == 0)
														{
															// The catalog insert receives row index i after row
															// i's ProcessStage, Status and drive IDs have been
															// set above. Only when it returns true do the
															// SPLIT_DATA rows, folder cleanup, archive-bit
															// reset, cache delete, patch bookkeeping and temp
															// clearing run.
															if (InsertPrimaryCatalogforServerTransfer_MDB(ActiveSQLBackupConnDBConnString, i))
															{
																for (int a = 0; a < dtsplit.Rows.Count; a++)
																{
																	// Inserts one SPLIT_DATA row per queried part, keyed
																	// by the catID member, with single quotes doubled in
																	// the text values. This .mdb form uses plain
																	// literals, while the SQL form uses N'...' literals
																	// so Unicode names are kept.
																	string strquery = "INSERT INTO [SPLIT_DATA] (CatID,SplitName,StoreName,SplitSize,SplitType,CreatedDate,GoogleDriveFileID,OneDriveFileID) VALUES (";
																	strquery = strquery + "'" + catID + "','" + dtsplit.Rows[a]["SplitName"].ToString().Replace("'", "''") + "',";
																	strquery = strquery + "'" + dtsplit.Rows[a]["StoreName"].ToString().Replace("'", "''") + "','" + dtsplit.Rows[a]["SplitSize"] + "','" + dtsplit.Rows[a]["SplitType"] + "','" + dtsplit.Rows[a]["CreatedDate"] + "','" + dtsplit.Rows[a]["GoogleDriveFileID"].ToString().Replace("'", "''") + "','" + dtsplit.Rows[a]["OneDriveFileID"].ToString().Replace("'", "''") + "')";

																	if (Docrudoperation(ActiveSQLBackupConnDBConnString, strquery) == true)
																	{
																		lngFileCnt++;
																	}
																}

																// catID is reset after use, so the next file does
																// not see this file's value unless it is set again.
																catID = 0;
																// The non-recursive delete is tried first. If it
																// does not report success, a recursive delete
																// removes the folder along with any remaining
																// content, and any error is ignored.
																try
																{
																	if (Delimon.Win32.IO.Directory.Delete(sSplitName) == true)
																	{
																	}
																	else
																	{
																		Delimon.Win32.IO.Directory.Delete(sSplitName, true);
																	}
																}
																catch (Exception ex)
																{
																}

																// ResetArchieveBit runs on the original file only
																// for a transferred, non-plugin row with an empty
																// BBOrigName.
																if (String.IsNullOrEmpty(sSourcePath))
																{

																}
																else
																{
																	if (IsFileTransferred == true)
																	{
																		if (bPlugin == false)
																		{
																			if (!String.IsNullOrEmpty(sBBOrigName))
																			{

																			}
																			else
																			{
																				ResetArchieveBit(sOrgFilePath);
																			}
																		}
																	}
																}

																// The whole-file cache path is deleted as well when
																// it exists. A failure is only logged.
																try
																{
																	if (System.IO.File.Exists(sSourcePath))
																	{
																		System.IO.File.Delete(sSourcePath);
																	}
																}
																catch (Exception ex)
																{
																	WriteLogFile("Excp(StartTransfer(File.Exists)). Ex -- " + ex.Message.ToString(), 0, 1);
																	WriteLogFile("StartTransfer(). -- sSourcePath : " + sSourcePath.ToString(), 0, 1);
																}

																// Patch bookkeeping, skipped for one specific plugin
																// value. The patch values come from objDTpatch by
																// FileName. Where never yields null, and
																// CopyToDataTable throws when nothing matches, which
																// lands in the split catch. A LastBaseName of INS,
																// in any case, inserts a patch record; anything else
																// updates it.
																if (ST_BitBackup && sPlugin != "Exchange Server")
																{
																	string sBasePatchName = "";
																	string sLastBaseName = "";
																	int iPatchCount = 0;
																	int iPatchStatus = 0;

																	var rows = objDTpatch.AsEnumerable().Where(myRow => myRow.Field<string>("FileName") == sFilePathforBitBackup);
																	if (rows != null)
																	{
																		DataTable dtm_Patch = rows.CopyToDataTable();
																		if (dtm_Patch != null && dtm_Patch.Rows.Count > 0)
																		{
																			sBasePatchName = Convert.ToString(dtm_Patch.Rows[0]["BasePatchName"] ?? "");
																			sLastBaseName = Convert.ToString(dtm_Patch.Rows[0]["LastBaseName"] ?? "");
																			iPatchCount = Convert.ToInt32(dtm_Patch.Rows[0]["PatchCount"] ?? "0");
																			iPatchStatus = Convert.ToInt32(dtm_Patch.Rows[0]["PatchStatus"] ?? "0");
																		}
																	}

																	if (sLastBaseName.ToUpper() == "INS")
																	{
																		if (InsertPatch_MDB(ActiveSQLBackupConnDBConnString, SetID, sFilePathforBitBackup, sLastBitType, sBasePatchName, sLastBaseName, iPatchCount, iPatchStatus))
																		{

																		}
																	}
																	else
																	{
																		if (UpdatePatch_MDB(ActiveSQLBackupConnDBConnString, SetID, sFilePathforBitBackup, sLastBitType, sBasePatchName, sLastBaseName, iPatchCount, iPatchStatus, sFilePathforBitBackup))
																		{

																		}
																	}
																}

																// This condition is true whenever SR_TempDBName is
																// non-empty, whether or not the file exists. The
																// temp entry is cleared with the retry flag forced
																// to true.
																if (System.IO.File.Exists(AppendBS(SR_TempDBLocation) + SR_TempDBName) || (!String.IsNullOrEmpty(SR_TempDBName)))
																{
																	ClearCatalogTempforServerTransfer_MDB(ActiveSQLTempDBConnString, intFileID, true, false, 0);
																}
															}
														}
														else
														{
															// SQL catalog. The sequence matches the .mdb branch
															// with two differences: for a SQL temp store the
															// patch values come from the row's own columns read
															// earlier, and after the clearing, the file's Split
															// rows are deleted from the temp store.
															if (InsertPrimaryCatalogforServerTransfer_SQL(ActiveSQLBackupConnDBConnString, i))
															{
																for (int a = 0; a < dtsplit.Rows.Count; a++)
																{
																	string strquery = "INSERT INTO [SPLIT_DATA] (CatID,SplitName,StoreName,SplitSize,SplitType,CreatedDate,GoogleDriveFileID,OneDriveFileID) VALUES (";
																	strquery = strquery + "'" + catID + "',N'" + dtsplit.Rows[a]["SplitName"].ToString().Replace("'", "''")  + "',";
																	strquery = strquery + "N'" + dtsplit.Rows[a]["StoreName"].ToString().Replace("'", "''") + "','" + dtsplit.Rows[a]["SplitSize"] + "','" + dtsplit.Rows[a]["SplitType"] + "','" + dtsplit.Rows[a]["CreatedDate"] + "',N'" + dtsplit.Rows[a]["GoogleDriveFileID"].ToString().Replace("'","''") + "',N'" + dtsplit.Rows[a]["OneDriveFileID"].ToString().Replace("'","''") + "')";

																	if (Docrudoperation_SQL(ActiveSQLBackupConnDBConnString, strquery) == true)
																	{
																		lngFileCnt++;
																	}
																}

																catID = 0;

																try
																{
																	if (Delimon.Win32.IO.Directory.Delete(sSplitName) == true)
																	{
																	}
																	else
																	{
																		Delimon.Win32.IO.Directory.Delete(sSplitName, true);
																	}
																}
																catch (Exception ex)
																{
																}

																if (String.IsNullOrEmpty(sSourcePath))
																{

																}
																else
																{
																	if (IsFileTransferred == true)
																	{
																		if (bPlugin == false)
																		{
																			if (!String.IsNullOrEmpty(sBBOrigName))
																			{

																			}
																			else
																			{
																				ResetArchieveBit(sOrgFilePath);
																			}
																		}
																	}
																}

																try
																{
																	if (System.IO.File.Exists(sSourcePath))
																	{
																		System.IO.File.Delete(sSourcePath);
																	}
																}
																catch (Exception ex)
																{
																	WriteLogFile("Excp(StartTransfer(File.Exists)). Ex -- " + ex.Message.ToString(), 0, 1);
																	WriteLogFile("StartTransfer(). -- sSourcePath : " + sSourcePath.ToString(), 0, 1);
																}

																if (ST_BitBackup && sPlugin != "Exchange Server")
																{
																	string sBasePatchName = "";
																	string sLastBaseName = "";
																	int iPatchCount = 0;
																	int iPatchStatus = 0;
																	// With a SQL temp store, the BasePatchName,
																	// PatchCount, PatchStatus and LastBaseName read from
																	// the row are used. An .mdb temp store uses the
																	// objDTpatch lookup instead.
																	if (IsSQLTempDatabase)
																	{
																		sBasePatchName = BasePatchName;
																		iPatchCount = PatchCount;
																		iPatchStatus = PatchStatus;
																		sLastBaseName = LastBaseName;
																	}
																	else
																	{
																		var rows = objDTpatch.AsEnumerable().Where(myRow => myRow.Field<string>("FileName") == sFilePathforBitBackup);
																		if (rows != null)
																		{
																			DataTable dtm_Patch = rows.CopyToDataTable();
																			if (dtm_Patch != null && dtm_Patch.Rows.Count > 0)
																			{
																				sBasePatchName = Convert.ToString(dtm_Patch.Rows[0]["BasePatchName"] ?? "");
																				sLastBaseName = Convert.ToString(dtm_Patch.Rows[0]["LastBaseName"] ?? "");
																				iPatchCount = Convert.ToInt32(dtm_Patch.Rows[0]["PatchCount"] ?? "0");
																				iPatchStatus = Convert.ToInt32(dtm_Patch.Rows[0]["PatchStatus"] ?? "0");
																			}
																		}
																	}
																	if (sLastBaseName.ToUpper() == "INS")
																	{
																		if (InsertPatch_SQL(ActiveSQLBackupConnDBConnString, SetID, sFilePathforBitBackup, sLastBitType, sBasePatchName, sLastBaseName, iPatchCount, iPatchStatus))
																		{

																		}
																	}
																	else
																	{
																		if (UpdatePatch_SQL(SetID, sFilePathforBitBackup, sLastBitType, sBasePatchName, sLastBaseName, iPatchCount, iPatchStatus, sFilePathforBitBackup))
																		{

																		}
																	}
																}

																if (System.IO.File.Exists(AppendBS(SR_TempDBLocation) + SR_TempDBName) || (!String.IsNullOrEmpty(SR_TempDBName)))
																{
																	ClearCatalogTempforServerTransfer_MDB(ActiveSQLTempDBConnString, intFileID, true, false, 0);

																	try
																	{
																		string strquery = "Delete from [Split] Where [CatID]=" + lngID;
																		if (Docrudoperation(ActiveSQLTempDBConnString, strquery) == true)
																		{
																			if (strNpLog == "True" || strNpLog == "Trans")
																			{
																				WriteLogFile("Transfer [Split] IsFileTransferred " + IsFileTransferred.ToString(), 3, 1);
																				WriteLogFile("Transfer [Split] query " + strquery, 3, 1);
																				WriteLogFile("Transfer [Split] Status Split temp data cleared sucessfully ", 3, 1);
																			}
																		}
																	}
																	catch(Exception ex)
																	{
																	}
																}
															}
														}
													}
												}
												else
												{
													// Missing part: the parts already uploaded for this
													// file are first deleted from the server.
													foreach (string strFilesToClean in filesToClean)
													{
														try
														{
															if (ftpClnt.Connected)
															{
																ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strFilesToClean);
															}
															else
															{
																if (ConnectHSFTP() == true)
																{
																	ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strFilesToClean);
																}
															}
														}
														catch (Exception ex)
														{
															WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1);
														}
													}

													WriteLogFile("StartTransfer(). --> DBType = " + DBType.ToString(), 3, 1);
													// CheckFileExist_* looks the row up in the backup
													// catalog, by Filename for .mdb and by StoreName for
													// SQL. sListWarning is keyed on Filename, so a file
													// with a false result is warned about, recorded with
													// code 404 and counted as not transferred at most
													// once while the list holds that name.
													bool bRowcntFileExist = false;
													if (DBType == 0)
													{
														bRowcntFileExist = CheckFileExist_MDB(ActiveSQLBackupConnDBConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Extension"].ToString());

														bool bsListWarningExists = sListWarning.Exists(element => element == objDTtransfer.Rows[i]["Filename"].ToString());
														if (!(bsListWarningExists))
														{
															if (!bRowcntFileExist)
															{
																if (strNpLog == "True" || strNpLog == "Trans")
																	WriteLogFile("=> ST-1", 0, 1);

																WriteLogFile("WARN: FILE NOT EXIST IN TEMP LOCATION. FILENAME = " + sOrgFilePath.ToString(), 0, 0);
																WriteException_MDB(ActiveSQLBackupConnDBConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE NOT EXIST IN TEMP LOCATION.", 404);
																IncrementFilesNotTransferred(lngTraOriFileSize);
																sListWarning.Add(objDTtransfer.Rows[i]["Filename"].ToString());
															}
														}
													}
													else
													{
														bRowcntFileExist = CheckFileExist_SQL(Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["StoreName"].ToString(), objDTtransfer.Rows[i]["Extension"].ToString());

														bool bsListWarningExists = sListWarning.Exists(element => element == objDTtransfer.Rows[i]["Filename"].ToString());
														if (!(bsListWarningExists))
														{
															if (!bRowcntFileExist)
															{
																if (strNpLog == "True" || strNpLog == "Trans")
																	WriteLogFile("=> ST-2", 0, 1);

																WriteLogFile("WARN: FILE NOT EXIST IN TEMP LOCATION. FILENAME = " + sOrgFilePath.ToString(), 0, 0);
																WriteException_SQL(ActiveSQLBackupConnDBConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE NOT EXIST IN TEMP LOCATION.", 404);
																IncrementFilesNotTransferred(lngTraOriFileSize);
																sListWarning.Add(objDTtransfer.Rows[i]["Filename"].ToString());
															}
														}
													}

													// When the catalog check returns false, the
													// long-path entry for a positive LPathID is deleted
													// too.
													if (!bRowcntFileExist)
													{
														if (lngFilePathID > 0)
														{
															if (DBType == 0)
															{
																DeleteLongPath256_MDB(ActiveSQLBackupConnDBConnString, lngFilePathID);
															}
															else
															{
																DeleteLongPath256_SQL(lngFilePathID);
															}
														}
														WriteLogFile("StartTransfer(). --> File not exist in temp location. Filename = " + sSourcePath + ". P.Stage (" + sProcessStage + ")", 3, 1);
														WriteLogFile("StartTransfer(). --> Org. Filename = " + sOrgFilePath, 3, 1);
													}
													// The row is then marked failed with stage 3 and
													// status 1, and its temp entry and Split rows are
													// cleared. ST_TransferStatus is set to Completed and
													// the part loop is left.
													IsFileTransferred = false;
													objDTtransfer.Rows[i]["ProcessStage"] = "3";
													objDTtransfer.Rows[i]["Status"] = 1;
													ClearCatalogTempforServerTransfer_MDB(ActiveSQLTempDBConnString, intFileID, bRetryInteg, false, 0);
													try
													{
														string strquery = "Delete from [Split] Where [CatID]=" + lngID;
														if (Docrudoperation(ActiveSQLTempDBConnString, strquery) == true)
														{
															if (strNpLog == "True" || strNpLog == "Trans")
															{
																WriteLogFile("Transfer [Split] IsFileTransferred " + IsFileTransferred.ToString(), 3, 1);
																WriteLogFile("Transfer [Split] query " + strquery, 3, 1);
																WriteLogFile("Transfer [Split] Status Split temp data cleared sucessfully ", 3, 1);
															}
														}
													}
													catch(Exception ex)
													{
													}
													ST_TransferStatus = "Completed";
													break;
												}
											}

											// Needed after a Cancel inside the part loop. By then
											// objDTtransfer is null, and this break leaves the row
											// loop, which is the innermost loop here, so the loop
											// condition never reads the null table.
											if (BackupProgressStatus == "Cancel")
											{
												if (bSplit)
													break;
											}
										}
										else
										{
											// No pending Split rows for this file. It is treated
											// like a missing part, with the same catalog check,
											// one-time warning, row failure and clearing.
											// filesToClean is still empty here, so its loop
											// deletes nothing.
											WriteLogFile("StartTransfer(). --> DBType = " + DBType.ToString(), 3, 1);
											bool bRowcntFileExist = false;
											if (DBType == 0)
											{
												bRowcntFileExist = CheckFileExist_MDB(ActiveSQLBackupConnDBConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Extension"].ToString());

												bool bsListWarningExists = sListWarning.Exists(element => element == objDTtransfer.Rows[i]["Filename"].ToString());
												if (!(bsListWarningExists))
												{
													if (!bRowcntFileExist)
													{
														if (strNpLog == "True" || strNpLog == "Trans")
															WriteLogFile("=> ST-3", 0, 1);

														WriteLogFile("WARN: FILE NOT EXIST IN TEMP LOCATION. FILENAME = " + sOrgFilePath.ToString(), 0, 0);
														WriteException_MDB(ActiveSQLBackupConnDBConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE NOT EXIST IN TEMP LOCATION.", 404);
														IncrementFilesNotTransferred(lngTraOriFileSize);
														sListWarning.Add(objDTtransfer.Rows[i]["Filename"].ToString());
													}
												}
											}
											else
											{
												bRowcntFileExist = CheckFileExist_SQL(Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["StoreName"].ToString(), objDTtransfer.Rows[i]["Extension"].ToString());

												bool bsListWarningExists = sListWarning.Exists(element => element == objDTtransfer.Rows[i]["Filename"].ToString());
												if (!(bsListWarningExists))
												{
													if (!bRowcntFileExist)
													{
														if (strNpLog == "True" || strNpLog == "Trans")
															WriteLogFile("=> ST-4", 0, 1);

														WriteLogFile("WARN: FILE NOT EXIST IN TEMP LOCATION. FILENAME = " + sOrgFilePath.ToString(), 0, 0);
														WriteException_SQL(ActiveSQLBackupConnDBConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE NOT EXIST IN TEMP LOCATION.", 404);
														IncrementFilesNotTransferred(lngTraOriFileSize);
														sListWarning.Add(objDTtransfer.Rows[i]["Filename"].ToString());
													}
												}
											}

											if (!bRowcntFileExist)
											{
												if (lngFilePathID > 0)
												{
													if (DBType == 0)
													{
														DeleteLongPath256_MDB(ActiveSQLBackupConnDBConnString, lngFilePathID);
													}
													else
													{
														DeleteLongPath256_SQL(lngFilePathID);
													}
												}
												WriteLogFile("StartTransfer(). --> File not exist in temp location. Filename = " + sSourcePath + ". P.Stage (" + sProcessStage + ")", 3, 1);
												WriteLogFile("StartTransfer(). --> Org. Filename = " + sOrgFilePath, 3, 1);
											}

											foreach (string strFilesToClean in filesToClean)
											{
												try
												{
													if (ftpClnt.Connected)
													{
														ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strFilesToClean);
													}
													else
													{
														if (ConnectHSFTP() == true)
														{
															ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strFilesToClean);
														}
													}
												}
												catch (Exception ex)
												{
													WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1);
												}
											}
											ST_TransferStatus = "Completed";
											IsFileTransferred = false;
											objDTtransfer.Rows[i]["ProcessStage"] = "3";
											objDTtransfer.Rows[i]["Status"] = 1;
											ClearCatalogTempforServerTransfer_MDB(ActiveSQLTempDBConnString, intFileID, bRetryInteg, false, 0);
											try
											{
												string strquery = "Delete from [Split] Where [CatID]=" + lngID;
												if (Docrudoperation(ActiveSQLTempDBConnString, strquery) == true)
												{
													if (strNpLog == "True" || strNpLog == "Trans")
													{
														WriteLogFile("Transfer [Split] IsFileTransferred " + IsFileTransferred.ToString(), 3, 1);
														WriteLogFile("Transfer [Split] query " + strquery, 3, 1);
														WriteLogFile("Transfer [Split] Status Split temp data cleared sucessfully ", 3, 1);
													}
												}
											}
											catch(Exception ex)
											{
											}
										}
									}
									catch (Exception ex)
									{
										// Any exception in the split handling, such as the
										// Substring or CopyToDataTable cases, is logged here, and
										// the row loop moves on to the next row.
										WriteLogFile("Start Transfer SplitModule " + ex.Message, 0, 1);
									}
								}
								finally
								{
									// Both references are dropped after every split row, and
									// dtsplit is assigned again by the next row's query.
									filesToClean = null;
									dtsplit = null;
								}
							}
							else
							{
								// Whole-file transfer, taken only when the cache file exists.
								// Otherwise the row goes to the missing-file handling at the end
								// of this branch.
								if (System.IO.File.Exists(sSourcePath) == true)
								{
									// ST_FileID collects the IDs of attempted rows as a
									// comma-separated list: empty, then 12, then 12,15.
									if (string.IsNullOrEmpty(ST_FileID))
										ST_FileID = intFileID.ToString();
									else
										ST_FileID = ST_FileID + "," + intFileID.ToString();

									// DoMakeDirectory is only called when the subfolder differs
									// from the last one seen, so consecutive rows in one subfolder
									// create it once.
									if (ST_SubFolder != sSubFolder)
									{
										ST_SubFolder = sSubFolder;
										DoMakeDirectory(sSubFolder);
									}

									mlngFileRetryCNT = 0;
									ini_Culture = new INIFile(sCulturePath);
									if (ini_Culture == null || string.IsNullOrEmpty(sCulturePath))
										sTransferProgress = "Transferring (" + FileSize(lngTraOriFileSize) + ")";
									else
									{
										if(sCulture != "English US")
											sTransferProgress = ini_Culture.IniReadValue("frmZalroVel", "sTransferProgress2", "Transferring") + " (" + FileSize(lngTraOriFileSize) + ")";
										else
											sTransferProgress = "Transferring (" + FileSize(lngTraOriFileSize) + ")";
									}

									try
									{
										System.IO.File.Delete(AppendBS(MDBPath) + "BCTransfer.ini");
									}
									catch
									{

									}

									// The arguments are the cache path, subfolder, remote store
									// name, original path, prepared size, stage 5 flag and
									// original size.
									if (FileTransfer(sSourcePath, sSubFolder, sFileName_ext, sOrgFilePath, lngTraPrepSize, bRetryInteg, lngTraOriFileSize) == true)
									{
										// Cancel after a successful upload leaves row i unmarked
										// and ends the row loop.
										if (BackupProgressStatus == "Cancel")
										{
											i = 0;
											objDTtransfer = null;
											if (IsSQLTempDatabase)
											{
												if (UpdateDBTemp_SQL(SQLBTempConnString, true) == true)
												{
													ST_TransferStatus = "Completed";
												}
											}
											else
											{
												if (UpdateDBTemp_MDB(ST_DBTempConnString, true) == true)
												{
													ST_TransferStatus = "Completed";
												}
											}
											break;
										}
										WriteLogFile("StartTransfer(). --> ST_VerifyFileinServer : " + ST_VerifyFileinServer.ToString(), 3, 1);
										// The remote size is compared with the prepared size, not
										// the original. A larger remote file is deleted and then
										// retried once; a smaller one is retried without a delete.
										// For example, prepared 4,000 against remote 4,096 deletes
										// first, while remote 3,000 retries directly.
										if (ST_VerifyFileinServer == true)
										{
											long lngFileSize = 0;
											lngFileSize = VerifyServer(AppendFS(sFTPDirectory, sSubFolder) + sFileName_ext, 0);
											if (lngFileSize != lngTraPrepSize)
											{
												if (lngFileSize > lngTraPrepSize)
												{
													try
													{
														if (ftpClnt.Connected)
														{
															ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sFileName_ext);
														}
														else
														{
															if (ConnectHSFTP() == true)
																ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sFileName_ext);
														}
													}
													catch (Exception ex)
													{
														WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1);
													}
												}
												WriteLogFile("StartTransfer(). --> Retry filetransfer...", 3, 1);
												if (FileTransfer(sSourcePath, sSubFolder, sFileName_ext, sOrgFilePath, lngTraPrepSize, bRetryInteg, lngTraOriFileSize) == true)
												{
													lngFileSize = VerifyServer(AppendFS(sFTPDirectory, sSubFolder) + sFileName_ext, 0);
													if (lngFileSize != lngTraPrepSize)
													{
														// Still wrong after the retry. The temp entry is
														// cleared, and for stage 5 the file is counted as
														// not transferred, row i is set to stage 3 with
														// status 1, and a 504 exception record is written.
														IsFileTransferred = false;
														ClearCatalogTempforServerTransfer_MDB(ActiveSQLTempDBConnString, intFileID, bRetryInteg, false, 0);
														if (bRetryInteg)
														{
															IncrementFilesNotTransferred(lngTraOriFileSize);
															WriteLogFile("File is not transferred. FileName : " + sFileName_ext.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes)", 0, 1);
															WriteLogFile("FILE INTEGRITY VERIFIED FAILED: " + sOrgFilePath.ToString() + " - (Orig.Size: " + lngTraOriFileSize.ToString() + " Bytes)", 0, 0);
															objDTtransfer.Rows[i]["ProcessStage"] = "3";
															objDTtransfer.Rows[i]["Status"] = 1;
															WriteLogFile("StartTransfer(). --> State : 2", 3, 1);
															WriteLogFile("StartTransfer(). --> lngFileSize : " + lngFileSize.ToString(), 3, 1);
															WriteLogFile("StartTransfer(). --> lngTraPrepSize : " + lngTraPrepSize.ToString(), 3, 1);
															if (DBType == 0)
																WriteException_MDB(ActiveSQLBackupConnDBConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE INTEGRITY VERIFIED FAILED.", 504);
															else
																WriteException_SQL(ActiveSQLBackupConnDBConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE INTEGRITY VERIFIED FAILED.", 504);
														}
													}
													else
													{
														// Verified after the retry. The file is counted once
														// with both sizes and marked stage 4, with Status 3
														// for a positive BBCatID and 2 otherwise.
														IsFileTransferred = true;
														IncrementFilesTransferred(lngTraOriFileSize, lngTraPrepSize);
														objDTtransfer.Rows[i]["ProcessStage"] = "4";
														if (lngBBCatID > 0)
															objDTtransfer.Rows[i]["Status"] = 3;
														else
															objDTtransfer.Rows[i]["Status"] = 2;

														objDTtransfer.Rows[i]["GoogleDriveFileID"] = GoogleDriveFileID;
														objDTtransfer.Rows[i]["OneDriveFileID"] = OneDriveFileID;

														WriteLogFile("STORED as : " + AppendBS(sSubFolder) + sFileName_ext + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes)", 3, 1);
														WriteLogFile("TRANSFERRED : " + sSourcePath + " - (Orig.Size: " + lngTraOriFileSize.ToString() + " Bytes)", 3, 1);
														WriteLogFile("STORED SIZE: " + sOrgFilePath + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes)", 2, 0);
														if (IsOneDriveDownloadFile)
															WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFilePath + " - (Orig.Size: " + lngTraOriFileSize.ToString() + " Bytes)" + sOneDriveDownloadFileText, 1, 0);
														else
															WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFilePath + " - (Orig.Size: " + lngTraOriFileSize.ToString() + " Bytes)", 1, 0);

														WriteLogFile("Trans.Size : " + lngFileSize.ToString(), 3, 1);
														WriteLogFile("File Transferred - [F.ID] = " + intFileID.ToString() + " - [FileName] = " + sOrgFilePath + "[" + mlngFilesTransferred + "] - [Size] = " + lngTraOriFileSize + " - [P.Stage] = " + sProcessStage.ToString(), 3, 1);
													}
												}
												else
												{
													IsFileTransferred = false;
													ClearCatalogTempforServerTransfer_MDB(ActiveSQLTempDBConnString, intFileID, bRetryInteg, false, 0);
													if (bRetryInteg)
													{
														WriteLogFile("StartTransfer(). --> State : 1", 3, 1);
														WriteLogFile("StartTransfer(). --> lngFileSize : " + lngFileSize.ToString(), 3, 1);
														WriteLogFile("StartTransfer(). --> lngTraPrepSize : " + lngTraPrepSize.ToString(), 3, 1);
														IncrementFilesNotTransferred(lngTraOriFileSize);
														WriteLogFile("File is not transferred. FileName : " + sFileName_ext.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes)", 0, 1);
														WriteLogFile("FILE INTEGRITY VERIFIED FAILED: " + sOrgFilePath.ToString() + " - (Orig.Size: " + lngTraOriFileSize.ToString() + " Bytes)", 0, 0);
														objDTtransfer.Rows[i]["ProcessStage"] = "3";
														objDTtransfer.Rows[i]["Status"] = 1;
														if (DBType == 0)
															WriteException_MDB(ActiveSQLBackupConnDBConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE INTEGRITY VERIFIED FAILED.", 504);
														else
															WriteException_SQL(ActiveSQLBackupConnDBConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE INTEGRITY VERIFIED FAILED.", 504);
													}
												}
											}
											else
											{
												// The first check matched, so the file is counted
												// and marked exactly as after a successful retry.
												IsFileTransferred = true;
												IncrementFilesTransferred(lngTraOriFileSize, lngTraPrepSize);
												objDTtransfer.Rows[i]["ProcessStage"] = "4";
												if (lngBBCatID > 0)
													objDTtransfer.Rows[i]["Status"] = 3;
												else
													objDTtransfer.Rows[i]["Status"] = 2;

												objDTtransfer.Rows[i]["GoogleDriveFileID"] = GoogleDriveFileID;
												objDTtransfer.Rows[i]["OneDriveFileID"] = OneDriveFileID;

												WriteLogFile("STORED as : " + AppendBS(sSubFolder) + sFileName_ext + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes)", 3, 1);
												WriteLogFile("TRANSFERRED : " + sSourcePath + " - (Orig.Size: " + lngTraOriFileSize.ToString() + " Bytes)", 3, 1);
												WriteLogFile("STORED SIZE: " + sOrgFilePath + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes)", 2, 0);
												if (IsOneDriveDownloadFile)
													WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFilePath + " - (Orig.Size: " + lngTraOriFileSize.ToString() + " Bytes)" + sOneDriveDownloadFileText, 1, 0);
												else
													WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFilePath + " - (Orig.Size: " + lngTraOriFileSize.ToString() + " Bytes)", 1, 0);

												WriteLogFile("Trans.Size : " + lngFileSize.ToString(), 3, 1);
												WriteLogFile("File Transferred - [F.ID] = " + intFileID.ToString() + " - [FileName] = " + sOrgFilePath + "[" + mlngFilesTransferred + "] - [Size] = " + lngTraOriFileSize + " - [P.Stage] = " + sProcessStage.ToString(), 3, 1);
											}
										}
										else
										{
											// Server check disabled: success rests on the
											// FileTransfer result alone, and the last log line
											// says TRANSFERRED.
											IsFileTransferred = true;
											IncrementFilesTransferred(lngTraOriFileSize, lngTraPrepSize);
											objDTtransfer.Rows[i]["ProcessStage"] = "4";
											if (lngBBCatID > 0)
												objDTtransfer.Rows[i]["Status"] = 3;
											else
												objDTtransfer.Rows[i]["Status"] = 2;

											objDTtransfer.Rows[i]["GoogleDriveFileID"] = GoogleDriveFileID;
											objDTtransfer.Rows[i]["OneDriveFileID"] = OneDriveFileID;

											WriteLogFile("STORED as : " + AppendBS(sSubFolder) + sFileName_ext + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes)", 3, 1);
											WriteLogFile("TRANSFERRED : " + sSourcePath + " - (Orig.Size: " + lngTraOriFileSize.ToString() + " Bytes)", 3, 1);
											WriteLogFile("STORED SIZE: " + sOrgFilePath + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes)", 2, 0);
											WriteLogFile("TRANSFERRED: " + sOrgFilePath + " - (Orig.Size: " + lngTraOriFileSize.ToString() + " Bytes)", 1, 0);
											WriteLogFile("File Transferred - [F.ID] = " + intFileID.ToString() + " - [FileName] = " + sOrgFilePath + "[" + mlngFilesTransferred + "] - [Size] = " + lngTraOriFileSize + " - [P.Stage] = " + sProcessStage.ToString(), 3, 1);
										}
									}
									else
									{
										// The upload failed. Cancel ends the loop. Pause steps i
										// back so the row is revisited, while the handling below
										// still runs. For stage 5, the remote file is deleted and
										// the failure is recorded with FTPFileRetry shown as both
										// numbers and code 604.
										if (BackupProgressStatus == "Cancel")
										{
											i = 0;
											objDTtransfer = null;
											if (IsSQLTempDatabase)
											{
												if (UpdateDBTemp_SQL(SQLBTempConnString, true) == true)
													ST_TransferStatus = "Completed";
											}
											else
											{
												if (UpdateDBTemp_MDB(ST_DBTempConnString, true) == true)
													ST_TransferStatus = "Completed";
											}
											break;
										}
										else if (BackupProgressStatus == "Pause")
										{
											i--;
										}

										WriteLogFile("StartTransfer() => bRetryInteg(2) : " + bRetryInteg.ToString(), 3, 1);

										IsFileTransferred = false;
										ClearCatalogTempforServerTransfer_MDB(ActiveSQLTempDBConnString, intFileID, bRetryInteg, false, 0);
										if (bRetryInteg)
										{
											try
											{
												if (ftpClnt.Connected)
												{
													ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sFileName_ext);
												}
												else
												{
													if (ConnectHSFTP() == true)
													{
														ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sFileName_ext);
													}
												}
											}
											catch (Exception ex)
											{
												WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1);
											}
											IncrementFilesNotTransferred(lngTraOriFileSize);
											WriteLogFile("File is not transferred. FileName : " + sFileName_ext.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes)", 0, 1);
											WriteLogFile("FILE NOT TRANSFERRED: " + sFileName_ext.ToString() + " - (Orig.Size: " + lngTraOriFileSize.ToString() + " Bytes)", 0, 0);
											objDTtransfer.Rows[i]["ProcessStage"] = "3";
											objDTtransfer.Rows[i]["Status"] = 1;
											if (lngFilePathID > 0)
											{
												if (DBType == 0)
												{
													DeleteLongPath256_MDB(ActiveSQLBackupConnDBConnString, lngFilePathID);
												}
												else
												{
													DeleteLongPath256_SQL(lngFilePathID);
												}
											}
											if (DBType == 0)
											{
												WriteException_MDB(ActiveSQLBackupConnDBConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE NOT TRANSFERRED. Maximum retry count reached (" + FTPFileRetry.ToString() + " out of " + FTPFileRetry.ToString() + ")", 604);
											}
											else
											{
												WriteException_SQL(ActiveSQLBackupConnDBConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE NOT TRANSFERRED. Maximum retry count reached (" + FTPFileRetry.ToString() + " out of " + FTPFileRetry.ToString() + ")", 604);
											}
										}
									}

									// Every stage 5 row that ended untransferred has its long-path
									// entry deleted here, including rows that failed the size
									// check, where the branches above did not delete it.
									if (lngFilePathID > 0)
									{
										if (IsFileTransferred == false)
										{
											if (bRetryInteg == true)
											{
												if (DBType == 0)
												{
													DeleteLongPath256_MDB(ActiveSQLBackupConnDBConnString, lngFilePathID);
												}
												else
												{
													DeleteLongPath256_SQL(lngFilePathID);
												}
											}
										}
									}

									// Catalog stage for a transferred file, in the same order as
									// for split files: insert by row index, archive-bit reset,
									// cache delete, patch bookkeeping, then temp clearing. Nothing
									// after the insert runs when it returns false.
									if (IsFileTransferred == true)
									{
										if (DBType == 0)
										{
											if (InsertPrimaryCatalogforServerTransfer_MDB(ActiveSQLBackupConnDBConnString, i))
											{
												if (String.IsNullOrEmpty(sSourcePath))
												{

												}
												else
												{
													if (IsFileTransferred == true)
													{
														if (bPlugin == false)
														{
															if (!String.IsNullOrEmpty(sBBOrigName))
															{

															}
															else
															{
																ResetArchieveBit(sOrgFilePath);
															}
														}
													}
												}

												try
												{
													if (System.IO.File.Exists(sSourcePath))
													{
														System.IO.File.Delete(sSourcePath);
													}
												}
												catch(Exception ex)
												{
													WriteLogFile("Excp(StartTransfer(File.Exists)). Ex -- " + ex.Message.ToString(), 0, 1);
													WriteLogFile("StartTransfer(). -- sSourcePath : " + sSourcePath.ToString(), 0, 1);
												}

												if (ST_BitBackup && sPlugin != "Exchange Server")
												{
													string sBasePatchName = "";
													string sLastBaseName = "";
													int iPatchCount = 0;
													int iPatchStatus = 0;

													// Where never returns null. When no objDTpatch row
													// matches, CopyToDataTable throws, and the outer
													// catch ends the pass with status Error.
													var rows = objDTpatch.AsEnumerable().Where(myRow => myRow.Field<string>("FileName") == sFilePathforBitBackup);
													if (rows != null)
													{
														DataTable dtm_Patch = rows.CopyToDataTable();
														if (dtm_Patch != null && dtm_Patch.Rows.Count > 0)
														{
															sBasePatchName = Convert.ToString(dtm_Patch.Rows[0]["BasePatchName"] ?? "");
															sLastBaseName = Convert.ToString(dtm_Patch.Rows[0]["LastBaseName"] ?? "");
															iPatchCount = Convert.ToInt32(dtm_Patch.Rows[0]["PatchCount"] ?? "0");
															iPatchStatus = Convert.ToInt32(dtm_Patch.Rows[0]["PatchStatus"] ?? "0");
														}
													}

													if (sLastBaseName.ToUpper() == "INS")
													{
														if (InsertPatch_MDB(ActiveSQLBackupConnDBConnString, SetID, sFilePathforBitBackup, sLastBitType, sBasePatchName, sLastBaseName, iPatchCount, iPatchStatus))
														{

														}
													}
													else
													{
														if (UpdatePatch_MDB(ActiveSQLBackupConnDBConnString, SetID, sFilePathforBitBackup, sLastBitType, sBasePatchName, sLastBaseName, iPatchCount, iPatchStatus, sFilePathforBitBackup))
														{

														}
													}
												}

												if (System.IO.File.Exists(AppendBS(SR_TempDBLocation) + SR_TempDBName) || (!String.IsNullOrEmpty(SR_TempDBName)))
												{
													ClearCatalogTempforServerTransfer_MDB(ActiveSQLTempDBConnString, intFileID, true, false, 0);
												}
											}
										}
										else
										{
											if (InsertPrimaryCatalogforServerTransfer_SQL(ActiveSQLBackupConnDBConnString, i))
											{
												if (String.IsNullOrEmpty(sSourcePath))
												{

												}
												else
												{
													if (IsFileTransferred == true)
													{
														if (bPlugin == false)
														{
															if (!String.IsNullOrEmpty(sBBOrigName))
															{

															}
															else
															{
																ResetArchieveBit(sOrgFilePath);
															}
														}
													}
												}

												try
												{
													if (System.IO.File.Exists(sSourcePath))
													{
														System.IO.File.Delete(sSourcePath);
													}
												}
												catch (Exception ex)
												{
													WriteLogFile("Excp(StartTransfer(File.Exists)). Ex -- " + ex.Message.ToString(), 0, 1);
													WriteLogFile("StartTransfer(). -- sSourcePath : " + sSourcePath.ToString(), 0, 1);
												}

												if (ST_BitBackup && sPlugin != "Exchange Server")
												{
													string sBasePatchName = "";
													string sLastBaseName = "";
													int iPatchCount = 0;
													int iPatchStatus = 0;
													// A SQL temp store supplies the patch values from
													// the row itself; an .mdb temp store uses the
													// objDTpatch lookup, with the same throw when
													// nothing matches.
													if (IsSQLTempDatabase)
													{
														sBasePatchName = BasePatchName;
														iPatchCount = PatchCount;
														iPatchStatus = PatchStatus;
														sLastBaseName = LastBaseName;
													}
													else
													{
														var rows = objDTpatch.AsEnumerable().Where(myRow => myRow.Field<string>("FileName") == sFilePathforBitBackup);
														if (rows != null)
														{
															DataTable dtm_Patch = rows.CopyToDataTable();
															if (dtm_Patch != null && dtm_Patch.Rows.Count > 0)
															{
																sBasePatchName = Convert.ToString(dtm_Patch.Rows[0]["BasePatchName"] ?? "");
																sLastBaseName = Convert.ToString(dtm_Patch.Rows[0]["LastBaseName"] ?? "");
																iPatchCount = Convert.ToInt32(dtm_Patch.Rows[0]["PatchCount"] ?? "0");
																iPatchStatus = Convert.ToInt32(dtm_Patch.Rows[0]["PatchStatus"] ?? "0");
															}
														}
													}

													if (sLastBaseName.ToUpper() == "INS")
													{
														if (InsertPatch_SQL(ActiveSQLBackupConnDBConnString, SetID, sFilePathforBitBackup, sLastBitType, sBasePatchName, sLastBaseName, iPatchCount, iPatchStatus))
														{

														}
													}
													else
													{
														if (UpdatePatch_SQL(SetID, sFilePathforBitBackup, sLastBitType, sBasePatchName, sLastBaseName, iPatchCount, iPatchStatus, sFilePathforBitBackup))
														{

														}
													}
												}

												// Cleared whenever SR_TempDBName is set. Unlike the
												// split path, the Split table is not touched for
												// whole files.
												if (System.IO.File.Exists(AppendBS(SR_TempDBLocation) + SR_TempDBName) || (!String.IsNullOrEmpty(SR_TempDBName)))
												{
													ClearCatalogTempforServerTransfer_MDB(ActiveSQLTempDBConnString, intFileID, true, false, 0);
												}
											}
										}
									}
								}
								else
								{
									// Cache file missing. The catalog check, the one-time warning
									// through sListWarning and the long-path cleanup run, then the
									// row is marked failed and its temp entry cleared. Unlike the
									// split case, the loop continues with the next row and
									// ST_TransferStatus is left unchanged.
									WriteLogFile("StartTransfer(). --> DBType = " + DBType.ToString(), 3, 1);
									bool bRowcntFileExist = false;
									if (DBType == 0)
									{
										bRowcntFileExist = CheckFileExist_MDB(ActiveSQLBackupConnDBConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Extension"].ToString());

										bool bsListWarningExists = sListWarning.Exists(element => element == objDTtransfer.Rows[i]["Filename"].ToString());
										if (!(bsListWarningExists))
										{
											if (!bRowcntFileExist)
											{
												if (strNpLog == "True" || strNpLog == "Trans")
													WriteLogFile("=> ST-5", 0, 1);

												WriteLogFile("WARN: FILE NOT EXIST IN TEMP LOCATION. FILENAME = " + sOrgFilePath.ToString(), 0, 0);
												WriteException_MDB(ActiveSQLBackupConnDBConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE NOT EXIST IN TEMP LOCATION.", 404);
												IncrementFilesNotTransferred(lngTraOriFileSize);
												sListWarning.Add(objDTtransfer.Rows[i]["Filename"].ToString());
											}
										}
									}
									else
									{
										bRowcntFileExist = CheckFileExist_SQL(Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["StoreName"].ToString(), objDTtransfer.Rows[i]["Extension"].ToString());

										bool bsListWarningExists = sListWarning.Exists(element => element == objDTtransfer.Rows[i]["Filename"].ToString());
										if (!(bsListWarningExists))
										{
											if (!bRowcntFileExist)
											{
												if (strNpLog == "True" || strNpLog == "Trans")
													WriteLogFile("=> ST-6", 0, 1);

												WriteLogFile("WARN: FILE NOT EXIST IN TEMP LOCATION. FILENAME = " + sOrgFilePath.ToString(), 0, 0);
												WriteException_SQL(ActiveSQLBackupConnDBConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE NOT EXIST IN TEMP LOCATION.", 404);
												IncrementFilesNotTransferred(lngTraOriFileSize);
												sListWarning.Add(objDTtransfer.Rows[i]["Filename"].ToString());
											}
										}
									}

									if (!bRowcntFileExist)
									{
										if (lngFilePathID > 0)
										{
											if (DBType == 0)
											{
												DeleteLongPath256_MDB(ActiveSQLBackupConnDBConnString, lngFilePathID);
											}
											else
											{
												DeleteLongPath256_SQL(lngFilePathID);
											}
										}
										WriteLogFile("StartTransfer(). --> File not exist in temp location. Filename = " + sSourcePath + ". P.Stage (" + sProcessStage + ")", 3, 1);
										WriteLogFile("StartTransfer(). --> Org. Filename = " + sOrgFilePath, 3, 1);
									}

									IsFileTransferred = false;
									objDTtransfer.Rows[i]["ProcessStage"] = "3";
									objDTtransfer.Rows[i]["Status"] = 1;
									ClearCatalogTempforServerTransfer_MDB(ActiveSQLTempDBConnString, intFileID, bRetryInteg, false, 0);
								}
							}

							if (strNpLog == "True" || strNpLog == "Trans")
							{
								WriteLogFile("StartTransfer(). --> 4.2", 0, 1);
							}
						}

						if (strNpLog == "True" || strNpLog == "Trans")
						{
							WriteLogFile("StartTransfer(). --> 3.2", 0, 1);
						}
					}

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("StartTransfer(). --> 2.3", 0, 1);
                    }
                }

                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("StartTransfer(). --> 1.4", 0, 1);
                }

                // objDTtransfer is null after an empty queue, a failed connection or a Cancel. The
                // exception that Dispose then raises is ignored.
                try
                {
                    objDTtransfer.Dispose();
                    objDTtransfer = null;
                }
                catch (Exception ex)
                {
                        
                }

                // Reached after the row loop ends for any reason. A "Disconnected" status from a
                // failed connection is kept; any other status is replaced by "Completed".
                if (!bDisconnected)
                    ST_TransferStatus = "Completed";
                // The progress text is cleared so the caller does not keep showing a Transferring
                // label after the pass.
                sTransferProgress = "";
            }
            catch (Exception ex)
            {
                // Any failure not caught inside the loop ends the pass with status Error.
                // Passwords are masked in the logged connection strings: the regex replaces pwd=
                // up to the next semicolon, case-insensitively, so ;pwd=abc;Trusted becomes
                // ;pwd=****;Trusted.
                WriteLogFile("Excp(StartTransfer()). Ex -- " + ex.Message.ToString(), 0, 1);
                WriteLogFile("StartTransfer(). --> Batch ConnStrMDB : " + Regex.Replace(ActiveSQLTempDBConnString, "pwd=[^;]*", "pwd=****", RegexOptions.IgnoreCase), 0, 1);
                WriteLogFile("StartTransfer(). --> Trans. ConnStr : " + Regex.Replace(ActiveSQLBackupConnDBConnString, "pwd=[^;]*", "pwd=****", RegexOptions.IgnoreCase), 0, 1);
                ST_TransferStatus = "Error";
                sTransferProgress = string.Empty;

                try
                {
                    // The same disposal as on the normal path, with a null table ignored.
                    objDTtransfer.Dispose();
                    objDTtransfer = null;
                }
                catch (Exception oex)
                {
                        
                }
            }

            // Final trace of the status the caller will read, written only when verbose tracing is
            // on.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("StartTransfer(). --> ST_TransferStatus : " + ST_TransferStatus, 0, 1);
                WriteLogFile("StartTransfer(). --> End", 0, 1);
            }
        }
        #endregion

    }
}
