/*
 * Holds the state of one FTP transfer session and the helpers that work the Dart.Ftp client in
 * ftpClnt, which the constructor creates. CurrentServer walks a semicolon-separated server list in
 * strFTPURL, keeping its place in miFailsafeIX, miFailsafeCount and mIPArray between calls.
 * ReadString pulls key=value settings from an INI file, and SetFTPParameters uses it for the
 * timeout and passive flag. ConnectFTP trims the public credentials and copies them into the
 * session fields before connecting. VerifyServer, DoMkdir, SendCommandToServer and Logout then act
 * on that same client. Verbose tracing in each method is gated on strNpLog.
 */
using Delimon.Win32.IO;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Data;
using Dart.Ftp;
using System.Threading;
using System.Data.OleDb;
using System.Data.SqlClient;
using Xceed.Zip;
using Xceed.Compression;
using DESBytes;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;

namespace VelreVel
{
    public partial class SessionTransferLibrary
    {
        #region Private - Session Transfer

        #region TransferLibraryBase: this class's own members for the shared methods
        /// <summary>
        /// Sends the base class's log and path calls to this class's own WriteLogFile and AppendBS.
        /// </summary>
        protected override void OwnWriteLogFile(string strmessage, int nLevel, int LogType) { WriteLogFile(strmessage, nLevel, LogType); }
        protected override string OwnAppendBS(string strA) { return AppendBS(strA); }
        #endregion

        //Method to throttle session
        public void ThrottleFtp(Ftp myFtp, int maxRate)
        {
            // Acts on the session of the client passed in, which need not be ftpClnt, so it can
            // throttle any Ftp instance.
            myFtp.Session.MaxRate = maxRate;
        }
        #endregion

        #region Protected - Session Transfer session variable

        //Boolean for tracking Session Reconnect
        private bool bReconnectInProgress = false;

        //flag to indicate Transfer(by session transfer library) with multiple proces
        public bool MultipleSessionTransfer_Override_v14 = false;

        //Remote path
        public string remotePath = "";
        private string sOneDriveDownloadFileID = "";
        private string sOneDriveDownloadFileText = "[DL: OneDrive]";
        private bool IsOneDriveDownloadFile = false;
        
        //Boolean value for Session transfer
        private bool bSessionTransferinProgress = false;

        //flag to validate if the connection is existing FTP connection
        private bool isExistingFTPConn = false;

        //flag to indicate protocol error - to re-authenticate
        public bool bHasProtocolError = false;

        //CatId - override flag
        private long catID = 0;
        //obj for transferlibrary class.
        private TransferLibrary objTrans = new TransferLibrary();
        #endregion

        #region Protected - Session Transfer main variables

        //Server URL-  Session_URL
        private string sSession_URL = "";

        //Server Port - Session_Port
        private string sSession_Port = "";

        //Flag to indicate reverse split
        private bool bIsReverseSplit = false;

        //Added for MSSQL OutPut parameter test
        private string _sqlTempTableName = string.Empty;
        private string _sqlTempDatabaseName = string.Empty;

        private bool Bnext = false;

        //for high totalbyte issue
        long lngTransBytes = 0;
        //for integrity
        private bool bVerifyFile = false;
        private bool bSplit = false;
        private System.Collections.Generic.List<string> sListWarning = new System.Collections.Generic.List<string>();

        //for HS and AWS transferinprogress issue
        string strHotsiteURL = ";hotsite1.transfer-server.example:2774";
        string strNewHotsiteURL = ".relay.transfer-server.example:2774";

        private string sBBExtension = string.Empty;        

        /// <summary>
        /// Created empty with the object; it has no connection string until one is assigned.
        /// </summary>
        public SqlConnection DB_SQL_Connection = new SqlConnection(); //Transfer : Memory Clean Up

        //For SQL Update Issues
        private int SQLAffectedRows = 0;
        #endregion

        int intConnectAttempt = -1;
        //CryptoSysAPI Object
        RBSysLibNet82.cCryptoSys LibObj = new RBSysLibNet82.cCryptoSys();

        ///////This one from class IPAddr/////////////
        public string strFTPURL = null;
        public string strFTPPort = null;

        ///////Members that provide the failsafe logic      
        int miFailsafeIX = 0;
        /// <summary>
        /// Number of entries found when CurrentServer last split strFTPURL.
        /// </summary>
        int miFailsafeCount = 0;

        public string sUsername = null;
        public string sPassword = null;
        /// <summary>
        /// Default account value; ConnectFTP replaces it with AccountGroup on every attempt.
        /// </summary>
        public string sAccount = "TryAllAccounts";   //v11.0.0.0 FTP_16012012 Cloud Pool 24 hour.
        string sFTPDirectory = "/";

        /// <summary>
        /// Default in seconds until SetFTPParameters overwrites it with the INI value.
        /// </summary>
        int gFTPTimeout = 60;

        string sFTPError = null;
        /// <summary>
        /// Default until SetFTPParameters reads UsePassive from the INI file.
        /// </summary>
        bool gbForcePassive = true;
        bool mbLoginSendVersion = true;
        bool gbSecuredLogin = false;
        bool gbUseAccount = true;
        //v11.0.0.0 FTP_16012012 Cloud Pool 24 hour , For Failsafer
        System.Threading.Thread BatchThread = null;

        public string strTransferQueueSort = string.Empty;
        public int intTransferContainer = 0;
        public bool bOverrideMemoryThreshold = false;
        public string strTransferStatus = "Ready";
        public string strBatchStatus = "Ready";
        public string strTransferError = "";
        public int intTransferProgress = 0;
        public string strOriTransferStatus = "";
        public string serverURL = null;
        public string ServerPort = null;
        public string Username = null;
        public string Password = null;
        public string AccountGroup = null;
        public string SubFolder = null;
        public string Version = null;
        public int SetID = 0;
        public string TempPathLocation = null;
        private bool bIsSPInsert = false;
        public string SQLDBName = "RBBACKUP";
        public string MDBPath = null;
        public string MDBName = null;
        public long FileID = 0;
        public int Throttle = 0;
        public int Timeout = 0;
        public bool IsC2D = false;
        public string sC2DPath = "";
        public bool IsServerBackup = false;
        public bool CatalogTemp = false;
        public bool IsLocalBackup = false;
        public string sLocalPath = "";
        public bool IsCloudBackup = false;
        public string sCloudPath = "";
        public bool isTransCompleted = false;
        private string ST_FileID = "";
        public string SR_TemPath = "";
        public string ST_BITBACKUP_TEMPPATH = "";
        public bool ST_IsDifferential = false;
        public bool ST_ArchieveBit = false;
        private int mlngFileRetryAfter = 0;
        private DataTable objDTtransfer = new DataTable();
        private DataTable objDTpatch = new DataTable();
        public string SR_TempDBLocation = "";
        public string SR_TempDBName = "";
        private System.Threading.Thread SR_TransferThread = null;
        public string strServerTransferStatus = "Ready";
        public string sAttemptWindow = "";
        public string sServerQuotaError = "";
        public string sServerStatus = "";
        public bool bOverrideNGTransfer = false;
        public string sProductName = "";
        public bool isPrepCompleted = false;
        private string ST_SubFolder = "";
        public string sLoginRcdID = "";
        public string sAltSerialNo = "";
        public bool bBitBackup = false;
        public bool bOverrideHS = false;
        public int intPatchMode = 0;
        public string sServerURL = "";
        public string sPort = "";
        public bool bVerifyEach = false;
        public bool bVerifyBaseFileinServer = false;
        public bool bVerifyFileinServer = false;
        public bool bUsePassive = false;
        public string sWelcomeMessage = "";
        public string sLOGFolder = "";
        private bool IsFileTransferred = false;
        private string s_Trace_Send = "";
        private string s_Trace_Recv = "";
        private int i_Trace_Val = 0;
        private string sBuffer = "";
        public bool bRestartSupported = false;
        public string sFileExt = "1";
        public bool bWKey = true;
        public int intIntegrityMaxRetry = 0;
        public string sTransferProgress = "";
        /// <summary>
        /// Connection-string fragment. For SqlClient, a Connection Timeout of 0 means waiting for a
        /// connection without a time limit.
        /// </summary>
        private string Conn_Timeout = ";Connection Timeout=0";
        private int intConnectionTimeOut = 0;
        private string IsTraCom = "";
        private string sTraStat = "";
        private string sTraByte = "";
        private string sTraErrMsg = "";
        private string IsTraStart = "";
        public bool bOverrideTransfer = false;
        public bool bTransferwithOldClient = false;
        public string sync_Errormsg = "";
        private bool bsNewSambaDR = true;
        private int SambaRetry = 5;
        private int SambaRetryCNT = 0;
        private Dart.Ftp.Listing lstEntriesNew = null;
        private int SambaFileRetryCNT = 0;
        private INIFile ini_Culture = null;
        public string sCulturePath = string.Empty;
        public string sServerQuotaErrordisplay = "";
        public string sCulture = string.Empty;
        public int NumberOfConcurrentSessions = 2;
        public string sTCServerQuotaError = "";
        public bool bTestConn = false;
        private bool bRestore = false;
        private int intRestoreConnCNT = 0;
        private ZipEvents events = new ZipEvents();
        /// <summary>
        /// Zip defaults: Deflated compression and WinZip AES encryption.
        /// </summary>
        private Xceed.Compression.CompressionMethod CompMethod = Xceed.Compression.CompressionMethod.Deflated;
        private Xceed.Zip.EncryptionMethod EncMethod = Xceed.Zip.EncryptionMethod.WinZipAes;
        private clsDESBytes desNEW = new clsDESBytesClass();
        private string gen_Name_Temp = "";
        private string gen_Name_Server = "";
        private string sEncryptedFilepath = "";
        private string sPatchKey = "";
        private string mUnSecureKey = "";
        private string mHexKey = "";
        private string mSecureKey = "";
        /// <summary>
        /// Starts with an empty handler, so the event can be raised without a null check even when
        /// nobody has subscribed.
        /// </summary>
        public event ZipProgess zipprogressevent = new ZipProgess((string sFileName, long lCurrent, long lTotal) => { });

        /// <summary>
        /// Creates the single FTP client that every connect, size, mkdir, command and logout call
        /// in this class uses.
        /// </summary>
        public SessionTransferLibrary()  
        {
            //Session Transfer
            ftpClnt = new Dart.Ftp.Ftp();                
        }

        //2007.12.28 CurrentServer
        private String CurrentServer(bool bFailsafe)
        {
            // Returns null when strFTPURL is null or empty, or when the failsafe list has run out.
            string tempIP = null;
            if (strFTPURL != null && strFTPURL != "")
            {
                // Tracing runs only when strNpLog is "True" or "Trans"; the other methods use the
                // same check.
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("Calling CurrentServer().");
                    WriteLogFile("CurrentServer() --> bFailsafe : " + bFailsafe.ToString());
                    WriteLogFile("CurrentServer() --> strFTPURL : " + strFTPURL.ToString());
                }

                // The list is split again only when the index is 0 and no failover is asked for.
                // Example: "a;b" gives two entries, count 2, and returns "a".
                if (miFailsafeIX == 0 && !bFailsafe)
                {
                    // mIPArray keeps the split result for later calls that pass bFailsafe or find
                    // the index non-zero.
                    mIPArray = strFTPURL.Split(';');
                    miFailsafeCount = mIPArray.Length;
                    // With no semicolon after the first character, the whole URL string is
                    // returned as the only server.
                    if (strFTPURL.IndexOf(";") > 0)
                        tempIP = mIPArray.GetValue(miFailsafeIX).ToString();
                    else
                        tempIP = strFTPURL;
                }
                else if (bFailsafe)
                {
                    // Failover moves to the next entry. Continuing "a;b": index 1 returns "b", and
                    // the next failover call makes index 2.
                    miFailsafeIX = miFailsafeIX + 1;
                    // Index 2 is at or past count 2, so every entry has been tried.
                    if (miFailsafeIX >= miFailsafeCount)
                    {
                        ///////We've cycled through all choices
                        miFailsafeIX = -1;
                        // The caller gets null to signal that no server is left. The -1 index
                        // makes a later failover call start again at entry 0.
                        tempIP = null;
                    }
                    else
                        tempIP = mIPArray.GetValue(miFailsafeIX).ToString();
                }
                else
                    tempIP = mIPArray.GetValue(miFailsafeIX).ToString();
            }
            // Without failover and with a non-zero index, the current entry is returned again
            // without moving on.
            return tempIP;
        }

        //2007.12.28 ReadString
        private String ReadString(string sSection, string sKey, string sFile)
        {
            // Takes the first line in the file that starts exactly with key followed by "=".
            // sSection is only logged, so a matching key in any section is returned. A missing key
            // gives null.
            int sLength;
            string result = null;
            string currString;

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling ReadString().");
                WriteLogFile("ReadString() --> sSection : " + sSection.ToString());
                WriteLogFile("ReadString() --> sKey : " + sKey.ToString());
                WriteLogFile("ReadString() --> sFile : " + sFile.ToString());
            }

            try
            {
                // Get a stream reader to be able to read the INI file
                StreamReader iniFile = new StreamReader(sFile);
                while (!iniFile.EndOfStream)
                {
                    currString = iniFile.ReadLine();
                    // Matching is case-sensitive and allows no spaces, so "Timeout =60" does not
                    // match "Timeout".
                    if (currString.StartsWith(sKey + "="))
                    {
                        // Skips the key and the equals sign. Example: key "Timeout" on the line
                        // "Timeout=60" gives length 8 and the result "60".
                        sLength = sKey.Length + 1;
                        result = currString.Substring(sLength, currString.Length - sLength);
                        break;
                    }
                }
                iniFile.Close();
            }
            catch (Exception ex)
            {
                // A file that cannot be opened or read gives null, the same result as a missing
                // key, and the error is logged.
                result = null;
                WriteLogFile("Excp(ReadString()). Ex -- " + ex.Message.ToString());
                WriteLogFile("ReadString() --> sSection : " + sSection.ToString());
                WriteLogFile("ReadString() --> sKey : " + sKey.ToString());
                WriteLogFile("ReadString() --> sFile : " + sFile.ToString());
            }

            return result;
        }

        //2007.12.28 SetFTPParameters
        private void SetFTPParameters()
        {
            // The INI file is looked up in the application's base directory, not in the working
            // directory.
            string iniPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "ServerConfig.ini");
            

            // Convert turns a null from ReadString into 0 for the timeout and false for passive
            // mode. Text that is not a number or a boolean throws out of this method.
            gFTPTimeout = Convert.ToInt32(ReadString("Server", "Timeout", iniPath));
            gbForcePassive = Convert.ToBoolean(ReadString("Server", "UsePassive", iniPath));
        }

        //2007.12.28 SendCommandToServer
        private String SendCommandToServer(string strCommand)
        {
            // Returns null when Send succeeds, and the Response is discarded. Reply text comes
            // back only when Send throws, taken from the exception message.
            string returnMessage = null;
            try
            {
                Response resp = ftpClnt.Send(strCommand);
            }
            catch (Exception ex)
            {
                returnMessage = GetFTPReply(ex.Message.ToString());// PowerNetTransfer 4, Replace "FTP Error:" at the beginning of the string.
            }
            return returnMessage;
        }

        //2008.03.12 GetFTPReply
        private String GetFTPReply(string strCommand)
        {
            
            //'Get 250 code from "FTP Error: 250 CWD command successful."*/
            WriteLogFile("GetFTPReply(). --> strCommand : " + strCommand);

            string returnMessage = null;
            try
            {
                // Only a message with exactly two colons yields text. Example: "FTP Error: 550:
                // Not found" splits into three parts and returns "Not found". Any other part count
                // returns null.
                string[] urlBits1 = strCommand.Split(':');
                if (urlBits1 != null)
                {
                    if (urlBits1.Length != 0)
                    {
                        if (urlBits1.Length == 3)
                        {
                            returnMessage = urlBits1[2].ToString().Trim();
                        }
                    }
                }
            }
            catch (Exception)
            {
                returnMessage = null;
            }
            return returnMessage;
        }

        //2007.12.28 Logout
        public bool Logout()
        {
            // Returns true both after closing and when no connection was open; false only when
            // Close throws.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling Logout().");
            }

            try
            {
                if (ftpClnt.Connected)
                {
                    WriteLogFile("Calling Logout() Begin", DebugLevel.DEBUG2);
                    ftpClnt.Close();
                    WriteLogFile("Calling Logout() End", DebugLevel.DEBUG2);
                }
                return true;
            }
            catch (Exception ex)
            {
                WriteLogFile("Excp(Logout()). Ex -- " + ex.Message.ToString());
                return false;
            }
        }

        //2007.12.28 DxStringEncrypt
        private String DxStringEncrypt(String strInput, String strKey)
        {
            // Returns whatever DxxDecrypt gives for the input and key, or an empty string if it
            // throws. The input is written to the log on both paths.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling DxStringEncrypt().");
            }

            String strRet = null;
            try
            {
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("DxStringEncrypt(). --> strInput : " + strInput);
                }
                strRet = DxxDecrypt(strInput, strKey);
            }
            catch (Exception ex)
            {
                strRet = "";
                WriteLogFile("Excp(DxStringEncrypt()). Ex -- " + ex.Message.ToString());
                WriteLogFile("DxStringEncrypt(). --> strInput : " + strInput);
            }
            return strRet;
        }

        //2007.12.28 DoMkdir
        private void DoMkdir(String dirname)
        {
            // Points strLog at Transfer.log in ST_LOGFolder when that folder is set, so later log
            // writes go there.
            if (this.ST_LOGFolder != null && this.ST_LOGFolder != "")
            {
                strLog = this.ST_LOGFolder + "\\Transfer.log";
            }

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling DoMkdir().");
                WriteLogFile("DoMkdir(). --> dirname : " + dirname);
            }

            try
            {
                // Any failure from CreateDirectory is caught and dropped, so callers get no sign
                // of whether the directory now exists.
                Response MKDResponse = ftpClnt.CreateDirectory(dirname);
            }
            catch (Exception ex)
            {
                String strMsg = ex.Message;
            }            
        }

        //2007.12.28 VerifyServer
        private long VerifyServer(String sFileName, long PrepSize)
        {
            // Returns the remote file size in bytes, or 0 when it cannot be found. PrepSize is not
            // read.
            long lngSize = 0;
            WriteLogFile("Calling VerifyServer().");

            WriteLogFile("VerifyServer(). --> sFileName : " + sFileName);
            try
            {
                WriteLogFile("VerifyServer(). --> ftp.Connected : " + ftpClnt.Connected.ToString());
                if (ftpClnt.Connected)
                {
                    // Binary mode makes the size reply count the bytes as stored on the server; in
                    // ASCII mode the reported size can differ.
                    ftpClnt.SetType(FileType.Binary);
                    lngSize = ftpClnt.GetSize(sFileName);
                }
                else
                {
                    // When the client is disconnected it reconnects through ConnectHSFTP first. If
                    // that returns false, no size is asked for and 0 is returned.
                    if (ConnectHSFTP()) //Force connect to HS
                    {
                        ftpClnt.SetType(FileType.Binary);
                        lngSize = ftpClnt.GetSize(sFileName);
                    }                                        
                }


                WriteLogFile("VerifyServer(). --> lngSize : " + lngSize.ToString());

                return lngSize;
            }
            catch (Exception ex)
            {
                // On any error 0 is returned, as when the reconnect fails, so a size comparison
                // by the caller does not match a file the server could not size.
                lngSize = 0;
                String VerifyMessage = ex.Message;

                WriteLogFile("Excp(VerifyServer()). -- Ex : " + VerifyMessage);
                WriteLogFile("VerifyServer(). --> sFileName : " + sFileName);

                return lngSize;
            }
           
        }

        //2007.12.28 ConnectFTP
        public bool ConnectFTP(string sfrmModule = "")
        {
            // Redirects logging to Transfer.log in ST_LOGFolder when set, as DoMkdir does.
            if (this.ST_LOGFolder != null && this.ST_LOGFolder != "")
            {
                strLog = this.ST_LOGFolder + "\\Transfer.log";
            }
            WriteLogFile("Calling ConnectFTP().");
            WriteLogFile("ConnectFTP() => sfrmModule : " + sfrmModule);


            // Clears the previous status before a new attempt.
            this.OriTransferStatus = "";
            bool result = false;
            try
            {
                // A null serverURL, Username or Password throws here, and the outer catch turns
                // that into false.
                serverURL = serverURL.Trim();
                Username = Username.Trim();
                Password = Password.Trim();
                WriteLogFile("ConnectFTP() => serverURL : " + serverURL);
                WriteLogFile("ConnectFTP() => ServerPort : " + ServerPort);

                bool isSXA = false;


                // Copies the trimmed credentials and AccountGroup into the session fields that the
                // other login code reads.
                this.sUsername = Username;
                this.sPassword = Password;
                this.sAccount = AccountGroup;

                // Records when the attempt started and shows a connecting message. Both are
                // cleared once Session_ConnectToServer returns.
                this.ST_AttemptWindow = System.DateTime.Now.ToString();
                this.ST_ServerStatus = "Connecting to server...";

                int nServerPort;

                // Text that is not a number falls back to 21, the standard FTP control port. A
                // null ServerPort becomes 0, because Convert treats null as zero.
                try
                {
                    nServerPort = Convert.ToInt32(this.ServerPort);
                }
                catch 
                {
                    nServerPort = 21;
                }

                // The host string and port are set on the client session's remote endpoint before
                // the connect call.
                ftpClnt.Session.RemoteEndPoint = new IPEndPoint(serverURL, nServerPort);

                // The outcome of Session_ConnectToServer alone decides the return value; isSXA is
                // passed by reference but not read afterwards.
                result = Session_ConnectToServer(ftpClnt, serverURL, Convert.ToInt32(ServerPort), ref isSXA);
                    
                if (result)
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("ConnectFTP(). Connected successfully");
                    }
                }
                else
                {
                    result = false;
                    WriteLogFile("ConnectFTP(). Connection failed!");
                }
				
                this.ST_AttemptWindow = "";
                this.ST_ServerStatus = "";

                return result;
            }
            catch (Exception)
            {
                // Any exception in the attempt gives false, and the attempt-window and status
                // fields keep the values set before the failure.
                result = false;
            }         
            return result;
        }
    }
}
