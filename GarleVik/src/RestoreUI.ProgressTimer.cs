/*
 * Drives the restore form from a timer by polling a shared state pair, Manager.Status and
 * Manager.SubStatus. Each tick looks up the current pair and performs one step. Most steps first
 * move SubStatus to an "-ing" value so the next tick does not run them again, then start the long
 * work on thMain or thSub, or inline when Manager.RUN_Via_SourceCode is set. The tick then waits
 * until the sub-status reaches an end value, such as LOAD-End, and that end step resets the
 * progress bar and stopwatch, re-enables the controls and clears the pair. Format_Time produces
 * the elapsed-time text, and get_ConfigDB_INI_Info loads the configuration INI into the shared
 * DBConn, Filters, RKey and Manager settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace GarleVik
{
    public partial class RestoreUI : Form
    {
        #region Events
        /// <summary>
        /// Each tick enters at most one branch of the Status chain below. The whole body is inside
        /// a try, so a failing step is logged and the timer keeps running. The step is tried again
        /// on the next tick only if it had not already advanced SubStatus.
        /// </summary>
        private void tmrProgress_Tick(object sender, EventArgs e)
        {
            try
            {
                // Compares against the last values seen, held in sStatusMain and sStatusSub. A
                // state is therefore logged once when it changes, not on every tick while it stays
                // the same.
                if (sStatusMain != Manager.Status) Manager.WriteLog("ENH_Status : " + Manager.Status);
                sStatusMain = Manager.Status;
                if (sStatusSub != Manager.SubStatus) Manager.WriteLog("ENH_SubStatus : " + Manager.SubStatus);
                sStatusSub = Manager.SubStatus;


                // The elapsed label is refreshed on every tick, whatever the state. With
                // bLoadCustom set, the caption comes from the language file, and "Elapsed" is
                // passed as the default.
                if (bLoadCustom) tsStatusTime.Text = getcultureText(langfile, "GarleVik", "RUI_tsStatusTime", "Elapsed") + " : " + Format_Time(swElapsed.Elapsed);
                else tsStatusTime.Text = "Elapsed : " + Format_Time(swElapsed.Elapsed);


                // The search and clear buttons are shown only while the search box is enabled.
                // They are enabled only when its text is non-blank after trimming, so a box
                // holding only spaces keeps them disabled.
                if (!txtSearchFile.Enabled)
                {
                    btnGridSearch.Visible = false;
                    btnGridClear.Visible = false;
                }
                else
                {
                    btnGridSearch.Visible = true;
                    btnGridClear.Visible = true;
                    if (!string.IsNullOrEmpty(txtSearchFile.Text.Trim()))
                    {
                        btnGridSearch.Enabled = true;
                        btnGridClear.Enabled = true;
                    }
                    else
                    {
                        btnGridSearch.Enabled = false;
                        btnGridClear.Enabled = false;
                    }
                }
                // bShowProgress hands control over to the RestoreProgress form.
                // bExecutingResumeQUery holds this back while a resume query is still running.
                if (bShowProgress && !bExecutingResumeQUery)
                {
                    Manager.WriteLog("Resume-1 : " + Counters.Files_Selected, 3);
                    // For an Access database with no files counted yet, the selection counts fall
                    // back to the values read from the database.
                    if (DBConn.DB_Type == (int)DB_TYPE.Access)
                    {
                        if (Counters.Files_Selected == 0)
                        {
                            Counters.Files_Selected = Counters.Files_Selected_FromDB;
                            Counters.Bytes_Selected = Counters.Bytes_Selected_FromDB;
                        }
                    }

                    // The timer is stopped before hiding because bShowProgress is not cleared
                    // here. If the timer kept running, every later tick would open another
                    // RestoreProgress window.
                    tmrProgress.Enabled = false;
                    this.Hide();

                    RestoreProgress frmProgress = new RestoreProgress();
                    frmProgress.Show();
                }

                #region Load
                // LOAD runs in this order: LOAD-Start, Initiate Connection, Load BackupSets,
                // Resume Check, LOAD-End. This method never sets Resume Check or LOAD-End itself.
                // After Loading BackupSets and Resume Checking, the tick idles until the started
                // work moves SubStatus on.
                if (Manager.Status == "LOAD")
                {
                    if (Manager.SubStatus == "LOAD-Start")
                    {
                        // The stopwatch is started here without a Reset, so the load time adds to
                        // any time already recorded by swElapsed.
                        tsProgressBar.Enabled = true;
                        swElapsed.Start();
                        tsProgressBar.Style = ProgressBarStyle.Marquee;
                        tsProgressBar.Minimum = 0;
                        tsProgressBar.Maximum = 100;
                        tsProgressBar.Value = 5;

                        // Only the sub-status is advanced here, so the connection step runs on the
                        // following tick.
                        Manager.SubStatus = "Initiate Connection";
                    }
                    else if (Manager.SubStatus == "Initiate Connection")
                    {
                        // The "-ing" value is set before the call so that this branch cannot match
                        // again. Initiate_Connection runs synchronously on this thread, and then
                        // the state jumps straight to Load BackupSets.
                        Manager.SubStatus = "Initiating Connection";
                        if (bLoadCustom) AddStatus(getcultureText(langfile, "GarleVik", "statusMSG26", "Initiating Connection") + "...");
                        else AddStatus("Initiating Connection...");
                        Initiate_Connection();
                        Manager.SubStatus = "Load BackupSets";
                    }
                    else if (Manager.SubStatus == "Load BackupSets")
                    {
                        Manager.SubStatus = "Loading BackupSets";
                        if (bLoadCustom) AddStatus(getcultureText(langfile, "GarleVik", "statusMSG27", "Loading BackupSets") + "...");
                        else AddStatus("Loading BackupSets...");

                        // get_Preferences_Info runs once here on the UI thread, before the
                        // threaded or inline call that follows.
                        get_Preferences_Info();

                        if (!Manager.RUN_Via_SourceCode)
                        {
                            //not running from visual studio
                            thMain = new Thread(() => get_Preferences_Info());
                            thMain.Start();
                        }
                        else //running from visual studio, no threading
                            get_Preferences_Info();

                        // The preferences thread and the binding thread are started one after the
                        // other with no Join, so they run at the same time. Afterwards thMain
                        // refers to the BindBackupSets thread.
                        if (!Manager.RUN_Via_SourceCode)
                        {
                            //not running from visual studio
                            thMain = new Thread(() => BindBackupSets());
                            thMain.Start();
                        }
                        else //running from visual studio, no threading
                            BindBackupSets();
                    }
                    else if (Manager.SubStatus == "Resume Check")
                    {
                        Manager.SubStatus = "Resume Checking";
                        // ForceResume is read only when the resume INI path is set and the file
                        // exists. Otherwise Filters.FORCE_RESUME keeps whatever value it already
                        // had.
                        if (!string.IsNullOrEmpty(Filters.ResumeRestore_INI))
                        {
                            if (Delimon.Win32.IO.File.Exists(Filters.ResumeRestore_INI))
                            {
                                // "true", "1" or "yes", trimmed and in any case, turns this on.
                                // Any other value turns it off without throwing, so the prompt or
                                // the reset below still runs.
                                string sForceResume = (GetIniFileString(Filters.ResumeRestore_INI, Filters.ResumeRestore_Section_Name, "ForceResume", "False") ?? "").Trim().ToLower();
                                Filters.FORCE_RESUME = sForceResume == "true" || sForceResume == "1" || sForceResume == "yes";
                            }
                        }

                        // Resume_Restore decides between asking the user to resume and clearing
                        // the marks on previously marked files.
                        if (Filters.Resume_Restore) show_Resume_Prompt();
                        else
                        {
                            if (!Manager.RUN_Via_SourceCode)
                            {
                                //not running from visual studio
                                thMain = new Thread(() => Reset_Marked_Files());
                                thMain.Start();
                            }
                            else //running from visual studio, no threading
                                Reset_Marked_Files();
                        }
                    }
                    else if (Manager.SubStatus == "LOAD-End")
                    {
                        // The pair is cleared first so that later ticks match no branch. Because
                        // of that order, the SW-STOP log line below records empty values.
                        // AddStatus("") blanks the status text.
                        Manager.Status = "";
                        Manager.SubStatus = "";
                        AddStatus("");
                        tsProgressBar.Style = ProgressBarStyle.Continuous;
                        tsProgressBar.Minimum = 0;
                        tsProgressBar.Maximum = 100;
                        tsProgressBar.Value = 0;
                        tsProgressBar.Enabled = false;
                        Manager.WriteLog("SW-STOP : S-" + Manager.Status + "; Ss-" + Manager.SubStatus);
                        swElapsed.Stop();
#pragma warning disable CA1416
                        Application.DoEvents();
#pragma warning restore CA1416
                        EnableControls(true);
                    }
                }
                #endregion

                #region Tree Part
                else if (Manager.Status == "BIND-TREE")
                {
                    // BIND-TREE starts at BIND-TREE-Start and goes to Show warning. After that,
                    // BuildQuery Start, Load Folders Start, Bind Folders and BIND-TREE-End are
                    // reached through the steps this branch starts.
                    if (Manager.SubStatus == "BIND-TREE-Start")
                    {
                        tsProgressBar.Enabled = true;
                        swElapsed.Start();
                        tsProgressBar.Style = ProgressBarStyle.Marquee;
                        tsProgressBar.Minimum = 0;
                        tsProgressBar.Maximum = 100;
                        tsProgressBar.Value = 5;

                        // Controls stay disabled for the whole tree bind. They are re-enabled only
                        // in BIND-TREE-End.
                        EnableControls(false);

                        Manager.SubStatus = "Show warning";
                    }
                    else if (Manager.SubStatus == "Show warning")
                    {
                        // The guard is set before Show_Search_Warning so the warning is shown only
                        // once.
                        Manager.SubStatus = "Showing warning";

                        Show_Search_Warning();
                    }
                    else if (Manager.SubStatus == "BuildQuery Start")
                    {
                        // Unlike the other steps, this one sets no "-ing" value first. It runs
                        // again on every tick until BuildQuery_ForBindTree moves SubStatus on.
                        if (bLoadCustom) AddStatus(getcultureText(langfile, "GarleVik", "statusMSG28", "Querying folders, Please wait") + "...");
                        else AddStatus("Querying folders, Please wait...");

                        BuildQuery_ForBindTree();
                    }
                    else if (Manager.SubStatus == "Load Folders Start")
                    {
                        Manager.SubStatus = "Load Folders Started";
                        if (!Manager.RUN_Via_SourceCode)
                        {
                            // Try_Binding_Tree runs on thMain, after the guard value has been set.
                            thMain = new Thread(() => Try_Binding_Tree());
                            thMain.Start();
                        }
                        else Try_Binding_Tree();
                    }
                    else if (Manager.SubStatus == "Bind Folders")
                    {
                        Manager.SubStatus = "Binding Folders";
                        // The count message is shown only when folders were found. For example, a
                        // Folders_Count of 120 gives "Binding #120 folders, Please wait...". With
                        // a count of zero no message is shown, but Bind_Folders still runs.
                        if (Manager.Folders_Count > 0)
                        {
                            if (bLoadCustom) AddStatus(getcultureText(langfile, "GarleVik", "statusMSG29", "Binding") + " #" + Manager.Folders_Count.ToString() + " " + getcultureText(langfile, "GarleVik", "statusMSG30", "folders, Please wait") + "...");
                            else AddStatus("Binding #" + Manager.Folders_Count.ToString() + " folders, Please wait...");
                        }
                        Bind_Folders();
                    }
                    else if (Manager.SubStatus == "BIND-TREE-End")
                    {
                        Manager.Status = "";
                        Manager.SubStatus = "";
                        AddStatus("");
                        tsProgressBar.Style = ProgressBarStyle.Continuous;
                        tsProgressBar.Minimum = 0;
                        tsProgressBar.Maximum = 100;
                        tsProgressBar.Value = 0;
                        tsProgressBar.Enabled = false;
                        Manager.WriteLog("SW-STOP : S-" + Manager.Status + "; Ss-" + Manager.SubStatus);
                        swElapsed.Stop();
#pragma warning disable CA1416
                        Application.DoEvents();
#pragma warning restore CA1416
                        EnableControls(true);
                    }
                }

                #endregion

                #region Bind Grid Events
                else if (Manager.Status == "BIND-GRID")
                {
                    // Mark Files only prepares the UI. Unlike LOAD, it calls Reset before Start,
                    // so the elapsed time begins at zero. No next sub-status is set here.
                    if (Manager.SubStatus == "Mark Files")
                    {
                        Manager.SubStatus = "Marking Files";
                        if (bLoadCustom) AddStatus(getcultureText(langfile, "GarleVik", "statusMSG31", "Updating Files, Please wait") + "...");
                        else AddStatus("Updating Files, Please wait...");

                        tsProgressBar.Enabled = true;
                        swElapsed.Reset();
                        swElapsed.Start();
                        tsProgressBar.Style = ProgressBarStyle.Marquee;
                        tsProgressBar.Minimum = 0;
                        tsProgressBar.Maximum = 100;
                        tsProgressBar.Value = 5;
#pragma warning disable CA1416
                        Application.DoEvents();
#pragma warning restore CA1416

                        EnableControls(false);
                    }
                    else if (Manager.SubStatus == "BindGrid")
                    {
                        // bTreeEvents is cleared before the grid binds.
                        bTreeEvents = false;
                        Manager.SubStatus = "BindingGrid";
                        // SubStatus has already moved to BindingGrid. If an update is in progress,
                        // BindGrid_NEW is skipped, and this branch will not retry it.
                        if (!Manager.UpdateInProgress)
                        {
                            if (!Manager.RUN_Via_SourceCode)
                            {
                                // The lambda reads Manager.TVChecked when the thread runs, not
                                // when it is created. A change made in between is therefore picked
                                // up.
                                thSub = new Thread(() => BindGrid_NEW(Manager.TVChecked));
                                thSub.Start();
                            }
                            else BindGrid_NEW(Manager.TVChecked);
#pragma warning disable CA1416
                            Application.DoEvents();
#pragma warning restore CA1416
                        }
                    }
                    else if (Manager.SubStatus == "Get-Marked-Count")
                    {
                        // The marked count is taken on thMain, after the guard value has been set.
                        Manager.SubStatus = "Getting Marked Count";
                        if (!Manager.RUN_Via_SourceCode)
                        {
                            thMain = new Thread(() => get_Marked_Count_Grid());
                            thMain.Start();
                        }
                        else get_Marked_Count_Grid();
#pragma warning disable CA1416
                        Application.DoEvents();
#pragma warning restore CA1416
                    }
                    else if (Manager.SubStatus == "Update SubFolders")
                    {
                        Manager.SubStatus = "Updating SubFolders";
                        if (!Manager.RUN_Via_SourceCode)
                        {
                            // tnCurrentNode is read inside the lambda, so the node used is
                            // whichever one is current when the thread starts. The field must be
                            // set before this step is reached.
                            thMain = new Thread(() => CheckChildrenNew(tnCurrentNode, Manager.TVChecked, tnCurrentNode.Level));
                            thMain.Start();
                        }
                        else CheckChildrenNew(tnCurrentNode, Manager.TVChecked, tnCurrentNode.Level);
                    }
                    else if (Manager.SubStatus == "BindGrid Complete")
                    {
                        // Grid bind teardown. It clears the pair, resets the bar to an empty
                        // continuous bar, stops the stopwatch and re-enables the controls.
                        Manager.Status = "";
                        Manager.SubStatus = "";
                        AddStatus("");
                        tsProgressBar.Style = ProgressBarStyle.Continuous;
                        tsProgressBar.Minimum = 0;
                        tsProgressBar.Maximum = 100;
                        tsProgressBar.Value = 0;
                        tsProgressBar.Enabled = false;
                        Manager.WriteLog("SW-STOP : S-" + Manager.Status + "; Ss-" + Manager.SubStatus);
                        swElapsed.Stop();
#pragma warning disable CA1416
                        Application.DoEvents();
#pragma warning restore CA1416
                        EnableControls(true);
                    }
                }
                #endregion

                #region Grid Event routine

                else if (Manager.Status == "GRID-EVENTS")
                {
                    // GRID-EVENTS runs in this order: GE-Start prepares the UI, and GE-Started
                    // waits on later ticks until both Grid_ProcessA and Grid_ProcessB are false,
                    // then counts. GE-End is checked before the process flags, so teardown still
                    // happens while they are set.
                    if (Manager.SubStatus == "GE-Start")
                    {
                        Manager.SubStatus = "GE-Started";
                        EnableControls(false);
                        if (bLoadCustom) AddStatus(getcultureText(langfile, "GarleVik", "statusMSG32", "Updating Please wait") + "...");
                        else AddStatus("Updating Please wait...");

                        tsProgressBar.Enabled = true;
                        swElapsed.Reset();
                        swElapsed.Start();
                        tsProgressBar.Style = ProgressBarStyle.Marquee;
                        tsProgressBar.Minimum = 0;
                        tsProgressBar.Maximum = 100;
                        tsProgressBar.Value = 5;
#pragma warning disable CA1416
                        Application.DoEvents();
#pragma warning restore CA1416
                    }
                    else if (Manager.SubStatus == "GE-End")
                    {
                        // Unlike the other end states, this one does not stop swElapsed. The
                        // elapsed label keeps counting until the next step resets it.
                        Manager.WriteLog("callng GE-End");
                        Manager.Status = "";
                        Manager.SubStatus = "";
                        AddStatus("");
                        tsProgressBar.Style = ProgressBarStyle.Continuous;
                        tsProgressBar.Minimum = 0;
                        tsProgressBar.Maximum = 100;
                        tsProgressBar.Value = 0;
                        tsProgressBar.Enabled = false;
                        Manager.WriteLog("SW-STOP : S-" + Manager.Status + "; Ss-" + Manager.SubStatus);
#pragma warning disable CA1416
                        Application.DoEvents();
#pragma warning restore CA1416
                        EnableControls(true);
                    }
                    else if (!Manager.Grid_ProcessA && !Manager.Grid_ProcessB)
                    {
                        if (Manager.SubStatus == "GE-Started")
                        {
                            // The count is started at most once per pass, because the sub-status
                            // moves to GE-getCount before the call.
                            Manager.SubStatus = "GE-getCount";
                            if (!Manager.RUN_Via_SourceCode)
                            {
                                thMain = new Thread(() => get_Marked_Count_Grid());
                                thMain.Start();
                            }
                            else get_Marked_Count_Grid();
#pragma warning disable CA1416
                            Application.DoEvents();
#pragma warning restore CA1416
                        }
                    }
                }
                #endregion

                #region Next Batch
                else if (Manager.Status == "GE-NextBatch")
                {
                    // NB-Start prepares the UI and starts the next batch within the same tick.
                    // BindGrid_NEW always receives true here, whatever TVChecked holds.
                    if (Manager.SubStatus == "NB-Start")
                    {
                        Manager.SubStatus = "NB-Started";
                        EnableControls(false);

                        tsProgressBar.Enabled = true;
                        swElapsed.Reset();
                        swElapsed.Start();
                        tsProgressBar.Style = ProgressBarStyle.Marquee;
                        tsProgressBar.Minimum = 0;
                        tsProgressBar.Maximum = 100;
                        tsProgressBar.Value = 5;
#pragma warning disable CA1416
                        Application.DoEvents();
#pragma warning restore CA1416

                        if (!Manager.RUN_Via_SourceCode)
                        {
                            thSub = new Thread(() => BindGrid_NEW(true));
                            thSub.Start();
                        }
                        else BindGrid_NEW(true);

#pragma warning disable CA1416
                        Application.DoEvents();
#pragma warning restore CA1416
                    }
                    else if (Manager.SubStatus == "NB-End")
                    {
                        // Instead of clearing the status text, the next-batch end leaves the
                        // "Loading Next Batch" message showing. It also writes a separator line at
                        // log level 4.
                        Manager.WriteLog("callng NB-End", 0);
                        Manager.Status = "";
                        Manager.SubStatus = "";
                        if (bLoadCustom) AddStatus(getcultureText(langfile, "GarleVik", "statusMSG33", "Loading Next Batch, Please wait"));
                        else AddStatus("Loading Next Batch, Please wait");
                        tsProgressBar.Style = ProgressBarStyle.Continuous;
                        tsProgressBar.Minimum = 0;
                        tsProgressBar.Maximum = 100;
                        tsProgressBar.Value = 0;
                        tsProgressBar.Enabled = false;
                        Manager.WriteLog("SW-STOP : S-" + Manager.Status + "; Ss-" + Manager.SubStatus);
                        swElapsed.Stop();
#pragma warning disable CA1416
                        Application.DoEvents();
#pragma warning restore CA1416
                        EnableControls(true);
                        Manager.WriteLog("---------------------------------------------------", 4);
                    }
                }
                #endregion

                #region Search-Filter Events
                else if (Manager.Status == "GRID-FILTER")
                {
                    // A search prepares the UI and starts SearchFile_InGrid on thSub in a single
                    // tick. It then waits for Search Complete.
                    if (Manager.SubStatus == "Search From DB")
                    {
                        Manager.SubStatus = "Searching From DB";
                        EnableControls(false);

                        tsProgressBar.Enabled = true;
                        swElapsed.Reset();
                        swElapsed.Start();
                        tsProgressBar.Style = ProgressBarStyle.Marquee;
                        tsProgressBar.Minimum = 0;
                        tsProgressBar.Maximum = 100;
                        tsProgressBar.Value = 5;
#pragma warning disable CA1416
                        Application.DoEvents();
#pragma warning restore CA1416

                        if (!Manager.RUN_Via_SourceCode)
                        {
                            thSub = new Thread(() => SearchFile_InGrid());
                            thSub.Start();
                        }
                        else SearchFile_InGrid();

#pragma warning disable CA1416
                        Application.DoEvents();
#pragma warning restore CA1416
                    }
                    else if (Manager.SubStatus == "Search Complete")
                    {
                        // Search teardown. It clears the pair, stops the stopwatch, re-enables the
                        // controls and writes a separator line to the log.
                        Manager.Status = "";
                        Manager.SubStatus = "";
                        AddStatus("");
                        tsProgressBar.Style = ProgressBarStyle.Continuous;
                        tsProgressBar.Minimum = 0;
                        tsProgressBar.Maximum = 100;
                        tsProgressBar.Value = 0;
                        tsProgressBar.Enabled = false;
                        Manager.WriteLog("SW-STOP : S-" + Manager.Status + "; Ss-" + Manager.SubStatus);
                        swElapsed.Stop();
#pragma warning disable CA1416
                        Application.DoEvents();
#pragma warning restore CA1416
                        EnableControls(true);
                        Manager.WriteLog("---------------------------------------------------", 4);
                    }
                }
                #endregion

                #region Grid Header Events
                else if (Manager.Status == "Grid Header Events")
                {
                    // Header events run in this order: GH-Start prepares the UI, GH-UpdateGrid or
                    // GH-GetFilesCount counts, and BindGrid Complete ends the sequence.
                    if (Manager.SubStatus == "GH-Start")
                    {
                        Manager.SubStatus = "GH-Started";
                        EnableControls(false);

                        tsProgressBar.Enabled = true;
                        swElapsed.Reset();
                        swElapsed.Start();
                        tsProgressBar.Style = ProgressBarStyle.Marquee;
                        tsProgressBar.Minimum = 0;
                        tsProgressBar.Maximum = 100;
                        tsProgressBar.Value = 5;
#pragma warning disable CA1416
                        Application.DoEvents();
#pragma warning restore CA1416
                    }
                    else if (Manager.SubStatus == "GH-UpdateGrid")
                    {
                        Manager.SubStatus = "GH-UpdatingGrid";
                        // Grid_RowClick is set before counting and cleared only in this branch's
                        // BindGrid Complete step.
                        Manager.Grid_RowClick = true;
                        if (!Manager.UpdateInProgress)
                        {
                            if (!Manager.RUN_Via_SourceCode)
                            {
                                thMain = new Thread(() => get_Marked_Count_Grid());
                                thMain.Start();
                            }
                            else get_Marked_Count_Grid();

#pragma warning disable CA1416
                            Application.DoEvents();
#pragma warning restore CA1416
                        }
                    }
                    else if (Manager.SubStatus == "BindGrid Complete")
                    {
                        // This step clears only SubStatus. Status stays "Grid Header Events", so
                        // later ticks enter this branch and match nothing until Status changes.
                        // The tree and bOTHER_EVENT_IN_PROGRESS are released here as well.
                        Manager.SubStatus = "";
                        AddStatus("");
                        tsProgressBar.Style = ProgressBarStyle.Continuous;
                        tsProgressBar.Minimum = 0;
                        tsProgressBar.Maximum = 100;
                        tsProgressBar.Value = 0;
                        tsProgressBar.Enabled = false;
                        Manager.WriteLog("SW-STOP : S-" + Manager.Status + "; Ss-" + Manager.SubStatus);
                        swElapsed.Stop();
#pragma warning disable CA1416
                        Application.DoEvents();
#pragma warning restore CA1416
                        EnableControls(true);
                        Manager.Grid_RowClick = false;
                        tvwSelection.Enabled = true;
                        bOTHER_EVENT_IN_PROGRESS = false;
                    }

                    else if (Manager.SubStatus == "GH-GetFilesCount")
                    {
                        // This counts in the same way as GH-UpdateGrid, but without the
                        // UpdateInProgress check.
                        Manager.SubStatus = "GH-GettingFilesCount";
                        if (!Manager.RUN_Via_SourceCode)
                        {
                            thMain = new Thread(() => get_Marked_Count_Grid());
                            thMain.Start();
                        }
                        else get_Marked_Count_Grid();
#pragma warning disable CA1416
                        Application.DoEvents();
#pragma warning restore CA1416
                    }
                }
                #endregion

                #region Diff-Test
                else if (Manager.Status == "Grid Events")
                {
                    // "Grid Events" uses the same sub-status names as GRID-EVENTS. Its GE-End
                    // additionally stops swElapsed and writes the separator line.
                    if (Manager.SubStatus == "GE-Start")
                    {
                        Manager.SubStatus = "GE-Started";
                        EnableControls(false);
                        if (bLoadCustom) AddStatus(getcultureText(langfile, "GarleVik", "statusMSG32", "Updating Please wait") + "...");
                        else AddStatus("Updating Please wait...");

                        tsProgressBar.Enabled = true;
                        swElapsed.Reset();
                        swElapsed.Start();
                        tsProgressBar.Style = ProgressBarStyle.Marquee;
                        tsProgressBar.Minimum = 0;
                        tsProgressBar.Maximum = 100;
                        tsProgressBar.Value = 5;
#pragma warning disable CA1416
                        Application.DoEvents();
#pragma warning restore CA1416
                    }
                    else if (Manager.SubStatus == "GE-End")
                    {
                        Manager.WriteLog("callng GE-End");
                        Manager.Status = "";
                        Manager.SubStatus = "";
                        AddStatus("");
                        tsProgressBar.Style = ProgressBarStyle.Continuous;
                        tsProgressBar.Minimum = 0;
                        tsProgressBar.Maximum = 100;
                        tsProgressBar.Value = 0;
                        tsProgressBar.Enabled = false;
                        Manager.WriteLog("SW-STOP : S-" + Manager.Status + "; Ss-" + Manager.SubStatus);
                        swElapsed.Stop();
#pragma warning disable CA1416
                        Application.DoEvents();
#pragma warning restore CA1416
                        EnableControls(true);
                        Manager.WriteLog("---------------------------------------------------", 4);
                    }
                    else if (!Manager.Grid_ProcessA && !Manager.Grid_ProcessB)
                    {
                        if (Manager.SubStatus == "GE-Started")
                        {
                            Manager.SubStatus = "GE-getCount";
                            if (!Manager.RUN_Via_SourceCode)
                            {
                                thMain = new Thread(() => get_Marked_Count_Grid());
                                thMain.Start();
                            }
                            else get_Marked_Count_Grid();
#pragma warning disable CA1416
                            Application.DoEvents();
#pragma warning restore CA1416
                        }
                    }
                }
                #endregion

                #region BindGrid Complete
                else if (Manager.Status == "BindGrid Complete")
                {
                    // A top-level BindGrid Complete finishes in a single tick. When nothing is
                    // counted yet, the count is recomputed synchronously, and any error is
                    // swallowed so that the teardown below still runs.
                    try
                    {
                        if (Counters.Files_Selected == 0) get_Marked_Count_Grid();
                    }
                    catch { }
                    Manager.Status = "";
                    Manager.SubStatus = "";
                    AddStatus("");
                    tsProgressBar.Style = ProgressBarStyle.Continuous;
                    tsProgressBar.Minimum = 0;
                    tsProgressBar.Maximum = 100;
                    tsProgressBar.Value = 0;
                    tsProgressBar.Enabled = false;
                    Manager.WriteLog("SW-STOP : S-" + Manager.Status + "; Ss-" + Manager.SubStatus);
                    swElapsed.Stop();
#pragma warning disable CA1416
                    Application.DoEvents();
#pragma warning restore CA1416
                    EnableControls(true);
                    Manager.WriteLog("---------------------------------------------------", 4);
                }
                #endregion
            }
            catch (Exception exc)
            {
                // Only the exception message is logged, at level 0. The state pair is left as it
                // was.
                Manager.WriteLog("Excp(tmrProgress_Tick) - " + exc.Message.ToString(), 0);
            }
        }
        #endregion

        #region "Form Behaviors"
        /// <summary>
        /// Formats the value as two-digit days, hours, minutes and seconds joined by colons. For
        /// example, 1 day, 2 h, 3 min and 4 s gives "01:02:03:04". D2 sets a minimum width, so 123
        /// days prints as "123". The result is empty if formatting throws.
        /// </summary>
        private string Format_Time(TimeSpan t)
        {
            string ret = "";
            try
            {
                ret = String.Format("{0:D2}:{1:D2}{2:D2}{3:D2}", t.Days, t.Hours, t.Minutes, t.Seconds);
                ret = String.Format("{0:D2}:{1:D2}:{2:D2}:{3:D2}", t.Days, t.Hours, t.Minutes, t.Seconds);
            }
            catch { }
            return ret;
        }
        // Get the settings from the ConfigDB INI file
        private void get_ConfigDB_INI_Info()
        {
            // Loads the configuration INI into the shared settings. An empty INI_ConfigDB path
            // changes nothing. A missing file is only logged. Each key is read with a default
            // value.
            try
            {
                Manager.WriteLog("Calling get_ConfigDB_Info()...");
                if (!string.IsNullOrEmpty(Filters.INI_ConfigDB))
                {
                    string ini = Filters.INI_ConfigDB;
                    if (Delimon.Win32.IO.File.Exists(ini))
                    {
                        // These default names are set first. The OLDB name stays "backup.mdb"
                        // unless DBPath supplies one.
                        DBConn.DB_Name_OLDB = "backup.mdb";
                        DBConn.DB_Name_SQL = "RBBACKUP";

                        // Convert.ToInt32 throws on a non-numeric DBType. The outer catch then
                        // logs the error, and none of the settings after this line are read.
                        DBConn.DB_Type = Convert.ToInt32(GetIniFileString(ini, Filters.INI_ConfigDB_Section, "DBType", "0"));
                        DBConn.RType = GetIniFileString(ini, Filters.INI_ConfigDB_Section, "RType", "");
                        DBConn.ROOT_Folder = GetIniFileString(ini, Filters.INI_ConfigDB_Section, "Root", "");
                        DBConn.IsLocal = GetIniFileString(ini, Filters.INI_ConfigDB_Section, "IsLocal", "");

                        if (DBConn.DB_Type == (int)DB_TYPE.SQL)// MSSql
                        {
                            DBConn.DB_Name_SQL = GetIniFileString(ini, Filters.INI_ConfigDB_Section, "DBName", "");
                            DBConn.DB_Server = GetIniFileString(ini, Filters.INI_ConfigDB_Section, "DBServer", "");
                            DBConn.DB_User = GetIniFileString(ini, Filters.INI_ConfigDB_Section, "DBUser", "");
                            DBConn.DB_Pass = GetIniFileString(ini, Filters.INI_ConfigDB_Section, "DBPass", "");
                        }
                        else
                        {
                            // DBPath holds a full file path, which is split into its parts. For
                            // example, C:\Data\x.mdb gives DB_Name_OLDB "x.mdb" and DB_Path
                            // "C:\Data". The SQL connection fields are then blanked.
                            DBConn.DB_Path = GetIniFileString(ini, Filters.INI_ConfigDB_Section, "DBPath", "");
                            if (!string.IsNullOrEmpty(DBConn.DB_Path))
                            {
                                DBConn.DB_Name_OLDB = Path.GetFileName(DBConn.DB_Path);
                                DBConn.DB_Path = Path.GetDirectoryName(DBConn.DB_Path);
                            }

                            DBConn.DB_Name_SQL = "";
                            DBConn.DB_Server = "";
                            DBConn.DB_User = "";
                            DBConn.DB_Pass = "";
                        }
                        // All RType flags are cleared before matching. That way a single exact,
                        // case-insensitive match of "web", "disk" or "ser" sets one flag. The two
                        // CLIENT flags are left false here.
                        Filters.RTYPE_CLIENT = false;
                        Filters.RTYPE_CLIENT_RALL = false;
                        Filters.RTYPE_WEB = false;
                        Filters.RTYPE_DISK = false;
                        Filters.RTYPE_SERVER = false;
                        if (DBConn.RType.ToLower() == "web") Filters.RTYPE_WEB = true;
                        else if (DBConn.RType.ToLower() == "disk") Filters.RTYPE_DISK = true;
                        else if (DBConn.RType.ToLower() == "ser") Filters.RTYPE_SERVER = true;

                        if (!string.IsNullOrEmpty(DBConn.IsLocal))
                        {
                            // IsLocal "true" also sets RTYPE_SERVER, so RTYPE_WEB and RTYPE_SERVER
                            // can both end up true.
                            if (DBConn.IsLocal.ToLower() == "true")
                            {
                                Filters.RTYPE_SERVER = true;
                            }
                        }

                        RKey.HaveDisk_Folder = DBConn.ROOT_Folder;
                        // In the SQL branch DB_Path is not assigned here, so LOGFolder gets
                        // whatever DB_Path held before.
                        RKey.LOGFolder = DBConn.DB_Path;

                        string sLogLevel = "";
                        // The level is reset to 0 before parsing. A value such as "40000"
                        // overflows Int16 and throws; the exception is swallowed and the level
                        // stays 0.
                        RKey.LOG_LEVEL = 0;
                        try
                        {
                            sLogLevel = GetIniFileString(ini, Filters.INI_ConfigDB_Section, "LogLevel", "0");
                            if (!string.IsNullOrEmpty(sLogLevel)) RKey.LOG_LEVEL = Convert.ToInt16(sLogLevel);
                        }
                        catch { }

                        Manager.DLog = false;
                        sLogLevel = GetIniFileString(ini, Filters.INI_ConfigDB_Section, "DevLog", "False");
                        // Only "true", in any case, turns DevLog on. The value is not trimmed, so
                        // " true" leaves it off.
                        if (sLogLevel.ToLower() == "true") Manager.DLog = true;

                        try
                        {
                            sLogLevel = GetIniFileString(ini, Filters.INI_ConfigDB_Section, "TempLoca", "");
                            // For a blank TempLoca, the first two characters of the startup path
                            // are dropped. For example, C:\App gives \App\Temp\... with no drive
                            // letter.
                            if (!string.IsNullOrEmpty(sLogLevel)) Filters.SERVER_TEMP_PATH = sLogLevel;
                            else Filters.SERVER_TEMP_PATH = Application.StartupPath.Substring(2) + "\\Temp\\EvvaNex";
                        }
                        catch
                        {
                        }
                        Manager.WriteLog("SERVER_TEMP_PATH : " + Filters.SERVER_TEMP_PATH, 0);

                        Manager.Show_Search_Prompt = true;
                        sLogLevel = GetIniFileString(ini, Filters.INI_ConfigDB_Section, "ShowSearchPrompt", "True");
                        if (!string.IsNullOrEmpty(sLogLevel))
                        {
                            // Only "false", after trimming and in any case, turns the prompt off.
                            // "no" or "0" leave it on, and an empty value keeps the default true.
                            if (sLogLevel.Trim().ToLower() == "false") Manager.Show_Search_Prompt = false;
                            else Manager.Show_Search_Prompt = true;
                        }
                        Manager.WriteLog("ShowSearchPrompt : " + Manager.Show_Search_Prompt.ToString(), 0);

                        Filters.REVERSE_SPLIT = true;
                        try
                        {
                            sLogLevel = GetIniFileString(ini, Filters.INI_ConfigDB_Section, "ReverseSplit", "True");
                            if (!string.IsNullOrEmpty(sLogLevel))
                            {
                                // ReverseSplit follows the same rule: only "false" turns it off.
                                if (sLogLevel.Trim().ToLower() == "false") Filters.REVERSE_SPLIT = false;
                                else Filters.REVERSE_SPLIT = true;
                            }
                        }
                        catch
                        {
                        }
                        Manager.WriteLog("REVERSE_SPLIT : " + Filters.REVERSE_SPLIT.ToString(), 0);


                        Filters.REINDEX = true;
                        try
                        {
                            sLogLevel = GetIniFileString(ini, Filters.INI_ConfigDB_Section, "ReIndex", "True");
                            if (!string.IsNullOrEmpty(sLogLevel))
                            {
                                // ReIndex follows the same rule. Its value is logged only when it
                                // is true.
                                if (sLogLevel.Trim().ToLower() == "false") Filters.REINDEX = false;
                                else Filters.REINDEX = true;
                            }
                        }
                        catch
                        {
                        }
                        if (Filters.REINDEX) Manager.WriteLog("REINDEX : " + Filters.REINDEX.ToString(), 0);

                        try
                        {
                            // The default is false, but the same test applies: any non-empty value
                            // other than "false", even "no" or "0", turns it on.
                            Filters.UPDATE_FILEINDEX = false;
                            sLogLevel = GetIniFileString(ini, Filters.INI_ConfigDB_Section, "UpdateFileIndex", "False");
                            if (!string.IsNullOrEmpty(sLogLevel))
                            {
                                if (sLogLevel.Trim().ToLower() == "false") Filters.UPDATE_FILEINDEX = false;
                                else Filters.UPDATE_FILEINDEX = true;
                            }
                        }
                        catch
                        {
                        }
                        Manager.WriteLog("UPDATE_FILEINDEX : " + Filters.UPDATE_FILEINDEX.ToString(), 0);

                        try
                        {
                            // UpdateNulls uses the same test as UpdateFileIndex, so any non-empty
                            // value other than "false" turns it on.
                            Filters.UPDATE_NULL_VALUES = false;
                            sLogLevel = GetIniFileString(ini, Filters.INI_ConfigDB_Section, "UpdateNulls", "False");
                            if (!string.IsNullOrEmpty(sLogLevel))
                            {
                                if (sLogLevel.Trim().ToLower() == "false") Filters.UPDATE_NULL_VALUES = false;
                                else Filters.UPDATE_NULL_VALUES = true;
                            }
                        }
                        catch
                        {
                        }
                        Manager.WriteLog("UpdateNulls : " + Filters.UPDATE_NULL_VALUES.ToString(), 0);

                        Manager.WriteLog("ROOT_Folder : " + RKey.HaveDisk_Folder, 0);
                        try
                        {
                            sLogLevel = GetIniFileString(ini, Filters.INI_ConfigDB_Section, "RestoreLoc", "");
                            // Restore_Location is overridden only by a non-empty RestoreLoc.
                            // Otherwise it keeps its earlier value.
                            if (!string.IsNullOrEmpty(sLogLevel)) Filters.Restore_Location = sLogLevel;
                        }
                        catch
                        {
                        }
                        Manager.WriteLog("Restore_Location : " + Filters.Restore_Location, 0);

                        // Manager.LogLevel is copied after parsing, so it reflects the parsed
                        // result. LogFile is read last, which means the log calls above still use
                        // the previous log file.
                        RKey.LOG_SIZE = 50;
                        Manager.LogLevel = RKey.LOG_LEVEL;
                        Manager.LogFile = GetIniFileString(ini, Filters.INI_ConfigDB_Section, "LogFile", "");
                    }
                    else
                    {
                        // When the file is missing, every setting keeps its previous value.
                        Manager.WriteLog("File not exists - " + Filters.INI_ConfigDB, 0);
                    }
                }
            }
            catch (Exception exc)
            {
                // Anything thrown outside the inner catches stops the reading here. Settings
                // already assigned stay in place.
                Manager.WriteLog("Excp(get_ConfigDB_Info) - " + exc.Message.ToString(), 0);
            }
        }

        #endregion
        //End of the class
    }
}
