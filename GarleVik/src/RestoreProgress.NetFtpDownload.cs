/*
 * Downloads one restore item's prepared file from the FTP server into a local file, in three
 * variants that share the same core steps. Each makes sure ftpClientNet has a session, builds the
 * local and server paths from either the item's own fields or its base (bs) fields, compares any
 * existing local file with the expected prepared size, fetches the file and then checks its
 * length. DownloadFile_NET_FTP and BALA_DownloadFile_NET_FTP also check the size on the server
 * first and retry inside a loop bounded by Manager.NetFtpDownloadRetryCount, while
 * DownloadFile_NET_FTP_OLD makes a single attempt and drops the session after many successful
 * downloads. On success the item records the file path and its stage fields move on; on failure
 * the matching DOWNLOAD_FAILED flag is set. The methods share the form fields ftpClientNet,
 * lngDPrepSize, bLogin and FtpReconnectCount, and clear Filters.DOWNLOAD_IN_PROGRESS as they
 * finish.
 */
using System;
using System.Net;
using System.Windows.Forms;
namespace GarleVik
{
    public partial class RestoreProgress
        : System.Windows.Forms.Form
    {
        /// <summary>
        /// Downloads the item's file, where bBase true selects the bs* base-file fields, inside a
        /// retry loop in which each connection, server-size, transfer or length failure calls
        /// Disconnect_NET_FTP, increments retry_nos and starts a new pass from the login checks.
        /// retry_nos starts at 0 and a failure gives up only once it exceeds
        /// Manager.NetFtpDownloadRetryCount. With a count of 3, the passes with retry_nos 0 to 3
        /// retry and the fifth pass gives up, so there are five passes in all.
        /// </summary>
        private void DownloadFile_NET_FTP(RestoreList item, bool bBase)
        {
            // One budget shared by every failure point in the method, so a login failure and a
            // later transfer failure count against the same limit.
            int retry_nos = 0;

            // A pass ends with continue (retry), with the break at the bottom, or early with the
            // break in a size-mismatch branch.
            while (true)
            {
                try
                {
                    try
                    {
                        try
                        {
                            // Sets the process-wide ServicePointManager protocol to TLS 1.2 alone
                            // on every pass, replacing rather than adding to the enabled
                            // protocols. An exception from the assignment is ignored so the
                            // download still goes ahead.
                            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        }
                        catch (Exception)
                        {
                        }

                        // With no client yet, a login is made at once. The check below then reads
                        // ftpClientNet.FtpConnected, so it depends on DoLogin leaving ftpClientNet
                        // set; if it is still null, that read throws into the catch below and
                        // costs a retry.
                        if (ftpClientNet == null)
                        {
                            // bLoadCustom picks the statusMSG7 text from langfile through
                            // getcultureText, with the English text as fallback; otherwise the
                            // fixed English text is used. The same text goes to
                            // Manager.NetFtpConnectionStatus and to the form's status list.
                            if (this.bLoadCustom)
                            {
                                Manager.NetFtpConnectionStatus = getcultureText(this.langfile, "GarleVik", "statusMSG7", "Connecting to server") + "...";
                                this.AddStatus(getcultureText(this.langfile, "GarleVik", "statusMSG7", "Connecting to server") + "...");
                            }
                            else
                            {
                                Manager.NetFtpConnectionStatus = "Connecting to server...";
                                this.AddStatus("Connecting to server...");
                            }

                            // Called before each login for its own effect; an exception from it
                            // lands in the retry catch below.
                            CheckInternetConnection();

                            // The returned bool is not read; success is judged afterwards from
                            // ftpClientNet.FtpConnected.
                            bool connect = DoLogin(true);
                        }

                        // Also reached right after the login above, so when the client was null
                        // and the first login did not connect, a second login is tried in the same
                        // pass.
                        if (!ftpClientNet.FtpConnected)
                        {
                            if (this.bLoadCustom)
                            {
                                Manager.NetFtpConnectionStatus = getcultureText(this.langfile, "GarleVik", "statusMSG7", "Connecting to server") + "...";
                                this.AddStatus(getcultureText(this.langfile, "GarleVik", "statusMSG7", "Connecting to server") + "...");
                            }
                            else
                            {
                                Manager.NetFtpConnectionStatus = "Connecting to server...";
                                this.AddStatus("Connecting to server...");
                            }

                            CheckInternetConnection();
                            // Repaints the form so the status text is visible before the login
                            // call runs.
                            this.Refresh();

                            // One login is tried per pass. A failed login is counted as a retry
                            // by the connection check below.
                            bLogin = DoLogin(true);
                        }
                    }
                    catch (Exception exFTP99)
                    {
                        // When the budget is spent, the error is only logged and control falls
                        // through to the connection check below, which decides the outcome. If
                        // ftpClientNet is null there, that check throws into the outer catch,
                        // which marks the item failed.
                        if (retry_nos > Manager.NetFtpDownloadRetryCount)
                        {
                            Manager.WriteLog("Excp(DownloadFile_NET_FTP(0)) Ex: " + exFTP99.Message.ToString(), 0);
                        }
                        else
                        {
                            // Disconnect_NET_FTP is called before every retry in this method, and
                            // the next pass goes back through the login checks above.
                            Disconnect_NET_FTP();
                            retry_nos += 1;
                            continue;
                        }
                    }

                    // Only a live session goes on to the download; the else branch counts a
                    // still-disconnected client as one more failed pass.
                    if (ftpClientNet.FtpConnected)
                    {
                        // Clears the connecting message once the session is live.
                        Manager.NetFtpConnectionStatus = "";

                        try
                        {
                            string completeFilename = "";
                            string subfolderFilename = "";
                            string serverFilename = "";
                            string fileName = "";
                            long cID = 0;
                            double preSize = 0;
                            string oSize = "";
                            string pSize = "";
                            // Readable sizes and the catalog id are worked out up front. The sizes
                            // pass through Convert.ToInt64, so a value that does not convert
                            // throws into the catch below and costs a retry.
                            string ffired_INFO = "(" + SizeSuffix(System.Convert.ToInt64(item.OrigSize)) + ")";
                            string filetype = "";
                            // Log tag for this item, with (B) and the base catalog id added for a
                            // base file: CatID 12 and bsCatID 7 give (12)(B)(7) => .
                            string curr_file_info = "(" + item.CatID + ") => ";
                            if (bBase == true)
                            {
                                ffired_INFO = "(" + SizeSuffix(System.Convert.ToInt64(item.bsOrigSize)) + ")";
                                curr_file_info = "(" + item.CatID + ")(B)(" + item.bsCatID + ") => ";
                            }
                            // The display and log name is always OrigName, even for a base file;
                            // only the paths and sizes come from the chosen field set.
                            fileName = item.OrigName;
                            if (bBase == false)
                            {
                                cID = item.CatID;
                                // Local target is the store name with .zqx added, under Cache in
                                // the temp folder. The server folder has slashes trimmed from both
                                // ends, so /data/set/ becomes data/set, later joined as
                                // /data/set/StoreName.
                                completeFilename = AppendBS(Preferences.TempPath) + @"Cache\" + item.StoreName + ".zqx";
                                subfolderFilename = item.SubFolder.Trim(new[] { '/' });
                                serverFilename = item.StoreName;
                                preSize = item.PrepSize;
                                oSize = SizeSuffix(System.Convert.ToInt64(item.OrigSize));
                                pSize = SizeSuffix(System.Convert.ToInt64(item.PrepSize));

                                // lngDPrepSize is a form field, not a local, and is overwritten on
                                // each call; every later size check in this method compares
                                // against it.
                                lngDPrepSize = System.Convert.ToInt64(item.PrepSize);
                                try
                                {
                                    // Full Image Backup items whose store-name extension contains
                                    // .vhd (which also matches .vhdx) are written straight to the
                                    // path from set_Dest_Path instead of the cache. filetype is
                                    // read again at the end to pick the stage, and an exception
                                    // here keeps the cache path.
                                    filetype = Delimon.Win32.IO.Path.GetExtension(item.StoreName);
                                    if (item.Plugin == "Full Image Backup" && filetype.Contains(".vhd"))
                                    {
                                        Manager.WriteLog("FIB Storename extension - " + filetype, 3);
                                        completeFilename = set_Dest_Path(item, bBase);
                                    }
                                }
                                catch
                                {
                                }
                            }
                            else
                            {
                                cID = item.bsCatID;
                                // Base-file branch builds the same layout from the bs* fields; the
                                // Full Image Backup redirect does not apply to it.
                                completeFilename = AppendBS(Preferences.TempPath) + @"Cache\" + item.bsStoreName + ".zqx";
                                subfolderFilename = item.FullPFolder.Trim(new[] { '/' });
                                subfolderFilename = item.bsSubFolder.Trim(new[] { '/' });
                                serverFilename = item.bsStoreName;
                                preSize = item.bsPrepSize;
                                oSize = SizeSuffix(System.Convert.ToInt64(item.bsOrigSize));
                                pSize = SizeSuffix(System.Convert.ToInt64(item.bsPrepSize));

                                lngDPrepSize = System.Convert.ToInt64(item.bsPrepSize);
                            }

                            // Decides whether to fetch, and with what local length, from the
                            // existing file against lngDPrepSize. With an expected 1000: a
                            // 1200-byte file is deleted and fetched from 0; a 400-byte file is
                            // kept and 400 is passed to GetFTPFile; a 1000-byte file is not
                            // fetched. An empty file, a non-positive expected size or any
                            // exception means a full fetch with length 0.
                            bool needdownload = true;
                            long fileSize = 0;
                            try
                            {
                                if (System.IO.File.Exists(completeFilename))
                                {
                                    System.IO.FileInfo delfile = new System.IO.FileInfo(completeFilename);
                                    fileSize = delfile.Length;
                                    if (fileSize > 0 && lngDPrepSize > 0)
                                    {
                                        if (fileSize > lngDPrepSize)
                                        {
                                            needdownload = true;
                                            fileSize = 0;
                                            // A failed delete is ignored; fileSize is already 0,
                                            // so the fetch goes on as if no file were there.
                                            try { delfile.Delete(); }
                                            catch (Exception) { }
                                        }
                                        else if (fileSize < lngDPrepSize)
                                        {
                                            needdownload = true;
                                        }
                                        else if (fileSize == lngDPrepSize)
                                        {
                                            needdownload = false;
                                        }
                                    }
                                    else { needdownload = true; fileSize = 0; }
                                }
                                else { needdownload = true; fileSize = 0; }
                            }
                            catch (Exception) { needdownload = true; fileSize = 0; }

                            bool hasdownload = false;

                            // Skipped when the local file already has the expected length.
                            // hasdownload is only set by the length check further down, so a
                            // skipped fetch is still confirmed there.
                            if (needdownload)
                            {
                                // Shows the file name with a DWLD: prefix and clears the client's
                                // download status text before the transfer.
                                show_Filename_InProgress(@"DWLD: " + fileName);

                                this.ftpClientNet.FtpDownloadStatus = "";

                                long ServerFileSize = 0;
                                try
                                {
                                    // Asks the server for the size before fetching. An exception
                                    // whose message contains Could not open file counts as size 0.
                                    // Any other exception costs a retry, or, once the budget is
                                    // spent, is logged and the pass goes on with size 0.
                                    ServerFileSize = this.ftpClientNet.GetFTPFileSize(@"/" + subfolderFilename + @"/" + serverFilename);
                                }
                                catch (Exception exServer)
                                {
                                    if (exServer.Message.Contains("Could not open file"))
                                    {
                                        ServerFileSize = 0;
                                    }
                                    else
                                    {
                                        if (retry_nos > Manager.NetFtpDownloadRetryCount)
                                        {
                                            Manager.WriteLog("Excp(GetFTPFileSize() DownloadFile_NET_FTP()) Ex: " + exServer.Message.ToString(), 0);
                                        }
                                        else
                                        {
                                            Disconnect_NET_FTP();
                                            retry_nos += 1;
                                            continue;
                                        }
                                    }
                                }

                                // Server size 0 against a positive expected size means the file is
                                // taken as missing. The item is marked failed,
                                // Reset_Marked_Files_New gets the item's CatID, and break leaves
                                // the retry loop with no further attempt; the finally block still
                                // runs.
                                if (ServerFileSize < lngDPrepSize)
                                {
                                    if (ServerFileSize == 0)
                                    {
                                        Manager.WriteLog("Actual File Size(1) - " + Convert.ToInt64(lngDPrepSize) + "; Size in Server(1) - " + ServerFileSize.ToString(), 0);
                                        Manager.WriteLog("=> FAILED(DOWNLOAD) => " + curr_file_info + fileName, 0);

                                        Reset_Marked_Files_New(item.CatID, false);
                                        if (bBase)
                                            item.bsDOWNLOAD_FAILED = true;
                                        else
                                            item.DOWNLOAD_FAILED = true;

                                        Filters.DOWNLOAD_IN_PROGRESS = false;
                                        break;
                                    }
                                }

                                // Any other nonzero size that differs from lngDPrepSize, larger or
                                // smaller, fails the same way without a retry, for example 998 on
                                // the server against 1000 expected. A server size of 0 with an
                                // expected size of 0 passes both checks and is fetched.
                                if (ServerFileSize != 0)
                                {
                                    if (lngDPrepSize != ServerFileSize)
                                    {
                                        Manager.WriteLog("Actual File Size - " + Convert.ToInt64(lngDPrepSize) + "; Size in Server - " + ServerFileSize.ToString(), 0);
                                        Manager.WriteLog("=> FAILED(DOWNLOAD) => " + curr_file_info + fileName, 0);

                                        Reset_Marked_Files_New(item.CatID, false);
                                        if (bBase)
                                            item.bsDOWNLOAD_FAILED = true;
                                        else
                                            item.DOWNLOAD_FAILED = true;

                                        Filters.DOWNLOAD_IN_PROGRESS = false;
                                        break;
                                    }
                                }

                                try
                                {
                                    // Passes the server path, the local target, the local length
                                    // found above and the expected size. An exception costs a
                                    // retry, or once the budget is spent is logged, and the pass
                                    // goes on to the length check.
                                    this.ftpClientNet.GetFTPFile(@"/" + subfolderFilename + @"/" + serverFilename, completeFilename, fileSize, lngDPrepSize, fileName);
                                }
                                catch (Exception exx)
                                {
                                    if (retry_nos > Manager.NetFtpDownloadRetryCount)
                                    {
                                        Manager.WriteLog("Excp(DownloadFile_NET_FTP(2)) Ex: " + exx.Message.ToString(), 0);
                                    }
                                    else
                                    {
                                        Disconnect_NET_FTP();
                                        retry_nos += 1;
                                        continue;
                                    }

                                }

                                // Reached when GetFTPFile returned, or when its exception was
                                // logged without a retry.
                                this.ftpClientNet.FtpDownloadStatus = "";
                            }

                            try
                            {
                                // Only a file whose length equals lngDPrepSize counts as
                                // downloaded. A wrong length costs a retry while budget is left. A
                                // missing file, or an exception while reading it, leaves
                                // hasdownload false and goes to the failed branch with no retry.
                                if (Delimon.Win32.IO.File.Exists(completeFilename))
                                {
                                    System.IO.FileInfo chkfile = new System.IO.FileInfo(completeFilename);
                                    fileSize = chkfile.Length;
                                    if (fileSize == lngDPrepSize)
                                        hasdownload = true;
                                    else
                                    {
                                        if (retry_nos > Manager.NetFtpDownloadRetryCount)
                                        {
                                            Manager.WriteLog("Excp(file not download in full size) Filename: " + fileName, 0);
                                        }
                                        else
                                        {
                                            Disconnect_NET_FTP();
                                            retry_nos += 1;
                                            continue;
                                        }
                                    }

                                }
                            }
                            catch (Exception)
                            {
                                fileSize = 0;
                            }


                            // On success the item records the file path as its source and its
                            // stage fields move on; which fields change depends on bBase and on
                            // the file kind.
                            if (hasdownload)
                            {
                                // Base file: bsDCRP_SOURCE gets the path and bsStage becomes 2.
                                if (bBase)
                                {
                                    item.bsDOWNLOAD_FAILED = false;
                                    item.bsDCRP_SOURCE = completeFilename;
                                    item.bsStage = 2;
                                }
                                else
                                {
                                    item.DOWNLOAD_FAILED = false;
                                    item.DCRP_SOURCE = completeFilename;
                                    try
                                    {
                                        // A Full Image Backup .vhd file was written to its
                                        // destination, so DCMP_DEST and DCMP_STATUS 2 are set as
                                        // well and Stage becomes 6. Other files get Stage 2, and
                                        // bsStage becomes 6 when Patch is below 2 and the item has
                                        // no dependent file. The catch takes that ordinary path if
                                        // the check throws.
                                        if (item.Plugin == "Full Image Backup" && filetype.Contains(".vhd"))
                                        {
                                            item.DCMP_STATUS = 2;
                                            item.DCMP_DEST = completeFilename;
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

                                // Logs the download with the prepared size, then calls
                                // Reset_Counters(0).
                                Manager.WriteLog("(NETFTP)DOWNLOADED   : " + fileName + ", CompSize: " + preSize + ", Length: " + preSize, 0);
                                Reset_Counters(0);
                            }
                            else
                            {
                                // Reached when the length check did not succeed and no retry was
                                // taken.
                                if (bBase)
                                    item.bsDOWNLOAD_FAILED = true;
                                else
                                    item.DOWNLOAD_FAILED = true;
                            }
                        }
                        catch (Exception exFTP)
                        {
                            // An exception anywhere while handling the item costs a retry, or,
                            // once the budget is spent, marks the item failed and logs the
                            // message.
                            if (retry_nos > Manager.NetFtpDownloadRetryCount)
                            {

                                if (bBase)
                                    item.bsDOWNLOAD_FAILED = true;
                                else
                                    item.DOWNLOAD_FAILED = true;

                                Manager.WriteLog("Excp(DownloadFile_NET_FTP(3)) Ex: " + exFTP.Message.ToString(), 0);
                            }
                            else
                            {
                                Disconnect_NET_FTP();
                                retry_nos += 1;
                                continue;
                            }
                        }
                    }
                    else
                    {
                        // Not connected even after the login attempt. This counts as a retry, and the
                        // item is only marked failed once the limit is passed.
                        if (retry_nos > Manager.NetFtpDownloadRetryCount)
                        {
                            if (bBase)
                                item.bsDOWNLOAD_FAILED = true;
                            else
                                item.DOWNLOAD_FAILED = true;
                        }
                        else
                        {
                            Disconnect_NET_FTP();
                            retry_nos += 1;
                            continue;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Outer catch for exceptions outside the inner blocks, such as reading
                    // FtpConnected on a null client; it uses the same retry-or-fail rule.
                    if (retry_nos > Manager.NetFtpDownloadRetryCount)
                    {
                        if (bBase)
                            item.bsDOWNLOAD_FAILED = true;
                        else
                            item.DOWNLOAD_FAILED = true;

                        Manager.WriteLog("Excp(DownloadFile_NET_FTP(4)) Ex: " + ex.Message.ToString(), 0);
                    }
                    else
                    {
                        Disconnect_NET_FTP();
                        retry_nos += 1;
                        continue;
                    }
                }
                finally
                {
                    // Runs on every pass, including passes that continue, so
                    // Filters.DOWNLOAD_IN_PROGRESS is false between retries and whenever the
                    // method returns.
                    Filters.DOWNLOAD_IN_PROGRESS = false;
                }
                // Reached when a pass ends without continue: after a success, after a marked
                // failure, or once the budget is spent.
                break;
            }
        }
        /// <summary>
        /// Same steps as DownloadFile_NET_FTP, with no TLS setting and a different retry scheme.
        /// Only a login failure calls Disconnect_NET_FTP before retrying. Server-size errors are
        /// first retried in place inside an inner loop, and a size mismatch gets one delayed second
        /// look, tracked on the item, before failing with item.Exception set to Size Mismatch.
        /// retry_nos follows the same rule, giving up once it exceeds
        /// Manager.NetFtpDownloadRetryCount.
        /// </summary>
        private void BALA_DownloadFile_NET_FTP(RestoreList item, bool bBase)
        {
            int retry_nos = 0;
            Manager.WriteLog("Calling DownloadFile_NET_FTP() OrigName: " + item.OrigName);

            while (true)
            {
                try
                {
                    try
                    {
                        // Same login steps as DownloadFile_NET_FTP. Apart from the login-failure
                        // catch, the client is kept across retries.
                        if (ftpClientNet == null)
                        {
                            if (this.bLoadCustom)
                            {
                                Manager.NetFtpConnectionStatus = getcultureText(this.langfile, "GarleVik", "statusMSG7", "Connecting to server") + "...";
                                this.AddStatus(getcultureText(this.langfile, "GarleVik", "statusMSG7", "Connecting to server") + "...");
                            }
                            else
                            {
                                Manager.NetFtpConnectionStatus = "Connecting to server...";
                                this.AddStatus("Connecting to server...");
                            }

                            CheckInternetConnection();

                            bool connect = DoLogin(true);
                        }

                        if (!ftpClientNet.FtpConnected)
                        {
                            if (this.bLoadCustom)
                            {
                                Manager.NetFtpConnectionStatus = getcultureText(this.langfile, "GarleVik", "statusMSG7", "Connecting to server") + "...";
                                this.AddStatus(getcultureText(this.langfile, "GarleVik", "statusMSG7", "Connecting to server") + "...");
                            }
                            else
                            {
                                Manager.NetFtpConnectionStatus = "Connecting to server...";
                                this.AddStatus("Connecting to server...");
                            }

                            CheckInternetConnection();
                            this.Refresh();

                            // DoEvents pumps UI messages before the login attempt, so the form
                            // stays responsive. A failed login is counted as a retry below.
                            Application.DoEvents();
                            bLogin = DoLogin(true);
                        }
                    }
                    catch (Exception exFTP99)
                    {
                        // When the budget is spent, the error is only logged and control falls
                        // through to the connection check, as in DownloadFile_NET_FTP.
                        if (retry_nos > Manager.NetFtpDownloadRetryCount)
                        {
                            Manager.WriteLog("Excp(DownloadFile_NET_FTP(0)) Ex: " + exFTP99.Message.ToString(), 0);
                        }
                        else
                        {
                            // The only retry path in this method that drops the connection first.
                            Disconnect_NET_FTP();
                            retry_nos += 1;
                            continue;
                        }
                    }

                    // A session that is still down goes to the else branch, which retries without
                    // disconnecting.
                    if (ftpClientNet.FtpConnected)
                    {
                        Manager.NetFtpConnectionStatus = "";

                        try
                        {
                            string completeFilename = "";
                            string subfolderFilename = "";
                            string serverFilename = "";
                            string fileName = "";
                            long cID = 0;
                            double preSize = 0;
                            string oSize = "";
                            string pSize = "";
                            string ffired_INFO = "(" + SizeSuffix(System.Convert.ToInt64(item.OrigSize)) + ")";
                            string filetype = "";
                            string curr_file_info = "(" + item.CatID + ") => ";
                            if (bBase == true)
                            {
                                ffired_INFO = "(" + SizeSuffix(System.Convert.ToInt64(item.bsOrigSize)) + ")";
                                curr_file_info = "(" + item.CatID + ")(B)(" + item.bsCatID + ") => ";
                            }
                            fileName = item.OrigName;
                            // Path and size setup matches DownloadFile_NET_FTP: the item's own
                            // fields or the bs* fields, a .zqx cache file, and the Full Image
                            // Backup .vhd redirect to set_Dest_Path.
                            if (bBase == false)
                            {
                                cID = item.CatID;
                                completeFilename = AppendBS(Preferences.TempPath) + @"Cache\" + item.StoreName + ".zqx";
                                subfolderFilename = item.SubFolder.Trim(new[] { '/' });
                                serverFilename = item.StoreName;
                                preSize = item.PrepSize;
                                oSize = SizeSuffix(System.Convert.ToInt64(item.OrigSize));
                                pSize = SizeSuffix(System.Convert.ToInt64(item.PrepSize));

                                lngDPrepSize = System.Convert.ToInt64(item.PrepSize);
                                try
                                {
                                    filetype = Delimon.Win32.IO.Path.GetExtension(item.StoreName);
                                    if (item.Plugin == "Full Image Backup" && filetype.Contains(".vhd"))
                                    {
                                        Manager.WriteLog("FIB Storename extension - " + filetype, 3);
                                        completeFilename = set_Dest_Path(item, bBase);
                                    }
                                }
                                catch
                                {
                                }
                            }
                            else
                            {
                                cID = item.bsCatID;
                                completeFilename = AppendBS(Preferences.TempPath) + @"Cache\" + item.bsStoreName + ".zqx";
                                subfolderFilename = item.FullPFolder.Trim(new[] { '/' });
                                subfolderFilename = item.bsSubFolder.Trim(new[] { '/' });
                                serverFilename = item.bsStoreName;
                                preSize = item.bsPrepSize;
                                oSize = SizeSuffix(System.Convert.ToInt64(item.bsOrigSize));
                                pSize = SizeSuffix(System.Convert.ToInt64(item.bsPrepSize));

                                lngDPrepSize = System.Convert.ToInt64(item.bsPrepSize);
                            }

                            // Same local-file test, except that the full path of an oversize file
                            // is logged before it is deleted. Shorter files keep their length for
                            // GetFTPFile, and exact ones skip the fetch.
                            bool needdownload = true;
                            long fileSize = 0;
                            try
                            {
                                if (System.IO.File.Exists(completeFilename))
                                {
                                    System.IO.FileInfo delfile = new System.IO.FileInfo(completeFilename);
                                    fileSize = delfile.Length;
                                    if (fileSize > 0 && lngDPrepSize > 0)
                                    {
                                        if (fileSize > lngDPrepSize)
                                        {
                                            needdownload = true;
                                            fileSize = 0;
                                            try
                                            {
                                                Manager.WriteLog("DELE(DFNF) -  " + delfile.FullName);
                                                delfile.Delete();
                                            }
                                            catch (Exception) { }
                                        }
                                        else if (fileSize < lngDPrepSize)
                                        {
                                            needdownload = true;
                                        }
                                        else if (fileSize == lngDPrepSize)
                                        {
                                            needdownload = false;
                                        }
                                    }
                                    else { needdownload = true; fileSize = 0; }
                                }
                                else { needdownload = true; fileSize = 0; }
                            }
                            catch (Exception) { needdownload = true; fileSize = 0; }

                            bool hasdownload = false;
                            // retry counts in-place server-size retries and starts at 0 on each
                            // outer pass. restart tells the outer loop to begin a new pass,
                            // because a break here only leaves the inner loop.
                            int retry = 0;
                            bool restart = false;
                            // Runs once per fetch. continue queries the server size again after a
                            // delay. break either ends after the transfer or, with restart set,
                            // hands control back to the outer loop.
                            while (needdownload)
                            {
                                show_Filename_InProgress(@"DWLD: " + fileName);

                                this.ftpClientNet.FtpDownloadStatus = "";

                                long ServerFileSize = 0;
                                try
                                {
                                    ServerFileSize = this.ftpClientNet.GetFTPFileSize(@"/" + subfolderFilename + @"/" + serverFilename);
                                }
                                catch (Exception exServer)
                                {
                                    // Could not open file means size 0, as in
                                    // DownloadFile_NET_FTP.
                                    if (exServer.Message.Contains("Could not open file"))
                                    {
                                        ServerFileSize = 0;
                                    }
                                    else
                                    {
                                        // Once retry_nos exceeds the budget, the error is logged
                                        // and the pass goes on with size 0, which the checks below
                                        // treat as a missing file.
                                        if (retry_nos > Manager.NetFtpDownloadRetryCount)
                                        {
                                            Manager.WriteLog("Excp(GetFTPFileSize() DownloadFile_NET_FTP()) Ex: " + exServer.Message.ToString(), 0);
                                        }
                                        else
                                        {
                                            try
                                            {
                                                // A different server-size error is first retried in
                                                // place up to twice, calling Do_While_Delay(2000)
                                                // each time, without touching retry_nos. The third
                                                // such error in the same outer pass costs one
                                                // retry_nos and restarts the outer pass.
                                                if (retry < 2)
                                                {
                                                    Do_While_Delay(2000);
                                                    retry += 1;
                                                    continue;
                                                }
                                            }
                                            catch
                                            {
                                            }

                                            retry_nos += 1;
                                            restart = true;
                                            break;
                                        }
                                    }
                                }
                                // Reads the expected size from the item again on each inner pass;
                                // a conversion error keeps the previous value of lngDPrepSize.
                                try { if (!bBase) lngDPrepSize = System.Convert.ToInt64(item.PrepSize); else lngDPrepSize = System.Convert.ToInt64(item.bsPrepSize); } catch { }
                                if (ServerFileSize < lngDPrepSize)
                                {
                                    if (ServerFileSize == 0)
                                    {
                                        // Retry_Download is stored on the item and nothing in this
                                        // file resets it, so each item gets one delayed second
                                        // look across all calls: the first mismatch waits and
                                        // queries again, and the next one fails. A server that
                                        // reports 0 and then 1000 against an expected 1000 passes
                                        // on the second query.
                                        if (item.Retry_Download == false)
                                        {
                                            Manager.WriteLog("=> RETRY(DOWNLOAD) => " + curr_file_info + fileName, 0);
                                            item.Retry_Download = true;
                                            Do_While_Delay(2000);
                                            continue;
                                        }

                                        Manager.WriteLog("Actual File Size(1) - " + Convert.ToInt64(lngDPrepSize) + "; Size in Server(1) - " + ServerFileSize.ToString(), 0);
                                        Manager.WriteLog("=> FAILED(DOWNLOAD) => " + curr_file_info + fileName, 0);

                                        if (bBase)
                                            item.bsDOWNLOAD_FAILED = true;
                                        else
                                            item.DOWNLOAD_FAILED = true;

                                        // The item keeps Size Mismatch in Exception, and return
                                        // leaves the method at once; the finally block still
                                        // clears DOWNLOAD_IN_PROGRESS. Reset_Marked_Files_New is
                                        // not called on this path.
                                        item.Exception = "Size Mismatch";

                                        Filters.DOWNLOAD_IN_PROGRESS = false;
                                        return;
                                    }
                                }

                                // A nonzero size that differs from the expected size gets the same
                                // single second look, using the same Retry_Download flag as the
                                // zero-size case.
                                if (ServerFileSize != 0 && !(lngDPrepSize == ServerFileSize))
                                {
                                    if (item.Retry_Download == false)
                                    {
                                        Manager.WriteLog("=> RETRY(DOWNLOAD) => " + curr_file_info + fileName, 0);
                                        item.Retry_Download = true;
                                        Do_While_Delay(2000);
                                        continue;
                                    }

                                    Manager.WriteLog("Actual File Size - " + Convert.ToInt64(lngDPrepSize) + "; Size in Server - " + ServerFileSize.ToString(), 0);
                                    Manager.WriteLog("=> FAILED(DOWNLOAD) => " + curr_file_info + fileName, 0);

                                    if (bBase)
                                        item.bsDOWNLOAD_FAILED = true;
                                    else
                                        item.DOWNLOAD_FAILED = true;

                                    item.Exception = "Size Mismatch";

                                    Filters.DOWNLOAD_IN_PROGRESS = false;
                                    return;
                                }

                                try
                                {
                                    // A transfer exception restarts the outer pass while budget is
                                    // left. Without budget it is logged, the inner loop ends at
                                    // the break below, and the length check still runs.
                                    this.ftpClientNet.GetFTPFile(@"/" + subfolderFilename + @"/" + serverFilename, completeFilename, fileSize, lngDPrepSize, fileName);
                                }
                                catch (Exception exx)
                                {
                                    if (retry_nos > Manager.NetFtpDownloadRetryCount)
                                    {
                                        Manager.WriteLog("Excp(DownloadFile_NET_FTP(2)) Ex: " + exx.Message.ToString(), 0);
                                    }
                                    else
                                    {
                                        retry_nos += 1;
                                        restart = true;
                                        break;
                                    }

                                }

                                this.ftpClientNet.FtpDownloadStatus = "";
                                break;
                            }

                            // Starts a new outer pass, repeating the login checks and the
                            // local-file test, which sees whatever file the failed attempt left,
                            // if any.
                            if (restart)
                                continue;

                            try
                            {
                                // Same length check; a wrong length retries without disconnecting,
                                // while a missing file goes straight to the failed branch.
                                if (Delimon.Win32.IO.File.Exists(completeFilename))
                                {
                                    System.IO.FileInfo chkfile = new System.IO.FileInfo(completeFilename);
                                    fileSize = chkfile.Length;
                                    if (fileSize == lngDPrepSize)
                                        hasdownload = true;
                                    else
                                    {
                                        if (retry_nos > Manager.NetFtpDownloadRetryCount)
                                        {
                                            Manager.WriteLog("Excp(file not download in full size) Filename: " + fileName, 0);
                                        }
                                        else
                                        {
                                            retry_nos += 1;
                                            continue;
                                        }
                                    }

                                }
                            }
                            catch (Exception)
                            {
                                fileSize = 0;
                            }


                            // Success handling matches DownloadFile_NET_FTP: the source path and
                            // stage fields depend on bBase, the Full Image Backup .vhd case, Patch
                            // and HasDependentFile.
                            if (hasdownload)
                            {
                                if (bBase)
                                {
                                    item.bsDOWNLOAD_FAILED = false;
                                    item.bsDCRP_SOURCE = completeFilename;
                                    item.bsStage = 2;
                                }
                                else
                                {
                                    item.DOWNLOAD_FAILED = false;
                                    item.DCRP_SOURCE = completeFilename;
                                    try
                                    {
                                        if (item.Plugin == "Full Image Backup" && filetype.Contains(".vhd"))
                                        {
                                            item.DCMP_STATUS = 2;
                                            item.DCMP_DEST = completeFilename;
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

                                Manager.WriteLog("(NETFTP)DOWNLOADED   : " + fileName + ", CompSize: " + preSize + ", Length: " + preSize, 0);
                                Reset_Counters(0);
                            }
                            else
                            {
                                if (bBase)
                                    item.bsDOWNLOAD_FAILED = true;
                                else
                                    item.DOWNLOAD_FAILED = true;
                            }
                        }
                        catch (Exception exFTP)
                        {
                            // Same retry-or-fail rule; none of these retries disconnects.
                            if (retry_nos > Manager.NetFtpDownloadRetryCount)
                            {

                                if (bBase)
                                    item.bsDOWNLOAD_FAILED = true;
                                else
                                    item.DOWNLOAD_FAILED = true;

                                Manager.WriteLog("Excp(DownloadFile_NET_FTP(3)) Ex: " + exFTP.Message.ToString(), 0);
                            }
                            else
                            {
                                retry_nos += 1;
                                continue;
                            }
                        }
                    }
                    else
                    {
                        if (retry_nos > Manager.NetFtpDownloadRetryCount)
                        {
                            if (bBase)
                                item.bsDOWNLOAD_FAILED = true;
                            else
                                item.DOWNLOAD_FAILED = true;
                        }
                        else
                        {
                            retry_nos += 1;
                            continue;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Outer catch with the same rule, for exceptions outside the inner blocks such
                    // as reading FtpConnected on a null client.
                    if (retry_nos > Manager.NetFtpDownloadRetryCount)
                    {
                        if (bBase)
                            item.bsDOWNLOAD_FAILED = true;
                        else
                            item.DOWNLOAD_FAILED = true;

                        Manager.WriteLog("Excp(DownloadFile_NET_FTP(4)) Ex: " + ex.Message.ToString(), 0);
                    }
                    else
                    {
                        retry_nos += 1;
                        continue;
                    }
                }
                finally
                {
                    // Clears the flag on every pass, including the early return after a size
                    // mismatch.
                    Filters.DOWNLOAD_IN_PROGRESS = false;
                }
                break;
            }
        }
        /// <summary>
        /// Makes one attempt, with no retry loop and no server-size check. It keeps a long-lived
        /// session but drops it after many successes: FtpReconnectCount rises on each verified
        /// download, and once it exceeds 1000 the next call disconnects, sets ftpClientNet to null
        /// and resets the count, so that call logs in again. A failure in the download block marks
        /// the item's matching DOWNLOAD_FAILED flag.
        /// </summary>
        private void DownloadFile_NET_FTP_OLD(RestoreList item, bool bBase)
        {
            try
            {
                try
                {
                    Manager.WriteLog("DownloadFile_NET_FTP_OLD()", 3);
                    if (ftpClientNet != null)
                    {
                        // After the 1001st verified download the count is 1001, so the next call
                        // closes the session and counting starts again from 0. Exceptions during
                        // the disconnect are ignored.
                        if (FtpReconnectCount > 1000)
                        {
                            ftpClientNet.FtpConnected = false;
                            ftpClientNet.DisConnect();
                            Manager.WriteLog("set ftpClientNet null - DNFO", 3);
                            ftpClientNet = null;
                            FtpReconnectCount = 0;
                        }
                    }
                }
                catch (Exception) { }

                // Logs in only when there is no client. A client that exists but is disconnected
                // is not logged in again; the else branch below marks the item failed.
                if (ftpClientNet == null)
                {
                    Manager.WriteLog("Calling DownloadFile_NET_FTP(1)", 3);

                    bool connect = DoLogin(true);
                }

                // If ftpClientNet is still null here, reading FtpConnected throws into the
                // outermost catch, which logs the message.
                if (ftpClientNet.FtpConnected)
                {
                    Manager.WriteLog("Calling DownloadFile_NET_FTP(2)", 3);
                    try
                    {
                        string completeFilename = "";
                        string subfolderFilename = "";
                        string serverFilename = "";
                        string fileName = "";
                        long cID = 0;
                        long len = 0;
                        double preSize = 0;
                        string oSize = "";
                        string pSize = "";
                        string ffired_INFO = "(" + SizeSuffix(System.Convert.ToInt64(item.OrigSize)) + ")";
                        string filetype = "";
                        int howmanytimes = 0;
                        string curr_file_info = "(" + item.CatID + ") => ";
                        if (bBase == true)
                        {
                            ffired_INFO = "(" + SizeSuffix(System.Convert.ToInt64(item.bsOrigSize)) + ")";
                            curr_file_info = "(" + item.CatID + ")(B)(" + item.bsCatID + ") => ";
                        }
                        fileName = item.OrigName;
                        if (bBase == false)
                        {
                            cID = item.CatID;
                            completeFilename = AppendBS(Preferences.TempPath) + @"Cache\" + item.StoreName + ".zqx";
                            subfolderFilename = item.SubFolder.Trim(new[] { '/' });
                            serverFilename = item.StoreName;
                            preSize = item.PrepSize;
                            oSize = SizeSuffix(System.Convert.ToInt64(item.OrigSize));
                            pSize = SizeSuffix(System.Convert.ToInt64(item.PrepSize));

                            lngDPrepSize = System.Convert.ToInt64(item.PrepSize);
                            try
                            {
                                filetype = Delimon.Win32.IO.Path.GetExtension(item.StoreName);
                                if (item.Plugin == "Full Image Backup" && filetype.Contains(".vhd"))
                                {
                                    Manager.WriteLog("FIB Storename extension - " + filetype, 3);
                                    completeFilename = set_Dest_Path(item, bBase);
                                }
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            cID = item.bsCatID;
                            completeFilename = AppendBS(Preferences.TempPath) + @"Cache\" + item.bsStoreName + ".zqx";
                            subfolderFilename = item.FullPFolder.Trim(new[] { '/' });
                            subfolderFilename = item.bsSubFolder.Trim(new[] { '/' });
                            serverFilename = item.bsStoreName;
                            preSize = item.bsPrepSize;
                            oSize = SizeSuffix(System.Convert.ToInt64(item.bsOrigSize));
                            pSize = SizeSuffix(System.Convert.ToInt64(item.bsPrepSize));

                            lngDPrepSize = System.Convert.ToInt64(item.bsPrepSize);
                        }

                        // Same local-file test: oversize files are deleted and fetched from 0,
                        // shorter ones pass their length to GetFTPFile, and exact ones are not
                        // fetched.
                        bool needdownload = true;
                        long fileSize = 0;
                        try
                        {
                            if (System.IO.File.Exists(completeFilename))
                            {
                                System.IO.FileInfo delfile = new System.IO.FileInfo(completeFilename);
                                fileSize = delfile.Length;
                                if (fileSize > 0 && lngDPrepSize > 0)
                                {
                                    if (fileSize > lngDPrepSize)
                                    {
                                        needdownload = true;
                                        fileSize = 0;
                                        try
                                        {
                                            Manager.WriteLog("DELE(DFNFO) -  " + delfile.FullName);
                                            delfile.Delete();
                                        }
                                        catch (Exception) { }
                                    }
                                    else if (fileSize < lngDPrepSize)
                                    {
                                        needdownload = true;
                                    }
                                    else if (fileSize == lngDPrepSize)
                                    {
                                        needdownload = false;
                                    }
                                }
                                else { needdownload = true; fileSize = 0; }
                            }
                            else { needdownload = true; fileSize = 0; }
                        }
                        catch (Exception) { needdownload = true; fileSize = 0; }

                        bool hasdownload = false;

                        if (needdownload)
                        {
                            show_Filename_InProgress(@"DWLD: " + fileName);

                            this.ftpClientNet.FtpDownloadStatus = "";

                            // Fetches without asking the server for the size first; a transfer
                            // exception goes to the catch below and marks the item failed.
                            this.ftpClientNet.GetFTPFile(@"/" + subfolderFilename + @"/" + serverFilename, completeFilename, fileSize, lngDPrepSize, fileName);
                            this.ftpClientNet.FtpDownloadStatus = "";
                        }

                        try
                        {
                            // Only an exact length match counts. There is no retry, so any other
                            // result marks the item failed.
                            if (Delimon.Win32.IO.File.Exists(completeFilename))
                            {
                                System.IO.FileInfo chkfile = new System.IO.FileInfo(completeFilename);
                                fileSize = chkfile.Length;
                                if (fileSize == lngDPrepSize)
                                    hasdownload = true;
                            }
                        }
                        catch (Exception)
                        {
                            fileSize = 0;
                        }


                        if (hasdownload)
                        {
                            // Only verified downloads raise the count that is checked at the top
                            // of the method.
                            FtpReconnectCount++;
                            if (bBase)
                            {
                                item.bsDOWNLOAD_FAILED = false;
                                item.bsDCRP_SOURCE = completeFilename;
                                item.bsStage = 2;
                            }
                            else
                            {
                                item.DOWNLOAD_FAILED = false;
                                item.DCRP_SOURCE = completeFilename;
                                try
                                {
                                    if (item.Plugin == "Full Image Backup" && filetype.Contains(".vhd"))
                                    {
                                        item.DCMP_STATUS = 2;
                                        item.DCMP_DEST = completeFilename;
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

                            Manager.WriteLog("(NETFTP)DOWNLOADED   : " + fileName + ", CompSize: " + preSize + ", Length: " + preSize, 0);
                            Reset_Counters(0);
                        }
                        else
                        {
                            if (bBase)
                                item.bsDOWNLOAD_FAILED = true;
                            else
                                item.DOWNLOAD_FAILED = true;
                        }
                    }
                    catch (Exception exFTP)
                    {
                        // Any exception while handling the item marks it failed and is logged at
                        // level 3, with no retry.
                        if (bBase)
                            item.bsDOWNLOAD_FAILED = true;
                        else
                            item.DOWNLOAD_FAILED = true;

                        Manager.WriteLog("Excp(DownloadFile_NET_FTP) Ex: " + exFTP.Message.ToString(), 3);
                    }
                    finally
                    {
                        // Clears the flag whether the attempt succeeded, failed or threw.
                        Filters.DOWNLOAD_IN_PROGRESS = false;
                    }
                }
                else
                {
                    // The client exists but is not connected: the item is marked failed and the
                    // flag cleared, with no login attempt.
                    if (bBase)
                        item.bsDOWNLOAD_FAILED = true;
                    else
                        item.DOWNLOAD_FAILED = true;

                    Filters.DOWNLOAD_IN_PROGRESS = false;
                }
            }
            catch (Exception exOld)
            {
                // Logs, at level 0, an exception from the connection steps or the FtpConnected
                // check.
                Manager.WriteLog("Excp(DownloadFile_NET_FTP()) Ex: " + exOld.Message.ToString(), 0);
            }
        }
    }
}
