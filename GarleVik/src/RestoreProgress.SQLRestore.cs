/*
 * Restores a SQL Server database for one restore-queue entry and locates the MySQL or PostgreSQL
 * client executables. SQLRestoreUsingQuery unzips the entry's archives into a folder under the
 * instance's backup directory, finds the .rbsql and .TRN files, builds a chain of T-SQL RESTORE
 * statements, and runs them through ExecQuery on a connection from get_SQL_Conn_String. SQLRestore
 * instead opens an ADODB connection, trying several OLE DB providers in turn, and passes the
 * decompressed files to an SQLBackupAgent object along with a data location it resolves. Both
 * restore paths find the entry in cRestoreList and its set in Manager.lstSetNames, and both store
 * the instance's registry SQLPath in the shared RKey.SQL_Path. getEXEPath_OtherSQL fills the
 * Filters executable paths from an INI file, service registry entries or a fixed default.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using ADODB;
using XceedZipLib;


namespace GarleVik
{
    public partial class RestoreProgress : System.Windows.Forms.Form
    {
        /// <summary>
        /// Masks a connection string's password before it is logged. The match ignores case, so
        /// both the "Password = " form built by get_SQL_Conn_String and the ";password=" form built
        /// by SQLRestore are covered. Null or empty input is returned unchanged.
        /// </summary>
        private static string HidePassword(string sConn)
        {
            if (string.IsNullOrEmpty(sConn))
                return sConn;
            // Keeps the key and its spacing and replaces everything up to the next semicolon. For
            // example, "User ID = sa; Password = x1;y" becomes "User ID = sa; Password = *****;y".
            // When the password is the last item, the rest of the string is replaced.
            return Regex.Replace(sConn, @"(?i)(password\s*=\s*)[^;]*", "$1*****");
        }

        /// <summary>
        /// Escapes a name for use inside square brackets in T-SQL by doubling each closing bracket,
        /// so "Sales]Db" becomes [Sales]]Db]. Null yields an empty string.
        /// </summary>
        private static string SqlName(string s)
        {
            return s == null ? "" : s.Replace("]", "]]");
        }

        /// <summary>
        /// Escapes text for a N'...' string literal by doubling each single quote, so a path such
        /// as C:\O'Neil\a.rbsql becomes C:\O''Neil\a.rbsql. Null yields an empty string.
        /// </summary>
        private static string SqlText(string s)
        {
            return s == null ? "" : s.Replace("'", "''");
        }

        /// <summary>
        /// Builds a SqlClient connection string to the master database of the set's instance. It
        /// returns an empty string when the instance is not among those listed by
        /// sqlInstances.GetInstances, or when any step throws. ExecQuery then fails to open the
        /// connection and returns false.
        /// </summary>
        private string get_SQL_Conn_String(Set_Names SQLProp)
        {
            string sConn = "";
            try
            {
                sConn = "Data Source = " + SQLProp.SQLInstance + "; Initial Catalog = master; Integrated Security=SSPI;";
                // Windows authentication is used unless both user and password are non-empty. A
                // user name without a password still gets the SSPI string.
                if (!string.IsNullOrEmpty(SQLProp.SQLUser) && !string.IsNullOrEmpty(SQLProp.SQLPass))
                    sConn = "Data Source = " + SQLProp.SQLInstance + "; Initial Catalog = master; User ID = " + SQLProp.SQLUser + "; Password = " + SQLProp.SQLPass;
                Manager.WriteLog("SQLConn : " + HidePassword(sConn));

                // This is an exact string match against the enumerated list, so the stored
                // instance name must use the same form as the list (for example "HOST\SQL2014").
                var availableInstances = sqlInstances.GetInstances().ToList();
                if (availableInstances.Contains(SQLProp.SQLInstance))
                {
                    Manager.WriteLog("SQL Server Instance Exist: " + SQLProp.SQLInstance.ToString());
                    try
                    {
                    }
                    catch { }
                }
                else
                {
                    // An empty result is how callers learn that the instance is absent. The
                    // unchecked string from above is discarded.
                    sConn = "";
                    Manager.WriteLog("SQL Server Instance not exist - " + SQLProp.SQLInstance, 0);
                }
            }
            catch (Exception e)
            {
                Manager.WriteLog("Excp(get_SQL_Conn_String) - " + e.Message.ToString(), 0);
            }
            return sConn;
        }

        /// <summary>
        /// Runs one non-query batch on a new connection and returns true only when ExecuteNonQuery
        /// completes without throwing. Failures in opening, command creation or execution are each
        /// caught, logged once at level 0, and turned into false. The connection is closed and
        /// disposed in the finally block whether the command succeeds or not.
        /// </summary>
        public bool ExecQuery(string sQuery, string sSQLConn)
        {
            string sErr = "";
            bool ret = false;

            try
            {
                SqlConnection objConn = new SqlConnection(sSQLConn);

                objConn.Open();
                try
                {
                    SqlCommand cmd = new SqlCommand(sQuery, objConn);

                    try
                    {
                        // SqlCommand treats 0 as no limit, but here a zero setting is mapped to
                        // 120 seconds. A long restore batch may therefore time out unless
                        // SQL_COMMAND_TIMEOUT is set.
                        if (SQL_COMMAND_TIMEOUT != 0)
                            cmd.CommandTimeout = SQL_COMMAND_TIMEOUT;
                        else
                            cmd.CommandTimeout = 120;
                        // The returned count is not used; success means only that no exception was
                        // thrown.
                        Int32 count = cmd.ExecuteNonQuery();
                        ret = true;
                    }
                    catch (Exception e)
                    {
                        sErr = "Excp(ExecQuery) - " + e.Message.ToString();
                    }
                    cmd.Dispose();

                }
                catch (Exception e)
                {
                    sErr = "Excp(ExecQuery) - " + e.Message.ToString();
                }
                finally
                {
                    objConn.Close();
                    objConn.Dispose();
                }
            }
            catch (Exception e)
            {
                sErr = "Excp(ExecQuery) - " + e.Message.ToString();
            }
            if (!string.IsNullOrEmpty(sErr))
            {
                Manager.WriteLog(sErr, 0);
            }
            return ret;
        }

        
        /// <summary>
        /// Restores one queued "SQL Server" entry with plain RESTORE statements. It resolves the
        /// database name and the instance's SQLPath, extracts the primary archive (and the base
        /// archive when HasDependentFile is set), and picks .rbsql and .TRN files from the
        /// extracted files. It then composes a single batch and runs it. The return value is true
        /// only if that batch runs; the extraction folder is removed afterwards unless
        /// KEEP_SQLTLOGS is set.
        /// </summary>
        private bool SQLRestoreUsingQuery(long lngCatID)
        {
            bool bRet = false;
            string sDataFile = "", sTmpDir = "", sTLogFile = "", sSQLConn = "";
            string sSQLFile = "", sTRNFile = "";
            Set_Names SQLNames;

            try
            {
                Manager.WriteLog("Calling SQLRestoreUsingQuery() - " + lngCatID);
                // Takes the first entry with this CatID whose Plugin is "SQL Server". A missing
                // entry or a missing set returns false before anything is logged or created.
                RestoreList SQLItem = cRestoreList.FirstOrDefault(obj => obj.Plugin == "SQL Server" && obj.CatID == lngCatID);
                if (SQLItem == null)
                    return false;
                SQLNames = Manager.lstSetNames.FirstOrDefault(obj => obj.SetID == SQLItem.SetNameID);
                if (SQLNames == null)
                    return false;

                // The database name is the original file name without its extension, so
                // "C:\Data\Sales.bak" gives "Sales". When BBCatID is positive, the name comes from
                // get_RS_OrigName instead; if that returns empty, the name stays empty.
                string strString = Delimon.Win32.IO.Path.GetFileNameWithoutExtension(SQLItem.OrigName);
                if (SQLItem != null)
                {
                    try
                    {
                        if (SQLItem.BBCatID > 0)
                        {
                            strString = get_RS_OrigName(SQLItem.BBCatID);
                            if (!string.IsNullOrEmpty(strString))
                                strString = Delimon.Win32.IO.Path.GetFileNameWithoutExtension(strString);
                        }
                        // Any failure in resolving the name or writing this value is ignored, and
                        // the restore continues with whatever name was obtained.
                        SetRegKeyValue_SQLDB("DBName: " + strString);
                    }
                    catch (Exception Ex)
                    {

                    }
                }

                // The registry search runs only when RKey.SQL_Path is empty, so a path found by an
                // earlier call is reused here.
                if (string.IsNullOrEmpty(RKey.SQL_Path))
                {
                    string sTemp = "", sSQLInstance1 = "";
                    try
                    {
                        sSQLInstance1 = SQLNames.SQLInstance;
                        // A named instance such as "HOST\SQL2014" is reduced to "SQL2014" for the
                        // registry key. A default instance name without a backslash is kept as it
                        // is.
                        if (sSQLInstance1.Contains("\\"))
                        {
                            sSQLInstance1 = sSQLInstance1.Substring(sSQLInstance1.IndexOf("\\") + 1);
                        }
                    }
                    catch { }
                    try
                    {
                        // Each pass first tries the Setup key through GetRegKeyValue, then the
                        // 32-bit Wow6432Node key and the native key under HKLM, and then an
                        // MSSQLServer key. The loop stops as soon as RKey.SQL_Path is non-empty.
                        // Otherwise it strips one more backslash segment and retries, or exits
                        // when no backslash is left. Because the name was already stripped above,
                        // it usually makes a single pass.
                        while (true)
                        {
                            SetRegKeyValue_SQLDB( "Microsoft\\Microsoft SQL Server\\" + sSQLInstance1);
                            SetRegKeyValue_SQLDB( "Microsoft\\Microsoft SQL Server\\" + sSQLInstance1 + "\\Setup");
                            sTemp = "Microsoft\\Microsoft SQL Server\\" +  sSQLInstance1 + "\\Setup";
                            Manager.WriteLog("sSQLPath - " + sTemp);

                            string sSQLPath = GetRegKeyValue(sTemp, "SQLPath", "");
                            Manager.WriteLog("sTemp - " + sSQLPath);
                            if (sSQLPath == "")
                            {
                                try
                                {
                                    RegistryKey rkLocalMachine1 = Registry.LocalMachine;

                                    RegistryKey rkKey64 = rkLocalMachine1.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SQL Server\\" + sSQLInstance1 + "\\Setup");
                                    RegistryKey rkKey32 = rkLocalMachine1.OpenSubKey("SOFTWARE\\Wow6432Node\\Microsoft\\Microsoft SQL Server\\" + sSQLInstance1 + "\\Setup");

                                    // The 32-bit registry view is checked first; the 64-bit key is
                                    // read only when that yields an empty string.
                                    sSQLPath = RegistryUtility.GetRegKey32(rkKey32, "SQLPath");
                                    if (sSQLPath == "")
                                        sSQLPath = RegistryUtility.GetRegKey64(rkKey64, "SQLPath");
                                    RKey.SQL_Path = sSQLPath;

                                    Manager.WriteLog("sTemp - " + sSQLPath);
                                }
                                catch { }
                            }
                            if (string.IsNullOrEmpty(sSQLPath))
                            {
                                sTemp = "Microsoft\\MSSQLServer\\Setup" + sSQLInstance1 + "\\Setup";
                                sSQLPath = GetRegKeyValue(sTemp, "SQLPath", "");
                                Manager.WriteLog("sTemp - " + sSQLPath);
                                RKey.SQL_Path = sSQLPath;
                            }
                            else
                                RKey.SQL_Path = sSQLPath;

                            if (!string.IsNullOrEmpty(RKey.SQL_Path))
                            {
                                break;
                            }
                            try
                            {
                                if (sSQLInstance1.Contains("\\"))
                                    sSQLInstance1 = sSQLInstance1.Substring(sSQLInstance1.IndexOf("\\") + 1);
                                else
                                    break;
                            }
                            catch { break; }
                        }
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(SQLPath) - " + ex.Message.ToString(), 0);
                    }
                }
                Manager.WriteLog("SQLInstance      - " + SQLNames.SQLInstance);
                Manager.WriteLog("HasDependentFile - " + SQLItem.HasDependentFile);
                Manager.WriteLog("DependentFolder  - " + SQLItem.DependentFolder);
                Manager.WriteLog("RKey.SQL_Path    - " + RKey.SQL_Path);
                Manager.WriteLog("SQL_DEFAULT_BACKUP_PATH - " + SQL_DEFAULT_BACKUP_PATH);

                sSQLConn = get_SQL_Conn_String(SQLNames);
                Manager.WriteLog("SQLConn          - " + HidePassword(sSQLConn));

                // The extraction folder is chosen in rising precedence: a fixed default, then
                // SQL_DEFAULT_BACKUP_PATH, then RKey.SQL_Path plus "Backup\". For example,
                // SQL_Path "D:\MSSQL\" and database "Sales" give "D:\MSSQL\Backup\Sales". The
                // folder is created when it is missing.
                sTmpDir = "C:\\Program Files\\Microsoft SQL Server\\MSSQL12.SQL2014\\MSSQL\\Backup\\" + strString;
                if (!string.IsNullOrEmpty(SQL_DEFAULT_BACKUP_PATH))
                    sTmpDir = AppendBS(SQL_DEFAULT_BACKUP_PATH) + strString;

                if (!string.IsNullOrEmpty(RKey.SQL_Path))
                    sTmpDir = AppendBS(RKey.SQL_Path) + "Backup\\" + strString;

                if (!Delimon.Win32.IO.Directory.Exists(sTmpDir))
                    Delimon.Win32.IO.Directory.CreateDirectory(sTmpDir);
                Manager.WriteLog("RKey.SQL_Path    - " + RKey.SQL_Path);

                sDataFile = SQLItem.DCMP_DEST;

                // The primary archive is extracted into a "Diff" subfolder, or into "Full" when
                // DependentFolder equals "full" in any letter case.
                sTLogFile = sTmpDir + "\\Diff";
                if (!string.IsNullOrEmpty(SQLItem.DependentFolder) && SQLItem.DependentFolder.ToLower() == "full")
                {
                    sTLogFile = sTmpDir + "\\Full";
                }
                if (!Delimon.Win32.IO.Directory.Exists(sTLogFile))
                    Delimon.Win32.IO.Directory.CreateDirectory(sTLogFile);

                // Files are found only when UnZip_File returns true. The search is recursive, and
                // EndsWith is case-sensitive, so ".trn" in lower case is not matched. If several
                // files match, the last one enumerated wins; if none match, the name stays empty
                // and RESTORE receives an empty path.
                if (UnZip_File(sDataFile, sTLogFile))
                {
                    IEnumerable<string> FilesSQL = Directory.EnumerateFiles(sTLogFile, "*.*", SearchOption.AllDirectories)
                    .Where(s => s.EndsWith(".rbsql") || s.EndsWith(".TRN"));

                    foreach (String file in FilesSQL)
                    {
                        if (file.EndsWith(".rbsql"))
                            sSQLFile = file;
                        if (file.EndsWith(".TRN"))
                            sTRNFile = file;
                    }
                }
                string sDataFileBack, sTLogFileBack, sSQLFileBack, sTRNFileBack;
                sDataFileBack = "";
                sTLogFileBack = "";
                sSQLFileBack = "";
                sTRNFileBack = "";
                // The base archive (bsDCMP_DEST) is always extracted into the "Full" subfolder,
                // and its own .rbsql and .TRN files are picked the same way.
                if (SQLItem.HasDependentFile)
                {
                    sDataFileBack = SQLItem.bsDCMP_DEST;
                    sTLogFileBack = sTmpDir + "\\Full";
                    if (!Delimon.Win32.IO.Directory.Exists(sTLogFileBack))
                        Delimon.Win32.IO.Directory.CreateDirectory(sTLogFileBack);

                    if (UnZip_File(sDataFileBack, sTLogFileBack))
                    {
                        IEnumerable<string> FilesSQL = Directory.EnumerateFiles(sTLogFileBack, "*.*", SearchOption.AllDirectories)
                        .Where(s => s.EndsWith(".rbsql") || s.EndsWith(".TRN"));

                        foreach (String file in FilesSQL)
                        {
                            if (file.EndsWith(".rbsql"))
                                sSQLFileBack = file;
                            if (file.EndsWith(".TRN"))
                                sTRNFileBack = file;
                        }
                    }
                }

                // Each later block below replaces the query outright. With no logs and no base, it
                // is a single full restore WITH REPLACE. Statements are joined by spaces only,
                // which T-SQL accepts within one batch. NORECOVERY leaves the database in a
                // restoring state so that the next backup in the chain can be applied. The final
                // RECOVERY brings the database online.
                string sQuery = "";
                sQuery = "RESTORE DATABASE [" + SqlName(strString) + "] " + 
                    " FROM DISK = N'" + SqlText(sSQLFile) + "' " +
                    " WITH REPLACE";

                // Log replay is added only when SQL_RESTORE_TRANSACTION_LOGS is on and the .TRN
                // file exists. A missing log is only logged, and the plain full restore is kept.
                if (SQL_RESTORE_TRANSACTION_LOGS)
                {
                    if (Delimon.Win32.IO.File.Exists(sTRNFile))
                    {
                        sQuery = "RESTORE DATABASE [" + SqlName(strString) + "] " +
                        " FROM DISK = N'" + SqlText(sSQLFile) + "' " +
                        " WITH REPLACE, NORECOVERY" +
                        " RESTORE LOG [" + SqlName(strString) + "] " +
                        " FROM DISK = N'" + SqlText(sTRNFile) + "' " +
                        " WITH RECOVERY";
                    }
                    else
                        Manager.WriteLog("File not exist - " + sTRNFile, 0);
                }

                // With a base backup, the base is restored WITH NORECOVERY and the primary backup
                // then finishes WITH RECOVERY. This replaces any log step added above. For
                // example, with logs on, a base log present and no primary log, the batch is: base
                // NORECOVERY, base log NORECOVERY, primary RECOVERY.
                if (SQLItem.HasDependentFile)
                {
                    sQuery = "RESTORE DATABASE [" + SqlName(strString) + "]" + 
                        " FROM DISK = N'" + SqlText(sSQLFileBack) + "' " +
                        " WITH NORECOVERY, REPLACE" +
                        " RESTORE DATABASE [" + SqlName(strString) + "]" +
                        " FROM DISK = N'" + SqlText(sSQLFile) + "' " +
                        " WITH RECOVERY";
                    if (SQL_RESTORE_TRANSACTION_LOGS)
                    {
                        if (Delimon.Win32.IO.File.Exists(sTRNFileBack))
                        {
                            sQuery = "RESTORE DATABASE [" + SqlName(strString) + "] " +
                                " FROM DISK = N'" + SqlText(sSQLFileBack) + "' " +
                                " WITH NORECOVERY, REPLACE" +
                                " RESTORE LOG [" + SqlName(strString) + "] " + 
                                " FROM DISK = N'" + SqlText(sTRNFileBack) + "' " +
                                " WITH NORECOVERY" +
                                " RESTORE DATABASE [" + SqlName(strString) + "] " +
                                " FROM DISK = N'" + SqlText(sSQLFile) + "' " +
                                " WITH RECOVERY";
                            // With both log files present, every statement but the last ends in
                            // NORECOVERY, and the last log restore brings the database online.
                            if (Delimon.Win32.IO.File.Exists(sTRNFile))
                            {
                                sQuery = "RESTORE DATABASE [" + SqlName(strString) + "] " +
                                " FROM DISK = N'" + SqlText(sSQLFileBack) + "' " +
                                " WITH NORECOVERY, REPLACE" +
                                " RESTORE LOG [" + SqlName(strString) + "]" +
                                " FROM DISK = N'" + SqlText(sTRNFileBack) + "' " +
                                " WITH NORECOVERY" +
                                " RESTORE DATABASE [" + SqlName(strString) + "] " +
                                " FROM DISK = N'" + SqlText(sSQLFile) + "' " +
                                " WITH NORECOVERY" +
                                " RESTORE LOG [" + SqlName(strString) + "] " +
                                " FROM DISK = N'" + SqlText(sTRNFile) + "' " +
                                " WITH RECOVERY"; 
                            }
                            else
                                Manager.WriteLog("File not exist - " + sTRNFile, 0);
                        }
                        else
                            Manager.WriteLog("File not exist - " + sTRNFileBack, 0);
                    }
                }

                // The logged query contains file paths and the database name but no credentials.
                Manager.WriteLog("sQuery - " + sQuery);
                // The extracted files are deleted only after a successful batch. After a failure
                // they stay in sTmpDir, and errors while deleting are ignored.
                if (ExecQuery(sQuery, sSQLConn))
                {
                    bRet = true;
                    Manager.WriteLog("Database restored - " + strString, 0);

                    try
                    {
                        if (Delimon.Win32.IO.Directory.Exists(sTmpDir))
                        {
                            if (!KEEP_SQLTLOGS)
                            {
                                System.IO.Directory.Delete(sTmpDir, true);
                                Manager.WriteLog("DELE - " + sTmpDir, 3);
                            }
                        }
                    }
                    catch { }
                }
                else
                    Manager.WriteLog("Database restore failed - " + strString, 0);
            }
            catch (Exception e)
            {
                Manager.WriteLog("Excp(SQLRestoreUsingQuery) - " + e.Message.ToString(), 0);
            }
            return bRet;
        }

        /// <summary>
        /// Extracts the archive at sSource into the folder sDest with the Xceed zip component. The
        /// returned value is the result of the License call; the outcome of Unzip is only logged,
        /// with the component's error description on failure. An exception returns false.
        /// </summary>
        private bool UnZip_File(string sSource, string sDest)
        {
            bool bRet = false;
            try
            {
                XceedZipLib.XceedZip mzip = new XceedZip();

                bRet = mzip.License("YOUR-XCEED-LICENSE-KEY");

                mzip.FilesToProcess = string.Empty;
                mzip.ZipFilename = sSource;
                mzip.UnzipToFolder = sDest;

                xcdError Er = mzip.Unzip();

                if (Er == xcdError.xerSuccess)
                {
                    Manager.WriteLog("Files unzipped - " + sDest, 1);
                }
                else
                {
                    Manager.WriteLog("Zip failed - " + mzip.ZipFilename, 0);
                    Manager.WriteLog("Excp(UnZip_File) - " + mzip.GetErrorDescription(xcdValueType.xvtError, Convert.ToInt32(Er)).ToString(), 0);
                }

            }
            catch (Exception e)
            {
                Manager.WriteLog("Excp(UnZip_File) - " + e.Message.ToString(), 0);
            }

            return bRet;
        }

        private void CheckDuplicatePathExist(string sRegKeyPath)
        {
            try {
            }
            catch (Exception e)
            {
                Manager.WriteLog("Excp(CheckDuplicatePathExist) - " + e.Message.ToString(), 0);
            }
        }



        /// <summary>
        /// Restores one queued "SQL Server" entry through SQLBackupAgent over ADO. It reads timeout
        /// and ForceFull settings and the instance's SQLPath from the registry, opens a connection
        /// by trying providers in order, and resolves the folder for the data files. It then passes
        /// the backup file paths to RestoreBackupSet. SQLItem.SubStatus receives a success or
        /// failure message, and on success the decompressed file in strTmpSysPath is deleted.
        /// </summary>
        private bool SQLRestore(long lngCatID)
        {
            bool bRet = false;
            string sMsg = "";
            string  sNewPath = "";
            Array oPaths;
            bool bNewPathSet = false;
            Counters.RESTORE_IN_PROGRESS = true;
            Manager.WriteLog("CALLING SQLRestore()...");

            string strTmpSysPath = null;
            RestoreList SQLItem = cRestoreList.FirstOrDefault(obj => obj.Plugin == "SQL Server" && obj.CatID == lngCatID);
            if (SQLItem == null)
                return false;

            Set_Names SQLNames = Manager.lstSetNames.FirstOrDefault(obj => obj.SetID == SQLItem.SetNameID);
            if (SQLNames == null)
                return false;

            string strString = Delimon.Win32.IO.Path.GetFileNameWithoutExtension(SQLItem.OrigName);
            SQLItem.SubStatus = "Restoring SQL Database: " + strString;

            // strTmpSysPath is the file checked, passed to GetDbDefaultLocation and deleted after
            // success. It is the base file (bsDCMP_DEST) when HasDependentFile is set; otherwise
            // it is the primary file.
            strTmpSysPath = SQLItem.DCMP_DEST;
            Manager.WriteLog("strTmpSysPath - " + strTmpSysPath);
            Manager.WriteLog("strString - " + strString);
            Manager.WriteLog("SQLInstance - " + SQLNames.SQLInstance);

            if (SQLItem.HasDependentFile)
            {
                strTmpSysPath = SQLItem.bsDCMP_DEST;
                Manager.WriteLog("SQL-P - " + SQLItem.DCMP_DEST);
                Manager.WriteLog("SQL-B - " + SQLItem.bsDCMP_DEST);
            }
            else
            {
                Manager.WriteLog("SQL-F - " + SQLItem.DCMP_DEST);
            }

            if (!Delimon.Win32.IO.File.Exists(strTmpSysPath))
                Manager.WriteLog("File not exist - " + strTmpSysPath);

            string sSQLPath;
            sSQLPath = "";

            try
            {
                // The Timeout value becomes RKey.SQL_Timeout only when it parses as an integer; a
                // missing or non-numeric value leaves it at 0.
                sSQLPath = GetRegKeyValue(RKey.REMOTE_BACKUP_SQL_SERVER, "Timeout", "");
                RKey.SQL_Timeout = 0;
                if (!string.IsNullOrEmpty(sSQLPath))
                {
                    int iRet;
                    if (int.TryParse(sSQLPath, out iRet))
                        RKey.SQL_Timeout = iRet;
                }

                // ForceFull is true only for the text "true" in any letter case. Any other value,
                // or none, leaves it false.
                sSQLPath = GetRegKeyValue(RKey.REMOTE_BACKUP_SQL_SERVER, "ForceFull", "");
                RKey.SQL_ForceFull = false;
                if (!string.IsNullOrEmpty(sSQLPath))
                {
                    if (sSQLPath.ToLower() == "true")
                        RKey.SQL_ForceFull = true;
                }

                try
                {
                    // This is the same SQLPath lookup as in SQLRestoreUsingQuery, but it uses the
                    // full instance name without stripping a backslash prefix and runs on every
                    // call. The fallback key here starts with "Software\". Failures in each step
                    // are swallowed, leaving whatever path was found.
                    SetRegKeyValue_SQLDB("Microsoft\\Microsoft SQL Server\\" + SQLNames.SQLInstance);
                    SetRegKeyValue_SQLDB("Microsoft\\Microsoft SQL Server\\" + SQLNames.SQLInstance + "\\Setup");
                }
                catch (Exception ex)
                {
                    Manager.WriteLog("Excp(SQL-Reg1)" + ex.Message.ToString(), 0);
                }
                string sTemp = "Microsoft\\Microsoft SQL Server\\" + SQLNames.SQLInstance + "\\Setup";
                sSQLPath = GetRegKeyValue(sTemp, "SQLPath", "");
                if (sSQLPath == "")
                {
                    try
                    {
                        RegistryKey rkLocalMachine1 = Registry.LocalMachine;

                        RegistryKey rkKey64 = rkLocalMachine1.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SQL Server\\" + SQLNames.SQLInstance + "\\Setup");
                        RegistryKey rkKey32 = rkLocalMachine1.OpenSubKey("SOFTWARE\\Wow6432Node\\Microsoft\\Microsoft SQL Server\\" + SQLNames.SQLInstance + "\\Setup");

                        sSQLPath = RegistryUtility.GetRegKey32(rkKey32, "SQLPath");
                        if (sSQLPath == "")
                            sSQLPath = RegistryUtility.GetRegKey64(rkKey64, "SQLPath");

                        Manager.WriteLog("sTemp - " + sSQLPath);
                        RKey.SQL_Path = sSQLPath;
                    }
                    catch (Exception ex)
                    {
                    }
                }
                if (string.IsNullOrEmpty(sSQLPath))
                {
                    try
                    {
                        sTemp = "Software\\Microsoft\\MSSQLServer\\Setup" + SQLNames.SQLInstance + "\\Setup";
                        sSQLPath = GetRegKeyValue(sTemp, "SQLPath", "");
                        RKey.SQL_Path = sSQLPath;
                    }
                    catch (Exception ex)
                    {
                    }
                }
                else
                    RKey.SQL_Path = sSQLPath;
            }
            catch (Exception ex)
            {
            }

            if (!Delimon.Win32.IO.File.Exists(RKey.SQL_Path))
                Manager.WriteLog("RKey.SQL_Path is empty - " + RKey.SQL_Path, 0);

            // SQLSuccess works as a provider selector that advances on each failed open: "0" uses
            // SQLOLEDB.1, "1" falls through to SQLNCLI, "2" uses SQLNCLI10 and "3" uses SQLNCLI11.
            // For example, if SQLOLEDB and SQLNCLI fail and SQLNCLI10 opens, the loop exits with
            // "2". After "3" fails, the error is logged and the loop ends with the connection
            // closed.
            ADODB.Connection con = new ADODB.Connection();
            SQLBackupAgent.SQLBackupClass sqlBkSet = new SQLBackupAgent.SQLBackupClass();
            string SQLSuccess = "0";

            try
            {
                string sConn;
                while (true)
                {
                    if (SQLSuccess == "0")
                    {
                        sConn = "Provider=SQLOLEDB.1;Data Source=" + SQLNames.SQLInstance + ";Initial Catalog=master;Integrated Security=SSPI;Persist Security Info=False;";
                        if (!string.IsNullOrEmpty(SQLNames.SQLUser) && !string.IsNullOrEmpty(SQLNames.SQLPass))
                        {
                            sConn = "Provider=SQLOLEDB.1;Data Source=" + SQLNames.SQLInstance + ";User ID=" + SQLNames.SQLUser + ";Password=" + SQLNames.SQLPass + ";Initial Catalog=master;";
                        }
                    }
                    else if (SQLSuccess == "2")
                    {
                        sConn = "Provider=SQLNCLI10;Server=" + SQLNames.SQLInstance + ";Database=master;Trusted_Connection=yes;";
                        if (!string.IsNullOrEmpty(SQLNames.SQLUser) && !string.IsNullOrEmpty(SQLNames.SQLPass))
                            sConn = sConn.Replace("Trusted_Connection=yes;", "") + "User Id=" + SQLNames.SQLUser + ";password=" + SQLNames.SQLPass + ";";
                    }
                    else if (SQLSuccess == "3")
                    {
                        sConn = "Provider=SQLNCLI11;Server=" + SQLNames.SQLInstance + ";Database=master;Trusted_Connection=yes;";
                        if (!string.IsNullOrEmpty(SQLNames.SQLUser) && !string.IsNullOrEmpty(SQLNames.SQLPass))
                            sConn = sConn.Replace("Trusted_Connection=yes;", "") + "User Id=" + SQLNames.SQLUser + ";password=" + SQLNames.SQLPass + ";";
                    }
                    else
                    {
                        sConn = "Provider=SQLNCLI;Server=" + SQLNames.SQLInstance + ";Integrated security=SSPI;database=master;";
                        if (!string.IsNullOrEmpty(SQLNames.SQLUser) && !string.IsNullOrEmpty(SQLNames.SQLPass))
                            sConn = sConn.Replace("Integrated security=SSPI;", "") + "User Id=" + SQLNames.SQLUser + ";password=" + SQLNames.SQLPass + ";";
                    }
                    Manager.WriteLog("SQL-Conn - " + HidePassword(sConn));
                    Manager.WriteLog("SQL-Timeout - " + RKey.SQL_Timeout);

                    // The instance is checked on each attempt. If it is not listed, the method
                    // records the message in SQLItem.Exception and returns false without trying
                    // any provider.
                    var availableInstances = sqlInstances.GetInstances().ToList();
                    if (availableInstances.Contains(SQLNames.SQLInstance))
                    {
                        Manager.WriteLog("SQL Server Instance Exist: " + SQLNames.SQLInstance.ToString());
                        try
                        {
                            con.ConnectionString = sConn;
                            // A zero RKey.SQL_Timeout, which is the default when the registry has
                            // no valid value, means ADO waits without limit for both connecting
                            // and commands.
                            con.ConnectionTimeout = RKey.SQL_Timeout;
                            con.CommandTimeout = RKey.SQL_Timeout;
                            con.CursorLocation = CursorLocationEnum.adUseClient;
                            con.Open();

                            // The open connection is given to the backup agent, which uses it for
                            // GetDbDefaultLocation and RestoreBackupSet below.
                            sqlBkSet.ADO_SQLConnection = con;

                            break;
                        }
                        catch (Exception ex2)
                        {
                            if (SQLSuccess == "0")
                            {
                                SQLSuccess = "1";
                                continue;
                            }
                            if (SQLSuccess == "1")
                            {
                                SQLSuccess = "2";
                                continue;
                            }
                            if (SQLSuccess == "2")
                            {
                                SQLSuccess = "3";
                                continue;
                            }
                            if (SQLSuccess == "3")
                                Manager.WriteLog("Excp(SQLRestore-ConnSetUp) - " + ex2.Message.ToString(), 0);
                            break;
                        }
                    }
                    else
                    {
                        Manager.WriteLog("SQL Server Instance not exist - " + SQLNames.SQLInstance, 0);
                        SQLItem.Exception = "SQL Server Instance not exist - " + SQLNames.SQLInstance;
                        return false;
                    }

                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(SQLRestore-ConnSetUp) - " + ex.Message.ToString(), 0);
            }

            try
            {
                Manager.WriteLog("STEP 4");
                // The restore stage runs only when the connection ended up open. Otherwise the
                // status tells the user that no connection was made, and the method returns false.
                if (Convert.ToInt32(ADODB.ObjectStateEnum.adStateOpen) == con.State)
                {
                    Manager.WriteLog("STEP 5");
                    // The first three characters of the agent's location are treated as a drive
                    // root such as "D:\" and checked for existence. A result of three characters
                    // or fewer leaves strTempTest null, so a bare "D:\" also falls to the redirect
                    // logic.
                    sMsg = sqlBkSet.GetDbDefaultLocation(strTmpSysPath);
                    string strTempTest = null;
                    if (sMsg.Length > 3)
                        strTempTest = sMsg.Substring(0, 3);

                    Manager.WriteLog("STEP 6 - strTempTest : " + strTempTest);
                    if ((strTempTest == null) || (!Directory.Exists(strTempTest)))
                    {
                        Manager.WriteLog("STEP 7");
                        bNewPathSet = false;
                        try
                        {
                            RKey.RedirectSQLLocation = ""; 
                            // The RedirectSQLLocation registry value replaces the agent's location
                            // when it is non-empty and its drive exists; otherwise RKey.SQL_Path
                            // is used.
                            sSQLPath = GetRegKeyValue(RKey.REMOTE_BACKUP_SQL_SERVER, "RedirectSQLLocation", "");
                            if (!string.IsNullOrEmpty(sSQLPath))
                                RKey.RedirectSQLLocation = sSQLPath;
                            sNewPath = RKey.RedirectSQLLocation;
                        }
                        catch (Exception e)
                        {
                            sNewPath = "";
                        }

                        Manager.WriteLog("strNewPath - " + sNewPath);
                        try
                        {
                            if (sNewPath != "")
                                bNewPathSet = true;
                            // sNewPath keeps the redirect when one is set and its drive exists;
                            // otherwise RKey.SQL_Path is used.
                            // A path shorter than 3 characters throws, and the catch clears
                            // sNewPath, but sMsg keeps its earlier value.
                            if (bNewPathSet)
                            {
                                if (!Directory.Exists(sNewPath.Substring(0, 3)))
                                    sNewPath = RKey.SQL_Path;
                            }
                            else
                                sNewPath = RKey.SQL_Path;

                            // If the chosen path's drive root does not exist, the location becomes
                            // empty, and the method fails below with the message asking for
                            // RedirectSQLLocation.
                            if (!Directory.Exists(sNewPath.Substring(0, 3)))
                                sNewPath = "";
                            sMsg = sNewPath;
                        }
                        catch (Exception e)
                        {
                            sNewPath = "";
                        }
                    }
                    Manager.WriteLog("STEP 8 - sSQLOrgPath : " + sMsg);

                    if (sMsg != "")
                    {
                        if (SQLItem.HasDependentFile)
                        {
                            // Index 0 of the path array is left unset, and the backup files start
                            // at index 1. With a base backup, the base file is at 1 and the
                            // primary file is at 2, so the array has 3 slots; otherwise it has 2.
                            oPaths = new string[3];
                            oPaths.SetValue(SQLItem.bsDCMP_DEST, 1);
                            oPaths.SetValue(SQLItem.DCMP_DEST, 2);
                        }
                        else
                        {
                            oPaths = new string[2];
                            oPaths.SetValue(SQLItem.DCMP_DEST, 1);
                        }

                        Manager.WriteLog("STEP 9");
                        // The database name, the resolved data location and the path array go to
                        // the agent. The agent's boolean result decides success.
                        bRet = sqlBkSet.RestoreBackupSet(strString, sMsg, ref oPaths);
                        if (bRet)
                        {
                            Manager.WriteLog("STEP 10");
                            SQLItem.SubStatus = "SQL Server Restore Successful. Database: " + strString;
                            // Only strTmpSysPath is deleted, which is the base file when a
                            // dependent backup exists. The primary file at DCMP_DEST is left in
                            // place.
                            if (File.Exists(strTmpSysPath))
                            {
                                Manager.WriteLog("DELETING : " + strTmpSysPath);
                                File.Delete(strTmpSysPath);
                            }
                        }
                        else
                        {
                            SQLItem.SubStatus = "SQL Server Restore Failed. Database: " + strString + " Check SessionLog for more information.";
                            Manager.WriteLog("SQL Server Restore Failed. Database: " + strString + " Check SessionLog for more information.", 0);
                            return false;
                        }
                    }
                    else
                    {
                        SQLItem.SubStatus = "SQL Server Restore Failed. Database: " + strString + " Data File Location is null, Please create a Registry Key RedirectSQLLocation in Software\\FennoVik, Inc.\\Remote Backup\\Plugins\\SQL Server and set this key to a valid path.";
                        Manager.WriteLog("SQL Server Restore Failed. Database: " + strString + " Data File Location is null, Please create a Registry Key RedirectSQLLocation in Software\\FennoVik, Inc.\\Remote Backup\\Plugins\\SQL Server and set this key to a valid path.", 0);
                        return false;
                    }
                }
                else
                {
                    SQLItem.SubStatus = "SQL Server Connection not established, make sure SQL Server is Running.";
                    Manager.WriteLog("SQL Server Connection not established, make sure SQL Server is Running.", 0);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception in the restore stage is reported in SubStatus with the entry's
                // Filename, and the method returns false.
                SQLItem.SubStatus = "Error in restoring SQL Databases, File: " + SQLItem.Filename + " , Error: " + ex.Message;
                Manager.WriteLog("Error in restoring SQL Databases, File: " + SQLItem.Filename + " , Error: " + ex.Message, 0);
                return false;
            }

            return bRet;
        }

        /// <summary>
        /// Sets Filters.MYSQL_EXE_Path when sPlugIn is "MySQL"; any other value sets
        /// Filters.PSQL_EXE_Path for pg_restore. Each search tries the executable path in
        /// BackupSetUp.ini beside the application, then the database service's ImagePath in the
        /// registry, then a fixed default. The Filters value is written only when the final file
        /// exists; otherwise its earlier value is kept.
        /// </summary>
        private void getEXEPath_OtherSQL(string sPlugIn)
        {
            try
            {
                string s = "";
                Manager.BkupSetUp_INI_Path = System.IO.Path.Combine(
                    System.Windows.Forms.Application.StartupPath,
                    "BackupSetUp.ini");
                if (sPlugIn == "MySQL")
                {

                    try
                    {
                        s = GetIniFileString(Manager.BkupSetUp_INI_Path, "NGClient", "MySQLExePath", "");
                        // An INI path is used only when that file exists. Its folder is kept and
                        // the file name is replaced with mysql.exe.
                        if (string.IsNullOrEmpty(s) || !Delimon.Win32.IO.File.Exists(s))
                            s = "";
                        else
                            s = AppendBS(Delimon.Win32.IO.Path.GetDirectoryName(s)) + "mysql.exe";

                        if (string.IsNullOrEmpty(s))
                            s = ReadRegistry(Registry.LocalMachine, "SYSTEM\\CurrentControlSet\\Services\\MYSQL80", "ImagePath", "");
                        if (!string.IsNullOrEmpty(s))
                        {
                            if (s.Contains("--"))
                            {
                                // This strips the quotes and arguments from an ImagePath such as
                                // "C:\m\bin\mysqld.exe" --defaults-file=x. Start 1 skips the
                                // opening quote, and the length IndexOf("--") - 3 stops before the
                                // closing quote and the space. The result is C:\m\bin\mysqld.exe,
                                // whose folder then gets mysql.exe.
                                s = s.Substring(1, s.IndexOf("--") - 3);
                                s = AppendBS(Delimon.Win32.IO.Path.GetDirectoryName(s)) + "mysql.exe";
                            }
                        }
                        else
                            s = @"C:\Program Files\MySQL\MySQL Server 8.0\bin\mysql.exe";

                    }
                    catch
                    {
                        s = @"C:\Program Files\MySQL\MySQL Server 8.0\bin\mysql.exe";
                    }
                    if (string.IsNullOrEmpty(s))
                        s = @"C:\Program Files\MySQL\MySQL Server 8.0\bin\mysql.exe";

                    if (Delimon.Win32.IO.File.Exists(s))
                        Filters.MYSQL_EXE_Path = s;
                }
                else
                {
                    try
                    {
                        s = GetIniFileString(Manager.BkupSetUp_INI_Path, "NGClient", "PSQLExePath", "");
                        if (string.IsNullOrEmpty(s) || !Delimon.Win32.IO.File.Exists(s))
                            s = "";
                        else
                            s = AppendBS(Delimon.Win32.IO.Path.GetDirectoryName(s)) + "pg_restore.exe";
                        if (string.IsNullOrEmpty(s))
                        {
                            // Takes the first service whose name starts with "postgresql" in any
                            // case. If no such service exists, s stays empty and the fixed default
                            // path applies.
                            RegistryKey rkKey1 = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services");
                            foreach (string subKey in rkKey1.GetSubKeyNames())
                            {
                                if (subKey.ToLower().StartsWith("postgresql"))
                                {
                                    RegistryKey rkKey2 = rkKey1.OpenSubKey(subKey);
                                    s = rkKey2.GetValue("ImagePath").ToString();
                                    if (!string.IsNullOrEmpty(s))
                                    {
                                        // This uses the same trim as for MySQL, ending before the
                                        // quote and space that precede "runservice". For example,
                                        // "C:\pg\bin\pg_ctl.exe" runservice -N x yields C:\pg\bin,
                                        // and pg_restore.exe is appended. A missing ImagePath or a
                                        // missing "runservice" throws, and the catch sets the
                                        // default path.
                                        s = s.Substring(1, s.IndexOf("runservice") - 3);
                                        s = AppendBS(Delimon.Win32.IO.Path.GetDirectoryName(s)) + "pg_restore.exe";
                                    }
                                    else
                                        s =  @"C:\Program Files\MySQL\MySQL Server 8.0\bin\pg_restore.exe";

                                    break;
                                }
                            }
                        }
                        
                    }
                    catch(Exception ex3)
                    {
                        s =  @"C:\Program Files\MySQL\MySQL Server 8.0\bin\pg_restore.exe";
                    }

                    if (string.IsNullOrEmpty(s))
                        s = @"C:\Program Files\MySQL\MySQL Server 8.0\bin\pg_restore.exe";

                    if (Delimon.Win32.IO.File.Exists(s))
                    {
                        Filters.PSQL_EXE_Path = s;
                    }
                }
            }
            catch (Exception e)
            {
                Manager.WriteLog("Excp(getEXEPath_OtherSQL) - " + e.Message.ToString(), 0);
            }
        }
    }
}
