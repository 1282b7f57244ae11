/*
 * Uploads files to an FTP server through ftpClnt, with server failover, bounded retries and a size
 * check after a resend. ConnectHSFTP builds the login host from serverURL and the settings, then
 * loops over addresses from CurrentServer, waiting before each attempt, until ConnectToServer
 * succeeds, the backup is cancelled, or a 530 reply or a break ends the loop. TransferFiletoServer
 * makes one Put, reconnecting through ConnectHSFTP when needed, and hands a thrown upload to
 * RetryTransferFiletoServer, which calls itself while the shared mlngFileRetryCNT is below
 * FTPFileRetry. RetryIntegrityFailedFiles resends a file and compares the size VerifyServer
 * reports with the expected size. Around every Put the code sets isTransFrRunning and resets
 * intTransCNTR and dtDisconnectFTPAfter, the state tFTPTransfer_Tick reads to abort a transfer
 * that runs past its limit.
 */
using System;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Threading;

using System.Windows.Forms;

using XComp = Xceed.Compression;
using XZip = Xceed.Zip;
using XFS = Xceed.FileSystem;

using Dart.PowerTCP.Ftp;

namespace VelreVel
{
    public partial class TransferLibrary
    {
        /// <summary>
        /// Makes sure the FTP client is connected. It returns true at once if the client is already
        /// connected. It returns false on cancel or when serverURL is empty. Otherwise it tries
        /// server addresses in turn until one accepts, the backup is cancelled, or a 530 reply ends
        /// the loop.
        /// </summary>
        public bool ConnectHSFTP()
        {

            // When a log folder is set, the log path becomes Transfer.log inside it. When the
            // folder is null or empty, strLog keeps whatever value it already had, so later
            // WriteLogFile calls keep writing to the earlier path.
            if (ST_LOGFolder != null && ST_LOGFolder != "")
            {
                strLog = ST_LOGFolder + @"\Transfer.log";
            }

            // OriTransferStatus is cleared on every call, before any check, so it is empty even
            // when the method returns at once because the client is already connected.
            OriTransferStatus = "";

            // objResult is both the return value and the condition of the failover loop below. It
            // stays false unless the connected check or a successful ConnectToServer sets it, so
            // every early exit and every exception returns false.
            bool objResult=false;

            try
            {
                // An open connection is reused as it is. No credentials are trimmed or copied and
                // no server address is chosen, so settings changed since the last connect take
                // effect only after a disconnect.
                if (ftpClnt.Connected)
                {
                    objResult = true;
                }
                else if (BackupProgressStatus == "Cancel")
                {
                    // A cancelled backup returns false before any address is tried and before
                    // anything is logged.
                    objResult = false;
                }
                else if (serverURL == null || serverURL == "")
                {
                    // With no server URL there is nothing to connect to, so the method returns
                    // false without an attempt or a log line.
                    objResult = false;
                }
                else
                {
                    // Trimming changes the stored properties themselves, not just local copies, so
                    // later calls see the trimmed values.
                    serverURL = serverURL.Trim();
                    // A null Username or Password throws a NullReferenceException here, which the
                    // outer catch turns into a false result with the settings written to the log.
                    Username = Username.Trim();
                    Password = Password.Trim();                                            

                    // dupAttempt is passed by ref to ConnectToServer on every pass, so any value
                    // that method writes into it is seen by the next attempt within this call. It
                    // starts false on each call of ConnectHSFTP.
                    bool dupAttempt = false;
            
                    // The credentials, account and port are copied into separate fields before
                    // connecting. strFTPPort is the port used below for any address that carries
                    // no port of its own.
                    sUsername = Username;
                    sPassword = Password;
                    sAccount = AccountGroup;
                    strFTPPort = ServerPort;     

                    // With ST_OverrideHS set, the trimmed server URL is used as the login host
                    // unchanged.
                    if (ST_OverrideHS)
                    {
                        strFTPURL = serverURL;
                    }
                    else
                    {
                        // Unless ST_OverrideHS is set, the login host is the server URL plus
                        // ";hotsite-", the alternate serial number and both hotsite suffixes,
                        // joined in that order.
                        strFTPURL = serverURL + ";hotsite-" + ST_AltSerialNo + strNewHotsiteURL + strHotsiteURL;
                    }

                    // These settings are logged only in verbose mode, once per call and before any
                    // attempt, so they show what the whole failover sequence used.
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Calling ConnectHSFTP().", 0, 1);
                        WriteLogFile("ConnectHSFTP() --> serverURL : " + this.serverURL, 0, 1);
                        WriteLogFile("ConnectHSFTP() --> ServerPort : " + this.ServerPort, 0, 1);
                        WriteLogFile("ConnectHSFTP() --> Username : " + this.Username, 0, 1);
                        // The password is never written to the log; only a mask shows whether one
                        // is set.
                        WriteLogFile("ConnectHSFTP() --> Password : " + (String.IsNullOrEmpty(this.Password) ? "" : "********"), 0, 1);
                        WriteLogFile("ConnectHSFTP() --> AccountGroup : " + this.AccountGroup, 0, 1);
                    }

                    // sIP and sPort hold the address and port for the current pass. Each pass
                    // assigns both before the attempt, so no pass connects with values left from
                    // an earlier address.
                    string sIP = null;
                    string sPort = null;
                    string sTempServer;
                    string sNextServer;
                    string[] sArrFTPServer;
                    bool bIsLastAttempt = false;

                    // miFailsafeIX is set to zero before the first CurrentServer call of this
                    // connect sequence.
                    miFailsafeIX = 0000;

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Connecting to server...", 0, 1);
                    }

                    // ST_AttemptWindow and ST_ServerStatus describe the attempt while it runs.
                    // They are cleared when the method finishes normally, but keep their values if
                    // an exception escapes to the catch.
                    ST_AttemptWindow = DateTime.Now.ToString();
                    ST_ServerStatus = "Connecting to server...";


                    // This line is written whatever strNpLog holds, unlike the verbose lines
                    // above, so every connect sequence leaves at least one entry.
                    WriteLogFile("Trying to Connect to " + ST_ProductName + " server...", 2, 0);
                    // The first address is taken with CurrentServer(false). After each failure,
                    // CurrentServer(true) supplies the address for the next pass.
                    sTempServer = CurrentServer(false);
                    // The loop has no attempt limit of its own. It ends when a connect succeeds or
                    // when one of the breaks below is taken, so with a server that keeps failing
                    // without a 530 reply it keeps trying.
                    while (objResult == false)
                    {

                        WriteLogFile("ConnectHSFTP() --> While Begin()", 3, 1);

                        if (sTempServer != null && sTempServer != "")
                        {
                            if (sTempServer.IndexOf(":") > 0)
                            {
                                sArrFTPServer = sTempServer.Split(':');
                                if (sArrFTPServer.Length != 0)
                                {
                                    sIP = sArrFTPServer.GetValue(0).ToString();
                                    // For an entry ending in a colon, such as "host:", the port is
                                    // an empty string, and the Convert.ToInt32 call below then
                                    // throws into the outer catch.
                                    sPort = sArrFTPServer.GetValue(1).ToString();
                                }
                            }
                            else
                            {
                                sIP = sTempServer;
                                sPort = strFTPPort;
                            }
                        }
                        else
                        {
                            // A null or empty address is passed on to ConnectToServer as it is,
                            // with the configured port.
                            sIP = sTempServer;
                            sPort = strFTPPort;
                        }

                        // The address and port are logged on every pass in verbose mode, so the
                        // log shows each server the failover tried.
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("ConnectHSFTP() --> strURL : " + sIP, 0, 1);
                            WriteLogFile("ConnectHSFTP --> Connecting to Server, Address : " + sIP + " ,Port : " + sPort, 0, 1);
                        }

                        // Cancel is checked on every pass before waiting. It marks the transfer
                        // completed, so anything waiting on TransCompleted stops even though no
                        // connection was made.
                        if (BackupProgressStatus == "Cancel")
                        {
                            objResult = false;
                            ST_TransferStatus = "Completed";

                            WriteLogFile("Transfer completed : TransCompleted 1 ", 1, 1);
                            TransCompleted = true;
                            break;
                        }

                        // A backup always waits a fixed 30 seconds before every connect attempt,
                        // the first one included.
                        if (!IsRestore)
                        {
                            bool bContinue = true;
                            int k = 0;
                            while (bContinue)
                            {
                                // Thread.Sleep blocks the calling thread for the whole wait, and
                                // cancel is checked only before the wait, so a cancel made during
                                // these 30 seconds takes effect only after this attempt.
                                System.Threading.Thread.Sleep(1000);
                                k = k + 1;

                                if (k >= 30)
                                {
                                    bContinue = false;
                                }
                                if (bContinue == false)
                                {
                                    break;
                                }
                            }
                        }
                        else
                        {

                            // On restore, the wait before each attempt grows by 5 seconds for
                            // every earlier failed attempt, capped at 6 steps. For example, a
                            // count of 3 waits 15 s, and any count of 6 or more waits 30 s.
                            if (intRestoreConnCNT > 0)
                            {
                                // The cap is written back into the field, so a count above 6 is
                                // lowered to 6 for later passes and later calls as well, not only
                                // for this wait.
                                if (intRestoreConnCNT > 6)
                                    intRestoreConnCNT = 6;


                                bool bContinue = true;
                                int k = 0;
                                while (bContinue)
                                {
                                    System.Threading.Thread.Sleep(1000);
                                    k = k + 1;

                                    // The wait is k one-second sleeps. With a count of 2 the loop
                                    // ends when k reaches 10, so the attempt starts after about 10
                                    // seconds.
                                    if (k >= intRestoreConnCNT * 5)
                                    {
                                        bContinue = false;
                                    }
                                    if (bContinue == false)
                                    {
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // With no earlier failures the restore wait is about 1.5 seconds
                                // in three half-second sleeps, with Application.DoEvents between
                                // them so pending window messages are processed during the pause.
                                System.Threading.Thread.Sleep(500);
                                Application.DoEvents();
                                System.Threading.Thread.Sleep(500);
                                Application.DoEvents();
                                System.Threading.Thread.Sleep(500);
                            }
                        }

                        // Convert.ToInt32 throws on a port that is not numeric. That lands in the
                        // outer catch, which returns false without trying further servers.
                        objResult = ConnectToServer(sIP, Convert.ToInt32(sPort), ref dupAttempt);

                        // The result of each attempt is logged whatever strNpLog holds, so the log
                        // records every pass of the failover loop.
                        WriteLogFile("ConnectHSFTP() --> Connected to server, Result : " + objResult.ToString(), 2, 1);

                        if (objResult == true)
                            WriteLogFile("ConnectHSFTP() --> Connected to server.", 0, 0);

                        if (objResult == false)
                        {
                            // This count drives the restore back-off above. It keeps growing
                            // across failed attempts and across calls, and is only reset after a
                            // successful connect.
                            intRestoreConnCNT = intRestoreConnCNT + 1;

                            // CurrentServer(true) is called after every failure, even when the 530
                            // test below then ends the loop and the address it returns is not
                            // used.
                            sNextServer = CurrentServer(true);
                            WriteLogFile("ConnectHSFTP() --> strTempServer : " + sNextServer, 3, 1);
                            WriteLogFile("ConnectHSFTP() --> sFTPError : " + sFTPError, 3, 1);

                            // A reply starting with 530 stops the failover loop at once, so no
                            // other server is tried. Substring(0, 3) throws when sFTPError is
                            // shorter than three characters; the outer catch then turns that into
                            // a false result.
                            if (sFTPError.Substring(0, 3) == "530")
                            {
                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("ConnectHSFTP() --> sFTPError : " + sFTPError.ToString(), 0, 1);
                                }
                                WriteLogFile("ConnectHSFTP() --> FTP Error : 530... break()." + sFTPError, 3, 1);
                                break;
                            }

                            // A null next address keeps sTempServer unchanged, so the next pass
                            // tries the same address again after the usual wait.
                            if (sNextServer != null)
                            {
                                if (bIsLastAttempt == true)
                                {
                                    if (strNpLog == "True" || strNpLog == "Trans")
                                    {
                                        WriteLogFile("ConnectHSFTP() --> Failed to establish connection to the server, Error: " + sFTPError.ToString(), 0, 1);
                                    }
                                }
                                else
                                {
                                    // The next pass connects to the address CurrentServer just
                                    // supplied, after the usual wait.
                                    sTempServer = sNextServer;
                                    if (strNpLog == "True" || strNpLog == "Trans")
                                    {
                                        WriteLogFile("ConnectHSFTP() --> Failed to establish connection to the server, Error: " + sFTPError.ToString(), 0, 1);
                                        WriteLogFile("ConnectHSFTP() --> strTempServer : " + sNextServer.ToString(), 0, 1);
                                    }
                                }
                            }
                            else
                            {
                                if (bIsLastAttempt == true)
                                {
                                    WriteLogFile("ConnectHSFTP() --> Failed to establish connection to the server, Error: " + sFTPError.ToString(), 0, 1);
                                    WriteLogFile("ConnectHSFTP() --> break().", 3, 1);
                                    break;
                                }
                                else
                                {
                                    if (strNpLog == "True" || strNpLog == "Trans")
                                    {
                                        WriteLogFile("ConnectHSFTP() --> Failed to establish connection to the server, Error: " + sFTPError.ToString(), 0, 1);
                                    }
                                }
                            }
                        }

                    } //End Connect After Failover

                    // After the loop objResult is true only when ConnectToServer succeeded; a
                    // cancel, a 530 reply and the breaks all leave it false.
                    if (objResult == true)
                    {
                        // Clearing the count here means the next restore connect starts again with
                        // the shortest wait.
                        intRestoreConnCNT = 0;
                        // ST_ServerURL, not serverURL, picks the success message: any value
                        // containing "hotsite" gets the HotSite wording, any other names the
                        // product and the URL.
                        if (ST_ServerURL.Contains("hotsite"))
                        {
                            WriteLogFile("CONNECT: Connected Successfully to HotSite Server", 0, 0);
                        }
                        else
                        {
                            WriteLogFile("CONNECT: Connected Successfully to " + ST_ProductName + " server (" + ST_ServerURL.ToString() + ")", 2, 0);
                        }
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("ConnectHSFTP(). Connected to server.", 0, 1);
                            WriteLogFile("ConnectHSFTP(). Connected to server.", 0, 0);
                        }
                    }
                    else
                    {
                        // The failure is logged once here; the reply text of each failed attempt
                        // was already written inside the loop.
                        objResult = false;
                        WriteLogFile("ConnectHSFTP(). Failed to connect to server.", 0, 1);
                    }
                }
                ST_AttemptWindow = "";
                ST_ServerStatus = "";
            }
            catch (Exception ex)
            {
                // Unlike the verbose block above, these lines are written whatever strNpLog holds,
                // so every failure that throws records the server, port, user and account it used.
                objResult = false;
                WriteLogFile("Excp(ConnectHSFTP()). Ex : " + ex.Message.ToString(), 3, 1);
                WriteLogFile("ConnectHSFTP() --> serverURL : " + this.serverURL, 0, 1);
                WriteLogFile("ConnectHSFTP() --> ServerPort : " + this.ServerPort, 0, 1);
                WriteLogFile("ConnectHSFTP() --> Username : " + this.Username, 0, 1);
                WriteLogFile("ConnectHSFTP() --> Password : " + (String.IsNullOrEmpty(this.Password) ? "" : "********"), 0, 1);
                WriteLogFile("ConnectHSFTP() --> AccountGroup : " + this.AccountGroup, 0, 1);

            }
            // The same value goes back to TransferFiletoServer and the retry methods, which upload
            // only when it is true.
            return objResult;
        }

        /// <summary>
        /// Logs out of the server. It returns false only when Logout throws, and that exception is
        /// logged instead of passed on.
        /// </summary>
        public bool DisConnectFTP()
        {
            // Tracing is written only when strNpLog is "True" or "Trans".
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling DisConnectFTP().", 0, 1);
            }

            bool objResult = false;
            try
            {
                // objResult becomes true as soon as Logout returns, whatever state the client is
                // left in.
                Logout();
                objResult = true;
            }
            catch (Exception ex)
            {
                objResult = false;
                WriteLogFile("Excp(DisConnectFTP()). Ex : " + ex.Message.ToString(), 0, 1);                
            }
            return objResult;
        }

        /// <summary>
        /// Uploads sFile to AppendFS(sFTPDirectory, sSubFolder) + sDestFileName + sFileExt. When
        /// the client is not connected it reconnects once first. When an upload throws, it makes
        /// one call to RetryTransferFiletoServer unless the backup has been cancelled.
        /// </summary>
        public bool TransferFiletoServer(string sFile, string sSubFolder, string sDestFileName, int Throttle, int Timeout, string sOrgFilename, long lngTraPrepSize)
        {
            // Verbose tracing shows bRestartSupported as it stands; this method does not read or
            // change it.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling TransferFiletoServer().", 0, 1);
                WriteLogFile("TransferFiletoServer(). --> Restart Supported : " + bRestartSupported.ToString(), 0, 1);
            }

            // The cancel check comes before any handler or connection work, so a cancelled backup
            // leaves the client untouched.
            if (BackupProgressStatus == "Cancel")
            {
                return false;
            }
            else
            {
                try
                {
                    // These handlers are detached before they are attached again, so repeated calls
                    // add no further copies. Any failure while attaching them is ignored.
                    DetachFtpHandlers();
                    ftpClnt.Progress += new FtpProgressEventHandler(ftpClient_Progress);
                    ftpClnt.Trace += new SegmentEventHandler(ftpClnt_Trace);
                    ftpClnt.ConnectedChanged += new EventHandler(ftpClnt_ConnectedChanged);
                }
                catch (Exception ex)
                {
                }

                try
                {
                    // The connected branch hands any exception from Put to the outer catch, which
                    // may retry. The disconnected branch below catches its own upload errors and
                    // never retries.
                    if (ftpClnt.Connected)
                    {
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("Ftp connected.", 0, 1);
                        }

                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("TransferFiletoServer step 1.", 0, 1);
                            WriteLogFile("TransferFiletoServer(). --> sFile : " + sFile, 0, 1);
                            WriteLogFile("TransferFiletoServer(). --> sSubFolder : " + sSubFolder, 0, 1);
                            WriteLogFile("TransferFiletoServer(). --> sDestFileName : " + sDestFileName, 0, 1);
                            // bUsePassive is logged but not set in this method.
                            WriteLogFile("TransferFiletoServer(). --> bUsePassive : " + bUsePassive.ToString(), 0, 1);
                        }

                        // Restart is set before every Put so that the client may resume a copy
                        // that is already partly on the server instead of starting over.
                        ftpClnt.Restart = true;


                        // A throttle of zero or less leaves MaxTransferRate at whatever it was set
                        // to by an earlier call.
                        if (Throttle > 0)
                        {
                            // For example, a Throttle of 50000 sets MaxTransferRate to 50000, and
                            // that rate stays on the client for later uploads that pass 0.
                            ftpClnt.MaxTransferRate = Throttle;
                        }


                        // intTransCNTR and dtDisconnectFTPAfter are reset both before and after
                        // Put, so the transfer starts and ends with a fresh counter and timestamp.
                        intTransCNTR = 0;
                        dtDisconnectFTPAfter = DateTime.Now;

                        // isTransFrRunning is true only while Put runs. If Put throws, the flag is
                        // not cleared here.
                        isTransFrRunning = true;

                        // The remote path is the folder from AppendFS followed by the file name
                        // and sFileExt. For example, sDestFileName "data" with sFileExt ".zip" is
                        // stored as "data.zip" under that folder.
                        ftpClnt.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName + sFileExt);

                        intTransCNTR = 0;
                        dtDisconnectFTPAfter = DateTime.Now;

                        isTransFrRunning = false;

                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("TransferFiletoServer step 2.", 0, 1);
                        }
                        // A true result means only that Put returned without throwing; no size
                        // check is made on this path.
                        return true;
                    }
                    else
                    {
                        // The disconnected state is logged whatever strNpLog holds.
                        WriteLogFile("TransferFiletoServer(). --> Ftp is disconnected.", 0, 1);

                        WriteLogFile("TransferFiletoServer(). --> Trying to reconnect ftp.", 0, 1);


                        // On a backup ConnectHSFTP waits 30 seconds before its first attempt, so a
                        // dropped connection costs at least that long before the upload can begin.
                        if (ConnectHSFTP())
                        {
                            WriteLogFile("TransferFiletoServer(). --> Ftp is re-connected.", 0, 1);

                            // A failure after the reconnect is logged and returns false at once.
                            // RetryTransferFiletoServer is not called on this path, unlike a
                            // failure in the connected branch.
                            try
                            {
                                ftpClnt.Restart = true;

                                if (Throttle > 0)
                                {
                                    ftpClnt.MaxTransferRate = Throttle;
                                }
                                intTransCNTR = 0;
                                dtDisconnectFTPAfter = DateTime.Now;

                                // If this Put throws, isTransFrRunning stays true, and the catch
                                // below does not clear it.
                                isTransFrRunning = true;

                                ftpClnt.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName + sFileExt);

                                intTransCNTR = 0;
                                dtDisconnectFTPAfter = DateTime.Now;

                                isTransFrRunning = false;

                                return true;
                            }
                            catch (Exception ex)
                            {
                                WriteLogFile("Excp(TransferFiletoServer()).. Ex -- " + ex.Message.ToString(), 0, 1);
                                WriteLogFile("TransferFiletoServer(). File : " + sFile.ToString(), 0, 1);

                                return false;
                            }
                        }
                        else
                        {
                            // A failed reconnect returns false with no retry, because no exception
                            // reaches the outer catch.
                            WriteLogFile("TransferFiletoServer(). --> Re-try failed.", 0, 1);
                            WriteLogFile("TransferFiletoServer(). File : " + sFile.ToString(), 0, 1);

                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                  

                    // The exception text picks the recovery step. After a closed or failed
                    // connection, Logout leaves the client disconnected, so the retry goes through
                    // ConnectHSFTP. A failed PASV request is sent again on the open connection. A
                    // "150 Opening Binary mode" message needs no action before the retry.
                    if (ex.Message.ToString().Contains("150 Opening Binary mode data connection"))
                    {
                    }
                    else if (ex.Message.ToString().Contains("Request: PASV"))
                    {
                        // PASV is sent on the control connection before the retry. SendCommand
                        // runs inside the catch, so any exception it throws leaves this method
                        // instead of reaching the retry.
                        System.String res = ftpClnt.SendCommand("PASV");
                    }
                    else if (ex.Message.ToString().Contains("Control connection unexpectedly closed"))
                    {
                        Logout();

                    }
                    else if (ex.Message.ToString().Contains("A connection attempt failed"))
                    {
                        // Logout also runs inside the catch, so an exception from it leaves this
                        // method and no retry is made.
                        Logout();
                    }
                    else
                    {
                        // An error of any other kind is logged only in verbose mode; the retry
                        // below runs either way.
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("Excp(TransferFiletoServer()). Ex -- " + ex.Message.ToString(), 0, 1);
                            WriteLogFile("TransferFiletoServer(). --> sFile : " + sFile, 0, 1);
                            WriteLogFile("TransferFiletoServer(). --> sSubFolder : " + sSubFolder, 0, 1);
                            WriteLogFile("TransferFiletoServer(). --> sDestFileName : " + sDestFileName, 0, 1);
                        }
                    }

                    // Cancel is checked again after the failure so that a cancelled backup is not
                    // retried.
                    if (BackupProgressStatus == "Cancel")
                    {
                        return false;
                    }
                    else if (RetryTransferFiletoServer(sFile, sSubFolder, sDestFileName, Throttle, Timeout, sOrgFilename) == true)
                    {
                        return true;
                    }
                    else
                    {
                        // This line is written whatever strNpLog holds.
                        WriteLogFile("TransferFiletoServer(). --> Re-try failed.", 0, 1);
                        WriteLogFile("TransferFiletoServer(). File : " + sFile.ToString(), 0, 1);

                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Makes one further upload attempt for a file. Every call adds one to the shared
        /// mlngFileRetryCNT and first sleeps FTPFileRetryAfter seconds when that value is positive.
        /// When the attempt throws and the count is still below FTPFileRetry, it calls itself
        /// again.
        /// </summary>
        private bool RetryTransferFiletoServer(string sFile, string sSubFolder, string sDestFileName, int Throttle, int Timeout, string sOrgFilename)
        {
            // A cancelled backup returns false before the count is raised, so a cancel takes no
            // retry from the shared limit.
            if (BackupProgressStatus == "Cancel")
            {
                return false;
            }
            else
            {
                // The result starts true and is lowered only by a failed reconnect, by a nested
                // retry that reports false, or by reaching the limit, so an attempt whose Put
                // returns keeps it true.
                bool RetryTransferFiletoServer2 = true;

                try
                {
                    // mlngFileRetryCNT is a field, not a local, so the count carries over between
                    // calls and files until some other code resets it.
                    mlngFileRetryCNT = mlngFileRetryCNT + 1;

                    if (FTPFileRetryAfter > 0)
                    {
                        // The wait comes before the connection check, so every retry pauses, even
                        // when the connection is still open. For example, a value of 5 sleeps 5
                        // seconds per retry.
                        Thread.Sleep(FTPFileRetryAfter * 1000);
                    }

                    // The logged count is capped at the limit. For example, with a limit of 3 a
                    // count of 5 is logged as "3 out of 3".
                    if (mlngFileRetryCNT > 0)
                    {
                        if (mlngFileRetryCNT > mlngFTPFileRetry)
                        {
                            WriteLogFile("Retry Transfer: " + mlngFTPFileRetry + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 3, 1);
                        }
                        else
                        {
                            WriteLogFile("Retry Transfer: " + mlngFileRetryCNT + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 3, 1);
                        }
                    }

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Calling RetryTransferFiletoServer().", 0, 1);
                    }

                    // An open connection gets the upload at once; a closed one is reconnected
                    // through ConnectHSFTP first.
                    if (ftpClnt.Connected)
                    {
                        try
                        {
                            // Handlers are detached and attached again so that each event has one
                            // handler, however many retries have run; a failure here is ignored.
                            DetachFtpHandlers();
                            ftpClnt.Progress += new FtpProgressEventHandler(ftpClient_Progress);
                            ftpClnt.Trace += new SegmentEventHandler(ftpClnt_Trace);
                            ftpClnt.ConnectedChanged += new EventHandler(ftpClnt_ConnectedChanged);
                        }
                        catch (Exception ex)
                        {
                        }

                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("Ftp connected.", 0, 1);
                            // DoCheckRestart is only called when verbose logging is on, so it runs
                            // only for the log line.
                            WriteLogFile("RetryTransferFiletoServer(). --> Restart Supported : " + DoCheckRestart().ToString(), 0, 1);
                        }

                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("RetryTransferFiletoServer step 1.", 0, 1);
                            WriteLogFile("RetryTransferFiletoServer(). --> sFile : " + sFile, 0, 1);
                            WriteLogFile("RetryTransferFiletoServer(). --> sSubFolder : " + sSubFolder, 0, 1);
                            WriteLogFile("RetryTransferFiletoServer(). --> sDestFileName : " + sDestFileName, 0, 1);
                            WriteLogFile("RetryTransferFiletoServer(). --> bUsePassive : " + bUsePassive.ToString(), 0, 1);
                        }

                        // Restart is set again on each attempt, so an upload cut off by the
                        // failure this retry follows may resume from the part already on the
                        // server.
                        ftpClnt.Restart = true;


                        if (Throttle > 0)
                        {
                            ftpClnt.MaxTransferRate = Throttle;
                        }
                        intTransCNTR = 0;
                        dtDisconnectFTPAfter = DateTime.Now;

                        isTransFrRunning = true;
                        // An exception from Put goes to the catch below, where it may lead to a
                        // nested retry.
                        ftpClnt.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName + sFileExt);

                        intTransCNTR = 0;
                        dtDisconnectFTPAfter = DateTime.Now;

                        // After a Put that returns, control falls through to the return at the end
                        // with the result still true.
                        isTransFrRunning = false;

                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("RetryTransferFiletoServer step 2.", 0, 1);
                        }

                    }
                    else
                    {
                        // The disconnected state is logged whatever strNpLog holds.
                        WriteLogFile("RetryTransferFiletoServer(). --> Ftp is disconnected.", 3, 1);

                        WriteLogFile("RetryTransferFiletoServer(). --> Trying to reconnect ftp.", 3, 1);

                        // Unlike TransferFiletoServer, an upload that throws after this reconnect
                        // is handled by the same catch below, so it can still be retried.
                        if (ConnectHSFTP())
                        {
                            try
                            {
                                DetachFtpHandlers();
                                ftpClnt.Progress += new FtpProgressEventHandler(ftpClient_Progress);
                                ftpClnt.Trace += new SegmentEventHandler(ftpClnt_Trace);
                                ftpClnt.ConnectedChanged += new EventHandler(ftpClnt_ConnectedChanged);
                            }
                            catch (Exception ex)
                            {
                            }

                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("RetryTransferFiletoServer(). --> Ftp is re-connected.", 0, 1);
                                WriteLogFile("RetryTransferFiletoServer(). --> Restart Supported : " + bRestartSupported.ToString(), 0, 1);
                            }

                            ftpClnt.Restart = true;

                            if (Throttle > 0)
                            {
                                ftpClnt.MaxTransferRate = Throttle;
                            }
                            intTransCNTR = 0;
                            dtDisconnectFTPAfter = DateTime.Now;

                            isTransFrRunning = true;

                            ftpClnt.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName + sFileExt);

                            intTransCNTR = 0;
                            dtDisconnectFTPAfter = DateTime.Now;

                            isTransFrRunning = false;
                        }
                        else
                        {
                            // A failed reconnect sets the result to false without throwing, so no
                            // nested retry is made from this call.
                            WriteLogFile("RetryTransferFiletoServer(). --> Re-try failed.", 0, 1);
                            WriteLogFile("RetryTransferFiletoServer(). File : " + sFile.ToString(), 0, 1);
                            RetryTransferFiletoServer2 = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A cancel found after the failure returns false without the nested retry and
                    // without the Logout or PASV steps below.
                    if (BackupProgressStatus == "Cancel")
                    {
                        return false;
                    }
                    else if (mlngFileRetryCNT < FTPFileRetry)
                    {
                        // The nested retry runs before the error is classified, so the Logout or
                        // PASV step below takes place only after that deeper attempt has returned.
                        RetryTransferFiletoServer2 = RetryTransferFiletoServer(sFile, sSubFolder, sDestFileName, Throttle, Timeout, sOrgFilename);

                        // Because the count is given back only after the nested call returns, each
                        // deeper call sees the counts of the calls above it. For example, with
                        // FTPFileRetry 3 and a count starting at 0, three dropped connections run
                        // calls at counts 1, 2 and 3; the third reaches the limit and returns
                        // false, and as the calls unwind each gives back one, so the count ends at
                        // 0 and the file had three attempts.
                        if (ex.Message.ToString().Contains("150 Opening Binary mode data connection"))
                        {
                            // Connection-level errors give back the count taken for this attempt,
                            // so they do not use up the retry limit.
                            mlngFileRetryCNT = mlngFileRetryCNT - 1;
                        }
                        else if (ex.Message.ToString().Contains("Control connection unexpectedly closed"))
                        {
                            mlngFileRetryCNT = mlngFileRetryCNT - 1;
                            Logout();
                        }
                        else if (ex.Message.ToString().Contains("A connection attempt failed"))
                        {
                            mlngFileRetryCNT = mlngFileRetryCNT - 1;
                            Logout();
                        }
                        else if (ex.Message.ToString().Contains("An existing connection was forcibly closed"))
                        {
                            mlngFileRetryCNT = mlngFileRetryCNT - 1;
                            Logout();
                        }
                        else if (ex.Message.ToString().Contains("Request: PASV"))
                        {
                            // PASV is sent only after the nested retry has returned, so it affects
                            // the connection the next upload uses, not the retry that already ran.
                            System.String res = ftpClnt.SendCommand("PASV");
                            mlngFileRetryCNT = mlngFileRetryCNT - 1;
                        }
                        else
                        {
                            // An error of any other kind keeps its count, so it uses up one of the
                            // allowed retries.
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
                        // At the limit this call reports failure. The count is still given back
                        // for connection-level errors, and Logout still runs where it applies.
                        RetryTransferFiletoServer2 = false;

                        if (ex.Message.ToString().Contains("150 Opening Binary mode data connection"))
                        {
                            mlngFileRetryCNT = mlngFileRetryCNT - 1;
                        }
                        else if (ex.Message.ToString().Contains("Control connection unexpectedly closed"))
                        {
                            mlngFileRetryCNT = mlngFileRetryCNT - 1;
                            Logout();
                        }
                        else if (ex.Message.ToString().Contains("A connection attempt failed"))
                        {
                            mlngFileRetryCNT = mlngFileRetryCNT - 1;
                            Logout();
                        }
                        else if (ex.Message.ToString().Contains("An existing connection was forcibly closed"))
                        {
                            mlngFileRetryCNT = mlngFileRetryCNT - 1;
                            Logout();
                        }
                        else if (ex.Message.ToString().Contains("Request: PASV"))
                        {
                            mlngFileRetryCNT = mlngFileRetryCNT - 1;

                            // The count is given back before PASV is sent. SendCommand runs inside
                            // the catch, so any exception from it leaves this method.
                            System.String res = ftpClnt.SendCommand("PASV");
                        }
                        else
                        {
                            // At the limit an error of any other kind is only logged, and the
                            // method returns false.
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
                            }
                        }
                    }
                }
                // The caller gets true when the Put of this call or of a nested retry returned
                // without throwing, and false otherwise.
                return RetryTransferFiletoServer2;
            }
        }

        /// <summary>
        /// Resends a file whose server copy failed the size check, then checks it again. A file is
        /// counted as intact only when VerifyServer returns exactly lngTraPrepSize. Any other size
        /// leads to another resend, which calls this method again while the shared count is below
        /// FTPFileRetry.
        /// </summary>
        private bool RetryIntegrityFailedFiles(string sFile, string sSubFolder, string sDestFileName, int Throttle, int Timeout, string sOrgFilename, long lngTraPrepSize, bool bNestedRetry = false)
        {
            // The result starts true and stays true when the server size matches, or when Put
            // fails and a nested call succeeds.
            bool bResult = true;
            
            try
            {
                // A cancelled backup returns false before the shared count or the retry limit is
                // touched.
                if (BackupProgressStatus == "Cancel")
                {
                    return false;
                }
                else
                {
                    // A positive intIntegrityMaxRetry replaces the limit shown in the log lines.
                    // When it is zero or less, the shared count starts again from zero on the
                    // outermost call, so this check does not inherit retries used up by the plain
                    // upload retries.
                    if (intIntegrityMaxRetry > 0)
                    {
                        mlngFTPFileRetry = intIntegrityMaxRetry;
                    }
                    else if (!bNestedRetry)
                    {
                        mlngFileRetryCNT = 0;
                    }

                    // The count is raised after the reset above, so the first integrity attempt is
                    // counted as 1.
                    mlngFileRetryCNT = mlngFileRetryCNT + 1;

                    // Every integrity attempt pauses first when FTPFileRetryAfter is positive,
                    // even when the connection is open.
                    if (FTPFileRetryAfter > 0)
                    {
                        Thread.Sleep(FTPFileRetryAfter * 1000);
                    }

                    // The attempt is logged with the limit from mlngFTPFileRetry, which may differ
                    // from the FTPFileRetry value that actually ends the retries.
                    if (mlngFileRetryCNT > 0)
                    {
                        if (mlngFileRetryCNT > mlngFTPFileRetry)
                        {
                            WriteLogFile("Retry Transfer: " + mlngFTPFileRetry + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 3, 1);
                        }
                        else
                        {
                            WriteLogFile("Retry Transfer: " + mlngFileRetryCNT + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 3, 1);
                        }
                    }

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Calling RetryIntegrityFailedFiles().", 0, 1);
                    }

                    // An open connection gets the resend at once; a closed one is reconnected
                    // first, and the same check follows.
                    if (ftpClnt.Connected)
                    {
                        try
                        {
                            DetachFtpHandlers();
                            ftpClnt.Progress += new FtpProgressEventHandler(ftpClient_Progress);
                            ftpClnt.Trace += new SegmentEventHandler(ftpClnt_Trace);
                            ftpClnt.ConnectedChanged += new EventHandler(ftpClnt_ConnectedChanged);
                        }
                        catch (Exception ex)
                        {
                        }

                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("Ftp connected.", 0, 1);
                            WriteLogFile("RetryIntegrityFailedFiles(). --> Restart Supported : " + DoCheckRestart().ToString(), 0, 1);
                        }
                       
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("RetryIntegrityFailedFiles step 1.", 0, 1);
                            WriteLogFile("RetryIntegrityFailedFiles(). --> sFile : " + sFile, 0, 1);
                            WriteLogFile("RetryIntegrityFailedFiles(). --> sSubFolder : " + sSubFolder, 0, 1);
                            WriteLogFile("RetryIntegrityFailedFiles(). --> sDestFileName : " + sDestFileName, 0, 1);
                            WriteLogFile("RetryIntegrityFailedFiles(). --> bUsePassive : " + bUsePassive.ToString(), 0, 1);
                        }

                       
                        // Only a server copy larger than expected is deleted before the next
                        // resend. A shorter copy is left in place, where Restart lets the next Put
                        // continue it.
                        ftpClnt.Restart = true;

                        if (Throttle > 0)
                        {
                            ftpClnt.MaxTransferRate = Throttle;
                        }

                        intTransCNTR = 0;
                        dtDisconnectFTPAfter = DateTime.Now;

                        isTransFrRunning = true;


                        // An exception from this Put goes to the outer catch, which may call this
                        // method again.
                        ftpClnt.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName + sFileExt);


                        intTransCNTR = 0;
                        dtDisconnectFTPAfter = DateTime.Now;

                        isTransFrRunning = false;


                        // The size is read with VerifyServer using the path without sFileExt.
                        Int64 lngServerFileSize = 0;

                        lngServerFileSize = VerifyServer(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, 0);

                        // With lngTraPrepSize 1048576, a server size of 1048576 passes and bResult
                        // stays true, 1000000 goes straight to a resend, and 1100000 is deleted
                        // first and then resent.
                        if (lngServerFileSize == lngTraPrepSize)
                        {
                            //Integrity Ok
                        }
                        else
                        {
                            //Integrity Failed.
                            if (lngServerFileSize > lngTraPrepSize)
                            {
                                // A failed delete is ignored, and the resend below still takes
                                // place.
                                try
                                {
                                    if (ftpClnt.Connected)
                                    {
                                        // The delete uses the same path that VerifyServer
                                        // measured.
                                        ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
                                    }
                                    else
                                    {
                                        // If the connection dropped during the check, it is
                                        // reopened just for the delete. If that reconnect fails,
                                        // the delete is skipped.
                                        if (ConnectHSFTP())
                                        {
                                            ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
                                        }
                                    }
                                }
                                catch (Exception Ex)
                                {

                                }
                            }

                            // The limit test uses FTPFileRetry, not mlngFTPFileRetry. For example,
                            // with intIntegrityMaxRetry 5, FTPFileRetry 3 and a count starting at
                            // 0, repeated size mismatches give three attempts, logged as 1, 2 and
                            // 3 out of 5, and then false.
                            if (mlngFileRetryCNT < FTPFileRetry)
                            {
                                // The nested call passes true, so it never resets the shared count
                                // and continues from this attempt's value.
                                bResult = RetryIntegrityFailedFiles(sFile, sSubFolder, sDestFileName, Throttle, Timeout, sOrgFilename, lngTraPrepSize, true);
                            }
                            else
                            {
                                // At the limit a mismatch reports failure, and the copy of the
                                // wrong size stays on the server unless it was the larger kind
                                // deleted above.
                                bResult = false;
                            }
                        }

                        // Tracing is written only when strNpLog is "True" or "Trans".
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("RetryIntegrityFailedFiles step 2.", 0, 1);
                        }
                    }
                    else
                    {
                        // The disconnected state is logged whatever strNpLog holds.
                        WriteLogFile("RetryIntegrityFailedFiles(). --> Ftp is disconnected.", 3, 1);

                        WriteLogFile("RetryIntegrityFailedFiles(). --> Trying to reconnect ftp.", 3, 1);

                        // This branch repeats the connected path after a reconnect: upload, size
                        // check, and delete-and-resend on a mismatch.
                        if (ConnectHSFTP())
                        {                            
                            try
                            {
                                DetachFtpHandlers();
                                ftpClnt.Progress += new FtpProgressEventHandler(ftpClient_Progress);
                                ftpClnt.Trace += new SegmentEventHandler(ftpClnt_Trace);
                                ftpClnt.ConnectedChanged += new EventHandler(ftpClnt_ConnectedChanged);
                            }
                            catch (Exception ex)
                            {
                            }

                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("RetryIntegrityFailedFiles(). --> Ftp is re-connected.", 0, 1);
                                WriteLogFile("RetryIntegrityFailedFiles(). --> Restart Supported : " + bRestartSupported.ToString(), 0, 1);
                            }

                            ftpClnt.Restart = true;

                            if (Throttle > 0)
                            {
                                ftpClnt.MaxTransferRate = Throttle;
                            }

                            intTransCNTR = 0;
                            dtDisconnectFTPAfter = DateTime.Now;

                            isTransFrRunning = true;

                            ftpClnt.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName + sFileExt);

                            intTransCNTR = 0;
                            dtDisconnectFTPAfter = DateTime.Now;

                            isTransFrRunning = false;

                            Int64 lngServerFileSize = 0;

                            // The size is read without sFileExt here as well, the same path as in
                            // the connected branch.
                            lngServerFileSize = VerifyServer(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, 0);

                            if (lngServerFileSize == lngTraPrepSize)
                            {
                                //Integrity Ok
                            }
                            else
                            {
                                //Integrity Failed.
                                if (lngServerFileSize > lngTraPrepSize)
                                {
                                    try
                                    {
                                        if (ftpClnt.Connected)
                                        {
                                            ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
                                        }
                                        else
                                        {
                                            // A reconnect made just for the delete may wait before
                                            // its attempt, and if it fails the delete is skipped
                                            // while the resend check still follows.
                                            if (ConnectHSFTP())
                                            {
                                                ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
                                            }
                                        }
                                    }
                                    catch (Exception Ex)
                                    {

                                    }
                                }

                                // The same FTPFileRetry limit and nested call as in the connected
                                // branch apply here.
                                if (mlngFileRetryCNT < FTPFileRetry)
                                {
                                    bResult = RetryIntegrityFailedFiles(sFile, sSubFolder, sDestFileName, Throttle, Timeout, sOrgFilename, lngTraPrepSize, true);
                                }
                                else
                                {
                                    bResult = false;
                                }
                            }
                        }
                        else
                        {
                            WriteLogFile("RetryIntegrityFailedFiles(). --> Re-try failed.", 0, 1);
                            WriteLogFile("RetryIntegrityFailedFiles(). File : " + sFile.ToString(), 0, 1);
                            // A failed reconnect reports failure without throwing, so no nested
                            // integrity attempt is made.
                            bResult = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from Put or VerifyServer ends up here; failed deletes do not, since
                // they are caught where they happen.
                if (BackupProgressStatus == "Cancel")
                {
                    return false;
                }
                else if (mlngFileRetryCNT < FTPFileRetry)
                {
                    // As in RetryTransferFiletoServer, the nested call runs before the error is
                    // classified, so the count given back below and any Logout happen only after
                    // that deeper attempt has returned.
                    bResult = RetryIntegrityFailedFiles(sFile, sSubFolder, sDestFileName, Throttle, Timeout, sOrgFilename, lngTraPrepSize, true);

                    if (ex.Message.ToString().Contains("150 Opening Binary mode data connection"))
                    {
                        mlngFileRetryCNT = mlngFileRetryCNT - 1;
                    }
                    else if (ex.Message.ToString().Contains("Control connection unexpectedly closed"))
                    {
                        mlngFileRetryCNT = mlngFileRetryCNT - 1;
                        // Logout runs inside the catch, so an exception from it leaves this
                        // method.
                        Logout();
                    }
                    else if (ex.Message.ToString().Contains("A connection attempt failed"))
                    {
                        mlngFileRetryCNT = mlngFileRetryCNT - 1;
                        Logout();
                    }
                    else if (ex.Message.ToString().Contains("An existing connection was forcibly closed"))
                    {
                        mlngFileRetryCNT = mlngFileRetryCNT - 1;
                        Logout();
                    }
                    else if (ex.Message.ToString().Contains("Request: PASV"))
                    {
                        // PASV is sent after the nested call has returned, and any exception from
                        // SendCommand leaves this method.
                        System.String res = ftpClnt.SendCommand("PASV");
                        mlngFileRetryCNT = mlngFileRetryCNT - 1;
                    }
                    else
                    {
                        // An error of any other kind keeps its count and only writes the retry
                        // line.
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
                    // Once the limit is reached the method reports failure. For an unclassified
                    // error, the full exception is written to the log so the untransferred file
                    // can be traced.
                    bResult = false;

                    // At the limit, connection-level errors still give back their count and run
                    // Logout where it applies, even though no further attempt is made.
                    if (ex.Message.ToString().Contains("150 Opening Binary mode data connection"))
                    {
                        mlngFileRetryCNT = mlngFileRetryCNT - 1;
                    }
                    else if (ex.Message.ToString().Contains("Control connection unexpectedly closed"))
                    {
                        mlngFileRetryCNT = mlngFileRetryCNT - 1;
                        Logout();
                    }
                    else if (ex.Message.ToString().Contains("A connection attempt failed"))
                    {
                        mlngFileRetryCNT = mlngFileRetryCNT - 1;
                        Logout();
                    }
                    else if (ex.Message.ToString().Contains("An existing connection was forcibly closed"))
                    {
                        mlngFileRetryCNT = mlngFileRetryCNT - 1;
                        Logout();
                    }
                    else if (ex.Message.ToString().Contains("Request: PASV"))
                    {
                        mlngFileRetryCNT = mlngFileRetryCNT - 1;

                        // The count is given back before PASV is sent; an exception from
                        // SendCommand leaves this method.
                        System.String res = ftpClnt.SendCommand("PASV");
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
                            // This line is written only when at least one retry was counted, and
                            // it names the original file rather than the upload path.
                            WriteLogFile("FILE NOT TRANSFERRED. FILE NAME = " + sOrgFilename.ToString() + " REASON: " + ex.ToString(), 0, 0);
                        }
                    }
                }
            }

            // The caller gets true only when some attempt in this chain left a server copy of
            // exactly lngTraPrepSize, and false after a cancel found in the catch, a failed
            // reconnect or reaching the limit.
            return bResult;
        }
    }
}
