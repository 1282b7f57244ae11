/*
 * Holds the shared connection and transfer state of the partial TransferLibrary class, plus the
 * steps that open an FTP session with failover. DoLogin reloads timeout and passive settings
 * through SetFTPParameters, which reads key=value lines with ReadString, and applies them to the
 * Dart PowerTCP Ftp client built in the constructor. It then walks a semicolon-separated server
 * list through CurrentServer, whose index and count fields persist between calls; that is why
 * DoLogin resets the index first. Each failed connection moves to the next entry until one
 * connects, the list runs out or a 530 reply stops it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Data;
using Dart.PowerTCP.Ftp;
using System.Security.Cryptography;
using System.Threading;
using System.Net.NetworkInformation;
using System.Data.OleDb;
using Xceed.Compression;
using Xceed.Zip;
using System.Net.Sockets;
using System.Diagnostics;
using System.Data.SqlClient;
using DESBytes;
namespace VelreVel
{
    public partial class TransferLibrary
    {
        public bool MultipleSessionTransfer_Override_v14 = false;
        string sOneDriveDownloadFileID = "";
        string sOneDriveDownloadFileText = "[DL: OneDrive]";
        bool IsOneDriveDownloadFile = false;
        long catID = 0;
        /// <summary>
        /// A Windows Forms timer raises Tick on the thread that runs the message loop, so its
        /// handler runs on the UI thread and only fires while messages are being pumped.
        /// </summary>
        System.Windows.Forms.Timer tFTPTransfer = new System.Windows.Forms.Timer();
        int intTransCNTR = 0; // Resume transfer
        public int intDisconnectFTPAfter = 0;
        DateTime dtDisconnectFTPAfter = DateTime.Now;
        bool isTransFrRunning = false;
        bool bIsReverseSplit = false;
        private string _sqlTempTableName = string.Empty;
        private string _sqlTempDatabaseName = string.Empty;
        bool Bnext = false;
        long lngTransBytes = 0;
        bool bVerifyFile = false;
        bool bSplit = false;
        List<string> sListWarning = new List<string>();

        string strHotsiteURL = ";hotsite1.backup-host.example:2774";
        string strNewHotsiteURL = ".ddns.backup-net.example";
        string sBBExtension = string.Empty;
        /// <summary>
        /// Created without a connection string, so one has to be assigned before the connection can
        /// be opened.
        /// </summary>
        public SqlConnection DB_SQL_Connection = new SqlConnection();
        int SQLAffectedRows = 0;
        int intConnectAttempt = -1;
        RBSysLibNet82.cCryptoSys LibObj = new RBSysLibNet82.cCryptoSys();
        /// <summary>
        /// Position in the failover list used by CurrentServer: 0 means the list is split fresh or
        /// the first entry is current, and -1 marks that every entry has been tried.
        /// </summary>
        int miFailsafeIX = 0;
        /// <summary>
        /// Number of entries found the last time CurrentServer split strFTPURL on ';'; an index at
        /// or past this count ends the failover.
        /// </summary>
        int miFailsafeCount = 0;

        /// <summary>
        /// Semicolon-separated server list whose entries are host or host:port, for example
        /// "a:21;b:2121"; an entry without a port uses strFTPPort.
        /// </summary>
        public string strFTPURL = null;
        public string strFTPPort = null;
        /// <summary>
        /// Filled from the Timeout key of ServerConfig.ini and copied to the Ftp client before each
        /// login; a missing key gives 0 because Convert.ToInt32(null) returns 0.
        /// </summary>
        int gFTPTimeout = 60;
        /// <summary>
        /// DoLogin reads the first three characters of this text as the FTP reply code of the
        /// failed attempt and stops retrying on 530.
        /// </summary>
        string sFTPError = null;
        /// <summary>
        /// Filled from the UsePassive key of ServerConfig.ini; a missing key gives false because
        /// Convert.ToBoolean(null) returns false.
        /// </summary>
        bool gbForcePassive = true;

        public string sUsername = null;
        public string sPassword = null;
        public string sAccount = "TryAllAccounts";
        string sFTPDirectory = "/";
        bool mbLoginSendVersion = true;
        bool gbSecuredLogin = false;
        bool gbUseAccount = true;

        //NP Batch
        Thread BatchThread = null;
        
        public string strTransferStatus = "Ready";
        public string strBatchStatus = "Ready";
        public string strTransferError = "";
        public int intTransferProgress = 0;
        public string strOriTransferStatus = "";

        // Default Transfer Parameters.
        public string serverURL = null;
        public string ServerPort = null;
        public string Username = null;
        public string Password = null;
        public string AccountGroup = null;
        public string SubFolder = null;
        public string Version = null;
        public int SetID = 0;
        public string TempPathLocation = null;
        bool bIsSPInsert = false;
         //Datebase settings (SQL Server settings) 
        public string SQLDBName = "RBBACKUP";
        //MDB Settings ( Local Database Settings )
        public string MDBPath = null;
        public string MDBName = null;
        
        public long FileID = 0; // File Retry

        // Transfer Throttle
        public int Throttle = 0;

        // NPTransfer Timeout
        public int Timeout = 0;

        //-- Copy to disk flags
        public bool IsC2D = false;
        public string sC2DPath = "";

        //-- Server Backup flags
        public bool IsServerBackup = false;
        public bool CatalogTemp = false;

        //-- Local Backup flags
        public bool IsLocalBackup = false;
        public string sLocalPath = "";

        //-- Cloud Backup flags
        public bool IsCloudBackup = false;
        public string sCloudPath = "";
        

        public bool isTransCompleted = false;
        string ST_FileID = "";
        public string SR_TemPath = "";
        public string ST_BITBACKUP_TEMPPATH = "";

        public bool ST_IsDifferential = false;
        public bool ST_ArchieveBit = false;

        //File Retry
        long mlngFileRetryCNT = 0;
        int mlngFileRetryAfter = 0;

        DataTable objDTtransfer = new DataTable();

        DataTable objDTpatch = new DataTable();

        //Restore Usageover network
        public string SR_TempDBLocation = "";
        public string SR_TempDBName = "";
        Thread SR_TransferThread = null;

        public string strServerTransferStatus = "Ready";

        //Server Transfer Timer
        public string sAttemptWindow = "";

        //Server Quota Error String
        public string sServerQuotaError = "";

        //Server Transfer Status
        public string sServerStatus = "";

        //By Default UseNG is True So this override For Override to False
        public bool bOverrideNGTransfer = false;

        //Product name
        public string sProductName = "";

        //Flag used to check after Tapereader prepareblockversion completed transfer temp file to server
        public bool isPrepCompleted = false;
        string ST_SubFolder = "";

        // Online Restore Client login trasaction id - LoginRcdID value for Append error
        public string sLoginRcdID = "";

        public string sAltSerialNo = "";

        public bool bBitBackup = false;

        public bool bOverrideHS = false;

        public int intPatchMode = 0;

        public string sServerURL = "";
        public string sPort = "";

        //Integrity Check
        public bool bVerifyEach = false;
        public bool bVerifyBaseFileinServer = false;
        public bool bVerifyFileinServer = false;

        //Server Passive mode
        public bool bUsePassive = false;
        public string sWelcomeMessage = "";
        public string sLOGFolder = "";

        bool IsFileTransferred = false;

        string sBuffer = "";

        /// <summary>
        /// Set from DoCheckRestart only when DoLogin connects, so a failed login leaves the value
        /// from an earlier session.
        /// </summary>
        public bool bRestartSupported = false;
        public string sFileExt = "1";
        public bool bWKey = true;
        public int intIntegrityMaxRetry = 0;
        //flag to track/display file progress via GUI
        public string sTransferProgress = "";
        //Timeout changes -- START
        string Conn_Timeout = ";Connection Timeout=0";
        int intConnectionTimeOut = 0;
        //Timeout changes -- END

        // Trans and Compress for Task Plugins
        string IsTraCom = "";
        string sTraStat = "";
        string sTraByte = "";
        string sTraErrMsg = "";
        string IsTraStart = "";

        public bool bOverrideTransfer = false;

        public bool bTransferwithOldClient = false;
        public string sync_Errormsg = "";

        #region Samba API

        bool bsNewSambaDR = true;
        int SambaRetry = 5;
        int SambaRetryCNT = 0;
        Listing lstEntriesNew = null;
        int SambaFileRetryCNT = 0;
        #endregion


        #region Culture
        INIFile ini_Culture = null;
        public string sCulturePath = string.Empty;
        public string sServerQuotaErrordisplay = "";
        public string sCulture = string.Empty;

        #endregion

        public string sTCServerQuotaError = "";

        //IS_ENH_0138 : Transfer connection status
        public bool bTestConn = false;

        bool bRestore = false;
        int intRestoreConnCNT = 0;

        ZipEvents events = new ZipEvents();
        /// <summary>
        /// Xceed defaults for packing files: Deflate compression with WinZip AES encryption.
        /// </summary>
        CompressionMethod CompMethod = CompressionMethod.Deflated;
        EncryptionMethod EncMethod = EncryptionMethod.WinZipAes;
        clsDESBytes desNEW = new clsDESBytes();
        string gen_Name_Temp = "";
        string gen_Name_Server = "";
        string sEncryptedFilepath = "";
        string sPatchKey = "";
        string mUnSecureKey = "";
        string mHexKey = "";
        string mSecureKey = "";

        public delegate void ZipProgess(string filename, long bytesprocessed, long totalbytes);

        /// <summary>
        /// Starting the event with an empty handler means it can be raised without first checking
        /// for null subscribers.
        /// </summary>
        public event ZipProgess zipprogressevent = (sFileName, lngDone, lngTotal) => { };

        /// <summary>
        /// Creates the Dart PowerTCP Ftp client; DoLogin sets its Passive and Timeout before
        /// connecting.
        /// </summary>
        public TransferLibrary()
        {
            //======Ftp Objects===============================
            ftpClnt = new Ftp();
            //===============
        }

        /// <summary>
        /// Returns the next host[:port] to try, or null when strFTPURL is empty or the failover
        /// list is used up. Example with "a:21;b:21": the first call with false and index 0 returns
        /// "a:21"; true moves to "b:21"; true again reaches index 2, which equals the count, so the
        /// index becomes -1 and null is returned.
        /// </summary>
        private string CurrentServer(bool bFailsafe)
        {
            string strIPAddressPort = null;
            if (strFTPURL != null && strFTPURL != "")
            {

                if (strNpLog == Constants.strTrue || strNpLog == "Trans")
                {
                    WriteLogFile("Calling CurrentServer().", (int)enumNPMsgType.Normal, (int)enumNPLogType.RBError);
                    WriteLogFile("CurrentServer() --> bFailsafe : " + bFailsafe.ToString(), (int)enumNPMsgType.Normal, (int)enumNPLogType.RBError);
                    WriteLogFile("CurrentServer() --> strFTPURL : " + strFTPURL.ToString(), (int)enumNPMsgType.Normal, (int)enumNPLogType.RBError);
                }
                // Only a false call at index 0 re-splits strFTPURL, so the list and
                // miFailsafeCount are refreshed at the start of each login round.
                if (miFailsafeIX == 0 && bFailsafe == false)
                {
                    mIPArray = strFTPURL.Split(';');
                    miFailsafeCount = mIPArray.Length;

                    // When the first ';' sits at position 0 or is absent, the whole string is
                    // returned as a single entry, though mIPArray still holds the split parts.
                    if (strFTPURL.IndexOf(";") > 0)
                        strIPAddressPort = mIPArray.GetValue(miFailsafeIX).ToString();
                    else
                        strIPAddressPort = strFTPURL;


                }
                else if (bFailsafe == true)
                {
                    miFailsafeIX++;

                    // Past the last entry the index is parked at -1 and null is returned, which
                    // tells DoLogin that no further server is left.
                    if (miFailsafeIX >= miFailsafeCount)
                    {
                        miFailsafeIX = -1;
                        strIPAddressPort = null;

                    }
                    else
                    {
                        strIPAddressPort = mIPArray.GetValue(miFailsafeIX).ToString();
                    }
                }
                else
                {
                    // A false call at a nonzero index returns the current entry again without
                    // advancing.
                    strIPAddressPort = mIPArray.GetValue(miFailsafeIX).ToString();
                }

            }
            return strIPAddressPort;
        }

        /// <summary>
        /// Returns the text after "key=" on the first line of the file that starts with that key,
        /// or null when no line matches or reading fails.
        /// </summary>
        private string ReadString(string sSection, string sKey, string sFile)
        {
            int pos = 0;
            string strResult = null;
            string strBuffer = null;
            if (strNpLog == Constants.strTrue || strNpLog == "Trans")
            {
                WriteLogFile("Calling ReadString().", (int)enumNPMsgType.Normal, (int)enumNPLogType.RBError);
                WriteLogFile("ReadString() --> sSection : " + sSection.ToString(), (int)enumNPMsgType.Normal, (int)enumNPLogType.RBError);
                WriteLogFile("ReadString() --> sKey : " + sKey.ToString(), (int)enumNPMsgType.Normal, (int)enumNPLogType.RBError);
                WriteLogFile("ReadString() --> sFile : " + sFile.ToString(), (int)enumNPMsgType.Normal, (int)enumNPLogType.RBError);
            }
            try
            {
                StreamReader sr;
                sr = new StreamReader(sFile);

                while (!sr.EndOfStream)
                {
                    strBuffer = sr.ReadLine();


                    // Matching uses only the key prefix; sSection appears solely in log lines, so
                    // a key found under any section is returned.
                    if (strBuffer.StartsWith(sKey + "="))
                    {
                        pos = sKey.Length + 1;
                        // Example: key "Timeout" and line "Timeout=30" give pos 8 and the result
                        // "30".
                        strResult = strBuffer.Substring(pos, strBuffer.Length - pos);
                        break;
                    }
                }

                sr.Close();
            }
            catch (Exception excp)
            {
                // Any read error, such as a missing file, is logged and turned into a null result
                // instead of being rethrown.
                strResult = null;
                WriteLogFile("Excp(ReadString()). Ex -- " + excp.Message.ToString(), (int)enumNPMsgType.Normal, (int)enumNPLogType.RBError);
                WriteLogFile("ReadString() --> sSection : " + sSection.ToString(), (int)enumNPMsgType.Normal, (int)enumNPLogType.RBError);
                WriteLogFile("ReadString() --> sKey : " + sKey.ToString(), (int)enumNPMsgType.Normal, (int)enumNPLogType.RBError);
                WriteLogFile("ReadString() --> sFile : " + sFile.ToString(), (int)enumNPMsgType.Normal, (int)enumNPLogType.RBError);
            }
            return strResult;
        }

        /// <summary>
        /// Rereads both FTP settings from ServerConfig.ini in the application's base folder on
        /// every login. A missing key yields 0 or false, and a value that cannot be parsed throws
        /// from Convert.
        /// </summary>
        private void SetFTPParameters()
        {
            gFTPTimeout = Convert.ToInt32(ReadString("Server",
                "Timeout",
                 Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "ServerConfig.ini")));
            gbForcePassive = Convert.ToBoolean(ReadString("Server",
                "UsePassive",
                 Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "ServerConfig.ini")));
        }

        /// <summary>
        /// Tries the configured servers in order until ConnectToServer succeeds and returns whether
        /// a session was opened. bOKToRun is passed by reference straight to ConnectToServer.
        /// Failure ends the loop when the list is exhausted or the server answers 530.
        /// </summary>
        private bool DoLogin(ref bool bOKToRun)
        {
            string strIPAddress = null;
            string strPort = null;
            string strNextServer, strIPAddressPort;
            string[] strSplitIP;

            bool blnCanLogin = false;
            bool blnSilentMode = false;

            // Resetting the index makes the first CurrentServer(false) call re-split strFTPURL and
            // start from the first entry, even after an earlier login used up the list.
            miFailsafeIX = 0;

            //Set FTP specific parameters such as Timeout and Passive Mode.
            SetFTPParameters();

            // Passive mode follows bUsePassive, not the value that SetFTPParameters just read.
            if (bUsePassive == true)
                ftpClnt.Passive = true;
            else
                ftpClnt.Passive = false;

            ftpClnt.Timeout = gFTPTimeout;

            if (strNpLog == Constants.strTrue || strNpLog == "Trans")
            {
                WriteLogFile("Connecting to server...", (int)enumNPMsgType.Normal, (int)enumNPLogType.RBError);
            }

            strIPAddressPort = CurrentServer(false);

            while (blnCanLogin == false)
            {

                if (strIPAddressPort != null && strIPAddressPort != "")
                {
                    // A colon after the first character splits the entry into host and port, so
                    // "b:2121" connects to b on port 2121; other entries fall back to strFTPPort.
                    if (strIPAddressPort.IndexOf(":") > 0)
                    {
                        strSplitIP = strIPAddressPort.Split(':');
                        if (strSplitIP.Length > 0)
                        {
                            strIPAddress = strSplitIP.GetValue(0).ToString();
                            strPort = strSplitIP.GetValue(1).ToString();
                        }
                    }
                    else
                    {
                        strIPAddress = strIPAddressPort;
                        strPort = strFTPPort;
                    }
                }
                else
                {
                    strIPAddress = strIPAddressPort;
                    strPort = strFTPPort;
                }

                if (strNpLog == Constants.strTrue || strNpLog == "Trans")
                {
                    WriteLogFile("DoLogin() --> strURL : " + strIPAddress, (int)enumNPMsgType.Normal, (int)enumNPLogType.RBError);
                    WriteLogFile("Connecting to Server, Address : " + strIPAddress + " ,Port : " + strPort, (int)enumNPMsgType.Normal, (int)enumNPLogType.RBError);
                }

                // When no port is known, Convert.ToInt32(null) passes 0 as the port.
                blnCanLogin = ConnectToServer(strIPAddress, Convert.ToInt32(strPort), ref bOKToRun);

                WriteLogFile("Connected to server, Result : " + blnCanLogin.ToString(), (int)enumNPMsgType.Normal, (int)enumNPLogType.RBError);

                if (blnCanLogin == true)
                    WriteLogFile("Connected to server.", (int)enumNPMsgType.Normal, (int)enumNPLogType.NPLogs);

                if (blnCanLogin == false)
                {
                    // The failover index is advanced before the 530 check, so a login that stops
                    // on 530 still leaves miFailsafeIX pointing at the next entry.
                    strNextServer = CurrentServer(true);
                    // FTP reply 530 means the server refused the login, so the loop stops here
                    // rather than trying the other servers.
                    if (sFTPError.Substring(0, 3) == "530")
                    {
                        if (strNpLog == Constants.strTrue || strNpLog == "Trans")
                        {
                            WriteLogFile("DoLogin() --> sFTPError : " + sFTPError.ToString(), (int)enumNPMsgType.Normal, (int)enumNPLogType.RBError);
                        }
                        break;
                    }

                    if (strNextServer != null)
                    {
                        string strRetryMsg = "Failed to establish connection to the server, Error: " + sFTPError + "\n";
                        strRetryMsg += "Would you like to connect to the next configured server? \n\n";
                        strRetryMsg += "Select Yes to connect to the next configured server, \n";
                        strRetryMsg += "Select No to try the connection again to the current server\n";
                        strRetryMsg += "Select Cancel to stop connecting to the server";

                        // blnSilentMode stays false in this method, so this path always logs the
                        // error and moves on to the next server; the built message text is not
                        // shown to anyone.
                        if (blnSilentMode)
                        {
                            if (strNpLog == Constants.strTrue || strNpLog == "Trans")
                            {
                                WriteLogFile("Failed to establish connection to the server, Error: " + sFTPError, (int)enumNPMsgType.Normal, (int)enumNPLogType.RBError);
                            }
                        }
                        else
                        {
                            WriteLogFile("Failed to establish connection to the server, Error: " + sFTPError, (int)enumNPMsgType.Normal, (int)enumNPLogType.RBError);
                            strIPAddressPort = strNextServer;
                        }
                    }
                    else
                    {
                        // The list is used up, so the loop ends on both branches. A single-entry
                        // list therefore gets one attempt: CurrentServer(true) moves the index to
                        // 1, which equals the count of 1.
                        string strRetryMsg = "Failed to establish connection to the server, Error: " + sFTPError + "\n";
                        strRetryMsg += "Would you like to try the connection again? \n";

                        if (blnSilentMode)
                        {
                            WriteLogFile("Failed to establish connection to the server, Error: " + sFTPError, (int)enumNPMsgType.Normal, (int)enumNPLogType.RBError);
                            break;
                        }
                        else
                        {
                            WriteLogFile("Failed to establish connection to the server, Error: " + sFTPError, (int)enumNPMsgType.Normal, (int)enumNPLogType.RBError);
                            break;
                        }
                    }

                }
            }

            if (blnCanLogin == true)
            {
                WriteLogFile("Connected to server.", (int)enumNPMsgType.Normal, (int)enumNPLogType.RBError);
                WriteLogFile("Connected to server.", 0, 0);
                // Restart support is checked only on a live connection and stored for later
                // transfers.
                bRestartSupported = DoCheckRestart();
            }
            else
                WriteLogFile("Failed to connect to server.", (int)enumNPMsgType.Normal, (int)enumNPLogType.RBError);

            return blnCanLogin;
        }
    }
}
