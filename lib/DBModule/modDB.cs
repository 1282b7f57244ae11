using System;
using System.Data;
using System.Data.OleDb;
using System.IO;
using Microsoft.Win32;

namespace DBModule
{
    /// <summary>
    /// The product's scan-side catalog writer. It opens the client catalog named in the registry
    /// (Settings: DBType 0 = ClientDB\backup.mdb through Jet, 1 = SQL Server DBServer/DBName
    /// through SQLOLEDB, as the engine's Initiate_MainDB_Connection builds it), adds one [Catalog]
    /// row per selected file (ProcessStage '0', waiting for preparation), tells whether a file
    /// changed since its last catalog row, and reads the global exclude filters (Settings value
    /// GlobalFilters, ';'-separated). Errors are kept in LastError; IsDBOpen tells whether the
    /// catalog could be opened.
    /// </summary>
    public class modDB
    {
        const string SettingsKey = "SOFTWARE\\Quantum Tech, Inc.\\Remote Backup\\Settings";
        OleDbConnection conn;

        public string SecureKey { get; set; }
        public long SetID { get; set; }
        public int EncryptMethod { get; set; }
        public string Extension { get; set; }
        public string Version { get; set; }
        public string SessionLog { get; set; }
        public string ExchTempFolder { get; set; }
        public long FilesSelected { get; set; }
        public long BytesSelected { get; set; }
        public bool IsDBOpen { get; private set; }
        public string LastError { get; private set; } = "";
        /// <summary>Why IsFileModified said no: "Not Modified", or "ERROR" when the check failed.</summary>
        public string SkipReason { get; private set; } = "";

        public modDB()
        {
            try
            {
                conn = new OleDbConnection(ConnectionString());
                conn.Open();
                IsDBOpen = true;
            }
            catch (Exception ex) { LastError = ex.Message; }
        }

        static RegistryKey Settings()
        {
            return Registry.LocalMachine.OpenSubKey(SettingsKey) ?? Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\" + SettingsKey.Substring(9));
        }

        static string ConnectionString()
        {
            using (RegistryKey key = Settings())
            {
                if (Convert.ToInt32(key.GetValue("DBType", 0)) != 1)
                    return "Provider=Microsoft.Jet.OLEDB.4.0; Data Source=" + Convert.ToString(key.GetValue("ClientDB")).TrimEnd('\\') + "\\backup.mdb; Mode=16";
                string user = Convert.ToString(key.GetValue("DBUser", ""));
                string cs = "Provider=SQLOLEDB;Data Source=" + key.GetValue("DBServer") + ";Initial Catalog=" + key.GetValue("DBName") + ";";
                return cs + (user == "" ? "Integrated Security=SSPI;" : "uid=" + user + ";pwd=" + key.GetValue("DBPass") + ";");
            }
        }

        public string[] GetGlobalFilters()
        {
            using (RegistryKey key = Settings())
                return Convert.ToString(key?.GetValue("GlobalFilters", "") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public void CloseDB()
        {
            conn?.Close();
            IsDBOpen = false;
        }

        /// <summary>True when the set has no catalog row for the file yet or the file was written after its last row.</summary>
        public bool IsFileModified(string strFile)
        {
            SkipReason = "";
            try
            {
                var cmd = new OleDbCommand("SELECT MAX([ModifiedDate]) FROM [Catalog] WHERE [SetNameID] = ? AND [FileName] = ?", conn);
                cmd.Parameters.AddWithValue("SetNameID", SetID);
                cmd.Parameters.AddWithValue("FileName", strFile);
                object last = cmd.ExecuteScalar();
                if (last == null || last == DBNull.Value || File.GetLastWriteTime(strFile) > Convert.ToDateTime(last).AddSeconds(1)) return true;
                SkipReason = "Not Modified";
                return false;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                SkipReason = "ERROR";
                return false;
            }
        }

        public bool AppendCatalog(string strFullName, string strStoreName, string strSubFolder, DateTime dtLastWrite, string strPlugin, string strDepFolder, string strBackupStamp, string strBasePatchName, long lngPatchCount, long lngBaseRes, int intPatchType, string strTargetFile, string strFullPFolder)
        {
            try
            {
                var cmd = new OleDbCommand("INSERT INTO [Catalog] ([DateStamp], [SetNameID], [Extension], [File], [Restore], [Status], [Attributes], [Filename], [StoreMethod], [StoreName], [OrigSize], [EncryptMethod], [SubFolder], [Patch], [PatchName], [FullPFolder], [Plugin], [DependentFolder], [DependentSN], [ModifiedDate], [ProcessStage]) VALUES (?, ?, ?, ?, 0, 0, ?, ?, 0, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, '0')", conn);
                long size = File.Exists(strFullName) ? new FileInfo(strFullName).Length : 0;
                object[] values = { DateTime.Now.ToString(), SetID, Extension, Path.GetFileName(strFullName), SecureKey, strFullName, strStoreName, size, EncryptMethod, strSubFolder, intPatchType,
                    strBasePatchName, strFullPFolder, strPlugin, strDepFolder, strBackupStamp, dtLastWrite.ToString() };
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("p" + i, values[i] ?? "");
                return cmd.ExecuteNonQuery() > 0;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }
    }
}
