/*
 * Keeps process-wide state for the backup set being worked on and for its setup INI file, as
 * static properties over static fields. Nothing here is per instance, so a value written anywhere
 * is seen by every later reader in the process. A field must therefore be assigned before code
 * that reads it runs. Until assigned, strings read null, numbers 0, booleans false and the date
 * DateTime.MinValue. The properties only store and return values; they neither check nor convert
 * them.
 */
using System;

namespace CalreNor
{
    /// <summary>
    /// Instances carry no data because every member is static. The class is used through its type
    /// name, e.g. BackupSet_Info.SetNameID = 5, and all callers share that one value.
    /// </summary>
    public class BackupSet_Info
    {
     private static string sBackupSetName;
        public static string BackupSetName
        {
            get { return sBackupSetName; }
            set { sBackupSetName = value; }
        }

    private static int iSetNameID;
        public static int SetNameID
        {
            get { return iSetNameID; }
            set { iSetNameID = value; }
        }

    private static string sExtension;
        public static string Extension
        {
            get { return sExtension; }
            set { sExtension = value; }
        }

    private static bool bAutoSelect;
        public static bool AutoSelect
        {
            get { return bAutoSelect; }
            set { bAutoSelect = value; }
        }

    private static bool bIncremental_FirstTime;
        public static bool Incremental_FirstTime
        {
            get { return bIncremental_FirstTime; }
            set { bIncremental_FirstTime = value; }
        }

    private static string sSQL_Instance;
        public static string SQL_Instance
        {
            get { return sSQL_Instance; }
            set { sSQL_Instance = value; }
        }

    private static string sSQL_User;
        public static string SQL_User
        {
            get { return sSQL_User; }
            set { sSQL_User = value; }
        }

    /// <summary>
    /// Stores the value exactly as given and returns it unchanged; nothing here encodes or clears
    /// it.
    /// </summary>
    private static string sSQL_Pass;
        public static string SQL_Pass
        {
            get { return sSQL_Pass; }
            set { sSQL_Pass = value; }
        }

    private static int iBackupType;
        public static int BackupType
        {
            get { return iBackupType; }
            set { iBackupType = value; }
        }

    private static string sNext_Extension;
        public static string Next_Extension
        {
            get { return sNext_Extension; }
            set { sNext_Extension = value; }
        }

    private static string sNext_SubFolder;
        public static string Next_SubFolder
        {
            get { return sNext_SubFolder; }
            set { sNext_SubFolder = value; }
        }

    private static string sPrev_SubFolder;
        public static string Prev_SubFolder
        {
            get { return sPrev_SubFolder; }
            set { sPrev_SubFolder = value; }
        }

    private static bool bBackupAudit;
        public static bool BackupAudit
        {
            get { return bBackupAudit; }
            set { bBackupAudit = value; }
        }

    private static bool bBMR;
        public static bool BMR
        {
            get { return bBMR; }
            set { bBMR = value; }
        }

    private static string sPLDepFolder;
        public static string PL_Dep_Folder
        {
            get { return sPLDepFolder; }
            set { sPLDepFolder = value; }
        }


    private static string sPLBkupType;
        public static string PL_Bkup_Type
        {
            get { return sPLBkupType; }
            set { sPLBkupType = value; }
        }

        /// <summary>
        /// Temp_Folder and Cache_Folder are backed by fields named Temp_Patch and Cache_Patch;
        /// outside code reaches them only through the property names.
        /// </summary>
        private static string Temp_Patch;
        public static string Temp_Folder
        {
            get { return Temp_Patch; }
            set { Temp_Patch = value; }
        }

        private static string Cache_Patch;
        public static string Cache_Folder
        {
            get { return Cache_Patch; }
            set { Cache_Patch = value; }
        }

        /// <summary>
        /// Long_Path and Long_Path_Length are separate fields, and nothing here recomputes the
        /// length when the path is set.
        /// </summary>
        private static string sLongPath;
        public static string Long_Path
        {
            get { return sLongPath; }
            set { sLongPath = value; }
        }

        private static int iLongPathLength;
        public static int Long_Path_Length
        {
            get { return iLongPathLength; }
            set { iLongPathLength = value; }
        }

        private static string sOriginalName;
        public static string OriginalName
        {
            get { return sOriginalName; }
            set { sOriginalName = value; }
        }

        private static string sEncryptedName;
        public static string EncryptedName
        {
            get { return sEncryptedName; }
            set { sEncryptedName = value; }
        }

        /// <summary>
        /// Reads DateTime.MinValue until assigned, so an unset date cannot be told apart from that
        /// value.
        /// </summary>
        private static DateTime dtFastPickDate;
        public static DateTime FastPickDate
        {
            get { return dtFastPickDate; }
            set { dtFastPickDate = value; }
        }
    }

    /// <summary>
    /// Holds the setup INI file's name and path as separate static values plus a purge interval.
    /// Nothing here joins name and path, so a caller that combines them supplies any separator.
    /// </summary>
    public class BackupSetUp_INI_Info
    {
        private static string sBSetUpININame;
        public static string BackupSetUpINI_Name
        {
            get { return sBSetUpININame; }
            set { sBSetUpININame = value; }
        }

        private static string sBSetUpINIPath;
        public static string BackupSetUpINI_Path
        {
            get { return sBSetUpINIPath; }
            set { sBSetUpINIPath = value; }
        }

        /// <summary>
        /// Stored as given with no range check; 0 is both the unset value and a possible setting.
        /// </summary>
        private static int iPurgeMinutes;
        public static int PurgeMinutes
        {
            get { return iPurgeMinutes; }
            set { iPurgeMinutes = value; }   

        }
    }
}
