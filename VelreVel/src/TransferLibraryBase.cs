/*
 * Reads and deletes rows in the BBCatalog and LongPaths256 tables, either through OLE DB or
 * through SQL Server, chosen by DBType or by which of the _MDB and _SQL methods the caller picks.
 * SelectFromBBCatalog copies one catalog row into the status, chunk-count and original-name
 * properties. The ST_GetFileName_256 methods rebuild a long path from its stored folder and file
 * parts, and the DeleteLongPath256 methods remove a row by the same kind of ID. The OLE DB paths
 * retry on lock messages using MDB_RETRY_COUNT and MDB_DELAY, and errors whose text matches
 * resource or lock patterns are stored in sTrans_DBError and handed to the derived class. Logging
 * and timing are switched on by the text in strNpLog, and every timed method shares the one
 * swTransDB stopwatch.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace VelreVel
{
    /// <summary>
    /// What TransferLibrary and SessionTransferLibrary share: the catalog and long-path methods
    /// both call (the rest of them stand in SessionTransferLibrary.CrudOperations.cs) and the settings and
    /// state those methods read. A catalog error still goes to the log of the class that ran it.
    /// </summary>
    public abstract partial class TransferLibraryBase
    {
        /// <summary>
        /// Switches logging by exact, case-sensitive text. "True" or "Trans" writes queries and the
        /// values read, and "DB" or "DB-Trans" times the long-path methods with swTransDB. Any
        /// other value, including the empty default, leaves only the error lines, which are written
        /// unconditionally.
        /// </summary>
        public string strNpLog = string.Empty;
        /// <summary>
        /// Selects the store SelectFromBBCatalog talks to: 0 takes the OleDb branch with its retry
        /// loop, and 1 takes the SqlClient branch. Any other value runs no query, so the catalog
        /// properties keep their previous values. getModifiedFileDateTime also reads it to pick a
        /// date format.
        /// </summary>
        public int DBType = 0;
        /// <summary>
        /// Server and credentials that the _SQL long-path methods pass to the derived GetData_SQL
        /// and DeleteRecordstoSQLDB hooks, always with the RBBACKUP database. SelectFromBBCatalog
        /// does not use them and takes a full connection string instead.
        /// </summary>
        public string SQLServerName = null;
        public string SQLUserName = null;
        public string SQLPassword = null;
        /// <summary>
        /// Copied onto every command created in this file; for SqlCommand and OleDbCommand a value
        /// of 0 means no time limit.
        /// </summary>
        protected int intCommandTimeOut = 0;
        /// <summary>
        /// Shared by every timed method. Start resumes rather than restarts, so the time each
        /// method logs is the total built up over all timed calls since the stopwatch was last
        /// reset.
        /// </summary>
        public Stopwatch swTransDB = new Stopwatch();
        /// <summary>
        /// Holds the last error message that matched one of the resource or lock patterns. It is
        /// overwritten on each match and is also passed to WriteBackupErrorinSessioninfo.
        /// </summary>
        protected string sTrans_DBError = "";
        // Tries and wait (ms) for an Access operation that finds the database locked.
        protected const int MDB_RETRY_COUNT = 5;
        /// <summary>
        /// With these values an operation gets at most 5 retries for each kind of lock message,
        /// which means 6 attempts and about 5 s of sleeping per kind.
        /// </summary>
        protected const int MDB_DELAY = 1000;

        private bool bIsSqlTempDatabase = false;
        private int iTotalChunckCount = 0;
        private int iTotalChunckTransferCount = 0;
        private int iBBCatIDStatus = 0;
        // BBOrigName - file name from BBCatalog --> FileName
        private string sBBOrigName = string.Empty;
        /// <summary>
        /// These form an offset that FormattedTimeFromMilliSecond adds to swTransDB.Elapsed; this
        /// file only reads them.
        /// </summary>
        private int ElapsedDays = 0;
        private int ElapsedHours = 0;
        private int ElapsedMinutes = 0;
        private int ElapsedSeconds = 0;
        private int ElapsedMilliSeconds = 0;

        public bool IsSQLTempDatabase
        {
            get { return bIsSqlTempDatabase; }
            set { bIsSqlTempDatabase = value; }
        }

        /// <summary>
        /// Filled by SelectFromBBCatalog from the FileCount column of the catalog row.
        /// </summary>
        public int TotalChunckCount
        {
            get { return iTotalChunckCount; }
            set { iTotalChunckCount = value; }
        }
        /// <summary>
        /// Filled by SelectFromBBCatalog from the FileSize column of the catalog row.
        /// </summary>
        public int TotalChunckTransferCount
        {
            get { return iTotalChunckTransferCount; }
            set { iTotalChunckTransferCount = value; }
        }

        /// <summary>
        /// Filled from the Status column, and set to 0 when that cell is empty or DBNull.
        /// </summary>
        public int BBCatIDStatus
        {
            get { return iBBCatIDStatus; }
            set { iBBCatIDStatus = value; }
        }

        public string BBOrigName
        {
            get { return sBBOrigName; }
            set { sBBOrigName = value; }
        }

        #region Each class's own members
        // Each class overrides these with its own members (session info, archive-bit reset and
        // RBBACKUP access). Their logs and AppendBS are static, so the shared methods reach them
        // through the Own hooks and the private members below. LogType 1 is the debug log;
        // FileID is 0 in every call here (no per-file log).
        protected abstract void WriteBackupErrorinSessioninfo(string strError);
        protected abstract void ResetArchieveBit(string filePath);
        /// <summary>
        /// ST_GetFileName_256_SQL accepts a null result here and then builds the path from empty
        /// parts.
        /// </summary>
        protected abstract DataTable GetData_SQL(string sSQL, string sServerName, string sUserName, string sPassword, string sDBName, string srcTableName);
        /// <summary>
        /// DeleteLongPath256_SQL treats a result above zero as success and anything else as
        /// failure.
        /// </summary>
        protected abstract int DeleteRecordstoSQLDB(string strQuery, string strDBName, string strSerName, string strUserName, string strPassword);
        protected abstract void OwnWriteLogFile(string strmessage, int nLevel, int LogType);
        protected abstract string OwnAppendBS(string strA);

        /// <summary>
        /// sSubFolder is dropped as well, so only the message, level and log type reach
        /// OwnWriteLogFile.
        /// </summary>
        private void WriteLogFile(string strmessage, int nLevel = 0, int LogType = 1, int FileID = 0, string sSubFolder = "") { OwnWriteLogFile(strmessage, nLevel, LogType); }
        private string AppendBS(string strA) { return OwnAppendBS(strA); }
        #endregion

        /// <summary>
        /// Builds DD:HH:MM:SS:ms text from the Elapsed* offset plus swTransDB.Elapsed, not from the
        /// value passed in. For example, with a zero offset and 1 min 5.007 s on the stopwatch, the
        /// result is 00:00:01:05:07. A value of 250 ms shows as 250, because D2 only sets a minimum
        /// width. If building the span throws, an empty string is returned.
        /// </summary>
        public string FormattedTimeFromMilliSecond(TimeSpan t)
        {
            string r = "";

            #region Formatted time string
            try
            {
                t = new TimeSpan(ElapsedDays, ElapsedHours, ElapsedMinutes, ElapsedSeconds, ElapsedMilliSeconds).Add(swTransDB.Elapsed);
                r = string.Format("{0:D2}:{1:D2}:{2:D2}:{3:D2}:{4:D2}", t.Days, t.Hours, t.Minutes, t.Seconds, t.Milliseconds);
            }
            catch (System.Exception)
            {
            }
            #endregion

            return r;
        }

        //Get Transferstatus 
        protected void SelectFromBBCatalog(long BBCatID, string sTransConnString)
        {
            string sSQLSel = "";
            DataTable dt = new DataTable();

            // The ID is a long, so concatenating it into the SQL can only add digits and an
            // optional minus sign.
            sSQLSel = "SELECT * FROM [BBCatalog] WHERE [BBCatID] = " + BBCatID;
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("SelectFromBBCatalog => Query: " + sSQLSel.ToString());
            }

            if (DBType == 0)
            {
                // There are separate counters for the two lock messages, so each may be retried
                // MDB_RETRY_COUNT times. They are declared outside the loop so that a continue
                // does not reset them.
                int iMDBRetryCount = 0;
                int iMDBUpdateRetryCount = 0;
                OleDbConnection oleConnection = null;
                OleDbCommand oleCmd = null;

                // Each pass opens a new connection. A continue from the inner catch first runs the
                // finally, which closes that connection. The break at the end leaves the loop
                // after one success or after one failure that is not retried.
                while (true)
                {
                    try
                    {
                        oleConnection = new OleDbConnection(sTransConnString);
                        oleConnection.Open();
                        try
                        {
                            oleCmd = new OleDbCommand();
                            oleCmd.Connection = oleConnection;
                            oleCmd.CommandText = sSQLSel;
                            oleCmd.CommandTimeout = this.intCommandTimeOut;
                            OleDbDataAdapter oldAdp = new OleDbDataAdapter(oleCmd);
                            oldAdp.Fill(dt);
                            oldAdp.Dispose();
                        }

                        catch (Exception oleExcep)
                        {
                            // The error is classified by its lower-cased message text. Once a
                            // counter reaches MDB_RETRY_COUNT, the message is logged and control
                            // falls through to the common log lines below.
                            if (oleExcep.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                            {
                                if (iMDBRetryCount < MDB_RETRY_COUNT)
                                {
                                    System.Threading.Thread.Sleep(MDB_DELAY);
                                    iMDBRetryCount++;
                                    continue;
                                }
                                else
                                {
                                    WriteLogFile("Excp(SelectFromBBCatalog(DB)).. Ex -- " + oleExcep.Message.ToString());

                                }
                            }
                            else if (oleExcep.Message.ToString().ToLower().Contains("could not update; currently locked") == true)
                            {
                                if (iMDBUpdateRetryCount < MDB_RETRY_COUNT)
                                {
                                    System.Threading.Thread.Sleep(MDB_DELAY);

                                    iMDBUpdateRetryCount++;
                                    continue;
                                }
                                else
                                {
                                    WriteLogFile("Excp(SelectFromBBCatalog(DB)).. Ex -- " + oleExcep.Message.ToString());
                                }
                            }
                            else
                            {
                                // Only these messages are stored in sTrans_DBError and reported to
                                // the session info; all other errors are only logged.
                                if (
                                    oleExcep.Message.ToString().ToLower().Contains("system resource exceeded") ||
                                    oleExcep.Message.ToString().ToLower().Contains("unspecified error") ||
                                    oleExcep.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                {
                                    sTrans_DBError = oleExcep.Message.ToString();
                                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                                }
                            }
                            // These two lines run for every fill error that is not retried,
                            // including the cases already logged above.
                            WriteLogFile("Excp(SelectFromBBCatalog()) Ex: " + oleExcep.Message.ToString());
                            WriteLogFile("Excp(SelectFromBBCatalog()) Query: " + sSQLSel.ToString());
                        }

                        finally
                        {
                            oleConnection.Close();
                            oleConnection.Dispose();
                        }
                    }
                    catch (Exception excep)
                    {
                        // This outer catch sees failures outside the fill, such as the connection
                        // failing to open. Only the placed-in-a-state message is retried here, and
                        // it shares the same counter as the inner catch.
                        if (excep.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                        {
                            if (iMDBRetryCount < MDB_RETRY_COUNT)
                            {
                                System.Threading.Thread.Sleep(MDB_DELAY);
                                iMDBRetryCount++;
                                continue;
                            }
                            else
                            {
                                WriteLogFile("Excp(SelectFromBBCatalog(DB)).. Ex -- " + excep.Message.ToString());
                            }
                        }
                        else
                        {
                            if (
                                excep.Message.ToString().ToLower().Contains("system resource exceeded") ||
                                excep.Message.ToString().ToLower().Contains("unspecified error") ||
                                excep.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                sTrans_DBError = excep.Message.ToString();
                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                        }

                        WriteLogFile("Excp(SelectFromBBCatalog()) Ex: " + excep.Message.ToString());
                    }

                    break;
                }

            }
            else if (DBType == 1)
            {
                // The SqlClient branch runs once with no retry. A fill error is logged and leaves
                // dt empty.
                SqlCommand sqlCmdSel = new SqlCommand();
                SqlConnection sqlConnSel = new SqlConnection(sTransConnString);
                sqlConnSel.Open();
                try
                {
                    try
                    {
                        try
                        {
                            sqlCmdSel.Connection = sqlConnSel;
                            sqlCmdSel.CommandText = sSQLSel;
                            sqlCmdSel.CommandTimeout = this.intCommandTimeOut;
                            SqlDataAdapter sqlAdp = new SqlDataAdapter(sqlCmdSel);
                            sqlAdp.Fill(dt);
                            sqlAdp.Dispose();
                        }
                        catch (Exception excptn)
                        {
                            WriteLogFile("Excp(SelectFromBBCatalog()) Ex: " + excptn.Message.ToString());
                            WriteLogFile("Excp(SelectFromBBCatalog()) Query: " + sSQLSel.ToString());
                        }
                    }
                    finally
                    {
                        sqlConnSel.Close();
                        sqlConnSel.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    WriteLogFile("Excp(SelectFromBBCatalog()) Ex: " + ex.Message.ToString());
                }
            }

            try
            {
                if (dt != null)
                {
                    // Only Rows[0] is read, so if several rows shared the ID, the rest would be
                    // ignored.
                    if (dt.Rows.Count > 0)
                    {
                        // DBNull gives an empty string from ToString, so null columns map to 0 or
                        // "" just as empty ones do. A non-numeric value makes Convert.ToInt32
                        // throw; the catch below logs it, and properties assigned before that
                        // column keep their new values. Example: Status "2", FileSize DBNull and
                        // FileCount "7" give BBCatIDStatus 2, TotalChunckTransferCount 0 and
                        // TotalChunckCount 7.
                        if (string.IsNullOrEmpty(dt.Rows[0]["Status"].ToString()))
                            BBCatIDStatus = 0;
                        else
                            BBCatIDStatus = Convert.ToInt32(dt.Rows[0]["Status"].ToString());

                        if (string.IsNullOrEmpty(dt.Rows[0]["FileSize"].ToString()))
                            TotalChunckTransferCount = 0;
                        else
                            TotalChunckTransferCount = Convert.ToInt32(dt.Rows[0]["FileSize"].ToString()); // for chuncks we have used this in agent settings

                        if (string.IsNullOrEmpty(dt.Rows[0]["FileCount"].ToString()))
                            TotalChunckCount = 0;
                        else
                            TotalChunckCount = Convert.ToInt32(dt.Rows[0]["FileCount"].ToString()); // for chuncks we have used this in agent settings

                        //SubFileName
                        if (string.IsNullOrEmpty(dt.Rows[0]["FileName"].ToString()))
                            BBOrigName = "";
                        else
                            BBOrigName = Convert.ToString(dt.Rows[0]["FileName"].ToString()); // for chuncks we have used this in agent settings

                        // The values are logged after all four are set, so these lines show
                        // exactly what callers will read.
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("SelectFromBBCatalog => BBCatIDStatus: " + BBCatIDStatus.ToString());
                            WriteLogFile("SelectFromBBCatalog => TotalChunckTransferCount: " + TotalChunckTransferCount.ToString());
                            WriteLogFile("SelectFromBBCatalog => TotalChunckCount: " + TotalChunckCount.ToString());
                            WriteLogFile("SelectFromBBCatalog => BBOrigName: " + BBOrigName.ToString());
                        }

                    }
                }
            }
            catch (Exception exc)
            {
                WriteLogFile("Excp(SelectFromBBCatalog()) Final Ex: " + exc.Message.ToString());
            }
            finally
            {
                try
                {
                    // dt is created at the start of the method, so it is disposed whichever branch
                    // ran.
                    dt.Dispose();
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Returns the file's last-write time in UTC as text, kept between fixed lower and upper
        /// bounds. If the file cannot be read, the current UTC time is used instead.
        /// </summary>
        private string getModifiedFileDateTime(string filename)
        {
            string strClientLastModified = "";
            DateTime dFileModifyDt;
            DateTime dtMaxDate = DateTime.Parse("01/01/2108");

            try
            {
                // Any exception from reading the file info falls back to the current UTC time.
                Delimon.Win32.IO.FileInfo fi = new Delimon.Win32.IO.FileInfo(filename);
                dFileModifyDt = fi.LastWriteTimeUtc;
            }
            catch (Exception)
            {
                dFileModifyDt = System.DateTime.UtcNow;
            }

            // Times before the lower bound are raised to it. That constant has Kind Unspecified,
            // so the ToUniversalTime call below treats it as local time and shifts it by the
            // machine's UTC offset. Values that are already UTC pass through ToUniversalTime
            // unchanged.
            if (dFileModifyDt < Convert.ToDateTime("01/01/1900 11:59:00 AM"))
            {
                dFileModifyDt = Convert.ToDateTime("01/01/1900 11:59:00 AM");
            }

            dFileModifyDt = dFileModifyDt.ToUniversalTime();
            try
            {
                // A time past the upper bound is replaced by the local current time and written
                // back to the file as its last-write time. A failure to write is ignored, and the
                // replaced value is still returned.
                if (dFileModifyDt > dtMaxDate)
                {
                    dFileModifyDt = System.DateTime.Now;
                    try
                    {
                        System.IO.File.SetLastWriteTime(filename, dFileModifyDt);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
            // For SQL Server the text uses an invariant month/day/year pattern with a 12-hour
            // clock and AM/PM. For OLE DB it uses the current culture's default DateTime format.
            if (DBType == 1)
                strClientLastModified = dFileModifyDt.ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture);
            else
                strClientLastModified = dFileModifyDt.ToString();

            return strClientLastModified;
        }

        /// <summary>
        /// To get HUGE path folder path to backup or restore..
        /// </summary>   
        protected string ST_GetFileName_256_MDB(string sConnString, long iLongPathID)
        {
            string sDirName = "";
            string sFileName = "";

            // The timing lines use log type 0, while the query lines below use the default type 1.
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling ST_GetFileName_256_MDB() => Begin.", 0, 0);
                swTransDB.Start();
            }

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling ST_GetFileName_256_MDB().", 0);

                WriteLogFile("ST_GetFileName_256_MDB() --> iLongPathID : " + iLongPathID, 0);
            }

            string query = "";

            // These counters are declared before the retry label so that jumping back keeps the
            // counts. If each jump reset them, a lock that never cleared would loop forever.
            int lockTryCount = 0, iOtherExceptions = 0;

            // Jumping to retry leaves the using block, so the current connection is disposed and a
            // new one is opened.
            retry:

            try
            {
                using (OleDbConnection con = new OleDbConnection(sConnString))
                {


                    query = "SELECT SourceFolder, SourceFile FROM [LongPaths256] WHERE LPathID = " + iLongPathID.ToString();

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("ST_GetFileName_256_MDB() --> sConnString : " + MaskConnStringForLog(sConnString), 0);
                        WriteLogFile("ST_GetFileName_256_MDB() --> query : " + query, 0);
                    }

                    DataSet ds = new System.Data.DataSet();
                    con.Open();

                // Jumping to retryProper stays inside the using block and rebuilds the command and
                // adapter on the same connection object. The finally below has already run before
                // the jump lands here.
                retryProper:
                    OleDbCommand cmd = null;
                    OleDbDataAdapter adap = null;
                    try
                    {
                        cmd = new OleDbCommand(query, con);
                        cmd.CommandTimeout = intCommandTimeOut;
                        adap = new OleDbDataAdapter(cmd);
                        // Fill names the table "[LongPaths256]", but the result is read by
                        // position: column 0 is SourceFolder and column 1 is SourceFile, as listed
                        // in the SELECT.
                        adap.Fill(ds, "[LongPaths256]");

                        if (ds != null)
                        {
                            if (ds.Tables.Count > 0)
                            {
                                if (ds.Tables[0].Rows.Count > 0)
                                {
                                    sDirName = Convert.ToString(ds.Tables[0].Rows[0].ItemArray[0].ToString());
                                    sFileName = Convert.ToString(ds.Tables[0].Rows[0].ItemArray[1].ToString());
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        //Retry Logic for the exception Could not update; currently locked and The containing database has been placed in a state by user

                        if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                        {
                            // A placed-in-a-state error restarts from retry with a new connection,
                            // up to MDB_RETRY_COUNT times.
                            if (iOtherExceptions < MDB_RETRY_COUNT)
                            {
                                Thread.Sleep(MDB_DELAY);
                                iOtherExceptions++;
                                goto retry;
                            }

                            WriteLogFile("Excp(ST_GetFileName_256_MDB(DB)).. Ex -- " + ex.Message.ToString());

                        }

                        // A lock error retries only the command, using its own counter. Because
                        // this is a separate if, a placed-in-a-state message whose retries are
                        // used up is also checked here.
                        if (ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            if (lockTryCount < MDB_RETRY_COUNT)
                            {
                                Thread.Sleep(MDB_DELAY);
                                lockTryCount++;

                                goto retryProper;
                            }

                            WriteLogFile("Excp(ST_GetFileName_256_MDB(DB)).. Ex -- " + ex.Message.ToString());

                        }
                        else if ((ex.Message.ToString().ToLower().Contains("system resource exceeded")) || (ex.Message.ToString().ToLower().Contains("unspecified error"))
                        || (ex.Message.ToString().ToLower().Contains("could not update; currently locked")))
                        {
                            sTrans_DBError = ex.Message.ToString();
                            this.WriteBackupErrorinSessioninfo(sTrans_DBError);

                        }
                        WriteLogFile("Error in ST_GetFileName_256_MDB(adapter). Err.. -- " + ex.Message.ToString());
                    }
                    finally
                    {
                        // The finally also closes the connection and disposes the DataSet, so the
                        // values read must already be copied into sDirName and sFileName.
                        cmd.Dispose();
                        adap.Dispose();

                        con.Close();
                        con.Dispose();


                        try
                        {
                            ds.Dispose();

                        }
                        catch (Exception ex1)
                        {

                            if ((ex1.Message.ToString().ToLower().Contains("system resource exceeded")) || (ex1.Message.ToString().ToLower().Contains("unspecified error"))
                        || (ex1.Message.ToString().ToLower().Contains("could not update; currently locked")))
                            {
                                sTrans_DBError = ex1.Message.ToString();
                                this.WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                        }
                    }
                }


                // This timing block runs only on the success path; the catch below repeats it for
                // the failure path.
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sDBTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);

                    WriteLogFile("ST_GetFileName_256_MDB() => swTransDB : " + sDBTime, 0, 0);
                    WriteLogFile("ST_GetFileName_256_MDB() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }

                // When no row matches, both parts stay empty and the result is whatever AppendBS
                // returns for an empty folder.
                return AppendBS(sDirName) + sFileName;
            }
            catch (Exception ex)
            {
                //Retry Logic for the exception The containing database has been placed in a state by user

                if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                {
                    // This outer catch sees failures outside the fill, such as Open. Only the
                    // placed-in-a-state message is retried, and iOtherExceptions is shared with
                    // the inner catch, so such retries across both catches total at most
                    // MDB_RETRY_COUNT.
                    if (iOtherExceptions < MDB_RETRY_COUNT)
                    {
                        Thread.Sleep(MDB_DELAY);
                        iOtherExceptions++;
                        goto retry;
                    }

                    WriteLogFile("Excp(ST_GetFileName_256_MDB(DB)).. Ex -- " + ex.Message.ToString());
                }
                else if ((ex.Message.ToString().ToLower().Contains("system resource exceeded")) || (ex.Message.ToString().ToLower().Contains("unspecified error"))
                || (ex.Message.ToString().ToLower().Contains("could not update; currently locked")))
                {
                    sTrans_DBError = ex.Message.ToString();
                    this.WriteBackupErrorinSessioninfo(sTrans_DBError);

                }
                WriteLogFile("Excp(ST_GetFileName_256_MDB()). Ex -- " + ex.Message.ToString());

                // The connection string goes through MaskConnStringForLog here, as in every log
                // line in this file.
                WriteLogFile("ST_GetFileName_256_MDB() --> sConnString : " + MaskConnStringForLog(sConnString), 0);
                WriteLogFile("ST_GetFileName_256_MDB() --> query : " + query, 0);


                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sDBTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);

                    WriteLogFile("ST_GetFileName_256_MDB() => swTransDB : " + sDBTime, 0, 0);
                    WriteLogFile("ST_GetFileName_256_MDB() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }

                // An empty string signals failure to the caller.
                return "";
            }

        }
        /// <summary>
        /// Does the same lookup through the derived GetData_SQL hook on the RBBACKUP database,
        /// using the SQL* settings. There is no retry loop, and an exception from the hook is
        /// logged and gives an empty string.
        /// </summary>
        protected string ST_GetFileName_256_SQL(long iLongPathID)
        {
            string sDirName = "";
            string sFileName = "";

            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling ST_GetFileName_256_SQL() => Begin.", 0, 0);
                swTransDB.Start();
            }

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling ST_GetFileName_256_SQL().", 0);
            }

            string query = "";
            try
            {
                query = query = "SELECT SourceFolder, SourceFile FROM [LongPaths256] WHERE LPathID = " + iLongPathID.ToString();
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("ST_GetFileName_256_SQL(). --> query : " + query, 0);
                }
                DataTable dt = new DataTable();
                // The table created on the previous line is replaced by the hook's result, which
                // the next check allows to be null.
                dt = this.GetData_SQL(query, SQLServerName, SQLUserName, SQLPassword, "RBBACKUP", "LongPaths256");

                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        // As in the OLE DB version, column 0 is the folder and column 1 is the
                        // file, both taken from the first row only.
                        sDirName = Convert.ToString(dt.Rows[0].ItemArray[0].ToString());
                        sFileName = Convert.ToString(dt.Rows[0].ItemArray[1].ToString());
                    }
                }

                try
                {
                    dt.Dispose();

                }
                catch (Exception ex)
                {
                    // A dispose error is only recorded when it matches the patterns, and it does
                    // not stop the path from being returned.
                    if ((ex.Message.ToString().ToLower().Contains("system resource exceeded")) || (ex.Message.ToString().ToLower().Contains("unspecified error"))
                        || (ex.Message.ToString().ToLower().Contains("could not update; currently locked")))
                    {
                        sTrans_DBError = ex.Message.ToString();
                        this.WriteBackupErrorinSessioninfo(sTrans_DBError);
                    }
                }

                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sDBTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);

                    WriteLogFile("ST_GetFileName_256_SQL() => swTransDB : " + sDBTime, 0, 0);
                    WriteLogFile("ST_GetFileName_256_SQL() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }

                return AppendBS(sDirName) + sFileName;

            }
            catch (Exception ex)
            {
                if ((ex.Message.ToString().ToLower().Contains("system resource exceeded")) || (ex.Message.ToString().ToLower().Contains("unspecified error"))
                || (ex.Message.ToString().ToLower().Contains("could not update; currently locked")))
                {
                    sTrans_DBError = ex.Message.ToString();
                    this.WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                WriteLogFile("Excp(ST_GetFileName_256_SQL()). Ex -- " + ex.Message.ToString());
                WriteLogFile("ST_GetFileName_256_SQL(). --> query : " + query, 0);

                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sDBTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);

                    WriteLogFile("ST_GetFileName_256_SQL() => swTransDB : " + sDBTime, 0, 0);
                    WriteLogFile("ST_GetFileName_256_SQL() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }

                return "";
            }
        }
        /// <summary>
        /// Deletes the LongPaths256 row for one LPathID through OLE DB. It returns true once the
        /// DELETE runs without an exception, whatever number of rows it removed. It returns false
        /// when retrying does not resolve an exception.
        /// </summary>
        protected bool DeleteLongPath256_MDB(string sConnString, long intLPathID)
        {
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling DeleteLongPath256_MDB() => Begin.", 0, 0);
                swTransDB.Start();
            }

            string query = "";

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling DeleteLongPath256_MDB().", 0);
            }

            // As in ST_GetFileName_256_MDB, these counters are declared before the label so the
            // counts survive each jump.
            int lockTryCount = 0, iOtherExceptions = 0;

            retry:

            try
            {
                using (OleDbConnection con = new OleDbConnection(sConnString))
                {

                    query = "Delete from [LongPaths256] Where [LPathID] = " + intLPathID.ToString();
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("DeleteLongPath256_MDB() --> sConnString : " + MaskConnStringForLog(sConnString), 0);
                        WriteLogFile("DeleteLongPath256_MDB() --> query : " + query, 0);
                    }

                    con.Open();
                // retryProper resends the DELETE on the same connection object, while retry at the
                // top builds a new connection.
                retryProper:

                    using (OleDbCommand cmd = new OleDbCommand(query, con))
                    {
                        cmd.CommandTimeout = intCommandTimeOut;
                        // An exception here is not caught by the try below. It goes to the outer
                        // catch, where only the placed-in-a-state message is retried.
                        cmd.ExecuteNonQuery();
                        cmd.Dispose();
                    }
                    // This try covers only closing and disposing the connection. Its retry
                    // branches resend the DELETE when a close error carries a lock message.
                    try
                    {
                        con.Close();
                        con.Dispose();
                    }
                    catch (Exception ex)
                    {
                        //Retry Logic for the exception Could not update; currently locked and The containing database has been placed in a state by user

                        if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                        {
                            if (iOtherExceptions < MDB_RETRY_COUNT)
                            {
                                Thread.Sleep(MDB_DELAY);
                                iOtherExceptions++;
                                goto retry;
                            }

                            WriteLogFile("Excp(DeleteLongPath256_MDB(DB)).. Ex -- " + ex.Message.ToString());
                        }

                        if (ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            if (lockTryCount < MDB_RETRY_COUNT)
                            {
                                Thread.Sleep(MDB_DELAY);
                                lockTryCount++;

                                goto retryProper;
                            }

                            WriteLogFile("Excp(DeleteLongPath256_MDB(DB)).. Ex -- " + ex.Message.ToString());
                        }
                        else if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || (ex.Message.ToString().ToLower().Contains("unspecified error"))
                        || (ex.Message.ToString().ToLower().Contains("could not update; currently locked")))
                        {
                            sTrans_DBError = ex.Message.ToString();
                            this.WriteBackupErrorinSessioninfo(sTrans_DBError);
                        }

                        WriteLogFile("Excp(DeleteLongPath256_MDB(con.Close)). Ex -- " + ex.Message.ToString());
                    }
                }
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sDBTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);

                    WriteLogFile("DeleteLongPath256_MDB() => swTransDB : " + sDBTime, 0, 0);
                    WriteLogFile("DeleteLongPath256_MDB() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }

                return true;
            }
            catch (Exception ex)
            {
                //Retry Logic for the exception The containing database has been placed in a state by user

                if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                {
                    // Placed-in-a-state errors from opening or from the DELETE restart with a new
                    // connection, up to MDB_RETRY_COUNT times.
                    if (iOtherExceptions < MDB_RETRY_COUNT)
                    {
                        Thread.Sleep(MDB_DELAY);
                        iOtherExceptions++;
                        goto retry;
                    }

                    WriteLogFile("Excp(DeleteLongPath256_MDB(DB)).. Ex -- " + ex.Message.ToString());
                }
                else if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || (ex.Message.ToString().ToLower().Contains("unspecified error"))
                || (ex.Message.ToString().ToLower().Contains("could not update; currently locked")))
                {
                    sTrans_DBError = ex.Message.ToString();
                    this.WriteBackupErrorinSessioninfo(sTrans_DBError);

                }
                WriteLogFile("Excp(DeleteLongPath256_MDB()). Ex -- " + ex.Message.ToString());

                WriteLogFile("DeleteLongPath256_MDB() --> sConnString : " + MaskConnStringForLog(sConnString), 0);
                WriteLogFile("DeleteLongPath256_MDB() --> query : " + query, 0);

                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sDBTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);

                    WriteLogFile("DeleteLongPath256_MDB() => swTransDB : " + sDBTime, 0, 0);
                    WriteLogFile("DeleteLongPath256_MDB() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }


                return false;
            }
        }
        /// <summary>
        /// Deletes the row through the derived DeleteRecordstoSQLDB hook on RBBACKUP. Unlike the
        /// OLE DB version, it returns true only when the hook reports more than zero affected rows,
        /// so an ID with no row gives false. An exception also gives false after it is logged.
        /// </summary>
        protected bool DeleteLongPath256_SQL(long intLPathID)
        {
            try
            {
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    WriteLogFile("Calling DeleteLongPath256_SQL() => Begin.", 0, 0);
                    swTransDB.Start();
                }

                string query = "";

                query = "Delete from [LongPaths256] Where [LPathID] = " + intLPathID.ToString();


                // The timing block runs on both branches, so every path that started swTransDB
                // also stops it.
                if (this.DeleteRecordstoSQLDB(query, "RBBACKUP", SQLServerName, SQLUserName, SQLPassword) > 0)
                {
                    if (strNpLog == "DB" || strNpLog == "DB-Trans")
                    {
                        swTransDB.Stop();
                        string sDBTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);

                        WriteLogFile("DeleteLongPath256_SQL() => swTransDB : " + sDBTime, 0, 0);
                        WriteLogFile("DeleteLongPath256_SQL() => End.", 0, 0);
                        WriteLogFile(" ", 0, 0);
                    }
                    return true;
                }
                else
                {
                    if (strNpLog == "DB" || strNpLog == "DB-Trans")
                    {
                        swTransDB.Stop();
                        string sDBTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);

                        WriteLogFile("DeleteLongPath256_SQL() => swTransDB : " + sDBTime, 0, 0);
                        WriteLogFile("DeleteLongPath256_SQL() => End.", 0, 0);
                        WriteLogFile(" ", 0, 0);
                    }
                    return false;
                }

            }
            catch (Exception ex)
            {
                if ((ex.Message.ToString().ToLower().Contains("system resource exceeded")) || (ex.Message.ToString().ToLower().Contains("unspecified error"))
                || (ex.Message.ToString().ToLower().Contains("could not update; currently locked")))
                {
                    sTrans_DBError = ex.Message.ToString();
                    this.WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                WriteLogFile("Excp(DeleteLongPath256_SQL()). Ex -- " + ex.Message.ToString());

                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sDBTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);

                    WriteLogFile("DeleteLongPath256_SQL() => swTransDB : " + sDBTime, 0, 0);
                    WriteLogFile("DeleteLongPath256_SQL() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }

                return false;
            }
        }

        /// <summary>
        /// Parses the connection string with DbConnectionStringBuilder, whose key lookup ignores
        /// case, and replaces the value of any of the three password keys with *****. For example,
        /// "Data Source=x;pwd=abc" comes out with its pwd value masked. The builder writes the
        /// string back out itself, so key order and quoting can differ from the input.
        /// </summary>
        protected static string MaskConnStringForLog(string sConnString)
        {
            try
            {
                System.Data.Common.DbConnectionStringBuilder builder = new System.Data.Common.DbConnectionStringBuilder();
                builder.ConnectionString = sConnString;
                foreach (string sKey in new string[] { "Password", "Pwd", "Jet OLEDB:Database Password" })
                {
                    if (builder.ContainsKey(sKey))
                        builder[sKey] = "*****";
                }
                return builder.ConnectionString;
            }
            catch (Exception)
            {
                // If the string cannot be parsed, an empty string is returned, so nothing of the
                // input reaches the log.
                return "";
            }
        }
    }
}
