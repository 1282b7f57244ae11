using System.Data.SqlClient;

namespace RBDBModule
{
    /// <summary>
    /// The product's SQL Server catalog helper: runs one update statement against the catalog
    /// database named by server, database and login (integrated security when the user is empty)
    /// and returns the number of rows it changed.
    /// </summary>
    public class DBModule
    {
        public int UpdateRecordstoDB(string strSql, string sDatabase, string sServer, string sUser, string sPass)
        {
            var csb = new SqlConnectionStringBuilder { DataSource = sServer, InitialCatalog = sDatabase };
            if (string.IsNullOrEmpty(sUser)) csb.IntegratedSecurity = true;
            else { csb.UserID = sUser; csb.Password = sPass; }
            using (var conn = new SqlConnection(csb.ConnectionString))
            using (var cmd = new SqlCommand(strSql, conn))
            {
                conn.Open();
                return cmd.ExecuteNonQuery();
            }
        }
    }
}
