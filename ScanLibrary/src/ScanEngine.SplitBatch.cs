/*
 * Writes one row of a split-details DataTable into the SPLIT_DATA table over the shared OLE DB
 * connection and reports whether the insert affected any row. InsertPrimarySplitforTransBatch
 * reopens the connection if it is not open, builds a positional-parameter INSERT, has
 * AddSplitParameters bind the row's values, runs it, then closes and disposes the connection. When
 * strNpLog names a DB logging mode, the swPrepDB stopwatch times the call and the elapsed time is
 * logged. Exceptions are caught inside the method, so callers only ever see the bool result.
 */
using System;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Data;
using System.Data.OleDb;
using System.Security;
using Microsoft.Win32;
using Microsoft.VisualBasic.FileIO;
using System.Security.Principal;  // for access-control with folders
using System.Security.AccessControl;
using System.ServiceProcess;
using Xceed.FileSystem;
namespace ScanLibrary
{
    public partial class ScanEngine
    {
        #region Private Methods with Diagnostics Optimization
        /// <summary>
        /// count is the zero-based index of the row in objDT to insert; the result stays false
        /// unless ExecuteNonQuery returns a positive row count.
        /// </summary>
        private bool InsertPrimarySplitforTransBatch(System.Data.DataTable objDT, int count)
        {
            bool bResult = false;
            clsLog.WriteLog("Calling InsertPrimarySplitforTransBatch() ", 0, 2);
            // The same three strNpLog values gate Stop below, keeping Start and Stop paired; Start
            // resumes without resetting, so Elapsed covers every timed call since the stopwatch
            // was last reset.
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                clsLog.WriteLog("Calling InsertPrimarySplitforTransBatch() => Begin.", 0, 1);
                swPrepDB.Start();
            }
            try
            {
                // A failed reconnect is only logged; execution continues, and the insert below
                // then fails and is caught there.
                if (oleDB_Main.State != ConnectionState.Open)
                {
                    Initiate_MainDB_Connection();
                }
            }
            catch (System.Exception ex)
            {
                clsLog.WriteLog("Excp(InsertPrimarySplitforTransBatch()) " +
                    "Initiate_MainDB_Connection Ex: " + ex.Message.ToString(), 0, 2);
            }
            try
            {
                string strQuery;
                // Both branches run the same SQL and close the connection; they differ in how the
                // command is built and in logging, and this branch's catch discards the exception
                // without logging it.
                if (intDBType == 1) //New DB = 1
                {
                    strQuery = "INSERT INTO [SPLIT_DATA] (CatID,SplitName,StoreName,SplitSize,SplitType,CreatedDate,GoogleDriveFileID,OneDriveFileID) VALUES (";
                    // OLE DB binds ? placeholders by position and ignores parameter names, so
                    // AddSplitParameters must add values in exactly this column order.
                    strQuery = strQuery + "?,?,?,?,?,?,?,?" +
                        ")";

                    try
                    {
                        OleDbCommand oda = new OleDbCommand(strQuery, oleDB_Main);
                        oda.CommandType = CommandType.Text;
                        // A timeout of 0 makes the command wait indefinitely instead of failing
                        // after the default interval.
                        oda.CommandTimeout = 0;
                        AddSplitParameters(oda, objDT, count);
                        clsLog.WriteLog("InsertPrimarySplitforTransBatch() " + strQuery, 0, 2);
                        if (oda.ExecuteNonQuery() > 0)
                        {
                            bResult = true;
                        }
                        else
                        {
                            bResult = false;
                        }
                        oda.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // The shared connection is closed and disposed after every insert, so the
                        // next call depends on the State check at the top to get it reopened.
                        oleDB_Main.Close();
                        oleDB_Main.Dispose();
                    }
                }
                else
                {
                    string strQueryOld = string.Empty; //intDBType == 0, Legacy
                    OleDbCommand cmd = new OleDbCommand();
                    strQueryOld = "INSERT INTO [SPLIT_DATA] (CatID,SplitName,StoreName,SplitSize,SplitType,CreatedDate,GoogleDriveFileID,OneDriveFileID) VALUES (";
                    strQueryOld = strQueryOld + "?,?,?,?,?,?,?,?" +
                        ")";
                    clsLog.WriteLog("InsertPrimarySplitforTransBatch() " + strQueryOld, 3, 2);
                    cmd.Connection = oleDB_Main;
                    cmd.CommandText = strQueryOld;
                    cmd.CommandTimeout = 0;
                    // Binding happens outside the try below, so a bad row index or missing column
                    // is caught only by the outer handler, still before the connection is closed.
                    AddSplitParameters(cmd, objDT, count);

                    try
                    {
                        int retVal = cmd.ExecuteNonQuery();
                        clsLog.WriteLog("InsertPrimarySplitforTransBatch() retVal" + retVal.ToString(), 3, 2);
                        if (retVal > 0)
                        {
                            bResult = true;
                        }
                        else
                        {
                            bResult = false;
                        }
                        clsLog.WriteLog("InsertPrimarySplitforTransBatch() bReturn" + bResult.ToString(), 3, 2);
                        cmd.Dispose();
                    }
                    catch (Exception ex)
                    {
                        clsLog.WriteLog("Excp(InsertPrimarySplitforTransBatch()) " +
                            "ExecuteNonQuery Ex: " + ex.Message.ToString(), 0, 2);
                    }
                    finally
                    {
                        oleDB_Main.Close();
                        oleDB_Main.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                clsLog.WriteLog("Excp(InsertPrimarySplitforTransBatch()) Qry Ex: " + ex.ToString(), 0, 1);
            }
            // Stops and logs the timer with the same condition that started it.
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                swPrepDB.Stop();
                string time = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                clsLog.WriteLog("InsertPrimarySplitforTransBatch() => swPrepDB : " + time, 0, 1);
                clsLog.WriteLog("InsertPrimarySplitforTransBatch() => End.", 0, 1);
                clsLog.WriteLog(" ", 0, 1);
            }
            return bResult;
        }

        /// <summary>
        /// Values are bound in the column order of the INSERT. CatID comes from
        /// rbCompress.xzip.catid rather than from the row, so every row inserted gets the same
        /// value. Each cell goes through ToString, so a DBNull cell is sent as an empty string, not
        /// NULL. A count outside the table's row range, or a missing column, throws here.
        /// </summary>
        private void AddSplitParameters(OleDbCommand cmd, System.Data.DataTable objDT, int count)
        {
            cmd.Parameters.AddWithValue("@CatID", Convert.ToString((object)rbCompress.xzip.catid));
            cmd.Parameters.AddWithValue("@SplitName", objDT.Rows[count]["SplitName"].ToString());
            cmd.Parameters.AddWithValue("@StoreName", objDT.Rows[count]["StoreName"].ToString());
            cmd.Parameters.AddWithValue("@SplitSize", objDT.Rows[count]["SplitSize"].ToString());
            cmd.Parameters.AddWithValue("@SplitType", objDT.Rows[count]["SplitType"].ToString());
            cmd.Parameters.AddWithValue("@CreatedDate", objDT.Rows[count]["CreatedDate"].ToString());
            cmd.Parameters.AddWithValue("@GoogleDriveFileID", objDT.Rows[count]["GoogleDriveFileID"].ToString());
            cmd.Parameters.AddWithValue("@OneDriveFileID", objDT.Rows[count]["OneDriveFileID"].ToString());
        }
        #endregion //private methods
    }
}
