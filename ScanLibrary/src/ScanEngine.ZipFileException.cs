/*
 * Handles the result of compressing one file during backup preparation, and removes pending
 * catalog rows. ZipFileException receives a failed file's path, stored name, modification date,
 * error text and 1-based position in arrCompItems. It then does one of three things: hands off to
 * VSSZipException in multiprocessor mode, queues a locked local file for VSS backup, or records
 * the file as not prepared. It finishes by removing the file's catalog entry through
 * RemoveCatalogEntry_StoreName. ZipFinished is the success path and marks a queued VSS item as
 * finished, which a later ZipFileException call for the same item reads. The two
 * RemoveCatalogEntry methods share the oleDB connection, opening it on demand and closing and
 * disposing it after each delete. All of these update shared engine state such as
 * mlngFilesNotPrepared, lngExpCount, lngSkippedBytes, strFileNameNotPrep, sListWarning and
 * currThreadCount.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Diagnostics;
using System.ServiceProcess;
using System.Windows.Forms;
using System.IO;
using Microsoft.VisualBasic;
using DBModule;
using VssLibrary;
using rbCompress;
using RBDBModule;
using rbTransferPlugins;
using Xceed.FileSystem;

namespace ScanLibrary
{
    public partial class ScanEngine
    {
        /// <summary>
        /// The branch is chosen by ExcepMessage. Text containing "could not be opened for reading"
        /// in any letter case takes the locked-file path. Text exactly equal to "No File Exception"
        /// takes the missing-file path. Any other text takes the permission/encryption path. Every
        /// non-multiprocessor path ends with RemoveCatalogEntry_StoreName on compname.
        /// </summary>
        private void ZipFileException(string fname, string compname, DateTime moddate, string ExcepMessage, long fcount)
        {
            #region Normal
            // These debug lines are written only when strNpLog is Prep, PrepP or True; the same
            // test guards every debug block below and changes no state.
            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug Prep] - ZipFileException: Begin", 0, 2);
                clsLog.WriteLog("[Debug Prep] - ZipFileException: filename = " + fname.ToString(), 0, 2);
                clsLog.WriteLog("[Debug Prep] - ZipFileException: fcount = " + fcount.ToString(), 0, 2);
                clsLog.WriteLog("[Debug Prep] - ZipFileException: arrCompItems.Count = " + arrCompItems.Count.ToString(), 0, 2);
            }

            try
            {
                // In the DB timing modes the compressor's stopwatch is copied onto this engine, so
                // later timing output reads czip's elapsed time.
                if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
                {
                    this.swCompDB = czip.swCompDB;
                }

                // mcPrepSet is created on demand so the counter calls on it below have an object
                // to work on.
                if (mcPrepSet == null)
                {
                    mcPrepSet = new cPrepSet();
                }

                cFile fitem = new cFile();
                // fcount is 1-based, so fcount 3 selects arrCompItems[2]. An fcount of 0, or one
                // larger than the list, throws here and the outer catch then handles the file as
                // not prepared.
                fitem = (cFile)arrCompItems[(Convert.ToInt32(fcount) - 1)];
                // Compression is flagged complete before any branch is chosen, so the item carries
                // this flag on every path that gets past the lookup.
                fitem.CompressComplete = true;

                #region "Multiprocessor Prep"
                // In multiprocessor mode VSSZipException does all the handling and the method
                // returns. The branches below, the catalog removal and the currThreadCount
                // decrement do not run for that call.
                if (Multiprocessor)
                {
                    VSSZipException(fname, compname, moddate, ExcepMessage, fcount);
                    return;
                }
                #endregion "Multiprocessor Prep"

                if (ExcepMessage.ToLower().Contains("could not be opened for reading"))
                {
                    #region "VSS Support"
                    // A file gets a VSS copy only when it is local and VSS is enabled. Any other
                    // locked file goes to the else branch, which records code 527 with a reason.
                    if (isFileLocal(fname) && bEnableVSS)
                    {
                        // The flag stays false unless a finished backup copy is found below; false
                        // means the file is queued for VSS again.
                        bool bVssBackupDone = false;
                        try
                        {
                            // The item was already queued, its VSS copy exists and is finished,
                            // yet compression still failed. The file is then reported as not
                            // prepared instead of being queued a second time.
                            if (File.Exists(fitem.VssBackupFile) && fitem.VssBackupFinished)
                            {
                                DataTable dtFindFiles = new DataTable();
                                dtFindFiles = null;
                                string instrFindFiles = "";
                                // Single quotes in the name are doubled for the SQL literal, so
                                // a'b.txt is matched as a''b.txt. If the set already has a
                                // BackupAuditLog row for this file, the counting and the exception
                                // record are skipped.
                                instrFindFiles = "SELECT * FROM [BackupAuditLog] WHERE [SetNameID] = " + SetID + " And FileName='" + fname.Replace(@"'", @"''") + @"'" + "  ORDER BY [ID]";
                                dtFindFiles = getDataforBatch_OLDB(instrFindFiles, "BackupAuditLog", _ConnString_MainDB);
                                // A null result is treated like zero rows, so a failed lookup
                                // still counts the file as an exception (code 503) and as not
                                // prepared.
                                if ((dtFindFiles == null) || (dtFindFiles.Rows.Count <= 0))
                                {
                                    clsLog.WriteLog("(503) File cannot be accessed. Filename: " + fname, 0, 1);
                                    lngExpCount++;
                                    WriteException(SetID, Extension.ToString(), fname.ToString(), fname.ToString(), "File cannot be accessed", 503);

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
                                    mlngFilesNotPrepared++;
                                    // OriginalSize is converted through its string form to Int64
                                    // and added to the running skipped-byte total.
                                    lngSkippedBytes += Convert.ToInt64(fitem.OriginalSize.ToString());
                                }
                                if (!(Multiprocessor))
                                {
                                    clsLog.WriteLog("File not prepared-[ZipExcep-1] [Filename] = [" + mlngFilesNotPrepared.ToString() + "] " + fname.ToString(), 0, 4);
                                }
                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                {
                                    clsLog.WriteLog("[Debug-Prep] ZipFileException[1]: Invoke RemoveCatalogEntry --> [SetID] " + lngSetID.ToString() + " [SubFolder] " + sSubFolderforCompress.ToString() + " [FileName] " + fname.ToString(), 0, 2);
                                }
                                clsLog.WriteLog("[Debug-Prep] Invoke RemoveCatalogEntry[1] for SetID " + lngSetID.ToString() + " [SubFolder] " + sSubFolderforCompress.ToString() + " [FileName] " + fname.ToString(), 3, 2);
                                // The catalog row is removed by its stored name compname, together
                                // with the current compress subfolder.
                                RemoveCatalogEntry_StoreName(lngSetID, sSubFolderforCompress, compname);
                                bVssBackupDone = true;
                            }
                            else if (File.Exists(AppendBS(VssTempFolder) + fitem.CompressedName))
                            {
                                File.Delete(AppendBS(VssTempFolder) + fitem.CompressedName);
                                if (File.Exists(AppendBS(VssTempFolder) + fitem.CompressedName))
                                {
                                    File.SetAttributes(AppendBS(VssTempFolder) + fitem.CompressedName, FileAttributes.Normal);
                                    File.Delete(AppendBS(VssTempFolder) + fitem.CompressedName);
                                }
                            }
                        }
                        catch (Exception excpt)
                        {
                        }
                        // Any exception in the block above is caught with no action, and the flag
                        // keeps its last value. So a failure before the flag is set also leads to
                        // requeuing here.
                        if (!bVssBackupDone)
                        {
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug Prep] - Add files to VSS. FileName = " + fitem.OriginalName, 0, 2);
                                clsLog.WriteLog("Vss [Filename] = " + fname.ToString(), 0, 8);
                            }
                            // These flags reset the item so it is prepared again from a VSS copy.
                            // The ErrorNumber and ModDate updates below keep the earlier failure
                            // from sticking to the item.
                            fitem.VssBackupRequired = true;
                            fitem.PrepFinished = false;
                            fitem.VssBackupFinished = false;
                            // Together these two calls move the file from mcPrepSet's loaded count
                            // into its VSS-required count.
                            mcPrepSet.IncrementVssRequiredFileCount();
                            mcPrepSet.DecrementFilesLoaded();
                            fitem.ErrorNumber = 0;
                            fitem.ModDate = moddate;
                            // The VSS-side path is the temp folder, passed through AppendBS,
                            // joined to the bare file name that FileNameOnly returns for
                            // OriginalName.
                            fitem.VssOriginalFilename = AppendBS(VssTempFolder) + FileNameOnly(fitem.OriginalName);
                            clsLog.WriteLog("[Open File] File added for VSS backup. Filename: " + fname.ToString(), 1, 1);
                            clsLog.WriteLog("[Open File] File added for VSS backup. VssBackupFile[mcPrepSet.VSSFileIndex]: " + mcPrepSet.VSSFileIndex.ToString(), 3, 2);

                            // The backup file name puts the current VSSFileIndex before the bare
                            // file name. For example, index 4 and a file named a.txt give a name
                            // ending in 4a.txt, so two files with the same name in different
                            // folders do not collide.
                            fitem.VssBackupFile = AppendBS(VssTempFolder) + mcPrepSet.VSSFileIndex + FileNameOnly(fitem.OriginalName);
                            // The same index is kept on the item, so the backup file and the index
                            // recorded in the log stay paired.
                            fitem.VssBackupFileIndex = mcPrepSet.VSSFileIndex;
                            clsLog.WriteLog("[Open File] File added for VSS backup. VssBackupFile[fitem.VssBackupFileIndex]: " + fitem.VssBackupFileIndex.ToString(), 3, 2);
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Open File] File added for VSS backup. Filename Actual Location: " + fitem.OriginalName, 0, 2);
                                clsLog.WriteLog("[Open File] File added for VSS backup. Filename VSS Location: " + fitem.VssOriginalFilename, 0, 2);
                                clsLog.WriteLog("[Open File] File added for VSS backup. Filename Backup Location: " + fitem.VssBackupFileIndex, 0, 2);
                            }
                            // The item is added to mcPrepSet's VSS collection only after all its
                            // VSS fields are set.
                            mcPrepSet.AddFileToVSSCollection(fitem);
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("File Added to collection", 0, 2);
                            }
                        }
                    }
                    else
                    {
                        // The locked-file fallback for non-local files or disabled VSS runs the
                        // same audit lookup as above. The file is counted only when the set has no
                        // audit row for it.
                        DataTable dtFindFiles = new DataTable();
                        dtFindFiles = null;
                        string instrFindFiles = "";
                        instrFindFiles = "SELECT * FROM [BackupAuditLog] WHERE [SetNameID] = " + SetID + " And FileName='" + fname.Replace(@"'", @"''") + @"'" + "  ORDER BY [ID]";
                        dtFindFiles = getDataforBatch_OLDB(instrFindFiles, "BackupAuditLog", _ConnString_MainDB);
                        if ((dtFindFiles == null) || (dtFindFiles.Rows.Count <= 0))
                        {
                            lngExpCount++;
                            try
                            {
                                // The reason is chosen in order: not on a local drive first, then
                                // VSS disabled, otherwise the raw exception text. Each reason is
                                // written with code 527.
                                if (!(isFileLocal(fname)))
                                {
                                    clsLog.WriteLog("(527) File in locked status and cannot be backed up. Filename: " + fname + " Reason: File not on local drive(s).", 0, 1);
                                    WriteException(SetID, Extension.ToString(), fname.ToString(), fname.ToString(), "File in locked status and cannot be backed up. Filename: " + fname + " Reason: File not on local drive(s).", 527);
                                }
                                else
                                {
                                    if (!(bEnableVSS))
                                    {
                                        clsLog.WriteLog("(527) File in locked status and cannot be backed up. Filename: " + fname + " Reason: VSS support Disabled", 0, 1);
                                        WriteException(SetID, Extension.ToString(), fname.ToString(), fname.ToString(), "File in locked status and cannot be backed up. Filename: " + fname + " Reason: VSS support Disabled", 527);
                                    }
                                    else
                                    {
                                        clsLog.WriteLog("(527) File in locked status and cannot be backed up. Filename: " + fname + " Reason: " + ExcepMessage.ToString(), 0, 1);
                                        WriteException(SetID, Extension.ToString(), fname.ToString(), fname.ToString(), "File in locked status and cannot be backed up. Filename: " + fname + " Reason: " + ExcepMessage.ToString(), 527);
                                    }
                                }
                            }
                            catch (Exception excpt)
                            {
                            }
                            // Unlike the debug-only logging, the not-prepared line below is always
                            // written on this path, and it uses OriginalName rather than fname.
                            if (mcPrepSet != null)
                            {
                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                {
                                    clsLog.WriteLog("[Debug-Prep] - mcPrepSet.IncrementFilesNotPrepared - 2", 0, 2);
                                }
                                mcPrepSet.IncrementFilesNotPrepared();
                            }
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug-Prep] - mlngFilesNotPrepared+1 - III", 0, 2);
                            }
                            mlngFilesNotPrepared++;
                            clsLog.WriteLog("File not prepared-[ZipExcep-2] [Filename] = [" + mlngFilesNotPrepared.ToString() + "] " + fitem.OriginalName.ToString(), 0, 4);
                            lngSkippedBytes += Convert.ToInt64(fitem.OriginalSize.ToString());
                        }
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug-Prep] ZipFileException[2]: Invoke RemoveCatalogEntry --> [SetID] " + lngSetID.ToString() + " [SubFolder] " + sSubFolderforCompress.ToString() + " [FileName] " + fname.ToString(), 0, 2);
                        }
                        clsLog.WriteLog("[Debug-Prep] Invoke RemoveCatalogEntry[2] for SetID " + lngSetID.ToString() + " [SubFolder] " + sSubFolderforCompress.ToString() + " [FileName] " + fname.ToString(), 3, 2);
                        // The catalog entry is removed whether or not the audit lookup found a
                        // row.
                        RemoveCatalogEntry_StoreName(lngSetID, sSubFolderforCompress, compname);
                    }
                    #endregion "VSS Support"
                }
                else
                {
                    bool IsFileCreated = false;
                    // The comparison is exact and case-sensitive. IsFileCreated becomes true when
                    // a file now exists at fname; in that case the generic branch below handles it
                    // instead of the missing-file branch.
                    if (ExcepMessage.ToString() == "No File Exception")
                    {
                        if (File.Exists(fname))
                        {
                            IsFileCreated = true;
                        }
                        else
                        {
                            IsFileCreated = false;
                        }
                    }

                    // The missing-file handling runs only when the message matches and no file
                    // exists at fname now.
                    if (ExcepMessage.ToString() == "No File Exception" && !(IsFileCreated))
                    {
                        try
                        {
                            // A directory path only produces a warning in the log; no counters
                            // change and no exception is written.
                            if (Directory.Exists(fname))
                            {
                                clsLog.WriteLog("PREP WARN-3: This is directory not file " + fname.ToString(), 0, 0);
                            }
                            else
                            {
                                // sListWarning holds every name already warned about, so a second
                                // call for the same fname skips the warning and all counting.
                                if (!(sListWarning.Exists(x => x == fname)))
                                {
                                    lngWarnCount++;
                                    clsLog.WriteLog("PREP WARN-3: Either this File/Folder cannot be accessed, or has been deleted. " + fname.ToString(), 0, 0);
                                    clsLog.WriteLog("WARN: Either this File/Folder cannot be accessed, or has been deleted. " + fname.ToString(), 0, 1);
                                    sListWarning.Add(fname.ToString());

                                    if (mcPrepSet != null)
                                    {
                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                        {
                                            clsLog.WriteLog("[Debug-Prep] - mcPrepSet.IncrementFilesNotPrepared - 3", 0, 2);
                                            clsLog.WriteLog("[Debug-Prep] - mlngFilesNotPrepared+1 - IV", 0, 2);
                                            clsLog.WriteLog("[Debug-Prep] - strFileNameNotPrep = " + strFileNameNotPrep.ToString(), 0, 2);
                                            clsLog.WriteLog("[Debug-Prep] - fname = " + fname.ToString(), 0, 2);
                                        }
                                        // strFileNameNotPrep holds only the last name counted. The
                                        // sequence a, a is counted once, but a, b, a counts a
                                        // twice.
                                        if (strFileNameNotPrep.ToString() != fname.ToString())
                                        {
                                            clsLog.WriteLog("[Debug-Prep] - Increment file not prepared object-3", 3, 2);
                                            mcPrepSet.IncrementFilesNotPrepared();
                                            strFileNameNotPrep = fname.ToString();
                                            mlngFilesNotPrepared++;
                                            clsLog.WriteLog("File not prepared-[ZipExcep-3] [Filename] = [" + mlngFilesNotPrepared.ToString() + "] " + fitem.OriginalName.ToString(), 0, 4);
                                            lngSkippedBytes += Convert.ToInt64(fitem.OriginalSize.ToString());
                                        }
                                    }
                                    else
                                    {
                                        clsLog.WriteLog("[Debug-Prep] - Increment file not prepared variables-3", 3, 2);
                                        strFileNameNotPrep = fname.ToString();
                                        mlngFilesNotPrepared++;
                                        lngSkippedBytes += Convert.ToInt64(fitem.OriginalSize.ToString());
                                    }
                                }
                            }
                        }
                        catch (Exception excpt)
                        {
                        }
                    }
                    else
                    {
                        // The generic path covers any other message, and also "No File Exception"
                        // when the file exists again. It records code 503 with a
                        // permission/encryption hint, only when the set has no audit row for the
                        // file.
                        DataTable dtFindFiles = new DataTable();
                        dtFindFiles = null;
                        string instrFindFiles = "";
                        instrFindFiles = "SELECT * FROM [BackupAuditLog] WHERE [SetNameID] = " + SetID + " And FileName='" + fname.Replace(@"'", @"''") + @"'" + "  ORDER BY [ID]";
                        dtFindFiles = getDataforBatch_OLDB(instrFindFiles, "BackupAuditLog", _ConnString_MainDB);
                        if ((dtFindFiles == null) || (dtFindFiles.Rows.Count <= 0))
                        {
                            lngExpCount++;
                            clsLog.WriteLog("Exception during compression[ZipExcep-1]. Filename: " + fname + " ExcpMessage: " + ExcepMessage, 0, 0);
                            clsLog.WriteLog("Error while processing filename: " + fname + ", ExcpMessage: Adjust file permission and/or encryption property and retry backup.", 0, 1);
                            WriteException(SetID, Extension.ToString(), fname.ToString(), fname.ToString(), "Adjust file permission and/or encryption property and retry backup.", 503);

                            if (mcPrepSet != null)
                            {
                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                {
                                    clsLog.WriteLog("[Debug-Prep] - mcPrepSet.IncrementFilesNotPrepared - 3", 0, 2);
                                    clsLog.WriteLog("[Debug-Prep] - mlngFilesNotPrepared+1 - IV", 0, 2);
                                    clsLog.WriteLog("[Debug-Prep] - strFileNameNotPrep = " + strFileNameNotPrep.ToString(), 0, 2);
                                    clsLog.WriteLog("[Debug-Prep] - fname = " + fname.ToString(), 0, 2);
                                }
                                // The same last-name check as the missing-file path applies, so
                                // repeated consecutive failures for one name add to the counters
                                // only once.
                                if (strFileNameNotPrep.ToString() != fname.ToString())
                                {
                                    clsLog.WriteLog("[Debug-Prep] - Increment file not prepared object-3", 3, 2);
                                    mcPrepSet.IncrementFilesNotPrepared();
                                    strFileNameNotPrep = fname.ToString();
                                    mlngFilesNotPrepared++;
                                    clsLog.WriteLog("File not prepared-[ZipExcep-3] [Filename] = [" + mlngFilesNotPrepared.ToString() + "] " + fitem.OriginalName.ToString(), 0, 4);
                                    lngSkippedBytes += Convert.ToInt64(fitem.OriginalSize.ToString());
                                }
                            }
                            else
                            {
                                clsLog.WriteLog("[Debug-Prep] - Increment file not prepared variables-3", 3, 2);
                                strFileNameNotPrep = fname.ToString();
                                mlngFilesNotPrepared++;
                                lngSkippedBytes += Convert.ToInt64(fitem.OriginalSize.ToString());
                            }
                        }
                    }
                    // This removal runs for every non-locked outcome, including the directory and
                    // already-warned cases.
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug-Prep] ZipFileException[3]: Invoke RemoveCatalogEntry --> [SetID] " + lngSetID.ToString() + " [SubFolder] " + sSubFolderforCompress.ToString() + " [FileName] " + fname.ToString(), 0, 2);
                    }
                    clsLog.WriteLog("[Debug-Prep] Invoke RemoveCatalogEntry[3] for SetID " + lngSetID.ToString() + " [SubFolder] " + sSubFolderforCompress.ToString() + " [FileName] " + fname.ToString(), 3, 2);
                    RemoveCatalogEntry_StoreName(lngSetID, sSubFolderforCompress, compname);
                }
                try
                {
                    // currThreadCount is lowered by one but never below zero. This runs only when
                    // the try block completes, so the multiprocessor return and the outer catch
                    // leave it unchanged.
                    if (currThreadCount > 0)
                    {
                        currThreadCount--;
                    }
                }
                catch (Exception excpt)
                {
                }
                #endregion "Normal"
            }
            catch (Exception excp)
            {
                #region "Normal"
                // Any exception thrown in the try block lands here, including a bad fcount index.
                // Because fitem may be unavailable at this point, no skipped bytes are added on
                // this path.
                DataTable dtFindFiles = new DataTable();
                dtFindFiles = null;
                string instrFindFiles = "";
                // This catch has no inner try, so an exception from this lookup or from the
                // catalog removal below leaves the method.
                instrFindFiles = "SELECT * FROM [BackupAuditLog] WHERE [SetNameID] = " + SetID + " And FileName='" + fname.Replace(@"'", @"''") + @"'" + "  ORDER BY [ID]";
                dtFindFiles = getDataforBatch_OLDB(instrFindFiles, "BackupAuditLog", _ConnString_MainDB);
                if ((dtFindFiles == null) || (dtFindFiles.Rows.Count <= 0))
                {
                    lngExpCount++;
                    clsLog.WriteLog("Exception during compression[ZipExcep-2]. Filename: " + fname + " ExcpMessage: " + ExcepMessage, 0, 0);
                    clsLog.WriteLog("Error while processing filename: " + fname + ", ExcpMessage: Adjust file permission and/or encryption property and retry backup.", 0, 1);
                    WriteException(SetID, Extension.ToString(), fname.ToString(), fname.ToString(), "Adjust file permission and/or encryption property and retry backup.", 503);

                    // The exception that caused this path is logged after the 503 record, and only
                    // when the set has no audit row for the file.
                    clsLog.WriteLog("Exception in ZipFileException. Excp: " + excp.Message, 0, 1);
                    if (mcPrepSet != null)
                    {
                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug-Prep] - mcPrepSet.IncrementFilesNotPrepared - 4", 0, 2);
                        }
                        mcPrepSet.IncrementFilesNotPrepared();
                    }
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug-Prep] - mlngFilesNotPrepared+1 - V", 0, 2);
                    }
                    mlngFilesNotPrepared++;
                    clsLog.WriteLog("File not prepared-[ZipExcep-4] [Filename] = [" + mlngFilesNotPrepared.ToString() + "] " + fname.ToString(), 0, 4);
                }
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug-Prep] ZipException[4]: Invoke RemoveCatalogEntry --> [SetID] " + lngSetID.ToString() + " [SubFolder] " + sSubFolderforCompress.ToString() + " [FileName] " + fname.ToString(), 0, 2);
                }
                clsLog.WriteLog("[Debug-Prep] Invoke RemoveCatalogEntry[4] for SetID " + lngSetID.ToString() + " [SubFolder] " + sSubFolderforCompress.ToString() + " [FileName] " + fname.ToString(), 3, 2);
                // The catalog entry is removed on this path whatever the audit lookup returned.
                RemoveCatalogEntry_StoreName(lngSetID, sSubFolderforCompress, compname);
                #endregion "Normal"
            }
        }

        /// <summary>
        /// Success counterpart of ZipFileException. fcount uses the same 1-based position into
        /// arrCompItems.
        /// </summary>
        private void ZipFinished(string fname, long processedbytes, long totalbytes, long fcount)
        {
            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug Prep] - ZipFinished: Begin", 0, 2);
                clsLog.WriteLog("[Debug Prep] - ZipFinished: filename = " + fname.ToString(), 0, 2);
                clsLog.WriteLog("[Debug Prep] - ZipFinished: fcount = " + fcount.ToString(), 0, 2);
                clsLog.WriteLog("[Debug Prep] - ZipFinished: arrCompItems.Count = " + arrCompItems.Count.ToString(), 0, 2);
            }

            try
            {
                clsLog.WriteLog("COMPRESSED : " + fname, 2, 1);
                try
                {
                    // The static xzip values are set to the total byte count and to completion
                    // before compressfinished runs. A failure in any of these three steps is
                    // logged with a fixed text at level 3 and does not stop the item update below.
                    rbCompress.xzip.Lngsplitbytes = totalbytes;
                    rbCompress.xzip.Zipcomplete = true;
                    compressfinished(fname, processedbytes.ToString(), totalbytes.ToString());
                }
                catch (Exception ex)
                {
                    clsLog.WriteLog("compressfinished...", 3, 2);
                }

                // The item is looked up by position, the same way as in ZipFileException.
                cFile fitem = new cFile();
                fitem = (cFile)arrCompItems[(Convert.ToInt32(fcount) - 1)];
                // VssBackupFinished is set only for items queued for VSS. A later ZipFileException
                // call for that item reads this flag to decide between reporting the file and
                // queuing it again.
                if (fitem.VssBackupRequired)
                {
                    fitem.VssBackupFinished = true;
                }
            }
            catch (Exception excp)
            {
                // These lines record the file, the position and the list size, which shows an
                // out-of-range fcount when the lookup fails.
                clsLog.WriteLog("[Debug] ZipFinished: filename = " + fname.ToString(), 0, 1);
                clsLog.WriteLog("[Debug] ZipFinished: fcount = " + fcount.ToString(), 0, 1);
                clsLog.WriteLog("[Debug] ZipFinished: arrCompItems.Count = " + arrCompItems.Count.ToString(), 0, 1);
                clsLog.WriteLog("Exception in ZipFinished. Excp: " + excp.Message, 0, 1);
            }
        }

        //Remove entry from Catalog 
        private void RemoveCatalogEntry_NOFILES(long lSetID, string sFileName)
        {
            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug-Prep] RemoveCatalogEntry_NOFILES - Begin", 0, 2);
            }
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                clsLog.WriteLog("Calling RemoveCatalogEntry_NOFILES() => Begin.", 0, 1);
                // Stopwatch.Start resumes without resetting, so the elapsed time logged at the end
                // is the total across every timed call on swPrepDB.
                swPrepDB.Start();
            }
            string sQry = string.Empty;
            try
            {
                // The shared connection is opened on demand. It is closed and disposed after each
                // call, so the next call again finds it not open and runs
                // Initiate_TempDB_Connection.
                if (oleDB.State != ConnectionState.Open)
                {
                    Initiate_TempDB_Connection();
                }
                OleDbCommand cmd = new OleDbCommand();
                #region FullBackup
                // IsOneLocation selects the Catalog table; otherwise the rows are deleted from
                // Catalog_Temp. ProcessStage is compared as text and only stages 0 and 1 are
                // removed, so rows at later stages are kept.
                if (IsOneLocation)
                {
                    sQry = "Delete From [Catalog] Where SetNameID=" + lSetID + " And (ProcessStage='0' OR ProcessStage='1') And Filename='" + sFileName.Replace(@"'", @"''") + @"'";
                }
                else
                {
                    sQry = "Delete From [Catalog_Temp] Where SetNameID=" + lSetID + " And (ProcessStage='0' OR ProcessStage='1') And Filename='" + sFileName.Replace(@"'", @"''") + @"'";
                }
                #endregion FullBackup

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug-Prep] RemoveCatalogEntry_NOFILES - Delete Query = " + sQry.ToString(), 0, 2);
                }
                cmd.Connection = oleDB;
                cmd.CommandText = sQry;
                try
                {
                    // A result of zero rows is not treated as an error; the count is only written
                    // to the debug log.
                    int intRetQuery = cmd.ExecuteNonQuery();
                    cmd.Dispose();
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug-Prep] RemoveCatalogEntry_NOFILES : Qry Result = " + intRetQuery.ToString(), 0, 2);
                    }
                }
                catch (Exception exc)
                {

                    // Only these three message fragments, matched in lower case, are stored in
                    // sPrep_DBError and written to the session info. Any other query error is only
                    // logged.
                    if (exc.Message.ToString().ToLower().Contains("system resource exceeded") || exc.Message.ToString().ToLower().Contains("unspecified error") || exc.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sPrep_DBError = exc.Message.ToString();
                        WriteBackupErrorinSessioninfo(sPrep_DBError);
                    }
                    clsLog.WriteLog("[Debug-Prep] RemoveCatalogEntry_NOFILES - Qry Error = " + exc.ToString(), 0, 1);
                }
                finally
                {
                    // The connection is closed and disposed whether or not the delete succeeded.
                    oleDB.Close();
                    oleDB.Dispose();
                }
            }
            catch (Exception excp)
            {
                // Catches failures outside the query itself, such as opening the connection or
                // building the query text, and applies the same three-fragment test.
                if (excp.Message.ToString().ToLower().Contains("system resource exceeded") || excp.Message.ToString().ToLower().Contains("unspecified error") || excp.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = excp.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("[Debug-Prep] RemoveCatalogEntry_NOFILES - Error = " + excp.ToString(), 0, 1);
            }
            // Timing output is written only in the DB modes, after the delete, whether or not the
            // delete succeeded.
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                swPrepDB.Stop();
                string tlt = "";
                tlt = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                clsLog.WriteLog("RemoveCatalogEntry_NOFILES() => swPrepDB : " + tlt, 0, 1);
                clsLog.WriteLog("RemoveCatalogEntry_NOFILES() => End.", 0, 1);
                clsLog.WriteLog(" ", 0, 1);
            }
        }

        //Remove entry from Catalog 
        private void RemoveCatalogEntry(long lSetID, string sSubFolder, string sFileName)
        {
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                clsLog.WriteLog("Calling RemoveCatalogEntry() => Begin.", 0, 1);
                swPrepDB.Start();
            }
            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug-Prep] RemoveCatalogEntry - Begin", 0, 2);
            }
            string sQry = string.Empty;
            try
            {
                // The connection is opened on demand because each earlier call ends by closing and
                // disposing it.
                if (oleDB.State != ConnectionState.Open)
                {
                    Initiate_TempDB_Connection();
                }
                OleDbCommand cmd = new OleDbCommand();
                #region FullBackup
                // The table choice and the stage filter match RemoveCatalogEntry_NOFILES; only the
                // extra SubFolder condition differs.
                if (IsOneLocation)
                {
                    sQry = "Delete From [Catalog] Where SetNameID=" + lSetID + " And SubFolder='" + (sSubFolder ?? string.Empty).Replace(@"'", @"''") + "' And (ProcessStage='0' OR ProcessStage='1') And Filename='" + sFileName.Replace(@"'", @"''") + @"'";
                }
                else
                {
                    sQry = "Delete From [Catalog_Temp] Where SetNameID=" + lSetID + " And SubFolder='" + (sSubFolder ?? string.Empty).Replace(@"'", @"''") + "' And (ProcessStage='0' OR ProcessStage='1') And Filename='" + sFileName.Replace(@"'", @"''") + @"'";
                }
                #endregion FullBackup

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug-Prep] RemoveCatalogEntry - Delete Query = " + sQry.ToString(), 0, 2);
                }
                cmd.Connection = oleDB;
                cmd.CommandText = sQry;
                try
                {
                    // The affected row count is logged in the Prep debug modes; zero rows means no
                    // pending entry matched the set, subfolder and name.
                    int intRetQuery = cmd.ExecuteNonQuery();
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug-Prep] RemoveCatalogEntry : Qry Result = " + intRetQuery.ToString(), 0, 2);
                    }
                    cmd.Dispose();
                }
                catch (Exception exc)
                {

                    // The same three fragments as in RemoveCatalogEntry_NOFILES decide whether the
                    // error is also written to the session info.
                    if (exc.Message.ToString().ToLower().Contains("system resource exceeded") || exc.Message.ToString().ToLower().Contains("unspecified error") || exc.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sPrep_DBError = exc.Message.ToString();
                        WriteBackupErrorinSessioninfo(sPrep_DBError);
                    }
                    clsLog.WriteLog("[Debug-Prep] RemoveCatalogEntry - Qry Error = " + exc.ToString(), 0, 1);
                }
                finally
                {
                    // Closing and disposing here happens on every completed query attempt, so
                    // callers never get the connection back open.
                    oleDB.Close();
                    oleDB.Dispose();
                }


            }
            catch (Exception excp)
            {

                // Errors raised before or while preparing the command land here and get the same
                // session-info treatment.
                if (excp.Message.ToString().ToLower().Contains("system resource exceeded") || excp.Message.ToString().ToLower().Contains("unspecified error") || excp.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = excp.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("[Debug-Prep] RemoveCatalogEntry - Error = " + excp.ToString(), 0, 1);
            }
            // Stops the shared stopwatch and logs its running total for this method in the DB
            // modes.
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                swPrepDB.Stop();
                string tlt = "";
                tlt = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                clsLog.WriteLog("RemoveCatalogEntry() => swPrepDB : " + tlt, 0, 1);
                clsLog.WriteLog("RemoveCatalogEntry() => End.", 0, 1);
                clsLog.WriteLog(" ", 0, 1);
            }
        }
    }
}
