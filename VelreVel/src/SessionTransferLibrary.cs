using System.Runtime.InteropServices;
using System.Data.SqlClient;
using Dart.Ftp;

namespace VelreVel
{
    #region Class SessionTransfer
    public partial class SessionTransferLibrary : TransferLibraryBase
    {

        private const int maxValue = 99998;
        /// <summary>
        /// Null until DoTransfers stores the sessions it builds for its first upload pass; later
        /// passes reuse them.
        /// </summary>
        public Dart.Ftp.Ftp[] Ftpsessions = null;

        /// <summary>
        /// These cloud target flags and names are static, so a value set for one transfer is seen
        /// by every instance in the process.
        /// </summary>
        static bool bIsDropboxTransfer;
        private string sSQLBTempConnString;
        private string sActiveSQLTempDBConnString;

        // For WASABI, S3
        static bool bIsWasabiTransfer;
        static bool bIsS3Transfer;

        /* For Google Drive */
        static bool bIsGoogleDriveTransfer;
        static string sGoogleDriveJasonName;
        static string sGoogleDriveRootFolderID;

        /* For One Drive */
        static bool bIsOneDriveTransfer;

        /* For Google Drive File ID uploading */
        static string sGoogleDriveFileID;

        /* For One Drive File ID uploading */
        static string sOneDriveFileID;

        // Backing fields of the static cloud settings (Dropbox, S3/Wasabi) below.
        static string sDropbox_AccessKey, sDropbox_SecretKey, sDropbox_RedirectUri, sDropbox_RefreshToken, sDropbox_AccessToken;
        static int iDropbox_ChunkSize, iDropbox_Timeout, iDropbox_RetryCount;
        static string sAWSRegionEndpoint, sAWSAccessKey, sAWSSecretKey, sAWSBucketName, sFtpUsernName;

        long iBBCatID;

        public static string strBackupLog;
        public static string strVersion;
        public string BackupLogPath;

        // Registry location of the backup client settings
        private const string REG_CLIENT_SETTINGS = @"Software\Quantum Tech, Inc.\Remote Backup\Settings";
        /// <summary>
        /// This is the same settings key as it appears under the 32-bit registry view on 64-bit
        /// Windows.
        /// </summary>
        private const string REG_CLIENT_SETTINGS_64 = @"SOFTWARE\Wow6432Node\Quantum Tech, Inc.\Remote Backup\Settings";
        public string gSQLConnectionString;

        private SqlTransaction mySQLtransaction;
        Dart.Ftp.Ftp ftpClnt;
        private string[] mIPArray;

        public string BackupProgressStatus;

        public long mlngLogSize;

        /// <summary>
        /// These values pick which log a message goes to, either the backup log or the debug log.
        /// </summary>
        private const int BACKUP_LOG = 0;
        private const int DEBUG_LOG = 1;
        // Backs LogLevel; read by the static WriteLogFile.
        private static int intLogLevel;
        public bool isBMR = false;
        // Folder of the per-file logs of WriteLogFile.
        private static string strFileLog;
        public static string SplitTemp;
        static long lngLogSize;
        private long mlngFilesTransferred;
        private long mlngBytesTransferred;
        private long mlngFTPBytesTransferred;

        private long mlngFTPBytesDownloaded;

        private long mlngFTPFileRetry;

        private int mlngFTPQueueLimit;

        private string sDBTempConnString;

        private long mlngBytesPrepared;
        private long mlngFilesNotTransferred;
        private long mlngBytesNotTransferred;

        /// <summary>
        /// VBByRefStr passes Txt and Key by reference as ANSI text, so any change the native
        /// routine makes is copied back into both strings. Offset is a C# long, which is 64 bits.
        /// </summary>
        [DllImport("Stamin32", EntryPoint = "DxXCrypted", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Winapi)]
        public static extern string DxXCrypted([MarshalAs(UnmanagedType.VBByRefStr)] ref string Txt, [MarshalAs(UnmanagedType.VBByRefStr)] ref string Key, long Offset);

        private bool bEnableTrace = false;



    }
    #endregion
}
