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
        /// This deletes one row by ID from the temporary catalog table, in either SQL Server or
        /// Access depending on IsSQLTempDatabase. It returns false only when an exception escapes
        /// to the outer catch. A delete that matches no rows still returns true.
        /// </summary>
        private bool DeleteCatalogTempforTranspBatch_MDB(string sConnString, int intFileID)
        {
            /// if strNpLog= NO then Do logs for very critical operations.. 
            /// else nP log => do all  logs....
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling DeleteCatalogTempforTranspBatch_MDB().", 0);            
            }
            string query = "";

            // There are two separate retry budgets, each capped at MDB_RETRY_COUNT. lockTryCount
            // counts "currently locked" errors, and iOtherExceptions counts "placed in a state by
            // user" errors. Each retry waits MDB_DELAY first.
            int lockTryCount = 0, iOtherExceptions = 0;

            retry:

            try
            {
                if (IsSQLTempDatabase)
                {
                    using (SqlConnection con = new SqlConnection(sConnString))
                    {

                        // In the SQL Server branch the table name comes from SqlTempTableName and
                        // the ID is placed directly into the text. The Access branch below uses a
                        // fixed table name and a "?" parameter.
                        query = "Delete from [" + SqlTempTableName + "] Where [ID] = " + intFileID;

                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            // Connection strings pass through MaskConnStringForLog before they are
                            // written to the log, so password values are replaced with asterisks.
                            WriteLogFile("DeleteCatalogTempforTranspBatch_MDB() --> sConnString : " + MaskConnStringForLog(sConnString), 0);
                            WriteLogFile("DeleteCatalogTempforTranspBatch_MDB() --> query : " + query, 0);
                            WriteLogFile("DeleteCatalogTempforTranspBatch_MDB() --> intFileID : " + intFileID.ToString(), 0);
                        }
                        con.Open();

                        try
                        {

                            using (SqlCommand cmd = new SqlCommand(query, con))
                            {
                                cmd.CommandTimeout = intCommandTimeOut;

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
                            // Errors are recognised by lower-cased substrings of the message. Only
                            // these three texts are copied into the session error record, while
                            // every error is written to the log.
                            if (ex.Message.ToString().ToLower().Contains("system resource exceeded") ||(ex.Message.ToString().ToLower().Contains("unspecified error"))
                            || (ex.Message.ToString().ToLower().Contains("could not update; currently locked")))
                            {
                                sTrans_DBError = ex.Message.ToString();
                                this.WriteBackupErrorinSessioninfo(sTrans_DBError);

                            }

                            WriteLogFile("Excp(DeleteCatalogTempforTranspBatch_MDB(command)). Ex -- " + ex.Message.ToString());

                            // The second attempt reopens this same connection object after
                            // Dispose. If Open throws here, the outer catch handles it and the
                            // method returns false.
                            con.Close();
                            con.Dispose();

                            con.Open();
                            try
                            {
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
                                    // The error recorded for the session is the first exception's
                                    // message, even when it was ex1 that matched.
                                    sTrans_DBError = ex.Message.ToString();
                                    this.WriteBackupErrorinSessioninfo(sTrans_DBError);
                                }
                            }
                        }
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

                        // OLE DB matches "?" placeholders by their position, not by name, so the
                        // name passed to AddWithValue below has no effect.
                        query = "Delete from [Catalog_Temp] Where [ID] = ?";

                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("DeleteCatalogTempforTranspBatch_MDB() --> sConnString : " + MaskConnStringForLog(sConnString), 0);
                            WriteLogFile("DeleteCatalogTempforTranspBatch_MDB() --> query : " + query, 0);
                            WriteLogFile("DeleteCatalogTempforTranspBatch_MDB() --> intFileID : " + intFileID.ToString(), 0);
                        }
                        con.Open();

                        retry1:
                        try
                        {

                            using (OleDbCommand cmd = new OleDbCommand(query, con))
                            {
                                cmd.CommandTimeout = intCommandTimeOut;
                                // The Access branch binds the ID as a parameter rather than
                                // placing it in the query text. intFileID is already an int, so
                                // Convert.ToInt32 leaves its value unchanged.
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
                                if (iOtherExceptions < MDB_RETRY_COUNT)
                                {
                                    Thread.Sleep(MDB_DELAY);
                                    iOtherExceptions++;
                                    // This jumps back to the outer label, so the whole connection
                                    // is rebuilt and the delete is run again. The counter is
                                    // shared by every jump to retry, so all paths together make at
                                    // most MDB_RETRY_COUNT of these retries.
                                    goto retry;
                                }

                                WriteLogFile("Excp(DeleteCatalogTempforTranspBatch_MDB(DB)).. Ex -- " + ex.Message.ToString());
                            }

                            // This is a plain "if", not an "else if", so after the state-retry
                            // budget is spent the same message is tested again here. The
                            // message-matching branch below only runs when the lock text is
                            // absent.
                            if (ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                if (lockTryCount < MDB_RETRY_COUNT)
                                {
                                    Thread.Sleep(MDB_DELAY);
                                    lockTryCount++;

                                    // A lock retry reruns only the command on the connection that
                                    // is already open. It keeps its own counter, separate from
                                    // iOtherExceptions, so a call can make up to MDB_RETRY_COUNT
                                    // lock retries and as many state retries.
                                    goto retry1;
                                }

                                WriteLogFile("Excp(DeleteCatalogTempforTranspBatch_MDB(DB)).. Ex -- " + ex.Message.ToString());
                            }
                            else if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || (ex.Message.ToString().ToLower().Contains("unspecified error"))
                            || (ex.Message.ToString().ToLower().Contains("could not update; currently locked")))
                            {
                                sTrans_DBError = ex.Message.ToString();
                                this.WriteBackupErrorinSessioninfo(sTrans_DBError);

                            }

                            WriteLogFile("Excp(DeleteCatalogTempforTranspBatch_MDB(command)). Ex -- " + ex.Message.ToString());

                            // When the lock retries are used up, control falls through to here.
                            // The connection is then closed, reopened and the delete is tried once
                            // more.
                            con.Close();
                            con.Dispose();

                            retryCon1:

                            con.Open();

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
                                // This test reads ex, the first failure, and not ex1. The retry
                                // decision is therefore driven by the original error message, even
                                // though ex1 is the one just caught.
                                if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                                {
                                    if (iOtherExceptions < MDB_RETRY_COUNT)
                                    {
                                        Thread.Sleep(MDB_DELAY);
                                        iOtherExceptions++;
                                        // retryCon1 reopens a connection that is already open. The
                                        // exception that follows is caught by the outer catch,
                                        // which may then jump back to retry.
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

                                        // This jumps back into the second-attempt block and runs
                                        // the command again on the connection reopened above. It
                                        // draws from the same lockTryCount budget as the first
                                        // attempt.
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
                            }
                        }
                        try
                        {
                            // Close failures whose message carries the state text go back to
                            // retry, which reruns the delete from the start. A row that is already
                            // gone simply gives a count of zero.
                            con.Close();
                            con.Dispose();

                        }
                        catch (Exception ex)
                        {
                            //Retry Logic for the exception The containing database has been placed in a state by user

                            if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                            {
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

                WriteLogFile("DeleteCatalogTempforTranspBatch_MDB() --> sConnString : " + MaskConnStringForLog(sConnString), 0);
                WriteLogFile("DeleteCatalogTempforTranspBatch_MDB() --> query : " + query, 0);

                return false;
            }
        }

        /// <summary>
        /// To get HUGE path folder path to backup or restore..
        /// </summary>   
        private string ST_GetFileName_256_MDB(string sConnString, long iLongPathID)
        {
            string sDirName = "";
            string sFileName = "";

            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling ST_GetFileName_256_MDB() => Begin.", 0, 0);
                // swTransDB is a shared field. Every exit path below stops it, so each Begin log
                // line is matched by an End line.
                swTransDB.Start();
            }

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling ST_GetFileName_256_MDB().", 0);

                WriteLogFile("ST_GetFileName_256_MDB() --> iLongPathID : " + iLongPathID, 0);
            }

            string query = "";

            int lockTryCount = 0, iOtherExceptions = 0;

            retry:

            try
            {
                using (OleDbConnection con = new OleDbConnection(sConnString))
                {


                    // The ID is a long placed directly into the SQL text, so no quoting is needed
                    // for it.
                    query = "SELECT SourceFolder, SourceFile FROM [LongPaths256] WHERE LPathID = " + iLongPathID.ToString();

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("ST_GetFileName_256_MDB() --> sConnString : " + MaskConnStringForLog(sConnString), 0);
                        WriteLogFile("ST_GetFileName_256_MDB() --> query : " + query, 0);
                    }

                    DataSet ds = new System.Data.DataSet();
                    con.Open();

                // Each lock retry declares cmd and adap again, and the finally block below has
                // already closed the connection by the time the retry runs.
                retryProper:
                    OleDbCommand cmd = null;
                    OleDbDataAdapter adap = null;
                    try
                    {
                        cmd = new OleDbCommand(query, con);
                        cmd.CommandTimeout = intCommandTimeOut;
                        adap = new OleDbDataAdapter(cmd);
                        // Every attempt fills the same DataSet, so the first row of the first
                        // table is read below.
                        adap.Fill(ds, "[LongPaths256]");

                        if (ds != null)
                        {
                            if (ds.Tables.Count > 0)
                            {
                                if (ds.Tables[0].Rows.Count > 0)
                                {
                                    // Only the first returned row is used. With no rows, both
                                    // parts stay empty and the method returns whatever AppendBS
                                    // makes of an empty folder.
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
                            if (iOtherExceptions < MDB_RETRY_COUNT)
                            {
                                Thread.Sleep(MDB_DELAY);
                                iOtherExceptions++;
                                goto retry;
                            }

                            WriteLogFile("Excp(ST_GetFileName_256_MDB(DB)).. Ex -- " + ex.Message.ToString());

                        }

                        if (ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            if (lockTryCount < MDB_RETRY_COUNT)
                            {
                                Thread.Sleep(MDB_DELAY);
                                lockTryCount++;

                                // retryProper sits after con.Open(), yet the finally block below
                                // has already closed and disposed con. The refill then fails and
                                // is handled by the outer catch.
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
                        // If the OleDbCommand constructor throws, cmd and adap are still null
                        // here. Dispose then throws a NullReferenceException from inside the
                        // finally block, and the outer catch handles it.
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


                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sDBTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);

                    WriteLogFile("ST_GetFileName_256_MDB() => swTransDB : " + sDBTime, 0, 0);
                    WriteLogFile("ST_GetFileName_256_MDB() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }

                // The folder and file name are joined through AppendBS, and the result is returned
                // as the full long path. Any failure returns "" instead.
                return AppendBS(sDirName) + sFileName;
            }
            catch (Exception ex)
            {
                //Retry Logic for the exception The containing database has been placed in a state by user

                if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                {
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

                return "";
            }

        }
        /// <summary>
        /// This is the SQL Server counterpart of the Access lookup. It reads from the RBBACKUP
        /// database through GetData_SQL and does not retry on locks.
        /// </summary>
        private string ST_GetFileName_256_SQL(long iLongPathID)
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
                dt = this.GetData_SQL(query, SQLServerName, SQLUserName, SQLPassword, "RBBACKUP", "LongPaths256");

                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        sDirName = Convert.ToString(dt.Rows[0].ItemArray[0].ToString());
                        sFileName = Convert.ToString(dt.Rows[0].ItemArray[1].ToString());
                    }
                }

                try
                {
                    // If GetData_SQL returned null, this throws. The inner catch swallows it, and
                    // the path is still returned below.
                    dt.Dispose();

                }
                catch (Exception ex)
                {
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
        /// This deletes the LongPaths256 row for the given ID. The retry logic sits only on the
        /// close step, so a failure in ExecuteNonQuery goes straight to the outer catch.
        /// </summary>
        private bool DeleteLongPath256_MDB(string sConnString, long intLPathID)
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
                retryProper:

                    using (OleDbCommand cmd = new OleDbCommand(query, con))
                    {
                        cmd.CommandTimeout = intCommandTimeOut;
                        cmd.ExecuteNonQuery();
                        cmd.Dispose();
                    }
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

                                // The jump goes back into the using block to run the delete again.
                                // It reuses the connection whose Close just failed.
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
        /// This returns true only when DeleteRecordstoSQLDB reports a count above zero. An ID with
        /// no matching row therefore yields false, unlike the Access version.
        /// </summary>
        private bool DeleteLongPath256_SQL(long intLPathID)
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
        /// To check file is exist in server location
        /// </summary>
        public bool sync_VerifyFileinServer(string sSubFolder, string sFileName, long PrepSize)
        {
            // sync_Errormsg is cleared on entry, so after a call it describes only that call's
            // failure.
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
                // A prepared size of zero counts as verified without contacting the server. An
                // empty file cannot be confirmed through GetSize, because only sizes above zero
                // pass below.
                if (PrepSize == 0)
                    return true;

                if (ftpClnt.Connected)
                {
                    // The remote path is sFTPDirectory joined with the subfolder through AppendFS,
                    // followed by the file name.
                    lFileSize = ftpClnt.GetSize(AppendFS(sFTPDirectory, sSubFolder) + sFileName);
                }
                else
                {
                    // When the client is disconnected, it reconnects once before the size query.
                    // If that fails, sync_Errormsg is set and false is returned without throwing.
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
                // Existence is judged by the size alone. Any value of zero or below is reported as
                // a missing file, and the reported size is not compared with PrepSize.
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
                if (ftpClnt.Connected)
                {
                    // Success means Delete did not throw. Any server error lands in the catch,
                    // which stores the message in sync_Errormsg and returns false.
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
                string sException = ex.Message;

                sync_Errormsg = sException;

                WriteLogFile("Excp(sync_DeleteFileinServer()). -- Ex : " + sException);
                WriteLogFile("sync_DeleteFileinServer(). --> sSubFolder : " + sSubFolder, 0);
                WriteLogFile("sync_DeleteFileinServer(). --> sFileName : " + sFileName, 0);

                return false;
            }
        }

        /// <summary>
        /// The body matches the single-file delete. One Delete call is made on the joined path, so
        /// any wider effect depends on what sFileName names on the server.
        /// </summary>
        public bool sync_DeleteAllFileinServer(string sSubFolder, string sFileName)
        {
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
                string sException = ex.Message;

                this.sync_Errormsg = sException;

                WriteLogFile("Excp(sync_DeleteAllFileinServer()). -- Ex : " + sException);

                WriteLogFile("sync_DeleteAllFileinServer(). --> sSubFolder : " + sSubFolder, 0);
                WriteLogFile("sync_DeleteAllFileinServer(). --> sFileName : " + sFileName, 0);

                return false;
            }
        }

        private static string MaskConnStringForLog(string sConnString)
        {
            try
            {
                System.Data.Common.DbConnectionStringBuilder builder = new System.Data.Common.DbConnectionStringBuilder();
                // DbConnectionStringBuilder accepts both SQL Server and OLE DB connection strings,
                // so the one mask serves both branches. Keys are matched without regard to case,
                // so "PWD" or "password" are masked too.
                builder.ConnectionString = sConnString;
                // Only these three key names are replaced with asterisks. Any other key that
                // carries a secret is written to the log as it stands.
                foreach (string sKey in new string[] { "Password", "Pwd", "Jet OLEDB:Database Password" })
                {
                    if (builder.ContainsKey(sKey))
                        builder[sKey] = "*****";
                }
                return builder.ConnectionString;
            }
            catch (Exception)
            {
                // A connection string that cannot be parsed is logged as empty rather than as raw
                // text, so a malformed string holding a password never reaches the log.
                return "";
            }
        }

    }

}
