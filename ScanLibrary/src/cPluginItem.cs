/*
 * Describes one plugin backup item through auto-properties. The constructor fills the set ID,
 * names, types, paths, writer ID and full-backup stamp. AddSQLItem refills the same fields except
 * WriterId and FullBackupStamp, which keep whatever they held. SetName, LogSN, Error and every
 * status flag but BackupStarted are set by neither, so they start null or false.
 */
namespace ScanLibrary
{
    class cPluginItem
    {
        public int SetID { get; set; }
        public string ItemName { get; set; }
        public string BackupType { get; set; }
        public string DependentFolder { get; set; }
        public string PluginName { get; set; }
        public string PluginExt { get; set; }
        public string FilePath { get; set; }
        public string SetName { get; set; }
        public string FullBackupStamp { get; set; }
        public bool BackupStarted { get; set; }
        public bool BackupFinished { get; set; }
        public bool BackupSucessful { get; set; }
        public string Error { get; set; }
        public string IncrementComponent { get; set; }
        public string PluginBackupType { get; set; }
        public string FileName { get; set; }
        public string WriterId { get; set; }
        public string LogSN { get; set; }
        /// <summary>
        /// Calling this on an existing item overwrites its item fields and clears BackupStarted,
        /// but leaves BackupFinished, BackupSucessful and Error from any earlier run as they were.
        /// </summary>
        public void AddSQLItem(long lngSetId, string sItem, string sBkpType, string sDepFolder, 
                                    string sPluginType, string sPluginExt, 
                                    string strIncrLst, string sBackupType, 
                                    string sFilePath, string strFile)
        {
            // The long is narrowed to int in the default unchecked context, so values beyond int
            // range wrap: 4294967297 becomes 1.
            this.SetID = (int)lngSetId;
            this.ItemName = sItem;
            this.BackupType = sBkpType;
            this.DependentFolder = sDepFolder;
            this.PluginName = sPluginType;
            this.PluginExt = sPluginExt;
            this.FilePath = sFilePath;
            this.IncrementComponent = strIncrLst;
            this.PluginBackupType = sBackupType;
            this.BackupStarted = false;
            this.FileName = strFile;
        }

        public cPluginItem(long lngSetId, string sItem, string sBkpType, string sDepFolder,
                                    string sPluginType, string sPluginExt,
                                    string strIncrLst, string sBackupType,
                                    string sFilePath, string strFile, string strWriterId, string strFullBackupStamp)
        {
            // Same narrowing as in AddSQLItem: 2147483648 would become -2147483648.
            this.SetID = (int)lngSetId;
            this.ItemName = sItem;
            this.BackupType = sBkpType;
            this.DependentFolder = sDepFolder;
            this.PluginName = sPluginType;
            this.PluginExt = sPluginExt;
            this.FilePath = sFilePath;
            this.IncrementComponent = strIncrLst;
            this.PluginBackupType = sBackupType;
            this.BackupStarted = false;
            this.FileName = strFile;
            this.WriterId = strWriterId;
            this.FullBackupStamp = strFullBackupStamp;
        }
    }
}
