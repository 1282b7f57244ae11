using System;
using System.IO;

namespace ScanLibrary
{
    /// <summary>
    /// Holds the backup state of one source file across prep, open-file snapshot copying, patching
    /// and transfer.
    /// </summary>
    class cFile
    {
        private string mOriginalName;
        private string mEncryptedName;
        private string sLongPathName = string.Empty;
        private string mCompressedName;
        /// <summary>
        /// 0 = no error
        /// 1 = prep error
        /// 2 = transfer error
        /// </summary>
        private long mErrorNumber = 0;
        private string mErrorString;
        private string sEMessage = string.Empty;
        /// <summary>
        /// 1 = compress
        /// 2 = encrypt
        /// 3 = compress then encrypt
        /// 4 = encrypt then compress
        /// </summary>
        private int mEncryptMethod = 0; // default 0 = none
        private long mFileCount = 0;

        private string strProcessStage = string.Empty;

        /// <summary>
        /// Backed by the modifieddate field further down. It stays DateTime.MinValue until
        /// something assigns it.
        /// </summary>
        public DateTime ModDate
        {
            get { return modifieddate; }
            set { modifieddate = value; }
        }

        //VSS Open file variables
            /// <summary>
            /// Boolean - Flag to indicate whether an open file was encountered and VSS Backup is necessary
            /// </summary>
        private bool bVssBackupRequired = false;
        public bool VssBackupRequired
        {
            get { return bVssBackupRequired; }
            set { bVssBackupRequired = value; }
        }
            /// <summary>
            /// Boolean - Flag to indicate whether VSS Backup has been initiated for the open file
            /// </summary>
        private bool bVssBackupStarted = false;
        /// <summary>
        /// The setter ignores the value it is given and always stores true, so assigning false has
        /// no effect. The flag can only ever go from false to true.
        /// </summary>
        public bool VssBackupStarted
        {
            get { return bVssBackupStarted; }
            set { bVssBackupStarted = true; }
        }
            /// <summary>
            /// Boolean - Flag to indicate whether VSS Backup of the open file has completed
            /// </summary>
        private bool bVssBackupFinished = false;
        /// <summary>
        /// cPrepSet.CheckVSSCollection hands the item back and removes it only once this flag is
        /// true. UpdateVssOpenFileList sets it to true whether the copy worked or not.
        /// </summary>
        public bool VssBackupFinished
        {
            get { return bVssBackupFinished; }
            set { bVssBackupFinished = value; }
        }
            /// <summary>
            /// String - Name of the file created by VSS Open file Backup
            /// </summary>
        private string sVssBackupFile;
        /// <summary>
        /// The snapshot copy is judged by this path: UpdateVssOpenFileList counts it as successful
        /// only if the file exists and is longer than zero bytes. That method calls ToString on the
        /// path, so it must not be null when it runs.
        /// </summary>
        public string VssBackupFile
        {
            get { return sVssBackupFile; }
            set { sVssBackupFile = value; }
        }
            /// <summary>
            /// Long - The index of file used to create a unique VSS Backup Filename for an Open file.
            /// </summary>
        private long lngVssBackupFileIndex = 0;
        public long VssBackupFileIndex
        {
            get { return lngVssBackupFileIndex; }
            set { lngVssBackupFileIndex = value; }
        }
            /// <summary>
            /// String - The original filename for the open file.
            /// </summary>
        private string sVssOriginalFilename;
        /// <summary>
        /// Must be set before UpdateVssOpenFileList runs, because that method calls ToString on
        /// this value.
        /// </summary>
        public string VssOriginalFilename
        {
            get { return sVssOriginalFilename; }
            set { sVssOriginalFilename = value; }
        }
            /// <summary>
            /// Boolean - Flag to indicate whether cfileitem has been surfaced for bitPatch
            /// </summary>
        private bool bVssPatchAttempted = false;
        public bool VssPatchAttempted
        {
            get { return bVssPatchAttempted; }
            set { bVssPatchAttempted = value; }
        }
        //End VSS Open file variables
        

        ///<summary>
        ///The Folder/Full path where the source file/folder resides.
        ///</summary>
        private string sSubFolder;

        ///<summary>
        ///Boolean - Property: Flag to sp recognize 'in-flight' files.
        ///</summary>
        private bool mInProgress = false;
        ///<summary>
        ///String - Property:The Folder/Full path where the source file/folder resides 
        ///</summary>
        public string SubFolder
        {
            get { return sSubFolder; }
            set { sSubFolder = value; }
        }
        ///<summary>
        ///Boolean - Property: Flag to identify files within 'in-flight'  state of processing.
        ///</summary>
        public bool InProgress
        {
            get { return mInProgress; }
            set { mInProgress = value; }
        }
        /// <summary>
        /// 	
        ///Boolean - Property: Flag to indicate
        /// </summary>
        public bool CompressionCompleted { get; set; }
        ///<summary>
        ///Boolean - Property: Flag to indicate Compressed process finished.
        ///</summary>
        private bool mCompressComplete = false;
        /// <summary>
        /// UpdateVssOpenFileList sets this back to false after a snapshot copy finishes.
        /// </summary>
        public bool CompressComplete
        {
            get { return mCompressComplete; }
            set { mCompressComplete = value; }
        }
        /// <summary>
        /// Full File name
        /// </summary>
        public string OriginalName
        {
            get { return mOriginalName; }
            set { mOriginalName = value; }
        }
        private long mOriginalSize = 0;
        /// <summary>
        /// Original size of file before encryption/Compression
        /// </summary>
        public long OriginalSize
        {
            get { return mOriginalSize; }
            set { mOriginalSize = value; }
        }
        /// <summary>
        /// Name of file after prep/compression and encryption
        /// </summary>
        public string EncryptedName
        {
            get { return mEncryptedName; }
            set { mEncryptedName = value; }
        }

        public string CompressedName
        {
            get { return mCompressedName; }
            set { mCompressedName = value; }
        }
        private int mBackupStatus = 0;

        public int BackupStatus
        {
            get { return mBackupStatus; }
            set { mBackupStatus = value; }
        }

        private long mCompressedSize = 0;

        public long CompressedSize
        {
            get { return mCompressedSize; }
            set { mCompressedSize = value; }
        }

        private DateTime modifieddate;

        private bool mPrepFinished = false;

        /// <summary>
        /// Boolean - Property: Will indicate whether the file has finished
        /// prep and is be counted
        /// </summary>
        public bool PrepFinished
        {
            // cPrepSet.VSSOpenFilesList leaves out any item that has this set. A failed snapshot
            // copy sets it to true together with error 528.
            get { return mPrepFinished; }
            set { mPrepFinished = value; }
        }
        /// <summary>
        /// Contains Error number - zero = success
        ///
        /// </summary>
        public long ErrorNumber
        {
            // When a snapshot copy fails, UpdateVssOpenFileList sets this to 528 and ErrorString
            // to "VSS Open File Backup Failed".
            get { return mErrorNumber; }
            set { mErrorNumber = value; }
        }
        /// <summary>
        /// Contains error message if any
        /// </summary>
        public string ErrorString
        {
            get { return mErrorString; }
            set { mErrorString = value; }
        }
        /// <summary>
        /// Public - Property: Encrypt Method (int / for future use)
        ///1 = compress
        /// 2 = encrypt
        /// 3 = compress then encrypt
        /// 4 = encrypt then compress
        /// </summary>
        public int EncryptMethod
        {
            get { return mEncryptMethod; }
            set { mEncryptMethod = value; }
        }

        /// <summary>
        /// Property - indicates number of files protected by this cFile.
        /// </summary>
        public long FileCount
        {
            get { return mFileCount; }
            set { mFileCount = value; }
        }

        /// <summary>
        /// 0 = unknown, 1 = new, 2=update
        /// </summary>
        private int mPatchType = 0;
        public int PatchType
        {
            get { return mPatchType; }
            set { mPatchType = value; }
        }

        
        /// <summary>
        /// -1 - not attempted, 0 - failed, 1 - success
        /// </summary>
        private int mPatchResult = 0;
        /// <summary>
        /// The doc comment gives -1 as "not attempted", but the field starts at 0, which that same
        /// comment calls "failed".
        /// </summary>
        public int PatchResult
        {
            get { return mPatchResult; }
            set { mPatchResult = value; }
        }
        
        /// <summary>
        /// Plugin name for database
        /// </summary>
        private string mPluginName;
        public string PluginName
        {
            get { return mPluginName; }
            set { mPluginName = value; }
        }
        /// <summary>
        /// Value of dependent folder for database
        /// </summary>
        private string mDependentFolder;
        public string DependentFolder
        {
            get { return mDependentFolder; }
            set { mDependentFolder = value; }
        }
        /// <summary>
        /// Original filename and compressed filename used for Send Manager Live Transfer.
        /// </summary>
        private string mPatchName;
        public string PatchName
        {
            get { return mPatchName; }
            set { mPatchName = value; }
        }
        /// <summary>
        /// Temp Patch name if needed.
        /// </summary>
        private string mTempPFile;
        public string TempPFile
        {
            get { return mTempPFile; }
            set { mTempPFile = value; }
        }
        /// <summary>
        /// base name for patch when patch count > 0.
        /// </summary>
        private string mBasePatchName;
        public string BasePatchName
        {
            get { return mBasePatchName; }
            set { mBasePatchName = value; }
        }
        private long mPatchCount = 0;
        public long PatchCount
        {
            get { return mPatchCount; }
            set { mPatchCount = value; }
        }
        /// <summary>
        /// Script LongPath Object ID
        /// </summary>
        private double iLongPathID = 0;
        /// <summary>
        /// The ID is stored as a double, not as an integer type.
        /// </summary>
        public double LongPathID
        {
            get { return this.iLongPathID; }
            set { this.iLongPathID = value; }
        }
        /// <summary>
        /// Script LongPath Name
        /// </summary>
        public string LongPathName
        {
            get { return this.sLongPathName; }
            set { this.sLongPathName = value; }
        }
        /// <summary>
        /// An auto-property that defaults to 0. It is separate from ErrorNumber.
        /// </summary>
        public int ErrorCode { get; set; }
        public string EMessage
        {
            get { return sEMessage; }
            set { sEMessage = value; }
        }
        public string ProcessStage
        {
            get { return strProcessStage; }
            set { strProcessStage = value; }
        }
        public long CatID { get; set; }
        public bool Split { get; set; }
    }
}
