/*
 * Holds process-wide settings as static fields with starting values, including relative registry
 * key paths. GetRegKeyValue prefixes those paths with SOFTWARE\ or SOFTWARE\Wow6432Node\ under
 * HKEY_LOCAL_MACHINE. Sync_FTP reads REMOTE_BACKUP_SETTINGS, SVERSION, LOGFolder and LOG_SIZE from
 * here. The other values hold their defaults until something assigns them.
 */
using System;


using System.IO;
namespace CalreNor
{
    public class RKey
    {
        /// <summary>
        /// Relative path; e.g. GetRegKeyValue(REMOTE_BACKUP_SETTINGS, "DBServer", "") reads the
        /// DBServer value under SOFTWARE\ plus this path, then under the Wow6432Node view if that
        /// is empty.
        /// </summary>
        public static string REMOTE_BACKUP_SETTINGS = @"Quantum Tech, Inc.\Remote Backup\Settings";
        public static string REMOTE_BACKUP_VERSION = @"Quantum Tech, Inc.\Versions";
        public static string REMOTE_BACKUP_SQL_SERVER = @"Quantum Tech, Inc.\Remote Backup\Plugins\SQL Server";
        public static string REMOTE_BACKUP_EXCHANGE_SERVER = @"Quantum Tech, Inc.\Remote Backup\Plugins\Exchange Server(VSS)";
        public static string REMOTE_BACKUP_ACTIVE_DIRECTORY = @"Quantum Tech, Inc.\Remote Backup\Plugins\Active Directory(VSS)";
        public static string BMR_STATUS = "";
        public static int LOG_LEVEL = 0;
        /// <summary>
        /// Starts at 0 and is cast to long when Sync_FTP passes it to the transfer object's
        /// ST_LogSize.
        /// </summary>
        public static int LOG_SIZE = 0;
        public static bool OVERRIDE_INCLUDE = false;
        public static Int64 MaxSyncTransactions = 0;
        public static int Bit_Priority = 0, Bit_MemoryLimit = 16, Bit_SpeedLevel = 4;
        public static string Bit_MDBFullPatch = "";
        public static int Bit_MDBPatchThreshold = 4;
        public static double Bit_MDBLastPatchSize = 4, Bit_MDBBaseCompSize = 4;
        public static bool Bit_EncryptionChange = false;
        public static int SubfolderLimit = 0, BitBackupFolderLimit = 0;
        public static bool SQL_AllowDifferential = false;
        public static bool SQL_ForceFull = false;
        public static bool SQL_EnableThreshold = false;
        public static bool SQL_ShrinkDB = false;
        public static int SQL_DiffMaxCount = 0;
        public static int SQL_DiffCount = 0;
        public static int SQL_DiffPerct = 0;
        public static int SQL_Timeout = 0;
        public static bool NPLog = false;
        public static bool EnableVSS = false;
        public static string OSInfo = "";
        public static bool Fast_Scan = false;
        public static string SVERSION = "", LOGFolder = "";
        public static int QueueLimit = 100;
        public static int StoreNameChars = 0;
        public static string ProductName = "";
        public static Int64 MaxFileSizeLimit = 0;
        public static string gSQLVersion = "";
        public static string PreBackupLog = "";
        public static bool gSyncAlways = false;
        public static bool DisableFirstFull = false;
        public static bool IncPartialCheck = true;
        /// <summary>
        /// Initialised with DateTime.Now when the type's static fields are set up, so until
        /// assigned it holds that load time rather than any stored date.
        /// </summary>
        public static DateTime DisableFirstFull_ModifiedDate = DateTime.Now; 
        public static int EncryptionMethod = 0;
        public static bool OverrideAS = false;
        public static bool Is64Bit = false;
        public static int KLVersions = 0;

        public RKey() { }
    }
}
