/*
 * Holds one backup set's row: its ID and name, its delete and restore status, a plugin flag, and
 * connection details for SQL Server, PostgreSQL and MySQL.
 */
namespace FenneFen { 
    public class Set_Names{
        public int SetID { get; set; }
        public string SetName { get; set; }
        public int DStatus { get; set; }
        /// <summary>
        /// The set's restore status (SetNames.RStatus), as DStatus is its delete status.
        /// </summary>
        public int RStatus { get; set; }
        public bool IsPlugin { get; set; }
        public string SQLInstance { get; set; }
        public string SQLUser { get; set; }
        public string SQLPass { get; set; }
        public string PSQLInstance { get; set; }
        /// <summary>
        /// Ports are strings, so they pass through as given, with no numeric check here.
        /// </summary>
        public string PSQLPort { get; set; }
        public string PSQLUser { get; set; }
        public string PSQLPass { get; set; }
        public string MySQLInstance { get; set; }
        public string MySQLPort { get; set; }
        public string MySQLUser { get; set; }
        public string MySQLPass { get; set; }
        /// <summary>
        /// Leaves every property at its default: 0, false or null.
        /// </summary>
        public Set_Names() { }
        /// <summary>
        /// Sets every property except RStatus, which stays 0 until assigned.
        /// </summary>
        public Set_Names(int iSetID, string sSetName, int iDStatus, bool bIsPlugin, string sSQLInstance, string sSQLUser, string sSQLPass, string sPSQLInstance, string sPSQLPort, string sPSQLUser, string sPSQLPass, string sMySQLInstance, string sMySQLPort, string sMySQLUser, string sMySQLPass)
        {
            this.SetID = iSetID;
            this.SetName = sSetName;
            this.DStatus = iDStatus;
            this.IsPlugin = bIsPlugin;
            this.SQLInstance = sSQLInstance;
            this.SQLUser = sSQLUser;
            this.SQLPass = sSQLPass;
            this.PSQLInstance = sPSQLInstance;
            this.PSQLPort = sPSQLPort;
            this.PSQLUser = sPSQLUser;
            this.PSQLPass = sPSQLPass;
            this.MySQLInstance = sMySQLInstance;
            this.MySQLPort = sMySQLPort;
            this.MySQLUser = sMySQLUser;
            this.MySQLPass = sMySQLPass;
        }
    }
}
