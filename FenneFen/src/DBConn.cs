/*
 * Holds process-wide database connection settings and state flags as public static fields, shared
 * by every caller that reads or changes them.
 */
namespace FenneFen { 
    public class DBConn{
        /// <summary>
        /// The starting value 0 equals enumDBType.TYPE_ACCESS, so the Access catalog applies until
        /// something assigns another type.
        /// </summary>
        public static int DB_Type = 0;  
        /// <summary>
        /// DB_Type's values, as the config INI's DBType stores them: 0 the Access catalog
        /// (backup.mdb), 1 SQL Server (RBBACKUP).
        /// </summary>
        public enum enumDBType : int { TYPE_ACCESS = 0, TYPE_SQL = 1 }
        /// <summary>
        /// Derived from the enum, so SQL_SERVER and TYPE_SQL always hold the same value, 1.
        /// </summary>
        public static class DATABASE_TYPE { public const int SQL_SERVER = (int)enumDBType.TYPE_SQL; }
        public static string DB_Name_OLDB = "backup.mdb";
        public static string DB_Name_SQL = "RBBACKUP";
        public static string DB_Path = "";
        public static string DB_Server = "";
        public static string DB_User = "";
        public static string DB_Pass = "";
        public static string ROOT_Folder = "";
        public static string RType = "";
        public static string IsLocal = "";
        /// <summary>
        /// Stays null until assigned.
        /// </summary>
        public static string Conn_String;
        /// <summary>
        /// The leading semicolon lets this be appended directly after the last pair of a connection
        /// string.
        /// </summary>
        public static string Conn_Timeout = ";Connection Timeout=0";
        public static int Command_Timeout = 0;//(0-indefinitely)
        public static int Connection_Timeout = 0; //(0-indefinitely)
        public static bool Scan_Status = false;
        public static string PageTitle;
        public static string Prep_UKey = "";
        public static string Prep_HKey = "";
        public static string NP_Ext = "";
        public static bool OverrideNGTransfer = false;
        public static bool IsTransferwithOldClient = false;
        public static string Active_TransDB_Name;
    }
}
