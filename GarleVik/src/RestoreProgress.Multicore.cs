/*
 * Runs one scheduling pass over cRestoreList: from shared completion flags, in-progress flags and
 * counters, it decides which download, apply-patch, decrypt and update work to start next. The
 * pass runs in a fixed order. It first picks base and patch downloads, then non-server downloads,
 * then applies a patch and promotes base files. After that it starts server downloads, recounts
 * errors and sets the thread count, and last it starts the decrypt, update and status passes. Each
 * item's Stage and bsStage values drive selection: the pass moves items forward by setting Stage,
 * and the worker methods it starts do the rest. When Manager.RUN_Via_SourceCode is true, most work
 * runs inline rather than on a new thread. thMain is overwritten at each launch, so it only refers
 * to the last thread started.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;

namespace GarleVik
{
    public partial class RestoreProgress : Form
    {
        /// <summary>
        /// Each block below is guarded by a flag or counter, so calling this repeatedly is what
        /// advances the restore; one call starts at most one batch of each kind.
        /// </summary>
        private void Process_Multicore_Data()
        {
            // An OutOfMemoryException anywhere in the pass only triggers a collection and ends the
            // pass; any other exception is logged and also ends it, so later steps are skipped for
            // this call.
            try
            {
                Manager.WriteLog("MC-P => START");

                // Turns off the counters timer at the start of the pass.
                tmrCounters.Enabled = false;
                // Reused as the result of several Count queries below.
                Int64 i = 0;

                // Reconnects before any download is chosen, so the batches below run against the
                // new connection.
                if (Global.RECONNECT_SERVER) Reconnect_Server();

                Manager.WriteLog("MC-P => BASE CHECK(S) - " + Parallel_Down_Completed_Base.ToString());

                // Base work is scheduled only when the previous base batch has finished and
                // patches exist.
                if (Parallel_Down_Completed_Base && Counters.PATCH_COUNT > 0)
                {
                    try
                    {
                        // Three tiers, tried in order. First come base files not yet started
                        // (bsStage 0, bsCatID > 0). Next come base files of patches that reached
                        // Stage 2 while their base is still below bsStage 2. Last, the patch files
                        // themselves below Stage 2 are retried. Every tier excludes items whose
                        // download already failed.
                        List<RestoreList> BaseCheck = cRestoreList.FindAll(item => item.Patch == 2 && item.bsCatID > 0 && item.bsStage == 0 && !item.bsDOWNLOAD_FAILED).ToList();
                        if (BaseCheck != null)
                        {
                            Manager.WriteLog("MC-P => BASE CHECK(C) - " + BaseCheck.Count);
                            if (BaseCheck.Count > 0)
                            {
                                // Lowering the flag before the loop means that if Parallel.ForEach
                                // throws, the assignment below never happens and the flag stays
                                // false.
                                Parallel_Down_Completed_Base = false;

                                // Parallel.ForEach blocks until every item has run, with at most 2
                                // Parallel_Download calls at once; true selects the base side of
                                // the item.
                                Parallel_Down_Completed_Base = Parallel.ForEach(BaseCheck, new ParallelOptions { MaxDegreeOfParallelism = 2 }, item => Parallel_Download(item, true)).IsCompleted;
                            }
                            else
                            {
                                BaseCheck = cRestoreList.FindAll(item => item.Patch == 2 && item.Stage >= 2 && item.bsStage < 2 && !item.bsDOWNLOAD_FAILED).ToList();
                                Manager.WriteLog("MC-P => BASE CHECK(C1) - " + BaseCheck.Count);
                                if (BaseCheck.Count > 0)
                                {
                                    Parallel_Down_Completed_Base = false;

                                    Parallel_Down_Completed_Base = Parallel.ForEach(BaseCheck, new ParallelOptions { MaxDegreeOfParallelism = 2 }, item => Parallel_Download(item, true)).IsCompleted;
                                }
                                else
                                {
                                    BaseCheck = cRestoreList.FindAll(item => item.Patch == 2 && item.Stage < 2 && !item.DOWNLOAD_FAILED).ToList();
                                    Manager.WriteLog("MC-P => PATCH RETRY - " + BaseCheck.Count);
                                    if (BaseCheck.Count > 0)
                                    {
                                        Parallel_Down_Completed_Base = false;

                                        // false here downloads the patch file itself rather than
                                        // its base.
                                        Parallel_Down_Completed_Base = Parallel.ForEach(BaseCheck, new ParallelOptions { MaxDegreeOfParallelism = 2 }, item => Parallel_Download(item, false)).IsCompleted;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(PMD => BASE CHECK) - " + ex.Message.ToString(), 0);
                    }
                }
                else if (Counters.PATCH_COUNT > 0)
                {
                    try
                    {
                        // When the base batch is not finished, the flag is re-raised only when
                        // pending base work is blocked by a password error.
                        i = cRestoreList.Count(item => item.bsStage == 0);
                        Manager.WriteLog("MC-P => BASE CHECK(S) - " + i);
                        if (i > 0)
                        {
                            // Compares the batch size with pending plus finished items; both
                            // branches apply the same rule and differ only in their log tag.
                            if (Counters.Batch_Count == (i + (Counters.Restore_Done_Count + Counters.Restore_Error_Count)))
                            {
                                i = cRestoreList.Count(item => item.bsStage == 0 && item.bsInvalidDecryptionPasswordException);
                                Manager.WriteLog("MC-P => BASE CHECK(S)(1) - " + i);
                                // Example: 3 items at bsStage 0, one with
                                // bsInvalidDecryptionPasswordException, gives i = 1, so the flag
                                // goes true and the next pass runs the base check again.
                                if (i > 0) Parallel_Down_Completed_Base = true;
                            }
                            else
                            {
                                i = cRestoreList.Count(item => item.bsStage == 0 && item.bsInvalidDecryptionPasswordException);
                                Manager.WriteLog("MC-P => BASE CHECK(S)(2) - " + i);
                                if (i > 0) Parallel_Down_Completed_Base = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(Process_Multicore_Data) - " + ex.Message.ToString(), 0);
                    }
                }

                Manager.WriteLog("MC-P => SQL-DIFF CHECK - " + Parallel_Down_Completed_Base.ToString());
                if (Parallel_Down_Completed_Base)
                {
                    try
                    {

                        // Dependent-file items whose base is still unstarted are fetched here with
                        // up to 10 concurrent downloads; this runs even when the patch branch
                        // above just finished a batch.
                        List<RestoreList> BaseCheck = cRestoreList.FindAll(item => item.HasDependentFile && item.bsCatID > 0 && item.bsStage == 0).ToList();
                        if (BaseCheck != null)
                        {
                            Manager.WriteLog("MC-P => SQL-BASE CHECK - " + BaseCheck.Count);
                            if (BaseCheck.Count > 0)
                            {
                                Parallel_Down_Completed_Base = false;

                                Parallel_Down_Completed_Base = Parallel.ForEach(BaseCheck, new ParallelOptions { MaxDegreeOfParallelism = 10 }, item => Parallel_Download(item, true)).IsCompleted;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(PMD => BASE CHECK) - " + ex.Message.ToString(), 0);
                    }
                }


                Manager.WriteLog("MC-P => CHECK(F) - " + Parallel_Down_Completed.ToString());
                if (Parallel_Down_Completed)
                {
                    // Runs only while fewer items than the batch size have finished or failed
                    // downloading.
                    if (Counters.Download_Done_Count + Counters.Download_Error_Count < Counters.Batch_Count)
                    {
                        // Picks items at Stage 0 that exist locally and have no download failure
                        // on either side; these go through Parallel_Download with up to 5 at once.
                        List<RestoreList> BaseCheck = cRestoreList.FindAll(item => item.Stage == 0 && item.Not_Exist_In_Local == false
                && item.DOWNLOAD_FAILED == false && item.bsDOWNLOAD_FAILED == false).ToList();
                        if (BaseCheck != null)
                        {
                            Manager.WriteLog("Items count(DP) - " + BaseCheck.Count);
                            if (BaseCheck.Count > 0)
                            {
                                Parallel_Down_Completed = false;

                                Parallel_Down_Completed = Parallel.ForEach(BaseCheck, new ParallelOptions { MaxDegreeOfParallelism = 5 }, item => Parallel_Download(item, false)).IsCompleted;
                            }
                        }
                    }
                }
                else
                {
                    try
                    {
                        // While a download batch is running, the flag is re-raised when every item
                        // is accounted for, or when a pending item hit a password error.
                        i = cRestoreList.Count(item => item.Stage == 0);
                        Manager.WriteLog("MC-P => CHECK(F) - " + i);
                        if (i > 0)
                        {
                            // Example: Batch_Count 10, done 6, errors 1, pending 3 gives 10 == 3 +
                            // 7, so the flag goes true whatever the password count is.
                            if (Counters.Batch_Count == (i + (Counters.Restore_Done_Count + Counters.Restore_Error_Count)))
                            {
                                i = cRestoreList.Count(item => item.Stage == 0 && item.InvalidDecryptionPasswordException);
                                Manager.WriteLog("MC-P => CHECK(F)(1) - " + i);
                                Parallel_Down_Completed = true;
                            }
                            else
                            {
                                i = cRestoreList.Count(item => item.Stage == 0 && item.InvalidDecryptionPasswordException);
                                Manager.WriteLog("MC-P => CHECK(F)(2) - " + i);
                                if (i > 0) Parallel_Down_Completed = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(Process_Multicore_Data) - " + ex.Message.ToString(), 0);
                    }
                }

                Manager.WriteLog("MC-P => AP - " + Filters.APPLYPATCH_IN_PROGRESS.ToString());
                // APPLYPATCH_IN_PROGRESS limits this pass to starting at most one patch
                // application; when a patch is launched, this method leaves the flag set.
                if (Counters.PATCH_COUNT > 0 && Filters.APPLYPATCH_IN_PROGRESS == false)
                {
                    Filters.APPLYPATCH_IN_PROGRESS = true;

                    // Only a patch item whose own side and base side have both reached stage 6
                    // qualifies.
                    RestoreList BB_Item = cRestoreList.FirstOrDefault(obj => obj.Patch == 2 && obj.Stage == 6 && obj.bsStage == 6);
                    if (BB_Item != null)
                    {
                        // Moving to Stage 7 before the launch keeps the next pass from picking the
                        // same item.
                        BB_Item.Stage = 7;
                        Manager.WriteLog("MC-P => AP - " + BB_Item.CatID);
                        if (!Manager.RUN_Via_SourceCode)
                        {
                            thMain = new Thread(() => Parallel_BB_ApplyPatch(BB_Item), Filters.MAX_STACK_SIZE);
                            thMain.Start();
                        }
                        else Parallel_BB_ApplyPatch(BB_Item);

                    }
                    else Filters.APPLYPATCH_IN_PROGRESS = false;
                }

                if (Counters.BASE_COUNT > 0)
                {
                    // Base files (Patch == 1) at Stage 6 that are linked to a patch through
                    // BBCatID move straight to Stage 8.
                    List<RestoreList> items = cRestoreList.FindAll(obj => obj.Patch == 1 && obj.Stage == 6 && obj.BBCatID > 0).ToList();
                    if (items != null)
                    {
                        if (items.Count > 0)
                        {
                            foreach (RestoreList item in items)
                            {
                                Manager.WriteLog("MC-P => RSBasefile(" + item.CatID + ") - Stage updated - 8");
                                item.Stage = 8;
                            }

                        }
                    }
                }

                // Server downloads are scheduled here only when neither RTYPE_DISK nor
                // RTYPE_SERVER is set.
                if (Filters.RTYPE_DISK || Filters.RTYPE_SERVER) { }
                else
                {
                    Manager.WriteLog("MC-P => DOWN - (" + Filters.DOWNLOAD_IN_PROGRESS.ToString() + " - " + Parallel_Down_Serv_Completed.ToString() + ")");
                    Manager.WriteLog("MC-Parallel_Down_Serv_Completed : " + Parallel_Down_Serv_Completed.ToString());
                    Manager.WriteLog("MC-DS DOWNLOAD_IN_PROGRESS : " + Filters.DOWNLOAD_IN_PROGRESS.ToString());
                    // The local flag takes up the shared completion flag only while it is false;
                    // once true it stays true until reset below.
                    if (!Parallel_Down_Serv_Completed) Parallel_Down_Serv_Completed = Filters.PARALLEL_DOWNLOAD_SERVER_COMPLETED;
                    Manager.WriteLog("PMD => DOWN CHECK - " + Parallel_Down_Serv_Completed.ToString());
                    // With multiple-session transfer, the in-progress flag is cleared, so a new
                    // batch can start without waiting for the previous one.
                    if (Filters.IsMultipleSessionTransfer) Filters.DOWNLOAD_IN_PROGRESS = false;
                    if (!Filters.DOWNLOAD_IN_PROGRESS && Parallel_Down_Serv_Completed)
                    {
                        Manager.WriteLog("MC-DOWN => START");
                        try
                        {
                            // Both completion flags are lowered and the in-progress flag is raised
                            // before the selection. They are set back only on the branches that
                            // find nothing to download, so an empty selection ends the server
                            // phase.
                            Filters.PARALLEL_DOWNLOAD_SERVER_COMPLETED = false;
                            Parallel_Down_Serv_Completed = false;
                            Manager.WriteLog("Parallel_Down_Serv_Completed(1) => " + Parallel_Down_Serv_Completed.ToString());
                            Filters.DOWNLOAD_IN_PROGRESS = true;
                            if (Counters.PATCH_COUNT > 0)
                            {
                                Manager.WriteLog("MC-DOWN-P => 1");
                                // The patch path first takes base sides not present locally that
                                // need the server, for patches at Stage 2 or above. Take caps each
                                // batch at parallel_download_collection_size items.
                                List<RestoreList> DownloadItems = cRestoreList.FindAll(obj => obj.bsNot_Exist_In_Local && obj.bsServer && obj.Stage >= 2 && obj.bsStage < 2 && !obj.bsDOWNLOAD_FAILED).Take(parallel_download_collection_size).ToList();
                                if (DownloadItems != null && DownloadItems.Count > 0)
                                {
                                    Manager.WriteLog("MC-DOWN-P COUNT => " + DownloadItems.Count);
                                    if (!Manager.RUN_Via_SourceCode)
                                    {
                                        Filters.DOWNLOAD_IN_PROGRESS = true;
                                        thMain = new Thread(() => Download_Server_N(DownloadItems, true), Filters.MAX_STACK_SIZE);
                                        thMain.Start();
                                    }
                                    else Download_Server_N(DownloadItems, true);
                                }
                                else
                                {
                                    Manager.WriteLog("MC-DOWN-P => 2");
                                    // With no base sides left, the patch files themselves that
                                    // still need the server are taken.
                                    DownloadItems = cRestoreList.FindAll(obj => obj.Not_Exist_In_Local && obj.Server && obj.Stage < 2 && !obj.DOWNLOAD_FAILED).Take(parallel_download_collection_size).ToList();
                                    if (DownloadItems != null && DownloadItems.Count > 0)
                                    {
                                        Manager.WriteLog("MC-DOWN-P COUNT => " + DownloadItems.Count);
                                        if (!Manager.RUN_Via_SourceCode)
                                        {
                                            Filters.DOWNLOAD_IN_PROGRESS = true;
                                            thMain = new Thread(() => Download_Server_N(DownloadItems, false), Filters.MAX_STACK_SIZE);
                                            thMain.Start();
                                        }
                                        else Download_Server_N(DownloadItems, false);
                                    }
                                    else
                                    {
                                        // Nothing remains for the server in either tier, so
                                        // failures are logged and the server phase is marked
                                        // complete.
                                        Log_Failed_Info();

                                        Filters.DOWNLOAD_IN_PROGRESS = false;
                                        Manager.WriteLog("Parallel_Down_Serv_Completed(2) => " + Parallel_Down_Serv_Completed.ToString());
                                        Parallel_Down_Serv_Completed = true;
                                    }
                                }
                            }
                            else
                            {
                                Manager.WriteLog("MC-DOWN => 3");
                                // Without patches, plain server downloads below Stage 2 come
                                // first, then the base sides of dependent-file items.
                                List<RestoreList> Items = cRestoreList.FindAll(item => item.Not_Exist_In_Local && item.Server && item.Stage < 2 && !item.DOWNLOAD_FAILED).Take(parallel_download_collection_size).ToList();
                                if (Items != null & Items.Count > 0)
                                {
                                    Manager.WriteLog("MC-DOWN COUNT => " + Items.Count);
                                    if (!Manager.RUN_Via_SourceCode)
                                    {
                                        Filters.DOWNLOAD_IN_PROGRESS = true;
                                        thMain = new Thread(() => Download_Server_N(Items, false), Filters.MAX_STACK_SIZE);
                                        thMain.Start();
                                    }
                                    else Download_Server_N(Items, false);
                                }
                                else
                                {
                                    // true passes these to Download_Server_N as base-side
                                    // downloads, the same as the patch tier above.
                                    List<RestoreList> SQLDiff_Items = cRestoreList.FindAll(obj => obj.bsNot_Exist_In_Local && obj.bsServer && obj.HasDependentFile && obj.Stage >= 2 && obj.bsStage < 2 && !obj.bsDOWNLOAD_FAILED).Take(parallel_download_collection_size).ToList();
                                    if (SQLDiff_Items != null && SQLDiff_Items.Count > 0)
                                    {
                                        Manager.WriteLog("MC-SQLDiff DOWN COUNT => " + SQLDiff_Items.Count);
                                        if (!Manager.RUN_Via_SourceCode)
                                        {
                                            Filters.DOWNLOAD_IN_PROGRESS = true;
                                            thMain = new Thread(() => Download_Server_N(SQLDiff_Items, true), Filters.MAX_STACK_SIZE);
                                            thMain.Start();
                                        }
                                        else Download_Server_N(SQLDiff_Items, true);
                                    }
                                    else
                                    {
                                        // Clearing both flags here lets a later pass see the
                                        // server phase as finished.
                                        Filters.DOWNLOAD_IN_PROGRESS = false;
                                        Manager.WriteLog("Parallel_Down_Serv_Completed(3) => " + Parallel_Down_Serv_Completed.ToString());
                                        Parallel_Down_Serv_Completed = true;
                                    }
                                }

                            }

                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp(Process_Multicore_Data) - " + ex.Message.ToString(), 0);
                        }
                        Manager.WriteLog("MC-DOWN => END");
                    }
                }

                // The restore error count is rebuilt only when download errors exceed it.
                if (Counters.Download_Error_Count > Counters.Restore_Error_Count)
                {
                    Manager.WriteLog("Error Counters(B) => (" + Counters.Download_Error_Count + " - " + Counters.Restore_Error_Count + ")");
                    try
                    {
                        // Counts items below Stage 12 with any failure flag on either side. If the
                        // count throws, the old value is kept.
                        Counters.Restore_Error_Count = cRestoreList.Count(item => item.Stage < 12 
                        && ((item.DOWNLOAD_FAILED || item.bsDOWNLOAD_FAILED || item.DECRYPT_FAILED || item.bsDECRYPT_FAILED || item.DECOMPESS_FAILED || item.bsDECOMPESS_FAILED
                        || item.DECOMPESSED_FILE_NOT_EXIST || item.BB_APPLYPATCH_FAILED || item.PLUGIN_RESTORE_FAILED || item.LONGPATH_RESTORE_FAILED) 
                        || item.RS_UNITE_FAILED));
                    }
                    catch { }
                    Manager.WriteLog("Error Counters(A) => (" + Counters.Download_Error_Count + " - " + Counters.Restore_Error_Count + ")");
                }

                // Exceptions from this call are ignored here. The second call at the end of the
                // pass is guarded only by the outer catch.
                try { Reset_Counters(3); }
                catch { }
                try {
                    // The retry routine forces a single thread. Otherwise, once no item is left at
                    // Stage 0, downloading is over and 3 extra threads are allowed. Example:
                    // configured 4 gives 7.
                    if (!Counters.RETRY_FAILED_ROUTINE)
                    {
                        if (cRestoreList.Count(item => item.Stage == 0) == 0)
                        {
                            // Lowering the flag stops the download block above from scheduling
                            // again in later passes.
                            Parallel_Down_Completed = false;
                            MULTICORE_MAX_THREAD_COUNT = (Filters.MULTICORE_MAX_THREAD_COUNT + 3);
                            Manager.WriteLog("DOWNLOAD COMPLETED. TC - " + MULTICORE_MAX_THREAD_COUNT);
                        }
                        else MULTICORE_MAX_THREAD_COUNT = Filters.MULTICORE_MAX_THREAD_COUNT;
                    }
                    else MULTICORE_MAX_THREAD_COUNT = 1;
                }
                catch { }

                Manager.WriteLog("MC-P => DCRP - " + Parallel_Dcrp_Completed.ToString());
                // The decrypt pass starts when either the whole-file or the split decrypt flag is
                // set.
                if (Parallel_Dcrp_Completed || Parallel_Dcrp_Completed_Split)
                {
                    if (!Manager.RUN_Via_SourceCode)
                    {
                        thMain = new Thread(() => Parallel_Decrypt(), Filters.MAX_STACK_SIZE);
                        thMain.Start();
                    }
                    else Parallel_Decrypt();
                }
                Manager.WriteLog("MC-P => SUCCESS - " + Parallel_UpdateUI_Completed.ToString());
                // The update pass starts after either the UI update or the plugin restore reports
                // completion.
                if (Parallel_UpdateUI_Completed || Parallel_Plugin_Restore_Completed)
                {
                    if (!Manager.RUN_Via_SourceCode)
                    {
                        thMain = new Thread(() => Parallel_Update(), Filters.MAX_STACK_SIZE);
                        thMain.Start();
                    }
                    else Parallel_Update();
                }
                Manager.WriteLog("MC-P => FAILED - " + Parallel_UpdateFailed_Completed.ToString());
                // The failed-item update also requires bSkipTempDBDelete.
                if (bSkipTempDBDelete && Parallel_UpdateFailed_Completed)
                {
                    if (!Manager.RUN_Via_SourceCode)
                    {
                        thMain = new Thread(() => Parallel_Update_Failed(), Filters.MAX_STACK_SIZE);
                        thMain.Start();
                    }
                    else Parallel_Update_Failed();
                }

                Manager.WriteLog("MC-P => END");
                try
                {
                    // Always runs on a new thread, even when RUN_Via_SourceCode is set, and a
                    // failure to start it is ignored.
                    thMain = new Thread(() => Update_Success_RStatus(), Filters.MAX_STACK_SIZE);
                    thMain.Start();
                }
                catch { }
                Reset_Counters(3);
            }
            catch(OutOfMemoryException)
            {
                // Forces a collection; the rest of this pass is abandoned and the next call starts
                // over.
                GC.Collect();
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Process_Multicore_Data) - " + ex.Message.ToString(), 0);
            }
        }
    }
}
