using Dart.PowerTCP.Ftp;
using System;
using System.Linq;
using System.IO;
using System.Net.Sockets;
using System.Diagnostics;
using System.Threading;

namespace VelreVel
{
    public partial class TransferLibrary
    {

        /// <summary>
        /// Hands an upload that failed its integrity check to the external helper program. It
        /// deletes the remote copy, closes this client's session, writes the job to BCTransfer.ini,
        /// starts the helper if it is not running, and then polls the file about once a second. It
        /// returns true on "Completed", false on "Error", on a cancel or on an exception, and
        /// otherwise whether the server size matches lngTraPrepSize.
        /// </summary>
        bool RetryIntegrityFailedFileswithOldClient(string sFile, string sSubFolder, string sDestFileName, 
                                      int Throttle, int Timeout,
                                      string sOrgFilename, long lngTraPrepSize)
        {

            // Verbose logging runs only when strNpLog is exactly "True" or "Trans"; any other
            // value, empty included, skips these lines. The same test guards every detailed log
            // line below, while the result and exception lines are written always.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient().", 0, 1);
            }


            // rc is only read at the final return, after the size comparison has overwritten it;
            // every other exit returns a literal, so its starting value of true never reaches the
            // caller.
            bool rc = true;
            try
            {

                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> sFile : " + sFile, 0, 1);
                    WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> sSubFolder : " + sSubFolder, 0, 1);
                    WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> sDestFileName : " + sDestFileName, 0, 1);
                    WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> bUsePassive : " + bUsePassive.ToString(), 0, 1);
                    WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 1", 0, 1);
                }
                

                #region Delete file

                /*
                * Delete the file if exist. Prevent file spec being overwrote by SFTP.
                */
                try
                {
                    // If the session is down, a single ConnectHSFTP attempt is made and the delete
                    // is skipped when it returns false. Any error, such as a remote file that is
                    // not there, is swallowed, so the hand-off goes ahead either way.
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
                catch (Exception)
                {

                }



                try
                {
                    // The session is closed whether or not the delete worked, and a failing Close
                    // is ignored. The final size check reconnects on its own.
                    ftpClnt.Close();
                }
                catch (Exception)
                {

                }


                #endregion


                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 2", 0, 1);
                }

                // Before the first status read the method waits at least 8 seconds in all: 1 s
                // here, 3 s after writing the file and 4 s after the launch step.
                Thread.Sleep(1000);

                // The same path, AppendBS(MDBPath) + "BCTransfer.ini", is built again for every
                // later delete, so any change to it must be made in all places.
                INIFile obj = new INIFile(AppendBS(MDBPath) + "BCTransfer.ini");
                // Each value goes through ToString(), so a null string field such as sUsername or
                // sAccount throws here; the outer catch then logs it and the method returns false
                // before the program is started.
                obj.IniWriteValue("Backup", "ftpurl", ST_ServerURL.ToString());
                obj.IniWriteValue("Backup", "port", ST_Port.ToString());
                obj.IniWriteValue("Backup", "username", sUsername.ToString());
                // The password is written to the settings file as plain text. The file is deleted
                // once the helper has ended, and after a "Completed" or "Error" result. It stays on
                // disk after a cancel, which the running helper reads from it, and after an
                // exception.
                obj.IniWriteValue("Backup", "password", sPassword.ToString());
                obj.IniWriteValue("Backup", "accountgroup", sAccount.ToString());
                obj.IniWriteValue("Backup", "filename", sFile.ToString());
                // The key names, not the variable names, decide what the file carries: the
                // subfolder goes under "extension" and the destination name under "storename".
                obj.IniWriteValue("Backup", "extension", sSubFolder.ToString());
                obj.IniWriteValue("Backup", "storename", sDestFileName.ToString());
                // filesize is lngTraPrepSize, the same expected byte count that the final server
                // check compares against.
                obj.IniWriteValue("Backup", "filesize", lngTraPrepSize.ToString());
                obj.IniWriteValue("Backup", "rcdid", ST_LoginRcdID.ToString());

                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 3", 0, 1);
                }


                // IsTraStart is read only after this 3-second pause, so a running program has time
                // to mark the file as started.
                Thread.Sleep(3000);

                IsTraStart = obj.IniReadValue("Transfer", "IsStarted");
                // Any value other than exactly "True", including a missing key read back as empty,
                // leads to a launch; a file already marked as started means no second copy is
                // started.
                if (IsTraStart != "True")
                {

                    try
                    {

                        // UseShellExecute is true, so the bare file name is resolved by the shell
                        // and not against MDBPath; the fallback below covers the case where it is
                        // not found.
                        ProcessStartInfo pStartInfo = new ProcessStartInfo();
                        pStartInfo.FileName = "velreVel.exe";
                        pStartInfo.CreateNoWindow = false;
                        pStartInfo.UseShellExecute = true;
                        // Windows major version 6 and above gets the "runas" verb, which asks for
                        // elevation; older versions start it with no verb.
                        if (System.Environment.OSVersion.Version.Major >= 6)
                        {
                            pStartInfo.Verb = "runas";
                        }
                        Process pProcess = new Process();
                        pProcess.StartInfo = pStartInfo;
                        pProcess.Start();

                    }
                    catch (Exception ex)
                    {
                        // The fallback runs only when the message matches this exact text. It sets
                        // WorkingDirectory to MDBPath, where the shell then looks for the bare
                        // name. It is not inside its own try, so if it throws, the outer catch
                        // returns false. Any other launch error is swallowed; with no process
                        // running, the loop ends on its first pass.
                        if (ex.Message.ToString() == "The system cannot find the file specified")
                        {

                            ProcessStartInfo pStartInfo = new ProcessStartInfo();
                            pStartInfo.FileName = "velreVel.exe";
                            pStartInfo.WorkingDirectory = MDBPath;
                            pStartInfo.CreateNoWindow = false;
                            pStartInfo.UseShellExecute = true;
                            if (System.Environment.OSVersion.Version.Major >= 6)
                            {
                                pStartInfo.Verb = "runas";
                            }
                            Process pProcess = new Process();
                            pProcess.StartInfo = pStartInfo;
                            pProcess.Start();
                        }
                    }

                }

                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 4", 0, 1);
                }

                // This 4-second pause comes before the first process check; if the program has not
                // appeared by then, the loop sees no process and ends after one pass.
                Thread.Sleep(4000);

                // The loop has no time limit and only ends on a user cancel or when no process
                // named "velrevel" is found. A helper that hangs while still running keeps this
                // method waiting.
                while (true)
                {


                    #region Get Transfer Status

                    // All four keys are read again on every pass into class fields, so after the
                    // loop they hold the values from the last pass, and those values pick the
                    // result.
                    IsTraCom = obj.IniReadValue("Transfer", "IsTransferCompleted");
                    sTraStat = obj.IniReadValue("Transfer", "TransferStatus");
                    sTraByte = obj.IniReadValue("Transfer", "TransferredBytes");
                    sTraErrMsg = obj.IniReadValue("Transfer", "ErrorMsg");

                    // Only the exact status "Connecting to Server" sets a message; any other
                    // non-empty status clears ST_ServerStatus, and an empty status leaves it
                    // unchanged.
                    if (!string.IsNullOrEmpty(sTraStat))
                    {
                        if (sTraStat == "Connecting to Server")
                        {
                            ST_ServerStatus = "Connecting to server...";
                        }else
                        {
                            ST_ServerStatus = "";
                        }
                    }

                    // A value that is not a whole number is ignored and FTPBytesTransferred keeps
                    // its last value; for example "1048576" sets it to 1048576, while "12.5"
                    // changes nothing.
                    if (!string.IsNullOrEmpty(sTraByte))
                    {
                        try
                        {
                            FTPBytesTransferred = Convert.ToInt64(sTraByte);
                        }
                        catch { }
                    }

                    #endregion

                    Thread.Sleep(1000);

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> IsTraCom : " + IsTraCom.ToString(), 0, 1);
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> sTraStat : " + sTraStat.ToString(), 0, 1);
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> sTraByte : " + sTraByte.ToString(), 0, 1);
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> sTraErrMsg : " + sTraErrMsg.ToString(), 0, 1);
                    }

                    // The cancel flag is written to the Backup section and the loop ends at once,
                    // without deleting the file. The status read on this pass is still tested
                    // below.
                    if (BackupProgressStatus == "Cancel")
                    {
                        obj.IniWriteValue("Backup", "IsCancelled", "True");
                        break;
                    }

                    // The lookup name is "velrevel" while the started file is "velreVel.exe"; the
                    // loop treats the helper's exit as the end of the transfer, whatever the
                    // status keys say.
                    Boolean IsProcRunning = IsProcessOpen("velrevel");
                    if (IsProcRunning == false)
                    {
                        // No helper reads the settings file any more, so it is removed with the
                        // password in it. The status read above still decides the result.
                        try
                        {
                            File.Delete(AppendBS(MDBPath) + "BCTransfer.ini");
                        }
                        catch { }
                        break;
                    }

                }

                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 5", 0, 1);
                    WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> Do While End.", 0, 1);
                    WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> sTraStat : " + sTraStat.ToString(), 0,1);
                    WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> IsTraCom : " + IsTraCom.ToString(), 0,1);
                }


                // The last status read decides the outcome: "Completed" gives true and "Error"
                // gives false, both after removing the settings file. "" or "Running" only test
                // for a cancel, and any other text, for example "Connecting to Server", goes on to
                // the size check.
                if (sTraStat == "Completed")
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 6", 0, 1);
                    }

                    if (File.Exists(AppendBS(MDBPath) + "BCTransfer.ini"))
                    {
                        try
                        {
                            File.Delete(AppendBS(MDBPath) + "BCTransfer.ini");
                        }
                        catch { }
                    }

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> Transfer completed.", 0, 1);
                    }

                    // A "Completed" result returns true without reconnecting or checking the
                    // server size.
                    return true;
                }
                else if (sTraStat == "Error")
                {

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 7", 0, 1);
                    }

                    if (File.Exists(AppendBS(MDBPath) + "BCTransfer.ini"))
                    {
                        try
                        {
                            File.Delete(AppendBS(MDBPath) + "BCTransfer.ini");
                        }
                        catch { }
                    }

                    // These two lines are written whatever strNpLog holds, so every failed
                    // hand-off is logged with the error text the program reported.
                    WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> Re-try failed.", 0, 1);
                    WriteLogFile("RetryIntegrityFailedFileswithOldClient(). Err : " + sTraErrMsg.ToString(), 0, 1);

                    return false;
                }
                else if (sTraStat == "" || sTraStat == "Running")
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 8", 0, 1);
                    }
                    // A cancel returns false here only when the status was empty or "Running"; a
                    // cancel seen with some other status still reaches the size check, whose
                    // result is then returned.
                    if (BackupProgressStatus == "Cancel") return false;
                }


                // The reconnect result is only logged; VerifyServer runs even when ConnectHSFTP
                // returns false.
                if (ConnectHSFTP())
                {
                    WriteLogFile("Ftp is connected!", 0, 1);
                }

                long lngServerSize = 0;
                // rc is true only on an exact match. For example, with 5,000 bytes expected, a
                // server size of 5,000 gives true and 4,096 gives false.
                lngServerSize = VerifyServer((AppendFS(sFTPDirectory, sSubFolder) + sDestFileName), lngTraPrepSize);
                rc = (lngServerSize == lngTraPrepSize);

            }
            catch (Exception ex)
            {

                // Any exception in the steps above ends up here, and the method returns false
                // after logging the message.
                WriteLogFile("Excp(RetryIntegrityFailedFileswithOldClient). Ex : " + ex.Message.ToString(), 0, 1);

                // On cancel, as on any other exception, the method returns false.
                return false;
            }

            return rc;
        }

        /// <summary>
        /// Counts this attempt against the retry limit, uploads the file again through ftpClnt and
        /// checks the server size. Only when the size still differs does it write BCTransfer.ini,
        /// start velreVel.exe and poll the file. It returns true when the first size check matches
        /// or the program reports "Completed", and false on a cancel, an exhausted limit, a failed
        /// reconnect or an "Error" status. On an exception it may retry through
        /// RetryIntegrityFailedFileswithOldClient.
        /// </summary>
        bool RetryIntegrityFailedFileswithOldClient_Old(string sFile, string sSubFolder, string sDestFileName,
                                      int Throttle, int Timeout,
                                      string sOrgFilename, long lngTraPrepSize)
        {

            // Unlike the method above, this entry line and most step lines below are written
            // without the strNpLog test.
            WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient().", 0, 1);

            bool rc = true ;
            try
            {
                // The cancel test comes before the counter is raised, so a cancelled call uses up
                // no retry.
                if (BackupProgressStatus == "Cancel") { return false; }

                #region Retry counter

                // When intIntegrityMaxRetry is positive it becomes the limit. Otherwise the
                // counter is reset to 0 and mlngFTPFileRetry keeps whatever value it already had.
                if (intIntegrityMaxRetry > 0)
                {
                    mlngFTPFileRetry = intIntegrityMaxRetry;
                }
                else
                {
                    mlngFileRetryCNT = 0;
                }

                // Example with a limit of 3: a counter of 2 becomes 3, which is not over the
                // limit, so "3 out of 3" is logged and the upload goes ahead. A counter of 3
                // becomes 4 and the method returns false.
                mlngFileRetryCNT++;

                // The wait comes before the limit test, so an attempt that is then refused still
                // waits; FTPFileRetryAfter 5 means 5,000 ms.
                if (FTPFileRetryAfter > 0)
                {
                    Thread.Sleep(FTPFileRetryAfter * 1000);
                }

                if (mlngFileRetryCNT > 0)
                {
                    if (mlngFileRetryCNT > mlngFTPFileRetry)
                    {
                        WriteLogFile("Retry Transfer: " + mlngFTPFileRetry + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 3, 1);
                        return false;
                    }

                    WriteLogFile("Retry Transfer: " + mlngFileRetryCNT + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 3, 1);
                }

                #endregion

                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient().", 0, 1);
                }

                // The connected branch and the reconnect branch below carry out the same upload,
                // size check and hand-off; a change to one needs the same change in the other.
                if (ftpClnt.Connected)
                {

                    #region Register FTP Event

                    try
                    {
                        // The handlers are detached before they are added again, so repeated calls
                        // add no further subscriptions.
                        DetachFtpHandlers();
                        ftpClnt.Progress += new Dart.PowerTCP.Ftp.FtpProgressEventHandler(ftpClient_Progress);
                        ftpClnt.Trace += new Dart.PowerTCP.Ftp.SegmentEventHandler(ftpClnt_Trace);
                        ftpClnt.ConnectedChanged += new EventHandler(ftpClnt_ConnectedChanged);
                    }
                    catch (Exception)
                    {

                    }

                    #endregion

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Ftp connected.", 0, 1);
                        // DoCheckRestart is called only for this log line and only when verbose
                        // logging is on.
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> Restart Supported : " + DoCheckRestart().ToString(), 0, 1);
                    }

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient step 1.", 0, 1);
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> sFile : " + sFile, 0, 1);
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> sSubFolder : " + sSubFolder, 0, 1);
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> sDestFileName : " + sDestFileName, 0, 1);
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> bUsePassive : " + bUsePassive.ToString(), 0, 1);
                    }

                    #region Do the transfer : Using FTP Client of current

                    ftpClnt.Restart = true;

                    // A Throttle of 0 or less leaves MaxTransferRate at whatever it was before.
                    if (Throttle > 0)
                    {
                        ftpClnt.MaxTransferRate = Throttle;
                    }

                    // These three fields are reset just before and just after the upload, so
                    // isTransFrRunning is true only while Put runs; if Put throws, they stay in
                    // their running state and the catch block below takes over.
                    intTransCNTR = 0;
                    dtDisconnectFTPAfter = System.DateTime.Now;
                    isTransFrRunning = true;

                    // Put runs on this thread, and the method waits for it to finish before
                    // checking the size.
                    ftpClnt.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName + sFileExt);

                    intTransCNTR = 0;
                    dtDisconnectFTPAfter = System.DateTime.Now;
                    isTransFrRunning = false;

                    #endregion

                    long lngServerSize = 0;
                    // Here VerifyServer gets 0 as its second argument, while the method above
                    // passes lngTraPrepSize; the comparison with lngTraPrepSize is done on the
                    // next line.
                    lngServerSize = VerifyServer((AppendFS(sFTPDirectory, sSubFolder) + sDestFileName), 0);

                    // A matching size skips the whole hand-off and returns true at once through
                    // the else branch.
                    if (lngServerSize != lngTraPrepSize)
                    {

                        WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 1", 0, 1);

                        #region Delete file

                        //Delete the file if exist. Prevent file spec being overwrote by SFTP.
                        try
                        {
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
                        catch (Exception)
                        {

                        }

                        #endregion

                        #region Connect to New Class

                        WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 2", 0, 1);

                        Thread.Sleep(1000);

                        INIFile obj = new INIFile(AppendBS(MDBPath) + "BCTransfer.ini");
                        // This branch writes strFTPURL and strFTPPort as the server and port,
                        // where the method above uses ST_ServerURL and ST_Port.
                        obj.IniWriteValue("Backup", "ftpurl", strFTPURL.ToString());
                        obj.IniWriteValue("Backup", "port", strFTPPort.ToString());
                        obj.IniWriteValue("Backup", "username", sUsername.ToString());
                        obj.IniWriteValue("Backup", "password", sPassword.ToString());
                        obj.IniWriteValue("Backup", "accountgroup", sAccount.ToString());
                        obj.IniWriteValue("Backup", "filename", sFile.ToString());
                        obj.IniWriteValue("Backup", "extension", sSubFolder.ToString());
                        obj.IniWriteValue("Backup", "storename", sDestFileName.ToString());
                        obj.IniWriteValue("Backup", "filesize", lngTraPrepSize.ToString());
                        obj.IniWriteValue("Backup", "rcdid", ST_LoginRcdID.ToString());

                        WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 3", 0, 1);

                        Thread.Sleep(3000);

                        IsTraStart = obj.IniReadValue("Transfer", "IsStarted");
                        if (IsTraStart != "True")
                        {

                            try
                            {
                                // This launch passes no verb, so it does not ask for elevation.
                                // The fallback builds the full path under MDBPath instead of
                                // setting a working directory.
                                System.Diagnostics.Process.Start("velreVel.exe", "");
                            }
                            catch (Exception ex)
                            {
                                if (ex.Message.ToString() == "The system cannot find the file specified")
                                {
                                    String pathToTransferexe = AppendBS(MDBPath) + "velreVel.exe";
                                    System.Diagnostics.Process.Start(pathToTransferexe, "");
                                }
                            }

                        }

                        WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 4", 0, 1);

                        // The wait after the launch is 2 s here, against 4 s in the method above.
                        Thread.Sleep(2000);

                        // This loop ends on a user cancel, when no helper process is found, or
                        // when the helper writes "IsTransferCompleted" as "True" together with an
                        // "Error" or "Completed" status.
                        do
                        {
                            // The process check comes first on each pass. If the program writes
                            // "Completed" and exits, the check on that same pass can still see it
                            // running, and the loop condition then ends on completion. If the
                            // check misses it, the exit path below sets rc false, but the
                            // "Completed" test after the loop still returns true.
                            Boolean IsHelperRunning = IsProcessOpen("velrevel");
                            IsTraCom = obj.IniReadValue("Transfer", "IsTransferCompleted");
                            sTraStat = obj.IniReadValue("Transfer", "TransferStatus");
                            sTraByte = obj.IniReadValue("Transfer", "TransferredBytes");
                            sTraErrMsg = obj.IniReadValue("Transfer", "ErrorMsg");

                            if (!string.IsNullOrEmpty(sTraStat))
                            {
                                // Unlike the loop in the method above, a status other than
                                // "Connecting to Server" leaves ST_ServerStatus unchanged here.
                                if (sTraStat == "Connecting to Server")
                                {
                                    ST_ServerStatus = "Connecting to server...";
                                }
                            }

                            if (!string.IsNullOrEmpty(sTraByte))
                            {
                                try
                                {
                                    FTPBytesTransferred = Convert.ToInt64(sTraByte);
                                }
                                catch { }
                            }

                            Thread.Sleep(1000);

                            WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> IsTraCom : " + IsTraCom.ToString(), 0, 1);
                            WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> sTraStat : " + sTraStat.ToString(), 0, 1);
                            WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> sTraByte : " + sTraByte.ToString(), 0, 1);
                            WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> sTraErrMsg : " + sTraErrMsg.ToString(), 0, 1);

                            if (BackupProgressStatus == "Cancel" || !IsHelperRunning)
                            {
                                rc = false;
                                // A helper that has ended reads the settings file no more, so it
                                // is removed with the password in it.
                                if (!IsHelperRunning)
                                {
                                    try
                                    {
                                        File.Delete(AppendBS(MDBPath) + "BCTransfer.ini");
                                    }
                                    catch { }
                                }
                                break;
                            }

                        } while (!((IsTraCom == "True") && (sTraStat == "Error" || sTraStat == "Completed")));

                        WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 5", 0, 1);
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> Do While End.", 0, 1);
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> sTraStat : " + sTraStat.ToString(), 0, 1);
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> IsTraCom : " + IsTraCom.ToString(), 0, 1);


                        // Reaching this point with neither "Completed" nor "Error" is only
                        // possible after the break, so rc is already false, and it is returned at
                        // the end of the method.
                        if (sTraStat == "Completed")
                        {
                            WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 6", 0, 1);

                            if (File.Exists(AppendBS(MDBPath) + "BCTransfer.ini"))
                            {
                                try
                                {
                                    File.Delete(AppendBS(MDBPath) + "BCTransfer.ini");
                                }
                                catch { }
                            }

                            WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> Transfer completed.", 0, 1);
                            return true;
                        }
                        else if (sTraStat == "Error")
                        {

                            WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 7", 0, 1);

                            if (File.Exists(AppendBS(MDBPath) + "BCTransfer.ini"))
                            {
                                try
                                {
                                    File.Delete(AppendBS(MDBPath) + "BCTransfer.ini");
                                }
                                catch { }
                            }

                            WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> Re-try failed.", 0, 1);
                            WriteLogFile("RetryIntegrityFailedFileswithOldClient(). Err : " + sTraErrMsg.ToString(), 0, 1);

                            return false;
                        }

                        #endregion
                    }
                    else
                    {
                        // Reached when the server size already equals lngTraPrepSize after the
                        // upload.
                        return true;
                    }

                    // Runs only when the hand-off ends with neither "Completed" nor "Error", just
                    // before rc is returned as false.
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient step 2.", 0, 1);
                    }
                }
                else
                {
                    // Both lines are logged at level 3 with no strNpLog test, so every reconnect
                    // attempt is recorded.
                    WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> Ftp is disconnected.", 3, 1);
                    WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> Trying to reconnect ftp.", 3, 1);

                    // When the session is down, one reconnect is tried and the same upload and
                    // size check follow. If the reconnect fails, log lines are written and the
                    // method returns false.
                    if (ConnectHSFTP())
                    {

                        #region Register FTP Event

                        try
                        {
                            DetachFtpHandlers();
                            ftpClnt.Progress += new Dart.PowerTCP.Ftp.FtpProgressEventHandler(ftpClient_Progress);
                            ftpClnt.Trace += new Dart.PowerTCP.Ftp.SegmentEventHandler(ftpClnt_Trace);
                            ftpClnt.ConnectedChanged += new EventHandler(ftpClnt_ConnectedChanged);
                        }
                        catch (Exception)
                        {

                        }

                        #endregion

                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> Ftp is re-connected.", 0, 1);
                            // This branch logs the stored bRestartSupported field, not the result
                            // of DoCheckRestart as the connected branch does.
                            WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> Restart Supported : " + bRestartSupported.ToString(), 0, 1);
                        }

                        #region Do the transfer : Using FTP Client of current

                        ftpClnt.Restart = true;

                        if (Throttle > 0)
                        {
                            ftpClnt.MaxTransferRate = Throttle;
                        }

                        intTransCNTR = 0;
                        dtDisconnectFTPAfter = System.DateTime.Now;
                        isTransFrRunning = true;

                        ftpClnt.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName + sFileExt);

                        intTransCNTR = 0;
                        dtDisconnectFTPAfter = System.DateTime.Now;
                        isTransFrRunning = false;

                        #endregion

                        long lngServerSize2 = 0;
                        // As in the connected branch, 0 is passed here and the size is compared
                        // with lngTraPrepSize on the next line.
                        lngServerSize2 = VerifyServer((AppendFS(sFTPDirectory, sSubFolder) + sDestFileName), 0);

                        if (lngServerSize2 != lngTraPrepSize)
                        {

                            WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 1.", 0, 1);

                            #region Delete file

                            //Delete the file if exist. Prevent file spec being overwrote by SFTP.
                            try
                            {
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
                            catch (Exception)
                            {

                            }

                            #endregion

                            #region Connect to New Class

                            WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 2.", 0, 1);

                            Thread.Sleep(1000);

                            // The settings file is written with the same keys and values as in the
                            // connected branch.
                            INIFile obj = new INIFile(AppendBS(MDBPath) + "BCTransfer.ini");
                            obj.IniWriteValue("Backup", "ftpurl", strFTPURL.ToString());
                            obj.IniWriteValue("Backup", "port", strFTPPort.ToString());
                            obj.IniWriteValue("Backup", "username", sUsername.ToString());
                            obj.IniWriteValue("Backup", "password", sPassword.ToString());
                            obj.IniWriteValue("Backup", "accountgroup", sAccount.ToString());
                            obj.IniWriteValue("Backup", "filename", sFile.ToString());
                            obj.IniWriteValue("Backup", "extension", sSubFolder.ToString());
                            obj.IniWriteValue("Backup", "storename", sDestFileName.ToString());
                            obj.IniWriteValue("Backup", "filesize", lngTraPrepSize.ToString());
                            obj.IniWriteValue("Backup", "rcdid", ST_LoginRcdID.ToString());

                            Thread.Sleep(3000);

                            WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 3.", 0, 1);

                            IsTraStart = obj.IniReadValue("Transfer", "IsStarted");
                            if (IsTraStart != "True")
                            {

                                try
                                {
                                    // The launch and its fallback are the same as in the connected
                                    // branch, with no elevation request.
                                    System.Diagnostics.Process.Start("velreVel.exe", "");
                                }
                                catch (Exception ex)
                                {
                                    if (ex.Message.ToString() == "The system cannot find the file specified")
                                    {
                                        String pathToTransferexe = AppendBS(MDBPath) + "velreVel.exe";
                                        System.Diagnostics.Process.Start(pathToTransferexe, "");
                                    }
                                }

                            }

                            // Unlike the connected branch, the 3-second and 2-second pauses here
                            // come before their step log lines rather than after them.
                            Thread.Sleep(2000);

                            WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 4.", 0, 1);

                            do
                            {
                                // The loop works like the one in the connected branch: process
                                // check first, then a read of the four status keys.
                                Boolean IsHelperRunning = IsProcessOpen("velrevel");
                                IsTraCom = obj.IniReadValue("Transfer", "IsTransferCompleted");
                                sTraStat = obj.IniReadValue("Transfer", "TransferStatus");
                                sTraByte = obj.IniReadValue("Transfer", "TransferredBytes");
                                sTraErrMsg = obj.IniReadValue("Transfer", "ErrorMsg");

                                if (!string.IsNullOrEmpty(sTraStat))
                                {
                                    if (sTraStat == "Connecting to Server")
                                    {
                                        ST_ServerStatus = "Connecting to server...";
                                    }
                                }

                                if (!string.IsNullOrEmpty(sTraByte))
                                {
                                    try
                                    {
                                        FTPBytesTransferred = Convert.ToInt64(sTraByte);
                                    }
                                    catch { }
                                }

                                Thread.Sleep(1000);

                                WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> IsTraCom : " + IsTraCom.ToString(), 0, 1);
                                WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> sTraStat : " + sTraStat.ToString(), 0, 1);
                                WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> sTraByte : " + sTraByte.ToString(), 0, 1);
                                WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> sTraErrMsg : " + sTraErrMsg.ToString(), 0, 1);

                                if (BackupProgressStatus == "Cancel" || !IsHelperRunning)
                                {
                                    rc = false;
                                    // A helper that has ended reads the settings file no more, so
                                    // it is removed with the password in it.
                                    if (!IsHelperRunning)
                                    {
                                        try
                                        {
                                            File.Delete(AppendBS(MDBPath) + "BCTransfer.ini");
                                        }
                                        catch { }
                                    }
                                    break;
                                }

                            } while (!((IsTraCom == "True") && (sTraStat == "Error" || sTraStat == "Completed")));

                            WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 5.", 0, 1);
                            WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> Do While End.", 0, 1);
                            WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> sTraStat : " + sTraStat.ToString(), 0, 1);
                            WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> IsTraCom : " + IsTraCom.ToString(), 0, 1);


                            // Here too the last status read decides the result, even when the loop
                            // ended because the process was gone.
                            if (sTraStat == "Completed")
                            {
                                WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 6.", 0, 1);

                                if (File.Exists(AppendBS(MDBPath) + "BCTransfer.ini"))
                                {
                                    try
                                    {
                                        File.Delete(AppendBS(MDBPath) + "BCTransfer.ini");
                                    }
                                    catch { }
                                }

                                WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> Transfer completed.", 0, 1);
                                return true;
                            }
                            else if (sTraStat == "Error")
                            {

                                WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 7.", 0, 1);

                                if (File.Exists(AppendBS(MDBPath) + "BCTransfer.ini"))
                                {
                                    try
                                    {
                                        File.Delete(AppendBS(MDBPath) + "BCTransfer.ini");
                                    }
                                    catch { }
                                }

                                WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> Re-try failed.", 0, 1);
                                WriteLogFile("RetryIntegrityFailedFileswithOldClient(). Err : " + sTraErrMsg.ToString(), 0, 1);

                                return false;
                            }

                            #endregion
                        }
                        else
                        {
                            // A size match after the reconnect upload returns true without a
                            // hand-off.
                            return true;
                        }
                    }
                    else
                    {
                        // When the reconnect fails, no upload is tried; rc is set false and
                        // returned at the end.
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> Re-try failed.", 0, 1);
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient(). File : " + sFile.ToString(), 0, 1);
                        rc = false;
                    }
                }

            }
            catch (Exception ex)
            {

                // A cancel returns false at once, with no retry and no change to the counter.
                if (BackupProgressStatus == "Cancel")
                {
                    return false;
                }

                // This test uses FTPFileRetry, not the limit mlngFTPFileRetry used in the retry
                // counter region.
                if (mlngFileRetryCNT < FTPFileRetry)
                {
                    // The retry calls the newer hand-off method, and its result becomes rc.
                    rc = RetryIntegrityFailedFileswithOldClient(sFile, sSubFolder, sDestFileName, Throttle, Timeout, sOrgFilename, lngTraPrepSize);


                    // For these connection-type messages the counter is lowered by one, handing
                    // back the attempt counted on entry. For example, a counter of 2 with "Control
                    // connection unexpectedly closed" becomes 1 and Logout is called. The tests
                    // use Contains and run in order, so the first match wins.
                    if (ex.Message.ToString().Contains("150 Opening Binary mode data connection"))
                    {
                        mlngFileRetryCNT--;
                    }
                    else if (ex.Message.ToString().Contains("Control connection unexpectedly closed"))
                    {
                        mlngFileRetryCNT--;
                        Logout();
                    }
                    else if (ex.Message.ToString().Contains("A connection attempt failed"))
                    {
                        mlngFileRetryCNT--;
                        Logout();
                    }
                    else if (ex.Message.ToString().Contains("An existing connection was forcibly closed"))
                    {
                        mlngFileRetryCNT--;
                        Logout();
                    }
                    else if (ex.Message.ToString().Contains("Request: PASV"))
                    {
                        // A raw PASV command is sent and its reply is not used; the counter is
                        // lowered as in the cases above.
                        string strResponse = ftpClnt.SendCommand("PASV");
                        mlngFileRetryCNT--;
                    }
                    else
                    {
                        // Any other message leaves the counter as it is and only logs the attempt
                        // count; past the limit it logs the limit twice, such as "3 out of 3".
                        if (mlngFileRetryCNT > 0)
                        {
                            if (mlngFileRetryCNT > mlngFTPFileRetry)
                            {
                                WriteLogFile("Retry Transfer: " + mlngFTPFileRetry + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 3, 0);
                            }
                            else
                            {
                                WriteLogFile("Retry Transfer: " + mlngFileRetryCNT + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 3, 0);
                            }
                        }
                    }

                }
                else
                {
                    // Past the retry limit no hand-off is tried: rc is false, and the same message
                    // tests still adjust the counter and log out.
                    rc = false;

                    if (ex.Message.ToString().Contains("150 Opening Binary mode data connection"))
                    {
                        mlngFileRetryCNT--;
                    }
                    else if (ex.Message.ToString().Contains("Control connection unexpectedly closed"))
                    {
                        mlngFileRetryCNT--;
                        Logout();
                    }
                    else if (ex.Message.ToString().Contains("A connection attempt failed"))
                    {
                        mlngFileRetryCNT--;
                        Logout();
                    }
                    else if (ex.Message.ToString().Contains("An existing connection was forcibly closed"))
                    {
                        mlngFileRetryCNT--;
                        Logout();
                    }
                    else if (ex.Message.ToString().Contains("Request: PASV"))
                    {
                        mlngFileRetryCNT--;
                        // Here the counter is lowered before the PASV command, so it is lowered
                        // even if SendCommand throws, which would leave this catch block.
                        string strResponse = ftpClnt.SendCommand("PASV");
                    }
                    else
                    {
                        if (mlngFileRetryCNT > 0)
                        {
                            if (mlngFileRetryCNT > mlngFTPFileRetry)
                            {
                                WriteLogFile("Retry Transfer: " + mlngFTPFileRetry + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 0, 0);
                            }
                            else
                            {
                                WriteLogFile("Retry Transfer: " + mlngFileRetryCNT + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 0, 0);
                            }

                            // ex.ToString() includes the exception type and stack trace, not just
                            // the message, and is logged only when the counter is above 0.
                            WriteLogFile("FILE NOT TRANSFERRED. FILE NAME = " + sOrgFilename.ToString() + " REASON: " + ex.ToString(), 0, 0);
                        }
                    }

                }

            }


            // Reached after the reconnect failure or after the catch block; every path that
            // finishes a hand-off or a size match returns earlier.
            return rc;
        }
    }
}
