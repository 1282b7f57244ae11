using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using Microsoft.Win32;

namespace RBExch2010
{
    /// <summary>
    /// What the plug-in reads from the backup catalog: the temp folder (Preferences.TempPath) and the
    /// last backup of an item. The catalog is found through the client's Settings key, as the backup
    /// engine finds it: DBType 0 the Access file ClientDB\backup.mdb, 1 SQL Server (DBServer, DBName,
    /// DBUser, DBPass; no user means Windows sign-in).
    /// </summary>
    public static class DBModule
    {
        /// <summary>Time of the item's last backup, set by CheckBackupType; DateTime.MinValue when it has none.</summary>
        public static DateTime LastBackupTime;

        /// <summary>The catalog's temp folder with "Exchange Server\" added, as the backup engine and the restore program build it.</summary>
        public static string GetTempPath()
        {
            string TempPath = "";
            try
            {
                TempPath = Convert.ToString(Scalar("SELECT [TempPath] FROM [Preferences]"));
            }
            catch (Exception Ex)
            {
                clsLog.WriteLog("[Error] GetTempPath: " + Ex.Message, 0, 0);
            }
            if (TempPath == "")
                TempPath = @"C:\Temp\Rbackup\";
            return session.AppendBS(session.AppendBS(TempPath) + "Exchange Server");
        }

        /// <summary>
        /// True when the item needs a full backup: the set's catalog holds no Exchange file under its path
        /// yet. Otherwise LastBackupTime is the newest one's time, from which the incremental backup runs.
        /// </summary>
        public static bool CheckBackupType(string ItemPath, long SetID)
        {
            LastBackupTime = DateTime.MinValue;
            try
            {
                object last = Scalar("SELECT MAX([DateStamp]) FROM [Catalog] WHERE [SetNameID] = @SetNameID AND [Plugin] = 'Exchange Server' AND [File] LIKE @File",
                    "@SetNameID", SetID, "@File", ItemPath + "%");
                if (last is DateTime)
                {
                    LastBackupTime = (DateTime)last;
                    return false;
                }
            }
            catch (Exception Ex)
            {
                clsLog.WriteLog("[Error] CheckBackupType: " + Ex.Message, 0, 1);
            }
            return true;
        }

        // Runs a query on the catalog; its parameters come as name, value pairs, in order (OleDb binds by position).
        private static object Scalar(string sql, params object[] parameters)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\FennoVik, Inc.\Remote Backup\Settings", false);
            if (key == null)
                key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\FennoVik, Inc.\Remote Backup\Settings", false);
            if (key == null)
                throw new Exception("Catalog settings not found");

            IDbConnection conn;
            if (Convert.ToInt32(key.GetValue("DBType", 0)) == 1)
            {
                string user = Convert.ToString(key.GetValue("DBUser", ""));
                conn = new SqlConnection("Data Source=" + key.GetValue("DBServer") + ";Initial Catalog=" + key.GetValue("DBName") + ";" +
                    (user == "" ? "Integrated Security=SSPI;" : "User ID=" + user + ";Password=" + key.GetValue("DBPass") + ";"));
            }
            else
            {
                conn = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0; Data Source=" + session.AppendBS(Convert.ToString(key.GetValue("ClientDB"))) + "backup.mdb; Mode=16");
            }

            using (conn)
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    for (int i = 0; i < parameters.Length; i += 2)
                    {
                        IDbDataParameter p = cmd.CreateParameter();
                        p.ParameterName = (string)parameters[i];
                        p.Value = parameters[i + 1];
                        cmd.Parameters.Add(p);
                    }
                    return cmd.ExecuteScalar();
                }
            }
        }
    }
}
