/*
 * Copies one file byte for byte into every configured destination under its EncryptedName, taking
 * it from the source path or, for VSS items, from the moved snapshot file. When there is no server
 * transfer, it also uploads the file to S3 or Google Drive from a TempPath cache copy. It then
 * records the result in the catalog tables and in the preparation counters. The method reads and
 * writes fields it shares with the rest of ScanEngine: the transfer-mode flags, the oleDB
 * connection, mcPrepSet, and the byte and file totals. The steps run in a fixed order: folders,
 * copies, uploads, catalog, counters, and a completion check that sets the timers once every
 * selected file is counted. Any failure that reaches the outer catch is sorted by its message
 * text: the item is released for another attempt, reported as unreadable, or counted as not
 * prepared and its catalog entry removed.
 */
using System;
namespace ScanLibrary
{
	public partial class ScanEngine
	{
				/// <summary>
				/// CompItem.OriginalName, SubFolder and EncryptedName are used with Replace or
				/// ToString on most paths, so a null in any of them throws. That exception is
				/// handled by the method's own catch like any other copy failure.
				/// </summary>
				private void Copy_No_Enc_Comp_Files(cFile CompItem)
		{
			// Debug logging throughout is gated on strNpLog being exactly "Prep", "PrepP" or
			// "True". The string comparison is case-sensitive, so a value such as "prep" turns all
			// of these messages off.
			if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
				clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: Begin", 0, 2);
			}
			// Both drive ids go into the catalog as they stand, so they are written as empty
			// strings unless an upload assigns them. In this method only the Google Drive branch
			// assigns G_GoogleDriveFileId, and G_OneDriveFileId stays empty.
			string G_OneDriveFileId = "";
			string G_GoogleDriveFileId = "";
			// Set from the staging row's Plugin column; when true, the archive bit of the source
			// is left unchanged after the catalog insert.
			bool isPluginDB = false;
			// DBSQLquery is reused by the select, the update and the delete, so each branch
			// overwrites it before it is executed.
			string DBSQLquery = string.Empty;

			// Created on demand because the counter increments and the completion check near the
			// end dereference mcPrepSet.
			if (mcPrepSet == null) {
				mcPrepSet = new cPrepSet();
			}
			try
			{
				// The source length in bytes. It is read once before the catalog update and again
				// before the counters, where a missing source falls back to CompressedSize or
				// OriginalSize.
				long origsize;
				// bIsServerTrans is not part of this test, so a run whose only transfer is a
				// server transfer takes the else branch. The else branch just caches the file and
				// updates its catalog row.
				if (bIsLocalTrans || bIsCloudTrans || bIsC2DTrans || IsS3Transfer || IsGoogleDriveTransfer || IsOneDriveTransfer) {
					// replace with temp location as the dest folder while backup finishes
					string targetDirectory = string.Empty;

					// updated to create the folder path not consider the BOTH Server and Cloud as a selection
					if (bIsC2DTrans && TempPathLocation_C2D != "") {
						// Each destination folder is the root plus SubFolder with every "/"
						// removed; for example "/Docs/Tax/" becomes "DocsTax", so nested
						// subfolders collapse into one folder name. The three blocks run
						// independently and can all create a folder for the same file.
						targetDirectory = AppendBS(TempPathLocation_C2D) + CompItem.SubFolder.Replace("/", "");
						if (!System.IO.Directory.Exists(targetDirectory)) {
							System.IO.Directory.CreateDirectory(targetDirectory);
						}
					}
					if (bIsCloudTrans && CloudPath != "") {
						targetDirectory = AppendBS(CloudPath) + CompItem.SubFolder.Replace("/", "");
						if (!System.IO.Directory.Exists(targetDirectory)) {
							System.IO.Directory.CreateDirectory(targetDirectory);
						}
					}
					if (bIsLocalTrans && LocalPath != "") {
						targetDirectory = AppendBS(LocalPath) + CompItem.SubFolder.Replace("/", "");
						if (!System.IO.Directory.Exists(targetDirectory)) {
							System.IO.Directory.CreateDirectory(targetDirectory);
						}
					}
					if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
						if (bIsC2DTrans && TempPathLocation_C2D != "") {
							clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: TempPathLocation_C2D = " + TempPathLocation_C2D.ToString(), 0, 2);
						}
						if (bIsCloudTrans && CloudPath != "") {
							clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: CloudPath = " + CloudPath.ToString(), 0, 2);
						}
						if (bIsLocalTrans && LocalPath != "") {
							clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: LocalPath = " + LocalPath.ToString(), 0, 2);
						}
						clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: CompItem.SubFolder = " + CompItem.SubFolder.ToString(), 0, 2);
						// targetDirectory holds only the last root that was set, so Local wins
						// over Cloud, which wins over C2D. Nothing besides this log line reads it.
						clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: Destination Location = " + targetDirectory.ToString(), 0, 2);
					}
					if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
						clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: CompItem.OriginalName = " + CompItem.OriginalName.ToString(), 0, 2);
						clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: CompItem.SubFolder = " + CompItem.SubFolder.ToString(), 0, 2);
						clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: CompItem.EncryptedName = " + CompItem.EncryptedName.ToString(), 0, 2);
					}
					// A server transfer keeps a copy under TempPath\Cache\<flattened SubFolder>,
					// named by EncryptedName. The overwrite flag of File.Copy replaces a cache
					// file of the same name left by an earlier run.
					if (bIsServerTrans == true) {
						//cacheFile
						if (CompItem.VssBackupRequired == false) {
							// Directory.CreateDirectory creates every missing level of the path,
							// so one call covers both Cache and the subfolder.
							if (!System.IO.Directory.Exists(AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")))) {
								System.IO.Directory.CreateDirectory(AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")));
							}

							System.IO.File.Copy(CompItem.OriginalName, AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")) + CompItem.EncryptedName, true);
						} else {
							if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
								// For VSS items the snapshot file is moved to VssOriginalFilename,
								// and the copy is taken from that path instead of OriginalName.
								clsLog.WriteLog("[Debug-Prep] NEC- CompItem.VssBackupFile = " + CompItem.VssBackupFile.ToString(), 0, 2);
								clsLog.WriteLog("[Debug-Prep] NEC- CompItem.VssOriginalFilename = " + CompItem.VssOriginalFilename.ToString(), 0, 2);
							}
							try {
								// Several branches can each try this same move for one file, for
								// example a server transfer plus a C2D transfer. The first move
								// succeeds; the later ones find no source, throw, and are ignored,
								// so their copies still read VssOriginalFilename.
								System.IO.File.Move(CompItem.VssBackupFile, CompItem.VssOriginalFilename);
							} catch (Exception ex) {
							}

							if (!System.IO.Directory.Exists(AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")))) {
								System.IO.Directory.CreateDirectory(AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")));
							}

							System.IO.File.Copy(CompItem.VssOriginalFilename, AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")) + CompItem.EncryptedName, true);
						}
					}

					// The C2D, Cloud and Local blocks write the same bytes under the same
					// EncryptedName into their own roots, and any combination of them can run for
					// one file.
					if (bIsC2DTrans && TempPathLocation_C2D != "") {
						// cache from src
						if (CompItem.VssBackupRequired == false) {
							if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
								clsLog.WriteLog("[Debug-Prep] NEC - Nonvss - C2D - TargetFile = " + AppendBS(TempPathLocation_C2D) + CompItem.SubFolder.Replace("/", "") + "\\" + CompItem.EncryptedName, 0, 2);
							}
							// File.Copy does not create folders; this relies on the folder made
							// near the top of the branch from the same root and flattened
							// SubFolder.
							System.IO.File.Copy(CompItem.OriginalName, AppendBS(TempPathLocation_C2D) + CompItem.SubFolder.Replace("/", "") + "\\" + CompItem.EncryptedName, true);
						} else {
							if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
								clsLog.WriteLog("[Debug-Prep] NEC - C2D - CompItem.VssBackupFile = " + CompItem.VssBackupFile.ToString(), 0, 2);
								clsLog.WriteLog("[Debug-Prep] NEC - C2D - CompItem.VssOriginalFilename = " + CompItem.VssOriginalFilename.ToString(), 0, 2);
							}
							try {
								System.IO.File.Move(CompItem.VssBackupFile, CompItem.VssOriginalFilename);
							} catch (Exception ex) {
							}
							System.IO.File.Copy(CompItem.VssOriginalFilename, AppendBS(TempPathLocation_C2D) + AppendBS(CompItem.SubFolder.Replace("/", "")) + CompItem.EncryptedName, true);
						}
					}

					if (bIsCloudTrans && CloudPath != "") {
						// cache to local only
						if (CompItem.VssBackupRequired == false) {
							if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
								clsLog.WriteLog("[Debug-Prep] NEC - Nonvss - Cloud - TargetFile = " + AppendBS(CloudPath) + CompItem.SubFolder.Replace("/", "") + "\\" + CompItem.EncryptedName, 0, 2);
							}
							System.IO.File.Copy(CompItem.OriginalName, AppendBS(CloudPath) + CompItem.SubFolder.Replace("/", "") + "\\" + CompItem.EncryptedName, true);
						} else {
							if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
								clsLog.WriteLog("[Debug-Prep] NEC - Cloud - CompItem.VssBackupFile = " + CompItem.VssBackupFile.ToString(), 0, 2);
								clsLog.WriteLog("[Debug-Prep] NEC - Cloud - CompItem.VssOriginalFilename = " + CompItem.VssOriginalFilename.ToString(), 0, 2);
							}
							try {
								System.IO.File.Move(CompItem.VssBackupFile, CompItem.VssOriginalFilename);
							} catch (Exception ex) {
							}
							System.IO.File.Copy(CompItem.VssOriginalFilename, AppendBS(CloudPath) + AppendBS(CompItem.SubFolder.Replace("/", "")) + CompItem.EncryptedName, true);
						}
					}
					if (bIsLocalTrans && LocalPath != "") {
						// cache to local only
						if (CompItem.VssBackupRequired == false) {
							if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
								clsLog.WriteLog("[Debug-Prep] NEC - Nonvss - Local - TargetFile = " + AppendBS(LocalPath) + CompItem.SubFolder.Replace("/", "") + "\\" + CompItem.EncryptedName, 0, 2);
							}
							System.IO.File.Copy(CompItem.OriginalName, AppendBS(LocalPath) + CompItem.SubFolder.Replace("/", "") + "\\" + CompItem.EncryptedName, true);
						} else {
							if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
								clsLog.WriteLog("[Debug-Prep] NEC - Local - CompItem.VssBackupFile = " + CompItem.VssBackupFile.ToString(), 0, 2);
								clsLog.WriteLog("[Debug-Prep] NEC - Local - CompItem.VssOriginalFilename = " + CompItem.VssOriginalFilename.ToString(), 0, 2);
							}
							try {
								System.IO.File.Move(CompItem.VssBackupFile, CompItem.VssOriginalFilename);
							} catch (Exception ex) {
							}
							System.IO.File.Copy(CompItem.VssOriginalFilename, AppendBS(LocalPath) + AppendBS(CompItem.SubFolder.Replace("/", "")) + CompItem.EncryptedName, true);
						}
					}


					// Without a server transfer, the S3, Google Drive and OneDrive uploads are fed
					// from a cache copy under TempPath\Cache. origfilenamewithpath carries the
					// real source path, either the original or the VSS original, into the upload
					// calls.
					if (bIsServerTrans == false) {
						string origfilenamewithpath = "";
						//s3
						if (IsS3Transfer || IsGoogleDriveTransfer || IsOneDriveTransfer) {
							if (CompItem.VssBackupRequired == false) {
								if (!System.IO.Directory.Exists(AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")))) {
									System.IO.Directory.CreateDirectory(AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")));
								}
								System.IO.File.Copy(CompItem.OriginalName, AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")) + CompItem.EncryptedName, true);
								origfilenamewithpath = CompItem.OriginalName;
							} else {
								if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
									clsLog.WriteLog("[Debug-Prep] NEC- CompItem.VssBackupFile = " + CompItem.VssBackupFile.ToString(), 0, 2);
									clsLog.WriteLog("[Debug-Prep] NEC- CompItem.VssOriginalFilename = " + CompItem.VssOriginalFilename.ToString(), 0, 2);
								}
								try {
									System.IO.File.Move(CompItem.VssBackupFile, CompItem.VssOriginalFilename);
								} catch (Exception ex) {
								}
								if (!System.IO.Directory.Exists(AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")))) {
									System.IO.Directory.CreateDirectory(AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")));
								}
								System.IO.File.Copy(CompItem.VssOriginalFilename, AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")) + CompItem.EncryptedName, true);
								// The VSS source path is what the upload calls receive, not the
								// snapshot path the file was moved from.
								origfilenamewithpath = CompItem.VssOriginalFilename;
							}
						}
						// The plugin settings are assigned to rbTransferPlugins.rbTransferPlugin
						// itself, not to objUpload. They are reassigned before every upload from
						// the current ScanEngine fields.
						if (IsS3Transfer) {
							if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
								clsLog.WriteLog("Copy_No_Enc_Comp_Files - S3 Start: " + origfilenamewithpath, 0, 2);
							}

							rbTransferPlugins.rbTransferPlugin.ClientVersion = strVersion;
							rbTransferPlugins.rbTransferPlugin.DebugLog = clsLog.strPrepLog;
							rbTransferPlugins.rbTransferPlugin.BackupLog = strBackupLog;
							rbTransferPlugins.rbTransferPlugin.SessionLog = strSessionLog;
							rbTransferPlugins.rbTransferPlugin.LogLevel = intLogLevel;
							rbTransferPlugins.rbTransferPlugin.LogSize = clsLog.dblLogSize;

							rbTransferPlugins.rbTransferPlugin.rbAWSAccessKey = rbAWSAccessKey;
							rbTransferPlugins.rbTransferPlugin.rbAWSSecretKey = rbAWSSecretKey;
							rbTransferPlugins.rbTransferPlugin.rbAWSRegionEndpoint = rbAWSRegionEndpoint;
							rbTransferPlugins.rbTransferPlugin.rbAWSBucketName = rbAWSBucketName;

							rbTransferPlugins.rbTransferPlugin.FtpUsernName = FtpUsernName;


							rbTransferPlugins.rbTransferPlugin objUpload = new rbTransferPlugins.rbTransferPlugin();
							bool isUploaded = false;
							try {
								// The S3 upload is given EncryptedName, the cache path and the
								// flattened SubFolder. A false result or an exception only reaches
								// the debug log; processing carries on to the catalog update
								// either way.
								isUploaded = objUpload.TransferUtilityUploadFileToAwsS3(CompItem.EncryptedName, AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")) + CompItem.EncryptedName, CompItem.SubFolder.Replace("/", ""), origfilenamewithpath);
								if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
									clsLog.WriteLog("Copy_No_Enc_Comp_Files - S3 Upload Status: " + isUploaded.ToString(), 0, 2);
								}
							} catch (Exception ex) {
							}
							if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
								clsLog.WriteLog("Copy_No_Enc_Comp_Files - S3 End: " + origfilenamewithpath, 0, 2);
							}

						}

						//googledrive
						if (IsGoogleDriveTransfer) {
							// The Google Drive block runs after S3 and independently of it, so
							// with both flags set the same cache file is uploaded twice.
							if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
								clsLog.WriteLog("Copy_No_Enc_Comp_Files - Google Start: " + origfilenamewithpath, 0, 2);
							}

							rbTransferPlugins.rbTransferPlugin.ClientVersion = strVersion;
							rbTransferPlugins.rbTransferPlugin.DebugLog = clsLog.strPrepLog;
							rbTransferPlugins.rbTransferPlugin.BackupLog = strBackupLog;
							rbTransferPlugins.rbTransferPlugin.SessionLog = strSessionLog;
							rbTransferPlugins.rbTransferPlugin.LogLevel = intLogLevel;
							rbTransferPlugins.rbTransferPlugin.LogSize = clsLog.dblLogSize;
							rbTransferPlugins.rbTransferPlugin.GoogleDriveJasonName = GoogleDriveJasonName;

							rbTransferPlugins.rbTransferPlugin objUpload = new rbTransferPlugins.rbTransferPlugin();
							try {
								string folderid = "";
								// The Drive folder is looked up by the flattened SubFolder name
								// under GoogleDriveRootFolderID. It is created only when the
								// lookup returns null or empty, and the new id is used as the
								// upload target.
								folderid = objUpload.GoogleDriveCheckFileOrFolderExists(CompItem.SubFolder.Replace("/", ""), true, GoogleDriveRootFolderID);
								if (string.IsNullOrEmpty(folderid)) {
									folderid = objUpload.GoogleDriveCreateFolder(CompItem.SubFolder.Replace("/", ""), GoogleDriveRootFolderID);
								}
								// The returned id becomes the GoogleDriveFileID written to the
								// catalog. If the upload throws, the id keeps its empty start
								// value.
								G_GoogleDriveFileId = objUpload.UploadFileToGoogleDrive(folderid, CompItem.EncryptedName, AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")) + CompItem.EncryptedName, origfilenamewithpath);
								if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
									clsLog.WriteLog("Copy_No_Enc_Comp_Files - Google Upload Status: " + G_GoogleDriveFileId.ToString(), 0, 2);
								}
							} catch (Exception ex) {
							}
							if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
								clsLog.WriteLog("Copy_No_Enc_Comp_Files - Google End: " + origfilenamewithpath, 0, 2);
							}
						}
						// googledrive end

						//delete cachefile
						try {
							// The cache copy is removed after the uploads whether they succeeded
							// or not. File.Delete does not throw for a missing file, and any other
							// error here is ignored. On server transfers this block is skipped and
							// the cache copy stays.
							System.IO.File.Delete(AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")) + CompItem.EncryptedName);
						} catch (Exception ex) {
						}
					}

					// In multiprocessor mode the method stops after the copies and uploads. It
					// skips the catalog update, the byte and file counters, and the completion
					// check for this item.
					if (Multiprocessor)
						return;

					if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep") {
						clsLog.WriteLog("Calling Copy_No_Enc_Comp_Files() => Begin.", 0, 1);
						// Stopwatch.Start resumes from the time already held, so the figure logged
						// at the end includes earlier calls unless swPrepDB was reset before this
						// one.
						swPrepDB.Start();
					}

					// The length comes from OriginalName even for VSS items, and it is read before
					// the plugin deletion further down, so it is the size of the live source.
					origsize = new System.IO.FileInfo(CompItem.OriginalName.ToString()).Length;
					try {
						string strFileTmp = string.Empty;
						// FileNameOnly of EncryptedName is the StoreName key used by every catalog
						// select, update and delete below.
						strFileTmp = FileNameOnly(CompItem.EncryptedName.ToString());
						System.Data.DataTable objNewdt = new System.Data.DataTable();

						// Only the non-server path reads the staging row up front, because that
						// row is copied into the primary catalog further down. IsOneLocation
						// switches every query to [Catalog] instead of [Catalog_Temp].
						if (!bIsServerTrans) {
							//get datatablecatalog temp cache
							if (IsOneLocation)
								DBSQLquery = "Select * from [Catalog] Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And (ProcessStage='0' OR ProcessStage='1') And StoreName='" + strFileTmp.Replace("'", "''") + "'";
							else
								DBSQLquery = "Select * from [Catalog_Temp] Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And (ProcessStage='0' OR ProcessStage='1') And StoreName='" + strFileTmp.Replace("'", "''") + "'";

							//Catalog_Temp
							objNewdt = GetCatalogTempforInsert(DBSQLquery);
							// Rows are matched on SetNameID, on SubFolder taken from
							// sSubFolderforCompress rather than from CompItem, on ProcessStage '0'
							// or '1', and on StoreName.
							DBSQLquery = "";
						}


						// oleDB is closed and disposed at the end of every call, so this State
						// check reopens it through Initiate_TempDB_Connection each time.
						if (oleDB.State != System.Data.ConnectionState.Open)
							Initiate_TempDB_Connection();

						System.Data.OleDb.OleDbCommand objOleDbUpdateCmd = new System.Data.OleDb.OleDbCommand();
						System.Data.OleDb.OleDbCommand objOleDbCmd = new System.Data.OleDb.OleDbCommand();

						//Insert the details(PrepSize, PrepResult, EncryptMethod, TrfResult,Status,ProcessStage) only when they are availble in Catalog_Temp
						//StoreName and line1 should be same and at the end of the backup all the values in catalog_temp is getting inserted in catalog
						if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
							clsLog.WriteLog("[Debug-Prep] - CompItem.OriginalName = " + CompItem.OriginalName.ToString(), 0, 2);
							clsLog.WriteLog("[Debug-Prep] - CompItem.EncryptedName = " + CompItem.EncryptedName.ToString(), 0, 2);
						}
						if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
							clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files for the Store Name = " + CompItem.EncryptedName.ToString(), 0, 2);
							clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files for the Store Name updated = " + strFileTmp.ToString(), 0, 2);
						}
						// Single quotes in text values are doubled before being put into the SQL
						// text, so a store name it's.dat is written as it''s.dat.
						if (!bIsServerTrans) {
							//get Store name from Encypted Name for Where Condition
							if (IsOneLocation)
								DBSQLquery = "Update [Catalog] Set GoogleDriveFileID = '" + G_GoogleDriveFileId.Replace("'", "''") + "',OneDriveFileID='" + G_OneDriveFileId.Replace("'", "''") + "', PrepSize=" + origsize + ",PrepResult=0,EncryptMethod=1,TrfResult=0,Status=2,ProcessStage='4' Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And (ProcessStage='0' OR ProcessStage='1') And StoreName='" + strFileTmp.Replace("'", "''") + "'";
							else
								DBSQLquery = "Update [Catalog_Temp] Set GoogleDriveFileID = '" + G_GoogleDriveFileId.Replace("'", "''") + "',OneDriveFileID='" + G_OneDriveFileId.Replace("'", "''") + "', PrepSize=" + origsize + ",PrepResult=0,EncryptMethod=1,TrfResult=0,Status=2,ProcessStage='4' Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And (ProcessStage='0' OR ProcessStage='1') And StoreName='" + strFileTmp.Replace("'", "''") + "'";
						} else {
							// On server transfers this UPDATE is the statement executed below,
							// setting Status=1 and ProcessStage='2'. A row already past stage '1'
							// matches nothing, and Result is then 0.
							if (IsOneLocation)
								DBSQLquery = "Update [Catalog] Set GoogleDriveFileID = '" + G_GoogleDriveFileId.Replace("'", "''") + "',OneDriveFileID='" + G_OneDriveFileId.Replace("'", "''") + "', PrepSize=" + origsize + ",PrepResult=0,EncryptMethod=1,TrfResult=0,Status=1,ProcessStage='2' Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And (ProcessStage='0' OR ProcessStage='1') And StoreName='" + strFileTmp.Replace("'", "''") + "'";
							else
								DBSQLquery = "Update [Catalog_Temp] Set GoogleDriveFileID = '" + G_GoogleDriveFileId.Replace("'", "''") + "',OneDriveFileID='" + G_OneDriveFileId.Replace("'", "''") + "', PrepSize=" + origsize + ",PrepResult=0,EncryptMethod=1,TrfResult=0,Status=1,ProcessStage='2' Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And (ProcessStage='0' OR ProcessStage='1') And StoreName='" + strFileTmp.Replace("'", "''") + "'";
						}
						// The non-server path finishes the staging row here: it edits the row in
						// memory, inserts it into the primary catalog, updates patch data when
						// needed, and then deletes the staging row.
						if (!bIsServerTrans) {
							if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
								clsLog.WriteLog("[Debug-Prep] - CompItem.PluginName = " + CompItem.PluginName.ToString(), 0, 2);
								clsLog.WriteLog("[Debug-Prep] - CompItem.OriginalName = " + CompItem.OriginalName.ToString(), 0, 2);
							}
							// When the item came from a plugin, its source file is deleted once
							// the copies and uploads are done. The size read near the end then
							// throws and falls back to CompressedSize or OriginalSize.
							if (string.IsNullOrEmpty(CompItem.PluginName) == false) {
								try {
									if (System.IO.File.Exists(CompItem.OriginalName.ToString())) {
										System.IO.File.Delete(CompItem.OriginalName.ToString());
                                    }
								} catch {
								}
							}
							if (objNewdt != null && objNewdt.Rows.Count > 0) {
								try {
									// The final values are written into the in-memory row rather
									// than through SQL, so these are the values the
									// primary-catalog insert carries: Status 2, ProcessStage "4",
									// LongPathID 0 and the drive ids.
									objNewdt.Rows[0]["PrepSize"] = origsize;
									objNewdt.Rows[0]["PrepResult"] = 0;
									objNewdt.Rows[0]["EncryptMethod"] = 1;
									objNewdt.Rows[0]["TrfResult"] = 0;
									objNewdt.Rows[0]["Status"] = 2;
									objNewdt.Rows[0]["LongPathID"] = 0;
									objNewdt.Rows[0]["ProcessStage"] = "4";
									objNewdt.Rows[0]["OneDriveFileID"] = G_OneDriveFileId;
									objNewdt.Rows[0]["GoogleDriveFileID"] = G_GoogleDriveFileId;
								} catch (Exception exp) {
									clsLog.WriteLog("[Debug Prep] - EncFinished - Update Datatable(objNewdt) Ex = " + exp.ToString(), 0, 1);
								}
                            }
							else {
								clsLog.WriteLog("[Debug Prep] - EncFinished - objNewdt.Rows.Count = 0", 0, 2);
							}
							if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
								clsLog.WriteLog("[Debug Prep] - bBitBackup = " + bBitBackup.ToString(), 0, 2);
							}

							bool bIns = false;
							string sFname = "";
							string sRFileName = "";
							Int64 sLongPathID = 0;
							// This reads Rows[0] without checking the count. An empty result
							// throws here, the catch of this block logs it and passes it on to
							// the outer catch, which counts the file as not prepared.
							sFname = objNewdt.Rows[0]["FileName"].ToString();
							// sRFileName is the name given to ResetArchieveBit. It comes from the
							// FileName column, or from GetFileName_256 when LPathID is above 0.
							sRFileName = objNewdt.Rows[0]["FileName"].ToString();
							sLongPathID = System.Convert.ToInt64(objNewdt.Rows[0]["LPathID"].ToString());
							if (sLongPathID > 0)
								sRFileName = GetFileName_256(sLongPathID);
							// The insert is tried at most twice, and bIns is true if either
							// attempt returns true. For example, a false followed by a true still
							// counts as inserted.
							if (!InsertPrimaryCatalogforTransBatch(objNewdt, 0)) {
								if (InsertPrimaryCatalogforTransBatch(objNewdt, 0))
									bIns = true;
							} else
								bIns = true;

							if (objNewdt != null && objNewdt.Rows.Count > 0) {
								try {
									// A non-empty Plugin column marks a plugin item. If the column
									// is absent, the exception is caught and the item is treated
									// as not a plugin.
									if (string.IsNullOrEmpty(objNewdt.Rows[0]["Plugin"].ToString()))
										isPluginDB = false;
									else
										isPluginDB = true;
								} catch (Exception ex) {
									isPluginDB = false;
								}
                            }

							if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
								clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - bIns = " + bIns.ToString(), 0, 2);
								clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - filename = " + CompItem.OriginalName.ToString(), 0, 2);
								clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - sFname = " + sFname.ToString(), 0, 2);
							}
							if (bIns) {
								if (!isPluginDB) {
									// The archive bit is reset only after a successful insert and
									// only for items that did not come from a plugin.
									ResetArchieveBit(sRFileName);
								}
								// The patch tables are touched only for bit backups and only after
								// a successful insert. The two count logs above are diagnostic
								// only.
								if (bBitBackup) {
									if (objDTpatch != null && objDTpatch.Rows.Count > 0) {
										if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
											clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - objDTpatch.Rows.Count = " + objDTpatch.Rows.Count.ToString(), 0, 2);
										}
									} else {
										if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
											clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - objDTpatch.Rows.Count = 0", 3, 2);
										}
									}
									string sBPatchName = "";
									string sLBN = "";
									int iPatchCount = 0;
									int iPatchStat = 0;
									try {
										// objDTpatch rows are matched where FileName equals sFname
										// exactly. If objDTpatch is null, AsEnumerable throws. If
										// no row matches, CopyToDataTable throws
										// InvalidOperationException. Either way the catch below
										// logs it, and neither InsertPatch nor UpdatePatch runs.
										System.Data.EnumerableRowCollection<System.Data.DataRow> rows = System.Data.EnumerableRowCollectionExtensions.Where(System.Data.DataTableExtensions.AsEnumerable(objDTpatch), myRow => System.Data.DataRowExtensions.Field<string>(myRow, "FileName") == sFname);
										if (rows != null) {
											System.Data.DataTable objpdt = System.Data.DataTableExtensions.CopyToDataTable(rows);
											if (objpdt != null && objpdt.Rows.Count > 0) {
												// Only the first matching patch row is read; the ??
												// defaults apply only when a field is a C# null.
												sBPatchName = System.Convert.ToString(objpdt.Rows[0]["BasePatchName"] ?? "");
												sLBN = System.Convert.ToString(objpdt.Rows[0]["LastBaseName"] ?? "");
												iPatchCount = System.Convert.ToInt32(objpdt.Rows[0]["PatchCount"] ?? "0");
												iPatchStat = System.Convert.ToInt32(objpdt.Rows[0]["PatchStatus"] ?? "0");
												if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
													clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - BasePatchName = " + sBPatchName, 3, 2);
													clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - LastBaseName = " + sLBN, 3, 2);
													clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - PatchCount = " + iPatchCount.ToString(), 3, 2);
													clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - PatchStatus = " + iPatchStat.ToString(), 3, 2);
												}
											}
										}
										// A LastBaseName of "INS" in any letter case, such as
										// "ins", inserts a new patch record. Anything else,
										// including an empty value, goes to UpdatePatch.
										if (!string.IsNullOrEmpty(sLBN) && sLBN.ToUpper() == "INS") {
											if (InsertPatch(SetID, sFname, Extension, sBPatchName, sLBN, iPatchCount, iPatchStat, sFname)) {
											}
										} else {
											UpdatePatch(SetID, sFname, Extension, sBPatchName, sLBN, iPatchCount, iPatchStat, sFname);
										}
									} catch (Exception ex) {
										clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() exc = " + ex.Message.ToString(), 0, 1);
									}
								}
							}

							// With the row now in the primary catalog, the statement executed
							// below is this DELETE of the staging row, keyed exactly like the
							// earlier select.
							if (IsOneLocation)
								DBSQLquery = "Delete from [Catalog] Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And (ProcessStage='0' OR ProcessStage='1') And StoreName='" + strFileTmp.Replace("'", "''") + "'";
							else
								DBSQLquery = "Delete from [Catalog_Temp] Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And (ProcessStage='0' OR ProcessStage='1') And StoreName='" + strFileTmp.Replace("'", "''") + "'";

						}
						if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
							clsLog.WriteLog("[Debug-Prep] - Update Query = " + DBSQLquery.ToString(), 0, 2);
						}


						objOleDbUpdateCmd.Connection = oleDB;
						objOleDbUpdateCmd.CommandText = DBSQLquery;
						int Result = 0;
						try {
							// Result is the number of rows affected; 0 means no row at
							// ProcessStage '0' or '1' matched the key.
							Result = objOleDbUpdateCmd.ExecuteNonQuery();
							if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
								clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files : Update Result = " + Result.ToString(), 0, 2);
							}
						} catch (Exception exp) {
							// Only the three listed database messages are recorded in
							// sPrep_DBError and written to the session info; every other error is
							// only logged. The message is lower-cased first, so the match ignores
							// case.
							if (exp.Message.ToString().ToLower().Contains("system resource exceeded") == true || exp.Message.ToString().ToLower().Contains("unspecified error") == true|| exp.Message.ToString().ToLower().Contains("could not update; currently locked") == true) {
								sPrep_DBError = exp.Message.ToString();
									WriteBackupErrorinSessioninfo(sPrep_DBError);
                            }
							clsLog.WriteLog("[Debug Prep] - Copy_No_Enc_Comp_Files - Update Error = " + exp.ToString(), 0, 1);
						} finally {
							// The connection is closed and disposed whether or not the statement
							// succeeded; the State check at the top reopens it on the next call.
							oleDB.Close();
							oleDB.Dispose();
						}

						try {
							objNewdt.Dispose();
						} catch (Exception ex) {
							if (ex.Message.ToString().ToLower().Contains("system resource exceeded") == true || ex.Message.ToString().ToLower().Contains("unspecified error") == true || ex.Message.ToString().ToLower().Contains("could not update; currently locked") == true) {
								sPrep_DBError = ex.Message.ToString();
								WriteBackupErrorinSessioninfo(sPrep_DBError);
							}
						}
					} catch (Exception ex) {
						if (ex.Message.ToString().ToLower().Contains("system resource exceeded") == true || ex.Message.ToString().ToLower().Contains("unspecified error") == true || ex.Message.ToString().ToLower().Contains("could not update; currently locked") == true) {
							sPrep_DBError = ex.Message.ToString();
                            WriteBackupErrorinSessioninfo(sPrep_DBError);
						}
						clsLog.WriteLog("[Debug Prep] - Copy_No_Enc_Comp_Files - Catalog Error = " + ex.ToString(), 0, 1);
						// The rethrow sends a catalog failure in a transfer run to the
						// method-level catch, so the byte and file counters below are not updated
						// for this file.
						throw;
					}
					if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep") {
						swPrepDB.Stop();
						string dbtime = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
						clsLog.WriteLog("Copy_No_Enc_Comp_Files() => swPrepDB : " + dbtime, 0, 1);
						clsLog.WriteLog("Copy_No_Enc_Comp_Files() => End.", 0, 1);
						clsLog.WriteLog(" ", 0, 1);
					}
				}
				else {
					// No transfer mode is set here: the file is only cached under TempPath, and
					// its catalog row is moved to Status=2 and ProcessStage='2', with no
					// staging-row copy or delete.
					if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
						clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: CompItem.OriginalName = " + CompItem.OriginalName.ToString(), 0, 2);
						clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: TempPath = " + TempPath.ToString(), 0, 2);
						clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: CompItem.EncryptedName = " + CompItem.EncryptedName.ToString(), 0, 2);
					}
					//copy to cache file - later used as ref to tx data directly
					if (CompItem.VssBackupRequired == false) {
						if (!System.IO.Directory.Exists(AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")))) {
							System.IO.Directory.CreateDirectory(AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")));
						}
						System.IO.File.Copy(CompItem.OriginalName, AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")) + CompItem.EncryptedName, true);
					} else {
						if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
							clsLog.WriteLog("[Debug-Prep] NEC- CompItem.VssBackupFile = " + CompItem.VssBackupFile.ToString(), 0, 2);
							clsLog.WriteLog("[Debug-Prep] NEC- CompItem.VssOriginalFilename = " + CompItem.VssOriginalFilename.ToString(), 0, 2);
						}
						try {
							// As in the transfer branch, the move failing is ignored, and the copy
							// then needs VssOriginalFilename to exist already.
							System.IO.File.Move(CompItem.VssBackupFile, CompItem.VssOriginalFilename);
						} catch (Exception ex) {
						}
						if (!System.IO.Directory.Exists(AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")))) {
							System.IO.Directory.CreateDirectory(AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")));
						}
						System.IO.File.Copy(CompItem.VssOriginalFilename, AppendBS(TempPath) + "Cache\\" + AppendBS(CompItem.SubFolder.Replace("/", "")) + CompItem.EncryptedName, true);
					}

					origsize = new System.IO.FileInfo(CompItem.OriginalName.ToString()).Length;
					try {
						if (oleDB.State != System.Data.ConnectionState.Open)
							Initiate_TempDB_Connection();

						System.Data.OleDb.OleDbCommand objOleDbUpdateCmd = new System.Data.OleDb.OleDbCommand();
						System.Data.OleDb.OleDbCommand objOleDbCmd = new System.Data.OleDb.OleDbCommand();

						//Insert the details(PrepSize, PrepResult, EncryptMethod, TrfResult,Status,ProcessStage) only when they are availble in Catalog_Temp
						//StoreName and line1 should be same and at the end of the backup all the values in catalog_temp is getting inserted in catalog
						if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
							clsLog.WriteLog("[Debug-Prep] - CompItem.OriginalName = " + CompItem.OriginalName.ToString(), 0, 2);
							clsLog.WriteLog("[Debug-Prep] - CompItem.EncryptedName = " + CompItem.EncryptedName.ToString(), 0, 2);
						}
						//get Store name from Encypted Name for Where Condition
						string strFileTmp2 = string.Empty;
						// The same StoreName key as the transfer branch, taken from FileNameOnly
						// of EncryptedName.
						strFileTmp2 = FileNameOnly(CompItem.EncryptedName.ToString());
						if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
							clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files for the Store Name = " + CompItem.EncryptedName.ToString(), 0, 2);
							clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files for the Store Name updated = " + strFileTmp2.ToString(), 0, 2);
						}
						if (IsOneLocation)
							DBSQLquery = "Update [Catalog] Set GoogleDriveFileID = '" + G_GoogleDriveFileId.Replace("'", "''") + "',OneDriveFileID='" + G_OneDriveFileId.Replace("'", "''") + "', PrepSize=" + origsize + ",PrepResult=0,Status=2,EncryptMethod=1,ProcessStage='2' Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And (ProcessStage='0' OR ProcessStage='1') And StoreName='" + strFileTmp2.Replace("'", "''") + "'";
						else
							DBSQLquery = "Update [Catalog_Temp] Set GoogleDriveFileID = '" + G_GoogleDriveFileId.Replace("'", "''") + "',OneDriveFileID='" + G_OneDriveFileId.Replace("'", "''") + "', PrepSize=" + origsize + ",PrepResult=0,Status=2,EncryptMethod=1,ProcessStage='2' Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And (ProcessStage='0' OR ProcessStage='1') And StoreName='" + strFileTmp2.Replace("'", "''") + "'";

						if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
							clsLog.WriteLog("[Debug-Prep] - Update Query = " + DBSQLquery.ToString(), 0, 2);
						}

						objOleDbUpdateCmd.Connection = oleDB;
						objOleDbUpdateCmd.CommandText = DBSQLquery;
						int Result = 0;
						try {
							// This UPDATE only touches rows still at ProcessStage '0' or '1', so a
							// row already advanced leaves Result at 0.
							Result = objOleDbUpdateCmd.ExecuteNonQuery();
							if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
								clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files : Update Result = " + Result.ToString(), 0, 2);
							}
						} catch (Exception exp) {
							if (exp.Message.ToString().ToLower().Contains("system resource exceeded") == true || exp.Message.ToString().ToLower().Contains("unspecified error") == true || exp.Message.ToString().ToLower().Contains("could not update; currently locked") == true) {
								sPrep_DBError = exp.Message.ToString();
                                   WriteBackupErrorinSessioninfo(sPrep_DBError);
                            }
							clsLog.WriteLog("[Debug Prep] - Copy_No_Enc_Comp_Files - Update Error = " + exp.ToString(), 0, 1);
						} finally {
							oleDB.Close();
							oleDB.Dispose();
						}

					} catch (Exception ex) {
						// Here failures are logged but not rethrown, so the file is still counted
						// as prepared below even when its catalog update failed.
						if (ex.Message.ToString().ToLower().Contains("system resource exceeded") == true || ex.Message.ToString().ToLower().Contains("unspecified error") == true || ex.Message.ToString().ToLower().Contains("could not update; currently locked") == true) {
								sPrep_DBError = ex.Message.ToString();
                            WriteBackupErrorinSessioninfo(sPrep_DBError);
                        }
						clsLog.WriteLog("[Debug Prep] - Copy_No_Enc_Comp_Files - Catalog Error = " + ex.ToString(), 0, 1);
					}
				}

				// Logging for later processing
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
					clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: File Prepared = " + CompItem.OriginalName.ToString(), 0, 2);
				}
				try {
					// The size is read again for the counters. If the source is gone,
					// FileInfo.Length throws, and CompressedSize is used when it is above 0,
					// otherwise OriginalSize. For example, CompressedSize 0 and OriginalSize 4096
					// add 4096.
					origsize = new System.IO.FileInfo(CompItem.OriginalName.ToString()).Length;
				} catch {
					if (CompItem.CompressedSize > 0) {
						origsize = CompItem.CompressedSize;
					} else {
						origsize = CompItem.OriginalSize;
					}
					if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
						clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: CompItem.OriginalSize = " + CompItem.OriginalSize.ToString(), 0, 2);
						clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: CompItem.CompressedSize = " + CompItem.CompressedSize.ToString(), 0, 2);
					}
				}


				// The same byte count is added to all three running totals.
				mlngBytesPrepared += origsize;
				lngBytesPrepared += origsize;
				lngCBytesPrepared += origsize;

                // added for homepage backup
                if (mcPrepSet != null)
                {
                    mcPrepSet.IncrementFilesPrepared();
                }

                // mlngFilesPrepared is kept apart from mcPrepSet.FilesPrepared; both rise by one
                // for every file that reaches this point.
                mlngFilesPrepared++;

				clsLog.WriteLog("File Prepared-[CNoENoC] [FileName] = [" + mlngFilesPrepared.ToString() + "] " + CompItem.OriginalName.ToString(), 3, 3);
				if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
					clsLog.WriteLog("[Debug-Prep] - Backup Finished: [FilesPrepared] " + mcPrepSet.FilesPrepared.ToString() + " [BatchFilesProcessed] " + mcPrepSet.BatchFilesProcessed.ToString(), 0, 2);
				}

				// Completion is reached when prepared plus not-prepared files reach
				// mlngFilesSelected; with 10 selected, 8 prepared and 2 not prepared trigger it.
				// The >= test also fires if the counts overshoot the selection.
				if ((mcPrepSet.FilesNotPrepared + mcPrepSet.FilesPrepared >= mlngFilesSelected)) {

					if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
						clsLog.WriteLog("[Debug-Prep] - bTransTmr[Copy_No_Enc_Comp_Files] = true", 0, 2);
					}

					// These flags end preparation: both timers are flagged and scanning and MDB
					// processing are turned off.
					bPrepTmr = true;
					bTransTmr = true;
					bIsStartScan = false;
					bIsMdbFileProcess = false;
					PreprationStatus = "Completed";
					// PreprationStatus ends as "Ready"; "Completed" is held only between the two
					// assignments.
					PreprationStatus = "Ready";
					clsLog.WriteLog("All files prepared.(Copy_No_Enc_Comp_Files)", 3, 2);
				}

				// PrepSubFolder records the SubFolder of the last file that got through this
				// method without an exception.
				PrepSubFolder = CompItem.SubFolder;
			} catch (Exception ex) {
				// Errors are told apart by message text. A file that cannot be accessed is
				// recorded through ZipFileException with the item's FileCount.
				if (ex.Message.Contains("The process cannot access the file")) {
					this.ZipFileException(CompItem.OriginalName.ToString(), CompItem.EncryptedName.ToString(), DateTime.Now, "The file item could not be opened for reading.", CompItem.FileCount);
				} else if (ex.Message.Contains("Cannot create a file when that file already exists")) {
					// An "already exists" error releases the item for another attempt: InProgress
					// is set to false, the loaded count drops by one, and currThreadCount is
					// decremented but never below 0.
					clsLog.WriteLog("Retrying compression of Open File: " + CompItem.OriginalName, 3, 2);
					CompItem.InProgress = false;
					mcPrepSet.DecrementFilesLoaded();
					if (currThreadCount > 0)
						currThreadCount--;
				} else {
					System.Data.DataTable objNewdt = new System.Data.DataTable();
					objNewdt = null;
					string SQLQuery = "";
					// Any other error counts as not prepared only if BackupAuditLog in the main
					// database has no row for this set and file, and only outside multiprocessor
					// mode. Otherwise the error is just logged.
					SQLQuery = "SELECT * FROM [BackupAuditLog] WHERE [SetNameID] = " + SetID + " And FileName='" + CompItem.OriginalName.Replace("'", "''") + "'  ORDER BY [ID]";
					objNewdt = getDataforBatch_OLDB(SQLQuery, "BackupAuditLog", _ConnString_MainDB);
					if (objNewdt == null || objNewdt.Rows.Count <= 0) {
						if (!Multiprocessor) {
							lngExpCount += 1;
							clsLog.WriteLog("WARN: " + ex.Message.ToString() + " for File: " + CompItem.OriginalName.ToString(), 0, 1);
							this.WriteException(SetID, this.Extension.ToString(), CompItem.OriginalName.ToString(), CompItem.OriginalName.ToString(), "Error in copying files", 53);
							if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
								clsLog.WriteLog("[Debug-Prep] - mcPrepSet.IncrementFilesNotPrepared - 7", 0, 2);
							}
							mcPrepSet.IncrementFilesNotPrepared();
							if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
								clsLog.WriteLog("[Debug-Prep] - mlngFilesNotPrepared+1 - VIII", 0, 2);
							}
							mlngFilesNotPrepared++;
							clsLog.WriteLog("File not prepared-[NOENOC] [Filename] = [" + mlngFilesNotPrepared.ToString() + "] " + CompItem.OriginalName.ToString(), 0, 4);
							// Skipped bytes use OriginalSize, converted through its string form,
							// not the length of the file on disk.
							lngSkippedBytes += Convert.ToInt64(CompItem.OriginalSize.ToString());
						}
					}

					clsLog.WriteLog("Exception during copying. " + ex.Message + " File:" + CompItem.OriginalName, 0, 2);
					try {
						objNewdt.Dispose();
					} catch (Exception exp) {

					}

					if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") {
						clsLog.WriteLog("[Debug-Prep] Copy_No_Enc_Comp: Invoke RemoveCatalogEntry --> [SetID] " + lngSetID.ToString() + " [SubFolder] " + sSubFolderforCompress.ToString() + " [FileName] " + CompItem.OriginalName.ToString(), 0, 2);
					}
					clsLog.WriteLog("[Debug-Prep] Invoke RemoveCatalogEntry[9] for SetID " + lngSetID.ToString() + " [SubFolder] " + sSubFolderforCompress.ToString() + " [FileName] " + CompItem.OriginalName.ToString(), 3, 2);
					// For every error other than the two above, the catalog entry is removed by
					// CompressedName rather than EncryptedName, and the item is flagged
					// CompressComplete.
					this.RemoveCatalogEntry_StoreName(lngSetID, sSubFolderforCompress, CompItem.CompressedName);
					CompItem.CompressComplete = true;
				}
			}
		}
	}
}
