/*
 * Downloads restore items from the server and then decrypts them. When multiple-session transfer
 * is on, files or their chunks are queued into an FtpSession; otherwise each item is downloaded on
 * its own by HTTP or one of two FTP paths. Both download methods share the form fields
 * ftpClientNet, objSession, bFTPConnectFirstTime and sConnectStatus. On their first run they call
 * ConnectivityChck, which retries login while tmrConnectivity_Tick copies sConnectStatus onto the
 * status label. Each item's progress lives in Stage for the main file and bsStage for the base
 * file: 1 when queued, 2 once all chunks are done, 3 when decryption starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace GarleVik
{
    public partial class RestoreProgress : System.Windows.Forms.Form
    {
        /// <summary>
        /// Queues the chunks of one restore item into a new FtpSession when multiple-session
        /// transfer is on, or the chunks of its base file when bBase is true. It then judges the
        /// whole item by the chunks' RStatus values. Each queued entry carries both the parent
        /// RestoreList and its Split_List, so progress can be recorded against the same objects.
        /// </summary>
        private void Download_Server_Chunks_Session(List<Split_List> lstChunks, RestoreList DownloadItem, bool bBase)
        {
            // The prefix starts short so that an exception thrown before CatID is read still logs
            // with a tag; right after, it is replaced by the CatID-tagged one.
            string sMethodName = "DSCS=>";
            try
            {
                sMethodName = "DSCS=>[" + DownloadItem.CatID + "] => ";
                Manager.WriteLog(sMethodName + "Start");
                
                // do the multiple server transfer
                if ((Filters.IsMultipleSessionTransfer))
                {
                    try
                    {
                        // The FTP client is created lazily and kept in a field shared with
                        // Download_Server_N, so its connection flags decide whether a connectivity
                        // check runs.
                        if (ftpClientNet == null) ftpClientNet = new rbFTPTransfer.FTPClient();

                        strFTPPort = Preferences.FTPPort;
                        strFTPURL = Preferences.ServerURL;

                        // The check runs only while bFTPConnectFirstTime is still true; clearing
                        // it below means later calls go straight to queuing.
                        if (bFTPConnectFirstTime)
                        {
                            // call once only if not connected
                            if (!ftpClientNet.Connected || !ftpClientNet.FtpConnected)
                            {
                                // A missing global session array triggers a check, and so does an
                                // empty one. A non-empty array whose first session is disconnected
                                // triggers a check and is then dropped. A non-empty array whose
                                // first session is connected skips the check.
                                if (Global.Ftpsessions == null)
                                {
                                    ConnectivityChck();
                                }
                                else if (Global.Ftpsessions != null && Global.Ftpsessions.Length != 0)
                                {
                                    if (!Global.Ftpsessions[0].Connected)
                                    {
                                        ConnectivityChck();
                                        Global.Ftpsessions = null;
                                    }
                                }
                                else
                                {
                                    ConnectivityChck();
                                }
                            }
                            // Clearing the status string lets tmrConnectivity_Tick blank the label
                            // on its next tick, unless bSess_Res_Comple is set.
                            sConnectStatus = "";

                            bFTPConnectFirstTime = false;
                        }

                        #region " upload / download "

                        // This path builds a new session for every chunk list, whereas
                        // Download_Server_N reconfigures the existing objSession.
                        objSession = new FtpSession();

                        // NumberOfConcurrentSessions is static, so the count applies to every
                        // FtpSession, not just this one.
                        FtpSession.NumberOfConcurrentSessions = (Filters.MultipleSessionTransferCount);
                        Manager.WriteLog("MultipleSessionTransferCount => " + Filters.MultipleSessionTransferCount);

                        objSession.sUName = Preferences.FTPLogin;
                        objSession.sPassword = Preferences.FTPPassword;

                        objSession.sHost = Preferences.ServerURL;

                        objSession.sPort = Preferences.FTPPort;
                        objSession.sAccount = Preferences.Authentication;

                        try { objSession.downloadQueue.ToList<FtpDownload>().Clear(); }
                        catch (Exception) { }

                        objSession.str_MC_URL = Preferences.ServerURL;
                        objSession.str_MC_Port = Preferences.FTPPort;

                        // The password is logged as asterisks; only the login, host and port
                        // appear in clear.
                        Manager.WriteLog("Params => "+ Preferences.FTPLogin + "; " +
                            "****" + "; " + Preferences.ServerURL + "; " + 
                            Preferences.FTPPort);

                        Manager.WriteLog("DownloadQueue Count => " + objSession.downloadQueue.Count);
                        // If the queue already holds work, the method returns at once. That also
                        // skips the status check at the end, so the item's Stage and failure flags
                        // stay unchanged on this path.
                        if (objSession.downloadQueue.Count > 0)
                        {
                            return;
                        }

                        Manager.WriteLog("DSN-1");
                        foreach (Split_List item in lstChunks)
                        {
                            try
                            {
                                // The remote folder comes from SubFolder for the main file or from
                                // bsSubFolder for the base file. Leading and trailing slashes are
                                // trimmed, so "/a/b/" becomes "a/b".
                                string sSubFolder = DownloadItem.SubFolder.Trim('/');
                                if (bBase) sSubFolder = DownloadItem.bsSubFolder.Trim('/');

                                string sFullFile = AppendBS(sSubFolder) + item.splitStorename;

                                // When the chosen folder is empty, a base file falls back to
                                // FullPFolder. A main file re-reads SubFolder, which gives the
                                // same empty result.
                                if (string.IsNullOrEmpty(sSubFolder))
                                {
                                    if (!bBase) sSubFolder = DownloadItem.SubFolder.Trim('/');
                                    else
                                    {
                                        sSubFolder = DownloadItem.FullPFolder.Trim('/');
                                    }

                                    sFullFile = AppendBS(sSubFolder) + item.splitStorename;
                                }

                                Manager.WriteLog("DSCS => S(" + item.SplitID + ") => " + item.splitStorename);
                                // Only the main file's Stage is set to 1 here; for a base download
                                // this method leaves bsStage as it is.
                                if (!bBase) DownloadItem.Stage = 1;

                                // Each chunk is saved in the temp Cache folder under its store
                                // name plus ".zqx". The size conversion throws on a non-numeric
                                // Splitsize; the per-chunk catch logs it, and the remaining chunks
                                // are still queued.
                                objSession.downloadQueue.Enqueue(new FtpDownload()
                                {
                                    bSplit = true,
                                    lngCatID = item.SplitID,
                                    RemotePath = item.splitStorename,
                                    Filename = item.SplitName,
                                    FileSize = Convert.ToInt64(item.Splitsize),
                                    SubFolder = sSubFolder,
                                    Download = true,
                                    DownloadPath = AppendBS(Preferences.TempPath) + "Cache\\" + item.splitStorename + ".zqx",
                                    lstItem = DownloadItem, lstItemSplit = item, bBase = bBase
                                });
                            }
                            catch (Exception ex) { Manager.WriteLog("Excp(1) - " + sMethodName + ex.Message.ToString(), 0); }
                        }
                        // The session is started only if at least one chunk was queued. It is
                        // called with true here and with false for whole files in
                        // Download_Server_N.
                        if (objSession.downloadQueue.Count > 0)
                        {
                            objSession.AddToSessionQueue(true);
                        }
                        // DOWNLOAD_IN_PROGRESS is cleared once the queue is handed to the session,
                        // not when the transfers finish.
                        Filters.DOWNLOAD_IN_PROGRESS = false;

                        #endregion
                    }
                    catch (Exception ex) { Manager.WriteLog("Excp(2) - " + sMethodName + ex.Message.ToString(), 0); }
                }
            }
            catch (Exception ex) { Manager.WriteLog("Excp(3) - " + sMethodName + ex.Message.ToString(), 0); }

            // This check runs whether or not multiple-session transfer is on, and reads each
            // chunk's RStatus as it stands right after queuing; 2 or above counts as done. With
            // chunks at 2, 2 and 1, one is unfinished, so the item is marked failed. An empty
            // chunk list counts as all done.
            try
            {
                // set flag to allow process further
                // count of all parts those not up / downloaded
                if (lstChunks.Count(item => item.RStatus < 2) == 0)
                {
                    // For a main file, Stage becomes 2, and bsStage jumps to 6 when Patch is below
                    // 2 and there is no dependent file. For a base file only bsStage becomes 2.
                    if (!bBase)
                    {
                        DownloadItem.Stage = 2;
                        if (DownloadItem.Patch < 2 && (!DownloadItem.HasDependentFile))
                            DownloadItem.bsStage = 6;
                    }
                    else
                        DownloadItem.bsStage = 2;

                    Manager.WriteLog("DOWNLOADED   : " + DownloadItem.OrigName + " => " + DownloadItem.CatID + " (ALL)", 0);
                }
                else
                {
                    // Failure is recorded on DOWNLOAD_FAILED or bsDOWNLOAD_FAILED, which
                    // Decrypt_Routine_Normal reads to skip the item.
                    if (!bBase) DownloadItem.DOWNLOAD_FAILED = true; else DownloadItem.bsDOWNLOAD_FAILED = true;
                    Manager.WriteLog("Failed(DOWNLOAD) => " + DownloadItem.CatID, 0);
                }
            }
            catch { }

            // Errors in the status block are swallowed unlogged by the empty catch, but this End
            // line is still written.
            Manager.WriteLog(sMethodName + "End");
        }

        
        /// <summary>
        /// Downloads a batch of restore items. With multiple-session transfer on, each item is
        /// queued into the shared objSession. Otherwise items are downloaded one at a time, by
        /// HTTP, .NET FTP or the older FTP path, as chosen by Manager flags.
        /// </summary>
        private void Download_Server_N(List<RestoreList> Items, bool bBase)
        {
            try
            {
                // do the check here for status - 'reserved' operation
                if (Filters.DOWNLOAD_CHUNKS_SESSION_IN_PROGRESS) { return; }

                Manager.WriteLog("calling Download_Server_N() => " + Items.Count + "");
                try
                {
                    Log_Counters_Info();
                    Manager.WriteLog("DSN-S => " + Items.Count);
                }
                catch { }

                Manager.WriteLog("IsMultipleSessionTransfer => " + Filters.IsMultipleSessionTransfer.ToString(), 3);
                // do the multiple server transfer
                if ((Filters.IsMultipleSessionTransfer == true))
                {
                    // Clearing IsFTPDownload also changes which path the single-download branch
                    // picks on later calls, since it reads this flag.
                    Manager.IsFTPDownload = false;
                    if (ftpClientNet == null) ftpClientNet = new rbFTPTransfer.FTPClient();

                    strFTPPort = Preferences.FTPPort;
                    strFTPURL = Preferences.ServerURL;

                    if (bFTPConnectFirstTime)
                    {
                        // call once only if not connected
                        if (!ftpClientNet.Connected || !ftpClientNet.FtpConnected)
                        {
                            if (Global.Ftpsessions == null)
                            {
                                ConnectivityChck();
                            }
                            else if (Global.Ftpsessions != null && Global.Ftpsessions.Length != 0)
                            {
                                if (!Global.Ftpsessions[0].Connected)
                                {
                                    ConnectivityChck();
                                    Global.Ftpsessions = null;
                                }
                            }
                            else
                            {
                                ConnectivityChck();
                            }
                        }
                        sConnectStatus = "";

                        bFTPConnectFirstTime = false;
                    }

                    #region " upload / download "
                    // objSession is not recreated here; the existing field is reconfigured, so
                    // work left in its queue causes the early return below.
                    FtpSession.NumberOfConcurrentSessions = (Filters.MultipleSessionTransferCount);
                    Manager.WriteLog("MultipleSessionTransferCount => " + Filters.MultipleSessionTransferCount);
                    objSession.sUName = Preferences.FTPLogin;
                    objSession.sPassword = Preferences.FTPPassword;

                    objSession.sHost = Preferences.ServerURL;

                    objSession.sPort = Preferences.FTPPort;
                    objSession.sAccount = Preferences.Authentication;

                    try { objSession.downloadQueue.ToList<FtpDownload>().Clear(); }
                    catch (Exception) { }
                    Manager.WriteLog("DownloadQueue Count => " + objSession.downloadQueue.Count);
                    if (objSession.downloadQueue.Count > 0)
                    {
                        return;
                    }

                    long iFileCount = 0;
                    Manager.WriteLog("DSN-1");
                    foreach (RestoreList item in Items)   // all files to download
                    {
                        try
                        {
                            // do parallel download and add to queue (synced with main list)
                            bool bItemBase = bBase;
                            // An item goes to the base queue when the caller asked for base files,
                            // or when it is a patch (Patch > 0) whose main file has reached Stage
                            // 2 and which has a base ID. For example, Patch 1, Stage 2 and bsCatID
                            // 57 with bBase false still queues base file 57.
                            if (item.Patch > 0 && item.Stage >= 2 && item.bsCatID > 0)
                            {
                                bItemBase = true;
                            }
                            if (!bItemBase)
                            {
                                Manager.WriteLog("DSN => (" + item.CatID + ") => " + item.StoreName);
                                // Stage 1 marks the main file as queued. Every "/" is removed from
                                // its folder, so "/a/b/" becomes "ab", unlike the trimming in the
                                // chunk path.
                                item.Stage = 1;

                                objSession.downloadQueue.Enqueue(new FtpDownload()
                                {
                                    lngCatID = item.CatID,
                                    RemotePath = item.StoreName, // downloadSource
                                    Filename = item.Filename,
                                    FileSize = Convert.ToInt64(item.PrepSize),
                                    SubFolder = item.SubFolder.Replace("/", ""),
                                    Download = true,
                                    DownloadPath = AppendBS(Preferences.TempPath) + "Cache\\" + item.StoreName + ".zqx",
                                    lstItem = item, lstItemSplit = null, bSplit = false, bBase = false
                                });
                            }
                            else
                            {
                                Manager.WriteLog("DSN => B(" + item.bsCatID + ") => " + item.bsStoreName);
                                // iFileCount counts only base-file entries, and is used just for
                                // the log line after the loop.
                                item.bsStage = 1;
                                iFileCount++;

                                objSession.downloadQueue.Enqueue(new FtpDownload()
                                {
                                    lngCatID = item.bsCatID,
                                    RemotePath = item.bsStoreName, // bsDownloadSource
                                    Filename = item.Filename,
                                    FileSize = Convert.ToInt64(item.bsPrepSize),
                                    SubFolder = item.bsSubFolder.Replace("/", ""),
                                    Download = true,
                                    DownloadPath = AppendBS(Preferences.TempPath) + "Cache\\" + item.bsStoreName + ".zqx",
                                    lstItem = item, lstItemSplit = null, bSplit = false, bBase = true
                                });
                            }
                        }
                        catch (Exception ex) { Manager.WriteLog("Excp(Download_Server_N) - " + ex.Message.ToString(), 0); }
                    }
                    Manager.WriteLog("Queue.Count(S) => " + objSession.downloadQueue.Count + "; (B)=>" + iFileCount); // how many files are actually in the download session

                    // SERVER_STATUS is set to 1 before the session is started, even when nothing
                    // was queued.
                    Global.SERVER_STATUS = 1;
                    // if list is huge then following chks every time overlaps with each other - so check
                    if (objSession.downloadQueue.Count > 0)
                    {
                        // The session is started only for a non-empty queue; a large list checked
                        // on every call would otherwise overlap repeated starts.
                        objSession.AddToSessionQueue(false);
                    }
                    Manager.WriteLog("Added to Queue => " + objSession.downloadQueue.Count);
                    Filters.DOWNLOAD_IN_PROGRESS = false;
                    Manager.WriteLog("DSN-2");

                    #endregion
                }
                else
                {
                    // do the single download
                    foreach (RestoreList item in Items)
                    {
                        try
                        {
                            // The log shows the main file's size, or for a base file both IDs and
                            // the base size, each formatted by SizeSuffix.
                            string sFileSize = "(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")";
                            string sFileInfo = "(" + item.CatID + ") => " + sFileSize;
                            if (bBase) { sFileSize = "(" + SizeSuffix(Convert.ToInt64(item.bsOrigSize)) + ")"; sFileInfo = "(" + item.CatID + ")(B)(" + item.bsCatID + ") => " + sFileSize; }
                            Manager.WriteLog("DSN-ID => " + sFileInfo);

                            Manager.WriteLog("IsHttpDownload => " + Manager.IsHttpDownload.ToString());
                            // HTTP takes priority; otherwise either FTP flag selects the .NET FTP
                            // path, and with neither set the older FTP code runs. Each call
                            // receives bBase unchanged, so the patch rule from the queued path
                            // does not apply here.
                            if (Manager.IsHttpDownload) Download_File_HTTP(item, bBase);
                            else if (Manager.IsFTPDownload || Manager.IsOtherFTPDownload) DownloadFile_NET_FTP(item, bBase);
                            else DownloadFile_OLD_FTP(item, bBase);
                        }
                        catch (Exception ex) { Manager.WriteLog("Excp(Download_Server_N) - " + ex.Message.ToString(), 0); }
                    }
                    // Set once every item has been tried, whatever failures were logged along the
                    // way.
                    Parallel_Down_Serv_Completed = true;
                }
            }
            catch (Exception ex) { Manager.WriteLog("Excp(Download_Server_N) - " + ex.Message.ToString(), 0); }
            finally
            {
                Manager.WriteLog("DSN-3");
            }
        }

        /// <summary>
        /// Copies sConnectStatus onto lblStatus. The compared strings must match exactly what
        /// ConnectivityChck assigns; the shown text comes from getcultureText, with the English
        /// phrase as its fallback.
        /// </summary>
        private void tmrConnectivity_Tick(object sender, EventArgs e)
        {
            if (sConnectStatus == "Connecting to server")
            {
                lblStatus.Text = getcultureText(langfile, "GarleVik", "statusMSG7", "Connecting to server") + "...";
                lblStatus.ForeColor = Color.Red;
            }
            else if (sConnectStatus == "Connected to server")
            {
                lblStatus.Text = getcultureText(langfile, "GarleVik", "statusMSG8", "Connected to server");
                lblStatus.ForeColor = colors.FORE_COLOR_BLACK;
            }
            else
            {
                // Any other status blanks the label, unless bSess_Res_Comple is set; in that case
                // the label keeps its current text.
                if (!bSess_Res_Comple)
                {
                    lblStatus.Text = "";
                    lblStatus.ForeColor = colors.FORE_COLOR_BLACK;
                }
            }
        }

        /// <summary>
        /// Keeps the caller in a retry loop until DoLogin reports success, pumping window messages
        /// so the connectivity timer can update the label while it waits.
        /// </summary>
        public void ConnectivityChck()
        {
            try
            {
                stxtConnectServer = "";
                lblStatus.ForeColor = Color.Red;

                do
                {
                    sConnectStatus = "Connecting to server";
                    // DoEvents lets the timer tick and show "Connecting to server" before
                    // Do_While_Delay(2000) runs.
                    Application.DoEvents();
                    Do_While_Delay(2000);

                    Manager.WriteLog("Multi-Thread FTP => Connecting to server...");
                    Manager.WriteLog("Multi-Thread FTP => bConnectingtoServer 1 : " + bConnectingtoServer.ToString(), 3);
                    // DoEvents lets other UI handlers run inside this loop, so a second call could
                    // try to log in during a login already in progress; bConnectingtoServer blocks
                    // that. When the flag is already set, this pass only waits and then checks
                    // bLogin again.
                    if (!bConnectingtoServer)
                    {
                        bConnectingtoServer = true;
                        Manager.WriteLog("Multi-Thread FTP => bConnectingtoServer 2 : " + bConnectingtoServer.ToString(), 3);

                        Manager.WriteLog("Multi-Thread FTP => b4 DoLogin", 3);
                        bLogin = DoLogin(false);
                        Manager.WriteLog("Multi-Thread FTP => after DoLogin", 3);

                        bConnectingtoServer = false;
                        Manager.WriteLog("Multi-Thread FTP => bConnectingtoServer 3 : " + bConnectingtoServer.ToString(), 3);
                    }

                    Application.DoEvents();
                    Do_While_Delay(500);
                    // Status is cleared after each attempt; if DoLogin failed, the loop starts
                    // over with "Connecting to server".
                    sConnectStatus = "";
                }
                while (!bLogin);

                Manager.WriteLog("Multi-Thread FTP => Connected to server", 3);
                Manager.WriteLog("Connected to server", 0);
                // Reached only once bLogin is true. An exception inside the loop is logged and
                // leaves the method without setting this status.
                sConnectStatus = "Connected to server";
                stxtConnectServer = "";
                Do_While_Delay(1000);
            }
            catch (Exception ex) { Manager.WriteLog("Excp(ConnectivityChck) - " + ex.Message.ToString(), 0); }
        }

        // no multipleconnection - normal old dcrp
        private void Decrypt_Routine_Normal(List<RestoreList> DCRP_Items)
        {

            // Decrypts each item not flagged as failed, deciding per item whether the base file or
            // the main file is due. Counters.DecryptionInProgress is cleared afterwards even when
            // an exception was caught.
            try
            {
                if (DCRP_Items.Count > 0)
                {
                    Manager.WriteLog("Calling Decrypt_Routine_Normal()...");
                    string sDCatID = "";
                    // Items with either DECRYPT_FAILED or bsDECRYPT_FAILED set are skipped
                    // entirely.
                    foreach (RestoreList item in DCRP_Items.Where(
                        obj => (obj.DECRYPT_FAILED == false && obj.bsDECRYPT_FAILED == false)
                        ))
                    {
                        try
                        {
                            // The base ID is added to the log tag only once Stage is above 3.
                            sDCatID = "(" + item.CatID + ")"; if (item.Stage > 3) sDCatID = sDCatID + "B(" + item.bsCatID + ")";
                            Manager.WriteLog("DCRP-R => " + sDCatID + "; Patch - " + item.Patch);

                            // The base file is decrypted when the main file's Stage is above 3 and
                            // the base file is downloaded (bsStage 2), for a patch item here or a
                            // dependent-file item below; bsStage 3 marks it as being decrypted.
                            // For example, Stage 4, bsStage 2 and Patch 1 take this branch.
                            if (item.Stage > 3 && item.bsStage == 2 && item.Patch > 0)
                            {
                                if (item.Stage > 3 && item.bsStage == 2)
                                {
                                    item.bsStage = 3;
                                    show_Filename_InProgress("DCRP: " + item.OrigName);
                                    Decrypt_File_Normal(item, true);
                                }
                            }
                            else if (item.HasDependentFile && (item.Stage > 3 && item.bsStage == 2))
                            {
                                item.bsStage = 3;
                                show_Filename_InProgress("DCRP: " + item.OrigName);
                                Decrypt_File_Normal(item, true);
                            }
                            else
                            {
                                // Every other item has its main file decrypted, with Stage set to
                                // 3 before the call.
                                item.Stage = 3;
                                show_Filename_InProgress("DCRP: " + item.OrigName);
                                Decrypt_File_Normal(item, false);
                            }

                        }
                        catch (Exception ex) { Manager.WriteLog("Excp(Decrypt_Routine_Normal-1) - " + ex.Message.ToString(), 0); }
                    }
                }
            }
            catch (StackOverflowException) { Manager.WriteLog("SOE(DcrR)"); Force_Resume(); }
            catch (OutOfMemoryException) { Manager.WriteLog("OME(DcrR)"); Force_Resume(); }
            catch (Exception ex) { Manager.WriteLog("Excp(Decrypt_Routine_Normal) - " + ex.Message.ToString(), 0); }

            // for counts
            Counters.DecryptionInProgress = false;
        }
    }
}
