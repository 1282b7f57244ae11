/*
 * Selects the next rows to transfer for the current set from a temporary catalog, which is either
 * a SQL Server table or a Catalog_Temp table in an Access/Jet batch database. ST_GetTransDetails
 * first asks for rows at ProcessStage 2 or 4 and falls back to stage 5 rows when none are found.
 * Once preparation is flagged complete and the set has no rows left, it calls the temp-database
 * update helper; if that succeeds, it marks the batch Completed. Along the way it reads and writes
 * instance state such as BatchStatus, TransCompleted, ActiveSQLTempDBConnString and
 * sTrans_DBError. strNpLog decides whether the method logs its timing or its step-by-step details.
 */
using System;
using System.Data;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Timers;
using System.Windows.Forms;
using System.Xml.XPath;

using RBSysLibNet82;

namespace VelreVel
{
    public partial class SessionTransferLibrary
    {
        #region ST_GetTransDetails(int NoofFiles, string BatchDBPath, string BatchDBName)
        /// <summary>
        /// Gets the next set of prepared files to transfer from the temp catalog.
        /// When no files are left and preparation is completed, the batch is marked as completed.
        /// </summary>
        /// <param name="NoofFiles">NoofFiles - Represents no of rows</param>
        /// <param name="BatchDBPath">BatchDBPath - Represents Path of the Batch DB</param>
        /// <param name="BatchDBName">BatchDBName - Represents name of the Batch DB</param>
        /// <returns>DataTable of details</returns>
        private DataTable ST_GetTransDetails(int NoofFiles, string BatchDBPath, string BatchDBName)
        {
            // The values "DB" and "DB-Trans" time the database work with swTransDB.
            // Stopwatch.Start resumes from any elapsed time already held rather than clearing it,
            // and each exit path below stops the watch and logs the formatted time.
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling ST_GetTransDetails() => Begin.", 0, 0);
                swTransDB.Start();
            }

            // The values "True" and "Trans" turn on detail logging. strNpLog holds a single
            // string, so detail logging and timing never run together.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling ST_GetTransDetails().", 0, 1);
                WriteLogFile("ST_GetTransDetails(). --> NoofFiles : " + NoofFiles.ToString(), 0, 1);
            }
            // dt starts as an empty table so the error path has a table to return if the failure
            // comes before any query result is assigned. Later assignments replace it with
            // whatever the data helper returns, which may be null.
            DataTable dt = new DataTable();
            // sql always holds the last statement built, so a failure logs the query that was
            // running. ConnStrMDB is read in this method only by the error log at the end.
            string sql = "", ConnStrMDB = "";
            try
            {
                // There are two storage paths: a SQL Server temp table named by SqlTempTableName,
                // or Catalog_Temp in the MDB named by BatchDBPath and BatchDBName.
                if (IsSQLTempDatabase)
                {
                    // Brackets let the table name contain spaces or reserved words inside the
                    // queries below.
                    string SQLAllTableName = "[" + SqlTempTableName + "]";

                    // When preparation is complete the SQL connection string is rebuilt and stored
                    // in ActiveSQLTempDBConnString, which is the string passed to GetData_TempSQL.
                    // Otherwise the value already held in that field is used.
                    if (isPrepCompleted)
                    {
                        if (IsSQLTempDatabase)
                        {
                            // Integrated Windows security is the default. Conn_Timeout is appended
                            // as-is, so it must carry its own leading separator.
                            ConnStrMDB = @"Server=" + SQLServerName + ";Integrated security=SSPI;database=" + SqlTempDatabaseName + Conn_Timeout;

                            // A SQL login replaces integrated security only when both the user
                            // name and the password are non-empty; having only one of them keeps
                            // SSPI.
                            if (!string.IsNullOrEmpty(SQLUserName) && !string.IsNullOrEmpty(SQLPassword))
                                ConnStrMDB = @"Server=" + SQLServerName + ";database=" + SqlTempDatabaseName + ";uid=" + SQLUserName + ";pwd=" + SQLPassword + ";Trusted_Connection=False" + Conn_Timeout;

                            ActiveSQLTempDBConnString = ConnStrMDB;
                        }
                        else
                        {
                            ConnStrMDB = @"Provider=Microsoft.Jet.Oledb.4.0; Data Source=" + AppendBS(SR_TempDBLocation) + SR_TempDBName + "; Mode=16";
                        }
                    }

                    // On the SQL path the NoofFiles argument is replaced by intTransferContainer,
                    // so the caller's value only sets the row count on the MDB path.
                    NoofFiles = intTransferContainer;

                    // strTransferQueueSort is compared in lower case. Every variant selects rows
                    // that are scanned, prepared, at ProcessStage 2 or 4 and in the current set;
                    // only the order differs. "asc" returns the smallest PrepSize first and "desc"
                    // the largest, while "random" and any unrecognised value order by [ID].
                    // Example: intTransferContainer 10, sort "DESC", SetID 3 gives SELECT TOP 10 *
                    // ... SetNameID = 3 ORDER BY [PrepSize] DESC.
                    if (strTransferQueueSort.ToLower() == "random")
                    {
                        sql = @"SELECT TOP " + NoofFiles.ToString() + " * " +
                                "FROM " + SQLAllTableName + " " +
                                "WHERE [IsScan] = 1 AND [IsPrep] = 1 AND ProcessStage In('2', '4') AND SetNameID = " + SetID + " " +
                                "ORDER BY [ID]";
                    }
                    else if (strTransferQueueSort.ToLower() == "asc")
                    {
                        sql = @"SELECT TOP " + NoofFiles.ToString() + " * " +
                                "FROM " + SQLAllTableName + " " +
                                "WHERE [IsScan] = 1 AND [IsPrep] = 1 AND ProcessStage In('2', '4') AND SetNameID = " + SetID + " " +
                                "ORDER BY [PrepSize]";
                    }
                    else if (strTransferQueueSort.ToLower() == "desc")
                    {
                        sql = @"SELECT TOP " + NoofFiles.ToString() + " * " +
                                "FROM " + SQLAllTableName + " " +
                                "WHERE [IsScan] = 1 AND [IsPrep] = 1 AND ProcessStage In('2', '4') AND SetNameID = " + SetID + " " +
                                "ORDER BY [PrepSize] DESC";
                    }
                    else
                    {
                        sql = @"SELECT TOP " + NoofFiles.ToString() + " * " +
                                "FROM " + SQLAllTableName + " " +
                                "WHERE [IsScan] = 1 AND [IsPrep] = 1 AND ProcessStage In('2', '4') AND SetNameID = " + SetID + " " +
                                "ORDER BY [ID]";
                    }

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("ST_GetTransDetails(). --> sSQL : " + sql.ToString(), 0, 1);
                        WriteLogFile("ST_GetTransDetails(). --> SqlTempDatabaseName : " + SqlTempDatabaseName.ToString(), 0, 1);
                        WriteLogFile("ST_GetTransDetails(). --> SqlTempTableName : " + SqlTempTableName.ToString(), 0, 1);
                    }

                    // GetData_TempSQL runs against ActiveSQLTempDBConnString, not against the
                    // local ConnStrMDB.
                    dt = GetData_TempSQL(ActiveSQLTempDBConnString, sql, SqlTempTableName);

                    // BatchStatus is set back to "Running" after each fetch, so "Completed" is
                    // reported only when the completion branch below sets it.
                    BatchStatus = "Running";
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("ST_GetTransDetails(). --> dt.Rows.Count : " + dt.Rows.Count.ToString(), 0, 1);
                        }
                    }
                    else
                    {
                        // No stage 2 or 4 rows were found. If preparation is done, a count of the
                        // rows left in the set decides between completion and fetching stage 5
                        // rows; if not, stage 5 rows are fetched directly.
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("ST_GetTransDetails(). --> isPrepCompleted : " + isPrepCompleted.ToString(), 0, 1);
                        }

                        if (isPrepCompleted)
                        {
                            // The count covers every row of the set regardless of stage or flags,
                            // so the set counts as finished only when the table holds no rows at
                            // all for SetID.
                            sql = @"SELECT Count(*) FROM " + SQLAllTableName + " Where SetNameID = " + SetID + "";

                            DataTable objdt = new DataTable();
                            objdt = GetData_TempSQL(ActiveSQLTempDBConnString, sql, SqlTempTableName);
                            if (objdt != null && objdt.Rows.Count > 0)
                            {
                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("ST_GetTransDetails(). --> objdt.Rows.Count : " + objdt.Rows.Count.ToString(), 0, 1);
                                }
                                // COUNT(*) comes back as a single cell whose text is compared to
                                // "0". A count of 0 leads to the completion attempt, while any
                                // other count, say 7, falls through to the stage 5 query.
                                if (objdt.Rows[0].ItemArray[0].ToString() == "0")
                                {
                                    // Completion is recorded only when UpdateDBTemp_SQL returns
                                    // true for SQLBTempConnString. When it returns false,
                                    // BatchStatus stays "Running", TransCompleted is left as it
                                    // was, and dt still holds the empty result of the first query.
                                    if (UpdateDBTemp_SQL(SQLBTempConnString, false))
                                    {
                                        BatchStatus = "Completed";
                                        TransCompleted = true;
                                        if (strNpLog == "True" || strNpLog == "Trans")
                                        {
                                            WriteLogFile("ST_GetTransDetails(). --> BatchStatus : " + BatchStatus.ToString(), 0, 1);
                                            WriteLogFile("ST_GetTransDetails(). --> TransCompleted : " + TransCompleted.ToString(), 0, 1);
                                        }
                                    }
                                }
                                else
                                {
                                    // Stage 5 rows are ordered by PrepSize ascending whatever
                                    // strTransferQueueSort says.
                                    sql = @"SELECT TOP " + NoofFiles.ToString() + " * " +
                                           "FROM " + SQLAllTableName + " " +
                                           "WHERE [IsScan] = 1 AND [IsPrep] = 1 AND ProcessStage = '5' AND SetNameID = " + SetID + " " +
                                           "ORDER BY [PrepSize]";
                                    if (strNpLog == "True" || strNpLog == "Trans")
                                    {
                                        WriteLogFile("ST_GetTransDetails(). --> sSQL. : " + sql.ToString(), 0, 1);
                                    }
                                    dt = GetData_TempSQL(ActiveSQLTempDBConnString, sql, SqlTempTableName);

                                    BatchStatus = "Running";
                                    if (dt != null && dt.Rows.Count > 0)
                                    {
                                        if (strNpLog == "True" || strNpLog == "Trans")
                                        {
                                            WriteLogFile("ST_GetTransDetails(). --> dt.Rows.Count : " + dt.Rows.Count.ToString(), 0, 1);
                                        }
                                    }
                                }
                            }
                            // Exceptions from Dispose are filtered on the same three message texts
                            // as the outer handler; any other exception is dropped here without
                            // being logged.
                            try
                            {
                                objdt.Dispose();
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
                        else
                        {
                            // While preparation is still running, stage 5 rows for the set are
                            // returned. When there are none, the result is empty or null and
                            // BatchStatus stays "Running".
                            sql = @"SELECT TOP " + NoofFiles.ToString() + " * " +
                                    "FROM " + SQLAllTableName + " " +
                                    "WHERE [IsScan] = 1 AND [IsPrep] = 1 AND ProcessStage = '5' AND SetNameID = " + SetID + " " +
                                    "ORDER BY [PrepSize]";
                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("ST_GetTransDetails(). --> sSQL. : " + sql.ToString(), 0, 1);
                            }
                            dt = GetData_TempSQL(ActiveSQLTempDBConnString, sql, SqlTempTableName);

                            BatchStatus = "Running";
                            if (dt != null && dt.Rows.Count > 0)
                            {
                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("ST_GetTransDetails(). --> dt.Rows.Count : " + dt.Rows.Count.ToString(), 0, 1);
                                }
                            }
                        }
                    }
                    // This line logs at level 3 whatever strNpLog holds, unlike the detail lines
                    // guarded above.
                    WriteLogFile("ST_GetTransDetails(). --> BatchStatus : " + BatchStatus.ToString(), 3);
                    if (strNpLog == "DB" || strNpLog == "DB-Trans")
                    {
                        swTransDB.Stop();
                        string sTransDB = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                        WriteLogFile("ST_GetTransDetails() => swTransDB : " + sTransDB, 0, 0);
                        WriteLogFile("ST_GetTransDetails() => End.", 0, 0);
                        WriteLogFile(" ", 0, 0);
                    }
                }
                else
                {
                    // The MDB path filters only on ProcessStage and SetNameID, not on IsScan or
                    // IsPrep. It always orders by [ID] and ignores strTransferQueueSort.
                    string CatalogTableMDB = "[Catalog_Temp]";
                    // Here ConnStrMDB only feeds the error log, because GetData_MDB receives the
                    // database path and name directly.
                    if (isPrepCompleted)
                    {
                        if (IsSQLTempDatabase)
                        {
                            ConnStrMDB = @"Server=" + SQLServerName + ";Integrated security=SSPI;database=" + SqlTempDatabaseName + Conn_Timeout;

                            if (!string.IsNullOrEmpty(SQLUserName) && !string.IsNullOrEmpty(SQLPassword))
                                ConnStrMDB = @"Server=" + SQLServerName + ";database=" + SqlTempDatabaseName + ";uid=" + SQLUserName + ";pwd=" + SQLPassword + ";Trusted_Connection=False" + Conn_Timeout;

                            ActiveSQLTempDBConnString = ConnStrMDB;
                        }
                        else
                        {
                            ConnStrMDB = @"Provider=Microsoft.Jet.Oledb.4.0; Data Source=" + AppendBS(SR_TempDBLocation) + SR_TempDBName + "; Mode=16";
                        }
                    }

                    // The NoofFiles argument sets the TOP count. Example: NoofFiles 5 and SetID 3
                    // give SELECT TOP 5 * FROM [Catalog_Temp] WHERE ProcessStage In('2', '4') AND
                    // SetNameID = 3 ORDER BY [ID].
                    sql = @"SELECT TOP " + NoofFiles.ToString() + " * " +
                            "FROM " + CatalogTableMDB + " " +
                            "WHERE ProcessStage In('2', '4') AND SetNameID = " + SetID + " " +
                            "ORDER BY [ID]";
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("ST_GetTransDetails(). --> sSQL : " + sql.ToString(), 0, 1);
                        WriteLogFile("ST_GetTransDetails(). --> BatchDBPath : " + BatchDBPath.ToString(), 0, 1);
                        WriteLogFile("ST_GetTransDetails(). --> BatchDBName : " + BatchDBName.ToString(), 0, 1);
                    }
                    dt = GetData_MDB(BatchDBPath, BatchDBName, sql, "Catalog_Temp");

                    BatchStatus = "Running";
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("ST_GetTransDetails(). --> dt.Rows.Count : " + dt.Rows.Count.ToString(), 0, 1);
                        }
                    }
                    else
                    {
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("ST_GetTransDetails(). --> isPrepCompleted : " + isPrepCompleted.ToString(), 0, 1);
                        }

                        // Completion is considered only after preparation is flagged done, so an
                        // empty selection during preparation never ends the batch.
                        if (isPrepCompleted)
                        {
                            // As on the SQL path, every row of the set is counted, whatever its
                            // stage.
                            sql = @"SELECT Count(*) FROM " + CatalogTableMDB + " Where SetNameID = " + SetID + "";

                            DataTable objdt = new DataTable();
                            objdt = GetData_MDB(BatchDBPath, BatchDBName, sql, "Catalog_Temp");
                            if (objdt != null && objdt.Rows.Count > 0)
                            {
                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("ST_GetTransDetails(). --> objdt.Rows.Count : " + objdt.Rows.Count.ToString(), 0, 1);
                                }
                                if (objdt.Rows[0].ItemArray[0].ToString() == "0")
                                {
                                    // With IsReverseSplit set, the set must also have no rows in
                                    // the [Catalog] table of the database at SR_TempDBLocation and
                                    // SR_TempDBName. A non-zero count there, or an empty count
                                    // result, leaves the batch "Running" without calling the
                                    // update helper.
                                    if (IsReverseSplit)
                                    {
                                        sql = "SELECT Count(*) FROM [Catalog] Where SetNameID = " + SetID;

                                        DataTable objdt1 = new DataTable();
                                        objdt1 = GetData_MDB(SR_TempDBLocation, SR_TempDBName, sql, "Catalog_Temp");
                                        if (objdt1 != null && objdt1.Rows.Count > 0)
                                        {
                                            if (objdt1.Rows[0].ItemArray[0].ToString() == "0")
                                            {
                                                // Completion depends on UpdateDBTemp_MDB succeeding
                                                // against ST_DBTempConnString; a false return leaves
                                                // BatchStatus and TransCompleted untouched.
                                                if (UpdateDBTemp_MDB(ST_DBTempConnString, false))
                                                {
                                                    BatchStatus = "Completed";
                                                    TransCompleted = true;
                                                    if (strNpLog == "True" || strNpLog == "Trans")
                                                    {
                                                        WriteLogFile("ST_GetTransDetails(). --> BatchStatus : " + BatchStatus.ToString(), 0, 1);
                                                        WriteLogFile("ST_GetTransDetails(). --> TransCompleted : " + TransCompleted.ToString(), 0, 1);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Without IsReverseSplit, an empty Catalog_Temp set plus a
                                        // successful UpdateDBTemp_MDB is enough to complete the
                                        // batch.
                                        if (UpdateDBTemp_MDB(ST_DBTempConnString, false))
                                        {
                                            BatchStatus = "Completed";
                                            TransCompleted = true;
                                            if (strNpLog == "True" || strNpLog == "Trans")
                                            {
                                                WriteLogFile("ST_GetTransDetails(). --> BatchStatus : " + BatchStatus.ToString(), 0, 1);
                                                WriteLogFile("ST_GetTransDetails(). --> TransCompleted : " + TransCompleted.ToString(), 0, 1);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Rows remain but none are at stage 2 or 4, so stage 5 rows
                                    // are fetched instead, ordered by [ID] as on the rest of the
                                    // MDB path.
                                    sql = @"SELECT TOP " + NoofFiles.ToString() + " * " +
                                            "FROM " + CatalogTableMDB + " " +
                                            "WHERE ProcessStage = '5' AND SetNameID = " + SetID + " " +
                                            "ORDER BY [ID]";
                                    if (strNpLog == "True" || strNpLog == "Trans")
                                    {
                                        WriteLogFile("ST_GetTransDetails(). --> sSQL. : " + sql.ToString(), 0, 1);
                                    }
                                    dt = GetData_MDB(BatchDBPath, BatchDBName, sql, "Catalog_Temp");

                                    BatchStatus = "Running";
                                    if (dt != null && dt.Rows.Count > 0)
                                    {
                                        if (strNpLog == "True" || strNpLog == "Trans")
                                        {
                                            WriteLogFile("ST_GetTransDetails(). --> dt.Rows.Count : " + dt.Rows.Count.ToString(), 0, 1);
                                        }
                                    }
                                }
                            }
                            // As on the SQL path, only the three recognised message texts from
                            // Dispose are recorded; any other exception is silently dropped.
                            try
                            {
                                objdt.Dispose();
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
                        else
                        {
                            // Preparation is not complete, so stage 5 rows are returned directly
                            // and no completion check is made.
                            sql = @"SELECT TOP " + NoofFiles.ToString() + " * " +
                                    "FROM " + CatalogTableMDB + " " +
                                    "WHERE ProcessStage = '5' AND SetNameID = " + SetID + " " +
                                    "ORDER BY [ID]";
                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("ST_GetTransDetails(). --> sSQL. : " + sql.ToString(), 0, 1);
                            }
                            dt = GetData_MDB(BatchDBPath, BatchDBName, sql, "Catalog_Temp");

                            BatchStatus = "Running";
                            if (dt != null && dt.Rows.Count > 0)
                            {
                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("ST_GetTransDetails(). --> dt.Rows.Count : " + dt.Rows.Count.ToString(), 0, 1);
                                }
                            }
                        }
                    }
                    // This level 3 status line is written on every normal exit from the MDB path.
                    WriteLogFile("ST_GetTransDetails(). --> BatchStatus : " + BatchStatus.ToString(), 3);
                    if (strNpLog == "DB" || strNpLog == "DB-Trans")
                    {
                        swTransDB.Stop();
                        string sTransDB = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                        WriteLogFile("ST_GetTransDetails() => swTransDB : " + sTransDB, 0, 0);
                        WriteLogFile("ST_GetTransDetails() => End.", 0, 0);
                        WriteLogFile(" ", 0, 0);
                    }
                }

                // The returned table may hold rows, be empty, or be null if the data helper
                // returned null; callers must check both Rows.Count and null.
                return dt;
            }
            catch (Exception ex)
            {
                // Messages containing "system resource exceeded", "unspecified error" or "could
                // not update; currently locked" are stored in sTrans_DBError and passed to
                // WriteBackupErrorinSessioninfo. Every exception is logged below and then
                // swallowed rather than rethrown.
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sTrans_DBError = ex.Message.ToString();

                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                // The state flags and the last query are logged so the log shows which branch was
                // active when the failure happened.
                WriteLogFile("Excp(ST_GetTransDetails()). Ex -- " + ex.Message.ToString(), 0, 1);
                WriteLogFile("ST_GetTransDetails(). --> BatchStatus : " + BatchStatus.ToString(), 0, 1);
                WriteLogFile("ST_GetTransDetails(). --> TransCompleted : " + TransCompleted.ToString(), 0, 1);
                WriteLogFile("ST_GetTransDetails(). --> isPrepCompleted : " + isPrepCompleted.ToString(), 0, 1);
                WriteLogFile("ST_GetTransDetails(). --> Query : " + sql.ToString(), 0, 1);
                // When SQLPassword is set, it is masked as **** before the connection string is
                // logged. With integrated security the string contains no password and is logged
                // unchanged.
                WriteLogFile("ST_GetTransDetails(). --> Batch ConnStrMDB : " + (string.IsNullOrEmpty(SQLPassword) ? ConnStrMDB : ConnStrMDB.Replace(SQLPassword, "****")), 0, 1);
                // The stopwatch is also stopped on failure, so timing logs still close with an End
                // line.
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sTransDB = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("ST_GetTransDetails() => swTransDB : " + sTransDB, 0, 0);
                    WriteLogFile("ST_GetTransDetails() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }
                // Returns whatever dt held when the exception was thrown: the initial empty table
                // or the last query result.
                return dt;
            }

        }
        #endregion ST_GetTransDetails(int NoofFiles, string BatchDBPath, string BatchDBName)
    }
}
