/*
 * Uploads one prepared backup file to each enabled destination: S3-compatible storage, Google
 * Drive and Dropbox through rbTransferPlugin, then an FTP server. FileTransfer drives the run,
 * updates the shared TransferStatus, OriTransferStatus and TransferProgress fields, and picks the
 * FTP path from bIntegrityRetry and bOverrideTransfer. The FTP retry helpers share the ftpClnt
 * connection and reconnect through ConnectHSFTP when it is down. They call themselves with an
 * attempt count until an upload succeeds, BackupProgressStatus reads "Cancel", or FTPFileRetry
 * attempts are used up. RetryIntegrityFailedFiles also compares the server's size with the
 * expected prepared size and deletes an oversized copy before trying again.
 */
using Dart.Ftp;
using Delimon.Win32.IO;
using Microsoft.Win32;
using rbTransferPlugins;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xceed.Compression;
using Xceed.FileSystem;

namespace VelreVel
{
    public partial class SessionTransferLibrary
    {
        #region Vairables
        #region RBClient

        #endregion
        #region S3 Class

        #endregion
        #region Google Drive
        #endregion
        #region FTP Transfer
        #endregion
        #region BAckup Session
        #endregion

        // RB PE 14 - Added variables to set the retry for file

        /// <summary>
        /// Maximum FTP file transfer retry
        /// </summary>
        #region DO NOT RE-WRITE - OneDrive Files transfer from OneDrive to Backup Server
        #endregion

        #region Private
        #endregion
        #region RESTORE
        #endregion
        #region Public
        private static string strLog;
        #endregion
        #endregion Variables
        #region Functions File & Folder

        #region FileTransfer
        #region Transfer File to Server
        /// <summary>
        /// Retry transferring a file to the server
        /// </summary>
        private bool RetryTransferFiletoServer(string sFile, string sSubFolder, string sDestFileName, int Throttle, int Timeout, string sOrgFilename, Int64 FTPFileRetry_Value = 0)
        {
            // A cancelled session stops here, before any wait, connection check or upload. The
            // caller gets false, and a recursive caller passes that false on up the chain.
            if (this.BackupProgressStatus == "Cancel")
            {
                return false;
            }

            // Starts as true, so a Put that returns without throwing counts as success. Only a
            // failed reconnect or an exhausted retry in the catch sets it to false.
            bool functionReturnValue = true;
            // Everything below, from the wait to the Put, sits in one try, so a failure at any
            // step goes to the retry logic in the catch.
            try
            {
                // FTPFileRetry_Value is the number of attempts made before this call: 0 on the
                // first call, and the recursive retry below passes its own count along, so the
                // nested attempt logs "2 out of N" and so on.
                FTPFileRetry_Value += 1;

                // FTPFileRetryAfter is in seconds, and every attempt waits this long first, the
                // very first one included. For example, a value of 5 sleeps 5000 ms on the calling
                // thread before the upload starts.
                if (this.FTPFileRetryAfter > 0)
                {
                    System.Threading.Thread.Sleep(this.FTPFileRetryAfter * 1000);
                }

                // After the increment the count is 1 on a first call, so a first attempt is logged
                // as "1 out of N" as well.
                if ((FTPFileRetry_Value > 0))
                {
                    // The logged count is capped at mlngFTPFileRetry. With mlngFTPFileRetry at 3
                    // and a count of 4, the line reads "3 out of 3", not "4 out of 3". The limit
                    // that stops the retries is FTPFileRetry, checked in the catch, and
                    // RetryIntegrityFailedFiles can overwrite mlngFTPFileRetry.
                    if ((FTPFileRetry_Value) > this.mlngFTPFileRetry)
                    {
                        WriteLogFile("Retry Transfer: " + this.mlngFTPFileRetry.ToString() + " out of " + this.mlngFTPFileRetry.ToString() + "  for File = " + sOrgFilename.ToString(), 3, 1, 0, "");
                    }
                    else
                    {
                        WriteLogFile("Retry Transfer: " + FTPFileRetry_Value.ToString() + " out of " + this.mlngFTPFileRetry.ToString() + "  for File = " + sOrgFilename.ToString(), 3, 1, 0, "");
                    }
                }


                // A strNpLog of "True" or "Trans" turns on the step-by-step trace lines in this
                // file. Any other value skips them, but the retry count and disconnect lines are
                // still written.
                if (this.strNpLog == "True" || this.strNpLog == "Trans")
                {
                    WriteLogFile("Calling RetryTransferFiletoServer().", 0, 1, 0, "");
                }

                // With a live connection the upload goes straight to Put on the shared ftpClnt.
                // Otherwise the else branch tries one reconnect first.
                if (this.ftpClnt.Connected == true)
                {
                    try
                    {
                        // The Progress, Error and StateChanged handlers are attached before Put,
                        // so the transfer reports through them. An exception while attaching is
                        // swallowed so that it cannot stop the upload.
                        this.ftpClnt.Progress += this.ftp_Progress;
                        this.ftpClnt.Error += this.ftp_Error;
                        this.ftpClnt.Connection.StateChanged += this.ftp_Connection_StateChanged;
                    }
                    catch (Exception ex)
                    {
                    }

                    if (this.strNpLog == "True" || this.strNpLog == "Trans")
                    {
                        WriteLogFile("Ftp connected.", 0, 1, 0, "");
                        // DoCheckRestart is called only when tracing is on, and here its result is
                        // only written to the log.
                        WriteLogFile("RetryTransferFiletoServer(). --> Restart Supported : " + this.DoCheckRestart().ToString(), 0, 1, 0, "");
                    }

                    if (this.strNpLog == "True" || this.strNpLog == "Trans")
                    {
                        WriteLogFile("RetryTransferFiletoServer step 1.", 0, 1, 0, "");
                        // These trace lines record the local source, the target subfolder, the
                        // remote name and the passive-mode flag as this attempt sees them.
                        WriteLogFile("RetryTransferFiletoServer(). --> sFile : " + sFile, 0, 1, 0, "");
                        WriteLogFile("RetryTransferFiletoServer(). --> sSubFolder : " + sSubFolder, 0, 1, 0, "");
                        WriteLogFile("RetryTransferFiletoServer(). --> sDestFileName : " + sDestFileName, 0, 1, 0, "");
                        WriteLogFile("RetryTransferFiletoServer(). --> bUsePassive : " + this.bUsePassive.ToString(), 0, 1, 0, "");
                    }
                    // Put throws on failure, and that exception goes to the outer catch, which
                    // decides whether to retry. The remote path is the FTP directory combined with
                    // sSubFolder by AppendFS, followed by sDestFileName.
                    this.ftpClnt.Put(sFile, AppendFS(this.sFTPDirectory, sSubFolder) + sDestFileName);
                    if (this.strNpLog == "True" || this.strNpLog == "Trans")
                    {
                        WriteLogFile("RetryTransferFiletoServer step 2.", 0, 1, 0, "");
                    }
                }
                else
                {
                    // These two disconnect lines are written whatever the trace setting is, so
                    // every reconnect attempt leaves a record.
                    WriteLogFile("RetryTransferFiletoServer(). --> Ftp is disconnected.", 3, 1, 0, "");
                    WriteLogFile("RetryTransferFiletoServer(). --> Trying to reconnect ftp.", 3, 1, 0, "");

                    // Reconnects through ConnectHSFTP before a single Put. If reconnecting fails,
                    // nothing is thrown and no file was sent, so the method answers false.
                    if (this.ConnectHSFTP() == true)
                    {
                        try
                        {
                            // The handlers are attached again after reconnecting and before the
                            // Put, with errors ignored just as in the connected branch.
                            this.ftpClnt.Progress += this.ftp_Progress;
                            this.ftpClnt.Error += this.ftp_Error;
                            this.ftpClnt.Connection.StateChanged += this.ftp_Connection_StateChanged;
                        }
                        catch (Exception ex)
                        {
                        }

                        if (this.strNpLog == "True" || this.strNpLog == "Trans")
                        {
                            WriteLogFile("RetryTransferFiletoServer(). --> Ftp is re-connected.", 0, 1, 0, "");
                            // This branch logs the stored bRestartSupported flag, while the
                            // connected branch calls DoCheckRestart.
                            WriteLogFile("RetryTransferFiletoServer(). --> Restart Supported : " + this.bRestartSupported.ToString(), 0, 1, 0, "");
                        }

                        // A Put failure here also goes to the outer catch, which can start a retry
                        // with the current count.
                        this.ftpClnt.Put(sFile, AppendFS(this.sFTPDirectory, sSubFolder) + sDestFileName);

                    }
                    else
                    {
                        // A failed reconnect ends this call with false and no recursive retry,
                        // even if attempts remain. The source path is logged to show which file
                        // was skipped.
                        WriteLogFile("RetryTransferFiletoServer(). --> Re-try failed.", 0, 1, 0, "");
                        functionReturnValue = false;
                        WriteLogFile("RetryTransferFiletoServer(). File : " + sFile.ToString(), 0, 1, 0, "");
                    }
                }

            }
            catch (Exception Excep)
            {

                // Cancellation is checked again before retrying, so a cancel that arrives during
                // Put ends the chain at once. Example with FTPFileRetry at 3: the first call's
                // count 1 fails and recurses, count 2 fails and recurses, then count 3 fails and 3
                // < 3 is false. False then returns up through all three calls, after three Put
                // attempts.
                if (this.BackupProgressStatus == "Cancel")
                {
                    return false;
                }

                // Retries continue while the attempt count is below FTPFileRetry. Recursion stops
                // when a Put succeeds, the session is cancelled, or FTPFileRetry attempts have
                // been made.
                if (FTPFileRetry_Value < this.FTPFileRetry)
                {
                    // The nested retry runs before the message checks below. The decrements and
                    // Logout calls therefore happen after that retry has already finished. The
                    // nested call's answer is this call's answer.
                    functionReturnValue = this.RetryTransferFiletoServer(sFile, sSubFolder, sDestFileName, Throttle, Timeout, sOrgFilename, FTPFileRetry_Value);
                    // These substring checks look at the exception from this call's own Put or
                    // reconnect, not the nested one. The three connection-loss messages call
                    // Logout. "Request: PASV" sends a PASV command on ftpClnt. A message that
                    // matches none of them only adds a log line.
                    if (Excep.Message.ToString().Contains("150 Opening Binary mode data connection"))
                    {
                        FTPFileRetry_Value -= 1;
                    }
                    else if (Excep.Message.ToString().Contains("Control connection unexpectedly closed"))
                    {
                        FTPFileRetry_Value -= 1;
                        // Logout runs on the shared client after the nested retry has returned, so
                        // it affects the connection state seen by the next upload.
                        this.Logout();
                    }
                    else if (Excep.Message.ToString().Contains("A connection attempt failed"))
                    {
                        FTPFileRetry_Value -= 1;
                        this.Logout();
                    }
                    else if (Excep.Message.ToString().Contains("An existing connection was forcibly closed"))
                    {
                        FTPFileRetry_Value -= 1;
                        this.Logout();
                    }
                    else if (Excep.Message.ToString().Contains("Request: PASV"))
                    {
                        // Send issues the raw PASV command on the existing control connection.
                        Dart.Ftp.Response res1 = ftpClnt.Send("PASV");
                        FTPFileRetry_Value -= 1;
                    }
                    else
                    {
                        // Unmatched messages log the attempt count again, capped the same way as
                        // at the start of the call.
                        if ((FTPFileRetry_Value > 0))
                        {
                            if ((FTPFileRetry_Value) > this.mlngFTPFileRetry)
                            {
                                WriteLogFile("Retry Transfer: " + this.mlngFTPFileRetry.ToString() + " out of " + this.mlngFTPFileRetry.ToString() + "  for File = " + sOrgFilename.ToString(), 3, 0, 0, "");
                            }
                            else
                            {
                                WriteLogFile("Retry Transfer: " + FTPFileRetry_Value.ToString() + " out of " + this.mlngFTPFileRetry.ToString() + "  for File = " + sOrgFilename.ToString(), 3, 0, 0, "");
                            }
                        }
                    }
                }
                else
                {
                    // The last allowed attempt failed, so this call answers false, and so do the
                    // calls above it. The branches below repeat the cleanup without calling again.
                    functionReturnValue = false;

                    // This is the same message handling as in the retry branch, applied after the
                    // final allowed attempt and followed by no further call.
                    if (Excep.Message.ToString().Contains("150 Opening Binary mode data connection"))
                    {
                        FTPFileRetry_Value -= 1;
                    }
                    else if (Excep.Message.ToString().Contains("Control connection unexpectedly closed"))
                    {
                        FTPFileRetry_Value -= 1;
                        this.Logout();
                    }
                    else if (Excep.Message.ToString().Contains("A connection attempt failed"))
                    {
                        FTPFileRetry_Value -= 1;
                        this.Logout();
                    }
                    else if (Excep.Message.ToString().Contains("An existing connection was forcibly closed"))
                    {
                        FTPFileRetry_Value -= 1;
                        this.Logout();
                    }
                    else if (Excep.Message.ToString().Contains("Request: PASV"))
                    {
                        FTPFileRetry_Value -= 1;
                        // In this branch the counter is decremented before PASV is sent, the
                        // reverse of the order in the retry branch.
                        Dart.Ftp.Response res1 = ftpClnt.Send("PASV");

                    }
                    else
                    {
                        // For messages with no special handling, the final attempt number is
                        // logged, capped at mlngFTPFileRetry as above.
                        if ((FTPFileRetry_Value > 0))
                        {
                            if ((FTPFileRetry_Value) > this.mlngFTPFileRetry)
                            {
                                WriteLogFile("Retry Transfer: " + this.mlngFTPFileRetry.ToString() + " out of " + this.mlngFTPFileRetry.ToString() + "  for File = " + sOrgFilename.ToString(), 0, 0, 0, "");
                            }
                            else
                            {
                                WriteLogFile("Retry Transfer: " + FTPFileRetry_Value.ToString() + " out of " + this.mlngFTPFileRetry.ToString() + "  for File = " + sOrgFilename.ToString(), 0, 0, 0, "");
                            }
                        }
                    }
                }

            }

            // Returns true when a Put completed without throwing, in this call or in a nested
            // retry. Returns false on cancel, a failed reconnect or exhausted attempts.
            return functionReturnValue;
        }

        /// <summary>
        /// Upload a file to FTP stream and  assigns the status of the transfer to the helper class
        /// </summary>
        /// <param name="sSourcePath">Source path of file</param>
        /// <param name="sSubFolder">Destination directory</param>
        /// <param name="sDestFileName">Name of the file to transfer</param>
        /// <param name="sOrgFilename">Original name of the file to transfer</param>
        /// <param name="lngTraPrepSize">The size of the encrypted/compressed file to transfer. This will be used to check the integrity of the destination file</param>
        /// <param name="bIntegrityRetry">Whether to perform a check for the integrity of the destination file</param>
        /// <param name="lngTraOrigSize">The size of the raw file to transfer</param>
        /// <returns>True if the transfer completed successfully, False otherwise</returns>
        private bool FileTransfer(string sSourcePath, string sSubFolder, string sDestFileName, string sOrgFilename, long lngTraPrepSize, Boolean bIntegrityRetry, long lngTraOrigSize = 0)
        {
            // The first block logs this file's inputs. The second logs TransferStatus as left by
            // the previous file, before it is reset.
            if (this.strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling FileTransfer().", 0, 1, 0, "");
                WriteLogFile("FileTransfer(). --> sSourcePath : " + sSourcePath, 0, 1, 0, "");
                WriteLogFile("FileTransfer(). --> sSubFolder : " + sSubFolder, 0, 1, 0, "");
                WriteLogFile("FileTransfer(). --> sDestFileName : " + sDestFileName, 0, 1, 0, "");
            }
            if (this.strNpLog == "True" || this.strNpLog == "Trans")
            {
                WriteLogFile("FileTransfer(). --> TransferStatus : " + TransferStatus, 0, 1, 0, "");
            }
            // TransferStatus, OriTransferStatus and TransferProgress are shared fields that are
            // overwritten for each file. Their values before this line describe the previous
            // transfer.
            TransferStatus = "Started";
            OriTransferStatus = "Started";
            TransferProgress = 0;

            // Starts as false and is set only by the FTP step or the outer catch. Whether a cloud
            // upload succeeded is logged, not returned, unless an exception escapes a cloud block
            // into the outer catch.
            bool functionReturnValue = false;

            try
            {
                TransferStatus = "Running";
                OriTransferStatus = "Running";

                if (this.strNpLog == "True" || this.strNpLog == "Trans")
                {
                    WriteLogFile("FileTransfer(). --> TransferStatus : " + TransferStatus, 0, 1, 0, "");
                }

                #region "Code to transfer to cloud platform"
                // Both IDs are cleared for each file, so a value left from an earlier upload
                // cannot be mistaken for this file's result. The Google branch treats a non-empty
                // ID as success.
                GoogleDriveFileID = "";
                OneDriveFileID = "";


                // Each cloud target is tested with its own flag, so several can run for one file,
                // one after another, before the FTP step.
                if (IsS3Transfer == true)
                {
                    if (this.strNpLog == "True" || this.strNpLog == "Trans")
                    {
                        WriteLogFile("FileTransfer() S3 Start: " + sOrgFilename.ToString(), 0, 1, 0, "");
                    }

                    // These plugin settings are assigned through the rbTransferPlugin type, not
                    // through the instance created below. They are therefore in place before
                    // construction and apply to every instance.
                    rbTransferPlugin.ClientVersion = strVersion;
                    rbTransferPlugin.DebugLog = strLog;
                    rbTransferPlugin.BackupLog = this.BackupLogPath;
                    rbTransferPlugin.SessionLog = strLog;
                    rbTransferPlugin.LogLevel = this.LogLevel;
                    rbTransferPlugin.LogSize = this.ST_LogSize;

                    rbTransferPlugin.rbAWSAccessKey = SessionTransferLibrary.rbAWSAccessKey; 
                    rbTransferPlugin.rbAWSSecretKey = SessionTransferLibrary.rbAWSSecretKey;
                    rbTransferPlugin.rbAWSRegionEndpoint = SessionTransferLibrary.rbAWSRegionEndpoint;
                    rbTransferPlugin.rbAWSBucketName = SessionTransferLibrary.rbAWSBucketName;
                    rbTransferPlugin.FtpUsernName = SessionTransferLibrary.FtpUsernName;

                    // A new plugin instance is created for each file and each target. The
                    // credentials it uses were set on the type just above.
                    rbTransferPlugin clsrbTransferPlugin = new rbTransferPlugin();
                    bool IsUploadSuccessfull = false;
                    try
                    {
                        // The S3 helper answers a bool. The stored-size and integrity lines are
                        // written only when it answers true.
                        IsUploadSuccessfull = clsrbTransferPlugin.TransferUtilityUploadFileToAwsS3(sDestFileName, sSourcePath, sSubFolder,sOrgFilename);
                        if (IsUploadSuccessfull == true)
                        {
                            // IsWasabiTransfer only changes the provider name in the log text. The
                            // upload call is the same for both.
                            if (SessionTransferLibrary.IsWasabiTransfer == true)
                            {
                                WriteLogFile("STORED SIZE: " + sOrgFilename.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes) To Wasabi", 2, 0, 0, "");
                                // When the file came from OneDrive, sOneDriveDownloadFileText is
                                // appended to the integrity line.
                                if(IsOneDriveDownloadFile == true)
                                    WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFilename.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes) To Wasabi" + this.sOneDriveDownloadFileText, 1, 0, 0, "");
                                else
                                    WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFilename.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes) To Wasabi", 1, 0, 0, "");
                            }
                            else
                            {
                                WriteLogFile("STORED SIZE: " + sOrgFilename.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes) To Amazon S3", 2, 0, 0, "");
                                if (IsOneDriveDownloadFile == true)
                                    WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFilename.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes) To Amazon S3" + this.sOneDriveDownloadFileText, 1, 0, 0, "");
                                else
                                    WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFilename.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes) To Amazon S3", 1, 0, 0, "");
                            }
                        }
                        // The upload status trace is written for both true and false results, but
                        // not when the upload threw.
                        if (this.strNpLog == "True" || this.strNpLog == "Trans")
                        {
                            WriteLogFile("FileTransfer() S3 Upload Status: " + IsUploadSuccessfull.ToString(), 0, 1, 0, "");
                        }
                    }
                    catch (Exception EXSEC)
                    { }
                    
                    // The end trace line is written even if the upload threw, because the catch
                    // above lets execution carry on.
                    if (this.strNpLog == "True" || this.strNpLog == "Trans")
                    {
                        WriteLogFile("FileTransfer() S3 End: " + sOrgFilename.ToString(), 0, 1, 0, "");
                    }
                }

                if (IsGoogleDriveTransfer == true)
                {
                    if (this.strNpLog == "True" || this.strNpLog == "Trans")
                    {
                        WriteLogFile("FileTransfer() Google Start: " + sOrgFilename.ToString(), 0, 1, 0, "");
                    }

                    rbTransferPlugin.ClientVersion = strVersion;
                    rbTransferPlugin.DebugLog = strLog;
                    rbTransferPlugin.BackupLog = this.BackupLogPath;
                    rbTransferPlugin.SessionLog = strLog;
                    rbTransferPlugin.LogLevel = this.LogLevel;
                    rbTransferPlugin.LogSize = this.ST_LogSize;
                    // Beyond the shared log settings, Google Drive needs only the
                    // GoogleDriveJasonName setting.
                    rbTransferPlugin.GoogleDriveJasonName = SessionTransferLibrary.GoogleDriveJasonName;
                    rbTransferPlugin clsrbTransferPlugin = new rbTransferPlugin();

                    // The folder ID starts empty, so an exception from the lookup leaves no ID and
                    // no upload is tried.
                    string parentFolderId = "";
                    try
                    {
                        // The folder named sSubFolder is looked up under GoogleDriveRootFolderID.
                        // A null or empty ID means it was not found, and the folder is then
                        // created under that root.
                        parentFolderId = clsrbTransferPlugin.GoogleDriveCheckFileOrFolderExists(sSubFolder, true, SessionTransferLibrary.GoogleDriveRootFolderID);
                        if(string.IsNullOrEmpty(parentFolderId))
                            parentFolderId = clsrbTransferPlugin.GoogleDriveCreateFolder(sSubFolder, SessionTransferLibrary.GoogleDriveRootFolderID);

                        // The returned file ID goes into the static GoogleDriveFileID, and a
                        // non-empty ID is the only success test in this branch.
                        SessionTransferLibrary.GoogleDriveFileID = clsrbTransferPlugin.UploadFileToGoogleDrive(parentFolderId, sDestFileName, sSourcePath,sOrgFilename);
                        if (!string.IsNullOrEmpty(SessionTransferLibrary.GoogleDriveFileID))
                        {
                            WriteLogFile("STORED SIZE: " + sOrgFilename.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes) To Google Drive", 2, 0, 0, "");
                            if (IsOneDriveDownloadFile == true)
                                WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFilename.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes) To Google Drive" + this.sOneDriveDownloadFileText, 1, 0, 0, "");
                            else
                                WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFilename.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes) To Google Drive", 1, 0, 0, "");
                        }

                        if (this.strNpLog == "True" || this.strNpLog == "Trans")
                        {
                            WriteLogFile("FileTransfer() Google Upload Status: " + SessionTransferLibrary.GoogleDriveFileID.ToString(), 0, 1, 0, "");
                        }

                    }
                    catch (Exception Exx)
                    {
                        // A Google failure is logged here and does not stop the Dropbox or FTP
                        // steps.
                        WriteLogFile("Excp(FileTransfer()) Google. Ex -- " + Exx.Message.ToString(), 0, 1, 0, "");
                    }

                    if (this.strNpLog == "True" || this.strNpLog == "Trans")
                    {
                        WriteLogFile("FileTransfer() Google End: " + sOrgFilename.ToString(), 0, 1, 0, "");
                    }
                }

                if (IsDropboxTransfer == true)
                {
                    if (this.strNpLog == "True" || this.strNpLog == "Trans")
                    {
                        WriteLogFile("FileTransfer() Dropbox Start: " + sOrgFilename.ToString(), 0, 1, 0, "");
                    }

                    rbTransferPlugin.ClientVersion = strVersion;
                    rbTransferPlugin.DebugLog = strLog;
                    rbTransferPlugin.BackupLog = this.BackupLogPath;
                    rbTransferPlugin.SessionLog = strLog;
                    rbTransferPlugin.LogLevel = this.LogLevel;
                    rbTransferPlugin.LogSize = this.ST_LogSize;

                    // The Dropbox credentials, tokens, retry count and chunk size are copied from
                    // this class's static values onto the plugin type before the instance is
                    // created.
                    rbTransferPlugin.Dropbox_AccessKey = SessionTransferLibrary.Dropbox_AccessKey;
                    rbTransferPlugin.Dropbox_SecretKey = SessionTransferLibrary.Dropbox_SecretKey;
                    rbTransferPlugin.Dropbox_RedirectUri = SessionTransferLibrary.Dropbox_RedirectUri;
                    rbTransferPlugin.Dropbox_RefreshToken = SessionTransferLibrary.Dropbox_RefreshToken;
                    rbTransferPlugin.Dropbox_AccessToken = SessionTransferLibrary.Dropbox_AccessToken;
                    rbTransferPlugin.Dropbox_RetryCount = SessionTransferLibrary.Dropbox_RetryCount;
                    rbTransferPlugin.Dropbox_ChunkSize = SessionTransferLibrary.Dropbox_ChunkSize;

                    rbTransferPlugin clsrbTransferPlugin = new rbTransferPlugin();
                    bool IsUploadSuccessfull = false;
                    try
                    {
                        // The upload counts as done once the task has run to its end and answered
                        // true. A faulted task throws here and goes to the catch below.
                        Task<bool> tskHandler = clsrbTransferPlugin.UploadFileToDropboxAsync(sSubFolder, sSourcePath.ToString(), sOrgFilename);
                        if (tskHandler.GetAwaiter().GetResult())
                        {
                            IsUploadSuccessfull = true;
                        }

                        // Only a task that answered true leads to the stored-size and integrity
                        // lines. A false result is seen only in the trace line below.
                        if (IsUploadSuccessfull == true)
                        {
                            WriteLogFile("STORED SIZE: " + sOrgFilename.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes) To Dropbox", 2, 0, 0, "");
                            if (IsOneDriveDownloadFile == true)
                                WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFilename.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes) To Dropbox" + this.sOneDriveDownloadFileText, 1, 0, 0, "");
                            else
                                WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFilename.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes) To Dropbox", 1, 0, 0, "");
                        }
                        if (this.strNpLog == "True" || this.strNpLog == "Trans")
                        {
                            WriteLogFile("FileTransfer() Dropbox Upload Status: " + IsUploadSuccessfull.ToString(), 0, 1, 0, "");
                        }
                    }
                    catch (Exception EXSEC)
                    {
                        // Dropbox exceptions, including a faulted upload task, are logged here and
                        // do not stop the FTP step.
                        WriteLogFile("Excp(FileTransfer()) Dropbox. Ex -- " + EXSEC.Message.ToString(), 0, 1, 0, "");
                    }

                    if (this.strNpLog == "True" || this.strNpLog == "Trans")
                    {
                        WriteLogFile("FileTransfer() Dropbox End: " + sOrgFilename.ToString(), 0, 1, 0, "");
                    }
                }
                #endregion

                if (IsOneDriveTransfer == true)
                {
                }

                // bTransferwithOldClient is reset to false here, so the first branch below never
                // runs. The caller's bIntegrityRetry picks the integrity-retry branch, which uses
                // the old client when bOverrideTransfer is off.
                TransferProgress = 10;
                this.bTransferwithOldClient = false;
                if (this.bTransferwithOldClient)
                {
                    // It is an integrity retry. We must use the old client
                    if (this.RetryIntegrityFailedFileswithOldClient(sSourcePath, sSubFolder, sDestFileName, Throttle, Timeout, sOrgFilename, lngTraPrepSize))
                    {
                        functionReturnValue = true;
                    }
                    else
                    {
                        functionReturnValue = false;
                    }
                }
                else if (bIntegrityRetry)
                {
                    // With bOverrideTransfer on, RetryIntegrityFailedFiles re-uploads and checks
                    // the size. Otherwise bTransferwithOldClient is set and
                    // RetryIntegrityFailedFileswithOldClient is used.
                    if (this.bOverrideTransfer)
                    {
                        // Atomatically use the builtin client
                        if (RetryIntegrityFailedFiles(sSourcePath, sSubFolder, sDestFileName, Throttle, Timeout, sOrgFilename, lngTraPrepSize))
                        {
                            functionReturnValue = true;
                        }
                        else
                        {
                            functionReturnValue = false;
                        }
                    }
                    else
                    {
                        // Integrity issue, let's switch to the old client
                        this.bTransferwithOldClient = true;
                        // bTransferwithOldClient stays true after this call until the next
                        // FileTransfer call sets it back to false before choosing a branch.
                        if (this.RetryIntegrityFailedFileswithOldClient(sSourcePath, sSubFolder, sDestFileName, Throttle, Timeout, sOrgFilename, lngTraPrepSize))
                        {
                            functionReturnValue = true;
                        }
                        else
                        {
                            functionReturnValue = false;
                        }
                    }
                }
                else
                {
                    // Classic retry
                    if (this.TransferFiletoServer(sSourcePath, sSubFolder, sDestFileName, Throttle, Timeout, sOrgFilename, lngTraPrepSize))
                    {
                        // When no integrity retry is asked for, TransferFiletoServer handles the
                        // FTP upload, and its bool becomes this method's answer.
                        functionReturnValue = true;
                    }
                    else
                    {
                        functionReturnValue = false;
                    }
                }

                // The status passes through Running at 90 and ends as Completed at 100, whether
                // the FTP helper answered true or false. Only an exception reaching the catch
                // below sets Error.
                TransferStatus = "Running";
                OriTransferStatus = "Running";
                TransferProgress = 90;

                if (this.strNpLog == "True" || this.strNpLog == "Trans")
                {
                    WriteLogFile("FileTransfer(). --> TransferStatus : " + TransferStatus, 0, 1, 0, "");
                }

                OriTransferStatus = "Completed";
                TransferStatus = "Completed";
                TransferProgress = 100;
                if (this.strNpLog == "True" || this.strNpLog == "Trans")
                {
                    WriteLogFile("FileTransfer(). --> TransferStatus : " + TransferStatus, 0, 1, 0, "");
                }
            }
            catch (Exception Excep)
            {
                // The catch resets progress to 0, stores the message in TransferError, and logs
                // the three path arguments for diagnosis.
                TransferStatus = "Error";
                OriTransferStatus = "Error";
                TransferProgress = 0;

                functionReturnValue = false;

                TransferError = Excep.Message.ToString();

                WriteLogFile("Excp(FileTransfer()). Ex -- " + Excep.Message.ToString(), 0, 1, 0, "");
                WriteLogFile("FileTransfer(). --> Source Path : " + sSourcePath, 0, 1, 0, "");
                WriteLogFile("FileTransfer(). --> Sub Folder : " + sSubFolder, 0, 1, 0, "");
                WriteLogFile("FileTransfer(). --> Dest. FileName : " + sDestFileName, 0, 1, 0, "");
            }
            // The answer is the FTP helper's result, or false after an exception.
            return functionReturnValue;
        }
        #endregion
        #endregion
        #region Integrity Retry

        // Retry FTP upload after an integrity failure
        private bool RetryIntegrityFailedFiles(string sFile, string sSubFolder, string sDestFileName, int Throttle, int Timeout, string sOrgFilename, long lngTraPrepSize, long FTPFileRetry_Value = 0)
        {
            // FTPFileRetry_Value is the number of attempts made before this call: 0 on the first
            // call, and each recursive retry below passes its own count along.
            bool functionReturnValue = true;
            try
            {
                // Cancellation is checked first, before the retry settings are changed or any wait
                // happens.
                if (this.BackupProgressStatus == "Cancel")
                {
                    return false;
                }

                // A positive intIntegrityMaxRetry replaces mlngFTPFileRetry, the denominator in
                // the "out of" log lines here and in RetryTransferFiletoServer. The stop limit
                // stays FTPFileRetry. Example: with intIntegrityMaxRetry 5 and FTPFileRetry 3, the
                // log shows "1 out of 5", yet the third failed attempt ends the chain.
                if (this.intIntegrityMaxRetry > 0)
                {
                    mlngFTPFileRetry = intIntegrityMaxRetry;
                }

                FTPFileRetry_Value += 1;

                // This is the same wait as in RetryTransferFiletoServer: FTPFileRetryAfter seconds
                // before every attempt, the first one included.
                if (this.FTPFileRetryAfter > 0)
                {
                    System.Threading.Thread.Sleep(this.FTPFileRetryAfter * 1000);
                }

                if (FTPFileRetry_Value > 0)
                {
                    // The count in the log is capped at mlngFTPFileRetry, as in
                    // RetryTransferFiletoServer.
                    if (FTPFileRetry_Value > this.mlngFTPFileRetry)
                    {
                        WriteLogFile("Retry Transfer: " + this.mlngFTPFileRetry.ToString() + " out of " + this.mlngFTPFileRetry.ToString() + "  for File = " + sOrgFilename.ToString(), 3, 1, 0, "");
                    }
                    else
                    {
                        WriteLogFile("Retry Transfer: " + FTPFileRetry_Value.ToString() + " out of " + this.mlngFTPFileRetry.ToString() + "  for File = " + sOrgFilename.ToString(), 3, 1, 0, "");
                    }
                }
                if (this.strNpLog == "True" || this.strNpLog == "Trans")
                {
                    WriteLogFile("Calling RetryIntegrityFailedFiles().", 0, 1, 0, "");
                }
                // When connected, the file is uploaded and checked straight away. Otherwise the
                // else branch tries one ConnectHSFTP first.
                if (this.ftpClnt.Connected == true)
                {
                    try
                    {
                        // The handlers are attached before the Put, and errors while attaching are
                        // ignored.
                        this.ftpClnt.Progress += this.ftp_Progress;
                        this.ftpClnt.Error += this.ftp_Error;
                        this.ftpClnt.Connection.StateChanged += this.ftp_Connection_StateChanged;
                    }
                    catch (Exception ex)
                    {
                    }
                    if (this.strNpLog == "True" || this.strNpLog == "Trans")
                    {
                        WriteLogFile("Ftp connected.", 0, 1, 0, "");
                        WriteLogFile("RetryIntegrityFailedFiles(). --> Restart Supported : " + this.DoCheckRestart().ToString(), 0, 1, 0, "");
                    }
                    if (this.strNpLog == "True" || this.strNpLog == "Trans")
                    {
                        WriteLogFile("RetryIntegrityFailedFiles step 1.", 0, 1, 0, "");
                        WriteLogFile("RetryIntegrityFailedFiles(). --> sFile : " + sFile, 0, 1, 0, "");
                        WriteLogFile("RetryIntegrityFailedFiles(). --> sSubFolder : " + sSubFolder, 0, 1, 0, "");
                        WriteLogFile("RetryIntegrityFailedFiles(). --> sDestFileName : " + sDestFileName, 0, 1, 0, "");
                        WriteLogFile("RetryIntegrityFailedFiles(). --> bUsePassive : " + this.bUsePassive.ToString(), 0, 1, 0, "");
                    }

                    // The whole file is sent again with Put, and the size check below decides
                    // whether this attempt counts.
                    this.ftpClnt.Put(sFile, AppendFS(this.sFTPDirectory, sSubFolder) + sDestFileName);

                    // Verify that the size is now matching
                    long OrigSize = 0;
                    // VerifyServer gets the same remote path that Put used, and its answer is
                    // compared with lngTraPrepSize, the expected size of the prepared file.
                    OrigSize = this.VerifyServer((AppendFS(this.sFTPDirectory, sSubFolder) + sDestFileName), 0);
                    // Equal sizes leave functionReturnValue at true. Example: with lngTraPrepSize
                    // at 1000, a server size of 1000 passes. A size of 1200 deletes the remote
                    // copy and retries, and a size of 800 retries without deleting.
                    if (OrigSize != lngTraPrepSize)
                    {
                        if (OrigSize > lngTraPrepSize)
                        {
                            // If the file is bigger, then something is wrong. The whole file should have been transferred fine. Delete the file and try again.
                            try
                            {
                                if (this.ftpClnt.Connected)
                                {
                                    this.ftpClnt.Delete((AppendFS(this.sFTPDirectory, sSubFolder) + sDestFileName)); //To Delete The file
                                }
                                else
                                {
                                    // If the connection dropped, one reconnect is tried for the
                                    // delete. If that fails, the oversized file stays, and the
                                    // retry below still runs.
                                    if (this.ConnectHSFTP())
                                    {
                                        this.ftpClnt.Delete((AppendFS(this.sFTPDirectory, sSubFolder) + sDestFileName)); //To Delete The file
                                    }
                                }
                            }
                            catch (Exception Excep)
                            {
                                // doesn't matter if the file is not there
                            }
                        }
                        // A size mismatch leads to a recursive retry that gets this call's count,
                        // until FTPFileRetry attempts have been made. The nested result is this
                        // call's answer, and false once the attempts are used up.
                        if (FTPFileRetry_Value < this.FTPFileRetry)
                            functionReturnValue = this.RetryIntegrityFailedFiles(sFile, sSubFolder, sDestFileName, Throttle, Timeout, sOrgFilename, lngTraPrepSize, FTPFileRetry_Value); // Recursively call itself until either everything works out or it will fail in all leaf
                        else
                            functionReturnValue = false;
                    }
                    if (this.strNpLog == "True" || this.strNpLog == "Trans")
                    {
                        WriteLogFile("RetryIntegrityFailedFiles step 2.", 0, 1, 0, "");
                    }
                }
                else
                {
                    WriteLogFile("RetryIntegrityFailedFiles(). --> Ftp is disconnected.", 3, 1, 0, "");
                    WriteLogFile("RetryIntegrityFailedFiles(). --> Trying to reconnect ftp.", 3, 1, 0, "");

                    // The disconnected branch repeats the upload, size check, delete and retry
                    // after a single ConnectHSFTP attempt.
                    if (this.ConnectHSFTP() == true)
                    {
                        try
                        {
                            this.ftpClnt.Progress += this.ftp_Progress;
                            this.ftpClnt.Error += this.ftp_Error;
                            this.ftpClnt.Connection.StateChanged += this.ftp_Connection_StateChanged;
                        }
                        catch (Exception ex)
                        {
                        }
                        if (this.strNpLog == "True" || this.strNpLog == "Trans")
                        {
                            WriteLogFile("RetryIntegrityFailedFiles(). --> Ftp is re-connected.", 0, 1, 0, "");
                            WriteLogFile("RetryIntegrityFailedFiles(). --> Restart Supported : " + this.bRestartSupported.ToString(), 0, 1, 0, "");
                        }
                        // A Put or size-check failure here goes to the outer catch, just as in the
                        // connected branch.
                        this.ftpClnt.Put(sFile, AppendFS(this.sFTPDirectory, sSubFolder) + sDestFileName);

                        // Verify that the size is now matching
                        long IcdOrigSize = 0;
                        // This is the same size check as in the connected branch, run on the
                        // reconnected session.
                        IcdOrigSize = this.VerifyServer((AppendFS(this.sFTPDirectory, sSubFolder) + sDestFileName), 0);
                        if (IcdOrigSize != lngTraPrepSize)
                        {
                            if (IcdOrigSize > lngTraPrepSize)
                            {
                                // If the file is bigger, then something is wrong. The whole file should have been transferred fine. Delete the file and try again.
                                try
                                {
                                    if (this.ftpClnt.Connected)
                                    {
                                        this.ftpClnt.Delete((AppendFS(this.sFTPDirectory, sSubFolder) + sDestFileName)); //To Delete The file
                                    }
                                    else
                                    {
                                        if (this.ConnectHSFTP())
                                        {
                                            this.ftpClnt.Delete((AppendFS(this.sFTPDirectory, sSubFolder) + sDestFileName)); //To Delete The file
                                        }
                                    }
                                }
                                catch (Exception Excep)
                                {
                                    // doesn't matter if the file is not there
                                }
                            }
                            // The same count rule applies: retry with this call's count while it
                            // is below FTPFileRetry, otherwise false.
                            if (FTPFileRetry_Value < this.FTPFileRetry)
                                functionReturnValue = this.RetryIntegrityFailedFiles(sFile, sSubFolder, sDestFileName, Throttle, Timeout, sOrgFilename, lngTraPrepSize, FTPFileRetry_Value); // Recursively call 
                            else
                                functionReturnValue = false;
                        }
                    }
                    else
                    {
                        // A failed reconnect returns false without retrying, even if attempts
                        // remain.
                        WriteLogFile("RetryIntegrityFailedFiles(). --> Re-try failed.", 0, 1, 0, "");
                        functionReturnValue = false;
                        WriteLogFile("RetryIntegrityFailedFiles(). File : " + sFile.ToString(), 0, 1, 0, "");
                    }
                }
            }
            catch (Exception Excep)
            {
                // A cancel that arrives during the upload or size check ends the chain here with
                // false.
                if (this.BackupProgressStatus == "Cancel")
                {
                    return false;
                }

                if (FTPFileRetry_Value < this.FTPFileRetry)
                {
                    // An exception from the upload or size check starts a retry here while
                    // attempts remain. The message handling below runs only after that retry has
                    // returned.
                    functionReturnValue = this.RetryIntegrityFailedFiles(sFile, sSubFolder, sDestFileName, Throttle, Timeout, sOrgFilename, lngTraPrepSize, FTPFileRetry_Value);
                    // The messages are matched in order, so only the first matching substring's
                    // action runs.
                    if (Excep.Message.ToString().Contains("150 Opening Binary mode data connection"))
                    {
                        FTPFileRetry_Value -= 1;
                    }
                    else if (Excep.Message.ToString().Contains("Control connection unexpectedly closed"))
                    {
                        FTPFileRetry_Value -= 1;
                        this.Logout();
                    }
                    else if (Excep.Message.ToString().Contains("A connection attempt failed"))
                    {
                        FTPFileRetry_Value -= 1;
                        this.Logout();
                    }
                    else if (Excep.Message.ToString().Contains("An existing connection was forcibly closed"))
                    {
                        FTPFileRetry_Value -= 1;
                        this.Logout();
                    }
                    else if (Excep.Message.ToString().Contains("Request: PASV"))
                    {
                        // Send issues the raw PASV command on the shared ftpClnt.
                        Dart.Ftp.Response res1 = ftpClnt.Send("PASV");
                        FTPFileRetry_Value -= 1;
                    }
                    else
                    {
                        // Unmatched messages log the attempt count again, capped at
                        // mlngFTPFileRetry.
                        if (FTPFileRetry_Value > 0)
                        {
                            if (FTPFileRetry_Value > this.mlngFTPFileRetry)
                            {
                                WriteLogFile("Retry Transfer: " + this.mlngFTPFileRetry.ToString() + " out of " + this.mlngFTPFileRetry.ToString() + "  for File = " + sOrgFilename.ToString(), 3, 0, 0, "");
                            }
                            else
                            {
                                WriteLogFile("Retry Transfer: " + FTPFileRetry_Value.ToString() + " out of " + this.mlngFTPFileRetry.ToString() + "  for File = " + sOrgFilename.ToString(), 3, 0, 0, "");
                            }
                        }
                    }
                }
                else
                {
                    // With no attempts left the answer is false. For unmatched messages, only this
                    // branch writes the "FILE NOT TRANSFERRED" line with the full exception text.
                    functionReturnValue = false;

                    if (Excep.Message.ToString().Contains("150 Opening Binary mode data connection"))
                    {
                        FTPFileRetry_Value -= 1;
                    }
                    else if (Excep.Message.ToString().Contains("Control connection unexpectedly closed"))
                    {
                        FTPFileRetry_Value -= 1;
                        this.Logout();
                    }
                    else if (Excep.Message.ToString().Contains("A connection attempt failed"))
                    {
                        FTPFileRetry_Value -= 1;
                        this.Logout();
                    }
                    else if (Excep.Message.ToString().Contains("An existing connection was forcibly closed"))
                    {
                        FTPFileRetry_Value -= 1;
                        this.Logout();
                    }
                    else if (Excep.Message.ToString().Contains("Request: PASV"))
                    {
                        FTPFileRetry_Value -= 1;
                        Dart.Ftp.Response res1 = ftpClnt.Send("PASV");

                    }
                    else
                    {
                        if (FTPFileRetry_Value > 0)
                        {
                            if (FTPFileRetry_Value > this.mlngFTPFileRetry)
                            {
                                WriteLogFile("Retry Transfer: " + this.mlngFTPFileRetry.ToString() + " out of " + this.mlngFTPFileRetry.ToString() + "  for File = " + sOrgFilename.ToString(), 0, 0, 0, "");
                            }
                            else
                            {
                                WriteLogFile("Retry Transfer: " + FTPFileRetry_Value.ToString() + " out of " + this.mlngFTPFileRetry.ToString() + "  for File = " + sOrgFilename.ToString(), 0, 0, 0, "");
                            }
                            // Excep.ToString includes the exception type and stack trace as well
                            // as the message.
                            WriteLogFile("FILE NOT TRANSFERRED. FILE NAME = " + sOrgFilename.ToString() + " REASON: " + Excep.ToString(), 0, 0, 0, "");
                        }
                    }
                }
            }

            // True only when an attempt in the chain ended with the server size equal to
            // lngTraPrepSize. False on cancel, a failed reconnect or exhausted attempts.
            return functionReturnValue;
        }
        #endregion
        #endregion
    }
}
