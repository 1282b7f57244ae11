using System;
using Microsoft.Win32;

namespace GarleVik
{
    // The numbers the restore code keeps in RestoreList.Stage/bsStage, Split_List.RStatus,
    // DCMP_STATUS and Status, and reads from the catalog (EncryptMethod, CloudType), as the code
    // compares them with literals: Stage 0 waiting, 1 downloading, 2 downloaded, 3 decrypting,
    // 4 decrypted (waits for decompression), 5 decompressing, 6 decompressed, 7/8 restoring,
    // 9-11 plug-in restore, 12 restored.

    /// <summary>   The stages of a catalog item, as stored in Stage. </summary>
    public enum CATSTAGE : int
    {
        STAGE_0_INITIAL = 0, STAGE_1_DOWNLOAD_IN_PROGRESS, STAGE_2_DOWNLOAD_DONE, STAGE_3_DECRYPTION_IN_PROGRESS,
        STAGE_4_DECRYPTION_DONE, STAGE_5_DECOMPRESSION_IN_PROGRESS, STAGE_6_DECOMPRESSION_DONE,
        STAGE_7_GENERIC_FILE_RESTORE_IN_PROGRESS, STAGE_8_RESTORE_IN_PROGRESS, STAGE_9_PLUGIN_RESTORE_IN_PROGRESS,
        STAGE_10_PLUGIN_RESTORE_DONE, STAGE_11_PLUGIN_RESTORE_FAILED, STAGE_12_RESTORE_DONE
    }

    /// <summary>   The older names of the same stages and of the decompression results. </summary>
    public static class mdlRestore
    {
        /// <summary>   DOWNLOADING: downloaded, waits for decryption; DECOMPRESSING: waits for decompression; FINISHED: placed. </summary>
        public enum STAGE : int { DOWNLOADING = 2, DECRYPTING = 3, DECOMPRESSING = 4, DECOMPRESSING_CHUNKS = 5, FINISHED = 6 }
        /// <summary>   Decompress_Xceed's results: 0 retry (key), 1 failed or corrupt, 2 done. </summary>
        public enum STATUS : int { UNKNOWN = 0, FILECORRUPT = 1, COMPLETED = 2 }
    }

    public static class RestoreFunctions
    {
        public enum RestoreStage : int { Queued_For_Decompression = 4 }
        public enum RestoreStatus : short { ErrorWhileRestoring = 1, Restored = 2 }
    }

    /// <summary>   Stages of a split item's chunks: decrypted, moved for decompression, decompressed. </summary>
    public enum StagingMethods : int { ST_DECRYPTED = 4, ST_MOVED = 5, ST_ALLDONE = 6 }

    /// <summary>
    /// CATALOG.EncryptMethod as the backup writes it: 0 none, 1 plain copy, 2-8 cCryptoSys block
    /// cipher (method - 2), 9 Xceed AES zip, 10 compression only (copied, then unzipped).
    /// </summary>
    public enum EncryptionMethod : int { EncNone = 0, EncNormalCopy = 1, M2 = 2, EncXceed256 = 9, XceedAES = 9, EncXceed_Copy = 10, COPY = 10 }

    public enum BACKUP_LOCATION : int { ALL = 0, CLOUD = 1, HAVE_A_DISK = 2, LOCAL = 3, SERVER = 4 }
    public enum DATE_SEARCH : int { DISABLED = 0, ON_DATE = 1, BEFORE = 2, AFTER = 3, RANGE = 4 }
    public enum DB_Types : int { Access = 0, SQL = 1, SQLite = 2 }
    public enum DB_TYPE : int { Access = 0, SQL = 1, SQLite = 2 }
    public enum DBConnType : int { RX_OL_MDB = 0, RX_SQ_SRV = 1, RX_SQ_DBF = 2 }
    public enum SQL_TYPE : short { MSSQL = 1 }
    public static class RBSettings
    {
        public static class DB_Types { public const int SQLite = 2; }
    }
    public enum StatusTypes : int { Success = 12 }
    /// <summary>   Stage values the download queue uses: 0 waits, 12 (RStatus) failed to download before. </summary>
    public enum Mode : int { WaitingForRestore = 0, DownloadError = 12 }
    public enum CLOUD_PROVIDERS : int { GOOGLE_DRIVE = 2 }
    /// <summary>   Image indexes of the folder tree: root, closed folder, open folder. </summary>
    public enum TVIMG : int { ROOT_CLOSE = 0, FOLDER_CLOSE = 1, FOLDER_OPEN = 2 }

    /// <summary>   Levels passed to Manager.WriteLog, on Manager.Log_Level's scale. </summary>
    public enum LogLevel : int { ERROR = 0, RESTORE_STARTUP_STAGES1 = 1, RESTORE_STARTUP_STAGES3 = 3, RESTORE_AGENT_FILES = 3 }
    public enum LOG_LEVEL : int { CRITICAL = 0, EXCEPTION = 0 }
    public enum Log : int { info = 1 }

    /// <summary>   Reads a value from a key opened in the 32-bit or 64-bit registry view; "" when absent. </summary>
    public static class RegistryUtility
    {
        public static string GetRegKey32(RegistryKey rkKey, string sName)
        {
            return Convert.ToString(rkKey?.GetValue(sName) ?? "");
        }

        public static string GetRegKey64(RegistryKey rkKey, string sName)
        {
            return Convert.ToString(rkKey?.GetValue(sName) ?? "");
        }
    }
}
