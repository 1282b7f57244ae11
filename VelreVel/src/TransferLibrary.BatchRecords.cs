/*
 * Fetches the records of one set that are ready for a batch, from either a SQL Server temp table
 * or an OleDb Catalog_Temp table, and marks the batch completed once the set has no records left
 * after prep. Each GetCatalogTempRecordsforBatch variant runs its select through a lower-level
 * query helper that returns a DataTable, or null on failure. When nothing comes back and
 * isPrepCompleted is set, it counts the set's remaining rows and, if the count is zero, calls the
 * matching UpdateDBTemp method and sets BatchStatus and TransCompleted. The helpers share the log
 * mode strNpLog, the stopwatch swTransDB, the error field sTrans_DBError and the connection-string
 * fields; passwords are masked before a connection string is logged.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.OleDb;
using Dart.PowerTCP.Ftp;
using Xceed.Compression;
using Xceed.Zip;

namespace VelreVel
{    
    public partial class TransferLibrary
    {
        #region ---------------- Added for Progressive Implementation of DB/Reports ----------------

        /// <summary>
        /// Returns the set's rows whose IsScan and IsPrep are both 1, ordered by ID, from the table
        /// named by SqlTempTableName. Returns null when the query fails, and an empty or null table
        /// when nothing is ready. In that case, once prep is complete, it may also mark the batch
        /// completed.
        /// </summary>
        private DataTable GetCatalogTempRecordsforBatch_TempSQL(string sConnString, int SetID)
        {
            // Log mode "DB" or "DB-Trans" writes begin and end lines with elapsed time; "True" or
            // "Trans" writes the trace lines. The two pairs are checked separately, so any other
            // value writes neither.
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling GetCatalogTempRecordsforBatch_TempSQL() => Begin.", 0, 0);
                swTransDB.Start();
            }
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling GetCatalogTempRecordsforBatch_TempSQL().", 0, 1);
            }
            
            // The new table is discarded at once; dtCatTemp stays null until the query returns,
            // and null is what the catch block hands back if building or running the query throws.
            DataTable dtCatTemp = new DataTable();
            dtCatTemp = null;
            string SelectQuery = "";
            try
            {
                // SetID is an int, so concatenating it cannot add quotes or SQL text; the table
                // name comes from the SqlTempTableName field and is wrapped in brackets.
                SelectQuery = "SELECT * FROM [" + SqlTempTableName + "] WHERE [IsScan] = 1 AND [IsPrep] = 1 AND [SetNameID] = " + SetID + " ORDER BY [ID]";
                dtCatTemp = getDataforBatch_TempSQL(SelectQuery, SqlTempTableName, sConnString);
                // Both a null result (query failure) and zero rows take the else branch, so the
                // completion check below runs in either case.
                if (dtCatTemp != null && dtCatTemp.Rows.Count > 0)
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("GetCatalogTempRecordsforBatch_TempSQL() --> dtCatTemp.Rows.Count - " + dtCatTemp.Rows.Count.ToString(), 0, 1);
                    }
                }
                else
                {
                    // Completion is considered only after prep has finished; before that, an empty
                    // result just means nothing is ready yet.
                    if (isPrepCompleted)
                    {
                        #region Do when ProcessStage = '4'.

                        string sbSQL = "";
                        // Counts every row of the set, prepared or not. Only when this is zero is
                        // the set finished, as opposed to having rows that are not yet scanned or
                        // prepped.
                        sbSQL = "SELECT Count(*) FROM [" + SqlTempTableName + "] Where SetNameID = " + SetID +"";
                        DataTable dtTemp = new DataTable();
                        dtTemp = GetData_TempSQL(sConnString, sbSQL, SqlTempTableName);
                        if (dtTemp != null && dtTemp.Rows.Count > 0)
                        {
                            // Count(*) comes back as the single cell of the first row; comparing
                            // its text to "0" means a count of 0 passes and 5 does not.
                            if (dtTemp.Rows[0].ItemArray[0].ToString() == "0")
                            {
                                // SQLBTempConnString must already hold a connection string here;
                                // GetData_SQL is one place that sets it, when it queries a
                                // database named rbbackup. The batch is flagged completed only if
                                // the update reports success.
                                if (UpdateDBTemp_SQL(SQLBTempConnString, false))
                                {
                                    BatchStatus = "Completed";
                                    TransCompleted = true;
                                }                                
                            }
                        }
                        // dtTemp is null when GetData_SQL_Temp returned nothing; the surrounding
                        // catch absorbs whatever Dispose throws, so the method still returns
                        // normally.
                        try
                        {
                            dtTemp.Dispose();
                        }
                        catch (Exception ex)
                        {
                            #region System Resource Check.
                            // Failures are sorted by lower-cased message text. Only these three
                            // phrases are recorded in sTrans_DBError and passed to
                            // WriteBackupErrorinSessioninfo; any other message is dropped here.
                            if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                sTrans_DBError = ex.Message.ToString();
                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                            #endregion
                        }

                        #endregion
                    }
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("GetCatalogTempRecordsforBatch() --> dtCatTemp.Rows.Count - 0", 0, 1);
                    }
                }
                // Stops the shared swTransDB stopwatch; Stopwatch.Start resumes without resetting,
                // so Elapsed includes any earlier time not cleared elsewhere.
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sElapsedTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogTempRecordsforBatch() => swTransDB : " + sElapsedTime, 0, 0);
                    WriteLogFile("GetCatalogTempRecordsforBatch() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }
                // The caller gets the table as returned by the helper, which may be null or empty;
                // the completion flags are reported only through BatchStatus and TransCompleted.
                return dtCatTemp;
            }
            catch (Exception ex)
            {
                #region System Resource Check Exception.
                // Same three-phrase check as above, applied to anything thrown while querying or
                // checking completion.
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                #endregion
                WriteLogFile("Excp(GetCatalogTempRecordsforBatch()). Ex -- " + ex.Message.ToString(), 0, 1);
                WriteLogFile("GetCatalogTempRecordsforBatch() --> sQuery : " + SelectQuery.ToString(), 0, 1);
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sElapsedTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogTempRecordsforBatch() => swTransDB : " + sElapsedTime, 0, 0);
                    WriteLogFile("GetCatalogTempRecordsforBatch() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }
                // Returns null if the select itself threw, or the fetched table if a later step
                // threw.
                return dtCatTemp;
            }
        }

        /// <summary>
        /// Returns the connection string with every password value replaced by asterisks, for use
        /// in log lines. For example "Server=a;uid=u;pwd=x" comes back with pwd set to "*****" and
        /// the other keys kept.
        /// </summary>
        private static string MaskConnectionStringForLog(string sConnString)
        {
            // A null or empty string has nothing to mask and is returned unchanged.
            if (string.IsNullOrEmpty(sConnString))
                return sConnString;
            try
            {
                DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
                builder.ConnectionString = sConnString;
                // The keys are copied into an ArrayList first, because assigning through the
                // builder while enumerating its own Keys collection would invalidate the
                // enumerator.
                foreach (string sKey in new ArrayList(builder.Keys))
                {
                    string sLowerKey = sKey.ToLower();
                    // Matches the key "pwd" exactly, or any key containing "password", in any
                    // letter case because the key is lower-cased first.
                    if (sLowerKey == "pwd" || sLowerKey.Contains("password"))
                        builder[sKey] = "*****";
                }
                return builder.ConnectionString;
            }
            catch (Exception)
            {
                // If the string cannot be parsed, a fixed placeholder is logged instead, so the
                // raw text with any password never reaches the log.
                return "(connection string hidden)";
            }
        }

        /// <summary>
        /// Runs sSQL against SQL Server and returns the first table filled, or null on any failure.
        /// It builds the connection string into the shared field gSQLConnectionString, so that
        /// field holds the last one used after each call.
        /// </summary>
        protected override DataTable GetData_SQL(string sSQL, string sServerName, string sUserName, string sPassword, string sDBName, string srcTableName)
        {
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling GetData_SQL() => Begin.", 0, 0);
                WriteLogFile("GetData_SQL() => sSQL : " + sSQL, 0, 0);
                swTransDB.Start();
            }
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling GetData_SQL().", 0, 1);
            }
            DataTable DataSetTemp = null;
            try
            {
                DataSet DataSet = new DataSet();
                SqlConnection sourceConnection = new SqlConnection();
                // Windows integrated security is the default; Conn_Timeout is appended as is to
                // both forms of the string.
                gSQLConnectionString = "Server=" + sServerName + ";Integrated security=SSPI;database=" + sDBName + Conn_Timeout;
                // SQL login is used only when both user name and password are non-empty; if either
                // is missing, the integrated-security string stays.
                if (!string.IsNullOrEmpty(sUserName) && !string.IsNullOrEmpty(sPassword))
                    gSQLConnectionString = "Server=" + sServerName + ";database=" + sDBName + ";uid=" + sUserName + ";pwd=" + sPassword + ";Trusted_Connection=False" + Conn_Timeout;

                // The name is compared in lower case, so "RBBackup" also matches. This is where
                // SQLBTempConnString gets the string that GetCatalogTempRecordsforBatch_TempSQL
                // later passes to UpdateDBTemp_SQL.
                if (sDBName.ToLower() == "rbbackup")
                {
                    if (IsSQLTempDatabase)
                        SQLBTempConnString = gSQLConnectionString;
                }

                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    // The password is masked before logging, though the query text sSQL is written
                    // as is.
                    WriteLogFile("GetData_SQL() --> gSQLConnectionString : " + MaskConnectionStringForLog(gSQLConnectionString), 0, 1);
                    WriteLogFile("GetData_SQL() --> sSQL : " + sSQL, 0, 1);
                }

                try
                {
                    sourceConnection.ConnectionString = gSQLConnectionString;
                    sourceConnection.Open();
                    SqlCommand WCommand = new SqlCommand(sSQL, sourceConnection);
                    WCommand.CommandTimeout = intCommandTimeOut;
                    SqlDataAdapter SqlAdapter = new SqlDataAdapter(WCommand);
                    // Fill creates a table named srcTableName in the new DataSet; this is the only
                    // table it holds, so Tables[0] below is that result.
                    SqlAdapter.Fill(DataSet, srcTableName);
                    WCommand.Dispose();
                    try
                    {
                        SqlAdapter.Dispose();
                        sourceConnection.Close();
                        sourceConnection.Dispose();
                    }
                    catch (Exception ex)
                    {
                        WriteLogFile("Excp(GetData_SQL(sqlAdapter)). Exx -- " + ex.Message.ToString(), 0, 1);
                    }

                    try
                    {
                        // If Fill returned no table, DataSetTemp stays null and the caller sees
                        // the same null as a failure.
                        if (DataSet != null && DataSet.Tables != null)
                        {
                            if (DataSet.Tables.Count > 0)
                            {
                                DataSetTemp = DataSet.Tables[0];
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLogFile("Excp(GetData_SQL(ds)). Ex -- " + ex.Message.ToString(), 0, 1);
                        DataSetTemp = null;
                    }
                }
                catch (Exception Ex)
                {
                    // On a failed open or fill only the connection is disposed here; DataSetTemp
                    // is still null, and the query and masked connection string are logged.
                    sourceConnection.Dispose();
                    WriteLogFile("Excp(GetData_SQL()). Ex. -- " + Ex.Message.ToString(), 0, 1);
                    WriteLogFile("GetData_SQL(). --> Query : " + sSQL.ToString(), 0, 1);
                    WriteLogFile("GetData_SQL(). --> Connectionstring : " + MaskConnectionStringForLog(gSQLConnectionString), 0, 1);
                }
                try
                {
                    // The returned DataTable was taken from this DataSet before it is disposed;
                    // errors from Dispose are ignored.
                    DataSet.Dispose();
                }
                catch (Exception)
                {
                }
            }
            catch (Exception Ex)
            {
                // The outer catch also covers failures while building the connection string, such
                // as a null sDBName reaching ToLower.
                DataSetTemp = null;                
                WriteLogFile("Excp(GetData_SQL()). Ex -- " + Ex.Message.ToString(), 0, 1);
                WriteLogFile("GetData_SQL(). --> Query : " + sSQL.ToString(), 0, 1);
                WriteLogFile("GetData_SQL(). --> Connectionstring : " + MaskConnectionStringForLog(gSQLConnectionString), 0, 1);
            }
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                swTransDB.Stop();
                string sElapsedTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                WriteLogFile("GetData_SQL() => swTransDB : " + sElapsedTime, 0, 0);
                WriteLogFile("GetData_SQL() => End.", 0, 0);
                WriteLogFile(" ", 0, 0);
            }
            return DataSetTemp;
        }

        /// <summary>
        /// Runs sQuery over OleDb and returns the first filled table, or null on failure. It
        /// retries two kinds of lock messages after a pause of MDB_DELAY, each up to
        /// MDB_RETRY_COUNT times.
        /// </summary>
        private DataTable getDataforBatch_OLDB(string sQuery, string tblName, string sConnString)
        {
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling getDataforBatch_OLDB() => Begin.", 0, 0);
                WriteLogFile("GetData_MDB() => sQuery : " + sQuery, 0, 0);
                swTransDB.Start();
            }
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling getDataforBatch_OLDB().", 0, 1);
            }
            DataTable DataSetTemp = null;
            // The DataSet is created once, before the retry labels, so every retry fills into the
            // same DataSet.
            DataSet CheckDataSet = new DataSet();
            // There are two separate counters. retryAttempt counts reopen retries for the "placed
            // in a state by user" message, whether it is raised by Open or by Fill.
            // DBBusyRetryAttempt counts same-connection retries for "currently locked".
            int retryAttempt = 0;
            int DBBusyRetryAttempt = 0;
        // Jumping back here with goto leaves the using block, which disposes the current
        // connection, and then opens a new one.
        retryCreateInstance:
            try
            {
                // The using block disposes the connection on every way out, including the goto
                // jumps out of it.
                using (OleDbConnection sourceConnection = new OleDbConnection(sConnString))
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("getDataforBatch_OLDB() --> sQuery : " + sQuery, 0, 1);
                        WriteLogFile("getDataforBatch_OLDB() --> sourceConnection : " + sourceConnection, 0, 1);
                        WriteLogFile("getDataforBatch_OLDB() --> sConnString : " + MaskConnectionStringForLog(sConnString), 0, 1);
                    }

                    OleDbCommand WCommand = null;
                    OleDbDataAdapter SqlAdapter = null;
                    sourceConnection.Open();                    
                    // Retries for a locked database come back here and keep the already open
                    // connection, building only a new command and adapter.
                    retrypoint:
                    try
                    {
                         WCommand = new OleDbCommand(sQuery, sourceConnection);
                         WCommand.CommandTimeout = intCommandTimeOut;
                        SqlAdapter = new OleDbDataAdapter(WCommand);
                        SqlAdapter.Fill(CheckDataSet, tblName);
                    }
                    catch (Exception ex)
                    {
                        // This message triggers a full reconnect. For example, with
                        // MDB_RETRY_COUNT at 3 that gives at most four Fill attempts, and after
                        // that it is only logged.
                        if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                        {
                            if (retryAttempt < MDB_RETRY_COUNT)
                            {
                                System.Threading.Thread.Sleep(MDB_DELAY);
                                retryAttempt = retryAttempt + 1;
                                // Any exception not matched below falls through after logging, and
                                // the method still returns whatever table exists.
                                goto retryCreateInstance;
                            }
                            else
                                WriteLogFile("Excp(getDataforBatch_OLDB(DB)). Ex -- " + ex.Message.ToString(), 0, 1);
                        }
                        else if (ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            // A locked database is retried on the same connection without
                            // reopening, up to MDB_RETRY_COUNT times, tracked apart from
                            // retryAttempt.
                            if (DBBusyRetryAttempt < MDB_RETRY_COUNT)
                            {
                                System.Threading.Thread.Sleep(MDB_DELAY);
                                DBBusyRetryAttempt++;
                                // After either counter runs out, the message is logged once and
                                // the code goes on to clean up with whatever CheckDataSet holds.
                                goto retrypoint;
                            }
                            else
                                WriteLogFile("Excp(getDataforBatch_OLDB(DB)). Ex -- " + ex.Message.ToString(), 0, 1);
                        }
                        else
                        {
                            #region System Resource Check.
                            // For messages that are not retried, the three-phrase check records a
                            // matching error in sTrans_DBError, and the query and masked
                            // connection string are always logged.
                            if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                sTrans_DBError = ex.Message.ToString();
                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                            #endregion
                            WriteLogFile("Excp(getDataforBatch_OLDB(adapter.Fill)). Ex -- " + ex.Message.ToString(), 0, 1);
                            WriteLogFile("getDataforBatch_OLDB() --> sQuery : " + sQuery, 0, 1);
                            WriteLogFile("getDataforBatch_OLDB() --> sConnString : " + MaskConnectionStringForLog(sConnString), 0, 1);
                        }
                    }
                    // Disposal runs after a successful fill and after a fill whose failure was
                    // logged; any error it throws is logged, not propagated.
                    try
                    {
                        SqlAdapter.Dispose();
                        WCommand.Dispose();
                        sourceConnection.Close();
                        sourceConnection.Dispose();
                    }
                    catch (Exception exx)
                    {
                        #region System Resource Check.
                        if (exx.Message.ToString().ToLower().Contains("system resource exceeded") || exx.Message.ToString().ToLower().Contains("unspecified error") || exx.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sTrans_DBError = exx.Message.ToString();
                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                        }
                        #endregion
                        WriteLogFile("Excp(getDataforBatch_OLDB(adapter.Dispose)). Ex -- " + exx.Message.ToString(), 0, 1);
                    }
                }
                try
                {                    
                    // A fill that failed leaves no table in CheckDataSet, so DataSetTemp stays
                    // null.
                    if (CheckDataSet != null && CheckDataSet.Tables != null)
                    {
                        if (CheckDataSet.Tables.Count > 0)
                        {
                            DataSetTemp = CheckDataSet.Tables[0];
                        }
                    }
                }
                catch (Exception exy)
                {
                    #region System Resource Check.
                    if (exy.Message.ToString().ToLower().Contains("system resource exceeded") || exy.Message.ToString().ToLower().Contains("unspecified error") || exy.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sTrans_DBError = exy.Message.ToString();
                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                    }
                    #endregion

                    WriteLogFile("Excp(getDataforBatch_OLDB(dsData)). Ex -- " + exy.Message.ToString(), 0, 1);
                    DataSetTemp = null;
                }                
                try
                {
                    // The returned DataTable has already been taken from CheckDataSet before the
                    // DataSet is disposed.
                    CheckDataSet.Dispose();
                }
                catch (Exception exl)
                {
                    #region System Resource Check.
                    if (exl.Message.ToString().ToLower().Contains("system resource exceeded") || exl.Message.ToString().ToLower().Contains("unspecified error") || exl.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sTrans_DBError = exl.Message.ToString();
                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                    }
                    #endregion
                }
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sElapsedTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("getDataforBatch_OLDB() => swTransDB : " + sElapsedTime, 0, 0);
                    WriteLogFile("getDataforBatch_OLDB() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }                
                return DataSetTemp;
            }
            catch (Exception ex)
            {
                // The outer catch handles failures outside the inner fill block, mainly Open. It
                // reconnects on the same message and shares the retryAttempt budget with the inner
                // catch.
                if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                {
                    if (retryAttempt < MDB_RETRY_COUNT)
                    {
                        System.Threading.Thread.Sleep(MDB_DELAY);
                        retryAttempt = retryAttempt + 1;
                        goto retryCreateInstance;
                    }
                    else
                        WriteLogFile("Excp(getDataforBatch_OLDB(DB)).. Ex -- " + ex.Message.ToString(), 0, 1);
                }
                else
                {
                    #region System Resource Check.
                    if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sTrans_DBError = ex.Message.ToString();
                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                    }
                    #endregion
                }
                // Any other error reaching here is logged, and null is returned unless a table had
                // already been assigned.
                WriteLogFile("Excp(getDataforBatch_OLDB()).. Ex -- " + ex.Message.ToString(), 0, 1);
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sElapsedTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("getDataforBatch_OLDB() => swTransDB : " + sElapsedTime, 0, 0);
                    WriteLogFile("getDataforBatch_OLDB() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }
                // If the reconnect budget was used up, the method ends here rather than retrying.
                return DataSetTemp;
            }
        }

        /// <summary>
        /// The OleDb counterpart of GetCatalogTempRecordsforBatch_TempSQL. It returns the set's
        /// Catalog_Temp rows at ProcessStage '4', ordered by ID, and can mark the batch completed
        /// through UpdateDBTemp_MDB.
        /// </summary>
        private DataTable GetCatalogTempRecordsforBatch(string sConnString, int SetID)
        {
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling GetCatalogTempRecordsforBatch() => Begin.", 0, 0);
                swTransDB.Start();
            }
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling GetCatalogTempRecordsforBatch().", 0, 1);
            }
            
            DataTable dtCatTemp = new DataTable();
            // As in the SQL variant, dtCatTemp stays null until the query returns, and the catch
            // block returns that null.
            dtCatTemp = null;
            string SelectQuery = "";
            try
            {
                // Rows are selected by ProcessStage '4' here, not by the IsScan/IsPrep flags used
                // by the SQL temp table.
                SelectQuery = "SELECT * FROM [Catalog_Temp] WHERE ProcessStage = '4' And [SetNameID] = " + SetID + " ORDER BY [ID]";
                dtCatTemp = getDataforBatch_OLDB(SelectQuery, "Catalog_Temp", sConnString);
                if (dtCatTemp != null && dtCatTemp.Rows.Count > 0)
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("GetCatalogTempRecordsforBatch() --> dtCatTemp.Rows.Count - " + dtCatTemp.Rows.Count.ToString(), 0, 1);
                    }
                }
                else
                {
                    // Only after prep has finished does an empty result start the completion
                    // check.
                    if (isPrepCompleted)
                    {
                        #region Do when ProcessStage = '4'.

                        string sbSQL = "";
                        // This count goes through GetData_MDB with SR_TempDBLocation and
                        // SR_TempDBName, not through the sConnString used for the select above.
                        sbSQL = "SELECT Count(*) FROM [Catalog_Temp] Where SetNameID = " + SetID + "";
                        DataTable dtTemp = new DataTable();
                        dtTemp = GetData_MDB(SR_TempDBLocation, SR_TempDBName, sbSQL, "Catalog_Temp");
                        if (dtTemp != null && dtTemp.Rows.Count > 0)
                        {
                            if (dtTemp.Rows[0].ItemArray[0].ToString() == "0")
                            {
                                // With IsReverseSplit set, an empty Catalog_Temp is not enough:
                                // the set must also have no rows in Catalog before the batch is
                                // completed.
                                if (IsReverseSplit)
                                {
                                    // The result table is still labelled "Catalog_Temp", but that
                                    // is only the DataSet table name; the count is taken from
                                    // Catalog.
                                    sbSQL = "SELECT Count(*) FROM [Catalog] Where SetNameID = " + SetID + "";
                                    DataTable dtTemp1 = new DataTable();
                                    dtTemp1 = GetData_MDB(SR_TempDBLocation, SR_TempDBName, sbSQL, "Catalog_Temp");
                                    if (dtTemp1 != null && dtTemp1.Rows.Count > 0)
                                    {
                                        if (dtTemp1.Rows[0].ItemArray[0].ToString() == "0")
                                        {
                                            if (UpdateDBTemp_MDB(ST_DBTempConnString, false))
                                            {
                                                BatchStatus = "Completed";
                                                TransCompleted = true;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Without reverse split, an empty Catalog_Temp for the set is
                                    // enough, and the batch is flagged completed only if
                                    // UpdateDBTemp_MDB reports success.
                                    if (UpdateDBTemp_MDB(ST_DBTempConnString, false))
                                    {
                                        BatchStatus = "Completed";
                                        TransCompleted = true;
                                    }
                                }
                            }
                        }
                        try
                        {
                            dtTemp.Dispose();
                        }
                        catch (Exception ex)
                        {
                            #region System Resource Check.
                            if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                sTrans_DBError = ex.Message.ToString();
                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                            #endregion
                        }

                        #endregion
                    }
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("GetCatalogTempRecordsforBatch() --> dtCatTemp.Rows.Count - 0", 0, 1);
                    }
                }
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sElapsedTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogTempRecordsforBatch() => swTransDB : " + sElapsedTime, 0, 0);
                    WriteLogFile("GetCatalogTempRecordsforBatch() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }
                // Returns the selected table, which may be null or empty; whether the batch
                // completed is carried by BatchStatus and TransCompleted.
                return dtCatTemp;
            }
            catch (Exception ex)
            {
                #region System Resource Check Exception.
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                #endregion
                WriteLogFile("Excp(GetCatalogTempRecordsforBatch()). Ex -- " + ex.Message.ToString(), 0, 1);
                WriteLogFile("GetCatalogTempRecordsforBatch() --> sQuery : " + SelectQuery.ToString(), 0, 1);
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sElapsedTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogTempRecordsforBatch() => swTransDB : " + sElapsedTime, 0, 0);
                    WriteLogFile("GetCatalogTempRecordsforBatch() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }
                return dtCatTemp;
            }
        }



        #endregion
        //--------------- End Region ---------------//
    }
}
