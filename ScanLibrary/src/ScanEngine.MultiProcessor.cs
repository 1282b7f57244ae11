/*
 * Runs the per-file preparation stage of a backup in parallel and works out where compressed
 * output should be written. MultiProcessor_Xceed starts one ParallelProcess_Xceed call per entry
 * in arrCompItems, and each call claims its own item index from the shared IntFileProcess counter,
 * checks the destination drive and hands the item to CompressFiles_New. Workers share the status
 * strings sBackupProgressStatus and sMPStatus, the lock-guarded slstMPProcessingFiles list and the
 * flags on each cFile. getDestinationPathOnlyCompression fills DestCount, which
 * ParallelProcess_Xceed reads, so it must run before the workers for the drive check to use the
 * current destination count.
 */
using System;
using System.IO;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;

using System.Data.SqlClient;
using Microsoft.Win32;
using Xceed.FileSystem;
using Xceed.Zip;
using Xceed.Compression;

using System.Data.Common;

using ScanLibrary;


using RemoteExchClient;
using System.Windows.Forms;
using System.Diagnostics;
using System.Security.Principal;
using System.Timers;
using System.ServiceProcess;
using System.Security.Cryptography;

using Microsoft.VisualBasic.Devices;

namespace ScanLibrary
{
    public partial class ScanEngine
    {
        /// <summary>
        /// Compresses one item per call: it claims an index, cancels the run if the single
        /// destination drive is gone, skips duplicate, busy or finished items, waits about one and
        /// a half to two seconds, then compresses and records progress.
        /// </summary>
        private void ParallelProcess_Xceed()
        {
            try
            {
                // Interlocked.Increment returns a distinct value to each concurrent caller, so no
                // two workers get the same index, whichever element the loop is on.
                int intCurrIndex = Interlocked.Increment(ref IntFileProcess);
                sMPStatus = "Running";

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    clsLog.WriteLog("[Debug-Prep] - ParallelProcess_Xceed: sBackupProgressStatus --> " + sBackupProgressStatus.ToString(), (int)clsLog.LogLevels.Level_2, (int)clsLog.LogTypes.File);

                // The drive check applies only with at most one direct destination and no server
                // transfer; with more destinations, output goes to the Cache folder under TempPath
                // instead.
                if (DestCount <= 1 && bIsServerTrans == false)
                {
                    if (bIsLocalTrans == true)
                    {
                        // For a LocalPath of "D:\Backups" the root is "D:\", so only the drive
                        // itself is tested, not the folder.
                        string sDriveLetter = Path.GetPathRoot(AppendBS(LocalPath));
                        if (Directory.Exists(sDriveLetter) == false)
                        {
                            bIsDriveMissing = true;
                            // Setting "Cancel" here makes this worker and all later ones skip
                            // compression and take the bTransTmr branch instead.
                            sBackupProgressStatus = "Cancel";
                            clsLog.WriteLog("WARN: Destination drive [" + sDriveLetter + "] for " + LocalPath.ToString() + " not found or inaccessible ", (int)clsLog.LogLevels.Level_1, (int)clsLog.LogTypes.File);
                        }
                    }
                    else if (bIsCloudTrans == true)
                    {
                        string sDriveLetter = Path.GetPathRoot(AppendBS(CloudPath));
                        if (Directory.Exists(sDriveLetter) == false)
                        {
                            bIsDriveMissing = true;
                            sBackupProgressStatus = "Cancel";
                            clsLog.WriteLog("WARN: Destination drive [" + sDriveLetter + "] for " + CloudPath.ToString() + " not found or inaccessible ", (int)clsLog.LogLevels.Level_1, (int)clsLog.LogTypes.File);
                        }
                    }
                    else if (bIsC2DTrans == true)
                    {
                        string sDriveLetter = Path.GetPathRoot(AppendBS(TempPathLocation_C2D));
                        if (Directory.Exists(sDriveLetter) == false)
                        {
                            bIsDriveMissing = true;
                            sBackupProgressStatus = "Cancel";
                            clsLog.WriteLog("WARN: Destination drive [" + sDriveLetter + "] for " + TempPathLocation_C2D.ToString() + " not found or inaccessible ", (int)clsLog.LogLevels.Level_1, (int)clsLog.LogTypes.File);
                        }
                    }                    
                }

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("ParallelProcess_Xceed() --> sBackupProgressStatus : " + sBackupProgressStatus, (int)clsLog.LogLevels.Level_2, (int)clsLog.LogTypes.File);
                    clsLog.WriteLog("ParallelProcess_Xceed() --> bIsPausePrepration : " + bIsPausePrepration.ToString(), (int)clsLog.LogLevels.Level_2, (int)clsLog.LogTypes.File);
                }

                if (sBackupProgressStatus != "Cancel")
                {
                    // A "Pause" status holds back work only while bIsPausePrepration is true;
                    // otherwise compression continues despite the pause.
                    if (sBackupProgressStatus != "Pause" || bIsPausePrepration == false)
                    {
                        cFile currItem = new cFile();
                        currItem = (cFile)arrCompItems[intCurrIndex];

                        // Only one worker may own a given OriginalName; a second claim returns at
                        // once, leaving sMPStatus as "Running" for that call.
                        lock (slstMPProcessingFiles)
                        {
                            if (!slstMPProcessingFiles.Exists(element => element == currItem.OriginalName.ToString()))
                                slstMPProcessingFiles.Add(currItem.OriginalName.ToString());
                            else
                                return;
                        }

                        // After an item's VSS copy has been compressed, the copy is deleted; a
                        // failed delete is only logged, so compression of other items goes on.
                        if (currItem.CompressionCompleted == true && currItem.VssBackupRequired == true && currItem.VssBackupFinished == true)
                        {
                            try
                            {
                                clsLog.WriteLog("[DELETING VSS FILE] " + currItem.VssOriginalFilename, (int)clsLog.LogLevels.Level_0, (int)clsLog.LogTypes.File);
                                if (File.Exists(currItem.VssOriginalFilename))
                                    File.Delete(currItem.VssOriginalFilename);
                            }
                            catch (Exception ex)
                            {
                                clsLog.WriteLog("[DEBUG] Error in vss file deletion, excp: " + ex.Message, (int)clsLog.LogLevels.Level_1, (int)clsLog.LogTypes.File);
                            }
                        }

                        // Items already running or already compressed are skipped but stay in
                        // slstMPProcessingFiles.
                        if (currItem.InProgress == false && currItem.CompressComplete == false)
                        {
                            // An item that needs a VSS copy is compressed only after that copy is
                            // finished.
                            if (currItem.VssBackupRequired == false || currItem.VssBackupFinished == true)
                            {
                                // The item is marked in progress before compressing, so the
                                // InProgress test above turns away later calls for it.
                                currItem.InProgress = true;
                                currItem.CompressionCompleted = false;

                                // sSubFolderforCompress is a single shared field, so each worker
                                // overwrites the value set by the previous one.
                                sSubFolderforCompress = currItem.SubFolder.ToString();

                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                    clsLog.WriteLog("[Debug-Prep] - currItem.EncryptMethod = " + currItem.EncryptMethod.ToString(), (int)clsLog.LogLevels.Level_2, (int)clsLog.LogTypes.File);

                                clsLog.WriteLog("PREPARE    : " + currItem.OriginalName.ToString(), (int)clsLog.LogLevels.Level_1, (int)clsLog.LogTypes.Backup);

                                try
                                {
                                    // Next(1500, 2000) yields 1500 to 1999; adding 10 gives a
                                    // sleep of 1510 to 2009 ms, for example 1742 becomes 1752 ms.
                                    int randomNumber = ParallelRandom.Next(1500, 2000);
                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        clsLog.WriteLog("Parallel Process Random Number1 : " + randomNumber.ToString(), (int)clsLog.LogLevels.Level_0, (int)clsLog.LogTypes.File);

                                    for (int intCount = 0; intCount <= randomNumber; intCount++)
                                    {

                                    }
                                    for (int intCount = 0; intCount <= randomNumber; intCount++)
                                    {
                                    }
                                    randomNumber = randomNumber + 10;

                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        clsLog.WriteLog("Parallel Process Random Number2 : " + randomNumber.ToString(), (int)clsLog.LogLevels.Level_0, (int)clsLog.LogTypes.File);

                                    Thread.Sleep(randomNumber);
                                    CompressFiles_New(currItem);
                                }
                                catch (Exception exc)
                                {
                                    // A compression failure is only logged, so the thread count
                                    // and files-loaded progress below still advance for this item.
                                    clsLog.WriteLog("[Debug-Prep] - ParallelProcess_Xceed - Error CompressFiles_New : " + exc.Message.ToString(), (int)clsLog.LogLevels.Level_1, (int)clsLog.LogTypes.File);
                                }

                                currThreadCount++;

                                // mcPrepSet may be null when no preparation-progress object is
                                // attached, in which case progress is not reported.
                                if (mcPrepSet != null)
                                    mcPrepSet.IncrementFilesLoaded();
                            }
                            else
                            {
                                // Releasing the name lets a later call claim this item again once
                                // its VSS copy is finished.
                                lock (slstMPProcessingFiles)
                                    slstMPProcessingFiles.Remove(currItem.OriginalName.ToString());
                            }
                        }
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug-Prep] - ParallelProcess_Xceed: IntFileProcess --> " + IntFileProcess.ToString(), (int)clsLog.LogLevels.Level_2, (int)clsLog.LogTypes.File);
                            clsLog.WriteLog("[Debug-Prep] - ParallelProcess_Xceed: currItem.OriginalSize --> " + currItem.OriginalSize.ToString(), (int)clsLog.LogLevels.Level_2, (int)clsLog.LogTypes.File);
                        }
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            clsLog.WriteLog("[Debug-Prep] - ParallelProcess_Xceed: currItem.OriginalName --> " + currItem.OriginalName.ToString() + " (" + currItem.OriginalSize.ToString() + ")", (int)clsLog.LogLevels.Level_2, (int)clsLog.LogTypes.File);
                    }
                }
                else
                    bTransTmr = true;

                // Reached on both the normal and the cancelled path; only an exception gives
                // "Error".
                sMPStatus = "Completed";
            }
            catch (Exception ex)
            {
                // Any exception in this worker is logged and recorded in the shared sMPStatus, and
                // the parallel loop goes on with the other items.
                sMPStatus = "Error";
                clsLog.WriteLog("Excp(ParallelProcess_Xceed) => Ex : " + ex.Message.ToString(), (int)clsLog.LogLevels.Level_2, (int)clsLog.LogTypes.File);
            }
        }

        /// <summary>
        /// Runs ParallelProcess once per snapshot entry; the loop element is not passed on, so each
        /// call picks its own item.
        /// </summary>
        private void MultiProcessor()
        {
            try
            {
                // ToArray takes a snapshot, so changes to arrCompItems during the loop do not
                // change the number of iterations.
                Parallel.ForEach(arrCompItems.ToArray(), (sFile) => ParallelProcess());
            }
            catch (Exception exe)
            {
                clsLog.WriteLog("Excp(MultiProcessor) => Ex : " + exe.Message.ToString(), (int)clsLog.LogLevels.Level_2, (int)clsLog.LogTypes.File);
            }
        }

        private void MultiProcessor_Xceed()
        {
            try
            {
                // Each iteration runs ParallelProcess_Xceed, which reads its item from
                // arrCompItems through the shared counter rather than using sFile.
                Parallel.ForEach(arrCompItems.ToArray(), (sFile) => ParallelProcess_Xceed());
            }
            catch (Exception exe)
            {
                clsLog.WriteLog("Excp(MultiProcessor_Xceed) => Ex : " + exe.Message.ToString(), (int)clsLog.LogLevels.Level_2, (int)clsLog.LogTypes.File);
            }
        }


        /// <summary>
        /// Counts enabled destinations into DestCount and returns either the single direct
        /// destination or a Cache folder under TempPath, with SubFolder appended when it is not
        /// empty.
        /// </summary>
        private string getDestinationPathOnlyCompression(string SubFolder)
        {
            // DestCount is reset on each call so counts from an earlier configuration do not carry
            // over.
            DestCount = 0;

            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                clsLog.WriteLog("getDestinationPathOnlyCompression - Begin", (int)clsLog.LogLevels.Level_2, (int)clsLog.LogTypes.Backup);

            string retStr = "";

            try
            {
                // A server transfer adds 2, so on its own it already pushes DestCount past 1 and
                // selects the Cache folder.
                if (bIsServerTrans)
                    DestCount = DestCount + 2;

                // Any of the S3, Google Drive or OneDrive transfers adds 2 once, however many of
                // them are enabled.
                if (IsS3Transfer == true || IsGoogleDriveTransfer == true || IsOneDriveTransfer == true)
                    DestCount = DestCount + 2;

                // When more than one of the local, C2D and cloud targets is enabled, the later
                // assignment wins: cloud over C2D over local.
                if (bIsLocalTrans == true)
                {
                    DestCount++;
                    retStr = LocalPath;
                }
                if (bIsC2DTrans == true)
                {
                    DestCount++;
                    retStr = TempPathLocation_C2D;
                }
                if (bIsCloudTrans == true)
                {
                    DestCount = DestCount + 1;
                    retStr= CloudPath;
                }

                // Example: local plus cloud gives DestCount 2 and, with SubFolder "Docs",
                // TempPath\Cache\Docs; local alone gives LocalPath\Docs.
                if (DestCount > 1)
                {
                    retStr = AppendBS(TempPath) + "Cache";
                    if (!string.IsNullOrEmpty(SubFolder))
                    {
                        retStr = AppendBS(retStr) + SubFolder;
                    }
                }
                else if (!string.IsNullOrEmpty(SubFolder))
                {
                    retStr = AppendBS(retStr) + SubFolder;
                }

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("getDestinationPathOnlyCompression - DestCount = " + DestCount.ToString(), (int)clsLog.LogLevels.Level_2, (int)clsLog.LogTypes.Backup);
                    clsLog.WriteLog("getDestinationPathOnlyCompression - Destination Location = " + retStr.ToString(), (int)clsLog.LogLevels.Level_2, (int)clsLog.LogTypes.Backup);
                }

                return retStr;
            }
            catch (Exception ex)
            {
                // On an exception the partly built retStr is returned, which may still be empty or
                // lack the SubFolder part.
                clsLog.WriteLog("Error in getDestinationPathOnlyCompression(), excp = " + ex.Message, (int)clsLog.LogLevels.Level_2, (int)clsLog.LogTypes.File);
                return retStr;
            }
        }

    }
}
