/*
 * Runs the scan engine's open-file handling through the external VSS helper, then builds catalog
 * entries and storage names for files picked for backup. BCVssOpenFilesProcess32 is called
 * repeatedly. A call that finds no helper run started writes the file list to an INI file and runs
 * rbVssLibrary.exe until it exits. A later call sees the run marked as started, then sorts the
 * open files into the VSS compression list or the not-prepared counts. The other methods open and
 * close the catalog database module, keep plugin items keyed by item name, and append catalog rows
 * whose store names come from the name builders at the end.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Data;
using System.Security.Principal;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.ServiceProcess;
using rbCompress;
using VssLibrary;
using Xceed.FileSystem;
namespace ScanLibrary
{
	public partial class ScanEngine
	{
		/// <summary>
		/// Call it more than once for one open-file set: the first call with
		/// VssOpenFileBackupStarted false launches the helper, and a later call harvests results. A
		/// call that finds no open files returns early, which leaves strPrepareProgress unchanged.
		/// </summary>
		public void BCVssOpenFilesProcess32()
		{
			strPrepareProgress = "Scanning Open File.. Please Wait...";

			string strVssStatusFileName = string.Empty;

			// The same INI path is read here and written by the launch branch below (the OFA
			// section and the BackupRunning and BackupSuccess keys).
			strVssStatusFileName = AppendBS(sAppFolder) + "rbvssfiles.ini";
			GetVssStatus(strVssStatusFileName);

			// Debug output is written only when strNpLog is "Prep", "PrepP" or "True"; every later
			// log guard uses the same three values.
			if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
			{
				clsLog.WriteLog("[Debug Prep] - BCVssOpenFilesProcess32: Begin", 0, 2);
			}

			// intPhase records how far the method got, and the outer catch writes it to the log,
			// so moving a phase assignment changes what failures report.
			int intPhase = 0;
			try
			{
				int intFileCount = 0;

				try
				{
					// Failures while reading the culture file are logged and ignored, so the
					// open-file work goes on with the previous display text.
					ini_Culture = new IniReadWrite(sCulturePath);
					if (ini_Culture.path == null || (string.IsNullOrEmpty(sCulturePath)))
					{
						strPrepareProgressDisplay = "Scanning Open File.. Please Wait...";
					}
					else
					{
						// Only non-US-English cultures look up the localised text, and the English
						// string is the default when the key is absent.
						if (sCulture != "English US")
						{

							strPrepareProgressDisplay = ini_Culture.IniReadValue("frmZalroVel", "strPrepareProgress3", "Scanning Open File.. Please Wait...");
						}
						else
						{
							strPrepareProgressDisplay = "Scanning Open File.. Please Wait...";

						}
					}

				}
				catch (Exception e)
				{
					clsLog.WriteLog("(BCVssOpenFilesProcess32() - exception: " + e.Message + " in Culture_Settings", 0, 0);

				}



				// mcPrepSet is created on first use and then kept, so its started and finished
				// flags carry over between calls.
				if (mcPrepSet == null)
				{
					mcPrepSet = new cPrepSet();
				}

				Dictionary<string, cFile> colOpenFiles = new Dictionary<string, cFile>();


				intPhase = 1;

				colOpenFiles = mcPrepSet.VSSOpenFilesList();
				long lngRequiredFileCount = colOpenFiles.Count;
				if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
				{
					clsLog.WriteLog("[Debug Prep] - BCVssOpenFilesProcess32: Phase-1 Count=" + lngRequiredFileCount.ToString(), 0, 2);
				}

				// Zero open files means there is no VSS work, and neither branch below runs.
				if (lngRequiredFileCount <= 0)
				{
					return;
				}
				string[] requiredFiles;
				// The array has one slot per open file; the launch loop fills it in order starting
				// at index 0.
				if (lngRequiredFileCount > 1)
				{
					requiredFiles = new string[lngRequiredFileCount];
				}
				else
				{
					requiredFiles = new string[1];
				}

				intPhase = 2;

				if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
				{
					clsLog.WriteLog("[Debug Prep] - BCVssOpenFilesProcess32: Phase-2 mcPrepSet.VssRequiredFileCount=" + mcPrepSet.VssRequiredFileCount.ToString(), 0, 2);
					clsLog.WriteLog("[Debug Prep] - BCVssOpenFilesProcess32: Phase-2 Count=" + lngRequiredFileCount.ToString(), 0, 2);


				}

				// VssRequiredFileCount comes from mcPrepSet, separate from the dictionary count,
				// and both must be positive.
				if (mcPrepSet.VssRequiredFileCount > 0 && lngRequiredFileCount > 0)
				{
					if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
					{
						bool bF = mcPrepSet.VssOpenFileBackupStarted;
						clsLog.WriteLog("[Debug Prep] - BCVssOpenFilesProcess32: Phase-2 mcPrepSet.VssOpenFileBackupStarted=" + bF.ToString(), 0, 2);


					}

					// True once a previous call has launched the helper; false sends control to
					// the launch branch.
					if (mcPrepSet.VssOpenFileBackupStarted)
					{
						intPhase = 3;

						#region VSS Backup Logic

						intPhase = 31;

						// The status value is turned into a string and parsed, so it must read
						// "True" or "False" or Convert throws and the outer catch logs phase 31.
						bool bRunning = Convert.ToBoolean(isVssBackupRunning.ToString());
						clsLog.WriteLog("BCVssOpenFilesProcess32: bRunning = " + bRunning.ToString(), 0, 2);

						if (bRunning)
						{
							intPhase = 4;

							// Cancelling while the helper still runs marks the backup finished and
							// counts every required file as a copy error.
							if (bCanceled)
							{
								vssLib?.CancelBackup();
								mcPrepSet.VssOpenFileBackupFinished = true;
								mcPrepSet.VssFileCopyErrorCount =
									mcPrepSet.VssRequiredFileCount;
							}
						}
						else
						{
							intPhase = 5;

							// A string compare: any value other than exactly "True", including an
							// empty value, takes the else branch.
							if (isVssBackupSuccess == "True")
							{
								intPhase = 51;
								mcPrepSet.VssOpenFileBackupFinished = true;

								// The list is refreshed from the helper's results before it is
								// read, and the loop then walks mcPrepSet.mColOpenFiles rather
								// than the local colOpenFiles.
								mcPrepSet.UpdateVssOpenFileList(colOpenFiles);

								foreach (KeyValuePair<string, cFile> goColOpenFiles in mcPrepSet.mColOpenFiles)
								{
									cFile _cFile = goColOpenFiles.Value;
									if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
									{
										clsLog.WriteLog("After Update VSS[1] - : OriginalName = " + _cFile.OriginalName.ToString(), 0, 2);

										clsLog.WriteLog("After Update VSS[1] - : VssOriginalFilename = " + _cFile.VssOriginalFilename.ToString(), 0, 2);

										clsLog.WriteLog("After Update VSS[1] - : VssBackupFile = " + _cFile.VssBackupFile.ToString(), 0, 2);

										clsLog.WriteLog("After Update VSS[1] - : VssBackupFileIndex = " + _cFile.VssBackupFileIndex.ToString(), 0, 2);

										var bV = _cFile.VssBackupFinished;

										clsLog.WriteLog("After Update VSS[1] - : VssBackupFinished = " + bV.ToString(), 0, 2);

										clsLog.WriteLog("After Update VSS[1] - : EncryptedName = " + _cFile.EncryptedName.ToString(), 0, 2);

										clsLog.WriteLog("After Update VSS[1] - : CompressedName = " + _cFile.CompressedName.ToString(), 0, 2);

										clsLog.WriteLog("After Update VSS[1] - : OriginalSize = " + _cFile.OriginalSize.ToString(), 0, 2);
										clsLog.WriteLog("After Update VSS[1] - : OriginalSize = " + _cFile.OriginalSize.ToString(), 0, 2);

										clsLog.WriteLog("After Update VSS[1] - : BackupStatus = " + _cFile.BackupStatus.ToString(), 0, 2);

										clsLog.WriteLog("After Update VSS[1] - : EncryptMethod = " + _cFile.EncryptMethod.ToString(), 0, 2);

										clsLog.WriteLog("After Update VSS[1] - : FileCount = " + _cFile.FileCount.ToString(), 0, 2);

										clsLog.WriteLog("After Update VSS[1] - : PatchType = " + _cFile.PatchType.ToString(), 0, 2);

										var bB = _cFile.CompressComplete;
										clsLog.WriteLog("After Update VSS[1] - : CompressComplete = " + bB.ToString(), 0, 2);

										clsLog.WriteLog("After Update VSS[1] - : SubFolder = " + _cFile.SubFolder.ToString(), 0, 2);

									}

									if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
									{
										clsLog.WriteLog("After Update VSS[1] - : ErrorNumber Test", 0, 2);
										clsLog.WriteLog("After Update VSS[1] - : ErrorNumber = " + _cFile.ErrorNumber.ToString(), 0, 2);

									}

									// Error number 528 marks a file the helper could not snapshot;
									// any other value counts as a success.
									if (_cFile.ErrorNumber == 528)
									{
										vssError++;

										DataTable dt = new DataTable();
										dt = null;
										string strSQL = "";
										// Single quotes in the file name are doubled for the SQL
										// literal, so "O'Brien.doc" becomes 'O''Brien.doc'.
										strSQL = "SELECT * FROM [BackupAuditLog] " + "WHERE [SetNameID] = " + SetID + " And FileName='" + _cFile.OriginalName.Replace("'", "''") + "'  ORDER BY [ID]";

										dt = getDataforBatch_OLDB(strSQL, "BackupAuditLog", _ConnString_MainDB);

										// An audit row already logged for this set and file stops
										// a second exception record, so the exception,
										// not-prepared and skipped-byte counts grow only for the
										// first failure.
										if (dt == null || dt.Rows.Count <= 0)
										{
											lngExpCount++;
											clsLog.WriteLog("WARN: " + _cFile.ErrorString.ToString() + " for File: " +
															_cFile.OriginalName.ToString(), 0, 1);
											WriteException(SetID, Extension.ToString(), _cFile.OriginalName.ToString(),
														   _cFile.OriginalName.ToString(), _cFile.ErrorString.ToString(),
														   528);
											clsLog.WriteLog(
												"Vss-Failed [Filename][" + vssError + "] = " +
												_cFile.OriginalName.ToString(), 0, 9);
											if (mcPrepSet != null)
											{
												mcPrepSet.IncrementFilesNotPrepared();
											}


											mlngFilesNotPrepared++;
											// Skipped bytes grow by the file's original size, e.g.
											// a 4096-byte file adds 4096 to lngSkippedBytes.
											lngSkippedBytes += Convert.ToInt64(_cFile.OriginalSize.ToString());
										}

										try
										{
											dt.Dispose();
										}
										catch (Exception e)
										{


										}

										clsLog.WriteLog("File not prepared-[VSS32-1] [Filename] = [" +
														mlngFilesNotPrepared + "] " + _cFile.OriginalName.ToString(), 0, 4);
										clsLog.WriteLog("File not prepared-RemoveCatalogTempEntry = [SetID :" + SetID + "] ", 3, 2);
										clsLog.WriteLog("File not prepared-RemoveCatalogTempEntry = [sSubFolderforCompress :" + sSubFolderforCompress.ToString() + "] ", 3, 2);
										clsLog.WriteLog("File not prepared-RemoveCatalogTempEntry = [errItem.OriginalName. :" +
														_cFile.OriginalName.ToString() + "] ", 3, 2);

										// The temporary catalog entry is removed for every failed
										// file, whether or not an exception was written.
										RemoveCatalogTempEntry(SetID, sSubFolderforCompress, _cFile.OriginalName.ToString());
									}
									else
									{
										vssSuccess++;
										if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
										{
											clsLog.WriteLog("Vss-Success [Filename][" + vssSuccess + "] = " +
												_cFile.OriginalName.ToString(), 0, 8);
										}

										// Files that passed are queued in arrVssCompItems for the
										// later compression step.
										arrVssCompItems.Add(_cFile);

									}

								}
							}
							else
							{
								// Reached when the helper is not running and its success flag is
								// not "True"; files are still sorted by their own error numbers.
								intPhase = 6;

								if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
								{
									clsLog.WriteLog("[Open File] VSS Snapshot Backup Finished.", 0, 2);

								}

								// This path sets the worker thread count to one before harvesting.
								numThreads = 1;

								mcPrepSet.VssOpenFileBackupFinished = true;

								mcPrepSet.UpdateVssOpenFileList(colOpenFiles);

								foreach (KeyValuePair<string, cFile> goColOpenFiles in mcPrepSet.mColOpenFiles)
								{
									cFile _cFile = goColOpenFiles.Value;
									if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
									{
										clsLog.WriteLog("After Update VSS[2] - : OriginalName = " + _cFile.OriginalName.ToString(), 0, 2);

										clsLog.WriteLog("After Update VSS[2] - : VssOriginalFilename = " + _cFile.VssOriginalFilename.ToString(), 0, 2);

										clsLog.WriteLog("After Update VSS[2] - : VssBackupFile = " + _cFile.VssBackupFile.ToString(), 0, 2);

										clsLog.WriteLog("After Update VSS[2] - : VssBackupFileIndex = " + _cFile.VssBackupFileIndex.ToString(), 0, 2);

										var bV = _cFile.VssBackupFinished;

										clsLog.WriteLog("After Update VSS[2] - : VssBackupFinished = " + bV.ToString(), 0, 2);

										clsLog.WriteLog("After Update VSS[2] - : EncryptedName = " + _cFile.EncryptedName.ToString(), 0, 2);

										clsLog.WriteLog("After Update VSS[2] - : CompressedName = " + _cFile.CompressedName.ToString(), 0, 2);

										clsLog.WriteLog("After Update VSS[2] - : OriginalSize = " + _cFile.OriginalSize.ToString(), 0, 2);
										clsLog.WriteLog("After Update VSS[2] - : OriginalSize = " + _cFile.OriginalSize.ToString(), 0, 2);

										clsLog.WriteLog("After Update VSS[2] - : BackupStatus = " + _cFile.BackupStatus.ToString(), 0, 2);

										clsLog.WriteLog("After Update VSS[2] - : EncryptMethod = " + _cFile.EncryptMethod.ToString(), 0, 2);

										clsLog.WriteLog("After Update VSS[2] - : FileCount = " + _cFile.FileCount.ToString(), 0, 2);

										clsLog.WriteLog("After Update VSS[2] - : PatchType = " + _cFile.PatchType.ToString(), 0, 2);

										var bB = _cFile.CompressComplete;
										clsLog.WriteLog("After Update VSS[2] - : CompressComplete = " + bB.ToString(), 0, 2);

										clsLog.WriteLog("After Update VSS[2] - : SubFolder = " + _cFile.SubFolder.ToString(), 0, 2);

									}

									if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
									{

										clsLog.WriteLog("After Update VSS[2] - : errItem.ErrorNumber = " + _cFile.ErrorNumber.ToString(), 0, 2);
										clsLog.WriteLog("After Update VSS[2] - : errItem.OriginalName = " + _cFile.OriginalName.ToString(), 0, 2);
										clsLog.WriteLog("After Update VSS[2] - : errItem.CompressedName = " + _cFile.CompressedName.ToString(), 0, 2);
										clsLog.WriteLog("After Update VSS[2] - : errItem.ModDate = " + _cFile.ModDate.ToString(), 0, 2);
										if (_cFile.ErrorNumber == 528)
										{
											clsLog.WriteLog("After Update VSS - : errItem.ErrorString = " + _cFile.ErrorString.ToString(), 0, 2);

										}
									}
									// Same failure handling as the success branch: audit lookup,
									// optional exception record, then catalog temp entry removal.
									if (_cFile.ErrorNumber == 528)
									{
										vssError++;
										clsLog.WriteLog(
											"Vss-Failed [Filename][" + vssError + "] = " + _cFile.OriginalName.ToString(),
											0, 9);

										DataTable dt = new DataTable();
										dt = null;
										string strSQL = "";
										strSQL = "SELECT * FROM [BackupAuditLog] " + "WHERE [SetNameID] = " + SetID + " And FileName='" + _cFile.OriginalName.Replace("'", "''") + "'  ORDER BY [ID]";

										dt = getDataforBatch_OLDB(strSQL, "BackupAuditLog", _ConnString_MainDB);

										if (dt == null || dt.Rows.Count <= 0)
										{
											lngExpCount++;
											clsLog.WriteLog("WARN: " + _cFile.ErrorString.ToString() + " for File: " +
															_cFile.OriginalName.ToString(), 0, 1);
											WriteException(SetID, Extension.ToString(), _cFile.OriginalName.ToString(),
														   _cFile.OriginalName.ToString(), _cFile.ErrorString.ToString(),
														   528);
											clsLog.WriteLog(
												"Vss-Failed [Filename][" + vssError + "] = " +
												_cFile.OriginalName.ToString(), 0, 9);
											if (mcPrepSet != null)
											{
												mcPrepSet.IncrementFilesNotPrepared();
											}


											mlngFilesNotPrepared++;
											lngSkippedBytes += Convert.ToInt64(_cFile.OriginalSize.ToString());
										}

										try
										{
											dt.Dispose();
										}
										catch (Exception e)
										{


										}

										clsLog.WriteLog("File not prepared-[VSS32-2] [Filename] = [" +
														mlngFilesNotPrepared + "] " + _cFile.OriginalName.ToString(), 0, 4);
										clsLog.WriteLog("File not prepared-RemoveCatalogTempEntry = [SetID :" + SetID + "] ", 3, 2);
										clsLog.WriteLog("File not prepared-RemoveCatalogTempEntry = [sSubFolderforCompress :" + sSubFolderforCompress.ToString() + "] ", 3, 2);
										clsLog.WriteLog("File not prepared-RemoveCatalogTempEntry = [errItem.OriginalName. :" +
														_cFile.OriginalName.ToString() + "] ", 3, 2);
										RemoveCatalogTempEntry(SetID, sSubFolderforCompress, _cFile.OriginalName.ToString());
									}
									else
									{
										vssSuccess++;
										if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
										{
											clsLog.WriteLog("Vss-Success [Filename][" + vssSuccess + "] = " +
												_cFile.OriginalName.ToString(), 0, 8);
										}
										// Non-failed files are queued the same way as in the
										// success branch.
										arrVssCompItems.Add(_cFile);
									}

								}

							}
						}

						#endregion
					}
					else
					{
						// A new launch starts a fresh compression list, dropping items from any
						// earlier run.
						arrVssCompItems = new System.Collections.ArrayList();

						intPhase = 7;

						intPhase = 8;


						if (bCanceled)
						{
							// After a cancel, every required file is counted as a copy error, and
							// nothing is launched below.
							mcPrepSet.VssOpenFileBackupFinished = true;
							mcPrepSet.VssFileCopyErrorCount = mcPrepSet.VssRequiredFileCount;
						}

						// The helper receives this folder as its only argument, so it is created
						// first when missing.
						string strSysPath = AppendBS(VssTempFolder);

						if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
						{
							clsLog.WriteLog("[DEBUG] BCVssOpenFilesProcess32 - strSysPath= " + strSysPath, 0, 2);

						}
						if (!System.IO.Directory.Exists(strSysPath))
						{
							System.IO.Directory.CreateDirectory(strSysPath);
						}


						intPhase = 9;

						intFileCount = 1;

						if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
						{
							clsLog.WriteLog("[DEBUG] BCVssOpenFilesProcess32 - bOpenFilesBackupInProgress= " + bOpenFilesBackupInProgress.ToString(), 0, 2);

						}

						// Forced to false just before the test, so only bCanceled can stop the
						// launch.
						bOpenFilesBackupInProgress = false;
						if (!bOpenFilesBackupInProgress && !bCanceled)
						{
							string strRequiredFiles = string.Empty;


							// The writer targets the same status file read at the top of the
							// method.
							var iniWrite = new IniReadWrite(strVssStatusFileName);

							foreach (KeyValuePair<string, cFile> goColOpenFiles in colOpenFiles)
							{
								cFile _cFile = goColOpenFiles.Value;
								// intFileCount starts at 1, so the first file lands in
								// requiredFiles[0].
								requiredFiles[(intFileCount - 1)] = _cFile.OriginalName;
								// Names are joined with ';' and no trailing separator: files A and
								// B give "A;B".
								if (string.IsNullOrEmpty(strRequiredFiles))
								{
									strRequiredFiles = _cFile.OriginalName.ToString();

								}
								else
								{
									strRequiredFiles = strRequiredFiles + ";" + _cFile.OriginalName.ToString();
								}
								if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
								{
									clsLog.WriteLog("[Open File] File added for VSS Snapshot backup - " + Convert.ToString(intFileCount) + " - " + _cFile.OriginalName, 0, 2);

								}

								clsLog.WriteLog("[Open File] File added for VSS Snapshot backup - " + Convert.ToString(intFileCount) + "-" + _cFile.OriginalName, 1, 1);
								intFileCount++;
							}

							// The joined list is stored under the OFA section for the helper to
							// find.
							iniWrite.WriteSection("OFA", strRequiredFiles);

							if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
							{
								clsLog.WriteLog("[Open File] Starting VSS Snapshot backup.", 0, 2);
								clsLog.WriteLog("[Open File] VSS Snapshot backup [strSysPath] = " + strSysPath, 0, 2);

							}

							clsLog.WriteLog("[Open File] Starting VSS Snapshot Backup.", 1, 1);
							bOpenFilesBackupInProgress = true;

							string strCmdLineargu = string.Empty;
							string strCmdLinearg = string.Empty;
							string strSystemPath;

							strSystemPath = string.Empty;
							strSystemPath = AppendBS(VssTempFolder);
							// The helper executable is expected in the application folder.
							strCmdLinearg = AppendBS(sAppFolder) + "rbVssLibrary.exe";
							// The argument starts with a space and holds the temp folder with its
							// trailing backslash.
							strCmdLineargu = " " + strSystemPath;


							// The status keys are set to running and not yet successful before
							// launch, so a later read sees a run in progress until the helper
							// updates them.
							iniWrite.IniWriteValue("VSSBackup", "BackupRunning","True");
							iniWrite.IniWriteValue("VSSBackup", "BackupSuccess", "False");

							var prcN = new Process
							{
								StartInfo = { FileName = strCmdLinearg, Arguments = strCmdLineargu, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden}
							};

							if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
							{
								clsLog.WriteLog("[Open File] VSS Snapshot backup- Process Begin" ,0, 2);

							}
							prcN.Start();


							// Blocks the calling thread until the helper exits, with no timeout.
							prcN.WaitForExit();
							// The helper has exited, so it is no longer running even if it did not
							// rewrite the status before exiting.
							iniWrite.IniWriteValue("VSSBackup", "BackupRunning", "False");
							// Setting this flag makes the next call take the harvest branch
							// instead of launching again.
							mcPrepSet.VssOpenFileBackupStarted = true;

							if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
							{
								clsLog.WriteLog("[Open File] VSS Snapshot - Process End", 0, 2);

							}

						}
					}
				}

			}
			catch (Exception e)
			{
				clsLog.WriteLog("(BCVssOpenFilesProcess32() - exception: " + e.Message + " in Phase " + Convert.ToString(intPhase), 0, 1);
			}

			// Cleared only after normal completion or a caught exception; the early return skips
			// it.
			strPrepareProgress = "";
		}



		/// <summary>
		/// Creates a new catalog database module, passes it the session settings, then records
		/// whether it is open and loads the global filters. Exceptions are swallowed, so bDBOpen
		/// and globalfilters keep their old values on failure.
		/// </summary>
		public void InitializeDB()
		{
			try
			{
				clsLog.WriteLog("[Debug Prep] - InitializeDB : Start ", 3, 0);

				dbMod = new DBModule.modDB();

				dbMod.SecureKey = strSecureKey;
				dbMod.SetID = lngSetID;
				dbMod.EncryptMethod = intEncryptMethod;
				dbMod.Extension = strExtension;
				dbMod.Version = strVersion;
				dbMod.SessionLog = strSessionLog;

				bDBOpen = dbMod.IsDBOpen;
				globalfilters = dbMod.GetGlobalFilters();
			}
			catch (Exception)
			{

			}
		}

		/// <summary>
		/// Closes only when bDBOpen is set, and clears the flag so a second call does nothing.
		/// </summary>
		public void CloseDB()
		{
			try
			{
				if (bDBOpen)
				{
					dbMod.CloseDB();
					bDBOpen = false;
				}
			}
			catch (Exception)
			{

			}
		}

		/// <summary>
		/// Plugin items are keyed by sItem, and the dictionary is created on first use.
		/// </summary>
		public void AddPluginItem(long lngSetid, string sItem, string sBkpType, string sDepFolder, string sPluginType, string sPluginExt, string sIncrList, string sBackupType, string sFilePath, string strFullBackupStamp, string strFile, string strWriterId)
		{
			clsLog.WriteLog("[Debug Prep] - AddPluginItem: Begin", 3, 2);
			if (mColPluginItems == null)
				mColPluginItems = new System.Collections.Generic.Dictionary<string, cPluginItem>();
			var pluginItem = new cPluginItem((int)lngSetid, sItem, sBkpType, sDepFolder, sPluginType, sPluginExt, sIncrList, sBackupType, sFilePath, strFile, strWriterId, strFullBackupStamp);

			try
			{
				// A duplicate item name is ignored, so the first item added for a name is kept.
				if (!mColPluginItems.ContainsKey(sItem))
				{
					mColPluginItems.Add(sItem, pluginItem);
				}

			}
			catch
			{

			}
		}


		/// <summary>
		/// Returns the dependent folder of the last item matching both the plugin name and the item
		/// name, or "Full" when none match or any exception occurs, including an empty collection.
		/// sBackupStamp changes only on a match.
		/// </summary>
		public string getDependentFolder(string sItem, string sPluginName, ref string sBackupStamp)
		{
			clsLog.WriteLog("[Debug Prep] - getDependentFolder: Begin", 3, 2);

			string returnval = "Full";
			try
			{
				foreach (KeyValuePair<string, cPluginItem> goItem in mColPluginItems)
				{
					cPluginItem pluginItem = goItem.Value;

					if (pluginItem.PluginName == sPluginName)
					{
						if (pluginItem.ItemName == sItem)
						{
							returnval = pluginItem.DependentFolder;
							sBackupStamp = pluginItem.FullBackupStamp;

						}
					}
				}

				return returnval;
			}
			catch
			{
				return returnval;
			}
		}

		/// <summary>
		/// Builds a patch file name: extension folder, CRC, seven-digit counter, the name parts,
		/// then "patch" plus PatchCount and ".rbp". For example, lCount 42 gives "0000042" and
		/// PatchCount 3 ends the name in "patch3.rbp".
		/// </summary>
		public string GenTargetFileName(string strFileName, long PatchCount, string strExt, long lCount)
		{
			clsLog.WriteLog("[Debug Prep] - GenTargetFileName: Begin", 3, 2);

			string myCRC;
			myCRC = CalculateCRC(strFileName);
			if (myCRC == ("0"))
			{
				// A CRC of "0" is replaced by the path with colons and backslashes stripped, so
				// "C:\Data\" becomes "CData".
				myCRC = Strings.Replace(Strings.Replace(GetFilePath(strFileName), ":", "", 1, -1, CompareMethod.Text), "\\", "", 1, -1, CompareMethod.Text);
			}

			string sSubname = lCount.ToString("0000000");
			return strExt + "\\" + myCRC + sSubname + OnlyFileName(FileNameOnly(strFileName)) + FileExtensionOnly(strFileName) + "patch" + Convert.ToString(PatchCount) + ".rbp";
		}



		/// <summary>
		/// Counts the file as selected, works out plugin and link settings, builds a store name and
		/// appends a catalog row. The counters grow before the append, so they include files whose
		/// append returns false.
		/// </summary>
		public bool AppendCatalog(string filename, string fullname, DateTime lastwrite, DateTime lastaccess, DateTime created, Int64 size)
		{

			clsLog.WriteLog("[Debug Prep] - AppendCatalog: Begin", 3, 2);

			try
			{
				schFilesToProcess += 1;
				mlngFilesSelected++;
				mfullsize = mfullsize + size;

				mlngBytesSelected += size;
				mlngFullCount++;

				dbMod.FilesSelected = mlngFilesSelected;
				dbMod.BytesSelected = mlngBytesSelected;

				clsLog.WriteLog("[Debug Prep] - AppendCatalog: schFilesToProcess = " + schFilesToProcess.ToString(), 3, 2);
				clsLog.WriteLog("[Debug Prep] - AppendCatalog: mlngFilesSelected = " + mlngFilesSelected.ToString(), 3, 2);
				clsLog.WriteLog("[Debug Prep] - AppendCatalog: mfullsize = " + mfullsize.ToString(), 3, 2);
				clsLog.WriteLog("[Debug Prep] - AppendCatalog: mlngBytesSelected = " + mlngBytesSelected.ToString(), 3, 2);
				clsLog.WriteLog("[Debug Prep] - AppendCatalog: mlngFullCount = " + mlngFullCount.ToString(), 3, 2);

				// Non-plugin files clear the plugin name and dependent folder, so values from a
				// previous file do not carry over.
				if (checkPluginExt(fullname) == false)
				{
					strPluginName = "";
					strDepFolder = "";
				}
				else
				{
					dbMod.ExchTempFolder = AppendBS(TempPath) + "Exchange Server";

					strPluginName = getPluginFromExt(fullname);
					strDepFolder = getDependentFolder(getPluginItemName(fullname), strPluginName, ref stevvaNexStamp);

					// A dependent folder of "Full" selects full linking, and any other folder
					// selects incremental linking.
					if (strDepFolder == "Full")
					{
						intLinkType = (int)LinkingType.LinkingTypeFull;
					}
					else
					{
						intLinkType = (int)LinkingType.LinkingTypeIncremental;
					}
				}

				bool bReturn;
				// BitBackup rows carry the patch fields, while other backup types write empty
				// patch values and the folder "Full".
				if (intschType == (int)BackupEngine.BkpTypeBitBackup)
				{
					// A full patch resets the patch count and uses the normal store name; other
					// patch types get a dummy name built from the BitBackup temp target.
					if (PatchType == (int)PatchListValues.FULL)
					{
						PatchCount = 0;
						strFullPFolder = "Full";

						strStorename = StoreNameCreate(fullname, strExtension, schFilesToProcess, intschType, intPatchType, strPluginName, intLinkType, size);
					}
					else
					{
						strStorename = DummyStoreNameCreate(AppendBS(BitBackupTemp) + strTargetFile, strExtension, schFilesToProcess, intschType, intPatchType, strPluginName, intLinkType, size);
					}

					bReturn = dbMod.AppendCatalog(fullname, strStorename, "", lastwrite, strPluginName, strDepFolder, stevvaNexStamp, strBasePatchName, lngPatchCount, lngBaseRes, intPatchType, strTargetFile, strFullPFolder);

					if (!bReturn)
					{
						clsLog.WriteLog("(AppendCatalog error)" + dbMod.LastError, 0, 2);
						return false;
					}
				}
				else
				{
					strStorename = StoreNameCreate(fullname, strExtension, schFilesToProcess, intschType, intPatchType, strPluginName, intLinkType, size);

					bReturn = dbMod.AppendCatalog(fullname, strStorename, "", lastwrite, strPluginName, strDepFolder, stevvaNexStamp, "", 0, 0, 0, "", "Full");

					if (!bReturn)
					{
						clsLog.WriteLog("(AppendCatalog error)" + dbMod.LastError, 0, 2);
						return false;
					}
					else
					{
						// Only non-BitBackup files are queued for compression here, with status 0
						// and compression not yet done.
						cFile _cfile = new cFile();
						_cfile.OriginalName = fullname;
						_cfile.EncryptedName = strStorename;
						_cfile.CompressedName = strStorename;
						_cfile.OriginalSize = size;
						_cfile.BackupStatus = 0;
						_cfile.EncryptMethod = intEncryptMethod;
						_cfile.FileCount = schFilesToProcess;
						_cfile.PatchType = intPatchType;
						_cfile.CompressComplete = false;
						arrCompItems.Add(_cfile);
					}
				}

				return true;

			}

			catch (Exception e)
			{
				clsLog.WriteLog("Excp(AppendCatalog()): " + e.Message, 0, 1);
				return false;
			}
		}


		/// <summary>
		/// Builds the base file name with the same CRC and seven-digit counter scheme as
		/// GenTargetFileName but ending in ".rbb". OnlyName leaves out the extension folder prefix,
		/// and any exception returns an empty string.
		/// </summary>
		public string GenBaseFileName(string strFileName, string strExt, long lCount, bool OnlyName)
		{
			clsLog.WriteLog("[Debug Prep] - GenBaseFileName: Begin", 3, 2);

			//Build Filename for Storage
			try
			{
				string myCRC;
				myCRC = CalculateCRC(strFileName);
				if (myCRC == ("0"))
				{
					myCRC = Strings.Replace(Strings.Replace(GetFilePath(strFileName), ":", "", 1, -1, CompareMethod.Text), "\\", "", 1, -1, CompareMethod.Text);
				}

				string sSubname = lCount.ToString("0000000");
				string strpOfname;

				if (OnlyName)
				{
					strpOfname = myCRC + sSubname + OnlyFileName(FileNameOnly(strFileName)) + FileExtensionOnly(strFileName) + ".rbb";
				}
				else
				{
					strpOfname = strExt + "\\" + myCRC + sSubname + OnlyFileName(FileNameOnly(strFileName)) + FileExtensionOnly(strFileName) + ".rbb";
				}

				return strpOfname;
			}
			catch (Exception e)
			{
				clsLog.WriteLog("Excp(GenBaseFileName()): " + e.Message, 0, 1);
				return "";
			}
		}

		/// <summary>
		/// Builds a storage name with a shortened original name, a timestamp, fixed zero indexes,
		/// the counter, a drive code, and type, plugin and link letters, ending in sExt plus
		/// ".rbx". LinkType is not read here, and the link letter is always "N".
		/// </summary>
		public string DummyStoreNameCreate(string strOrigName, string sExt, long lCount, int BackupType,
												 int ResultCode, string PluginType, int LinkType, long lngSize)
		{
			clsLog.WriteLog("[Debug Prep] - DummyStoreNameCreate: Begin", 3, 2);

			string sOrigFilenameText, sDateTime, sPreindex, sPostindex, sCountIndex;

			// A zero or negative intStoreNameChars leaves out the name prefix completely.
			int xNLength = intStoreNameChars;
			sPreindex = "00000000";
			if (xNLength > 0)
			{
				sOrigFilenameText = FileNameOnly(strOrigName);

				if (!clsgen.ContainsUnicodeCharacter(sOrigFilenameText))
				{
					// Names are cut to the limit and spaces become underscores: if FileNameOnly
					// gives "My File.txt" and the limit is 5, the prefix is "My_Fi", later
					// "My_Fi_".
					if (Strings.Len(sOrigFilenameText) > xNLength)
					{
						sOrigFilenameText = Strings.Left(sOrigFilenameText, xNLength);
					}
					sOrigFilenameText = Strings.Replace(sOrigFilenameText, " ", "_", 1, -1, CompareMethod.Text);
				}
				else
				{
					// Names with Unicode characters are replaced first, then cut and underscored
					// the same way.
					sOrigFilenameText = clsgen.ReplacedUnicodeFilename(sOrigFilenameText);

					if (Strings.Len(sOrigFilenameText) > xNLength)
					{
						sOrigFilenameText = Strings.Left(sOrigFilenameText, xNLength);
					}

					sOrigFilenameText = Strings.Replace(sOrigFilenameText, " ", "_", 1, -1, CompareMethod.Text);
				}
			}
			else
			{
				sOrigFilenameText = "";
			}

			DateTime dtnow = DateTime.Now;
			// The timestamp is 12 digits, date then hours and minutes, with no seconds, so names
			// built in the same minute differ only in their other parts.
			sDateTime = Strings.Format(dtnow, "yyyyMMdd") + Strings.Format(dtnow, "HHmm");

			sCountIndex = lCount.ToString("0000000");


			string sNameAsc, sType, sLinktype, sPluginSign;

			int lEnd = strOrigName.IndexOf(":");

			// strOrigName must contain ':'; the character code of the uppercased first character
			// before it is used, so drive "c:" gives "67".
			sNameAsc = Strings.Asc(Strings.Left(strOrigName, lEnd).ToUpper()).ToString();
			sPostindex = "000000000000";

			sType = BackupTypeDescription(BackupType);

			string strBType = "";
			// BitBackup result codes map to F, B or P; any other code leaves the letter empty.
			// Other types use the first letter of their description.
			if (sType == "BitBackup")
			{
				if (ResultCode == (int)BitBackupResult.BBRESULT_FULL)
				{

					strBType = "F";
				}

				if (ResultCode == (int)BitBackupResult.BBRESULT_BASE)
				{
					strBType = "B";
				}

				if (ResultCode == (int)BitBackupResult.BBRESULT_PATCH)
				{
					strBType = "P";
				}



			}
			else
			{
				strBType = Strings.Left(sType, 1);
			}

			// Each known plugin name maps to one letter, and any other name, including an empty
			// one, gives "N".
			switch (PluginType)
			{
				case "System State":
					sPluginSign = "S";
					break;
				case "Active Directory":
					sPluginSign = "A";
					break;
				case "SQL Server":
					sPluginSign = "Q";
					break;
				case "Exchange Server":
					sPluginSign = "X";
					break;
				case "SharePoint":
					sPluginSign = "P";
					break;
				case "Exchange Server(VSS)":
					sPluginSign = "C";
					break;
				case "Exchange Server-Database Level":
					sPluginSign = "C";
					break;
				case "Active Directory(VSS)":
					sPluginSign = "D";
					break;
				case "Outlook":
					sPluginSign = "O";
					break;
				default:
					sPluginSign = "N";
					break;
			}

			sLinktype = "N";

			if (sOrigFilenameText != "")
				sOrigFilenameText = sOrigFilenameText + "_";

			// The pieces are joined in a fixed order. The dot sits after the timestamp, followed
			// by 8 and 12 zeros and the seven-digit counter.
			return sOrigFilenameText + sDateTime + "." + sPreindex + sPostindex + sCountIndex + sNameAsc + strBType + sPluginSign + sLinktype + sExt + ".rbx";
		}


	}
}
