/*
 * Exposes the cloud and transfer settings of SessionTransferLibrary as get/set properties over
 * backing fields kept elsewhere in the partial class. The Dropbox, Wasabi, S3, Google Drive and
 * OneDrive flags and credentials, and the FTP user name, are static, so there is one value per
 * process shared by every instance. The SQL temp-database, split, category, extension and status
 * properties belong to each instance. No setter checks or changes its value: whatever a caller
 * assigns is exactly what the transfer code later reads.
 */
namespace VelreVel
{
    using System.Timers;
    using System.Net.NetworkInformation;
    using Dart.PowerTCP.Ftp;
    using Xceed.Zip;
    using Xceed.FileSystem;
    using System.Security.Cryptography.X509Certificates;
    using System.Net.Security;
    using System.IO.Compression;

    /// <summary>
    /// Summary description for SessionTransferLibrary.
    /// </summary>
    public partial class SessionTransferLibrary
    {
        /// <summary>
        /// Static flag: setting it through any instance or the class changes it for every instance
        /// in the process.
        /// </summary>
        public static bool IsDropboxTransfer
        {
            get { return bIsDropboxTransfer; }
            set { bIsDropboxTransfer = value; }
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
        /// <summary>
        /// Stored as given with no range check, so a zero or negative chunk size is passed
        /// unchanged to whatever upload code reads it.
        /// </summary>
        public static int Dropbox_ChunkSize
        {
            get { return iDropbox_ChunkSize; }
            set { iDropbox_ChunkSize = value; }
        }
        /// <summary>
        /// Like the chunk size, timeout and retry count are plain static integers with no unit or
        /// bounds enforced here.
        /// </summary>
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
        /// <summary>
        /// From here the properties are per instance again, so each SessionTransferLibrary object
        /// keeps its own split flag and SQL temp settings.
        /// </summary>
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
        /// <summary>
        /// The transfer-kind flags are independent statics; setting one never clears the others, so
        /// more than one can be true at once and the reading code decides which wins.
        /// </summary>
        public static bool IsWasabiTransfer
        {
            get { return bIsWasabiTransfer; }
            set { bIsWasabiTransfer = value; }
        }
        public static bool IsS3Transfer
        {
            get { return bIsS3Transfer; }
            set { bIsS3Transfer = value; }
        }
        /// <summary>
        /// These four AWS properties are static and share their fields across all instances, like
        /// the Dropbox ones above.
        /// </summary>
        public static string rbAWSRegionEndpoint
        {
            get { return sAWSRegionEndpoint; }
            set { sAWSRegionEndpoint = value; }
        }
        public static string rbAWSAccessKey
        {
            get { return sAWSAccessKey; }
            set { sAWSAccessKey = value; }
        }
        public static string rbAWSSecretKey
        {
            get { return sAWSSecretKey; }
            set { sAWSSecretKey = value; }
        }
        public static string rbAWSBucketName
        {
            get { return sAWSBucketName; }
            set { sAWSBucketName = value; }
        }
        public static string FtpUsernName
        {
            get { return sFtpUsernName; }
            set { sFtpUsernName = value; }
        }
        public static bool IsGoogleDriveTransfer
        {
            get { return bIsGoogleDriveTransfer; }
            set { bIsGoogleDriveTransfer = value; }
        }
        public static string GoogleDriveJasonName
        {
            get { return sGoogleDriveJasonName; }
            set { sGoogleDriveJasonName = value; }
        }
        public static string GoogleDriveRootFolderID
        {
            get { return sGoogleDriveRootFolderID; }
            set { sGoogleDriveRootFolderID = value; }
        }

        public static bool IsOneDriveTransfer
        {
            get { return bIsOneDriveTransfer; }
            set { bIsOneDriveTransfer = value; }
        }

        public static string GoogleDriveFileID
        {
            get { return sGoogleDriveFileID; }
            set { sGoogleDriveFileID = value; }
        }

        public static string OneDriveFileID
        {
            get { return sOneDriveFileID; }
            set { sOneDriveFileID = value; }
        }

        /// <summary>
        /// Backed by a long, so category ids beyond the int range are kept whole.
        /// </summary>
        public long BBCatID
        {
            get { return iBBCatID; }
            set { iBBCatID = value; }

        }
        public string BBExtension
        {
            get { return sBBExtension; }
            set { sBBExtension = value; }
        }
        /// <summary>
        /// Auto-properties with no named field; each new instance starts them at 0 and false.
        /// </summary>
        public int ST_SendRetryCount { get; set; }
        public int ST_ReTransferCount { get; set; }
        public bool ST_BackupStatus { get; set; }

    }

}
