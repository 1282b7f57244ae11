/*
 * Connects an FTP client to the backup server with retries, logs in, and later closes the
 * connection or asks it for a remote file's size. Session_ConnectHSFTP copies the configured
 * server, user, password, account and port into shared fields. It then loops: split the address
 * into host and port, wait a delay that depends on restore mode and the failure count, call
 * ConnectToServer, and switch to the address from CurrentServer(true) after a failure.
 * Session_ConnectToServer reads those shared fields and connects. It maps error reply codes into
 * the quota-error fields and, in versioned account mode, encrypts the credentials with a key taken
 * from the welcome reply or generated locally before calling Session_Login.
 * Session_VerifyServer_Old reconnects through Session_ConnectHSFTP when needed. Verbose logging
 * throughout is on only when strNpLog is "True" or "Trans".
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Text;
using System.Threading;
using Dart.Ftp;
using RBSysLibNet82;
using System.Xml.XPath;
using Xceed.Zip;
using Xceed.FileSystem;
using Xceed.Compression;
using System.Diagnostics;
using System.Security.Cryptography;
using IOFile = Delimon.Win32.IO.File;
using IODirectory = Delimon.Win32.IO.Directory;
using System.Data.SqlClient;
using System.Net;

namespace VelreVel
{
    public partial class SessionTransferLibrary
    {
        #region SessionTransfer_class

        /// <summary>
        /// Connect to HotSite Server
        /// </summary>
        /// <param name="frmConnectMod">#Temp. Param.</param>
        /// <returns>True / False</returns>
        /// <seealso cref="Session_ConnectToServer"/>
        public bool Session_ConnectHSFTP(Ftp ftp, string frmConnectMod = "")
        {
            // When a log folder is configured, Transfer.log inside it becomes the log target;
            // otherwise strLog keeps whatever value it already had.
            if (ST_LOGFolder != null && ST_LOGFolder != "")
            { 
                strLog = ST_LOGFolder + "\\Transfer.log";
            }
            // OriTransferStatus is reset on every call, before the connection state or any setting
            // is examined.
            OriTransferStatus = "";
            
            // bresult stays false on the cancel, empty-URL and exception paths; it becomes true
            // only when the client is already connected or an attempt inside the loop succeeds.
            bool bresult = false;
            string strURLParts = null;
            string strPortParts = null;          

            try
            {
                WriteLogFile("Session_ConnectHSFTP() --> frmConnectMod : " + frmConnectMod);
            
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("Session_ConnectHSFTP() --> ftp.Connected : " + ftp.Connected.ToString());
                }
                
                // An existing connection is reused as is: no settings are read, no delay or login
                // happens, and the method reports success.
                if (ftp.Connected)
                {
                    bresult = true;
                }
                else
                {
                    // A cancel requested before the first attempt ends the call with false without
                    // touching the connection settings or the status fields.
                    if (BackupProgressStatus == "Cancel")
                    { 
                        bresult = false;
                    }
                    else
                    { 
                        // With no server URL configured there is nothing to dial, so the call
                        // returns false without any attempt.
                        if (serverURL == null || serverURL == "")
                        {
                            bresult = false;
                        }
                        else
                        {
                            // The trimmed values are written back to the fields. The copies in
                            // sUsername, sPassword, sAccount and strFTPPort are what
                            // Session_ConnectToServer reads when it builds the login, so they must
                            // be set before any attempt in the loop below.
                            serverURL = serverURL.Trim();
                            Username = Username.Trim();
                            Password = Password.Trim();
                            bool bOKToRun = false;
                            sUsername = Username;
                            sPassword = Password;
                            sAccount = AccountGroup;
                            strFTPPort = ServerPort;

                            // With the override on, the plain server URL is used. Otherwise
                            // ";hotsite-" followed by ST_AltSerialNo, strNewHotsiteURL and
                            // strHotsiteURL is appended in that order. strFTPURL is not read again
                            // in this method.
                            if (ST_OverrideHS)
                            {
                                strFTPURL = serverURL;
                            }
                            else
                            {
                                strFTPURL = serverURL + ";hotsite-" + ST_AltSerialNo + strNewHotsiteURL + strHotsiteURL;                             
                            }
                            
                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("Calling Session_ConnectHSFTP().");
                                WriteLogFile("Session_ConnectHSFTP() --> serverURL : " + serverURL);
                                WriteLogFile("Session_ConnectHSFTP() --> ServerPort : " + ServerPort);
                                WriteLogFile("Session_ConnectHSFTP() --> Username : " + Username);
                                // The password itself is not written here or in the catch block;
                                // only asterisks go to the log.
                                WriteLogFile("Session_ConnectHSFTP() --> Password : ********");
                                WriteLogFile("Session_ConnectHSFTP() --> AccountGroup : " + AccountGroup);
                            }
                                                       
                            string sServerPort = null;
                            string strFTPParts = null;
                            string[] FTPArr;

                            bool bOverWrite = false;
                            // miFailsafeIX restarts at 0 at the beginning of each connect cycle.
                            miFailsafeIX = 0;

                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("Connecting to server...");
                            }

                            // ST_AttemptWindow holds the start time of this connect cycle as text,
                            // and ST_ServerStatus holds a status line. Both are cleared at the end
                            // of the try block once the cycle finishes.
                            ST_AttemptWindow = System.DateTime.Now.ToString();
                            ST_ServerStatus = "Connecting to server...";
                            WriteLogFile("Trying to Connect to " + ST_ProductName + " server...", 2, 0);
                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("Session_ConnectHSFTP(). => ST_ServerStatus : " + ST_ServerStatus);
                            }
                            
                            // CurrentServer(false) supplies the first address to try. After each
                            // failed attempt, CurrentServer(true) is asked again, and a non-null
                            // result replaces strURL for the next pass.
                            string strURL = CurrentServer(false);
                            
                            // The loop ends on success, on a cancel, on an error text starting
                            // with "530", or when CurrentServer(true) yields null while bOverWrite
                            // is set. Any other failure leads to another delay and another attempt
                            // at the same or a new address.
                            while (!bresult)
                            {
                                WriteLogFile("Session_ConnectHSFTP() --> While Begin()", 3);

                                if (strURL != null && strURL != "")
                                {
                                    // An address with a colon after its first character is split
                                    // into host and port, e.g. "srv:2121" gives host "srv" and
                                    // port "2121". A colon at index 0 does not count, and the
                                    // whole text is then used as the host with the configured
                                    // port.
                                    if (strURL.IndexOf(":") > 0)
                                    {
                                        strFTPParts = strURL;
                                        FTPArr = strFTPParts.Split(':');

                                        if (FTPArr.Length != 0)
                                        {
                                            strURLParts = FTPArr.GetValue(0).ToString();
                                            strPortParts = FTPArr.GetValue(1).ToString();
                                        }
                                    }
                                    else
                                    {
                                        // Without a port in the address, the configured
                                        // ServerPort, copied into strFTPPort above, is used.
                                        sServerPort = strFTPPort;
                                        strURLParts = strURL;
                                        strPortParts = sServerPort;
                                    }
                                }
                                else
                                { 
                                    // An empty or null address is passed on unchanged together
                                    // with the configured port.
                                    sServerPort = strFTPPort;
                                    strURLParts = strURL;
                                    strPortParts = sServerPort;
                                }
                                
                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("Session_ConnectHSFTP() --> strURL : " + strURLParts);
                                    WriteLogFile("Session_ConnectHSFTP --> Connecting to Server, Address : " + strURLParts + " ,Port : " + strPortParts);
                                }

                                // The cancel check runs on every pass before the delay. A cancel
                                // during retries marks the transfer status "Completed" and sets
                                // TransCompleted, then leaves the loop with false.
                                if (BackupProgressStatus == "Cancel")
                                {
                                    bresult = false;
                                    ST_TransferStatus = "Completed";
                                    WriteLogFile("Transfer completed : TransCompleted 1 ", 1, 1);
                                    TransCompleted = true;
                                    break;
                                }
                               
                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("Session_ConnectHSFTP() --> IsRestore : " + IsRestore.ToString());
                                    WriteLogFile("Session_ConnectHSFTP() --> intRestoreConnCNT : " + intRestoreConnCNT);
                                }

                                // Every attempt, including the first, is preceded by a delay.
                                // Outside restore mode the loop sleeps 500 ms sixty times, 30
                                // seconds in all: adTimerIX reaches 60 on the sixtieth pass and
                                // the loop exits.
                                if (!IsRestore)
                                {
                                    bool bExit = true;
                                    int adTimerIX = 0;

                                    while (bExit)
                                    {
                                        Thread.Sleep(500);
                                        adTimerIX++;

                                        if (adTimerIX < 60)
                                        {
                                            bExit = true;
                                        }
                                        else
                                        {
                                            bExit = false;
                                        }

                                        if (!bExit)
                                        {
                                            break;
                                        }
                                    }
                                }
                                else
                                {                                  
                                    // In restore mode the delay grows with the number of failed
                                    // attempts. intRestoreConnCNT is capped at 6, and
                                    // DelaySeconds(1) runs intRestoreConnCNT * 5 times: one
                                    // earlier failure gives 5 calls, and six or more give 30.
                                    if (intRestoreConnCNT > 0)
                                    {
                                        // The cap is stored back into the field. A later failure
                                        // can raise it to 7, which the next pass caps to 6 again.
                                        if (intRestoreConnCNT > 6)
                                            intRestoreConnCNT = 6;

                                        bool bExit = true;
                                        int adTimerIX = 0;

                                        while (bExit)
                                        {
                                            DelaySeconds(1);
                                            adTimerIX++;

                                            if (adTimerIX < (intRestoreConnCNT * 5))
                                            {
                                                bExit = true;
                                            }
                                            else
                                            {
                                                bExit = false;
                                            }

                                            if (!bExit)
                                            {
                                                break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A restore with no failed attempts yet waits only three
                                        // 500 ms sleeps, 1.5 seconds in total.
                                        // Application.DoEvents runs between them, so queued window
                                        // messages are processed during the wait.
                                        Thread.Sleep(500);
                                        Application.DoEvents();
                                        Thread.Sleep(500);
                                        Application.DoEvents();
                                        Thread.Sleep(500);
                                    }
                                }
                                
                                // Convert.ToInt32 throws when the port text is not a number. That
                                // exception reaches the outer catch and ends the call with false
                                // instead of retrying.
                                bresult = ConnectToServer(strURLParts, Convert.ToInt32(strPortParts), ref bOKToRun);

                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("Session_ConnectHSFTP() --> Connected to server, Result : " + bresult.ToString());
                                }

                                if (bresult)
                                WriteLogFile("Session_ConnectHSFTP() --> Connected to server.", 0, 0);
                                
                                if (!bresult)
                                {
                                    // Each failure raises intRestoreConnCNT, which lengthens the
                                    // restore-mode delay on the next pass; a success resets it to
                                    // 0 after the loop.
                                    intRestoreConnCNT++;

                                    // CurrentServer(true) is called on every failure. Its result
                                    // is logged along with sFTPError, the shared error text left
                                    // by the failed attempt.
                                    String strTempServer = CurrentServer(true);

                                    WriteLogFile("Session_ConnectHSFTP() --> strTempServer : " + strTempServer, 3, 1);
                                    WriteLogFile("Session_ConnectHSFTP() --> sFTPError : " + sFTPError, 3, 1);

                                    // An error text beginning with "530", the FTP "not logged in"
                                    // reply, stops the retries at once instead of moving to
                                    // another address.
                                    if (sFTPError.Substring(0, 3) == "530")
                                    {
                                        if (strNpLog == "True" || strNpLog == "Trans")
                                        {
                                            WriteLogFile("Session_ConnectHSFTP() --> sFTPError : " + sFTPError.ToString());
                                        }

                                        WriteLogFile("Session_ConnectHSFTP() --> FTP Error : 530... break()." + sFTPError, 3, 1);
                                        break;
                                    }
                                    else
                                    {
                                        // A non-null alternative address replaces strURL when
                                        // bOverWrite is false. With bOverWrite set, the failure is
                                        // only logged and the same address is tried again after
                                        // the next delay.
                                        if (strTempServer != null)
                                        {
                                            if (bOverWrite)
                                            {
                                                if (strNpLog == "True" || strNpLog == "Trans")
                                                {
                                                    WriteLogFile("Session_ConnectHSFTP() --> Failed to establish connection to the server, Error: " + sFTPError.ToString());
                                                }
                                            }
                                            else
                                            {
                                                strURL = strTempServer;

                                                if (strNpLog == "True" || strNpLog == "Trans")
                                                {
                                                    WriteLogFile("Session_ConnectHSFTP() --> Failed to establish connection to the server, Error: " + sFTPError.ToString());
                                                    WriteLogFile("Session_ConnectHSFTP() --> strTempServer : " + strTempServer.ToString());
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // With no alternative address, bOverWrite decides
                                            // between two outcomes. If set, the loop ends with
                                            // false; otherwise the same address is retried after
                                            // the next delay.
                                            if (bOverWrite)
                                            {
                                                WriteLogFile("Session_ConnectHSFTP() --> Failed to establish connection to the server, Error: " + sFTPError.ToString());
                                                WriteLogFile("Session_ConnectHSFTP() --> break().", 3, 1);
                                                break;
                                            }
                                            else
                                            {
                                                if (strNpLog == "True" || strNpLog == "Trans")
                                                {
                                                    WriteLogFile("Session_ConnectHSFTP() --> Failed to establish connection to the server, Error: " + sFTPError.ToString());
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // After success the restore failure counter restarts at 0. The success
                            // message names the HotSite server when ST_ServerURL contains
                            // "hotsite", or the product name and ST_ServerURL otherwise.
                            if (bresult)
                            {
                                intRestoreConnCNT = 0;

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
                                    WriteLogFile("Session_ConnectHSFTP(). Connected to server.");
                                    WriteLogFile("Session_ConnectHSFTP(). Connected to server.", 0, 0);
                                }
                            }
                            else
                            {
                                bresult = false;
                                // A failed cycle ends with this single line; the reasons are in
                                // the earlier per-attempt sFTPError entries.
                                WriteLogFile("Session_ConnectHSFTP(). Failed to connect to server.");
                            }
                        }
                    }
                }

                // These status fields are cleared on every path that finishes the try block,
                // including the already-connected, cancelled and no-URL cases that never set them.
                ST_AttemptWindow = "";
                ST_ServerStatus = "";

                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("Session_ConnectHSFTP(). => ST_ServerStatus : " + ST_ServerStatus);
                }
            }
            catch (System.Exception ex)
            {
                // Any exception in the cycle, such as a non-numeric port or a failure inside a
                // called method, ends the call with false. The connection settings are then logged
                // with the password masked.
                bresult = false;
                WriteLogFile("Excp(Session_ConnectHSFTP()). Ex : " + ex.Message.ToString(), 3, 1);

                WriteLogFile("Session_ConnectHSFTP() --> serverURL : " + serverURL);
                WriteLogFile("Session_ConnectHSFTP() --> ServerPort : " + ServerPort);
                WriteLogFile("Session_ConnectHSFTP() --> Username : " + Username);
                WriteLogFile("Session_ConnectHSFTP() --> Password : ********");
                WriteLogFile("Session_ConnectHSFTP() --> AccountGroup : " + AccountGroup);
            }

            return bresult;
        }

		/// <summary>
		/// Logout the FTP connection
		/// </summary>
		/// <returns>True / False</returns>
        public bool Session_Logout(Ftp ftp)
        {
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling Session_Logout().");
            }

            try
            {
                // Only an open connection is closed. When the client is not connected, the method
                // still returns true.
                if (ftp.Connected)
                {
                    WriteLogFile("Calling Session_Logout() Begin", 3, 1);
                    ftp.Close();
                    WriteLogFile("Calling Session_Logout() End", 3, 1);
                }
                return true;
            }
            catch (Exception _ex)
            {
                // An exception from Close is logged and reported as false to the caller.
                WriteLogFile("Excp(Session_Logout()). Ex -- " + _ex.Message.ToString());
                return false;
            }
        }

		/// <summary>
		/// Disconnect from FTP Server
		/// </summary>
		/// <returns>True / False</returns>
         public bool Session_DisConnectFTP(Ftp ftp)
        {
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling Session_DisConnectFTP().");
            }

            bool bresult = false;
            try
            {
                // Session_Logout's own true/false result is not used. bresult is true whenever
                // that call returns, and false only when an exception escapes it.
                Session_Logout(ftp);
                bresult = true;
            }
            catch (System.Exception ex)
            {
                bresult = false;
                WriteLogFile("Excp(Session_DisConnectFTP()). Ex : " + ex.Message.ToString());
            }
            return bresult;
        }

		/// <summary>
		/// Verify whether client is connect to server
		/// </summary>
		/// <param name="sFileName">Name of zip file to be sent to server</param>
		/// <param name="PrepSize">Length value displayed on client GUI</param>
		/// <returns>Actual Size of zip file</returns>
		/// <seealso cref="Session_ConnectToServer"/>
		private long Session_VerifyServer_Old(Ftp ftp, string sFileName, long PrepSize)
		{
			// The local variable shares the method's name and carries the size to return. It stays
			// 0 when the size cannot be obtained or reconnecting fails.
			long Session_VerifyServer_Old = 0L;
			// The loop repeats only through the continue in the catch block; every other path
			// reaches a break after one pass.
			while (true)
			{
				try
				{
				    if (strNpLog == "True" || strNpLog == "Trans")
				    {
				        WriteLogFile("Calling Session_VerifyServer().");
				        WriteLogFile("Session_VerifyServer(). --> sFileName : " + sFileName);
				    }
				    Response val = null;
				    if (ftp.Connected)
				    {
				        // A non-zero GetSize result is used directly. A zero result triggers a raw
				        // SIZE command, and a 213 reply (FTP file status) has its text parsed as
				        // the byte count, e.g. text "1048576" gives 1048576. Non-numeric text
				        // throws and is handled by the catch below.
				        Session_VerifyServer_Old = ftp.GetSize(sFileName);
				        if (Session_VerifyServer_Old == 0)
				        {
				            val = ftp.Send("SIZE " + sFileName);
				            if (val != null && val.Code == 213)
				            {
				                Session_VerifyServer_Old = Convert.ToInt64(val.Text);
				            }
				        }
				    }
				    else
				    {
				        // A dropped connection is re-established through Session_ConnectHSFTP,
				        // including its retry delays, before the same size query. If reconnecting
				        // fails, the result stays 0.
				        if (Session_ConnectHSFTP(ftp, "Session_VerifyServer"))
				        {
                            Session_VerifyServer_Old = ftp.GetSize(sFileName);
                            if (Session_VerifyServer_Old == 0)
                            {
                                val = ftp.Send("SIZE " + sFileName);
                                if (val != null && val.Code == 213)
                                {
                                    Session_VerifyServer_Old = Convert.ToInt64(val.Text);
                                }
                            }
				        }
				    }
				    break;
				}
				catch (Exception ex)
				{
					// An exception whose message mentions "227 Entering Passive Mode" is retried
					// after one second, with no limit on the number of retries. Any other
					// exception yields 0 and is logged with the file name.
					if (ex.Message.ToString().Contains("227 Entering Passive Mode"))
					{
						Thread.Sleep(1000);
						continue;
					}
					Session_VerifyServer_Old = 0;
					string exception = ex.Message;
					WriteLogFile("Excp(Session_VerifyServer()). -- Ex : " + exception);
				    WriteLogFile("Session_VerifyServer(). --> sFileName : " + sFileName);
				}
				break;
			}
			return Session_VerifyServer_Old;
		}

		/// <summary>
		/// Connect client to Server
		/// </summary>
		/// <param name="strURL">Server URL</param>
		/// <param name="intPort">Server Port</param>
		/// <returns>True / False</returns>
		/// <seealso cref="Session_ConnectHSFTP"/>
         public bool Session_ConnectToServer(Ftp ftp, string strURL, int intPort, ref bool bOKToRun)
         {
             if (strNpLog == "True" || strNpLog == "Trans")
             {
                 WriteLogFile("Calling Session_ConnectToServer().");
             }

             string[] strPSplit;
             String sUser;
             String sPwd;
             long encrypKey;
             long orgEncrypKey;

             bool bresult = false;

             string sEncryptedName = null;
             string sEncryptedPass = null;
             string strEndChars = null;
             string strWelcMess = null;
             string strVal = null;
             string strPosKey = null;
             
             // The version sent inside the login name and lngLogSize are refreshed from Version
             // and ST_LogSize on every call.
             strVersion = Version;
             lngLogSize = ST_LogSize;
             Response transfer_response = null;

             string gTokenString = "";

             try
             {
                 // The optional token is read from BackupSetUp.ini in the MDBPath folder, section
                 // "NGClient", key "Token". Any exception while reading it leaves the token empty,
                 // which changes the suffix appended to the login name below.
                 INIFile ini_nGtoken = new INIFile(AppendBS(MDBPath) + "BackupSetUp.ini");
                 gTokenString = ini_nGtoken.IniReadValue("NGClient", "Token");
             }
             catch (Exception e)
             {
                 gTokenString = "";
             }

             if (strNpLog == "True" || strNpLog == "Trans")
             {
                 WriteLogFile("Session_ConnectToServer(). --> gTokenString : " + gTokenString.ToString());
             }

             // An already connected client gives true at once, without logging in again or
             // changing intConnectAttempt.
             if (ftp.Connected)
             {
                 bresult = true;
             }
             else
             {
                 // intConnectAttempt counts consecutive attempts. It is reset to 0 after a
                 // successful login, and the catch block uses it to space out log lines.
                 intConnectAttempt++;

                 if (strNpLog == "True" || strNpLog == "Trans")
                 {
                     WriteLogFile("Session_ConnectToServer(). --> gbUseAccount : " + gbUseAccount.ToString());
                     WriteLogFile("Session_ConnectToServer(). --> mbLoginSendVersion : " + mbLoginSendVersion.ToString());
                     WriteLogFile("Session_ConnectToServer(). --> gbSecuredLogin : " + gbSecuredLogin.ToString());
                     WriteLogFile("Session_ConnectToServer(). --> sUsername : " + sUsername.ToString());
                     WriteLogFile("Session_ConnectToServer(). --> strURL : " + strURL.ToString());
                     WriteLogFile("Session_ConnectToServer(). --> intPort : " + intPort.ToString());
                     WriteLogFile("Session_ConnectToServer(). --> gbForcePassive : " + gbForcePassive.ToString());
                     WriteLogFile("Session_ConnectToServer(). --> sAccount : " + sAccount.ToString());
                     WriteLogFile("Session_ConnectToServer(). --> AltSerialNo : " + ST_AltSerialNo.ToString());
                     WriteLogFile("Session_ConnectToServer(). --> HotSite Override : " + ST_OverrideHS.ToString());
                 }

                 try
                 {
                     // There are three login modes: account login with the version in the name,
                     // account login without it, and plain login after closing the client. Only
                     // the first calls Connect in this method and derives keys from the welcome
                     // reply.
                     if (gbUseAccount)
                     {
                         if (mbLoginSendVersion)
                         {
                             // Example: user "u1", version "8.2", ST_AltSerialNo "A7" and
                             // ST_LoginRcdID "15" give "A7$$$u1$V.8.2[15]". A blank alternate
                             // serial or record ID drops its part.
                             sUser = sUsername.Trim() + "$V." + strVersion;

                             if (ST_AltSerialNo.Trim() != "")
                             {
                                 sUser = ST_AltSerialNo + "$$$" + sUser;
                             }
                             if (ST_LoginRcdID.Trim() != "")
                             {
                                 sUser = sUser + "[" + ST_LoginRcdID.Trim() + "]";
                             }

                             if (strNpLog == "True" || strNpLog == "Trans")
                             {
                                 WriteLogFile("Session_ConnectToServer(). --> sFinalLogin : " + sUser.ToString());
                             }
                             // Both branches trim the password; the secured branch also trims the
                             // finished login name.
                             if (gbSecuredLogin)
                             {
                                 sPwd = sPassword.Trim();
                                 sUser = sUser.Trim();
                             }
                             else
                             {
                                 sPwd = sPassword.Trim();
                             }
                             // strEndChars is the two-character marker "ÿÿ" that is looked for in
                             // the welcome reply. The text after its last occurrence holds the
                             // numeric key.
                             strEndChars = 'ÿ'.ToString();
                             strEndChars += "ÿ";

                             if (strNpLog == "True" || strNpLog == "Trans")
                             {
                                 WriteLogFile("Session_ConnectToServer(). --> strEndChars : " + strEndChars.ToString());
                             }

                             try
                             {
                                 // Each handler is detached before it is attached, so repeated
                                 // connect calls on the same client object do not add it twice.
                                 // Any exception here is swallowed and the connect goes ahead.
                                 ftp.Progress -= new EventHandler<ProgressEventArgs>(ftp_Progress);
                                 ftp.Error -= new EventHandler<Dart.Ftp.ErrorEventArgs>(ftp_Error);
                                 ftp.Connection.StateChanged -= new EventHandler(ftp_Connection_StateChanged);
                                 ftp.Connection.Log -= new EventHandler<DataEventArgs>(ftp_ControlConnection_Log);
                                 ftp.Progress += new EventHandler<ProgressEventArgs>(ftp_Progress);
                                 ftp.Error += new EventHandler<Dart.Ftp.ErrorEventArgs>(ftp_Error);
                                 ftp.Connection.StateChanged += new EventHandler(ftp_Connection_StateChanged);
                                 ftp.Connection.Log += new EventHandler<DataEventArgs>(ftp_ControlConnection_Log);
                             }
                             catch (Exception e)
                             { 
                             }
                             
                             // The endpoint is stored on the session, and host and port are copied
                             // to sSession_URL and sSession_Port before connecting. Connect
                             // receives the host name taken from that endpoint.
                             ftp.Session.RemoteEndPoint = new Dart.Ftp.IPEndPoint(strURL, intPort);
                             sSession_URL = strURL;
                             sSession_Port = intPort.ToString();

                             Response response = ftp.Connect(ftp.Session.RemoteEndPoint.HostNameOrAddress);

                             // Only a 220 reply (FTP service ready) yields a welcome text. With
                             // any other code strWelcMess stays null, and the key parsing below is
                             // skipped in favour of a login with the built name as is.
                             if (response.Code == 220)
                                 strWelcMess = response.Text;

                             // These reply codes fill ST_ServerQuotaError,
                             // ST_ServerQuotaErrdisplay (the one that can come from the culture
                             // file) and TC_ServerQuotaError; for 530, only TC_ServerQuotaError
                             // gets text and the other two are cleared. The method does not return
                             // here and goes on to the welcome and login handling below.
                             if (response.Code == 334 || response.Code == 530 || response.Code == 531
                                 || response.Code == 532 || response.Code == 536 || response.Code == 538)
                             {
                                 ini_Culture = new INIFile(sCulturePath);
                                 // Without a culture file path, fixed English texts are used.
                                 // Culture texts are read only when sCulture is not "English US":
                                 // section "frmZalroVel", keys ST_ServerQuotaError1 to 4, for
                                 // codes 531, 536, 538 and 334, each with the English text as
                                 // default. 530 and 532 stay English.
                                 if ((ini_Culture.path == null || string.IsNullOrEmpty(sCulturePath)))
                                 {
                                     if (response.Code == 530)
                                     {
                                         TC_ServerQuotaError = "530 Login incorrect.";
                                         ST_ServerQuotaError = "";
                                         ST_ServerQuotaErrdisplay = "";
                                     }
                                     else if (response.Code == 531)
                                     {
                                         ST_ServerQuotaError = "531 Account Suspended.";
                                         ST_ServerQuotaErrdisplay = "531 Account Suspended.";
                                         TC_ServerQuotaError = "531 Account Suspended.";
                                     }
                                     else if (response.Code == 532)
                                     {
                                         ST_ServerQuotaError = "532 User Deleted.";
                                         ST_ServerQuotaErrdisplay = "532 User Deleted.";
                                         TC_ServerQuotaError = "532 User Deleted.";
                                     }
                                     else if (response.Code == 536)
                                     {
                                         ST_ServerQuotaError = "536 Quota Exceeded.";
                                         ST_ServerQuotaErrdisplay = "536 Quota Exceeded.";
                                         TC_ServerQuotaError = "536 Quota Exceeded.";
                                     }
                                     else if (response.Code == 538)
                                     {
                                         ST_ServerQuotaError = "538 User Quota Exceeded.";
                                         ST_ServerQuotaErrdisplay = "538 User Quota Exceeded.";
                                         TC_ServerQuotaError = "538 User Quota Exceeded.";
                                     }
                                     else if (response.Code == 334)
                                     {
                                         ST_ServerQuotaError = "334 Trial Expired.";
                                         ST_ServerQuotaErrdisplay = "334 Trial Expired.";
                                         TC_ServerQuotaError = "334 Trial Expired.";
                                     }
                                 }
                                 else
                                 {
                                     if (sCulture != "English US")
                                     {
                                         if (response.Code == 530)
                                         {
                                             TC_ServerQuotaError = "530 Login incorrect.";
                                             ST_ServerQuotaError = "";
                                             ST_ServerQuotaErrdisplay = "";
                                         }
                                         else if (response.Code == 531)
                                         {
                                             ST_ServerQuotaError = "531 Account Suspended.";
                                             ST_ServerQuotaErrdisplay = ini_Culture.IniReadValue("frmZalroVel", "ST_ServerQuotaError1", "531 Account Suspended.");
                                             TC_ServerQuotaError = "531 Account Suspended.";
                                         }
                                         else if (response.Code == 532)
                                         {
                                             ST_ServerQuotaError = "532 User Deleted.";
                                             ST_ServerQuotaErrdisplay = "532 User Deleted.";
                                             TC_ServerQuotaError = "532 User Deleted.";
                                         }
                                         else if (response.Code == 536)
                                         {
                                             ST_ServerQuotaError = "536 Quota Exceeded.";
                                             ST_ServerQuotaErrdisplay = ini_Culture.IniReadValue("frmZalroVel", "ST_ServerQuotaError2", "536 Quota Exceeded.");
                                             TC_ServerQuotaError = "536 Quota Exceeded.";
                                         }
                                         else if (response.Code == 538)
                                         {
                                             ST_ServerQuotaError = "538 User Quota Exceeded.";
                                             ST_ServerQuotaErrdisplay = ini_Culture.IniReadValue("frmZalroVel", "ST_ServerQuotaError3", "538 User Quota Exceeded.");
                                             TC_ServerQuotaError = "538 User Quota Exceeded.";
                                         }
                                         else if (response.Code == 334)
                                         {
                                             ST_ServerQuotaError = "334 Trial Expired.";
                                             ST_ServerQuotaErrdisplay = ini_Culture.IniReadValue("frmZalroVel", "ST_ServerQuotaError4", "334 Trial Expired.");
                                             TC_ServerQuotaError = "334 Trial Expired.";
                                         }
                                     }
                                     else
                                     {
                                         if (response.Code == 530)
                                         {
                                             TC_ServerQuotaError = "530 Login incorrect.";
                                             ST_ServerQuotaError = "";
                                             ST_ServerQuotaErrdisplay = "";
                                         }
                                         else if (response.Code == 531)
                                         {
                                             ST_ServerQuotaError = "531 Account Suspended.";
                                             ST_ServerQuotaErrdisplay = "531 Account Suspended.";
                                             TC_ServerQuotaError = "531 Account Suspended.";
                                         }
                                         else if (response.Code == 532)
                                         {
                                             ST_ServerQuotaError = "532 User Deleted.";
                                             ST_ServerQuotaErrdisplay = "532 User Deleted.";
                                             TC_ServerQuotaError = "532 User Deleted.";
                                         }
                                         else if (response.Code == 536)
                                         {
                                             ST_ServerQuotaError = "536 Quota Exceeded.";
                                             ST_ServerQuotaErrdisplay = "536 Quota Exceeded.";
                                             TC_ServerQuotaError = "536 Quota Exceeded.";
                                         }
                                         else if (response.Code == 538)
                                         {
                                             ST_ServerQuotaError = "538 User Quota Exceeded.";
                                             ST_ServerQuotaErrdisplay = "538 User Quota Exceeded.";
                                             TC_ServerQuotaError = "538 User Quota Exceeded.";
                                         }
                                         else if (response.Code == 334)
                                         {
                                             ST_ServerQuotaError = "334 Trial Expired.";
                                             ST_ServerQuotaErrdisplay = "334 Trial Expired.";
                                             TC_ServerQuotaError = "334 Trial Expired.";
                                         }
                                     }
                                 }
                             }
                             else
                             {
                                 // Any other reply code clears only ST_ServerQuotaError;
                                 // ST_ServerQuotaErrdisplay and TC_ServerQuotaError keep their
                                 // earlier values.
                                 ST_ServerQuotaError = "";
                             }

                             if (strNpLog == "True" || strNpLog == "Trans")
                             {
                                 WriteLogFile("Session_ConnectToServer(). --> welcomMess : " + strWelcMess);
                             }

                             if (strWelcMess != null)
                             { 
                                 try
                                 {
                                     // The shown welcome text is the reply up to, but not
                                     // including, its first 'ÿ', e.g. "Helloÿÿ123x" shows "Hello".
                                     // Replies containing one particular fixed greeting leave
                                     // ST_WelcomeMessage empty, as does any exception while
                                     // building it.
                                     ST_WelcomeMessage = "";
                                     if (!string.IsNullOrEmpty(strWelcMess))
                                     {
                                         if (!strWelcMess.Contains("Welcome to RBS Server"))
                                         {
                                             StringBuilder data = new StringBuilder(); //Initialize new builder instance
                                             foreach (char c in strWelcMess)
                                             {// Process input letter by letter
                                                 if (Convert.ToString(c).Contains("ÿ"))
                                                     // 1) Take the string for the first character 'ÿ' we find, 
                                                     // ===by checking for it in each character we process
                                                     break; // 2) Then stop all processing, this line will complete execution
                                                 else // Otherwise...
                                                     data.Append(c); // 3) add the current character to the output
                                             }
                                             ST_WelcomeMessage = data.ToString();
                                         }
                                     }
                                 }
                                 catch (Exception ex)
                                 {
                                     ST_WelcomeMessage = "";
                                 }

                                 if (strNpLog == "True" || strNpLog == "Trans")
                                 {
                                     WriteLogFile("Session_ConnectToServer(). --> ST_WelcomeMessage : " + ST_WelcomeMessage.ToString());
                                 }

                                 if (strNpLog == "True" || strNpLog == "Trans")
                                 {
                                     WriteLogFile("Session_ConnectToServer(). --> After welcomMessage");
                                 }

                                 // The key position is the last "ÿÿ". If that marker is absent,
                                 // the reply's UTF-8 bytes are decoded as ASCII, which turns each
                                 // non-ASCII character such as 'ÿ' into "??". The text after the
                                 // last "??" is then parsed into itPosKey; a parse failure leaves
                                 // it at -1.
                                 int itPosKey = strWelcMess.LastIndexOf(strEndChars);

                                 if (itPosKey == -1)
                                 {
                                     try
                                     {
                                         string strWelcMessTemp = System.Text.Encoding.ASCII.GetString(System.Text.Encoding.UTF8.GetBytes(strWelcMess));
                                         string spacetrimWelcMess = strWelcMessTemp.Substring(strWelcMessTemp.LastIndexOf("??") + 2, strWelcMessTemp.Length - strWelcMessTemp.LastIndexOf("??") - 2);
                                         itPosKey = Convert.ToInt32(spacetrimWelcMess);
                                     }
                                     catch
                                     { 
                                     }
                                 }
                                 
                                 if (strNpLog == "True" || strNpLog == "Trans")
                                 {
                                     WriteLogFile("Session_ConnectToServer(). --> itPosKey : " + itPosKey.ToString());
                                 }

                                 if (itPosKey >= 0)
                                 {
                                     try
                                     {
                                         // The key text runs from just after the marker up to the
                                         // second-to-last character. For example, "abÿÿ12345x"
                                         // (length 10, marker at 2) gives Substring(4, 5) =
                                         // "12345". A range error is swallowed and leaves strVal
                                         // null, which triggers the fallback below.
                                         strVal = strWelcMess.Substring(itPosKey + 2, strWelcMess.Length - itPosKey - 3);
                                     }
                                     catch
                                     { 
                                     }

                                     // Fallback: take the text after the last "??" in the ASCII
                                     // rendering, with no trailing character dropped.
                                     if (string.IsNullOrEmpty(strVal))
                                     {
                                         string strWelcMessTemp = System.Text.Encoding.ASCII.GetString(System.Text.Encoding.UTF8.GetBytes(strWelcMess));
                                         string spacetrimWelcMess = strWelcMessTemp.Substring(strWelcMessTemp.LastIndexOf("??") + 2, strWelcMessTemp.Length - strWelcMessTemp.LastIndexOf("??") - 2);
                                         strVal = spacetrimWelcMess;
                                     }

                                     if (strNpLog == "True" || strNpLog == "Trans")
                                     {
                                         WriteLogFile("Session_ConnectToServer(). --> strVal : " + strVal.ToString());
                                     }
                                     // A non-numeric key throws here. The outer catch then stores
                                     // the message in sFTPError and the method returns false.
                                     encrypKey = Convert.ToInt64(strVal);

                                     if (strNpLog == "True" || strNpLog == "Trans")
                                     {
                                         WriteLogFile("Session_ConnectToServer(). --> encrypKey : " + encrypKey.ToString());
                                     }
                                     // This is integer division: a key of 1300 gives 100, and so
                                     // does 1305.
                                     orgEncrypKey = encrypKey / 13;

                                     // The random key comes from four random bytes read as an
                                     // unsigned integer, reduced modulo 99999 to 0..99998 and
                                     // padded to five digits, e.g. 42 becomes "00042". If
                                     // generation throws, "00000" is kept.
                                     string strKey = "00000";
                                     try
                                     {
                                         byte[] rndBytes = new byte[4];
                                         using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                                         {
                                             rng.GetBytes(rndBytes);
                                         }
                                         strKey = (BitConverter.ToUInt32(rndBytes, 0) % 99999).ToString("D5");
                                     }
                                     catch (Exception)
                                     {
                                     }
                                     // With bWKey set, the random key replaces the one derived
                                     // from the server reply and is appended to the encrypted name
                                     // below.
                                     if (bWKey)
                                         orgEncrypKey = Convert.ToInt32(strKey);

                                     if (strNpLog == "True" || strNpLog == "Trans")
                                     {
                                         WriteLogFile("Session_ConnectToServer(). --> orgEncrypKey : " + orgEncrypKey.ToString());
                                     }

                                     // Name and password are both encrypted with
                                     // LibObj.stringEncrypt using the same key as a decimal
                                     // string, e.g. orgEncrypKey 100 gives key text "100".
                                     sEncryptedName = LibObj.stringEncrypt(sUser, Convert.ToString(orgEncrypKey));

                                     // With a token, the suffix is "xÿ", the token, "$$@$$" and
                                     // the key; without one it is "x$$@$$" and the key. Example:
                                     // random text "00042" becomes 42, so the name ends in
                                     // "x$$@$$42" without the padding.
                                     if (bWKey)
                                     {
                                         if (!string.IsNullOrEmpty(gTokenString))
                                         {
                                             sEncryptedName = sEncryptedName + "xÿ" + gTokenString + "$$@$$" + orgEncrypKey.ToString();
                                         }
                                         else
                                         {
                                             sEncryptedName = sEncryptedName + "x$$@$$" + orgEncrypKey.ToString();
                                         }
                                     }
                                     if (strNpLog == "True" || strNpLog == "Trans")
                                     {
                                         WriteLogFile("Session_ConnectToServer(). --> sEncryptedName : " + sEncryptedName.ToString());
                                     }

                                     sEncryptedPass = LibObj.stringEncrypt(sPwd, Convert.ToString(orgEncrypKey));

                                     if (strNpLog == "True" || strNpLog == "Trans")
                                     {
                                         WriteLogFile("Session_ConnectToServer(). --> sEncryptedPass : ********");
                                         WriteLogFile("Session_ConnectToServer(). --> itPosKey : 1");
                                     }
                                     // The encrypted pair goes to the Session_Login overload that
                                     // also takes the account and bOKToRun, and its result becomes
                                     // this method's result.
                                     bresult = Session_Login(ftp, strURL, intPort, sEncryptedName, sEncryptedPass, sAccount, ref bOKToRun);
                                 }
                                 else
                                 {
                                     // When neither the "ÿÿ" marker nor the fallback gives a
                                     // position, the last single 'ÿ' is tried. The key is the text
                                     // after it minus the last two characters, e.g. "abÿ12345xy"
                                     // (length 10, 'ÿ' at 2) gives Substring(3, 5) = "12345".
                                     itPosKey = strWelcMess.LastIndexOf('ÿ');
                                     if (itPosKey == -1)
                                     {
                                         // The same ASCII "??" fallback as above, parsed into
                                         // itPosKey; a parse failure leaves it at -1.
                                         try
                                         {
                                             string strWelcMessTemp = System.Text.Encoding.ASCII.GetString(System.Text.Encoding.UTF8.GetBytes(strWelcMess));
                                             string spacetrimWelcMess = strWelcMessTemp.Substring(strWelcMessTemp.LastIndexOf("??") + 2, strWelcMessTemp.Length - strWelcMessTemp.LastIndexOf("??") - 2);
                                             itPosKey = Convert.ToInt32(spacetrimWelcMess);
                                         }
                                         catch
                                         {
                                         }
                                     }

                                     if (itPosKey >= 0)
                                     {
                                         // Unlike the first branch, a range or number error here
                                         // is not caught locally, so it ends in the outer catch
                                         // with false.
                                         strVal = strWelcMess.Substring(itPosKey + 1, strWelcMess.Length - itPosKey - 3);
                                         encrypKey = Convert.ToInt64(strVal);

                                         string strKey = "00000";
                                         try
                                         {
                                             byte[] rndBytes = new byte[4];
                                             using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                                             {
                                                 rng.GetBytes(rndBytes);
                                             }
                                             strKey = (BitConverter.ToUInt32(rndBytes, 0) % 99999).ToString("D5");
                                         }
                                         catch (Exception)
                                         {
                                         }
                                         // bWKey picks between the random five-digit key and the
                                         // server key divided by 13. The login name variable
                                         // itself is overwritten with its encrypted form before
                                         // the suffix is added.
                                         orgEncrypKey = bWKey ? Convert.ToInt32(strKey) : encrypKey / 13;
                                         sUser = LibObj.stringEncrypt(sUser, Convert.ToString(orgEncrypKey));
                                         if (bWKey)
                                         {
                                             if (!string.IsNullOrEmpty(gTokenString))
                                             {
                                                 sUser = sUser + "xÿ" + gTokenString + "$$@$$" + orgEncrypKey.ToString();
                                             }
                                             else
                                             {
                                                 sUser = sUser + "x$$@$$" + orgEncrypKey.ToString();
                                             }
                                         }
                                         if (strNpLog == "True" || strNpLog == "Trans")
                                         {
                                             WriteLogFile("Session_ConnectToServer(). --> sFinalLogin : " + sUser.ToString());
                                         }

                                         sPwd = LibObj.stringEncrypt(sPwd, Convert.ToString(orgEncrypKey));
                                         if (strNpLog == "True" || strNpLog == "Trans")
                                         {
                                             WriteLogFile("Session_ConnectToServer(). --> sFinalPassword : ********");
                                         }
                                         if (strNpLog == "True" || strNpLog == "Trans")
                                         {
                                             WriteLogFile("Session_ConnectToServer(). --> itPosKey : 2");
                                         }
                                         bresult = Session_Login(ftp, strURL, intPort, sUser, sPwd, sAccount, ref bOKToRun);
                                     }
                                     else if (itPosKey < 0)
                                     {
                                         // When no key position is found at all, the built name
                                         // and trimmed password go to the login as they are.
                                         if (strNpLog == "True" || strNpLog == "Trans")
                                         {
                                             WriteLogFile("Session_ConnectToServer(). --> itPosKey : 3");
                                         }
                                         bresult = Session_Login(ftp, strURL, intPort, sUser, sPwd, sAccount, ref bOKToRun);
                                     }
                                 }
                             }
                             else
                             {
                                 // Without a 220 welcome text there is no key to use, so the built
                                 // name and trimmed password are passed as they are.
                                 if (strNpLog == "True" || strNpLog == "Trans")
                                 {
                                     WriteLogFile("Session_ConnectToServer(). --> itPosKey : 4");
                                 }
                                 bresult = Session_Login(ftp, strURL, intPort, sUser, sPwd, sAccount, ref bOKToRun);
                             }
                         }
                         else
                         {
                             // In account login without the version, both branches use the stored
                             // name and password untrimmed. This method does not call Connect
                             // before the five-argument Session_Login overload.
                             if (gbSecuredLogin)
                             {
                                 sUser = sUsername;
                                 sPwd = sPassword;
                             }
                             else
                             {
                                 sUser = sUsername;
                                 sPwd = sPassword;
                             }
                             if (strNpLog == "True" || strNpLog == "Trans")
                             {
                                 WriteLogFile("Session_ConnectToServer(). --> itPosKey : 5");
                             }
                             bresult = Session_Login(ftp, strURL, intPort, sUser, sPwd);
                         }
                     }
                     else
                     {
                         // Without account login, the client is closed first; the untrimmed
                         // credentials then go to the five-argument Session_Login.
                         if (gbSecuredLogin)
                         {
                             sUser = sUsername;
                             sPwd = sPassword;
                         }
                         else
                         {
                             sUser = sUsername;
                             sPwd = sPassword;
                         }
                         ftp.Close();

                         if (strNpLog == "True" || strNpLog == "Trans")
                         {
                             WriteLogFile("Session_ConnectToServer(). --> itPosKey : 6");
                         }
                         bresult = Session_Login(ftp, strURL, intPort, sUser, sPwd);
                     }

                     // sFTPDirectory is set to the root "/" on every attempt that reaches this
                     // point, whether or not the login succeeded.
                     sFTPDirectory = "/";

                     // Because sFTPDirectory was just set to a non-empty value, only the login
                     // result matters here; a success resets intConnectAttempt to 0.
                     if (sFTPDirectory != "" && bresult)
                     {
                         bresult = true;
                         intConnectAttempt = 0;
                     }
                 }
                 catch (System.Exception ex)
                 {
                     // The exception text goes into sFTPError, the shared field that
                     // Session_ConnectHSFTP checks for a "530" prefix, and into
                     // TC_ServerQuotaError.
                     sFTPError = ex.Message;
                     TC_ServerQuotaError = sFTPError;
                     // In connection-test mode the failure returns false at once, without the
                     // logging below.
                     if (TC_bTestConn)
                     {
                         return false; ;
                     }
                     // "Operation in progress." is never logged. Other errors are logged only when
                     // intConnectAttempt is outside 1 to 60: since the counter was incremented at
                     // the start, values 1 to 60 skip the line, and 61 writes it and restarts the
                     // counter at 1.
                     if (ex.Message.ToString() != "Operation in progress.")
                     {
                         if(intConnectAttempt < 1 || intConnectAttempt > 60)
                         {
                             intConnectAttempt = 0;
                             WriteLogFile("Session_ConnectToServer() : " + ex.Message.ToString());
                             intConnectAttempt++;
                         }
                     }
                 }
             }
             // Every path that does not return earlier ends here: true only after a successful
             // login or when already connected, and false after an exception.
             return bresult;
         }

		#endregion
    }
}
