/*
 * Keeps process-wide settings as public static fields. These are registry key paths under the
 * product's vendor key, plus starting values for logging, backup, SQL, advanced and filter
 * options. Nothing here reads the registry. The values below are only the starting values, kept in
 * one place so every caller sees the same copy.
 */
using System;

namespace FenneFen { 
    public class RKey
    {
        public RKey() { }
        public static string strCulture = string.Empty;
        //Global Registry Keys
        public static string REMOTE_BACKUP_SETTINGS = @"Quantum Tech, Inc.\Remote Backup\Settings";
        public static string REMOTE_BACKUP_VERSION = @"Quantum Tech, Inc.\Versions";
        public static string REMOTE_BACKUP_SQL_SERVER = @"Quantum Tech, Inc.\Remote Backup\Plugins\SQL Server";
        public static string REMOTE_BACKUP_EXCHANGE_SERVER = @"Quantum Tech, Inc.\Remote Backup\Plugins\Exchange Server";
        public static string REMOTE_BACKUP_PLUGINS = @"Quantum Tech, Inc.\Remote Backup\Plugins";
        public static string REMOTE_BACKUP_EXCHANGE_SERVER_VSS = @"Quantum Tech, Inc.\Remote Backup\Plugins\Exchange Server(VSS)";
        public static string REMOTE_BACKUP_ACTIVE_DIRECTORY = @"Quantum Tech, Inc.\Remote Backup\Plugins\Active Directory(VSS)";

        public static string BMR_STATUS = "";
        public static int LOG_LEVEL = 0;
        /// <summary>
        /// 52428800 equals 50 × 1024 × 1024.
        /// </summary>
        public static int LOG_SIZE = 52428800;
        public static bool OVERRIDE_INCLUDE = false;
        public static string Restore_Folder = "";
        public static string HaveDisk_Folder = "";
        /// <summary>
        /// Backup locations in the order the restore window's location list shows them (All, Cloud,
        /// Have a Disk, Local, Server), so a value doubles as Filters.Backup_Location.
        /// </summary>
        public enum OG_USE_LOCAL_STORE : int { HAVEDISK = 2 }
        public static bool DISABLE_AES256 = false;
        /// <summary>
        /// PRODUCT_NAME and ProductName further down are two separate fields, so setting one leaves
        /// the other unchanged.
        /// </summary>
        public static string PRODUCT_NAME = "";        
        public static int Bit_Priority = 0;
        public static int Bit_MemoryLimit = 16;
        public static int Bit_SpeedLevel = 4;
        /// <summary>
        /// The Bit_ MDB values are separate from the MDB fields further down and differ in type and
        /// default (4 here, 0 there). Setting one leaves the other unchanged.
        /// </summary>
        public static string Bit_MDBFullPatch = "";
        public static int Bit_MDBPatchThreshold = 4;
        public static double Bit_MDBLastPatchSize = 4;
        public static double Bit_MDBBaseCompSize = 4;
        public static bool Bit_EncryptionChange = false;
        //XCOPY
        public static int SubfolderLimit = 0;
        public static int BitBackupFolderLimit = 0;
        //SQL TAKE BACKUP REG KEYS
        public static bool SQL_AllowDifferential = false;
        public static bool SQL_ForceFull = false;
        public static bool SQL_EnableThreshold = false;
        public static bool SQL_ShrinkDB = false;
        public static int SQL_DiffMaxCount = 0;
        public static int SQL_DiffCount = 0;
        public static int SQL_DiffPerct = 0;
        public static int SQL_Timeout = 0;
        public static string SQL_Path = "";
        public static string RedirectSQLLocation = "";
            
        public static string BMR_ExePath = "";
        public static string BMR_RStatus = "";
        //ADVANCED SETTINGS REG KEYS
        public static bool NPLog = false;
        public static bool EnableVSS = false;
        public static string OSInfo = "";
        public static bool Fast_Scan = false;
        public static string SVERSION = "";
        public static string LOGFolder = "";
        public static int QueueLimit = 100;
        public static int StoreNameChars = 0;
        public static string ProductName = "";
        public static long MaxFileSizeLimit = 0;
        public static string gSQLVersion = "";
        public static string PreBackupLog = "";
        public static bool gSyncAlways = false;
        public static bool DisableFirstFull = false;
        /// <summary>
        /// The only boolean here that starts true.
        /// </summary>
        public static bool IncPartialCheck = true;
        /// <summary>
        /// DateTime.Now is evaluated when RKey is first initialized. It holds that moment in local
        /// time until something assigns it.
        /// </summary>
        public static DateTime DisableFirstFull_ModifiedDate = System.DateTime.Now;
        public static int EncryptionMethod = 0;
        //NPS RECORD FILTER REG KEYS
        public static bool OverrideAS = false;
        public static bool Is64Bit = false;
        public static string NPLogs = "";
        public static bool bWriteEventLog = false;
        public static bool NBSync = false;
        public static bool SkipSync = false;
        public static bool NGSendDB = false;
        public static string MDBFullPatch = "";
        public static short MDBPatchThreshold = 0;
        public static long MDBLastPatchSize = 0;
        public static long MDBBaseCompSize = 0;
        public static bool EncryptionChange = false;
        public static bool gCreateRecovery = false;
        public static string gSoftwareVersion = "";
        public static string ComputerName = "";
        public static bool EnableAuth = false;
    }
}
