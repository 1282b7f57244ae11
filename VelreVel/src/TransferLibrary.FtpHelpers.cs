/*
 * Runs the FTP side of a transfer session through the shared ftpClnt connection and provides small
 * string helpers used around it. Login configures ftpClnt from the passive, throttle and timeout
 * settings, then checks each reply code of the REIN, USER and PASS exchange through getFtpCode.
 * The methods for the session info file upload, download and size-check that file only while
 * ftpClnt is connected. The upload and download methods recover from a set of known
 * connection-loss messages by disconnecting or calling ConnectHSFTP and retrying once. Verbose
 * tracing is gated throughout by strNpLog being "True" or "Trans", and outcomes go to WriteLogFile
 * or to the ST_ fields and status properties the calling application reads.
 */
using System;
using System.IO;
using Delimon.Win32.IO;
using File = Delimon.Win32.IO.File;
using System.Text;
using System.Windows.Forms;
using Xceed.Compression;
using System.Data.SqlClient;
using Xceed.FileSystem;
using System.Net.Mail;
using Xceed.Zip;
using System.Threading;
using System.Linq;
using System.Runtime.InteropServices;
using Dart.PowerTCP.Ftp;


namespace VelreVel
{
    public partial class TransferLibrary
    {

        /// <summary>
        /// Returns true only when REIN, USER and PASS each get their expected reply code; every
        /// earlier failure logs the server reply and returns false at that step. On success it also
        /// records the server URL and port in ST_ServerURL and ST_Port. ftpClnt must already be
        /// able to send commands, because Login applies settings but never opens the connection
        /// itself.
        /// </summary>
        private bool Login(string strURL, int intPort, string sUser, string sPass)
        {
            string strReply = null;
            string strCode = null;
            bool ret = false;

            try
            {
                ftpClnt.Server = strURL;
                ftpClnt.ServerPort = intPort;
                ftpClnt.Username = sUser;
                ftpClnt.Password = sPass;
                // Passive mode, rate limit and timeout are copied onto ftpClnt before any command
                // is sent. Throttle and Timeout are applied only when positive, so zero or
                // negative values leave whatever ftpClnt already holds.
                if (bUsePassive)
                    ftpClnt.Passive = true;
                else
                    ftpClnt.Passive = false;
                if (Throttle > 0)
                {
                    ftpClnt.MaxTransferRate = Throttle;
                }
                if (Timeout > 0)
                {
                    ftpClnt.Timeout = Timeout;
                }
                // REIN must return code 220 before USER is sent. Any other code, or a null code
                // from an unreadable reply, stops the login here.
                strReply = SendCommandToServer("REIN");
                strCode = getFtpCode(strReply);
                if (strCode != "220")
                {
                    WriteLogFile("Exp(Login1())(220). Server did not respond Properly, Response: " + strReply, 0, 1);
                    return false;
                }
                // USER must precede PASS, and the server must answer USER with 331 for the
                // password to be sent at all.
                strReply = SendCommandToServer("USER " + sUser);
                strCode = getFtpCode(strReply);
                if (strCode != "331")
                {
                    WriteLogFile("Excp(Login1())(331). Server did not respond Properly, Response: " + strReply, 0, 1);
                    return false;
                }
                // A reply other than 230 to PASS means the credentials were rejected or more input
                // was asked for, and both cases return false. The failure log includes the reply
                // text but not the password.
                strReply = SendCommandToServer("PASS " + sPass);
                strCode = getFtpCode(strReply);
                if (strCode != "230")
                {
                    WriteLogFile("Exp(Login1())(230). Server did not respond Properly, Response: " + strReply, 0, 1);
                    return false;
                }
                // ret is set before the follow-up commands on purpose. An exception from
                // DoCheckRestart, PWD or SYST is then caught with ret already true, so failure
                // logging is skipped and the login still counts as successful.
                ret = true;
                WriteLogFile("Login1. Connected successfully!()", 3, 1);
                // bRestartSupported is refreshed on every successful login from whether the server
                // accepted DoCheckRestart's command.
                bRestartSupported = DoCheckRestart();
                // The PWD and SYST replies overwrite strReply and are not examined afterward.
                strReply = ftpClnt.SendCommand("PWD");
                strReply = ftpClnt.SendCommand("SYST");
            }
            catch (Exception ex)
            {
                // Connection details are logged only for a failure before login completed. strURL,
                // sUser and the port value are logged, but the password is not.
                if (ret == false)
                {
                    WriteLogFile("Excp(Login1()). Ex -- " + ex.Message.ToString(), 0, 1);
                    WriteLogFile("Excp(Login1()). URL -- " + strURL.ToString(), 0, 1);
                    WriteLogFile("Excp(Login1()). Port -- " + intPort.ToString(), 0, 1);
                    WriteLogFile("Excp(Login1()). Username -- " + sUser.ToString(), 0, 1);
                }
            }
            // The server URL and port are stored only after a successful login, so a failed
            // attempt leaves the previous values in place.
            if (ret == true)
            {
                ST_ServerURL = strURL;
                ST_Port = Convert.ToString(intPort);
            }
            return ret;
        }

        // getFtpCode()
        // Parses FTP serverresponse to get a return code
        private string getFtpCode(string sReply)
        {
            // Stays null unless parsing succeeds, and callers that compare it to a code string
            // then take their failure branch.
            string sRetCode = null;

            try
            {
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("Calling getFtpCode().", 0, 1);
                }
                // For a null reply, parsing is skipped and null is returned without an exception
                // or a log entry.
                if (sReply != null)
                {
                    if (sReply.StartsWith("\r"))
                    {
                        // A reply that starts with a line break is taken to be "\r\n" followed by
                        // the code, so the code is at offset 2. A reply shorter than the
                        // expected offset plus three characters throws, and null is returned.
                        sRetCode = sReply.Substring(2, 3);
                    }
                    else
                    {
                        // The first three characters are taken as the code, so "230 User logged
                        // in" yields "230". A reply shorter than three characters throws, is
                        // logged in the catch, and returns null.
                        sRetCode = sReply.Substring(0, 3);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLogFile("Excp(getFtpCode()). Reply: " + sReply + ", Ex : " + ex.Message,0,1);
                sRetCode = null;
            }

            return sRetCode;
        }

        // DoFTPListing()
        // Gets a directory listing from the remote server that is connected
        private Listing DoFTPListing(string sListSpec)
        {
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling DoFTPListing().", 0, 1);
            }

            Listing oListing = null;

            try
            {
                // A failed listing is logged with its list spec and returns null instead of
                // throwing, so callers must check for null before using the result.
                oListing = ftpClnt.List(sListSpec, true);
            }
            catch (Exception ex)
            {
                oListing = null;
                WriteLogFile("Excp(DoFTPListing()). Ex -- " + ex.Message.ToString(), 0, 1);
                WriteLogFile("Excp(DoFTPListing()). ListSpec : " + sListSpec.ToString(), 0, 1);
            }
            return oListing;
        }

        /// <summary>
        /// Returns true when ftpClnt was already disconnected as well as after a successful Close.
        /// It returns false only when Close throws.
        /// </summary>
        public bool Logout()
        {
            //Graceful Logout from Server
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling Logout().", 0, 1);
            }

            try
            {
                // Close is called only on a live connection, so calling Logout twice is harmless.
                if (ftpClnt.Connected)
                {
                    WriteLogFile("Calling Logout() Begin", 3, 1);
                    ftpClnt.Close();
                    WriteLogFile("Calling Logout() End", 3, 1);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns whatever DxxDecrypt produces for the input and key, or "" if an exception
        /// escapes it. The input string is written to the log when verbose logging is on and again
        /// on failure.
        /// </summary>
        private string DxStringEncrypt(string strInput, string strKey)
        {
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling DxStringEncrypt().", 0, 1);
            }

            string strRet = null;
            try
            {
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("DxStringEncrypt(). --> strInput : " + strInput, 0, 1);
                }

                // DxxDecrypt catches its own exceptions and returns "" itself, so both paths give
                // the caller an empty string on failure.
                strRet = DxxDecrypt(strInput, strKey);
            }
            catch (Exception ex)
            {
                strRet = "";
                WriteLogFile("Excp(DxStringEncrypt()). Ex -- " + ex.Message.ToString(), 0, 1);
                WriteLogFile("DxStringEncrypt(). --> strInput : " + strInput, 0, 1);
            }
            return strRet;
        }

        /// <summary>
        /// Sends an MD command for dirname. Any exception is caught and discarded, so the caller
        /// gets no signal of success or failure.
        /// </summary>
        private void DoMkdir(string dirname)
        {
            // Points strLog at Transfer.log inside ST_LOGFolder whenever that folder is set,
            // before any logging in this method.
            if (ST_LOGFolder != null && ST_LOGFolder != "")
            {
                strLog = ST_LOGFolder + "\\Transfer.log";
            }

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling DoMkdir().", 0, 1);
                WriteLogFile("DoMkdir(). --> dirname : " + dirname, 0, 1);
            }
            try
            {
                ftpClnt.Invoke(FtpCommand.MD, dirname);
            }
            catch (Exception ex)
            {
                string strMsg = ex.Message;

            }
        }

        private bool VerifyServerOld(string sFileName)
        {
            // This method just returns a true. The size of the serverFile is not checked
            // This is because the command verifies the File after it gets downloaded
            // and truncates it to ZERO!!!
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling VerifyServer().", 0, 1);
                WriteLogFile("VerifyServer(). --> sFileName : " + sFileName, 0, 1);
            }
            try
            {
                // The result is true for every sFileName; no server call is made here.
                return true;
            }
            catch (Exception ex)
            {
                string strMsg = ex.Message;
                WriteLogFile("Excp(VerifyServer()). -- Ex : " + strMsg, 0, 1);
                WriteLogFile("VerifyServer(). --> sFileName : " + sFileName, 0, 1);
                return true;
            }
        }

        /// <summary>
        /// Returns the server-reported size of sFileName, or 0 when the size cannot be obtained.
        /// PrepSize does not take part in the result.
        /// </summary>
        private long VerifyServer(string sFileName, long PrepSize)
        {
            long lSize = 0;

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling VerifyServer().", 0, 1);
                WriteLogFile("VerifyServer(). --> sFileName : " + sFileName, 0, 1);
            }
            try
            {
                // When the connection has dropped, the method makes one ConnectHSFTP attempt
                // before asking for the size. If that reconnect fails, lSize stays 0 and 0 is
                // returned without a log entry.
                if (ftpClnt.Connected)
                {
                    lSize = ftpClnt.GetSize(sFileName);
                }
                else {
                    if (ConnectHSFTP())
                    {
                        lSize = ftpClnt.GetSize(sFileName);
                    }
                }

                return lSize;
            }
            catch (Exception ex)
            {
                // On any failure 0 is returned, as when the reconnect fails, so a size comparison
                // by the caller does not match a file the server could not size.
                lSize = 0;
                string strMsg = ex.Message;
                WriteLogFile("Excp(VerifyServer()). -- Ex : " + strMsg, 0, 1);
                WriteLogFile("VerifyServer(). --> sFileName : " + sFileName, 0, 1);
                return lSize;
            }
        }

        /// <summary>
        /// Reports whether the server accepts a PBSZ command with argument "10". A rejection
        /// surfaces as an exception from Invoke and maps to false, while any accepted reply maps to
        /// true.
        /// </summary>
        private bool DoCheckRestart()
        {
            try
            {
                ftpClnt.Invoke(FtpCommand.PBSZ, "10");
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Cancels the transfer currently in progress on ftpClnt while leaving the session itself
        /// in place, unlike AbortSession. Exceptions are logged and not rethrown.
        /// </summary>
        public void AbortTransfer()
        {
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling AbortTransfer().", 0, 1);
            }

            try
            {
                ftpClnt.AbortTransfer();
            }
            catch (Exception ex)
            {
                string strMsg = ex.Message;

                WriteLogFile("Excp(AbortTransfer()). Ex : " + sFTPError, 0, 1);
            }
        }

        //abort complete connection.no more operations can be performed untill reconnect is applied
        public void AbortSession()
        {
            try
            {
                // Exceptions from Abort are caught and discarded, so callers cannot tell whether
                // the abort succeeded.
                ftpClnt.Abort();
            }
            catch (Exception ex)
            {
                string strMsg = ex.Message;
            }
        }

        /// <summary>
        /// Returns the text after the last separator, whether that is a backslash or a forward
        /// slash, so mixed paths work.
        /// </summary>
        private static string GetFilename(string Path)
        {
            int LastSlash = Path.LastIndexOf("\\");
            int LastSlash2 = Path.LastIndexOf("/");

            if (LastSlash2 > LastSlash)
            {
                LastSlash = LastSlash2;
            }
            // For "dir\sub/file.txt" the last separator is "/" at index 7, giving "file.txt". With
            // no separator LastSlash is -1 and Substring(0) returns the whole string.
            string Pname = Path.Substring(LastSlash + 1);
            return Pname;

        }

        /// <summary>
        /// Returns the directory part of the path, including its trailing separator, and counts
        /// both separator kinds as in GetFilename.
        /// </summary>
        private static string GetPath(string Filename)
        {
            int LastSlash = Filename.LastIndexOf("\\");
            int LastSlash2 = Filename.LastIndexOf("/");

            if (LastSlash2 > LastSlash)
            {
                LastSlash = LastSlash2;
            }
            // For "a/b\c.txt" the last separator is at index 3, giving "a/b\". With no separator
            // LastSlash + 1 is 0, so the result is "".
            return Filename.Substring(0, LastSlash + 1);
        }

        /// <summary>
        /// Replaces each of the nine characters &lt; &gt; " ? * \ / | : with an underscore, so
        /// "a:b?.txt" becomes "a_b_.txt". Because path separators are replaced too, the result is a
        /// single name rather than a path.
        /// </summary>
        private static string GetSafeFileName(string Filename)
        {
            string Pname = Filename;
            string ReplaceChar = "_";
            Pname = Pname.Replace("<", ReplaceChar);
            Pname = Pname.Replace(">", ReplaceChar);
            Pname = Pname.Replace("\"", ReplaceChar);
            Pname = Pname.Replace("?", ReplaceChar);
            Pname = Pname.Replace("*", ReplaceChar);
            Pname = Pname.Replace("\\", ReplaceChar);
            Pname = Pname.Replace("/", ReplaceChar);
            Pname = Pname.Replace("|", ReplaceChar);
            Pname = Pname.Replace(":", ReplaceChar);
            return Pname;
        }

        private static Encoding GetEncoding(string encoding)
        {
            // The match ignores case, so "UTF8" and "utf8" both select UTF-8. Any unlisted name
            // falls through to ASCII, and a null name throws.
            switch (encoding.ToLower())
            {
                case "default":
                    return Encoding.Default;
                case "unicode":
                    return Encoding.Unicode;
                case "utf7":
                    return Encoding.UTF7;
                case "utf8":
                    return Encoding.UTF8;
                default:
                    return Encoding.ASCII;
            }
        }

        /// <summary>
        /// Turns the date columns of a directory-listing line into "M/d/yyyy h:mm tt". It handles
        /// both forms: month, day and time for recent entries, and month, day and year for older
        /// ones. Any parse failure returns the current time instead.
        /// </summary>
        private string FormatDate(string RawData)
        {
            DateTime ret_date = DateTime.MinValue;
            try
            {
                string[] cols = null;
                string tmp = null;

                // RawData to DateTime
                cols = RawData.Replace("  ", " ").Split(' ');
                // The first three space-separated tokens are read as month, day and either time or
                // year. The Replace before this step turns each pair of spaces into one, so a
                // padded day such as "Mar  5" still splits into separate tokens.
                if (cols[2].IndexOf(":") != -1)
                {
                    // A time in the third column means the listing left out the year, so the
                    // current year is assumed and the time column is kept.
                    tmp = System.DateTime.Now.Year.ToString();
                    ret_date = Convert.ToDateTime(cols[0] + " " + cols[1] + " " + tmp + " " + cols[2]);
                    // An assumed current year can put an entry in the future, for example a
                    // December entry read in January. Stepping back 365 days moves it into the
                    // previous year.
                    if (ret_date > DateTime.Now)
                    {
                        // Subtract 365 days if the converted Date is greater than now
                        ret_date = ret_date.Subtract(new TimeSpan(365, 0, 0, 0));
                    }
                }
                else
                {
                    // Without a colon the third column is the year. The time is then fixed at
                    // 12:00 so that Convert.ToDateTime gets a full date and time.
                    tmp = cols[2];
                    cols[2] = "12:00";
                    ret_date = Convert.ToDateTime(cols[0] + " " + cols[1] + " " + tmp + " " + cols[2]);
                }
            }
            catch
            {
                // Fewer than three tokens, or text that Convert.ToDateTime cannot parse under the
                // current culture, end up here and give the current time.
                ret_date = System.DateTime.Now;
            }
            return ret_date.ToString("M/d/yyyy h:mm tt");
        }

        // Convert bytes to appropriate KB, MB, GB
        private static string FileSize(double dblSize)
        {
            // Divides by 1024 repeatedly to pick Bytes, KB, MB, GB or TB. size_prev_val holds the
            // value in the unit being counted up to, and size_unit counts the divisions made.
            double ret_size = 1024;
            int size_unit = 0;
            double size_prev_val = dblSize;
            double size_current_val = dblSize;
            Int64 bytes_float_value = 0;
            string sRetVal = dblSize.ToString() + " Bytes";

            try
            {
                // set first value:
                size_current_val = dblSize / ret_size;
                // Convert.ToInt64 rounds to the nearest integer, with ties going to even, so the
                // loop continues once a quotient reaches just over 0.5. For 600 bytes, 600/1024 ≈
                // 0.586 rounds to 1, which gives "0.59 KB". For 500 bytes, ≈0.488 rounds to 0,
                // which gives "500.00 Bytes".
                bytes_float_value = Convert.ToInt64(size_current_val);
                // For 1536 bytes the first quotient 1.5 rounds to 2, so size_prev_val becomes 1.5
                // and size_unit becomes 1. The next quotient, about 0.0015, rounds to 0, and the
                // result is "1.50 KB".
                while (bytes_float_value > 0)
                {
                    size_prev_val = size_current_val;
                    size_unit++;
                    // Stopping at 4 caps the unit at TB: size_prev_val then holds dblSize divided
                    // by 1024 four times, however large the input is.
                    if (size_unit == 4)
                    {
                        break;
                    }
                    size_current_val = size_prev_val / ret_size;
                    bytes_float_value = Convert.ToInt64(size_current_val);
                }
                // If Convert.ToInt64 throws, for example on a quotient beyond the Int64 range, the
                // catch leaves sRetVal as the unformatted "<size> Bytes" string set before the
                // try.
                if (size_unit == 0)                
                    sRetVal = dblSize.ToString("N2") + " Bytes";
                else if(size_unit == 1)
                    sRetVal = size_prev_val.ToString("N2") + " KB";                
                else if(size_unit == 2)
                    sRetVal = size_prev_val.ToString("N2") + " MB";                
                else if(size_unit == 3)
                    sRetVal = size_prev_val.ToString("N2") + " GB";                
                else if(size_unit == 4)
                    sRetVal = size_prev_val.ToString("N2") + " TB";                
                else
                    sRetVal = size_current_val.ToString("N2") + " Bytes";                
            }
            catch (Exception theException)
            {
                WriteLogFile("Error in converting bytes to appropriate unit, Error: " + theException.Message,0,1);
            }
            return sRetVal;
        }

        private bool chkForNumericValue(string num_Str)
        {
            try
            {
                // The value is discarded; only whether the conversion throws matters. "12.5" and
                // values outside the Int32 range give false, while null converts to 0 and gives
                // true.
                System.Convert.ToInt32(num_Str);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true as soon as a character's code exceeds 125, and false for an empty string. A
        /// null key throws inside the try and is caught, so it also gives false.
        /// </summary>
        private static bool HasUnicodeChar(string strKey)
        {
            //Unicode chars are higher than 125 character of ASCII chart.
            bool hasUniChars = false;
            try
            {
                int intCount;
                char chrString;
                char[] chrToConvert = strKey.ToCharArray();

                for (int intLoop = 0; intLoop < chrToConvert.Length; intLoop++)
                {
                    chrString = chrToConvert[intLoop];
                    intCount = chrString;
                    // The threshold is 125, so '~' (126) and DEL (127) count as well as every
                    // non-ASCII character.
                    if (intCount > 125)
                        return true;
                }
            }
            catch (Exception ex)
            {
            }
            return hasUniChars;
        }

        /// <summary>
        /// Returns the result of DxXCrypted called with mode argument 0 on local copies of the
        /// input and key, or "" when it throws. The caller's strings are left unchanged because the
        /// ref arguments are copies of the parameters.
        /// </summary>
        private string DxxDecrypt(string strInput, string strKey)
        {
            string Functionality;
            try
            {
                // The ref arguments are this method's own parameter copies, so any change
                // DxXCrypted makes to them does not reach the caller.
                Functionality = DxXCrypted(ref strInput, ref strKey, 0);
            }
            catch (Exception exp)
            {
                Functionality = "";
            }
            return Functionality;
        }


        #region "session file related functions"

        /// <summary>
        /// Uploads strSourceFile to strFileName and returns true when Put completes. It makes no
        /// connection attempt when ftpClnt is disconnected at the start, but after a recognised
        /// connection-loss exception it reconnects and retries the Put once. Any other failure
        /// returns false.
        /// </summary>
        private bool Send_SessionInfoFile(string strSourceFile, string strFileName)
        {
            // Forces a full collection before the upload starts, as CallGC does.
            CallGC();
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling Send_SessionInfoFile().", 0, 1);
                WriteLogFile("Send_SessionInfoFile(). --> strSourceFile : " + strSourceFile, 0, 1);
                WriteLogFile("Send_SessionInfoFile(). --> strFileName : " + strFileName, 0, 1);
            }

            bool bRet = false;

            try
            {
                if (ftpClnt.Connected)
                {
                    // Clearing Restart before the upload means that Put is called with restart
                    // turned off.
                    ftpClnt.Restart = false;
                    ftpClnt.Put(strSourceFile, strFileName);
                    bRet = true;
                }
                else
                {
                    // Being disconnected at entry counts as failure. The reconnect logic in the
                    // catch runs only after Put has thrown.
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Ftp connection failed.", 0, 1);
                    }
                    bRet = false;
                }
                return bRet;
            }
            catch (Exception exp)
            {
                // Two of these messages are matched after lower-casing and trimming, while the
                // other two must match exactly, including their punctuation and the double space.
                // A message that differs in any other way falls through to the generic branch.
                if (exp.Message.ToString().ToLower().Trim() == "an existing connection was forcibly closed by the remote host" ||
                    exp.Message.ToString().ToLower().Trim() == "control connection unexpectedly closed" ||
                    exp.Message.ToString() == "Send failed at the Socket Level.  The Socket may have been closed abruptly or timed out." ||
                    exp.Message.ToString() == "A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond"
                    ) 
                {
                    // If the client still reports a connection after the error, DisConnectFTP is
                    // called first. The check that follows then decides between retrying on the
                    // same connection and reconnecting.
                    if (ftpClnt.Connected)
                    {
                        DisConnectFTP();
                    }

                    if (ftpClnt.Connected)
                    {
                        //If we have valid connection after disconnect. So it is like a gap in the connection. Transfer the file again.
                        WriteLogFile("Send_SessionInfoFile(). --> ftpClnt.Connected = True", 0, 1);
                        try
                        {
                            ftpClnt.Put(strSourceFile, strFileName);
                            return true;
                        }
                        catch (Exception exception)
                        {
                            //whatever problem occured, we are not able to send the file. Return false.
                            WriteLogFile("Excp(Send_SessionInfoFile()). Ex -- " + exception.Message.ToString(), 0, 1);
                            WriteLogFile("Send_SessionInfoFile(). File : " + strSourceFile.ToString(), 0, 1);
                            return false;
                        }
                    }
                    else
                    {
                        //If we not able to reconnect, 
                        WriteLogFile("Send_SessionInfoFile(). --> Ftp is disconnected.", 0, 1);
                        WriteLogFile("Send_SessionInfoFile(). --> Trying to reconnect ftp.", 0, 1);
                        // ConnectHSFTP is tried once. If it fails, the upload is abandoned and
                        // false is returned without another Put.
                        if (ConnectHSFTP())
                        {
                            WriteLogFile("Send_SessionInfoFile(). --> Ftp is re-connected.", 0, 1);
                            try
                            {
                                ftpClnt.Put(strSourceFile, strFileName);
                                return true;
                            }
                            catch (Exception exception)
                            {
                                WriteLogFile("Excp(Send_SessionInfoFile()). Ex -- " + exception.Message.ToString(), 0, 1);
                                WriteLogFile("Send_SessionInfoFile(). File : " + strSourceFile.ToString(), 0, 1);
                                return false;
                            }
                        }
                        else
                        {
                            //Retry failed, Return false.
                            WriteLogFile("Send_SessionInfoFile(). --> Re-try failed.", 0, 1);
                            WriteLogFile("Send_SessionInfoFile(). File : " + strSourceFile.ToString(), 0, 1);
                            return false;
                        }
                    }
                }
                else if (exp.Message.ToString().Replace(".", "").Trim() == "Operation in progress")
                {
                    //WORK AROUND for *"Operation in progress" error from FTP.
                    //the error was always the first time a file is attempted to be put. Subsequent files were put ok.
                    return false;
                }
                else
                {
                    // This first log call passes 0 as its last argument where the others pass 1.
                    // The remaining two entries record the source and target file names.
                    WriteLogFile("Excp(Send_SessionInfoFile()). Ex -- " + exp.Message.ToString(), 0, 0);
                    WriteLogFile("Send_SessionInfoFile(). --> strSourceFile : " + strSourceFile, 0, 1);
                    WriteLogFile("Send_SessionInfoFile(). --> strFileName : " + strFileName, 0, 1);
                    return false;
                }
            }
        }



        /// <summary>
        /// Uploads like Send_SessionInfoFile, with these differences: it does not run CallGC or
        /// clear Restart, it logs every exception before classifying it, it does not treat
        /// "forcibly closed" as a connection loss, and it retries once on "Operation in progress".
        /// </summary>
        private bool Send_SessionInfoFile_Old(string strSourceFile, string strFileName)
        {
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling Send_SessionInfoFile().", 0, 1);
                WriteLogFile("Send_SessionInfoFile(). --> strSourceFile : " + strSourceFile, 0, 1);
                WriteLogFile("Send_SessionInfoFile(). --> strFileName : " + strFileName,0,1);
            }

            bool bRet = false;

            try
            {
                if (ftpClnt.Connected)
                {
                    ftpClnt.Put(strSourceFile, strFileName);
                    bRet = true;
                }
                else
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Ftp connection failed.", 0, 1);
                    }
                    bRet = false;
                }
                return bRet;
            }
            catch (Exception exp)
            {
                // The exception is logged here before the message is checked, so recovered
                // failures also leave a log entry.
                WriteLogFile("Excp(Send_SessionInfoFile()). Ex -- " + exp.Message.ToString(), 0, 1);
                WriteLogFile("Send_SessionInfoFile(). --> strSourceFile : " + strSourceFile, 0, 1);
                WriteLogFile("Send_SessionInfoFile(). --> strFileName : " + strFileName, 0, 1);

                //If Control Connection Unexpectedly Closed then try to reconnect.
                if (exp.Message.ToString().ToLower().Trim() == "control connection unexpectedly closed" ||
                    exp.Message.ToString() == "Send failed at the Socket Level.  The Socket may have been closed abruptly or timed out." ||
                    exp.Message.ToString() == "A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond")
                {
                    // DisConnectFTP runs only while the client reports a connection, and the state
                    // after that call decides between retrying in place and reconnecting.
                    if (ftpClnt.Connected)
                    {
                        DisConnectFTP();
                    }

                    if (ftpClnt.Connected)
                    {
                        //If we have valid connection after disconnect. So it is like a gap in the connection. Transfer the file again.
                        WriteLogFile("Send_SessionInfoFile(). --> ftpClnt.Connected = True", 0, 1);
                        try
                        {
                            ftpClnt.Put(strSourceFile, strFileName);
                            return true;
                        }
                        catch (Exception exception)
                        {
                            //whatever problem occured, we are not able to send the file. Return false.
                            WriteLogFile("Excp(Send_SessionInfoFile()). Ex -- " + exception.Message.ToString(), 0, 1);
                            WriteLogFile("Send_SessionInfoFile(). File : " + strSourceFile.ToString(), 0, 1);
                            return false;
                        }
                    }
                    else
                    {
                        //If we not able to reconnect, 
                        WriteLogFile("Send_SessionInfoFile(). --> Ftp is disconnected.", 0, 1);
                        WriteLogFile("Send_SessionInfoFile(). --> Trying to reconnect ftp.", 0, 1);
                        if (ConnectHSFTP())
                        {
                            WriteLogFile("Send_SessionInfoFile(). --> Ftp is re-connected.", 0, 1);
                            try
                            {
                                ftpClnt.Put(strSourceFile, strFileName);
                                return true;
                            }
                            catch (Exception exception)
                            {
                                WriteLogFile("Excp(Send_SessionInfoFile()). Ex -- " + exception.Message.ToString(), 0, 1);
                                WriteLogFile("Send_SessionInfoFile(). File : " + strSourceFile.ToString(), 0, 1);
                                return false;
                            }
                        }
                        else
                        {
                            //Retry failed, Return false.
                            WriteLogFile("Send_SessionInfoFile(). --> Re-try failed.", 0, 1);
                            WriteLogFile("Send_SessionInfoFile(). File : " + strSourceFile.ToString(), 0, 1);
                            return false;
                        }
                    }

                }
                else if(exp.Message.ToString().Replace(".", "").Trim() == "Operation in progress")
                {
                    //WORK AROUND for *"Operation in progress" error.
                    //the error was always the first time a file is attempted to be put. Subsequent files were put ok.

                    try
                    {
                        //Retrying the put here.
                        WriteLogFile("Send_SessionInfoFile(). Retry the file again. Filename : " + strSourceFile.ToString(),0,1);
                        // This is a single extra Put with no reconnect. A second failure logs and
                        // returns false.
                        ftpClnt.Put(strSourceFile, strFileName);
                        return true;
                    }
                    catch (Exception exception)
                    {
                        //whatever problem occured, we are not able to send the file. Return false.
                        WriteLogFile("Excp(Send_SessionInfoFile()). Ex -- " + exception.Message.ToString(), 0, 1);
                        WriteLogFile("Send_SessionInfoFile(). File : " + strSourceFile.ToString(), 0, 1);
                        return false;
                    }
                }
                else
                {
                    // Any other message returns false; the exception was already logged at the top
                    // of the catch.
                    return false;
                }
            }
        }

        /// <summary>
        /// Downloads strRemoteFileName to strLocalFileName and returns true only when Get
        /// completes. On a recognised connection-loss message it retries once, either in place or
        /// after ConnectHSFTP, and returns false on every other path.
        /// </summary>
        private bool Download_SessionInfoFile(string strRemoteFileName, string strLocalFileName)
        {
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling Download_SessionInfoFile().", 0, 1);
                WriteLogFile("Download_SessionInfoFile(). --> strRemoteFileName : " + strRemoteFileName, 0, 1);
                WriteLogFile("Download_SessionInfoFile(). --> strLocalFileName : " + strLocalFileName, 0, 1);
            }

            bool bRet = false;
            try
            {
                if (ftpClnt.Connected)
                {
                    ftpClnt.Get(strRemoteFileName, strLocalFileName);
                    bRet = true;
                }
                else
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Ftp connection failed.", 0, 1);
                    }
                    bRet = false;
                }
                return bRet;
            }
            catch (Exception exp)
            {
                // Five messages count as connection loss here, one more than the upload method
                // matches: the "aborted by the software in your host machine" text. The first
                // three are compared after lower-casing and trimming, the last two exactly.
                if (
                    exp.Message.ToString().ToLower().Trim() == "an established connection was aborted by the software in your host machine" ||
                    exp.Message.ToString().ToLower().Trim() == "an existing connection was forcibly closed by the remote host" ||
                    exp.Message.ToString().ToLower().Trim() == "control connection unexpectedly closed" ||
                    exp.Message.ToString() == "Send failed at the Socket Level.  The Socket may have been closed abruptly or timed out." ||
                    exp.Message.ToString() == "A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond"
                    ) 
                {
                    if (ftpClnt.Connected)
                    {
                        DisConnectFTP();
                    }

                    // A connection that survives DisConnectFTP is reused for one more Get.
                    // Otherwise the branch below tries ConnectHSFTP once.
                    if (ftpClnt.Connected)
                    {
                        //If we have valid connection after disconnect. So it is like a gap in the connection. Transfer the file again.
                        WriteLogFile("Download_SessionInfoFile(). --> ftpClnt.Connected = True", 0, 1);
                        try
                        {
                            ftpClnt.Get(strRemoteFileName, strLocalFileName);
                            return true;
                        }
                        catch (Exception exception)
                        {
                            //whatever problem occured, we are not able to send the file. Return false.
                            WriteLogFile("Excp(Download_SessionInfoFile()). Ex -- " + exception.Message.ToString(), 0, 1);
                            WriteLogFile("Download_SessionInfoFile(). --> strRemoteFileName : " + strRemoteFileName, 0, 1);
                            WriteLogFile("Download_SessionInfoFile(). --> strLocalFileName : " + strLocalFileName, 0, 1);
                            return false;
                        }
                    }
                    else
                    {
                        //If we not able to reconnect, 
                        WriteLogFile("Download_SessionInfoFile(). --> Ftp is disconnected.", 0, 1);
                        WriteLogFile("Download_SessionInfoFile(). --> Trying to reconnect ftp.", 0, 1);
                        // A failed reconnect logs both file names and returns false without
                        // another Get.
                        if (ConnectHSFTP())
                        {
                            WriteLogFile("Download_SessionInfoFile(). --> Ftp is re-connected.", 0, 1);
                            try
                            {
                                ftpClnt.Get(strRemoteFileName, strLocalFileName);
                                return true;
                            }
                            catch (Exception exception)
                            {
                                WriteLogFile("Excp(Download_SessionInfoFile()). Ex -- " + exception.Message.ToString(), 0, 1);
                                WriteLogFile("Download_SessionInfoFile(). --> strRemoteFileName : " + strRemoteFileName, 0, 1);
                                WriteLogFile("Download_SessionInfoFile(). --> strLocalFileName : " + strLocalFileName, 0, 1);
                                return false;
                            }
                        }
                        else
                        {
                            //Retry failed, Return false.
                            WriteLogFile("Download_SessionInfoFile(). --> Re-try failed.", 0, 1);
                            WriteLogFile("Download_SessionInfoFile(). --> strRemoteFileName : " + strRemoteFileName, 0, 1);
                            WriteLogFile("Download_SessionInfoFile(). --> strLocalFileName : " + strLocalFileName, 0, 1);
                            return false;
                        }
                    }
                }
                else if (exp.Message.ToString().Contains("Request: PASV"))    //perform a RESET PASSIVE Command Request here
                {
                    // to Fix Error code: 500 Response: '500 You have to use a client IP address. Request: PASV'
                    string Cmd_Response = ftpClnt.SendCommand("PASV");
                }
                else if (exp.Message.ToString().Replace(".", "").Trim() != "Operation in progress")
                {
                    //WORK AROUND for "Operation in progress" error.
                    //the error was always the first time a file is attempted to be put. Subsequent files were put ok.
                    WriteLogFile("Excp(Download_SessionInfoFile()). Ex -- " + exp.Message.ToString(), 0, 1);
                    // This entry is reached only for messages that contain neither "Request: PASV"
                    // nor "Operation in progress". Those two cases fall through to the false
                    // return without being logged.
                    WriteLogFile("Download_SessionInfoFile(). --> strRemoteFileName : " + strRemoteFileName, 0, 1);
                    WriteLogFile("Download_SessionInfoFile(). --> strLocalFileName : " + strLocalFileName, 0, 1);
                }

                // Every catch path that does not return earlier ends here with false, including
                // the branch that sends PASV: the download is not retried after that command.
                return false;
            }
        }


        /// <summary>
        /// Returns true only when ftpClnt is connected and the server reports a size above zero for
        /// strFileName, so a zero-length file counts as absent. It makes no reconnect attempt.
        /// </summary>
        private bool Check_SessionInfoFile(string strFileName)
        {
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling Check_SessionInfoFile().", 0, 1);
                WriteLogFile("Check_SessionInfoFile(). --> strFileName : " + strFileName,0,1);
            }

            bool bRet = false;
            long lSize = 0;
            try
            {
                if (ftpClnt.Connected)
                {
                    // An error from GetSize, such as a missing file, lands in the catch and gives
                    // false.
                    lSize = ftpClnt.GetSize(strFileName);
                    if (lSize > 0)
                    {
                        bRet = true;
                    }
                    else
                    {
                        bRet = false;
                    }
                }
                else
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Ftp connection failed.", 0, 1);
                    }
                    bRet = false;
                }
                return bRet;
            }
            catch (Exception ex)
            {
                // An "Operation in progress" error, compared without periods, gives false without
                // a log entry; all other errors are logged first.
                if ((ex.Message.ToString().Replace(".", "").Trim() != "Operation in progress"))
                {
                    WriteLogFile("Excp(Check_SessionInfoFile()). Ex -- " + ex.Message.ToString(), 0, 1);
                    WriteLogFile("Check_SessionInfoFile(). --> strFileName : " + strFileName, 0, 1);
                }
                return false;
            }
        }

        /// <summary>
        /// Collects, waits for pending finalizers, then collects again, so that objects freed by
        /// those finalizers are reclaimed in the second pass. Exceptions are logged and not
        /// rethrown.
        /// </summary>
        public void CallGC()
        {
            try
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
            catch (Exception exp)
            {
                WriteLogFile("Excp(CallGC()). Ex -- " + exp.Message.ToString(), 0, 1);
            }
        }



        #endregion

        #region Public methods to get from/set to from the calling App

        /// <summary>
        /// Plain pass-through to isTransCompleted. Like the other properties in this region, it
        /// lets the calling application read and set session state without validation.
        /// </summary>
        public bool TransCompleted
        {
            get
            {
                return isTransCompleted;
            }
            set
            {
                isTransCompleted = value;
            }
        }

        /// <summary>
        /// Wraps strOriTransferStatus, which ConnectFTP clears to "" at the start of every
        /// connection attempt.
        /// </summary>
        public string OriTransferStatus
        {
            get
            {
                return strOriTransferStatus;
            }
            set
            {
                strOriTransferStatus = value;
            }
        }

        public string TransferStatus
        {
            get
            {
                return strTransferStatus;
            }
            set
            {
                strTransferStatus = value;
            }
        }

        public string TransferError
        {
            get
            {
                return strTransferError;
            }
            set
            {
                strTransferError = value;
            }
        }

        public int TransferProgress
        {
            get
            {
                return intTransferProgress;
            }
            set
            {
                intTransferProgress = value;
            }
        }

        public string BatchStatus
        {
            get
            {
                return strBatchStatus;
            }
            set
            {
                strBatchStatus = value;
            }
        }

        #endregion

        /// <summary>
        /// Prepares the credentials and status fields, then connects through ConnectToServer. It
        /// returns false when that call reports failure or when any step throws.
        /// </summary>
        public bool ConnectFTP()
        {
            // Points strLog at Transfer.log in ST_LOGFolder before the first log entry, as DoMkdir
            // does.
            if (ST_LOGFolder != null && ST_LOGFolder != "")
            {
                strLog = ST_LOGFolder + "\\Transfer.log";
            }
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling ConnectFTP().",0,1);
            }

            OriTransferStatus = "";
            bool bConnected = false;
            try
            {
                // FTP
                serverURL = serverURL.Trim();
                // The trimmed values are written back to serverURL, Username and Password, so
                // surrounding whitespace is removed for later callers too. A null value throws
                // here and is caught, giving false.
                Username = Username.Trim();
                Password = Password.Trim();

                bool bSSL = false;

                //Setting local connection variable
                sUsername = Username;
                // Copies of the connection details are stored in sUsername, sPassword and sAccount
                // for use elsewhere in the class.
                sPassword = Password;
                sAccount = AccountGroup;
                //Operational Info
                ST_AttemptWindow = DateTime.Now.ToString();
                // ST_AttemptWindow and ST_ServerStatus describe the attempt while it runs and are
                // cleared afterward. An exception skips the clearing, so the values stay set.
                ST_ServerStatus = "Connecting to server...";

                // ServerPort goes through Convert.ToInt32, so a non-numeric port throws and the
                // method returns false. bSSL is passed by ref but is not read afterward.
                bConnected = ConnectToServer(serverURL, Convert.ToInt32(ServerPort), ref bSSL);
                if (bConnected == true)
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("ConnectFTP(). Connected successfully",0,1);
                    }
                }
                else
                {
                    bConnected = false;
                    WriteLogFile("ConnectFTP(). Connection failed!",0,1);
                }
                ST_AttemptWindow = "";
                ST_ServerStatus = "";
            }
            catch (Exception ex)
            {
                // The exception is not logged, so a thrown failure leaves no "Connection failed!"
                // entry, unlike a false return from ConnectToServer.
                bConnected = false;
            }
            return bConnected;
        }
    }

}
