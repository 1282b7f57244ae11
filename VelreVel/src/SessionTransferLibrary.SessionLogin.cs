/*
 * Logs in to an FTP server through the Dart.Ftp component by sending raw REIN, USER, PASS and, in
 * one overload, ACCT commands and checking each reply code. It then uploads files, resumes
 * interrupted uploads by appending from the remote size, creates remote directories and reads
 * remote sizes. The methods share the partial class's fields. The login methods build the endpoint
 * from sSession_URL and sSession_Port and record the outcome in ST_ServerURL, ST_Port,
 * bRestartSupported and the quota-error strings. The transfer methods build remote paths from
 * sFTPDirectory and call Session_ConnectHSFTP when they find the connection down. Trace lines are
 * written only when strNpLog is "True" or "Trans", and the transfers stop early whenever
 * BackupProgressStatus is "Cancel".
 */
using Dart.Ftp;
using System;

using System.Linq;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Delimon.Win32.IO;

using System.Windows.Forms;

using System.Collections.Concurrent;

namespace VelreVel
{
    public partial class SessionTransferLibrary
    {

        /// <summary>
        /// Logs in with four steps, REIN then 220, USER then 331, PASS then 332, and ACCT then 230;
        /// any other reply at a step returns false at once. The endpoint comes from the fields
        /// sSession_URL and sSession_Port, not from strURL and intPort. Those two parameters are
        /// used only in the exception log and, on success, for ST_ServerURL and ST_Port. bOKToRun
        /// is an output that becomes true only when the login succeeds and the SYST reply passes
        /// the character check near the end.
        /// </summary>
        private bool Session_Login(Dart.Ftp.Ftp ftp, string strURL, int intPort, string sUser, string sPass, string sAcct, ref bool bOKToRun)
        {

            // Cleared first, so every early return, including each failed login step, leaves the
            // caller's flag false.
            bOKToRun = false;

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling Login().", 0, 1, 0, "");
            }

            string Response = null;

            string sCode = null;

            // Becomes true only after ACCT is answered with 230; it is the return value, and it
            // decides whether the catch block writes its log lines.
            bool bConnected = false;

            string strCommand = null;
            try
            {
                // Throttle here is the class field, applied as the session's MaxRate before any
                // command is sent.
                ftp.Session.MaxRate = Throttle;

                int iPort;
                // A non-numeric or out-of-range sSession_Port makes Convert.ToInt32 throw, and
                // port 21 is used instead; for example "abc" gives 21 and "2121" gives 2121.
                try
                {
                    iPort = Convert.ToInt32(sSession_Port);
                }
                catch
                {
                    iPort = 21;
                }

                // The connection target comes from the session fields, so a caller that passes a
                // different strURL or intPort still connects to sSession_URL and the parsed port.
                ftp.Session.RemoteEndPoint = new IPEndPoint(sSession_URL, iPort);
                ftp.Session.Username = sUser;
                ftp.Session.Password = sPass;
                ftp.Session.Account = sAcct;


                // REIN comes first, and only a 220 reply lets the login continue. Each step
                // compares the string returned by getFtpCode with the expected code as text.
                strCommand = "REIN";
                Response = SendCommandToServer(ftp, "REIN");
                sCode = getFtpCode(Response);
                if (sCode != "220")
                {
                    WriteLogFile("Excp(Login())(220). Err. Server did not respond Properly, Response : " + Response, 0, 1, 0, "");
                    return false;
                }

                strCommand = "USER";
                Response = SendCommandToServer(ftp, "USER " + sUser);
                sCode = getFtpCode(Response);
                if (sCode != "331")
                {
                    WriteLogFile("Excp(Login())(331). Err. Server did not respond Properly, Response : " + Response, 0, 1, 0, "");
                    return false;
                }

                // This step accepts only 332, so a server that answers PASS with 230 straight away
                // makes this overload return false. The overload without sAcct is the one that
                // treats 230 after PASS as success.
                strCommand = "PASS";
                Response = SendCommandToServer(ftp, "PASS " + sPass);
                sCode = getFtpCode(Response);
                if (sCode != "332")
                {

                    WriteLogFile("Excp(Login())(332). Err. Server did not respond Properly, Response : " + Response, 0, 1, 0, "");
                    return false;
                }

                strCommand = "ACCT";

                // Only 230 after ACCT counts as logged in; the block below maps the other codes to
                // the quota-error fields before returning false.
                Response = SendCommandToServer(ftp, "ACCT " + sAcct);
                sCode = getFtpCode(Response);
                // Every non-230 reply to ACCT ends here, and every branch below returns false.
                // miFailsafeIX and strFTPURL are reset, and the refused connection is closed,
                // before the reply code is examined, so they change for bad logins as well as quota errors.
                if (sCode != "230")
                {
                    miFailsafeIX = -1;
                    strFTPURL = serverURL;
                    Session_Logout(ftp);

                    // A new INIFile is created on each failed login. Its path, together with
                    // sCulturePath and sCulture, decides which of the three branches below
                    // supplies the display text.
                    ini_Culture = new INIFile(sCulturePath);

                    // With no culture file, fixed English texts are used. In every branch
                    // ST_ServerQuotaError and TC_ServerQuotaError get the same English text; only
                    // ST_ServerQuotaErrdisplay can differ between branches.
                    if (ini_Culture.path == null || string.IsNullOrEmpty(sCulturePath))
                    {
                        if (sCode == "531")
                        {
                            ST_ServerQuotaErrdisplay = "531 Account Suspended.";
                            ST_ServerQuotaError = "531 Account Suspended.";
                            TC_ServerQuotaError = "531 Account Suspended.";
                            WriteLogFile(ST_ServerQuotaError, 0, 1, 0, "");
                            return false;
                        }
                        else if (sCode == "536")
                        {
                            ST_ServerQuotaErrdisplay = "536 Quota Exceeded.";
                            ST_ServerQuotaError = "536 Quota Exceeded.";
                            TC_ServerQuotaError = "536 Quota Exceeded.";
                            WriteLogFile(ST_ServerQuotaError, 0, 1, 0, "");
                            return false;
                        }
                        else if (sCode == "538")
                        {
                            ST_ServerQuotaErrdisplay = "538 User Quota Exceeded.";
                            ST_ServerQuotaError = "538 User Quota Exceeded.";
                            TC_ServerQuotaError = "538 User Quota Exceeded.";
                            WriteLogFile(ST_ServerQuotaError, 0, 1, 0, "");
                            return false;
                        }
                        else if (sCode == "334")
                        {
                            ST_ServerQuotaErrdisplay = "334 Trial Expired.";
                            ST_ServerQuotaError = "334 Trial Expired.";
                            TC_ServerQuotaError = "334 Trial Expired.";
                            WriteLogFile(ST_ServerQuotaError, 0, 1, 0, "");
                            return false;
                        }
                        else if (sCode == "530")
                        {
                            // 530 sets only TC_ServerQuotaError and writes no log, leaving
                            // ST_ServerQuotaError and the display text as they were.
                            TC_ServerQuotaError = "530 Login incorrect.";
                            return false;
                        }
                        else
                        {
                            // An unlisted reply code leaves all three quota fields unchanged and
                            // logs the whole response text instead.
                            WriteLogFile("Excp(Login())(530 Else). Err. Server did not respond Properly, Response : " + Response, 0, 1, 0, "");
                            return false;
                        }

                    }

                    // For any culture other than "English US", the display text is read from
                    // section frmZalroVel, keys ST_ServerQuotaError1 to ST_ServerQuotaError4, with
                    // the English text passed as the default argument. The log and the other two
                    // fields stay in English.
                    if (sCulture != "English US")
                    {

                        if (sCode == "531")
                        {
                            ST_ServerQuotaErrdisplay = ini_Culture.IniReadValue("frmZalroVel", "ST_ServerQuotaError1", "531 Account Suspended.");
                            ST_ServerQuotaError = "531 Account Suspended.";
                            TC_ServerQuotaError = "531 Account Suspended.";
                            WriteLogFile(ST_ServerQuotaError, 0, 1, 0, "");
                            return false;
                        }
                        else if (sCode == "536")
                        {
                            ST_ServerQuotaErrdisplay = ini_Culture.IniReadValue("frmZalroVel", "ST_ServerQuotaError2", "536 Quota Exceeded.");
                            ST_ServerQuotaError = "536 Quota Exceeded.";
                            TC_ServerQuotaError = "536 Quota Exceeded.";
                            WriteLogFile(ST_ServerQuotaError, 0, 1, 0, "");
                            return false;
                        }
                        else if (sCode == "538")
                        {
                            ST_ServerQuotaErrdisplay = ini_Culture.IniReadValue("frmZalroVel", "ST_ServerQuotaError3", "538 User Quota Exceeded.");
                            ST_ServerQuotaError = "538 User Quota Exceeded.";
                            TC_ServerQuotaError = "538 User Quota Exceeded.";
                            WriteLogFile(ST_ServerQuotaError, 0, 1, 0, "");
                            return false;
                        }
                        else if (sCode == "334")
                        {
                            ST_ServerQuotaErrdisplay = ini_Culture.IniReadValue("frmZalroVel", "ST_ServerQuotaError4", "334 Trial Expired.");
                            ST_ServerQuotaError = "334 Trial Expired.";
                            TC_ServerQuotaError = "334 Trial Expired.";
                            WriteLogFile(ST_ServerQuotaError, 0, 1, 0, "");
                            return false;
                        }
                        else if (sCode == "530")
                        {
                            TC_ServerQuotaError = "530 Login incorrect.";
                            return false;
                        }
                        else
                        {
                            WriteLogFile("Excp(Login())(530 Else). Err. Server did not respond Properly, Response : " + Response, 0, 1, 0, "");
                            return false;
                        }
                    
                    }
                    else
                    {
                        // "English US" uses the same fixed texts as the branch with no culture
                        // file.
                        if (sCode == "531")
                        {
                            ST_ServerQuotaErrdisplay = "531 Account Suspended.";
                            ST_ServerQuotaError = "531 Account Suspended.";
                            TC_ServerQuotaError = "531 Account Suspended.";
                            WriteLogFile(ST_ServerQuotaError, 0, 1, 0, "");
                            return false;
                        }
                        else if (sCode == "536")
                        {
                            ST_ServerQuotaErrdisplay = "536 Quota Exceeded.";
                            ST_ServerQuotaError = "536 Quota Exceeded.";
                            TC_ServerQuotaError = "536 Quota Exceeded.";
                            WriteLogFile(ST_ServerQuotaError, 0, 1, 0, "");
                            return false;
                        }
                        else if (sCode == "538")
                        {
                            ST_ServerQuotaErrdisplay = "538 User Quota Exceeded.";
                            ST_ServerQuotaError = "538 User Quota Exceeded.";
                            TC_ServerQuotaError = "538 User Quota Exceeded.";
                            WriteLogFile(ST_ServerQuotaError, 0, 1, 0, "");
                            return false;
                        }
                        else if (sCode == "334")
                        {
                            ST_ServerQuotaErrdisplay = "334 Trial Expired.";
                            ST_ServerQuotaError = "334 Trial Expired.";
                            TC_ServerQuotaError = "334 Trial Expired.";
                            WriteLogFile(ST_ServerQuotaError, 0, 1, 0, "");
                            return false;
                        }
                        else if (sCode == "530")
                        {
                            TC_ServerQuotaError = "530 Login incorrect.";
                            return false;
                        }
                        else
                        {
                            WriteLogFile("Excp(Login())(530 Else). Err. Server did not respond Properly, Response : " + Response, 0, 1, 0, "");
                            return false;
                        }
                    }
                }

                // From here the login counts as successful. A later exception in the restart
                // check, PWD or SYST is caught without logging, and the method still returns true,
                // with bOKToRun left false.
                bConnected = true;
                // Clears a quota error left by an earlier failed login, so callers reading it see
                // an empty string after a success.
                ST_ServerQuotaError = "";

                // The result is kept in bRestartSupported, which the transfer methods write into
                // their trace logs.
                bRestartSupported = DoCheckRestart();
                // The PWD reply is not examined; Response is overwritten by the SYST call that
                // follows.
                Response = SendCommandToServer(ftp, "PWD");

                Response = SendCommandToServer(ftp, "SYST");
                if (Response != null && Response != "")
                {
                    // IndexOf(':') > 0 guarantees Split gives at least two parts, so responseList[1]
                    // exists here.
                    if (Response.IndexOf(':') > 0)
                    {
                        string[] responseList = Response.Split(':');
                        if (responseList.Length > 0)
                        {
                            // The checked part is the text between the first and second colon of
                            // the SYST reply. It must have at least 26 characters, and the one at
                            // index 25 must be '0'. For example, a 30-character part with '0' as
                            // its 26th character sets bOKToRun to true, and a 20-character part
                            // leaves it false.
                            string sSystPart = responseList[1];
                            char[] chars = sSystPart.ToCharArray();
                            if (chars.Length >= 26)
                            {
                                if (chars[25] == '0')
                                    bOKToRun = true;
                            }
                        }
                    }
                }

            }

            catch (Exception ex)
            {
                // Parameters are logged only for failures before the login completed, with the
                // password written as asterisks.
                if (!bConnected)
                {

                    WriteLogFile("Excp(Login()). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                    WriteLogFile("Excp(Login()). URL -- " + strURL.ToString(), 0, 1, 0, "");
                    WriteLogFile("Excp(Login()). Port -- " + intPort.ToString(), 0, 1, 0, "");
                    WriteLogFile("Excp(Login()). Username -- " + sUser.ToString(), 0, 1, 0, "");
                    WriteLogFile("Excp(Login()). password -- ********", 0, 1, 0, "");
                    WriteLogFile("Excp(Login()). Account -- " + sAcct.ToString(), 0, 1, 0, "");
                }
            }

            // Written on every path that does not return early, whatever strNpLog holds.
            WriteLogFile("Login(). --> bConnected : " + bConnected.ToString(), 3, 1, 0, "");

            // Only a successful login records strURL and intPort, which may differ from the
            // sSession_URL and port actually used for the endpoint.
            if (bConnected)
            {
                ST_ServerURL = strURL;
                ST_Port = Convert.ToString(intPort);
            }
                
  
            return bConnected;
        }

        /// <summary>
        /// Three-step variant with no account step: REIN then 220, USER then 331, PASS then 230.
        /// The session's Account comes from the sAccount field, and no ACCT command is sent. Unlike
        /// the overload above, it does not write the quota-error fields, leaves ST_ServerQuotaError
        /// as it was, and does not inspect the SYST reply.
        /// </summary>
        private bool Session_Login(Dart.Ftp.Ftp ftp, string strURL, int intPort, string sUser, string sPass)
        {
            string Response = null;
            string sCode = null;
            bool bConnected = false;

            try
            {
                ftp.Session.MaxRate = Throttle;

                // Same port fallback as the account overload: a port string that does not convert
                // gives 21, and the endpoint again uses sSession_URL.
                int iPort;
                try
                {
                    iPort = Convert.ToInt32(sSession_Port);
                }
                catch
                {
                    iPort = 21;
                }

                ftp.Session.RemoteEndPoint = new IPEndPoint(sSession_URL, iPort);
                ftp.Session.Username = sUser;
                ftp.Session.Password = sPass;
                ftp.Session.Account = sAccount;

                Response = SendCommandToServer(ftp, "REIN");
                sCode = getFtpCode(Response);
                if (sCode != "220")
                {
                    WriteLogFile("Exp(Login1())(220). Server did not respond Properly, Response: " + Response, 0, 1, 0, "");
                    return false;
                }

                Response = SendCommandToServer(ftp, "USER " + sUser);
                sCode = getFtpCode(Response);
                if (sCode != "331")
                {
                    WriteLogFile("Excp(Login1())(331). Server did not respond Properly, Response: " + Response, 0, 1, 0, "");
                    return false;
                }

                Response = SendCommandToServer(ftp, "PASS " + sPass);
                sCode = getFtpCode(Response);
                // 230 directly after PASS is success here; a 332 request for an account makes this
                // overload fail and log the response.
                if (sCode != "230")
                {
                    WriteLogFile("Exp(Login1())(230). Server did not respond Properly, Response: " + Response, 0, 1, 0, "");
                    return false;
                }

                // After this point any exception is caught silently and true is still returned.
                bConnected = true;

                WriteLogFile("Login1. Connected successfully!()", 3, 1, 0, "");

                // The PWD and SYST replies are read and discarded; they only complete the exchange
                // with the server.
                bRestartSupported = DoCheckRestart();
                Response = SendCommandToServer(ftp, "PWD");

                Response = SendCommandToServer(ftp, "SYST");

            }

            catch (Exception ex)
            {
                // Only pre-login failures are logged, with the password masked; no account line is
                // written because this overload takes no account parameter.
                if (!bConnected)
                {

                    WriteLogFile("Excp(Login1()). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                    WriteLogFile("Excp(Login1()). URL -- " + strURL.ToString(), 0, 1, 0, "");
                    WriteLogFile("Excp(Login1()). Port -- " + intPort.ToString(), 0, 1, 0, "");
                    WriteLogFile("Excp(Login1()). Username -- " + sUser.ToString(), 0, 1, 0, "");
                    WriteLogFile("Excp(Login1()). password -- ********", 0, 1, 0, "");
                }

            }

            if (bConnected)
            {
                ST_ServerURL = strURL;
                ST_Port = Convert.ToString(intPort);
            }

            return bConnected;
        }


        /// <summary>
        /// Uploads one local file to AppendFS(sFTPDirectory, sSubFolder) + sDestFileName. When
        /// connected it puts the file directly; otherwise it makes one Session_ConnectHSFTP attempt
        /// and puts the file after reconnecting. An exception from the direct put or from the
        /// reconnect goes to the outer catch, which reacts to known messages and then passes the
        /// file to the Session_RetryTransferFiletoServer overload that takes intFileID and a try
        /// count. lngTraPrepSize is only logged, and Throttle and Timeout are only passed on.
        /// </summary>
        public bool Session_TransferFiletoServer_Old(Dart.Ftp.Ftp ftp, int intFileID, string sFile, string sSubFolder, string sDestFileName, int Throttle, int Timeout, string sOrgFilename, long lngTraPrepSize)
        {
            // Starts at 0 and changes only in the aborted-connection branch of the catch, so the
            // retry receives either 0 or -1.
            long lngTryCount = 0;

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling Session_TransferFiletoServer().", 0, 1, 0, "");
                WriteLogFile("Session_TransferFiletoServer(). --> Restart Supported : " + bRestartSupported.ToString(), 0, 1, 0, "");
                WriteLogFile("Session_TransferFiletoServer(). --> lngTraPrepSize : " + lngTraPrepSize.ToString(), 0, 1, 0, "");
            }

            // A cancelled backup returns false before any handler is attached or data is sent.
            if (BackupProgressStatus == "Cancel")
            {
                return false;
            }

            // The three handlers are added on every call, and any exception while subscribing is
            // ignored so the upload still goes ahead.
            try
            {
                ftp.Progress += new EventHandler<ProgressEventArgs>(ftp_Progress);

                ftp.Error += new EventHandler<Dart.Ftp.ErrorEventArgs>(ftp_Error);
                ftp.Connection.StateChanged += new EventHandler(ftp_Connection_StateChanged);
            }
            catch (Exception)
            {
            }

            try
            {


                if (ftp.Connected)
                {

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Ftp connected.", 0, 1, 0, "");
                        WriteLogFile("Session_TransferFiletoServer step 1.", 0, 1, 0, "");
                        WriteLogFile("Session_TransferFiletoServer(). --> sFile : " + sFile, 0, 1, 0, "");
                        WriteLogFile("Session_TransferFiletoServer(). --> sSubFolder : " + sSubFolder, 0, 1, 0, "");
                        WriteLogFile("Session_TransferFiletoServer(). --> sDestFileName : " + sDestFileName, 0, 1, 0, "");
                        WriteLogFile("Session_TransferFiletoServer(). --> bUsePassive : " + bUsePassive.ToString(), 0, 1, 0, "");
                    }
                    
                    // Returns true as soon as Put returns without throwing; no remote size
                    // comparison is done in this method.
                    ftp.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, Synchronize.Off);
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("TransferFiletoServer step 2.", 0, 1, 0, "");
                    }

                    return true;
                }
                else
                {
                    WriteLogFile("Session_TransferFiletoServer(). --> Ftp is disconnected.", 0, 1, 0, "");
                    WriteLogFile("Session_TransferFiletoServer(). --> Trying to reconnect ftp.", 0, 1, 0, "");
                    // One reconnect attempt. A put that fails after reconnecting is caught by its
                    // own try block and returns false directly, without reaching the retry path
                    // below.
                    if (Session_ConnectHSFTP(ftp, "Session_TransferFiletoServer"))
                    {

                        try
                        {
                            ftp.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, Synchronize.Off);
                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("TransferFiletoServer step 2..", 0, 1, 0, "");
                            }

                            return true;
                        }
                        catch (Exception ex)
                        {
                            WriteLogFile("Excp(Session_TransferFiletoServer()).. Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                            WriteLogFile("Session_TransferFiletoServer(). File : " + sFile.ToString(), 0, 1, 0, "");
                            return false;
                        }



                    }
                    else
                    {
                        WriteLogFile("Session_TransferFiletoServer(). --> Re-try failed.", 0, 1, 0, "");
                        WriteLogFile("Session_TransferFiletoServer(). File : " + sFile.ToString(), 0, 1, 0, "");
                        return false;
                    }
                }

            }
            catch (Exception ex)
            {
                // The exception message decides the reaction. "150 Opening Binary mode data
                // connection" does nothing more. A PASV message sends PASV again and does not use
                // the reply. The three connection-loss messages call Session_Logout, and only the
                // aborted case also lowers lngTryCount to -1. Other messages are logged only in
                // trace mode. Every branch then falls through to the cancel check and the retry.
                if (ex.Message.ToString().Contains("150 Opening Binary mode data connection"))
                {
                }
                else if (ex.Message.ToString().Contains("Request: PASV"))
                {
                    Response slresp = ftp.Send("PASV");


                }
                else if (ex.Message.ToString().Contains("Control connection unexpectedly closed"))
                {
                    Session_Logout(ftp);
                }
                else if (ex.Message.ToString().Contains("An established connection was aborted"))//An established connection was aborted by the software in your host machine
                {
                    lngTryCount = lngTryCount - 1;
                    Session_Logout(ftp);
                }
                else if (ex.Message.ToString().Contains("A connection attempt failed"))
                {
                    Session_Logout(ftp);
                }
                else
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Excp(Session_TransferFiletoServer()). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                        WriteLogFile("Session_TransferFiletoServer(). --> sFile : " + sFile, 0, 1, 0, "");
                        WriteLogFile("Session_TransferFiletoServer(). --> sSubFolder : " + sSubFolder, 0, 1, 0, "");
                        WriteLogFile("Session_TransferFiletoServer(). --> sDestFileName : " + sDestFileName, 0, 1, 0, "");
                    }
                    
                }

                // Checked again after the message handling, so a cancel that arrived during the
                // failed put stops before the retry.
                if (BackupProgressStatus == "Cancel")
                {
                    return false;
                }

                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("Excp(Session_TransferFiletoServer()). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                    WriteLogFile("Session_TransferFiletoServer() => Retrying... ", 0, 1, 0, "");
                }

                // The retry's boolean becomes this method's result; a retry that succeeds returns
                // true even though the first put threw.
                if (Session_RetryTransferFiletoServer(ftp, intFileID, sFile, sSubFolder, sDestFileName, Throttle, Timeout, sOrgFilename, lngTryCount) == true)
                {
                    return true; 
                }
                else
                {
                    // The failure line is written only while still connected; a disconnected
                    // failure returns false with no log line here.
                    if (ftp.Connected)
                    {
                        WriteLogFile("Session_TransferFiletoServer(). --> Re-try failed...", 0, 1, 0, "");
                        WriteLogFile("Session_TransferFiletoServer(). File : " + sFile.ToString(), 0, 1, 0, "");
                    }

                    return false;
                }
            }            
        }

        /// <summary>
        /// Resume attempt: waits FTPFileRetryAfter seconds, reads the current remote size and
        /// appends the rest of the local file from that offset. It sets the retry settings
        /// (intIntegrityMaxRetry, mlngFTPFileRetry, FTPFileRetryAfter) to 1 on every call,
        /// overwriting any configured values. Returns false if the attempt throws, if the
        /// reconnect fails, or if the backup was cancelled.
        /// </summary>
        private bool Session_RetryTransferFiletoServer_Old(Dart.Ftp.Ftp ftp, string sFile, string sSubFolder, string sDestFileName, int Throttle, int Timeout, string sOrgFilename)        {
            // lngTryCount is local and restarts at 0 on every call, so each call makes exactly one
            // attempt. With the three settings forced to 1, it becomes 1 at the increment below.
            long lngTryCount = 0;
            intIntegrityMaxRetry = 1;
            mlngFTPFileRetry = 1;
            FTPFileRetryAfter = 1;

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Session_RetryTransferFiletoServer(). --> intIntegrityMaxRetry : " + intIntegrityMaxRetry.ToString(), 0, 1, 0, "");
                WriteLogFile("Session_RetryTransferFiletoServer(). --> mlngFTPFileRetry : " + mlngFTPFileRetry.ToString(), 0, 1, 0, "");
                WriteLogFile("Session_RetryTransferFiletoServer(). --> FTPFileRetryAfter : " + FTPFileRetryAfter.ToString(), 0, 1, 0, "");
                // FTPFileRetry is not among the values forced to 1 above; it keeps its current
                // value and is compared only in the catch block.
                WriteLogFile("Session_RetryTransferFiletoServer(). --> FTPFileRetry : " + FTPFileRetry.ToString(), 0, 1, 0, "");
            }

            if (BackupProgressStatus == "Cancel")
            {
                return false;
            }

            Response slresp = null;

            bool bFileSent = true;
            try
            {
                lngTryCount = lngTryCount + 1;

                // FTPFileRetryAfter, forced to 1 above, gives a pause of 1 * 1000 ms before the
                // attempt.
                if (FTPFileRetryAfter > 0)
                {
                    Thread.Sleep(FTPFileRetryAfter * 1000);
                }

                // After the increment this test is always true. With lngTryCount at 1 and
                // mlngFTPFileRetry forced to 1, 1 > 1 is false, so the second branch logs "(2) ...
                // Retry Transfer: 1 out of 1".
                if (lngTryCount > 0)
                {

                    if (lngTryCount > mlngFTPFileRetry)
                    {
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("Session_RetryTransferFiletoServer(1) => Retry Transfer: " + mlngFTPFileRetry + " out of " + mlngFTPFileRetry +
                            "  for File = " + sOrgFilename.ToString(), 0, 1, 0, "");
                        }
                    }
                    else
                    {
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("Session_RetryTransferFiletoServer(2) => Retry Transfer: " + lngTryCount + " out of " + mlngFTPFileRetry +
                            "  for File = " + sOrgFilename.ToString(), 0, 1, 0, "");
                        }
                    }
                }

                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("Calling Session_RetryTransferFiletoServer().", 0, 1, 0, "");
                }
                
                if (ftp.Connected)
                {

                    try
                    {
                        ftp.Progress += new EventHandler<ProgressEventArgs>(ftp_Progress);

                        ftp.Error += new EventHandler<Dart.Ftp.ErrorEventArgs>(ftp_Error);
                        ftp.Connection.StateChanged += new EventHandler(ftp_Connection_StateChanged);
                    }
                    catch (Exception)
                    {
                    }

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Ftp connected.", 0, 1, 0, "");
                        // Calls DoCheckRestart again just for this trace line, instead of reading
                        // bRestartSupported as the reconnect path below does.
                        WriteLogFile("Session_RetryTransferFiletoServer(). --> Restart Supported : " + DoCheckRestart().ToString(), 0, 1, 0, "");
                        WriteLogFile("Session_RetryTransferFiletoServer step 1.", 0, 1, 0, "");
                        WriteLogFile("Session_RetryTransferFiletoServer(). --> sFile : " + sFile, 0, 1, 0, "");
                        WriteLogFile("Session_RetryTransferFiletoServer(). --> sSubFolder : " + sSubFolder, 0, 1, 0, "");
                        WriteLogFile("Session_RetryTransferFiletoServer(). --> sDestFileName : " + sDestFileName, 0, 1, 0, "");
                        WriteLogFile("Session_RetryTransferFiletoServer(). --> bUsePassive : " + bUsePassive.ToString(), 0, 1, 0, "");
                    }
                   
                    // The transfer type is set to binary before the size query and the append.
                    ftp.SetType(FileType.Binary);

                    // The remote size is the resume point. GetSize is tried first, and only if it
                    // gives 0 is a raw SIZE command sent; its text is parsed only on a 213 reply.
                    // If both give 0, the whole file is sent from the start. Text that is not a
                    // number makes Convert.ToInt64 throw, and the call ends in the catch with
                    // false.
                    long offset = ftp.GetSize(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Session_RetryTransferFiletoServer(). --> offset(1) : " + offset, 0, 1, 0, "");
                    }

                    if (offset == 0)
                    {
                        slresp = ftp.Send("SIZE " + AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);

                        if (slresp != null)
                        {
                            if (slresp.Code == 213)  //Is there a 213 code returned? If so, it supports resume.
                            {
                                offset = Convert.ToInt64(slresp.Text);
                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("Session_RetryTransferFiletoServer(). --> offset(2) : " + offset, 0, 1, 0, "");
                                }
                            }
                        }
                    }

                    // The local stream is moved to the same offset, and the rest is passed to Put
                    // with StoreType.Append. For example, with a 10,000-byte local file and 4,096
                    // bytes reported by the server, reading starts at byte 4,096 and 5,904 bytes
                    // remain to be sent.
                    using (System.IO.FileStream fileStream = System.IO.File.OpenRead(sFile))
                    {
                        fileStream.Position = offset;
                        ftp.Put(fileStream, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, offset, StoreType.Append); //Append Reguardless
                    }

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Session_RetryTransferFiletoServer step 2.", 0, 1, 0, "");
                    }
                        
                }
                else
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Session_RetryTransferFiletoServer(). --> Ftp is disconnected.", 0, 1, 0, "");
                        WriteLogFile("Session_RetryTransferFiletoServer(). --> Trying to reconnect ftp.", 0, 1, 0, "");
                    }
                    // After a reconnect, the same size-and-append sequence runs as on the
                    // connected path. If the reconnect fails, that is logged, and bFileSent
                    // is set to false.
                    if (Session_ConnectHSFTP(ftp, "Session_RetryTransferFiletoServer"))
                    {
                        // The handlers are added here because this path skipped the subscription
                        // in the connected branch.
                        try
                        {
                            ftp.Progress += new EventHandler<ProgressEventArgs>(ftp_Progress);

                            ftp.Error += new EventHandler<Dart.Ftp.ErrorEventArgs>(ftp_Error);
                            ftp.Connection.StateChanged += new EventHandler(ftp_Connection_StateChanged);
                        }
                        catch (Exception)
                        {
                        }

                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("Session_RetryTransferFiletoServer(). --> Ftp is re-connected.", 0, 1, 0, "");
                            WriteLogFile("Session_RetryTransferFiletoServer(). --> Restart Supported : " + bRestartSupported.ToString(), 0, 1, 0, "");
                        }

                        // Same binary setting, two-step sizing and append as the connected path;
                        // only the trace labels offset(3) and offset(4) differ.
                        ftp.SetType(FileType.Binary);

                        long offset = ftp.GetSize(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);

                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("Session_RetryTransferFiletoServer(). --> offset(3) : " + offset, 0, 1, 0, "");
                        }

                        if (offset == 0)
                        {
                            slresp = ftp.Send("SIZE " + AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);

                            if (slresp != null)
                            {
                                if (slresp.Code == 213)  //Is there a 213 code returned? If so, it supports resume.
                                {
                                    offset = Convert.ToInt64(slresp.Text);
                                    if (strNpLog == "True" || strNpLog == "Trans")
                                    {
                                        WriteLogFile("Session_RetryTransferFiletoServer(). --> offset(4) : " + offset, 0, 1, 0, "");
                                    }
                                }
                            }
                        }

                        using (System.IO.FileStream fileStream = System.IO.File.OpenRead(sFile))
                        {
                            fileStream.Position = offset;
                            ftp.Put(fileStream, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, offset, StoreType.Append); //Append Reguardless
                        }

                    }
                    else
                    {
                        WriteLogFile("Session_RetryTransferFiletoServer(). --> Re-try failed.", 0, 1, 0, "");
                        WriteLogFile("Session_RetryTransferFiletoServer(). File : " + sFile.ToString(), 0, 1, 0, "");
                        // No exception is involved here, so bFileSent is set directly and false is
                        // returned without the cancel check in the catch block.
                        bFileSent = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Cancellation is checked first in the catch, so a cancelled backup returns
                // without any message handling or Session_Logout.
                if (BackupProgressStatus == "Cancel")
                {
                    return false;
                }

                // A failed attempt always reports false. Below the FTPFileRetry limit, only the
                // per-message handling runs.
                bFileSent = false;
                // With lngTryCount at 1, this branch is taken only when FTPFileRetry is 2 or more.
                // The else branch has the same message checks, but its fallback log lines are
                // written without the strNpLog check.
                if (lngTryCount < FTPFileRetry)
                {
                    // Each known message lowers the local lngTryCount by one. The four
                    // connection-loss messages also call Session_Logout, and a PASV message sends
                    // PASV again. The method still returns false in every case.
                    if (ex.Message.ToString().Contains("150 Opening Binary mode data connection"))
                    {
                        lngTryCount = lngTryCount - 1;
                    }
                    else if (ex.Message.ToString().Contains("Control connection unexpectedly closed"))
                    {
                        lngTryCount = lngTryCount - 1;

                        Session_Logout(ftp);
                    }
                    else if (ex.Message.ToString().Contains("A connection attempt failed"))
                    {
                        lngTryCount = lngTryCount - 1;
                        Session_Logout(ftp);
                    }
                    else if (ex.Message.ToString().Contains("An existing connection was forcibly closed"))
                    {
                        lngTryCount = lngTryCount - 1;

                        Session_Logout(ftp);
                    }
                    else if (ex.Message.ToString().Contains("An established connection was aborted"))
                    {
                        lngTryCount = lngTryCount - 1;

                        Session_Logout(ftp);
                    }
                    else if (ex.Message.ToString().Contains("Request: PASV"))
                    {
                        slresp = ftp.Send("PASV");

                        lngTryCount = lngTryCount - 1;
                    }
                    else
                    {
                        // For an unrecognized message the count is only used in the log: 1 against
                        // mlngFTPFileRetry of 1 gives "(4) ... Retry Transfer: 1 out of 1".
                        if (lngTryCount > 0)
                        {

                            if (lngTryCount > mlngFTPFileRetry)
                            {
                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("Session_RetryTransferFiletoServer(3) => Retry Transfer: " + mlngFTPFileRetry + " out of " + mlngFTPFileRetry +
                                    "  for File = " + sOrgFilename.ToString(), 0, 0, 0, "");
                                }
                            }
                            else
                            {
                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("Session_RetryTransferFiletoServer(4) => Retry Transfer: " + lngTryCount + " out of " + mlngFTPFileRetry +
                                    "  for File = " + sOrgFilename.ToString(), 0, 0, 0, "");
                                }
                            }

                        }

                    }

                }

                else
                {
                    bFileSent = false;

                    if (ex.Message.ToString().Contains("150 Opening Binary mode data connection"))
                    {
                        lngTryCount = lngTryCount - 1;
                    }
                    else if (ex.Message.ToString().Contains("Control connection unexpectedly closed"))
                    {
                        lngTryCount = lngTryCount - 1;

                        Session_Logout(ftp);
                    }
                    else if (ex.Message.ToString().Contains("A connection attempt failed"))
                    {
                        lngTryCount = lngTryCount - 1;
                        Session_Logout(ftp);
                    }
                    else if (ex.Message.ToString().Contains("An existing connection was forcibly closed"))
                    {
                        lngTryCount = lngTryCount - 1;

                        Session_Logout(ftp);
                    }
                    else if (ex.Message.ToString().Contains("An established connection was aborted"))
                    {

                        lngTryCount = lngTryCount - 1;

                        Session_Logout(ftp);
                    }
                    else if (ex.Message.ToString().Contains("Request: PASV"))
                    {
                        slresp = ftp.Send("PASV");

                        lngTryCount = lngTryCount - 1;
                    }
                    else
                    {
                        // Here the same values log "Retry Transfer: 1 out of 1" whatever strNpLog
                        // holds.
                        if (lngTryCount > 0)
                        {

                            if (lngTryCount > mlngFTPFileRetry)
                            {
                                WriteLogFile("Retry Transfer: " + mlngFTPFileRetry + " out of " + mlngFTPFileRetry +
                                "  for File = " + sOrgFilename.ToString(), 0, 0, 0, "");
                            }
                            else
                            {
                                WriteLogFile("Retry Transfer: " + lngTryCount + " out of " + mlngFTPFileRetry +
                                "  for File = " + sOrgFilename.ToString(), 0, 0, 0, "");
                            }
                        }
                    }
                }
            }

            // True only when an append completed on the connected or reconnected path without
            // throwing.
            return bFileSent;
        }

        /// <summary>
        /// Runs CreateDirectory on a thread-pool task using the caller's ftp object and always
        /// completes with sDirName, even when creation fails. The failure is only logged, so the
        /// task's result cannot tell a created directory from a failed one.
        /// </summary>
        public Task<string> CreateDirectoryAsync(Dart.Ftp.Ftp ftp, string sDirName)
        {
            return Task.Run(() =>
            {
                try
                {
                    ftp.CreateDirectory(sDirName);
                }
                catch (Exception ex)
                {
                    WriteLogFile("Excp(CreateDirectoryAsync()) => ex : " + ex.Message.ToString(), 0, 1, 0, "");
                }

                return sDirName;
            });
        }

        /// <summary>
        /// Returns the remote size of sFileName for comparison with PrepSize. It returns 0 when
        /// disconnected, when no size is found, after a passive-mode message, or after any other
        /// exception, so a size check does not match a file the server could not size.
        /// </summary>
        private long Session_VerifyServer(Dart.Ftp.Ftp ftp, string sFileName, long PrepSize, long lngFileID = 0)
        {
            long lngSize = 0;

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Session_VerifyServer(" + lngFileID + "). --> sFileName : " + sFileName, 0, 1, 0, "");
            }

            Response slresp = null;

            try
            {                
                // When connected, GetSize is tried first, and a 0 result leads to a raw SIZE
                // command whose text is parsed only on a 213 reply. For example, GetSize giving 0
                // and a 213 reply whose text parses as 5120 return 5120.
                if (ftp.Connected)
                {
                    lngSize = ftp.GetSize(sFileName);

                    if (lngSize == 0)
                    {
                        slresp = ftp.Send("SIZE " + sFileName.ToString());

                        if (slresp != null)
                        {
                            if (slresp.Code == 213)  //Is there a 213 code returned? If so, it supports resume.
                            {
                                lngSize = Convert.ToInt64(slresp.Text);
                            }
                        }
                    }

                }
                else
                {
                    lngSize = 0;
                }
                
            }
            catch (Exception ex)
            {
                // A passive-mode message gives 0 without a log line. lngFileID only labels the log
                // lines and shows 0 when the caller leaves it out.
                if (ex.Message.ToString().Contains("227 Entering Passive Mode"))
                {
                    lngSize = 0;
                }
                else
                {
                    // On any other error 0 is returned, so a size comparison by the caller does
                    // not match a file the server could not size.
                    lngSize = 0;

                    string strex = ex.Message;
                    WriteLogFile("Excp(Session_VerifyServer(" + lngFileID + ")). -- Ex : " + strex, 0, 1, 0, "");
                    WriteLogFile("Session_VerifyServer(" + lngFileID + "). --> sFileName : " + sFileName, 0, 1, 0, "");
                }

            }

            // The final size, including a 0 from any failure path, is traced only when strNpLog is
            // "True" or "Trans".
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Session_VerifyServer(" + lngFileID + "). --> Size : " + lngSize, 0, 1, 0, "");
            }

            return lngSize;
        }

        /// <summary>
        /// Aborts through the class field ftpClnt rather than a passed-in ftp object, so it acts on
        /// whichever client that field holds. An exception from Abort is logged and not rethrown.
        /// </summary>
        public void AbortTransfer()
        {
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling AbortTransfer().", 0, 1, 0, "");
            }

            try
            {
                ftpClnt.Abort();
            }
            catch (Exception ex)
            {
                string strex = ex.Message;
                WriteLogFile("Excp(AbortTransfer()). Ex : " + strex, 0, 1, 0, "");
            }
        }

    }
}
