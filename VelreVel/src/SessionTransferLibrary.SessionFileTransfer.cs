/*
 * Uploads a prepared file to whichever cloud stores are switched on, then to the FTP server, and
 * records the state of the upload in shared fields. Session_FileTransfer sets the static settings
 * of rbTransferPlugin before each cloud upload. It runs the S3/Wasabi, Google Drive and Dropbox
 * steps in turn, each in its own try block, so a failure there is only logged. It then hands the
 * FTP step to Session_RetryIntegrityFailedFiles or Session_TransferFiletoServer, whose result
 * becomes its return value. Session_RetryTransferFiletoServer makes one FTP upload attempt per
 * call, resuming from the server's partial size when it can, and Reconnect logs out and
 * reconnects.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

using Xceed.Compression;
using Xceed.Zip;


namespace VelreVel
{
    public partial class SessionTransferLibrary
    {
        #region Private Variables

        #region Session_FileTransfer
        /// <summary>
        /// Transferring prepared zip files to the configured cloud storage and the FTP server.
        /// </summary>
        /// <param name="ftp">Dart.Ftp type to hold FTP data</param>
        /// <param name="intFileID">int - File Id</param>
        /// <param name="sSourcePath">string - Local source file path</param>
        /// <param name="sSubFolder">string - Sub folder for upload</param>
        /// <param name="sDestFileName">string - Destination file name</param>
        /// <param name="sOrgFilename">string - Orign filename</param>
        /// <returns>bool - Success or failure status</returns>
        private bool Session_FileTransfer(Dart.Ftp.Ftp ftp,
                                            int intFileID, string sSourcePath, string sSubFolder, string sDestFileName, string sOrgFilename,
                                            long lngTraPrepSize, bool bIntegrityRetry, long lngTraOrigSize = 0)
        {
            // strNpLog controls the diagnostic logging: "True", "Trans" and "MST" all write these
            // entries to the general log with file id 0 and an empty folder. "MST" also writes
            // them a second time with intFileID and sSubFolder attached.
            if ((strNpLog == "True") || (strNpLog == "Trans") || (strNpLog == "MST"))
            {
                WriteLogFile("Calling Session_FileTransfer().", 0, 1, 0, "");
                WriteLogFile("Session_FileTransfer(" + intFileID.ToString() + "). --> sSourcePath : " + sSourcePath, 0, 1, 0, "");
                WriteLogFile("Session_FileTransfer(" + intFileID.ToString() + "). --> sSubFolder : " + sSubFolder, 0, 1, 0, "");
                WriteLogFile("Session_FileTransfer(" + intFileID.ToString() + "). --> sDestFileName : " + sDestFileName, 0, 1, 0, "");
                WriteLogFile("Session_FileTransfer(" + intFileID.ToString() + "). --> TransferStatus : " + TransferStatus, 0, 1, 0, "");
            }
            if (strNpLog == "MST")
            {
                WriteLogFile("Calling Session_FileTransfer().", 0, 1, intFileID, sSubFolder);
                WriteLogFile("Session_FileTransfer(" + intFileID.ToString() + "). --> sSourcePath : " + sSourcePath, 0, 1, intFileID, sSubFolder);
                WriteLogFile("Session_FileTransfer(" + intFileID.ToString() + "). --> sSubFolder : " + sSubFolder, 0, 1, intFileID, sSubFolder);
                WriteLogFile("Session_FileTransfer(" + intFileID.ToString() + "). --> sDestFileName : " + sDestFileName, 0, 1, intFileID, sSubFolder);
                WriteLogFile("Session_FileTransfer(" + intFileID.ToString() + "). --> TransferStatus : " + TransferStatus, 0, 1, intFileID, sSubFolder);
            }

            // Set begining session state
            TransferStatus = "Started";
            // TransferStatus and OriTransferStatus are always set together here and at every later
            // state change, and TransferProgress is reset. The sequence is Started, Running,
            // Running at 10 and 90, then Completed at 100, or Error with progress 0.
            OriTransferStatus = "Started";
            TransferProgress = 0;
            // bDone is the method's result, and it is taken only from the FTP step further down. A
            // successful or failed cloud upload does not change it.
            bool bDone = false;

            try
            {
                // This sets the process-wide ServicePointManager protocol list to TLS 1.0, 1.1 and
                // 1.2, so it affects every later .NET web request in the process, not only this
                // upload. Any exception from the assignment is ignored.
                try { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12; } catch { }

                TransferStatus = "Running";
                OriTransferStatus = "Running";
                if ((strNpLog == "True") || (strNpLog == "Trans")) { WriteLogFile("Session_FileTransfer(" + intFileID.ToString() + "). --> TransferStatus : " + TransferStatus, 0, 1, 0, ""); }

                // Both IDs are cleared first so a value from the previous file cannot be read as
                // this file's result. GoogleDriveFileID is filled in again only when the Google
                // Drive upload returns a non-empty ID.
                GoogleDriveFileID = "";
                OneDriveFileID = "";
                // The cloud blocks are separate if statements rather than an else chain, so
                // several stores can receive the same file in one call, in the order S3, Google
                // Drive, Dropbox.
                if (IsS3Transfer)
                {
                    if ((strNpLog == "True") || (strNpLog == "Trans"))
                    {
                        WriteLogFile("Session_FileTransfer(" + intFileID.ToString() + ") S3 Start: " + sOrgFilename.ToString(), 0, 1, 0, "");
                    }
                    // These are static properties on rbTransferPlugin, shared by every instance.
                    // They must be assigned before the instance is created and used, which is why
                    // each cloud block repeats the logging settings before adding its own
                    // credentials.
                    rbTransferPlugins.rbTransferPlugin.ClientVersion = strVersion; rbTransferPlugins.rbTransferPlugin.DebugLog = strLog; rbTransferPlugins.rbTransferPlugin.BackupLog = BackupLogPath; rbTransferPlugins.rbTransferPlugin.SessionLog = strLog;
                    rbTransferPlugins.rbTransferPlugin.LogLevel = LogLevel; rbTransferPlugins.rbTransferPlugin.LogSize = ST_LogSize;
                    rbTransferPlugins.rbTransferPlugin.rbAWSAccessKey = rbAWSAccessKey; rbTransferPlugins.rbTransferPlugin.rbAWSSecretKey = rbAWSSecretKey; rbTransferPlugins.rbTransferPlugin.rbAWSRegionEndpoint = rbAWSRegionEndpoint; rbTransferPlugins.rbTransferPlugin.rbAWSBucketName = rbAWSBucketName; rbTransferPlugins.rbTransferPlugin.FtpUsernName = FtpUsernName;

                        rbTransferPlugins.rbTransferPlugin plugins = new rbTransferPlugins.rbTransferPlugin();
                        bool isUploaded = false;
                        try
                        {
                            // The same S3 upload call serves both Amazon S3 and Wasabi.
                            // IsWasabiTransfer below only changes the service name written in the
                            // log lines.
                            isUploaded = plugins.TransferUtilityUploadFileToAwsS3(sDestFileName, sSourcePath, sSubFolder, sOrgFilename);
                            if (isUploaded)
                            {
                                if (IsWasabiTransfer)
                                {
                                    // STORED SIZE reports lngTraPrepSize, the size of the prepared
                                    // file, while the integrity line reports lngTraOrigSize. That
                                    // second value is 0 whenever the caller leaves out the
                                    // optional argument.
                                    WriteLogFile("STORED SIZE: " + sOrgFilename.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes) To Wasabi", 2, 0, 0, "");
                                    // When IsOneDriveDownloadFile is set,
                                    // sOneDriveDownloadFileText is appended to the integrity line.
                                    // This pattern repeats for every service.
                                    if (IsOneDriveDownloadFile) { WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFilename.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes) To Wasabi" + sOneDriveDownloadFileText, 1, 0, 0, ""); }
                                    else { WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFilename.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes) To Wasabi", 1, 0, 0, ""); }
                                }
                                else
                                {
                                    WriteLogFile("STORED SIZE: " + sOrgFilename.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes) To Amazon S3", 2, 0, 0, "");
                                    if (IsOneDriveDownloadFile) { WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFilename.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes) To Amazon S3" + sOneDriveDownloadFileText, 1, 0, 0, ""); }
                                    else { WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFilename.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes) To Amazon S3", 1, 0, 0, ""); }
                                }
                            }
                            if ((strNpLog == "True") || (strNpLog == "Trans"))
                            {
                                WriteLogFile("Session_FileTransfer(" + intFileID.ToString() + ") S3 Upload Status: " + isUploaded.ToString(), 0, 1, 0, "");
                            }
                        }
                        catch (Exception Ex) { WriteLogFile("Excp(Session_FileTransfer(" + intFileID.ToString() + ") S3). Ex -- " + Ex.Message.ToString(), 0, 1, 0, ""); }

                    if ((strNpLog == "True") || (strNpLog == "Trans"))
                    {
                        WriteLogFile("Session_FileTransfer(" + intFileID.ToString() + ") S3 End: " + sOrgFilename.ToString(), 0, 1, 0, "");
                    }
                }

                if (IsGoogleDriveTransfer)
                {
                    if ((strNpLog == "True") || (strNpLog == "Trans"))
                    {
                        WriteLogFile("Session_FileTransfer(" + intFileID.ToString() + ") Google Start: " + sOrgFilename.ToString(), 0, 1, 0, "");
                    }
                    rbTransferPlugins.rbTransferPlugin.ClientVersion = strVersion; rbTransferPlugins.rbTransferPlugin.DebugLog = strLog; rbTransferPlugins.rbTransferPlugin.BackupLog = BackupLogPath; rbTransferPlugins.rbTransferPlugin.SessionLog = strLog;
                    rbTransferPlugins.rbTransferPlugin.LogLevel = LogLevel; rbTransferPlugins.rbTransferPlugin.LogSize = ST_LogSize;
                    rbTransferPlugins.rbTransferPlugin.GoogleDriveJasonName = GoogleDriveJasonName;

                    rbTransferPlugins.rbTransferPlugin plugins = new rbTransferPlugins.rbTransferPlugin();
                    try
                    {
                        // The sub-folder is looked up under GoogleDriveRootFolderID and its ID is
                        // returned. A null or empty ID means the folder was not found, so the
                        // folder is created, and the upload then goes into whichever folder ID was
                        // obtained.
                        string folderExists = plugins.GoogleDriveCheckFileOrFolderExists(sSubFolder, true, GoogleDriveRootFolderID);
                        if (string.IsNullOrEmpty(folderExists)) { folderExists = plugins.GoogleDriveCreateFolder(sSubFolder, GoogleDriveRootFolderID); }
                        GoogleDriveFileID = plugins.UploadFileToGoogleDrive(folderExists, sDestFileName, sSourcePath, sOrgFilename);
                        // A non-empty file ID from the upload is what counts as success for Google
                        // Drive. There is no separate bool for this service.
                        if (!string.IsNullOrEmpty(GoogleDriveFileID))
                        {
                            WriteLogFile("STORED SIZE: " + sOrgFilename.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes) To Google Drive", 2, 0, 0, "");
                            if (IsOneDriveDownloadFile) { WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFilename.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes) To Google Drive" + sOneDriveDownloadFileText, 1, 0, 0, ""); }
                            else { WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFilename.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes) To Google Drive", 1, 0, 0, ""); }
                        }
                        if ((strNpLog == "True") || (strNpLog == "Trans"))
                        {
                            WriteLogFile("Session_FileTransfer(" + intFileID.ToString() + ") Google Upload Status: " + GoogleDriveFileID.ToString(), 0, 1, 0, "");
                        }
                    }
                    catch (Exception Ex) { WriteLogFile("Excp(Session_FileTransfer(" + intFileID.ToString() + ") Google). Ex -- " + Ex.Message.ToString(), 0, 1, 0, ""); }
                    if ((strNpLog == "True") || (strNpLog == "Trans"))
                    {
                        WriteLogFile("Session_FileTransfer(" + intFileID.ToString() + ") Google End: " + sOrgFilename.ToString(), 0, 1, 0, "");
                    }
                }

                if (IsDropboxTransfer)
                {
                    if ((strNpLog == "True") || (strNpLog == "Trans"))
                    {
                        WriteLogFile("Session_FileTransfer(" + intFileID.ToString() + ") Dropbox Start: " + sOrgFilename.ToString(), 0, 1, 0, "");
                    }
                    rbTransferPlugins.rbTransferPlugin.ClientVersion = strVersion; rbTransferPlugins.rbTransferPlugin.DebugLog = strLog; rbTransferPlugins.rbTransferPlugin.BackupLog = BackupLogPath; rbTransferPlugins.rbTransferPlugin.SessionLog = strLog;
                    rbTransferPlugins.rbTransferPlugin.LogLevel = LogLevel; rbTransferPlugins.rbTransferPlugin.LogSize = ST_LogSize;
                    // Besides the keys and tokens, Dropbox also receives a retry count and a chunk
                    // size through the same static settings. How they are used is left to the
                    // plugin.
                    rbTransferPlugins.rbTransferPlugin.Dropbox_AccessKey = Dropbox_AccessKey; rbTransferPlugins.rbTransferPlugin.Dropbox_SecretKey = Dropbox_SecretKey;
                    rbTransferPlugins.rbTransferPlugin.Dropbox_RedirectUri = Dropbox_RedirectUri; rbTransferPlugins.rbTransferPlugin.Dropbox_RefreshToken = Dropbox_RefreshToken;
                    rbTransferPlugins.rbTransferPlugin.Dropbox_AccessToken = Dropbox_AccessToken; rbTransferPlugins.rbTransferPlugin.Dropbox_RetryCount = Dropbox_RetryCount; rbTransferPlugins.rbTransferPlugin.Dropbox_ChunkSize = Dropbox_ChunkSize;

                    rbTransferPlugins.rbTransferPlugin plugins = new rbTransferPlugins.rbTransferPlugin();
                    bool isUploaded = false;
                    try
                    {
                        // The Dropbox upload counts as done once the returned task has run to
                        // completion and answered true.
                        var task = plugins.UploadFileToDropboxAsync(sSubFolder, sSourcePath.ToString(), sOrgFilename);
                        // GetAwaiter().GetResult() blocks this thread until the async upload
                        // finishes. A failure inside the task is rethrown as its own exception
                        // rather than an AggregateException, and the catch below handles it.
                        if (task.GetAwaiter().GetResult()) { isUploaded = true; }
                        if (isUploaded)
                        {
                            WriteLogFile("STORED SIZE: " + sOrgFilename.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes) To Dropbox", 2, 0, 0, "");
                            if (IsOneDriveDownloadFile) { WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFilename.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes) To Dropbox" + sOneDriveDownloadFileText, 1, 0, 0, ""); }
                            else { WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFilename.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes) To Dropbox", 1, 0, 0, ""); }
                        }
                        if ((strNpLog == "True") || (strNpLog == "Trans"))
                        {
                            WriteLogFile("Session_FileTransfer(" + intFileID.ToString() + ") Dropbox Upload Status: " + isUploaded.ToString(), 0, 1, 0, "");
                        }
                    }
                    catch (Exception Ex) { WriteLogFile("Excp(Session_FileTransfer(" + intFileID.ToString() + ") Dropbox). Ex -- " + Ex.Message.ToString(), 0, 1, 0, ""); }
                    if ((strNpLog == "True") || (strNpLog == "Trans"))
                    {
                        WriteLogFile("Session_FileTransfer(" + intFileID.ToString() + ") Dropbox End: " + sOrgFilename.ToString(), 0, 1, 0, "");
                    }
                }

                if (IsOneDriveTransfer)
                {
                }

                // Progress 10 marks the end of the cloud stage; the FTP step that follows updates
                // progress only through the helper it calls.
                TransferProgress = 10;
                // bTransferwithOldClient is reset before every FTP step.
                bTransferwithOldClient = false;
                // bIntegrityRetry chooses which FTP routine runs: the integrity-retry path or the
                // normal transfer. Both receive the Throttle and Timeout fields and a starting
                // count of 1, and their bool becomes bDone.
                if (bIntegrityRetry)
                {
                    if (Session_RetryIntegrityFailedFiles(ftp, intFileID, sSourcePath, sSubFolder, sDestFileName, Throttle, Timeout, sOrgFilename, lngTraPrepSize, 1))
                    {
                        bDone = true;
                    }
                    else
                    {
                        bDone = false;
                    }
                }
                else
                {
                    if (Session_TransferFiletoServer(ftp, intFileID, sSourcePath, sSubFolder, sDestFileName, Throttle, Timeout, sOrgFilename, lngTraPrepSize, 1))
                    {
                        bDone = true;
                    }
                    else
                    {
                        bDone = false;
                    }
                }

                // These states are set whether bDone is true or false, so "Completed" means the
                // attempt ended without an exception reaching this level. It does not mean the
                // upload succeeded; success is carried only by the return value.
                TransferStatus = "Running";
                OriTransferStatus = "Running";
                TransferProgress = 90;
                if ((strNpLog == "True") || (strNpLog == "Trans")) { WriteLogFile("Session_FileTransfer(" + intFileID.ToString() + "). --> TransferStatus : " + TransferStatus, 0, 1, 0, ""); }

                // Set ending session state
                OriTransferStatus = "Completed";
                TransferStatus = "Completed";
                TransferProgress = 100;
                if ((strNpLog == "True") || (strNpLog == "Trans")) { WriteLogFile("Session_FileTransfer(" + intFileID.ToString() + "). --> TransferStatus : " + TransferStatus, 0, 1, 0, ""); }
            }
            catch (Exception Ex)
            {
                // This outer catch sees only exceptions raised outside the per-service try blocks,
                // such as those from the FTP helpers or the plugin settings. It records the
                // message in TransferError and logs the paths involved.
                TransferStatus = "Error";
                OriTransferStatus = "Error";
                TransferProgress = 0;
                bDone = false;
                TransferError = Ex.Message.ToString();

                WriteLogFile("Excp(Session_FileTransfer(" + intFileID.ToString() + ")). Ex -- " + Ex.Message.ToString(), 0, 1, 0, "");
                WriteLogFile("Session_FileTransfer(" + intFileID.ToString() + "). --> Source Path : " + sSourcePath, 0, 1, 0, "");
                WriteLogFile("Session_FileTransfer(" + intFileID.ToString() + "). --> Sub Folder : " + sSubFolder, 0, 1, 0, "");
                WriteLogFile("Session_FileTransfer(" + intFileID.ToString() + "). --> Dest. FileName : " + sDestFileName, 0, 1, 0, "");
            }

            return bDone;
        }
        #endregion

        #region Session_Reconnect
        /// <summary>
        /// Reconnect to server if connectivity lost
        /// </summary>
        private void Reconnect(Dart.Ftp.Ftp ftp)
        {
            // When another reconnect is already running, this call waits 3 seconds and returns
            // without touching the connection.
            if (bReconnectInProgress)
            {
                DelaySeconds(3);
                return;
            }
            try
            {
                WriteLogFile("Reconnect() => S", 0, 1, 0, "");
                // The flag is set inside the try block and cleared only after it. Every exception
                // in between is caught, so the flag is always reset at the end.
                bReconnectInProgress = true;
                try { if (ftpClnt.Connected == true) { } } catch { }
                // DisConnectFTP receives no argument, so it works on whatever connection it holds
                // itself; errors from the Connected check or the disconnect are ignored.
                try { if (ftp.Connected == true) { DisConnectFTP(); } } catch { }

                try
                {
                    // The logout runs before the new connection so the session starts from a clean
                    // state. Session_ConnectHSFTP is called with an empty second argument, and any
                    // failure in either call is ignored.
                    Session_Logout(ftp);
                    Session_ConnectHSFTP(ftp, "");
                    if (ftp == null) { }
                    else
                    {
                        if (ftp.Connected == false) { }
                    }
                }
                catch { }
            }
            catch (Exception Ex) { }
            // The end marker is logged whether or not the reconnect succeeded; the method reports
            // no result to its caller.
            WriteLogFile("Reconnect() => E", 0, 1, 0, "");
            bReconnectInProgress = false;
        }
        #endregion

        #region Session_TransferFiletoServer
        /// <summary>
        /// Retry transfer of prepared zip files to the FTP server.
        /// </summary>
        /// <b>Parameters </b>
        /// <param name="ftp">Dart.Ftp type to hold FTP data</param> 
        /// <param name="intFileID">int - File Id</param> 
        /// <param name="sFile">string - Local source file path</param> 
        /// <param name="sSubFolder">string - Sub folder for upload</param> 
        /// <param name="sDestFileName">string - Destination file name</param> 
        /// <param name="Throttle">int - Throttle</param> 
        /// <param name="Timeout">int - Timeout</param> 
        /// <param name="sOrgFilename">string - Original filename</param> 
        /// <param name="mlngFileRetryCNT">int - Retry counter</param> 
        /// <returns>bool - Success or failure status</returns>
        private bool Session_RetryTransferFiletoServer(Dart.Ftp.Ftp ftp,
                                                        int intFileID, string sFile, string sSubFolder, string sDestFileName,
                                                        int Throttle, int Timeout, string sOrgFilename, long mlngFileRetryCNT)
        {
            // bDone starts as true and becomes false only when the connection is down or an
            // exception is caught. Restart support is assumed until the server's features are
            // checked.
            bool bDone = true;
            bool bRestartSupported = true;
            long localLength = 0, serverLength = 0;
            Dart.Ftp.Response ftpReturn = null;
            if ((strNpLog == "True") || (strNpLog == "Trans"))
            {
                WriteLogFile("Calling Session_RetryTransferFiletoServer().", 0, 1, 0, "");
                WriteLogFile("Session_RetryTransferFiletoServer(" + intFileID.ToString() + "). --> intIntegrityMaxRetry : " + intIntegrityMaxRetry.ToString(), 0, 1, 0, "");
                WriteLogFile("Session_RetryTransferFiletoServer(" + intFileID.ToString() + "). --> mlngFTPFileRetry : " + mlngFTPFileRetry.ToString(), 0, 1, 0, "");
                WriteLogFile("Session_RetryTransferFiletoServer(" + intFileID.ToString() + "). --> FTPFileRetryAfter : " + FTPFileRetryAfter.ToString(), 0, 1, 0, "");
                WriteLogFile("Session_RetryTransferFiletoServer(" + intFileID.ToString() + "). --> FTPFileRetry : " + FTPFileRetry.ToString(), 0, 1, 0, "");
            }

            // A cancelled backup stops the attempt before the retry delay or any FTP traffic.
            if (BackupProgressStatus == "Cancel") { return false; }
            try { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12 ; } catch { }
            bDone = true;
            try
            {
                // The count passed in is increased once per call, so a call with 1 is logged as
                // attempt 2.
                mlngFileRetryCNT++;
                // Each attempt first sleeps FTPFileRetryAfter seconds on the calling thread; for
                // example, a value of 5 waits 5000 ms.
                if (FTPFileRetryAfter > 0) { System.Threading.Thread.Sleep(FTPFileRetryAfter * 1000); }
                if (mlngFileRetryCNT > 0)
                {
                    // The logged attempt number is capped at the maximum. With a count of 4 and
                    // mlngFTPFileRetry of 3, the log shows "3 out of 3".
                    if (mlngFileRetryCNT > mlngFTPFileRetry) { if ((strNpLog == "True") || (strNpLog == "Trans")) { WriteLogFile("Session_RetryTransferFiletoServer(1)(" + intFileID.ToString() + ") => Retry Transfer: " + mlngFTPFileRetry + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 0, 1, 0, ""); } }
                    else { if ((strNpLog == "True") || (strNpLog == "Trans")) { WriteLogFile("Session_RetryTransferFiletoServer(2)(" + intFileID.ToString() + ") => Retry Transfer: " + mlngFileRetryCNT + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 0, 1, 0, ""); } }
                }
                if ((strNpLog == "True") || (strNpLog == "Trans")) { WriteLogFile("Calling Session_RetryTransferFiletoServer().", 0, 1, 0, ""); }
                if (strNpLog == "MST") { WriteLogFile("Session_RetryTransferFiletoServer(" + intFileID.ToString() + "). --> ftp.Connected : " + ftp.Connected, 0, 1, intFileID, sSubFolder); }
                // An upload is attempted only on a connection that is already open. If it is not,
                // this method does not reconnect; it returns false after logging.
                if (ftp.Connected == true)
                {
                    try
                    {
                        // Progress, error and connection-state handlers are attached before the
                        // upload, and any exception from attaching them is ignored.
                        ftp.Progress += new EventHandler<Dart.Ftp.ProgressEventArgs>(ftp_Progress);
                        ftp.Error += new EventHandler<Dart.Ftp.ErrorEventArgs>(ftp_Error);
                        ftp.Connection.StateChanged += new EventHandler(ftp_Connection_StateChanged);
                    }
                    catch (Exception Ex) { } 

                    // Resuming needs both the SIZE and REST features. If either is missing, or
                    // reading Features throws, every upload in this call sends the whole file.
                    try
                    { if (!ftp.Features.Size || !ftp.Features.Restart) { bRestartSupported = false; } }
                    catch (Exception Ex) { bRestartSupported = false; }
                    if ((strNpLog == "True") || (strNpLog == "Trans")) { WriteLogFile("Session_RetryTransferFiletoServer() => Restart Supported: " + bRestartSupported.ToString(), 0, 1, 0, ""); }

                    if ((strNpLog == "True") || (strNpLog == "Trans") || (strNpLog == "MST"))
                    {
                        WriteLogFile("Ftp connected.", 0, 1, 0, "");
                        // DoCheckRestart is logged here as its own value, next to the
                        // bRestartSupported result logged just above.
                        WriteLogFile("Session_RetryTransferFiletoServer(" + intFileID.ToString() + "). --> Restart Supported : " + DoCheckRestart().ToString(), 0, 1, 0, "");
                        WriteLogFile("Session_RetryTransferFiletoServer step 1.", 0, 1, 0, "");
                        WriteLogFile("Session_RetryTransferFiletoServer(" + intFileID.ToString() + "). --> sFile : " + sFile, 0, 1, 0, "");
                        WriteLogFile("Session_RetryTransferFiletoServer(" + intFileID.ToString() + "). --> sSubFolder : " + sSubFolder, 0, 1, 0, "");
                        WriteLogFile("Session_RetryTransferFiletoServer(" + intFileID.ToString() + "). --> sDestFileName : " + sDestFileName, 0, 1, 0, "");
                        WriteLogFile("Session_RetryTransferFiletoServer(" + intFileID.ToString() + "). --> bUsePassive : " + bUsePassive, 0, 1, 0, "");
                    }

                    if (!bRestartSupported)
                    {
                        if ((strNpLog == "True") || (strNpLog == "Trans")) WriteLogFile("Session_RetryTransferFiletoServer(). --> ftp.Put(1) ", 0, 1, 0, "");
                        // Without restart support the whole local file is uploaded to the
                        // sub-folder path with Synchronize.None.
                        ftp.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, Dart.Ftp.Synchronize.None);
                    }
                    else
                    {
                        // A missing local file gives a length of 0, which later decides between a
                        // resume and a full re-upload.
                        FileInfo fileMain = new FileInfo(sFile); localLength = fileMain.Exists ? fileMain.Length : 0;
                        if ((strNpLog == "True") || (strNpLog == "Trans")) WriteLogFile("Session_RetryTransferFiletoServer(). --> lngLocalFileSize: " + localLength, 0, 1, 0, "");
                        try
                        {
                            // If GetSize throws, serverLength stays 0 and the raw SIZE command
                            // below is tried instead.
                            serverLength = ftp.GetSize(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
                            if ((strNpLog == "True") || (strNpLog == "Trans")) WriteLogFile("Session_RetryTransferFiletoServer(). --> offset(1) lngFtpFileSize: " + serverLength, 0, 1, 0, "");
                        }
                        catch (Exception Ex) { }
                        // Fallback for a zero or unknown size: a 213 reply to a raw SIZE command
                        // carries the size as text. If that text is not a plain number, Convert
                        // throws, the catch swallows it, and the size stays 0.
                        if (serverLength == 0)
                        {
                            try
                            {
                                ftpReturn = ftp.Send("SIZE " + AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
                                if (ftpReturn == null) { }
                                else { if (ftpReturn.Code == 213) { serverLength = Convert.ToInt64(ftpReturn.Text); if ((strNpLog == "True") || (strNpLog == "Trans")) WriteLogFile("Session_RetryTransferFiletoServer(). --> offset(2) lngFtpFileSize: " + serverLength, 0, 1, 0, ""); } }
                            }
                            catch (Exception Ex) { }
                        }

                        // A positive server size decides between the two upload modes below. A
                        // size of 0 always leads to a full upload.
                        if (serverLength > 0)
                        {
                            // A remote file longer than the local one cannot be a partial copy of
                            // it. It is deleted, the code waits one second, and the whole file is
                            // uploaded again.
                            if (serverLength > localLength)
                            {
                                ftp.Delete(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName); System.Threading.Thread.Sleep(1000);
                                if ((strNpLog == "True") || (strNpLog == "Trans")) WriteLogFile("Session_RetryTransferFiletoServer(). --> ftp.Put(2) ", 0, 1, 0, "");
                                ftp.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, Dart.Ftp.Synchronize.None);
                            }
                            else
                            {
                                // Resume: the local stream is positioned at the remote length and
                                // that length is passed as the remote offset. For example, local
                                // 10,000 bytes and server 4,096 sends bytes 4,096 to 9,999. With
                                // equal sizes the stream starts at its end, so no bytes remain to
                                // send.
                                using (var stream = new FileStream(sFile, FileMode.Open, FileAccess.Read))
                                {
                                    stream.Position = serverLength;
                                    if ((strNpLog == "True") || (strNpLog == "Trans")) WriteLogFile("Session_RetryTransferFiletoServer(). --> ftp.Put(3) ", 0, 1, 0, "");
                                    ftp.Put(stream, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, serverLength, Dart.Ftp.StoreType.Replace);
                                }
                            }
                        }
                        else
                        { if ((strNpLog == "True") || (strNpLog == "Trans")) WriteLogFile("Session_RetryTransferFiletoServer(). --> ftp.Put(4) ", 0, 1, 0, ""); ftp.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, Dart.Ftp.Synchronize.None); }
                    }
                    if ((strNpLog == "True") || (strNpLog == "Trans")) { WriteLogFile("Session_RetryTransferFiletoServer step 2.", 0, 1, 0, ""); }
                }
                else
                {
                    // With no open connection, the attempt fails at once and the source file is
                    // logged.
                    bDone = false; WriteLogFile("Session_RetryTransferFiletoServer(). --> Re-try failed.", 0, 1, 0, ""); WriteLogFile("Session_RetryTransferFiletoServer(). File : " + sFile.ToString(), 0, 1, 0, "");
                }
            }
            catch (Exception Ex)
            {
                // A cancelled backup returns false straight from the catch, so no error handling
                // or retry logging runs.
                if (BackupProgressStatus == "Cancel") { return false; }
                // Both branches set bDone to false and sort the error by substrings of its
                // message. Lost or refused connections call Session_Logout, and a failed PASV
                // request sends PASV again. Only the logging differs: this branch logs under the
                // "True"/"Trans" flags, while the branch below always logs.
                if (mlngFileRetryCNT < FTPFileRetry)
                {
                    bDone = false;
                    if (Ex.Message.ToString().Contains("150 Opening Binary mode data connection")) { mlngFileRetryCNT--; }
                    else if (Ex.Message.ToString().Contains("Control connection unexpectedly closed")) { mlngFileRetryCNT--; Session_Logout(ftp); }
                    else if (Ex.Message.ToString().Contains("A connection attempt failed")) { mlngFileRetryCNT--; Session_Logout(ftp); }
                    else if (Ex.Message.ToString().Contains("An existing connection was forcibly closed")) { mlngFileRetryCNT--; Session_Logout(ftp); }
                    else if (Ex.Message.ToString().Contains("An established connection was aborted")) { mlngFileRetryCNT--; Session_Logout(ftp); }
                    else if (Ex.Message.ToString().Contains("Request: PASV")) { Dart.Ftp.Response objResponse = ftp.Send("PASV"); mlngFileRetryCNT--; }
                    else
                    {
                        // For unrecognised errors the attempt number is logged, capped at
                        // mlngFTPFileRetry as in the log before the upload.
                        if (mlngFileRetryCNT > 0)
                        {
                            if (mlngFileRetryCNT > mlngFTPFileRetry) { if ((strNpLog == "True") || (strNpLog == "Trans")) { WriteLogFile("Session_RetryTransferFiletoServer(3)(" + intFileID.ToString() + ") => Retry Transfer: " + mlngFTPFileRetry + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 0, 0, 0, ""); } }
                            else { if ((strNpLog == "True") || (strNpLog == "Trans")) { WriteLogFile("Session_RetryTransferFiletoServer(4)(" + intFileID.ToString() + ") => Retry Transfer: " + mlngFileRetryCNT + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 0, 0, 0, ""); } }
                        }
                    }
                }
                else
                {
                    // bDone also becomes false on this path, once the count has reached
                    // FTPFileRetry.
                    bDone = false;
                    // Same substring tests as the branch above; the only difference here is that
                    // the PASV case lowers the count before sending PASV rather than after.
                    if (Ex.Message.ToString().Contains("150 Opening Binary mode data connection")) { mlngFileRetryCNT--; }
                    else if (Ex.Message.ToString().Contains("Control connection unexpectedly closed")) { mlngFileRetryCNT--; Session_Logout(ftp); }
                    else if (Ex.Message.ToString().Contains("A connection attempt failed")) { mlngFileRetryCNT--; Session_Logout(ftp); }
                    else if (Ex.Message.ToString().Contains("An existing connection was forcibly closed")) { mlngFileRetryCNT--; Session_Logout(ftp); }
                    else if (Ex.Message.ToString().Contains("An established connection was aborted")) { mlngFileRetryCNT--; Session_Logout(ftp); }
                    else if (Ex.Message.ToString().Contains("Request: PASV")) { mlngFileRetryCNT--; Dart.Ftp.Response objResponse = ftp.Send("PASV"); }
                    else
                    {
                        if (mlngFileRetryCNT > 0)
                        {
                            // This "(T)" message is written regardless of strNpLog, so the final
                            // attempts for a file always leave a trace in the log.
                            if (mlngFileRetryCNT > mlngFTPFileRetry) { WriteLogFile("Retry Transfer(T): " + mlngFTPFileRetry + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 0, 0, 0, ""); }
                            else { WriteLogFile("Retry Transfer(T): " + mlngFileRetryCNT + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 0, 0, 0, ""); }
                        }
                    }
                }
            }
            // One upload attempt is made per call. A false result leaves any further retry,
            // reconnect or give-up decision to the caller.
            return bDone;
        }
        #endregion

        #endregion
    }
}
