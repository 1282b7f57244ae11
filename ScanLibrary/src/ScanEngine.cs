/*
 * Runs the preparation phase of a scan batch against a Jet MDB catalog file over OLE DB.
 * StartPreprationBatch is the entry point and does work only when PreprationStatus is "Ready". It
 * first calls BatchPrepration, which builds the connection string and moves a batch of catalog
 * rows. It then calls StartPreparation and reads the prepared and not-prepared counters from
 * mcPrepSet to decide whether the batch is finished. Every method here reports progress through
 * shared instance fields (bPrepTmr, bTransTmr, bIsStartScan, bIsMdbFileProcess, PreprationStatus),
 * which are reset together on completion or failure. The query helpers read through
 * getDataforBatch_OLDB, which returns null instead of throwing, and Jet errors whose message
 * matches one of three texts are copied into sPrep_DBError and written to the session info.
 */
using Microsoft.Win32;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Security.Principal;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;

namespace ScanLibrary
{
    public partial class ScanEngine
    {
        #region Public Functions

        /// <summary>
        /// Drives one preparation pass: it claims the Ready status, prepares the batch, runs
        /// StartPreparation, then decides from the counters whether to reset the flags for the next
        /// pass. bPrepTmr is false while the pass runs and is set back to true on every exit path.
        /// </summary>
        public void StartPreprationBatch()
        {
            // Debug-prep logging is on when strNpLog is "Prep", "PrepP" or "True"; every debug
            // block in this file checks the same three values.
            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug-Prep] - StartPreprationBatch Begin ", 0, 2);
                clsLog.WriteLog("[Debug-Prep] - StartPreprationBatch - PreprationStatus : " + PreprationStatus.ToString(), 0, 2);
            }

            try
            {
                #region MDB File Preparation

                // Any other status, such as "Running" left by an earlier pass, makes this call do
                // nothing except set bPrepTmr to true at the end.
                if (PreprationStatus == "Ready")
                {
                    #region Force Garbage Collection
                    // Collects garbage before the batch work starts.
                    CallGC();
                    #endregion

                    // Clearing bPrepTmr and setting status to Running marks the pass as in
                    // progress before any database work begins.
                    bPrepTmr = false;
                    PreprationStatus = "Running";

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug-Prep] - StartPreprationBatch - Invoke BatchPrepration ", 0, 2);
                    }

                    // A false result means the catalog rows could not be moved into the batch, so
                    // the else branch below resets every flag with bTransTmr true.
                    if (BatchPrepration())
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug-Prep] - StartPreprationBatch - Invoke StartPreparation", 0, 2);
                        }

                        // Patch details are loaded into objDTpatch only when the transfer is not
                        // server-side, and always before StartPreparation runs.
                        if (!bIsServerTrans)
                        {
                            objDTpatch = GetPatchDetails();
                        }
                        StartPreparation();

                        // If mcPrepSet is null after StartPreparation, the counters are not
                        // checked and the status keeps the value "Running".
                        if (mcPrepSet != null)
                        {
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] StartPreparation() - mcPrepSet.FilesNotPrepared = " + mcPrepSet.FilesNotPrepared.ToString(), 0, 2);
                                clsLog.WriteLog("[Debug-Prep] StartPreparation() - mcPrepSet.FilesPrepared = " + mcPrepSet.FilesPrepared.ToString(), 0, 2);
                                clsLog.WriteLog("[Debug-Prep] StartPreparation() - mlngFilesSelected = " + mlngFilesSelected.ToString(), 0, 2);
                            }

                            // A missing drive ends the pass at once, whatever the counters show.
                            // The status is assigned Completed and then Ready, so the next call
                            // can start a new pass.
                            if (bIsDriveMissing)
                            {
                                bPrepTmr = true;
                                bTransTmr = true;
                                bIsStartScan = false;
                                bIsMdbFileProcess = false;
                                PreprationStatus = "Completed";
                                PreprationStatus = "Ready";
                            }
                            else if (mcPrepSet.FilesNotPrepared + mcPrepSet.FilesPrepared >= mlngFilesSelected)
                            {
                                // The pass is done once prepared plus not-prepared files reach the
                                // selected count. For example, 90 prepared plus 10 not prepared
                                // against 100 selected gives 100 >= 100. The not-prepared count is
                                // kept in mlngFilesNotPrepared.
                                mlngFilesNotPrepared = mcPrepSet.FilesNotPrepared;
                                bPrepTmr = true;
                                bTransTmr = true;
                                bIsStartScan = false;
                                bIsMdbFileProcess = false;
                                PreprationStatus = "Completed";
                                PreprationStatus = "Ready";

                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                {
                                    clsLog.WriteLog("[Debug-Prep] StartPreparationBatch() : All files prepared.(StartPreparationBatch-1)", 0, 2);
                                }
                            }
                            else
                            {
                                // The counters fall short of the selection here. The pass ends
                                // only when arrCompItems exists and is empty. In every other case
                                // the status stays "Running", so later calls skip the preparation
                                // block.
                                try
                                {
                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                    {
                                        clsLog.WriteLog("[Debug-Prep] StartPreparationBatch() - Else part.", 0, 2);
                                    }

                                    if (arrCompItems != null)
                                    {
                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("[Debug-Prep] StartPreparationBatch() - arrCompItems is not null.", 0, 2);
                                        }

                                        // This reset differs from the others because it leaves
                                        // bTransTmr false.
                                        if (arrCompItems.Count == 0)
                                        {
                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            {
                                                clsLog.WriteLog("[Debug-Prep] StartPreparationBatch() - arrCompItems.Count : " + arrCompItems.Count.ToString(), 0, 2);
                                            }

                                            bPrepTmr = true;
                                            bTransTmr = false;
                                            bIsStartScan = false;
                                            bIsMdbFileProcess = false;
                                            PreprationStatus = "Completed";
                                            PreprationStatus = "Ready";


                                            clsLog.WriteLog("[Debug-Prep] StartPreparationBatch() : All files prepared.(StartPreparationBatch-2)", 0, 2);

                                        }

                                    }

                                }
                                catch (Exception ex)
                                {
                                    // A failure while checking arrCompItems resets the scan flags
                                    // and status but does not change bTransTmr or bPrepTmr here.
                                    clsLog.WriteLog("Excp(StartPreparationBatch()) - ex: " + ex.Message.ToString(), 0, 1);
                                    bTransTmr = false;
                                    bIsStartScan = false;
                                    bIsMdbFileProcess = false;
                                    PreprationStatus = "Completed";
                                    PreprationStatus = "Ready";
                                }
                            }
                        }
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug-Prep] - StartPreprationBatch - StartPreparation End", 0, 2);
                        }
                        // bPrepTmr is set to true whichever branch ran above, so the preparation
                        // timer can fire again.
                        bPrepTmr = true;
                    }
                    else
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug-Prep] - StartPreprationBatch - Flag Initialization", 0, 2);
                            clsLog.WriteLog("[Debug-Prep] - bTransTmr-1 = true", 0, 2);
                        }

                        // BatchPrepration failed: the same full reset as the missing-drive case,
                        // with bTransTmr true.
                        bPrepTmr = true;
                        bTransTmr = true;
                        bIsStartScan = false;
                        bIsMdbFileProcess = false;
                        PreprationStatus = "Completed";
                        PreprationStatus = "Ready";
                    }
                }

                #endregion
            }
            catch (Exception ex)
            {
                // Any exception escaping the pass resets all flags to the idle state, with
                // bTransTmr true, before the error is logged.
                bPrepTmr = true;
                bTransTmr = true;
                bIsStartScan = false;
                bIsMdbFileProcess = false;
                PreprationStatus = "Completed";
                PreprationStatus = "Ready";
                clsLog.WriteLog("Error in (StartPreprationBatch) Err:" + ex.Message.ToString(), 0, 1);
            }
            // Runs after both the normal path and the catch, so bPrepTmr always ends true.
            bPrepTmr = true;
        }

        /// <summary>
        /// Returns true when the batch source is ready. With IsOneLocation it returns true straight
        /// away. Otherwise both the insert into the batch and the clear step must succeed, and any
        /// exception gives false.
        /// </summary>
        private bool BatchPrepration()
        {
            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug-Prep] - StartPreparation - BatchPrepration", 0, 2);
            }

            try
            {
                string sBatchConnStringMDB = "";
                // The connection string is built from DBPath_MDB joined by AppendBS with
                // DBName_MDB, and is stored in sActiveTempDBConnString before any other step, so
                // it is set even when a later step fails.
                sBatchConnStringMDB = "Provider=Microsoft.Jet.Oledb.4.0; Data Source=" + AppendBS(this.DBPath_MDB) + this.DBName_MDB + "; Mode=16";
                sActiveTempDBConnString = sBatchConnStringMDB;

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug-Prep] - BatchPrepration - Invokce InsertCatalogforPerpBatch_MDB", 0, 2);
                    clsLog.WriteLog("[Debug-Prep] - BatchPrepration - sBatchConnStringMDB = " + sBatchConnStringMDB.ToString(), 0, 2);
                }


                // In one-location mode the insert and clear steps are skipped entirely.
                if (this.IsOneLocation)
                {
                    return true;
                }


                // The insert step receives the batch size, set ID, active transfer database name,
                // MDB name and path, and the scan-completed flag. The clear step runs only if the
                // insert returned true.
                if (InsertCatalogforPerpBatch_MDB(sBatchConnStringMDB,
                                                  this.BatchCount,
                                                  this.SetID,
                                                  this.Active_TransDB_Name,
                                                  this.DBName_MDB,
                                                  this.DBPath_MDB,
                                                  this.IsScanCompleted))
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug-Prep] - BatchPrepration - Invokce ClearCatalogforPerpBatch_MDB", 0, 2);
                    }

                    if (ClearCatalogforPerpBatch_MDB(sBatchConnStringMDB))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }

            }
            catch (Exception ex)
            {
                clsLog.WriteLog("Error in (BatchPrepration) Err: " + ex.Message.ToString(), 0, 1);
                return false;
            }
        }

        /// <summary>
        /// Runs sQuery on a new OLE DB connection and returns the first table of the filled
        /// DataSet, or null when the fill failed or produced no table. Errors are logged, never
        /// rethrown.
        /// </summary>
        private DataTable getDataforBatch_OLDB(String sQuery, String tblName, String sConnString)
        {
            DataSet ds = new DataSet();
            DataTable dt = null;


            // DB timing is on when strNpLog is "DB", "DB-PrepComp" or "DB-Prep". Stopwatch.Start
            // resumes rather than resets, so the time logged is the running total in swPrepDB, and
            // starting it again while callers already have it running has no effect.
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                clsLog.WriteLog("Calling getDataforBatch_OLDB() => Begin.", 0, 1);
                swPrepDB.Start();
            }

            try
            {
                using (OleDbConnection cn = new OleDbConnection(sConnString))
                {

                    // The connection must be open before the adapter fills, because Fill leaves an
                    // open connection open.
                    OleDbCommand cmd = new OleDbCommand(sQuery, cn);
                    cn.Open();

                    OleDbDataAdapter da = new OleDbDataAdapter(cmd);
                    try
                    {
                        // An error during Fill is caught here and does not reach the outer catch.
                        // The DataSet then holds no table, and null is returned.
                        da.Fill(ds, tblName);
                    }
                    catch (Exception ex)
                    {
                        // The match is case-insensitive, because the message is lowered first.
                        // Only messages containing one of the three texts are recorded as a backup
                        // error; all others are just logged.
                        if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sPrep_DBError = ex.Message.ToString();
                            WriteBackupErrorinSessioninfo(sPrep_DBError);
                        }

                        clsLog.WriteLog("Error in getDataforBatch_OLDB(adapter). Err - " + ex.Message.ToString(), 0, 1);
                        clsLog.WriteLog("Error in getDataforBatch_OLDB(adapter). sQuery - " + sQuery.ToString(), 0, 1);
                        
                    }
                    finally
                    {
                        // The adapter and connection are closed and disposed here, even on a fill
                        // error, before the using block ends.
                        da.Dispose();
                        cn.Close();
                        cn.Dispose();
                    }

                    
                }

                try
                {
                    // Only the first table is taken. It is named tblName by the Fill call, so the
                    // caller's table name affects only the DataSet and not the query.
                    if (ds != null && ds.Tables != null && ds.Tables.Count > 0)
                    {
                        dt = ds.Tables[0];
                    }
                }
                catch (Exception ex)
                {
                    if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sPrep_DBError = ex.Message.ToString();
                        WriteBackupErrorinSessioninfo(sPrep_DBError);
                    }
                    clsLog.WriteLog("Error in getDataforBatch_OLDB(dsData). Err - " + ex.Message.ToString(), 0, 1);
                    dt = null;
                }

                try
                {
                    // The DataSet is disposed after dt has been taken from it, and dt is still
                    // returned below.
                    ds.Dispose();
                }
                catch (Exception ex)
                {
                    if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sPrep_DBError = ex.Message.ToString();
                        WriteBackupErrorinSessioninfo(sPrep_DBError);
                    }
                }

                // The stopwatch is stopped here, which also pauses timing for any caller that
                // started it.
                if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
                {
                    swPrepDB.Stop();
                    string timeElapsed = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                    clsLog.WriteLog("getDataforBatch_OLDB() => swPrepDB : " + timeElapsed, 0, 1);
                    clsLog.WriteLog("getDataforBatch_OLDB() => End.", 0, 1);
                    clsLog.WriteLog(" ", 0, 1);
                }

                return dt;
               
            }
            catch (Exception ex)
            {
                // Reached only by errors outside the inner fill handler, such as a bad connection
                // string or a failed Open. dt is still null at that point, so null is returned.
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("Error in getDataforBatch_OLDB().. Err - " + ex.Message.ToString(), 0, 1);

                if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
                {
                    swPrepDB.Stop();
                    string timeElapsed = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                    clsLog.WriteLog("getDataforBatch_OLDB() => swPrepDB : " + timeElapsed, 0, 1);
                    clsLog.WriteLog("getDataforBatch_OLDB() => End.", 0, 1);
                    clsLog.WriteLog(" ", 0, 1);
                }

                return dt;
            }

        }

        /// <summary>
        /// Returns the next batch of Catalog rows for SetNameID, or null when Catalog_Temp still
        /// holds a row for that set. The active transfer name, temp name, path and scan-completed
        /// flag are only written to the log.
        /// </summary>
        private DataTable GetCatalogRecordsforBatch(string sConnString, Int64 intBatchCount, Int64 SetNameID, string Active_TransDB_Name, string sTempDBName, string DB_Path, bool IsScanCompleted)
        {
            // These log lines sit outside the try, so with Prep logging on, a null
            // Active_TransDB_Name, sTempDBName or DB_Path throws out of the method.
            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug-Prep] - GetCatalogRecordsforBatch: Begin", 0, 2);
                clsLog.WriteLog("[Debug-Prep] - GetCatalogRecordsforBatch: Active_TransDB_Name = " + Active_TransDB_Name.ToString(), 0, 2);
                clsLog.WriteLog("[Debug-Prep] - GetCatalogRecordsforBatch: sTempDBName = " + sTempDBName.ToString(), 0, 2);
                clsLog.WriteLog("[Debug-Prep] - GetCatalogRecordsforBatch: DB_Path = " + DB_Path.ToString(), 0, 2);
                clsLog.WriteLog("[Debug-Prep] - GetCatalogRecordsforBatch: IsScanCompleted = " + IsScanCompleted.ToString(), 0, 2);
            }

            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                clsLog.WriteLog("Calling GetCatalogRecordsforBatch() => Begin.", 0, 1);
                swPrepDB.Start();
            }

            clsLog.WriteLog("Calling GetCatalogRecordsforBatch()...", 3, 2);
            DataTable dtCatTemp = new DataTable();
            dtCatTemp = null;

            string sQuery = "";


            try
            {
                string sTQuery = string.Empty;

                // This checks whether any row of the set is still in Catalog_Temp; one row is
                // enough to decide.
                sTQuery = "SELECT TOP 1 * FROM [Catalog_Temp] WHERE [SetNameID] = " + SetNameID + " ORDER BY [ID]";
                    
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug-Prep] - GetCatalogRecordsforBatch: Query[sConnString] = " + sConnString.ToString(), 0, 2);
                    clsLog.WriteLog("[Debug-Prep] - GetCatalogRecordsforBatch: Query[Catalog_Temp] = " + sTQuery.ToString(), 0, 2);
                }

                dtCatTemp = null;
                dtCatTemp = getDataforBatch_OLDB(sTQuery, "Catalog_Temp", sConnString);

                // A pending row in Catalog_Temp stops a new batch from being fetched, so null is
                // returned. If the check itself failed, getDataforBatch_OLDB returned null and the
                // batch query below runs anyway.
                if (dtCatTemp != null && dtCatTemp.Rows.Count > 0)
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("GetCatalogRecordsforBatch () --> dtCatTemp.Rows.Count - " + dtCatTemp.Rows.Count.ToString(), 0, 2);
                    }


                    dtCatTemp = null;
                    return dtCatTemp;
                }


                // For example, a batch count of 500 and set 7 give "SELECT TOP 500 * FROM
                // [Catalog] WHERE [SetNameID] = 7 ORDER BY [ID]", the 500 lowest IDs of that set.
                sQuery = "SELECT TOP " + intBatchCount.ToString() + " * FROM [Catalog] WHERE [SetNameID] = " + SetNameID + " ORDER BY [ID]";

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug-Prep] - GetCatalogRecordsforBatch: Query = " + sQuery.ToString(), 0, 2);
                }

                // The result can be null or empty; callers receive it as is.
                dtCatTemp = getDataforBatch_OLDB(sQuery, "Catalog", sConnString);

                if (dtCatTemp != null && dtCatTemp.Rows.Count > 0)
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("GetCatalogRecordsforBatch () --> dtCatTemp.Rows.Count - " + dtCatTemp.Rows.Count.ToString(), 0, 2);
                    }
                }


                if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
                {
                    swPrepDB.Stop();
                    string timeElapsed = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                    clsLog.WriteLog("GetCatalogRecordsforBatch() => swPrepDB : " + timeElapsed, 0, 1);
                    clsLog.WriteLog("GetCatalogRecordsforBatch() => End.", 0, 1);
                    clsLog.WriteLog(" ", 0, 1);
                }

                return dtCatTemp;
            }
            catch (Exception ex)
            {
                // Errors from the OLE DB calls are mostly handled inside getDataforBatch_OLDB.
                // This handler resets the whole preparation state to idle, with bTransTmr true,
                // and returns null.
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug-Prep] - bTransTmr-2 = true", 0, 2);
                }
                bPrepTmr = true;
                bTransTmr = true;
                bIsStartScan = false;
                bIsMdbFileProcess = false;
                PreprationStatus = "Completed";
                PreprationStatus = "Ready";
                clsLog.WriteLog("Error in GetCatalogRecordsforBatch(). Err --- " + ex.Message.ToString(), 0, 1);

                if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
                {
                    swPrepDB.Stop();
                    string timeElapsed = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                    clsLog.WriteLog("GetCatalogRecordsforBatch() => swPrepDB : " + timeElapsed, 0, 1);
                    clsLog.WriteLog("GetCatalogRecordsforBatch() => End.", 0, 1);
                    clsLog.WriteLog(" ", 0, 1);
                }

                return dtCatTemp;
            }

        }

        /// <summary>
        /// Counts every row still left in the catalog table as a failed transfer. For each row it
        /// logs the file's subfolder, name and store, adds 1 to transFailedCount, and adds OrigSize
        /// to transFailedSize. Nothing is deleted here.
        /// </summary>
        private void GetCatalogTempRecordsforDeletion(string sConnString)
        {
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                clsLog.WriteLog("Calling GetCatalogTempRecordsforDeletion() => Begin.", 0, 1);
                swPrepDB.Start();
            }

            clsLog.WriteLog("Calling GetCatalogTempRecordsforDeletion()...", 3, 2);
            DataTable dtCatTemp = new DataTable();
            dtCatTemp = null;

            string sQuery = "";

            string filename = string.Empty;
            string storename = string.Empty;
            string subfolder = string.Empty;
            double size = 0;

            try
            {
                // One-location mode reads the main Catalog table; otherwise Catalog_Temp. The
                // DataSet table is named Catalog_Temp in both cases.
                if (this.IsOneLocation)
                {
                    sQuery = "SELECT * FROM [Catalog]";
                }
                else
                {
                    sQuery= "SELECT * FROM [Catalog_Temp]";
                }
               

                dtCatTemp = getDataforBatch_OLDB(sQuery, "Catalog_Temp", sConnString);

                if (dtCatTemp != null && dtCatTemp.Rows.Count > 0)
                {
                    for (int i = 0; i < dtCatTemp.Rows.Count; i++)
                    {
                        filename = dtCatTemp.Rows[i]["Filename"].ToString();
                        storename = dtCatTemp.Rows[i]["StoreName"].ToString();
                        subfolder = dtCatTemp.Rows[i]["SubFolder"].ToString();
                        // OrigSize is parsed as a 64-bit integer. An empty or non-numeric value
                        // throws and ends the loop in the catch below, keeping the counts added so
                        // far. For example, "2048" adds 2048 to transFailedSize.
                        size = Convert.ToInt64(dtCatTemp.Rows[i]["OrigSize"].ToString());
                        clsLog.WriteLog("File not Transferred [File Info] = " + subfolder.ToString() + "  " + filename.ToString() + " " + storename.ToString(), 0, 7);
                        // The counters are added to, never reset, so totals build up across calls.
                        transFailedCount++;
                        clsLog.WriteLog("File not Transferred [Count] = " + transFailedCount.ToString(), 0, 7);

                        transFailedSize += Convert.ToInt64(size);

                    }
                }

            }
            catch (Exception ex)
            {
                // Only the three matched error texts are recorded as a backup error; each error is
                // then logged.
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }

                clsLog.WriteLog("Error in GetCatalogTempRecordsforDeletion(). Err --- " + ex.Message.ToString(), 0, 1);
            }

            try
            {
                // When the query returned null this throws and is caught below. That message
                // matches none of the three texts, so nothing is logged.
                dtCatTemp.Dispose();
            }
            catch (Exception ex)
            {
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
            }

            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                swPrepDB.Stop();
                string timeElapsed = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                clsLog.WriteLog("GetCatalogTempRecordsforDeletion() => swPrepDB : " + timeElapsed, 0, 1);
                clsLog.WriteLog("GetCatalogTempRecordsforDeletion() => End.", 0, 1);
                clsLog.WriteLog(" ", 0, 1);
            }
        }

        /// <summary>
        /// Deletes the temp MDB at DB_Path plus sTempDBName when it exists. The file is deleted
        /// unless it is the active transfer database and IsScanCompleted is false, which leaves it
        /// in place. Whether the delete succeeds or fails, the preparation flags are reset to idle
        /// with bTransTmr true.
        /// </summary>
        private void DeleteTempDB(string sTempDBName, string DB_Path)
        {
            // These log lines run before the try, so with Prep logging on, a null argument or a
            // null Active_TransDB_Name throws to the caller.
            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug-Prep] - DeleteTempDB: Begin", 0, 2);
                clsLog.WriteLog("[Debug-Prep] - DeleteTempDB: DB_Path = " + DB_Path.ToString(), 0, 2);
                clsLog.WriteLog("[Debug-Prep] - DeleteTempDB: sTempDBName = " + sTempDBName.ToString(), 0, 2);
                clsLog.WriteLog("[Debug-Prep] - DeleteTempDB: Active_TransDB_Name = " + Active_TransDB_Name.ToString(), 0, 2);
            }


            try
            {
                // The active transfer database may be deleted only after the scan has completed.
                // Until then this branch does nothing and no flags change.
                if (sTempDBName == Active_TransDB_Name)
                {
                    if (IsScanCompleted == true)
                    {

                        if (File.Exists(AppendBS(DB_Path) + sTempDBName))
                        {
                            try
                            {
                                File.Delete(AppendBS(DB_Path) + sTempDBName);

                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                {
                                    clsLog.WriteLog("[Debug-Prep] - bTransTmr-3 = true", 0, 2);
                                }
                                bPrepTmr = true;
                                bTransTmr = true;
                                bIsStartScan = false;
                                bIsMdbFileProcess = false;
                                PreprationStatus = "Completed";
                                PreprationStatus = "Ready";
                            }
                            catch (Exception)
                            {
                                // A failed delete of the active database stores its name in
                                // Err_in_Del_DB without logging the exception.
                                Err_in_Del_DB = sTempDBName;

                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                {
                                    clsLog.WriteLog("[Debug-Prep] - bTransTmr-4 = true", 0, 2);
                                }
                                bPrepTmr = true;
                                bTransTmr = true;
                                bIsStartScan = false;
                                bIsMdbFileProcess = false;
                                PreprationStatus = "Completed";
                                PreprationStatus = "Ready";

                            }
                        }

                    }
                }
                else
                {

                    // A temp database other than the active one is deleted as soon as it exists;
                    // if it is already gone, no flags change.
                    if (File.Exists(AppendBS(DB_Path) + sTempDBName))
                    {
                        try
                        {
                            File.Delete(AppendBS(DB_Path) + sTempDBName);

                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] - bTransTmr-5 = true", 0, 2);
                            }
                            bPrepTmr = true;
                            bTransTmr = true;
                            bIsStartScan = false;
                            bIsMdbFileProcess = false;
                            PreprationStatus = "Completed";
                            PreprationStatus = "Ready";
                        }
                        catch (Exception ex)
                        {
                            // The failed name is kept in Err_in_Del_DB and the exception message
                            // is logged.
                            Err_in_Del_DB = sTempDBName;
                            clsLog.WriteLog("Error in DeleteTempDB(). Err --- " + ex.Message.ToString(), 0, 1);

                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] - bTransTmr-6 = true", 0, 2);
                            }
                            bPrepTmr = true;
                            bTransTmr = true;
                            bIsStartScan = false;
                            bIsMdbFileProcess = false;
                            PreprationStatus = "Completed";
                            PreprationStatus = "Ready";
                        }
                    }

                }

                // Err_in_Del_DB is never cleared in this method, so a name stored by an earlier
                // call is logged again here.
                if (!string.IsNullOrEmpty(Err_in_Del_DB))
                {
                    clsLog.WriteLog("DeleteTempDB(). --> Err_in_Del_DB : " + Err_in_Del_DB.ToString(), 3, 2);
                }


                
            }
            catch (Exception ex)
            {
                // Errors outside the two delete attempts, such as from File.Exists or AppendBS,
                // are logged and the flags are left as they were.
                clsLog.WriteLog("Error in DeleteTempDB(). Err --- " + ex.Message.ToString(), 3, 2);
            }



        }

        #endregion
    }
}
