/*
 * Handles the completion and progress callbacks for a file that the compression and encryption
 * step has finished preparing. Outside multiprocessor mode, EncFinished works under lockthis. It
 * matches the file to its pending row in Catalog or Catalog_Temp by set, subfolder and store name.
 * It then either advances that row for a later server transfer, or copies the row into the primary
 * catalog, does the archive-bit and patch bookkeeping and deletes the pending row. It updates the
 * shared prepared-file and byte counters, and once prepared plus not-prepared files reach
 * mlngFilesSelected it raises bTransTmr and resets the preparation status fields. EncInProgress
 * only builds the progress text, localized through an INI file where set, and forwards the file to
 * encProgress.
 */
using System;
using System.IO;
using System.Data.OleDb;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.ServiceProcess;
using System.Windows.Forms;
using rbCompress;
using System.Linq;
using System.Security.Cryptography;
using Delimon.Win32.IO;

namespace ScanLibrary
{
    public partial class ScanEngine
    {
        //Decrypt and Encrypt Events
        private void EncFinished(string filename, string storename, long size, long cbytes, DateTime moddate, long fcount, string googledrivefileid, string onedrivefileid)
        {
            // Clears the progress text that EncInProgress set for this file. strNpLog selects both
            // the timing mode (the "DB" values start swPrepDB here and stop it at the end of the
            // method) and the verbose debug logging ("Prep", "PrepP", "True") used throughout.
            strPrepareProgress = "";
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                clsLog.WriteLog("Calling EncFinished() => Begin.", 0, 1);
                swPrepDB.Start();
                // Only the reference to the compression stopwatch is taken from czip; this method
                // neither starts nor stops it.
                swCompDB = czip.swCompDB;
            }

            // Set only on the direct (non-server-transfer) path, after the pending row has been
            // read.
            bool bIsPluginRow = false;

            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                // Dumps every argument and the size of the compression queue before any state
                // changes, so the log shows what arrived even if a later step fails.
                clsLog.WriteLog("[Debug-Prep] - EncFinished: filename = " + filename.ToString(), 0, 2);
                clsLog.WriteLog("[Debug-Prep] - EncFinished: storename = " + storename.ToString(), 0, 2);
                clsLog.WriteLog("[Debug-Prep] - EncFinished: size = " + size.ToString(), 0, 2);
                clsLog.WriteLog("[Debug-Prep] - EncFinished: cbytes = " + cbytes.ToString(), 0, 2);
                clsLog.WriteLog("[Debug-Prep] - EncFinished: fcount = " + fcount.ToString(), 0, 2);
                clsLog.WriteLog("[Debug-Prep] - EncFinished: arrCompItems = " + arrCompItems.Count.ToString(), 0, 2);
                clsLog.WriteLog("[Debug-Prep] - EncFinished: googledrivefileid = " + googledrivefileid.ToString(), 0, 2);
                clsLog.WriteLog("[Debug-Prep] - EncFinished: onedrivefileid = " + onedrivefileid.ToString(), 0, 2);
            }

            // In multiprocessor mode the method only records the store name and returns, so none
            // of the catalog work, counters or the timing block at the end run for that call.
            if (Multiprocessor)
            {
                // The lock makes the check-then-add a single step, so two callbacks for the same
                // store name cannot both add it here.
                lock (slstMPProcessedFiles)
                {
                    if (!slstMPProcessedFiles.Exists((delegate (String element) { return element == storename.ToString(); })))
                    {
                        slstMPProcessedFiles.Add(storename.ToString());
                    }
                }
                return;
            }

            // Tracks how far the method got: 1 after the item lookup, 2 after the counters, 3
            // before the catalog work, 4 after encComplete, 5 at the end. Only the outer catch
            // writes it to the log.
            int errPhase = 0;
            try
            {
                // Created on first use; its FilesPrepared and FilesNotPrepared counts drive the
                // completion checks further down.
                if (mcPrepSet == null)
                { mcPrepSet = new cPrepSet(); }

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") { clsLog.WriteLog("[Debug-Prep] - EncFinished: Before lockthis", 0, 2); }
                // Everything from here to the thread-count decrement runs under lockthis, so the
                // counters, the oleDB connection and this file's catalog row are handled by one
                // EncFinished call at a time. The outer catch runs after the lock is released.
                lock (lockthis)
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    { clsLog.WriteLog("[Debug-Prep] - EncFinished: After lockthis", 0, 2); }

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("Encrypt Finished for file: " + filename, 0, 2);
                    }
                    // Starts as an empty cFile and is replaced only when arrCompItems has entries,
                    // so with an empty list the later OriginalName checks read a default cFile.
                    cFile fitem = new cFile();
                    try
                    {
                        if (arrCompItems.Count > 0)
                        {
                            // fcount is a 1-based position in arrCompItems, so fcount 3 selects
                            // index 2. An out-of-range fcount or a non-cFile element throws and
                            // jumps to the catch, skipping iSNo++.
                            fitem = (cFile)arrCompItems[Convert.ToInt32(fcount) - 1];
                            fitem.CompressionCompleted = true;
                        }
                        errPhase = 1;
                        // The catch decrements iSNo instead, so a failed lookup lowers the count
                        // by one rather than leaving it unchanged.
                        iSNo++;
                    }
                    catch (Exception)
                    {
                        //Decrement Serial Number as encryption has result in error again.
                        iSNo--;
                    }

                    if (mcPrepSet != null)
                    {
                        // The file is counted as prepared here, before its catalog row is touched,
                        // so this count includes files whose database work fails later in this
                        // call.
                        mcPrepSet.IncrementFilesPrepared();
                    }

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    { clsLog.WriteLog("[Debug-Prep] - EncFinished: [FilesPrepared] " + mcPrepSet.FilesPrepared.ToString() + " [BatchFilesProcessed] " + mcPrepSet.BatchFilesProcessed.ToString(), 0, 2); }
                    // size is the original byte count and cbytes the prepared byte count, which is
                    // also written to PrepSize. Both running totals grow by one file's worth, and
                    // lngBytesPrepared mirrors mlngBytesPrepared.
                    mlngBytesPrepared += size;
                    lngBytesPrepared = mlngBytesPrepared;
                    lngCBytesPrepared += cbytes;
                    // Never set to true in this method; it reaches encComplete as the string
                    // "False".
                    bool bIns = false;

                    errPhase = 2;
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    { clsLog.WriteLog("[Debug-Prep] - EncFinished: [Initial Encryption Method] = " + intEncryptMethod.ToString(), 0, 2); }
                    int intEncMethod = 0;
                    // An encryption method of 0 is stored as 2 in the catalog, and any other value
                    // is stored unchanged. For example, intEncryptMethod 0 gives EncryptMethod=2
                    // and 5 gives 5.
                    if (intEncryptMethod == 0) { intEncMethod = 2; }
                    else { intEncMethod = intEncryptMethod; }
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    { clsLog.WriteLog("[Debug-Prep] - EncFinished: [Updated Encryption Method] = " + intEncMethod.ToString(), 0, 2); }

                    errPhase = 3;
                    //Update the Catalog entry
                    string sSql = string.Empty;
                    string sStoreName = string.Empty;
                    // Every query below matches StoreName against FileNameOnly(storename), not
                    // against storename as passed.
                    sStoreName = FileNameOnly(storename);
                    // A null subfolder becomes an empty string, and single quotes are doubled so
                    // the value can sit inside a quoted SQL literal; for example a'b becomes a''b.
                    // The store name and drive IDs are escaped the same way further down.
                    string sSubFolderSql = (sSubFolderforCompress ?? string.Empty).Replace("'", "''");

                    // Stays an empty table on the server-transfer path, which never reads it.
                    System.Data.DataTable objNewdt = new System.Data.DataTable();
                    // Only the direct path needs the full pending row, because it copies that row
                    // into the primary catalog. IsOneLocation picks Catalog over Catalog_Temp, and
                    // the same table choice repeats in every statement below. The filter on
                    // ProcessStage 0 or 1 excludes rows this method has already moved to stage 2
                    // or 4.
                    if (!bIsServerTrans)
                    {
                        if (IsOneLocation)
                        {
                            sSql = "Select * from [Catalog] Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderSql + "' And " +
                         "(ProcessStage='0' OR ProcessStage='1') And StoreName='" + sStoreName.Replace("'", "''") + "'";
                        }
                        else
                        {
                            sSql = "Select * from [Catalog_Temp] Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderSql + "' And " +
                         "(ProcessStage='0' OR ProcessStage='1') And StoreName='" + sStoreName.Replace("'", "''") + "'";
                        }
                        objNewdt = GetCatalogTempforInsert(sSql);
                        // Cleared so the variable can carry the single statement executed further
                        // down.
                        sSql = "";
                    }

                    //Update the database           
                    try
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") { clsLog.WriteLog("[Debug-Prep] - EncFinished: Initiate_TempDB_Connection-Begin", 0, 2); }
                        // oleDB is closed and disposed in the finally block below on every pass
                        // through that block, so a later call finds it not Open and reconnects
                        // here.
                        if (oleDB.State != ConnectionState.Open)
                        {
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") { clsLog.WriteLog("[Debug-Prep] - EncFinished: Initiate_TempDB_Connection-Invoke", 0, 2); }
                            Initiate_TempDB_Connection();
                        }
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") { clsLog.WriteLog("[Debug-Prep] - EncFinished: Initiate_TempDB_Connection-End", 0, 2); }

                        OleDbCommand objCom = new OleDbCommand();

                        // When the queued item's OriginalName differs from the callback's
                        // filename, OriginalName wins. From here on filename feeds the ENCRYPTED
                        // log line and encComplete, and on failure the BackupAuditLog lookup and
                        // the exception record.
                        if (fitem.OriginalName.ToString() != filename.ToString())
                        {
                            filename = fitem.OriginalName.ToString(); //update the ORiginal file path as per the Length Issue
                        }

                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug-Prep] - EncFinished for the Store Name = " + storename.ToString(), 0, 2);
                            clsLog.WriteLog("[Debug-Prep] - EncFinished for the Store Name updated = " + sStoreName.ToString(), 0, 2);
                            clsLog.WriteLog("[Debug-Prep] - EncFinished [bIsServerTrans] = " + bIsServerTrans.ToString(), 0, 2);
                            clsLog.WriteLog("[Debug-Prep] - EncFinished [bIsMdbFileProcess] = " + bIsMdbFileProcess.ToString(), 0, 2);
                            clsLog.WriteLog("[Debug-Prep] - EncFinished fitem.OriginalName = " + fitem.OriginalName.ToString(), 0, 2);
                        }
                        // For server transfer the row stays in the pending table and moves to
                        // ProcessStage 2 with the prepared size, method and drive IDs. Both
                        // bIsMdbFileProcess branches build the same statement, so only
                        // IsOneLocation changes the table.
                        if (bIsServerTrans)
                        {
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") { clsLog.WriteLog("[Debug-Prep] - Update Query - Server Transfer - bIsMdbFileProcess = " + bIsMdbFileProcess.ToString(), 0, 2); }
                            if (!bIsMdbFileProcess)
                            {
                                if (IsOneLocation)
                                {
                                    sSql = "Update [Catalog] Set GoogleDriveFileID = '" + googledrivefileid.Replace("'", "''") + "',OneDriveFileID='" + onedrivefileid.Replace("'", "''") +
                                         "', PrepSize=" + cbytes + ",PrepResult=0,Status=2,EncryptMethod=" + intEncMethod + ",ProcessStage='2' Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderSql + "' And " +
                                         "(ProcessStage='0' OR ProcessStage='1') And StoreName='" + sStoreName.Replace("'", "''") + "'";
                                }
                                else
                                {
                                    sSql = "Update [Catalog_Temp] Set GoogleDriveFileID = '" + googledrivefileid.Replace("'", "''") + "',OneDriveFileID='" + onedrivefileid.Replace("'", "''") +
                                         "', PrepSize=" + cbytes + ",PrepResult=0,Status=2,EncryptMethod=" + intEncMethod + ",ProcessStage='2' Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderSql + "' And " +
                                         "(ProcessStage='0' OR ProcessStage='1') And StoreName='" + sStoreName.Replace("'", "''") + "'";
                                }
                            }
                            else
                            {
                                if (IsOneLocation)
                                {
                                    sSql = "Update [Catalog] Set GoogleDriveFileID = '" + googledrivefileid.Replace("'", "''") + "',OneDriveFileID='" + onedrivefileid.Replace("'", "''") +
                                       "', PrepSize=" + cbytes + ",PrepResult=0,Status=2,EncryptMethod=" + intEncMethod + ",ProcessStage='2' Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderSql + "' And " +
                                       "(ProcessStage='0' OR ProcessStage='1') And StoreName='" + sStoreName.Replace("'", "''") + "'";
                                }
                                else
                                {
                                    sSql = "Update [Catalog_Temp] Set GoogleDriveFileID = '" + googledrivefileid.Replace("'", "''") + "',OneDriveFileID='" + onedrivefileid.Replace("'", "''") +
                                       "', PrepSize=" + cbytes + ",PrepResult=0,Status=2,EncryptMethod=" + intEncMethod + ",ProcessStage='2' Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderSql + "' And " +
                                       "(ProcessStage='0' OR ProcessStage='1') And StoreName='" + sStoreName.Replace("'", "''") + "'";
                                }
                            }
                        }
                        else
                        {
                            // Without server transfer, an update to ProcessStage 4 with
                            // TrfResult=0 is built first, again the same for both
                            // bIsMdbFileProcess branches. The Delete assigned further down
                            // replaces it before anything is executed.
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") { clsLog.WriteLog("[Debug Prep] - Update Query - Non Server Transfer - bIsMdbFileProcess = " + bIsMdbFileProcess.ToString(), 0, 2); }
                            if (!bIsMdbFileProcess)
                            {
                                if (IsOneLocation)
                                {
                                    sSql = "Update [Catalog] Set GoogleDriveFileID = '" + googledrivefileid.Replace("'", "''") + "',OneDriveFileID='" + onedrivefileid.Replace("'", "''") +
                                       "', PrepSize=" + cbytes + ",PrepResult=0,EncryptMethod=" + intEncMethod + ",TrfResult=0,Status=2,ProcessStage='4' Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderSql + "' And " +
                                       "(ProcessStage='0' OR ProcessStage='1') And StoreName='" + sStoreName.Replace("'", "''") + "'";
                                }
                                else
                                {
                                    sSql = "Update [Catalog_Temp] Set GoogleDriveFileID = '" + googledrivefileid.Replace("'", "''") + "',OneDriveFileID='" + onedrivefileid.Replace("'", "''") +
                                       "', PrepSize=" + cbytes + ",PrepResult=0,EncryptMethod=" + intEncMethod + ",TrfResult=0,Status=2,ProcessStage='4' Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderSql + "' And " +
                                       "(ProcessStage='0' OR ProcessStage='1') And StoreName='" + sStoreName.Replace("'", "''") + "'";
                                }
                            }
                            else
                            {
                                if (IsOneLocation)
                                {
                                    sSql = "Update [Catalog] Set GoogleDriveFileID = '" + googledrivefileid.Replace("'", "''") + "',OneDriveFileID='" + onedrivefileid.Replace("'", "''") +
                                       "', PrepSize=" + cbytes + ",PrepResult=0,EncryptMethod=" + intEncMethod + ",TrfResult=0,Status=2,ProcessStage='4' Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderSql + "' And " +
                                       "(ProcessStage='0' OR ProcessStage='1') And StoreName='" + sStoreName.Replace("'", "''") + "'";
                                }
                                else
                                {
                                    sSql = "Update [Catalog_Temp] Set GoogleDriveFileID = '" + googledrivefileid.Replace("'", "''") + "',OneDriveFileID='" + onedrivefileid.Replace("'", "''") +
                                       "', PrepSize=" + cbytes + ",PrepResult=0,EncryptMethod=" + intEncMethod + ",TrfResult=0,Status=2,ProcessStage='4' Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderSql + "' And " +
                                       "(ProcessStage='0' OR ProcessStage='1') And StoreName='" + sStoreName.Replace("'", "''") + "'";
                                }
                            }

                            // Reached only when bIsServerTrans was false at the test above; this
                            // block moves the pending row into the primary catalog.
                            if (!bIsServerTrans)
                            {
                                //Update the Local catlog
                                if (objNewdt != null && objNewdt.Rows.Count > 0)
                                {
                                    try
                                    {
                                        // The selected row is edited in memory to carry the same
                                        // values as the Update statement, plus LongPathID=0,
                                        // because this DataTable row, not the database row, is
                                        // what InsertPrimaryCatalogforTransBatch receives. A
                                        // failure while setting values is only logged, and the
                                        // insert still goes ahead with whatever was set.
                                        objNewdt.Rows[0]["PrepSize"] = cbytes;
                                        objNewdt.Rows[0]["PrepResult"] = 0;
                                        objNewdt.Rows[0]["EncryptMethod"] = intEncMethod;
                                        objNewdt.Rows[0]["TrfResult"] = 0;
                                        objNewdt.Rows[0]["Status"] = 2;
                                        objNewdt.Rows[0]["LongPathID"] = 0;
                                        objNewdt.Rows[0]["ProcessStage"] = "4";
                                        objNewdt.Rows[0]["OneDriveFileID"] = onedrivefileid;
                                        objNewdt.Rows[0]["GoogleDriveFileID"] = googledrivefileid;
                                    }
                                    catch (Exception ex)
                                    {
                                        clsLog.WriteLog("[Debug Prep] - EncFinished - Update Datatable(objNewdt) Ex = " + ex.ToString(), 0, 1);
                                    }
                                }
                                else
                                {
                                    clsLog.WriteLog("[Debug Prep] - EncFinished - objNewdt.Rows.Count = 0", 0, 2);
                                }


                                //Insert the Primary Catlog Entry
                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                { clsLog.WriteLog("[Debug Prep] - bBitBackup = " + bBitBackup.ToString(), 0, 2); }

                                bool booOK = false;

                                string sFname = "";
                                string sFNameActual = "";
                                long lPath = 0;

                                // sFname keeps the catalog FileName for patch matching.
                                // sFNameActual starts the same and is replaced through
                                // GetFileName_256 when LPathID is positive, so the archive bit is
                                // reset on the resolved name. If the select found no row, Rows[0]
                                // throws here, and the catch further down logs and rethrows it
                                // into the failure handling.
                                sFname = objNewdt.Rows[0]["FileName"].ToString();
                                sFNameActual = objNewdt.Rows[0]["FileName"].ToString();
                                lPath = Convert.ToInt64(objNewdt.Rows[0]["LPathID"].ToString());
                                if (lPath > 0)
                                {
                                    sFNameActual = GetFileName_256(lPath);
                                }

                                // The insert is tried at most twice. booOK becomes true if either
                                // attempt returns true and stays false if both fail, which skips
                                // the archive-bit and patch steps but not the delete below.
                                if (!InsertPrimaryCatalogforTransBatch(objNewdt, 0))
                                {
                                    if (InsertPrimaryCatalogforTransBatch(objNewdt, 0))
                                    {
                                        booOK = true;
                                    }
                                }
                                else
                                {
                                    booOK = true;
                                }


                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                {
                                    clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - bIns = " + booOK.ToString(), 0, 2);
                                    clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - filename = " + filename.ToString(), 0, 2);
                                    clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - sFname = " + sFname.ToString(), 0, 2);
                                }

                                // True when the row's Plugin column is non-empty; a missing column
                                // or unreadable value counts as not a plugin row.
                                if (objNewdt != null && objNewdt.Rows.Count > 0)
                                {
                                    try
                                    {
                                        if (string.IsNullOrEmpty(objNewdt.Rows[0]["Plugin"].ToString()))
                                        {
                                            bIsPluginRow = false;
                                        }
                                        else
                                        {
                                            bIsPluginRow = true;

                                        }
                                    }
                                    catch (Exception)
                                    {
                                        bIsPluginRow = false;
                                    }
                                }
                                // Holds the Plugin text itself so the patch step can leave out
                                // Exchange Server rows; an error while reading it leaves it empty.
                                string sPlugin = "";
                                try
                                {
                                    if (string.IsNullOrEmpty(objNewdt.Rows[0]["Plugin"].ToString()))
                                    {
                                        sPlugin = "";
                                    }
                                    else
                                    {
                                        sPlugin = objNewdt.Rows[0]["Plugin"].ToString();
                                    }
                                }
                                catch (Exception)
                                {
                                    sPlugin = "";
                                }

                                if (booOK)
                                {
                                    // Plugin rows are skipped. For file rows, the archive bit of
                                    // the resolved path is reset only after the primary catalog
                                    // insert succeeded.
                                    if (!bIsPluginRow)
                                    {
                                        ResetArchieveBit(sFNameActual); //Reset the Archieve Bit after insering the record
                                    }
                                    // Patch bookkeeping runs when bBitBackup is set and the row
                                    // does not come from the Exchange Server plugin. The
                                    // objDTpatch row count is only logged, not used as a guard.
                                    if (bBitBackup && sPlugin != "Exchange Server")
                                    {
                                        if (objDTpatch != null && objDTpatch.Rows.Count > 0)
                                        {
                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            { clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - objDTpatch.Rows.Count = " + objDTpatch.Rows.Count.ToString(), 0, 2); }
                                        }
                                        else
                                        {
                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            { clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - objDTpatch.Rows.Count = 0", 3, 2); }
                                        }
                                        string sBasePatch = "";
                                        string sLastBaseName = "";
                                        int iPatchCount = 0;
                                        int iPatchStatus = 0;
                                        try
                                        {
                                            // Finds the objDTpatch rows whose FileName equals the
                                            // catalog FileName and uses the first one.
                                            // CopyToDataTable throws when no row matches, and
                                            // AsEnumerable throws when objDTpatch is null. Either
                                            // error is logged by the catch, and then neither
                                            // InsertPatch nor UpdatePatch runs.
                                            var listfromtable = from myRow in objDTpatch.AsEnumerable()
                                                                where myRow.Field<string>("FileName") == sFname
                                                                select myRow;
                                            if (listfromtable != null)
                                            {
                                                DataTable _objDT = listfromtable.CopyToDataTable();
                                                if (_objDT != null && _objDT.Rows.Count > 0)
                                                {
                                                    sBasePatch = Convert.ToString(_objDT.Rows[0]["BasePatchName"] ?? "");
                                                    sLastBaseName = Convert.ToString(_objDT.Rows[0]["LastBaseName"] ?? "");
                                                    iPatchCount = Convert.ToInt32(_objDT.Rows[0]["PatchCount"] ?? "0");
                                                    iPatchStatus = Convert.ToInt32(_objDT.Rows[0]["PatchStatus"] ?? "0");
                                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                                    {
                                                        clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - BasePatchName = " + sBasePatch, 3, 2);
                                                        clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - LastBaseName = " + sLastBaseName, 3, 2);
                                                        clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - PatchCount = " + iPatchCount.ToString(), 3, 2);
                                                        clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - PatchStatus = " + iPatchStatus.ToString(), 3, 2);
                                                    }
                                                }
                                            }
                                            // A LastBaseName of "INS", in any letter case, selects
                                            // InsertPatch; any other value, including empty,
                                            // selects UpdatePatch. The result of InsertPatch is
                                            // not acted on.
                                            if (sLastBaseName.ToUpper() == "INS")
                                            {
                                                if (InsertPatch(SetID, sFname, Extension, sBasePatch, sLastBaseName, iPatchCount,
                                                    iPatchStatus, sFname))
                                                {
                                                }
                                            }
                                            else
                                            {
                                                UpdatePatch(SetID, sFname, Extension, sBasePatch, sLastBaseName, iPatchCount,
                                                    iPatchStatus, sFname);
                                            }
                                        }
                                        catch (Exception exc)
                                        {
                                            clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() exc = " + exc.Message.ToString(), 0, 1);
                                        }

                                    }
                                }


                                //Remove the Catalog entry after moving it to Primary Catalog (Scan DB)                        
                                if (IsOneLocation)
                                {
                                    // This Delete replaces the Update built above, so on this path
                                    // it is the only statement executed below. It is built whether
                                    // or not the insert succeeded.
                                    sSql = "Delete from [Catalog] Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderSql + "' And " +
                                         "(ProcessStage='0' OR ProcessStage='1') And StoreName='" + sStoreName.Replace("'", "''") + "'";
                                }
                                else
                                {
                                    sSql = "Delete from [Catalog_Temp] Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderSql + "' And " +
                                         "(ProcessStage='0' OR ProcessStage='1') And StoreName='" + sStoreName.Replace("'", "''") + "'";
                                }

                            }
                        }
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        { clsLog.WriteLog("[Debug-Prep] - Update Query = " + sSql.ToString(), 0, 2); }

                        // One statement runs per call: the stage-2 Update for server transfer, or
                        // the Delete otherwise.
                        objCom.Connection = oleDB;
                        objCom.CommandText = sSql;
                        try
                        {
                            try
                            {
                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                { clsLog.WriteLog("[Debug-Prep] - EncFinished : Update Result = ExecuteNonQuery-Invoke", 0, 2); }
                                int rowsAffected = objCom.ExecuteNonQuery();
                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                { clsLog.WriteLog("[Debug-Prep] - EncFinished : Update Result = " + rowsAffected.ToString(), 0, 2); }
                            }
                            catch (Exception exc)
                            {
                                // Only these three database error texts are copied into
                                // sPrep_DBError and the session info. Every error is logged and
                                // none is rethrown, so a failed update or delete still lets the
                                // method go on to encComplete and the counters.
                                if (exc.Message.ToString().ToLower().Contains("system resource exceeded") ||
                                exc.Message.ToString().ToLower().Contains("unspecified error") ||
                                exc.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                {
                                    sPrep_DBError = exc.Message.ToString();
                                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                                }
                                clsLog.WriteLog("[Debug Prep] - EncFinished - Update Error = " + exc.ToString(), 0, 1);
                            }
                        }
                        finally
                        {

                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            { clsLog.WriteLog("[Debug-Prep] - EncFinished : Update Result = Finished", 0, 2); }
                            // Runs after every statement, whether it succeeded or failed, which is
                            // why the connection check above reconnects on each call.
                            oleDB.Close();
                            oleDB.Dispose();
                        }

                        try
                        {
                            if (objNewdt != null)
                            {
                                objNewdt.Dispose();
                            }
                        }
                        catch (Exception exd)
                        {
                            if (exd.Message.ToString().ToLower().Contains("system resource exceeded") ||
                                   exd.Message.ToString().ToLower().Contains("unspecified error") ||
                                   exd.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                sPrep_DBError = exd.Message.ToString();
                                WriteBackupErrorinSessioninfo(sPrep_DBError);
                            }
                        }

                    }
                    catch (Exception exs)
                    {
                        // Errors outside the statement execution, such as the row lookup, the
                        // insert or the patch steps, are filtered and logged the same way. They
                        // are then rethrown to the outer catch, which leaves lockthis and runs the
                        // failure handling.
                        if (exs.Message.ToString().ToLower().Contains("system resource exceeded") ||
                               exs.Message.ToString().ToLower().Contains("unspecified error") ||
                               exs.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sPrep_DBError = exs.Message.ToString();
                            WriteBackupErrorinSessioninfo(sPrep_DBError);
                        }
                        clsLog.WriteLog("[Debug Prep] - EncFinished - Catalog Error = " + exs.ToString(), 0, 1);
                        throw;
                    }

                    if (bIsServerTrans)
                    {
                        // Written only for server transfer and only when intEncryptMethod is not
                        // 10; the raw field is tested here, not intEncMethod.
                        if (intEncryptMethod != 10)
                        {
                            clsLog.WriteLog("ENCRYPTED  : " + filename, 2, 1);
                        }
                    }

                    try
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        { clsLog.WriteLog("EncFinished --> encComplete Begin", 0, 2); }
                        try
                        {
                            // encComplete receives every value as a string, including the original
                            // size, the prepared size and the modification date. Any exception it
                            // throws is discarded, so the counting below still happens.
                            encComplete(filename, storename, size.ToString(), cbytes.ToString(), moddate.ToString(), bIns.ToString());
                        }
                        catch (Exception)
                        {
                        }
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        { clsLog.WriteLog("EncFinished --> encComplete End", 0, 2); }
                    }
                    catch (Exception) { }

                    errPhase = 4;

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    { clsLog.WriteLog("[Debug-Prep] - EncFinished : Phase-4 [bProcessing] = " + bProcessing.ToString(), 0, 2); }

                    // While bProcessing is true the file is not added to mlngFilesPrepared, and no
                    // completion check happens in this call.
                    if (!bProcessing)
                    {
                        mlngFilesPrepared++;
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("File Prepared-[EncFinished] [FileName] = [" + mlngFilesPrepared.ToString() + "] " + fitem.OriginalName.ToString(), 0, 3);
                        }

                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("EncFinished --> mlngFilesPrepared = " + mlngFilesPrepared.ToString(), 0, 2);
                            clsLog.WriteLog("EncFinished --> mcPrepSet.FilesNotPrepared = " + mcPrepSet.FilesNotPrepared.ToString(), 0, 2);
                            clsLog.WriteLog("EncFinished --> mcPrepSet.FilesPrepared = " + mcPrepSet.FilesPrepared.ToString(), 0, 2);
                            clsLog.WriteLog("EncFinished --> mlngFilesSelected = " + mlngFilesSelected.ToString(), 0, 2);
                        }

                        // The set is finished once prepared plus failed files reach the selected
                        // count. For example, 8 prepared and 2 not prepared with 10 selected
                        // triggers it, while 8 and 1 do not. FilesPrepared was already incremented
                        // for this file earlier in this call.
                        if (mcPrepSet.FilesNotPrepared + mcPrepSet.FilesPrepared >= mlngFilesSelected)
                        {
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            { clsLog.WriteLog("[Debug-Prep] - bTransTmr-9 = true", 0, 2); }
                            mlngFilesNotPrepared = mcPrepSet.FilesNotPrepared;
                            // Raises bTransTmr and clears the scan and MDB flags. PreprationStatus
                            // is assigned Completed and then Ready, so it holds Ready afterwards.
                            bTransTmr = true;
                            bIsStartScan = false;
                            bIsMdbFileProcess = false;
                            PreprationStatus = "Completed";
                            PreprationStatus = "Ready";
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            { clsLog.WriteLog("All files prepared.(EncFinished)", 0, 2); }
                        }
                    }

                    errPhase = 5;
                    //Keep track of current thread count
                    if (currThreadCount > 0)
                    {
                        // Decrements only when positive, so a count of 0 stays 0.
                        currThreadCount--;
                    }
                }
            }
            catch (Exception exp)
            {
                // Logs the identifying values first, then uses BackupAuditLog to decide whether
                // this failure is counted.
                clsLog.WriteLog("[Debug] EncFinished: filename = " + filename.ToString(), 0, 2);
                clsLog.WriteLog("[Debug] EncFinished: storename = " + storename.ToString(), 0, 2);
                clsLog.WriteLog("[Debug] EncFinished: fcount = " + fcount.ToString(), 0, 2);
                clsLog.WriteLog("[Debug] EncFinished: arrCompItems = " + arrCompItems.Count.ToString(), 0, 2);

                try
                {
                    System.Data.DataTable objNewdt = new System.Data.DataTable();
                    objNewdt = null;
                    string ssql = "";
                    // If the main database holds BackupAuditLog rows for this set and file, the
                    // failure counters are left unchanged. Only with no rows, or a null result, is
                    // the file logged, recorded as an exception with code 555 and counted as not
                    // prepared.
                    ssql = "SELECT * FROM [BackupAuditLog] WHERE [SetNameID] = " + SetID + " And FileName='"
                    + filename.Replace("'", "''") + "'  ORDER BY [ID]";
                    objNewdt = getDataforBatch_OLDB(ssql, "BackupAuditLog", _ConnString_MainDB);
                    if (objNewdt == null || objNewdt.Rows.Count <= 0)
                    {
                        lngExpCount++;
                        clsLog.WriteLog("Exception in EncFinished. Phase: " + errPhase.ToString() + " Excp: " + exp.Message, 0, 1);
                        WriteException(SetID, Extension.ToString(), filename.ToString(), filename.ToString(), "Encryption Failed", 555);

                        if (mcPrepSet != null)
                        {
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            { clsLog.WriteLog("[Debug-Prep] - mcPrepSet.IncrementFilesNotPrepared -[EncFinished]", 0, 2); }
                            mcPrepSet.IncrementFilesNotPrepared();
                        }
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        { clsLog.WriteLog("[Debug-Prep] - mlngFilesNotPrepared+1 - [EncFinished]", 0, 2); }
                        mlngFilesNotPrepared++;

                        clsLog.WriteLog("File not prepared-[EncFinished] [Filename] = [" + mlngFilesNotPrepared.ToString() + "] " + filename.ToString(), 0, 4);

                        // The file's original size, not its prepared size, is added to the skipped
                        // total.
                        lngSkippedBytes += Convert.ToInt64(size); //Skip the bytes to be prepared from the Orignal folder.
                    }

                    try
                    {
                        // objNewdt is null here when the lookup returned nothing, and the
                        // exception this raises is swallowed.
                        objNewdt.Dispose();
                    }
                    catch (Exception)
                    { }
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    { clsLog.WriteLog("[Debug-Prep] EncFinished: Invoke RemoveCatalogEntry --> [SetID] " + lngSetID.ToString() + " [SubFolder] " + sSubFolderforCompress + " [Storename] " + storename.ToString(), 0, 2); }

                    clsLog.WriteLog("[Debug-Prep] Invoke RemoveCatalogEntry[5] for SetID " + lngSetID.ToString() + " [SubFolder] " + sSubFolderforCompress + " [FileName] " + filename.ToString(), 3, 2);

                    string sStoreName = string.Empty;

                    sStoreName = FileNameOnly(storename);
                    // Removes the pending catalog row using the same FileNameOnly value as the
                    // success path, whether or not the failure was counted above.
                    RemoveCatalogEntry_StoreName(lngSetID, sSubFolderforCompress, sStoreName);

                    // Repeats the completion check so a failing last file can still finish the set
                    // and raise bTransTmr; unlike the success path it does not test bProcessing.
                    if (mcPrepSet.FilesNotPrepared + mcPrepSet.FilesPrepared >= mlngFilesSelected)
                    {
                        mlngFilesNotPrepared = mcPrepSet.FilesNotPrepared;
                        bTransTmr = true;
                        bIsStartScan = false;
                        bIsMdbFileProcess = false;
                        PreprationStatus = "Completed";
                        PreprationStatus = "Ready";
                        clsLog.WriteLog("All files prepared.(EncFinished-Exp)", 0, 2);
                    }
                }
                catch (Exception) { }
            }

            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                // Stops the timer started at the top and logs its elapsed time; the multiprocessor
                // path returned before reaching this.
                swPrepDB.Stop();
                string TimeTakenPrep = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                clsLog.WriteLog("RemoveCatalogEntry() => swPrepDB : " + TimeTakenPrep, 0, 1);
                clsLog.WriteLog("RemoveCatalogEntry() => End.", 0, 1);
                clsLog.WriteLog(" ", 0, 1);
            }

        }
        /// <summary>
        /// Builds two progress strings for a file being encrypted: strPrepareProgressDisplay,
        /// localized from the culture INI file when possible, and strPrepareProgress, always in
        /// English. It then passes the file name and size to encProgress. Every exception is
        /// swallowed, so a progress failure does not reach the caller.
        /// </summary>
        private void EncInProgress(string filename, string storename, long size)
        {
            try
            {
                // When intEncryptMethod is 10 the display text is not built, and
                // strPrepareProgressDisplay keeps its previous value.
                if (intEncryptMethod != 10)
                {
                    try
                    {
                        ini_Culture = new IniReadWrite(sCulturePath);
                        // A null INI path or an empty sCulturePath falls back to the built-in
                        // English text.
                        if (ini_Culture.path == null || string.IsNullOrEmpty(sCulturePath))
                        {
                            // INI files does not exists then use default
                            strPrepareProgressDisplay = "Encrypting (" + FileSize(size) + ") Please Wait...";
                        }
                        else
                        {
                            if (sCulture != "English US")
                            {
                                // For any culture other than English US, the two halves are read
                                // from section frmZalroVel, keys strPrepareProgress1 and
                                // strPrepareProgress2, each with an English default. They are
                                // joined around the formatted size as first half + " (" + size +
                                // ") " + second half.
                                strPrepareProgressDisplay = ini_Culture.IniReadValue("frmZalroVel", "strPrepareProgress1",
                    "Encrypting") + " (" + FileSize(size) + ") " + ini_Culture.IniReadValue("frmZalroVel", "strPrepareProgress2", "Please Wait...");
                            }
                            else
                            {
                                strPrepareProgressDisplay = "Encrypting (" + FileSize(size) + ") Please Wait...";
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An INI failure is only logged; the English strPrepareProgress and the
                        // encProgress call below still run.
                        clsLog.WriteLog("[EncInProgress] Culture_Settings" + ex.Message, 0, 0);
                    }
                }
                clsLog.WriteLog("[Debug Prep] - EncInProgress: Begin", 3, 2);
                clsLog.WriteLog("[Debug Prep] - EncInProgress: filename = " + filename.ToString(), 3, 2);
                clsLog.WriteLog("[Debug Prep] - EncInProgress: size = " + size.ToString(), 3, 2);
                // Always the English text, independent of culture and of intEncryptMethod;
                // EncFinished clears it again when the file is done.
                strPrepareProgress = "Encrypting (" + FileSize(size) + ") Please Wait...";
                clsLog.WriteLog("[Debug Prep] - strPrepareProgress = " + strPrepareProgress, 3, 2);
                // The size is passed to encProgress as a string.
                encProgress(filename, size.ToString());
            }
            catch (Exception) { }
        }
    }
}
