/*
 * Drives a staged restore from the form's tmrRestore tick. Each tick shows the elapsed time and,
 * unless paused, loads item batches in one of three ways: from SQL through get_Data_SQL, from SQL
 * temp databases through Add_Data_To_TempDB, or otherwise through get_Data_MDB. Items that have
 * been downloaded go to decrypt or decompress workers, and items not yet downloaded go to a
 * download worker. The shared Counters and Filters values carry progress between ticks and worker
 * threads, and bFetchingItemsFromDB holds back pipeline work while a batch is being loaded or
 * closed. When done plus error counts reach the batch size the next batch is fetched; when they
 * reach Files_Selected, failed files get a retry pass, and after that the timers stop, totals are
 * logged and temp data is cleaned up. Workers run on new threads sized by Filters.MAX_STACK_SIZE,
 * except when Manager.RUN_Via_SourceCode is set, in which case the same calls run inline on the
 * tick.
 */
#pragma warning disable 108,114
using System;
using System.Collections;
using System.Collections.Generic;
using System.Deployment.Application;
using System.Data;
using System.Data.Common;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using MySql.Data.MySqlClient;
using Npgsql;
using Console = System.Console;
using System.Data.OleDb;
using rbsBMR;
using rbInstances;
using VssLibrary;





namespace GarleVik {
    public partial class RestoreProgress : Form {

        /// <summary>
        /// Called on every tick of tmrRestore, so it must be quick and re-entrant in effect. It
        /// never waits for a worker; it checks counters and flags, starts whatever stage is idle
        /// and returns, and the next tick picks up the results. All of its exits go through the
        /// three nested catch layers, so no exception leaves the handler.
        /// </summary>
        private void tmrRestore_Tick(object sender, EventArgs e) {
            // Checkpoint marker that is advanced as the tick moves through its stages. Every catch
            // block below appends it to the log text as "(P:n)", so a logged exception can be
            // placed within this long method.
            string sRStep = "";
            try {
                sRStep = "1";
                // Checked again on every tick, so the express-restore label follows
                // Manager.IsHttpDownload if that changes during the run.
                if (Manager.IsHttpDownload)
                {
                    lblExpressRestore.Visible = true;
                }
                else
                {
                    lblExpressRestore.Visible = false;
                }
                    sRStep = "2";
                // Lets pending window messages, including a click on the pause button, be handled
                // before the PAUSE_RESTORE check below reads the flag.
                Application.DoEvents();

                // While PAUSE_RESTORE is set, the whole pipeline body is skipped and the tick only
                // refreshes the label. The timer keeps firing, so clearing the flag resumes work
                // on the next tick without any other restart step.
                if (!Filters.PAUSE_RESTORE) {
                    sRStep = "3";

                    //restore start
                    if (bFirstTime)
                    {
                        // First-batch setup runs only once both bFirstTime and
                        // Restore_All_DB_Update_Done are true. Until the DB update flag is set,
                        // bFirstTime stays true and later ticks try again, while the rest of this
                        // tick still runs.
                        if (Filters.Restore_All_DB_Update_Done)
                        {
                            Manager.WriteLog("Routine - First Batch");
                            // Clearing bFirstTime makes this setup run once. Setting
                            // bFetchingItemsFromDB makes the checks below that need it false skip
                            // all pipeline work while the first batch loads.
                            bFirstTime = false;
                            Filters.Restore_All_DB_Update_Done = true;
                            bFetchingItemsFromDB = true;

                            // All routine and in-progress flags start cleared, so the stage
                            // dispatch further down sees every stage as idle when the first items
                            // arrive.
                            Counters.Download_Routine = false;
                            Counters.Decrypt_Routine = false;
                            Counters.Decompress_Routine = false;

                            Counters.DownloadInProgress = false;
                            Counters.DecryptionInProgress = false;
                            Counters.DecompressionInProgress = false;

                            // Minimum 0 and Maximum 100 matter later: at completion the bar
                            // switches to Continuous and Value 100 shows as full. Marquee shows
                            // indeterminate motion until then.
                            pbStatus.Enabled = true;
                            pbStatus.Minimum = 0;
                            pbStatus.Maximum = 100;
                            pbStatus.Style = ProgressBarStyle.Marquee;

                            // The stopwatch measures only this session. Every elapsed figure below
                            // adds Counters.RES_ElapsedTime, the time carried over from earlier
                            // runs of a resumed restore.
                            sw.Start();
                            Application.DoEvents();

                            // Preferences are loaded here only when FTPLogin is still empty, so an
                            // earlier load is not repeated.
                            if (String.IsNullOrEmpty(Preferences.FTPLogin))
                                get_Preferences_Info();

                            // A failure while drawing progress is ignored, so it cannot stop the
                            // first batch from starting.
                            try {
                                Update_Progress();
                            } catch {
                            }
                            btnPause.Visible = true;

                            // Any DB_Type other than SQL falls to the get_Data_MDB branch. For
                            // SQL, USE_TEMP_DB chooses between loading straight into the
                            // collection and filling temp databases first.
                            if (DBConn.DB_Type == (int)DB_TYPE.SQL) {
                                if (!Filters.USE_TEMP_DB) {
                                    if (!Manager.RUN_Via_SourceCode) {
                                        // The loader thread gets Filters.MAX_STACK_SIZE as its
                                        // maximum stack size. thMain is reassigned every time a
                                        // worker starts anywhere in this method, so it only ever
                                        // refers to the most recently started thread.
                                        thMain = new Thread(() => Add_To_Collection(get_Data_SQL()),
                                                                    Filters.MAX_STACK_SIZE);
                                        thMain.Start();
                                    }
                                    else
                                        Add_To_Collection(get_Data_SQL());
                                }
                                else {
                                    // The temp-database path fills temp tables through
                                    // Add_Data_To_TempDB instead of building the in-memory
                                    // collection directly.
                                    if (!Manager.RUN_Via_SourceCode) {
                                        thMain = new Thread(() => Add_Data_To_TempDB(),
                                                                Filters.MAX_STACK_SIZE);
                                        thMain.Start();
                                    }
                                    else
                                        Add_Data_To_TempDB();
                                }
                            }
                            else {
                                Manager.WriteLog("ATC-1");
                                if (!Manager.RUN_Via_SourceCode) {
                                    // Same pattern as the SQL branch: a new thread unless
                                    // RUN_Via_SourceCode is set, in which case the load blocks
                                    // this tick.
                                    thMain = new Thread(() => Add_To_Collection(get_Data_MDB()), Filters.MAX_STACK_SIZE);
                                    thMain.Start();
                                }
                                else
                                    Add_To_Collection(get_Data_MDB());
                            }
                            // tmrProgress is switched on only after the first load has been
                            // started.
                            tmrProgress.Enabled = true;
                        }
                    }
                    //restore end
                    sRStep = "4";
                    Application.DoEvents();
                    // The running elapsed time is saved to the resume INI on every tick, but not
                    // while a batch is being fetched. For example, 00:05:00 carried over plus 2
                    // minutes on the stopwatch is written as "00:07:00". Write failures are
                    // ignored so they cannot stop the tick.
                    if (!string.IsNullOrEmpty(Filters.ResumeRestore_INI) && !bFetchingItemsFromDB) {
                        try {
                            IniFile Ini = new IniFile(Filters.ResumeRestore_INI);
                            Ini.IniWriteValue(Filters.ResumeRestore_Section_Name, "ElapsedTime",
                                              (Counters.RES_ElapsedTime + sw.Elapsed).ToString());
                        }
                        catch (Exception) {
                        }
                    }
                    // With bLoadCustom set, the label prefix comes from langfile through
                    // getcultureText, with "Elapsed" as the fallback. Otherwise a fixed English
                    // prefix is used.
                    if (bLoadCustom)
                        StatuslblTime.Text = getcultureText(langfile, "GarleVik", "RP_StatuslblTime", "Elapsed") + " : " +
                        Format_Time(Counters.RES_ElapsedTime + sw.Elapsed);
                    else
                        StatuslblTime.Text = "Elapsed : " + Format_Time(Counters.RES_ElapsedTime + sw.Elapsed);

                    try {
                        sRStep = "5";
                        // Pipeline work needs a batch that is not being fetched and at least one
                        // selected file. When Files_Selected is 0, the else-if at the end of this
                        // block logs the count instead.
                        if (!bFetchingItemsFromDB && Counters.Files_Selected > 0) {
                            sRStep = "6";
                            Application.DoEvents();
                            // Only in single-core mode does this tick start Item_Status_Success.
                            // UpdateSuccessItemsInProgress is set before the worker starts and is
                            // never cleared in this method, so no second update is started while
                            // it stays set.
                            if (!Filters.USE_MULTICORE) {
                                sRStep = "7";
                                if (!Counters.UpdateSuccessItemsInProgress) {
                                    Counters.UpdateSuccessItemsInProgress = true;
                                    // Waits through Do_While_Delay(200) before the status worker
                                    // is created.
                                    Do_While_Delay(200);
                                    if (!Manager.RUN_Via_SourceCode) {
                                        thUpdateItems = new Thread(() => Item_Status_Success(),
                                                                          Filters.MAX_STACK_SIZE);
                                        thUpdateItems.Priority = ThreadPriority.Normal;
                                        thUpdateItems.Start();
                                    }
                                    else
                                        Item_Status_Success();
                                }
                            }

                            // At LogLevel 4 every tick logs the done count, which makes the trace
                            // very verbose.
                            if (Manager.LogLevel == 4)
                                Manager.WriteLog("tmrRestore Main - " + Counters.Restore_Done_Count);

                            sRStep = "8";
                            // Batch-complete test. Every item of the current batch has ended (done
                            // plus errors equals Batch_Count), files still remain beyond this
                            // batch, and no retry is running. Example: Files_Selected 1000,
                            // RES_Restore_Done_Count 0, Batch_Count 400, done 390 and errors 10
                            // give 400 == 400 and 400 != 1000, so the next batch is loaded.
                            if (Counters.Restore_Done_Count + Counters.Restore_Error_Count == Counters.Batch_Count &&
                                (Counters.Batch_Count + Counters.RES_Restore_Done_Count) != Counters.Files_Selected && !Counters.RETRY_FAILED_ROUTINE)  {
                                // The fetching flag is raised only around
                                // UpdateFailedStatus_ForMSAccess and then lowered again. The log
                                // lines record its value on both sides of the call.
                                bFetchingItemsFromDB = true;
                                Manager.WriteLog("UpdateFailedStatus_ForMSAccess(S)" + bFetchingItemsFromDB.ToString());

                                UpdateFailedStatus_ForMSAccess();

                                bFetchingItemsFromDB = false;
                                Manager.WriteLog("UpdateFailedStatus_ForMSAccess(E)" + bFetchingItemsFromDB.ToString());

                                try {
                                    // The stall check is switched off during the batch switch. The
                                    // re-enable step near the end of a later tick turns it back on
                                    // once work resumes.
                                    tmrStallCheck.Enabled = false;
                                }
                                catch {
                                }

                                AddStatus("");

                                if (bFetchingItemsFromDB) {
                                    return;
                                }

                                Manager.WriteLog("Routine - Next Batch", 3);
                                Manager.WriteLog("Routine - Next Batch");

                                // Counters are logged here and again after the reset ("After"), so
                                // the log shows both states around the batch switch.
                                log_counters();

                                // Raised again for the whole switch, so the pipeline checks on
                                // later ticks skip work until the next batch has been handled.
                                bFetchingItemsFromDB = true;
                                log_Status();//DT-2019-06-17
                                try {
                                    lstDecompressed.Clear();
                                }
                                catch {
                                }
                                try {
                                    AddStatus("Updating status...");
                                    // Success statuses are written before Reset_Counters(0) runs,
                                    // so they reflect the batch that just finished. Any error is
                                    // ignored and the switch goes on.
                                    Update_Success_RStatus();
                                }
                                catch {
                                }
                                Reset_Counters(0);
                                log_Status();//DT-2019-06-17
                                // BATCH_COUNTER_FORCE_RESUME counts the batch switches made by
                                // this method.
                                BATCH_COUNTER_FORCE_RESUME += 1;
                                if (bLoadCustom)
                                    AddStatus(getcultureText(langfile, "GarleVik", "statusMSG10",
                                                             "Loading Next Batch") + "...");
                                else
                                    AddStatus("Loading Next Batch...");

                                show_Filename_InProgress("");
                                sw.Start();
                                Manager.WriteLog("Updating counters for next batch...");
                                // These snapshots are taken after Reset_Counters(0), so they hold
                                // whatever that reset leaves in Restore_Done_Count and
                                // Bytes_Restored. Batch_Count takes the same done count, which is
                                // the base the next batch-complete test compares against.
                                Counters.Download_Done_Count_Overall = Counters.Restore_Done_Count;
                                Counters.Restore_Done_Count_Overall = Counters.Restore_Done_Count;
                                Counters.Batch_Count = Counters.Restore_Done_Count;
                                Counters.Bytes_Restored_Overall = Counters.Bytes_Restored;

                                if (!Counters.RETRY_FAILED_ROUTINE) {
                                    // This batch's error count is added to the running total
                                    // across batches.
                                    Counters.Restore_Error_Count_Overall = Counters.Restore_Error_Count_Overall +
                                                                           Counters.Restore_Error_Count;
                                }
                                if (!string.IsNullOrEmpty(Filters.ResumeRestore_INI) && !bFetchingItemsFromDB) {
                                    try {
                                        IniFile Ini = new IniFile(Filters.ResumeRestore_INI);
                                        Ini.IniWriteValue(Filters.ResumeRestore_Section_Name, "RestoreErrorCount",
                                                          Counters.Restore_Error_Count_Overall.ToString());
                                    }
                                    catch (Exception) {
                                    }
                                }

                                // The in-memory restore list is emptied so the next batch starts
                                // from an empty collection.
                                cRestoreList.Clear();
                                cRestoreList.Clear();
                                cRestoreList.Clear();
                                // Stall-check baselines go back to zero, so tmrStallCheck measures
                                // progress in the new batch and not against counts from the
                                // previous one.
                                STALL_CHECK_UPDATE = false;
                                SC_LAST_RESTORE_DONE_COUNT = 0;
                                SC_LAST_RESTORE_ERROR_COUNT = 0;
                                SC_LAST_DOWNLOADED_COUNT = 0;
                                SC_LAST_DECRYPTED_COUNT = 0;
                                SC_LAST_DECOMPRESSED_COUNT = 0;

                                Manager.WriteLog("After");
                                log_counters();
                                if (DBConn.DB_Type == (int)DB_TYPE.SQL) {
                                    if (Filters.USE_TEMP_DB) {

                                        // Temp-database path: MoveToNextBatch moves on from
                                        // CURRENT_DB_NUMBER, and lstRTemp is then checked for
                                        // tables whose Status is below 2.
                                        MoveToNextBatch(CURRENT_DB_NUMBER);

                                        IEnumerable<RTemp> query =
                                            Manager.lstRTemp.Where(obj => obj.Status < 2);
                                        // If no temp table is pending and no retry is running yet,
                                        // the method switches into retry mode, clears
                                        // SplitRestoreList and calls MoveToNextBatch a second
                                        // time, so the check below sees the list after that second
                                        // call.
                                        if (query.Count() == 0) {
                                            if (!Counters.RETRY_FAILED_ROUTINE)
                                            {
                                                Manager.WriteLog("No temp tables exist with Status=1 so force to update F_Catalog.");
                                                Counters.RETRY_FAILED_ROUTINE = true;
                                                Manager.WriteLog("RETRY_FAILED_ROUTINE(MTNB2):" + Counters.RETRY_FAILED_ROUTINE.ToString());
                                                SplitRestoreList.Clear();
                                                MoveToNextBatch(CURRENT_DB_NUMBER);
                                            }
                                        }
                                        if (Manager.lstRTemp.Where(obj => obj.Status < 2).Count() > 0) {
                                            // Picks the first table with Status 1 and an SNo above
                                            // CURRENT_DB_NUMBER. If the pending tables have Status
                                            // 0 or a lower SNo, FirstOrDefault yields null, and
                                            // that null is passed to getData_TempDB as it is.
                                            RTemp Curr_Item =
                                                Manager.lstRTemp.Where(obj => (obj.Status == 1 && obj.SNo > CURRENT_DB_NUMBER)
                                                    ).FirstOrDefault();
                                            Manager.WriteLog("AL-4");
                                            if (!Manager.RUN_Via_SourceCode) {
                                                // The counters are reset again right before the
                                                // worker starts, so AppendList begins from the reset
                                                // state.
                                                Reset_Counters(0);
                                                log_Status();
                                                Manager.WriteLog("Call AppendList from tmrRestore..");
                                                // getData_TempDB reads the chosen temp table and its
                                                // result goes to AppendList, both on the worker
                                                // thread when one is used.
                                                thMain = new Thread(() => AppendList(getData_TempDB(Curr_Item, false)),
                                                                    Filters.MAX_STACK_SIZE);
                                                thMain.Start();
                                            }
                                            else
                                                AppendList(getData_TempDB(Curr_Item, false));
                                        }
                                        else {
                                            // When no temp table is pending, every selected file
                                            // not counted as done becomes an error. Example: 1000
                                            // selected, 950 done and 20 done in earlier runs give
                                            // 30 errors. Clearing the fetching flag then lets the
                                            // completion check below see 950 + 30 + 20 = 1000 in
                                            // this same tick.
                                            Counters.Restore_Error_Count = Counters.Files_Selected -
                                                                           Convert.ToInt64(Counters.Restore_Done_Count + Counters.RES_Restore_Done_Count);

                                            Manager.WriteLog("Restore_Error_Count(LB) => " + Counters.Restore_Error_Count.ToString());

                                            bFetchingItemsFromDB = false;
                                        }
                                    }
                                    else {
                                        // SQL without temp databases reloads through get_Data_SQL
                                        // into the collection.
                                        if (!Manager.RUN_Via_SourceCode) {
                                            thMain = new Thread(() => Add_To_Collection(get_Data_SQL()),
                                                                Filters.MAX_STACK_SIZE);
                                            thMain.Start();
                                        }
                                        else
                                            Add_To_Collection(get_Data_SQL());
                                    }
                                }
                                else {
                                    // The non-SQL source reloads through get_Data_MDB. "ATC-2"
                                    // tags this call site in the log.
                                    Manager.WriteLog("ATC-2");
                                    if (!Manager.RUN_Via_SourceCode) {
                                        thMain = new Thread(() => Add_To_Collection(get_Data_MDB()),
                                                            Filters.MAX_STACK_SIZE);
                                        thMain.Start();
                                    }
                                    else
                                        Add_To_Collection(get_Data_MDB());
                                }
                                Manager.WriteLog("tmrStallCheck.Interval - " + tmrStallCheck.Interval + " : "
                                                 + tmrStallCheck.Enabled.ToString());
                            }
                            else {

                                // The batch is not finished yet. If download errors run ahead of
                                // restore errors, Restore_Error_Count is recounted from the list
                                // so that failures from any stage are included.
                                if (Counters.Download_Error_Count > Counters.Restore_Error_Count) {
                                    Manager.WriteLog("Error Counters(B) => (" + Counters.Download_Error_Count + " - " +
                                                     Counters.Restore_Error_Count + ")");
                                    try {
                                        // Counts items still below Stage 12 that have any
                                        // download, decrypt, decompress, missing-file, patch,
                                        // plugin, long-path or unite failure flag. Items at Stage
                                        // 12, which the completion path counts as restored bytes,
                                        // are left out. If the count throws, the earlier value
                                        // stays.
                                        Counters.Restore_Error_Count = cRestoreList.Count(item => item.Stage < 12 && ((item.DOWNLOAD_FAILED || item.bsDOWNLOAD_FAILED || item.DECRYPT_FAILED || item.bsDECRYPT_FAILED || item.DECOMPESS_FAILED || item.bsDECOMPESS_FAILED || item.DECOMPESSED_FILE_NOT_EXIST || item.BB_APPLYPATCH_FAILED || item.PLUGIN_RESTORE_FAILED || item.LONGPATH_RESTORE_FAILED) || item.RS_UNITE_FAILED));
                                    }
                                    catch {
                                    }

                                    Manager.WriteLog("Error Counters(A) => (" + Counters.Download_Error_Count + " - " +
                                                     Counters.Restore_Error_Count + ")", 0);
                                }
                            }

                            sRStep = "9";
                            // Overall-complete test: done plus errors plus files done in earlier
                            // runs equals the selection. Example: 1000 selected, 940 done, 10
                            // errors and 50 from earlier runs sum to 1000.
                            if ((Counters.Restore_Done_Count + Counters.Restore_Error_Count +
                                 Counters.RES_Restore_Done_Count) == Counters.Files_Selected) {
                                Manager.WriteLog("Routine - Restore Complete/Error");
                                // Raised for the rest of completion so that no other pipeline work
                                // starts. Both the retry path and the final path return before the
                                // dispatch steps below.
                                bFetchingItemsFromDB = true;
                                try {
                                    AddStatus("");
                                    log_Status();
                                    lstDecompressed.Clear();
                                }
                                catch {
                                }

                                try {
                                    // Stalls are no longer watched once everything has ended.
                                    tmrStallCheck.Enabled = false;
                                }
                                catch {
                                }

                                STALL_CHECK_UPDATE = false;
                                SC_LAST_RESTORE_DONE_COUNT = 0;
                                SC_LAST_RESTORE_ERROR_COUNT = 0;
                                SC_LAST_DOWNLOADED_COUNT = 0;
                                SC_LAST_DECRYPTED_COUNT = 0;
                                SC_LAST_DECOMPRESSED_COUNT = 0;

                                try {
                                    // tmrRestore is off while success statuses are written and is
                                    // switched back on in finally, whether or not the call throws.
                                    // The final path further down switches it off for good.
                                    tmrRestore.Enabled = false;
                                    Update_Success_RStatus();
                                }
                                catch {
                                }
                                finally {
                                    tmrRestore.Enabled = true;
                                }
                                
                                // Retry pass. It runs only when errors remain and no retry is
                                // running yet. RETRY_FAILED_ROUTINE is set inside and is never
                                // cleared in this method, so on later ticks both this branch and
                                // the batch-switch test are skipped.
                                if (Counters.Restore_Error_Count > 0 && !Counters.RETRY_FAILED_ROUTINE) {
                                    Manager.WriteLog("Routine - Retry failed files...");
                                    log_Status();
                                    // The overall error total starts again from zero, because the
                                    // retried files are counted again as they succeed or fail.
                                    Counters.Restore_Error_Count_Overall = 0;
                                    AddStatus(""); bFetchingItemsFromDB = true;
                                    if (bLoadCustom)
                                        AddStatus(getcultureText(langfile, "GarleVik", "statusMSG11",
                                                                 "Retrying failed file(s)") + "...");
                                    else
                                        AddStatus("Retrying failed file(s)...");
                                    try {
                                        // Forces a garbage collection and waits through
                                        // Do_While_Delay(10) before the retry data is loaded.
                                        // Errors here are ignored.
                                        GC.Collect();
                                        Do_While_Delay(10);
                                    }
                                    catch {
                                    }

                                    Manager.WriteLog("Updating counters...");
                                    // All "overall" and batch bases are set to the current done
                                    // count. Download_Done_Count is included, so the download
                                    // check below compares against the same base.
                                    Counters.Download_Done_Count_Overall = Counters.Restore_Done_Count;
                                    Counters.Restore_Done_Count_Overall = Counters.Restore_Done_Count;
                                    Counters.Download_Done_Count = Counters.Restore_Done_Count;
                                    Counters.Bytes_Restored_Overall = Counters.Bytes_Restored;
                                    Counters.Batch_Count = Counters.Restore_Done_Count;
                                    // Clearing DOWNLOAD_IN_PROGRESS lets the download dispatch
                                    // start a new Download_Routine for the retried items.
                                    Filters.DOWNLOAD_IN_PROGRESS = false;

                                    Counters.RETRY_FAILED_ROUTINE = true;
                                    Manager.WriteLog("RETRY_FAILED_ROUTINE(tmrRT):" + Counters.RETRY_FAILED_ROUTINE.ToString());
                                    SplitRestoreList.Clear();
                                    if (!string.IsNullOrEmpty(Filters.ResumeRestore_INI)) {
                                        try {
                                            IniFile Ini = new IniFile(Filters.ResumeRestore_INI);
                                            // Stores RetryFailed=True in the resume INI section,
                                            // next to ElapsedTime and RestoreErrorCount.
                                            Ini.IniWriteValue(Filters.ResumeRestore_Section_Name, "RetryFailed", "True");
                                        }
                                        catch (Exception) {
                                        }
                                    }

                                    log_Status();
                                    // Temp folders are cleared with the false argument before the
                                    // retry load. The final path calls the same method with true.
                                    Clear_Temp_Folders(false);

                                    Manager.WriteLog("RFF=> RETRY_FAILED_ROUTINE       - " + Counters.RETRY_FAILED_ROUTINE.ToString(), 3);
                                    Manager.WriteLog("RFF=> Restore_Done_Count_Overall - " + Counters.Restore_Done_Count_Overall, 3); ;
                                    Manager.WriteLog("RFF=> Bytes_Restored_Overall     - " + Counters.Bytes_Restored_Overall, 3); ;

                                    // Unlike the other load sites, the retry load runs inline on
                                    // this tick in every case, whatever RUN_Via_SourceCode says.
                                    // The temp-database path only calls MoveToNextBatch here.
                                    if (DBConn.DB_Type == (int)DB_TYPE.SQL) {
                                        if (Filters.USE_TEMP_DB) {
                                            MoveToNextBatch(CURRENT_DB_NUMBER);
                                        }
                                        else
                                            Add_To_Collection(get_Data_SQL());
                                    }
                                    else {
                                        Manager.WriteLog("ATC-3");
                                        Add_To_Collection(get_Data_MDB());
                                    }
                                    Application.DoEvents();
                                    // Leaves the tick before any dispatch. Later ticks go on with
                                    // the reloaded items.
                                    return; //return from retry failed condition
                                }
                                Manager.WriteLog("RCE=> Retry end");
     
                                if (Counters.RES_Restore_Done_Count > 0)
                                    Manager.WriteLog("RCE=> RES_Restore_Done_Count - " + Counters.RES_Restore_Done_Count);

                                // Final completion. These three timers stop and tmrStallCheck was
                                // stopped above, so no further ticks or progress updates run.
                                tmrRestore.Enabled = false;
                                tmrCounters.Enabled = false;
                                tmrProgress.Enabled = false;

                                log_Status();

                                AddStatus("");

                                lblWorkInProgress.Visible = false;
                                lblProgress.Visible = false;
                                lblProgress.Text = "";
                                sw.Stop();
                                // The bar leaves Marquee for Continuous and is set full, as is
                                // cpRestored, whether or not errors remain.
                                pbStatus.Style = ProgressBarStyle.Continuous;
                                cpRestored.Value = 100;
                                pbStatus.Value = 100;
                                if (bLoadCustom)
                                    btnPause.Text = getcultureText(langfile, "GarleVik", "RP_btnClose", "Close");
                                else
                                    btnPause.Text = "Close";
                                // btnPause now acts as the close button. Its text can be
                                // localized, but lblpause always gets the fixed English word.
                                lblpause.Text = "Close";
                                show_Filename_InProgress("");

                                try {
                                    // Final restored bytes are the overall total plus the OrigSize
                                    // of every item in the current list that reached Stage 12.
                                    Counters.Bytes_Restored = Counters.Bytes_Restored_Overall +
                                        cRestoreList.Where(item => item.Stage == 12).Sum(item => item.OrigSize);
                                    this.Refresh();
                                }
                                catch {
                                }
                                Update_Progress();
                                try {
                                    // With Value and Maximum both 100, this gives (100 / 100) *
                                    // 100 = 100. The text is drawn straight onto the bar, offset
                                    // 10 pixels left and 7 up from its centre so it sits roughly
                                    // in the middle.
                                    int percentage = (int) (((double) pbStatus.Value/(double) pbStatus.Maximum)*100);
                                    pbStatus.Refresh();

                                    Font font = new Font("Arial", 8.25f, FontStyle.Regular);
                                    pbStatus.CreateGraphics().DrawString(percentage.ToString() + "%", font,
                                                                         Brushes.Black,
                                                                         new PointF(pbStatus.Width/2 - 10,
                                                                                    pbStatus.Height/2 - 7));
                                }
                                catch {
                                }

                                AddStatus("");
                                Manager.WriteLog("------------------------------------------", 0);
                                // The summary goes to the log at level 0. Restored files and bytes
                                // include what was done in earlier runs (the RES_ counters).
                                Manager.WriteLog("Files Selected - " + ToFormattedThousands(Counters.Files_Selected.ToString()) + " File(s)", 0);
                                Manager.WriteLog("Files Restored - " + ToFormattedThousands((Counters.Restore_Done_Count + Counters.RES_Restore_Done_Count).ToString()) + " File(s)",0);
                                Manager.WriteLog("Bytes Selected - " + SizeSuffix(Convert.ToInt64(Counters.Bytes_Selected)), 0);
                                Manager.WriteLog("Bytes Restored - " + SizeSuffix(Convert.ToInt64(Counters.Bytes_Restored + Counters.RES_Bytes_Restored)), 0);
                                if (Counters.Restore_Error_Count > 0)
                                    Manager.WriteLog("Files NotRestored - " + Counters.Restore_Error_Count + " File(s)",
                                                     0);
                                Manager.WriteLog("------------------------------------------", 0);

                                try {
                                    // bSess_Res_Comple is set before logout, so it is true even if
                                    // Session_Logout throws. That exception is ignored.
                                    bSess_Res_Comple = true;

                                    if (objSession != null)
                                        objSession.Session_Logout();
                                }
                                catch {
                                }
                                // Plugin failures are counted separately from the current list and
                                // also decide the error outcome below.
                                long PLUGIN_RESTORE_FAILED_COUNT = cRestoreList.Count(item => item.PLUGIN_RESTORE_FAILED);
                                if (PLUGIN_RESTORE_FAILED_COUNT > 0)
                                    Manager.WriteLog("PLUGIN_RESTORE_FAILED => " + PLUGIN_RESTORE_FAILED_COUNT, 0);

                                AddStatus("");
                                AddStatus("");

                                // The outcome counts as having errors when any error count is
                                // positive, any plugin failed, or the done total differs from the
                                // selection. Example: 1000 selected, 995 done and 0 errors still
                                // reports errors. In that case the resume INI is kept.
                                if (Counters.Restore_Error_Count > 0 || (PLUGIN_RESTORE_FAILED_COUNT > 0) || (Counters.Restore_Done_Count + Counters.RES_Restore_Done_Count != Counters.Files_Selected))
                                {
                                    Clear_Temp_Folders(true); //08-09-2020
                                    if (bLoadCustom)
                                        AddStatus(getcultureText(langfile, "GarleVik", "statusMSG12",
                                                                 "Restore Completed with errors."));
                                    else
                                        AddStatus("Restore Completed with errors.");
                                    bRestoreCompleed = true;
                                }
                                else {
                                    Clear_Temp_Folders(true);//08-09-2020
                                // Only on a full success is the resume INI deleted. In multicore
                                // mode the temp databases are also dropped, and
                                // Update_SetNames_Status(0, 0) is called.
                                if (Delimon.Win32.IO.File.Exists(Filters.ResumeRestore_INI)) {
                                    Manager.WriteLog("DELETING - " + Filters.ResumeRestore_INI);
                                    Delimon.Win32.IO.File.Delete(Filters.ResumeRestore_INI);
                                }
                                if (Filters.USE_MULTICORE)
                                    Drop_TempDBs();
                                Update_SetNames_Status(0, 0);
                                    if (bLoadCustom)
                                        AddStatus(getcultureText(langfile, "GarleVik", "statusMSG13",
                                                                 "Restore Complete."));
                                    else
                                        AddStatus("Restore Complete.");
                                    // Even on this success path, a positive FailedExcpCount adds a
                                    // "completed with errors" line after "Restore Complete.".
                                    if (FailedExcpCount > 0) {
                                        if (bLoadCustom)
                                            AddStatus(getcultureText(langfile, "GarleVik", "statusMSG12",
                                                                     "Restore Completed with errors."));
                                        else
                                            AddStatus("Restore Completed with errors.");
                                    }
                                    bRestoreCompleed = true;

                                    // For Exchange mailbox restores, the first folder of TempPath,
                                    // taken after its first three characters, is looked up under
                                    // Restore_Location and deleted if empty. Example:
                                    // "C:\Temp\Work" becomes "Temp\Work" and then "Temp". If no
                                    // backslash follows, IndexOf returns -1 and Substring throws,
                                    // which is caught, so the whole remainder is used.
                                    if (Prompts.EXCHANGE_MAILBOX) {
                                        string strFolder = Preferences.TempPath;
                                        try {
                                            strFolder = strFolder.Substring(3);
                                            try {
                                                strFolder = strFolder.Substring(0, strFolder.IndexOf("\\"));
                                            }
                                            catch {
                                            }
                                            Manager.WriteLog("Deleting temp folders 1 - " + strFolder);
                                            if (!string.IsNullOrEmpty(strFolder) &&
                                                !string.IsNullOrEmpty(Filters.Restore_Location)) {
                                                strFolder = AppendBS(Filters.Restore_Location) + strFolder;
                                                Manager.WriteLog("Deleting temp folders 2 - " + strFolder);
                                                if (Directory.Exists(strFolder)) {
                                                    // The folder is removed only when it exists and
                                                    // DirectoryIsEmpty reports it empty, so restored
                                                    // content under it is never deleted here. Any error
                                                    // is ignored.
                                                    if (DirectoryIsEmpty(strFolder)) {
                                                        Manager.WriteLog("Deleting temp folders 3 - " + strFolder);
                                                        Directory.Delete(strFolder);
                                                    }
                                                }
                                            }
                                        }
                                        catch {
                                        }
                                    }
                                }
                                AddStatus("");
                                // bRestoreCompleed ends up true on every completion path, with or
                                // without errors.
                                bRestoreCompleed = true;

                                // Failure details are written when any of the three failure
                                // measures is positive.
                                if (FailedExcpCount > 0 || Counters.Restore_Error_Count > 0 || (PLUGIN_RESTORE_FAILED_COUNT > 0))
                                    Log_Failed_Info();
                                return; //return from restore complete condition
                            }
                            else {
                                try {
                                    // While work remains, tmrProgress is kept running, and so is
                                    // tmrCounters in single-core mode. This also restarts them
                                    // after the batch switch and retry steps.
                                    if (!Filters.USE_MULTICORE) {
                                        if (!tmrCounters.Enabled)
                                            tmrCounters.Enabled = true;
                                    }
                                    if (!tmrProgress.Enabled)
                                        tmrProgress.Enabled = true;
                                }
                                catch {
                                }
                            }

                            sRStep = "10";
                            try {
                                // Switching the stall check back on here makes it resume on the
                                // first tick after a batch switch that turned it off.
                                if (!tmrStallCheck.Enabled) {
                                    tmrStallCheck.Enabled = true;
                                    Manager.WriteLog("tmrStallCheck.Interval - " + tmrStallCheck.Interval + " : "
                                                     + tmrStallCheck.Enabled.ToString());
                                }
                            }
                            catch {
                            }

                            sRStep = "11";
                            sRStep = "12";
                            if (Manager.LogLevel == 4) {
                                Manager.WriteLog("::tmrRT1 - " + Counters.Download_Done_Count);
                                Manager.WriteLog("DOWNLOAD_IN_PROGRESS - " + Filters.DOWNLOAD_IN_PROGRESS.ToString(), 4);
                            }
                            // Decrypt and decompress dispatch happens here only in single-core
                            // mode. In multicore mode this tick dispatches only downloads.
                            if (!Filters.USE_MULTICORE) {
                                sRStep = "13";
                                // Runs when fewer items have ended (done plus error) than have
                                // left the download stage (done plus error). Example: 50
                                // downloaded and 0 download errors against 45 ended means 5 items
                                // still wait for decrypt or decompress.
                                if (Counters.Restore_Done_Count + Counters.Restore_Error_Count <
                                    Counters.Download_Done_Count + Counters.Download_Error_Count) {
                                    try {
                                        if (Manager.LogLevel == 4)
                                            Manager.WriteLog("DecryptionInProgress - " +
                                                             Counters.DecryptionInProgress.ToString());
                                        // One flag guards both decrypt and decompress, so at most
                                        // one of them is started per tick and none while it is
                                        // set. This method clears it only when nothing was found
                                        // to process; once a routine starts, the flag stays set
                                        // here.
                                        if (!Counters.DecryptionInProgress) {
                                            Counters.DecryptionInProgress = true;
                                            // Decompression is chosen before decryption. Only the
                                            // first non-empty set is passed on: Patch 2 items with
                                            // Stage 6 or above and bsStage 4, then items with
                                            // dependent files under the same conditions, then
                                            // plain Stage 4 items. Items flagged as failed are
                                            // left out.
                                            if (Counters.DECOMPRESS_ITEM_EXIST)
                                            {
                                                List<RestoreList> DCRP_Items =
                                                    cRestoreList.FindAll(obj => obj.Patch == 2 && obj.Stage >= 6 && obj.bsStage == 4 && obj.bsDECOMPESS_FAILED == false).ToList();
                                                if (DCRP_Items.Count == 0)
                                                    DCRP_Items =
                                                    cRestoreList.FindAll(obj => obj.HasDependentFile == true && obj.Stage >= 6 && obj.bsStage == 4 && obj.bsDECOMPESS_FAILED == false).ToList();
                                                if (DCRP_Items.Count == 0)
                                                    DCRP_Items =
                                                    cRestoreList.FindAll(
                                                    obj => obj.Stage == 4 && obj.DECOMPESS_FAILED == false).ToList();

                                                if (Manager.LogLevel == 4)
                                                    Manager.WriteLog("CHK 1");
                                                if (DCRP_Items.Count > 0) {
                                                    if (Manager.LogLevel == 4)
                                                        Manager.WriteLog("CHK 2 - " + DCRP_Items.Count);
                                                    if (!Manager.RUN_Via_SourceCode) {
                                                        thMain = new Thread(() => Decompress_Routine(DCRP_Items),
                                                                            Filters.MAX_STACK_SIZE);
                                                        thMain.Priority = ThreadPriority.Normal;
                                                        thMain.Start();
                                                    }
                                                    else
                                                        Decompress_Routine(DCRP_Items);
                                                }
                                                else {
                                                    // When there is nothing to decompress,
                                                    // Check_Item_Exist is called and the guard is
                                                    // released, so a later tick can try again.
                                                    Check_Item_Exist();
                                                    if (Manager.LogLevel == 4)
                                                        Manager.WriteLog("No items found to decompress");
                                                    Counters.DecryptionInProgress = false;
                                                }
                                            }
                                            else {
                                                if (Manager.LogLevel == 4)
                                                    Manager.WriteLog("No items found to decompress - " +
                                                                     Counters.DECRYPT_ITEM_EXIST.ToString());
                                                // The decrypt choice mirrors the decompress one,
                                                // with one step lower: Patch 2 items with Stage 4 or
                                                // above and bsStage 2, then dependent-file items,
                                                // then plain Stage 2 items. Items flagged as failed
                                                // in decryption are left out.
                                                if (Counters.DECRYPT_ITEM_EXIST) {
                                                    if (Manager.LogLevel == 4)
                                                        Manager.WriteLog("CHK 3");
                                                    List<RestoreList> DOWN_Items =
                                                        cRestoreList.FindAll(obj => obj.Patch == 2 && obj.Stage >= 4 && obj.bsStage == 2 && obj.bsDECRYPT_FAILED == false).ToList();
                                                    if (DOWN_Items.Count == 0)
                                                        DOWN_Items =
                                                        cRestoreList.FindAll(obj => obj.HasDependentFile == true && obj.Stage >= 4 && obj.bsStage == 2 && obj.bsDECRYPT_FAILED == false).ToList();
                                                    if (Manager.LogLevel == 4)
                                                        Manager.WriteLog("CHK 3.1 - " + DOWN_Items.Count);
                                                    if (DOWN_Items.Count == 0)
                                                        DOWN_Items =
                                                        cRestoreList.FindAll(
                                                            obj => obj.Stage == 2 && obj.DECRYPT_FAILED == false).ToList();
                                                    if (DOWN_Items.Count > 0)
                                                    {
                                                        if (Manager.LogLevel == 4)
                                                            Manager.WriteLog("CHK 3.2 - " + DOWN_Items.Count);
                                                        if (!Manager.RUN_Via_SourceCode) {
                                                            thMain = new Thread(() => Decrypt_Routine(DOWN_Items),
                                                                                Filters.MAX_STACK_SIZE);
                                                            thMain.Priority = ThreadPriority.Normal;
                                                            thMain.Start();
                                                        }
                                                        else
                                                            Decrypt_Routine(DOWN_Items);
                                                    }
                                                    else {
                                                        Check_Item_Exist();
                                                        if (Manager.LogLevel == 4)
                                                            Manager.WriteLog("No items found to decrypt");
                                                        Counters.DecryptionInProgress = false;
                                                    }
                                                }
                                                else
                                                {
                                                    Check_Item_Exist();
                                                    if (Manager.LogLevel == 4)
                                                        Manager.WriteLog("No items found to decrypt");
                                                    Counters.DecryptionInProgress = false;
                                                }
                                            }
                                        }
                                    }
                                    catch (StackOverflowException) {
                                        Manager.WriteLog("SOE(DCR)");
                                        // Running out of stack or memory during dispatch leads to
                                        // Force_Resume. Other exceptions from this step are only
                                        // logged, and the tick goes on to the download check.
                                        Force_Resume();
                                    }
                                    catch (OutOfMemoryException) {
                                        Manager.WriteLog("Excp(OME)(DCR)");
                                        Force_Resume();
                                    }
                                    catch (Exception ex) {
                                        Manager.WriteLog("Excp(DCR) - " + ex.Message, 0);
                                    }
                                }
                                else {
                                    sRStep = "14";
                                    if (Manager.LogLevel == 4) {
                                        Manager.WriteLog("=> (" + Counters.Restore_Done_Count + "+" +
                                                         Counters.Restore_Error_Count + ") < (" +
                                                         Counters.Download_Done_Count + "+" +
                                                         Counters.Download_Error_Count + ")");
                                        Manager.WriteLog("CHK 4");
                                    }
                                    // Once ended items have caught up with downloads,
                                    // Reset_Counters(4) is called instead of a dispatch.
                                    Reset_Counters(4);
                                }
                            }
                            sRStep = "15";
                            if (Manager.LogLevel == 4)
                                Manager.WriteLog("::tmrRT3", 4);
                            // Downloads are dispatched while fewer items than Batch_Count have
                            // finished downloading (done plus error). Example: batch 400 with 380
                            // done and 5 errors gives 385 < 400.
                            if (Counters.Download_Done_Count + Counters.Download_Error_Count < Counters.Batch_Count) {
                                sRStep = "16";
                                try {
                                    if (Manager.LogLevel == 4)
                                        Manager.WriteLog("::DOWN_CHK", 4);
                                    Application.DoEvents();

                                    // The fetching and pause flags are checked again because the
                                    // DoEvents just before may have handled a pause click or let a
                                    // load change state.
                                    if (!bFetchingItemsFromDB && Counters.Files_Selected > 0 && !Filters.PAUSE_RESTORE) {
                                        // For multiple-session transfers, only the Access type
                                        // downloads here, through Session_Download inline, and the
                                        // flag is cleared afterwards. Multi-session SQL starts
                                        // nothing at this point.
                                        if (Filters.IsMultipleSessionTransfer) {
                                            if (DBConn.DB_Type == (int)DB_TYPE.Access) {
                                                Session_Download();
                                                Filters.DOWNLOAD_IN_PROGRESS = false;
                                            }
                                        }
                                        else {
                                            if (Manager.LogLevel == 4)
                                                Manager.WriteLog("::DOWN_CHK - 1", 4);
                                            if (Manager.LogLevel == 4)
                                                Manager.WriteLog("::DOWN_CHK - 2", 4);
                                            if (Manager.LogLevel == 4)
                                                Manager.WriteLog("::DOWN_CHK - 3 - " +
                                                                 Filters.DOWNLOAD_IN_PROGRESS.ToString(), 4);

                                            // A new Download_Routine starts only while
                                            // DOWNLOAD_IN_PROGRESS is clear. This method never
                                            // sets that flag; it only clears it, on the retry path
                                            // and after Session_Download.
                                            if (!Filters.DOWNLOAD_IN_PROGRESS) {
                                                if (!Manager.RUN_Via_SourceCode) {
                                                    if (Manager.LogLevel == 4)
                                                        Manager.WriteLog("::DOWN_CHK - 4");
                                                    thMain = new Thread(() => Download_Routine(),
                                                                        Filters.MAX_STACK_SIZE);
                                                    thMain.Priority = ThreadPriority.Normal;
                                                    thMain.Start();
                                                }
                                                else
                                                    Download_Routine();
                                            }
                                        }

                                        Application.DoEvents();
                                    }
                                }
                                catch (OutOfMemoryException) {
                                    // A memory failure during download dispatch leads to
                                    // Force_Resume, as in the decrypt block.
                                    Manager.WriteLog("Excp(OME)(tmrRestore_Tick)");
                                    Force_Resume();
                                }
                                catch (Exception ex) {
                                    // Exceptions whose message contains the null-reference text
                                    // are dropped without a log entry. Others log the inner
                                    // exception's message if there is one, otherwise their own,
                                    // together with the sRStep marker.
                                    if (ex.Message.ToString().Contains("Object reference not set to an instance of an object"))
                                    {
                                    }
                                    else {
                                        if (ex.InnerException != null)
                                            Manager.WriteLog(
                                                "Excp(tmrRestore_Tick) - (P:" + sRStep + ") - " +
                                                ex.InnerException.Message, 0);
                                        else
                                            Manager.WriteLog("Excp(tmrRestore_Tick) - (P:" + sRStep + ") - " + ex.Message, 0);
                                    }
                                }
                            }
                        } else if (Counters.Files_Selected == 0)
                            Manager.WriteLog("Files_Selected - " + Counters.Files_Selected, 0);

                        // Last checkpoint. An exception after this point is logged with "17" as
                        // the marker.
                        sRStep = "17";
                        Application.DoEvents();
                    }
                    catch (StackOverflowException) {
                        // The middle catch layer covers the whole pipeline section and behaves
                        // like the download catch. Stack or memory failures lead to Force_Resume,
                        // and other exceptions are logged unless their message is the
                        // null-reference text.
                        Manager.WriteLog("SOE(RT)");
                        Force_Resume();
                    }
                    catch (OutOfMemoryException) {
                        Manager.WriteLog("Excp(OME)(RT)");
                        Force_Resume();
                    }
                    catch (Exception ex) {
                        if (ex.Message.ToString().Contains("Object reference not set to an instance of an object")) {
                        }
                        else
                        {
                            if (ex.InnerException != null)
                                Manager.WriteLog(
                                    "Excp(tmrRestore_Tick) - (P:" + sRStep + ") - " + ex.InnerException.Message, 0);
                            else
                                Manager.WriteLog(
                                    "Excp(tmrRestore_Tick) - (P:" + sRStep + ") - " + ex.Message, 0);
                        }
                    }
                } //if(!Filters.PAUSE_RESTORE)
            } catch (StackOverflowException) {
                // The outer layer also covers the label update and the first-batch setup, which
                // lie outside the inner try blocks.
                Manager.WriteLog("SOE(RT)");
                Force_Resume();
            } catch (OutOfMemoryException) {
                Manager.WriteLog("Excp(OME)(RT)");
                Force_Resume();
            } catch (Exception ex) {
                // As in the inner layers, null-reference messages are dropped and other exceptions
                // are logged with the last sRStep reached.
                if (ex.Message.ToString().Contains("Object reference not set to an instance of an object")) {
                }
                else {
                    if (ex.InnerException != null)
                        Manager.WriteLog(
                            "Excp(tmrRestore_Tick) - (P:" + sRStep + ") - " + ex.InnerException.Message, 0);
                    else
                        Manager.WriteLog(
                            "Excp(tmrRestore_Tick) - (P:" + sRStep + ") - " + ex.Message, 0);
                }
            }
        }

    }
}
