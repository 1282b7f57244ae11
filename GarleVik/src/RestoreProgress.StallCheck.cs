/*
 * Watches a running restore for stalls and also handles the restore window's controls, layout,
 * database reset and size formatting. Stall_Check_Routine runs on each timer tick and compares the
 * done, error, download, decrypt and decompress counts with the snapshots kept in the SC_LAST_*
 * fields. When none of them moved, it increments SC_RETRY_COUNT and escalates. It may clear the
 * parallel-decrypt flags, start Parallel_Decrypt again and rewind stage-1 items, and it ends by
 * passing each stuck item to Delete_Data and setting a failure flag. Any tick that sees movement
 * zeroes SC_RETRY_COUNT, so escalation needs consecutive stalled ticks. Background work is started
 * on new threads assigned to the shared thMain field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Forms;


namespace GarleVik
{
    public partial class RestoreProgress : System.Windows.Forms.Form
    {
		/// <summary>
		/// Timer Elapsed handler that decides once per tick whether the restore has stalled.
		/// Progress is judged against the SC_LAST_* snapshots from the previous tick, and the
		/// escalation state lives in SC_RETRY_COUNT, so both persist between ticks and any code
		/// that resets them changes when recovery starts.
		/// </summary>
		private void Stall_Check_Routine(object sender, System.Timers.ElapsedEventArgs e)
    {
        try
        {
            // Skip the tick while bFetchingItemsFromDB is set. The finally block still runs on
            // this early return, so the interval check and the status-update thread still happen.
            if (bFetchingItemsFromDB)
                return;

            // For the SQL database type the routine does nothing beyond its finally block.
            if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                return;
            Manager.WriteLog("SC_Routine - START", 3);
            Reset_Counters(0); // Used to reset the buffered counters
            bool isProgress = false;
            // Check only while a batch exists and is unfinished. Example: Batch_Count 200 with 150
            // done and 50 errors sums to 200, so the batch counts as complete and the else branch
            // only logs the match.
            if ((Counters.Batch_Count > 0) && !(Counters.Restore_Done_Count + Counters.Restore_Error_Count == Counters.Batch_Count))
            {

                #region Check Counters
                // Each of the five checks compares a live count with its snapshot. Any difference
                // marks progress and moves the snapshot forward, so the next tick measures only
                // new work. One changed counter is enough for the whole tick to count as progress.
                if (!(SC_LAST_RESTORE_DONE_COUNT == Counters.Restore_Done_Count))
                {
                    isProgress = true;
                    Manager.WriteLog("SC_LAST_RESTORE_DONE_COUNT - " + SC_LAST_RESTORE_DONE_COUNT, 3);
                    SC_LAST_RESTORE_DONE_COUNT = Counters.Restore_Done_Count;
                }

                if (!(SC_LAST_RESTORE_ERROR_COUNT == Counters.Restore_Error_Count))
                {
                    isProgress = true;
                    Manager.WriteLog("SC_LAST_RESTORE_ERROR_COUNT - " + SC_LAST_RESTORE_ERROR_COUNT, 3);
                    SC_LAST_RESTORE_ERROR_COUNT = Counters.Restore_Error_Count;
                }

                if (!(SC_LAST_DOWNLOAD_DONE_COUNT == Counters.Download_Done_Count))
                {
                    isProgress = true;
                    Manager.WriteLog("SC_LAST_DOWNLOAD_DONE_COUNT - " + SC_LAST_DOWNLOAD_DONE_COUNT, 3);
                    SC_LAST_DOWNLOAD_DONE_COUNT = Counters.Download_Done_Count;
                }

                // Decrypted items are counted from cRestoreList rather than Counters: any item at
                // stage 4 or higher whose DECRYPT_FAILED flag is clear. The same predicate is
                // evaluated again to store the snapshot.
                if (!(SC_LAST_DECRYPT_DONE_COUNT == cRestoreList.Count(x => x.Stage >= 4 && !x.DECRYPT_FAILED)))
                {
                    isProgress = true;
                    Manager.WriteLog("SC_LAST_DECRYPT_DONE_COUNT - " + SC_LAST_DECRYPT_DONE_COUNT, 3);
                    SC_LAST_DECRYPT_DONE_COUNT = cRestoreList.Count(x => x.Stage >= 4 && !x.DECRYPT_FAILED);
                }

                // Same idea for decompression, using stage 6 or higher and a clear
                // DECOMPESS_FAILED flag.
                if (!(SC_LAST_DECOMPRESS_DONE_COUNT == cRestoreList.Count(x => x.Stage >= 6 && !x.DECOMPESS_FAILED)))
                {
                    isProgress = true;
                    Manager.WriteLog("SC_LAST_DECOMPRESS_DONE_COUNT - " + SC_LAST_DECOMPRESS_DONE_COUNT, 3);
                    SC_LAST_DECOMPRESS_DONE_COUNT = cRestoreList.Count(x => x.Stage >= 6 && !x.DECOMPESS_FAILED);
                }

                #endregion

                // No counter moved since the last tick, so the routine gathers the stuck items and
                // escalates. A tick with progress takes the else branch, which sets SC_RETRY_COUNT
                // back to 0.
                if (!isProgress)
                {
                        // Stuck items are those below stage 12 with none of the eight failure
                        // flags set: normal and bs-prefixed pairs for download, decrypt and
                        // decompress, plus the patch and plugin flags. Items already flagged as
                        // failed are left out, so this tick does not touch them.
                        List<RestoreList> sc_Count = cRestoreList.FindAll(item => item.Stage < 12 && (!item.DOWNLOAD_FAILED && !item.bsDOWNLOAD_FAILED && !item.DECRYPT_FAILED && !item.bsDECRYPT_FAILED && !item.DECOMPESS_FAILED && !item.bsDECOMPESS_FAILED && !item.BB_APPLYPATCH_FAILED && !item.PLUGIN_RESTORE_FAILED)).ToList();

                    Manager.WriteLog("SC_Count:" + sc_Count.Count, 3);
                        // Counts consecutive stalled ticks. It is incremented before the threshold
                        // checks, so the first stalled tick sees 1 and the tenth sees 10.
                        SC_RETRY_COUNT++;

                    // More than 100 stuck items takes the gradual recovery path. With 100 or
                    // fewer, only the first item's size is checked below.
                    if (sc_Count.Count > 100)
                    {
                        // Stalled ticks 1 to 9 only attempt gentle recovery and then return. On
                        // the tenth the count is zeroed and control falls through to the forced
                        // per-item reset loop. Example: with a 120-second interval, that is 1,200
                        // seconds without movement.
                        if (SC_RETRY_COUNT < 10)
                        {
                            Manager.WriteLog("SC_RETRY_COUNT:" + SC_RETRY_COUNT, 3);
                            try
                            {

                                // On the second stalled tick, only the parallel-decrypt completion
                                // flags are cleared.
                                if (SC_RETRY_COUNT == 2)
                                {
                                    Parallel_Dcrp_Completed = false;
                                    Parallel_Dcrp_Completed_Split = false;
                                }

                                // On the fifth stalled tick, the decrypt flags are cleared again
                                // and Parallel_Decrypt is started. Stage-1 items are then rewound
                                // to stage 0, and Parallel_Down_Serv_Completed is set to true.
                                if (SC_RETRY_COUNT == 5)
                                {
                                    Parallel_Dcrp_Completed = false;
                                    Parallel_Dcrp_Completed_Split = false;

                                        // Parallel_Decrypt runs on a new thread whose stack size
                                        // is Filters.MAX_STACK_SIZE. When RUN_Via_SourceCode is
                                        // set, it runs inline instead and blocks this handler
                                        // until it returns.
                                        if (!Manager.RUN_Via_SourceCode)
                                    {
                                        thMain = new System.Threading.Thread(() => this.Parallel_Decrypt(), Filters.MAX_STACK_SIZE);
                                        thMain.Start();
                                    }
                                    else
                                        Parallel_Decrypt();
                                    // Each stuck item still at stage 1 is rewound to stage 0 and
                                    // its download failure flag is cleared.
                                    // Filters.DOWNLOAD_IN_PROGRESS is cleared whenever such an
                                    // item is found.
                                    foreach (RestoreList item in sc_Count)
                                    {
                                        if (item.Stage == 1)
                                        {
                                            item.Stage = 0;
                                            Manager.WriteLog("SC_Reset(0) => " + item.CatID + " => [S : " + item.Stage + "] => (" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ") => " + item.OrigName, 3);
                                            item.DOWNLOAD_FAILED = false;
                                                Filters.DOWNLOAD_IN_PROGRESS = false;
                                        }
                                    }

                                    // The flag is logged before it is overwritten, so the log
                                    // shows its state at the fifth stalled tick.
                                    Manager.WriteLog("Parallel_Down_Serv_Completed(1) => " + Parallel_Down_Serv_Completed.ToString());

                                    Parallel_Down_Serv_Completed = true;
                                }

                                        // DoEvents and Refresh run on every stalled tick from 1 to
                                        // 9 of a large stall. An exception anywhere in this
                                        // recovery block is discarded, so the status update below
                                        // still starts.
                                        System.Windows.Forms.Application.DoEvents();
                                this.Refresh();

                            }
                            catch
                            {
                            }

                            // A status-update thread starts before returning. thMain is reassigned
                            // each time, so it holds only the most recently started thread.
                            try
                            {
                                thMain = new System.Threading.Thread(() => this.Update_Success_RStatus(), Filters.MAX_STACK_SIZE);
                                thMain.Start();
                            }
                            catch
                            {
                            }

                            // Early return: the finally block still runs, but the END log line at
                            // the bottom is not written for this tick.
                            return; // Exit Sub
                        }
                        else
                        {
                            // Tenth stalled tick of a large stall: zero the count and fall through
                            // to the forced reset loop.
                            SC_RETRY_COUNT = 0;
                        }
                    }
                    else
                    {
                        // Single File item forcely selected - Retry Immediately

                        RestoreList sc_Item = sc_Count.FirstOrDefault();
                        // The threshold is 50 × 1024² = 52,428,800 bytes, and only the first item
                        // of sc_Count is inspected. A larger first item gets up to nine stalled
                        // ticks with only a status update. A smaller one goes straight to the
                        // forced reset loop on the first stalled tick.
                        if (sc_Item.OrigSize > (int)(50 * Math.Pow(1024, 2)))
                        {
                            // Same ten-tick limit as the large-stall path: ticks 1 to 9 return
                            // after starting a status update, and the tenth zeroes the count and
                            // falls through.
                            if (SC_RETRY_COUNT < 10)
                            {
                                try
                                {
                                    thMain = new System.Threading.Thread(() => this.Update_Success_RStatus(), Filters.MAX_STACK_SIZE);
                                    thMain.Start();
                                }
                                catch
                                {
                                }

                                return;
                            }
                            else
                            {
                                SC_RETRY_COUNT = 0;
                            }
                        }
                    }

                    // Forced reset: each stuck item is handled according to its current stage. An
                    // exception on one item is discarded and the loop moves on to the next.
                    foreach (RestoreList sc_Item in sc_Count)
                    {
                        try
                        {
                            Manager.WriteLog("SC_RESET START", 3);
                            // Stage-1 items: server items get one in-place retry before they are
                            // failed, and other items are failed at once.
                            if (sc_Item.Stage == 1)
                            {

                                if (sc_Item.Server)
                                {
                                    // RetryDownload_BatchLevel records that the single retry was
                                    // used. On the first stall the item is rewound to stage 0 with
                                    // its failure flag cleared. A later stall that finds the flag
                                    // set sends the item to Delete_Data instead.
                                    if (!sc_Item.RetryDownload_BatchLevel)
                                    {
                                        sc_Item.RetryDownload_BatchLevel = true;
                                        sc_Item.DOWNLOAD_FAILED = false;
                                        sc_Item.Stage = 0;
                                        Manager.WriteLog("SC_Reset => " + sc_Item.CatID + " => [S : " + sc_Item.Stage + "] => (" + SizeSuffix(Convert.ToInt64(sc_Item.OrigSize)) + ") => " + sc_Item.OrigName, 3);
                                    }
                                    else
                                    {
                                        Manager.WriteLog("SC_Reset => " + sc_Item.CatID + " => [S : " + sc_Item.Stage + "] => (" + SizeSuffix(Convert.ToInt64(sc_Item.OrigSize)) + ") => " + sc_Item.OrigName, 3);
                                        // Every Delete_Data call in this loop passes 1 as the
                                        // second argument. The call is not awaited, and the
                                        // failure flag is set only if the returned task has
                                        // already completed when IsCompleted is read.
                                        var task = Delete_Data(sc_Item, 1);
                                        if (task.IsCompleted)
                                            sc_Item.DOWNLOAD_FAILED = true;
                                    }
                                }
                                else
                                {
                                    Manager.WriteLog("SC_Reset => " + sc_Item.CatID + " => [S : " + sc_Item.Stage + "] => (" + SizeSuffix(Convert.ToInt64(sc_Item.OrigSize)) + ") => " + sc_Item.OrigName, 3);
                                    var task = Delete_Data(sc_Item, 1);
                                    if (task.IsCompleted)
                                        sc_Item.DOWNLOAD_FAILED = true;
                                }

                                // Cleared for every stage-1 item, whichever branch it took.
                                Filters.DOWNLOAD_IN_PROGRESS = false;
                            }
                            else if (sc_Item.Stage == 3)
                            {
                                // Stage-3 items go to Delete_Data and may be marked with
                                // DECRYPT_FAILED. The shared DecryptionInProgress flag is cleared
                                // either way.
                                Manager.WriteLog("SC_Reset => " + sc_Item.CatID + " => [S : " + sc_Item.Stage + "] => (" + SizeSuffix(Convert.ToInt64(sc_Item.OrigSize)) + ") => " + sc_Item.OrigName, 3);
                                var task = Delete_Data(sc_Item, 1);
                                if (task.IsCompleted)
                                    sc_Item.DECRYPT_FAILED = true;
                                Counters.DecryptionInProgress = false;
                            }
                            else if (sc_Item.Stage == 5)
                            {
                                // Stage-5 items get the same treatment with DECOMPESS_FAILED, and
                                // DecompressionInProgress is cleared.
                                Manager.WriteLog("SC_Reset => " + sc_Item.CatID + " => [S : " + sc_Item.Stage + "] => (" + SizeSuffix(Convert.ToInt64(sc_Item.OrigSize)) + ") => " + sc_Item.OrigName, 3);
                                var task = Delete_Data(sc_Item, 1);
                                if (task.IsCompleted)
                                    sc_Item.DECOMPESS_FAILED = true;
                                Counters.DecompressionInProgress = false;
                            }
                            else
                            {
                                // Any other stage: the counters are logged. Only for the SQL
                                // database type is the item passed to Delete_Data and possibly
                                // marked with LONGPATH_RESTORE_FAILED.
                                Log_Counters_Info();

                                if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                                {
                                    Manager.WriteLog("SC_Others => " + sc_Item.CatID + " => [S : " + sc_Item.Stage + "] => (" + SizeSuffix(Convert.ToInt64(sc_Item.OrigSize)) + ") => " + sc_Item.OrigName, 3);
                                    Manager.WriteLog("Temporarily put it as failed & proceed to next batch" + sc_Item.OrigName, 0);
                                    var task = Delete_Data(sc_Item, 1);
                                    if (task.IsCompleted)
                                        sc_Item.LONGPATH_RESTORE_FAILED = true;
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                else
                    SC_RETRY_COUNT = 0;
            }
            else
            {
                // Reached when there is no batch, or when every item is already counted as done or
                // failed.
                Manager.WriteLog("SC=> Count Match", 3);
            }
        }
        catch (System.Exception ex)
        {
        }
        finally
        {
            // When Filters.StallCheckInterval differs from StallCheckInterval_OldValue, the
            // running timer is stopped. A new one built from the current interval is then stored
            // in timerStallCheck and started.
            try
            {
                if (!(Filters.StallCheckInterval_OldValue == Filters.StallCheckInterval))
                {
                    Manager.WriteLog("SC_Routine - Interval Updated(" + Filters.StallCheckInterval_OldValue + "-" + Filters.StallCheckInterval + ")", 3);
                        timerStallCheck.Stop();
                    // Intervals below 60 seconds are raised to 120, not to 60. Example: 45 becomes
                    // 120 and gives a 120,000 ms timer, while 90 stays as it is and gives 90,000
                    // ms.
                    if (Filters.StallCheckInterval < 60)
                        Filters.StallCheckInterval = 120;
                        timerStallCheck = new System.Timers.Timer((System.TimeSpan.FromSeconds(Filters.StallCheckInterval)).TotalMilliseconds);
                        timerStallCheck.Start();
                }
            }
            catch
            {
            }

            // Runs on every exit from the try block, including each early return, so every tick
            // starts a status-update thread here. On paths that already started one above, this is
            // a second thread.
            try
            {
                thMain = new Thread(() => this.Update_Success_RStatus(), Filters.MAX_STACK_SIZE);
                thMain.Start();
            }
            catch
            {
            }
        }

        // Written only when the try block ran to its end without returning.
        Manager.WriteLog("SC_Routine - END", 3);
    }

        /// <summary>
        /// Refreshes the progress display each time the form is activated. Errors from
        /// Update_Progress are discarded.
        /// </summary>
        private void RestoreProgress_Activated(object sender, System.EventArgs e)
	{
          try
          {
            Update_Progress();
          }
          catch
          {
          }
        }

       /// <summary>
       /// Starts Windows Explorer with Filters.Restore_Location as its argument. A failure to start
       /// it is ignored.
       /// </summary>
       private void lnklblRestoreLocation_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
	{
		try
		{
			System.Diagnostics.Process.Start("explorer.exe", Filters.Restore_Location);
		}
		catch (System.Exception ex)
		{
		}
	}

        private void close_file_if_already_oppen()
	{
                try
		{
		}
		catch (System.Exception ex)
		{
		}
	}

        /// <summary>
        /// Manual check triggered by clicking cpRestored. It resets and logs the counters, runs
        /// VerifyStallCheck in the background, logs failure details, and then opens the log file in
        /// Notepad.
        /// </summary>
        private void cpRestored_Click(object sender, System.EventArgs e)
	{
            try
            {
                Manager.WriteLog("=> MANUAL CHECK");
                Reset_Counters(0);
                Log_Counters_Info();

                try
                {
                    // Unlike the other threads in this file, this one uses the default stack size.
                    // The handler does not wait for it, so Log_Failed_Info and Notepad run while
                    // VerifyStallCheck may still be working.
                    thMain = new System.Threading.Thread(() => VerifyStallCheck());
                    thMain.Start();
                }
                catch
                {

                }                

                Log_Failed_Info();
                try
		{
					System.Diagnostics.Process.Start("notepad.exe", Manager.LogFile);
		}
		catch (System.Exception ex)
		{
				// Only a failure to launch Notepad is logged. Errors elsewhere in the handler are
				// discarded by the outer catch.
				Manager.WriteLog("Excp(Log_Failed_Info) - " + ex.Message.ToString());
		}
        }
		catch (System.Exception ex)
		{
		}
	}


     /// <summary>
     /// Tries a fresh login between two pauses and reports the result. DoEvents processes pending
     /// window messages around the blocking call. The result is also stored in the bLogin field. If
     /// anything throws, the method returns false and bLogin keeps its previous value.
     /// </summary>
     private bool CheckConnectivity()
	{
		try
		{
				System.Windows.Forms.Application.DoEvents();
		// Do_While_Delay is given 1000 both before and after the login call.
		Do_While_Delay(1000);
		bLogin = DoLogin(true);
		System.Windows.Forms.Application.DoEvents();
		Do_While_Delay(1000);
		return bLogin;
        }
		catch (System.Exception ex)
		{
				Manager.WriteLog("Excp(CheckConnectivity) - " + ex.Message.ToString());
				return false;
		}
	}

     /// <summary>
     /// Moves the header labels and status controls to fixed pixel positions chosen by the culture
     /// name. Matching is an exact string comparison, and any unmatched name uses the default case,
     /// whose coordinates equal the English US ones. The colon and value columns shift right for
     /// longer captions: for example, the colon sits at x 111 for English US and at x 176 for
     /// French (Canadian).
     /// </summary>
     private void setuicontrolsML(string culture)
	{
        try
        {
            switch (culture)
            {
                case "English US":
                    {
                        lblBackupSet.Location = new System.Drawing.Point(8, 6);
                        lblbackupsetcolon.Location = new System.Drawing.Point(111, 7);
                        lblBackupSetName.Location = new System.Drawing.Point(127, 4);
                        lblBLocation.Location = new System.Drawing.Point(8, 31);
                        lblBLocationcolon.Location = new System.Drawing.Point(111, 31);
                        lblBackupLocation.Location = new System.Drawing.Point(127, 28);
                        lblRLocation.Location = new System.Drawing.Point(8, 55);
                        lblRlocationcolon.Location = new System.Drawing.Point(111, 56);
                        lnklblRestoreLocation.Location = new System.Drawing.Point(128, 52);
                        chkCloseRestoreFinish.Location = new System.Drawing.Point(301, 34);
                        lblSelected.Location = new System.Drawing.Point(153, 258);
                        lblRestored.Location = new System.Drawing.Point(389, 258);
                        lblWorkInProgress.Location = new System.Drawing.Point(9, 280);
                        StatuslblTime.Location = new System.Drawing.Point(483, 375);
                        break;
                    }

                case "French (Canadian)":
                    {
                        lblBackupSet.Location = new System.Drawing.Point(8, 6);
                        lblbackupsetcolon.Location = new System.Drawing.Point(176, 7);
                        lblBackupSetName.Location = new System.Drawing.Point(192, 4);
                        lblBLocation.Location = new System.Drawing.Point(8, 31);
                        lblBLocationcolon.Location = new System.Drawing.Point(176, 31);
                        lblBackupLocation.Location = new System.Drawing.Point(192, 28);
                        lblRLocation.Location = new System.Drawing.Point(8, 55);
                        lblRlocationcolon.Location = new System.Drawing.Point(176, 56);
                        lnklblRestoreLocation.Location = new System.Drawing.Point(193, 52);
                        chkCloseRestoreFinish.Location = new System.Drawing.Point(301, 34);
                        lblSelected.Location = new System.Drawing.Point(153, 258);
                        lblRestored.Location = new System.Drawing.Point(389, 258);
                        lblWorkInProgress.Location = new System.Drawing.Point(9, 280);
                        StatuslblTime.Location = new System.Drawing.Point(490, 375);
                        break;
                    }

                case "German":
                    {
                        lblBackupSet.Location = new System.Drawing.Point(8, 6);
                        lblbackupsetcolon.Location = new System.Drawing.Point(180, 7);
                        lblBackupSetName.Location = new System.Drawing.Point(190, 4);
                        lblBLocation.Location = new System.Drawing.Point(8, 31);
                        lblBLocationcolon.Location = new System.Drawing.Point(180, 31);
                        lblBackupLocation.Location = new System.Drawing.Point(190, 28);
                        lblRLocation.Location = new System.Drawing.Point(8, 55);
                        lblRlocationcolon.Location = new System.Drawing.Point(180, 56);
                        lnklblRestoreLocation.Location = new System.Drawing.Point(190, 52);
                        chkCloseRestoreFinish.Location = new System.Drawing.Point(301, 34);
                        lblSelected.Location = new System.Drawing.Point(146, 258);
                        lblRestored.Location = new System.Drawing.Point(386, 258);
                        lblWorkInProgress.Location = new System.Drawing.Point(9, 280);
                        StatuslblTime.Location = new System.Drawing.Point(470, 375);
                        break;
                    }

                case "Hungarian":
                    {
                        lblBackupSet.Location = new System.Drawing.Point(8, 6);
                        lblbackupsetcolon.Location = new System.Drawing.Point(176, 7);
                        lblBackupSetName.Location = new System.Drawing.Point(192, 4);
                        lblBLocation.Location = new System.Drawing.Point(8, 31);
                        lblBLocationcolon.Location = new System.Drawing.Point(176, 31);
                        lblBackupLocation.Location = new System.Drawing.Point(192, 28);
                        lblRLocation.Location = new System.Drawing.Point(8, 55);
                        lblRlocationcolon.Location = new System.Drawing.Point(176, 56);
                        lnklblRestoreLocation.Location = new System.Drawing.Point(193, 52);
                        chkCloseRestoreFinish.Location = new System.Drawing.Point(301, 34);
                        lblSelected.Location = new System.Drawing.Point(146, 258);
                        lblRestored.Location = new System.Drawing.Point(386, 258);
                        lblWorkInProgress.Location = new System.Drawing.Point(9, 280);
                        StatuslblTime.Location = new System.Drawing.Point(498, 375);
                        break;
                    }

                // Italian sets no position for lblRLocation, lblRlocationcolon or
                // lnklblRestoreLocation, so those keep their previous location. Its first two rows
                // also use x and y values that differ from the other cases.
                case "Italian":
                    {
                        lblBackupSet.Location = new System.Drawing.Point(6, 6);
                        lblbackupsetcolon.Location = new System.Drawing.Point(128, 7);
                        lblBackupSetName.Location = new System.Drawing.Point(144, 4);
                        lblBLocation.Location = new System.Drawing.Point(5, 35);
                        lblBLocationcolon.Location = new System.Drawing.Point(128, 36);
                        lblBackupLocation.Location = new System.Drawing.Point(144, 33);
                        chkCloseRestoreFinish.Location = new System.Drawing.Point(301, 34);
                        lblSelected.Location = new System.Drawing.Point(146, 258);
                        lblRestored.Location = new System.Drawing.Point(386, 258);
                        lblWorkInProgress.Location = new System.Drawing.Point(9, 280);
                        StatuslblTime.Location = new System.Drawing.Point(472, 375);
                        break;
                    }

                case "Portuguese":
                    {
                        lblBackupSet.Location = new System.Drawing.Point(8, 6);
                        lblbackupsetcolon.Location = new System.Drawing.Point(176, 7);
                        lblBackupSetName.Location = new System.Drawing.Point(192, 4);
                        lblBLocation.Location = new System.Drawing.Point(8, 31);
                        lblBLocationcolon.Location = new System.Drawing.Point(176, 31);
                        lblBackupLocation.Location = new System.Drawing.Point(192, 28);
                        lblRLocation.Location = new System.Drawing.Point(8, 55);
                        lblRlocationcolon.Location = new System.Drawing.Point(176, 56);
                        lnklblRestoreLocation.Location = new System.Drawing.Point(193, 52);
                        chkCloseRestoreFinish.Location = new System.Drawing.Point(301, 34);
                        lblSelected.Location = new System.Drawing.Point(146, 258);
                        lblRestored.Location = new System.Drawing.Point(386, 258);
                        lblWorkInProgress.Location = new System.Drawing.Point(9, 280);
                        StatuslblTime.Location = new System.Drawing.Point(471, 375);
                        break;
                    }

                case "Spanish (Spanish)":
                    {
                        lblBackupSet.Location = new System.Drawing.Point(8, 6);
                        lblbackupsetcolon.Location = new System.Drawing.Point(176, 7);
                        lblBackupSetName.Location = new System.Drawing.Point(192, 4);
                        lblBLocation.Location = new System.Drawing.Point(8, 31);
                        lblBLocationcolon.Location = new System.Drawing.Point(176, 31);
                        lblBackupLocation.Location = new System.Drawing.Point(192, 28);
                        lblRLocation.Location = new System.Drawing.Point(8, 55);
                        lblRlocationcolon.Location = new System.Drawing.Point(176, 56);
                        lnklblRestoreLocation.Location = new System.Drawing.Point(193, 52);
                        chkCloseRestoreFinish.Location = new System.Drawing.Point(301, 34);
                        lblSelected.Location = new System.Drawing.Point(146, 258);
                        lblRestored.Location = new System.Drawing.Point(386, 258);
                        lblWorkInProgress.Location = new System.Drawing.Point(9, 280);
                        StatuslblTime.Location = new System.Drawing.Point(455, 375);
                        break;
                    }

                case "Swedish":
                    {
                        lblBackupSet.Location = new System.Drawing.Point(8, 6);
                        lblbackupsetcolon.Location = new System.Drawing.Point(176, 7);
                        lblBackupSetName.Location = new System.Drawing.Point(192, 4);
                        lblBLocation.Location = new System.Drawing.Point(8, 31);
                        lblBLocationcolon.Location = new System.Drawing.Point(176, 31);
                        lblBackupLocation.Location = new System.Drawing.Point(192, 28);
                        lblRLocation.Location = new System.Drawing.Point(8, 55);
                        lblRlocationcolon.Location = new System.Drawing.Point(176, 56);
                        lnklblRestoreLocation.Location = new System.Drawing.Point(193, 52);
                        chkCloseRestoreFinish.Location = new System.Drawing.Point(301, 34);
                        lblSelected.Location = new System.Drawing.Point(163, 258);
                        lblRestored.Location = new System.Drawing.Point(391, 258);
                        lblWorkInProgress.Location = new System.Drawing.Point(9, 280);
                        StatuslblTime.Location = new System.Drawing.Point(479, 375);
                        break;
                    }

                default:
                    {
                        lblBackupSet.Location = new System.Drawing.Point(8, 6);
                        lblbackupsetcolon.Location = new System.Drawing.Point(111, 7);
                        lblBackupSetName.Location = new System.Drawing.Point(127, 4);
                        lblBLocation.Location = new System.Drawing.Point(8, 31);
                        lblBLocationcolon.Location = new System.Drawing.Point(111, 31);
                        lblBackupLocation.Location = new System.Drawing.Point(127, 28);
                        lblRLocation.Location = new System.Drawing.Point(8, 55);
                        lblRlocationcolon.Location = new System.Drawing.Point(111, 56);
                        lnklblRestoreLocation.Location = new System.Drawing.Point(128, 52);
                        chkCloseRestoreFinish.Location = new System.Drawing.Point(301, 34);
                        lblSelected.Location = new System.Drawing.Point(153, 258);
                        lblRestored.Location = new System.Drawing.Point(389, 258);
                        lblWorkInProgress.Location = new System.Drawing.Point(9, 280);
                        StatuslblTime.Location = new System.Drawing.Point(483, 375);
                        break;
                    }
            }
        }
        catch (System.Exception ex)
        {
        }
    }



       /// <summary>
       /// While bRestoreCompleed is false, the counters are reset and logged and the user must
       /// confirm before anything closes. Once it is true, the same shutdown runs without asking.
       /// </summary>
       private void lbtnClose_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
	{
        try
        {
            if (!bRestoreCompleed)
            {
                Reset_Counters(0);
                Log_Counters_Info();
                string mess = string.Empty;
                // When bLoadCustom is set, the prompt comes from the language file through
                // getcultureText, with the English text passed as its last argument. Otherwise the
                // English text is used directly.
                if (bLoadCustom)
                    mess = getcultureText(langfile, "GarleVik", "Msg3", "Are you sure,do you want to close the restore window?");
                else
                    mess = "Are you sure,do you want to close the restore window?";
                // Choosing No leaves the window open, and nothing further happens in this handler.
                System.Windows.Forms.DialogResult hide = System.Windows.Forms.MessageBox.Show(mess, RKey.PRODUCT_NAME, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question);
                if (hide == System.Windows.Forms.DialogResult.Yes)
                {
                    System.Diagnostics.Process[] oApps;
                    try
                    {
                            // Calls Close_RunSpace on rExch2010 when it is set. Errors there are
                            // ignored, so the shutdown continues.
                            if (rExch2010 != null)
                        {
                            rExch2010.Close_RunSpace();
                        }
                    }
                    catch (System.Exception ex)
                    {
                    }

                    // Kills at most one process named GarleVik. The break stops after the first
                    // match.
                    oApps = System.Diagnostics.Process.GetProcessesByName("GarleVik");
                    foreach (System.Diagnostics.Process oApp in oApps)
                    {
                        if (oApp.ProcessName == "GarleVik")
                        {
                            oApp.Kill();
                            break;
                        }
                    }

                    oApps = null;
                    System.Windows.Forms.Application.ExitThread();
                    // After ExitThread asks this thread's message loop to stop,
                    // Environment.Exit(0) ends the process with exit code 0.
                    System.Environment.Exit(0);
                    System.Environment.Exit(System.Environment.ExitCode);
                    System.Windows.Forms.Application.Exit();
                    Close();
                }
            }
            else
            {
                // Completed restore: the same shutdown sequence as the confirmed branch above,
                // without a prompt.
                System.Diagnostics.Process[] oApps;
                try
                {
                        if (rExch2010 != null)
                    {
                        rExch2010.Close_RunSpace();
                    }
                }
                catch (System.Exception ex)
                {
                }

                // As in the confirmed branch, at most one process named GarleVik is killed.
                oApps = System.Diagnostics.Process.GetProcessesByName("GarleVik");
                foreach (System.Diagnostics.Process oApp in oApps)
                {
                    if (oApp.ProcessName == "GarleVik")
                    {
                        oApp.Kill();
                        break;
                    }
                }

                oApps = null;
                System.Windows.Forms.Application.ExitThread();
                System.Environment.Exit(0);
                System.Environment.Exit(System.Environment.ExitCode);
                System.Windows.Forms.Application.Exit();
                Close();
            }
        }
        catch
        {
        }
    }


        
        /// <summary>
        /// Minimizes the form. No counters, timers or threads are touched.
        /// </summary>
        private void lbtnMinimize_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
	{
        WindowState = System.Windows.Forms.FormWindowState.Minimized;
    }


        /// <summary>
        /// Paint handler for cpRestored that calls the form's base OnPaint with the control's event
        /// arguments. If that throws, the form is invalidated so it repaints later.
        /// </summary>
        private void cpRestored_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
	{
        try
        {
        try
        {
            base.OnPaint(e);
        }
        catch
        {
            this.Invalidate();
        }        
        }
        catch
        {
        }
    }


        /// <summary>
        /// Clears restore selections in the database. CATALOG rows whose RESTORE is 1 or -1 go back
        /// to 0, and RStatus is zeroed in SETNAMES and Split_Data. Each set_Data result is stored
        /// in ret and overwritten by the next call.
        /// </summary>
        private void Reset_Marked_Files()
	{
        int ret = 0;
        try
        {
            Manager.WriteLog("Calling Reset_Marked_Files()...");
            string sql = "UPDATE [CATALOG] SET [RESTORE] = 0 WHERE (([RESTORE] = 1) OR ([RESTORE] = -1))";
            ret = set_Data(sql);

            sql = "UPDATE [SETNAMES] SET [RStatus] = 0";
            ret = set_Data(sql);

            try
            {
                // A failure on Split_Data alone is ignored, so the Restore_All step below still
                // runs.
                sql = "UPDATE [Split_Data] SET [RStatus] = 0";
                ret = set_Data(sql);
            }
            catch
            {
            }

            // When Restore_All is set, UpdateDB_For_RestoreAll runs after the resets, on a new
            // thread unless RUN_Via_SourceCode is set. In the threaded case, this method returns
            // before the update finishes.
            if (Filters.Restore_All)
            {
                if (!Manager.RUN_Via_SourceCode)
                {
                    thMain = new System.Threading.Thread(() => UpdateDB_For_RestoreAll());
                    thMain.Start();
                }
                else
                    UpdateDB_For_RestoreAll();                
            }
        }
        catch (System.Exception ex)
        {
            Manager.WriteLog("Excp(Reset_Marked_Files) - " + ex.Message.ToString(), 0);
        }
    }

        /// <summary>
        /// Parses the string as a 64-bit integer and formats it with group separators and no
        /// decimals under the current culture. For example, "1234567" gives 1,234,567 where the
        /// separator is a comma. A non-numeric string throws.
        /// </summary>
        public string ToFormattedThousands(string number)
	{
        return System.Convert.ToInt64(number).ToString("N0");
    }


        /// <summary>
        /// Formats a byte count as a number with two decimals followed by a unit from SizeSuffixes.
        /// A negative value recurses on its absolute value and gets a minus sign in front.
        /// </summary>
        private static string SizeSuffix(long value)
	{
		// if the value is negative, invert it and recursively run
		try
		{
		if (value < 0)
		{
			return "-" + SizeSuffix(-value);
        }

			// zero value > return as 0.0 bytes
			if (value == 0)
		{
			return "0.0 bytes";
			}

			// Any other value...
			int position = (int)System.Math.Log(value, 1024);
		// position is the whole part of log base 1024 of value, and 1 << (position * 10) equals
		// 1024 raised to position. Example: 1,572,864 gives position 2, divisor 1,048,576 and
		// remainder 1.5, which prints as 1.50 followed by SizeSuffixes[2].
		decimal remainder = (decimal)value / ((long)1 << (position * 10));
		return string.Format("{0:n2} {1}", remainder, SizeSuffixes[position]);
        }
		catch
		{
			// Any exception yields the text "0.0 bytes", because the n2 format is not applied to
			// the string argument.
			return string.Format("{0:n2} {1}", "0.0", "bytes");
		}
	}

        /// <summary>
        /// Formats a byte count to one decimal with units from B to EB, using the current culture's
        /// decimal separator. Zero returns "0 B" before any logarithm is taken. Example: -1536
        /// takes the absolute value 1536, place = floor(log base 1024 of 1536) = 1, and 1536 / 1024
        /// = 1.5; the sign then gives -1.5 KB.
        /// </summary>
        private static string BytesToString(long byteCount)
	{
        string[] suf = { "B", "KB", "MB", "GB", "TB", "PB", "EB" }; //Longs run out around EB
        if (byteCount == 0)
            return "0 " + suf[0];
        long bytes = System.Math.Abs(byteCount);
        int place = System.Convert.ToInt32(System.Math.Floor(System.Math.Log(bytes, 1024)));
        double num = System.Math.Round(bytes / System.Math.Pow(1024, place), 1);
        return (System.Math.Sign(byteCount) * num).ToString() + " " + suf[place];
    }


        #region Control Style

        /// <summary>
        /// Applies the theme from colors to the form. The close and minimize links get the header
        /// background with white text that is never underlined. cpSelected and cpRestored use
        /// FORE_COLOR_RGB for every color slot, the labels sit on white, and the white main panel
        /// sits inside a form painted with BACK_COLOR_RGB. Errors are logged with level 0.
        /// </summary>
        protected void ControlStyle()
	{
		try
		{
				// Close Button
				lbtnClose.BackColor = colors.BACK_COLOR_RGB;
		lbtnClose.Font = colors.FONT_CLOSE_BTN;
		lbtnClose.ForeColor = colors.FORE_COLOR_WHITE;
		lbtnClose.LinkColor = colors.FORE_COLOR_WHITE;
		lbtnClose.ActiveLinkColor = colors.FORE_COLOR_WHITE;
		lbtnClose.LinkBehavior = System.Windows.Forms.LinkBehavior.NeverUnderline;

				// Minimize Button
				lbtnMinimize.BackColor = colors.BACK_COLOR_RGB;
		lbtnMinimize.Font = colors.FONT_CLOSE_BTN;
		lbtnMinimize.ForeColor = colors.FORE_COLOR_WHITE;
		lbtnMinimize.LinkColor = colors.FORE_COLOR_WHITE;
		lbtnMinimize.ActiveLinkColor = colors.FORE_COLOR_WHITE;
		lbtnMinimize.LinkBehavior = System.Windows.Forms.LinkBehavior.NeverUnderline;


		cpSelected.ProgressColor1 = colors.FORE_COLOR_RGB;
		cpSelected.ProgressColor2 = colors.FORE_COLOR_RGB;
		cpSelected.LineColor = colors.FORE_COLOR_RGB;
		cpSelected.ForeColor = colors.FORE_COLOR_RGB;

		cpRestored.ProgressColor1 = colors.FORE_COLOR_RGB;
		cpRestored.ProgressColor2 = colors.FORE_COLOR_RGB;
		cpRestored.LineColor = colors.FORE_COLOR_RGB;
		cpRestored.ForeColor = colors.FORE_COLOR_RGB;

		lblBackupSet.ForeColor = colors.FORE_COLOR_BLACK;
		lblBackupSet.Font = colors.FONT_LABEL_NORMAL;
		lblBackupSet.BackColor = colors.BACK_COLOR_WHITE;

		lblBLocation.ForeColor = colors.FORE_COLOR_BLACK;
		lblBLocation.Font = colors.FONT_LABEL_NORMAL;
		lblBLocation.BackColor = colors.BACK_COLOR_WHITE;

		lblBackupSetName.ForeColor = colors.FORE_COLOR_BLACK;
		lblBackupSetName.BackColor = colors.BACK_COLOR_WHITE;

		lnklblRestoreLocation.ForeColor = colors.FORE_COLOR_BLACK;
		lnklblRestoreLocation.BackColor = colors.BACK_COLOR_WHITE;

		lblBackupLocation.ForeColor = colors.FORE_COLOR_BLACK;
		lblBackupLocation.BackColor = colors.BACK_COLOR_WHITE;

		lblSelected.ForeColor = colors.FORE_COLOR_RGB;
		lblSelected.Font = colors.FONT_LABEL;
		lblSelected.BackColor = colors.BACK_COLOR_WHITE;


		lblRestored.ForeColor = colors.FORE_COLOR_RGB;
		lblRestored.Font = colors.FONT_LABEL;
		lblRestored.BackColor = colors.BACK_COLOR_WHITE;

		chkCloseRestoreFinish.ForeColor = colors.FORE_COLOR_BLACK;
		chkCloseRestoreFinish.Font = colors.FONT_LABEL_NORMAL;
		chkCloseRestoreFinish.BackColor = colors.BACK_COLOR_WHITE;


		lblStatus.ForeColor = colors.FORE_COLOR_BLACK;
		lblStatus.BackColor = colors.BACK_COLOR_WHITE;

		StatuslblTime.ForeColor = colors.FORE_COLOR_BLACK;
		StatuslblTime.BackColor = colors.BACK_COLOR_WHITE;

		cpSelected.Font = colors.FONT_LABEL;
		cpSelected.BackColor = colors.BACK_COLOR_WHITE;

		cpRestored.Font = colors.FONT_LABEL;
		cpRestored.BackColor = colors.BACK_COLOR_WHITE;


		lblProgress.Font = colors.FONT_LABEL;
		lblProgress.BackColor = colors.BACK_COLOR_WHITE;
		lblProgress.ForeColor = colors.FORE_COLOR_RGB;

				// Panel 
				this.BackColor = colors.BACK_COLOR_RGB;
		pnlMain.BackColor = colors.BACK_COLOR_WHITE;
        }
		catch (System.Exception ex)
		{
			Manager.WriteLog("Excp(ControlStyle) - Ex : " + ex.Message.ToString(), 0);
		}
		finally
		{
		}
	}
        #endregion

	}
}
