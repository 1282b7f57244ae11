/*
 * Keeps the catalog tables of a preparation batch up to date through OLE DB: it removes entries,
 * marks them as prepared, and clears the table at the end of a batch. Each method picks [Catalog]
 * when IsOneLocation is set and [Catalog_Temp] otherwise, except the batch delete, which always
 * clears [Catalog] by the IDs listed in [Catalog_Temp]. The update and the row deletes only touch
 * rows whose ProcessStage is still '0' or '1'. Once UpdateCatalogTempEntry moves a row to '2' or
 * '4', the remove methods no longer match it. Errors are never rethrown: they are logged, and
 * three known OLE DB messages are also stored in sPrep_DBError and passed to
 * WriteBackupErrorinSessioninfo.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using DBModule;
using VssLibrary;
using Microsoft.VisualBasic;
using System.Linq;

namespace ScanLibrary
{
    public partial class ScanEngine
    { 
		/// <summary>
		/// Deletes every [Catalog] row whose ID appears as a CatID in [Catalog_Temp], using a
		/// connection opened from sConnString. [Catalog_Temp] itself is left as it is. Returns
		/// false only when something outside the delete command fails, such as opening the
		/// connection; a failing delete is logged inside and the method still returns true.
		/// </summary>
		bool ClearCatalogforPerpBatch_MDB(string sConnString)
        {
            try
            {
                /*  
                 *  - to clean the 'Catalog' Table
                 *  - by using 'Catalog_Temp' Table to select 'CATID' for deletion
                 * */

                if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
                {
                    clsLog.WriteLog("Calling ClearCatalogforPerpBatch_MDB() => Begin.", 0, 1);
                    // The timing is started only in the "DB" log modes and is stopped in the same
                    // modes on both the success path and the catch path, so each "Begin" line is
                    // matched by a time line and an "End" line.
                    swPrepDB.Start();
                }
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("Calling ClearCatalogforPerpBatch_MDB()...", 0, 2);
                }

                /* OleDbConnection conn for DATA -- to Delete Catalog entries */
                using (OleDbConnection _oleDBDat = new OleDbConnection(sConnString))
                {
                    string dbsql = "";
                    // The subquery makes the delete depend on the current [Catalog_Temp] contents:
                    // if that table is empty, no [Catalog] row is removed and the call still
                    // succeeds.
                    dbsql = "Delete from [Catalog] Where [ID] in (Select [CatID] from [Catalog_Temp])";
                    // Open sits outside the inner try, so a failed open skips the inner handler
                    // and reaches the outer catch, which returns false.
                    _oleDBDat.Open();
                    try
                    {
                        using (OleDbCommand comdb = new OleDbCommand(dbsql, _oleDBDat))
                        {
                            comdb.ExecuteNonQuery();
                            comdb.Dispose();
                        }
                    }
                    catch (Exception e)
                    {
                        // Only errors whose lowercased message contains "system resource
                        // exceeded", "unspecified error" or "could not update; currently locked"
                        // are kept in sPrep_DBError and written to the session info. Every other
                        // error is only logged. The same check is repeated in every catch block of
                        // this file.
                        if (e.Message.ToString().ToLower().Contains("system resource exceeded") ||
                            e.Message.ToString().ToLower().Contains("unspecified error") ||
                            e.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sPrep_DBError = e.Message.ToString();
                            this.WriteBackupErrorinSessioninfo(sPrep_DBError);
                        }
                        clsLog.WriteLog("Error in ClearCatalogforPerpBatch_MDB(). Err --- " + e.Message.ToString(), 0, 1);
                    }
                    finally
                    {
                        // The using block would also dispose the connection. Closing it here as
                        // well makes sure the connection is released before the completion log
                        // lines run.
                        _oleDBDat.Close();
                        _oleDBDat.Dispose();
                    }
                }// End - Create OleDbConnection

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("ClearCatalogforPerpBatch_MDB() --> Deletion completed.", 0, 2);
                }
                if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
                {
                    swPrepDB.Stop();
                    string function_Time = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                    clsLog.WriteLog("ClearCatalogforPerpBatch_MDB() => swPrepDB : " + function_Time, 0, 1);
                    clsLog.WriteLog("ClearCatalogforPerpBatch_MDB() => End.", 0, 1);
                    clsLog.WriteLog(" ", 0, 1);
                }
                return true;
            }
            catch (Exception err)
            {
                // Reached only for failures outside the inner command try, for example a bad
                // connection string or a failed Open. It records the error the same way as the
                // inner catch, closes the timing, and reports failure to the caller.
                if (err.Message.ToString().ToLower().Contains("system resource exceeded") ||
                    err.Message.ToString().ToLower().Contains("unspecified error") ||
                    err.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = err.Message.ToString();
                    this.WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug-Prep] - bTransTmr-8 = true", 0, 2);
                }  
                if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
                {
                    swPrepDB.Stop();
                    string function_Time = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                    clsLog.WriteLog("ClearCatalogforPerpBatch_MDB() => swPrepDB : " + function_Time, 0, 1);
                    clsLog.WriteLog("ClearCatalogforPerpBatch_MDB() => End.", 0, 1);
                    clsLog.WriteLog(" ", 0, 1);
                }
                clsLog.WriteLog("Error in ClearCatalogforPerpBatch_MDB(). Err --- " + err.Message.ToString(), 0, 1);
                return false;
            }
        }
        
        /// <summary>
        /// Works in two phases. First it reads every row of the active table (either [Catalog] or
        /// [Catalog_Temp]) and counts each row as a file that was not transferred, adding to
        /// transFailedCount and transFailedSize. Then it deletes every row of that same table.
        /// Returns false only when the delete phase fails outside its command, for example when the
        /// connection cannot be opened. Errors in the read phase are logged and do not stop the
        /// delete.
        /// </summary>
        bool ClearCatalogTemp(string sConnString)
        {
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                clsLog.WriteLog("Calling ClearCatalogTemp() => Begin.", 0, 1);
                swPrepDB.Start();
            }

            // This log line is written at every log setting. The "Calling ClearCatalogTemp()..."
            // line further down appears only in the Prep modes.
            clsLog.WriteLog("Calling ClearCatalogTemp() - Read Catalog_Temp...", 3, 2);
            DataTable ds_ClearCatalogTemp = new DataTable();
            ds_ClearCatalogTemp = null;
            string dbsql = "";
            string sFile = string.Empty;
            string sStore = string.Empty;
            string sSubFolder = string.Empty;
            double sOrigSize = 0;
            try
            {   
                // The table read here must match the table cleared in the second phase, so both
                // use the same IsOneLocation test.
                if (IsOneLocation)
                {
                    dbsql = "SELECT * FROM [Catalog]";
                }
                else
                {
                    dbsql = "SELECT * FROM [Catalog_Temp]";
                }
                // A null result or an empty table skips the counting entirely, and the delete
                // phase below still runs.
                ds_ClearCatalogTemp = getDataforBatch_OLDB(dbsql, "Catalog_Temp", sConnString);
                if (ds_ClearCatalogTemp != null)
                {
                    if (ds_ClearCatalogTemp.Rows.Count > 0)
                    {
                        for (int iCount = 0; iCount < ds_ClearCatalogTemp.Rows.Count; iCount++)
                        {
                            // Each leftover row counts as one failed transfer. For example, two
                            // rows with OrigSize 100 and 250 raise transFailedCount by 2 and
                            // transFailedSize by 350.
                            sFile = ds_ClearCatalogTemp.Rows[iCount]["Filename"].ToString();
                            sStore = ds_ClearCatalogTemp.Rows[iCount]["StoreName"].ToString();
                            sSubFolder = ds_ClearCatalogTemp.Rows[iCount]["SubFolder"].ToString();
                            // Convert.ToInt64 throws on empty or non-integer text. When that
                            // happens, the loop stops at that row and control jumps to the catch;
                            // rows counted before it stay counted.
                            sOrigSize = System.Convert.ToInt64(ds_ClearCatalogTemp.Rows[iCount]["OrigSize"].ToString());
                            clsLog.WriteLog("File not Transferred-1 [File Info] = " + sSubFolder.ToString() + "  " + sFile.ToString() + " " + sStore.ToString(), 0, 7);
                            // transFailedCount and transFailedSize are shared fields. This method
                            // only adds to them and never resets them, so totals build up over
                            // repeated calls until something else resets them.
                            transFailedCount = transFailedCount + 1;
                            clsLog.WriteLog("File not Transferred-1 [Count] = " + transFailedCount.ToString(), 0, 7);
                            transFailedSize = transFailedSize + System.Convert.ToInt64(sOrigSize);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") ||
                    ex.Message.ToString().ToLower().Contains("unspecified error") ||
                    ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = ex.Message.ToString();
                    this.WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("Error in ClearCatalogTemp() - Read Catalog_Temp(). Err --- " + ex.Message.ToString(), 0, 1);
            }
            try
            {
                // This call has its own try so that a table left null by a failed or empty read
                // cannot stop the delete phase from running.
                ds_ClearCatalogTemp.Dispose();
            }
            catch (Exception ex)
            {
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") ||
                    ex.Message.ToString().ToLower().Contains("unspecified error") ||
                    ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = ex.Message.ToString();
                    this.WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
            }
            
            try
            {
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("Calling ClearCatalogTemp()...", 0, 2);
                }

                /* OleDbConnection conn for DATA -- to Delete Catalog Temp entries */
                using (OleDbConnection _oleDBDat = new OleDbConnection(sConnString))
                {
                    string deleteSql = "";
                    // This delete has no WHERE clause, so it removes every row of the table that
                    // was just read and counted, whatever its ProcessStage.
                    if (IsOneLocation)
                    {
                        deleteSql = "Delete from [Catalog]";
                    }
                    else
                    {
                        deleteSql = "Delete from [Catalog_Temp]";
                    }

                    // As in the batch delete, a failure to open skips the inner handler and makes
                    // the method return false. A failing delete command is only logged, and the
                    // method returns true.
                    _oleDBDat.Open();
                    try
                    {
                        using (OleDbCommand comdb = new OleDbCommand(deleteSql, _oleDBDat))
                        {
                            comdb.ExecuteNonQuery();
                            comdb.Dispose();
                        }
                    }
                    catch (Exception e)
                    {
                        if (e.Message.ToString().ToLower().Contains("system resource exceeded") ||
                            e.Message.ToString().ToLower().Contains("unspecified error") ||
                            e.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sPrep_DBError = e.Message.ToString();
                            this.WriteBackupErrorinSessioninfo(sPrep_DBError);
                        }
                        clsLog.WriteLog("ClearCatalogTemp. Err --- " + e.Message.ToString(), 0, 1);
                    }
                    finally
                    {
                        _oleDBDat.Close();
                        _oleDBDat.Dispose();
                    }
                }// End - Create OleDbConnection

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("ClearCatalogTemp() --> Deletion completed.", 0, 2);
                }
                if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
                {
                    swPrepDB.Stop();
                    string function_Time = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                    clsLog.WriteLog("ClearCatalogTemp() => swPrepDB : " + function_Time, 0, 1);
                    clsLog.WriteLog("ClearCatalogTemp() => End.", 0, 1);
                    clsLog.WriteLog(" ", 0, 1);
                }
                return true;
            }
            catch (Exception err)
            {
                if (err.Message.ToString().ToLower().Contains("system resource exceeded") ||
                    err.Message.ToString().ToLower().Contains("unspecified error") ||
                    err.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = err.Message.ToString();
                    this.WriteBackupErrorinSessioninfo(sPrep_DBError);
                } 
                clsLog.WriteLog("ClearCatalogTemp. Err --- " + err.Message.ToString(), 0, 1); 
                if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
                {
                    swPrepDB.Stop();
                    string function_Time = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                    clsLog.WriteLog("ClearCatalogTemp() => swPrepDB : " + function_Time, 0, 1);
                    clsLog.WriteLog("ClearCatalogTemp() => End.", 0, 1);
                    clsLog.WriteLog(" ", 0, 1);
                }
                return false;
            }
        }
        
        /// <summary>
        /// Deletes one file's row for a set and subfolder through the shared oleDB connection,
        /// instead of taking a connection string. Only a row still at ProcessStage '0' or '1' is
        /// removed. The number of deleted rows is only logged, never returned, so callers cannot
        /// tell whether a row matched.
        /// </summary>
        void RemoveCatalogTempEntry(long lSetID, string sSubFolder, string sFileName)
        {
            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug-Prep] RemoveCatalogTempEntry - Begin", 0, 2);
            }
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                clsLog.WriteLog("Calling RemoveCatalogTempEntry() => Begin.", 0, 1);
                swPrepDB.Start();
            }
            string strSql = string.Empty;
            try
            {
                // oleDB is a shared field. It is reopened through Initiate_TempDB_Connection
                // whenever it is not open, and that is always the case after a previous call,
                // because the finally below closes and disposes it.
                if (oleDB.State != ConnectionState.Open)
                {
                    Initiate_TempDB_Connection();
                }
				/* OLE DB */
                OleDbCommand oCMD = new OleDbCommand();
                
                // The table choice follows the same IsOneLocation rule as the other methods, so
                // this delete only affects rows in the table the current batch is using.
                if (IsOneLocation)
                {
                    // SetNameID is written into the SQL text from the lSetID parameter. SubFolder
                    // and Filename are passed as parameters.
                    strSql = "Delete From [Catalog] Where SetNameID=" + lSetID + " And SubFolder=? And (ProcessStage='0' OR ProcessStage='1') And Filename=?";
                }
                else
                {
                    strSql = "Delete From [Catalog_Temp] Where SetNameID=" + lSetID + " And SubFolder=? And (ProcessStage='0' OR ProcessStage='1') And Filename=?";
                }

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug-Prep] RemoveCatalogTempEntry - Delete Query = " + strSql.ToString(), 0, 2);
                }

                // OLE DB binds "?" placeholders by position, not by name. The two AddWithValue
                // calls must therefore stay in the same order as the placeholders: SubFolder
                // first, then Filename.
                oCMD.Connection = oleDB;
                oCMD.CommandText = strSql;
                // A null subfolder is bound as an empty string, so it matches rows stored with an
                // empty SubFolder.
                oCMD.Parameters.AddWithValue("?", sSubFolder ?? string.Empty);
                oCMD.Parameters.AddWithValue("?", sFileName);
                try
                {
                    // RetVal is the number of deleted rows. A result of 0 means no row for this
                    // set, subfolder and file name was still at stage '0' or '1'.
                    int RetVal = oCMD.ExecuteNonQuery();
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug-Prep] RemoveCatalogTempEntry : Qry Result = " + RetVal.ToString(), 0, 2);
                    }
                    oCMD.Dispose();
                }
                catch (Exception e)
                {
                    if (e.Message.ToString().ToLower().Contains("system resource exceeded") ||
                        e.Message.ToString().ToLower().Contains("unspecified error") ||
                        e.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sPrep_DBError = e.Message.ToString();
                        this.WriteBackupErrorinSessioninfo(sPrep_DBError);
                    }
                    clsLog.WriteLog("[Debug-Prep] RemoveCatalogTempEntry - Qry Error = " + e.ToString(), 0, 1);
                }
                finally
                {
                    // This runs after every attempt, even a successful one, so the shared
                    // connection never stays open between calls to this method.
                    oleDB.Close();
                    oleDB.Dispose();
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") ||
                    ex.Message.ToString().ToLower().Contains("unspecified error") ||
                    ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = ex.Message.ToString();
                    this.WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                // Errors from reopening the shared connection or building the command land here.
                // They are recorded the same way, and the method simply returns without any
                // result.
                clsLog.WriteLog("[Debug-Prep] RemoveCatalogTempEntry - Error = " + ex.ToString(), 0, 1);
            }

            // The timing is closed here on both the success and the error path, because neither
            // catch returns early.
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                swPrepDB.Stop();
                string function_Time = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                clsLog.WriteLog("RemoveCatalogTempEntry() => swPrepDB : " + function_Time, 0, 1);
                clsLog.WriteLog("RemoveCatalogTempEntry() => End.", 0, 1);
                clsLog.WriteLog(" ", 0, 1);
            }
        }

        /// <summary>
        /// Marks the rows of one store name within a set and subfolder as prepared. It writes the
        /// prepared size, resets PrepResult and TrfResult to 0, stores the encryption method, sets
        /// Status to 2, and moves ProcessStage on. Only rows still at stage '0' or '1' are changed.
        /// Returns the number of rows updated; 0 means either that nothing matched or that an error
        /// happened.
        /// </summary>
        int UpdateCatalogTempEntry(long lSetID, double cbytes, int updateEncryptMethod, string sSubFolder, string sStorename, string sconnString)
        {
            int retVal = 0;
            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug-Prep] UpdateCatalogTempEntry - Begin", 0, 2);
            }
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                clsLog.WriteLog("Calling UpdateCatalogTempEntry() => Begin.", 0, 1);
                swPrepDB.Start();
            }
            string strSql = string.Empty;
            // When bIsServerTrans is true the rows move to stage '2', otherwise to '4'. Either way
            // they leave stages '0' and '1', so calling again with the same arguments updates
            // nothing and returns 0.
            if (bIsServerTrans == true)
            {
                if (IsOneLocation)
                {
                    // The numbers are written straight into the SQL text. For example, cbytes
                    // 2048, updateEncryptMethod 1 and lSetID 7 produce
                    // "PrepSize=2048,...,EncryptMethod=1,..." and "SetNameID=7". SubFolder and
                    // StoreName are bound as positional parameters in that order.
                    strSql = "Update [Catalog] Set PrepSize=" + cbytes + ",PrepResult=0,EncryptMethod=" + updateEncryptMethod + ",TrfResult=0,Status=2,ProcessStage='2' Where SetNameID=" + lSetID + " And SubFolder=? And (ProcessStage='0' OR ProcessStage='1') And StoreName=?";
                }
                else
                {
                    strSql = "Update [Catalog_Temp] Set PrepSize=" + cbytes + ",PrepResult=0,EncryptMethod=" + updateEncryptMethod + ",TrfResult=0,Status=2,ProcessStage='2' Where SetNameID=" + lSetID + " And SubFolder=? And (ProcessStage='0' OR ProcessStage='1') And StoreName=?";
                }
            }
            else
            {
                if (IsOneLocation)
                {
                    strSql = "Update [Catalog] Set PrepSize=" + cbytes + ",PrepResult=0,EncryptMethod=" + updateEncryptMethod + ",TrfResult=0,Status=2,ProcessStage='4' Where SetNameID=" + lSetID + " And SubFolder=? And (ProcessStage='0' OR ProcessStage='1') And StoreName=?";
                }
                else
                {
                    strSql = "Update [Catalog_Temp] Set PrepSize=" + cbytes + ",PrepResult=0,EncryptMethod=" + updateEncryptMethod + ",TrfResult=0,Status=2,ProcessStage='4' Where SetNameID=" + lSetID + " And SubFolder=? And (ProcessStage='0' OR ProcessStage='1') And StoreName=?";
                }
            }

            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug-Prep] UpdateCatalogTempEntry - Query = " + strSql, 3, 2);
            }

            /* OleDB Connection */
            try
            {
                using (OleDbConnection _oleDBDat = new OleDbConnection(sconnString))
                {
                    // The parameter order must match the placeholders: SubFolder, then StoreName.
                    // A null subfolder becomes an empty string.
                    OleDbCommand oCMD = new OleDbCommand(strSql, _oleDBDat);
                    oCMD.Parameters.AddWithValue("?", sSubFolder ?? string.Empty);
                    oCMD.Parameters.AddWithValue("?", sStorename);
                    // Open comes after the parameters are bound but outside the inner try. An open
                    // failure therefore goes to the outer catch, which also returns 0.
                    _oleDBDat.Open();
                    try
                    {
                        // ExecuteNonQuery returns the number of rows changed, and that count
                        // becomes the method's result.
                        retVal = oCMD.ExecuteNonQuery();
                        oCMD.Dispose();
                    }
                    catch (Exception e)
                    {
                        if (e.Message.ToString().ToLower().Contains("system resource exceeded") ||
                            e.Message.ToString().ToLower().Contains("unspecified error") ||
                            e.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sPrep_DBError = e.Message.ToString();
                            this.WriteBackupErrorinSessioninfo(sPrep_DBError);
                        }
                        // Setting this to 0 on failure means callers see the same value for
                        // "failed" and for "nothing matched".
                        retVal = 0;
                        clsLog.WriteLog("Error in UpdateCatalogTempEntry(). Err - " + e.Message.ToString(), 0, 1);
                    }
                    finally
                    {
                        _oleDBDat.Close();
                        _oleDBDat.Dispose();
                    }
                    // The timing is stopped inside the using, before the return, so the success
                    // path logs its time before leaving. The outer catch repeats this for the
                    // error path.
                    if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
                    {
                        swPrepDB.Stop();
                        string function_Time = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                        clsLog.WriteLog("UpdateCatalogTempEntry() => swPrepDB : " + function_Time, 0, 1);
                        clsLog.WriteLog("UpdateCatalogTempEntry() => End.", 0, 1);
                        clsLog.WriteLog(" ", 0, 1);
                    }
                    return retVal;
                }
            }
            catch (Exception errMDB)
            {
                if (errMDB.Message.ToString().ToLower().Contains("system resource exceeded") ||
                    errMDB.Message.ToString().ToLower().Contains("unspecified error") ||
                    errMDB.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = errMDB.Message.ToString();
                    this.WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                retVal = 0;
                clsLog.WriteLog("Error in UpdateCatalogTempEntry().. Err - " + errMDB.Message.ToString(), 0, 1);
                if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
                {
                    swPrepDB.Stop();
                    string function_Time = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                    clsLog.WriteLog("UpdateCatalogTempEntry() => swPrepDB : " + function_Time, 0, 1);
                    clsLog.WriteLog("UpdateCatalogTempEntry() => End.", 0, 1);
                    clsLog.WriteLog(" ", 0, 1);
                }
                return retVal;
            }
        }
        
        /// <summary>
        /// Does the same delete as the three-argument overload, but on its own connection opened
        /// from sconnString, so the shared oleDB field is neither used nor closed. The number of
        /// deleted rows is only logged.
        /// </summary>
        void RemoveCatalogTempEntry(long lSetID, string sSubFolder, string sFileName, string sconnString)
        {
            /*
             * to delete particular file entry
             * */
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                clsLog.WriteLog("Calling RemoveCatalogTempEntry() => Begin.", 0, 1);
                swPrepDB.Start();
            }
            int RetVal = 0;

            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug-Prep] RemoveCatalogTempEntry - Begin", 0, 2);
            }

            string strSql = string.Empty;
            if (IsOneLocation)
            {
                // The set is taken from the lSetID parameter. Only rows at stage '0' or '1' with the
                // given subfolder and file name are removed.
                strSql = "Delete From [Catalog] Where SetNameID=" + lSetID + " And SubFolder=? And (ProcessStage='0' OR ProcessStage='1') And Filename=?";
            }
            else
            {
                strSql = "Delete From [Catalog_Temp] Where SetNameID=" + lSetID + " And SubFolder=? And (ProcessStage='0' OR ProcessStage='1') And Filename=?";
            }

            try
            {
                /* OleDB Connection */
                using (OleDbConnection _oleDBDat = new OleDbConnection(sconnString))
                {
                    // The placeholders are bound in the order SubFolder, then Filename, to match
                    // the SQL text. A null subfolder is bound as an empty string.
                    OleDbCommand oCMD = new OleDbCommand(strSql, _oleDBDat);
                    oCMD.Parameters.AddWithValue("?", sSubFolder ?? string.Empty);
                    oCMD.Parameters.AddWithValue("?", sFileName);
                    _oleDBDat.Open();
                    try
                    {
                        // The query text and the row count are logged only after a successful run.
                        // A failed run logs just the error message.
                        RetVal = oCMD.ExecuteNonQuery();
                        oCMD.Dispose();
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug-Prep] RemoveCatalogTempEntry - strSql = " + strSql.ToString(), 0, 2);
                            clsLog.WriteLog("[Debug-Prep] RemoveCatalogTempEntry - Query Result = " + RetVal.ToString(), 0, 2);
                        }


                    }
                    catch (Exception e)
                    {
                        // Failed commands are handled here and never rethrown, so the method
                        // always returns normally.
                        if (e.Message.ToString().ToLower().Contains("system resource exceeded") ||
                                e.Message.ToString().ToLower().Contains("unspecified error") ||
                                e.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sPrep_DBError = e.Message.ToString();
                            this.WriteBackupErrorinSessioninfo(sPrep_DBError);
                        }
                        clsLog.WriteLog("Error in RemoveCatalogTempEntry(). Err - " + e.Message.ToString(), 0, 1);
                    }
                    finally
                    {
                        _oleDBDat.Close();
                        _oleDBDat.Dispose();
                    }
                }
            }
            catch (Exception errMDB)
            {
                if (errMDB.Message.ToString().ToLower().Contains("system resource exceeded") ||
                            errMDB.Message.ToString().ToLower().Contains("unspecified error") ||
                            errMDB.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = errMDB.Message.ToString();
                    this.WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("Error in RemoveCatalogTempEntry().. Err - " + errMDB.Message.ToString(), 0, 1);
            }

            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                swPrepDB.Stop();
                string function_Time = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                clsLog.WriteLog("RemoveCatalogTempEntry() => swPrepDB : " + function_Time, 0, 1);
                clsLog.WriteLog("RemoveCatalogTempEntry() => End.", 0, 1);
                clsLog.WriteLog(" ", 0, 1);
            }
        }

        /// <summary>
        /// Deletes every row still at stage '0' or '1' for a set, subfolder and store name, using
        /// its own connection from sconnString. Unlike the file-name deletes, this can remove many
        /// rows at once, one for each file recorded under that store name.
        /// </summary>
        private void RemoveCatalogTempEntryStoreName(long lSetID, string sSubFolder, string sStoreName, string sconnString)
        {
            /*
             * to delete particular storename entries
             * */
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                clsLog.WriteLog("Calling RemoveCatalogTempEntryStoreName() => Begin.", 0, 1);
                swPrepDB.Start();
            }
            int RetVal = 0;
            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug-Prep] RemoveCatalogTempEntryStoreName - Begin", 0, 2);
            }
            string strSql = string.Empty;
            if (IsOneLocation)
            {
                // The set is taken from the lSetID parameter. StoreName is bracketed and bound as
                // the second parameter.
                strSql = "Delete From [Catalog] Where SetNameID=" + lSetID + " And SubFolder=? And (ProcessStage='0' OR ProcessStage='1') And [StoreName]=?";
            }
            else
            {
               strSql = "Delete From [Catalog_Temp] Where SetNameID=" + lSetID + " And SubFolder=? And (ProcessStage='0' OR ProcessStage='1') And [StoreName]=?";
            }

            try
            {
                /* OleDB Connection */
                using (OleDbConnection _oleDBDat = new OleDbConnection(sconnString))
                {
                    OleDbCommand oCMD = new OleDbCommand(strSql, _oleDBDat);
                    oCMD.Parameters.AddWithValue("?", sSubFolder ?? string.Empty);
                    // The parameters are bound in the order SubFolder, then StoreName, matching
                    // the two placeholders. A null subfolder becomes an empty string.
                    oCMD.Parameters.AddWithValue("?", sStoreName);
                    _oleDBDat.Open();
                    try
                    {
                        // RetVal can be greater than 1 here. It is only logged in the Prep modes
                        // and is not returned.
                        RetVal = oCMD.ExecuteNonQuery();
                        oCMD.Dispose();
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug-Prep] RemoveCatalogTempEntryStoreName - strSql = " + strSql.ToString(), 0, 2);
                            clsLog.WriteLog("[Debug-Prep] RemoveCatalogTempEntryStoreName - Query Result = " + RetVal.ToString(), 0, 2);
                        }
                    }
                    catch (Exception e)
                    {
                        if (e.Message.ToString().ToLower().Contains("system resource exceeded") ||
                                    e.Message.ToString().ToLower().Contains("unspecified error") ||
                                    e.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sPrep_DBError = e.Message.ToString();
                            this.WriteBackupErrorinSessioninfo(sPrep_DBError);
                        }
                        clsLog.WriteLog("Error in RemoveCatalogTempEntryStoreName(). Err - " + e.Message.ToString(), 0, 1);
                    }
                    finally
                    {
                        _oleDBDat.Close();
                        _oleDBDat.Dispose();
                    }
                }
            }
            catch (Exception errMDB)
            {
                // Errors from opening the connection or creating the command are recorded like the
                // command errors, and the method returns normally.
                if (errMDB.Message.ToString().ToLower().Contains("system resource exceeded") ||
                            errMDB.Message.ToString().ToLower().Contains("unspecified error") ||
                            errMDB.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = errMDB.Message.ToString();
                    this.WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("Error in RemoveCatalogTempEntryStoreName().. Err - " + errMDB.Message.ToString(), 0, 1);
            }

            // This runs on both the success and the error path, so the timing started at the top
            // is always stopped in the "DB" log modes.
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                swPrepDB.Stop();
                string function_Time = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                clsLog.WriteLog("RemoveCatalogTempEntryStoreName() => swPrepDB : " + function_Time, 0, 1);
                clsLog.WriteLog("RemoveCatalogTempEntryStoreName() => End.", 0, 1);
                clsLog.WriteLog(" ", 0, 1);
            }
        }
		
    }
}
