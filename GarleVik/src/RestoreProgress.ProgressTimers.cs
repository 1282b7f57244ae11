/*
 * Drives a restore run's progress display and background work from timer ticks. The progress tick
 * posts HTTP or FTP connection or download status. If the FTP client keeps reporting a finished
 * file for more than 200 ticks in a row, the tick drops that client. It then starts either
 * multicore processing or a single progress update, followed by get_Dynamic_Inputs. The counters
 * tick serves the single-core path: it enables the stall timer, hands patch-stage and failed items
 * to status workers, resets counters and checks item existence. Work runs on new threads sized by
 * Filters.MAX_STACK_SIZE, or inline on the timer's thread when Manager.RUN_Via_SourceCode is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using rbFTPTransfer;

namespace GarleVik
{
    public partial class RestoreProgress : System.Windows.Forms.Form
    {
        /// <summary>
        /// Status reporting comes first and sits in its own try blocks, so a failure there never
        /// stops the work dispatch further down.
        /// </summary>
        private void tmrProgress_Tick(object sender, EventArgs e)
        {
            if (Manager.IsHttpDownload)
            {
                try
                {
                    // Manager's connection status takes precedence over the library's download
                    // status, so at most one message is added per tick.
                    if (!string.IsNullOrEmpty(Manager.HttpConnectionStatus))
                    {
                        this.AddStatus(Manager.HttpConnectionStatus);
                    }
                    else if (!string.IsNullOrEmpty(rbhttpdownload.rbhttpdownload.HTTPDownloadStatus))
                    {
                        this.AddStatus(rbhttpdownload.rbhttpdownload.HTTPDownloadStatus);
                    }
                }
                catch (Exception) { }
            }
            else
            {
                if (Manager.IsFTPDownload)
                {
                    try
                    {
                        try
                        {
                            // iFileCompleteCount counts consecutive ticks on which the client
                            // reports a downloaded file, and any tick without the flag resets it
                            // to zero. Example: if the flag stays set, the count reaches 201 on
                            // the 201st tick, exceeds 200, and the client is torn down.
                            if (ftpClientNet.IsFtpFileDownloaded)
                            {
                                iFileCompleteCount++;
                                if (iFileCompleteCount > 200)
                                {
                                    // The flags are cleared before disconnecting, so the state is
                                    // reset even when DisConnect throws, which is swallowed.
                                    ftpClientNet.IsFtpFileDownloaded = false;
                                    ftpClientNet.FtpConnected = false;
                                    try
                                    {
                                        ftpClientNet.DisConnect();
                                    } catch (Exception) { }
                                    Manager.WriteLog("set ftpClientNet null - jdoe(12)",3);
                                    // Once the field is null, reading FtpDownloadStatus below
                                    // throws whenever NetFtpConnectionStatus is empty. The outer
                                    // catch absorbs that, so no FTP status is shown until a new
                                    // client is assigned.
                                    ftpClientNet = null;
                                    Manager.WriteLog("set ftpClientNet null - tmrProgress",3);
                                    Do_While_Delay(3000);
                                }
                            }
                            else
                            {
                                iFileCompleteCount = 0;
                            }
                        } catch (Exception) { }
                        if (!String.IsNullOrEmpty(Manager.NetFtpConnectionStatus))
                        {
                            this.AddStatus(Manager.NetFtpConnectionStatus);
                        }
                        else if (!String.IsNullOrEmpty(ftpClientNet.FtpDownloadStatus))
                        {
                            this.AddStatus(ftpClientNet.FtpDownloadStatus);
                        }
                    }
                    catch (Exception) { }
                }

            }
            try
            {
                // Nothing is dispatched while items are being fetched from the database or the
                // restore is paused. The status lines above still update on those ticks.
                if (!bFetchingItemsFromDB && !Filters.PAUSE_RESTORE)
                {
                    if (Filters.USE_MULTICORE)
                    {
                        // Without RUN_Via_SourceCode, each tick starts a new thread and reassigns
                        // thMain. Nothing here waits for or checks the thread from the previous
                        // tick.
                        if (!Manager.RUN_Via_SourceCode)
                        {
                            thMain = new System.Threading.Thread(() => this.Process_Multicore_Data(), Filters.MAX_STACK_SIZE);
                            thMain.Priority = ThreadPriority.Normal;
                            thMain.Start();
                        }
                        else
                            this.Process_Multicore_Data();
                        try
                        {
                            this.get_Dynamic_Inputs();
                        }
                        catch { }
                    }
                    else
                    {
                        // Single-core work runs only while done plus errored items are below the
                        // batch count. Example: a batch of 50 with 45 done and 5 errors sums to
                        // 50, which is not below 50, so nothing starts.
                        if (Counters.Restore_Done_Count + Counters.Restore_Error_Count < Counters.Batch_Count)
                        {
                            try
                            {
                                if (!Manager.RUN_Via_SourceCode)
                                {
                                    thSub = new System.Threading.Thread(() => this.Update_Progress(), Filters.MAX_STACK_SIZE);
                                    thSub.Priority = ThreadPriority.Normal;
                                    thSub.Start();
                                }
                                else
                                    this.Update_Progress();
                            }
                            catch (Exception ex)
                            {
                                // A failure to start the thread is logged, and get_Dynamic_Inputs
                                // still runs afterwards.
                                Manager.WriteLog("Excp(Pt1) - " + ex.Message.ToString(),LogLevel.ERROR);
                            }

                            try
                            {
                                this.get_Dynamic_Inputs();
                            }
                            catch { }
                        }

                    }
                }
            }
            catch (OutOfMemoryException)
            {
                // On out of memory the tick only forces a collection; the next tick runs the same
                // checks again.
                GC.Collect();
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(tmrProgess) - " + ex.Message.ToString(),LogLevel.ERROR);
            }
        }
        /// <summary>
        /// Upkeep for the single-core path; its whole body is skipped when Filters.USE_MULTICORE is
        /// set.
        /// </summary>
        private void tmrCounters_Tick(object sender, EventArgs e)
        {
            // Each tick is traced only at log level 4.
            if (Manager.LogLevel == 4)
                Manager.WriteLog("tmrCounters_Tick...", 4);
            try
            {
                if (!bFetchingItemsFromDB && !Filters.PAUSE_RESTORE && !Filters.USE_MULTICORE)
                {
                    try
                    {
                        // The stall timer is enabled on the first eligible tick and then left
                        // running. Its handler, tmrStallCheck_Elapsed, returns at once.
                        if (tmrStallCheck != null)
                        {
                            if (!tmrStallCheck.Enabled)
                            {
                                tmrStallCheck.Enabled = true;
                                Manager.WriteLog("tmrStallCheck.Interval - " + tmrStallCheck.Interval + " : " + tmrStallCheck.Enabled.ToString());
                            }
                        }
                    }
                    catch { }
                    if (Counters.Restore_Done_Count + Counters.Restore_Error_Count < Counters.Batch_Count)
                    {
                        try
                        {
                            try
                            {
                                // UpdateBBItemsInProgress is set before the worker starts, so
                                // later ticks skip this block while it stays true. When no item
                                // matches, it is cleared at once so the next tick searches again.
                                if (!Counters.UpdateBBItemsInProgress)
                                {
                                    Counters.UpdateBBItemsInProgress = true;
                                    // Selects items with Patch 2 whose bsStage is at least 4 while
                                    // their Stage is still below 8.
                                    List<RestoreList> BBItem = cRestoreList.FindAll(item => item.Patch == 2 && item.bsStage >= 4 && item.Stage < 8).ToList();
                                    if (BBItem.Count > 0)
                                    {
                                        if (!Manager.RUN_Via_SourceCode)
                                        {
                                            thUpdateItems = new System.Threading.Thread(() => this.Item_Staus_BitBackup(BBItem), Filters.MAX_STACK_SIZE);
                                            thUpdateItems.Priority = ThreadPriority.Normal;
                                            thUpdateItems.Start();
                                        }
                                        else
                                            this.Item_Staus_BitBackup(BBItem);
                                    }
                                    else
                                        Counters.UpdateBBItemsInProgress = false;
                                }
                                if (!Counters.UpdateFailedItemsInProgress)
                                {
                                    Counters.UpdateFailedItemsInProgress = true;
                                    // An item counts as failed when its database update is not
                                    // done and any one of the eight download, decrypt, decompress,
                                    // patch or plugin failure flags is set.
                                    List<RestoreList> Items_Failed = cRestoreList.FindAll(item => item.DB_UPDATE_DONE == false && (item.DOWNLOAD_FAILED == true || item.bsDOWNLOAD_FAILED == true || item.DECRYPT_FAILED == true || item.bsDECRYPT_FAILED == true || item.DECOMPESS_FAILED == true || item.bsDECOMPESS_FAILED == true || item.BB_APPLYPATCH_FAILED == true || item.PLUGIN_RESTORE_FAILED == true)).ToList();
                                    if (Items_Failed.Count > 0)
                                    {
                                        if (!Manager.RUN_Via_SourceCode)
                                        {
                                            // Both workers are stored in thUpdateItems. When both
                                            // start on the same tick, the field ends up holding
                                            // only this failed-items thread, which runs at lowest
                                            // priority.
                                            thUpdateItems = new System.Threading.Thread(() => this.Item_Staus_Failed(Items_Failed), Filters.MAX_STACK_SIZE);
                                            thUpdateItems.Priority = ThreadPriority.Lowest;
                                            thUpdateItems.Start();
                                        }
                                        else
                                            this.Item_Staus_Failed(Items_Failed);
                                    }
                                    else
                                        Counters.UpdateFailedItemsInProgress = false;
                                }
                            }
                            catch (Exception ex)
                            {
                                Manager.WriteLog("Excp(1) - " + ex.Message.ToString(),LogLevel.ERROR);
                            }
                            try
                            {
                                // bResetCounters gates Reset_Counters(0) the same way, but it is
                                // set here and never cleared in these handlers.
                                if (!bResetCounters)
                                {
                                    bResetCounters = true;
                                    if (!Manager.RUN_Via_SourceCode)
                                    {
                                        thCounters = new System.Threading.Thread(() => this.Reset_Counters(0), Filters.MAX_STACK_SIZE);
                                        thCounters.Start();
                                    }
                                    else
                                        this.Reset_Counters(0);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Logging here with its own tag keeps a counter-reset failure
                                // apart from failures in the item-status block above.
                                Manager.WriteLog("Excp(Cts) - " + ex.Message.ToString(),LogLevel.ERROR);
                            }
                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp(tmrCounters_Tick-1) - " + ex.Message.ToString(),LogLevel.ERROR);
                        }
                    }
                    try
                    {
                        // Check_Item_Exist runs on every eligible tick, even once the batch is
                        // complete, and its exceptions are ignored.
                        this.Check_Item_Exist();
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(tmrCounters_Tick) - " + ex.Message.ToString(),LogLevel.ERROR);
            }
        }
        /// <summary>
        /// Handler for the stall timer's Elapsed event; it returns without doing anything.
        /// </summary>
        private void tmrStallCheck_Elapsed(Object source, ElapsedEventArgs e) {
            return;
        }
        private void tmrStallCheck_Elapsed_OLD(Object source, ElapsedEventArgs e) {
            try {
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(STALL CASE) - " + ex.Message.ToString(),LogLevel.ERROR);
            }
        }

        /// <summary>
        /// Applies the same failed-item selection as the counters tick, but synchronously on the
        /// calling thread and without the in-progress flag. It logs the number of matches first and
        /// swallows any exception.
        /// </summary>
        private void UpdateFailedStatus_ForMSAccess()
        {
            try
            {
                Manager.WriteLog("UpdateFailedStatus_ForMSAccess()..");
                List<RestoreList> Items_Failed = cRestoreList.FindAll(item => item.DB_UPDATE_DONE == false && (item.DOWNLOAD_FAILED == true || item.bsDOWNLOAD_FAILED == true || item.DECRYPT_FAILED == true || item.bsDECRYPT_FAILED == true || item.DECOMPESS_FAILED == true || item.bsDECOMPESS_FAILED == true || item.BB_APPLYPATCH_FAILED == true || item.PLUGIN_RESTORE_FAILED == true)).ToList();
                Manager.WriteLog("Items_Failed - " + Items_Failed.Count);
                if (Items_Failed.Count > 0)
                {
                    Item_Staus_Failed(Items_Failed);
                }
            }
            catch { }
        }
    }
}
