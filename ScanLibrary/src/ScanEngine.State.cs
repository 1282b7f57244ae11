/*
 * Holds the scan engine's shared state: the event signatures and enums it exposes, the public
 * settings the host writes directly before a pass, and the private fields the engine's methods
 * read and update during the pass. Settings are plain fields, so anything the host leaves unset
 * keeps its initializer or its type's default. The lists a pass adds to are created along with the
 * engine, while helper objects such as the compressor, the catalog module and the VSS sessions
 * stay null until they are assigned. The constructor prepares two empty OLE DB connections, and
 * the engine has one lock object and one Random instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;

namespace ScanLibrary
{
    // Delegates of the events the engine raises to its host (signatures from the calls).
    public delegate void FileSelectedEventHandler(string name, string fullName, DateTime lastWrite, DateTime lastAccess, DateTime created);
    /// <summary>
    /// Unlike FileSelectedEventHandler, this one passes the file's times as text, along with the
    /// exception message.
    /// </summary>
    public delegate void FExceptionEventHandler(string name, string fullName, string lastWrite, string lastAccess, string created, string exception);
    public delegate void FScanEventHandler(string name, string fullName);
    /// <summary>
    /// All of the compression and encryption handlers pass sizes, byte counts, dates and messages
    /// as strings.
    /// </summary>
    public delegate void compressexceptionEventHandler(string origName, string compressedName, string modDate, string error);
    public delegate void compressfinishedEventHandler(string name, string processedBytes, string totalBytes);
    public delegate void encCompleteEventHandler(string fileName, string storeName, string size, string cbytes, string modDate, string inserted);
    public delegate void encProgressEventHandler(string fileName, string size);
    public delegate void encErrorEventHandler(string fileName, string storeName, string modDate, string message);

    /// <summary>
    /// Enum values follow declaration order from zero, so a stored integer 0, 1 or 2 maps to FULL,
    /// BASE or PATCH in both BitBackupResult and PatchListValues.
    /// </summary>
    public enum BitBackupResult { BBRESULT_FULL, BBRESULT_BASE, BBRESULT_PATCH }
    public enum BackupEngine { BkpTypeNormal, BkpTypeBitBackup }
    public enum PatchListValues { FULL, BASE, PATCH }
    public enum LinkingType { LinkingTypeFull, LinkingTypeIncremental }

    /// <summary>
    /// The engine's state: the settings its host (the backup client's timer) sets before calling
    /// StartPreprationBatch / StartPreparation, the events it raises, and the working state of a
    /// preparation pass.
    /// </summary>
    public partial class ScanEngine
    {
        /// <summary>
        /// Field-like events stay null until the host subscribes a handler.
        /// </summary>
        public event FileSelectedEventHandler FileSelectedEvent;
        public event FExceptionEventHandler FException;
        public event FScanEventHandler FScan;
        public event compressexceptionEventHandler compressexception;
        public event compressfinishedEventHandler compressfinished;
        public event encCompleteEventHandler encComplete;
        public event encProgressEventHandler encProgress;
        public event encErrorEventHandler encError;

        #region Settings set by the host
        public string PreprationStatus = "Ready";
        public bool bPrepTmr, bTransTmr, bCanceled, bIsPausePrepration;
        public string inNPLog = "", strNpLog = "";
        public int inLogLevel, intLogLevel;
        public string strBackupLog, strSessionLog, strVersion = "", strLogPath = "";
        public string DBPath_MDB, DBName_MDB, Active_TransDB_Name;
        /// <summary>
        /// BatchCount, BackupThreshold and iPrepBatch default to 100, and NoofparallelProcess
        /// defaults to 1, when the host sets nothing.
        /// </summary>
        public long BatchCount = 100;
        public bool IsScanCompleted, IsOneLocation, IsResumeLast, IsSPInsert, ISBMR, FirstBackupOverride, OverrideSplit;
        public int BackupThreshold = 100, iPrepBatch = 100, TempSpaces, FileSelectionMethod, NoofparallelProcess = 1;
        public bool bIsLocalTrans, bIsCloudTrans, bIsC2DTrans, bIsServerTrans;
        public bool bEnableVSS, is64Bit;
        private bool bMultiprocessor;
        /// <summary>Prepare files in parallel; StartPreparation turns it off once a split row is queued.</summary>
        public bool Multiprocessor { get { return bMultiprocessor; } set { bMultiprocessor = value; } }
        /// <summary>
        /// These path and culture strings start empty, with the culture name "English US", unlike
        /// strings declared without an initializer, such as SBackup_Type, which start null.
        /// </summary>
        public string LocalPath = "", CloudPath = "", VssTempFolder = "", VssTempPath = "", sAppFolder = "";
        public string sCulturePath = "", sCulture = "English US";
        public string SBackup_Type, SFext, sBit_Backuptype, SplgnType, FileCount;
        public long ChunkSize;
        public int intCommandTimeOut = 30, intConnectionTimeOut = 30;
        public bool IsS3Transfer, IsGoogleDriveTransfer, IsOneDriveTransfer;
        public string rbAWSAccessKey, rbAWSSecretKey, rbAWSRegionEndpoint, rbAWSBucketName, FtpUsernName, GoogleDriveJasonName, GoogleDriveRootFolderID;
        // Scan filters (GetFilters / GetFileFilters)
        public string m_sASExcludeList = "", m_sASIncludeList = "";
        /// <summary>
        /// Until the host assigns them, the booleans are false, the sizes are 0 and the dates are
        /// DateTime.MinValue.
        /// </summary>
        public bool m_bSkipHidden, m_bSkipSystem, m_bSkipTemp, m_bSkipReadOnly, m_bSkipReparsePointFiles, m_bSizeFilter, m_bDateFilter;
        public long m_MinFileSize, m_MaxFileSize;
        public DateTime m_MinDate, m_MaxDate, m_fastpickdate;
        #endregion

        #region Backing fields of the properties
        private long lngSetID, lngBaseRes, lngPatchCount, lngPatchResult, lngschFilesToProcess;
        private string strExtension = "", strDBError = "", strSecureKey = "", strStorename = "", strPluginName = "", strDepFolder = "";
        private string strBackupStamp = "", strBasePatchName = "", strPatchName = "", strFullPFolder = "", strTargetFile = "";
        private int intEncryptMethod, intschType, intLinkType, intStoreNameChars, intPatchType, intPatchMode;
        private bool bIsStartScan, bCatalogTemp, bBitBackup, bArchieveBit, bIsDifferential;
        private long mlngFilesSelected, mlngBytesSelected, mfullsize, mlngFullCount, mlngNumOfPatches, mlngThresholdSize, mlngFilesPrepared;
        private string TempPath = "", TempPath_C2D = "", Temp_C2D = "", BitBackupRefPath = "", BITBACKUP_TEMPPATH = "";
        private string sPrepSubFolder = "", mUnsecurekey = "", strComment = "", strHexKey = "";
        #endregion

        #region Working state of a pass
        /// <summary>
        /// strPrepType and sActiveTempDBConnString have no initializer and start null, unlike the
        /// status strings declared with them.
        /// </summary>
        private string strPrepType, sPrep_DBError = "", sBackupProgressStatus = "", sMPStatus = "", strFileNameNotPrep = "";
        private string strPrepareProgress = "", strPrepareProgressDisplay = "", sSubFolderforCompress = "", stevvaNexStamp = "";
        private string isVssBackupRunning = "False", isVssBackupSuccess = "False", Err_in_Del_DB = "", sActiveTempDBConnString;
        private string _ConnString, _ConnString_MainDB, _DBPath, _DBFullPath, sDBDatabase, sDBServer, sDBUser, sDBPass;
        private int intDBType, BATCH_FILES, currThreadCount, numThreads, ThreadsPerCore, IntFileProcess, DestCount, iSNo, vssError, vssSuccess;
        private int ElapsedDays, ElapsedHours, ElapsedMinutes, ElapsedSeconds, ElapsedMilliSeconds;
        private long mlngFilesNotPrepared, mlngBytesPrepared, lngBytesPrepared, lngCBytesPrepared, lngCount, lngExpCount, lngSkippedBytes, lngWarnCount;
        private long Total_OrgSize, transFailedCount, transFailedSize;
        private bool bDBOpen, bIsDriveMissing, bIsMdbFileProcess, bOpenFilesBackupInProgress, bProcessing;
        private bool driveCheckFailed, isCompletedBatch, isVSSProcess;
        /// <summary>
        /// These lists exist from construction, so a pass can add to them at once; LocalDrives is
        /// the exception and stays null until assigned.
        /// </summary>
        private ArrayList arrCompItems = new ArrayList(), arrLongCompItems = new ArrayList(), arrNotCompItems = new ArrayList(), arrVssCompItems = new ArrayList();
        private ArrayList aLstException = new ArrayList(), aLstVSSzipException = new ArrayList(), LocalDrives;
        /// <summary>
        /// Uses the default comparer, so names that differ only in case are separate keys, and
        /// calling Add with an existing key throws.
        /// </summary>
        private Dictionary<string, long> FileList = new Dictionary<string, long>();
        /// <summary>
        /// Null until assigned, as are objDTpatch, mcPrepSet, czip, dbMod, both VSS sessions and
        /// ini_Culture.
        /// </summary>
        private Dictionary<string, cPluginItem> mColPluginItems;
        private List<string> slstMPProcessedFiles = new List<string>(), slstMPProcessingFiles = new List<string>(), sListWarning = new List<string>();
        /// <summary>
        /// An empty array rather than null, so any loop over the filters runs zero times before
        /// filters are set.
        /// </summary>
        private string[] globalfilters = new string[0];
        private DataTable objDTpatch;
        private cPrepSet mcPrepSet;
        private rbCompress.xzip czip;
        private DBModule.modDB dbMod;
        private VssLibrary.Session vssLib;
        private RemoteExchClient.VssClient vssLib64;
        private OleDbConnection oleDB, oleDB_Main;
        /// <summary>
        /// Both stopwatches are created stopped at zero.
        /// </summary>
        private Stopwatch swPrepDB = new Stopwatch(), swCompDB = new Stopwatch();
        /// <summary>
        /// Readonly and private, so every lock taken on it uses one unchanging object that outside
        /// code cannot lock.
        /// </summary>
        private readonly object lockthis = new object();
        private IniReadWrite ini_Culture;
        private General clsgen = new General();
        /// <summary>
        /// One instance serves the whole engine, so successive draws come from a single sequence
        /// instead of from new instances created close together.
        /// </summary>
        private Random ParallelRandom = new Random();
        #endregion

        public ScanEngine()
        {
            try
            {
                // Both connections are created without a connection string, so one must be set
                // before either is opened; if creation throws, any connection not yet created
                // stays null.
                oleDB = new OleDbConnection();
                oleDB_Main = new OleDbConnection();
            }
            catch (NotImplementedException)
            {
                // No OLE DB on this runtime (Mono): each catalog call then fails where it is made.
            }
        }

        /// <summary>Clears the archive bit of a prepared file when the set runs by archive bit.</summary>
        private void ResetArchieveBit(string sFileName)
        {
            // Does nothing unless bArchieveBit is set, so a set that does not run by archive bit
            // leaves the file's attributes untouched.
            if (bArchieveBit)
                clsgen.ResetArchive(sFileName);
        }
    }
}
