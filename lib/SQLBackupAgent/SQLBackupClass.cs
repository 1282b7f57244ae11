using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;

namespace SQLBackupAgent
{
    /// <summary>
    /// The product's SQL Server backup agent (the coclass of _SQLBackup) on the restore side: on the
    /// SQL Server that ADO_SQLConnection reaches, it finds the default data folder and restores a
    /// database from its backup files (a full one, then a differential on top of it), moving the
    /// data and log files into that folder.
    /// </summary>
    public class SQLBackupClass
    {
        public ADODB.Connection ADO_SQLConnection { get; set; }

        public string LastError { get; private set; } = "";

        private SqlConnection OpenConnection()
        {
            var b = new DbConnectionStringBuilder { ConnectionString = ADO_SQLConnection.ConnectionString };
            b.Remove("Provider");
            var conn = new SqlConnection(b.ConnectionString);
            conn.Open();
            return conn;
        }

        /// <summary>   The folder (with a trailing backslash) where the server puts new data files; "" on error. </summary>
        public string GetDbDefaultLocation(string sBackupFile)
        {
            try
            {
                using (SqlConnection conn = OpenConnection())
                using (SqlCommand cmd = new SqlCommand("SELECT ISNULL(CONVERT(nvarchar(512), SERVERPROPERTY('InstanceDefaultDataPath')), "
                    + "(SELECT LEFT(physical_name, LEN(physical_name) - CHARINDEX('\\', REVERSE(physical_name)) + 1) FROM sys.master_files WHERE database_id = 1 AND file_id = 1))", conn))
                {
                    string sPath = Convert.ToString(cmd.ExecuteScalar());
                    return sPath == "" || sPath.EndsWith("\\") ? sPath : sPath + "\\";
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return "";
            }
        }

        /// <summary>
        /// Restores sDatabase from the files in oPaths (slot 0 unused; slot 1 the full backup; slot 2,
        /// when there, a differential restored on top), moving each file into sDataLocation.
        /// </summary>
        public bool RestoreBackupSet(string sDatabase, string sDataLocation, ref Array oPaths)
        {
            try
            {
                using (SqlConnection conn = OpenConnection())
                {
                    int iLast = oPaths.Length - 1;
                    for (int i = 1; i <= iLast; i++)
                    {
                        string sFile = Convert.ToString(oPaths.GetValue(i));
                        SqlCommand cmdList = new SqlCommand("RESTORE FILELISTONLY FROM DISK = @file", conn);
                        cmdList.Parameters.AddWithValue("@file", sFile);
                        SqlCommand cmd = new SqlCommand { Connection = conn, CommandTimeout = 0 };
                        string sMove = "";
                        int iFile = 0;
                        using (SqlDataReader rd = cmdList.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                string sLogical = Convert.ToString(rd["LogicalName"]);
                                string sPhysical = Path.GetFileName(Convert.ToString(rd["PhysicalName"]).Replace('\\', '/'));
                                sMove += ", MOVE @l" + iFile + " TO @p" + iFile;
                                cmd.Parameters.AddWithValue("@l" + iFile, sLogical);
                                cmd.Parameters.AddWithValue("@p" + iFile, sDataLocation + sPhysical);
                                iFile++;
                            }
                        }
                        cmd.CommandText = "RESTORE DATABASE @db FROM DISK = @file WITH REPLACE" + sMove + (i < iLast ? ", NORECOVERY" : ", RECOVERY");
                        cmd.Parameters.AddWithValue("@db", sDatabase);
                        cmd.Parameters.AddWithValue("@file", sFile);
                        cmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }
    }
}
