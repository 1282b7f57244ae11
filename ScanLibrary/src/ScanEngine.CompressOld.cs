/*
 * Runs the preparation pass of a backup: it checks that destination drives are reachable, walks
 * the queued items in arrCompItems and hands each ready one to Copy_No_Enc_Comp_Files or
 * CompressFiles_New. If open-file snapshot copies are still outstanding, it then starts the 64-bit
 * or 32-bit VSS process, waits until that process stops running, and prepares the items in
 * arrVssCompItems the same way. State is shared through ScanEngine fields: sBackupProgressStatus
 * carries "Cancel" and "Pause", flags on each cFile keep an item from being prepared twice, and
 * mcPrepSet holds the counters that decide whether the VSS phase starts. The first item pass runs
 * under lock (lockthis).
 */
using System;
using DBModule;
using RBDBModule;
using Directory = System.IO.Directory;
using File = System.IO.File;
using Path = System.IO.Path;

namespace ScanLibrary
{
    public partial class ScanEngine
    {
        #region New or Changed compression code
        /// <summary>
        /// Returns true when it finishes normally, including when there are no items, when the run
        /// is cancelled and when the VSS phase is skipped. It returns false only when an exception
        /// reaches the outer catch, which logs the message. Exceptions thrown inside the per-item
        /// and VSS-file-deletion try blocks are logged and do not reach that catch.
        /// </summary>
        private bool BCCompress_New_Old() {

            // Diagnostic output is switched on when strNpLog is exactly "Prep", "PrepP" or "True".
            // The == comparison is ordinal and case-sensitive, so "prep" or "true" leave it off.
            // The same test guards every "[Debug-Prep]" block in this method, and those lines are
            // written at the Error level with the Prep log type.
            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug-Prep] - BCCompress_New: Begin", LOG_LEVELS.Error, LOG_TYPE.Prep);
            }
            // Clears the VSS flag and the VSS item list from any earlier call. This happens before
            // the try block, so the VSS loops further down can only work on a list assigned after
            // this point.
            isVSSProcess = false;
            if (arrVssCompItems != null) 
            { 
                arrVssCompItems = null;
            } 

            try
            {

                // mcPrepSet is created here if it is missing, because the VSS phase reads its
                // counters and calls IncrementFilesLoaded without checking it for null again.
                if (mcPrepSet == null) mcPrepSet = new cPrepSet();

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    // arrCompItems is read without a null check. A null list throws here, and the
                    // outer catch then returns false.
                    clsLog.WriteLog("[Debug-Prep] - BCCompress_New: arrCompItems.Count --> " + arrCompItems.Count, LOG_LEVELS.Error, LOG_TYPE.Prep);
                }
                

                // With an empty list the drive checks and the item pass are skipped, but the VSS
                // phase below can still run.
                if (arrCompItems.Count > 0)
                {
                    
                  
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                         clsLog.WriteLog("[Debug Prep] - BCCompress_New: lockthis --> " + lockthis.ToString(), LOG_LEVELS.Error, LOG_TYPE.Prep);
                        clsLog.WriteLog("[Debug Prep] - BCCompress_New: arrCompItems.Count --> " + arrCompItems.Count.ToString(), LOG_LEVELS.Error, LOG_TYPE.Prep);
                    }
                      
                    // getDestinationPath runs before the drive checks below, which read DestCount,
                    // LocalPath, CloudPath, TempPathLocation_C2D and the bIs...Trans flags.
                    getDestinationPath();

                    // When several destinations are configured and the transfer is not a server
                    // transfer, every enabled destination is checked once before the loop. With
                    // one destination or fewer, the check moves inside the loop instead, where it
                    // runs for each item. Outside this branch the driveCheckFailed field keeps
                    // whatever value it already had.
                    if (DestCount > 1 && !bIsServerTrans)
                    {
                        // The result is reset at the start of each multi-destination check. A
                        // failure recorded by an earlier call therefore does not carry over when
                        // all drives are present now.
                        driveCheckFailed = false;
                        if (bIsLocalTrans)
                        {
                            // Path.GetPathRoot reduces the destination to its drive root, and
                            // Directory.Exists on that root tests whether the drive can be
                            // reached. For a path such as D:\Backup the root is D:\. A relative
                            // path has an empty root, Directory.Exists("") returns false, and the
                            // destination is then reported missing.
                            string strRootPath = Path.GetPathRoot(AppendBS(LocalPath));
                            if (!Directory.Exists(strRootPath))
                            {
                                driveCheckFailed = true;
                                clsLog.WriteLog("WARN: Destination drive [" + strRootPath + "] for LocalMirror Path not found or inaccessible ",
                                                LOG_LEVELS.Error, LOG_TYPE.Backup);
                            }
                            else
                            {
                                driveCheckFailed = false;
                            }
                        }
                        // Cloud and copy-to-disk checks only ever set driveCheckFailed to true,
                        // never back to false. Example: local drive present, cloud drive missing,
                        // copy-to-disk drive present gives true, so the whole run is cancelled.
                        if (bIsCloudTrans)
                        {
                            string strRootPath = Path.GetPathRoot(AppendBS(CloudPath));
                            if (!Directory.Exists(strRootPath))
                            {                               
                                clsLog.WriteLog("WARN: Destination drive [" + strRootPath + "] for CloudService Path not found or inaccessible ",
                                                LOG_LEVELS.Error, LOG_TYPE.Backup);
                                // Both branches set the same value, so a cloud failure is recorded
                                // whether or not the local check had already failed.
                                if (!driveCheckFailed)
                                {
                                    driveCheckFailed = true;
                                }
                                else
                                {
                                    driveCheckFailed = true;
                                }
                            }
                            else
                            {
                                // A failure recorded for an earlier destination is kept.
                            }
                        }
                        // Same test as the cloud check, applied to the copy-to-disk temporary
                        // location.
                        if (bIsC2DTrans)
                        {
                            string strRootPath = Path.GetPathRoot(AppendBS(TempPathLocation_C2D));
                            if (!Directory.Exists(strRootPath))
                            {
                               
                                clsLog.WriteLog("WARN: Destination drive [" + strRootPath + "] for Copy-to-Disk Path not found or inaccessible ",
                                                LOG_LEVELS.Error, LOG_TYPE.Backup);
                                if (!driveCheckFailed)
                                {
                                    driveCheckFailed = true;
                                }
                                else
                                {
                                    driveCheckFailed = true;
                                }
                            }
                            else
                            {
                                // A failure recorded for an earlier destination is kept.
                            }
                        }
                    }
                    // A failed multi-destination check marks the drive as missing and sets the
                    // status to "Cancel". The first iteration of the loop below then takes the
                    // cancel branch and prepares no items.
                    if (driveCheckFailed)
                    {
                        bIsDriveMissing = true;
                        sBackupProgressStatus = "Cancel";
                    }
                   
                    
                    // The whole item pass, including any wait while paused, runs while holding
                    // lockthis. Other code that locks the same object is held back until this pass
                    // ends.
                    lock (lockthis)
                    {

                        // Count is read again on every iteration, so items added to arrCompItems
                        // while the pass runs are also visited.
                        for (int ItemCount = 0; ItemCount < arrCompItems.Count; ItemCount++)
                        {
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] - BCCompress_New: sBackupProgressStatus --> " + sBackupProgressStatus.ToString(), LOG_LEVELS.Error, LOG_TYPE.Prep);
                            }                          

                          
                            // With a single destination, the drive is checked again for every item
                            // so that a drive removed during the pass stops the run. The else-if
                            // chain checks only the first enabled transfer type, in the order
                            // local, cloud, copy-to-disk.
                            if (DestCount <= 1 && !bIsServerTrans)
                            {
                                if (bIsLocalTrans)
                                {
                                    string strRootPath = Path.GetPathRoot(AppendBS(LocalPath));
                                    if (!Directory.Exists(strRootPath))
                                    {
                                        // Setting "Cancel" here sends this same iteration into the
                                        // cancel branch further down, so the current item is not
                                        // prepared.
                                        bIsDriveMissing = true;
                                        sBackupProgressStatus = "Cancel";
                                       
                                        clsLog.WriteLog("WARN: Destination drive [" + strRootPath + "] for " +
                                                        LocalPath.ToString() + " not found or inaccessible ", LOG_LEVELS.Error, LOG_TYPE.Backup);
                                    }
                                }
                                else if (bIsCloudTrans)
                                {
                                    string strRootPath = Path.GetPathRoot(AppendBS(CloudPath));
                                    if (!Directory.Exists(strRootPath))
                                    {
                                        bIsDriveMissing = true;
                                        sBackupProgressStatus = "Cancel";
                                        
                                        clsLog.WriteLog("WARN: Destination drive [" + strRootPath + "] for " +
                                                        CloudPath.ToString() + " not found or inaccessible ", LOG_LEVELS.Error, LOG_TYPE.Backup);
                                    }
                                }
                                else if (bIsC2DTrans)
                                {
                                    string strRootPath = Path.GetPathRoot(AppendBS(TempPathLocation_C2D));
                                    if (!Directory.Exists(strRootPath))
                                    {
                                        bIsDriveMissing = true;
                                        sBackupProgressStatus = "Cancel";
                                        clsLog.WriteLog("WARN: Destination drive [" + strRootPath + "] for " +
                                                        TempPathLocation_C2D.ToString() + " not found or inaccessible ",
                                                        LOG_LEVELS.Error, LOG_TYPE.Backup);
                                    }
                                }
                            }
                            clsLog.WriteLog("BCCompress_New() --> sBackupProgressStatus : " + sBackupProgressStatus,
                                            LOG_LEVELS.Debug, LOG_TYPE.General);
                            clsLog.WriteLog("BCCompress_New() --> bIsPausePrepration : " +
                                            bIsPausePrepration.ToString(), LOG_LEVELS.Debug, LOG_TYPE.General);
                            // Any status other than "Cancel" lets the item through to the pause
                            // test.
                            if (sBackupProgressStatus != "Cancel")
                            {
                                // An item is processed unless the status is "Pause" and
                                // bIsPausePrepration is also true. A "Pause" status with
                                // bIsPausePrepration false still prepares items.
                                if (sBackupProgressStatus != "Pause" || !bIsPausePrepration)
                                {
                                    cFile currItem = new cFile();
                                    // Each element of arrCompItems must be a cFile; any other type
                                    // makes the cast throw, which ends in the outer catch. The new
                                    // cFile created on the line above is replaced straight away by
                                    // the list element.
                                    currItem = (cFile)arrCompItems[ItemCount];

                                    // Before the readiness test, the temporary snapshot copy is
                                    // deleted for an item that has finished both compression and
                                    // its VSS backup. A failed delete is only logged, and the pass
                                    // continues with this item.
                                    if (currItem.CompressionCompleted && currItem.VssBackupRequired &&
                                        currItem.VssBackupFinished)
                                    {
                                        string strOrigName = currItem.OriginalName;
                                        try
                                        {
                                            clsLog.WriteLog("[DELETING VSS FILE] " + currItem.VssOriginalFilename,
                                                            LOG_LEVELS.Error, LOG_TYPE.General);
                                            if (File.Exists(currItem.VssOriginalFilename))
                                                File.Delete(currItem.VssOriginalFilename);
                                        }
                                        catch (Exception excp)
                                        {
                                            clsLog.WriteLog("[DEBUG] Error in vss file deletion, excp: " +
                                                            excp.Message, LOG_LEVELS.Error, LOG_TYPE.Backup);
                                        }
                                    }
                                    // An item is picked only when it is not already in progress,
                                    // has not completed, and either needs no VSS copy or has its
                                    // VSS copy finished. Items still waiting for VSS are skipped
                                    // here and picked up by the VSS loops below.
                                    if (!currItem.InProgress && !currItem.CompressComplete)
                                    {
                                        if (!currItem.VssBackupRequired || currItem.VssBackupFinished)
                                        {
                                            // The item is marked in progress and its completion
                                            // flag is cleared before dispatch. A later pass or the
                                            // VSS loops therefore see it as taken and do not
                                            // prepare it again.
                                            currItem.InProgress = true;
                                            currItem.CompressionCompleted = false;
                                            // sSubFolderforCompress is a field rather than a
                                            // local. After the pass it holds the subfolder of the
                                            // last item that was dispatched.
                                            sSubFolderforCompress = currItem.SubFolder.ToString();
                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            {
                                                clsLog.WriteLog("[Debug-Prep] - currItem.EncryptMethod = " + currItem.EncryptMethod , LOG_LEVELS.Error, LOG_TYPE.Prep);
                                            }
                                            clsLog.WriteLog("PREPARE    : " + currItem.OriginalName.ToString(), LOG_LEVELS.Info, LOG_TYPE.Backup);
                                                
                                            // Items with EncryptMethod equal to 1 go to
                                            // Copy_No_Enc_Comp_Files; any other value goes to
                                            // CompressFiles_New.
                                            if(currItem.EncryptMethod == 1)
                                            {
                                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                                {
                                                    clsLog.WriteLog("[Debug-Prep] - Invoke Copy_No_Enc_Comp_Files()",
                                                                    LOG_LEVELS.Error, LOG_TYPE.Prep);
                                                }
                                                
                                                Copy_No_Enc_Comp_Files(currItem);
                                            }
                                            else
                                            {
                                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                                {
                                                    clsLog.WriteLog("[Debug-Prep] - Invoke CompressFiles_New",
                                                                    LOG_LEVELS.Error, LOG_TYPE.Prep);
                                                    clsLog.WriteLog("[Debug-Prep] - CompressFiles_New -- Item Count = " + ItemCount.ToString(), LOG_LEVELS.Error, LOG_TYPE.Prep);
                                                }
                                                // Only the CompressFiles_New call is wrapped here,
                                                // so a failure for one item is logged and the pass
                                                // moves on. An exception from Copy_No_Enc_Comp_Files
                                                // is not caught here and ends the method through the
                                                // outer catch, which returns false.
                                                try
                                                {
                                                    CompressFiles_New(currItem);
                                                }
                                                catch (Exception ex)
                                                {
                                                    clsLog.WriteLog("[Debug-Prep] - BCCompress_New - Error CompressFiles_New : " + ex.Message.ToString(), LOG_LEVELS.Error, LOG_TYPE.Backup);
                                                }
                                            }

                                            // currThreadCount and the mcPrepSet files-loaded
                                            // counter go up once for each item that was
                                            // dispatched, not for items that were skipped.
                                            currThreadCount++;
                                            if (mcPrepSet != null) mcPrepSet.IncrementFilesLoaded();
                                        }
                                    }
                                    // Stops at the last index counted at this moment. This ends
                                    // the pass just as the loop condition would.
                                    if (ItemCount == arrCompItems.Count - 1)
                                    {
                                        break;
                                    }
                                }
                                else
                                {
                                    // While paused, the index is stepped back so the loop
                                    // increment lands on the same item again. The loop keeps
                                    // re-checking that item, while still holding the lock, until
                                    // the status or bIsPausePrepration changes.
                                    ItemCount--;
                                }
                            }
                            else
                            {
                                try
                                {
                                    clsLog.WriteLog("BCCompress_NEW - sBackupProgressStatus : " + sBackupProgressStatus.ToString(), LOG_LEVELS.Debug, LOG_TYPE.Prep);
                                    // On cancel, bTransTmr is set and the pass stops at once;
                                    // items that were not reached stay unprepared.
                                    bTransTmr = true;
                                    ItemCount = 0;
                                    break;
                                }
                                catch (Exception)
                                {
                                    bTransTmr = true;
                                }
                            }
                        }

                    }
                }

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug-Prep] - VSS Process Begin - bProcessing= " + bProcessing.ToString(),
                                    LOG_LEVELS.Error, LOG_TYPE.Prep);

                }
                

                // The VSS phase runs only if the run was not cancelled and bProcessing is false.
                // This holds even when arrCompItems was empty.
                if (sBackupProgressStatus != "Cancel" && !bProcessing)
                {

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug-Prep] - VSS Process VssRequiredFileCount= " + mcPrepSet.VssRequiredFileCount,
                                        LOG_LEVELS.Error, LOG_TYPE.Prep);
                        clsLog.WriteLog("[Debug-Prep] - VSS Process VssFileCopyDoneCount= " + mcPrepSet.VssFileCopyDoneCount,
                                        LOG_LEVELS.Error, LOG_TYPE.Prep);
                        clsLog.WriteLog("[Debug-Prep] - VSS Process VssFileCopyErrorCount= " + mcPrepSet.VssFileCopyErrorCount,
                                        LOG_LEVELS.Error, LOG_TYPE.Prep);
                    }

                    // Continues only if VSS copies are required and not all of them have ended
                    // yet, either done or failed. Example: required 5, done 3, errors 1 gives 4 <
                    // 5, so it proceeds; with 4 done and 1 error it stops.
                    if (mcPrepSet.VssRequiredFileCount > 0 && (mcPrepSet.VssFileCopyDoneCount + mcPrepSet.VssFileCopyErrorCount) < mcPrepSet.VssRequiredFileCount)
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug-Prep] - VSS Process VssTempPath= " + VssTempPath.ToString(), LOG_LEVELS.Error, LOG_TYPE.Prep);
                            clsLog.WriteLog("[Debug-Prep] - VSS Process CreateFolder-Invoke", LOG_LEVELS.Error, LOG_TYPE.Prep);
                        }
                        
                        // The VSS temporary folder is created before either VSS process is
                        // started.
                        CreateFolder(VssTempPath);

                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog(
                                "[Debug-Prep] - VSS Process FilesNotPrepared= " + mcPrepSet.FilesNotPrepared,
                                LOG_LEVELS.Error, LOG_TYPE.Prep);
                            clsLog.WriteLog("[Debug-Prep] - VSS Process FilesPrepared= " + mcPrepSet.FilesPrepared,
                                            LOG_LEVELS.Error, LOG_TYPE.Prep);
                            clsLog.WriteLog(
                                "[Debug-Prep] - VSS Process VssRequiredFileCount= " + mcPrepSet.VssRequiredFileCount,
                                LOG_LEVELS.Error, LOG_TYPE.Prep);
                            clsLog.WriteLog("[Debug-Prep] - VSS Process mlngFilesSelected= " + mlngFilesSelected,
                                            LOG_LEVELS.Error, LOG_TYPE.Prep);
                        }

                        // The snapshot step starts only after every selected file has been counted
                        // as prepared, not prepared or needing VSS. Example: 100 selected, 90
                        // prepared, 4 not prepared and 6 needing VSS gives 100 >= 100, so it
                        // starts; with 89 prepared the sum is 99 and this call does nothing more.
                        if (mcPrepSet.FilesNotPrepared + mcPrepSet.FilesPrepared + mcPrepSet.VssRequiredFileCount >= mlngFilesSelected)
                        {
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] - VSS Process is64Bit= " + is64Bit.ToString(),
                                                LOG_LEVELS.Error, LOG_TYPE.Prep);
                            }
                            // VssOpenFileBackupStarted is cleared before either VSS process is
                            // invoked.
                            mcPrepSet.VssOpenFileBackupStarted = false;
                            // is64Bit chooses between the in-process vssLib64 path and the 32-bit
                            // path, which exchanges status through rbvssfiles.ini in sAppFolder.
                            if (is64Bit)
                            {
                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                {
                                    clsLog.WriteLog("[Debug-Prep] - VSS Process Invoke - BCVssOpenFilesProcess64 ", LOG_LEVELS.Error, LOG_TYPE.Prep);
                                }
                                BCVssOpenFilesProcess64();

                            }
                            else
                            {
                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                {
                                    clsLog.WriteLog("[Debug-Prep] - VSS Process Invoke - BCVssOpenFilesProcess-1", LOG_LEVELS.Error, LOG_TYPE.Prep);
                                }
                                // strOutPath is declared here but not used in this branch.
                                string strOutPath = String.Empty;
                                string iniFilePath = AppendBS(sAppFolder) + "rbvssfiles.ini";
                                clsLog.WriteLog("[Debug-Prep] - Delete Files[rbvssfiles]-Begin", LOG_LEVELS.Debug, LOG_TYPE.Prep);
                                // Any rbvssfiles.ini left from an earlier run is deleted before
                                // BCVssOpenFilesProcess32 starts. This keeps GetVssStatus below
                                // from reading a stale status.
                                DeleteFileS(iniFilePath);
                                clsLog.WriteLog("[Debug-Prep] - Delete Files[rbvssfiles]-End", LOG_LEVELS.Debug, LOG_TYPE.Prep);
                                BCVssOpenFilesProcess32();
                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                {
                                    clsLog.WriteLog("[Debug-Prep] - VSS Process Invoke - End of BCVssOpenFilesProcess",
                                                    LOG_LEVELS.Error, LOG_TYPE.Prep);
                                }
                            }



                            // VssRequiredFileCount is read again after the VSS process has been
                            // started, so the value seen here may differ from the one tested
                            // above.
                            if (mcPrepSet.VssRequiredFileCount > 0)
                            {
                                if (is64Bit)
                                {
                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                    {
                                        clsLog.WriteLog("[Debug-Prep] - VSS Process-64 BackupSuccess = " + vssLib64.BackupSuccess,
                                                        LOG_LEVELS.Error, LOG_TYPE.Prep);
                                        clsLog.WriteLog("[Debug-Prep] - VSS Process-64 isBackupRunning = " + vssLib64.isBackupRunning,
                                                        LOG_LEVELS.Error, LOG_TYPE.Prep);
                                        clsLog.WriteLog("[Debug-Prep] - VSS Process Invoke - BCVssOpenFilesProcess64 Again", LOG_LEVELS.Error, LOG_TYPE.Prep);
                                    }
                                    bool backupRunning;
                                    // Blocks this thread until vssLib64.isBackupRunning reads
                                    // false. The loop has no delay between reads and no time
                                    // limit.
                                    do
                                    {
                                        backupRunning = vssLib64.isBackupRunning;

                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("[Debug-Prep] - VSS Process-64 BackupSuccess-XXXX = " + vssLib64.BackupSuccess,
                                                            LOG_LEVELS.Error, LOG_TYPE.Prep);
                                            clsLog.WriteLog("[Debug-Prep] - VSS Process-64 isBackupRunning-XXXX = " + vssLib64.isBackupRunning,
                                                            LOG_LEVELS.Error, LOG_TYPE.Prep);
                                        }
                                        

                                    } while (backupRunning);

                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                    {
                                        clsLog.WriteLog("[Debug-Prep] - VSS Process-64 BackupSuccess-YYYY = " + vssLib64.BackupSuccess,
                                                        LOG_LEVELS.Error, LOG_TYPE.Prep);
                                        clsLog.WriteLog("[Debug-Prep] - VSS Process-64 isBackupRunning-YYY = " + vssLib64.isBackupRunning,
                                                        LOG_LEVELS.Error, LOG_TYPE.Prep);
                                    }

                                    // BCVssOpenFilesProcess64 is called a second time after the
                                    // running state has cleared, and only then are the VSS items
                                    // walked.
                                    BCVssOpenFilesProcess64();

                                    // arrVssCompItems was set to null at the start of this method.
                                    // If nothing has assigned it since, reading Count throws, and
                                    // the outer catch returns false.
                                    for (int ItemCount = 0; ItemCount < arrVssCompItems.Count; ItemCount++)
                                    {
                                        // isVSSProcess is set to true on each iteration of this
                                        // 64-bit loop.
                                        isVSSProcess = true;
                                        clsLog.WriteLog("[Debug-Prep] VSS - arrVssCompItems.Count = " + arrVssCompItems.Count,
                                                        LOG_LEVELS.Debug, LOG_TYPE.Prep);
                                        clsLog.WriteLog("[Debug-Prep] VSS - Current Item    = " + ItemCount, LOG_LEVELS.Debug, LOG_TYPE.Prep);

                                        cFile currItem = new cFile();
                                        currItem = (cFile)arrVssCompItems[ItemCount];
                                        // Uses the same readiness test, marking and dispatch as
                                        // the main pass. Here CompressFiles_New is not wrapped in
                                        // its own try, so an exception from it ends the method
                                        // with false.
                                        if (!currItem.InProgress && !currItem.CompressComplete)
                                        {
                                            if (!currItem.VssBackupRequired || currItem.VssBackupFinished)
                                            {

                                                currItem.InProgress = true;
                                                currItem.CompressionCompleted = false;
                                                sSubFolderforCompress = currItem.SubFolder.ToString();

                                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                                {
                                                         clsLog.WriteLog("[Debug-Prep] VSS - currItem.EncryptMethod = " + currItem.EncryptMethod , LOG_LEVELS.Error, LOG_TYPE.Prep);
                                                }
                                                if (currItem.EncryptMethod == 1)
                                                {
                                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                                    {
                                                        clsLog.WriteLog("[Debug-Prep] VSS- Invoke Copy_No_Enc_Comp_Files()",
                                                                        LOG_LEVELS.Error, LOG_TYPE.Prep);
                                                    }
                                                        
                                                    Copy_No_Enc_Comp_Files(currItem);
                                                }
                                                else
                                                {
                                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                                        {
                                                         clsLog.WriteLog("[Debug-Prep] VSS - Invoke CompressFiles_New()",
                                                                         LOG_LEVELS.Error, LOG_TYPE.Prep);
                                                        }
                                                    CompressFiles_New(currItem);
                                                }
                                                currThreadCount++;
                                                // mcPrepSet is known to be non-null here because it
                                                // was created at the top of the method, so no null
                                                // check is made.
                                                mcPrepSet.IncrementFilesLoaded();
                                            }
                                        }
                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog(
                                                "[Debug-Prep] VSS - currItem.CompressionCompleted = " +
                                                currItem.CompressionCompleted, LOG_LEVELS.Error, LOG_TYPE.Prep);
                                            clsLog.WriteLog(
                                                "[Debug-Prep] VSS - currItem.VssBackupRequired = " +
                                                currItem.VssBackupRequired, LOG_LEVELS.Error, LOG_TYPE.Prep);
                                            clsLog.WriteLog(
                                                "[Debug-Prep] VSS - currItem.VssBackupFinished = " +
                                                currItem.VssBackupFinished, LOG_LEVELS.Error, LOG_TYPE.Prep);
                                        }
                                        // In these VSS loops the snapshot copy is deleted after
                                        // dispatch, so an item whose preparation completed during
                                        // this iteration has its copy removed at once.
                                        if (currItem.CompressionCompleted && currItem.VssBackupRequired &&
                                            currItem.VssBackupFinished)
                                        {
                                            try
                                            {
                                                clsLog.WriteLog("[DELETING VSS FILE] " + currItem.VssOriginalFilename,
                                                                LOG_LEVELS.Debug, LOG_TYPE.Prep);
                                                if (File.Exists(currItem.VssOriginalFilename))
                                                    File.Delete(currItem.VssOriginalFilename);
                                            }
                                            catch (Exception excp)
                                            {
                                                clsLog.WriteLog("[DEBUG] Error in vss file deletion, excp: " +
                                                                excp.Message, LOG_LEVELS.Error, LOG_TYPE.Backup);
                                            }
                                        }
                                        // Ends the VSS pass at the last index counted at this
                                        // moment, the same way the main pass does.
                                        if (ItemCount == arrVssCompItems.Count - 1)
                                        {
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                    {
                                        clsLog.WriteLog("[Debug-Prep] - [BCCompress_New]- mcPrepSet.VssRequiredFileCount >0 And 32 bit VSS Begin ", LOG_LEVELS.Error, LOG_TYPE.Prep);
                                    }

                                    string strOutPath = String.Empty;
                                    strOutPath = AppendBS(sAppFolder) + "rbvssfiles.ini";
                                    // GetVssStatus reads the status file at strOutPath. The
                                    // logging that follows reads isVssBackupSuccess and
                                    // isVssBackupRunning after the call.
                                    GetVssStatus(strOutPath);
                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                    {
                                        clsLog.WriteLog("[Debug-Prep] - VSS Process-32 BackupSuccess = " + isVssBackupSuccess.ToString(),
                                                        LOG_LEVELS.Error, LOG_TYPE.Prep);
                                        clsLog.WriteLog("[Debug-Prep] - VSS Process-32 isBackupRunning = " + isVssBackupRunning.ToString(),
                                                        LOG_LEVELS.Error, LOG_TYPE.Prep);
                                        clsLog.WriteLog("[Debug-Prep] - VSS Process Invoke - BCVssOpenFilesProcess Again", LOG_LEVELS.Error, LOG_TYPE.Prep);
                                    }
                                    try
                                    {
                                        bool backupRunning;
                                        // Polls the status file until it no longer reports a
                                        // running backup, with no delay between reads and no time
                                        // limit. If the value cannot be converted,
                                        // Convert.ToBoolean throws, the catch logs it and the wait
                                        // ends.
                                        do
                                        {
                                            GetVssStatus(strOutPath);
                                            backupRunning = Convert.ToBoolean(isVssBackupRunning);
                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            {
                                                clsLog.WriteLog("[Debug-Prep] - VSS Process BackupSuccess-XXXX = " + isVssBackupSuccess.ToString(),
                                                                LOG_LEVELS.Error, LOG_TYPE.Prep);
                                                clsLog.WriteLog("[Debug-Prep] - VSS Process isBackupRunning-XXXX = " + isVssBackupRunning.ToString(),
                                                                LOG_LEVELS.Error, LOG_TYPE.Prep);
                                            }
                                            
                                        } while (backupRunning);
                                    }
                                    catch (Exception excp)
                                    {
                                        clsLog.WriteLog("[Debug-Prep] - VSS Process While Do Error = " + excp.ToString(),
                                                        LOG_LEVELS.Error, LOG_TYPE.Backup);
                                    }
                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                    {
                                        clsLog.WriteLog("[Debug-Prep] - VSS Process BackupSuccess-YYYY = " + isVssBackupSuccess.ToString(),
                                                        LOG_LEVELS.Error, LOG_TYPE.Prep);
                                        clsLog.WriteLog("[Debug-Prep] - VSS Process isBackupRunning-YYY = " + isVssBackupRunning.ToString(),
                                                        LOG_LEVELS.Error, LOG_TYPE.Prep);
                                    }
                                            


                                    // BCVssOpenFilesProcess32 is called again once the wait has
                                    // ended, before the VSS items are walked.
                                    BCVssOpenFilesProcess32();
                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                    {
                                        clsLog.WriteLog("[Debug-Prep] - VSS Process arrVssCompItems.Count = " + arrVssCompItems.Count,
                                                        LOG_LEVELS.Error, LOG_TYPE.Prep);
                                    }

                                    // Walks arrVssCompItems with the same readiness test,
                                    // dispatch, counters and snapshot-copy deletion as the 64-bit
                                    // loop. Unlike that loop, it leaves isVSSProcess unchanged.
                                    for (int ItemCount = 0; ItemCount < arrVssCompItems.Count; ItemCount++)
                                    {
                                        cFile currItem = new cFile();
                                        currItem = (cFile)arrVssCompItems[ItemCount];
                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("[Debug-Prep] - VSS Process-32 currItem.InProgress = " + currItem.InProgress,
                                                            LOG_LEVELS.Error, LOG_TYPE.Prep);
                                            clsLog.WriteLog(
                                                "[Debug-Prep] - VSS Process-32 currItem.CompressComplete = " +
                                                currItem.CompressComplete, LOG_LEVELS.Error, LOG_TYPE.Prep);
                                            clsLog.WriteLog(
                                                "[Debug-Prep] - VSS Process-32 currItem.VssBackupRequired = " +
                                                currItem.VssBackupRequired, LOG_LEVELS.Error, LOG_TYPE.Prep);
                                            clsLog.WriteLog("[Debug-Prep] - VSS Process-32 currItem.VssBackupFinished = " +
                                                            currItem.VssBackupFinished, LOG_LEVELS.Error, LOG_TYPE.Prep);
                                        }
                                            
                                        // Items already taken by the main pass are still
                                        // InProgress or CompressComplete and are skipped here.
                                        if (!currItem.InProgress && !currItem.CompressComplete)
                                        {
                                            if (!currItem.VssBackupRequired || currItem.VssBackupFinished)
                                            {
                                                currItem.InProgress = true;
                                                currItem.CompressionCompleted = false;
                                                sSubFolderforCompress = currItem.SubFolder.ToString();
                                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                                {
                                                        clsLog.WriteLog("[Debug-Prep] VSS - currItem.EncryptMethod = " + currItem.EncryptMethod , LOG_LEVELS.Error, LOG_TYPE.Prep);
                                                }
                                                if (currItem.EncryptMethod == 1)
                                                {
                                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                                    {
                                                        clsLog.WriteLog("[Debug-Prep] VSS- Invoke Copy_No_Enc_Comp_Files()", LOG_LEVELS.Error, LOG_TYPE.Prep);
                                                    }
                                                        
                                                    Copy_No_Enc_Comp_Files(currItem);
                                                }
                                                else
                                                {
                                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                                    {
                                                        clsLog.WriteLog("[Debug-Prep] VSS - Invoke CompressFiles_New()",
                                                                        LOG_LEVELS.Error, LOG_TYPE.Prep);
                                                    }
                                                    CompressFiles_New(currItem);
                                                }
                                                currThreadCount++;
                                                mcPrepSet.IncrementFilesLoaded();

                                            }
                                        }
                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog(
                                                "[Debug-Prep] VSS - currItem.CompressionCompleted = " +
                                                currItem.CompressionCompleted, LOG_LEVELS.Error, LOG_TYPE.Prep);
                                            clsLog.WriteLog(
                                                "[Debug-Prep] VSS - currItem.VssBackupRequired = " +
                                                currItem.VssBackupRequired, LOG_LEVELS.Error, LOG_TYPE.Prep);
                                            clsLog.WriteLog(
                                                "[Debug-Prep] VSS - currItem.VssBackupFinished = " +
                                                currItem.VssBackupFinished, LOG_LEVELS.Error, LOG_TYPE.Prep);
                                        }
                                            
                                        // The temporary copy is deleted once the item has
                                        // completed compression and its VSS backup; a failed
                                        // delete is only logged.
                                        if (currItem.CompressionCompleted && currItem.VssBackupRequired &&
                                            currItem.VssBackupFinished)
                                        {
                                            try
                                            {
                                                clsLog.WriteLog("[DELETING VSS FILE] " + currItem.VssOriginalFilename,
                                                                LOG_LEVELS.Debug, LOG_TYPE.Prep);
                                                if (File.Exists(currItem.VssOriginalFilename))
                                                    File.Delete(currItem.VssOriginalFilename);
                                            }
                                            catch (Exception excp)
                                            {
                                                clsLog.WriteLog("[DEBUG] Error in vss file deletion, excp: " +
                                                                excp.Message, LOG_LEVELS.Error, LOG_TYPE.Backup);
                                            }
                                        }
                                        if (ItemCount == arrVssCompItems.Count - 1)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }

                        }
                    }
                }
                // Reached after a normal finish, whether or not any item or VSS work was done.
                return true;
            }
            catch (Exception e)
            {
                clsLog.WriteLog("Excp(BCCompress_New()) => " + e.Message.ToString(), LOG_LEVELS.Error, LOG_TYPE.Backup);
                
                return false;
            }
        }

        #endregion
    }
}
