/*
 * Connects the shared ftpClnt to a server and logs in, optionally encrypting the login name and
 * password with a numeric key that the server places at the end of its 220 greeting.
 * ConnectToServer builds the login string, opens a raw connection and turns reject codes in the
 * greeting into error texts. It then strips the $v14 and $v15 tags from the greeting, extracts and
 * divides the key, encrypts with either the AES-based Encrypt or LibObj.stringEncrypt, and hands
 * the result to Login. Login sends REIN, USER, PASS and ACCT by hand through SendCommandToServer,
 * which falls back to GetFTPReply to pull a reply out of an exception message. Results flow back
 * through shared fields such as ST_ServerQuotaError, TC_ServerQuotaError, ST_WelcomeMessage,
 * AdvFTPServer and intConnectAttempt, not only through return values.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Delimon.Win32.IO;
using Dart.PowerTCP.Ftp;
using Xceed.Zip;
using Xceed.Compression;
using Xceed.FileSystem;
using RBSysLibNet82;
using System.Security;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Data.SqlClient;
using System.Data;
using System.Text;
using System.Security.Principal;
using System.Net.Security;
using System.Diagnostics;

namespace VelreVel
{
    public partial class TransferLibrary
    {
        /// <summary>
        /// Returns true at once if ftpClnt is already connected. Otherwise it chooses a login path
        /// from gbUseAccount, mbLoginSendVersion and the greeting's contents, and returns what
        /// Login returns. bOKToRun is passed by reference to the six-argument Login, which clears
        /// it and sets it only from the SYST reply. Exceptions inside the login block are caught,
        /// stored in sFTPError and TC_ServerQuotaError, and leave the result false.
        /// </summary>
        public bool ConnectToServer(string strURL, int intPort, ref bool bOKToRun)
        {
            // Trace logging runs only when strNpLog is exactly "True" or "Trans"; the same test
            // guards most log lines in this method.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling ConnectToServer().",0,1);
            }

            string sFinalLogin;
            string sFinalPassword;
            string strEndChars;

            string strPrefix;
            string strSuffix = "";
            long encrypKey;
            long orgEncrypKey;

            bool bReturn = false;
            string welcomMess = null;
            Response respString = null;

            string strResponse = null;
            string welcomMso1 = null;
            string welcomMso2 = null;
            string welcomMso3 = null;
            string welcomMso4 = null;

            // Version and ST_LogSize are copied into the fields used by the login string and by
            // logging before any connection work starts.
            strVersion = Version;

            lngLogSize = ST_LogSize;
            string strToken = "";
            try
            {
                // The token comes from the NGClient section of BackupSetUp.ini under MDBPath. A
                // missing file or any read error leaves it empty, which later selects the
                // token-free form of the bWKey suffix.
                INIFile ini = new INIFile(AppendBS(MDBPath) + "BackupSetUp.ini");
                strToken = ini.IniReadValue("NGClient", "Token");

            }
            catch (Exception ex)
            {
                strToken = "";
            }
                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    // Only whether a token exists is logged; its value is masked
                                    // as ****.
                                    WriteLogFile("ConnectToServer(). --> gTokenString : " + (string.IsNullOrEmpty(strToken) ? "" : "****"), 0, 1);
                                }
            // EVENT HANDLER
            try
            {
                // Progress, Trace and ConnectedChanged are subscribed again on every call, after
                // DetachFtpHandlers runs. Any exception here is swallowed so the connect attempt
                // still goes ahead.
                DetachFtpHandlers();
                ftpClnt.Progress += new Dart.PowerTCP.Ftp.FtpProgressEventHandler(ftpClient_Progress);
                ftpClnt.Trace += new Dart.PowerTCP.Ftp.SegmentEventHandler(ftpClnt_Trace);
                ftpClnt.ConnectedChanged += new EventHandler(ftpClnt_ConnectedChanged);
            }
            catch (Exception)
            {
            }

            // An existing connection is reused as it is: no login is sent and intConnectAttempt is
            // left unchanged.
            if (ftpClnt.Connected)
            {
                bReturn = true;
            }
            else
            {

                if (ftpClnt == null)
                {
                    ftpClnt = new Dart.PowerTCP.Ftp.Ftp();
                }

                // Counts attempts since the last success. It is reset to 0 after a successful
                // login, and the catch block below uses it to decide how often an exception gets
                // logged.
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

                int intPosKey;
                try
                {


                    // gbUseAccount selects the USER/PASS/ACCT login through the six-argument
                    // Login. Without it the client is closed and the four-argument Login gets the
                    // raw username and password.
                    if (gbUseAccount)
                    {
                        if (mbLoginSendVersion) // (>=v1.9 sends $V.x)
                        {
                            // The login string has the form [AltSerial$$$]user$V.version[[RcdID]].
                            // For example, user "bob", version "2.0", ST_AltSerialNo "A1" and
                            // ST_LoginRcdID "7" give "A1$$$bob$V.2.0[7]". ST_AltSerialNo is tested
                            // after trimming but prepended untrimmed.
                            sFinalLogin = sUsername.Trim() + "$V." + strVersion; // protocol 3 encodes protocol# and version as UNENCRYPTED strings to facilitate negotiation

                            if (ST_AltSerialNo.Trim() != "")
                            {
                                sFinalLogin = ST_AltSerialNo + "$$$" + sFinalLogin;
                            }

                            if (ST_LoginRcdID.Trim() != "")
                            {
                                sFinalLogin = sFinalLogin + "[" + ST_LoginRcdID.Trim() + "]";
                            }

                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("ConnectToServer(). --> sFinalLogin : " + sFinalLogin.ToString(), 0, 1);
                            }

                            // Both branches trim the password. Only the secured branch also trims
                            // the assembled login, which matters when ST_AltSerialNo carries
                            // leading spaces.
                            if (gbSecuredLogin)
                            {
                                sFinalPassword = sPassword.Trim();
                                sFinalLogin = sFinalLogin.Trim();
                            }
                            else
                            {
                                sFinalPassword = sPassword.Trim();
                            }

                            //ML Line Ignore
                            strEndChars = '\xFF'.ToString();
                            // strEndChars now holds two '\xFF' characters. The greeting is
                            // searched for this pair to find where the key digits begin.
                            strEndChars = strEndChars + '\xFF';
                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("ConnectToServer(). --> strEndChars : " + strEndChars.ToString(), 0, 1);
                            }

                            strURL = strURL.Trim();

                            // A Timeout of zero or less leaves the client's current timeout in
                            // place.
                            if (Timeout > 0)
                            {
                                ftpClnt.Timeout = Timeout; /* so not 60 secs=default */
                            }


                            // RawConnect opens the control connection and returns the greeting as
                            // a Response. Its Code and Text drive every branch below, and the
                            // credentials are sent later by Login over this same connection.
                            respString = ftpClnt.RawConnect(strURL, intPort);



                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("ConnectToServer(). --> respString.Text : " + respString.Text.ToString(), 0, 1);
                            }

                            // Passive mode follows bUsePassive; gbForcePassive is only logged
                            // above.
                            if (bUsePassive)
                                ftpClnt.Passive = true;
                            else
                                ftpClnt.Passive = false;

                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("ConnectToServer(). --> respString.Code : " + respString.Code.ToString(), 0, 1);
                            }

                            // Only a 220 greeting is kept. Any other code leaves welcomMso1 null,
                            // which routes the flow to the plain-credential Login at the end of
                            // this branch.
                            if (respString.Code == 220)
                                welcomMso1 = respString.Text;

                            // These reply codes are mapped to error texts. ST_ServerQuotaError
                            // holds the English text, ST_ServerQuotaErrdisplay the text to
                            // display, and TC_ServerQuotaError a further copy. The attempt is not
                            // stopped here: welcomMso1 stays null for these codes, so Login still
                            // runs with plain credentials and overwrites or clears these fields.
                            if (respString.Code == 334 || respString.Code == 530 || respString.Code == 531 || respString.Code == 532 || respString.Code == 536 || respString.Code == 538)
                            {

                                //ML Line Ignore
                                this.ini_Culture = new INIFile(this.sCulturePath);

                                // With no culture file, English texts are used. For 530 only
                                // TC_ServerQuotaError is set, and both ST fields are cleared.
                                if (this.ini_Culture.path == null || string.IsNullOrEmpty(this.sCulturePath))
                                {
                                    if (respString.Code == 530)
                                    {
                                        this.TC_ServerQuotaError = "530 Login incorrect.";
                                        this.ST_ServerQuotaError = "";
                                        this.ST_ServerQuotaErrdisplay = "";
                                    }
                                    else if (respString.Code == 531)
                                    {
                                        this.ST_ServerQuotaError = "531 Account Suspended.";
                                        this.ST_ServerQuotaErrdisplay = "531 Account Suspended.";
                                        this.TC_ServerQuotaError = "531 Account Suspended.";
                                    }
                                    else if (respString.Code == 532)
                                    {
                                        this.ST_ServerQuotaError = "532 User Deleted.";
                                        this.ST_ServerQuotaErrdisplay = "532 User Deleted.";
                                        this.TC_ServerQuotaError = "532 User Deleted.";
                                    }
                                    else if (respString.Code == 536)
                                    {
                                        this.ST_ServerQuotaError = "536 Quota Exceeded.";
                                        this.ST_ServerQuotaErrdisplay = "536 Quota Exceeded.";
                                        this.TC_ServerQuotaError = "536 Quota Exceeded.";
                                    }
                                    else if (respString.Code == 538)
                                    {
                                        this.ST_ServerQuotaError = "538 User Quota Exceeded.";
                                        this.ST_ServerQuotaErrdisplay = "538 User Quota Exceeded.";
                                        this.TC_ServerQuotaError = "538 User Quota Exceeded.";
                                    }
                                    else if (respString.Code == 334)
                                    {
                                        this.ST_ServerQuotaError = "334 Trial Expired.";
                                        this.ST_ServerQuotaErrdisplay = "334 Trial Expired.";
                                        this.TC_ServerQuotaError = "334 Trial Expired.";
                                    }
                                }
                                else
                                {
                                    //ML Line Ignore
                                    if (this.sCulture != "English US")
                                    {
                                        // For cultures other than English US, the display text for
                                        // 531, 536, 538 and 334 is read from the frmZalroVel
                                        // section of the culture file (keys ST_ServerQuotaError1
                                        // to 4), defaulting to the English text. 530 and 532 stay
                                        // English.
                                        if (respString.Code == 530)
                                        {
                                            this.TC_ServerQuotaError = "530 Login incorrect.";
                                            this.ST_ServerQuotaError = "";
                                            this.ST_ServerQuotaErrdisplay = "";
                                        }
                                        else if (respString.Code == 531)
                                        {
                                            this.ST_ServerQuotaError = "531 Account Suspended.";

                                            //ML Line Ignore
                                            this.ST_ServerQuotaErrdisplay = this.ini_Culture.IniReadValue("frmZalroVel", "ST_ServerQuotaError1", "531 Account Suspended.");
                                            this.TC_ServerQuotaError = "531 Account Suspended.";
                                        }
                                        else if (respString.Code == 532)
                                        {
                                            this.ST_ServerQuotaError = "532 User Deleted.";
                                            this.ST_ServerQuotaErrdisplay = "532 User Deleted.";
                                            this.TC_ServerQuotaError = "532 User Deleted.";
                                        }
                                        else if (respString.Code == 536)
                                        {
                                            this.ST_ServerQuotaError = "536 Quota Exceeded.";

                                            //ML Line Ignore
                                            this.ST_ServerQuotaErrdisplay = this.ini_Culture.IniReadValue("frmZalroVel", "ST_ServerQuotaError2", "536 Quota Exceeded.");
                                            this.TC_ServerQuotaError = "536 Quota Exceeded.";
                                        }
                                        else if (respString.Code == 538)
                                        {
                                            this.ST_ServerQuotaError = "538 User Quota Exceeded.";

                                            //ML Line Ignore
                                            this.ST_ServerQuotaErrdisplay = this.ini_Culture.IniReadValue("frmZalroVel", "ST_ServerQuotaError3", "538 User Quota Exceeded.");
                                            this.TC_ServerQuotaError = "538 User Quota Exceeded.";
                                        }
                                        else if (respString.Code == 334)
                                        {
                                            this.ST_ServerQuotaError = "334 Trial Expired.";

                                            //ML Line Ignore
                                            this.ST_ServerQuotaErrdisplay = this.ini_Culture.IniReadValue("frmZalroVel", "ST_ServerQuotaError4", "334 Trial Expired.");
                                            this.TC_ServerQuotaError = "334 Trial Expired.";
                                        }
                                    }
                                    else
                                    {
                                        // English US with a culture file produces the same texts
                                        // as the no-culture branch.
                                        if (respString.Code == 530)
                                        {
                                            this.TC_ServerQuotaError = "530 Login incorrect.";
                                            this.ST_ServerQuotaError = "";
                                            this.ST_ServerQuotaErrdisplay = "";
                                        }
                                        else if (respString.Code == 531)
                                        {
                                            this.ST_ServerQuotaError = "531 Account Suspended.";
                                            this.ST_ServerQuotaErrdisplay = "531 Account Suspended.";
                                            this.TC_ServerQuotaError = "531 Account Suspended.";
                                        }
                                        else if (respString.Code == 532)
                                        {
                                            this.ST_ServerQuotaError = "532 User Deleted.";
                                            this.ST_ServerQuotaErrdisplay = "532 User Deleted.";
                                            this.TC_ServerQuotaError = "532 User Deleted.";
                                        }
                                        else if (respString.Code == 536)
                                        {
                                            this.ST_ServerQuotaError = "536 Quota Exceeded.";
                                            this.ST_ServerQuotaErrdisplay = "536 Quota Exceeded.";
                                            this.TC_ServerQuotaError = "536 Quota Exceeded.";
                                        }
                                        else if (respString.Code == 538)
                                        {
                                            this.ST_ServerQuotaError = "538 User Quota Exceeded.";
                                            this.ST_ServerQuotaErrdisplay = "538 User Quota Exceeded.";
                                            this.TC_ServerQuotaError = "538 User Quota Exceeded.";
                                        }
                                        else if (respString.Code == 334)
                                        {
                                            this.ST_ServerQuotaError = "334 Trial Expired.";
                                            this.ST_ServerQuotaErrdisplay = "334 Trial Expired.";
                                            this.TC_ServerQuotaError = "334 Trial Expired.";
                                        }
                                    }

                                }


                            }
                            else
                            {
                                // Any other greeting code, including 220, clears the quota error
                                // left over from an earlier attempt.
                                this.ST_ServerQuotaError = "";
                            }


                            //Multisession Transfer
                            try
                            {
                                // AdvFTPServer is reset on every connect and set only when the
                                // greeting carries $v15. MultipleSessionTransfer_Override_v14 is
                                // set to true here but never cleared here.
                                AdvFTPServer = false;
                                if (!string.IsNullOrEmpty(welcomMso1))
                                {
                                    if (welcomMso1.Contains("$v14"))
                                    {
                                        // Tags are removed from the greeting so they appear
                                        // neither in the welcome message nor in the key text
                                        // parsed below.
                                        welcomMso1 = welcomMso1.Replace("$v14", "");
                                        MultipleSessionTransfer_Override_v14 = true;

                                        if (strNpLog == "True" || strNpLog == "Trans")
                                        {
                                            WriteLogFile("MultipleSessionTransfer_Override_v14 : " + MultipleSessionTransfer_Override_v14.ToString(), 0, 1);
                                        }
                                    }
                                    // Added this for Advance FTP server (all platform)
                                    if (welcomMso1.Contains("$v15"))
                                    {
                                        welcomMso1 = welcomMso1.Replace("$v15", "");
                                        // AdvFTPServer switches both credentials to the AES-based
                                        // Encrypt and adds a $$@$$ key suffix to the password.
                                        // This log line is written whatever strNpLog holds.
                                        AdvFTPServer = true;
                                        WriteLogFile("AdvFTPServer(v15) : " + AdvFTPServer.ToString(), 0, 1);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }

                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("ConnectToServer(). --> welcomMess : " + welcomMso1, 0, 1);
                            }

                            if (welcomMso1 != null)
                            {
                                try
                                {
                                    // The welcome message is cleared first. It stays empty when
                                    // the greeting contains the default server text, or when
                                    // building it throws.
                                    ST_WelcomeMessage = "";
                                    if (!string.IsNullOrEmpty(welcomMso1))
                                    {
                                        if (welcomMso1.Contains("$v15"))
                                        {
                                            welcomMso1 = welcomMso1.Replace("$v15", "");
                                            AdvFTPServer = true;
                                            WriteLogFile("AdvFTPServer(v15) : " + AdvFTPServer.ToString(), 0, 1);
                                        }
                                        // A greeting containing the default server text is not
                                        // shown. Any other greeting is copied up to, but not
                                        // including, the first ÿ character, so the key digits that
                                        // follow never reach ST_WelcomeMessage.
                                        if (!welcomMso1.Contains("Welcome to RBS Server"))
                                        {
                                            StringBuilder sbWelcome = new StringBuilder();
                                            foreach (char ch in welcomMso1)
                                            {
                                                if (!Convert.ToString(ch).Contains("ÿ"))
                                                {
                                                    sbWelcome.Append(ch);
                                                }
                                                else
                                                {
                                                    break;
                                                }
                                            }

                                            ST_WelcomeMessage = sbWelcome.ToString();
                                        }
                                    }
                                }
                                catch (Exception exp)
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

                                // The last occurrence of strEndChars marks where the key digits
                                // start.
                                intPosKey = welcomMso1.LastIndexOf(strEndChars);
                                // If the pair is not found, the greeting is re-encoded instead. A
                                // non-ASCII character encodes to two UTF-8 bytes, and ASCII
                                // decoding turns each of them into '?'. The text after the last
                                // "??" is parsed as a number into intPosKey, and a parse failure
                                // leaves intPosKey at -1.
                                if (intPosKey == -1)
                                {
                                    try
                                    {
                                        string hexString = Encoding.ASCII.GetString(Encoding.UTF8.GetBytes(welcomMso1));
                                        String resultForEncypKey = hexString.Substring(hexString.LastIndexOf("??") + 2, hexString.Length - hexString.LastIndexOf("??") - 2);
                                        intPosKey = Convert.ToInt32(resultForEncypKey);
                                    }
                                    catch
                                    {
                                    }
                                }
                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("ConnectToServer(). --> itPosKey : " + intPosKey.ToString(), 0, 1);
                                }

                                // Key extraction example: the greeting is "Hi" + strEndChars +
                                // "1300" + one trailing character, length 9. intPosKey is 2, the
                                // substring starts at 4 with length 9-2-3 = 4, and gives "1300".
                                // encrypKey is then 1300 and orgEncrypKey is 1300 / 13 = 100;
                                // integer division drops any remainder.
                                if (intPosKey >= 0)
                                {
                                    try
                                    {
                                        // The substring skips the two marker characters and drops
                                        // one trailing character. If the lengths do not fit, the
                                        // exception is swallowed and strSuffix keeps its starting
                                        // empty value.
                                        strSuffix = welcomMso1.Substring(intPosKey + 2, welcomMso1.Length - intPosKey - 3);
                                    }
                                    catch
                                    {
                                    }
                                    // An empty suffix falls back to the "??" parse of the
                                    // ASCII-decoded greeting, taking everything after the last
                                    // "??".
                                    if (string.IsNullOrEmpty(strSuffix))
                                    {
                                        string hexString = Encoding.ASCII.GetString(Encoding.UTF8.GetBytes(welcomMso1));
                                        String resultForEncypKey = hexString.Substring(hexString.LastIndexOf("??") + 2, hexString.Length - hexString.LastIndexOf("??") - 2);
                                        strSuffix = resultForEncypKey;
                                    }

                                    if (strNpLog == "True" || strNpLog == "Trans")
                                    {
                                        WriteLogFile("ConnectToServer(). --> strVal : " + strSuffix.ToString(), 0, 1);
                                    }
                                    // A suffix that is not a whole number throws here. The outer
                                    // catch then records the message and the method returns false.
                                    encrypKey = Convert.ToInt64(strSuffix);
                                    if (strNpLog == "True" || strNpLog == "Trans")
                                    {
                                        WriteLogFile("ConnectToServer(). --> encrypKey : " + encrypKey.ToString(), 0, 1);
                                    }
                                    // Integer division by 13. The quotient, as a decimal string,
                                    // is the password for both encryptions and the number appended
                                    // after $$@$$.
                                    orgEncrypKey = encrypKey / 13;
                                    if (strNpLog == "True" || strNpLog == "Trans")
                                    {
                                        WriteLogFile("ConnectToServer(). --> orgEncrypKey : " + orgEncrypKey.ToString(), 0, 1);
                                    }

                                    // The encrypted login goes into strPrefix, so sFinalLogin
                                    // itself stays plain on this path.
                                    if (AdvFTPServer)
                                        strPrefix = Encrypt(sFinalLogin, Convert.ToString(orgEncrypKey));
                                    else
                                        strPrefix = LibObj.stringEncrypt(sFinalLogin, Convert.ToString(orgEncrypKey)); // encrypt putative username using secret key #
                                    // With bWKey the encrypted login gets a suffix. If a token
                                    // exists, the suffix is "x", then ÿ, the ini token, "$$@$$"
                                    // and the key; otherwise it is just "x$$@$$" and the key. For
                                    // key 100 and no token, the suffix is "x$$@$$100".
                                    if (bWKey)
                                    {
                                        if (!string.IsNullOrEmpty(strToken))
                                        {
                                            strPrefix = strPrefix + "xÿ" + strToken + "$$@$$" + orgEncrypKey;
                                        }
                                        else
                                        {
                                            strPrefix = strPrefix + "x" + "$$@$$" + orgEncrypKey;
                                        }
                                    }

                                    if (strNpLog == "True" || strNpLog == "Trans")
                                    {
                                        WriteLogFile("ConnectToServer(). --> sEncryptedName : " + strPrefix.ToString(), 0, 1);
                                    }
                                    // strSuffix is reused to hold the encrypted password. Only the
                                    // AES form carries the "$$@$$" key suffix.
                                    if (AdvFTPServer)
                                        strSuffix = Encrypt(sFinalPassword, Convert.ToString(orgEncrypKey)) + "$$@$$" + orgEncrypKey;
                                    else
                                        strSuffix = LibObj.stringEncrypt(sFinalPassword, Convert.ToString(orgEncrypKey)); // encrypt putative password using secret key
                                    if (strNpLog == "True" || strNpLog == "Trans")
                                    {
                                        WriteLogFile("ConnectToServer(). --> sEncryptedPass : ****", 0, 1);
                                        WriteLogFile("ConnectToServer(). --> itPosKey : 1", 0, 1);
                                    }
                                    // Login receives the encrypted pair; sAccount is passed
                                    // unencrypted.
                                    bReturn = Login(strURL, intPort, strPrefix, strSuffix, sAccount, ref bOKToRun);
                                }
                                else
                                {
                                    // Single-character fallback: the key digits start right after
                                    // the last ÿ, and the greeting's last two characters are
                                    // dropped. For "Hi" + ÿ + "1300" + two trailing characters
                                    // (length 9), intPosKey is 2 and Substring(3, 9-2-3) gives
                                    // "1300".
                                    intPosKey = welcomMso1.LastIndexOf('ÿ');
                                    if (intPosKey == -1)
                                    {
                                        try
                                        {
                                            string hexString = Encoding.ASCII.GetString(Encoding.UTF8.GetBytes(welcomMso1));
                                            String resultForEncypKey = hexString.Substring(hexString.LastIndexOf("??") + 2, hexString.Length - hexString.LastIndexOf("??") - 2);
                                            intPosKey = Convert.ToInt32(resultForEncypKey);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    // Unlike the pair path, this one overwrites sFinalLogin and
                                    // sFinalPassword with their encrypted forms. A bad substring
                                    // or number is not caught locally and ends in the outer catch.
                                    if (intPosKey >= 0)
                                    {
                                        strSuffix = welcomMso1.Substring(intPosKey + 1, welcomMso1.Length - intPosKey - 3);
                                        encrypKey = Convert.ToInt64(strSuffix);
                                        orgEncrypKey = encrypKey / 13;

                                        if (AdvFTPServer)
                                            sFinalLogin = Encrypt(sFinalLogin, Convert.ToString(orgEncrypKey));
                                        else
                                            sFinalLogin = LibObj.stringEncrypt(sFinalLogin, Convert.ToString(orgEncrypKey));

                                        if (bWKey)
                                        {
                                            if (!string.IsNullOrEmpty(strToken))
                                            {
                                                sFinalLogin = sFinalLogin + "xÿ" + strToken + "$$@$$" + orgEncrypKey;
                                            }
                                            else
                                            {
                                                sFinalLogin = sFinalLogin + "x" + "$$@$$" + orgEncrypKey;
                                            }
                                        }
                                        if (strNpLog == "True" || strNpLog == "Trans")
                                        {
                                            WriteLogFile("ConnectToServer(). --> sFinalLogin : " + sFinalLogin.ToString(), 0, 1);
                                        }

                                        // As on the pair path, only the AES-encrypted password
                                        // carries the "$$@$$" key suffix.
                                        if (AdvFTPServer)
                                            sFinalPassword = Encrypt(sFinalPassword, Convert.ToString(orgEncrypKey)) + "$$@$$" + orgEncrypKey;
                                        else
                                            sFinalPassword = LibObj.stringEncrypt(sFinalPassword, Convert.ToString(orgEncrypKey));
                                        if (strNpLog == "True" || strNpLog == "Trans")
                                        {
                                            WriteLogFile("ConnectToServer(). --> sFinalPassword : ****", 0, 1);
                                            WriteLogFile("ConnectToServer(). --> itPosKey : 2", 0, 1);
                                        }

                                        bReturn = Login(strURL, intPort, sFinalLogin, sFinalPassword, sAccount, ref bOKToRun);
                                    }
                                    else if (intPosKey < 0)
                                    {
                                        if (strNpLog == "True" || strNpLog == "Trans")
                                        {
                                            WriteLogFile("ConnectToServer(). --> itPosKey : 3", 0, 1);
                                        }
                                        bReturn = Login(strURL, intPort, sFinalLogin, sFinalPassword, sAccount, ref bOKToRun);
                                    }
                                }

                            }
                            else
                            {
                                // A greeting code other than 220 leads to a login with the plain,
                                // trimmed credentials.
                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("ConnectToServer(). --> itPosKey : 4", 0, 1);
                                }
                                bReturn = Login(strURL, intPort, sFinalLogin, sFinalPassword, sAccount, ref bOKToRun);
                            }
                        }
                        else
                        {
                            // Without mbLoginSendVersion there is no RawConnect, version tag or
                            // encryption. The untrimmed username and password go to the
                            // four-argument Login, and the client is not closed first.
                            if (gbSecuredLogin)
                            {
                                sFinalLogin = sUsername;
                                sFinalPassword = sPassword;
                            }
                            else
                            {
                                sFinalLogin = sUsername;
                                sFinalPassword = sPassword;
                            }
                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("ConnectToServer(). --> itPosKey : 5", 0, 1);
                            }
                            bReturn = Login(strURL, intPort, sFinalLogin, sFinalPassword);
                        }
                    }
                    else
                    {
                        if (gbSecuredLogin)
                        {
                            sFinalLogin = sUsername;
                            sFinalPassword = sPassword;
                        }
                        else
                        {
                            sFinalLogin = sUsername;
                            sFinalPassword = sPassword;
                        }
                        // Only this path closes the client before calling the four-argument Login.
                        ftpClnt.Close();
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("ConnectToServer(). --> itPosKey : 6", 0, 1);
                        }
                        bReturn = Login(strURL, intPort, sFinalLogin, sFinalPassword);
                    }

                    //GET DIRECTORY
                    sFTPDirectory = "/";

                    // sFTPDirectory was just set to "/", so this test reduces to bReturn. A
                    // success resets the attempt counter.
                    if (sFTPDirectory != "" && bReturn)
                    {
                        bReturn = true;
                        intConnectAttempt = 0;
                    }
                    
                }
                catch (Exception excp)
                {
                    // The message is stored in both sFTPError and TC_ServerQuotaError, replacing
                    // any quota text set earlier.
                    sFTPError = excp.Message;
                    TC_ServerQuotaError = excp.Message;

                    // In test-connection mode the method returns false at once and skips the
                    // counter-based logging.
                    if (TC_bTestConn)
                    {
                        return false;
                    }

                    // An "Operation in progress." message is never logged here. Other messages are
                    // logged only when the counter is outside 1 to 60. Starting from 0, failures 1
                    // to 60 go unlogged; the 61st is logged and sets the counter to 1, so the next
                    // log comes 60 failures later.
                    if (excp.Message.ToString() != "Operation in progress.")
                    {
                        if (intConnectAttempt < 1 || intConnectAttempt > int.Parse("60"))
                        {
                            intConnectAttempt = 0;
                            WriteLogFile("ConnectToServer() : " + excp.Message.ToString(),0,1);
                            intConnectAttempt++;
                        }
                    }
                    
                }

            }
                // bReturn is true only when a connection already existed or Login succeeded.
                return bReturn;
        }

        /// <summary>
        /// Derives a 256-bit AES key and then a 128-bit IV from password with PBKDF2 (10000
        /// iterations, fixed salt). It encrypts plainText under the Aes defaults, CBC with PKCS7
        /// padding, and returns the result as Base64. The same password always yields the same key
        /// and IV, so a peer that decrypts must use the same salt, iteration count and derivation
        /// order. Any exception is logged and an empty string is returned, which the callers above
        /// then send as the credential.
        /// </summary>
        public static string Encrypt(string plainText, string password)
        {
            try
            {
                byte[] saltBytes = Encoding.UTF8.GetBytes("mysalt123456789");

                using (Aes aes = Aes.Create())
                {
                    using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(password, saltBytes, 10000))
                    {
                        aes.Key = pbkdf2.GetBytes(32); //256-bit key
                        // The IV is the next 16 bytes of the same PBKDF2 output, so the key must
                        // be read before the IV.
                        aes.IV = pbkdf2.GetBytes(16);  //128-bit IV

                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            using (CryptoStream cryptoStream = new CryptoStream(memoryStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                            {
                                // Disposing the writer flushes the text and closes the
                                // CryptoStream, which writes the final padded block. ToArray still
                                // works on the MemoryStream after that close.
                                using (StreamWriter streamWriter = new StreamWriter(cryptoStream))
                                {
                                    streamWriter.Write(plainText);
                                }
                            }

                            return Convert.ToBase64String(memoryStream.ToArray());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLogFile("eX=> " + ex.Message.ToString(), 0, 1);
                return "";
            }
        }

        /// <summary>
        /// Sends one raw command and returns the reply text. If the client throws, the exception
        /// message goes to GetFTPReply, so the caller gets reply text to read a code from, or null.
        /// </summary>
        string SendCommandToServer(String strCommand)
        {
            String strOutput = null;
            try
            {
                strOutput = ftpClnt.SendCommand(strCommand);
            }

            catch (Exception excp)
            {
                strOutput = GetFTPReply(excp.Message.ToString());
            }

            return strOutput;
        }
        /// <summary>
        /// Splits the text on ':' and returns the third part, trimmed, only when there are exactly
        /// three parts. For example, "a:b: 530 Login incorrect." gives "530 Login incorrect."; any
        /// other count gives null. The input is always logged first.
        /// </summary>
        string GetFTPReply(String strCommand)
        {

            WriteLogFile("GetFTPReply(). --> strCommand : " + strCommand,0,1);

            String strOutput = null;

            try
            {
                String[] strArray;
                strArray = strCommand.Split(new char[] { ':' });
                if (strArray != null)
                {
                    if (strArray.Length != 0)
                    {
                        if (strArray.Length == 3)
                        {
                            strOutput = strArray[2].ToString().Trim();
                        }

                    }
                }
            }
            catch (Exception excp)
            {
                strOutput = null;
            }

            return strOutput;
        }
        /// <summary>
        /// Logs in over the current control connection by sending REIN, USER, PASS and ACCT one at
        /// a time. The replies must be 220, 331, 332 and 230, in that order; any other code ends
        /// the login with false. A wrong ACCT reply also logs out and maps the code to the error
        /// fields. On success it clears ST_ServerQuotaError, records restart support, may set
        /// bOKToRun from the SYST reply, and stores ST_ServerURL and ST_Port.
        /// </summary>
        bool Login(string strURL, int intPort, string sUser, string sPass, string sAcct, ref bool bOKToRun)
        {
            string sResponse = null;
            String strCode = null;
            bool result = false;
            String strCommand = null;
            // bOKToRun starts false on every call, so only a successful login with the expected
            // SYST reply can turn it on.
            bOKToRun = false;
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling Login().",0,1);
            }
            try
            {
                ftpClnt.Server = strURL;
                ftpClnt.ServerPort = intPort;
                ftpClnt.Username = sUser;
                ftpClnt.Password = sPass;
                ftpClnt.Account = sAcct;


                if (bUsePassive)
                    ftpClnt.Passive = true;
                else
                    ftpClnt.Passive = false;

                // Throttle and Timeout are applied only when positive; otherwise the client keeps
                // its previous settings.
                if (Throttle > 0)
                {
                    ftpClnt.MaxTransferRate = Throttle;
                }

                if (Timeout > 0)
                {
                    ftpClnt.Timeout = Timeout; /* so not 60 secs=default */
                }

                // REIN must answer 220 before any credentials are sent. An exception inside
                // SendCommandToServer yields the parsed message text or null, and either one fails
                // this check unless it starts the code it expects.
                strCommand = "REIN";
                sResponse = SendCommandToServer("REIN");
                strCode = getFtpCode(sResponse);
                if (strCode != "220")
                {
                    WriteLogFile("Excp(Login())(220). Err. Server did not respond Properly, Response : " + sResponse,0,1);
                    return false;
                }
                

                // The username is logged on every call, with the password masked.
                WriteLogFile("U:" + sUser + "; P:****",0,1);

                strCommand = "USER";
                sResponse = SendCommandToServer("USER " + sUser);
                strCode = getFtpCode(sResponse);
                if (strCode != "331")
                {
                    WriteLogFile("Excp(Login())(331). Err. Server did not respond Properly, Response : " + sResponse,0,1);
                    return false;
                }

                strCommand = "PASS";
                // A PASS reply of 332 is required because this login always sends ACCT next. A
                // server that answers 230 to PASS is treated as a failure here.
                sResponse = SendCommandToServer("PASS " + sPass);
                strCode = getFtpCode(sResponse);
                if (strCode != "332")
                {
                    WriteLogFile("Excp(Login())(332). Err. Server did not respond Properly, Response : " + sResponse,0,1);
                    return false;
                }

                strCommand = "ACCT";
                sResponse = SendCommandToServer("ACCT " + sAcct);
                strCode = getFtpCode(sResponse);

                // Any ACCT reply other than 230 resets miFailsafeIX to -1, points strFTPURL back
                // at serverURL and logs out. Only then is the code mapped to an error text.
                if (strCode != "230")
                {

                    miFailsafeIX = -1;
                    strFTPURL = serverURL;
                    Logout();

                    //ML Line Ignore
                    this.ini_Culture = new INIFile(this.sCulturePath);

                    // Without a culture file, 531, 536, 538 and 334 set all three error fields and
                    // are logged. 530 sets only TC_ServerQuotaError and keeps the raw reply in
                    // sFTPError without logging. Any other code, 532 included in this branch, only
                    // logs the raw reply.
                    if (this.ini_Culture.path == null || string.IsNullOrEmpty(this.sCulturePath))
                    {
                        if (strCode == "531")
                        {
                            ST_ServerQuotaErrdisplay = "531 Account Suspended.";
                            ST_ServerQuotaError = "531 Account Suspended.";
                            TC_ServerQuotaError = "531 Account Suspended.";
                            WriteLogFile(ST_ServerQuotaError,0,1);
                            return false;
                        }
                        if (strCode == "536")
                        {
                            ST_ServerQuotaErrdisplay = "536 Quota Exceeded.";
                            ST_ServerQuotaError = "536 Quota Exceeded.";
                            TC_ServerQuotaError = "536 Quota Exceeded.";
                            WriteLogFile(ST_ServerQuotaError,0,1);
                            return false;
                        }
                        if (strCode == "538")
                        {
                            ST_ServerQuotaErrdisplay = "538 User Quota Exceeded.";
                            ST_ServerQuotaError = "538 User Quota Exceeded.";
                            TC_ServerQuotaError = "538 User Quota Exceeded.";
                            WriteLogFile(ST_ServerQuotaError,0,1);
                            return false;
                        }
                        if (strCode == "334")
                        {
                            ST_ServerQuotaErrdisplay = "334 Trial Expired.";
                            ST_ServerQuotaError = "334 Trial Expired.";
                            TC_ServerQuotaError = "334 Trial Expired.";
                            WriteLogFile(ST_ServerQuotaError,0,1);
                            return false;
                        }
                        if (strCode == "530")
                        {
                            TC_ServerQuotaError = "530 Login incorrect.";
                            sFTPError = sResponse;
                            return false; //return No Need to Advertize
                        }

                        WriteLogFile("Excp(Login())(530 Else). Err. Server did not respond Properly, Response : " + sResponse,0,1);
                        return false;
                    }
                    else
                    {
                        //ML Line Ignore
                        if (this.sCulture != "English US")
                        {
                            // For cultures other than English US, the display text for 531, 536,
                            // 538 and 334 comes from the culture file and defaults to English. 532
                            // and 530 use fixed English texts.
                            if (strCode == "531")
                            {
                                //ML Line Ignore
                                this.ST_ServerQuotaErrdisplay = this.ini_Culture.IniReadValue("frmZalroVel", "ST_ServerQuotaError1", "531 Account Suspended.");
                                this.ST_ServerQuotaError = "531 Account Suspended.";
                                this.TC_ServerQuotaError = "531 Account Suspended.";
                                WriteLogFile(ST_ServerQuotaError,0,1);
                                return false;
                            }
                            if (strCode == "532")
                            {
                                ST_ServerQuotaError = "532 User Deleted.";
                                ST_ServerQuotaErrdisplay = "532 User Deleted.";
                                TC_ServerQuotaError = "532 User Deleted.";
                                WriteLogFile(ST_ServerQuotaError,0,1);
                                return false;
                            }
                            if (strCode == "536")
                            {
                                //ML Line Ignore
                                this.ST_ServerQuotaErrdisplay = this.ini_Culture.IniReadValue("frmZalroVel", "ST_ServerQuotaError2", "536 Quota Exceeded.");
                                this.ST_ServerQuotaError = "536 Quota Exceeded.";
                                this.TC_ServerQuotaError = "536 Quota Exceeded.";
                                WriteLogFile(ST_ServerQuotaError,0,1);
                                return false;
                            }
                            if (strCode == "538")
                            {
                                //ML Line Ignore
                                this.ST_ServerQuotaErrdisplay = this.ini_Culture.IniReadValue("frmZalroVel", "ST_ServerQuotaError3", "538 User Quota Exceeded.");
                                this.ST_ServerQuotaError = "538 User Quota Exceeded.";
                                this.TC_ServerQuotaError = "538 User Quota Exceeded.";
                                WriteLogFile(ST_ServerQuotaError,0,1);
                                return false;
                            }
                            if (strCode == "334")
                            {
                                //ML Line Ignore
                                this.ST_ServerQuotaErrdisplay = this.ini_Culture.IniReadValue("frmZalroVel", "ST_ServerQuotaError4", "334 Trial Expired.");
                                this.ST_ServerQuotaError = "334 Trial Expired.";
                                this.TC_ServerQuotaError = "334 Trial Expired.";
                                WriteLogFile(ST_ServerQuotaError,0,1);
                                return false;
                            }

                            if (strCode == "530")
                            {
                                TC_ServerQuotaError = "530 Login incorrect.";
                                sFTPError = sResponse;
                                return false; //return No Need to Advertize
                            }
                            WriteLogFile("Excp(Login())(530 Else). Err. Server did not respond Properly, Response : " + sResponse,0,1);
                            return false;
                        }
                        else
                        {
                            // English US with a culture file uses fixed English texts and handles
                            // 532 as well.
                            if (strCode == "531")
                            {
                                ST_ServerQuotaErrdisplay = "531 Account Suspended.";
                                ST_ServerQuotaError = "531 Account Suspended.";
                                TC_ServerQuotaError = "531 Account Suspended.";
                                WriteLogFile(ST_ServerQuotaError,0,1);
                                return false;
                            }
                            if (strCode == "532")
                            {
                                ST_ServerQuotaError = "532 User Deleted.";
                                ST_ServerQuotaErrdisplay = "532 User Deleted.";
                                TC_ServerQuotaError = "532 User Deleted.";
                                WriteLogFile(ST_ServerQuotaError,0,1);
                                return false;
                            }
                            if (strCode == "536")
                            {
                                ST_ServerQuotaErrdisplay = "536 Quota Exceeded.";
                                ST_ServerQuotaError = "536 Quota Exceeded.";
                                TC_ServerQuotaError = "536 Quota Exceeded.";
                                WriteLogFile(ST_ServerQuotaError,0,1);
                                return false;
                            }
                            if (strCode == "538")
                            {
                                ST_ServerQuotaErrdisplay = "538 User Quota Exceeded.";
                                ST_ServerQuotaError = "538 User Quota Exceeded.";
                                TC_ServerQuotaError = "538 User Quota Exceeded.";
                                WriteLogFile(ST_ServerQuotaError,0,1);
                                return false;
                            }
                            if (strCode == "334")
                            {
                                ST_ServerQuotaErrdisplay = "334 Trial Expired.";
                                ST_ServerQuotaError = "334 Trial Expired.";
                                TC_ServerQuotaError = "334 Trial Expired.";
                                WriteLogFile(ST_ServerQuotaError,0,1);
                                return false;
                            }

                            if (strCode == "530")
                            {
                                TC_ServerQuotaError = "530 Login incorrect.";
                                sFTPError = sResponse;
                                return false; //return No Need to Advertize
                            }
                            WriteLogFile("Excp(Login())(530 Else). Err. Server did not respond Properly, Response : " + sResponse,0,1);
                            return false;
                        }
                    }
                }
                // Reaching here means ACCT returned 230. result is set before the follow-up
                // commands, so an exception in them neither turns the result back to false nor
                // gets logged as a login failure.
                result = true;
                ST_ServerQuotaError = "";


                // Restart support is probed once per successful login and kept in
                // bRestartSupported.
                bRestartSupported = DoCheckRestart();

                sResponse = ftpClnt.SendCommand("PWD");

                // Only the SYST reply is inspected. Its second ':'-separated part must have '0' as
                // its 26th character (index 25) for bOKToRun to become true. IndexOf(':') > 0
                // guarantees the split yields at least two parts, so strArray[1] exists.
                sResponse = ftpClnt.SendCommand("SYST");

                if (sResponse != null && sResponse != "")
                {
                    if (sResponse.IndexOf(':') > 0)
                    {
                        String[] strArray = sResponse.Split(new char[] { ':' });
                        if (strArray.Length != 0)
                        {
                            String strOutput = strArray[1];
                            char[] chrsArray;
                            chrsArray = strOutput.ToCharArray();
                            if (chrsArray.Length >= 26)
                            {
                                if (chrsArray[25] == '0') bOKToRun = true;
                            }
                        }
                    }
                }
            }
            catch (Exception excp)
            {
                // Failure details, including username and account, are logged only if the login
                // had not yet succeeded; the password stays masked.
                if (!result)
                {
                    WriteLogFile("Excp(Login()). Ex -- " + excp.Message.ToString(),0,1);
                    WriteLogFile("Excp(Login()). URL -- " + strURL.ToString(),0,1);
                    WriteLogFile("Excp(Login()). Port -- " + intPort.ToString(),0,1);
                    WriteLogFile("Excp(Login()). Username -- " + sUser.ToString(),0,1);
                    WriteLogFile("Excp(Login()). password -- ****",0,1);
                    WriteLogFile("Excp(Login()). Account -- " + sAcct.ToString(),0,1);
                }
            }

            // Written on every call, success or not, with 3 as the second argument instead of the
            // 0 used elsewhere.
            WriteLogFile("Login(). --> bConnected : " + result.ToString(),3,1);

            // The server address and port are stored only after a successful login, so they always
            // describe a connection that logged in.
            if (result)
            {
                ST_ServerURL = strURL;
                ST_Port = Convert.ToString(intPort);
            }
            return result;
        }

    }
}
