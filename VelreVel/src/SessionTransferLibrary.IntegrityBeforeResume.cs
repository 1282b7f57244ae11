/*
 * Retries an FTP upload that failed its integrity check, then records patch bookkeeping for backup
 * sets in either an OLE DB (MDB) or a SQL store. The retry method honours cancellation, waits the
 * configured delay, re-uploads the local file to the remote path built from sFTPDirectory and the
 * subfolder, and compares the size Session_VerifyServer reports with the expected size. A mismatch
 * hands control to Session_RetryIntegrityFailedFiles until the FTPFileRetry limit is reached.
 * Connection loss clears Ftpsessions and returns true, which leaves reconnection to the caller.
 * The two UpdatePatch methods build the same UPDATE statement, run it, and only then delete
 * superseded patch files from ST_BITBACKUP_TEMPPATH; MaskConnectionString keeps passwords out of
 * their logs.
 */
using System;
using System.Data.OleDb;
using System.Net;
using System.Threading;
using Dart.Ftp;
namespace VelreVel
{
    public partial class SessionTransferLibrary
    {
        /// <summary>
        /// Returns false when the backup is cancelled or the retry budget runs out on a size
        /// mismatch. It returns true when the re-uploaded size matches, or when the FTP session is
        /// lost and Ftpsessions is cleared. Otherwise it returns whatever the next
        /// Session_RetryIntegrityFailedFiles attempt returns. mlngFileRetryCNT is a by-value
        /// parameter, so the increment here only reaches the nested call and the log lines.
        /// Throttle and Timeout are not used here and are only passed on to the nested retry.
        /// </summary>
        private bool Session_RetryIntegrityFailedFiles_Before_Resume_File(Ftp ftp, int intFileID, string sFile, string sSubFolder, string sDestFileName, int Throttle,
                                            int Timeout, string sOrgFilename, long lngTraPrepSize, long mlngFileRetryCNT)
        {
            // Starts as true so that an upload whose verified size matches lngTraPrepSize falls
            // through to success with no further assignment.
            bool bReturn = true;

            try
            {
                #region -- Check cancel Flag --

                // Cancellation is checked before any delay or network work, so a cancelled backup
                // returns false at once without touching the server.
                if (this.BackupProgressStatus == "Cancel")
                {
                    return false;
                }

                #endregion -- Check cancel Flag --

                #region -- TLS --

                // Widens the process-wide ServicePointManager protocol set to TLS 1.0, 1.1 and
                // 1.2. Any failure to set it, such as on a runtime that rejects a value, is
                // swallowed so the retry still goes ahead.
                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                catch { }

                #endregion -- TLS --

                #region -- Log --

                // The "True", "Trans" and "MST" log levels all get the retry settings in the
                // general log. "MST" gets them a second time below, with the file ID and subfolder
                // passed as the last two WriteLogFile arguments.
                if (this.strNpLog == "True" || this.strNpLog == "Trans" || strNpLog == "MST")
                {
                    WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> intIntegrityMaxRetry : " + this.intIntegrityMaxRetry, 0, 1, 0, "");
                    WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> mlngFTPFileRetry : " + this.mlngFTPFileRetry, 0, 1, 0, "");
                    WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> mlngFileRetryCNT : " + mlngFileRetryCNT, 0, 1, 0, "");
                    WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> FTPFileRetryAfter : " + this.FTPFileRetryAfter, 0, 1, 0, "");
                }

                if (strNpLog == "MST")
                {
                    WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> intIntegrityMaxRetry : " + this.intIntegrityMaxRetry, 0, 1, intFileID, sSubFolder);
                    WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> mlngFTPFileRetry : " + this.mlngFTPFileRetry, 0, 1, intFileID, sSubFolder);
                    WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> mlngFileRetryCNT : " + mlngFileRetryCNT, 0, 1, intFileID, sSubFolder);
                    WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> FTPFileRetryAfter : " + this.FTPFileRetryAfter, 0, 1, intFileID, sSubFolder);
                }
                #endregion -- Log --

                // Counts this call as one attempt before the limit checks, so a first call with 0
                // compares as 1 against FTPFileRetry.
                mlngFileRetryCNT++;

                #region -- Sleep --

                // FTPFileRetryAfter is in seconds and Thread.Sleep takes milliseconds, so a
                // setting of 5 blocks this thread for 5000 ms. Zero or a negative value skips the
                // wait.
                if (this.FTPFileRetryAfter > 0)
                {
                    System.Threading.Thread.Sleep(this.FTPFileRetryAfter * 1000);
                }

                #endregion -- Sleep --

                #region -- Log --

                if (strNpLog == "MST")
                {
                    WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> ftp.Connected : " + ftp.Connected.ToString(), 0, 1, intFileID, sSubFolder);
                }
                #endregion -- Log --

                #region -- Check FTP Connection --

                // A dropped connection is not treated as a failed file. Ftpsessions is nulled and
                // true is returned, so the caller is expected to set up a new session rather than
                // count this attempt against the file.
                if (!ftp.Connected)
                {
                    WriteLogFile("Session_RetryIntegrityFailedFiles(1) => FTP is disconnected for the file - " + sFile.ToString(), 0, 1, 0, "");
                    this.Ftpsessions = null;
                    return true;
                }

                #endregion -- Check FTP Connection --

                #region -- Log --

                // The user-facing counter is capped at the total. With mlngFTPFileRetry = 3 and a
                // count of 5 it prints "3 out of 3", while a count of 2 prints "2 out of 3".
                if (mlngFileRetryCNT > 0)
                {
                    if (mlngFileRetryCNT > this.mlngFTPFileRetry)
                    {
                        WriteLogFile("Retry Transfer: " + this.mlngFTPFileRetry + " out of " + this.mlngFTPFileRetry + " for File = " + sOrgFilename.ToString(), 1, 0, 0, "");
                    }
                    else
                    {
                        WriteLogFile("Retry Transfer: " + mlngFileRetryCNT + " out of " + this.mlngFTPFileRetry + " for File = " + sOrgFilename.ToString(), 1, 0, 0, "");
                    }

                    if (strNpLog == "MST")
                    {
                        WriteLogFile("Retry Transfer(" + intFileID.ToString() + "): " + mlngFileRetryCNT + " out of " + this.mlngFTPFileRetry + " for File = " + sOrgFilename.ToString(), 3, 1, 0, "");
                    }
                }

                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("Calling Session_RetryIntegrityFailedFiles().", 0, 1, 0, "");
                }

                #endregion -- Log --

                #region -- Retry --

                // Connected has already been checked above, so the else branch further down is
                // only reached if the state changes between the two reads.
                if (ftp.Connected)
                {
                    #region ---- FTP File Transfer Status Notify ----
                    // Progress, error and connection-state handlers are attached before the upload
                    // so the transfer reports through the same callbacks as a normal transfer. Any
                    // exception while attaching them is ignored.
                    try
                    {
                        ftp.Progress += new EventHandler<ProgressEventArgs>(ftp_Progress);
                        ftp.Error += new EventHandler<ErrorEventArgs>(ftp_Error);
                        ftp.Connection.StateChanged += new EventHandler(ftp_Connection_StateChanged);
                    }
                    catch (Exception)
                    {
                    }
                    #endregion ---- FTP File Transfer Status Notify ----



                    #region -- Log --

                    if (this.strNpLog == "True" || this.strNpLog == "Trans" || strNpLog == "MST")
                    {
                        WriteLogFile("Ftp connected.", 0, 1, 0, "");
                        // DoCheckRestart is only evaluated when this log level is on, inside the
                        // string being logged.
                        WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> Restart Supported : " + DoCheckRestart().ToString(), 0, 1, 0, "");
                        WriteLogFile("Session_RetryIntegrityFailedFiles step 1.", 0, 1, 0, "");
                        WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> sFile : " + sFile, 0, 1, 0, "");
                        WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> sSubFolder : " + sSubFolder, 0, 1, 0, "");
                        WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> sDestFileName : " + sDestFileName, 0, 1, 0, "");
                        WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> bUsePassive : " + this.bUsePassive.ToString(), 0, 1, 0, "");
                        WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> mlngFileRetryCNT : " + mlngFileRetryCNT.ToString(), 0, 1, 0, "");
                        WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> FTPFileRetry : " + this.FTPFileRetry.ToString(), 0, 1, 0, "");
                    }

                    if (strNpLog == "MST")
                    {

                        WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> sFile : " + sFile, 0, 1, intFileID, sSubFolder);
                        WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> sSubFolder : " + sSubFolder, 0, 1, intFileID, sSubFolder);
                        WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> sDestFileName : " + sDestFileName, 0, 1, intFileID, sSubFolder);
                        WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> bUsePassive : " + this.bUsePassive.ToString(), 0, 1, intFileID, sSubFolder);
                        WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> mlngFileRetryCNT : " + mlngFileRetryCNT.ToString(), 0, 1, intFileID, sSubFolder);
                        WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> FTPFileRetry : " + this.FTPFileRetry.ToString(), 0, 1, intFileID, sSubFolder);

                    }
                    #endregion -- Log --

                    // Re-uploads the whole local file sFile to the remote path; the remote path is
                    // built by AppendFS from sFTPDirectory and sSubFolder, followed by
                    // sDestFileName.
                    ftp.Put(sFile, AppendFS(this.sFTPDirectory, sSubFolder) + sDestFileName, Synchronize.None);
                    long PutedSize = 0;

                    // Reads back the remote file through Session_VerifyServer. Its result is the
                    // only integrity test here: it must equal lngTraPrepSize exactly.
                    PutedSize = Session_VerifyServer(ftp, AppendFS(this.sFTPDirectory, sSubFolder) + sDestFileName, 0, 0);

                    // An exact match skips this block entirely and bReturn stays true.
                    if (PutedSize != lngTraPrepSize)
                    {
                        // Only a remote file larger than expected is deleted before retrying. A
                        // smaller one is left on the server, and the next attempt's Put goes to
                        // the same remote path.
                        if (PutedSize > lngTraPrepSize)
                        {
                            // If the connection has dropped, it is reopened through
                            // SessioN_ConnectFTP just to issue the delete. Any delete or reconnect
                            // failure is swallowed so the retry-count check below still runs.
                            try
                            {
                                if (ftp.Connected)
                                {
                                    ftp.Delete(AppendFS(this.sFTPDirectory, sSubFolder) + sDestFileName);
                                }
                                else
                                {
                                    #region -- FTP Session Check --

                                    if (this.SessioN_ConnectFTP(ftp, "Session_RetryIntegrityFailedFiles"))
                                    {
                                        ftp.Delete(AppendFS(this.sFTPDirectory, sSubFolder) + sDestFileName);
                                    }

                                    #endregion -- FTP Session Check --
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                        #region -- Checking for FTP file retry count --

                        // The retry limit here is FTPFileRetry, while the log text uses
                        // mlngFTPFileRetry as the total. With FTPFileRetry = 3, calls entering
                        // with counts 0, 1 and 2 become 1, 2 and 3, and the third one stops here.
                        if (mlngFileRetryCNT < this.FTPFileRetry)
                        {
                            // The next attempt goes to Session_RetryIntegrityFailedFiles with the
                            // incremented count, and this method returns its result unchanged.
                            bReturn = Session_RetryIntegrityFailedFiles(ftp, intFileID, sFile, sSubFolder, sDestFileName, Throttle,
                                                Timeout, sOrgFilename, lngTraPrepSize, mlngFileRetryCNT);
                        }
                        else
                        {
                            // Retry budget exhausted with sizes still unequal: the file is
                            // reported as failed to the caller.
                            bReturn = false;
                            #region -- Log --
                            if (mlngFileRetryCNT > 0)
                            {
                                if (mlngFileRetryCNT > this.mlngFTPFileRetry)
                                {
                                    WriteLogFile("Retry Transfer: " + this.mlngFTPFileRetry + " out of " + this.mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 1, 0, 0, "");
                                }
                                else
                                {
                                    WriteLogFile("Retry Transfer: " + mlngFileRetryCNT + " out of " + this.mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 1, 0, 0, "");
                                }

                                if (strNpLog == "MST")
                                {
                                    // The MST detail line always prints the total on both sides of
                                    // "out of", unlike the capped user line above it.
                                    WriteLogFile("Retry Transfer(" + intFileID.ToString() + "): " + this.mlngFTPFileRetry + " out of " + this.mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 0, 1, intFileID, sSubFolder);
                                }
                            }

                            #endregion -- Log --
                        }

                        #endregion -- Checking for FTP file retry count --
                    }




                    #region -- Log --

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Session_RetryIntegrityFailedFiles step 2.", 0, 1, 0, "");
                    }

                    #endregion -- Log --
                }
                else
                {
                    #region -- Log --

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> Ftp is disconnected.", 0, 1, 0, "");
                        WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> Trying to reconnect ftp.", 0, 1, 0, "");

                    }

                    #endregion -- Log --

                    // Reconnects through SessioN_ConnectFTP and, on success, repeats the same
                    // attach, upload, verify and retry sequence as the connected branch.
                    if (SessioN_ConnectFTP(ftp, "Session_RetryIntegrityFailedFiles"))
                    {
                        #region ---- FTP File Transfer Status Notify ----
                        try
                        {
                            ftp.Progress += new EventHandler<ProgressEventArgs>(ftp_Progress);
                            ftp.Error += new EventHandler<ErrorEventArgs>(ftp_Error);
                            ftp.Connection.StateChanged += new EventHandler(ftp_Connection_StateChanged);
                        }
                        catch (Exception)
                        {
                        }
                        #endregion ---- FTP File Transfer Status Notify ----

                        #region -- Log --

                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> Ftp is re-connected.", 0, 1, 0, "");
                            // This branch logs the bRestartSupported field, while the connected
                            // branch logs a fresh DoCheckRestart() result.
                            WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> Restart Supported : " + bRestartSupported.ToString(), 0, 1, 0, "");
                        }

                        #endregion -- Log --

                        ftp.Put(sFile, AppendFS(this.sFTPDirectory, sSubFolder) + sDestFileName, Synchronize.None);
                        long PutedSize = 0;
                        PutedSize = Session_VerifyServer(ftp, AppendFS(this.sFTPDirectory, sSubFolder) + sDestFileName, 0, 0);

                        // Same size rule as the connected branch: the remote file is deleted only
                        // when it is larger than lngTraPrepSize, then the count decides between
                        // another attempt and failure.
                        if (PutedSize != lngTraPrepSize)
                        {
                            if (PutedSize > lngTraPrepSize)
                            {
                                try
                                {
                                    if (ftp.Connected)
                                    {
                                        ftp.Delete(AppendFS(this.sFTPDirectory, sSubFolder) + sDestFileName);
                                    }
                                    else
                                    {
                                        #region -- FTP Session Check --

                                        if (this.SessioN_ConnectFTP(ftp, "Session_RetryIntegrityFailedFiles"))
                                        {
                                            ftp.Delete(AppendFS(this.sFTPDirectory, sSubFolder) + sDestFileName);
                                        }
                                        #endregion -- FTP Session Check --
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }

                            #region -- Checking for FTP file retry count --
                            // Uses the same FTPFileRetry limit as the connected branch, so both
                            // paths give a file the same number of attempts.
                            if (mlngFileRetryCNT < this.FTPFileRetry)
                            {
                                bReturn = Session_RetryIntegrityFailedFiles(ftp, intFileID, sFile, sSubFolder, sDestFileName, Throttle,
                                                    Timeout, sOrgFilename, lngTraPrepSize, mlngFileRetryCNT);
                            }
                            else
                            {
                                bReturn = false;
                                #region -- Log --
                                if (mlngFileRetryCNT > 0)
                                {
                                    if (mlngFileRetryCNT > this.mlngFTPFileRetry)
                                    {
                                        WriteLogFile("Retry Transfer: " + this.mlngFTPFileRetry + " out of " + this.mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 1, 0, 0, "");
                                    }
                                    else
                                    {
                                        WriteLogFile("Retry Transfer: " + mlngFileRetryCNT + " out of " + this.mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 1, 0, 0, "");
                                    }

                                    if (strNpLog == "MST")
                                    {
                                        WriteLogFile("Retry Transfer(" + intFileID.ToString() + "): " + this.mlngFTPFileRetry + " out of " + this.mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 0, 1, intFileID, sSubFolder);
                                    }
                                }

                                #endregion -- Log --
                            }

                            #endregion -- Checking for FTP file retry count --
                        }

                    }
                    else
                    {
                        #region -- Log --
                        // When the reconnect fails the file is not marked failed. The session is
                        // cleared and true is returned, leaving the next step to the caller.
                        WriteLogFile("Session_RetryIntegrityFailedFiles(). --> Re-try failed.", 0, 1, 0, "");
                        WriteLogFile("Session_RetryIntegrityFailedFiles(). File : " + sFile.ToString(), 0, 1, 0, "");
                        #endregion -- Log --

                        this.Ftpsessions = null;
                        return true;
                    }
                }
                #endregion -- Retry --
            }
            catch (Exception ex)
            {
                #region -- Check Cancel --

                // A cancel raised while an exception was in flight wins over every other
                // classification and returns false.
                if (this.BackupProgressStatus == "Cancel")
                {
                    return false;
                }
                #endregion -- Check Cancel --

                // The check uses the full ex.ToString() text, which includes the exception type
                // name and any inner exceptions. A Dart protocol error therefore ends this attempt
                // with logout, a cleared session and true, before any retry counting.
                if (ex.ToString().Contains("Dart.Ftp.FtpProtocolException"))
                {
                    this.Ftpsessions = null;
                    mlngFileRetryCNT = mlngFileRetryCNT - 1;
                    this.Session_Logout(ftp);
                    return true;
                }

                // Socket-level errors found anywhere in the exception text are handled the same
                // way as protocol errors: logout, cleared session, return true.
                if (ex.ToString().Contains("System.Net.Sockets.SocketException"))
                {
                    this.Ftpsessions = null;
                    mlngFileRetryCNT = mlngFileRetryCNT - 1;
                    this.Session_Logout(ftp);
                    return true;
                }

                #region -- Checking for FTP file retry count --

                // Exceptions of other kinds still get a further attempt while the count is below
                // FTPFileRetry, unless the connection is gone or the login was rejected.
                if (mlngFileRetryCNT < this.FTPFileRetry)
                {
                    #region ---- After retry ftp session will be disconnected at begining ----
                    // A session that is no longer connected is handed back to the caller as a lost
                    // connection rather than retried on a dead link.
                    if (!ftp.Connected)
                    {
                        WriteLogFile("Session_RetryIntegrityFailedFiles(2) => FTP is disconnected for the file - " + sFile.ToString(), 0, 1, 0, "");
                        this.Ftpsessions = null;
                        return true;
                    }
                    #endregion ---- Connection refused  ----

                    // A 530 login rejection matched in the message text clears the session and
                    // returns true without a retry or a logout.
                    if (ex.Message.ToString().Contains("Dart.Ftp.FtpProtocolException: 530 Please login with Endpoint and PASS"))
                    {
                        this.Ftpsessions = null;
                        return true;
                    }

                    // The nested retry runs before the message is classified. The branches below
                    // can then replace its result with true after logging out, or send PASV, or
                    // only log.
                    bReturn = Session_RetryIntegrityFailedFiles(ftp, intFileID, sFile, sSubFolder, sDestFileName, Throttle,
                                        Timeout, sOrgFilename, lngTraPrepSize, mlngFileRetryCNT);

                    // A message about the binary data connection only adjusts the local count;
                    // bReturn keeps the nested retry's result.
                    if (ex.Message.ToString().Contains("150 Opening Binary mode data connection"))
                    {
                        mlngFileRetryCNT = mlngFileRetryCNT - 1;
                    }
                    else if (ex.Message.ToString().Contains("Control connection unexpectedly closed"))
                    {
                        mlngFileRetryCNT = mlngFileRetryCNT - 1;
                        this.Session_Logout(ftp);
                        this.Ftpsessions = null;
                        return true;
                    }
                    else if (ex.Message.ToString().Contains("A connection attempt failed"))
                    {
                        mlngFileRetryCNT = mlngFileRetryCNT - 1;
                        this.Session_Logout(ftp);
                        this.Ftpsessions = null;
                        return true;
                    }
                    else if (ex.Message.ToString().Contains("An existing connection was forcibly closed"))
                    {
                        mlngFileRetryCNT = mlngFileRetryCNT - 1;
                        this.Session_Logout(ftp);
                        this.Ftpsessions = null;
                        return true;
                    }
                    else if (ex.Message.ToString().Contains("An established connection was aborted"))
                    {
                        mlngFileRetryCNT = mlngFileRetryCNT - 1;
                        this.Session_Logout(ftp);
                        this.Ftpsessions = null;
                        return true;
                    }
                    else if (ex.Message.ToString().Contains("Request: PASV"))
                    {
                        // When the failure text mentions a PASV request, a raw PASV command is
                        // sent on the control connection after the nested retry. Its response is
                        // not inspected.
                        Response r = ftp.Send("PASV");
                        mlngFileRetryCNT = mlngFileRetryCNT - 1;
                    }
                    else
                    {
                        #region Log
                        // Unclassified errors are only logged here, with the same capped counter
                        // as the other retry lines, and bReturn keeps the nested retry's result.
                        if (mlngFileRetryCNT > 0)
                        {
                            if (mlngFileRetryCNT > this.mlngFTPFileRetry)
                            {
                                WriteLogFile("Retry Transfer: " + this.mlngFTPFileRetry + " out of " + this.mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 1, 0, 0, "");
                            }
                            else
                            {
                                WriteLogFile("Retry Transfer: " + mlngFileRetryCNT + " out of " + this.mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 1, 0, 0, "");
                            }
                        }

                        if (this.strNpLog == "MST")
                        {
                            WriteLogFile("Re-try Transfer(" + intFileID.ToString() + "): " + mlngFileRetryCNT + " out of " + this.mlngFTPFileRetry + " for File = " + sOrgFilename.ToString(), 3, 1, 0, "");
                        }
                        #endregion -- Log --
                    }
                }
                else
                {
                    // Retries are exhausted, so the default result is failure. The
                    // connection-failure messages below still override it with true, after logging
                    // out and clearing the session.
                    bReturn = false;

                    if (ex.Message.ToString().Contains("150 Opening Binary mode data connection"))
                    {
                        mlngFileRetryCNT = mlngFileRetryCNT - 1;
                    }
                    else if (ex.Message.ToString().Contains("Control connection unexpectedly closed"))
                    {
                        mlngFileRetryCNT = mlngFileRetryCNT - 1;
                        this.Session_Logout(ftp);
                        this.Ftpsessions = null;
                        return true;
                    }
                    else if (ex.Message.ToString().Contains("A connection attempt failed"))
                    {
                        mlngFileRetryCNT = mlngFileRetryCNT - 1;
                        this.Session_Logout(ftp);
                        this.Ftpsessions = null;
                        return true;
                    }
                    else if (ex.Message.ToString().Contains("An existing connection was forcibly closed"))
                    {
                        mlngFileRetryCNT = mlngFileRetryCNT - 1;
                        this.Session_Logout(ftp);
                        this.Ftpsessions = null;
                        return true;
                    }
                    else if (ex.Message.ToString().Contains("An established connection was aborted"))
                    {
                        mlngFileRetryCNT = mlngFileRetryCNT - 1;
                        this.Session_Logout(ftp);
                        this.Ftpsessions = null;
                        return true;
                    }
                    else if (ex.Message.ToString().Contains("Request: PASV"))
                    {
                        mlngFileRetryCNT = mlngFileRetryCNT - 1;
                        // The order differs from the retry branch: the count is adjusted first and
                        // then PASV is sent. The result stays false.
                        Response r = ftp.Send("PASV");
                    }
                    else
                    {
                        #region -- Log --
                        if (mlngFileRetryCNT > 0)
                        {
                            if (mlngFileRetryCNT > this.mlngFTPFileRetry)
                            {
                                WriteLogFile("Retry Transfer(I): " + this.mlngFTPFileRetry + " out of " + this.mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 1, 0, 0, "");
                            }
                            else
                            {
                                WriteLogFile("Retry Transfer(I): " + mlngFileRetryCNT + " out of " + this.mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 1, 0, 0, "");
                            }

                            // The detailed log gets the full exception text and the plain log gets
                            // only the file name, both only when the count is above zero.
                            WriteLogFile("FILE NOT TRANSFERRED. FILE NAME = " + sOrgFilename.ToString() + " REASON: " + ex.ToString(), 0, 1, 0, "");
                            WriteLogFile("FILE NOT TRANSFERRED. FILE NAME = " + sOrgFilename.ToString(), 0, 0, 0, "");

                        }
                        #endregion -- Log --
                    }
                }

                #endregion -- Checking for FTP file retry count --

            }

            // Reached on a matched size (true), after a nested retry (its result), or with false
            // from an exhausted or failed catch path that did not return early.
            return bReturn;
        }

        /// <summary>
        /// Parses the OLE DB connection string, replaces the value of any of three password keys
        /// with asterisks, and returns the rebuilt string for logging.
        /// </summary>
        private static string MaskConnectionString(string sConnString)
        {
            try
            {
                OleDbConnectionStringBuilder builder = new OleDbConnectionStringBuilder(sConnString);
                // Only these three key names are masked; a password stored under any other key
                // keeps its value.
                foreach (string sKey in new string[] { "Jet OLEDB:Database Password", "Password", "Pwd" })
                {
                    if (builder.ContainsKey(sKey))
                    {
                        builder[sKey] = "*****";
                    }
                }
                return builder.ConnectionString;
            }
            catch (Exception)
            {
                // If the builder cannot parse the string, an empty string is returned, so the log
                // line shows no connection details at all.
                return "";
            }
        }

        #region -- Update Patch Information To MDB  --

        /// <summary>
        /// Writes the new patch count, and when there is a previous base also the catalog ID and
        /// base patch name, to the Patch row matched by set ID and file name. It then removes the
        /// superseded patch files from the bit-backup temp folder. It returns true once the UPDATE
        /// runs without an error from the command, and false when the outer catch handles an
        /// exception. PatchStatus is accepted but not used in this method.
        /// </summary>
        private bool UpdatePatch_MDB(string sTransConnStr, int intSetNameID, string sFileName, string sExtension, string BasePatchName, string LastBaseName, int PatchCount, int PatchStatus, string sFilePathforBitBackup)
        {
            long lngCatalogID = 0;
            string sFileName_tobe_Deleted = "";

            #region log
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling UpdatePatch_MDB() => Begin.", 0, 0, 0, "");
                // The stopwatch is started once here, outside the retry label, so the elapsed time
                // logged at the end covers every retry and every sleep.
                swTransDB.Start();
            }
            #endregion

            // These lookups run before the try block, so an exception from GetCatalogID_MDB or
            // GetPatchName_MDB reaches the caller instead of this method's handlers. They also
            // receive the file name before quote escaping.
            lngCatalogID = GetCatalogID_MDB(sTransConnStr, intSetNameID, sFileName, sExtension);

            // For any PatchCount other than 1, the patch name returned for this set, path,
            // extension and catalog entry is looked up so it can be removed after the update
            // succeeds.
            if (PatchCount != 1)
            {
                sFileName_tobe_Deleted = GetPatchName_MDB(sTransConnStr, this.SetID, sFilePathforBitBackup, sExtension, lngCatalogID);
            }

            // Doubles single quotes for the SQL literal, so O'Neil.doc becomes O''Neil.doc. It is
            // done once, before the start label, so jumping back does not escape the name again.
            sFileName = sFileName.Replace("'", "''");
            string sQuery = "";

            if (this.strNpLog == "True" || this.strNpLog == "Trans")
            {
                WriteLogFile("Calling UpdatePatch_MDB().", 0, 1, 0, "");
            }
            // These counters are declared before the label, so they are shared by every jump back
            // to start. With MDB_RETRY_COUNT = 3 each error kind gets at most three extra attempts
            // in total.
            int mdb_count = 0;
            int mdbLock_count = 0;

        // Jumping back here rebuilds the query and opens a new connection on every retry.
        start:
            try
            {
                using (OleDbConnection con = new OleDbConnection(sTransConnStr))
                {
                    // With no previous base only PatchCount changes. Otherwise CatalogID and
                    // BasePatchName are rewritten as well, with BasePatchName quote-escaped inline
                    // each time the query is built.
                    if (string.IsNullOrEmpty(LastBaseName))
                    {
                        sQuery = "Update [Patch] Set PatchCount = " + PatchCount + " Where [SetNameID] = " + intSetNameID +
                                        " and FileName = '" + sFileName + "'";
                    }
                    else
                    {
                        sQuery = "Update [Patch] Set CatalogID = " + lngCatalogID + ", BasePatchName = '" + BasePatchName.Replace("'", "''") +
                                        "', PatchCount = " + PatchCount + " Where [SetNameID] = " + intSetNameID +
                                            " and FileName = '" + sFileName + "'";
                    }

                    if ((this.strNpLog == "True" || this.strNpLog == "Trans"))
                    {
                        // The connection string is logged only through MaskConnectionString, never
                        // in raw form.
                        WriteLogFile("UpdatePatch_MDB() --> sConnString : " + MaskConnectionString(sTransConnStr), 0, 1, 0, "");
                        WriteLogFile("UpdatePatch_MDB() --> query : " + sQuery, 0, 1, 0, "");
                    }

                    con.Open();

                // A "currently locked" error raised while closing jumps back to this label to run
                // the command again, without rebuilding the query.
                retryCommand:
                    using (OleDbCommand objPatchCMD = new OleDbCommand(sQuery, con))
                    {
                        objPatchCMD.CommandTimeout = intCommandTimeOut;
                        objPatchCMD.ExecuteNonQuery();
                        // Temp files are removed only after ExecuteNonQuery returns without
                        // throwing. The affected row count is not checked, so a WHERE clause that
                        // matches no row still leads to the deletions.
                        if (string.IsNullOrEmpty(sFileName_tobe_Deleted) == false)
                        {
                            this.DelFileAndFolder(AppendBS(this.ST_BITBACKUP_TEMPPATH) + sFileName_tobe_Deleted);
                        }

                        // LastBaseName, when given, names the previous base patch file, which is
                        // removed from the same temp folder as the superseded patch.
                        if (string.IsNullOrEmpty(LastBaseName) == false)
                        {
                            this.DelFileAndFolder(AppendBS(this.ST_BITBACKUP_TEMPPATH) + LastBaseName);
                        }
                        objPatchCMD.Dispose();
                    }

                    // Close and Dispose run in their own try so that errors on closing get their
                    // own retry handling and do not reach the outer catch. Once past the retry
                    // jumps, these errors are logged but the method still returns true.
                    try
                    {
                        con.Close();
                        con.Dispose();
                    }
                    catch (System.Exception ex)
                    {
                        // A "placed in a state by user" error on close sleeps MDB_DELAY
                        // milliseconds and restarts from a new connection, while mdb_count stays
                        // under MDB_RETRY_COUNT.
                        if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                        {
                            if (mdb_count < MDB_RETRY_COUNT)
                            {
                                System.Threading.Thread.Sleep(MDB_DELAY);
                                mdb_count++;
                                goto start;
                            }
                            else
                            {
                                WriteLogFile("Excp(UpdatePatch_MDB(DB)).." + " Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                            }
                        }
                        else if (ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            if (mdbLock_count < MDB_RETRY_COUNT)
                            {
                                System.Threading.Thread.Sleep(MDB_DELAY);
                                mdbLock_count++;
                                goto retryCommand;
                            }
                            else
                            {
                                WriteLogFile("Excp(UpdatePatch_MDB(DB)).." + " Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                            }
                        }
                        else if ((ex.Message.ToString().ToLower().Contains("system resource exceeded") ||
                        ex.Message.ToString().ToLower().Contains("unspecified error")))
                        {
                            // Resource-exhaustion and unspecified errors are stored in
                            // sTrans_DBError and passed to WriteBackupErrorinSessioninfo so the
                            // session records the database error.
                            sTrans_DBError = ex.Message.ToString();
                            this.WriteBackupErrorinSessioninfo(this.sTrans_DBError);
                        }

                        WriteLogFile("Excp(UpdatePatch_MDB(con.Close))." + " Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                    }
                }

                #region log
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string ts = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("UpdatePatch_MDB() => swTransDB : " + ts, 0, 0, 0, "");
                    WriteLogFile("UpdatePatch_MDB() => End.", 0, 0, 0, "");
                    WriteLogFile(" ", 0, 0, 0, "");
                }
                #endregion

                // Success means the command ran; errors during close that passed through the inner
                // catch still end here with true.
                return true;
            }
            catch (Exception ex)
            {
                // The outer catch covers opening, command and delete failures. The "placed in a
                // state" case shares mdb_count with the close handler and restarts from a new
                // connection.
                if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                {
                    if (mdb_count < MDB_RETRY_COUNT)
                    {
                        System.Threading.Thread.Sleep(MDB_DELAY);
                        mdb_count++;
                        goto start;
                    }
                    else
                    {
                        WriteLogFile("Excp(UpdatePatch_MDB(DB)).." + " Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                    }
                }
                else if ((ex.Message.ToString().ToLower().Contains("system resource exceeded") ||
                        ex.Message.ToString().ToLower().Contains("unspecified error")))
                {
                    sTrans_DBError = ex.Message.ToString();
                    this.WriteBackupErrorinSessioninfo(this.sTrans_DBError);
                }
                else if (ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    // A "currently locked" error in this catch restarts from start, not from
                    // retryCommand, so the connection is rebuilt. Only after mdbLock_count reaches
                    // MDB_RETRY_COUNT is the error recorded for the session.
                    if (mdbLock_count < MDB_RETRY_COUNT)
                    {
                        System.Threading.Thread.Sleep(MDB_DELAY);
                        mdbLock_count++;
                        goto start;
                    }
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(this.sTrans_DBError);
                }

                // Every error that was not retried logs the message, the masked connection string
                // and the query text before the method returns false.
                WriteLogFile("Excp(UpdatePatch_MDB())." + " Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                WriteLogFile("UpdatePatch_MDB() --> sConnString : " + MaskConnectionString(sTransConnStr), 0, 1, 0, "");
                WriteLogFile("UpdatePatch_MDB() --> query : " + sQuery, 0, 1, 0, "");

                #region log
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();

                    string ts = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("UpdatePatch_MDB() => swTransDB : " + ts, 0, 0, 0, "");
                    WriteLogFile("UpdatePatch_MDB() => End.", 0, 0, 0, "");
                    WriteLogFile(" ", 0, 0, 0, "");
                }
                #endregion

                return false;
            }
        }

        /// <summary>
        /// The SQL Server counterpart of UpdatePatch_MDB. It builds the same UPDATE with N''
        /// Unicode literals and runs it through UpdateRecordstoSQLDB against the RBBACKUP database.
        /// There are no retry loops. Temp-file cleanup and a true result depend on a positive count
        /// returned by UpdateRecordstoSQLDB.
        /// </summary>
        private bool UpdatePatch_SQL(int intSetNameID, string sFileName, string sExtension, string BasePatchName,
                                        string LastBaseName, int PatchCount, int PatchStatus, string sFilePathforBitBackup)
        {
            try
            {
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    WriteLogFile("Calling UpdatePatch_SQL() => Begin.", 0, 0, 0, "");
                    swTransDB.Start();
                }

                long lngCatalogID = 0;
                string sFileName_tobe_Deleted = "";
                // Unlike the MDB version, these lookups are inside the try, so their exceptions
                // are logged here and the method returns false.
                lngCatalogID = GetCatalogID_SQL(intSetNameID, sFileName, sExtension);
                if (PatchCount != 1)
                {
                    sFileName_tobe_Deleted = GetPatchName_SQL(this.SetID, sFilePathforBitBackup, sExtension, lngCatalogID);
                }

                // Quote doubling is done once, after the lookups, so they receive the unescaped
                // name and only the query literal is escaped.
                sFileName = sFileName.Replace("'", "''");
                string sQuery = "";

                // Same two query shapes as the MDB version; the N prefix keeps non-ASCII file and
                // patch names intact as nvarchar literals.
                if (string.IsNullOrEmpty(LastBaseName))
                {
                    sQuery = "Update [Patch] Set PatchCount = " + PatchCount +
                                    " Where [SetNameID] = " + intSetNameID +
                                    " and FileName = N'" + sFileName + "'";
                }
                else
                {
                    sQuery = "Update [Patch] Set CatalogID = " + lngCatalogID + ", BasePatchName = N'" + BasePatchName.Replace("'", "''") +
                                    "', PatchCount = " + PatchCount + " Where [SetNameID] = " + intSetNameID +
                                        " and FileName = N'" + sFileName + "'";
                }

                // The server name, user and password fields are passed to UpdateRecordstoSQLDB.
                // Only a return value greater than zero counts as an update, so zero or a negative
                // value leads to the false branch.
                if (this.UpdateRecordstoSQLDB(sQuery, "RBBACKUP", this.SQLServerName, this.SQLUserName, this.SQLPassword) > 0)
                {
                    // Superseded patch files are removed only after the UPDATE has affected at
                    // least one row.
                    if (string.IsNullOrEmpty(sFileName_tobe_Deleted) == false)
                    {
                        this.DelFileAndFolder(AppendBS(this.ST_BITBACKUP_TEMPPATH) + sFileName_tobe_Deleted);
                    }

                    if (string.IsNullOrEmpty(LastBaseName) == false)
                    {
                        this.DelFileAndFolder(AppendBS(this.ST_BITBACKUP_TEMPPATH) + LastBaseName);
                    }

                    #region log
                    if (strNpLog == "DB" || strNpLog == "DB-Trans")
                    {
                        swTransDB.Stop();

                        string ts = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                        WriteLogFile("UpdatePatch_SQL() => swTransDB : " + ts, 0, 0, 0, "");
                        WriteLogFile("UpdatePatch_SQL() => End.", 0, 0, 0, "");
                        WriteLogFile(" ", 0, 0, 0, "");
                    }
                    #endregion

                    return true;
                }
                else
                {
                    #region log
                    if (strNpLog == "DB" || strNpLog == "DB-Trans")
                    {
                        swTransDB.Stop();

                        string ts = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                        WriteLogFile("UpdatePatch_SQL() => swTransDB : " + ts, 0, 0, 0, "");
                        WriteLogFile("UpdatePatch_SQL() => End.", 0, 0, 0, "");
                        WriteLogFile(" ", 0, 0, 0, "");
                    }
                    #endregion

                    // No row updated: no files are deleted, and the caller gets false.
                    return false;
                }
            }
            catch (Exception ex)
            {

                // Only resource-exhaustion, unspecified and lock errors are copied to
                // sTrans_DBError and the session info. Every exception, whatever its kind, is
                // logged below, and none is retried.
                if ((ex.Message.ToString().ToLower().Contains("system resource exceeded") ||
                        ex.Message.ToString().ToLower().Contains("unspecified error")))
                {
                    sTrans_DBError = ex.Message.ToString();
                    this.WriteBackupErrorinSessioninfo(this.sTrans_DBError);
                }
                else if (ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(this.sTrans_DBError);
                }

                WriteLogFile("Excp(UpdatePatch_SQL())." + " Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                #region log
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();

                    string ts = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("UpdatePatch_SQL() => swTransDB : " + ts, 0, 0, 0, "");
                    WriteLogFile("UpdatePatch_SQL() => End.", 0, 0, 0, "");
                    WriteLogFile(" ", 0, 0, 0, "");
                }
                #endregion

                // Every exception ends with false once the error has been recorded and the timer
                // stopped.
                return false;
            }
        }

        #endregion -- Update Patch Information To MDB  --

    }
}
