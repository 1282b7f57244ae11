/*
 * Runs insert, update and delete statements against SQL Server and reads result tables from SQL
 * Server and from Access files through the Jet OLE DB provider, as part of the partial
 * TransferLibrary class. Each method has the same shape: the shared strNpLog mode picks the
 * logging, the work runs inside try/catch, and failures are logged rather than thrown to the
 * caller. With "DB" or "DB-Trans" the call is timed with the shared swTransDB stopwatch and framed
 * by begin and end lines, and with "True" or "Trans" detail lines are written. Errors whose
 * lower-cased message mentions a resource limit, an unspecified error or a lock are also stored in
 * sTrans_DBError and passed to WriteBackupErrorinSessioninfo. Write methods report through the
 * shared SQLAffectedRows field, read methods return the first DataTable of a filled DataSet or
 * null, and SQL connection strings go through MaskConnectionPassword before they are logged.
 */
using Delimon.Win32.IO;
using Dart.PowerTCP.Ftp;
using Microsoft.Win32;
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xceed.Zip;
using DIOut = System.IO.File;
using DIIn = Delimon.Win32.IO.File;

namespace VelreVel
{
    public partial class TransferLibrary
    {
        #region Insert, Update, & Delete data using SQLQuery

        /// <summary>
        /// Insert records to specified SQL database
        /// </summary>
        /// <param name="strQuery">Valid SQL Insert Query</param>
        /// <param name="strDBName">Database Name</param>
        /// <param name="strSerName">SQL Server Name</param>
        /// <param name="strUserName">SQL User Name  to Connection</param>
        /// <param name="strPassword">SQL User Password to Connection</param>
        /// <returns>Returns an integer value (affectedRecord)</returns>
        private int InsertRecordstoSQLDB(string strQuery, string strDBName,
                string strSerName, string strUserName, string strPassword)
        {
            // The two logging modes are tested separately, so "DB" gets only the timing lines and
            // "True" only the detail lines; any other value logs nothing on the normal path, while
            // the exception lines in the catch are written whatever the mode.
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling InsertRecordstoSQLDB() => Begin.", 0, 0);
                WriteLogFile("InsertRecordstoSQLDB() => strQuery : " + strQuery, 0, 0);
                // swTransDB is a shared field, so the success path and the catch both stop it
                // again under the same mode test before returning; otherwise the timing line would
                // never be written.
                swTransDB.Start();
            }
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling InsertRecordstoSQLDB().", 0, 1);
            }
            // Reset before the try so that a failed open or an early exception returns 0 rather
            // than a count left by an earlier insert, update or delete, since all three share this
            // field.
            SQLAffectedRows = 0;
            try
            {
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("InsertRecordstoSQLDB(). --> strQuery : " + strQuery, 0, 1);
                }
                // Connection handling is delegated to SQLDB_Open with the "open" action and the
                // four connection values; when it returns false, the execute and the close are
                // skipped and the method returns 0.
                if (SQLDB_Open("open", strDBName, strSerName, strUserName, strPassword))
                {
                    // A one-element parameter array with its slot unset is passed with 0 and an
                    // empty string; strQuery itself is run as given, so it must already be a
                    // complete statement.
                    SqlParameter[] parameters = new SqlParameter[1];
                    SQLAffectedRows = SQLDB_Execute_Non_Query(strQuery, 0, "", parameters);
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("InsertRecordstoSQLDB(). --> SQLAffectedRows : " + SQLAffectedRows.ToString(), 0, 1);
                    }
                    // SQLDB_Close runs only inside the successful-open branch, after the count has
                    // been captured into SQLAffectedRows.
                    SQLDB_Close();
                }
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sFormattedTime = FormattedTimeFromMilliSecond
                                 (swTransDB.Elapsed);
                    WriteLogFile("InsertRecordstoSQLDB() => swTransDB : " + sFormattedTime, 0, 0);
                    WriteLogFile("InsertRecordstoSQLDB() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }
                return SQLAffectedRows;
            }
            catch (Exception ex)
            {
                // The message is lower-cased before matching, so "System Resource Exceeded" and
                // "system resource exceeded" count the same; only these three phrases send the
                // error to the session info, and every other error is only logged.
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error")
                    || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                // The connection details are logged one per line for diagnosis, but the password
                // is never written, only a fixed mask.
                WriteLogFile("Excp(InsertRecordstoSQLDB()). Ex -- " + ex.Message.ToString(), 0, 1);
                WriteLogFile("InsertRecordstoSQLDB(). --> Query : " + strQuery.ToString(), 0, 1);
                WriteLogFile("InsertRecordstoSQLDB(). --> Server Name : " + strSerName.ToString(), 0, 1);
                WriteLogFile("InsertRecordstoSQLDB(). --> DB Name : " + strDBName.ToString(), 0, 1);
                WriteLogFile("InsertRecordstoSQLDB(). --> User Name : " + strUserName.ToString(), 0, 1);
                WriteLogFile("InsertRecordstoSQLDB(). --> Password : ****", 0, 1);
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sFormattedTime = FormattedTimeFromMilliSecond
                                 (swTransDB.Elapsed);
                    WriteLogFile("InsertRecordstoSQLDB() => swTransDB : " + sFormattedTime, 0, 0);
                    WriteLogFile("InsertRecordstoSQLDB() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }
                // SQLAffectedRows is still 0 here unless the exception came after the executor
                // returned, for example from SQLDB_Close, in which case that count is returned.
                return SQLAffectedRows;
            }
        }

        /// <summary>
        /// Update records to SQL database
        /// </summary>
        /// <param name="strQuery">Valid SQL Update Query</param>
        /// <param name="strDBName">Database Name</param>
        /// <param name="strSerName">SQL Server Name</param>
        /// <param name="strUserName">SQL User Name  to Connection</param>
        /// <param name="strPassword">SQL User Password to Connection</param>
        /// <returns>Returns an integer value (affectedRecord)</returns>
        private int UpdateRecordstoSQLDB(string strQuery, string strDBName,
                string strSerName, string strUserName, string strPassword)
        {
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling UpdateRecordstoSQLDB() => Begin.", 0, 0);
                WriteLogFile("UpdateRecordstoSQLDB() => strQuery : " + strQuery, 0, 0);
                swTransDB.Start();
            }
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling UpdateRecordstoSQLDB().", 0, 1);
            }
            // Starts at 0 for the same reason as in the insert: a failed open or a failed
            // statement returns 0, not a stale count.
            SQLAffectedRows = 0;
            try
            {
                // Unlike the insert and delete paths, this method builds its own connection string
                // into the shared gSQLConnectionString field, using Windows authentication by
                // default; server S1 and database D give "Server=S1;Integrated
                // security=SSPI;database=D" followed by Conn_Timeout.
                gSQLConnectionString = "Server=" + strSerName + ";" + "Integrated security=SSPI;" + "database=" + strDBName + Conn_Timeout;
                // SQL authentication is used only when both user name and password are non-empty;
                // a user name with an empty password still falls back to integrated security.
                if (!String.IsNullOrEmpty(strUserName) && !String.IsNullOrEmpty(strPassword))
                    gSQLConnectionString = "Server=" + strSerName + ";" + "database=" + strDBName + ";uid=" + strUserName + ";pwd=" + strPassword + ";Trusted_Connection=False" + Conn_Timeout;
                // The name is lower-cased first, so "RBBackup" also matches, and a null strDBName
                // throws here and ends in the outer catch with 0; when IsSQLTempDatabase is set,
                // the string just built is copied to SQLBTempConnString.
                if (strDBName.ToLower() == "rbbackup")
                {
                    if (IsSQLTempDatabase)
                        SQLBTempConnString = gSQLConnectionString;
                }
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    // The masked form is logged, so the pwd value never reaches the log file.
                    WriteLogFile("UpdateRecordstoSQLDB(). --> gSQLConnectionString : " + MaskConnectionPassword(gSQLConnectionString), 0, 1);
                }
                using (SqlConnection conn = new SqlConnection(gSQLConnectionString))
                {
                    string SQLQuery = strQuery;
                    // A failed open leaves the using block by exception and lands in the outer
                    // catch, which logs the masked connection string and returns 0.
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand(SQLQuery, conn))
                    {
                        // The execute has its own try so that a failing statement is logged and
                        // classified and the connection is still closed below; the method then
                        // returns the 0 set earlier instead of going through the outer catch.
                        try
                        {
                            SQLAffectedRows = cmd.ExecuteNonQuery();
                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("UpdateRecordstoSQLDB(). --> SQLAffectedRows : " + SQLAffectedRows.ToString(), 0, 1);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error")
                                || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                sTrans_DBError = ex.Message.ToString();
                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                            WriteLogFile("Excp(UpdateRecordstoSQLDB(ExecuteNonQuery)). Ex -- " + ex.Message.ToString(), 0, 1);
                            WriteLogFile("UpdateRecordstoSQLDB(). --> SQL ConnectionString : " + MaskConnectionPassword(gSQLConnectionString), 0, 1);
                            WriteLogFile("UpdateRecordstoSQLDB(). --> Query : " + strQuery.ToString(), 0, 1);
                        }
                        cmd.Dispose();
                    }
                    // Close and Dispose sit in their own try, so an error while closing is logged
                    // and classified but the count already obtained is still returned.
                    try
                    {
                        conn.Close();
                        conn.Dispose();
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error")
                            || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sTrans_DBError = ex.Message.ToString();
                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                        }
                        WriteLogFile("Excp(UpdateRecordstoSQLDB(con.Close)). Ex -- " + ex.Message.ToString(), 0, 1);
                    }
                }
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sFormattedTime = FormattedTimeFromMilliSecond
                                 (swTransDB.Elapsed);
                    WriteLogFile("UpdateRecordstoSQLDB() => swTransDB : " + sFormattedTime, 0, 0);
                    WriteLogFile("UpdateRecordstoSQLDB() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }
                return SQLAffectedRows;
            }
            catch (Exception ex)
            {
                // Reached for failures outside the inner tries, such as a bad connection string or
                // a failed Open; the masked connection string is logged in place of separate
                // server, database and user fields.
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error")
                    || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                WriteLogFile("Excp(UpdateRecordstoSQLDB()). Ex -- " + ex.Message.ToString(), 0, 1);
                WriteLogFile("UpdateRecordstoSQLDB(). --> SQL ConnectionString : " + MaskConnectionPassword(gSQLConnectionString), 0, 1);
                WriteLogFile("UpdateRecordstoSQLDB(). --> Query : " + strQuery.ToString(), 0, 1);
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sFormattedTime = FormattedTimeFromMilliSecond
                                 (swTransDB.Elapsed);
                    WriteLogFile("UpdateRecordstoSQLDB() => swTransDB : " + sFormattedTime, 0, 0);
                    WriteLogFile("UpdateRecordstoSQLDB() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }
                return SQLAffectedRows;
            }
        }

        /// <summary>
        ///  Delete records from specified SQL database
        /// </summary>
        /// <param name="strQuery">Valid SQL Delete Query</param>
        /// <param name="strDBName">Database Name</param>
        /// <param name="strSerName">SQL Server Name</param>
        /// <param name="strUserName">SQL User Name  to Connection</param>
        /// <param name="strPassword">SQL User Password to Connection</param>
        /// <returns>Returns an integer value (affectedRecord)</returns>
        protected override int DeleteRecordstoSQLDB(string strQuery, string strDBName,
                string strSerName, string strUserName, string strPassword)
        {
            // This override follows the insert path through SQLDB_Open, a delete-specific executor
            // and SQLDB_Close, with the same logging modes and the shared SQLAffectedRows as its
            // result.
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling DeleteRecordstoSQLDB() => Begin.", 0, 0);
                WriteLogFile("DeleteRecordstoSQLDB() => strQuery : " + strQuery, 0, 0);
                swTransDB.Start();
            }
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling DeleteRecordstoSQLDB().", 0, 1);
            }
            SQLAffectedRows = 0;
            try
            {
                // When SQLDB_Open returns false, nothing is executed or closed and the method
                // returns 0.
                if (SQLDB_Open("open", strDBName, strSerName, strUserName, strPassword))
                {
                    SqlParameter[] parameters = new SqlParameter[1];
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("DeleteRecordstoSQLDB(). --> strQuery : " + strQuery, 0, 1);
                    }
                    // SQLDB_Execute_Non_Query_Delete takes the place of the general executor, with
                    // the same 0, empty-string and one-slot parameter arguments.
                    SQLAffectedRows = SQLDB_Execute_Non_Query_Delete(strQuery, 0, "", parameters);
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("DeleteRecordstoSQLDB(). --> SQLAffectedRows : " + SQLAffectedRows.ToString(), 0, 1);
                    }
                    SQLDB_Close();
                }
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sFormattedTime = FormattedTimeFromMilliSecond
                                 (swTransDB.Elapsed);
                    WriteLogFile("DeleteRecordstoSQLDB() => swTransDB : " + sFormattedTime, 0, 0);
                    WriteLogFile("DeleteRecordstoSQLDB() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }
                return SQLAffectedRows;
            }
            catch (Exception ex)
            {
                // Unlike the insert and update catches, this one does not test for the resource,
                // unspecified or lock phrases, so delete failures are only logged and never
                // written to the session info.
                WriteLogFile("Excp(DeleteRecordstoSQLDB()). Ex -- " + ex.Message.ToString(), 0, 1);
                WriteLogFile("DeleteRecordstoSQLDB(). --> Query : " + strQuery.ToString(), 0, 1);
                WriteLogFile("DeleteRecordstoSQLDB(). --> DB Name : " + strDBName.ToString(), 0, 1);
                WriteLogFile("DeleteRecordstoSQLDB(). --> Server Name : " + strSerName.ToString(), 0, 1);
                WriteLogFile("DeleteRecordstoSQLDB(). --> User Name : " + strUserName.ToString(), 0, 1);
                WriteLogFile("DeleteRecordstoSQLDB(). --> Password : ****", 0, 1);
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sFormattedTime = FormattedTimeFromMilliSecond
                                 (swTransDB.Elapsed);
                    WriteLogFile("DeleteRecordstoSQLDB() => swTransDB : " + sFormattedTime, 0, 0);
                    WriteLogFile("DeleteRecordstoSQLDB() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }
                return SQLAffectedRows;
            }
        }
        #endregion Insert, Update, & Delete data using SQLQuery

        #region GetData using SQLQuery

        /// <summary>
        /// Retrieve data from MS Access database
        /// </summary>
        /// <param name="strDBPath">MS Access Database Path</param>
        /// <param name="strDBFile">Database File Name</param>
        /// <param name="sSQL">Valid SQL Select Query</param>
        /// <param name="srcTableName">Source Table Name</param>
        /// <returns>Returns DataTable</returns>
        private System.Data.DataTable GetData_MDB(string strDBPath, string strDBFile, string sSQL, string srcTableName)
        {
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling GetData_MDB() => Begin.", 0, 0);
                WriteLogFile("GetData_MDB() => sSQL : " + sSQL, 0, 0);
                swTransDB.Start();
            }
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling GetData_MDB().", 0, 1);
            }
            // functionReturnValue stays null unless a fill adds at least one table, so a missing
            // file, exhausted retries and other failures all give the caller null.
            System.Data.DataTable functionReturnValue = null;
            DataSet ds = new DataSet();
            // i lives outside both loops and is raised by both the fill catch and the open catch,
            // so one budget of MDB_RETRY_COUNT covers all reopen retries in the call; a count of 3
            // allows at most 4 opens.
            int i = 0; //first retry variable 
            int retryCount_Lock = 0;
            try
            {
                string dbConn = null;
                dbConn = "Provider=Microsoft.Jet.Oledb.4.0;Data Source=" + AppendBS(strDBPath) + strDBFile + "; Mode=16";
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("GetData_MDB() --> dbConn : " + dbConn.ToString(), 0, 1);
                    WriteLogFile("GetData_MDB() --> sSQL : " + sSQL.ToString(), 0, 1);
                }
                bool retryOpen = true;
                // Each pass of the outer loop checks the file, opens a new connection and runs the
                // fill loop; it repeats only when a catch sets retryOpen after a "placed in a
                // state by user" error while retries remain.
                while (retryOpen)
                {
                    retryOpen = false;
                    try
                    {
                        // A missing file is not treated as an error: it is logged, retryOpen stays
                        // false, and the call returns null without touching the database.
                        if (DIOut.Exists(AppendBS(strDBPath) + strDBFile))
                        {
                            OleDbConnection conOLEDB = new OleDbConnection();
                            OleDbCommand dbcmd = null;
                            conOLEDB.ConnectionString = dbConn;
                            conOLEDB.Open();
                            bool retryFill = true;
                            // The inner loop reruns only the command and the fill on the
                            // connection already open, and repeats only while a lock error sets
                            // retryFill.
                            while (retryFill)
                            {
                                retryFill = false;
                                try
                                {
                                    // A new command and adapter are made on each fill attempt,
                                    // with the timeout taken from intCommandTimeOut and the rows
                                    // added to ds under srcTableName.
                                    dbcmd = new OleDbCommand(sSQL, conOLEDB);
                                    dbcmd.CommandTimeout = intCommandTimeOut;
                                    OleDbDataAdapter dapter = new OleDbDataAdapter(dbcmd);
                                    dapter.Fill(ds, srcTableName);
                                    dapter.Dispose();
                                }
                                catch (Exception exDB)
                                {
                                    // This message, when raised during the fill, sets retryOpen
                                    // instead of retryFill, so the fill loop ends and the outer
                                    // loop starts again with a fresh open, drawing on the same i
                                    // budget as open failures.
                                    if (exDB.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                                    {
                                        if (i < MDB_RETRY_COUNT)
                                        {
                                            System.Threading.Thread.Sleep(MDB_DELAY);
                                            i = i + 1;
                                            retryOpen = true;
                                        }
                                        else
                                        {
                                            // Once the budget is spent, the error is only logged;
                                            // retryOpen stays false, so the method goes on to
                                            // close the connection and return the first table of
                                            // ds, if any.
                                            WriteLogFile("Excp(GetData_MDB(DB)). Ex -- " + exDB.Message.ToString(), 0, 1);
                                        }
                                    }
                                    else if (exDB.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                    {
                                        // A lock during the fill is retried on the connection that
                                        // is already open, and only the fill is run again. Counter
                                        // retryCount_Lock is kept apart from i, so lock retries and reopen
                                        // retries each get their own MDB_RETRY_COUNT budget.
                                        if (retryCount_Lock < MDB_RETRY_COUNT)
                                        {
                                            System.Threading.Thread.Sleep(MDB_DELAY);
                                            retryCount_Lock = retryCount_Lock + 1;
                                            retryFill = true;
                                        }
                                        else
                                        {
                                            WriteLogFile("Excp(GetData_MDB(DB)). Ex -- " + exDB.Message.ToString(), 0, 1);
                                        }
                                    }
                                    else
                                    {
                                        // Any other fill error is logged once and not retried; a
                                        // resource or unspecified-error message is also recorded
                                        // in the session info.
                                        if (exDB.Message.ToString().ToLower().Contains("system resource exceeded") || exDB.Message.ToString().ToLower().Contains("unspecified error")
                                            || exDB.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                        {
                                            sTrans_DBError = exDB.Message.ToString();
                                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                                        }
                                        WriteLogFile("Excp(GetData_MDB()). Ex -- " + exDB.Message.ToString(), 0, 1);
                                    }
                                }
                            }
                            // With a reopen requested, continue goes back to the outer while,
                            // skipping the close and result steps for this pass.
                            if (retryOpen)
                                continue;
                            // Cleanup errors are swallowed so they cannot turn a finished fill
                            // into a null result.
                            try
                            {
                                dbcmd.Dispose();
                                conOLEDB.Close();
                                conOLEDB.Dispose();
                            }
                            catch (Exception)
                            {
                            }
                            try
                            {
                                // Only the first table is returned even if the query gave several,
                                // and it is taken before ds is disposed further down.
                                if (ds != null && ds.Tables != null)
                                {
                                    if (ds.Tables.Count > 0)
                                    {
                                        functionReturnValue = ds.Tables[0];
                                    }
                                }
                            }
                            catch (Exception dsEx)
                            {
                                WriteLogFile("Excp(GetData_MDB(ds)). Ex -- " + dsEx.Message.ToString(), 0, 1);
                                functionReturnValue = null;
                            }
                        }
                        else
                        {
                            WriteLogFile("GetData_MDB(). File doesn't exist. File : " + AppendBS(strDBPath) + strDBFile, 0, 1);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An open that fails with the "placed in a state by user" message is
                        // retried through the outer loop, pausing MDB_DELAY each time and counting
                        // against the shared i.
                        if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                        {
                            if (i < MDB_RETRY_COUNT)
                            {
                                System.Threading.Thread.Sleep(MDB_DELAY);
                                i = i + 1;
                                retryOpen = true;
                            }
                            else
                            {
                                WriteLogFile("Excp(GetData_MDB(DB)). Ex -- " + ex.Message.ToString(), 0, 1);
                            }
                        }
                        else
                        {
                            // Any other open or setup error ends the call with null after the
                            // query and the Jet connection string are logged.
                            if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error")
                                || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                sTrans_DBError = ex.Message.ToString();
                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                            WriteLogFile("Excp(GetData_MDB()). Ex -- " + ex.Message.ToString(), 0, 1);
                            WriteLogFile("GetData_MDB(). --> Query : " + sSQL.ToString(), 0, 1);
                            WriteLogFile("GetData_MDB(). --> Connectionstring : " + dbConn.ToString(), 0, 1);
                            functionReturnValue = null;
                        }
                    }
                }
                // The DataSet is disposed once the loop ends, after its first table has already
                // been stored in functionReturnValue.
                try
                {
                    ds.Dispose();
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
                // Any exception that escapes the retry loop or the dispose gives null, and nothing
                // is logged for it.
                functionReturnValue = null;
            }
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                swTransDB.Stop();
                string sFormattedTime = FormattedTimeFromMilliSecond
                             (swTransDB.Elapsed);
                WriteLogFile("GetData_MDB() => swTransDB : " + sFormattedTime, 0, 0);
                WriteLogFile("GetData_MDB() => End.", 0, 0);
                WriteLogFile(" ", 0, 0);
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Changes Status values in the [BTemp] table over the given connection string and returns
        /// true when the statement ran, or false on any failure, including the open. With isCancel
        /// set, every row not yet Completed becomes CancelledByUser; otherwise rows matching
        /// SqlTempDatabaseName and SqlTempTableName become Completed.
        /// </summary>
        private bool UpdateDBTemp_SQL(string sConnString, bool isCancel)
        {
            // Declared before the try so the catch can log whichever query was built.
            string sQuery = "";
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling UpdateDBTemp_SQL().", 0, 1);
            }
            try
            {
                using (SqlConnection conn = new SqlConnection(sConnString))
                {
                    if (isCancel)
                    {
                        // The enum values are cast to int and written into the text as numbers;
                        // the cancel update has no parameters and touches every unfinished row,
                        // whatever its database or table.
                        sQuery = "Update [BTemp] Set [Status] = " + (int)enumTransStatus.CancelledByUser + " Where [Status] <> " +
                                (int)enumTransStatus.Completed + "";
                    }
                    else
                    {
                        // The completion update names the database and table only through @DBName
                        // and @TableName, which are bound just below, in the non-cancel branch
                        // only.
                        sQuery = "Update [BTemp] Set [Status] = " + (int)enumTransStatus.Completed + "  Where [DBName] = @DBName" +
                            " AND [TableName] = @TableName";
                    }
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("UpdateDBTemp_SQL() --> sConnString : " + MaskConnectionPassword(sConnString), 0, 1);
                        WriteLogFile("UpdateDBTemp_SQL() --> query : " + sQuery, 0, 1);
                    }
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand(sQuery, conn))
                    {
                        cmd.CommandTimeout = intCommandTimeOut;
                        if (!isCancel)
                        {
                            // A null name is bound as an empty string so both parameters always
                            // carry a value; in that case, only rows stored with an empty DBName
                            // or TableName would match.
                            cmd.Parameters.AddWithValue("@DBName", SqlTempDatabaseName ?? "");
                            cmd.Parameters.AddWithValue("@TableName", SqlTempTableName ?? "");
                        }
                        // The affected-row count is not checked, so true is returned even when no
                        // row matched.
                        cmd.ExecuteNonQuery();
                        cmd.Dispose();
                    }
                    // An error while closing is logged and classified but does not change the true
                    // result, because the update has already run.
                    try
                    {
                        conn.Close();
                        conn.Dispose();
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error")
                            || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sTrans_DBError = ex.Message.ToString();
                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                        }
                        WriteLogFile("Excp(UpdateDBTemp_SQL(con.Close)). Ex -- " + ex.Message.ToString(), 0, 1);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Covers a failed open and a failed ExecuteNonQuery alike; both are logged with
                // the masked connection string and the query, and the method returns false.
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error")
                    || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                WriteLogFile("Excp(UpdateDBTemp_SQL()). Ex -- " + ex.Message.ToString(), 0, 1);
                WriteLogFile("UpdateDBTemp_SQL() --> sConnString : " + MaskConnectionPassword(sConnString), 0, 1);
                WriteLogFile("UpdateDBTemp_SQL() --> query : " + sQuery, 0, 1);
                return false;
            }
        }

        /// <summary>
        /// Fills a DataSet from sQuery over a new SqlConnection and returns its first table, named
        /// tblName, or null when no table was added or the call failed.
        /// </summary>
        private System.Data.DataTable getDataforBatch_TempSQL(string sQuery, string tblName, string sConnString)
        {
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling getDataforBatch_TempSQL() => Begin.", 0, 0);
                WriteLogFile("getDataforBatch_TempSQL() => sQuery : " + sQuery, 0, 0);
                swTransDB.Start();
            }
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling getDataforBatch_TempSQL().", 0, 1);
            }
            System.Data.DataTable functionReturnValue = null;
            // Created outside the using block so the result can still be read after the connection
            // is closed.
            System.Data.DataSet dsTable = new System.Data.DataSet();
            try
            {
                using (SqlConnection sourceConnection = new SqlConnection(sConnString))
                {
                    if (strNpLog == "True" || strNpLog == "Trans") { WriteLogFile("getDataforBatch_TempSQL() --> sQuery : " + sQuery, 0, 1); }
                    // The connection object itself is concatenated here, so the log shows its
                    // ToString text rather than the connection string; the masked string follows
                    // on the next line.
                    if (strNpLog == "True" || strNpLog == "Trans") { WriteLogFile("getDataforBatch_TempSQL() --> sourceConnection : " + sourceConnection, 0, 1); }
                    if (strNpLog == "True" || strNpLog == "Trans") { WriteLogFile("getDataforBatch_TempSQL() --> sConnString : " + MaskConnectionPassword(sConnString), 0, 1); }
                    SqlCommand myCommand = new SqlCommand(sQuery, sourceConnection);
                    myCommand.CommandTimeout = intCommandTimeOut;
                    // The connection is opened before the adapter runs, so Fill leaves it open,
                    // and it is closed explicitly further down.
                    sourceConnection.Open();
                    System.Data.SqlClient.SqlDataAdapter adapter = new SqlDataAdapter(myCommand);
                    try
                    {
                        // A failing fill is logged with the query and the masked connection string
                        // but not rethrown, so the method goes on and returns null if no table was
                        // added.
                        adapter.Fill(dsTable, tblName);
                    }
                    catch (Exception exAdpt)
                    {
                        if (exAdpt.Message.ToString().ToLower().Contains("system resource exceeded") || exAdpt.Message.ToString().ToLower().Contains("unspecified error")
                            || exAdpt.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sTrans_DBError = exAdpt.Message.ToString();
                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                        }
                        WriteLogFile("Excp(getDataforBatch_TempSQL(adapter.Fill)). Ex -- " + exAdpt.Message.ToString(), 0, 1);
                        WriteLogFile("getDataforBatch_TempSQL() --> sQuery : " + sQuery, 0, 1);
                        WriteLogFile("getDataforBatch_TempSQL() --> sConnString : " + MaskConnectionPassword(sConnString), 0, 1);
                    }
                    // The adapter, command and connection are disposed in that order inside their
                    // own try; any error there is classified and logged without changing the
                    // result.
                    try
                    {
                        adapter.Dispose();
                        myCommand.Dispose();
                        sourceConnection.Close();
                        sourceConnection.Dispose();
                    }
                    catch (Exception exAdperCon)
                    {
                        if (exAdperCon.Message.ToString().ToLower().Contains("system resource exceeded") || exAdperCon.Message.ToString().ToLower().Contains("unspecified error")
                            || exAdperCon.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sTrans_DBError = exAdperCon.Message.ToString();
                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                        }
                        WriteLogFile("Excp(getDataforBatch_TempSQL(adapter.Dispose)). Ex -- " + exAdperCon.Message.ToString(), 0, 1);
                    }
                }
                try
                {
                    // The first table is captured before dsTable is disposed just below.
                    if (dsTable != null && dsTable.Tables != null)
                    {
                        if (dsTable.Tables.Count > 0)
                        {
                            functionReturnValue = dsTable.Tables[0];
                        }
                    }
                }
                catch (Exception dsEx)
                {
                    if (dsEx.Message.ToString().ToLower().Contains("system resource exceeded") || dsEx.Message.ToString().ToLower().Contains("unspecified error")
                        || dsEx.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sTrans_DBError = dsEx.Message.ToString();
                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                    }
                    WriteLogFile("Excp(getDataforBatch_TempSQL(dsData)). Ex -- " + dsEx.Message.ToString(), 0, 1);
                    functionReturnValue = null;
                }
                try
                {
                    // A dispose error is checked for the session-info phrases but, unlike the
                    // other catches, is not written to the log.
                    dsTable.Dispose();
                }
                catch (Exception exDS)
                {
                    if (exDS.Message.ToString().ToLower().Contains("system resource exceeded") || exDS.Message.ToString().ToLower().Contains("unspecified error")
                        || exDS.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sTrans_DBError = exDS.Message.ToString();
                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                    }
                }
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sFormattedTime = FormattedTimeFromMilliSecond
                                 (swTransDB.Elapsed);
                    WriteLogFile("getDataforBatch_TempSQL() => swTransDB : " + sFormattedTime, 0, 0);
                    WriteLogFile("getDataforBatch_TempSQL() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }
                return functionReturnValue;
            }
            catch (Exception ex)
            {
                // Reached mainly when the connection string is invalid or Open fails; the result
                // is still null, and the timing lines are closed off as on the normal path.
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error")
                    || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                WriteLogFile("Excp(getDataforBatch_TempSQL()).. Ex -- " + ex.Message.ToString(), 0, 1);
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sFormattedTime = FormattedTimeFromMilliSecond
                                 (swTransDB.Elapsed);
                    WriteLogFile("getDataforBatch_TempSQL() => swTransDB : " + sFormattedTime, 0, 0);
                    WriteLogFile("getDataforBatch_TempSQL() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }
                return functionReturnValue;
            }
        }

        /// <summary>
        /// Returns the first table from sSQL over sConnString, or null. Unlike
        /// getDataforBatch_TempSQL, it checks the connection string for emptiness first and never
        /// records errors in the session info.
        /// </summary>
        private System.Data.DataTable GetData_TempSQL(string sConnString, string sSQL, string srcTableName)
        {
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling GetData_TempSQL() => Begin.", 0, 0);
                WriteLogFile("GetData_TempSQL() => sSQL : " + sSQL, 0, 0);
                swTransDB.Start();
            }
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling GetData_TempSQL().", 0, 1);
            }
            System.Data.DataTable functionReturnValue = null;
            try
            {
                DataSet ds = new DataSet();
                try
                {
                    // A null or empty connection string skips the database and returns null
                    // without any log line.
                    if (!string.IsNullOrEmpty(sConnString))
                    {
                        SqlConnection conSql = new SqlConnection();
                        conSql.ConnectionString = sConnString;
                        conSql.Open();
                        SqlCommand dbcmd = new SqlCommand(sSQL, conSql);
                        dbcmd.CommandTimeout = intCommandTimeOut;
                        // Fill errors are logged and swallowed, so the connection is still closed
                        // and the result is the first table ds holds, if any.
                        try
                        {
                            SqlDataAdapter dapter = new SqlDataAdapter(dbcmd);
                            dapter.Fill(ds, srcTableName);
                            dapter.Dispose();
                        }
                        catch (Exception ex)
                        {
                            WriteLogFile("Excp(GetData_TempSQL(Adapter)). Ex -- " + ex.Message.ToString(), 0, 1);
                        }
                        try
                        {
                            dbcmd.Dispose();
                            conSql.Close();
                            conSql.Dispose();
                        }
                        catch (Exception)
                        {
                        }
                        try
                        {
                            if (ds != null && ds.Tables != null)
                            {
                                if (ds.Tables.Count > 0)
                                {
                                    functionReturnValue = ds.Tables[0];
                                }
                            }
                        }
                        catch (Exception dsEx)
                        {
                            WriteLogFile("Excp(GetData_TempSQL(ds)). Ex -- " + dsEx.Message.ToString(), 0, 1);
                            functionReturnValue = null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached when the connection string cannot be used or Open fails; the query
                    // and the masked connection string are logged, and null is returned.
                    WriteLogFile("Excp(GetData_TempSQL()). Ex -- " + ex.Message.ToString(), 0, 1);
                    WriteLogFile("GetData_TempSQL(). --> Query : " + sSQL.ToString(), 0, 1);
                    WriteLogFile("GetData_TempSQL(). --> Connectionstring : " + MaskConnectionPassword(sConnString), 0, 1);
                    functionReturnValue = null;
                }
                try
                {
                    // ds is disposed after its first table was stored; this dispose and the outer
                    // catch both swallow errors without logging.
                    ds.Dispose();
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
                functionReturnValue = null;
            }
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                swTransDB.Stop();
                string sFormattedTime = FormattedTimeFromMilliSecond
                             (swTransDB.Elapsed);
                WriteLogFile("GetData_TempSQL() => swTransDB : " + sFormattedTime, 0, 0);
                WriteLogFile("GetData_TempSQL() => End.", 0, 0);
                WriteLogFile(" ", 0, 0);
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Hides the password of a connection string before it is written to the log
        /// </summary>
        private static string MaskConnectionPassword(string connString)
        {
            // Null and empty input are returned unchanged so callers can log them without a check.
            if (string.IsNullOrEmpty(connString))
                return connString;
            // Matches pwd or password in any case, optional spaces and the value up to the next
            // semicolon, keeping the key as written; for example "uid=u;PWD = abc;" becomes
            // "uid=u;PWD=****;".
            return Regex.Replace(connString, @"(pwd|password)\s*=[^;]*", "$1=****", RegexOptions.IgnoreCase);
        }
        #endregion GetData using SQLQuery
    }
}
