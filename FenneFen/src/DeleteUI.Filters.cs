/*
 * Prepares the delete screen's data access and shared state. It registers a COM library through
 * regsvr32, resets the static Manager flags and counters, and can warn before a full catalog scan.
 * It turns the search box, backup set, date and location pickers into SQL WHERE fragments for SQL
 * Server or Access, and assembles the query that fills the folder tree. get_Filters_Info returns
 * the combined clause and also stores each fragment in a Manager.Filters_* field;
 * BuildQuery_ForBindTree calls it and keeps the results in sQuery_Filters and sQuery_BindTree.
 * Most methods catch exceptions and log them through Manager.WriteLog instead of throwing, so a
 * failure shows up as an empty, null or default result.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Resources;
using System.Windows.Forms;

using Delimon.Win32.IO;
using Xceed.Zip;
using File = System.IO.File;
using Xceed.FileSystem;
using Environment = System.Environment;

using System.Security.Cryptography;
using System.Security.Principal;
using System.Diagnostics.Eventing.Reader;

namespace FenneFen
{
    public partial class DeleteUI : Form
    {
        /// <summary>
        /// Chooses the install folder and regsvr32 copy from Manager.Is64Bit. On 64-bit Windows the
        /// SysWOW64 copy is the 32-bit regsvr32, so the DLL in the x86 Program Files folder is
        /// registered in the 32-bit registry view. The outcome goes to the log with level 3 on
        /// success and level 0 on failure or error.
        /// </summary>
        private void Register_RBSysLibNet82()
        {
            try
            {
                string Rb_Ins_Dir = "";
                bool Isexists = false;
                string regsvr32ExePath = "";

                if (Manager.Is64Bit)
                {
                    Rb_Ins_Dir = @"C:\Program Files (x86)\RBS Server\";
                    regsvr32ExePath = Environment.GetEnvironmentVariable("windir") + @"\SysWOW64\regsvr32.exe";

                }
                else
                {
                    Rb_Ins_Dir = @"C:\Program Files\RBS Server\";
                    regsvr32ExePath = Environment.GetEnvironmentVariable("windir") + @"\System32\regsvr32.exe";

                }
                // Registration runs only when the chosen regsvr32 copy is present on disk;
                // otherwise the missing path is logged and nothing is launched.
                if (System.IO.File.Exists(regsvr32ExePath))
                    Isexists = true;

                if (Isexists)
                {
                    // The install folder ends with a backslash because RunRegSvr32 appends the
                    // file name directly to it.
                    if (this.RunRegSvr32("RBSysLibNet82.dll", Rb_Ins_Dir, regsvr32ExePath))
                    {
                        Manager.WriteLog("RBSysLibNet82.dll dll registered successfully.", 3);
                    }
                    else
                        Manager.WriteLog("RBSysLibNet82.dll dll registeration failed.", 0);
                }
                else
                    Manager.WriteLog("File not exists - " + regsvr32ExePath, 0);

            }
            catch (Exception ex)
            {

                Manager.WriteLog("Excp(Register_RBSysLibNet82) - " + ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Runs regsvr32 with the /s (silent) switch on the quoted full path sFilePath + sFileName,
        /// so sFilePath must end with a separator. The result only says whether the process could
        /// be started and its output read; the regsvr32 exit code is not examined.
        /// </summary>
        private bool RunRegSvr32(string sFileName, string sFilePath, string sRegSvr32ExePath)
        {
            try
            {
                string sArguments = "";
                // Quotes around the full path keep folder names with spaces, such as the Program
                // Files paths, as a single argument.
                sArguments = "/s \"" + sFilePath + sFileName + "\"";

                ProcessStartInfo p = new ProcessStartInfo(sRegSvr32ExePath, sArguments);
                p.CreateNoWindow = true;
                p.RedirectStandardOutput = true;
                p.UseShellExecute = false;

                if (!(Environment.OSVersion.Version.Major < 6))
                {
                    p.Verb = "runas";
                }


                Process x = Process.Start(p);
                // ReadToEnd blocks until regsvr32 closes its output stream, so the method does not
                // return until the process has effectively finished.
                string s = x.StandardOutput.ReadToEnd();
                return true;
            }
            catch (Exception ex)
            {
                // Any failure to start or read the process, such as a missing executable, is
                // logged and reported as false.
                Manager.WriteLog("Excp(RunRegSvr32) - " + ex.Message.ToString(), 0);
                return false;
            }

        }
        /// <summary>
        /// Puts Manager's static flags, counters, grid sizes and filter strings back to their
        /// starting values before a new operation. Code that reads these values afterwards sees
        /// zeros, false and empty filters until get_Filters_Info fills Filters_Filename,
        /// Filters_SetName and Filters_Date again. Filters_BkupLoc is not touched here;
        /// get_Filters_Info clears it itself.
        /// </summary>
        private void set_Defaults_To_Variables()
        {
            Manager.FRestart = false;
            Manager.RESTORE_COMPLETED = false;
            Manager.RESTORE_COMPLETED_WITH_ERRORS = false;
            Manager.LastBatch = false;
            Manager.DownloadDone = false;
            Manager.Counter_colRemoved = 0;

            Manager.Grid_BatchSize = 500000;
            Manager.Grid_PageSize = 1000;
            Manager.LoadingFiles = false;
            Manager.Adjust_Counters = false;
            Manager.LastBatch = false;
            Manager.CLIENT_PATH = "";
            Manager.Filters_Filename = "";
            Manager.Filters_Date = "";
            Manager.Filters_SetName = "";
            Manager.ForceRestart_Limit = 50000000;
            Manager.RES_Total_Files_Selected = 0;
            Manager.RES_Total_Bytes_Selected = 0;

            Manager.RES_Restore_Done_Count = 0;
            Manager.RES_Restore_Done_Bytes = 0;
            Manager.RES_Restore_Error_Count = 0;
            Manager.RES_Not_Restored_Bytes = 0;
            Manager.Counter_colRemoved = 0;
            Manager.RES_Coll_Removed_Bytes = 0;
        }
        /// <summary>
        /// When Manager.Show_Search_Prompt is set, puts the progress bar into an idle, disabled
        /// state and asks with a Yes/No dialog that has a checkbox. Yes moves the UI into the
        /// started state, with the elapsed stopwatch running, a marquee bar and SubStatus
        /// "BuildQuery Start"; No re-enables the controls. When the prompt is off, the same started
        /// state is entered directly, so the two copies of those steps need to be changed together.
        /// </summary>
        private void Show_Search_Warning()
        {
            try
            {
                if (Manager.Show_Search_Prompt)
                {
                    string sMessage = string.Empty;
                    sMessage = "Scanning and loading all files from the Endpoint Database will take too long. Instead, Search only for critical files and folders.\n\nSelect Yes to continue anyway. Select No to cancel.";

                    // The bar is reset and disabled and the status line cleared before the modal
                    // dialog, so no stale progress shows while the user decides.
                    tsProgressBar.Style = ProgressBarStyle.Continuous;
                    tsProgressBar.Minimum = 0;
                    tsProgressBar.Maximum = 100;
                    tsProgressBar.Value = 0;
                    tsProgressBar.Enabled = false;
                    AddStatus("");

                    MsgBoxCheck _ShowWarning = new MsgBoxCheck();
                    // The DialogResult is compared through its lowercased name, so only
                    // DialogResult.Yes gives "yes" and every other button takes the No path.
                    if (_ShowWarning.Show(DialogResult.OK, "Don't show this again", sMessage, "FenneFen", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information).ToString().ToLower() == "yes")
                    {
                        tsProgressBar.Enabled = true;
                        // Stopwatch.Start resumes a running or paused watch without resetting it,
                        // so elapsed time accumulates across calls unless it is reset elsewhere.
                        swElapsed.Start();
                        tsProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
                        tsProgressBar.Minimum = 0;
                        tsProgressBar.Maximum = 100;
                        tsProgressBar.Value = 5;
                        Manager.SubStatus = "BuildQuery Start";
                    }
                    else
                    {
                        EnableControls(true);
                    }
                    string sFileName = System.Windows.Forms.Application.StartupPath + "\\BackupSetUp.ini";
                    // Manager.drCheck decides whether the prompt is switched off for later runs.
                    // The in-memory flag changes either way, but BackupSetUp.ini in the startup
                    // folder is only written when that file already exists.
                    if (Manager.drCheck)
                    {
                        Manager.Show_Search_Prompt = false;
                        sFileName = System.Windows.Forms.Application.StartupPath + "\\BackupSetUp.ini";
                        if (Delimon.Win32.IO.File.Exists(sFileName))
                        {
                            IniFile _INIFile = new IniFile(sFileName);
                            _INIFile.IniWriteValue("Restore", "ShowSearchPrompt", "False");

                        }
                    }
                    else
                    {
                        Manager.Show_Search_Prompt = true;
                        sFileName = System.Windows.Forms.Application.StartupPath + "\\BackupSetUp.ini";
                        if (Delimon.Win32.IO.File.Exists(sFileName))
                        {
                            IniFile _INIFile = new IniFile(sFileName);
                            _INIFile.IniWriteValue("Login", "ShowSearchPrompt", "True");
                        }
                    }
                }
                else
                {
                    tsProgressBar.Enabled = true;
                    swElapsed.Start();
                    tsProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
                    tsProgressBar.Minimum = 0;
                    tsProgressBar.Maximum = 100;
                    tsProgressBar.Value = 5;
                    Manager.SubStatus = "BuildQuery Start";
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Show_Search_Warning) - " + ex.Message.ToString());
            }
        }
        /// <summary>
        /// Builds the WHERE clause from the UI. The search text becomes OR-joined LIKE tests; the
        /// backup set, date mode and location selector add further conditions; all parts are
        /// AND-joined in the order filename, set, date, location. Each part is also stored in
        /// Manager.Filters_*. An exception is logged and the clause built so far is returned, which
        /// is still empty if the throw happens before the joining step. An empty result means no
        /// filter.
        /// </summary>
        private string get_Filters_Info()
        {
            string sWhereClause = "";
            string sSetName = "";
            string sEndPoint = "";
            string sOrg = "";

            try
            {
                string sDatePart = "";

                string sStr, sTemp;
                string sColumn = "";


                string[] SearchString;

                sStr = txtSearchString.Text.Trim();

                // Splitting on ';' turns "*.doc;report" into two terms. Terms are not trimmed, so
                // "a; b" keeps the leading space in " b", and ";;" yields empty terms that the
                // next check skips.
                SearchString = sStr.Split(';');
                sStr = "";

                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)// MSAccess
                    sColumn = "[FileName]";
                else
                    sColumn = "[FileName]";

                for (int i = 0; i < SearchString.Length; i++)
                {
                    sTemp = SearchString[i];

                    // Empty terms and the match-everything patterns "*.*" and "*" add no
                    // condition, so text made only of such terms gives no filename filter.
                    if (sTemp == "" || sTemp == "*.*" || sTemp == "*")
                        continue;

                    // Asterisks are stripped and the rest is matched as a substring. For example
                    // "*.doc" becomes ([FileName] LIKE N'%.doc%') on SQL Server and ([FileName]
                    // LIKE '%.doc%') on Access; further terms are joined with " OR ".
                    if (sTemp.IndexOf('*') >= 0)
                    {
                        sTemp = sTemp.Replace("*", "");

                        if (!string.IsNullOrEmpty(sStr))
                            sStr = sStr + " OR ";



                        // Access gets a plain literal; SQL Server gets the N prefix so the pattern
                        // is a Unicode literal. Single quotes are doubled so a term like it's
                        // stays inside the literal as it''s.
                        if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                            sStr = sStr + "(" + sColumn + " LIKE '%" + sTemp.Replace("'", "''") + "%')";
                        else
                            sStr = sStr + "(" + sColumn + " LIKE N'%" + sTemp.Replace("'", "''") + "%')";

                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(sStr))
                            sStr = sStr + " OR ";

                        if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                            sStr = sStr + "(" + sColumn + " LIKE '%" + sTemp.Replace("'", "''") + "%')";
                        else
                            sStr = sStr + "(" + sColumn + " LIKE N'%" + sTemp.Replace("'", "''") + "%')";
                    }
                }

                // "All" means no backup-set filter (ID 0). Otherwise the bound SelectedValue is
                // converted to Int16; a value above 32767 or a non-numeric value throws into the
                // outer catch, which returns the still-empty clause.
                if (cmbBackupset.Text.Trim() == "All")
                    Manager.SetNameID = 0;
                else
                    Manager.SetNameID = Convert.ToInt16(cmbBackupset.SelectedValue);

                // Only a positive ID produces a condition, so 0 or a negative value leaves the set
                // filter out.
                if (Manager.SetNameID > 0)
                {
                    sSetName = " ([SetNameID] = " + Manager.SetNameID + ")";
                }

                string BeginDT, EndDT, InclDT;

                // Formatting with cEnglishCulture fixes the date text format whatever the user's
                // locale. BeginDT is 00:00:00 on the From day and EndDT is 23:59:59 on the To day.
                BeginDT = dtpFrom.Value.Date.ToString(cEnglishCulture);
                EndDT = dtpTo.Value.Date.AddHours(23).AddMinutes(59).AddSeconds(59).ToString(cEnglishCulture);
                // Upper bound for the single-day range in case 1 and for case 2: 23:59:59 on the
                // From day, so rows stamped at any time on that day still match.
                InclDT = dtpFrom.Value.Date.AddHours(23).AddMinutes(59).AddSeconds(59).ToString(cEnglishCulture);

                // SQL Server takes date literals in single quotes, while Access takes them between
                // # signs.
                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                {
                    BeginDT = "'" + BeginDT + "'";
                    EndDT = "'" + EndDT + "'";
                    InclDT = "'" + InclDT + "'";
                }
                else // MS Access
                {
                    BeginDT = "#" + BeginDT + "#";
                    EndDT = "#" + EndDT + "#";
                    InclDT = "#" + InclDT + "#";
                }

                // Case 4 is the only mode that reads dtpTo; cases 1 to 3 depend on dtpFrom alone.
                // Index 0 or any unlisted index adds no date condition.
                switch (cmbDate.SelectedIndex)
                {
                    case 1: // between
                        sOrg = " (([DateStamp] >= " + BeginDT + ")  AND ([DateStamp] <= " + InclDT + ")) ";
                        break;
                    case 2: // были до выбранного дня вкл
                        sOrg = " ([DateStamp] <= " + InclDT + ") ";
                        break;
                    case 3:  // были во или после выбранного дня
                        sOrg = " ([DateStamp] >=" + BeginDT + ") ";
                        break;
                    case 4: // были только в выбранный день
                        sOrg = " (([DateStamp] >=" + BeginDT + ") AND ([DateStamp] <= " + EndDT + "))";
                        break;
                    default:
                        sOrg = "";
                        break;

                }

                // SUBSTRING and MID both take a 1-based start and a length, so the location tests
                // below read the same character in either engine.
                sDatePart = "";
                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                    sDatePart = "SUBSTRING";
                else
                    sDatePart = "MID";


                try
                {

                    // The location columns are read as flag strings in which a character position
                    // holding '1' marks a location. For example, case 2 tests the third character
                    // of BackupLocation. Case 3 ORs two positions, so either one set is enough.
                    // Index 0 or an unlisted index leaves sEndPoint empty, which means no location
                    // filter.
                    switch (cmbDeleteLocation.SelectedIndex)
                    {
                        case 1: // Local Disk
                            sEndPoint = " (" + sDatePart + "([BackupLocation],2,1)='1') ";
                            break;
                        case 2: // Shared Disk
                            sEndPoint = " (" + sDatePart + "([BackupLocation],3,1)='1') ";
                            break;
                        case 3: // Local+Shared Disk
                            sEndPoint = " ((" + sDatePart + "([BackupLocation],1,1)='1') OR (" + sDatePart + "([BackupLocation],4,1)='1')) ";
                            break;
                        case 4: // Exchange Server

                            sEndPoint = " (" + sDatePart + "([CloudBackupLocation],1,1)='1') ";
                            break;
                        case 5: // Cloud Storage Disk

                            sEndPoint = " (" + sDatePart + "([CloudBackupLocation],2,1)='1') ";
                            break;
                        case 6: // Local+Cloud Storage

                            sEndPoint = " (" + sDatePart + "([CloudBackupLocation],4,1)='1') ";
                            break;
                    }
                }
                catch (Exception)
                {
                    sEndPoint = "";
                }

                // Each Manager.Filters_* field is cleared before it is possibly set, so a filter
                // the user has removed since the last call does not linger in Manager.
                Manager.Filters_Filename = "";
                if (!string.IsNullOrEmpty(sStr))
                {
                    Manager.Filters_Filename = sStr;
                    if (!string.IsNullOrEmpty(sWhereClause))
                        sWhereClause = sWhereClause + " AND " + sStr;
                    else
                        sWhereClause = sStr;
                }

                Manager.Filters_SetName = "";
                if (!string.IsNullOrEmpty(sSetName))
                {
                    Manager.Filters_SetName = sSetName;
                    if (!string.IsNullOrEmpty(sWhereClause))
                        sWhereClause = sWhereClause + " AND " + sSetName;
                    else
                        sWhereClause = sSetName;
                }


                Manager.Filters_Date = "";
                if (!string.IsNullOrEmpty(sOrg))
                {
                    Manager.Filters_Date = sOrg;
                    if (!string.IsNullOrEmpty(sWhereClause))
                        sWhereClause = sWhereClause + " AND " + sOrg;
                    else
                        sWhereClause = sOrg;
                }

                Manager.Filters_BkupLoc = "";
                if (!string.IsNullOrEmpty(sEndPoint))
                {
                    Manager.Filters_BkupLoc = sEndPoint;
                    if (!string.IsNullOrEmpty(sWhereClause))
                        sWhereClause = sWhereClause + " AND " + sEndPoint;
                    else
                        sWhereClause = sEndPoint;
                }

                // Under RestoreAll every '[' gets a table alias: FC. on Access and C. on SQL
                // Server. For example ([SetNameID] = 3) becomes (C.[SetNameID] = 3). The
                // Manager.Filters_* copies were saved before this step and stay unprefixed.
                if (Manager.RestoreAll)
                {
                    if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                        sWhereClause = sWhereClause.Replace("[", "FC.[");
                    else
                        sWhereClause = sWhereClause.Replace("[", "C.[");
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(get_Filters_Info) - " + ex.Message.ToString());
            }
            // The clause is logged even after a caught exception, so the log shows what was
            // actually returned.
            Manager.WriteLog("get_Filters_Info - " + sWhereClause);
            return sWhereClause;
        }
        /// <summary>
        /// Works like get_Filters_Info but adds no backup-set condition and uses the [Filename]
        /// column. Every bracketed name always gets the FCL. alias, whatever RestoreAll is. It
        /// overwrites Manager.Filters_Filename, Filters_Date and Filters_BkupLoc but leaves
        /// Filters_SetName as it was.
        /// </summary>
        private string get_Filters_Info_MDB()
        {
            string sWhereClause = "";
            string sEndPoint = "";
            string sOrg = "";

            try
            {
                string sDatePart = "";

                string sStr, sTemp;
                string sColumn = "";

                string[] SearchString;

                sStr = txtSearchString.Text.Trim();

                SearchString = sStr.Split(';');
                sStr = "";

                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)// MSAccess
                    sColumn = "[Filename]";
                else
                    sColumn = "[Filename]";

                // Same term rules as get_Filters_Info: empty, "*.*" and "*" are skipped, asterisks
                // are stripped, and each remaining term becomes an OR-joined substring LIKE with
                // single quotes doubled.
                for (int i = 0; i < SearchString.Length; i++)
                {
                    sTemp = SearchString[i];

                    if (sTemp == "" || sTemp == "*.*" || sTemp == "*")
                        continue;

                    if (sTemp.IndexOf('*') >= 0)
                    {
                        sTemp = sTemp.Replace("*", "");

                        if (!string.IsNullOrEmpty(sStr))
                            sStr = sStr + " OR ";


                        if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                            sStr = sStr + "(" + sColumn + " LIKE '%" + sTemp.Replace("'", "''") + "%')";
                        else
                            sStr = sStr + "(" + sColumn + " LIKE N'%" + sTemp.Replace("'", "''") + "%')";

                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(sStr))
                            sStr = sStr + " OR ";

                        if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                            sStr = sStr + "(" + sColumn + " LIKE '%" + sTemp.Replace("'", "''") + "%')";
                        else
                            sStr = sStr + "(" + sColumn + " LIKE N'%" + sTemp.Replace("'", "''") + "%')";
                    }
                }

                string sBegin, sEnd, sIncl;

                sBegin = dtpFrom.Value.Date.ToString(cEnglishCulture);
                sEnd = dtpTo.Value.Date.AddHours(23).AddMinutes(59).AddSeconds(59).ToString(cEnglishCulture);
                sIncl = dtpFrom.Value.Date.AddHours(23).AddMinutes(59).AddSeconds(59).ToString(cEnglishCulture);

                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                {
                    sBegin = "'" + sBegin + "'";
                    sEnd = "'" + sEnd + "'";
                    sIncl = "'" + sIncl + "'";
                }
                else // MS Access
                {
                    sBegin = "#" + sBegin + "#";
                    sEnd = "#" + sEnd + "#";
                    sIncl = "#" + sIncl + "#";
                }

                // Date modes match get_Filters_Info: case 4 spans the From day through the end of
                // the To day, and the other cases use only the From day.
                switch (cmbDate.SelectedIndex)
                {
                    case 1: // between
                        sOrg = " (([DateStamp] >= " + sBegin + ")  AND ([DateStamp] <= " + sIncl + ")) ";
                        break;
                    case 2: // были до выбранного дня вкл
                        sOrg = " ([DateStamp] <= " + sIncl + ") ";
                        break;
                    case 3:  // были во или после выбранного дня
                        sOrg = " ([DateStamp] >=" + sBegin + ") ";
                        break;
                    case 4: // были только в выбранный день
                        sOrg = " (([DateStamp] >=" + sBegin + ") AND ([DateStamp] <= " + sEnd + "))";
                        break;
                    default:
                        sOrg = "";
                        break;

                }

                sDatePart = "";
                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                    sDatePart = "SUBSTRING";
                else
                    sDatePart = "MID";



                try
                {

                    switch (cmbDeleteLocation.SelectedIndex)
                    {
                        case 1: // Local Disk
                            sEndPoint = " (" + sDatePart + "([BackupLocation],2,1)='1') ";
                            break;
                        case 2: // Shared Disk
                            sEndPoint = " (" + sDatePart + "([BackupLocation],3,1)='1') ";
                            break;
                        case 3: // Local+Shared Disk
                            sEndPoint = " ((" + sDatePart + "([BackupLocation],1,1)='1') OR (" + sDatePart + "([BackupLocation],4,1)='1')) ";
                            break;
                        case 4: // Exchange Server

                            sEndPoint = " (" + sDatePart + "([CloudBackupLocation],1,1)='1') ";
                            break;
                        case 5: // Cloud Storage Disk

                            sEndPoint = " (" + sDatePart + "([CloudBackupLocation],2,1)='1') ";
                            break;
                        case 6: // Local+Cloud Storage

                            sEndPoint = " (" + sDatePart + "([CloudBackupLocation],4,1)='1') ";
                            break;
                    }
                }
                catch (Exception)
                {
                    sEndPoint = "";
                }

                Manager.Filters_Filename = "";
                if (!string.IsNullOrEmpty(sStr))
                {
                    Manager.Filters_Filename = sStr;
                    if (!string.IsNullOrEmpty(sWhereClause))
                        sWhereClause = sWhereClause + " AND " + sStr;
                    else
                        sWhereClause = sStr;
                }

                Manager.Filters_Date = "";
                if (!string.IsNullOrEmpty(sOrg))
                {
                    Manager.Filters_Date = sOrg;
                    if (!string.IsNullOrEmpty(sWhereClause))
                        sWhereClause = sWhereClause + " AND " + sOrg;
                    else
                        sWhereClause = sOrg;
                }

                Manager.Filters_BkupLoc = "";
                if (!string.IsNullOrEmpty(sEndPoint))
                {
                    Manager.Filters_BkupLoc = sEndPoint;
                    if (!string.IsNullOrEmpty(sWhereClause))
                        sWhereClause = sWhereClause + " AND " + sEndPoint;
                    else
                        sWhereClause = sEndPoint;
                }



                // Prefixes every '[' in the final clause with FCL., so ([DateStamp] >= '...')
                // becomes (FCL.[DateStamp] >= '...'). The Manager.Filters_* values saved above
                // keep the unprefixed form.
                sWhereClause = sWhereClause.Replace("[", "FCL.[");
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(get_Filters_Info_MDB) - " + ex.Message.ToString());
            }
            Manager.WriteLog("get_Filters_Info_MDB - " + sWhereClause);
            return sWhereClause;
        }
        /// <summary>
        /// Sets FileIndex to 2 on catalog rows whose Plugin is exactly 'Full Image Backup' (the
        /// pattern has no wildcards) and whose BBCatID is 0 or NULL. BuildQuery_ForBindTree takes
        /// the first FileIndex characters of Filename as the folder name, so these rows then give a
        /// two-character folder. The count is logged only when set_Data returns more than zero.
        /// </summary>
        private void Update_FileIndex_BMR()
        {
            try
            {
                Manager.WriteLog("Calling Update_FileIndex_BMR()...");
                string giQuery = "UPDATE [Catalog] SET [FileIndex] = 2 WHERE ([Plugin] LIKE 'Full Image Backup') AND (([BBCatID] = 0) OR ([BBCatID] IS NULL))";
                int i = set_Data(giQuery);
                if (i > 0)
                    Manager.WriteLog("BMR FileIndex Updated : " + i);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Update_FileIndex_BMR) - " + ex.Message.ToString());
            }


        }
        /// <summary>
        /// Returns the distinct File values stored for one plugin. A null plugin name is treated as
        /// an empty string, and quotes are doubled. In resume mode only rows flagged for deletion
        /// are kept; Access accepts both 1 and -1 because it stores a true Yes/No value as -1. If
        /// building or running the query throws, the method returns null, so callers must check for
        /// it.
        /// </summary>
        private DataTable get_Filename_For_Plugin(string sPlugIn)
        {
            string giQuery = "";

            DataTable _pDT = null;
            try
            {



                giQuery = "SELECT DISTINCT([FILE]) FROM [CATALOG] WHERE PLUGIN = '" + (sPlugIn ?? "").Replace("'", "''") + "'";

                if (Filters.Resume_Delete)
                {
                    if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                        giQuery += " AND (([Delete] = 1) OR ([Delete] = -1))";
                    else
                        giQuery += " AND ([Delete] = 1)";
                }

                Manager.WriteLog("sQuery - " + giQuery);
                _pDT = get_Data(giQuery);

            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(get_Filename_For_Plugin) - " + ex.Message.ToString());
            }


            return _pDT;



        }

        /// add node if not exist
        private TreeNode AddNode(TreeNode node, string key)
        {

            // TreeNodeCollection's string indexer returns null when no child has the key, and key
            // lookup ignores case. So tn starts as the existing child or null, and the ordinal
            // Text comparisons below are the only case-sensitive checks.
            TreeNode tn = node.Nodes[key];
            try
            {
                if (node.Nodes.ContainsKey(key))
                {
                    // For mailbox sub-items other than "mailboxes", a child found only through the
                    // case-insensitive key is not reused when its Text differs in case. The method
                    // then checks the first non-null of node's next sibling, node's last child and
                    // node's previous sibling for an exact match. If that fails it adds a new
                    // child, so "Inbox" and "INBOX" can both exist.
                    if (bMailbox_SubItems == true && key.ToLower() != "mailboxes")
                    {
                        if (!string.Equals(node.Nodes[key].Text, key, StringComparison.Ordinal))
                        {
                            if (node.NextNode != null)
                            {
                                if (string.Equals(node.NextNode.Text, key, StringComparison.Ordinal))
                                    tn = node.NextNode;
                                else
                                    tn = node.Nodes.Add(key, key);
                            }
                            else if (node.LastNode != null)
                            {
                                if (string.Equals(node.LastNode.Text, key, StringComparison.Ordinal))
                                    tn = node.LastNode;
                                else
                                    tn = node.Nodes.Add(key, key);
                            }
                            else if (node.PrevNode != null)
                            {
                                if (string.Equals(node.PrevNode.Text, key, StringComparison.Ordinal))
                                    tn = node.PrevNode;
                                else
                                    tn = node.Nodes.Add(key, key);
                            }
                            else
                                tn = node.Nodes.Add(key, key);
                        }
                        else
                            tn = node.Nodes[key];
                    }
                    else
                        tn = node.Nodes[key];
                }
                else
                {
                    tn = node.Nodes.Add(key, key);



                }

            }
            catch (Exception)
            {
            }

            // A swallowed exception returns whatever tn held at that point, which may be null.
            return tn;
        }
        /// <summary>
        /// A null input returns null. Longer strings get only the first character upper-cased, for
        /// example "inbox" gives "Inbox". Strings of length 0 or 1 fall through to ToUpper, so "a"
        /// gives "A" and "" gives "".
        /// </summary>
        private string FirstLetterToUpper(string str)
        {
            try
            {
                if (str == null)
                    return null;

                if (str.Length > 1)
                    return char.ToUpper(str[0]) + str.Substring(1);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(FirstLetterToUpper) - " + ex.Message.ToString());
            }


            return str.ToUpper();
        }
        /// <summary>
        /// Passing "explorer" as the application name with a null ID list gives the tree control
        /// the Windows Explorer visual style.
        /// </summary>
        public static void SetTreeViewTheme(IntPtr treeHandle)
        {
            SetWindowTheme(treeHandle, "explorer", null);
        }


        #region "Database Functions"
        /// <summary>
        /// Runs maintenance on SQL Server only, because it opens a SqlConnection. It shrinks the
        /// RBBACKUP_log file, clears the buffer and plan caches, then switches to tempdb and
        /// shrinks TEMPDEV. DoEvents lets the status text repaint before the blocking call. If the
        /// command fails, the status line keeps its "Shrink" text because the clearing step is
        /// skipped.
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
                System.Windows.Forms.Application.DoEvents();

                // SHRINKFILE takes a target size in megabytes. The first shrink runs in the
                // connection's default database, so that logical file name must exist there; USE
                // TEMPDB affects only this connection, which is disposed afterwards.
                string sShrink = " DBCC SHRINKFILE (RBBACKUP_log, 1) ";
                sShrink += " DBCC DROPCLEANBUFFERS " +
                    " DBCC FREEPROCCACHE " +
                    " USE TEMPDB DBCC SHRINKFILE (TEMPDEV, 1) ";



                using (SqlConnection xConn = new SqlConnection(DBConn.Conn_String))
                {
                    SqlCommand xCmd = new SqlCommand(sShrink, xConn);
                    // A CommandTimeout of 0 means no timeout, so a long shrink is never cut off by
                    // the client.
                    xCmd.CommandTimeout = 0;
                    xConn.Open();
                    xCmd.ExecuteNonQuery();

                    xConn.Close();
                    xCmd = null;
                }

                AddStatus("");
                System.Windows.Forms.Application.DoEvents();
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Shrink_DB) - " + ex.Message.ToString());
            }



        }

        #region "Tree View Queries"

        /// <summary>
        /// Returns defaultValue when the key is missing. With a 1024-character buffer, longer
        /// values come back truncated to 1023 characters. Any exception gives an empty string.
        /// </summary>
        private static string GetIniFileString(string iniFile, string category, string key, string defaultValue)
        {
            try
            {
                // The buffer is filled by the native call, up to its first NUL.
                System.Text.StringBuilder returnString = new System.Text.StringBuilder(1024);
                GetPrivateProfileString(category, key, defaultValue, returnString, 1024, iniFile);
                return returnString.ToString();
            }
            catch (Exception)
            {
                return "";

            }

        }

        /// <summary>
        /// Builds sQuery_BindTree for the folder tree. In resume mode it selects only rows flagged
        /// for deletion and ignores the UI filters. Otherwise it starts from the backup-set choice,
        /// adds get_Filters_Info, excludes rows with a nonzero BBCatID or LPATHID, and sorts on SQL
        /// Server. Backup sets named hyper-v or vmware (any case) list whole File values instead of
        /// Filename prefixes of FileIndex characters.
        /// </summary>
        public void BuildQuery_ForBindTree()
        {
            string sTop = "";

            try
            {

                Manager.WriteLog("Calling BuildQuery_ForBindTree() => " + cmbBackupset.Text);

                Manager.SubStatus = "BuildQuery Started";
                SetTreeViewTheme(tvwSelection.Handle);

                if (Filters.Resume_Delete)
                {
                    // Access's Yes/No column stores true as -1, so the Access query tests -1 and
                    // the SQL Server query tests 1.
                    if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                        sQuery_BindTree = "SELECT DISTINCT(Mid([Filename], 1, [FileIndex])) as FolderName, [PlugIn] AS IsPlugIn  FROM [Catalog] WHERE [Delete]= -1 AND (BBCatID = 0 OR BBCatID IS NULL) AND (LPATHID = 0 OR LPATHID IS NULL) ";
                    else if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                        sQuery_BindTree = "SELECT DISTINCT(SubString([Filename], 1, [FileIndex])) as FolderName, [PlugIn] AS IsPlugIn  FROM [Catalog] WHERE [Delete]= 1 AND (BBCatID = 0 OR BBCatID IS NULL) AND (LPATHID = 0 OR LPATHID IS NULL)  ORDER BY FolderName ";

                    // For hyper-v or vmware sets this replaces the query just built, so those rows
                    // are listed by File with only the delete flag as a condition.
                    if (cmbBackupset.Text.Trim().ToLower() == "hyper-v" || cmbBackupset.Text.Trim().ToLower() == "vmware")
                    {
                        if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                        {
                            sQuery_BindTree = "SELECT DISTINCT([File]) as FolderName, [PlugIn] AS IsPlugIn  FROM [Catalog]  WHERE ([Delete] = -1 or [Delete] = 1) ";
                        }
                        else
                        {
                            sQuery_BindTree = "SELECT DISTINCT([File]) as FolderName, [PlugIn] AS IsPlugIn  FROM [Catalog]  WHERE ([Delete] = 1) ";
                        }

                    }

                    Manager.WriteLog("Query(Resume) => " + sQuery_BindTree);

                    Manager.SubStatus = "Load Folders Start";

                }
                else
                {

                    // Outside resume mode the hyper-v/vmware query already carries a WHERE on
                    // Status, which decides below whether filters are joined with WHERE or with
                    // AND.
                    if (cmbBackupset.Text.Trim().ToLower() == "hyper-v" || cmbBackupset.Text.Trim().ToLower() == "vmware")
                        sQuery_BindTree = "SELECT DISTINCT([File]) as FolderName, [PlugIn] AS IsPlugIn  FROM [Catalog] WHERE [Status] = 2";
                    else
                    {
                        if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                            sQuery_BindTree = "SELECT " + sTop + " DISTINCT(Mid([Filename], 1, [FileIndex])) as FolderName, [PlugIn] AS IsPlugIn  FROM [Catalog] ";

                        else if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                            sQuery_BindTree = "SELECT " + sTop + " DISTINCT(SubString([Filename], 1, [FileIndex])) as FolderName, [PlugIn] AS IsPlugIn  FROM [Catalog] ";
                    }

                    // The filter text is kept in sQuery_Filters so code outside this method can
                    // reuse the clause that shaped the tree.
                    sQuery_Filters = get_Filters_Info();

                    Manager.WriteLog("sQuery_Filters - " + sQuery_Filters);

                    if (!string.IsNullOrEmpty(sQuery_Filters))
                    {
                        // For example, with filter ([FileName] LIKE N'%.doc%') on SQL Server the
                        // query ends WHERE ([FileName] LIKE N'%.doc%') AND (BBCatID = 0 OR BBCatID
                        // IS NULL) AND (LPATHID = 0 OR LPATHID IS NULL) ORDER BY FolderName.
                        if (!sQuery_BindTree.Contains("WHERE"))
                            sQuery_BindTree = sQuery_BindTree + " WHERE " + sQuery_Filters + " AND (BBCatID = 0 OR BBCatID IS NULL) AND (LPATHID = 0 OR LPATHID IS NULL) ";
                        else
                            sQuery_BindTree = sQuery_BindTree + " AND " + sQuery_Filters + " AND (BBCatID = 0 OR BBCatID IS NULL) AND (LPATHID = 0 OR LPATHID IS NULL) ";
                    }
                    else
                    {
                        if (!sQuery_BindTree.Contains("WHERE"))
                            sQuery_BindTree = sQuery_BindTree + " WHERE (BBCatID = 0 OR BBCatID IS NULL) AND (LPATHID = 0 OR LPATHID IS NULL) ";
                        else
                            sQuery_BindTree = sQuery_BindTree + " AND (BBCatID = 0 OR BBCatID IS NULL) AND (LPATHID = 0 OR LPATHID IS NULL) ";
                    }

                    // Only SQL Server gets ORDER BY, so on Access the folder rows come back in
                    // whatever order the engine returns them.
                    if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                        sQuery_BindTree = sQuery_BindTree + " ORDER BY FolderName";

                    // Removes the FC. prefixes that get_Filters_Info adds on Access under
                    // RestoreAll, because this query reads [Catalog] without that alias.
                    sQuery_BindTree = sQuery_BindTree.Replace("FC.", "");

                    Manager.WriteLog("sQuery - " + sQuery_BindTree);



                }


                // This is skipped when an exception is caught, so after a failure SubStatus still
                // reads "BuildQuery Started".
                Manager.SubStatus = "Load Folders Start";

            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(BuildQuery_ForBindTree) - " + ex.Message.ToString());
            }
        }
        #endregion
        #endregion

    }
}
