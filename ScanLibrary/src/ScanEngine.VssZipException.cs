/*
 * Handles the outcome of each file in a preparation pass. NoEnc_NoComp copies a file unchanged
 * into the Cache folder under its encrypted name, moves its catalog row from stage 1 to stage 2
 * through OLE DB (intDBType 0) or RBDBModule (intDBType 1), then bumps the prepared counters.
 * getBackupLocation turns a four-character bit string into the server, local, cloud and C2D
 * transfer flags. ZipProgressEvent keeps lngBytesPrepared in step with compressor progress.
 * VSSZipException sorts a compression failure for the item at 1-based position fcount in
 * arrCompItems: a locked local file with VSS enabled is queued in mcPrepSet for a VSS backup, and
 * every other failure becomes a cExcpFile with code 503 or 527 in aLstVSSzipException.
 */
using System;
using System.IO;
using System.Data.OleDb;
using System.Data;
using System.Data.SqlClient;
using System.Net.NetworkInformation;
using System.Timers;
using System.Diagnostics;
using System.Windows;
using Microsoft.VisualBasic;
using RBDBModule;
using Xceed.FileSystem;

namespace ScanLibrary
{
    public partial class ScanEngine
    {
        #region Events
        /// <summary>
        /// Prepares a file with neither encryption nor compression. Any exception from the copy
        /// reaches the outermost catch, which logs it, so the catalog row and the counters are left
        /// untouched.
        /// </summary>
        private void NoEnc_NoComp(cFile CompItem)
        {
            try
            {
                // The third argument overwrites an existing cache file, so a second run for the
                // same item replaces the earlier copy instead of throwing.
                File.Copy(CompItem.OriginalName, AppendBS(TempPath) + "Cache\\" + CompItem.EncryptedName, true);

                string strSql = string.Empty;

                try
                {
                    // For an intDBType other than 0 or 1 no catalog row is updated, yet the
                    // counters below are still incremented.
                    if (intDBType == 0)
                    {
                        // The finally below closes and disposes oleDB after every update, so each
                        // call finds it not open and calls InitiateConnection first.
                        if (oleDB.State != ConnectionState.Open)
                            InitiateConnection();

                        OleDbCommand mCmd = new OleDbCommand();
                        // CatalogTemp chooses which catalog table the row is updated in; both
                        // database paths make the same choice.
                        string catTable = "[Catalog]";
                        if (CatalogTemp)
                            catTable = "[Catalog_Temp]";

                        // The Where clause matches only rows still at ProcessStage '1'. A row
                        // already at stage 2 matches nothing, so ExecuteNonQuery returns 0 and
                        // only the debug log shows it.
                        strSql = "Update " + catTable + " Set PrepSize=" + CompItem.OriginalSize + ",PrepResult=0,Status=1,EncryptMethod=1,ProcessStage='2' Where SetNameID=" + lngSetID + " And SubFolder=? And ProcessStage='1' And Filename=?";
                        clsLog.WriteLog("[Debug Prep] - strSql(MS Access) = " + strSql.ToString(), 3, 0);
                        mCmd.Connection = oleDB;
                        mCmd.CommandText = strSql;
                        // OLE DB binds "?" placeholders by position, not by name, so SubFolder
                        // must be added before Filename to match their order in strSql.
                        mCmd.Parameters.AddWithValue("@SubFolder", strExtension ?? string.Empty);
                        mCmd.Parameters.AddWithValue("@Filename", CompItem.OriginalName);

                        try
                        {
                            int retVal = mCmd.ExecuteNonQuery();
                            clsLog.WriteLog("[Debug Prep] - retVal = " + retVal.ToString(), 0, 0);
                        }
                        catch (Exception ex)
                        {
                            // Only these Access-style messages are recorded as a session DB error.
                            // Any failure of the update is logged, and the file is not counted as
                            // prepared, as when the SQL Server update throws.
                            if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error")
                                || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                sPrep_DBError = ex.Message.ToString();
                                WriteBackupErrorinSessioninfo(sPrep_DBError);
                            }
                            // Returning here skips the counter updates below, so a failed Access
                            // update leaves the file uncounted.
                            clsLog.WriteLog("(NoEnc_NoComp)" + ex.Message, 0, 2);
                            return;
                        }
                        finally
                        {
                            // Runs on success and on failure alike, so the connection never stays
                            // open between files.
                            oleDB.Close();
                            oleDB.Dispose();
                        }
                    }
                    else if (intDBType == 1)
                    {
                        RBDBModule.DBModule rDBModule = new RBDBModule.DBModule();
                        string catTable = "[Catalog]";
                        if (CatalogTemp)
                            catTable = "[Catalog_Temp]";
                        
                        // This path inlines the values as literals. Each single quote is doubled,
                        // so a name such as O'Neil.txt becomes 'O''Neil.txt' and stays inside one
                        // SQL string.
                        strSql = "Update " + catTable + " Set PrepSize=" + CompItem.OriginalSize + ",PrepResult=0,Status=1,EncryptMethod=1,ProcessStage='2' Where SetNameID=" + lngSetID + " And SubFolder='" + (strExtension ?? string.Empty).Replace("'", "''") + "' And ProcessStage='1' And Filename='" + CompItem.OriginalName.Replace("'", "''") + "'";
                        
                        clsLog.WriteLog("[Debug Prep] - strSql(MS Sql Server) = " + strSql.ToString(), 3, 0);
                        // A result of 0 or less is only logged as False; the file is still counted
                        // below.
                        if (rDBModule.UpdateRecordstoDB(strSql, sDBDatabase, sDBServer, sDBUser, sDBPass) > 0)
                        {
                            clsLog.WriteLog("[Debug Prep] - retVal = True", 3, 0);
                        }
                        else
                        {
                            clsLog.WriteLog("[Debug Prep] - retVal = False", 3, 0);
                        }
                    }

                    // Reached only when the chosen update did not throw; the set object and the
                    // engine's own fields are both advanced.
                    mcPrepSet.IncrementFilesPrepared();
                    mlngFilesPrepared = mlngFilesPrepared + 1;
                    lngBytesPrepared = lngBytesPrepared + 1;
                }
                catch (Exception ex)
                {
                    // Catches failures of InitiateConnection and of the SQL Server update. Nothing
                    // is logged unless the message matches one of these three texts, and the
                    // counters above are skipped.
                    if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error")
                        || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sPrep_DBError = ex.Message.ToString();
                        WriteBackupErrorinSessioninfo(sPrep_DBError);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached mainly when File.Copy fails. Unlike the inner catch, it always writes
                // the message to the log.
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error")
                    || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sPrep_DBError = ex.Message.ToString();
                        WriteBackupErrorinSessioninfo(sPrep_DBError);
                    }
                clsLog.WriteLog("(NoEnc_NoComp)" + ex.Message, 0, 2);
            }
        }
        #endregion Events

        #region Internal (Non-Public) Methods
		/// <summary>
		/// Sets transfer flags from a string of four '0'/'1' characters in the order server, local,
		/// cloud, C2D. A flag is only ever set to true here, so a flag raised by an earlier call
		/// stays raised.
		/// </summary>
		private void getBackupLocation(string bLocationBits)
        {
            // The debug lines in this file are written only when strNpLog is "Prep", "PrepP" or
            // "True".
            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug-Prep] - getBackupLocation() - Begin", 0, 2);
                clsLog.WriteLog("[Debug-Prep] - getBackupLocation() - BackupLocation = " + bLocationBits.ToString(), 0, 2);
            }

            try
            {
                string sBkLocationBits = string.Empty;
                // "1001" is rewritten to "0001", so server transfer is dropped whenever it comes
                // with C2D. For "1001" only bIsC2DTrans is set, while "1100" sets bIsServerTrans
                // and bIsLocalTrans.
                if (bLocationBits.ToString() == "1001")
                    sBkLocationBits = "0001";
                else
                    sBkLocationBits = bLocationBits.ToString();

                // A string shorter than four characters throws IndexOutOfRangeException at the
                // first missing index. The empty catch swallows it, and flags set before that
                // point remain set.
                char[] tempCh = sBkLocationBits.ToCharArray();

                if (tempCh[0].ToString() == "1")
                    bIsServerTrans = true;

                if (tempCh[1].ToString() == "1")
                    bIsLocalTrans = true;

                if (tempCh[2].ToString() == "1")
                    bIsCloudTrans = true;

                if (tempCh[3].ToString() == "1")
                    bIsC2DTrans = true;

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug-Prep] - getBackupLocation() - bIsServerTrans= " + bIsServerTrans.ToString(), 0, 2);
                    clsLog.WriteLog("[Debug-Prep] - getBackupLocation() - bIsLocalTrans= " + bIsLocalTrans.ToString(), 0, 2);
                    clsLog.WriteLog("[Debug-Prep] - getBackupLocation() - bIsCloudTrans= " + bIsCloudTrans.ToString(), 0, 2);
                    clsLog.WriteLog("[Debug-Prep] - getBackupLocation() - bIsC2DTrans= " + bIsC2DTrans.ToString(), 0, 2);
                }
                    

            }
            catch (Exception errMsg)
            {

            }
        }

        /// <summary>
        /// Progress callback from the compressor. The parameters are logged before the
        /// Multiprocessor check, so they appear in the log even when no total is updated.
        /// </summary>
        private void ZipProgressEvent(string fname, long processedbytes, long totalbytes)
        {          
            clsLog.WriteLog("[Debug Prep] - ZipProgressEvent: Begin", 3, 2);
            clsLog.WriteLog("[Debug Prep] - ZipProgressEvent: filename = " + fname.ToString(), 3, 2);
            clsLog.WriteLog("[Debug Prep] - ZipProgressEvent: processedbytes = " + processedbytes.ToString(), 3, 2);
            clsLog.WriteLog("[Debug Prep] - ZipProgressEvent: totalbytes = " + totalbytes.ToString(), 3, 2);
            
            try
            {
                // With Multiprocessor set, lngBytesPrepared is not touched here at all.
                if (Multiprocessor == true)
                    return;
                
				// Sets the total instead of adding to it: mlngBytesPrepared is the base and
				// processedbytes the running count for the current file. A base of 1000 with 250
				// processed gives 1250, and a later callback with 400 gives 1400 rather than 1650.
				lngBytesPrepared = mlngBytesPrepared + processedbytes;
                
            }
            catch (Exception errMsg)
            {
                
            }

        }

        /// <summary>
        /// Handles a compression failure reported by the zip engine for one file. Any exception,
        /// including an fcount outside arrCompItems, is swallowed by the outer catch, and then
        /// nothing is recorded for the file.
        /// </summary>
        private void VSSZipException(string fname, string compname, DateTime moddate, string ExcepMessage, long fcount)
        {
            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug Prep] - VSSZipException: Begin", 0, 2);
                clsLog.WriteLog("[Debug Prep] - VSSZipException: filename = " + fname.ToString(), 0, 2);
                clsLog.WriteLog("[Debug Prep] - VSSZipException: fcount = " + fcount.ToString(), 0, 2);
                clsLog.WriteLog("[Debug Prep] - VSSZipException: arrCompItems.Count = " + arrCompItems.Count.ToString(), 0, 2);
            }
            
            try
            {
                cFile fitem = new cFile();
                // fcount is 1-based: an fcount of 1 selects arrCompItems[0].
                fitem = ((cFile)(arrCompItems[Convert.ToInt32(fcount) - 1]));
                // The item is marked as finished with compression even though it failed, so it is
                // not treated as still in progress.
                fitem.CompressComplete = true;
                cExcpFile zipFileEx = new cExcpFile();
                // This message is treated as the sign of a file locked by another process. Every
                // other message goes to the else branch further down.
                if (ExcepMessage.ToLower().Contains("could not be opened for reading"))
                {
                    // Only a file on a local drive with bEnableVSS set can be retried from a
                    // shadow copy. Otherwise the else branch records a 527 error.
                    if ((isFileLocal(fname.ToString())) && (bEnableVSS == true))
                    {
                        // errorCode 503 --> file lock
                        bool bVssBackupDone = false;
                        try
                        {
                            // A VSS copy already exists and is marked finished, so the file failed
                            // even from the snapshot. It is recorded as a 503 error and is not
                            // queued again.
                            if (File.Exists(fitem.VssBackupFile) && fitem.VssBackupFinished == true)
                            {
                                zipFileEx.EMessage = "File cannot be accessed";
                                zipFileEx.ErrorCode = 503;
                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") clsLog.WriteLog("[Debug-Prep] ZipFileException[1]: Invoke RemoveCatalogEntry --> [SetID] "
                                    + lngSetID.ToString() + " [SubFolder] " + sSubFolderforCompress.ToString()
                                    + " [FileName] " + fname.ToString(), 0, 2);

                                clsLog.WriteLog("[Debug-Prep] Invoke RemoveCatalogEntry[1] for SetID " + lngSetID.ToString() + " [SubFolder] " + sSubFolderforCompress.ToString()
                                    + " [FileName] " + fname.ToString(), 3, 2);
                                bVssBackupDone = true;
                            }
                            else
                            {
                                // Delete the itemp.
                                if (File.Exists(AppendBS(VssTempFolder) + fitem.CompressedName))
                                {
                                    // Clears out any leftover compressed copy in VssTempFolder
                                    // before the file is queued again.
                                    File.Delete(AppendBS(VssTempFolder) + fitem.CompressedName);
                                    if (File.Exists(AppendBS(VssTempFolder) + fitem.CompressedName)){
                                        // If the first delete left the file in place, its
                                        // attributes are reset to Normal, which clears a read-only
                                        // flag, and the delete is tried once more.
                                        File.SetAttributes(AppendBS(VssTempFolder) + fitem.CompressedName, System.IO.FileAttributes.Normal);
                                        File.Delete(AppendBS(VssTempFolder) + fitem.CompressedName);                                        
                                    }
                                }
                            }
                        }
                        catch (Exception reason)
                        {
                        }

                        // Queues the item for a VSS backup. The early return below means no
                        // cExcpFile is added to aLstVSSzipException for it.
                        if (!bVssBackupDone)
                        {
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Debug Prep] - Add files to VSS. FileName = " + fitem.OriginalName, 0, 2);
                                clsLog.WriteLog("Vss [Filename] = " + fname.ToString(), 0, 8);
                            }

                            fitem.VssBackupRequired = true;
                            fitem.PrepFinished = false;
                            fitem.VssBackupFinished = false;
                            // The file moves from the loaded count into the VSS-required count, so
                            // it is not reported as a prepared failure while it waits for the
                            // snapshot.
                            mcPrepSet.IncrementVssRequiredFileCount();
                            mcPrepSet.DecrementFilesLoaded();
                            fitem.ErrorNumber = 0;
                            fitem.ModDate = moddate;

                            // VssOriginalFilename is the plain file name under VssTempFolder,
                            // while VssBackupFile adds the set's VSSFileIndex as a prefix. For
                            // index 7 and C:\data\a.txt they are VssTempFolder\a.txt and
                            // VssTempFolder\7a.txt.
                            fitem.VssOriginalFilename = AppendBS(VssTempFolder) + FileNameOnly(fitem.OriginalName);
                            clsLog.WriteLog("[Open File] File added for VSS backup. Filename: " + fname.ToString(), 1, 1);
                            clsLog.WriteLog("[Open File] File added for VSS backup. VssBackupFile[mcPrepSet.VSSFileIndex]: " + mcPrepSet.VSSFileIndex.ToString(), 3, 2);
                            fitem.VssBackupFile = AppendBS(VssTempFolder) + mcPrepSet.VSSFileIndex + FileNameOnly(fitem.OriginalName);
                            fitem.VssBackupFileIndex = mcPrepSet.VSSFileIndex;
                            clsLog.WriteLog("[Open File] File added for VSS backup. VssBackupFile[fitem.VssBackupFileIndex]: " + fitem.VssBackupFileIndex.ToString(), 3, 2);
                            
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                            {
                                clsLog.WriteLog("[Open File] File added for VSS backup. Filename Actual Location: " + fitem.OriginalName, 0, 2);
                                clsLog.WriteLog("[Open File] File added for VSS backup. Filename VSS Location: " + fitem.VssOriginalFilename, 0, 2);
                                clsLog.WriteLog("[Open File] File added for VSS backup. Filename Backup Location: " + fitem.VssBackupFileIndex, 0, 2);
                            }

                            mcPrepSet.AddFileToVSSCollection(fitem);
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") clsLog.WriteLog("File Added to collection", 0, 2);
                            return;
                        }
                    }
                    else
                    {
                        // Reached when the file is not local or VSS is disabled. Each branch sets
                        // code 527 with a reason text, and the entry is added at the end of the
                        // method.
                        try
                        {
                            if (!isFileLocal(fname.ToString()))
                            {
                                clsLog.WriteLog("(527) File in locked status and cannot be backed up. Filename: " + fname
                                    + " Reason: File not on local drive(s).", 0, 1);
                                zipFileEx.EMessage = "File in locked status and cannot be backed up. Filename: " + fname
                                    + " Reason: File not on local drive(s).";
                                zipFileEx.ErrorCode = 527; //errorCode 527 --> file locked, backup unsuccessful
                            }
                            else if (bEnableVSS == false)
                            {
                                clsLog.WriteLog("(527) File in locked status and cannot be backed up. Filename: " + fname
                                    + " Reason: VSS support Disabled", 0, 1);
                                zipFileEx.EMessage = "File in locked status and cannot be backed up. Filename: " + fname
                                    + " Reason: VSS support Disabled";
                                zipFileEx.ErrorCode = 527; //errorCode 527 --> file locked, backup unsuccessful
                            }                            
                            else
                            {
                                clsLog.WriteLog("(527) File in locked status and cannot be backed up. Filename: " + fname
                                    + " Reason: " + ExcepMessage.ToString(), 0, 1);
                                zipFileEx.EMessage = "File in locked status and cannot be backed up. Filename: " + fname
                                    + " Reason: " + ExcepMessage.ToString(); 
                                zipFileEx.ErrorCode = 527; //errorCode 527 --> file locked, backup unsuccessful
                            }
                        }
                        catch (Exception reason)
                        {
                        }

                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") clsLog.WriteLog("[Debug-Prep] ZipFileException[2]: Invoke RemoveCatalogEntry --> [SetID] "
                            + lngSetID.ToString() + " [SubFolder] " + sSubFolderforCompress.ToString()
                            + " [FileName] " + fname.ToString(), 0, 2);

                        clsLog.WriteLog("[Debug-Prep] Invoke RemoveCatalogEntry[2] for SetID " + lngSetID.ToString() + " [SubFolder] " + sSubFolderforCompress.ToString()
                            + " [FileName] " + fname.ToString(), 3, 2);
                    }
                }
                else
                {
                    // Handles every failure other than a locked file. A "No File Exception" for a
                    // path that does exist is handled like any other error and gets the 503
                    // permission message.
                    bool bfileExist = false;
                    if (ExcepMessage.ToString() == "No File Exception")
                    {
                        if (File.Exists(fname))
                            bfileExist = true;
                        else
                            bfileExist = false;
                    }

                    if (ExcepMessage.ToString() == "No File Exception" && !bfileExist)
                    {
                        try
                        {
                            // A directory reported as a missing file is only logged and not
                            // counted. It still reaches the final block and is stored with the
                            // default "File cannot be accessed" message and code 503.
                            if (Directory.Exists(fname))
                            {
                                clsLog.WriteLog("PREP WARN-3: This is directory not file " + fname.ToString(), 0, 0);
                            }
                            else
                            {                                
                                // sListWarning holds every path already warned about, so each
                                // missing path is warned about and counted at most once in this
                                // branch.
                                if (!sListWarning.Exists(element => element == fname.ToString()))
                                {
                                    clsLog.WriteLog("PREP WARN-3: Either this File/Folder cannot be accessed, or has been deleted. " + fname.ToString(), 0, 0);
                                    clsLog.WriteLog("WARN: Either this File/Folder cannot be accessed, or has been deleted. " + fname.ToString(), 0, 1);
                                    sListWarning.Add(fname.ToString());
                                    // mcPrepSet can be null. In that case no counter is changed
                                    // and only the last file name is recorded.
                                    if (mcPrepSet != null) // added for ForDownload zip (FTP).
                                    {
                                        if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") // i.e. for debugging
                                        {
                                            clsLog.WriteLog("[Debug-Prep] - mcPrepSet.IncrementFilesNotPrepared - 3", 0, 2);
                                            clsLog.WriteLog("[Debug-Prep] - mlngFilesNotPrepared+1 - IV", 0, 2);
                                            clsLog.WriteLog("[Debug-Prep] - strFileNameNotPrep = " + strFileNameNotPrep.ToString(), 0, 2);
                                            clsLog.WriteLog("[Debug-Prep] - fname = " + fname.ToString(), 0, 2);
                                        }
                                        // strFileNameNotPrep holds the last file counted as not
                                        // prepared. This blocks a second count only when the same
                                        // file is reported twice in a row, not when its reports
                                        // come apart.
                                        if (strFileNameNotPrep.ToString() != fname.ToString())
                                        {
                                            clsLog.WriteLog("[Debug-Prep] - Increment file not prepared object-3", 3, 2);
                                            mcPrepSet.IncrementFilesNotPrepared();
                                            strFileNameNotPrep = fname.ToString();
                                            clsLog.WriteLog("File not prepared-[ZipExcep-3] [Filename] = [" + mlngFilesNotPrepared.ToString() + "] " + fitem.OriginalName.ToString(), 0, 4);
                                        }
                                    }
                                    else
                                    {
                                        clsLog.WriteLog("[Debug-Prep] - Increment file not prepared variables-3", 3, 2);
                                        strFileNameNotPrep = fname.ToString();
                                    }
                                }
                            }
                        }
                        catch (Exception reason)
                        {
                        }
                    }                    
                    else
                    {
                        // Any other compression error is logged and recorded as 503 with advice to
                        // adjust permissions or encryption.
                        clsLog.WriteLog("Exception during compression[ZipExcep-1]. Filename: " + fname + " ExcpMessage: " + ExcepMessage, 0, 0);
                        
                        clsLog.WriteLog("Error while processing filename: " + fname + ", ExcpMessage: Adjust file permission and/or encryption property and retry backup.", 0, 1);
                        zipFileEx.EMessage = "Adjust file permission and/or encryption property and retry backup.";
                        zipFileEx.ErrorCode = 503; //errorCode 503 --> file open, backup unsuccessful

                        if (mcPrepSet != null) // added for ForDownload zip (FTP).
                        {
                            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") // i.e. for debugging
                            {
                                clsLog.WriteLog("[Debug-Prep] - mcPrepSet.IncrementFilesNotPrepared - 3", 0, 2);
                                clsLog.WriteLog("[Debug-Prep] - mlngFilesNotPrepared+1 - IV", 0, 2);
                                clsLog.WriteLog("[Debug-Prep] - strFileNameNotPrep = " + strFileNameNotPrep.ToString(), 0, 2);
                                clsLog.WriteLog("[Debug-Prep] - fname = " + fname.ToString(), 0, 2);
                            }
                            // Uses the same check on the last file counted as the missing-file
                            // branch, so one file is counted at most once across both branches
                            // when its reports come one after another.
                            if (strFileNameNotPrep.ToString() != fname.ToString())
                            {
                                clsLog.WriteLog("[Debug-Prep] - Increment file not prepared object-3", 3, 2);
                                mcPrepSet.IncrementFilesNotPrepared();
                                strFileNameNotPrep = fname.ToString();
                                clsLog.WriteLog("File not prepared-[ZipExcep-3] [Filename] = [" + mlngFilesNotPrepared.ToString() + "] " + fitem.OriginalName.ToString(), 0, 4);
                            }
                        }
                        else
                        {
                            clsLog.WriteLog("[Debug-Prep] - Increment file not prepared variables-3", 3, 2);
                            strFileNameNotPrep = fname.ToString();
                        }
                    }


                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True") clsLog.WriteLog("[Debug-Prep] ZipFileException[3]: Invoke RemoveCatalogEntry --> [SetID] "
                        + lngSetID.ToString() + " [SubFolder] " + sSubFolderforCompress.ToString()
                        + " [FileName] " + fname.ToString(), 0, 2);

                    clsLog.WriteLog("[Debug-Prep] Invoke RemoveCatalogEntry[3] for SetID " + lngSetID.ToString() + " [SubFolder] " + sSubFolderforCompress.ToString()
                        + " [FileName] " + fname.ToString(), 3, 2);
                }

                // All paths that did not return above reach this point. The entry always gets a
                // message and a nonzero code: an empty message becomes "File cannot be accessed"
                // and a code of 0 becomes 503.
                try
                {
                    zipFileEx.OriginalName = fname;
                    zipFileEx.EncryptedName = compname;
                    // SubFolder comes from Extension, while the catalog update in NoEnc_NoComp
                    // uses strExtension for the same column.
                    zipFileEx.SubFolder = Extension.ToString();
                    if (string.IsNullOrEmpty(zipFileEx.EMessage))
                        zipFileEx.EMessage = "File cannot be accessed";

                    if (zipFileEx.ErrorCode == 0)
                        zipFileEx.ErrorCode = 503; //errorCode 503 --> file open, backup unsuccessful

                    // The entry is kept in aLstVSSzipException. If building it throws, the empty
                    // catch drops it and the file leaves no entry there.
                    aLstVSSzipException.Add(zipFileEx);
                }
                catch (Exception exreason)
                {
                }

            }
            catch (Exception errfunc)
            {
            }
        }
        #endregion Non-public Methods
    }
}
