/*
 * Records patch rows in an Access (OleDb) or SQL Server catalog, finds the newest earlier patch
 * name for a file, marks DBNames rows in a temp Access database, and also cleans up files, masks
 * passwords for logs, formats progress values and handles FTP client events. Most database methods
 * share the same pattern: strNpLog decides logging, with "True"/"Trans" logging the call and its
 * masked query and "DB"/"DB-Trans" timing the call with the shared swTransDB stopwatch. Failures
 * whose message contains "system resource exceeded", "unspecified error" or "could not update;
 * currently locked" are copied into sTrans_DBError and passed to WriteBackupErrorinSessioninfo.
 * The Access methods sleep MDB_DELAY and retry when the message says the database is in a state
 * set by another user or is currently locked, each counter capped at MDB_RETRY_COUNT.
 */
using System;
using System.Text;
using rbTransferPlugins;
using System.Text.RegularExpressions;

namespace VelreVel
{
    public partial class TransferLibrary
    {

        #region "Database Patch"

        /// <summary>
        /// Inserts one Patch row for the file into an Access catalog, after first looking up its
        /// CatalogID. Lock and busy-state errors are retried after MDB_DELAY, up to MDB_RETRY_COUNT
        /// times each. The method returns false when an exception reaches the outer catch or the INSERT fails.
        /// sExtension is used only for the catalog lookup, and LastBaseName is never used.
        /// </summary>
        private bool InsertPatch_MDB(string sConnString, int intSetNameID, string sFileName, string sExtension, string BasePatchName, string LastBaseName, int PatchCount, int PatchStatus)
        {
            // "DB" and "DB-Trans" switch on timing logs, and "True" and "Trans" switch on call and
            // query logs; other strNpLog values log only exceptions.
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling InsertPatch_MDB() => Begin.", 0, 0);
                // Stopwatch.Start resumes the shared swTransDB without zeroing Elapsed, so the
                // time logged at the end counts from its value when this call began.
                swTransDB.Start();
            }
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling InsertPatch_MDB().", 0, 1);
            }
            long catlogID = 0;
            // The catalog lookup runs once, before the retry loop and outside its try, so every
            // retry inserts with this same CatalogID.
            catlogID = GetCatalogID_MDB(sConnString, intSetNameID, sFileName, sExtension);
            string query = "";
            // retryCount is shared by the inner ExecuteNonQuery catch and the outer catch, so
            // "placed in a state by user" errors from Open and from the INSERT draw on one budget
            // of MDB_RETRY_COUNT.
            int retryCount = 0;
            int retryCount_Lock = 0;
            bool insertFailed = false;
            while (true)
            {
                try
                {
                    using (System.Data.OleDb.OleDbConnection con = new System.Data.OleDb.OleDbConnection(sConnString))
                    {
                        // Values are concatenated into the SQL text, with each single quote in the
                        // two strings doubled; a file named O'Neil.txt becomes 'O''Neil.txt'. The
                        // numeric fields go in through their default ToString.
                        query = "INSERT INTO [Patch] ([SetNameID], [CatalogID], [FileName], [BasePatchName], [PatchCount], [PatchStatus]) Values (" + intSetNameID + ", " + catlogID + ", '" + sFileName.Replace("'", "''") + "', '" + BasePatchName.Replace("'", "''") + "', " + PatchCount + ", " + PatchStatus + ")";
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            // MaskConnString hides any Password or Pwd value before the connection
                            // string reaches the log.
                            WriteLogFile("InsertPatch_MDB() --> sConnString : " + MaskConnString(sConnString), 0, 1);
                            WriteLogFile("InsertPatch_MDB() --> query : " + query, 0, 1);
                        }
                        // An Open failure skips the inner loop and goes straight to the outer
                        // catch below.
                        con.Open();
                        bool reconnect = false;
                        while (true)
                        {
                            try
                            {
                                using (System.Data.OleDb.OleDbCommand myCommand = new System.Data.OleDb.OleDbCommand(query, con))
                                {
                                    // intCommandTimeOut is a field shared by every command in this
                                    // class.
                                    myCommand.CommandTimeout = intCommandTimeOut;
                                    myCommand.ExecuteNonQuery();
                                    myCommand.Dispose();
                                }
                                break;
                            }
                            catch (Exception ex1)
                            {
                                // Matching is done on the lower-cased message text, so the branch
                                // depends on the wording the OleDb provider returns.
                                if (ex1.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                                {
                                    if (retryCount < MDB_RETRY_COUNT)
                                    {
                                        System.Threading.Thread.Sleep(MDB_DELAY);
                                        retryCount = retryCount + 1;
                                        // Setting reconnect and breaking lets the code after the
                                        // inner loop leave the using block, which disposes this
                                        // connection, and start the outer loop again with a new
                                        // one.
                                        reconnect = true;
                                        break;
                                    }
                                    else
                                    {
                                        // Once retries are used up, the error is logged here and
                                        // again below, and the INSERT is treated as failed.
                                        WriteLogFile("Excp(InsertPatch_MDB(DB)).. Ex -- " + ex1.Message.ToString(), 0, 1);
                                    }
                                }
                                else if (ex1.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                {
                                    // A lock is retried on the same open connection; retryCount_Lock
                                    // counts only these retries, independently of retryCount.
                                    if (retryCount_Lock < MDB_RETRY_COUNT)
                                    {
                                        System.Threading.Thread.Sleep(MDB_DELAY);
                                        retryCount_Lock = retryCount_Lock + 1;
                                        continue;
                                    }
                                    else
                                    {
                                        WriteLogFile("Excp(InsertPatch_MDB(DB)).. Ex -- " + ex1.Message.ToString(), 0, 1);
                                    }
                                }
                                else if (ex1.Message.ToString().ToLower().Contains("system resource exceeded") || ex1.Message.ToString().ToLower().Contains("unspecified error") || ex1.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                {
                                    // The message is kept in the shared sTrans_DBError before
                                    // being written to the session info, so later code can read
                                    // the last such error.
                                    sTrans_DBError = ex1.Message.ToString();
                                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                                }
                                WriteLogFile("Excp(InsertPatch_MDB(ExecuteNonQuery). Ex -- " + ex1.Message.ToString(), 0, 1);
                                // After any other failure the inner loop ends without reconnect,
                                // and the failed INSERT is reported to the caller as false.
                                insertFailed = true;
                                break;
                            }
                        }
                        // Continuing from inside the using block disposes con first, and the outer
                        // while then builds the query and opens a new connection.
                        if (reconnect)
                            continue;
                        // A failure while closing is logged and may be recorded, but it does not
                        // change the result the method returns.
                        try
                        {
                            con.Close();
                            con.Dispose();
                        }
                        catch (Exception ex)
                        {
                            if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                sTrans_DBError = ex.Message.ToString();
                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                            WriteLogFile("Excp(InsertPatch_MDB(con.Close)). Ex -- " + ex.Message.ToString(), 0, 1);
                        }
                    }
                    // The timing block stops the shared stopwatch before returning, on both the
                    // success path and the outer-catch path.
                    if (strNpLog == "DB" || strNpLog == "DB-Trans")
                    {
                        swTransDB.Stop();
                        string sTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                        WriteLogFile("InsertPatch_MDB() => swTransDB : " + sTime, 0, 0);
                        WriteLogFile("InsertPatch_MDB() => End.", 0, 0);
                        WriteLogFile(" ", 0, 0);
                    }
                    // Success is reported only when the INSERT itself succeeded.
                    return !insertFailed;
                }
                catch (Exception ex1)
                {
                    // Only a "placed in a state by user" message is retried here; a
                    // locked-database message raised by Open falls through to the recording branch
                    // and makes the method return false.
                    if (ex1.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                    {
                        // With MDB_RETRY_COUNT at 3, for example, at most three such errors,
                        // counted across Open and ExecuteNonQuery together, are waited out before
                        // the method gives up.
                        if (retryCount < MDB_RETRY_COUNT)
                        {
                            System.Threading.Thread.Sleep(MDB_DELAY);
                            retryCount = retryCount + 1;
                            continue;
                        }
                        else
                        {
                            WriteLogFile("Excp(InsertPatch_MDB(DB)).. Ex -- " + ex1.Message.ToString(), 0, 1);
                        }
                    }
                    else if (ex1.Message.ToString().ToLower().Contains("system resource exceeded") || ex1.Message.ToString().ToLower().Contains("unspecified error") || ex1.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sTrans_DBError = ex1.Message.ToString();
                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                    }
                    WriteLogFile("Excp(InsertPatch_MDB()). Ex -- " + ex1.Message.ToString(), 0, 1);
                    // The masked connection string and the last query built are logged only on
                    // this failure path, whatever the log level.
                    WriteLogFile("InsertPatch_MDB() --> sConnString : " + MaskConnString(sConnString), 0, 1);
                    WriteLogFile("InsertPatch_MDB() --> query : " + query, 0, 1);
                    if (strNpLog == "DB" || strNpLog == "DB-Trans")
                    {
                        swTransDB.Stop();
                        string sTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                        WriteLogFile("InsertPatch_MDB() => swTransDB : " + sTime, 0, 0);
                        WriteLogFile("InsertPatch_MDB() => End.", 0, 0);
                        WriteLogFile(" ", 0, 0);
                    }
                    // Any failure that reaches this catch returns false with no row inserted by
                    // this attempt.
                    return false;
                }
            }
        }

        /// <summary>
        /// Inserts a Patch row into the SQL Server catalog. Unlike the Access version, it has no
        /// retry loop, and a failed ExecuteNonQuery is logged and makes the method return
        /// false.
        /// </summary>
        private bool InsertPatch_SQL(string sConnString, int intSetNameID, string sFileName, string sExtension, string BasePatchName, string LastBaseName, int PatchCount, int PatchStatus)
        {
            // Uses the same strNpLog switches and the shared stopwatch as the Access version.
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling InsertPatch_SQL() => Begin.", 0, 0);
                swTransDB.Start();
            }
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling InsertPatch_SQL().", 0, 1);
            }
            string query = "";
            bool insertFailed = false;
            try
            {
                long catlogID = 0;
                // Unlike the Access version, the catalog lookup sits inside the try, so an
                // exception from it lands in the outer catch and returns false. It also does not
                // receive sConnString.
                catlogID = GetCatalogID_SQL(intSetNameID, sFileName, sExtension);
                using (System.Data.SqlClient.SqlConnection con = new System.Data.SqlClient.SqlConnection(sConnString))
                {
                    // The N prefix makes both string values Unicode literals; single quotes are
                    // doubled as in the Access query.
                    query = "INSERT INTO [Patch] ([SetNameID], [CatalogID], [FileName], [BasePatchName], [PatchCount], [PatchStatus]) Values (" + intSetNameID + ", " + catlogID + ", N'" + sFileName.Replace("'", "''") + "', N'" + BasePatchName.Replace("'", "''") + "', " + PatchCount + ", " + PatchStatus + ")";
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("InsertPatch_SQL() --> sConnString : " + MaskConnString(sConnString), 0, 1);
                        WriteLogFile("InsertPatch_SQL() --> query : " + query, 0, 1);
                    }
                    // An exception from Open skips the command and close steps and goes to the
                    // outer catch.
                    con.Open();
                    try
                    {
                        using (System.Data.SqlClient.SqlCommand myCommand = new System.Data.SqlClient.SqlCommand(query, con))
                        {
                            myCommand.CommandTimeout = intCommandTimeOut;
                            myCommand.ExecuteNonQuery();
                            myCommand.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        // The same three message substrings as the Access code decide whether the
                        // error is recorded in the session info.
                        if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sTrans_DBError = ex.Message.ToString();
                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                        }
                        WriteLogFile("Excp(InsertPatch_SQL(ExecuteNonQuery)). Ex -- " + ex.Message.ToString(), 0, 1);
                        // The connection is still closed below after a failed INSERT; the flag
                        // only decides the return value.
                        insertFailed = true;
                    }
                    // Close and Dispose are called explicitly inside the using block, and their
                    // exceptions are logged without affecting the result.
                    try
                    {
                        con.Close();
                        con.Dispose();
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sTrans_DBError = ex.Message.ToString();
                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                        }
                        WriteLogFile("Excp(InsertPatch_SQL()). Ex -- " + ex.Message.ToString(), 0, 1);
                    }
                }
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("InsertPatch_SQL() => swTransDB : " + sTime, 0, 0);
                    WriteLogFile("InsertPatch_SQL() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }
                // True only when ExecuteNonQuery ran without an exception.
                return !insertFailed;
            }
            catch (Exception ex1)
            {
                // This catch covers the catalog lookup, query building (for example a null file
                // name or base name), and Open.
                if (ex1.Message.ToString().ToLower().Contains("system resource exceeded") || ex1.Message.ToString().ToLower().Contains("unspecified error") || ex1.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sTrans_DBError = ex1.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                WriteLogFile("Excp(InsertPatch_SQL()). Ex -- " + ex1.Message.ToString(), 0, 1);
                // Logs the masked connection string and the query built so far; the query is empty
                // if the failure came before it was built.
                WriteLogFile("InsertPatch_SQL() --> sConnString : " + MaskConnString(sConnString), 0, 1);
                WriteLogFile("InsertPatch_SQL() --> query : " + query, 0, 1);
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("InsertPatch_SQL() => swTransDB : " + sTime, 0, 0);
                    WriteLogFile("InsertPatch_SQL() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }
                // No retry happens on SQL Server; a single failure returns false.
                return false;
            }

        }

        /// <summary>
        /// Returns the PatchName of the most recent Catalog row with Patch = 2 for the same
        /// SetNameID and FileName, excluding the row whose ID is intCatalogID. An empty string
        /// means no such row, a null value, or a failed query, and the caller cannot tell these
        /// apart. sExtension is not used.
        /// </summary>
        private string GetPatchName_MDB(string sConnString, int intSetNameID, string sFileName, string sExtension, long intCatalogID)
        {
            // One DataSet serves every retry. It is filled under the table name "[Catalog]" and
            // read through Tables[0].
            System.Data.DataSet ds = new System.Data.DataSet();
            string sVal = "";
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling GetPatchName_MDB().", 0, 1);
            }
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling GetPatchName_MDB() => Begin.", 0, 0);
                swTransDB.Start();
            }
            string strSQL = "";
            int retryCount = 0;
            int retryCount_Lock = 0;
            while (true)
            {
                try
                {
                    using (System.Data.OleDb.OleDbConnection myConnection = new System.Data.OleDb.OleDbConnection(sConnString))
                    {
                        // For SetNameID 7, catalog ID 120 and file a.doc the filter is Patch = 2
                        // AND SetNameID = 7 AND [ID] <> 120 AND [FileName] = 'a.doc'. ORDER BY
                        // [ID] DESC with Top 1 picks the highest remaining ID.
                        strSQL = "SELECT Top 1 [PatchName] FROM [Catalog] WHERE [Patch] = 2 AND SetNameID = " + intSetNameID + " AND [ID] <> " + intCatalogID + " AND [FileName] = '" + sFileName.Replace("'", "''") + "' ORDER BY [ID] DESC ";
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("GetPatchName_MDB() --> sConnString : " + MaskConnString(sConnString), 0, 1);
                            WriteLogFile("GetPatchName_MDB() --> query : " + strSQL, 0, 1);
                        }
                        // An Open failure goes to the outer catch, which retries only the "placed
                        // in a state by user" message.
                        myConnection.Open();
                        bool reconnect = false;
                        // Every path through this loop ends in break, so it runs once per
                        // connection. A retry is driven by reconnect and the outer loop, not by
                        // this loop.
                        while (true)
                        {
                            System.Data.OleDb.OleDbCommand myCommand = null;
                            System.Data.OleDb.OleDbDataAdapter adapter = null;
                            try
                            {
                                try
                                {
                                    myCommand = new System.Data.OleDb.OleDbCommand();
                                    myCommand.CommandText = strSQL;
                                    myCommand.Connection = myConnection;
                                    myCommand.CommandTimeout = intCommandTimeOut;
                                    adapter = new System.Data.OleDb.OleDbDataAdapter();
                                    adapter.SelectCommand = myCommand;
                                    // Fill opens and closes the connection itself only when it is
                                    // closed; here the connection is already open.
                                    adapter.Fill(ds, "[Catalog]");
                                    if ((ds != null) && (ds.Tables.Count > 0))
                                    {
                                        // Convert.ToString turns a DBNull PatchName into an empty
                                        // string, so a NULL column returns the same value as no
                                        // match.
                                        if (ds.Tables[0].Rows.Count > 0)
                                            sVal = Convert.ToString(ds.Tables[0].Rows[0]["PatchName"]);
                                    }
                                }
                                catch (Exception ex1)
                                {
                                    if (ex1.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                                    {
                                        if (retryCount < MDB_RETRY_COUNT)
                                        {
                                            System.Threading.Thread.Sleep(MDB_DELAY);
                                            retryCount = retryCount + 1;
                                            // Both the state error and the lock error below break
                                            // out with reconnect set. So unlike InsertPatch_MDB, a
                                            // locked database is also retried on a fresh
                                            // connection.
                                            reconnect = true;
                                            break;
                                        }
                                        else
                                        {
                                            WriteLogFile("Excp(GetPatchName_MDB(DB)).. Ex -- " + ex1.Message.ToString(), 0, 1);
                                        }
                                    }
                                    else if (ex1.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                    {
                                        if (retryCount_Lock < MDB_RETRY_COUNT)
                                        {
                                            System.Threading.Thread.Sleep(MDB_DELAY);
                                            retryCount_Lock = retryCount_Lock + 1;
                                            reconnect = true;
                                            break;
                                        }
                                        else
                                        {
                                            WriteLogFile("Excp(GetPatchName_MDB(DB)).. Ex -- " + ex1.Message.ToString(), 0, 1);
                                        }
                                    }
                                    else if (ex1.Message.ToString().ToLower().Contains("system resource exceeded") || ex1.Message.ToString().ToLower().Contains("unspecified error") || ex1.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                    {
                                        sTrans_DBError = ex1.Message.ToString();
                                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                                    }
                                    // Every adapter failure is logged here, including one whose
                                    // retries were used up; sVal keeps its previous value,
                                    // normally empty.
                                    WriteLogFile("Excp(GetPatchName_MDB(adapter)). Err.. -- " + ex1.Message.ToString(), 0, 1);
                                }
                                // On success, and on any failure that is not retried, control
                                // leaves the loop with reconnect false.
                                break;
                            }
                            finally
                            {
                                // The finally runs before each break takes effect. It disposes the
                                // command and adapter and closes and disposes the connection on
                                // every pass, retries included.
                                myCommand.Dispose();
                                adapter.Dispose();
                                myConnection.Close();
                                myConnection.Dispose();
                                try
                                {
                                    // Disposing the DataSet here happens after sVal has already
                                    // been copied out, so the result is unaffected.
                                    ds.Dispose();
                                }
                                catch (Exception ex)
                                {
                                    if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                    {
                                        sTrans_DBError = ex.Message.ToString();
                                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                                    }
                                }
                            }
                        }
                        // The continue leaves the using block and starts the outer loop again with
                        // a new connection and the same query.
                        if (reconnect)
                            continue;
                    }
                    if (strNpLog == "DB" || strNpLog == "DB-Trans")
                    {
                        swTransDB.Stop();
                        string sTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                        WriteLogFile("GetPatchName_MDB() => swTransDB : " + sTime, 0, 0);
                        WriteLogFile("GetPatchName_MDB() => End.", 0, 0);
                        WriteLogFile(" ", 0, 0);
                    }
                    // sVal is empty when no row matched or the fill failed.
                    return sVal;
                }
                catch (Exception ex1)
                {
                    // Reached from the constructor or Open. A "placed in a state by user" message
                    // shares the retryCount budget with the adapter retries above.
                    if (ex1.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                    {
                        if (retryCount < MDB_RETRY_COUNT)
                        {
                            System.Threading.Thread.Sleep(MDB_DELAY);
                            retryCount = retryCount + 1;
                            continue;
                        }
                        else
                        {
                            WriteLogFile("Excp(GetPatchName_MDB(DB)).. Ex -- " + ex1.Message.ToString(), 0, 1);
                        }
                    }
                    else if (ex1.Message.ToString().ToLower().Contains("system resource exceeded") || ex1.Message.ToString().ToLower().Contains("unspecified error") || ex1.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sTrans_DBError = ex1.Message.ToString();
                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                    }
                    WriteLogFile("Excp(GetPatchName_MDB()). Ex -- " + ex1.Message.ToString(), 0, 1);
                    WriteLogFile("GetPatchName_MDB() --> sConnString : " + MaskConnString(sConnString), 0, 1);
                    WriteLogFile("GetPatchName_MDB() --> query : " + strSQL, 0, 1);
                    if (strNpLog == "DB" || strNpLog == "DB-Trans")
                    {
                        swTransDB.Stop();
                        string sTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                        WriteLogFile("GetPatchName_MDB() => swTransDB : " + sTime, 0, 0);
                        WriteLogFile("GetPatchName_MDB() => End.", 0, 0);
                        WriteLogFile(" ", 0, 0);
                    }
                    // Returns whatever sVal held, normally empty, after logging the masked
                    // connection string and query.
                    return sVal;
                }
            }
        }

        /// <summary>
        /// Reads the same record as GetPatchName_MDB through GetData_SQL. It uses SQLServerName,
        /// SQLUserName, SQLPassword and the "RBBACKUP" database rather than a connection string
        /// passed in, and it does not retry. sExtension is not used.
        /// </summary>
        private string GetPatchName_SQL(int intSetNameID, string sFileName, string sExtension, long intCatalogID)
        {
            string sBasePName = "";
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling GetPatchName_SQL() => Begin.", 0, 0);
                swTransDB.Start();
            }
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling GetPatchName_SQL().", 0, 1);
            }
            string strSQL = "";
            try
            {
                // The file name is a Unicode N'' literal with single quotes doubled; the rest of
                // the filter matches the Access query.
                strSQL = "SELECT Top 1 [PatchName] FROM [Catalog] WHERE [Patch] = 2 AND SetNameID = " + intSetNameID + " AND [ID] <> " + intCatalogID + " AND [FileName] = N'" + sFileName.Replace("'", "''") + "' ORDER BY [ID] DESC ";
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("GetPatchName_SQL(). --> query : " + strSQL, 0, 1);
                }
                System.Data.DataTable myTable = new System.Data.DataTable();
                // The DataTable created on the line above is replaced by whatever GetData_SQL
                // returns, which may be null.
                myTable = GetData_SQL(strSQL, SQLServerName, SQLUserName, SQLPassword, "RBBACKUP", "Catalog");
                // A null table or no rows leaves the result empty, as does a DBNull PatchName via
                // Convert.ToString.
                if ((myTable != null) && (myTable.Rows.Count > 0))
                {
                    sBasePName = Convert.ToString(myTable.Rows[0]["PatchName"]);
                }
                try
                {
                    // If GetData_SQL returned null, this call throws and the catch below records
                    // only the three known messages. The already-read sBasePName is still
                    // returned.
                    myTable.Dispose();
                }
                catch (Exception ex)
                {
                    if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sTrans_DBError = ex.Message.ToString();
                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                    }
                }
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetPatchName_SQL() => swTransDB : " + sTime, 0, 0);
                    WriteLogFile("GetPatchName_SQL() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }
                // Returns the name found, or an empty string.
                return sBasePName;
            }
            catch (Exception ex1)
            {
                if (ex1.Message.ToString().ToLower().Contains("system resource exceeded") || ex1.Message.ToString().ToLower().Contains("unspecified error") || ex1.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sTrans_DBError = ex1.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                WriteLogFile("Excp(GetPatchName_SQL()). Ex -- " + ex1.Message.ToString(), 0, 1);
                WriteLogFile("GetPatchName_SQL(). --> query : " + strSQL, 0, 1);
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetPatchName_SQL() => swTransDB : " + sTime, 0, 0);
                    WriteLogFile("GetPatchName_SQL() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }
                // On any exception the method returns whatever had been read before the failure,
                // normally an empty string.
                return sBasePName;
            }

        }

        #endregion

        /// <summary>
        /// Deletes a file, then removes its folder when that folder has no files left. Each step
        /// has its own try, so a failed file delete still lets the folder check run, and every
        /// error is only logged.
        /// </summary>
        private void DelFileAndFolder(string strFile)
        {
            try
            {
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("Calling DelFileAndFolder().", 0, 1);
                    WriteLogFile("DelFileAndFolder(). --> strFile : " + strFile, 0, 1);
                }
                try
                {
                    // FileInfo.Delete on a read-only or in-use file throws, and the exception is
                    // logged by the inner catch.
                    System.IO.FileInfo pathFile = new System.IO.FileInfo(strFile);
                    if (pathFile.Exists)
                        pathFile.Delete();
                }
                catch (Exception ex)
                {
                    WriteLogFile("Excp(DelFileAndFolder()). File Ex : " + ex.Message.ToString(), 0, 1);
                }
                // GetFilePath returns an empty string on error. Passing that to DirectoryInfo
                // throws, and the exception is caught and logged as a folder error.
                string strPath = GetFilePath(strFile);
                try
                {
                    System.IO.DirectoryInfo pathFolder = new System.IO.DirectoryInfo(strPath);
                    if (pathFolder.Exists)
                    {
                        // GetFiles counts only files directly in the folder, not subfolders. A
                        // folder holding only subfolders passes this test, and Delete without the
                        // recursive flag then throws, so the error is logged and the folder stays.
                        if (pathFolder.GetFiles().Length == 0)
                        {
                            pathFolder.Delete();
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteLogFile("Excp(DelFileAndFolder()). Folder Ex : " + ex.Message.ToString(), 0, 1);
                }
            }
            catch (Exception ex)
            {
                WriteLogFile("Excp(DelFileAndFolder()). Ex -- " + ex.Message.ToString(), 0, 1);
            }
        }

        /// <summary>
        /// Returns the directory of strIn passed through AppendBS, or an empty string if FileInfo
        /// or DirectoryName throws, for example on an invalid path.
        /// </summary>
        private string GetFilePath(string strIn)
        {
            try
            {
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("Calling GetFilePath().", 0, 1);
                    WriteLogFile("GetFilePath(). --> Filepath : " + strIn, 0, 1);
                }
                string strOut;
                System.IO.FileInfo path = new System.IO.FileInfo(strIn);
                // For a file named like C:\data\a.txt, DirectoryName is C:\data, and that string
                // is handed to AppendBS.
                strOut = AppendBS(path.DirectoryName);
                return strOut;
            }
            catch (Exception ex)
            {
                WriteLogFile("Excp(GetFilePath()). Ex -- " + ex.Message.ToString(), 0, 1);
                return "";
            }
        }

        /// <summary>
        /// Hides the value of any Password or Pwd key in a connection string so the string can be
        /// written to logs. It is used by every logging call in this file that prints sConnString.
        /// </summary>
        private static string MaskConnString(string sConnString)
        {
            // Null and empty input are returned unchanged, which avoids passing null to
            // Regex.Replace.
            if (string.IsNullOrEmpty(sConnString))
                return sConnString;
            // The key keeps its own casing through $1, and everything up to the next semicolon
            // becomes five asterisks. Spaces before the equals sign are dropped, so "Pwd = x;"
            // becomes "Pwd=*****;". Because the pattern is not anchored, "Jet OLEDB:Database
            // Password=x" is masked too.
            return Regex.Replace(sConnString, @"(Password|Pwd)\s*=[^;]*", "$1=*****", RegexOptions.IgnoreCase);
        }

        #region "DBTemp update"

        /// <summary>
        /// Updates the Status text column of DBNames in the Access temp database and returns false
        /// only when the outer catch gives up. It does not check how many rows ExecuteNonQuery
        /// changed, so zero matches still returns true.
        /// </summary>
        private bool UpdateDBTemp_MDB(string sConnString, bool isCancel)
        {
            string query = "";
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling UpdateDBTemp_MDB().", 0, 1);
            }
            int retryCount = 0;
            int retryCount_Lock = 0;
            while (true)
            {
                try
                {
                    using (System.Data.OleDb.OleDbConnection con = new System.Data.OleDb.OleDbConnection(sConnString))
                    {
                        // isCancel picks which rows change and to which Status value; the values
                        // are stored as text, hence the quoted '4' and '5'.
                        if (isCancel)
                        {
                            // Cancel sets every row that is not already '4' to '5'.
                            query = "Update [DBNames] Set [Status] = '5' Where [Status] <> '4'";
                        }
                        else
                        {
                            // SR_TempDBName is treated as an empty string when null, and its
                            // single quotes are doubled. A name like O'Hara therefore becomes
                            // 'O''Hara'.
                            query = "Update [DBNames] Set [Status] = '4' Where [DBName] = '" + (SR_TempDBName ?? "").Replace("'", "''") + "'";
                        }
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("UpdateDBTemp_MDB() --> sConnString : " + MaskConnString(sConnString), 0, 1);
                            WriteLogFile("UpdateDBTemp_MDB() --> query : " + query, 0, 1);
                        }
                        // There is no stopwatch timing here, unlike the patch methods.
                        con.Open();
                        bool reconnect = false;
                        while (true)
                        {
                            // ExecuteNonQuery sits outside the inner try, so its exceptions go to
                            // the outer catch. There the "placed in a state by user" and "currently
                            // locked" messages are retried with a new connection.
                            using (System.Data.OleDb.OleDbCommand myCommand = new System.Data.OleDb.OleDbCommand(query, con))
                            {
                                myCommand.CommandTimeout = intCommandTimeOut;
                                myCommand.ExecuteNonQuery();
                                myCommand.Dispose();
                            }
                            try
                            {
                                // Close and Dispose sit in the inner try, so only their exceptions
                                // reach the inner catch; the break ends the loop after a clean
                                // close.
                                con.Close();
                                con.Dispose();
                                break;
                            }
                            catch (Exception ex)
                            {
                                if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                                {
                                    if (retryCount < MDB_RETRY_COUNT)
                                    {
                                        System.Threading.Thread.Sleep(MDB_DELAY);
                                        retryCount = retryCount + 1;
                                        reconnect = true;
                                        break;
                                    }
                                    else
                                    {
                                        WriteLogFile("Excp(UpdateDBTemp_MDB(DB)).. Ex -- " + ex.Message.ToString(), 0, 1);
                                    }
                                }
                                else if (ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                {
                                    if (retryCount_Lock < MDB_RETRY_COUNT)
                                    {
                                        System.Threading.Thread.Sleep(MDB_DELAY);
                                        retryCount_Lock = retryCount_Lock + 1;
                                        continue;
                                    }
                                    else
                                    {
                                        WriteLogFile("Excp(UpdateDBTemp_MDB(DB)).. Ex -- " + ex.Message.ToString(), 0, 1);
                                    }
                                }
                                else if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                {
                                    sTrans_DBError = ex.Message.ToString();
                                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                                }
                                WriteLogFile("Excp(UpdateDBTemp_MDB(con.Close)). Ex -- " + ex.Message.ToString(), 0, 1);
                                break;
                            }
                        }
                        if (reconnect)
                            continue;
                    }
                    // Reached after the update ran and the inner loop ended, including when a
                    // close error was only logged.
                    return true;
                }
                catch (Exception ex1)
                {
                    if (ex1.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                    {
                        if (retryCount < MDB_RETRY_COUNT)
                        {
                            System.Threading.Thread.Sleep(MDB_DELAY);
                            retryCount = retryCount + 1;
                            continue;
                        }
                        else
                        {
                            WriteLogFile("Excp(UpdateDBTemp_MDB(DB)).. Ex -- " + ex1.Message.ToString(), 0, 1);
                        }
                    }
                    else if (ex1.Message.ToString().ToLower().Contains("could not update; currently locked") && retryCount_Lock < MDB_RETRY_COUNT)
                    {
                        // Here the lock retry is guarded inside the condition itself. Once
                        // retryCount_Lock reaches MDB_RETRY_COUNT, a lock message falls to the
                        // next branch and is recorded in the session info.
                        System.Threading.Thread.Sleep(MDB_DELAY);
                        retryCount_Lock = retryCount_Lock + 1;
                        continue;
                    }
                    else if (ex1.Message.ToString().ToLower().Contains("system resource exceeded") || ex1.Message.ToString().ToLower().Contains("unspecified error") || ex1.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sTrans_DBError = ex1.Message.ToString();
                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                    }
                    WriteLogFile("Excp(UpdateDBTemp_MDB()). Ex -- " + ex1.Message.ToString(), 0, 1);
                    WriteLogFile("UpdateDBTemp_MDB() --> sConnString : " + MaskConnString(sConnString), 0, 1);
                    WriteLogFile("UpdateDBTemp_MDB() --> query : " + query, 0, 1);
                    // Any exception that is not retried makes the method return false after
                    // logging the masked connection string and query.
                    return false;
                }
            }
        }

        #endregion
      
        #region "Percentage, rate calculation & display"
        /// <summary>
        /// Returns the whole-number percentage of Current against Maximum, truncated toward zero.
        /// </summary>
        private static long GetPercentage(long Current, long Maximum)
        {
            long lngPercentage = 0;

            // A zero Maximum, or a Current above Maximum, returns 0 rather than dividing by zero
            // or going above 100.
            if (Current <= Maximum && Maximum != 0)
            {
                // Example: Current 1,234 and Maximum 5,000 give 0.2468 × 100 = 24.68, which is
                // truncated to 24.
                lngPercentage = Convert.ToInt64(Math.Truncate((Convert.ToDouble(Current) / Convert.ToDouble(Maximum)) * 100));
            }

            return lngPercentage;
        }

        /// <summary>
        /// Formats a bytes-per-second value with a unit suffix. Zero and negative rates give an
        /// empty string.
        /// </summary>
        private static string GetTransferRate(long TransferRate)
        {
            // Converting to decimal keeps the divisions and rounding below exact in base ten;
            // ToString then uses the current culture's decimal separator.
            decimal decRate = TransferRate;

            if (decRate > 0)
            {
                // The test is strictly greater than. Exactly 1,048,576 therefore falls to the
                // kilobyte branch and shows 1024, while 2,621,440 shows 2.5 MBps.
                if (decRate > 1048576)
                {
                    //megabytes per second
                    return Math.Round(decRate / 1048576, 1).ToString() + " MBps";
                }
                else if (decRate > 1000)
                {
                    //kilobytes per second
                    return Math.Round(decRate / 1024, 1).ToString() + " KBps";
                }
                else
                {
                    //bytes per second
                    return Math.Round(decRate, 2).ToString() + " Bps";
                }
            }
            else
            {
                // Callers receive an empty string, not "0 Bps", when the rate is not positive.
                return "";
            }
        }

        /// <summary>
        /// Removes this library's three handlers from ftpClnt. Each place that adds them calls this
        /// first, so a client that is used again holds each handler once.
        /// </summary>
        private void DetachFtpHandlers()
        {
            // Removing a delegate that is not attached has no effect, and a new delegate for the
            // same method and target matches the attached one. So this is harmless before the
            // first attach and still removes the existing handlers.
            ftpClnt.Progress -= new Dart.PowerTCP.Ftp.FtpProgressEventHandler(ftpClient_Progress);
            ftpClnt.Trace -= new Dart.PowerTCP.Ftp.SegmentEventHandler(ftpClnt_Trace);
            ftpClnt.ConnectedChanged -= new EventHandler(ftpClnt_ConnectedChanged);
        }

        /// <summary>
        /// Records bytes sent so far into FTPBytesTransferred for uploads other than the session
        /// info file. This happens only when bSplit is false.
        /// </summary>
        private void ftpClient_Progress(object sender, Dart.PowerTCP.Ftp.FtpProgressEventArgs e)
        {
            try
            {
                // Progress for the "%session$info.ini" file is ignored, so it never changes the
                // transfer count.
                if (e.FileName != "%session$info.ini")
                {
                    if (e.Status == Dart.PowerTCP.Ftp.FtpFileStatus.Uploaded)
                    {
                        // e.Position replaces the count rather than adding to it, so the field
                        // holds the position within the current file.
                        if (!bSplit)
                            FTPBytesTransferred = e.Position;
                    }
                    else if (e.Status == Dart.PowerTCP.Ftp.FtpFileStatus.Removed)
                    {

                    }
                }
            }
            catch (Exception)
            {
                // Any exception from reading the event data is swallowed so that progress
                // reporting cannot break the transfer.
                return;
            }
        }

        /// <summary>
        /// Appends FTP control traffic to a daily trace file when ST_EnableTrace is true. Each new
        /// segment is written with a SEND or RECV prefix, and the password of a PASS command is
        /// masked.
        /// </summary>
        private void ftpClnt_Trace(object sender, Dart.PowerTCP.Ftp.SegmentEventArgs e)
        {
            if (ST_EnableTrace == true)
            {
                // The name is "Trace" plus today's date as dd-MM-yyyy with the dashes removed,
                // giving eight digits in day, month, year order. All segments from one day go to
                // one file.
                System.IO.FileStream ftpStream = new System.IO.FileStream(AppendBS(ST_LOGFolder) + "Trace" + DateTime.Now.ToString("dd-MM-yyyy").Replace("-", "") + ".log", System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite);
                byte[] recv = Encoding.ASCII.GetBytes("RECV:");
                byte[] send = Encoding.ASCII.GetBytes("SEND: ");

                // OpenOrCreate starts at offset zero. Moving to the end makes each write append
                // instead of overwriting earlier entries.
                ftpStream.Position = ftpStream.Length;
                // Only the Count bytes starting at Offset belong to this segment, so the whole
                // buffer is not decoded.
                string sData = Encoding.UTF8.GetString(e.Segment.Buffer, e.Segment.Offset, e.Segment.Count);
                if (string.IsNullOrEmpty(sData))
                {
                }
                else
                {
                    // sBuffer holds the last segment written, and a segment equal to it is skipped
                    // whatever its direction. Only consecutive repeats are dropped.
                    if (sBuffer != sData)
                    {
                        if (e.Segment.Sent)
                            ftpStream.Write(send, 0, send.Length);
                        else
                            ftpStream.Write(recv, 0, recv.Length);

                        sBuffer = sData;
                        string sLogData = sData;
                        // Only sent segments beginning with "PASS " (any case) are replaced, so
                        // the password never reaches the trace file. sBuffer still holds the
                        // unmasked text for the repeat check.
                        if (e.Segment.Sent && sLogData.StartsWith("PASS ", StringComparison.OrdinalIgnoreCase))
                            sLogData = "PASS *****\r\n";
                        // Encoding.ASCII writes any non-ASCII character as '?', so the trace file
                        // may differ from the decoded UTF-8 text.
                        byte[] bData = Encoding.ASCII.GetBytes(sLogData);
                        ftpStream.Write(bData, 0, bData.Length);
                    }
                }
                // The stream is closed on every call that opened it, so the file is not kept open
                // between segments.
                ftpStream.Close();
            }
        }

        #endregion
        /// <summary>
        /// This handler has no body, so any ConnectedChanged subscription to it does nothing beyond
        /// the subscription itself.
        /// </summary>
        private void ftpClnt_ConnectedChanged(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Plain get and set over mlngFTPQueueLimit, with no range check; any int, including zero
        /// or negative, is stored as given.
        /// </summary>
        public int FTPQueueLimit
        {
            get
            {
                return mlngFTPQueueLimit;
            }
            set
            {
                mlngFTPQueueLimit = value;
            }
        }

        /// <summary>
        /// Plain get and set over sDBTempConnString with no check; null and empty values are stored
        /// as given.
        /// </summary>
        public string ST_DBTempConnString
        {
            get
            {
                return sDBTempConnString;
            }
            set
            {
                sDBTempConnString = value;
            }
        }
    }
}
