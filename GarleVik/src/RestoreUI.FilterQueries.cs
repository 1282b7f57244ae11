/*
 * Holds the restore window's helpers for registering DLLs through regsvr32, resetting the shared
 * Manager counters, asking before a full search, turning the search controls into SQL or Access
 * WHERE fragments, composing the folder-tree query, adjusting catalog rows, building tree nodes
 * and shrinking the SQL Server database. State is shared through Manager fields and form fields
 * such as sQuery_BindTree and sQuery_Filters. BuildQuery_ForBindTree calls get_Filters_Info, which
 * reads txtSearchString, cmbBackupset, cmbDate, dtpFrom, dtpTo and cmbBackupLocation, and leaves
 * the finished query text in sQuery_BindTree without running it. Manager.SubStatus marks progress
 * through these steps. Most methods catch their own exceptions and send them to Manager.WriteLog
 * instead of throwing.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;

namespace GarleVik
{
    public partial class RestoreUI : Form
    {
        #region - Register DLLs -

        /// <summary>
        /// Registers the DLL named in the RunRegSvr32 call below. The folder and the regsvr32 copy
        /// are chosen by Manager.Is64Bit: on 64-bit Windows the SysWOW64 copy is the 32-bit
        /// regsvr32, paired here with the Program Files (x86) folder. Nothing runs when that
        /// regsvr32 is not found, and the outcome is only logged, never returned.
        /// </summary>
        private void RegisterXceed()
        {
            try
            {

                string sFilePath = "";
                bool bIsExists = false;
                string sRegSvr32ExePath = "";
                if (Manager.Is64Bit)
                {
                    sFilePath = "C:\\Program Files (x86)\\Common Files\\RBS\\";
                    sRegSvr32ExePath = Environment.GetEnvironmentVariable("windir") + "\\SysWOW64\\regsvr32.exe";
                }
                else
                {
                    sFilePath = "C:\\Program Files\\Common Files\\RBS\\";
                    sRegSvr32ExePath = Environment.GetEnvironmentVariable("windir") + "\\System32\\regsvr32.exe";
                }

                if (File.Exists(sRegSvr32ExePath)) bIsExists = true;

                if (bIsExists)
                {
                    // RunRegSvr32 reports success whenever the process starts and its output has
                    // been read, so a logged success means only that regsvr32 ran.
                    if (RunRegSvr32("XceedZip.dll", sFilePath, sRegSvr32ExePath))
                    {
                        Manager.WriteLog("XceedZip dll registered successfully.", 3);
                    }
                    else
                        Manager.WriteLog("XceedZip dll registeration failed.", 0);
                }
                else
                    Manager.WriteLog("File not exists - " + sRegSvr32ExePath, 0);
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(RegisterXceed) - " + exp.Message.ToString(), 0);
            }
        }
        /// <summary>
        /// Same steps as RegisterXceed for RBSysLibNet82.dll, but it looks in the server install
        /// folder instead of the common files folder.
        /// </summary>
        private void Register_RBSysLibNet82()
        {
            try
            {

                string sFilePath = "";
                bool bIsExists = false;
                string sRegSvr32ExePath = "";
                if (Manager.Is64Bit)
                {
                    sFilePath = "C:\\Program Files (x86)\\RBS Server\\";
                    sRegSvr32ExePath = Environment.GetEnvironmentVariable("windir") + "\\SysWOW64\\regsvr32.exe";
                }
                else
                {
                    sFilePath = "C:\\Program Files\\RBS Server\\";
                    sRegSvr32ExePath = Environment.GetEnvironmentVariable("windir") + "\\System32\\regsvr32.exe";
                }

                if (File.Exists(sRegSvr32ExePath)) bIsExists = true;

                if (bIsExists)
                {
                    if (RunRegSvr32("RBSysLibNet82.dll", sFilePath, sRegSvr32ExePath))
                    {
                        Manager.WriteLog("RBSysLibNet82.dll dll registered successfully.", 3);
                    }
                    else
                        Manager.WriteLog("RBSysLibNet82.dll dll registeration failed.", 0);
                }
                else
                    Manager.WriteLog("File not exists - " + sRegSvr32ExePath, 0);
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(Register_RBSysLibNet82) - " + exp.Message.ToString(), 0);
            }
        }
        /// <summary>
        /// Launches regsvr32 on one DLL and waits for its output stream to close. Returns true once
        /// that read completes, whatever regsvr32's exit code is; false only when starting or
        /// reading throws, which is logged. sFilePath must end with a backslash because it is
        /// joined to sFileName directly.
        /// </summary>
        bool RunRegSvr32(string sFileName, string sFilePath, string sRegSvr32ExePath)
        {
            try
            {
                string sargs = "";
                ProcessStartInfo startInfo;
                Process process;
                bool bIsUnregister = false;

                if (bIsUnregister)
                {
                    sargs = "/s /u \"" + sFilePath + sFileName + "\"";
                }
                else
                {
                    // /s keeps regsvr32 silent, and the quotes keep a path with spaces, such as
                    // one under Program Files, as a single argument.
                    sargs = "/s \"" + sFilePath + sFileName + "\"";
                }

                startInfo = new ProcessStartInfo(sRegSvr32ExePath, sargs);
                startInfo.CreateNoWindow = true;
                // Redirecting standard output requires UseShellExecute to be false.
                startInfo.RedirectStandardOutput = true;
                startInfo.UseShellExecute = false;

                if (Environment.OSVersion.Version.Major >= 6) // Windows Vista or higher
                {
                    startInfo.Verb = "runas";
                }

                process = Process.Start(startInfo);

                // Reading to the end is what makes this call wait for regsvr32; the text itself is
                // not examined.
                string str = process.StandardOutput.ReadToEnd();
                return true;
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(RunRegSvr32) - " + exp.Message.ToString(), 0);
                return false;
            }
        }

        #endregion

        #region - set_Defaults_To_Variables -

        /// <summary>
        /// Resets the Manager fields that track one restore run (completion flags, progress and
        /// byte counters, filter fragments and client path) so a new run starts from zero.
        /// Grid_PageSize is set back to 1000.
        /// </summary>
        private void set_Defaults_To_Variables()
        {
            Manager.FRestart = false;
            Manager.RESTORE_COMPLETED = false;
            Manager.RESTORE_COMPLETED_WITH_ERRORS = false;
            Manager.LastBatch = false;
            Manager.DownloadDone = false;
            Manager.Counter_colRemoved = 0;
            Manager.Grid_PageSize = 1000;

            Manager.LoadingFiles = false;
            Manager.Adjust_Counters = false;
            Manager.LastBatch = false;

            Manager.CLIENT_PATH = "";

            // get_Filters_Info fills these again when the next query is built.
            Manager.Filters_Filename = "";
            Manager.Filters_Date = "";
            Manager.Filters_SetName = "";

            Manager.ForceRestart_Limit = 50000000;  //50 MB

            //All selected files info
            Manager.RES_Total_Files_Selected = 0;
            Manager.RES_Total_Bytes_Selected = 0;

            //Total Files being Restored and Bytes restored
            Manager.RES_Restore_Done_Count = 0;
            Manager.RES_Restore_Done_Bytes = 0;

            //Recent restore error 
            Manager.RES_Restore_Error_Count = 0;

            //Remaining bytes
            Manager.RES_Not_Restored_Bytes = 0;

            //Removed files info
            Manager.Counter_colRemoved = 0;
            Manager.RES_Coll_Removed_Bytes = 0;
        }
        #endregion

        #region  - Search - Date & BkupLoc - Options -

        /// <summary>
        /// Decides whether the folder search goes ahead. When Manager.Show_Search_Prompt is set it
        /// asks Yes or No with a "Don't show this again" box; Yes starts the marquee progress bar
        /// and swElapsed and sets Manager.SubStatus to "BuildQuery Start", while No re-enables the
        /// controls. It then stores Manager.drCheck as the new prompt setting in an INI file. With
        /// the prompt switched off it starts the search state at once.
        /// </summary>
        private void Show_Search_Warning()
        {
            try
            {
                Manager.WriteLog("Show_Search_Warning - " + Manager.Show_Search_Prompt.ToString());

                if (Manager.Show_Search_Prompt)
                {
                    string msg = string.Empty;

                    // bLoadCustom selects localized text from langfile through getcultureText,
                    // with the English sentences as fallbacks; otherwise the same English text is
                    // used directly.
                    if (bLoadCustom)
                    {
                        msg = getcultureText(langfile, "GarleVik", "Msg30", "Scanning and loading all files from the Endpoint Database will take too long.");
                        msg += " " + getcultureText(langfile, "GarleVik", "Msg31", "Instead, Search only for critical files and folders.");
                        msg += "\n\n" + getcultureText(langfile, "GarleVik", "Msg32", "Select Yes to continue anyway. Select No to cancel.");
                    }
                    else
                    {
                        msg = "Scanning and loading all files from the Endpoint Database will take too long. Instead, Search only for critical files and folders.\n\nSelect Yes to continue anyway. Select No to cancel.";
                    }

                    // While the question is shown the bar sits idle at 0 of 0..100 and is
                    // disabled, and the status line is cleared.
                    tsProgressBar.Style = ProgressBarStyle.Continuous;
                    tsProgressBar.Minimum = 0;
                    tsProgressBar.Maximum = 100;
                    tsProgressBar.Value = 0;
                    tsProgressBar.Enabled = false;
                    AddStatus("");

                    var chk = new MsgBoxCheck();
                    // The result is compared as lower-case text, so any answer other than Yes
                    // takes the No branch.
                    if (chk.Show(DialogResult.OK, "Don't show this again", msg, "NGRestore", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk).ToString().ToLower() == "yes")
                    {
                        tsProgressBar.Enabled = true;
                        swElapsed.Start();

                        tsProgressBar.Style = ProgressBarStyle.Marquee;
                        tsProgressBar.Minimum = 0;
                        tsProgressBar.Maximum = 100;
                        tsProgressBar.Value = 5;

                        Manager.SubStatus = "BuildQuery Start";
                    }
                    else
                    {
                        EnableControls(true);
                    }


                    #region - dnt show check -

                    // Server and disk restore types keep the setting in Filters.INI_ConfigDB under
                    // [Login]; other types use BackupSetUp.ini in the application folder. Nothing
                    // is written when the chosen file is missing, and only the INI_ConfigDB case
                    // logs that.
                    string sBackupSetUpIniFile = System.IO.Path.Combine(Application.StartupPath, "BackupSetUp.ini");
                    Manager.WriteLog("DontShowCheck - " + Manager.drCheck.ToString());
                    // When Manager.drCheck is set the prompt is turned off for this session and
                    // "False" is written; otherwise it stays on and "True" is written.
                    if (Manager.drCheck)
                    {
                        //True
                        Manager.Show_Search_Prompt = false;

                        if (Filters.RTYPE_SERVER || Filters.RTYPE_DISK)
                        {
                            if (Delimon.Win32.IO.File.Exists(Filters.INI_ConfigDB))
                            {
                                IniFile ini = new IniFile(Filters.INI_ConfigDB);

                                ini.IniWriteValue("Login", "ShowSearchPrompt", "False");
                            }
                            else
                                Manager.WriteLog("File not exist - " + Filters.INI_ConfigDB);
                        }
                        else if (Delimon.Win32.IO.File.Exists(sBackupSetUpIniFile))
                        {
                            IniFile ini = new IniFile(sBackupSetUpIniFile);

                            // Turning the prompt off writes the key in the [Restore] section of
                            // BackupSetUp.ini.
                            ini.IniWriteValue("Restore", "ShowSearchPrompt", "False");
                        }
                    }
                    else
                    {
                        //False
                        Manager.Show_Search_Prompt = true;

                        if (Filters.RTYPE_SERVER || Filters.RTYPE_DISK)
                        {
                            if (Delimon.Win32.IO.File.Exists(Filters.INI_ConfigDB))
                            {
                                IniFile ini = new IniFile(Filters.INI_ConfigDB);

                                ini.IniWriteValue("Login", "ShowSearchPrompt", "True");
                            }
                            else
                                Manager.WriteLog("File not exist - " + Filters.INI_ConfigDB);
                        }
                        else if (Delimon.Win32.IO.File.Exists(sBackupSetUpIniFile))
                        {
                            IniFile ini = new IniFile(sBackupSetUpIniFile);

                            // Turning it on writes the key in the [Login] section of
                            // BackupSetUp.ini.
                            ini.IniWriteValue("Login", "ShowSearchPrompt", "True");
                        }
                    }

                    #endregion
                }
                else
                {
                    // With the prompt disabled the search proceeds straight away with the same
                    // progress setup as a Yes answer.
                    tsProgressBar.Enabled = true;
                    swElapsed.Start();

                    tsProgressBar.Style = ProgressBarStyle.Marquee;
                    tsProgressBar.Minimum = 0;
                    tsProgressBar.Maximum = 100;
                    tsProgressBar.Value = 5;

                    Manager.SubStatus = "BuildQuery Start";
                }
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(Show_Search_Warning) - " + exp.Message.ToString());
            }
        }
        /// <summary>
        /// Turns the search controls into one condition fragment, without the WHERE keyword, and
        /// also stores each part in Manager.Filters_Filename, Filters_SetName, Filters_Date and
        /// Filters_BkupLoc. The parts are joined with AND in that order and empty parts are left
        /// out, so with no filters the result is "". Column names are bracketed so that RestoreAll
        /// mode can prefix them with a table alias. An exception before the joining steps returns
        /// "" and is logged.
        /// </summary>
        private string get_Filters_Info()
        {
            string sFullQuery = "";

            try
            {
                string sQuery = "", sSetNameFilter = "", sBkupLoc = "", sFrom, sTo, sFromTime;
                string sColName = "", sWild, sWild1, sCode;
                string[] ssWildList;
                string sFile = txtSearchString.Text.Trim();

                // A semicolon separates patterns. Example on SQL Server: "*.doc;report;a.txt"
                // gives ([FileName] LIKE N'%.doc') OR ([FileName] LIKE N'%report%') OR ([FileName]
                // LIKE N'a.txt').
                ssWildList = sFile.Split(';');

                sWild = "";
                if (DBConn.DB_Type == (int)DB_TYPE.Access)
                    sColName = "[FileName]";
                else
                    sColName = "[FileName]";

                foreach (string ss in ssWildList)
                {
                    sWild1 = ss;

                    // Empty entries and the match-all patterns "*" and "*.*" add no condition; if
                    // every entry is like that, the filename part stays empty and all names match.
                    if (sWild1 == "" || sWild1 == "*.*" || sWild1 == "*")
                        continue;

                    // A pattern with '*' becomes a LIKE with each '*' turned into '%'. Single
                    // quotes are doubled so the text stays inside the SQL literal.
                    if (sWild1.IndexOf('*') >= 0)
                    {
                        sCode = sWild1.Replace("*", "");

                        if (sWild.Length > 0)
                            sWild += " OR ";

                        // Access gets a plain literal; SQL Server gets an N'' literal so that file
                        // names are compared as Unicode text.
                        if (DBConn.DB_Type == (int)DB_TYPE.Access)
                        {
                            sWild += "(" + sColName + " LIKE '" + sWild1.Replace("'", "''").Replace("*", "%") + "')";
                        }
                        else
                            sWild += "(" + sColName + " LIKE N'" + sWild1.Replace("'", "''").Replace("*", "%") + "')";
                    }
                    else
                    {
                        if (sWild.Length > 0)
                            sWild += " OR ";

                        if (DBConn.DB_Type == (int)DB_TYPE.Access)
                        {
                            // Without '*', a pattern containing a dot is taken as a whole file
                            // name and matched with no added wildcards; anything else is matched
                            // as a substring by wrapping it in '%'.
                            if (sWild1.Contains("."))
                                sWild += "(" + sColName + " LIKE '" + sWild1.Replace("'", "''") + "')";
                            else
                                sWild += "(" + sColName + " LIKE '%" + sWild1.Replace("'", "''") + "%')";
                        }
                        else
                        {
                            if (sWild1.Contains("."))
                                sWild += "(" + sColName + " LIKE N'" + sWild1.Replace("'", "''") + "')";
                            else
                                sWild += "(" + sColName + " LIKE N'%" + sWild1.Replace("'", "''") + "%')";
                        }
                    }
                }

                // "All" sets SetNameID to 0 so no set filter is added. Otherwise the combo's
                // SelectedValue is converted to a 16-bit integer, which throws for a non-numeric
                // or out-of-range value; in that case the method returns "".
                if (cmbBackupset.Text.Trim() == "All")
                    Manager.SetNameID = 0;
                else
                    Manager.SetNameID = Convert.ToInt16(cmbBackupset.SelectedValue);

                // Only a positive ID filters, so 0 also means every backup set.
                if (Manager.SetNameID > 0)
                    sSetNameFilter = " ([SetNameID] = " + Manager.SetNameID + ")";

                // Dates are formatted with cEnglishCulture so their text form does not depend on
                // the user's locale. sFrom is the start of the From day, sTo the last second
                // (23:59:59) of the To day, and sFromTime the last second of the From day.
                sFrom = dtpFrom.Value.Date.ToString(cEnglishCulture);
                sTo = dtpTo.Value.Date.AddHours(23).AddMinutes(59).AddSeconds(59).ToString(cEnglishCulture);
                sFromTime = dtpFrom.Value.Date.AddHours(23).AddMinutes(59).AddSeconds(59).ToString(cEnglishCulture);

                // SQL Server takes dates as quoted strings; Access takes them between # signs.
                if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                {
                    sFrom = "'" + sFrom + "'";
                    sTo = "'" + sTo + "'";
                    sFromTime = "'" + sFromTime + "'";
                }
                else
                {
                    sFrom = "#" + sFrom + "#";
                    sTo = "#" + sTo + "#";
                    sFromTime = "#" + sFromTime + "#";
                }

                // cmbDate index 1 keeps rows from the From day only (midnight through 23:59:59), 2
                // keeps rows up to the end of the From day, 3 keeps rows from the start of the
                // From day on, and 4 keeps the inclusive From-to-To range. Index 0 and any other
                // index add no date filter.
                switch (cmbDate.SelectedIndex)
                {
                    case 1:
                        sQuery = " (([DateStamp] >= " + sFrom + ")  AND ([DateStamp] <= " + sFromTime + ")) ";
                        break;
                    case 2:
                        sQuery = " ([DateStamp] <= " + sFromTime + ") ";
                        break;
                    case 3:
                        sQuery = " ([DateStamp] >=" + sFrom + ") ";
                        break;
                    case 4:
                        sQuery = " (([DateStamp] >=" + sFrom + ") AND ([DateStamp] <= " + sTo + "))";
                        break;
                    default:
                        sQuery = "";
                        break;
                }

                // SUBSTRING and MID both take a 1-based start and a length, so the same argument
                // list reads one character of BackupLocation on either database.
                string sMid = "";
                if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                    sMid = "SUBSTRING";
                else
                    sMid = "MID";

                // BackupLocation is read as a string of '1' flags by position: the first character
                // for Server, the second for Local and the third for Cloud. Any other combo text
                // adds no condition.
                switch (cmbBackupLocation.Text.Trim())
                {
                    case "Local":
                        sBkupLoc = " (" + sMid + "([BackupLocation],2,1)='1') ";
                        break;
                    case "Cloud":
                        sBkupLoc = " (" + sMid + "([BackupLocation],3,1)='1') ";
                        break;
                    case "Server":
                        sBkupLoc = " (" + sMid + "([BackupLocation],1,1)='1') ";
                        break;
                }

                // Each Manager.Filters_* value is cleared first so that a part left out this time
                // does not keep an older fragment.
                Manager.Filters_Filename = "";
                if (!String.IsNullOrEmpty(sWild))
                {
                    Manager.Filters_Filename = sWild = "(" + sWild + ")";      // the patterns are ORed among themselves only

                    if (!String.IsNullOrEmpty(sFullQuery))
                        sFullQuery = sFullQuery + " AND " + sWild;
                    else
                        sFullQuery = sWild;
                }

                Manager.Filters_SetName = "";
                if (!String.IsNullOrEmpty(sSetNameFilter))
                {
                    Manager.Filters_SetName = sSetNameFilter;
                    if (!String.IsNullOrEmpty(sFullQuery))
                        sFullQuery = sFullQuery + " AND " + sSetNameFilter;
                    else
                        sFullQuery = sSetNameFilter;
                }

                Manager.Filters_Date = "";
                if (!String.IsNullOrEmpty(sQuery))
                {
                    Manager.Filters_Date = sQuery;
                    if (!String.IsNullOrEmpty(sFullQuery))
                        sFullQuery = sFullQuery + " AND " + sQuery;
                    else
                        sFullQuery = sQuery;
                }

                Manager.Filters_BkupLoc = "";
                if (!String.IsNullOrEmpty(sBkupLoc))
                {
                    Manager.Filters_BkupLoc = sBkupLoc;

                    if (!String.IsNullOrEmpty(sFullQuery))
                        sFullQuery = sFullQuery + " AND " + sBkupLoc;
                    else
                        sFullQuery = sBkupLoc;
                }

                // RestoreAll prefixes every '[' with an alias, FC. for Access and C. for SQL
                // Server; for example "([SetNameID] = 5)" becomes "(C.[SetNameID] = 5)".
                if (Manager.RestoreAll)
                {
                    if (DBConn.DB_Type == (int)DB_TYPE.Access)
                        sFullQuery = sFullQuery.Replace("[", "FC.[");
                    else
                        sFullQuery = sFullQuery.Replace("[", "C.[");
                }
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(get_Filters_Info) - " + exp.Message.ToString());
            }
            // The result is logged even when it is empty or an exception cut it short.
            Manager.WriteLog("get_Filters_Info - " + sFullQuery);

            return sFullQuery;
        }
        /// <summary>
        /// Builds the same kind of fragment as get_Filters_Info for queries that read a table
        /// aliased FCL. Only the filename and date parts are joined, every '[' is always prefixed
        /// with "FCL.", and Manager.Filters_BkupLoc is cleared while Manager.Filters_SetName is
        /// left as it was. The column is written [Filename] here.
        /// </summary>
        private string get_Filters_Info_MDB()
        {
            string sFullQuery = "";

            try
            {
                string sQuery = "", sQuery1 = "", sBkupLoc = "";
                string sColName = "", sWild, sWild1, sFrom, sTo, sFromTime;
                string[] ssWildList;
                string sFile = txtSearchString.Text.Trim();

                ssWildList = sFile.Split(';');

                sWild = "";
                if (DBConn.DB_Type == (int)DB_TYPE.Access)
                    sColName = "[Filename]";
                else
                    sColName = "[Filename]";

                foreach (string ss in ssWildList)
                {
                    sWild1 = ss;

                    if (sWild1 == "" || sWild1 == "*.*" || sWild1 == "*")
                        continue;

                    if (sWild1.IndexOf('*') >= 0)
                    {
                        string sCode = sWild1.Replace("*", "");

                        if (sWild.Length > 0)
                            sWild += " OR ";

                        if (DBConn.DB_Type == (int)DB_TYPE.Access)
                            sWild += "(" + sColName + " LIKE '" + sWild1.Replace("'", "''").Replace("*", "%") + "')";
                        else
                            sWild += "(" + sColName + " LIKE N'" + sWild1.Replace("'", "''").Replace("*", "%") + "')";
                    }
                    else
                    {
                        if (sWild.Length > 0)
                            sWild += " OR ";

                        // Unlike get_Filters_Info, a pattern without '*' is always matched as a
                        // substring, even when it contains a dot.
                        if (DBConn.DB_Type == (int)DB_TYPE.Access)
                            sWild += "(" + sColName + " LIKE '%" + sWild1.Replace("'", "''") + "%')";
                        else
                            sWild += "(" + sColName + " LIKE N'%" + sWild1.Replace("'", "''") + "%')";
                    }
                }

                sFrom = dtpFrom.Value.Date.ToString(cEnglishCulture);
                sTo = dtpTo.Value.Date.AddHours(23).AddMinutes(59).AddSeconds(59).ToString(cEnglishCulture);
                sFromTime = dtpFrom.Value.Date.AddHours(23).AddMinutes(59).AddSeconds(59).ToString(cEnglishCulture);
                if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                {
                    sFrom = "'" + sFrom + "'";
                    sTo = "'" + sTo + "'";
                    sFromTime = "'" + sFromTime + "'";
                }
                else
                {
                    sFrom = "#" + sFrom + "#";
                    sTo = "#" + sTo + "#";
                    sFromTime = "#" + sFromTime + "#";
                }

                switch (cmbDate.SelectedIndex)
                {
                    case 1:
                        sQuery = " (([DateStamp] >= " + sFrom + ")  AND ([DateStamp] <= " + sFromTime + ")) ";
                        break;
                    case 2:
                        sQuery = " ([DateStamp] <= " + sFromTime + ") ";
                        break;
                    case 3:
                        sQuery = " ([DateStamp] >=" + sFrom + ") ";
                        break;
                    case 4:
                        sQuery = " (([DateStamp] >=" + sFrom + ") AND ([DateStamp] <= " + sTo + "))";
                        break;
                    default:
                        sQuery = "";
                        break;
                }

                string sMid = "";
                if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                    sMid = "SUBSTRING";
                else
                    sMid = "MID";

                // Here the location is chosen by combo index instead of text: index 3 reads the
                // second flag, 1 the third and 4 the first. Any other index adds no condition.
                switch (cmbBackupLocation.SelectedIndex)
                {
                    case 3:
                        sBkupLoc = " (" + sMid + "([BackupLocation],2,1)='1') ";
                        break;
                    case 1:
                        sBkupLoc = " (" + sMid + "([BackupLocation],3,1)='1') ";
                        break;
                    case 4:
                        sBkupLoc = " (" + sMid + "([BackupLocation],1,1)='1') ";
                        break;
                }


                Manager.Filters_Filename = "";
                if (!String.IsNullOrEmpty(sWild))
                {
                    Manager.Filters_Filename = sWild = "(" + sWild + ")";      // the patterns are ORed among themselves only

                    if (!String.IsNullOrEmpty(sFullQuery))
                        sFullQuery = sFullQuery + " AND " + sWild;
                    else
                        sFullQuery = sWild;
                }

                Manager.Filters_Date = "";
                if (!String.IsNullOrEmpty(sQuery))
                {
                    Manager.Filters_Date = sQuery;
                    if (!String.IsNullOrEmpty(sFullQuery))
                        sFullQuery = sFullQuery + " AND " + sQuery;
                    else
                        sFullQuery = sQuery;
                }

                Manager.Filters_BkupLoc = "";

                // Example: "(([Filename] LIKE N'%report%'))" becomes "((FCL.[Filename] LIKE
                // N'%report%'))".
                sFullQuery = sFullQuery.Replace("[", "FCL.[");
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(get_Filters_Info_MDB) - " + exp.Message.ToString());
            }
            Manager.WriteLog("get_Filters_Info_MDB - " + sFullQuery);

            return sFullQuery;
        }

        #endregion

        #region - Update_FileIndex_BMR -

        /// <summary>
        /// Sets FileIndex to 2 on each Full Image Backup catalog row that has no BBCatID.
        /// BuildQuery_ForBindTree uses FileIndex as the length of the folder prefix taken from
        /// Filename, so these rows group under their first two characters, such as "C:" for a path
        /// that starts with a drive letter. The return of set_Data is logged as the update count,
        /// and nothing is logged when it is zero.
        /// </summary>
        private void Update_FileIndex_BMR()
        {
            try
            {
                Manager.WriteLog("Calling Update_FileIndex_BMR()...");

                string sQuery = "";
                sQuery += "UPDATE [Catalog] SET [FileIndex] = 2";
                // LIKE with no wildcard characters matches the plugin name as a whole value.
                sQuery += " WHERE ([Plugin] LIKE 'Full Image Backup')";
                sQuery += " AND (([BBCatID] = 0) OR ([BBCatID] IS NULL))";

                int iUpdateCount = set_Data(sQuery);
                if (iUpdateCount > 0)
                    Manager.WriteLog("BMR FileIndex Updated : " + iUpdateCount);
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(Update_FileIndex_BMR) - " + exp.Message.ToString());
            }
        }

        #endregion

        #region - get_Filename_For_Plugin -

        /// <summary>
        /// Returns the distinct [FILE] values for one plugin name, or null when building or running
        /// the query throws. A null sPlugIn is treated as an empty name, and quotes are doubled to
        /// keep the literal closed. In resume mode only rows with Restore 1 or -1 are returned.
        /// </summary>
        private DataTable get_Filename_For_Plugin(string sPlugIn)
        {
            string sQuery = "";
            DataTable dtData = null;

            try
            {
                sQuery = "SELECT DISTINCT([FILE]) FROM [CATALOG] WHERE PLUGIN = '" + (sPlugIn ?? "").Replace("'", "''") + "'";
                if (Manager.ResumeRestore)
                    sQuery = sQuery + " AND (([RESTORE] = 1) OR ([RESTORE] = -1))";

                Manager.WriteLog("sQuery - " + sQuery);

                dtData = get_Data(sQuery);
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(get_Filename_For_Plugin) - " + exp.Message.ToString());
            }
            return dtData;
        }

        #endregion

        #region - Tree Helpers -

        /// <summary>
        /// Returns the child of node whose key is key, adding one with key as both name and text
        /// when none exists. TreeNodeCollection key lookup ignores case, so for mailbox sub-items
        /// (bMailbox_SubItems, except the "mailboxes" key) a match whose text differs in case is
        /// not reused. The code then checks node's next sibling, else node's last child, else
        /// node's previous sibling, reuses the first one that exists only if its text equals key
        /// exactly, and otherwise adds a new child.
        /// </summary>
        private TreeNode AddNode(TreeNode node, string key)
        {
            // The lookup happens before the try, so an exception inside still returns this first
            // match, which is null when key is absent.
            TreeNode selNode = node.Nodes[key];

            try
            {
                if (node.Nodes.ContainsKey(key))
                {
                    if (bMailbox_SubItems && key.ToLower() != "mailboxes")
                    {
                        if (!String.Equals(node.Nodes[key].Text, key, StringComparison.Ordinal))
                            if (node.NextNode != null)
                                if (String.Equals(node.NextNode.Text, key, StringComparison.Ordinal))
                                    selNode = node.NextNode;
                                else
                                    selNode = node.Nodes.Add(key, key);
                            else if (node.LastNode != null)
                                if (String.Equals(node.LastNode.Text, key, StringComparison.Ordinal))
                                    selNode = node.LastNode;
                                else
                                    selNode = node.Nodes.Add(key, key);
                            else if (node.PrevNode != null)
                                if (String.Equals(node.PrevNode.Text, key, StringComparison.Ordinal))
                                    selNode = node.PrevNode;
                                else
                                    selNode = node.Nodes.Add(key, key);
                            else
                                selNode = node.Nodes.Add(key, key);
                        else
                            selNode = node.Nodes[key];
                    }
                    else
                        selNode = node.Nodes[key];
                }
                else
                    selNode = node.Nodes.Add(key, key);
            }
            catch (Exception)
            {
            }

            return selNode;
        }

        /// <summary>
        /// Upper-cases only the first character of a string longer than one character. A
        /// one-character string is upper-cased whole, "" stays "", and null returns null. Both
        /// conversions use the current culture.
        /// </summary>
        private string FirstLetterToUpper(string str)
        {
            try
            {
                if (str == null) return null;

                if (str.Length > 1)
                    return char.ToUpper(str[0]) + str.Substring(1);
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(FirstLetterToUpper) - " + exp.Message.ToString());
            }

            return str.ToUpper();
        }
        #endregion

        #region - SetTreeViewTheme -

        /// <summary>
        /// Gives the tree control the Windows Explorer visual style through SetWindowTheme with the
        /// "explorer" application name and no id list.
        /// </summary>
        public static void SetTreeViewTheme(IntPtr treeHandle)
        {
            SetWindowTheme(treeHandle, "explorer", null);
        }

        #endregion

        #region  - Shrink_DB -

        /// <summary>
        /// Shrinks the log file RBBACKUP_log and tempdb's TEMPDEV with a target of 1 MB each and
        /// clears the buffer and plan caches, all in one batch over DBConn.Conn_String. The status
        /// line shows the step first, and Application.DoEvents lets it repaint before the blocking
        /// call. On an exception the error is logged and the status text is left in place.
        /// </summary>
        public void Shrink_DB()
        {
            try
            {
                Manager.WriteLog("CALLING Shrink_DB()...");

                if (bLoadCustom)
                    AddStatus(getcultureText(langfile, "GarleVik", "statusMSG3", "Shrink Database files") + "...");
                else
                    AddStatus("Shrink Database files...");

                Application.DoEvents();

                string sQuery = " DBCC SHRINKFILE (RBBACKUP_log, 1)  DBCC DROPCLEANBUFFERS  DBCC FREEPROCCACHE  USE TEMPDB DBCC SHRINKFILE (TEMPDEV, 1) ";

                using (var conn = new System.Data.SqlClient.SqlConnection(DBConn.Conn_String))
                {
                    // A CommandTimeout of 0 means no time limit, so a long shrink is not cut off;
                    // the using block closes the connection even if the command throws.
                    var cmd = new System.Data.SqlClient.SqlCommand(sQuery, conn)
                    {
                        CommandTimeout = 0
                    };
                    conn.Open();
                    cmd.ExecuteNonQuery();
                    conn.Close();
                    cmd = null;
                }

                AddStatus("");
                Application.DoEvents();
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(Shrink_DB) - " + exp.Message.ToString());
            }
        }

        #endregion

        #region - Ini File -

        /// <summary>
        /// Reads one value from an INI file through GetPrivateProfileString and returns "" only
        /// when the call throws.
        /// </summary>
        private static string GetIniFileString(string iniFile, string category, string key, string defaultValue)
        {
            try
            {
                // The 1024-character buffer caps the length of a value. The API writes a
                // null-terminated value into it. The default is returned for a missing key.
                var sb = new System.Text.StringBuilder(1024);

                GetPrivateProfileString(category, key, defaultValue, sb, 1024, iniFile);

                return sb.ToString();

            }
            catch (Exception)
            {
                return "";
            }
        }
        #endregion

        #region - BuildQuery_ForBindTree -

        /// <summary>
        /// Builds the folder-list query for the selection tree into sQuery_BindTree, and the filter
        /// fragment into sQuery_Filters, without running either. Each row gives FolderName, the
        /// first FileIndex characters of the file name, so Filename "C:\Data\a.txt" with FileIndex
        /// 8 gives "C:\Data\", plus the plugin name. SubStatus moves to "BuildQuery Started" and,
        /// if nothing throws, to "Load Folders Start".
        /// </summary>
        public void BuildQuery_ForBindTree()
        {
            string sQuery = "";

            try
            {
                Manager.WriteLog("Calling BuildQuery_ForBindTree() => " + cmbBackupset.Text);

                Manager.SubStatus = "BuildQuery Started";

                // Reading Handle creates the tree's window if it does not exist yet, so the theme
                // can be applied before the tree is filled.
                SetTreeViewTheme(tvwSelection.Handle);

                // Resume mode lists only rows already marked for restore and ignores the search
                // filters. Access accepts Restore = -1 only, while SQL Server accepts -1 or 1 and
                // sorts by folder; rows with a BBCatID or LPATHID are left out.
                if (Manager.ResumeRestore)
                {
                    if (DBConn.DB_Type == (int)DB_TYPE.Access)
                        sQuery_BindTree = "SELECT DISTINCT(Mid([Filename], 1, [FileIndex])) as FolderName, [PlugIn] AS IsPlugIn " +
                                               " FROM [Catalog] WHERE [Restore]= -1 AND (BBCatID = 0 OR BBCatID IS NULL) AND (LPATHID = 0 OR LPATHID IS NULL) ";
                    else if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                        sQuery_BindTree = "SELECT DISTINCT(SubString([Filename], 1, [FileIndex])) as FolderName, [PlugIn] AS IsPlugIn " +
                                               " FROM [Catalog] WHERE ([Restore]= -1 or [Restore]= 1) AND (BBCatID = 0 OR BBCatID IS NULL) AND (LPATHID = 0 OR LPATHID IS NULL) " +
                                               " ORDER BY FolderName ";

                    // The two set names tested here replace the query above, on either database,
                    // with the whole [File] value as the folder.
                    if (cmbBackupset.Text.Trim().ToLower() == "hyper-v" || cmbBackupset.Text.Trim().ToLower() == "vmware")
                        sQuery_BindTree = "SELECT DISTINCT([File]) as FolderName, [PlugIn] AS IsPlugIn " +
                                               " FROM [Catalog] " +
                                               " WHERE ([Restore] = -1 or [Restore] = 1) ";

                    Manager.WriteLog("Query(Resume) => " + sQuery_BindTree);
                }
                else
                {
                    // Normal mode: the same two set names again use [File]; otherwise Access reads
                    // OrigName from FullCatalog and SQL Server reads Filename from Catalog. sQuery
                    // is empty here, so it only adds a space after SELECT.
                    if (cmbBackupset.Text.Trim().ToLower() == "hyper-v" || cmbBackupset.Text.Trim().ToLower() == "vmware")
                        sQuery_BindTree = "SELECT DISTINCT([File]) as FolderName, [PlugIn] AS IsPlugIn " +
                                               " FROM [Catalog]" +
                                               " WHERE [Status] = 2";
                    else
                    {
                        if (DBConn.DB_Type == (int)DB_TYPE.Access)
                        {
                            sQuery_BindTree = "SELECT " + sQuery + " " +
                                                "DISTINCT(Mid([OrigName], 1, [FileIndex])) as FolderName, [PlugIn] AS IsPlugIn " +
                                               " FROM [FullCatalog] ";
                        }
                        else if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                        {
                            sQuery_BindTree = "SELECT " + sQuery + " " +
                                                "DISTINCT(SubString([Filename], 1, [FileIndex])) as FolderName, [PlugIn] AS IsPlugIn " +
                                               " FROM [Catalog] ";
                        }
                    }

                    sQuery_Filters = get_Filters_Info();
                    Manager.WriteLog("sQuery_Filters - " + sQuery_Filters);

                    // Only rows with Status 2 are listed. The WHERE check looks at the base query
                    // alone, because the filters are appended afterwards; the [File] query already
                    // contains "WHERE [Status] = 2", so the conditions are joined with AND and
                    // Status 2 is simply tested twice.
                    if (!String.IsNullOrEmpty(sQuery_Filters))
                    {
                        if (!sQuery_BindTree.Contains("WHERE"))
                            sQuery_BindTree += " WHERE [Status] = 2 AND " + sQuery_Filters + "" +
                                                " AND (BBCatID = 0 OR BBCatID IS NULL) AND (LPATHID = 0 OR LPATHID IS NULL) ";
                        else
                            sQuery_BindTree += " AND [Status] = 2 AND " + sQuery_Filters + "" +
                                                " AND (BBCatID = 0 OR BBCatID IS NULL) AND (LPATHID = 0 OR LPATHID IS NULL) ";
                    }
                    else
                    {
                        if (!sQuery_BindTree.Contains("WHERE"))
                            sQuery_BindTree += " WHERE [Status] = 2 " +
                                                "AND (BBCatID = 0 OR BBCatID IS NULL) AND (LPATHID = 0 OR LPATHID IS NULL) ";
                        else
                            sQuery_BindTree += " AND [Status] = 2 " +
                                                "AND (BBCatID = 0 OR BBCatID IS NULL) AND (LPATHID = 0 OR LPATHID IS NULL) ";
                    }

                    // SQL Server sorts by folder, while Access drops the LPATHID condition that
                    // was just appended.
                    if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                        sQuery_BindTree += " ORDER BY FolderName";
                    else
                        sQuery_BindTree = sQuery_BindTree.Replace(" AND (LPATHID = 0 OR LPATHID IS NULL)", "");

                    // Removes the FC. or C. alias that get_Filters_Info adds in RestoreAll mode, because
                    // this query reads the table without an alias.
                    sQuery_BindTree = sQuery_BindTree.Replace("FC.", "");
                    // In SQL Server RestoreAll mode the C. alias is stripped as well, so the
                    // filter columns match the unaliased table.
                    if (Manager.RestoreAll && DBConn.DB_Type == (int)DB_TYPE.SQL)
                        sQuery_BindTree = sQuery_BindTree.Replace("C.[", "[");
                    Manager.WriteLog("sQuery - " + sQuery_BindTree);
                }

                Manager.SubStatus = "Load Folders Start";
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(BuildQuery_ForBindTree) - " + exp.Message.ToString());
            }
        }
        #endregion

    }
}
