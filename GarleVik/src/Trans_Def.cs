using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using GarleVik;


namespace GarleVik
{
    /// <summary>
    /// All members are static, so a single set of restore filters and options is shared by the
    /// whole process. Any form or worker that changes a value changes it for every other reader
    /// until it is assigned again.
    /// </summary>
    public class Filters
    {
        /// <summary>   True to use multiple session transfer. </summary>
        public static bool IsMultipleSessionTransfer { get; set; }

        #region "Delete (FenneFen)"

        /// <summary>
        /// Levels the restore and delete code pass to Manager.WriteLog, on Manager.Log_Level's scale:
        /// what goes to the log file at any level is Log_Standard.
        /// </summary>
        public enum LogType : int { File = 0, Box = 0, FILE_AND_DEBUG_LOG = 0, DEBUG_LOG_MED = 1, DEBUG_LOG = 2 }

        /// <summary>   Delete locations by their place in the delete window's location list (All, Local, Cloud, Server, AmazonS3, GDrive, Wasabi). </summary>
        public enum FT : int { HELIOS_FTP = 3, S3 = 4 }

        /// <summary>   Index of the delete location chosen (FT). </summary>
        public static int Delete_Location { get; set; }

        public static bool IsMultipleSessionDelete { get; set; }
        public static int MultipleSessionDeleteCount { get; set; } = 5;
        public static bool SESSION_BATCH_COMPLETED { get; set; } = false;
        public static bool DELETE_IN_PROGRESS { get; set; } = false;
        public static bool DELETE_PATCH_IN_PROGRESS { get; set; } = false;
        public static bool DELETE_EXCLUSIONS { get; set; } = false;
        public static bool Resume_Delete { get; set; }
        public static string ResumeDelete_INI { get; set; }
        public static string ResumeDelete_Section_Name { get; set; }

        #endregion

        /// <summary>   True to reverse split. </summary>
        public static bool REVERSE_SPLIT { get; set; }

        /// <summary>   The search string. </summary>
        public static string SearchString { get; set; }

        /// <summary>   Name of the backup set. </summary>
        public static string Backup_SetName { get; set; }

        /// <summary>   The backup set name identifier. </summary>
        public static int Backup_SetNameID { get; set; }

        /// <summary>   Identifier for the backup location. </summary>
        public static int Backup_Location { get; set; } // Where is the backup

        /// <summary>   The have disk location. </summary>
        public static string HaveDisk_Location { get; set; }

        /// <summary>   Location of the restore. </summary>
        public static string Restore_Location { get; set; }

        /// <summary>   The local location. </summary>
        public static string Local_Location { get; set; }

        /// <summary>   The cloud location. </summary>
        public static string Cloud_Location { get; set; }

        /// <summary>   The date search. </summary>
        public static int Date_Search { get; set; }

        /// <summary>   From date. </summary>
        public static DateTime Date_From { get; set; }

        /// <summary>   To date. </summary>
        public static DateTime Date_To { get; set; }

        /// <summary>   True to restore the most recent version. </summary>
        public static bool Most_Recent_Version { get; set; }

        /// <summary>   True to restore to the original location. </summary>
        public static bool Original_Location { get; set; }

        /// <summary>   True to resume restore. </summary>
        public static bool Resume_Restore { get; set; }

        /// <summary>   True to restore all. </summary>
        public static bool Restore_All { get; set; }

        /// <summary>   True to force resume. </summary>
        public static bool FORCE_RESUME { get; set; }

        /// <summary>   True if restore all database update done. </summary>
        public static bool Restore_All_DB_Update_Done { get; set; }

        /// <summary>   Options for controlling the restore all. </summary>
        public static string RestoreAll_Filters { get; set; }

        /// <summary>   True to pause restore. </summary>
        public static bool PAUSE_RESTORE { get; set; }

        /// <summary>   True to use temporary database. </summary>
        public static bool USE_TEMP_DB { get; set; } = false;

        /// <summary>   True to use multi core. </summary>
        public static bool USE_MULTICORE { get; set; } = false;

        /// <summary>   Number of multicore maximum threads. </summary>
        public static int MULTICORE_MAX_THREAD_COUNT { get; set; }

        /// <summary>   True if multicore update temporary database done. </summary>
        public static bool MULTICORE_UPDATE_TEMPDB_DONE { get; set; } = false;

        /// <summary>   The resume restore ini. </summary>
        public static string ResumeRestore_INI { get; set; }

        /// <summary>   The name of the resume restore section. </summary>
        public static string ResumeRestore_Section_Name { get; set; }

        /// <summary>   The elapsed time. </summary>
        public static TimeSpan ElapsedTime { get; set; }

        /// <summary>   The ini configuration database. </summary>
        public static string INI_ConfigDB { get; set; }

        /// <summary>   The ini configuration database section. </summary>
        public static string INI_ConfigDB_Section { get; set; }

        /// <summary>   Full pathname of the server temporary folder. </summary>
        public static string SERVER_TEMP_PATH { get; set; }

        /// <summary>   True to check for stalls. </summary>
        public static bool StallCheck { get; set; } = true;

        /// <summary>   The stall check interval. </summary>
        public static int StallCheckInterval { get; set; } = 40;

        /// <summary>   The previous stall check interval. </summary>
        public static int StallCheckInterval_OldValue { get; set; } = 40;

        /// <summary>   Number of multiple session transfers. </summary>
        public static int MultipleSessionTransferCount { get; set; } = 5;

        /// <summary>   True to restore type web. </summary>
        public static bool RTYPE_WEB { get; set; }

        /// <summary>   True to restore type disk. </summary>
        public static bool RTYPE_DISK { get; set; }

        /// <summary>   True to restore type server. </summary>
        public static bool RTYPE_SERVER { get; set; }

        /// <summary>   True to restore type client. </summary>
        public static bool RTYPE_CLIENT { get; set; }

        /// <summary>   True to restore type client rall. </summary>
        public static bool RTYPE_CLIENT_RALL { get; set; }

        /// <summary>   True to restore type server rall. </summary>
        public static bool RTYPE_SERVER_RALL { get; set; }
        
        /// <summary>   Path of the MySQL executable. </summary>
        public static string MYSQL_EXE_Path { get; set; } = "";
        
        /// <summary>   Path of the PSQL executable. </summary>
        public static string PSQL_EXE_Path { get; set; } = "";

        #region "Restore Failed Items Filter"

        /// <summary>   True to retry failed restore items. </summary>
        public static bool MC_RES_FAILED_RETRY { get; set; } = false;

        /// <summary>   True to reindex. </summary>
        public static bool REINDEX { get; set; } = false;

        /// <summary>   True to update the file index. </summary>
        public static bool UPDATE_FILEINDEX { get; set; } = false;

        /// <summary>   True to update the null values. </summary>
        public static bool UPDATE_NULL_VALUES { get; set; } = false;

        #endregion

        #region "Multiple Session Download Variable"

        /// <summary>   True if download chunk in progress. </summary>
        public static bool DOWNLOAD_CHUNK_IN_PROGRESS { get; set; } = false;

        /// <summary>   True if download chunks session in progress. </summary>
        public static bool DOWNLOAD_CHUNKS_SESSION_IN_PROGRESS { get; set; } = false;

        /// <summary>   True if parallel download server completed. </summary>
        public static bool PARALLEL_DOWNLOAD_SERVER_COMPLETED { get; set; } = false;

        /// <summary>   The maximum size of the stack. </summary>
        public static int MAX_STACK_SIZE { get; set; } = 0;

        /// <summary>   The stall check interval. </summary>
        public static int STALL_CHECK_INTERVAL { get; set; } = 0;

        #endregion

        #region Client Server

        /// <summary>   Full pathname of the exchange redirect location. </summary>
        public static string EXCH_REDIRECT_LOCATION { get; set; }

        /// <summary>   True to exchange redirect. </summary>
        public static bool EXCH_REDIRECT { get; set; }

        /// <summary>   True if RS unite in progress. </summary>
        public static bool RS_UNITE_IN_PROGRESS { get; set; } = false;

        /// <summary>   True if RS unite succeeded. </summary>
        public static bool RS_UNITE_SUCCESS { get; set; } = false;

        #endregion

        #region BMRestore

        /// <summary>   True if fib in progress. </summary>
        public static bool FIB_IN_PROGRESS { get; set; }

        /// <summary>   True to apply patch in progress. </summary>
        public static bool APPLYPATCH_IN_PROGRESS { get; set; }

        /// <summary>   True to download in progress. </summary>
        public static bool DOWNLOAD_IN_PROGRESS { get; set; }

        /// <summary>   True to allow, VHD Restore to print MOUNT CMD in LOG File. </summary>
        public static bool BMR_VHDRestore { get; set; }

        #endregion

        #region EXCHANGE

        /// <summary>   Sets the sort order for list view sorting. </summary>
        public static string SORT_ORDER { get; set; }

        /// <summary>   True if exchrestore in progress. </summary>
        public static bool EXCHRESTORE_IN_PROGRESS { get; set; } = false;

        #endregion
    }

    /// <summary>
    /// Static, process-wide connection and path preferences. Every reader sees the last value
    /// written, and string members stay null until something assigns them.
    /// </summary>
    public class Preferences
    {
        /// <summary>   Full pathname of the temporary folder. </summary>
        public static string TempPath { get; set; }

        /// <summary>   Full pathname of the patch reference folder. </summary>
        public static string PatchRefPath { get; set; }

        /// <summary>   The FTP login. </summary>
        public static string FTPLogin { get; set; }

        /// <summary>   The FTP password. </summary>
        public static string FTPPassword { get; set; }

        /// <summary>   URL of the server. </summary>
        public static string ServerURL { get; set; }

        /// <summary>   The FTP port. </summary>
        public static string FTPPort { get; set; }

        /// <summary>   Full pathname of the fib patch reference folder. </summary>
        public static string FIBPatchRefPath { get; set; }

        /// <summary>
        /// Starts at 0. This is the only numeric default in this class, so readers see 0 until it
        /// is assigned.
        /// </summary>
        public static int ENC_CHECK { get; set; } = 0;

        /// <summary>
        /// Starts false, so no error is reported until something sets it.
        /// </summary>
        public static bool ENC_CHECK_ERR { get; set; } = false;

        /// <summary>
        /// These three strings have no initializer. They remain null, not empty, until assigned, so
        /// callers that use them as text need to allow for null.
        /// </summary>
        public static string Authentication { get; set; }
        public static string HowHeardLocks { get; set; }
        public static string AdminOverridePassword { get; set; }

        /// <summary>   Cloud account ids (gDrive_Info.AccessKey) of the Amazon S3 and Dropbox locations. </summary>
        public static string AmazonS3_ID { get; set; }
        public static string Dropbox_ID { get; set; }


    }

    /// <summary>
    /// Static, process-wide progress counters and phase flags. No code here resets them, so they
    /// keep accumulating until they are reassigned. Byte totals are double rather than long, so
    /// very large sums lose exactness instead of overflowing.
    /// </summary>
    public class Counters
    {
        /// <summary>   Number of files selected. </summary>
        public static long Files_Selected { get; set; } = 0;

        /// <summary>   An item's Stage while it still waits for its work (Stage 0). </summary>
        public enum STAGES : int { NOT_RESTORED = 0 }

        #region "Delete (FenneFen)"
        public static long Delete_Done_Count { get; set; } = 0;
        public static long Delete_Error_Count { get; set; } = 0;
        public static double Bytes_Deleted { get; set; } = 0;
        public static double Bytes_NotDeleted { get; set; } = 0;
        public static long Delete_Done_Count_Overall { get; set; } = 0;
        public static long Delete_Error_Count_Overall { get; set; } = 0;
        public static double Bytes_Deleted_Overall { get; set; } = 0;
        #endregion

        /// <summary>   Number of bytes selected. </summary>
        public static double Bytes_Selected { get; set; } = 0;

        /// <summary>   Number of restores done. </summary>
        public static long Restore_Done_Count { get; set; } = 0;

        /// <summary>   Number of bytes restored. </summary>
        public static double Bytes_Restored { get; set; } = 0; // Total Size Restored in this PATCH SET

        /// <summary>   Number of restore errors. </summary>
        public static long Restore_Error_Count { get; set; } = 0;

        /// <summary>   Number of bytes not restored. </summary>
        public static double Bytes_NotRestored { get; set; } = 0;


        /// <summary>   Number of files downloaded. </summary>
        public static long Files_Downloaded { get; set; } = 0;

        /// <summary>   Number of downloads done. </summary>
        public static long Download_Done_Count { get; set; } = 0;

        /// <summary>   Number of download errors. </summary>
        public static long Download_Error_Count { get; set; } = 0;

        /// <summary>   Number of batches. </summary>
        public static long Batch_Count { get; set; } = 0;

        /// <summary>   Number of restored items. </summary>
        public static long Restored_Count { get; set; }

        /// <summary>   Number of files selected from the database. </summary>
        public static long Files_Selected_FromDB { get; set; } = 0; // Total Count of files to be restored, updated in CONFIGDB

        /// <summary>   Number of bytes selected from the database. </summary>
        public static double Bytes_Selected_FromDB { get; set; } = 0; // Total size of files to be restored, updated in CONFIGDB


        /// <summary>   Overall number of downloads done. </summary>
        public static long Download_Done_Count_Overall { get; set; } = 0; // Total No. of all Downloaded Files


        /// <summary>   Overall number of restores done. </summary>
        public static long Restore_Done_Count_Overall { get; set; } = 0;

        /// <summary>   Overall number of restore errors. </summary>
        public static long Restore_Error_Count_Overall { get; set; } = 0;

        /// <summary>   Overall number of bytes restored. </summary>
        public static double Bytes_Restored_Overall { get; set; } = 0;


        /// <summary>   Number of restores done. </summary>
        public static long RES_Restore_Done_Count { get; set; } = 0;

        /// <summary>   Number of restore errors. </summary>
        public static long RES_Restore_Error_Count { get; set; } = 0;

        /// <summary>   Number of database updates. </summary>
        public static long DB_Update_Count { get; set; } = 0;

        /// <summary>   Number of bytes restored. </summary>
        public static double RES_Bytes_Restored { get; set; } = 0;

        /// <summary>   The restore elapsed time. </summary>
        public static TimeSpan RES_ElapsedTime { get; set; }

        /// <summary>   True if decrypt item exists. </summary>
        public static bool DECRYPT_ITEM_EXIST { get; set; } = false;

        /// <summary>   True if decompress item exist. </summary>
        public static bool DECOMPRESS_ITEM_EXIST { get; set; } = false;


        /// <summary>   True if download in progress. </summary>
        public static bool DownloadInProgress { get; set; } = false;

        /// <summary>   True if decryption in progress. </summary>
        public static bool DecryptionInProgress { get; set; } = false;

        /// <summary>   True if decompression in progress. </summary>
        public static bool DecompressionInProgress { get; set; } = false;

        /// <summary>   True if update items in progress. </summary>
        public static bool UpdateItemsInProgress { get; set; } = false;

        /// <summary>   True if update failed items in progress. </summary>
        public static bool UpdateFailedItemsInProgress { get; set; } = false;

        /// <summary>   True if update bb items in progress. </summary>
        public static bool UpdateBBItemsInProgress { get; set; } = false;

        /// <summary>   True if update success items in progress. </summary>
        public static bool UpdateSuccessItemsInProgress { get; set; } = false;


        /// <summary>   True if FIBS restore in progress. </summary>
        public static bool FIBVolume_Restore_In_Progress { get; set; } = false;
        

        /// <summary>   True to download routine. </summary>
        public static bool Download_Routine { get; set; } = false;

        /// <summary>   True to decrypt routine. </summary>
        public static bool Decrypt_Routine { get; set; } = false;

        /// <summary>   True to decompress routine. </summary>
        public static bool Decompress_Routine { get; set; } = false;

        /// <summary>   True to retry failed routine. </summary>
        public static bool RETRY_FAILED_ROUTINE { get; set; } = false;

        /// <summary>   True if restore in progress. </summary>
        public static bool RESTORE_IN_PROGRESS { get; set; } = false;


        /// <summary>   True if MySQL database restore in progress. </summary>
        public static bool MYSQLDB_RESTORE_IN_PROGRESS { get; set; } = false;

        /// <summary>   True if exchange restore in progress. </summary>
        public static bool EXCHANGE_RESTORE_IN_PROGRESS { get; set; }

        /// <summary>   True if FIB restore in progress. </summary>
        public static bool FIB_RESTORE_IN_PROGRESS { get; set; }


        /// <summary>   Timer restore interval. </summary>
        public static int tmrRestore_Interval { get; set; } = 0;

        /// <summary>   Timer Counter Interval. </summary>
        public static int tmrCounter_Interval { get; set; } = 0;

        /// <summary>   True to retry failed mdb. </summary>
        public static bool RETRY_FAILED_MDB { get; set; } = false;

        /// <summary>   Number of MDB retries. </summary>
        public static int MDB_RETRY { get; set; } = 0;


        #region "Patch/Base & Split Sucess and Failed Count from database"

        /// <summary>   Number of bases. </summary>
        public static long BASE_COUNT { get; set; }

        /// <summary>   Number of patches. </summary>
        public static long PATCH_COUNT { get; set; }

        /// <summary>   Number of splits. </summary>
        public static long SPLIT_COUNT { get; set; }

        #endregion


        #region EXCHANGE

        /// <summary>
        /// / EXCHANGE
        /// </summary>
        ///
        /// <value> Number of exchange restores. </value>

        public static long ExchRestoreCount { get; set; } = 0;

        #endregion

    }

    /// <summary>
    /// Derives from RestoreList and also holds a separate RestoreList in cRestoreList. The
    /// inherited members and the wrapped record are distinct objects, so setting Status or
    /// SubStatus here does not touch cRestoreList's own Status or SubStatus.
    /// </summary>
    public class Coll_Restore : RestoreList
    {
        // Keeps hold of which Coll_Restore objects are FULL or PATCH
        // Applying patch will require number of base exist or to be downloaded
        // db Update require the number also

        public RestoreList cRestoreList { get; set; }
        /// <summary>
        /// This hides nothing; it redeclares RestoreList.Status with the same type. Code that holds
        /// the object as RestoreList reads the base property, and code that holds it as
        /// Coll_Restore reads this one.
        /// </summary>
        public int Status { get; set; }
        /// <summary>
        /// Like Status, this is a separate property from RestoreList.SubStatus. The value seen
        /// depends on the static type of the reference used.
        /// </summary>
        public string SubStatus { get; set; }

        /// <summary>
        /// Leaves cRestoreList null and Status at 0. Callers must assign them before use.
        /// </summary>
        public Coll_Restore() { }
        /// <summary>
        /// Stores the given list by reference without copying it, so later changes to lstRestore
        /// are visible through cRestoreList.
        /// </summary>
        public Coll_Restore(RestoreList lstRestore, int iStatus, string sSubStatus)
        {
            // The inherited RestoreList fields of this object are not filled from lstRestore. Only
            // the wrapper fields are set.
            cRestoreList = lstRestore;
            Status = iStatus;
            SubStatus = sSubStatus;
        }
    }

    /// <summary>
    /// Lightweight pairing of a catalogue id with a file name. Duplicate starts at 0 and is only
    /// changed by code outside this class.
    /// </summary>
    public class FinalList
    {
        // Final Restore List with filters applied, shows only RESTORE = TRUE
        public long CatID { get; set; }
        public string Filename { get; set; }

        /// <summary>
        /// 0 until a caller marks the entry. This constructor never sets it.
        /// </summary>
        public int Duplicate { get; set; } = 0;


        /// <summary>
        /// Both values are stored as given. A null sFile stays null in Filename.
        /// </summary>
        public FinalList(long lngCatID, string sFile)
        {
            CatID = lngCatID;
            Filename = sFile;
        }
        
    }

    /// <summary>
    /// Per-file restore record. Properties prefixed with bs hold a second copy of the values for
    /// the base set the file points to, so a patch and its base can be tracked side by side. The
    /// constructor fills only the non-bs side; every bs member keeps its initializer or the type
    /// default until assigned elsewhere.
    /// </summary>
    public class RestoreList
    {
        #region "SplitInfo Table"

        /// <summary>   Identifier for the split catalogue. </summary>
        public long SplitCatID { get; set; }
        
        /// <summary>   Size of the splitsize. </summary>
        public long Splitsize { get; set; }
        
        /// <summary>   Identifier for the split. </summary>
        public long SplitID { get; set; }
        
        /// <summary>   Name of the splitstore. </summary>
        public string splitStorename { get; set; }
        
        /// <summary>   Name of the split. </summary>
        public string SplitName { get; set; }
        
        /// <summary>   True to bsplit. </summary>
        public bool bsplit { get; set; } = false;

        /// <summary>   The restore location. </summary>
        public static string Restore_LOC { get; set; }

        #endregion

        #region "Catalog Table"

        /// <summary>   Identifier for the catalog. </summary>
        public long CatID { get; set; }
        
        /// <summary>   Identifier for the long path. </summary>
        public long LongPathID { get; set; }
        
        /// <summary>   Identifier for the l path. </summary>
        public long LPathID { get; set; }
        
        /// <summary>   The date stamp. </summary>
        public DateTime DateStamp { get; set; }

        /// <summary>   The modified date. </summary>
        public DateTime ModifiedDate { get; set; }
        
        /// <summary>   Identifier for the set name. </summary>
        public int SetNameID { get; set; }
        
        /// <summary>   The extension. </summary>
        public string Extension { get; set; }
        
        /// <summary>   The subfolder related to the object. </summary>
        public string SubFolder { get; set; }
        
        /// <summary>   The backup location. </summary>
        public string BackupLocation { get; set; }
        
        /// <summary>   The status. </summary>
        public int Status { get; set; }
        
        /// <summary>   True to restore. </summary>
        public bool Restore { get; set; }
        
        /// <summary>   True to delete. </summary>
        public bool Delete { get; set; }
        
        /// <summary>   The restore status. </summary>
        public int RStatus { get; set; }
        
        /// <summary>   The attributes. </summary>
        public string Attributes { get; set; }
        
        /// <summary>   The method of storage. </summary>
        public int StoreMethod { get; set; }
        
        /// <summary>   The encrypt method. </summary>
        public int EncryptMethod { get; set; }
        
        /// <summary>   The file. </summary>
        public string File { get; set; }
        
        /// <summary>   Filename of the file. </summary>
        public string Filename { get; set; }
        
        /// <summary>   Name of the store. </summary>
        public string StoreName { get; set; }
        
        /// <summary>   Name of the orig. </summary>
        public string OrigName { get; set; }
        
        /// <summary>   The plugin. </summary>
        public string Plugin { get; set; }

        /// <summary>   0 - Normal Backup. 1 - Bit Backup. </summary>
        public int BitBackupModule { get; set; }
        
        /// <summary>   The trf result. </summary>
        public int TrfResult { get; set; }
        
        /// <summary>   The preparation result. </summary>
        public int PrepResult { get; set; }
        
        /// <summary>   Name of the patch. </summary>
        public string PatchName { get; set; }
        
        /// <summary>   Full pathname of the full p folder file. </summary>
        public string FullPFolder { get; set; }
        
        /// <summary>   The dependent folder. </summary>
        public string DependentFolder { get; set; }
        
        /// <summary>   Name of the base patch. </summary>
        public string BasePatchName { get; set; }
        
        /// <summary>   Full name of the set. </summary>
        public string SetName { get; set; }
        
        /// <summary>   Zero-based index of the file. </summary>
        public int FileIndex { get; set; }
        
        /// <summary>   The original size. </summary>
        public double OrigSize { get; set; }
        
        /// <summary>   Size of the prep. </summary>
        public double PrepSize { get; set; }
        
        /// <summary>   The stage. </summary>
        public int Stage { get; set; }
        
        /// <summary>   The sub status. </summary>
        public string SubStatus { get; set; }
        
        /// <summary>   True if on the server. </summary>
        public bool Server { get; set; }
        
        /// <summary>   True if local. </summary>
        public bool Local { get; set; }
        
        /// <summary>   True if cloud. </summary>
        public bool Cloud { get; set; }
        
        /// <summary>   True to have disk. </summary>
        public bool HaveDisk { get; set; }
        
        /// <summary>   Source of the d crp. </summary>
        public string DCRP_SOURCE { get; set; }
        
        /// <summary>   Source of the d cmp. </summary>
        public string DCMP_SOURCE { get; set; }
        
        /// <summary>   S of the bs d. </summary>
        public string bsDCRP_SOURCE { get; set; }
        
        /// <summary>   S of the bs d. </summary>
        public string bsDCMP_SOURCE { get; set; }
        
        /// <summary>   The d cmp status. </summary>
        public int DCMP_STATUS { get; set; }
        
        /// <summary>   Destination of the d cmp. </summary>
        public string DCMP_DEST { get; set; }
        
        /// <summary>   Destination of the bs d cmp. </summary>
        public string bsDCMP_DEST { get; set; }
        
        /// <summary>   X/completed. </summary>
        public double Extract_Completed { get; set; }
        
        /// <summary>   True if base exists. </summary>
        public bool BASE_EXISTS { get; set; }
        
        /// <summary>   True if patch exists. </summary>
        public bool PATCH_EXISTS { get; set; }

        // bsVariables used to keep a backup of the original values
        // REMARKS: BaseSet are pointing to its respective (CopyCatID)
        /// <summary>   Identifier for the catalogue of the bs. </summary>
        public long bsCatID { get; set; }
        
        /// <summary>   True if bs on the server. </summary>
        public bool bsServer { get; set; }
        
        /// <summary>   True if bs local. </summary>
        public bool bsLocal { get; set; }

        /// <summary>   True if bs cloud. </summary>
        public bool bsCloud { get; set; }

        /// <summary>
        /// Like the other bs location flags, this starts false and is not set by either
        /// constructor.
        /// </summary>
        public bool bsHaveDisk { get; set; }
        
        /// <summary>   The bs Ext. </summary>
        public string bsExt { get; set; }

        /// <summary>   The bs sub folder. </summary>
        public string bsSubFolder { get; set; }
        
        /// <summary>   Name of the bs store. </summary>
        public string bsStoreName { get; set; }
        
        /// <summary>   The bs attributes. </summary>
        public string bsAttributes { get; set; }
        
        /// <summary>   The bs encrypt method. </summary>
        public int bsEncryptMethod { get; set; }
        
        /// <summary>   Name of the bs base patch. </summary>
        public string bsBasePatchName { get; set; }
        
        /// <summary>   Name of the bs patch. </summary>
        public string bsPatchName { get; set; }
        
        /// <summary>   The bs backup location. </summary>
        public string bsBackupLocation { get; set; }
        
        /// <summary>   The bs original size. </summary>
        public double bsOrigSize { get; set; }
        
        /// <summary>   Size of the bs prep. </summary>
        public double bsPrepSize { get; set; }
        
        /// <summary>   The number of bs splits. </summary>
        public int bsSplitCount { get; set; }
        
        /// <summary>   The bs base. </summary>
        public string bsBASE_FILE { get; set; }
        
        /// <summary>   The bs patch. </summary>
        public string bsPATCH_FILE { get; set; }

        /// <summary>   The download completed. </summary>
        public double DownloadCompleted { get; set; }

        /// <summary>   True if database update done. </summary>
        public bool DB_UPDATE_DONE { get; set; }

        /// <summary>   True if download failed. </summary>
        public bool DOWNLOAD_FAILED { get; set; }

        /// <summary>   True if decrypt failed. </summary>
        public bool DECRYPT_FAILED { get; set; }

        /// <summary>   True if decompress failed. </summary>
        public bool DECOMPESS_FAILED { get; set; }

        /// <summary>   True if decompressed file does not exist. </summary>
        public bool DECOMPESSED_FILE_NOT_EXIST { get; set; }

        /// <summary>   True if apply patch failed. </summary>
        public bool BB_APPLYPATCH_FAILED { get; set; }

        /// <summary>   True if bs download failed. </summary>
        public bool bsDOWNLOAD_FAILED { get; set; }

        /// <summary>   True if bs decrypt failed. </summary>
        public bool bsDECRYPT_FAILED { get; set; }

        /// <summary>   True if bs decompress failed. </summary>
        public bool bsDECOMPESS_FAILED { get; set; }

        /// <summary>   The bs d cmp status. </summary>
        public int bsDCMP_STATUS { get; set; }

        /// <summary>   True if exchange file. </summary>
        [DefaultValue(false)]
        public bool EXCH_FILE { get; set; }

        /// <summary>   The exchange status. </summary>
        public string EXCH_STATUS { get; set; }

        /// <summary>   The exchange stage. </summary>
        public int EXCH_STAGE { get; set; }

        /// <summary>   The number of splits. </summary>
        public int SplitCount { get; set; }

        #region Cloud

        /// <summary>   True to g drive. </summary>
        public bool GDrive { get; set; } = false;
        
        /// <summary>   The amazon s 3. </summary>
        public bool AmazonS3 { get; set; } = false;
        
        /// <summary>   The dropbox. </summary>
        public bool Dropbox { get; set; } = false;
        
        /// <summary>   The one drive. </summary>
        public bool OneDrive { get; set; } = false;

        /// <summary>   The cloud backup location. </summary>
        public string CloudBackupLocation { get; set; } = "";

        /// <summary>   Identifier for the google drive file. </summary>
        public string GoogleDriveFileID { get; set; } = "";

        /// <summary>   Identifier for the one drive file. </summary>
        public string OneDriveFileID { get; set; } = "";

        /// <summary>   Identifier for the s 3. </summary>
        public int S3ID { get; set; } = 0;

        /// <summary>   Identifier for the DBX. </summary>
        public int DBXID { get; set; } = 0;
        
        /// <summary>   Identifier for the od. </summary>
        public int ODID { get; set; } = 0;

        /// <summary>   Identifier for the gd. </summary>
        public int GDID { get; set; } = 0;
        
        /// <summary>   True if bs g drive. </summary>
        public bool bsGDrive { get; set; } = false;
        
        /// <summary>   True to enable, bs amazon s 3. </summary>
        public bool bsAmazonS3 { get; set; } = false;
        
        /// <summary>   True to enable, bs dropbox. </summary>
        public bool bsDropbox { get; set; } = false;
        
        /// <summary>   True to enable, bs one drive. </summary>
        public bool bsOneDrive { get; set; } = false;

        /// <summary>   The bs cloud backup location. </summary>
        public string bsCloudBackupLocation { get; set; } = "";

        /// <summary>   Identifier for the bs google drive file. </summary>
        public string bsGoogleDriveFileID { get; set; } = "";

        /// <summary>   Identifier for the bs one drive file. </summary>
        public string bsOneDriveFileID { get; set; } = "";

        /// <summary>   Identifier for the bs s 3. </summary>
        public int bsS3ID { get; set; } = 0;

        /// <summary>   Identifier for the bs od. </summary>
        public int bsODID { get; set; } = 0;

        /// <summary>   Identifier for the bs gd. </summary>
        public int bsGDID { get; set; } = 0;

        /// <summary>   Identifier for the bs DBX. </summary>
        public int bsDBXID { get; set; } = 0;

        #endregion

        #region "Encryption Key"

        /// <summary>   The ukey value. </summary>
        public string UKEY_VALUE { get; set; } = "";

        /// <summary>   The bs ukey value. </summary>
        public string bsUKEY_VALUE { get; set; } = "";

        /// <summary>   The hkey value. </summary>
        public string HKEY_VALUE { get; set; } = "";

        /// <summary>   The bs hkey value. </summary>
        public string bsHKEY_VALUE { get; set; } = "";

        #endregion


        #region "HyperV Feature Variables"

        /// <summary>   The hyper v export status. </summary>
        public int HyperVExportStatus { get; set; } = 0;

        /// <summary>   Identifier for the hyper v catalog. </summary>
        public long HyperVCatID { get; set; } = 0;

        #endregion

        #endregion


        #region "Variables used during runtime"

        /// <summary>   True if destination path too long. </summary>
        public bool DestPathTooLong { get; set; } = false;
        
        /// <summary>   True if new server decrypt issue. </summary>
        public bool bNewServerDecryptIssue { get; set; } = false;
        
        /// <summary>   True if bs new server decrypt issue. </summary>
        public bool bBSNewServerDecryptIssue { get; set; } = false;
        
        /// <summary>   The patch. </summary>
        public int Patch { get; set; } = 0;
        
        /// <summary>   True to retry. </summary>
        public bool Retry { get; set; } = false;
        
        /// <summary>   The exception. </summary>
        public string Exception { get; set; } = "";

        /// <summary>   Status of the crypto system. </summary>
        public string CryptoSys_Status { get; set; } = "";

        /// <summary>   True if not exist in local. </summary>
        public bool Not_Exist_In_Local { get; set; } = false;

        /// <summary>   Name of the my sql d cmp file. </summary>
        public string MySQL_DCMP_FileName { get; set; } = ""; // decrypted file name -- required to fetch MYSQL DB

        /// <summary>   True if split not exist in bb. </summary>
        public bool Split_NotExistInBB { get; set; } = false;

        /// <summary>   True if bs split not exist in bb. </summary>
        public bool bsSplit_NotExistInBB { get; set; } = false;

        /// <summary>   True if bs not exist in local. </summary>
        public bool bsNot_Exist_In_Local { get; set; } = false;

        /// <summary>   True if bs split. </summary>
        public bool bsSplit { get; set; } = false;

        /// <summary>   The bs stage. </summary>
        public int bsStage { get; set; } = 0;

        /// <summary>   True if chunk download triggered. </summary>
        public bool bChunkDownloadTriggered { get; set; } = false;

        /// <summary>   True if RS unite failed. </summary>
        public bool RS_UNITE_FAILED { get; set; } = false;

        /// <summary>   True if invalid decryption password exception. </summary>
        public bool InvalidDecryptionPasswordException { get; set; } = false;

        /// <summary>   Number of zip header issue retries. </summary>
        public int ZipHeaderIssue_RetryCount { get; set; } = 0;

        /// <summary>   True if bs invalid decryption password exception. </summary>
        public bool bsInvalidDecryptionPasswordException { get; set; } = false;
        
        /// <summary>   True if plugin restore failed. </summary>
        public bool PLUGIN_RESTORE_FAILED { get; set; } = false;

        /// <summary>   True if longpath restore failed. </summary>
        public bool LONGPATH_RESTORE_FAILED { get; set; } = false;

        /// <summary>   True to retry download. </summary>
        public bool Retry_Download { get; set; } = false;

        /// <summary>   True to retry bs download. </summary>
        public bool bsRetry_Download { get; set; } = false;

        /// <summary>   True if split. </summary>
        public bool Split { get; set; } = false;
        
        /// <summary>   True to have dependent file. </summary>
        public bool HasDependentFile { get; set; } = false;
        
        /// <summary>   Identifier for the bb catalogue. </summary>
        public long BBCatID { get; set; } = 0;

        /// <summary>   Number of bb chunks. </summary>
        public long BBChunkCount { get; set; } = 0; // BB - Updated during download of BACKUP.DB

        /// <summary>   Name of the rs executable file. </summary>
        public string RSExeFile { get; set; } = ""; // RSUNITE Executable Full file NAME.

        /// <summary>   True to retry download batch level. </summary>
        public bool RetryDownload_BatchLevel { get; set; } = false;
        

        #endregion

        #region "Constructor"

        /// <summary>   Initializes a new instance of the RestoreList class. </summary>
        public RestoreList() { }

        /// <summary>   
        /// Initializes a new instance of the RestoreList class. 
        /// </summary>
        ///
        /// <param name="lngCatID">             Identifier for the catalogue. </param>
        /// <param name="lngLongPathID">        Identifier for the long path. </param>
        /// <param name="lngLPathID">           Identifier for the l path. </param>
        /// <param name="dtDateStamp">          The date stamp. </param>
        /// <param name="dtModifiedDate">       Date the modified. </param>
        /// <param name="iSetNameID">           Identifier for the set name. </param>
        /// <param name="sExt">                 The extent. </param>
        /// <param name="sSubFolder">           The sub folder. </param>
        /// <param name="sBkupLoc">             The backup location. </param>
        /// <param name="bRestore">             True to restore. </param>
        /// <param name="bDelete">              True to delete. </param>
        /// <param name="iRStatus">             The status. </param>
        /// <param name="sAttributes">          The attributes. </param>
        /// <param name="iStoreMethod">         The store method. </param>
        /// <param name="iEncryptMethod">       The encrypt method. </param>
        /// <param name="sFile">                The file. </param>
        /// <param name="sFilename">            Filename of the file. </param>
        /// <param name="sStoreName">           Name of the store. </param>
        /// <param name="sOrigName">            Name of the original. </param>
        /// <param name="sPlugin">              The plugin. </param>
        /// <param name="iTrfResult">           The trf result. </param>
        /// <param name="iPrepResult">          The preparation result. </param>
        /// <param name="iPatch">               The patch. </param>
        /// <param name="sPatchName">           Name of the patch. </param>
        /// <param name="sFullPFolder">         Pathname of the full p folder. </param>
        /// <param name="sDependentFolder">    Pathname of the dependent folder. </param>
        /// <param name="sBasePatchName">       Name of the base patch. </param>
        /// <param name="sSetName">             Name of the set. </param>
        /// <param name="dblOrigSize">          Size of the orig. </param>
        /// <param name="dblPrepSize">          Size of the preparation. </param>
        /// <param name="iBitBackupModule">     The bit backup module. </param>
        /// <param name="split">                True to split. </param>
        /// <param name="iSplitCount">          Number of splits. </param>
        /// <param name="sCloudBackupLocation"> The cloud backup location. </param>
        /// <param name="sGoogleDriveFileID">   Identifier for the google drive file. </param>
        /// <param name="sOneDriveFileID">      Identifier for the one drive file. </param>
        /// <param name="iS3ID">                Identifier for the amazon s 3. </param>
        /// <param name="iDbxID">               Identifier for the dropbox. </param>
        /// <param name="iODID">                Identifier for the one drive. </param>
        /// <param name="iGDID">                Identifier for the google drive. </param>
        /// <param name="lngBBCatID">           Identifier for the bb catalogue. </param>
        /// <param name="_lngHypVCatID">        Identifier for the lng hyp v catalogue. </param>
        /// <param name="iStage">               The stage. </param>
        /// <param name="bHasDependentFile">    True to has dependent file. </param>
        /// <param name="sUKey">                The u key. </param>
        /// <param name="sHKey">                The h key. </param>

        public RestoreList(long lngCatID, long lngLongPathID, long lngLPathID, DateTime dtDateStamp, DateTime dtModifiedDate, int iSetNameID, string sExt, string sSubFolder, string sBkupLoc, 
                        bool bRestore, bool bDelete, int iRStatus, string sAttributes, int iStoreMethod, int iEncryptMethod, string sFile, string sFilename, string sStoreName, string sOrigName,
                        string sPlugin, int iTrfResult, int iPrepResult, int iPatch, string sPatchName, string sFullPFolder, string sDependentFolder, string sBasePatchName, string sSetName,
                        double dblOrigSize, double dblPrepSize, int iBitBackupModule, bool split, int iSplitCount,
                        string sCloudBackupLocation, string sGoogleDriveFileID, string sOneDriveFileID, int iS3ID, int iDbxID, int iODID, int iGDID, long lngBBCatID, long _lngHypVCatID,
                        int iStage = 0, bool bHasDependentFile = false, string sUKey = "", string sHKey = "")
        {
            // The assignments below copy constructor arguments straight into the catalogue fields
            // with no validation. Nulls, zeros and negative sizes pass through unchanged.
            CatID = lngCatID;
            LongPathID = lngLongPathID;
            LPathID = lngLPathID;
            DateStamp = dtDateStamp;
            ModifiedDate = dtModifiedDate;
            SetNameID = iSetNameID;
            Extension = sExt;
            SubFolder = sSubFolder;
            BackupLocation = sBkupLoc;
            Restore = bRestore;
            Delete = bDelete;
            RStatus = iRStatus;
            Attributes = sAttributes;
            StoreMethod = iStoreMethod;
            EncryptMethod = iEncryptMethod;
            File = sFile;
            Filename = sFilename;
            StoreName = sStoreName;
            OrigName = sOrigName;
            Plugin = sPlugin;
            TrfResult = iTrfResult;
            PrepResult = iPrepResult;
            // Patch is set from iPatch here. The parameterless constructor leaves it at its
            // initializer of 0.
            Patch = iPatch;
            PatchName = sPatchName;
            FullPFolder = sFullPFolder;
            DependentFolder = sDependentFolder;
            // This comes from an optional parameter, so callers that omit it get false.
            HasDependentFile = bHasDependentFile;
            BasePatchName = sBasePatchName;
            SetName = sSetName;
            BitBackupModule = iBitBackupModule;
            OrigSize = dblOrigSize;
            PrepSize = dblPrepSize;
            // The four failure flags are cleared explicitly so a freshly built record always
            // starts with no recorded failure, whatever the property defaults are.
            BB_APPLYPATCH_FAILED = false;
            DOWNLOAD_FAILED = false;
            DECRYPT_FAILED = false;
            DECOMPESS_FAILED = false;
            // Stage takes iStage, which defaults to 0 when the caller omits it.
            Stage = iStage;
            if (iStage > 0)
                bsStage = iStage;

            // Decompression status always starts at 0 for a new record.
            DCMP_STATUS = 0;
            bsStage = 0;
            // Split comes from the caller, while bsplit from the SplitInfo region is always forced
            // to false here. The two are independent flags.
            Split = split;
            bsplit = false;
            // SplitCount is stored as given. The constructor does not check it against Split, so a
            // record can carry Split false with a non-zero count, or the reverse.
            SplitCount = iSplitCount;
            
            // These overwrite the "" initializers with the arguments. Passing null leaves these
            // properties null, not empty.
            CloudBackupLocation = sCloudBackupLocation;
            GoogleDriveFileID = sGoogleDriveFileID;
            OneDriveFileID = sOneDriveFileID;
            // The cloud ids are stored as given. Their initializer is 0, so a 0 passed here cannot
            // be told apart from an unset id.
            S3ID = iS3ID;
            DBXID = iDbxID;
            ODID = iODID;
            GDID = iGDID;

            // BBCatID is taken from the caller. BBChunkCount is not set here and stays 0.
            BBCatID = lngBBCatID;

            Stage = iStage;

            // A HyperVCatID of 0 is indistinguishable from the initializer value.
            HyperVCatID = _lngHypVCatID;

            // The keys default to "" when omitted, but an explicit null argument is stored as
            // null. The bs key values are not touched and stay "".
            UKEY_VALUE = sUKey;
            HKEY_VALUE = sHKey;
        }
        #endregion
    }

    /// <summary>
    /// Plain catalogue record for a virtual machine entry. All six fields are set once from the
    /// constructor, and nothing here validates them.
    /// </summary>
    public class HyperVCatalog
    {
        public long HyperVCatID { get; set; }
        /// <summary>
        /// Reference to another catalogue id. Its meaning alongside IsDifferential is decided by
        /// callers, not by this class.
        /// </summary>
        public long FullRefID { get; set; }
        public bool IsDifferential { get; set; }
        public string HyperVName { get; set; }
        public long Filesize { get; set; }
        public long FileCount { get; set; }


        /// <summary>
        /// Arguments map one to one onto the properties in the order declared, for example the
        /// third argument is IsDifferential and the fifth is Filesize.
        /// </summary>
        public HyperVCatalog(long _lngHCatID, long _lngFullRefID, bool _bIsDiff, string _sHypName, long _lngFSize, long _lngFCount = 0)
        {
            HyperVCatID = _lngHCatID;
            FullRefID = _lngFullRefID;
            IsDifferential = _bIsDiff;
            HyperVName = _sHypName;
            Filesize = _lngFSize;
            FileCount = _lngFCount;
        }
    }

    /// <summary>
    /// Describes one split part of a catalogue file. SplitCatID links it back to the owning
    /// catalogue id.
    /// </summary>
    public class Split_List
    {
        #region "SplitInfo Table"

        public long SplitCatID { get; set; }
        public long Splitsize { get; set; }
        public long SplitID { get; set; }
        public string splitStorename { get; set; }
        public string SplitName { get; set; }
        public bool bsplit { get; set; } = false;

        /// <summary>
        /// Static, so every Split_List shares a single restore location.
        /// </summary>
        public static string Restore_LOC { get; set; }

        #endregion

        #region "Catalog Table"

        public int RStatus { get; set; }
        public string DCRP_SOURCE { get; set; }
        public string DCMP_SOURCE { get; set; }
        public string bsDCRP_SOURCE { get; set; }
        public string bsDCMP_SOURCE { get; set; }
        public int DCMP_STATUS { get; set; }
        public string DCMP_DEST { get; set; }
        public string bsDCMP_DEST { get; set; }
        /// <summary>
        /// Per-part retry counter. It starts at 0 and is not set by the constructor.
        /// </summary>
        public int iRetry { get; set; } = 0;

        /// <summary>   The chunk's delete stage (FenneFen): 0 waiting, 1 deleting, 2 done. </summary>
        public int Stage { get; set; }


        public string GoogleDriveFileID { get; set; } = "";
        public string OneDriveFileID { get; set; } = "";
        /// <summary>
        /// The bs drive ids keep their "" initializer, since the constructor never assigns them.
        /// </summary>
        public string bsGoogleDriveFileID { get; set; } = "";
        public string bsOneDriveFileID { get; set; } = "";


        #endregion

        /// <summary>
        /// The parameters share names with the properties, so the this. qualifier is required.
        /// Without it each line would assign a parameter to itself and the properties would stay at
        /// their defaults.
        /// </summary>
        public Split_List(long SplitID, string StoreName, string SplitName, long Splitsize, long CatID, int iRStatus, string sGoogleDriveFileID, string sOneDriveFileID, int iStage = 0)
        {
            this.Stage = iStage;
            this.SplitID = SplitID;
            this.splitStorename = StoreName;
            this.SplitName = SplitName;
            this.Splitsize = Splitsize;
            // The CatID argument is stored as SplitCatID. This class has no property named CatID.
            this.SplitCatID = CatID;
            this.RStatus = iRStatus;
            // No this. is needed here because the parameter names differ from the property names.
            // A null argument replaces the "" initializer with null.
            GoogleDriveFileID = sGoogleDriveFileID;
            OneDriveFileID = sOneDriveFileID;
        }
    }

    /// <summary>
    /// Cloud account record. Key, secret and token values are held as plain strings exactly as
    /// passed to the constructor.
    /// </summary>
    public class gDrive_Info
    {
        #region "Cloud Info"

        public int CloudID { get; set; }
        public int CloudType { get; set; }
        /// <summary>
        /// Declared long, but the constructor takes an int, so only values in the int range can
        /// arrive through it.
        /// </summary>
        public long SetID { get; set; }
        public string AccessKey { get; set; }
        public string SecretKey { get; set; }
        public string BucketName { get; set; }
        public int Status { get; set; }
        public string Region { get; set; }
        public string RootFolder { get; set; }
        public string VersionNo { get; set; }
        /// <summary>
        /// The Dropbox fields default to "" both here and in the constructor's optional parameters.
        /// Callers for other cloud types can omit them.
        /// </summary>
        public string Dbx_RedirectURI { get; set; } = "";
        public string Dbx_AccessToken { get; set; } = "";
        public string Dbx_RefreshToken { get; set; } = "";


        #endregion

        /// <summary>
        /// Arguments are copied without checks. An explicit null for any Dropbox parameter is
        /// stored as null rather than "".
        /// </summary>
        public gDrive_Info(int iCloudID, int iCloudType, int iSetID, string sAccessKey, string sSecretKey, string sBucketName, int iStatus, string sRegion, string sRootFolder, string sVersionNo,
            string _dbxRedirectURI = "", string _dbxAccessToken = "", string _dbxRefreshToken = "")
        {
            CloudID = iCloudID;
            CloudType = iCloudType;
            // Implicit widening from int to long. Every int value fits, so nothing is lost here.
            SetID = iSetID;
            AccessKey = sAccessKey;
            SecretKey = sSecretKey;
            BucketName = sBucketName;
            Status = iStatus;
            Region = sRegion;
            RootFolder = sRootFolder;
            VersionNo = sVersionNo;
            Dbx_RedirectURI = _dbxRedirectURI;
            Dbx_AccessToken = _dbxAccessToken;
            Dbx_RefreshToken = _dbxRefreshToken;
        }
    }
}
