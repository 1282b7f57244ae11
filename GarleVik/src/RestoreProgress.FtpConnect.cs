/*
 * Logs the restore form in to an FTP server, building the login name and password from
 * preferences, registry settings, an INI token and, when offered, a number carried in the server's
 * greeting. The flags that ConnectToServer branches on (gbUseAccount, mbLoginSendVersion,
 * gbForcePassive, gbSecuredLogin) are filled by LoadRegValues, which SetFtpProperties calls
 * outside web mode. SetFtpProperties also sets the client's timeout and passive mode.
 * ConnectToServer opens a raw connection, reads the 220 greeting and encodes the credentials with
 * either Encrypt or the cCryptoSys routines, depending on a marker in that greeting. It then hands
 * them to Login.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Data.SqlClient;
using System.Text;
using Microsoft.Win32;
using System.Diagnostics;
using System.Net.Sockets;
using System.Data.OleDb;
using System.Data;
using System.Security.Cryptography;
using Dart.PowerTCP.Ftp;
using rbFTPTransfer;
using RBSysLibNet82;

namespace GarleVik
{
    public partial class RestoreProgress : Form
    {
        /// <summary>
        /// Returns true only when the chosen login path finishes without throwing. Any exception
        /// that reaches the outer catch is stored in sFtpError, logged, and the method returns
        /// false.
        /// </summary>
        public bool ConnectToServer(string strURL, int intPort)
        {
            // This fixed string, not FileVersion, is what ends up after "$V." in the login name,
            // because each pair of UserName assignments below keeps the second one.
            string clientVersion = "14.00.000";
            string[] strMessage;
            string UserName;
            string Password;
            long ldVal;
            long ldVal1;
            bool retVal = false;
            Response Ftpresp = null;
            string sAuthMark = null;
            string stReple = null;
            string strVal = null;
            string PassReply = null;
            string fpath = "";
            string cpath = "";
            string tokenstring = "";
            string tokencheck = "";
            string logprefix = "CTS=>";
            // The credentials are copied into fields before anything else, so the log line below
            // and every branch read the same values.
            sUsername = Preferences.FTPLogin;
            sPassword = Preferences.FTPPassword;
            sAccount = Preferences.Authentication;
            cCryptoSys cSys = new cCryptoSys();
            Version FileVersion = new Version(14, 0, 0, 0);
            // The password is never written to the log; only a masked placeholder is.
            Manager.WriteLog(logprefix + "U:" + sUsername + ";P:****");
            Manager.WriteLog(logprefix + "ConnectToServer()...");
            try
            {
                // The client data folder comes from the registry, and the token is read from
                // BackupSetUp.ini inside it. A missing key or value throws, which leaves
                // tokenstring empty and tokencheck at its initial empty string.
                RegistryKey regmach = Microsoft.Win32.Registry.LocalMachine;
                RegistryKey regkey = regmach.OpenSubKey(@"Software\Quantum Tech, Inc.\Remote Backup\Settings");
                fpath = regkey.GetValue("ClientDB").ToString();
                cpath = Path.Combine(fpath, "BackupSetUp.ini");
                tokenstring = GetIniFileString(cpath, "NGClient", "Token", "");
                tokencheck = GetIniFileString(cpath, "NGClient", "TokenCheck", "");
            }
            catch (Exception Ex)
            {
                tokenstring = "";
            }

            try
            {
                Manager.WriteLog(logprefix + "gbUseAccount - " + gbUseAccount);
                // There are three paths to Login. The account-with-version path encodes the
                // credentials from the greeting. The account path without version sends them as is
                // with an empty account. The non-account path also sends them as is, after closing
                // the client.
                if (gbUseAccount)
                {
                    Manager.WriteLog(logprefix + "mbLoginSendVersion - " + mbLoginSendVersion);
                    if (mbLoginSendVersion)
                    {
                        try
                        {
                            UserName = sUsername + "$V." + FileVersion.Major + "." + FileVersion.Minor + "." + FileVersion.Build;
                            UserName = sUsername + "$V." + clientVersion;
                            string altser = "";
                            Manager.WriteLog(logprefix + "RTYPE_WEB: " + Filters.RTYPE_WEB);
                            // The alternate server prefix is read only outside web mode, so in web
                            // mode altser stays empty.
                            if (!Filters.RTYPE_WEB)
                            {
                                try
                                {
                                    RegistryKey regkey1 = Registry.LocalMachine.OpenSubKey(@"Software\Quantum Tech, Inc.\Remote Backup\Settings", false);
                                    altser = regkey1.GetValue("AltSer", "").ToString();
                                }
                                catch (Exception Ex)
                                {
                                    Manager.WriteLog(logprefix + "Excp(reg) - " + (Ex.InnerException ?? Ex).Message.ToString(), 0);
                                }
                            }
                            // With a prefix the name becomes prefix + "$$$" + user + "$V." +
                            // version, for example "S1$$$bob$V.14.00.000". Without one it is
                            // "bob$V.14.00.000".
                            if (altser == "")
                            {
                                UserName = sUsername + "$V." + FileVersion.Major + "." + FileVersion.Minor + "." + FileVersion.Build;
                                UserName = sUsername + "$V." + clientVersion;
                            }
                            else
                            {
                                UserName = altser + "$$$" + sUsername + "$V." + FileVersion.Major + "." + FileVersion.Minor + "." + FileVersion.Build;
                                UserName = altser + "$$$" + sUsername + "$V." + clientVersion;
                            }

                            if (gbSecuredLogin)
                            {
                                Password = sPassword;
                            }
                            else
                                Password = sPassword;
                            // stReple holds two (char)255 characters. It is the separator searched
                            // for in the greeting.
                            Char c = (char)255;
                            stReple = c.ToString();
                            stReple = stReple + "ÿ";
                            try
                            {
                                if (ftpClientNet == null)
                                    ftpClientNet = new FTPClient();
                                // If RawConnect throws, the error is kept in sFtpError and Ftpresp
                                // stays null. The 220 check below then fails inside its empty
                                // catch, and welcomMess keeps whatever value it had before.
                                Ftpresp = ftpClient.RawConnect(strURL, intPort);
                            }
                            catch (Exception Ex)
                            {
                                sFtpError = Ex.Message.ToString();
                                Manager.WriteLog(logprefix + "Excp(RawConnect-5) - " + (Ex.InnerException ?? Ex).Message.ToString(), 0);
                            }
                            if (gbForcePassive)
                                ftpClient.Passive = true;
                            try
                            {
                                // Only a 220 reply replaces the stored greeting text.
                                if (Ftpresp.Code == 220)
                                    welcomMess = Ftpresp.Text;
                            }
                            catch { }
                            Manager.WriteLog(logprefix + "gTokenstring : " + (string.IsNullOrEmpty(tokenstring) ? "" : "****"));

                            Manager.WriteLog(logprefix + "welcomMess : " + welcomMess.ToString());
                            try
                            {
                                // The "$v14" marker is simply stripped. "$v15" is stripped as
                                // well, and it also sets Global.AdvFtpServer, which selects
                                // Encrypt instead of the cCryptoSys routines further down.
                                if (welcomMess.Contains("$v14"))
                                    welcomMess = welcomMess.Replace("$v14", "");
                            }
                            catch (Exception ex) { }
                            try
                            {
                                if (welcomMess.Contains("$v15"))
                                {
                                    Global.AdvFtpServer = true;
                                    welcomMess = welcomMess.Replace("$v15", "");
                                }
                            }
                            catch (Exception ex) { }
                            // With no greeting the credentials go to Login unencoded, in the final
                            // else branch.
                            if (welcomMess != null)
                            {

                                // Example: for the greeting "Hi ÿÿ12345." the double separator
                                // sits at index 3.
                                int itPosKey = welcomMess.LastIndexOf(stReple);
                                Manager.WriteLog(logprefix + "itPosKey : " + itPosKey);
                                // Fallback for when the separator did not survive as characters.
                                // Encoding to UTF-8 and decoding as ASCII turns each non-ASCII
                                // byte into '?', so "ÿ" becomes "??". The text after the last "??"
                                // is parsed as an integer and used as itPosKey. If parsing fails,
                                // the catch leaves itPosKey at -1.
                                if (itPosKey == -1)
                                {
                                    try
                                    {
                                        byte[] utf8Bytes = Encoding.UTF8.GetBytes(welcomMess);
                                        string text = Encoding.ASCII.GetString(utf8Bytes);
                                        string result = text.Substring(text.LastIndexOf("??") + 2, text.Length - text.LastIndexOf("??") - 2);
                                        itPosKey = Convert.ToInt32(result);
                                    }
                                    catch (Exception ex) { }
                                }

                                if (itPosKey >= 0)
                                {
                                    try
                                    {
                                        // The substring skips the two separator characters and
                                        // drops the final character. For "Hi ÿÿ12345." (length 11,
                                        // itPosKey 3) this is Substring(5, 5), which gives
                                        // "12345".
                                        strVal = welcomMess.Substring(itPosKey + 2, welcomMess.Length - itPosKey - 3);
                                        Manager.WriteLog(logprefix + "strVal : " + strVal);
                                    }
                                    catch (Exception ex) { }
                                    // If slicing failed or produced nothing, the number is taken
                                    // as the text after the last "??" of the ASCII-decoded
                                    // greeting, the same way as the fallback above.
                                    if (string.IsNullOrEmpty(strVal))
                                    {
                                        byte[] utf8Bytes = Encoding.UTF8.GetBytes(welcomMess);
                                        string text = Encoding.ASCII.GetString(utf8Bytes);
                                        string result = text.Substring(text.LastIndexOf("??") + 2, text.Length - text.LastIndexOf("??") - 2);
                                        strVal = result;
                                    }
                                    // A non-numeric value throws here, which goes to the catch
                                    // that logs and rethrows, so ConnectToServer returns false.
                                    // The division is integer division, so 1300 gives 100.
                                    ldVal = Convert.ToInt64(strVal);
                                    ldVal1 = ldVal / 13;

                                    // "00000" stays as the value if the random generator throws.
                                    string saltk = "00000";
                                    try
                                    {
                                        using (RandomNumberGenerator aRandom = RandomNumberGenerator.Create())
                                        {
                                            byte[] randomBytes = new byte[4];
                                            aRandom.GetBytes(randomBytes);
                                            // The modulo keeps the value between 0 and 99998, and
                                            // "D5" pads it to five digits. For example, 42 becomes
                                            // "00042".
                                            saltk = (BitConverter.ToUInt32(randomBytes, 0) % 99999).ToString("D5"); // first, we pad with 0's if necessary
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                    }
                                    // Converting back to an integer removes the padding: "00042"
                                    // becomes 42. In this branch that random value, not ldVal /
                                    // 13, is the encryption key and the number appended after
                                    // "$$@$$".
                                    ldVal1 = Convert.ToInt32(saltk);
                                    // The encrypted user name always ends in "x". With the $v15
                                    // marker the password reply also carries "$$@$$" plus the key.
                                    // Without it, the password is sent only as cSys.stringEncrypt
                                    // output.
                                    if (Global.AdvFtpServer)
                                    {
                                        UserName = Encrypt(UserName, Convert.ToString(ldVal1)) + "x";
                                        PassReply = Encrypt(Password, Convert.ToString(ldVal1)) + "$$@$$" + ldVal1;
                                    }
                                    else
                                    {
                                        UserName = cSys.stringEncrypt(UserName, Convert.ToString(ldVal1)) + "x";
                                        PassReply = cSys.stringEncrypt(Password, Convert.ToString(ldVal1));
                                    }
                                    // The INI token is inserted only when TokenCheck is "true" (in
                                    // any letter case) and a token exists. The result is name +
                                    // "x" + "ÿ" + token + "$$@$$" + key. Otherwise it is name +
                                    // "x" + "$$@$$" + key.
                                    if (tokencheck.ToLower() == "true")
                                    {
                                        if (!string.IsNullOrEmpty(tokenstring))
                                        {
                                            UserName = UserName + "ÿ" + tokenstring + "$$@$$" + ldVal1;
                                        }
                                        else
                                        {
                                            UserName = UserName + "$$@$$" + ldVal1;
                                        }
                                    }
                                    else
                                    {
                                        UserName = UserName + "$$@$$" + ldVal1;
                                    }
                                    // The token is replaced by "****" before logging, so it never
                                    // reaches the log.
                                    Manager.WriteLog("Enc: " + (string.IsNullOrEmpty(tokenstring) ? UserName : UserName.Replace(tokenstring, "****")));
                                    Manager.WriteLog(logprefix + "calling Login()..");
                                    Login(strURL, intPort, UserName, PassReply, sAccount);
                                }
                                else
                                {
                                    // Reached when neither the double separator nor the numeric
                                    // fallback gave a position. This branch searches for a single
                                    // 'ÿ' and repeats the same "??" fallback.
                                    itPosKey = welcomMess.LastIndexOf('ÿ');
                                    if (itPosKey == -1)
                                    {
                                        try
                                        {
                                            byte[] utf8Bytes = Encoding.UTF8.GetBytes(welcomMess);
                                            string text = Encoding.ASCII.GetString(utf8Bytes);
                                            string result = text.Substring(text.LastIndexOf("??") + 2, text.Length - text.LastIndexOf("??") - 2);
                                            itPosKey = Convert.ToInt32(result);
                                        }
                                        catch (Exception ex) { }
                                    }
                                    if (itPosKey >= 0)
                                    {
                                        try
                                        {
                                            // This slice skips one separator character and drops
                                            // two at the end. For "abcÿ123xy" (length 9, itPosKey
                                            // 3) it is Substring(4, 3), which gives "123".
                                            strVal = welcomMess.Substring(itPosKey + 1, welcomMess.Length - itPosKey - 3);
                                        }
                                        catch (Exception ex) { }
                                        if (string.IsNullOrEmpty(strVal))
                                        {
                                            byte[] utf8Bytes = Encoding.UTF8.GetBytes(welcomMess);
                                            string text = Encoding.ASCII.GetString(utf8Bytes);
                                            string result = text.Substring(text.LastIndexOf("??") + 2, text.Length - text.LastIndexOf("??") - 2);
                                            strVal = result;
                                        }
                                        // Here the key sent with the credentials is ldVal / 13,
                                        // not a random value.
                                        ldVal = Convert.ToInt64(strVal);
                                        ldVal1 = ldVal / 13;

                                        // With $v15 both name and password become the encrypted
                                        // text + "$$@$$" + key. Otherwise both pass through
                                        // cSys.DxxDecrypt with that key, and no suffix is added.
                                        if (Global.AdvFtpServer)
                                        {
                                            UserName = Encrypt(UserName, Convert.ToString(ldVal1)) + "$$@$$" + ldVal1;
                                            Password = Encrypt(Password, Convert.ToString(ldVal1)) + "$$@$$" + ldVal1;
                                        }
                                        else
                                        {
                                            UserName = cSys.DxxDecrypt(UserName, Convert.ToString(ldVal1));
                                            Password = cSys.DxxDecrypt(Password, Convert.ToString(ldVal1));
                                        }
                                        Manager.WriteLog("Enc: " + UserName);
                                        Manager.WriteLog(logprefix + "calling Login()..");
                                        Login(strURL, intPort, UserName, Password, sAccount);
                                    }
                                    else if (itPosKey < 0)
                                    {
                                        Manager.WriteLog(logprefix + "calling Login()..");
                                        Login(strURL, intPort, UserName, Password, sAccount);
                                    }
                                }

                            }
                            else
                            {
                                // Calls Login with the credentials unchanged when there was no
                                // greeting text.
                                Manager.WriteLog(logprefix + "calling Login()..");
                                Login(strURL, intPort, UserName, Password, sAccount);
                            }
                        }
                        catch (Exception Ex)
                        {
                            Manager.WriteLog(logprefix + "Excp(ConnectToServer) - " + (Ex.InnerException ?? Ex).Message.ToString(), 0);
                            Manager.WriteLog(logprefix + "Excp(StackTrace) - " + Ex.StackTrace.ToString(), 0);
                            // Rethrowing sends the failure to the outer catch, which records
                            // sFtpError and makes the method return false.
                            throw;
                        }
                    }
                    else
                    {
                        // Both branches of this test assign the same values, so gbSecuredLogin
                        // does not change what is sent on this path.
                        Manager.WriteLog(logprefix + "gbSecuredLogin1 - " + gbSecuredLogin);
                        if (gbSecuredLogin)
                        {
                            UserName = sUsername;
                            Password = sPassword;
                        }
                        else
                        {
                            UserName = sUsername;
                            Password = sPassword;
                        }
                        // Passive mode is forced before Login on this path. Login is given an
                        // empty account rather than sAccount.
                        if (gbForcePassive)
                            ftpClient.Passive = true;

                        Manager.WriteLog(logprefix + "calling Login()..");
                        Login(strURL, intPort, UserName, Password, "");
                    }
                }
                else
                {
                    Manager.WriteLog(logprefix + "gbSecuredLogin2 - " + gbSecuredLogin);
                    if (gbSecuredLogin)
                    {
                        UserName = sUsername;
                        Password = sPassword;
                    }
                    else
                    {
                        UserName = sUsername;
                        Password = sPassword;
                    }
                    if (gbForcePassive)
                        ftpClient.Passive = true;

                    // On the non-account path the client is closed before Login is called, so this
                    // login does not reuse an earlier connection.
                    ftpClient.Close();
                    Manager.WriteLog(logprefix + "calling Login()..");
                    Login(strURL, intPort, UserName, Password, "");
                }
                // The directory is always set to "/" just before the check, so any login path that
                // did not throw returns true.
                sFTPDirectory = "/";
                Manager.WriteLog("sFTPDirectory - " + sFTPDirectory);
                if (sFTPDirectory != "")
                    retVal = true;
            }
            catch (Exception Ex)
            {
                sFtpError = Ex.Message;
                // Refused and timed-out connections are matched by their message text. They get a
                // short status line on the form instead of a stack trace in the log.
                if (Ex.Message.ToString().Contains("No connection could be made because the target machine actively refused"))
                {
                    Manager.WriteLog(logprefix + "Unable to Connect Server", 0);
                    AddStatus("Unable to Connect Server");
                }
                else if (Ex.Message.ToString().Contains("A connection attempt failed because the connected party did not properly respond after a period of time"))
                {
                    Manager.WriteLog(logprefix + "Unable to Connect Server", 0);
                    AddStatus("Unable to Connect Server");
                }
                else
                {
                    Manager.WriteLog(logprefix + "Error in connecting to server - " + (Ex.InnerException ?? Ex).Message.ToString(), 0);
                    Manager.WriteLog(logprefix + "Excp(StackTrace) - " + Ex.StackTrace.ToString(), 0);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Prepares the FTP client from registry settings before a connection is made. Any
        /// exception is logged and swallowed, and whatever was set before it stays in place.
        /// </summary>
        public void SetFtpProperties()
        {
            FtpProxy Proxy = new FtpProxy();

            try
            {
                if (Filters.RTYPE_WEB == false)
                    LoadRegValues();
                // A missing Timeout value reads as 0, so the floor keeps the timeout at 30 seconds
                // or more. The value is set in seconds and multiplied to milliseconds, so 45
                // becomes 45000.
                if (gFTPTimeout < 30)
                    gFTPTimeout = 30;
                if (ftpClient == null)
                    ftpClient = new Ftp();

                ftpClient.Timeout = gFTPTimeout * 1000;
                ftpClient.Passive = gbUsePassive;
                Manager.WriteLog("ServerURL     - " + Preferences.ServerURL);
                Manager.WriteLog("FTPPort       - " + Preferences.FTPPort);
                Manager.WriteLog("gintFirewall  - " + gintFirewall);
                // A gintFirewall of 0 fills the proxy from the server preferences. Any other value
                // uses the firewall host, port and login loaded from the registry. Convert.ToInt16
                // throws if the port is above 32767, and that is caught and logged.
                if (gintFirewall == 0)
                {
                    Proxy.Type = (FtpProxyType)5;
                    Proxy.Server = Preferences.ServerURL;
                    Proxy.ServerPort = Convert.ToInt16(Preferences.FTPPort);
                    Proxy.Username = Preferences.FTPLogin;
                    Proxy.Password = Preferences.FTPPassword;
                }
                else
                {
                    Proxy.Type = (FtpProxyType)5;
                    Proxy.Server = gstrFWHost;
                    Proxy.ServerPort = glngFWPort;
                    Proxy.Username = gstrFWLogin;
                    Proxy.Password = gstrFWPass;
                }
            }
            catch (Exception Ex)
            {
                Manager.WriteLog("Excp(SetFtpProperties) - " + (Ex.InnerException ?? Ex).Message.ToString(), 0);
                Manager.WriteLog("Excp(StackTrace) - " + Ex.StackTrace.ToString(), 0);
            }
        }

        /// <summary>
        /// Copies the client's settings from the registry into the shared flags and firewall
        /// fields. If the key is missing, rkSubKey is null, and the first access throws inside the
        /// try and is only logged.
        /// </summary>
        public void LoadRegValues()
        {
            RegistryKey rkRoot = Microsoft.Win32.Registry.LocalMachine;
            RegistryKey rkSubKey = rkRoot.OpenSubKey(@"Software\Quantum Tech, Inc.\Remote Backup\Settings");
            try
            {
                // A key with no values leaves every field untouched.
                if (rkSubKey.ValueCount > 0)
                {
                    object objKey;
                    // Missing values convert to defaults: Convert.ToBoolean(null) is false,
                    // Convert.ToInt32(null) is 0 and Convert.ToString(null) is an empty string. A
                    // value that cannot convert, such as the string "yes", throws and stops
                    // loading of all later fields.
                    objKey = rkSubKey.GetValue("ForcePassive");
                    gbForcePassive = Convert.ToBoolean(objKey);

                    // UseAccount and SendVersion are the only settings that default to true when
                    // absent.
                    objKey = rkSubKey.GetValue("UseAccount");
                    if (objKey == null)
                        gbUseAccount = true;
                    else
                        gbUseAccount = Convert.ToBoolean(objKey);

                    objKey = rkSubKey.GetValue("SecuredLogin");
                    gbSecuredLogin = Convert.ToBoolean(objKey);

                    objKey = rkSubKey.GetValue("Timeout");
                    gFTPTimeout = Convert.ToInt32(objKey);

                    objKey = rkSubKey.GetValue("UsePassive");
                    gbUsePassive = Convert.ToBoolean(objKey);

                    objKey = rkSubKey.GetValue("Firewall");
                    gintFirewall = Convert.ToInt32(objKey);

                    objKey = rkSubKey.GetValue("SendVersion");
                    if (objKey == null)
                        mbLoginSendVersion = true;
                    else
                        mbLoginSendVersion = Convert.ToBoolean(objKey);

                    objKey = rkSubKey.GetValue("FWHost");
                    gstrFWHost = Convert.ToString(objKey);

                    objKey = rkSubKey.GetValue("FWLogin");
                    gstrFWLogin = Convert.ToString(objKey);

                    objKey = rkSubKey.GetValue("FWPass");
                    gstrFWPass = Convert.ToString(objKey);

                    objKey = rkSubKey.GetValue("FWPort");
                    glngFWPort = Convert.ToInt32(objKey);
                }
            }
            catch (Exception Ex)
            {
                Manager.WriteLog("Excp(LoadRegValues) - " + Ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Reads one value through the Win32 GetPrivateProfileString call. It returns defaultValue
        /// when the key is absent, truncates values longer than the 1024-character buffer, and
        /// returns an empty string if the call throws.
        /// </summary>
        static string GetIniFileString(string iniFile, string category, string key, string defaultValue)
        {
            try
            {
                StringBuilder returnValue = new StringBuilder(1024);

                GetPrivateProfileString(category, key, defaultValue, returnValue, 1024, iniFile);
                return returnValue.ToString();
            }
            catch (Exception ex) { return ""; }
        }

        /// <summary>
        /// Encrypts text with AES and returns Base64, or an empty string on any failure. The key
        /// and IV are derived from the password alone.
        /// </summary>
        public static string Encrypt(string plainText, string password)
        {
            try
            {
                // The salt is fixed, so the same password always gives the same key and IV. The
                // same text and password therefore always give the same output.
                byte[] salt = System.Text.Encoding.UTF8.GetBytes("mysalt123456789");

                using (Aes aes = Aes.Create())
                {
                    // PBKDF2 runs 10000 iterations. Successive GetBytes calls continue one output
                    // stream, so the 32-byte AES-256 key and the 16-byte IV are different bytes.
                    using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(password, salt, 10000))
                    {
                        aes.Key = pbkdf2.GetBytes(32);
                        aes.IV = pbkdf2.GetBytes(16);

                        using (MemoryStream ms = new MemoryStream())
                        {
                            using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                            {
                                // The writer encodes the text as UTF-8. Disposing it flushes and
                                // closes the CryptoStream, which writes the final padded block, so
                                // ms.ToArray below holds the complete ciphertext.
                                using (StreamWriter sw = new StreamWriter(cs))
                                {
                                    sw.Write(plainText);
                                }
                            }

                            // MemoryStream.ToArray still works after the stream has been closed by
                            // the CryptoStream.
                            return Convert.ToBase64String(ms.ToArray());
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                // An empty result means encryption failed. Callers still append "x" or "$$@$$"
                // plus the key to it.
                return "";
            }
        }

    }
}
