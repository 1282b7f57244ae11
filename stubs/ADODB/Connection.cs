// Stand-in for ADODB.Connection (Microsoft ActiveX Data Objects COM interop; not served by any
// registry). Only the members the product calls. Open takes an ADO connection string for a SQL
// Server provider (SQLOLEDB, SQLNCLI…), drops the Provider part and opens it through SqlClient.
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace ADODB
{
    public enum ObjectStateEnum { adStateClosed = 0, adStateOpen = 1 }

    public enum CursorLocationEnum { adUseNone = 1, adUseServer = 2, adUseClient = 3 }

    public class Connection
    {
        SqlConnection conn;

        public string ConnectionString { get; set; }
        public int ConnectionTimeout { get; set; } = 15;
        public int CommandTimeout { get; set; } = 30;
        public CursorLocationEnum CursorLocation { get; set; } = CursorLocationEnum.adUseServer;

        public int State => conn != null && conn.State == ConnectionState.Open
            ? (int)ObjectStateEnum.adStateOpen : (int)ObjectStateEnum.adStateClosed;

        public void Open()
        {
            var b = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
            b.Remove("Provider");
            b["Connect Timeout"] = ConnectionTimeout;
            var c = new SqlConnection(b.ConnectionString);
            c.Open();
            conn = c;
        }
    }
}
