/*
 * Restores one catalogued item according to its plugin: a MySQL or PostgreSQL dump, a volume image
 * through the BMR library, or a version-dispatched restore through RestoreExch2010. For the SQL
 * plugins, Other_SQL_Restore finds the item in cRestoreList and decrypts credentials from the
 * matching Set_Names entry. check_DB_Exists then drops and recreates the target database through
 * Execute_Query and GetData, and Other_SQL_Restore runs an external client whose stderr and exit
 * code decide success. FIBRestore starts the volume restore and polls an INI status file through
 * GetBMRIniFileString until it stops reporting progress. Each restore method clears its
 * in-progress flag in Counters or Filters before leaving by its main path.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Text;
using Delimon.Win32.IO;
using Npgsql;
using MySql.Data.MySqlClient;
using rbsBMR;
using Xceed.Zip;
using Xceed.FileSystem;
using System.Data;

namespace GarleVik
{
        public partial class RestoreProgress
        {
            /// <summary>
            /// Restores the dump for the item whose Plugin and CatID both match. The database name
            /// is the dump's file name without extension, e.g. OrigName "D:\dumps\shop.sql"
            /// restores into database "shop". Returns false without clearing
            /// Counters.MYSQLDB_RESTORE_IN_PROGRESS when the item, its set or the MySQL executable
            /// path is missing; every other path clears it.
            /// </summary>
            private bool Other_SQL_Restore(string sPlugIn, long lngCatID)
            {
                bool bResult = false;
                string sBatchFile = "";
                Manager.WriteLog("CALLING Other_SQL_Restore()...", 4);

                try
                {
                    RestoreList SQLItem = cRestoreList.FirstOrDefault(obj => obj.Plugin == sPlugIn && obj.CatID == lngCatID);
                    if (SQLItem == null)
                        return false;

                    // Credentials and server details come from the set entry whose SetID equals
                    // the item's SetNameID.
                    Set_Names osn = Manager.lstSetNames.FirstOrDefault(obj => obj.SetID == SQLItem.SetNameID);
                    if (osn == null)
                        return false;
                    string sFilepath = SQLItem.OrigName;
                    
                    // When Filters.Most_Recent_Version is off and OrigName is missing on disk, the
                    // file named by MySQL_DCMP_FileName in the same folder is used instead, but
                    // only if that file exists.
                    if (!Filters.Most_Recent_Version)
                    {
                        if (!File.Exists(sFilepath))
                        {
                            string sNewFilepath = AppendBS(Path.GetDirectoryName(SQLItem.OrigName)) + SQLItem.MySQL_DCMP_FileName;
                            if (File.Exists(sNewFilepath))
                            {
                                sFilepath = sNewFilepath;
                            }
                        }

                    }

                    Manager.WriteLog("OSR=> sFilepath: " + sFilepath);

                    // sFilename always comes from OrigName, even when sFilepath was switched to
                    // the fallback file, so the database name stays the same.
                    string sFilename = Path.GetFileNameWithoutExtension(SQLItem.OrigName);
                    string sEXEPath = "";
                    string sCMD_Args = "";
                    string sNewFilepath1 = "";
                    string sConnString = "";
                    string sfileName = "";
                    string MySQLUser = "";
                    string MySQLPass = "";

                    Manager.WriteLog("step 1", 4);
                    // The branches below read Filters.MYSQL_EXE_Path or Filters.PSQL_EXE_Path
                    // after this call.
                    getEXEPath_OtherSQL(sPlugIn);


                    // Any plugin other than "MySQL" takes the PostgreSQL branch, while the later
                    // cleanup of the .tar copy checks for "PostgreSQL" exactly.
                    if (sPlugIn == "MySQL")
                    {
                        MySQLUser = StringDecrypt(osn.MySQLUser);
                        MySQLPass = StringDecrypt(osn.MySQLPass);
                        Do_While_Delay(500);
                        sEXEPath = Filters.MYSQL_EXE_Path;

                        Manager.WriteLog("MySQLUser : " + MySQLUser, 4);
                        // The decrypted user name is logged, but the password is written as a
                        // fixed mask.
                        Manager.WriteLog("MySQLPass : ******", 4);

                        if (string.IsNullOrEmpty(Filters.MYSQL_EXE_Path))
                        {
                            Manager.WriteLog("Unable to get mysql.exe path", 0);
                            return false;
                        }

                        // MySQL restores run through a batch file in the application folder, named
                        // after the database. sBatchFile keeps its path so the finally block can
                        // delete it.
                        sBatchFile = AppendBS(Application.StartupPath) + sFilename + ".bat";
                        System.IO.StreamWriter SW = new System.IO.StreamWriter(sBatchFile);
                        string sPath = Path.GetDirectoryName(Filters.MYSQL_EXE_Path);
                        string[] sPath1 = sPath.Split('\\');
                        // newPath is the drive plus the first folder, e.g. "C:\Program
                        // Files\MySQL\bin" gives newPath "C:\Program Files".
                        string newPath = sPath1[0] + "\\" + sPath1[1];

                        // The remaining folders become CD lines. Continuing the example, "CD
                        // MySQL\bin" turns into "CD MySQL" and "CD bin" on separate lines after
                        // the replace below, so the batch walks to the client's folder one level
                        // at a time after CD /D has switched drive and directory.
                        StringBuilder p3 = new StringBuilder(sPath.Replace(newPath + "\\", "CD "));

                        // @ECHO OFF stops cmd from echoing each batch line, so only the client's
                        // own output reaches the redirected streams.
                        SW.WriteLine("@ECHO OFF");
                        SW.WriteLine("CD /D " + newPath);
                        Manager.WriteLog("step 2", 4);

                        if (p3.Length > 0)
                        {
                            p3.Replace("\\", "\r\nCD ");
                            p3.Append("\r\n");
                            // The client reads the dump from standard input, redirected from
                            // sFilepath, and loads it into the database named by sFilename.
                            string str = "mysql.exe -u " + MySQLUser + " -p" + MySQLPass + " ";
                            p3.Append(str);
                            p3.Append("\"" + sFilename + "\"");
                            p3.Append(" < ");
                            p3.Append(" \"" + sFilepath + "\r\n"); ;
                            SW.WriteLine(p3);
                            SW.Dispose();
                            SW.Close();
                        }
                        Manager.WriteLog("step 3", 4);

                        // sfileName repeats the sBatchFile path. The success path deletes it, and
                        // cmd.exe runs it with /c, which closes the shell when the batch ends.
                        sfileName = AppendBS(Application.StartupPath) + sFilename + ".bat";
                        sEXEPath = "cmd.exe";

                        if (!File.Exists(sfileName))
                        {
                            Manager.WriteLog("Batch file not exist - " + sfileName, 0);
                        }
                        sCMD_Args = "/c \"" + sfileName + "\"";
                        // Connects to the built-in mysql database, so the target can be dropped
                        // and created before it exists.
                        sConnString = "Server=" + osn.MySQLInstance + ";Port=" + osn.MySQLPort + ";Database=mysql;Userid=" + MySQLUser + ";Password=" + MySQLPass + ";SslMode=none;";

                        Manager.WriteLog("step 4", 4);
                    }

                    else
                    {
                        Manager.WriteLog("sFilename - " + sFilename, 3);

                        Manager.WriteLog("OrigName - " + SQLItem.OrigName, 3);

                        // The .tar copy sits next to the dump with the same base name, e.g.
                        // "D:\dumps\shop.pgsql" gives "D:\dumps\shop.tar". It is deleted after a
                        // successful restore.
                        sNewFilepath1 = AppendBS(Path.GetDirectoryName(SQLItem.OrigName)) + sFilename + ".tar";
                        // When Patch is 1, a file with the same base name and a .pgsql extension
                        // under Preferences.PatchRefPath\Restore overwrites OrigName. That file is
                        // deleted only once the copy is confirmed on disk.
                        if (SQLItem.Patch != 0)
                        {
                            if (SQLItem.Patch == 1)
                            {
                                string sPatchFileName = AppendBS(Preferences.PatchRefPath) + @"Restore\" + sFilename + ".pgsql";
                                if (File.Exists(sPatchFileName))
                                {
                                    System.IO.File.Copy(sPatchFileName, SQLItem.OrigName, true);
                                    if (File.Exists(SQLItem.OrigName))
                                    {
                                        Manager.WriteLog("DELETING : " + sPatchFileName);
                                        File.Delete(sPatchFileName);
                                    }
                                }
                            }
                        }
                        // A missing dump is only logged here; the restore still goes ahead, and
                        // the client's exit code decides the result.
                        if (File.Exists(SQLItem.OrigName))
                        {
                            Manager.WriteLog("sNewFilepath - " + sNewFilepath1, 3);
                            System.IO.File.Copy(SQLItem.OrigName, sNewFilepath1, true);
                        }
                        else
                            Manager.WriteLog("FILE NOT EXISTS - " + SQLItem.OrigName, 0);


                        string PSQLUser = StringDecrypt(osn.PSQLUser);
                        string PSQLPass = StringDecrypt(osn.PSQLPass);
                        Do_While_Delay(500);
                        sEXEPath = Filters.PSQL_EXE_Path;
                        // The password is not part of these arguments. It reaches the child
                        // through PGPASSWORD, set below, which the child inherits from this
                        // process's environment because it is started without the shell.
                        sCMD_Args = string.Format("--host {0} --port {1} --username {2} --dbname \"{3}\" --verbose \"{4}\" ",
                            osn.PSQLInstance, osn.PSQLPort, PSQLUser, sFilename, sFilepath);

                        Environment.SetEnvironmentVariable("PGPASSWORD", PSQLPass);
                        // Connects to the postgres maintenance database, so check_DB_Exists can
                        // drop the target without holding a session in it.
                        sConnString = "Server=" + osn.PSQLInstance + ";Port=" + osn.PSQLPort + ";Database=postgres;Userid=" + PSQLUser + ";Password=" + PSQLPass + ";";
                    }

                    // check_DB_Exists drops and recreates the target, so every restore loads into
                    // an empty database. If that fails, no client is started.
                    if (!check_DB_Exists(sFilename, sPlugIn, sConnString))
                    {
                        Manager.WriteLog("check_DB_Exists failed", 0);
                        Counters.MYSQLDB_RESTORE_IN_PROGRESS = false;
                        return false;
                    }

                    // The MySQL branch runs cmd.exe by name, so only the PostgreSQL client path is
                    // checked on disk.
                    if (sPlugIn != "MySQL")
                    {
                        if (!File.Exists(sEXEPath))
                        {
                            Manager.WriteLog("File not exist - " + sEXEPath, 0);
                            Counters.MYSQLDB_RESTORE_IN_PROGRESS = false;
                            return false;
                        }
                    }
                    Manager.WriteLog("sEXEPath  - " + sEXEPath, 3);
                    Manager.WriteLog("sCMD_Args - " + sCMD_Args, 3);


                    // The child runs hidden and without the shell. UseShellExecute must be false
                    // for the standard streams to be redirected.
                    using (var oProcess = new Process())
                    {
                        oProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        oProcess.StartInfo.RedirectStandardError = true;
                        oProcess.StartInfo.RedirectStandardOutput = true;
                        oProcess.StartInfo.UseShellExecute = false;
                        oProcess.StartInfo.CreateNoWindow = true;
                        oProcess.StartInfo.ErrorDialog = false;
                        oProcess.StartInfo.FileName = sEXEPath;
                        oProcess.StartInfo.Arguments = sCMD_Args;
                        oProcess.EnableRaisingEvents = true;
                        oProcess.StartInfo.Verb = "runas";
                        oProcess.Start();
                        // Standard output is drained asynchronously while standard error is read
                        // line by line on this thread, so neither pipe can fill up and stall the
                        // child. The loop ends when the child closes stderr.
                        oProcess.BeginOutputReadLine();

                        string sRestoreMsg = string.Empty;
                        while (!oProcess.StandardError.EndOfStream)
                        {
                            // Each stderr line is wrapped in <p> tags and appended, so sRestoreMsg
                            // holds the full error text for the failure log below.
                            sRestoreMsg += "<p>" + oProcess.StandardError.ReadLine() + "</p>";

                            // The comparison uses the whole accumulated text, so the short log
                            // form applies only while the client's password warning is the first
                            // and only line read.
                            if (sRestoreMsg != "<p>mysql: [Warning] Using a password on the command line interface can be insecure.</p>")
                                Manager.WriteLog("Processing backup... - " + sRestoreMsg, 3);
                            else
                                Manager.WriteLog("Processing backup...");
                        }

                        // Int32.MaxValue milliseconds is about 24.8 days, so in practice this
                        // waits until the child exits.
                        oProcess.WaitForExit(Int32.MaxValue);
                        int iExitCode = oProcess.ExitCode;

                        if (sPlugIn == "MySQL")
                        {
                            // For MySQL, exit code 255 becomes 0 whenever the collected stderr
                            // contains the password-warning text, whatever else it holds. For
                            // example, exit 255 with only the warning line is logged as "ExitCode
                            // - 0" and counted as success.
                            if (iExitCode == 255)
                            {
                                if (!string.IsNullOrEmpty(sRestoreMsg) && sRestoreMsg.Contains("Using a password on the command line interface can be insecure."))
                                {
                                    iExitCode = 0;
                                    sRestoreMsg = "";
                                }
                            }
                        }
                        Manager.WriteLog("ExitCode - " + iExitCode, 0);

                        // A nonzero exit code counts as failure, and any stderr text is logged.
                        if (iExitCode != 0)
                            Manager.WriteLog("Excp(Other_SQL_Restore) - " + sRestoreMsg, 0);

                        else
                        {
                            // On success the dump and the batch file are removed. The batch file
                            // is also removed after every run.
                            bResult = true;
                        // The dump is deleted only after exit code 0, so a failed run leaves it in
                        // place. sfileName is empty on the PostgreSQL path, so the inner batch
                        // delete only takes effect for MySQL.
                        if (System.IO.File.Exists(SQLItem.OrigName))
                        {
                            Manager.WriteLog("DELETING : " + SQLItem.OrigName, 3);
                            System.IO.File.Delete(SQLItem.OrigName);
                            if (System.IO.File.Exists(sfileName))
                            {
                                Manager.WriteLog("DELE -  " + sfileName);
                                System.IO.File.Delete(sfileName);
                            }
                        }
                        // The .tar copy made earlier is removed only when the plugin is exactly
                        // "PostgreSQL".
                        if (sPlugIn == "PostgreSQL")
                        {
                            if (System.IO.File.Exists(sNewFilepath1))
                            {
                                Manager.WriteLog("DELETING : " + sNewFilepath1, 3);
                                System.IO.File.Delete(sNewFilepath1);
                            }
                        }
                    }
                        
                    }
                }
                catch (Exception ex1)
                {
                    Manager.WriteLog("Excp(Other_SQL_Restore) - " + ex1.Message.ToString(), 0);
                }
                finally
                {
                    // Cleanup errors are swallowed, so they cannot replace the result already set.
                    try
                    {
                        if (!string.IsNullOrEmpty(sBatchFile) && System.IO.File.Exists(sBatchFile))
                            System.IO.File.Delete(sBatchFile);
                    }
                    catch { }
                }

                // Reached after success, after a logged failure and after a caught exception. The
                // early returns above skip it.
                Counters.MYSQLDB_RESTORE_IN_PROGRESS = false;
                return bResult;
            }

            /// <summary>
            /// Makes sure the target database exists and is empty, by dropping any existing one and
            /// creating it again. Returns true only when the final CREATE reports success; every
            /// other path, including a caught exception, returns false.
            /// </summary>
            private bool check_DB_Exists(string sDBName, string sPlugIn, string sConnString)
            {
                int iRes = 0;
                bool bResult = false;
                string sQuery = "";
                try
                {
                    if (sPlugIn == "MySQL")
                    {
                        // Backticks inside the name are doubled so it stays one identifier, e.g.
                        // a`b becomes `a``b`.
                        string sMyName = "`" + sDBName.Replace("`", "``") + "`";
                        sQuery = "DROP DATABASE IF EXISTS " + sMyName;
                        // A failed drop is ignored and the CREATE below still runs. Execute_Query
                        // already catches its own exceptions.
                        try
                        {
                            if (Execute_Query(sQuery, sConnString, sPlugIn))
                                Manager.WriteLog(sDBName + " database dropped.");
                        }
                        catch { };
                        sQuery = "CREATE DATABASE IF NOT EXISTS " + sMyName;
                        // Execute_Query returns true only for a nonzero affected-row count, so the
                        // result depends on the count the server reports for CREATE.
                        if (Execute_Query(sQuery, sConnString, sPlugIn))
                        {
                            Manager.WriteLog(sDBName + " database created.");
                            Do_While_Delay(200);
                            return true;
                        }
                    }
                    else
                    {
                        // Double quotes are doubled for the quoted identifier, e.g. my"db becomes
                        // "my""db". The match test below compares against the raw name.
                        string sPgName = sDBName.Replace("\"", "\"\"");
                        // Lists databases that accept connections and are not templates, leaving
                        // out postgres. A target named postgres is therefore never found and goes
                        // to the plain CREATE branch.
                        sQuery = "SELECT datname FROM pg_database WHERE datistemplate IS FALSE AND datallowconn IS TRUE AND datname!=\'postgres\';";
                        System.Data.DataSet ds = new System.Data.DataSet();
                        ds = GetData(sQuery, sConnString);
                        bool bFlag = false;
                        // GetData returns null on error. Reading ds.Tables then throws, and the
                        // catch below logs it, so the method returns false.
                        for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                        {
                            if (ds.Tables[0].Rows[i][0].ToString() == sDBName)
                            {
                                bFlag = true;
                                break;
                            }
                        }
                        if (bFlag)
                        {
                            // All sessions on the target are ended first, because a database with
                            // open connections cannot be dropped. Single quotes are doubled for
                            // the string literal.
                            sQuery = "select pg_terminate_backend(pid) from pg_stat_activity where datname='" + sDBName.Replace("'", "''") + "'";
                            if (Execute_Query(sQuery, sConnString, sPlugIn))
                            {
                                sQuery = "drop database \"" + sPgName + "\" ";
                                if (Execute_Query(sQuery, sConnString, sPlugIn))
                                {
                                    Manager.WriteLog(sDBName + " database dropped.");
                                    // The recreated database is built from template0, which holds
                                    // only the standard objects, so anything added to template1
                                    // does not carry over. The new-database branch below uses the
                                    // server default.
                                    sQuery = "CREATE DATABASE \"" + sPgName + "\" WITH Template = Template0";
                                    if (Execute_Query(sQuery, sConnString, sPlugIn))
                                    {
                                        Manager.WriteLog(sDBName + " database created.");
                                        return true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            sQuery = "CREATE DATABASE \"" + sPgName + "\" ";
                            if (Execute_Query(sQuery, sConnString, sPlugIn))
                            {
                                Manager.WriteLog(sDBName + " database created.");
                                Do_While_Delay(200);
                                return true;
                            }
                        }
                    }
                }
                catch (Exception excp)
                {
                    Manager.WriteLog("Excp(check_DB_Exists) - " + excp.Message.ToString(), 0);
                }
                return bResult;
            }

            /// <summary>
            /// Opens a fresh connection for each statement, runs it with ExecuteNonQuery and closes
            /// it. Returns true only when the reported count is nonzero; any exception, including a
            /// failed connection, is logged and gives false.
            /// </summary>
            private bool Execute_Query(string sQuery, string sConnString, string sPlugIn)
            {
                int iRes = 0;
                bool bResult = false;
                try
                {

                    Manager.WriteLog("sQuery - " + sQuery);
                    if (sPlugIn == "MySQL")
                    {
                        MySqlConnection cn = new MySqlConnection();
                        cn.ConnectionString = sConnString;
                        cn.Open();
                        if (cn.State == ConnectionState.Open)
                        {
                            MySqlCommand sqlComm = new MySqlCommand(sQuery, cn);
                            iRes = sqlComm.ExecuteNonQuery();
                            if (iRes == 0)
                                bResult = false;
                            else
                                bResult = true;
                        }
                        if (cn.State == ConnectionState.Open)
                            cn.Close();
                        if (cn != null)
                            cn.Dispose();
                    }
                    else
                    {
                        NpgsqlConnection cn = new NpgsqlConnection();
                        cn.ConnectionString = sConnString;
                        cn.Open();
                        if (cn.State == ConnectionState.Open)
                        {
                            NpgsqlCommand sqlComm = new NpgsqlCommand(sQuery, cn);
                            iRes = sqlComm.ExecuteNonQuery();
                            if (iRes == 0)
                                bResult = false;
                            else
                                bResult = true;
                        }
                        if (cn.State == ConnectionState.Open)
                            cn.Close();
                        if (cn != null)
                            cn.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Manager.WriteLog("Excp(Execute_Query) - " + ex.Message.ToString(), 0);
                }
                return bResult;
            }

            /// <summary>
            /// Runs sQuery on PostgreSQL and fills a new DataSet through the adapter, which opens
            /// and closes the connection itself. Returns null, not an empty set, when anything
            /// throws.
            /// </summary>
            public System.Data.DataSet GetData(string sQuery, string sConnString)
            {

                System.Data.DataSet dslocal = new System.Data.DataSet();
                try
                {
                    NpgsqlConnection npsConnection = new NpgsqlConnection(sConnString);
                    NpgsqlDataAdapter npsAdapter = new NpgsqlDataAdapter(sQuery, npsConnection);

                    npsAdapter.Fill(dslocal);
                    return dslocal;
                }
                catch (Exception excp)
                {
                    Manager.WriteLog("Excp(GetData) - " + excp.Message.ToString(), 0);
                    dslocal = null;
                    return dslocal;
                }
            }

            /// <summary>
            /// Restores the volume image for the first item with this CatID, whatever its plugin.
            /// Nothing runs unless the decompressed file at DCMP_DEST exists. The result is true
            /// only when the status file finally reads the success text.
            /// </summary>
            private bool FIBRestore( long lngCatID)
            {
                bool bResult = false;
                RestoreList FIB_List;
                string sIniFilePath;
                string sLogFilePath;

                try
                {
                    FIB_List = cRestoreList.FirstOrDefault(obj => obj.CatID == lngCatID);
                    if (FIB_List == null)
                        return false;

                    sIniFilePath = "";
                    sLogFilePath = "";

                    Manager.WriteLog("Calling FIBRestore() - " + FIB_List.OrigName);
                    Counters.RESTORE_IN_PROGRESS = true;
                    Counters.FIBVolume_Restore_In_Progress = true;

                    if (File.Exists(FIB_List.DCMP_DEST))
                    {

                        // The old status file is removed first, so the polling below cannot read a
                        // status left over from an earlier run. A failed delete is ignored.
                        try
                        {
                            if (File.Exists(Manager.IniBMRSPath))
                            {
                                Manager.WriteLog("DELE -  " + Manager.IniBMRSPath);
                                File.Delete(Manager.IniBMRSPath);
                            }
                        }
                        catch { }


                        show_Filename_InProgress("RSTR : " + FIB_List.OrigName);
                        // When bLoadCustom is set, the text comes from langfile through
                        // getcultureText; otherwise a fixed English string is used. Both versions
                        // append OrigSize formatted by SizeSuffix.
                        if (bLoadCustom)
                            FIB_List.SubStatus = getcultureText(langfile, "GarleVik", "statusMSG15", "Restoring volume") + " (" + SizeSuffix(Convert.ToInt64(FIB_List.OrigSize)) + ")...";
                        else
                            FIB_List.SubStatus = "Restoring Volume (" + SizeSuffix(Convert.ToInt64(FIB_List.OrigSize)) + ")...";
                        AddStatus(FIB_List.SubStatus);

                        RKey.BMR_ExePath = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "bmrFilePath", "");
                        string BackupPath = FIB_List.DCMP_DEST;
                        // The target volume comes from OrigName by dropping ".vhd" after the
                        // colon, e.g. "E:.vhd" becomes "E:".
                        string VolumeVHDPath = FIB_List.OrigName.Replace(":.vhd", ":");

                        Manager.WriteLog("BMR-FilenName    : " + FIB_List.OrigName, 3);
                        Manager.WriteLog("BMR-ExePath      : " + RKey.BMR_ExePath, 3);
                        Manager.WriteLog("BMR-VolumeName   : " + VolumeVHDPath, 3);
                        Manager.WriteLog("BMR-BkupFilePath : " + BackupPath, 3);

                        // RetVal stays 0 if RestoreProcess throws, so such an exception is logged
                        // and polling still starts.
                        int RetVal = 0;
                        BMRAction rbsb = new BMRAction();
                        try
                        {
                            RetVal = rbsb.RestoreProcess(RKey.BMR_ExePath, VolumeVHDPath, BackupPath);
                        }
                        catch (Exception excp)
                        {
                            Manager.WriteLog("BMR - Error      : " + excp.Message.ToString(), 0);
                        }


                        if (RetVal == 0)
                        {
                            // Each pass shows the status and progress from the INI file, waits 2
                            // seconds and then decides. A status other than "Restoring.." or the
                            // success text forces "Ready" and ends the loop. While the status is
                            // one of those two, the loop ends only when the registry value
                            // BMRStatusR reads "Ready". If the file is still missing after the
                            // first 2 seconds, the status reads empty and the loop ends at once.
                            while (true)
                            {
                                RKey.BMR_RStatus = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "BMRStatusR", "");

                                Manager.BMRINIStatus = VolumeVHDPath + " Volume - " + GetBMRIniFileString(Manager.IniBMRSPath, "BMR", "Status", "") + ". " + GetBMRIniFileString(Manager.IniBMRSPath, "BMR", "Progress", "");
                                AddStatus(Manager.BMRINIStatus);

                                Do_While_Delay(2000);

                                if (GetBMRIniFileString(Manager.IniBMRSPath, "BMR", "Status", "").ToString() == "Restoring.." || GetBMRIniFileString(Manager.IniBMRSPath, "BMR", "Status", "").ToString() == "Restore operation finished successfully!")
                                { }
                                else
                                    RKey.BMR_RStatus = "Ready";


                                if (RKey.BMR_RStatus == "Ready")
                                {
                                    break;
                                }
                            }

                            if (RKey.BMR_RStatus == "Ready")
                            {
                                // The status is read again after the loop, and this final value
                                // decides the result.
                                string sStatus = GetBMRIniFileString(Manager.IniBMRSPath, "BMR", "Status", "");

                                Do_While_Delay(100);
                                
                                Manager.WriteLog("BMR - sStatus    : " + sStatus, 3);


                                // An empty status leaves bResult false.
                                if (!string.IsNullOrEmpty(sStatus))
                                {
                                    if (sStatus == "Restore operation failed!")
                                    {
                                        Manager.WriteLog("Volume Restore failed - " + GetBMRIniFileString(Manager.IniBMRSPath, "BMR", "Progress", "") + " - " + GetBMRIniFileString(Manager.IniBMRSPath, "BMR", "Status", "") + ".", 0);
                                        AddStatus("");
                                    }
                                    else if (sStatus == "Restore operation finished successfully!")
                                    {
                                        AddStatus("");
                                        bResult = true;
                                    }
                                    else if (sStatus != "Restoring..")
                                    {
                                        Manager.WriteLog("Volume Restore failed - " + GetBMRIniFileString(Manager.IniBMRSPath, "BMR", "Progress", "") + " - " + GetBMRIniFileString(Manager.IniBMRSPath, "BMR", "Status", "") + ".", 0);
                                        AddStatus("");
                                    }
                                    else if (sStatus == "Restoring..")
                                    {
                                        Do_While_Delay(3000);
                                    }
                                }
                                else
                                { }
                            }
                            else
                                Manager.WriteLog("BMR - RStatus    : " + RKey.BMR_RStatus, 3);
                        }
                        else
                        {
                            Manager.WriteLog("Volume Restore failed - " + RetVal.ToString() + " => " + FIB_List.OrigName, 0);
                            AddStatus("");
                        }
                    }
                }
                catch (Exception excp)
                {
                    Manager.WriteLog("Excp(FIBRestore) - " + excp.Message.ToString(), 0);
                }

                // Clears Filters.FIB_IN_PROGRESS on every path except the early return when no
                // item matches.
                Filters.FIB_IN_PROGRESS = false;
                return bResult;
            }

            /// <summary>
            /// Reads one key through GetPrivateProfileString. A missing file, section or key yields
            /// defaultValue, and any exception yields an empty string.
            /// </summary>
            private static string GetBMRIniFileString(string iniFile, string category, string key, string defaultValue)
            {
                try
                {
                    // The buffer holds 1024 characters, so values longer than the buffer come
                    // back truncated.
                    const int ChunkSize = 1024;
                    var ret = new StringBuilder(ChunkSize);
                    GetPrivateProfileString(category, key, defaultValue, ret, ChunkSize, iniFile);
                    return ret.ToString();
                }
                catch (Exception)
                {
                    return "";
                }
            }


            /// <summary>
            /// Picks a version label for RestoreExch2010 from the version flags, newest first:
            /// 2016, then 2013, then 2010. The 2007 flag is only logged and returns false, and with
            /// no flag set the method falls back to "2010".
            /// </summary>
            private bool ExchangeRestore(long lngCatID)
            {
                Manager.WriteLog("CALLING ExchangeRestore()..");
                bool bResult = false;
                bool IsExch2007, IsExch2010, IsExch2013,IsExch2016;

                try
                {
                    IsExch2010 = false;
                    IsExch2013 = false;
                    IsExch2007 = false;
                    IsExch2016 = false;

                    Manager.WriteLog("EXCH_REDIRECT          : " + Filters.EXCH_REDIRECT.ToString());
                    Manager.WriteLog("EXCH_REDIRECT_LOCATION : " + Filters.EXCH_REDIRECT_LOCATION);
                    Manager.WriteLog("ExchRestoreCount       : " + Counters.ExchRestoreCount);

                    // EXCH_REDIRECT_LOCATION takes Restore_Location when it is empty. The flags
                    // are detected only if both are empty; with a location set, every flag stays
                    // false and the "2010" fallback runs.
                    if(string.IsNullOrEmpty(Filters.EXCH_REDIRECT_LOCATION))
                        Filters.EXCH_REDIRECT_LOCATION = Filters.Restore_Location;

                    if (string.IsNullOrEmpty(Filters.EXCH_REDIRECT_LOCATION))
                    {
                        getExchDetails();
                        IsExch2016 = Manager.Exch2016;
                        IsExch2013 = Manager.Exch2013;
                        IsExch2010 = Manager.Exch2010;
                        IsExch2007 = Manager.Exch2007;
                    }

                    if (IsExch2016)
                    {
                        Manager.WriteLog("Exchange 2016 detected", 3);
                        if (RestoreExch2010("2016", lngCatID))
                            bResult = true;
                    }


                    else
                    {
                        if (IsExch2013)
                        {
                            Manager.WriteLog("Exchange 2013 detected", 3);
                            if (RestoreExch2010("2013", lngCatID))
                                bResult = true;
                        }

                        else if (IsExch2010)
                        {
                            Manager.WriteLog("Exchange 2010 detected", 3);
                            if (RestoreExch2010("2010", lngCatID))
                                bResult = true;
                        }

                        else if (IsExch2007)
                        {
                            Manager.WriteLog("Exchange 2007 detected", 3);
                        }
                        else
                        {
                            if (RestoreExch2010("2010", lngCatID))
                                bResult = true;
                        }
                    }
                }
                catch (Exception excp)
                {
                    Manager.WriteLog("Error in Exchange Restore: " + excp.Message, 0);
                }
                // The flag is cleared after success, failure or a caught exception alike.
                Filters.EXCHRESTORE_IN_PROGRESS = false;

                return bResult;
            }


        }
}
