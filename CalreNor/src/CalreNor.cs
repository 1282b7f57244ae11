/*
 * Removes backup copies that fall outside a backup set's retention rules and keeps the catalog
 * database in line with what remains. The constructor reads registry settings, builds an Access or
 * SQL Server connection string and reads an optional minute limit. Start_Sync then loads the set's
 * schedule and walks its BackupAudit history newest first. It either purges whole backup
 * extensions or, when KLV is on, walks each file's catalog versions to pick which to delete. For
 * single versions the server copy goes first and the database rows only after that succeeds; for a
 * whole extension the rows go first. Retention settings and the stop flag are static and shared by
 * all steps, and both an elapsed-minute limit and a selected-file limit set that flag so the purge
 * loops stop early.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Reflection;
using VelreVel;

namespace CalreNor
{
    /// <summary>
    /// The working lists, FTP client and audit table belong to each instance. The retention
    /// settings, the stop flag and the completion flag are static. Separate instances in one
    /// process therefore see the same values, and a later constructor or get_Schedule_Info call
    /// changes them for all of them.
    /// </summary>
    public class CalreNor
    {
        // Objects...
        protected LogWriter log = new LogWriter();
        /// <summary>
        /// Holds the mirror, cloud and copy-to-disk root folders. Load_Registry fills them from the
        /// registry and Purge_File_In_Other_Locations reads them. An empty root makes that location
        /// be skipped with a log line.
        /// </summary>
        private Schedule Sch_Prop = new Schedule();
        /// <summary>
        /// One FTP client serves every server-side delete in a run. Each delete site recreates it
        /// when the reference is null, so the purge does not depend on this initializer.
        /// </summary>
        private FTPClient objFtp = new FTPClient();
        /// <summary>
        /// Holds distinct source files of the set. Both get_Files_List and
        /// get_Files_For_Purge_If_Deleted replace it, so whichever ran last owns the contents, and
        /// neither reads the other's list.
        /// </summary>
        private List<Files_List> lstFiles = new List<Files_List>();
        /// <summary>
        /// Filled only by get_Files_Info, with one entry per catalog row of the searched extension,
        /// ordered by catalog ID.
        /// </summary>
        private List<Files_Collection> lstFilesColl = new List<Files_Collection>();
        /// <summary>
        /// Holds the versions of the single file being examined, newest first.
        /// get_File_Versions_Info replaces it and then calls examine_File or purge_All_Versions,
        /// which index it by position. Any new query in between would swap the list under them.
        /// </summary>
        private List<File_Versions> lstFileVersions = new List<File_Versions>();

        /// <summary>
        /// Holds the BackupAudit rows for the set, newest first, loaded by get_BackupAudit_Info and
        /// walked by examine_BackupSet. get_Files_Info and get_Files_For_Purge_If_Deleted set it to
        /// null when they finish. check_Eligible and check_File_Eligible read its row count.
        /// </summary>
        private DataTable dtBackupAuditInfo = new System.Data.DataTable();
        private DataTable dtSchedule_Info = new System.Data.DataTable();

        /// <summary>
        /// Measures the run against the PurgeMinutes cap. Each time check compares
        /// Elapsed.TotalMinutes with PurgeMinutes using &lt;=, so with a cap of 20 the first check
        /// at or after 20 minutes stops the work.
        /// </summary>
        private Stopwatch swPurge = new Stopwatch();
        /// <summary>
        /// Holds the extensions, with slashes removed, under which examine_File purged at least one
        /// version. Remove_FTP_Directory reads it to find server folders that may now be empty. The
        /// list is never cleared, so on a reused instance it still holds entries from earlier
        /// calls.
        /// </summary>
        private List<string> Purged_Extns = new List<string>();

        // properties...
        private int lengthcmdArgs;
        /// <summary>
        /// Public and static, so code without an instance can read whether a run finished.
        /// Start_Sync also returns it.
        /// </summary>
        public static bool SyncPurge_Completed = false;
        /// <summary>
        /// Holds the last status text. get_Status_Message returns it, and Update_Status_Message
        /// copies it into BCComplete.ini when that file exists.
        /// </summary>
        private string STATUS_MESSAGE { get; set; }

        // Instance variables...        
       
        private static int SESSION_LOG = 0;
        private static int BACKUP_LOG = 1;
        private static int DEBUG_LOG = 2;
        private static int BOTH_LOG = 3;

        /// <summary>
        /// One of these is passed as the second argument of every WriteLog call here. LOG0 carries
        /// the per-set and per-file decision lines and the summary. LOG3 carries call traces,
        /// queries, settings and exceptions. The third argument is one of the target values above.
        /// </summary>
        private static int LOG0 = 0;
        private static int LOG1 = 1;
        private static int LOG2 = 2;
        private static int LOG3 = 3;

        /// <summary>
        /// True when the schedule's Permanent column converts to 1. It switches examine_BackupSet
        /// from deleting a whole extension to examining each file's versions. It also makes
        /// examine_File keep the newest Purge_KLV_Versions_To_Keep versions of each file and turns
        /// on the PermExt rename after a purge.
        /// </summary>
        static private bool KLV_Enabled { get; set; }

        /// <summary>
        /// Set by the PurgeMinutes check anywhere in the run and by the MaxSyncTransactions check
        /// in examine_File. Once it is true, every purge loop breaks at its next check. Only the
        /// constructor sets it back to false.
        /// </summary>
        static private bool MAX_Limit_Exceeded { get; set; }

        /// <summary>
        /// The set's display name from SetNames, used only in log lines. An empty name keeps the
        /// earlier value.
        /// </summary>
        static private string SetName { get; set; }
        /// <summary>
        /// The extension of the oldest audit row when that row is flagged Permanent. With a single
        /// audit row it stays empty. get_Files_Info searches the catalog under it, and examine_File
        /// renames the last retained version into it after a purge.
        /// </summary>
        static private string PermExt { get; set; }
        /// <summary>
        /// Backup type from the schedule, set to 1 when the column is null or 0. The value 4 turns
        /// on patch and base tracking in examine_File, which keeps a base version while newer patch
        /// versions have been counted.
        /// </summary>
        static private int BUType { get; set; }

        /// <summary>
        /// 0 means retention by the number of backup sets kept, and 1 means retention by age in
        /// days. get_Schedule_Info chooses it from PurgeDays.
        /// </summary>
        static private int SyncMethod { get; set; }
        /// <summary>
        /// The number of newest versions of each file that examine_File always keeps when KLV is
        /// on. It is never below 1 in that case.
        /// </summary>
        static private int Purge_KLV_Versions_To_Keep { get; set; }
        /// <summary>
        /// Only one of these two is filled per schedule: Purge_Sets_To_Keep in set-count mode or
        /// Purge_Days_To_Keep in days mode. The other stays 0.
        /// </summary>
        static private int Purge_Sets_To_Keep { get; set; }
        static private int Purge_Days_To_Keep { get; set; }

        /// <summary>
        /// Turns on the second pass, get_Files_For_Purge_If_Deleted, which removes every version of
        /// files that are gone from disk or excluded from the backup selection.
        /// </summary>
        static private bool Purge_If_Deleted { get; set; }
        /// <summary>
        /// 1 deletes only the server copy. 2 also deletes the copy in each other location flagged
        /// in the version's BackupLocation string.
        /// </summary>
        static private short Purge_Location { get; set; }        
        
        static private bool Is_SET_Eligible { get; set; }
        static private bool Is_Eligible { get; set; }

        static private bool Is_FILE_Eligible { get; set; }
        
        static private string Backup_Location { get; set; }

        static private long Upd_CatID { get; set; }
        static private string Upd_Extension { get; set; }
        static private string Upd_Storename { get; set; }

        /// <summary>
        /// Holds the catalog ID of the patch version most recently reached in the walk (BUType 4
        /// only). It is set earlier in the same pass, so examine_File's purge check matches it only
        /// when the version being purged is itself that patch.
        /// </summary>
        static private long Patch_CatID { get; set; }

        static private long lngMaxSyncTransactions { get; set; }
        static private int intPurgeMinutes { get; set; }

        /// <summary>
        /// RemoteBackup - Sync & Purge object
        /// </summary>
        public CalreNor()
        {
            try
            {                
                WriteDebug("CONSTRUCTOR() CalreNor");

                // The flag is static, so without this reset a limit hit by an earlier instance in
                // the same process would stop this instance's loops at their first check.
                MAX_Limit_Exceeded = false;

                // Load registry values...
                WriteDebug("Load_Registry() Start.");
                // Load_Registry fills the shared DBConn, RKey, BackupSet_Info, Sch_Prop and
                // LogWriter path values. Errors inside it are logged through the writer made by
                // the field initializer, because the replacement writer is only created
                // afterwards.
                Load_Registry();
                WriteDebug("Load_Registry() End.");
                
                // The debug log is removed before the writer is created, so each run starts a
                // fresh file. The path comes from Load_Registry, which must run first.
                if (File.Exists(LogWriter.DEBUG_LOG_PATH))
                    File.Delete(LogWriter.DEBUG_LOG_PATH);
                // The field initializer's writer was created before any path was known. This
                // replacement is made after the paths are set.
                log = new LogWriter();

                log.WriteLog("WELCOME", LOG3, DEBUG_LOG, "SP");

                // The connection string depends on DB_Type and the names loaded from the registry,
                // so this must follow Load_Registry.
                Initiate_Connection();

                // This must follow Load_Registry because an unset BackupSetUp.ini path falls back
                // to DB_Path. The value read here decides whether Start_Sync runs the stopwatch at
                // all.
                get_PurgeMinutes();
            }
            catch (Exception Excp)
            {
                // Any exception here is only logged. The object is still returned, with the
                // settings loaded up to the point of the throw, and Start_Sync will run with them.
                log.WriteLog("Excp(frmBackupProgress_Load) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
            }
        }

        /// <summary>
        /// start_Sync
        /// </summary>
        public bool Start_Sync(int lngSetNameID, string sExt)
        {
            // Runs one purge for a set. sExt is the extension of the backup just made:
            // examine_File compares each file's newest extension with it, and the deleted-file
            // pass looks for files with no catalog row under it. The steps run in order: schedule
            // settings, then the audit pass, then server folder cleanup, then the deleted-file
            // pass, then the summary.
            try
            {
                // Written to the status file so an outside reader sees progress. Later calls
                // overwrite it.
                Update_Status_Message("Sync/Purge Started...");
                log.WriteLog("calling Start_Sync()...", LOG3, DEBUG_LOG, "SP");
                
                // BackupSet_Info is static and every query in the class reads SetNameID from it,
                // so it must be set before get_Schedule_Info runs.
                BackupSet_Info.SetNameID = lngSetNameID;
                BackupSet_Info.Extension = sExt;
                log.WriteLog("SetNameID - " + BackupSet_Info.SetNameID + "; Extension - " + BackupSet_Info.Extension, LOG0, SESSION_LOG, "SP");

                // If the Schedule query returns no row, the retention fields are not reset. They
                // keep their earlier values, either the defaults or those from an earlier set.
                get_Schedule_Info();

                // The stopwatch only runs when a minute limit is set. Every elapsed-time check is
                // gated on the same condition, so an unset limit means no time cap.
                if (BackupSetUp_INI_Info.PurgeMinutes > 0)
                {
                    log.WriteLog("Purge Minutes - " + BackupSetUp_INI_Info.PurgeMinutes + " Minute(s).", LOG3, DEBUG_LOG, "SP");

                    swPurge.Start();
                }

                // MaxSyncTransactions caps how many file versions examine_File selects for
                // deletion. 0 means no cap.
                if (RKey.MaxSyncTransactions > 0)
                    log.WriteLog("MaxSyncTransactions - " + RKey.MaxSyncTransactions + " Minute(s).", LOG3, DEBUG_LOG, "SP");

                // get backup audit info
                get_BackupAudit_Info();

                // Remove empty FTP purged extn directories
                try
                {
                    // Cleanup of emptied server folders runs between the audit-based purge and the
                    // deleted-file purge. Folders emptied by the deleted-file pass are left for
                    // the next run.
                    if ((Counter.Files_Purged > 0) && (Purged_Extns.Count > 0))
                    {
                        // Purged_Extns is filled only by examine_File, so this cleanup only finds
                        // folders emptied by per-file purges. Whole-extension purges in purge_Ext
                        // remove their own folder.
                        Remove_FTP_Directory();
                    }
                }
                catch (Exception Excp)
                {
                    log.WriteLog("Excp(Start_Sync) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
                }

                // get deleted files so we can purge for backup type: INC, MNG, MNGComp, SINGLE
                if (Purge_If_Deleted)
                    get_Files_For_Purge_If_Deleted();

                // The Counter totals are kept outside this class and are not reset here. The
                // summary shows whatever they hold after this run's additions.
                log.WriteLog("***************************************************************************", LOG0, DEBUG_LOG, "SP");
                log.WriteLog("SELECTED  : " + Counter.Files_Selected, LOG0, DEBUG_LOG, "SP");
                log.WriteLog("PURGED    : " + Counter.Files_Purged, LOG0, DEBUG_LOG, "SP");
                if (Counter.Files_NotPurged > 0)
                    log.WriteLog("NOT-PURGED: " + Counter.Files_NotPurged, LOG0, DEBUG_LOG, "SP");
                log.WriteLog("***************************************************************************", LOG0, DEBUG_LOG, "SP");

                // Either limit sets the flag, so this message does not tell which one stopped the
                // run.
                if (MAX_Limit_Exceeded)
                {
                    Update_Status_Message("Max Limit reached so sync/purge stoppped.");
                    log.WriteLog("Max Limit reached so sync/purge stoppped.", LOG0, DEBUG_LOG, "SP");                
                }

                // This overwrites the limit message, so the last status written by a run that gets
                // this far is the purged count.
                Update_Status_Message(Counter.Files_Purged + " file(s) purged successfully.");

                if (BackupSetUp_INI_Info.PurgeMinutes > 0)
                    swPurge.Stop();

                // The flag is static and never reset, so after one successful run every later call
                // returns true even if it fails early.
                SyncPurge_Completed = true;
            }
            catch (Exception Excp)
            {
                log.WriteLog("Excp(Start_Sync) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
            }

            // Returns true if this run or an earlier one in the process got through the whole
            // sequence. An exception anywhere in this method is logged and does not change the
            // flag.
            return SyncPurge_Completed;
        }

        #region -- Get sets to Purge with Audit 

        /// <summary>
        /// Initiate_Connection
        /// </summary>
        private void Initiate_Connection()
        {
            // Only builds the string; no connection is opened here. A DB_Type other than 0 or 1
            // leaves the provisional string set by Load_Registry.
            try
            {
                // For example, DB_Path "D:\RB" and DB_Name_OLDB "Client.mdb" give Data
                // Source=D:\RB\Client.mdb.
                if (DBConn.DB_Type == 0)
                {
                    // Mode=16 opens the Access file exclusively, so no other process can hold it
                    // during the purge.
                    DBConn.ConnectionString = "Provider=Microsoft.Jet.Oledb.4.0; Data Source=" + AppendBS(DBConn.DB_Path) + DBConn.DB_Name_OLDB + "; Mode=16"; // 16 Exclusive , Sharedmode(12)
                }
                else if (DBConn.DB_Type == 1)
                {
                    // Conn_Timeout is appended directly, so it must itself begin with a ";"
                    // separator.
                    DBConn.ConnectionString = "Server=" + DBConn.DB_Server + ";Integrated security=SSPI;database=" + DBConn.DB_Name_SQL + DBConn.Conn_Timeout;
                    // Integrated security is replaced by a SQL login only when both user and
                    // password are non-empty. If either is empty, the Windows-authentication
                    // string above stays.
                    if ((!string.IsNullOrEmpty(DBConn.DB_User)) && (!string.IsNullOrEmpty(DBConn.DB_Pass)))
                        DBConn.ConnectionString = "Server=" + DBConn.DB_Server + ";database=" + DBConn.DB_Name_SQL + ";uid=" + DBConn.DB_User + ";pwd=" + DBConn.DB_Pass + ";Trusted_Connection=False" + DBConn.Conn_Timeout;
                }
            }
            catch (Exception Excp)
            {
                log.WriteLog("Error(Initiate_Connection) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
            }
        }
        
        /// <summary>
        /// Get Schedule Info
        /// </summary>
        private void get_Schedule_Info()
        {
            DataTable dtSchedule_Info = new DataTable();
            string sExt = "";
            int intVal = 0;
            try
            {
                log.WriteLog("calling get_Schedule_Info()...", LOG3, DEBUG_LOG, "SP");
                // Reads the set's schedule joined with its name. Only the first returned row is
                // used, so a second schedule row for the same set is ignored.
                string qryStmt = " SELECT [Name] AS SetName, [Permanent], PurgeDays, SetsOnServer, Purge, PurgeDeleted, BackupLocation, BUType, KLVersion " +
                                 "   FROM [Schedule]" +
                                 "  INNER JOIN SetNames ON Schedule.SetNameID = SetNames.ID" +
                                 "  WHERE SetNames.ID = " + BackupSet_Info.SetNameID;
                log.WriteLog("QUERY     : " + qryStmt, LOG3, DEBUG_LOG, "SP");

                // A null or empty result leaves every retention field untouched, but the settings
                // summary below is still logged.
                dtSchedule_Info = CalreNorDAL.get_Data(qryStmt, "dtSchedule_Info");

                if (dtSchedule_Info != null)
                {
                    // The presets are applied before any column is read, so a null column yields
                    // the default rather than a value left from an earlier set.
                    if (dtSchedule_Info.Rows.Count > 0)
                    {
                        // preset values
                        KLV_Enabled = false;
                        Purge_If_Deleted = false;
                        SyncMethod = 1;   // Days
                        Purge_Location = 1; // ServerOnly
                        Purge_KLV_Versions_To_Keep = 0;
                        Purge_Sets_To_Keep = 0;
                        Purge_Days_To_Keep = 0;
                        BUType = 1; // Legacy mode
                        
                        // values from Schedule Table
                        sExt = Convert.ToString(dtSchedule_Info.Rows[0]["SetName"] == DBNull.Value ? "" : Convert.ToString(dtSchedule_Info.Rows[0]["SetName"]));
                        if (!string.IsNullOrEmpty(sExt))
                            SetName = sExt;

                        // Only a value that converts to 1 enables KLV. Convert.ToInt32 also turns
                        // a boolean true into 1.
                        intVal = Convert.ToInt32(dtSchedule_Info.Rows[0]["Permanent"] == DBNull.Value ? 0 : Convert.ToInt32(dtSchedule_Info.Rows[0]["Permanent"]));
                        // 1 - KLV is enabled & 0 - KLV is disabled
                        if (intVal == 1)
                            KLV_Enabled = true;

                        if (KLV_Enabled)
                        {
                            try
                            {
                                // A KLVersion that cannot be converted falls back to 0 and is then
                                // raised to 1 below.
                                intVal = Convert.ToInt32(dtSchedule_Info.Rows[0]["KLVersion"] == DBNull.Value ? 0 : Convert.ToInt32(dtSchedule_Info.Rows[0]["KLVersion"]));
                            }
                            catch
                            {
                                intVal = 0;
                            }
                            
                            Purge_KLV_Versions_To_Keep = intVal;
                            log.WriteLog("KLVersion : " + Purge_KLV_Versions_To_Keep, LOG3, DEBUG_LOG, "SP");

                            // A KLV count of 0 with KLV on is treated as 1, so the newest version
                            // is always kept.
                            if (Purge_KLV_Versions_To_Keep == 0)
                                Purge_KLV_Versions_To_Keep = 1;
                        }

                        // For example, PurgeDays 30 keeps SyncMethod 1 and sets Purge_Days_To_Keep
                        // to 30. PurgeDays 0 or null with SetsOnServer 5 gives SyncMethod 0 and
                        // Purge_Sets_To_Keep 5.
                        intVal = Convert.ToInt32(dtSchedule_Info.Rows[0]["PurgeDays"] == DBNull.Value ? 0 : Convert.ToInt32(dtSchedule_Info.Rows[0]["PurgeDays"]));
                        // PurgeDays 0 selects set-count retention using SetsOnServer. Any other
                        // value selects retention by age in days.
                        if (intVal == 0)
                        {
                            SyncMethod = 0; // BackupSets
                            // A null SetsOnServer gives 0 sets to keep. examine_BackupSet then
                            // finds 0 >= cnt false for every row, so every audit set becomes
                            // eligible.
                            intVal = Convert.ToInt32(dtSchedule_Info.Rows[0]["SetsOnServer"] == DBNull.Value ? 0 : Convert.ToInt32(dtSchedule_Info.Rows[0]["SetsOnServer"]));
                            Purge_Sets_To_Keep = intVal;
                        }
                        else
                        {
                            Purge_Days_To_Keep = intVal;
                        }

                        // A null Purge column means server only. Any non-empty value other than
                        // "OnlyServer" extends deletes to all locations.
                        sExt = Convert.ToString(dtSchedule_Info.Rows[0]["Purge"] == DBNull.Value ? "OnlyServer" : Convert.ToString(dtSchedule_Info.Rows[0]["Purge"]));
                        if (!string.IsNullOrEmpty(sExt))
                        {
                            if (sExt == "OnlyServer")
                                Purge_Location = 1; // ServerOnly
                            else
                                Purge_Location = 2; // AllLocations
                        }

                        // Only 1 enables the deleted-file pass. Null or any other number leaves it
                        // off.
                        intVal = Convert.ToInt32(dtSchedule_Info.Rows[0]["PurgeDeleted"] == DBNull.Value ? 0 : Convert.ToInt32(dtSchedule_Info.Rows[0]["PurgeDeleted"]));
                        if (intVal == 1)
                            Purge_If_Deleted = true;
                                                
                        // For example, BUType 4 is stored as 4, while 0 or null keeps the preset
                        // 1.
                        intVal = Convert.ToInt32(dtSchedule_Info.Rows[0]["BUType"] == DBNull.Value ? 0 : Convert.ToInt32(dtSchedule_Info.Rows[0]["BUType"]));
                        if (intVal != 0)
                            BUType = intVal;
                    }
                }

                try
                {
                    // The summary prints the values in effect for this run, which are the earlier
                    // values when no schedule row came back.
                    log.WriteLog("***************************************************************************", LOG0, DEBUG_LOG, "SP");
                    log.WriteLog("KLV Enabled      : " + KLV_Enabled, LOG3, DEBUG_LOG, "SP");
                    log.WriteLog("Purge If Deleted : " + Purge_If_Deleted, LOG3, DEBUG_LOG, "SP");

                    if (SyncMethod == 0)
                        log.WriteLog("Sync Method      : BACKUPSETS", LOG3, DEBUG_LOG, "SP");
                    else
                        log.WriteLog("Sync Method      : DAYS", LOG3, DEBUG_LOG, "SP");

                    if (Purge_Location == 1)
                        log.WriteLog("Purge Location   : OnlyServer", LOG3, DEBUG_LOG, "SP");
                    else
                        log.WriteLog("Purge Location   : All", LOG3, DEBUG_LOG, "SP");

                    log.WriteLog("***************************************************************************", LOG0, DEBUG_LOG, "SP");

                    dtSchedule_Info.Dispose();
                }
                catch (Exception Excp)
                {
                    log.WriteLog("Excp(get_Schedule_Info) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
                }
            }
            catch (Exception Excp)
            {
                log.WriteLog("Excp(get_Schedule_Info) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
            }
            dtSchedule_Info = null;
        }

        /// <summary>
        /// Get Backup Audit Info
        /// </summary>
        private void get_BackupAudit_Info()
        {
            // Loads the set's audit history and starts examine_BackupSet. An empty or failed query
            // skips the audit-based purge, but Start_Sync still runs the later passes.
            try
            {
                log.WriteLog("calling get_BackupAudit_Info()...", LOG3, DEBUG_LOG, "SP");

                string qryStmt = "";
                // Access takes "<> null" while SQL Server needs IS NOT NULL. Both keep only audits
                // with a Selected value, newest first.
                if (DBConn.DB_Type == 0)
                    qryStmt = " SELECT [DateStamp], [Extension], [SubFolder], [Status], [Transferred], " +
                                "        [Skipped], [Permanent], [StartTimeStamp] " +
                                "   FROM [BackupAudit] " +
                                "  WHERE [Selected] <> null " + 
                                "    AND SetNameID = " + BackupSet_Info.SetNameID + 
                                "  ORDER BY [DateStamp] DESC";
	           else
                    qryStmt = " SELECT [DateStamp], [Extension], [SubFolder], [Status], [Transferred], " +
                                "        [Skipped], [Permanent], [StartTimeStamp] " +
                                "   FROM [BackupAudit] " +
                                "  WHERE [Selected] IS NOT NULL " + 
                                "    AND SetNameID = " + BackupSet_Info.SetNameID +
                                "  ORDER BY [DateStamp] DESC";

                log.WriteLog("QUERY     : " + qryStmt, LOG3, DEBUG_LOG, "SP");

                // Replaces the field table, so rows from an earlier run are not mixed in.
                dtBackupAuditInfo = CalreNorDAL.get_Data(qryStmt, "dtBackupAuditInfo");

                if (dtBackupAuditInfo != null)
                {
                    if (dtBackupAuditInfo.Rows.Count > 0)
                    {
                        examine_BackupSet();                        
                    }
                }
            }
            catch (Exception Excp)
            {
                log.WriteLog("Excp(get_BackupAudit_Info) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
            }
        }

        /// <summary>
        /// examine_BackupSet - examine the backupsets info and work accordingly
        /// </summary>
        private void examine_BackupSet()
        {
            // These strings live outside the loop on purpose, as noted below. sPermExt keeps the
            // oldest row's permanent extension once it has been found.
            string sStatus = "", sSubfolder = "", sValue = "", sPermExt = "", sBackupDate = "", sStartTimeStamp = "";
            bool bPurgeEligible = false;

            // Exceptions thrown directly in this loop reach the empty handler at the end, which
            // ends the loop with no log entry. The methods it calls log their own errors.
            try
            {
                log.WriteLog("calling examine_BackupSet()...", LOG3, DEBUG_LOG, "SP");
                Update_Status_Message("Examine sets to sync...");
                log.WriteLog("++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++", LOG0, DEBUG_LOG, "SP");
                log.WriteLog("BackupSet version(s) count  : " + dtBackupAuditInfo.Rows.Count, LOG0, DEBUG_LOG, "SP");
                if (KLV_Enabled)
                    log.WriteLog("KLV(s) to keep online       : " + Purge_KLV_Versions_To_Keep, LOG0, DEBUG_LOG, "SP");

                // Keeps the registry KLVersions value at 1 or more when the schedule has KLV on,
                // matching the schedule's own minimum.
                if ((RKey.KLVersions == 0) && KLV_Enabled)
                    RKey.KLVersions = 1;

                if (Purge_Days_To_Keep > 0)
                {
                    if (Purge_Days_To_Keep > 1)
                        log.WriteLog("Purge files older than      : " + Purge_Days_To_Keep + " day(s)", LOG0, DEBUG_LOG, "SP");
                    else
                        log.WriteLog("Purge files older than      : " + Purge_Days_To_Keep + " day", LOG0, DEBUG_LOG, "SP");
                }
                else
                    log.WriteLog("BackupSet(s) to keep online : " + Purge_Sets_To_Keep, LOG0, DEBUG_LOG, "SP");

                log.WriteLog("++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++", LOG0, DEBUG_LOG, "SP");

                int cnt = 0, intDay = 0, endCount = 0;
                // Rows are newest first and cnt is 1-based. With Purge_Sets_To_Keep 3 and five
                // audit rows, rows 1–3 are kept and rows 4 and 5 are purged.
                for (int i = 0; i < dtBackupAuditInfo.Rows.Count; i++)
                {
                    cnt++;

                    // Eligibility is decided fresh for every audit row.
                    bPurgeEligible = false;

                    log.WriteLog("BEGIN     : Set(s) Loop(" + cnt + ") : (#" + cnt + " of " + dtBackupAuditInfo.Rows.Count + ")", LOG0, DEBUG_LOG, "SP");

                    // A null Extension or SubFolder keeps the previous row's value, because
                    // sStatus and sSubfolder are only overwritten when non-empty.
                    sValue = Convert.ToString(dtBackupAuditInfo.Rows[i]["Extension"] == DBNull.Value ? "" : Convert.ToString(dtBackupAuditInfo.Rows[i]["Extension"]));
                    if (!string.IsNullOrEmpty(sValue))
                        sStatus = sValue;
                    
                    sValue = Convert.ToString(dtBackupAuditInfo.Rows[i]["SubFolder"] == DBNull.Value ? "" : Convert.ToString(dtBackupAuditInfo.Rows[i]["SubFolder"]));
                    if (!string.IsNullOrEmpty(sValue))
                        sSubfolder = sValue;

                    // The permanent extension is read from the last, oldest row, and only if that
                    // row is flagged Permanent. While the oldest row itself is processed, sPermExt
                    // keeps the value found earlier.
                    endCount = dtBackupAuditInfo.Rows.Count - 1;// ((N - 1) th index is position of last record)
                    if (i != endCount)
                    {
                        sValue = Convert.ToString(dtBackupAuditInfo.Rows[endCount]["Permanent"] == DBNull.Value ? "" : Convert.ToString(dtBackupAuditInfo.Rows[endCount]["Permanent"]));
                        if (!string.IsNullOrEmpty(sValue))
                        {
                            if (sValue.ToLower() == "true")
                            {
                                // get permanent extension
                                sValue = Convert.ToString(dtBackupAuditInfo.Rows[endCount]["Extension"] == DBNull.Value ? "" : Convert.ToString(dtBackupAuditInfo.Rows[endCount]["Extension"]));
                                if (!string.IsNullOrEmpty(sValue))
                                    sPermExt = sValue;
                            }
                        }
                    }

                    // The backup date is only used in log lines. Age is measured from
                    // StartTimeStamp.
                    sValue = Convert.ToString(dtBackupAuditInfo.Rows[i]["DateStamp"] == DBNull.Value ? "" : Convert.ToString(dtBackupAuditInfo.Rows[i]["DateStamp"]));
                    if (!string.IsNullOrEmpty(sValue))
                        sBackupDate = sValue;

                    sValue = Convert.ToString(dtBackupAuditInfo.Rows[i]["StartTimeStamp"] == DBNull.Value ? "" : Convert.ToString(dtBackupAuditInfo.Rows[i]["StartTimeStamp"]));
                    if (!string.IsNullOrEmpty(sValue))
                        sStartTimeStamp = sValue;

                    // If StartTimeStamp does not parse, dt1 stays at UTC now. The age then comes
                    // out near zero (off by the local time-zone offset), so the set is kept under
                    // days retention.
                    DateTime dt1 = DateTime.UtcNow;
                    DateTime dt2 = DateTime.Now;
                    int intCurrent = 0;
                    try
                    {
                        dt1 = Convert.ToDateTime(sStartTimeStamp);
                    }
                    catch (Exception Excp1)
                    {
                        log.WriteLog("Excp(examine_BackupSet) - " + Excp1.Message.ToString(), LOG3, DEBUG_LOG, "SP");
                    }

                    try
                    {
                        // Convert.ToInt32 rounds to the nearest integer, halves to even. An age of
                        // 6.6 days counts as 7 and 2.5 as 2.
                        intCurrent = Convert.ToInt32((dt2 - dt1).TotalDays);
                    }
                    catch (Exception Excp1)
                    {
                        log.WriteLog("Excp(examine_BackupSet) - " + Excp1.Message.ToString(), LOG3, DEBUG_LOG, "SP");
                    }
                    
                    log.WriteLog("SCAN      : " + SetName + " : STORED : (" + sStartTimeStamp + ") Ext(" + sStatus + ") in : " + sSubfolder, LOG0, DEBUG_LOG, "SP");

                    // PermExt is refreshed on every row, so examine_File, called below, sees the
                    // permanent extension found so far.
                    PermExt = sPermExt;
                    if (!string.IsNullOrEmpty(sPermExt))
                        log.WriteLog("EXAMINE   : BackupDate(" + sBackupDate + ") : Ext(" + sStatus + ") : PERM(" + sPermExt + ")", LOG0, DEBUG_LOG, "SP");
                    else
                        log.WriteLog("EXAMINE   : BackupDate(" + sBackupDate + ") : KEY(" + sStatus + ")", LOG0, DEBUG_LOG, "SP");

                    // In set-count mode the row's position decides, and in days mode its age does.
                    // With 30 days to keep, a set 29 days old is retained, while one exactly 30
                    // days old fails 30 > 30 and is purged.
                    if (SyncMethod == 0)
                    {
                        // check BackupSets criteria                        
                        if (Purge_Sets_To_Keep >= cnt)
                            log.WriteLog("RETAINED  : BackupSet(s) criteria met", LOG0, DEBUG_LOG, "SP");
                        else
                            bPurgeEligible = true;
                    }
                    else
                    {
                        // check Days criteria
                        if (Purge_Days_To_Keep > intCurrent)
                            log.WriteLog("RETAINED  : Days(s) criteria met", LOG0, DEBUG_LOG, "SP");
                        else
                            bPurgeEligible = true;
                    }

                    if (bPurgeEligible)
                        log.WriteLog("PURGE EXT : " + sStatus, LOG0, DEBUG_LOG, "SP");

                    log.WriteLog("END       : Set(s) Loop(" + cnt + ")", LOG0, DEBUG_LOG, "SP");
                    log.WriteLog("++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++", LOG0, DEBUG_LOG, "SP");

                    // Without KLV, the whole extension of this row is deleted. With KLV,
                    // get_Files_List takes no extension, so each eligible row queries and examines
                    // the set's whole file list again, and examine_File's rules decide for each
                    // version.
                    if (bPurgeEligible)
                    {
                        // Fetch file_Info
                        if (KLV_Enabled)
                            get_Files_List();
                        else
                            purge_Ext(sStatus);

                        log.WriteLog("----------------------------------------------------------------------------", LOG0, DEBUG_LOG, "SP");
                    }

                    // Break loop if Purge Minutes reached
                    if (BackupSetUp_INI_Info.PurgeMinutes > 0)
                    {
                        TimeSpan tSpan = swPurge.Elapsed;
                        if (BackupSetUp_INI_Info.PurgeMinutes <= tSpan.TotalMinutes)
                        {
                            log.WriteLog("PurgeMinutes limit reached.(" + RKey.MaxSyncTransactions + ")", LOG3, DEBUG_LOG, "SP");
                            MAX_Limit_Exceeded = true;
                            // Both limits end the set loop. Sets not reached are left for a later
                            // run.
                            break;
                        }
                    }
                    // Catches a limit set inside the purge calls above, such as
                    // MaxSyncTransactions in examine_File, so no further sets are read.
                    if (MAX_Limit_Exceeded)
                        break;
                }
            }
            catch (Exception Excp1)
            {

            }
        }
        #endregion

        #region -- Purge BackupSets & coresponding files

        /// <summary>
        /// purge_Ext - 
        /// </summary>
        /// <param name="sPurgeExt"></param>
        private void purge_Ext(string sPurgeExt)
        {
            // Removes one whole backup extension: first its catalog rows, then its audit rows,
            // then its server folder. If the catalog delete affects no rows, the audit rows and
            // server folder are left alone. No Counter total changes on this path.
            try
            {
                log.WriteLog("calling purge_Ext()... ", LOG3, DEBUG_LOG, "SP");

                // remove CatalogEntries
                if (Remove_Catalog_Entry(0, "", 0, sPurgeExt))
                {
                    log.WriteLog("Catalog entry removed successfully", LOG3, DEBUG_LOG, "SP");

                    // remove BackupAuditEntries
                    if (Remove_BackupAudit_Entry(sPurgeExt))
                        log.WriteLog("BackupAudit entry removed successfully", LOG3, DEBUG_LOG, "SP");
                    else
                        log.WriteLog("Unable to remove BackupAudit entry", LOG3, DEBUG_LOG, "SP");

                    try
                    {
                        // The FTP client is recreated on demand, so a cleared reference does not
                        // stop the purge.
                        if (objFtp == null)
                            objFtp = new FTPClient();

                        // Remove FTP directory - post removal catalog and backupaudit entries
                        if (objFtp.Sync_FTP(sPurgeExt, "", 0, true))
                            log.WriteLog("FTP directory purged successfully : " + sPurgeExt, LOG3, DEBUG_LOG, "SP");
                        else
                            log.WriteLog("Unable to purge FTP directory : " + sPurgeExt, LOG3, DEBUG_LOG, "SP");
                    }
                    catch (Exception Excp)
                    {
                        log.WriteLog("Excp(purge_Ext) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
                    }
                }
                else
                    log.WriteLog("Unable to remove Catalog entry", LOG3, DEBUG_LOG, "SP");
            }
            catch (Exception Excp)
            {
                log.WriteLog("Excp(purge_Ext) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
            }
        }        
        #endregion

        #region -- Purge Files(with Versions) & coresponding files - preserve given backups for a given files

        /// <summary>
        /// get_Files_List - get distinct files list from Catalog
        /// </summary>
        private void get_Files_List()
        {
            string qryStmt = "";

            try
            {
                log.WriteLog("calling get_Files_List()...", LOG3, DEBUG_LOG, "SP");

                // Get list of files
                if (SyncMethod == 0)
                {
                    // In set-count mode every distinct file of the set is listed, since COUNT(*) >
                    // 0 holds for every group. Grouping on Filename plus the joined long path
                    // returns each source file once, however many versions it has.
                    qryStmt = " SELECT C.[Filename], (L.[SourceFolder] + '\\' + L.[SourceFile]) AS LPFilename " +
                              "   FROM [Catalog] C " +
                              "  LEFT JOIN Longpaths256 L ON C.LPathID = L.LPathID AND C.SetNameID = L.SetNameID " +
                              "  WHERE C.SetNameID = " + BackupSet_Info.SetNameID +
                              "  GROUP BY C.[FILENAME], (L.[SourceFolder] + '\\' + L.[SourceFile]) HAVING COUNT(*) > 0";
                }
                else if (DBConn.DB_Type == 0)
                {
                    // In days mode only files with at least one version dated before today are
                    // listed. This Access form and the SQL Server form below differ only in
                    // date-function syntax.
                    qryStmt = " SELECT C.[Filename], (L.[SourceFolder] + '\\' + L.[SourceFile]) AS LPFilename " +
                              "   FROM [Catalog] C " +
                              "  LEFT JOIN Longpaths256 L ON C.LPathID = L.LPathID AND C.SetNameID = L.SetNameID " +
                              "  WHERE C.SetNameID = " + BackupSet_Info.SetNameID +
                              "    AND DATEDIFF(\"d\", [DateStamp], DATE()) > 0" +
                              "  GROUP BY C.[FILENAME], (L.[SourceFolder] + '\\' + L.[SourceFile])";
                }
                else
                {
                    qryStmt = " SELECT C.[Filename], (L.[SourceFolder] + '\\' + L.[SourceFile]) AS LPFilename " +
                              "   FROM [Catalog] C " +
                              "  LEFT JOIN Longpaths256 L ON C.LPathID = L.LPathID AND C.SetNameID = L.SetNameID " +
                              "  WHERE C.SetNameID = " + BackupSet_Info.SetNameID +
                              "    AND DATEDIFF(DAY, [DateStamp], GETDATE()) > 0" +
                              "  GROUP BY C.[FILENAME], (L.[SourceFolder] + '\\' + L.[SourceFile])";
                }
                    
                log.WriteLog("QUERY     :" + qryStmt, LOG3, DEBUG_LOG, "SP");

                // The result replaces lstFiles. A null or empty list makes the method log and
                // return with nothing purged.
                lstFiles = CalreNorDAL.get_List(qryStmt);

                if (lstFiles != null)
                {
                    log.WriteLog("COUNT     : " + lstFiles.Count, LOG3, DEBUG_LOG, "SP");

                    int cnt = 1;
                    if (lstFiles.Count > 0)
                    {
                        foreach (Files_List flist in lstFiles)
                        {
                            log.WriteLog("^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^", LOG0, DEBUG_LOG, "SP");
                            log.WriteLog("PURGING   : BEGIN File(s) Loop(" + cnt + ") : (#" + cnt + " of " + lstFiles.Count + ")", LOG0, DEBUG_LOG, "SP");

                            try
                            {
                                // The time cap is checked before each file, and the flag set by
                                // examine_File's transaction cap is checked right after, so
                                // neither limit lets another file start.
                                if (BackupSetUp_INI_Info.PurgeMinutes > 0)
                                {
                                    TimeSpan tSpan = swPurge.Elapsed;
                                    if (BackupSetUp_INI_Info.PurgeMinutes <= tSpan.TotalMinutes)
                                    {
                                        log.WriteLog("PurgeMinutes limit reached.(" + RKey.MaxSyncTransactions + ")", LOG3, DEBUG_LOG, "SP");
                                        MAX_Limit_Exceeded = true;
                                        break;
                                    }
                                }
                                if (MAX_Limit_Exceeded)
                                    break;

                                // The long path is preferred because Filename may be shortened
                                // when a long-path row exists.
                                if (!string.IsNullOrEmpty(flist.LPFilename))
                                    get_File_Versions_Info(flist.LPFilename);
                                else
                                    get_File_Versions_Info(flist.Filename);
                            }
                            catch (Exception Excp)
                            {
                                log.WriteLog("Excp(get_Files_List) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
                            }
                            
                            log.WriteLog("PURGING   : END File(s) Loop(" + cnt + ")", LOG0, DEBUG_LOG, "SP");
                            cnt = cnt + 1;
                        }
                    }
                }
            }
            catch (Exception Excp)
            {
                log.WriteLog("Excp(get_Files_List) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
            }
        }

        /// <summary>
        /// get_Files_Info
        /// </summary>
        private void get_Files_Info(string sPurgeExt)
        {
            // Purges by extension rather than by source file. It lists the catalog rows stored
            // under an extension and sends each file's name to get_File_Versions_Info, which then
            // applies examine_File's rules to all of that file's versions.
            string sPurgeXt = sPurgeExt;

            // With KLV, catalog rows carry the permanent extension, so that is what is searched
            // instead of the audit extension.
            if (KLV_Enabled)
                sPurgeXt = PermExt; // get catalog extn instead of backupaudit extn
            
            try
            {
                log.WriteLog("calling get_Files_Info()... PurgeExt - " + sPurgeXt, LOG3, DEBUG_LOG, "SP");

                string qryStmt = "";

                // The Access and SQL Server queries return the same columns, and LEFT JOIN and
                // LEFT OUTER JOIN mean the same thing.
                if (DBConn.DB_Type == 0)
                {
                    qryStmt = " SELECT [ID] AS CatID, C.[Filename], C.[Extension], C.LPathID, (L.SourceFolder + '\\' + L.SourceFile) AS LPFilename " +
                              "   FROM [Catalog] C " +                   
                              "  LEFT JOIN LongPaths256 L ON L.SetNameID = C.SetNameID AND C.LPathID = L.LPathID " +
                              "  WHERE C.[Extension] = '" + Escape_Quotes(sPurgeXt) + "'" +
                              "    AND C.SetNameID = " + BackupSet_Info.SetNameID +                            
                              "  ORDER BY C.[ID]";
                }
                else
                {
                    qryStmt = " SELECT [ID] AS CatID, [Filename], C.[Extension], C.LPathID, (L.SourceFolder + '\\' + L.SourceFile) AS LPFilename " +
                              "   FROM [Catalog] C " +                              
                              "  LEFT OUTER JOIN LongPaths256 L ON L.SetNameID = C.SetNameID AND C.LPathID = L.LPathID " +
                              "  WHERE C.[Extension] = '" + Escape_Quotes(sPurgeXt) + "'" +
                              "    AND C.SetNameID = " + BackupSet_Info.SetNameID +
                              "  ORDER BY C.[ID]";
                }
                                
                log.WriteLog("QUERY     : " + qryStmt, LOG3, DEBUG_LOG, "SP");

                // The list is ordered by catalog ID, so files are processed in the order their
                // rows were added.
                lstFilesColl = CalreNorDAL.get_Files(qryStmt);

                if (lstFilesColl != null)
                {
                    log.WriteLog("PURGEVERSION : Extn:(" + sPurgeExt + ") : " + lstFilesColl.Count + " file(s) originally stored.", LOG0, DEBUG_LOG, "SP");

                    if (lstFilesColl.Count > 0)
                    {
                        int cnt = 0, cnt2 = 0; // cnt is running count, cnt2 is position

                        // cnt is incremented at the top for display as 1-based, and cnt2 indexes
                        // the list. Both advance once per pass.
                        for (cnt = 0; cnt < lstFilesColl.Count; )
                        {
                            cnt++;
                            log.WriteLog("^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^", LOG0, DEBUG_LOG, "SP");
                            log.WriteLog("PURGING   : BEGIN Loop(" + cnt + ") : (#" + cnt + " of " + lstFilesColl.Count + " File(s))", LOG0, DEBUG_LOG, "SP");

                            Update_Status_Message("PURGING:" + sPurgeExt + " : (" + cnt + ") : (#" + cnt + " of " + lstFilesColl.Count + " File(s))");

                            if (BackupSetUp_INI_Info.PurgeMinutes > 0)
                            {
                                TimeSpan tSpan = swPurge.Elapsed;
                                if (BackupSetUp_INI_Info.PurgeMinutes <= tSpan.TotalMinutes)
                                {
                                    log.WriteLog("PurgeMinutes limit reached.(" + RKey.MaxSyncTransactions + ")", LOG3, DEBUG_LOG, "SP");
                                    MAX_Limit_Exceeded = true;
                                    break;
                                }
                            }
                            if (MAX_Limit_Exceeded)
                                break;

                            try
                            {
                                string sFilename = "";
                                // LPathID 0 means the name fits in Filename. Otherwise the full
                                // path comes from LongPaths256.
                                if (lstFilesColl[cnt2].LPathID == 0)
                                    sFilename = lstFilesColl[cnt2].Filename;
                                else
                                    sFilename = lstFilesColl[cnt2].LPFilename;
                                log.WriteLog("FILENAME  : " + sFilename, LOG0, DEBUG_LOG, "SP");

                                // An entry with no usable name is logged and skipped, so one bad
                                // row does not end the loop.
                                if (!string.IsNullOrEmpty(sFilename))
                                    get_File_Versions_Info(sFilename);
                                else
                                    log.WriteLog("Filename is empty", LOG0, DEBUG_LOG, "SP");
                            }
                            catch (Exception Excp)
                            {
                                log.WriteLog("Excp(get_Files_Info) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
                            }

                            log.WriteLog("PURGING   : END Loop(" + cnt + ")", LOG0, DEBUG_LOG, "SP");
                            cnt2++;
                        }
                    }
                }
            }
            catch (Exception Excp)
            {
                log.WriteLog("Excp(get_Files_Info) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
            }
            // Clears the audit table that examine_BackupSet walks, so this method must not be
            // called from inside that loop.
            dtBackupAuditInfo = null;
        }

        /// <summary>
        /// get_File_Versions_Info - get file versions
        /// </summary>
        /// <param name="sFilename"></param>
        private void get_File_Versions_Info(string sFilename, bool bPurgeAllVersions = false)
        {           
            // A file matches on either its long path or the Filename column, so both ways of
            // storing a name are found. The Patch table is left-joined on the catalog ID, so
            // versions without a patch row still appear. ORDER BY ID DESC puts the newest version
            // at index 0, which examine_File relies on.
            try
            {
                log.WriteLog("calling get_File_Versions_Info()...", LOG3, DEBUG_LOG, "SP");

                string qryStmt = "";
                // The Access branch needs nested parentheses around each join. The SQL Server
                // branch uses N'' literals so non-ASCII names match.
                if (DBConn.DB_Type == 0)  // DB_TYPE - [0: Offline, 1: Online]
                {
                    // Single quotes in the name are doubled inline, which gives the same result as
                    // Escape_Quotes for a non-empty name.
                    qryStmt = " SELECT [ID] AS CatID, C.[Filename], C.[Extension], C.LPathID, (L.[SourceFolder] + '\\' + L.[SourceFile]) AS LPFilename, C.[Storename], " +
                              "        C.PrepSize, C.[SubFolder], C.BackupLocation, C.[DateStamp], [Patch], [PatchName], [FullPFolder], [BasePatchName] " +
                              "   FROM (([Catalog] C " +
                              "  LEFT JOIN LongPaths256 L ON L.SetNameID = C.SetNameID AND C.LPathID = L.LPathID)" +
                              "  LEFT JOIN Patch P ON P.SetNameID = C.SetNameID AND P.CatalogID = C.[ID])" +
                              "  WHERE C.SetNameID = " + BackupSet_Info.SetNameID +
                              "    AND C.[ID] > 0 " +
                              " AND ((L.[SourceFolder] + '\\' + L.[SourceFile] = '" + sFilename.Replace("'", "''") + "') OR  (C.[Filename] = '" + sFilename.Replace("'", "''") + "'))" +
                              "  ORDER BY C.[ID] DESC";
                }
                else
                {
                    qryStmt = " SELECT [ID] AS CatID, C.[Filename], C.[Extension], C.LPathID, (L.SourceFolder + '\\' + L.SourceFile) AS LPFilename, C.Storename, " +
                              "        C.PrepSize, C.[SubFolder], C.BackupLocation, C.[DateStamp], [Patch], [PatchName], [FullPFolder], [BasePatchName] " +
                              "   FROM [Catalog] C " +
                              "  LEFT OUTER JOIN LongPaths256 L ON L.SetNameID = C.SetNameID AND C.LPathID = L.LPathID" +
                              " LEFT JOIN Patch P ON P.SetNameID = C.SetNameID AND P.CatalogID = C.[ID]" +
                              "  WHERE C.SetNameID = " + BackupSet_Info.SetNameID +
                              "    AND C.[ID] > 0 " +
                              " AND ((L.SourceFolder + '\\' + L.SourceFile = N'" + sFilename.Replace("'", "''") + "') OR  (C.[Filename] = N'" + sFilename.Replace("'", "''") + "'))" +
                              "  ORDER BY C.[ID] DESC";
                }

                log.WriteLog("QUERY     : " + qryStmt, LOG3, DEBUG_LOG, "SP");

                // Replaces the shared version list. examine_File or purge_All_Versions reads it
                // right after, with no other query in between.
                lstFileVersions = CalreNorDAL.get_FileVersions(qryStmt);

                if (lstFileVersions != null)
                {
                    log.WriteLog("FILENAME  : " + sFilename, LOG0, DEBUG_LOG, "SP");
                    log.WriteLog("VERSION(s): " + lstFileVersions.Count, LOG0, DEBUG_LOG, "SP");
                    
                    if (lstFileVersions.Count > 0)
                    {
                        // Normal retention goes through examine_File. The deleted or excluded path
                        // removes every version with no retention check.
                        if (!bPurgeAllVersions)
                            examine_File(); // This is for SyncPurge
                        else
                            purge_All_Versions(); // This is for purge files/file_versions in Catalog - if DeletePurge is 
                    }
                    else
                        log.WriteLog("File version count is zero", LOG0, DEBUG_LOG, "SP");
                }
                else
                    log.WriteLog("No file versions found", LOG0, DEBUG_LOG, "SP");
            }
            catch (Exception Excp)
            {
                log.WriteLog("Excp(get_File_Versions_Info) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
            }
        }

        /// <summary>
        /// examine_File - examine File and it's versions
        /// </summary>
        private void examine_File()
        {
            // Walks one file's versions newest first and decides for each whether to keep or
            // delete it. A delete removes the server copy, any other-location copies, and the
            // catalog and long-path rows, and under KLV may rename a kept version into PermExt.
            // The counters carry state from one position to the next, so the order of versions
            // matters.
            try
            {
                log.WriteLog("calling examine_File()...", LOG3, DEBUG_LOG, "SP");

                int v_cnt = 0;  // v_cnt is Kept Latest versions count
                int p_cnt = 0;  // p_cnt is Patch count only
                int pos = 0;    // pos is position
                // Patch_CatID is static and shared with purge_All_Versions, so it is cleared here
                // before each file's versions are walked.
                Patch_CatID = 0;
                // Versions come newest first because the query orders by catalog ID descending, so
                // pos 0 is the latest copy. v_cnt counts versions since the last KLV-retained one,
                // and p_cnt counts patch versions still waiting for their base file.
                for (pos = 0; pos < lstFileVersions.Count; pos++)
                {
                    // Example in set-count mode with KLV 2, 1 set to keep, and five versions whose
                    // newest is under the current extension. Positions 0 and 1 are kept by KLV and
                    // reset v_cnt to 0. Position 2 gets v_cnt 1 and is kept as "S1". Positions 3
                    // and 4 get v_cnt 2 and 3 and are purged. A purge does not reset v_cnt.
                    v_cnt++;                       
                    try
                    {
                        // get variables
                        long lngCatID = lstFileVersions[pos].CatID;
                        string sStorename = lstFileVersions[pos].Storename;
                        string sSubfolder = lstFileVersions[pos].Subfolder;
                        long lngPrepSize = lstFileVersions[pos].PrepSize;
                        long lngLPathID = lstFileVersions[pos].LPathID;
                        string sBackupLocation = lstFileVersions[pos].BackupLocation;

                        string sPatch = lstFileVersions[pos].Patch;
                        string sPatchName = lstFileVersions[pos].PatchName;
                        string sFullPFolder = lstFileVersions[pos].FullPFolder;
                        string sBasePatchName = lstFileVersions[pos].BasePatchName;

                        DateTime dt1 = lstFileVersions[pos].DateStamp;
                        DateTime dt2 = DateTime.Now;
                        int intCurrent = 0;

                        bool bToDelete = false;
                        string Filename = "";
                        if (lngLPathID == 0)
                            Filename = lstFileVersions[pos].Filename;
                        else
                            Filename = lstFileVersions[pos].LPFilename;

                        try
                        {
                            intCurrent = Convert.ToInt32((dt2 - dt1).TotalDays);
                        }
                        catch (Exception Excp1)
                        {
                            log.WriteLog("Excp(examine_BackupSet) - " + Excp1.Message.ToString(), LOG3, DEBUG_LOG, "SP");
                        }
                        
                        // For BUType 4, a version counts as a patch when Patch is not "0",
                        // PatchName is not blank and FullPFolder is not "full". Walking newest
                        // first counts the patches before the older base they sit on, so p_cnt > 0
                        // at that base tells examine_File to keep it.
                        if (BUType == 4)
                        {
                            if ((sPatch != "0") && (sPatchName.Trim() != "") && (sFullPFolder.ToLower() != "full"))
                            {
                                Patch_CatID = lngCatID;
                                p_cnt++;
                            }
                            log.WriteLog("Patch     : " + sPatch + "; PatchName : " + sPatchName.Trim() + "; FullPFolder : " + sFullPFolder + "; P-Count : " + p_cnt, LOG0, DEBUG_LOG, "SP");
                        }
                        
                        // Remarks record the outcome in the in-memory list: "V" plus the position
                        // for KLV, "S" or "D" for set-count or days retention, "B" for a base held
                        // for patches, and "P" for a purge.
                        lstFileVersions[pos].Remarks = "";
                        // In set-count mode the tests run in this order: KLV position, then the
                        // oldest version of a file whose newest version is not under the current
                        // extension (skipped for BUType 4), then the set count, then the BUType 4
                        // base rule. Anything left is deleted.
                        if (SyncMethod == 0)
                        {
                            // SetsOnServer
                            bool bSetsExpired = false;
                            // This is true when the newest version of the file was not stored
                            // under the current backup's extension. That means the file was not
                            // part of the backup that triggered this run.
                            if (lstFileVersions[0].Extension != BackupSet_Info.Extension )
                                bSetsExpired = true;

                            // Check KLV count
                            if (KLV_Enabled && (Purge_KLV_Versions_To_Keep > pos))
                            {
                                // Retain copy - KLV
                                lstFileVersions[pos].Remarks = "V" + (pos + 1);
                                log.WriteLog("STORENAME : " + lstFileVersions[pos].Storename, LOG0, DEBUG_LOG, "SP");
                                log.WriteLog("RETAINED  : " + sSubfolder + " : KLV(s) criteria met(" + lstFileVersions[pos].Remarks + ")", LOG0, DEBUG_LOG, "SP");
                                
                                // Upd_* always holds the most recently retained version. When a
                                // later version is purged, that row is the one renamed to PermExt.
                                Upd_CatID = lstFileVersions[pos].CatID;
                                Upd_Extension = lstFileVersions[pos].Extension;
                                Upd_Storename = lstFileVersions[pos].Storename;

                                // Reset Sets count
                                v_cnt = 0;
                            }
                            else if (bSetsExpired && (pos == (lstFileVersions.Count - 1)) && (BUType != 4))
                            {
                                // This case comes before the set count, so the oldest version is
                                // deleted even when v_cnt is within Purge_Sets_To_Keep.
                                log.WriteLog("SetsExpired - " + bSetsExpired, LOG0, DEBUG_LOG, "SP");
                                bToDelete = true;
                            }                                                        
                            else
                            {
                                // check BackupSets criteria
                                if (Purge_Sets_To_Keep >= v_cnt)
                                {
                                    // With 3 sets to keep, versions reaching v_cnt 1, 2 and 3 are
                                    // kept. Versions at v_cnt 4 and beyond go to the BUType 4 base
                                    // rule or are deleted.
                                    log.WriteLog("SE - 1", LOG3, DEBUG_LOG, "SP");
                                    if ((BUType == 4) && bSetsExpired)
                                    {
                                        log.WriteLog("SE - 2", LOG3, DEBUG_LOG, "SP");
                                        
                                        // For BUType 4 the second-oldest version is looked at,
                                        // because the oldest may be the base the patches depend
                                        // on.
                                        int count = lstFileVersions.Count - 2;
                                        // For a file with one version, count is -1 and never
                                        // matches. With two versions, count is 0, so only the
                                        // newest version, at position 0, is tested here.
                                        if (pos == count)
                                        {
                                            log.WriteLog("SE - 3", LOG3, DEBUG_LOG, "SP");
                                            // The pair is purged when it is a patch whose
                                            // next-older version (the oldest) has Patch "1".
                                            if ((lstFileVersions[count].Patch == "2") && (lstFileVersions[count + 1].Patch == "1"))
                                            {
                                                // If this version has Patch "2" and the oldest has
                                                // Patch "1", this version is deleted. Otherwise it
                                                // is deleted when no patch has been counted. In any
                                                // other case no branch sets a remark or bToDelete,
                                                // so the version is kept without updating Upd_*.
                                                log.WriteLog("SetsExpired(BB1) - " + bSetsExpired, LOG0, DEBUG_LOG, "SP");
                                                bToDelete = true;
                                            }
                                            else if (p_cnt == 0)
                                            {
                                                log.WriteLog("SetsExpired(BB2) - " + bSetsExpired, LOG0, DEBUG_LOG, "SP");
                                                log.WriteLog("No patch file exist so delete base here" + bSetsExpired, LOG0, DEBUG_LOG, "SP");
                                                bToDelete = true;
                                            }                                            
                                        }
                                        else if ((sPatch == "1") && (sPatchName.Trim() == "") && (sFullPFolder.ToLower() == "full") && (p_cnt > 0))
                                        {
                                            // A base reached while patches are counted is kept.
                                            // Clearing p_cnt lets an older base be judged on its
                                            // own.
                                            log.WriteLog("SE - 4", LOG3, DEBUG_LOG, "SP");
                                            lstFileVersions[pos].Remarks = "B" + v_cnt;
                                            log.WriteLog("STORENAME : " + lstFileVersions[pos].Storename, LOG0, DEBUG_LOG, "SP");
                                            log.WriteLog("RETAINED  : " + sSubfolder + " : BaseFile, Dependent patch file(s) exist", LOG0, DEBUG_LOG, "SP");

                                            // reset patch count here
                                            p_cnt = 0;
                                        }
                                        else
                                        {
                                            // A version within the set count that is neither the
                                            // second-oldest nor a held base is kept normally and
                                            // becomes the rename target.
                                            log.WriteLog("SE - 5", LOG3, DEBUG_LOG, "SP");
                                            lstFileVersions[pos].Remarks = "S" + v_cnt;
                                            log.WriteLog("STORENAME : " + lstFileVersions[pos].Storename, LOG0, DEBUG_LOG, "SP");
                                            log.WriteLog("RETAINED  : " + sSubfolder + " : BackupSet(s) criteria met(" + lstFileVersions[pos].Remarks + ")", LOG0, DEBUG_LOG, "SP");

                                            Upd_CatID = lstFileVersions[pos].CatID;
                                            Upd_Extension = lstFileVersions[pos].Extension;
                                            Upd_Storename = lstFileVersions[pos].Storename;
                                        }
                                    }
                                    else
                                    {
                                        log.WriteLog("SE - 6", LOG3, DEBUG_LOG, "SP");
                                        lstFileVersions[pos].Remarks = "S" + v_cnt;
                                        log.WriteLog("STORENAME : " + lstFileVersions[pos].Storename, LOG0, DEBUG_LOG, "SP");
                                        log.WriteLog("RETAINED  : " + sSubfolder + " : BackupSet(s) criteria met(" + lstFileVersions[pos].Remarks + ")", LOG0, DEBUG_LOG, "SP");

                                        Upd_CatID = lstFileVersions[pos].CatID;
                                        Upd_Extension = lstFileVersions[pos].Extension;
                                        Upd_Storename = lstFileVersions[pos].Storename;
                                    }
                                }
                                else if ((BUType == 4) && (sPatch == "1") && (sPatchName.Trim() == "") && (sFullPFolder.ToLower() == "full") && (p_cnt > 0))
                                {
                                    // Beyond the set count, a base is still kept when patch
                                    // versions have been counted since the last kept base, so
                                    // those patches are not left without it.
                                    lstFileVersions[pos].Remarks = "B" + v_cnt;
                                    log.WriteLog("STORENAME : " + lstFileVersions[pos].Storename, LOG0, DEBUG_LOG, "SP");
                                    log.WriteLog("RETAINED  : " + sSubfolder + " : BaseFile, Dependent patch file(s) exist", LOG0, DEBUG_LOG, "SP");

                                    // reset patch count here
                                    p_cnt = 0;
                                }
                                else
                                    bToDelete = true;                                 
                            }
                        }
                        else if (SyncMethod == 1) // Days
                        {
                            // BackupDays
                            bool bDaysExpired = false;
                            
                            // In days mode the tests run in this order: KLV position, then age
                            // against Purge_Days_To_Keep, then the BUType 4 base rule. Anything
                            // left is deleted.
                            log.WriteLog("DAYS_DIFF : " + intCurrent, LOG0, DEBUG_LOG, "SP");
                            
                            // Check KLV count
                            if (KLV_Enabled && (Purge_KLV_Versions_To_Keep > pos))
                            {
                                // Retain copy - KLV
                                lstFileVersions[pos].Remarks = "V" + (pos + 1);
                                log.WriteLog("STORENAME : " + lstFileVersions[pos].Storename, LOG0, DEBUG_LOG, "SP");
                                log.WriteLog("RETAINED  : " + sSubfolder + " : KLV(s) criteria met(" + lstFileVersions[pos].Remarks + ")", LOG0, DEBUG_LOG, "SP");
                                
                                Upd_CatID = lstFileVersions[pos].CatID;
                                Upd_Extension = lstFileVersions[pos].Extension;
                                Upd_Storename = lstFileVersions[pos].Storename;

                                v_cnt = 0;
                            }
                            else
                            {
                                // check Days criteria
                                if (Purge_Days_To_Keep >= intCurrent)
                                {
                                    // Here a version exactly Purge_Days_To_Keep days old is kept
                                    // (>=), whereas examine_BackupSet uses > for audit sets. With
                                    // 30 days, a version aged 30 stays, and one aged 31 goes on to
                                    // the base rule or is deleted.
                                    log.WriteLog("DE - 1", LOG3, DEBUG_LOG, "SP");                                    
                                    if ((BUType == 4) && bDaysExpired)
                                    {
                                        log.WriteLog("DE - 2", LOG3, DEBUG_LOG, "SP");
                                        if ((sPatch == "1") && (sPatchName.Trim() == "") && (sFullPFolder.ToLower() == "full") && (p_cnt > 0))                                        
                                        {
                                            log.WriteLog("DE - 3", LOG3, DEBUG_LOG, "SP");
                                            lstFileVersions[pos].Remarks = "B" + v_cnt;
                                            log.WriteLog("STORENAME : " + lstFileVersions[pos].Storename, LOG0, DEBUG_LOG, "SP");
                                            log.WriteLog("RETAINED  : " + sSubfolder + " : BaseFile, Dependent patch file(s) exist", LOG0, DEBUG_LOG, "SP");

                                            // reset patch count here
                                            p_cnt = 0;
                                        }
                                        else if (p_cnt == 0)
                                        {
                                            log.WriteLog("DE - 4", LOG3, DEBUG_LOG, "SP");
                                            log.WriteLog("DaysExpired(BB1) - " + bDaysExpired, LOG0, DEBUG_LOG, "SP");
                                            log.WriteLog("No patch file exist so delete base here" + bDaysExpired, LOG0, DEBUG_LOG, "SP");
                                            bToDelete = true;
                                        }
                                        else if (sPatch == "2")
                                        {
                                            log.WriteLog("DE - 5", LOG3, DEBUG_LOG, "SP");
                                            log.WriteLog("DaysExpired(BB2) - " + bDaysExpired, LOG0, DEBUG_LOG, "SP");
                                            bToDelete = true;                                            
                                        }                                       
                                    }
                                    else
                                    {
                                        // DaysExpired
                                        log.WriteLog("DE - 6", LOG3, DEBUG_LOG, "SP");
                                        lstFileVersions[pos].Remarks = "D" + v_cnt;
                                        // The second assignment overwrites the first, so the
                                        // remark holds the age in days, for example "D12".
                                        lstFileVersions[pos].Remarks = "D" + intCurrent;
                                        log.WriteLog("STORENAME : " + lstFileVersions[pos].Storename, LOG0, DEBUG_LOG, "SP");
                                        log.WriteLog("RETAINED  : " + sSubfolder + " : Days(s) criteria met(" + lstFileVersions[pos].Remarks + ")", LOG0, DEBUG_LOG, "SP");

                                        // The kept version becomes the rename target for any later
                                        // purge in this file.
                                        Upd_CatID = lstFileVersions[pos].CatID;
                                        Upd_Extension = lstFileVersions[pos].Extension;
                                        Upd_Storename = lstFileVersions[pos].Storename;
                                    }                                    
                                }
                                else if ((BUType == 4) && (sPatch == "1") && (sPatchName.Trim() == "") && (sFullPFolder.ToLower() == "full") && (p_cnt > 0))
                                {
                                    // The same base rule as in set-count mode, applied to versions
                                    // older than the day limit.
                                    lstFileVersions[pos].Remarks = "B" + v_cnt;
                                    log.WriteLog("STORENAME : " + lstFileVersions[pos].Storename, LOG0, DEBUG_LOG, "SP");
                                    log.WriteLog("RETAINED  : " + sSubfolder + " : BaseFile, Dependent patch file(s) exist", LOG0, DEBUG_LOG, "SP");

                                    // reset patch count here
                                    p_cnt = 0;
                                }
                                else
                                    bToDelete = true;
                            }
                        }                       

                        // The check runs before Files_Selected is incremented for this version.
                        // The break ends this file's loop, and MAX_Limit_Exceeded then stops the
                        // callers' loops too.
                        if (RKey.MaxSyncTransactions > 0)
                        {
                            if (Counter.Files_Selected == RKey.MaxSyncTransactions)
                            {
                                // With a cap of 100, once Files_Selected reaches 100 the next
                                // version reached stops the loop, whether or not that version
                                // would have been kept.
                                log.WriteLog("MaxSyncTransactions limit reached.(" + RKey.MaxSyncTransactions + ")", LOG3, DEBUG_LOG, "SP");
                                MAX_Limit_Exceeded = true;
                                break;
                            }
                        }

                        // This uses the same elapsed-time limit as the callers. It is checked per
                        // version so that a file with many versions cannot run past it.
                        if (BackupSetUp_INI_Info.PurgeMinutes > 0)
                        {
                            TimeSpan tSpan = swPurge.Elapsed;
                            if (BackupSetUp_INI_Info.PurgeMinutes <= tSpan.TotalMinutes)
                            {
                                log.WriteLog("PurgeMinutes limit reached.(" + RKey.MaxSyncTransactions + ")", LOG3, DEBUG_LOG, "SP");
                                MAX_Limit_Exceeded = true;
                                break;
                            }
                        }
                        
                        if (bToDelete)
                        {
                            // Overwrites any remark set above for this version.
                            lstFileVersions[pos].Remarks = "P";                            

                            // Subfolder is stored with slashes, for example "//001". Stripping
                            // them gives the extension used for the FTP folder, the catalog and
                            // the audit deletes.
                            sSubfolder = sSubfolder.Replace("/", "");
                            log.WriteLog("PURGE FILE: Ext(" + sSubfolder + "); ID(" + lngCatID + "); SN(" + sStorename + ")", LOG0, DEBUG_LOG, "SP");
                            
                            // recheck here if the general backup/patch is in question
                            if (Patch_CatID == lngCatID)
                            {
                                // This fires only when the version being purged is a patch. With
                                // one patch counted, p_cnt drops to 0, and an older base is then
                                // judged without the patch hold.
                                p_cnt--;
                                log.WriteLog("Purging patch file here so decrement count here. Count - " + p_cnt, LOG3, DEBUG_LOG, "SP");
                            }

                            try
                            {
                                // Selected is counted before the server delete, so it includes
                                // files whose FTP removal fails. NOT-PURGED in the summary is kept
                                // separately.
                                Counter.Files_Selected = Counter.Files_Selected + 1;

                                // If Sync_FTP reports failure, nothing else happens for this
                                // version. Its catalog row stays, so a later run examines it
                                // again.
                                if (objFtp == null)
                                    objFtp = new FTPClient();

                                // remove FTP files
                                if (objFtp.Sync_FTP(sSubfolder, sStorename, lngPrepSize, false))
                                {
                                    // The purged count and bytes rise as soon as the server copy
                                    // is gone, before the other-location and catalog deletes, so a
                                    // later catalog failure still counts as purged.
                                    Counter.Files_Purged++;
                                    Counter.Bytes_Purged = Counter.Bytes_Purged + lngPrepSize;

                                    // Purge_Location 2 is anything other than "OnlyServer" in the
                                    // schedule. A BackupLocation of "1000" skips this because no
                                    // other-location flag is set.
                                    if (Purge_Location == 2)
                                    {
                                        // An empty location string is only logged, and no other
                                        // copy is attempted.
                                        if (!string.IsNullOrEmpty(sBackupLocation))
                                        {
                                            if (sBackupLocation != "1000")
                                                Purge_File_In_Other_Locations(sBackupLocation, sSubfolder, sStorename);
                                        }
                                        else
                                            log.WriteLog("BackupLocation value is empty", LOG3, DEBUG_LOG, "SP");
                                    }

                                    // remove Catalog and LongPaths entries
                                    if (Remove_Catalog_Entry(lngCatID, sStorename, lngLPathID, sSubfolder))  
                                    {
                                        log.WriteLog("Catalog entry removed successfully", LOG3, DEBUG_LOG, "SP");

                                        if (KLV_Enabled)
                                        {
                                            if (!string.IsNullOrEmpty(PermExt))
                                            {
                                                // A patch version must not carry the permanent
                                                // extension, so the rename only happens when a full
                                                // or base version is purged.
                                                if ((sPatch != "0") && (sPatchName != "") && (sFullPFolder.ToLower() != "full"))
                                                    log.WriteLog("PatchFile : Should not update PermExt in Catalog", LOG3, DEBUG_LOG, "SP");
                                                else
                                                {
                                                    // A failed rename is not logged and does not undo
                                                    // the purge of the version just removed.
                                                    if (Rename_Catalog_Entry(Upd_CatID, Upd_Storename, PermExt))
                                                        log.WriteLog("Catalog(PermExt) updated successfully", LOG3, DEBUG_LOG, "SP");
                                                }
                                            }
                                            else
                                                log.WriteLog("PermExt value is empty", LOG3, DEBUG_LOG, "SP");
                                        }
                                        
                                        // The list feeds Remove_FTP_Directory. The same extension
                                        // can be added once per purged file, so it may appear many
                                        // times.
                                        Purged_Extns.Add(sSubfolder);

                                        // With KLV on, audit rows stay, because other files of the
                                        // same set may still be retained under that extension.
                                        if (!KLV_Enabled)   // Update BackupAudit only when KLVEnabled is false
                                        {
                                            // remove BackupAuditEntries
                                            if (Remove_BackupAudit_Entry(sSubfolder))
                                                log.WriteLog("BackupAudit entry removed successfully", LOG3, DEBUG_LOG, "SP");
                                            else
                                                log.WriteLog("Unable to remove BackupAudit entry", LOG3, DEBUG_LOG, "SP");
                                        }
                                    }
                                    else
                                        log.WriteLog("Unable to remove Catalog entry", LOG3, DEBUG_LOG, "SP");
                                }
                                else
                                    log.WriteLog("Unable to Purge file in Server", LOG3, DEBUG_LOG, "SP");
                            }
                            catch (Exception Excp)
                            {
                                log.WriteLog("Excp(examine_File) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
                            }
                        }
                        else
                        {
                            // reset the patch count here
                            if ((sPatch == "1") && (sPatchName.Trim() == "") && (sFullPFolder.ToLower() == "full"))
                            {
                                // A kept base covers the patches counted so far, so the count
                                // starts again for older versions.
                                log.WriteLog("Basefile retained so reset patch count here", LOG3, DEBUG_LOG, "SP");
                                p_cnt = 0;
                            }
                        }
                    }
                    catch (Exception Excp)
                    {
                        // A failure on one version is logged and the walk moves on to the next
                        // position. v_cnt has already been incremented for the failed version.
                        log.WriteLog("Excp(examine_File) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
                    }
                }
            }
            catch (Exception Excp)
            {
                log.WriteLog("Excp(examine_File) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
            }
        }

        /// <summary>
        /// Purge_File_In_Other_Locations
        /// </summary>
        /// <returns></returns>
        private bool Purge_File_In_Other_Locations(string sBkupLoc, string sSubFolder, string sStorename)
        {
            // Deletes one stored file from each other location whose flag character is "1". Each
            // location is handled on its own, so a missing folder or failed delete in one still
            // lets the next one be tried.
            bool bRet = false;
            
            try
            {
                log.WriteLog("calling Purge_File_In_Other_Locations()...", LOG3, DEBUG_LOG, "SP");

                // BackupLocation is a flag string read by character. Index 1 is the local mirror,
                // 2 the cloud path and 3 copy-to-disk, so "0110" deletes from mirror and cloud. A
                // string shorter than 4 makes Substring throw, and the outer catch ends the
                // method.
                if (sBkupLoc.Substring(1, 1) == "1")
                {
                    // LocalMirror/LocalTransfer Path
                    if (!string.IsNullOrEmpty(Sch_Prop.LocalMirror_Path))
                    {
                        // A configured root that does not exist is logged and skipped, not
                        // created.
                        if (Directory.Exists(Sch_Prop.LocalMirror_Path))
                        {
                            // The path is built as root + extension folder + storename. The root
                            // is expected to end in a backslash, because AppendBS is applied only
                            // to the subfolder.
                            string BkupLocation = Sch_Prop.LocalMirror_Path + AppendBS(sSubFolder) + sStorename;
                            if (File.Exists(BkupLocation))
                            {
                                try
                                {
                                    File.Delete(BkupLocation);
                                    // The file is checked again after Delete so that a silent
                                    // failure is logged as such.
                                    if (!File.Exists(BkupLocation))
                                        log.WriteLog("File successfully purged in Local-Mirror-path - " + BkupLocation, LOG3, DEBUG_LOG, "SP");
                                    else
                                        log.WriteLog("Unable to purge file in Local-Mirror-path - " + BkupLocation, LOG3, DEBUG_LOG, "SP");
                                }
                                catch (Exception Excp)
                                {
                                    log.WriteLog("Excp(Purge_File_In_Other_Locations(1)) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
                                }
                            }
                            else
                                log.WriteLog("File not exist in Local-Mirror-path - " + BkupLocation, LOG3, DEBUG_LOG, "SP");
                        }
                        else
                            log.WriteLog("Local-Mirror-path not exist - " + Sch_Prop.LocalMirror_Path, LOG3, DEBUG_LOG, "SP");
                    }
                    else
                        log.WriteLog("Local-Mirror-path value is empty", LOG3, DEBUG_LOG, "SP");

                }

                // The same steps as the mirror block, for the cloud root.
                if (sBkupLoc.Substring(2, 1) == "1")
                {
                    // CloudServices Path
                    if (!string.IsNullOrEmpty(Sch_Prop.CloudServices_Path))
                    {
                        if (Directory.Exists(Sch_Prop.CloudServices_Path))
                        {
                            string BkupLocation = Sch_Prop.CloudServices_Path + AppendBS(sSubFolder) + sStorename;
                            if (File.Exists(BkupLocation))
                            {
                                try
                                {
                                    File.Delete(BkupLocation);
                                    if (!File.Exists(BkupLocation))
                                        log.WriteLog("File successfully purged in Cloud-path - " + BkupLocation, LOG3, DEBUG_LOG, "SP");
                                    else
                                        log.WriteLog("Unable to purge file in Cloud-path - " + BkupLocation, LOG3, DEBUG_LOG, "SP");
                                }
                                catch (Exception Excp)
                                {
                                    log.WriteLog("Excp(Purge_File_In_Other_Locations(2)) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
                                }
                            }
                            else
                                log.WriteLog("File not exist in Cloud-path - " + BkupLocation, LOG3, DEBUG_LOG, "SP");
                        }
                        else
                            log.WriteLog("Cloud-path not exist - " + Sch_Prop.CloudServices_Path, LOG3, DEBUG_LOG, "SP");
                    }
                    else
                        log.WriteLog("Cloud-path value is empty", LOG3, DEBUG_LOG, "SP");
                }

                // The same steps again, for the copy-to-disk root. This is the last character
                // read, so the location string must be at least four characters long.
                if (sBkupLoc.Substring(3, 1) == "1")
                {
                    // Copy to Disk Path
                    if (!string.IsNullOrEmpty(Sch_Prop.Copy2Disk_Path))
                    {
                        if (Directory.Exists(Sch_Prop.Copy2Disk_Path))
                        {
                            string BkupLocation = Sch_Prop.Copy2Disk_Path + AppendBS(sSubFolder) + sStorename;
                            if (File.Exists(BkupLocation))
                            {
                                try
                                {
                                    File.Delete(BkupLocation);
                                    if (!File.Exists(BkupLocation))
                                        log.WriteLog("File successfully purged in Copy-to-Disk-path - " + BkupLocation, LOG3, DEBUG_LOG, "SP");
                                    else
                                        log.WriteLog("Unable to purge file in Copy-to-Disk-path - " + BkupLocation, LOG3, DEBUG_LOG, "SP");
                                }
                                catch (Exception Excp)
                                {
                                    log.WriteLog("Excp(Purge_File_In_Other_Locations(3)) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
                                }
                            }
                            else
                                log.WriteLog("File not exist in Copy-to-Disk-path - " + BkupLocation, LOG3, DEBUG_LOG, "SP");
                        }
                        else
                            log.WriteLog("Copy-to-Disk-path not exist - " + Sch_Prop.Copy2Disk_Path, LOG3, DEBUG_LOG, "SP");
                    }
                    else
                        log.WriteLog("Copy-to-Disk-path value is empty", LOG3, DEBUG_LOG, "SP");
                }
            }
            catch (Exception Excp)
            {
                log.WriteLog("Excp(Purge_File_In_Other_Locations) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
            }
            // bRet is never set true, so callers cannot tell from the result whether any copy was
            // removed.
            return bRet;
        }

        /// <summary>
        /// Remove_Catalog_Entry - remove catalog entry and return true if success
        /// </summary>
        /// <param name="sStorename"></param>
        /// <returns></returns>
        private bool Remove_Catalog_Entry(long lngCatID, string sStorename, long lngLPathID, string sExt)
        {
            // iCount starts at 0, so an exception before any delete returns false.
            int iCount = 0;            
            string qryStmt = "";
            string qryStmt2 = "";

            try
            {
                log.WriteLog("calling Remove_Catalog_Entry()...", LOG3, DEBUG_LOG, "SP");
                                                
                // A positive ID removes one version, matched on both ID and storename. Zero
                // removes every catalog row of the set with that extension, which is how purge_Ext
                // clears a whole set.
                if (lngCatID > 0)
                    qryStmt = " DELETE FROM [CATALOG] " +
                               " WHERE [ID] = " + lngCatID +
                               "   AND Storename = '" + Escape_Quotes(sStorename) + "'";
                else
                    qryStmt = " DELETE FROM [CATALOG] " +
                               " WHERE [SetNameID] = " + BackupSet_Info.SetNameID +
                               "   AND Extension = '" + Escape_Quotes(sExt) + "'";

                // The long-path row is deleted first. If that affects no rows, the catalog row is
                // left in place and the method reports failure.
                if ((lngLPathID > 0) && (lngCatID > 0))
                {
                    // The long-path row is matched on its ID and the extension, not on the set.
                    // For example, version ID 57 with LPathID 12 in extension "003" deletes
                    // LongPaths256 row 12 for "003", then Catalog row 57 with its storename.
                    qryStmt2 = " DELETE FROM [LongPaths256] " +
                               "  WHERE LPathID = " + lngLPathID +
                               "    AND [Extension] = '" + Escape_Quotes(sExt) + "'";

                    log.WriteLog("QUERY     : " + qryStmt2, LOG3, DEBUG_LOG, "SP");
                    iCount = CalreNorDAL.delete_Entry(qryStmt2);
                    if (iCount > 0)
                    {
                        log.WriteLog("QUERY     : " + qryStmt, LOG3, DEBUG_LOG, "SP");
                        // The result then depends only on this catalog delete.
                        iCount = CalreNorDAL.delete_Entry(qryStmt);
                    }
                    else
                        log.WriteLog("Unable to remove longpath256 entry", LOG3, DEBUG_LOG, "SP");
                }
                else
                {
                    log.WriteLog("QUERY     : " + qryStmt, LOG3, DEBUG_LOG, "SP");
                    iCount = CalreNorDAL.delete_Entry(qryStmt);
                }
            }
            catch (Exception Excp)
            {
                log.WriteLog("Excp(Remove_Catalog_Entry) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
            }

            // Success means the last delete executed affected at least one row.
            if (iCount == 0)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Rename_Catalog_Entry
        /// </summary>
        /// <param name="sStorename"></param>
        /// <returns></returns>
        private bool Rename_Catalog_Entry(long lngCatID, string sStorename, string sPermExt)
        {
            // Matches the row on both ID and storename, so a row already deleted or changed
            // elsewhere gives false.
            int iCount = 0;

            string qryStmt = "";

            try
            {
                log.WriteLog("calling Rename_Catalog_Entry()...", LOG3, DEBUG_LOG, "SP");

                // This goes through delete_Entry because that call just executes a statement and
                // returns the affected row count.
                qryStmt = " UPDATE [CATALOG] SET [Extension] = '" + Escape_Quotes(sPermExt) + "' WHERE [ID] = " + lngCatID + " AND [Storename] = '" + Escape_Quotes(sStorename) + "'";
                log.WriteLog("QUERY     : " + qryStmt, LOG3, DEBUG_LOG, "SP");
                iCount = CalreNorDAL.delete_Entry(qryStmt);
            }
            catch (Exception Excp)
            {
                log.WriteLog("Excp(Rename_Catalog_Entry) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
            }

            if (iCount == 0)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Remove_BackupAudit_Entry
        /// </summary>
        /// <returns></returns>
        private bool Remove_BackupAudit_Entry(string sExtension)
        {
            // A failure leaves iCount at 0, so the method returns false and callers only log it.
            int iCount = 0;
            string qryStmt = "";

            log.WriteLog("calling Remove_BackupAudit_Entry()...", LOG3, DEBUG_LOG, "SP");
            try
            {
                // This removes every audit row of this set with the extension, so one purge drops
                // the whole set's audit history for it.
                qryStmt = " DELETE FROM [BACKUPAUDIT] " +
                            " WHERE [Extension] = '" + Escape_Quotes(sExtension) + "'" +
                            "   AND SetNameID = " + BackupSet_Info.SetNameID;
                                
                log.WriteLog("QUERY     : " + qryStmt, LOG3, DEBUG_LOG, "SP");
                iCount = CalreNorDAL.delete_Entry(qryStmt);
            }
            catch (Exception Excp)
            {
                log.WriteLog("Excp(Remove_BackupAudit_Entry) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
            }

            if (iCount == 0)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Remove_FTP_Directory - Remove FTP extn directory if no files exist in Catalog
        /// </summary>
        private void Remove_FTP_Directory()
        {
            // For each purged extension, counts the catalog rows still stored under it and removes
            // the server folder when the count is zero. Start_Sync runs it after the audit pass
            // and before the deleted-file pass.
            int iCount = 0;
            log.WriteLog("calling Remove_FTP_Directory()...", LOG3, DEBUG_LOG, "SP");

            try
            {
                string qryStmt = "";
                foreach (string sXt in Purged_Extns)
                {
                    // Directory cleanup shares the run's limit. Once that is hit, the remaining
                    // extensions wait for a later run.
                    if (MAX_Limit_Exceeded)
                        break;

                    // This matches catalog subfolders written as "//" + extension followed by
                    // anything. A count of zero means nothing of that extension remains, so the
                    // server folder can go.
                    qryStmt = " SELECT COUNT(*) FROM [CATALOG] " +
                              " WHERE [SubFolder] LIKE '//" + Escape_Quotes(sXt) + (DBConn.DB_Type == 0 ? "*'" : "%'") +
                              "   AND SetNameID = " + BackupSet_Info.SetNameID;
                    log.WriteLog("QUERY     : " + qryStmt, LOG3, DEBUG_LOG, "SP");
                    // For example, extension "003" counts the set's SubFolder values beginning
                    // "//003". Any remaining row keeps the folder.
                    iCount = CalreNorDAL.get_Count(qryStmt);

                    if (iCount == 0)
                    {
                        log.WriteLog("No file(s) exist in catalog for Extn : " + sXt, LOG3, DEBUG_LOG, "SP");

                        if (objFtp == null)
                            objFtp = new FTPClient();

                        // Remove FTP directory - post removal catalog and backupaudit entries
                        if (objFtp.Sync_FTP(sXt, "", 0, true))
                            log.WriteLog("FTP directory purged successfully : " + sXt, LOG3, DEBUG_LOG, "SP");
                        else
                            log.WriteLog("Unable to purge FTP directory : " + sXt, LOG3, DEBUG_LOG, "SP");
                    }
                    else
                        log.WriteLog("File(s) exist in catalog for Extn : " + sXt + " - " + iCount, LOG3, DEBUG_LOG, "SP");
                }
            }
            catch (Exception Excp)
            {
                log.WriteLog("Excp(Remove_FTP_Directory) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
            }
        }

        /// <summary>
        /// Update_Status_Message
        /// </summary>
        /// <param name="sMsg"></param>
        private void Update_Status_Message(string sMsg)
        {
            // The text goes into the field first, so get_Status_Message sees it even when the
            // status file is missing or the write fails.
            log.WriteLog("calling Update_Status_Message()...", LOG3, DEBUG_LOG, "SP");
            
            try
            {
                STATUS_MESSAGE = " " + sMsg;                
                STATUS_MESSAGE = sMsg;                

                // The status file is only updated if it already exists. This method never creates
                // it.
                if (File.Exists(AppendBS(DBConn.DB_Path) + "BCComplete.ini"))
                {
                    // The text is written to key SyncStatus in section BCComplete of the file in
                    // the database folder.
                    INIFile objIni = new INIFile(AppendBS(DBConn.DB_Path) + "BCComplete.ini");
                    objIni.IniWriteValue("BCComplete", "SyncStatus", STATUS_MESSAGE);
                }
            }
            catch (Exception Excp)
            {
                log.WriteLog("Excp(Update_Status_Message) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
            }
        }

        /// <summary>
        /// Returns the last message set through Update_Status_Message, or null before the first
        /// call.
        /// </summary>
        public string get_Status_Message()
        {
            return STATUS_MESSAGE;
        }
        #endregion 

        #region -- Common Functions...
        /// <summary>
        /// get_PurgeMinutes
        /// </summary>
        private void get_PurgeMinutes()
        {
            // Reads the optional elapsed-minute cap for the purge.
            try
            {
                // check Filename
                if (string.IsNullOrEmpty(BackupSetUp_INI_Info.BackupSetUpINI_Name))
                    BackupSetUp_INI_Info.BackupSetUpINI_Name = "BackupSetUp.ini";

                // check path
                if (string.IsNullOrEmpty(BackupSetUp_INI_Info.BackupSetUpINI_Path))
                    BackupSetUp_INI_Info.BackupSetUpINI_Path = DBConn.DB_Path;
                
                // Example: with no configured name or path and DB_Path "D:\RB", the file read is
                // D:\RB\BackupSetUp.ini. A PurgeMinutes of 45 in section NGClient gives a
                // 45-minute cap, and an empty value sets 0, meaning no cap.
                string sFilePath = AppendBS(BackupSetUp_INI_Info.BackupSetUpINI_Path) + BackupSetUp_INI_Info.BackupSetUpINI_Name;
                // PurgeMinutes keeps its previous value if the file is missing. If the value is
                // not a number, Convert throws and the empty catch leaves the value unchanged.
                if (File.Exists(sFilePath))
                {
                    try
                    {
                        string sReadValue = "";
                        INIFile iniObj = new INIFile(sFilePath);
                        try
                        {
                            sReadValue = iniObj.IniReadValue("NGClient", "PurgeMinutes");
                            if (!string.IsNullOrEmpty(sReadValue))
                                BackupSetUp_INI_Info.PurgeMinutes = Convert.ToInt32(sReadValue);
                            else
                                BackupSetUp_INI_Info.PurgeMinutes = 0; 
                        }
                        catch
                        {}
                    }
                    catch
                    {}
                }
            }
            catch (Exception Excp)
            {
                log.WriteLog("Excp(get_PurgeMinutes) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
            }
        }

        #region -- get_Files_For_Purge_If_Deleted

        /// <summary>
        /// get_Files_For_Purge_If_Deleted - get deleted files so we can purge for backup type: INC, MNG, MNGComp, SINGLE
        /// </summary>
        private void get_Files_For_Purge_If_Deleted()
        {
            // Second pass. It lists the set's files that have no catalog row under the current
            // backup's extension, then purges every version of each one that is missing from disk
            // or excluded in the BackupSet selection.
            string qryStmt = "";

            try
            {
                log.WriteLog("calling get_Files_For_Purge_If_Deleted()...", LOG3, DEBUG_LOG, "SP");

                // Get list of files
                if (DBConn.DB_Type == 0)
                {
                    // The subquery compares on Filename only, so a file whose short name has a row
                    // under the current extension is left out. Both database branches send the
                    // same text.
                    qryStmt = " SELECT C.[Filename], (L.[SourceFolder] + '\\' + L.[SourceFile]) AS LPFilename " +
                              "   FROM [Catalog] C " +
                              "  LEFT JOIN Longpaths256 L ON C.LPathID = L.LPathID AND C.SetNameID = L.SetNameID " +
                              "  WHERE C.SetNameID = " + BackupSet_Info.SetNameID +
                              "    AND C.[FILENAME] NOT IN (SELECT SC.[FILENAME] FROM [CATALOG] SC " +
                                                               " WHERE SC.SetNameID = " + BackupSet_Info.SetNameID + " AND SC.[EXTENSION] = '" + Escape_Quotes(BackupSet_Info.Extension) + "')" +
                              " GROUP BY C.[FILENAME], (L.[SourceFolder] + '\\' + L.[SourceFile])"; 
                }
                else
                {
                    qryStmt = " SELECT C.[Filename], (L.[SourceFolder] + '\\' + L.[SourceFile]) AS LPFilename " +
                              "   FROM [Catalog] C " +
                              "  LEFT JOIN Longpaths256 L ON C.LPathID = L.LPathID AND C.SetNameID = L.SetNameID " +
                              "  WHERE C.SetNameID = " + BackupSet_Info.SetNameID +
                              "    AND C.[FILENAME] NOT IN (SELECT SC.[FILENAME] FROM [CATALOG] SC " +
                                                               " WHERE SC.SetNameID = " + BackupSet_Info.SetNameID + " AND SC.[EXTENSION] = '" + Escape_Quotes(BackupSet_Info.Extension) + "')" +
                              " GROUP BY C.[FILENAME], (L.[SourceFolder] + '\\' + L.[SourceFile])"; 
                }

                log.WriteLog("QUERY     :" + qryStmt, LOG3, DEBUG_LOG, "SP");

                lstFiles = CalreNorDAL.get_List(qryStmt);

                if (lstFiles != null)
                {
                    log.WriteLog("COUNT     : " + lstFiles.Count, LOG3, DEBUG_LOG, "SP");
                    
                    // Candidates are files with no version in the current backup's extension,
                    // meaning the latest backup did not store them.
                    if (lstFiles.Count > 0)
                    {
                        foreach (Files_List flist in lstFiles)
                        {
                            // The time cap and the stop flag are checked before each file.
                            // purge_All_Versions repeats the same checks for each version.
                            if (BackupSetUp_INI_Info.PurgeMinutes > 0)
                            {
                                TimeSpan tSpan = swPurge.Elapsed;
                                if (BackupSetUp_INI_Info.PurgeMinutes <= tSpan.TotalMinutes)
                                {
                                    log.WriteLog("PurgeMinutes limit reached.(" + RKey.MaxSyncTransactions + ")", LOG3, DEBUG_LOG, "SP");
                                    MAX_Limit_Exceeded = true;
                                    break;
                                }
                            }
                            if (MAX_Limit_Exceeded)
                                break;
                            
                            try
                            {
                                string sFile = "";
                                bool bDeleteFile = false;
                                // The long path is used when present because the disk check needs
                                // the full source path.
                                if (!string.IsNullOrEmpty(flist.LPFilename))
                                    sFile = flist.LPFilename;
                                else
                                    sFile = flist.Filename;
                                
                                log.WriteLog("PIfD-NAME :" + sFile, LOG3, DEBUG_LOG, "SP");                            
                                
                                // A file missing from disk is purged without consulting the
                                // include list. The list is only read for files that still exist.
                                if (check_If_File_Deleted(sFile))
                                {
                                    log.WriteLog("File is deleted/renamed", LOG3, DEBUG_LOG, "SP");    
                                    bDeleteFile = true;
                                }
                                else if (check_If_File_Unmarked(sFile))
                                {
                                    log.WriteLog("File is unmarked/excluded", LOG3, DEBUG_LOG, "SP");    
                                    bDeleteFile = true;
                                }
                                
                                // check if the file is deleted
                                if (bDeleteFile)
                                    get_File_Versions_Info(sFile, true);                                
                            }
                            catch (Exception Excp)
                            {
                                log.WriteLog("Excp(get_Files_For_Purge_If_Deleted) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
                            }
                        }
                    }
                }
            }
            catch (Exception Excp)
            {
                log.WriteLog("Excp(get_Files_For_Purge_If_Deleted) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
            }
            // Clears the audit table, as get_Files_Info does. Nothing after this in Start_Sync
            // reads it.
            dtBackupAuditInfo = null;
        }

        /// <summary>
        /// check_If_File_Deleted
        /// </summary>
        /// <param name="sFilepath"></param>
        /// <returns></returns>
        private bool check_If_File_Deleted(string sFilepath)
        {
            // Any exception counts as not deleted, so a path that cannot be checked keeps its
            // versions.
            bool bRet = false;
            
            try
            {                
                log.WriteLog("calling check_If_File_Deleted()...", LOG3, DEBUG_LOG, "SP");

                // check if the file deleted
                if (!Delimon.Win32.IO.File.Exists(sFilepath))
                    bRet = true;
            }
            catch (Exception Excp)
            {
                log.WriteLog("Excp(check_If_File_Deleted) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
            }
            
            return bRet;
        }

        /// <summary>
        /// check_If_File_Unmarked
        /// </summary>
        /// <param name="sFilepath"></param>
        /// <returns></returns>
        private bool check_If_File_Unmarked(string sFilepath)
        {
            // The result starts as true, so a file no BackupSet row decides on is treated as
            // excluded and its versions are purged.
            bool bRet = true;
            
            // The first matching row decides, in the order FilePath, FileName, Type. Rows for the
            // pseudo-paths named in the WHERE clause are left out. A matching row whose Status is
            // neither "1" nor "2" decides nothing, and the scan goes on.
            try
            {                
                log.WriteLog("calling check_If_File_Unmarked()...", LOG3, DEBUG_LOG, "SP");

                DataTable dtMarked = new DataTable();
                // The set's whole selection list is read again for every candidate file.
                string qrStmt = "SELECT [ID], [FilePath], [FileName], [FileExt], [Type], [Status] " +
                                  "FROM BackupSet " +
                                  "WHERE SetNameID = " + BackupSet_Info.SetNameID + " AND [FilePath] <> 'USER_TYPE' AND [FilePath] <> 'ADDED_PLUGINS' AND [FilePath] <> 'HKEY_CLASSES_ROOT' AND [FilePath] <> 'WILDCARDS' " +
                                  " ORDER BY [FilePath], [FileName], [Type]";
                log.WriteLog("QUERY     :" + qrStmt, LOG3, DEBUG_LOG, "SP");

                dtMarked = CalreNorDAL.get_Data(qrStmt, "Marked");
                log.WriteLog("Marked Count - " + dtMarked.Rows.Count, LOG3, DEBUG_LOG, "SP");

                string sPath = "", sName = "", sType = "", sStatus = "";

                if (dtMarked != null)
                {
                    if (dtMarked.Rows.Count > 0)
                    {
                        // The time cap is checked for each selection row. Hitting it keeps bRet at
                        // its current value, which starts as true.
                        for (int i=0; i < dtMarked.Rows.Count; i++)
                        {
                            if (BackupSetUp_INI_Info.PurgeMinutes > 0)
                            {
                                TimeSpan tSpan = swPurge.Elapsed;
                                if (BackupSetUp_INI_Info.PurgeMinutes <= tSpan.TotalMinutes)
                                {
                                    log.WriteLog("PurgeMinutes limit reached.(" + RKey.MaxSyncTransactions + ")", LOG3, DEBUG_LOG, "SP");
                                    MAX_Limit_Exceeded = true;
                                    break;
                                }
                            }
                            if (MAX_Limit_Exceeded)
                                break;

                            sPath = Convert.ToString(dtMarked.Rows[i]["FilePath"] == DBNull.Value ? "" : Convert.ToString(dtMarked.Rows[i]["FilePath"]));
                            sName = Convert.ToString(dtMarked.Rows[i]["FileName"] == DBNull.Value ? "" : Convert.ToString(dtMarked.Rows[i]["FileName"]));
                            sType = Convert.ToString(dtMarked.Rows[i]["Type"] == DBNull.Value ? "" : Convert.ToString(dtMarked.Rows[i]["Type"]));
                            sStatus = Convert.ToString(dtMarked.Rows[i]["Status"] == DBNull.Value ? "" : Convert.ToString(dtMarked.Rows[i]["Status"]));
                                                        
                            log.WriteLog("sType - " + sType, LOG3, DEBUG_LOG, "SP");
                            // File rows match only when the full path is exactly equal,
                            // case-sensitive.
                            if (sType == "3")   // File
                            {
                                try
                                {
                                    // For example, FilePath "C:\Docs" and FileName "a.txt" give
                                    // "C:\Docs\a.txt".
                                    string sBS_Filepath = AppendBS(sPath) + sName;                                    
                                    log.WriteLog("sBS_Filepath - " + sBS_Filepath, LOG3, DEBUG_LOG, "SP");
                                    log.WriteLog("sFilepath - " + sFilepath, LOG3, DEBUG_LOG, "SP");

                                    if (sBS_Filepath == sFilepath)   // File path
                                    {
                                        // Both paths match
                                        if (sStatus == "1") // Unmarked/Excluded
                                        {
                                            log.WriteLog("File is unmarked(excluded) - " + sFilepath, LOG3, DEBUG_LOG, "SP");
                                            bRet = true;
                                            break;
                                        }
                                        else if (sStatus == "2") // Marked/Included - do nothing
                                        {
                                            log.WriteLog("File is marked(included) - " + sFilepath, LOG3, DEBUG_LOG, "SP");
                                            bRet = false;
                                            break;
                                        }
                                    }
                                }
                                catch (Exception Excp)
                                {
                                    log.WriteLog("Excp(check_If_File_Unmarked) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
                                }
                            }
                            else if (sType == "2")  // Folder
                            {
                                try
                                {
                                    // Example: a folder row "C:\" plus "Docs" gives "C:\Docs".
                                    // Candidate "C:\Docs\Sub\a.txt" has parent "C:\Docs\Sub", so
                                    // the row matches.
                                    string sBS_Folder = AppendBS(sPath) + sName;                                    
                                    // If the path has no backslash, LastIndexOf returns -1 and
                                    // Substring throws. The catch logs it and moves to the next
                                    // row.
                                    string sF_Folder = sFilepath.Substring(0, sFilepath.LastIndexOf("\\"));
                                    log.WriteLog("sBS_Folder - " + sBS_Folder, LOG3, DEBUG_LOG, "SP");
                                    log.WriteLog("sF_Folder - " + sF_Folder, LOG3, DEBUG_LOG, "SP");
                                                                                                            
                                    // This is a substring test, so a folder such as "C:\Data" also
                                    // matches "C:\Data2\x".
                                    if ((sBS_Folder.Length <= sF_Folder.Length) && (sF_Folder.Contains(sBS_Folder)))
                                    {
                                        log.WriteLog("Case - 1", LOG3, DEBUG_LOG, "SP");
                                        if (sStatus == "1") // Unmarked/Excluded
                                        {
                                            // match found folder
                                            log.WriteLog("Folder is unmarked(excluded) - " + sFilepath, LOG3, DEBUG_LOG, "SP");
                                            bRet = true;
                                            break;
                                        }
                                        else if (sStatus == "2") // Marked/Included - do nothing
                                        {
                                            // match found folder
                                            log.WriteLog("Folder is marked(included) - " + sFilepath, LOG3, DEBUG_LOG, "SP");
                                            bRet = false;
                                            break;
                                        }
                                    }
                                }
                                catch (Exception Excp)
                                {
                                    log.WriteLog("Excp(check_If_File_Unmarked) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
                                }                                
                            }
                        }
                    }
                }
            }
            catch (Exception Excp)
            {
                log.WriteLog("Excp(check_If_File_Unmarked) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
            }
            // An exception in the outer block returns whatever bRet held, which is true unless a
            // matched row set it to false.
            return bRet;
        }

        /// <summary>
        /// purge_All_Versions - purge file versions for deleted files case
        /// </summary>
        private void purge_All_Versions()
        {
            // Removes every listed version of one file, newest first. Unlike examine_File, it does
            // no PermExt rename and no BackupAudit delete, and it does not add to Purged_Extns.
            int v_cnt = 0;  // v_cnt is running count
            Patch_CatID = 0;
            try
            {
                log.WriteLog("calling purge_All_Versions()...", LOG3, DEBUG_LOG, "SP");

                // Every version is removed here, newest first. Only the time limit can stop it
                // partway.
                for (v_cnt = 0; v_cnt < lstFileVersions.Count; v_cnt++)
                {
                    if (BackupSetUp_INI_Info.PurgeMinutes > 0)
                    {
                        TimeSpan tSpan = swPurge.Elapsed;
                        if (BackupSetUp_INI_Info.PurgeMinutes <= tSpan.TotalMinutes)
                        {
                            log.WriteLog("PurgeMinutes limit reached.(" + RKey.MaxSyncTransactions + ")", LOG3, DEBUG_LOG, "SP");
                            MAX_Limit_Exceeded = true;
                            break;
                        }
                    }
                    if (MAX_Limit_Exceeded)
                        break;

                    try
                    {
                        // get variables
                        long lngCatID = lstFileVersions[v_cnt].CatID;
                        string sStorename = lstFileVersions[v_cnt].Storename;
                        string sSubfolder = lstFileVersions[v_cnt].Subfolder;
                        long lngPrepSize = lstFileVersions[v_cnt].PrepSize;
                        long lngLPathID = lstFileVersions[v_cnt].LPathID;
                        string sBackupLocation = lstFileVersions[v_cnt].BackupLocation;

                        string sPatch = lstFileVersions[v_cnt].Patch;
                        string sPatchName = lstFileVersions[v_cnt].PatchName;
                        string sFullPFolder = lstFileVersions[v_cnt].FullPFolder;
                        string sBasePatchName = lstFileVersions[v_cnt].BasePatchName;

                        string Filename = "";
                        if (lngLPathID == 0)
                            Filename = lstFileVersions[v_cnt].Filename;
                        else
                            Filename = lstFileVersions[v_cnt].LPFilename;

                        log.WriteLog("FILENAME  : " + Filename, LOG0, DEBUG_LOG, "SP");
                        log.WriteLog("STORENAME : " + lstFileVersions[v_cnt].Storename, LOG0, DEBUG_LOG, "SP");
                                          
                         // Strips the slashes from the subfolder in the same way examine_File
                         // does, giving the extension used for the server and catalog deletes.
                         sSubfolder = sSubfolder.Replace("/", "");
                         log.WriteLog("PURGE FILE: Ext(" + sSubfolder + "); ID(" + lngCatID + "); SN(" + sStorename + ")", LOG0, DEBUG_LOG, "SP");
                         try
                         {
                             // Files_Selected rises here without the MaxSyncTransactions check, so
                             // this pass is stopped only by the minute cap or a flag that is
                             // already set.
                             Counter.Files_Selected = Counter.Files_Selected + 1;

                             if (objFtp == null)
                                 objFtp = new FTPClient();

                             // remove FTP files
                             if (objFtp.Sync_FTP(sSubfolder, sStorename, lngPrepSize, false))
                             {
                                 if (Purge_Location == 2)
                                 {
                                     // An empty location and "1000" are both logged as empty,
                                     // since neither has other copies to delete.
                                     if ((!string.IsNullOrEmpty(sBackupLocation)) && (sBackupLocation != "1000"))
                                     {
                                         Purge_File_In_Other_Locations(sBackupLocation, sSubfolder, sStorename);                                         
                                     }
                                     else
                                         log.WriteLog("BackupLocation value is empty", LOG3, DEBUG_LOG, "SP");
                                 }

                                 // remove Catalog entry
                                 if (Remove_Catalog_Entry(lngCatID, sStorename, lngLPathID, sSubfolder))
                                 {
                                     // Here a file counts as purged only after its catalog row is
                                     // removed. examine_File counts right after the server delete.
                                     Counter.Files_Purged++;
                                     log.WriteLog("Catalog entry removed successfully", LOG3, DEBUG_LOG, "SP");
                                 }
                                 else
                                     log.WriteLog("Unable to remove Catalog entry", LOG3, DEBUG_LOG, "SP");
                             }
                             else
                                 log.WriteLog("Unable to Purge file in Server", LOG3, DEBUG_LOG, "SP");
                         }
                         catch (Exception Excp)
                         {
                             log.WriteLog("Excp(purge_All_Versions) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
                         }                        
                    }
                    catch (Exception Excp)
                    {
                        log.WriteLog("Excp(purge_All_Versions) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
                    }
                }
            }
            catch (Exception Excp)
            {
                log.WriteLog("Excp(purge_All_Versions) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
            }
        }
        #endregion 

        /// <summary>
        /// check_Eligible - 
        /// </summary>
        /// <param name="sExt"></param>
        /// <returns></returns>
        private bool check_Eligible(long lngCount, bool bFile = false)
        {
            // Example with KLV 2 and 2 sets to keep: lngCount 5 becomes 3, and 2 < 3 gives false,
            // while lngCount 1 fails the KLV test at once. A keep value of 0 never fails its test,
            // so then only KLV can make the result false.
            long lngXt = 0;
            bool bRet = true;

            try
            {
                log.WriteLog("calling check_Eligible()...", LOG3, DEBUG_LOG, "SP");

                // The total audit row count is the basis here, and the KLV versions are taken off
                // before the sets or days comparison.
                lngXt = dtBackupAuditInfo.Rows.Count;
                
                // check by method
                if (KLV_Enabled)
                {
                    // check KLV
                    if (Purge_KLV_Versions_To_Keep > lngCount)
                    {
                        log.WriteLog("KLV Versions criteria not met", LOG0, DEBUG_LOG, "SP");
                        bRet = false;
                        return bRet;
                    }
                    
                    // Get relative count - KLV Extensions
                    lngCount = lngCount - Purge_KLV_Versions_To_Keep;
                }
                
                if (SyncMethod == 0)
                {
                    // Sets
                    if ((Purge_Sets_To_Keep > 0) && (Purge_Sets_To_Keep < lngCount))
                    {
                        log.WriteLog("BackupSets to keep online criteria not met", LOG0, DEBUG_LOG, "SP");
                        bRet = false;
                        return bRet;
                    }
                }
                else if (SyncMethod == 1)
                {
                    // Days
                    if ((Purge_Days_To_Keep > 0) && (Purge_Days_To_Keep < lngCount))
                    {
                        log.WriteLog("Days to keep online criteria not met", LOG0, DEBUG_LOG, "SP");
                        bRet = false;
                        return bRet;
                    }
                }
            }
            catch (Exception Excp)
            {
                log.WriteLog("Excp(process_SyncPurge) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
                bRet = false;
                return bRet;
            }
             
            return bRet;
        }

        /// <summary>
        /// get_Extensions
        /// </summary>
        public void get_Extensions()
        {
            // Reads the set's audit rows joined with its schedule and name, oldest first, then
            // disposes of the table. Errors are logged under get_Extensions, and the table
            // reference is cleared.
            DataTable dtSets_To_Sync = new DataTable();
            try
            {
                string qryStmt = " SELECT BackupAudit.SetNameID, BackupAudit.DateStamp, BackupAudit.Extension, BackupAudit.SubFolder, BackupAudit.Status, " +
                                " BackupAudit.Transferred,  BackupAudit.Skipped, Schedule.SetsOnServer, Schedule.PurgeDays, Schedule.PurgeDeleted, " +
                                " Schedule.Purge, BackupAudit.Permanent As Permanent, SetNames.[Name] AS SetName " +
                                " FROM SetNames " +
                                " INNER JOIN (BackupAudit INNER JOIN Schedule ON (BackupAudit.SetNameID) = (Schedule.SetNameID)) ON (SetNames.ID) = (Schedule.SetNameID) " +
                                " WHERE BackupAudit.SetNameID = " + BackupSet_Info.SetNameID + 
                                " ORDER BY BackupAudit.SetNameID, BackupAudit.DateStamp ASC, BackupAudit.Extension ASC; ";

                dtSets_To_Sync = CalreNorDAL.get_Data(qryStmt, "SetsToSynchronize");

                if (dtSets_To_Sync != null)
                {
                    if (dtSets_To_Sync.Rows.Count > 0)
                    {
                    }
                }
                try
                {
                    dtSets_To_Sync.Dispose();
                }
                catch (Exception)
                { }
            }
            catch (Exception Excp)
            {
                log.WriteLog("Error(get_Extensions) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
            }
            dtSets_To_Sync = null;
        }

        /// <summary>
        /// get_MarkedCatalog
        /// </summary>
        private void get_MarkedCatalog()
        {
            DataTable dt_MarkedCat = new DataTable();

            try
            {
                string qryStmt = " SELECT ID, Subfolder, StoreName, Filename, LongPathID, TrfResult, Patch, FullPFolder, OrigSize, PrepSize, DateStamp, Plugin, " +
                                "        DependentFolder, BackupLocation, [Restore], " +
                                "   FROM [Catalog] " +
                                "  WHERE BackupAudit.SetNameID = " + BackupSet_Info.SetNameID + "  [Catalog].Extension = '001' AND ([Catalog].Plugin<>'Exchange Server' or ([Catalog].Plugin Is Null)) " +
                                "  ORDER BY BackupAudit.SetNameID, BackupAudit.DateStamp ASC, BackupAudit.Extension ASC; ";

                dt_MarkedCat = CalreNorDAL.get_Data(qryStmt, "SetsToSynchronize");

                if (dt_MarkedCat != null)
                {
                    if (dt_MarkedCat.Rows.Count > 0)
                    {                        
                    }
                }
                try
                {
                    dt_MarkedCat.Dispose();
                }
                catch (Exception)
                { }
            }
            catch (Exception Excp)
            {
                log.WriteLog("Error(MarkedCatalog) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
            }

            dt_MarkedCat = null;
        }

        /// <summary>
        /// WriteDebug()
        /// </summary>
        /// <param name="sMessage"></param>
        public void WriteDebug(string sMessage)
        {
            // This only resolves the system drive root and writes nothing, so the debug calls
            // before the log exists have no effect.
            // Mono gives an empty SystemDirectory, whose GetPathRoot throws and ended the constructor
            // before Load_Registry; with the separator added the root is the same on Windows.
            string sSystemDrive = System.IO.Path.GetPathRoot(System.Environment.SystemDirectory + @"\");
        }

        /// <summary>
        /// LOAD_REGISTRY
        /// </summary>
        private void Load_Registry()
        {
            // Reads all client settings from the registry into shared static holders. Numeric
            // values go through Convert, so a non-numeric value throws and the outer catch skips
            // every setting after it.
            string sReadValue = "";

            try
            {
                // ApplicationFolder is tried first, and ClientDB only when it is empty.
                DBConn.DB_Path = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "ApplicationFolder", "");
                WriteDebug("DBConn.DB_Path: " + DBConn.DB_Path);
                
                if (string.IsNullOrEmpty(DBConn.DB_Path))
                    DBConn.DB_Path = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "ClientDB", "");                

                // With no database path, the temp, cache and scan-log paths keep their earlier
                // values. The long path falls back to C:\Temp\LongFileName only if no temp folder
                // was set before.
                if (!string.IsNullOrEmpty(DBConn.DB_Path))
                {
                    // The temp folder sits at the root of the database drive. "D:\RB\" gives
                    // "D:\Temp". A path shorter than three characters makes Substring throw.
                    BackupSet_Info.Temp_Folder = DBConn.DB_Path.Substring(0, 3) + "Temp";
                    // For example, "D:\RB\" gives Temp "D:\Temp" and Cache "D:\Temp\Cache".
                    BackupSet_Info.Cache_Folder = AppendBS(BackupSet_Info.Temp_Folder) + "Cache";

                    // AppendBS already adds a backslash, so this path contains a doubled
                    // separator, which Windows accepts.
                    LogWriter.LOG_PATH = AppendBS(DBConn.DB_Path) + "\\RBScanLog.Log";
                }

                WriteDebug("BackupSet_Info.Temp_Folder: " + BackupSet_Info.Temp_Folder);
                WriteDebug("BackupSet_Info.Cache_Folder: " + BackupSet_Info.Cache_Folder);

                //logfolder
                sReadValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "LogFolder", "");
                RKey.LOGFolder = sReadValue;
                WriteDebug("RKey.LOGFolder: " + RKey.LOGFolder);

                // Registry Location of Compression Temp Folder
                if (!string.IsNullOrEmpty(BackupSet_Info.Temp_Folder))
                    BackupSet_Info.Long_Path = AppendBS(BackupSet_Info.Temp_Folder) + "LongFileName";
                else
                    BackupSet_Info.Long_Path = "C:\\Temp\\LongFileName";
                WriteDebug("BackupSet_Info.Long_Path: " + BackupSet_Info.Long_Path);

                // Long File Path Pre-fix
                sReadValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "LFPathLength", "150");
                // A missing LFPathLength value gives the default of 150.
                if (!string.IsNullOrEmpty(sReadValue))
                    BackupSet_Info.Long_Path_Length = Convert.ToInt32(sReadValue);
                else
                    BackupSet_Info.Long_Path_Length = 150;
                WriteDebug("BackupSet_Info.Long_Path_Length: " + BackupSet_Info.Long_Path_Length.ToString());

                // Registry Location of Pre-Scan Storage LOGFile
                sReadValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "NP_BackupLog", "");
                // The registry value is assigned here even when empty. The block below fills it
                // only when it is still empty.
                LogWriter.BACKUP_LOG_PATH = sReadValue;

                // Log paths are only filled when still empty. NP_BackupLog from the registry wins
                // over the default.
                if (string.IsNullOrEmpty(RKey.LOGFolder))
                {
                    if (string.IsNullOrEmpty(LogWriter.BACKUP_LOG_PATH))
                        LogWriter.BACKUP_LOG_PATH = AppendBS(DBConn.DB_Path) + "BackupLog.log";

                    if (string.IsNullOrEmpty(LogWriter.SESSION_LOG_PATH))
                        LogWriter.SESSION_LOG_PATH = AppendBS(DBConn.DB_Path) + "SessionLog.txt";

                    if (string.IsNullOrEmpty(LogWriter.DEBUG_LOG_PATH))
                        LogWriter.DEBUG_LOG_PATH = AppendBS(DBConn.DB_Path) + "CalreNor.log";
                }
                else
                {
                    if (string.IsNullOrEmpty(LogWriter.BACKUP_LOG_PATH))
                        LogWriter.BACKUP_LOG_PATH = AppendBS(RKey.LOGFolder) + "BackupLog.log";

                    if (string.IsNullOrEmpty(LogWriter.SESSION_LOG_PATH))
                        LogWriter.SESSION_LOG_PATH = AppendBS(RKey.LOGFolder) + "SessionLog.txt";

                    if (string.IsNullOrEmpty(LogWriter.DEBUG_LOG_PATH))
                        LogWriter.DEBUG_LOG_PATH = AppendBS(RKey.LOGFolder) + "CalreNor.log";
                }

                sReadValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "NPLog", "False");
                if (!string.IsNullOrEmpty(sReadValue))
                {
                    // NPLog is enabled by either "true" or "scan", ignoring case and surrounding
                    // spaces.
                    if ((sReadValue.ToLower().ToString().Trim() == "true") || (sReadValue.ToLower().ToString().Trim() == "scan"))
                        RKey.NPLog = true;
                }

                // Registry Location of VSS Option
                sReadValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "EnableVSS", "False");
                // Only "true", in any case, enables VSS. Any other text leaves the earlier value.
                if (sReadValue.ToUpper() == "TRUE")
                    RKey.EnableVSS = true;

                // Registry Location of OSInfo
                sReadValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "OSInfo", "");
                if (!string.IsNullOrEmpty(sReadValue))
                    RKey.OSInfo = Convert.ToString(sReadValue);

                // Registry Location of Maximum File Size Limit
                sReadValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "MaxFileSizeLimit", "0");
                if (!string.IsNullOrEmpty(sReadValue))
                {
                    RKey.MaxFileSizeLimit = Convert.ToInt64(sReadValue);
                    if (RKey.MaxFileSizeLimit > 0)
                    {
                        // The registry value is in megabytes. 10 becomes 10485760 bytes, and 0
                        // means no limit.
                        RKey.MaxFileSizeLimit = RKey.MaxFileSizeLimit * 1024 * 1024;
                    }
                }

                // Registry Location of MaxSyncTransactions
                sReadValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "MaxSyncTransactions", "0");
                // The default is 0, meaning no cap on selected versions.
                if (!string.IsNullOrEmpty(sReadValue))
                    RKey.MaxSyncTransactions = Convert.ToInt32(sReadValue);                

                // Priority value
                sReadValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "Priority", "0");
                if (!string.IsNullOrEmpty(sReadValue))
                    RKey.Bit_Priority = Convert.ToInt32(sReadValue);

                // Pre Scan Log Path
                sReadValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "NP_BackupLog", "");
                if (!string.IsNullOrEmpty(sReadValue))
                {
                    RKey.PreBackupLog = sReadValue;
                }

                RKey.gSQLVersion = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "SQLServerVersion", "");

                sReadValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "BitMaxMemoryUsage", "16");
                if (!string.IsNullOrEmpty(sReadValue))
                    RKey.Bit_MemoryLimit = Convert.ToInt32(sReadValue);

                sReadValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "BitSpeedLevel", "4");
                if (!string.IsNullOrEmpty(sReadValue))
                    RKey.Bit_SpeedLevel = Convert.ToInt32(sReadValue);

                sReadValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "OverrideInclude", "False");
                if (sReadValue.ToUpper() == "TRUE")
                    RKey.OVERRIDE_INCLUDE = true;

                sReadValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "MDBFullPatch", "");
                if (!string.IsNullOrEmpty(sReadValue))
                    RKey.Bit_MDBFullPatch = Convert.ToString(sReadValue);

                sReadValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "MDBPatchThreshold", "100");
                if (!string.IsNullOrEmpty(sReadValue))
                    RKey.Bit_MDBPatchThreshold = Convert.ToInt32(sReadValue);

                sReadValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "MDBLastPatchSize", "0");
                if (!string.IsNullOrEmpty(sReadValue))
                    RKey.Bit_MDBLastPatchSize = Convert.ToInt64(sReadValue);

                sReadValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "MDBBaseCompSize", "0");
                if (!string.IsNullOrEmpty(sReadValue))
                    RKey.Bit_MDBBaseCompSize = Convert.ToInt64(sReadValue);

                sReadValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "EncryptionChange", "False");
                // Convert.ToBoolean accepts only "True" or "False", in any case. Any other text
                // throws and ends the load.
                if (!string.IsNullOrEmpty(sReadValue))
                    RKey.Bit_EncryptionChange = Convert.ToBoolean(sReadValue);

                sReadValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "SyncAlways", "False");
                if (!string.IsNullOrEmpty(sReadValue))
                    RKey.gSyncAlways = Convert.ToBoolean(sReadValue);

                sReadValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "KLVersions", "0");
                if (!string.IsNullOrEmpty(sReadValue))
                    RKey.KLVersions = Convert.ToInt32(sReadValue);
                
                // 0 - Offline, 1 - Online
                sReadValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "DBType", "0");                
                // Any DBType other than "1" leaves DB_Type at its existing value, which selects
                // Access when it is 0.
                if (sReadValue == "1")
                    DBConn.DB_Type = 1;

                // Server, user and password feed Initiate_Connection, which switches to a SQL
                // login only when both user and password are set.
                DBConn.DB_Server = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "DBServer", ""); 
                DBConn.DB_User = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "DBUser", "");
                DBConn.DB_Pass = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "DBPass", "");

                // This SQL Server string is provisional. Initiate_Connection rebuilds the final
                // string in the constructor.
                DBConn.ConnectionString = "Server=" + DBConn.DB_Server + ";Integrated security=SSPI;database=" + DBConn.DB_Name_SQL;

                try
                {
                    // This first read takes only NP_Ext. The block below may read it again,
                    // together with the keys, before deleting the file.
                    if (File.Exists(AppendBS(DBConn.DB_Path) + "EnKey.ini"))
                    {
                        INIFile objIni = new INIFile(AppendBS(DBConn.DB_Path) + "EnKey.ini");
                        DBConn.NP_Ext = objIni.IniReadValue("EnKey", "NP_Ext");
                    }
                }
                catch (Exception Excp1)
                {

                }

                try
                {
                    // Registry Location of Prep USER KEY AND HASH KEY
                    DBConn.Prep_UKey = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "NP_UKey", "");
                    DBConn.Prep_HKey = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "NP_HKey", "");

                    try
                    {
                        // If the registry lacks either key, all three values are read from
                        // EnKey.ini. The file is then deleted, so it is consumed once.
                        if (File.Exists(AppendBS(DBConn.DB_Path) + "EnKey.ini"))
                        {
                            if (!((!string.IsNullOrEmpty(DBConn.Prep_UKey)) && (!string.IsNullOrEmpty(DBConn.Prep_HKey))))
                            {
                                INIFile objIni = new INIFile(AppendBS(DBConn.DB_Path) + "EnKey.ini");
                                DBConn.Prep_UKey = objIni.IniReadValue("EnKey", "NP_UKey");
                                DBConn.Prep_HKey = objIni.IniReadValue("EnKey", "NP_HKey");
                                DBConn.NP_Ext = objIni.IniReadValue("EnKey", "NP_Ext");
                            }

                            File.Delete(AppendBS(DBConn.DB_Path) + "EnKey.ini");
                        }
                    }
                    catch (Exception Excp1)
                    {
                    }
                }
                catch (Exception Excp1)
                { 
                }

                // The defaults apply when the registry has no client version or product name.
                RKey.SVERSION = GetRegKeyValue(RKey.REMOTE_BACKUP_VERSION, "client", "11.16.3");
                RKey.ProductName = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "ProductName", "Remote Backup");

                // Purge_File_In_Other_Locations uses these three roots, and an empty root skips
                // that location.
                Sch_Prop.LocalMirror_Path = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "LocalTransferPath", "");
                Sch_Prop.CloudServices_Path = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "CSPath", "");
                Sch_Prop.Copy2Disk_Path = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "C2DPath", "");

                // Load new log setting configured
                sReadValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "LogLevel", "0");

                // LogLevel defaults to "0". A non-numeric value throws and ends the load here.
                if (string.IsNullOrEmpty(sReadValue))
                {
                    RKey.LOG_LEVEL = 0;
                }
                else
                {
                    RKey.LOG_LEVEL = Convert.ToInt32(sReadValue);
                }


                // A missing LogSize gives "0", which parses and falls under the 50 floor.
                sReadValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "LogSize", "0");
                if (string.IsNullOrEmpty(sReadValue))
                {
                    RKey.LOG_SIZE = 52428800; //50MB
                }
                else
                {
                    int size = 0;
                    if (Int32.TryParse(sReadValue, out size) == true)
                    {
                        // LogSize is in megabytes with a floor of 50. 100 gives 104857600 bytes,
                        // and 20 or non-numeric input gives 52428800.
                        if (size >= 50)
                        {
                            RKey.LOG_SIZE = size * 1024 * 1024;
                        }
                        else
                        {
                            RKey.LOG_SIZE = 52428800; //50MB
                        }
                    }
                    else
                    {
                        RKey.LOG_SIZE = 52428800; //50MB
                    }
                }
            }
            catch (Exception Excp)
            {
                log.WriteLog("Excp(Load_Registry) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");
            }
        }

        /// <summary>
        /// get_Reg_Key
        /// </summary>
        /// <param name="Path"></param>
        /// <param name="Key"></param>
        public string GetRegKeyValue(string Path, string Key, string sDefault = "")
        {
            // Example: Path "X\Settings" with key "DBType" reads HKLM\SOFTWARE\X\Settings first,
            // then HKLM\SOFTWARE\Wow6432Node\X\Settings. The caller's default is applied only on
            // the second read, so an empty first view still lets a value in the second view
            // through.
            string s = "";
            try
            {
                // The 64-bit view is read first. An empty result falls back to the 32-bit
                // Wow6432Node view, where a 32-bit installer writes.
                s = ReadRegistry(Registry.LocalMachine, "SOFTWARE\\" + Path, Key, "");

                if ((s == "") || (s == null))
                    s = ReadRegistry(Registry.LocalMachine, "SOFTWARE\\Wow6432Node\\" + Path, Key, sDefault);
            }
            catch (Exception Excp)
            {
                s = "";
            }
            return s;
        }

        //Read from Registry
        public static string ReadRegistry(RegistryKey node, string nodepath, string keyname, string sDefault)
        {
            // A missing subkey makes OpenSubKey return null, and the GetValue call then throws.
            // The catch turns that into the default.
            string s = "";
            try
            {
                RegistryKey runkeynode = node.OpenSubKey(nodepath);
                s = Convert.ToString(runkeynode.GetValue(keyname));
            }
            catch
            {
                s = "";
            }

            // A missing key, missing value or empty string all return the default, so callers
            // cannot tell them apart.
            if (string.IsNullOrEmpty(s))
                s = sDefault;

            return s;
        }

        //Write to Registry
        public void WriteRegistry(RegistryKey node, string nodepath, string keyname, string nodevalue)
        {
            // Opens the key for writing. A missing key leaves runkeynode null, and SetValue throws
            // to the caller. A string value is stored as a registry string.
            RegistryKey runkeynode = node.OpenSubKey(nodepath, true);
            runkeynode.SetValue(keyname, nodevalue);
        }

        public void SetRegKeyValue(string Path, string Key, string nodevalue)
        {
            try
            {
                WriteRegistry(Registry.LocalMachine, "SOFTWARE\\" + Path, Key, nodevalue);
            }
            catch (Exception Excp)
            {
                // A failed native write is retried under Wow6432Node. An exception there
                // propagates to the caller.
                WriteRegistry(Registry.LocalMachine, "SOFTWARE\\Wow6432Node\\" + Path, Key, nodevalue);
            }
        }

        /// <summary>$
        /// check_File_Eligible
        /// </summary>
        /// <param name="iCount"></param>
        /// <param name="bFile"></param>
        /// <returns></returns>
        private void check_File_Eligible(string sFilename)
        {
            // Logs which retention rule the audit row count fails, if any, and returns nothing.
            long lngXt = 0;

            try
            {
                // The same rule as check_Eligible, applied to the audit row count. It only logs
                // and returns.
                lngXt = dtBackupAuditInfo.Rows.Count;

                // check by method
                if (KLV_Enabled)
                {
                    // check KLV
                    if (Purge_KLV_Versions_To_Keep > lngXt)
                    {
                        log.WriteLog("KLV Versions criteria not met", LOG0, DEBUG_LOG, "SP");                        
                        return;
                    }

                    // Get relative count - KLV Extensions
                    lngXt = lngXt - Purge_KLV_Versions_To_Keep;
                }
                
                if (SyncMethod == 0)
                {
                    // Sets
                    if ((Purge_Sets_To_Keep > 0) && (Purge_Sets_To_Keep < lngXt))
                    {
                        log.WriteLog("BackupSets to keep online criteria not met", LOG0, DEBUG_LOG, "SP");                        
                        return;
                    }
                }
                else if (SyncMethod == 1)
                {
                    // Days
                    if ((Purge_Days_To_Keep > 0) && (Purge_Days_To_Keep < lngXt))
                    {
                        log.WriteLog("Days to keep online criteria not met", LOG0, DEBUG_LOG, "SP");                        
                        return;
                    }
                }
            }
            catch (Exception Excp)
            {
                log.WriteLog("Excp(process_SyncPurge) - " + Excp.Message.ToString(), LOG3, DEBUG_LOG, "SP");                
            }
        }

        /// <summary>
        /// AppendBS - Append back slash at end of any passed path 
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string AppendBS(String s)
        {
            // Append back slash at end of any passed path 
            if (!s.EndsWith(@"\"))
            {
                // For example, "D:\RB" becomes "D:\RB\", and "D:\RB\" is returned as is. A null
                // argument throws.
                s = s + @"\";
            }
            return s;
        }

        /// <summary>
        /// Escape_Quotes - double single quotes for use inside a SQL literal
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static string Escape_Quotes(string s)
        {
            // Null and empty are returned unchanged. Otherwise each quote is doubled, so O'Neil
            // becomes O''Neil inside a SQL literal.
            if (string.IsNullOrEmpty(s))
                return s;
            // Returns null for null, and concatenating that into SQL yields an empty literal.
            return s.Replace("'", "''");
        }

        protected void StartProcess(string FilePath)
        {
            // The first process whose name starts with "cmd.exe" is killed before the new one
            // starts.
            FindAndKillProcess("cmd.exe");

            // The new process runs the file directly, without the shell. WaitForExit blocks the
            // calling thread with no time limit.
            Process p = new Process();
            p.StartInfo.FileName = FilePath;
            p.StartInfo.UseShellExecute = false;

            p.Start();
            p.WaitForExit();
        }

        public bool FindAndKillProcess(string name)
        {
            // ProcessName is compared with a case-sensitive StartsWith. Kill can throw for a
            // process this account may not end, and nothing here catches that.
            Process[] processes = Process.GetProcesses();
            for (int i = 0; i < processes.Length; i++)
            {
                Process proc = processes[i];
                // Only the first match is killed, and the method returns at once.
                if (proc.ProcessName.StartsWith(name))
                {
                    proc.Kill();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// read_INI
        /// </summary>
        /// <param name="path"></param>
        /// <param name="section"></param>
        /// <param name="Key"></param>
        /// <returns></returns>
        protected string ReadCustomINIValues(string path, string section, string Key)
        {
            // A reader is created for each call, and nothing is cached between reads.
            INIFile objINI_File = new INIFile(path);
            return objINI_File.IniReadValue(section, Key);
        }

        /// <summary>
        /// Compact the access db
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="mdwfilename"></param>
        public void Compact_DB(string connectionString, string mdwfilename)
        {
            try
            {
                // Reading Length throws when the file is missing. The catch logs this, and the
                // compaction is skipped.
                System.IO.FileInfo fli = new System.IO.FileInfo(mdwfilename);
                log.WriteLog("Compacting Access DB... (Actual Size - " + fli.Length.ToString() + " Bytes).", LOG0, SESSION_LOG, "SP");

                object[] oParams;
                // JRO.JetEngine is created from its ProgID through late binding, so the Jet
                // replication COM component must be registered for this to work.
                Object oJetEngine = Activator.CreateInstance(Type.GetTypeFromProgID("JRO.JetEngine"));

                // Note: must create string name [] Parameters = {...}, then pass Parameters 
                // since ByRef is implied
                oParams = new Object[] { connectionString,
                "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=C:\\tempdb.mdb;Jet OLEDB:Engine Type=5" };

                // CompactDatabase copies the database named by the first connection string into
                // the file named by the second. Engine Type 5 selects the Jet 4.0 format.
                oJetEngine.GetType().InvokeMember("CompactDatabase",
                System.Reflection.BindingFlags.InvokeMethod, null,
                    oJetEngine, oParams);
                // The compacted copy replaces the original only after compaction returns. The
                // delete comes before the move.
                System.IO.File.Delete(mdwfilename);
                System.IO.File.Move("C:\\tempdb.mdb", mdwfilename);

                // Release the COM object
                System.Runtime.InteropServices.Marshal.ReleaseComObject(oJetEngine);
                oJetEngine = null;

                log.WriteLog("Compacting DB completed.", LOG0, SESSION_LOG, "SP");
                fli = new System.IO.FileInfo(mdwfilename);
                log.WriteLog("Compacting Access DB... (Size after Compact - " + fli.Length.ToString() + " Bytes).", LOG0, SESSION_LOG, "SP");            
            }
            catch (Exception Excp1)
            {
                // InvokeMember wraps an error from the COM call in a TargetInvocationException, so
                // the inner message is logged when there is one.
                log.WriteLog("Error(CompactAccessDB) - " + (Excp1.InnerException != null ? Excp1.InnerException.Message : Excp1.Message).ToString(), LOG0, SESSION_LOG, "SP");
            }
        }
        #endregion 
    }
}
