/*
 * Reads batch rows from an OLE DB database, retrying on two lock-related error messages, and
 * decides whether a set of catalog records has finished processing. GetCatalogTempRecordsforBatch
 * builds a query for one set's stage-4 Catalog_Temp rows and passes it to getDataforBatch_OLDB,
 * which opens the connection, fills a DataSet and returns its first table, or null. If no rows
 * come back after preparation is complete, the batch method counts the set's remaining rows
 * through GetData_MDB. When the set is empty, it calls UpdateDBTemp_MDB and marks the batch
 * completed through the shared BatchStatus and TransCompleted fields. Both methods use the
 * strNpLog logging switch, the swTransDB stopwatch and the sTrans_DBError field.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Threading;

namespace VelreVel
{
    public partial class SessionTransferLibrary
    {
        /// <summary>
        /// Runs sQuery against sConnString and returns the first filled table, or null if the fill
        /// failed or produced no tables; errors are logged rather than thrown.
        /// </summary>
        private DataTable getDataforBatch_OLDB(string sQuery, string tblName, string sConnString)
        {
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling getDataforBatch_OLDB() => Begin.");
                WriteLogFile("GetData_MDB() => sQuery : " + sQuery);
                // The stopwatch starts before the RETRY label, so the elapsed time logged at the
                // end includes every retry and its MDB_DELAY sleep.
                swTransDB.Start();
            }

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling getDataforBatch_OLDB().", 0, 1);
            }

            // dsData and both attempt counters are declared above RETRY, so they keep their values
            // across reconnects and their limits apply to the whole call.
            DataTable dtDetailsData = null;
            DataSet dsData = new DataSet();
            // dr_Attempt counts full reconnects (goto RETRY) and no_Attempt counts in-place
            // re-runs on a lock. Each is capped at MDB_RETRY_COUNT, so with a count of 3 a call
            // can sleep up to 6 times.
            int dr_Attempt = 0;
            int no_Attempt = 0;

        // Jumping back here leaves the using block, so the old connection is disposed and a new
        // one is opened for the next attempt.
        RETRY:
            try
            {
                using (OleDbConnection sourceConnection = new OleDbConnection(sConnString))
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("getDataforBatch_OLDB() --> sQuery : " + sQuery, 0, 1);
                        WriteLogFile("getDataforBatch_OLDB() --> sourceConnection : " + sourceConnection, 0, 1);
                        WriteLogFile("getDataforBatch_OLDB() --> sConnString : " + sConnString, 0, 1);
                    }

                    OleDbCommand cmdSourceSelect = null;
                    OleDbDataAdapter sourceAdapter = null;

                    // A failure to open, for example because the database is held in an exclusive
                    // state, is handled by the outer catch, which can also jump to RETRY.
                    sourceConnection.Open();
                    while (true)
                    {
                        try
                        {
                            // A fresh command and adapter are built on each pass of the loop, so a
                            // lock retry re-runs the query on the connection that is already open.
                            cmdSourceSelect = new OleDbCommand(sQuery, sourceConnection);
                            cmdSourceSelect.CommandTimeout = intCommandTimeOut;
                            sourceAdapter = new OleDbDataAdapter(cmdSourceSelect);
                            sourceAdapter.Fill(dsData, tblName);
                            break;
                        }
                        catch (Exception oleEx)
                        {
                            // The error is classified by its lowercased message text, so these
                            // checks depend on the provider's wording.
                            if (oleEx.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                            {
                                if (dr_Attempt < MDB_RETRY_COUNT)
                                {
                                    System.Threading.Thread.Sleep(MDB_DELAY);
                                    dr_Attempt++;
                                    // Reconnect case: the database is held in a state by another
                                    // user, so after a delay the connection itself is reopened.
                                    goto RETRY;
                                }
                                else
                                {
                                    WriteLogFile("Excp(getDataforBatch_OLDB(DB)). Ex -- " + oleEx.Message.ToString(), 0, 1);
                                }
                            }

                            else if (oleEx.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                // Lock case: the connection stays open and only the command is
                                // retried after MDB_DELAY.
                                if (no_Attempt < MDB_RETRY_COUNT)
                                {
                                    System.Threading.Thread.Sleep(MDB_DELAY);
                                    no_Attempt++;
                                    continue;
                                }
                                else
                                {
                                    WriteLogFile("Excp(getDataforBatch_OLDB(DB)). Ex -- " + oleEx.Message.ToString(), 0, 1);
                                }

                            }

                            else
                            {
                                // Only resource-exceeded and unspecified errors are recorded in
                                // sTrans_DBError and passed to WriteBackupErrorinSessioninfo;
                                // every other error is only logged.
                                if (oleEx.Message.ToString().ToLower().Contains("system resource exceeded") || oleEx.Message.ToString().ToLower().Contains("unspecified error") || oleEx.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                {
                                    sTrans_DBError = oleEx.Message.ToString();
                                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                                }

                                WriteLogFile("Excp(getDataforBatch_OLDB(adapter.Fill)). Ex -- " + oleEx.Message.ToString(), 0, 1); WriteLogFile("getDataforBatch_OLDB() --> sQuery : " + sQuery, 0, 1);
                                WriteLogFile("getDataforBatch_OLDB() --> sConnString : " + sConnString, 0, 1);
                            }
                            // Reached after a non-retryable error or after either retry limit is
                            // used up; the loop ends and the method goes on with whatever dsData
                            // holds.
                            break;
                        }
                    }

                    try     // MDB.mdb could be busy... Adding this try-catch
                    {
                        sourceAdapter.Dispose();
                        cmdSourceSelect.Dispose();

                        sourceConnection.Close();
                        sourceConnection.Dispose();
                    }
                    catch (Exception oleEx)
                    {
                        if (oleEx.Message.ToString().ToLower().Contains("system resource exceeded") || oleEx.Message.ToString().ToLower().Contains("unspecified error") || oleEx.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sTrans_DBError = oleEx.Message.ToString();
                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                        }

                        WriteLogFile("Excp(getDataforBatch_OLDB(adapter.Dispose)). Ex -- " + oleEx.Message.ToString(), 0, 1);
                    }
                }

                try
                {
                    // If Fill never succeeded, dsData may have no tables, and dtDetailsData stays
                    // null.
                    if (dsData != null && dsData.Tables != null)
                    {
                        if (dsData.Tables.Count > 0)
                        {
                            dtDetailsData = dsData.Tables[0];
                        }
                    }
                }
                catch (Exception oleEx)
                {
                    if (oleEx.Message.ToString().ToLower().Contains("system resource exceeded") || oleEx.Message.ToString().ToLower().Contains("unspecified error") || oleEx.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sTrans_DBError = oleEx.Message.ToString();
                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                    }

                    WriteLogFile("Excp(getDataforBatch_OLDB(dsData)). Ex -- " + oleEx.Message.ToString(), 0, 1);
                    dtDetailsData = null;
                }

                // Disposal errors are swallowed here; only the three database messages are
                // recorded in sTrans_DBError, and nothing is logged.
                try { if (dsData != null) dsData.Dispose(); }
                catch (Exception oleEx)
                {
                    if (oleEx.Message.ToString().ToLower().Contains("system resource exceeded") || oleEx.Message.ToString().ToLower().Contains("unspecified error") || oleEx.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sTrans_DBError = oleEx.Message.ToString();
                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                    }
                }

                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string timeTransDB = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("getDataforBatch_OLDB() => swTransDB : " + timeTransDB);
                    WriteLogFile("getDataforBatch_OLDB() => End.");
                    WriteLogFile(" ");
                }
            }
            catch (Exception olEx)
            {
                // The outer catch also shares dr_Attempt with the inner one, so reconnects
                // triggered from either place count toward the same MDB_RETRY_COUNT limit.
                if (olEx.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                {
                    if (dr_Attempt < MDB_RETRY_COUNT)
                    {
                        System.Threading.Thread.Sleep(MDB_DELAY);
                        dr_Attempt++;
                        goto RETRY;
                    }
                    else
                    {
                        WriteLogFile("Excp(getDataforBatch_OLDB(DB)).. Ex -- " + olEx.Message.ToString(), 0, 1);
                    }
                }
                else if (olEx.Message.ToString().ToLower().Contains("system resource exceeded") || olEx.Message.ToString().ToLower().Contains("unspecified error") || olEx.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    // The flag and stopwatch checks below run whether or not this branch matched,
                    // so an exhausted reconnect writes two log entries: the one above and the
                    // general one.
                    sTrans_DBError = olEx.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }

                WriteLogFile("Excp(getDataforBatch_OLDB()).. Ex -- " + olEx.Message.ToString(), 0, 1);

                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string timeTransDB = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("getDataforBatch_OLDB() => swTransDB : " + timeTransDB);
                    WriteLogFile("getDataforBatch_OLDB() => End.");
                    WriteLogFile(" ");
                }
            }

            // Returns null if any step failed before a table was assigned; the caller must check
            // for null as well as for zero rows.
            return dtDetailsData;
        }

        /// <summary>
        /// Returns the stage-4 Catalog_Temp rows for SetID in ID order. When there are none and
        /// preparation is complete, it also checks whether the set has any rows left and, if not,
        /// closes it out and sets BatchStatus to Completed.
        /// </summary>
        private DataTable GetCatalogTempRecordsforBatch(string sConnString, int SetID)
        {
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling GetCatalogTempRecordsforBatch() => Begin.");
                swTransDB.Start();
            }

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling GetCatalogTempRecordsforBatch().", 0, 1);
            }

            // The new table is replaced with null at once, so the method returns null if the query
            // below is never reached or it fails.
            DataTable dtCatTemp = new DataTable();
            dtCatTemp = null;
            string sQuery = "";

            try
            {
                // SetID is an int, so concatenating it adds only digits; ProcessStage is compared
                // as the text '4'.
                sQuery = "SELECT * FROM [Catalog_Temp] WHERE ProcessStage = '4' And [SetNameID] = " + SetID + " ORDER BY [ID]";
                dtCatTemp = getDataforBatch_OLDB(sQuery, "Catalog_Temp", sConnString);

                // A null table and an empty table are handled the same way below, as no rows.
                if (dtCatTemp != null && dtCatTemp.Rows.Count > 0)
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("GetCatalogTempRecordsforBatch() --> dtCatTemp.Rows.Count - " + dtCatTemp.Rows.Count.ToString(), 0, 1);
                    }
                }
                else
                {
                    // The empty-set check runs only after preparation has finished, so an empty
                    // result before then does not close the batch.
                    if (isPrepCompleted)
                    {
                        string sCountQuery = "";
                        sCountQuery = "SELECT Count(*) FROM [Catalog_Temp] Where SetNameID = " + SetID;
                        DataTable dtSetCount = new DataTable();
                        // The count uses GetData_MDB with SR_TempDBLocation and SR_TempDBName
                        // rather than sConnString, and it counts every Catalog_Temp row for the
                        // set whatever its ProcessStage.
                        dtSetCount = GetData_MDB(SR_TempDBLocation, SR_TempDBName, sCountQuery, "Catalog_Temp");
                        if (dtSetCount != null && dtSetCount.Rows.Count > 0)
                        {
                            // Count(*) comes back in the first column of the first row. Its string
                            // form is compared with "0", so a set with 5 rows at other stages
                            // skips the completion step.
                            if (dtSetCount.Rows[0].ItemArray[0].ToString() == "0")
                            {
                                // For a reverse split, the set also needs zero rows in Catalog
                                // before it is closed out.
                                if (IsReverseSplit)
                                {
                                    sCountQuery = "SELECT Count(*) FROM [Catalog] Where SetNameID = " + SetID;
                                    DataTable dtCatCount = new DataTable();
                                    dtCatCount = GetData_MDB(SR_TempDBLocation, SR_TempDBName, sCountQuery, "Catalog_Temp");
                                    if (dtCatCount != null && dtCatCount.Rows.Count > 0)
                                    {
                                        // The Catalog count is read the same way as the
                                        // Catalog_Temp count; any nonzero value leaves BatchStatus
                                        // and TransCompleted unchanged.
                                        if (dtCatCount.Rows[0].ItemArray[0].ToString() == "0")
                                        {
                                            // 0 RC Temp batch + 0 RC Catalog --> Delete from the master and set the record in session Info as "Completed"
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
                                    // In the plain case, zero Catalog_Temp rows is enough. The
                                    // batch is marked completed only if UpdateDBTemp_MDB reports
                                    // success.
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
                            // Any exception from disposing the count table is swallowed, including
                            // when GetData_MDB returned null; only the three database messages are
                            // recorded.
                            dtSetCount.Dispose();
                        }
                        catch (Exception sqlEx)
                        {
                            if (sqlEx.Message.ToString().ToLower().Contains("system resource exceeded") || sqlEx.Message.ToString().ToLower().Contains("unspecified error") || sqlEx.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                sTrans_DBError = sqlEx.Message.ToString();
                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                        }
                    }

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("GetCatalogTempRecordsforBatch() --> dtCatTemp.Rows.Count - 0", 0, 1);
                    }
                }

                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string timeTransDB = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogTempRecordsforBatch() => swTransDB : " + timeTransDB);
                    WriteLogFile("GetCatalogTempRecordsforBatch() => End.");
                    WriteLogFile(" ");
                }

                // dtCatTemp may be null or empty here even when the batch was just marked
                // completed, so callers should read BatchStatus and TransCompleted, not the row
                // count alone.
                return dtCatTemp;
            }
            catch (Exception sqlEx)
            {
                if (sqlEx.Message.ToString().ToLower().Contains("system resource exceeded") || sqlEx.Message.ToString().ToLower().Contains("unspecified error") || sqlEx.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sTrans_DBError = sqlEx.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }

                WriteLogFile("Excp(GetCatalogTempRecordsforBatch()). Ex -- " + sqlEx.Message.ToString(), 0, 1);
                WriteLogFile("GetCatalogTempRecordsforBatch() --> sQuery : " + sQuery.ToString(), 0, 1);

                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string timeTransDB = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogTempRecordsforBatch() => swTransDB : " + timeTransDB);
                    WriteLogFile("GetCatalogTempRecordsforBatch() => End.");
                    WriteLogFile(" ");
                }

                // After an exception, this returns whatever dtCatTemp held when it was thrown:
                // null, or the table already fetched if the error came from the completion checks.
                return dtCatTemp;
            }
        }
    }
}
