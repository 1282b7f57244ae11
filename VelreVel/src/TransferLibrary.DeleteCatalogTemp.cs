/*
 * Removes one row, chosen by file ID, from a catalog temp table in either SQL Server or an OLE DB
 * database, and checks for or deletes files on an FTP server through ftpClnt. The delete method
 * picks its provider from IsSQLTempDatabase and runs the statement. On failure it closes the
 * connection, reopens it and tries once more. The OLE DB path also counts lock and database-state
 * errors against MDB_RETRY_COUNT, waiting MDB_DELAY before each retry. Known error texts are
 * copied into sTrans_DBError and passed to WriteBackupErrorinSessioninfo. The FTP methods reuse an
 * open ftpClnt session or call ConnectHSFTP first, and report failure through sync_Errormsg and a
 * false result.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.IO;
using System.Security.AccessControl;
using System.Net.NetworkInformation;
using System.Threading;
using Delimon.Win32.IO;
using System.Security.Cryptography;
using Dart.PowerTCP.Ftp;
using RBSysLibNet82;

using System.Data.SqlClient;
using System.Data.OleDb;

namespace VelreVel
{
    public partial class TransferLibrary
    {
        /// <summary>
        /// Deletes the row whose ID is intFileID. Returns true when control reaches the end of the
        /// try, and false when an exception reaches the outer catch with no restart left. The two
        /// counters are shared across every goto, so lock retries and database-state restarts each
        /// have their own budget of MDB_RETRY_COUNT for the whole call. For example, with a count
        /// of 3, a fourth lock error is no longer retried, wherever in the method it occurs.
        /// </summary>
        private bool DeleteCatalogTempforTranspBatch_MDB(string sConnString, int intFileID)
        {
            /// if strNpLog= NO then Do logs for very critical operations.. 
            /// else nP log => do all  logs....
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                // Verbose logging happens only when strNpLog is exactly "True" or "Trans". The
                // comparison is case-sensitive, so a value of "true" logs nothing here.
                WriteLogFile("Calling DeleteCatalogTempforTranspBatch_MDB().", 0);            
            }
            // Declared outside the try so the outer catch can log the statement that failed. It is
            // still empty if the failure happens before a query is built, such as in the
            // connection constructor.
            string query = "";

            // Both counters sit above the retry label, so jumping back to restart does not reset
            // them.
            int lockTryCount = 0, iOtherExceptions = 0;

            // Target of a full restart: a new connection object is created and opened, and the
            // delete runs from the beginning.
            retry:

            try
            {
                // SQL Server deletes from the table named by SqlTempTableName. The OLE DB source
                // always uses the fixed Catalog_Temp table.
                if (IsSQLTempDatabase)
                {
                    using (SqlConnection con = new SqlConnection(sConnString))
                    {

                        // The ID is an int, so its text holds only digits and an optional minus
                        // sign. For intFileID 42 the statement ends in "Where [ID] = 42". The
                        // table name is placed inside the brackets as it stands.
                        query = "Delete from [" + SqlTempTableName + "] Where [ID] = " + intFileID;

                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            // The connection string passes through MaskConnStringForLog before it
                            // is written to the log.
                            WriteLogFile("DeleteCatalogTempforTranspBatch_MDB() --> sConnString : " + MaskConnStringForLog(sConnString), 0);
                            WriteLogFile("DeleteCatalogTempforTranspBatch_MDB() --> query : " + query, 0);
                            WriteLogFile("DeleteCatalogTempforTranspBatch_MDB() --> intFileID : " + intFileID.ToString(), 0);
                        }
                        // A failure of this first Open gets no retry on the SQL path; it goes
                        // straight to the outer catch.
                        con.Open();

                        try
                        {

                            using (SqlCommand cmd = new SqlCommand(query, con))
                            {
                                cmd.CommandTimeout = intCommandTimeOut;

                                // iReturn is the number of rows removed, which is 0 when no row
                                // has that ID. It is only logged, so a missing row still ends in
                                // true.
                                int iReturn = cmd.ExecuteNonQuery();

                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("DeleteCatalogTempforTranspBatch_MDB() --> query Results: iReturn : " + iReturn, 0);
                                }

                                cmd.Dispose();
                            }
                        }
                        catch (Exception ex)
                        {
                            // The message is lowered before matching, so these three texts are
                            // found in any case. Only they are recorded in the session info, while
                            // every error is logged just below.
                            if (ex.Message.ToString().ToLower().Contains("system resource exceeded") ||(ex.Message.ToString().ToLower().Contains("unspecified error"))
                            || (ex.Message.ToString().ToLower().Contains("could not update; currently locked")))
                            {
                                sTrans_DBError = ex.Message.ToString();
                                this.WriteBackupErrorinSessioninfo(sTrans_DBError);

                            }

                            WriteLogFile("Excp(DeleteCatalogTempforTranspBatch_MDB(command)). Ex -- " + ex.Message.ToString());

                            // The second attempt reopens this same connection object after
                            // Close. If Open throws here, the outer catch handles it and the
                            // method returns false.
                            con.Close();

                            con.Open();
                            try
                            {
                                // This is the second and last attempt on the SQL path. There is no
                                // counter here, so a failure of this attempt is rethrown to the
                                // outer catch.
                                using (SqlCommand cmd = new SqlCommand(query, con))
                                {
                                    cmd.CommandTimeout = intCommandTimeOut;

                                    cmd.ExecuteNonQuery();
                                    cmd.Dispose();
                                }
                            }
                            catch (Exception ex1)
                            {
                                if (ex1.Message.ToString().ToLower().Contains("system resource exceeded") || (ex1.Message.ToString().ToLower().Contains("unspecified error"))
                                || (ex1.Message.ToString().ToLower().Contains("could not update; currently locked")))
                                {
                                    sTrans_DBError = ex.Message.ToString();
                                    this.WriteBackupErrorinSessioninfo(sTrans_DBError);
                                }
                                // throw keeps the original exception, so the outer catch logs it,
                                // may record it, and returns false.
                                throw;
                            }
                        }
                        // Close and Dispose run in their own try. A failure while closing is
                        // logged, but it does not turn a completed delete into a false result.
                        try
                        {
                            con.Close();
                            con.Dispose();
                        }
                        catch (Exception ex)
                        {

                            if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || (ex.Message.ToString().ToLower().Contains("unspecified error"))
                            || (ex.Message.ToString().ToLower().Contains("could not update; currently locked")))
                            {
                                sTrans_DBError = ex.Message.ToString();
                                this.WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                            WriteLogFile("Excp(DeleteCatalogTempforTranspBatch_MDB(con.Close)). Ex -- " + ex.Message.ToString());
                        }
                    }
                }
                else
                {
                    using (OleDbConnection con = new OleDbConnection(sConnString))
                    {

                        // OLE DB uses positional ? markers, so the ID comes from the parameter
                        // bound below rather than from the query text.
                        query = "Delete from [Catalog_Temp] Where [ID] = ?";

                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("DeleteCatalogTempforTranspBatch_MDB() --> sConnString : " + MaskConnStringForLog(sConnString), 0);
                            WriteLogFile("DeleteCatalogTempforTranspBatch_MDB() --> query : " + query, 0);
                            WriteLogFile("DeleteCatalogTempforTranspBatch_MDB() --> intFileID : " + intFileID.ToString(), 0);
                        }
                        // The connection is opened once, before retry1. A lock retry therefore
                        // reuses this open connection instead of creating a new one.
                        con.Open();

                        // Target for lock errors on the first attempt: only the command is rebuilt
                        // and run again.
                        retry1:
                        try
                        {

                            using (OleDbCommand cmd = new OleDbCommand(query, con))
                            {
                                cmd.CommandTimeout = intCommandTimeOut;
                                // OLE DB binds parameters by their order, so the name "?" plays no
                                // part in matching the marker.
                                cmd.Parameters.AddWithValue("?", Convert.ToInt32(intFileID));

                                int iReturn = cmd.ExecuteNonQuery();

                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("DeleteCatalogTempforTranspBatch_MDB() --> query Results: iReturn : " + iReturn, 0);
                                }

                                cmd.Dispose();
                            }
                        }
                        catch (Exception ex)
                        {
                            //Retry Logic for the exception Could not update; currently locked and The containing database has been placed in a state by user

                            if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                            {
                                // A database-state error restarts the whole method through retry
                                // after waiting MDB_DELAY. Jumping out of the using block disposes
                                // this connection, and a new one is created at the top.
                                if (iOtherExceptions < MDB_RETRY_COUNT)
                                {
                                    Thread.Sleep(MDB_DELAY);
                                    iOtherExceptions++;
                                    goto retry;
                                }

                                WriteLogFile("Excp(DeleteCatalogTempforTranspBatch_MDB(DB)).. Ex -- " + ex.Message.ToString());
                            }

                            // Tested separately from the state text, so a state error whose
                            // restarts are used up falls through to here. Lock errors retry the
                            // command on the same connection instead of restarting.
                            if (ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                if (lockTryCount < MDB_RETRY_COUNT)
                                {
                                    Thread.Sleep(MDB_DELAY);
                                    lockTryCount++;

                                    // Jumps back into the try on the still-open connection.
                                    // lockTryCount keeps counting across this point and the second
                                    // attempt's lock retries.
                                    goto retry1;
                                }

                                WriteLogFile("Excp(DeleteCatalogTempforTranspBatch_MDB(DB)).. Ex -- " + ex.Message.ToString());
                            }
                            else if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || (ex.Message.ToString().ToLower().Contains("unspecified error"))
                            || (ex.Message.ToString().ToLower().Contains("could not update; currently locked")))
                            {
                                // Because of the else, this branch handles the resource and
                                // unspecified texts. Lock errors whose retries are used up are
                                // only logged.
                                sTrans_DBError = ex.Message.ToString();
                                this.WriteBackupErrorinSessioninfo(sTrans_DBError);

                            }

                            WriteLogFile("Excp(DeleteCatalogTempforTranspBatch_MDB(command)). Ex -- " + ex.Message.ToString());

                            // Reached when no retry applies or the retries are used up. The
                            // connection is closed and reopened for one more run of the delete.
                            con.Close();

                            // Target for database-state retries raised during the second attempt.
                            retryCon1:

                            con.Open();

                        // Target for lock retries of the second attempt. The command is rebuilt on
                        // the connection opened above.
                        retryCmd1:
                            try
                            {
                                using (OleDbCommand cmd = new OleDbCommand(query, con))
                                {
                                    cmd.CommandTimeout = intCommandTimeOut;
                                    cmd.Parameters.AddWithValue("?", Convert.ToInt32(intFileID));

                                    cmd.ExecuteNonQuery();
                                    cmd.Dispose();
                                }
                            }
                            catch (Exception ex1)
                            {
                                // These retry decisions use the same iOtherExceptions and
                                // lockTryCount as the first attempt, so retries already spent
                                // there are not available again here.
                                if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                                {
                                    if (iOtherExceptions < MDB_RETRY_COUNT)
                                    {
                                        Thread.Sleep(MDB_DELAY);
                                        iOtherExceptions++;
                                        goto retryCon1;
                                    }

                                    WriteLogFile("Excp(DeleteCatalogTempforTranspBatch_MDB(DB)).. Ex -- " + ex.Message.ToString());
                                }

                                if (ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                {
                                    if (lockTryCount < MDB_RETRY_COUNT)
                                    {
                                        Thread.Sleep(MDB_DELAY);
                                        lockTryCount++;

                                        goto retryCmd1;
                                    }

                                    WriteLogFile("Excp(DeleteCatalogTempforTranspBatch_MDB(DB)).. Ex -- " + ex.Message.ToString());
                                }
                                else if (ex1.Message.ToString().ToLower().Contains("system resource exceeded") || (ex1.Message.ToString().ToLower().Contains("unspecified error"))
                                || (ex1.Message.ToString().ToLower().Contains("could not update; currently locked")))
                                {
                                    sTrans_DBError = ex.Message.ToString();
                                    this.WriteBackupErrorinSessioninfo(sTrans_DBError);

                                    WriteLogFile("Excp(DeleteCatalogTempforTranspBatch_MDB()).. Ex -- " + ex.Message.ToString());

                                }
                                // Any error not retried above is rethrown to the outer catch,
                                // which can still restart the method if the message has the
                                // database-state text.
                                throw;
                            }
                        }
                        // A failure while closing does not undo the delete that already ran.
                        try
                        {
                            con.Close();
                            con.Dispose();

                        }
                        catch (Exception ex)
                        {
                            //Retry Logic for the exception The containing database has been placed in a state by user

                            if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                            {
                                // A database-state error while closing restarts the method, so the
                                // delete runs again even though it has already finished. Deleting
                                // an ID that is already gone affects 0 rows.
                                if (iOtherExceptions < MDB_RETRY_COUNT)
                                {
                                    Thread.Sleep(MDB_DELAY);
                                    iOtherExceptions++;
                                    goto retry;
                                }

                                WriteLogFile("Excp(DeleteCatalogTempforTranspBatch_MDB(DB)).. Ex -- " + ex.Message.ToString());
                            }
                            else if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || (ex.Message.ToString().ToLower().Contains("unspecified error"))
                            || (ex.Message.ToString().ToLower().Contains("could not update; currently locked")))
                            {
                                sTrans_DBError = ex.Message.ToString();
                                this.WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                            WriteLogFile("Excp(DeleteCatalogTempforTranspBatch_MDB(con.Close)). Ex -- " + ex.Message.ToString());
                        }
                    }
                }

                //success
                return true;
            }
            catch (Exception ex)
            {
                //Retry Logic for the exception The containing database has been placed in a state by user

                if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                {
                    // Last place a database-state error is retried: the method restarts while
                    // iOtherExceptions is below MDB_RETRY_COUNT. After that the error is logged
                    // and false is returned.
                    if (iOtherExceptions < MDB_RETRY_COUNT)
                    {
                        Thread.Sleep(MDB_DELAY);
                        iOtherExceptions++;
                        goto retry;
                    }

                    WriteLogFile("Excp(DeleteCatalogTempforTranspBatch_MDB(DB)).. Ex -- " + ex.Message.ToString());
                }
                else if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || (ex.Message.ToString().ToLower().Contains("unspecified error"))
                || (ex.Message.ToString().ToLower().Contains("could not update; currently locked")))
                {
                    sTrans_DBError = ex.Message.ToString();
                    this.WriteBackupErrorinSessioninfo(sTrans_DBError);

                }
                WriteLogFile("Excp(DeleteCatalogTempforTranspBatch_MDB()). Ex -- " + ex.Message.ToString());

                // The masked connection string and the statement are logged on every failure,
                // whatever the value of strNpLog.
                WriteLogFile("DeleteCatalogTempforTranspBatch_MDB() --> sConnString : " + MaskConnStringForLog(sConnString), 0);
                WriteLogFile("DeleteCatalogTempforTranspBatch_MDB() --> query : " + query, 0);

                return false;
            }
        }

        #region TransferLibraryBase: this class's own members for the shared methods
        /// <summary>
        /// These overrides send the base class's logging and path calls to this class's own
        /// WriteLogFile and AppendBS.
        /// </summary>
        protected override void OwnWriteLogFile(string strmessage, int nLevel, int LogType) { WriteLogFile(strmessage, nLevel, LogType); }
        protected override string OwnAppendBS(string strA) { return AppendBS(strA); }
        #endregion

        /// <summary>
        /// To check file is exist in server location
        /// </summary>
        public bool sync_VerifyFileinServer(string sSubFolder, string sFileName, long PrepSize)
        {
            // Cleared first so that, on success, a caller does not read a message left over from
            // an earlier call.
            sync_Errormsg = "";

            /// if strNpLog= NO then Do logs for very critical operations.. 
            /// else nP log => do all  logs....
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling sync_VerifyFileinServer().", 0);
                WriteLogFile("sync_VerifyFileinServer(). --> sSubFolder : " + sSubFolder, 0);
                WriteLogFile("sync_VerifyFileinServer(). --> sFileName : " + sFileName, 0);
            }

            try
            {
                long lFileSize = 0;
                // A PrepSize of 0 returns true without contacting the server, so an empty file is
                // treated as present.
                if (PrepSize == 0)
                    return true;

                // An open session is reused. Otherwise ConnectHSFTP is tried once, and if it fails
                // the error is reported without an exception.
                if (ftpClnt.Connected)
                {
                    // The remote path is sFTPDirectory joined to the subfolder by AppendFS, with
                    // the file name appended directly after it.
                    lFileSize = ftpClnt.GetSize(AppendFS(sFTPDirectory, sSubFolder) + sFileName);
                }
                else
                {
                    bool bConnect = this.ConnectHSFTP();
                    if (bConnect)
                    {
                        lFileSize = ftpClnt.GetSize(AppendFS(sFTPDirectory, sSubFolder) + sFileName);
                    }
                    else
                    {
                        sync_Errormsg = "Unable to connect ftp server.";
                        return false;
                    }
                }
                // Any size above 0 counts as present, even when it differs from PrepSize. A size
                // of 0 is reported as a missing file.
                if (lFileSize > 0)
                {
                    return true;
                }
                else
                {
                    this.sync_Errormsg = "File not exist in server.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception from connecting or from GetSize ends here. Its message is stored
                // in sync_Errormsg, and false is returned.
                string sException = ex.Message;

                sync_Errormsg = sException;

                WriteLogFile("Excp(sync_VerifyFileinServer()). -- Ex : " + sException);

                WriteLogFile("sync_VerifyFileinServer(). --> sSubFolder : " + sSubFolder, 0);
                WriteLogFile("sync_VerifyFileinServer(). --> sFileName : " + sFileName, 0);

                return false;
            }
        }
        /// <summary>
        /// Deletes one file in server
        /// </summary>
        public bool sync_DeleteFileinServer(string sSubFolder, string sFileName)
        {
            // Cleared so a successful call leaves no stale message behind.
            sync_Errormsg = "";

            /// if strNpLog= NO then Do logs for very critical operations.. 
            /// else nP log => do all  logs....
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling sync_DeleteFileinServer().");
                WriteLogFile("sync_DeleteFileinServer(). --> sSubFolder : " + sSubFolder);
                WriteLogFile("sync_DeleteFileinServer(). --> sFileName : " + sFileName);
            }
            try
            {
                // Returns true as soon as Delete returns. A failed delete shows up only as an
                // exception caught below.
                if (ftpClnt.Connected)
                {
                    ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sFileName);
                    return true;
                }
                else
                {
                    // Without a session, one connect attempt is made. If it fails, a fixed message
                    // is stored and no delete is tried.
                    bool bConnect = this.ConnectHSFTP();
                    if (bConnect)
                    {
                        ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sFileName);
                        return true;
                    }
                    else
                    {
                        sync_Errormsg = "Unable to connect ftp server.";
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception text goes to sync_Errormsg so the caller can read why false came
                // back.
                string sException = ex.Message;

                sync_Errormsg = sException;

                WriteLogFile("Excp(sync_DeleteFileinServer()). -- Ex : " + sException);
                WriteLogFile("sync_DeleteFileinServer(). --> sSubFolder : " + sSubFolder, 0);
                WriteLogFile("sync_DeleteFileinServer(). --> sFileName : " + sFileName, 0);

                return false;
            }
        }

        /// <summary>
        /// Follows the same steps as sync_DeleteFileinServer: one Delete call on the single path
        /// built from the subfolder and file name, with the same connect fallback and error
        /// reporting.
        /// </summary>
        public bool sync_DeleteAllFileinServer(string sSubFolder, string sFileName)
        {
            // Cleared before any work, so an earlier message does not survive a successful call.
            sync_Errormsg = "";
            /// if strNpLog= NO then Do logs for very critical operations.. 
            /// else nP log => do all  logs....
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling sync_DeleteAllFileinServer().");
                WriteLogFile("sync_DeleteAllFileinServer(). --> sSubFolder : " + sSubFolder);
                WriteLogFile("sync_DeleteAllFileinServer(). --> sFileName : " + sFileName);
            }

            try
            {
                // An existing session is reused. Otherwise ConnectHSFTP must succeed before
                // anything is deleted.
                if (ftpClnt.Connected)
                {
                    ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sFileName);
                    return true;
                }
                else
                {
                    bool bConnect = this.ConnectHSFTP();
                    if (bConnect)
                    {
                        ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sFileName);
                        return true;
                    }
                    else
                    {
                        sync_Errormsg = "Unable to connect ftp server.";
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception message is stored in sync_Errormsg and logged with both arguments,
                // and false is returned.
                string sException = ex.Message;

                this.sync_Errormsg = sException;

                WriteLogFile("Excp(sync_DeleteAllFileinServer()). -- Ex : " + sException);

                WriteLogFile("sync_DeleteAllFileinServer(). --> sSubFolder : " + sSubFolder, 0);
                WriteLogFile("sync_DeleteAllFileinServer(). --> sFileName : " + sFileName, 0);

                return false;
            }
        }

    }

}
