/*
 * Reports on and tidies up a batch delete run using the in-memory cDeleteList. Update_Progress
 * queues counter and label refreshes onto the UI thread, Log_Counters_Info and Reset_Counters
 * recompute tallies from item stages and failure flags, and Log_Failed_Info writes grouped failure
 * lists to a text log. Other methods read and write the local database through get_Data and
 * set_Data: they load and decrypt preference and cloud-drive settings into Preferences and
 * gDriveList, ask the user whether to keep or delete catalog rows in status 4, and reset set
 * status. Counters, Filters and Preferences are shared state, so call order matters, and most
 * steps log or swallow their exceptions so one failure does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace FenneFen
{
    public partial class DeleteProgress : Form
    {
        /// <summary>
        /// Recounts this batch's delete results from cDeleteList and refreshes the progress control
        /// and the not-deleted link. BeginInvoke queues the work to run later on the UI thread, and
        /// the caller does not wait. Every displayed figure adds the current batch counter to the
        /// matching Overall counter carried from earlier batches.
        /// </summary>
        private void Update_Progress()
        {
            try
            {
                // BeginInvoke needs the form's window handle, so during closing the call throws
                // here and the outer catch only logs it.
                BeginInvoke(
                (Action)(() =>
                {
                    Manager.WriteLog("=> Update_Progress()", 4);

                    try
                    {
                        // An item counts as deleted only when its Stage is 2, and as failed when
                        // DELETE_FAILED is set. Both tallies are recomputed from the whole list on
                        // each call rather than incremented, so repeated calls never double count.
                        Counters.Delete_Done_Count =
                                        cDeleteList.Where(item => item.Stage == 2).Count();

                        Counters.Delete_Error_Count =
                                        cDeleteList.Where(item => item.DELETE_FAILED).Count();
                    }
                    catch { }

                    // The byte totals use the same two filters as the counts above. Each block has
                    // its own empty catch, so a failure leaves the previously stored value in
                    // place and the later UI steps still run.
                    try
                    {
                        Counters.Bytes_Deleted =
                                        cDeleteList.Where(item => item.Stage == 2).Sum(item => item.OrigSize);

                        Counters.Bytes_NotDeleted =
                                        cDeleteList.Where(item => item.DELETE_FAILED).Sum(item => item.OrigSize);
                    }
                    catch { }

                    #region Restored Count
                    try
                    {
                        // The label gets two lines: the formatted overall deleted count, then the
                        // size text for the overall deleted bytes. For example, 120 done in this
                        // batch plus 380 from earlier batches shows 500 on the first line.
                        cpRestored.Text = ToFormattedThousands(
                            (
                            Counters.Delete_Done_Count +
                            Counters.Delete_Done_Count_Overall
                            ).ToString()) +
                            Environment.NewLine +
                            SizeSuffix(Convert.ToInt64(
                            Counters.Bytes_Deleted +
                            Counters.Bytes_Deleted_Overall
                            ));

                        // DoEvents lets pending paint messages run so the new text appears while
                        // the delete work keeps the UI thread busy.
                        Application.DoEvents();
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(Update_Progress) - " + ex.Message.ToString());
                    }
                    #endregion

                    try
                    {
                        // This step is skipped while items are still being fetched from the
                        // database or when nothing is selected; the zero check also keeps the
                        // division below from dividing by zero.
                        if ((Counters.Files_Selected > 0) && (!bFetchingItemsFromDB))
                        {
                            // f is the percent per file. With 400 files selected f is 0.25, so 30
                            // done now plus 10 done before gives Convert.ToInt32(0.25 * 40) = 10.
                            // With 3 files selected and 1 done, 33.33 rounds to 33.
                            float f = 100.0f / Counters.Files_Selected;
                            cpRestored.Value = Convert.ToInt32(f *
                                (Counters.Delete_Done_Count +
                                Counters.Delete_Done_Count_Overall));
                            Application.DoEvents();
                        }
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(Update_Progress) - " + ex.Message.ToString());
                    }

                    try
                    {
                        // The link shows the combined failure count of this batch and earlier
                        // ones. It is hidden again when both counts are zero, so it always
                        // reflects the latest recount.
                        var Count = Counters.Delete_Error_Count +
                            Counters.Delete_Error_Count_Overall;

                        if ((Counters.Delete_Error_Count > 0) ||
                            (Counters.Delete_Error_Count_Overall > 0))
                        {
                            lnkNotDeleted.Text = ML_NOT_DELETED + " : " + Count.ToString();
                            lnkNotDeleted.Visible = true;
                        }
                        else
                            lnkNotDeleted.Visible = false;

                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(Update_Progress) - " + ex.Message.ToString());
                    }
                })
            );
            }
            catch (Exception ex)
            {
                //Called while closing the progress form when countinuing the operation in background.
                Manager.WriteLog("Excp(Update_Progress) - " + ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Loads settings from the first row of PREFERENCES into the shared Preferences object,
        /// decrypting the FTP login, password, server URL and authentication fields with
        /// DecryptString. It then fills in defaults and normalises the paths. Failed reads are
        /// swallowed, so the default steps below still run.
        /// </summary>
        private void get_Preferences_Info()
        {
            Manager.WriteLog("CALLING get_Preferences_Info()...");

            try
            {
                string sqlDelta1 = "SELECT * FROM PREFERENCES";

                DataTable myDatatable1 = get_Data(sqlDelta1);
                // A null table or zero rows leaves the Preferences fields as they were; the
                // default steps below then fill only the empty values.
                if (myDatatable1 != null)
                {
                    if (myDatatable1.Rows.Count > 0)
                    {
                        Preferences.TempPath = Convert.ToString(myDatatable1.Rows[0]["TempPath"]);
                        Preferences.PatchRefPath = Convert.ToString(myDatatable1.Rows[0]["PatchRefPath"]);
                        Preferences.FTPLogin = DecryptString(Convert.ToString(myDatatable1.Rows[0]["FTPLogin"]));
                        Preferences.FTPPassword = DecryptString(Convert.ToString(myDatatable1.Rows[0]["FTPPassword"]));
                        Preferences.ServerURL = DecryptString(Convert.ToString(myDatatable1.Rows[0]["ServerURL"]));
                        Preferences.FTPPort = Convert.ToString(myDatatable1.Rows[0]["FTPPort"]);
                        Preferences.Authentication = DecryptString(Convert.ToString(myDatatable1.Rows[0]["Authentication"]));
                        Preferences.FIBPatchRefPath = Convert.ToString(myDatatable1.Rows[0]["FIBTempPath"]);

                        // EncCheck is read in its own try. It is reset to 0 first, and DBNull
                        // becomes "0". A value Convert.ToInt16 cannot parse, such as text or a
                        // number above 32767, sets ENC_CHECK_ERR and leaves ENC_CHECK at 0 instead
                        // of aborting the load.
                        try
                        {
                            Preferences.ENC_CHECK_ERR = false;
                            Preferences.ENC_CHECK = 0;
                            var myStr = myDatatable1.Rows[0]["EncCheck"] != DBNull.Value ? Convert.ToString(myDatatable1.Rows[0]["EncCheck"]) : "0";
                            if (!string.IsNullOrEmpty(myStr))
                                Preferences.ENC_CHECK = Convert.ToInt16(myStr);
                        }
                        catch (Exception)
                        {
                            Preferences.ENC_CHECK_ERR = true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // The value is logged at level 0 after the load, so a missing or unparsable EncCheck
            // shows 0 here.
            Manager.WriteLog("EncCheck - " + Preferences.ENC_CHECK, 0);

            // An empty path falls back to a fixed temp folder. TempPath is then forced to end in a
            // backslash so callers can append file names directly.
            if (String.IsNullOrEmpty(Preferences.TempPath))
                Preferences.TempPath = "C:\\Temp\\Rbackup\\";

            if (!Preferences.TempPath.EndsWith("\\"))
                Preferences.TempPath += "\\";

            if (String.IsNullOrEmpty(Preferences.PatchRefPath))
                Preferences.PatchRefPath = "C:\\Temp\\Rbackup\\";

            if (String.IsNullOrEmpty(Preferences.FIBPatchRefPath))
                Preferences.FIBPatchRefPath = "C:\\Temp\\Rbackup\\";

            // Both patch reference paths get a BitBackup subfolder appended unless the text
            // BitBackup already appears anywhere in them; the check is case-sensitive. For
            // example, D:\Data\ becomes D:\Data\BitBackup\, while a value without the trailing
            // backslash first goes through AppendBS.
            if (!Preferences.PatchRefPath.Contains("BitBackup"))
            {
                if (!Preferences.PatchRefPath.EndsWith("\\"))
                    Preferences.PatchRefPath = AppendBS(Preferences.PatchRefPath) + "BitBackup\\";
                else
                    Preferences.PatchRefPath += "BitBackup\\";
            }

            if (!Preferences.FIBPatchRefPath.Contains("BitBackup"))
            {
                if (!Preferences.FIBPatchRefPath.EndsWith("\\"))
                    Preferences.FIBPatchRefPath = AppendBS(Preferences.FIBPatchRefPath) + "BitBackup\\";
                else
                    Preferences.FIBPatchRefPath += "BitBackup\\";
            }
        }

        /// <summary>
        /// Adds the cloud-drive entries for one set to gDriveList, reading them from CloudDrive.
        /// Crypto.StringDecrypt decrypts the access key, secret, bucket, region and both Dropbox
        /// tokens; RootFolder, VersionNo and Dropbox_RedirectUri are stored as read. The list acts
        /// as a cache that is filled once per set.
        /// </summary>
        private void get_gDrive_Info(int iSetNameID)
        {
            try
            {
                Manager.WriteLog("CALLING get_gDrive_Info()...");

                string mySql = "SELECT CloudID, CloudType, SetID, AccessKey, SecretKey, BucketName, [Status], [Region], [RootFolder], [VersionNo], " +
                    " Dropbox_RedirectUri, Dropbox_AccessToken, Dropbox_RefreshToken " +
                    " FROM CloudDrive WHERE [SetID] = " + iSetNameID;

                //Check if its already read 
                if (gDriveList.Count > 0)
                {
                    // Any existing entry with this SetID ends the call before the query, so a
                    // second call for the same set does no database work.
                    if (gDriveList.Count(item => item.SetID == iSetNameID) > 0)
                        return;
                }

                DataTable myDatatable = get_Data(mySql);
                if (myDatatable != null)
                {
                    if (myDatatable.Rows.Count > 0)
                    {
                        int iCloudID = 0;
                        int iCloudType = 0;
                        int iSetID = 0;
                        string sAccessKey = "";
                        string sSecretKey = "";
                        string sBucketName = "";
                        int iStatus = 0;
                        string sRegion = "";
                        string sRootFolder = "";
                        string sVersionNo = "";
                        string sDropbox_RedirectUri = "";
                        string sDropbox_AccessToken = "";
                        string sDropbox_RefreshToken = "";
                        
                        // Each column is read with a DBNull check that gives 0 for numeric columns
                        // and an empty string for text columns, so a NULL column does not make
                        // Convert throw.
                        for (int iRow = 0; iRow < myDatatable.Rows.Count; iRow++)
                        {
                            iCloudID = Convert.ToInt32((myDatatable.Rows[iRow]["CloudID"] == DBNull.Value ? 0 : Convert.ToInt32(myDatatable.Rows[iRow]["CloudID"])));
                            iCloudType = Convert.ToInt32((myDatatable.Rows[iRow]["CloudType"] == DBNull.Value ? 0 : Convert.ToInt32(myDatatable.Rows[iRow]["CloudType"])));
                            iSetID = Convert.ToInt32((myDatatable.Rows[iRow]["SetID"] == DBNull.Value ? 0 : Convert.ToInt32(myDatatable.Rows[iRow]["SetID"])));
                            sAccessKey = Convert.ToString((myDatatable.Rows[iRow]["AccessKey"] == DBNull.Value ? "" : Convert.ToString(myDatatable.Rows[iRow]["AccessKey"])));
                            sSecretKey = Convert.ToString((myDatatable.Rows[iRow]["SecretKey"] == DBNull.Value ? "" : Convert.ToString(myDatatable.Rows[iRow]["SecretKey"])));
                            sBucketName = Convert.ToString((myDatatable.Rows[iRow]["BucketName"] == DBNull.Value ? "" : Convert.ToString(myDatatable.Rows[iRow]["BucketName"])));
                            iStatus = Convert.ToInt32((myDatatable.Rows[iRow]["Status"] == DBNull.Value ? 0 : Convert.ToInt32(myDatatable.Rows[iRow]["Status"])));
                            sRegion = Convert.ToString((myDatatable.Rows[iRow]["Region"] == DBNull.Value ? "" : Convert.ToString(myDatatable.Rows[iRow]["Region"])));
                            sRootFolder = Convert.ToString((myDatatable.Rows[iRow]["RootFolder"] == DBNull.Value ? "" : Convert.ToString(myDatatable.Rows[iRow]["RootFolder"])));
                            sVersionNo = Convert.ToString((myDatatable.Rows[iRow]["VersionNo"] == DBNull.Value ? "" : Convert.ToString(myDatatable.Rows[iRow]["VersionNo"])));
                            sDropbox_RedirectUri = Convert.ToString((myDatatable.Rows[iRow]["Dropbox_RedirectUri"] == DBNull.Value ? "" : Convert.ToString(myDatatable.Rows[iRow]["Dropbox_RedirectUri"])));
                            sDropbox_AccessToken = Convert.ToString((myDatatable.Rows[iRow]["Dropbox_AccessToken"] == DBNull.Value ? "" : Convert.ToString(myDatatable.Rows[iRow]["Dropbox_AccessToken"])));
                            sDropbox_RefreshToken = Convert.ToString((myDatatable.Rows[iRow]["Dropbox_RefreshToken"] == DBNull.Value ? "" : Convert.ToString(myDatatable.Rows[iRow]["Dropbox_RefreshToken"])));

                            sAccessKey = Crypto.StringDecrypt(sAccessKey);
                            sSecretKey = Crypto.StringDecrypt(sSecretKey);
                            sBucketName = Crypto.StringDecrypt(sBucketName);
                            sRegion = Crypto.StringDecrypt(sRegion);
                            sDropbox_AccessToken = Crypto.StringDecrypt(sDropbox_AccessToken);
                            sDropbox_RefreshToken = Crypto.StringDecrypt(sDropbox_RefreshToken);

                            //Add to List
                            if (gDriveList.Count > 0)
                            {
                                // A row is added only when its CloudID is not already in the list,
                                // so a CloudID seen under another set, or twice in this result, is
                                // stored once. When the list is empty the row is added directly.
                                if (gDriveList.Count(item => item.CloudID == iCloudID) == 0)
                                    gDriveList.Add(new gDrive_Info(
                                                        iCloudID,
                                                        iCloudType,
                                                        iSetID,
                                                        sAccessKey,
                                                        sSecretKey,
                                                        sBucketName,
                                                        iStatus,
                                                        sRegion,
                                                        sRootFolder,
                                                        sVersionNo,
                                                        sDropbox_RedirectUri,
                                                        sDropbox_AccessToken,
                                                        sDropbox_RefreshToken));
                            }
                            else
                                gDriveList.Add(new gDrive_Info(
                                                    iCloudID,
                                                    iCloudType,
                                                    iSetID,
                                                    sAccessKey,
                                                    sSecretKey,
                                                    sBucketName,
                                                    iStatus,
                                                    sRegion,
                                                    sRootFolder,
                                                    sVersionNo,
                                                    sDropbox_RedirectUri,
                                                    sDropbox_AccessToken,
                                                    sDropbox_RefreshToken));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A database or decryption failure is logged at level 0 and leaves any rows
                // already added in the list.
                Manager.WriteLog("Excp(get_gDrive_Info) - " + ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Sets the DStatus column of SETNAMES to iStatus. A positive lngSetID limits the update to
        /// that ID. Zero or a negative ID leaves off the WHERE clause, so every row of SETNAMES is
        /// updated, as CheckErrorInDeleteFiles does with (0, 0).
        /// </summary>
        public void Update_SetNames_Status(int iStatus, long lngSetID)
        {
            try
            {
                Manager.WriteLog("Calling Update_SetNames_Status()...");

                string sSql = "UPDATE SETNAMES SET [DStatus] = " + iStatus;

                if (lngSetID > 0)
                    sSql += " WHERE [ID] = " + lngSetID;

                // The set_Data result is logged as the number of affected rows; failures are only
                // logged, not rethrown.
                int iRet = set_Data(sSql);

                Manager.WriteLog("SetNames records affected - " + iRet);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Update_SetNames_Status) - " + ex.Message.ToString());
            }
        }

        /// <summary>
        /// The button caption doubles as the state. Pause and Resume toggle Filters.PAUSE_RESTORE,
        /// which Log_Counters_Info also checks, and stop or restart the sw stopwatch so it does not
        /// accumulate time while paused. A caption other than the three handled does nothing.
        /// </summary>
        private void btnPause_Click(object sender, EventArgs e)
        {
            if (btnPause.Text == "Pause")
            {
                btnPause.Text = "Resume";
                Filters.PAUSE_RESTORE = true;
                sw.Stop();
            }
            else if (btnPause.Text == "Resume")
            {
                btnPause.Text = "Pause";
                Filters.PAUSE_RESTORE = false;
                sw.Start();
            }
            else if (btnPause.Text == "Close")
            {
                try
                {
                    // Close ends every process named FenneFen, including this one, before the exit
                    // calls run.
                    System.Diagnostics.Process[] localByName = System.Diagnostics.Process.GetProcessesByName("FenneFen");
                    foreach (System.Diagnostics.Process p in localByName)
                    {
                        if (p.ProcessName == "FenneFen")
                        {
                            p.Kill();
                        }
                    }
                    localByName = null;

                    Application.ExitThread();
                    Environment.Exit(0);
                    Environment.Exit(Environment.ExitCode);
                    Application.Exit();
                    Close();
                }
                catch { }
            }
        }

        /// <summary>
        /// Looks for Catalog rows with Status 4 and, if any exist, asks the user whether to delete
        /// them. No sets those rows back to Status 2. Yes removes their Split_Data rows, then the
        /// Catalog rows themselves, and resets DStatus to 0 on every set. With no Status 4 rows,
        /// the method returns without showing the dialog.
        /// </summary>
        public void CheckErrorInDeleteFiles()
        {
            var bExist = false;
            try
            {
                Manager.WriteLog("Calling CheckErrorInDeleteFiles()...");

                string mySql = "";
                mySql = "SELECT COUNT(*) AS [Count] FROM [Catalog] WHERE [Status] = 4";
                
                DataTable myDatatable = get_Data(mySql);
                if (myDatatable != null)
                {
                    if (myDatatable.Rows.Count > 0)
                    {
                        // A NULL count reads as 0, the same as no matching rows.
                        int Count = Convert.ToInt32((myDatatable.Rows[0]["Count"] == DBNull.Value ? 0 : Convert.ToInt32(myDatatable.Rows[0]["Count"])));
                        if (Count > 0)
                            bExist = true;
                    }
                }

                if (!bExist)
                    return;

                string sMessage;
                int iCount;

                sMessage = "Some of the selected files are not available in the server yet. Are you sure you want to delete them from the catalog?" +
                        Environment.NewLine +
                        Environment.NewLine +
                        "Click 'YES' to Delete 'NO' to retain the files (If files are available in alternate location).";

                DialogResult dialogResult = MessageBox.Show(sMessage, RKey.PRODUCT_NAME, MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                if (dialogResult == DialogResult.No)
                {
                    //Do not delete 
                    mySql = "UPDATE [CATALOG] SET [Status] = 2 WHERE [Status] = 4";
                    iCount = set_Data(mySql);
                }
                else if (dialogResult == DialogResult.Yes)
                {
                    //Delete the files
                    mySql = "SELECT [ID] FROM [Catalog] WHERE [Status] = 4";
                    // The IDs are read before the Catalog delete below because Split_Data rows are
                    // matched by CatID; once the Catalog rows are deleted, this query would return
                    // nothing.
                    DataTable myDatatable1 = get_Data(mySql);
                    if (myDatatable1.Rows.Count > 0)
                    {
                        for (int iRow = 0; iRow < myDatatable1.Rows.Count; iRow++)
                        {
                            // A NULL ID becomes 0, so the DELETE for that row targets CatID 0.
                            long lCatID = Convert.ToInt64(myDatatable1.Rows[iRow]["ID"] == DBNull.Value ? 0 : Convert.ToInt64(myDatatable1.Rows[iRow]["ID"]));

                            //Split Data
                            mySql = "DELETE FROM [Split_Data] WHERE [CatID] = " + lCatID;
                            iCount = set_Data(mySql);
                        }
                    }

                    // Deletes by status rather than by the IDs read above, so it removes the same
                    // rows as long as nothing changes Status in between.
                    mySql = "DELETE FROM [CATALOG] WHERE [Status] = 4";
                    iCount = set_Data(mySql);

                    // Passing 0 as the set ID updates DStatus on all sets, not only those whose
                    // catalog rows were removed.
                    Update_SetNames_Status(0, 0);
                }
            }
            catch (Exception ex)
            {
                // Any failure is only logged, and Split_Data rows deleted before it stay deleted.
                Manager.WriteLog("Excp(CheckErrorInDeleteFiles()) - " + ex.Message.ToString());
            }
        }

        /// <summary>
        /// Writes a block of counter and per-stage tallies to the log. As a side effect, it clears
        /// the download, decryption and decompression in-progress flags when no item is waiting in
        /// the matching stage. It does nothing while items are being fetched or while the run is
        /// paused.
        /// </summary>
        private void Log_Counters_Info()
        {
            try
            {
                Application.DoEvents();

                long lngCount = 0;
                // Every line of the block uses RKey.LOG_LEVEL except the entry marker, which uses
                // level 4.
                int iLogLevel = RKey.LOG_LEVEL;

                if ((!bFetchingItemsFromDB) && (!Filters.PAUSE_RESTORE))
                {
                    Manager.WriteLog("=> Log_Counters_Info()", 4);

                    Manager.WriteLog("**********************************************", iLogLevel);

                    if (Counters.RETRY_FAILED_ROUTINE)
                        Manager.WriteLog("(RETRY_FAILED_ROUTINE) => " + Counters.RETRY_FAILED_ROUTINE.ToString(), iLogLevel);

                    Manager.WriteLog("Batch_Count                 - " + Counters.Batch_Count, iLogLevel);

                    if (Counters.BASE_COUNT > 0)
                        Manager.WriteLog("BASE_COUNT                  - " + Counters.BASE_COUNT, iLogLevel);

                    if (Counters.PATCH_COUNT > 0)
                        Manager.WriteLog("PATCH_COUNT                 - " + Counters.PATCH_COUNT, iLogLevel);

                    // Only stages 0 to 3 are tallied, and a zero count is not written, so a
                    // missing line means no items are in that stage.
                    lngCount = cDeleteList.Where(item => item.Stage == 0).Count();
                    if (lngCount > 0)
                        Manager.WriteLog("(Stage = 0) => " + lngCount, iLogLevel);

                    lngCount = cDeleteList.Where(item => item.Stage == 1).Count();
                    if (lngCount > 0)
                        Manager.WriteLog("(Stage = 1) => " + lngCount, iLogLevel);

                    lngCount = cDeleteList.Where(item => item.Stage == 2).Count();
                    if (lngCount > 0)
                        Manager.WriteLog("(Stage = 2) => " + lngCount, iLogLevel);

                    lngCount = cDeleteList.Where(item => item.Stage == 3).Count();
                    if (lngCount > 0)
                        Manager.WriteLog("(Stage = 3) => " + lngCount, iLogLevel);

                    if (Filters.DOWNLOAD_IN_PROGRESS)
                        Manager.WriteLog("DOWNLOAD_IN_PROGRESS   => " + Filters.DOWNLOAD_IN_PROGRESS.ToString(), iLogLevel);

                    // An item counts as downloading when its Stage or bsStage is 1 and the
                    // matching failure flag is clear. When no item qualifies, DOWNLOAD_IN_PROGRESS
                    // is cleared, so failed items in stage 1 do not keep the flag set.
                    lngCount = cDeleteList.Where(item =>
                        ((item.Stage == 1 && !item.DOWNLOAD_FAILED) ||
                            (item.bsStage == 1 && !item.bsDOWNLOAD_FAILED))).Count();

                    if (lngCount == 0)
                        Filters.DOWNLOAD_IN_PROGRESS = false;

                    // Decryption follows the same rule with stage 3 and the DECRYPT_FAILED flags.
                    // This method only clears these flags and never sets them.
                    lngCount = cDeleteList.Where(item =>
                        ((item.Stage == 3 && !item.DECRYPT_FAILED) ||
                            (item.bsStage == 3 && !item.bsDECRYPT_FAILED))).Count();

                    if (lngCount == 0)
                        Counters.DecryptionInProgress = false;

                    // Decompression follows the same rule with stage 5. For example, if the only
                    // item at Stage 5 has DECOMPESS_FAILED set, the count is 0 and
                    // DecompressionInProgress is cleared.
                    lngCount = cDeleteList.Where(item =>
                        ((item.Stage == 5 && !item.DECOMPESS_FAILED) ||
                            (item.bsStage == 5 && !item.bsDECOMPESS_FAILED))).Count();

                    if (lngCount == 0)
                        Counters.DecompressionInProgress = false;

                    Manager.WriteLog("**********************************************", iLogLevel);

                    Application.DoEvents();
                }
            }
            catch (Exception ex)
            {
                //Do not report error.. Called when closing forms
                Manager.WriteLog("Excp(Log_Counters_Info) - " + ex.Message.ToString(), 0);
            }
        }

        //Called after the download and restore completed. To locate, fix and reexec failed items.
        private void Reset_Counters(int iLogLevel)
        {
            // Recomputes the restore counters from cDeleteList, adding in the Overall values from
            // earlier runs, then moves items whose decompressed file was missing back to stage 5.
            // Each part has its own try, so one failure does not skip the others.
            try
            {
                long lngCount = 0;
                long lngFailedCount = 0;
                long lngSuccessCount = 0;
                long lngDoneCount = 0;
                double dSize = 0;

                iLogLevel = RKey.LOG_LEVEL;

                #region Restore Error Count
                try
                {
                    // Restore_Error_Count counts items below stage 12 that carry any failure flag;
                    // an item with several flags counts once. Items already at stage 12 are not
                    // counted even if a flag is set.
                    lngSuccessCount = cDeleteList.Where(item =>
                                        (item.Stage < 12) &&
                                        (item.DOWNLOAD_FAILED ||
                                        item.bsDOWNLOAD_FAILED ||
                                        item.DECRYPT_FAILED ||
                                        item.bsDECRYPT_FAILED ||
                                        item.DECOMPESS_FAILED ||
                                        item.bsDECOMPESS_FAILED ||
                                        item.DECOMPESSED_FILE_NOT_EXIST ||
                                        item.BB_APPLYPATCH_FAILED ||
                                        item.PLUGIN_RESTORE_FAILED ||
                                        item.LONGPATH_RESTORE_FAILED ||
                                        item.RS_UNITE_FAILED)).Count();

                    Counters.Restore_Error_Count = lngSuccessCount;
                }
                catch { }
                #endregion

                #region Bytes_Restored
                try
                {
                    // Bytes_Restored is the earlier total plus the sizes of items at stage 12.
                    // Unlike the done count below, items flagged DECOMPESSED_FILE_NOT_EXIST still
                    // add their bytes.
                    dSize = Counters.Bytes_Restored_Overall +
                            cDeleteList.Where(item => (item.Stage == 12)).Sum(item => item.OrigSize);

                    Counters.Bytes_Restored = dSize;
                }
                catch { }
                #endregion

                #region Restore_Done_Count
                try
                {
                    // For example, with Restore_Done_Count_Overall at 10 and three items at stage
                    // 12, one of them flagged DECOMPESSED_FILE_NOT_EXIST, Restore_Done_Count
                    // becomes 12.
                    lngDoneCount = Counters.Restore_Done_Count_Overall +
                            cDeleteList.Where(item => (item.Stage == 12) && (!item.DECOMPESSED_FILE_NOT_EXIST)).Count();

                    Counters.Restore_Done_Count = lngDoneCount;
                }
                catch { }
                #endregion

                #region Reset Decompression Failed Files
                try
                {
                    // This runs after the counts above, so a flagged item at stage 12 is counted
                    // in Bytes_Restored on this pass and then moved back to stage 5. The
                    // DECOMPESSED_FILE_NOT_EXIST flag itself is not cleared, and items already at
                    // 5 are left unchanged.
                    List<DeleteList> lstTemp = cDeleteList.FindAll(obj =>
                                                    obj.Stage != 5 && obj.DECOMPESSED_FILE_NOT_EXIST).ToList();
                    if (lstTemp.Count > 0)
                    {
                        foreach (var obj in lstTemp)
                        {
                            obj.Stage = 5;
                        }
                    }
                }
                catch { }
                #endregion
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Reset_Counters) - " + ex.Message.ToString(), 0);
            }

            // The flag is cleared even when an exception was logged, whether or not all counters
            // were recomputed.
            bResetCounters = false;
        }

        /// <summary>
        /// Writes a grouped report of failed and unfinished items to the file at
        /// DeleteFailedlogPath, followed by duplicate-list details, and may open the file in
        /// Notepad. It runs only when Restore_Error_Count or FailedExcpCount is nonzero.
        /// </summary>
        private void Log_Failed_Info()
        {
            try
            {
                // This check uses the error count from the previous recount; Reset_Counters below
                // refreshes it before the lists are written.
                if ((Counters.Restore_Error_Count == 0) && (FailedExcpCount == 0))
                    return;

                Manager.WriteLog("Calling Log_Failed_Info() - " + Counters.Restore_Error_Count);

                string sLogPath = DeleteFailedlogPath;

                // Reset_Counters runs first so the counts and the stage-5 reset are in place. As a
                // result, the stage logged for items with a missing decompressed file is 5.
                Reset_Counters(0);

                // Log_Counters_Info writes nothing while paused or fetching, so the counter block
                // may be absent from the main log.
                Log_Counters_Info();

                #region -
                try
                {
                    Manager.WriteLog("LFI-1");

                    try
                    {
                        Manager.WriteLog("LFI-2");

                        Manager.WriteLog("LFI-3 - " + sLogPath);
                    }
                    catch (Exception)
                    {
                    }

                    long lngSize = 0;

                    #region DOWNLOAD_FAILED
                    // Each failure group is built with its own FindAll, so an item with flags from
                    // two groups, such as download and decrypt, appears in both lists.
                    List<DeleteList> myDownloadFailedList =
                        cDeleteList.FindAll(item => item.DOWNLOAD_FAILED || item.bsDOWNLOAD_FAILED).ToList();

                    if (myDownloadFailedList != null)
                    {
                        if (myDownloadFailedList.Count > 0)
                        {
                            // Each header line carries the group count; for example, three items
                            // give DOWNLOAD FAILED(3).
                            WriteFailedLog("-----------DOWNLOAD FAILED(" + myDownloadFailedList.Count + ")---------------", sLogPath);
                            foreach (var item in myDownloadFailedList)
                            {
                                // Each entry line reads "[S:<stage>] => <type> => (<CatID>) =>
                                // (<size>) => <name>", where the type is B when Patch is 1 and F
                                // otherwise. A Reason line follows when the item has exception
                                // text.
                                string sType = "F";

                                if (item.Patch == 1)
                                    sType = "B";
                                else if (item.Patch == 1)
                                    sType = "P";

                                sType = "[S:" + item.Stage + "] => " + sType;

                                WriteFailedLog(sType + " => (" + item.CatID + ") => (" +
                                        SizeSuffix(Convert.ToInt64(item.OrigSize)) + ") => " + item.OrigName, sLogPath);

                                if (!String.IsNullOrEmpty(item.Exception))
                                    WriteFailedLog("=> Reason : " + item.Exception, sLogPath);
                            }

                            WriteFailedLog("---------------------------------------------", sLogPath);
                        }
                        myDownloadFailedList = null;
                    }
                    #endregion

                    #region DECRYPT_FAILED
                    List<DeleteList> myDecryptFailedList =
                        cDeleteList.FindAll(item =>
                                                item.DECRYPT_FAILED ||
                                                item.bsDECRYPT_FAILED).ToList();

                    if (myDecryptFailedList != null)
                    {
                        if (myDecryptFailedList.Count > 0)
                        {
                            WriteFailedLog("-----------DECRYPT FAILED(" + myDecryptFailedList.Count + ")-------------", sLogPath);
                            foreach (var item in myDecryptFailedList)
                            {
                                string sType = "F";

                                if (item.Patch == 1)
                                    sType = "B";
                                else if (item.Patch == 1)
                                    sType = "P";

                                sType = "[S:" + item.Stage + "] => " + sType;

                                WriteFailedLog(sType + " => (" + item.CatID + ") => (" +
                                        SizeSuffix(Convert.ToInt64(item.OrigSize)) + ") => " + item.OrigName, sLogPath);

                                if (!String.IsNullOrEmpty(item.Exception))
                                    WriteFailedLog("=> Reason : " + item.Exception, sLogPath);
                            }
                            
                            WriteFailedLog("---------------------------------------------", sLogPath);
                        }
                        myDecryptFailedList = null;
                    }
                    #endregion

                    #region DECOMPESS_FAILED
                    // This group also takes items whose decompressed file was missing, even when
                    // neither DECOMPESS_FAILED flag is set.
                    List<DeleteList> myDecompressFailedList =
                        cDeleteList.FindAll(item => (item.DECOMPESS_FAILED || 
                        item.bsDECOMPESS_FAILED ||
                        item.DECOMPESSED_FILE_NOT_EXIST)).ToList();

                    if (myDecompressFailedList != null)
                    {
                        if (myDecompressFailedList.Count > 0)
                        {
                            WriteFailedLog("-----------DECOMPRESS FAILED(" + myDecompressFailedList.Count + ")---------------", sLogPath);
                            foreach (var item in myDecompressFailedList)
                            {
                                string sType = "F";

                                if (item.Patch == 1)
                                    sType = "B";
                                else if (item.Patch == 1)
                                    sType = "P";

                                sType = "[S:" + item.Stage + "] => " + sType;

                                WriteFailedLog(sType + " => (" + item.CatID + ") => (" +
                                        SizeSuffix(Convert.ToInt64(item.OrigSize)) + ") => " + item.OrigName, sLogPath);

                                if (!String.IsNullOrEmpty(item.Exception))
                                    WriteFailedLog("=> Reason : " + item.Exception, sLogPath);
                            }

                            WriteFailedLog("---------------------------------------------", sLogPath);
                        }
                        myDecompressFailedList = null;
                    }
                    #endregion

                    #region OTHERS FAILED
                    // The remaining failure kinds share one group: patch apply, plugin restore,
                    // long-path restore and unite failures.
                    List<DeleteList> myOtherFailedList =
                        cDeleteList.FindAll(item => (
                        item.BB_APPLYPATCH_FAILED ||
                        item.PLUGIN_RESTORE_FAILED ||
                        item.LONGPATH_RESTORE_FAILED ||
                        item.RS_UNITE_FAILED)).ToList();

                    if (myOtherFailedList != null)
                    {
                        if (myOtherFailedList.Count > 0)
                        {
                            WriteFailedLog("-----------OTHERS FAILED(" + myOtherFailedList.Count + ")--------------", sLogPath);
                            foreach (var item in myOtherFailedList)
                            {
                                string sType = "F";

                                if (item.Patch == 1)
                                    sType = "B";
                                else if (item.Patch == 1)
                                    sType = "P";

                                sType = "[S:" + item.Stage + "] => " + sType;

                                WriteFailedLog(sType + " => (" + item.CatID + ") => (" +
                                        SizeSuffix(Convert.ToInt64(item.OrigSize)) + ") => " + item.OrigName, sLogPath);

                                if (!String.IsNullOrEmpty(item.Exception))
                                    WriteFailedLog("=> Reason : " + item.Exception, sLogPath);
                            }

                            WriteFailedLog("---------------------------------------------", sLogPath);
                        }
                        myOtherFailedList = null;
                    }
                    #endregion

                    #region Still In Progress
                    // Items below stage 12 without the listed failure flags are reported as still
                    // in progress. These lines go through Manager.WriteFailedLog instead of this
                    // class's WriteFailedLog.
                    List<DeleteList> myInProgressList =
                        cDeleteList.FindAll(item => item.Stage < 12 && (!item.DOWNLOAD_FAILED && !item.bsDOWNLOAD_FAILED &&
                        !item.DECRYPT_FAILED && !item.bsDECRYPT_FAILED &&
                        !item.DECOMPESS_FAILED && !item.bsDECOMPESS_FAILED &&
                        !item.BB_APPLYPATCH_FAILED &&
                        !item.PLUGIN_RESTORE_FAILED)).ToList();

                    if (myInProgressList != null)
                    {
                        if (myInProgressList.Count > 0)
                        {
                            Manager.WriteFailedLog("-----------IN PROGRESS(" + myInProgressList.Count + ")---------------", sLogPath);
                            foreach (var item in myInProgressList)
                            {
                                string sType = "F";

                                if (item.Patch == 1)
                                    sType = "B";
                                else if (item.Patch == 1)
                                    sType = "P";

                                sType = "[S:" + item.Stage + "] => " + sType;

                                Manager.WriteFailedLog(sType + " => (" + item.CatID + ") => (" +
                                        SizeSuffix(Convert.ToInt64(item.OrigSize)) + ") => " + item.OrigName, sLogPath);

                                if (!String.IsNullOrEmpty(item.Exception))
                                    Manager.WriteFailedLog("=> Reason : " + item.Exception, sLogPath);
                            }
                        }

                        // This closing separator is written even when the in-progress list is
                        // empty, because it sits outside the Count check.
                        Manager.WriteFailedLog("---------------------------------------------", sLogPath);
                        
                        myInProgressList = null;
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    Manager.WriteLog("Excp(Log_Failed_Info) - " + ex.Message.ToString());
                }

                #region Duplicate Files
                // This section is written only when lstRestored has items. It logs the sizes of
                // the four lists, then each decompressed and restored duplicate as "(CatID) =>
                // Filename".
                if (lstRestored.Count > 0)
                {
                    string sStr = "";

                    Manager.WriteFailedLog("---------------------------------------------", sLogPath);
                    Manager.WriteFailedLog("=> lstDecompressed      : " + lstDecompressed.Count, sLogPath);
                    Manager.WriteFailedLog("=> lstDecompressed(Dup) : " + lstDecompressed_Duplicate.Count, sLogPath);
                    Manager.WriteFailedLog("=> lstRestored          : " + lstRestored.Count, sLogPath);
                    Manager.WriteFailedLog("=> lstRestored(Dup)     : " + lstRestored_Duplicate.Count, sLogPath);
                    Manager.WriteFailedLog("---------------------------------------------", sLogPath);
                    foreach (FinalList item in lstDecompressed_Duplicate)
                    {
                        sStr = "(" + item.CatID + ") => " + item.Filename;
                        Manager.WriteFailedLog(sStr, sLogPath);
                    }

                    Manager.WriteFailedLog("---------------------------------------------", sLogPath);

                    foreach (FinalList item in lstRestored_Duplicate)
                    {
                        sStr = "(" + item.CatID + ") => " + item.Filename;
                        Manager.WriteFailedLog(sStr, sLogPath);
                    }

                    Manager.WriteFailedLog("---------------------------------------------", sLogPath);

                    // lstDCMP_FNE entries get their own block only when that list has items.
                    if (lstDCMP_FNE.Count > 0)
                    {
                        Manager.WriteFailedLog("=> lstDCMP_FNE : " + lstDCMP_FNE.Count, sLogPath);
                        Manager.WriteFailedLog("---------------------------------------------", sLogPath);

                        foreach (FinalList item in lstDCMP_FNE)
                        {
                            sStr = "(" + item.CatID + ") => " + item.Filename;
                            Manager.WriteFailedLog(sStr, sLogPath);
                        }

                        Manager.WriteFailedLog("---------------------------------------------", sLogPath);
                    }
                }
                #endregion

                try
                {
                    // Notepad opens the log only when bRestoreCompleed is set. Process.Start
                    // returns without waiting for Notepad to close.
                    if (bRestoreCompleed)
                    {
                        System.Diagnostics.Process.Start("notepad.exe", sLogPath);
                    }

                    if (FailedExcpCount > 0)
                    {
                        // When bLoadCustom is set, the status text is looked up in langfile
                        // through getcultureText, with the English text passed as the default
                        // value.
                        if (bLoadCustom)
                            AddStatus(getcultureText(langfile, "GarleVik", "statusMSG12", "Restore Completed with errors."));
                        else
                            AddStatus("Restore Completed with errors.");
                    }
                }
                catch  (Exception ex)
                {
                    Manager.WriteLog("Excp(Log_Failed_Info) - " + ex.Message.ToString());
                }
                #endregion
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Log_Failed_Info) - " + ex.Message.ToString());
            }
        }

        /// <summary>
        /// Appends one line to sLogPath, prefixed by a space and the current local date and time in
        /// the current culture's format. The file is opened and closed for every line and created
        /// when absent, so each call reaches the disk. Any error, such as a missing folder, drops
        /// the line silently.
        /// </summary>
        public void WriteFailedLog(string strMessage, string sLogPath)
        {
            try
            {
                strMessage = " " + DateTime.Now.ToString() + " " + strMessage;
                var sw = new System.IO.StreamWriter(sLogPath, true);
                sw.WriteLine(strMessage);
                sw.Flush();
                sw.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns true when the folder and all its subfolders, at any depth, hold no files; empty
        /// subfolders do not count. For example, a folder holding only an empty subfolder returns
        /// true, while one file three levels down returns false.
        /// </summary>
        public static Boolean DirectoryIsEmpty(string path)
        {
            try
            {
                // GetFiles covers only the top level. The loop below recurses into each subfolder
                // and stops at the first one that holds a file.
                int fileCount = System.IO.Directory.GetFiles(path).Length;
                if (fileCount > 0)
                {
                    return false;
                }

                string[] dirs = System.IO.Directory.GetDirectories(path);
                foreach (string dir in dirs)
                {
                    if (!DirectoryIsEmpty(dir))
                    {
                        return false;
                    }
                }
            }
            catch { }

            // Any exception, for example for a path that does not exist or cannot be read, falls
            // through to here and returns true. Inside a recursive call, this treats the
            // unreadable subfolder as empty.
            return true;
        }
    }
}
