/*
 * Prepares one batch of backup items from arrCompItems for transfer, then runs the open-files
 * (VSS) stage when files still wait for it. Destination drive roots are checked first, and a
 * missing root cancels the run through sBackupProgressStatus. Under lockthis, encrypt methods 9
 * and 10 with Multiprocessor run a parallel worker, and method 1 with Multiprocessor runs a
 * parallel copy worker. Each parallel run is followed by a pass over the shared processed-file and
 * exception lists that moves catalog rows into the primary catalog and raises the prepared
 * counters. Any other case dispatches items one by one on each item's own EncryptMethod, and the
 * VSS items use the same dispatch afterwards.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using rbCompress;
using System.Security;


namespace ScanLibrary
{
    public partial class ScanEngine
    {
        /// <summary>
        /// Returns true when the outer try completes and false when an exception escapes it.
        /// Failures inside the per-item loops are logged and swallowed there, so true does not mean
        /// that every file was prepared. strNpLog gates the debug output. Prep, PrepP and True turn
        /// on the detailed preparation lines. DB, DB-PrepComp and DB-Prep turn on the timing lines
        /// around the locked section. All state is read from and written to shared engine fields;
        /// the method takes no arguments.
        /// </summary>
        private bool BCCompress_New()
        {
            #region "BCCompress_New()"

            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug-Prep] - BCCompress_New: Begin", 0, 2);
            }

            // sOG and sOD are never reassigned in this method. They only feed the two file-ID
            // columns, both in the catalog UPDATE statements and in the in-memory catalog row
            // below.
            string sOG = "";
            string sOD = "";
            // isVSSProcess is cleared here and set to true only inside the 64-bit VSS item loop
            // further down. Code that reads it during the earlier stages of this call therefore
            // sees false.
            isVSSProcess = false;

            // The VSS item list is dropped at the start so a list left by an earlier call is not
            // replayed. The VSS loops near the end read arrVssCompItems only after the open-files
            // calls that precede them.
            if (arrVssCompItems != null)
            {
                arrVssCompItems = null;
            }

            bool _rslt = false;
            // One index j is shared by every loop in the method: both exception passes, both
            // catalog passes, the sequential dispatch and the two VSS loops. Each loop resets j in
            // its own for header. The sequential loop also changes j inside its body to repeat an
            // item or to stop.
            int j;

            try
            {
                // mcPrepSet is created on first use because later steps, the debug lines after
                // each prepared file and the whole VSS stage, read its counters without a null
                // check. Once it is set, the same object is reused on later calls.
                if (mcPrepSet == null)
                {
                    mcPrepSet = new cPrepSet();
                }

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug-Prep] - BCCompress_New: arrCompItems.Count --> " + arrCompItems.Count.ToString(), 0, 2);
                }

                // The drive checks, the locked preparation section and the timing log run only
                // when the batch has items. With an empty arrCompItems the method goes straight to
                // the VSS stage and the final Multiprocessor block, and it still returns true if
                // nothing throws.
                if (arrCompItems.Count > 0)
                {

                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug Prep] - BCCompress_New: lockthis --> " + lockthis.ToString(), 0, 2);
                        clsLog.WriteLog("[Debug Prep] - BCCompress_New: arrCompItems.Count --> " + arrCompItems.Count.ToString(), 0, 2);
                    }

                    //Get the drive info to verify the destination is Ready
                    getDestinationPath();

                    // With more than one destination, each enabled destination is checked and none
                    // of them cancels on its own. Only driveCheckFailed decides at the end: any
                    // missing drive sets it, and a later reachable drive does not clear it.
                    if (DestCount > 1 && !bIsServerTrans)
                    {
                        // driveCheckFailed is a field, and it is reset only here, in the
                        // multi-destination case. With one destination, or with a server transfer,
                        // this block is skipped, and the test after it reads whatever value the
                        // field already holds. In that case the single-destination check is done
                        // before each item in the sequential branch instead.
                        driveCheckFailed = false;
                        if (bIsLocalTrans == true)
                        {
                            // Only the root of the path is tested, not the folder itself. Example:
                            // a LocalPath of E:\Backup gives the root E:\, so a missing Backup
                            // folder on a present E: drive passes this check. Only an unmounted or
                            // unreachable drive fails it.
                            string drive = Path.GetPathRoot(AppendBS(LocalPath));
                            if (Directory.Exists(drive) == false)
                            {
                                driveCheckFailed = true;
                                clsLog.WriteLog("WARN: Destination drive [" + drive + "] for LocalMirror Path not found or inaccessible ", 0, 1);
                            }
                            else
                            {
                                driveCheckFailed = false;
                            }
                        }
                        if (bIsCloudTrans == true)
                        {
                            string drive = Path.GetPathRoot(AppendBS(CloudPath));
                            if (Directory.Exists(drive) == false)
                            {
                                clsLog.WriteLog("WARN: Destination drive [" + drive + "] for CloudService Path not found or inaccessible ", 0, 1);
                                driveCheckFailed = true;
                            }
                            else
                            {
                                // A failure recorded for an earlier destination is kept.
                            }
                        }
                        // The copy-to-disk destination is checked through TempPathLocation_C2D,
                        // its temporary location path. Like the cloud check, it can only set the
                        // failure flag, never clear it.
                        if (bIsC2DTrans == true)
                        {
                            string drive = Path.GetPathRoot(AppendBS(TempPathLocation_C2D));
                            if (Directory.Exists(drive) == false)
                            {
                                clsLog.WriteLog("WARN: Destination drive [" + drive + "] for Copy-to-Disk Path not found or inaccessible ", 0, 1);
                                driveCheckFailed = true;
                            }
                            else
                            {
                                // A failure recorded for an earlier destination is kept.
                            }
                        }
                    }
                    // The drive result becomes a cancellation before the lock is taken. Example
                    // with local and cloud both enabled: a missing local root E:\ sets the flag,
                    // and a present cloud root F:\ leaves it set, so bIsDriveMissing becomes true
                    // and the status becomes Cancel. The sequential loop and the VSS stage test
                    // this status. The two parallel branches do not look at it before starting
                    // their workers.
                    if (driveCheckFailed == true)
                    {
                        bIsDriveMissing = true;
                        sBackupProgressStatus = "Cancel";
                    }

                    // swPrepDB is started here and stopped only after the lock is released, so the
                    // logged time includes any wait for lockthis. Stopwatch.Start resumes a
                    // stopped watch without clearing it, so the elapsed value adds up over calls
                    // unless the watch is reset elsewhere.
                    if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
                    {
                        clsLog.WriteLog("Calling BCCompress_New() => Begin.", 0, 1);
                        clsLog.WriteLog("BCCompress_New: intEncryptMethod --> " + intEncryptMethod, 0, 1);
                        clsLog.WriteLog("BCCompress_New: Multiprocessor --> " + Multiprocessor, 0, 1);
                        swPrepDB.Start();

                    }

                    // Everything from here to the end of the lock holds lockthis, including both
                    // parallel runs and their catalog passes, so other code that locks the same
                    // object waits for the whole batch. Parallel.ForEach keeps this thread inside
                    // the lock until all iterations finish. Worker code running on a pool thread
                    // must therefore not wait on lockthis, because this thread holds it until the
                    // loop ends.
                    lock (lockthis)
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug-Prep] - BCCompress_New: intEncryptMethod --> " + intEncryptMethod, 0, 2);
                            clsLog.WriteLog("[Debug-Prep] - BCCompress_New: Multiprocessor --> " + Multiprocessor, 0, 2);
                        }

                        // The branch is chosen from the batch-wide intEncryptMethod and
                        // Multiprocessor. Methods 9 or 10 with Multiprocessor take the parallel
                        // worker path with exception and catalog passes. Method 1 with
                        // Multiprocessor takes the parallel copy path. Anything else takes the
                        // sequential loop, which dispatches on each item's own EncryptMethod.
                        // Example: intEncryptMethod 10 with Multiprocessor false takes the
                        // sequential loop.
                        if ((intEncryptMethod == 9 || intEncryptMethod == 10) && Multiprocessor == true)
                        {
                            // Both file lists are emptied before the workers start. The catalog
                            // pass after the parallel run treats any name in slstMPProcessedFiles
                            // as a prepared file, so a name left from an earlier batch could match
                            // an item of this one.
                            slstMPProcessedFiles.Clear();
                            slstMPProcessingFiles.Clear();

                            // Fresh exception lists are created instead of cleared ones. Both are
                            // therefore non-null when the two exception passes below read their
                            // Count.
                            aLstException = new ArrayList();
                            aLstVSSzipException = new ArrayList();

                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] - BCCompress_New: arrCompItems.Count --> " + arrCompItems.Count.ToString(), 0, 2);
                            }

                            // IntFileProcess and sMPStatus are shared fields, reset before the
                            // parallel run so every batch starts its workers from the same values.
                            // The worker method takes no argument, so apart from such fields it
                            // has no per-call input.
                            IntFileProcess = -1;
                            sMPStatus = "Ready";
                            //=================================================================
                            Parallel.ForEach(arrCompItems.ToArray(), new ParallelOptions { MaxDegreeOfParallelism = NoofparallelProcess }, sFile =>
                            {
                                // The lambda ignores sFile. The array snapshot of arrCompItems
                                // only decides how many times the worker is called, and
                                // NoofparallelProcess caps how many run at once. Example: 12 items
                                // with NoofparallelProcess 4 give 12 calls, with no more than 4
                                // running together.
                                ParallelProcess_Xceed();
                            });

                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] - BCCompress_New: aLstException.Count --> " + aLstException.Count.ToString(), 0, 2);
                            }

                            // First exception pass. For each entry, the audit log is queried by
                            // set ID and file name. Only when that query returns null or no rows
                            // is the file logged as inaccessible, written through WriteException
                            // and counted as not prepared. The catalog entry is removed for every
                            // entry, whatever the audit result.
                            if (aLstException != null && aLstException.Count > 0)
                            {
                                for (j = 0; j < aLstException.Count; j++)
                                {
                                    cExcpFile Fitem = new cExcpFile();
                                    Fitem = (cExcpFile)aLstException[j];

                                    DataTable objDatatable = new DataTable();
                                    objDatatable = null;
                                    string strFilesQuery = "";
                                    // Single quotes in the file name are doubled so the name stays
                                    // inside the SQL string literal. Example: It's.doc is sent as
                                    // 'It''s.doc'.
                                    strFilesQuery = "SELECT * FROM [BackupAuditLog] WHERE [SetNameID] = " + SetID + @" And FileName='" + Fitem.OriginalName.Replace("'", "''") + @"'  ORDER BY [ID]";

                                    // The audit query runs against the main database connection
                                    // string. The catalog statements further down run on oleDB,
                                    // the temp database connection.
                                    objDatatable = getDataforBatch_OLDB(strFilesQuery, "BackupAuditLog", _ConnString_MainDB);

                                    if (objDatatable == null || objDatatable.Rows.Count <= 0)
                                    {
                                        clsLog.WriteLog("(503) File cannot be accessed. Filename: " + Fitem.OriginalName, 0, 1);

                                        // One inaccessible file raises three counters by one each:
                                        // lngExpCount, the prep set's not-prepared count through
                                        // IncrementFilesNotPrepared, and mlngFilesNotPrepared. The
                                        // VSS stage later adds the prep set's not-prepared count
                                        // into its readiness test.
                                        lngExpCount = lngExpCount + 1;
                                        WriteException(SetID, Extension.ToString(), Fitem.OriginalName.ToString(), Fitem.OriginalName.ToString(), Fitem.EMessage, Fitem.ErrorCode);

                                        if (mcPrepSet != null)
                                        {
                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            {
                                                clsLog.WriteLog("[Debug-Prep] - mcPrepSet.IncrementFilesNotPrepared - 1 ", 0, 2);
                                            }
                                            mcPrepSet.IncrementFilesNotPrepared();
                                        }
                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("[Debug-Prep] - mlngFilesNotPrepared+1 - II", 0, 2);
                                        }
                                        mlngFilesNotPrepared = mlngFilesNotPrepared + 1;
                                    }

                                    // This progress line is written only when Multiprocessor is
                                    // false. The branch was entered with Multiprocessor true, so
                                    // the line appears here only if that field changes while the
                                    // batch runs.
                                    if (Multiprocessor == false) clsLog.WriteLog("File not prepared-[ZipExcep-1] [Filename] = [" + mlngFilesNotPrepared + "] " + Fitem.OriginalName.ToString(), 0, 4);

                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                    {
                                        clsLog.WriteLog("[Debug-Prep] ZipFileException[1]: Invoke RemoveCatalogEntry --> [SetID] " + lngSetID + " [SubFolder] " + sSubFolderforCompress + " [FileName] " + Fitem.OriginalName, 0, 2);
                                    }

                                    clsLog.WriteLog("[Debug-Prep] Invoke RemoveCatalogEntry[1] for SetID " + lngSetID + " [SubFolder] " + sSubFolderforCompress + " [FileName] " + Fitem.OriginalName, 3, 2); //Make entry to LogFile
                                    // The entry is removed by EncryptedName, the stored name,
                                    // while the log lines around it show OriginalName. The
                                    // subfolder passed is sSubFolderforCompress, the shared field,
                                    // not the entry's own SubFolder, which is only logged.
                                    RemoveCatalogEntry_StoreName(lngSetID, sSubFolderforCompress, Fitem.EncryptedName);

                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                    {
                                        clsLog.WriteLog("[Debug-Prep] - BCCompress_New: fitem.OriginalName --> " + Fitem.OriginalName.ToString(), 0, 2);
                                        clsLog.WriteLog("[Debug-Prep] - BCCompress_New: fitem.EncryptedName --> " + Fitem.EncryptedName.ToString(), 0, 2);
                                        clsLog.WriteLog("[Debug-Prep] - BCCompress_New: fitem.EMessage --> " + Fitem.EMessage.ToString(), 0, 2);
                                        clsLog.WriteLog("[Debug-Prep] - BCCompress_New: fitem.ErrorCode --> " + Fitem.ErrorCode.ToString(), 0, 2);
                                        clsLog.WriteLog("[Debug-Prep] - BCCompress_New: fitem.SubFolder --> " + Fitem.SubFolder.ToString(), 0, 2);
                                    }
                                }
                            }

                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] - BCCompress_New: aLstVSSzipException.Count --> " + aLstVSSzipException.Count.ToString(), 0, 2);
                            }
                            // The second pass, for the VSS zip exception list, repeats the steps
                            // of the first. It runs only when bEnableVSS is false, so with VSS
                            // enabled these entries are neither counted nor removed from the
                            // catalog here.
                            if (aLstVSSzipException != null && aLstVSSzipException.Count > 0 && bEnableVSS == false)
                            {
                                for (j = 0; j < aLstVSSzipException.Count; j++)
                                {
                                    cExcpFile Fitem = new cExcpFile();
                                    Fitem = (cExcpFile)aLstVSSzipException[j];

                                    DataTable objDatatable = new DataTable();
                                    objDatatable = null;
                                    string strFilesQuery = "";
                                    strFilesQuery = "SELECT * FROM [BackupAuditLog] WHERE [SetNameID] = " + SetID + @" And FileName='" + Fitem.OriginalName.Replace("'", "''") + @"'  ORDER BY [ID]";

                                    objDatatable = getDataforBatch_OLDB(strFilesQuery, "BackupAuditLog", _ConnString_MainDB);

                                    if (objDatatable == null || objDatatable.Rows.Count <= 0)
                                    {
                                        clsLog.WriteLog("(503) File cannot be accessed. Filename: " + Fitem.OriginalName, 0, 1);

                                        lngExpCount = lngExpCount + 1;
                                        WriteException(SetID, Extension.ToString(), Fitem.OriginalName.ToString(), Fitem.OriginalName.ToString(), Fitem.EMessage, Fitem.ErrorCode);

                                        if (mcPrepSet != null)
                                        {
                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            {
                                                clsLog.WriteLog("[Debug-Prep] - mcPrepSet.IncrementFilesNotPrepared - 1 ", 0, 2);
                                            }
                                            mcPrepSet.IncrementFilesNotPrepared();
                                        }
                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("[Debug-Prep] - mlngFilesNotPrepared+1 - II", 0, 2);
                                        }
                                        mlngFilesNotPrepared = mlngFilesNotPrepared + 1;
                                    }

                                    // The text and tag match the first pass, so a log line does
                                    // not show which of the two lists its entry came from. The
                                    // line is also gated on Multiprocessor in the same way.
                                    if (Multiprocessor == false) clsLog.WriteLog("File not prepared-[ZipExcep-1] [Filename] = [" + mlngFilesNotPrepared + "] " + Fitem.OriginalName.ToString(), 0, 4);

                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                    {
                                        clsLog.WriteLog("[Debug-Prep] ZipFileException[1]: Invoke RemoveCatalogEntry --> [SetID] " + lngSetID + " [SubFolder] " + sSubFolderforCompress + " [FileName] " + Fitem.OriginalName, 0, 2);
                                    }

                                    clsLog.WriteLog("[Debug-Prep] Invoke RemoveCatalogEntry[1] for SetID " + lngSetID + " [SubFolder] " + sSubFolderforCompress + " [FileName] " + Fitem.OriginalName, 3, 2); //Make entry to LogFile
                                    RemoveCatalogEntry_StoreName(lngSetID, sSubFolderforCompress, Fitem.EncryptedName);

                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                    {
                                        clsLog.WriteLog("[Debug-Prep] - BCCompress_New: fitem.OriginalName --> " + Fitem.OriginalName.ToString(), 0, 2);
                                        clsLog.WriteLog("[Debug-Prep] - BCCompress_New: fitem.EncryptedName --> " + Fitem.EncryptedName.ToString(), 0, 2);
                                        clsLog.WriteLog("[Debug-Prep] - BCCompress_New: fitem.EMessage --> " + Fitem.EMessage.ToString(), 0, 2);
                                        clsLog.WriteLog("[Debug-Prep] - BCCompress_New: fitem.ErrorCode --> " + Fitem.ErrorCode.ToString(), 0, 2);
                                        clsLog.WriteLog("[Debug-Prep] - BCCompress_New: fitem.SubFolder --> " + Fitem.SubFolder.ToString(), 0, 2);
                                    }
                                }
                            }

                            // Catalog pass over the batch. Each item is looked up among the
                            // processed paths, and only matched items get their catalog row moved
                            // and their counters raised. An unmatched item lowers
                            // mlngFilesSelected by one instead. Example: with mlngFilesSelected at
                            // 10 and 8 items matched, 8 files are counted as prepared and
                            // mlngFilesSelected ends at 8.
                            for (j = 0; j < arrCompItems.Count; j++)
                            {
                                cFile CompItem = new cFile();
                                CompItem = (cFile)arrCompItems[j];


                                bool plugfileupdate = false;
                                int procFilecnt = 0;
                                string sPrepFile = "";
                                for (int k = 0; k < slstMPProcessedFiles.Count; k++)
                                {
                                    // The item's CompressedName is compared, ignoring case, with
                                    // the file-name part of each processed path, and the search
                                    // stops at the first hit. Example: CompressedName Report.ZIP
                                    // matches D:\Dest\Sub\report.zip. An item that matches no
                                    // entry leaves procFilecnt at 0.
                                    if (CompItem.CompressedName.ToString().ToLower() == FileNameOnly(slstMPProcessedFiles[k].ToString().ToLower()))
                                    {
                                        // Slashes are stripped from the subfolder text before it
                                        // is used as a path segment. Example: /Sub1/ becomes Sub1.
                                        string strsubfolder = sSubFolderforCompress.Replace("/", "");
                                        // For method 9, the prepared file is looked for under the
                                        // compression-only destination root, then the subfolder,
                                        // then the file name; the directory of the processed path
                                        // is ignored. For method 10, the path is rebuilt from the
                                        // processed path itself. Example: D:\Dest\Sub1\a.zip with
                                        // subfolder Sub1 loses a.zip to give D:\Dest\Sub1\, then
                                        // loses Sub1 to give D:\Dest\\. The doubled backslash
                                        // collapses to D:\Dest\, and the subfolder and file name
                                        // are then appended back.
                                        if (intEncryptMethod == 9)
                                        {
                                            sPrepFile = AppendBS(getDestinationPathOnlyCompression("")) + AppendBS(strsubfolder) + FileNameOnly(slstMPProcessedFiles[k].ToString().ToString());
                                        }
                                        else
                                        {
                                            sPrepFile = slstMPProcessedFiles[k].ToString();
                                            sPrepFile = sPrepFile.Replace(FileNameOnly(slstMPProcessedFiles[k].ToString()), "");

                                            sPrepFile = sPrepFile.Replace(strsubfolder, "");
                                            //removing redundant backslash 
                                            sPrepFile = sPrepFile.Replace("\\\\", "\\");

                                            sPrepFile = AppendBS(sPrepFile) + AppendBS(strsubfolder) + FileNameOnly(slstMPProcessedFiles[k].ToString().ToString());
                                        }
                                        procFilecnt = procFilecnt + 1;
                                        break;
                                    }
                                }
                                // For a matched item, the size of the prepared file found above
                                // becomes PrepSize. The size stays 0 when the file is missing or
                                // its length cannot be read, and a read error is only logged.
                                if (procFilecnt > 0)
                                {
                                    double xxfileslen = 0;
                                    try
                                    {
                                        if (File.Exists(sPrepFile.ToString()))
                                        {
                                            xxfileslen = new FileInfo(sPrepFile.ToString()).Length;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        clsLog.WriteLog("[Debug-Prep] - BCCompress_New: ex --> " + ex.Message.ToString(), 0, 2);
                                    }


                                    // Any exception from here to the end of this block reaches an
                                    // empty catch. That skips the remaining steps for this item,
                                    // including its counters, and the loop moves on to the next
                                    // item.
                                    try
                                    {
                                        string strCopyName = string.Empty;
                                        strCopyName = FileNameOnly(CompItem.EncryptedName.ToString());
                                        string SQL = "";
                                        DataTable objNewdt = new DataTable();

                                        // The pending catalog row is loaded only for a non-server
                                        // transfer. It is the row of this set and the shared
                                        // subfolder whose StoreName equals the file name of
                                        // EncryptedName and whose ProcessStage is 0 or 1. Catalog
                                        // is used when IsOneLocation is true and Catalog_Temp
                                        // otherwise, and the same table choice holds for the
                                        // UPDATE and DELETE built below.
                                        if (!bIsServerTrans)
                                        {
                                            if (IsOneLocation == true)
                                            {
                                                SQL = @"Select * from [Catalog] Where SetNameID=" + lngSetID + " And " + "SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And (ProcessStage='0' OR ProcessStage='1') And " + "StoreName='" + strCopyName.Replace("'", "''") + @"'";
                                            }
                                            else
                                            {
                                                SQL = @"Select * from [Catalog_Temp] Where SetNameID=" + lngSetID + " And " + "SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And (ProcessStage='0' OR ProcessStage='1') And " + "StoreName='" + strCopyName.Replace("'", "''") + @"'";
                                            }

                                            // SQL is emptied once the row is fetched. For a server
                                            // transfer, objNewdt stays the empty table created
                                            // above.
                                            objNewdt = GetCatalogTempforInsert(SQL);
                                            SQL = "";
                                        }
                                        // The finally block after the statement closes and
                                        // disposes oleDB for each matched item. Every following
                                        // item therefore passes this check again, and
                                        // Initiate_TempDB_Connection runs once per item.
                                        if (oleDB.State != ConnectionState.Open)
                                        {
                                            Initiate_TempDB_Connection();
                                        }


                                        OleDbCommand oleDBcmd = new OleDbCommand();
                                        OleDbCommand ocmd = new OleDbCommand();

                                        // There are two UPDATE variants. A non-server transfer
                                        // marks the row Status 2 with ProcessStage 4, and a server
                                        // transfer marks it Status 1 with ProcessStage 2. For a
                                        // non-server transfer this text is replaced by the DELETE
                                        // built further down before anything runs. The UPDATE
                                        // therefore reaches the database only for server
                                        // transfers, and the non-server values go into the
                                        // in-memory row instead.
                                        if (!bIsServerTrans)
                                        {
                                            if (IsOneLocation == true)
                                            {
                                                SQL = @"Update [Catalog] Set GoogleDriveFileID = '" + sOG.Replace("'", "''") + @"',OneDriveFileID='" + sOD.Replace("'", "''") + @"', " + "PrepSize=" + xxfileslen + ",PrepResult=0,EncryptMethod=" + intEncryptMethod + ",TrfResult=0,Status=2,ProcessStage='4' " + "Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And (ProcessStage='0' OR ProcessStage='1') And StoreName='" + strCopyName.Replace("'", "''") + "'";
                                            }
                                            else
                                            {
                                                SQL = @"Update [Catalog_Temp] Set GoogleDriveFileID = '" + sOG.Replace("'", "''") + @"',OneDriveFileID='" + sOD.Replace("'", "''") + @"', " + "PrepSize=" + xxfileslen + ",PrepResult=0,EncryptMethod=" + intEncryptMethod + ",TrfResult=0,Status=2,ProcessStage='4' " + "Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And (ProcessStage='0' OR ProcessStage='1') And StoreName='" + strCopyName.Replace("'", "''") + "'";
                                            }
                                        }
                                        else
                                        {
                                            if (IsOneLocation == true)
                                            {
                                                SQL = "Update [Catalog] Set GoogleDriveFileID = '" + sOG.Replace("'", "''") + @"',OneDriveFileID='" + sOD.Replace("'", "''") + @"', " + "PrepSize=" + xxfileslen + ",PrepResult=0,EncryptMethod=" + intEncryptMethod + ",TrfResult=0,Status=1,ProcessStage='2' " + "Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And (ProcessStage='0' OR ProcessStage='1') And StoreName='" + strCopyName.Replace("'", "''") + "'";
                                            }
                                            else
                                            {
                                                SQL = "Update [Catalog_Temp] Set GoogleDriveFileID = '" + sOG.Replace("'", "''") + @"',OneDriveFileID='" + sOD.Replace("'", "''") + @"', " + "PrepSize=" + xxfileslen + ",PrepResult=0,EncryptMethod=" + intEncryptMethod + ",TrfResult=0,Status=1,ProcessStage='2' " + "Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And (ProcessStage='0' OR ProcessStage='1') And StoreName='" + strCopyName.Replace("'", "''") + "'";

                                            }
                                        }


                                        long FileSize = 0;
                                        if (!bIsServerTrans)
                                        {

                                            // For an item with a plugin name, the source file at
                                            // OriginalName is deleted, and any error is swallowed.
                                            // Because of this, the later size read from
                                            // OriginalName fails for such an item and falls back
                                            // to the sizes stored on the item.
                                            if (!String.IsNullOrEmpty(CompItem.PluginName))
                                            {

                                                try
                                                {
                                                    if (File.Exists(CompItem.OriginalName.ToString()))
                                                    {
                                                        File.Delete(CompItem.OriginalName.ToString());
                                                    }
                                                }
                                                catch { }
                                            }

                                            // The fetched row is rewritten in memory to its
                                            // prepared state before it is copied to the primary
                                            // catalog. The copy therefore carries ProcessStage 4,
                                            // Status 2, LongPathID 0, the new PrepSize and the
                                            // batch method rather than the pending values.
                                            if (objNewdt != null && objNewdt.Rows.Count > 0)
                                            {
                                                try
                                                {
                                                    objNewdt.Rows[0]["PrepSize"] = xxfileslen;
                                                    objNewdt.Rows[0]["PrepResult"] = 0;
                                                    objNewdt.Rows[0]["EncryptMethod"] = intEncryptMethod;
                                                    objNewdt.Rows[0]["TrfResult"] = 0;
                                                    objNewdt.Rows[0]["Status"] = 2;
                                                    objNewdt.Rows[0]["LongPathID"] = 0;
                                                    objNewdt.Rows[0]["ProcessStage"] = "4";
                                                    objNewdt.Rows[0]["OneDriveFileID"] = sOD;
                                                    objNewdt.Rows[0]["GoogleDriveFileID"] = sOG;

                                                }
                                                catch (Exception ex)
                                                {
                                                    clsLog.WriteLog("[Debug Prep] - Update Datatable(objNewdt) Ex = " + ex.ToString(), 0, 1);
                                                }
                                            }
                                            else
                                            {
                                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                                {
                                                    clsLog.WriteLog("[Debug Prep] - objNewdt.Rows.Count = 0", 0, 2);
                                                }
                                            }

                                            var bIns = false;
                                            string sFname = "";
                                            string sLongname = "";
                                            long sLPath = 0;
                                            // sFname is the catalog FileName and is later used to
                                            // find the patch row. sLongname starts as the same
                                            // name and is replaced through GetFileName_256 when
                                            // LPathID is above 0; the archive-bit reset uses
                                            // sLongname. Example: LPathID 0 keeps FileName, and
                                            // LPathID 37 takes the name looked up for 37.
                                            sFname = objNewdt.Rows[0]["FileName"].ToString();
                                            sLongname = objNewdt.Rows[0]["FileName"].ToString();
                                            sLPath = Convert.ToInt64(objNewdt.Rows[0]["LPathID"].ToString());
                                            if (sLPath > 0)
                                            {
                                                sLongname = GetFileName_256(sLPath);
                                            }
                                            clsLog.WriteLog("[Debug Prep SPLIT] - [ISMULTIPROCESSOR] " + Multiprocessor.ToString(), 3, 2);
                                            clsLog.WriteLog("[Debug Prep SPLIT] - Bsplit " + xzip.bSplit.ToString(), 3, 2);
                                            clsLog.WriteLog("[Debug Prep SPLIT] - [CatID] Before Insertion  " + xzip.catid.ToString(), 3, 2);
                                            // The split record's catalog ID is captured from xzip
                                            // before the insert. The Split rows for that ID are
                                            // read from the temp database only when xzip.bSplit is
                                            // set; otherwise objExistSplit stays an empty table.
                                            int Splitcount = 0; DataTable objExistSplit = new DataTable(); long xCatID = xzip.catid;
                                            if (xzip.bSplit == true)
                                            {
                                                string sqlSplit = @"Select * From [Split] WHERE [CatID] = " + xzip.catid;
                                                objExistSplit = GetSplitData(xzip.TempDBConnectionString, sqlSplit, "Split");

                                                clsLog.WriteLog("[Debug Prep SPLIT] - QUERY " + objExistSplit.Rows.Count, 3, 2);
                                                clsLog.WriteLog("[Debug Prep SPLIT] - Split Table Count " + objExistSplit.Rows.Count, 3, 2);
                                            }

                                            // When the primary catalog insert first returns false,
                                            // it is tried once more, and bIns is true if either
                                            // try succeeds. An exception from the insert is not
                                            // caught here and ends this item through the per-item
                                            // catch.
                                            if (!InsertPrimaryCatalogforTransBatch(objNewdt, 0))
                                            {
                                                if (InsertPrimaryCatalogforTransBatch(objNewdt, 0))
                                                    bIns = true;
                                            }
                                            else
                                            {

                                                bIns = true;
                                            }
                                            // The single & evaluates both flags, and for bool
                                            // values it gives the same result as &&. Split rows
                                            // are copied only after the catalog insert succeeded,
                                            // so a split record is never copied without its
                                            // catalog row.
                                            if (xzip.bSplit & bIns)
                                            {
                                                try
                                                {
                                                    if (objExistSplit.Rows.Count > 0 && !bIsServerTrans)
                                                    {
                                                        //Insert Into Source
                                                        for (int j1 = 0; j1 < objExistSplit.Rows.Count; j1++)
                                                        {
                                                            // Each Split row is copied by index into the primary
                                                            // store. Successes are counted so the delete below
                                                            // can tell whether the whole set was copied.
                                                            bool isSplitIns = InsertPrimarySplitforTransBatch(objExistSplit, j1);
                                                            if (isSplitIns)
                                                                Splitcount++;
                                                        }

                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    clsLog.WriteLog("[Debug Prep SPLIT] - Exception(InsertPrimarySplitforTransBatch()) " + ex.Message, 0, 2);
                                                }

                                                try
                                                {
                                                    if (objExistSplit.Rows.Count > 0 && !bIsServerTrans)
                                                    {
                                                        // The temp Split rows are deleted only when every
                                                        // row was copied. Example: 3 rows with 2 successful
                                                        // inserts leave all 3 rows in the temp table.
                                                        if (objExistSplit.Rows.Count == Splitcount)
                                                        {
                                                            //Split entries are deleted only after all of them were inserted
                                                            string strQuery = "Delete from [Split] Where [CatID] = " + xCatID;
                                                            Exec_Crudoperation_Tempdb(strQuery);
                                                        }

                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    clsLog.WriteLog("[Debug Prep] - Excep(Delete Temp Split)  " + ex.Message, 0, 2);
                                                }
                                                try
                                                {
                                                    // For non-server transfers, the split working
                                                    // directory is removed together with its contents.
                                                    // If that throws, a second delete without the
                                                    // recursive flag is tried, and a failure of that
                                                    // second delete is logged.
                                                    if (!string.IsNullOrEmpty(czip.SplitTemp))
                                                    {
                                                        if (!bIsServerTrans)
                                                        {
                                                            if (Directory.Exists(czip.SplitTemp))
                                                            {
                                                                Delimon.Win32.IO.Directory.Delete(czip.SplitTemp, true);
                                                                clsLog.WriteLog("Split Directory Deleted SucessFully " + czip.SplitTemp, 0, 2);
                                                            }
                                                        }
                                                    }

                                                }
                                                catch (Exception)
                                                {
                                                    try
                                                    {
                                                        Delimon.Win32.IO.Directory.Delete(czip.SplitTemp);
                                                    }
                                                    catch (Exception ex1) { clsLog.WriteLog("Split Directory Delete  " + ex1.Message, 0, 1); }


                                                }

                                            }
                                            // plugfileupdate is true when the catalog row has a
                                            // non-empty Plugin value. When the column is missing,
                                            // the lookup throws and the flag stays false. The flag
                                            // decides below whether the source file's archive bit
                                            // is reset.
                                            if (objNewdt != null && objNewdt.Rows.Count > 0)
                                            {
                                                try
                                                {
                                                    if (string.IsNullOrEmpty(objNewdt.Rows[0]["Plugin"].ToString()))
                                                    {
                                                        plugfileupdate = false;
                                                    }
                                                    else
                                                    {
                                                        plugfileupdate = true;
                                                    }
                                                }
                                                catch (Exception)
                                                {
                                                    plugfileupdate = false;
                                                }
                                            }

                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            {
                                                clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - bIns = " + bIns, 0, 2);
                                                clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - filename = " + CompItem.OriginalName.ToString(), 0, 2);
                                                clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - sFname = " + sFname.ToString(), 0, 2);
                                            }
                                            // Follow-up work runs only after a successful catalog
                                            // insert. The archive bit of sLongname is reset unless
                                            // the row came from a plugin. When bBitBackup is set,
                                            // the patch record for sFname is then inserted or
                                            // updated.
                                            if (bIns == true)
                                            {

                                                if (plugfileupdate == false)
                                                {
                                                    ResetArchieveBit(sLongname);
                                                }
                                                if (bBitBackup == true)
                                                {
                                                    if (objDTpatch != null && objDTpatch.Rows.Count > 0)
                                                    {
                                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                                        {
                                                            clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - objDTpatch.Rows.Count = " + objDTpatch.Rows.Count, 0, 2);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                                        {
                                                            clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - objDTpatch.Rows.Count = 0", 3, 2);
                                                        }
                                                    }

                                                    string strBaseName = "";
                                                    string strLastBaseName = "";
                                                    int patchCnt = 0;
                                                    int patchStatus = 0;

                                                    try
                                                    {

                                                        // The patch lookup takes the rows of objDTpatch
                                                        // whose FileName equals sFname exactly, with case
                                                        // counting, and the first row supplies base name,
                                                        // last base name, count and status. When no row
                                                        // matches, CopyToDataTable throws because it has no
                                                        // rows to copy; the catch logs this and neither
                                                        // patch call runs. The same happens when objDTpatch
                                                        // is null.
                                                        var Rows = objDTpatch.AsEnumerable().Where(myRow => myRow.Field<string>("FileName") == sFname);

                                                        if (Rows != null)
                                                        {
                                                            var patchdt = Rows.CopyToDataTable();
                                                            if (patchdt != null && patchdt.Rows.Count > 0)
                                                            {
                                                                strBaseName = Convert.ToString(patchdt.Rows[0]["BasePatchName"] ?? "");
                                                                strLastBaseName = Convert.ToString(patchdt.Rows[0]["LastBaseName"] ?? "");
                                                                patchCnt = Convert.ToInt32(patchdt.Rows[0]["PatchCount"] ?? "0");
                                                                patchStatus = Convert.ToInt32(patchdt.Rows[0]["PatchStatus"] ?? "0");

                                                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                                                {
                                                                    clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - BasePatchName = " + strBaseName, 3, 2);
                                                                    clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - LastBaseName = " + strLastBaseName, 3, 2);
                                                                    clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - PatchCount = " + patchCnt, 3, 2);
                                                                    clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - PatchStatus = " + patchStatus, 3, 2);
                                                                }
                                                            }

                                                        }
                                                        // A LastBaseName of INS, in any letter case, sends
                                                        // the record to InsertPatch, and any other value
                                                        // goes to UpdatePatch. Example: ins inserts, and
                                                        // Base updates. sFname is passed as both the
                                                        // file-name argument and the last argument.
                                                        if (strLastBaseName.ToUpper() == "INS")
                                                        {
                                                            if (InsertPatch(SetID, sFname, Extension, strBaseName, strLastBaseName, patchCnt, patchStatus, sFname))
                                                            { }
                                                        }
                                                        else
                                                        {

                                                            UpdatePatch(SetID, sFname, Extension, strBaseName, strLastBaseName, patchCnt, patchStatus, sFname);

                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() exc = " + ex.Message.ToString(), 0, 1);
                                                    }
                                                }
                                            }

                                            // For a non-server transfer, the statement to run
                                            // becomes a DELETE of the pending row from the table
                                            // chosen by IsOneLocation. It uses the same set,
                                            // subfolder, stage and store-name keys as the SELECT
                                            // above, so the entry that was read is the one
                                            // removed.
                                            if (IsOneLocation == true)
                                            {
                                                SQL = "Delete from [Catalog] Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And (ProcessStage='0' OR ProcessStage='1') And " + "StoreName='" + strCopyName.Replace("'", "''") + @"'";
                                            }
                                            else
                                            {
                                                SQL = "Delete from [Catalog_Temp] Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And (ProcessStage='0' OR ProcessStage='1') And " + "StoreName='" + strCopyName.Replace("'", "''") + @"'";
                                            }

                                        }

                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("[Debug-Prep] - Update Query = " + SQL.ToString(), 0, 2);
                                        }
                                        ocmd.Connection = oleDB;
                                        ocmd.CommandText = SQL;

                                        try
                                        {
                                            // Exactly one statement runs per matched item: the
                                            // DELETE for a non-server transfer or the UPDATE for a
                                            // server one. When the error text contains one of
                                            // three database messages (resource exceeded,
                                            // unspecified error, row locked), the text is kept in
                                            // sPrep_DBError and written to the session info. Every
                                            // error is logged, and the item is still counted as
                                            // prepared.
                                            int intRetVal = ocmd.ExecuteNonQuery();

                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            {
                                                clsLog.WriteLog("[Debug-Prep] - BCCompress_New : Update Result = " + intRetVal, 0, 2);
                                            }


                                        }
                                        catch (Exception ex)
                                        {
                                            if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                            {
                                                sPrep_DBError = ex.Message.ToString();

                                                WriteBackupErrorinSessioninfo(sPrep_DBError);
                                            }
                                            clsLog.WriteLog("[Debug Prep] - BCCompress_New - Update Error = " + ex.ToString(), 0, 1);
                                        }
                                        finally
                                        {
                                            oleDB.Close();
                                            oleDB.Dispose();
                                        }

                                        try
                                        {

                                            // Disposing the table goes through the same message
                                            // check as the statement. One of those three database
                                            // messages raised here is therefore also recorded in
                                            // the session info.
                                            objNewdt.Dispose();

                                        }
                                        catch (Exception ex)
                                        {

                                            if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                            {
                                                sPrep_DBError = ex.Message.ToString();

                                                WriteBackupErrorinSessioninfo(sPrep_DBError);
                                            }
                                        }

                                        try
                                        {
                                            // Byte counting uses the size of the source file at
                                            // OriginalName. If that cannot be read, CompressedSize
                                            // is used when it is above 0, and OriginalSize
                                            // otherwise. Example: a plugin item whose source was
                                            // deleted above, with CompressedSize 0 and
                                            // OriginalSize 5000, adds 5000.
                                            FileSize = (new FileInfo(CompItem.OriginalName.ToString())).Length;
                                        }
                                        catch
                                        {

                                            if (CompItem.CompressedSize > 0)
                                                FileSize = CompItem.CompressedSize;
                                            else
                                                FileSize = CompItem.OriginalSize;


                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            {
                                                clsLog.WriteLog("[Debug-Prep] - BCCompress_New: CompItem.OriginalSize = " + CompItem.OriginalSize.ToString(), 0, 2);
                                                clsLog.WriteLog("[Debug-Prep] - BCCompress_New: CompItem.CompressedSize = " + CompItem.CompressedSize.ToString(), 0, 2);
                                            }
                                        }
                                        try
                                        {
                                            // The source size is read once more. When this read
                                            // also fails, the value from the step above is kept,
                                            // so both steps give the same result.
                                            FileSize = (new FileInfo(CompItem.OriginalName.ToString())).Length;
                                        }
                                        catch
                                        {

                                        }
                                        // The same FileSize is added to three byte counters. The
                                        // file counters then rise by one through the prep set and
                                        // mlngFilesPrepared, and the progress line shows the
                                        // running mlngFilesPrepared as its sequence number.
                                        mlngBytesPrepared = mlngBytesPrepared + FileSize;
                                        lngBytesPrepared = lngBytesPrepared + FileSize;
                                        lngCBytesPrepared = lngCBytesPrepared + FileSize;

                                        if (mcPrepSet != null)
                                        {
                                            mcPrepSet.IncrementFilesPrepared();
                                        }
                                        mlngFilesPrepared = mlngFilesPrepared + 1;
                                        clsLog.WriteLog("File Prepared-[CNoENoC] [FileName] = [" + mlngFilesPrepared + "] " + CompItem.OriginalName.ToString(), 3, 3);

                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("[Debug-Prep] - Backup Finished: [FilesPrepared] " + mcPrepSet.FilesPrepared.ToString() + " [BatchFilesProcessed] " + mcPrepSet.BatchFilesProcessed.ToString(), 0, 2);
                                        }
                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("[Debug-Prep.] - mcPrepSet.FilesNotPrepared = " + mcPrepSet.FilesNotPrepared.ToString(), 0, 2);
                                            clsLog.WriteLog("[Debug-Prep] - mcPrepSet.FilesPrepared = " + mcPrepSet.FilesPrepared.ToString(), 0, 2);
                                            clsLog.WriteLog("[Debug-Prep] - mlngFilesSelected = " + mlngFilesSelected.ToString(), 0, 2);
                                        }
                                        // PrepSubFolder ends up holding the subfolder of the last
                                        // item prepared in this pass.
                                        PrepSubFolder = CompItem.SubFolder;
                                    }
                                    catch { }
                                }
                                else
                                {
                                    // An item whose compressed name was not among the processed
                                    // files is dropped from the selected count. The VSS readiness
                                    // test below then compares against the reduced total.
                                    mlngFilesSelected = mlngFilesSelected - 1;
                                }
                            }
                        }
                        else if (intEncryptMethod == 1 && Multiprocessor == true)
                        {

                            // The parallel copy path for method 1 makes the same resets as the
                            // method 9 and 10 path, except that only the general exception list is
                            // recreated. No exception pass follows this parallel run, so
                            // aLstVSSzipException keeps whatever it held before.
                            slstMPProcessedFiles.Clear();
                            slstMPProcessingFiles.Clear();

                            aLstException = new ArrayList();

                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] - BCCompress_New: arrCompItems.Count --> " + arrCompItems.Count.ToString(), 0, 2);
                            }

                            IntFileProcess = -1;
                            sMPStatus = "Ready";

                            Parallel.ForEach(arrCompItems.ToArray(), new ParallelOptions { MaxDegreeOfParallelism = NoofparallelProcess }, sFile =>
                            {
                                // As in the other branch, the worker takes no argument. It is
                                // called once per item of the array snapshot, with at most
                                // NoofparallelProcess calls running at a time.
                                ParallelProcess();
                            });

                            for (j = 0; j < arrCompItems.Count; j++)
                            {
                                cFile CompItem = new cFile();
                                CompItem = (cFile)arrCompItems[j];

                                bool plugfileupdate = false;
                                int procFilecnt = 0;
                                for (int k = 0; k < slstMPProcessedFiles.Count; k++)
                                {
                                    // Here an item matches on its full OriginalName path, ignoring
                                    // case, rather than on the file name of its compressed name. A
                                    // processed entry must hold the same full path as the item for
                                    // the item to count.
                                    if (CompItem.OriginalName.ToString().ToLower() == slstMPProcessedFiles[k].ToString().ToLower())
                                    {
                                        procFilecnt = procFilecnt + 1;
                                        break;
                                    }

                                }

                                if (procFilecnt > 0)
                                {
                                    // PrepSize here is the length of the source file itself, read
                                    // before the per-item try block begins.
                                    double xxfileslen = (new FileInfo(CompItem.OriginalName.ToString())).Length;

                                    try
                                    {
                                        string strCopyName = string.Empty;
                                        strCopyName = FileNameOnly(CompItem.EncryptedName.ToString());
                                        string SQL = "";
                                        DataTable objNewdt = new DataTable();

                                        if (!bIsServerTrans)
                                        {
                                            if (IsOneLocation == true)
                                            {
                                                SQL = @"Select * from [Catalog] Where SetNameID=" + lngSetID + " And " + "SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And (ProcessStage='0' OR ProcessStage='1') And " + "StoreName='" + strCopyName.Replace("'", "''") + @"'";
                                            }
                                            else
                                            {
                                                SQL = @"Select * from [Catalog_Temp] Where SetNameID=" + lngSetID + " And " + "SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And (ProcessStage='0' OR ProcessStage='1') And " + "StoreName='" + strCopyName.Replace("'", "''") + @"'";
                                            }

                                            objNewdt = GetCatalogTempforInsert(SQL);
                                            SQL = "";
                                        }
                                        if (oleDB.State != ConnectionState.Open)
                                        {
                                            Initiate_TempDB_Connection();
                                        }


                                        OleDbCommand oleDBcmd = new OleDbCommand();
                                        OleDbCommand ocmd = new OleDbCommand();

                                        if (!bIsServerTrans)
                                        {
                                            if (IsOneLocation == true)
                                            {
                                                // This path writes EncryptMethod as the constant 1,
                                                // in both UPDATE variants and in the in-memory row,
                                                // where the other pass writes intEncryptMethod.
                                                // Apart from that, the statements and the table
                                                // choice match the method 9 and 10 pass.
                                                SQL = @"Update [Catalog] Set GoogleDriveFileID = '" + sOG.Replace("'", "''") + @"',OneDriveFileID='" + sOD.Replace("'", "''") + @"', " + "PrepSize=" + xxfileslen + ",PrepResult=0,EncryptMethod=1,TrfResult=0,Status=2,ProcessStage='4' " + "Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And (ProcessStage='0' OR ProcessStage='1') And StoreName='" + strCopyName.Replace("'", "''") + "'";
                                            }
                                            else
                                            {
                                                SQL = @"Update [Catalog_Temp] Set GoogleDriveFileID = '" + sOG.Replace("'", "''") + @"',OneDriveFileID='" + sOD.Replace("'", "''") + @"', " + "PrepSize=" + xxfileslen + ",PrepResult=0,EncryptMethod=1,TrfResult=0,Status=2,ProcessStage='4' " + "Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And (ProcessStage='0' OR ProcessStage='1') And StoreName='" + strCopyName.Replace("'", "''") + "'";
                                            }
                                        }
                                        else
                                        {
                                            if (IsOneLocation == true)
                                            {
                                                SQL = "Update [Catalog] Set GoogleDriveFileID = '" + sOG.Replace("'", "''") + @"',OneDriveFileID='" + sOD.Replace("'", "''") + @"', " + "PrepSize=" + xxfileslen + ",PrepResult=0,EncryptMethod=1,TrfResult=0,Status=1,ProcessStage='2' " + "Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And (ProcessStage='0' OR ProcessStage='1') And StoreName='" + strCopyName.Replace("'", "''") + "'";
                                            }
                                            else
                                            {
                                                SQL = "Update [Catalog_Temp] Set GoogleDriveFileID = '" + sOG.Replace("'", "''") + @"',OneDriveFileID='" + sOD.Replace("'", "''") + @"', " + "PrepSize=" + xxfileslen + ",PrepResult=0,EncryptMethod=1,TrfResult=0,Status=1,ProcessStage='2' " + "Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And (ProcessStage='0' OR ProcessStage='1') And StoreName='" + strCopyName.Replace("'", "''") + "'";

                                            }
                                        }


                                        long FileSize = 0;
                                        if (!bIsServerTrans)
                                        {

                                            // As in the other pass, the source of a plugin item is
                                            // deleted here. The size read at the end of this item
                                            // then takes the fallback sizes.
                                            if (!String.IsNullOrEmpty(CompItem.PluginName))
                                            {

                                                try
                                                {
                                                    if (File.Exists(CompItem.OriginalName.ToString()))
                                                    {
                                                        File.Delete(CompItem.OriginalName.ToString());
                                                    }
                                                }
                                                catch { }
                                            }

                                            if (objNewdt != null && objNewdt.Rows.Count > 0)
                                            {
                                                try
                                                {
                                                    objNewdt.Rows[0]["PrepSize"] = xxfileslen;
                                                    objNewdt.Rows[0]["PrepResult"] = 0;
                                                    objNewdt.Rows[0]["EncryptMethod"] = 1;
                                                    objNewdt.Rows[0]["TrfResult"] = 0;
                                                    objNewdt.Rows[0]["Status"] = 2;
                                                    objNewdt.Rows[0]["LongPathID"] = 0;
                                                    objNewdt.Rows[0]["ProcessStage"] = "4";
                                                    objNewdt.Rows[0]["OneDriveFileID"] = sOD;
                                                    objNewdt.Rows[0]["GoogleDriveFileID"] = sOG;

                                                }
                                                catch (Exception ex)
                                                {
                                                    clsLog.WriteLog("[Debug Prep] - Update Datatable(objNewdt) Ex = " + ex.ToString(), 0, 1);
                                                }
                                            }
                                            else
                                            {
                                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                                {
                                                    clsLog.WriteLog("[Debug Prep] - objNewdt.Rows.Count = 0", 0, 2);
                                                }
                                            }

                                            var bIns = false;
                                            string sFname = "";
                                            string sLongname = "";
                                            long sLPath = 0;
                                            sFname = objNewdt.Rows[0]["FileName"].ToString();
                                            sLongname = objNewdt.Rows[0]["FileName"].ToString();
                                            sLPath = Convert.ToInt64(objNewdt.Rows[0]["LPathID"].ToString());
                                            if (sLPath > 0)
                                            {
                                                sLongname = GetFileName_256(sLPath);
                                            }
                                            clsLog.WriteLog("[Debug Prep SPLIT] - [ISMULTIPROCESSOR] " + Multiprocessor.ToString(), 3, 2);
                                            clsLog.WriteLog("[Debug Prep SPLIT] - Bsplit " + xzip.bSplit.ToString(), 3, 2);
                                            clsLog.WriteLog("[Debug Prep SPLIT] - [CatID] Before Insertion  " + xzip.catid, 3, 2);
                                            int Splitcount = 0; DataTable objExistSplit = new DataTable(); long xCatID = xzip.catid;
                                            if (xzip.bSplit == true)
                                            {
                                                string sqlSplit = @"Select * From [Split] WHERE [CatID] = " + xzip.catid;
                                                objExistSplit = GetSplitData(xzip.TempDBConnectionString, sqlSplit, "Split");

                                                clsLog.WriteLog("[Debug Prep SPLIT] - QUERY " + objExistSplit.Rows.Count, 3, 2);
                                                clsLog.WriteLog("[Debug Prep SPLIT] - Split Table Count " + objExistSplit.Rows.Count, 3, 2);
                                            }


                                            // The insert is retried once on a false result, and
                                            // the split rows, patch record and DELETE follow the
                                            // same rules as in the method 9 and 10 pass.
                                            if (!InsertPrimaryCatalogforTransBatch(objNewdt, 0))
                                            {
                                                if (InsertPrimaryCatalogforTransBatch(objNewdt, 0))
                                                    bIns = true;
                                            }
                                            else
                                            {
                                                bIns = true;
                                            }
                                            if (xzip.bSplit & bIns)
                                            {
                                                try
                                                {
                                                    if (objExistSplit.Rows.Count > 0 && !bIsServerTrans)
                                                    {
                                                        //Insert Into Source
                                                        for (int j1 = 0; j1 < objExistSplit.Rows.Count; j1++)
                                                        {
                                                            bool isSplitIns = InsertPrimarySplitforTransBatch(objExistSplit, j1);
                                                            if (isSplitIns)
                                                                Splitcount++;
                                                        }

                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    clsLog.WriteLog("[Debug Prep SPLIT] - Exception(InsertPrimarySplitforTransBatch()) " + ex.Message, 0, 2);
                                                }

                                                try
                                                {
                                                    if (objExistSplit.Rows.Count > 0 && !bIsServerTrans)
                                                    {
                                                        if (objExistSplit.Rows.Count == Splitcount)
                                                        {
                                                            //Split entries are deleted only after all of them were inserted
                                                            string strQuery = "Delete from [Split] Where [CatID] = " + xCatID;
                                                            Exec_Crudoperation_Tempdb(strQuery);
                                                        }

                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    clsLog.WriteLog("[Debug Prep] - Excep(Delete Temp Split)  " + ex.Message, 0, 2);
                                                }
                                                try
                                                {
                                                    if (!string.IsNullOrEmpty(czip.SplitTemp))
                                                    {
                                                        if (!bIsServerTrans)
                                                        {
                                                            if (Directory.Exists(czip.SplitTemp))
                                                            {
                                                                Delimon.Win32.IO.Directory.Delete(czip.SplitTemp, true);
                                                                clsLog.WriteLog("Split Directory Deleted SucessFully " + czip.SplitTemp, 0, 2);
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (Exception)
                                                {
                                                    try
                                                    {

                                                        Delimon.Win32.IO.Directory.Delete(czip.SplitTemp);

                                                    }
                                                    catch (Exception ex1) { clsLog.WriteLog("Split Directory Delete  " + ex1.Message, 0, 1); }


                                                }

                                            }
                                            if (objNewdt != null && objNewdt.Rows.Count > 0)
                                            {
                                                try
                                                {
                                                    if (string.IsNullOrEmpty(objNewdt.Rows[0]["Plugin"].ToString()))
                                                    {
                                                        plugfileupdate = false;
                                                    }
                                                    else
                                                    {
                                                        plugfileupdate = true;
                                                    }
                                                }
                                                catch (Exception)
                                                {
                                                    plugfileupdate = false;
                                                }
                                            }

                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            {
                                                clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - bIns = " + bIns, 0, 2);
                                                clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - filename = " + CompItem.OriginalName.ToString(), 0, 2);
                                                clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - sFname = " + sFname.ToString(), 0, 2);
                                            }
                                            if (bIns == true)
                                            {

                                                if (plugfileupdate == false)
                                                {
                                                    ResetArchieveBit(sLongname);
                                                }
                                                if (bBitBackup == true)
                                                {
                                                    if (objDTpatch != null && objDTpatch.Rows.Count > 0)
                                                    {
                                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                                        {
                                                            clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - objDTpatch.Rows.Count = " + objDTpatch.Rows.Count, 0, 2);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                                        {
                                                            clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - objDTpatch.Rows.Count = 0", 3, 2);
                                                        }
                                                    }

                                                    string strBaseName = "";
                                                    string strLastBaseName = "";
                                                    int patchCnt = 0;
                                                    int patchStatus = 0;

                                                    try
                                                    {

                                                        var Rows = objDTpatch.AsEnumerable().Where(myRow => myRow.Field<string>("FileName") == sFname);

                                                        if (Rows != null)
                                                        {
                                                            var patchdt = Rows.CopyToDataTable();
                                                            if (patchdt != null && patchdt.Rows.Count > 0)
                                                            {
                                                                strBaseName = Convert.ToString(patchdt.Rows[0]["BasePatchName"] ?? "");
                                                                strLastBaseName = Convert.ToString(patchdt.Rows[0]["LastBaseName"] ?? "");
                                                                patchCnt = Convert.ToInt32(patchdt.Rows[0]["PatchCount"] ?? "0");
                                                                patchStatus = Convert.ToInt32(patchdt.Rows[0]["PatchStatus"] ?? "0");

                                                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                                                {
                                                                    clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - BasePatchName = " + strBaseName, 3, 2);
                                                                    clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - LastBaseName = " + strLastBaseName, 3, 2);
                                                                    clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - PatchCount = " + patchCnt, 3, 2);
                                                                    clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() - PatchStatus = " + patchStatus, 3, 2);
                                                                }
                                                            }

                                                        }
                                                        if (strLastBaseName.ToUpper() == "INS")
                                                        {
                                                            if (InsertPatch(SetID, sFname, Extension, strBaseName, strLastBaseName, patchCnt, patchStatus, sFname))
                                                            { }
                                                        }
                                                        else
                                                        {

                                                            UpdatePatch(SetID, sFname, Extension, strBaseName, strLastBaseName, patchCnt, patchStatus, sFname);

                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        clsLog.WriteLog("[Debug Prep] InsertPrimaryCatalogforTransBatch() exc = " + ex.Message.ToString(), 0, 1);
                                                    }
                                                }
                                            }

                                            if (IsOneLocation == true)
                                            {
                                                SQL = "Delete from [Catalog] Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And (ProcessStage='0' OR ProcessStage='1') And " + "StoreName='" + strCopyName.Replace("'", "''") + @"'";
                                            }
                                            else
                                            {
                                                SQL = "Delete from [Catalog_Temp] Where SetNameID=" + lngSetID + " And SubFolder='" + sSubFolderforCompress.Replace("'", "''") + "' And (ProcessStage='0' OR ProcessStage='1') And " + "StoreName='" + strCopyName.Replace("'", "''") + @"'";
                                            }

                                        }

                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("[Debug-Prep] - Update Query = " + SQL.ToString(), 0, 2);
                                        }
                                        ocmd.Connection = oleDB;
                                        ocmd.CommandText = SQL;

                                        try
                                        {
                                            int intRetVal = ocmd.ExecuteNonQuery();

                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            {
                                                // Log lines in this pass carry the
                                                // Copy_No_Enc_Comp_Files tag, and the 9 and 10 pass
                                                // uses BCCompress_New. The tag tells the two passes
                                                // apart in the log.
                                                clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files : Update Result = " + intRetVal, 0, 2);
                                            }


                                        }
                                        catch (Exception ex)
                                        {
                                            if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                            {
                                                sPrep_DBError = ex.Message.ToString();

                                                WriteBackupErrorinSessioninfo(sPrep_DBError);
                                            }
                                            clsLog.WriteLog("[Debug Prep] - Copy_No_Enc_Comp_Files - Update Error = " + ex.ToString(), 0, 1);
                                        }
                                        finally
                                        {
                                            oleDB.Close();
                                            oleDB.Dispose();
                                        }
                                        try
                                        {

                                            objNewdt.Dispose();

                                        }
                                        catch (Exception ex)
                                        {

                                            if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                            {
                                                sPrep_DBError = ex.Message.ToString();

                                                WriteBackupErrorinSessioninfo(sPrep_DBError);
                                            }
                                        }

                                        // Unlike the 9 and 10 pass, the source size is read only
                                        // once here. The fallback is the same: CompressedSize when
                                        // above 0, and OriginalSize otherwise.
                                        try
                                        {
                                            FileSize = (new FileInfo(CompItem.OriginalName.ToString())).Length;
                                        }
                                        catch
                                        {

                                            if (CompItem.CompressedSize > 0)
                                                FileSize = CompItem.CompressedSize;
                                            else
                                                FileSize = CompItem.OriginalSize;


                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            {
                                                clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: CompItem.OriginalSize = " + CompItem.OriginalSize.ToString(), 0, 2);
                                                clsLog.WriteLog("[Debug-Prep] - Copy_No_Enc_Comp_Files: CompItem.CompressedSize = " + CompItem.CompressedSize.ToString(), 0, 2);
                                            }
                                        }
                                        mlngBytesPrepared = mlngBytesPrepared + FileSize;
                                        lngBytesPrepared = lngBytesPrepared + FileSize;
                                        lngCBytesPrepared = lngCBytesPrepared + FileSize;
                                        if (mcPrepSet != null)
                                        {
                                            mcPrepSet.IncrementFilesPrepared();
                                        }
                                        mlngFilesPrepared = mlngFilesPrepared + 1;
                                        clsLog.WriteLog("File Prepared-[CNoENoC] [FileName] = [" + mlngFilesPrepared + "] " + CompItem.OriginalName.ToString(), 3, 3);

                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("[Debug-Prep] - Backup Finished: [FilesPrepared] " + mcPrepSet.FilesPrepared.ToString() + " [BatchFilesProcessed] " + mcPrepSet.BatchFilesProcessed.ToString(), 0, 2);
                                        }
                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("[Debug-Prep] - mcPrepSet.FilesNotPrepared = " + mcPrepSet.FilesNotPrepared.ToString(), 0, 2);
                                            clsLog.WriteLog("[Debug-Prep] - mcPrepSet.FilesPrepared = " + mcPrepSet.FilesPrepared.ToString(), 0, 2);
                                            clsLog.WriteLog("[Debug-Prep] - mlngFilesSelected = " + mlngFilesSelected.ToString(), 0, 2);
                                        }

                                        PrepSubFolder = CompItem.SubFolder;
                                    }
                                    catch { }
                                }
                                else
                                {
                                    // Unmatched items lower mlngFilesSelected here as well.
                                    mlngFilesSelected = mlngFilesSelected - 1;
                                }

                            }
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] - bTransTmr[Copy_No_Enc_Comp_Files] = true", 0, 2);
                            }
                            // This branch sets the timer flags and the status right after its own
                            // pass. When Multiprocessor is still true after the VSS stage, the
                            // block near the end of the method sets the same values again.
                            // PreprationStatus ends as Ready because the second assignment
                            // replaces the first.
                            bPrepTmr = true;
                            bTransTmr = true;
                            bIsStartScan = false;
                            bIsMdbFileProcess = false;
                            PreprationStatus = "Completed"; //backup completed
                            PreprationStatus = "Ready";  //backup completed
                            clsLog.WriteLog("All files prepared.(Copy_No_Enc_Comp_Files)", 3, 2);

                        }
                        else
                        {
                            // In the sequential path, items are dispatched one at a time in list
                            // order, each by its own EncryptMethod. Drive, cancel and pause checks
                            // come before every item.
                            for (j = 0; j < arrCompItems.Count; j++)
                            {
                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                {
                                    clsLog.WriteLog("[Debug-Prep] - BCCompress_New: sBackupProgressStatus --> " + sBackupProgressStatus.ToString(), 0, 2);
                                }


                                // With at most one destination and no server transfer, the drive
                                // root is checked before each item. Only the first enabled
                                // destination, in the order local, cloud, copy-to-disk, is tested.
                                // A missing root sets the same cancel state as the
                                // multi-destination check, and the status test just below then
                                // stops the loop on this same item.
                                if (DestCount <= 1 && !bIsServerTrans)
                                {
                                    if (bIsLocalTrans == true)
                                    {
                                        string drive = Path.GetPathRoot(AppendBS(LocalPath));
                                        if (Directory.Exists(drive) == false)
                                        {
                                            bIsDriveMissing = true;
                                            sBackupProgressStatus = "Cancel";
                                            clsLog.WriteLog("WARN: Destination drive [" + drive + "] for " + LocalPath.ToString() + " not found or inaccessible ", 0, 1);
                                        }
                                    }
                                    else if (bIsCloudTrans == true)
                                    {
                                        string drive = Path.GetPathRoot(AppendBS(CloudPath));
                                        if (Directory.Exists(drive) == false)
                                        {
                                            bIsDriveMissing = true;
                                            sBackupProgressStatus = "Cancel";
                                            clsLog.WriteLog("WARN: Destination drive [" + drive + "] for " + CloudPath.ToString() + " not found or inaccessible ", 0, 1);
                                        }
                                    }
                                    else if (bIsC2DTrans == true)
                                    {
                                        string drive = Path.GetPathRoot(AppendBS(TempPathLocation_C2D));
                                        if (Directory.Exists(drive) == false)
                                        {
                                            bIsDriveMissing = true;
                                            sBackupProgressStatus = "Cancel";
                                            clsLog.WriteLog("WARN: Destination drive [" + drive + "] for " + TempPathLocation_C2D.ToString() + " not found or inaccessible ", 0, 1);
                                        }
                                    }

                                }

                                clsLog.WriteLog("BCCompress_New() --> sBackupProgressStatus : " + sBackupProgressStatus, 3, 0);
                                clsLog.WriteLog("BCCompress_New() --> bIsPausePrepration : " + bIsPausePrepration, 3, 0);
                                // Status test for each item. Cancel ends the loop after setting
                                // bTransTmr and resetting j. Pause together with
                                // bIsPausePrepration repeats the same index. Any other status
                                // prepares the item.
                                if (sBackupProgressStatus != "Cancel")
                                {
                                    if (sBackupProgressStatus == "Pause" && bIsPausePrepration == true)
                                    {
                                        // Decrementing j before continue cancels the loop's own
                                        // increment, so the same item is tested on the next pass.
                                        // Example: at j 4 with status Pause, j becomes 3 and the
                                        // header raises it back to 4. This repeats, logging both
                                        // status lines each time, until the status or
                                        // bIsPausePrepration changes.
                                        j = j - 1;
                                        continue;
                                    }

                                    cFile currItem = new cFile();
                                    currItem = (cFile)arrCompItems[j];
                                    // A VSS copy is deleted once its item has finished compression
                                    // and the VSS backup it needed is done. This check runs on
                                    // every visit to the item, and the delete is skipped when the
                                    // file no longer exists.
                                    if (currItem.CompressionCompleted && currItem.VssBackupRequired && currItem.VssBackupFinished)
                                    {
                                        try
                                        {
                                            clsLog.WriteLog("[DELETING VSS FILE] " + currItem.VssOriginalFilename, 0, 0);
                                            if (File.Exists(currItem.VssOriginalFilename))
                                                File.Delete(currItem.VssOriginalFilename);
                                        }
                                        catch (Exception ex)
                                        {
                                            clsLog.WriteLog("[DEBUG] Error in vss file deletion, excp: " + ex.Message, 0, 1);
                                        }
                                    }
                                    // An item is started only when it is neither in progress nor
                                    // complete, and when it needs no VSS copy or its VSS copy is
                                    // finished. InProgress is set before dispatch, so a later
                                    // visit in this method does not start the same item again.
                                    if (!currItem.InProgress & !currItem.CompressComplete)
                                    {
                                        if (!currItem.VssBackupRequired || currItem.VssBackupFinished)
                                        {
                                            currItem.InProgress = true;
                                            currItem.CompressionCompleted = false;
                                            // sSubFolderforCompress is a shared field set from the
                                            // item before dispatch. The catalog queries and
                                            // catalog removals in this method read this field
                                            // rather than an item's own subfolder.
                                            sSubFolderforCompress = currItem.SubFolder.ToString();

                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            {
                                                clsLog.WriteLog("[Debug-Prep] - currItem.EncryptMethod = " + currItem.EncryptMethod, 0, 2);
                                            }
                                            // Items at ProcessStage 1 are prepared without a
                                            // PREPARE line in the log. Every other stage value
                                            // writes that line first.
                                            if (currItem.ProcessStage != "1")
                                                clsLog.WriteLog("PREPARE    : " + currItem.OriginalName.ToString(), 2, 1);
                                            // Method 1 items go to the copy routine without a
                                            // catch here, so an exception from it ends the method
                                            // through the outer catch. Items with any other method
                                            // go to CompressFiles_New, whose exceptions are logged
                                            // so the loop can continue.
                                            if (currItem.EncryptMethod == 1)
                                            {
                                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                                {
                                                    clsLog.WriteLog("[Debug-Prep] - Invoke Copy_No_Enc_Comp_Files()", 0, 2);
                                                }
                                                Copy_No_Enc_Comp_Files(currItem);
                                            }
                                            else
                                            {
                                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                                {
                                                    clsLog.WriteLog("[Debug-Prep] - Invoke CompressFiles_New", 0, 2);
                                                    clsLog.WriteLog("[Debug-Prep] - CompressFiles_New -- Item Count = " + j, 0, 2);
                                                }
                                                try
                                                {
                                                    CompressFiles_New(currItem);
                                                }
                                                catch (Exception ex)
                                                {
                                                    clsLog.WriteLog("[Debug-Prep] - BCCompress_New - Error CompressFiles_New : " + ex.Message.ToString(), 0, 1);
                                                }
                                            }
                                            // Both counters rise after the dispatch call returns,
                                            // including when CompressFiles_New threw and the
                                            // exception was logged.
                                            currThreadCount = currThreadCount + 1;
                                            if (mcPrepSet != null)
                                            {
                                                mcPrepSet.IncrementFilesLoaded();
                                            }
                                        }
                                    }
                                    // Leaving at the last index ends the loop the same way its for
                                    // condition would.
                                    if (j == arrCompItems.Count - 1)
                                    {
                                        break;
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        // On Cancel, bTransTmr is set and the loop stops. The
                                        // catch only repeats the flag assignment.
                                        clsLog.WriteLog("BCCompress_NEW - sBackupProgressStatus : " + sBackupProgressStatus.ToString(), 3, 2);
                                        bTransTmr = true;
                                        j = 0;
                                        break;

                                    }
                                    catch (Exception)
                                    {
                                        bTransTmr = true;
                                    }

                                }
                            }
                        }
                    } //end lock

                    // Timing ends after the lock is released. With the timing log on, the elapsed
                    // time covers the lock wait and the whole locked section.
                    if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
                    {
                        swPrepDB.Stop();
                        String time = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                        clsLog.WriteLog("BCCompress_NEW() => swPrepDB : " + time, 0, 1);
                        clsLog.WriteLog("BCCompress_NEW() => End.", 0, 1);
                        clsLog.WriteLog(" ", 0, 1);
                    }
                }//count item end

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug-Prep] - VSS Process Begin - bProcessing= " + bProcessing.ToString(), 0, 2);
                }
                // The VSS stage runs after the lock is released and is skipped when the run was
                // cancelled or bProcessing is set. It goes on only while some files that need VSS
                // are still unhandled. Example: VssRequiredFileCount 5 with 3 copies done and 1
                // failed gives 4, which is below 5, so the stage continues. With 0 required, it is
                // skipped.
                if (sBackupProgressStatus != "Cancel" && bProcessing == false)
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug-Prep] - VSS Process VssRequiredFileCount= " + mcPrepSet.VssRequiredFileCount.ToString(), 0, 2);
                        clsLog.WriteLog("[Debug-Prep] - VSS Process VssFileCopyDoneCount= " + mcPrepSet.VssFileCopyDoneCount.ToString(), 0, 2);
                        clsLog.WriteLog("[Debug-Prep] - VSS Process VssFileCopyErrorCount= " + mcPrepSet.VssFileCopyErrorCount.ToString(), 0, 2);
                    }

                    if (mcPrepSet.VssRequiredFileCount > 0 && (mcPrepSet.VssFileCopyDoneCount + mcPrepSet.VssFileCopyErrorCount) < mcPrepSet.VssRequiredFileCount)
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug-Prep] - VSS Process VssTempPath= " + VssTempPath.ToString(), 0, 2);
                            clsLog.WriteLog("[Debug-Prep] - VSS Process CreateFolder-Invoke", 0, 2);
                        }

                        // The VSS temporary folder is created before the open-files process is
                        // started.
                        CreateFolder(VssTempPath);

                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug-Prep] - VSS Process FilesNotPrepared= " + mcPrepSet.FilesNotPrepared.ToString(), 0, 2);
                            clsLog.WriteLog("[Debug-Prep] - VSS Process FilesPrepared= " + mcPrepSet.FilesPrepared.ToString(), 0, 2);
                            clsLog.WriteLog("[Debug-Prep] - VSS Process VssRequiredFileCount= " + mcPrepSet.VssRequiredFileCount.ToString(), 0, 2);
                            clsLog.WriteLog("[Debug-Prep] - VSS Process mlngFilesSelected= " + mlngFilesSelected.ToString(), 0, 2);
                        }

                        // Readiness test: the open-files process starts only when the
                        // not-prepared, prepared and VSS-required counts together reach the
                        // selected count. Example: 20 selected, 14 prepared, 1 not prepared and 5
                        // needing VSS give 20, so it starts; with only 10 prepared it is skipped
                        // in this call. The parallel passes lowered mlngFilesSelected for
                        // unmatched items, which lets this sum reach the total.
                        if ((mcPrepSet.FilesNotPrepared + mcPrepSet.FilesPrepared + mcPrepSet.VssRequiredFileCount) >= mlngFilesSelected)
                        {
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] - VSS Process is64Bit= " + is64Bit.ToString(), 0, 2);
                            }

                            mcPrepSet.VssOpenFileBackupStarted = false;
                            // is64Bit chooses between the 64-bit library path and the 32-bit path.
                            // The 32-bit path first deletes rbvssfiles.ini in the application
                            // folder. GetVssStatus reads that same file later, so any copy from an
                            // earlier run is gone before BCVssOpenFilesProcess32 starts.
                            if (is64Bit)
                            {
                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                {
                                    clsLog.WriteLog("[Debug-Prep] - VSS Process Invoke - BCVssOpenFilesProcess64 ", 0, 2);
                                }
                                BCVssOpenFilesProcess64();
                            }
                            else
                            {
                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                {
                                    clsLog.WriteLog("[Debug-Prep] - VSS Process Invoke - BCVssOpenFilesProcess-1", 0, 2);
                                }
                                var dirFile = AppendBS(sAppFolder) + "rbvssfiles.ini";
                                clsLog.WriteLog("[Debug-Prep] - Delete Files[rbvssfiles]-Begin", 3, 2);
                                DeleteFileS(dirFile);
                                clsLog.WriteLog("[Debug-Prep] - Delete Files[rbvssfiles]-End", 3, 2);
                                BCVssOpenFilesProcess32();
                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                {
                                    clsLog.WriteLog("[Debug-Prep] - VSS Process Invoke - End of BCVssOpenFilesProcess", 0, 2);
                                }
                            }

                            clsLog.WriteLog("[Debug-Prep] VSS - mcPrepSet.VssRequiredFileCount    = " + mcPrepSet.VssRequiredFileCount.ToString(), 0, 2);

                            // A second pass runs while VSS files are still counted. It waits until
                            // the backup no longer reports running, calls the open-files process
                            // again, and then prepares the VSS items one by one.
                            if (mcPrepSet.VssRequiredFileCount > 0)
                            {
                                if (is64Bit == true)
                                {
                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                    {
                                        clsLog.WriteLog("[Debug-Prep] - VSS Process-64 BackupSuccess = " + vssLib64.BackupSuccess.ToString(), 0, 2);
                                        clsLog.WriteLog("[Debug-Prep] - VSS Process-64 isBackupRunning = " + vssLib64.isBackupRunning.ToString(), 0, 2);
                                        clsLog.WriteLog("[Debug-Prep] - VSS Process Invoke - BCVssOpenFilesProcess64 Again", 0, 2);
                                    }

                                    bool isRunning;
                                    // The loop reads isBackupRunning at least once and leaves as
                                    // soon as it reads false.
                                    do
                                    {
                                        isRunning = vssLib64.isBackupRunning;
                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("[Debug-Prep] - VSS Process-64 BackupSuccess-XXXX = " + vssLib64.BackupSuccess.ToString(), 0, 2);
                                            clsLog.WriteLog("[Debug-Prep] - VSS Process-64 isBackupRunning-XXXX = " + vssLib64.isBackupRunning.ToString(), 0, 2);
                                        }
                                    } while (isRunning);

                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                    {
                                        clsLog.WriteLog("[Debug-Prep] - VSS Process-64 BackupSuccess-YYYY = " + vssLib64.BackupSuccess.ToString(), 0, 2);
                                        clsLog.WriteLog("[Debug-Prep] - VSS Process-64 isBackupRunning-YYY = " + vssLib64.isBackupRunning.ToString(), 0, 2);
                                    }

                                    BCVssOpenFilesProcess64();
                                    // The caller's Multiprocessor value is saved, forced to false
                                    // while the VSS items are prepared, and restored after the
                                    // loop.
                                    bool isMP = false;
                                    isMP = Multiprocessor;

                                    // arrVssCompItems was set to null at the top of this method,
                                    // so this loop depends on the open-files call above having
                                    // assigned it. Reading Count on null throws, and the outer
                                    // catch turns that into a false result.
                                    for (j = 0; j < arrVssCompItems.Count; j++)
                                    {
                                        Multiprocessor = false;
                                        // isVSSProcess is set to true only in this 64-bit loop.
                                        // The 32-bit loop below leaves it false.
                                        isVSSProcess = true;

                                        clsLog.WriteLog("[Debug-Prep] VSS - arrVssCompItems.Count = " + arrVssCompItems.Count, 3, 2);
                                        clsLog.WriteLog("[Debug-Prep] VSS - Current Item    = " + j, 3, 2);

                                        cFile currItem = new cFile();
                                        currItem = (cFile)arrVssCompItems[j];

                                        // The same start rule as in the sequential loop applies.
                                        // Neither dispatch call has a catch here, so an exception
                                        // from either one ends the method through the outer catch.
                                        if (!currItem.InProgress & !currItem.CompressComplete)
                                        {
                                            if (!currItem.VssBackupRequired || currItem.VssBackupFinished)
                                            {
                                                currItem.InProgress = true;
                                                currItem.CompressionCompleted = false;
                                                sSubFolderforCompress = currItem.SubFolder.ToString();

                                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                                {
                                                    clsLog.WriteLog("[Debug-Prep] VSS - currItem.EncryptMethod = " + currItem.EncryptMethod, 0, 2);
                                                }
                                                if (currItem.EncryptMethod == 1)
                                                {
                                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                                    {
                                                        clsLog.WriteLog("[Debug-Prep] VSS- Invoke Copy_No_Enc_Comp_Files()", 0, 2);
                                                    }
                                                    Copy_No_Enc_Comp_Files(currItem);
                                                }
                                                else
                                                {
                                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                                    {
                                                        clsLog.WriteLog("[Debug-Prep] VSS - Invoke CompressFiles_New()", 0, 2);
                                                    }
                                                    CompressFiles_New(currItem);
                                                }
                                                currThreadCount = currThreadCount + 1;
                                                mcPrepSet.IncrementFilesLoaded();
                                            }
                                        }

                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("[Debug-Prep] VSS - currItem.CompressionCompleted = " + currItem.CompressionCompleted, 0, 2);
                                            clsLog.WriteLog("[Debug-Prep] VSS - currItem.VssBackupRequired = " + currItem.VssBackupRequired, 0, 2);
                                            clsLog.WriteLog("[Debug-Prep] VSS - currItem.VssBackupFinished = " + currItem.VssBackupFinished, 0, 2);
                                        }

                                        // The check runs after the dispatch call, so the VSS copy
                                        // made for this item can be deleted in the same pass once
                                        // compression has completed.
                                        if (currItem.CompressionCompleted && currItem.VssBackupRequired && currItem.VssBackupFinished)
                                        {
                                            try
                                            {
                                                clsLog.WriteLog("[DELETING VSS FILE] " + currItem.VssOriginalFilename, 3, 2);
                                                if (File.Exists(currItem.VssOriginalFilename))
                                                    File.Delete(currItem.VssOriginalFilename);
                                            }
                                            catch (Exception ex)
                                            {
                                                clsLog.WriteLog("[DEBUG] Error in vss file deletion, excp: " + ex.Message, 0, 1);
                                            }
                                        }

                                        if (j == arrVssCompItems.Count - 1)
                                        {
                                            break;
                                        }
                                    }

                                    // Restoring Multiprocessor matters for the block after the VSS
                                    // stage, which reads it to decide whether to set the
                                    // completion flags.
                                    Multiprocessor = isMP;
                                }
                                else
                                {
                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                    {
                                        clsLog.WriteLog("[Debug-Prep] - [BCCompress_New]- mcPrepSet.VssRequiredFileCount >0 And 32 bit VSS Begin ", 0, 2);
                                    }

                                    // On the 32-bit path, the backup state is read from
                                    // rbvssfiles.ini through GetVssStatus before
                                    // isVssBackupSuccess and isVssBackupRunning are logged. This
                                    // first read only feeds the debug lines.
                                    var dirFile = AppendBS(sAppFolder) + "rbvssfiles.ini";
                                    GetVssStatus(dirFile);

                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                    {
                                        clsLog.WriteLog("[Debug-Prep] - VSS Process-32 BackupSuccess = " + isVssBackupSuccess.ToString(), 0, 2);
                                        clsLog.WriteLog("[Debug-Prep] - VSS Process-32 isBackupRunning = " + isVssBackupRunning.ToString(), 0, 2);
                                        clsLog.WriteLog("[Debug-Prep] - VSS Process Invoke - BCVssOpenFilesProcess Again", 0, 2);
                                    }
                                    try
                                    {
                                        // The status file is read again on each pass until
                                        // isVssBackupRunning converts to false. An exception from
                                        // a read or from the conversion ends the wait early and is
                                        // logged, and the stage goes on to call the open-files
                                        // process.
                                        bool running;
                                        do
                                        {
                                            GetVssStatus(dirFile);
                                            running = Convert.ToBoolean(isVssBackupRunning);
                                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                            {
                                                clsLog.WriteLog("[Debug-Prep] - VSS Process BackupSuccess-XXXX = " + isVssBackupSuccess.ToString(), 0, 2);
                                                clsLog.WriteLog("[Debug-Prep] - VSS Process isBackupRunning-XXXX = " + isVssBackupRunning.ToString(), 0, 2);
                                            }
                                        } while (running);
                                    }
                                    catch (Exception ex)
                                    {
                                        clsLog.WriteLog("[Debug-Prep] - VSS Process While Do Error = " + ex.ToString(), 0, 1);
                                    }

                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                    {
                                        clsLog.WriteLog("[Debug-Prep] - VSS Process BackupSuccess-YYYY = " + isVssBackupSuccess.ToString(), 0, 2);
                                        clsLog.WriteLog("[Debug-Prep] - VSS Process isBackupRunning-YYY = " + isVssBackupRunning.ToString(), 0, 2);
                                    }

                                    // The 32-bit open-files process is called again after the
                                    // wait. The VSS items are then prepared in list order, with
                                    // Multiprocessor forced to false as on the 64-bit path, but
                                    // isVSSProcess is not set.
                                    BCVssOpenFilesProcess32();

                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                    {
                                        clsLog.WriteLog("[Debug-Prep] - VSS Process arrVssCompItems.Count = " + arrVssCompItems.Count, 0, 2);
                                    }
                                    bool isMP = false;
                                    isMP = Multiprocessor;

                                    for (j = 0; j < arrVssCompItems.Count; j++)
                                    {
                                        Multiprocessor = false;
                                        cFile currItem = new cFile();
                                        currItem = (cFile)arrVssCompItems[j];

                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("[Debug-Prep] - VSS Process-32 currItem.InProgress = " + currItem.InProgress, 0, 2);
                                            clsLog.WriteLog("[Debug-Prep] - VSS Process-32 currItem.CompressComplete = " + currItem.CompressComplete, 0, 2);
                                            clsLog.WriteLog("[Debug-Prep] - VSS Process-32 currItem.VssBackupRequired = " + currItem.VssBackupRequired, 0, 2);
                                            clsLog.WriteLog("[Debug-Prep] - VSS Process-32 currItem.VssBackupFinished = " + currItem.VssBackupFinished, 0, 2);
                                        }


                                        // The start rule, the dispatch by each item's
                                        // EncryptMethod and the counter updates match the 64-bit
                                        // loop. Dispatch exceptions are also not caught here.
                                        if (!currItem.InProgress & !currItem.CompressComplete)
                                        {
                                            if (!currItem.VssBackupRequired || currItem.VssBackupFinished)
                                            {
                                                currItem.InProgress = true;
                                                currItem.CompressionCompleted = false;
                                                sSubFolderforCompress = currItem.SubFolder.ToString();

                                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                                {
                                                    clsLog.WriteLog("[Debug-Prep] VSS - currItem.EncryptMethod = " + currItem.EncryptMethod, 0, 2);
                                                }
                                                if (currItem.EncryptMethod == 1)
                                                {
                                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                                    {
                                                        clsLog.WriteLog("[Debug-Prep] VSS- Invoke Copy_No_Enc_Comp_Files()", 0, 2);
                                                    }
                                                    Copy_No_Enc_Comp_Files(currItem);
                                                }
                                                else
                                                {
                                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                                    {
                                                        clsLog.WriteLog("[Debug-Prep] VSS - Invoke CompressFiles_New()", 0, 2);
                                                    }
                                                    CompressFiles_New(currItem);
                                                }
                                                currThreadCount = currThreadCount + 1;
                                                mcPrepSet.IncrementFilesLoaded();
                                            }
                                        }

                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("[Debug-Prep] VSS - currItem.CompressionCompleted = " + currItem.CompressionCompleted, 0, 2);
                                            clsLog.WriteLog("[Debug-Prep] VSS - currItem.VssBackupRequired = " + currItem.VssBackupRequired, 0, 2);
                                            clsLog.WriteLog("[Debug-Prep] VSS - currItem.VssBackupFinished = " + currItem.VssBackupFinished, 0, 2);
                                        }

                                        // As on the 64-bit path, the VSS copy is deleted after
                                        // dispatch once compression has completed and the VSS
                                        // backup has finished.
                                        if ((currItem.CompressionCompleted && currItem.VssBackupRequired && currItem.VssBackupFinished))
                                        {
                                            try
                                            {
                                                clsLog.WriteLog("[DELETING VSS FILE] " + currItem.VssOriginalFilename, 3, 2);
                                                if (File.Exists(currItem.VssOriginalFilename))
                                                    File.Delete(currItem.VssOriginalFilename);
                                            }
                                            catch (Exception ex)
                                            {
                                                clsLog.WriteLog("[DEBUG] Error in vss file deletion, excp: " + ex.Message, 0, 1);
                                            }
                                        }

                                        if (j == arrVssCompItems.Count - 1)
                                        {
                                            break;
                                        }
                                    }
                                    // The saved Multiprocessor value is put back, so the block
                                    // below sees the caller's setting.
                                    Multiprocessor = isMP;
                                }
                            }
                        }
                    }
                }

                // Completion flags are set here whenever Multiprocessor is true at this point,
                // whichever branch ran, including when the batch was empty or cancelled. With
                // Multiprocessor false, the method 1 parallel branch could not have run either, so
                // a sequential run returns without these flags being set in this method.
                if (Multiprocessor == true)
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug-Prep] - bTransTmr[Copy_No_Enc_Comp_Files] = true", 0, 2);
                    }
                    bPrepTmr = true;
                    bTransTmr = true;
                    bIsStartScan = false;
                    bIsMdbFileProcess = false;
                    PreprationStatus = "Completed"; //backup completed
                    PreprationStatus = "Ready";  //backup completed
                    clsLog.WriteLog("All files prepared.(Copy_No_Enc_Comp_Files)", 3, 2);

                }

                // true is returned whenever the outer try completes. Per-item errors caught inside
                // the loops do not change this result.
                _rslt = true;
            }
            catch (Exception ex)
            {
                // An exception that reaches here is logged by its message only, and the method
                // returns false. Examples are one from the method 1 copy routine in the sequential
                // loop or a null VSS list. If the lock is held at that point, the lock statement
                // releases it on the way out.
                clsLog.WriteLog("Excp(BCCompress_New()) => " + ex.Message.ToString(), 0, 1);
                _rslt = false;
            }
            return _rslt;
            #endregion
        }
    }
}
