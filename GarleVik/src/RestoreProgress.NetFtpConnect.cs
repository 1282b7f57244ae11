/*
 * Provides registry helpers, internet reachability checks and FTP connect and login routines for
 * the restore progress form, all sharing the form's ftpClientNet client and session fields such as
 * sUsername, sPassword, welcomMess and bFirstTimeDoLogin. ConnectToServer_Net resolves the host,
 * opens a raw connection, takes the 220 welcome text and may derive a key from a challenge in it
 * to encode the user name and password, then hands off to Login_Net, which walks the USER, PASS
 * and optional ACCT replies. On a first login, Login_Net fetches restoreconfig.ini through
 * DownloadFile_RestoreConfigini, which copies its HTTP settings into Manager, deletes the local
 * copy and tears the active client down. CheckInternetConnection blocks in a message-pumping loop
 * until a ping succeeds. Disconnect_NET_FTP drops the client, waits, and calls DoLogin(false).
 */
using System;
using System.Data;
using System.Text;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using Dart.PowerTCP.Ftp;

namespace GarleVik
{
    public partial class RestoreProgress
    {
        #region "FTP Session Variables"

        /// <summary>
        /// Reads Key under Path from the 64-bit view of HKEY_LOCAL_MACHINE, so a 32-bit process
        /// sees the native hive rather than the Wow6432Node redirect. It returns an empty string
        /// when the subkey is missing or when the read throws, because the exception is swallowed.
        /// </summary>
        public string GetRegKeyValueNew(string Path, string Key, string sDefault = "")
        {
            string sVal = string.Empty;

            try
            {
                RegistryKey regKeyAppRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

                regKeyAppRoot = regKeyAppRoot.OpenSubKey(Path);

                if (regKeyAppRoot != null)
                {
                    // A value that is absent makes GetValue return null, so ToString throws and
                    // control goes to the empty catch, leaving sVal empty.
                    sVal = regKeyAppRoot.GetValue(Key).ToString();
                    regKeyAppRoot.Close();
                }
            }
            catch (Exception ex)
            {

            }

            return sVal;
        }

        /// <summary>
        /// Returns sDefault whenever the subkey is missing, the value is absent or empty, or the
        /// read throws. A missing subkey makes OpenSubKey return null and the next call throw into
        /// the catch. An absent value gives null, which Convert.ToString turns into "", so it falls
        /// through to the default as well.
        /// </summary>
        public static string ReadRegistry(RegistryKey node, string nodepath,string keyname,string sDefault)
        {
            string strRegValue = "";
 
            try
            {
                RegistryKey oKey = node.OpenSubKey(nodepath);
              
                strRegValue = Convert.ToString(oKey.GetValue(keyname));

            }

            catch 
            {
                strRegValue = "";
               
            }

            if (string.IsNullOrEmpty(strRegValue)) strRegValue = sDefault;

            return strRegValue;
        }

        /// <summary>
        /// Throws if the subkey does not exist (OpenSubKey returns null) or cannot be opened for
        /// writing. SetRegKeyValue relies on that exception to try its second path.
        /// </summary>
        public void WriteRegistry(RegistryKey node, string nodepath, string keyname , string nodevalue)
        {
            RegistryKey regKeyAppRoot = node.OpenSubKey(nodepath, true);
            regKeyAppRoot.SetValue(keyname, nodevalue);
        }

        /// <summary>
        /// Writes under SOFTWARE\Path first and, if that throws, under SOFTWARE\Wow6432Node\Path. A
        /// failure on the second path is not caught and reaches the caller.
        /// </summary>
        public void SetRegKeyValue(string Path,string Key,string nodevalue)
        {
            try
            {
                WriteRegistry(Registry.LocalMachine, @"SOFTWARE\" + Path, Key, nodevalue);

            }
            catch (Exception ex)
            {
                WriteRegistry(Registry.LocalMachine, @"SOFTWARE\Wow6432Node\" + Path, Key, nodevalue);
            }
        }

        /// <summary>
        /// Creates the subkey, or opens it if it already exists, only under Wow6432Node, and writes
        /// no value. Failures are logged with the path and message and are not rethrown.
        /// </summary>
        public void SetRegKeyValue_SQLDB(string Path)
        {
            try
            {
                Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Wow6432Node\" + Path);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(SetRegKeyValue_SQLDB) => Path : " + Path, 0);

                Manager.WriteLog("Excp(SetRegKeyValue_SQLDB) => Ex : " + ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Returns the result of the WinINet InternetGetConnectedState call, which reports whether
        /// the machine considers itself connected. The flags written to Desc are not read. Any
        /// exception yields false.
        /// </summary>
        public static bool IsInternetAvailable()
        {
            bool connected = false;
            try
            {
                int Desc;
                connected = InternetGetConnectedState(out Desc, 0);
            }
            catch (Exception ex)
            {
               
            }

          
            return connected;
        }

        /// <summary>
        /// Sends one 32-byte echo request to a fixed public host with a 10 second timeout. It
        /// returns true only for an IPStatus.Success reply. Any exception, including a failure to
        /// resolve the host, yields false.
        /// </summary>
        public static bool IsInternetAvailableFromGooglePing_OLD()
        {
            try
            {
                System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping();

                String host = "google.com";

                byte[] buffer = new byte[32];
                int timeout = 10000; // 10 seconds

                System.Net.NetworkInformation.PingOptions pingOptions = new System.Net.NetworkInformation.PingOptions();

                System.Net.NetworkInformation.PingReply reply = ping.Send(host, timeout, buffer, pingOptions);

                return (reply.Status == System.Net.NetworkInformation.IPStatus.Success);
            }

            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Loops until either the ping or the WinINet check reports a connection, and only then
        /// returns true. Application.DoEvents keeps the form responsive, but there is no delay
        /// between passes, so the loop runs as fast as ping replies or timeouts arrive. It returns
        /// false only when an exception leaves the loop early.
        /// </summary>
        public static bool CheckInternetConnection_OLD()
        {

            bool bConnectionAvaliable = false; ;
            
            try
            {

                do
                {
                    Application.DoEvents();
                    bConnectionAvaliable = IsInternetAvailableFromGooglePing_OLD();

                    if (bConnectionAvaliable == false)
                    {
                        bConnectionAvaliable = IsInternetAvailable();
                    }

                } while (bConnectionAvaliable != true);

            }

            catch (Exception ex)
            {

            }

            return bConnectionAvaliable;
        }

        /// <summary>
        /// Works like the fixed-host ping, but targets Manager.NetFtpPingHost. It returns true only
        /// for a Success reply, and false on any other status or on any exception.
        /// </summary>
        public bool IsInternetAvailableFromGooglePing()
        {
            bool bInternetAvailable = false;

            try
            {
                System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping();

                String host = Manager.NetFtpPingHost;

                byte[] buffer = new byte[32];
                int timeout = 10000; // 10 seconds

                System.Net.NetworkInformation.PingOptions pingOptions = new System.Net.NetworkInformation.PingOptions();

                System.Net.NetworkInformation.PingReply reply = ping.Send(host, timeout, buffer, pingOptions);
                if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                {
                    bInternetAvailable = true;
                }
                else
                {
                    bInternetAvailable = false;
                }

                return bInternetAvailable;
            }
            catch (Exception ex)
            {
                bInternetAvailable = false;

            }

            return bInternetAvailable;
        }

        /// <summary>
        /// Blocks until a ping to Manager.NetFtpPingHost succeeds, waiting two Do_While_Delay(2000)
        /// calls with a DoEvents between them after every attempt. Each pass therefore takes the
        /// ping time plus about 4 seconds, and the wait runs even after the successful ping. The
        /// method returns false only if an exception breaks the loop.
        /// </summary>
        public bool CheckInternetConnection()
        {
            bool bConnectionAvaliable = false;

            try
            {

                do
                {
                    Application.DoEvents();
                    bConnectionAvaliable = IsInternetAvailableFromGooglePing();

                    Do_While_Delay(2000);
                    Application.DoEvents();

                    Do_While_Delay(2000);

                } while (bConnectionAvaliable != true);
            }
            catch (Exception ex)
            {

            }
            return bConnectionAvaliable;
        }

        #endregion

        #region "FTP DotNet Connect / Login"

        /// <summary>
        /// Performs a plain two-step login: USER must be answered with 331 and PASS with 230, and
        /// there is no ACCT step. For example, a server that answers USER with 230 directly is
        /// treated as a failure. After success it sends PWD and SYST and sets FtpConnected.
        /// </summary>
        private bool Login_Net_OtherFTPServers(String strURL, Int32 intPort, String sUser, String sPass)
        {
            string strResponse = "";
            string strRetCode = "";

            bool bSuccessLogin = false;


            try
            {

                ftpClientNet.Server = strURL;
                ftpClientNet.ServerPort = intPort;
                ftpClientNet.Username = sUser;
                ftpClientNet.Password = sPass;

                strResponse = SendCommandToServer_Net("USER " + sUser);

                // The reply code is taken from the client's FtpReplyMessage, not from the returned
                // response string, which is used only for logging.
                strRetCode = getFtpCode_Net(ftpClientNet.FtpReplyMessage);

                if (strRetCode != "331")
                {
                    Manager.WriteLog("Server did not respond Properly, Response: " + strResponse, 0);

                    return false;
                }

                strResponse = SendCommandToServer_Net("PASS " + sPass);

                strRetCode = getFtpCode_Net(ftpClientNet.FtpReplyMessage);

                if (strRetCode != "230")
                {
                    Manager.WriteLog("Server did not respond Properly, Response: " + strResponse, 0);

                    return false;
                }

                bSuccessLogin = true;



                ftpClientNet.SendCommand("PWD");
                ftpClientNet.SendCommand("SYST");

                ftpClientNet.FtpConnected = true;

                

            }
            catch (Exception ex)
            {

                // An exception thrown after both replies passed still returns true, but leaves
                // FtpConnected false and logs nothing, because bSuccessLogin is already set.
                ftpClientNet.FtpConnected = false;
               
                if (!bSuccessLogin)
                    Manager.WriteLog("Excp(Login_Net_OtherFTPServers) - " + ex.Message.ToString(), 0);

                


            }


            return bSuccessLogin;
        }

        /// <summary>
        /// Resolves strURL to an IP address, loads the stored credentials into the shared sUsername
        /// and sPassword fields, creates the client if needed, raw-connects, and logs in through
        /// Login_Net_OtherFTPServers. A failed RawConnect is only logged, and the method carries on
        /// with whatever state the client is left in.
        /// </summary>
        public bool ConnectToOtherFTPServer_Net(String strURL, Int32 intPort)
        {
            bool bConnected = false;

            strURL = GetIPAddressFromHostName(strURL, true);
           
            String Host;

            try
            {
                sUsername = Preferences.FTPLogin;
                sPassword = Preferences.FTPPassword;

                try
                {

                    if (ftpClientNet == null) ftpClientNet = new rbFTPTransfer.FTPClient();

                    Host = ftpClientNet.RawConnect(strURL, intPort);

                }
                catch (Exception ex)
                {
                    Manager.WriteLog("Excp(RawConnect-1) - " + (ex.InnerException ?? ex).Message.ToString(), 0);
                   

                }

                if (gbForcePassive) ftpClientNet.Passive = true;

                // welcomMess is refreshed only when the reply code is 220. With any other code it
                // keeps its previous value, which may come from an earlier session.
                try { if (ftpClientNet.FtpReplyCode == "220") welcomMess = ftpClientNet.FtpReplyMessage; } catch { }

                Manager.WriteLog("welcomMess : " + welcomMess.ToString());

               
                if (welcomMess != null)
                {

                    bConnected = Login_Net_OtherFTPServers(strURL, intPort, sUsername, sPassword);
                }
            }

            catch (Exception ex)
            {
                Manager.WriteLog("Excp(ConnectToOtherFTPServer_Net) - " + ex.Message.ToString(), 0);
            }

            return bConnected;
        }


        /// <summary>
        /// Fetches restoreconfig.ini over the active transport, copies its [http] settings into
        /// Manager, deletes the local copy, and then closes and clears the active client in every
        /// case. It also clears bFirstTimeDoLogin, so Login_Net does not repeat the fetch.
        /// blnDownload is never set, so the return value is always false.
        /// </summary>
        private bool DownloadFile_RestoreConfigini(string sSubfolder, string sStorename, string sDownloadFile, long lngResumeSize, long lngPrepSize, string sStatusOriginalName)
        {
            bool blnDownload = false;
            FtpFile ftpGetFile = null;

            string IniStringValue = "";

            // Resetting these first means that a missing, empty or unreadable config file leaves
            // HTTP download switched off.
            Manager.IsHttpDownload = false;
            Manager.HTTPURL = "";

            try
            {
                Manager.WriteLog("DFRC-1 => " + sDownloadFile);
                if (Manager.IsFTPDownload)
                {
                    try
                    {
                        Manager.WriteLog("DFRC-1.1 => " + sDownloadFile);
                        // The remote size is queried first, and the session transfer runs only for
                        // a size above zero. A missing or empty remote file therefore produces no
                        // local file, and the settings stay cleared. The incoming lngPrepSize is
                        // overwritten here.
                        lngPrepSize = ftpClientNet.GetFTPFileSize(sStorename);

                        if (lngPrepSize > 0) ftpClientNet.GetFTPFileSessionInfo(sStorename, sDownloadFile, lngResumeSize, lngPrepSize, sStatusOriginalName);
                    }
                    catch (Exception ex)
                    {

                    }
                    Manager.WriteLog("DFRC-1.2 => " + sDownloadFile);
                }
                else
                {
                    try
                    {
                        Manager.WriteLog("DFRC-1.3 => " + sDownloadFile);
                        // This branch uses the other client, ftpClient, in ASCII mode. The remote
                        // path is sFTPDirectory joined with sSubfolder, followed by the file name.
                        ftpClient.FileType = FileType.Ascii;
                        ftpGetFile = ftpClient.Get(Manager.AppendFS(sFTPDirectory , sSubfolder) + sStorename, sDownloadFile);
                    }
                    catch (Exception ex)
                    {

                    }
                    Manager.WriteLog("DFRC-1.4 => " + sDownloadFile);

                }

                Manager.WriteLog("DFRC-2 => " + sDownloadFile);

                try
                {
                    if (File.Exists(sDownloadFile))
                    {
                       
                        Manager.WriteLog("DFRC-2.1 => " + sDownloadFile);
                        FileInfo fileInfo = new FileInfo(sDownloadFile);
                        long FileSizeInBytes = fileInfo.Length;

                        // Only a non-empty file is parsed and deleted. A zero-byte local file is
                        // left on disk.
                        if (FileSizeInBytes > 0)
                        {
                           
                            Manager.WriteLog("DFRC-2.2 => " + sDownloadFile);
                            IniStringValue = GetIniFileString(sDownloadFile, "http", "IsHttpDownload", "");

                            // HTTP download is enabled only when IsHttpDownload is "true" in any
                            // letter case and url is non-empty. For example, IsHttpDownload=TRUE
                            // with an empty url first sets the flag, then the else branch below
                            // clears it again. IsHttpDownload=false with a url stores the URL but
                            // leaves the flag false.
                            if (!string.IsNullOrEmpty(IniStringValue))
                            {
                                if (IniStringValue.ToLower() == "true")
                                {
                                    Manager.IsHttpDownload = true;
                                }
                            }

                            IniStringValue = GetIniFileString(sDownloadFile, "http", "url", "");

                            if (!string.IsNullOrEmpty(IniStringValue))
                            {
                                Manager.HTTPURL = IniStringValue;
                            }
                            else
                            {
                                Manager.IsHttpDownload = false;
                            }

                            try
                            {
                                Manager.WriteLog("DELE(DFRC) -  " + sDownloadFile);
                                File.Delete(sDownloadFile);
                            }
                            catch (Exception ex)
                            {

                            }

                        }
                    }
                }
                catch (Exception ex)
                {
                    Manager.WriteLog("Excp(DownloadFile_RestoreConfigini()) Ex: " + ex.Message.ToString(), 0);

                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(DownloadFile_RestoreConfigini(1)) Ex: " + ex.Message.ToString(), 0);

            }


            try
            {
                Manager.WriteLog("DFRC-3 => " + sDownloadFile);
                // Only the client that performed the fetch is torn down: ftpClientNet when
                // IsFTPDownload is set, otherwise ftpClient. After a first login through
                // Login_Net, ftpClientNet is therefore null when IsFTPDownload is true.
                if (Manager.IsFTPDownload)
                {
                    Manager.WriteLog("DFRC-3.1 => " + sDownloadFile);
                    ftpClientNet.FtpConnected = false;

                    ftpClientNet.DisConnect();

                    ftpClientNet = null;
                    Manager.WriteLog("set ftpClientNet null - DRC", 3);
                }
                else
                {
                    Manager.WriteLog("DFRC-3.2 => " + sDownloadFile);
                    ftpClient.Dispose();
                    ftpClient.Close();
                    ftpClient = null;
                }
            }
            catch (Exception ex)
            {
            }

            bFirstTimeDoLogin = false;

            if (Manager.IsHttpDownload)
            {
                Manager.WriteLog("IsHttpDownload: " + Manager.IsHttpDownload.ToString(), 0);
                Manager.WriteLog("Http Url: " + Manager.HTTPURL, 0);
            }


            Manager.WriteLog("DFRC-4 => " + sDownloadFile);
            return blnDownload;
        }

        /// <summary>
        /// Builds the login in three forms. With gbUseAccount and mbLoginSendVersion, it
        /// raw-connects, appends the client version to the user name, and encodes the credentials
        /// with a key taken from the welcome message. With gbUseAccount alone, or without it, it
        /// sends the stored credentials unchanged. It reads Token and TokenCheck from
        /// BackupSetUp.ini in the ClientDB folder named in the registry. sFTPDirectory is reset to
        /// "/" after any attempt that does not throw, whether or not the login succeeded.
        /// </summary>
        public bool ConnectToServer_Net(String strURL, Int32 intPort)
        {
            strURL = GetIPAddressFromHostName(strURL, true);
            string localVersion = "14.00.000";

            bool success = false;
            String Host = null;
            String serverResponse = null;
            String serverChallenge = null;
            String enc_UserName = null;
            String enc_Pass = null;
            String userName = null;
            String Password = null;
            String ClientDB = "";
            string basefolder = "";
            string token = "";
            string tkchk = "";

            int itPosKey;

            RBSysLibNet82.cCryptoSys oCRBSysLibNet = new RBSysLibNet82.cCryptoSys();

            sUsername = Preferences.FTPLogin;
            sPassword = Preferences.FTPPassword;

            sAccount = Preferences.Authentication;

            Manager.WriteLog("ConnectToServer_Net()...");

            try
            {
                RegistryKey regKeyRoot = Microsoft.Win32.Registry.LocalMachine;

                // A missing key or ClientDB value throws here. The catch clears the token, and
                // tkchk stays empty, so no token is appended to the user name later.
                RegistryKey regKeyAppRoot = regKeyRoot.OpenSubKey(@"Software\FennoVik, Inc.\Remote Backup\Settings");

                ClientDB = regKeyAppRoot.GetValue("ClientDB").ToString();
                basefolder = Path.Combine(ClientDB, "BackupSetUp.ini");
                
                token = GetIniFileString(basefolder, "NGClient", "Token", "");
                tkchk = GetIniFileString(basefolder, "NGClient", "TokenCheck", "");
            }
            catch (Exception ex)
            {
                token = "";
            }

            try
            {
                Manager.WriteLog("gbUseAccount - " + gbUseAccount.ToString());
                if (gbUseAccount)
                {
                    Manager.WriteLog("mbLoginSendVersion - " + mbLoginSendVersion.ToString());
                    if (mbLoginSendVersion)
                    {
                        try
                        {
                            string AltServerIP = "";

                            // The AltSer value is read only when Filters.RTYPE_WEB is false. Any
                            // read failure is logged, and AltServerIP stays empty.
                            if (!Filters.RTYPE_WEB)
                            {

                                try
                                {
                                    RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\FennoVik, Inc.\Remote Backup\Settings", false);

                                    AltServerIP = key.GetValue("AltSer", "").ToString();
                                }
                                catch (Exception ex)
                                {
                                    Manager.WriteLog("Excp(reg) - " + (ex.InnerException ?? ex).Message.ToString(), 0);
                                }

                            }
                            // Example with sUsername "u1": with no AltSer value the user name
                            // becomes "u1$V.14.00.000"; with AltSer "A" it becomes
                            // "A$$$u1$V.14.00.000".
                            if (AltServerIP == "")
                            {
                                userName = sUsername + "$V." + localVersion;
                            }
                            else
                            {
                                userName = AltServerIP + "$$$" + sUsername + "$V." + localVersion;
                            }

                            if (gbSecuredLogin)
                            {
                                Password = sPassword;
                            }
                            else
                                Password = sPassword;

                            // Host is reused here as a two-character marker, two 0xFF characters,
                            // which is searched for in the welcome text to locate the challenge.
                            char Headerc = (char)0xFF;

                            Host = Headerc.ToString();
                            Host += Headerc;

                            try
                            {

                                if (ftpClientNet == null) ftpClientNet = new rbFTPTransfer.FTPClient();

                                // This is the only branch that opens the connection. The other
                                // branches below call Login_Net on the existing ftpClientNet
                                // without a RawConnect.
                                serverResponse = ftpClientNet.RawConnect(strURL, intPort);

                            }
                            catch (Exception ex)
                            {
                                Manager.WriteLog("Excp(RawConnect-3) Ex: " + ex.Message.ToString(), 0);

                            }

                            if (gbForcePassive) ftpClientNet.Passive = true;

                            try { if (ftpClientNet.FtpReplyCode == "220") welcomMess = ftpClientNet.FtpReplyMessage; } catch { }


                            // The "$v14" marker is removed from the welcome text. The "$v15"
                            // marker is removed as well and sets Global.AdvFtpServer, which
                            // selects Encrypt instead of the library encryptor below. AdvFtpServer
                            // is never reset in this method.
                            try { if (welcomMess.Contains("$v14")) welcomMess = welcomMess.Replace("$v14", ""); } catch { }
                            try { if (welcomMess.Contains("$v15")) { Global.AdvFtpServer = true;  welcomMess = welcomMess.Replace("$v15", ""); } } catch { }

                          

                            Manager.WriteLog("gTokenstring : " + (string.IsNullOrEmpty(token) ? "" : "****"));
                            Manager.WriteLog("welcomMess : " + welcomMess.ToString());
                            if (welcomMess != null)
                            {


                                // If the double marker is absent, the fallback re-reads the
                                // welcome text as ASCII, where every non-ASCII UTF-8 byte becomes
                                // '?', so each 0xFF character appears as "??". It then parses the
                                // text after the last "??" as an integer. A parse failure leaves
                                // itPosKey at -1.
                                itPosKey = welcomMess.LastIndexOf(Host);

                                Manager.WriteLog("itPosKey : " + itPosKey.ToString());
                                if (itPosKey == -1)
                                {
                                    try
                                    {
                                        string strTmp1 = System.Text.Encoding.ASCII.GetString(System.Text.Encoding.UTF8.GetBytes(welcomMess));
                                        string strTmp = strTmp1.Substring(strTmp1.LastIndexOf("??") + 2, strTmp1.Length - strTmp1.LastIndexOf("??") - 2);
                                        itPosKey = Convert.ToInt32(strTmp);

                                    }
                                    catch { }
                                }


                                if (itPosKey >= 0)
                                {

                                    try
                                    {
                                        // The challenge is the text after the two-character
                                        // marker, minus the final character. For example, "AB" +
                                        // marker + "2600." has the marker at index 2 and length 9,
                                        // so Substring(4, 4) gives "2600".
                                        serverChallenge = welcomMess.Substring(itPosKey + 2, welcomMess.Length - itPosKey -3);
                                    }
                                    catch { }

                                    if (string.IsNullOrEmpty(serverChallenge))
                                    {
                                        string strTmp1 = System.Text.Encoding.ASCII.GetString(System.Text.Encoding.UTF8.GetBytes(welcomMess));
                                        string strTmp = strTmp1.Substring(strTmp1.LastIndexOf("??") + 2, strTmp1.Length - strTmp1.LastIndexOf("??") - 2);

                                        serverChallenge = strTmp;
                                    }

                                    // A challenge that is not numeric throws here into the catch
                                    // below, which logs the error and leaves success false without
                                    // sending any login.
                                    long serverraw = Convert.ToInt64(serverChallenge);
                                    long serverreal = serverraw / 13;

                                    string randomNo = "00000";

                                    try
                                    {
                                        using (System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                                        {
                                            byte[] randomBytes = new byte[4];
                                            rng.GetBytes(randomBytes);
                                            // Builds a five-digit key from four random bytes
                                            // modulo 99999, in the range 00000 to 99998. For
                                            // example, 123456 % 99999 = 23457 gives "23457". If
                                            // the generator throws, the key stays "00000", or 0.
                                            // This random number, not the challenge value, becomes
                                            // serverreal and is the key used below.
                                            randomNo = (BitConverter.ToUInt32(randomBytes, 0) % 99999).ToString("D5");
                                        }
                                    }
                                    catch (Exception ex)
                                    {

                                    }

                                    serverreal = Convert.ToInt32(randomNo);

                                    // In both modes the user name gets a trailing "x". Only the
                                    // Encrypt mode also appends "$$@$$" and the key to the
                                    // password.
                                    if (Global.AdvFtpServer)
                                    {
                                        enc_UserName = Encrypt(userName, Convert.ToString(serverreal)) + "x";

                                        enc_Pass = Encrypt(Password, Convert.ToString(serverreal)) + "$$@$$" + serverreal;
                                    }
                                    else
                                    {
                                        enc_UserName = oCRBSysLibNet.stringEncrypt(userName, Convert.ToString(serverreal)) + "x";

                                        enc_Pass = oCRBSysLibNet.stringEncrypt(Password, Convert.ToString(serverreal));
                                    }

                                    if (tkchk.ToLower() == "true")
                                    {
                                        if (!string.IsNullOrEmpty(token))
                                        {
                                            enc_UserName = enc_UserName + (char)0xFF + token + "$$@$$" + serverreal;
                                        }
                                        else
                                        {
                                            enc_UserName = enc_UserName + "$$@$$" + serverreal;
                                        }
                                    }
                                    else
                                    {
                                        enc_UserName = enc_UserName + "$$@$$" + serverreal;
                                    }

                                   
        
                                    // The token is masked in the log whenever one is present.
                                    Manager.WriteLog("Enc: " + (string.IsNullOrEmpty(token) ? enc_UserName : enc_UserName.Replace(token, "****")));


                                    success = Login_Net(strURL, intPort, enc_UserName, enc_Pass, sAccount);


                                }
                                else
                                {

                                    // This branch is reached when neither the double marker nor
                                    // the "??" fallback produced a non-negative value. It then
                                    // looks for a single 0xFF character instead.
                                    itPosKey = welcomMess.LastIndexOf((char)0xff);


                                    if (itPosKey == -1)
                                    {
                                        try
                                        {
                                            string strTmp1 = System.Text.Encoding.ASCII.GetString(System.Text.Encoding.UTF8.GetBytes(welcomMess));
                                            string strTmp = strTmp1.Substring(strTmp1.LastIndexOf("??") + 2, strTmp1.Length - strTmp1.LastIndexOf("??") - 2);
                                            itPosKey = Convert.ToInt32(strTmp);

                                        }
                                        catch { }
                                    }





                                    if (itPosKey >= 0)
                                    {

                                        try
                                        {
                                            // The challenge is taken from after the single marker,
                                            // and the final two characters are dropped, because
                                            // the length is Length - pos - 3 while Length - pos -
                                            // 1 characters remain.
                                            serverChallenge = welcomMess.Substring(itPosKey + 1, welcomMess.Length - itPosKey - 3);
                                        }
                                        catch { }

                                        if (string.IsNullOrEmpty(serverChallenge))
                                        {
                                            string strTmp1 = System.Text.Encoding.ASCII.GetString(System.Text.Encoding.UTF8.GetBytes(welcomMess));
                                            string strTmp = strTmp1.Substring(strTmp1.LastIndexOf("??") + 2, strTmp1.Length - strTmp1.LastIndexOf("??") - 2);

                                            serverChallenge = strTmp;
                                        }

                                        long serverraw = Convert.ToInt64(serverChallenge);
                                        // Here the challenge divided by 13 is used directly as the
                                        // key, with integer division. For example, 2600 gives 200
                                        // and 2605 also gives 200.
                                        long serverreal = serverraw / 13;

                                        if (Global.AdvFtpServer)
                                        {
                                            enc_UserName = Encrypt(userName, Convert.ToString(serverreal)) + "$$@$$" + serverreal;

                                            enc_Pass = Encrypt(Password, Convert.ToString(serverreal)) + "$$@$$" + serverreal;
                                        }
                                        else
                                        {
                                            enc_UserName = oCRBSysLibNet.DxxDecrypt(userName, Convert.ToString(serverreal));

                                            enc_Pass = oCRBSysLibNet.DxxDecrypt(Password, Convert.ToString(serverreal));
                                        }

                                        Manager.WriteLog("Enc: " + enc_UserName);

                                        success = Login_Net(strURL, intPort, enc_UserName, enc_Pass, sAccount);

                                    }
                                    else if (itPosKey < 0)
                                    {
                                        success = Login_Net(strURL, intPort, userName, Password, sAccount);
                                    }
                                }
                            }
                            else
                            {
                                success = Login_Net(strURL, intPort, userName, Password, sAccount);
                            }
                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp(ConnectToServer_Net) - " + (ex.InnerException ?? ex).Message.ToString(), 0);
                            Manager.WriteLog("Excp(StackTrace) - " + ex.StackTrace.ToString(), 0);
                        }
                    }
                    else
                    {

                        // Both gbSecuredLogin branches send the stored credentials unchanged and
                        // pass no account. No RawConnect happens on this path.
                        Manager.WriteLog("gbSecuredLogin1 - " + gbSecuredLogin.ToString());
                        if (gbSecuredLogin)
                        {
                            enc_UserName = sUsername;
                            enc_Pass = sPassword;
                        }
                        else
                        {
                            enc_UserName = sUsername;
                            enc_Pass = sPassword;
                        }

                        if (gbForcePassive) ftpClientNet.Passive = true;
                        Manager.WriteLog("calling Login()..");

                        success = Login_Net(strURL, intPort, enc_UserName, enc_Pass, "");
                    }
                }
                else
                {
                    Manager.WriteLog("gbSecuredLogin2 - " + gbSecuredLogin.ToString());

                    if (gbSecuredLogin)
                    {
                        enc_UserName = sUsername;
                        enc_Pass = sPassword;
                    }
                    else
                    {
                        enc_UserName = sUsername;
                        enc_Pass = sPassword;
                    }

                    if (gbForcePassive) ftpClientNet.Passive = true;

                    Manager.WriteLog("calling Login()..");


                    success = Login_Net(strURL, intPort, enc_UserName, enc_Pass, "");

                }

                sFTPDirectory = "/";

                Manager.WriteLog("sFTPDirectory - " + sFTPDirectory);
            }

            catch (Exception ex)
            {
                // The two socket messages are matched by text. Either one adds "Unable to Connect
                // Server" to the status list, and any other error is logged with its stack trace.
                sFtpError = ex.Message;

                if (ex.Message.ToString().Contains("No connection could be made because the target machine actively refused"))
                {

                    Manager.WriteLog("Unable to Connect Server", 0);
                    AddStatus("Unable to Connect Server");

                }
                else if (ex.Message.ToString().Contains("A connection attempt failed because the connected party did not properly respond after a period of time"))
                {
                    Manager.WriteLog("Unable to Connect Server", 0);
                    AddStatus("Unable to Connect Server");

                }
                else
                {
                    Manager.WriteLog("Error in connecting to server - " + (ex.InnerException ?? ex).Message.ToString(), 0);
                    Manager.WriteLog("Excp(StackTrace) - " + ex.StackTrace.ToString(), 0);

                }
               

            }


            return success;
        }

        /// <summary>
        /// Walks the standard FTP login exchange. USER must return 331. PASS must return 230
        /// (logged in) or 332 (account needed). On 332, ACCT is sent with sAcct, and its reply must
        /// be 230. For example, PASS answered with 332 and ACCT answered with 530 logs the
        /// credentials hint and returns false. After success it sends PWD and SYST, sets
        /// FtpConnected, and on a first login fetches the restore config.
        /// </summary>
        private bool Login_Net(String strURL, Int32 intPort, String sUser, String sPass,String sAcct)
        {
            string strResponse = "";
            string strRetCode = "";

            string strFTPCommand = "";
            bool bSuccessLogin = false;


            try
            {
                ftpClientNet.Server = strURL;
                ftpClientNet.ServerPort = intPort;
                ftpClientNet.Username = sUser;
                ftpClientNet.Password = sPass;

                // Account is assigned only when sAcct is non-empty, so an empty value leaves any
                // earlier Account on a reused client unchanged.
                if (!string.IsNullOrEmpty(sAcct)  )  ftpClientNet.Account = sAcct;


                strFTPCommand = "USER";
                strResponse = SendCommandToServer_Net("USER " + sUser);

                strRetCode = getFtpCode_Net(ftpClientNet.FtpReplyMessage);

                if (strRetCode != "331")
                {
                    Manager.WriteLog("Server did not respond Properly, Response: " + strResponse, 0);

                    return false;
                }

                strFTPCommand = "PASS";
                strResponse = SendCommandToServer_Net("PASS " + sPass);

                strRetCode = getFtpCode_Net(ftpClientNet.FtpReplyMessage);

                if (strRetCode != "332" && strRetCode != "230")
                {
                    Manager.WriteLog("Server did not respond Properly, Response: " + strResponse, 0);

                    return false;
                }

                strFTPCommand = "ACCT";
                if (strRetCode == "332")
                {
                    strResponse = SendCommandToServer_Net("ACCT " + sAcct);

                    strRetCode = getFtpCode_Net(ftpClientNet.FtpReplyMessage);
                }

                if (strRetCode != "230")
                {
                    if (strRetCode == "530")
                    {
                        Manager.WriteLog("Please Check the Username, Password and Account Group. Response: " + strResponse, 0);

                        return false;
                    }
                    else
                    {
                        Manager.WriteLog("Server did not respond Properly, Response: " + strResponse, 0);

                        return false;
                    }
                }

                bSuccessLogin = true;

                
                                              

                ftpClientNet.SendCommand("PWD");
                ftpClientNet.SendCommand("SYST");

                ftpClientNet.FtpConnected = true;

               // On a first login this fetch also disconnects the active client, sets ftpClientNet
               // to null when IsFTPDownload is true, and clears bFirstTimeDoLogin, so later logins
               // skip it.
               if(bFirstTimeDoLogin)  DownloadFile_RestoreConfigini("","restoreconfig.ini", Manager.AppendBS(Preferences.TempPath) + "restoreconfig.ini",0,0,"");

                

            }
            catch (Exception ex)
            {
                // As in the other login, an exception after the final 230 still returns true, but
                // leaves FtpConnected false without a log entry.
                ftpClientNet.FtpConnected = false;
                if (!bSuccessLogin)
                    Manager.WriteLog("Excp(Login_Net) - " + ex.Message.ToString(), 0);
               

            }


            return bSuccessLogin;
        }


        /// <summary>
        /// Does nothing when ftpClientNet is already null. Otherwise it disconnects, ignoring any
        /// error, clears the connected flag and the client, waits 3 seconds, and calls
        /// DoLogin(false) with DoEvents afterwards to keep the form responsive.
        /// </summary>
        private void Disconnect_NET_FTP()
        {
            try
            {
                Manager.WriteLog("Disconnect_NET_FTP()",3);
                if (ftpClientNet != null)
                {
                    try
                    {
                        ftpClientNet.DisConnect();
                    }
                    catch (Exception ex)
                    {
                    }
                    // The flag is cleared even if DisConnect threw, so the session is always
                    // treated as closed before the client reference is dropped.
                    ftpClientNet.FtpConnected = false;

                        Manager.WriteLog("set ftpClientNet null - kimo(5)", 3);
                        ftpClientNet = null;
                        Do_While_Delay(3000);
                        DoLogin(false); 
                      
                        Application.DoEvents();
                }
            }
            catch (Exception ex)
            {
            }
        }




        #endregion
    }
}
