/*
 * Removes one catalogue temp-table row after a server transfer, or for the older client flow marks
 * it as ProcessStage 5. When asked, it first deletes that catalogue's rows from the Split table.
 * IsSQLTempDatabase picks SqlClient or OleDb; the queries run under lock(this) and are logged by
 * WriteLogFile according to the strNpLog mode. Shared instance state is touched along the way:
 * sTransferProgress holds a localized caption while the work runs, bTransferwithOldClient is set
 * for the older flow, and sTrans_DBError with WriteBackupErrorinSessioninfo records selected
 * database errors. On the OleDb path, lock and state-by-user errors are retried after MDB_DELAY
 * pauses, either in place or by jumping back to L1 to redo the whole body. The method returns
 * false only when an exception reaches the outer catch.
 */
using System;
using System.Data.OleDb;
using System.Threading;

namespace VelreVel
{
    public partial class SessionTransferLibrary
    {
        /// <summary>
        /// intFileID is the temp-table row ID. bRetryInte true deletes that row, false only sets
        /// its ProcessStage to '5'. bSplit with a positive catID adds a Split-table delete before
        /// the main query, and only on the delete path. The method returns true when the body runs
        /// to the end and false from the outer catch.
        /// </summary>
        private bool ClearCatalogTempforServerTransfer_MDB(string sConnString, int intFileID, bool bRetryInte, bool bSplit = false, long catID = 0)
        {
            // In the DB timing modes the stopwatch is started here, before label L1, so retries
            // that jump back to L1 do not start it again.
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling ClearCatalogTempforServerTransfer_MDB(" + intFileID.ToString() + ") => Begin.", 0, 0, 0, "");
                swTransDB.Start();
            }

            // The True and Trans modes get a single call line, while the DB modes above get Begin
            // and End lines with timing instead.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling ClearCatalogTempforServerTransfer_MDB(" + intFileID.ToString() + ").", 0, 1, 0, "");
            }

            // These are declared before L1, so a goto back to the label keeps their values: the
            // query text for the outer catch's log and the retry counters for the whole call.
            string sqry = "";
            string sqrySplit = "";
            // iretrycount counts restarts from L1, and iSplitretrycount counts in-place retries of
            // a locked command. The Split delete and the main query share iSplitretrycount, so
            // retries spent on one leave fewer for the other.
            int iretrycount = 0;
            int iSplitretrycount = 0;

        // Retry target for the state-by-user error. Jumping here leaves any using block, which
        // disposes its connection. It then reruns the whole body, including the optional Split
        // delete and the culture lookup.
        L1:
            try
            {
                // The true branch uses SqlClient against the table named by SqlTempTableName; the
                // else branch uses OleDb against the fixed Catalog_Temp table.
                if (IsSQLTempDatabase == true)
                {
                    using (System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(sConnString))
                    {
                        // True deletes the row, with an optional Split cleanup first. False keeps
                        // the row and only moves it to ProcessStage 5.
                        if (bRetryInte == true)
                        {
                            if (bSplit == true)
                            {
                                // With a catID of 0 or less the Split delete is skipped even when
                                // bSplit is true. catID is a long and is appended as a plain
                                // number; for example, 42 gives Delete from [Split] Where [CatID]
                                // = 42.
                                if (catID > 0)
                                {
                                    sqrySplit = "Delete from [Split] Where [CatID] = " + catID;
                                    // This connection is opened for the Split delete, closed
                                    // below, and opened again later for the main query.
                                    conn.Open();
                                    try
                                    {
                                        using (System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(sqrySplit, conn))
                                        {
                                            // Only the timeout setting, the execution and the
                                            // result logging run under lock(this). Opening and
                                            // closing the connection happen outside the lock.
                                            lock (this)
                                            {
                                                cmd.CommandTimeout = intCommandTimeOut;
                                                // iReturn is the affected row count and is only
                                                // logged, so deleting 0 rows is not treated as an
                                                // error.
                                                int iReturn = cmd.ExecuteNonQuery();

                                                if (strNpLog == "True" || strNpLog == "Trans")
                                                {
                                                    WriteLogFile("ClearSplitTempforServerTransfer_MDB(" + intFileID.ToString() + ") --> query Results: iReturn : " + iReturn, 0, 1, 0, "");
                                                }
                                            }
                                            cmd.Dispose();
                                        }
                                    }
                                    catch (Exception ex)
                                    {

                                        // This branch has no retry. Only these three message texts
                                        // are recorded as the session's backup error, but every
                                        // error is logged and swallowed, so the method goes on to
                                        // the main query.
                                        if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                        {
                                            sTrans_DBError = ex.Message.ToString();
                                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                                        }
                                        WriteLogFile("Excp(ClearSplitTempforServerTransfer_MDB(ExecuteNonQuery)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                                    }
                                    //Close the DB - Connection
                                    try
                                    {
                                        // Closing here ends the Split step; the main query below
                                        // reuses the same connection object.
                                        conn.Close();
                                        conn.Dispose();
                                        // The original connection string is assigned to this
                                        // object again after Dispose, so the conn.Open for the
                                        // main query below has it set.
                                        conn.ConnectionString = sConnString;
                                    }
                                    catch (Exception ex)
                                    {

                                        if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                        {
                                            sTrans_DBError = ex.Message.ToString();
                                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                                        }
                                        WriteLogFile("Excp(ClearSplitTempforServerTransfer_MDB(con.Close)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");

                                    }
                                }
                            }



                            //Query String
                            sqry = "Delete from [" + (SqlTempTableName ?? "").Replace("]", "]]") + "] Where [ID] = " + intFileID;
                            //Process Bar
                            ini_Culture = new INIFile(sCulturePath);
                            // Falls back to the English caption when the INI object has no path or
                            // sCulturePath is empty. Otherwise only cultures other than English US
                            // read sTransferProgress1 from section frmZalroVel, with the English
                            // text as the default when the key is missing.
                            if (ini_Culture.path == null || string.IsNullOrEmpty(sCulturePath))
                                sTransferProgress = "Catalogue update...";
                            else
                            {
                                if (sCulture != "English US")
                                    sTransferProgress = ini_Culture.IniReadValue("frmZalroVel", "sTransferProgress1", "Catalogue update...");
                                else
                                    sTransferProgress = "Catalogue update...";
                            }
                        }
                        //In case if the catalog Transfer done by using the old RBTransfer.exe wthout Multiple Catalog Image replacement
                        else
                        {
                            // Records for later code that this transfer follows the older client
                            // flow, where the row is kept and marked instead of deleted.
                            bTransferwithOldClient = true;
                            bTransferwithOldClient = true;
                            // As in the delete query above, the SqlTempTableName value is wrapped
                            // in brackets with each ] doubled, so it stays one identifier; for
                            // example, Cat]Tmp becomes [Cat]]Tmp]. A null name gives []. intFileID
                            // is appended as its decimal text.
                            sqry = "Update  [" + (SqlTempTableName ?? "").Replace("]", "]]") + "] Set [ProcessStage] = '5' Where [ID] = " + intFileID.ToString();
                        }

                        // In the True and Trans modes, the full connection string and query are
                        // logged before execution.
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("ClearCatalogTempforServerTransfer_MDB(" + intFileID.ToString() + ") --> sConnString : " + sConnString, 0, 1, 0, "");
                            WriteLogFile("ClearCatalogTempforServerTransfer_MDB(" + intFileID.ToString() + ") --> query : " + sqry, 0, 1, 0, "");
                            WriteLogFile("ClearCatalogTempforServerTransfer_MDB(" + intFileID.ToString() + ") --> intFileID : " + intFileID.ToString(), 0, 1, 0, "");
                        }

                        //Execute the query to delete the Catalog_Temp record based on the id.
                        conn.Open();
                        // Execution errors here are logged and not rethrown, so a failed delete or
                        // update still leads to a true return.
                        try
                        {
                            using (System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(sqry, conn))
                            {
                                lock (this)
                                {
                                    cmd.CommandTimeout = intCommandTimeOut;
                                    int iReturn = cmd.ExecuteNonQuery();

                                    if (strNpLog == "True" || strNpLog == "Trans")
                                    {
                                        WriteLogFile("ClearCatalogTempforServerTransfer_MDB() --> query Results: iReturn : " + iReturn, 0, 1, 0, "");
                                    }
                                }
                                cmd.Dispose();
                            }
                        }
                        catch (Exception ex)
                        {

                            // Same recording rule as for the Split delete, and again with no retry
                            // on the SqlClient path.
                            if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                sTrans_DBError = ex.Message.ToString();
                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                            WriteLogFile("Excp(ClearCatalogTempforServerTransfer_MDB(ExecuteNonQuery)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                        }
                        //Close the DB - Connection
                        try
                        {
                            // The using block would dispose the connection as well. Closing
                            // explicitly inside this try keeps a close error in the local catch,
                            // so it cannot reach the outer catch and turn the result to false.
                            conn.Close();
                            conn.Dispose();
                        }
                        catch (Exception ex)
                        {

                            if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                sTrans_DBError = ex.Message.ToString();
                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                            WriteLogFile("Excp(ClearCatalogTempforServerTransfer_MDB(con.Close)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");

                        }

                    }
                }
                else
                {
                    // Same steps as the SqlClient branch, but each command runs in a retry loop,
                    // and the main query binds intFileID as a positional parameter.
                    using (OleDbConnection conn = new OleDbConnection(sConnString))
                    {
                        if (bRetryInte == true)
                        {
                            if (bSplit == true)
                            {
                                if (catID > 0)
                                {
                                    sqrySplit = "Delete from [Split] Where [CatID] = " + catID;
                                    // Opened once before the loop. A continue retries on this open
                                    // connection, while goto L1 disposes it through the using
                                    // block and starts over.
                                    conn.Open();
                                    // The below While loop is to retry the execution if the database is currently locked by an different user.
                                    while (true)
                                    {
                                        // Each pass builds a new command. Success breaks out of
                                        // the loop, and only a lock error within its budget
                                        // continues it.
                                        try
                                        {
                                            using (OleDbCommand cmd = new OleDbCommand(sqrySplit, conn))
                                            {
                                                lock (this)
                                                {
                                                    cmd.CommandTimeout = intCommandTimeOut;
                                                    int iReturn = cmd.ExecuteNonQuery();

                                                    if (strNpLog == "True" || strNpLog == "Trans")
                                                    {
                                                        WriteLogFile("ClearSplitTempforServerTransfer_MDB(" + intFileID.ToString() + ") --> query Results: iReturn : " + iReturn, 0, 1, 0, "");
                                                    }
                                                }
                                                cmd.Dispose();
                                            }
                                            break;
                                        }
                                        catch (Exception ex)
                                        {
                                            // On a state-by-user error, while iretrycount is below
                                            // MDB_RETRY_COUNT, the method sleeps for MDB_DELAY and
                                            // restarts from L1. For example, with a count of 3,
                                            // the fourth such error in this call is logged here
                                            // and then falls through to the log and break below.
                                            if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                                            {
                                                if (iretrycount < MDB_RETRY_COUNT)
                                                {
                                                    Thread.Sleep(MDB_DELAY);
                                                    iretrycount += 1;
                                                    goto L1;
                                                }
                                                else
                                                    WriteLogFile("Excp(ClearSplitTempforServerTransfer_MDB(DB)).. Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                                            }

                                            else if (ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                            {
                                                // On a lock error, the same command is retried in
                                                // place after MDB_DELAY until iSplitretrycount
                                                // reaches MDB_RETRY_COUNT. After that the error is
                                                // logged and falls through to the break.
                                                if (iSplitretrycount < MDB_RETRY_COUNT)
                                                {
                                                    Thread.Sleep(MDB_DELAY);
                                                    iSplitretrycount += 1;
                                                    continue;
                                                }
                                                else
                                                    WriteLogFile("Excp(ClearSplitTempforServerTransfer_MDB(DB)).. Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                                            }
                                            else if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                            {
                                                // These messages are stored in sTrans_DBError and
                                                // written to the session info before the general log
                                                // line.
                                                sTrans_DBError = ex.Message.ToString();
                                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                                            }

                                            WriteLogFile("Excp(ClearSplitTempforServerTransfer_MDB(ExecuteNonQuery)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                                            // Any error that is not retried ends the loop, and the
                                            // method goes on to close the connection and run the
                                            // main query.
                                            break;
                                        }
                                    }
                                    //Close the DB - Connection
                                    try
                                    {
                                        conn.Close();
                                        conn.Dispose();
                                        // Reassigned as in the SqlClient branch, so the main query
                                        // can open this connection object again.
                                        conn.ConnectionString = sConnString;
                                    }
                                    catch (Exception ex)
                                    {

                                        if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                        {
                                            sTrans_DBError = ex.Message.ToString();
                                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                                        }
                                        WriteLogFile("Excp(ClearSplitTempforServerTransfer_MDB(con.Close)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");

                                    }
                                }
                            }



                            //Query String
                            sqry = "Delete from [Catalog_Temp] Where [ID] = ?";
                            //Process Bar
                            ini_Culture = new INIFile(sCulturePath);
                            // Same caption selection as in the SqlClient branch.
                            if (ini_Culture.path == null || string.IsNullOrEmpty(sCulturePath))
                                sTransferProgress = "Catalogue update...";
                            else
                            {
                                if (sCulture != "English US")
                                    sTransferProgress = ini_Culture.IniReadValue("frmZalroVel", "sTransferProgress1", "Catalogue update...");
                                else
                                    sTransferProgress = "Catalogue update...";
                            }
                        }
                        //In case if the catalog Transfer done by using the old RBTransfer.exe wthout Multiple Catalog Image replacement
                        else
                        {
                            // In the older client flow, the flag is set and the row is marked
                            // ProcessStage 5 rather than deleted.
                            bTransferwithOldClient = true;
                            // The table name is fixed here, and the ID is bound to the ? parameter
                            // below.
                            sqry = "Update [Catalog_Temp] Set [ProcessStage] = '5' Where [ID] = ?";
                        }

                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("ClearCatalogTempforServerTransfer_MDB(" + intFileID.ToString() + ") --> sConnString : " + sConnString, 0, 1, 0, "");
                            WriteLogFile("ClearCatalogTempforServerTransfer_MDB(" + intFileID.ToString() + ") --> query : " + sqry, 0, 1, 0, "");
                            WriteLogFile("ClearCatalogTempforServerTransfer_MDB(" + intFileID.ToString() + ") --> intFileID : " + intFileID.ToString(), 0, 1, 0, "");
                        }

                        //Execute the query to delete the Catalog_Temp record based on the id.
                        conn.Open();
                        // The below While loop is to retry the execution if the database is currently locked by an different user.

                        while (true)
                        {
                            // Same retry scheme as the Split delete. iSplitretrycount is not
                            // reset, so in-place retries already used there count against this
                            // query.
                            try
                            {
                                using (OleDbCommand cmd = new OleDbCommand(sqry, conn))
                                {
                                    // OleDb binds ? placeholders by position, so the name given
                                    // here is only a label. This one parameter fills the single ?
                                    // in either query.
                                    cmd.Parameters.AddWithValue("?", Convert.ToInt32(intFileID));

                                    // As for the Split delete, only the timeout, execution and
                                    // logging are held under the instance lock.
                                    lock (this)
                                    {
                                        cmd.CommandTimeout = intCommandTimeOut;
                                        int iReturn = cmd.ExecuteNonQuery();

                                        if (strNpLog == "True" || strNpLog == "Trans")
                                        {
                                            WriteLogFile("ClearCatalogTempforServerTransfer_MDB() --> query Results: iReturn : " + iReturn, 0, 1, 0, "");
                                        }
                                    }
                                    cmd.Dispose();
                                }
                                break;
                            }
                            catch (Exception ex)
                            {
                                // A state-by-user error here also jumps to L1, which reruns the
                                // Split delete before this query is tried again.
                                if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                                {
                                    if (iretrycount < MDB_RETRY_COUNT)
                                    {
                                        Thread.Sleep(MDB_DELAY);
                                        iretrycount += 1;
                                        goto L1;
                                    }
                                    else
                                        WriteLogFile("Excp(ClearSplitTempforServerTransfer_MDB(DB)).. Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                                }

                                else if (ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                {
                                    if (iSplitretrycount < MDB_RETRY_COUNT)
                                    {
                                        Thread.Sleep(MDB_DELAY);
                                        iSplitretrycount += 1;
                                        // The continue reuses the still-open connection and builds
                                        // a fresh command with its parameter.
                                        continue;
                                    }
                                    else
                                        WriteLogFile("Excp(ClearSplitTempforServerTransfer_MDB(DB)).. Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                                }
                                else if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                {
                                    sTrans_DBError = ex.Message.ToString();
                                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                                }

                                WriteLogFile("Excp(ClearCatalogTempforServerTransfer_MDB(ExecuteNonQuery)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                                // After an error that is not retried, the loop ends and the method
                                // still returns true.
                                break;
                            }
                        }
                        //Close the DB - Connection
                        try
                        {
                            // As above, the close is guarded locally so a close error does not
                            // make the call return false.
                            conn.Close();
                            conn.Dispose();
                        }
                        catch (Exception ex)
                        {

                            if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                sTrans_DBError = ex.Message.ToString();
                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                            WriteLogFile("Excp(ClearCatalogTempforServerTransfer_MDB(con.Close)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");

                        }

                    }
                }

                // Reached only when the body runs to the end; the progress caption is cleared so
                // it does not linger after the call.
                sTransferProgress = "";

                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    // Stops the stopwatch started before L1 and logs its elapsed time, formatted
                    // by FormattedTimeFromMilliSecond, followed by an End line and a blank
                    // separator.
                    swTransDB.Stop();
                    var format = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("ClearCatalogTempforServerTransfer_MDB(" + intFileID.ToString() + ") => swTransDB : " + format, 0, 0, 0, "");
                    WriteLogFile("ClearCatalogTempforServerTransfer_MDB(" + intFileID.ToString() + ") => End.", 0, 0, 0, "");
                    WriteLogFile(" ", 0, 0, 0, "");
                }
                // True means the body finished, not that any row was actually deleted or updated.
                bool bReturned = true;
                return bReturned;
            }
            catch (System.Exception ex)
            {
                // This catch gets errors thrown outside the per-command catches, such as from
                // conn.Open or the INI lookup. Only the state-by-user message is retried here, and
                // it uses the same iretrycount budget as the inner catches.
                if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                {
                    if (iretrycount < MDB_RETRY_COUNT)
                    {
                        Thread.Sleep(MDB_DELAY);
                        iretrycount += 1;
                        // Jumping from the catch back to L1 restarts the whole body. The counters,
                        // sqry and the running stopwatch carry over.
                        goto L1;
                    }
                    else
                        WriteLogFile("Excp(ClearSplitTempforServerTransfer_MDB(DB)).. Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                }
                else if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    // On the OleDb path, these messages are recorded for the session the same way
                    // as in the inner catches.
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }

                // Logs the error with the connection string and the query text built so far, which
                // is still empty if the failure came before any query was assigned.
                WriteLogFile("Excp(ClearCatalogTempforServerTransfer_MDB()). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                WriteLogFile("ClearCatalogTempforServerTransfer_MDB() --> sConnString : " + sConnString, 0, 1, 0, "");
                WriteLogFile("ClearCatalogTempforServerTransfer_MDB() --> query : " + sqry, 0, 1, 0, "");

                // The caption is cleared on the failure path too, and the timing block below
                // mirrors the success path.
                sTransferProgress = "";

                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    var format = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("ClearCatalogTempforServerTransfer_MDB(" + intFileID.ToString() + ") => swTransDB : " + format, 0, 0, 0, "");
                    WriteLogFile("ClearCatalogTempforServerTransfer_MDB(" + intFileID.ToString() + ") => End.", 0, 0, 0, "");
                    WriteLogFile(" ", 0, 0, 0, "");
                }
                // This is the only place the method returns false.
                bool bReturned = false;
                return bReturned;
            }
        }
    }
}
