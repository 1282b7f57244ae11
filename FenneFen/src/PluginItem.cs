/*
 * Describes one plugin by file name, folder, backup type and two mode flags.
 */
namespace FenneFen { 
    public class PluginItem{
        public string Filename { get; set; }
        public string Folder { get; set; }
        public string BackupType { get; set; }
        public bool ComponentMode { get; set; }
        public bool HasMoreRestore { get; set; }

        /// <summary>
        /// Folder is not set here and stays null until assigned.
        /// </summary>
        public PluginItem(string strFilename, string strBackupType, bool bMoreRestore, bool bCompMode)
        {
            this.Filename = strFilename;
            this.BackupType = strBackupType;
            this.HasMoreRestore = bMoreRestore;
            this.ComponentMode = bCompMode;
        }
    }
}
