/*
 * Runs when the restore progress form loads. It sets restore defaults, then reads tuning keys from
 * one of two INI files: the ConfigDB INI for disk, server and web restore types, or
 * BackupSetUp.ini for the others. It then adjusts the batch size, multicore and temp-DB flags by
 * database type, file count and override values. After that it reads ResumeRestore.ini, when it
 * exists, fills the labels and progress circles, prepares the temp folders and logs the effective
 * settings. Finally it enables the restore timers, may start a database reset thread and may arm a
 * stall timer. Its state lives in shared holders (Filters, Counters, Manager, Preferences) that
 * later restore code reads.
 */
using System;
using System.IO;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Threading;
using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Net.Mail;
using System.Management;
using ADODB;
using Delimon.Win32.IO;
using System.Linq;
using Xceed.Zip;
using Xceed.FileSystem;
using System.Timers;
using Npgsql;
using MySql.Data.MySqlClient;
using MySql.Data;
using System.Data.SqlClient;


namespace GarleVik
{
    public partial class RestoreProgress : System.Windows.Forms.Form
    {
        //#################################################################################################################
        private void RestoreProgress_Load(object sender, EventArgs e)
        {
            // Almost all of the method sits in this try, and its catch is empty. An exception that
            // is not caught by an inner try ends the load silently. Because the timers are enabled
            // only near the end, a failure before that point leaves them switched off.
            try
            {
                // This is the default for Filters.STALL_CHECK_INTERVAL. It is separate from
                // Filters.StallCheckInterval, which is read from the INI further down and is given
                // in seconds when the stall timer is built.
                Filters.STALL_CHECK_INTERVAL = 150000;
                // A positive OverrideStallInvterval replaces the 150000 default. Zero or a
                // negative value keeps the default.
                if (OverrideStallInvterval > 0)
                    Filters.STALL_CHECK_INTERVAL = OverrideStallInvterval;
                // Applies the form's control styling before the visibility changes below. Those
                // changes hide the controls that only apply once a restore is under way or has
                // finished: the close-on-finish box, the pause button and the not-restored link.
                ControlStyle();
                chkCloseRestoreFinish.Visible = false;
                // Each load starts unpaused, so a pause flag left over in Filters from an earlier
                // run does not carry into this one.
                Filters.PAUSE_RESTORE = false;
                btnPause.Visible = false;
                lnkNotRestored.Visible = false;
                // BATCH_COUNTER_FORCE_RESUME starts at 1 on every load.
                BATCH_COUNTER_FORCE_RESUME = 1;

                // The flag is raised here at the start of setup and set again just before the
                // timers are enabled.
                bFetchingItemsFromDB = true;

                /*---------------------------------------------------------------
                                MULTICORE OPTIONS
                ---------------------------------------------------------------*/

                /*
                ADDED ON  : 19-MAR-2015
                FUNCTION  : SET VARIABLES FOR MULTI-CORE
                */
                Filters.MULTICORE_MAX_THREAD_COUNT = 2;

                // This is a first default only. Each configuration branch below assigns
                // REVERSE_SPLIT again from its own INI key.
                Filters.REVERSE_SPLIT = true;     //SPLIT RECORDS FROM FIRST TO LAST

                // Only the bare file name is set here. The try block below turns it into a full
                // path that depends on the restore type.
                Filters.ResumeRestore_INI = "ResumeRestore.ini";
                // All resume keys read further down (FilesSelected, BytesSelected, RestoreLoc,
                // UpdateTempDB, RetryFailed) come from this section.
                Filters.ResumeRestore_Section_Name = "Resume";
                //#####################################################################################
                //LOGGING THE INI KEY PARAMETERS USED
                //#####################################################################################
                string strValue = "";
                // These three lines are logged at RESTORE_STARTUP_STAGES1 so they mark the start
                // of each restore session in the log.
                Manager.WriteLog("---------------------------------------------------", LogLevel.RESTORE_STARTUP_STAGES1);
                Manager.WriteLog("WELCOME(PROGRESS)", LogLevel.RESTORE_STARTUP_STAGES1);
                Manager.WriteLog("---------------------------------------------------", LogLevel.RESTORE_STARTUP_STAGES1);
                //APPEND THE FULL FILE INFOMATION - HYPERV RESTORE FILES
                UpdateHyperVFullFile();
                // Runs before any INI is read, so the Hyper-V file details it updates do not
                // depend on the settings loaded below.
                UpdateHyperVFullFile();
                // If building the path throws, the catch is empty and ResumeRestore_INI stays the
                // bare file name. Later existence checks then resolve it against the process's
                // current directory.
                try
                {
                    // For disk and web restore types, the resume file lives in a Temp folder on
                    // the Windows drive. For every other type it sits next to the executable.
                    if ((Filters.RTYPE_DISK == true) || (Filters.RTYPE_WEB == true))
                    {
                        // Takes the drive letter and colon of the Windows folder. For example,
                        // "C:\Windows" gives "C:", so the folder used is "C:" followed by "\Temp".
                        string strDrive = Environment.GetEnvironmentVariable("windir").Substring(0, 2);
                        Filters.ResumeRestore_INI = Manager.AppendBS(strDrive + "\\Temp") + Filters.ResumeRestore_INI;
                    }
                    else
                        Filters.ResumeRestore_INI = System.IO.Path.Combine(Application.StartupPath, Filters.ResumeRestore_INI);
                }
                catch { }
                // The resolved path is copied here. The resume check further down uses this local
                // copy, not the Filters value.
                string strResumeFilePath = Filters.ResumeRestore_INI;

                // Restore_Failed.log is kept in the same folder as the main log file.
                RestoreFailedlogPath = Delimon.Win32.IO.Path.GetDirectoryName(Manager.LogFile) + "\\Restore_Failed.log";
                // Deleting it at each load means a failure log from an earlier run does not
                // remain. A delete failure, such as a locked file, is ignored.
                try { if (System.IO.File.Exists(RestoreFailedlogPath)) System.IO.File.Delete(RestoreFailedlogPath); }
                catch (System.Exception) { }

                // LOADING MULTI LANGUAGE TEXT CHANGES
                if (RKey.strCulture != "English US") bLoadCustom = true;
                // Builds the language file path as the startup folder, then a Culture subfolder,
                // then a file named after the culture with an .ini extension. For example, a
                // culture of "French" gives Culture\French.ini.
                langfile = AppendBS(System.Windows.Forms.Application.StartupPath) + AppendBS("Culture") + RKey.strCulture + ".ini";
                // Both calls get the culture name or the language file path set just above, so
                // they must stay after it.
                setuicontrolsML(RKey.strCulture);
                Loadculture();

                // After this line RUN_Via_SourceCode is false for the rest of the load. That
                // decides the threading choice for Reset_Marked_Files further down.
                if (Manager.RUN_Via_SourceCode == true)
                    Manager.RUN_Via_SourceCode = false;

                // Disk, server and web restore types take their settings from the ConfigDB INI.
                // Every other type goes to the else branch and reads BackupSetUp.ini.
                if (((Filters.RTYPE_DISK == true) || (Filters.RTYPE_SERVER == true)) || (Filters.RTYPE_WEB == true))
                {
                    Manager.WriteLog("SERVER_TEMP_PATH - " + Filters.SERVER_TEMP_PATH);
                    Manager.WriteLog("ROOT_Folder - " + RKey.HaveDisk_Folder);

                    // This batch size default stands even if no ConfigDB INI is named or the file
                    // does not exist. In that case none of the keys in this branch are read, and
                    // the settings they would set keep whatever values they already held.
                    Manager.Batch_Size = 5000;
                    if (!String.IsNullOrEmpty(Filters.INI_ConfigDB))
                    {
                        if (System.IO.File.Exists(Filters.INI_ConfigDB))
                        {
                            // For SQL databases this branch reads only UseMulticore. For any other
                            // type it reads only OverrideBatchSize. Each key is ignored for the
                            // other database type.
                            if (DBConn.DB_Type == (int)DB_Types.SQL)
                            {
                                Filters.USE_MULTICORE = true;
                                strValue = GetIniFileString(Filters.INI_ConfigDB, "Login", "UseMulticore", "True");
                                if (!string.IsNullOrEmpty(strValue))
                                {
                                    // Only a case-insensitive "true" turns multicore on. Any other
                                    // non-empty text, such as "yes" or "1", turns it off.
                                    if (strValue.ToLower().ToString() == "true")
                                        Filters.USE_MULTICORE = true;
                                    else
                                        Filters.USE_MULTICORE = false;
                                }
                                // This value can still be overridden further down. For SQL
                                // databases in these restore types, multicore is forced on again
                                // before the temp paths are logged.
                                Manager.WriteLog("USE_MULTICORE(ConfigDB) - " + Filters.USE_MULTICORE.ToString());
                            }
                            else
                            {
                                // A non-numeric value makes Convert.ToInt32 throw here. This call
                                // has no local try, so the exception goes to the outer catch and
                                // the rest of the load is skipped.
                                strValue = GetIniFileString(Filters.INI_ConfigDB, "Login", "OverrideBatchSize", "0");
                                if (!string.IsNullOrEmpty(strValue))
                                    OverrideBatchCount = Convert.ToInt32(strValue);
                            }

                            // Same pattern as UseMulticore: the default is true, and only a
                            // non-empty value other than "true" turns it off.
                            Filters.IsMultipleSessionTransfer = true;
                            strValue = GetIniFileString(Filters.INI_ConfigDB, "Login", "IsMultipleSessionTransfer", "True");
                            if (!string.IsNullOrEmpty(strValue))
                            {
                                if (strValue.ToLower().ToString() == "true")
                                    Filters.IsMultipleSessionTransfer = true;
                                else
                                    Filters.IsMultipleSessionTransfer = false;
                            }

                            Filters.MultipleSessionTransferCount = 5;
                            // Convert.ToInt16 throws for non-numeric text or for values outside
                            // -32768 to 32767. The inner catch then keeps the count at 5.
                            strValue = GetIniFileString(Filters.INI_ConfigDB, "Login", "MultipleSessionTransferCount", "5");
                            if (!string.IsNullOrEmpty(strValue))
                            {
                                try
                                {
                                    Filters.MultipleSessionTransferCount = Convert.ToInt16(strValue);
                                }
                                catch { }
                            }

                            // StallCheck starts false in this branch. Only a case-insensitive
                            // "true" enables it, and the interval is read only when it is enabled.
                            Filters.StallCheck = false;
                            strValue = GetIniFileString(Filters.INI_ConfigDB, "Login", "StallCheck", "False");
                            if (!string.IsNullOrEmpty(strValue))
                            {
                                if (strValue.ToLower().ToString() == "true")
                                    Filters.StallCheck = true;
                            }
                            if (Filters.StallCheck == true)
                            {
                                // 40 is kept if the key's text cannot be converted. Values below
                                // 40 are raised to 40 just below, so, for example, 25 becomes 40.
                                Filters.StallCheckInterval = 40;
                                strValue = GetIniFileString(Filters.INI_ConfigDB, "Login", "StallCheckInterval", "120");
                                if (!string.IsNullOrEmpty(strValue))
                                {
                                    try
                                    {
                                        Filters.StallCheckInterval = Convert.ToInt16(strValue);
                                    }
                                    catch { }
                                }
                                // This floor of 40 is not the last word. When the stall timer is
                                // built further down, any interval under 60 is replaced by 120.
                                if (Filters.StallCheckInterval < 40)
                                    Filters.StallCheckInterval = 40;
                            }

                            try
                            {
                                // The log level starts at the numeric value of
                                // RESTORE_STARTUP_STAGES1. A value from the INI replaces it. A
                                // conversion failure is caught and leaves the default.
                                Manager.LogLevel = (int)LogLevel.RESTORE_STARTUP_STAGES1;
                                strValue = GetIniFileString(Filters.INI_ConfigDB, "Login", "LogLevel", "3");
                                if (!string.IsNullOrEmpty(strValue))
                                    Manager.LogLevel = Convert.ToInt16(strValue);
                                Manager.WriteLog("LOG_LEVEL(ConfigDB) - " + Manager.LogLevel);
                            }
                            catch { }

                            try
                            {
                                Manager.DLog = true;
                                strValue = GetIniFileString(Filters.INI_ConfigDB, "Login", "DevLog", "True");
                                // If GetIniFileString returns null, ToLower throws. The catch then
                                // leaves DLog true, as set just above, and the DLog line is not
                                // logged.
                                if (strValue.ToLower() == "true")
                                    Manager.DLog = true;
                                else
                                    Manager.DLog = false;
                                Manager.WriteLog("DEVLOG(ConfigDB) - " + Manager.DLog.ToString());
                            }
                            catch { }

                            try
                            {
                                // In this branch, any non-empty value other than "true" turns
                                // REVERSE_SPLIT off. The BackupSetUp branch differs: there, only
                                // "false" turns it off.
                                Filters.REVERSE_SPLIT = true;     //SPLIT RECORDS FROM FIRST TO LAST
                                strValue = GetIniFileString(Filters.INI_ConfigDB, "Login", "ReverseSplit", "True");
                                if (!string.IsNullOrEmpty(strValue))
                                {
                                    if (strValue.ToLower().ToString() == "true")
                                        Filters.REVERSE_SPLIT = true;
                                    else
                                        Filters.REVERSE_SPLIT = false;
                                    Manager.WriteLog("REVERSE_SPLIT(ConfigDB) - " + Filters.REVERSE_SPLIT.ToString());
                                }
                            }
                            catch { }

                            try
                            {
                                // A value that cannot be converted to Int16 leaves the thread
                                // count at 2 and skips the log line.
                                Filters.MULTICORE_MAX_THREAD_COUNT = 2;
                                strValue = GetIniFileString(Filters.INI_ConfigDB, "Login", "MaxThreadCount", "2");

                                if (!string.IsNullOrEmpty(strValue))
                                {
                                    Filters.MULTICORE_MAX_THREAD_COUNT = Convert.ToInt16(strValue);
                                }
                                Manager.WriteLog("MULTICORE_MAX_THREAD_COUNT(ConfigDB) - " + Filters.MULTICORE_MAX_THREAD_COUNT);
                            }
                            catch { }

                            /*
                            2016-04-05, ADDED NEW FEATURE FOR MULTI-CORE, TO USE THIS BATCH SIZE TO UPDATE TEMP DB
                            */
                            try
                            {
                                // This temp DB batch size is read in this branch regardless of the
                                // multicore setting. In the BackupSetUp branch it is read only
                                // when multicore is on.
                                iTempDBBatchSize = 5000;
                                strValue = GetIniFileString(Filters.INI_ConfigDB, "Login", "TempDBBatchSize", "5000");
                                if (!string.IsNullOrEmpty(strValue))
                                    iTempDBBatchSize = Convert.ToInt32(strValue);
                                Manager.WriteLog("TempDBBatchSize(ConfigDB) - " + iTempDBBatchSize);
                            }
                            catch { }

                            try
                            {
                                SQL_COMMAND_TIMEOUT = 120;
                                // The SQL timeout comes from the Restore section, while the other
                                // keys in this block come from the Login section.
                                strValue = GetIniFileString(Filters.INI_ConfigDB, "Restore", "SQLTimeout", "120");
                                if (!string.IsNullOrEmpty(strValue))
                                    SQL_COMMAND_TIMEOUT = Convert.ToInt32(strValue);
                                Manager.WriteLog("SQL_COMMAND_TIMEOUT(ConfigDB) - " + SQL_COMMAND_TIMEOUT);
                            }
                            catch { }

                            //HTTPDOWNLOAD RETRY COUNT
                            try
                            {
                                Manager.HttpRetryCount = 10;
                                // This key's default is an empty string, so a missing key keeps
                                // the retry count at 10.
                                strValue = GetIniFileString(Filters.INI_ConfigDB, "http", "HttpRetryCount", "");
                                if (!string.IsNullOrEmpty(strValue))
                                    Manager.HttpRetryCount = Convert.ToInt32(strValue);

                                Manager.HttpTimeOut = 60;
                                strValue = GetIniFileString(Filters.INI_ConfigDB, "http", "HttpTimeOut", "60");

                                // A value read from the INI is taken as seconds and multiplied by
                                // 1000. For example, 30 becomes 30000. The 60 assigned just above
                                // is not multiplied.
                                if (!string.IsNullOrEmpty(strValue))
                                    Manager.HttpTimeOut = Convert.ToInt32(strValue) * 1000;

                                Manager.HttpReadWriteTimeout = 60;
                                strValue = GetIniFileString(Filters.INI_ConfigDB, "http", "HttpReadWriteTimeout", "60");
                                if (!string.IsNullOrEmpty(strValue))
                                    Manager.HttpReadWriteTimeout = Convert.ToInt32(strValue) * 1000;
                            }
                            catch { }


                            try
                            {
                                // FTP download is on by default. Only an explicit case-insensitive
                                // "false" turns it off.
                                Manager.IsFTPDownload = true;
                                strValue = GetIniFileString(Filters.INI_ConfigDB, "http", "IsFTPDownload", "");
                                if (!string.IsNullOrEmpty(strValue))
                                {
                                    if (strValue.ToLower() == "false")
                                        Manager.IsFTPDownload = false;
                                }

                                Manager.IsShowFtpProgress = false;
                                strValue = GetIniFileString(Filters.INI_ConfigDB, "http", "IsShowFtpProgress", "False");
                                if (strValue.ToLower() == "true")
                                    Manager.IsShowFtpProgress = true;


                                // This ping host is used unless the INI names another one. An
                                // empty value keeps the default.
                                Manager.NetFtpPingHost = "google.com";
                                strValue = GetIniFileString(Filters.INI_ConfigDB, "http", "NetFtpPingHost", "");
                                if (!string.IsNullOrEmpty(strValue))
                                    Manager.NetFtpPingHost = strValue;

                            }
                            catch { }

                            try
                            {
                                // The default is 60 seconds, held as 60000 milliseconds. An INI
                                // value in seconds is multiplied the same way, so 90 gives 90000.
                                Manager.FtpReceiveTimeout = 60 * 1000;
                                strValue = GetIniFileString(Filters.INI_ConfigDB, "http", "FtpReceiveTimeout", "60");
                                if (!string.IsNullOrEmpty(strValue))
                                    Manager.FtpReceiveTimeout = Convert.ToInt32(strValue) * 1000;

                            }
                            catch (Exception exx)
                            {
                            }
                        }
                    }
                }
                else
                {
                    // The client restore types read the same kinds of settings from
                    // BackupSetUp.ini in the startup folder. Some keys sit in different sections
                    // here, and their defaults or true/false rules differ in places.
                    try
                    {
                        Manager.Batch_Size = 5000;
                        Filters.MULTICORE_MAX_THREAD_COUNT = 2;
                        //get the batchsize and multicore from the bkupsetup.ini
                        string strBkupSetuppath = System.IO.Path.Combine(Application.StartupPath, "BackupSetUp.ini");
                        // This path is stored in Manager, so later code and the SortOrder and
                        // multicore blocks below all read from the same file.
                        Manager.BkupSetUp_INI_Path = strBkupSetuppath;

                        if (DBConn.DB_Type == (int)DB_Types.Access)
                            strValue = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "BatchSize", "5000");
                        else
                            strValue = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "BatchSize", "5000");

                        // A non-numeric BatchSize makes Convert.ToInt32 throw. This block's catch
                        // then resets Batch_Size to 5000. Settings read before the failing key
                        // keep their new values, and the keys after it are not read.
                        if (!string.IsNullOrEmpty(strValue))
                            Manager.Batch_Size = Convert.ToInt32(strValue);

                        //GET OVERRIDE BATCH SIZE FOR DB ACCESS USER
                        strValue = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "OverrideBatchSize", "0");
                        if (!string.IsNullOrEmpty(strValue))
                            OverrideBatchCount = Convert.ToInt32(strValue);

                        //GET MULTIPLE SESSION TRANSFER PARAMETERS
                        Filters.IsMultipleSessionTransfer = true;
                        // The default is true, and only a non-empty value other than "true" turns
                        // it off.
                        strValue = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "IsMultipleSessionTransfer", "True");
                        if (!string.IsNullOrEmpty(strValue))
                        {
                            if (strValue.ToLower().ToString() == "true")
                                Filters.IsMultipleSessionTransfer = true;
                            else
                                Filters.IsMultipleSessionTransfer = false;
                        }

                        Filters.MultipleSessionTransferCount = 5;
                        strValue = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "MultipleSessionTransferCount", "5");
                        if (!string.IsNullOrEmpty(strValue))
                        {
                            try
                            {
                                Filters.MultipleSessionTransferCount = Convert.ToInt16(strValue);
                            }
                            catch { }
                        }

                        // StallCheck is not reset to false here first. A value other than "true"
                        // leaves whatever Filters.StallCheck already held.
                        strValue = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "StallCheck", "False");
                        if (!string.IsNullOrEmpty(strValue))
                        {
                            if (strValue.ToLower().ToString() == "true")
                                Filters.StallCheck = true;
                        }
                        if (Filters.StallCheck == true)
                        {
                            // This branch's fallback interval is 120, while the ConfigDB branch
                            // uses 40. Both raise values under 40 to 40.
                            Filters.StallCheckInterval = 120;
                            strValue = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "StallCheckInterval", "120");
                            if (!string.IsNullOrEmpty(strValue))
                            {
                                try
                                {
                                    Filters.StallCheckInterval = Convert.ToInt16(strValue);
                                }
                                catch { }
                            }
                            if (Filters.StallCheckInterval < 40)
                                Filters.StallCheckInterval = 40;
                        }

                        //SQL TLOGS OPTIONS ADDED ON 02-JUL-2015
                        SQL_RESTORE_TRANSACTION_LOGS = false;
                        // SQL transaction log restore is off unless the key is a case-insensitive
                        // "true".
                        strValue = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "UseSQLTLogs", "False");
                        if (strValue.ToLower() == "true")
                            SQL_RESTORE_TRANSACTION_LOGS = true;
                        Manager.WriteLog("SQL_RESTORE_TRANSACTION_LOGS - " + SQL_RESTORE_TRANSACTION_LOGS.ToString());

                        KEEP_SQLTLOGS = false;
                        // Keeping the transaction logs is also off by default, and only "true"
                        // turns it on.
                        strValue = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "KeepSQLTLogs", "False");
                        if (strValue.ToLower() == "true")
                            KEEP_SQLTLOGS = true;
                        Manager.WriteLog("SQL_RESTORE_TRANSACTION_LOGS - " + SQL_RESTORE_TRANSACTION_LOGS.ToString());
                        Manager.WriteLog("KEEP_SQLTLOGS - " + KEEP_SQLTLOGS.ToString());

                        try
                        {
                            SQL_COMMAND_TIMEOUT = 120;
                            strValue = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "SQLTimeout", "120");
                            if (!string.IsNullOrEmpty(strValue))
                                SQL_COMMAND_TIMEOUT = Convert.ToInt32(strValue);
                            Manager.WriteLog("SQL_COMMAND_TIMEOUT(ConfigDB) - " + SQL_COMMAND_TIMEOUT);
                        }
                        catch { }

                        // This setting is read only in this branch. For disk, server and web types
                        // it keeps whatever value Manager already held.
                        Manager.IsOtherFTPDownload = false;
                        strValue = GetIniFileString(Manager.BkupSetUp_INI_Path, "http", "IsOtherFTPDownload", "False");
                        if (strValue.ToLower() == "true")
                            Manager.IsOtherFTPDownload = true;

                        // As in the other branch, FTP download stays on unless the key says
                        // "false".
                        Manager.IsFTPDownload = true;
                        strValue = GetIniFileString(Manager.BkupSetUp_INI_Path, "http", "IsFTPDownload", "");


                        if (!string.IsNullOrEmpty(strValue))
                        {
                            if (strValue.ToLower() == "false")
                                Manager.IsFTPDownload = false;
                        }

                        // The default ping host is kept unless the key holds a non-empty value.
                        Manager.NetFtpPingHost = "google.com";
                        strValue = GetIniFileString(Manager.BkupSetUp_INI_Path, "http", "NetFtpPingHost", "");
                        if (!string.IsNullOrEmpty(strValue))
                            Manager.NetFtpPingHost = strValue;

                        Manager.IsShowFtpProgress = false;
                        // If GetIniFileString returns null, ToLower throws. There is no local try
                        // here, so this block's catch sets Batch_Size back to 5000.
                        strValue = GetIniFileString(Manager.BkupSetUp_INI_Path, "http", "IsShowFtpProgress", "False");
                        if (strValue.ToLower() == "true")
                            Manager.IsShowFtpProgress = true;


                        try
                        {
                            // The INI value is in seconds and is stored in milliseconds. For
                            // example, 45 gives 45000.
                            Manager.FtpReceiveTimeout = 60 * 1000;
                            strValue = GetIniFileString(Manager.BkupSetUp_INI_Path, "http", "FtpReceiveTimeout", "60");
                            if (!string.IsNullOrEmpty(strValue))
                                Manager.FtpReceiveTimeout = Convert.ToInt32(strValue) * 1000;

                        }
                        catch (Exception exx)
                        {
                        }


                        //HTTP DOWNLOAD RETRY COUNT
                        try
                        {
                            // Same retry and timeout reading as in the ConfigDB branch.
                            // HttpTimeOut and HttpReadWriteTimeout are multiplied by 1000 only
                            // when a value comes from the INI.
                            Manager.HttpRetryCount = 10;
                            strValue = GetIniFileString(Manager.BkupSetUp_INI_Path, "http", "HttpRetryCount", "");
                            if (!string.IsNullOrEmpty(strValue))
                                Manager.HttpRetryCount = Convert.ToInt32(strValue);

                            Manager.HttpTimeOut = 60;
                            strValue = GetIniFileString(Manager.BkupSetUp_INI_Path, "http", "HttpTimeOut", "60");

                            if (!string.IsNullOrEmpty(strValue))
                                Manager.HttpTimeOut = Convert.ToInt32(strValue) * 1000;

                            Manager.HttpReadWriteTimeout = 60;
                            strValue = GetIniFileString(Manager.BkupSetUp_INI_Path, "http", "HttpReadWriteTimeout", "60");
                            if (!string.IsNullOrEmpty(strValue))
                                Manager.HttpReadWriteTimeout = Convert.ToInt32(strValue) * 1000;
                        }
                        catch { }

                        // This key is in the NGClient section. Only a case-insensitive "false"
                        // turns reverse split off, so a value such as "no" keeps it on.
                        Filters.REVERSE_SPLIT = true;     //SPLIT RECORDS FROM FIRST TO LAST
                        strValue = GetIniFileString(Manager.BkupSetUp_INI_Path, "NGClient", "ReverseSplit", "True");
                        if (!string.IsNullOrEmpty(strValue))
                        {
                            if (strValue.ToLower().ToString() == "false")
                                Filters.REVERSE_SPLIT = false;
                        }
                    }
                    catch
                    {
                        // The fallback keeps the batch size usable when reading BackupSetUp.ini
                        // fails partway through.
                        Manager.Batch_Size = 5000;
                    }

                    // This test sees USE_MULTICORE as it stood before this branch reads
                    // UseMultiCore, because that key is read only in the next block.
                    if (Filters.USE_MULTICORE == true)
                    {
                        if (DBConn.DB_Type == (int)DB_Types.SQL)
                        {
                            // Dynamic sizing for large SQL selections. For example, 1,200,000
                            // files gives 20000 and 750,000 gives 10000. With 500,000 or fewer,
                            // the INI batch size is kept.
                            if (Counters.Files_Selected > 1000000)
                            {
                                Manager.Batch_Size = 20000;
                                Manager.WriteLog("Batch_Size(Dynamic) - " + Manager.Batch_Size);
                            }
                            else if (Counters.Files_Selected > 500000)
                            {
                                Manager.Batch_Size = 10000;
                                Manager.WriteLog("Batch_Size(Dynamic) - " + Manager.Batch_Size);
                            }
                        }
                    }
                    else
                    {
                        // Without multicore, a zero batch size becomes 5000. Any selection above
                        // 500,000 files forces 10000, even if the INI asked for less. For example,
                        // BatchSize=2000 with 600,000 files gives 10000.
                        if (Manager.Batch_Size == 0)
                            Manager.Batch_Size = 5000;
                        if (Counters.Files_Selected > 500000)
                            Manager.Batch_Size = 10000;
                        Manager.WriteLog("Batch_Size(Non-MC) - " + Manager.Batch_Size);
                    }

                    try
                    {
                        // "size", ignoring case and surrounding spaces, sorts by PREPSIZE. Any
                        // other non-empty value sorts by ORIGNAME.
                        strValue = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "SortOrder", "Size");
                        if (!string.IsNullOrEmpty(strValue))
                        {
                            try
                            {
                                if (strValue.Trim().ToLower() == "size")
                                    Filters.SORT_ORDER = "[PREPSIZE]";
                                else
                                    Filters.SORT_ORDER = "[ORIGNAME]";
                            }
                            catch { }
                            if (string.IsNullOrEmpty(Filters.SORT_ORDER))
                                Filters.SORT_ORDER = "[PREPSIZE]";
                        }

                        // The temp DB starts off. A non-empty value other than "false" turns it
                        // on, so a missing key that falls back to "True" enables it.
                        Filters.USE_TEMP_DB = false;
                        strValue = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "UseTempDB", "True");
                        if (!string.IsNullOrEmpty(strValue))
                        {
                            if (strValue.Trim().ToLower() == "false")
                                Filters.USE_TEMP_DB = false;
                            else
                                Filters.USE_TEMP_DB = true;
                        }

                        // Multicore is reset here and can only come back on when the temp DB is
                        // enabled. With UseTempDB=false, UseMultiCore is never read.
                        Filters.USE_MULTICORE = false;

                        if (Filters.USE_TEMP_DB)
                        {
                            strValue = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "UseMultiCore", "True");
                            if (!string.IsNullOrEmpty(strValue))
                            {
                                if (strValue.Trim().ToLower() == "true")
                                    Filters.USE_MULTICORE = true;
                                else
                                    Filters.USE_MULTICORE = false;
                            }

                        }

                        // Any non-empty value other than "false" sets bResumeCheck. That leads to
                        // the process exit further down instead of starting the restore.
                        strValue = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "ResumeCheck", "False");
                        if (!string.IsNullOrEmpty(strValue))
                        {
                            if (strValue.Trim().ToLower() == "false")
                                bResumeCheck = false;
                            else
                                bResumeCheck = true;
                        }
                    }
                    catch { }

                    try
                    {
                        // The temp DB batch size and thread count are read from BackupSetUp.ini
                        // only when multicore ended up on. Otherwise they keep their earlier
                        // values.
                        if (Filters.USE_MULTICORE == true)
                        {
                            iTempDBBatchSize = 5000;    //SET DEFAULT BATCH SIZE TO BE USED IN TEMP DB UPDATE - 2016-04-05
                            strValue = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "TempDBBatchSize", "5000");
                            if (!string.IsNullOrEmpty(strValue))
                                iTempDBBatchSize = Convert.ToInt32(strValue);
                            Manager.WriteLog("TempDBBatchSize - " + iTempDBBatchSize);

                            Filters.MULTICORE_MAX_THREAD_COUNT = 2;
                            strValue = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "MaxThreadCount", "2");

                            if (!string.IsNullOrEmpty(strValue))
                            {
                                Filters.MULTICORE_MAX_THREAD_COUNT = Convert.ToInt16(strValue);
                            }

                            Manager.WriteLog("MULTICORE_MAX_THREAD_COUNT - " + Filters.MULTICORE_MAX_THREAD_COUNT);
                        }
                    }
                    catch { }
                }

                // For Access databases, multicore and the temp DB are forced off, whatever the INI
                // files said. The SQL-only steps further down therefore do not turn them back on.
                if (DBConn.DB_Type == (int)DB_Types.Access)
                {
                    ThreadPool.SetMinThreads(1, 0);
                    ThreadPool.SetMinThreads(3, 0);
                    Filters.USE_MULTICORE = false;
                    Filters.USE_TEMP_DB = false;
                }


                /*
                ADDED ON  : 09-JUN-2016
                FUNCTION  : BATCH SIZE COUNT CAN BE OVERRRIDDEN, DEVELOPER SETTINGS
                */
                if (OverrideBatchCount > 0)
                {
                    Manager.Batch_Size = OverrideBatchCount;
                    if (Filters.USE_MULTICORE == true) iTempDBBatchSize = OverrideBatchCount;
                    Manager.WriteLog("Batch_Size(OverrideBatchCount) - " + OverrideBatchCount);
                }

                //CHECK WHETHER THIS IS A RESUME RESTORE
                try
                {
                    // The resume file exists only when a previous restore left one. Its values
                    // replace the selection counters set before this form loaded.
                    if (System.IO.File.Exists(strResumeFilePath))
                    {
                        Manager.WriteLog("RR-0 " + strResumeFilePath);
                        Manager.WriteLog("RR-0 " + Filters.ResumeRestore_Section_Name);
                        strValue = GetIniFileString(strResumeFilePath, Filters.ResumeRestore_Section_Name, "FilesSelected", "0");
                        Manager.WriteLog("RR-1 " + strValue);
                        // A non-numeric count throws into the empty catch at the end of this
                        // block. The keys after it are then not read.
                        if (!string.IsNullOrEmpty(strValue)) Counters.Files_Selected = Convert.ToInt64(strValue);

                        strValue = GetIniFileString(strResumeFilePath, Filters.ResumeRestore_Section_Name, "BytesSelected", "0");
                        Manager.WriteLog("RR-2 " + strValue);
                        if (!string.IsNullOrEmpty(strValue)) Counters.Bytes_Selected = Convert.ToInt64(strValue);

                        Manager.WriteLog("RR_Info  : " + Counters.Files_Selected);
                        // The restore location from the resume file is used only when none was
                        // chosen for this run.
                        if (string.IsNullOrEmpty(Filters.Restore_Location))
                            Filters.Restore_Location = GetIniFileString(strResumeFilePath, Filters.ResumeRestore_Section_Name, "RestoreLoc", "");


                        /*
                        ADDED ON  : 18-SEP-2014
                        FUNCTION  : LOAD THE INFORMATION RELATED TO MULTI-CORE RESTORE INTO A VARIABLE - RETRY FAILED ROUTINE
                        */
                        Filters.MULTICORE_UPDATE_TEMPDB_DONE = false;
                        // Temp DB resume state is read only when the temp DB is in use. The value
                        // "end" means the temp DB update already finished, so it is marked done.
                        if (Filters.USE_TEMP_DB)
                        {
                            strValue = GetIniFileString(strResumeFilePath, Filters.ResumeRestore_Section_Name, "UpdateTempDB", "");
                            if (!string.IsNullOrEmpty(strValue))
                            {
                                if (strValue.Trim().ToLower() == "end")
                                    Filters.MULTICORE_UPDATE_TEMPDB_DONE = true;
                            }

                            Counters.RETRY_FAILED_ROUTINE = false;
                            strValue = GetIniFileString(strResumeFilePath, Filters.ResumeRestore_Section_Name, "RetryFailed", "False");
                            if (!string.IsNullOrEmpty(strValue))
                            {
                                if (strValue.ToLower().ToString() == "true")
                                {
                                    Manager.WriteLog("RR_Info  RetryFailed : " + Filters.MC_RES_FAILED_RETRY);
                                    // Counters.RETRY_FAILED_ROUTINE is cleared again further down
                                    // with the other run-state flags. Filters.MC_RES_FAILED_RETRY
                                    // is the flag that stays set.
                                    Counters.RETRY_FAILED_ROUTINE = true;
                                    Filters.MC_RES_FAILED_RETRY = true;
                                }
                            }
                            Manager.WriteLog("RETRY_FAILED_ROUTINE - " + Counters.RETRY_FAILED_ROUTINE.ToString());
                        }

                        if (DBConn.DB_Type == (int)DB_Types.Access)
                        {
                            // The override is applied again only on this Access resume path. It
                            // gives the same result as the earlier override step.
                            if (OverrideBatchCount > 0)
                            {
                                Manager.Batch_Size = OverrideBatchCount;
                                Manager.WriteLog("Batch_Size(OverrideBatchCount) - " + OverrideBatchCount);
                            }

                            // If the resume file recorded no files, the Access path falls back to
                            // the counts taken from the database.
                            if (Counters.Files_Selected == 0)
                            {
                                Manager.WriteLog("RR-3 - " + Counters.Files_Selected);
                                Counters.Files_Selected = Counters.Files_Selected_FromDB;
                                Counters.Bytes_Selected = Counters.Bytes_Selected_FromDB;
                            }
                        }
                    }
                }
                catch { }

                // These resets clear run-state flags and counters left from any earlier restore in
                // this process before the timers start.
                Counters.Batch_Count = 0;
                lblProgress.Text = "";
                lblWorkInProgress.Visible = false;
                Counters.FIBVolume_Restore_In_Progress = false;
                Counters.RETRY_FAILED_ROUTINE = false;
                Counters.RESTORE_IN_PROGRESS = false;
                Filters.APPLYPATCH_IN_PROGRESS = false;
                Counters.MYSQLDB_RESTORE_IN_PROGRESS = false;
                Filters.EXCHRESTORE_IN_PROGRESS = false;
                Filters.FIB_IN_PROGRESS = false;

                /*
                ADDED ON 11-OCT-2014
                FUNCTION: DISPLAY RESTORE SET INFORMATION
                */

                if (!string.IsNullOrEmpty(Filters.Backup_SetName))
                    lblBackupSetName.Text = Filters.Backup_SetName;
                else
                    lblBackupSetName.Text = "All";

                if (!string.IsNullOrEmpty(Filters.HaveDisk_Location))
                    lblBackupLocation.Text = Filters.HaveDisk_Location;

                // Backup_Location is compared as an int, and its ToString is never empty. Each
                // known location gets a short label.
                if (!string.IsNullOrEmpty(Filters.Backup_Location.ToString()))
                {
                    string strBkupLoc = Filters.HaveDisk_Location;

                    if (Filters.Backup_Location == (int)BACKUP_LOCATION.ALL)
                        lblBackupLocation.Text = "All";
                    else if (Filters.Backup_Location == (int)BACKUP_LOCATION.CLOUD)
                        lblBackupLocation.Text = "Cloud";
                    else if (Filters.Backup_Location == (int)BACKUP_LOCATION.HAVE_A_DISK)
                    {
                        strBkupLoc = Filters.HaveDisk_Location;
                        // Paths longer than 55 characters are cut to their first 52 characters
                        // plus "...", so the label stays at 55 characters. For example, a
                        // 70-character path shows 52 characters and "...".
                        if (Filters.HaveDisk_Location.Length > 55)
                            lblBackupLocation.Text = Filters.HaveDisk_Location.Substring(0, 52) + "...";
                        else
                            lblBackupLocation.Text = strBkupLoc;
                    }
                    else if (Filters.Backup_Location == (int)BACKUP_LOCATION.LOCAL)
                        lblBackupLocation.Text = "Local";
                    else if (Filters.Backup_Location == (int)BACKUP_LOCATION.SERVER)
                        lblBackupLocation.Text = "Server";

                    // The tooltip always holds the full HaveDisk location, even when the label
                    // shows a short word such as "Cloud".
                    tooltipInfoBLocation.SetToolTip(lblBackupLocation, Filters.HaveDisk_Location);
                }
                else
                    lblBackupLocation.Text = "All";


                // The restore location label uses the same 55-character cut. With no restore
                // location it reads "Original Location".
                if (!string.IsNullOrEmpty(Filters.Restore_Location))
                    if (Filters.Restore_Location.Length > 55)
                        lnklblRestoreLocation.Text = Filters.Restore_Location.Substring(0, 52) + "...";
                    else
                        lnklblRestoreLocation.Text = Filters.Restore_Location;
                else
                    lnklblRestoreLocation.Text = "Original Location";

                // The tooltip is given the raw Restore_Location, even when it is empty.
                tooltipInfoRLocation.SetToolTip(lnklblRestoreLocation, Filters.Restore_Location);

                // The "Original Location" label is not underlined, unlike a real path.
                if (lnklblRestoreLocation.Text == "Original Location")
                    lnklblRestoreLocation.LinkBehavior = LinkBehavior.NeverUnderline;

                // The selected circle shows the formatted file count on one line and the size
                // below it. A formatting failure leaves its text unchanged. The circle is always
                // shown full, and the restored circle starts at zero.
                try { cpSelected.Text = ToFormattedThousands(Counters.Files_Selected.ToString()) + System.Environment.NewLine + SizeSuffix(Convert.ToInt64(Counters.Bytes_Selected)); } catch { }
                cpSelected.Value = 100;
                cpRestored.Value = 0;

                // On a resumed restore, multicore zeroes the resumed file and byte counts before
                // Update_Progress. Only single-core resumes start the progress display from the
                // earlier counts.
                if (Filters.Resume_Restore == true)
                {
                    Manager.WriteLog("Resume_Restore         : " + Filters.Resume_Restore);
                    Manager.WriteLog("Restore_Done_Count     : " + Counters.Restore_Done_Count);
                    Manager.WriteLog("RES_Restore_Done_Count : " + Counters.RES_Restore_Done_Count);
                    Manager.WriteLog("RES_Bytes_Restored     : " + Counters.RES_Bytes_Restored);
                    if (Filters.USE_MULTICORE == true)
                    {
                        Counters.RES_Restore_Done_Count = 0;
                        Counters.RES_Bytes_Restored = 0;
                    }
                    Update_Progress();
                }

                // Both Xceed licence keys are set before the restore timers are enabled, so the
                // file system and zip classes are licensed before any restore work begins.
                Xceed.FileSystem.Licenser.LicenseKey = "XCEED-LICENSE-KEY-PLACEHOLDER";
                Xceed.Zip.Licenser.LicenseKey = "XCEED-LICENSE-KEY-PLACEHOLDER";


                Manager.WriteLog("BackupSet Name       : " + Filters.Backup_SetName, LogLevel.RESTORE_STARTUP_STAGES3);
                Manager.WriteLog("Most Recent Version  : " + Filters.Most_Recent_Version, LogLevel.RESTORE_STARTUP_STAGES3);
                // Any database type other than SQL is logged as MS-Access.
                if (DBConn.DB_Type == (int)DB_Types.SQL)
                    Manager.WriteLog("Database Type        : SQL-Server", LogLevel.RESTORE_STARTUP_STAGES3);
                else
                    Manager.WriteLog("Database Type        : MS-Access", LogLevel.RESTORE_STARTUP_STAGES3);

                // This only logs the restore type. The restore-all variants are named separately,
                // and a web type that is also disk or server logs two lines.
                if ((Filters.RTYPE_CLIENT == true) || (Filters.RTYPE_CLIENT_RALL == true))
                {
                    if (Filters.RTYPE_CLIENT_RALL == true)
                        Manager.WriteLog("Restore Type         : CLIENT(RestoreAll)", LogLevel.RESTORE_STARTUP_STAGES3);
                    else
                        Manager.WriteLog("Restore Type         : CLIENT", LogLevel.RESTORE_STARTUP_STAGES3);
                }
                else if (((Filters.RTYPE_DISK == true) || 
                    (Filters.RTYPE_SERVER == true)) || 
                    (Filters.RTYPE_WEB == true) ||
                    (Filters.RTYPE_SERVER_RALL == true))
                {
                    if (Filters.RTYPE_SERVER_RALL == true)
                    {
                        if ((Filters.RTYPE_DISK == true) || (Filters.RTYPE_SERVER == true))
                            Manager.WriteLog("Restore Type         : SERVER/DISK(RestoreAll)", LogLevel.RESTORE_STARTUP_STAGES3);
                        if (Filters.RTYPE_WEB == true)
                            Manager.WriteLog("Restore Type         : WEB(RestoreAll)", LogLevel.RESTORE_STARTUP_STAGES3);
                    }
                    else
                    {
                        if ((Filters.RTYPE_DISK == true) || (Filters.RTYPE_SERVER == true))
                            Manager.WriteLog("Restore Type         : SERVER/DISK", LogLevel.RESTORE_STARTUP_STAGES3);
                        if (Filters.RTYPE_WEB == true)
                            Manager.WriteLog("Restore Type         : WEB", LogLevel.RESTORE_STARTUP_STAGES3);
                    }

                    // For server-side types, temp and patch folders go under SERVER_TEMP_PATH in
                    // EvvaNex and EvvaNex\BitBackup. Without a server temp path, fixed folders on
                    // C:\Temp are used. Folder creation failures are ignored here and checked
                    // again below.
                    if (!String.IsNullOrEmpty(Filters.SERVER_TEMP_PATH))
                    {
                        Preferences.TempPath = AppendBS(Filters.SERVER_TEMP_PATH) + AppendBS("EvvaNex");
                        Preferences.PatchRefPath = AppendBS(Filters.SERVER_TEMP_PATH) + AppendBS("EvvaNex\\BitBackup");
                        Preferences.FIBPatchRefPath = Preferences.PatchRefPath;
                        try { if (!System.IO.Directory.Exists(Preferences.TempPath)) { System.IO.Directory.CreateDirectory(Preferences.TempPath); } }
                        catch (Exception ex) { }
                        try { if (!System.IO.Directory.Exists(AppendBS(Preferences.TempPath) + "Cache")) { System.IO.Directory.CreateDirectory(AppendBS(Preferences.TempPath) + "Cache"); } }
                        catch (Exception ex) { }
                        try { if (!System.IO.Directory.Exists(Preferences.PatchRefPath)) { System.IO.Directory.CreateDirectory(Preferences.PatchRefPath); } }
                        catch (Exception ex) { }
                    }
                    else
                    {
                        Preferences.TempPath = "C:\\Temp\\EvvaNex\\";
                        Preferences.PatchRefPath = "C:\\Temp\\EvvaNex\\BitBackup\\";
                        Preferences.FIBPatchRefPath = Preferences.PatchRefPath;
                        try { if (!System.IO.Directory.Exists(Preferences.TempPath)) { System.IO.Directory.CreateDirectory(Preferences.TempPath); } }
                        catch (Exception ex) { }
                        try { if (!System.IO.Directory.Exists(AppendBS(Preferences.TempPath) + "Cache")) { System.IO.Directory.CreateDirectory(AppendBS(Preferences.TempPath) + "Cache"); } }
                        catch (Exception ex) { }
                        try { if (!System.IO.Directory.Exists(Preferences.PatchRefPath)) { System.IO.Directory.CreateDirectory(Preferences.PatchRefPath); } }
                        catch (Exception ex) { }
                    }
                    
                    // For SQL in these server-side types, multicore is forced on here. A
                    // UseMulticore=false read from the ConfigDB INI therefore does not keep it
                    // off.
                    if (DBConn.DB_Type == (int)DB_Types.SQL)
                        Filters.USE_MULTICORE = true;
                }

                try
                {
                    // A temp path that is only a drive root, such as "D:" or "D:\", is moved into
                    // Temp and then EvvaNex below that root. Each level is created if it is
                    // missing.
                    if ((Preferences.TempPath.Length == 3) || (Preferences.TempPath.Length == 2))
                    {
                        Preferences.TempPath = AppendBS(Preferences.TempPath) + "Temp";
                        if (!Delimon.Win32.IO.Directory.Exists(Preferences.TempPath))
                            Delimon.Win32.IO.Directory.CreateDirectory(Preferences.TempPath);
                        Preferences.TempPath = AppendBS(Preferences.TempPath) + "EvvaNex";
                        if (!Delimon.Win32.IO.Directory.Exists(Preferences.TempPath))
                            Delimon.Win32.IO.Directory.CreateDirectory(Preferences.TempPath);
                        Preferences.TempPath = AppendBS(Preferences.TempPath);
                    }
                }
                catch { }
                // If creating any of these folders throws, the temp and patch paths fall back to
                // C:\Temp\EvvaNex and its BitBackup folder. The System.IO checks below then create
                // those.
                try
                {
                    if (!Delimon.Win32.IO.Directory.Exists(Preferences.TempPath)) Delimon.Win32.IO.Directory.CreateDirectory(Preferences.TempPath);
                    if (!Delimon.Win32.IO.Directory.Exists(Preferences.PatchRefPath)) Delimon.Win32.IO.Directory.CreateDirectory(Preferences.PatchRefPath);
                    if (!Delimon.Win32.IO.Directory.Exists(AppendBS(Preferences.TempPath) + "LongPaths")) Delimon.Win32.IO.Directory.CreateDirectory(AppendBS(Preferences.TempPath) + "LongPaths");
                    if (!Delimon.Win32.IO.Directory.Exists(AppendBS(Preferences.PatchRefPath) + "Restore")) Delimon.Win32.IO.Directory.CreateDirectory(AppendBS(Preferences.PatchRefPath) + "Restore");
                }
                catch (Exception ex) { Manager.WriteLog("Excp(Load) - " + ex.Message.ToString()); Preferences.TempPath = "C:\\Temp\\EvvaNex\\"; Preferences.PatchRefPath = "C:\\Temp\\EvvaNex\\BitBackup\\"; Preferences.FIBPatchRefPath = Preferences.PatchRefPath; }
                // These System.IO checks run after the Delimon ones. They create the Cache,
                // LongPaths and Restore folders for whichever paths ended up in Preferences.
                try { if (!System.IO.Directory.Exists(Preferences.TempPath)) { System.IO.Directory.CreateDirectory(Preferences.TempPath); } }
                catch (Exception ex) { }
                try { if (!System.IO.Directory.Exists(AppendBS(Preferences.TempPath) + "Cache")) { System.IO.Directory.CreateDirectory(AppendBS(Preferences.TempPath) + "Cache"); } }
                catch (Exception ex) { }
                try { if (!System.IO.Directory.Exists(Preferences.PatchRefPath)) { System.IO.Directory.CreateDirectory(Preferences.PatchRefPath); } }
                catch (Exception ex) { }
                try { if (!System.IO.Directory.Exists(Preferences.FIBPatchRefPath)) { System.IO.Directory.CreateDirectory(Preferences.FIBPatchRefPath); } }
                catch { }
                try { if (!System.IO.Directory.Exists(AppendBS(Preferences.PatchRefPath) + "LongPaths")) { System.IO.Directory.CreateDirectory(AppendBS(Preferences.PatchRefPath) + "LongPaths"); } }
                catch { }
                try { if (!System.IO.Directory.Exists(AppendBS(Preferences.PatchRefPath) + "Restore")) { System.IO.Directory.CreateDirectory(AppendBS(Preferences.PatchRefPath) + "Restore"); } }
                catch { }

                // The logged search, date and location lines describe the current selection for
                // the log only and change no settings.
                if (string.IsNullOrEmpty(Filters.SearchString)) Manager.WriteLog("SearchString         : *.*", LogLevel.RESTORE_STARTUP_STAGES3);
                else Manager.WriteLog("Search String        : " + Filters.SearchString, LogLevel.RESTORE_STARTUP_STAGES3);
                if (Filters.Date_Search != (int)DATE_SEARCH.DISABLED)
                {
                    Manager.WriteLog("Date Search          : " + Filters.Date_Search, LogLevel.RESTORE_STARTUP_STAGES3);
                    if (Filters.Date_Search != (int)DATE_SEARCH.DISABLED)
                        Manager.WriteLog("Date From            : " + Filters.Date_From, LogLevel.RESTORE_STARTUP_STAGES3);
                    if (Filters.Date_Search == (int)DATE_SEARCH.RANGE)
                        Manager.WriteLog("Date To              : " + Filters.Date_To, LogLevel.RESTORE_STARTUP_STAGES3);
                }


                if (Filters.Backup_Location == (int)BACKUP_LOCATION.ALL) Manager.WriteLog("Backup Location      : ALL", LogLevel.RESTORE_STARTUP_STAGES3);
                else if (Filters.Backup_Location == (int)BACKUP_LOCATION.CLOUD) Manager.WriteLog("Backup Location      : CLOUD", LogLevel.RESTORE_STARTUP_STAGES3);
                else if (Filters.Backup_Location == (int)BACKUP_LOCATION.HAVE_A_DISK) Manager.WriteLog("Backup Location      : HAVE A DISK", LogLevel.RESTORE_STARTUP_STAGES3);
                else if (Filters.Backup_Location == (int)BACKUP_LOCATION.LOCAL) Manager.WriteLog("Backup Location      : LOCAL", LogLevel.RESTORE_STARTUP_STAGES3);
                else if (Filters.Backup_Location == (int)BACKUP_LOCATION.SERVER) Manager.WriteLog("Backup Location      : SERVER", LogLevel.RESTORE_STARTUP_STAGES3);


                if (Filters.Backup_Location == (int)BACKUP_LOCATION.HAVE_A_DISK) Manager.WriteLog("HaveDisk Location    : " + Filters.HaveDisk_Location, LogLevel.RESTORE_STARTUP_STAGES3);
                if (!string.IsNullOrEmpty(Filters.Local_Location)) Manager.WriteLog("Local Location       : " + Filters.Local_Location, LogLevel.RESTORE_STARTUP_STAGES3);
                if (!string.IsNullOrEmpty(Filters.Cloud_Location)) Manager.WriteLog("Cloud Location       : " + Filters.Cloud_Location, LogLevel.RESTORE_STARTUP_STAGES3);

                if (!string.IsNullOrEmpty(Preferences.TempPath)) Manager.WriteLog("TempPath             : " + Preferences.TempPath, LogLevel.RESTORE_STARTUP_STAGES3);
                if (!string.IsNullOrEmpty(Preferences.PatchRefPath)) Manager.WriteLog("PatchRefPath         : " + Preferences.PatchRefPath, LogLevel.RESTORE_STARTUP_STAGES3);
                if (!string.IsNullOrEmpty(Filters.Restore_Location)) Manager.WriteLog("Restore Location     : " + Filters.Restore_Location, LogLevel.RESTORE_STARTUP_STAGES3);


                // The log level, DLog and batch size are logged after every override, so these
                // lines show the effective values.
                Manager.WriteLog("Log-Level            : " + Manager.LogLevel, LogLevel.RESTORE_STARTUP_STAGES3);
                Manager.WriteLog("DLog Enabled         : " + Manager.DLog.ToString(), LogLevel.RESTORE_STARTUP_STAGES3);
                Manager.WriteLog("Batch-Size           : " + Manager.Batch_Size, LogLevel.RESTORE_STARTUP_STAGES3);

                // For SQL with multicore on, the temp DB is forced on as well. Access never
                // reaches this, because its multicore flag was forced off above.
                if (DBConn.DB_Type == (int)DB_Types.SQL)
                {
                    Manager.WriteLog("Multi-SessionTransfer: " + Filters.IsMultipleSessionTransfer.ToString(), LogLevel.RESTORE_STARTUP_STAGES3);
                    Manager.WriteLog("Multi-Session-Count  : " + Filters.MultipleSessionTransferCount, LogLevel.RESTORE_STARTUP_STAGES3);

                    //make sure the temp db is enabled
                    if (Filters.USE_MULTICORE == true)
                    {
                        Filters.USE_TEMP_DB = true;
                    }
                }

                // Builds a comma-separated list of download methods. For example, FTP and HTTP on
                // a SQL database with multiple sessions give "FTP(DotNet), Http, Dart(Multi)".
                strValue = "";
                if (Manager.IsFTPDownload) strValue = "FTP(DotNet)";
                if (Manager.IsHttpDownload)
                {
                    if (string.IsNullOrEmpty(strValue)) strValue = "Http";
                    else strValue += ", Http";
                }
                if (DBConn.DB_Type == (int)DB_Types.SQL)
                {
                    if (Filters.IsMultipleSessionTransfer)
                    {
                        if (string.IsNullOrEmpty(strValue)) strValue = "Dart(Multi)";
                        else strValue += ", Dart(Multi)";
                    }
                }

                // The download type is logged only for backup locations other than HAVE_A_DISK,
                // and only when at least one method was listed.
                if (Filters.Backup_Location != (int)BACKUP_LOCATION.HAVE_A_DISK) //not supported yet
                {
                    if (!string.IsNullOrEmpty(strValue.Trim()))
                        Manager.WriteLog("Download Type        : " + strValue, LogLevel.RESTORE_STARTUP_STAGES3);
                }

                Manager.WriteLog("------------------------------------------------------", LogLevel.RESTORE_STARTUP_STAGES3);
                Manager.WriteLog("Files Selected - " + ToFormattedThousands(Counters.Files_Selected.ToString()) + " File(s)", LogLevel.RESTORE_STARTUP_STAGES3);
                Manager.WriteLog("Bytes Selected - " + SizeSuffix(Convert.ToInt64(Counters.Bytes_Selected)), LogLevel.RESTORE_STARTUP_STAGES3);

                Manager.WriteLog("------------------------------------------------------", LogLevel.RESTORE_STARTUP_STAGES3);

                if (Manager.RUN_Via_SourceCode == true)
                    Manager.WriteLog("RUN_Via_SourceCode        : " + Manager.RUN_Via_SourceCode.ToString(), LogLevel.RESTORE_AGENT_FILES);

                if (Manager.ResumeRestore == true)
                {
                    Manager.WriteLog("ResumeRestore".PadRight(25) + " : " + Manager.ResumeRestore, LogLevel.RESTORE_STARTUP_STAGES3);
                    Manager.WriteLog("RES_Restore_Done_Count".PadRight(25) + " : " + Counters.RES_Restore_Done_Count, LogLevel.RESTORE_STARTUP_STAGES3);
                }


                //#####################################################################################
                /*
                ADDED ON : 19-AUG-2014
                FUNCTION : RESTORE IS ALREADY IN PROGESS, EXIT THIS WINDOW
                NOTE     : CALLED FROM Prog_Restore_Done
                */
                if (bResumeCheck == true)
                {
                    // This block is reached when ResumeCheck in BackupSetUp.ini holds anything
                    // other than "false". Within this method, only the non-server branch reads
                    // that key. In that case the window does not go on: the Exchange runspace is
                    // closed, the first process named GarleVik is killed, and the process exits.
                    // None of the restore timers below are started.
                    try { if (rExch2010 != null) { rExch2010.Close_RunSpace(); } } catch (Exception ex) { }

                    //CLOSE RESTORE PROCESS IF ITS RUNNING
                    Process[] processCollection;
                    // Process.GetProcessesByName matches names without the .exe extension, so this
                    // finds the GarleVik processes, which can include the current one.
                    processCollection = Process.GetProcessesByName("GarleVik");
                    foreach (Process processToKill in processCollection)
                    {
                        if (processToKill.ProcessName == "GarleVik")
                        {
                            processToKill.Kill();
                            break;
                        }
                    }
                    processCollection = null;
                    Application.ExitThread();
                    Environment.Exit(0);
                    Environment.Exit(Environment.ExitCode);
                    Application.Exit();
                    Close();
                }

                // From here the form moves from setup to running. Every setting above is in place
                // before the timers are enabled.
                bFirstTime = true;

                bFetchingItemsFromDB = true;
                // The restore, progress and counter timers are enabled together, and none of them
                // is enabled on any path that exits or throws before this point.
                tmrRestore.Enabled = true;
                tmrProgress.Enabled = true;
                tmrCounters.Enabled = true;
                Filters.Restore_All_DB_Update_Done = false;
                //#####################################################################################

                tooltipInfoFileInProgress.SetToolTip(lblWorkInProgress, lblProgress.Text);

                //if the selection is restore all, there is no need to call reset recordmk - this will take forever while multiple agents start and update the database-performance issue
                if (Filters.Restore_All == true && Counters.RES_Restore_Done_Count == 0 && Counters.Files_Selected == 0)
                {
                    // This block runs only for a restore-all with nothing restored and nothing
                    // selected yet. In every other case Restore_All_DB_Update_Done is set true
                    // straight away. The status text comes from the language file when a custom
                    // culture is loaded.
                    if (bLoadCustom) AddStatus(getcultureText(langfile, "GarleVik", "statusMSG2", "Updating Database, Please wait") + "...");
                    else AddStatus("Updating Database, Please wait...");
                    // Reset_Marked_Files runs on its own thread, kept in thMain, so Load can
                    // return while the database is updated. Because RUN_Via_SourceCode was cleared
                    // near the top, this test is always true.
                    if (Manager.RUN_Via_SourceCode == false)
                    {
                        //	Start a new thread
                        //	The passed function MUST take no parameters!
                        thMain = new Thread(() => Reset_Marked_Files());

                        // Start thread
                        thMain.Start();
                    }
                    else
                        Reset_Marked_Files();

                    /*
                    ADDED ON: 16-OCT-2014
                    FUNCTION: UPDATE THE TOTAL FILES AND TOTAL BYTES RESTORED ON SCREEN
                    */
                    pbStatus.Enabled = true;
                    // The status bar switches to marquee style because the length of the database
                    // update is not known in advance.
                    pbStatus.Minimum = 0;
                    pbStatus.Maximum = 100;
                    pbStatus.Style = ProgressBarStyle.Marquee;
                    sw.Start();
                }
                else
                    Filters.Restore_All_DB_Update_Done = true;

                /*
                ADDED ON 19-MAR-2016
                FUNCTION: STALL COUNTER BASED ON IDLE TIME FROM LAST PROGRESS
                */
                try
                {
                    // The stall timer exists only when StallCheck was enabled by one of the INI
                    // files.
                    if (Filters.StallCheck == true)
                    {
                        try
                        {
                            // The configured value is saved first. Anything under 60 seconds is
                            // then replaced by 120. For example, a configured 50 runs the timer
                            // every 120 seconds, while StallCheckInterval_OldValue keeps 50.
                            Filters.StallCheckInterval_OldValue = Filters.StallCheckInterval;
                            if (Filters.StallCheckInterval < 60)
                                Filters.StallCheckInterval = 120;
                            // The interval is in milliseconds, so 120 seconds becomes 120000.
                            timerStallCheck = new System.Timers.Timer(TimeSpan.FromSeconds(Filters.StallCheckInterval).TotalMilliseconds);
                        }
                        catch { }
                        try
                        {
                            // No SynchronizingObject is set, so Stall_Check_Routine is raised on a
                            // thread-pool thread, not the form's thread. AutoReset makes it repeat
                            // at each interval.
                            timerStallCheck.Elapsed += new ElapsedEventHandler(Stall_Check_Routine);
                            timerStallCheck.Enabled = true;
                            timerStallCheck.AutoReset = true;
                            Manager.WriteLog("SC_Interval: " + timerStallCheck.Interval);
                            timerStallCheck.Start();
                        }
                        catch { }
                    }
                }
                catch { }
                try
                {
                    // MAX_STACK_SIZE is set before the temp folders are cleared, so it holds its
                    // value before the timers' first ticks.
                    Filters.MAX_STACK_SIZE = 8000000;
                    // Clears the temp folders before the restore runs. Failures are caught by the
                    // block's empty catch.
                    Clear_Temp_Folders(true);

                    //do not delete bak1 files, if there is a data resume restore
                    if (Manager.IsDataResumeRestore == false)
                    {
                        // The Cache folder under the temp path is emptied only when this is not a
                        // data resume restore. A data resume keeps the files cached there.
                        string path = Preferences.TempPath;
                        if (!string.IsNullOrEmpty(path))
                        {
                            if (Delimon.Win32.IO.Directory.Exists(path))
                            {
                                Delete_Files_From_Directory(AppendBS(path) + "Cache", false);
                            }
                        }
                    }
                }
                catch { }
            }
            catch (Exception ex)
            {

            }
        }
    }
}
