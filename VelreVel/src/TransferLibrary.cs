/*
 * Uploads files to a remote FTP server and renames them there, and supplies the logging,
 * path-string helpers and SQL Server access that this work relies on. Uploads and renames use the
 * shared ftpClnt, reconnect through ConnectHSFTP when the client reports it is disconnected, and
 * build remote paths with AppendFS from sFTPDirectory and a subfolder. Cloud-provider switches and
 * credentials are static, so every instance sees the same values. Database work runs on
 * DB_SQL_Connection: SQLDB_Open must succeed first, and SQLDB_Begin_Transaction,
 * SQLDB_Execute_Non_Query and SQLDB_Commit or SQLDB_RollBack all act on the one mySQLtransaction.
 * Every method logs through the static WriteLogFile, which skips a message whose level is above
 * LogLevel, and skips everything while strVersion is empty.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Timers;
using System.IO;
using Dart.PowerTCP.Ftp;
using System.Data.SqlClient;
using System.Data;
using System.Runtime.InteropServices;
using System.Data.Common;
using System.Windows.Forms;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

using System.Collections.Concurrent;

namespace VelreVel
{
    public partial class TransferLibrary : TransferLibraryBase
    {
        /// <summary>
        /// The provider switches and provider settings in this class are static, so setting one
        /// through its property changes it for every TransferLibrary instance in the process, not
        /// only the one that set it.
        /// </summary>
        static bool bIsDropboxTransfer = false;
        /// <summary>
        /// SQLDB_Open fills this with the connection string it built for the rbbackup database when
        /// IsSQLTempDatabase is true; until then it keeps the default null.
        /// </summary>
        private string sSQLBTempConnString;
        private string sActiveSQLTempDBConnString;

        static bool bIsWasabiTransfer = false;
        static bool bIsS3Transfer = false;

        static bool bIsGoogleDriveTransfer = false;
        static string sGoogleDriveJasonName = "";
        static string sGoogleDriveRootFolderID = "";

        static bool bIsOneDriveTransfer = false;

        static string sGoogleDriveFileID = "";
        static string sOneDriveFileID = "";

        // Backing fields of the static cloud settings (Dropbox, S3/Wasabi) below.
        static string sDropbox_AccessKey, sDropbox_SecretKey, sDropbox_RedirectUri, sDropbox_RefreshToken, sDropbox_AccessToken;
        static int iDropbox_ChunkSize, iDropbox_Timeout, iDropbox_RetryCount;
        static string sAWSRegionEndpoint, sAWSAccessKey, sAWSSecretKey, sAWSBucketName, sFtpUsernName;

        private Int64 iBBCatID = 0;

        #region -- Log File information  --

        /// <summary>
        /// Path of the log that WriteLogFile appends to when LogType is BACKUP_LOG; Split_Logfile
        /// is run on this path after each write.
        /// </summary>
        public static string strBackupLog = "";
        /// <summary>
        /// Until this is non-empty, WriteLogFile returns without writing anything; when set, it is
        /// also stamped into each debug-log line.
        /// </summary>
        public static string strVersion = "";

        public string BackupLogPath = "";

        #endregion

        /// <summary>
        /// Registry key paths for the client settings; the second sits under Wow6432Node, the view
        /// that 32-bit programs' keys use on 64-bit Windows.
        /// </summary>
        private const string REG_CLIENT_SETTINGS = @"Software\FennoVik, Inc.\Remote Backup\Settings";
        private const string REG_CLIENT_SETTINGS_64 = @"SOFTWARE\Wow6432Node\FennoVik, Inc.\Remote Backup\Settings";

        public string gSQLConnectionString = "";
        /// <summary>
        /// The one transaction shared by SQLDB_Begin_Transaction, SQLDB_Execute_Non_Query,
        /// SQLDB_Commit and SQLDB_RollBack; a new begin replaces the previous reference.
        /// </summary>
        private System.Data.SqlClient.SqlTransaction mySQLtransaction;

        /// <summary>
        /// The shared FTP client used by both the rename and upload methods; its Connected flag
        /// decides whether they reconnect first.
        /// </summary>
        private Ftp ftpClnt;

        private string[] mIPArray = null;

        /// <summary>
        /// LogType selectors for WriteLogFile: 0 writes to strBackupLog and 1 writes to strLog; any
        /// other value writes nothing.
        /// </summary>
        private const int BACKUP_LOG = 0;
        private const int DEBUG_LOG = 1;
        // Backs LogLevel; read by the static WriteLogFile.
        private static int intLogLevel;
        public bool isBMR = false;
        private bool AdvFTPServer = false;
        /// <summary>
        /// When this equals "Cancel", the upload method returns false before it starts a transfer,
        /// and again after catching an exception.
        /// </summary>
        public string BackupProgressStatus = "";

        public long mlngLogSize = 0;

        private static long lngLogSize;

        private long mlngFilesTransferred = 0;
        private long mlngBytesTransferred = 0;
        private long mlngFTPBytesTransferred = 0;
        private long mlngFTPBytesDownloaded = 0;
        private long mlngFTPFileRetry = 0;

        private int mlngFTPQueueLimit = 40;

        private string sDBTempConnString;

        private long mlngBytesPrepared = 0;

        private long mlngFilesNotTransferred = 0;
        private long mlngBytesNotTransferred = 0;

        private bool bEnableTrace = false;

        /// <summary>
        /// Entry point in the native Stamin32 library; VBByRefStr passes both strings by reference
        /// in the VB string convention, so the native side may change Txt and Key in place, and
        /// CharSet.Ansi converts them to ANSI for the call.
        /// </summary>
        [DllImport("Stamin32", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern string DxXCrypted([MarshalAs(UnmanagedType.VBByRefStr)] ref string Txt,
                            [MarshalAs(UnmanagedType.VBByRefStr)]ref string Key, long Offset);

        /// <summary>
        /// Renames a file on the server within one remote folder: both the old and new names are
        /// prefixed with AppendFS(sFTPDirectory, sSubFolder). It returns true once Rename returns.
        /// It returns false with sync_Errormsg set when reconnecting fails, or when any exception
        /// is thrown, in which case the message is the exception text.
        /// </summary>
        public bool sync_RenameFileinServer(string sSubFolder, string sFileName, string sDestFileName)
        {
            sync_Errormsg = "";

            // Verbose tracing in this class is gated on strNpLog being "True" or "Trans"; failures
            // are logged whatever its value.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling sync_RenameFileinServer().", 0, DEBUG_LOG);
                WriteLogFile("sync_RenameFileinServer(). --> sSubFolder : " + sSubFolder, 0, DEBUG_LOG);
                WriteLogFile("sync_RenameFileinServer(). --> sFileName : " + sFileName, 0, DEBUG_LOG);
            }

            try
            {
                // When the client is connected, the rename runs at once and the method returns
                // without reconnecting.
                if (ftpClnt.Connected == true)
                { ftpClnt.Rename(AppendFS(sFTPDirectory, sSubFolder) + sFileName, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName); return true; }
                else
                {
                    // On a dropped connection, exactly one reconnect is attempted; on failure the
                    // fixed message is stored and nothing is renamed.
                    if (ConnectHSFTP() == true)
                    {
                        ftpClnt.Rename(AppendFS(sFTPDirectory, sSubFolder) + sFileName, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
                        return true;
                    }
                    else
                    {
                        sync_Errormsg = "Unable to connect ftp server."; return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from Rename or ConnectHSFTP ends here, so callers see only false
                // plus the message in sync_Errormsg.
                string sMsg = ex.Message; sync_Errormsg = sMsg;
                WriteLogFile("Excp(sync_RenameFileinServer()). -- Ex : " + sMsg, 0, DEBUG_LOG);
                WriteLogFile("sync_RenameFileinServer(). --> sSubFolder : " + sSubFolder, 0, DEBUG_LOG);
                WriteLogFile("sync_RenameFileinServer(). --> sFileName : " + sFileName, 0, DEBUG_LOG);
                WriteLogFile("sync_RenameFileinServer(). --> sFileName : " + sDestFileName, 0, DEBUG_LOG);
                return false;
            }
        }

        /// <summary>
        /// Uploads sFile to AppendFS(sFTPDirectory, sSubFolder) + sDestFileName and reports success
        /// only when the transfer finished and the remote length matches lngTraPrepSize. There is
        /// no await inside, so the whole upload runs on the caller's thread before the returned
        /// task completes. A disconnected client gets one reconnect through ConnectHSFTP. Every
        /// exception path returns false.
        /// </summary>
        public async Task<bool> TC_TransferFiletoServer_SendDB_Async(string sFile, string sSubFolder, string sDestFileName, int Throttle,
            int Timeout, string sOrgFilename, long lngTraPrepSize)
        {
            bool bStatus = false;
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling TC_TransferFiletoServer_SendDB_Async().", 0, DEBUG_LOG);
                WriteLogFile("TC_TransferFiletoServer_SendDB_Async(). --> Restart Supported : " + bRestartSupported, 0, DEBUG_LOG);
            }
            // A missing local file is only logged; the method still goes on to Put, and the
            // failure from there is caught below.
            if (!File.Exists(sFile))
            {
                WriteLogFile("File Not Exists - " + sFile, 0, BACKUP_LOG);
                WriteLogFile("File Not Exists - " + sFile, 0, DEBUG_LOG);
            }
            else
            {
                if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Catalog")
                    WriteLogFile("File Exists - " + sFile, 0, DEBUG_LOG);
            }
            // Cancellation is checked once before the transfer; an upload already in progress is
            // not stopped here.
            if (BackupProgressStatus == "Cancel")
            { return false; }
            try
            {
                // The three handlers are added after DetachFtpHandlers so they do not stack up
                // across repeated calls, provided that method removes these same handlers; a
                // failure here is ignored and the upload still proceeds.
                DetachFtpHandlers();
                ftpClnt.Progress += new FtpProgressEventHandler(this.ftpClient_Progress);
                ftpClnt.Trace += new SegmentEventHandler(this.ftpClnt_Trace);
                ftpClnt.ConnectedChanged += new EventHandler(this.ftpClnt_ConnectedChanged);
            }
            catch (Exception exx)
            {
                System.Exception ex = exx;
            }

            try
            {
                if (ftpClnt.Connected == true)
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Ftp connected.", 0, DEBUG_LOG);
                    }

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("TC_TransferFiletoServer_SendDB_Async step 1.", 0, DEBUG_LOG);
                        WriteLogFile("TC_TransferFiletoServer_SendDB_Async(). --> sFile : " + sFile, 0, DEBUG_LOG);
                        WriteLogFile("TC_TransferFiletoServer_SendDB_Async(). --> sSubFolder : " + sSubFolder, 0, DEBUG_LOG);
                        WriteLogFile("TC_TransferFiletoServer_SendDB_Async(). --> sDestFileName : " + sDestFileName, 0, DEBUG_LOG);
                        WriteLogFile("TC_TransferFiletoServer_SendDB_Async(). --> bUsePassive : " + bUsePassive, 0, DEBUG_LOG);
                    }
                    // Restart is set to true before each Put, on this path and after a reconnect.
                    ftpClnt.Restart = true;

                    // A Throttle of zero or less leaves MaxTransferRate at whatever value an
                    // earlier call set.
                    if (Throttle > 0)
                    {
                        ftpClnt.MaxTransferRate = Throttle;
                    }

                    FtpFile ffile;
                    ffile = ftpClnt.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);

                    // Both checks must pass: for example, a file prepared at 1,048,576 bytes whose
                    // finished remote copy reports 1,000,000 bytes returns false.
                    if (ffile.Status == FtpFileStatus.Finished)
                    {
                        if (ffile.Length == lngTraPrepSize)
                            return true;
                        else
                            return false;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    // This branch mirrors the connected path after one reconnect, with its own
                    // catch so a failure here is logged with the file name.
                    WriteLogFile("TC_TransferFiletoServer_SendDB_Async(). --> Ftp is disconnected.", 0, DEBUG_LOG);
                    WriteLogFile("TC_TransferFiletoServer_SendDB_Async(). --> Trying to reconnect ftp.", 0, DEBUG_LOG);
                    if (ConnectHSFTP() == true)
                    {
                        WriteLogFile("TC_TransferFiletoServer_SendDB_Async(). --> Ftp is re-connected.", 0, DEBUG_LOG);

                        try
                        {
                            ftpClnt.Restart = true;

                            if (Throttle > 0)
                            { ftpClnt.MaxTransferRate = Throttle; }

                            FtpFile ffile;
                            ffile = ftpClnt.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);

                            if (ffile.Status == FtpFileStatus.Finished)
                            {
                                if (ffile.Length == lngTraPrepSize) return true; else return false;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        catch (Exception exx)
                        {
                            System.Exception ex = exx;
                            WriteLogFile("Excp(TC_TransferFiletoServer_SendDB_Async()).. Ex -- " + ex.Message.ToString(), 0, DEBUG_LOG);
                            WriteLogFile("TC_TransferFiletoServer_SendDB_Async(). File : " + sFile.ToString(), 0, DEBUG_LOG);
                            return false;
                        }
                    }
                    else
                    {
                        WriteLogFile("TC_TransferFiletoServer_SendDB_Async(). --> Re-try failed.", 0, DEBUG_LOG);
                        WriteLogFile("TC_TransferFiletoServer_SendDB_Async(). File : " + sFile.ToString(), 0, DEBUG_LOG);
                        return false;
                    }
                }

            }
            catch (Exception exx)
            {
                System.Exception ex = exx;

                // The exception text decides the follow-up: a data-connection reply message is
                // ignored, a PASV failure sends a raw PASV command, a lost or failed connection
                // calls Logout, and anything else is only logged when tracing is on.
                if (ex.Message.ToString().Contains("150 Opening Binary mode data connection"))
                {
                }
                else if (ex.Message.ToString().Contains("Request: PASV"))
                {
                    // The reply from the PASV command is not examined; the method still returns
                    // false below.
                    string strFTPReply = ftpClnt.SendCommand("PASV");
                }
                else if (ex.Message.ToString().Contains("Control connection unexpectedly closed"))
                {
                    // Logout() is called when the control connection closed unexpectedly, and in
                    // the next branch when the connection attempt failed.
                    Logout();
                }
                else if (ex.Message.ToString().Contains("A connection attempt failed"))
                {
                    Logout();
                }
                else
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Excp(TC_TransferFiletoServer_SendDB_Async()). Ex -- " + ex.Message.ToString(), 0, DEBUG_LOG);
                        WriteLogFile("TC_TransferFiletoServer_SendDB_Async(). --> sFile : " + sFile, 0, DEBUG_LOG);
                        WriteLogFile("TC_TransferFiletoServer_SendDB_Async(). --> sSubFolder : " + sSubFolder, 0, DEBUG_LOG);
                        WriteLogFile("TC_TransferFiletoServer_SendDB_Async(). --> sDestFileName : " + sDestFileName, 0, DEBUG_LOG);
                    }
                }
                // Both outcomes are false, since bStatus is never set to true.
                if (BackupProgressStatus == "Cancel")
                { return false; }
                else
                {
                    return bStatus;
                }
            }
        }

        /// <summary>
        /// Static switch; because it is shared, turning it on affects every instance until it is
        /// set back.
        /// </summary>
        public static bool IsDropboxTransfer
        {
            set { bIsDropboxTransfer = value; }
            get { return bIsDropboxTransfer; }
        }

        public static string Dropbox_AccessKey
        {
            get { return sDropbox_AccessKey; }
            set { sDropbox_AccessKey = value; }
        }

        public static string Dropbox_SecretKey
        {
            get { return sDropbox_SecretKey; }
            set { sDropbox_SecretKey = value; }
        }

        public static string Dropbox_RedirectUri
        {
            get { return sDropbox_RedirectUri; }
            set { sDropbox_RedirectUri = value; }
        }

        public static string Dropbox_RefreshToken
        {
            get { return sDropbox_RefreshToken; }
            set { sDropbox_RefreshToken = value; }
        }

        public static string Dropbox_AccessToken
        {
            get { return sDropbox_AccessToken; }
            set { sDropbox_AccessToken = value; }
        }

        public static int Dropbox_ChunkSize
        {
            get { return iDropbox_ChunkSize; }
            set { iDropbox_ChunkSize = value; }
        }

        public static int Dropbox_Timeout
        {
            get { return iDropbox_Timeout; }
            set { iDropbox_Timeout = value; }
        }

        public static int Dropbox_RetryCount
        {
            get { return iDropbox_RetryCount; }
            set { iDropbox_RetryCount = value; }
        }

        public bool IsReverseSplit
        {
            get { return bIsReverseSplit; }
            set { bIsReverseSplit = value; }
        }

        public string SQLBTempConnString
        {
            get { return sSQLBTempConnString; }
            set { sSQLBTempConnString = value; }
        }
        public string ActiveSQLTempDBConnString
        {
            get { return sActiveSQLTempDBConnString; }
            set { sActiveSQLTempDBConnString = value; }
        }

        public string SqlTempTableName
        {
            get { return _sqlTempTableName; }
            set { _sqlTempTableName = value; }

        }
        public string SqlTempDatabaseName
        {
            get { return _sqlTempDatabaseName; }
            set { _sqlTempDatabaseName = value; }

        }

        public static bool IsWasabiTransfer
        {
            set { bIsWasabiTransfer = value; }
            get { return bIsWasabiTransfer; }
        }

        public static bool IsS3Transfer
        {
            set { bIsS3Transfer = value; }
            get { return bIsS3Transfer; }
        }

        public static string rbAWSRegionEndpoint
        {
            get
            {
                return sAWSRegionEndpoint;
            }
            set
            {
                sAWSRegionEndpoint = value;
            }
        }

        public static string rbAWSAccessKey
        {
            get
            {
                return sAWSAccessKey;
            }
            set
            {
                sAWSAccessKey = value;
            }
        }

        public static string rbAWSSecretKey
        {
            get
            {
                return sAWSSecretKey;
            }
            set
            {
                sAWSSecretKey = value;
            }
        }

        public static string rbAWSBucketName
        {
            get
            {
                return sAWSBucketName;
            }
            set
            {
                sAWSBucketName = value;
            }
        }

        public static string FtpUsernName
        {
            set { sFtpUsernName = value; }
            get { return sFtpUsernName; }
        }

        public static bool IsGoogleDriveTransfer
        {
            set { bIsGoogleDriveTransfer = value; }
            get { return bIsGoogleDriveTransfer; }
        }

        public static string GoogleDriveJasonName
        {
            get
            {
                return sGoogleDriveJasonName;
            }
            set
            {
                sGoogleDriveJasonName = value;
            }
        }

        public static string GoogleDriveRootFolderID
        {
            get
            {
                return sGoogleDriveRootFolderID;
            }
            set
            {
                sGoogleDriveRootFolderID = value;
            }
        }

        public static bool IsOneDriveTransfer
        {
            set { bIsOneDriveTransfer = value; }
            get { return bIsOneDriveTransfer; }
        }

        public static string GoogleDriveFileID
        {
            get
            {
                return sGoogleDriveFileID;
            }
            set
            {
                sGoogleDriveFileID = value;
            }
        }

        public static string OneDriveFileID
        {
            get
            {
                return sOneDriveFileID;
            }
            set
            {
                sOneDriveFileID = value;
            }
        }

        public Int64 BBCatID
        {
            get
            {
                return iBBCatID;
            }
            set
            {
                iBBCatID = value;
            }
        }

        public string BBExtension
        {
            get
            {
                return sBBExtension;
            }
            set
            {
                sBBExtension = value;
            }
        }

        public bool IsSPInsert
        {
            set { bIsSPInsert = value; }
            get { return bIsSPInsert; }
        }

        #region -- Log File Method--
        /// <summary>
        /// Appends one time-stamped line to the backup log or the debug log. The message is written
        /// only when LogLevel is at least nLevel and strVersion is non-empty. Each call opens the
        /// file for appending in UTF-8, writes, closes it and then runs Split_Logfile on the same
        /// path. Any exception, such as a locked or missing log path, is swallowed, so logging
        /// never breaks the caller.
        /// </summary>
        public static void WriteLogFile(string strmessage, int nLevel, int LogType)
        {
            try
            {
                DateTime LT;

                LT = DateTime.Now;
                // With LogLevel 0, a message sent at level 0 is written and one sent at level 1 is
                // skipped; raising LogLevel lets higher-level messages through.
                if (intLogLevel >= nLevel)
                { }
                else
                { return; }
                if (string.IsNullOrEmpty(strVersion))
                { return; }
                // The backup-log line starts with a space and has no version; the debug-log line
                // carries strVersion and a " : T : " marker before the message.
                string strBLog = (" " + LT.ToShortDateString() + " " + LT.ToLongTimeString() + " " + strmessage);
                string strTLog = (LT.ToShortDateString() + " " + LT.ToLongTimeString() + " " + strVersion + " : T : " + strmessage);
                if (LogType == BACKUP_LOG)
                {
                    // The writer is opened and closed on every call, so no file handle stays open
                    // between messages.
                    StreamWriter outBLog = new StreamWriter(strBackupLog, true, System.Text.Encoding.UTF8);
                    outBLog.WriteLine(strBLog);
                    outBLog.Close();
                    Split_Logfile(strBackupLog);
                }
                else if (LogType == DEBUG_LOG)
                {
                    StreamWriter outTLog = new StreamWriter(strLog, true, System.Text.Encoding.UTF8);
                    outTLog.WriteLine(strTLog);
                    outTLog.Close();
                    Split_Logfile(strLog);
                }
            }
            catch (Exception errMes)
            { }
            finally
            { }
        }

        /// <summary>
        /// Shorthand for a level-0 debug-log message, which is written whenever strVersion is set,
        /// since LogLevel is at least 0 unless set negative.
        /// </summary>
        public static void WriteLogFile(string strmessage)
        {
            WriteLogFile(strmessage, 0, DEBUG_LOG);
        }

        /// <summary>
        /// Debug-log message at the given level; it is filtered against LogLevel the same way as
        /// the main overload.
        /// </summary>
        public static void WriteLogFile(string strmessage, int nLevel)
        {
            WriteLogFile(strmessage, nLevel, DEBUG_LOG);
        }

        #endregion

        #region - Misc Utility Methds -
        /// <summary>
        /// Returns the path with exactly one trailing backslash added when it is missing; an
        /// existing trailing backslash is kept as is.
        /// </summary>
        static string AppendBS(string strA)
        {
            string strReturned = "";
            //Let's append it only if it is not found.
            if (strA.EndsWith(@"\"))
                strReturned = strA;
            else
                strReturned = strA + @"\";

            return strReturned;

        }
        /// <summary>
        /// Turns every forward slash into a backslash, for example "/dir/sub" into "\dir\sub".
        /// </summary>
        static string ReverseFS(string strA)
        {
            return strA.Replace("/", @"\");
        }
        /// <summary>
        /// Joins a remote base folder and a subfolder into a path that always ends with "/", ready
        /// for a file name to be appended. For example, ("/root", "/sub") gives "/root/sub/" and
        /// ("/root/", "") gives "/root/". Only one leading slash of sSub is removed.
        /// </summary>
        static string AppendFS(string strA, string sSub)
        {
            string strReturned = "";
            //Let's append it only if it is not found.
            if (strA.EndsWith("/"))
                strReturned = strA;
            else
                strReturned = strA + "/";

            // An empty subfolder adds nothing, so the result is just the base with its trailing
            // slash.
            if (sSub != "")
            {
                if (sSub.StartsWith("/"))
                    strReturned += sSub.Substring(1, sSub.Length - 1);
                else
                    strReturned += sSub;

                if (!sSub.EndsWith("/"))
                    strReturned += "/";
            }
            return strReturned;
        }
        /// <summary>
        /// Returns the part after the last backslash. For "C:\a\b.txt": a backslash is found at 2,
        /// then at 4, so nStart becomes 5 and "b.txt" is returned. An input with no backslash is
        /// returned whole.
        /// </summary>
        static string FileNameOnly(string sIn)
        {
            Int32 nPos;
            Int32 nStart = 0;
            string sItem = "";

            // The search starts at index 1, so a backslash at index 0 is never treated as a
            // separator.
            nPos = 1;
            if (sIn.Length > 0)
            {
                while (nPos > 0)
                {
                    nPos = sIn.IndexOf(@"\", nPos);
                    if (nPos > 0)
                    {
                        nPos++;
                        nStart = nPos;
                    }
                }
            }
            if (nStart > 0)
                sItem = sIn.Substring(nStart, sIn.Length - nStart);
            else
                sItem = sIn;

            return sItem;
        }
        /// <summary>
        /// Same scan as FileNameOnly but on "/": "/dir/sub/file.bak" returns "file.bak", because
        /// the leading slash at index 0 is skipped and the last one ends at index 8.
        /// </summary>
        static string FileNameOnlyFS(string sIn)
        {
            Int32 nPos;
            Int32 nStart = 0;
            string sItem = "";

            nPos = 1;
            if (sIn.Length > 0)
            {
                while (nPos > 0)
                {
                    nPos = sIn.IndexOf(@"/", nPos);
                    if (nPos > 0)
                    {
                        nPos++;
                        nStart = nPos;
                    }
                }
            }
            if (nStart > 0)
                sItem = sIn.Substring(nStart, sIn.Length - nStart);
            else
                sItem = sIn;

            return sItem;
        }
        /// <summary>
        /// Returns everything up to and including the last backslash: "C:\a\b.txt" gives "C:\a\".
        /// With no backslash after index 0, the input is returned unchanged.
        /// </summary>
        static string FilePath(string sIn)
        {
            Int32 nPos;
            Int32 nStart = 0;
            string sItem = "";

            nPos = 1;

            while (nPos > 0)
            {
                nPos = sIn.IndexOf(@"\", nPos);
                if (nPos > 0)
                {
                    nPos++;
                    nStart = nPos;
                }
            }
            if (nStart > 0)
                sItem = sIn.Substring(0, nStart);
            else
                sItem = sIn;

            return sItem;
        }
        /// <summary>
        /// Drops the extension from the last dot onward: "a.b.txt" gives "a.b". The loop stops at
        /// index 1, so a name such as ".cfg" whose only dot is at index 0 is returned unchanged.
        /// </summary>
        static string OnlyFileName(string sIn)
        {
            int Pos; string sOfn = "";

            sOfn = sIn;

            for (Pos = (sOfn.Length - 1); Pos >= 1; Pos--)
            {
                if (sOfn.Substring(Pos, 1) == ".")
                {
                    sOfn = sOfn.Substring(0, Pos);
                    break;
                }
            }

            return sOfn;
        }

        /// <summary>
        /// Returns the text between the first character and the last "/", without either:
        /// "/dir/sub/file" gives "dir/sub", because the last slash is at index 8 and Substring(1,
        /// 7) is taken. It returns "" when the only slash, if any, is at index 0.
        /// </summary>
        private static string GetFilePathFS(string strIn)
        {
            int iPos;
            string strFilePath = "";

            for (iPos = (strIn.Length - 1); iPos > 0; iPos--)
            {
                if (strIn.Substring(iPos, 1) == "/")
                {
                    strFilePath = strIn.Substring(1, iPos - 1); break;
                }
            }

            return strFilePath;
        }

        /// <summary>
        /// Returns the three characters just before the last dot, not the extension after it:
        /// "nameXYZ.dat" gives "XYZ". It returns "" for null, empty or dot-free input.
        /// </summary>
        static string extFromNewFileName(string sIn)
        {
            Int64 Pos; string sOfn = "";

            if (!String.IsNullOrEmpty(sIn) && sIn != null)
            {
                Pos = sIn.LastIndexOf('.');
                if (Pos >= 0)
                {
                    sOfn = sIn.Substring((int)Pos - 3, 3);
                }
            }

            return sOfn;
        }

        /// <summary>
        /// Reads a timestamp from the twelve characters just before the last dot, laid out as
        /// yyyyMMddHHmm, and parses it with the invariant culture. When there is no dot, or when
        /// parsing fails, it returns the fixed default set at the top.
        /// </summary>
        static DateTime timeStampfromFilename(string sIn)
        {
            Int64 Pos; string sOfn = ""; string ssOfn = "";

            DateTime dtSignedDateTime = Convert.ToDateTime("1/1/2000 1:00:00 PM");

            if (!String.IsNullOrEmpty(sIn) && sIn != null)
            {
                Pos = sIn.LastIndexOf('.');
                if (Pos >= 0)
                {
                    // Offsets are counted back from the dot: year at -12, month at -8, day at -6,
                    // hour at -4 and minute at -2, two characters each except the four-digit year.
                    sOfn = sIn.Substring((int)Pos - 8, 2) + "/" //MM
                            + sIn.Substring((int)Pos - 6, 2) + "/" //dd
                            + sIn.Substring((int)Pos - 12, 4); //yyyy

                    ssOfn = sIn.Substring((int)Pos - 4, 2) + ":" //HH
                            + sIn.Substring((int)Pos - 2, 2); //mm

                    try
                    {
                        dtSignedDateTime = Convert.ToDateTime(sOfn + " " + ssOfn, CultureInfo.InvariantCulture);
                    }
                    catch (Exception ex)
                    {
                        dtSignedDateTime = Convert.ToDateTime("1/1/2000 1:00:00 PM");
                    }
                }
            }

            return dtSignedDateTime;
        }

        /// <summary>
        /// Hides the password before a connection string is logged. It matches only the ";pwd="
        /// form that SQLDB_Open builds, and returns the input unchanged when either argument is
        /// null or empty.
        /// </summary>
        static string MaskPassword(string sConnString, string sPassword)
        {
            if (String.IsNullOrEmpty(sConnString) || String.IsNullOrEmpty(sPassword))
                return sConnString;

            return sConnString.Replace(";pwd=" + sPassword, ";pwd=*****");
        }
        #endregion


        #region - Log Methods -

        #region - Log Variables -
        static string LogFile
        {
            get { return strLog; }
            set { strLog = value; }
        }

        /// <summary>
        /// The backing field is static, so setting LogLevel on any instance changes the filter for
        /// all instances.
        /// </summary>
        public int LogLevel
        {
            get { return intLogLevel; }
            set { intLogLevel = value; }
        }
        #endregion
        
        public string Trans_DBError
        {
            get { return sTrans_DBError; }
            set { sTrans_DBError = value; }
        }
        #endregion

        #region - Methods to manage the Database -

        /// <summary>
        /// Builds a SQL Server connection string and opens DB_SQL_Connection with it. Windows
        /// authentication is used unless both a user name and a password are given, in which case
        /// SQL authentication replaces it. Conn_Timeout is appended as is to either form. An
        /// already open connection is closed first. Returns true when open, false after logging on
        /// a SqlException; other exception types are not caught here.
        /// </summary>
        private bool SQLDB_Open(string DB_Error_String, string strDBName, string strSerName, string strUserName, string strPassword)
        {
            try
            {
                //Windows Authentication
                gSQLConnectionString = "Server=" + strSerName + ";Integrated security=SSPI;database=" + strDBName + Conn_Timeout;

                //SQL Authentication
                if (!String.IsNullOrEmpty(strUserName) && !String.IsNullOrEmpty(strPassword))
                    gSQLConnectionString = "Server=" + strSerName + ";database=" + strDBName + ";uid=" + strUserName + ";pwd=" + strPassword + ";Trusted_Connection=False" + Conn_Timeout;


                // The string is also kept in gSQLConnectionString, which is what the later logging
                // masks and prints.
                DB_SQL_Connection.ConnectionString = gSQLConnectionString;

                // The database-name test ignores case, so "RBBackup" also stores the string for
                // the temp database.
                if ((strDBName.ToLower() == "rbbackup"))
                {
                    if (IsSQLTempDatabase == true)
                        SQLBTempConnString = gSQLConnectionString;
                }
                
                if (strNpLog == "True" || strNpLog == "Trans")
                { WriteLogFile("gSQLConnectionString : " + MaskPassword(gSQLConnectionString, strPassword), 0, DEBUG_LOG); }

                // Reopening goes through SQLDB_Close, which also disposes the connection before it
                // is used again below.
                if (DB_SQL_Connection.State == ConnectionState.Open)
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    { WriteLogFile("State Opened.", 0, DEBUG_LOG); }
                    SQLDB_Close();
                    if (strNpLog == "True" || strNpLog == "Trans")
                    { WriteLogFile("State Closed.", 0, DEBUG_LOG); }
                }

                // The connection string is assigned again after the close above, just before Open.
                DB_SQL_Connection.ConnectionString = gSQLConnectionString;
                DB_SQL_Connection.Open();
                if (strNpLog == "True" || strNpLog == "Trans")
                { WriteLogFile("State Opened.", 0, DEBUG_LOG); }
                return true;

            }
            catch (SqlException exx)
            {
                // Every error in the SqlException is gathered with its index into one text, while
                // the log records only the top-level message and the masked connection string.
                SqlException ex = exx;
                int iSqlError = 0;
                string s_Sql_State = "";
                for (iSqlError = 0; iSqlError < ex.Errors.Count; iSqlError++)
                {
                    s_Sql_State = s_Sql_State + "Index #" + iSqlError + "\\nSQLException: " + ex.Errors[iSqlError].ToString() + "\\n";
                }

                DB_Error_String = s_Sql_State;
                string strErrLogMsg = "Excp(SQLDB_Open()). Ex. : " + ex.Message.ToString();
                WriteLogFile(strErrLogMsg, 0, DEBUG_LOG);
                WriteLogFile("SQLDB_Open() --> SQLConnectionString : " + MaskPassword(gSQLConnectionString, strPassword), 0, DEBUG_LOG);
                return false;
            }
        }

        /// <summary>
        /// Closes and then disposes DB_SQL_Connection; a failure is logged and not rethrown.
        /// </summary>
        private void SQLDB_Close()
        {
            try
            {
                DB_SQL_Connection.Close();
                DB_SQL_Connection.Dispose();

            }
            catch (Exception ex)
            {
                string strErrLogMsg = "Excp(SQLDB_Close()). Ex. : " + ex.Message.ToString();
                WriteLogFile(strErrLogMsg, 0, DEBUG_LOG);
            }
        }

        /// <summary>
        /// Starts a ReadCommitted transaction on the open connection and keeps it in
        /// mySQLtransaction. It must follow a successful SQLDB_Open. On failure the error is only
        /// logged and the field keeps its previous value.
        /// </summary>
        private void SQLDB_Begin_Transaction()
        {
            try
            {
                mySQLtransaction = DB_SQL_Connection.BeginTransaction(IsolationLevel.ReadCommitted);
            }
            catch (Exception ex)
            {
                string strErrLogMsg = "Excp(SQLDB_Begin_Transaction()). Ex. : " + ex.Message.ToString();
                WriteLogFile(strErrLogMsg, 0, DEBUG_LOG);
            }
        }

        /// <summary>
        /// A failed commit is logged and rethrown, so callers do not take it for success.
        /// </summary>
        private void SQLDB_Commit()
        {
            try
            {
                mySQLtransaction.Commit();
            }
            catch (Exception ex)
            {
                string strErrLogMsg = "Excp(SQLDB_Commit()). Ex. : " + ex.Message.ToString();
                WriteLogFile(strErrLogMsg, 0, DEBUG_LOG);
                throw;
            }
        }

        /// <summary>
        /// Rolls back mySQLtransaction; unlike SQLDB_Commit, a failure here is logged and not
        /// rethrown.
        /// </summary>
        private void SQLDB_RollBack()
        {
            try
            {
                mySQLtransaction.Rollback();
            }
            catch (Exception ex)
            {
                string strErrLogMsg = "Excp(SQLDB_RollBack()). Ex. : " + ex.Message.ToString();
                WriteLogFile(strErrLogMsg, 0, DEBUG_LOG);
            }
        }

        /// <summary>
        /// Runs DB_SP_Name as SQL text inside mySQLtransaction with the first DB_Total_Parameters
        /// entries of DB_Param_Array. Returns the row count from ExecuteNonQuery, or -1 after
        /// logging a SqlException; other exception types propagate.
        /// </summary>
        private Int32 SQLDB_Execute_Non_Query(string DB_SP_Name, Int32 DB_Total_Parameters, string DB_Error_String, SqlParameter[] DB_Param_Array)
        {
            Int32 iCnt = 0;
            Int32 iResult = 0;

            System.Data.SqlClient.SqlCommand sqlSQLNQueryCommand = new System.Data.SqlClient.SqlCommand();
            sqlSQLNQueryCommand.Connection = DB_SQL_Connection;
            sqlSQLNQueryCommand.CommandTimeout = intCommandTimeOut;
            // SqlClient rejects a command on a connection with a pending local transaction unless
            // the command carries that transaction, so this is the helper to use between
            // SQLDB_Begin_Transaction and commit or rollback.
            sqlSQLNQueryCommand.Transaction = mySQLtransaction;
            sqlSQLNQueryCommand.CommandType = System.Data.CommandType.Text;
            sqlSQLNQueryCommand.CommandText = DB_SP_Name;

            sqlSQLNQueryCommand.Parameters.Clear();

            // Only the first DB_Total_Parameters entries are added, so the array may be longer
            // than the count but not shorter.
            if (DB_Total_Parameters > 0)
            {
                for (iCnt = 0; iCnt < DB_Total_Parameters; iCnt++)
                { sqlSQLNQueryCommand.Parameters.Add(DB_Param_Array[iCnt]); }
            }

            try
            {
                // For statements run with NOCOUNT on, ExecuteNonQuery returns -1, the same value
                // this method uses for a failure.
                iResult = sqlSQLNQueryCommand.ExecuteNonQuery();
                sqlSQLNQueryCommand.Dispose();

                DB_Error_String = "";

                return iResult;
            }
            catch (SqlException exx)
            {
                SqlException ex = exx;
                int iSqlError = 0;
                string s_Sql_State = "";

                for (iSqlError = 0; iSqlError < ex.Errors.Count; iSqlError++)
                {
                    s_Sql_State = s_Sql_State + "Index #" + iSqlError + "\\nSQLException: " + ex.Errors[iSqlError].ToString() + "\\n";
                }

                DB_Error_String = s_Sql_State;

                iResult = -1;

                string strErrLogMsg = "Excp(DB_Execute_Non_Query()). Ex. : " + ex.Message.ToString();
                WriteLogFile(strErrLogMsg, 0, DEBUG_LOG);

                return iResult;
            }
            finally
            { sqlSQLNQueryCommand.Dispose(); }
        }

        /// <summary>
        /// Runs DB_SP_Name as SQL text and returns the first column of the first row as a string.
        /// No transaction is attached, so call it only when none is pending on DB_SQL_Connection. A
        /// SqlException is logged and returns the literal "Error".
        /// </summary>
        private string SQLDB_Execute_Query_Scalar(string DB_SP_Name, Int32 DB_Total_Parameters, string DB_Error_String, SqlParameter[] DB_Param_Array)
        {
            System.Data.SqlClient.SqlCommand sqlSQLScalarCommand = new System.Data.SqlClient.SqlCommand();
            string sResult = "";

            try
            {
                Int32 iCnt = 0;

                sqlSQLScalarCommand.Connection = DB_SQL_Connection; sqlSQLScalarCommand.CommandTimeout = intCommandTimeOut;
                sqlSQLScalarCommand.CommandType = System.Data.CommandType.Text;
                sqlSQLScalarCommand.CommandText = DB_SP_Name;

                if (DB_Total_Parameters > 0)
                {
                    for (iCnt = 0; iCnt < DB_Total_Parameters; iCnt++)
                    { sqlSQLScalarCommand.Parameters.Add(DB_Param_Array[iCnt]); }
                }

                // ToString turns a DBNull result into an empty string.
                sResult = sqlSQLScalarCommand.ExecuteScalar().ToString();

                DB_Error_String = "";

                return sResult;
            }
            catch (SqlException exx)
            {
                SqlException ex = exx;
                int iSqlError = 0;
                string s_Sql_State = "";

                for (iSqlError = 0; iSqlError < ex.Errors.Count; iSqlError++)
                {
                    s_Sql_State = s_Sql_State + "Index #" + iSqlError + "\\nSQLException: " + ex.Errors[iSqlError].ToString() + "\\n";
                }

                // Callers tell a failure apart from a value by comparing the result with "Error".
                sResult = "Error";
                DB_Error_String = s_Sql_State;

                string strErrLogMsg = "Excp(DB_Execute_Query_Scalar()). Ex. : " + ex.Message.ToString();
                WriteLogFile(strErrLogMsg, 0, DEBUG_LOG);

                return sResult;

            }
            finally
            { sqlSQLScalarCommand.Dispose(); }



        }

        /// <summary>
        /// Same as SQLDB_Execute_Non_Query, but without a transaction and with special logging for
        /// error 547; call it only when no transaction is pending on the connection.
        /// </summary>
        private Int32 SQLDB_Execute_Non_Query_Delete(string DB_SP_Name, Int32 DB_Total_Parameters, string DB_Error_String, SqlParameter[] DB_Param_Array)
        {
            Int32 iCnt = 0;
            Int32 iResult = 0;

            System.Data.SqlClient.SqlCommand sqlSQLNQueryCommand = new System.Data.SqlClient.SqlCommand();

            sqlSQLNQueryCommand.Connection = DB_SQL_Connection; sqlSQLNQueryCommand.CommandTimeout = intCommandTimeOut;
            sqlSQLNQueryCommand.CommandType = System.Data.CommandType.Text;
            sqlSQLNQueryCommand.CommandText = DB_SP_Name;

            if (DB_Total_Parameters > 0)
            {
                for (iCnt = 0; iCnt < DB_Total_Parameters; iCnt++)
                { sqlSQLNQueryCommand.Parameters.Add(DB_Param_Array[iCnt]); }
            }

            try
            {
                iResult = sqlSQLNQueryCommand.ExecuteNonQuery();
                sqlSQLNQueryCommand.Dispose();

                DB_Error_String = "";

                return iResult;
            }
            catch (SqlException exx)
            {
                SqlException ex = exx;
                int iSqlError = 0;
                string s_Sql_State = "";

                for (iSqlError = 0; iSqlError < ex.Errors.Count; iSqlError++)
                {
                    s_Sql_State = s_Sql_State + "Index #" + iSqlError + "\\nSQLException: " + ex.Errors[iSqlError].ToString() + "\\n";
                }

                DB_Error_String = s_Sql_State;

                // The return value is -1 on every SqlException; the 547 check below changes only
                // the text written to the log.
                iResult = -1;

                if (ex.Number == 547)//foreign key constraint violation of a table, may be child record
                {
                    string strErrLogMsg = "Excp(DB_Execute_Non_Query_Delete()). Ex. : Cannot delete this record." + Environment.NewLine + " First remove dependencies...";
                    WriteLogFile(strErrLogMsg, 0, DEBUG_LOG);
                    return iResult;
                }
                else
                {
                    string strErrLogMsg = "Excp(DB_Execute_Non_Query_Delete()). Ex. : " + ex.Message.ToString();
                    WriteLogFile(strErrLogMsg, 0, DEBUG_LOG);
                    return iResult;
                }
            }
            finally
            { sqlSQLNQueryCommand.Dispose(); }
        }

        /// <summary>
        /// Runs DB_SP_Name as a stored procedure and returns an open SqlDataReader, or null after
        /// logging a SqlException. The caller owns the reader and must close it before running
        /// another command on DB_SQL_Connection; disposing the command in finally leaves the reader
        /// open.
        /// </summary>
        private System.Data.SqlClient.SqlDataReader SQLDB_Execute_Query_Reader(string DB_SP_Name, Int32 DB_Total_Parameters, string DB_Error_String, SqlParameter[] DB_Param_Array)
        {
            System.Data.SqlClient.SqlCommand sqlSQLReaderCommand = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader sqlSQLReader = null;

            try
            {
                Int32 iCnt = 0;

                sqlSQLReaderCommand.Connection = DB_SQL_Connection; sqlSQLReaderCommand.CommandTimeout = intCommandTimeOut;
                // Unlike the other helpers, which send SQL text, this one treats DB_SP_Name as the
                // name of a stored procedure.
                sqlSQLReaderCommand.CommandType = System.Data.CommandType.StoredProcedure;
                sqlSQLReaderCommand.CommandText = DB_SP_Name;

                if (DB_Total_Parameters > 0)
                {
                    for (iCnt = 0; iCnt < DB_Total_Parameters; iCnt++)
                    { sqlSQLReaderCommand.Parameters.Add(DB_Param_Array[iCnt]); }
                }

                sqlSQLReader = sqlSQLReaderCommand.ExecuteReader(System.Data.CommandBehavior.Default);
                DB_Error_String = "";

                return (sqlSQLReader);
            }
            catch (SqlException exx)
            {
                SqlException ex = exx;
                int iSqlError = 0;
                string s_Sql_State = "";

                for (iSqlError = 0; iSqlError < ex.Errors.Count; iSqlError++)
                {
                    s_Sql_State = s_Sql_State + "Index #" + iSqlError + "\\nError: " + ex.Errors[iSqlError].ToString() + "\\n";
                }

                sqlSQLReader = null;

                DB_Error_String = s_Sql_State;

                string strErrLogMsg = "Excp(DB_Execute_Query_Reader()). Ex. : " + DB_Error_String.ToString();
                WriteLogFile(strErrLogMsg, 0, DEBUG_LOG);

                return (sqlSQLReader);
            }
            finally
            { sqlSQLReaderCommand.Dispose(); }
        }

        /// <summary>
        /// Runs DB_SP_Name as SQL text and returns every result set filled into a new DataSet.
        /// There is no catch, so a SqlException reaches the caller. No transaction is attached, so
        /// call it only when none is pending on the connection.
        /// </summary>
        private System.Data.DataSet SQLDB_Execute_Dataset(string DB_SP_Name, Int32 DB_Total_Parameters, string DB_Error_String, SqlParameter[] DB_Param_Array)
        {
            System.Data.SqlClient.SqlCommand sqlSQLDSCommand = new System.Data.SqlClient.SqlCommand();
            int iCnt = 0;

            sqlSQLDSCommand.Connection = DB_SQL_Connection; sqlSQLDSCommand.CommandTimeout = intCommandTimeOut;
            sqlSQLDSCommand.CommandType = System.Data.CommandType.Text;
            sqlSQLDSCommand.CommandText = DB_SP_Name;
            if (DB_Total_Parameters > 0)
            {
                for (iCnt = 0; iCnt < DB_Total_Parameters; iCnt++)
                { sqlSQLDSCommand.Parameters.Add(DB_Param_Array[iCnt]); }
            }

            DB_Error_String = "";

            System.Data.SqlClient.SqlDataAdapter sqlSQLDSApdater = new System.Data.SqlClient.SqlDataAdapter(sqlSQLDSCommand);
            System.Data.DataSet sqlSQLDataSet = new System.Data.DataSet();
            // Fill opens DB_SQL_Connection itself when it is closed and closes it again
            // afterwards; an already open connection is left open.
            sqlSQLDSApdater.Fill(sqlSQLDataSet);

            return (sqlSQLDataSet);
        }
        #endregion

    }
}
