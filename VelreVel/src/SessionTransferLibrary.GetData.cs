/*
 * Reads query results into DataTables from an Access file through Jet OLE DB or from SQL Server,
 * and writes status values into the [BTemp] table. Each reader fills a new DataSet under the given
 * table name and returns its first table, or null when the source is missing, the query fails or
 * nothing was filled. Errors are caught and logged, and the caller sees null or false. Several
 * fields are shared across the methods: strNpLog picks the logging mode ("DB"/"DB-Trans" timing
 * through swTransDB, "True"/"Trans" call tracing), intCommandTimeOut sets every command timeout,
 * and sTrans_DBError keeps selected error messages. GetData_SQL fills gSQLConnectionString and,
 * for rbbackup, SQLBTempConnString, which GetCatalogTempRecordsforBatch_TempSQL later hands to
 * UpdateDBTemp_SQL to mark a table finished.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO;
using TriState = System.Windows.Forms.CheckState;
using Xceed.Zip;
using System.Windows.Forms;
using System.Data;
using Dart.PowerTCP.Ftp;
using Xceed.Compression;
using System.Runtime.InteropServices.ComTypes;
using Xceed.FileSystem;

namespace VelreVel
{
    public partial class SessionTransferLibrary
    {
        #region Transfer - Database functions
        /// <summary>
        /// Runs sSQL against the Access file at AppendBS(strDBPath) + strDBFile, fills dsData under
        /// srcTableName and returns its first table. It returns null if the file is missing or
        /// nothing was filled. Jet lock errors are retried with a MDB_DELAY sleep before each
        /// retry, up to MDB_RETRY_COUNT times for each kind of lock. Other errors are logged and
        /// end the call.
        /// </summary>
        private DataTable GetData_MDB(string strDBPath, string strDBFile, string sSQL, string srcTableName)
        {
            // In timing mode swTransDB runs for the whole call and is stopped at the end.
            // Stopwatch.Start resumes rather than resets, so the logged time adds to whatever
            // swTransDB already held.
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling GetData_MDB() => Begin.", 0, 0, 0, "");
                WriteLogFile("GetData_MDB() => sSQL : " + sSQL, 0, 0, 0, "");
                swTransDB.Start();
            }

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling GetData_MDB().", 0, 1, 0, "");
            }
            DataTable dtReturn = null;
            // There are two separate retry budgets. mdb_retry_cnt counts "placed in a state by
            // user" retries and is shared by the fill catch and the outer open catch.
            // tbl_retry_cnt counts "currently locked" retries.
            int mdb_retry_cnt = 0;
            int tbl_retry_cnt = 0;

            try
            {
                DataSet dsData = new DataSet();
                string dbConn = null;

                dbConn = "Provider=Microsoft.Jet.Oledb.4.0;Data Source=" + AppendBS(strDBPath) + strDBFile + "; Mode=16";

                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("GetData_MDB() --> dbConn : " + dbConn.ToString(), 0, 1, 0, "");
                    WriteLogFile("GetData_MDB() --> sSQL : " + sSQL.ToString(), 0, 1, 0, "");
                }

                // Each outer pass opens a new connection. A pass repeats only when a "placed in a
                // state by user" error asks for a reopen, either from the fill through
                // reopenConnection or from Open itself through the outer catch. Every other path
                // reaches a break.
                while (true)
                {
                    try
                    {
                        // The existence check runs before each open, so a missing file is logged
                        // and gives null without Jet being called.
                        if (File.Exists(AppendBS(strDBPath) + strDBFile))
                        {
                            System.Data.OleDb.OleDbConnection oledbConnect = new System.Data.OleDb.OleDbConnection();
                            oledbConnect.ConnectionString = dbConn;
                            oledbConnect.Open();

                            System.Data.OleDb.OleDbCommand objOLECmd = null;
                            bool reopenConnection = false;

                            // The inner loop keeps the same open connection and repeats only for
                            // "currently locked" errors, building a new command and adapter on
                            // each pass.
                            while (true)
                            {
                                try
                                {
                                    objOLECmd = new System.Data.OleDb.OleDbCommand(sSQL, oledbConnect);
                                    objOLECmd.CommandTimeout = intCommandTimeOut;
                                    System.Data.OleDb.OleDbDataAdapter adapter = new System.Data.OleDb.OleDbDataAdapter(objOLECmd);

                                    adapter.Fill(dsData, srcTableName);

                                    adapter.Dispose();
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    // Example with MDB_RETRY_COUNT of 3: the fourth such error
                                    // finds mdb_retry_cnt already at 3, so it is logged, and the
                                    // break below ends the inner loop with whatever dsData holds.
                                    if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                                    {
                                        if (mdb_retry_cnt < MDB_RETRY_COUNT)
                                        {
                                            Thread.Sleep(MDB_DELAY);
                                            mdb_retry_cnt++;
                                            // Breaking with reopenConnection set makes the code
                                            // after the loop dispose this connection and start a
                                            // new outer pass instead of reading dsData.
                                            reopenConnection = true;
                                            break;
                                        }
                                        else
                                        {
                                            WriteLogFile("Excp(GetData_MDB(DB)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                                        }
                                    }
                                    else if (ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                    {
                                        if (tbl_retry_cnt < MDB_RETRY_COUNT)
                                        {
                                            Thread.Sleep(MDB_DELAY);
                                            tbl_retry_cnt++;
                                            // continue retries the fill on the same connection
                                            // without reopening it.
                                            continue;
                                        }
                                        else
                                        {
                                            WriteLogFile("Excp(GetData_MDB(DB)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                                        }
                                    }
                                    else
                                    {
                                        // Only messages containing these phrases are kept in
                                        // sTrans_DBError and passed to
                                        // WriteBackupErrorinSessioninfo. Any other error is only
                                        // written to the log. The same check is repeated in the
                                        // catches throughout this file.
                                        if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") ||
                                        ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                        {
                                            sTrans_DBError = ex.Message.ToString();
                                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                                        }
                                        WriteLogFile("Excp(GetData_MDB()). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                                    }
                                    // After a logged failure or exhausted retries the inner loop
                                    // ends here. The code below still closes the connection and
                                    // returns the first table if Fill created one.
                                    break;
                                }
                            }

                            // Closes this connection and skips reading the data set. The next
                            // outer pass opens a new connection with the same dsData.
                            if (reopenConnection)
                            {
                                oledbConnect.Dispose();
                                continue;
                            }

                            // Cleanup errors are swallowed so they cannot replace a result that
                            // was already filled.
                            try
                            {
                                objOLECmd.Dispose();
                                oledbConnect.Close();
                                oledbConnect.Dispose();
                            }
                            catch (Exception ex)
                            {

                            }
                            try
                            {
                                // The first table of dsData is the result. If Fill never added a
                                // table, dtReturn stays null.
                                if (dsData != null && dsData.Tables != null)
                                {
                                    if (dsData.Tables.Count > 0)
                                    {
                                        dtReturn = dsData.Tables[0];
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                WriteLogFile("Excp(GetData_MDB(ds)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                                dtReturn = null;
                            }
                        }
                        else
                        {
                            WriteLogFile("GetData_MDB(). File doesn't exist. File : " + AppendBS(strDBPath) + strDBFile, 0, 1, 0, "");
                        }
                        // Ends the outer loop after a completed read or a missing file.
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Errors here come from the existence check, Open or the steps after the
                        // fill. The "placed in a state by user" case retries the whole open using
                        // the same mdb_retry_cnt as the fill catch. Both paths together therefore
                        // get at most MDB_RETRY_COUNT retries of that kind.
                        if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                        {
                            if (mdb_retry_cnt < MDB_RETRY_COUNT)
                            {
                                Thread.Sleep(MDB_DELAY);
                                mdb_retry_cnt++;
                                continue;
                            }
                            else
                            {
                                WriteLogFile("Excp(GetData_MDB(DB)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                            }
                        }
                        else
                        {
                            if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") ||
                            ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                sTrans_DBError = ex.Message.ToString();
                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                            WriteLogFile("Excp(GetData_MDB()). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                            WriteLogFile("GetData_MDB(). --> Query : " + sSQL.ToString(), 0, 1, 0, "");
                            WriteLogFile("GetData_MDB(). --> Connectionstring : " + dbConn.ToString(), 0, 1, 0, "");
                            dtReturn = null;
                        }
                    }
                    // Reached when the catch above logs without continuing, which ends the loop.
                    break;
                }

                try
                {
                    dsData.Dispose();
                }
                catch (Exception ex)
                {

                }
            }
            catch (Exception ex)
            {
                // Any error that escapes the loop yields null.
                dtReturn = null;
            }

            // Timing output is written on every normal exit, including the paths that return null.
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                swTransDB.Stop();
                string timeNeeded = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                WriteLogFile("GetData_MDB() => swTransDB : " + timeNeeded, 0, 0, 0, "");
                WriteLogFile("GetData_MDB() => End.", 0, 0, 0, "");
                WriteLogFile(" ", 0, 0, 0, "");
            }
            return dtReturn;
        }
        /// <summary>
        /// Writes a status into [BTemp]. Returns true when the update ran and false when opening or
        /// executing failed. With isCancel, every row whose Status is not 4 becomes 5. Otherwise
        /// only the row whose DBName and TableName match SqlTempDatabaseName and SqlTempTableName
        /// becomes 4.
        /// </summary>
        private Boolean UpdateDBTemp_SQL(string sConnString, Boolean isCancel)
        {
            string sSQL = "";

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling UpdateDBTemp_SQL().", 0, 1, 0, "");
            }

            try
            {
                //Open Connection
                using (System.Data.SqlClient.SqlConnection ConnCatDB = new System.Data.SqlClient.SqlConnection(sConnString))
                {
                    #region update temp Database
                    if (isCancel)
                    {
                        // Example: rows with Status 1, 4 and 2 end as 5, 4 and 5.
                        sSQL = "Update [BTemp] Set [Status] = 5 Where [Status] <> 4";
                    }
                    else
                    {
                        sSQL = "Update [BTemp] Set [Status] = 4  Where [DBName] = @DBName AND [TableName] = @TableName";
                    }

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("UpdateDBTemp_SQL() --> sConnString : " + MaskConnectionPassword(sConnString), 0, 1, 0, "");
                        WriteLogFile("UpdateDBTemp_SQL() --> query : " + sSQL, 0, 1, 0, "");
                    }

                    ConnCatDB.Open();
                    using (System.Data.SqlClient.SqlCommand cmdToExecute = new System.Data.SqlClient.SqlCommand(sSQL, ConnCatDB))
                    {
                        cmdToExecute.CommandTimeout = intCommandTimeOut;
                        // Only the non-cancel query contains the two parameters, so they are added
                        // only in that case.
                        if (!isCancel)
                        {
                            // A null name is sent as an empty string, which matches only rows
                            // stored with an empty name.
                            cmdToExecute.Parameters.AddWithValue("@DBName", SqlTempDatabaseName ?? "");
                            cmdToExecute.Parameters.AddWithValue("@TableName", SqlTempTableName ?? "");
                        }
                        cmdToExecute.ExecuteNonQuery();
                        cmdToExecute.Dispose();
                    }

                    // A failure while closing is logged here and does not turn the result into
                    // false.
                    try
                    {
                        ConnCatDB.Close();
                        ConnCatDB.Dispose();
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") ||
                            ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sTrans_DBError = ex.Message.ToString();
                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                        }
                        WriteLogFile("Excp(UpdateDBTemp_SQL(con.Close)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                    }

                    #endregion
                }
                return true;
            }
            catch (Exception ex)
            {
                // Reached when Open or ExecuteNonQuery fails. The query and the masked connection
                // string are logged before false is returned.
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") ||
                    ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                WriteLogFile("Excp(UpdateDBTemp_SQL()). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                WriteLogFile("UpdateDBTemp_SQL() --> sConnString : " + MaskConnectionPassword(sConnString), 0, 1, 0, "");
                WriteLogFile("UpdateDBTemp_SQL() --> query : " + sSQL, 0, 1, 0, "");
                return false;
            }
        }
        /// <summary>
        /// Runs sQuery on SQL Server with sConnString, fills a new DataSet under tblName and
        /// returns its first table. A Fill failure is logged but not rethrown, so the method then
        /// returns whatever table Fill left behind, or null. An Open failure goes to the outer
        /// catch and also gives null.
        /// </summary>
        private DataTable getDataforBatch_TempSQL(string sQuery, string tblName, string sConnString)
        {
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling getDataforBatch_TempSQL() => Begin.", 0, 0, 0, "");
                WriteLogFile("getDataforBatch_TempSQL() => sQuery : " + sQuery, 0, 0, 0, "");
                swTransDB.Start();
            }

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling getDataforBatch_TempSQL().", 0, 1, 0, "");
            }
            DataTable dtReturn = null;
            DataSet dsData = new DataSet();
            try
            {
                using (System.Data.SqlClient.SqlConnection sourceConnection = new System.Data.SqlClient.SqlConnection(sConnString))
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("getDataforBatch_TempSQL() --> sQuery : " + sQuery, 0, 1, 0, "");
                        WriteLogFile("getDataforBatch_TempSQL() --> sourceConnection : " + sourceConnection, 0, 1, 0, "");
                        WriteLogFile("getDataforBatch_TempSQL() --> sConnString : " + MaskConnectionPassword(sConnString), 0, 1, 0, "");
                    }

                    // The command is built before the connection opens. Opening it just before the
                    // adapter is created is enough for Fill.
                    System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(sQuery, sourceConnection);
                    cmd.CommandTimeout = intCommandTimeOut;

                    sourceConnection.Open();
                    System.Data.SqlClient.SqlDataAdapter adapter = new System.Data.SqlClient.SqlDataAdapter(cmd);
                    try
                    {
                        adapter.Fill(dsData, tblName);
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") ||
                            ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sTrans_DBError = ex.Message.ToString();
                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                        }
                        WriteLogFile("Excp(getDataforBatch_TempSQL(adapter.Fill)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                        WriteLogFile("getDataforBatch_TempSQL() --> sQuery : " + sQuery, 0, 1, 0, "");
                        WriteLogFile("getDataforBatch_TempSQL() --> sConnString : " + MaskConnectionPassword(sConnString), 0, 1, 0, "");
                    }
                    // Cleanup has its own try, so an error here is logged without losing a dsData
                    // that was already filled.
                    try
                    {
                        adapter.Dispose();
                        cmd.Dispose();
                        sourceConnection.Close();
                        sourceConnection.Dispose();
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") ||
                            ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sTrans_DBError = ex.Message.ToString();
                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                        }
                        WriteLogFile("Excp(getDataforBatch_TempSQL(adapter.Dispose)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                    }
                }

                try
                {
                    // The result is the first table in dsData. If no table exists, null is
                    // returned.
                    if (dsData != null && dsData.Tables != null)
                    {
                        if (dsData.Tables.Count > 0)
                        {
                                dtReturn = dsData.Tables[0];
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") ||
                        ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sTrans_DBError = ex.Message.ToString();
                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                    }
                    WriteLogFile("Excp(getDataforBatch_TempSQL(dsData)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                    dtReturn = null;
                }

                try
                {
                    dsData.Dispose();
                }
                catch (Exception ex)
                {
                    if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") ||
                        ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sTrans_DBError = ex.Message.ToString();
                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                    }
                }
                // The same timing block appears on both the normal path and the catch path, so
                // swTransDB is stopped however the method ends.
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string timeNeeded = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("getDataforBatch_TempSQL() => swTransDB : " + timeNeeded, 0, 0, 0, "");
                    WriteLogFile("getDataforBatch_TempSQL() => End.", 0, 0, 0, "");
                    WriteLogFile(" ", 0, 0, 0, "");
                }
                return dtReturn;
            }
            catch (Exception ex)
            {
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") ||
                    ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }

                // dtReturn is still null here when the error came before a table was taken, so the
                // caller gets null.
                WriteLogFile("Excp(getDataforBatch_TempSQL()).. Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string timeNeeded = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("getDataforBatch_TempSQL() => swTransDB : " + timeNeeded, 0, 0, 0, "");
                    WriteLogFile("getDataforBatch_TempSQL() => End.", 0, 0, 0, "");
                    WriteLogFile(" ", 0, 0, 0, "");
                }
                return dtReturn;
            }
        }
        /// <summary>
        /// Follows the same fill-and-return-first-table pattern as getDataforBatch_TempSQL, using a
        /// connection string that is already built. A null or empty sConnString skips the query and
        /// returns null with no log entry. Fill errors are logged in the inner catch, and Open
        /// errors in the catch further down.
        /// </summary>
        private DataTable GetData_TempSQL(string sConnString, string sSQL, string srcTableName)
        {
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling GetData_TempSQL() => Begin.", 0, 0, 0, "");
                WriteLogFile("GetData_TempSQL() => sSQL : " + sSQL, 0, 0, 0, "");
                swTransDB.Start();
            }

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling GetData_TempSQL().", 0, 1, 0, "");
            }
            DataTable dtReturn = null;
            try
            {
                DataSet dsData = new DataSet();

                try
                {
                    if (!string.IsNullOrEmpty(sConnString))
                    {
                        System.Data.SqlClient.SqlConnection connSQL = new System.Data.SqlClient.SqlConnection();
                        connSQL.ConnectionString = sConnString;
                        connSQL.Open();

                        System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(sSQL, connSQL);
                        cmd.CommandTimeout = intCommandTimeOut;

                        // A Fill failure is logged and not rethrown. The code still closes the
                        // connection and returns any table already in dsData.
                        try
                        {
                            System.Data.SqlClient.SqlDataAdapter adapter = new System.Data.SqlClient.SqlDataAdapter(cmd);
                            adapter.Fill(dsData, srcTableName);

                            adapter.Dispose();
                        }
                        catch (Exception ex)
                        {
                            WriteLogFile("Excp(GetData_TempSQL(Adapter)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                        }
                        try
                        {
                            cmd.Dispose();
                            connSQL.Close();
                            connSQL.Dispose();
                        }
                        catch (Exception ex)
                        {

                        }
                        try
                        {
                            if (dsData != null && dsData.Tables != null)
                            {
                                if (dsData.Tables.Count > 0)
                                {
                                        dtReturn = dsData.Tables[0];
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteLogFile("Excp(GetData_TempSQL(ds)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                            dtReturn = null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    
                    WriteLogFile("Excp(GetData_TempSQL()). Ex -- " + ex.Message.ToString(),0, 1, 0, "");
                    WriteLogFile("GetData_TempSQL(). --> Query : " + sSQL.ToString(),0, 1, 0, "");
                    WriteLogFile("GetData_TempSQL(). --> Connectionstring : " + MaskConnectionPassword(sConnString),0, 1, 0, "");                    
                    dtReturn = null;
                }
                try
                {
                    dsData.Dispose();
                }
                catch (Exception ex)
                {

                }
            }
            catch (Exception ex)
            {
                dtReturn = null;
            }

            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                swTransDB.Stop();
                string timeNeeded = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                WriteLogFile("GetData_TempSQL() => swTransDB : " + timeNeeded, 0, 0, 0, "");
                WriteLogFile("GetData_TempSQL() => End.", 0, 0, 0, "");
                WriteLogFile(" ", 0, 0, 0, "");
            }

            return dtReturn;
        }
        /// <summary>
        /// Reads the rows of SqlTempTableName for set SetID whose IsScan and IsPrep are both 1, in
        /// ID order, through getDataforBatch_TempSQL. When none come back and isPrepCompleted is
        /// set, it counts all rows of the set regardless of those flags. A count of 0 marks the set
        /// finished.
        /// </summary>
        private DataTable GetCatalogTempRecordsforBatch_TempSQL(string sConnString, int SetID)
        {
            
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling GetCatalogTempRecordsforBatch_TempSQL() => Begin.", 0, 0, 0, "");
                swTransDB.Start();
            }

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling GetCatalogTempRecordsforBatch_TempSQL().", 0, 1, 0, "");
            }
            DataTable dtReturn = new DataTable();
            dtReturn = null;
            string sSQL = "";

            try
            {
                // SetID is an int and is written as its digits, so SetID 7 gives [SetNameID] = 7.
                // The table name is taken from SqlTempTableName as it stands.
                sSQL = "SELECT * FROM [" + SqlTempTableName + "] WHERE [IsScan] = 1 AND [IsPrep] = 1 AND [SetNameID] = " + SetID + " ORDER BY [ID]";
                dtReturn = getDataforBatch_TempSQL(sSQL, SqlTempTableName, sConnString);

                // Both a null result and an empty table fall into the else branch.
                if (dtReturn != null && dtReturn.Rows.Count > 0)
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("GetCatalogTempRecordsforBatch_TempSQL() --> dtCatTemp.Rows.Count - " + dtReturn.Rows.Count.ToString(), 0, 1, 0, "");
                    }
                }
                else
                {
                    // Example: if set 7 has 3 rows but none with both flags at 1, the count is "3"
                    // and nothing changes. If set 7 has no rows at all, the count is "0" and the
                    // set is completed.
                    if (isPrepCompleted)
                    {
                        string sCountSQL = "";
                        sCountSQL = "SELECT Count(*) FROM [" + SqlTempTableName + "] Where SetNameID = " + SetID;
                        DataTable cnt = new DataTable();
                        cnt = GetData_TempSQL(sConnString, sCountSQL, SqlTempTableName);

                        if (cnt != null && cnt.Rows.Count > 0)
                        {
                            // The count is read from the first column of the first row as text and
                            // compared with "0".
                            if (cnt.Rows[0].ItemArray[0].ToString() == "0")
                            {
                                // Uses SQLBTempConnString, not sConnString. In this file that
                                // field is set only by GetData_SQL when it connects to rbbackup
                                // with IsSQLTempDatabase set. Passing false marks the matching
                                // BTemp row with Status 4. BatchStatus and TransCompleted change
                                // only when that update reports success.
                                if (UpdateDBTemp_SQL(SQLBTempConnString, false))
                                {
                                    BatchStatus = "Completed";
                                    TransCompleted = true;
                                }
                            }
                        }
                        try
                        {
                            cnt.Dispose();
                        }
                        catch (Exception ex)
                        {
                            if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") ||
                                ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                sTrans_DBError = ex.Message.ToString();
                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                        }
                    }

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("GetCatalogTempRecordsforBatch() --> dtCatTemp.Rows.Count - 0", 0, 1, 0, "");
                    }

                }

                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string timeNeeded = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogTempRecordsforBatch() => swTransDB : " + timeNeeded, 0, 0, 0, "");
                    WriteLogFile("GetCatalogTempRecordsforBatch() => End.", 0, 0, 0, "");
                    WriteLogFile(" ", 0, 0, 0, "");
                }
                // Callers can receive null or an empty table when nothing matched, so both cases
                // need checking.
                return dtReturn;
            }
            catch (Exception ex)
            {
                // sSQL is logged as far as it was built. It stays empty if the error came before
                // the query string was assigned.
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") ||
                    ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                WriteLogFile("Excp(GetCatalogTempRecordsforBatch()). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                WriteLogFile("GetCatalogTempRecordsforBatch() --> sQuery : " + sSQL.ToString(), 0, 1, 0, "");
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string timeNeeded = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogTempRecordsforBatch() => swTransDB : " + timeNeeded, 0, 0, 0, "");
                    WriteLogFile("GetCatalogTempRecordsforBatch() => End.", 0, 0, 0, "");
                    WriteLogFile(" ", 0, 0, 0, "");
                }
                return dtReturn;
            }
        }
        /// <summary>
        /// Builds the SQL Server connection string from its parts and stores it in the
        /// gSQLConnectionString field, where later calls can read it. Then runs sSQL and returns
        /// the first table of the result. Unlike the temp-SQL readers, a Fill failure is not caught
        /// separately. It jumps to the catch below, which disposes the connection and leaves the
        /// result null.
        /// </summary>
        protected override DataTable GetData_SQL(string sSQL, string sServerName, string sUserName, string sPassword, string sDBName, string srcTableName)
        {
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling GetData_SQL() => Begin.", 0, 0, 0, "");
                WriteLogFile("GetData_SQL() => sSQL : " + sSQL, 0, 0, 0, "");
                swTransDB.Start();
            }

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling GetData_SQL().", 0, 1, 0, "");
            }
            DataTable dtReturn = null;
            try
            {
                DataSet dsData = new DataSet();
                System.Data.SqlClient.SqlConnection connSQL = new System.Data.SqlClient.SqlConnection();
                // Example: sServerName "S1", sDBName "Cat" and no credentials give
                // "Server=S1;Integrated security=SSPI;database=Cat" followed by Conn_Timeout. A
                // SQL login replaces integrated security only when both user name and password are
                // non-empty.
                gSQLConnectionString = "Server=" + sServerName + ";Integrated security=SSPI;database=" + sDBName + Conn_Timeout;

                if (!string.IsNullOrEmpty(sUserName) && !string.IsNullOrEmpty(sPassword))
                    gSQLConnectionString = "Server=" + sServerName + ";database=" + sDBName + ";uid=" + sUserName + ";pwd=" + sPassword + ";Trusted_Connection=False" + Conn_Timeout;

                // The name is compared case-insensitively through ToLower. A null sDBName throws
                // here, and the outer catch returns null. The stored SQLBTempConnString is what
                // GetCatalogTempRecordsforBatch_TempSQL later passes to UpdateDBTemp_SQL.
                if (sDBName.ToLower() == "rbbackup")
                {
                    if (IsSQLTempDatabase)
                        SQLBTempConnString = gSQLConnectionString;
                }
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("GetData_SQL() --> gSQLConnectionString : " + MaskConnectionPassword(gSQLConnectionString), 0, 1, 0, "");
                    WriteLogFile("GetData_SQL() --> sSQL : " + sSQL, 0, 1, 0, "");
                }
                try
                {
                    connSQL.ConnectionString = gSQLConnectionString;
                    connSQL.Open();
                    System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(sSQL, connSQL);
                    cmd.CommandTimeout = intCommandTimeOut;
                    System.Data.SqlClient.SqlDataAdapter adapter = new System.Data.SqlClient.SqlDataAdapter(cmd);
                    adapter.Fill(dsData, srcTableName);
                    cmd.Dispose();
                    // Errors from disposing the adapter or closing the connection are only logged,
                    // so the filled dsData is still read below.
                    try
                    {
                        adapter.Dispose();
                        connSQL.Close();
                        connSQL.Dispose();
                    }
                    catch (Exception ex)
                    {
                        WriteLogFile("Excp(GetData_SQL(sqlAdapter)). Exx -- " + ex.Message.ToString(), 0, 1, 0, "");
                    }
                    try
                    {
                       
                        if (dsData != null && dsData.Tables != null)
                        {
                            if (dsData.Tables.Count > 0)
                            {
                                    dtReturn = dsData.Tables[0];
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLogFile("Excp(GetData_SQL(ds)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                        dtReturn = null;
                    }
                }
                catch (Exception ex)
                {
                    // Covers Open and Fill failures. dtReturn is still null at this point, so the
                    // method returns null.
                    WriteLogFile("Excp(GetData_SQL()). Ex. -- " + ex.Message.ToString(), 0, 1, 0, "");
                    connSQL.Dispose();
                    WriteLogFile("GetData_SQL(). --> Query : " + sSQL.ToString(), 0, 1, 0, "");
                    WriteLogFile("GetData_SQL(). --> Connectionstring : " + MaskConnectionPassword(gSQLConnectionString), 0, 1, 0, "");
                }
                try
                {
                    dsData.Dispose();
                }
                catch (Exception ex)
                {

                }
            }
            catch (Exception ex)
            {
                // Reached by errors outside the inner try, such as building the connection string.
                // The field gSQLConnectionString may already hold the new value when this happens.
                dtReturn = null;
                WriteLogFile("Excp(GetData_SQL()). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                WriteLogFile("GetData_SQL(). --> Query : " + sSQL.ToString(), 0, 1, 0, "");
                WriteLogFile("GetData_SQL(). --> Connectionstring : " + MaskConnectionPassword(gSQLConnectionString), 0, 1, 0, "");
            }

            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                swTransDB.Stop();
                string timeNeeded = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                WriteLogFile("GetData_SQL() => swTransDB : " + timeNeeded, 0, 0, 0, "");
                WriteLogFile("GetData_SQL() => End.", 0, 0, 0, "");
                WriteLogFile(" ", 0, 0, 0, "");
            }
            return dtReturn;
        }
        /// <summary>
        /// Hides the value of any pwd or password key, up to the next semicolon, before a
        /// connection string is logged. The key is kept as written. Example: "Server=S1;uid=u;PWD =
        /// abc;x=1" becomes "Server=S1;uid=u;PWD=*****;x=1". Null or empty input is returned
        /// unchanged, because Regex.Replace rejects null.
        /// </summary>
        private static string MaskConnectionPassword(string connString)
        {
            if (string.IsNullOrEmpty(connString))
                return connString;
            return Regex.Replace(connString, @"(pwd|password)\s*=\s*[^;]*", "$1=*****", RegexOptions.IgnoreCase);
        }
        #endregion
    }
}
