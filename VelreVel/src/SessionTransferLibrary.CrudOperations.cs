/*
 * Runs single SQL write statements against either a SQL Server database through SqlClient or an
 * OLE DB database, and updates catalog rows as a file's chunks are transferred. Every method
 * catches its own exceptions, logs them and reports failure through a false return. The caller is
 * never left to handle a thrown error, except when UpdateToBBCatalog's SqlClient Open fails.
 * Errors are recognised by lowercase substrings of the exception message; a few of them are stored
 * in sTrans_DBError and passed to WriteBackupErrorinSessioninfo. strNpLog chooses what gets
 * logged: "DB"/"DB-Trans" turns on timing through swTransDB, and "True"/"Trans" turns on detail.
 * MDB_RETRY_COUNT and MDB_DELAY limit and pace the OLE DB retries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Globalization;
using System.Threading;

namespace VelreVel
{
    // Part of TransferLibraryBase (TransferLibraryBase.cs): the catalog methods both
    // TransferLibrary and SessionTransferLibrary call.
    public partial class TransferLibraryBase
    {
        #region "Database function implementation"
      
        /// <summary>
        /// Runs one non-query statement and returns true only when ExecuteNonQuery reports more
        /// than zero rows. Zero rows or any exception gives false, and exceptions are logged rather
        /// than thrown. IsSQLTempDatabase selects the SqlClient path, which tries once, or the OLE
        /// DB path, which retries on two message texts. Example: an UPDATE matching 3 rows returns
        /// true, and one matching none returns false.
        /// </summary>
        protected bool Docrudoperation(string sTransConnString, string query)
        {
            //---Performance : Session Backup--------
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                // The timing block and the True/Trans detail block below are independent. With
                // strNpLog "DB", only timing and the raw query are logged; with "Trans", only the
                // masked connection string is.
                WriteLogFile("Calling Docrudoperation() => Begin.", 0, 0, 0, "");
                WriteLogFile("Docrudoperation() => query : " + query, 0, 0, 0, "");
                swTransDB.Start();
            }
            //---Performance : Session Backup--------

            bool bRetValue = false;

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling Docrudoperation().", 0, 1, 0, "");
                // The connection string passes through MaskConnStringSecrets, so its password
                // values are written to the log as *****.
                WriteLogFile("Docrudoperation() --> sTransConnString : " + MaskConnStringSecrets(sTransConnString), 0, 1, 0, "");
            }

            // There are two separate retry budgets, each capped by MDB_RETRY_COUNT. iTryCount
            // counts reconnects after "placed in a state by user", and iCurTime counts in-place
            // reruns after "currently locked". Both are declared outside the loop, so they persist
            // across reconnects. Example: with a cap of 2, the third such failure is logged and
            // the call ends with false.
            int iTryCount = 0;
            int iCurTime = 0;

            // Each pass opens a fresh connection. The break at the bottom ends the loop unless a
            // reconnect retry sends control back here.
            while (true)
            {
                bool bReconnect = false;
                try
                {
                    if (IsSQLTempDatabase == true)
                    {
                        // SQL Server path: a single attempt. Every failure is logged and falls
                        // through to the final break with false.
                        using (SqlConnection connSQL = new SqlConnection(sTransConnString))
                        {
                            connSQL.Open();

                            using (SqlCommand cmdTrans = new SqlCommand(query, connSQL))
                            {
                                try
                                {
                                    // lock (this) serialises ExecuteNonQuery across threads that
                                    // share this instance. The same lock is taken in
                                    // Docrudoperation_SQL, so the two methods never run commands
                                    // at once on one object.
                                    lock (this)
                                    {
                                        cmdTrans.CommandTimeout = intCommandTimeOut;
                                        bRetValue = ((cmdTrans.ExecuteNonQuery() > 0) ? true : false);
                                    }
                                    // This explicit Dispose comes on top of the using block's
                                    // disposal.
                                    cmdTrans.Dispose();
                                }
                                catch (Exception ex1)
                                {
                                    bRetValue = false;
                                    // These three texts are also copied to sTrans_DBError and
                                    // reported through WriteBackupErrorinSessioninfo. All other
                                    // errors are only logged.
                                    if (ex1.Message.ToString().ToLower().Contains("system resource exceeded") || ex1.Message.ToString().ToLower().Contains("unspecified error") || ex1.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                    {
                                        sTrans_DBError = ex1.Message.ToString();
                                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                                    }
                                    WriteLogFile("Excp(Docrudoperation()). Ex -- " + ex1.Message.ToString(), 0, 1, 0, "");
                                    WriteLogFile("Docrudoperation() --> Trans. ConnString : " + MaskConnStringSecrets(sTransConnString), 0, 1, 0, "");
                                    WriteLogFile("Docrudoperation() --> Query : " + query, 0, 1, 0, "");
                                }
                            }

                            // A failure while closing forces the result to false, even if the
                            // command already changed rows.
                            try
                            {
                                connSQL.Close();
                                connSQL.Dispose();
                            }
                            catch (Exception ex2)
                            {
                                bRetValue = false;
                                if (ex2.Message.ToString().ToLower().Contains("system resource exceeded") || ex2.Message.ToString().ToLower().Contains("unspecified error") || ex2.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                {
                                    sTrans_DBError = ex2.Message.ToString();
                                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                                }
                                WriteLogFile("Excp(Docrudoperation(con.Close)). Ex -- " + ex2.Message.ToString(), 0, 1, 0, "");
                            }
                        }

                    }
                    else
                    {
                        // OLE DB path. The inner loop lets a locked-record retry rerun the command
                        // on the open connection. A reconnect retry instead leaves both loops so
                        // that a new connection is opened.
                        using (OleDbConnection conTrans = new OleDbConnection(sTransConnString))
                        {
                            // An exception from Open skips the inner loop and goes to the outer
                            // catch, where only the "placed in a state by user" message is
                            // retried.
                            conTrans.Open();

                            while (true)
                            {
                                using (OleDbCommand cmdTrans = new OleDbCommand(query, conTrans))
                                {
                                    try
                                    {
                                        lock (this)
                                        {
                                            cmdTrans.CommandTimeout = intCommandTimeOut;
                                            // The same row-count rule as the SQL Server path
                                            // applies. Creating the command outside the inner try
                                            // means a construction failure also lands in the outer
                                            // catch.
                                            bRetValue = ((cmdTrans.ExecuteNonQuery() > 0) ? true : false);
                                        }
                                        cmdTrans.Dispose();
                                    }
                                    catch (Exception ex1)
                                    {
                                        bRetValue = false;
                                        // "placed in a state by user" waits MDB_DELAY, counts in
                                        // iTryCount and breaks with bReconnect set. The using
                                        // block then disposes this connection, and the outer loop
                                        // opens a new one.
                                        if (ex1.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                                        {
                                            if (iTryCount < MDB_RETRY_COUNT)
                                            {
                                                Thread.Sleep(MDB_DELAY);
                                                iTryCount = iTryCount + 1;
                                                bReconnect = true;
                                                break;
                                            }
                                            else
                                            {
                                                WriteLogFile("Excp(Docrudoperation(DB)).. Ex -- " + ex1.Message.ToString(), 0, 1, 0, "");
                                            }
                                        }

                                        // "currently locked" waits MDB_DELAY and reruns the
                                        // command in the inner loop, counted by iCurTime. Once a
                                        // budget is spent, the message is logged and handling
                                        // falls through to the common logging, which leaves the
                                        // result false.
                                        if (ex1.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                        {
                                            if (iCurTime < MDB_RETRY_COUNT)
                                            {
                                                Thread.Sleep(MDB_DELAY);
                                                iCurTime = iCurTime + 1;
                                                continue;
                                            }
                                            else
                                            {
                                                WriteLogFile("Excp(Docrudoperation(DB)).. Ex -- " + ex1.Message.ToString(), 0, 1, 0, "");
                                            }
                                        }
                                        else if (ex1.Message.ToString().ToLower().Contains("system resource exceeded") || ex1.Message.ToString().ToLower().Contains("unspecified error") || ex1.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                        {
                                            sTrans_DBError = ex1.Message.ToString();
                                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                                        }
                                        WriteLogFile("Excp(Docrudoperation()). Ex -- " + ex1.Message.ToString(), 0, 1, 0, "");
                                        WriteLogFile("Docrudoperation() --> Trans. ConnString : " + MaskConnStringSecrets(sTransConnString), 0, 1, 0, "");
                                        WriteLogFile("Docrudoperation() --> Query : " + query, 0, 1, 0, "");
                                    }
                                }

                                // This runs once the command has succeeded, or once its error was
                                // handled without a retry. The break below then leaves the inner
                                // loop.
                                try
                                {
                                    conTrans.Close();
                                    conTrans.Dispose();
                                }
                                catch (Exception ex2)
                                {
                                    bRetValue = false;
                                    // Close failures go through the same classification as command
                                    // failures, so an error while closing can also trigger a
                                    // reconnect or a locked-record wait.
                                    if (ex2.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                                    {
                                        if (iTryCount < MDB_RETRY_COUNT)
                                        {
                                            Thread.Sleep(MDB_DELAY);
                                            iTryCount = iTryCount + 1;
                                            bReconnect = true;
                                            break;
                                        }
                                        else
                                        {
                                            WriteLogFile("Excp(Docrudoperation(DB)).. Ex -- " + ex2.Message.ToString(), 0, 1, 0, "");
                                        }
                                    }

                                    if (ex2.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                    {
                                        if (iCurTime < MDB_RETRY_COUNT)
                                        {
                                            Thread.Sleep(MDB_DELAY);
                                            iCurTime = iCurTime + 1;
                                            continue;
                                        }
                                        else
                                        {
                                            WriteLogFile("Excp(Docrudoperation(DB)).. Ex -- " + ex2.Message.ToString(), 0, 1, 0, "");
                                        }
                                    }
                                    else if (ex2.Message.ToString().ToLower().Contains("system resource exceeded") || ex2.Message.ToString().ToLower().Contains("unspecified error") || ex2.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                    {
                                        sTrans_DBError = ex2.Message.ToString();
                                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                                    }
                                    WriteLogFile("Excp(Docrudoperation(con.Close)). Ex -- " + ex2.Message.ToString(), 0, 1, 0, "");
                                }
                                // Without this break the inner loop would run the command again
                                // after the connection was closed.
                                break;
                            }
                        }

                        // A reconnect request restarts the outer loop after the using block has
                        // disposed the old connection.
                        if (bReconnect)
                            continue;
                    }
                }
                catch (Exception ex)
                {
                    // Reached when opening the connection or building the command throws. Only
                    // "placed in a state by user" is retried here, using the shared iTryCount; any
                    // other error is logged and the result stays false.
                    if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                    {
                        if (iTryCount < MDB_RETRY_COUNT)
                        {
                            Thread.Sleep(MDB_DELAY);
                            iTryCount = iTryCount + 1;
                            continue;
                        }
                        else
                        {
                            WriteLogFile("Excp(Docrudoperation(DB)).. Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                        }
                    }
                    else if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sTrans_DBError = ex.Message.ToString();
                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                    }
                    WriteLogFile("Excp(Docrudoperation()). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                    WriteLogFile("Docrudoperation() --> Trans. ConnString : " + MaskConnStringSecrets(sTransConnString), 0, 1, 0, "");
                    WriteLogFile("Docrudoperation() --> Query : " + query, 0, 1, 0, "");
                }
                // Every path that does not ask for a retry ends the loop here.
                break;
            }

            //---Performance : Session Backup--------
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                // Timing is stopped and logged only when it was started at entry, under the same
                // strNpLog test.
                swTransDB.Stop();
                string strTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);

                WriteLogFile("Docrudoperation() => swTransDB : " + strTime, 0, 0, 0, "");
                WriteLogFile("Docrudoperation() => End.", 0, 0, 0, "");
                WriteLogFile(" ", 0, 0, 0, "");
            }
            //---Performance : Session Backup--------

            return bRetValue;
        }
        
        /// <summary>
        /// SQL Server-only counterpart of Docrudoperation's SqlClient branch. It applies the same
        /// rule that a result is true only when rows are affected, has no retry loop, and logs
        /// errors instead of throwing them.
        /// </summary>
        protected bool Docrudoperation_SQL(string sTransConnString, string query)
        {
            //---Performance : Session Backup--------
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling Docrudoperation_SQL() => Begin.", 0, 0, 0, "");
                WriteLogFile("Docrudoperation_SQL() => query : " + query, 0, 0, 0, "");
                swTransDB.Start();
            }
            //---Performance : Session Backup--------

            bool bRetValue = false;

            // With "True" or "Trans", the masked connection string is logged before the attempt.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling Docrudoperation_SQL().", 0, 1, 0, "");
                WriteLogFile("Docrudoperation_SQL() --> sTransConnString : " + MaskConnStringSecrets(sTransConnString), 0, 1, 0, "");
            }

            try
            {
                using (SqlConnection connSQL = new SqlConnection(sTransConnString))
                {
                    // If Open throws, the outer catch only logs the error. Unlike a command
                    // failure, it is not passed to WriteBackupErrorinSessioninfo.
                    connSQL.Open();

                    using (SqlCommand cmdTrans = new SqlCommand(query, connSQL))
                    {
                        try
                        {
                            lock (this)
                            {
                                cmdTrans.CommandTimeout = intCommandTimeOut;
                                bRetValue = ((cmdTrans.ExecuteNonQuery() > 0) ? true : false);
                            }
                            cmdTrans.Dispose();
                        }
                        catch (Exception ex)
                        {
                            bRetValue = false;
                            // Only these three message texts are stored in sTrans_DBError and
                            // reported. Other command errors are logged and give false.
                            if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                sTrans_DBError = ex.Message.ToString();
                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                            WriteLogFile("Excp(Docrudoperation_SQL()). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                            WriteLogFile("Docrudoperation_SQL() --> Trans. ConnString : " + MaskConnStringSecrets(sTransConnString), 0, 1, 0, "");
                            WriteLogFile("Docrudoperation_SQL() --> Query : " + query, 0, 1, 0, "");
                        }
                    }

                    // A failure while closing forces false, even after the command changed rows.
                    try
                    {
                        connSQL.Close();
                        connSQL.Dispose();
                    }
                    catch (Exception ex)
                    {
                        bRetValue = false;
                        if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sTrans_DBError = ex.Message.ToString();
                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                        }
                        WriteLogFile("Excp(Docrudoperation_SQL(con.Close)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                    }
                }
            }
            catch (Exception ex)
            {
                // The result stays false. The query and the masked connection string are logged to
                // help identify the failing statement.
                WriteLogFile("Excp(Docrudoperation_SQL()). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                WriteLogFile("Docrudoperation_SQL() --> Trans. ConnString : " + MaskConnStringSecrets(sTransConnString), 0, 1, 0, "");
                WriteLogFile("Docrudoperation_SQL() --> Query : " + query, 0, 1, 0, "");
            }

            //---Performance : Session Backup--------
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                swTransDB.Stop();
                string strTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);

                WriteLogFile("Docrudoperation_SQL() => swTransDB : " + strTime, 0, 0, 0, "");
                WriteLogFile("Docrudoperation_SQL() => End.", 0, 0, 0, "");
                WriteLogFile(" ", 0, 0, 0, "");
            }
            //---Performance : Session Backup--------

            return bRetValue;
        }

        /// <summary>
        /// Returns true whenever no exception reaches the outer catch, even if the command
        /// affected no rows. The row count is only logged. A failed retry returns false.
        /// </summary>
        private bool InsertPrimaerySplitData(string sConnString, string query)
        {
            //---Performance : Session Backup--------
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling InsertPrimaerySplitData() => Begin.", 0, 0, 0, "");
                swTransDB.Start();
            }
            //---Performance : Session Backup--------

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling InsertPrimaerySplitData().", 0, 1, 0, "");
            }

            try
            {
                using (OleDbConnection conTrans = new OleDbConnection(sConnString))
                {
                    // OLE DB only, using intCommandTimeOut. There is no lock here, unlike
                    // Docrudoperation.
                    conTrans.Open();

                    try
                    {
                        using (OleDbCommand cmdTrans = new OleDbCommand(query, conTrans))
                        {
                            cmdTrans.CommandTimeout = intCommandTimeOut;
                            // The row count is captured solely so it can be logged.
                            int iReturn = cmdTrans.ExecuteNonQuery();
                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("InsertPrimaerySplitData() --> query Results: iReturn : " + iReturn, 0, 1, 0, "");
                            }
                            cmdTrans.Dispose();
                        }
                    }
                    catch (Exception ex1)
                    {
                        // On the first command failure, the error is classified and logged. The
                        // connection is then closed and reopened, and the same query runs once
                        // more.
                        if (ex1.Message.ToString().ToLower().Contains("system resource exceeded") || ex1.Message.ToString().ToLower().Contains("unspecified error") || ex1.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sTrans_DBError = ex1.Message.ToString();
                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                        }
                        WriteLogFile("Excp(InsertPrimaerySplitData(command)). Ex -- " + ex1.Message.ToString(), 0, 1, 0, "");
                        conTrans.Close();
                        // Reopens the same connection object after Close. An exception here
                        // escapes to the outer catch, which returns false.
                        conTrans.Open();
                        try
                        {
                            // The second attempt has no further retry. Its row count is not
                            // logged.
                            using (OleDbCommand cmdTrans = new OleDbCommand(query, conTrans))
                            {
                                cmdTrans.CommandTimeout = intCommandTimeOut;
                                cmdTrans.ExecuteNonQuery();
                                cmdTrans.Dispose();
                            }
                        }
                        catch (Exception ex)
                        {
                            if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                sTrans_DBError = ex1.Message.ToString();
                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                            // The rethrow leaves the using block, which disposes the connection,
                            // and skips the close block below. The outer catch then turns it into
                            // false.
                            throw;
                        }
                    }

                    // Errors while closing are logged and, for the three known texts, reported.
                    // They do not change the true result.
                    try
                    {
                        conTrans.Close();
                        conTrans.Dispose();
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sTrans_DBError = ex.Message.ToString();
                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                        }
                        WriteLogFile("Excp(InsertPrimaerySplitData(con.Close)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                    }
                }

                //---Performance : Session Backup--------
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string strTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);

                    WriteLogFile("InsertPrimaerySplitData() => swTransDB : " + strTime, 0, 0, 0, "");
                    WriteLogFile("InsertPrimaerySplitData() => End.", 0, 0, 0, "");
                    WriteLogFile(" ", 0, 0, 0, "");
                }
                //---Performance : Session Backup--------

                return true;
            }
            catch (Exception ex)
            {
                // A failed Open on either attempt also ends here and returns false.
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                WriteLogFile("Excp(InsertPrimaerySplitData()). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                WriteLogFile("InsertPrimaerySplitData() --> sConnString : " + MaskConnStringSecrets(sConnString), 0, 1, 0, "");
                WriteLogFile("InsertPrimaerySplitData() --> query : " + query, 0, 1, 0, "");

                //---Performance : Session Backup--------
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    // Timing is stopped on this failure path too, so every exit that started
                    // swTransDB also stops it.
                    swTransDB.Stop();
                    string strTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);

                    WriteLogFile("InsertPrimaerySplitData() => swTransDB : " + strTime, 0, 0, 0, "");
                    WriteLogFile("InsertPrimaerySplitData() => End.", 0, 0, 0, "");
                    WriteLogFile(" ", 0, 0, 0, "");
                }
                //---Performance : Session Backup--------

                return false;
            }
        }

        /// <summary>
        /// Parses the connection string with DbConnectionStringBuilder and replaces the value of
        /// each key that contains "password" or equals "pwd", case-insensitively, with *****.
        /// Example: a key named "Jet OLEDB:Database Password" contains "password" and is masked.
        /// The rebuilt string from the builder is returned.
        /// </summary>
        private static string MaskConnStringSecrets(string sConnString)
        {
            try
            {
                DbConnectionStringBuilder connBuilder = new DbConnectionStringBuilder();
                connBuilder.ConnectionString = sConnString;

                // Keys are copied into a list first, because assigning through the indexer while
                // enumerating connBuilder.Keys would change the collection being enumerated.
                List<string> keys = new List<string>();
                foreach (string key in connBuilder.Keys)
                    keys.Add(key);

                foreach (string key in keys)
                {
                    string lowerKey = key.ToLower();
                    if (lowerKey.Contains("password") || lowerKey == "pwd")
                        connBuilder[key] = "*****";
                }
                return connBuilder.ConnectionString;
            }
            catch (Exception)
            {
                // If the string cannot be parsed, the whole value is replaced, so none of it
                // reaches the log.
                return "*****";
            }
        }
        #endregion

        #region "Helper function implementation"
        /// <summary>
        /// Marks a transferred file in the catalog and returns whether the update took effect.
        /// IsCatalogTable takes precedence over IsLastFile. A Catalog row gets Status 2,
        /// ModifiedDate, DateStamp and BBChunkCount; the last file of a BBCatalog entry gets
        /// DateStamp, FileSize and Status 2; any other call updates only FileSize.
        /// TotalChunckTransferCount supplies both BBChunkCount and FileSize. DBType 0 uses OLE DB
        /// with retries, DBType 1 uses SqlClient without them, and any other DBType runs nothing
        /// and returns false.
        /// </summary>
        protected bool UpdateToBBCatalog(long BBCatID, int TotalChunckCount, int TotalChunckTransferCount, string BBOriginalName, string Extension, bool IsCatalogTable, bool IsLastFile, string sTransConnString, bool IsPlugin)
        {
            bool bRetVal = false;
            string query = "";
            string qryRetry = "";
            bool IsZeroRowAffected = false;
            bool bFirstPassOk = false;
            string strTime = "";
            string strDate = "";
            // Single quotes are doubled because the extension is placed inside a quoted SQL
            // literal; null becomes an empty string. Example: a'b becomes a''b.
            string strExtension = (Extension ?? "").Replace("'", "''");

            if (IsCatalogTable)
            {
                // Plugin entries use the current UTC time, while other entries use the file's
                // modified time from getModifiedFileDateTime.
                if (IsPlugin)
                {
                    DateTime utcTimeNow = DateTime.UtcNow;
                    utcTimeNow = utcTimeNow.ToUniversalTime();
                    // For DBType 1, the time uses the invariant MM/dd/yyyy h:mm:ss tt pattern.
                    // Otherwise, the default ToString formats it with the current culture.
                    if (DBType == 1)
                        strDate = utcTimeNow.ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture);
                    else
                        strDate = utcTimeNow.ToString();
                }
                else
                //--Use File DateTime
                {
                    strDate = getModifiedFileDateTime(BBOriginalName);
                }
                // DateStamp takes the local clock, not UTC, and always uses the invariant pattern
                // whatever DBType is.
                strTime = System.DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture);

                // BBCatID and Extension together select the row, so a row with the same BBCatID
                // but another extension is left unchanged.
                query = "UPDATE [Catalog]" +
                          " SET [Status] = 2" +
                            ", [ModifiedDate] = '" + strDate + "'" +
                            ", [DateStamp] = '" + strTime +
                            "', [BBChunkCount] = " + TotalChunckTransferCount +
                        " WHERE [BBCatID] = " + BBCatID +
                        " AND [Extension] = '" + strExtension + "'";

                // A second pass runs only for the catalog table, 2 seconds after the first. It
                // touches only rows still in Status 3, and zero rows there counts as success when
                // the first pass updated a row.
                // Example: if the first pass set 1 row and the retry matches 0, the result is
                // true.
                qryRetry = "UPDATE [Catalog]" +
                          " SET [Status] = 2" +
                            ", [ModifiedDate] = '" + strDate + "'" +
                            ", [DateStamp] = '" + strTime +
                            "', [BBChunkCount] = " + TotalChunckTransferCount +
                        " WHERE [BBCatID] = " + BBCatID +
                        " AND [Status] = 3" +
                        " AND [Extension] = '" + strExtension + "'";
            }
            else if (IsLastFile)
            {
                // For the last file, the chosen date goes to DateStamp rather than ModifiedDate.
                // No retry query is built, so only one pass runs.
                if (IsPlugin)
                {
                    DateTime utcTimeNow = DateTime.UtcNow;
                    utcTimeNow = utcTimeNow.ToUniversalTime();
                    if (DBType == 1)
                        strDate = utcTimeNow.ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture);
                    else
                        strDate = utcTimeNow.ToString();
                }
                else
                //--Use File DateTime
                {
                    strDate = getModifiedFileDateTime(BBOriginalName);
                }

                if (strNpLog == "True" || strNpLog == "Trans")
                    WriteLogFile("UpdateToBBCatalog => BBOriginalName-ModifiedFileDateTime: " + strDate.ToString(), 0, 1, 0, "");

                // Status 2 is set here as well, together with the final FileSize.
                query = "UPDATE [BBCatalog]" +
                        " SET [DateStamp] = '" + strDate + "'" +
                        ", [FileSize] = " + TotalChunckTransferCount +
                        ", [Status] = 2" +
                        " WHERE [BBCatID] = " + BBCatID;
            }
            else
            {
                // Intermediate chunks only refresh FileSize with the running transfer count; they
                // change neither the status nor any date.
                query = "UPDATE [BBCatalog]" +
                        " SET [FileSize] = " + TotalChunckTransferCount +
                        " WHERE [BBCatID] = " + BBCatID;
            }


            if (strNpLog == "True" || strNpLog == "Trans")
                WriteLogFile("UpdateToBBCatalog => Query: " + query.ToString(), 0, 1, 0, "");

            // There are at most two passes: the first runs query and, for the Catalog table only,
            // a second runs qryRetry. IsZeroRowAffected is set after the first pass whatever its
            // row count, so it marks the second pass.
            while (true)
            {
                if (IsZeroRowAffected)
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                        WriteLogFile("UpdateToBBCatalog => QueryRetry: " + qryRetry.ToString(), 0, 1, 0, "");
                }

                // The retry counters are declared inside this loop, so the second pass starts with
                // fresh budgets.
                int iTryCount = 0;
                int iCurTime = 0;

                if (DBType == 0)
                {
                    bool bRetryQuery = false;
                    while (true)
                    {
                        OleDbConnection conTrans = null;
                        try
                        {
                            // Each reconnect creates a new OleDbConnection. The finally below
                            // closes it after every command attempt.
                            conTrans = new OleDbConnection(sTransConnString);

                            if (conTrans.State == ConnectionState.Open)
                            {
                                conTrans.Close();
                            }

                            conTrans.Open();

                            bool bReconnect = false;
                            while (true)
                            {
                                try
                                {
                                    using (OleDbCommand cmdTrans = new OleDbCommand())
                                    {
                                        cmdTrans.Connection = conTrans;
                                        // IsZeroRowAffected selects qryRetry on the second pass
                                        // and query on the first.
                                        if (IsZeroRowAffected)
                                            cmdTrans.CommandText = qryRetry;
                                        else
                                            cmdTrans.CommandText = query;

                                        // A CommandTimeout of 0 means ADO.NET waits without limit.
                                        // This differs from intCommandTimeOut, which the other
                                        // methods use.
                                        cmdTrans.CommandTimeout = 0;
                                        int retVal = cmdTrans.ExecuteNonQuery();
                                        if (strNpLog == "True" || strNpLog == "Trans")
                                            WriteLogFile("UpdateToBBCatalog => retVal: " + retVal.ToString(), 0, 1, 0, "");

                                        // Any nonzero row count counts as success.
                                        if (retVal != 0)
                                        {
                                            bRetVal = true;
                                        }
                                        else
                                        {
                                            bRetVal = false;
                                        }

                                        // On the retry pass, zero rows means the first pass
                                        // already moved the row out of Status 3, so the first
                                        // pass's result stands.
                                        if (IsZeroRowAffected)
                                            if (retVal == 0) bRetVal = bFirstPassOk;

                                        cmdTrans.Dispose();
                                    }
                                }
                                catch (Exception exTrans)
                                {
                                    // An exception leaves bRetVal unchanged, so a failure on the
                                    // second pass keeps the first pass's result. "placed in a
                                    // state by user" and "requires an open and available
                                    // connection" both use iTryCount and reconnect after
                                    // MDB_DELAY.
                                    if (exTrans.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                                    {
                                        if (iTryCount < MDB_RETRY_COUNT)
                                        {
                                            Thread.Sleep(MDB_DELAY);
                                            iTryCount = iTryCount + 1;
                                            bReconnect = true;
                                            break;
                                        }
                                        else
                                        {
                                            WriteLogFile("Excp(UpdateToBBCatalog(DB)).. Ex 1-- " + exTrans.Message.ToString(), 0, 1, 0, "");
                                        }
                                    }

                                    if (exTrans.Message.ToString().ToLower().Contains("requires an open and available connection"))
                                    {
                                        if (iTryCount < MDB_RETRY_COUNT)
                                        {
                                            Thread.Sleep(MDB_DELAY);
                                            iTryCount = iTryCount + 1;
                                            bReconnect = true;
                                            break;
                                        }
                                        else
                                        {
                                            WriteLogFile("Excp(UpdateToBBCatalog(DB)).. Ex 2-- " + exTrans.Message.ToString(), 0, 1, 0, "");
                                        }
                                    }

                                    // "currently locked" reruns the command in the inner loop
                                    // under iCurTime. Any other message is logged together with
                                    // whichever query was running.
                                    if (exTrans.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                    {
                                        if (iCurTime < MDB_RETRY_COUNT)
                                        {
                                            Thread.Sleep(MDB_DELAY);
                                            iCurTime = iCurTime + 1;
                                            continue;
                                        }
                                        else
                                        {
                                            WriteLogFile("Excp(UpdateToBBCatalog(DB)).. Ex 3-- " + exTrans.Message.ToString(), 0, 1, 0, "");
                                        }
                                    }
                                    else
                                    {
                                        if (exTrans.Message.ToString().ToLower().Contains("system resource exceeded") || exTrans.Message.ToString().ToLower().Contains("unspecified error") || exTrans.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                        {
                                            sTrans_DBError = exTrans.Message.ToString();
                                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                                        }
                                        WriteLogFile("Excp(UpdateToBBCatalog()) Ex: " + exTrans.Message.ToString(), 0, 1, 0, "");
                                        if (IsZeroRowAffected)
                                            WriteLogFile("Excp(UpdateToBBCatalog()) QueryRetry: " + qryRetry.ToString(), 0, 1, 0, "");
                                        else
                                            WriteLogFile("Excp(UpdateToBBCatalog()) Query: " + query.ToString(), 0, 1, 0, "");
                                    }
                                }
                                finally
                                {
                                    // The connection is closed after every attempt, including one
                                    // that ends in a retry.
                                    conTrans.Close();
                                    conTrans.Dispose();
                                }
                                break;
                            }

                            // A reconnect skips the pass switch below, so the same query is
                            // retried on a new connection.
                            if (bReconnect)
                                continue;

                            // bFirstPassOk records the first pass before the switch to qryRetry.
                            // bRetryQuery then restarts the outer loop.
                            if (IsCatalogTable && (!IsZeroRowAffected))
                            {
                                bFirstPassOk = bRetVal;
                                IsZeroRowAffected = true;
                                Thread.Sleep(2000);
                                bRetryQuery = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Reached when creating or opening the connection throws. Only "placed
                            // in a state by user" is retried, using the shared iTryCount; any
                            // other error is logged.
                            if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                            {
                                if (iTryCount < MDB_RETRY_COUNT)
                                {
                                    Thread.Sleep(MDB_DELAY);
                                    iTryCount = iTryCount + 1;
                                    continue;
                                }
                                else
                                {
                                    WriteLogFile("Excp(UpdateToBBCatalog(DB)).. Ex 4-- " + ex.Message.ToString(), 0, 1, 0, "");
                                }
                            }
                            else
                            {
                                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                {
                                    sTrans_DBError = ex.Message.ToString();
                                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                                }
                                WriteLogFile("Excp(UpdateToBBCatalog()) Ex: " + ex.Message.ToString(), 0, 1, 0, "");
                            }
                        }
                        break;
                    }

                    // bRetryQuery has left the inner loop and now restarts the outer one for the
                    // second pass.
                    if (bRetryQuery)
                        continue;
                }
                else if (DBType == 1)
                {
                    // SqlClient path: one attempt per pass, with no message-based retry. Open sits
                    // outside the try blocks, so an exception from it is not caught here and
                    // leaves the method.
                    SqlCommand cmdTrans;
                    SqlConnection conTrans = new SqlConnection(sTransConnString);

                    conTrans.Open();
                    try
                    {
                        try
                        {
                            // The same choice between query and qryRetry applies, keyed on
                            // IsZeroRowAffected.
                            if (IsZeroRowAffected)
                                cmdTrans = new SqlCommand(qryRetry, conTrans);
                            else
                                cmdTrans = new SqlCommand(query, conTrans);

                            cmdTrans.CommandType = CommandType.Text;
                            cmdTrans.CommandTimeout = 0;
                            int retVal = cmdTrans.ExecuteNonQuery();
                            if (strNpLog == "True" || strNpLog == "Trans")
                                WriteLogFile("UpdateToBBCatalog => retVal: " + retVal.ToString(), 0, 1, 0, "");

                            if (retVal != 0)
                            {
                                bRetVal = true;
                            }
                            else
                            {
                                bRetVal = false;
                            }

                            // On the second pass, zero rows falls back to bFirstPassOk, as on the
                            // OLE DB path.
                            if (IsZeroRowAffected)
                                if (retVal == 0) bRetVal = bFirstPassOk;

                            cmdTrans.Dispose();
                        }
                        catch (Exception exTrans)
                        {
                            // A failed command is logged with its query, and bRetVal keeps its
                            // earlier value.
                            WriteLogFile("Excp(UpdateToBBCatalog()) Ex: " + exTrans.Message.ToString(), 0, 1, 0, "");
                            if (IsZeroRowAffected)
                                WriteLogFile("Excp(UpdateToBBCatalog()) QueryRetry: " + qryRetry.ToString(), 0, 1, 0, "");
                            else
                                WriteLogFile("Excp(UpdateToBBCatalog()) Query: " + query.ToString(), 0, 1, 0, "");
                        }
                        finally
                        {
                            // The connection is closed before the pass switch, so the second pass
                            // opens a new connection.
                            conTrans.Close();
                            conTrans.Dispose();
                        }

                        // The same pass switch as the OLE DB path; continue restarts the outer
                        // loop directly.
                        if (IsCatalogTable && (!IsZeroRowAffected))
                        {
                            bFirstPassOk = bRetVal;
                            IsZeroRowAffected = true;
                            Thread.Sleep(2000);
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reached only by errors outside the inner try, such as one thrown while
                        // closing. It is logged, and bRetVal keeps its value.
                        WriteLogFile("Excp(UpdateToBBCatalog()) Ex: " + ex.Message.ToString(), 0, 1, 0, "");
                    }
                }
                // Ends the loop after the final pass, or at once when DBType is neither 0 nor 1.
                break;
            }

            // Final detail logging of the name, result and table kind, under True/Trans only.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("UpdateToBBCatalog => BBOriginalName: " + BBOriginalName.ToString(), 0, 1, 0, "");
                WriteLogFile("UpdateToBBCatalog => bReturn: " + bRetVal.ToString(), 0, 1, 0, "");
                WriteLogFile("UpdateToBBCatalog => IsCatalogTable: " + IsCatalogTable.ToString(), 0, 1, 0, "");
            }
            // Only a successful Catalog update for a non-plugin file with a non-empty name calls
            // ResetArchieveBit. BBCatalog updates never do.
            if (IsCatalogTable & bRetVal)
            {
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("UpdateToBBCatalog => BBOriginalName: " + BBOriginalName.ToString(), 0, 1, 0, "");
                    WriteLogFile("UpdateToBBCatalog => bReturn: " + bRetVal.ToString(), 0, 1, 0, "");
                    WriteLogFile("UpdateToBBCatalog => IsCatalogTable: " + IsCatalogTable.ToString(), 0, 1, 0, "");
                }
                if (!IsPlugin)
                    if (!string.IsNullOrEmpty(BBOriginalName))
                        ResetArchieveBit(BBOriginalName);
            }

            return bRetVal;
        }
        #endregion
    }
}
