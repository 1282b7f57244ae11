/*
 * Holds backup configuration as plain data. BackupSet_Info and BackupSetUp_INI_Info expose only
 * static members, so each process has one copy of every value, and any caller can read or
 * overwrite it with no locking. BMR_Info, gDrive_Info and Schedule are per-instance holders. Many
 * of their string getters substitute a fixed default when the backing field is null or empty, so
 * those getters never return null, and assigning null or "" brings the default back.
 * AppendFSforURL is the only method with logic; it normalizes a base address so that it ends in
 * one forward slash.
 */
using System;
using System.Collections.Generic;
namespace ZalroVel
{
    /// <summary>
    /// Every member is static, so the class keeps one current backup set per process. Values stay
    /// in place from one set to the next until someone overwrites them, so any code that switches
    /// sets must reset every field it relies on.
    /// </summary>
    public class BackupSet_Info
    {
        public static string BackupSetName { get; set; }
        public static int SetNameID { get; set; }
        public static bool AutoSelect { get; set; }
        public static bool Incremental_FirstTime { get; set; }
        public static string SQL_Instance { get; set; }
        public static string SQL_User { get; set; }
        public static string SQL_Pass { get; set; }
        public static string PSQL_Instance { get; set; }
        public static string PSQL_User { get; set; }
        public static string PSQL_Pass { get; set; }
        public static string PSQL_Port { get; set; }
        public static string PSQL_EXE_Path { get; set; }
        public static string MySQL_Instance { get; set; }
        public static string MySQL_User { get; set; }
        public static string MySQL_Pass { get; set; }
        public static string MySQL_Port { get; set; }
        public static string MySQL_EXE_Path { get; set; }
        public static int BackupType { get; set; }
        public static string Next_Extension { get; set; }
        public static string Next_SubFolder { get; set; }
        public static string Prev_SubFolder { get; set; }
        public static bool BackupAudit { get; set; }
        public static bool BMR { get; set; }

        public static int PType { get; set; }
        public static string PL_Dep_Folder { get; set; }
        public static string PL_Bkup_Type { get; set; }
        public static string Temp_Folder { get; set; }
        public static string Cache_Folder { get; set; }
        public static string Long_Path { get; set; }
        /// <summary>
        /// Stored as a short, so the value can hold at most 32767.
        /// </summary>
        public static short Long_Path_Length { get; set; }
        public static string OriginalName { get; set; }
        public static string EncryptedName { get; set; }
        public static DateTime FastPickDate { get; set; }
    }
    /// <summary>
    /// Members with initializers hold their defaults as soon as the type is first used. The
    /// auto-properties without initializers start as false, 0, null or DateTime.MinValue until
    /// something assigns them.
    /// </summary>
    public class BackupSetUp_INI_Info
    {
        public static bool ParallelPreparation { get; set; }
        public static int ParallelThreadCount { get; set; }

        public static string AVGDumpURL = "https://portal.vendor.example";
        public static string AVGDumpFolder = "avg";
        public static string AVGDumpFileName = "AVGDumps.txt";
        public static string AVGDumpSerialNumber = "SERIAL_NUMBER_PLACEHOLDER";

        /// <summary>
        /// Returns "" for null or empty input. Otherwise it adds a forward slash only when one is
        /// missing, so "a/b" becomes "a/b/" and "a/b/" comes back unchanged. Extra slashes are not
        /// collapsed ("a//" stays as it is), and a trailing backslash does not count, so "a\"
        /// becomes "a\/".
        /// </summary>
        public static string AppendFSforURL(string strA)
        {
            //append forward slash (/) for URLs
            string sReturn = "";
            // The empty check comes first, so empty input yields "" rather than a lone "/".
            if (!String.IsNullOrEmpty(strA))
            {
                if (strA.EndsWith("/"))
                {
                    sReturn = strA;
                }
                else
                {
                    sReturn = strA + @"/";
                }
            }
            return sReturn;
        }

        /// <summary>
        /// Plain static field with a starting value of 5; nothing in this class reads or enforces
        /// it.
        /// </summary>
        public static int CRetryCount = 5;
        public static int Cputhreshold { get; set; }
        public static int Memorythreshold { get; set; }
        public static int Pausetimeout { get; set; }
        public static int Resumetimeout { get; set; }

        public static string BackupSetUpINI_Name { get; set; }
        public static string BackupSetUpINI_Path { get; set; }

        /// <summary>
        /// FreeSpaceThreshold and FreeSpaceThreshold_Bytes are independent properties, and nothing
        /// here keeps them consistent, so code that sets one must set the other as well.
        /// TempSpaceThreshold and its _Bytes partner work the same way.
        /// </summary>
        public static double FreeSpaceThreshold { get; set; }
        public static double FreeSpaceThreshold_Bytes { get; set; }

        public static bool IsOldHyperVBackup { get; set; }
        public static double TempSpaceThreshold { get; set; }
        public static double TempSpaceThreshold_Bytes { get; set; }
        public static int BackupThreshold { get; set; }
        public static bool FastScan { get; set; }
        public static string ScanMod { get; set; }

        public static DateTime DisableFirstFull_ModifiedDate { get; set; }

        public static bool USE_SQLBACKUP_AGENT { get; set; }

        public static bool NGSync { get; set; }
        public static bool NGSendDB { get; set; }

        public static bool OverrideSPInsert { get; set; }
        public static bool OverridePrep { get; set; }
        public static bool OverrideSplit { get; set; }
        /// <summary>
        /// A long holds sizes past the 2,147,483,647-byte limit of an int.
        /// </summary>
        public static long SplitSizeBytes { get; set; } //in Bytes
        public static bool MultiProcessor { get; set; }
        public static int ThreadCount { get; set; }

        public static bool OverrideBitBackup { get; set; }
        public static string SQLProviderName { get; set; }

        public static string OverrideFilesNotToSnapshotName { get; set; }
        public static string FilesNotToSnapshotName { get; set; }
        public static bool OverrideFilesNotToSnapshot { get; set; }

        public static string VSSWriterOptions { get; set; }
        /// <summary>
        /// Starts true with a count of 5, so these values apply unless the settings load replaces
        /// them.
        /// </summary>
        public static bool IsMultipleSessionTransfer = true;
        public static int MultipleSessionTransferCount = 5;
        public static string sTransferQueueSort = "random"; //"random": Means randomized. "asc": Means ascending. "desc": Means descending.
        public static int iTransferContainer = 1000;
        public static bool isOverrideMemoryThreshold = false;
        public static string LockFolderServiceURL = "";
        public static string LockFolderPath = "";
        public static bool IsLockFolderInOtherMachine = false;
        public static long HyperV_Threshold_Count { get; set; }

        /// <summary>
        /// Created once and shared by the whole process. Entries added to it build up across uses
        /// until someone clears the list.
        /// </summary>
        public static List<string> ODAttributes = new List<string>();
        /// <summary>
        /// The default of 5 applies until overwritten. Read as megabytes, as the name says, it
        /// comes to 5 × 1024 × 1024 = 5,242,880 bytes.
        /// </summary>
        public static int OneDriveDownloadChunkSizeInMB { get; set; } = 5;//default value is 5
        public static bool ONEDRIVE_WRITE_FILE_OVERRIDE { get; set; } = true;//set default value as True.
        public static bool OverrideDJ { get; set; } = false;

        // OneDrive corporate account
        public static bool IsOneDriveCorporateAccount = false;
        /// <summary>
        /// These corporate-account values all start empty, so they carry nothing until assigned.
        /// </summary>
        public static string OneDriveClientID = "";
        public static string OneDriveTenantID = "";
        public static string OneDriveClientSecret = "";
        public static string ONEDRIVE_USER_ID = "";
        public static string OneDriveSharePointSiteID = "";
        public static string OneDrive_SP_DriveNames = "";
        public static string OneDriveAccessToken = "";
        public static bool IsOneDriveFolderOverride = true;

        public static string NetFtpPingHost = "google.com";

        /// <summary>
        /// The SQL temp-database group starts off, at a limit of 0 and with empty names. The Prep_
        /// and ST_ groups are separate copies that must be filled on their own.
        /// </summary>
        public static bool IsSQLTempDatabase = false;
        public static int SQLTempDBDataLimit = 0;
        public static bool UseSP = false;
        public static string SqlTempDatabaseName = "";
        public static string SqlTempTableName = "";
        public static string SqlTempDB_ConnectionString = "";

        public static string Prep_SqlTempDatabaseName = "";
        public static string Prep_SqlTempTableName = "";

        public static string ST_SqlTempDatabaseName = "";
        public static string ST_SqlTempTableName = "";
        public static string ST_SqlTempDB_ConnectionString = "";
        public static bool IsOneLocation = false;
    }
    /// <summary>
    /// Instance class. Each Image_ getter and BMR_INIPath falls back to a built-in default whenever
    /// its backing field is null or empty, so a reader always gets a usable string.
    /// </summary>
    public class BMR_Info
    {
        public string BMR_Exepath { get; set; }
        public string BMR_Bkup_Filepath { get; set; }
        public string BMR_SourceVolume { get; set; }
        public string BMR_Status { get; set; }


        public string BMR_INIStatus { get; set; }
        public string BMR_INIProgress { get; set; }
        public string BMR_Source_Path { get; set; }
        public string BMR_Destination_Path { get; set; }
        public string BMR_INIFType { get; set; }

        private string _BMR_INIPath;

        /// <summary>
        /// The fallback is built again on every read. It takes the root of the system directory and
        /// appends "Windows\bmrs.ini". For example, a system directory of C:\Windows\system32 gives
        /// "C:\" + "Windows\bmrs.ini" = "C:\Windows\bmrs.ini".
        /// </summary>
        public string BMR_INIPath
        {
            get
            {
                if (!String.IsNullOrEmpty(_BMR_INIPath))
                {
                    return _BMR_INIPath;
                }
                else
                {
                    return System.IO.Path.GetPathRoot(Environment.SystemDirectory) + @"Windows\" + "bmrs.ini";
                }
            }
            // Assigning null or "" does not clear the path; the next read returns the computed
            // fallback.
            set { _BMR_INIPath = value; }
        }

        private string _Image_Bkup_Type;
        /// <summary>
        /// Every Image_ setting is a string, even the numeric ones ("1024", "5") and the boolean
        /// ones ("false"), so consumers must parse them and handle whatever text was stored.
        /// </summary>
        public string Image_Bkup_Type
        {
            get
            {
                if (!String.IsNullOrEmpty(_Image_Bkup_Type))
                { return _Image_Bkup_Type; }
                return "Fixed";
            }
            set { _Image_Bkup_Type = value; }
        }
        private string _Image_Bkup_Mode;
        public string Image_Bkup_Mode
        {
            get
            {
                if (!String.IsNullOrEmpty(_Image_Bkup_Mode))
                { return _Image_Bkup_Mode; }
                return "Online";
            }
            set { _Image_Bkup_Mode = value; }
        }

        private string _Image_Partitioning;
        public string Image_Partitioning
        {
            get
            {
                if (!String.IsNullOrEmpty(_Image_Partitioning))
                { return _Image_Partitioning; }
                return "mbr";
            }
            set { _Image_Partitioning = value; }
        }

        private string _Image_Badblocklimit;
        public string Image_Badblocklimit
        {
            get
            {
                if (!String.IsNullOrEmpty(_Image_Badblocklimit))
                { return _Image_Badblocklimit; }
                // The default comes back as the string "1024", not as a number.
                return "1024";
            }
            set { _Image_Badblocklimit = value; }
        }


        private string _Image_VerboseLog;
        public string Image_VerboseLog
        {
            get
            {
                if (!String.IsNullOrEmpty(_Image_VerboseLog))
                { return _Image_VerboseLog; }
                return "false";
            }
            set { _Image_VerboseLog = value; }
        }

        private string _Image_Retry;
        public string Image_Retry
        {
            get
            {
                if (!String.IsNullOrEmpty(_Image_Retry))
                { return _Image_Retry; }
                return "5";
            }
            set { _Image_Retry = value; }
        }

        private string _Image_ForceVHDX;
        public string Image_ForceVHDX
        {
            get
            {
                if (!String.IsNullOrEmpty(_Image_ForceVHDX))
                { return _Image_ForceVHDX; }
                return "false";
            }
            set { _Image_ForceVHDX = value; }
        }
    }
    public class Transfer { 
        
    }

    /// <summary>
    /// Plain holder with no defaults or validation; unset strings stay null and numbers stay 0.
    /// </summary>
    public class gDrive_Info
    {
        public int CloudID { get; set; }
        public int CloudType { get; set; }
        public long SetID { get; set; }
        public string AccessKey { get; set; }
        public string SecretKey { get; set; }
        public string BucketName { get; set; }
        public int Status { get; set; }
        public string Region { get; set; }
        public string RootFolder { get; set; }
        public string VersionNo { get; set; }
    }

    /// <summary>
    /// Instance holder for schedule settings. Several string getters normalize a null or empty
    /// field into a fixed default, while the plain auto-properties keep their C# defaults.
    /// </summary>
    public class Schedule
    {
        private string _CloudBackupLocation;
        public string CloudBackupLocation
        {
            get
            {
                if (!String.IsNullOrEmpty(_CloudBackupLocation))
                { return _CloudBackupLocation; }
                // An unset value reads as a fixed 30-character string of zeros.
                return "000000000000000000000000000000";
            }
            set { _CloudBackupLocation = value; }
        }
        public int DBXID { get; set; }
        public int S3ID { get; set; }
        public int ODID { get; set; }
        public int GDID { get; set; }

        private string _BackupLocation;
        public string BackupLocation
        {
            get
            {
                if (!String.IsNullOrEmpty(_BackupLocation))
                { return _BackupLocation; }
                // An unset or empty value reads as "1000".
                return "1000";
            }
            set { _BackupLocation = value; }
        }

        public int Window { get; set; }
        public int WinLogShut { get; set; }

        public bool bServer { get; set; }
        public bool bLocalMirror { get; set; }
        public bool bCloudService { get; set; }
        public bool bCopy2Disk { get; set; }
        public bool GoogleDrive { get; set; }
        public bool AmazonS3 { get; set; }
        public bool OneDrive { get; set; }
        public bool Dropbox { get; set; }

        private string _LocalMirror_Path;
        /// <summary>
        /// Null comes back as "", so callers can call string methods on the result without a null
        /// check. CloudServices_Path and Copy2Disk_Path behave the same way.
        /// </summary>
        public string LocalMirror_Path
        {
            get
            {
                if (!String.IsNullOrEmpty(_LocalMirror_Path))
                {
                    return _LocalMirror_Path;
                }
                else
                {
                    return "";
                }
            }
            set { _LocalMirror_Path = value; }
        }
        private string _CloudServices_Path;
        public string CloudServices_Path
        {
            get
            {
                if (!String.IsNullOrEmpty(_CloudServices_Path))
                {
                    return _CloudServices_Path;
                }
                else
                {
                    return "";
                }
            }
            set { _CloudServices_Path = value; }
        }
        private string _Copy2Disk_Path;
        public string Copy2Disk_Path
        {
            get
            {
                if (!String.IsNullOrEmpty(_Copy2Disk_Path))
                {
                    return _Copy2Disk_Path;
                }
                else
                {
                    return "";
                }
            }
            set { _Copy2Disk_Path = value; }
        }
        public string Filepath { get; set; }
        public int EncryptMethod { get; set; }
        public int CompressionLevel { get; set; }
        public int StoreMethod { get; set; }

        private int? _FileSelection;
        /// <summary>
        /// The backing field is nullable, but an unset value reads as 0, the same as a plain int.
        /// After any assignment, the getter returns the stored value.
        /// </summary>
        public int FileSelection
        {
            get
            {
                if (!_FileSelection.HasValue)
                { return 0; }
                else { return _FileSelection.Value; }

            }
            set { _FileSelection = value; }
        }

        public int PatchMode { get; set; }
        public int PatchNumber { get; set; }
        public int PatchThreshold { get; set; }

        public int SizeLimitSessionQuota { get; set; }
        public bool isKLV { get; set; }
        public int BackupWindow { get; set; }


        public string CntCTD{ get; set; }
    }
}
