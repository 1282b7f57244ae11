/*
 * Deletes a queue of remote files over FTP, using several Dart.Ftp connections in parallel.
 * AddToSessionQueue either reuses the connections stored in Global.Ftpsessions or opens
 * NumberOfConcurrentSessions new ones. Each new connection logs in with a custom USER/PASS/ACCT
 * handshake that encrypts the login and password with a random per-connection key. It then starts
 * one StartDelete worker per array slot and blocks until all of them finish. The workers drain the
 * shared deleteQueue concurrently and call ReconnectFTP, which repeats the same login steps, when
 * a connection is down or a delete throws. SendCommandToServer, getFtpCode and GetFTPReply turn
 * raw commands and exceptions into reply text and three-character reply codes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

using Dart.Ftp;
namespace FenneFen
{
    /// <summary>
    /// Holds the connection settings and the shared delete queue for one batch. The static counters
    /// and status text are shared by every instance in the process.
    /// </summary>
    public class FtpSession
    {
        #region Variables
        public string strFTPURL = null;
        public string strFTPPort = null;
        private int miFailsafeIX = 0;
        private int miFailsafeCount = 0;
        private int gFTPTimeout = 60;
        private string sFTPError = null;
        private string[] mIPArray;
        private bool gbForcePassive = true;
        public string sUsername = null;
        private string sFTPDirectory = "/";
        private bool mbLoginSendVersion = true;
        public string serverURL = null;
        public string ServerPort = null;
        public string Username = null;
        public string Password = null;
        public string AccountGroup = null;
        public string SubFolder = null;
        public string Version = null;
        private int intRestoreConnCNT = 0;
        /// <summary>
        /// Work list shared by all StartDelete workers; ConcurrentQueue lets several tasks dequeue
        /// at once without extra locking. Fill it before calling AddToSessionQueue, because the
        /// count is read once at the start.
        /// </summary>
        public ConcurrentQueue<FtpDownload> deleteQueue = new ConcurrentQueue<FtpDownload>();
        /// <summary>
        /// Used only for the login encryption when the server's welcome text lacks the "$v15"
        /// marker.
        /// </summary>
        RBSysLibNet82.cCryptoSys LibObj = new RBSysLibNet82.cCryptoSys();
        /// <summary>
        /// Static, so a later batch overwrites the value; AddToSessionQueue sets it to the queue
        /// length at start.
        /// </summary>
        public static long TotalFilesSelected = 0;
        /// <summary>
        /// Static and never reset here, so it keeps counting successful deletes across batches.
        /// </summary>
        public static long TotalFilesTransferred = 0;
        public string strVersion;
        /// <summary>
        /// Parsed into the connection's MaxRate; empty or non-numeric text becomes 0.
        /// </summary>
        public string sThrottle = "";
        /// <summary>
        /// Overwritten on every connect with the host and port from Preferences, which are then
        /// used for the endpoint.
        /// </summary>
        public string sHost = "";
        public string sPort = "";
        public string sUName = "";
        public string sPassword = "";
        public string sAccount = "";

        public string remotePath = "";

        /// <summary>
        /// Number of connections opened, and so of delete workers started, when no sessions are
        /// stored in Global.Ftpsessions.
        /// </summary>
        public static int NumberOfConcurrentSessions { get; set; } = 10;

        public string str_MC_URL = null;
        public string str_MC_Port = null;
        #endregion
        #region Methods
        /// <summary>
        /// Sends one raw command and returns the reply text. On an exception it returns the text
        /// GetFTPReply extracts from the exception message, which may be null, so callers must
        /// accept a null reply.
        /// </summary>
        private string SendCommandToServer(Dart.Ftp.Ftp ftpNewClient, string strCommand)
        {
            Manager.WriteLog("Calling SendCommandToServer().");
            // The password command is logged as "PASS ****" so the encrypted password never
            // reaches the log.
            Manager.WriteLog("SendCommandToServer() => strCommand : " + (strCommand != null && strCommand.StartsWith("PASS ") ? "PASS ****" : strCommand));
            Dart.Ftp.Response strReply = null;
            string strFTPReply = null;
            try
            {
                strReply = ftpNewClient.Send(strCommand);
            }
            catch (Exception Ex)
            {
                strFTPReply = GetFTPReply(Ex.Message.ToString());
                Manager.WriteLog("Excp(SendCommandToServer()). Reply: " + strFTPReply + ", Ex : " + Ex.Message);
            }
            if (strReply == null)
                return strFTPReply;
            return strReply.ToString();
        }

        /// <summary>
        /// Extracts the three-character FTP reply code, e.g. "230 Logged in" gives "230". Null
        /// input gives null, and so does text too short for Substring, because the
        /// ArgumentOutOfRangeException is caught.
        /// </summary>
        private string getFtpCode(string sReply)
        {
            string strCode = null;
            try
            {
                Manager.WriteLog("Calling getFtpCode().");
                if (sReply != null)
                {
                    // A reply starting with a carriage return is taken to begin with "\r\n", so
                    // two characters are skipped: "\r\n530 Denied" gives "530".
                    if (sReply.StartsWith("\r"))
                    {
                        strCode = sReply.Substring(2, 3);
                    }
                    else
                    {
                        strCode = sReply.Substring(0, 3);
                    }
                }
                Manager.WriteLog("getFtpCode() => strCode : " + strCode);
            }
            catch (Exception Ex)
            {
                Manager.WriteLog("Excp(getFtpCode()). Reply: " + sReply + ", Ex : " + Ex.Message);
                strCode = null;
            }
            return strCode;
        }

        /// <summary>
        /// Despite the parameter name, this receives an exception message and returns the part
        /// after the second colon. "a:b: 530 Not logged in" gives "530 Not logged in".
        /// </summary>
        private string GetFTPReply(string strCommand)
        {
            Manager.WriteLog("GetFTPReply(). --> strCommand : " + strCommand);
            string strSendFTPCommand = null;
            try
            {
                string[] strTokens = strCommand.Split(':');
                if (strTokens != null && strTokens.Length > 0)
                {
                    // Only a message with exactly two colons is parsed; one with fewer or more
                    // colons returns null, e.g. "a: b" or "a:b:c:d".
                    if (strTokens.Length == 3)
                    {
                        strSendFTPCommand = strTokens[2].ToString().Trim();
                    }
                }
            }
            catch (Exception Ex)
            {
                strSendFTPCommand = null;
            }
            return strSendFTPCommand;
        }

        private static List<ListEntry> ftpList = new List<ListEntry>();
        public static string TransferStatus = "";

        /// <summary>
        /// Entry point for a delete batch. It is async void, so callers cannot await it and
        /// exceptions do not propagate; every failure is only logged. The method blocks its
        /// caller's thread on downloads.Wait() until all workers end.
        /// </summary>
        public async void AddToSessionQueue()
        {
            try
            {
                TotalFilesSelected = deleteQueue.Count;
                Manager.WriteLog("TotalFilesSelected => " + TotalFilesSelected);
                // Slots whose connection attempt fails or throws stay null in this array, and a
                // worker is still started for them.
                Ftp[] sessions = new Ftp[NumberOfConcurrentSessions];
                try
                {
                    // Stored sessions from an earlier batch are reused as they are; StartDelete
                    // reconnects any that have since dropped.
                    if (Global.Ftpsessions != null && Global.Ftpsessions.Length > 0)
                    {
                        sessions = Global.Ftpsessions;
                        Global.ReuseFTPConnection = true;
                    }
                    else
                    {
                        Global.ReuseFTPConnection = false;
                        for (int i = 0; i < NumberOfConcurrentSessions; i++)
                        {
                            try
                            {
                                Ftp ftpNewClient = new Ftp();

                                Int32 throttle;
                                try
                                {
                                    // Convert.ToInt32 throws on text such as "" or "abc", so the
                                    // throttle falls back to 0.
                                    throttle = Convert.ToInt32(sThrottle);
                                }
                                catch
                                {
                                    throttle = 0;
                                }
                                ftpNewClient.Session.MaxRate = throttle;

                                sHost = str_MC_URL;
                                sPort = str_MC_Port;

                                sHost = Preferences.ServerURL;
                                sPort = Preferences.FTPPort;

                                Int32 port;
                                try
                                {
                                    port = Convert.ToInt32(sPort);
                                }
                                catch
                                {
                                    // A port string that cannot be converted, e.g. "abc", falls
                                    // back to the standard FTP port 21.
                                    port = 21;
                                }

                                ftpNewClient.Session.RemoteEndPoint = new IPEndPoint(sHost, port);
                                ftpNewClient.Session.Username = sUName;
                                ftpNewClient.Session.Password = sPassword;
                                ftpNewClient.Session.Account = sAccount;

                                Response dartResponse = null;
                                string welcomMess = null;
                                string strFTPReply = null;
                                string strFtpCode = null;
                                string sCommand = null;

                                string sFinalPassword = "";
                                string sEncryptedName = null;
                                string sEncryptedPass = null;

                                if (ftpNewClient.Connected == false)
                                {
                                    string sFinalLogin;
                                    // Login text is the trimmed user name plus "$V." plus the
                                    // version, e.g. user "user1" and version "X" give "user1$V.X".
                                    sFinalLogin = sUName.Trim() + "$V." + strVersion;

                                    string ST_AltSerialNo = "";
                                    string ST_LoginRcdID = "";

                                    if (ST_AltSerialNo.Trim() != "")
                                    {
                                        sFinalLogin = ST_AltSerialNo + "$$$" + sFinalLogin;
                                    }

                                    if (ST_LoginRcdID.Trim() != "")
                                    {
                                        sFinalLogin = sFinalLogin + "[" + ST_LoginRcdID.Trim() + "]";
                                    }

                                    sFinalPassword = sPassword.Trim();

                                    // Waits half a second before each connect, so opening ten
                                    // sessions adds about five seconds of sleeping.
                                    Thread.Sleep(500);

                                    // Connects to the host name from the endpoint set above; the
                                    // login itself is sent by hand with raw commands below rather
                                    // than through Session.Username and Password.
                                    dartResponse = ftpNewClient.Connect(ftpNewClient.Session.RemoteEndPoint.HostNameOrAddress);

                                    //'Check for welcome message
                                    if (dartResponse.Code == 220)
                                    {
                                        // Only a 220 greeting starts the login; any other code is
                                        // logged and the slot stays empty.
                                        welcomMess = dartResponse.Text;

                                        try
                                        {
                                            if (welcomMess.Contains("$v14"))
                                                welcomMess = welcomMess.Replace("$v14", "");
                                        }
                                        catch
                                        {
                                        }

                                        try
                                        {
                                            if (welcomMess.Contains("$v15"))
                                            {
                                                // Global flag; this code only ever sets it to true,
                                                // so once one greeting carries "$v15", every later
                                                // login in the process also uses the AES path.
                                                Global.AdvFtpServer = true;
                                                welcomMess = welcomMess.Replace("$v15", "");
                                            }
                                        }
                                        catch
                                        {
                                        }

                                        string number = "00000";
                                        try
                                        {
                                            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                                            {
                                                byte[] randomBytes = new byte[4];
                                                rng.GetBytes(randomBytes);
                                                // A random 32-bit value reduced modulo 99999 gives 0
                                                // to 99998, and "D5" pads it to five digits. For
                                                // example, 1234567 % 99999 = 34579 gives "34579",
                                                // and 42 gives "00042".
                                                int x = (int)(BitConverter.ToUInt32(randomBytes, 0) % 99999);
                                                number = x.ToString("D5");
                                            }
                                        }
                                        catch (Exception ex)
                                        {

                                        }

                                        // This number is used to encrypt the username and password and is later sent back to the FTP server.
                                        long orgEncrypKey = Convert.ToInt32(number);

                                        // The key goes back to the server as plain digits with
                                        // leading zeros dropped, because of the int conversion:
                                        // "00042" is sent as "42".
                                        if (Global.AdvFtpServer)
                                        {
                                            sEncryptedName = Encrypt(sFinalLogin, Convert.ToString(orgEncrypKey));
                                            // In the AES mode the password also carries "$$@$$"
                                            // and the key, e.g. "<base64>$$@$$42".
                                            sEncryptedPass = Encrypt(sFinalPassword, Convert.ToString(orgEncrypKey)) + "$$@$$" + orgEncrypKey.ToString();
                                        }
                                        else
                                        {
                                            // In the other mode both values are encrypted by the
                                            // RBSysLibNet82 library, and only the user name
                                            // carries the key.
                                            sEncryptedName = LibObj.stringEncrypt(sFinalLogin, Convert.ToString(orgEncrypKey));
                                            sEncryptedPass = LibObj.stringEncrypt(sFinalPassword, Convert.ToString(orgEncrypKey));
                                        }

                                        // The user name always ends with "x$$@$$" and the key,
                                        // e.g. "<cipher>x$$@$$42", in both modes.
                                        sEncryptedName = sEncryptedName + "x$$@$$" + orgEncrypKey.ToString();

                                        ////' Sending encrypted username
                                        sCommand = "USER";

                                        // The reply codes from USER, PASS and ACCT are read but
                                        // not checked. A refused login is noticed only if the
                                        // server drops the connection, through the Connected check
                                        // below.
                                        strFTPReply = SendCommandToServer(ftpNewClient, "USER " + sEncryptedName);

                                        strFtpCode = getFtpCode(strFTPReply);


                                        ////' Sending encrypted password
                                        sCommand = "PASS";
                                        strFTPReply = SendCommandToServer(ftpNewClient, "PASS " + sEncryptedPass);

                                        strFtpCode = getFtpCode(strFTPReply);


                                        ////' Sending raw account request
                                        sCommand = "ACCT";
                                        strFTPReply = SendCommandToServer(ftpNewClient, "ACCT " + sAccount);

                                        strFtpCode = getFtpCode(strFTPReply);


                                        //'Get working directory
                                        strFTPReply = SendCommandToServer(ftpNewClient, "PWD");
                                        // PWD and SYST are sent one after the other, and the PWD
                                        // reply is overwritten before anyone reads it.
                                        strFTPReply = SendCommandToServer(ftpNewClient, "SYST");

                                        if ((ftpNewClient.Connected == true))
                                        {
                                            // A connection is stored only if it is still connected
                                            // after the handshake. Global.Ftpsessions then points
                                            // at this same array, so later batches reuse the
                                            // connections opened here.
                                            sessions[i] = ftpNewClient;
                                            Global.Ftpsessions = sessions;
                                        }
                                    }
                                    else
                                    {
                                        Manager.WriteLog("Ftp-Connection failed, Response code - " + dartResponse.Code.ToString(), 0);
                                    }

                                }
                                // Clears the locals before the next loop pass; each pass declares
                                // fresh ones anyway.
                                dartResponse = null;
                                welcomMess = null;
                                strFTPReply = null;
                                strFtpCode = null;
                                sCommand = null;
                                sEncryptedName = null;
                                sEncryptedPass = null;
                            }
                            catch (Exception Ex)
                            {
                                Manager.WriteLog("Excp(AddToSessionQueue(1)) => ex : " + Ex.Message.ToString(), 0);
                            }
                        }

                    }

                    // Passed to every worker but not used in the delete path, which builds its own
                    // path from each item.
                    remotePath = "/";

                    try
                    {
                        Manager.WriteLog("Global.ReuseFTPConnection => " + Global.ReuseFTPConnection.ToString(), 0);
                        // Starts one StartDelete task per array slot, all sharing deleteQueue, and
                        // waits until every one has finished.
                        Task downloads = Task.WhenAll(Enumerable.Select(sessions, session => StartDelete(session, deleteQueue, remotePath)));
                        downloads.Wait();
                    }
                    catch (Exception Ex)
                    {
                        Manager.WriteLog("Excp(AddToSessionQueue(2)) => ex : " + Ex.Message.ToString(), 0);
                    }

                }
                catch (Exception Ex)
                {
                    Manager.WriteLog("Excp(AddToSessionQueue(1)) => ex : " + Ex.Message.ToString(), 0);
                }

            }
            catch (Exception Ex)
            {
                Manager.WriteLog("Excp(AddToSessionQueue(3)) => ex : " + Ex.Message.ToString(), 0);
            }

        }
        /// <summary>
        /// Encrypts text with AES and returns it as Base64. The key and IV are derived from the
        /// password with PBKDF2 over a fixed salt and 10000 iterations. Any exception makes it
        /// return an empty string, which the caller still sends.
        /// </summary>
        public static string Encrypt(string plainText, string password)
        {
            try
            {
                byte[] salt = System.Text.Encoding.UTF8.GetBytes("PLACEHOLDER_SALT");

                using (Aes aes = Aes.Create())
                {
                    // This Rfc2898DeriveBytes constructor uses HMAC-SHA1; changing the salt,
                    // iteration count or hash would give ciphertext the server cannot read.
                    using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(password, salt, 10000))
                    {
                        // A 32-byte key selects AES-256. The IV is the next 16 bytes from the same
                        // PBKDF2 stream, so the same password always gives the same key and IV.
                        aes.Key = pbkdf2.GetBytes(32);
                        aes.IV = pbkdf2.GetBytes(16);
                        using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                        {
                            using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                            {
                                // Disposing the writer disposes the CryptoStream, which writes the
                                // final padded block. The bytes must be read only after these
                                // using blocks close.
                                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(cs))
                                {
                                    sw.Write(plainText);
                                }
                            }
                            // MemoryStream.ToArray still works after the CryptoStream has closed
                            // it.
                            return Convert.ToBase64String(ms.ToArray());      
                        }
                    }
                }
            }
            catch (Exception e)
            {
                return "";
            }
        }
        /// <summary>
        /// Starts one worker task that deletes items from the shared queue on a single connection
        /// until the queue is empty. iPhase records the stage for the logs: 1 before connecting, 2
        /// while deleting, 3 after a delete returned, 4 when the connection could not be made, and
        /// 5 when finished.
        /// </summary>
        private Task StartDelete(Ftp ftp, ConcurrentQueue<FtpDownload> deleteQueue, string remotePath)
        {
            int ix = 0;
            int iPhase = 0;
            return Task.Run(() =>
            {
                try
                {
                    Manager.WriteLog("StartDelete()... => " + deleteQueue.Count);
                    iPhase = 1;
                    // A stored or newly opened connection may have dropped, so one reconnect is
                    // tried before work starts. If it still fails, this worker takes no items and
                    // the others drain the queue.
                    if (ftp.Connected == false)
                        ftp = ReconnectFTP(ftp);
                    if ((ftp.Connected == true))
                    {
                        while (!deleteQueue.IsEmpty)
                        {
                            FtpDownload item;
                            // TryDequeue can fail when another worker has just taken the last
                            // item; the loop then checks IsEmpty again.
                            if (deleteQueue.TryDequeue(out item) == true)
                            {
                                var gCounter = 0;
                                // Each item gets one attempt plus up to three reconnect-and-retry
                                // rounds, so at most four delete attempts, before it is given up.
                                while (true)
                                {
                                    try
                                    {
                                        iPhase = 2;
                                        if (ftp.Connected == false)
                                            ftp = ReconnectFTP(ftp);
                                        Manager.WriteLog("RemotePath => " + item.RemotePath);
                                        Manager.WriteLog("SubFolder => " + Manager.AppendFS("/", item.SubFolder) + item.RemotePath);
                                        // The full path is the item's subfolder, combined through
                                        // Manager.AppendFS, followed by its remote path.
                                        Response response2 = ftp.Delete(Manager.AppendFS("/", item.SubFolder) + item.RemotePath);

                                        iPhase = 3;

                                        // These flags are set only after Delete returns without
                                        // throwing, so a failed item keeps whatever values it had.
                                        item.lstItem.DELETED_FROM_SERVER = true;
                                        item.lstItem.DELETE_FAILED = false;

                                        Manager.WriteLog("DELETED : (Server) : " + item.lstItem.OrigName, 0);
                                        TotalFilesTransferred++;
                                        // Set to "Running" after each successful delete; nothing
                                        // in this code sets any other value.
                                        TransferStatus = "Running";
                                        break;
                                    }
                                    catch (Exception ex)
                                    {
                                        if (ex.Message.ToString().Contains("An established connection was aborted by the software in your host machine") || ex.Message.ToString().Contains("A request to send or receive data was disallowed because the socket is not connected"))
                                        {
                                        }
                                        if (gCounter < 3)
                                        {
                                            gCounter++;
                                            // Reconnects before retrying any failed delete,
                                            // whatever the error, and reuses the same Ftp object.
                                            ftp = ReconnectFTP(ftp);
                                        }
                                        else
                                        {
                                            // After the fourth failure only the log records the
                                            // item, and the worker moves on to the next one.
                                            Manager.WriteLog("FAILED(DELETE) : (Server) : " + item.lstItem.OrigName, 0);
                                            Manager.WriteLog("SN: " + item.lstItem.StoreName, 0);
                                            if (ex.InnerException != null)
                                                Manager.WriteLog("Excp(StartDelete(P-" + iPhase + ")) => i-ex : " + ex.InnerException.Message.ToString(), 0);
                                            else
                                                Manager.WriteLog("Excp(StartDelete(P-" + iPhase + ")) => ex : " + ex.Message.ToString(), 0);
                                            break;
                                        }
                                    }
                                }
                                // Counted once per dequeued item, whether the delete succeeded or
                                // was given up.
                                Global.DeQueueCount++;
                            }
                        }
                    }
                    else
                    {
                        iPhase = 4;
                    }
                    iPhase = 5;
                }
                catch (Exception Ex)
                {
                    // An unexpected error ends this worker. Its connection is closed, but items
                    // left in the queue stay there for the other workers.
                    if (ftp.Connected)
                        ftp.Close();
                    Manager.WriteLog("Excp(StartDelete(P-" + iPhase + ")) => ex : " + Ex.Message.ToString(), 0);
                }
            });
        }
        /// <summary>
        /// Reconfigures the endpoint, credentials and rate on the given connection and, if it is
        /// not connected, repeats the full login handshake. Every exception is swallowed and the
        /// same object is returned, so callers must check Connected afterwards.
        /// </summary>
        public Ftp ReconnectFTP(Ftp ftp)
        {
            try
            {
                Int32 throttle;
                try
                {
                    throttle = Convert.ToInt32(sThrottle);
                }
                catch
                {
                    throttle = 0;
                }
                // Settings are re-read on every call, so changes to sThrottle or Preferences take
                // effect at the next reconnect.
                ftp.Session.MaxRate = throttle;

                sHost = str_MC_URL;
                sPort = str_MC_Port;

                sHost = Preferences.ServerURL;
                sPort = Preferences.FTPPort;

                Int32 port;
                try
                {
                    port = Convert.ToInt32(sPort);
                }
                catch
                {
                    port = 21;
                }

                ftp.Session.RemoteEndPoint = new IPEndPoint(sHost, port);
                ftp.Session.Username = sUName;
                ftp.Session.Password = sPassword;
                ftp.Session.Account = sAccount;

                Response dartResponse = null;
                string welcomMess = null;
                string strFTPReply = null;
                string strFtpCode = null;
                string sCommand = null;

                string sFinalPassword = "";
                string sEncryptedName = null;
                string sEncryptedPass = null;

                // An already connected object is returned unchanged apart from the settings
                // applied above.
                if (ftp.Connected == false)
                {
                    string sFinalLogin;
                    sFinalLogin = sUName.Trim() + "$V." + strVersion;

                    string ST_AltSerialNo = "";
                    string ST_LoginRcdID = "";

                    if (ST_AltSerialNo.Trim() != "")
                    {
                        sFinalLogin = ST_AltSerialNo + "$$$" + sFinalLogin;
                    }

                    if (ST_LoginRcdID.Trim() != "")
                    {
                        sFinalLogin = sFinalLogin + "[" + ST_LoginRcdID.Trim() + "]";
                    }

                    sFinalPassword = sPassword.Trim();

                    Thread.Sleep(500);

                    // The half-second sleep before connecting is paid again for each retry in
                    // StartDelete.
                    dartResponse = ftp.Connect(ftp.Session.RemoteEndPoint.HostNameOrAddress);     

                    //'Check for welcome message
                    if (dartResponse.Code == 220)
                    {
                        welcomMess = dartResponse.Text;

                        try
                        {
                            if (welcomMess.Contains("$v14"))
                                welcomMess = welcomMess.Replace("$v14", "");
                        }
                        catch
                        {
                        }

                        try
                        {
                            if (welcomMess.Contains("$v15"))
                            {
                                // The greeting on a reconnect can also switch the shared flag, and
                                // with it the encryption mode for every later login.
                                Global.AdvFtpServer = true;
                                welcomMess = welcomMess.Replace("$v15", "");
                            }
                        }
                        catch
                        {
                        }


                        string number = "00000";

                        try
                        {
                            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                            {
                                byte[] randomBytes = new byte[4];
                                rng.GetBytes(randomBytes);
                                // Same key range as the first connect: 0 to 99998, padded to five
                                // digits.
                                int x = (int)(BitConverter.ToUInt32(randomBytes, 0) % 99999);
                                number = x.ToString("D5");
                            }
                        }
                        catch (Exception ex)
                        {
                        }

                        // A fresh key is made for every reconnect, so each login sends different
                        // ciphertext.
                        long orgEncrypKey = Convert.ToInt32(number);

                        if (Global.AdvFtpServer)
                        {
                            sEncryptedName = Encrypt(sFinalLogin, Convert.ToString(orgEncrypKey));
                            sEncryptedPass = Encrypt(sFinalPassword, Convert.ToString(orgEncrypKey)) + "$$@$$" + orgEncrypKey.ToString();
                        }
                        else
                        {
                            sEncryptedName = LibObj.stringEncrypt(sFinalLogin, Convert.ToString(orgEncrypKey));
                            sEncryptedPass = LibObj.stringEncrypt(sFinalPassword, Convert.ToString(orgEncrypKey));                                     
                        }

                        // The key suffix is built in the same way as in AddToSessionQueue; the
                        // server expects both paths to match.
                        sEncryptedName = sEncryptedName + "x$$@$$" + orgEncrypKey.ToString();

                        ////' Sending encrypted username
                        sCommand = "USER";
                        strFTPReply = SendCommandToServer(ftp, "USER " + sEncryptedName);
                        strFtpCode = getFtpCode(strFTPReply);

                        ////' Sending encrypted password
                        sCommand = "PASS";
                        strFTPReply = SendCommandToServer(ftp, "PASS " + sEncryptedPass);
                        strFtpCode = getFtpCode(strFTPReply);

                        ////' Sending raw account request
                        sCommand = "ACCT";
                        strFTPReply = SendCommandToServer(ftp, "ACCT " + sAccount);
                        strFtpCode = getFtpCode(strFTPReply);

                        //'Get working directory
                        strFTPReply = SendCommandToServer(ftp, "PWD");
                        strFTPReply = SendCommandToServer(ftp, "SYST");

                        if ((ftp.Connected == true))
                        {
                        }
                    }
                    else
                    {
                        Manager.WriteLog("Ftp-Connection failed, Response code - " + dartResponse.Code.ToString(), 0);
                    }

                }

            }
            catch (Exception Ex)
            {
            }
            // Returns the same instance it was given, connected or not.
            return ftp;
        }
        #endregion

    }
}
