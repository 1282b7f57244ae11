/*
 * Connects a session-transfer client to its server over FTP (Dart.Ftp) and logs in, with a retry
 * loop around a single connection attempt. ConnectHSFTP checks for cancellation and for a server
 * address, then copies the trimmed credentials into the session fields. It then loops over server
 * entries from CurrentServer, waiting before each attempt and calling ConnectToServer.
 * ConnectToServer opens the control connection and reads the greeting code and text. From that
 * text it takes a key, encrypts the login and password with it, and hands them to Login. Both
 * methods share ftpClnt, the retry counters intRestoreConnCNT and intConnectAttempt, sFTPError and
 * the quota error fields. DisConnectFTP only wraps Logout.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Text;
using System.Security.Cryptography;
using Dart.Ftp;

namespace VelreVel
{
	public partial class SessionTransferLibrary
	{
		/// <summary>
		/// Returns true when ftpClnt is connected and logged in at the end. Returns false when the
		/// backup was cancelled, no server URL is set, a login came back with a 530 error, or an
		/// exception escaped. Progress goes to the transfer log, and ST_AttemptWindow and
		/// ST_ServerStatus show an attempt while it runs.
		/// </summary>
		public bool ConnectHSFTP()
		{
			// The log file path is rebuilt on every call, so a changed ST_LOGFolder takes effect
			// on the next connect; an empty folder leaves strLog as it was.
			if (ST_LOGFolder != null && ST_LOGFolder != "")
			{
				strLog = ST_LOGFolder + "\\Transfer.log";
			}
			OriTransferStatus = "";
			bool blnSuccess = false;
			try
			{ 
				// An existing connection counts as success at once; nothing is reconnected and no
				// credentials are sent again.
				if (ftpClnt.Connected)
				{
					blnSuccess = true;
                    if (strNpLog == "True" || strNpLog == "Trans")
					{
						WriteLogFile("ConnectHSFTP(). --> sSession_URL : " + sSession_URL, 0, 1);
						WriteLogFile("ConnectHSFTP(). --> sSession_Port : " + sSession_Port, 0, 1);
					}
				}
				else if (this.BackupProgressStatus == "Cancel")
				{
					// A cancelled backup returns false before any network work is done.
					blnSuccess = false;
				}
				else if (serverURL == null || serverURL == "")
				{
					// Without a server URL there is nothing to connect to, so the method fails
					// quietly without logging.
					blnSuccess = false;
				}
				else
				{
                        // The trimmed values go into the s-prefixed session fields because
                        // ConnectToServer builds its login from sUsername, sPassword and sAccount,
                        // not from these properties.
                        serverURL = serverURL.Trim();
                        Username = Username.Trim();
                        Password = Password.Trim();
                        bool connFlag = false;
                        sUsername = Username;
                        sPassword = Password;
                        sAccount = AccountGroup;
                        strFTPPort = ServerPort;
                        // With the hotsite override the URL is used as given; otherwise the
                        // alternate serial number and both hotsite URL parts are appended after
                        // ";hotsite-".
                        if(ST_OverrideHS)
                        {
                            strFTPURL = serverURL;
                        }
                        else
                        {
                            strFTPURL = serverURL + ";hotsite-" + ST_AltSerialNo + strNewHotsiteURL + strHotsiteURL;
                        }
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("Calling ConnectHSFTP().", 0, 1);
                            WriteLogFile("ConnectHSFTP() --> serverURL : " + serverURL, 0, 1);
                            WriteLogFile("ConnectHSFTP() --> ServerPort : " + ServerPort, 0, 1);
                            WriteLogFile("ConnectHSFTP() --> Username : " + Username, 0, 1);
                            // The password is masked here and in every other log line in this
                            // file; keep it that way when adding log output.
                            WriteLogFile("ConnectHSFTP() --> Password : ********", 0, 1);
                            WriteLogFile("ConnectHSFTP() --> AccountGroup : " + AccountGroup, 0, 1);
                        }
                        string strPath = null;
						string strPort = null;
						string strTempServer;
						string strNextServer;
						string[] TempArrServer;

						miFailsafeIX = 0;
						if (strNpLog == "True" || strNpLog == "Trans")
						{
							WriteLogFile("Connecting to server...", 0, 1);
                        }
						// These two status fields are set for the whole attempt and cleared again
						// once the method finishes without an exception.
						ST_AttemptWindow = DateTime.Now.ToString();
                        ST_ServerStatus = "Connecting to server...";
						WriteLogFile("Trying to Connect to " + ST_ProductName + " server...", 2, 0);
						// CurrentServer(false) gives the entry to try first; after a failed
						// attempt CurrentServer(true) is called to get the next one.
						strTempServer = CurrentServer(false);
						// The loop has no attempt limit. It ends only on a successful login, a
						// cancelled backup, an error text that starts with 530, or an exception
						// that leaves the method.
						while (blnSuccess == false)
						{
							WriteLogFile("ConnectHSFTP() --> While Begin()", 3, 1);
							if (strTempServer != null && strTempServer != "")
							{
								// An entry such as "srv.example.com:2100" gives path
								// "srv.example.com" and port "2100". A colon at index 0 is not
								// treated as a separator, and the whole entry becomes the path.
								if (strTempServer.IndexOf(":") > 0)
								{
									TempArrServer = strTempServer.Split(':');
									if (TempArrServer.Length != 0)
									{
										strPath = TempArrServer.GetValue(0).ToString();
										strPort = TempArrServer.GetValue(1).ToString();
									}
								}
								else
								{
									strPath = strTempServer;
									strPort = strFTPPort;
								}
							}
							else
							{
								// An empty entry keeps the configured port and passes the empty
								// path on, so that attempt is left to fail inside ConnectToServer.
								strPath = strTempServer;
								strPort = strFTPPort;
							}
							sSession_URL = strPath;
							sSession_Port = strPort;
                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("ConnectHSFTP() --> sSession_URL : " + sSession_URL, 0, 1);
                                WriteLogFile("ConnectHSFTP() --> sSession_Port : " + sSession_Port, 0, 1);
                            }
							if (strNpLog == "True" || strNpLog == "Trans")
							{
								WriteLogFile("ConnectHSFTP() --> strURL : " + strPath, 0, 1);
								WriteLogFile("ConnectHSFTP --> Connecting to Server, Address : " + strPath + " ,Port : " + strPort, 0, 1);
							}

                            // Cancellation is checked again on every pass. A cancelled backup ends
                            // the loop, marks the transfer as completed and leaves blnSuccess
                            // false.
                            if (this.BackupProgressStatus == "Cancel")
                            {
                                blnSuccess = false;
                                ST_TransferStatus = "Completed";
                                WriteLogFile("Transfer completed : TransCompleted 1 ", 1, 1);
                                this.TransCompleted = true;
                                break;
                            }

                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("ConnectHSFTP() --> IsRestore : " + IsRestore.ToString(), 0, 1);
                                WriteLogFile("ConnectHSFTP() --> intRestoreConnCNT : " + intRestoreConnCNT, 0, 1);
                            }
                            // A normal backup waits three one-second steps before each attempt,
                            // including the first.
                            if (IsRestore == false)
                            {
                                bool Flag = true;
                                int iWaitSeconds = 0;
                                while (Flag)
                                {
                                    DelaySeconds(1.0);
                                    iWaitSeconds = iWaitSeconds + 1;
                                    if (!(iWaitSeconds < 3))
                                    {
                                        Flag = false;
                                    }
                                    if (!Flag)
                                    {
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // A restore waits five seconds per earlier failed attempt, and the
                                // counter is capped at 6. Example: after two failures
                                // intRestoreConnCNT is 2, so the loop runs until iWaitSeconds
                                // reaches 10. The most it ever waits is 30 seconds.
                                if (intRestoreConnCNT > 0)
                                {
                                    if (intRestoreConnCNT > 6) intRestoreConnCNT = 6;
                                    bool Flag = true;
                                    int iWaitSeconds = 0;
                                    while (Flag)
                                    {
                                        DelaySeconds(1.0);
                                        iWaitSeconds = iWaitSeconds + 1;
                                        if (!(iWaitSeconds < (intRestoreConnCNT * 5)))
                                        {
                                            Flag = false;
                                        }
                                        if (!Flag)
                                        {
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    // The first restore attempt waits about 1.5 seconds and pumps
                                    // Windows messages between the sleeps so the UI stays
                                    // responsive.
                                    Thread.Sleep(500);
                                    Application.DoEvents();
                                    Thread.Sleep(500);
                                    Application.DoEvents();
                                    Thread.Sleep(500);
                                }
                            }

                            // A port text that does not parse falls back to 21 for the endpoint
                            // below.
                            Int32 intPort;
							try
							{
								intPort = Convert.ToInt32(strPort);
							}
							catch
							{
								intPort = 21;
							}

							if (strNpLog == "True" || strNpLog == "Trans")
							{
								WriteLogFile("ConnectHSFTP() --> Before Session_ConnectToServer()", 0, 1);
							}
							// The endpoint must be set before ConnectToServer, because that method
							// connects to ftpClnt.Session.RemoteEndPoint rather than to its own
							// arguments.
							ftpClnt.Session.RemoteEndPoint = new IPEndPoint(strPath, intPort);

							// connFlag is passed by reference into the account-based Login call,
							// which can change it.
							blnSuccess = ConnectToServer(strPath, Convert.ToInt32(strPort), ref connFlag);
                            WriteLogFile("ConnectHSFTP() --> Connected to server, Result : " + blnSuccess.ToString(), 2, 1);
							if (blnSuccess)
							{
								WriteLogFile("ConnectHSFTP() --> Connected to server.", 0, 0, 0);
								if (strNpLog == "True" || strNpLog == "Trans")
								{
									WriteLogFile("ConnectHSFTP(.) --> sSession_URL : " + sSession_URL, 0, 1);
									WriteLogFile("ConnectHSFTP(.) --> sSession_Port : " + sSession_Port, 0, 1);
								}
							}
							// Each failure raises intRestoreConnCNT, so the next restore wait
							// above grows by five seconds.
							if (blnSuccess == false)
							{
								intRestoreConnCNT++;
								strNextServer = CurrentServer(true);
								WriteLogFile("ConnectHSFTP() --> strTempServer : " + strNextServer, 3, 1);
                                WriteLogFile("ConnectHSFTP() --> sFTPError : " + sFTPError, 3, 1);
								// A 530 reply (login refused) stops the retries at once, since
								// trying another server with the same credentials is not
								// attempted.
								if (Convert.ToString(sFTPError.Substring(0, 3)) == "530")
								{
									if (strNpLog == "True" || strNpLog == "Trans")
									{
										WriteLogFile("ConnectHSFTP() --> sFTPError : " + sFTPError.ToString(), 0, 1);
									}
									WriteLogFile("ConnectHSFTP() --> FTP Error : 530... break()." + sFTPError, 3, 1);
									break;
								}

								// If no next server is returned, strTempServer keeps its value and
								// the same entry is tried again on the next pass.
								if (strNextServer != null)
								{
									strTempServer = strNextServer;
                                    if (strNpLog == "True" || strNpLog == "Trans")
                                    {
                                        WriteLogFile("ConnectHSFTP() --> Failed to establish connection to the server, Error: " + sFTPError.ToString(), 0, 1);
                                        WriteLogFile("ConnectHSFTP() --> strTempServer : " + strTempServer.ToString(), 0, 1);
                                    }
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
						if (blnSuccess)
						{
							// The restore counter is reset only on success, so the next restore
							// connect starts with the short wait again.
							intRestoreConnCNT = 0;
							// The success message depends on whether ST_ServerURL contains
							// "hotsite".
							if (ST_ServerURL.Contains("hotsite") == true)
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
							blnSuccess = false;
							WriteLogFile("ConnectHSFTP(). Failed to connect to server.", 0, 1);
						}
				}
				// Cleared on every path through the try block, including the early cancel and
				// empty-URL branches; an exception skips this.
				ST_AttemptWindow = "";
				ST_ServerStatus = "";
			}
			catch (Exception ex)
			{
                // Any exception, for example from a null Username during trimming, turns into a
                // false result. The connection settings are logged without the password.
                blnSuccess = false;
                WriteLogFile("Excp(ConnectHSFTP()). Ex : " + ex.Message.ToString(), 3, 1);
                WriteLogFile("ConnectHSFTP() --> serverURL : " + serverURL, 0, 1);
                WriteLogFile("ConnectHSFTP() --> ServerPort : " + ServerPort, 0, 1);
                WriteLogFile("ConnectHSFTP() --> Username : " + Username, 0, 1);
                WriteLogFile("ConnectHSFTP() --> Password : ********", 0, 1);
                WriteLogFile("ConnectHSFTP() --> AccountGroup : " + AccountGroup, 0, 1);
			}
			return blnSuccess;
		}

		/// <summary>
		/// Returns true when Logout completes without throwing and false when it throws. The
		/// exception message is logged and not rethrown.
		/// </summary>
		public bool DisConnectFTP()
		{
			if (strNpLog == "True" || strNpLog == "Trans")
			{
				WriteLogFile("Calling DisConnectFTP().", 0, 1);
			}
			bool blnSuccess = false;
			try
			{
				Logout();
				blnSuccess = true;
			}
			catch (Exception ex)
			{
				blnSuccess = false;
				WriteLogFile("Excp(DisConnectFTP()). Ex : " + ex.Message.ToString(), 0, 1);
			}
			return blnSuccess;
		}
        
        /// <summary>
        /// Performs one connect-and-login attempt and returns whether the login succeeded. With
        /// gbUseAccount and mbLoginSendVersion set, it reads the 220 greeting. From the greeting it
        /// takes a numeric key after a marker of 255 characters, derives an encryption key and
        /// encrypts both credentials before calling Login. Error replies 334 and 530–538 fill the
        /// quota error fields. Exceptions are caught here: they set sFTPError and
        /// TC_ServerQuotaError and return false.
        /// </summary>
        public bool ConnectToServer(string strURL, int intPort, ref bool bOKToRun)
        {
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling ConnectToServer().", 0, 1);
            }

            bool blnSuccess = false;
            string[] tempwelcomeMsg;
            string strlogin;
            string strPassword, strEndChars;
            long lngPosKey, lngEncrypKey;
            blnSuccess = false;
            string EncryptedLogin = "";
            string EncryptedPassword = "";
            string strVal = "";
            string welcomMess = null;
            strVersion = Version;
            lngLogSize = ST_LogSize;
            Dart.Ftp.Response dResponse = null;

            // The token is read from BackupSetUp.ini in the MDBPath folder. A missing file or key
            // leaves it empty, and then the token part of the login suffix below is left out.
            string gTokenString = "";
            try
            {
                INIFile ini2 = new INIFile(AppendBS(MDBPath) + "BackupSetUp.ini");
                gTokenString = ini2.IniReadValue("NGClient", "Token");
            }
            catch (Exception ex)
            {
                gTokenString = "";
            }
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("ConnectToServer(). --> gTokenString : " + gTokenString.ToString(), 0, 1);
            }

            // An already connected client is treated as logged in, and none of the steps below
            // run.
            if (ftpClnt.Connected)
			{
				blnSuccess = true;
			}
			else
			{
				if (ftpClnt == null)
				{
					ftpClnt = new Dart.Ftp.Ftp();
				}
                try
                {
                    // Each handler is removed before it is added. Repeated calls therefore keep a
                    // single subscription per event instead of firing the handlers several times.
                    ftpClnt.Progress -= new EventHandler<ProgressEventArgs>(ftp_Progress);
                    ftpClnt.Error -= new EventHandler<ErrorEventArgs>(ftp_Error);
                    ftpClnt.Connection.StateChanged -= new System.EventHandler(ftp_Connection_StateChanged);
                    ftpClnt.Connection.Log -= new System.EventHandler<DataEventArgs>(ftp_ControlConnection_Log);
                    ftpClnt.Progress += new EventHandler<ProgressEventArgs>(ftp_Progress);
                    ftpClnt.Error += new EventHandler<ErrorEventArgs>(ftp_Error);
                    ftpClnt.Connection.StateChanged += new System.EventHandler(ftp_Connection_StateChanged);
                    ftpClnt.Connection.Log += new System.EventHandler<DataEventArgs>(ftp_ControlConnection_Log);
                }
                catch(Exception ex){ }
                // Counts connection attempts since the last success; the catch block below uses it
                // to throttle error logging.
                intConnectAttempt++;

                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("ConnectToServer(). --> gbUseAccount : " + gbUseAccount.ToString(), 0, 1);
                    WriteLogFile("ConnectToServer(). --> mbLoginSendVersion : " + mbLoginSendVersion.ToString(), 0, 1);
                    WriteLogFile("ConnectToServer(). --> gbSecuredLogin : " + gbSecuredLogin.ToString(), 0, 1);
                    WriteLogFile("ConnectToServer(). --> sUsername : " + sUsername.ToString(), 0, 1);
                    WriteLogFile("ConnectToServer(). --> strURL : " + strURL.ToString(), 0, 1);
                    WriteLogFile("ConnectToServer(). --> intPort : " + intPort.ToString(), 0, 1);
                    WriteLogFile("ConnectToServer(). --> gbForcePassive : " + gbForcePassive.ToString(), 0, 1);
                    WriteLogFile("ConnectToServer(). --> sAccount : " + sAccount.ToString(), 0, 1);
                    WriteLogFile("ConnectToServer(). --> AltSerialNo : " + ST_AltSerialNo.ToString(), 0, 1);
                    WriteLogFile("ConnectToServer(). --> HotSite Override : " + ST_OverrideHS.ToString(), 0, 1);
                }
                try
                {
                    if (gbUseAccount)
                    {
                        if (mbLoginSendVersion)
                        {
                            // Builds the versioned login. Example: user "user1", version "5.1",
                            // alternate serial "A7" and record id "9" give "A7$$$user1$V.5.1[9]".
                            // With both of those empty it is just "user1$V.5.1".
                            strlogin = sUsername.Trim() + "$V." + strVersion;
                            if (ST_AltSerialNo.Trim() != "")
                            {
                                strlogin = ST_AltSerialNo + "$$$" + strlogin;
                            }
                            if (ST_LoginRcdID.Trim() != "")
                            {
                                strlogin += "[" + ST_LoginRcdID.Trim() + "]";
                            }
                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("ConnectToServer(). --> sFinalLogin : " + strlogin.ToString(), 0, 1);
                            }
                            if (gbSecuredLogin)
                            {
                                strPassword = sPassword.Trim();
                                strlogin = strlogin.Trim();

                            }
                            else
                            {
                                strPassword = sPassword.Trim();
                            }
                            // Two characters of code 255 mark where the key starts in the greeting
                            // text.
                            strEndChars = Convert.ToChar(255).ToString();
                            strEndChars += Convert.ToChar(255);
                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("ConnectToServer(). --> strEndChars : " + strEndChars.ToString(), 0, 1);
                            }
                            // The reply to the connect is the server greeting. A 220 reply keeps
                            // its text for key extraction; other replies leave welcomMess null.
                            dResponse = ftpClnt.Connect(ftpClnt.Session.RemoteEndPoint.HostNameOrAddress);
                            if (dResponse.Code == 220) welcomMess = dResponse.Text;
                            // These reply codes mean the server refused the session. The error is
                            // recorded in the quota fields, and the method then goes on to try a
                            // plain login further down.
                            if (dResponse.Code == 334 || dResponse.Code == 530 || dResponse.Code == 531 || dResponse.Code == 532 || dResponse.Code == 536 || dResponse.Code == 538)
                            {
                                ini_Culture = new INIFile(sCulturePath);
                                // Without a culture file, fixed English texts are used. For 530,
                                // only TC_ServerQuotaError is set and the two ST fields are
                                // emptied.
                                if (ini_Culture.path == null || string.IsNullOrEmpty(sCulturePath))
                                {
                                    if (dResponse.Code == 530)
                                    {
                                        TC_ServerQuotaError = "530 Login incorrect.";
                                        ST_ServerQuotaError = "";
                                        ST_ServerQuotaErrdisplay = "";
                                    }
                                    else if (dResponse.Code == 531)
                                    {
                                        ST_ServerQuotaError = "531 Account Suspended.";
                                        ST_ServerQuotaErrdisplay = "531 Account Suspended.";
                                        TC_ServerQuotaError = "531 Account Suspended.";
                                    }
                                    else if (dResponse.Code == 532)
                                    {
                                        ST_ServerQuotaError = "532 User Deleted.";
                                        ST_ServerQuotaErrdisplay = "532 User Deleted.";
                                        TC_ServerQuotaError = "532 User Deleted.";
                                    }
                                    else if (dResponse.Code == 536)
                                    {
                                        ST_ServerQuotaError = "536 Quota Exceeded.";
                                        ST_ServerQuotaErrdisplay = "536 Quota Exceeded.";
                                        TC_ServerQuotaError = "536 Quota Exceeded.";
                                    }
                                    else if (dResponse.Code == 538)
                                    {
                                        ST_ServerQuotaError = "538 User Quota Exceeded.";
                                        ST_ServerQuotaErrdisplay = "538 User Quota Exceeded.";
                                        TC_ServerQuotaError = "538 User Quota Exceeded.";
                                    }
                                    else if (dResponse.Code == 334)
                                    {
                                        ST_ServerQuotaError = "334 Trial Expired.";
                                        ST_ServerQuotaErrdisplay = "334 Trial Expired.";
                                        TC_ServerQuotaError = "334 Trial Expired.";
                                    }
                                }
                                else
                                {
                                    // For a culture other than "English US", the display texts for
                                    // 531, 536, 538 and 334 come from the culture INI file, with
                                    // the English text as the default. 532 and the two non-display
                                    // fields always stay in English.
                                    if (sCulture != "English US")
                                    {
                                        if (dResponse.Code == 530)
                                        {
                                            TC_ServerQuotaError = "530 Login incorrect.";
                                            ST_ServerQuotaError = "";
                                            ST_ServerQuotaErrdisplay = "";
                                        }
                                        else if (dResponse.Code == 531)
                                        {
                                            ST_ServerQuotaError = "531 Account Suspended.";
                                            ST_ServerQuotaErrdisplay = ini_Culture.IniReadValue("frmZalroVel", "ST_ServerQuotaError1", "531 Account Suspended.");
                                            TC_ServerQuotaError = "531 Account Suspended.";
                                        }
                                        else if (dResponse.Code == 532)
                                        {
                                            ST_ServerQuotaError = "532 User Deleted.";
                                            ST_ServerQuotaErrdisplay = "532 User Deleted.";
                                            TC_ServerQuotaError = "532 User Deleted.";
                                        }
                                        else if (dResponse.Code == 536)
                                        {
                                            ST_ServerQuotaError = "536 Quota Exceeded.";
                                            ST_ServerQuotaErrdisplay = ini_Culture.IniReadValue("frmZalroVel", "ST_ServerQuotaError2", "536 Quota Exceeded.");
                                            TC_ServerQuotaError = "536 Quota Exceeded.";
                                        }
                                        else if (dResponse.Code == 538)
                                        {
                                            ST_ServerQuotaError = "538 User Quota Exceeded.";
                                            ST_ServerQuotaErrdisplay = ini_Culture.IniReadValue("frmZalroVel", "ST_ServerQuotaError3", "538 User Quota Exceeded.");
                                            TC_ServerQuotaError = "538 User Quota Exceeded.";
                                        }
                                        else if (dResponse.Code == 334)
                                        {
                                            ST_ServerQuotaError = "334 Trial Expired.";
                                            ST_ServerQuotaErrdisplay = ini_Culture.IniReadValue("frmZalroVel", "ST_ServerQuotaError4", "334 Trial Expired.");
                                            TC_ServerQuotaError = "334 Trial Expired.";
                                        }
                                    }
                                    else
                                    {
                                        if (dResponse.Code == 530)
                                        {
                                            TC_ServerQuotaError = "530 Login incorrect.";
                                            ST_ServerQuotaError = "";
                                            ST_ServerQuotaErrdisplay = "";
                                        }
                                        else if (dResponse.Code == 531)
                                        {
                                            ST_ServerQuotaError = "531 Account Suspended.";
                                            ST_ServerQuotaErrdisplay = "531 Account Suspended.";
                                            TC_ServerQuotaError = "531 Account Suspended.";
                                        }
                                        else if (dResponse.Code == 532)
                                        {
                                            ST_ServerQuotaError = "532 User Deleted.";
                                            ST_ServerQuotaErrdisplay = "532 User Deleted.";
                                            TC_ServerQuotaError = "532 User Deleted.";
                                        }
                                        else if (dResponse.Code == 536)
                                        {
                                            ST_ServerQuotaError = "536 Quota Exceeded.";
                                            ST_ServerQuotaErrdisplay = "536 Quota Exceeded.";
                                            TC_ServerQuotaError = "536 Quota Exceeded.";
                                        }
                                        else if (dResponse.Code == 538)
                                        {
                                            ST_ServerQuotaError = "538 User Quota Exceeded.";
                                            ST_ServerQuotaErrdisplay = "538 User Quota Exceeded.";
                                            TC_ServerQuotaError = "538 User Quota Exceeded.";
                                        }
                                        else if (dResponse.Code == 334)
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
                                // Any other reply clears the earlier quota error, so a stale one
                                // is not shown after a good connect.
                                ST_ServerQuotaError = "";
                            }
                            try
                            {
                                if(!string.IsNullOrEmpty(welcomMess))
                                {
                                    // A "$v14" marker in the greeting turns on
                                    // MultipleSessionTransfer_Override_v14 and is removed before
                                    // the key is searched for.
                                    if (welcomMess.Contains("$v14"))
                                    {
                                        welcomMess = welcomMess.Replace("$v14", "");
                                        MultipleSessionTransfer_Override_v14 = true;
                                        if (strNpLog == "True" || strNpLog == "Trans")
                                        {
                                            WriteLogFile("MultipleSessionTransfer_Override_v14 : " + MultipleSessionTransfer_Override_v14.ToString(), 0, 1);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex) { }
                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("ConnectToServer(). --> welcomMess : " + welcomMess, 0, 1);
                            }
                            // A null greeting (no 220 reply) skips key extraction and logs in with
                            // the unencrypted versioned login further down.
                            if (welcomMess != null)
                            {
                                try
                                {
                                    ST_WelcomeMessage = "";
                                    if (!string.IsNullOrEmpty(welcomMess))
                                    {
                                        // The shown welcome text is the greeting up to the first
                                        // 'ÿ', so the key part is never displayed. A greeting
                                        // containing "Welcome to RBS Server" leaves it empty.
                                        if (!welcomMess.Contains("Welcome to RBS Server"))
                                        {
                                            StringBuilder _trim = new StringBuilder();
                                            foreach (char cr in welcomMess)
                                            {
                                                if (!Convert.ToString(cr).Contains("ÿ"))
                                                {
                                                    _trim.Append(cr);
                                                }
                                                else
                                                {
                                                    break;
                                                }
                                            }
                                            ST_WelcomeMessage = _trim.ToString();
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    ST_WelcomeMessage = "";
                                }
                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("ConnectToServer(). --> ST_WelcomeMessage : " + ST_WelcomeMessage.ToString(), 0, 1);
                                }
                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("ConnectToServer(). --> After welcomMessage", 0, 1);
                                }
                                // The last two-character marker is used, so a marker appearing
                                // earlier in the text does not affect the key.
                                int itPosKey = welcomMess.LastIndexOf(strEndChars);
                                if (itPosKey == -1)
                                {
                                    try
                                    {
                                        // When the marker is not found as characters, the text is
                                        // rebuilt from its UTF-8 bytes in ASCII, where each
                                        // non-ASCII byte turns into '?'. The text after the last
                                        // "??" is then parsed as the position; a parse failure
                                        // leaves itPosKey at -1.
                                        string itPosKeyStr = Encoding.ASCII.GetString(Encoding.UTF8.GetBytes(welcomMess));
                                        string objEncrypKey = "";
                                        objEncrypKey = itPosKeyStr.Substring(itPosKeyStr.LastIndexOf("??") + 2, itPosKeyStr.Length - itPosKeyStr.LastIndexOf("??") - 2);
                                        itPosKey = Convert.ToInt32(objEncrypKey);
                                    }
                                    catch
                                    {
                                    }
                                }
                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("ConnectToServer(). --> itPosKey : " + itPosKey.ToString(), 0, 1);
                                }
                                if (itPosKey >= 0)
                                {
                                    string objEncrypKey = "";
                                    try
                                    {
                                        // Takes the digits between the marker and the last
                                        // character. Example: for "Hiÿÿ260X" (length 8) itPosKey
                                        // is 2, the start is 4 and the length is 8-2-3 = 3, which
                                        // gives "260".
                                        strVal = welcomMess.Substring((itPosKey + 2), (welcomMess.Length - itPosKey - 3));
                                    }
                                    catch
                                    {
                                    }
                                    // When the substring is empty or out of range, the digits
                                    // after the last "??" in the ASCII form are used instead.
                                    if (string.IsNullOrEmpty(strVal))
                                    {
                                        string itPosKeyStr = Encoding.ASCII.GetString(Encoding.UTF8.GetBytes(welcomMess));
                                        objEncrypKey = itPosKeyStr.Substring(itPosKeyStr.LastIndexOf("??") + 2, itPosKeyStr.Length - itPosKeyStr.LastIndexOf("??") - 2);
                                        strVal = objEncrypKey;
                                    }
                                    if (strNpLog == "True" || strNpLog == "Trans")
                                    {
                                        WriteLogFile("ConnectToServer(). --> strVal : " + strVal.ToString(), 0, 1);
                                    }
                                    // Digits that do not parse throw here, which is caught by the
                                    // outer handler and ends the attempt with false.
                                    lngPosKey = Convert.ToInt64(strVal);
                                    if (strNpLog == "True" || strNpLog == "Trans")
                                    {
                                        WriteLogFile("ConnectToServer(). --> encrypKey : " + lngPosKey.ToString(), 0, 1);
                                    }
                                    // The default key is the server number divided by 13 in
                                    // integer math. Example: 130013 gives 10001, and 260 gives 20.
                                    lngEncrypKey = lngPosKey / 13;
                                    string orgEncrypKeTemp = "00000";
                                    try
                                    {
                                        byte[] randomBytes = new byte[4];
                                        using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
                                        {
                                            generator.GetBytes(randomBytes);
                                        }
                                        // Makes a random five-digit key: a random 32-bit value
                                        // modulo 99999 gives 0 to 99998, and "D5" pads it, so 42
                                        // becomes "00042". If this fails, "00000" is kept.
                                        orgEncrypKeTemp = (BitConverter.ToUInt32(randomBytes, 0) % 99999).ToString("D5");
                                    }
                                    catch (Exception ex) { }

                                    // With bWKey set, the random key replaces the one derived from
                                    // the server, and it is sent along with the login so the other
                                    // side can decrypt.
                                    if (bWKey)
                                    {
                                        lngEncrypKey = Convert.ToInt32(orgEncrypKeTemp);
                                    }
                                    if (strNpLog == "True" || strNpLog == "Trans")
                                    {
                                        WriteLogFile("ConnectToServer(). --> orgEncrypKey : " + lngEncrypKey.ToString(), 0, 1);
                                    }
                                    EncryptedLogin = LibObj.stringEncrypt(strlogin, Convert.ToString(lngEncrypKey));
                                    if (bWKey)
                                    {
                                        if (!string.IsNullOrEmpty(gTokenString))
                                        {
                                            // The suffix is the encrypted login, then "x", then an
                                            // optional 'ÿ' with the token, then "$$@$$" and the
                                            // key in decimal.
                                            EncryptedLogin = EncryptedLogin + "xÿ" + gTokenString + "$$@$$" + lngEncrypKey;
                                        }
                                        else
                                        {
                                            EncryptedLogin = EncryptedLogin + "x$$@$$" + lngEncrypKey;
                                        }
                                    }
                                    if (strNpLog == "True" || strNpLog == "Trans")
                                    {
                                        WriteLogFile("ConnectToServer(). --> sEncryptedName : " + EncryptedLogin.ToString(), 0, 1);
                                    }
                                    // The password is encrypted with the same key as the login.
                                    EncryptedPassword = LibObj.stringEncrypt(strPassword, Convert.ToString(lngEncrypKey));
                                    if (strNpLog == "True" || strNpLog == "Trans")
                                    {
                                        WriteLogFile("ConnectToServer(). --> sEncryptedPass : ********", 0, 1);
                                        WriteLogFile("ConnectToServer(). --> itPosKey : 1", 0, 1);
                                    }
                                    // The account-based Login overload also receives bOKToRun by
                                    // reference.
                                    blnSuccess = Login(strURL, intPort, EncryptedLogin, EncryptedPassword, sAccount, ref bOKToRun);
                                }
                                else
                                {
                                    // When the search for the two-character marker came back
                                    // negative, a single 'ÿ' is tried as the marker, with the same
                                    // "??" fallback if that is not found either.
                                    itPosKey = welcomMess.LastIndexOf('ÿ');
                                    if (itPosKey == -1)
                                    {
                                        try
                                        {
                                            string itPosKeyStr = Encoding.ASCII.GetString(Encoding.UTF8.GetBytes(welcomMess));
                                            string objEncrypKey = "";
                                            objEncrypKey = itPosKeyStr.Substring(itPosKeyStr.LastIndexOf("??") + 2, itPosKeyStr.Length - itPosKeyStr.LastIndexOf("??") - 2);
                                            itPosKey = Convert.ToInt32(objEncrypKey);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    if (itPosKey >= 0)
                                    {
                                        // With a single-character marker, the two characters at
                                        // the end are dropped. Example: for "Hiÿ260ZZ" (length 8)
                                        // itPosKey is 2, the start is 3 and the length is 3, which
                                        // gives "260".
                                        strVal = welcomMess.Substring((itPosKey + 1), (welcomMess.Length - itPosKey - 3));
                                        lngPosKey = Convert.ToInt64(strVal);
                                        string orgEncrypKeTemp = "00000";
                                        try
                                        {
                                            byte[] randomBytes = new byte[4];
                                            using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
                                            {
                                                generator.GetBytes(randomBytes);
                                            }
                                            orgEncrypKeTemp = (BitConverter.ToUInt32(randomBytes, 0) % 99999).ToString("D5");
                                        }
                                        catch (Exception ex) { }

                                        // The same key rule as the first branch in one expression:
                                        // the random key when bWKey is set, otherwise the server
                                        // number divided by 13.
                                        lngEncrypKey = bWKey ? Convert.ToInt32(orgEncrypKeTemp) : lngPosKey / 13;
                                        strlogin = LibObj.stringEncrypt(strlogin, Convert.ToString(lngEncrypKey));
                                        if (bWKey)
                                        {
                                            if (!string.IsNullOrEmpty(gTokenString))
                                            {
                                                strlogin = strlogin + "xÿ" + gTokenString + "$$@$$" + lngEncrypKey;
                                            }
                                            else
                                            {
                                                strlogin = strlogin + "x$$@$$" + lngEncrypKey;
                                            }
                                        }
                                        if (strNpLog == "True" || strNpLog == "Trans")
                                        {
                                            WriteLogFile("ConnectToServer(). --> sFinalLogin : " + strlogin.ToString(), 0, 1);
                                        }
                                        strPassword = LibObj.stringEncrypt(strPassword, Convert.ToString(lngEncrypKey));
                                        if (strNpLog == "True" || strNpLog == "Trans")
                                        {
                                            WriteLogFile("ConnectToServer(). --> sFinalPassword : ********", 0, 1);
                                            WriteLogFile("ConnectToServer(). --> itPosKey : 2", 0, 1);
                                        }
                                        blnSuccess = Login(strURL, intPort, strlogin, strPassword, sAccount, ref bOKToRun);
                                    }
                                    else if (itPosKey < 0)
                                    {
                                        if (strNpLog == "True" || strNpLog == "Trans")
                                        {
                                            WriteLogFile("ConnectToServer(). --> itPosKey : 3", 0, 1);
                                        }
                                        blnSuccess = Login(strURL, intPort, strlogin, strPassword, sAccount, ref bOKToRun);
                                    }
                                }
                            }
                            else
                            {
                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("ConnectToServer(). --> itPosKey : 4", 0, 1);
                                }
                                blnSuccess = Login(strURL, intPort, strlogin, strPassword, sAccount, ref bOKToRun);
                            }
                        }
                        else
                        {
                            // Without the version step, the raw session credentials go to the
                            // shorter Login overload without an account; no greeting is read here.
                            if (gbSecuredLogin)
                            {
                                strlogin = sUsername;
                                strPassword = sPassword;
                            }
                            else
                            {
                                strlogin = sUsername;
                                strPassword = sPassword;
                            }
                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("ConnectToServer(). --> itPosKey : 5", 0, 1);
                            }
                            blnSuccess = Login(strURL, intPort, strlogin, strPassword);
                        }
                    }
                    else
                    {
                        if (gbSecuredLogin)
                        {
                            strlogin = sUsername;
                            strPassword = sPassword;
                        }
                        else
                        {
                            strlogin = sUsername;
                            strPassword = sPassword;
                        }

                        // In the non-account path the client is closed first, so Login starts from
                        // a fresh connection.
                        ftpClnt.Close();
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("ConnectToServer(). --> itPosKey : 6", 0, 1);
                        }
                        blnSuccess = Login(strURL, intPort, strlogin, strPassword);
                    }
                    // sFTPDirectory was just set to "/", so this branch runs whenever login
                    // succeeded and resets the attempt counter.
                    sFTPDirectory = "/";
                    if (sFTPDirectory != "" && blnSuccess)
					{
						blnSuccess = true;
						intConnectAttempt = 0;
					}
				}
				catch (Exception ex)
				{
					// The exception text becomes sFTPError, which ConnectHSFTP checks for a
					// leading "530" to decide whether to stop retrying.
					sFTPError = ex.Message;


					TC_ServerQuotaError = sFTPError;
					// A connection test returns right after recording the error and skips the
					// throttled logging.
					if (TC_bTestConn == true)
					{
						return false;
					}

					if (ex.Message.ToString() != "Operation in progress.")
					{
						// Logging is throttled. It happens only when the counter is below 1 or
						// above 60, and the counter then restarts at 1. So with steady failures
						// roughly one line in sixty attempts is written.
						if (intConnectAttempt < 1 || intConnectAttempt > 60)
						{
							intConnectAttempt = 0;
							WriteLogFile("ConnectToServer() : " + ex.Message.ToString(), 0, 1);
							intConnectAttempt++;
						}
					}
				}
			}
			return blnSuccess;
		}
	}
}
