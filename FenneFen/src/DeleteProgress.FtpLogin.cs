/*
 * Holds the delete window's helpers: attribute decryption, status display, culture texts, registry
 * and INI access, and the FTP login path. connect_Server repeats DoLogin until it reports success.
 * DoLogin reloads settings through SetFtpProperties and LoadRegValues, picks an address with
 * CurrentServer, moving to later failsafe entries when a connection fails, and calls
 * ConnectToServer. ConnectToServer opens the connection, takes a numeric key from the welcome
 * banner to encode the credentials, and hands them to Login, which sends USER, PASS and, if asked,
 * ACCT. State that lasts between calls lives in fields: miFailsafeIX and mIPArray for the failover
 * position, welcomMess and FtpError for the last replies, and the registry settings. Most failures
 * are logged and turned into false, null or empty results instead of exceptions.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using Dart.PowerTCP.Ftp;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using DartFtp;
using RBSysLibNet82;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms.VisualStyles;

using Delimon.Win32.IO;


namespace FenneFen
{
	public partial class DeleteProgress : System.Windows.Forms.Form
	{
        /// <summary>
        /// Returns "" for empty input. Hex-only input is decoded by DESBytes, and any other text by
        /// CryptoSys DES in ECB mode. On an exception it returns whatever was decoded so far,
        /// logging only when that is still empty.
        /// </summary>
        private string DecryptString(string sIn)
        {
            string sInString = "";
            string key;
            char[] sTrimTrailChar = { ' ', (char)0 };
            string tHex, kHex;
            string tStr;
            string sOut = "";

            try
            {

                // DESBytes 
                DESBytes.clsDESBytesClass oDESBytes = new DESBytes.clsDESBytesClass();

                key = "<DESKEY>";

                //Catch sIn '', it causes issues
                if (sIn == "")
                {
                    return sInString;
                }

                // A string made only of hex digits, such as "0A1F", goes to DecryptBYTES. One
                // containing any other character, such as "0A 1F", takes the CryptoSys branch.
                if (OnlyHexInString(sIn) == true)
                {
                    sInString = oDESBytes.DecryptBYTES(ref sIn);
                }
                else
                {
                    // Des.Decrypt here works on hex strings, so the text and the key are both
                    // turned into hex first, and the hex result is turned back into text.
                    tHex = CryptoSysAPI.Cnv.ToHex(sIn);
                    kHex = CryptoSysAPI.Cnv.ToHex(key);

                    sOut = new String(' ', tHex.Length);
                    sOut = CryptoSysAPI.Des.Decrypt(tHex, kHex, CryptoSysAPI.Mode.ECB, null);

                    tStr = CryptoSysAPI.Cnv.StringFromHex(sOut);
                    // Strips trailing spaces and NUL characters, so "abc\0\0" becomes "abc".
                    sInString = tStr.TrimEnd(sTrimTrailChar);
                }

                return sInString;
            }
            catch (Exception ex)
            {
                // Logs the failing input only when nothing was decoded. The method then returns
                // that empty value at the end.
                if (sInString == null || sInString == "")
                {
                    Manager.WriteLog("Excp(DecryptString()). Ex : " + ex.Message.ToString(), 0);
                    Manager.WriteLog("DecryptString(). --> sIn : " + sIn, 0);
                }
            }
            return sInString;

        }
        /// <summary>
        /// The pattern is anchored to the whole string and needs at least one digit, so "" and "ff
        /// 00" fail while "ff00" matches.
        /// </summary>
        private bool OnlyHexInString(string test)
        {
            // For C-style hex notation (0xFF) you can use @"\A\b(0[xX])?[0-9a-fA-F]+\b\Z"
            return System.Text.RegularExpressions.Regex.IsMatch(test, @"\A\b[0-9a-fA-F]+\b\Z");
        }

        /// <summary>
        /// Logs a status only when it differs from the label, shows at most its first 60
        /// characters, then pumps messages and repaints. With Manager.Silent_Interface set, the
        /// label is left alone, but the log entry and repaint still happen.
        /// </summary>
        private void AddStatus(string strStatus)
        {
            try
            {
                // After completion, new status text is dropped entirely, including the log entry.
                if (bRestoreCompleed)
                  return;

                // The comparison is with the label's truncated text. A status longer than 60
                // characters never equals it, so it is logged on every call.
                if (lblStatus.Text != strStatus)
                    Manager.WriteLog("STATUS : " + strStatus, 5);
                else
                { }

                if (!Manager.Silent_Interface)
                {
                    string strStatus1;
                    // A 75-character status shows only its first 60 characters.
                    if (strStatus.Length > 60)
                    {
                        strStatus1 = strStatus.Substring(0, 60);
                    }
                    else
                        strStatus1 = strStatus;

                    lblStatus.Text = strStatus1.ToString();
                    // DoEvents lets the label paint and input run while the caller blocks, as in
                    // the login loops. Other handlers can therefore run inside this call.
                    Application.DoEvents();
                }

            }
            catch (Exception exa)
            {

            }

            try
            {
                // Kept in its own try block so the repaint is still attempted when the label
                // update failed. Errors are ignored.
                this.Refresh();
            }
            catch
            { }
        }
        /// <summary>
        /// Adds a backslash only when one is missing, so "C:\App" becomes "C:\App\" and "C:\App\"
        /// is unchanged.
        /// </summary>
        private static string AppendBS(string s)
        {
            if (!s.EndsWith("\\"))
            {
                s += "\\";
            }
            return s;
        }
        /// <summary>
        /// Some labels come from the culture file's GarleVik section, with English defaults; the
        /// rest get fixed English text. Later assignments replace earlier ones, so lblRLocation
        /// ends as "Delete Location" and ML_NOT_DELETED as "Not Deleted".
        /// </summary>
        private void Loadculture()
        {
            try
            {
                lblRLocation.Text = getcultureText(langfile, "GarleVik", "lblRLocation", "Restore Location");
                lblBackupSet.Text = getcultureText(langfile, "GarleVik", "RA_lblbackupset", "Backup Set");
                lblRLocation.Text = "Delete Location";
                lblBLocation.Text = "Delete Location";
                lblSelected.Text = getcultureText(langfile, "GarleVik", "RP_lblSelected", "Selected");

                lblRestored.Text = "Deleted";
                ML_NOT_DELETED = "Exception(s)";
                ML_NOT_DELETED = "Not Deleted";

                ML_CloseWhenDeleteFinishes = getcultureText(langfile, "GarleVik", "chkClosewhendeletefinishes", "Close when delete finishes");

                chkCloseDeleteFinish.Text = ML_CloseWhenDeleteFinishes;

                lblWorkInProgress.Text = "Deleting :";
                btnPause.Text = "Pause";


            }
            catch (Exception ex)
            {
                Manager.WriteLog("Exception[Loadculture()] : " + ex.Message, 0);
            }
        }
        /// <summary>
        /// Fills the CultureText messages that DoLogin and AddStatus show. With bLoadCustom set
        /// they come from the culture file; otherwise fixed English is used.
        /// </summary>
        private void LoadTMRMSG()
        {
            try
            {
                Manager.WriteLog("CALLING LoadTMRMSG()...");
                if (bLoadCustom)
                {
                    CultureText.sCompleteStatus = getcultureText(langfile, "NGRestore", "toolStripStatusLabel15", "Restore Complete.");
                    CultureText.sLoad = getcultureText(langfile, "NGRestore", "toolStripStatusLabel22", "Loading file(s) please wait") + "...";
                    CultureText.sFileIndex = getcultureText(langfile, "NGRestore", "toolStripStatusLabel18", "Adding  File Index,Please Wait") + "...";
                    CultureText.sFileindex_Reset = getcultureText(langfile, "NGRestore", "toolStripStatusLabel19", "File Index reset") + "...";
                    CultureText.sFileindex_Update = getcultureText(langfile, "NGRestore", "toolStripStatusLabel20", "Updating File Index, Please Wait") + "...";
                    CultureText.sLoad_Folders = getcultureText(langfile, "NGRestore", "toolStripStatusLabel21", "Loading folder(s) please wait") + "...";
                    CultureText.sConnected = getcultureText(langfile, "NGRestore", "toolStripStatusLabel30", "Connected to server");
                    CultureText.s_NotConnected = getcultureText(langfile, "NGRestore", "toolStripStatusLabel26", "Failed to connect to server");
                    CultureText.s_Restoreinprogress = getcultureText(langfile, "NGRestore", "toolStripStatusLabel27", "Restore in Progress") + "...";
                    CultureText.s_Unabletoconnect = getcultureText(langfile, "NGRestore", "toolStripStatusLabel28", "Unable to connect to server") + "..";
                    CultureText.sConnecting = getcultureText(langfile, "NGRestore", "toolStripStatusLabel29", "Connecting to server") + "...";
                    CultureText.s_SysstateRestore = getcultureText(langfile, "NGRestore", "sMsg18", "The Machine has to be restarted for the System State Restore to take effect.");
                    CultureText.s_SysstateRestoreTitle = getcultureText(langfile, "NGRestore", "sMsg19", "System State Restore");

                    // These GarleVik keys replace the NGRestore values just read for sLoad,
                    // sConnected, s_NotConnected and sConnecting. sLoad_Folders is also read again
                    // from a different key.
                    CultureText.sLoad = getcultureText(langfile, "GarleVik", "statusMSG5", "Loading files") + " " + getcultureText(langfile, "GarleVik", "statusMSG6", "please wait") + "...";
                    CultureText.sConnected = getcultureText(langfile, "GarleVik", "statusMSG8", "Connected to server");
                    CultureText.s_NotConnected = getcultureText(langfile, "GarleVik", "statusMSG9", "Failed to connect to server");
                    CultureText.sConnecting = getcultureText(langfile, "GarleVik", "statusMSG7", "Connecting to server") + "...";
                    CultureText.sLoad_Folders = getcultureText(langfile, "NGRestore", "toolStripStatuslblBLocationcolon1", "Loading folder(s) please wait") + "...";
                }
                else
                {
                    CultureText.sCompleteStatus = "Restore Complete.";
                    CultureText.sLoad = "Loading file(s) please wait...";
                    CultureText.sFileIndex = "Adding  File Index,Please Wait...";
                    CultureText.sFileindex_Reset = "File Index reset...";
                    CultureText.sFileindex_Update = "Updating File Index, Please Wait...";
                    CultureText.sLoad_Folders = "Loading folder(s) please wait...";
                    CultureText.sConnected = "Connected to server";
                    CultureText.s_NotConnected = "Failed to connect to server";
                    CultureText.s_Restoreinprogress = "Restore in Progress...";
                    CultureText.s_Unabletoconnect = "Unable to connect to server..";
                    CultureText.sConnecting = "Connecting to server...";
                    CultureText.s_SysstateRestore = "The Machine has to be restarted for the System State Restore to take effect.";
                    CultureText.s_SysstateRestoreTitle = "System State Restore";
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Exception[LoadTMRMSG()] : " + ex.Message, 0);
            }
        }
        /// <summary>
        /// A new IniFile is made on every call. A null path yields the default. An exception yields
        /// string.Empty, not the default.
        /// </summary>
        public string getcultureText(string sCulturelocation, string sSection, string sKey, string sdefaultValue)
        {
            IniFile f = null;
            string sReadValue = string.Empty;
            try
            {
                f = new IniFile(sCulturelocation);
                sReadValue = (f.path != null) ? f.IniReadValue(sSection, sKey, sdefaultValue) : sdefaultValue;
            }
            catch (Exception ex)
            {
                f = null;
                Manager.WriteLog("Exception[getcultureText()] : " + ex.Message, 0);
            }
            f = null;
            return sReadValue;
        }

        /// <summary>
        /// Tries HKLM\SOFTWARE\Path first and falls back to the Wow6432Node branch only on an empty
        /// result. ReadRegistry already returns sDefault for an empty value, so a non-empty
        /// sDefault means the second lookup never runs.
        /// </summary>
        public string GetRegKeyValue(string Path, string Key, string sDefault = "")
        {
            string sKeyVal = "";
            try
            {
                sKeyVal = ReadRegistry(Microsoft.Win32.Registry.LocalMachine, "SOFTWARE\\" + Path, Key, sDefault);

                if (sKeyVal == "" || sKeyVal == null)
                    sKeyVal = ReadRegistry(Microsoft.Win32.Registry.LocalMachine, "SOFTWARE\\Wow6432Node\\" + Path, Key, sDefault);

            }
            catch (Exception ex)
            {
                sKeyVal = "";
            }

            return sKeyVal;
        }

        /// <summary>
        /// A missing subkey gives a null key, and the GetValue call then throws. That exception is
        /// caught like any other, so a missing key or value both end up returning sDefault.
        /// </summary>
        public static string ReadRegistry(RegistryKey node, string nodepath, string keyname, string sDefault)
        {
            string sNodeVal = "";
            try
            {
                RegistryKey key = node.OpenSubKey(nodepath);
                sNodeVal = Convert.ToString(key.GetValue(keyname));
            }
            catch
            {
                sNodeVal = "";
            }

            if (string.IsNullOrEmpty(sNodeVal))
                sNodeVal = sDefault;

            return sNodeVal;
        }
        /// <summary>
        /// Opens the subkey for writing. A missing subkey or denied access throws to the caller.
        /// </summary>
        public void WriteRegistry(RegistryKey node, string nodepath, string keyname, string nodevalue)
        {
            RegistryKey subreg_key = node.OpenSubKey(nodepath, true);
            subreg_key.SetValue(keyname, nodevalue);
        }

        /// <summary>
        /// On any failure it retries under Wow6432Node. A second failure is not caught here and
        /// reaches the caller.
        /// </summary>
        public void SetRegKeyValue(string Path, string Key, string nodevalue)
        {
            try
            {
                WriteRegistry(Microsoft.Win32.Registry.LocalMachine, "SOFTWARE\\" + Path, Key, nodevalue);
            }
            catch (Exception ex)
            {
                WriteRegistry(Microsoft.Win32.Registry.LocalMachine, "SOFTWARE\\Wow6432Node\\" + Path, Key, nodevalue);
            }

        }

        /// <summary>
        /// With no connection it calls DoLogin(false) in a loop until it returns true. There is no
        /// retry limit, and messages are pumped between attempts.
        /// </summary>
        private void connect_Server()
        {
            if (!IsFTPConnected())
            {
                Manager.WriteLog("Connect Server - Start");

                do
                {
                    Application.DoEvents();
                    Manager.WriteLog("Connecting to Server...");
                    bLogin = DoLogin(false);
                } while (bLogin != true);

                Manager.WriteLog("Connect Server - End");
            }
        }

        //*********************************************************************************
        // returns true or false and and existing connection is false 
        public bool IsFTPConnected()
        {
            // Any exception from the Connected check is treated as not connected.
            try
            {
                if (ftpClient.Connected)
                    return true;
                else
                    return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        //*********************************************************************************
        // This function will create a connection to FTPServer.
        public bool DoLogin(bool bPrompt)
        {
            // Marks the job as busy for the whole login attempt.
            bRestoreinProgress = true;
            string sTemp = string.Empty;

            string strServerIP = null;
            string strServerPort = null;
            string s2 = null;
            string strTempServer = null;
            bool bStatus = false;

            string strFailSafeServer = null;
            // Resets the failover position, so each login starts from the first entry of the
            // server list, which CurrentServer(false) splits afresh.
            miFailsafeIX = 0;

            // Reloads the registry settings and applies the timeout and passive mode before any
            // connect.
            SetFtpProperties();

            try
            {
                Manager.WriteLog("Calling DoLogin() - " + bPrompt);

                
                AddStatus(CultureText.sConnecting);

                try
                {
                    Manager.WriteLog("DL => 1");

                    // Empty on failure. The loop then falls back to Preferences.ServerURL and
                    // Preferences.FTPPort.
                    strFailSafeServer = CurrentServer(false);
                }
                catch
                {
                    strFailSafeServer = "";

                }

                // The loop below ends on a successful connection, on a 530 reply, or when the user
                // picks Cancel or No. Without a prompt, any other failure just repeats it.
                Manager.WriteLog("DL => 2 " + bStatus.ToString());

                //Loop till the Server Gets Connected or the User Cancels the Login
                while (bStatus == false)
                {
                    // To allocate multiple failsafe servers
                    if (!string.IsNullOrEmpty(strFailSafeServer))
                    {
                        Manager.WriteLog("DL => strFailSafeServer - " + strFailSafeServer);
                        // "host:2121" splits into host and port 2121. Because IndexOf must be
                        // greater than 0, a string starting with ":" is not treated as having a
                        // port.
                        if (strFailSafeServer.IndexOf(":") > 0)
                        {
                            string[] savedPorts = strFailSafeServer.Split(':');
                            if (savedPorts.Length != 0)
                            {
                                strServerIP = savedPorts.GetValue(0).ToString();
                                strServerPort = savedPorts.GetValue(1).ToString();
                            }
                        }
                        else
                        {
                            Manager.WriteLog("DL => 3");
                            strServerIP = strFailSafeServer;
                            strServerPort = strFTPPort;
                        }
                    }
                    else
                    {
                        Manager.WriteLog("DL => 4");
                        // An empty failsafe entry leaves the IP empty, so the Preferences values
                        // below are used.
                        strServerIP = strFailSafeServer;
                        strServerPort = strFTPPort;
                    }

                    Manager.WriteLog("DL => 5");
                    if (string.IsNullOrEmpty(strServerIP))
                    {
                        strServerIP = Preferences.ServerURL;
                        strServerPort = Preferences.FTPPort;

                    }
                    Manager.WriteLog("DL => 6");

                    if (!string.IsNullOrEmpty(strServerIP))
                    {
                        Manager.WriteLog("Connecting to Server... (Address: " + strServerIP + ", Port: " + strServerPort + ")", 0);
                    }
                    // Introduced to handle multiple server URL for PLan
                    
                    if (!string.IsNullOrEmpty(strServerIP))
                    {
                        try
                        {
                            // A value holding ";" is a list. Each entry is tried in order with its
                            // own ":port" or the shared port, and the first success is kept. For
                            // example, "a;b:21" tries a on strServerPort, then b on 21. A split or
                            // parse error is swallowed, and the single attempt below follows with
                            // the whole string.
                            if (strServerIP.Contains(";"))
                            {
                                Manager.WriteLog("Multiple Server address exists.");

                                 string[] sIPsArray = strServerIP.Trim().Split(';');
                                 foreach (string sip in sIPsArray)
                                 {
                                     string sPort = strServerPort;
                                     if (sip.Contains(":"))
                                     {
                                         string[] ips = sip.Trim().Split(':');
                                         sPort = ips[1];
                                     }
                                     Manager.WriteLog("Address - (" + sip + ", " + sPort + ")");
                                     bStatus = ConnectToServer(sip.Split(':')[0], Convert.ToInt32(sPort));

                                     if (bStatus)
                                     {
                                         strServerIP = sip.Split(':')[0];
                                         strServerPort = sPort;
                                         break;
                                     }

                                 }
                            }
                        }
                        catch
                        {
                            // incase the string plitting fails, we can go in old flow.
                        }
                    }

                    // Connect to FTP server if not connected
                    if (!bStatus)
                        bStatus = ConnectToServer(strServerIP, Convert.ToInt32(strServerPort));
                  
                    //Message to user if failed to connect to server, retry again
                        if (bStatus == true) Manager.WriteLog("Connected to server, Result: " + bStatus.ToString(), 0);

                        // On failure, CurrentServer(true) moves to the next failsafe entry and
                        // FtpError decides the next step. When FtpError is empty, nothing else
                        // happens and the loop tries again.
                        if (bStatus == false)
                        {
                            strTempServer = CurrentServer(true);
                            Manager.WriteLog("DL => 7");

                            if (!string.IsNullOrEmpty(FtpError))
                            {
                                // A reply whose first three characters are "530" ends the loop at
                                // once, after a message box when prompting or a status line
                                // otherwise.
                                Manager.WriteLog("DL => FtpError - " + FtpError);

                                //Check for 530 Response Code
                                if (FtpError.Substring(0, 3) == "530")
                                {

                                    if (bPrompt == true)
                                    {
                                        if (bLoadCustom) sTemp = getcultureText(langfile, "GarleVik", "Msg9", "Connection Failed"); else sTemp = "Connection Failed";
                                        MessageBox.Show(FtpError, sTemp);
                                    }
                                    else AddStatus(FtpError);

                                    break;
                                }
                                else
                                {
                                    // When another server is configured: Yes switches to it, No
                                    // keeps strFailSafeServer and retries the same server, and
                                    // Cancel clears Manager.bSReConnect and stops. Without a
                                    // prompt it switches automatically.
                                    if (!string.IsNullOrEmpty(strTempServer))
                                    {
                                        Manager.WriteLog("DL => strTempServer - " + strTempServer);

                                        if (bLoadCustom)
                                        {
                                            s2 = getcultureText(langfile, "GarleVik", "Msg4", "Failed to establish connection to the server, Error") + ": " + FtpError + "\n";
                                            s2 = s2 + getcultureText(langfile, "GarleVik", "Msg5", "Would you like to connect to the next configured server? ") + "\n\n";
                                            s2 = s2 + getcultureText(langfile, "GarleVik", "Msg6", "Select Yes to connect to the next configured server") + ", \n";
                                            s2 = s2 + getcultureText(langfile, "GarleVik", "Msg7", "Select No to try the connection again to the current server") + "\n";
                                            s2 = s2 + getcultureText(langfile, "GarleVik", "Msg8", "Select Cancel to stop connecting to the server");

                                        }
                                        else
                                        {
                                            s2 = "Failed to establish connection to the server, Error: " + FtpError + "\n";
                                            s2 = s2 + "Would you like to connect to the next configured server? \n\n";
                                            s2 = s2 + "Select Yes to connect to the next configured server, \n";
                                            s2 = s2 + "Select No to try the connection again to the current server\n";
                                            s2 = s2 + "Select Cancel to stop connecting to the server";
                                        }

                                        if (bPrompt == true)
                                        {
                                            if (bLoadCustom) sTemp = getcultureText(langfile, "GarleVik", "Msg9", "Connection Failed"); else sTemp = "Connection Failed";

                                            DialogResult dlgResult = MessageBox.Show(s2, sTemp, System.Windows.Forms.MessageBoxButtons.YesNoCancel);
                                            if (dlgResult == DialogResult.Yes)
                                                strFailSafeServer = strTempServer;
                                            else if (dlgResult == DialogResult.Cancel)
                                            {
                                                Manager.bSReConnect = false;
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            AddStatus(FtpError);
                                            strFailSafeServer = strTempServer;
                                        }
                                    }
                                    else
                                    {
                                        // With no further server: No clears Manager.bSReConnect
                                        // and stops, and Yes retries. Without a prompt it shows
                                        // the error and retries.
                                        if (bLoadCustom)
                                        {
                                            s2 = getcultureText(langfile, "GarleVik", "Msg4", "Failed to establish connection to the server, Error") + ": " + FtpError + "\n";
                                            s2 = s2 + getcultureText(langfile, "GarleVik", "Msg10", "Would you like to try the connection again?") + "\n";
                                        }
                                        else
                                        {
                                            s2 = "Failed to establish connection to the server, Error: " + FtpError + "\n";
                                            s2 = s2 + "Would you like to try the connection again? \n";
                                        }

                                        if (bPrompt == true)
                                        {
                                            if (bLoadCustom) sTemp = getcultureText(langfile, "GarleVik", "Msg9", "Connection Failed"); else sTemp = "Connection Failed";
                                            if (MessageBox.Show(s2, sTemp, System.Windows.Forms.MessageBoxButtons.YesNo) == DialogResult.No)
                                            {
                                                Manager.bSReConnect = false;
                                                break;
                                            }
                                        }
                                        else AddStatus(FtpError);
                                    }
                                }
                            }
                        }
                    
                   
                }

                Manager.WriteLog("DL => 8");

            }
            catch (Exception exg)
            {
                Manager.WriteLog("Excp(DoLogin) - " + exg.Message, 0);
            }

            // The final status always reflects bStatus, including when the loop was left through
            // the catch block.
            if (bStatus == true)
            {
                Manager.WriteLog("DL => sConnected - " + CultureText.sConnected);
                AddStatus(CultureText.sConnected);
            }
            else
            {
                Manager.WriteLog("DL => s_NotConnected - " + CultureText.s_NotConnected);
                AddStatus(CultureText.s_NotConnected);
            }

            return bStatus;
        }

        /// <summary>
        /// Sends USER and expects 331, then PASS, which must answer 230 or 332. On 332 it sends
        /// ACCT, and the final code must be 230, with 530 logged as a credentials problem. A null
        /// reply from SendCommandToServer gives a null code, which fails every check.
        /// </summary>
        private bool Login(string strURL, int intPort, string sUser, string sPass, string sAcct)
        {
            string sReply = "";
            string sCode = "";
            bool bLoggedIn = false;
            string strPhase = "";

            try
            {
                ftpClient.Server = strURL;
                ftpClient.ServerPort = intPort;
                ftpClient.Username = sUser;
                ftpClient.Password = sPass;

                if (!string.IsNullOrEmpty(sAcct))
                    ftpClient.Account = sAcct;

                strPhase = "USER";

                sReply = SendCommandToServer("USER " + sUser);
                sCode = getFtpCode(sReply);
                
                if (sCode != "331")
                {
                    Manager.WriteLog("Server did not respond Properly, Response: " + sReply, 0);
                    return false;
                }

                strPhase = "PASS";
                sReply = SendCommandToServer("PASS " + sPass);
                sCode = getFtpCode(sReply);

                if (sCode != "332" && sCode != "230")
                {
                    Manager.WriteLog("Server did not respond Properly, Response: " + sReply, 0);
                    return false;
                }

                strPhase = "ACCT";
                if (sCode == "332")
                {
                    sReply = SendCommandToServer("ACCT " + sAcct);
                    sCode = getFtpCode(sReply);
                }

                if (sCode != "230")
                {
                    if (sCode == "530")
                    {
                        Manager.WriteLog("Please Check the Username, Password and Account Group. Response: " + sReply, 0);
                        return false;
                    }
                    Manager.WriteLog("Server did not respond Properly, Response: " + sReply, 0);
                    return false;
                }

                bLoggedIn = true;

                // PWD and SYST are sent only after login succeeds. An exception from them is
                // caught, and the method still returns true.
                sReply = ftpClient.SendCommand("PWD");

                // Send the FTP command to the server
                sReply = ftpClient.SendCommand("SYST");
            }
            catch (Exception exo)
            {
                if (!bLoggedIn)
                Manager.WriteLog("Excp(Login) - " + exo.Message.ToString(), 0);
            }

            return bLoggedIn;
        }

        /// <summary>
        /// Returns null instead of throwing when the command fails.
        /// </summary>
        private string SendCommandToServer(string strCommand)
        {
            string sReply = null;
            try
            {
                sReply = ftpClient.SendCommand(strCommand);
            }
            catch (Exception exi)
            {
                sReply = null;
            }

            return sReply;
        }

        /// <summary>
        /// Takes the first three characters, or skips two when the reply starts with "\r", so
        /// "\r\n230 OK" gives "230". A reply too short for that throws inside, is logged, and gives
        /// null.
        /// </summary>
        private string getFtpCode(string sReply)
        {
            string sCode = null;
            try
            {
                if (sReply != null)
                {
                    if (sReply.StartsWith("\r"))
                    {
                        sCode = sReply.Substring(2, 3);
                    }
                    else
                    {
                        sCode = sReply.Substring(0, 3);
                    }
                }
            }
            catch (Exception exf)
            {
                Manager.WriteLog("Error in reading FTP reply string, Reply: " + sReply + ", Error:" + exf.Message, 0);
                sCode = null;
            }

            return sCode;
        }

        /// <summary>
        /// CurrentServer(false) at index 0 splits strFTPURL and returns its first entry. Each
        /// CurrentServer(true) advances one entry, and past the end it returns null and sets the
        /// index to 1. With "a;b;c" the calls give a, then b, then c, then null, and the next true
        /// call gives c again. An empty strFTPURL always returns null.
        /// </summary>
        private string CurrentServer(bool bFailsafe)
        {
            string strServer = null;

            try
            {
                // for failback products, the failsafe server will override the failback server
                if (!string.IsNullOrEmpty(strFTPURL))
                {
                    Manager.WriteLog("CS=> strFTPURL - " + strFTPURL);

                    // mbFailsafe = false, if connected to Primary server, otherwise mbFailsafe = true
                    if (miFailsafeIX == 0 && bFailsafe == false)
                    {
                        mIPArray = strFTPURL.Split(Convert.ToChar(";"));
                        miFailsafeCount = mIPArray.Length;

                        // miFailSafeIX is 0 so
                        // if there is a fail safe
                        if (strFTPURL.IndexOf(";") > 0)
                            strServer = mIPArray.GetValue(miFailsafeIX).ToString();
                        else
                            strServer = strFTPURL;
                    }
                    else if (bFailsafe == true)
                    {
                        // try the FS (failsafe) servers
                        miFailsafeIX = miFailsafeIX + 1;
                        if ((miFailsafeIX < miFailsafeCount))
                            strServer = mIPArray.GetValue(miFailsafeIX).ToString();
                        else
                        {
                            miFailsafeIX = 1;
                            strServer = null;
                        }
                    }
                    else
                        strServer = mIPArray.GetValue(miFailsafeIX).ToString();
                }
            }
            catch (Exception exa)
            {
                Manager.WriteLog("Excp(CurrentServer) - " + exa.Message, 0);
            }

            return strServer;
        }

        //*********************************************************************************
        // This function will create a connection to FTPServer.   
        public bool ConnectToServer(string strURL, int intPort)
        {
            string strServerVersion = "14.00.000";
            long FV;
            long vRetVersion;
            bool retval = false;
            bool bLoggedIn = false;
            string username = "";
            string password = "";
            Response crs = null;
            string token = null;
            string encUsername = null;
            string encPassword = null;
            string Cfolder = "";
            string WFolder = "";
            string gTokenstring = "";
            string gTokenCheck = "";
            string keypart = null;
            int itPosKey;
            cCryptoSys cryp = new cCryptoSys();
            // Credentials are read again from Preferences on every connect.
            sUsername = Preferences.FTPLogin;
            sPassword = Preferences.FTPPassword;
            sAccount = Preferences.Authentication;

            var cryptogenver = new System.Version(12, 0, 0, 0);
            try
            {
                // The ClientDB folder comes from the settings key under HKLM, and its
                // BackupSetUp.ini supplies Token and TokenCheck. Any failure, such as a missing
                // key, clears the token.
                RegistryKey hklmBaseKey = Registry.LocalMachine;
                RegistryKey hklmSubKey = hklmBaseKey.OpenSubKey("Software\\FennoVik, Inc.\\Remote Backup\\Settings");
                WFolder = hklmSubKey.GetValue("ClientDB").ToString(); ;
                Cfolder = System.IO.Path.Combine(WFolder, "BackupSetUp.ini");
                gTokenstring = GetIniFileString(Cfolder, "NGClient", "Token", "");
                gTokenCheck = GetIniFileString(Cfolder, "NGClient", "TokenCheck", "");
            }
            catch (Exception exp)
            {
                gTokenstring = "";
            }
            try {
                // There are three paths. With UseAccount and SendVersion, the credentials are
                // encoded with a key from the banner. With UseAccount only, they are sent as
                // stored. Without UseAccount, the client is closed and the credentials are sent as
                // stored.
                if (gbUseAccount)
                {
                    if (mbLoginSendVersion)
                    {
                        username = sUsername + "$V." + cryptogenver.Major + "." + cryptogenver.Minor + "." + cryptogenver.Build;
                        // This replaces the line above, so user1 becomes "user1$V.14.00.000".
                        username = sUsername + "$V." + strServerVersion;
                        RegistryKey localKey64Bit = Registry.LocalMachine.OpenSubKey("Software\\FennoVik, Inc.\\Remote Backup\\Settings", false);
                        // A non-empty AltSer value is put in front with "$$$", giving for example
                        // "alt$$$user1$V.14.00.000". A missing key throws, and the outer catch
                        // handles it.
                        string altService = localKey64Bit.GetValue("AltSer", "").ToString();
                        if (altService == "")
                        {
                            username = sUsername + "$V." + cryptogenver.Major + "." + cryptogenver.Minor + "." + cryptogenver.Build;
                            username = sUsername + "$V." + strServerVersion;
                        }
                        else
                        {
                            username = altService + "$$$" + sUsername + "$V." + cryptogenver.Major + "." + cryptogenver.Minor + "." + cryptogenver.Build;
                            username = altService + "$$$" + sUsername + "$V." + strServerVersion;
                        }
                        if (gbSecuredLogin)
                        {

                            password = sPassword;

                        }
                        else password = sPassword;

                        // The marker searched for in the banner is two 'ÿ' characters.
                        token = 'ÿ'.ToString() + 'ÿ';

                        // welcomMess is updated only on a 220 greeting. Any other code keeps the
                        // banner from an earlier connect.
                        crs = ftpClient.RawConnect(strURL, intPort);

                        // Force Passive connection enabled for few clients to avoid server busy messages
                        if (gbForcePassive) ftpClient.Passive = true;

                        if (crs.Code == 220)
                            welcomMess = crs.Text;


                        try
                        {
                            // The "$v14" and "$v15" markers are stripped before the key search, so
                            // they never end up in keypart. "$v15" also sets Global.AdvFtpServer.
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
                                Global.AdvFtpServer = true;
                                welcomMess = welcomMess.Replace("$v15", "");
                            }
                        }
                        catch
                        {

                        }
                        // The token is logged only as "****" or as empty.
                        Manager.WriteLog("gTokenstring : " + (string.IsNullOrEmpty(gTokenstring) ? "" : "****"), 3);
                        Manager.WriteLog("welcomMess : " + welcomMess.ToString(), 3);

                        if (welcomMess != null)
                        {
                            itPosKey = welcomMess.LastIndexOf(token);
                            Manager.WriteLog("itPosKey : " + itPosKey.ToString(), 3);

                            // When the marker is missing, the UTF-8 bytes are read back as ASCII,
                            // which turns each non-ASCII byte into '?'. The text after the last
                            // "??" is then parsed as the position, and a parse failure leaves -1.
                            if (itPosKey == -1)
                            {
                                try
                                {
                                    var sCode1 = Encoding.ASCII.GetString(Encoding.UTF8.GetBytes(welcomMess));
                                    var sCode2 = sCode1.Substring(sCode1.LastIndexOf("??") + 2, (sCode1.Length - sCode1.LastIndexOf("??") - 2));
                                    itPosKey = Convert.ToInt32(sCode2);
                                }
                                catch
                                {

                                }
                            }
                            if (itPosKey >= 0)
                            {
                                try
                                {
                                    // Takes the text after the two-character marker and drops the
                                    // banner's last character. For example, "Xÿÿ2600." with the
                                    // marker at index 1 gives Substring(3, 4) = "2600".
                                    keypart = welcomMess.Substring(itPosKey + 2, welcomMess.Length - itPosKey - 3);
                                }
                                catch
                                {

                                }
                                // If nothing could be cut out, the text after the last "??" of the
                                // ASCII form is used instead.
                                if (string.IsNullOrEmpty(keypart))
                                {
                                    var sCode1 = Encoding.ASCII.GetString(Encoding.UTF8.GetBytes(welcomMess));
                                    var sCode2 = sCode1.Substring(sCode1.LastIndexOf("??") + 2, (sCode1.Length - sCode1.LastIndexOf("??") - 2));
                                    keypart = sCode2;
                                }

                                // Integer division: a keypart of "2600" gives 200, and "200" is
                                // the text passed to stringEncrypt. Non-numeric text throws, and
                                // the outer catch makes the connect fail.
                                FV = Convert.ToInt64(keypart);
                                vRetVersion = FV / 13;
                                // An "x" is appended to the encrypted username. The password is
                                // encrypted with the same key but gets no suffix.
                                encUsername = cryp.stringEncrypt(username, Convert.ToString(vRetVersion)) + "x";
                                encPassword = cryp.stringEncrypt(password, Convert.ToString(vRetVersion));

                                // When TokenCheck is "true" in any letter case and a token exists,
                                // the token is appended to the username after a 'ÿ'.
                                if (gTokenCheck.ToLower() == "true")
                                {
                                    if (!string.IsNullOrEmpty(gTokenstring))
                                    {
                                        encUsername = encUsername + "ÿ" + gTokenstring;
                                    }
                                }

                                bLoggedIn = Login(strURL, intPort, encUsername, encPassword, sAccount);
                            }
                            else
                            {
                                //Get key from earlier hard-coded value
                                itPosKey = welcomMess.LastIndexOf('ÿ');
                                // This branch runs when the two-character marker gave no position.
                                // It looks for a single 'ÿ' and, failing that, parses the text
                                // after the last "??" in the same way.
                                if (itPosKey == -1)
                                {
                                    try
                                    {
                                        var sCode1 = Encoding.ASCII.GetString(Encoding.UTF8.GetBytes(welcomMess));
                                        var sCode2 = sCode1.Substring(sCode1.LastIndexOf("??") + 2, (sCode1.Length - sCode1.LastIndexOf("??") - 2));
                                        itPosKey = Convert.ToInt32(sCode2);
                                    }
                                    catch
                                    {

                                    }
                                }
                                if (itPosKey >= 0)
                                {
                                    try
                                    {
                                        // Starts one character after the 'ÿ' and drops the last
                                        // two characters. For example, "Xÿ2600\r\n" gives
                                        // Substring(2, 4) = "2600".
                                        keypart = welcomMess.Substring(itPosKey + 1, welcomMess.Length - itPosKey - 3);
                                    }
                                    catch
                                    {

                                    }
                                    if (string.IsNullOrEmpty(keypart))
                                    {
                                        var sCode1 = Encoding.ASCII.GetString(Encoding.UTF8.GetBytes(welcomMess));
                                        var sCode2 = sCode1.Substring(sCode1.LastIndexOf("??") + 2, (sCode1.Length - sCode1.LastIndexOf("??") - 2));
                                        keypart = sCode2;
                                    }

                                    FV = Convert.ToInt64(keypart);
                                    vRetVersion = FV / 13;

                                    // In this branch the stored credentials are put through
                                    // DxxDecrypt with the derived key instead of being encrypted.
                                    username = cryp.DxxDecrypt(username, Convert.ToString(vRetVersion));
                                    password = cryp.DxxDecrypt(password, Convert.ToString(vRetVersion));

                                    bLoggedIn = Login(strURL, intPort, username, password, sAccount);
                                }
                                else if (itPosKey < 0)
                                {
                                    // With no key found at all, the version-tagged username and
                                    // the plain password are sent.
                                    bLoggedIn = Login(strURL, intPort, username, password, sAccount);
                                }
                            }
                        }
                        else
                        {
                            // Without a banner, the credentials are sent unencoded.
                            bLoggedIn = Login(strURL, intPort, username, password, sAccount);
                        }
                    }
                    else
                    {
                        if (gbSecuredLogin)
                        {
                            username = sUsername;
                            password = sPassword;
                        }
                        else
                        {
                            username = sUsername;
                            password = sPassword;
                        }

                        // Force Passive connection enabled for few clients to avoid server busy messages
                        if (gbForcePassive) ftp.Passive = true;

                        // No account text is sent on this path, and there is no RawConnect before
                        // Login.
                        bLoggedIn = Login(strURL, intPort, username, password, "");
                    }
                }
                else
                {
                    if (gbSecuredLogin)
                    {
                        username = sUsername;
                        password = sPassword;
                    }
                    else
                    {
                        username = sUsername;
                        password = sPassword;
                    }

                    // Force Passive connection enabled for few clients to avoid server busy messages
                    if (gbForcePassive) ftp.Passive = true;

                    // The client is closed before this login.
                    ftpClient.Close();

                    bLoggedIn = Login(strURL, intPort, username, password, "");
                }


                // The directory is always "/", so the check passes and the result equals the login
                // outcome.
                sFTPDirectory = "/";

                if (sFTPDirectory != "")
                    retval = bLoggedIn;
            }
            catch (Exception exc)
            {
                // A refused connection or a timeout is recognised by its message text and shown as
                // "Unable to Connect Server". Other errors are only logged, and the method returns
                // false.
                sFtpError = exc.Message;
                if (exc.Message.ToString().Contains("No connection could be made because the target machine actively refused"))
                {
                    Manager.WriteLog("Unable to Connect Server", 0);
                    AddStatus("Unable to Connect Server");
                }
                else if (exc.Message.ToString().Contains("A connection attempt failed because the connected party did not properly respond after a period of time"))
                {
                    Manager.WriteLog("Unable to Connect Server", 0);
                    AddStatus("Unable to Connect Server");
                }
                else
                    Manager.WriteLog("Error in connecting to server - " + exc.Message, 0);
            }

            return retval;
        }

        /// <summary>
        /// Reloads the registry settings, clamps the timeout, creates ftpClient when it is null,
        /// and applies the timeout and passive mode. For example, a registry Timeout of 10 becomes
        /// 30, which is 30000 ms.
        /// </summary>
        public void SetFtpProperties()
        {
            FtpProxy fps = new FtpProxy();

            LoadRegValues();

            //'***** Set the FTP Parameters
            //'OCX will ignore, if less than 30
            if (gFTPTimeout < 30) gFTPTimeout = 30;

            if (ftpClient == null) ftpClient = new Dart.PowerTCP.Ftp.Ftp();
            ftpClient.Timeout = gFTPTimeout * 1000;
            ftpClient.Passive = gbUsePassive;


            Manager.WriteLog("ServerURL     - " + Preferences.ServerURL);
            Manager.WriteLog("FTPPort       - " + Preferences.FTPPort);
            Manager.WriteLog("gintFirewall  - " + gintFirewall);

            // With Firewall 0, the proxy object is filled from Preferences; with any other value
            // it comes from the FW* registry settings. Its Type is None in both cases.
            if (gintFirewall == 0)
            {
                // No firewall
                fps.Type = FtpProxyType.None;
                fps.Server = Preferences.ServerURL;
                fps.ServerPort = Convert.ToInt16(Preferences.FTPPort);
                fps.Username = Preferences.FTPLogin;
                fps.Password = Preferences.FTPPassword;
            }
            else
            {
                fps.Type = FtpProxyType.None;
                fps.Server = gstrFWHost;
                fps.ServerPort = glngFWPort;
                fps.Username = gstrFWLogin;
                fps.Password = gstrFWPass;
            }
        }

        /// <summary>
        /// A missing settings key makes ValueCount throw. That is logged, and the earlier field
        /// values stay.
        /// </summary>
        public void LoadRegValues()
        {
            RegistryKey hklmBaseKey = Registry.LocalMachine;
            RegistryKey hklmSubKey = hklmBaseKey.OpenSubKey("Software\\FennoVik, Inc.\\Remote Backup\\Settings");

            object s;
            try
            {
                if (hklmSubKey.ValueCount > 0)
                {
                     //***** Set the Registry Entry keys in section Plug In
                     //Read the contents of the registry entries.

                    s = hklmSubKey.GetValue("ForcePassive");
                    // An absent value converts to false here. The same applies to the other
                    // booleans, while absent numbers become 0 and absent strings become "".
                    gbForcePassive = Convert.ToBoolean(s);

                    s = hklmSubKey.GetValue("UseAccount");
                    // Unlike the other flags, UseAccount and SendVersion default to true when
                    // absent.
                    if (s == null) gbUseAccount = true;
                    else        gbUseAccount = Convert.ToBoolean(s);

                    s = hklmSubKey.GetValue("SecuredLogin");
                    gbSecuredLogin = Convert.ToBoolean(s);

                    s = hklmSubKey.GetValue("Timeout");
                    // An absent Timeout becomes 0, which SetFtpProperties then raises to 30
                    // seconds.
                    gFTPTimeout = Convert.ToInt32(s);

                    s = hklmSubKey.GetValue("UsePassive");
                    gbUsePassive = Convert.ToBoolean(s);

                    s = hklmSubKey.GetValue("Firewall");
                    gintFirewall = Convert.ToInt32(s);

                    s = hklmSubKey.GetValue("SendVersion");
                    if (s == null) mbLoginSendVersion = true;
                    else mbLoginSendVersion = Convert.ToBoolean(s);

                    s = hklmSubKey.GetValue("FWHost");
                    gstrFWHost = Convert.ToString(s);

                    s = hklmSubKey.GetValue("FWLogin");
                    gstrFWLogin = Convert.ToString(s);

                    s = hklmSubKey.GetValue("FWPass");
                    gstrFWPass = Convert.ToString(s);

                    s = hklmSubKey.GetValue("FWPort");
                    glngFWPort = Convert.ToInt32(s);
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(LoadRegValues) - " + ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Returns defaultValue when the file or key is missing, and "" on an exception. Values
        /// longer than the 1024-character buffer come back truncated.
        /// </summary>
        private static string GetIniFileString(string iniFile, string category, string key, string defaultValue)
        {
            try
            {
                StringBuilder sTemp = new StringBuilder(1024);

                GetPrivateProfileString(category, key, defaultValue, sTemp, 1024, iniFile);
                return sTemp.ToString();
            }
            catch (Exception e)
            {
                return "";
            }
        }
    }
}
