/*
 * Drives a Volume Shadow Copy copy of open files as a state machine that returns early and expects
 * to be called again. Each call resets arrVssCompItems, reads the open-file list from mcPrepSet
 * and stops if it is empty. If the copy has not started, it prepares the temp folder, fills a name
 * array and starts the copy. On later calls it waits while the copy runs, cancelling it if
 * bCanceled is set. Once the copy ends it refreshes the file list, sends items with error 528 to
 * compressexception and, only on success, queues every item in arrVssCompItems. The mcPrepSet
 * flags, vssLib and bOpenFilesBackupInProgress carry the state between calls, and nStep records
 * the stage for the error log.
 */
using System;
using System.IO;
using System.Collections;
using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.Win32;
using rbCompress;

namespace ScanLibrary
{
    public partial class ScanEngine
    {
        /// <summary>
        /// Returns nothing and never throws; callers learn the outcome from the mcPrepSet flags,
        /// arrVssCompItems and the error counts this method sets.
        /// </summary>
        public void BCVssOpenFilesProcess32_old()
        {
            // The list is replaced before the try, so every early return and every exception
            // leaves it empty; only the successful-copy path fills it.
            arrVssCompItems = new ArrayList();

            // Debug output throughout is written only when strNpLog is exactly "Prep", "PrepP" or
            // "True"; any other value, null included, turns it off.
            if (strNpLog =="Prep" || strNpLog == "PrepP" || strNpLog =="True")
                clsLog.WriteLog("[Debug Prep] - BCVssOpenFilesProcess32: Begin", (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
            
            // Stage marker read only by the catch block; values run 1 to 9, with 31 and 51 marking
            // sub-stages, so the logged number shows how far the call got.
            Int32 nStep = 0;

            try
            {
                // Created only when missing and then kept, because the started and finished flags
                // on this object are what carry progress from one call to the next.
                if (mcPrepSet == null)
                    mcPrepSet = new cPrepSet();

                nStep = 1;

                string strSysPath;
                Int64 lRequiredFileCount;

                // Fetched again on every call; the same collection sizes the name array, fills it
                // and is later passed to UpdateVssOpenFileList.
                var ffOpenFiles = mcPrepSet.VSSOpenFilesList();
                lRequiredFileCount = ffOpenFiles.Count;

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    clsLog.WriteLog("[Debug Prep] - BCVssOpenFilesProcess32: Phase-1 Count=" + lRequiredFileCount, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);

                // With no open files the call ends here and leaves every flag untouched.
                if (lRequiredFileCount <= 0)
                    return;

                string[] arrFiles;

                // Because the count is already at least 1, both branches give an array of exactly
                // that length; for example, a count of 3 gives string[3] and a count of 1 gives
                // string[1].
                if (lRequiredFileCount > 1)
                    arrFiles = new string[lRequiredFileCount];
                else
                    arrFiles = new string[1];

                nStep = 2;


                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    clsLog.WriteLog("[Debug Prep] - BCVssOpenFilesProcess32: Phase-2 mcPrepSet.VssRequiredFileCount=" + mcPrepSet.VssRequiredFileCount, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    clsLog.WriteLog("[Debug Prep] - BCVssOpenFilesProcess32: Phase-2 Count=" + lRequiredFileCount, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);

                // Work goes on only if mcPrepSet's own required count is also positive; if it is
                // zero or less, the call does nothing more, even when open files were listed.
                if (mcPrepSet.VssRequiredFileCount > 0 && lRequiredFileCount > 0)
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        clsLog.WriteLog("[Debug Prep] - BCVssOpenFilesProcess32: Phase-2 mcPrepSet.VssOpenFileBackupStarted=" + mcPrepSet.VssOpenFileBackupStarted, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);

                    // The started flag picks the branch: true means watch a copy that is already
                    // running, false means set up and start one.
                    if (mcPrepSet.VssOpenFileBackupStarted) //open file copy in progress
                    {
                        nStep = 3;

                        // If the copy is marked started but no session object exists, this call
                        // does nothing further.
                        if (vssLib != null)
                        {
                            nStep = 31;

                            // The running state is read once and logged at normal level whatever
                            // strNpLog is, so every call in this branch leaves a trace.
                            bool bRunning = vssLib.isBackupRunning;
                            clsLog.WriteLog("BCVssOpenFilesProcess32: bRunning = " + bRunning.ToString(), (int)clsLog.LogLevel.LOG_NORMAL, (int)clsLog.LogType.IMPORTANT);

                            if (bRunning)
                            {
                                nStep = 4;

                                // A cancel during the copy stops the session, marks the copy
                                // finished and counts every required file as a copy error.
                                if (bCanceled)
                                {
                                    vssLib.CancelBackup();
                                    mcPrepSet.VssOpenFileBackupFinished = true;
                                    mcPrepSet.VssFileCopyErrorCount = mcPrepSet.VssRequiredFileCount;
                                }


                                // Returns while the copy runs, cancelled or not, so result
                                // handling waits for a later call that sees the copy stopped.
                                return;
                            }



                            nStep = 5;

                            // Reached only when the copy is no longer running, so BackupSuccess
                            // holds the final outcome.
                            if (vssLib.BackupSuccess == false)  //the copy is no longer running and did not succeed
                            {
                                nStep = 51;

                                // Finished is set before the list update, the same order the
                                // success path uses.
                                mcPrepSet.VssOpenFileBackupFinished = true;

                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                    clsLog.WriteLog("VSS Open Files backup failed. Error: " + vssLib.GetSessionError() + " in BCVssOpenFilesProcess", (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                
                                // mColOpenFiles is read after this call so the loop sees the
                                // entries in the state the update leaves them.
                                mcPrepSet.UpdateVssOpenFileList(ffOpenFiles);

                                // On failure items are only logged and checked for error 528; none
                                // are added to arrVssCompItems, which stays empty.
                                foreach (var openFileItem in mcPrepSet.mColOpenFiles)
                                {
                                    {
                                        var item = openFileItem.Value;

                                        // Dumps every field of the entry for tracing when debug
                                        // logging is on.
                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("After Update VSS - : OriginalName = " + item.OriginalName, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                            clsLog.WriteLog("After Update VSS - : VssOriginalFilename = " + item.VssOriginalFilename, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                            clsLog.WriteLog("After Update VSS - : VssBackupFile = " + item.VssBackupFile, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                            clsLog.WriteLog("After Update VSS - : VssBackupFileIndex = " + item.VssBackupFileIndex, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                            clsLog.WriteLog("After Update VSS - : VssBackupFinished = " + item.VssBackupFinished, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                            clsLog.WriteLog("After Update VSS - : EncryptedName = " + item.EncryptedName, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                            clsLog.WriteLog("After Update VSS - : CompressedName = " + item.CompressedName, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                            clsLog.WriteLog("After Update VSS - : OriginalSize = " + item.OriginalSize, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                            clsLog.WriteLog("After Update VSS - : OriginalSize = " + item.OriginalSize, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                            clsLog.WriteLog("After Update VSS - : BackupStatus = " + item.BackupStatus, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                            clsLog.WriteLog("After Update VSS - : EncryptMethod = " + item.EncryptMethod, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                            clsLog.WriteLog("After Update VSS - : FileCount = " + item.FileCount, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                            clsLog.WriteLog("After Update VSS - : PatchType = " + item.PatchType, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                            clsLog.WriteLog("After Update VSS - : CompressComplete = " + item.CompressComplete, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                            clsLog.WriteLog("After Update VSS - : SubFolder = " + item.SubFolder, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                        }
                                    }

                                    {
                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("After Update VSS - : ErrorNumber Test", (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                            clsLog.WriteLog("After Update VSS - : ErrorNumber = " + openFileItem.Value.ErrorNumber, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                        }

                                        // Only entries whose ErrorNumber is exactly 528 are
                                        // reported; any other error number gets no call here.
                                        if (openFileItem.Value.ErrorNumber == 528)
                                        {
                                            // ModDate is turned into a string with
                                            // Convert.ToString before it is passed along with the
                                            // names and error text.
                                            compressexception(openFileItem.Value.OriginalName, openFileItem.Value.CompressedName, Convert.ToString(openFileItem.Value.ModDate), openFileItem.Value.ErrorString);
                                        }
                                    }
                                }

                                // Ends the call so the success handling below does not also run
                                // for a failed copy.
                                return;

                            }

                            //process files that are finished..

                            nStep = 6;

                            // Reached only when the copy stopped and BackupSuccess is true.
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                clsLog.WriteLog("[Open File] VSS Snapshot Backup Finished.", (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);

                            //so finished. Put in encryption process...
                            numThreads = 1;

                            // numThreads is forced to 1 just above, before the finished flag is
                            // set and the list refreshed.
                            mcPrepSet.VssOpenFileBackupFinished = true;

                            mcPrepSet.UpdateVssOpenFileList(ffOpenFiles);

                            // Each refreshed entry is queued for later processing, whatever its
                            // error number.
                            foreach (var finishedFileItem in mcPrepSet.mColOpenFiles)
                            {
                                var item = finishedFileItem.Value;

                                // Added before the error check, so an item that is reported
                                // through compressexception is still in arrVssCompItems.
                                arrVssCompItems.Add(item);

                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                {
                                    clsLog.WriteLog("After Update VSS - : OriginalName = " + item.OriginalName, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                    clsLog.WriteLog("After Update VSS - : VssOriginalFilename = " + item.VssOriginalFilename, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                    clsLog.WriteLog("After Update VSS - : VssBackupFile = " + item.VssBackupFile, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                    clsLog.WriteLog("After Update VSS - : VssBackupFileIndex = " + item.VssBackupFileIndex, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                    clsLog.WriteLog("After Update VSS - : VssBackupFinished = " + item.VssBackupFinished, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                    clsLog.WriteLog("After Update VSS - : EncryptedName = " + item.EncryptedName, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                    clsLog.WriteLog("After Update VSS - : CompressedName = " + item.CompressedName, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                    clsLog.WriteLog("After Update VSS - : OriginalSize = " + item.OriginalSize, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                    clsLog.WriteLog("After Update VSS - : OriginalSize = " + item.OriginalSize, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                    clsLog.WriteLog("After Update VSS - : BackupStatus = " + item.BackupStatus, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                    clsLog.WriteLog("After Update VSS - : EncryptMethod = " + item.EncryptMethod, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                    clsLog.WriteLog("After Update VSS - : FileCount = " + item.FileCount, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                    clsLog.WriteLog("After Update VSS - : PatchType = " + item.PatchType, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                    clsLog.WriteLog("After Update VSS - : CompressComplete = " + item.CompressComplete, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                    clsLog.WriteLog("After Update VSS - : SubFolder = " + item.SubFolder, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                }

                                // Traces the fields passed to compressexception, so a 528 report
                                // can be matched against the log.
                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                {
                                    clsLog.WriteLog("After Update VSS - : errItem.ErrorNumber = " + item.ErrorNumber, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                    clsLog.WriteLog("After Update VSS - : errItem.OriginalName = " + item.OriginalName, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                    clsLog.WriteLog("After Update VSS - : errItem.CompressedName = " + item.CompressedName, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                    clsLog.WriteLog("After Update VSS - : errItem.ModDate = " + item.ModDate, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                }

                                // Same 528 rule as the failure path, applied after the item has
                                // already been queued.
                                if (item.ErrorNumber == 528)
                                {
                                    compressexception(item.OriginalName, item.CompressedName, Convert.ToString(item.ModDate), item.ErrorString);
                                }
                            }
                        }
                    }
                    else
                    {
                        nStep = 7;

                        // An existing session is reused; a new one is made only when none exists.
                        if (vssLib == null)
                            vssLib = new VssLibrary.Session();


                        nStep = 8;

                        // A cancel before the copy starts marks all required files as errors, and
                        // the copy is not started.
                        if (bCanceled)
                        {
                            // The call still goes on to create the temp folder, but the start
                            // guard below skips the copy, and the started flag stays false, so
                            // later calls come back to this branch.
                            vssLib.CancelBackup();
                            mcPrepSet.VssOpenFileBackupFinished = true;
                            mcPrepSet.VssFileCopyErrorCount = mcPrepSet.VssRequiredFileCount;
                        }

                        // The same path is passed twice to PerformVSSVolumeBackup below, once as
                        // the first argument and once as the third.
                        strSysPath = AppendBS(VssTempFolder);


                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[DEBUG] BCVssOpenFilesProcess32 - strSysPath= " + strSysPath, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);

                        // A failure while creating the folder happens at stage 8, so the catch
                        // block logs it but does not touch the in-progress flag.
                        if (!Directory.Exists(strSysPath))
                        {
                            Directory.CreateDirectory(strSysPath);
                        }

                        nStep = 9;

                        // One-based counter written into a zero-based array; with three entries it
                        // fills arrFiles[0] to arrFiles[2] and ends at 4.
                        Int64 nIndex = 1;

                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[DEBUG] BCVssOpenFilesProcess32 - bOpenFilesBackupInProgress= " + bOpenFilesBackupInProgress, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                        
                        // Guards against starting a second copy if an earlier call set this flag
                        // but did not reach the started flag below.
                        if (!bOpenFilesBackupInProgress && !bCanceled)
                        {
                            foreach (var fi in ffOpenFiles)
                            {
                                // Only OriginalName goes into the array; the other fields of each
                                // entry are not passed to the copy.
                                arrFiles[nIndex - 1] = fi.Value.OriginalName;
                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                    clsLog.WriteLog("[Open File] File added for VSS Snapshot backup - " + Convert.ToString(nIndex) + " - " + fi.Value.OriginalName, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                nIndex++;
                            }
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Open File] Starting VSS Snapshot backup.", (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                                clsLog.WriteLog("[Open File] VSS Snapshot backup [strSysPath] = " + strSysPath, (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                            }
                                
                            // Set before the copy call and the started flag after it. If the call
                            // throws, the catch block clears this flag so a later call can restart.
                            bOpenFilesBackupInProgress = true;
                            vssLib.PerformVSSVolumeBackup(strSysPath, "Full", strSysPath, arrFiles, "");
                            // Set only after PerformVSSVolumeBackup returns, so if that call
                            // throws, the next call takes this setup branch again.
                            mcPrepSet.VssOpenFileBackupStarted = true;

                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                clsLog.WriteLog("[Open File] VSS Snapshot backup-Test1", (int)clsLog.LogLevel.LOG_MAX, (int)clsLog.LogType.IMPORTANT);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Every failure, including folder creation and snapshot start, is logged with
                // the stage number; a failed snapshot start also clears the in-progress flag. The
                // method never rethrows, so callers cannot tell from the call itself that a stage
                // failed.
                clsLog.WriteLog("(BCVssOpenFilesProcess32() - exception: " + ex.Message + " in Phase " + Convert.ToString(nStep), (int)clsLog.LogLevel.LOG_NORMAL, (int)clsLog.LogType.ERROR);
                // Stage 9 covers filling the array, starting the copy and the logging just after
                // it; a failure at any earlier stage leaves bOpenFilesBackupInProgress as it was.
                if (nStep == 9)
                    bOpenFilesBackupInProgress = false;
            }
        }
    }
}
