/*
 * Downloads files from an FTP server over several Dart.Ftp connections at once. DoListing logs in,
 * walks the server's directories and fills downloadQueue with FtpDownload items. AddToSessionQueue
 * then reuses or opens the pooled connections in Global.Ftpsessions and runs one StartDownload or
 * StartSplitDownload task per connection, each taking items from the shared queue until it is
 * empty. Each dequeued item is checked by comparing its local file length with the expected
 * FileSize, then resumed or deleted and retried up to RETRY_LIMIT times. HandleExcp sorts transfer
 * errors by message text, and Session_ConnectHSFTP walks a server list through CurrentServer until
 * PWD confirms a login.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Data;
using System.Threading;
using System.Security.Cryptography;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net.Sockets;
using Dart.Ftp;
using VssLibrary;
using Delimon.Win32.IO;
using rbInstances;

namespace GarleVik
{
    /// <summary>
    /// Per-instance fields hold one server's address and credentials, which the login code reads on
    /// every connect. The static fields (the file counts, ftpList, TransferStatus, Operation_Status
    /// and NumberOfConcurrentSessions) are shared by all instances and by every download task
    /// running at the same time.
    /// </summary>
    public class FtpSession
    {
        /// <summary>
        /// Set to the queue length when AddToSessionQueue starts, before any task dequeues. It is a
        /// snapshot and does not shrink as items are taken.
        /// </summary>
        public static long TotalFilesSelected;
        public static long TotalFilesTransferred;

        /// <summary>
        /// Each item's iRetry starts at 0, and a retry is allowed only while iRetry is below this
        /// value. One item therefore gets at most 5 retries, six attempts in all, before it is
        /// marked failed. Transient socket errors around the first Get in StartDownload are retried
        /// separately and do not count toward this limit.
        /// </summary>
        private int RETRY_LIMIT = 5;
        /// <summary>
        /// May list several servers separated by ';', each written as host or host:port.
        /// Session_ConnectHSFTP copies serverURL here and CurrentServer splits it.
        /// </summary>
        public string strFTPURL = null;
        public string strFTPPort = null;
        /// <summary>
        /// miFailsafeIX indexes the current entry of mIPArray, and miFailsafeCount holds that
        /// array's length. CurrentServer sets the index to -1 once the list has been passed
        /// through, and the next advance brings it back to 0.
        /// </summary>
        private int miFailsafeIX = 0;
        private int miFailsafeCount = 0;
        private int gFTPTimeout = 60;
        /// <summary>
        /// Holds the last PWD reply during Session_ConnectHSFTP, or a "Not connected to" text when
        /// no reply came back. Its first three characters decide whether the retry loop stops on a
        /// 530.
        /// </summary>
        private string sFTPError = null;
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
        /// <summary>
        /// Appended to the login name after "$V.". DoListing sets it to "14.00.000";
        /// AddToSessionQueue and ReConnectFTP use whatever value it holds when they run.
        /// </summary>
        public string strVersion;
        public string Version = null;

        /// <summary>
        /// Filled by CurrentServer from strFTPURL when it is called at index 0 with bFailsafe
        /// false. Later calls read from this array rather than splitting the string again.
        /// </summary>
        private string[] mIPArray;
        /// <summary>
        /// Counts consecutive failed attempts in Session_ConnectHSFTP. Before each attempt the
        /// method waits this count times 5 seconds, with the count capped at 6, so the wait grows
        /// 5, 10 and so on up to 30 seconds. It is reset to 0 only after a successful login.
        /// </summary>
        private int intRestoreConnCNT = 0;

        /// <summary>
        /// Work list shared by every download task. A ConcurrentQueue lets several tasks call
        /// TryDequeue at once while handing each item to only one of them. DoListing appends to it
        /// and the tasks empty it.
        /// </summary>
        public ConcurrentQueue<FtpDownload> downloadQueue = new ConcurrentQueue<FtpDownload>();

        /// <summary>
        /// Encodes the login name and password when the server greeting did not carry "$v15";
        /// Encrypt is used otherwise.
        /// </summary>
        RBSysLibNet82.cCryptoSys LibObj = new RBSysLibNet82.cCryptoSys();

        /// <summary>
        /// AddToSessionQueue logs this value and then sets it to 10 before sizing the session
        /// array. After the first call it therefore stays 10 for every instance.
        /// </summary>
        public static int NumberOfConcurrentSessions { get; set; } = 5;
        /// <summary>
        /// Parsed with Convert.ToInt32 into Session.MaxRate on every connect. A value that is not a
        /// whole number gives 0.
        /// </summary>
        public string sThrottle = "";
        /// <summary>
        /// sHost and sPort are the endpoint DoListing connects to. AddToSessionQueue and
        /// ReConnectFTP overwrite both with str_MC_URL and str_MC_Port, so after either has run, a
        /// later DoListing uses those values.
        /// </summary>
        public string sHost = "";
        public string sPort = "";
        /// <summary>
        /// sUName, sPassword and sAccount feed the login sequence. The name and password are
        /// trimmed before encoding, while the account is sent with ACCT exactly as stored.
        /// </summary>
        public string sUName = "";
        public string sPassword = "";
        public string sAccount = "";
        public string remotePath = "";
        /// <summary>
        /// Host and port used by every pooled connection and every reconnect. Session_ConnectHSFTP
        /// sets them to each server it tries, so they end up naming the last server attempted.
        /// </summary>
        public string str_MC_URL = null;
        public string str_MC_Port = null;

        /// <summary>
        /// Static, so all instances share it. DoListing clears it before each listing and then adds
        /// the entries found under every top-level directory.
        /// </summary>
        private static List<ListEntry> ftpList = new List<ListEntry>();
        /// <summary>
        /// Set to "Running" by a download task after each file whose length matches. Nothing in
        /// this class sets it to any other value.
        /// </summary>
        public static string TransferStatus = "";
        /// <summary>
        /// While this holds non-blank text, every download task waits in a one-second polling loop
        /// before its next transfer attempt. Setting it pauses all tasks and clearing it lets them
        /// resume.
        /// </summary>
        public static string Operation_Status = "";
        /// <summary>
        /// Connects a fresh Dart.Ftp client to sHost and sPort, runs the same login sequence the
        /// pooled connections use, lists the server and queues one FtpDownload per listed file. The
        /// method contains no await, so it runs to the end on the calling thread. Every exception
        /// inside is caught without being logged, which leaves the queue holding whatever was added
        /// before the failure.
        /// </summary>
        public async void DoListing()
        {
            try
            {
                Dart.Ftp.Ftp ftp = new Dart.Ftp.Ftp();
                int throttle = 0;
                try
                {
                    // Convert.ToInt32 throws on text such as "abc" or "", which is caught here and
                    // leaves the rate at 0. A null string converts to 0 without throwing.
                    throttle = Convert.ToInt32(sThrottle);
                }
                catch
                {
                    throttle = 0;
                }
                ftp.Session.MaxRate = throttle;
                int port;
                try
                {
                    // Falls back to 21 when sPort is not a whole number; for example, "" and "ftp"
                    // both give 21. A null string does not throw and gives 0.
                    port = Convert.ToInt32(sPort);
                }
                catch
                {
                    port = 21;
                }
                ftp.Session.RemoteEndPoint = new Dart.Ftp.IPEndPoint(sHost, port);
                ftp.Session.Username = sUName;
                ftp.Session.Password = sPassword;
                ftp.Session.Account = sAccount;

                Dart.Ftp.Response dartResponse = null;
                string welcomMess = null;
                string strFTPReply = null;
                string strFtpCode = null;
                string sCommand = null;
                string sFinalPassword = "";
                string sEncryptedName = null;
                string sEncryptedPass = null;
                // Fixed here, so DoListing always logs in with version text 14.00.000. The field
                // keeps this value for later logins by ReConnectFTP and by the pool.
                strVersion = "14.00.000";

                if (!ftp.Connected)
                {
                    // The login name is the trimmed user name followed by "$V." and the version.
                    // For example, user " user1 " becomes "user1$V.14.00.000".
                    string sFinalLogin = sUName.Trim() + "$V." + strVersion;
                    // Both values are empty strings, so neither branch below runs. With non-empty
                    // values S1 and 7, they would yield "S1$$$user1$V.14.00.000[7]".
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
                    dartResponse = ftp.Connect(ftp.Session.RemoteEndPoint.HostNameOrAddress);
                    // Only a 220 greeting leads on to the login. Any other reply code ends
                    // DoListing without logging or queuing anything.
                    if (dartResponse.Code == 220)
                    {
                        welcomMess = dartResponse.Text;

                        Manager.WriteLog("SESSION StartTransfer() --> Step 1 : " + welcomMess, 0);
                        try
                        {
                            // The greeting may carry a marker. "$v14" is removed. "$v15" is
                            // removed and also sets Global.AdvFtpServer, which selects Encrypt for
                            // the credentials. This class only ever sets that flag to true, never
                            // back to false.
                            if (welcomMess.Contains("$v14"))
                                welcomMess = welcomMess.Replace("$v14", "");
                        }
                        catch { }
                        try
                        {
                            if (welcomMess.Contains("$v15"))
                            {
                                Global.AdvFtpServer = true;
                                welcomMess = welcomMess.Replace("$v15", "");
                            }
                        }
                        catch { }

                        // A random number from 0 to 99998 is written as five digits; for example,
                        // 42 gives "00042". Convert.ToInt32 turns it back into 42, so the encoders
                        // and the suffixes both receive the key text "42", with no leading zeros.
                        string number = "00000";
                        try
                        {
                            Random rand = new Random();
                            number = rand.Next(99999).ToString("D5");
                        }
                        catch (Exception ex)
                        { }
                        Int64 orgEncrypKey = Convert.ToInt32(number);
                        // For the advanced server, Encrypt encodes the password and "$$@$$" plus
                        // the key is appended to it. Otherwise LibObj encodes both values and the
                        // password carries no suffix. In both cases the name gets "x$$@$$" plus
                        // the key, e.g. the encoded name followed by x$$@$$42.
                        if (Global.AdvFtpServer)
                        {
                            sEncryptedName = Encrypt(sFinalLogin, Convert.ToString(orgEncrypKey));
                            sEncryptedPass = Encrypt(sFinalPassword, Convert.ToString(orgEncrypKey)) + "$$@$$" + orgEncrypKey;
                        }
                        else
                        {
                            sEncryptedName = LibObj.stringEncrypt(sFinalLogin, Convert.ToString(orgEncrypKey));
                            sEncryptedPass = LibObj.stringEncrypt(sFinalPassword, Convert.ToString(orgEncrypKey));
                        }
                        sEncryptedName = sEncryptedName + "x" + "$$@$$" + orgEncrypKey;

                        //USER ---------------------------
                        sCommand = "USER";
                        // USER, PASS, ACCT, PWD and SYST go out in this order on the control
                        // connection. getFtpCode extracts each reply code, and the sequence
                        // carries on to the next command whatever the code is.
                        strFTPReply = SendCommandToServer(ftp, "USER " + sEncryptedName);
                        strFtpCode = getFtpCode(strFTPReply);

                        //PASS ---------------------------
                        sCommand = "PASS";
                        strFTPReply = SendCommandToServer(ftp, "PASS " + sEncryptedPass);
                        strFtpCode = getFtpCode(strFTPReply);

                        //ACCT ---------------------------
                        sCommand = "ACCT";
                        strFTPReply = SendCommandToServer(ftp, "ACCT " + sAccount);
                        strFtpCode = getFtpCode(strFTPReply);

                        //PWD ---------------------------
                        strFTPReply = SendCommandToServer(ftp, "PWD");


                        //SYST ---------------------------
                        strFTPReply = SendCommandToServer(ftp, "SYST");

                        try
                        {
                            // Lists the root and expands only entries whose type is Directory, so
                            // files lying directly in the root are never queued. Each directory is
                            // made current before ListDirectoryTree runs, so the working directory
                            // ends at the last directory listed.
                            ftp.SetDirectory("/");
                            Listing lstItems = ftp.List("", "", ListType.Full);
                            ftpList.Clear();
                            if (lstItems != null)
                            {
                                if (lstItems.Count > 0)
                                {
                                    foreach (ListEntry lst in lstItems)
                                    {
                                        if (lst != null)
                                        {
                                            if (lst.Type == EntryType.Directory)
                                            {
                                                ftp.SetDirectory(lst.FullName);
                                                ftpList.AddRange(ftp.ListDirectoryTree("", "", true));
                                            }
                                        }
                                    }
                                }
                                // Turns each listed entry into a queue item. All slashes are
                                // removed from the directory name, so DirectoryName "/a/b" with
                                // Name "f.txt" gives SubFolder "ab" and DownloadPath "\ab\f.txt".
                                // Because sDestpath is empty, every DownloadPath begins with a
                                // backslash.
                                foreach (ListEntry lst in ftpList)
                                {
                                    string sDestpath = "";
                                    string sSubFolder = lst.DirectoryName.Replace("/", "");
                                    // Entries whose name, or whose non-empty folder name, fails
                                    // IsLocalNameComponent are logged and skipped. No name part of
                                    // a queued DownloadPath is therefore exactly "." or "..", and
                                    // none holds a character listed by
                                    // Path.GetInvalidFileNameChars.
                                    if (!IsLocalNameComponent(lst.Name) || (sSubFolder != "" && !IsLocalNameComponent(sSubFolder)))
                                    {
                                        Manager.WriteLog("DoListing() --> Skipped entry with invalid local name : " + lst.FullName);
                                        continue;
                                    }
                                    // Each item starts with Download set to true and the listed
                                    // Length as FileSize. The download tasks later compare
                                    // FileSize with the local file length to judge success.
                                    downloadQueue.Enqueue(new FtpDownload()
                                    {
                                        RemotePath = lst.FullName,
                                        Filename = lst.Name,
                                        FileSize = lst.Length,
                                        SubFolder = lst.DirectoryName.Replace("/", ""),
                                        Download = true,
                                        DownloadPath = sDestpath + "\\" + lst.DirectoryName.Replace("/", "") + "\\" + lst.Name
                                    });
                                }
                            }
                        }
                        catch (Exception ex)
                        { }


                    }
                }
            }
            catch (Exception ex)
            { }
        }

        /// <summary>
        /// Accepts a single file or folder name. Returns false for null or empty text, for "." or
        /// ".." once surrounding spaces are trimmed, and for any character in
        /// Path.GetInvalidFileNameChars. That list includes both slash characters, so an accepted
        /// name cannot add or climb path levels.
        /// </summary>
        private static bool IsLocalNameComponent(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name.Trim() != "."
                && name.Trim() != ".."
                && name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Derives a 32-byte AES key and then a 16-byte IV from the password with
        /// Rfc2898DeriveBytes at 10000 iterations, taking both from the same generator in sequence.
        /// The plaintext is written through a StreamWriter, so it is encoded as UTF-8, and the
        /// ciphertext is returned as Base64. Any exception yields an empty string instead of being
        /// thrown.
        /// </summary>
        public static string Encrypt(string plainText, string password)
        {
            try
            {
                // The salt is a fixed UTF-8 string, so the key and IV depend only on the password.
                // The same plaintext and password therefore always give the same output.
                byte[] salt = Encoding.UTF8.GetBytes("SALT_PLACEHOLDER");
                using (Aes aes = Aes.Create())
                {
                    using (Rfc2898DeriveBytes keyGen = new Rfc2898DeriveBytes(password, salt, 10000))
                    {
                        aes.Key = keyGen.GetBytes(32);
                        aes.IV = keyGen.GetBytes(16);
                        using (System.IO.MemoryStream memStream = new System.IO.MemoryStream())
                        {
                            // The writer and the CryptoStream are disposed before ToArray is
                            // called. Disposing flushes the last padded block into memStream;
                            // reading before that would return a shorter result.
                            using (CryptoStream cryptoStream = new CryptoStream(memStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                            {
                                using (System.IO.StreamWriter writer = new System.IO.StreamWriter(cryptoStream))
                                {
                                    writer.Write(plainText);
                                }
                            }
                            return Convert.ToBase64String(memStream.ToArray());
                        }
                    }
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Sends one raw command and returns the reply as text. If Send throws, GetFTPReply
        /// recovers a reply from the exception message and returns null unless that message splits
        /// into exactly three parts at ':'. The log shows a PASS command as "PASS ********", so the
        /// encoded password is not written out.
        /// </summary>
        private string SendCommandToServer(Dart.Ftp.Ftp ftpNewClient, string strCommand)
        {
            Manager.WriteLog("Calling SendCommandToServer().");
            Manager.WriteLog("SendCommandToServer() => strCommand : " + (strCommand != null && strCommand.StartsWith("PASS ") ? "PASS ********" : strCommand));
            Dart.Ftp.Response resp = null;
            string strFTPReply = null;
            try
            {
                resp = ftpNewClient.Send(strCommand);
            }
            catch (Exception ex)
            {
                strFTPReply = GetFTPReply(ex.Message.ToString());
                Manager.WriteLog("Excp(SendCommandToServer()). Reply: " + strFTPReply + ", Ex : " + ex.Message);
            }
            return resp != null ? resp.ToString() : strFTPReply;
        }



        

        /// <summary>
        /// Takes the three-character code from a reply: characters 0 to 2 normally, or 3 to 5 when
        /// the reply starts with a carriage return. For example, '257 "/" is current directory'
        /// gives "257". A null reply gives null, and a reply too short for Substring throws inside
        /// the try and also gives null.
        /// </summary>
        private string getFtpCode(string sReply)
        {
            string code = null;
            try
            {
                Manager.WriteLog("Calling getFtpCode().");
                if (sReply != null)
                {
                    if (sReply.StartsWith("\r"))
                    {
                        code = sReply.Substring(3, 3);
                    }
                    else
                    {
                        code = sReply.Substring(0, 3);
                    }
                }
                Manager.WriteLog("getFtpCode() => strCode : " + code);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(getFtpCode()). Reply: " + sReply + ", Ex : " + ex.Message);
                code = null;
            }
            return code;
        }

        /// <summary>
        /// Splits an exception message at ':' and returns the third part, trimmed, only when there
        /// are exactly three parts. "Error: Reply: 550 No file" gives "550 No file", while a
        /// message with two or four parts gives null.
        /// </summary>
        private string GetFTPReply(string strCommand)
        {
            Manager.WriteLog("GetFTPReply(). --> strCommand : " + strCommand);
            string result = null;
            try
            {
                string[] words = strCommand.Split(':');
                if (words != null && words.Length > 0)
                {
                    if (words.Length == 3)
                    {
                        result = words[2].ToString().Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Runs the whole parallel download. It records the queue size, takes the pooled
        /// connections from Global.Ftpsessions or opens new ones, and starts one StartSplitDownload
        /// or StartDownload task per slot. It blocks on Wait until all tasks have ended, then sets
        /// the Filters completion flags. There is no await, so the caller's thread is held for the
        /// full transfer.
        /// </summary>
        public async void AddToSessionQueue(bool bSplit = false)
        {
            try
            {
                // Counts the items before any task starts, so the count includes items that may
                // later fail.
                TotalFilesSelected = downloadQueue.Count;
                Manager.WriteLog("AtSQ-S - "+ TotalFilesSelected+ "; NumberOfConcurrentSessions: "+NumberOfConcurrentSessions);
                // Overwrites the property, so the pool built below always has 10 slots whatever
                // value was set before.
                NumberOfConcurrentSessions = 10;
                // When an existing pool is found, this array is replaced by that pool, and the
                // pool's own length applies.
                Dart.Ftp.Ftp[] sessions = new Dart.Ftp.Ftp[NumberOfConcurrentSessions];
                try
                {
                    // A non-empty pool from an earlier call is reused as it stands, and
                    // Global.ReuseFTPConnection is set to true. The tasks reconnect any client in
                    // it that reports itself disconnected by calling ReConnectFTP.
                    if (Global.Ftpsessions != null && Global.Ftpsessions.Length > 0)
                    {
                        Manager.WriteLog("AtSQ-1-"+ Global.Ftpsessions.Length);
                        sessions = Global.Ftpsessions;
                        Global.ReuseFTPConnection = true;
                    }
                    else
                    {
                        Manager.WriteLog("AtSQ-2-"+ NumberOfConcurrentSessions);
                        Global.ReuseFTPConnection = false;
                        // Opens one connection per slot with the same steps as ReConnectFTP. An
                        // exception while opening one slot is logged and the loop moves on to the
                        // next slot.
                        for (int x = 0; x < NumberOfConcurrentSessions; x++)
                        {
                            try
                            {
                                Dart.Ftp.Ftp ftp = new Dart.Ftp.Ftp();
                                int throttle = 0;
                                try
                                {
                                    throttle = Convert.ToInt32(sThrottle);
                                }
                                catch
                                {
                                    throttle = 0;
                                }
                                ftp.Session.MaxRate = throttle;
                                // Every pooled connection uses str_MC_URL and str_MC_Port, and
                                // these values are also written back into sHost and sPort.
                                sHost = str_MC_URL;
                                sPort = str_MC_Port;
                                int port;
                                try
                                {
                                    port = Convert.ToInt32(sPort);
                                }
                                catch
                                {
                                    port = 21;
                                }
                                ftp.Session.RemoteEndPoint = new Dart.Ftp.IPEndPoint(sHost, port);
                                ftp.Session.Username = sUName;
                                ftp.Session.Password = sPassword;
                                ftp.Session.Account = sAccount;
                                ftp.Timeout = 30000;
                                ftp.Connection.SocketOption.SendTimeout = 30000;
                                ftp.Connection.SocketOption.ReceiveTimeout = 30000;
                                Dart.Ftp.Response dartResponse = null;
                                string welcomMess = null;
                                string strFTPReply = null;
                                string strFtpCode = null;
                                string sCommand = null;
                                string sFinalPassword = "";
                                string sEncryptedName = null;
                                string sEncryptedPass = null;
                                if (!ftp.Connected)
                                {
                                    string sFinalLogin = sUName.Trim() + "$V." + strVersion;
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
                                    dartResponse = ftp.Connect(ftp.Session.RemoteEndPoint.HostNameOrAddress);
                                    // Only a 220 greeting goes on to the login. Other codes are
                                    // logged and the slot is left empty.
                                    if (dartResponse.Code == 220)
                                    {
                                        welcomMess = dartResponse.Text;

                                        Manager.WriteLog("Wel: " + welcomMess, 0);
                                        try
                                        {
                                            if (welcomMess.Contains("$v14"))
                                                welcomMess = welcomMess.Replace("$v14", "");
                                        }
                                        catch { }
                                        try
                                        {
                                            if (welcomMess.Contains("$v15"))
                                            {
                                                Global.AdvFtpServer = true;
                                                welcomMess = welcomMess.Replace("$v15", "");
                                            }
                                        }
                                        catch { }

                                        string number = "00000";
                                        try
                                        {
                                            Random rand = new Random();
                                            number = rand.Next(99999).ToString("D5");
                                        }
                                        catch (Exception ex)
                                        { }
                                        Int64 orgEncrypKey = Convert.ToInt32(number);
                                        if (Global.AdvFtpServer)
                                        {
                                            sEncryptedName = Encrypt(sFinalLogin, Convert.ToString(orgEncrypKey));
                                            sEncryptedPass = Encrypt(sFinalPassword, Convert.ToString(orgEncrypKey)) + "$$@$$" + orgEncrypKey;
                                        }
                                        else
                                        {
                                            sEncryptedName = LibObj.stringEncrypt(sFinalLogin, Convert.ToString(orgEncrypKey));
                                            sEncryptedPass = LibObj.stringEncrypt(sFinalPassword, Convert.ToString(orgEncrypKey));
                                        }
                                        sEncryptedName = sEncryptedName + "x" + "$$@$$" + orgEncrypKey;

                                        //USER ---------------------------
                                        sCommand = "USER";
                                        strFTPReply = SendCommandToServer(ftp, "USER " + sEncryptedName);
                                        strFtpCode = getFtpCode(strFTPReply);

                                        //PASS ---------------------------
                                        sCommand = "PASS";
                                        strFTPReply = SendCommandToServer(ftp, "PASS " + sEncryptedPass);
                                        strFtpCode = getFtpCode(strFTPReply);

                                        //ACCT ---------------------------
                                        sCommand = "ACCT";
                                        strFTPReply = SendCommandToServer(ftp, "ACCT " + sAccount);
                                        strFtpCode = getFtpCode(strFTPReply);

                                        //PWD ---------------------------
                                        strFTPReply = SendCommandToServer(ftp, "PWD");
                                        //SYST ---------------------------
                                        strFTPReply = SendCommandToServer(ftp, "SYST");

                                        // A connection is stored only when it still reports
                                        // connected after the login. Global.Ftpsessions is pointed
                                        // at the same array each time, so the global pool fills in
                                        // as slots succeed, and slots whose connection failed stay
                                        // null.
                                        if (ftp.Connected)
                                        {
                                            sessions[x] = ftp;
                                            Global.Ftpsessions = sessions;
                                        }

                                    }
                                    else
                                    {
                                        Manager.WriteLog("Ftp-Connection failed, Response code - " + dartResponse.Code, 0);
                                    }
                                }
                                dartResponse = null;
                                welcomMess = null;
                                strFTPReply = null;
                                strFtpCode = null;
                                sCommand = null;
                                sEncryptedName = null;
                                sEncryptedPass = null;
                            }
                            catch (Exception ex)
                            {
                                Manager.WriteLog("Excp(AddToSessionQueue(1)) => ex : " + ex.Message.ToString(), 0);
                            }
                           
                        }
                    }

                   
                    remotePath = "/";
                    try
                    {
                        Manager.WriteLog("AtSQ-3");
                        Manager.WriteLog("Global.ReuseFTPConnection => " + Global.ReuseFTPConnection.ToString());
                        Manager.WriteLog("AtSQ-SDS => " + downloadQueue.Count);
                        if (bSplit)
                        {
                            // One task per slot, all reading the same queue.
                            // Task.WhenAll(...).Wait blocks here until every task has returned,
                            // which happens once each task has found the queue empty or given up
                            // on its connection.
                            var downloads = Task.WhenAll(sessions.Select(session => StartSplitDownload(session, downloadQueue, remotePath)));
                            downloads.Wait();
                        }

                        else
                        {
                            // StartDownload runs when bSplit is false and reads each item's
                            // lstItem; the split path reads lstItemSplit instead.
                            var downloads = Task.WhenAll(sessions.Select(session => StartDownload(session, downloadQueue, remotePath)));
                            downloads.Wait();
                        }
                        Manager.WriteLog("AtSQ-SDE => " + downloadQueue.Count);
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(AddToSessionQueue(1)) => ex : " + ex.Message.ToString(), 0);
                    }

                    // These flags are set after the block above whether the tasks ended normally
                    // or Wait threw, so code that checks them sees completion in both cases.
                    Filters.DOWNLOAD_CHUNKS_SESSION_IN_PROGRESS = false;
                    Filters.PARALLEL_DOWNLOAD_SERVER_COMPLETED = true;
                    Manager.WriteLog("PARALLEL_DOWNLOAD_SERVER_COMPLETED : " + Filters.PARALLEL_DOWNLOAD_SERVER_COMPLETED.ToString());

                    Manager.WriteLog("AtSQ-4 => " + downloadQueue.Count);
                }
                catch (Exception ex)
                {
                    Manager.WriteLog("Excp(AddToSessionQueue(2)) => ex : " + ex.Message.ToString(), 0);
                }
                Manager.WriteLog("AtSQ-5");
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(AddToSessionQueue(3)) => ex : " + ex.Message.ToString(), 0);
            }
            Manager.WriteLog("AtSQ-E");
        }

        /// <summary>
        /// Applies the throttle, endpoint, credentials and timeouts to an existing client. Only if
        /// the client is not connected does it reconnect and send the full login sequence. It
        /// returns nothing, so callers check ftp.Connected or a later reply to learn the outcome;
        /// exceptions are logged and swallowed.
        /// </summary>
        private void ReConnectFTP(Dart.Ftp.Ftp ftp)
        {
            try
            {
                int throttle = 0;
                try
                {
                    throttle = Convert.ToInt32(sThrottle);
                }
                catch
                {
                    throttle = 0;
                }
                ftp.Session.MaxRate = throttle;
                // Like the pool code, this writes str_MC_URL and str_MC_Port into sHost and sPort.
                // Session_ConnectHSFTP sets those two fields first to choose the server a
                // reconnect reaches.
                sHost = str_MC_URL;
                sPort = str_MC_Port;
                int port;
                try
                {
                    port = Convert.ToInt32(sPort);
                }
                catch
                {
                    port = 21;
                }
                ftp.Session.RemoteEndPoint = new Dart.Ftp.IPEndPoint(sHost, port);
                ftp.Session.Username = sUName;
                ftp.Session.Password = sPassword;
                ftp.Session.Account = sAccount;
                ftp.Timeout = 30000;
                ftp.Connection.SocketOption.SendTimeout = 30000;
                ftp.Connection.SocketOption.ReceiveTimeout = 30000;
                Dart.Ftp.Response dartResponse = null;
                string welcomMess = null;
                string strFTPReply = null;
                string strFtpCode = null;
                string sCommand = null;
                string sFinalPassword = "";
                string sEncryptedName = null;
                string sEncryptedPass = null;
                // Beyond applying the settings above, nothing is done for a client that already
                // reports connected.
                if (!ftp.Connected)
                {
                    string sFinalLogin = sUName.Trim() + "$V." + strVersion;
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
                    dartResponse = ftp.Connect(ftp.Session.RemoteEndPoint.HostNameOrAddress);
                    // A non-220 greeting is logged, and the method returns with the client in
                    // whatever state Connect left it.
                    if (dartResponse.Code == 220)
                    {
                        welcomMess = dartResponse.Text;


                        try
                        {
                            if (welcomMess.Contains("$v14"))
                                welcomMess = welcomMess.Replace("$v14", "");
                        }
                        catch { }
                        try
                        {
                            if (welcomMess.Contains("$v15"))
                            {
                                Global.AdvFtpServer = true;
                                welcomMess = welcomMess.Replace("$v15", "");
                            }
                        }
                        catch { }
                        // A new key is drawn on every reconnect, so the encoded credentials sent
                        // can change from one login to the next.
                        string number = "00000";
                        try
                        {
                            Random rand = new Random();
                            number = rand.Next(99999).ToString("D5");
                        }
                        catch (Exception ex)
                        { }
                        Int64 orgEncrypKey = Convert.ToInt32(number);
                        if (Global.AdvFtpServer)
                        {
                            sEncryptedName = Encrypt(sFinalLogin, Convert.ToString(orgEncrypKey));
                            sEncryptedPass = Encrypt(sFinalPassword, Convert.ToString(orgEncrypKey)) + "$$@$$" + orgEncrypKey;
                        }
                        else
                        {
                            sEncryptedName = LibObj.stringEncrypt(sFinalLogin, Convert.ToString(orgEncrypKey));
                            sEncryptedPass = LibObj.stringEncrypt(sFinalPassword, Convert.ToString(orgEncrypKey));
                        }
                        sEncryptedName = sEncryptedName + "x" + "$$@$$" + orgEncrypKey;

                        //USER ---------------------------
                        sCommand = "USER";
                        strFTPReply = SendCommandToServer(ftp, "USER " + sEncryptedName);
                        strFtpCode = getFtpCode(strFTPReply);

                        //PASS ---------------------------
                        sCommand = "PASS";
                        strFTPReply = SendCommandToServer(ftp, "PASS " + sEncryptedPass);
                        strFtpCode = getFtpCode(strFTPReply);

                        //ACCT ---------------------------
                        sCommand = "ACCT";
                        strFTPReply = SendCommandToServer(ftp, "ACCT " + sAccount);
                        strFtpCode = getFtpCode(strFTPReply);

                        //PWD ---------------------------
                        strFTPReply = SendCommandToServer(ftp, "PWD");
                        //SYST ---------------------------
                        strFTPReply = SendCommandToServer(ftp, "SYST");

                        if (ftp.Connected)
                        {
                         
                        }

                    }
                    else
                    {
                        Manager.WriteLog("Ftp-Connection failed, Response code - " + dartResponse.Code, 0);
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(ReConnectFTP): " + ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Returns a thread-pool task that drains downloadQueue through one connection. For each
        /// item it repeats the transfer until the local file exists with exactly FileSize bytes,
        /// resuming a partial file and deleting and restarting on a mismatch. It records success or
        /// failure on the item's lstItem, in the bs-prefixed fields when bBase is set.
        /// </summary>
        private Task StartDownload(Dart.Ftp.Ftp ftp, ConcurrentQueue<FtpDownload> downloadQueue, string remotePath)
        {
            int iPercentComplete = 0;

            // Captured by the task and updated as an item moves along: 1 at start, 5 before the
            // transfer, 6 at the existence check, 7 at the size check, 8 on a mismatch and 9 when
            // the queue is done. The value becomes part of the label passed to HandleExcp, e.g.
            // "SD-6".
            int iPhase = 0;
            Manager.WriteLog("StartDownload()... => " + downloadQueue.Count);
            return Task.Run(() =>
            {
                try
                {
                    Manager.WriteLog("SD-S=> " + downloadQueue.Count);
                    iPhase = 1;
                    try
                    {
                        // Any exception while attaching the event handlers is ignored, so the
                        // transfer still runs without them.
                        ftp.Progress += ftp_Progress;
                        ftp.Error += ftp_Error;
                        ftp.Connection.StateChanged += ftp_Connection_StateChanged;
                        ftp.Connection.Log += ftp_ControlConnection_Log;
                        ftp.Connection.UserState += ftp_UserStage;
                        ftp.DataIsBusyChanged += ftp_DataIsBusyChanged;
                        ftp.Disposed += ftp_Disposed;
                        ftp.UserState += ftp_UserState;
                    }
                    catch (Exception z)
                    { }
                    // One reconnect is tried. If the client is still not connected, the task logs
                    // this and ends without taking items, leaving them to the other tasks.
                    if (!ftp.Connected)
                        ReConnectFTP(ftp);
                    if (ftp.Connected)
                    {
                        // IsEmpty and TryDequeue are separate calls, so another task can take the
                        // last item in between. TryDequeue then returns false and the loop simply
                        // tests IsEmpty again.
                        while (!downloadQueue.IsEmpty)
                        {
                            if (downloadQueue.TryDequeue(out FtpDownload ftpDownload))
                            {
                                // Builds the label used in every log line for this item. Base
                                // items are prefixed "B=>" and use bsCatID, and each base item
                                // waits a second before its transfer.
                                string sCatid = ftpDownload.lstItem.CatID.ToString() + " ";
                                if (ftpDownload.bBase)
                                {
                                    sCatid = "B=>" + ftpDownload.lstItem.bsCatID.ToString() + " ";
                                    Thread.Sleep(1000);
                                }
                                string sDispFilename = sCatid + ftpDownload.lstItem.OrigName + " => (PrepSize: " + ftpDownload.FileSize + ") => (" + ftpDownload.RemotePath + ")";
                                Manager.WriteLog("SD-1: Fiename => " + sDispFilename+"; DQC:"+ downloadQueue.Count);
                                // The retry count starts again for each item, so the failures of
                                // one file do not use up the allowance of the next.
                                ftpDownload.iRetry = 0;
                                lock (ftpDownload.lngCatID.ToString())
                                {
                                    Int64 lngLocalFileSize = 0;
                                    Int64 lngServerFileSize = 0;

                                    // Each pass is one attempt at this item. A continue starts a
                                    // new attempt for the same item; the break at the bottom ends
                                    // the item once a pass finishes without asking for a retry.
                                    while (true)
                                    {
                                        try
                                        {
                                            Manager.WriteLog("SD => " + sCatid + ftpDownload.RemotePath + " => " + Operation_Status);
                                            // Checked before every attempt, including retries, so
                                            // a pause takes effect between attempts but never
                                            // interrupts a transfer in progress.
                                            while (!string.IsNullOrEmpty(Operation_Status.Trim()))
                                            {
                                                Manager.WriteLog("SD- Operation_Status: " + Operation_Status);
                                                Thread.Sleep(1000);
                                            };
                                            iPhase = 5;
                                            Manager.WriteLog("SD-1.1: RemotePath => " + sCatid + " => " + ftpDownload.RemotePath + " => ftp.Connected: " + ftp.Connected.ToString());
                                            Manager.WriteLog("SD-1.2: DownloadPath => " + sCatid + " => " + ftpDownload.DownloadPath);
                                            Manager.WriteLog("SD-1.3: SubFolder => " + sCatid + " => " + Manager.AppendFS("/", ftpDownload.SubFolder) + ftpDownload.RemotePath);
                                            // Calls plain Connect every second until the client
                                            // reports connected. There is no limit on these calls,
                                            // and they do not go through ReConnectFTP's login
                                            // sequence.
                                            while (!ftp.Connected)
                                            {
                                                Manager.WriteLog("SD- Connecting to server..");
                                                try
                                                {
                                                    Thread.Sleep(1000);
                                                    Dart.Ftp.Response dr = ftp.Connect(ftp.Session.RemoteEndPoint.HostNameOrAddress);
                                                }
                                                catch (Exception ex)
                                                {

                                                }
                                            }
                                            // Transfer loop. Exceptions whose message mentions a
                                            // failed transport read or write, a failed connection
                                            // attempt, no response, or "211 " are retried every
                                            // second without touching iRetry or any limit. Any
                                            // other exception is passed to HandleExcp and the loop
                                            // is left, so the existence and size checks below
                                            // decide what happens next.
                                            while (true)
                                            {
                                                try
                                                {
                                                    if (ftp.Connected)
                                                    {
                                                        // Downloads the whole file to DownloadPath. The
                                                        // remote path is RemotePath prefixed by the result
                                                        // of Manager.AppendFS on "/" and SubFolder.
                                                        ftp.Get(Manager.AppendFS("/", ftpDownload.SubFolder) + ftpDownload.RemotePath, ftpDownload.DownloadPath, Synchronize.Off);
                                                    }
                                                    else
                                                    {
                                                        Manager.WriteLog("ftp not connected", 0);
                                                        // If the client dropped between checks, one Connect
                                                        // is tried and the file is fetched only on a 220
                                                        // greeting. Otherwise the code is logged, and the
                                                        // checks below find no file.
                                                        Dart.Ftp.Response ftpResp = ftp.Connect(ftp.Session.RemoteEndPoint.HostNameOrAddress);
                                                        if (ftpResp.Code == 220)
                                                            ftp.Get(Manager.AppendFS("/", ftpDownload.SubFolder) + ftpDownload.RemotePath, ftpDownload.DownloadPath, Synchronize.Off);
                                                        else
                                                            Manager.WriteLog("ftpResp.Code => " + ftpResp.Code, 0);
                                                    }
                                                    break;
                                                }
                                                catch (Exception ex)
                                                {
                                                    if (ex.Message.ToString().ToLower().Contains("data from the transport connection") ||
                                                        ex.Message.ToString().ToLower().Contains("data to the transport connection") ||
                                                        ex.Message.ToString().ToLower().Contains("connection attempt failed") ||
                                                        ex.Message.ToString().ToLower().Contains("failed to respond") ||
                                                        ex.Message.ToString().Contains("211 "))
                                                    {
                                                        Manager.WriteLog("Excp => " + ex.Message.ToString(), 0);
                                                        // Blocks this worker thread for one second before
                                                        // the same Get is tried again.
                                                        Task.Delay(1000).Wait();
                                                        continue;
                                                    }
                                                    else
                                                    {
                                                        Manager.WriteLog("Excp => " + ex.Message.ToString(), 0);
                                                        HandleExcp(ftp, ex, "SD-E-" + iPhase, "");
                                                        break;
                                                    }
                                                }
                                            }
                                            iPhase = 6;
                                            Manager.WriteLog("SD-2 " + sCatid + ftpDownload.RemotePath);
                                            // A missing file after the transfer counts as a failed
                                            // attempt. While iRetry is below RETRY_LIMIT the task
                                            // waits 3 seconds and tries again; after that the item
                                            // is marked failed in the field that matches bBase.
                                            if (!Delimon.Win32.IO.File.Exists(ftpDownload.DownloadPath))
                                            {
                                                Manager.WriteLog("SD-3 NE " + sCatid + ftpDownload.RemotePath);
                                                if (ftpDownload.iRetry < RETRY_LIMIT)
                                                {
                                                    Manager.WriteLog("SD-3.1 Retry NE " + sCatid + ftpDownload.RemotePath);
                                                    Thread.Sleep(3000);
                                                    ftpDownload.iRetry += 1;
                                                    Manager.WriteLog("Retry(" + ftpDownload.iRetry + "): Fiename => " + sDispFilename);
                                                    continue;
                                                }
                                                else
                                                {
                                                    Manager.WriteLog("Excp SD-4 " + sCatid + ftpDownload.RemotePath);
                                                    Manager.WriteLog("File not exist => " + ftpDownload.DownloadPath);
                                                    if (ftpDownload.bBase)
                                                    {
                                                        Manager.WriteLog("FAILED DOWNLOAD(B) : (Server) : [" + sCatid + "] " + ftpDownload.lstItem.OrigName, 0);
                                                        ftpDownload.lstItem.bsDOWNLOAD_FAILED = true;
                                                    }
                                                    else
                                                    {
                                                        Manager.WriteLog("FAILED DOWNLOAD : (Server) : [" + sCatid + "] " + ftpDownload.lstItem.OrigName, 0);
                                                        ftpDownload.lstItem.DOWNLOAD_FAILED = true;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                try
                                                {
                                                    Manager.WriteLog("SD-5 " + sCatid + ftpDownload.RemotePath);
                                                    // The expected size comes from the earlier listing,
                                                    // not from the server at this moment. A zero-length
                                                    // file is retried like a missing one. Once retries
                                                    // are used up it falls through, and then only a
                                                    // FileSize of 0 would count as a match.
                                                    lngLocalFileSize = (new System.IO.FileInfo(ftpDownload.DownloadPath.ToString())).Length;
                                                    lngServerFileSize = ftpDownload.FileSize;
                                                    Manager.WriteLog("SD-5.1 => " + sCatid + " (" + lngServerFileSize + " - " + lngLocalFileSize + ")");
                                                    if (lngLocalFileSize == 0)
                                                    {
                                                        Manager.WriteLog("SD-5.1.1 lngLocalFileSize=0 " + sCatid);
                                                        if (ftpDownload.iRetry < RETRY_LIMIT)
                                                        {
                                                            Thread.Sleep(3000);
                                                            ftpDownload.iRetry += 1;
                                                            Manager.WriteLog("Retry(" + ftpDownload.iRetry + "): Fiename => " + sDispFilename);
                                                            continue;
                                                        }
                                                    }
                                                    // A partial file is resumed from its current length.
                                                    // For FileSize 1000 with 600 bytes on disk, Get is
                                                    // asked for the data from offset 600, the stream
                                                    // opened in Append mode receives it, and the length
                                                    // is read again. The comparison below then judges
                                                    // the result, and this resume happens once per
                                                    // attempt.
                                                    if ((lngLocalFileSize > 0) && (lngServerFileSize != lngLocalFileSize))
                                                    {
                                                        // The using statement scopes the stream to the if
                                                        // statement that follows, so the stream is closed
                                                        // when that statement ends.
                                                        using (System.IO.FileStream fileStreamf = new System.IO.FileStream(ftpDownload.DownloadPath, System.IO.FileMode.Append))
                                                        if (lngServerFileSize != lngLocalFileSize)
                                                        {
                                                            try
                                                            {
                                                                ftp.Get(Manager.AppendFS("/", ftpDownload.SubFolder) + ftpDownload.RemotePath, lngLocalFileSize, fileStreamf);
                                                                lngLocalFileSize = (new System.IO.FileInfo(ftpDownload.DownloadPath.ToString())).Length;

                                                                Manager.WriteLog("SD-5.2 => " + sCatid + " (" + lngServerFileSize + " - " + lngLocalFileSize + ")");
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                HandleExcp(ftp, ex, "SD-" + iPhase, sCatid);
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    HandleExcp(ftp, ex, "SD-" + iPhase, sCatid);
                                                }
                                                iPhase = 7;
                                                // A length match is the only test of success. The
                                                // item's stage becomes STAGE_2_DOWNLOAD_DONE, its
                                                // source path becomes DownloadPath and its failure
                                                // flag is cleared, in the bs-prefixed fields for a
                                                // base item and in the plain fields otherwise.
                                                if (lngServerFileSize == lngLocalFileSize)
                                                {
                                                    try
                                                    {
                                                        Manager.WriteLog("SD-6 " + sCatid + ftpDownload.RemotePath);

                                                        try
                                                        {
                                                            Application.DoEvents();
                                                        }
                                                        catch { }

                                                        if (ftpDownload.bBase)
                                                        {
                                                            Manager.WriteLog("DOWNLOADED(B)   : (Server) : " + ftpDownload.lstItem.OrigName + " => (" + sCatid + ")", 0);
                                                            ftpDownload.lstItem.bsStage = (int)CATSTAGE.STAGE_2_DOWNLOAD_DONE;
                                                            ftpDownload.lstItem.bsDCRP_SOURCE = ftpDownload.DownloadPath;
                                                            ftpDownload.lstItem.bsDOWNLOAD_FAILED = false;
                                                        }
                                                        else
                                                        {
                                                            Manager.WriteLog("DOWNLOADED   : (Server) : " + ftpDownload.lstItem.OrigName + " => (" + sCatid + ")", 0);
                                                            ftpDownload.lstItem.Stage = (int)CATSTAGE.STAGE_2_DOWNLOAD_DONE;
                                                            ftpDownload.lstItem.DCRP_SOURCE = ftpDownload.DownloadPath;
                                                            ftpDownload.lstItem.DOWNLOAD_FAILED = false;
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        HandleExcp(ftp, ex, "SD-" + iPhase, sCatid);
                                                    }
                                                    TransferStatus = "Running";
                                                }
                                                else
                                                {
                                                    // A length mismatch deletes the local file and,
                                                    // after 3 seconds, starts a new attempt that
                                                    // downloads the whole file again. Once retries are
                                                    // used up, the item is marked failed instead.
                                                    iPhase = 8;
                                                    Manager.WriteLog("SD-7 lngLocalFileSize => " + sCatid + lngLocalFileSize + " => " + ftpDownload.RemotePath);
                                                    Manager.WriteLog("SD-7 size not match => (" + ftpDownload.FileSize + "; " + lngLocalFileSize + ")");
                                                    if (ftpDownload.iRetry < RETRY_LIMIT)
                                                    {
                                                        Manager.WriteLog("SD-7.1 Retry size => (" + ftpDownload.FileSize + "; " + lngLocalFileSize + ") => " + ftpDownload.RemotePath);
                                                        try
                                                        {
                                                            if (Delimon.Win32.IO.File.Exists(ftpDownload.DownloadPath))
                                                            {
                                                                Manager.WriteLog("DELE => " + sDispFilename + " => " + ftpDownload.DownloadPath);
                                                                Delimon.Win32.IO.File.Delete(ftpDownload.DownloadPath);
                                                            }
                                                        }
                                                        catch { }
                                                        Thread.Sleep(3000);
                                                        ftpDownload.iRetry += 1;
                                                        Manager.WriteLog("Retry(" + ftpDownload.iRetry + "): Fiename => " + sDispFilename);
                                                        continue;
                                                    }
                                                    else
                                                    {
                                                        Manager.WriteLog("SD-7.2 " + sCatid);
                                                        if (ftpDownload.bBase)
                                                        {
                                                            Manager.WriteLog("FAILED DOWNLOAD(B) : (Server) : [" + sCatid + "] " + ftpDownload.lstItem.OrigName, 0);
                                                            ftpDownload.lstItem.bsDOWNLOAD_FAILED = true;
                                                        }
                                                        else
                                                        {
                                                            Manager.WriteLog("FAILED DOWNLOAD : (Server) : [" + sCatid + "] " + ftpDownload.lstItem.OrigName, 0);
                                                            ftpDownload.lstItem.DOWNLOAD_FAILED = true;
                                                        }
                                                    }
                                                }
                                            }
                                            Manager.WriteLog("SD-8 " + sCatid);
                                        }
                                        catch (Exception ex)
                                        {
                                            HandleExcp(ftp, ex, "SD-" + iPhase, sCatid);
                                            if (ftpDownload.iRetry < RETRY_LIMIT)
                                            {
                                                Manager.WriteLog("SD-8.1 Retry");
                                                try
                                                {
                                                    if (Delimon.Win32.IO.File.Exists(ftpDownload.DownloadPath))
                                                    {
                                                        Manager.WriteLog("DELE => " + sDispFilename + " => " + ftpDownload.DownloadPath);
                                                        Delimon.Win32.IO.File.Delete(ftpDownload.DownloadPath);
                                                    }
                                                }
                                                catch { }
                                                Thread.Sleep(3000);
                                                ftpDownload.iRetry++;
                                                Manager.WriteLog("Retry(Fiename) => " + sDispFilename);
                                                continue;
                                            }
                                            else
                                            {
                                                Manager.WriteLog("SD-9 Excp");
                                                ftpDownload.lstItem.DOWNLOAD_FAILED = true;
                                                Manager.WriteLog("Failed(Fiename) => " + sDispFilename);
                                                if (ftpDownload.bBase)
                                                    ftpDownload.lstItem.bsDOWNLOAD_FAILED = true;
                                                else
                                                    ftpDownload.lstItem.DOWNLOAD_FAILED = true;
                                            }
                                        }
                                        finally
                                        {

                                        }
                                        // Reached when a pass neither continued nor threw with
                                        // retries left. It ends work on this item whether the item
                                        // succeeded or failed.
                                        break;
                                    }
                                }
                                Manager.WriteLog("SD-E:: Fiename => " + sDispFilename);
                            }
                        }
                    }
                    else
                    {
                        // Reached when the client could not be connected at the start, so this
                        // task took no items.
                        Manager.WriteLog("FTP-Connected - " + ftp.Connected.ToString());
                    }
                    iPhase = 9;
                }
                catch (Exception ex)
                {
                    // Catches anything that escaped the per-item handling, such as an exception
                    // from the queue loop itself. The exception is not rethrown, so the task
                    // completes normally and Task.WhenAll in AddToSessionQueue does not see it.
                    HandleExcp(ftp, ex, "SD-E-" + iPhase);
                }
                finally
                {
                    Manager.WriteLog("SD-E");
                }
            });
        }

        /// <summary>
        /// Same per-connection queue loop as StartDownload, for items that carry a lstItemSplit.
        /// Each attempt makes at most two Connect calls instead of an unlimited loop, there is no
        /// inner loop for transient errors, and success is recorded as RStatus 2 with DCRP_SOURCE
        /// on lstItemSplit. Only the missing-file case sets a failure flag, on lstItem; the other
        /// failures are only logged.
        /// </summary>
        private Task StartSplitDownload(Dart.Ftp.Ftp ftp, ConcurrentQueue<FtpDownload> downloadQueue, string remotePath)
        {
            int iPercentComplete = 0;

            int iPhase = 0;
            Manager.WriteLog("StartSplitDownload()... => " + downloadQueue.Count);
            return Task.Run(() =>
            {
                try
                {
                    Manager.WriteLog("SSD-S=> " + downloadQueue.Count);
                    iPhase = 1;
                    try
                    {
                        ftp.Progress += ftp_Progress;
                        ftp.Error += ftp_Error;
                        ftp.Connection.StateChanged += ftp_Connection_StateChanged;
                        ftp.Connection.Log += ftp_ControlConnection_Log;
                        ftp.Connection.UserState += ftp_UserStage;
                        ftp.DataIsBusyChanged += ftp_DataIsBusyChanged;
                        ftp.Disposed += ftp_Disposed;
                        ftp.UserState += ftp_UserState;
                    }
                    catch (Exception z)
                    { }
                    if (!ftp.Connected)
                        ReConnectFTP(ftp);
                    if (ftp.Connected)
                    {
                        while (!downloadQueue.IsEmpty)
                        {
                            if (downloadQueue.TryDequeue(out FtpDownload ftpDownload))
                            {
                                // The label uses SplitCatID, or the base item's bsCatID prefixed
                                // "B=>" when bBase is set, and the display name adds lngCatID.
                                string sCatid = ftpDownload.lstItemSplit.SplitCatID.ToString() + " => ";
                                if (ftpDownload.bBase)
                                {
                                    sCatid = "B=>" + ftpDownload.lstItem.bsCatID.ToString() + " => ";
                                    Thread.Sleep(1000);
                                }
                                string sDispFilename = sCatid + ftpDownload.lngCatID + " => (PrepSize: " + ftpDownload.FileSize + ") => (" + ftpDownload.RemotePath + ")";
                                Manager.WriteLog("SSD-1: Fiename => " + sDispFilename + "; DQC:" + downloadQueue.Count);
                                ftpDownload.iRetry = 0;
                                lock (ftpDownload.lstItemSplit.SplitID.ToString())
                                {
                                    Int64 lngLocalFileSize = 0;
                                    Int64 lngServerFileSize = 0;

                                    while (true)
                                    {
                                        try
                                        {
                                            Manager.WriteLog("SSD => " + sCatid + ftpDownload.RemotePath + " => " + Operation_Status);
                                            // The same pause rule as in StartDownload: a non-blank
                                            // Operation_Status holds this attempt back, polling
                                            // once a second.
                                            while (!string.IsNullOrEmpty(Operation_Status.Trim()))
                                            {
                                                Manager.WriteLog("SSD- Operation_Status: " + Operation_Status);
                                                Thread.Sleep(1000);
                                            };
                                            iPhase = 5;
                                            Manager.WriteLog("SSD-1.1: RemotePath => " + sCatid + ftpDownload.RemotePath + " => ftp.Connected: " + ftp.Connected.ToString());
                                            Manager.WriteLog("SSD-1.2: DownloadPath => " + sCatid + ftpDownload.DownloadPath);
                                            Manager.WriteLog("SSD-1.3: SubFolder => " + sCatid + Manager.AppendFS("/", ftpDownload.SubFolder) + ftpDownload.RemotePath);

                                            // Only one Connect is tried here, after a one-second
                                            // pause. If it fails, the branch below tries once more
                                            // before the transfer.
                                            if (!ftp.Connected)
                                            {
                                                Manager.WriteLog("SSD- Connecting to server..");
                                                try
                                                {
                                                    Thread.Sleep(1000);
                                                    Dart.Ftp.Response dr = ftp.Connect(ftp.Session.RemoteEndPoint.HostNameOrAddress);
                                                }
                                                catch (Exception ex)
                                                {

                                                }

                                            }
                                            if (ftp.Connected)
                                            {
                                                // Unlike StartDownload, an exception from this Get
                                                // goes straight to the outer catch, which deletes
                                                // the file and counts a retry.
                                                ftp.Get(Manager.AppendFS("/", ftpDownload.SubFolder) + ftpDownload.RemotePath, ftpDownload.DownloadPath, Synchronize.Off);
                                            }
                                            else
                                            {
                                                Manager.WriteLog("ftp not connected", 0);
                                                Dart.Ftp.Response ftpResp = ftp.Connect(ftp.Session.RemoteEndPoint.HostNameOrAddress);
                                                if (ftpResp.Code == 220)
                                                    ftp.Get(Manager.AppendFS("/", ftpDownload.SubFolder) + ftpDownload.RemotePath, ftpDownload.DownloadPath, Synchronize.Off);
                                                else
                                                    Manager.WriteLog("ftpResp.Code => " + ftpResp.Code, 0);
                                            }

                                            iPhase = 6;
                                            Manager.WriteLog("SSD-2 " + sCatid + ftpDownload.RemotePath);
                                            // Missing-file handling matches StartDownload,
                                            // including setting DOWNLOAD_FAILED or
                                            // bsDOWNLOAD_FAILED on lstItem after the last retry.
                                            if (!Delimon.Win32.IO.File.Exists(ftpDownload.DownloadPath))
                                            {
                                                Manager.WriteLog("SD-3 NE " + sCatid + ftpDownload.RemotePath);
                                                if (ftpDownload.iRetry < RETRY_LIMIT)
                                                {
                                                    Manager.WriteLog("SD-3.1 Retry NE " + sCatid + ftpDownload.RemotePath);
                                                    Thread.Sleep(3000);
                                                    ftpDownload.iRetry += 1;
                                                    Manager.WriteLog("Retry(" + ftpDownload.iRetry + "): Fiename => " + sDispFilename);
                                                    continue;
                                                }
                                                else
                                                {
                                                    Manager.WriteLog("Excp SD-4 " + sCatid + ftpDownload.RemotePath);
                                                    Manager.WriteLog("File not exist => " + ftpDownload.DownloadPath);
                                                    if(ftpDownload.bBase)
                                                    {
                                                        Manager.WriteLog("FAILED DOWNLOAD(B) : (Server) : [" + sCatid + "] " + ftpDownload.lstItem.OrigName, 0);
                                                        ftpDownload.lstItem.bsDOWNLOAD_FAILED = true;
                                                    }
                                                    else
                                                    {
                                                        Manager.WriteLog("FAILED DOWNLOAD : (Server) : [" + sCatid + "] " + ftpDownload.lstItem.OrigName, 0);
                                                        ftpDownload.lstItem.DOWNLOAD_FAILED = true;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                try
                                                {
                                                    Manager.WriteLog("SSD-5 " + sCatid + ftpDownload.RemotePath);
                                                    lngLocalFileSize = (new System.IO.FileInfo(ftpDownload.DownloadPath.ToString())).Length;
                                                    lngServerFileSize = ftpDownload.FileSize;
                                                    Manager.WriteLog("SSD-5.1 => " + sCatid + " (" + lngServerFileSize + " - " + lngLocalFileSize + ")");
                                                    // A zero-length file is retried while retries
                                                    // remain, as in StartDownload.
                                                    if (lngLocalFileSize == 0)
                                                    {
                                                        Manager.WriteLog("SSD-5.1.1 lngLocalFileSize=0 " + sCatid);
                                                        if (ftpDownload.iRetry < RETRY_LIMIT)
                                                        {
                                                            Thread.Sleep(3000);
                                                            ftpDownload.iRetry += 1;
                                                            Manager.WriteLog("Retry(" + ftpDownload.iRetry + "): Fiename => " + sDispFilename);
                                                            continue;
                                                        }
                                                    }
                                                    if ((lngLocalFileSize > 0) && (lngServerFileSize != lngLocalFileSize))
                                                    {
                                                        Manager.WriteLog("SSD-5 " + sCatid + " Append..");
                                                        System.IO.FileStream fileStreamf = new System.IO.FileStream(ftpDownload.DownloadPath, System.IO.FileMode.Append, System.IO.FileAccess.Read);

                                                        if (lngServerFileSize != lngLocalFileSize)
                                                        {
                                                            bool bRestart = false;
                                                            while (lngServerFileSize != lngLocalFileSize)
                                                            {
                                                                try
                                                                {
                                                                    ftp.Get(Manager.AppendFS("/", ftpDownload.SubFolder) + ftpDownload.RemotePath, lngLocalFileSize, fileStreamf);
                                                                    lngLocalFileSize = (new System.IO.FileInfo(ftpDownload.DownloadPath.ToString())).Length;

                                                                    Manager.WriteLog("SSD-5.2 => " + sCatid + " (" + lngServerFileSize + " - " + lngLocalFileSize + ")");
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    HandleExcp(ftp, ex, "SSD-" + iPhase, sCatid);

                                                                    if (ftpDownload.iRetry < RETRY_LIMIT)
                                                                    {
                                                                        Thread.Sleep(3000);
                                                                        ftpDownload.iRetry += 1;
                                                                        Manager.WriteLog("Retry(" + ftpDownload.iRetry + "): Fiename => " + sDispFilename);
                                                                        bRestart = true;
                                                                        break;
                                                                    }
                                                                }
                                                            }
                                                            if (bRestart)
                                                                continue;
                                                        }
                                                    }
                                                }
                                                catch { }
                                                iPhase = 7;
                                                // On a length match, the split part gets RStatus 2
                                                // and DownloadPath as its source. An exception while
                                                // setting these is logged as a failed download.
                                                if (lngServerFileSize == lngLocalFileSize)
                                                {
                                                    try
                                                    {
                                                        Manager.WriteLog("SSD-6 " + sCatid + ftpDownload.RemotePath);
                                                        Manager.WriteLog("DOWNLOADED(S)   : (Server) : " + ftpDownload.lstItemSplit.SplitName + " => (" + sCatid + ")", 0);
                                                        ftpDownload.lstItemSplit.RStatus = 2;
                                                        ftpDownload.lstItemSplit.DCRP_SOURCE = ftpDownload.DownloadPath; 
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        HandleExcp(ftp, ex, "SSD-" + iPhase, sCatid);
                                                        Manager.WriteLog("FAILED DOWNLOAD : (Server) : [" + sCatid + "] " + ftpDownload.lstItemSplit.SplitName, 0);
                                                    }
                                                    TransferStatus = "Running";
                                                }
                                                else
                                                {
                                                    // A mismatch deletes the file and retries from
                                                    // scratch. After the last retry the part is only
                                                    // logged as failed, and its fields keep their
                                                    // earlier values.
                                                    iPhase = 8;
                                                    Manager.WriteLog("SSD-7 lngLocalFileSize => " + sCatid + lngLocalFileSize + " => " + ftpDownload.RemotePath);
                                                    Manager.WriteLog("SSD-7 size not match => (" + ftpDownload.FileSize + "; " + lngLocalFileSize + ")");
                                                    if (ftpDownload.iRetry < RETRY_LIMIT)
                                                    {
                                                        Manager.WriteLog("SSD-7.1 Retry size => (" + ftpDownload.FileSize + "; " + lngLocalFileSize + ") => " + ftpDownload.RemotePath);
                                                        try
                                                        {
                                                            if (Delimon.Win32.IO.File.Exists(ftpDownload.DownloadPath))
                                                            {
                                                                Manager.WriteLog("DELE => " + sDispFilename + " => " + ftpDownload.DownloadPath);
                                                                Delimon.Win32.IO.File.Delete(ftpDownload.DownloadPath);
                                                            }
                                                        }
                                                        catch { }
                                                        Thread.Sleep(3000);
                                                        ftpDownload.iRetry += 1;
                                                        Manager.WriteLog("Retry(" + ftpDownload.iRetry + "): Fiename => " + sDispFilename);
                                                        continue;
                                                    }
                                                    else
                                                    {
                                                        Manager.WriteLog("SSD-7.2 " + sCatid);
                                                        Manager.WriteLog("FAILED DOWNLOAD : (Server) : [" + sCatid + "] " + ftpDownload.lstItemSplit.SplitName, 0);
                                                    }
                                                }
                                            }
                                            Manager.WriteLog("SSD-8 " + sCatid);
                                        }
                                        catch (Exception ex)
                                        {
                                            // Any exception from the attempt goes to HandleExcp,
                                            // then the local file is deleted and the part retried
                                            // after 3 seconds. With retries used up, only a log
                                            // line is written.
                                            HandleExcp(ftp, ex, "SSD-" + iPhase, sCatid);
                                            if (ftpDownload.iRetry < RETRY_LIMIT)
                                            {
                                                Manager.WriteLog("SSD-8.1 Retry");
                                                try
                                                {
                                                    if (Delimon.Win32.IO.File.Exists(ftpDownload.DownloadPath))
                                                    {
                                                        Manager.WriteLog("DELE => " + sDispFilename + " => " + ftpDownload.DownloadPath);
                                                        Delimon.Win32.IO.File.Delete(ftpDownload.DownloadPath);
                                                    }
                                                }
                                                catch { }
                                                Thread.Sleep(3000);
                                                ftpDownload.iRetry++;
                                                Manager.WriteLog("Retry(Fiename) => " + sDispFilename);
                                                continue;
                                            }
                                            else
                                            {
                                                Manager.WriteLog("SSD-9 Excp");
                                            }
                                        }
                                        finally
                                        {

                                        }
                                        break;
                                    }
                                }
                                Manager.WriteLog("SSD-E:: Fiename => " + sDispFilename);
                            }
                        }
                    }
                    else
                    {
                        Manager.WriteLog("FTP-Connected - " + ftp.Connected.ToString());
                    }
                    iPhase = 9;
                }
                catch (Exception ex)
                {
                    HandleExcp(ftp, ex, "SSD-E-" + iPhase);
                }
                finally
                {
                    Manager.WriteLog("SSD-E");
                }
            });
        }

       
        /// <summary>
        /// Classifies an exception by searching its message text and takes the first group that
        /// matches. Messages carrying ordinary progress replies, such as "213 " or "350 Restarting
        /// at", are ignored. "Request: PASV" sends PASV. Lost connections and refused logins send
        /// PASV, abort, reconnect through ReConnectFTP with 2-second pauses and return "Retry".
        /// File-access and 550 path errors abort, reconnect, wait 5 seconds and send PASV. Anything
        /// else is logged. Callers in this class ignore the returned text.
        /// </summary>
        private string HandleExcp(Dart.Ftp.Ftp ftp, Exception ex, string sMethod, string sCatID = "")
        {
            string result = "";
            try
            {
                Manager.WriteLog("Excp(HandleExcp)(" + sMethod + ")", 3);
                Manager.WriteLog("Msg=> " + ex.Message.ToString());
                // Order matters: a message holding both "213 " and "Unable to read data" lands in
                // this first group and causes no reconnect.
                if (
                                ex.Message.Contains("213 ") ||
                                ex.Message.Contains("332 Requires ACCT") ||
                                ex.Message.Contains("Entering Passive Mode") ||
                                ex.Message.Contains("215 Welcome to") ||
                                ex.Message.Contains("350 Restarting at") ||
                                ex.Message.Contains("230 Endpoint") ||
                                ex.Message.Contains("is current directory") ||
                                ex.Message.Contains("Switching to BINARY mode") ||
                                ex.Message.ToString().Contains("150 Opening Binary mode data connection")
                            )
                {
                }
                else if (ex.Message.ToString().Contains("Request: PASV"))
                {
                    // The reply is not examined; sending PASV is the whole handling for this case.
                    Dart.Ftp.Response resp = ftp.Send("PASV");
                }
                else if (
                    ex.Message.ToString().Contains("Control connection unexpectedly closed") ||
                    ex.Message.ToString().Contains("No connection could be made because the target machine actively refused") ||
                    ex.Message.ToString().Contains("An established connection was aborted") ||
                    ex.Message.ToString().Contains("an existing connection was forcibly closed by the remote host") ||
                    ex.Message.ToString().Contains("A connection attempt failed") ||
                    ex.Message.ToString().Contains("Send failed at the Socket Level.  The Socket may have been closed abruptly or timed out.") ||
                    ex.Message.Contains("530 Please login with Endpoint and PASS") ||
                    ex.Message.Contains("530 Login incorrect") ||
                    ex.Message.Contains("Unable to read data") ||
                    ex.Message.Contains("Unable to write data") ||
                    ex.Message.Contains("A request to send or receive data was disallowed") ||
                    ex.Message.Contains("Object reference not set to an instance of an object") ||
                    ex.Message.Contains("425 No data port configured, use PORT or PASV") ||
                    ex.Message.Contains("Socket closed before finding specified delimiter(s)") ||
                    ex.Message.Contains("425 Can't build data connection"))
                {
                    // The PASV, the two aborts and the reconnect each run in their own try, so one
                    // failing step does not stop the next. "Retry" is returned even if all of them
                    // fail, and it is the only non-empty result this method gives.
                    try
                    {
                        try
                        {
                            Dart.Ftp.Response resp = ftp.Send("PASV");
                        }
                        catch { }
                        Thread.Sleep(2000);
                        try { ftp.Abort(); } catch { }
                        try { ftp.AbortData(); } catch { }
                        ReConnectFTP(ftp);
                        Thread.Sleep(2000);
                    }
                    catch (Exception ex2)
                    {
                        Manager.WriteLog("Excp(HandleExcp-1): " + ex2.Message.ToString(), 0);
                    }
                    result = "Retry";
                }
                else if (ex.Message.Contains("The process cannot access the file") ||
                    ex.Message.ToString().Contains("550 Could not find a part of the path") ||
                    ex.Message.ToString().Contains("550 File does not exist") ||
                    ex.Message.ToString().Contains("Could not open file"))
                {
                    // The same recovery without a result: the client is aborted and reconnected,
                    // and PASV is sent after a 5-second pause.
                    try { ftp.Abort(); } catch { }
                    try { ftp.AbortData(); } catch { }
                    ReConnectFTP(ftp);
                    Thread.Sleep(5000);
                    try
                    {
                        Dart.Ftp.Response resp = ftp.Send("PASV");
                    }
                    catch { }
                    Application.DoEvents();
                }
                else
                    Manager.WriteLog("Excp(HandleExcp) => " + ex.Message.ToString(), 0);
            }
            catch (Exception xa)
            {
                Manager.WriteLog("Excp(HandleExcp-2) => " + xa.Message.ToString(), 0);
            }
            finally
            {
            }
            return result;
        }

        /// <summary>
        /// Logs only two cases: an active transfer whose reported percentage is above 100, and a
        /// transfer that ended Aborted or Failed. Normal progress writes nothing.
        /// </summary>
        private void ftp_Progress(object sender, ProgressEventArgs e)
        {
            try
            {
                if (e.Item.Status == CopyStatus.Active)
                {
                    if (e.Item.Count > 0)
                    {
                        try
                        {
                            if (e.Item.Percentage > 100)
                            {
                                Manager.WriteLog("ftp_Progress(P)-" + e.Item.Count + " => " + e.Item.RemotePath + "; P=>" + e.Item.Percentage + "%; L=> " + e.Item.Length, 0);
                            }
                        }
                        catch { }
                    }
                }
                else if (e.Item.Status == CopyStatus.Aborted || e.Item.Status == CopyStatus.Failed)
                {
                    Manager.WriteLog("ftp_Progress(A/F) => " + e.Item.RemotePath);
                }

            }
            catch (Exception exi)
            {
                Manager.WriteLog("Excp(ftp_Progress) - " + exi.Message.ToString(), 0);
            }

        }

        /// <summary>
        /// Logs each error event the client raises while this class's handlers are attached.
        /// </summary>
        private void ftp_Error(object sender, Dart.Ftp.ErrorEventArgs e)
        {
            try
            {
                Manager.WriteLog("ftp_Error() - " + e.ToString(), 0);
            }
            catch (Exception exi)
            {
                Manager.WriteLog("Excp(ftp_Progress) - " + exi.Message.ToString(), 0);
            }
        }

        private void ftp_ControlConnection_Log(object sender, DataEventArgs e)
        {
            try
            {

            }
            catch (Exception)
            {

            }
        }

        private void ftp_Connection_StateChanged(object sender, EventArgs e)
        {
            try
            {

            }
            catch (Exception)
            {

            }
        }

        private void ftp_UserStage(object sender, EventArgs e)
        {
            try
            {

            }
            catch (Exception)
            {

            }
        }

        private void ftp_DataIsBusyChanged(object sender, EventArgs e)
        {
            try
            {

            }
            catch (Exception)
            {

            }
        }

        private void ftp_Disposed(object sender, EventArgs e)
        {
            try
            {

            }
            catch (Exception)
            {

            }
        }

        private void ftp_UserState(object sender, EventArgs e)
        {
            try
            {

            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Returns the server to try from strFTPURL, or null. Trace for "a;b:2121;c": a call with
        /// bFailsafe false at index 0 splits the list and returns "a". Calls with true then return
        /// "b:2121", then "c", then null with the index set to -1, and the next true call wraps
        /// round to "a". Null or empty strFTPURL returns null and leaves the index alone.
        /// </summary>
        private string CurrentServer(bool bFailsafe)
    {
        string TempServer = null;

        if (strFTPURL != null && strFTPURL != "")
        {
            Manager.WriteLog("Calling CurrentServer().");
            Manager.WriteLog("CurrentServer() --> bFailsafe : " + bFailsafe.ToString());
            Manager.WriteLog("CurrentServer() --> strFTPURL : " + strFTPURL.ToString());
            // Index 0 with bFailsafe false is the start state. The list is split afresh and
            // miFailsafeCount updated, so a change to strFTPURL takes effect only here. When
            // strFTPURL has no ';', or only one at its very start, the whole string is returned.
            if (miFailsafeIX == 0 && !bFailsafe)
            {
                mIPArray = strFTPURL.Split(';');
                miFailsafeCount = mIPArray.Length;
                if (strFTPURL.IndexOf(";") > 0)
                    TempServer = mIPArray.GetValue(miFailsafeIX).ToString();
                else
                    TempServer = strFTPURL;
            }

            else if (bFailsafe)
            {
                // Advancing past the last entry sets the index to -1 and returns null once.
                // Because the next advance adds 1, the list then wraps to entry 0.
                miFailsafeIX++;
                if (miFailsafeIX < miFailsafeCount)
                {
                    TempServer = mIPArray.GetValue(miFailsafeIX).ToString();
                }
                else
                {
                    miFailsafeIX = -1;
                    TempServer = null;
                }
            }

            else
                TempServer = mIPArray.GetValue(miFailsafeIX).ToString();
        }

        return TempServer;
    }

    /// <summary>
    /// Returns the text after "key=" on the first line that starts with it; key "Port" and line
    /// "Port=2121" give "2121". The section is only logged, so a matching key in any section
    /// counts. No matching line, or any exception while reading, gives null. A null sSection or
    /// sFile throws from the log lines before the try.
    /// </summary>
    private string ReadString(string sSection, string sKey, string sFile)
    {
        int sLen = 0;
        string sReturn = null;
        string sLine = null;

        Manager.WriteLog("Calling ReadString().");
        Manager.WriteLog("ReadString() --> sSection : " + sSection.ToString());
        Manager.WriteLog("ReadString() --> sFile : " + sFile.ToString());

        try
        {
            System.IO.StreamReader objReader = new System.IO.StreamReader(sFile);
            while (!objReader.EndOfStream)
            {
                sLine = objReader.ReadLine();
                // Because the test is StartsWith on "key=", key "Port" matches neither the line
                // "PortX=1" nor "Port =1".
                if (sLine.StartsWith(sKey + "="))
                {
                    sLen = (sKey.Length + 1);
                    sReturn = sLine.Substring(sLen, sLine.Length - sLen);
                    break;
                }
            }
            objReader.Close();
        }
        catch (Exception ex)
        {
            sReturn = null;
            Manager.WriteLog("Excp(ReadString()). Ex -- " + ex.Message.ToString(), 0);
            Manager.WriteLog("ReadString() --> sSection : " + sSection.ToString());
            Manager.WriteLog("ReadString() --> sFile : " + sFile.ToString());
        }

        return sReturn;
    }

    /// <summary>
    /// Connects the given client to the first server that accepts a login. An already connected
    /// client returns true at once, and an empty serverURL returns false. Otherwise each pass
    /// waits, points str_MC_URL and str_MC_Port at the current server, calls ReConnectFTP and sends
    /// PWD, and a 257 reply means success. A null Username or Password throws on Trim and is
    /// caught, returning false.
    /// </summary>
    public bool Session_ConnectHSFTP(Dart.Ftp.Ftp ftp, string frmConnectMod = "")
    {
        bool success = false;
        try
        {
            Manager.WriteLog("Session_ConnectHSFTP() --> frmConnectMod : " + frmConnectMod, 3);
                Manager.WriteLog("Session_ConnectHSFTP() --> ftp.Connected : " + ftp.Connected.ToString(), 3);
                if (ftp.Connected)
            {
                success = true;
            }
            else if (serverURL == null || serverURL == "")
            {
                success = false; return success;
            }
            else
            {
                // Trimmed copies are written back to the public fields, so the caller's values
                // change as well.
                serverURL = serverURL.Trim();
                Username = Username.Trim();
                Password = Password.Trim();
                // Stays false throughout this method, so on a failure the server always advances,
                // and the branches that test it for true are not taken.
                bool bFailsafe = false;

                sUsername = Username;
                sPassword = Password;
                sAccount = AccountGroup;
                strFTPPort = ServerPort;
                strFTPURL = serverURL;

                    Manager.WriteLog("Calling Session_ConnectHSFTP().", 3);
                    Manager.WriteLog("Session_ConnectHSFTP() --> serverURL : " + serverURL, 3);
                    Manager.WriteLog("Session_ConnectHSFTP() --> ServerPort : " + ServerPort, 3);
                    Manager.WriteLog("Session_ConnectHSFTP() --> Username : " + Username, 3);
                    Manager.WriteLog("Session_ConnectHSFTP() --> Password : ********", 3);
                    Manager.WriteLog("Session_ConnectHSFTP() --> AccountGroup : " + AccountGroup, 3);
                    string strAddress = null;
                    string strPort = null;
                    string TempServer;
                    string NextServer;
                    string[] Words;

                    // Resetting the index makes the CurrentServer(false) call below split
                    // strFTPURL again and start from its first entry.
                    miFailsafeIX = 0;
                    Manager.WriteLog("Connecting to server...", 3);
                    TempServer = CurrentServer(false);

                    // Besides success, the loop ends only when a reply begins with "530". Every
                    // other failure advances to the next server, wrapping after the last, with the
                    // wait before each try growing as described for intRestoreConnCNT.
                    while (!success)
                    {
                        Manager.WriteLog("Session_ConnectHSFTP() --> While Begin()", 3);
                        if (TempServer != null && TempServer != "")
                        {

                            // A "host:port" entry overrides the port; "host1:2121" gives address
                            // "host1" and port "2121", and any further ':' parts are ignored. An
                            // entry without ':' uses ServerPort.
                            if (TempServer.IndexOf(":") > 0)
                            {
                                Words = TempServer.Split(':');
                                if (Words.Length > 0)
                                {
                                    strAddress = Words.GetValue(0).ToString();
                                    strPort = Words.GetValue(1).ToString();
                                }
                            }
                            else
                            {
                                strAddress = TempServer;
                                strPort = strFTPPort;
                            }
                        }
                        else
                        {
                            strAddress = TempServer;
                            strPort = strFTPPort;
                        }

                        Manager.WriteLog("Session_ConnectHSFTP() --> strURL : " + strAddress, 3);
                        Manager.WriteLog("Session_ConnectHSFTP --> Connecting to Server, Address : " + strAddress + " ,Port : " + strPort, 3);
                        Manager.WriteLog("Session_ConnectHSFTP() --> intRestoreConnCNT : " + intRestoreConnCNT, 3);
                        // After n failures the pass waits n times 5 seconds in one-second steps,
                        // with n capped at 6 in the field itself. The very first try waits about
                        // 1.5 seconds, pumping Windows messages between the pauses.
                        if (intRestoreConnCNT > 0)
                        {
                            if (intRestoreConnCNT > 6)
                                intRestoreConnCNT = 6;
                            bool bRetry = true;

                            int iRetry = 0;

                            while (bRetry)
                            {
                                Thread.Sleep(1000);
                                iRetry += 1;
                                if (iRetry >= (intRestoreConnCNT * 5))
                                {
                                    bRetry = false;
                                }
                                if (!bRetry)
                                {
                                    break;
                                }
                            };
                        }
                        else
                        {
                            Thread.Sleep(500);
                            Application.DoEvents();
                            Thread.Sleep(500);
                            Application.DoEvents();
                            Thread.Sleep(500);
                        }

                        // connect and log in to this server as ReConnectFTP does; PWD's 257 shows the login was taken
                        str_MC_URL = strAddress;
                        str_MC_Port = strPort;
                        // sUName gets the trimmed Username, because ReConnectFTP builds the login
                        // name from sUName.
                        sUName = Username;
                        ReConnectFTP(ftp);
                        // If no reply can be read, for example because the client is not
                        // connected, SendCommandToServer can return null. This fallback text then
                        // takes its place, so the 530 test below always has a string to read.
                        sFTPError = SendCommandToServer(ftp, "PWD") ?? "Not connected to " + strAddress;
                        // getFtpCode of the fallback text gives "Not", so only a real 257 reply
                        // counts as success.
                        success = getFtpCode(sFTPError) == "257";

                        Manager.WriteLog("Session_ConnectHSFTP() --> Connected to server, Result : " + success.ToString(), 3);
                        if (!success)
                        {
                            // The failure count rises before the next server is chosen, which
                            // lengthens the next wait.
                            intRestoreConnCNT = intRestoreConnCNT + 1;
                            NextServer = CurrentServer(true);
                            Manager.WriteLog("Session_ConnectHSFTP() --> strTempServer : " + NextServer, 3);
                            Manager.WriteLog("Session_ConnectHSFTP() --> sFTPError : " + sFTPError, 3);
                            // A 530 reply stops the loop instead of trying other servers. A reply
                            // shorter than three characters throws here and is caught below,
                            // returning false.
                            if (sFTPError.Substring(0, 3) == "530")
                            {
                                Manager.WriteLog("Session_ConnectHSFTP() --> FTP Error : 530... break()." + sFTPError, 3);
                                break;
                            }
                            // A non-null next server replaces TempServer. A null one, seen once
                            // after the last entry, keeps TempServer, so the same server is tried
                            // once more before the list wraps to its start.
                            if (NextServer != null)
                            {
                                if (bFailsafe == true)
                                {
                                    Manager.WriteLog("Session_ConnectHSFTP() --> Failed to establish connection to the server, Error: " + sFTPError.ToString(), 0);
                                }
                                else
                                {
                                    TempServer = NextServer;
                                    Manager.WriteLog("Session_ConnectHSFTP() --> Failed to establish connection to the server, Error: " + sFTPError.ToString(), 3);
                                    Manager.WriteLog("Session_ConnectHSFTP() --> strTempServer : " + NextServer.ToString(), 3);
                                }
                            }
                            else
                            {
                                if (bFailsafe == true)
                                {
                                    Manager.WriteLog("Session_ConnectHSFTP() --> Failed to establish connection to the server, Error: " + sFTPError.ToString(), 3);
                                    Manager.WriteLog("Session_ConnectHSFTP() --> break().", 3);
                                    break;
                                }
                                else
                                {
                                    Manager.WriteLog("Session_ConnectHSFTP() --> Failed to establish connection to the server, Error: " + sFTPError.ToString(), 3);

                                }
                            }

                        }
                    }
                    if (success)
                    {
                        // Clearing the count means the next connect after a success starts with
                        // the short wait.
                        intRestoreConnCNT = 0;
                        Manager.WriteLog("CONNECT: Connected Successfully to server", 2);

                        Manager.WriteLog("Session_ConnectHSFTP(). Connected to server.", 3);
                        Manager.WriteLog("Session_ConnectHSFTP(). Connected to server.", 3);
                    }
                    else
                    {
                        success = false;
                        Manager.WriteLog("Session_ConnectHSFTP(). Failed to connect to server.", 3);
                    }


            }
        }
        catch (Exception ex)
        {
            success = false;
            Manager.WriteLog("Excp(Session_ConnectHSFTP()). Ex : " + ex.Message.ToString(), 0);
            Manager.WriteLog("Session_ConnectHSFTP() --> serverURL : " + serverURL);
            Manager.WriteLog("Session_ConnectHSFTP() --> ServerPort : " + ServerPort);
            Manager.WriteLog("Session_ConnectHSFTP() --> Username : " + Username);
            Manager.WriteLog("Session_ConnectHSFTP() --> Password : ********");
            Manager.WriteLog("Session_ConnectHSFTP() --> AccountGroup : " + AccountGroup);
        }
        return success;
    }

    /// <summary>
    /// Closes every pooled connection that reports connected, then returns true. The
    /// Global.Ftpsessions array itself is kept, so a later AddToSessionQueue still reuses it and
    /// its tasks reconnect the closed clients. A null slot throws on Connected, which is caught and
    /// returns false, leaving the later slots untouched.
    /// </summary>
    public bool Session_Logout()
    {
        Manager.WriteLog("Calling Session_Logout().", 3);
        try
        {
            if (Global.Ftpsessions != null && Global.Ftpsessions.Length > 0)
            {
                for (int i = 0; i < Global.Ftpsessions.Length; i++)
                {
                    if (Global.Ftpsessions[i].Connected)
                    {
                        Manager.WriteLog("Calling Session_Logout() Begin", 3);
                        Global.Ftpsessions[i].Close();
                        Manager.WriteLog("Calling Session_Logout() End", 3);
                    }
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            return false;
        }
    }

    /// <summary>
    /// Session_Logout catches its own exceptions and its result is not read here, so this returns
    /// true even when Session_Logout returned false.
    /// </summary>
    public bool Session_DisConnectFTP()
    {
        Manager.WriteLog("Calling Session_DisConnectFTP().", 3);
        bool success = false;
        try
        {
            Session_Logout();
            success = true;
        }
        catch (Exception ex)
        {
            success = false;
            Manager.WriteLog("Excp(Session_DisConnectFTP()). Ex : " + ex.Message.ToString(), 0);
        }
        return success;
    }
}

}
