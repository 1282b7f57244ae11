using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.ServiceProcess;
using System.Data.OleDb;
using ScanLibrary;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Timers;
using Delimon.Win32.IO;
using System.IO.MemoryMappedFiles;
using System.Net.NetworkInformation;

namespace ScanLibrary
{
    public partial class ScanEngine
    {
        #region Common - variables & functions

        /// 'prepares the separate temporary queue for data compression,encryption
        private void CompressFiles_New(cFile CompItem)
        {
            // Prepares one file through a fresh rbCompress.xzip instance: wires its events, sets
            // source, destination and options, then calls ProcessZip. A false return or an
            // "already exists" failure releases the file for a later pass; any other failure
            // counts it as not prepared and removes its catalogue entry.
            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug-Prep] - CompressFiles_New: Begin", 0, 2);
            }
            try
            {
                /// 'stores the return value from czip.ProcessZip
                bool bret = false;

                // The prep counters object is created lazily here because the failure paths below
                // call it, and they must not hit a null reference.
                if (mcPrepSet == null)
                {
                    mcPrepSet = new cPrepSet();
                }




                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug-Prep] - Initialize rbCompress.dll and its methods", 0, 2);

                    clsLog.WriteLog("[Debug-Prep] - IsC2DTrans" + bIsC2DTrans.ToString(), 0, 2);

                    clsLog.WriteLog("[Debug-Prep] - IsLocalTrans" + bIsLocalTrans.ToString(), 0, 2);

                    clsLog.WriteLog("[Debug-Prep] - IsCloudTrans" + bIsCloudTrans.ToString(), 0, 2);

                    clsLog.WriteLog("[Debug-Prep] - IsServerTrans" + bIsServerTrans.ToString(), 0, 2);
                }
                // A new instance is made for every file, so the handlers attached below belong
                // only to this file's run. Every option must be set before ProcessZip is called.
                czip = new rbCompress.xzip();
                czip.zipprogressevent += new rbCompress.xzip.ZipProgess(ZipProgressEvent);
                czip.zipfileexception += new rbCompress.xzip.ZipFileException(ZipFileException);
                czip.zipfinished += new rbCompress.xzip.ZipComplete(ZipFinished);

                /// to update enc progress of files based on chunks
                czip.encProgress += new rbCompress.xzip.EncryptInProgess(EncInProgress);
                czip.encError += new rbCompress.xzip.EncryptError(EncError);
                czip.encComplete += new rbCompress.xzip.EncryptComplete(EncFinished);

                // The database log writer is handed over only in the DB log modes. In all other
                // modes swCompDB is left unset on the instance.
                if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
                {
                    czip.swCompDB = swCompDB;
                }


                /// added modifications for CPM
                /// if the backup is cloud to device then pass the
                /// cloud to device temporary path location
                if (bIsC2DTrans)
                {
                    // SubFolder has its forward slashes removed before it is appended. For
                    // example, a SubFolder of "/3/" becomes "3", so the path is
                    // AppendBS(TempPathLocation_C2D) followed by "3". The same rule applies to the
                    // local and cloud paths below.
                    czip.TempPathLocation_C2D = AppendBS(TempPathLocation_C2D) + CompItem.SubFolder.Replace("/", "");
                    czip.IsC2DTrans = true;
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug-Prep] - IsC2DTrans=True", 0, 2);
                        clsLog.WriteLog("[Debug-Prep] - TempPathLocation_C2D = " + TempPathLocation_C2D.ToString(), 0, 2);
                        clsLog.WriteLog("[Debug-Prep] - CompItem.SubFolder = " + CompItem.SubFolder.ToString(), 0, 2);
                    }
                }
                if (bIsLocalTrans)
                {
                    czip.LocalPath = AppendBS(LocalPath) + CompItem.SubFolder.Replace("/", "");
                    czip.IsLocalTrans = true;
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug-Prep] - IsLocalTrans=True", 0, 2);
                        clsLog.WriteLog("[Debug-Prep] - LocalPath = " + LocalPath.ToString(), 0, 2);
                        clsLog.WriteLog("[Debug-Prep] - CompItem.SubFolder = " + CompItem.SubFolder.ToString(), 0, 2);
                    }
                }
                if (bIsCloudTrans)
                {
                    czip.CloudPath = AppendBS(CloudPath) + CompItem.SubFolder.Replace("/", "");
                    czip.IsCloudTrans = true;
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug-Prep] - IsCloudTrans=True", 0, 2);
                        clsLog.WriteLog("[Debug-Prep] - CloudPath = " + CloudPath.ToString(), 0, 2);
                        clsLog.WriteLog("[Debug-Prep] - CompItem.SubFolder = " + CompItem.SubFolder.ToString(), 0, 2);
                    }
                }

                // IsServerTrans is always copied, whether true or false. The C2D, local and cloud
                // flags are set only when true, so a false value leaves the instance default in
                // place.
                czip.IsServerTrans = bIsServerTrans;

                /// 'store the sub folder value, as to be passed back for update to 
                /// 'catalogue table after encryption is completed
                czip.SubFolder = CompItem.SubFolder.Replace("/", "");
                czip.IsMultiProcessor = Multiprocessor;
                czip.IsOneLocation = IsOneLocation;
                /// 'store currently being prepared subfolder path
                PrepSubFolder = CompItem.SubFolder;


                /// Integrates VSS functionality.
                /// There are some locked files which are matching VSS selection critera,
                /// hence we need to back up the VSS file, not the actual file
                /// Specify the file to backup, if the file is locked, then VSS backup will happen
                /// subsequently we add the file to vss-file object array
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug-Prep] - CompItem.VssBackupRequired = " + CompItem.VssBackupRequired.ToString(), 0, 2);
                }
                // For a locked file, the shadow copy is moved to VssOriginalFilename before it is
                // used as the source. If that name already exists, the Move throws, and the outer
                // handler treats the "already exists" message as a retry.
                if (CompItem.VssBackupRequired == false)
                {
                    czip.Source = CompItem.OriginalName;
                }
                else
                {
                    /// for debugging
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug-Prep] - CompItem.VssBackupFile = " + CompItem.VssBackupFile.ToString(), 0, 2);
                        clsLog.WriteLog("[Debug-Prep] - CompItem.VssOriginalFilename = " + CompItem.VssOriginalFilename.ToString(), 0, 2);
                        clsLog.WriteLog("[Debug-Prep] - CompItem.CompressedName = " + CompItem.CompressedName.ToString(), 0, 2);
                    }

                    System.IO.File.Move(CompItem.VssBackupFile, CompItem.VssOriginalFilename);
                    czip.Source = CompItem.VssOriginalFilename;
                }

                /// Set Source File Count for each file,
                /// This will be useful while preparing individual file for backup through CPM
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug-Prep] - intEncryptMethod = " + intEncryptMethod.ToString(), 0, 2);
                    clsLog.WriteLog("[Debug-Prep] - CompItem.FileCount = " + CompItem.FileCount.ToString(), 0, 2);
                }
                czip.FileCount = CompItem.FileCount;

                /// Database filename is used for - all modifications made for CPM
                string strDbName = Active_TransDB_Name.Substring(0, Active_TransDB_Name.LastIndexOf('.'));

                /// If encryption method=10 (No Encryption and No Compression)
                if (intEncryptMethod == 10)
                {
                    // Method 10 writes to a destination folder for that subfolder, which is
                    // created here if it is missing. Other methods write directly under TempPath.
                    string strCompTempLocation = getDestinationPathOnlyCompression(CompItem.SubFolder.Replace("/", ""));
                    if (!(System.IO.Directory.Exists(strCompTempLocation)))
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug-Prep] - Create Destination Location = " + strCompTempLocation.ToString(), 0, 2);
                        }
                        System.IO.Directory.CreateDirectory(strCompTempLocation);
                    }

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug-Prep] - Compression TempPath = " + strCompTempLocation.ToString(), 0, 2);
                    }
                    /// 'if big mdb file then prepare the compression file
                    /// 'with database file name
                    if (CompItem.Split == true)
                    {
                        // Split items are grouped under TempPath\split\<dbname>-<CatID>\. For
                        // example, database "Trans12" with CatID 5 gives TempPath\split\Trans12-5\
                        // followed by the compressed name. SplitTemp holds that folder without the
                        // file name.
                        string strSplitDbName = strDbName + "-" + CompItem.CatID;
                        clsLog.WriteLog("DESTINATION FILE NAME[1]  = " + strSplitDbName, 0, 2);
                        czip.Destination = AppendBS(TempPath) + AppendBS("split") + AppendBS(strSplitDbName) + CompItem.CompressedName;
                        czip.SplitTemp = AppendBS(TempPath) + AppendBS("split") + AppendBS(strSplitDbName);
                        clsLog.WriteLog("DESTINATION FILE NAME  = " + czip.Destination.ToString(), 0, 0);
                    }
                    else
                    {
                        czip.Destination = AppendBS(strCompTempLocation) + CompItem.CompressedName;
                        clsLog.WriteLog("[Debug-Prep] - CompressFileNew [3] = " + czip.Destination, 0, 2);
                    }
                }
                else
                {
                    if (CompItem.Split == true)
                    {
                        clsLog.WriteLog("DESTINATION FILE NAME[1]  = " + Active_TransDB_Name.ToString(), 0, 2);
                        string strSplitDbName = strDbName + "-" + CompItem.CatID;
                        czip.Destination = AppendBS(TempPath) + AppendBS("split") + AppendBS(strSplitDbName) + CompItem.CompressedName;
                        czip.SplitTemp = AppendBS(TempPath) + AppendBS("split") + AppendBS(strSplitDbName);
                        clsLog.WriteLog("DESTINATION FILE NAME  = " + czip.Destination.ToString(), 0, 0);
                    }
                    else
                    {
                        czip.Destination = AppendBS(TempPath) + CompItem.CompressedName;
                    }
                }

                czip.CompPassword = mUnsecurekey;
                czip.StrHexKey = strHexKey;
                czip.TempPathLocation = TempPathLocation;

                /// full compression by default
                czip.intCompressionLevel = 1;
                /// 'BlockSize (FileSize) is used for both encryption and decryption
                czip.EncryptBytes = CompItem.OriginalSize;
                // To get the encryption method  

                czip.EncryptMethod = intEncryptMethod;
                /// 'based on config file
                /// Tell to the compression DLL whether to preserve the folder path or not
                /// when split happens from within the backup provider (say DB or Exchange)
                /// it should maintain the folder path,hence mark it as false
                /// if it is the main file level (Say .mdb) then it should not use any folder
                /// path, so mark it is True
                /// 'For Multiprocessor
                /// Set it to false, since we have already maintained this in the temp path itself 
                /// 'CatID like {4567-5}\MDB\3\MailBox.mdb
                /// 'Filename = MailBox.mdb --> CatID Folder removed already
                /// 'So set preservepath to False
                if (CompItem.Split == true)
                {
                    czip.PreservePath = false;
                }
                else
                {
                    czip.PreservePath = true;
                }

                /// for logging purpose
                czip.BackupLog = strBackupLog;
                czip.SessionLog = strSessionLog;
                czip.ClientLogPath = strLogPath;
                /// for storing in logs
                czip.ClientVersion = strVersion;
                /// to debug with DB log
                czip.NPLog = strNpLog;
                /// for catching log level, to enable & disable the log
                czip.LogLevel = intLogLevel;
                czip.LogSize = clsLog.dblLogSize;
                /// 'Added for Bit 64 backup/Bit 32 restore issue
                /// 'for selecting bit 32 or bit 64 restore
                czip.IsBitBackup = bBitBackup;
                czip.IsDifferential = bIsDifferential;
                /// 'For patch backup method, set comment with
                /// 'PatchPath & fileName,
                /// 'else, comment is empty
                if (CompItem.PatchType == 2)
                {
                    czip.Comment = AppendBS(strExtension) + CompItem.CompressedName;
                }
                else
                {
                    czip.Comment = "";
                }
                /// 'added for long filename and path
                czip.LPathId = CompItem.LongPathID;
                czip.LPathName = CompItem.LongPathName;

                /// 'for plugin backup
                if (string.IsNullOrEmpty(CompItem.PluginName))
                {
                    czip.IsPluginBackup = false;
                }
                else
                {
                    czip.IsPluginBackup = true;
                }
                czip.ProcessStage = CompItem.ProcessStage;

                /// for getting catalog id for particular file       
                rbCompress.xzip.catid = CompItem.CatID;

                /// 'get the split value
                rbCompress.xzip.bSplit = CompItem.Split;


                /// for S3 Transfer
                rbCompress.xzip.IsS3Transfer = IsS3Transfer;
                rbCompress.xzip.rbAWSAccessKey = rbAWSAccessKey;
                rbCompress.xzip.rbAWSSecretKey = rbAWSSecretKey;
                rbCompress.xzip.rbAWSRegionEndpoint = rbAWSRegionEndpoint;
                rbCompress.xzip.rbAWSBucketName = rbAWSBucketName;
                rbCompress.xzip.FtpUsernName = FtpUsernName;

                /// Added for Store level
                rbCompress.xzip.IsGoogleDriveTransfer = IsGoogleDriveTransfer;
                rbCompress.xzip.GoogleDriveJasonName = GoogleDriveJasonName;
                rbCompress.xzip.GoogleDriveRootFolderID = GoogleDriveRootFolderID;


                // Changes to support Config TP
                rbCompress.xzip.IsOneDriveTransfer = IsOneDriveTransfer;

                /// For debug
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[DEBUG] CompressFile-New: czip.Source - " + CompItem.OriginalName.ToString(), 0, 2);
                    clsLog.WriteLog("[DEBUG] CompressFile-New: czip.Destination - " + CompItem.CompressedName.ToString(), 0, 2);
                    clsLog.WriteLog("[DEBUG] CompressFile-New: czip.TempPath - " + TempPath.ToString(), 0, 2);
                    clsLog.WriteLog("[DEBUG] CompressFile-New: czip.CompPassword - ******", 0, 2);
                    clsLog.WriteLog("[DEBUG] CompressFile-New: czip.StrHexKey - ******", 0, 2);
                    clsLog.WriteLog("[DEBUG] CompressFile-New: czip.TempPathLocation - " + TempPathLocation.ToString(), 0, 2);
                    clsLog.WriteLog("[DEBUG] CompressFile-New: czip.EncryptMethod - " + intEncryptMethod.ToString(), 0, 2);
                    clsLog.WriteLog("[DEBUG] CompressFile-New: czip.ClientLogPath - " + strLogPath.ToString(), 0, 2);
                    clsLog.WriteLog("[DEBUG] CompressFile-New: czip.NPLog - " + strNpLog.ToString(), 0, 2);
                    clsLog.WriteLog("[DEBUG] CompressFile-New: czip.LogLevel - " + intLogLevel.ToString(), 0, 2);
                    clsLog.WriteLog("[DEBUG] CompressFile-New: czip.LogSize - " + clsLog.dblLogSize.ToString(), 0, 2);
                    clsLog.WriteLog("[DEBUG] CompressFile-New: CompItem.PluginName - " + CompItem.PluginName.ToString(), 0, 2);
                    clsLog.WriteLog("[DEBUG] CompressFile-New: czip.IsPluginBackup - " + czip.IsPluginBackup.ToString(), 0, 2);
                }

                // A false return or a thrown exception from ProcessZip undoes this file's load.
                // InProgress goes back to false, so the next pass picks the file up again. The
                // loaded count and the thread count are decremented, and the thread count is never
                // taken below zero.
                try
                {
                    /// Invoke compression method here, if compression options is selected
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[DEBUG] compression File-New   Invokce czip.ProcessZip()", 0, 2);
                    }
                    try
                    {
                        bret = czip.ProcessZip();

                    }
                    catch (Exception ex)
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[DEBUG] compression File-New   Error in czip.ProcessZip() : " + ex.Message.ToString(), 0, 1);
                        }
                        bret = false;
                    }
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[DEBUG] compression File-New   bret= " + bret.ToString(), 0, 2);
                    }

                    /// Check if the file that is being processed is marked as locked
                    if (bret == false)
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[DEBUG] Retrying compression of Open File-New: " + CompItem.OriginalName, 0, 2);
                        }
                        CompItem.InProgress = false;

                        mcPrepSet.DecrementFilesLoaded();
                        if (currThreadCount > 0)
                            currThreadCount--;
                    }
                }
                catch (Exception exc)
                {
                    clsLog.WriteLog("[Debug-Prep] - CompressFiles_New: bret [Error]--> " + exc.Message.ToString(), 0, 1);
                }
            }
            catch (Exception ex)
            {
                // This message is treated as retryable rather than as a failure. The state is
                // undone in the same way as for a false result, so the file is not counted as not
                // prepared.
                if (ex.Message.Contains("Cannot create a file when that file already exists"))
                {
                    /// There is a bug in the DLL. It should not yell with this error. Anyway this bug needs to be fixed here in NP.
                    clsLog.WriteLog("Retrying compression of Open File: " + CompItem.OriginalName, 3, 2);
                    CompItem.InProgress = false;

                    mcPrepSet.DecrementFilesLoaded();
                    if (currThreadCount > 0)
                        currThreadCount--;
                }
                else
                {
                    DataTable MyDataTable = new DataTable();
                    MyDataTable = null;

                    string sqlBackupAuditLog = "";

                    // Single quotes in the file name are doubled so that the name stays inside the
                    // SQL string literal.
                    sqlBackupAuditLog = "SELECT * FROM [BackupAuditLog] WHERE [SetNameID] = "
                     + SetID + " And FileName='" + CompItem.OriginalName.ToString().Replace("'", "''") + "'  ORDER BY [ID]";
                    MyDataTable = getDataforBatch_OLDB(sqlBackupAuditLog, "BackupAuditLog", _ConnString_MainDB);

                    /// if datatable is null, an insert is executed instead of an update for backupauditlog
                    if (MyDataTable == null || MyDataTable.Rows.Count <= 0)
                    {
                        /// checking for multiprocessor
                        if (Multiprocessor == false)
                        {
                            /// keeping track of all backup failures
                            lngExpCount += 1;

                            ///To report the less message about errors we move it to Audit log and was going to database error.
                            clsLog.WriteLog("WARN: " + ex.Message.ToString() + " for File: " + CompItem.OriginalName.ToString(), 0, 1);
                            /// 28 Dec 2009 Added for logging in backupauditlog table
                            WriteException(SetID, Extension.ToString(), CompItem.OriginalName.ToString(), CompItem.OriginalName.ToString(), "Exception during preparation.", 528);
                            clsLog.WriteLog("Exception during compression.[CFNew] " + ex.Message + " File:" + CompItem.OriginalName, 3, 2);
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] - mcPrepSet.IncrementFilesNotPrepared - 6", 0, 2);
                            }
                            mcPrepSet.IncrementFilesNotPrepared();
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] - mlngFilesNotPrepared+1 - VII", 0, 2);
                            }
                            mlngFilesNotPrepared += 1;
                            clsLog.WriteLog("File not prepared-[Comp] [Filename] = [" + mlngFilesNotPrepared.ToString() + "] " + CompItem.OriginalName.ToString(), 0, 4);
                            // The skipped byte count grows by the file's original size, so it
                            // stays in step with the not-prepared count above.
                            lngSkippedBytes += Convert.ToInt64(CompItem.OriginalSize.ToString());
                        }
                    }
                    /// Added for Proper MyDataTable DISPOSE
                    try
                    {
                        // MyDataTable can be null here, so Dispose is wrapped in its own try block
                        // to keep the remaining cleanup running.
                        MyDataTable.Dispose();
                    }
                    catch (Exception exv)
                    {

                    }

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug-Prep] EncError: Invoke CompressFile_New --> [SetID] " + lngSetID.ToString() + " [SubFolder] "
                            + sSubFolderforCompress.ToString() + " [FileName] " + CompItem.OriginalName.ToString(), 0, 2);
                    }
                    clsLog.WriteLog("[Debug-Prep] Invoke RemoveCatalogEntry[7] for SetID " + lngSetID.ToString ()+ " [SubFolder] "
                        + sSubFolderforCompress.ToString() + " [FileName] " + CompItem.OriginalName.ToString(), 3, 2);
                    RemoveCatalogEntry_StoreName(lngSetID, sSubFolderforCompress, CompItem.CompressedName);
                    /// 'skip vss open file incrementing not prepared files
                    if (CompItem.VssBackupRequired == false && CompItem.VssBackupFinished == false)
                    {
                        clsLog.WriteLog("[DEBUG] Not an open file, so increment files not prepared.", 3, 2);
                        try
                        {
                            if (compressexception != null)
                                /// raised only when the file can`t be compressed
                                compressexception(CompItem.OriginalName, CompItem.CompressedName, CompItem.ModDate.ToString(), ex.Message);
                        }
                        catch (Exception exc)
                        {
                            //No Action intentionally
                        }
                    }
                    // Setting CompressComplete stops the file from being picked up again by the
                    // scheduling loop.
                    CompItem.CompressComplete = true;
                }
            }
        }

        /// <summary>
        /// One scheduling pass. Under lockthis, it deletes finished shadow copies, starts a copy
        /// for each file that is idle and not yet complete, and then may start the VSS open-file
        /// process. Returns false only when an exception escapes.
        /// </summary>
        private bool No_Enc_Comp_Files()
        {
            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug-Prep] - No_Enc_Comp_Files: Begin", 0, 2);
            }
            try
            {
                if (mcPrepSet == null)
                {
                    mcPrepSet = new cPrepSet();
                }
                /// SInce we are performing this multithreaded operation in a loop
                /// we do not need to wait for other threads to be completed
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug-Prep] - No_Enc_Comp_Files: arrCompItems.Count --> " + arrCompItems.Count.ToString(), 3, 0);
                }
                if (arrCompItems.Count > 0)
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug Prep] - No_Enc_Comp_Files: lockthis --> " + lockthis.ToString(), 3, 2);
                    }
                    lock (lockthis)
                    {
                        for (int i = 0; i < arrCompItems.Count; i++)
                        {
                            // The new cFile created here is replaced at once by the list entry, so
                            // every change below is made to the shared item.
                            cFile oCompFile = new cFile();
                            oCompFile = (cFile)arrCompItems[i];

                            if (oCompFile.CompressionCompleted == true)
                            {
                                // The moved shadow copy is deleted only after compression has
                                // finished, because it is the source being read until then. Delete
                                // errors are logged and the pass carries on.
                                if (oCompFile.VssBackupRequired == true && oCompFile.VssBackupFinished == true)
                                {
                                    /// clear the backup OSR files if compression is done
                                    try
                                    {
                                        clsLog.WriteLog("[DELETING VSS FILE] " + oCompFile.VssOriginalFilename, 0, 0);
                                        if (System.IO.File.Exists(oCompFile.VssOriginalFilename))
                                        {
                                            System.IO.File.Delete(oCompFile.VssOriginalFilename);
                                        }

                                    }
                                    catch (Exception ex)
                                    {
                                        clsLog.WriteLog("[DEBUG] Error in vss file deletion, excp: " + ex.Message, 0, 1);
                                    }
                                }
                            }

                            /// mark file as being under compression so that we do not end up 
                            /// trying to compress the same file in another thread task
                            if (oCompFile.InProgress == false && oCompFile.CompressComplete == false)
                            {
                                /// 1. For prioritizing VSS open files
                                /// 2. Allows VSS open file backup from source file, untill all the 
                                ///    files are copied to the temp location.
                                if (oCompFile.VssBackupRequired == false || (oCompFile.VssBackupRequired == true && oCompFile.VssBackupFinished == true))
                                {
                                    // InProgress is set before the copy starts, so no other pass
                                    // can pick the same item.
                                    oCompFile.InProgress = true;
                                    oCompFile.CompressionCompleted = false;

                                    /// Added this line instead of changing the parameter type, which might break the compatibility with other products
                                    /// because it is parameterized abstract function
                                    sSubFolderforCompress = oCompFile.SubFolder.ToString();
                                    /// sub folder varialble updated here not in this method intentionally.
                                    /// as it is common for all the backup methods we need to pass only
                                    /// cfile object.
                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                    {
                                        clsLog.WriteLog("[Debug-Prep] - Invoke CompressFiles_New()", 0, 2);
                                    }
                                    Copy_No_Enc_Comp_Files(oCompFile);
                                    currThreadCount += 1;

                                    /// for faster processing, plus eliminated the wasted intermediate loops
                                    /// which is getting triggered due to unwanted cyclic processing
                                    mcPrepSet.IncrementFilesLoaded();
                                }
                            }

                            /// lets break off from the loop if we reach last array item
                            if (i == arrCompItems.Count - 1)
                                break;
                        }
                    }
                }
                /// for faster processing, plus eliminated the wasted intermediate loops
                /// which is getting triggered due to unwanted cyclic processing
                if (!bProcessing && mcPrepSet.VssRequiredFileCount > 0 && mcPrepSet.VssFileCopyDoneCount + mcPrepSet.VssFileCopyErrorCount < mcPrepSet.VssRequiredFileCount && mcPrepSet.FilesNotPrepared + mcPrepSet.FilesPrepared + mcPrepSet.VssRequiredFileCount >= mlngFilesSelected)
                {
                    /// for managing VSS file backup in seperate process
                    if (is64Bit == true)
                    {
                        BCVssOpenFilesProcess64();
                    }
                    else
                    {
                        BCVssOpenFilesProcess();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                clsLog.WriteLog("Excp(No_Enc_Comp_Files()) => " + ex.Message.ToString(), 0, 1);
                return false;
            }
        }


        /// <summary>
        /// Copies a file unchanged into the C2D folder or into TempPath\Cache, moving a finished
        /// shadow copy into place first. It then updates the prepared count and ends preparation
        /// once every selected file has a result.
        /// </summary>
        private void Copy_No_Enc_Comp_Files_old(cFile CompItem)
        {
            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: Begin", 0, 2);
            }
            try
            {
                if (mcPrepSet == null)
                {
                    mcPrepSet = new cPrepSet();
                }
                try
                {
                    /// branch for handling the C2D/Seceder
                    /// This function is used for copying file from existing temp folder to new temp folder(Seceder)
                    if (TempPathLocation_C2D != "")
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: CompItem.OriginalName = " + CompItem.OriginalName.ToString(), 0, 2);
                            clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: TempPathLocation_C2D = " + TempPathLocation_C2D.ToString(), 0, 2);
                            clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: CompItem.SubFolder = " + CompItem.SubFolder.ToString(), 0, 2);
                            clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: CompItem.EncryptedName = " + CompItem.EncryptedName.ToString(), 0, 2);
                        }
                        if (CompItem.VssBackupRequired == false)
                        {
                            System.IO.File.Copy(CompItem.OriginalName, AppendBS(AppendBS(TempPathLocation_C2D) + CompItem.SubFolder.Replace("/", "")) + CompItem.EncryptedName, true);
                        }
                        else
                        {
                            /// for debugging
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] NEC- CompItem.VssBackupFile = " + CompItem.VssBackupFile.ToString(), 0, 2);
                                clsLog.WriteLog("[Debug-Prep] NEC- CompItem.VssOriginalFilename = " + CompItem.VssOriginalFilename.ToString(), 0, 2);
                            }

                            System.IO.File.Move(CompItem.VssBackupFile, CompItem.VssOriginalFilename);
                            System.IO.File.Copy(CompItem.VssOriginalFilename, AppendBS(AppendBS(TempPathLocation_C2D) + CompItem.SubFolder.Replace("/", "")) + CompItem.EncryptedName, true);
                        }
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: CompItem.OriginalName = " + CompItem.OriginalName.ToString(), 0, 2);
                            clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: TempPath = " + TempPath.ToString(), 0, 2);
                            clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: CompItem.EncryptedName = " + CompItem.EncryptedName.ToString(), 0, 2);
                        }
                        if (CompItem.VssBackupRequired == false)
                        {
                            System.IO.File.Copy(CompItem.OriginalName, AppendBS(TempPath) + "Cache\\" + CompItem.EncryptedName, true);
                        }
                        else
                        {
                            /// for debugging
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] NEC- CompItem.VssBackupFile = " + CompItem.VssBackupFile.ToString(), 0, 2);
                                clsLog.WriteLog("[Debug-Prep] NEC- CompItem.VssOriginalFilename = " + CompItem.VssOriginalFilename.ToString(), 0, 2);
                            }

                            System.IO.File.Move(CompItem.VssBackupFile, CompItem.VssOriginalFilename);
                            System.IO.File.Copy(CompItem.VssOriginalFilename, AppendBS(TempPath) + "Cache\\" + CompItem.EncryptedName, true);
                        }
                    }

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: File Prepared = " + CompItem.OriginalName.ToString(), 0, 2);
                    }

                }
                catch (Exception excp)
                {
                    /// On Failure, pass the error on to the outer handler, which retries
                    /// the file or counts it as not prepared.
                    throw;
                }
                /// for faster processing, plus eliminated the wasted intermediate loops
                /// which is getting triggered due to unwanted cyclic processing
                mcPrepSet.IncrementFilesPrepared();
                mlngFilesPrepared = mlngFilesPrepared + 1;
                clsLog.WriteLog("File Prepared-[CNoENoC] [FileName] = [" + mlngFilesPrepared.ToString() + "] " + CompItem.OriginalName.ToString(), 3, 3);


                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug-Prep] - Backup Finished: [FilesPrepared] " + mcPrepSet.FilesPrepared.ToString() + " [BatchFilesProcessed] " + mcPrepSet.BatchFilesProcessed.ToString(), 0, 2);
                }
                // Preparation is finished once prepared plus failed files reach the selected
                // count. The status is set to "Completed" and then straight away to "Ready", so
                // only "Ready" remains.
                if (mcPrepSet.FilesNotPrepared + mcPrepSet.FilesPrepared >= mlngFilesSelected)
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug-Prep] - bTransTmr-10 = true", 0, 2);
                    }
                    bPrepTmr = true;
                    bTransTmr = true;
                    bIsStartScan = false;
                    bIsMdbFileProcess = false;
                    PreprationStatus = "Completed";
                    PreprationStatus = "Ready";
                    clsLog.WriteLog("All files prepared.(EncFinished)", 3, 2);

                }
                PrepSubFolder = CompItem.SubFolder;
            }
            catch (Exception exNec)
            {
                /// Handling interim "temp size check" issues
                /// Since the file exist in the compression list, deduct the count in order to
                /// normalize
                if (exNec.Message.Contains("Cannot create a file when that file already exists"))
                {
                    /// There is a bug in the DLL. It should not yell with this error. Anyway this bug needs to be fixed here in NP.
                    clsLog.WriteLog("Retrying compression of Open File: " + CompItem.OriginalName, 3, 2);
                    CompItem.InProgress = false;

                    mcPrepSet.DecrementFilesLoaded();
                    if (currThreadCount > 0)
                        currThreadCount--;
                }
                else
                {
                    clsLog.WriteLog("Exception during copying. " + exNec.Message + " File:" + CompItem.OriginalName, 0, 2);
                    /// file not prepared
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug-Prep] - mcPrepSet.IncrementFilesNotPrepared - 7", 0, 2);
                    }
                    mcPrepSet.IncrementFilesNotPrepared();
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug-Prep] - mlngFilesNotPrepared+1 - VIII", 0, 2);
                    }
                    mlngFilesNotPrepared += 1;
                    clsLog.WriteLog("File not prepared-[NOENOC] [Filename] = [" + mlngFilesNotPrepared.ToString() + "] " + CompItem.OriginalName.ToString(), 0, 4);
                    lngSkippedBytes += Convert.ToInt64(CompItem.OriginalSize.ToString());


                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug-Prep] Copy_No_Enc_Comp: Invoke RemoveCatalogEntry --> [SetID] " + lngSetID.ToString() + " [SubFolder] "
                            + sSubFolderforCompress.ToString() + " [FileName] " + CompItem.OriginalName.ToString(), 0, 2);
                    }
                    clsLog.WriteLog("[Debug-Prep] Invoke RemoveCatalogEntry[8] for SetID " + lngSetID.ToString() + " [SubFolder] "
                        + sSubFolderforCompress.ToString() + " [FileName] " + CompItem.OriginalName.ToString(), 3, 2);
                    RemoveCatalogEntry_StoreName(lngSetID, sSubFolderforCompress, CompItem.CompressedName);
                    /// skip vss open file incrementing not prepared files
                    if (CompItem.VssBackupRequired == false && CompItem.VssBackupFinished == false)
                    {
                        clsLog.WriteLog("[DEBUG] Not an open file, so increment files not prepared.", 3, 2);
                        try
                        {
                            if (compressexception != null)
                                /// raised only when the file can`t be compressed
                                compressexception(CompItem.OriginalName, CompItem.CompressedName, CompItem.ModDate.ToString(), exNec.Message);
                        }
                        catch (Exception exc)
                        {
                            //No Action intentionally
                        }
                    }

                    CompItem.CompressComplete = true;
                }
            }
        }
        #endregion
    }
}
