/*
 * Deletes or marks one finished catalogue row in a temporary transfer database, using SqlClient
 * when IsSQLTempDatabase is set and OLE DB otherwise. With bRetryInte set, the row with intFileID
 * is deleted, and when bSplit is set and catID is positive its Split rows are deleted first;
 * without bRetryInte, the row's ProcessStage is set to '5' and bTransferwithOldClient is raised.
 * Errors from single commands are logged, and for some messages stored in sTrans_DBError and
 * session info, without changing the result; only errors that reach the outermost catch give
 * false. On the OLE DB path, locked errors retry the same command after MDB_DELAY, while "placed
 * in a state by user" errors restart the whole attempt on a new connection. strNpLog controls the
 * trace and timing lines, and MaskConnStringSecrets hides passwords in the logged connection
 * strings.
 */
using System;
using System.Data.Common;
using System.Data.OleDb;
using System.Windows.Forms;
using System.Data.SqlClient;



namespace VelreVel
{
    #region Public Class TransferLibrary
    public partial class TransferLibrary
    {
        #region Transfer Library

        #region ClearCatalogTempforServerTransfer_MDB() => handles SQL
        /// <summary>
        /// Clears the Catalog temp entry.
        /// </summary>
        /// <returns><c>true</c>, if the temporary file was entry deleted, <c>false</c> otherwise.</returns>
        /// <param name="sConnString">Connection string.</param>
        /// <param name="intFileID">Int file identifier.</param>
        /// <param name="bRetryInte">If set to <c>true</c> b retry inte.</param>
        private bool ClearCatalogTempforServerTransfer_MDB(string sConnString, int intFileID, bool bRetryInte, bool bSplit = false, long catID = 0)
        {
            // "DB" and "DB-Trans" time the call with swTransDB and write begin and end markers,
            // while "True" and "Trans" write the trace lines below; error lines are written
            // whatever the mode.
            if (this.strNpLog == "DB" || this.strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling ClearCatalogTempforServerTransfer_MDB() => Begin.", 0, 0);
                // The stopwatch is started once, before the retry loop, so the elapsed time logged
                // at the end includes every sleep and restart.
                this.swTransDB.Start();
            }

            if (this.strNpLog == "True" || this.strNpLog == "Trans")
            {
                WriteLogFile("Calling ClearCatalogTempforServerTransfer_MDB().", 0);
            }

            // strSQL stays empty until a branch picks a statement, so a failure before that point
            // logs an empty query in the outer catch.
            string strSQL = "";
            string strSplit = "";
            // intCatTempTriesALL counts lock retries and is never reset, so the Split delete, the
            // row command and every restart share one budget of MDB_RETRY_COUNT; intCatTempTries
            // counts restarts after "placed in a state by user" errors.
            int intCatTempTriesALL = 0;
            int intCatTempTries = 0;

            // strTableName names an INI section used for the progress text, not a database table.
            string strTableName;
            // Each pass is one full attempt; only the continue in the outer catch starts another.
            // Leaving the using block by that exception disposes the connection, so the next pass
            // opens a fresh one.
            while (true)
            {
                try
                {
                    // Both providers run the same steps, but only the OLE DB branch retries
                    // individual commands.
                    if (IsSQLTempDatabase)
                    {
                        using (SqlConnection con = new SqlConnection(sConnString))
                        {
                            // bRetryInte chooses between deleting the row and marking it with
                            // ProcessStage '5'; the Split cleanup and the progress text belong
                            // only to the delete.
                            if (bRetryInte == true)
                            {
                                if (bSplit)
                                {
                                    // A catID of zero, which is the default, or a negative one
                                    // skips the Split delete, and the row delete below runs on its
                                    // own.
                                    if (catID > 0)
                                    {
                                        strSplit = "Delete from [Split] Where [CatID] = @CatID";
                                        // This connection is opened for the Split delete, closed
                                        // again below, and reopened before the row command.
                                        con.Open();

                                        // On the SqlClient path a failing Split delete is not
                                        // retried: the error is logged and the row delete still
                                        // runs.
                                        try
                                        {
                                            using (SqlCommand sqlCommand = new SqlCommand(strSplit, con))
                                            {
                                                sqlCommand.Parameters.AddWithValue("@CatID", catID);
                                                // Locking on this instance keeps command execution
                                                // from running alongside other code that locks on
                                                // the same object.
                                                lock (this)
                                                {
                                                    // CommandTimeout is in seconds, so intCommandTimeOut
                                                    // is read as seconds.
                                                    sqlCommand.CommandTimeout = this.intCommandTimeOut;
                                                    int iReturn1 = sqlCommand.ExecuteNonQuery();
                                                    if (this.strNpLog == "True" || this.strNpLog == "Trans")
                                                    {
                                                        WriteLogFile("ClearSplitTempforServerTransfer_MDB() --> query Results: iReturn : " + iReturn1, 0);
                                                    }
                                                }

                                                sqlCommand.Dispose();
                                            }
                                        }
                                        catch (Exception Excp)
                                        {

                                            // Messages are matched as lowercase substrings, so
                                            // case does not matter; these three are copied to
                                            // sTrans_DBError and written to session info, and any
                                            // other error is only logged.
                                            if (Excp.Message.ToString().ToLower().Contains("system resource exceeded") ||
                                                Excp.Message.ToString().ToLower().Contains("unspecified error") ||
                                                Excp.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                            {
                                                this.sTrans_DBError = Excp.Message.ToString();
                                                this.WriteBackupErrorinSessioninfo(sTrans_DBError);
                                            }

                                            WriteLogFile("Excp(ClearSplitTempforServerTransfer_MDB(ExecuteNonQuery)). Ex -- " + Excp.Message.ToString(), 0);
                                        }

                                        try
                                        {
                                            // A close failure is logged but does not stop the row
                                            // command, which opens the connection again below.
                                            con.Close();
                                        }
                                        catch (Exception Excp)
                                        {

                                            if (Excp.Message.ToString().ToLower().Contains("system resource exceeded") ||
                                                Excp.Message.ToString().ToLower().Contains("unspecified error") ||
                                                Excp.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                            {
                                                this.sTrans_DBError = Excp.Message.ToString();
                                                this.WriteBackupErrorinSessioninfo(sTrans_DBError);
                                            }

                                            WriteLogFile("Excp(ClearSplitTempforServerTransfer_MDB(con.Close)). Ex -- " + Excp.Message.ToString(), 0, 1);
                                        }
                                    }
                                }
                                // The table name from SqlTempTableName is put in brackets with
                                // each ] doubled, so it cannot end the identifier early; for
                                // example Cat]Temp becomes [Cat]]Temp], and a null name gives [].
                                // The ID itself is bound as a parameter.
                                strSQL = "Delete from [" + (SqlTempTableName ?? "").Replace("]", "]]") + "] Where [ID] = @ID";

                                strTableName = "frmZalroVel";
                                // Progress text falls back to "Catalogue update..." when no
                                // culture file path is set or the culture is "English US".
                                // Otherwise it is read from the frmZalroVel section, with
                                // the same text as the default.
                                ini_Culture = new INIFile(this.sCulturePath);

                                if (ini_Culture.path == null || string.IsNullOrEmpty(this.sCulturePath))
                                    this.sTransferProgress = "Catalogue update...";
                                else
                                {
                                    if (this.sCulture != "English US")
                                        this.sTransferProgress = ini_Culture.IniReadValue(strTableName, "sTransferProgress1", "Catalogue update...");
                                    else
                                        this.sTransferProgress = "Catalogue update...";
                                }
                            }
                            else
                            {
                                // The row is kept and only its stage changes;
                                // bTransferwithOldClient is set true and nothing in this method
                                // sets it back.
                                this.bTransferwithOldClient = true;
                                this.bTransferwithOldClient = true;
                                strSQL = "Update  [" + (SqlTempTableName ?? "").Replace("]", "]]") + "] Set [ProcessStage] = '5' Where [ID] = @ID";
                            }


                            if (this.strNpLog == "True" || this.strNpLog == "Trans")
                            {

                                // The connection string passes through MaskConnStringSecrets so
                                // password values do not reach the log.
                                WriteLogFile("ClearCatalogTempforServerTransfer_MDB() --> sConnString : " + MaskConnStringSecrets(sConnString), 0);
                                WriteLogFile("ClearCatalogTempforServerTransfer_MDB() --> query : " + strSQL, 0);
                                WriteLogFile("ClearCatalogTempforServerTransfer_MDB() --> intFileID : " + intFileID.ToString(), 0);
                            }

                            // An open failure here is not caught by the inner handlers; it goes to
                            // the outer catch, which returns false unless the message is a "placed
                            // in a state by user" error.
                            con.Open();

                            // A failing row command is logged and, for the three known messages,
                            // recorded, but the method still returns true, so the result does not
                            // show whether the row changed.
                            try
                            {
                                using (SqlCommand sqlCommand = new SqlCommand(strSQL, con))
                                {
                                    sqlCommand.Parameters.AddWithValue("@ID", intFileID);
                                    lock (this)
                                    {
                                        sqlCommand.CommandTimeout = this.intCommandTimeOut;
                                        // The affected row count is only logged; zero matching
                                        // rows, such as an ID already removed, still leads to
                                        // true.
                                        int iReturn2 = sqlCommand.ExecuteNonQuery();
                                        if (this.strNpLog == "True" || this.strNpLog == "Trans")
                                        {
                                            WriteLogFile("ClearCatalogTempforServerTransfer_MDB() --> query Results: iReturn : " + iReturn2, 0);
                                        }
                                    }

                                    sqlCommand.Dispose();
                                }
                            }
                            catch (Exception Excp)
                            {

                                if (Excp.Message.ToString().ToLower().Contains("system resource exceeded") ||
                                    Excp.Message.ToString().ToLower().Contains("unspecified error") ||
                                    Excp.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                {
                                    this.sTrans_DBError = Excp.Message.ToString();
                                    this.WriteBackupErrorinSessioninfo(sTrans_DBError);
                                }

                                WriteLogFile("Excp(ClearCatalogTempforServerTransfer_MDB(ExecuteNonQuery)). Ex -- " + Excp.Message.ToString(), 0);
                            }

                            try
                            {
                                // Close errors are logged and recorded but do not change the
                                // result.
                                con.Close();
                                con.Dispose();
                            }
                            catch (Exception Excp)
                            {

                                if (Excp.Message.ToString().ToLower().Contains("system resource exceeded") ||
                                    Excp.Message.ToString().ToLower().Contains("unspecified error") ||
                                    Excp.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                {
                                    this.sTrans_DBError = Excp.Message.ToString();
                                    this.WriteBackupErrorinSessioninfo(sTrans_DBError);
                                }

                                WriteLogFile("Excp(ClearCatalogTempforServerTransfer_MDB(con.Close)). Ex -- " + Excp.Message.ToString(), 0, 1);
                            }
                        }
                    }
                    else
                    {
                        // The OLE DB path always works on the fixed table Catalog_Temp and wraps
                        // each command in its own retry loop.
                        using (OleDbConnection con = new OleDbConnection(sConnString))
                        {
                            if (bRetryInte == true)
                            {
                                if (bSplit)
                                {
                                    if (catID > 0)
                                    {
                                        strSplit = "Delete from [Split] Where [CatID] = " + catID;
                                        con.Open();
                                        // The Split delete repeats on the same open connection;
                                        // the loop ends by break after success or after an error
                                        // that is not retried, and is left by rethrow when the
                                        // whole attempt must restart.
                                        while (true)
                                        {
                                            try
                                            {

                                                using (OleDbCommand odc = new OleDbCommand(strSplit, con))
                                                {
                                                    lock (this)
                                                    {
                                                        odc.CommandTimeout = this.intCommandTimeOut;
                                                        int iReturn3 = odc.ExecuteNonQuery();
                                                        if (this.strNpLog == "True" || this.strNpLog == "Trans")
                                                        {
                                                            WriteLogFile("ClearSplitTempforServerTransfer_MDB() --> query Results: iReturn : " + iReturn3, 0);
                                                        }
                                                    }
                                                    odc.Dispose();
                                                }
                                                break;
                                            }
                                            catch (Exception Excp)
                                            {
                                                // While intCatTempTries is below MDB_RETRY_COUNT
                                                // this error is rethrown, so the outer catch waits
                                                // and restarts everything, Split delete included; at
                                                // the limit it is only logged and the method goes
                                                // on. With a count of 3, the first three such errors
                                                // each restart, and the fourth is logged while the
                                                // row command still runs.
                                                if (Excp.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                                                {
                                                    if (intCatTempTries < MDB_RETRY_COUNT)
                                                        throw;
                                                    else
                                                        WriteLogFile("Excp(ClearSplitTempforServerTransfer_MDB(DB)).. Ex -- " + Excp.Message.ToString(), 0);
                                                }
                                                else if (Excp.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                                {
                                                    // A lock error waits MDB_DELAY and retries this same
                                                    // command without reopening; retries used up here
                                                    // are no longer available to the row command below.
                                                    if (intCatTempTriesALL < MDB_RETRY_COUNT)
                                                    {
                                                        System.Threading.Thread.Sleep(MDB_DELAY);
                                                        intCatTempTriesALL += 1;
                                                        continue;
                                                    }
                                                    else
                                                        WriteLogFile("Excp(ClearSplitTempforServerTransfer_MDB(DB)).. Ex -- " + Excp.Message.ToString(), 0);
                                                }
                                                else if (Excp.Message.ToString().ToLower().Contains("system resource exceeded") ||
                                                    Excp.Message.ToString().ToLower().Contains("unspecified error") ||
                                                    Excp.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                                {
                                                    this.sTrans_DBError = Excp.Message.ToString();
                                                    this.WriteBackupErrorinSessioninfo(sTrans_DBError);
                                                }

                                                // Every error that is not retried ends the loop
                                                // here, including a lock error past its limit, and
                                                // control moves on to closing the connection.
                                                WriteLogFile("Excp(ClearSplitTempforServerTransfer_MDB(ExecuteNonQuery)). Ex -- " + Excp.Message.ToString(), 0);
                                                break;
                                            }
                                        }

                                        try
                                        {
                                            // This close is followed by a reopen before the row
                                            // command, so a close error is only logged and
                                            // recorded.
                                            con.Close();
                                        }
                                        catch (Exception Excp)
                                        {

                                            if (Excp.Message.ToString().ToLower().Contains("system resource exceeded") ||
                                                Excp.Message.ToString().ToLower().Contains("unspecified error") ||
                                                Excp.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                            {
                                                this.sTrans_DBError = Excp.Message.ToString();
                                                this.WriteBackupErrorinSessioninfo(sTrans_DBError);
                                            }

                                            WriteLogFile("Excp(ClearSplitTempforServerTransfer_MDB(con.Close)). Ex -- " + Excp.Message.ToString(), 0);
                                        }
                                    }
                                }

                                // OLE DB binds parameters by position, so the ? placeholder takes
                                // the single parameter added below, whatever name it carries.
                                strSQL = "Delete from [Catalog_Temp] Where [ID] = ?";

                                strTableName = "frmZalroVel";
                                // Same progress text lookup as in the SqlClient branch.
                                ini_Culture = new INIFile(this.sCulturePath);

                                if (ini_Culture.path == null || string.IsNullOrEmpty(this.sCulturePath))
                                    this.sTransferProgress = "Catalogue update...";
                                else
                                {
                                    if (this.sCulture != "English US")
                                        this.sTransferProgress = ini_Culture.IniReadValue(strTableName, "sTransferProgress1", "Catalogue update...");
                                    else
                                        this.sTransferProgress = "Catalogue update...";
                                }


                            }
                            else
                            {
                                this.bTransferwithOldClient = true;
                                this.bTransferwithOldClient = true;
                                // Same stage update as the SqlClient branch, applied to
                                // Catalog_Temp.
                                strSQL = "Update [Catalog_Temp] Set [ProcessStage] = '5' Where [ID] = ?";
                            }

                            if (this.strNpLog == "True" || this.strNpLog == "Trans")
                            {
                                WriteLogFile("ClearCatalogTempforServerTransfer_MDB() --> sConnString : " + MaskConnStringSecrets(sConnString), 0);
                                WriteLogFile("ClearCatalogTempforServerTransfer_MDB() --> query : " + strSQL, 0);
                                WriteLogFile("ClearCatalogTempforServerTransfer_MDB() --> intFileID : " + intFileID.ToString(), 0);
                            }

                            // A failure to open goes to the outer catch, which retries a
                            // "placed in a state" error and otherwise returns false.
                            con.Open();

                            // Retry loop for the row command, with the same rules as the Split
                            // loop and the same two counters.
                            while (true)
                            {
                                try
                                {
                                    using (OleDbCommand cmd = new OleDbCommand(strSQL, con))
                                    {
                                        // The value is bound by position to the ? placeholder.
                                        cmd.Parameters.AddWithValue("?", Convert.ToInt32(intFileID));

                                        lock (this)
                                        {
                                            cmd.CommandTimeout = this.intCommandTimeOut;
                                            // As in the SqlClient branch, the affected row count
                                            // is only logged and zero rows still leads to true.
                                            int iReturn4 = cmd.ExecuteNonQuery();
                                            if (this.strNpLog == "True" || this.strNpLog == "Trans")
                                            {
                                                WriteLogFile("ClearCatalogTempforServerTransfer_MDB() --> query Results: iReturn : " + iReturn4, 0);
                                            }
                                        }
                                        cmd.Dispose();

                                    }
                                    break;
                                }
                                catch (Exception Excp)
                                {
                                    // A rethrow here also restarts from the top, so on the next
                                    // pass the Split delete runs again before the row command.
                                    if (Excp.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                                    {
                                        if (intCatTempTries < MDB_RETRY_COUNT)
                                            throw;
                                        else
                                            WriteLogFile("Excp(ClearSplitTempforServerTransfer_MDB(DB)).. Ex -- " + Excp.Message.ToString(), 0);
                                    }
                                    else if (Excp.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                    {
                                        if (intCatTempTriesALL < MDB_RETRY_COUNT)
                                        {
                                            System.Threading.Thread.Sleep(MDB_DELAY);
                                            intCatTempTriesALL += 1;
                                            continue;
                                        }
                                        else
                                            WriteLogFile("Excp(ClearSplitTempforServerTransfer_MDB(DB)).. Ex -- " + Excp.Message.ToString(), 0);
                                    }
                                    else if (Excp.Message.ToString().ToLower().Contains("system resource exceeded") ||
                                        Excp.Message.ToString().ToLower().Contains("unspecified error") ||
                                        Excp.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                    {
                                        this.sTrans_DBError = Excp.Message.ToString();
                                        this.WriteBackupErrorinSessioninfo(sTrans_DBError);
                                    }

                                    // A row command error that is not retried is logged once more
                                    // here and ends the loop; the method still returns true.
                                    WriteLogFile("Excp(ClearCatalogTempforServerTransfer_MDB(ExecuteNonQuery)). Ex -- " + Excp.Message.ToString(), 0);
                                    break;
                                }
                            }

                            try
                            {
                                // Close errors here are logged and recorded, but the result is
                                // already settled and stays true.
                                con.Close();
                                con.Dispose();
                            }
                            catch (Exception Excp)
                            {

                                if (Excp.Message.ToString().ToLower().Contains("system resource exceeded") ||
                                    Excp.Message.ToString().ToLower().Contains("unspecified error") ||
                                    Excp.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                {
                                    this.sTrans_DBError = Excp.Message.ToString();
                                    this.WriteBackupErrorinSessioninfo(sTrans_DBError);
                                }

                                WriteLogFile("Excp(ClearCatalogTempforServerTransfer_MDB(con.Close)). Ex -- " + Excp.Message.ToString(), 0);
                            }
                        }
                    }

                    // The progress text is cleared on both the success and the failure return, so
                    // after either it is empty, including when the stage update never set it.
                    this.sTransferProgress = "";
                    if (this.strNpLog == "DB" || this.strNpLog == "DB-Trans")
                    {
                        // The elapsed time runs from the start of this call, retries included.
                        this.swTransDB.Stop();
                        string sswTransDB = FormattedTimeFromMilliSecond(this.swTransDB.Elapsed);
                        WriteLogFile("ClearCatalogTempforServerTransfer_MDB() => swTransDB : " + sswTransDB, 0, 0);

                        WriteLogFile("ClearCatalogTempforServerTransfer_MDB() => End.", 0, 0);
                        WriteLogFile(" ", 0, 0);
                    }

                    // True means the attempt got this far: command errors caught by the inner
                    // handlers were logged but do not turn the result into false.
                    return true;
                }
                catch (Exception Excp)
                {
                    // Besides the retried state error, this catch receives the rethrown inner
                    // errors, connection open failures and INI read failures. Apart from the
                    // retried case, each ends in false.
                    if (Excp.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                    {
                        // intCatTempTries is checked against the same limit as the inner rethrow
                        // and has not changed in between, so a rethrown state error is always
                        // retried here; a state error from opening the connection or from the
                        // SqlClient path takes the same route.
                        if (intCatTempTries < MDB_RETRY_COUNT)
                        {
                            System.Threading.Thread.Sleep(MDB_DELAY);
                            intCatTempTries++;
                            continue;
                        }
                        else
                            WriteLogFile("Excp(ClearSplitTempforServerTransfer_MDB(DB)).. Ex -- " + Excp.Message.ToString(), 0);
                    }
                    else if (Excp.Message.ToString().ToLower().Contains("system resource exceeded") ||
                         Excp.Message.ToString().ToLower().Contains("unspecified error") ||
                         Excp.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        this.sTrans_DBError = Excp.Message.ToString();
                        this.WriteBackupErrorinSessioninfo(sTrans_DBError);
                    }

                    // The failure log repeats the masked connection string and the chosen query
                    // text.
                    WriteLogFile("Excp(ClearCatalogTempforServerTransfer_MDB()). Ex -- " + Excp.Message.ToString(), 0);
                    WriteLogFile("ClearCatalogTempforServerTransfer_MDB() --> sConnString : " + MaskConnStringSecrets(sConnString), 0);
                    WriteLogFile("ClearCatalogTempforServerTransfer_MDB() --> query : " + strSQL, 0);

                    this.sTransferProgress = "";
                    if (this.strNpLog == "DB" || this.strNpLog == "DB-Trans")
                    {
                        this.swTransDB.Stop();
                        string sswTransDB = FormattedTimeFromMilliSecond(this.swTransDB.Elapsed);
                        WriteLogFile("ClearCatalogTempforServerTransfer_MDB() => swTransDB : " + sswTransDB, 0, 0);

                        WriteLogFile("ClearCatalogTempforServerTransfer_MDB() => End.", 0, 0);
                        WriteLogFile(" ", 0, 0);
                    }

                    // This is the only place that returns false: after an outer error that is not
                    // retried, or a state error once intCatTempTries has reached its limit.
                    return false;
                }
            }
        }
        #endregion

        /// <summary>
        /// Returns the connection string with any password values hidden, for logging.
        /// </summary>
        private static string MaskConnStringSecrets(string sConnString)
        {
            // The string is parsed into key and value pairs, and key lookup in
            // DbConnectionStringBuilder ignores case, so PWD or password also match.
            try
            {
                DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
                builder.ConnectionString = sConnString;
                // Each of these keys, when present, has its value replaced; a secret under any
                // other key is left as it is.
                foreach (string sKey in new[] { "Password", "Pwd", "Jet OLEDB:Database Password" })
                {
                    if (builder.ContainsKey(sKey))
                        builder[sKey] = "*****";
                }
                // The builder rebuilds the string from its pairs, so spacing and quoting can
                // differ from the input while the other values stay the same.
                return builder.ConnectionString;
            }
            catch
            {
                // A string that cannot be parsed gives an empty result, so the log never shows it
                // unmasked and this helper never throws into the caller's logging.
                return "";
            }
        }

        #endregion
    }
    #endregion
}
