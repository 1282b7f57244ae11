/*
 * Drives an FTP session through the Dart.Ftp client held in ftpClnt. Two Login overloads walk the
 * REIN, USER, PASS (and optionally ACCT) command sequence, sending each step with
 * SendCommandToServer and checking it with getFtpCode against one expected reply code. The longer
 * Login turns a refused ACCT reply into quota and account messages, taking display text from a
 * culture INI file when one is set up, and on success reads the SYST reply to set bOKToRun.
 * Download_SessionInfoFile, Check_SessionInfoFile, DoFTPListing and TransferFiletoServer reuse the
 * same ftpClnt and expect it to be logged in, and the download and upload paths call ConnectHSFTP
 * when the connection is gone. Verbose tracing is on when strNpLog is "True" or "Trans", and the
 * status properties read and write plain backing fields.
 */
using System;
using System.Net;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Collections.Generic;
using Xceed.Zip;
using Xceed.FileSystem;
using Xceed.Compression;


namespace VelreVel
{ 
    public partial class SessionTransferLibrary
    {
        /// <summary>
        /// Logs in with the four-step REIN, USER, PASS, ACCT sequence and returns true only when
        /// ACCT is answered with 230. The connection itself is built from the fields serverURL,
        /// ServerPort, sUsername, sPassword and sAccount. The strURL and intPort parameters are
        /// only logged and copied into ST_ServerURL and ST_Port on success, while sUser, sPass and
        /// sAcct are the values sent in the commands.
        /// </summary>
        private bool Login(string strURL, int intPort, string sUser, string sPass, string sAcct, ref bool bOKToRun)
        {
            string strResponse = null;
            string strCode = null;
            bool bConnected = false;
            string strStep = null;

            // Cleared first so that every early return, and every exception, leaves the caller's
            // flag false. Only the SYST check on the success path can set it to true.
            bOKToRun = false;

            // strNpLog works as the verbose-trace switch for the whole class. Only the exact
            // strings "True" and "Trans" turn tracing on.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling Login().", 0);
            }

            try
            {
                // The transfer rate limit comes from the class field Throttle and is set before
                // the endpoint, so it applies to this session.
                ftpClnt.Session.MaxRate = Throttle;

                int intNewPort;
                try
                {
                    // A non-numeric ServerPort such as "abc" makes Convert.ToInt32 throw, and the
                    // catch falls back to port 21.
                    intNewPort = Convert.ToInt32(ServerPort);
                }
                catch
                {
                    intNewPort = 21;
                }

                // The endpoint uses serverURL and the parsed ServerPort, not the strURL and
                // intPort arguments.
                ftpClnt.Session.RemoteEndPoint = new Dart.Ftp.IPEndPoint(serverURL, intNewPort);
                ftpClnt.Session.Username = sUsername;
                ftpClnt.Session.Password = sPassword;
                ftpClnt.Session.Account = sAccount;

                strStep = "REIN";

                // Reinitialize the connection...
                strResponse = SendCommandToServer(ftpClnt, "REIN");
                // When Send throws, SendCommandToServer returns null and getFtpCode(null) returns
                // null. The comparison below then fails, so a dead connection ends here with a
                // logged false.
                strCode = getFtpCode(strResponse);
                if (strCode != "220")
                {
                    WriteLogFile("Excp(Login())(220). Err. Server did not respond Properly, Response : " + strResponse, 0);
                    return false;
                }
                strStep = "USER";

                // Now issue the user name and wait
                strResponse = SendCommandToServer(ftpClnt, "USER " + sUser);
                strCode = getFtpCode(strResponse);
                // The server must answer USER with 331 before the password is sent. Any other
                // code, or none, stops the login.
                if ((strCode != "331"))
                {
                    WriteLogFile("Excp(Login())(331). Err. Server did not respond Properly, Response : " + strResponse, 0);
                    return false;
                }
                strStep = "PASS";
                // Now issue the password and wait
                strResponse = SendCommandToServer(ftpClnt, "PASS " + sPass);
                strCode = getFtpCode(strResponse);
                // This overload needs 332 after PASS, meaning the server asks for an account. A
                // server that answers 230 here fails this method, and the four-argument overload
                // is the one that accepts 230 at this step.
                if ((strCode != "332"))
                {
                    WriteLogFile("Excp(Login())(332). Err. Server did not respond Properly, Response : " + strResponse, 0);
                    return false;
                }
                strStep = "ACCT";
                // Now issue the account name and wait
                strResponse = SendCommandToServer(ftpClnt, "ACCT " + sAcct);
                strCode = getFtpCode(strResponse);
                // Any ACCT reply other than 230 is turned into quota and account messages, and the
                // method returns false. miFailsafeIX and strFTPURL are set, and the refused
                // connection is closed, before the reply is checked.
                if ((strCode != "230"))
                {
                    miFailsafeIX = -1;
                    strFTPURL = serverURL;
                    Logout();
                    // A new INIFile is built on every refused ACCT. The branch below is chosen
                    // from its path and from sCulturePath, so an empty sCulturePath always uses
                    // the fixed English messages.
                    ini_Culture = new INIFile(sCulturePath);

                    // With no usable culture file, each known code sets all three error fields to
                    // the same fixed text and logs it. An unknown code only writes the generic log
                    // line.
                    if (ini_Culture.path == null || string.IsNullOrEmpty(sCulturePath))
                    {

                        if (strCode == "531")
                        {
                            ST_ServerQuotaErrdisplay = "531 Account Suspended.";
                            ST_ServerQuotaError = "531 Account Suspended.";
                            TC_ServerQuotaError = "531 Account Suspended.";
                            WriteLogFile(ST_ServerQuotaError,0);
                            return false;
                        }
                        else if (strCode == "532")
                        {
                            ST_ServerQuotaError = "532 User Deleted.";
                            ST_ServerQuotaErrdisplay = "532 User Deleted.";
                            TC_ServerQuotaError = "532 User Deleted.";
                            WriteLogFile(ST_ServerQuotaError, 0);
                            return false;
                        }
                        else if (strCode == "536")
                        {
                            ST_ServerQuotaErrdisplay = "536 Quota Exceeded.";
                            ST_ServerQuotaError = "536 Quota Exceeded.";
                            TC_ServerQuotaError = "536 Quota Exceeded.";
                            WriteLogFile(ST_ServerQuotaError, 0);// 536
                            return false;
                        }
                        else if (strCode == "538")
                        {
                            ST_ServerQuotaErrdisplay = "538 User Quota Exceeded.";
                            ST_ServerQuotaError = "538 User Quota Exceeded.";
                            TC_ServerQuotaError = "538 User Quota Exceeded.";
                            WriteLogFile(ST_ServerQuotaError, 0);
                            return false;
                        }
                        else if (strCode == "334")
                        {
                            ST_ServerQuotaErrdisplay = "334 Trial Expired.";
                            ST_ServerQuotaError = "334 Trial Expired.";
                            TC_ServerQuotaError = "334 Trial Expired.";
                            WriteLogFile(ST_ServerQuotaError, 0);
                            return false;
                        }
                        else if (strCode == "530")
                        {
                            // For 530 TC_ServerQuotaError and sFTPError are set and nothing is
                            // written to the log. The two ST_ fields keep whatever they held before.
                            TC_ServerQuotaError = "530 Login incorrect.";
                            sFTPError = strResponse;
                            return false;
                        }
                        else
                        {
                            WriteLogFile("Excp(Login())(530 Else). Err. Server did not respond Properly, Response : " + strResponse, 0);
                            return false;
                        }
                    }
                    else
                    {
                        // For any culture other than "English US", the 531, 536, 538 and 334 cases
                        // read only ST_ServerQuotaErrdisplay from the "frmZalroVel" section.
                        // ST_ServerQuotaError and TC_ServerQuotaError keep the fixed English text,
                        // which is also what gets logged.
                        if (sCulture != "English US")
                        {
                            if (strCode == "531")
                            {
                                ST_ServerQuotaErrdisplay = ini_Culture.IniReadValue("frmZalroVel", "ST_ServerQuotaError1", "531 Account Suspended.");
                                ST_ServerQuotaError = "531 Account Suspended.";
                                TC_ServerQuotaError = "531 Account Suspended.";
                                WriteLogFile(ST_ServerQuotaError, 0);
                                return false;
                            }
                            else if (strCode == "532")
                            {
                                // Unlike its neighbours, the 532 case does not read the INI file,
                                // even in the localized branch.
                                ST_ServerQuotaError = "532 User Deleted.";
                                ST_ServerQuotaErrdisplay = "532 User Deleted.";
                                TC_ServerQuotaError = "532 User Deleted.";
                                WriteLogFile(ST_ServerQuotaError, 0);
                                return false;
                            }
                            else if (strCode == "536")
                            {
                                ST_ServerQuotaErrdisplay = ini_Culture.IniReadValue("frmZalroVel", "ST_ServerQuotaError2", "536 Quota Exceeded.");
                                ST_ServerQuotaError = "536 Quota Exceeded.";
                                TC_ServerQuotaError = "536 Quota Exceeded.";
                                WriteLogFile(ST_ServerQuotaError, 0);// 536
                                return false;
                            }
                            else if (strCode == "538")
                            {
                                ST_ServerQuotaErrdisplay = ini_Culture.IniReadValue("frmZalroVel", "ST_ServerQuotaError3", "538 User Quota Exceeded.");
                                ST_ServerQuotaError = "538 User Quota Exceeded.";
                                TC_ServerQuotaError = "538 User Quota Exceeded.";
                                WriteLogFile(ST_ServerQuotaError, 0);
                                return false;
                            }
                            else if (strCode == "334")
                            {
                                ST_ServerQuotaErrdisplay = ini_Culture.IniReadValue("frmZalroVel", "ST_ServerQuotaError4", "334 Trial Expired.");
                                ST_ServerQuotaError = "334 Trial Expired.";
                                TC_ServerQuotaError = "334 Trial Expired.";
                                WriteLogFile(ST_ServerQuotaError, 0);
                                return false;
                            }
                            else if (strCode == "530")
                            {
                                // As in the no-INI branch, 530 writes no log line and leaves both
                                // ST_ fields unchanged.
                                TC_ServerQuotaError = "530 Login incorrect.";
                                sFTPError = strResponse;
                                return false;
                            }
                            else
                            {
                                WriteLogFile("Excp(Login())(530 Else). Err. Server did not respond Properly, Response : " + strResponse, 0);
                                return false;
                            }
                        }
                        else
                        {
                            // "English US" takes the same fixed-text path as a missing culture
                            // file, so the INI file is opened but not read.
                            if (strCode == "531")
                            {
                                ST_ServerQuotaErrdisplay = "531 Account Suspended.";
                                ST_ServerQuotaError = "531 Account Suspended.";
                                TC_ServerQuotaError = "531 Account Suspended.";
                                WriteLogFile(ST_ServerQuotaError, 0);
                                return false;
                            }
                            else if (strCode == "532")
                            {
                                ST_ServerQuotaError = "532 User Deleted.";
                                ST_ServerQuotaErrdisplay = "532 User Deleted.";
                                TC_ServerQuotaError = "532 User Deleted.";
                                WriteLogFile(ST_ServerQuotaError, 0);
                                return false;
                            }
                            else if (strCode == "536")
                            {
                                ST_ServerQuotaErrdisplay = "536 Quota Exceeded.";
                                ST_ServerQuotaError = "536 Quota Exceeded.";
                                TC_ServerQuotaError = "536 Quota Exceeded.";
                                WriteLogFile(ST_ServerQuotaError, 0);// 536
                                return false;
                            }
                            else if (strCode == "538")
                            {
                                ST_ServerQuotaErrdisplay = "538 User Quota Exceeded.";
                                ST_ServerQuotaError = "538 User Quota Exceeded.";
                                TC_ServerQuotaError = "538 User Quota Exceeded.";
                                WriteLogFile(ST_ServerQuotaError, 0);
                                return false;
                            }
                            else if (strCode == "334")
                            {
                                ST_ServerQuotaErrdisplay = "334 Trial Expired.";
                                ST_ServerQuotaError = "334 Trial Expired.";
                                TC_ServerQuotaError = "334 Trial Expired.";
                                WriteLogFile(ST_ServerQuotaError, 0);
                                return false;
                            }
                            else if (strCode == "530")
                            {
                                TC_ServerQuotaError = "530 Login incorrect.";
                                sFTPError = strResponse;
                                return false;
                            }
                            else
                            {
                                WriteLogFile("Excp(Login())(530 Else). Err. Server did not respond Properly, Response : " + strResponse, 0);
                                return false;
                            }
                        }
                    }
                }
                else
                {
                    // Set before the follow-up commands, so an exception thrown from here on is
                    // not logged by the catch and the method still returns true.
                    bConnected = true;
                    // Clears any quota message left by an earlier refused login, so a caller
                    // reading it after a successful login sees an empty string.
                    ST_ServerQuotaError = "";
                    // DoCheckRestart as shown returns false, so bRestartSupported is false after
                    // every successful login.
                    bRestartSupported = DoCheckRestart();
                    strResponse = SendCommandToServer(ftpClnt, "PWD");
                    // The PWD reply is overwritten right away. Only the SYST reply is parsed for
                    // bOKToRun.
                    strResponse = SendCommandToServer(ftpClnt, "SYST");

                    if (strResponse != null && strResponse != "")
                    {
                        // Requiring the colon at an index above 0 means Split returns at least two
                        // parts, so responseList[1] below always exists. A reply that starts with
                        // a colon is skipped.
                        if (strResponse.IndexOf(':') > 0)
                        {
                            string[] responseList = strResponse.Split(':');

                            if (responseList.Length > 0)
                            {
                                // Only the text between the first and second colon is examined.
                                // Later colon-separated parts are ignored.
                                string strResponse1 = responseList[1];
                                char[] arr = strResponse1.ToCharArray();

                                if (arr.Length >= 26)
                                {
                                    // bOKToRun becomes true only when that segment has at least 26
                                    // characters and its 26th (index 25) is '0'. Shorter segments,
                                    // or any other character, leave it false.
                                    if (arr[25] == '0')
                                        bOKToRun = true;
                                }
                            }
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                // Details are logged only for failures before the login completed. After a
                // successful ACCT, an exception is dropped silently and the method still returns
                // true.
                if (!bConnected)
                {
                    WriteLogFile("Excp(Login()). Ex -- " + ex.Message.ToString(), 0);
                    WriteLogFile("Excp(Login()). URL -- " + strURL.ToString(), 0);
                    WriteLogFile("Excp(Login()). Port -- " + intPort.ToString(), 0);
                    WriteLogFile("Excp(Login()). Username -- " + sUser.ToString(), 0);
                    WriteLogFile("Excp(Login()). Account -- " + sAcct.ToString(), 0);
                }
            }
            // Written at level 3 on every path that reaches here, which includes every exception.
            // Early returns for wrong reply codes skip it.
            WriteLogFile("Login(). --> bConnected : "+ bConnected.ToString(), 3);

            if (bConnected)
            {
                // ST_ServerURL and ST_Port record the caller's arguments, which may differ from
                // the serverURL and ServerPort values actually used to connect.
                ST_ServerURL = strURL;
                ST_Port = Convert.ToString(intPort);
            }
            return bConnected;
        }

        /// <summary>
        /// Three-step variant with no ACCT command. It succeeds when PASS is answered with 230 and,
        /// unlike the longer overload, never touches the quota fields or any run flag.
        /// </summary>
        private bool Login(string strURL, int intPort, string sUser, string sPass)
        {
            string strResponse = null;
            string strCode = null;
            bool bConnected = false;

            try
            {
                ftpClnt.Session.MaxRate = Throttle;

                int intNewPort;
                try
                {
                    intNewPort = Convert.ToInt32(ServerPort);
                }
                catch
                {
                    intNewPort = 21;
                }

                ftpClnt.Session.RemoteEndPoint = new Dart.Ftp.IPEndPoint(serverURL, intNewPort);
                ftpClnt.Session.Username = sUsername;
                ftpClnt.Session.Password = sPassword;
                ftpClnt.Session.Account = sAccount;

                // Reinitialize the connection...
                strResponse = SendCommandToServer(ftpClnt, "REIN");
                // A null code, from a failed send or an unreadable reply, fails the check just
                // like a wrong code.
                strCode = getFtpCode(strResponse);
                if (strCode != "220")
                {
                    WriteLogFile("Exp(Login1())(220). Server did not respond Properly, Response: " + strResponse, 0);
                    return false;
                }

                // Now issue the user name and wait
                strResponse = SendCommandToServer(ftpClnt, "USER " + sUser);
                strCode = getFtpCode(strResponse);
                if ((strCode != "331"))
                {
                    WriteLogFile("Excp(Login1())(331). Server did not respond Properly, Response: " + strResponse, 0);
                    return false;
                }

                // Now issue the password and wait
                strResponse = SendCommandToServer(ftpClnt, "PASS " + sPass);
                strCode = getFtpCode(strResponse);
                // Here 230 (logged in) is expected directly after PASS, where the other overload
                // expects 332 and then sends ACCT.
                if ((strCode != "230"))
                {
                    WriteLogFile("Exp(Login1())(230). Server did not respond Properly, Response: " + strResponse, 0);
                    return false;
                }

                // Set before the follow-up commands, so an exception in PWD or SYST is not logged
                // and the result stays true. Neither reply is examined in this overload.
                bConnected = true;
                WriteLogFile("Login1. Connected successfully!()", 3);
                bRestartSupported = DoCheckRestart();
                strResponse = SendCommandToServer(ftpClnt, "PWD");
                strResponse = SendCommandToServer(ftpClnt, "SYST");
            }
            catch (Exception ex)
            {
                // Only pre-login failures are logged. The username is logged but the password is
                // not.
                if (!bConnected)
                {
                    WriteLogFile("Excp(Login1()). Ex -- " + ex.Message.ToString(), 0);
                    WriteLogFile("Excp(Login1()). URL -- " + strURL.ToString(), 0);
                    WriteLogFile("Excp(Login1()). Port -- " + intPort.ToString(), 0);
                    WriteLogFile("Excp(Login1()). Username -- " + sUser.ToString(), 0);
                }
            }
            if(bConnected)
            {
                ST_ServerURL = strURL;
                ST_Port = Convert.ToString(intPort);
            }
            return bConnected;
        }

        /// <summary>
        /// Returns the three-character reply code, or null when the reply is null. A reply starting
        /// with "\r" is read from index 2, which skips the leading line break. A reply too short
        /// for the substring throws, and that exception is caught, so the result is null.
        /// </summary>
        private string getFtpCode(string sReply)
        {
            string strCode = null;

            try
            {
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("Calling getFtpCode().", 0);
                }

                if (sReply != null)
                {
                    if (sReply.StartsWith("\r"))
                    {
                        strCode = sReply.Substring(2, 3);
                    }
                    else
                    {
                        strCode = sReply.Substring(0, 3);
                    }
                }

                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("getFtpCode() => strCode : " + strCode, 0);
                }
            }
            catch (Exception ex)
            {
                WriteLogFile("Excp(getFtpCode()). Reply: " + sReply + ", Ex : " + ex.Message, 0);
                strCode = null;
            }
            return strCode;
        }

        /// <summary>
        /// Sends one raw command on the given client and returns the reply text, or null if Send
        /// throws. Callers treat null as a failed step through getFtpCode.
        /// </summary>
        private string SendCommandToServer(Dart.Ftp.Ftp ftpNewClient, string strCommand)
        {
            Dart.Ftp.Response rspResponse = null;
            string ftpStatus = null;

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling SendCommandToServer().", 0);
                // The password is masked in the trace. Any command starting with "PASS " is logged
                // as "PASS ****".
                WriteLogFile("SendCommandToServer() => strCommand : " + ((strCommand != null && strCommand.StartsWith("PASS ")) ? "PASS ****" : strCommand), 0);
            }

            try
            {
                rspResponse = ftpNewClient.Send(strCommand);
            }
            catch (Exception ex)
            {
                // GetFTPReply is applied to the exception message only to build the log line. Its
                // result is not returned.
                ftpStatus = GetFTPReply(ex.Message.ToString());
                WriteLogFile("Excp(SendCommandToServer()). Reply: " + ftpStatus + ", Ex : " + ex.Message, 0);
            }
            // rspResponse stays null when Send threw, which is how the failure reaches the caller.
            return rspResponse == null ? null : rspResponse.ToString();
        }

        /// <summary>
        /// As shown it reports no restart support, so callers logging bRestartSupported see false.
        /// </summary>
        private bool DoCheckRestart()
        {
            return false;
        }

        /// <summary>
        /// Formats a byte count by dividing by 1024 while the rounded quotient stays above zero, up
        /// to TB. For 1536, value1 is 1.5, which rounds to 2, so one step gives "1.50 KB". For 500,
        /// 0.488 rounds to 0, giving "500.00 Bytes".
        /// </summary>
        private static string FileSize(double dblSize)
        {
            double dblNew = 1024.0;
            int intfileusage = 0;
            System.Double value = dblSize;
            double value1 = dblSize;
            long Size = 0;
            string strFileSize = dblSize.ToString() + " Bytes";

            try
            {
                value1 = dblSize / dblNew;
                // Convert.ToInt64 rounds to the nearest integer, with ties to even, rather than
                // truncating. So 600 bytes gives 0.586, which rounds to 1, and the result is "0.59
                // KB". 512 bytes gives 0.5, which rounds to 0, and stays in Bytes.
                Size = Convert.ToInt64(value1);

                while (Size > 0)
                {
                    value = value1;
                    intfileusage++;

                    // The loop stops after the fourth division, so value holds the TB figure. 2^50
                    // bytes gives "1,024.00 TB" instead of moving to a larger unit.
                    if (intfileusage == 4)
                    {
                        break;
                    }
                    value1 = value / dblNew;
                    Size = Convert.ToInt64(value1);
                }

                // intfileusage counts completed divisions and is between 0 and 4 here. Each count
                // maps to one unit, and "N2" adds two decimals and the current culture's group
                // separators.
                if (intfileusage == 0)
                    strFileSize = dblSize.ToString("N2") + " Bytes";
                else if (intfileusage == 1)
                    strFileSize = value.ToString("N2") + " KB";
                else if (intfileusage == 2)
                    strFileSize = value.ToString("N2") + " MB";
                else if (intfileusage == 3)
                    strFileSize = value.ToString("N2") + " GB";
                else if (intfileusage == 4)
                    strFileSize = value.ToString("N2") + " TB";
                else
                    strFileSize = value1.ToString("N2") + " Bytes";
            }
            catch (Exception ex)
            {
                WriteLogFile("Error in converting bytes to appropriate unit, Error: " + ex.Message, 0);
            }

            return strFileSize;
        }

        /// <summary>
        /// Wraps DxXCrypted with mode 0. Any exception from it becomes an empty string, so callers
        /// cannot tell a failure from an empty result.
        /// </summary>
        private string DxxDecrypt(string strInput, string strKey)
        {
            string strDecrypt;

            try
            {
                strDecrypt = DxXCrypted(ref strInput, ref strKey, 0);
            }
            catch (Exception)
            {
                strDecrypt = "";
            }

            return strDecrypt;
        }

        /// <summary>
        /// Downloads a remote file to a local path with synchronization off and returns true on
        /// success. On a dropped connection it disconnects or reconnects through ConnectHSFTP and
        /// tries the Get once more.
        /// </summary>
        private bool Download_SessionInfoFile(string strRemoteFileName, string strLocalFileName)
        {
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling Download_SessionInfoFile().", 0);
                WriteLogFile("Download_SessionInfoFile(). --> strRemoteFileName : " + strRemoteFileName, 0);
                WriteLogFile("Download_SessionInfoFile(). --> strLocalFileName : " + strLocalFileName, 0);
            }

            bool isDownloaded = false;

            try
            {
                // If the client is not connected, the method returns false without trying to
                // reconnect. Reconnecting happens only on the exception path below.
                if (ftpClnt.Connected)
                {
                    ftpClnt.Get(strRemoteFileName, strLocalFileName, Dart.Ftp.Synchronize.Off);
                    isDownloaded = true;
                }
                else
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Ftp connection failed.", 0);
                    }                    
                    isDownloaded = false;
                }

                return isDownloaded;
            }
            catch (Exception ex)
            {
                // These messages mark a lost connection. The first three are compared lower-cased
                // and trimmed, while the last two must match exactly, including case and the
                // double space.
                if (ex.Message.ToString().ToLower().Trim() == "an established connection was aborted by the software in your host machine" ||
                    ex.Message.ToString().ToLower().Trim() == "an existing connection was forcibly closed by the remote host" ||
                    ex.Message.ToString().ToLower().Trim() == "control connection unexpectedly closed" ||
                    ex.Message.ToString() == "Send failed at the Socket Level.  The Socket may have been closed abruptly or timed out." ||
                    ex.Message.ToString() == "A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond"
                    )
                {
                    // DisConnectFTP is called only while still connected. The second Connected
                    // check decides whether to retry on the same connection or to reconnect first.
                    if (ftpClnt.Connected)
                    {
                        DisConnectFTP();
                    }

                    if (ftpClnt.Connected)
                    {
                        WriteLogFile("Download_SessionInfoFile(). --> ftpClnt.Connected = True", 0);
                        try
                        {
                            ftpClnt.Get(strRemoteFileName, strLocalFileName, Dart.Ftp.Synchronize.Off);
                            return true;
                        }
                        catch (Exception ex1)
                        {
                            WriteLogFile("Excp(Download_SessionInfoFile()). Ex -- " + ex1.Message.ToString(), 0);
                            WriteLogFile("Download_SessionInfoFile(). --> strRemoteFileName : " + strRemoteFileName, 0);
                            WriteLogFile("Download_SessionInfoFile(). --> strLocalFileName : " + strLocalFileName, 0);
                            return false;
                        }
                    }
                    else
                    {
                        WriteLogFile("Download_SessionInfoFile(). --> Ftp is disconnected.", 0);
                        WriteLogFile("Download_SessionInfoFile(). --> Trying to reconnect ftp.", 0);

                        // After reconnecting, the Get is tried exactly once more. A second failure
                        // is logged and returns false without another retry.
                        if (ConnectHSFTP())
                        {
                            WriteLogFile("Download_SessionInfoFile(). --> Ftp is re-connected.", 0);
                            try
                            {
                                ftpClnt.Get(strRemoteFileName, strLocalFileName, Dart.Ftp.Synchronize.Off);
                                return true;
                            }
                            catch (Exception ex1)
                            {
                                WriteLogFile("Excp(Download_SessionInfoFile()). Ex -- " + ex1.Message.ToString(), 0);
                                WriteLogFile("Download_SessionInfoFile(). --> strRemoteFileName : " + strRemoteFileName, 0);
                                WriteLogFile("Download_SessionInfoFile(). --> strLocalFileName : " + strLocalFileName, 0);
                                return false;
                            }
                        }
                        else
                        {
                            WriteLogFile("Download_SessionInfoFile(). --> Re-try failed.", 0);
                            WriteLogFile("Download_SessionInfoFile(). --> strRemoteFileName : " + strRemoteFileName, 0);
                            WriteLogFile("Download_SessionInfoFile(). --> strLocalFileName : " + strLocalFileName, 0);
                            return false;
                        }
                    }
                }
                else if (ex.Message.ToString().Contains("Request: PASV"))
                {
                    // A message containing "Request: PASV" leads to sending a bare PASV and then
                    // falling through to return false. The download is not retried, and an
                    // exception from this Send leaves the method.
                    Dart.Ftp.Response response = ftpClnt.Send("PASV");
                }
                else if (ex.Message.ToString().Replace(".", "").Trim() != "Operation in progress")
                {
                    WriteLogFile("Excp(Download_SessionInfoFile()). Ex -- " + ex.Message.ToString(), 0);
                    WriteLogFile("Download_SessionInfoFile(). --> strRemoteFileName : " + strRemoteFileName, 0);
                    WriteLogFile("Download_SessionInfoFile(). --> strLocalFileName : " + strLocalFileName, 0);
                }

                return false;
            }
        }

        /// <summary>
        /// Reports whether the remote file exists by asking the server for its size. It needs an
        /// open connection and does not reconnect.
        /// </summary>
        private bool Check_SessionInfoFile(string strFileName)
        {
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling Check_SessionInfoFile().", 0);
                WriteLogFile("Check_SessionInfoFile(). --> strFileName : " + strFileName, 0);
            }

            bool FileExist = false;
            long fileSize = 0;

            try
            {
                if (ftpClnt.Connected)
                {
                    fileSize = ftpClnt.GetSize(strFileName);
                    // Only a size above zero counts as present, so an existing empty file is
                    // reported as absent, the same as a missing one.
                    if (fileSize > 0)
                    {
                        FileExist = true;
                    }
                    else
                    {
                        FileExist = false;
                    }
                }
                else
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Ftp connection failed.", 0);
                    }
                    FileExist = false;
                }
                return FileExist;
            }
            catch (Exception ex)
            {
                // Every exception returns false, and any message other than "Operation in
                // progress" is logged with the file name.
                if (ex.Message.ToString().Replace(".", "").Trim() != "Operation in progress")
                {
                    WriteLogFile("Excp(Check_SessionInfoFile()). Ex -- " + ex.Message.ToString(), 0);
                    WriteLogFile("Check_SessionInfoFile(). --> strFileName : " + strFileName, 0);
                }

                return false;
            }
        }

        /// <summary>
        /// Runs a full collection, waits for finalizers, then collects again. Objects released by
        /// those finalizers are reclaimed in the second pass. Any exception is only logged.
        /// </summary>
        public void CallGC()
        {
            try
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
            catch (Exception ex)
            {
                WriteLogFile("Excp(CallGC()). Ex -- " + ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Returns a full listing of every entry ("*.*") under sListSpec, or null on any exception,
        /// so callers must check for null before using the result.
        /// </summary>
        private Dart.Ftp.Listing DoFTPListing(string sListSpec)
        {
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling DoFTPListing().", 0);
            }

            Dart.Ftp.Listing l = null;

            try
            {
                l = ftpClnt.List(sListSpec, "*.*", Dart.Ftp.ListType.Full);
            }
            catch (Exception ex)
            {
                l = null;
                WriteLogFile("Excp(DoFTPListing()). Ex -- " + ex.Message.ToString(), 0);
                WriteLogFile("Excp(DoFTPListing()). ListSpec : " + sListSpec.ToString(), 0);
            }
            return l;
        }
        
        /// <summary>
        /// TransCompleted and the five properties below it only read and write their backing
        /// fields, with no checks or events.
        /// </summary>
        public bool TransCompleted
        {
            set
            {
                isTransCompleted = value;
            }
            get
            {
                return isTransCompleted;
            }
        }

        public string OriTransferStatus
        {
            set
            {
                strOriTransferStatus = value;
            }
            get
            {
                return strOriTransferStatus;
            }
        }

        public string TransferStatus
        {
            set
            {
                strTransferStatus = value;
            }
            get
            {
                return strTransferStatus;
            }
        }

        public string TransferError
        {
            set
            {
                strTransferError = value;
            }
            get
            {
                return strTransferError;
            }
        }

        public int TransferProgress
        {
            set
            {
                intTransferProgress = value;
            }
            get
            {
                return intTransferProgress;
            }
        }

        public string BatchStatus
        {
            set
            {
                strBatchStatus = value;
            }
            get
            {
                return strBatchStatus;
            }
        }

        /// <summary>
        /// Uploads sFile into the sSubFolder path under sFTPDirectory as sDestFileName and returns
        /// true when Put returns normally. A disconnected client gets one reconnect through
        /// ConnectHSFTP and one retry.
        /// </summary>
        public bool TransferFiletoServer(string sFile, string sSubFolder, string sDestFileName, int Throttle, int Timeout, string sOrgFilename, long lngTraPrepSize)
        {
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling TransferFiletoServer().", 0);
                WriteLogFile("TransferFiletoServer(). --> Restart Supported : " + bRestartSupported.ToString(), 0);
            }


            // A pending "Cancel" stops the upload before any handler is attached or any connection
            // is checked.
            if (BackupProgressStatus == "Cancel")
            {
                return false;
            }

            try
            {
                // Each call adds the three handlers again, because += does not check for an
                // existing subscription, so after n calls each event reaches its handler n times.
                // Subscription errors are ignored.
                ftpClnt.Progress += new EventHandler<Dart.Ftp.ProgressEventArgs>(ftp_Progress);
                ftpClnt.Error += new EventHandler<Dart.Ftp.ErrorEventArgs>(ftp_Error);
                ftpClnt.Connection.StateChanged += new EventHandler(ftp_Connection_StateChanged);
            }
            catch (Exception)
            {
            }
            
            try
            {
                if (ftpClnt.Connected)
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Ftp connected.", 0);
                    }
                    
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("TransferFiletoServer step 1.", 0);
                        WriteLogFile("TransferFiletoServer(). --> sFile : " + sFile, 0);
                        WriteLogFile("TransferFiletoServer(). --> sSubFolder : " + sSubFolder, 0);
                        WriteLogFile("TransferFiletoServer(). --> sDestFileName : " + sDestFileName, 0);
                        WriteLogFile("TransferFiletoServer(). --> bUsePassive : " + bUsePassive.ToString(), 0);
                    }

                    // The remote path is AppendFS(sFTPDirectory, sSubFolder) followed by
                    // sDestFileName with nothing in between, so the AppendFS result must already
                    // end where the file name starts.
                    ftpClnt.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, Dart.Ftp.Synchronize.Off);

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("TransferFiletoServer step 2.", 0);
                    }

                    return true;
                }
                else
                {
                    WriteLogFile("TransferFiletoServer(). --> Ftp is disconnected.", 0);
                    WriteLogFile("TransferFiletoServer(). --> Trying to reconnect ftp.", 0);
                    // A failed reconnect returns false right away, and a failed retry is logged
                    // and returns false. There is no further attempt.
                    if (ConnectHSFTP())
                    {
                        try
                        {
                            ftpClnt.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, Dart.Ftp.Synchronize.Off);
                            return true;
                        }
                        catch (Exception ex1)
                        {
                            WriteLogFile("Excp(TransferFiletoServer()).. Ex -- " + ex1.Message.ToString(), 0);
                            WriteLogFile("TransferFiletoServer(). File : " + sFile.ToString(), 0);
                            return false;
                        }
                    }
                    else
                    {
                        WriteLogFile("TransferFiletoServer(). --> Re-try failed.", 0);
                        WriteLogFile("TransferFiletoServer(). File : " + sFile.ToString(), 0);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed transfer never returns true from here. A "150 Opening Binary mode"
                // message is ignored, "Request: PASV" sends PASV, and a closed or failed
                // connection calls Logout so the next call reconnects. Other messages are logged
                // only when tracing is on.
                if (ex.Message.ToString().Contains("150 Opening Binary mode data connection"))
                {
                }
                else if (ex.Message.ToString().Contains("Request: PASV"))
                {
                    Dart.Ftp.Response response = ftpClnt.Send("PASV");
                }
                else if (ex.Message.ToString().Contains("Control connection unexpectedly closed"))
                {
                    Logout();
                }
                else if (ex.Message.ToString().Contains("A connection attempt failed"))
                {
                    Logout();
                }
                else
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Excp(TransferFiletoServer()). Ex -- " + ex.Message.ToString(), 0);
                        WriteLogFile("TransferFiletoServer(). --> sFile : " + sFile, 0);
                        WriteLogFile("TransferFiletoServer(). --> sSubFolder : " + sSubFolder, 0);
                        WriteLogFile("TransferFiletoServer(). --> sDestFileName : " + sDestFileName, 0);
                    }
                }

                // Both the cancel path and the normal path return false. An exception thrown by
                // the PASV send or by Logout above leaves the method before reaching this point.
                if (BackupProgressStatus == "Cancel")
                {
                    return false;
                }

                return false;
            }
        }
    }
}
