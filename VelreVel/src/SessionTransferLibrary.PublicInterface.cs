/*
 * Retries a failed file through an external rbTransfer process, reads FTP login preferences,
 * decrypts stored strings, creates FTP folders, runs a batch transfer on a background thread,
 * exchanges a session-info file, and exposes settings and counters as properties. The retry path
 * talks to rbTransfer only through BCTransfer.ini under MDBPath. It writes the job to the Backup
 * section, launches the process, and polls the Transfer section until the process exits or the
 * user cancels. It then checks the file size on the server. TransferBatchProcess hands
 * StartBatchTransfer to a worker thread, which first obtains a login record ID through the
 * session-info file and then runs the SQL or MDB catalog step, reporting only through BatchStatus.
 * The properties are plain wrappers over fields that the rest of the class reads and updates, so
 * setting one changes state shared with those methods.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using System.Data.OleDb;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security;
using Delimon.Win32.IO;
using System.IO;
using Dart.PowerTCP.Ftp;
using Xceed.Zip;
using Xceed.FileSystem;
using CryptoSysAPI;
using System.IO.Compression;
using System.Threading;

namespace VelreVel
{
    public partial class SessionTransferLibrary
    {

        /// <summary>
        /// If Transfer Integrity Check is ON then use this method to retry the failed files with startupTransfer process.
        /// </summary>
        /// <param name="sFile">Local File Name</param>
        /// <param name="sSubFolder">FTP subfolder name.</param>
        /// <param name="sDestFileName">Stored File Name</param>
        /// <param name="Throttle">System Throttle</param>
        /// <param name="Timeout">For Bitbackup, set the timeout as 0.</param>
        /// <param name="sOrgFilename">Original file name.</param>
        /// <param name="lngTraPrepSize">File Size</param>
        /// <returns></returns>
        private bool RetryIntegrityFailedFileswithOldClient(string sFile, string sSubFolder, string sDestFileName, int Throttle, int Timeout, string sOrgFilename, long lngTraPrepSize)
        {
            // Detailed tracing is written only when strNpLog is "True" or "Trans"; the same gate
            // guards every optional log call in this file, while failure logs are written
            // unconditionally.
            if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient().", 0, 1, 0, "");
            // Every normal path either returns directly or overwrites this with the server size
            // check, and the catch returns false, so this initial true is never what gets
            // returned.
            bool blnRetryIntegrityFailedFileswithOldClient = true;
            try
            {
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> sFile : " + sFile, 0, 1, 0, "");
                    WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> sSubFolder : " + sSubFolder, 0, 1, 0, "");
                    WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> sDestFileName : " + sDestFileName, 0, 1, 0, "");
                    WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> bUsePassive : " + bUsePassive.ToString(), 0, 1, 0, "");
                    WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 1", 0, 1, 0, "");
                }

                // Removes the earlier server copy before the retry, reconnecting through
                // ConnectHSFTP first if the client has dropped; any failure here, such as the file
                // not existing, is swallowed so the retry still goes ahead.
                try
                {
                    // delete the old file from server and re-try it...
                    if (ftpClnt.Connected)
                    {
                        ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
                    }
                    else
                    {
                        if (ConnectHSFTP())
                        {
                            ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
                        }
                    }
                }
                catch (Exception exReTryRemoveExistingFTP)
                {
                    // Can leave blank for the Delete only.
                }

                // The client connection is closed before the external process takes over the
                // upload; a failure to close is ignored, and the connection is reopened only after
                // polling ends.
                try // retry one last time...
                {
                    ftpClnt.Close();
                }
                catch (Exception exQClose)
                {
                    // Do nothing...
                }

                if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 2", 0, 1, 0, "");
                // The fixed pauses here and further down (1 s, 3 s, 4 s) mean at least 8 seconds
                // pass before the first status poll.
                Thread.Sleep(1000);

                // BCTransfer.ini is the only channel to rbTransfer: this method writes the job
                // into the Backup section and later reads progress from the Transfer section of
                // the same file.
                INIFile oINI = new INIFile(AppendBS(MDBPath) + "BCTransfer.ini");
                oINI.IniWriteValue("Backup", "ftpurl", ST_ServerURL.ToString());
                oINI.IniWriteValue("Backup", "port", ST_Port.ToString());
                oINI.IniWriteValue("Backup", "username", sUsername.ToString());
                oINI.IniWriteValue("Backup", "password", sPassword.ToString());
                oINI.IniWriteValue("Backup", "accountgroup", sAccount.ToString());
                // The subfolder is stored under the key "extension" and the destination name under
                // "storename"; the values are written as they are, so a null argument throws at
                // ToString and ends in the outer catch, returning false.
                oINI.IniWriteValue("Backup", "filename", sFile.ToString());
                oINI.IniWriteValue("Backup", "extension", sSubFolder.ToString());
                oINI.IniWriteValue("Backup", "storename", sDestFileName.ToString());
                // The same lngTraPrepSize is the size the server copy must match in the final
                // verification.
                oINI.IniWriteValue("Backup", "filesize", lngTraPrepSize.ToString());
                oINI.IniWriteValue("Backup", "rcdid", ST_LoginRcdID.ToString());

                if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 3", 0, 1, 0, "");
                Thread.Sleep(3000);

                // If the Transfer section already says IsStarted is "True", no new process is
                // launched and the method goes straight to polling the existing one.
                IsTraStart = oINI.IniReadValue("Transfer", "IsStarted");

                if (IsTraStart != "True")
                {
                    // UseShellExecute is required for the "runas" verb, which asks for elevation
                    // on Windows major version 6 and above; this first attempt resolves
                    // rbTransfer.exe without a working directory.
                    try
                    {
                        // Start File transfer Operation...
                        {
                            ProcessStartInfo info = new ProcessStartInfo();
                            info.FileName = "rbTransfer.exe";

                            info.CreateNoWindow = false;
                            info.UseShellExecute = true;

                            if (Environment.OSVersion.Version.Major >= 6)
                            {
                                info.Verb = "runas";
                            }

                            Process proc = new Process();
                            proc.StartInfo = info;
                            proc.Start();
                        }
                    }
                    catch (Exception exStartTransfer)
                    {
                        // The second attempt runs only for this exact message text; it sets
                        // WorkingDirectory to MDBPath, which with UseShellExecute true is where
                        // the executable is looked up. Any other exception is swallowed, and
                        // polling then starts with no process launched.
                        if (exStartTransfer.Message.ToString() == "The system cannot find the file specified")
                        {
                            ProcessStartInfo info = new ProcessStartInfo();
                            info.FileName = "rbTransfer.exe";
                            info.WorkingDirectory = MDBPath;

                            info.CreateNoWindow = false;
                            info.UseShellExecute = true;

                            if (Environment.OSVersion.Version.Major >= 6)
                            {
                                info.Verb = "runas";
                            }

                            Process proc = new Process();
                            proc.StartInfo = info;
                            proc.Start();
                        }
                    }
                }

                if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 4", 0, 1, 0, "");
                // The loop body always runs once. If no rbtransfer process exists at the end of
                // that first pass, the loop stops and the outcome rests on whatever status the INI
                // holds.
                Thread.Sleep(4000);

                // Each pass reads four Transfer keys, updates ST_ServerStatus and
                // FTPBytesTransferred, sleeps one second, checks for a cancel and then checks for
                // the process. Polling ends only on a cancel or when no rbtransfer process is
                // found.
                bool isPRocess = true;
                while (isPRocess)
                {
                    IsTraCom = oINI.IniReadValue("Transfer", "IsTransferCompleted");
                    sTraStat = oINI.IniReadValue("Transfer", "TransferStatus");
                    sTraByte = oINI.IniReadValue("Transfer", "TransferredBytes");
                    sTraErrMsg = oINI.IniReadValue("Transfer", "ErrorMsg");

                    // Only the status "Connecting to Server" is shown to callers; any other
                    // non-empty status clears ST_ServerStatus, and an empty one leaves the
                    // previous text in place.
                    if (!string.IsNullOrEmpty(sTraStat))
                    {
                        if (sTraStat == "Connecting to Server")
                        {
                            ST_ServerStatus = "Connecting to server...";
                        }
                        else
                        {
                            ST_ServerStatus = "";
                        }
                    }

                    // A numeric value such as "524288" becomes the live byte count; text that does
                    // not parse is ignored, so the previous count stays.
                    if (!string.IsNullOrEmpty(sTraByte))
                    {
                        try
                        {
                            FTPBytesTransferred = Convert.ToInt64(sTraByte);
                        }
                        catch
                        {
                        }
                    }
                    Thread.Sleep(1000);

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> IsTraCom : " + IsTraCom.ToString(), 0, 1, 0, "");
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> sTraStat : " + sTraStat.ToString(), 0, 1, 0, "");
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> sTraByte : " + sTraByte.ToString(), 0, 1, 0, "");
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> sTraErrMsg : " + sTraErrMsg.ToString(), 0, 1, 0, "");
                    }

                    // On cancel, IsCancelled is written back to the INI for rbTransfer to read,
                    // and the loop is left with isPRocess still true. As a result the file is kept
                    // by the delete below.
                    if (BackupProgressStatus == "Cancel")
                    {
                        oINI.IniWriteValue("Backup", "IsCancelled", "True");
                        break;
                    }

                    isPRocess = IsProcessOpen("rbtransfer");
                    if (!isPRocess) break;
                }

                // rbTransfer has exited, so nothing reads BCTransfer.ini any more and the file,
                // which holds the server password, is deleted whatever status it left. After a
                // cancel rbTransfer may still be running and reading IsCancelled, so it stays.
                if (!isPRocess)
                {
                    try
                    {
                        System.IO.File.Delete(AppendBS(MDBPath) + "BCTransfer.ini");
                    }
                    catch
                    {
                    }
                }

                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 5", 0, 1, 0, "");
                    WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> Do While End.", 0, 1, 0, "");
                    WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> sTraStat : " + sTraStat.ToString(), 0, 1, 0, "");
                    WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> IsTraCom : " + IsTraCom.ToString(), 0, 1, 0, "");
                }

                // The outcome comes from the last TransferStatus read in the loop. "Completed"
                // returns true without checking the server, "Error" returns false, and an empty or
                // "Running" status returns false only after a cancel. Any other value, or an empty
                // or running status without a cancel, falls through to the server size check.
                if (sTraStat == "Completed")
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                        WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 6", 0, 1, 0, "");

                    // After a normal process exit the file has already been deleted above, so this
                    // delete acts only when the loop ended through a cancel.
                    if (System.IO.File.Exists(AppendBS(MDBPath) + "BCTransfer.ini"))
                    {
                        try
                        {
                            System.IO.File.Delete(AppendBS(MDBPath) + "BCTransfer.ini");
                        }
                        catch
                        {
                        }
                    }

                    if (strNpLog == "True" || strNpLog == "Trans")
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> Transfer completed.", 0, 1, 0, "");

                    return true;
                }
                else if (sTraStat == "Error")
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                        WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 7", 0, 1, 0, "");

                    if (System.IO.File.Exists(AppendBS(MDBPath) + "BCTransfer.ini"))
                    {
                        try
                        {
                            System.IO.File.Delete(AppendBS(MDBPath) + "BCTransfer.ini");
                        }
                        catch
                        {
                        }
                    }

                    // These failure lines bypass the trace gate, so a failed retry is always
                    // logged along with the message rbTransfer left in ErrorMsg.
                    WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> Re-try failed.", 0, 1, 0, "");
                    WriteLogFile("RetryIntegrityFailedFileswithOldClient(). Err : " + sTraErrMsg.ToString(), 0, 1, 0, "");
                    return false;
                }
                else if (sTraStat == "" || sTraStat == "Running")
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                        WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 8", 0, 1, 0, "");
                    // A status of "Running" or empty with no cancel means the process ended
                    // without reporting a result, so the method goes on to check the server
                    // directly.
                    if (BackupProgressStatus == "Cancel") return false;
                }

                // Reopens the FTP client that was closed before the hand-off; a false result is
                // not acted on, and the verification below runs either way.
                if (ConnectHSFTP())
                {
                    WriteLogFile("Ftp is connected!", 0, 1, 0, "");
                }

                long FTPLenVf = 0;
                // The retry counts as successful only if the length VerifyServer reports equals
                // the prepared size exactly. For example, a 1048576-byte file reported as 1048576
                // gives true, and one reported as 1048000 gives false.
                FTPLenVf = VerifyServer(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, lngTraPrepSize);
                blnRetryIntegrityFailedFileswithOldClient = (FTPLenVf == lngTraPrepSize);

            }
            catch (Exception exRetryIntegrityFailed)
            {
                // Any exception, including one from the second process start inside the inner
                // catch or from INI access, is logged and turns into a false result.
                WriteLogFile("Excp(RetryIntegrityFailedFileswithOldClient). Ex : " + exRetryIntegrityFailed.Message.ToString(), 0, 1, 0, "");
                return false;
            }

            return blnRetryIntegrityFailedFileswithOldClient;
        }

        private void ResetTransfer()
        {
            // Puts the three transfer status fields back to their idle values: "Ready" with no
            // original status and no error text.
            TransferStatus = "Ready";
            OriTransferStatus = "";
            TransferError = "";
        }

        /// <summary>
        /// Business Continuity License Users can get the FTP Login Details from ?RBBACKUP? database using this method.
        /// </summary>
        /// <returns></returns>
        public DataTable GetFTPDetails()
        {
            // DBType 0 reads the Preferences table from the MDB file at MDBPath/MDBName; any other
            // value reads it from the RBBACKUP SQL database with the stored server credentials.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling GetFTPDetails().", 0, 1, 0, "");
                WriteLogFile("GetFTPDetails(). --> DBType : " + DBType, 0, 1, 0, "");
            }

            DataTable dtS = new DataTable();
            string sQuery = "";
            try
            {
                sQuery = "SELECT FTPLogin, FTPPassword, ServerURL, FTPPort, Authentication, TempPath FROM Preferences";
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("GetFTPDetails(). --> sSQL : " + sQuery, 0, 1, 0, "");
                }

                if (DBType == 0)
                {
                    dtS = GetData_MDB(MDBPath, MDBName, sQuery, "Preferences");
                }
                else
                {
                    dtS = GetData_SQL(sQuery, SQLServerName, SQLUserName, SQLPassword, "RBBACKUP", "Preferences");
                }

                return dtS;
            }
            catch (Exception exGetFTPDetails)
            {
                WriteLogFile("Excp(GetFTPDetails()). Ex -- " + exGetFTPDetails.Message.ToString(), 0, 1, 0, "");
                WriteLogFile("GetFTPDetails(). --> DBType : " + DBType, 0, 1, 0, "");
                WriteLogFile("GetFTPDetails(). --> Query : " + sQuery, 0, 1, 0, "");
                // If the query throws, the table returned is the empty one created up front, so
                // callers must check Rows.Count rather than expect an exception.
                return dtS;
            }
        }
        /// <summary>
        /// Decrypts in one of two ways, chosen by the input's form, and returns an empty string for
        /// empty input or any failure. Null input makes the hex test throw, which is caught, so it
        /// also returns an empty string.
        /// </summary>
        public string DecryptString(string sIn)
        {
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling DecryptString().", 0, 1, 0, "");
                WriteLogFile("DecryptString(). --> sIn length : " + (sIn == null ? 0 : sIn.Length), 0, 1, 0, "");
            }

            // Used only by the non-hex branch, where it is hex-encoded and passed to DES as the
            // key.
            string passwordKey = "KEY_HERE";

            string Result = "";
            // Trailing spaces and NUL characters left as block padding by the DES decryption are
            // removed from the final text.
            char[] TRIM_CHARS = new char[] { ' ', '\0' };

            try
            {
                if (sIn == "")
                {
                    return Result;
                }

                // Input made only of hex digits, such as "0A1B", goes to desNEW.DecryptBYTES.
                // Anything else, such as "0A 1B" with a space, is treated as raw cipher characters
                // and decrypted with single DES in ECB mode.
                if (OnlyHexInString(sIn))
                    Result = desNEW.DecryptBYTES(ref sIn);
                else
                {
                    string encryptedString = sIn;
                    // The cipher characters are hex-encoded before decryption, and the hex result
                    // is converted back to a string afterwards.
                    string strHexData = Cnv.ToHex(encryptedString);
                    string strHexKey = Cnv.ToHex(passwordKey);
                    string strResult = new string(' ', strHexData.Length);
                    strResult = Des.Decrypt(strHexData, strHexKey, CryptoSysAPI.Mode.ECB, null);
                    string strResult1 = Cnv.StringFromHex(strResult);
                    Result = strResult1.TrimEnd(TRIM_CHARS);
                }
            }
            catch (Exception exDecryptString)
            {
                // Result is assigned only as the last step of a successful branch, so it is still
                // empty whenever an exception reaches this catch, and the failure is always
                // logged.
                if (Result == null || Result == "")
                {
                    WriteLogFile("Excp(DecryptString()). Ex : " + exDecryptString.Message.ToString(), 0, 1, 0, "");
                    WriteLogFile("DecryptString(). --> sIn length : " + (sIn == null ? 0 : sIn.Length), 0, 1, 0, "");
                }
            }

            return Result;
        }
        private bool OnlyHexInString(string test)
        {
            // Matches only a non-empty run of hex digits from start to end. "ff" and "09AF" match,
            // while "fg" and "" do not. Because \Z also allows one trailing newline, "ff\n"
            // matches too.
            return System.Text.RegularExpressions.Regex.IsMatch(test, @"\A\b[0-9a-fA-F]+\b\Z");
        }

        /// <summary>
        /// Creates the given sub folder on the FTP server. Returns false if the folder could not be created.
        /// </summary>
        /// <param name="sSubFolder">FTP subfolder name.</param>
        /// <returns></returns>
        public bool DoMakeDirectory(string sSubFolder)
        {
            // Success means only that DoMkdir returned without throwing; any exception becomes
            // false and is logged with the folder name.
            bool blnRet = false;
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling DoMakeDirectory().", 0, 1, 0, "");
                WriteLogFile("DoMakeDirectory(). --> sSubFolder : " + sSubFolder, 0, 1, 0, "");
            }

            try
            {
                DoMkdir(sSubFolder);
                blnRet = true;
            }
            catch (Exception exDoDirMake)
            {
                blnRet = false;
                WriteLogFile("Unable to create the folder for server backup. Exc1 : " + exDoDirMake.Message.ToString(), 0, 1, 0, "");
                WriteLogFile("DoMakeDirectory(). --> Sub Folder : " + sSubFolder, 0, 1, 0, "");
            }

            return blnRet;
        }

        /// <summary>
        /// This method used for Transfer Complete set of files from Batch.
        /// </summary>
        /// <returns></returns>
        public bool TransferBatchProcess(string Batch_MDBPath, string Batch_MDBName)
        {
            // Assign Version Details.
            strVersion = Version;
            // These fields are copied before the worker thread starts so that StartBatchTransfer
            // and WriteLogFile see the current version and log settings.
            strBackupLog = BackupLogPath;
            lngLogSize = ST_LogSize;

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling TransferBatchProcess().", 0, 1, 0, "");
                WriteLogFile("TransferBatchProcess(). --> Batch_MDBPath : " + Batch_MDBPath, 0, 1, 0, "");
                WriteLogFile("TransferBatchProcess(). --> Batch_MDBName : " + Batch_MDBName, 0, 1, 0, "");
            }

            bool blnRetVal;

            try
            {
                // Returns true as soon as the thread starts, not when the batch ends.
                // StartBatchTransfer's bool result is discarded, so callers must watch
                // BatchStatus. Being a background thread, it does not keep the process alive, and
                // each call replaces BatchThread with a new thread.
                BatchThread = new Thread(() => StartBatchTransfer(Batch_MDBPath, Batch_MDBName));
                BatchThread.IsBackground = true;
                BatchThread.Start();
                blnRetVal = true;
            }
            catch (Exception exBatProTrans)
            {
                WriteLogFile("Excp(TransferBatchProcess()). Ex -- " + exBatProTrans.Message.ToString(), 0, 1, 0, "");
                blnRetVal = false;
            }

            return blnRetVal;
        }

        private bool StartBatchTransfer(string Batch_MDBPath, string Batch_MDBName)
        {
            // From Batch page the BChistory Save location must be updated.
            if (ST_LOGFolder != null && ST_LOGFolder != "")
            {
                strLog = ST_LOGFolder + "\\Transfer.log";
            }
            strBackupLog = BackupLogPath;
            lngLogSize = ST_LogSize;

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling StartBatchTransfer().", 0, 1, 0, "");
                WriteLogFile("StartBatchTransfer(). --> Batch_MDBPath : " + Batch_MDBPath, 0, 1, 0, "");
                WriteLogFile("StartBatchTransfer(). --> Batch_MDBName : " + Batch_MDBName, 0, 1, 0, "");
                WriteLogFile("StartBatchTransfer(). --> DBType : " + DBType, 0, 1, 0, "");
            }

            // BatchStatus is the only outcome the caller can observe. It stays "Running" until one
            // of the branches below sets "Completed" or the catch sets "Error".
            BatchStatus = "Running";
            bool result = false;
            try
            {
                string sBatchConnString = "";
                string sTransConnString = "";

                // When connected and no login record ID is known yet, the session-info file is
                // sent, downloaded back over the local copy, and its Session/RcdID read. The ID is
                // taken only if both transfers succeed and the value is non-empty. A failed
                // connection skips this and the batch still continues.
                if (ConnectHSFTP())
                {
                    // Send and Download %session$info.ini

                    if (sLoginRcdID.Trim() == "")
                    {
                        INIFile oINIsession = new INIFile(AppendBS(MDBPath) + "%session$info.ini");

                        if (SendSessionInfo(AppendBS(MDBPath) + "%session$info.ini", "%session$info.ini"))
                        {
                            if (DownloadSessionInfo("%session$info.ini", AppendBS(MDBPath) + "%session$info.ini"))
                            {
                                string s = "";
                                s = oINIsession.IniReadValue("Session", "RcdID");

                                if (!string.IsNullOrEmpty(s))
                                {
                                    ST_LoginRcdID = s;
                                    WriteLogFile("RCDProcess(). --> RCDID : " + s, 3, 1, 0, "");
                                    // Writes the same RcdID back into the local session file, so
                                    // the downloaded value stays in it.
                                    oINIsession.IniWriteValue("Session", "RcdID", s.ToString());
                                }
                            }
                        }
                    }

                }

                // On cancel the temp records are updated instead of transferred. BatchStatus
                // becomes "Completed" only if that update returns true; otherwise it stays
                // "Running" and the result is false. On the SQL side the update uses whatever
                // SQLBTempConnString an earlier run left, since it is set further down.
                if (BackupProgressStatus == "Cancel")
                {
                    if (IsSQLTempDatabase)
                    {

                        if (UpdateDBTemp_SQL(SQLBTempConnString, true))
                        {
                            BatchStatus = "Completed";
                            TransCompleted = true;
                        }
                    }
                    else
                    {
                        if (UpdateDBTemp_MDB(ST_DBTempConnString, true))
                        {
                            BatchStatus = "Completed";
                            TransCompleted = true;
                        }
                    }
                }
                else if (BackupProgressStatus == "Pause")
                {
                    // A pause ends the batch immediately as completed and successful, without
                    // touching the catalog.
                    BatchStatus = "Completed";
                    result = true;
                }
                else
                {
                    // Only DBType 1 takes the SQL path; every other value is handled as an MDB
                    // database here.
                    if (DBType == 1) //SQL
                    {
                        #region SQL Transfer Temp and Catalog Access
                        if (IsSQLTempDatabase)
                        {
                            // Integrated security is the default; the SQL login form replaces it
                            // only when both user name and password are non-empty. The same rule
                            // builds the RBBACKUP string below.
                            sBatchConnString = "Server=" + SQLServerName + ";Integrated security=SSPI;database=" + SqlTempDatabaseName + Conn_Timeout;
                            if (!string.IsNullOrEmpty(SQLUserName) && !string.IsNullOrEmpty(SQLPassword)) sBatchConnString = "Server=" + SQLServerName + ";database=" + SqlTempDatabaseName + ";uid=" + SQLUserName + ";pwd=" + SQLPassword + ";Trusted_Connection=False" + Conn_Timeout;
                            ActiveSQLTempDBConnString = sBatchConnString;
                        }
                        else
                        {
                            // Without a SQL temp database, the batch records are read from the
                            // batch MDB file named by the parameters, even though the catalog
                            // itself is in SQL Server.
                            sBatchConnString = "Provider=Microsoft.Jet.Oledb.4.0; Data Source=" + AppendBS(Batch_MDBPath) + Batch_MDBName + "; Mode=16";
                        }


                        sTransConnString = "Server=" + SQLServerName + ";Integrated security=SSPI;database=RBBACKUP" + Conn_Timeout;
                        if (!string.IsNullOrEmpty(SQLUserName) && !string.IsNullOrEmpty(SQLPassword)) sTransConnString = "Server=" + SQLServerName + ";database=RBBACKUP;uid=" + SQLUserName + ";pwd=" + SQLPassword + ";Trusted_Connection=False" + Conn_Timeout;
                        // Kept for the cancel branch above, which passes SQLBTempConnString to
                        // UpdateDBTemp_SQL on a later run.
                        if (IsSQLTempDatabase) SQLBTempConnString = sTransConnString;

                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            // SQL strings can carry a password and go through HidePassword before
                            // logging; the MDB strings further down are logged as they are.
                            WriteLogFile("StartBatchTransfer(). --> sBatchConnString : " + HidePassword(sBatchConnString), 0, 1, 0, "");
                            WriteLogFile("StartBatchTransfer(). --> sTransConnString : " + HidePassword(sTransConnString), 0, 1, 0, "");
                        }

                        // catID is cleared before every catalog insert so no value from a previous
                        // batch carries over.
                        catID = 0;
                        // Both outcomes of the insert set "Completed" and true, so a false return
                        // from InsertPrimaryCatalogforTransBatch_SQL is not reported as a failure.
                        if (InsertPrimaryCatalogforTransBatch_SQL(sBatchConnString, SetID, sTransConnString))
                        {
                            if (ST_BitBackup)
                            {
                                DataTable dtCatalogTemp = new DataTable();

                                // Temp catalog rows come from the SQL temp database when
                                // IsSQLTempDatabase is set, otherwise from the batch MDB through
                                // the same batch connection string.
                                if (IsSQLTempDatabase)
                                {
                                    dtCatalogTemp = GetCatalogTempRecordsforBatch_TempSQL(sBatchConnString, SetID);
                                }
                                else
                                {
                                    dtCatalogTemp = GetCatalogTempRecordsforBatch(sBatchConnString, SetID);
                                }

                                int i = 0;
                                while (i < dtCatalogTemp.Rows.Count)
                                {
                                    i = i + 1;
                                }

                                try {
                                    // Dispose the data table data...
                                    dtCatalogTemp.Dispose();
                                } catch (Exception exDispDT)
                                {
                                    // Do nothing...
                                }
                            }


                            BatchStatus = "Completed";
                            result = true;
                        }
                        else
                        {
                            BatchStatus = "Completed";
                            result = true;
                        }
                        #endregion
                    }
                    else
                    { // MDB
                        #region MDB Transfer Temp and Catalog Access

                        // In MDB mode the batch records come from the file given by the
                        // parameters, and the catalog goes to the main database at
                        // MDBPath/MDBName.
                        sBatchConnString = "Provider=Microsoft.Jet.Oledb.4.0; Data Source=" + AppendBS(Batch_MDBPath) + Batch_MDBName + "; Mode=16";
                        sTransConnString = "Provider=Microsoft.Jet.Oledb.4.0; Data Source=" + AppendBS(MDBPath) + MDBName + "; Mode=16";

                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("StartBatchTransfer(). --> sBatchConnString : " + sBatchConnString, 0, 1, 0, "");
                            WriteLogFile("StartBatchTransfer(). --> sTransConnString : " + sTransConnString, 0, 1, 0, "");
                        }

                        catID = 0;
                        // As on the SQL side, both outcomes of the MDB insert end with "Completed"
                        // and true.
                        if (InsertPrimaryCatalogforTransBatch_MDB(sBatchConnString, SetID, sTransConnString))
                        {
                            if (ST_BitBackup)
                            {
                                DataTable dt = new DataTable();
                                dt = GetCatalogTempRecordsforBatch(sBatchConnString, SetID);

                                int i = 0;
                                while (i < dt.Rows.Count)
                                {
                                    i = i + 1;
                                }

                                try
                                {
                                    // Dispose the data table data...
                                    dt.Dispose();
                                }
                                catch (Exception exDispDT)
                                {
                                    // Do nothing...
                                }
                            }

                            BatchStatus = "Completed";
                            result = true;
                        }
                        else
                        {
                            BatchStatus = "Completed";
                            result = true;
                        }

                        #endregion
                    }
                }
            }
            catch (Exception exSTrans)
            {
                // Any exception sets BatchStatus to "Error". Since the thread discards the
                // returned false, that status is the only sign of the failure.
                WriteLogFile("Exch(StartBatchTransfer()). Ex -- " + exSTrans.Message.ToString(), 0, 1, 0, "");
                BatchStatus = "Error";
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Mobile Users triggers this SendSessionInfo to send Authentication details to server.
        /// </summary>
        /// <param name="strSourceFile">Source File</param>
        /// <param name="strServerFilename">Stored File</param>
        /// <returns></returns>
        public bool SendSessionInfo(string strSourceFile, string strServerFilename)
        {
            // Thin wrapper over Send_SessionInfoFile that turns its result into a bool and any
            // exception into a logged false; DownloadSessionInfo and CheckSessionInfo below follow
            // the same pattern.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling SendSessionInfo().", 0, 1, 0, "");
                WriteLogFile("SendSessionInfo(). --> strSourceFile : " + strSourceFile, 0, 1, 0, "");
                WriteLogFile("SendSessionInfo(). --> strServerFilename : " + strServerFilename, 0, 1, 0, "");
            }

            try
            {
                if (Send_SessionInfoFile(strSourceFile, strServerFilename))
                {
                    return true;
                }

                return false;
            }
            catch (Exception exSendSesInfo)
            {
                WriteLogFile("Exch(SendSessionInfo()). Ex -- " + exSendSesInfo.Message.ToString(), 0, 1, 0, "");
                WriteLogFile("SendSessionInfo(). --> strSourceFile : " + strSourceFile, 0, 1, 0, "");
                WriteLogFile("SendSessionInfo(). --> strServerFilename : " + strServerFilename, 0, 1, 0, "");
                return false;
            }
        }

        /// <summary>
        /// Mobile Users trigger this method to Download Authentication Details.
        /// </summary>
        /// <param name="strRemoteFileName">Remote Filename</param>
        /// <param name="strLocalFileName">Local Filename</param>
        /// <returns></returns>
        public bool DownloadSessionInfo(string strRemoteFileName, string strLocalFileName)
        {
            // Downloads the remote session file over the local path given; StartBatchTransfer
            // reads RcdID from that local copy only after this returns true.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling DownloadSessionInfo().", 0, 1, 0, "");
                WriteLogFile("DownloadSessionInfo(). --> strRemoteFileName : " + strRemoteFileName, 0, 1, 0, "");
                WriteLogFile("DownloadSessionInfo(). --> strLocalFileName : " + strLocalFileName, 0, 1, 0, "");
            }

            try
            {
                if (Download_SessionInfoFile(strRemoteFileName, strLocalFileName))
                {
                    return true;
                }

                return false;
            }
            catch (Exception exDLSesInfo)
            {
                WriteLogFile("Excp(DownloadSessionInfo()). Ex -- " + exDLSesInfo.Message.ToString(), 0, 1, 0, "");
                WriteLogFile("DownloadSessionInfo(). --> strRemoteFileName : " + strRemoteFileName, 0, 1, 0, "");
                WriteLogFile("DownloadSessionInfo(). --> strLocalFileName : " + strLocalFileName, 0, 1, 0, "");
                return false;
            }
        }

        public bool CheckSessionInfo(string strServerFilename)
        {
            // Returns Check_SessionInfoFile's answer, with any exception reported as false rather
            // than thrown.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling CheckSessionInfo().", 0, 1, 0, "");
                WriteLogFile("CheckSessionInfo(). --> strServerFilename : " + strServerFilename, 0, 1, 0, "");
            }

            try
            {
                if (Check_SessionInfoFile(strServerFilename))
                {
                    return true;
                }

                return false;
            }
            catch (Exception exChkSesInfo)
            {
                WriteLogFile("Exch(CheckSessionInfo()). Ex -- " + exChkSesInfo.Message.ToString(), 0, 1, 0, "");
                WriteLogFile("CheckSessionInfo(). --> strServerFilename : " + strServerFilename, 0, 1, 0, "");
                return false;
            }
        }

        /// <summary>
        /// Return true or false for given application process using this method. pass the process name without .exe like "rbtransfer"
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool IsProcessOpen(string name)
        {
            // Process.GetProcessesByName compares names without the ".exe" suffix and ignoring
            // case, so "rbtransfer" also finds rbTransfer.exe. Any process with that name counts,
            // and an exception returns false, which makes the retry loop stop polling.
            bool blnRetVal = false;
                Process[] processCollection;
            try
            {
                processCollection = Process.GetProcessesByName(name);
                if (processCollection.Length > 0)
                {
                    blnRetVal = true;
                }
                else
                {
                    blnRetVal = false;
                }
            }
            catch (Exception ex)
            {
                WriteLogFile("Error in IsProcessOpen(): Process Name: " + name + " - Error: " + ex.Message.ToString(), 0, 1, 0, "");
            }
            return blnRetVal;
        }

        #region Public Interface

        /// <summary>
        /// Sets maximum size of the log file
        /// </summary>
        public long ST_LogSize
        {
            get { return mlngLogSize; }
            set { mlngLogSize = value; }
        }

        /// <summary>
        /// Sets maximum backup Temp file size
        /// </summary>
        public static string ST_SplitTemp
        {
            // Static, so the split temp setting is shared by every instance of the class, not held
            // per transfer.
            get { return SplitTemp; }
            set { SplitTemp = value; }
        }

        /// <summary>
        /// Stores Login user RCDID
        /// </summary>
        public string ST_LoginRcdID
        {
            // StartBatchTransfer fetches a new ID through the session-info file only while this is
            // blank, and the retry method passes it to rbTransfer as "rcdid".
            get { return sLoginRcdID; }
            set { sLoginRcdID = value; }
        }

        /// <summary>
        /// Sets Log folder path
        /// </summary>
        public string ST_LOGFolder
        {
            get { return sLOGFolder; }
            set { sLOGFolder = value; }
        }

        /// <summary>
        /// Gets or sets the Bit Backup parameter. If TRUE, SessionTransfer checks with Mutex after transferring each intemediate file.
        /// </summary>
        public bool ST_BitBackup
        {
            get { return bBitBackup; }
            set { bBitBackup = value; }
        }

        /// <summary>
        /// Gets or sets the Enable Trace parameter. If TRUE, Transfer.log file will be available in the backup file location.
        /// </summary>
        public bool ST_EnableTrace
        {
            get { return bEnableTrace; }
            set { bEnableTrace = value; }
        }

        /// <summary>
        /// Set the Over Ride LSN Trans boolean. True uses Hard settings and false uses user preference
        /// </summary>
        public bool ST_OverrideHS
        {
            get { return bOverrideHS; }
            set { bOverrideHS = value; }
        }
        /// <summary>
        /// Set the VerifyEach boolean. True, Each chunk file is verified .
        /// </summary>
        public bool ST_VerifyEach
        {
            get { return bVerifyEach; }
            set { bVerifyEach = value; }
        }
        public bool ST_VerifyBaseFileinServer
        {
            get { return bVerifyBaseFileinServer; }
            set { bVerifyBaseFileinServer = value; }
        }
        /// <summary>
        /// Set the VerifyFileinServer boolean.
        /// </summary>
        public bool ST_VerifyFileinServer
        {
            get { return bVerifyFileinServer; }
            set { bVerifyFileinServer = value; }
        }

        public string ST_FileExt
        {
            get { return sFileExt; }
            set { sFileExt = value; }
        }
        /// <summary>
        /// Set the WindowsKey boolean. True, Windows Authentication prior to volume shadow copy is CSS else SQL login
        /// </summary>
        public bool ST_WKey
        {
            get { return bWKey; }
            set { bWKey = value; }
        }

        /// <summary>
        /// Gets or sets how the transfer progress is counted.
        /// </summary>
        public string ST_TransferProgress
        {
            get { return sTransferProgress; }
            set { sTransferProgress = value; }
        }

        /// <summary>
        /// Gets or sets the value for Transfer Integrity Check Number of Attempts.
        /// </summary>
        public int ST_IntegrityMaxRetry
        {
            get { return intIntegrityMaxRetry; }
            set { intIntegrityMaxRetry = value; }
        }
        public int CommandTimeOut
        {
            get { return intCommandTimeOut; }
            set { intCommandTimeOut = value; }
        }
        public int ConnectionTimeOut
        {
            get { return intConnectionTimeOut; }
            set { intConnectionTimeOut = value; }
        }
        /// <summary>
        /// Gets or sets the value for Use Passive Mode.
        /// </summary>
        public bool ST_UsePassive
        {
            get { return bUsePassive; }
            set { bUsePassive = value; }
        }

        /// <summary>
        /// Gets or sets the value for Patch Mode in Binary, Text and USer Mode.
        /// </summary>
        public int ST_PatchMode
        {
            get { return intPatchMode; }
            set { intPatchMode = value; }
        }

        /// <summary>
        /// Gets or sets the value for Alternate Serial No.
        /// </summary>
        public string ST_AltSerialNo
        {
            get { return sAltSerialNo; }
            set { sAltSerialNo = value; }
        }

        /// <summary>
        /// Gets or sets the value for Transfer to Server in Standby, Attempting, Completed, Canceled, Cancel Abort. 
        /// </summary>
        public string ST_TransferStatus
        {
            // Holds the server transfer state text for callers; nothing in this file checks or
            // limits which values it may take.
            get { return strServerTransferStatus; }
            set { strServerTransferStatus = value; }
        }

        /// <summary>
        /// Gets or sets the value for the Attempt Duration. Get the value from BackupServerRetry Table.
        /// </summary>
        public string ST_AttemptWindow
        {
            get { return sAttemptWindow; }
            set { sAttemptWindow = value; }
        }

        /// <summary>
        /// Gets the _WelcomeMessage which is the first message returned by the FTP Server.
        /// </summary>
        public string ST_WelcomeMessage
        {
            get { return sWelcomeMessage; }
            set { sWelcomeMessage = value; }
        }

        /// <summary>
        /// Gets the FTPServerQuotaError value from Backup table.
        /// </summary>
        public string ST_ServerQuotaError
        {
            get { return sServerQuotaError; }
            set { sServerQuotaError = value; }
        }
        public string ST_ServerQuotaErrdisplay
        {
            get { return sServerQuotaErrordisplay; }
            set { sServerQuotaErrordisplay = value; }
        }

        /// <summary>
        /// Gets the FTPServerQuotaError value from Backup table.
        /// </summary>
        public string TC_ServerQuotaError
        {
            get { return sTCServerQuotaError; }
            set { sTCServerQuotaError = value; }
        }

        /// <summary>
        /// Set Test Connection for passing the proper backup type for authentication. True for Server Or Both, False for Server Fail Over or Auto Mode
        /// </summary>
        public bool TC_bTestConn
        {
            get { return bTestConn; }
            set { bTestConn = value; }
        }

        /// <summary>
        /// Set Is Restore option 
        /// </summary>
        public bool IsRestore
        {
            get { return bRestore; }
            set { bRestore = value; }
        }

        /// <summary>
        /// Gets the Server or Client Activity. Client is Not Connected, Connecting to Server, Server Not Available, Connected to Server, Transferring Chunks etc. 
        /// </summary>
        public string ST_ServerStatus
        {
            // Updated live by the retry polling loop, which sets "Connecting to server..." or
            // clears it from the status rbTransfer reports.
            get { return sServerStatus; }
            set { sServerStatus = value; }
        }

        /// <summary>
        /// Gets the Product Name of Backup Format. RBSSBACKUP etc. 
        /// </summary>
        public string ST_ProductName
        {
            get { return sProductName; }
            set { sProductName = value; }
        }

        /// <summary>
        /// Gets the Server URL. IP Address of the Back to Client. 
        /// </summary>
        public string ST_ServerURL
        {
            get { return sServerURL; }
            set { sServerURL = value; }
        }

        /// <summary>
        /// Gets the Port Number of the Back to client.
        /// </summary>
        public string ST_Port
        {
            get { return sPort; }
            set { sPort = value; }
        }

        /// <summary>
        /// Gets the number of files transferred in the last operation
        /// </summary>
        public long FilesTransferred
        {
            // Increased by one for each file through IncrementFilesTransferred or
            // IncrementSplitFilesTransferred, and kept until a caller sets it again.
            get { return mlngFilesTransferred; }
            set { mlngFilesTransferred = value; }
        }

        /// <summary>
        /// Get the total number of bytes transferred in the last operation
        /// </summary>
        public long BytesTransferred
        {
            get { return mlngBytesTransferred; }
            set { mlngBytesTransferred = value; }
        }

        /// <summary>
        /// Gets the number of bytes transferred in the last operation
        /// </summary>
        public long FTPBytesTransferred
        {
            // Holds the bytes of the file currently in progress: the retry loop sets it from
            // TransferredBytes, and the increment methods put it back to 0 when a file completes.
            get { return mlngFTPBytesTransferred; }
            set { mlngFTPBytesTransferred = value; }
        }

        /// <summary>
        /// Gets the number of bytes transferred in the last operation
        /// </summary>
        public long FTPBytesDownloaded
        {
            get { return mlngFTPBytesDownloaded; }
            set { mlngFTPBytesDownloaded = value; }
        }

        /// <summary>
        /// Gets the number of attempts made to transfer file.
        /// </summary>
        public long FTPFileRetry
        {
            get { return mlngFTPFileRetry; }
            set { mlngFTPFileRetry = value; }
        }

        /// <summary>
        /// Time in milliseconds to wait before retrying transfer according to retry count.
        /// </summary>
        public int FTPFileRetryAfter
        {
            get { return mlngFileRetryAfter; }
            set { mlngFileRetryAfter = value; }
        }

        /// <summary>
        /// Set boolean to control behaviour after transfer fails.
        /// </summary>
        public bool ST_OverrideNGTransfer
        {
            get { return bOverrideNGTransfer; }
            set { bOverrideNGTransfer = value; }
        }

        /// <summary>
        /// Gets the number of bytes prepared in the last operation
        /// </summary>
        public long BytesPrepared
        {
            get { return mlngBytesPrepared; }
            set { mlngBytesPrepared = value; }
        }

        /// <summary>
        /// Gets the number of files not transferred in the last operation
        /// </summary>
        public long FilesNotTransferred
        {
            get { return mlngFilesNotTransferred; }
            set { mlngFilesNotTransferred = value; }
        }

        /// <summary>
        /// Gets the bytes not transferred in the last operation
        /// </summary>
        public long BytesNotTransferred
        {
            get { return mlngBytesNotTransferred; }
            set { mlngBytesNotTransferred = value; }
        }

        /// <summary>
        /// Updates the last/current operation statisics for files transferred
        /// </summary>
        /// <param name="filesTransferred"></param>
        private void IncrementFilesTransferred(long filesTransferred, long filesPrepared)
        {
            // The arguments are byte counts despite their names. With totals 1000 transferred and
            // 1500 prepared, a call with 500 and 800 gives 1500 and 2300 and raises the file count
            // by one.
            FTPBytesTransferred = 0;
            mlngFilesTransferred++;
            mlngBytesTransferred = mlngBytesTransferred + filesTransferred;
            mlngBytesPrepared = mlngBytesPrepared + filesPrepared;

        }
        private void IncrementSplitFilesTransferred(long filesTransferred, long filesPrepared)
        {
            // Makes the same updates as IncrementFilesTransferred, but any exception is swallowed
            // so a split part never stops the transfer.
            try
            {
                FTPBytesTransferred = 0;

                mlngFilesTransferred++;

                mlngBytesTransferred = mlngBytesTransferred + filesTransferred;

                mlngBytesPrepared = mlngBytesPrepared + filesPrepared;
            }
            catch (Exception Ex)
            {
            }

        }

        /// <summary>
        /// Updates the last/current operation statisics for files not transfrred
        /// </summary>
        /// <param name="filesTransferred"></param>
        private void IncrementFilesNotTransferred(long filesNotTransferred)
        {
            // Counts one failed file and adds its size to the failed byte total; for example, 3
            // files and 2000 bytes with an argument of 700 become 4 files and 2700 bytes.
            mlngFilesNotTransferred++;
            mlngBytesNotTransferred = mlngBytesNotTransferred + filesNotTransferred;
        }

        /// <summary>
        /// Gets the number of scanned and prepared records of the current set in the SQL temp database.
        /// </summary>
        private int ST_GetTransDetailsCNT()
        {
            // Returns 0 when IsSQLTempDatabase is false, since only the SQL temp database is
            // queried. On error it also returns 0 after logging.
            int intTransCNT = 0;

            DataTable dt = new DataTable();
            string sSQLTransCNT = "";
            string sPath = "";
            string TableName = "[" + SqlTempTableName + "]";

            try
            {
                if (IsSQLTempDatabase)
                {
                    sPath = "Server=" + SQLServerName + ";Integrated security=SSPI;database=" + SqlTempDatabaseName + Conn_Timeout;
                    if (!string.IsNullOrEmpty(SQLUserName) && !string.IsNullOrEmpty(SQLPassword)) sPath = "Server=" + SQLServerName + ";database=" + SqlTempDatabaseName + ";uid=" + SQLUserName + ";pwd=" + SQLPassword + ";Trusted_Connection=False" + Conn_Timeout;
                    // As a side effect, the active temp connection string is replaced with the one
                    // just built, and a successful query also sets BatchStatus to "Running".
                    ActiveSQLTempDBConnString = sPath;

                    // Counts only rows of the current set that are both scanned and prepared; the
                    // table name is bracketed, and SetID is placed straight into the text.
                    sSQLTransCNT = "SELECT Count(*) FROM " + TableName + " WHERE [IsScan] = 1 AND [IsPrep] = 1 AND SetNameID = " + SetID + "";
                    dt = GetData_TempSQL(ActiveSQLTempDBConnString, sSQLTransCNT, SqlTempTableName);

                    BatchStatus = "Running";

                    // COUNT(*) yields a single row, so the first cell holds the number; a null
                    // table or one with no rows leaves the count at 0.
                    if (dt != null && dt.Rows.Count > 0) intTransCNT = Convert.ToInt32(dt.Rows[0][0]);
                }

            }
            catch (Exception exTransCnt)
            {
                WriteLogFile("Excp(ST_GetTransDetailsCNT()) => Ex : " + exTransCnt.Message.ToString(), 0, 1, 0, "");
            }

            return intTransCNT;
        }


        #endregion
    }
}
