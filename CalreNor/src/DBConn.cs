/*
 * Holds process-wide database connection settings as static fields with initial defaults. Sync_FTP
 * reads DB_Path and DB_Type here and overwrites the server, user, password and ConnectionString
 * when DB_Type is 1.
 */
namespace CalreNor
{
    public class DBConn
    {
        public static string ConnectionString;
        public static string ConnString_TransDB, ConnString_PrepDB, ConnString_DBTemp, PageTitle;
        public static string DBTemp_CurrentDBName = "";
        public static long DBTemp_SumRecordsCount = 0;
        public static string Active_TransDB_Name;
        //Dbtemp
        public static string DBTempName = "DBTemp.mdb";
        public static string DBTempPath = "";
        public static int DB_Type = 0;
        public static string DB_Name_OLDB = "backup.mdb";
        public static string DB_Name_SQL = "RBBACKUP";
        /// <summary>
        /// When this is left empty, Sync_FTP takes the client path from the registry instead, while
        /// Schedule's path defaults need at least three characters here.
        /// </summary>
        public static string DB_Path = "";
        public static string DB_Server = "";
        public static string DB_User = "";
        public static string DB_Pass = "";
        public static string Conn_Timeout = ";Connection Timeout=0";
        public static int Command_Timeout = 0;
        public static int Connection_Timeout = 0;


        public static bool Scan_Status = false;
        public static string Prep_UKey = "", Prep_HKey = "",NP_Ext = "";
        public static bool OverrideNGTransfer = false;
        public static bool IsTransferwithOldClient = false;
    }
}
