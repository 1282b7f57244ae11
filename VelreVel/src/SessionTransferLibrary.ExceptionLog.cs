/*
 * Supplies a session transfer object with several supporting tasks: starting the background worker
 * that runs DoTransfers, rolling an oversized log file aside, recording per-file exceptions in a
 * BackupAuditLog table, asking a Catalog table whether a file is already recorded, clearing a
 * file's archive attribute, and opening an FTP session. Database work comes in two variants. The
 * OleDb one uses positional parameters and retry loops for busy or locked databases, and the
 * SqlClient one does not retry. All four database methods share the swTransDB stopwatch and the
 * strNpLog setting, which chooses between trace lines ("True", "Trans", "Session") and timing
 * lines ("DB", "DB-Trans"). Database errors whose message names a resource, unspecified or lock
 * failure go to WriteBackupErrorinSessioninfo, which records them in a session ini file.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using rbTransferPlugins;
using RBSysLibNet82;
using Dart.PowerTCP.Ftp;
using Dart.Ftp;
using DESBytes;
using Xceed.Compression;
using Xceed.FileSystem;
using Xceed.Zip;



namespace VelreVel
{
    public partial class SessionTransferLibrary
    {
        /// <summary>
        /// Starts DoTransfers on a new background thread and returns at once. The status is set to
        /// "Running" before Start, so it already holds that value when DoTransfers begins. Because
        /// IsBackground is true, the thread does not keep the process alive once the foreground
        /// threads end. A failure to create or start the thread is only logged, and
        /// ST_TransferStatus stays "Running".
        /// </summary>
        public void StartTransferThread()
        {
            try
            {
                // Trace lines are written only when strNpLog is exactly one of these strings; the
                // comparison is case-sensitive.
                if (this.strNpLog == "True" || this.strNpLog == "Trans" || this.strNpLog == "Session")
                    WriteLogFile("StartTransferThread()...", 0, 1, 0);
                ST_TransferStatus = "Running";
                // The lambda captures this, so DoTransfers works on this instance's fields. The
                // thread handle is kept in SR_TransferThread.
                SR_TransferThread = new System.Threading.Thread(() => this.DoTransfers());
                SR_TransferThread.IsBackground = true;
                SR_TransferThread.Start();
            }
            catch (Exception ex)
            {
                WriteLogFile("Excp(StartTransferThread()). Ex -- " + ex.Message.ToString(), 0, 1, 0);
            }
        }

        #region Process Statiscs
        /// <summary>
        /// Adds the compressed size of one transferred split piece to the running
        /// FTPBytesTransferred total. For example, pieces of 1000 and 250 bytes raise it by 1250.
        /// </summary>
        private void IncrementSplitFilesTransferred(long lngSplitCompSize)
        {
            try
            {
                this.FTPBytesTransferred += lngSplitCompSize;
            }
            catch (Exception)
            {
            }
        }
        #endregion//Process Statiscs

        #region SPLIT FILES
        /// <summary>
        /// Rolls a log file aside once it reaches lngLogSize bytes by renaming it to the first free
        /// "name(n).ext" in the same folder, which leaves the original name free. The method is
        /// static, so lngLogSize is a static value shared by all instances. Every failure is
        /// swallowed by the empty catch.
        /// </summary>
        static private void Split_Logfile(string sFilename)
        {
            FileInfo fiFilename = new FileInfo(sFilename);
            try
            {
                //Checking log file size
                long lngFileSize = fiFilename.Length;
                if (lngFileSize >= lngLogSize)
                {
                    // Removes the extension from the name, so "trans.log" becomes "trans". Folder,
                    // name, suffix and extension are joined again below with a backslash.
                    string strInitialName = fiFilename.Name.Replace(fiFilename.Extension, string.Empty);
                    string folderName = fiFilename.Directory.FullName;
                    string extension = fiFilename.Extension;
                    string newFileName = "";

                    // Length has already succeeded at this point, so this check holds and the
                    // suffix search always runs.
                    if (fiFilename.Exists)
                    {
                        int i = 0;
                        // The do-while makes the suffix start at "(1)". For example, with
                        // trans.log at the limit and trans(1).log present, it tries (1), finds it
                        // taken, then settles on (2) and moves the file to trans(2).log.
                        do
                        {
                            i++;
                            newFileName = "(" + i + ")";
                        } while (File.Exists(folderName + "\\" + strInitialName + newFileName + extension));
                        strInitialName += newFileName;
                    }
                    fiFilename.MoveTo(folderName + "\\" + strInitialName + extension);
                }
            }
            catch(Exception ex)
            {
                
            }
        }
        #endregion

        #region Write Exception log
        /// <summary>
        /// Inserts one BackupAuditLog row through OleDb with Status 1, a local time stamp, and the
        /// set id and error code as numbers. It returns false only when the outer catch handles a
        /// failure, such as Open. An insert failure caught by the inner handler is logged and the
        /// method still returns true.
        /// </summary>
        private bool WriteException_MDB(string sConnString, long iSetID, string sExtension, string sFile, string sFileName, string sErrorMessage, long sErrorCode) // PERFORMANCE TESTING START CODE
        {

            if (this.strNpLog == "DB" || this.strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling WriteException_MDB() => Begin.", 0, 0, 0);
                // Start has no effect on a stopwatch that is already running. A goto Retry jumps
                // below this line, so retries are timed as one span.
                swTransDB.Start();
            }

            if (this.strNpLog == "True" || this.strNpLog == "Trans")
                WriteLogFile("Calling WriteException_MDB().", 0, 1, 0);

            // intRetry limits full reconnects after the "placed in a state by user" message.
            // MDB_RETRY limits reruns of the command on the still-open connection after a lock
            // message. Both are locals, so each call gets its own budget of MDB_RETRY_COUNT
            // attempts, with MDB_DELAY between them.
            string strQuery = "";
            int intRetry = 0,
                MDB_RETRY = 0;

        // Jumping back to this label leaves the using block, which disposes the connection, so
        // each reconnect opens a fresh one.
        Retry:
            try
            {
                using (OleDbConnection conn = new OleDbConnection(sConnString))
                {
                    string strVal = string.Empty;
                    string sVal = string.Empty;

                    // Keeps at most three characters of the extension after removing slashes. For
                    // example, "/jpeg" becomes "jpeg" and then "jpe", "pdf" stays "pdf", and an
                    // empty string stays empty.
                    strVal = sExtension.Replace("/", "");
                    sVal = strVal.Length > 3 ? strVal.Substring(0, 3) : strVal;

                    // The time stamp uses the invariant culture in month/day/year, 12-hour form
                    // with AM or PM, so the text does not depend on regional settings. iSetID and
                    // sErrorCode are longs and are embedded as plain digits. The four ? marks
                    // receive the parameters added below.
                    strQuery = "INSERT INTO [BackupAuditLog] ([DateStamp], [SetNameID], [Extension], [File], [Filename], [Exception], [ExcepCode], [Status]) " +
                            "Values ('" + System.DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture) + "'," + iSetID + ",?,?,?,?," + sErrorCode + ", 1)"; //APRIL 2012

                    if (this.strNpLog == "True" || this.strNpLog == "Trans")
                    {
                        WriteLogFile("WriteException_MDB() --> sConnString : " + sConnString, 0, 1, 0);
                        WriteLogFile("WriteException_MDB() --> query : " + strQuery, 0, 1, 0);
                    }

                    conn.Open();

                RetryCommand:
                    try
                    {
                        using (OleDbCommand com = new OleDbCommand(strQuery, conn))
                        {
                            com.CommandTimeout = intCommandTimeOut;
                            // OleDb binds ? placeholders by position and ignores the names. These
                            // four Add calls must therefore stay in the order of the ? marks:
                            // Extension, File, Filename, Exception.
                            com.Parameters.AddWithValue("@Extension", sVal);
                            com.Parameters.AddWithValue("@File", sFile);
                            com.Parameters.AddWithValue("@Filename", sFileName);
                            com.Parameters.AddWithValue("@Exception", sErrorMessage);

                            // The lock on this object makes inserts from concurrent threads on one
                            // instance run one at a time, including those from WriteException_SQL.
                            lock (this)
                            {
                                com.ExecuteNonQuery();
                                com.Dispose();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Messages are lowercased and searched for fixed phrases, so the branches
                        // depend on the provider's English error wording.
                        if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                        {
                            if (intRetry < MDB_RETRY_COUNT)
                            {
                                System.Threading.Thread.Sleep(MDB_DELAY);
                                intRetry++;
                                // A busy-state error waits MDB_DELAY and restarts at Retry with a
                                // new connection. After MDB_RETRY_COUNT attempts it is only
                                // logged.
                                goto Retry;
                            }
                            else
                            {
                                WriteLogFile("Excp(WriteException_MDB(DB)).. Ex -- " + ex.Message.ToString(), 0, 1, 0);
                            }
                        }
                        else if (ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            if (MDB_RETRY < MDB_RETRY_COUNT)
                            {
                                System.Threading.Thread.Sleep(MDB_DELAY);
                                MDB_RETRY++;
                                // A lock error reruns only the command. RetryCommand sits inside
                                // the using block, so the open connection is reused.
                                goto RetryCommand;
                            }
                            else
                            {
                                WriteLogFile("Excp(WriteException_MDB(DB)).. Ex -- " + ex.Message.ToString(), 0, 1, 0);
                            }
                        }
                        else if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked")) //03/03/12
                        {
                            sTrans_DBError = ex.Message.ToString();
                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                        }
                        // This runs for every insert failure, including those already logged
                        // above. Execution then continues to the close step and returns true.
                        WriteLogFile("Excp(WriteException_MDB(ExecuteNonQuery)). Ex -- " + ex.Message.ToString(), 0, 1, 0);
                    }
                    try
                    {
                        // Close and Dispose are called here so that a failure can be logged
                        // separately. Leaving the using block disposes the connection once more.
                        conn.Close();
                        conn.Dispose();
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked")) //03/03/12
                        {
                            sTrans_DBError = ex.Message.ToString();
                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                        }
                        WriteLogFile("Excp(WriteException_MDB(con.Close)). Ex -- " + ex.Message.ToString(), 0, 1, 0);
                    }

                }

                // Stop does not reset Elapsed, so the logged figure is the shared stopwatch's
                // running total. Timing is logged only for the "DB" levels.
                if (this.strNpLog == "DB" || this.strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string strTiming = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("WriteException_MDB() => swTransDB : " + strTiming, 0, 0, 0);
                    WriteLogFile("WriteException_MDB() => End.", 0, 0, 0);
                    WriteLogFile(" ", 0, 0, 0);
                }

                return true;
            }
            catch (Exception ex)
            {
                // This catch handles failures outside the command, such as Open. Only the
                // busy-state message is retried here; a lock message just falls through to
                // logging.
                if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                {
                    if (intRetry < MDB_RETRY_COUNT)
                    {
                        System.Threading.Thread.Sleep(MDB_DELAY);
                        intRetry++;
                        goto Retry;
                    }
                    else
                    {
                        WriteLogFile("Excp(WriteException_MDB(DB)).. Ex -- " + ex.Message.ToString(), 0, 1, 0);
                    }
                }
                else if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked")) //03/03/12
                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }

                // On any outer failure the message, connection string and query are logged
                // whatever strNpLog is set to.
                WriteLogFile("Excp(WriteException_MDB()). Ex -- " + ex.Message.ToString(), 0, 1, 0);
                WriteLogFile("WriteException_MDB() --> sConnString : " + sConnString, 0, 1, 0);  //APRIL 2012
                WriteLogFile("WriteException_MDB() --> query : " + strQuery, 0, 1, 0);

                if (this.strNpLog == "DB" || this.strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string strTiming = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("WriteException_MDB() => swTransDB : " + strTiming, 0, 0, 0);
                    WriteLogFile("WriteException_MDB() => End.", 0, 0, 0);
                    WriteLogFile(" ", 0, 0, 0);
                }

                // Returning false tells the caller the row was not written because of a
                // connection-level failure.
                return false;
            }

        }
        /// <summary>
        /// Performs the same insert as WriteException_MDB, but through SqlClient with named
        /// parameters and no retry. It returns true whenever the outer block completes, even after
        /// an insert failure logged by the inner catch. It returns false when opening or another
        /// outer step fails.
        /// </summary>
        private bool WriteException_SQL(string sConnString, long iSetID, string sExtension, string sFile, string sFileName, string sErrorMessage, long sErrorCode) // PERFORMANCE TESTING START CODE
        {

            if (this.strNpLog == "DB" || this.strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling WriteException_SQL() => Begin.", 0, 0, 0);
                swTransDB.Start();
            }

            if (this.strNpLog == "True" || this.strNpLog == "Trans")
                WriteLogFile("Calling WriteException_SQL().", 0, 1, 0);

            string strQuery = "";

            try
            {
                using (SqlConnection conn = new SqlConnection(sConnString))
                {
                    string strVal = string.Empty;
                    string sVal = string.Empty;

                    strVal = sExtension.Replace("/", "");

                    // Applies the same three-character rule, so "/docx" gives "doc".
                    sVal = strVal.Length > 3 ? strVal.Substring(0, 3) : strVal;

                    // SqlClient matches @ parameters by name, so the order of the Add calls below
                    // does not matter here. The time stamp, set id and error code are embedded as
                    // in the OleDb version.
                    strQuery = "INSERT INTO [BackupAuditLog] ([DateStamp], [SetNameID], [Extension], [File], [Filename], [Exception], [ExcepCode], [Status]) " +
                            "Values ('" + System.DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture) + "'," + iSetID + ",@Extension,@File,@Filename,@Exception," + sErrorCode + ", 1)"; //APRIL 2012

                    if (this.strNpLog == "True" || this.strNpLog == "Trans")
                    {
                        WriteLogFile("WriteException_SQL() --> sConnString : " + sConnString, 0, 1, 0);
                        WriteLogFile("WriteException_SQL() --> query : " + strQuery, 0, 1, 0);
                    }

                    conn.Open();

                    try
                    {
                        using (SqlCommand com = new SqlCommand(strQuery, conn))
                        {
                            com.Parameters.AddWithValue("@Extension", sVal);
                            com.Parameters.AddWithValue("@File", sFile);
                            com.Parameters.AddWithValue("@Filename", sFileName);
                            com.Parameters.AddWithValue("@Exception", sErrorMessage);
                            // CommandTimeout is set inside the lock just before execution. The
                            // lock keeps concurrent inserts on this instance one at a time.
                            lock (this)
                            {
                                com.CommandTimeout = intCommandTimeOut;
                                com.ExecuteNonQuery();
                            }
                            com.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Resource, unspecified or lock messages are copied to the session ini,
                        // and every insert failure is logged. No retry follows.
                        if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked")) //03/03/12
                        {
                            sTrans_DBError = ex.Message.ToString();
                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                        }
                        WriteLogFile("Excp(WriteException_SQL(ExecuteNonQuery)). Ex -- " + ex.Message.ToString(), 0, 1, 0);
                    }
                    // Closing is wrapped separately so that a close error is logged without
                    // turning the result into false.
                    try
                    {
                        conn.Close();
                        conn.Dispose();
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked")) //03/03/12
                        {
                            sTrans_DBError = ex.Message.ToString();
                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                        }
                        WriteLogFile("Excp(WriteException_SQL(con.Close)). Ex -- " + ex.Message.ToString(), 0, 1, 0);
                    }
                }
                // Stops the shared stopwatch and logs its accumulated time, only for the "DB"
                // levels.
                if (this.strNpLog == "DB" || this.strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string strTiming = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("WriteException_SQL() => swTransDB : " + strTiming, 0, 0, 0);
                    WriteLogFile("WriteException_SQL() => End.", 0, 0, 0);
                    WriteLogFile(" ", 0, 0, 0);
                }
                return true;
            }
            catch (Exception ex)
            {
                // This catch handles connection-level failures. It logs the connection string and
                // query and returns false.
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked")) //03/03/12
                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                WriteLogFile("Excp(WriteException_SQL()). Ex -- " + ex.Message.ToString(), 0, 1, 0);
                WriteLogFile("WriteException_SQL() --> sConnString : " + sConnString, 0, 1, 0);  //APRIL 2012
                WriteLogFile("WriteException_SQL() --> query : " + strQuery, 0, 1, 0);
                if (this.strNpLog == "DB" || this.strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string strTiming = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("WriteException_SQL() => swTransDB : " + strTiming, 0, 0, 0);
                    WriteLogFile("WriteException_SQL() => End.", 0, 0, 0);
                    WriteLogFile(" ", 0, 0, 0);
                }
                return false;
            }

        }
        #endregion

        #region CheckFileExist
        /// <summary>
        /// Counts Catalog rows in the set whose FileName and Extension match. It returns true when
        /// the count is above zero, and false for zero, an empty result, or a failure that is not
        /// retried.
        /// </summary>
        private bool CheckFileExist_MDB(string sConnString, int intSetNameID, string sFileName, string sExtension) // PERFORMANCE TESTING START CODE
        {
            bool bExist = false;

            if (this.strNpLog == "DB" || this.strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling CheckFileExist_MDB() => Begin.", 0, 0, 0);
                swTransDB.Start();
            }

            if (this.strNpLog == "True" || this.strNpLog == "Trans")
                WriteLogFile("Calling CheckFileExist_MDB().", 0, 1, 0);

            string strQuery = "";
            // Here a busy-state message and a lock message both jump to Retry and reopen the
            // connection. Each uses its own counter, capped at MDB_RETRY_COUNT.
            int intRetry = 0,
                MDB_RETRY = 0;
        Retry:
            try
            {
                using (OleDbConnection conn = new OleDbConnection(sConnString))
                {
                    // The set id is embedded as digits. The two ? marks take FileName and then
                    // Extension, matching the order of the Add calls below.
                    strQuery = "Select Count(ID) from [Catalog] Where [SetNameID] = " + intSetNameID.ToString() + " and FileName = ? and Extension = ?"; //APRIL 2012
                    if (this.strNpLog == "True" || this.strNpLog == "Trans")
                    {
                        WriteLogFile("CheckFileExist_MDB() --> sConnString : " + sConnString, 0, 1, 0);
                        WriteLogFile("CheckFileExist_MDB() --> query : " + strQuery, 0, 1, 0);
                    }

                    // The DataSet is filled by the adapter and only its first table is read.
                    DataSet oDs = new DataSet();

                    conn.Open();
                    try
                    {
                        OleDbCommand com = null;
                        OleDbDataAdapter da = null;

                        try
                        {
                            com = new OleDbCommand(strQuery, conn);
                            com.CommandTimeout = intCommandTimeOut;
                            com.Parameters.AddWithValue("@FileName", sFileName);
                            com.Parameters.AddWithValue("@Extension", sExtension);
                            da = new OleDbDataAdapter(com);
                            // The table is named "[Catalog]" in the DataSet, but it is read below
                            // by index 0, so the name has no effect on the result.
                            da.Fill(oDs, "[Catalog]");

                            if (oDs != null && oDs.Tables.Count > 0)
                            {
                                if (oDs.Tables[0].Rows.Count > 0)
                                {
                                    // Count(ID) yields one row with one column, read through its
                                    // text form. For example, a count of 3 becomes "3", then 3,
                                    // and the method returns true.
                                    int intCatalog = Convert.ToInt32(oDs.Tables[0].Rows[0].ItemArray[0].ToString());
                                    if (intCatalog > 0)
                                    {
                                        bExist = true;
                                    }
                                    else
                                    {
                                        bExist = false;
                                    }
                                }
                                else
                                {
                                    bExist = false;
                                }
                            }
                            else
                            {
                                bExist = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                            {
                                if (intRetry < MDB_RETRY_COUNT)
                                {
                                    System.Threading.Thread.Sleep(MDB_DELAY);
                                    intRetry++;
                                    goto Retry;
                                }
                                else
                                {
                                    WriteLogFile("Excp(CheckFileExist_MDB(DB)).. Ex -- " + ex.Message.ToString(), 0, 1, 0);
                                }
                            }
                            else if (ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                if (MDB_RETRY < MDB_RETRY_COUNT)
                                {
                                    System.Threading.Thread.Sleep(MDB_DELAY);
                                    MDB_RETRY++;
                                    // Unlike the insert method, a lock error here reconnects
                                    // through Retry instead of rerunning the command on the same
                                    // connection.
                                    goto Retry;
                                }
                                else
                                {
                                    WriteLogFile("Excp(CheckFileExist_MDB(DB)).. Ex -- " + ex.Message.ToString(), 0, 1, 0);
                                }
                            }
                            else if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked")) //03/03/12
                            {
                                sTrans_DBError = ex.Message.ToString();
                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                            WriteLogFile("Error in CheckFileExist_MDB(adapter). ex.. -- " + ex.Message.ToString(), 0, 1, 0);
                        }
                        finally
                        {
                            // C# runs this finally block when a goto leaves the try, so the
                            // command, adapter and connection are disposed before each retry as
                            // well as on normal exit.
                            com.Dispose();
                            da.Dispose();
                            conn.Close();
                            conn.Dispose();
                            try
                            {
                                oDs.Dispose();
                            }
                            catch (Exception ex)
                            {
                                // Dispose errors are only forwarded to the session ini when they
                                // match a known phrase; otherwise they are dropped.
                                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked")) //03/03/12
                                {
                                    sTrans_DBError = ex.Message.ToString();
                                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                                }
                            }
                        }
                    }
                    finally
                    {

                    }
                }

                // Stops the shared stopwatch and logs its running total for the "DB" levels.
                if (this.strNpLog == "DB" || this.strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string strTiming = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("CheckFileExist_MDB() => swTransDB : " + strTiming, 0, 0, 0);
                    WriteLogFile("CheckFileExist_MDB() => End.", 0, 0, 0);
                    WriteLogFile(" ", 0, 0, 0);
                }
                return bExist;
            }
            catch (Exception ex)
            {
                // Handles failures such as Open. Only the busy-state message is retried here.
                if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                {
                    if (intRetry < MDB_RETRY_COUNT)
                    {
                        System.Threading.Thread.Sleep(MDB_DELAY);
                        intRetry++;
                        goto Retry;
                    }
                    else
                    {
                        WriteLogFile("Excp(CheckFileExist_MDB(DB)).. Ex -- " + ex.Message.ToString(), 0, 1, 0);
                    }
                }
                else if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked")) //03/03/12
                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                WriteLogFile("Excp(CheckFileExist_MDB()). Ex -- " + ex.Message.ToString(), 0, 1, 0);
                WriteLogFile("CheckFileExist_MDB() --> sConnString : " + sConnString, 0, 1, 0);  //APRIL 2012
                WriteLogFile("CheckFileExist_MDB() --> query : " + strQuery, 0, 1, 0);
                if (this.strNpLog == "DB" || this.strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string strTiming = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("CheckFileExist_MDB() => swTransDB : " + strTiming, 0, 0, 0);
                    WriteLogFile("CheckFileExist_MDB() => End.", 0, 0, 0);
                    WriteLogFile(" ", 0, 0, 0);
                }
                // bExist is false here unless the count had already been read before the failure.
                return bExist;
            }
        }
        /// <summary>
        /// Performs the same check against SQL Server. It matches the StoreName column instead of
        /// FileName and builds the values into the query text. Rows come from GetData_SQL using the
        /// SQLServerName, SQLUserName and SQLPassword fields and the RBBACKUP database.
        /// </summary>
        private bool CheckFileExist_SQL(int intSetNameID, string sFileName, string sExtension) // PERFORMANCE TESTING START CODE
        {
            bool bExist = false;

            if (this.strNpLog == "DB" || this.strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling CheckFileExist_SQL() => Begin.", 0, 0, 0);
                swTransDB.Start();
            }

            // Single quotes are doubled so the values fit inside SQL string literals; for example,
            // "it's.txt" becomes "it''s.txt". sFileName must not be null, because Replace is
            // called on it without a check.
            sFileName = sFileName.Replace("'", "''");
            if (sExtension != null)
                sExtension = sExtension.Replace("'", "''");

            if (this.strNpLog == "True" || this.strNpLog == "Trans")
                WriteLogFile("Calling CheckFileExist_SQL().", 0, 1, 0);

            string strQuery = "";

            try
            {
                // The N prefix makes the file name a Unicode literal. A null extension
                // concatenates as an empty string, which gives Extension = ''.
                strQuery = "Select Count(ID) from Catalog Where SetNameID = " + intSetNameID.ToString() + " and StoreName = N'" + sFileName + "' and Extension = '" + sExtension + "'";

                if (this.strNpLog == "True" || this.strNpLog == "Trans")
                    WriteLogFile("CheckFileExist_SQL(). --> query : " + strQuery, 0, 1, 0);

                DataTable oDt = new DataTable();
                // GetData_SQL's result replaces the table created above. A null result counts as
                // not found.
                oDt = GetData_SQL(strQuery, SQLServerName, SQLUserName, SQLPassword, "RBBACKUP", "Catalog"); //8/3/2012



                if (oDt != null && oDt.Rows.Count > 0)
                {
                    // Reads the single count through its text form; any value above zero means the
                    // file is already catalogued.
                    int intCatalog = Convert.ToInt32(oDt.Rows[0].ItemArray[0].ToString());
                    if (intCatalog > 0)
                    {
                        bExist = true;
                    }
                    else
                    {
                        bExist = false;
                    }
                }
                else
                {
                    bExist = false;
                }

                // A Dispose error is only forwarded to the session ini when it matches a known
                // phrase. It does not change the result.
                try
                {
                    oDt.Dispose();
                }
                catch (Exception ex)
                {
                    if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked")) //03/03/12
                    {
                        sTrans_DBError = ex.Message.ToString();
                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                    }
                }

                // Stops the shared stopwatch and logs its accumulated time for the "DB" levels.
                if (this.strNpLog == "DB" || this.strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string strTiming = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("CheckFileExist_SQL() => swTransDB : " + strTiming, 0, 0, 0);
                    WriteLogFile("CheckFileExist_SQL() => End.", 0, 0, 0);
                    WriteLogFile(" ", 0, 0, 0);
                }

                return bExist;
            }
            catch (Exception ex)
            {
                // Any failure, including one inside GetData_SQL that propagates, is logged with
                // the query, and bExist is returned.
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked")) //03/03/12
                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                WriteLogFile("Excp(CheckFileExist_SQL()). Ex -- " + ex.Message.ToString(), 0, 1, 0);
                WriteLogFile("CheckFileExist_SQL(). --> query : " + strQuery, 0, 1, 0);
                if (this.strNpLog == "DB" || this.strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string strTiming = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("CheckFileExist_SQL() => swTransDB : " + strTiming, 0, 0, 0);
                    WriteLogFile("CheckFileExist_SQL() => End.", 0, 0, 0);
                    WriteLogFile(" ", 0, 0, 0);
                }
                return bExist;
            }
        }
        #endregion

        #region reset argentBit
        /// <summary>
        /// Clears the archive attribute of an existing file only on a normal pass: not
        /// differential, ST_PatchMode other than 1, and ST_ArchieveBit set. In any other mode the
        /// file is left unchanged, and a missing file is only logged.
        /// </summary>
        protected override void ResetArchieveBit(string filePath)
        {
            try
            {
                // Existence is checked through Delimon.Win32.IO, the same API the fallback below
                // uses.
                if (Delimon.Win32.IO.File.Exists(filePath))
                {
                    if (this.strNpLog == "True" || this.strNpLog == "Trans")
                    {
                        WriteLogFile("Calling ResetArchieveBit().", 0, 1, 0);
                        WriteLogFile("ResetArchieveBit(). --> filePath : " + filePath.ToString(), 0, 1, 0);
                    }
                    try
                    {
                        if (ST_IsDifferential)
                        {
                        }
                        else
                        {
                            if (ST_PatchMode == 1)
                            {
                            }
                            else
                            {
                                //ArchieveBit True for Normal
                                if (ST_ArchieveBit)
                                {
                                    try
                                    {
                                        // Clears one flag by ANDing the attributes with its
                                        // complement, so ReadOnly|Archive becomes ReadOnly and
                                        // every other attribute is kept.
                                        File.SetAttributes(filePath, File.GetAttributes(filePath) & ~FileAttributes.Archive);
                                    }
                                    catch(Exception ex)
                                    {
                                        // If the System.IO call throws, the same change is tried
                                        // through Delimon.Win32.IO. A failure there reaches the
                                        // catch below, and no success line is written.
                                        Delimon.Win32.IO.File.SetAttributes(filePath, Delimon.Win32.IO.File.GetAttributes(filePath) & ~Delimon.Win32.IO.FileAttributes.Archive);
                                    }

                                    if (this.strNpLog == "True" || this.strNpLog == "Trans")
                                        WriteLogFile("ResetArchieveBit(). --> Successful.", 0, 1, 0);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLogFile("Excp(ResetArchieveBit()). Ex -- " + ex.Message.ToString(), 0, 0, 0);
                        WriteLogFile("ResetArchieveBit(). --> File Path : " + filePath.ToString(), 0, 0, 0);
                    }
                }
                else
                {
                    WriteLogFile("ResetArchieveBit() --> File not exists : " + filePath.ToString(), 0, 0, 0);
                    WriteLogFile("ResetArchieveBit() --> filePath : " + filePath.ToString(), 0, 0, 0);
                }
            }
            catch (Exception ex1)
            {
                WriteLogFile("Excp(ResetArchieveBit()). Ex1 -- " + ex1.Message.ToString(), 0, 0, 0);
                WriteLogFile("ResetArchieveBit(). --> File Path1 : " + filePath.ToString(), 0, 0, 0);
            }
        }
        #endregion

        /// <summary>
        /// Records a database error in the ini file "%session$info.ini" under MDBPath through
        /// INIFile. In section Error, BackupError receives the first known phrase found in the
        /// message, checked in this order: resource exceeded, unspecified error, lock. ErrorMod is
        /// set to "Trans" for any non-empty message, even one that matches no phrase. Null or empty
        /// input writes nothing.
        /// </summary>
        protected override void WriteBackupErrorinSessioninfo(string strError)
        {
            try
            {
                if (!string.IsNullOrEmpty(strError))
                {
                    string strIniPath = string.Empty;
                    strIniPath = AppendBS(MDBPath) + "%session$info.ini";
                    INIFile objSessioninfo = new INIFile(strIniPath);
                    // Only the canonical lowercase phrase is written, not the full message, so
                    // repeated errors overwrite the same key with the same text.
                    if (strError.ToString().ToLower().Contains("system resource exceeded"))
                    {
                        objSessioninfo.IniWriteValue("Error", "BackupError", "system resource exceeded");
                    }
                    else if (strError.ToString().ToLower().Contains("unspecified error"))
                    {
                        objSessioninfo.IniWriteValue("Error", "BackupError", "unspecified error");
                    }
                    else if (strError.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        objSessioninfo.IniWriteValue("Error", "BackupError", "could not update; currently locked");
                    }

                    objSessioninfo.IniWriteValue("Error", "ErrorMod", "Trans");
                }
            }
            catch (Exception ex)
            {
                // Logs the full inner exception when there is one, otherwise only the top-level
                // message.
                WriteLogFile("Excp(WriteBackupErrorinSessioninfo) => Ex : " + (ex.InnerException != null ? ex.InnerException.ToString() : ex.Message), 0, 1, 0);
            }
        }

        #region SessioN_ConnectFTP
        /// <summary>
        /// Connects and then authenticates the Dart FTP client if it is not already connected. It
        /// returns true only when both steps succeed in this call. An already-connected client
        /// yields false even though it is usable, and any failure is logged and yields false.
        /// sModFrom is only written to the log.
        /// </summary>
        private bool SessioN_ConnectFTP(Dart.Ftp.Ftp ftp, string sModFrom)
        {
            bool bConnect = false;
            try
            {
                if (this.strNpLog == "True" || this.strNpLog == "Trans")
                {
                    WriteLogFile("SessioN_ConnectFTP() --> sModFrom : " + sModFrom, 0, 1, 0);

                }

                if (this.strNpLog == "True" || this.strNpLog == "Trans")
                {
                    WriteLogFile("SessioN_ConnectFTP() --> ftp.Connected : " + ftp.Connected.ToString(), 0, 1, 0);

                }



                // Checking Connected first keeps a live session from being connected a second
                // time.
                if (ftp.Connected == false)
                {
                    if (this.strNpLog == "True" || this.strNpLog == "Trans")
                    {
                        WriteLogFile("SessioN_ConnectFTP() --> ftp Connected Begin", 0, 1, 0);

                    }

                    ftp.Connect();

                    if (this.strNpLog == "True" || this.strNpLog == "Trans")
                    {
                        WriteLogFile("SessioN_ConnectFTP() --> ftp Connected End", 0, 1, 0);
                    }

                    if (this.strNpLog == "True" || this.strNpLog == "Trans")
                    {
                        WriteLogFile("SessioN_ConnectFTP() --> ftp Authenticate Begin", 0, 1, 0);

                    }

                    // Authenticate runs only after Connect has returned. If it throws, the control
                    // connection stays open but the result is false.
                    ftp.Authenticate();

                    if (this.strNpLog == "True" || this.strNpLog == "Trans")
                    {
                        WriteLogFile("SessioN_ConnectFTP() --> ftp Authenticate End", 0, 1, 0);
                    }
                    // The flag is set only after both steps have returned without throwing.
                    bConnect = true;
                }
            }
            catch (Exception ex)
            {
                bConnect = false;
                WriteLogFile("Excp(SessioN_ConnectFTP()) --> ex : " + ex.Message.ToString(), 0, 1, 0);
            }

            return bConnect;
        }
        #endregion
    }
}
