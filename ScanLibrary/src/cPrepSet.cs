/*
 * Keeps one prep run's counters and a dictionary of open files that need VSS handling, keyed by
 * each cFile's OriginalName. Files enter through AddFileToVSSCollection. VSSOpenFilesList returns
 * those still required, unfinished and not prepped. UpdateVssOpenFileList marks a batch finished
 * and sorts each file into the copy-done or copy-error count by whether its backup file exists and
 * is nonempty. CheckVSSCollection then hands each finished entry back once and removes it. The
 * dictionary holds the caller's cFile objects, so flags set in one method are seen by the others.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ScanLibrary
{
    class cPrepSet
    {

        /// <summary>
        /// The required count grows with every flagged file, while the process count below also
        /// drops as files finish, so it tracks how many are still pending.
        /// </summary>
        private long m_lngVssRequiredFileCount = 0;
        private long m_lngVssFileProcessCount = 0;
        private long m_lngVssCopyDoneCount = 0;
        private long m_lngVssCopyErrorCount = 0;
        private bool m_bOpenFileBackupStarted = false;
        private bool m_bOpenFileBackupFinished = false;
        private bool m_bVssVariablesReset = false;
        /// <summary>
        /// Bumped only alongside the required count and never decremented here, so it yields a
        /// distinct, growing value for each file added during a run.
        /// </summary>
        private long m_lngVSSFileIndex = 0;


        private long mlngFilesPrepared = 0;
        private long mlngFilesNotPrepared = 0;
        private long mlngLoadedCount = 0;
        /// <summary>
        /// Sum of prepared and not-prepared increments since it was last set; e.g. 3 prepared and 2
        /// not gives 5.
        /// </summary>
        private long mlngBatchFilesProcessed = 0;

        public long LoadedCount
        {
            get { return mlngLoadedCount; }
            set { mlngLoadedCount = value; }
        }
        public long BatchFilesProcessed
        {
            get { return mlngBatchFilesProcessed; }
            set { mlngBatchFilesProcessed = value; }
        }
        public long FilesPrepared
        {
            get { return mlngFilesPrepared; }
            set { mlngFilesPrepared = value; }
        }
        public long FilesNotPrepared
        {
            get { return mlngFilesNotPrepared; }
            set { mlngFilesNotPrepared = value; }
        }

        public Dictionary<string, cFile> mColOpenFiles = new Dictionary<string, cFile>();

        public long VssRequiredFileCount
        {
            get { return m_lngVssRequiredFileCount; }
            set { m_lngVssRequiredFileCount = value; }
        }
        
        public long VssFileCopyDoneCount
        {
            get { return m_lngVssCopyDoneCount; }
            set { m_lngVssCopyDoneCount = value; }
        }
        
        public long VssFileCopyErrorCount
        {
            get { return m_lngVssCopyErrorCount; }
            set { m_lngVssCopyErrorCount = value; }
        }
        
        public bool VssOpenFileBackupStarted
        {
            get { return m_bOpenFileBackupStarted; }
            set { m_bOpenFileBackupStarted = value; }
        }
        
        public bool VssOpenFileBackupFinished
        {
            get { return m_bOpenFileBackupFinished; }
            set { m_bOpenFileBackupFinished = value; }
        }
        
        public long VssFileProcessCount
        {
            get { return m_lngVssFileProcessCount; }
            set { m_lngVssFileProcessCount = value; }
        }

        public void DecrementVssFileProcessCount()
        {
            // Floors the pending count at zero, so an extra decrement cannot push it negative.
            if (m_lngVssFileProcessCount > 0)
            {
                m_lngVssFileProcessCount--;
            }
        }

        /// <summary>
        /// One call advances three counters; e.g. after three calls from zero, required, pending
        /// and index are all 3, and once one file is finished pending drops to 2.
        /// </summary>
        public void IncrementVssRequiredFileCount()
        {
            m_lngVssRequiredFileCount++;
            m_lngVssFileProcessCount++;
            m_lngVSSFileIndex++;
        }

        public void IncrementVssFileCopyDoneCount()
        {
            m_lngVssCopyDoneCount++;
        }

        public void IncrementVssFileCopyErrorCount()
        {
            m_lngVssCopyErrorCount++;
        }

        public long VSSFileIndex
        {
            get { return m_lngVSSFileIndex; }
            set { m_lngVSSFileIndex = value; }
        }

        /// <summary>
        /// Both outcome counters also advance the batch total, so incrementing BatchFilesProcessed
        /// separately for the same file would count it twice.
        /// </summary>
        public void IncrementFilesNotPrepared()
        {
            mlngFilesNotPrepared++;
            mlngBatchFilesProcessed++;
        }

        public void IncrementFilesPrepared()
        {
            mlngFilesPrepared++;
            mlngBatchFilesProcessed++;
        }

        public void IncrementFilesLoaded()
        {
            mlngLoadedCount++;
        }

        public void DecrementFilesLoaded()
        {
            if (mlngLoadedCount > 0) //prevent negative total
            {
                mlngLoadedCount--;
            }
        }


        public void AddFileToVSSCollection(cFile fitem)
        {
            try
            {
                // ContainsKey keeps a second file with the same OriginalName from throwing: the
                // first entry stays and the later one is dropped. The empty branch below cannot
                // collide.
                if (this.mColOpenFiles.Count > 0)
                {
                    if (!this.mColOpenFiles.ContainsKey(fitem.OriginalName))
                    { 
                        this.mColOpenFiles.Add(fitem.OriginalName, fitem); 
                    }
                }
                else
                { 
                    this.mColOpenFiles.Add(fitem.OriginalName, fitem); 
                }
            }
            catch (Exception ex)
            {
                // A null item or null OriginalName throws; the error goes to the backup log at
                // level 0, and the file is not added.
                clsLog.WriteLog("Error in AddFileToVSSCollection(), excp: " + ex.Message, 0, 1);
            }
        }

        public void ResetVssCollection()
        {
            // Only the dictionary is emptied; every counter and flag keeps its value.
            this.mColOpenFiles.Clear();
        }

        /// <summary>
        /// Returns the stored entry only when its VssBackupFinished is true, and removes it so a
        /// second call with that name returns null. An unknown name or an unfinished entry also
        /// yields null. The stored object is matched by name only, so it may be a different
        /// instance from the argument.
        /// </summary>
        public cFile CheckVSSCollection(cFile cfileitem)
        {
            try
            {
                if (this.mColOpenFiles.Count > 0)
                {
                    cFile cf;
                    if (mColOpenFiles.TryGetValue(cfileitem.OriginalName, out cf))
                    {
                        if (cf.VssBackupFinished)
                        {
                            this.mColOpenFiles.Remove(cfileitem.OriginalName);
                            return cf;
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else
                    {
                        return null;
                    }                        
                }
                else
                { 
                    return null; 
                }
            }
            catch (Exception ex)
            {
                clsLog.WriteLog("Error in CheckVssCollection(), excp: " + ex.Message, 0, 1);
                return null;
            }
        }

        /// <summary>
        /// Builds a fresh dictionary, leaving mColOpenFiles unchanged, of entries not yet prepped
        /// that require VSS and are unfinished. It is empty when none qualify and null only after
        /// an exception, so callers must test for both.
        /// </summary>
        public Dictionary<string, cFile> VSSOpenFilesList()
        {
            try
            {
                Dictionary<string, cFile> vssOpenFiles = new Dictionary<string, cFile>();
                if (this.mColOpenFiles.Count > 0)
                {
                    foreach (System.Collections.Generic.KeyValuePair<string, cFile> kvp in mColOpenFiles)
                    {
                        cFile cfileitem = new cFile();
                        cfileitem = kvp.Value;
                        if ((!cfileitem.PrepFinished) && (cfileitem.VssBackupRequired) && (!cfileitem.VssBackupFinished))
                        {
                            // Level 3 on log type 2, so this line reaches the scan log only when
                            // clsLog.intLogLevel is at least 3.
                            clsLog.WriteLog("VSSOpenFilesList: cfileitem.OriginalName = " + cfileitem.OriginalName.ToString(), 3, 2);
                            vssOpenFiles.Add(cfileitem.OriginalName, cfileitem);
                        }
                    }
                }
                return vssOpenFiles;                    
            }
            catch (Exception ex)
            {
                clsLog.WriteLog("Error in VSSOpenFilesList(), excp: " + ex.Message, 0, 1);
                return null; 
            }
        }

        /// <summary>
        /// Each entry is first marked finished, not in progress and not compressed, and the pending
        /// count drops; only then is its copy judged by whether VssBackupFile exists with a nonzero
        /// length.
        /// </summary>
        public void UpdateVssOpenFileList(Dictionary<string, cFile> vssOpenFiles)
        {
            try
            {
                cFile cfileitem;
                foreach (System.Collections.Generic.KeyValuePair<string, cFile> kvp in vssOpenFiles)
                {
                    cfileitem = kvp.Value;
                    cfileitem.VssBackupFinished = true;
                    cfileitem.InProgress = false;
                    cfileitem.CompressComplete = false;
                    DecrementVssFileProcessCount();
                    clsLog.WriteLog("[UpdateVssOpenFileList]: cFileItem.VssBackupFile = " + cfileitem.VssBackupFile.ToString(), 3, 2);
                    clsLog.WriteLog("[UpdateVssOpenFileList]: cFileItem.VssOriginalFilename = " + cfileitem.VssOriginalFilename.ToString(), 3, 2);
                    if (File.Exists(cfileitem.VssBackupFile))
                    {
                        long tempSize = new FileInfo(cfileitem.VssBackupFile).Length;
                        clsLog.WriteLog("[UpdateVssOpenFileList]: cFileItem.VssBackupFile[Size] = " + tempSize.ToString(), 3, 2);
                        // A backup file that exists but has zero bytes counts as a failed copy,
                        // just like a missing one.
                        if (tempSize > 0)
                        {
                            clsLog.WriteLog("[UpdateVssOpenFileList]-[Success]: cFileItem.VssBackupFile = " + cfileitem.VssBackupFile.ToString() + " [Success]", 3, 2);
                            IncrementVssFileCopyDoneCount();
                        }
                        else
                        {
                            clsLog.WriteLog("[UpdateVssOpenFileList]-[Failed]: cFileItem.VssBackupFile = " + cfileitem.VssBackupFile.ToString() + " [Failed]", 3, 2);
                            IncrementVssFileCopyErrorCount();
                            // A failed file is closed out with status RBS_PREPARED (4), a
                            // not-prepared count, PrepFinished set and error 528, so
                            // VSSOpenFilesList no longer returns it.
                            cfileitem.BackupStatus = constants.RBS_PREPARED;
                            IncrementFilesNotPrepared();
                            cfileitem.PrepFinished = true;
                            cfileitem.ErrorNumber = 528;
                            cfileitem.ErrorString = "VSS Open File Backup Failed";
                        }
                    }
                    else
                    {
                        clsLog.WriteLog("[UpdateVssOpenFileList]-[Failed]: cFileItem.VssBackupFile = " + cfileitem.VssBackupFile.ToString() + " [Failed]", 3, 2);
                        IncrementVssFileCopyErrorCount();
                        cfileitem.BackupStatus = constants.RBS_PREPARED;
                        IncrementFilesNotPrepared();
                        cfileitem.PrepFinished = true;
                        cfileitem.ErrorNumber = 528;
                        cfileitem.ErrorString = "VSS Open File Backup Failed";
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a null VssBackupFile failing at ToString, ends the loop
                // here: entries already handled stay updated, and the rest keep their old state.
                clsLog.WriteLog("Error in UpdateVssOpenFileList(), excp: " + ex.Message, 0, 1);
            }
        }
        
    }
}
