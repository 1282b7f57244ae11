/*
 * Looks up the numeric ID of a Catalog row by set ID, file name and extension, against either an
 * Access database through OLE DB or SQL Server. It also reads the Patch rows for the current set
 * and inserts a Patch row tied to a looked-up catalog ID. When strNpLog is "True" or "Trans", each
 * lookup and insert method logs its parameters or query. When it is "DB" or "DB-Trans", each
 * method instead writes begin and end markers and times itself on the shared swTransDB; the two
 * sets of values do not overlap, so no mode gets both. GetCatalogID_MDB and InsertPatch_MDB retry
 * on two lock-related messages, and three other error messages are copied into sTrans_DBError and
 * passed to WriteBackupErrorinSessioninfo.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace VelreVel
{
    public partial class SessionTransferLibrary
    {
        /// <summary>
        /// Doubles each single quote so the value can sit inside a '...' SQL literal; for example
        /// a'b.txt becomes a''b.txt. A null input comes back null, and string concatenation then
        /// writes it as nothing, which gives the empty literal ''.
        /// </summary>
        private static string EscapeSqlLiteral(string sValue)
        {
            return sValue == null ? sValue : sValue.Replace("'", "''");
        }

        /// <summary>
        /// Finds the Catalog ID by set, Storename and extension, through GetData_MDB when DBType is
        /// 0 and through GetData_SQL for any other DBType. It returns 0 when no row matches, when
        /// the helper returns null, or when an exception is thrown, so callers cannot tell those
        /// cases apart by the value.
        /// </summary>
        private long GetCatalogID_Split(int intSetNameID, String sFileName, String sExtension)
        {
            // Begin marker and timer start for the DB timing modes; the matching Stop runs on both
            // the return path and the catch path.
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling GetCatalogID_Split() => Begin.", 0, 0, 0, "");
                swTransDB.Start();
            }

            long iCatalogID = 0;

            // Parameters are logged before escaping, so the log shows the names as they were
            // passed in.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling GetCatalogID_Split().", 0, 1, 0, "");
                WriteLogFile("GetCatalogID_Split(). --> SetnameID : " + intSetNameID.ToString(), 3, 1, 0, "");
                WriteLogFile("GetCatalogID_Split(). --> StoreName : " + sFileName, 3, 1, 0, "");
                WriteLogFile("GetCatalogID_Split(). --> SubfolderExtension  : " + sExtension, 3, 1, 0, "");
            }

            DataTable dtCatalogInfo = new DataTable();

            String sSQL = "";
            try
            {
                if (DBType == 0)
                {
                    // Access form, with bracketed identifiers and plain literals. Both string
                    // values go through EscapeSqlLiteral here, because this method does not
                    // pre-escape its parameters.
                    sSQL = "Select [ID] from [Catalog] Where [SetNameID] = " + intSetNameID.ToString() + " and Storename = '" + EscapeSqlLiteral(sFileName) + "' and Extension = '" + EscapeSqlLiteral(sExtension) + "'";
                    dtCatalogInfo = GetData_MDB(MDBPath, MDBName, sSQL, "Catalog");
                }
                else
                {
                    // SQL Server form: the file name is written as an N'...' literal so non-ASCII
                    // characters survive the comparison, while the extension uses a plain literal.
                    sSQL = "Select ID from Catalog Where SetNameID = " + intSetNameID.ToString() + " and Storename = N'" + EscapeSqlLiteral(sFileName) + "' and Extension = '" + EscapeSqlLiteral(sExtension) + "'";
                    dtCatalogInfo = GetData_SQL(sSQL, SQLServerName, SQLUserName, SQLPassword, "RBBACKUP", "Catalog");
                }

                // The query is logged only after it has run; if it throws, the catch logs it
                // instead.
                if (strNpLog == "True" || strNpLog == "Trans")
                    WriteLogFile("GetCatalogID_Split(). --> sSQL : " + sSQL, 0, 1, 0, "");

                // Only the first row is read, and the query has no ORDER BY, so if duplicates
                // exist the database decides which ID wins. A DBNull ID turns into an empty
                // string, which Convert.ToInt64 rejects with a FormatException, so the call lands
                // in the catch and returns 0.
                if (dtCatalogInfo != null && dtCatalogInfo.Rows.Count > 0)
                    iCatalogID = Convert.ToInt64(dtCatalogInfo.Rows[0]["ID"].ToString());

                if (strNpLog == "True" || strNpLog == "Trans")
                    WriteLogFile("GetCatalogID_Split(). --> CatID : " + iCatalogID.ToString(), 3, 1, 0, "");

                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    String sElapsedTimeMS = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogID_Split() => swTransDB : " + sElapsedTimeMS, 0, 0, 0, "");
                    WriteLogFile("GetCatalogID_Split() => End.", 0, 0, 0, "");
                    WriteLogFile(" ", 0, 0, 0, "");
                }

                return iCatalogID;
            }
            catch (Exception exp)
            {
                // The failure is logged together with DBType and the query and then swallowed; the
                // method still returns iCatalogID, which is normally 0 here.
                WriteLogFile("Excp(GetCatalogID_Split()). Ex -- " + exp.Message, 0, 1, 0, "");
                WriteLogFile("GetCatalogID_Split(). --> DBType : " + DBType, 0, 1, 0, "");
                WriteLogFile("GetCatalogID_Split(). --> Query : " + sSQL, 0, 1, 0, "");

                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    String sElapsedTimeMS = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogID_Split() => swTransDB : " + sElapsedTimeMS, 0, 0, 0, "");
                    WriteLogFile("GetCatalogID_Split() => End.", 0, 0, 0, "");
                    WriteLogFile(" ", 0, 0, 0, "");
                }

                return iCatalogID;
            }
        }

        /// <summary>
        /// Access-only lookup that opens its own OleDbConnection from sConnString instead of going
        /// through GetData_MDB, and matches on the Storename column. Unlike GetCatalogID_MDB it has
        /// no retry loop: a failed Fill is logged and 0 is returned.
        /// </summary>
        private long GetCatalogID_MDB_Split(String sConnString, int intSetNameID, String sFileName, String sExtension)
        {
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling GetCatalogID_MDB_Split() => Begin.", 0, 0, 0, "");
                swTransDB.Start();
            }

            DataTable dtCatalogInfo = new DataTable();
            long iCatalogID = 0;

            // The file name is escaped once here and then concatenated raw into the query below.
            // Passing it through EscapeSqlLiteral as well would double the quotes again and turn
            // a'b into a''''b. Reassigning the parameter leaves the caller's string unchanged. A
            // null file name throws here, before the try, so that exception reaches the caller.
            sFileName = sFileName.Replace("'", "''");

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling GetCatalogID_MDB_Split().", 0, 1, 0, "");
                WriteLogFile("Connection String " + sConnString, 0, 0, 0, "");
                WriteLogFile("SetNameID ." + intSetNameID.ToString(), 0, 1, 0, "");
                WriteLogFile("FileName ." + sFileName, 0, 1, 0, "");
                WriteLogFile("Extension ." + sExtension, 0, 1, 0, "");
            }

            String sSQL = "";

            try
            {
                // The connection is opened only after the query is built and logged; a failure to
                // open skips the inner handler and goes to the outer catch.
                using (OleDbConnection con = new OleDbConnection(sConnString))
                {
                    sSQL = "Select [ID] from [Catalog] Where [SetNameID] = " + intSetNameID.ToString() + " and Storename = '" +
                          sFileName + "' and Extension = '" + EscapeSqlLiteral(sExtension) + "'";

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("GetCatalogID_MDB_Split() --> sConnString : " + sConnString, 0, 1, 0, "");
                        WriteLogFile("GetCatalogID_MDB_Split() --> query : " + sSQL, 0, 1, 0, "");
                    }

                    con.Open();

                    using (OleDbDataAdapter adp = new OleDbDataAdapter(sSQL, con))
                    {
                        try
                        {
                            // Fill errors are caught locally so the finally below still runs; the
                            // message filter then decides whether the error is also recorded in
                            // sTrans_DBError.
                            adp.Fill(dtCatalogInfo);

                            if (dtCatalogInfo != null && dtCatalogInfo.Rows.Count > 0)
                            {
                                iCatalogID = Convert.ToInt64(dtCatalogInfo.Rows[0]["ID"].ToString());
                            }
                            else
                                WriteLogFile("GetCatalogID_MDB_Split() : " + dtCatalogInfo.Rows.Count.ToString(), 0, 1, 0, "");
                        }
                        catch (Exception exp)
                        {

                            // Matching is done on the lowercased message, so it does not depend on
                            // the provider's casing. Only these three messages are stored in
                            // sTrans_DBError and sent to WriteBackupErrorinSessioninfo; any other
                            // error is only logged.
                            if ((exp.Message.ToString().ToLower().Contains("system resource exceeded")) || 
                                (exp.Message.ToString().ToLower().Contains("unspecified error"))            || 
                                (exp.Message.ToString().ToLower().Contains("could not update; currently locked")))
                            {
                                sTrans_DBError = exp.Message.ToString();
                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                            WriteLogFile("Excp(GetCatalogID_MDB_Split(adapter)). Err.. -- " + exp.Message.ToString(), 0, 1, 0, "");
                        }
                        finally
                        {
                            // The adapter and the connection are released here even though the
                            // enclosing using blocks dispose them as well. The table is disposed
                            // after iCatalogID has already been copied out of it.
                            adp.Dispose();
                            con.Close();
                            con.Dispose();
                            try
                            {
                                dtCatalogInfo.Dispose();
                            }
                            catch (Exception exp)
                            {
                                if ((exp.Message.ToString().ToLower().Contains("system resource exceeded")) || 
                                    (exp.Message.ToString().ToLower().Contains("unspecified error"))            || 
                                    (exp.Message.ToString().ToLower().Contains("could not update; currently locked")))
                                {
                                    sTrans_DBError = exp.Message.ToString();
                                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                                }
                            }
                        }
                    }
                }

                // Also reached after a failed Fill, because the inner catch does not rethrow; on
                // that path iCatalogID is still 0.
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    String sElapsedTimeMS = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogID_MDB_Split() => swTransDB : " + sElapsedTimeMS, 0, 0, 0, "");
                    WriteLogFile("GetCatalogID_MDB_Split() => End.", 0, 0, 0, "");
                    WriteLogFile(" ", 0, 0, 0, "");
                }

                return iCatalogID;
            }
            catch (Exception exp)
            {
                // Reached by errors outside the Fill, such as failing to open the connection or to
                // build the adapter.
                if ((exp.Message.ToString().ToLower().Contains("system resource exceeded")) || 
                    (exp.Message.ToString().ToLower().Contains("unspecified error")) || 
                    (exp.Message.ToString().ToLower().Contains("could not update; currently locked")))
                {
                    sTrans_DBError = exp.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                WriteLogFile("Excp(GetCatalogID_MDB_Split()). Ex -- " + exp.Message.ToString(), 0, 1, 0, "");
                WriteLogFile("GetCatalogID_MDB_Split() --> sConnString : " + sConnString, 0, 1, 0, "");
                WriteLogFile("GetCatalogID_MDB_Split() --> query : " + sSQL, 0, 1, 0, "");

                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    String sElapsedTimeMS = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogID_MDB_Split() => swTransDB : " + sElapsedTimeMS, 0, 0, 0, "");
                    WriteLogFile("GetCatalogID_MDB_Split() => End.", 0, 0, 0, "");
                    WriteLogFile(" ", 0, 0, 0, "");
                }

                return iCatalogID;
            }
        }

        /// <summary>
        /// SQL Server-only lookup by Storename through GetData_SQL, with the same pre-escaping of
        /// the file name as GetCatalogID_MDB_Split. Any exception is logged and turned into a
        /// return value of 0.
        /// </summary>
        private long GetCatalogID_SQL_Split(int intSetNameID, String sFileName, String sExtension)
        {
            long iCatalogID = 0;

            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling GetCatalogID_SQL_Split() => Begin.", 0, 0, 0, "");
                swTransDB.Start();
            }

            // Escaped once here; the query below uses the value as is, so it must not be escaped
            // again.
            sFileName = sFileName.Replace("'", "''");

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling GetCatalogID_SQL_Split().", 0, 1, 0, "");
            }

            String sSQL = "";

            try
            {
                // The N'...' prefix keeps Unicode characters in the store name when SQL Server
                // compares it.
                sSQL = "Select ID from Catalog Where SetNameID = " + intSetNameID.ToString() + " and Storename = N'" + sFileName + "' and Extension = '" + EscapeSqlLiteral(sExtension) + "'";
 
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("GetCatalogID_SQL_Split(). --> query : " + sSQL, 0, 1, 0, "");
                }

                DataTable dtCatalogInfo = new DataTable();

                dtCatalogInfo = GetData_SQL(sSQL, SQLServerName, SQLUserName, SQLPassword, "RBBACKUP", "Catalog");

                // A null result from GetData_SQL is treated the same as no match here and yields
                // 0.
                if (dtCatalogInfo != null && dtCatalogInfo.Rows.Count > 0)
                {
                    iCatalogID = Convert.ToInt64(dtCatalogInfo.Rows[0]["ID"].ToString());
                }

                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    String sElapsedTimeMS = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogID_SQL_Split() => swTransDB : " + sElapsedTimeMS, 0, 0, 0, "");
                    WriteLogFile("GetCatalogID_SQL_Split() => End.", 0, 0, 0, "");
                    WriteLogFile(" ", 0, 0, 0, "");
                }

                return iCatalogID;
            }
            catch (Exception exp)
            {
                // Same three-message filter as the other methods; whatever the error, the caller
                // only sees 0.
                if ((exp.Message.ToString().ToLower().Contains("system resource exceeded")) || 
                    (exp.Message.ToString().ToLower().Contains("unspecified error")) || 
                    (exp.Message.ToString().ToLower().Contains("could not update; currently locked")))
                {
                    sTrans_DBError = exp.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                WriteLogFile("Excp(GetCatalogID_SQL_Split()). Ex -- " + exp.Message.ToString(), 0, 1, 0, "");
                WriteLogFile("GetCatalogID_SQL_Split(). --> query : " + sSQL, 0, 1, 0, "");

                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    String sElapsedTimeMS = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogID_SQL_Split() => swTransDB : " + sElapsedTimeMS, 0, 0, 0, "");
                    WriteLogFile("GetCatalogID_SQL_Split() => End.", 0, 0, 0, "");
                    WriteLogFile(" ", 0, 0, 0, "");
                }
                return iCatalogID;
            }
        }

        /// <summary>
        /// Access lookup by the FileName column, whereas the _Split variants use Storename, with
        /// retries on two kinds of lock message. It selects ID and PatchName but reads the ID by
        /// position through ItemArray[0], so ID must stay the first column in the SELECT. Errors
        /// are never rethrown; the method returns iCatalogID, which is 0 when nothing was read.
        /// </summary>
        private long GetCatalogID_MDB(String sConnString, int intSetNameID, String sFileName, String sExtension)
        {
            DataSet ds = new DataSet();
            long iCatalogID = 0;

            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling GetCatalogID_MDB() => Begin.", 0, 0, 0, "");
                swTransDB.Start();
            }

            // Escaped once here for the raw concatenation below; the caller's own string is not
            // affected.
            sFileName = sFileName.Replace("'", "''");

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling GetCatalogID_MDB().", 0, 1, 0, "");
            }

            String sSQL = "";

            // The counters sit outside both loops, so each is capped at MDB_RETRY_COUNT for the
            // whole call rather than per connection. With MDB_RETRY_COUNT at 3, there are at most
            // three reopenings and three same-connection retries, each preceded by a Thread.Sleep
            // of MDB_DELAY.
            int iRetryCount = 0;
            int iRetryCount2 = 0;

            // Outer loop: each pass builds and opens a fresh connection. It is left only through a
            // return; a continue starts a new connection after a reconnect retry.
            while (true)
            {
                try
                {
                    // Set by the inner catch to ask the outer loop for a new connection once the
                    // using block has closed this one.
                    bool bReopenConnection = false;

                    using (OleDbConnection con = new OleDbConnection(sConnString))
                    {
                        sSQL = "Select [ID], [PatchName] from [Catalog] Where [SetNameID] = " + intSetNameID.ToString() +
                               " and FileName = '" + sFileName + "' and Extension = '" + EscapeSqlLiteral(sExtension) + "'";

                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("GetCatalogID_MDB() --> sConnString : " + sConnString, 0, 1, 0, "");
                            WriteLogFile("GetCatalogID_MDB() --> query : " + sSQL, 0, 1, 0, "");
                        }

                        con.Open();

                        // Inner loop: reruns the same query on the already open connection for as
                        // long as bRetryLock asks for it.
                        while (true)
                        {
                            OleDbCommand cmdSql = null;
                            OleDbDataAdapter mDataAdapter = null;
                            bool bRetryLock = false;

                            try
                            {
                                cmdSql = new OleDbCommand(sSQL, con);
                                // intCommandTimeOut bounds each attempt; a timeout is just another
                                // exception for the filters below.
                                cmdSql.CommandTimeout = intCommandTimeOut;
                                mDataAdapter = new OleDbDataAdapter(cmdSql);
                                // Fills a named table; the ID is then taken from the first table's
                                // first row, and with no rows iCatalogID stays 0.
                                mDataAdapter.Fill(ds, "[Catalog]");

                                if (ds != null && ds.Tables.Count > 0)
                                {
                                    if (ds.Tables[0].Rows.Count > 0)
                                        iCatalogID = Convert.ToInt64(ds.Tables[0].Rows[0].ItemArray[0].ToString());
                                }
                                // A successful read ends the inner loop with bReopenConnection
                                // false, so the code after the using block returns the ID.
                                break;
                            }
                            catch (Exception exp)
                            {
                                // For this database-state message the connection is dropped and a
                                // new one is opened on the next outer pass, up to MDB_RETRY_COUNT
                                // times. Once that limit is reached, the error is logged here and
                                // again below, and the inner loop ends.
                                if (exp.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                                {
                                    if (iRetryCount < MDB_RETRY_COUNT)
                                    {
                                        System.Threading.Thread.Sleep(MDB_DELAY);
                                        iRetryCount++;
                                        bReopenConnection = true;
                                        break;
                                    }
                                    else
                                    {
                                        WriteLogFile("Excp(GetCatalogID_MDB(DB)).. Ex -- " + exp.Message.ToString(), 0, 1, 0, "");
                                    }
                                }
                                else if (exp.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                {
                                    // Lock message: wait, then retry the query on the same open
                                    // connection, because bRetryLock keeps the finally block from
                                    // closing it. After MDB_RETRY_COUNT such retries the code
                                    // falls through to the generic log line and the break.
                                    if (iRetryCount2 < MDB_RETRY_COUNT)
                                    {
                                        System.Threading.Thread.Sleep(MDB_DELAY);
                                        iRetryCount2++;
                                        bRetryLock = true;
                                        continue;
                                    }
                                    else
                                    {
                                        WriteLogFile("Excp(GetCatalogID_MDB(DB)).. Ex -- " + exp.Message.ToString(), 0, 1, 0, "");
                                    }
                                }
                                else if ((exp.Message.ToString().ToLower().Contains("system resource exceeded")) || 
                                (exp.Message.ToString().ToLower().Contains("unspecified error")) || 
                                (exp.Message.ToString().ToLower().Contains("could not update; currently locked")))
                                {
                                    // System-resource and unspecified errors are recorded in
                                    // sTrans_DBError and reported through
                                    // WriteBackupErrorinSessioninfo before the generic log line.
                                    sTrans_DBError = exp.Message.ToString();
                                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                                }
                                WriteLogFile("Excp(GetCatalogID_MDB(adapter)). Err.. -- " + exp.Message.ToString(), 0, 1, 0, "");
                                // Any error that is not retried ends the inner loop without an
                                // exception, so the method returns whatever iCatalogID holds,
                                // normally 0.
                                break;
                            }
                            finally
                            {
                                // Runs after every attempt, including the break after a success.
                                // The connection is closed unless a same-connection retry follows,
                                // and the DataSet is disposed each time after any ID has been
                                // copied out.
                                cmdSql.Dispose();
                                mDataAdapter.Dispose();
                                if (!bRetryLock)
                                {
                                    con.Close();
                                    con.Dispose();
                                }
                                try
                                {
                                    ds.Dispose();
                                }
                                catch (Exception exp)
                                {
                                    if ((exp.Message.ToString().ToLower().Contains("system resource exceeded")) ||
                                    (exp.Message.ToString().ToLower().Contains("unspecified error")) ||
                                    (exp.Message.ToString().ToLower().Contains("could not update; currently locked"))) 
                                    {
                                        sTrans_DBError = exp.Message.ToString();
                                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                                    }
                                }
                            }
                        }
                    }

                    // Leaving the using block above has already disposed the connection, so this
                    // continue starts the next outer pass with a new one.
                    if (bReopenConnection)
                        continue;

                    if (strNpLog == "DB" || strNpLog == "DB-Trans")
                    {
                        swTransDB.Stop();
                        String sElapsedTimeMS = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                        WriteLogFile("GetCatalogID_MDB() => swTransDB : " + sElapsedTimeMS, 0, 0, 0, "");
                        WriteLogFile("GetCatalogID_MDB() => End.", 0, 0, 0, "");
                        WriteLogFile(" ", 0, 0, 0, "");
                    }

                    return iCatalogID;
                }
                catch (Exception exp)
                {
                    // Errors from opening the connection land here. The database-state message is
                    // retried by reopening, and that retry shares iRetryCount with the inner
                    // catch.
                    if (exp.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                    {
                        if (iRetryCount < MDB_RETRY_COUNT)
                        {
                            System.Threading.Thread.Sleep(MDB_DELAY);
                            iRetryCount++;
                            continue;
                        }
                        else
                        {
                            WriteLogFile("Excp(GetCatalogID_MDB(DB)).. Ex -- " + exp.Message.ToString(), 0, 1, 0, "");
                        }
                    }
                    else if ((exp.Message.ToString().ToLower().Contains("system resource exceeded")) || 
                    (exp.Message.ToString().ToLower().Contains("unspecified error")) || 
                    (exp.Message.ToString().ToLower().Contains("could not update; currently locked")))
                    {
                        sTrans_DBError = exp.Message.ToString();
                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                    }

                    // When retries are used up, or for any other error, the connection string and
                    // the query are logged and iCatalogID is returned instead of an exception
                    // being thrown.
                    WriteLogFile("Excp(GetCatalogID_MDB()). Ex -- " + exp.Message.ToString(), 0, 1, 0, "");
                    WriteLogFile("GetCatalogID_MDB() --> sConnString : " + sConnString, 0, 1, 0, "");
                    WriteLogFile("GetCatalogID_MDB() --> query : " + sSQL, 0, 1, 0, "");

                    if (strNpLog == "DB" || strNpLog == "DB-Trans")
                    {
                        swTransDB.Stop();
                        String sElapsedTimeMS = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                        WriteLogFile("GetCatalogID_MDB() => swTransDB : " + sElapsedTimeMS, 0, 0, 0, "");
                        WriteLogFile("GetCatalogID_MDB() => End.", 0, 0, 0, "");
                        WriteLogFile(" ", 0, 0, 0, "");
                    }
                    return iCatalogID;
                }
            }
        }

        /// <summary>
        /// SQL Server lookup by the FileName column. Unlike the other lookups it rethrows after
        /// logging, so callers must be ready for an exception when the query fails, while a query
        /// that finds no match still returns 0.
        /// </summary>
        private long GetCatalogID_SQL(int intSetNameID, String sFileName, String sExtension)
        {
            long iCatalogID = 0;

            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling GetCatalogID_SQL() => Begin.", 0, 0, 0, "");
                swTransDB.Start();
            }

            // Escaped once here, so the query below uses sFileName directly.
            sFileName = sFileName.Replace("'", "''");

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling GetCatalogID_SQL().", 0, 1, 0, "");
            }

            String sSQL = "";
           
            try
            {
                sSQL = "Select ID from Catalog Where SetNameID = " + intSetNameID.ToString() + " and FileName = N'" + sFileName + "' and Extension = '" + EscapeSqlLiteral(sExtension) + "'";
  
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("GetCatalogID_SQL(). --> query : " + sSQL, 0, 1, 0, "");
                }

                DataTable dtCatalogInfo = new DataTable();

                dtCatalogInfo = GetData_SQL(sSQL, SQLServerName, SQLUserName, SQLPassword, "RBBACKUP", "Catalog");
                // GetData_SQL answers null when the query failed; that is an error, not "no match".
                if (dtCatalogInfo == null)
                    throw new Exception("GetData_SQL() failed.");

                if (dtCatalogInfo != null && dtCatalogInfo.Rows.Count > 0)
                {
                    // The ID is read by position, so it must stay the first column in the SELECT.
                    iCatalogID = Convert.ToInt64(dtCatalogInfo.Rows[0].ItemArray[0].ToString());
                }

                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    String sElapsedTimeMS = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogID_SQL() => swTransDB : " + sElapsedTimeMS, 0, 0, 0, "");
                    WriteLogFile("GetCatalogID_SQL() => End.", 0, 0, 0, "");
                    WriteLogFile(" ", 0, 0, 0, "");
                }

                return iCatalogID;
            }
            catch (Exception exp)
            {
                if ((exp.Message.ToString().ToLower().Contains("system resource exceeded")) || 
                    (exp.Message.ToString().ToLower().Contains("unspecified error")) || 
                    (exp.Message.ToString().ToLower().Contains("could not update; currently locked")))
                {
                    sTrans_DBError = exp.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                WriteLogFile("Excp(GetCatalogID_SQL()). Ex -- " + exp.Message.ToString(), 0, 1, 0, "");
                WriteLogFile("GetCatalogID_SQL(). --> query : " + sSQL, 0, 1, 0, "");

                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    String sElapsedTimeMS = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogID_SQL() => swTransDB : " + sElapsedTimeMS, 0, 0, 0, "");
                    WriteLogFile("GetCatalogID_SQL() => End.", 0, 0, 0, "");
                    WriteLogFile(" ", 0, 0, 0, "");
                }
                // throw; with no operand keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Returns the Patch rows whose SetNameID equals the SetID field (the method takes no set
        /// parameter), read from the Access file named by BatchDBPath and BatchDBName. When
        /// IsSQLTempDatabase is set, it only builds a SQL Server connection string, stores it in
        /// ActiveSQLTempDBConnString and returns an empty table. Errors are logged and the table is
        /// returned as it stands.
        /// </summary>
        public System.Data.DataTable ST_GetPatchDetails(String BatchDBPath, String BatchDBName)
        {
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling ST_GetPatchDetails() => Begin.", 0, 0, 0, "");
                swTransDB.Start();
            }

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling ST_GetPatchDetails().", 0, 1, 0, "");
            }
            DataTable dtPatchInfo = new DataTable();
            String sSQL = "";
            String SQLConnString = "";
            try
            {
                if (IsSQLTempDatabase)
                {
                    // Windows authentication is the default; the string switches to a SQL login
                    // only when both the user name and the password are non-empty.
                    SQLConnString = "Server=" + SQLServerName + ";Integrated security=SSPI;database=" + SqlTempDatabaseName + Conn_Timeout;
                    if (!string.IsNullOrEmpty(SQLUserName) && !string.IsNullOrEmpty(SQLPassword))
                        SQLConnString = "Server=" + SQLServerName + ";database=" + SqlTempDatabaseName + ";uid=" + SQLUserName + ";pwd=" + SQLPassword + ";Trusted_Connection=False" + Conn_Timeout;

                    // Kept in the shared ActiveSQLTempDBConnString field, which outlives this
                    // call.
                    ActiveSQLTempDBConnString = SQLConnString;

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("ST_GetPatchDetails(). --> sSQL : " + sSQL.ToString(), 0, 1, 0, "");
                        // The password is masked before logging: the case-insensitive pattern
                        // replaces everything from pwd= up to the next semicolon, so
                        // ;pwd=abc;Trusted_Connection=False becomes
                        // ;pwd=****;Trusted_Connection=False.
                        WriteLogFile("ST_GetPatchDetails(). --> ActiveSQLTempDBConnString : " + Regex.Replace(ActiveSQLTempDBConnString, "pwd=[^;]*", "pwd=****", RegexOptions.IgnoreCase), 0, 1, 0, "");
                    }
                }
                else
                {
                    SQLConnString = "Provider=Microsoft.Jet.Oledb.4.0; Data Source=" + AppendBS(SR_TempDBLocation) +
                                   SR_TempDBName + "; Mode=16";

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("ST_GetPatchDetails(). --> sSQL : " + sSQL.ToString(), 0, 1, 0, "");
                        WriteLogFile("ST_GetPatchDetails(). --> BatchDBPath : " + BatchDBPath.ToString(), 0, 1, 0, "");
                        WriteLogFile("ST_GetPatchDetails(). --> BatchDBName : " + BatchDBName.ToString(), 0, 1, 0, "");
                    }
                }

                sSQL = "SELECT * FROM [Patch] WHERE SetNameID = " + SetID;

                // SQL temp databases get no query here; the empty table is returned at once,
                // before the timing block.
                if (IsSQLTempDatabase)
                {
                    return dtPatchInfo;
                }
                else
                    dtPatchInfo = GetData_MDB(BatchDBPath, BatchDBName, sSQL, "Patch");

                // Reached only on the Access path.
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    String sElapsedTimeMS = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("ST_GetPatchDetails() => swTransDB : " + sElapsedTimeMS, 0, 0, 0, "");
                    WriteLogFile("ST_GetPatchDetails() => End.", 0, 0, 0, "");
                    WriteLogFile(" ", 0, 0, 0, "");
                }

                return dtPatchInfo;
            }
            catch (Exception exp)
            {
                if ((exp.Message.ToString().ToLower().Contains("system resource exceeded")) || 
                    (exp.Message.ToString().ToLower().Contains("unspecified error")) || 
                    (exp.Message.ToString().ToLower().Contains("could not update; currently locked")))
                {
                    sTrans_DBError = exp.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                WriteLogFile("Excp(ST_GetTransDetails()). Ex -- " + exp.Message.ToString(), 0, 1, 0, "");
                WriteLogFile("ST_GetPatchDetails(). --> sSQL : " + sSQL.ToString(), 3, 1, 0, "");
                WriteLogFile("ST_GetPatchDetails(). --> BatchDBPath : " + BatchDBPath.ToString(), 3, 1, 0, "");
                WriteLogFile("ST_GetPatchDetails(). --> BatchDBName : " + BatchDBName.ToString(), 3, 1, 0, "");
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    String sElapsedTimeMS = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("ST_GetPatchDetails() => swTransDB : " + sElapsedTimeMS, 0, 0, 0, "");
                    WriteLogFile("ST_GetPatchDetails() => End.", 0, 0, 0, "");
                    WriteLogFile(" ", 0, 0, 0, "");
                }
                return dtPatchInfo;
            }
        }

        /// <summary>
        /// Looks up the catalog ID with GetCatalogID_MDB, then inserts one Patch row for the set,
        /// file and patch values on a fresh OleDbConnection, and returns true when the insert ran.
        /// The lookup result is not checked, so a file with no Catalog row is inserted with
        /// CatalogID 0.
        /// </summary>
        private bool InsertPatch_MDB(String sConnString, int intSetNameID, String sFileName, String sExtension, string BasePatchName,
                                     string LastBaseName, int PatchCount, int PatchStatus)
        {
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling InsertPatch_MDB() => Begin.", 0, 0, 0, "");
                swTransDB.Start();
            }

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling InsertPatch_MDB().", 0, 1, 0, "");
            }

            long iCatalogID = 0;

            // GetCatalogID_MDB escapes only its own copy of sFileName, so the raw value is escaped
            // again in the INSERT below. In the DB timing modes it also starts and stops the
            // shared swTransDB. A null sFileName throws inside it before its try, and since this
            // call is outside the try below, that exception leaves this method.
            iCatalogID = GetCatalogID_MDB(sConnString, intSetNameID, sFileName, sExtension);

            String sSQL = "";

            // As in GetCatalogID_MDB, these counters live across reconnects, so each kind of retry
            // is capped at MDB_RETRY_COUNT for the whole call.
            int iRetryCount = 0;
            int iRetryCount2 = 0;

            while (true)
            {
                try
                {
                    bool bInsertFailed = false;

                    using (OleDbConnection con = new OleDbConnection(sConnString))
                    {
                        // intSetNameID, iCatalogID, PatchCount and PatchStatus are numbers and go
                        // in unquoted, while the two strings have their quotes doubled. A null
                        // BasePatchName throws here, and the outer catch turns that into false.
                        sSQL = "INSERT INTO [Patch] ([SetNameID], [CatalogID], [FileName], [BasePatchName], [PatchCount], [PatchStatus]) Values (" +
                               intSetNameID + ", " + iCatalogID + ", '" + sFileName.Replace("'", "''") + "', '" + BasePatchName.Replace("'", "''") + "', " + PatchCount + ", " + PatchStatus + ")";
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("InsertPatch_MDB() --> sConnString : " + sConnString, 0, 1, 0, "");
                            WriteLogFile("InsertPatch_MDB() --> query : " + sSQL, 0, 1, 0, "");
                        }

                        con.Open();

                        // Set by the inner catch when the database-state message calls for a new
                        // connection.
                        bool bReopenConnection = false;

                        while (true)
                        {
                            try
                            {
                                // Each pass of the inner loop creates and disposes its own
                                // command, while the connection stays open across lock retries.
                                using (OleDbCommand cmdSql = new OleDbCommand(sSQL, con))
                                {
                                    cmdSql.CommandTimeout = intCommandTimeOut;
                                    cmdSql.ExecuteNonQuery();
                                    cmdSql.Dispose();
                                }
                                break;
                            }
                            catch (Exception exp)
                            {
                                // Database-state message: break out and let the outer loop
                                // reconnect, up to MDB_RETRY_COUNT times in total.
                                if (exp.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                                {
                                    if (iRetryCount < MDB_RETRY_COUNT)
                                    {
                                        System.Threading.Thread.Sleep(MDB_DELAY);
                                        iRetryCount++;
                                        bReopenConnection = true;
                                        break;
                                    }
                                    else
                                    {
                                        WriteLogFile("Excp(InsertPatch_MDB(DB)).. Ex -- " + exp.Message.ToString(), 0, 1, 0, "");
                                    }
                                }
                                else if (exp.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                {
                                    // Lock message: sleep, then rerun the statement on the same
                                    // connection, at most MDB_RETRY_COUNT times in total.
                                    if (iRetryCount2 < MDB_RETRY_COUNT)
                                    {
                                        System.Threading.Thread.Sleep(MDB_DELAY);
                                        iRetryCount2++;
                                        continue;
                                    }
                                    else
                                    {
                                        WriteLogFile("Excp(InsertPatch_MDB(DB)).. Ex -- " + exp.Message.ToString(), 0, 1, 0, "");
                                    }
                                }
                                else if ((exp.Message.ToString().ToLower().Contains("system resource exceeded")) || 
                                    (exp.Message.ToString().ToLower().Contains("unspecified error")) || 
                                    (exp.Message.ToString().ToLower().Contains("could not update; currently locked")))
                                {
                                    sTrans_DBError = exp.Message.ToString();
                                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                                }
                                // Any insert error that was not retried is logged, and the loop
                                // ends. The method then reports failure.
                                WriteLogFile("Excp(InsertPatch_MDB(ExecuteNonQuery). Ex -- " + exp.Message.ToString(), 0, 1, 0, "");
                                bInsertFailed = true;
                                break;
                            }
                        }

                        // This continue leaves the using block, which disposes the connection
                        // before the outer loop opens a new one.
                        if (bReopenConnection)
                            continue;

                        // An error while closing is logged but does not change the result, which
                        // depends only on bInsertFailed.
                        try
                        {
                            con.Close();
                            con.Dispose();
                        }
                        catch (Exception exp)
                        {
                            if ((exp.Message.ToString().ToLower().Contains("system resource exceeded")) || 
                                (exp.Message.ToString().ToLower().Contains("unspecified error")) || 
                                (exp.Message.ToString().ToLower().Contains("could not update; currently locked"))) 
                            {
                                sTrans_DBError = exp.Message.ToString();
                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                            WriteLogFile("Excp(InsertPatch_MDB(con.Close)). Ex -- " + exp.Message.ToString(), 0, 1, 0, "");
                        }
                    }

                    if (strNpLog == "DB" || strNpLog == "DB-Trans")
                    {
                        swTransDB.Stop();
                        String sElapsedTimeMS = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                        WriteLogFile("InsertPatch_MDB() => swTransDB : " + sElapsedTimeMS, 0, 0, 0, "");
                        WriteLogFile("InsertPatch_MDB() => End.", 0, 0, 0, "");
                        WriteLogFile(" ", 0, 0, 0, "");
                    }

                    // false is returned when the insert failed without a retry, or when an
                    // exception reaches the outer catch and is not retried.
                    return !bInsertFailed;
                }
                catch (Exception exp)
                {
                    // Errors from opening the connection or building the statement come here. Only
                    // the database-state message is retried, and that retry shares iRetryCount
                    // with the inner catch.
                    if (exp.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                    {
                        if (iRetryCount < MDB_RETRY_COUNT)
                        {
                            System.Threading.Thread.Sleep(MDB_DELAY);
                            iRetryCount++;
                            continue;
                        }
                        else
                        {
                            WriteLogFile("Excp(InsertPatch_MDB(DB)).. Ex -- " + exp.Message.ToString(), 0, 1, 0, "");
                        }
                    }
                    else if ((exp.Message.ToString().ToLower().Contains("system resource exceeded")) || 
                        (exp.Message.ToString().ToLower().Contains("unspecified error")) || 
                        (exp.Message.ToString().ToLower().Contains("could not update; currently locked")))
                    {
                        sTrans_DBError = exp.Message.ToString();
                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                    }
                    WriteLogFile("Excp(InsertPatch_MDB()). Ex -- " + exp.Message.ToString(), 0, 1, 0, "");
                    WriteLogFile("InsertPatch_MDB() --> sConnString : " + sConnString, 0, 1, 0, "");
                    WriteLogFile("InsertPatch_MDB() --> query : " + sSQL, 0, 1, 0, "");

                    if (strNpLog == "DB" || strNpLog == "DB-Trans")
                    {
                        swTransDB.Stop();
                        String sElapsedTimeMS = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                        WriteLogFile("InsertPatch_MDB() => swTransDB : " + sElapsedTimeMS, 0, 0, 0, "");
                        WriteLogFile("InsertPatch_MDB() => End.", 0, 0, 0, "");
                        WriteLogFile(" ", 0, 0, 0, "");
                    }

                    // Every error that is not retried in this catch is reported to the caller as
                    // false.
                    return false;
                }
            }
        }
    }
}
