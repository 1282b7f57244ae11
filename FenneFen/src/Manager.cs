/*
 * Holds the process-wide state of a restore client in static properties over private static
 * fields, so forms and worker code share settings, selections, counters and flags by reading and
 * writing Manager directly instead of passing them around. Also provides string helpers for
 * backslash and forward-slash paths, a byte-count formatter and a parser that reads a time stamp
 * from a file name. Logging goes through the WriteLog overloads: each appends one line to the file
 * named by LogFile, falling back to a fixed path when none is set, and filters by LogLevel or by
 * DLog. After every write, WriteLog calls Split_Logfile, which renames the file to a numbered name
 * once it reaches a size limit, so the next write starts a new file. Because all of this state is
 * static, a value set during one restore stays in place for the rest of the process until some
 * caller resets it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Security.Cryptography;
using System.Globalization;

using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Xceed.Zip;
using Xceed.FileSystem;
using Delimon.Win32.IO;

using Microsoft.Win32;



namespace FenneFen
{
    /// <summary>
    /// Nearly every member is static, so callers use the class without an instance; only DestPath
    /// and the private connection, path and counter fields near it belong to a Manager object.
    /// </summary>
    public class Manager
    {
        /// <summary>
        /// Per-instance connection fields, one for each provider; each Manager object holds its
        /// own, unlike the static DBServer, DBName and ConnString settings shared by everyone.
        /// </summary>
        private System.Data.OleDb.OleDbConnection oleDB;
        private System.Data.SqlClient.SqlConnection sqlConn;
        
        /// <summary>
        /// Levels passed to WriteLog and compared with LogLevel; a message is written when its
        /// level is at or below the configured one.
        /// </summary>
        public enum Log_Level : int {
            /// <summary>
            /// Log_Standard is pinned to 0 and the rest follow by implicit increment, so
            /// Log_Detailed is 1, Log_Verbose 2 and Log_Trace 3; a Log_Trace message is written
            /// only when LogLevel is 3 or more.
            /// </summary>
            Log_Standard = 0,
            Log_Detailed,
            Log_Verbose,
            Log_Trace
        }
        /// <summary>
        /// The other level names the restore and delete code pass to WriteLog, on the same scale
        /// as Log_Level: errors and exceptions at Log_Standard, so they are written at any level.
        /// </summary>
        public enum LOGLEVEL : int { LOG_TERSE = Log_Level.Log_Standard, LOG_VERBOSE = Log_Level.Log_Verbose, LOG_ALL = Log_Level.Log_Trace }
        /// <summary>
        /// Error maps to 0, so a message logged with LogType.Error passes the level check whatever
        /// LogLevel is set to.
        /// </summary>
        public enum LogType : int { Error = Log_Level.Log_Standard }
        /// <summary>
        /// FullDebugView is 0, DetailedLog 1 and AlertAndCompleteLog 3; no Mode member takes the
        /// value 2.
        /// </summary>
        public enum Mode : int { FullDebugView = Log_Level.Log_Standard, DetailedLog = Log_Level.Log_Detailed, AlertAndCompleteLog = Log_Level.Log_Trace }
        // RBOut.dll
        [DllImport("advapi32.dll", EntryPoint = "LogonUserA")]
        public static extern int LogonUserA(String lpszUserName, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        /// <summary>
        /// Copies an existing logon token into a new impersonation token at the given level and
        /// writes it to hNewToken; a zero return means failure, and SetLastError lets
        /// Marshal.GetLastWin32Error report why.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "DuplicateToken", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern int DuplicateToken(IntPtr hToken, int impersonationLevel, ref IntPtr hNewToken);

        /// <summary>
        /// Ends any impersonation on the calling thread so it runs again under the process's own
        /// identity.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RevertToSelf", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool RevertToSelf();

        /// <summary>
        /// Each token handle obtained through LogonUserA or DuplicateToken stays open until it is
        /// passed here once.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Logon type and provider values passed to LogonUserA.
        /// </summary>
        public const int LOGON32_LOGON_INTERACTIVE = 2;
        /// <summary>
        /// Provider 0 lets the system pick its standard logon provider, and logon type 2 requests
        /// an interactive logon.
        /// </summary>
        public const int LOGON32_PROVIDER_DEFAULT = 0;
        // RBOut.dll IMPORTS END

        // stamin32.dll
        [DllImport("stamin32.dll")]
        public static extern string DxXCrypted(string Txt, string Key, long Offset);
        [DllImport("stamin32.dll")]
        public static extern int DxECode();
        [DllImport("stamin32.dll")]
        public static extern string DxSystemErrorText(int ErrorNum);
        // stamin32.dll import end

        private const string RBS_DB_ONHOST = "backup!mdb";
        /// <summary>
        /// The second key is the Wow6432Node path under which a 32-bit client's settings appear in
        /// the 64-bit registry view.
        /// </summary>
        private const string REG_CLIENT_SETTINGS = @"Software\FennoVik, Inc.\Remote Backup\Settings";
        private const string REG_CLIENT_SETTINGS_64 = @"Software\Wow6432Node\FennoVik, Inc.\Remote Backup\Settings";

        /// <summary>
        /// Instance connection string, separate from the static sConnString behind ConnString;
        /// setting one never changes the other.
        /// </summary>
        private string _ConnString;
        /// <summary>
        /// Public instance path field, independent of the static DBPath property; it starts null on
        /// each new Manager.
        /// </summary>
        public string _DBPath = null;

        /// <summary>
        /// Holds the context that WindowsIdentity.Impersonate returns; calling Undo on it ends that
        /// impersonation.
        /// </summary>
        private System.Security.Principal.WindowsImpersonationContext impersonationContext;

        /// <summary>
        /// The constructor does no work, so a new instance only has the field initialisers: null
        /// paths and zero counters.
        /// </summary>
        public Manager()
        {
        }


        /// <summary>
        /// Shared flag starting false; because it is static, a value set for one job stays in place
        /// for later jobs until reset.
        /// </summary>
        public static bool ForceDeleteFiles
        {
            get
            {
                return bForceDeleteFiles;
            }
            set
            {
                bForceDeleteFiles = value;
            }
        }
        /// <summary>
        /// Starts false and is never changed inside this class; callers set and read it to share
        /// completion state.
        /// </summary>
        public static bool isVHDVolumeCompleted
        {
            get { return bIsVHDVolumeCompleted; }
            set { bIsVHDVolumeCompleted = value; }
        }
        /// <summary>
        /// Unlike the static properties around it, DestPath belongs to a single Manager object and
        /// starts null on each one.
        /// </summary>
        public string DestPath
        {
            get
            {
                return _sDestpath;
            }
            set
            {
                _sDestpath = value;
            }
        }
        private string _sDestpath = null;		

        /// <summary>
        /// Instance value, separate from the static iDBType behind DBType; it starts at 0.
        /// </summary>
        private int intDBType = 0;

        /// <summary>
        /// Starts empty; nothing in this class fills it, so readers get "" until a caller assigns a
        /// path.
        /// </summary>
        public static string BkupSetUp_INI_Path
        {
            get { return sBkupSetUp_INI_Path; }
            set { sBkupSetUp_INI_Path = value; }
        }

        /// <summary>
        /// The RES_ properties wrap the fields under "RestoreManager Static Variables": search
        /// text, set name and id, locations, log name and the running restore totals, all starting
        /// empty, zero or false.
        /// </summary>
        public static string RES_FileSearch
        {
            get { return sRES_FileSearch; }
            set { sRES_FileSearch = value; }
        }
        public static string RES_SetName
        {
            get { return sRES_SetName; }
            set { sRES_SetName = value; }
        }
        public static int RES_SetNameID
        {
            get { return iRES_SetNameID; }
            set { iRES_SetNameID = value; }
        }
        public static string RES_BackupLoc
        {
            get { return sRES_BackupLoc; }
            set { sRES_BackupLoc = value; }
        }
        public static string RES_BackupLocPath
        {
            get { return sRES_BackupLocPath; }
            set { sRES_BackupLocPath = value; }
        }
        public static string RES_RestorePath
        {
            get { return sRES_RestorePath; }
            set { sRES_RestorePath = value; }
        }
        public static string RES_LOGFileName
        {
            get { return sRES_LOGFileName; }
            set { sRES_LOGFileName = value; }
        }
        /// <summary>
        /// The file count is an int while the byte totals beside it are doubles, so byte sums far
        /// beyond the int range still fit.
        /// </summary>
        public static int RES_Total_Files_Selected
        {
            get { return iTotal_Files_Selected; }
            set { iTotal_Files_Selected = value; }
        }
        public static double RES_Total_Bytes_Selected
        {
            get { return dblTotal_Bytes_Selected; }
            set { dblTotal_Bytes_Selected = value; }
        }
        /// <summary>
        /// Done, error and byte counters are never incremented or cleared inside this class;
        /// callers must update them and reset them between restores, or totals carry over.
        /// </summary>
        public static int RES_Restore_Done_Count
        {
            get { return iRestore_Done_Count; }
            set { iRestore_Done_Count = value; }
        }
        public static double RES_Restore_Done_Bytes
        {
            get { return dblRestore_Done_Bytes; }
            set { dblRestore_Done_Bytes = value; }
        }
        public static int RES_Restore_Error_Count
        {
            get { return iRestore_Error_Count; }
            set { iRestore_Error_Count = value; }
        }
        public static double RES_Not_Restored_Bytes
        {
            get { return dblNot_Restored_Bytes; }
            set { dblNot_Restored_Bytes = value; }
        }
        public static double RES_Coll_Removed_Bytes
        {
            get { return dblColl_Removed_Bytes; }
            set { dblColl_Removed_Bytes = value; }
        }
        public static bool RES_OMRV
        {
            get { return sRES_OMRV; }
            set { sRES_OMRV = value; }
        }
        public static bool RES_NTFS
        {
            get { return sRES_NTFS; }
            set { sRES_NTFS = value; }
        }
        public static bool RES_Show_NTFS
        {
            get { return sRES_Show_NTFS; }
            set { sRES_Show_NTFS = value; }
        }
        /// <summary>
        /// Starts at TimeSpan.Zero and is stored as given; the elapsed time is not measured here.
        /// </summary>
        public static TimeSpan RES_ElapsedTime
        {
            get { return tsRES_ElapsedTime; }
            set { tsRES_ElapsedTime = value; }
        }
        /// <summary>
        /// These wrap the "RKeyRead Static Variables" fields: a service name starting empty, two
        /// restart flags starting false and a restart limit starting 0.
        /// </summary>
        public static string SQLServiceName
        {
            get { return sSQLServiceName; }
            set { sSQLServiceName = value; }
        }
        public static bool ForceRestart
        {
            get { return bForceRestart; }
            set { bForceRestart = value; }
        }
        public static bool FRestart
        {
            get { return bFRestart; }
            set { bFRestart = value; }
        }
        /// <summary>
        /// A limit of 0 is the default until a caller loads a real value.
        /// </summary>
        public static int ForceRestart_Limit
        {
            get { return iForceRestart_Limit; }
            set { iForceRestart_Limit = value; }
        }

        /// <summary>
        /// The date search pair starts at the moment the class was first used; see the note on the
        /// backing field.
        /// </summary>
        public static string RES_DateSearch
        {
            get { return sDateSearch; }
            set { sDateSearch = value; }
        }
        public static DateTime RES_DateFrom
        {
            get { return dtDateFrom; }
            set { dtDateFrom = value; }
        }
        public static DateTime RES_DateTo
        {
            get { return dtDateTo; }
            set { dtDateTo = value; }
        }
        /// <summary>
        /// Starts false; like the other flags here it is shared by all callers in the process.
        /// </summary>
        public static bool Silent_Interface
        {
            get { return bSilent_Interface; }
            set { bSilent_Interface = value; }
        }
        public static int SetNameID
        {
            get { return iSetNameID; }
            set { iSetNameID = value; }
        }
        /// <summary>
        /// Auto-properties without initialisers, so drButton starts null and drCheck false.
        /// </summary>
        public static string drButton { get; set; }
        public static bool drCheck { get; set; }

        /// <summary>
        /// These lists start null; any caller that adds to them before assigning a new List gets a
        /// NullReferenceException.
        /// </summary>
        public static List<Set_Names> lstSetNames { get; set; }
        public static List<DTemp> lstDTemp { get; set; }
        public static List<GarleVik.RTemp> lstRTemp { get; set; }

        // Restore download channel and its settings (HTTP, .NET FTP), read from the registry/INI by GarleVik.
        public static bool IsFTPDownload { get; set; }
        public static bool IsHttpDownload { get; set; }
        public static bool IsOtherFTPDownload { get; set; }
        public static bool IsShowFtpProgress { get; set; }
        public static bool IsDataResumeRestore { get; set; }
        /// <summary>
        /// Starts null, as do the two connection status strings; nothing in this class fills them.
        /// </summary>
        public static string HTTPURL { get; set; }
        public static string HttpConnectionStatus { get; set; }
        /// <summary>
        /// The timeout and retry values start at 0 until assigned; no unit is applied or checked
        /// here.
        /// </summary>
        public static int HttpTimeOut { get; set; }
        public static int HttpReadWriteTimeout { get; set; }
        public static int HttpRetryCount { get; set; }
        public static string NetFtpConnectionStatus { get; set; }
        public static int NetFtpDownloadRetryCount { get; set; }
        public static string NetFtpPingHost { get; set; }
        public static int FtpReceiveTimeout { get; set; }

        /// <summary>
        /// Starts false and is only stored and returned here.
        /// </summary>
        public static bool RUN_Via_SourceCode
        {
            get { return bRUN_Via_SourceCode; }
            set { bRUN_Via_SourceCode = value; }
        }

        /// <summary>
        /// The two completion flags are independent fields: setting one does not clear the other,
        /// so a reader can find both true.
        /// </summary>
        public static bool RESTORE_COMPLETED
        {
            get { return bRESTORE_COMPLETED; }
            set { bRESTORE_COMPLETED = value; }
        }
        public static bool RESTORE_COMPLETED_WITH_ERRORS
        {
            get { return bRESTORE_COMPLETED_WITH_ERRORS; }
            set { bRESTORE_COMPLETED_WITH_ERRORS = value; }
        }
        public static string CLIENT_PATH
        {
            get { return sCLIENT_PATH; }
            set { sCLIENT_PATH = value; }
        }
        /// <summary>
        /// Starts as "ForceRestart", the only string in this group with a non-empty default.
        /// </summary>
        public static string ForceRestart_SectionName
        {
            get { return sForceRestart_SectionName; }
            set { sForceRestart_SectionName = value; }
        }
        /// <summary>
        /// Starts at 0, as does Grid_BatchSize, while Batch_Size starts at 10000; the three are
        /// separate fields.
        /// </summary>
        public static int Grid_PageSize
        {
            get { return iGrid_PageSize; }
            set { iGrid_PageSize = value; }
        }
        /// <summary>
        /// The getter hands back the shared ArrayList itself, so items added through it are seen by
        /// every other reader.
        /// </summary>
        public static ArrayList CollRestore
        {
            get { return aCollRestore; }
            set { aCollRestore = value; }
        }
        public static string Filters_Filename
        {
            get { return sFilters_Filename; }
            set { sFilters_Filename = value; }
        }
        public static bool IsPlugIn_BackupSet
        {
            get { return bIsPlugIn_BackupSet; }
            set { bIsPlugIn_BackupSet = value; }
        }
        public static string Filters_Date
        {
            get { return sFilters_Date; }
            set { sFilters_Date = value; }
        }
        public static string Filters_SetName
        {
            get { return sFilters_SetName; }
            set { sFilters_SetName = value; }
        }
        public static string Filters_BkupLoc
        {
            get { return sFilters_BkupLoc; }
            set { sFilters_BkupLoc = value; }
        }
        public static bool SKIP_SERVER_AUTH
        {
            get { return bSKIP_SERVER_AUTH; }
            set { bSKIP_SERVER_AUTH = value; }
        }
        /// <summary>
        /// Batch and IsBatch are two separate flags with their own fields; setting one leaves the
        /// other unchanged.
        /// </summary>
        public static bool Batch
        {
            get { return bBatch; }
            set { bBatch = value; }
        }
        public static bool Adjust_Counters
        {
            get { return bAdjust_Counters; }
            set { bAdjust_Counters = value; }
        }
        /// <summary>
        /// Grid coordination flags, all starting false; they are plain fields, so nothing stops two
        /// callers setting them at once.
        /// </summary>
        public static bool GridEventsInProgress
        {
            get { return bGridEventsInProgress; }
            set { bGridEventsInProgress = value; }
        }
        public static bool Grid_ProcessA
        {
            get { return bGrid_ProcessA; }
            set { bGrid_ProcessA = value; }
        }
        public static bool Grid_ProcessB
        {
            get { return bGrid_ProcessB; }
            set { bGrid_ProcessB = value; }
        }
        public static bool Grid_RowClick
        {
            get { return bGrid_RowClick; }
            set { bGrid_RowClick = value; }

        }
        public static bool LoadNextBatch
        {
            get { return bLoadNextBatch; }
            set { bLoadNextBatch = value; }
        }
        /// <summary>
        /// FirstBatch and LastBatch both start true, so before paging moves on a single batch
        /// counts as both the first and the last.
        /// </summary>
        public static bool FirstBatch
        {
            get { return bFirstBatch; }
            set { bFirstBatch = value; }
        }
        public static bool LastBatch
        {
            get { return bLastBatch; }
            set { bLastBatch = value; }
        }
        /// <summary>
        /// Starts empty and is only stored and returned here.
        /// </summary>
        public static string Restore_Complete_Status
        {
            get { return sRestore_Complete_Status; }
            set { sRestore_Complete_Status = value; }
        }
        public static string Status
        {
            get { return sStatus; }
            set { sStatus = value; }
        }
        public static bool RestoreAll
        {
            get { return bRestoreAll; }
            set { bRestoreAll = value; }
        }
        public static bool LoadingFiles
        {
            get { return bLoadingFiles; }
            set { bLoadingFiles = value; }
        }
        public static bool ResumeRestore
        {
            get { return bResumeRestore; }
            set { bResumeRestore = value; }
        }
        public static bool UpdateInProgress
        {
            get { return bUpdateInProgress; }
            set { bUpdateInProgress = value; }
        }
        public static bool TVChecked
        {
            get { return bTVChecked; }
            set { bTVChecked = value; }
        }
        public static int Grid_BatchSize
        {
            get { return iGrid_BatchSize; }
            set { iGrid_BatchSize = value; }
        }
        /// <summary>
        /// Counters starting at 0; nothing inside this class increments or clears them.
        /// </summary>
        public static int Counter_colRemoved
        {
            get { return iCounter_colRemoved; }
            set { iCounter_colRemoved = value; }
        }
        public static int NullCounter_Extract
        {
            get { return iNullCounter_Extract; }
            set { iNullCounter_Extract = value; }
        }
        public static int NullCounter_Download
        {
            get { return iNullCounter_Download; }
            set { iNullCounter_Download = value; }
        }

        /// <summary>
        /// The only counter here with a non-zero default: 10000.
        /// </summary>
        public static int Batch_Size 
        { 
            get { return iBatch_Size;} 
            set {iBatch_Size = value;} 
        }

        public static int Current_Batch
        {
            get { return iCurrent_Batch; }
            set { iCurrent_Batch = value; }
        }

        public static int Folders_Count
        {
            get { return iFolders_Count; }
            set { iFolders_Count = value; }
        }
        /// <summary>
        /// Total and restored counts use long, so they can pass the int range that
        /// RES_Total_Files_Selected is held to.
        /// </summary>
        public static long Total_Files_Count
        {
            get { return iTotal_Files_Count; }
            set { iTotal_Files_Count = value; }
        }
        public static long Restored_Count
        {
            get { return iRestored_Count; }
            set { iRestored_Count = value; }
        }
        /// <summary>
        /// The byte total is held as a string, not a number, so callers store text already
        /// formatted for display.
        /// </summary>
        public static string Total_Bytes_Count
        {
            get { return sTotal_Bytes_Count; }
            set { sTotal_Bytes_Count = value; }
        }
        public static bool DownloadDone
        {
            get { return bDownloadDone; }
            set { bDownloadDone = value; }
        }
        public static string StatusMsg
        {
            get { return sStatusMsg; }
            set { sStatusMsg = value; }
        }
        public static string SubStatus
        {
            get { return sSubStatus; }
            set { sSubStatus = value; }
        }
        public static string HaveADiskLoc_RestoreAll
        {
            get { return sHaveADiskLoc_RestoreAll; }
            set { sHaveADiskLoc_RestoreAll = value; }
        }
        public static string BkupLoc_RestoreAll
        {
            get { return sBkupLoc_RestoreAll; }
            set { sBkupLoc_RestoreAll = value; }
        }
        /// <summary>
        /// The version flags are independent fields; nothing here clears the others when one is
        /// set, so several can be true at once.
        /// </summary>
        public static bool Exch2010
        {
            get { return bExch2010; }
            set { bExch2010 = value; }
        }
        public static bool Exch2013
        {
            get { return bExch2013; }
            set { bExch2013 = value; }
        }
        public static bool Exch2016
        {
            get { return bExch2016; }
            set { bExch2016 = value; }
        }  
        public static bool Exch2007
        {
            get { return bExch2007; }
            set { bExch2007 = value; }
        }
        public static bool Exch2007_Overwrite
        {
            get { return bExch2007_Overwrite; }
            set { bExch2007_Overwrite = value; }
        }
        /// <summary>
        /// Gates the one-argument WriteLog: while it is false those developer log calls write
        /// nothing.
        /// </summary>
        public static bool DLog
        {
            get { return bDEVLog; }
            set { bDEVLog = value; }
        }
        /// <summary>
        /// The credential and server strings start empty and are only stored and returned here.
        /// </summary>
        public static string ExchangeUsername
        {
            get { return bExchangeUsername; }
            set { bExchangeUsername = value; }
        }
        public static string ExchangePassword
        {
            get { return bExchangePassword; }
            set { bExchangePassword = value; }
        }
        public static string ExchangeServerName
        {
            get { return bExchangeServerName; }
            set { bExchangeServerName = value; }
        }
        public static bool ExchangeExchDn
        {
            get { return bExchangeExchDn; }
            set { bExchangeExchDn = value; }
        }
        public static string Exchange_FQDN
        {
            get { return sExchange_FQDN; }
            set { sExchange_FQDN = value; }
        }
        public static string Exchange_Domain
        {
            get { return sExchange_Domain; }
            set { sExchange_Domain = value; }
        }
        public static bool RefreshFolders
        {
            get { return bRefreshFolders; }
            set { bRefreshFolders = value; }
        }
        public static string StatusMessage
        {
            get { return sStatusMessage; }
            set { sStatusMessage = value; }
        }
        public static string ResumeMask
        {
            get { return sResumeMask; }
            set { sResumeMask = value; }
        }
        /// <summary>
        /// Index and text of a chosen set, starting at 0 and "".
        /// </summary>
        public static int selected_SetNameIndex
        {
            get { return iSetNameIndex; }
            set { iSetNameIndex = value; }
        }
        public static string selected_SetNameText
        {
            get { return sSetNameText; }
            set { sSetNameText = value; }
        }
        public static string RedirectLoc_RestoreAll
        {
            get { return sRedirectLoc_RestoreAll; }
            set { sRedirectLoc_RestoreAll = value; }
        }
        public static bool Start_RestoreAll
        {
            get { return bStart_RestoreAll; }
            set { bStart_RestoreAll = value; }
        }
        /// <summary>
        /// Held as a short; it starts at 0.
        /// </summary>
        public static short Date_Index_RA
        {
            get { return cmbDate_Index_RA; }
            set { cmbDate_Index_RA = value; }
        }
        /// <summary>
        /// dtpFrom and dtpTo are separate from RES_DateFrom and RES_DateTo, though all four start
        /// at the time the class was first used.
        /// </summary>
        public static DateTime dtpFrom
        {
            get { return dtpFrom_RA; }
            set { dtpFrom_RA = value; }
        }
        public static DateTime dtpTo
        {
            get { return dtpTo_RA; }
            set { dtpTo_RA = value; }
        }
        public static string sRedirectdisplay_Text
        {
            get { return sredirectdisplay_text; }
            set { sredirectdisplay_text = value; }
        }
        /// <summary>
        /// The only property here with an inline initialiser, set to false.
        /// </summary>
        public static bool Show_Search_Prompt { get; set; } = false;
        /// <summary>
        /// A string that is separate from the bool DLog; setting one does not change the other or
        /// the developer-log gate.
        /// </summary>
        public static string sDEVLOG
        {
            get { return strIsDevLog; }
            set { strIsDevLog = value; }
        }
        /// <summary>
        /// Static database settings start at 0 or empty; they are separate from the instance fields
        /// _ConnString, _DBPath and intDBType.
        /// </summary>
        public static int DBType
        {
            get { return iDBType; }
            set { iDBType = value; }
        }
        public static string DBPath
        {
            get { return sDBPath; }
            set { sDBPath = value; }
        }
        public static string ConnString
        {
            get
            {
                return sConnString;
            }
            set
            {
                sConnString = value;
            }
        }
        public static string DBServer
        {
            get { return sDBServer; }
            set { sDBServer = value; }
        }
        public static string DBName
        {
            get { return sDBName; }
            set { sDBName = value; }
        }
        public static string DBUser
        {
            get { return sDBUser; }
            set { sDBUser = value; }
        }
        public static string DBPass
        {
            get { return sDBPass; }
            set { sDBPass = value; }
        }
        /// <summary>
        /// Local and secondary backup directories, each paired with a flag starting false.
        /// </summary>
        public static string LocalBackupDir
        {
            get { return sLocalBackupDir; }
            set { sLocalBackupDir = value; }
        }
        public static bool LocalBackup
        {
            get { return bLocalBackup; }
            set { bLocalBackup = value; }
        }
        public static string CSBackupDir
        {
            get { return sCSBackupDir; }
            set { sCSBackupDir = value; }
        }
        public static bool CSBackup
        {
            get { return bCSBackup; }
            set { bCSBackup = value; }
        }

        /// <summary>
        /// These wrap path and id fields that start as empty strings.
        /// </summary>
        public static string sDPathNew
        {
            get { return DPathNew; }
            set { DPathNew = value; }
        }
        public static string sDPathTemps
        {
            get { return DPathTemps; }
            set { DPathTemps = value; }
        }

        public static string sDTLoc
        {
            get { return DTLoc; }
            set { DTLoc = value; }
        }

        public static string strLPBSID
        {
            get { return LPBSID; }
            set { LPBSID = value; }
        }

        public static string strLPID
        {
            get { return LPID; }
            set { LPID = value; }
        }


        /// <summary>
        /// Backing fields for RefPath and PatchRefPath, declared here beside the properties and
        /// starting null.
        /// </summary>
        static string strRefPath = null;
        static string strPatchRefPath = null;
        public static string BackupLocation
        {
            get { return sBackupLocation; }
            set { sBackupLocation = value; }
        }

        /// <summary>
        /// A shared cancel flag starting false; it is never reset inside this class, so a caller
        /// must clear it before a new run.
        /// </summary>
        public static bool ProcessCancelled
        {
            get { return bProcessCancelled; }
            set { bProcessCancelled = value; }
        }
        public static bool CanClose
        {
            get { return bCanClose; }
            set { bCanClose = value; }
        }
        /// <summary>
        /// Starts null rather than "", so a check against "" alone does not catch an unset value.
        /// </summary>
        public static string StsAdmTool
        {
            get { return sStsAdmTool; }
            set { sStsAdmTool = value; }
        }
        public static bool Wss2
        {
            get { return bWss2; }
            set { bWss2 = value; }
        }

        // for v7 new restore
        public static bool SPNewRestore
        {
            get { return bSPNewRestore; }
            set { bSPNewRestore = value; }
        }
        /// <summary>
        /// The SQL instance, user, password and site start null, like StsAdmTool, not empty.
        /// </summary>
        public static string SPSQLInstance
        {
            get { return sSPSqlInstance; }
            set { sSPSqlInstance = value; }
        }
        public static string SPSQLUsername
        {
            get { return sSPSqlUsername; }
            set { sSPSqlUsername = value; }
        }
        public static string SPSQLPassword
        {
            get { return sSPSqlPassword; }
            set { sSPSqlPassword = value; }
        }

        public static string SPRestoreSite
        {
            get { return sSPRestoreSite; }
            set { sSPRestoreSite = value; }
        }

        /// <summary>
        /// Setting this sends every later WriteLog line to the new file; a null or empty value
        /// makes the next levelled or developer log call switch to C:\RestoreTemp.log.
        /// </summary>
        public static string LogFile
        {
            get
            {
                return strLog;
            }
            set
            {
                strLog = value;
            }
        }

        /// <summary>
        /// Starts at 0, so until it is raised only level-0 messages are written; at 2, levels 0, 1
        /// and 2 pass.
        /// </summary>
        public static int LogLevel
        {
            get
            {
                return intLogLevel;
            }
            set
            {
                intLogLevel = value;
            }

        }

        /// <summary>
        /// Starts null and is only stored and returned here.
        /// </summary>
        public static string RefPath
        {
            get
            {
                return strRefPath;
            }
            set
            {
                strRefPath = value;
            }
        }

        // for RAT
        public static string PatchRefPath
        {
            get
            {
                return strPatchRefPath;
            }
            set
            {
                strPatchRefPath = value;
            }
        }
        /// <summary>
        /// Starts false; this class does not detect the platform.
        /// </summary>
        public static bool Is64Bit
        {
            get { return b64Bit; }
            set { b64Bit = value; }
        }

        /// <summary>
        /// The getter always returns the fixed path, and the setter ignores the value it is given.
        /// </summary>
        public static string IniBMRSPath
        {
            get { return @"C:\Windows\bmrs.ini"; }
            set { strIniBMRSPath = @"C:\Windows\bmrs.ini"; }
        }
        /// <summary>
        /// Restore location strings start null and are only stored and returned here.
        /// </summary>
        public static string RestoreLocation
        {
            get { return sRestoreLocation; }
            set { sRestoreLocation = value; }
        }

        // BMR release

        public static string BMRINIStatus
        {
            get { return sBMRINIStatus; }
            set { sBMRINIStatus = value; }
        }

        public static string BmrRestoreLocation
        {
            get { return sBmrRestoreLocation; }
            set { sBmrRestoreLocation = value; }
        }

        /// <summary>
        /// Starts false and is only stored and returned here.
        /// </summary>
        public static bool IsVhdRestore
        {
            get { return bIsVhdRestore; }
            set { bIsVhdRestore = value; }
        }

        /// <summary>
        /// When this is non-empty, each WriteLog line carries a "(vX) : " tag after the time; while
        /// it is empty the tag is left out.
        /// </summary>
        public static string VERSION
        {
            get { return sVERSION; }
            set { sVERSION = value; }
        }

        /// <summary>
        /// Starts false, as do CheckResMarkedFile beside it.
        /// </summary>
        public static bool SQLRedirectLoc
        {
            get { return bSQLRedirectLoc; }
            set { bSQLRedirectLoc = value; }
        }
        public static bool CheckResMarkedFile
        {
            get { return bCheckResMarkedFile; }
            set { bCheckResMarkedFile = value; }
        }
        /// <summary>
        /// Starts empty; nothing in this class fills it.
        /// </summary>
        public static string ApplicPath
        {
            get { return sApplicPath; }
            set { sApplicPath = value; }
        }

        //V6 BKS
        public static bool IsBatch
        {
            get { return bIsBatch; }
            set { bIsBatch = value; }
        }
        /// <summary>
        /// Starts as "" and is only stored and returned here.
        /// </summary>
        public static string SelectedBatch
        {
            get { return sSelectedBatch; }
            set { sSelectedBatch = value; }
        }
        public static bool IsRestoreAll
        {
            get { return bIsRestoreAll; }
            set { bIsRestoreAll = value; }
        }
        public static bool IsFinalBatch
        {
            get { return bIsFinalBatch; }
            set { bIsFinalBatch = value; }
        }
        /// <summary>
        /// Starts at 0 and is kept apart from Batch_Size and Grid_BatchSize.
        /// </summary>
        public static int BSize
        {
            get { return intBSize; }
            set { intBSize = value; }
        }
        /// <summary>
        /// These per-run sizes and counts are doubles, including the counts, so whole-number counts
        /// are stored as doubles as well.
        /// </summary>
        public static double raRestoreSize
        {
            get { return dblRestoreSize; }
            set { dblRestoreSize = value; }
        }
        public static double raRestoredSize
        {
            get { return dblRestoredSize; }
            set { dblRestoredSize = value; }
        }
        public static double raNotRestoredSize
        {
            get { return dblNotRestoredSize; }
            set { dblNotRestoredSize = value; }
        }
        public static double raRestoreCount
        {
            get { return dblRestoreCount; }
            set { dblRestoreCount = value; }
        }
        public static double raRestoreDoneCount
        {
            get { return dblRestoreDoneCount; }
            set { dblRestoreDoneCount = value; }
        }
        public static double raRestoreErrorCount
        {
            get { return dblRestoreErrorCount; }
            set { dblRestoreErrorCount = value; }
        }
        public static double raSizeMismatchCount
        {
            get { return dblSizeMismatchCount; }
            set { dblSizeMismatchCount = value; }
        }
        /// <summary>
        /// Starts at 0; nothing here increments it.
        /// </summary>
        public static double RetrydwdCount
        {
            get { return dblRetrydwdCount; }
            set { dblRetrydwdCount = value; }
        }
        /// <summary>
        /// ResumeRestoreAll and IsResumeRestoreAll use two separate fields, so they can disagree.
        /// </summary>
        public static bool ResumeRestoreAll
        {
            get { return bResumeRestoreAll; }
            set { bResumeRestoreAll = value; }
        }
        public static bool IsResumeRestoreAll
        {
            get { return bIsResumeRestoreAll; }
            set { bIsResumeRestoreAll = value; }
        }

        /// <summary>
        /// Per-batch selection totals, kept separate from the raAll totals below.
        /// </summary>
        public static double raFilesSelected
        {
            get { return dblraFilesSelected; }
            set { dblraFilesSelected = value; }
        }
        public static double raBytesSelected
        {
            get { return dblraBytesSelected; }
            set { dblraBytesSelected = value; }
        }
        /// <summary>
        /// The raAll totals run across all batches and start at 0; nothing here adds to them or
        /// resets them between runs.
        /// </summary>
        public static double raAllFilesSelected
        {
            get { return dblAllraFilesSelected; }
            set { dblAllraFilesSelected = value; }
        }
        public static double raAllBytesSelected
        {
            get { return dblAllraBytesSelected; }
            set { dblAllraBytesSelected = value; }
        }
        public static double raAllFilesRestored
        {
            get { return dblAllraFilesRestored; }
            set { dblAllraFilesRestored = value; }
        }
        public static double raAllFilesNotRestored
        {
            get { return dblAllraFilesNotRestored; }
            set { dblAllraFilesNotRestored = value; }
        }
        public static double raAllFilesBatchRestored
        {
            get { return dblAllraFilesBatchRestored; }
            set { dblAllraFilesBatchRestored = value; }
        }
        public static double raAllFilesNotBatchRestored
        {
            get { return dblAllraFilesNotBatchRestored; }
            set { dblAllraFilesNotBatchRestored = value; }
        }
        public static bool IsRetryRestoreAll
        {
            get { return bIsRetryRestoreAll; }
            set { bIsRetryRestoreAll = value; }
        }
        /// <summary>
        /// Starts false and is separate from IsFinalBatch.
        /// </summary>
        public static bool IsRestoreAllFinalBatch
        {
            get { return bIsRestoreAllFinalBatch; }
            set { bIsRestoreAllFinalBatch = value; }
        }

        // BMR End
        private static string sFunction = "";

        /// <summary>
        /// Public field starting true; nothing in this class reads it.
        /// </summary>
        public static bool bEnhanced = true;

        /// <summary>
        /// Returns the path with exactly one trailing backslash added if it is missing, e.g.
        /// "C:\Data" becomes "C:\Data\" and "C:\Data\" is unchanged; a null argument throws.
        /// </summary>
        public static string AppendBS(string strA)
        {
            string strRetVal;
            // An empty string gets a lone backslash, so "" becomes "\".
            if (strA.EndsWith(@"\"))
                strRetVal = strA;
            else
                strRetVal = strA + @"\";
            return strRetVal;
        }

        /// <summary>
        /// Removes only one trailing backslash, so "C:\Data\\" becomes "C:\Data\"; a string without
        /// one is returned as is.
        /// </summary>
        public static string UnAppendBS(string strA)
        {
            string strRetVal;
            // Empty input comes back as ""; null throws at EndsWith.
            if (strA.EndsWith(@"\"))
                strRetVal = strA.Substring(0, strA.Length - 1);
            else
                strRetVal = strA;
            return strRetVal;
        }

        /// <summary>
        /// Joins with forward slashes and always ends the result with "/"; AppendFS("a", "/b")
        /// gives "a/b/", and AppendFS("a", "") gives "a/".
        /// </summary>
        public static string AppendFS(string strA, string sSub)
        {
            string strRetVal;

            // An empty base still receives the slash, so AppendFS("", "b") gives "/b/".
            if (strA.EndsWith("/"))
                strRetVal = strA;
            else
                strRetVal = strA + "/";

            // The test is against "" only, so a null sub-path gets into this block and throws at
            // StartsWith.
            if (sSub != "")
            {
                // Drops a single leading slash from the sub-path so the join never produces "//".
                if (sSub.StartsWith("/"))
                    strRetVal += sSub.Substring(1, sSub.Length - 1);
                else
                    strRetVal += sSub;

                if (!sSub.EndsWith("/"))
                    strRetVal += "/";
            }
            return strRetVal;
        }
        /// <summary>
        /// Only swaps separators and trims nothing, so "a/b/" becomes "a\b\".
        /// </summary>
        public static string ReverseFS(string strA)
        {
            return strA.Replace(@"/", @"\");
        }
        /// <summary>
        /// Returns the text after the last backslash, e.g. "C:\x\y.txt" gives "y.txt"; input with
        /// no backslash, or empty input, comes back unchanged.
        /// </summary>
        public static string FileNameOnly(string sIn)
        {
            int iIndex = 0;
            int iBackSlash = 1;
            int iLastBackSlash = 0;
            string sOut = "";

            iBackSlash = 1;
            if (sIn.Length > 0)
            {
                // The search starts at index 1, so a backslash at index 0 is never treated as a
                // separator; iBackSlash is moved one past each hit, so the loop ends when IndexOf
                // returns -1.
                while (iBackSlash > 0)
                {
                    iBackSlash = sIn.IndexOf(@"\", iBackSlash);
                    if (iBackSlash > 0)
                    {
                        iBackSlash += 1;
                        iLastBackSlash = iBackSlash;
                    }
                }
            }
            // iLastBackSlash already points one past the last backslash; trace "C:\x\y.txt": hits
            // at 2 and 4 leave it at 5, and Substring(5) gives "y.txt", while "C:\x\" gives "".
            if (iLastBackSlash > 0)
                sOut = sIn.Substring(iLastBackSlash, (sIn.Length - iLastBackSlash));
            else
                sOut = sIn;
            return sOut;
        }
        /// <summary>
        /// Same as FileNameOnly but splits on "/": "a/b/c.zip" gives "c.zip".
        /// </summary>
        public static string FileNameOnlyFS(string sIn)
        {
            int iIndex = 0;
            int iBackSlash = 1;
            int iLastBackSlash = 0;
            string sOut = "";

            iBackSlash = 1;
            // As in FileNameOnly, the search starts at index 1, so "/c.zip" comes back unchanged.
            if (sIn.Length > 0)
            {
                while (iBackSlash > 0)
                {
                    iBackSlash = sIn.IndexOf(@"/", iBackSlash);
                    if (iBackSlash > 0)
                    {
                        iBackSlash += 1;
                        iLastBackSlash = iBackSlash;
                    }
                }
            }
            // The index already sits past the last slash, so "a/b/" gives "".
            if (iLastBackSlash > 0)
                sOut = sIn.Substring(iLastBackSlash, (sIn.Length - iLastBackSlash));
            else
                sOut = sIn;
            return sOut;
        }

        /// <summary>
        /// Keeps everything up to and including the last backslash, e.g. "C:\x\y.txt" gives
        /// "C:\x\"; with no backslash the whole input is returned, not an empty string.
        /// </summary>
        public static string FilePath(string sIn)
        {
            int iIndex = 0;
            int iBackSlash = 1;
            int iLastBackSlash = 0;
            string sOut = "";

            // Unlike FileNameOnly there is no length check, so an empty input makes IndexOf throw,
            // because start index 1 lies past its end.
            while (iBackSlash > 0)
            {
                iBackSlash = sIn.IndexOf(@"\", iBackSlash);
                if (iBackSlash > 0)
                {
                    iBackSlash += 1;
                    iLastBackSlash = iBackSlash;
                }
            }
            // Substring(0, iLastBackSlash) keeps the trailing backslash, so the result can be
            // passed straight back to a path join.
            if (iLastBackSlash > 0)
                sOut = sIn.Substring(0, iLastBackSlash);
            else
                sOut = sIn;
            return sOut;
        }
        /// <summary>
        /// Cuts the name at its last dot, so "a.b.txt" gives "a.b"; the loop stops at index 1, so a
        /// dot at index 0 is kept and ".log" comes back unchanged.
        /// </summary>
        public static string OnlyFileName(string sIn)
        {
            int iCounter = 0;
            string sOut = "";


            sOut = sIn;

            // The backward scan does not stop at a backslash, so when the file name has no dot, a
            // dot in a folder is used: "C:\a.b\file" gives "C:\a".
            for (iCounter = (sIn.Length - 1); iCounter >= 1; iCounter--)
            {
                string sIT = sIn;
                if (sIT.Substring(iCounter, 1) == ".")
                {
                    sOut = sIn.Substring(0, iCounter);
                    break;
                }
            }
            return sOut;
        }

        /// <summary>
        /// Scans back to the last "/" and returns the text between index 1 and that slash, so
        /// "/a/b/c.zip" gives "a/b"; with no slash after index 0 it returns "".
        /// </summary>
        public static string GetFilePathFS(string strIn)
        {
            int i;
            string sOut = "";
            for (i = (strIn.Length - 1); i > 0; i--)
            {
                if (strIn.Substring(i, 1) == "/")
                {
                    sOut = strIn.Substring(1, i - 1);
                    break;
                }
            }
            return sOut;
        }

        /// <summary>
        /// Takes the three characters just before the last dot: "data_ABC.zip" gives "ABC". Null,
        /// empty or dotless input gives "", and a dot before index 3 makes Substring throw, since
        /// nothing here catches it.
        /// </summary>
        public static string extFromNewFileName(string sIn)
        {
            int iCounter = 0;
            string sOut = "";

            if (sIn != "" && sIn != null)
            {
                int pos = sIn.LastIndexOf('.');
                if (pos >= 0)
                {
                    sOut = sIn.Substring(pos - 3, 3);
                }
            }
            return sOut;
        }

        /// <summary>
        /// Reads the digits in the twelve characters just before the last dot; any failure,
        /// including a name too short for those offsets or text Convert.ToDateTime cannot parse,
        /// returns the fixed value 1/1/2000 1:00 PM.
        /// </summary>
        public static DateTime timeStampfromFilename(string sIn)
        {
            int iCounter = 0;
            string sOut = "";
            string sOutTime = "";
            // Preset fallback, returned as is when the input is null, empty or has no dot.
            DateTime dtOut = Convert.ToDateTime("1/1/2000 1:00:00 PM");

            try
            {
                if (sIn != "" && sIn != null)
                {
                    int pos = sIn.LastIndexOf('.');
                    if (pos >= 0)
                    {
                        // For a name ending in twelve digits laid out as year, month, day, hour
                        // and minute before the dot, the pieces are rebuilt as "MM/DD/YYYY hh:mm";
                        // seconds are not read, so the result always has zero seconds.
                        sOut = sIn.Substring(pos - 8, 2) + "/" + sIn.Substring(pos - 6, 2) + "/" + sIn.Substring(pos - 12, 4);
                        sOutTime = sIn.Substring(pos - 4, 2) + ":" + sIn.Substring(pos - 2, 2);
                        dtOut = Convert.ToDateTime(sOut + " " + sOutTime, CultureInfo.InvariantCulture);
                    }
                }
            }
            catch (Exception err)
            {
                // Same fallback as the initial value, so callers always get a DateTime and never
                // an exception.
                dtOut = Convert.ToDateTime("1/1/2000 1:00:00 PM");
            }


            return dtOut;
        }

        /// <summary>
        /// Formats a byte count with the largest unit whose rounded quotient is at least 1,
        /// stopping at TB; 1536 gives "1.50 KB" and 5,242,880 gives "5.00 MB".
        /// </summary>
        public static string FileSize(double dblSize)
        {
            double dblIncrements = 1024;
            int iIndex = 0;
            double dblTempSize = dblSize;
            double dblRemainder = dblSize;
            Int64 iQuotient = 0;
            // This default, with no space before "Bytes", is returned only when the try block
            // fails.
            string sFileSize = dblSize.ToString() + "Bytes";

            try
            {
                dblRemainder = (dblSize / dblIncrements);
                // Convert.ToInt64 rounds to the nearest whole number rather than truncating, so
                // 600 bytes (0.59 KB) rounds to 1 and is shown as "0.59 KB".
                iQuotient = System.Convert.ToInt64(dblRemainder);

                // Trace 1536: 1536/1024 = 1.5 rounds to 2, so the loop runs with dblTempSize = 1.5
                // and iIndex = 1; then 1.5/1024 rounds to 0 and it stops, giving "1.50 KB".
                while (iQuotient > 0)
                {
                    dblTempSize = dblRemainder;
                    iIndex += 1;

                    // Stops after four divisions so that sizes beyond TB are still shown in TB
                    // instead of moving to a further unit.
                    if (iIndex == 4)
                    {
                        break;
                    }
                    dblRemainder = (dblTempSize / dblIncrements);
                    iQuotient = System.Convert.ToInt64(dblRemainder);
                }

                // iIndex stays 0 only when the first quotient rounds to 0. Convert.ToInt64 rounds
                // halves to even, so 512 bytes (0.5) shows as "512.00 Bytes" but 513 shows as
                // "0.50 KB". A negative size never enters the loop and is shown in bytes.
                if (iIndex == 0)
                    sFileSize = dblSize.ToString("N2") + " Bytes";
                else if (iIndex == 1)
                    sFileSize = dblTempSize.ToString("N2") + " KB";
                else if (iIndex == 2)
                    sFileSize = dblTempSize.ToString("N2") + " MB";
                else if (iIndex == 3)
                    sFileSize = dblTempSize.ToString("N2") + " GB";
                else if (iIndex == 4)
                    sFileSize = dblTempSize.ToString("N2") + " TB";
                else
                    sFileSize = dblRemainder.ToString("N2") + " Bytes";
            }
            catch (Exception er)
            {
                // A conversion failure is logged at level 1 and the caller gets the unformatted
                // default set before the try.
                WriteLog("Error in converting bytes to appropriate unit, Error: " + er.Message, 1);
            }

            // Exactly zero is returned as "0" with no unit, overriding the "0.00 Bytes" built
            // above.
            if (dblSize.ToString() == "0")
                sFileSize = "0";

            return sFileSize;
        }

        /// <summary>
        /// Despite its name, this returns the last folder segment, e.g. "C:\x\y\" gives "y"; with
        /// no backslash past index 0 the original input, including any trailing slash, is returned.
        /// </summary>
        public static string GetUpOneFolderLevel(string strInput)
        {
            string strNoBLastslash = UnAppendBS(strInput);
            string strCurrentBackup = null;
            int iIndex = strNoBLastslash.LastIndexOf("\\");
            // The root case "C:\" becomes "C:" after UnAppendBS, has no backslash, and so comes
            // back as "C:\".
            if (iIndex > 0)
                strCurrentBackup = strNoBLastslash.Substring(iIndex + 1, strNoBLastslash.Length - iIndex - 1);
            else
                strCurrentBackup = strInput;
            return strCurrentBackup;
        }

        /// <summary>
        /// Dispose releases the handle right away so the following log writes can open the same
        /// file.
        /// </summary>
        public static void CreateZeroBytesFile(string filename)
        {
            // Logged through the DLog-gated overload, so this line appears only when DLog is on.
            // When WriteLog calls this during its fallback, strLog is already set, so the nested
            // call does not enter that branch again.
            WriteLog("CALLING CreateZeroBytesFile()...");

            try
            {
                Delimon.Win32.IO.File.Create(filename).Dispose();
            }
            catch (System.Exception ex)
            {
                // Both lines use level 0 so they are written at any LogLevel, provided the log
                // file itself can be opened.
                WriteLog("Excp(CreateZeroBytesFile()) - " + ex.Message.ToString(), 0);
                WriteLog("Excp(CreateZeroBytesFile()) - filename: " + filename.ToString(), 0);
            }
        }


        /// <summary>
        /// Levelled log: a message is written only when iLevel &lt;= LogLevel, so level 0
        /// (Log_Standard) passes at any configured level. All errors are swallowed so logging never
        /// throws into the caller.
        /// </summary>
        public static void WriteLog(string strMessage, int iLevel)
        {
            try
            {
                // If no log file has been set, the fixed fallback C:\RestoreTemp.log is used and
                // remembered for later calls.
                if (String.IsNullOrEmpty(strLog))
                {
                    strLog = @"C:\RestoreTemp.log";
                    try
                    {
                        if (!System.IO.File.Exists(strLog))
                            CreateZeroBytesFile(strLog);
                    }
                    catch
                    {
                    }
                }

                // The fallback path is set, and the file created, before this check, so even a
                // message filtered out here leaves C:\RestoreTemp.log in place.
                if (iLevel <= LogLevel)
                {
                    try
                    {
                        if (strLog != null)
                        {
                            // The result looks like " <local time> (vX) : message"; the time uses
                            // DateTime.Now.ToString(), so its format follows the current culture.
                            if (string.IsNullOrEmpty(VERSION))
                                strMessage = " " + System.DateTime.Now.ToString() + " " + strMessage;
                            else
                                strMessage = " " + System.DateTime.Now.ToString() + " (v" + VERSION + ") : " + strMessage;

                            // The file is opened in append mode and closed for each message, so no
                            // handle stays open between writes and the file can be renamed by
                            // Split_Logfile.
                            System.IO.StreamWriter objLog = new System.IO.StreamWriter(strLog, true);
                            objLog.WriteLine(strMessage);
                            objLog.Close();
                            // The rollover check runs after every write, so the file exceeds the
                            // size limit by at most one message.
                            Split_Logfile(strLog);
                        }
                    }
                    catch (Exception ex)
                    {
                        
                    }
                }
            }
            catch (Exception ex)
            {
                
            }
            

        }

        /// <summary>
        /// Levelled log for the callers that pass a level enum (LOGLEVEL, Mode, LogType,
        /// Filters.LogType …) instead of its number.
        /// </summary>
        public static void WriteLog(string strMessage, Enum eLevel)
        {
            // Convert.ToInt32 on an Enum takes the member's underlying value, so
            // LOGLEVEL.LOG_VERBOSE passes 2 and LogType.Error passes 0.
            WriteLog(strMessage, Convert.ToInt32(eLevel));
        }

        // For Catastrophic Logs that need to be written on the fly.
        public static void WriteFailedLog(string strMessage, string sLogPath)
        {
            // Writes to the path given, with no level check, no fallback path and no rollover, so
            // it works even when LogFile is unset.
            try
            {
                strMessage = " " + System.DateTime.Now.ToString() + " " + strMessage;
                System.IO.StreamWriter objLog = new System.IO.StreamWriter(sLogPath, true);
                objLog.WriteLine(strMessage);
                objLog.Close();
                objLog.Flush();
            }
            catch (Exception ex)
            { }
        }

        /// <summary>
        /// Developer log: it writes only when DLog is true, ignores LogLevel and tags each line
        /// with [DEVLOG].
        /// </summary>
        public static void WriteLog(string strMessage)
        {
            try
            {
                if (DLog)
                {
                    // The same fallback path as the levelled overload, set only when DLog is on;
                    // with DLog off, strLog is left as it was.
                    if (String.IsNullOrEmpty(strLog))
                    {
                        strLog = @"C:\RestoreTemp.log";
                        try
                        {
                            if (!System.IO.File.Exists(strLog))
                                CreateZeroBytesFile(strLog);
                        }
                        catch
                        {
                        }

                    }

                    if (strLog != null)
                    {
                        if (String.IsNullOrEmpty(VERSION))
                            strMessage = " " + System.DateTime.Now.ToString() + " [DEVLOG] " + strMessage;
                        else
                            strMessage = " " + System.DateTime.Now.ToString() + " (v" + VERSION + ") :  [DEVLOG] " + strMessage;

                        System.IO.StreamWriter objLog = new System.IO.StreamWriter(strLog, true);
                        objLog.WriteLine(strMessage);
                        objLog.Close();
                        Split_Logfile(strLog);
                    }
                }
            }
            catch (Exception ex)
            {}
            

        }

        // Logfile Fixes
        public static void Split_Logfile(string sFilename)
        {
            System.IO.FileInfo oLogFile = new System.IO.FileInfo(@sFilename);
            try
            {
                // A missing file makes Length throw FileNotFoundException; the catch below
                // swallows it and no rollover happens.
                long iFSize = oLogFile.Length;
                int iMaxMB = 52428800; // 50mb
                // CHECK RKEY.LOG_SIZE
                if (RKey.LOG_SIZE <= 1048576) // 1mb or less
                    RKey.LOG_SIZE = 52428800;
                if (RKey.LOG_SIZE > 0)
                    iMaxMB = RKey.LOG_SIZE;

                // CHECK MAX MB
                if (iMaxMB > 52428800)
                    iMaxMB = 52428800;

                if (iFSize >= iMaxMB)
                {
                    // For "C:\Logs\Restore.log" this gives "Restore", path "C:\Logs" and extension
                    // ".log", from which the numbered name is built.
                    string sFnameOnly = oLogFile.Name.Replace(oLogFile.Extension, string.Empty);
                    string sPathOnly = oLogFile.Directory.FullName;
                    string sExt = oLogFile.Extension;

                    // Length has already been read without error at this point, so the file is
                    // known to exist.
                    if (oLogFile.Exists)
                    {
                        int increments = 0;
                        string paren;

                        increments++;
                        paren = "(" + increments + ")";

                        // Numbering starts at (1) and moves up until a name is free, so earlier
                        // rolled files are never overwritten.
                        while (System.IO.File.Exists(sPathOnly + @"\" + sFnameOnly + paren + sExt))
                        {
                            increments++;
                            paren = "(" + increments + ")";
                        }

                        // renames the filename to numbered (1), (2), ... etc
                        sFnameOnly = sFnameOnly + paren;
                    }

                    // After the move, the next WriteLog opens the original name in append mode,
                    // which creates a new, empty file there; "Restore.log" thus becomes
                    // "Restore(1).log", or "(2)" when "(1)" is taken.
                    oLogFile.MoveTo(sPathOnly + @"\" + sFnameOnly + sExt); // moves file to new name
                }
            }
            catch (Exception ex)
            { }
        }
        /// <summary>
        /// The match is exact and case-sensitive after square brackets are removed, so "[Name]"
        /// matches a column "Name"; any exception, such as a null table, gives false.
        /// </summary>
        public static bool CheckColumnExists(DataTable dTable, string colName)
        {
            bool blnRetVal = false;

            try
            {
                // Rows.Count is never negative, so this passes for any non-null table, even one
                // without rows.
                if (dTable.Rows.Count >= 0)
                {
                    colName = colName.Replace("[", "").Replace("]", "");
                    foreach (DataColumn column in dTable.Columns)
                    {
                        // The loop runs on after a match; a later column cannot set the result
                        // back to false.
                        if (column.ColumnName == colName)
                            blnRetVal = true;
                    }
                }
            }
            catch (Exception LogEx)
            {
            }
            return blnRetVal;
        }

        private static string sBmrRestoreLocation;
        private static bool bIsVhdRestore;
        private static string sLocalBackupDir;
        private static bool bLocalBackup;
        private static bool bIsVHDVolumeCompleted;
        private static string sCSBackupDir;
        private static bool bCSBackup;
        private static string sBackupLocation;
        private static string sRestoreLocation;
        private static string sBMRINIStatus;
        private static bool bForceDeleteFiles = false;
        private static bool bProcessCancelled = false;
        private static bool bCanClose = false;
        private static string sStsAdmTool = null;
        private static bool bWss2 = false;
        private static bool bSPNewRestore = false;
        private static string sSPSqlInstance = null;
        private static string sSPSqlUsername = null;
        private static string sSPSqlPassword = null;
        private static string sSPRestoreSite = null;
        /// <summary>
        /// Public DataTables created once when the class is first used and shared by every caller;
        /// their columns are set up elsewhere.
        /// </summary>
        public static System.Data.DataTable objds256 = new System.Data.DataTable();
        public static System.Data.DataTable objdsTempPath = new System.Data.DataTable();
        public static System.Data.DataTable dtNTFSPermission = new System.Data.DataTable();
        private static string DPathNew = "";
        private static string DPathTemps = "";
        private static string strDFName = "";
        private static string strDFleName = "";
        /// <summary>
        /// A public shared flag starting false; nothing in this class reads or writes it.
        /// </summary>
        public static bool bBlockingDecryption = false;
        private static string DTLoc = "";
        /// <summary>
        /// Starts false; callers set it when their work is done and read it from other code.
        /// </summary>
        public static bool bSysStateRestoreCompleted = false;

        /// <summary>
        /// Per-instance names and a counter, starting null or 0 on each new Manager.
        /// </summary>
        private string sUnZipFile = null;
        private string sFullBasePath = null;
        private string strUnZipFileName = null;

        private int intDFleCNT = 0;

        private static string LPBSID = "";
        private static string LPID = "";
        /// <summary>
        /// Private table, separate from the public objdsTempPath even though both start as empty
        /// DataTables.
        /// </summary>
        private static System.Data.DataTable dsDTempPath = new System.Data.DataTable();
        private static string strDisAES256 = "";
        public static string strHaveDiskPath = "";
        //Reconnect issue
        public static bool bSReConnect = true;

        /// <summary>
        /// Path strings and a flag for one kind of backup, starting "" and false.
        /// </summary>
        public static string strVMBackupPath = "";
        public static bool bSIsVMBackup = false;
        public static string strVMFilePath = "";

        // HYPER-V PLUGIN PATH
        public static string strHVBackupPath = "";
        /// <summary>
        /// Same shape as the VM fields above: a flag starting false between two path strings
        /// starting "".
        /// </summary>
        public static bool bSIsHVBackup = false;
        public static string strHVFilePath = "";
        //

        public static string iniConfigDBpath = "";
        /// <summary>
        /// Starts empty, next to iniConfigDBpath and the bSIsConfigDB flag, which starts false.
        /// </summary>
        public static string iniConfigDBLoca = "";
        public static bool bSIsConfigDB = false;


        // RestoreManager Static Variables
        private static string sBkupSetUp_INI_Path = "";

        /// <summary>
        /// Starting values for the RES_ properties; a new restore sees leftovers from the last one
        /// unless a caller resets these.
        /// </summary>
        private static string sRES_FileSearch = "";
        private static string sRES_SetName = "";
        private static int iRES_SetNameID = 0;
        private static string sRES_BackupLoc = "";
        private static string sRES_BackupLocPath = "";
        private static string sRES_RestorePath = "";
        private static string sRES_LOGFileName = "";
        private static int iTotal_Files_Selected = 0;
        private static double dblTotal_Bytes_Selected = 0;
        private static int iRestore_Done_Count = 0;
        private static double dblRestore_Done_Bytes = 0;
        private static int iRestore_Error_Count = 0;
        private static double dblNot_Restored_Bytes = 0;
        private static double dblColl_Removed_Bytes = 0;
        private static bool sRES_OMRV = false;
        private static bool sRES_NTFS = false;
        private static bool sRES_Show_NTFS = false;
        private static TimeSpan tsRES_ElapsedTime = TimeSpan.Zero;

        // RKeyRead Static Variables
        private static string sSQLServiceName = "";
        private static bool bForceRestart = false;
        private static bool bFRestart = false;
        private static int iForceRestart_Limit = 0;

        // FindFileOption Static Variables
        private static string sDateSearch = "";
        /// <summary>
        /// Initialised once, when the class is first used, not at the time of each search.
        /// </summary>
        private static DateTime dtDateFrom = DateTime.Now;
        /// <summary>
        /// Both date bounds are fixed when the class is first used, so a long-running process keeps
        /// that early time until a caller assigns a new value.
        /// </summary>
        private static DateTime dtDateTo = DateTime.Now;

        // BackupJob Static Variables
        private static bool bSilent_Interface = false;
        private static int iSetNameID = 0;

        private static bool bRUN_Via_SourceCode = false;

        private static bool bRESTORE_COMPLETED = false;
        private static bool bRESTORE_COMPLETED_WITH_ERRORS = false;
        private static string sCLIENT_PATH = "";

        /// <summary>
        /// The only string field in this block with a non-empty default.
        /// </summary>
        private static string sForceRestart_SectionName = "ForceRestart";
        private static int iGrid_PageSize = 0;

        /// <summary>
        /// Null until assigned; callers must set CollRestore before use.
        /// </summary>
        private static ArrayList aCollRestore;

        //BKG
        private static string sFilters_Filename = "";
        private static bool bIsPlugIn_BackupSet = false;
        private static string sFilters_Date = "";
        private static string sFilters_SetName = "";
        private static string sFilters_BkupLoc = "";
        private static bool bSKIP_SERVER_AUTH = false;
        private static bool bBatch = false;
        private static bool bAdjust_Counters = false;
        private static bool bGridEventsInProgress = false;
        private static bool bGrid_ProcessA = false;
        private static bool bGrid_ProcessB = false;
        private static bool bGrid_RowClick = false;
        private static bool bLoadNextBatch = false;
        /// <summary>
        /// Both start true, as the note on FirstBatch describes.
        /// </summary>
        private static bool bFirstBatch = true;
        private static bool bLastBatch = true;
        private static string sRestore_Complete_Status = "";
        private static string sStatus = "";
        private static bool bRestoreAll = false;
        private static bool bLoadingFiles = false;
        private static bool bResumeRestore = false;
        private static bool bUpdateInProgress = false;
        private static bool bTVChecked = false;
        private static int iGrid_BatchSize = 0;
        private static int iCounter_colRemoved = 0;
        private static int iNullCounter_Extract = 0;
        private static int iNullCounter_Download = 0;

        // Batch/RestoreAll
        private static int iBatch_Size = 10000;
        /// <summary>
        /// Page counters starting at 0; only Batch_Size has a non-zero default.
        /// </summary>
        private static int iCurrent_Batch = 0;
        private static int iFolders_Count = 0;
        private static long iTotal_Files_Count = 0;
        private static long iRestored_Count = 0;
        private static string sTotal_Bytes_Count = "";
        private static bool bDownloadDone = false;
        private static string sStatusMsg = "";
        private static string sSubStatus = "";
        private static string sHaveADiskLoc_RestoreAll = String.Empty;
        private static string sBkupLoc_RestoreAll = String.Empty;
        private static bool bExch2010 = false;
        private static bool bExch2013 = false;
        private static bool bExch2016 = false;
        private static bool bExch2007 = false;
        private static bool bExch2007_Overwrite = false;
        private static bool bDEVLog = false;
        private static string bExchangeUsername = "";
        private static string bExchangePassword = "";
        private static string bExchangeServerName = "";
        private static bool bExchangeExchDn = false;
        private static string sExchange_FQDN = "";
        private static string sExchange_Domain = "";
        private static bool bRefreshFolders = false;
        private static string sStatusMessage = String.Empty;
        private static string sResumeMask = String.Empty;
        private static int iSetNameIndex = 0;
        private static string sSetNameText = "";
        private static string sRedirectLoc_RestoreAll = String.Empty;
        private static bool bStart_RestoreAll = false;
        private static short cmbDate_Index_RA = 0;
        /// <summary>
        /// Set once when the class is first used, not when a date picker opens.
        /// </summary>
        private static DateTime dtpFrom_RA = DateTime.Now;
        private static DateTime dtpTo_RA = DateTime.Now;
        private static string sredirectdisplay_text = String.Empty;

        private static bool b64Bit = false;
        private static string strIniBMRSPath = null;
        private static string strIsDevLog = String.Empty;
        /// <summary>
        /// Starting values for the static database settings exposed through DBType, DBPath,
        /// ConnString, DBServer, DBName, DBUser and DBPass.
        /// </summary>
        private static int iDBType = 0;
        private static string sDBPath = String.Empty;
        private static string sConnString = String.Empty;
        private static string sDBServer = String.Empty;
        private static string sDBName = String.Empty;
        private static string sDBUser = String.Empty;
        private static string sDBPass = String.Empty;
        /// <summary>
        /// Null until set or until the first WriteLog call replaces it with the fallback path.
        /// </summary>
        private static string strLog = null;
        /// <summary>
        /// Start value for LogLevel: 0, so only level-0 messages are written by default.
        /// </summary>
        private static int intLogLevel = 0;
        /// <summary>
        /// Empty at start, so log lines carry no version tag until VERSION is set.
        /// </summary>
        private static string sVERSION = String.Empty;
        private static bool bSQLRedirectLoc = false;
        private static bool bCheckResMarkedFile = false;
        private static string sApplicPath = String.Empty;

        private static bool bIsBatch = false;
        private static string sSelectedBatch = "";
        private static bool bIsRestoreAll = false;
        private static bool bIsFinalBatch = false;
        private static int intBSize = 0;

        private static double dblRestoreSize = 0;
        private static double dblRestoredSize = 0;
        private static double dblNotRestoredSize = 0;
        private static double dblRestoreCount = 0;
        private static double dblRestoreDoneCount = 0;
        private static double dblRestoreErrorCount = 0;
        private static double dblSizeMismatchCount = 0;
        private static double dblRetrydwdCount = 0;

        private static bool bResumeRestoreAll = false;
        private static bool bIsResumeRestoreAll = false;

        //RESTORE ALL table counters
        private static double dblraFilesSelected = 0;
        private static double dblraBytesSelected = 0;

        private static double dblAllraFilesSelected = 0;
        private static double dblAllraBytesSelected = 0;
        private static double dblAllraFilesRestored = 0;
        private static double dblAllraFilesNotRestored = 0;
        private static double dblAllraFilesBatchRestored = 0;
        private static double dblAllraFilesNotBatchRestored = 0;

        /// <summary>
        /// Used to adjust counters on resume when performing RetryRestoreAll.
        /// </summary>
        private static bool bIsRetryRestoreAll = false; // used to adjust counters on resume when performing RetryRestoreAll
        /// <summary>
        /// Starts false and is kept separate from bIsFinalBatch.
        /// </summary>
        private static bool bIsRestoreAllFinalBatch = false;

    }

}
