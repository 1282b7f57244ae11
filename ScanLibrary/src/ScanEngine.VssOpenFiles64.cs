/*
 * Tracks files that the prepare stage could not process, and backs up open files through a VSS
 * snapshot. EncError handles one file whose encryption failed. It looks the file up in the
 * BackupAuditLog table, and only when no row exists does it record an exception and raise the
 * not-prepared counters. In every case it then removes the file's catalog entry and fires the
 * encError callback. BCVssOpenFilesProcess64 takes one step each time it is called, driven by
 * flags on mcPrepSet: it starts the snapshot if none has started, and otherwise checks whether the
 * snapshot is still running or has finished. When the snapshot has finished, it splits the open
 * files into failures (error 528) and items queued in arrVssCompItems.
 */
using System;
using System.Collections;
using System.IO;
using rbCompress;
using RemoteExchClient;
using System.Collections.Generic;

namespace ScanLibrary
{
    public partial class ScanEngine
    {
        //<summary> EncError() </summary>
        private void EncError(string filename, string storename, string excpmessage, DateTime moddate, bool bsplit = false, bool bretry = false)
        {
            // When strNpLog selects one of the DB timing modes, the swPrepDB stopwatch runs around
            // the whole method, and the block at the end logs the elapsed time.
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                clsLog.WriteLog("Calling EncError() => Begin.", 0, 1);
                swPrepDB.Start();
            }

            // Clears the progress text so the status display stops showing the previous step while
            // the error is handled.
            strPrepareProgress = "";

            try
            {
                // In multiprocessor mode the method returns here, so nothing below runs. That
                // includes the audit lookup, the counters, the catalog removal, the callback and
                // the closing timing log.
                if (Multiprocessor) return;

                System.Data.DataTable objDataTable1 = new System.Data.DataTable();
                objDataTable1 = null;

                string sSql;
                // Single quotes in the file name are doubled so the literal stays valid SQL. For
                // example, O'Brien.doc becomes O''Brien.doc. The lookup uses SetID, not lngSetID.
                sSql = "SELECT * FROM [BackupAuditLog] WHERE [SetNameID] = " + SetID + " And FileName='" + filename.Replace("'", "''") + "'  ORDER BY [ID]";
                objDataTable1 = getDataforBatch_OLDB(sSql, "BackupAuditLog", _ConnString_MainDB);

                // The exception record and the not-prepared counters are only updated when the
                // audit log has no row for this set and file name. If a row already exists, the
                // method goes straight on to catalog removal and the callback.
                if (objDataTable1 == null || objDataTable1.Rows.Count <= 0)
                {
                    lngExpCount = lngExpCount + 1;
                    // Writes the exception row under code 666, which keeps it apart from code 528,
                    // the code the VSS path uses for snapshot copy failures.
                    WriteException(SetID, Extension.ToString(), filename.ToString(), filename.ToString(), "Encryption process failed", 666);
                    clsLog.WriteLog("Exception during Encryption. Filename: " + filename + " ExcpMessage:" + excpmessage, 0, 1);

                    if (mcPrepSet != null)
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") clsLog.WriteLog("[Debug-Prep] - mcPrepSet.IncrementFilesNotPrepared - 5", 0, 2);

                        // The per-set counter on mcPrepSet and the engine-wide
                        // mlngFilesNotPrepared are raised together. The VSS branch below does the
                        // same, which keeps the two totals in step.
                        mcPrepSet.IncrementFilesNotPrepared();
                    }

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") clsLog.WriteLog("[Debug-Prep] - mlngFilesNotPrepared+1 - VI", 0, 2);
                    mlngFilesNotPrepared += 1;

                    clsLog.WriteLog("File not prepared-[EncError] [Filename] = [" + mlngFilesNotPrepared.ToString() + "] " + filename.ToString(), 0, 4);
                }

                try
                {
                    // Sits in its own try because the table can still be null here when the query
                    // returned nothing. The resulting exception is swallowed, so control still
                    // reaches the catalog removal.
                    objDataTable1.Dispose();
                }
                catch (Exception) { }

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") clsLog.WriteLog("[Debug-Prep] EncError: Invoke RemoveCatalogEntry --> [SetID] " + lngSetID.ToString() + " [SubFolder] " + sSubFolderforCompress.ToString() + " [FileName] " + filename.ToString(), 0, 2);

                clsLog.WriteLog("[Debug-Prep] Invoke RemoveCatalogEntry[6] for SetID " + lngSetID.ToString() + " [SubFolder] " + sSubFolderforCompress.ToString() + " [FileName] " + filename.ToString(), 3, 2);
                // Runs whether or not an audit row was found. It removes the catalog entry matched
                // by store name, using lngSetID and the current sSubFolderforCompress.
                RemoveCatalogEntry_StoreName(lngSetID, sSubFolderforCompress, storename);

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") clsLog.WriteLog("[Debug-Prep] - EncError: [FilesNOTPrepared] " + mcPrepSet.FilesNotPrepared.ToString() + " [BatchFilesProcessed] " + mcPrepSet.BatchFilesProcessed.ToString(), 0, 2);

                // Passes the failure to the encError delegate, with the modification date
                // converted to a string.
                encError.Invoke(filename, storename, moddate.ToString(), excpmessage);

                // Only logs completion. For example, with mlngFilesSelected = 10, FilesPrepared =
                // 7 and FilesNotPrepared = 3, the sum 10 meets the selection and the message is
                // written, but only while bProcessing is false.
                if (!bProcessing && mcPrepSet.FilesNotPrepared + mcPrepSet.FilesPrepared >= mlngFilesSelected)
                {
                    clsLog.WriteLog("All files prepared.(EncError)", 0, 2);
                }

                // Releases one worker slot for this failed file. The guard keeps currThreadCount
                // from going below zero.
                if (currThreadCount > 0)
                {
                    currThreadCount -= 1;
                }

            }
            catch (Exception ex)
            {
                // Errors are logged but not rethrown, so the caller continues and the timing block
                // below still runs.
                clsLog.WriteLog("Exception in EncError. Excp: " + ex.Message, 0, 1);
            }

            // Closes the timing started at the top, under the same strNpLog condition. It formats
            // the stopwatch's elapsed time for the log.
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                swPrepDB.Stop();
                string exTime = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                clsLog.WriteLog("EncError() => swPrepDB : " + exTime, 0, 1);
                clsLog.WriteLog("EncError() => End.", 0, 1);
                clsLog.WriteLog(" ", 0, 1);
            }
        }

        public void BCVssOpenFilesProcess64()
        {
            // Each call looks at mcPrepSet.VssOpenFileBackupStarted. If it is false, the call
            // builds the file list and starts a snapshot. If it is true, the call polls vssLib64
            // and, once the snapshot is no longer running, processes the results.
            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") clsLog.WriteLog("[Debug Prep] - BCVssOpenFilesProcess64: Begin", 0, 2);

            // The current phase number is stored so the outer catch can report how far the method
            // got. The values are 1 to 9, plus 31 and 51 for sub-steps.
            int iPhase = 0;

            strPrepareProgress = "Scanning Open File.. Please Wait...";

            try
            {
                try
                {
                    // Loads the localized progress text from the culture INI file. The English
                    // default is used when no path is set, or when the culture is English US, so
                    // only other cultures read the key.
                    ini_Culture = new IniReadWrite(sCulturePath);
                    if (ini_Culture.path == null || string.IsNullOrEmpty(sCulturePath))
                    {
                        strPrepareProgressDisplay = "Scanning Open File.. Please Wait...";
                    }
                    else
                    {
                        if (sCulture != "English US")
                        {
                            strPrepareProgressDisplay = ini_Culture.IniReadValue("frmZalroVel", "strPrepareProgress3", "Scanning Open File.. Please Wait...");
                        }
                        else
                        {
                            strPrepareProgressDisplay = "Scanning Open File.. Please Wait...";
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A culture failure is only logged. The display text keeps its previous value,
                    // and the scan continues.
                    clsLog.WriteLog("(BCVssOpenFilesProcess64() - Culture_Settings: " + ex.Message, 0, 0);
                }


                if (mcPrepSet == null)
                {
                    // Creates an empty prep set when none exists, so the flag and counter reads
                    // below do not hit null.
                    mcPrepSet = new cPrepSet();
                }

                Dictionary<string, cFile> colOpenFiles = new Dictionary<string, cFile>();
                iPhase = 1;
                // Fetches the open-file list from the prep set. The dictionary created on the line
                // above is replaced by this result.
                colOpenFiles = mcPrepSet.VSSOpenFilesList();
                long lngOpenFilesCount = colOpenFiles.Count;
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") clsLog.WriteLog("[Debug Prep] - BCVssOpenFilesProcess64: Phase-1 Count=" + lngOpenFilesCount.ToString(), 0, 2);

                // An empty list skips all VSS work. The method then only resets the progress text
                // at the end.
                if (lngOpenFilesCount > 0)
                {
                    string[] strFileNameList;

                    // Both branches give one slot per open file, because the count is at least 1
                    // here. The array is only filled when a new snapshot is started.
                    if (lngOpenFilesCount > 1)
                    {
                        strFileNameList = new string[lngOpenFilesCount];
                    }
                    else
                    {
                        strFileNameList = new string[1];
                    }
                    iPhase = 2;
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") clsLog.WriteLog("[Debug Prep] - BCVssOpenFilesProcess64: Phase-2 mcPrepSet.VssRequiredFileCount=" + mcPrepSet.VssRequiredFileCount.ToString(), 0, 2);
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") clsLog.WriteLog("[Debug Prep] - BCVssOpenFilesProcess64: Phase-2 Count=" + lngOpenFilesCount.ToString(), 0, 2);
                    // VSS work also needs a nonzero VssRequiredFileCount. When that count is zero,
                    // the open files are left untouched.
                    if (mcPrepSet.VssRequiredFileCount > 0 && lngOpenFilesCount > 0)
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") clsLog.WriteLog("[Debug Prep] - BCVssOpenFilesProcess64: Phase-2 mcPrepSet.VssOpenFileBackupStarted=" + mcPrepSet.VssOpenFileBackupStarted.ToString(), 0, 2);
                        // The snapshot was started by an earlier call. This branch only checks its
                        // state, and it does nothing if vssLib64 is null.
                        if (mcPrepSet.VssOpenFileBackupStarted) //Backup Started
                        {
                            iPhase = 3;
                            // Backup Started
                            if ((vssLib64 != null))
                            {
                                iPhase = 31;
                                // Verify backup finished or running?
                                bool bRunning = vssLib64.isBackupRunning;
                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") clsLog.WriteLog("BCVssOpenFilesProcess64: bRunning = " + bRunning.ToString(), 0, 2);
                                if (bRunning)
                                {
                                    // While the snapshot runs, the call returns without touching
                                    // any file, unless a cancel was requested.
                                    iPhase = 4;
                                    // VSS Backup is running
                                    if (bCanceled)
                                    {
                                        // canceled so kill backup
                                        vssLib64.CancelBackup();
                                        // Cancelling marks the snapshot finished and counts every
                                        // required file as a copy error. Later calls therefore see
                                        // the run as done with all files failed.
                                        mcPrepSet.VssOpenFileBackupFinished = true;
                                        mcPrepSet.VssFileCopyErrorCount = mcPrepSet.VssRequiredFileCount;
                                    }
                                }
                                else
                                {
                                    // The snapshot is no longer running, so its result decides
                                    // which branch handles the file list.
                                    iPhase = 5;
                                    if ((vssLib64.BackupSuccess == false))
                                    {
                                        // Even after a failed snapshot, every file is still
                                        // classified one by one. Items whose error number is not
                                        // 528 are still queued in arrVssCompItems.
                                        iPhase = 51;
                                        mcPrepSet.VssOpenFileBackupFinished = true;
                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") clsLog.WriteLog("VSS Open Files backup failed. Error: " + vssLib64.GetSessionError() + " in BCVssOpenFilesProcess", 0, 2);
                                        // The update is applied from colOpenFiles, and the loop
                                        // below then reads mcPrepSet.mColOpenFiles, not the local
                                        // dictionary.
                                        mcPrepSet.UpdateVssOpenFileList(colOpenFiles);

                                        foreach (var cFileItem in mcPrepSet.mColOpenFiles)
                                        {
                                            cFile errItem = cFileItem.Value;

                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            {
                                                clsLog.WriteLog("After Update VSS - : OriginalName = " + errItem.OriginalName.ToString(), 0, 2);
                                                clsLog.WriteLog("After Update VSS - : VssOriginalFilename = " + errItem.VssOriginalFilename.ToString(), 0, 2);
                                                clsLog.WriteLog("After Update VSS - : VssBackupFile = " + errItem.VssBackupFile.ToString(), 0, 2);
                                                clsLog.WriteLog("After Update VSS - : VssBackupFileIndex = " + errItem.VssBackupFileIndex.ToString(), 0, 2);
                                                clsLog.WriteLog("After Update VSS - : VssBackupFinished = " + errItem.VssBackupFinished.ToString(), 0, 2);
                                                clsLog.WriteLog("After Update VSS - : EncryptedName = " + errItem.EncryptedName.ToString(), 0, 2);
                                                clsLog.WriteLog("After Update VSS - : CompressedName = " + errItem.CompressedName.ToString(), 0, 2);
                                                clsLog.WriteLog("After Update VSS - : OriginalSize = " + errItem.OriginalSize.ToString(), 0, 2);
                                                clsLog.WriteLog("After Update VSS - : OriginalSize = " + errItem.OriginalSize.ToString(), 0, 2);
                                                clsLog.WriteLog("After Update VSS - : BackupStatus = " + errItem.BackupStatus.ToString(), 0, 2);
                                                clsLog.WriteLog("After Update VSS - : EncryptMethod = " + errItem.EncryptMethod.ToString(), 0, 2);
                                                clsLog.WriteLog("After Update VSS - : FileCount = " + errItem.FileCount.ToString(), 0, 2);
                                                clsLog.WriteLog("After Update VSS - : PatchType = " + errItem.PatchType.ToString(), 0, 2);
                                                clsLog.WriteLog("After Update VSS - : CompressComplete = " + errItem.CompressComplete.ToString(), 0, 2);
                                                clsLog.WriteLog("After Update VSS - : SubFolder = " + errItem.SubFolder.ToString(), 0, 2);
                                            }
                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") clsLog.WriteLog("After Update VSS - : ErrorNumber Test", 0, 2);
                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") clsLog.WriteLog("After Update VSS - : ErrorNumber = " + errItem.ErrorNumber.ToString(), 0, 2);

                                            // Error 528 marks a file the snapshot could not copy.
                                            // It is counted in vssError and dropped from the
                                            // prepare run.
                                            if (errItem.ErrorNumber == 528)
                                            {
                                                vssError++;
                                                System.Data.DataTable objDataTable2 = new System.Data.DataTable();
                                                objDataTable2 = null;

                                                string sSql;
                                                // Uses the same audit lookup as EncError, with
                                                // quotes doubled. Only files with no audit row get
                                                // the exception record, the counter increments and
                                                // the skipped bytes.
                                                sSql = "SELECT * FROM [BackupAuditLog] WHERE [SetNameID] = " + SetID + " And FileName='" + errItem.OriginalName.Replace("'", "''") + "'  ORDER BY [ID]";
                                                objDataTable2 = getDataforBatch_OLDB(sSql, "BackupAuditLog", _ConnString_MainDB);
                                                if (objDataTable2 == null || objDataTable2.Rows.Count <= 0)
                                                {
                                                    lngExpCount = lngExpCount + 1;

                                                    clsLog.WriteLog("WARN: " + errItem.ErrorString.ToString() + " for File: " + errItem.OriginalName.ToString(), 0, 1);
                                                    WriteException(SetID, Extension.ToString(), errItem.OriginalName.ToString(), errItem.OriginalName.ToString(), errItem.ErrorString.ToString(), 528);
                                                    clsLog.WriteLog("Vss-Failed [Filename][" + vssError.ToString() + "] = " + errItem.OriginalName.ToString(), 0, 9);

                                                    if (mcPrepSet != null)
                                                    {
                                                        mcPrepSet.IncrementFilesNotPrepared();
                                                    }

                                                    mlngFilesNotPrepared += 1;

                                                    // The size goes through ToString and
                                                    // Convert.ToInt64. A value that is not numeric
                                                    // throws, and the outer catch then ends the loop for
                                                    // all remaining files.
                                                    lngSkippedBytes += Convert.ToInt64(errItem.OriginalSize.ToString());
                                                }

                                                try
                                                {
                                                    // The table may be null when the query failed.
                                                    // Wrapping the call keeps the loop going.
                                                    objDataTable2.Dispose();
                                                }
                                                catch (Exception) { }

                                                // This log line and the temp catalog removal below
                                                // run for every 528 file, whether or not an audit
                                                // row existed.
                                                clsLog.WriteLog("File not prepared-[VSS64-1] [Filename] = [" + mlngFilesNotPrepared.ToString() + "] " + errItem.OriginalName.ToString(), 0, 4);

                                                clsLog.WriteLog("File not prepared-RemoveCatalogTempEntry = [SetID :" + SetID.ToString() + "] ", 3, 2);
                                                clsLog.WriteLog("File not prepared-RemoveCatalogTempEntry = [sSubFolderforCompress :" + sSubFolderforCompress.ToString() + "] ", 3, 2);
                                                clsLog.WriteLog("File not prepared-RemoveCatalogTempEntry = [errItem.OriginalName. :" + errItem.OriginalName.ToString() + "] ", 3, 2);
                                                clsLog.WriteLog("File not prepared-RemoveCatalogTempEntry = [sActiveTempDBConnString :<hidden>] ", 3, 2);
                                                // Removes the file's entry from the temporary
                                                // catalog database named by sActiveTempDBConnString,
                                                // so the failed file is not processed further.
                                                RemoveCatalogTempEntry(SetID, sSubFolderforCompress, errItem.OriginalName.ToString(), sActiveTempDBConnString);
                                            }
                                            else
                                            {
                                                // Any error number other than 528 counts as a
                                                // success. The file object is queued in
                                                // arrVssCompItems for the compression step.
                                                vssSuccess++;
                                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") clsLog.WriteLog("Vss-Success [Filename][" + vssSuccess.ToString() + "] = " + errItem.OriginalName.ToString(), 0, 8);
                                                arrVssCompItems.Add(errItem);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // The snapshot succeeded. The file list is processed the
                                        // same way as in the failure branch, except that the
                                        // worker count is first forced to one.
                                        iPhase = 6;
                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") clsLog.WriteLog("[Open File] VSS Snapshot Backup Finished.", 0, 2);
                                        // Sets numThreads to one once the snapshot has finished.
                                        numThreads = 1;
                                        mcPrepSet.VssOpenFileBackupFinished = true;
                                        mcPrepSet.UpdateVssOpenFileList(colOpenFiles);

                                        foreach (var cFileItem in mcPrepSet.mColOpenFiles)
                                        {
                                            cFile errItem = cFileItem.Value;

                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            {
                                                clsLog.WriteLog("After Update VSS - : OriginalName = " + errItem.OriginalName.ToString(), 0, 2);
                                                clsLog.WriteLog("After Update VSS - : VssOriginalFilename = " + errItem.VssOriginalFilename.ToString(), 0, 2);
                                                clsLog.WriteLog("After Update VSS - : VssBackupFile = " + errItem.VssBackupFile.ToString(), 0, 2);
                                                clsLog.WriteLog("After Update VSS - : VssBackupFileIndex = " + errItem.VssBackupFileIndex.ToString(), 0, 2);
                                                clsLog.WriteLog("After Update VSS - : VssBackupFinished = " + errItem.VssBackupFinished.ToString(), 0, 2);
                                                clsLog.WriteLog("After Update VSS - : EncryptedName = " + errItem.EncryptedName.ToString(), 0, 2);
                                                clsLog.WriteLog("After Update VSS - : CompressedName = " + errItem.CompressedName.ToString(), 0, 2);
                                                clsLog.WriteLog("After Update VSS - : OriginalSize = " + errItem.OriginalSize.ToString(), 0, 2);
                                                clsLog.WriteLog("After Update VSS - : OriginalSize = " + errItem.OriginalSize.ToString(), 0, 2);
                                                clsLog.WriteLog("After Update VSS - : BackupStatus = " + errItem.BackupStatus.ToString(), 0, 2);
                                                clsLog.WriteLog("After Update VSS - : EncryptMethod = " + errItem.EncryptMethod.ToString(), 0, 2);
                                                clsLog.WriteLog("After Update VSS - : FileCount = " + errItem.FileCount.ToString(), 0, 2);
                                                clsLog.WriteLog("After Update VSS - : PatchType = " + errItem.PatchType.ToString(), 0, 2);
                                                clsLog.WriteLog("After Update VSS - : CompressComplete = " + errItem.CompressComplete.ToString(), 0, 2);
                                                clsLog.WriteLog("After Update VSS - : SubFolder = " + errItem.SubFolder.ToString(), 0, 2);
                                            }
                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") clsLog.WriteLog("After Update VSS - : errItem.ErrorNumber = " + errItem.ErrorNumber.ToString(), 0, 2);
                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") clsLog.WriteLog("After Update VSS - : errItem.OriginalName = " + errItem.OriginalName.ToString(), 0, 2);
                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") clsLog.WriteLog("After Update VSS - : errItem.CompressedName = " + errItem.CompressedName.ToString(), 0, 2);
                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") clsLog.WriteLog("After Update VSS - : errItem.ModDate = " + errItem.ModDate.ToString(), 0, 2);
                                            // This is the same classification as in the failure
                                            // branch. Only the log tag VSS64-2 differs, which
                                            // shows which branch handled the file.
                                            if (errItem.ErrorNumber == 528)
                                            {
                                                vssError++;
                                                System.Data.DataTable objDataTable2 = new System.Data.DataTable();
                                                objDataTable2 = null;

                                                string sSql;
                                                sSql = "SELECT * FROM [BackupAuditLog] WHERE [SetNameID] = " + SetID + " And FileName='" + errItem.OriginalName.Replace("'", "''") + "'  ORDER BY [ID]";
                                                objDataTable2 = getDataforBatch_OLDB(sSql, "BackupAuditLog", _ConnString_MainDB);
                                                if (objDataTable2 == null || objDataTable2.Rows.Count <= 0)
                                                {
                                                    lngExpCount = lngExpCount + 1;

                                                    clsLog.WriteLog("WARN: " + errItem.ErrorString.ToString() + " for File: " + errItem.OriginalName.ToString(), 0, 1);
                                                    WriteException(SetID, Extension.ToString(), errItem.OriginalName.ToString(), errItem.OriginalName.ToString(), errItem.ErrorString.ToString(), 528);
                                                    clsLog.WriteLog("Vss-Failed [Filename][" + vssError.ToString() + "] = " + errItem.OriginalName.ToString(), 0, 9);

                                                    if (mcPrepSet != null)
                                                    {
                                                        mcPrepSet.IncrementFilesNotPrepared();
                                                    }

                                                    mlngFilesNotPrepared += 1;

                                                    lngSkippedBytes += Convert.ToInt64(errItem.OriginalSize.ToString());
                                                }

                                                try
                                                {
                                                    objDataTable2.Dispose();
                                                }
                                                catch (Exception) { }

                                                clsLog.WriteLog("File not prepared-[VSS64-2] [Filename] = [" + mlngFilesNotPrepared.ToString() + "] " + errItem.OriginalName.ToString(), 0, 4);

                                                clsLog.WriteLog("File not prepared-RemoveCatalogTempEntry = [SetID :" + SetID.ToString() + "] ", 3, 2);
                                                clsLog.WriteLog("File not prepared-RemoveCatalogTempEntry = [sSubFolderforCompress :" + sSubFolderforCompress.ToString() + "] ", 3, 2);
                                                clsLog.WriteLog("File not prepared-RemoveCatalogTempEntry = [errItem.OriginalName. :" + errItem.OriginalName.ToString() + "] ", 3, 2);
                                                clsLog.WriteLog("File not prepared-RemoveCatalogTempEntry = [sActiveTempDBConnString :<hidden>] ", 3, 2);
                                                RemoveCatalogTempEntry(SetID, sSubFolderforCompress, errItem.OriginalName.ToString(), sActiveTempDBConnString);
                                            }
                                            else
                                            {
                                                vssSuccess++;
                                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") clsLog.WriteLog("Vss-Success [Filename][" + vssSuccess.ToString() + "] = " + errItem.OriginalName.ToString(), 0, 8);
                                                arrVssCompItems.Add(errItem);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Clears the items queued by any earlier snapshot before a new one
                            // starts, so arrVssCompItems only ever holds results from the current
                            // run.
                            arrVssCompItems = new ArrayList();
                            //Backup Not Started
                            iPhase = 7;

                            if ((vssLib64 == null))
                            {
                                // Creates the VSS client on first use. The same instance is kept
                                // for the polling calls that follow.
                                vssLib64 = new RemoteExchClient.VssClient();
                            }
                            // A cancel seen before the start marks the snapshot finished, with
                            // every file counted as an error. The start block below is then
                            // skipped because bCanceled is still set.
                            iPhase = 8;
                            //Check Cancel request
                            if (bCanceled)
                            {
                                 // canceled so kill backup
                                vssLib64.CancelBackup();
                                mcPrepSet.VssOpenFileBackupFinished = true;
                                mcPrepSet.VssFileCopyErrorCount = mcPrepSet.VssRequiredFileCount;
                            }

                            // The temp folder path gets a trailing separator from AppendBS. The
                            // same path is passed twice to the backup call.
                            string strSysPath = AppendBS(VssTempFolder);
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") clsLog.WriteLog("[DEBUG] BCVssOpenFilesProcess64 - strSysPath= " + strSysPath.ToString(), 0, 2);

                            // Makes sure the snapshot output folder exists before the backup
                            // writes to it.
                            if (!System.IO.Directory.Exists(strSysPath))
                                System.IO.Directory.CreateDirectory(strSysPath);

                            iPhase = 9;

                            int iCounter = 1;
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") clsLog.WriteLog("[DEBUG] BCVssOpenFilesProcess64 - bOpenFilesBackupInProgress= " + bOpenFilesBackupInProgress.ToString(), 0, 2);
                            // The flag is set false just before it is tested, so whether the
                            // snapshot starts depends only on bCanceled.
                            bOpenFilesBackupInProgress = false;
                            if (!bOpenFilesBackupInProgress && !bCanceled)
                            {
                                // Copies each open file's original name into the array. iCounter
                                // starts at 1 and is used for the log numbering, so with three
                                // files the slots are 0, 1 and 2, logged as 1, 2 and 3.
                                foreach (var cFileItem in colOpenFiles)
                                {
                                    cFile errItem = cFileItem.Value;
                                    strFileNameList[iCounter - 1] = errItem.OriginalName;
                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") clsLog.WriteLog("[Open File] File added for VSS Snapshot backup - " + Convert.ToString(iCounter) + " - " + errItem.OriginalName, 0, 2);

                                    clsLog.WriteLog("[Open File] File added for VSS Snapshot backup - " + Convert.ToString(iCounter) + "-" + errItem.OriginalName, 1, 1);
                                    iCounter++;
                                }

                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") clsLog.WriteLog("[Open File] Starting VSS Snapshot backup.", 0, 2);
                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") clsLog.WriteLog("[Open File] VSS Snapshot backup [strSysPath] = " + strSysPath.ToString(), 0, 2);
                                clsLog.WriteLog("[Open File] Starting VSS Snapshot Backup.", 1, 1);

                                bOpenFilesBackupInProgress = true;
                                // Starts a "Full" snapshot backup of the listed files, writing
                                // into strSysPath.
                                vssLib64.PerformVSSVolumeBackup(strSysPath, "Full", strSysPath, strFileNameList, "");

                                // Set only after the start call returns. If that call throws, the
                                // flag stays false, the catch reports phase 9, and the next call
                                // tries to start again.
                                mcPrepSet.VssOpenFileBackupStarted = true;

                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") clsLog.WriteLog("[Open File] VSS Snapshot backup-Test1", 0, 2);
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Every failure in the method ends here with its phase number. Nothing is
                // rethrown, so the progress text is still cleared below.
                clsLog.WriteLog("(BCVssOpenFilesProcess64() - exception: " + ex.Message + " in Phase " + Convert.ToString(iPhase), 0, 1);
            }

            // Clears the progress text on every path once the step is done.
            strPrepareProgress = "";
        }
    }
}
