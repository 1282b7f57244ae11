/*
 * Fetches one restore item's stored file, or its base file when bBase is set, into a local path
 * and records the outcome on the RestoreList item. Download_File_HTTP copies the static
 * rbhttpdownload settings from Manager on each pass and may reconnect or log in again. It then
 * downloads and compares the local length with the expected size held in the form field
 * lngDPrepSize, looping for another try when they differ. Download_File_HTTP_OLD makes one HTTP
 * attempt, and DownloadFile_OLD_FTP drives the shared ftpClient through its own connect,
 * size-check and restart loops. On success each path sets DOWNLOAD_FAILED, DCRP_SOURCE and the
 * stage fields, or their bs counterparts, while ResumeGet, the EndGet handler and the two stream
 * openers write FTP data to local files.
 */
using System;
using System.Windows.Forms;

namespace GarleVik
{

    public partial class RestoreProgress : Form
    {
        /// <summary>
        /// Downloads one file over HTTP and checks its length. bBase picks the base-file fields
        /// (bsStoreName, bsSubFolder, bsPrepSize and so on) instead of the main ones. The loop
        /// normally runs once: only a wrong local length sends it round again through continue,
        /// with the reconnect steps switched on, and the final break ends it after success, failure
        /// or an exception.
        /// </summary>
        private void Download_File_HTTP(RestoreList item, bool bBase)
        {
            // iRetryCount counts length-mismatch retries. bFlag and bFlagH are false on the first
            // pass and are set together before each retry, so the reconnect steps run only on
            // retries.
            int iRetryCount = 0;
            bool bFlag = false, bFlagH = false;

            while (true)
            {
                try
                {
                    // The downloader's settings are static, so they are copied from Manager on
                    // every pass, retries included.
                    rbhttpdownload.rbhttpdownload.RestoreLog = Manager.LogFile;
                    rbhttpdownload.rbhttpdownload.VERSION = Manager.VERSION;
                    rbhttpdownload.rbhttpdownload.LOG_SIZE = RKey.LOG_SIZE;
                    rbhttpdownload.rbhttpdownload.LogLevel = Manager.LogLevel;
                    rbhttpdownload.rbhttpdownload.DLog = Manager.DLog;
                    rbhttpdownload.rbhttpdownload.HttpTimeOut = Manager.HttpTimeOut;
                    rbhttpdownload.rbhttpdownload.HttpReadWriteTimeout = Manager.HttpReadWriteTimeout;
                    rbhttpdownload.rbhttpdownload.HttpRetryCount = Manager.HttpRetryCount;
                    rbhttpdownload.rbhttpdownload.HTTPURL = Manager.HTTPURL;

                    // On a retry, shows the connection status (localized text when bLoadCustom is
                    // set, otherwise the English default) and runs CheckInternetConnection before
                    // anything else.
                    if (bFlag)
                    {
                        if (bLoadCustom)
                        {
                            Manager.HttpConnectionStatus = getcultureText(langfile, "GarleVik", "statusMSG7", "Connecting to server") + "...";
                            AddStatus(getcultureText(langfile, "GarleVik", "statusMSG7", "Connecting to server") + "...");
                        }
                        else
                        {
                            Manager.HttpConnectionStatus = "Connecting to server...";
                            AddStatus("Connecting to server...");
                        }
                        CheckInternetConnection();
                    }

                    // Also on a retry, polls HTTPFileExists against the base HTTPURL until it
                    // returns true. Each try is followed by two 2-second delays with window
                    // messages pumped between them so the form keeps responding; the loop has no
                    // cap on tries.
                    if (bFlagH)
                    {
                        if (bLoadCustom)
                        {
                            Manager.HttpConnectionStatus = getcultureText(langfile, "GarleVik", "statusMSG7", "Connecting to server") + "...";
                            AddStatus(getcultureText(langfile, "GarleVik", "statusMSG7", "Connecting to server") + "...");
                        }
                        else
                        {
                            Manager.HttpConnectionStatus = "Connecting to server...";
                            AddStatus("Connecting to server...");
                        }
                        bool bLoginCheck = false;
                        do
                        {
                            bLoginCheck = rbhttpdownload.rbhttpdownload.HTTPFileExists(Manager.HTTPURL, "");
                            Do_While_Delay(2000);
                            Application.DoEvents();
                            Do_While_Delay(2000);
                        } while (bLoginCheck == false);
                    }

                    // dtHTTPCheck is form state holding the time of the last login attempt.
                    // Example: if it was set at 10:00, a pass at 10:14 skips this block and a pass
                    // at 10:15 enters it.
                    TimeSpan ts = DateTime.Now.Subtract(dtHTTPCheck);
                    if (ts.TotalMinutes >= 15)
                    {
                        if (bLoadCustom)
                        {
                            Manager.HttpConnectionStatus = getcultureText(langfile, "GarleVik", "statusMSG7", "Connecting to server") + "...";
                            AddStatus(getcultureText(langfile, "GarleVik", "statusMSG7", "Connecting to server") + "...");
                        }
                        else
                        {
                            Manager.HttpConnectionStatus = "Connecting to server...";
                            AddStatus("Connecting to server...");
                        }
                        bool bValue = false;
                        dtHTTPCheck = DateTime.Now;
                        // Repaints the form so the status text is visible before the blocking
                        // login call.
                        this.Refresh();
                        // One login is tried per pass; a failed one is tried again after the
                        // next 15 minutes. After a successful login, the FTP client object of
                        // whichever kind is active is disconnected and set to null, followed by
                        // a 3-second wait.
                        bValue = DoLogin(true);
                        if (bValue)
                        {
                            // free previous connection
                            if (Manager.IsFTPDownload)
                            {
                                ftpClientNet.FtpConnected = false;
                                ftpClientNet.DisConnect();
                                Manager.WriteLog("set ftpClientNet null - dana(13)", 3);
                                ftpClientNet = null;
                                Manager.WriteLog("set ftpClientNet null - DFH", 3);
                                Do_While_Delay(3000);
                            }
                            else
                            {
                                ftpClient.Dispose();
                                ftpClient.Close();
                                ftpClient = null;
                                Do_While_Delay(3000);
                            }
                        }
                    }
                    // Clears the connection status once the connection steps are done, before the
                    // transfer starts.
                    Manager.HttpConnectionStatus = "";

                    Manager.WriteLog("Calling Download_File_HTTP()");

                    string sDestination = "", sRemoteDir = "", sHostFile = "", sOrigName = "";
                    long catid = 0;
                    double dPrepSize = 0;
                    string sOrigSize = "", sPrepSize = "";
                    long lngDownloadSize = 0;

                    string sVHDname = "";
                    // Display texts: sMessage holds the formatted original size in brackets, and
                    // the base form of sShowList shows both category ids with (B) between them,
                    // for example "(12)(B)(7) => ".
                    String sMessage = "(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")";
                    string sShowList = "(" + item.CatID + ") => ";
                    if (bBase)
                    {
                        sMessage = "(" + SizeSuffix(Convert.ToInt64(item.bsOrigSize)) + ")";
                        sShowList = "(" + item.CatID + ")(B)(" + item.bsCatID + ") => ";
                    }

                    // OrigName comes from the main fields even for a base download, so progress
                    // text and logs show the same name either way.
                    sOrigName = item.OrigName;
                    if (bBase == false)
                    {
                        catid = item.CatID;
                        // Cache destination: Preferences.TempPath passed through AppendBS, then
                        // "Cache\", the store name and the ".zqx" suffix.
                        sDestination = AppendBS(Preferences.TempPath) + "Cache\\" + item.StoreName + ".zqx";
                        sRemoteDir = item.SubFolder.Trim(new char[] { '/' });
                        sHostFile = item.StoreName;
                        dPrepSize = item.PrepSize;
                        sOrigSize = SizeSuffix(Convert.ToInt64(item.OrigSize));
                        sPrepSize = SizeSuffix(Convert.ToInt64(item.PrepSize));
                        // lngDPrepSize is a form field, not a local, and is set here so the length
                        // check after the download compares against this item's expected size.
                        lngDPrepSize = Convert.ToInt64(item.PrepSize);
                        try
                        {
                            // An image backup whose store-name extension contains ".vhd" (which
                            // also matches ".vhdx") takes its destination from set_Dest_Path
                            // instead of the cache. Any exception here keeps the cache path.
                            sVHDname = Delimon.Win32.IO.Path.GetExtension(item.StoreName);
                            if (item.Plugin == "Full Image Backup" && sVHDname.Contains(".vhd"))
                            {
                                Manager.WriteLog("FIB Storename extension - " + sVHDname, 3);
                                sDestination = set_Dest_Path(item, bBase);
                            }
                        }
                        catch { }
                    }
                    else
                    {
                        catid = item.bsCatID;
                        // The base file always goes to the cache under bsStoreName; the
                        // image-backup destination is never used for it.
                        sDestination = AppendBS(Preferences.TempPath) + "Cache\\" + item.bsStoreName + ".zqx";
                        sRemoteDir = item.FullPFolder.Trim(new char[] { '/' });
                        sRemoteDir = item.bsSubFolder.Trim(new char[] { '/' });
                        sHostFile = item.bsStoreName;
                        dPrepSize = item.bsPrepSize;
                        sOrigSize = SizeSuffix(Convert.ToInt64(item.bsOrigSize));
                        sPrepSize = SizeSuffix(Convert.ToInt64(item.bsPrepSize));
                        lngDPrepSize = Convert.ToInt64(item.bsPrepSize);
                    }

                    show_Filename_InProgress("DWLD: " + sOrigName);
                    // HTTPDownloadStatus is emptied before and after the call, so each transfer
                    // starts and ends with an empty status.
                    rbhttpdownload.rbhttpdownload.HTTPDownloadStatus = "";
                    // Passes the local path, the remote name, the remote folder with slashes
                    // trimmed from both ends, the expected size and the display name. The bool
                    // result is only provisional, because the length check below can override it.
                    bool bDownloadStatus = rbhttpdownload.rbhttpdownload.DownloadFileHTTP(sDestination, sHostFile, sRemoteDir, dPrepSize, sOrigName);
                    rbhttpdownload.rbhttpdownload.HTTPDownloadStatus = "";

                    try
                    {
                        // When the file exists its length decides: an exact match with
                        // lngDPrepSize counts as success even if DownloadFileHTTP returned false.
                        // When the file is missing, or reading its length throws, the returned
                        // value stands.
                        if (Delimon.Win32.IO.File.Exists(sDestination))
                        {
                            System.IO.FileInfo f = new System.IO.FileInfo(sDestination);
                            lngDownloadSize = f.Length;
                            if (lngDownloadSize == lngDPrepSize)
                                bDownloadStatus = true;
                            else
                            {
                                // Once retries are used up, a short file is logged here and the
                                // download is treated as failed, whatever DownloadFileHTTP
                                // returned.
                                if (iRetryCount > Manager.HttpRetryCount)
                                {
                                    Manager.WriteLog("Excp(file not download in full size) Filename: " + sOrigName, 0);
                                    bDownloadStatus = false;
                                }
                                else
                                {
                                    // Example with HttpRetryCount 3: passes with iRetryCount 0 to
                                    // 3 each come here and retry, and the pass with 4 fails, so at
                                    // most five downloads run, HttpRetryCount plus two. The
                                    // continue runs the finally, clearing DOWNLOAD_IN_PROGRESS,
                                    // before the next pass begins.
                                    bFlag = true;
                                    bFlagH = true;
                                    iRetryCount++;
                                    continue;
                                }
                            }
                        }
                    }
                    catch (Exception) { lngDownloadSize = 0; }

                    // Success records where the file now is and moves the stage on. With bBase
                    // only the bs fields change.
                    if (bDownloadStatus)
                    {
                        if (bBase)
                        {
                            item.bsDOWNLOAD_FAILED = false;
                            item.bsDCRP_SOURCE = sDestination;
                            item.bsStage = 2;
                        }
                        else
                        {
                            item.DOWNLOAD_FAILED = false;
                            item.DCRP_SOURCE = sDestination;
                            try
                            {
                                // An image-backup file jumps ahead: DCMP_DEST is set to the
                                // downloaded file itself, DCMP_STATUS to 2 and Stage to 6.
                                if ((item.Plugin == "Full Image Backup" && sVHDname.Contains(".vhd")))
                                {
                                    item.DCMP_STATUS = 2;
                                    item.DCMP_DEST = sDestination;
                                    item.Stage = 6;
                                }
                                else
                                {
                                    // Other files go to Stage 2. When Patch is below 2 (for
                                    // example 0 or 1) and there is no dependent file, bsStage is
                                    // also set to 6.
                                    item.Stage = 2;
                                    if (item.Patch < 2 && !item.HasDependentFile) item.bsStage = 6;
                                }
                            }
                            catch
                            {
                                // If the image test throws, the item is staged as a non-image
                                // file.
                                item.Stage = 2;
                                if (item.Patch < 2 && !item.HasDependentFile) item.bsStage = 6;

                            }
                        }
                        Manager.WriteLog("(HTTP)DOWNLOADED   : " + sOrigName + ", CompSize: " + dPrepSize.ToString() + ", Length: " + dPrepSize.ToString(), 0);
                        Reset_Counters(0);
                    }
                    else
                    {
                        // A failure sets only the failure flag; stage and source fields keep their
                        // earlier values.
                        if (bBase) item.bsDOWNLOAD_FAILED = true;
                        else item.DOWNLOAD_FAILED = true;
                    }
                }
                catch (Exception Ex)
                {
                    // Any exception in the pass, including one from the login, the FTP cleanup or
                    // path building, marks the download failed and ends the loop with no retry.
                    if (bBase) item.bsDOWNLOAD_FAILED = true;
                    else item.DOWNLOAD_FAILED = true;
                    Manager.WriteLog("Excp(Download_File_HTTP) Ex: " + Ex.Message.ToString(), 3);
                }
                finally
                {
                    // Runs on every pass, including passes left through continue.
                    Filters.DOWNLOAD_IN_PROGRESS = false;
                }
                // Reached after success, failure or an exception; only the length-mismatch retry
                // skips it.
                break;
            }
        }

        /// <summary>
        /// Single-attempt HTTP download. It builds the same paths and copies most of the same
        /// settings, deletes a leftover destination file unless item.Retry is set, and takes
        /// DownloadFileHTTP's result as final, with no length check, retry or reconnect.
        /// </summary>
        private void Download_File_HTTP_OLD(RestoreList item, bool bBase)
        {
            try
            {
                Manager.WriteLog("Calling Download_File_HTTP()");

                string sDestination = "", sRemoteDir = "", sHostFile = "", sOrigName = "";
                long catid = 0;
                double dPrepSize = 0;
                string sOrigSize = "", sPrepSize = "";
                long lngDownloadSize = 0;
                int iRetry = 0;
                string sExt = "", sVHDname = "";
                String sMessage = "(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")";
                string sShowList = "(" + item.CatID + ") => ";
                if (bBase)
                {
                    sMessage = "(" + SizeSuffix(Convert.ToInt64(item.bsOrigSize)) + ")";
                    sShowList = "(" + item.CatID + ")(B)(" + item.bsCatID + ") => ";
                }

                sOrigName = item.OrigName;
                if (bBase == false)
                {
                    catid = item.CatID;
                    sDestination = AppendBS(Preferences.TempPath) + "Cache\\" + item.StoreName + ".zqx";
                    sRemoteDir = item.SubFolder.Trim(new char[] { '/' });
                    sHostFile = item.StoreName;
                    dPrepSize = item.PrepSize;
                    sOrigSize = SizeSuffix(Convert.ToInt64(item.OrigSize));
                    sPrepSize = SizeSuffix(Convert.ToInt64(item.PrepSize));
                    lngDPrepSize = Convert.ToInt64(item.PrepSize);
                    try
                    {
                        sVHDname = Delimon.Win32.IO.Path.GetExtension(item.StoreName);
                        if (item.Plugin == "Full Image Backup" && sVHDname.Contains(".vhd"))
                        {
                            Manager.WriteLog("FIB Storename extension - " + sVHDname, 3);
                            sDestination = set_Dest_Path(item, bBase);
                        }
                    }
                    catch { }
                }
                else
                {
                    catid = item.bsCatID;
                    sDestination = AppendBS(Preferences.TempPath) + "Cache\\" + item.bsStoreName + ".zqx";
                    sRemoteDir = item.FullPFolder.Trim(new char[] { '/' });
                    sRemoteDir = item.bsSubFolder.Trim(new char[] { '/' });
                    sHostFile = item.bsStoreName;
                    dPrepSize = item.bsPrepSize;
                    sOrigSize = SizeSuffix(Convert.ToInt64(item.bsOrigSize));
                    sPrepSize = SizeSuffix(Convert.ToInt64(item.bsPrepSize));
                    lngDPrepSize = Convert.ToInt64(item.bsPrepSize);
                }

                #region REMOVE IF ANY PREVIOUS FILES EXISTS

                try
                {
                    // With item.Retry false, a file already at the destination is deleted so the
                    // transfer starts from nothing; with Retry true it stays. Errors from the
                    // check or the delete are ignored.
                    if (item.Retry == false)
                    {
                        if (Delimon.Win32.IO.File.Exists(sDestination))
                        {
                            Manager.WriteLog("=> DELE => " + sDestination, 3);
                            Delimon.Win32.IO.File.Delete(sDestination);
                        }
                    }
                }
                catch (Exception) { }

                #endregion

                show_Filename_InProgress("DWLD: " + sOrigName);
                rbhttpdownload.rbhttpdownload.RestoreLog = Manager.LogFile;
                rbhttpdownload.rbhttpdownload.VERSION = Manager.VERSION;
                rbhttpdownload.rbhttpdownload.LOG_SIZE = RKey.LOG_SIZE;
                rbhttpdownload.rbhttpdownload.LogLevel = Manager.LogLevel;
                rbhttpdownload.rbhttpdownload.DLog = Manager.DLog;
                rbhttpdownload.rbhttpdownload.HttpTimeOut = Manager.HttpTimeOut;
                rbhttpdownload.rbhttpdownload.HttpRetryCount = Manager.HttpRetryCount;
                rbhttpdownload.rbhttpdownload.HTTPURL = Manager.HTTPURL;
                rbhttpdownload.rbhttpdownload.HTTPDownloadStatus = "";

                bool bDownloadStatus = rbhttpdownload.rbhttpdownload.DownloadFileHTTP(sDestination, sHostFile, sRemoteDir, dPrepSize, sOrigName);
                rbhttpdownload.rbhttpdownload.HTTPDownloadStatus = "";
                // Marks the item the same way as Download_File_HTTP: bs fields for a base file,
                // otherwise image-backup or normal staging.
                if (bDownloadStatus)
                {
                    if (bBase)
                    {
                        item.bsDOWNLOAD_FAILED = false;
                        item.bsDCRP_SOURCE = sDestination;
                        item.bsStage = 2;
                    }
                    else
                    {
                        item.DOWNLOAD_FAILED = false;
                        item.DCRP_SOURCE = sDestination;
                        try
                        {
                            if ((item.Plugin == "Full Image Backup" && sVHDname.Contains(".vhd")))
                            {
                                item.DCMP_STATUS = 2;
                                item.DCMP_DEST = sDestination;
                                item.Stage = 6;
                            }
                            else
                            { 
                                item.Stage = 2; 
                                if (item.Patch < 2 && !item.HasDependentFile) item.bsStage = 6; 
                            }
                        }
                        catch 
                        { 
                            item.Stage = 2; 
                            if (item.Patch < 2 && !item.HasDependentFile) item.bsStage = 6; 
                            
                        }
                    }
                    Manager.WriteLog("(HTTP)DOWNLOADED   : " + sOrigName + ", CompSize: " + dPrepSize.ToString() + ", Length: " + dPrepSize.ToString(), 0);
                    Reset_Counters(0);
                }
                else
                {
                    if (bBase) item.bsDOWNLOAD_FAILED = true;
                    else item.DOWNLOAD_FAILED = true;
                }
            }
            catch (Exception Ex)
            {
                // Any exception marks the file failed; the finally still clears
                // DOWNLOAD_IN_PROGRESS.
                if (bBase) item.bsDOWNLOAD_FAILED = true;
                else item.DOWNLOAD_FAILED = true;
                Manager.WriteLog("Excp(Download_File_HTTP) Ex: " + Ex.Message.ToString(), 3);
            }
            finally
            {
                Filters.DOWNLOAD_IN_PROGRESS = false;
            }
        }

        /// <summary>
        /// FTP download through the shared ftpClient. The outer loop connects, attaches event
        /// handlers, builds paths and runs the inner transfer loop; setting bRestart there sends
        /// control round the outer loop to connect again and repeat the transfer. item.Retry is
        /// cleared first, so the first pass deletes any leftover file and the first transfer error
        /// gets one restart.
        /// </summary>
        private void DownloadFile_OLD_FTP(RestoreList item, bool bBase)
        {
            item.Retry = false;
            #region FTP DOWNLOAD

            // Declared outside both loops, so the limit of 3 size retries is shared by every size
            // check below and carries across restarts.
            int iRetryCount = 0;
            string str = "DFOF-";
            
            while (true)
            {
                // Counts connection errors for this outer pass only; it starts from 0 again after
                // each restart.
                int iConnection = 0;
                while (true)
                {
                    try
                    {
                        Manager.WriteLog(str + "1 => DownloadFile_OLD_FTP()");
                        // DoLogin is called when there is no client yet; the Connected check below
                        // then reads ftpClient, and a client that is not connected gets another
                        // login.
                        if (ftpClient == null) bLoginStatus = DoLogin(true);

                        if (ftpClient.Connected == false)
                        {
                            if (bLoadCustom) AddStatus(getcultureText(langfile, "GarleVik", "statusMSG7", "Connecting to server") + "...");
                            else AddStatus("Connecting to server...");
                            this.Refresh();
                            Manager.WriteLog("FTP => Connect Server - Start",3);
                            // One login is tried per pass while pumping messages. A failed
                            // login fails the transfer steps below, which mark the item.
                            Application.DoEvents();
                            bLogin = DoLogin(true);
                            Manager.WriteLog("FTP => Connect Server - End", 3);
                        }
                    }
                    catch (Exception Ex)
                    {
                        // Errors whose message contains the index-and-length text are ignored
                        // outright. Other errors retry this connect step up to five times, 3
                        // seconds apart, then are logged and the method goes on with whatever
                        // client state it has. Example: six failures in a row give five retries
                        // and one log entry.
                        if (!Ex.Message.ToString().Contains("Index and length must refer to a location within the string"))
                        {
                            if (iConnection < 5)
                            {
                                iConnection++;
                                Do_While_Delay(3000);
                                continue;
                            }
                            Manager.WriteLog("Excp(SeverConnection) - " + Ex.Message.ToString(), 3);
                        }
                    }
                    break;
                }


                try
                {
                    // Handlers are added with += on every outer pass, restarts included. Errors
                    // while attaching, such as a null client, are ignored.
                    ftpClient.EndGet += new Dart.PowerTCP.Ftp.FileEventHandler(ftpClient_EndGet);
                    ftpClient.Progress += new Dart.PowerTCP.Ftp.FtpProgressEventHandler(ftpClient_Progress);
                    ftpClient.Trace += new Dart.PowerTCP.Ftp.SegmentEventHandler(ftpClient_Trace);
                }
                catch { }

                try
                {
                    string sDestination = "", sRemoteDir = "", sHostFile = "", sOrigName = "";
                    long catid = 0;
                    double dPrepSize = 0;
                    string sOrigSize = "", sPrepSize = "", sShowList = "";
                    long lngDownloadSize = 0, lngDownloadSize_Old = 0;
                    Dart.PowerTCP.Ftp.FtpFile downloadFile = null;
                    string sExt = "", sVHDname = "";
                    String sMessage = "(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")";
                    sShowList = "(" + item.CatID + ") => ";
                    if (bBase)
                    {
                        sMessage = "(" + SizeSuffix(Convert.ToInt64(item.bsOrigSize)) + ")";
                        sShowList = "(" + item.CatID + ")(B)(" + item.bsCatID + ") => ";
                    }
                    Manager.WriteLog(str + "2 => " + sShowList + sHostFile, 3);
                    sOrigName = item.OrigName;
                    if (bBase == false)
                    {
                        catid = item.CatID;
                        sDestination = AppendBS(Preferences.TempPath) + "Cache\\" + item.StoreName + ".zqx";
                        sRemoteDir = item.SubFolder.Trim(new char[] { '/' });
                        sHostFile = item.StoreName;
                        dPrepSize = item.PrepSize;
                        sOrigSize = SizeSuffix(Convert.ToInt64(item.OrigSize));
                        sPrepSize = SizeSuffix(Convert.ToInt64(item.PrepSize));
                        lngDPrepSize = Convert.ToInt64(item.PrepSize);
                        try
                        {
                            sVHDname = Delimon.Win32.IO.Path.GetExtension(item.StoreName);
                            if (item.Plugin == "Full Image Backup" && sVHDname.Contains(".vhd"))
                            {
                                Manager.WriteLog("FIB Storename extension - " + sVHDname, 3);
                                sDestination = set_Dest_Path(item, bBase);
                            }
                        }
                        catch { }
                    }
                    else
                    {
                        catid = item.bsCatID;
                        sDestination = AppendBS(Preferences.TempPath) + "Cache\\" + item.bsStoreName + ".zqx";
                        sRemoteDir = item.FullPFolder.Trim(new char[] { '/' });
                        sRemoteDir = item.bsSubFolder.Trim(new char[] { '/' });
                        sHostFile = item.bsStoreName;
                        dPrepSize = item.bsPrepSize;
                        sOrigSize = SizeSuffix(Convert.ToInt64(item.bsOrigSize));
                        sPrepSize = SizeSuffix(Convert.ToInt64(item.bsPrepSize));
                        lngDPrepSize = Convert.ToInt64(item.bsPrepSize);
                    }

                    #region REMOVE IF ANY PREVIOUS FILES EXISTS

                    try
                    {
                        // Because item.Retry was cleared on entry, the first pass deletes a
                        // leftover destination file. A pass started by a restart has Retry set, so
                        // the partial file stays in place.
                        if (item.Retry == false)
                        {
                            if (Delimon.Win32.IO.File.Exists(sDestination))
                            {
                                Manager.WriteLog("=> DELE => " + sDestination,3);
                                Delimon.Win32.IO.File.Delete(sDestination);
                            }
                        }
                    }
                    catch (Exception) { }

                    #endregion

                    #region DOWNLOADING

                    // Reset for each outer pass. lngDownloadSize_Old holds the length seen on the
                    // previous inner pass, which tells a stalled transfer from a growing one.
                    lngDownloadSize = 0;
                    lngDownloadSize_Old = 0;
                    downloadFile = null;
                    bool bRestart = false;

                    while (true)
                    {
                        try
                        {
                            Manager.WriteLog(str + "3 => " + sShowList + sHostFile,3);
                            // The local length read here is only logged; GetSize below replaces it
                            // before any check.
                            if (System.IO.File.Exists(sDestination))
                            {
                                System.IO.FileInfo F = new System.IO.FileInfo(sDestination);
                                lngDownloadSize = F.Length;
                                Manager.WriteLog("=> FILE EXISTS => " + lngDownloadSize, 3);
                            }
                        }
                        catch (Exception Exx)
                        {
                            item.Exception = Exx.Message.ToString();
                            if (!Exx.Message.ToString().Contains("Operation in progress")) Manager.WriteLog("Excp(DownloadFile_OLD_FTP-1) - " + Exx.Message.ToString(), 0);
                        }

                        try
                        {
                            Manager.WriteLog(str + "4.0 => " + sShowList + sHostFile, 3);
                            try
                            {
                                // Transfer settings: FileType Octet, Restart on, and
                                // MaxTransferRate of (1024 * 8) * 1024 = 8,388,608. Errors while
                                // setting them are ignored.
                                ftpClient.FileType = Dart.PowerTCP.Ftp.FileType.Octet;
                                sFtpError = "";
                                ftpClient.Restart = true;
                                ftpClient.MaxTransferRate = (1024 * 8) * 1024;

                            }
                            catch { }

                            Manager.WriteLog("sDownload - " + sDestination);
                            Manager.WriteLog("sHostFile - " + sHostFile);
                            Manager.WriteLog("sFTPDirectory - " + sFTPDirectory);
                            Manager.WriteLog("sSubFolder - " + sRemoteDir);

                            // The remote path joins sFTPDirectory and the trimmed remote folder
                            // through Manager.AppendFS, then appends the store name.
                            lngDownloadSize = ftpClient.GetSize(Manager.AppendFS(sFTPDirectory, sRemoteDir) + sHostFile);
                            Manager.WriteLog(str + "4 => " + sShowList + "(" + lngDownloadSize + ", " + Convert.ToInt64(dPrepSize) + ")", 3);
                            // A server size below the expected size is asked for once more. A
                            // second answer of 0 uses one of the shared retries; once they are
                            // used up the item fails with "Size Mismatch" and the method returns.
                            // A short answer that is not 0 goes on to the check below.
                            if (lngDownloadSize < Convert.ToInt64(dPrepSize))
                            {
                                Manager.WriteLog(sShowList + "(1)Actual File Size - " + Convert.ToInt64(dPrepSize).ToString() + "; Size in Server - " + lngDownloadSize.ToString());
                                lngDownloadSize = ftpClient.GetSize(Manager.AppendFS(sFTPDirectory, sRemoteDir) + sHostFile);
                                if (lngDownloadSize == 0)
                                {
                                    if (iRetryCount < 3)
                                    {
                                        iRetryCount++;
                                        Manager.WriteLog(str + sShowList + sHostFile + " => Retry(size): " + iRetryCount, 3);
                                        continue;
                                    }
                                    Manager.WriteLog("=> FAILED(DOWNLOAD) => " + sShowList + sDestination, 0);
                                    if (bBase)
                                    {
                                        item.Exception = "BASE file not exist.";
                                        item.bsDOWNLOAD_FAILED = true;
                                    }
                                    else item.DOWNLOAD_FAILED = true;
                                    item.Exception = "Size Mismatch";
                                    Filters.DOWNLOAD_IN_PROGRESS = false;
                                    return;
                                }
                            }
                        }
                        catch (StackOverflowException)
                        {
                            // These two exception types are only logged, and the inner pass goes
                            // on to the transfer step.
                            Manager.WriteLog("Excp(SOE)(DFFTP)");
                        }
                        catch (OutOfMemoryException)
                        {
                            Manager.WriteLog("Excp(OME)(DFFTP)");
                        }
                        catch (Exception Exx)
                        {
                            // An "Operation in progress" error is stored in item.Exception but
                            // otherwise ignored, and the transfer step still runs; any other error
                            // fails the item and returns.
                            item.Exception = Exx.Message.ToString();
                            if (!Exx.Message.ToString().Contains("Operation in progress"))
                            {
                                Manager.WriteLog("Excp(DownloadFile_OLD_FTP-2) - " + Exx.Message.ToString(), 0);
                                if (bBase) item.bsDOWNLOAD_FAILED = true;
                                else item.DOWNLOAD_FAILED = true;
                                Filters.DOWNLOAD_IN_PROGRESS = false;
                                return;
                            }
                        }

                        try
                        {
                            Manager.WriteLog(str + "5 => " + sShowList + sHostFile, 3);
                            // A server size that is not 0 but still below the expected size uses a
                            // retry. Example with expected 1000, server 600 and no earlier
                            // retries: the first three sightings retry, and the fourth fails the
                            // item with "Size Mismatch".
                            if (lngDownloadSize != 0 && lngDownloadSize < Convert.ToInt64(dPrepSize))
                            {
                                if (iRetryCount < 3)
                                {
                                    iRetryCount++;
                                    Manager.WriteLog(str + sShowList + sHostFile + " => Retry(size): " + iRetryCount, 3);
                                    lngDownloadSize_Old = lngDownloadSize;
                                    continue;
                                }
                                Manager.WriteLog(sShowList + "Actual File Size - " + Convert.ToInt64(dPrepSize).ToString() + "; Size in Server - " + lngDownloadSize.ToString(), 3);

                                Manager.WriteLog("=> FAILED(DOWNLOAD) => " + sShowList + sDestination, 0);
                                if (bBase) item.bsDOWNLOAD_FAILED = true;
                                else item.DOWNLOAD_FAILED = true;
                                item.Exception = "Size Mismatch";
                                Filters.DOWNLOAD_IN_PROGRESS = false;
                                return;
                            }
                            // All three branches fetch the same remote path into sDestination;
                            // they differ only in what they log.
                            if (sRemoteDir == "")
                            {
                                Manager.WriteLog(str + "6 => " + sShowList + sHostFile, 3);
                                downloadFile = ftpClient.Get(Manager.AppendFS(sFTPDirectory, sRemoteDir) + sHostFile, sDestination);
                            }
                            else
                            {
                                if (sHostFile.StartsWith("/"))
                                {
                                    Manager.WriteLog(str + "7 => " + sShowList + sHostFile, 3);
                                    downloadFile = ftpClient.Get(Manager.AppendFS(sFTPDirectory, sRemoteDir) + sHostFile, sDestination);
                                }
                                else
                                {
                                    Manager.WriteLog(str + "8 => " + sShowList + sHostFile, 3);
                                    String strRemoteFile = Convert.ToString(Manager.AppendFS(sFTPDirectory, sRemoteDir) + sHostFile);
                                    Manager.WriteLog("strRemoteFile - " + strRemoteFile);
                                    Manager.WriteLog("sDownload - " + sDestination);
                                    Manager.WriteLog("lngDownloadSize - " + lngDownloadSize);
                                    Manager.WriteLog("lngDownloadSize_Old - " + lngDownloadSize_Old);
                                    downloadFile = ftpClient.Get(strRemoteFile, sDestination);
                                }
                            }
                            // The total is the length of the local file after the transfer,
                            // which is then compared with the expected size.
                            lngDownloadSize = new System.IO.FileInfo(sDestination).Length;

                            Manager.WriteLog(str + "9 => " + sShowList + lngDownloadSize, 3);
                            // A short local file uses a retry only when it has not grown since the
                            // last pass. Example with expected 1000: lengths 400 and then 700 just
                            // store the length and loop without using a retry, a second 700 uses
                            // one, and with no retries left the item fails. A length of 0 never
                            // counts as a stall.
                            if (lngDownloadSize < Convert.ToInt64(dPrepSize))
                            {
                                Manager.WriteLog(str + "10 => " + sShowList + sHostFile, 3);
                                if (lngDownloadSize_Old == lngDownloadSize && lngDownloadSize != 0)
                                {
                                    if (iRetryCount < 3)
                                    {
                                        iRetryCount++;
                                        Manager.WriteLog(str + sShowList + sHostFile + " => Retry(size): " + iRetryCount, 3);
                                        lngDownloadSize_Old = lngDownloadSize;
                                        continue;
                                    }

                                    Manager.WriteLog("=> FAILED(DOWNLOAD) => " + sShowList + sDestination, 0);
                                    if (bBase) item.bsDOWNLOAD_FAILED = true;
                                    else item.DOWNLOAD_FAILED = true;
                                    item.Exception = "Size Mismatch";
                                    Filters.DOWNLOAD_IN_PROGRESS = false;
                                    return;
                                }
                                else
                                {
                                    Manager.WriteLog(str + "11 => " + sShowList + sHostFile, 3);
                                    lngDownloadSize_Old = lngDownloadSize;
                                    continue;
                                }
                            }
                            else
                            {
                                // A local length at least as large as the expected size counts as
                                // success. The item is then staged as in the HTTP path and the
                                // inner loop ends.
                                Manager.WriteLog(str + "12 => " + sShowList + sHostFile, 3);
                                if (bBase)
                                {
                                    item.bsDOWNLOAD_FAILED = false;
                                    item.bsDCRP_SOURCE = sDestination;
                                    item.bsStage = 2;
                                }
                                else
                                {
                                    item.DOWNLOAD_FAILED = false;
                                    item.DCRP_SOURCE = sDestination;
                                    try
                                    {
                                        if ((item.Plugin == "Full Image Backup" && sVHDname.Contains(".vhd")))
                                        {
                                            item.DCMP_STATUS = 2;
                                            item.DCMP_DEST = sDestination;
                                            item.Stage = 6;
                                        }
                                        else
                                        { 
                                            item.Stage = 2; 
                                            if (item.Patch < 2 && !item.HasDependentFile) item.bsStage = 6; 
                                        }
                                    }
                                    catch 
                                    { 
                                        item.Stage = 2; 
                                        if (item.Patch < 2 && !item.HasDependentFile) item.bsStage = 6; 
                                    }
                                }
                                Filters.DOWNLOAD_IN_PROGRESS = false;
                                Manager.WriteLog("DOWNLOADED   : " + sOrigName + ", CompSize: " + dPrepSize.ToString() + ", Length: " + lngDownloadSize.ToString(), 0);
                                Reset_Counters(0);
                                break;
                            }
                        }
                        catch (StackOverflowException)
                        {
                            // These two call Force_Resume and leave the inner loop without
                            // changing the item's flags.
                            Manager.WriteLog("Excp(SOE)(DFFTP)");
                            Force_Resume();
                            break;
                        }
                        catch (OutOfMemoryException)
                        {
                            Manager.WriteLog("Excp(OME)(DFFTP)");
                            Force_Resume();
                            break;
                        }
                        catch (Exception Exxx)
                        {
                            // Transfer errors: an "Operation in progress" message leaves the inner
                            // loop with the item unmarked. "An existing connection was forcibly
                            // closed" sets Retry and restarts through the outer loop every time,
                            // without using the retry count. Any other error restarts once while
                            // Retry is still false and fails the item after that.
                            Reset_Counters(0);
                            item.Exception = Exxx.Message.ToString();
                            Manager.WriteLog("Excp(DownloadFile_OLD_FTP-3.0) - " + Exxx.Message.ToString(), 0);
                            if (!Exxx.Message.ToString().Contains("Operation in progress"))
                            {
                                if (Exxx.Message.ToString().Contains("An existing connection was forcibly closed"))
                                {
                                    item.Retry = true;
                                    bRestart = true;
                                    break;
                                }
                                Manager.WriteLog("Excp(DownloadFile_OLD_FTP-3) - " + Exxx.Message.ToString(), 0);
                                if (item.Retry == false)
                                {
                                    item.Retry = true;
                                    bRestart = true;
                                    break;
                                }
                                if (bBase) item.bsDOWNLOAD_FAILED = true;
                                else item.DOWNLOAD_FAILED = true;
                                Filters.DOWNLOAD_IN_PROGRESS = false;
                                return;
                            }
                            break;
                        }
                    }

                    // This continue sits inside the try, so the finally below runs before the next
                    // outer pass.
                    if (bRestart) continue;

                    #endregion
                }
                catch (StackOverflowException)
                {
                    Manager.WriteLog("Excp(SOE)(DFFTP)");
                    Force_Resume();
                }
                catch (OutOfMemoryException)
                {
                    Manager.WriteLog("Excp(OME)(DFFTP)");
                    Force_Resume();
                }
                catch (Exception Ex)
                {
                    // Any other error marks the file failed and the break leaves the outer loop;
                    // the finally still runs.
                    Reset_Counters(0);
                    item.Exception = Ex.Message.ToString();
                    Manager.WriteLog("Excp(DownloadFile_OLD_FTP-4.0) - " + Ex.Message.ToString(), 0);
                    if (!Ex.Message.ToString().Contains("Operation in progress")) Manager.WriteLog("Excp(DownloadFile_OLD_FTP-4) - " + Ex.Message.ToString(), 0);
                    if (bBase) item.bsDOWNLOAD_FAILED = true;
                    else item.DOWNLOAD_FAILED = true;
                    Filters.DOWNLOAD_IN_PROGRESS = false;
                    break;
                }

                #endregion

                #region DOWNLOAD FINALLY (RESET DISPLAY PICTURE & STAGE)

                finally
                {
                    // Runs after every outer pass, including restarts and returns. With bBase set
                    // it checks Stage and DOWNLOAD_FAILED, otherwise bsStage and
                    // bsDOWNLOAD_FAILED. A stage of exactly 1 is put back to 0, its failure flag
                    // is cleared and a "Reset(D)" line is logged.
                    if (item != null)
                    {
                        if (bBase)
                        {
                            if (item.Stage == 1)
                            {
                                item.DOWNLOAD_FAILED = false;
                                Manager.WriteLog("Reset(D) => " + item.CatID + " => " + item.StoreName, 0);
                                item.Stage = 0;
                            }
                        }
                        else
                        {
                            if (item.bsStage == 1)
                            {
                                item.bsDOWNLOAD_FAILED = false;
                                Manager.WriteLog("Reset(D) => " + item.bsCatID + " => " + item.bsStoreName, 0);
                                item.bsStage = 0;
                            }
                        }
                    }
                }
                // Reached unless a restart sent control back round the outer loop.
                break;

                #endregion
            }
        }

        /// <summary>
        /// Opens the local file without truncating it and asks myFtp.Get for the remote file from
        /// an offset equal to the local length; a 5,000-byte partial file gives offset 5000. The
        /// FileStream is disposed when the using block ends, before the caller reads the returned
        /// stream. Any exception gives null.
        /// </summary>
        private Dart.PowerTCP.Ftp.SegmentedStream ResumeGet(Dart.PowerTCP.Ftp.Ftp myFtp, string remotePath, string localPath)
        {
            try
            {
                using (System.IO.FileStream fs = System.IO.File.OpenWrite(localPath))
                {
                    fs.Position = fs.Length;
                    return myFtp.Get(remotePath, fs.Position);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// EndGet handler. On success it takes the event's State as the local file name, opens that
        /// file for append and copies the stream into it through the shared bData buffer. On
        /// failure it logs the library's error with the name currently held in strFileDownloadName.
        /// </summary>
        private void ftpClient_EndGet(object sender, Dart.PowerTCP.Ftp.FileEventArgs e)
        {
            if (e.Exception == null)
            {
                // write file to disk

                try
                {
                    strFileDownloadName = (string)e.State;

                    if (OpenStreamExistingInputFile(ref fDownloadStream, ref strFileDownloadName))
                    {
                        // Convert.ToInt32 throws OverflowException for a stream longer than
                        // int.MaxValue bytes, and the catch below then logs it as a write error.
                        e.Stream.Read(bData, 0, Convert.ToInt32(e.Stream.Length));
                        fDownloadStream.Write(bData, 0, Convert.ToInt32(e.Stream.Length));

                        fDownloadStream.Close();
                    }
                }
                catch (Exception)
                {
                    Manager.WriteLog("=> Excp in writing to file", 0);
                }
            }
            else
            {
                Manager.WriteLog("=> Excp in downloading file, File: " + strFileDownloadName + ", Error: " + e.Exception.Message, 0);
            }
        }

        /// <summary>
        /// Opens FileName for writing with FileMode.Create, which makes a new file or truncates an
        /// existing one. The stream comes back through CurrentFile; the result is true, or false
        /// after the error is logged.
        /// </summary>
        private bool OpenStreamInputFile(ref System.IO.FileStream CurrentFile, ref string FileName)
        {
            bool bReturnValue = false;

            try
            {
                CurrentFile = new System.IO.FileStream(FileName, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                bReturnValue = true;
            }
            catch (Exception ex)
            {
                Manager.WriteLog("=> Excp in creating local file, File: " + FileName + ", Error: " + ex.Message, 0);
                bReturnValue = false;
            }

            return bReturnValue;
        }

        /// <summary>
        /// Works like OpenStreamInputFile but uses FileMode.Append, which creates the file when it
        /// is missing and otherwise writes after its existing content. Append is allowed only with
        /// write access, which is what is requested here.
        /// </summary>
        private bool OpenStreamExistingInputFile(ref System.IO.FileStream CurrentFile, ref string FileName)
        {
            bool bReturnValue = false;

            try
            {
                CurrentFile = new System.IO.FileStream(FileName, System.IO.FileMode.Append, System.IO.FileAccess.Write);
                bReturnValue = true;
            }
            catch (Exception ex)
            {
                Manager.WriteLog("=> Excp in opening local file, File: " + FileName + ", Error: " + ex.Message, 0);
                bReturnValue = false;
            }

            return bReturnValue;
        }
    }
}
