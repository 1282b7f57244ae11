/*
 * Decides, when the form starts, whether to resume an interrupted restore or discard it, and then
 * loads or clears the saved resume state. show_Resume_Prompt reads restore settings from
 * BackupSetUp.ini and asks the user unless FORCE_RESUME is set. On resume it reloads filters with
 * get_Resume_Info and progress with get_Restored_Info. On discard it drops the SQL databases named
 * in RTemp rows, empties RTemp, deletes the resume ini and hands off to Reset_Marked_Files. The
 * methods share state only through the static Filters, Counters and Manager members, chiefly
 * Files_Selected, Bytes_Selected and Manager.lstRTemp. set_Resume_Info writes the same ini keys
 * that get_Resume_Info reads back.
 */
using System;
using System.Threading;
using System.IO;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Windows.Forms;

using Delimon.Win32.IO;
using VelreVel;


namespace GarleVik
{
    public partial class RestoreUI : System.Windows.Forms.Form
    {
        /// <summary>
        /// Either resumes or discards a pending restore, depending on FORCE_RESUME and the user's
        /// answer. Worker methods run on thMain unless Manager.RUN_Via_SourceCode is set, in which
        /// case they run inline on the UI thread. Any exception is logged by the outer catch and
        /// the method simply returns, so callers get no failure signal.
        /// </summary>
        private void show_Resume_Prompt()
        {
            try
            {
                Manager.WriteLog("Calling show_Resume_Prompt()...");
                Manager.WriteLog("Force Resume : " + Filters.FORCE_RESUME.ToString(), 3);
                Manager.WriteLog("BkupSetUp_INI_Path : " + Manager.BkupSetUp_INI_Path, 3);

                // Both flags start false so that they stay off for non-SQL databases. For SQL they
                // are switched on only by the ini values read below.
                Filters.USE_MULTICORE = false;
                Filters.USE_TEMP_DB = false;

                if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                {
                    // Any non-empty value other than "false" (case-insensitive, trimmed) turns the
                    // temp database on, and a missing key defaults to "True". An empty string
                    // leaves the flag at the false set above.
                    string sLine = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "UseTempDB", "True");
                    if (!String.IsNullOrEmpty(sLine))
                    {
                        if (sLine.Trim().ToLower() == "false")
                            Filters.USE_TEMP_DB = false;
                        else
                            Filters.USE_TEMP_DB = true;
                    }

                    // Multicore is only considered when the temp database is in use. Unlike
                    // UseTempDB, only the exact text "true" enables it, so a value such as "yes"
                    // leaves it off.
                    if (Filters.USE_TEMP_DB)
                    {

                        sLine = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "UseMultiCore", "True");
                        if (!String.IsNullOrEmpty(sLine))
                        {
                            if (sLine.Trim().ToLower() == "true")
                                Filters.USE_MULTICORE = true;
                            else
                                Filters.USE_MULTICORE = false;
                        }
                    }
                }

                // Counts are rebuilt only when nothing is known yet. get_Restored_Info reads them
                // from the resume ini and the catalog, and get_Marked_Count is the fallback.
                // Failures are swallowed so the prompt still appears.
                try
                {
                    if (Counters.Files_Selected == 0)
                    {
                        // get_Restored_Info also re-reads UseTempDB from BackupSetUp.ini in the
                        // startup folder with a default of "False". It can therefore overwrite the
                        // USE_TEMP_DB value chosen above.
                        get_Restored_Info();
                        if (Counters.Files_Selected == 0)
                            get_Marked_Count();
                    }
                }
                catch
                { }

                Manager.WriteLog("FORCE_RESUME - " + Filters.FORCE_RESUME.ToString());
				                
				
               // With FORCE_RESUME set, the prompt and the redirect question are skipped and the
               // saved restore is resumed directly in the else branch at the end.
               if (!Filters.FORCE_RESUME)
                {
                    // bLoadCustom selects text from the language file, with the English text
                    // passed as the fallback. Otherwise the English strings are used directly.
                    if (bLoadCustom)
                    {
                        sMsg1 = getcultureText(langfile, "GarleVik", "Msg1", "You have some files marked for Restore, Do you want to load those files?");
                        sMsg2 = getcultureText(langfile, "GarleVik", "Msg2", "Resume Restore");
                    }
                    else
                    {
                        sMsg1 = "You have some files marked for Restore, Do you want to load those files?";
                        sMsg2 = "Resume Restore";
                    }

                    // The bar is reset and disabled while the modal question is open. Either
                    // answer then switches it to marquee as a busy indicator.
                    tsProgressBar.Style = ProgressBarStyle.Continuous;
                    tsProgressBar.Minimum = 0;
                    tsProgressBar.Maximum = 100;
                    tsProgressBar.Value = 0;
                    tsProgressBar.Enabled = false;


                    if (MessageBox.Show(sMsg1, sMsg2, MessageBoxButtons.YesNo) == DialogResult.Yes)
                    {

                        // Marks the session as a resumed restore for other parts of the program.
                        // It is set before any resume data is loaded.
                        Manager.IsDataResumeRestore = true;

                        tsProgressBar.Enabled = true;
                        swElapsed.Start();
                        tsProgressBar.Style = ProgressBarStyle.Marquee;
                        tsProgressBar.Minimum = 0;
                        tsProgressBar.Maximum = 100;
                        tsProgressBar.Value = 5;
                        // DoEvents lets the form repaint the marquee bar before the blocking work
                        // below.
                        Application.DoEvents();



                        // Add_Dynamic_Views is called only for Access databases. It runs before
                        // the catalog queries in get_Restored_Info.
                        if (DBConn.DB_Type == (int)DB_TYPE.Access)
                            Add_Dynamic_Views();

                        // Loads the saved filters, locations and counters from the resume ini into
                        // Filters and Counters. Everything below that tests Restore_Location or
                        // the counters depends on this call.
                        get_Resume_Info();

                        // A disk or server restore overrides the BackupLoc value just loaded from
                        // the ini, forcing the "have a disk" location and taking its folder from
                        // RKey.
                        if (Filters.RTYPE_DISK || Filters.RTYPE_SERVER)
                        {
                            Filters.Backup_Location = (int)BACKUP_LOCATION.HAVE_A_DISK;
                            Filters.HaveDisk_Location = RKey.HaveDisk_Folder;

                            // When SERVER_TEMP_PATH is blank, the temp and patch paths keep their
                            // current values. When it names a missing folder, they fall back to
                            // fixed C:\Temp paths. For example, "D:\Work" gives "D:\Work\RBackup"
                            // and "D:\Work\RBackup\BitBackup".
                            if (!String.IsNullOrWhiteSpace(Filters.SERVER_TEMP_PATH))
                            {
                                if (System.IO.Directory.Exists(Filters.SERVER_TEMP_PATH))
                                {
                                    Preferences.TempPath = AppendBS(Filters.SERVER_TEMP_PATH) + @"RBackup";

                                    Preferences.PatchRefPath = AppendBS(Filters.SERVER_TEMP_PATH) + @"RBackup\BitBackup";
                                    Preferences.FIBPatchRefPath = Preferences.PatchRefPath;
                                }
                                else
                                {
                                    Preferences.TempPath = @"C:\Temp\RBackup";
                                    Preferences.PatchRefPath = @"C:\Temp\RBackup\BitBackup";
                                    Preferences.FIBPatchRefPath = Preferences.PatchRefPath;
                                }
                            }
                        }

                        Manager.WriteLog("USE_MULTICORE(RES) : " + Filters.USE_MULTICORE.ToString(), 3);
                        Manager.WriteLog("Restore_Location(RES) : " + Filters.Restore_Location, 3);

                        // Single-core resume refreshes the done counts from the catalog.
                        // bExecutingResumeQUery stays true until get_Restored_Info finishes its
                        // single-core branch and clears it.
                        if (!Filters.USE_MULTICORE)
                        {
                            bExecutingResumeQUery = true;

                            // On the thread path, execution continues straight to the redirect
                            // question below while the counts are still being computed.
                            if (!Manager.RUN_Via_SourceCode)
                            {
                                thMain = new System.Threading.Thread(() => this.get_Restored_Info());
                                thMain.Priority = ThreadPriority.Normal;
                                thMain.Start();
                            }
                            else
                                get_Restored_Info();
                        }
                        else
                        {
                            Manager.WriteLog("Resume-2 : " + Counters.Files_Selected.ToString(), 3);

                            // For Access, when no total was restored from the ini, the totals
                            // captured by get_Restored_Info from the catalog query (the FromDB
                            // counters) are used instead.
                            if (DBConn.DB_Type == (int)DB_TYPE.Access)
                            {
                                if (Counters.Files_Selected == 0)
                                {
                                    Counters.Files_Selected = Counters.Files_Selected_FromDB;
                                    Counters.Bytes_Selected = Counters.Bytes_Selected_FromDB;
                                }
                            }
                            // Multicore hands the whole restore to a new RestoreProgress form and
                            // returns at once. The redirect question and bShowProgress below are
                            // skipped on this path.
                            this.Hide();
                            RestoreProgress rp = new RestoreProgress();

                            rp.Show();
                            return;

                        }

                        // An empty Restore_Location means files go back to their original paths,
                        // so the user is offered a redirect.
                        if (String.IsNullOrEmpty(Filters.Restore_Location))
                        {
                            string rsMsg;
                            string rsCaption;

                            if (bLoadCustom)
                            {
                                rsMsg = getcultureText(langfile, "GarleVik", "Msg11", "Warning, your program is set to restore files to their original location.") + "\n" + getcultureText(langfile, "GarleVik", "Msg12", "Do you wish to redirect the restore to another location?");
                                rsCaption = getcultureText(langfile, "GarleVik", "Msg13", "Redirect Restore");
                            }
                            else
                            {
                                rsMsg = "Warning, your program is set to restore files to their original location.\nDo you wish to redirect the restore to another location?";
                                rsCaption = "Redirect Restore";
                            }

                            DialogResult dr = MessageBox.Show(rsMsg, rsCaption, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                            if (DialogResult.Yes == dr)
                            {
                                // Only a confirmed folder choice changes the target. Cancelling
                                // the folder dialog leaves Restore_Location empty, so the restore
                                // still goes to the original location.
                                if (DialogResult.OK == fldrChangeLocation.ShowDialog())
                                {
                                    Filters.Restore_Location = fldrChangeLocation.SelectedPath;
                                    Filters.Original_Location = false;
                                }
                            }
                            else if (DialogResult.No == dr)
                            {
                                Manager.WriteLog("Restoring files to original location");
                            }
                        }

                        // Tells the rest of the form that a resume is under way and progress
                        // should be shown.
                        bShowProgress = true;
                    }
                    else
                    {
                        // The user declined to resume, so the saved marks and temp data are
                        // cleared below before marked files are reset.
                        if (bLoadCustom)
                            AddStatus(getcultureText(langfile, "GarleVik", "statusMSG1", "Reset Marked Files") + "...");
                        else
                            AddStatus("Reset Marked Files...");

                        if (Delimon.Win32.IO.File.Exists(Filters.ResumeRestore_INI))
                        {
                        }

                        // The bar is switched to marquee again here because the reset can take
                        // time.
                        tsProgressBar.Enabled = true;
                        swElapsed.Start();
                        tsProgressBar.Style = ProgressBarStyle.Marquee;
                        tsProgressBar.Minimum = 0;
                        tsProgressBar.Maximum = 100;
                        tsProgressBar.Value = 5;
                        Application.DoEvents();

                        // Temp databases exist only in SQL multicore mode. Their names are first
                        // loaded into Manager.lstRTemp by get_RTemp_Info.
                        if (DBConn.DB_Type == (int)DB_TYPE.SQL && Filters.USE_MULTICORE)
                        {
                            string sQueryReset = "";
                            int iRet = 0;
                            // get_RTemp_Info replaces Manager.lstRTemp only when it reads at least
                            // one row. If the table is empty, any list already held is used by the
                            // loop below.
                            get_RTemp_Info();

                            if (Manager.lstRTemp != null)
                            {
                                if (Manager.lstRTemp.Count > 0)
                                {
                                    foreach (RTemp rtp in Manager.lstRTemp)
                                    {
                                        try
                                        {
                                            string sDBName = rtp.DBName ?? "";
                                            // The name is used twice and escaped in two ways.
                                            // Single quotes are doubled inside the string literal,
                                            // and closing brackets are doubled inside the
                                            // bracketed identifier. For example, "a'b]" becomes
                                            // 'a''b' and [a'b]]].
                                            sQueryReset = "IF EXISTS(SELECT * FROM SYS.DATABASES  WHERE [NAME] = '" + sDBName.Replace("'", "''") + "') DROP DATABASE [" + sDBName.Replace("]", "]]") + "]";
                                            iRet = set_Data(sQueryReset);
                                        }
                                        catch (Exception exReset)
                                        {
                                            // A failed drop is logged and the loop moves on to the
                                            // next database, so one failure does not stop the
                                            // rest.
                                            Manager.WriteLog("Excp(show_Resume_Prompt) - " + exReset.Message.ToString());
                                        }
                                    }
                                }
                            }

                            // After the per-row databases, the F_RBBACKUP database is dropped.
                            // Then every row of RTemp in RBBACKUP is deleted, so a later
                            // get_RTemp_Info finds nothing.
                            sQueryReset = "IF EXISTS(SELECT * FROM SYS.DATABASES WHERE [NAME] = 'F_RBBACKUP ') DROP DATABASE F_RBBACKUP";
                            iRet = set_Data(sQueryReset);

                            sQueryReset = "DELETE FROM [RBBACKUP].dbo.[RTemp];";
                            iRet = set_Data(sQueryReset);


                        }

                        // Removes the resume ini copies under the Windows drive's Temp folder and
                        // the startup folder, so the next start does not offer a resume.
                        delete_ResumeRestoreINI();

                        // Reset_Marked_Files runs last, after the resume state above has been
                        // cleared.
                        if (!Manager.RUN_Via_SourceCode)
                        {
                            thMain = new System.Threading.Thread(() => this.Reset_Marked_Files());
                            thMain.Start();
                        }
                        else
                            Reset_Marked_Files();
                    }
                }
                else
                {
                    // Do not reset marked files
                    try
                    {
                        // Writes ForceResume back as "False" in the resume ini before resuming, so
                        // the forced state is recorded as consumed.
                        IniFile objIniFile = new IniFile(Filters.ResumeRestore_INI);
                        objIniFile.IniWriteValue(Filters.ResumeRestore_Section_Name, "ForceResume", "False");

                        // Same loading sequence as a confirmed resume, but without the disk or
                        // server path overrides, the Access views or the redirect question.
                        get_Resume_Info();
                        bExecutingResumeQUery = true;
                        bShowProgress = true;


                        if (!Manager.RUN_Via_SourceCode)
                        {

                            thMain = new System.Threading.Thread(() => this.get_Restored_Info());
                            thMain.Priority = ThreadPriority.Normal;
                            thMain.Start();
                        }
                        else
                            get_Restored_Info();
                    }
                    catch (Exception ex_ini)
                    {
                        Manager.WriteLog("Excp(show_Resume_Prompt) - " + ex_ini.Message.ToString());
                    }
                }
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(show_Resume_Prompt) - " + exp.Message.ToString());
            }
        }

        /// <summary>
        /// Deletes ResumeRestore.ini from two fixed places, each in its own try, so a failure on
        /// the first does not stop the second. Filters.ResumeRestore_INI is removed here only if it
        /// points at one of these two paths.
        /// </summary>
        private void delete_ResumeRestoreINI()
        {
            Manager.WriteLog("CALLING delete_ResumeRestoreINI()..");

            try
            {
                // Takes the drive letter and colon of the Windows folder. For example, windir
                // "C:\Windows" gives "C:", and the path built becomes "C:\Temp\ResumeRestore.ini".
                string sBackupDrive = Environment.GetEnvironmentVariable("windir").Substring(0, 2);
                string TempDIR = Manager.AppendBS(sBackupDrive) + @"Temp\ResumeRestore.ini";

                if (Delimon.Win32.IO.File.Exists(TempDIR))
                {
                    Manager.WriteLog("DELETING - " + TempDIR);
                    Delimon.Win32.IO.File.Delete(TempDIR);
                }
            }
            catch (Exception exDel)
            {
                Manager.WriteLog("Excp(delete_ResumeRestoreINI) - " + exDel.Message.ToString());
            }

            try
            {
                string PatchFile = AppendBS(Application.StartupPath) + @"ResumeRestore.ini";
                if (Delimon.Win32.IO.File.Exists(PatchFile))
                {
                    Manager.WriteLog("DELETING - " + PatchFile);
                    Delimon.Win32.IO.File.Delete(PatchFile);
                }
            }
            catch (Exception exPDel)
            {
                Manager.WriteLog("Excp(delete_ResumeRestoreINI) - " + exPDel.Message.ToString());
            }
        }

        /// <summary>
        /// Reads the saved restore filters and counters from Filters.ResumeRestore_INI into Filters
        /// and Counters, then logs them. Nothing happens when the path is empty or the file is
        /// absent. Keys are read in order, and an exception on any key stops the method, leaving
        /// later fields unchanged.
        /// </summary>
        private void get_Resume_Info()
        {
            try
            {
                Manager.WriteLog("Calling get_Resume_Info()...");

                if (!String.IsNullOrEmpty(Filters.ResumeRestore_INI))
                {
                    string sIniFile = AppendBS(Application.StartupPath) + Filters.ResumeRestore_INI;    // Resume_ini Variable stores the Path already!
                    sIniFile = Filters.ResumeRestore_INI;

                    if (Delimon.Win32.IO.File.Exists(sIniFile))
                    {
                        // Convert.ToBoolean accepts only "True" or "False" in any case. Those are
                        // the values written by set_Resume_Info through bool.ToString().
                        Filters.Restore_All = Convert.ToBoolean(GetIniFileString(sIniFile, Filters.ResumeRestore_Section_Name, "RestoreAll", "False"));
                        Filters.SearchString = GetIniFileString(sIniFile, Filters.ResumeRestore_Section_Name, "SearchString", "");
                        Filters.Backup_SetName = GetIniFileString(sIniFile, Filters.ResumeRestore_Section_Name, "SetName", "All");
                        string sValue = GetIniFileString(sIniFile, Filters.ResumeRestore_Section_Name, "BackupLoc", "All");

                        // The stored value must parse as an integer, since set_Resume_Info writes
                        // Backup_Location.ToString(). Any exception here goes to the catch below.
                        Filters.Backup_Location = Convert.ToInt32(sValue);
                        Filters.HaveDisk_Location = GetIniFileString(sIniFile, Filters.ResumeRestore_Section_Name, "HaveDiskLoc", "");
                        Filters.Restore_Location = GetIniFileString(sIniFile, Filters.ResumeRestore_Section_Name, "RestoreLoc", "");


                        // Date Search - 0 - None; 1 - 24 hours; 2- 3 Days; 3 - 1 Week; 4 - Custom Range
                        sValue = GetIniFileString(sIniFile, Filters.ResumeRestore_Section_Name, "DateSearch", "0");
                        Filters.Date_Search = Convert.ToInt32(sValue);

                        if (Filters.Date_Search != (int)DATE_SEARCH.DISABLED)
                        {
                            // DateFrom is read only when a date filter is active, and DateTo only
                            // for a custom range. This mirrors the conditional writes in
                            // set_Resume_Info. Dates are parsed with the current culture, the same
                            // culture DateTime.ToString() used to write them.
                            Filters.Date_From = Convert.ToDateTime(GetIniFileString(sIniFile, Filters.ResumeRestore_Section_Name, "DateFrom", System.DateTime.Now.ToString()));

                            if (Filters.Date_Search == (int)DATE_SEARCH.RANGE)  // Custom Range
                                Filters.Date_To = Convert.ToDateTime(GetIniFileString(sIniFile, Filters.ResumeRestore_Section_Name, "DateTo", System.DateTime.Now.ToString()));
                        }

                        Filters.Most_Recent_Version = Convert.ToBoolean(GetIniFileString(sIniFile, Filters.ResumeRestore_Section_Name, "OMRV", "False"));

                        // Totals come from the FilesSelected and BytesSelected keys written by
                        // set_Resume_Info.
                        Counters.Files_Selected = Convert.ToInt32(GetIniFileString(sIniFile, Filters.ResumeRestore_Section_Name, "FilesSelected", "0"));
                        Counters.Bytes_Selected = Convert.ToDouble(GetIniFileString(sIniFile, Filters.ResumeRestore_Section_Name, "BytesSelected", "0"));
                        Counters.RES_Restore_Done_Count= Convert.ToInt32(GetIniFileString(sIniFile, Filters.ResumeRestore_Section_Name, "FilesSelected", "0"));
                        Counters.RES_Bytes_Restored = Convert.ToDouble(GetIniFileString(sIniFile, Filters.ResumeRestore_Section_Name, "BytesSelected", "0"));
                        // A missing ElapsedTime key yields "0", which TimeSpan.Parse reads as a
                        // zero duration.
                        Counters.RES_ElapsedTime = TimeSpan.Parse(GetIniFileString(sIniFile, Filters.ResumeRestore_Section_Name, "ElapsedTime", "0"));


                        Manager.WriteLog("ResumeRestore.ini Info");
                        Manager.WriteLog("---------------------------------------------------");
                        Manager.WriteLog("Restore_All       - " + Filters.Restore_All.ToString());
                        Manager.WriteLog("SearchString      - " + Filters.SearchString);
                        Manager.WriteLog("Backup_SetName    - " + Filters.Backup_SetName);
                        Manager.WriteLog("Backup_Location   - " + Filters.Backup_Location);
                        Manager.WriteLog("Restore_Location  - " + Filters.Restore_Location);
                        Manager.WriteLog("HaveDisk_Location - " + Filters.HaveDisk_Location);

                        Manager.WriteLog("Files_Selected    - " + Counters.Files_Selected);
                        Manager.WriteLog("Bytes_Selected    - " + Counters.Bytes_Selected);

                        Manager.WriteLog("Most_Recent_Version- " + Filters.Most_Recent_Version.ToString());
                        Manager.WriteLog("Date_Search       - " + Filters.Date_Search);
                        Manager.WriteLog("Date_From         - " + Filters.Date_From);
                        Manager.WriteLog("Date_To           - " + Filters.Date_To);

                        Manager.WriteLog("RES_ElapsedTime   - " + Counters.RES_ElapsedTime);
                        Manager.WriteLog("---------------------------------------------------");
                    }
                }
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(get_Resume_Info) - " + exp.Message.ToString());
            }
        }

        /// <summary>
        /// Saves the current filters and selection totals to the resume ini for get_Resume_Info to
        /// read back. Errors are logged and not rethrown.
        /// </summary>
        private void set_Resume_Info()
        {
            try
            {
                Manager.WriteLog("Calling set_Resume_Info()...");
                // The old file is deleted first because SearchString, HaveDiskLoc, DateFrom and
                // DateTo are written only conditionally. Without the delete, stale values from an
                // earlier run would stay and be read back.
                if (Delimon.Win32.IO.File.Exists(Filters.ResumeRestore_INI))
                {
                    Manager.WriteLog("DELETING - " + Filters.ResumeRestore_INI);
                    Delimon.Win32.IO.File.Delete(Filters.ResumeRestore_INI);
                }

                // Key names below must match those read in get_Resume_Info. RestoreLogName is
                // written here but not read in get_Resume_Info.
                IniFile objIniFile = new IniFile(Filters.ResumeRestore_INI);
                objIniFile.IniWriteValue(Filters.ResumeRestore_Section_Name, "RestoreAll", Filters.Restore_All.ToString());

                if (!string.IsNullOrEmpty(Filters.SearchString))
                    objIniFile.IniWriteValue(Filters.ResumeRestore_Section_Name, "SearchString", Filters.SearchString);

                objIniFile.IniWriteValue(Filters.ResumeRestore_Section_Name, "SetName", Filters.Backup_SetName);

                objIniFile.IniWriteValue(Filters.ResumeRestore_Section_Name, "BackupLoc", Filters.Backup_Location.ToString());

                if (!string.IsNullOrEmpty(Filters.HaveDisk_Location))
                    objIniFile.IniWriteValue(Filters.ResumeRestore_Section_Name, "HaveDiskLoc", Filters.HaveDisk_Location);

                objIniFile.IniWriteValue(Filters.ResumeRestore_Section_Name, "RestoreLoc", Filters.Restore_Location);


                // Date Search - 0 - None; 1 - 24 hours; 2- 3 Days; 3 - 1 Week; 4 - Custom Range
                objIniFile.IniWriteValue(Filters.ResumeRestore_Section_Name, "DateSearch", Filters.Date_Search.ToString());

                if (Filters.Date_Search != (int)DATE_SEARCH.DISABLED)
                {
                    // Dates are stored with DateTime.ToString() in the current culture.
                    // get_Resume_Info parses them with Convert.ToDateTime in the same culture.
                    objIniFile.IniWriteValue(Filters.ResumeRestore_Section_Name, "DateFrom", Filters.Date_From.ToString());

                    if (Filters.Date_Search == (int)DATE_SEARCH.RANGE)  // Custom Range
                        objIniFile.IniWriteValue(Filters.ResumeRestore_Section_Name, "DateTo", Filters.Date_To.ToString());
                }

                objIniFile.IniWriteValue(Filters.ResumeRestore_Section_Name, "OMRV", Filters.Most_Recent_Version.ToString());

                // Only the totals are saved here. ElapsedTime and ForceResume, which the other
                // methods read, are not written by this method.
                objIniFile.IniWriteValue(Filters.ResumeRestore_Section_Name, "FilesSelected", Counters.Files_Selected.ToString());
                objIniFile.IniWriteValue(Filters.ResumeRestore_Section_Name, "BytesSelected", Counters.Bytes_Selected.ToString());
                objIniFile.IniWriteValue(Filters.ResumeRestore_Section_Name, "RestoreLogName", Manager.LogFile);
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(set_Resume_Info) - " + exp.Message.ToString());
            }
        }

        /// <summary>
        /// Loads every row of RBBACKUP.dbo.RTEMP into a new list and publishes it to
        /// Manager.lstRTemp. The name is fully qualified so it resolves whichever database the
        /// connection uses.
        /// </summary>
        private void get_RTemp_Info()
        {
            try
            {
                Manager.WriteLog("CALLING get_RTemp_Info()...");
                string sQuery = "SELECT [SNo], [DBName], [TableName], ID_From, ID_To, RecordsCount, RecordsSize,  RestoredCount, RestoredSize, [Status] FROM RBBACKUP.dbo.RTEMP";

                Manager.WriteLog("sQuery - " + sQuery);

                DataTable dtRTemp = get_Data(sQuery);

                List<RTemp> lstRTemp = new List<RTemp>();

                if (dtRTemp != null)
                {
                    Manager.WriteLog("dtRTemp.Count - " + dtRTemp.Rows.Count);
                    if (dtRTemp.Rows.Count > 0)
                    {
                        for (int i = 0; i < dtRTemp.Rows.Count; i++)
                        {
                            try
                            {
                                // Each DBNull column becomes 0 or an empty string, so a row with
                                // missing values is still added rather than rejected.
                                long lSNo = Convert.ToInt64(dtRTemp.Rows[i]["SNo"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[i]["SNo"]));
                                string sDBName = Convert.ToString(dtRTemp.Rows[i]["DBName"] == DBNull.Value ? "" : Convert.ToString(dtRTemp.Rows[i]["DBName"]));
                                string sTableName = Convert.ToString(dtRTemp.Rows[i]["TableName"] == DBNull.Value ? "" : Convert.ToString(dtRTemp.Rows[i]["TableName"]));
                                long lID_From = Convert.ToInt64(dtRTemp.Rows[i]["ID_From"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[i]["ID_From"]));
                                long lID_To = Convert.ToInt64(dtRTemp.Rows[i]["ID_To"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[i]["ID_To"]));
                                long lRecordsCount = Convert.ToInt64(dtRTemp.Rows[i]["RecordsCount"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[i]["RecordsCount"]));
                                long lRecordsSize = Convert.ToInt64(dtRTemp.Rows[i]["RecordsSize"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[i]["RecordsSize"]));
                                long lRestoredCount = Convert.ToInt64(dtRTemp.Rows[i]["RestoredCount"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[i]["RestoredCount"]));
                                long lRestoredSize = Convert.ToInt64(dtRTemp.Rows[i]["RestoredSize"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[i]["RestoredSize"]));
                                int iStatus = Convert.ToInt32(dtRTemp.Rows[i]["Status"] == DBNull.Value ? 0 : Convert.ToInt32(dtRTemp.Rows[i]["Status"]));

                                lstRTemp.Add(new RTemp(lSNo, sDBName, sTableName, lID_From, lID_To, lRecordsCount, lRecordsSize, lRestoredCount, lRestoredSize, iStatus));
                            }
                            catch (Exception exp1)
                            {
                                // A row that fails to convert is logged and skipped, and the
                                // remaining rows are still read.
                                Manager.WriteLog("Excp(get_RTemp_Info-1) - " + exp1.Message.ToString());
                            }
                        }
                    }
                }
                Manager.WriteLog("RTemp Count - (" + dtRTemp.Rows.Count + "; " + lstRTemp.Count + ")");
                // The shared list is replaced only when rows were read. An empty result leaves
                // Manager.lstRTemp as it was.
                if (lstRTemp.Count > 0)
                {
                    Manager.lstRTemp = lstRTemp;
                }
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(get_RTemp_Info) - " + exp.Message.ToString());
            }
        }

        /// <summary>
        /// Refreshes the selection totals and works out how much of the restore is already done. In
        /// single-core mode it uses a count of still-marked catalog rows, and in multicore mode it
        /// sums the RTemp table. It also re-reads UseTempDB and resets BkupSetUp_INI_Path to the
        /// startup folder's BackupSetUp.ini.
        /// </summary>
        private void get_Restored_Info()
        {
            try
            {
                Manager.WriteLog("Calling get_Restored_Info()...");

                try
                {
                    string path = System.IO.Path.Combine(Application.StartupPath, "BackupSetUp.ini");
                    Manager.BkupSetUp_INI_Path = path;

                    // The default here is "False", unlike the "True" default used in
                    // show_Resume_Prompt. Only "true" (trimmed, case-insensitive) enables the temp
                    // database.
                    string sLine = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "UseTempDB", "False");
                    if (!String.IsNullOrEmpty(sLine))
                    {
                        if (sLine.Trim().ToLower() == "true")
                            Filters.USE_TEMP_DB = true;
                        else
                            Filters.USE_TEMP_DB = false;
                    }
                }
                catch
                { }

                try
                {
                    // Saved totals from the resume ini overwrite the current counters before the
                    // database is consulted. A missing key yields "0", which leaves them at zero.
                    string sCount = GetIniFileString(Filters.ResumeRestore_INI, Filters.ResumeRestore_Section_Name, "FilesSelected", "0");
                    if (!String.IsNullOrEmpty(sCount))
                    {
                        Counters.Files_Selected = Convert.ToInt64(sCount);
                    }


                    sCount = GetIniFileString(Filters.ResumeRestore_INI, Filters.ResumeRestore_Section_Name, "BytesSelected", "0");
                    if (!String.IsNullOrEmpty(sCount))
                    {
                        Counters.Bytes_Selected = Convert.ToInt64(sCount);
                    }

                }
                catch
                { }


                // Single-core restores track progress through the Restore mark on Catalog rows.
                // Rows still marked are files not yet restored.
                if (!Filters.USE_MULTICORE)
                {
                    string sQuery = "SELECT Count(*) As [Files], Sum(OrigSize) As [Bytes] FROM [Catalog]  WHERE ([Restore] = 1) ";

                    // Access stores a true boolean as -1 and SQL Server stores a true bit as 1, so
                    // the filter value depends on the database type.
                    if (DBConn.DB_Type == (int)DB_TYPE.Access)
                        sQuery = "SELECT Count(*) As [Files], Sum(OrigSize) As [Bytes] FROM [Catalog]  WHERE ([Restore] = -1) ";


                    Manager.WriteLog("sQuery - " + sQuery);

                    DataTable dtFilesMarked = get_Data(sQuery);

                    AddStatus("Preparing for Resume...");

                    if (dtFilesMarked != null)
                    {
                        if (dtFilesMarked.Rows.Count > 0)
                        {
                            long lngFilesCount = 0;
                            double dblBytesCount = 0;

                            // Convert.ToString turns a DBNull Sum into an empty string, so a query
                            // over no marked rows leaves both counts at 0.
                            string sValue = Convert.ToString(dtFilesMarked.Rows[0]["Files"]);
                            if (!string.IsNullOrEmpty(sValue))
                                lngFilesCount = Convert.ToInt64(sValue);

                            sValue = Convert.ToString(dtFilesMarked.Rows[0]["Bytes"]);
                            if (!string.IsNullOrEmpty(sValue))
                                dblBytesCount = Convert.ToInt64(sValue);

                            // With no saved total, the marked rows are taken as the full
                            // selection. They are also kept as the FromDB values that
                            // show_Resume_Prompt copies back for Access multicore.
                            if (Counters.Files_Selected == 0)
                            {
                                Counters.Files_Selected = lngFilesCount;
                                Counters.Bytes_Selected = dblBytesCount;

                                Counters.Files_Selected_FromDB = lngFilesCount;
                                Counters.Bytes_Selected_FromDB = dblBytesCount;

                                Manager.WriteLog("Files_Selected_FromDB - " + Counters.Files_Selected);
                                Manager.WriteLog("Bytes_Selected_FromDB - " + Counters.Bytes_Selected);
                            }
                            else
                            {
                                Manager.WriteLog("Files_Selected - " + Counters.Files_Selected);
                                Manager.WriteLog("Bytes_Selected - " + Counters.Bytes_Selected);

                                Manager.WriteLog("lngFilesCount - " + lngFilesCount);
                                Manager.WriteLog("dblBytesCount - " + dblBytesCount);

                                // Done is the saved total minus what is still marked. For example,
                                // 1000 files selected with 600 still marked gives 400 done. Bytes
                                // are worked out the same way.
                                Counters.RES_Restore_Done_Count = Counters.Files_Selected - lngFilesCount;
                                Counters.RES_Bytes_Restored = Counters.Bytes_Selected - dblBytesCount;

                                Manager.WriteLog("RES_Restore_Done_Count - " + Counters.RES_Restore_Done_Count);
                                Manager.WriteLog("RES_Bytes_Restored - " + Counters.RES_Bytes_Restored);
                            }
                        }
                    }

                    // Clears the flag that show_Resume_Prompt set before starting this method.
                    bExecutingResumeQUery = false;
                }
                else
                {
                    // The table name is unqualified here, so it resolves in the connection's
                    // current database. get_RTemp_Info instead names RBBACKUP.dbo explicitly.
                    string sQuery = @"SELECT * FROM [RTemp] ";

                    Manager.WriteLog("sQuery - " + sQuery);

                    DataTable dtRTemp = get_Data(sQuery);

                    List<RTemp> plstRTemp = new List<RTemp>();

                    AddStatus("Preparing for Resume...");
                    long lclFilesMarked;
                    long lclBytesMarked;
                    if (dtRTemp != null)
                    {
                        if (dtRTemp.Rows.Count > 0)
                        {
                            for (int i = 0; i < dtRTemp.Rows.Count; i++)
                            {
                                try
                                {
                                    long lSNo = Convert.ToInt64(dtRTemp.Rows[i]["SNo"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[i]["SNo"]));
                                    string sDBName = Convert.ToString(dtRTemp.Rows[i]["DBName"] == DBNull.Value ? "" : Convert.ToString(dtRTemp.Rows[i]["DBName"]));
                                    string sTableName = Convert.ToString(dtRTemp.Rows[i]["TableName"] == DBNull.Value ? "" : Convert.ToString(dtRTemp.Rows[i]["TableName"]));
                                    long lID_From = Convert.ToInt64(dtRTemp.Rows[i]["ID_From"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[i]["ID_From"]));
                                    long lID_To = Convert.ToInt64(dtRTemp.Rows[i]["ID_To"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[i]["ID_To"]));
                                    long lRecordsCount = Convert.ToInt64(dtRTemp.Rows[i]["RecordsCount"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[i]["RecordsCount"]));
                                    long lRecordsSize = Convert.ToInt64(dtRTemp.Rows[i]["RecordsSize"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[i]["RecordsSize"]));
                                    long lRestoredCount = Convert.ToInt64(dtRTemp.Rows[i]["RestoredCount"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[i]["RestoredCount"]));
                                    long lRestoredSize = Convert.ToInt64(dtRTemp.Rows[i]["RestoredSize"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[i]["RestoredSize"]));
                                    int iStatus = Convert.ToInt32(dtRTemp.Rows[i]["Status"] == DBNull.Value ? 0 : Convert.ToInt32(dtRTemp.Rows[i]["Status"]));

                                    plstRTemp.Add(new RTemp(lSNo, sDBName, sTableName, lID_From, lID_To, lRecordsCount, lRecordsSize, lRestoredCount, lRestoredSize, iStatus));
                                }
                                catch (Exception exp1)
                                {
                                    Manager.WriteLog("Excp(get_Restored_Info-1) - " + exp1.Message.ToString());
                                }
                            }

                        }
                    }

                    // Unlike get_RTemp_Info, the shared list is replaced even when no rows were
                    // read. In that case it becomes empty and every sum below is 0.
                    Manager.lstRTemp = plstRTemp;

                    // With no saved total, the RTemp record counts and sizes form the full
                    // selection.
                    if (Counters.Files_Selected == 0)
                    {
                        Counters.Files_Selected = Manager.lstRTemp.Sum(x => x.RecordsCount);
                        Counters.Bytes_Selected = Manager.lstRTemp.Sum(x => x.RecordsSize);
                    }

                    // The records not yet restored are subtracted from the totals, the same as the
                    // single-core "still marked" count. For example, 1000 records with 400
                    // restored leaves 600 marked, giving 400 done.
                    lclFilesMarked = Manager.lstRTemp.Sum(x => x.RecordsCount - x.RestoredCount);
                    lclBytesMarked = Manager.lstRTemp.Sum(x => x.RecordsSize - x.RestoredSize);

                    Manager.WriteLog("Files_Selected - " + Counters.Files_Selected);
                    Manager.WriteLog("Bytes_Selected - " + Counters.Bytes_Selected);

                    // If the totals came from the RTemp sums just above, the done count equals the
                    // sum of RestoredCount.
                    Counters.RES_Restore_Done_Count = Counters.Files_Selected - lclFilesMarked;
                    Counters.RES_Bytes_Restored = Counters.Bytes_Selected - lclBytesMarked;

                    Manager.WriteLog("RES_Restore_Done_Count - " + Counters.RES_Restore_Done_Count);
                    Manager.WriteLog("RES_Bytes_Restored - " + Counters.RES_Bytes_Restored);
                }
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(get_Restored_Info) - " + exp.Message.ToString());
            }
        }

        /// <summary>
        /// Sets RStatus back to 0 on every Catalog row where it is non-zero. The updated-row count
        /// is read but not acted on.
        /// </summary>
        private void Reset_RStatus()
        {
            try
            {
                Manager.WriteLog("Calling Reset_RStatus()...");

                string sQuery = "UPDATE [CATALOG] SET [RStatus] = 0 WHERE [RStatus] != 0";

                int iRet = set_Data(sQuery);
                if (iRet > 0)
                {
                }

            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(Reset_RStatus) - " + exp.Message.ToString());
            }
        }

    }

}
