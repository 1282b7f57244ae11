/*
 * Runs the download side of a restore batch. Session_Download makes one scheduling pass over
 * cRestoreList. Guarded by completion flags, it runs Parallel_Download over chosen items for base
 * parts, SQL-dependent parts and ordinary files, then hands server-only items to
 * Download_Server_N. Parallel_Download takes one item, either its main file or its base part when
 * bBase is true, through local lookups. It leaves the item found, failed or marked for a server
 * fetch, using the Stage, bsStage and Not_Exist_In_Local flags that later passes query.
 * Download_Routine_Normal starts decryption of base parts that are ready, and Reconnect_Server
 * refreshes FTP connection settings.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Linq.Expressions;

namespace GarleVik
{
    public partial class RestoreProgress: Form
    {
        #region Download & Restore

        /// <summary>
        /// Each section has its own flag, so a section starts new work only after its previous
        /// Parallel.ForEach has returned. The sections run in order: base, SQL-dependent, files,
        /// server, error count. Because ForEach blocks, the base and SQL sections can both run to
        /// the end within one call. An exception that escapes a section is swallowed by the outer
        /// catch, and Reset_Counters(0) still runs in finally.
        /// </summary>
        private void Session_Download()
        {
            try
            { 
                Manager.WriteLog("Session_Download()", 3);

                #region "Connectivity & Download"

                #region "BASE"
                Manager.WriteLog("SD-P => BASE CHECK(S) - " + Parallel_Down_Completed_Base.ToString());
                
                // Base work applies only when the batch has patch items (PATCH_COUNT > 0) and the
                // last base pass has finished. Otherwise the else-if below decides whether the
                // flag may be set again.
                if (Parallel_Down_Completed_Base && Counters.PATCH_COUNT > 0L)
                {
                    try
                    {
                        // First tier: Patch == 2 items whose base part has a known bsCatID, has
                        // not started (bsStage 0) and is not marked failed.
                        List<RestoreList> myItems = (from a in cRestoreList where a.Patch == 2 && a.bsCatID > 0 && a.bsStage == 0 && !a.bsDOWNLOAD_FAILED select a).ToList();

                        if (myItems != null)
                        {
                            Manager.WriteLog("SD-P => BASE CHECK(C) - " + myItems.Count);

                            if (myItems.Count > 0)
                            {
                                // The flag is cleared before the loop. If ForEach throws, body
                                // exceptions surface as an AggregateException caught below, the
                                // assignment is skipped and the flag stays false. Only the else-if
                                // branch on a later pass can then set it back to true.
                                Parallel_Down_Completed_Base = false;
                                // At most two base parts are processed at once, and the call
                                // blocks until every selected item has been handled.
                                Parallel_Down_Completed_Base = Parallel.ForEach(myItems, new ParallelOptions { MaxDegreeOfParallelism = 2 }, delegate(RestoreList item) { Parallel_Download(item, true); }).IsCompleted;
                            }
                            else
                            {
                                // Second tier, reached only when the first finds nothing: base
                                // parts of items whose main file has reached Stage 2 or beyond
                                // while the base part is still below bsStage 2.
                                myItems = (from a in cRestoreList where a.Patch == 2 && a.Stage >= 2 && a.bsStage < 2 && !a.bsDOWNLOAD_FAILED select a).ToList(); // For retry manual patch

                                Manager.WriteLog("SD-P => BASE CHECK(C1) - " + myItems.Count);

                                if (myItems.Count > 0)
                                {
                                    Parallel_Down_Completed_Base = false;
                                    Parallel_Down_Completed_Base = Parallel.ForEach(myItems, new ParallelOptions { MaxDegreeOfParallelism = 2 }, delegate(RestoreList item) { Parallel_Download(item, true); }).IsCompleted;
                                }
                                else
                                {
                                    // Third tier: patch items whose own Stage is still below 2 and
                                    // whose main file has not failed. They are run again with
                                    // bBase false, so the main file and not the base part is
                                    // processed.
                                    myItems = (from a in cRestoreList where a.Patch == 2 && a.Stage < 2 && !a.DOWNLOAD_FAILED select a).ToList(); // For auto retry(PATCH)

                                    Manager.WriteLog("SD-P => PATCH RETRY - " + myItems.Count);

                                    if (myItems.Count > 0)
                                    {
                                        Parallel_Down_Completed_Base = false;
                                        // Same clear-then-assign pattern. With bBase false,
                                        // Parallel_Download works on Stage rather than bsStage.
                                        Parallel_Down_Completed_Base = Parallel.ForEach(myItems, new ParallelOptions { MaxDegreeOfParallelism = 2 }, delegate(RestoreList item) { Parallel_Download(item, false); }).IsCompleted;
                                    }
                                }
                            }


                        }
                    }
                    catch (Exception ex) { Manager.WriteLog("Excp(SD => BASE CHECK) - " + ex.Message.ToString()); }
                }
                else if (Counters.PATCH_COUNT > 0L)
                {
                    try
                    {
                        // Counts base parts that have not started across the whole list, not only
                        // Patch == 2 items.
                        long cnt = cRestoreList.Count((RestoreList item) => item.bsStage == 0);
                        Manager.WriteLog("SD-P => BASE CHECK(S) - " + cnt);

                        if (cnt > 0)
                        {
                            // Example: Batch_Count 10, 3 items at bsStage 0, 5 restored and 2
                            // restore errors gives 3 + 7 = 10. So every item not yet finished is
                            // one whose base part never started.
                            if (Counters.Batch_Count == cnt + (Counters.Restore_Done_Count + Counters.Restore_Error_Count))
                            {
                                // The flag is set again only when at least one of those unstarted
                                // base parts hit an invalid decryption password, so the next pass
                                // can select work. Otherwise it stays false.
                                cnt = cRestoreList.Count((RestoreList item) => item.bsStage == 0 && item.bsInvalidDecryptionPasswordException);
                                Manager.WriteLog("SD-P => BASE CHECK(S)(1) - " + cnt);

                                if (cnt > 0)
                                    Parallel_Down_Completed_Base = true;
                            }
                            else
                            {
                                // Same rule when the counts do not add up to the batch size.
                                cnt = cRestoreList.Count((RestoreList item) => item.bsStage == 0 && item.bsInvalidDecryptionPasswordException);
                                Manager.WriteLog("SD-P => BASE CHECK(S)(2) - " + cnt);

                                if (cnt > 0)
                                    Parallel_Down_Completed_Base = true;
                            }
                        }
                    }
                    catch (Exception ex) { Manager.WriteLog("Excp(Session_Download) - " + ex.Message.ToString()); }
                }
                #endregion

                #region "SQL-DIFF"
                Manager.WriteLog("SD-P => SQL-DIFF CHECK - " + Parallel_Down_Completed_Base.ToString());
                // Runs right after the base section. A flag just set by a finished base ForEach
                // therefore lets the SQL-dependent pass start in the same call.
                if (Parallel_Down_Completed_Base)
                {
                    try
                    {
                        // Items with a dependent file whose base CatID is known and whose base
                        // part has not started. Unlike the base tiers, Patch and bsDOWNLOAD_FAILED
                        // are not checked here.
                        List<RestoreList> myItems = (from a in cRestoreList where a.HasDependentFile && a.bsCatID > 0 && a.bsStage == 0 select a).ToList();

                        if (myItems != null)
                        {
                            Manager.WriteLog("SD-P => SQL-BASE CHECK - " + myItems.Count);

                            if (myItems.Count > 0)
                            {
                                Parallel_Down_Completed_Base = false;
                                // Allows up to 10 workers at once, more than the base and file
                                // sections, with the same clear-then-assign pattern.
                                Parallel_Down_Completed_Base = Parallel.ForEach(myItems, new ParallelOptions { MaxDegreeOfParallelism = 10 }, delegate(RestoreList item) { Parallel_Download(item, true); }).IsCompleted;
                            }
                        }

                    }
                    catch (Exception ex) { Manager.WriteLog("Excp(SD => BASE CHECK) - " + ex.Message.ToString()); }
                }
                #endregion

                #region "FILES"
                Manager.WriteLog("SD-P => CHECK(F) - " + Parallel_Down_Completed.ToString());
                if (Parallel_Down_Completed)
                {
                    // Looks for work only while finished plus failed downloads are below the batch
                    // size. Example: Batch_Count 50 with 40 done and 3 errors gives 43 < 50, so
                    // the query runs; at 47 + 3 = 50 the section does nothing.
                    if (Counters.Download_Done_Count + Counters.Download_Error_Count < Counters.Batch_Count)
                    {
                        // Items that have not started, are not already marked for a server fetch,
                        // and have no failure on either part.
                        List<RestoreList> myItems = (from a in cRestoreList where a.Stage == 0 && !a.Not_Exist_In_Local && !a.DOWNLOAD_FAILED && !a.bsDOWNLOAD_FAILED select a).ToList();

                        if (myItems != null)
                        {
                            Manager.WriteLog("Items count(DP) - " + myItems.Count);

                            if (myItems.Count > 0)
                            {
                                Parallel_Down_Completed = false;
                                // Up to 5 workers at once, each taking the main-file path (bBase
                                // false).
                                Parallel_Down_Completed = Parallel.ForEach(myItems, new ParallelOptions { MaxDegreeOfParallelism = 5 }, delegate(RestoreList item) { Parallel_Download(item, false); }).IsCompleted;
                            }
                        }
                    }
                }
                else
                {
                    try
                    {
                        // With the flag false, counts items whose main file has not started, to
                        // decide whether the flag may be set again.
                        long cnt = cRestoreList.Count((RestoreList item) => item.Stage == 0);
                        Manager.WriteLog("MC-P => CHECK(F) - " + cnt);

                        if (cnt > 0)
                        {
                            // When those unstarted items plus restored and restore-error items
                            // equal the batch size, the flag is set to true. The password count
                            // found here is only logged.
                            if (Counters.Batch_Count == cnt + (Counters.Restore_Done_Count + Counters.Restore_Error_Count))
                            {
                                cnt = cRestoreList.Count((RestoreList item) => item.Stage == 0 && item.InvalidDecryptionPasswordException);
                                Manager.WriteLog("SD-P => CHECK(F)(1) - " + cnt);

                                Parallel_Down_Completed = true;
                            }
                            else
                            {
                                // Otherwise the flag is set to true only if some unstarted item
                                // failed with an invalid decryption password.
                                cnt = cRestoreList.Count((RestoreList item) => item.Stage == 0 && item.InvalidDecryptionPasswordException);
                                Manager.WriteLog("SD-P => CHECK(F)(2) - " + cnt);

                                if (cnt > 0)
                                    Parallel_Down_Completed = true;
                            }
                        }
                    }
                    catch (Exception ex) { Manager.WriteLog("Excp(Session_Download) - " + ex.Message.ToString()); }
                }

                #endregion
                #endregion

                #region "Server Download"
                // Server fetching is skipped for the disk and server restore types.
                // Parallel_Download marks server-only items as failed for those types instead.
                if (Filters.RTYPE_DISK || Filters.RTYPE_SERVER)
                {}
                else
                {
                    Manager.WriteLog("SD-P => DOWN - (" + Filters.DOWNLOAD_IN_PROGRESS.ToString() + " - " + Parallel_Down_Serv_Completed.ToString() + ")");
                    Manager.WriteLog("SD-DS DOWNLOAD_IN_PROGRESS : " + Filters.DOWNLOAD_IN_PROGRESS.ToString());
                    Manager.WriteLog("SD => DOWN CHECK - " + Parallel_Down_Serv_Completed.ToString());

                    // With multiple-session transfer, the in-progress flag is cleared on every
                    // pass, so only Parallel_Down_Serv_Completed decides whether a new batch
                    // starts.
                    if (Filters.IsMultipleSessionTransfer)
                        Filters.DOWNLOAD_IN_PROGRESS = false;

                    // A new batch starts only when no download is in progress and the last batch
                    // is marked complete. Both flags are set to their busy values before any item
                    // is chosen. This method sets them back only when no candidate is found.
                    if (!Filters.DOWNLOAD_IN_PROGRESS && Parallel_Down_Serv_Completed)
                    {
                        Manager.WriteLog("SD-DOWN => START", 3);

                        try
                        {
                            Parallel_Down_Serv_Completed = false;
                            Manager.WriteLog("Parallel_Down_Serv_Completed(SD) => " + Parallel_Down_Serv_Completed.ToString());
                            Filters.DOWNLOAD_IN_PROGRESS = true;

                            //Mode Change For Download Files
                            if (Counters.PATCH_COUNT > 0L)
                            {
                                Manager.WriteLog("SD-DOWN => 1");
                                // With patches, the first candidates are base parts that
                                // Parallel_Download marked as server-only (bsNot_Exist_In_Local
                                // and bsServer) for items whose main file has reached Stage 2. Up
                                // to parallel_download_collection_size items are taken.
                                List<RestoreList> DownloadItems = (from obj in cRestoreList where obj.bsNot_Exist_In_Local && obj.bsServer && obj.Stage >= 2 && obj.bsStage < 2 && !obj.bsDOWNLOAD_FAILED select obj).Take(parallel_download_collection_size).ToList();

                                if (DownloadItems != null && DownloadItems.Count > 0)
                                {
                                    Manager.WriteLog("SD-DOWN COUNT => " + DownloadItems.Count);
                                    // Unless RUN_Via_SourceCode is set, the batch runs on a new
                                    // thread with a Filters.MAX_STACK_SIZE stack, so this pass
                                    // returns at once. Otherwise Download_Server_N runs inline and
                                    // blocks the pass.
                                    if (!Manager.RUN_Via_SourceCode)
                                    {
                                        Filters.DOWNLOAD_IN_PROGRESS = true;
                                        // thMain is assigned the newest batch thread each time one
                                        // starts.
                                        thMain = new Thread(delegate() { Download_Server_N(DownloadItems, true); }, Filters.MAX_STACK_SIZE);
                                        thMain.Start();
                                    }
                                    else Download_Server_N(DownloadItems, true);
                                }
                                else
                                {
                                    Manager.WriteLog("SD-DOWN => 2");
                                    // Fallback: main files marked server-only and still below
                                    // Stage 2, at most 20 per batch, fetched with bBase false.
                                    DownloadItems = (from obj in cRestoreList where obj.Not_Exist_In_Local && obj.Server && obj.Stage < 2 && !obj.DOWNLOAD_FAILED select obj).Take(20).ToList();

                                    if (DownloadItems != null && DownloadItems.Count > 0)
                                    {
                                        Manager.WriteLog("SD-DOWN COUNT => " + DownloadItems.Count);
                                        if (!Manager.RUN_Via_SourceCode)
                                        {
                                            Filters.DOWNLOAD_IN_PROGRESS = true;
                                            thMain = new Thread(delegate() { Download_Server_N(DownloadItems, false); }, Filters.MAX_STACK_SIZE);
                                            thMain.Start();
                                        }
                                        else Download_Server_N(DownloadItems, false);
                                    }
                                    else
                                    {
                                        // Nothing is left to fetch, so both flags are set back to
                                        // allow a batch on the next pass.
                                        Filters.DOWNLOAD_IN_PROGRESS = false;
                                        Manager.WriteLog("Parallel_Down_Serv_Completed(4) => " + Parallel_Down_Serv_Completed.ToString());
                                        Parallel_Down_Serv_Completed = true;
                                    }
                                }
                            }
                            else
                            {
                                Manager.WriteLog("SD-DOWN => 3", 3);
                                // Without patches, main files marked server-only come first, 20 at
                                // a time.
                                List<RestoreList> Items = (from item in cRestoreList where item.Not_Exist_In_Local && item.Server && item.Stage < 2 && !item.DOWNLOAD_FAILED select item).Take(20).ToList();

                                if (Items != null & Items.Count > 0)
                                {
                                    Manager.WriteLog("SD-DOWN COUNT => " + Items.Count, 3);
                                    if (!Manager.RUN_Via_SourceCode)
                                    {
                                        Filters.DOWNLOAD_IN_PROGRESS = true;
                                        thMain = new Thread(delegate() { Download_Server_N(Items, false); }, Filters.MAX_STACK_SIZE);
                                        thMain.Start();
                                    }
                                    else Download_Server_N(Items, false);
                                }
                                else
                                {
                                    // When no main files remain, SQL-dependent base parts marked
                                    // server-only are fetched with bBase true.
                                    List<RestoreList> SQLDiff_Items = (from obj in cRestoreList where obj.bsNot_Exist_In_Local && obj.bsServer && obj.HasDependentFile && obj.Stage >= 2 && obj.bsStage < 2 && !obj.bsDOWNLOAD_FAILED select obj).Take(20).ToList();

                                    if (SQLDiff_Items != null && SQLDiff_Items.Count > 0)
                                    {
                                        Manager.WriteLog("SD-SQLDiff DOWN COUNT => " + SQLDiff_Items.Count);
                                        if (!Manager.RUN_Via_SourceCode)
                                        {
                                            Filters.DOWNLOAD_IN_PROGRESS = true;
                                            thMain = new Thread(delegate() { Download_Server_N(SQLDiff_Items, true); }, Filters.MAX_STACK_SIZE);
                                            thMain.Start();
                                        }
                                        else Download_Server_N(SQLDiff_Items, true);
                                    }
                                    else
                                    {
                                        Filters.DOWNLOAD_IN_PROGRESS = false;
                                        Manager.WriteLog("Parallel_Down_Serv_Completed(5) => " + Parallel_Down_Serv_Completed.ToString());
                                        Parallel_Down_Serv_Completed = true;
                                    }
                                }
                            }
                        }
                        catch (Exception ex) { Manager.WriteLog("Excp(Session_Download) - " + ex.Message.ToString()); }

                        Manager.WriteLog("SD-DOWN => END", 3);
                    }
                }
                #endregion

                #region "Error Count"
                // The restore error count is recomputed only when it is lower than the download
                // error count.
                if (Counters.Download_Error_Count > Counters.Restore_Error_Count)
                {
                    Manager.WriteLog("Error Counters(B) => (" + Counters.Download_Error_Count + " - " + Counters.Restore_Error_Count + ")");

                    try
                    {
                        // && binds tighter than ||. So an item counts when it is below Stage 12
                        // with any listed failure flag on either part, or when RS_UNITE_FAILED is
                        // set at any stage. The negated conjunction is true as soon as one listed
                        // flag is true. If the count throws, the previous value stays.
                        Counters.Restore_Error_Count = cRestoreList.Count((RestoreList item) => item.Stage < 12 && !(!item.DOWNLOAD_FAILED && !item.bsDOWNLOAD_FAILED && !item.DECRYPT_FAILED && !item.bsDECRYPT_FAILED && !item.DECOMPESS_FAILED && !item.bsDECOMPESS_FAILED && !item.DECOMPESSED_FILE_NOT_EXIST && !item.BB_APPLYPATCH_FAILED && !item.PLUGIN_RESTORE_FAILED && !item.LONGPATH_RESTORE_FAILED) || item.RS_UNITE_FAILED);
                    }
                    catch { }

                    Manager.WriteLog("Error Counters(A) => (" + Counters.Download_Error_Count + " - " + Counters.Restore_Error_Count + ")", 3);
                }
                #endregion
            }
            catch (Exception) { }
            finally
            {                
                // Runs on every exit, including after swallowed exceptions.
                Reset_Counters(0);
            }
        }
        /// <summary>
        /// Walks DOWN_Items on the caller's thread and starts decryption of base parts that are
        /// ready. An exception for one item is logged and the loop goes on with the next item.
        /// </summary>
        private void Download_Routine_Normal(List<RestoreList> DOWN_Items)
        {
            try
            {                
                if (DOWN_Items.Count > 0)
                {
                    Manager.WriteLog("Calling Download_Routine_Normal()...");

                    string sFINFO = "";

                    // The where filter is deferred, so each item's failure flags are tested when
                    // the loop reaches that item, not when the loop begins.
                    foreach (RestoreList item in from obj in DOWN_Items where !obj.DOWNLOAD_FAILED && !obj.bsDOWNLOAD_FAILED select obj)
                    {
                        try
                        {
                            sFINFO = "(" + item.CatID + ")";

                            // The base CatID is added to the log tag only once the main file is
                            // past Stage 3.
                            if (item.Stage > 3)
                                sFINFO = sFINFO + "B(" + item.bsCatID + ")";

                            Manager.WriteLog("DCRP-R => " + sFINFO + "; Patch - " + item.Patch);

                            // Decrypts the base part only when the main file is past Stage 3, the
                            // base part is at bsStage 2 and the item has Patch > 0.
                            if (item.Stage > 3 && item.bsStage == 2 && item.Patch > 0)
                            {
                                if (item.Stage > 3 && item.bsStage == 2)
                                {
                                    // bsStage moves to 3 before Decrypt_File_Normal runs, so the
                                    // item no longer matches the bsStage == 2 test while
                                    // decryption is under way.
                                    item.bsStage = 3; //Decryption                                
                                    show_Filename_InProgress("DCRP: " + item.OrigName);
                                    Decrypt_File_Normal(item, true);
                                }                                
                            }
                        }
                        catch (Exception ex) { Manager.WriteLog("Excp(Download_Routine_Normal (1) - " + ex.Message.ToString()); }
                    }
                }
            }
            catch (Exception ex) { Manager.WriteLog("Excp(Download_Routine_Normal (2) - " + ex.Message.ToString()); }
        }

        /// <summary>
        /// Handles one item: its main file when bBase is false, or its base part when bBase is
        /// true. Every path through the do/while(true) body ends in break, so break leaves early
        /// and continue reruns the whole body. An exception allows one rerun, tracked by
        /// Retry_Download or bsRetry_Download. These flags stay set on the item, so a later
        /// exception in any call marks that part failed.
        /// </summary>
        private void Parallel_Download(RestoreList item, bool bBase)
        {
            do
            {
                try
                {
                    // The size and CatID values only build the log tag sFINFO.
                    string sFSize = "(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")";
                    string sFINFO = "(" + item.CatID.ToString() + ") => " + sFSize;
                    string procName = "PD";

                    if (!bBase)
                    {
                        // Stage 1 marks the main file as in progress. The lookup steps below go on
                        // only while Stage is still 1.
                        item.Stage = 1;

                        Manager.WriteLog("Parallel_Download ID - " + sFINFO);
                    }
                    else
                    {
                        // bsStage 1 plays the same role for the base part, and the log tag
                        // switches to the base size and CatID.
                        item.bsStage = 1;
                        sFSize = "(" + SizeSuffix(Convert.ToInt64(item.bsOrigSize)) + ")";
                        sFINFO = "(" + item.CatID.ToString() + ")(B)(" + item.bsCatID + ") => " + sFSize;

                        Manager.WriteLog("Parallel_Download ID(B) - " + sFINFO);

                        Manager.WriteLog("Stage-" + item.Stage + "; bsStage-" + item.bsStage + " => " + item.bsDOWNLOAD_FAILED.ToString());

                        // A base part with a dependent file is not processed while its main file
                        // is still at Stage 1. Its bsStage returns to 0 so the base or
                        // SQL-dependent queries in Session_Download can pick it up on a later
                        // pass.
                        if (item.Stage == 1 && item.HasDependentFile)
                        {
                            Manager.WriteLog(sFINFO + " => HasDependentFile: " + item.HasDependentFile.ToString());
                            item.bsStage = 0;
                            break;
                        }
                    }

                    if (bBase)
                    {
                        procName = "PDB";
                        Manager.WriteLog(procName + " => " + sFINFO + " => HasDependentFile: " + item.HasDependentFile.ToString());

                        // Goes on only when the main file is past Stage 1 and the base part has a
                        // CatID, has not failed, and is below bsStage 2 (true after the assignment
                        // above).
                        if (item.Stage > 1 && item.bsStage < 2 && item.bsCatID > 0 && !item.bsDOWNLOAD_FAILED)
                        {
                            try
                            {
                                string stmp = item.CatID.ToString();
                            }
                            catch
                            {
                                sFSize = "";
                                sFINFO = "";
                            }

                            // A split base part whose chunk names an earlier call already
                            // requested stops here without a new lookup.
                            if (item.bsSplit && item.bsSplit_NotExistInBB)
                            {
                                Manager.WriteLog(procName + "-1 => " + sFINFO);
                                break;
                            }

                            try
                            {
                                // An empty base file name means the base lookup has not finished.
                                // bsStage returns to 0 so a later pass tries again.
                                if (string.IsNullOrEmpty(item.bsBASE_FILE))
                                {
                                    Manager.WriteLog(sFINFO + " => BASE query execution in progress..");
                                    item.bsStage = 0;
                                    break;
                                }

                                Manager.WriteLog(sFINFO + " => BasePatchName : " + item.bsBasePatchName);
                            }
                            catch
                            {
                            }

                            show_Filename_InProgress(item.OrigName);

                            // bChk ends true if any of S3ID, DBXID, GDID or ODID is positive; the
                            // else-if chain only skips tests that are no longer needed.
                            bool bChk = false;
                            if (item.S3ID > 0) bChk = true;

                            if (item.DBXID > 0) bChk = true;
                            else if (item.GDID > 0) bChk = true;
                            else if (item.ODID > 0) bChk = true;

                            Manager.WriteLog(sFINFO + " => DBXID : " + item.DBXID);
                            if (bChk)
                            {
                                // Loads the cloud account info for the item's set only when
                                // gDriveList has no entry with that SetID. A set already in the
                                // list is not fetched again.
                                if (gDriveList.Count((gDrive_Info GDitem) => GDitem.SetID == item.SetNameID) == 0)
                                {
                                    Manager.WriteLog(procName + "-2 => " + sFINFO);
                                    get_gDrive_Info(item.SetNameID);
                                }
                            }

                            Manager.WriteLog(procName + "-3 => " + sFINFO);
                            // Each lookup can move bsStage past 1 when it finds the file, so every
                            // later step checks bsStage == 1 again.
                            checkExist_In_BitBackup_Location(item, true);

                            if (item.bsStage == 1)
                            {
                                Manager.WriteLog("item.Split => " + item.bsSplit.ToString());
                                // A split base part not found at that location is marked, so the
                                // next call stops at the check above. Its chunk names are fetched
                                // instead of searching other locations.
                                if (item.bsSplit)
                                {
                                    item.bsSplit_NotExistInBB = true;
                                    get_ChunkNames(item, true);
                                    break;
                                }
                            }

                            Manager.WriteLog(procName + "-4 => " + sFINFO);
                            if (item.bsStage == 1) checkExist_In_Other_Location(item, true);

                            Manager.WriteLog(procName + "-5 => " + sFINFO);
                            if (item.bsStage == 1 && !item.bsDOWNLOAD_FAILED)
                            {
                                Manager.WriteLog(procName + "-6 => " + sFINFO);
                                // Still not found: a base part held on the server is marked
                                // bsNot_Exist_In_Local, which together with bsServer is what the
                                // server-download query in Session_Download selects. For the disk
                                // or server restore types, or when the part is not on the server,
                                // it is marked failed instead.
                                if (item.bsServer)
                                {
                                    if (Filters.RTYPE_DISK || Filters.RTYPE_SERVER)
                                    {
                                        Manager.WriteLog(procName + "-7 => " + sFINFO);
                                        item.bsDOWNLOAD_FAILED = true;
                                    }
                                    else
                                    {
                                        Manager.WriteLog(procName + "-8 => " + sFINFO);
                                        item.bsNot_Exist_In_Local = true;

                                        //Get
                                        if (string.IsNullOrEmpty(Preferences.FTPLogin)) get_Preferences_Info();
                                    }
                                }
                                else
                                    item.bsDOWNLOAD_FAILED = true;
                            }
                        }
                        else if (item.bsCatID == 0)
                        {
                            // The base CatID is unknown, so the base info lookup starts on its own
                            // thread (or inline under RUN_Via_SourceCode), followed by a
                            // Do_While_Delay(500) call. bsStage stays at 1 afterwards.
                            Manager.WriteLog(procName + "-9 => " + sFINFO + " Retrying to get BASE CatID.");
                            if (!Manager.RUN_Via_SourceCode)
                            {
                                thBase = new Thread(delegate() { get_BaseFile_Info(item); }, Filters.MAX_STACK_SIZE);
                                thBase.Priority = ThreadPriority.Normal;
                                thBase.Start();
                            }
                            else get_BaseFile_Info(item);

                            Do_While_Delay(500);
                        }
                    }
                    else if (!bBase)
                    {
                        // Main-file path.
                        Manager.WriteLog(procName + "-1 => " + sFINFO);

                        // Items whose Patch is not 2 and that have no dependent file get bsStage
                        // 8. This keeps them out of every base query in Session_Download, since
                        // those need bsStage 0 or below 2.
                        if (item.Patch != 2)
                        {
                            if (!item.HasDependentFile)
                                item.bsStage = 8;
                        }
                        else if (item.Patch == 2 && item.bsCatID == 0)
                        {
                            // Patch 2 items with no base CatID call Do_While_Delay(500), then
                            // start the base info lookup, so a later base pass can select them
                            // once bsCatID is set.
                            Do_While_Delay(500);

                            Manager.WriteLog(procName + "-2 => " + sFINFO);
                            if (!Manager.RUN_Via_SourceCode)
                            {
                                thBase = new Thread(delegate() { get_BaseFile_Info(item); }, Filters.MAX_STACK_SIZE);
                                thBase.Priority = ThreadPriority.Normal;
                                thBase.Start();
                            }
                            else get_BaseFile_Info(item);
                        }

                        // Items with a dependent file also start the SQL base lookup. thBase holds
                        // whichever lookup thread was started last.
                        if (item.HasDependentFile)
                        {
                            if (!Manager.RUN_Via_SourceCode)
                            {
                                thBase = new Thread(delegate() { get_SQLBaseFile_Info(item); }, Filters.MAX_STACK_SIZE);
                                thBase.Priority = ThreadPriority.Normal;
                                thBase.Start();
                            }
                            else get_SQLBaseFile_Info(item);
                        }


                        bool bChk = false;
                        if (item.S3ID > 0) bChk = true;

                        if (item.DBXID > 0) bChk = true;
                        else if (item.GDID > 0) bChk = true;
                        else if (item.ODID > 0) bChk = true;

                        Manager.WriteLog(sFINFO + " => DBXID : " + item.DBXID);

                        if (bChk)
                        {
                            if (gDriveList.Count((gDrive_Info obj) => obj.SetID == item.SetNameID) == 0)
                            {
                                Manager.WriteLog(procName + "-3 => " + sFINFO);
                                get_gDrive_Info(item.SetNameID);
                            }
                        }                        

                        show_Filename_InProgress(item.OrigName);

                        try
                        {
                            // Zero-size files are never fetched. An empty file is created at the
                            // destination path and the item goes to Stage 6 with DCMP_STATUS 2 and
                            // DCMP_DEST set, and it is logged as restored.
                            if (item.OrigSize == 0)
                            {
                                bool bRetry = false;
                                Manager.WriteLog("(Special Case) PrepSize & OrigSize is zero - CatID: " + sFINFO);

                                // The loop allows one retry. If the file was not created (Stage
                                // still 1) or an exception occurred, bRetry is set and the body
                                // runs again. A second failure sets DOWNLOAD_FAILED.
                                while (true)
                                {
                                    try
                                    {
                                        // bBase is always false on this path.
                                        var sResFile = set_Dest_Path(item, bBase);

                                        Manager.WriteLog("SC-1 => " + sFINFO + sResFile);
                                        try
                                        {
                                            if (!Delimon.Win32.IO.Directory.Exists(Delimon.Win32.IO.Path.GetDirectoryName(sResFile)))
                                            {
                                                Manager.WriteLog("SC-2 => " + sFINFO + Delimon.Win32.IO.Path.GetDirectoryName(sResFile));
                                                check_Directory_Exist(Delimon.Win32.IO.Path.GetDirectoryName(sResFile));
                                            }
                                        }
                                        catch (Exception ex) { Manager.WriteLog("Excp(Zero bytes file) - " + ex.Message.ToString()); }

                                        Manager.WriteLog("SC-3 => " + sFINFO + sResFile);

                                        // Any file already at the path is deleted first, so the
                                        // result is an empty file.
                                        if (Delimon.Win32.IO.File.Exists(sResFile))
                                        {
                                            Manager.WriteLog("DELE -  " + sResFile);
                                            Delimon.Win32.IO.File.Delete(sResFile);
                                        }

                                        Manager.WriteLog("SC-4 => " + sFINFO + sResFile);
                                        CreateZeroBytesFile(sResFile);

                                        Manager.WriteLog("SC-5 => " + sFINFO + sResFile);

                                        // Success is judged only by the file existing after
                                        // creation.
                                        if (Delimon.Win32.IO.File.Exists(sResFile))
                                        {
                                            item.DCMP_STATUS = 2;
                                            item.DCMP_DEST = sResFile;
                                            item.Stage = 6;
                                            // Clears any failure flag left by an earlier call.
                                            item.DOWNLOAD_FAILED = false;
                                            Manager.WriteLog("RESTORED    :(Zero bytes file) - " + sResFile);
                                        }
                                        else
                                            Manager.WriteLog("Unable to Create file - " + sResFile);

                                        if (item.Stage == 1)
                                        {
                                            if (!bRetry)
                                            {
                                                bRetry = true;
                                                continue;
                                            }
                                            else item.DOWNLOAD_FAILED = true;
                                        }

                                        break;
                                    }
                                    catch (Exception ex)
                                    {
                                        Manager.WriteLog("Excp(Zero bytes file) - " + ex.Message.ToString());

                                        if (item.Stage == 1)
                                        {
                                            if (!bRetry)
                                            {
                                                bRetry = true;
                                                continue;
                                            }
                                            else item.DOWNLOAD_FAILED = true;
                                        }

                                        break;
                                    }
                                }
                                // Leaves the outer do loop, so a zero-size item skips all the
                                // location lookups below whether or not creation worked.
                                break;
                            }
                        }
                        catch (Exception ex) { Manager.WriteLog("Excp(Zero bytes file) - " + ex.Message.ToString()); }

                        Manager.WriteLog("Patch => " + item.Patch);
                        // Items with Patch 0 skip this first location check and go straight to the
                        // split and other-location steps.
                        if (item.Patch != 0) checkExist_In_BitBackup_Location(item, false);

                        if (item.Stage == 1)
                        {
                            Manager.WriteLog("item.Split => " + item.Split.ToString());
                            // A split main file not found there gets Split_NotExistInBB set and
                            // its chunk names fetched, and processing stops.
                            if (item.Split)
                            {
                                item.Split_NotExistInBB = true;
                                get_ChunkNames(item, false);
                                break;
                            }
                        }

                        Manager.WriteLog(procName + "-4 => " + sFINFO);
                        // Checked only while the item is still not found and not failed.
                        if (item.Stage == 1 && !item.DOWNLOAD_FAILED) checkExist_In_Other_Location(item, false);

                        if (item.Stage == 1 && !item.DOWNLOAD_FAILED)
                        {
                            Manager.WriteLog(procName + "-5 => " + sFINFO);
                            // Mirrors the base path. Items held on the server become
                            // Not_Exist_In_Local for Session_Download's server queries, while the
                            // disk and server restore types and items not on the server are marked
                            // failed. Preferences are loaded when the FTP login is still empty.
                            if (item.Server)
                            {
                                Manager.WriteLog(procName + "-6 => " + sFINFO);
                                if (Filters.RTYPE_DISK || Filters.RTYPE_SERVER)
                                {
                                    Manager.WriteLog("PD-7 => " + sFINFO);
                                    item.DOWNLOAD_FAILED = true;
                                }
                                else
                                {
                                    Manager.WriteLog(procName + "-8 => " + sFINFO);
                                    item.Not_Exist_In_Local = true;

                                    //Get
                                    if (string.IsNullOrEmpty(Preferences.FTPLogin)) get_Preferences_Info();
                                }
                            }
                            else
                                item.DOWNLOAD_FAILED = true;
                        }
                    }
                }
                catch (OutOfMemoryException)
                {
                    // After an out-of-memory error the collector is forced and the loop exits with
                    // no retry and no failure flag; Stage or bsStage stays as set above.
                    GC.Collect();
                }
                catch (Exception ex)
                {
                    try
                    {
                        // The thread-state message thrown when a thread is started twice is not
                        // logged, but the retry handling below still applies to it.
                        if (ex.Message.ToString() != "Thread is running or terminated; it cannot restart.")
                            Manager.WriteLog("Excp(Parallel_Download) - " + ex.Message.ToString());
                    }
                    catch
                    {
                    }

                    // On the first exception for this part, the retry flag is set and the body
                    // runs again. Any later exception marks the part failed and exits.
                    if (bBase)
                    {
                        if (!item.bsRetry_Download)
                        {
                            item.bsRetry_Download = true;
                            continue;
                        }
                        else item.bsDOWNLOAD_FAILED = true;

                    }
                    else
                    {
                        if (!item.Retry_Download)
                        {
                            item.Retry_Download = true;
                            continue;
                        }
                        else item.DOWNLOAD_FAILED = true;
                    }
                }				
                // Normal exit; the do/while repeats only through the continue statements above.
                break;
            }
            while (true);
        }

        /// <summary>
        /// Makes sure an FTP client object exists and runs ConnectivityChck when the client is
        /// disconnected. Then copies FTP login, password, host, port and authentication from
        /// Preferences into objSession. Exceptions are swallowed.
        /// </summary>
        private bool Reconnect_Server()
        {
            bool b = false;
            try
            {
                // The client is created once and reused across calls.
                if (ftpClientNet == null) ftpClientNet = new rbFTPTransfer.FTPClient();                
                strFTPPort = Preferences.FTPPort;
                strFTPURL = Preferences.ServerURL;
                
                // Either connection flag being false counts as disconnected. In that case
                // ConnectivityChck runs if the session array is null, empty, or its first session
                // is not connected. Each else binds to the inner if, so none of these checks run
                // while the client is connected.
                if (!ftpClientNet.Connected || !ftpClientNet.FtpConnected)
                    if (Global.Ftpsessions == null)
                        ConnectivityChck();
                    else if (Global.Ftpsessions != null && Global.Ftpsessions.Length > 0)
                    {
                        if (!Global.Ftpsessions[0].Connected)
                            ConnectivityChck();
                    }
                    else
                    {
                        ConnectivityChck();
                    }

                // The status is cleared and the session fields are refreshed whether or not a
                // reconnect was attempted.
                sConnectStatus = "";

                objSession.sUName = Preferences.FTPLogin;
                objSession.sPassword = Preferences.FTPPassword;
                objSession.sHost = Preferences.ServerURL;
                objSession.sPort = Preferences.FTPPort;
                objSession.sAccount = Preferences.Authentication;
            }
            catch (Exception) { }

            return b;
        }
        #endregion
    }
}
