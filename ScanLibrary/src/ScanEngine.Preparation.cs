/*
 * Prepares one batch of a backup set for compression. StartPreparation loads settings from the
 * registry and opens the temp and main OLE DB connections. It reads pending catalog rows and
 * passes each path that is an existing file to AddFilestoProcessedMDB. Other paths are removed
 * from the catalog afterwards, and arrNotCompItems entries with no BackupAuditLog record are
 * counted as not prepared. If arrCompItems holds anything, the VSS counters on mcPrepSet are
 * zeroed and BCCompress_New runs; both connections are closed at the end. GetNumThreads fills
 * LocalDrives through LoadDrives, and isFileLocal reads that list, so GetNumThreads must run
 * before isFileLocal gives meaningful answers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.ServiceProcess;

using Microsoft.VisualBasic;
using Microsoft.Win32;
using Xceed.FileSystem;

namespace ScanLibrary
{
    public partial class ScanEngine
    {
        /// <summary>
        /// Runs one preparation pass for the set lngSetID and returns nothing. Its results land in
        /// fields such as arrCompItems, mlngFilesSelected, lngWarnCount and lngSkippedBytes, and in
        /// calls to AddFilestoProcessedMDB and RemoveCatalogEntry_NOFILES. Almost every step sits
        /// in its own try block, so a failing step is logged or ignored and the pass continues with
        /// the next one.
        /// </summary>
        public void StartPreparation()
        {
            // Copies the backup type, extension, plugin type, bit-backup type, file count and
            // chunk size onto rbCompress.xzip. An exception here, for example if rbCompress is not
            // set, is swallowed, and preparation goes on with whichever assignments completed.
            try
            {
                rbCompress.xzip.BackupType = SBackup_Type;
                rbCompress.xzip.sFileExtension = SFext;
                rbCompress.xzip.sPluginType = SplgnType;
                rbCompress.xzip.Bit_BackupType = sBit_Backuptype;
                rbCompress.xzip.sFileCount = FileCount;
                rbCompress.xzip.ChunkSize = ChunkSize;
            }
            catch (Exception ex)
            {
            }
            // This test reads strNpLog before it is reloaded from inNPLog further down, so the
            // Begin line depends on the value the field held when the method was entered. The
            // values Prep, PrepP and True turn on most [Debug-Prep] traces in this method.
            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug-Prep] - StartPreparation - Begin");
            }

            // Only these totals start at zero. mfullsize, mlngBytesSelected, mlngFilesSelected,
            // schFilesToProcess, lngWarnCount and lngSkippedBytes are not reset here and keep
            // adding to whatever they held.
            Total_OrgSize = 0;
            DestCount = 0;
            string strPatchName = string.Empty;
            double LongPathId = 0;
            string LongPath = string.Empty;

            // Keeps one cPrepSet across passes: the first call creates it, and later calls only
            // clear its VSS collection so the same object is reused.
            if ((mcPrepSet == null))
                mcPrepSet = new cPrepSet();
            else
                mcPrepSet.ResetVssCollection();

            // Collects paths read from the catalog that are not existing files; they are removed
            // from the catalog only after the reader loop has ended.
            System.Collections.Generic.List<string> lstError = new System.Collections.Generic.List<string>();

            PreprationStatus = "Running";
            bIsDriveMissing = false;
            lngschFilesToProcess = 0;
            clsLog.intLogLevel = intLogLevel;
            clsLog.strBackupLog = strBackupLog;
            clsLog.strSessionLog = strSessionLog;
            clsLog.strVersion = strVersion;
            RegistryKey regBK = null;

            // Looks for the settings key in the native registry view first and then under
            // Wow6432Node. If neither opens, regBK stays null and each GetValue below throws, so
            // each bare catch supplies its default, for example PrepType 1 and log folder C:\.
            regBK = Registry.LocalMachine.OpenSubKey("SOFTWARE\\FennoVik, Inc.\\Remote Backup\\Settings", true);
            if (regBK == null)
                regBK = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\FennoVik, Inc.\\Remote Backup\\Settings", true);

            try
            {
                strPrepType = regBK.GetValue("PrepType").ToString();
            }
            catch
            {
                strPrepType = "1";
            }

            // PrepBFiles sets the batch size; a missing, non-numeric, zero or negative value gives
            // iPrepBatch. Example: "250" gives 250, while "0" or "x" gives iPrepBatch.
            try
            {
                BATCH_FILES = Convert.ToInt32(regBK.GetValue("PrepBFiles").ToString());
                if (BATCH_FILES <= 0)
                    BATCH_FILES = iPrepBatch;
            }
            catch
            {
                BATCH_FILES = iPrepBatch;
            }

            // intLogLevel and strNpLog are replaced here by the incoming inLogLevel and inNPLog.
            // The level copied to clsLog a few lines up is overwritten, and every trace from this
            // point on follows the new settings.
            intLogLevel = inLogLevel;
            clsLog.intLogLevel = intLogLevel;
            strNpLog = inNPLog;
            try
            {
                strLogPath = regBK.GetValue("LogFolder").ToString();
            }
            catch
            {
                strLogPath = "C:\\";
            }

            // All seven clsLog targets point to the same rbPrep.log in the log folder, so scan,
            // VSS, prepared and not-prepared messages from this pass end up in one file.
            clsLog.strScanLog = AppendBS(strLogPath) + "rbPrep.log";
            clsLog.strVssLog = AppendBS(strLogPath) + "rbPrep.log";
            clsLog.strPrepLog = AppendBS(strLogPath) + "rbPrep.log";
            clsLog.strNotPrepLog = AppendBS(strLogPath) + "rbPrep.log";
            clsLog.strNotTransLog = AppendBS(strLogPath) + "rbPrep.log";
            clsLog.strVssPrepLog = AppendBS(strLogPath) + "rbPrep.log";
            clsLog.strVssNotPrepLog = AppendBS(strLogPath) + "rbPrep.log";

            // A missing LocalTransferPath or CSPath leaves LocalPath or CloudPath as an empty
            // string rather than null.
            try
            {
                LocalPath = regBK.GetValue("LocalTransferPath").ToString();
            }
            catch
            {
                LocalPath = "";
            }
            try
            {
                CloudPath = regBK.GetValue("CSPath").ToString();
            }
            catch
            {
                CloudPath = "";
            }

            string slogSize = string.Empty;
            // LogSize is read in megabytes and stored in bytes, with a floor of 50. Example: "200"
            // gives 200 * 1024 * 1024 = 209715200. "20", "abc", an empty value or a null key all
            // give 50 * 1024 * 1024 = 52428800.
            slogSize = (regBK != null) ? regBK.GetValue("LogSize", "0").ToString() : "0";
            if (!string.IsNullOrEmpty(slogSize))
            {
                int tryval;
                if (int.TryParse(slogSize, out tryval))
                {
                    if (tryval >= 50)
                    {
                        clsLog.dblLogSize = tryval * 1024 * 1024;
                    }
                    else
                    {
                        clsLog.dblLogSize = 50 * 1024 * 1024;
                    }
                }
                else
                {
                    clsLog.dblLogSize = 50 * 1024 * 1024;
                }
            }
            else
            {
                clsLog.dblLogSize = 50 * 1024 * 1024;
            }

            try
            {
                sAppFolder = regBK.GetValue("ClientDB").ToString();
            }
            catch
            {
                sAppFolder = "";
            }

            FileSystemEvents fileEvents = new FileSystemEvents();
            fileEvents.ItemProgression += new ItemProgressionEventHandler(fileEvents_ItemProgression);
            fileEvents.ItemException += new ItemExceptionEventHandler(fileEvents_ItemException);
            fileEvents.ScanningFolder += new ScanningFolderEventHandler(fileEvents_ScanningFolder);
            fileEvents.ByteProgression += new ByteProgressionEventHandler(fileEvents_ByteProgression);
            fileEvents.PathException += new PathExceptionEventHandler(fileEvents_PathException);

            try
            {
                // When intschType is 4 the VSS temp folder is kept. Any other value deletes
                // VssTempPath before the catalog is read, and a failed delete is ignored.
                if (intschType != 4)
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug-Prep] - VSS Process Delete Vss Temp-Invoke");
                    }
                    DeleteDirectory(VssTempPath);
                }
            }
            catch (Exception ex)
            {
            }

            try
            {
                OleDbDataReader drScan;
                // Both lists start empty on every pass, so the checks on arrNotCompItems and
                // arrCompItems after the loop see only items added during this pass.
                arrCompItems = new ArrayList();
                arrNotCompItems = new ArrayList();

                OleDbCommand CMD;
                OleDbCommand CMDPatch;
                string SPName = string.Empty;
                string sFullName = string.Empty;
                string strStore = string.Empty;
                double RequiredSpace = 0;
                int EncryptMethod = 0;
                string strSQL = "";
                string strPluginFullPFolder = "";
                string strSubfolder = string.Empty;
                string strBackuplocation = string.Empty;
                string sPlugin = string.Empty;
                bool bsplit = false;
                long catalogID = 0;

                // The temp connection oleDB is opened only if it is not already open. A failure is
                // only logged; the catalog query then throws on the closed connection and leaves
                // drScan null.
                if (oleDB.State != ConnectionState.Open)
                {
                    try
                    {
                        if (strNpLog == "Prep-DB" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug-Prep] - StartPreparation() - Initialize_TempDB_Connection ");
                        }
                        Initiate_TempDB_Connection();
                    }
                    catch (Exception ex1)
                    {
                        clsLog.WriteLog("[Debug-Prep] - StartPreparation() - Initialize_TempDB_Connection - Error = " + ex1.Message.ToString(), 0, 1);
                    }
                }

                // Same check for the main connection oleDB_Main, which the Patch count query in
                // the loop uses; the loop checks it again for each row.
                if (oleDB_Main.State != ConnectionState.Open)
                {
                    try
                    {
                        if (strNpLog == "Prep-DB" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug-Prep] - StartPreparation() - Initiate_MainDB_Connection ");
                        }
                        Initiate_MainDB_Connection();
                    }
                    catch (Exception ex1)
                    {
                        clsLog.WriteLog("[Debug-Prep] - StartPreparation() - Initialize_MainDB_Connection - Error = " + ex1.Message.ToString(), 0, 1);
                    }
                }

                CMD = new OleDbCommand();
                CMDPatch = new OleDbCommand();

                strPatchName = "";
                SPName = "";
                sFullName = "";
                strStore = "";
                strSubfolder = "";
                RequiredSpace = 0;
                sPlugin = string.Empty;

                // The values DB, DB-PrepComp and DB-Prep time the catalog read with swPrepDB; the
                // elapsed time is written after the reader closes.
                if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
                {
                    clsLog.WriteLog("Calling StartPreparation() => Begin.", 0, 1);
                    swPrepDB.Start();
                }

                // BackupThreshold is fixed at 100 here, so the Top branch is taken and each pass
                // reads at most 100 pending rows in ID order. Rows beyond that are not read in
                // this pass.
                BackupThreshold = 100;
                // IsOneLocation selects the Catalog table, otherwise Catalog_Temp. Both queries
                // run on the temp connection oleDB, select the same columns and take only rows at
                // ProcessStage 0 or 1.
                if (IsOneLocation == true)
                {

                    strSQL = "Select [ID],[FileName],StoreName,OrigSize,EncryptMethod,SubFolder,LPathID,BackupLocation,Patch,PatchName,FullPFolder,[Plugin],ProcessStage,[Split] From [Catalog] Where SetNameID= " + lngSetID + " And (ProcessStage='0' OR ProcessStage='1') Order by [ID],SubFolder";
                    if (BackupThreshold > 0)
                    {
                        strSQL = "Select Top " + BackupThreshold.ToString() + " [ID],[FileName],StoreName,OrigSize,EncryptMethod,SubFolder,LPathID,BackupLocation,Patch,PatchName,FullPFolder,[Plugin],ProcessStage,[Split] From [Catalog] Where SetNameID= " + lngSetID + " And (ProcessStage='0' OR ProcessStage='1') Order by [ID],SubFolder";
                    }
                    else
                    {
                        strSQL = "Select [ID],[FileName],StoreName,OrigSize,EncryptMethod,SubFolder,LPathID,BackupLocation,Patch,PatchName,FullPFolder,[Plugin],ProcessStage,[Split] From [Catalog] Where SetNameID= " + lngSetID + " And (ProcessStage='0' OR ProcessStage='1') Order by [ID],SubFolder";
                    }

                }
                else
                {
                    strSQL = "Select [ID],[FileName],StoreName,OrigSize,EncryptMethod,SubFolder,LPathID,BackupLocation,Patch,PatchName,FullPFolder,[Plugin],ProcessStage,[Split] From [Catalog_Temp] Where SetNameID= " + lngSetID + " And (ProcessStage='0' OR ProcessStage='1') Order by [ID],SubFolder";
                    if (BackupThreshold > 0)
                    {
                        strSQL = "Select Top " + BackupThreshold.ToString() + " [ID],[FileName],StoreName,OrigSize,EncryptMethod,SubFolder,LPathID,BackupLocation,Patch,PatchName,FullPFolder,[Plugin],ProcessStage,[Split] From [Catalog_Temp] Where SetNameID= " + lngSetID + " And (ProcessStage='0' OR ProcessStage='1') Order by [ID],SubFolder";
                    }
                    else
                    {
                        strSQL = "Select [ID],[FileName],StoreName,OrigSize,EncryptMethod,SubFolder,LPathID,BackupLocation,Patch,PatchName,FullPFolder,[Plugin],ProcessStage,[Split] From [Catalog_Temp] Where SetNameID= " + lngSetID + " And (ProcessStage='0' OR ProcessStage='1') Order by [ID],SubFolder";
                    }

                }
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug-Prep] - StartPreparation() - Select Qry= " + strSQL.ToString());
                }
                CMD.Connection = oleDB;
                CMD.CommandText = strSQL;

                try
                {
                    // If the query throws, drScan is set to null and the row loop is skipped; the
                    // missing-file removal and arrNotCompItems steps below still run.
                    drScan = CMD.ExecuteReader();
                }
                catch (Exception ex)
                {
                    drScan = null;
                    clsLog.WriteLog("[Debug-Prep] - StartPreparation() - Select Qry Errror = " + ex.ToString(), 0, 1);
                }

                if (drScan != null)
                {
                    if ((drScan.HasRows))
                    {
                        while (drScan.Read())
                        {
                            // sFullName starts as the catalog FileName and may be replaced by a
                            // bit-backup patch path below. Every later step for the row uses the
                            // final value, including the Patch lookup, the existence checks and
                            // the error list.
                            sFullName = drScan.GetString(drScan.GetOrdinal("FileName"));
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] - StartPreparation() - sFullName= " + sFullName.ToString());
                            }
                            strPluginFullPFolder = drScan.GetString(drScan.GetOrdinal("FullPFolder"));
                            try
                            {
                                // Plugin is read inside a try because GetString throws on a DBNull
                                // column, so a null Plugin becomes an empty string. The same
                                // column is read again further down.
                                sPlugin = drScan.GetString(drScan.GetOrdinal("Plugin"));
                            }
                            catch { sPlugin = ""; }
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] - StartPreparation() - sPlugin = " + sPlugin.ToString());
                            }

                            // When intschType is 4 and the plugin is not the one named in this
                            // condition, the row is redirected from the source file to a patch
                            // file under the BitBackup folder of BitBackupRefPath.
                            if (intschType == 4 && sPlugin != "Exchange Server")
                            {
                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                {
                                    clsLog.WriteLog("[Debug-Prep] - StartPreparation() - get values Bitbackup type");
                                    clsLog.WriteLog("[Debug-Prep] - StartPreparation() - Bitbackup - FullPFolder = " + strPluginFullPFolder.ToString());
                                }

                                // A "Full" row takes BasePatchName from the Patch table on the
                                // temp connection. Any other row uses the PatchName column
                                // directly. If the Full lookup returns nothing or fails,
                                // strPatchName stays empty.
                                if (strPluginFullPFolder == "Full")
                                {
                                    strPatchName = "";
                                    string sqry = "SELECT  BasePatchName FROM Patch WHERE FileName = '" + sFullName.Replace("'", "''") + "' AND SetNameID = " + lngSetID + ";";
                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                    {
                                        clsLog.WriteLog("[Debug-Prep] - StartPreparation() - Bitbackup Query = " + sqry.ToString());
                                    }
                                    CMDPatch.CommandText = sqry;
                                    CMDPatch.Connection = oleDB;

                                    try
                                    {
                                        var sresult = CMDPatch.ExecuteScalar();
                                        if (sresult != null)
                                        {
                                            strPatchName = sresult.ToString();
                                        }

                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("[Debug-Prep] - StartPreparation() - sBitbackupPatchName= " + strPatchName.ToString());
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        clsLog.WriteLog("[Debug-Prep] - StartPreparation() - Bitbackup Query Error : " + ex.Message.ToString(), 0, 1);
                                    }
                                }
                                else
                                {
                                    strPatchName = drScan.GetString(drScan.GetOrdinal("PatchName"));
                                }
                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                {
                                    clsLog.WriteLog("[Debug-Prep] - StartPreparation() - sBitbackupPatchName = " + strPatchName.ToString());
                                }
                                // Joins the patch name onto the BitBackup folder under
                                // BitBackupRefPath. When strPatchName is empty, the result names a
                                // folder rather than a file, so File.Exists fails and the row goes
                                // down the missing-path branch.
                                strPatchName = AppendBS(BitBackupRefPath) + "\\BitBackup\\" + strPatchName;
                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                {
                                    clsLog.WriteLog("[Debug-Prep] - StartPreparation() - sBitbackupPatchName + BitBackup Temp = " + strPatchName.ToString());
                                }
                                // From here on the row stands for the patch file, not the source
                                // file named in the catalog.
                                sFullName = strPatchName;
                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                {
                                    clsLog.WriteLog("[Debug-Prep] - StartPreparation() - Updated Orginal Name = " + sFullName.ToString());
                                }
                            }

                            try
                            {
                                // ProcessStage is passed on unchanged. If the read fails, SPName
                                // keeps the previous row's value, or an empty string on the first
                                // row.
                                SPName = drScan.GetString(drScan.GetOrdinal("ProcessStage"));
                            }
                            catch (Exception ex)
                            {
                            }

                            try
                            {
                                // A row is split only when OverrideSplit is on and its Split
                                // column is true; with OverrideSplit off, bsplit is always false.
                                // If a conversion throws, the error is logged, and whichever of
                                // bsplit and catalogID was not yet assigned keeps the previous
                                // row's value.
                                bsplit = (OverrideSplit && Convert.ToBoolean(drScan["Split"]));
                                catalogID = Convert.ToInt64((drScan["ID"]));

                                if (!OverrideSplit)
                                {
                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        clsLog.WriteLog("[Debug-Prep] - StartPreparation(bsplit Overriden)" + bsplit.ToString());
                                }
                                else
                                {
                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        clsLog.WriteLog("[Debug-Prep] - StartPreparation(bsplit)" + bsplit.ToString());
                                }

                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                    clsLog.WriteLog("[Debug-Prep] - StartPreparation(Catalog ID)" + catalogID.ToString());

                            }
                            catch (Exception ex)
                            {
                                clsLog.WriteLog("[Debug-Prep] - StartPreparation() - Error in reading catalog ID " + ex.Message);
                            }
                            

                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] - Multiprocessor Status: " + bMultiprocessor.ToString());
                            }


                            // A split row turns bMultiprocessor off, and nothing in this method
                            // turns it back on, so every later row of the pass sees it off.
                            if (bsplit == true)
                            {
                                bMultiprocessor = false;
                            }

                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] - Multiprocessor disabled because Split Enabled: " + bMultiprocessor.ToString());
                            }
                            strStore = drScan.GetString(drScan.GetOrdinal("StoreName"));
                            // The SubFolder column is copied into strExtension, Extension and
                            // strSubfolder; only strSubfolder is passed to AddFilestoProcessedMDB.
                            strExtension = drScan.GetString(drScan.GetOrdinal("SubFolder"));
                            Extension = strExtension;
                            strSubfolder = strExtension;


                            // OrigSize is the size recorded in the catalog. It is passed on as the
                            // required space and is added to lngSkippedBytes when the file is
                            // missing, while the totals below use the size measured on disk.
                            RequiredSpace = drScan.GetDouble(drScan.GetOrdinal("OrigSize"));
                            EncryptMethod = drScan.GetInt32(drScan.GetOrdinal("EncryptMethod"));
                            strBackuplocation = drScan.GetString(drScan.GetOrdinal("BackupLocation"));
                            try
                            {
                                sPlugin = drScan.GetString(drScan.GetOrdinal("Plugin"));
                            }
                            catch { sPlugin = ""; }
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] - StartPreparation() - sPlugin = " + sPlugin.ToString());
                            }

                            try
                            {
                                string strLpid = string.Empty;
                                strLpid = drScan["LPathID"].ToString();
                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                {
                                    clsLog.WriteLog("[Debug-Prep] - StartPreparation() - strLpid= " + strLpid.ToString());
                                }


                                // A positive LPathID is resolved through getLongPathName. Zero,
                                // negative, null or unconvertible values leave LongPathId 0 and
                                // LongPath empty. Example: LPathID 12 looks up entry 12, and
                                // LPathID 0 passes no long path.
                                LongPathId = (double)(Convert.ToInt32(drScan["LPathID"]));
                                if (LongPathId > 0)
                                {
                                    LongPath = getLongPathName(LongPathId);
                                }
                                else
                                {
                                    LongPathId = 0;
                                    LongPath = "";
                                }

                            }
                            catch (Exception ex)
                            {
                                clsLog.WriteLog("[Debug-Prep] - StartPreparation() - Error in LongPathId: " + ex.Message.ToString(), 0, 1);
                                LongPathId = 0;
                                LongPath = "";
                            }

                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] - StartPreparation() - EncryptMethod= " + EncryptMethod.ToString());
                            }


                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] - StartPreparation() - iEncryptMethod= " + EncryptMethod.ToString());
                            }


                            // The main connection is checked again for each row so that the Patch
                            // query has an open connection. A failed reopen is only logged, and
                            // the query then fails into its own catch.
                            try
                            {
                                clsLog.WriteLog("[Debug Prep Mod] - StartPreparation() - oleDB_Main.State : " + oleDB_Main.State.ToString(), 3, 2);
                                if (oleDB_Main.State != ConnectionState.Open)
                                {
                                    clsLog.WriteLog("[Debug Prep Mod] - StartPreparation() - Invoke-Initiate_MainDB_Connection", 3, 2);
                                    Initiate_MainDB_Connection();
                                }
                            }
                            catch (Exception ex1)
                            {
                                clsLog.WriteLog("[Debug Prep Mod] - StartPreparation-Error() - Initiate_MainDB_Connection " + ex1.Message.ToString(), 0, 1);
                            }

                            string ret = string.Empty;
                            // ExecuteScalar returns only the first column of the first row, so of
                            // the three selected columns only PatchCount is used. This lookup runs
                            // on the main database, unlike the Full-row lookup above, which uses
                            // the temp connection.
                            string sSqlPatch = "SELECT  PatchCount,CatalogID, BasePatchName FROM Patch WHERE FileName = '" + sFullName.Replace("'", "''") + "' AND SetNameID = " + lngSetID + " AND CatalogID>0;";
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] - StartPreparation() - Patch Query = " + sSqlPatch.ToString());
                            }
                            CMDPatch.CommandText = sSqlPatch;
                            CMDPatch.Connection = oleDB_Main;
                            ret = "0";
                            try
                            {
                                // No matching row returns null, which leaves ret at "0" and sets
                                // PatchCount to 0; a DBNull count gives an empty string and also
                                // 0. If the query or the conversion throws, PatchCount is not
                                // assigned and keeps its value from the previous row.
                                var sresult = CMDPatch.ExecuteScalar();
                                if (sresult != null)
                                    ret = sresult.ToString();

                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                {
                                    clsLog.WriteLog("[Debug-Prep] - StartPreparation() - retScalar= " + ret.ToString());
                                }
                                if (!(string.IsNullOrEmpty(ret)))
                                {
                                    PatchCount = Convert.ToInt32(ret);
                                }
                                else
                                {
                                    PatchCount = 0;
                                }
                            }
                            catch (Exception ex)
                            {
                                clsLog.WriteLog("[Debug-Prep] - StartPreparation() - ExecuteScalar Error : " + ex.Message.ToString(), 0, 1);
                            }

                            // A count below mlngNumOfPatches gives patch type 2, otherwise type 1.
                            // Example: with mlngNumOfPatches 5, PatchCount 3 gives 2, and
                            // PatchCount 5 or 7 gives 1. A file with no Patch row has count 0 and
                            // gets 2 whenever the limit is above 0.
                            if (PatchCount < mlngNumOfPatches)
                            {
                                intPatchType = 2;
                            }
                            else
                            {
                                intPatchType = 1;
                            }


                            try
                            {
                                // The size measured on disk is added to mfullsize and
                                // mlngBytesSelected before the file is handed on; a read error is
                                // logged, and only these two totals miss the file.
                                if (File.Exists(sFullName))
                                {
                                    FileSystemItem sfi = new DiskFile(sFullName);
                                    mfullsize += ((DiskFile)sfi).Size;
                                    mlngBytesSelected += ((DiskFile)sfi).Size;
                                }
                            }
                            catch (Exception ex)
                            {
                                clsLog.WriteLog("[Debug-Prep] - StartPreparation() - DiskFile Error : " + ex.Message.ToString(), 0, 1);
                            }

                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] - StartPreparation() - AddFilestoPress [FileName]= " + sFullName.ToString());
                            }

                            // An existing file gets the next running number in schFilesToProcess
                            // and is passed, with all values gathered for the row, to
                            // AddFilestoProcessedMDB.
                            if (File.Exists(sFullName))
                            {
                                schFilesToProcess = schFilesToProcess + 1;
                                mlngFilesSelected += 1;
                                AddFilestoProcessedMDB(sFullName, strStore, RequiredSpace, EncryptMethod, schFilesToProcess,
                                                        intPatchType, strSubfolder, LongPathId, LongPath, sPlugin, SPName, catalogID, bsplit);
                            }
                            else
                            {
                                try
                                {
                                    // A path that is a directory only gets a PREP WARN-1 line. Any
                                    // other missing path is warned about, counted in lngWarnCount
                                    // and added to lngSkippedBytes with its catalog size, but only
                                    // while its name is not yet in sListWarning, so repeated rows
                                    // do not count it twice.
                                    if (Directory.Exists(sFullName))
                                    {
                                        clsLog.WriteLog("PREP WARN-1: This is directory not file " + sFullName.ToString(), 0, 0);
                                    }
                                    else if (!sListWarning.Exists(element => element == sFullName.ToString()))
                                    {
                                        lngWarnCount += 1;

                                        lngSkippedBytes += Convert.ToInt64(RequiredSpace);
                                        clsLog.WriteLog("PREP WARN-1: Either this File/Folder cannot be accessed, or has been deleted. " + sFullName.ToString(), 0, 0);
                                        clsLog.WriteLog("WARN: Either this File/Folder cannot be accessed, or has been deleted. " + sFullName.ToString(), 0, 1);
                                        sListWarning.Add(sFullName.ToString());
                                    }

                                }
                                catch (Exception ex)
                                {
                                }
                                // Directories and missing paths alike go into lstError, so both
                                // are removed from the catalog after the loop.
                                try
                                {
                                    lstError.Add(sFullName.ToString());
                                }
                                catch (Exception ex)
                                {
                                    clsLog.WriteLog("[Debug Prep] - StartPreparation Exception[AddNoFile] = " + ex.ToString(), 0, 1);
                                }
                            }
                        }
                    }
                }

                // Closes the reader. When drScan is null the call throws, and the empty catch
                // absorbs it.
                try
                {
                    drScan.Close();
                    drScan.Dispose();
                }
                catch (Exception ex)
                {
                }

                // Stops the timer started before the query and writes the elapsed time, under the
                // same strNpLog values that started it.
                if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
                {
                    swPrepDB.Stop();
                    string swTime = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                    clsLog.WriteLog("StartPreparation() => swPrepDB : " + swTime, 0, 1);
                    clsLog.WriteLog("StartPreparation() => End.", 0, 1);
                    clsLog.WriteLog(" ", 0, 1);
                }
            }
            catch (Exception ex)
            {
                clsLog.WriteLog("[Debug Prep] - StartPreparation Exception = " + ex.ToString(), 0, 2);
            }
            // Each path in lstError is removed from the catalog of lngSetID one at a time. An
            // exception stops the remaining removals and is logged.
            try
            {
                if (lstError.Count > 0)
                {
                    var lstFName = lstError.ToArray();
                    if ((lstFName != null) && (lstFName.Length != 0))
                    {
                        for (int i = 0; i <= lstFName.Length - 1; i++)
                        {
                            RemoveCatalogEntry_NOFILES(lngSetID, lstFName[i]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                clsLog.WriteLog("[Debug Prep] - StartPreparation Exception[RemoveNoFile] = " + ex.ToString(), 0, 1);
            }

            try
            {
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug-Prep] - [NOFile] - arrNotCompItems.Count : " + arrNotCompItems.Count.ToString());
                }
                // For every item in arrNotCompItems, BackupAuditLog in the main database is
                // searched for the set and the item's OriginalName. With no matching row, the file
                // is reported with exception code 53, counted as not prepared in both mcPrepSet
                // and mlngFilesNotPrepared, and its OriginalSize goes into lngSkippedBytes. A
                // matching row records nothing.
                if (arrNotCompItems.Count > 0)
                {
                    for (int nc = 0; nc < arrNotCompItems.Count; nc++)
                    {
                        cFile cF = new cFile();
                        cF = (cFile)arrNotCompItems[nc];
                        DataTable dt = new DataTable();
                        dt = null;
                        string strSQL1 = "";
                        strSQL1 = "SELECT * FROM [BackupAuditLog] WHERE [SetNameID] = " + lngSetID + " And FileName='" + cF.OriginalName.Replace("'", "''") + "'  ORDER BY [ID]";
                        dt = getDataforBatch_OLDB(strSQL1, "BackupAuditLog", _ConnString_MainDB);
                        if (dt == null || dt.Rows.Count <= 0)
                        {
                            clsLog.WriteLog("(53) File Removed from select, no longer exists. Filename: " + cF.OriginalName.ToString(), 0, 1);
                            WriteException(lngSetID, cF.SubFolder.ToString(), cF.OriginalName.ToString(), cF.OriginalName.ToString(), "File Removed from select, no longer exists.", 53);
                            if ((mcPrepSet != null))
                            {
                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                {
                                    clsLog.WriteLog("[Debug-Prep] - mcPrepSet.IncrementFilesNotPrepared[NOFile] ");
                                }
                                mcPrepSet.IncrementFilesNotPrepared();
                            }
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] - mlngFilesNotPrepared[NOFile]");
                            }
                            mlngFilesNotPrepared += 1;

                            lngSkippedBytes += Convert.ToInt64(cF.OriginalSize);
                        }
                        // When getDataforBatch_OLDB returned null, Dispose throws and the empty
                        // catch absorbs it, so the loop goes on to the next item.
                        try
                        {
                            dt.Dispose();
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                clsLog.WriteLog("[Debug-Prep] - [NOFile] - Error: " + ex.ToString(), 0, 1);
            }

            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug-Prep] - StartPreparation() - Invoke getBackupLocation");
            }

            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug-Prep] - StartPreparation() - arrCompItems.Count= " + arrCompItems.Count.ToString());
            }

            // bProcessing is set to false before BCCompress_New runs, and also when there is
            // nothing to compress.
            bProcessing = false;

            try
            {
                // Compression starts only when at least one item reached arrCompItems during this
                // pass. The four VSS counters on mcPrepSet are zeroed first, so BCCompress_New
                // starts counting from zero.
                if (arrCompItems.Count > 0)
                {
                    if (mcPrepSet == null)
                        mcPrepSet = new cPrepSet();


                    mcPrepSet.VssRequiredFileCount = 0;
                    mcPrepSet.VssFileCopyDoneCount = 0;
                    mcPrepSet.VssFileCopyErrorCount = 0;
                    mcPrepSet.VSSFileIndex = 0;

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug-Prep] - StartPreparation() - arrCompItems.Count = " + arrCompItems.Count.ToString());
                        clsLog.WriteLog("[Debug-Prep] - StartPreparation() - EncryptMethod = " + EncryptMethod.ToString());
                    }


                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug-Prep] - StartPreparation() - Invoke BCCompress_New()");
                    }
                    BCCompress_New();
                }
            }
            catch (Exception ex)
            {
                clsLog.WriteLog("[Debug-Prep] - StartPreparation - Error in File Process:- " + ex.Message, 0, 1);
            }
            finally
            {

                // Both connections are closed and disposed whether compression ran, failed or was
                // skipped; a connection that is not open is left as it is. The next pass calls
                // Initiate_TempDB_Connection or Initiate_MainDB_Connection again through the state
                // checks near the top.
                if (oleDB.State == ConnectionState.Open)
                {
                    oleDB.Close();
                    oleDB.Dispose();
                }
                if (oleDB_Main.State == ConnectionState.Open)
                {
                    oleDB_Main.Close();
                    oleDB_Main.Dispose();
                }
            }
        }
        /// <summary>
        /// Returns false when the file matches the given filters and true when it does not.
        /// Building the DiskFile or running the match can throw, and any exception also gives
        /// false, so an unreadable item is treated like an excluded one.
        /// </summary>
        private bool isFileApplicable(string filename, Filter[] filters)
        {
            clsLog.WriteLog("[Debug Prep] - isFileApplicable: Begin", 3, 2);
            bool functionReturnValue = false;
            try
            {
                DiskFile sfi = new DiskFile(filename);

                FilterResult fr = default(FilterResult);
                fr = Filter.IsItemMatchingOne(sfi, FilterScope.File, filters);

                if (FilterResult.Match == fr)
                {
                    clsLog.WriteLog("File Excluded due to filters. Filename: " + filename, 2, 1);
                    functionReturnValue = false;
                }
                else
                {
                    functionReturnValue = true;
                }

                return functionReturnValue;
            }
            catch (Exception e)
            {
                clsLog.WriteLog("Exception in isFileApplicable(), Err: " + e.Message, 0, 1);
                return false;
            }
        }
        /// <summary>
        /// Returns threads per core times Environment.ProcessorCount. It also sets ThreadsPerCore,
        /// bEnableVSS, is64Bit and LocalDrives, so isFileLocal depends on this method having run.
        /// </summary>
        private int GetNumThreads()
        {
            clsLog.WriteLog("[Debug Prep] - GetNumThreads: Begin", 3, 0);
            int threadNum = 0;
            try
            {
                int corenum = Environment.ProcessorCount;
                int retval = 0;

                RegistryKey keyval = null;

                keyval = Registry.LocalMachine.OpenSubKey("SOFTWARE\\FennoVik, Inc.\\Remote Backup\\Settings", true);

                if (keyval == null)
                    keyval = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\FennoVik, Inc.\\Remote Backup\\Settings", true);
                if ((keyval != null))
                {
                    // TPC defaults to 1 when absent and is capped at 5, and a value of 0 falls
                    // back to 1. Example: on 8 cores, TPC 3 returns 24, TPC 9 returns 40 and TPC 0
                    // returns 8.
                    threadNum = Convert.ToInt32(keyval.GetValue("TPC", 1));
                }
                if (threadNum != 0)
                {
                    if (threadNum > 5)
                    {
                        threadNum = 5;
                    }
                    ThreadsPerCore = threadNum;
                    retval = (ThreadsPerCore * corenum);
                }
                else
                {
                    ThreadsPerCore = 1;
                    retval = (ThreadsPerCore * corenum);
                }


                // EnableVSS defaults to True. If neither settings key opened, keyval is null here,
                // the call throws, and the method returns 3 without reading the plugin key or
                // loading the drives.
                bEnableVSS = Convert.ToBoolean(keyval.GetValue("EnableVSS", "True"));

                keyval = Registry.LocalMachine.OpenSubKey("SOFTWARE\\FennoVik, Inc.\\Remote Backup\\Plugins\\Exchange Server", true);
                if (keyval == null)
                {
                    keyval = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\FennoVik, Inc.\\Remote Backup\\Plugins\\Exchange Server", true);
                }

                if ((keyval != null))
                {
                    // is64Bit is set when the plugin key's 64Bit value is true or the named
                    // service is running. When the plugin key does not exist, is64Bit keeps its
                    // previous value.
                    if (Convert.ToBoolean(keyval.GetValue("64Bit", "False")) || isServiceRunning("Exchange Backup Agent"))
                    {
                        is64Bit = true;
                    }
                    else
                    {
                        is64Bit = false;
                    }
                }

                LoadDrives();

                return retval;
            }

            catch (Exception er)
            {
                // Any failure, including a non-numeric TPC, returns a fixed 3; fields set before
                // the failure keep their new values.
                return 3;
            }
        }
        /// <summary>
        /// Returns true only when the named service reports Running. Creating the controller does
        /// not check that the service exists; reading Status does, and that failure, like any
        /// other, returns false.
        /// </summary>
        public bool isServiceRunning(string servicename)
        {
            clsLog.WriteLog("[Debug Prep] - isServiceRunning: Begin", 3, 2);
            try
            {
                ServiceController sc = new ServiceController(servicename);

                if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                    return true;

                return false;
            }

            catch (Exception er)
            {
                return false;
            }
        }
        /// <summary>
        /// Compares the first three characters of the path with the drive roots in LocalDrives,
        /// which DriveInfo names like C:\. Example: C:\Data\a.txt gives C:\ and matches a fixed C:
        /// drive, while \\server\share\a.txt gives \\s and returns false. The comparison is
        /// case-sensitive, so a path starting with c:\ does not match C:\.
        /// </summary>
        public bool isFileLocal(string filepath)
        {
            clsLog.WriteLog("[Debug Prep] - isFileLocal: Begin", 3, 2);
            try
            {
                string drive = Strings.Left(filepath, 3);

                // If LoadDrives has not run, LocalDrives is null, the loop throws, and the catch
                // returns false.
                foreach (string iDrive in LocalDrives)
                {
                    if (drive == iDrive)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                clsLog.WriteLog("Exception in isFileLocal(), Err: " + e.Message, 0, 1);
                return false;
            }
        }
        /// <summary>
        /// Rebuilds LocalDrives from scratch with the root names of fixed drives only, so
        /// removable, network, optical and RAM drives count as not local in isFileLocal. If
        /// enumeration throws, the list keeps whatever was added before the failure, which may be
        /// nothing.
        /// </summary>
        private void LoadDrives()
        {
            clsLog.WriteLog("[Debug Prep] - LoadDrives : Begin", 3, 2);
            try
            {
                LocalDrives = new System.Collections.ArrayList();
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    if (drive.DriveType == DriveType.Fixed)
                    {
                        LocalDrives.Add(drive.Name);
                    }
                }
            }
            catch (Exception e)
            {

            }
        }
    }
}
