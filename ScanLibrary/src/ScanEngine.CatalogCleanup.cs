/*
 * Deletes rows from the catalog tables in the OLE DB temp database: one item's early-stage rows,
 * every stage-'0' row, or the whole Catalog table. All three methods share the oleDB connection.
 * Each opens it through Initiate_TempDB_Connection when it is not open, then closes and disposes
 * it, leaving it closed for the next call. IsOneLocation picks Catalog or Catalog_Temp for the
 * first two. Failures are caught and logged; when the message matches one of three database texts
 * it is also stored in sPrep_DBError and written to session info, so callers learn of it there
 * rather than by an exception.
 */
using System;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Xceed.FileSystem;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Security;

namespace ScanLibrary
{
    public partial class ScanEngine
    {
        /// <summary>
        /// Removes the rows for one stored item in the given set, but only while they are at
        /// ProcessStage '0' or '1'; rows at any other stage stay. Errors are logged and, for the
        /// recognised database messages, recorded for the session; nothing is thrown to the caller.
        /// </summary>
        private void RemoveCatalogEntry_StoreName(long lSetID, string sSubFolder, string sFileName)
        {
            // In the DB log modes the shared swPrepDB stopwatch times this call; Start resumes
            // from any earlier elapsed time instead of resetting, so the logged figure is a
            // running total unless the stopwatch is reset.
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                clsLog.WriteLog("Calling RemoveCatalogEntry_StoreName() => Begin.", 0, 1);
                swPrepDB.Start();
            }

            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug-Prep] RemoveCatalogEntry - Begin", 0, 2);
            }
            String strDelete = String.Empty;
            try
            {


                // The connection is closed in the inner finally after every run, so a repeat call
                // finds it not open and comes through this branch again.
                if (oleDB.State != ConnectionState.Open)
                {
                    Initiate_TempDB_Connection();
                }
                OleDbCommand aCmd = new OleDbCommand();
                // IsOneLocation picks the table: Catalog when true, Catalog_Temp otherwise; the
                // filter is the same for both.
                if (IsOneLocation)
                {
                    // The set ID is a long concatenated as digits, while SubFolder and StoreName
                    // go through ? placeholders. ProcessStage is compared as text, so a row
                    // matching on set, folder and name but at stage '2' is kept.
                    strDelete = "Delete From [Catalog] Where SetNameID=" + lSetID + " And SubFolder=? And (ProcessStage='0' OR ProcessStage='1') And StoreName=?";
                }
                else
                {
                    strDelete = "Delete From [Catalog_Temp] Where SetNameID=" + lSetID + " And SubFolder=? And (ProcessStage='0' OR ProcessStage='1') And StoreName=?";
                }
                // OLE DB binds ? markers by position, not by name, so these two must stay in this
                // order to match SubFolder then StoreName in the query text.
                aCmd.Parameters.AddWithValue("@SubFolder", sSubFolder);
                aCmd.Parameters.AddWithValue("@StoreName", sFileName);
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug-Prep] RemoveCatalogEntry - Delete Query = " + strDelete.ToString(), 0, 2);
                }
                aCmd.Connection = oleDB;
                aCmd.CommandText = strDelete;
                try
                {
                    // iRet is the number of rows deleted; 0 means nothing matched or every match
                    // was past stage '1'.
                    int iRet = aCmd.ExecuteNonQuery();
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug-Prep] RemoveCatalogEntry : Qry Result = " + iRet.ToString(), 0, 2);
                    }
                    aCmd.Dispose();
                }
                catch (Exception dbe)
                {
                    // Matching is on the lowercased message, so only these three phrases count as
                    // a session-level database error; any other failure is only logged.
                    if (dbe.Message.ToString().ToLower().Contains("system resource exceeded") || dbe.Message.ToString().ToLower().Contains("unspecified error") || dbe.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sPrep_DBError = dbe.Message.ToString();
                        WriteBackupErrorinSessioninfo(sPrep_DBError);
                    }
                    clsLog.WriteLog("[Debug-Prep] RemoveCatalogEntry - Qry Error = " + dbe.ToString(), 0, 1);
                }
                finally
                {
                    // Runs whether or not the delete succeeded. It is not reached if opening the
                    // connection or building the command throws, since those steps come before
                    // this inner try.
                    oleDB.Close();
                    oleDB.Dispose();
                }
            }
            catch (Exception e)
            {
                // Catches failures before the inner try, such as opening the connection, and
                // applies the same three-phrase test as the inner handler.
                if (e.Message.ToString().ToLower().Contains("system resource exceeded") || e.Message.ToString().ToLower().Contains("unspecified error") || e.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = e.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("[Debug-Prep] RemoveCatalogEntry - Error = " + e.ToString(), 0, 1);
            }
            // Stops the stopwatch, logs its elapsed time as formatted by
            // FormattedTimeFromMilliSecond, then writes a blank separator line.
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                swPrepDB.Stop();
                string strstwPrepDB = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                clsLog.WriteLog("RemoveCatalogEntry() => swPrepDB : " + strstwPrepDB, 0, 1);
                clsLog.WriteLog("RemoveCatalogEntry() => End.", 0, 1);
                clsLog.WriteLog(" ", 0, 1);
            }
        }

        /// <summary>
        /// Deletes every row at ProcessStage '0' from the table IsOneLocation selects, whatever its
        /// set or item. Rows at stage '1' and beyond stay, unlike RemoveCatalogEntry_StoreName,
        /// which also removes stage '1'. It uses the same open, run, close pattern and error
        /// recording, without timing.
        /// </summary>
        private void Clear_Catalog_Temp_Entries()
        {
            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug-Prep] ClearCatalogEntries - Begin", 0, 2);
            }
            String strDelete = String.Empty;
            try
            {
                if (oleDB.State != ConnectionState.Open)
                {
                    Initiate_TempDB_Connection();
                }
                OleDbCommand aCmd = new OleDbCommand();
                if (IsOneLocation)
                {
                    strDelete = "Delete From [Catalog] Where ProcessStage='0'";
                }
                else
                {
                    strDelete = "Delete From [Catalog_Temp] Where ProcessStage='0'";
                }
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug-Prep] ClearCatalogEntries - Delete Query = " + strDelete.ToString(), 0, 2);
                }
                aCmd.Connection = oleDB;
                aCmd.CommandText = strDelete;
                try
                {
                    // No parameters are bound, so the command text alone sets the scope; iRet
                    // counts the rows removed.
                    int iRet = aCmd.ExecuteNonQuery();

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug-Prep] ClearCatalogEntries[Catalog_Temp] : Qry Result = " + iRet.ToString(), 0, 2);
                    }
                    aCmd.Dispose();
                }
                catch (Exception dbe)
                {
                    if (dbe.Message.ToString().ToLower().Contains("system resource exceeded") || dbe.Message.ToString().ToLower().Contains("unspecified error") || dbe.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sPrep_DBError = dbe.Message.ToString();
                        WriteBackupErrorinSessioninfo(sPrep_DBError);
                    }
                    clsLog.WriteLog("[Debug-Prep] ClearCatalogEntries[Catalog_Temp] - Qry Error = " + dbe.ToString(), 0, 1);
                }
                finally
                {
                    // Leaves the shared connection closed for the next caller, as the method above
                    // does.
                    oleDB.Close();
                    oleDB.Dispose();
                }
            }
            catch (Exception e)
            {
                if (e.Message.ToString().ToLower().Contains("system resource exceeded") || e.Message.ToString().ToLower().Contains("unspecified error") || e.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = e.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("[Debug-Prep] ClearCatalogEntries - Error = " + e.ToString(), 0, 1);
            }
        }

        /// <summary>
        /// Empties the Catalog table with no stage or set filter. It ignores IsOneLocation, so
        /// Catalog_Temp is never touched here even when it is the working table. Errors are
        /// recorded the same way as in the other two methods.
        /// </summary>
        private void Clear_Catalog_Entries()
        {
            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug-Prep] Clear_Catalog_Entries - Begin", 0, 2);
            }
            String strDelete = String.Empty;
            try
            {
                if (oleDB.State != ConnectionState.Open)
                {
                    Initiate_TempDB_Connection();
                }
                OleDbCommand aCmd = new OleDbCommand();

                // With no WHERE clause every row goes, including those past stage '1' that the
                // other two methods keep.
                strDelete = "Delete From [Catalog]";

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug-Prep] Clear_Catalog_Entries - Delete Query = " + strDelete.ToString(), 0, 2);
                }
                aCmd.Connection = oleDB;
                aCmd.CommandText = strDelete;
                try
                {
                    int iRet = aCmd.ExecuteNonQuery();

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug-Prep] Clear_Catalog_Entries[Catalog] : Qry Result = " + iRet.ToString(), 0, 2);
                    }
                    aCmd.Dispose();
                }
                catch (Exception dbe)
                {
                    if (dbe.Message.ToString().ToLower().Contains("system resource exceeded") || dbe.Message.ToString().ToLower().Contains("unspecified error") || dbe.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sPrep_DBError = dbe.Message.ToString();
                        WriteBackupErrorinSessioninfo(sPrep_DBError);
                    }
                    clsLog.WriteLog("[Debug-Prep] Clear_Catalog_Entries[Catalog] - Qry Error = " + dbe.ToString(), 0, 1);
                }
                finally
                {
                    // Closes and disposes the connection as the other two methods do; any later
                    // use must pass the state check and reopen it.
                    oleDB.Close();
                    oleDB.Dispose();
                }
            }
            catch (Exception e)
            {
                // Catches setup failures such as a connection that cannot be opened; errors from
                // the delete itself were already handled by the inner catch.
                if (e.Message.ToString().ToLower().Contains("system resource exceeded") || e.Message.ToString().ToLower().Contains("unspecified error") || e.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = e.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("[Debug-Prep] Clear_Catalog_Entries - Error = " + e.ToString(), 0, 1);
            }
        }
    }
}
