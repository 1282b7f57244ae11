/*
 * Runs the open-file stage of a scan through Volume Shadow Copy snapshots, in two forms.
 * BCVssOpenFileProcess64FBF takes the open files listed by mcPrepSet and snapshots them one at a
 * time, through the VssClient in a 64-bit process or through the rbVssLibrary.exe helper and the
 * rbvssfiles.ini status file otherwise. It waits for each snapshot, reads the outcome, records
 * error 528 items and hands each ready file to copy or compression. BCVssOpenFilesProcess does one
 * step per call against a VssLibrary.Session. Its first call starts one snapshot for all files and
 * sets mcPrepSet.VssOpenFileBackupStarted, and a later call reads the session's result without
 * waiting. Both use the engine's shared fields for progress text, cancel state, numThreads and
 * mcPrepSet's VSS counters.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ScanLibrary
{
    public partial class ScanEngine
    {
#region Prepare File Process for spawning threads. VSS Open files...     
        /// <summary>
        /// Blocks the calling thread until every snapshot it starts has finished, then queues and
        /// processes the snapshot files in the same call.
        /// </summary>
        public void BCVssOpenFileProcess64FBF()
        {
            // The fixed English text stays set while the stage runs and is cleared at the end of a
            // full run; the early return for an empty list exits before that clear.
            strPrepareProgress = "Scanning Open File.. Please Wait...";
            
            try
            {
                ini_Culture = new IniReadWrite(sCulturePath);
                // Culture text is read only when a culture path is set and the culture is not
                // English US; in every other case the built-in English text is used, and the same
                // text is passed as the third argument of IniReadValue.
                if (ini_Culture.path == null || string.IsNullOrEmpty(sCulturePath))
                {
                    strPrepareProgressDisplay = "Scanning Open File.. Please Wait...";
                }
                else if (sCulture != "English US")
                {
                    strPrepareProgressDisplay = ini_Culture.IniReadValue("frmZalroVel", "strPrepareProgress3", "Scanning Open File.. Please Wait...");
                }
                else
                {
                    strPrepareProgressDisplay = "Scanning Open File.. Please Wait...";
                }
            }
            catch (Exception _excp)
            {
                // A culture failure is only logged, and the stage goes on with whatever display
                // text was set before the exception.
                clsLog.WriteLog("[BCVssOpenFileProcess64FBF] Culture_Settings" + _excp.Message, 0, 0);
            }

            // Both are reset on every call, so items queued by an earlier run are not processed
            // again and a flag left true by an earlier run does not skip the snapshot loop below.
            arrVssCompItems = new System.Collections.ArrayList();
            bOpenFilesBackupInProgress = false;

            string strVssStatusPath = string.Empty;
            // The status ini lives in the app folder; GetVssStatus is called here and again after
            // each 32-bit snapshot, and the values it leaves in isVssBackupRunning and
            // isVssBackupSuccess are what the later branches test.
            strVssStatusPath = AppendBS(sAppFolder) + "rbvssfiles.ini";
            GetVssStatus(strVssStatusPath);

            clsLog.WriteLog("[Debug Prep] - BCVssOpenFileProcess64FBF: Begin", 3, 2);
            // mcPrepSet is created on demand here, while BCVssOpenFilesProcess uses it as it
            // stands.
            if (mcPrepSet == null)
            {
                mcPrepSet = new cPrepSet();
            }
            Dictionary<string, cFile> colVssOpenFilesList = new Dictionary<string, cFile>();
            // The dictionary built on the line above is replaced at once by the list from
            // mcPrepSet.
            colVssOpenFilesList = mcPrepSet.VSSOpenFilesList();

            long vssCount = colVssOpenFilesList.Count;
            clsLog.WriteLog("[Debug Prep] - BCVssOpenFileProcess64FBF: Phase-1 Count=" + vssCount.ToString(), 3, 2);
            // With no open files there is nothing to snapshot or compress, so the method returns
            // before touching VSS, the temp folder or arrVssCompItems.
            if (vssCount <= 0)
            {
                return;
            }
            string[] arrStrVssFiles;
            if (vssCount > 1)
            {
                arrStrVssFiles = new string[vssCount];
            }
            else
            {
                arrStrVssFiles = new string[1];
            }
            clsLog.WriteLog("[Debug Prep] - BCVssOpenFilesProcess64: Phase-2 mcPrepSet.VssRequiredFileCount=" + mcPrepSet.VssRequiredFileCount.ToString(), 3, 2);
            clsLog.WriteLog("[Debug Prep] - BCVssOpenFilesProcess64: Phase-2 Count=" + vssCount.ToString(), 3, 2);
            // Snapshots run only when mcPrepSet reports files that need VSS; otherwise control
            // goes straight to the final loop, which finds arrVssCompItems empty and does nothing.
            if (mcPrepSet.VssRequiredFileCount > 0 && vssCount > 0)
            {
                // 64 bit compatible. 
                // If cancel is invoked during vss then stop and reset VSS process as it blocks the process. 
                if (is64Bit && vssLib64 == null)
                {
                    // The client is created once and kept in vssLib64, so later calls reuse the
                    // same instance for cancel, status and result checks.
                    vssLib64 = new RemoteExchClient.VssClient();
                }
                if (is64Bit)
                {
                    // A cancel that arrives before the session starts counts every required file
                    // as a copy error, and no snapshot is started.
                    if (bCanceled)
                    {
                        vssLib64.CancelBackup();
                        mcPrepSet.VssOpenFileBackupFinished = true;
                        mcPrepSet.VssFileCopyErrorCount = mcPrepSet.VssRequiredFileCount;
                    }
                }
                else
                {
                    // A 32-bit process has no client to cancel here, so a cancel only marks the
                    // backup finished and counts every required file as a copy error.
                    if (bCanceled)
                    {
                        mcPrepSet.VssOpenFileBackupFinished = true;
                        mcPrepSet.VssFileCopyErrorCount = mcPrepSet.VssRequiredFileCount;
                    }
                }

                string sysPath;
                sysPath = AppendBS(VssTempFolder);
                clsLog.WriteLog("[DEBUG] BCVssOpenFilesProcess64FBF - strSysPath= " + sysPath.ToString(), 3, 2);
                // The temp folder is the snapshot target for both paths and the helper's only
                // command-line argument, so it has to exist before any snapshot starts.
                if (!Directory.Exists(sysPath))
                {
                    Directory.CreateDirectory(sysPath);
                }

                //Start VSS session.    
                int i = 1;
                clsLog.WriteLog("[DEBUG] BCVssOpenFilesProcess64FBF - bOpenFilesBackupInProgress= " + bOpenFilesBackupInProgress.ToString(), 3, 2);
                // The test is made once before the loop, so setting bOpenFilesBackupInProgress
                // inside the loop does not stop later files, and a cancel raised during the loop
                // is not seen until every file has been processed.
                if (!bOpenFilesBackupInProgress && !bCanceled)
                {
                    string[] arrStrVss;
                    foreach (KeyValuePair<string, cFile> kvp in colVssOpenFilesList)
                    {
                        // Each file gets its own one-entry array and its own snapshot. i is never
                        // incremented here, so the index is always 0 and the logged position is
                        // always 1. For 3 open files this means 3 snapshot runs, one after
                        // another.
                        arrStrVss = new string[1];
                        // 64 bit compatible.
                        string strVss = string.Empty;
                        // A new reader on the status ini is opened for each file; the 32-bit path
                        // writes this file's path and status keys through it.
                        IniReadWrite ini_vss = new IniReadWrite(strVssStatusPath);

                        cFile currVssItem = kvp.Value;
                        if (is64Bit)
                        {
                            arrStrVss[i - 1] = currVssItem.OriginalName;
                        }
                        else
                        {
                            strVss = currVssItem.OriginalName.ToString();
                        }

                        clsLog.WriteLog("[Open File] File added for VSS Snapshot backup - " + Convert.ToString(i) + " - " + currVssItem.OriginalName, 3, 2);

                        clsLog.WriteLog("[Open File] Starting VSS Snapshot backup.", 3, 2);
                        clsLog.WriteLog("[Open File] VSS Snapshot backup [strSysPath] = " + sysPath.ToString(), 3, 2);
                        bOpenFilesBackupInProgress = true;
                        bool bRunning;

                        // 64 bit compatible.
                        if (is64Bit)
                        {
                            // One snapshot per file, with the temp folder passed as both the first
                            // and the third argument and "Full" as the backup type.
                            vssLib64.PerformVSSVolumeBackup(sysPath, "Full", sysPath, arrStrVss);
                        }
                        else
                        {
                            // The file path reaches the helper only through the OFA section of the
                            // status ini, and the command line carries just the temp folder after
                            // a leading space, so the section has to be written before the process
                            // starts.
                            ini_vss.WriteSection("OFA", strVss);
                            string _sFullPath = string.Empty;
                            string _sExeArg = string.Empty;
                            string _sVssTemp = string.Empty;
                            _sVssTemp = AppendBS(VssTempFolder);
                            _sFullPath = AppendBS(sAppFolder) + "rbVssLibrary.exe";
                            _sExeArg = " " + _sVssTemp;

                            // Running is set to True and Success to False before launch, so a
                            // success written for an earlier file is not read as this file's
                            // result.
                            ini_vss.IniWriteValue("VSSBackup", "BackupRunning", "True");
                            ini_vss.IniWriteValue("VSSBackup", "BackupSuccess", "False");

                            System.Diagnostics.Process pVssStarter = new System.Diagnostics.Process
                            {
                                StartInfo =
                                {
                                    FileName = _sFullPath,
                                    Arguments = _sExeArg,
                                    CreateNoWindow = true,
                                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                                }
                            };
                            clsLog.WriteLog("[Open File] VSS Snapshot backup[32]- Process Begin", 3, 2);
                            pVssStarter.Start();
                            // WaitForExit blocks until the helper process ends; there is no
                            // timeout.
                            pVssStarter.WaitForExit();
                            // The helper has exited, so it is no longer running even if it did not
                            // rewrite the status before exiting.
                            ini_vss.IniWriteValue("VSSBackup", "BackupRunning", "False");
                        }
                        strVss = string.Empty;
                        // The started flag is set after each file whatever the outcome, and the
                        // result section below runs only when it is set.
                        mcPrepSet.VssOpenFileBackupStarted = true;
                        clsLog.WriteLog("[Open File] VSS Snapshot backup-Started", 3, 2);

                        // 64 bit compatible.
                        if (is64Bit)
                        {
                            // The flag is re-read in a tight loop with no pause until the client
                            // reports false, so this thread stays busy for the whole snapshot.
                            do
                            {
                                bRunning = vssLib64.isBackupRunning;
                            } while (bRunning == true);
                        }
                        else
                        {
                            // The path is rebuilt to the same value used above before the status
                            // is read again.
                            strVssStatusPath = AppendBS(sAppFolder) + "rbvssfiles.ini";
                            GetVssStatus(strVssStatusPath);
                            clsLog.WriteLog("[Debug-Prep] - VSS Process-32 BackupSuccess = " + isVssBackupSuccess.ToString(), 3, 2);
                            clsLog.WriteLog("[Debug-Prep] - VSS Process-32 isBackupRunning = " + isVssBackupRunning.ToString(), 3, 2);

                            clsLog.WriteLog("[Debug-Prep] - VSS Process Invoke - BCVssOpenFilesProcess Again", 3, 2);
                           
                            try
                            {
                                // BackupRunning was written False after the helper exited, so the
                                // loop ends once GetVssStatus picks that up; a value
                                // Convert.ToBoolean cannot parse throws, is logged below and also
                                // ends the wait.
                                do
                                {
                                    GetVssStatus(strVssStatusPath);
                                    bRunning = Convert.ToBoolean(isVssBackupRunning);
                                } while (bRunning == true);
                            }
                            catch (Exception _excp)
                            {
                                clsLog.WriteLog("[Debug-Prep] - VSS Process While Do Error = " + _excp.ToString(), 0, 1);
                            }
                        }
                    }
                }

                #region VSS Process ini Read
                // Reached when a snapshot was started in this call or mcPrepSet already held the
                // flag from before; a cancel before the loop leaves it as it was.
                if (mcPrepSet.VssOpenFileBackupStarted)
                {
                    // 64 bit compatible.
                    if (is64Bit)
                    {
                        if (vssLib64 != null)
                        {
                            // If the client still reports a running backup, the only action is a
                            // cancel when bCanceled is set, and no file is queued for compression.
                            bool bRunning = vssLib64.isBackupRunning;
                            clsLog.WriteLog("BCVssOpenFilesProcess64: bRunning = " + bRunning.ToString(), 0, 2);
                            if (bRunning) {
                                if (bCanceled) 
                                {
                                    vssLib64.CancelBackup();
                                    mcPrepSet.VssOpenFileBackupFinished = true;
                                    mcPrepSet.VssFileCopyErrorCount = mcPrepSet.VssRequiredFileCount;
                                }
                            }
                            else 
                            {
                                // On a failed session the open-file list is still updated and 528
                                // items are logged, but nothing is added to arrVssCompItems, so
                                // the final loop processes no file.
                                if (!vssLib64.BackupSuccess)
                                {
                                    mcPrepSet.VssOpenFileBackupFinished = true;
                                    clsLog.WriteLog("VSS Open Files backup failed. Error: " + vssLib64.GetSessionError() + " in BCVssOpenFilesProcess", 3, 2);
                                    mcPrepSet.UpdateVssOpenFileList(colVssOpenFilesList);
                                    foreach (KeyValuePair<string, cFile> kvp in mcPrepSet.mColOpenFiles)
                                    {
                                        cFile errItem = kvp.Value;
                                        if (errItem.ErrorNumber == 528)
                                        {
                                            clsLog.WriteLog("WARN: " + errItem.ErrorString.ToString() + " for File: " + errItem.OriginalName.ToString(), 0, 1);
                                            clsLog.WriteLog("File not prepared [VSS] = " + errItem.OriginalName.ToString(), 0, 4);
                                        }
                                    }
                                }
                                else
                                {
                                    clsLog.WriteLog("[Open File] VSS Snapshot Backup Finished.", 3, 2);
                                    // On success compression runs with one thread, and every item
                                    // in mColOpenFiles, 528 items included, is queued in
                                    // arrVssCompItems.
                                    numThreads = 1;
                                    mcPrepSet.VssOpenFileBackupFinished = true;
                                    mcPrepSet.UpdateVssOpenFileList(colVssOpenFilesList);
                                    foreach (KeyValuePair<string, cFile> kvp in mcPrepSet.mColOpenFiles)
                                    {
                                        cFile errItem = kvp.Value;
                                        arrVssCompItems.Add(errItem);
                                        if (errItem.ErrorNumber == 528)
                                        {
                                            clsLog.WriteLog("WARN: " + errItem.ErrorString.ToString() + " for File: " + errItem.OriginalName.ToString(), 0, 1);
                                            clsLog.WriteLog("File not prepared [VSS] = " + errItem.OriginalName.ToString(), 0, 4);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // 32 Bit VSS Status File Read.
                        GetVssStatus(strVssStatusPath);
                        // This read is outside any try block, so a running value that
                        // Convert.ToBoolean cannot parse throws out of the method.
                        bool bRunning = Convert.ToBoolean(isVssBackupRunning.ToString());
                        clsLog.WriteLog("BCVssOpenFilesProcess32: bRunning = " + bRunning.ToString(), 0, 2);
                        if (bRunning)
                        {
                            if (bCanceled)
                            {
                                mcPrepSet.VssOpenFileBackupFinished = true;
                                mcPrepSet.VssFileCopyErrorCount = mcPrepSet.VssRequiredFileCount;
                            }
                        }
                        else
                        {
                            // Success is the exact text True; the string comparison is
                            // case-sensitive, so true or TRUE take the other branch.
                            if (isVssBackupSuccess == "True")
                            {
                                mcPrepSet.VssOpenFileBackupFinished = true;
                                mcPrepSet.UpdateVssOpenFileList(colVssOpenFilesList);
                                foreach (KeyValuePair<string, cFile> kvp in mcPrepSet.mColOpenFiles)
                                {
                                    cFile errItem = kvp.Value;
                                    arrVssCompItems.Add(errItem);
                                    if (errItem.ErrorNumber == 528)
                                    {
                                        // In the 32-bit path each 528 item is also written through
                                        // WriteException with SetID, Extension and the file's
                                        // original name in both name positions.
                                        clsLog.WriteLog("WARN: " + errItem.ErrorString.ToString() + " for File: " + errItem.OriginalName.ToString(), 0, 1);
                                        clsLog.WriteLog("File not prepared [VSS] = " + errItem.OriginalName.ToString(), 0, 4);
                                                                                
                                        // Compress Exception 528 - VSS                                                                       
                                        WriteException(SetID, Extension.ToString(), errItem.OriginalName.ToString(), errItem.OriginalName.ToString(), errItem.ErrorString.ToString(), 528);
                                    }
                                }
                            }
                            else
                            {
                                // This 32-bit branch does everything the success branch does and
                                // also sets numThreads to 1, so files are queued for compression
                                // whichever result the helper wrote, unlike the 64-bit failure
                                // branch, which queues nothing.
                                numThreads = 1;
                                mcPrepSet.VssOpenFileBackupFinished = true;
                                mcPrepSet.UpdateVssOpenFileList(colVssOpenFilesList);
                                foreach (KeyValuePair<string, cFile> kvp in mcPrepSet.mColOpenFiles)
                                {
                                    cFile errItem = kvp.Value;
                                    arrVssCompItems.Add(errItem);
                                    if (errItem.ErrorNumber == 528)
                                    {
                                        clsLog.WriteLog("WARN: " + errItem.ErrorString.ToString() + " for File: " + errItem.OriginalName.ToString(), 0, 1);
                                        clsLog.WriteLog("File not prepared [VSS] = " + errItem.OriginalName.ToString(), 0, 4);

                                        // Compress Exception 528 VSS
                                        WriteException(SetID, Extension.ToString(), errItem.OriginalName.ToString(), errItem.OriginalName.ToString(), errItem.ErrorString.ToString(), 528);
                                    }
                                }
                            }
                        }
                    }
                }
                #endregion
            }
            clsLog.WriteLog("File Backup started for Open Files[VSS]", 0, 1);
            clsLog.WriteLog("File Backup started for Open Files[VSS] - arrVssCompItems.Count =" + arrVssCompItems.Count.ToString(), 0, 1);
            // Each queued item is handled once, in list order, on this thread.
            for (int i = 0; i < arrVssCompItems.Count; i++)
            {
                // The new cFile is replaced at once by the queued item, so changes below act on
                // the same object held in mColOpenFiles.
                cFile currItem = new cFile();
                currItem = (cFile)arrVssCompItems[i];

                if (!currItem.InProgress && !currItem.CompressComplete)
                {
                    // An item that needs VSS starts only when its VssBackupFinished is set; an
                    // item with InProgress or CompressComplete already set is skipped entirely.
                    if (!currItem.VssBackupRequired || currItem.VssBackupFinished)
                    {
                        currItem.InProgress = true;
                        currItem.CompressionCompleted = false;
                        // sSubFolderforCompress is a shared field set just before each call, so
                        // the called method sees this item's subfolder.
                        sSubFolderforCompress = currItem.SubFolder.ToString();
                        clsLog.WriteLog("[Debug-Prep] VSS - currItem.EncryptMethod = " + currItem.EncryptMethod.ToString(),3,2);
                        // EncryptMethod 1 goes to Copy_No_Enc_Comp_Files, and every other value
                        // goes to CompressFiles_New.
                        if (currItem.EncryptMethod == 1)
                        {
                            clsLog.WriteLog("[Debug-Prep] VSS- Invoke Copy_No_Enc_Comp_Files()",3,2);
                            Copy_No_Enc_Comp_Files(currItem);
                        }
                        else
                        {
                            clsLog.WriteLog("[Debug-Prep] VSS - Invoke CompressFiles_New()", 3, 2);
                            CompressFiles_New(currItem);
                        }
                        // Both counters rise only for items actually handed to copy or
                        // compression, not for skipped ones.
                        currThreadCount++;
                        mcPrepSet.IncrementFilesLoaded();
                    }
                }

                // Checked right after the call, so the snapshot copy is deleted in this pass only
                // if the called method set CompressionCompleted before returning; otherwise the
                // copy is left in place.
                if (currItem.CompressionCompleted)
                {
                    if (currItem.VssBackupRequired && currItem.VssBackupFinished)
                    {
                        try
                        {
                            clsLog.WriteLog("[DELETING VSS FILE] " + currItem.VssOriginalFilename,3,2);
                            // A failed delete is only logged, and the loop goes on with the next
                            // item.
                            if (File.Exists(currItem.VssOriginalFilename))
                                File.Delete(currItem.VssOriginalFilename);
                        }
                        catch (Exception exp)
                        {
                            clsLog.WriteLog("[DEBUG] Error in vss file deletion, excp: " + exp.Message, 0, 1);
                        }
                    }
                }

                // The break on the last index ends the loop at the same point the loop condition
                // would.
                if (i == (arrVssCompItems.Count - 1))
                {
                    break;
                }
            }
            strPrepareProgress = "";
        }
        #endregion

#region BCVssOpenFilesProcess 32
        /// <summary>
        /// Does one step per call and never waits. While VssOpenFileBackupStarted is unset it
        /// starts one snapshot for all files; once it is set, a later call reads the session's
        /// state and reports the result.
        /// </summary>
        public void BCVssOpenFilesProcess()
        {
            strPrepareProgress = "Scanning Open File.. Please Wait...";
            clsLog.WriteLog("Debug - BCVssOpenFilesProcess: Begin", 0, 0);
            
            // Debug logging in this method is written only when strNpLog is exactly Prep, PrepP or
            // True.
            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug Prep] - BCVssOpenFilesProcess: Begin",3,2);
            }
            
            // Phase records how far the call got and is written by the outer catch; for example, a
            // null mcPrepSet fails in VSSOpenFilesList and is logged as Phase 1.
            int Phase = 0;
            try
            {
                #region Culture setting
                try
                {
                    ini_Culture = new IniReadWrite(sCulturePath);
                    // A constructor result is never null, so only an empty culture path selects
                    // the built-in text in this test.
                    if (ini_Culture == null || string.IsNullOrEmpty(sCulturePath))
                    {
                        strPrepareProgressDisplay = "Scanning Open File.. Please Wait...";
                    }
                    else if (sCulture != "English US")
                    {
                        strPrepareProgressDisplay = ini_Culture.IniReadValue("frmZalroVel", "strPrepareProgress3", "Scanning Open File.. Please Wait...");
                    }
                    else
                    {
                        strPrepareProgressDisplay = "Scanning Open File.. Please Wait...";
                    }
                }
                catch (Exception _excp)
                {
                    clsLog.WriteLog("(BCVssOpenFilesProcess() - Culture_Settings: " + _excp.Message, 0, 0);
                }
                #endregion

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[DEBUG] Inside BCVssOpenFilesProcess()", 3, 2);
                }
                Dictionary<string, cFile> colVssOpenFilesList = new Dictionary<string, cFile>();
                Phase = 1;
                // mcPrepSet is not created here, so a null value is caught by the outer handler
                // and logged as Phase 1.
                colVssOpenFilesList = mcPrepSet.VSSOpenFilesList();
                long vssCount = colVssOpenFilesList.Count;
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[DEBUG] Count = " + Convert.ToString(vssCount), 3, 2);
                }
                // An empty list ends the call before any session is created or checked; the
                // progress text stays set.
                if (vssCount <= 0)
                {
                    return;
                }
                string[] arrStrVssFiles;
                // vssCount is at least 1 here, so both branches give an array of vssCount entries;
                // for example, 3 files give indices 0 to 2.
                if (vssCount > 1)
                {
                    arrStrVssFiles = new string[vssCount];
                }
                else
                {
                    arrStrVssFiles = new string[1];
                }
                Phase = 2;
                if (mcPrepSet.VssRequiredFileCount > 0 && vssCount > 0)
                {
                    // The started flag on mcPrepSet decides which half runs; it stays set until
                    // something outside this method clears it, so every later call takes the
                    // result branch.
                    if (mcPrepSet.VssOpenFileBackupStarted)
                    {
                        Phase = 3;
                        // If vssLib is null while the flag is set, the call does nothing beyond
                        // clearing the progress text.
                        if (vssLib != null)
                        {
                            Phase = 31;
                            // While the session runs, the call only cancels when bCanceled is set,
                            // and the result is left for a later call.
                            if (vssLib.isBackupRunning)
                            {
                                Phase = 4;
                                if (bCanceled)
                                {
                                    vssLib.CancelBackup(); 
                                    mcPrepSet.VssOpenFileBackupFinished = true;
                                    mcPrepSet.VssFileCopyErrorCount = mcPrepSet.VssRequiredFileCount;
                                }

                            }
                            else
                            {
                                Phase = 5;
                                // A failed session marks the backup finished, updates the
                                // open-file list and reports each 528 item through
                                // compressexception; no file is queued here.
                                if (!vssLib.BackupSuccess)
                                {
                                    Phase = 51;
                                    mcPrepSet.VssOpenFileBackupFinished = true;
                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                    {
                                        clsLog.WriteLog("VSS Open Files backup failed. Error: " + vssLib.GetSessionError() + " in BCVssOpenFilesProcess", 3,2);
                                        
                                        clsLog.WriteLog("Invoke mcPrepSet.UpdateVssOpenFileList", 3, 2);
                                    }
                                    mcPrepSet.UpdateVssOpenFileList(colVssOpenFilesList);
                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                    {                                        
                                        clsLog.WriteLog("VSS Open Files backup failed. Error: " + vssLib.GetSessionError() + " in BCVssOpenFilesProcess",3,2);                                       
                                        clsLog.WriteLog("mcPrepSet.UpdateVssOpenFileList - End", 3, 2);
                                    }
                                    // Only this failure branch checks mColOpenFiles for null; the
                                    // success branch iterates it directly.
                                    if (mcPrepSet.mColOpenFiles != null)
                                    {
                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("foreach mcPrepSet.mColOpenFiles - Begin", 3, 2);
                                        }
                                        foreach (KeyValuePair<string, cFile> kvp in mcPrepSet.mColOpenFiles)
                                        {
                                            cFile errItem = kvp.Value;
                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            {
                                                clsLog.WriteLog("mcPrepSet.mColOpenFiles - errItem.VssOriginalFilename = " + errItem.VssOriginalFilename.ToString(),3,2);
                                                clsLog.WriteLog("mcPrepSet.mColOpenFiles - errItem.ErrorNumber = " + errItem.ErrorNumber.ToString(),3,2);
                                            }
                                            if (errItem.ErrorNumber == 528)
                                            {
                                                // compressexception receives the original name, the
                                                // compressed name, the modification date as text and
                                                // the error string of each 528 item.
                                                compressexception(errItem.OriginalName, errItem.CompressedName, Convert.ToString(errItem.ModDate), errItem.ErrorString);
                                            }
                                        }
                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("foreach mcPrepSet.mColOpenFiles - End", 3, 2);
                                        }
                                    }
                                    else
                                    {
                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("mcPrepSet.mColOpenFiles - Collection is null", 3, 2);
                                        }
                                    }
                                }
                                else
                                {
                                    Phase = 6;
                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                    {
                                        clsLog.WriteLog("[Open File] VSS Snapshot Backup Finished.", 3, 2);
                                    }
                                    // On success compression is limited to one thread, the backup
                                    // is marked finished and the 528 items are reported the same
                                    // way as on failure.
                                    numThreads = 1;
                                    mcPrepSet.VssOpenFileBackupFinished = true;
                                    mcPrepSet.UpdateVssOpenFileList(colVssOpenFilesList);
                                    foreach (KeyValuePair<string, cFile> kvp in mcPrepSet.mColOpenFiles)
                                    {
                                        cFile errItem = kvp.Value;
                                        if (errItem.ErrorNumber == 528)
                                        {
                                            compressexception(errItem.OriginalName, errItem.CompressedName, Convert.ToString(errItem.ModDate), errItem.ErrorString);
                                        }
                                    }
                                }

                            }
                        }
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[DEBUG] Starting VSS-32",3,2);
                        }
                        Phase = 7;
                        if (vssLib == null)
                        {
                            // The session is created once and kept in vssLib, so the result branch
                            // of a later call checks the same session.
                            vssLib = new VssLibrary.Session();
                        }
                        Phase = 8;
                        // A cancel before the start counts every required file as a copy error,
                        // and the session is not started.
                        if (bCanceled)
                        {
                            vssLib.CancelBackup();
                            mcPrepSet.VssOpenFileBackupFinished = true;
                            mcPrepSet.VssFileCopyErrorCount = mcPrepSet.VssRequiredFileCount;
                        }

                        string sysPath;
                        sysPath = AppendBS(VssTempFolder);
                        if (!Directory.Exists(sysPath))
                        {
                            Directory.CreateDirectory(sysPath);
                        }

                        Phase = 9;
                        //Start VSS session.    
                        int i = 1;
                        // bOpenFilesBackupInProgress is not reset in this method, so once set it
                        // blocks any further start until BCVssOpenFileProcess64FBF resets it.
                        if (!bOpenFilesBackupInProgress && !bCanceled)
                        {
                            foreach (KeyValuePair<string, cFile> kvp in colVssOpenFilesList)
                            {
                                cFile currVssItem = kvp.Value;
                                // Unlike the other method, i advances for each file, so all names
                                // fill the array in order; with 3 files, i runs from 1 to 3 and
                                // fills indices 0 to 2.
                                arrStrVssFiles[i - 1] = currVssItem.OriginalName;
                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                {
                                    clsLog.WriteLog("[Open File] File added for VSS Snapshot backup - " + Convert.ToString(i) + " - " + currVssItem.OriginalName, 3, 2);
                                }
                                i++;
                            }
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Open File] Starting VSS Snapshot backup.", 3, 2);
                            }
                            bOpenFilesBackupInProgress = true;
                            try
                            {
                                // One call starts a single snapshot for all files. An exception
                                // here is only logged, and the started flag is still set, so the
                                // next call goes to the result branch.
                                vssLib.PerformVSSVolumeBackup(sysPath, "Full", sysPath, arrStrVssFiles);
                            }
                            catch (Exception _excp)
                            {
                                clsLog.WriteLog("Excp(VSS-32 Error()) : " + _excp.Message.ToString(), 0, 1);
                            }
                            mcPrepSet.VssOpenFileBackupStarted = true;
                        }
                    }
                }
            }
            catch (Exception _excp)
            {
                // Any other failure ends the call with a log entry that carries the exception text
                // and the last Phase reached.
                clsLog.WriteLog("(BCVssOpenFilesProcess() - exception: " + _excp.ToString() + " in Phase " + Convert.ToString(Phase), 0, 1);
            }
            // Reached after both the normal path and a caught exception, so the progress text is
            // cleared in both cases, though not after the early return for an empty list.
            strPrepareProgress = "";
        }
#endregion
    }
}
