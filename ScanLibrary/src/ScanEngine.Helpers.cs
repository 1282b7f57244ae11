using System;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace ScanLibrary
{
    public partial class ScanEngine
    {
        /// <summary>
        /// Deletes every file under directoryInfo, depth first through all subfolders, but leaves
        /// the folder tree itself in place, so afterwards only empty directories remain. Any
        /// exception from GetFiles or Delete goes up to the caller.
        /// </summary>
        private void EmptyFolder(DirectoryInfo directoryInfo)
        {
            foreach (FileInfo file in directoryInfo.GetFiles())
            {
                file.Delete();
            }
            // Recursion handles the nested levels; the subfolders are emptied but not removed.
            foreach (DirectoryInfo subfolder in directoryInfo.GetDirectories())
            {
                EmptyFolder(subfolder);
            }
        }
        /// <summary>
        /// Creates the folder at path, including any missing parent folders, only when it does not
        /// already exist.
        /// </summary>
        private void CreateFolder(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Removes target_dir with all of its contents by clearing each file's attributes, deleting
        /// the files, recursing into the subfolders, and finally deleting the now-empty folder.
        /// </summary>
        public static void DeleteDirectory(string target_dir)
        {
            string[] files = Directory.GetFiles(target_dir);
            string[] dirs = Directory.GetDirectories(target_dir);

            foreach (string file in files)
            {
                // Resetting to Normal clears ReadOnly and similar flags, because File.Delete
                // throws on a read-only file.
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (string dir in dirs)
            {
                DeleteDirectory(dir);
            }

            // The false flag makes this a non-recursive delete, which succeeds only on an empty
            // folder; the two loops above empty it first.
            Directory.Delete(target_dir, false);
        }

        /// <summary>
        /// Returns true as soon as any running process's lower-cased name contains name as a
        /// substring, so name must be given in lower case to match. Any exception is swallowed and
        /// reported as false.
        /// </summary>
        public bool IsProcessOpen_OLD(string name)
        {
            bool ProcessOpen = false;
            try
            {
                //here we're going to get a list of all running processes on
                //the computer
                foreach (Process clsProcess in Process.GetProcesses())
                {
                    // A partial match counts, so "sql" matches a process called "sqlservr".
                    if (clsProcess.ProcessName.ToLower().Contains(name)) //check to see if it has the same name
                    {
                        ProcessOpen = true;
                        break;
                    }
                    else
                    {
                        ProcessOpen = false;
                    }
                }
            }
            catch (Exception ex)
            {
                //no significance as such
            }
            return ProcessOpen;
        }

        /// <summary>
        /// Exact-name check using GetProcessesByName, which expects the process name without the
        /// ".exe" extension. On failure the error is logged and the method returns false.
        /// </summary>
        public bool IsProcessOpen(string name)
        {
            bool ProcessOpen = false;

            try
            {
                if (Process.GetProcessesByName(name).Length > 0)
                {
                    ProcessOpen = true;
                }
                else
                {
                    ProcessOpen = false;
                }
            }
            catch (Exception ex)
            {
                clsLog.WriteLog("Error in IsProcessOpen(): Process Name: " + name + " - Error: " + ex.Message.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
            }
            return ProcessOpen;
        }

        /// <summary>
        /// Deletes target_file if it exists, first clearing its attributes so that read-only files
        /// can be removed. A missing file is a no-op.
        /// </summary>
        public static void DeleteFileS(string target_file)
        {
            if (File.Exists(target_file))
            {
                File.SetAttributes(target_file, FileAttributes.Normal);

                File.Delete(target_file);

                // If the file is still present after the first delete, the attribute reset and
                // delete run once more. The result of that second attempt is not checked.
                if (File.Exists(target_file))
                {
                    File.SetAttributes(target_file, FileAttributes.Normal);

                    File.Delete(target_file);
                }
                else
                {
                    // Logged only when the first delete removed the file.
                    clsLog.WriteLog("[DeleteFileS] - File Removed - " + target_file.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileDebugEnhance, (int)clsLogMessage.LogPriority.Critical);
                }
            }
        }

        /// <summary>
        /// Fills the isVssBackupRunning and isVssBackupSuccess string fields from the BackupRunning
        /// and BackupSuccess keys of the [VSSBackup] section in filepath. When the file is missing,
        /// both are set to "False".
        /// </summary>
        private void GetVssStatus(string filepath)
        {
            if(File.Exists(filepath))
            {
                IniReadWrite ObjIni = new IniReadWrite(filepath);
                isVssBackupRunning = ObjIni.IniReadValue("VSSBackup", "BackupRunning");
                isVssBackupSuccess = ObjIni.IniReadValue("VSSBackup", "BackupSuccess");
            }
            else
            {
                isVssBackupRunning = "False";
                isVssBackupSuccess = "False";
            }
            // A "True" running flag is treated as stale when no rbVssLibrary process is alive, and
            // both flags are reset. The comparison is case-sensitive, so only the exact text
            // "True" triggers this check.
            if (isVssBackupRunning == "True" && !IsProcessOpen("rbVssLibrary"))
            {
                isVssBackupRunning = "False";
                isVssBackupSuccess = "False";
            }
        }

        /// <summary>
        /// Inserts one row into BackupAuditLog for a file that could not be handled: the current
        /// time, the set ID, a shortened extension, the file path and name, the error text and the
        /// error code. Failures are logged, and the classified ones are recorded in the session INI
        /// file. Nothing is returned or rethrown.
        /// </summary>
        private void WriteException(long iSetID, string sExtension, string sFile, string sFileName, string sErrorMessage, long sErrorCode)
        {
            clsLog.WriteLog("[Debug Prep Mod] - WriteException() - Start", (int)clsLogMessage.LogMessageType.WriteToFileDebugEnhance, (int)clsLogMessage.LogPriority.Critical);
            // In the DB timing modes the shared stopwatch resumes here and pauses at the end. It
            // is never reset, so its Elapsed value accumulates across all timed calls.
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                clsLog.WriteLog("Calling WriteException() => Begin.", (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
                swPrepDB.Start();
            }

            try
            {
                // The connection is closed and disposed at the end of every helper call, so each
                // call must reopen it before use.
                if (oleDB_Main.State != ConnectionState.Open)
                {
                    clsLog.WriteLog("[Debug Prep Mod] - WriteException() - Invoke-Initiate_MainDB_Connection", (int)clsLogMessage.LogMessageType.WriteToFileDebugEnhance, (int)clsLogMessage.LogPriority.Critical);
                    Initiate_MainDB_Connection();
                }
            }
            catch (Exception ex)
            {
                // Only these three message fragments, matched case-insensitively, are copied to
                // sPrep_DBError and written to the session INI file. Every other error is only
                // logged.
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") ||
                    ex.Message.ToString().ToLower().Contains("unspecified error") ||
                    ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("[Debug Prep Mod] - WriteException-Error() - Initiate_MainDB_Connection " + ex.Message.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
            }

            try
            {
                string strSql = String.Empty;
                OleDbCommand objCmd = new OleDbCommand();

                string strExt = String.Empty;
                string strDBExt = String.Empty;
                // All slashes are stripped and the result is cut to at most three characters, so
                // "/jpeg" becomes "jpeg" and then "jpe", while "/db" stays "db".
                strExt = sExtension.Replace("/", "");
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug Prep Mod] - WriteException() - strExtension[1] :" + strExt.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.Critical);
                }
                if (strExt.Length > 3)
                {
                    strDBExt = strExt.Substring(0, 3).ToString();
                }
                else
                {
                    strDBExt = strExt.ToString();
                }

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug Prep Mod] - WriteException() - strExt[2] :" + strDBExt.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.Critical);
                    clsLog.WriteLog("[Debug Prep Mod] - WriteException() - strExtension[2] :" + strExt.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.Critical);
                }

                // The timestamp is formatted with the invariant culture as
                // month/day/four-digit-year followed by a 12-hour time with AM/PM. iSetID and
                // sErrorCode are numbers and are inlined into the SQL text. The four text values
                // go in through ? placeholders.
                strSql = "INSERT INTO [BackupAuditLog] ([DateStamp], [SetNameID], [Extension], [File], [Filename], [Exception], [ExcepCode]) Values ('"
                + DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture) + "'," + iSetID + ",?,?,?,?," + sErrorCode + ")";
                // OleDb binds ? placeholders by position, not by name, so these four AddWithValue
                // calls must stay in the same order as the Extension, File, Filename and Exception
                // columns in the SQL.
                objCmd.Parameters.AddWithValue("@Extension", strDBExt);
                objCmd.Parameters.AddWithValue("@File", sFile);
                objCmd.Parameters.AddWithValue("@Filename", sFileName);
                objCmd.Parameters.AddWithValue("@Exception", sErrorMessage);
                objCmd.Connection = oleDB_Main;
                objCmd.CommandText = strSql;
                objCmd.CommandTimeout = intCommandTimeOut;
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug Prep Mod] - WriteException() - Query = " + strSql, (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.Critical);
                }
                try
                {
                    objCmd.ExecuteNonQuery();
                    objCmd.Dispose();
                }
                catch (Exception ex)
                {
                    if (ex.Message.ToString().ToLower().Contains("system resource exceeded") ||
                        ex.Message.ToString().ToLower().Contains("unspecified error") ||
                        ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sPrep_DBError = ex.Message.ToString();
                        WriteBackupErrorinSessioninfo(sPrep_DBError);
                    }
                    clsLog.WriteLog("[Debug Prep Mod] - WriteException() - ExecuteNonQuery Error = " + ex.Message.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
                }
                finally
                {
                    // This runs whether or not the insert succeeded, which leaves oleDB_Main
                    // closed for the next helper to reopen.
                    oleDB_Main.Close();
                    oleDB_Main.Dispose();
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") ||
                    ex.Message.ToString().ToLower().Contains("unspecified error") ||
                    ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("[Debug] WriteException - Qry Error = " + ex.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
            }

            // Pauses the stopwatch and logs the running total, which includes the time of earlier
            // timed calls.
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                swPrepDB.Stop();
                string elapsedTime = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                clsLog.WriteLog("WriteException() => swPrepDB : " + elapsedTime, (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
                clsLog.WriteLog("WriteException() => End.", (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
                clsLog.WriteLog(" ", (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
            }
        }


        //Function Call for getting the no of backup Destination path.
        private void getDestinationPath()
        {
            // Counts the destination slots for this backup by adding weighted flags. Server
            // transfer adds 2, any cloud-drive service adds 2, and local, C2D and bIsCloudTrans
            // each add 1.
            DestCount = 0;
            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("getDestinationPath - Begin", (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.Critical);
                clsLog.WriteLog("getDestinationPath - bIsServerTrans : " + bIsServerTrans.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.Critical);
                clsLog.WriteLog("getDestinationPath - bIsLocalTrans : " + bIsLocalTrans.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.Critical);
                clsLog.WriteLog("getDestinationPath - bIsC2DTrans : " + bIsC2DTrans.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.Critical);
                clsLog.WriteLog("getDestinationPath - bIsCloudTrans : " + bIsCloudTrans.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.Critical);
            }
            try
            {
                if (bIsServerTrans == true)
                {
                    DestCount = DestCount + 2;
                }
                
                // S3, Google Drive and OneDrive together count as one destination worth 2, so two
                // of them enabled still add only 2.
                if (IsS3Transfer == true || IsGoogleDriveTransfer == true || IsOneDriveTransfer == true)
                {
                    DestCount = DestCount + 2;
                }
                if (bIsLocalTrans == true)
                {
                    DestCount = DestCount + 1;
                }
                if (bIsC2DTrans == true)
                {
                    DestCount = DestCount + 1;
                }
                // For example, a server transfer plus a local transfer gives 2 + 1 = 3. With every
                // flag set the total is 2 + 2 + 1 + 1 + 1 = 7.
                if (bIsCloudTrans == true)
                {
                    DestCount = DestCount + 1;
                }
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("getDestinationPath - DestCount = " + DestCount.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.Critical);
                }
            }
            catch (Exception ex)
            {
                clsLog.WriteLog("getDestinationPath - Error : " + ex.ToString (), (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);

            }

        }

        /// <summary>
        /// Records a database failure in the [Error] section of "%session$info.ini" in the
        /// application folder. BackupError is set to the first of the three known fragments found
        /// in strError, and ErrorMod and MP are written as well. Null or empty input writes
        /// nothing.
        /// </summary>
        private void WriteBackupErrorinSessioninfo(string strError)
        {
            try
            {
                if (!String.IsNullOrEmpty(strError))
                {
                    IniReadWrite objIni = new IniReadWrite(AppendBS (sAppFolder) + "%session$info.ini");
                    // The checks run in this order and only one BackupError value is written, so a
                    // message containing two fragments records the earlier one.
                    if (strError.ToString().ToLower().Contains("system resource exceeded"))
                    {
                        objIni.IniWriteValue("Error", "BackupError", "system resource exceeded");
                    }
                    else if (strError.ToString().ToLower().Contains("unspecified error"))
                    {
                        objIni.IniWriteValue("Error", "BackupError", "unspecified error");
                    }
                    else if (strError.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        objIni.IniWriteValue("Error", "BackupError", "could not update; currently locked");
                    }
                    // ErrorMod and MP are written for any non-empty strError, even when none of
                    // the three fragments matched and BackupError was left untouched.
                    objIni.IniWriteValue("Error", "ErrorMod", "Prep");
                    objIni.IniWriteValue("Error", "MP", Multiprocessor.ToString());
                }

            }
            catch (Exception ex)
            {
                clsLog.WriteLog("Excp(WriteBackupErrorinSessioninfo) => Ex : " + ex.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.Essensial);
            }


        }

        /// <summary>
        /// Forces a full collection, waits for finalizers, then collects again, so objects freed
        /// only after their finalizers ran are reclaimed in the same call.
        /// </summary>
        public void CallGC()
        {
            try
            {
                //Release all unused memory
                GC.Collect();

                //Wait for finalizers to run
                GC.WaitForPendingFinalizers();

                // One more round GC
                GC.Collect();
            }
            catch (Exception ex)
            {
                clsLog.WriteLog("Excp(CallGC()): " + ex.Message.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.Essensial);
            }
        }


        /// <summary>
        /// Builds a full path from the SourceFolder and SourceFile columns of the LongPaths256 row
        /// whose LPathID equals lngPathId. The two parts are joined with a backslash.
        /// </summary>
        private string getLongPathName(double lngPathId)
        {
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                clsLog.WriteLog("Calling getLongPathName() => Begin.", (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
                swPrepDB.Start();
            }

            clsLog.WriteLog("[Debug Prep Mod] - getLongPathName() - Start", (int)clsLogMessage.LogMessageType.WriteToFileDebugEnhance, (int)clsLogMessage.LogPriority.Critical);

            string strFullPath = String.Empty;
            string strFileName = String.Empty;

            OleDbDataReader reader;


            string strSql = String.Empty;
            OleDbCommand objCmd = new OleDbCommand();

            try
            {
                clsLog.WriteLog("[Debug Prep Mod] - getLongPathName() - oleDB_Main.State : " + oleDB_Main.State.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileDebugEnhance, (int)clsLogMessage.LogPriority.Critical);
                if (oleDB_Main.State != ConnectionState.Open)
                {
                    clsLog.WriteLog("[Debug Prep Mod] - getLongPathName() - Invoke-Initiate_MainDB_Connection", (int)clsLogMessage.LogMessageType.WriteToFileDebugEnhance, (int)clsLogMessage.LogPriority.Critical);
                    Initiate_MainDB_Connection();
                }
            }
            catch (Exception ex)
            {
                clsLog.WriteLog("[Debug Prep Mod] - getLongPathName-Error() - Initiate_MainDB_Connection : " + ex.Message.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
            }
            try
            {
                // The ID is a double and is inlined into the SQL text with its default string
                // form.
                strSql = "Select SourceFolder,SourceFile From [LongPaths256] Where LPathID= " + lngPathId + "";
                objCmd.Connection = oleDB_Main;
                objCmd.CommandText = strSql;
                objCmd.CommandTimeout = intCommandTimeOut;
                try
                {
                    reader = objCmd.ExecuteReader();
                    objCmd.Dispose();
                }
                catch (Exception ex)
                {
                    if (ex.Message.ToString().ToLower().Contains("system resource exceeded") ||
                       ex.Message.ToString().ToLower().Contains("unspecified error") ||
                       ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sPrep_DBError = ex.Message.ToString();
                        WriteBackupErrorinSessioninfo(sPrep_DBError);
                    }
                    reader = null;
                    clsLog.WriteLog("[Debug-Prep] - getLongPathName() - Select Qry Errror = " + ex.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
                }
                // If more than one row matches, the last row read wins, because each pass of the
                // loop overwrites both values.
                if (reader != null && reader.HasRows)
                {
                    while (reader.Read())
                    {
                        strFullPath = reader.GetString(reader.GetOrdinal("SourceFolder"));
                        strFileName = reader.GetString(reader.GetOrdinal("SourceFile"));
                    }
                }
                reader.Close();
                reader.Dispose();
            }
            catch (Exception ex)
            {
                clsLog.WriteLog("[Debug] getLongPathName - Qry Error = " + ex.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
            }
            finally
            {
                // Runs after both success and failure, leaving oleDB_Main closed for the next
                // helper to reopen.
                oleDB_Main.Close();
                oleDB_Main.Dispose();
            }

            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                swPrepDB.Stop();
                string elapsedTime = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                clsLog.WriteLog("getLongPathName() => swPrepDB : " + elapsedTime, (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
                clsLog.WriteLog("getLongPathName() => End.", (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
                clsLog.WriteLog(" ", (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
            }

            // Folder "C:\data" and file "a.txt" give "C:\data\a.txt". When nothing was read, both
            // parts are empty and the result is a single backslash.
            return (strFullPath + @"\" + strFileName);
        }

        /// <summary>
        /// Formats a byte count with two decimals and a unit from Bytes up to TB. It repeatedly
        /// divides by 1024 while the rounded quotient stays above zero, counting the divisions in
        /// i. Any exception returns the raw number followed by "Bytes".
        /// </summary>
        public static string FileSize(double dblSize)
        {
            double dblByte = 1024;
            int i = 0;
            double dblInterbales = dblSize;
            double dblResult = dblSize;
            long lngImpresult = 0;
            string strRetSize = dblSize.ToString() + "Bytes";
            try
            {
                dblResult = dblSize / dblByte;
                // Convert.ToInt64 rounds to the nearest integer, with halves going to the even
                // number. So 600 bytes (0.586 KB) rounds to 1 and is shown as "0.59 KB", while 512
                // bytes (exactly 0.5) rounds to 0 and stays "512.00 Bytes".
                lngImpresult = Convert.ToInt64(dblResult);
                while (lngImpresult > 0)
                {
                    dblInterbales = dblResult;
                    i = i + 1;
                    // The count stops at four divisions, so sizes beyond that are still shown in
                    // TB. For example, 3 x 1024^4 bytes is divided down through 3 x 1024^3, 3 x
                    // 1024^2 and 3 x 1024 to 3, giving "3.00 TB".
                    if (i == 4)
                    {
                        break;
                    }
                    dblResult = dblInterbales / dblByte;
                    lngImpresult = Convert.ToInt64(dblResult);
                }
                // dblInterbales holds the value after i divisions, so 1536 bytes ends with i = 1
                // and dblInterbales = 1.5, giving "1.50 KB". N2 uses the current culture's number
                // format.
                switch (i)
                {
                    case 0:
                        strRetSize = dblSize.ToString("N2") + " Bytes";
                        break;
                    case 1:
                        strRetSize = dblInterbales.ToString("N2") + " KB";
                        break;
                    case 2:
                        strRetSize = dblInterbales.ToString("N2") + " MB";
                        break;
                    case 3:
                        strRetSize = dblInterbales.ToString("N2") + " GB";
                        break;
                    case 4:
                        strRetSize = dblInterbales.ToString("N2") + " TB";
                        break;
                    default:
                        strRetSize = dblResult.ToString("N2") + " Bytes";
                        break;
                }
            }
            catch (Exception ex)
            {
            }
            return strRetSize;
        }


        /// <summary>
        /// These five properties are plain get/set wrappers over their backing fields, with no
        /// validation or side effects.
        /// </summary>
        public string BitBackupTemppath
        {
            get
            {
                return BITBACKUP_TEMPPATH;
            }
            set
            {
                BITBACKUP_TEMPPATH = value;
            }
        }

        public bool BitBackup
        {
            get
            {
                return bBitBackup;
            }
            set
            {
                bBitBackup = value;
            }
        }

        public bool ArchieveBit
        {
            get
            {
                return bArchieveBit;
            }
            set
            {
                bArchieveBit = value;
            }
        }

        public int PatchMode
        {
            get
            {
                return intPatchMode;
            }
            set
            {
                intPatchMode = value;
            }
        }

        public bool IsDifferential
        {
            get
            {
                return bIsDifferential;
            }
            set
            {
                bIsDifferential = value;
            }
        }

        /// <summary>
        /// Returns the Catalog ID for the given set, store name and extension, or 0 when no row
        /// matches or the query fails. It uses the same open-query-close cycle on oleDB_Main as the
        /// other lookups.
        /// </summary>
        private long GetCatalogID_SPLIT(long intSetNameID, string sStoreName, string sExtension)
        {

            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug-Prep] - GetCatalogID() Begin ", (int)clsLogMessage.LogMessageType.WriteToFileDebugEnhance, (int)clsLogMessage.LogPriority.Critical);
            }
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                clsLog.WriteLog("Calling GetCatalogID_SPLIT() => Begin.", (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
                swPrepDB.Start();
            }

            long lngCatalogID = 0;
            string strSql = String.Empty;
            OleDbCommand objCmd = new OleDbCommand();
            DataTable dataTable = new DataTable();

            try
            {
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug Prep Mod] - GetCatalogID() - oleDB_Main.State : " + oleDB_Main.State.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileDebugEnhance, (int)clsLogMessage.LogPriority.Critical);
                }
                if (oleDB_Main.State != ConnectionState.Open)
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug Prep Mod] - GetCatalogID() - Invoke-Initiate_MainDB_Connection", (int)clsLogMessage.LogMessageType.WriteToFileDebugEnhance, (int)clsLogMessage.LogPriority.Critical);
                    }
                    Initiate_MainDB_Connection();
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") ||
                    ex.Message.ToString().ToLower().Contains("unspecified error") ||
                    ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("[Debug Prep Mod] - GetCatalogID-Error() - Initiate_MainDB_Connection " + ex.Message.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
            }
            try
            {

                // The numeric set ID is inlined into the SQL, while Storename and Extension are
                // bound to the two ? placeholders by position, so the two AddWithValue calls must
                // stay in this order.
                strSql = "Select [ID] from [Catalog] Where [SetNameID] = " + intSetNameID.ToString() + " and [Storename] = ? and [Extension] = ?";
                objCmd.Parameters.AddWithValue("@Storename", sStoreName);
                objCmd.Parameters.AddWithValue("@Extension", sExtension);
                objCmd.Connection = oleDB_Main;
                objCmd.CommandText = strSql;
                objCmd.CommandTimeout = intCommandTimeOut;
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug Prep Mod] - GetCatalogID() - strSql : " + strSql.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileDebugEnhance, (int)clsLogMessage.LogPriority.Critical);
                }
                try
                {
                    OleDbDataAdapter oAdapter = new OleDbDataAdapter(objCmd);
                    oAdapter.Fill(dataTable);
                    // Only the first row is used. When no row matches, Rows[0] throws, the catch
                    // logs the error, and lngCatalogID stays 0.
                    lngCatalogID = Convert.ToInt64(dataTable.Rows[0]["ID"].ToString());
                    oAdapter.Dispose();
                }
                catch (Exception ex)
                {
                    if (ex.Message.ToString().ToLower().Contains("system resource exceeded") ||
                        ex.Message.ToString().ToLower().Contains("unspecified error") ||
                        ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sPrep_DBError = ex.Message.ToString();
                        WriteBackupErrorinSessioninfo(sPrep_DBError);
                    }
                    clsLog.WriteLog("[Debug-Prep] - GetCatalogID() - Select Qry Errror = " + ex.Message.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
                }
                finally
                {
                    // Closing the connection here also covers the failure path. Errors from
                    // disposing the table are swallowed.
                    oleDB_Main.Close();
                    oleDB_Main.Dispose();
                    try
                    {
                        dataTable.Dispose();
                    }
                    catch (Exception ex)
                    {

                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") ||
                    ex.Message.ToString().ToLower().Contains("unspecified error") ||
                    ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("[Debug] GetCatalogID - Qry Error = " + ex.Message.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
            }


            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                swPrepDB.Stop();
                string elapsedTime = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                clsLog.WriteLog("GetCatalogID_SPLIT() => swPrepDB : " + elapsedTime, (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
                clsLog.WriteLog("GetCatalogID_SPLIT() => End.", (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
                clsLog.WriteLog(" ", (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
            }

            return lngCatalogID;
        }

        /// <summary>
        /// Same lookup as GetCatalogID_SPLIT, but matched on FileName instead of Storename. It
        /// returns the ID of the first matching row, or 0 when there is none or the query fails.
        /// </summary>
        private long GetCatalogID(long intSetNameID, string sFileName, string sExtension)
        {

            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug-Prep] - GetCatalogID() Begin ", (int)clsLogMessage.LogMessageType.WriteToFileDebugEnhance, (int)clsLogMessage.LogPriority.Critical);
            }
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                clsLog.WriteLog("Calling GetCatalogID() => Begin.", (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
                swPrepDB.Start();
            }

            long lngCatalogID = 0;
            string strSql = String.Empty;
            OleDbCommand objCmd = new OleDbCommand();
            DataSet ds = new DataSet();

            try
            {
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug Prep Mod] - GetCatalogID() - oleDB_Main.State : " + oleDB_Main.State.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileDebugEnhance, (int)clsLogMessage.LogPriority.Critical);
                }
                if (oleDB_Main.State != ConnectionState.Open)
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug Prep Mod] - GetCatalogID() - Invoke-Initiate_MainDB_Connection", (int)clsLogMessage.LogMessageType.WriteToFileDebugEnhance, (int)clsLogMessage.LogPriority.Critical);
                    }
                    Initiate_MainDB_Connection();
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") ||
                    ex.Message.ToString().ToLower().Contains("unspecified error") ||
                    ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("[Debug Prep Mod] - GetCatalogID-Error() - Initiate_MainDB_Connection " + ex.Message.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
            }
            try
            {
                // PatchName is selected too, but only ID is read. The FileName and Extension
                // values must be added in placeholder order.
                strSql = "Select [ID], [PatchName] from [Catalog] Where [SetNameID] = " + intSetNameID.ToString() + " and [FileName] = ? and [Extension] = ?";
                objCmd.Parameters.AddWithValue("@FileName", sFileName);
                objCmd.Parameters.AddWithValue("@Extension", sExtension);
                objCmd.Connection = oleDB_Main;
                objCmd.CommandText = strSql;
                objCmd.CommandTimeout = intCommandTimeOut;
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug Prep Mod] - GetCatalogID() - strSql : " + strSql.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileDebugEnhance, (int)clsLogMessage.LogPriority.Critical);
                }
                try
                {
                    OleDbDataAdapter oAdapter = new OleDbDataAdapter(objCmd);
                    oAdapter.Fill(ds, "Catalog");
                    // Tables[0] is the "Catalog" table that Fill has just created. With no rows
                    // this throws, and the method returns 0.
                    lngCatalogID = Convert.ToInt64(ds.Tables[0].Rows[0]["ID"].ToString());
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug-Prep] - GetCatalogID() - ID = " + ds.Tables[0].Rows[0]["ID"].ToString(), (int)clsLogMessage.LogMessageType.WriteToFileDebugEnhance, (int)clsLogMessage.LogPriority.Critical);
                    }
                    oAdapter.Dispose();
                }
                catch (Exception ex)
                {
                    if (ex.Message.ToString().ToLower().Contains("system resource exceeded") ||
                        ex.Message.ToString().ToLower().Contains("unspecified error") ||
                        ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sPrep_DBError = ex.Message.ToString();
                        WriteBackupErrorinSessioninfo(sPrep_DBError);
                    }
                    clsLog.WriteLog("[Debug-Prep] - GetCatalogID() - Select Qry Errror = " + ex.Message.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
                }
                finally
                {
                    oleDB_Main.Close();
                    oleDB_Main.Dispose();
                    try
                    {
                        ds.Dispose();
                    }
                    catch (Exception ex)
                    {

                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") ||
                    ex.Message.ToString().ToLower().Contains("unspecified error") ||
                    ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("[Debug] GetCatalogID - Qry Error = " + ex.Message.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
            }


            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                swPrepDB.Stop();
                string elapsedTime = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                clsLog.WriteLog("GetCatalogID() => swPrepDB : " + elapsedTime, (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
                clsLog.WriteLog("GetCatalogID() => End.", (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
                clsLog.WriteLog(" ", (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
            }

            return lngCatalogID;
        }

        /// <summary>
        /// Formats the stopwatch total as days:hours:minutes:seconds:milliseconds. The t argument
        /// is replaced by a new span built from the ElapsedDays through ElapsedMilliSeconds fields
        /// plus swPrepDB.Elapsed. Any error returns an empty string.
        /// </summary>
        public string FormattedTimeFromMilliSecond(TimeSpan t)
        {
            string formattedElapsedTime = "";
            try
            {
                // For example, with every Elapsed field at zero and a stopwatch total of 62.345
                // seconds, the result is "00:00:01:02:345". D2 pads to at least two digits, so
                // milliseconds of 100 or more keep all three digits.
                t = new TimeSpan(ElapsedDays, ElapsedHours, ElapsedMinutes, ElapsedSeconds, ElapsedMilliSeconds).Add(swPrepDB.Elapsed);
                formattedElapsedTime = String.Format("{0:D2}:{1:D2}:{2:D2}:{3:D2}:{4:D2}",
                        t.Days,
                        t.Hours,
                        t.Minutes,
                        t.Seconds,
                        t.Milliseconds);
            }
            catch (Exception ex)
            {
            }
            return formattedElapsedTime;
        }
        /// <summary>
        /// Returns the PatchName of the newest earlier Catalog row (highest ID, not intCatalogID)
        /// in the same set and with the same file name whose Patch column equals 2. It returns an
        /// empty string when no such row exists or the query fails. sExtension is not used in the
        /// query.
        /// </summary>
        private string GetPatchName(long intSetNameID, string sFileName, string sExtension, long intCatalogID)
        {
            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                clsLog.WriteLog("Calling GetPatchName() => Begin.", (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
                swPrepDB.Start();
            }
            if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
            {
                clsLog.WriteLog("[Debug-Prep] - GetPatchName_MDB() Begin ", (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.Critical);
            }
            string strOldPatch = "";
            OleDbDataReader oAdapter;
            string strSql = String.Empty;
            OleDbCommand objCmd = new OleDbCommand();
            try
            {
                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug Prep Mod] - GetPatchName() - oleDB_Main.State : " + oleDB_Main.State.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileDebugEnhance, (int)clsLogMessage.LogPriority.Critical);
                }
                if (oleDB_Main.State != ConnectionState.Open)
                {
                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug Prep Mod] - GetPatchName() - Invoke-Initiate_MainDB_Connection", (int)clsLogMessage.LogMessageType.WriteToFileDebugEnhance, (int)clsLogMessage.LogPriority.Critical);
                    }
                    Initiate_MainDB_Connection();
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") ||
                    ex.Message.ToString().ToLower().Contains("unspecified error") ||
                    ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("[Debug Prep Mod] - GetPatchName-Error() - Initiate_MainDB_Connection " + ex.Message.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
            }
            try
            {
                // Set and catalog IDs are inlined into the SQL; only the file name is bound
                // through the single ? placeholder.
                strSql = "SELECT Top 1 [PatchName] FROM [Catalog] WHERE [Patch] = 2 AND SetNameID = " + intSetNameID + " AND [ID] <> " + intCatalogID + " AND [FileName] = ? ORDER BY [ID] DESC ";
                objCmd.Parameters.AddWithValue("@FileName", sFileName);
                objCmd.Connection = oleDB_Main;
                objCmd.CommandText = strSql;
                objCmd.CommandTimeout = intCommandTimeOut;
                try
                {
                    oAdapter = objCmd.ExecuteReader();
                }
                catch (Exception ex)
                {
                    if (ex.Message.ToString().ToLower().Contains("system resource exceeded") ||
                        ex.Message.ToString().ToLower().Contains("unspecified error") ||
                        ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sPrep_DBError = ex.Message.ToString();
                        WriteBackupErrorinSessioninfo(sPrep_DBError);
                    }
                    oAdapter = null;
                    clsLog.WriteLog("[Debug-Prep] - GetPatchName() - Select Qry Errror = " + ex.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
                    clsLog.WriteLog("[Debug-Prep] - GetPatchName() - strSql = " + strSql, (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.Critical);
                }
                if (oAdapter != null)
                {
                    if (oAdapter.HasRows)
                    {
                        // Top 1 with ORDER BY [ID] DESC yields at most one row, so this loop reads
                        // the single newest match.
                        while (oAdapter.Read())
                        {
                            strOldPatch = Convert.ToString(oAdapter.GetString(oAdapter.GetOrdinal("PatchName")) ?? "");
                        }
                    }
                }
                // When the query failed, oAdapter is null, so this cleanup throws and the catch
                // below handles it. The finally block that follows still closes the connection.
                try
                {
                    oAdapter.Close();
                    oAdapter.Dispose();
                    objCmd.Dispose();
                }
                catch (Exception ex)
                {
                    if (ex.Message.ToString().ToLower().Contains("system resource exceeded") ||
                        ex.Message.ToString().ToLower().Contains("unspecified error") ||
                        ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sPrep_DBError = ex.Message.ToString();
                        WriteBackupErrorinSessioninfo(sPrep_DBError);
                    }
                }

            }
            catch (Exception ex)
            {
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") ||
                    ex.Message.ToString().ToLower().Contains("unspecified error") ||
                    ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
                clsLog.WriteLog("[Debug] GetPatchName - Qry Error = " + ex.ToString(), (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
            }
            finally
            {
                oleDB_Main.Close();
                oleDB_Main.Dispose();
            }

            if (strNpLog == "DB" || strNpLog == "DB-PrepComp" || strNpLog == "DB-Prep")
            {
                swPrepDB.Stop();
                string elapsedTime = FormattedTimeFromMilliSecond(swPrepDB.Elapsed);
                clsLog.WriteLog("GetPatchName() => swPrepDB : " + elapsedTime, (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
                clsLog.WriteLog("GetPatchName() => End.", (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
                clsLog.WriteLog(" ", (int)clsLogMessage.LogMessageType.WriteToFileInDetail, (int)clsLogMessage.LogPriority.NonEssensial);
            }

            // Stays "" unless a matching row was read.
            return strOldPatch;
        }

    }

}
