/*
 * Keeps two diagnostics and bookkeeping routines for the restore form, both driven by the shared
 * cRestoreList of restore items and the static Counters and Filters state. Log_Counters_Info
 * writes a snapshot to the log: pipeline flags, counters, per-stage counts of items, a per-BBCatID
 * breakdown, split chunk statuses, and blocks for dependent-file and patch items. It then clears
 * the download, decryption and decompression in-progress flags when no item remains in the
 * matching stage. Reset_Counters recomputes the per-run counters as overall totals plus what
 * cRestoreList shows now. It also moves items whose decompressed file is missing back to the
 * decompression stage, and finally clears bResetCounters.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data.SqlTypes;
using System.Diagnostics.Eventing;

using ADODB;

using Dart.PowerTCP.Ftp;

using Delimon.Win32.IO;

using RBSysLibNet82;

namespace GarleVik
{
    public partial class RestoreProgress : System.Windows.Forms.Form
    {
        /// <summary>
        /// Writes the snapshot only when items are not being fetched from the database and the
        /// restore is not paused. Besides logging, it may clear three in-progress flags, so calling
        /// it changes state.
        /// </summary>
        private void Log_Counters_Info()
        {
            int i = 0;

            try
            {
                long lCount = 0;

                #region -- Log Counters ------------
                // Pumps pending window messages before the long run of list queries that follows,
                // and again at the end, so the form can keep handling messages during the
                // snapshot.
                Application.DoEvents();

                i = RKey.LOG_LEVEL;
                // Every snapshot line below is written at level 0 through i. Only the entry marker
                // uses level 4, and the retry line after the guard uses level 3.
                i = 0;
                // Check for if not waiting to fetch items from db and not paused.
                if (!bFetchingItemsFromDB && !Filters.PAUSE_RESTORE)
                {
                    Manager.WriteLog("=> Log_Counters_Info()", 4);

                    Manager.WriteLog("----------------------------------------------", i);
                    // Each flag is logged only while it is true, so an idle pipeline writes no
                    // flag lines here. The same four flags are logged again after the counts.
                    if (Filters.DOWNLOAD_IN_PROGRESS) Manager.WriteLog("DOWNLOAD_IN_PROGRESS   => " + Filters.DOWNLOAD_IN_PROGRESS.ToString(), i);
                    if (Counters.DecryptionInProgress) Manager.WriteLog("DecryptionInProgress   => " + Counters.DecryptionInProgress.ToString(), i);
                    if (Counters.DecompressionInProgress) Manager.WriteLog("DecompressionInProgress=> " + Counters.DecompressionInProgress.ToString(), i);
                    if (Counters.RESTORE_IN_PROGRESS) Manager.WriteLog("(RESTORE_IN_PROGRESS)  => " + Counters.RESTORE_IN_PROGRESS.ToString(), i);

                    if (Counters.RETRY_FAILED_ROUTINE) Manager.WriteLog("(RETRY_FAILED_ROUTINE) => " + Counters.RETRY_FAILED_ROUTINE.ToString(), i);
                    // This completion flag is logged only while it is still false.
                    if (Parallel_Down_Serv_Completed == false) Manager.WriteLog("Parallel_Down_Serv_Completed => False", i);


                    // Batch_Count is always written, while the base and patch counts appear only
                    // when positive.
                    Manager.WriteLog("Batch_Count                 - " + Counters.Batch_Count, i);
                    if (Counters.BASE_COUNT > 0) Manager.WriteLog("BASE_COUNT                  - " + Counters.BASE_COUNT, i);
                    if (Counters.PATCH_COUNT > 0) Manager.WriteLog("PATCH_COUNT                 - " + Counters.PATCH_COUNT, i);

                    // An exception inside the per-category breakdown is discarded, so the counters
                    // and stage counts after it are still logged.
                    try
                    {
                        // The distinct list can contain 0 or negative ids. Those are left out of
                        // the R-SPLIT_COUNT line and out of the loop below.
                        List<long> BBCatIDs = cRestoreList.Select(item => item.BBCatID).Distinct().ToList();

                        if (BBCatIDs.Count > 0)
                        {
                            long lngBBCatCount = 0;
                            lngBBCatCount = BBCatIDs.Count(x => x > 0);
                            Manager.WriteLog("R-SPLIT_COUNT               - " + lngBBCatCount, i);
                            foreach (long lngBBCatID in BBCatIDs)
                            {
                                if (lngBBCatID > 0)
                                {
                                    long lngAllChunks = 0;
                                    long lngRestoreDone = 0;
                                    long lngInProgress = 0;
                                    long lngNotDone = 0;
                                    // Counts the category's chunks as follows: all of them, those
                                    // at stage 12 (done), those at stage 8 (restore in progress),
                                    // and those below stage 8.
                                    lngAllChunks = cRestoreList.Count(item => item.BBCatID == lngBBCatID);
                                    lngRestoreDone = cRestoreList.Count(item => item.BBCatID == lngBBCatID && item.Stage == (int)CATSTAGE.STAGE_12_RESTORE_DONE);
                                    lngInProgress = cRestoreList.Count(item => item.BBCatID == lngBBCatID && item.Stage == (int)CATSTAGE.STAGE_8_RESTORE_IN_PROGRESS);
                                    lngNotDone = cRestoreList.Count(item => item.BBCatID == lngBBCatID && item.Stage < (int)CATSTAGE.STAGE_8_RESTORE_IN_PROGRESS);

                                    lngAllChunks = cRestoreList.Count(item => item.BBCatID == lngBBCatID);
                                    // For example, if category 7 has 5 chunks, with 2 at stage 12,
                                    // 1 at stage 8 and 2 below stage 8, this writes "BBCatID(7) =>
                                    // (5/2) => InP => (1/2)". Chunks at other stages between 8 and
                                    // 12 appear only in the total.
                                    Manager.WriteLog("BBCatID("+lngBBCatID+") => (" + lngAllChunks + "/" + lngRestoreDone + ") => InP => (" + lngInProgress + "/" + lngNotDone + ")", i);

                                }
                            } // foreach (long lngBBCatID in BBCatIDs)
                        }

                    }
                    catch { }

                    // These counters are the values last stored by Reset_Counters, and each is
                    // logged only when positive.
                    if (Counters.Download_Done_Count > 0) Manager.WriteLog("Download_Done_Count         - " + Counters.Download_Done_Count, i);
                    if (Counters.Download_Error_Count > 0) Manager.WriteLog("Download_Error_Count        - " + Counters.Download_Error_Count, i);
                    if (Counters.Restore_Done_Count > 0) Manager.WriteLog("Restore_Done_Count          - " + Counters.Restore_Done_Count, i);
                    if (Counters.Restore_Error_Count > 0) Manager.WriteLog("Restore_Error_Count         - " + Counters.Restore_Error_Count, i);
                    if (Counters.Download_Done_Count_Overall > 0) Manager.WriteLog("Download_Done_Count_Overall - " + Counters.Download_Done_Count_Overall, i);
                    if (Counters.Restore_Done_Count_Overall > 0) Manager.WriteLog("Restore_Done_Count_Overall  - " + Counters.Restore_Done_Count_Overall, i);
                    if (Counters.Restore_Error_Count_Overall > 0) Manager.WriteLog("Restore_Error_Count_Overall  - " + Counters.Restore_Error_Count_Overall, i);
                    if (Counters.RES_Restore_Done_Count > 0) Manager.WriteLog("RES_Restore_Done_Count      - " + Counters.RES_Restore_Done_Count, i);
                    // These byte values have their own try, so a failure here does not skip the
                    // stage counts below.
                    try
                    {
                        if (Counters.Bytes_Restored > 0) Manager.WriteLog("Bytes_Restored              - " + Counters.Bytes_Restored, i);
                        if (Counters.Restore_Done_Count_Overall > 0) Manager.WriteLog("Bytes_Restored_Overall      - " + Counters.Bytes_Restored_Overall, i);
                        if (Counters.RES_Bytes_Restored > 0) Manager.WriteLog("RES_Bytes_Restored          - " + Counters.RES_Bytes_Restored, i);
                    }
                    catch { }
                    // Makes one pass over cRestoreList for each stage from 0 to 12, and writes a
                    // line only for stages that have items. For example, a list with 4 items at
                    // stage 2 and 6 at stage 12 gives just "(Stage = 2) => 4" and "(Stage = 12) =>
                    // 6".
                    lCount = cRestoreList.Count(item => item.Stage == (int)CATSTAGE.STAGE_0_INITIAL);
                    if (lCount > 0) Manager.WriteLog("(Stage = 0) => " + lCount, i);
                    lCount = cRestoreList.Count(item => item.Stage == (int)CATSTAGE.STAGE_1_DOWNLOAD_IN_PROGRESS);
                    if (lCount > 0) Manager.WriteLog("(Stage = 1) => " + lCount, i);
                    lCount = cRestoreList.Count(item => item.Stage == (int)CATSTAGE.STAGE_2_DOWNLOAD_DONE);
                    if (lCount > 0) Manager.WriteLog("(Stage = 2) => " + lCount, i);
                    lCount = cRestoreList.Count(item => item.Stage == (int)CATSTAGE.STAGE_3_DECRYPTION_IN_PROGRESS);
                    if (lCount > 0) Manager.WriteLog("(Stage = 3) => " + lCount, i);
                    lCount = cRestoreList.Count(item => item.Stage == (int)CATSTAGE.STAGE_4_DECRYPTION_DONE);
                    if (lCount > 0) Manager.WriteLog("(Stage = 4) => " + lCount, i);
                    lCount = cRestoreList.Count(item => item.Stage == (int)CATSTAGE.STAGE_5_DECOMPRESSION_IN_PROGRESS);
                    if (lCount > 0) Manager.WriteLog("(Stage = 5) => " + lCount, i);
                    lCount = cRestoreList.Count(item => item.Stage == (int)CATSTAGE.STAGE_6_DECOMPRESSION_DONE);
                    if (lCount > 0) Manager.WriteLog("(Stage = 6) => " + lCount, i);
                    lCount = cRestoreList.Count(item => item.Stage == (int)CATSTAGE.STAGE_7_GENERIC_FILE_RESTORE_IN_PROGRESS);
                    if (lCount > 0) Manager.WriteLog("(Stage = 7) => " + lCount, i);
                    lCount = cRestoreList.Count(item => item.Stage == (int)CATSTAGE.STAGE_8_RESTORE_IN_PROGRESS);
                    if (lCount > 0) Manager.WriteLog("(Stage = 8) => " + lCount, i);
                    lCount = cRestoreList.Count(item => item.Stage == (int)CATSTAGE.STAGE_9_PLUGIN_RESTORE_IN_PROGRESS);
                    if (lCount > 0) Manager.WriteLog("(Stage = 9) => " + lCount, i);
                    lCount = cRestoreList.Count(item => item.Stage == (int)CATSTAGE.STAGE_10_PLUGIN_RESTORE_DONE);
                    if (lCount > 0) Manager.WriteLog("(Stage = 10) => " + lCount, i);
                    lCount = cRestoreList.Count(item => item.Stage == (int)CATSTAGE.STAGE_11_PLUGIN_RESTORE_FAILED);
                    if (lCount > 0) Manager.WriteLog("(Stage = 11) => " + lCount, i);
                    lCount = cRestoreList.Count(item => item.Stage == (int)CATSTAGE.STAGE_12_RESTORE_DONE);
                    if (lCount > 0) Manager.WriteLog("(Stage = 12) => " + lCount, i);
                    // A failure flag is counted only while the item's Stage is still below the
                    // stage that marks that step done. An item that later got past the step is no
                    // longer counted, even if its flag is still set.
                    lCount = cRestoreList.Count(item => item.DOWNLOAD_FAILED == true && item.Stage < (int)CATSTAGE.STAGE_2_DOWNLOAD_DONE);
                    if (lCount > 0) Manager.WriteLog("(DOWNLOAD_FAILED)  => " + lCount, i);
                    lCount = cRestoreList.Count(item => item.DECRYPT_FAILED == true && item.Stage < (int)CATSTAGE.STAGE_4_DECRYPTION_DONE);
                    if (lCount > 0) Manager.WriteLog("(DECRYPT_FAILED)  => " + lCount, i);
                    lCount = cRestoreList.Count(item => item.DECOMPESS_FAILED == true && item.Stage < (int)CATSTAGE.STAGE_6_DECOMPRESSION_DONE);
                    if (lCount > 0) Manager.WriteLog("(DECOMPESS_FAILED)  => " + lCount, i);
                    // Missing decompressed files are counted at any stage. When there are any,
                    // each item is then listed with its CatID, stage and DCMP_DEST path.
                    lCount = cRestoreList.Count(item => item.DECOMPESSED_FILE_NOT_EXIST == true);
                    if (lCount > 0)
                    {
                        Manager.WriteLog("(DECOMPESSED_FILE_NOT_EXIST)  => " + lCount, i);
                        try
                        {
                            // The listing has its own try, so an error while formatting an item
                            // ends only the listing and not the rest of the snapshot.
                            List<RestoreList> notExistitems = cRestoreList.FindAll(item => item.DECOMPESSED_FILE_NOT_EXIST == true).ToList();
                            if(notExistitems.Count > 0)
                            {
                                foreach (var item in notExistitems)
                                {
                                    Manager.WriteLog("DCMP FileNotExist => " +item.CatID + " => [S : "+item.Stage+"] => " + item.DCMP_DEST, i);
                                }
                            }
                        }
                        catch
                        {
                        }

                    }
                        // Plugin failures count only for items not yet at stage 12.
                        lCount = cRestoreList.Count(item => item.PLUGIN_RESTORE_FAILED == true && item.Stage < (int)CATSTAGE.STAGE_12_RESTORE_DONE);
                    if (lCount > 0) Manager.WriteLog("(PLUGIN_RESTORE_FAILED)  => " + lCount, i);
                    if (Filters.DOWNLOAD_IN_PROGRESS) Manager.WriteLog("DOWNLOAD_IN_PROGRESS   => " + Filters.DOWNLOAD_IN_PROGRESS.ToString(), i);
                    if (Counters.DecryptionInProgress) Manager.WriteLog("DecryptionInProgress   => " + Counters.DecryptionInProgress.ToString(), i);
                    if (Counters.DecompressionInProgress) Manager.WriteLog("DecompressionInProgress=> " + Counters.DecompressionInProgress.ToString(), i);
                    if (Counters.RESTORE_IN_PROGRESS) Manager.WriteLog("(RESTORE_IN_PROGRESS)  => " + Counters.RESTORE_IN_PROGRESS.ToString(), i);

                    // The split section appears only when SplitRestoreList has entries. An item in
                    // cRestoreList counts as split if either Split or bsSplit is set.
                    if (SplitRestoreList.Count > 0)
                    {
                        lCount = cRestoreList.Count(item => item.Split == true || item.bsSplit == true);
                        if (lCount > 0) Manager.WriteLog("(Split Count) => " + lCount, i);
                        // A value above stage 5 means decompression has finished, that is, stage 6
                        // or later.
                        lCount = cRestoreList.Count(item => (item.Split == true || item.bsSplit == true) && item.Stage > (int)CATSTAGE.STAGE_5_DECOMPRESSION_IN_PROGRESS);
                        if (lCount > 0) Manager.WriteLog("(Split > 5) => " + lCount, i);

                        lCount = SplitRestoreList.Count;
                        if (lCount > 0) Manager.WriteLog("(Chunks Count) => " + lCount, i);
                        // Only RStatus values 1 through 6 are tallied. Chunks with any other
                        // status count toward the chunk total only.
                        lCount = SplitRestoreList.Count(item => item.RStatus == 1);
                        if (lCount > 0) Manager.WriteLog("(RStatus = 1) => " + lCount, i);
                        lCount = SplitRestoreList.Count(item => item.RStatus == 2);
                        if (lCount > 0) Manager.WriteLog("(RStatus = 2) => " + lCount, i);
                        lCount = SplitRestoreList.Count(item => item.RStatus == 3);
                        if (lCount > 0) Manager.WriteLog("(RStatus = 3) => " + lCount, i);
                        lCount = SplitRestoreList.Count(item => item.RStatus == 4);
                        if (lCount > 0) Manager.WriteLog("(RStatus = 4) => " + lCount, i);
                        lCount = SplitRestoreList.Count(item => item.RStatus == 5);
                        if (lCount > 0) Manager.WriteLog("(RStatus = 5) => " + lCount, i);
                        lCount = SplitRestoreList.Count(item => item.RStatus == 6);
                        if (lCount > 0) Manager.WriteLog("(RStatus = 6) => " + lCount, i);
                    }

                    long lngCount = 0;
                    // Items with HasDependentFile are reported under the SQLDifferential label.
                    // This line is written even when the count is 0, but the detail block below
                    // appears only when it is positive.
                    lngCount = cRestoreList.Count(item => item.HasDependentFile == true);
                    Manager.WriteLog("(SQLDifferential) => " + lngCount, i);

                    if ( lngCount > 0 )
                    {
                        lngCount = cRestoreList.Count(item => item.HasDependentFile == true && item.bsStage == 0);
                        if (lngCount > 0) Manager.WriteLog("(SD-bsStage = 0) => " + lngCount, i);
                        lngCount = cRestoreList.Count(item => item.HasDependentFile == true && item.bsStage == 1);
                        if (lngCount > 0) Manager.WriteLog("((SD-bsStage = 1) => " + lngCount, i);
                        lngCount = cRestoreList.Count(item => item.HasDependentFile == true && item.bsStage == 2);
                        if (lngCount > 0) Manager.WriteLog("((SD-bsStage = 2) => " + lngCount, i);
                        lngCount = cRestoreList.Count(item => item.HasDependentFile == true && item.bsStage == 3);
                        if (lngCount > 0) Manager.WriteLog("((SD-bsStage = 3) => " + lngCount, i);
                        lngCount = cRestoreList.Count(item => item.HasDependentFile == true && item.bsStage == 4);
                        if (lngCount > 0) Manager.WriteLog("((SD-bsStage = 4) => " + lngCount, i);
                        lngCount = cRestoreList.Count(item => item.HasDependentFile == true && item.bsStage == 5);
                        if (lngCount > 0) Manager.WriteLog("((SD-bsStage = 5) => " + lngCount, i);
                        // bsStage 6 is counted only while the item's own Stage is at most 6
                        // (decompression done). Items that have moved past that point are left
                        // out.
                        lngCount = cRestoreList.Count(item => item.HasDependentFile == true && item.bsStage == 6 && item.Stage <= (int)CATSTAGE.STAGE_6_DECOMPRESSION_DONE);
                        if (lngCount > 0) Manager.WriteLog("((SD-bsStage = 6) => " + lngCount, i);

                        // These dependent-file failure counts look at the bs flags alone, at any
                        // stage.
                        lngCount = cRestoreList.Count(item => item.HasDependentFile == true && item.bsDOWNLOAD_FAILED == true);
                        if (lngCount > 0) Manager.WriteLog("((SD-bsDOWNLOAD_FAILED)  => " + lngCount, i);
                        lngCount = cRestoreList.Count(item => item.HasDependentFile == true && item.bsDECRYPT_FAILED == true);
                        if (lngCount > 0) Manager.WriteLog("((SD-bsDECRYPT_FAILED)  => " + lngCount, i);
                        lngCount = cRestoreList.Count(item => item.HasDependentFile == true && item.bsDECOMPESS_FAILED == true);
                        if (lngCount > 0) Manager.WriteLog("((SD-bsDECOMPESS_FAILED)  => " + lngCount, i);
                        Manager.WriteLog("                      ", i);
                    }

                    // The patch block is entered on the PATCH_COUNT counter, but inside it only
                    // items with Patch equal to 2 are counted.
                    if ( Counters.PATCH_COUNT > 0)
                    {
                        lngCount = cRestoreList.Count(item => item.Patch == 2 && item.bsStage == 0);
                        if (lngCount > 0) Manager.WriteLog("(bsStage = 0) => " + lngCount, i);
                        lngCount = cRestoreList.Count(item => item.Patch == 2 && item.bsStage == 1);
                        if (lngCount > 0)
                        {
                            Manager.WriteLog("(bsStage = 1) => " + lngCount, i);
                        }
                        lngCount = cRestoreList.Count(item => item.Patch == 2 && item.bsStage == 2);
                        if (lngCount > 0) Manager.WriteLog("(bsStage = 2) => " + lngCount, i);
                        lngCount = cRestoreList.Count(item => item.Patch == 2 && item.bsStage == 3);
                        if (lngCount > 0) Manager.WriteLog("(bsStage = 3) => " + lngCount, i);
                        lngCount = cRestoreList.Count(item => item.Patch == 2 && item.bsStage == 4);
                        if (lngCount > 0) Manager.WriteLog("(bsStage = 4) => " + lngCount, i);
                        lngCount = cRestoreList.Count(item => item.Patch == 2 && item.bsStage == 5);
                        if (lngCount > 0) Manager.WriteLog("(bsStage = 5) => " + lngCount, i);
                        // As in the dependent-file block, bsStage 6 counts only while the main
                        // Stage has not passed 6.
                        lngCount = cRestoreList.Count(item => item.Patch == 2 && item.bsStage == 6 && item.Stage <= (int)CATSTAGE.STAGE_6_DECOMPRESSION_DONE);
                        if (lngCount > 0) Manager.WriteLog("(bsStage = 6) => " + lngCount, i);
                        if (Filters.APPLYPATCH_IN_PROGRESS) Manager.WriteLog("(APPLYPATCH_IN_PROGRESS) => " + Filters.APPLYPATCH_IN_PROGRESS.ToString(), i);

                        lngCount = cRestoreList.Count(item => item.Patch == 2 && item.bsDOWNLOAD_FAILED == true);
                        if (lngCount > 0) Manager.WriteLog("(bsDOWNLOAD_FAILED)  => " + lngCount, i);
                        lngCount = cRestoreList.Count(item => item.Patch == 2 && item.bsDECRYPT_FAILED == true);
                        if (lngCount > 0) Manager.WriteLog("(bsDECRYPT_FAILED)  => " + lngCount, i);
                        lngCount = cRestoreList.Count(item => item.Patch == 2 && item.bsDECOMPESS_FAILED == true);
                        if (lngCount > 0) Manager.WriteLog("(bsDECOMPESS_FAILED)  => " + lngCount, i);
                        // Patch-apply failures are counted at any stage.
                        lngCount = cRestoreList.Count(item => item.Patch == 2 && item.BB_APPLYPATCH_FAILED == true);
                        if (lngCount > 0) Manager.WriteLog("(BB_APPLYPATCH_FAILED)  => " + lngCount, i);
                        // A blank line closes the block so it stands apart in the log.
                        Manager.WriteLog("                      ", i);
                    }

                    // Because && binds tighter than ||, this counts items whose main stage is
                    // download in progress without a download failure, or whose bsStage is
                    // download in progress without a bs download failure. For example, a single
                    // item at stage 1 with DOWNLOAD_FAILED set and bsStage 0 gives 0, which clears
                    // the flag.
                    lngCount = cRestoreList.Count(item => item.Stage == (int)CATSTAGE.STAGE_1_DOWNLOAD_IN_PROGRESS && item.DOWNLOAD_FAILED == false || (item.bsStage == (int)CATSTAGE.STAGE_1_DOWNLOAD_IN_PROGRESS && item.bsDOWNLOAD_FAILED == false));
                    // Flags are only ever cleared here, never set. Because this sits inside the
                    // guard, nothing is cleared while items are being fetched or while the restore
                    // is paused.
                    if (lngCount == 0) Filters.DOWNLOAD_IN_PROGRESS = false;
                    // Decryption uses the same rule: the flag stays set only while a non-failed
                    // item or bs part is at stage 3.
                    lngCount = cRestoreList.Count(item => item.Stage == (int)CATSTAGE.STAGE_3_DECRYPTION_IN_PROGRESS && item.DECRYPT_FAILED == false || (item.bsStage == (int)CATSTAGE.STAGE_3_DECRYPTION_IN_PROGRESS && item.bsDECRYPT_FAILED == false));
                    if (lngCount == 0) Counters.DecryptionInProgress = false;
                    // Decompression uses the same rule, keyed on stage 5 and the decompress
                    // failure flags.
                    lngCount = cRestoreList.Count(item => item.Stage == (int)CATSTAGE.STAGE_5_DECOMPRESSION_IN_PROGRESS && item.DECOMPESS_FAILED == false || (item.bsStage == (int)CATSTAGE.STAGE_5_DECOMPRESSION_IN_PROGRESS && item.bsDECOMPESS_FAILED == false));
                    if (lngCount == 0) Counters.DecompressionInProgress = false;

                    Manager.WriteLog("**********************************************", i);
                    Application.DoEvents();
                }
                #endregion -- Log Counters ------------

                // This line sits outside the guard, so the retry state is logged at level 3 even
                // while fetching or paused.
                if (Counters.RETRY_FAILED_ROUTINE) Manager.WriteLog("RETRY_FAILED_ROUTINE : " + Counters.RETRY_FAILED_ROUTINE.ToString(), 3);
            }
            catch (StackOverflowException)
            {
                // For these two exception types a short tag is logged and Force_Resume is called.
                // Any other exception is logged with its message at level 0, with no resume.
                Manager.WriteLog("Excp(SOE)(LCI)");
                Force_Resume();
            }
            catch (System.OutOfMemoryException)
            {
                Manager.WriteLog("Excp(OME)(LCI)");
                Force_Resume();
            }
            catch (System.Exception exc)
            {
                Manager.WriteLog("Excp(Log_Counters_Info) - " + exc.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Rebuilds the per-run counters from cRestoreList. Each counter that sums over runs takes
        /// the matching Overall total and adds what the current list shows.
        /// </summary>
        private void Reset_Counters(int iLogLevel)
        {
            try
            {
                long lngDownloadDoneCount = 0;
                long lngRestoreErrorCount = 0;
                long lngRestoreDoneCount = 0;
                double dblBytesRestored = 0;

                iLogLevel = RKey.LOG_LEVEL;

                #region -- Counters Update  ------------
                // Each counter has its own try, so if one query throws, that counter keeps its
                // previous value and the others are still updated.
                try
                {
                    // An item counts as downloaded only when both Stage and bsStage are past stage
                    // 1. For example, with an overall total of 100, 3 items at stage 2 with
                    // bsStage 2, and 1 item at stage 2 with bsStage 0, the result is 103.
                    lngDownloadDoneCount = Counters.Download_Done_Count_Overall + cRestoreList.Count(item =>item.Stage > (int)CATSTAGE.STAGE_1_DOWNLOAD_IN_PROGRESS && item.bsStage > (int)CATSTAGE.STAGE_1_DOWNLOAD_IN_PROGRESS);
                    Counters.Download_Done_Count = lngDownloadDoneCount;
                }
                catch
                {

                }
                try
                {
                    // Counts unfinished items (below stage 12) that have any of the eleven failure
                    // flags set. An item with several flags counts once, and the result is not
                    // added to any overall total.
                    lngRestoreErrorCount = cRestoreList.Count(item => item.Stage < (int)CATSTAGE.STAGE_12_RESTORE_DONE && (item.DOWNLOAD_FAILED == true || item.bsDOWNLOAD_FAILED == true || item.DECRYPT_FAILED == true || item.bsDECRYPT_FAILED == true || item.DECOMPESS_FAILED == true || item.bsDECOMPESS_FAILED == true || item.DECOMPESSED_FILE_NOT_EXIST == true || item.BB_APPLYPATCH_FAILED == true || item.PLUGIN_RESTORE_FAILED == true || item.LONGPATH_RESTORE_FAILED == true || item.RS_UNITE_FAILED == true));
                    Counters.Restore_Error_Count = (int)lngRestoreErrorCount;
                }
                catch
                {
                }
                try
                {
                    // Download errors use either download flag, at any stage, and count only the
                    // current list. The variable from the previous step is reused here.
                    lngRestoreErrorCount = cRestoreList.Count(item => item.DOWNLOAD_FAILED == true || item.bsDOWNLOAD_FAILED == true);
                    Counters.Download_Error_Count = (int)lngRestoreErrorCount;
                }
                catch
                {
                }
                try
                {
                    // Adds the OrigSize of every stage-12 item to the overall bytes. Unlike the
                    // done count below, items flagged DECOMPESSED_FILE_NOT_EXIST are not left out
                    // of this sum.
                    dblBytesRestored = Counters.Bytes_Restored_Overall + cRestoreList.Where(item => item.Stage == (int)CATSTAGE.STAGE_12_RESTORE_DONE).Sum(item => item.OrigSize);
                    Counters.Bytes_Restored = dblBytesRestored;
                }
                catch
                {
                }
                try
                {
                    // For example, with an overall total of 50 and 8 items at stage 12, 2 of them
                    // flagged as missing their decompressed file, the result is 56.
                    lngRestoreDoneCount = Counters.Restore_Done_Count_Overall + cRestoreList.Count(item => item.Stage == (int)CATSTAGE.STAGE_12_RESTORE_DONE && item.DECOMPESSED_FILE_NOT_EXIST == false);
                    Counters.Restore_Done_Count = lngRestoreDoneCount;
                }
                catch
                {
                }
                try
                {
                    // This runs after the counters, so this call's counts still see the old
                    // stages. On later calls, moved items no longer count as done or in the byte
                    // sum. While still flagged, they count in Restore_Error_Count because stage 5
                    // is below 12.
                    List<RestoreList> notExistitems = cRestoreList.FindAll(obj => obj.Stage != (int)CATSTAGE.STAGE_5_DECOMPRESSION_IN_PROGRESS && obj.DECOMPESSED_FILE_NOT_EXIST == true).ToList();
                    if (notExistitems.Count > 0)
                    {
                       foreach (var obj in notExistitems)
                        {
                            // Only the stage changes here. The missing-file flag stays set, so
                            // Log_Counters_Info keeps listing these items.
                            obj.Stage = (int)CATSTAGE.STAGE_5_DECOMPRESSION_IN_PROGRESS;
                        }
                    }
                }
                catch
                {
                }
                #endregion -- Counters Update -------------
            }
            catch (System.Exception exc)
            {
                Manager.WriteLog("Excp(Reset_Counters) - " + exc.Message.ToString(), 0);
            }
            // This sits outside the try, so the reset request is cleared even when an exception
            // was logged.
            bResetCounters = false;
        }
    }
}
