/*
 * Connects the restore form to an FTP server and downloads files over that connection, resuming a
 * partial file by comparing its size on disk with the expected size. DoLogin walks the
 * ';'-separated server list in strFTPURL through CurrentServer, whose fields miFailsafeIX,
 * mIPArray and miFailsafeCount keep the walk's position between calls, and connects by one of
 * three routes chosen by Manager flags. DownloadFile_NET_FTP_CHUNCKS depends on the shared
 * ftpClientNet field. It logs in when that field is null, waits and logs in again while the client
 * is disconnected, and sets the field to null after errors so that the next pass builds a fresh
 * login. Login drives a separate client, ftpClient, through raw USER, PASS and ACCT commands, and
 * getFtpCode reads the three-digit code of each reply.
 */
using System;
using System.CodeDom;
using System.Data;
using System.Net;
using System.Windows.Forms;
using Dart.PowerTCP.Ftp;
using System.Threading;
using System.IO;
using System.Security.Cryptography;
using rbInstances;
using rbhttpdownload;

namespace GarleVik
{
    public partial class RestoreProgress : Form
    {
        #region "Custom Functions"

        /// <summary>
        /// Returns 0, 1 or 2. It returns 2 when the local file's length equals lngPrepSize after
        /// the transfer step, and 1 when the length differs or the retries are used up. It returns
        /// 0 when a wait for the connection throws and leaves the wait loop. The outer loop repeats
        /// only on the two retry paths; every other path reaches the break at its end.
        /// </summary>
        private int DownloadFile_NET_FTP_CHUNCKS(string sSubfolder, string sStorename, string sDownloadFile, long lngResumeSize, long lngPrepSize, string sStatusOriginalName)
        {
            bool bLogin = false;
            int iSuccess = 0;
            // _retry is shared by both exception handlers below: the inner one retries while it is
            // under 3 and the outer one while it is under 5, so together they allow at most five
            // fresh attempts.
            int _retry = 0;

            while (true)
            {
                try
                {
                    //[m] If the server is restarting then the connection will be disconnected
                    //    See if we should reconnect
                    iSuccess = 0;
                    // Only the inner exception handler sets this; when it is true the outer loop
                    // starts again with a new login instead of ending.
                    bool bRetryDownload = false;

                    Manager.WriteLog("Calling DownloadFile_NET_FTP_Chuncks() - " + sStorename, 3);

                    try
                    {
                        Manager.WriteLog("DNTC[P-1] " + sStorename, 3);
                        
                        if (ftpClientNet != null)
                        {
                            // Once FtpReconnectCount passes 1000, the client is disconnected and
                            // dropped so that the next step builds a new one through DoLogin. This
                            // method raises the count each time a download ends with the file at
                            // its expected size.
                            if (this.FtpReconnectCount > 1000)
                            {
                                ftpClientNet.FtpConnected = false;
                                ftpClientNet.DisConnect();

                                Manager.WriteLog("set ftpClientNet null - babu(9)", 3);

                                ftpClientNet = null;

                                Manager.WriteLog("set ftpClientNet null - DNFC", 3);

                                FtpReconnectCount = 0;
                            }
                        }
                    }
                    catch (Exception ExcP)
                    {
                        // A failure while dropping the client is only logged; the method goes on
                        // and logs in again if the field did become null.
                        Manager.WriteLog("Excp(DownloadFile_NET_FTP_Chuncks()) Ex: " + ExcP.Message.ToString(), 0);
                    }

                    //To create FTPClient Connection - if already connected means return

                    Manager.WriteLog("DNTC[P-2] " + sStorename, 3);

                    bLogin = false;
                    // A null client means there is no session, and DoLogin creates ftpClientNet
                    // and tries the server list. Its result goes into bLogin only for the log line
                    // below; the wait loop decides from the client's FtpConnected flag.
                    if (ftpClientNet == null)
                    {
                        Manager.WriteLog("Calling DownloadFile_NET_FTP_Chuncks(1)", 3);
                        bLogin = DoLogin(true);
                    }

                    //Do till FTP ftpClientNet connected or error
                    Manager.WriteLog("DNTC[P-3] " + sStorename + " - " + bLogin.ToString(), 3);


                    // Counts ten-second sleeps while the client is null or not connected. The
                    // check comes before the sleep, so the first extra DoLogin happens after 50
                    // sleeps, about 500 seconds, and then the count starts again from 0.
                    int _retryCount = 0;
                    // Runs until one download attempt has been made on a connected client or a
                    // wait step throws; waiting for the connection has no overall time limit.
                    while (true)
                    {
                        if (ftpClientNet != null)
                        {
                            if (ftpClientNet.FtpConnected)
                            {
                                Manager.WriteLog("Calling DownloadFile_NET_FTP_Chuncks(2) - " + sDownloadFile, 3);

                                try
                                {
                                    // Decides from the file already on disk whether to transfer at
                                    // all and from which byte offset.
                                    bool bResume = true;
                                    long lngPreparedFileSize = 0;

                                    try
                                    {
                                        if (System.IO.File.Exists(sDownloadFile))
                                        {
                                            Manager.WriteLog("DNTC[P-4] " + sStorename, 3);

                                            FileInfo f = new FileInfo(sDownloadFile);
                                            lngPreparedFileSize = f.Length;

                                            // Worked cases with lngPrepSize 1000: a 400-byte file
                                            // resumes from offset 400, a 1200-byte file is deleted
                                            // and fetched from offset 0, and a 1000-byte file
                                            // counts as complete and no transfer is made. When
                                            // either size is 0 the offset is 0.
                                            if ((lngPreparedFileSize > 0) && (lngPrepSize > 0))
                                            {
                                                if (lngPreparedFileSize > lngPrepSize)
                                                {
                                                    bResume = true;
                                                    lngPreparedFileSize = 0;
                                                    //delete file to start fresh.
                                                    try
                                                    {
                                                        Manager.WriteLog("DELE(DFNFC) -  " + f.FullName);

                                                        // A failed delete is ignored; the offset stays 0
                                                        // either way.
                                                        File.Delete(f.FullName);
                                                    }
                                                    catch (Exception)
                                                    {
                                                    }
                                                }
                                                else if (lngPreparedFileSize < lngPrepSize)
                                                {
                                                    bResume = true;
                                                }
                                                else if (lngPreparedFileSize == lngPrepSize)
                                                {
                                                    //File Compelete
                                                    bResume = false;
                                                }
                                            }
                                            else
                                            {
                                                //New DownLOad
                                                bResume = true;
                                                lngPreparedFileSize = 0;
                                            }
                                        }
                                        else
                                        {
                                            //New DownLOad
                                            bResume = true;
                                            lngPreparedFileSize = 0;
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        // If the file's size cannot be read, the transfer starts
                                        // from offset 0.
                                        bResume = true;
                                        lngPreparedFileSize = 0;
                                    }

                                    Manager.WriteLog("DNTC[P-5] - " + lngPreparedFileSize + " => " + sStorename, 3);

                                    // The lngResumeSize value passed by the caller is replaced by
                                    // the size measured here, so the resume offset always comes
                                    // from the disk.
                                    lngResumeSize = lngPreparedFileSize;

                                    bool bResumeDownLoadFailed = false;
                                    //Check again if the file is already downloaded completely or downloaded and still moving.

                                    if (bResume)
                                    {
                                        Manager.WriteLog("DNTC[P-6] - " + sStatusOriginalName + " => " + sStorename, 3);

                                        //[ORI FileName]
                                        show_Filename_InProgress(sStatusOriginalName);

                                        //[Send Request to Download]
                                        try
                                        {
                                            ftpClientNet.FtpDownloadStatus = "";
                                            // The remote path is built as "/" + sSubfolder + "/" +
                                            // sStorename, so sSubfolder "A" and sStorename "f.zip"
                                            // request "/A/f.zip"; the local target is
                                            // sDownloadFile.
                                            ftpClientNet.GetFTPFile("/" + sSubfolder + "/" + sStorename, sDownloadFile, lngResumeSize, lngPrepSize, sStatusOriginalName);
                                        }
                                        catch (Exception excp)
                                        {
                                            // The exception is passed on to the handler further out,
                                            // which starts the retry path.
                                            Manager.WriteLog("Excp(GetFTPFile): " + excp.InnerException.Message.ToString(), 3);
                                            throw;
                                        }

                                        Manager.WriteLog("DNTC[P-6.1] " + sStorename, 3);

                                        ftpClientNet.FtpDownloadStatus = "";

                                        Manager.WriteLog("DNTC[P-6.2] " + sStorename, 3);
                                    }

                                    try
                                    {
                                        Manager.WriteLog("DNTC[P-7] " + sStorename, 3);

                                        // The file is measured again after the transfer, or after
                                        // the skip when it was already complete, so a file that
                                        // was already at full size also yields 2.
                                        if (Delimon.Win32.IO.File.Exists(sDownloadFile))
                                        {
                                            FileInfo f = new FileInfo(sDownloadFile);
                                            lngPreparedFileSize = f.Length;

                                            if (lngPreparedFileSize == lngPrepSize)
                                                bResumeDownLoadFailed = true;
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        lngPreparedFileSize = 0;
                                    }

                                    Manager.WriteLog("DNTC[P-8] " + sStorename, 3);

                                    // A length equal to lngPrepSize gives iSuccess 2 and raises
                                    // FtpReconnectCount toward the 1000 limit that drops the
                                    // client. Any other length gives 1, and this path makes no
                                    // retry.
                                    if (bResumeDownLoadFailed)
                                    {
                                        FtpReconnectCount++;
                                        bLogin = true;
                                        iSuccess = 2;
                                    }
                                    else
                                        iSuccess = 1;
                                }
                                catch (Exception excp)
                                {
                                    // Exceptions from the transfer or the size checks arrive here.
                                    // Under the retry limit, the client is set to null and the
                                    // outer loop is asked to start over, which logs in again.
                                    // After three such retries iSuccess 1 is returned with no
                                    // further attempt.
                                    Manager.WriteLog("Excp(DownloadFile_NET_FTP_Chuncks(1)) Ex: " + excp.InnerException.Message.ToString(), 3);

                                    try
                                    {
                                        if (_retry < 3)
                                        {
                                            _retry++;
                                            Manager.WriteLog("set ftpClientNet null - babu(10)", 3);

                                            ftpClientNet = null;

                                            try
                                            {
                                                if (System.IO.File.Exists(sDownloadFile))
                                                {
                                                }
                                            }
                                            catch
                                            {
                                            }

                                            bRetryDownload = true; //Rety download again
                                        }
                                        else
                                        {
                                            iSuccess = 1; //Download failed so no retries. Goto uncompression operation
                                            Manager.WriteLog("Excp(IE1) - " + excp.InnerException.Message.ToString(), 3);
                                            Manager.WriteLog("Excp(ST1) - " + excp.StackTrace, 3);
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                finally
                                {

                                }
                                // Leaves the wait loop after a single attempt, whatever its
                                // outcome; whether to run again is decided by bRetryDownload after
                                // the loop.
                                break; //Come out of this loo - Success
                            }
                            else
                            {
                                try
                                {
                                    Manager.WriteLog("ftpClientNet connected - " + ftpClientNet.FtpConnected.ToString(), 3);

                                    // Same 50-sleep rule as the null-client branch, but here the
                                    // client object exists and only its FtpConnected flag is
                                    // false.
                                    if (_retryCount == 50)
                                    {
                                        bLogin = DoLogin(true);
                                        _retryCount = 0;
                                    }

                                    Thread.Sleep(10 * 1000);
                                    _retryCount++;
                                }
                                catch
                                {
                                    // An exception while waiting ends the wait loop with iSuccess
                                    // still 0, and that is the value the method returns.
                                    break; //due to a excp return from here
                                }
                            }
                        }
                        else
                        {
                            try
                            {
                                Manager.WriteLog("ftpClientNet is null", 3);

                                if (_retryCount == 50)
                                {
                                    bLogin = DoLogin(true);
                                    _retryCount = 0;
                                }

                                System.Threading.Thread.Sleep(10 * 1000);
                                _retryCount++;
                            }
                            catch
                            {
                                break;
                            }
                        }
                    }

                    // Only the inner handler's retry jumps back to the top; otherwise control
                    // falls to the break at the end of the outer loop.
                    if (bRetryDownload)
                        continue;
                }
                catch (Exception excp)
                {
                    // Catches errors that escape the inner handlers. While _retry is under 5, it
                    // drops the client, waits about five seconds through Do_While_Delay and starts
                    // the whole attempt again with a fresh login.
                    if (_retry < 5)
                    {
                        _retry++;

                        Manager.WriteLog("set ftpClientNet null - babu(11)", 3);

                        ftpClientNet = null;

                        try
                        {
                            Do_While_Delay(5000);
                        }
                        catch
                        {
                        }

                        continue; //Rety download again
                    }
                    else
                    {
                        // The retries are used up, so the result is 1 and only logging follows.
                        iSuccess = 1;

                        Manager.WriteLog("EXCP");
                        Manager.WriteLog("Storename - " + sStorename, 0);
                        Manager.WriteLog("DownloadFile - " + sDownloadFile, 0);

                        // A null-reference failure returns 1 after a five-second delay, without
                        // logging the message, stack trace or inner exceptions below.
                        if (excp.Message.ToString().Contains("Object reference not set to an instance of an object"))
                        {                            
                            {
                                Do_While_Delay(5000);
                                return iSuccess;
                            }
                        }

                        Manager.WriteLog("Excp(DownloadFile_NET_FTP_Chuncks(2)) Ex: " + excp.Message.ToString(), 0);

                        //20043 - Added due to no error loged
                        try
                        {
                            Manager.WriteLog("Excp(ST2) - " + excp.StackTrace, 0);

                            // Walks the whole InnerException chain so that each nested exception's
                            // type name, message and stack trace is logged.
                            for (Exception ix = excp.InnerException; ix != null; ix = ix.InnerException)
                            {
                                Manager.WriteLog("Excp(InnerException) - TypeName : " + ix.GetType().Name);
                                Manager.WriteLog("Excp(InnerException) - Message : " + ix.Message);
                                Manager.WriteLog("Excp(InnerException) - StackTrace : " + ix.StackTrace);
                            }

                            try
                            {
                                // Each of these reads has its own try block, so a null
                                // InnerException fails only that line and the rest of the logging
                                // still runs.
                                Manager.WriteLog("Excp(InnerException) - StackTrace : " + excp.InnerException.StackTrace);
                            }
                            catch
                            {
                            }
                        }
                        catch
                        {
                        }

                        try
                        {
                            Manager.WriteLog("Excp(IE2) - " + excp.InnerException.Message.ToString(), 0);
                        }
                        catch
                        {
                        }
                    }
                }

                break;
            }

            return iSuccess;
        }

        /// <summary>
        /// Sends a raw command over ftpClientNet and returns the client's FtpReplyMessage read
        /// after sending. A null client first triggers DoLogin without a prompt. Any exception is
        /// logged with the command text and turns the result into null.
        /// </summary>
        private string SendCommandToServer_Net(string strCommand)
        {
            string serverReply = null;
            try{
                if (ftpClientNet == null) DoLogin(false);
                ftpClientNet.SendCommand(strCommand);
                serverReply = ftpClientNet.FtpReplyMessage;                
            }
            catch (Exception e)
            {
                Manager.WriteLog("Error in FTP Command string, Command: " + strCommand + ", Error: " + e.Message, 0);
                serverReply = null;
            }
            return serverReply;
        }


        /// <summary>
        /// sReply is used only in the log text. The code comes from ftpClientNet.FtpReplyCode, the
        /// client's latest reply, and a null client throws inside the try and yields null.
        /// </summary>
        private string getFtpCode_Net(string sReply)
        {
            string sRetStr = null;

            try
            {                
                if(!(ftpClientNet.FtpReplyCode==null))
                    sRetStr =  ftpClientNet.FtpReplyCode;
            }
            catch(Exception e)
            {
                Manager.WriteLog("Error in reading FTP reply string, Reply: " + sReply + ", Error: " + e.Message, 0);
                sRetStr = null;
            }

            return sRetStr;
        }

        /// <summary>
        /// Resolves through Dns.GetHostAddresses, which returns the address itself for an IP
        /// literal, and returns the first address as text; when there are several addresses the
        /// rest are ignored. An empty list or a failed lookup is logged and returns an empty
        /// string, so callers must test for "" and not for null.
        /// </summary>
        public static string GetIPAddressFromHostName(string hostName, bool throwIfMoreThanOneIP = true)
        {
            string _ipAddress = "";
            try
            {
                IPAddress[] ipAddressList = Dns.GetHostAddresses(hostName);
                if (ipAddressList != null)
                {

                    if (ipAddressList.Length == 0)
                    {
                        _ipAddress = "";
                        Manager.WriteLog("Unable to retrieve address from specified host name: " + hostName, 0);
                    }
                    else
                    {
                        _ipAddress = ipAddressList[0].ToString();
                    }
                }
            }
            catch (Exception excp)
            {
                Manager.WriteLog("Excp(GetIPAddressFromHostName()) Ex: " + excp.Message.ToString(), 0);
                Manager.WriteLog("Excp(GetIPAddressFromHostName()) hostName: " + hostName.ToString(), 0);
            }
            return _ipAddress;
        }
        /// <summary>
        /// Blocks until a login succeeds or the server rejects the credentials with 530, with no
        /// limit on other attempts. The check uses ftpClient while
        /// the login may connect ftpClientNet instead.
        /// </summary>
        private void connect_Server()
        {
            if (!IsFTPConnected())
            {
                Manager.WriteLog("Connect Server - Start");

                // Each pass calls DoLogin without a prompt and stores the result in the bLogin
                // field. DoLogin copies the last error into FtpError after a failed attempt, and
                // that lets a 530 reply end the loop. Other failures repeat at once, with no delay
                // between passes.
                do
                {
                    Manager.WriteLog("Connecting to Server...");
                    bLogin = DoLogin(false);
                } while (!bLogin && !(FtpError != null && FtpError.StartsWith("530")));

                Manager.WriteLog("Connect Server - End");
            }
        }

        /// <summary>
        /// Reports only the ftpClient session; ftpClientNet is not checked here. Any exception
        /// while reading Connected, such as one from a null ftpClient, counts as not connected.
        /// </summary>
        public bool IsFTPConnected()
        {
            try
            {
                if (ftpClient.Connected)
                    return true;

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Performs the actual login to the FTP server
        /// </summary>
        public bool DoLogin(bool bPrompt)
        {
            // Tries servers until one connects, the user cancels, a 530 reply stops the loop, or
            // the list is used up without a prompt.
            // Returns true if connected. The session URL and port are recorded only on success.
            bRestoreinProgress = true;
            string strMsgTitle = string.Empty;
            string strTempServer = null;
            string strNextServer = null;
            string strMsg = null;
            string FailSafe;
            string[] arrSplitServer;

            bool bConnect = false;
            // Resetting the index makes CurrentServer(false) below split strFTPURL again and
            // return its first entry. Without the reset, the position left by an earlier call,
            // possibly -1, would be used instead.
            miFailsafeIX = 0;
            SetFtpProperties();

            try
            {
                // bPrompt is overwritten with false whatever the caller passed, so failures here
                // are reported through AddStatus and the MessageBox branches below are not
                // reached.
                bPrompt = false;

                Manager.WriteLog("DoLogin() - start");

                // The client object is kept between calls and is built only when the field is
                // null; the timeout and log settings below are applied to it on every call.
                if (ftpClientNet == null)
                    ftpClientNet = new rbFTPTransfer.FTPClient();

                //set these value  for before the connection is established                
                ftpClientNet.FtpReceiveTimeout = Manager.FtpReceiveTimeout;
                ftpClientNet.FtpLogFile = Manager.LogFile;
                ftpClientNet.FtpLogLevel = Manager.LogLevel;
                ftpClientNet.FtpLogSize = RKey.LOG_SIZE;
                ftpClientNet.FtpLogVersion = Manager.VERSION;
                ftpClientNet.FtpDLog = Manager.DLog;                
                ftpClientNet.FtpShowProgress = Manager.IsShowFtpProgress;
                
                Manager.WriteLog("DL=> (1):" + ftpClientNet.FtpReceiveTimeout + "(2):" + ftpClientNet.FtpDLog.ToString());

                Manager.WriteLog("Calling DoLogin() - " + bPrompt.ToString());
                AddStatus(CultureText.sConnecting);

                try
                {
                    Manager.WriteLog("DL => 1");
                    Manager.WriteLog("");
                    Manager.WriteLog("DoLgin() => 1");

                    // The first entry of the server list, or null when strFTPURL is empty. If
                    // CurrentServer throws, an empty string is used, and the loop then falls back
                    // to Preferences.
                    FailSafe = CurrentServer(false);
                }
                catch
                {
                    FailSafe = "";
                }
                Manager.WriteLog("DL => 2 " + bConnect.ToString());
                Manager.WriteLog("DoLgin() => 2");
                Manager.WriteLog("DoLgin() => strFailSafeServer : " + FailSafe);

                // Each pass tries the host held in FailSafe. FailSafe changes only when a failure
                // leaves another server in the list, so otherwise a pass repeats the same host.
                while (!bConnect)
                {
                    if (!string.IsNullOrEmpty(FailSafe))
                    {
                        Manager.WriteLog("DL => strFailSafeServer - " + FailSafe);

                        // A ':' after the first character splits the entry into host and port, so
                        // "srv:2121" gives host "srv" and port "2121"; an entry without one uses
                        // the shared strFTPPort.
                        if (FailSafe.IndexOf(":") > 0)
                        {
                            arrSplitServer = FailSafe.Split(':');
                            if (arrSplitServer.Length > 0)
                            {
                                strTempServer = arrSplitServer.GetValue(0).ToString();
                                strNextServer = arrSplitServer.GetValue(1).ToString();
                            }
                        }
                        else
                        {
                            Manager.WriteLog("DL => 3");
                            Manager.WriteLog("DoLgin() => 3");

                            strTempServer = FailSafe;
                            strNextServer = strFTPPort;
                        }
                    }
                    else
                    {
                        Manager.WriteLog("DL => 4");
                        Manager.WriteLog("DoLgin() => 4");

                        strTempServer = FailSafe;
                        strNextServer = strFTPPort;
                    }

                    Manager.WriteLog("DL => 5 : " + strTempServer);
                    Manager.WriteLog("DoLgin() => 5 strURL : " + strTempServer);

                    // With no entry at all, both the server and the port come from Preferences.
                    if (string.IsNullOrEmpty(strTempServer))
                    {
                        strTempServer = Preferences.ServerURL;
                        strNextServer = Preferences.FTPPort;
                    }

                    Manager.WriteLog("DL => 6 : " + strTempServer);
                    Manager.WriteLog("DoLgin() => 6 strURL : " + strTempServer);

                    if (!string.IsNullOrEmpty(strTempServer))
                    {
                        // stxtConnectServer holds the last connection message written, so repeated
                        // tries against the same address and port log this line only once.
                        if (stxtConnectServer != ("Connecting to Server... (Address: " + strTempServer +
                                                  ", Port: " + strNextServer + ")"))
                        {
                            Manager.WriteLog("Connecting to Server... (Address: " + strTempServer + ", Port: " + strNextServer + ")", 0);
                            stxtConnectServer = "Connecting to Server... (Address: " + strTempServer + ", Port: " + strNextServer + ")";
                        }
                    }

                    Manager.WriteLog("DoLgin() => strURL 1 : " + strTempServer);
                    Manager.WriteLog("DoLgin() => strPort 1 : " + strNextServer);

                    if (!string.IsNullOrEmpty(strTempServer))
                    {
                        try
                        {
                            // An entry holding several ';'-separated addresses is tried one
                            // address at a time, each with its own ':port' when present and the
                            // shared port otherwise; the first that connects becomes the recorded
                            // host and port. A non-numeric port makes Convert.ToInt32 throw, which
                            // ends the whole list through the catch below.
                            if (strTempServer.Contains(";"))
                            {
                                Manager.WriteLog("Multiple Server address exists.");
                                Manager.WriteLog("DoLgin() => Multiple Server address exists.");

                                string[] str_arrMCurl = strTempServer.Trim().Split(';');
                                foreach (string sMCurl in str_arrMCurl)
                                {
                                    string sMCPort = strNextServer;
                                    if (sMCurl.Contains(":"))
                                    {
                                        string[] str_arrMCPort = sMCurl.Trim().Split(':');
                                        sMCPort = str_arrMCPort[1];
                                    }                                            

                                    Manager.WriteLog("Address - (" + sMCurl + ", " + sMCPort + ")");
                                    Manager.WriteLog("DoLgin() => Address - (" + sMCurl + ", " + sMCPort + ")");
                                    Manager.WriteLog("DoLgin() => sURL : " + sMCurl);
                                    Manager.WriteLog("DoLgin() => sPort : " + sMCPort);

                                    // The route depends on Manager flags: IsOtherFTPDownload takes
                                    // precedence over IsFTPDownload, and ConnectToServer is used
                                    // when neither is set. The single-address attempt below
                                    // chooses in the same order.
                                    if (Manager.IsOtherFTPDownload)
                                        bConnect = ConnectToOtherFTPServer_Net(sMCurl, Convert.ToInt32(sMCPort));
                                    else if (Manager.IsFTPDownload)
                                        bConnect = ConnectToServer_Net(sMCurl, Convert.ToInt32(sMCPort));
                                    else
                                        bConnect = ConnectToServer(sMCurl, Convert.ToInt32(sMCPort));

                                    if (bConnect)
                                    {
                                        strTempServer = sMCurl;
                                        strNextServer = sMCPort;
                                        break;
                                    }
                                }
                            }
                        }
                        catch (Exception excp)
                        {
                            Manager.WriteLog("Excp(DoLogin) - " + excp.Message, 0);
                        }
                    }

                    Manager.WriteLog("DoLgin() => strURL 2 : " + strTempServer);
                    Manager.WriteLog("DoLgin() => strPort 2 : " + strNextServer);
                    Manager.WriteLog("DoLgin() => bConn 2 : " + bConnect.ToString());

                    Manager.WriteLog("DoLgin() => IsFTPDownload : " + Manager.IsFTPDownload + "; IsOtherFTPDownload: " + Manager.IsOtherFTPDownload);
                    try
                    {
                        // Reached when no entry of a ';' list connected or when there was no list;
                        // the host string is then tried once as a whole. A bad port throws here,
                        // the exception is swallowed, and bConnect stays false.
                        if (!bConnect)
                        {
                            if (Manager.IsOtherFTPDownload)
                                bConnect = ConnectToOtherFTPServer_Net(strTempServer, Convert.ToInt32(strNextServer));
                            else if (Manager.IsFTPDownload)
                                bConnect = ConnectToServer_Net(strTempServer, Convert.ToInt32(strNextServer));
                            else
                                bConnect = ConnectToServer(strTempServer, Convert.ToInt32(strNextServer));
                        }
                    }
                    catch (Exception)
                    {
                        
                    }

                    Manager.WriteLog("DL => Debug 1 => " + bConnect.ToString());

                    if (bConnect)
                    {
                        Manager.WriteLog("Connected to server, Result: " + bConnect.ToString(), 3);

                        // The address and port are written only on success, so a failed call
                        // leaves objSession's values unchanged.
                        objSession.str_MC_URL = strTempServer;
                        objSession.str_MC_Port = strNextServer;

                        Manager.WriteLog("DoLgin() => objSession.str_MC_URL : " + objSession.str_MC_URL);
                        Manager.WriteLog("DoLgin() => objSession.str_MC_Port : " + objSession.str_MC_Port);
                    }

                    Manager.WriteLog("DL => Debug 2");

                    // CurrentServer(true) moves to the next list entry and returns null once the
                    // list is used up. sFtpError is copied into FtpError so that the checks below,
                    // and connect_Server after the return, see this attempt's error.
                    if (!bConnect)
                    {
                        //This will report the next server
                        strTempServer = CurrentServer(true);

                        Manager.WriteLog("DL => Debug 3");
                        Manager.WriteLog("DL => 7 : " + strTempServer);

                        FtpError = sFtpError;
                        Manager.WriteLog("DL => strTempServer : " + strTempServer);
                        Manager.WriteLog("DL => FtpError : " + FtpError);

                        if (!string.IsNullOrEmpty(FtpError))
                        {
                            Manager.WriteLog("DL => FtpError - " + FtpError);

                            // A 530 reply means the credentials were refused, so no other server
                            // is tried and the loop ends with false.
                            if (FtpError.Substring(0, 3) == "530")
                            {
                                if (bPrompt)
                                {
                                    if (bLoadCustom)
                                        strMsgTitle = getcultureText(langfile, "GarleVik", "Msg9", "Connection Failed");
                                    else
                                        strMsgTitle = "Connection Failed";
                                    MessageBox.Show(FtpError, strMsgTitle);
                                }
                                else
                                {
                                    // Null-reference messages are kept out of the status display,
                                    // but the loop still ends.
                                    if(!FtpError.Contains("Object reference not"))
                                        AddStatus(FtpError);
                                }

                                Manager.WriteLog("DL => Debug 4");

                                break;
                            }
                            
                            Manager.WriteLog("DL => Debug 6");

                            // When another server remains and there is no prompt, the error goes
                            // to the status and FailSafe moves to that server for the next pass.
                            // With the prompt, Yes moves on, No tries the current host again and
                            // Cancel clears Manager.bSReConnect and stops.
                            if (!string.IsNullOrEmpty(strTempServer))
                            {
                                Manager.WriteLog("DL => Debug 7");
                                Manager.WriteLog("DL => strTempServer - " + strTempServer);

                                if (bLoadCustom)
                                {
                                    strMsg = getcultureText(langfile, "GarleVik", "Msg4", "Failed to establish connection to the server, Error") + ": " + FtpError + "\n";
                                    strMsg = strMsg + getcultureText(langfile, "GarleVik", "Msg5", "Would you like to connect to the next configured server? ") + "\n\n";
                                    strMsg = strMsg + getcultureText(langfile, "GarleVik", "Msg6", "Select Yes to connect to the next configured server") + ", \n";
                                    strMsg = strMsg + getcultureText(langfile, "GarleVik", "Msg7", "Select No to try the connection again to the current server") + "\n";
                                    strMsg = strMsg + getcultureText(langfile, "GarleVik", "Msg8", "Select Cancel to stop connecting to the server");
                                }
                                else
                                {
                                    Manager.WriteLog("DL => Debug 8");

                                    strMsg = "Failed to establish connection to the server, Error: " + FtpError + "\n";
                                    strMsg = strMsg + "Would you like to connect to the next configured server? \n\n";
                                    strMsg = strMsg + "Select Yes to connect to the next configured server, \n";
                                    strMsg = strMsg + "Select No to try the connection again to the current server\n";
                                    strMsg = strMsg + "Select Cancel to stop connecting to the server";
                                }

                                Manager.WriteLog("DL => Debug 9");
                                if (bPrompt)
                                {
                                    Manager.WriteLog("DL => Debug 10");

                                    if (bLoadCustom)
                                        strMsgTitle = getcultureText(langfile, "GarleVik", "Msg9", "Connection Failed");
                                    else
                                        strMsgTitle = "Connection Failed";
 
                                    Manager.WriteLog("DL => Debug 11");

                                    DialogResult dlgResult = MessageBox.Show(strMsg, strMsgTitle, MessageBoxButtons.YesNoCancel);
                                    if (dlgResult == DialogResult.Yes)
                                        //Continues to try new value
                                        FailSafe = strTempServer;
                                    else if (dlgResult == DialogResult.Cancel)
                                    {
                                        Manager.bSReConnect = false;
                                        break;
                                    }

                                    Manager.WriteLog("DL => Debug 12");
                                }
                                else
                                {
                                    if(!FtpError.Contains("Object reference not"))
                                        AddStatus(FtpError);

                                    // Setting FailSafe to the next entry is what advances the
                                    // walk; that entry is split into host and port at the top of
                                    // the next pass.
                                    FailSafe = strTempServer;

                                    Manager.WriteLog("DL => Debug 13");
                                }
                            }
                            else
                            {
                                // The list is used up. With a prompt, No stops the loop and Yes
                                // tries FailSafe again.
                                if (bLoadCustom)
                                {
                                    strMsg = getcultureText(langfile, "GarleVik", "Msg4", "Failed to establish connection to the server, Error") + ": " + FtpError + "\n";
                                    strMsg = strMsg + getcultureText(langfile, "GarleVik", "Msg10", "Would you like to try the connection again?") + "\n";
                                
                                    Manager.WriteLog("DL => Debug 14");
                                }
                                else
                                {
                                    strMsg = "Failed to establish connection to the server, Error: " + FtpError + "\n";
                                    strMsg = strMsg + "Would you like to try the connection again? \n";
                                
                                    Manager.WriteLog("DL => Debug 15");
                                }

                                if (bPrompt)
                                {
                                    Manager.WriteLog("DL => Debug 16");

                                    if (bLoadCustom)
                                        strMsgTitle = getcultureText(langfile, "GarleVik", "Msg9", "Connection Failed");
                                    else
                                        strMsgTitle = "Connection Failed";

                                    Manager.WriteLog("DL => Debug 17");

                                    //Administrator requested user id is Not defined on the server.
                                    //Verify the FTP user id and password
                                    if (MessageBox.Show(strMsg, strMsgTitle, MessageBoxButtons.YesNo) == DialogResult.No)
                                    {
                                        Manager.WriteLog("DL => Debug 18");

                                        Manager.bSReConnect = false;
                                        break;
                                    }
                                }
                                else
                                {
                                    // When the list is used up and no prompt is shown, the loop
                                    // ends and the failed login is returned to the caller.
                                    if(!FtpError.Contains("Object reference not"))
                                        AddStatus(FtpError);
                                    break;
                                }
                            }
                        }
                        // A failed connect that left no error text ends the loop the same way
                        // once the list is used up.
                        else if (string.IsNullOrEmpty(strTempServer))
                            break;
                    }
                }

                Manager.WriteLog("DL => 8");
                Manager.WriteLog("DoLogin => 8");
            }
            catch (Exception excp)
            {
                Manager.WriteLog("Excp(DoLogin) - " + excp.Message, 0);
            }

            try
            {
                // The final state is reported once, after the loop. A failure in this reporting is
                // ignored so that the result is still returned.
                if (bConnect)
                {
                    Manager.WriteLog("DL => sConnected - True");
                    AddStatus(CultureText.sConnected);
                }
                else
                {
                    Manager.WriteLog("DL => s_NotConnected - False");
                    AddStatus(CultureText.s_NotConnected);
                }
            }
            catch
            {

            }
            return bConnect;
        }


        /// <summary>
        /// Performs the actual login to the FTP server
        /// </summary>
        public bool DoLogin_OLD(bool bPrompt)
		{
            bRestoreinProgress = true;
            string strMsgTitle = string.Empty;
            string strTempServer = null;
            string strNextServer = null;
            string strMsg = null;
            string FailSafe;
            string[] arrSplitServer;

            bool bConnect = false;
            // Same reset and list walk as DoLogin, but every attempt here goes through
            // ConnectToServer, bPrompt is used as passed, and the connected address is not written
            // to objSession.
            miFailsafeIX = 0;
            SetFtpProperties();

            try
            {
				Manager.WriteLog("Calling DoLogin() - " + bPrompt.ToString());
				AddStatus(CultureText.sConnecting);
                try
                {
                    Manager.WriteLog("DL => 1");

                    FailSafe = CurrentServer(false);
                }
                catch
                {
                    FailSafe = "";
                }

                Manager.WriteLog("DL => 2 " + bConnect.ToString());

				// Unlike DoLogin, no path without a prompt ends this loop except a connection or a
				// 530 reply.
				while (!bConnect)
				{
					if (!string.IsNullOrEmpty(FailSafe))
					{
                        Manager.WriteLog("DL => strFailSafeServer - " + FailSafe);

                        if (FailSafe.IndexOf(":") > 0)
                        {
                            arrSplitServer = FailSafe.Split(':');
                            if (arrSplitServer.Length > 0)
                            {
                                strTempServer = arrSplitServer.GetValue(0).ToString();
                                strNextServer = arrSplitServer.GetValue(1).ToString();
                            }
                        }
                        else
                        {
                            Manager.WriteLog("DL => 3");

                            strTempServer = FailSafe;
                            strNextServer = strFTPPort;
                        }
					}
					else
					{
                        Manager.WriteLog("DL => 4");

                        strTempServer = FailSafe;
						strNextServer = strFTPPort;
					}

                    Manager.WriteLog("DL => 5 : " + strTempServer);

                    if (string.IsNullOrEmpty(strTempServer))
					{
						strTempServer = Preferences.ServerURL;
						strNextServer = Preferences.FTPPort;
					}

                    Manager.WriteLog("DL => 6 : " + strTempServer);

                    if (!string.IsNullOrEmpty(strTempServer))
					{
                        Manager.WriteLog("Connecting to Server... (Address: " + strTempServer + ", Port: " + strNextServer + ")", 0);
                    }

					if (!string.IsNullOrEmpty(strTempServer))
					{
						try
						{
							if (strTempServer.Contains(";"))
							{
								Manager.WriteLog("Multiple Server address exists.");


								string[] str_arrMCurl = strTempServer.Trim().Split(';');
								foreach (string sMCurl in str_arrMCurl)
								{
                                    string sMCPort = strNextServer;
                                    if (sMCurl.Contains(":"))
                                    {
                                        string[] str_arrMCPort = sMCurl.Trim().Split(':');
                                        sMCPort = str_arrMCPort[1];
                                    }

                                    Manager.WriteLog("Address - (" + sMCurl + ", " + sMCPort + ")");

                                    // Only ConnectToServer is used here, whatever the Manager
                                    // download flags say.
                                    bConnect = ConnectToServer(sMCurl, Convert.ToInt32(sMCPort));
									if (bConnect)
									{
										strTempServer = sMCurl;
										strNextServer = sMCPort;
										break;
									}
								}
							}
						}
						catch (Exception excp)
						{
                            Manager.WriteLog("Excp(DoLogin) - " + excp.Message, 0);
						}
					}

                    if (!bConnect)
                        bConnect = ConnectToServer(strTempServer, Convert.ToInt32(strNextServer));
                    if (bConnect)
                        Manager.WriteLog("Connected to server, Result: " + bConnect.ToString(), 0);
                    
                    if (!bConnect)
					{
                        //This will report the next server
                        strTempServer = CurrentServer(true);

						Manager.WriteLog("DL => 7 : " + strTempServer);

						// FtpError is read as it stands; this method does not refresh it from
						// sFtpError after a failed attempt.
						if (!string.IsNullOrEmpty(FtpError))
						{
							Manager.WriteLog("DL => FtpError - " + FtpError);

							if (FtpError.Substring(0, 3) == "530")
							{
								if (bPrompt)
								{
									if (bLoadCustom)
										strMsgTitle = getcultureText(langfile, "GarleVik", "Msg9", "Connection Failed");
									else
										strMsgTitle = "Connection Failed";
									MessageBox.Show(FtpError, strMsgTitle);
								}
								else
									AddStatus(FtpError);

								break;
							}

							if (!string.IsNullOrEmpty(strTempServer))
							{
                                Manager.WriteLog("DL => strTempServer - " + strTempServer);

								if (bLoadCustom)
								{
									strMsg = getcultureText(langfile, "GarleVik", "Msg4", "Failed to establish connection to the server, Error") + ": " + FtpError + "\n";
									strMsg = strMsg + getcultureText(langfile, "GarleVik", "Msg5", "Would you like to connect to the next configured server? ") + "\n\n";
									strMsg = strMsg + getcultureText(langfile, "GarleVik", "Msg6", "Select Yes to connect to the next configured server") + ", \n";
									strMsg = strMsg + getcultureText(langfile, "GarleVik", "Msg7", "Select No to try the connection again to the current server") + "\n";
									strMsg = strMsg + getcultureText(langfile, "GarleVik", "Msg8", "Select Cancel to stop connecting to the server");
								}
								else
								{									
									strMsg = "Failed to establish connection to the server, Error: " + FtpError + "\n";
									strMsg = strMsg + "Would you like to connect to the next configured server? \n\n";
									strMsg = strMsg + "Select Yes to connect to the next configured server, \n";
									strMsg = strMsg + "Select No to try the connection again to the current server\n";
									strMsg = strMsg + "Select Cancel to stop connecting to the server";
								}

								if (bPrompt)
								{
									if (bLoadCustom)
										strMsgTitle = getcultureText(langfile, "GarleVik", "Msg9", "Connection Failed");
									else
										strMsgTitle = "Connection Failed";
									
									DialogResult dlgResult = MessageBox.Show(strMsg, strMsgTitle, MessageBoxButtons.YesNoCancel);
									if (dlgResult == DialogResult.Yes)
										//Continues to try new value
										FailSafe = strTempServer;
									else if (dlgResult == DialogResult.Cancel)
									{
										Manager.bSReConnect = false;
										break;
									}
								}
								else
								{
									AddStatus(FtpError);
									FailSafe = strTempServer;
								}
							}
							else
							{
								if (bLoadCustom)
								{
									strMsg = getcultureText(langfile, "GarleVik", "Msg4", "Failed to establish connection to the server, Error") + ": " + FtpError + "\n";
									strMsg = strMsg + getcultureText(langfile, "GarleVik", "Msg10", "Would you like to try the connection again?") + "\n";
								}
								else
								{
									strMsg = "Failed to establish connection to the server, Error: " + FtpError + "\n";
									strMsg = strMsg + "Would you like to try the connection again? \n";
								}

								// Without a prompt, the used-up list only adds a status line. The
								// next failure's CurrentServer(true) moves the index from -1 back
								// to 0, so the walk starts over from the first entry.
								if (bPrompt)
								{
									if (bLoadCustom)
										strMsgTitle = getcultureText(langfile, "GarleVik", "Msg9", "Connection Failed");
									else
										strMsgTitle = "Connection Failed";

                                    //Administrator requested user id is Not defined on the server.
                                    //Verify the FTP user id and password
                                    if (MessageBox.Show(strMsg, strMsgTitle, MessageBoxButtons.YesNo) == DialogResult.No)
                                    {
                                        Manager.bSReConnect = false;
                                        break;
                                    }
								}
								else
									AddStatus(FtpError);
							}
						}
					}
				}

                Manager.WriteLog("DL => 8");
			}
            catch (Exception excp)
            {
                Manager.WriteLog("Excp(DoLogin) - " + excp.Message, 0);
            }


            if (bConnect)
            {
                Manager.WriteLog("DL => sConnected - " + CultureText.sConnected);
                AddStatus(CultureText.sConnected);
            }
            else
            {
                Manager.WriteLog("DL => s_NotConnected - " + CultureText.s_NotConnected);
                AddStatus(CultureText.s_NotConnected);
            }
            return bConnect;
		}

        /// <summary>
        /// Logs in through ftpClient with explicit USER/PASS/ACCT commands. Returns true only once
        /// the password or account step answered 230. Errors raised after that point, during PWD, SYST or the
        /// config download, still return true and are not logged.
        /// </summary>
        private bool Login(string strURL, int intPort, string sUser, string sPass, string sAcct)
        {
            string strLoginReply = "";
            string sCode = "";
            bool Conn = false;
            string commad = "";
            try
            {
                // The server, port and credentials are set on ftpClient, while the login itself is
                // sent below as raw commands; Account is set only for a non-empty sAcct.
                ftpClient.Server = strURL;
                ftpClient.ServerPort = intPort;
                ftpClient.Username = sUser;
                ftpClient.Password = sPass;

                Manager.WriteLog("L-1");

                if (!string.IsNullOrEmpty(sAcct))
                    ftpClient.Account = sAcct;

                Manager.WriteLog("L-2");

                commad = "USER";
                // SendCommandToServer returns null when sending throws, and getFtpCode turns a
                // null reply into a null code, which then fails the check below.
                strLoginReply = SendCommandToServer("USER " + sUser);

                Manager.WriteLog("L-2.1");

                sCode = getFtpCode(strLoginReply);

                Manager.WriteLog("L-2.2");

                // The login is a strict USER, PASS, ACCT sequence, and any reply code other than
                // the expected one ends it with false. Only a 230 counts as connected.
                if (sCode != "331")
                {
                    Manager.WriteLog("Server did not respond Properly, Response: " + strLoginReply, 0);
                    return false;
                }

                Manager.WriteLog("L-3");

                commad = "PASS";
                strLoginReply = SendCommandToServer("PASS " + sPass);

                Manager.WriteLog("L-3.1");

                sCode = getFtpCode(strLoginReply);

                Manager.WriteLog("L-3.2");

                // A 332 (account needed) after PASS is answered with ACCT. A server that answers
                // 230 directly has logged the user in without an account.
                if (sCode != "332" && sCode != "230")
                {
                    Manager.WriteLog("Server did not respond Properly, Response: " + strLoginReply, 0);
                    return false;
                }

                Manager.WriteLog("L-4");

                commad = "ACCT";
                // Without a 332 reply the ACCT step is skipped, and the 230 from PASS is checked
                // below.
                if (sCode == "332")
                {
                    strLoginReply = SendCommandToServer("ACCT " + sAcct);

                    Manager.WriteLog("L-4.1");

                    sCode = getFtpCode(strLoginReply);
                }

                Manager.WriteLog("L-4.2");

                if (sCode != "230")
                {
                    // A 530 reply gets a log line that points at the username, password and
                    // account group, and other codes get the generic message; both return false.
                    if (sCode == "530")
                    {
                        Manager.WriteLog("Please Check the Username, Password and Account Group. Response: " + strLoginReply, 0);
                        return false;
                    }
                    Manager.WriteLog("Server did not respond Properly, Response: " + strLoginReply, 0);
                    return false;
                }
                // From this point the method returns true. The PWD and SYST replies are read into
                // strLoginReply but never checked.
                Conn = true;

                Manager.WriteLog("L-5");

                strLoginReply = ftpClient.SendCommand("PWD");
                Manager.WriteLog("L-5.1");
                strLoginReply = ftpClient.SendCommand("SYST");
                Manager.WriteLog("L-5.2");

                // When bFirstTimeDoLogin is set, restoreconfig.ini is downloaded into the folder
                // in Preferences.TempPath, with both size arguments 0 and an empty subfolder.
                if (bFirstTimeDoLogin)
                    DownloadFile_RestoreConfigini("", "restoreconfig.ini", Manager.AppendBS(Preferences.TempPath) + "restoreconfig.ini", 0, 0, "");

                Manager.WriteLog("L-6");
            }
            catch (Exception excp)
            {
                if (!Conn)
                    Manager.WriteLog("Excp(Login) - " + excp.Message.ToString(), 0);
            }

            return Conn;
        }

        /// <summary>
        /// Returns the raw reply from ftpClient.SendCommand, or null when sending throws; the
        /// exception is not logged.
        /// </summary>
        private string SendCommandToServer(string strCommand)
        {
            string sRetStr = null;

            try
            {
                sRetStr = ftpClient.SendCommand(strCommand);
            }
            catch (Exception)
            {
                sRetStr = null;
            }
            return sRetStr;
        }

        private string getFtpCode(string sReply)
        {
            string sRetStr = null;

            try
            {
                // A null reply gives a null code without any log line.
                if (!(sReply == null))
                {
                    // Replies that begin with a carriage return carry the code after the line
                    // break, so "\r\n226..." style text is read from index 2. A reply shorter than
                    // the code throws, and null is returned.
                    if (sReply.StartsWith("\r"))
                    {
                        sRetStr = sReply.Substring(2, 3);
                    }
                    else
                    {
                        // Any other reply gives its first three characters, so "331 Password
                        // required" gives "331".
                        sRetStr = sReply.Substring(0, 3);
                    }
                }
            }
            catch (Exception e)
            {
                Manager.WriteLog("Error in reading FTP reply string, Reply: " + sReply + ", Error:" + e.Message, 0);
                sRetStr = null;
            }

            return sRetStr;
        }

        //================================================================================================================

        /// <summary>
        /// Returns the current FTP server for the failsafe method
        /// </summary>
        private string CurrentServer(bool bFailsafe)
        {
            string strTemp = null;

            try
            {
                // An empty strFTPURL returns null and leaves the index, list and count unchanged.
                if (!string.IsNullOrEmpty(strFTPURL))
                {
                    Manager.WriteLog("CurrentServer() --> bFailsafe : " + bFailsafe.ToString(), 3);
                    Manager.WriteLog("CurrentServer() --> strFTPURL : " + strFTPURL.ToString(), 3);

                    // With the index at 0 and no advance requested, the list is split again from
                    // strFTPURL and its length becomes the count. This is how DoLogin restarts the
                    // walk after setting miFailsafeIX to 0.
                    if (miFailsafeIX == 0 && !bFailsafe)
                    {
                        mIPArray = strFTPURL.Split(';');
                        miFailsafeCount = mIPArray.Length;

                        if (strFTPURL.IndexOf(";") > 0)
                            strTemp = mIPArray.GetValue(miFailsafeIX).ToString();
                        else
                            strTemp = strFTPURL;
                    }
                    else if (bFailsafe)
                    {
                        // Worked example: with strFTPURL "a;b;c", CurrentServer(false) gives "a",
                        // then CurrentServer(true) gives "b", then "c", then null with the index
                        // at -1, and one more call with true moves the index to 0 and gives "a"
                        // again. A single entry with no ';' gives null on the first advance.
                        miFailsafeIX++;
                        if (miFailsafeIX >= miFailsafeCount)
                        {
                            miFailsafeIX = -1;
                            strTemp = null;
                        }
                        else
                            strTemp = mIPArray.GetValue(miFailsafeIX).ToString();
                    }
                    else
                        strTemp = mIPArray.GetValue(miFailsafeIX).ToString();
                }
            }
            catch (Exception excp)
            {
                // Reached when the current entry is read with the index at -1, since GetValue(-1)
                // throws; the error is logged and null is returned.
                Manager.WriteLog("Excp(CurrentServer) - " + excp.Message, 0);
            }
            return strTemp;
        }

        #endregion
    }
}
