// Copied from TransferLibrary.21.cs: the long-path helpers, which SessionTransferLibrary calls too.
using System;
using System.Windows.Forms;
using System.Data;
using System.IO;
using System.Security.AccessControl;
using System.Net.NetworkInformation;
using System.Threading;
using Delimon.Win32.IO;
using System.Security.Cryptography;
using RBSysLibNet82;
using System.Data.SqlClient;
using System.Data.OleDb;

namespace VelreVel
{
    public partial class SessionTransferLibrary
    {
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
                        WriteLogFile("ST_GetFileName_256_MDB() --> sConnString : " + MaskConnectionPassword(sConnString), 0);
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

                WriteLogFile("ST_GetFileName_256_MDB() --> sConnString : " + MaskConnectionPassword(sConnString), 0);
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
                        WriteLogFile("DeleteLongPath256_MDB() --> sConnString : " + MaskConnectionPassword(sConnString), 0);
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

                WriteLogFile("DeleteLongPath256_MDB() --> sConnString : " + MaskConnectionPassword(sConnString), 0);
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
    }
}
