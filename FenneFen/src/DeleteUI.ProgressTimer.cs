/*
 * A timer tick drives the form's long operations as a string state machine. Each tick reads
 * Manager.Status and Manager.SubStatus, runs the step that matches the pair, and usually moves
 * SubStatus to an "-ing" value first so the same step is not started again on the next tick. Heavy
 * steps run on new threads kept in the thMain or thSub fields when Manager.RUN_Via_SourceCode is
 * false, and inline on the UI thread when it is true. Start steps put the status-strip progress
 * bar into marquee mode and run the stopwatch, and most of them disable the controls; end or
 * complete steps clear the pair, return the bar to an empty continuous state and re-enable the
 * controls. The resume methods save the search filters to an INI file in the startup folder, read
 * them back into the controls, and ask on load whether to reload files still marked for deletion,
 * handing control back to the tick through the BIND-TREE pair.
 */
using System;
using Delimon.Win32.IO;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using Xceed.Zip;
using Xceed.FileSystem;


using VelreVel;



namespace FenneFen
{
    public partial class DeleteUI : Form
    {
        #region ***** Variables *****

        //Multi-threading
        string sMsg1 = "";
        /// <summary>
        /// Node whose subtree is updated in the 'Update SubFolders' step, which also reads its
        /// Level, so it must be assigned before that SubStatus is set. Being static, it is shared
        /// by every DeleteUI instance.
        /// </summary>
        public static TreeNode tnCurrentNode;
        /// <summary>
        /// Static flag; in this file it is only ever cleared, when the 'Grid Header Events'
        /// sequence reaches 'BindGrid Complete'.
        /// </summary>
        static bool bOTHER_EVENT_IN_PROGRESS;


        //Elapsed Time Variables
        //Language
        #endregion ***** Variables *****

        #region  ***** Tick  Event ************************************************
        private void tmrProgress_Tick(object sender, EventArgs e)
        {
            // Every exception from a tick is logged and swallowed, so the timer keeps firing.
            // Because most steps advance SubStatus before doing their work, a step that throws is
            // not retried; the sequence stays at its '-ing' value, which no branch matches.
            try
            {
                // sStatusMain and sStatusSub hold the pair seen on the previous tick, so each
                // change of Status or SubStatus is written to the log once rather than on every
                // tick.
                if (sStatusMain != Manager.Status) Manager.WriteLog("ENH_Status : " + Manager.Status);

                sStatusMain = Manager.Status;
                if (sStatusSub != Manager.SubStatus) Manager.WriteLog("ENH_SubStatus : " + Manager.SubStatus);

                sStatusSub = Manager.SubStatus;

                // The elapsed label is refreshed on every tick from swElapsed, whether or not an
                // operation is running. With bLoadCustom the caption comes from the language file,
                // with 'Elapsed' as the fallback; for example, 1 h 2 min 3 s shows as 'Elapsed :
                // 00:01:02:03'.
                if (bLoadCustom)
                    tsStatusTime.Text = getcultureText(langfile, "GarleVik", "RUI_tsStatusTime", "Elapsed") + " : " + Format_Time(swElapsed.Elapsed);
                else
                    tsStatusTime.Text = "Elapsed : " + Format_Time(swElapsed.Elapsed);

                // The grid search buttons follow the search box. They are hidden while it is
                // disabled, and otherwise shown but enabled only when its text is non-blank after
                // trimming, so a text of only spaces leaves them disabled.
                if (txtSearchFile.Enabled == false)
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

                // For an Access database, while progress is shown and no resume query is running,
                // a zero Files_Selected counter is filled from the database totals, bytes
                // included. show_Resume_Prompt sets bExecutingResumeQUery to keep this copy from
                // happening during its count.
                if (bShowProgress && bExecutingResumeQUery == false)
                {
                    if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                    {
                        if (Counters.Files_Selected == 0)
                        {
                            Counters.Files_Selected = Counters.Files_Selected_FromDB;
                            Counters.Bytes_Selected = Counters.Bytes_Selected_FromDB;
                        }
                    }
                }

                // LOAD runs LOAD-Start, Initiate Connection and Load BackupSets. This handler
                // never sets 'Resume Check' or 'LOAD-End' itself; it only acts once the pair holds
                // one of them.
                if (Manager.Status == "LOAD")
                {
                    if (Manager.SubStatus == "LOAD-Start")
                    {
                        tsProgressBar.Enabled = true;
                        // The stopwatch starts here without a reset, as it does in BIND-TREE, so
                        // elapsed time continues from its previous total. The grid sequences call
                        // Reset before Start.
                        swElapsed.Start();

                        tsProgressBar.Style = ProgressBarStyle.Marquee;

                        tsProgressBar.Minimum = 0;
                        tsProgressBar.Maximum = 100;
                        tsProgressBar.Value = 5;

                        // The connection is made on the next tick rather than here, so the tick
                        // returns first and the marquee and status text can be painted before
                        // Initiate_Connection runs on the UI thread.
                        Manager.SubStatus = "Initiate Connection";
                    }
                    else if (Manager.SubStatus == "Initiate Connection")
                    {
                        // Moving to the '-ing' value before the call keeps any tick that runs
                        // while the call is in progress from starting the connection a second
                        // time.
                        Manager.SubStatus = "Initiating Connection";

                        if (bLoadCustom)
                            AddStatus(getcultureText(langfile, "GarleVik", "statusMSG26", "Initiating Connection") + "...");
                        else
                            AddStatus("Initiating Connection...");
                        // Initiate_Connection runs on the UI thread in both modes. Only after it
                        // returns does the sequence move to loading backup sets.
                        Initiate_Connection();

                        Manager.SubStatus = "Load BackupSets";

                    }
                    else if (Manager.SubStatus == "Load BackupSets")
                    {
                        Manager.SubStatus = "Loading BackupSets";

                        if (bLoadCustom)
                            AddStatus(getcultureText(langfile, "GarleVik", "statusMSG27", "Loading BackupSets") + "...");
                        else
                            AddStatus("Loading BackupSets...");

                        get_Preferences_Info();//ENH

                        // When RUN_Via_SourceCode is false, each loader runs on a new thread
                        // stored in thMain. The field is overwritten by the next assignment
                        // without waiting, so the preference and backup-set threads run at the
                        // same time. When it is true, the same calls run inline, one after the
                        // other.
                        if (Manager.RUN_Via_SourceCode == false)
                        {
                            thMain = new Thread(() => get_Preferences_Info());//ENH
                            thMain.Start();
                        }
                        else
                            get_Preferences_Info();//ENH


                        if (Manager.RUN_Via_SourceCode == false)
                        {
                            thMain = new Thread(() => BindBackupSets());
                            thMain.Start();
                        }
                        else
                            BindBackupSets();

                    }
                    else if (Manager.SubStatus == "Resume Check")
                    {
                        // MessageBox.Show pumps messages, so timer ticks keep arriving while the
                        // prompt is open. Setting 'Resume Checking' first keeps those ticks from
                        // opening a second prompt or starting a second reset.
                        Manager.SubStatus = "Resume Checking";

                        if (string.IsNullOrEmpty(Filters.ResumeDelete_INI) == false)
                        {
                            string sResumeDelIni_File = AppendBS(Application.StartupPath) + Filters.ResumeDelete_INI;

                            if (Delimon.Win32.IO.File.Exists(sResumeDelIni_File))
                            {
                            }
                        }

                        // With Filters.Resume_Delete set, the user is asked whether to reload the
                        // marked files; otherwise the marks are reset straight away, on thMain or
                        // inline.
                        if (Filters.Resume_Delete)
                            show_Resume_Prompt();
                        else
                        {
                            if (Manager.RUN_Via_SourceCode == false)
                            {
                                thMain = new Thread(() => Reset_Marked_Files());
                                thMain.Start();
                            }
                            else
                                Reset_Marked_Files();
                        }


                    }
                    else if (Manager.SubStatus == "LOAD-End")
                    {
                        // Status and SubStatus are cleared before the log line, so the SW-STOP
                        // entry always records empty values.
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
                        // Application.DoEvents processes pending messages, letting the reset bar
                        // and the cleared status text paint before the controls are enabled again.
                        Application.DoEvents();

                        EnableControls(true);
                        
                    }
                }
                else if (Manager.Status == "BIND-TREE")
                {
                    // BIND-TREE steps are BIND-TREE-Start, Show warning, BuildQuery Start, Load
                    // Folders Start, Bind Folders and BIND-TREE-End. show_Resume_Prompt enters at
                    // 'BuildQuery Start', skipping the start and warning steps after preparing the
                    // bar and stopwatch itself.
                    if (Manager.SubStatus == "BIND-TREE-Start")
                    {
                        tsProgressBar.Enabled = true;
                        swElapsed.Start();

                        tsProgressBar.Style = ProgressBarStyle.Marquee;

                        tsProgressBar.Minimum = 0;
                        tsProgressBar.Maximum = 100;
                        tsProgressBar.Value = 5;

                        // Unlike LOAD-Start, this start step disables the controls, and they stay
                        // disabled until BIND-TREE-End.
                        EnableControls(false);

                        Manager.SubStatus = "Show warning";
                    }
                    else if (Manager.SubStatus == "Show warning")
                    {
                        Manager.SubStatus = "Showing warning";
                        // Show_Search_Warning is called once, after SubStatus becomes 'Showing
                        // warning'. No branch here leaves that value, so the move to 'BuildQuery
                        // Start' is made outside this handler.
                        Show_Search_Warning();
                    }
                    else if (Manager.SubStatus == "BuildQuery Start")
                    {
                        // This step does not change SubStatus before calling
                        // BuildQuery_ForBindTree, so it runs again on every tick until the pair
                        // holds something else.
                        if (bLoadCustom)
                            AddStatus(getcultureText(langfile, "GarleVik", "statusMSG28", "Querying folders, Please wait") + "...");
                        else
                            AddStatus("Querying folders, Please wait...");

                        BuildQuery_ForBindTree();
                    }
                    else if (Manager.SubStatus == "Load Folders Start")
                    {
                        Manager.SubStatus = "Load Folders Started";

                        // Loading the folders is the only BIND-TREE step that can leave the UI
                        // thread; the tick returns while that thread runs.
                        if (Manager.RUN_Via_SourceCode == false)
                        {
                            thMain = new Thread(() => Try_Binding_Tree());
                            thMain.Start();
                        }
                        else
                            Try_Binding_Tree();

                    }
                    else if (Manager.SubStatus == "Bind Folders")
                    {
                        Manager.SubStatus = "Binding Folders";

                        // The count message is shown only for a positive Manager.Folders_Count;
                        // with 12 folders the default text is 'Binding #12 folders, Please
                        // wait...'. With zero, the previous status text stays.
                        if (Manager.Folders_Count > 0)
                        {
                            if (bLoadCustom)
                                AddStatus(getcultureText(langfile, "GarleVik", "statusMSG29", "Binding") + " #" + Manager.Folders_Count.ToString() + " " + getcultureText(langfile, "GarleVik", "statusMSG30", "folders, Please wait") + "...");
                            else
                                AddStatus("Binding #" + Manager.Folders_Count.ToString() + " folders, Please wait...");
                        }

                        // Bind_Folders is called on the UI thread in both modes.
                        Bind_Folders();
                    }
                    else if (Manager.SubStatus == "BIND-TREE-End")
                    {
                        // This is the same clean-up as LOAD-End: the pair is cleared, the bar
                        // becomes an empty continuous bar, the stopwatch stops and the controls
                        // are enabled.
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
                        Application.DoEvents();

                        EnableControls(true);
                    }
                }
                else if (Manager.Status == "BIND-GRID")
                {

                    // BIND-GRID begins at 'Mark Files', which only prepares the UI. It resets and
                    // starts the stopwatch, shows the marquee and disables the controls; the grid
                    // work starts at 'BindGrid'.
                    if (Manager.SubStatus == "Mark Files")
                    {
                        Manager.SubStatus = "Marking Files";
                        if (bLoadCustom)
                            AddStatus(getcultureText(langfile, "GarleVik", "statusMSG31", "Updating Files, Please wait") + "...");
                        else
                            AddStatus("Updating Files, Please wait...");

                        tsProgressBar.Enabled = true;
                        swElapsed.Reset();
                        swElapsed.Start();

                        tsProgressBar.Style = ProgressBarStyle.Marquee;

                        tsProgressBar.Minimum = 0;
                        tsProgressBar.Maximum = 100;
                        tsProgressBar.Value = 5;

                        Application.DoEvents();

                        EnableControls(false);

                    }
                    else if (Manager.SubStatus == "BindGrid")
                    {
                        Manager.SubStatus = "BindingGrid";

                        // When Manager.UpdateInProgress is true nothing starts, and since
                        // SubStatus is already 'BindingGrid', the step is not tried again on later
                        // ticks. Otherwise BindGrid_NEW and get_Marked_Count run at the same time.
                        if (Manager.UpdateInProgress == false)//ENH
                        {
                            if (Manager.RUN_Via_SourceCode == false)
                            {
                                // The grid thread is kept in thSub, apart from thMain, so the
                                // count thread started next does not overwrite its reference.
                                // BindGrid_NEW receives Manager.TVChecked as read on the new
                                // thread when it starts.
                                thSub = new Thread(() => BindGrid_NEW(Manager.TVChecked));
                                thSub.Start();
                            }
                            else
                                BindGrid_NEW(Manager.TVChecked);


                            if (Manager.RUN_Via_SourceCode == false)
                            {
                                thMain = new Thread(() => get_Marked_Count());
                                thMain.Start();
                            }
                            else
                                get_Marked_Count();

                            Application.DoEvents();
                        }
                    }
                    else if (Manager.SubStatus == "Get-Marked-Count")
                    {
                        // Runs only the count half of the 'BindGrid' step, again marking the step
                        // as taken before starting it.
                        Manager.SubStatus = "Getting Marked Count";
                        {
                            if (Manager.RUN_Via_SourceCode == false)
                            {
                                thMain = new Thread(() => get_Marked_Count());
                                thMain.Start();
                            }
                            else
                                get_Marked_Count();
                            Application.DoEvents();
                        }

                    }
                    else if (Manager.SubStatus == "Update SubFolders")
                    {
                        Manager.SubStatus = "Updating SubFolders";

                        // CheckChildrenNew receives tnCurrentNode, the checked state from
                        // Manager.TVChecked and the node's depth. With a thread, these are read on
                        // that thread when it starts, so it sees any change made to tnCurrentNode
                        // before then.
                        if (Manager.RUN_Via_SourceCode == false)
                        {
                            thMain = new Thread(() => CheckChildrenNew(tnCurrentNode, Manager.TVChecked, tnCurrentNode.Level));
                            thMain.Start();
                        }
                        else
                            CheckChildrenNew(tnCurrentNode, Manager.TVChecked, tnCurrentNode.Level);
                    }
                    else if (Manager.SubStatus == "BindGrid Complete")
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
                        Application.DoEvents();

                        EnableControls(true);
                        
                    }
                }
                else if (Manager.Status == "GRID-EVENTS")
                {
                    // In GRID-EVENTS, 'GE-Start' prepares the UI and moves to 'GE-Started'. Later
                    // ticks then wait until both Manager.Grid_ProcessA and Manager.Grid_ProcessB
                    // are false before counting.
                    if (Manager.SubStatus == "GE-Start")
                    {
                        Manager.SubStatus = "GE-Started";
                        EnableControls(false);

                        if (bLoadCustom)
                            AddStatus(getcultureText(langfile, "GarleVik", "statusMSG32", "Updating Please wait") + "...");
                        else
                            AddStatus("Updating Please wait...");

                        tsProgressBar.Enabled = true;
                        swElapsed.Reset();
                        swElapsed.Start();

                        tsProgressBar.Style = ProgressBarStyle.Marquee;

                        tsProgressBar.Minimum = 0;
                        tsProgressBar.Maximum = 100;
                        tsProgressBar.Value = 5;

                        Application.DoEvents();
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
                        Application.DoEvents();

                        EnableControls(true);
                    }
                    else if (Manager.Grid_ProcessA == false && Manager.Grid_ProcessB == false)
                    {
                        if (Manager.SubStatus == "GE-Started")
                        {
                            // 'GE-getCount' is set before the count starts, so it starts only
                            // once. The move to 'GE-End' is not made by this handler.
                            Manager.SubStatus = "GE-getCount";
                            if (Manager.RUN_Via_SourceCode == false)
                            {
                                thMain = new Thread(() => get_Marked_Count());
                                thMain.Start();
                            }
                            else
                                get_Marked_Count();
                            Application.DoEvents();
                        }
                    }
                }
                else if (Manager.Status == "GE-NextBatch")
                {
                    // GE-NextBatch loads another batch of grid rows. BindGrid_NEW is always passed
                    // true here, whatever Manager.TVChecked holds, and runs on thSub.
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

                        Application.DoEvents();

                        if (Manager.RUN_Via_SourceCode == false)
                        {
                            thSub = new Thread(() => BindGrid_NEW(true));//ENH
                            thSub.Start();
                        }
                        else
                            BindGrid_NEW(true);//ENH
                        Application.DoEvents();
                    }
                    else if (Manager.SubStatus == "NB-End")
                    {
                        // NB-End clears the pair but then sets the status text to the next-batch
                        // message instead of clearing it, so that text stays visible after the
                        // controls are enabled.
                        Manager.WriteLog("callng NB-End", 0);
                        Manager.Status = "";
                        Manager.SubStatus = "";

                        if (bLoadCustom)
                            AddStatus(getcultureText(langfile, "GarleVik", "statusMSG33", "Loading Next Batch, Please wait"));
                        else
                            AddStatus("Loading Next Batch, Please wait");

                        tsProgressBar.Style = ProgressBarStyle.Continuous;
                        tsProgressBar.Minimum = 0;
                        tsProgressBar.Maximum = 100;
                        tsProgressBar.Value = 0;
                        tsProgressBar.Enabled = false;

                        Manager.WriteLog("SW-STOP : S-" + Manager.Status + "; Ss-" + Manager.SubStatus);
                        swElapsed.Stop();
                        Application.DoEvents();

                        EnableControls(true);

                        // The dashed line, written with level argument 4, separates one finished
                        // operation from the next in the log.
                        Manager.WriteLog("-----------------------------------------------------------------------------------------------",4);
                    }
                }
                else if (Manager.Status == "GRID-FILTER")
                {
                    // GRID-FILTER locks the UI, then runs SearchFile_InGrid on thSub. 'Search
                    // Complete' ends it with the usual clean-up.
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

                        Application.DoEvents();

                        if (Manager.RUN_Via_SourceCode == false)
                        {
                            thSub = new Thread(() => SearchFile_InGrid());
                            thSub.Start();
                        }
                        else
                            SearchFile_InGrid();

                        Application.DoEvents();
                    }
                    else if (Manager.SubStatus == "Search Complete")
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
                        Application.DoEvents();

                        EnableControls(true);

                        Manager.WriteLog("-----------------------------------------------------------------------------------------------", 4);
                    }
                }
                else if (Manager.Status == "Grid Header Events")
                {
                    // In Grid Header Events, GH-Start prepares the UI, GH-UpdateGrid and
                    // GH-GetFilesCount refresh the marked totals, and 'BindGrid Complete' ends the
                    // sequence.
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

                        Application.DoEvents();
                    }
                    else if (Manager.SubStatus == "GH-UpdateGrid")
                    {
                        Manager.SubStatus = "GH-UpdatingGrid";

                        // Manager.Grid_RowClick is set before the count and cleared only at this
                        // sequence's 'BindGrid Complete', so it stays true for the whole update,
                        // even when UpdateInProgress blocks the count.
                        Manager.Grid_RowClick = true;
                        if (Manager.UpdateInProgress == false)
                        {
                            if (Manager.RUN_Via_SourceCode == false)
                            {
                                thMain = new Thread(() => get_Marked_Count());
                                thMain.Start();
                            }
                            else
                                get_Marked_Count();

                            Application.DoEvents();
                        }
                    }
                    else if (Manager.SubStatus == "BindGrid Complete")
                    {
                        // Only SubStatus is cleared here. Status remains 'Grid Header Events', so
                        // later ticks enter this branch and match no step until Status is changed.
                        Manager.SubStatus = "";
                        AddStatus("");

                        tsProgressBar.Style = ProgressBarStyle.Continuous;
                        tsProgressBar.Minimum = 0;
                        tsProgressBar.Maximum = 100;
                        tsProgressBar.Value = 0;
                        tsProgressBar.Enabled = false;

                        Manager.WriteLog("SW-STOP : S-" + Manager.Status + "; Ss-" + Manager.SubStatus);
                        swElapsed.Stop();
                        Application.DoEvents();

                        EnableControls(true);

                        Manager.Grid_RowClick = false;
                        // The tree view and bOTHER_EVENT_IN_PROGRESS are released only here, after
                        // the header update finishes.
                        tvwSelection.Enabled = true;
                        bOTHER_EVENT_IN_PROGRESS = false;


                    }
                    else if (Manager.SubStatus == "GH-GetFilesCount")
                    {
                        Manager.SubStatus = "GH-GettingFilesCount";

                        if (Manager.RUN_Via_SourceCode == false)
                        {
                            thMain = new Thread(() => get_Marked_Count());
                            thMain.Start();
                        }
                        else
                            get_Marked_Count();

                        Application.DoEvents();
                    }
                }

                else if (Manager.Status == "Grid Events")
                {
                    if (Manager.SubStatus == "GE-Start")
                    {
                        Manager.SubStatus = "GE-Started";
                        EnableControls(false);

                        if (bLoadCustom)
                            AddStatus(getcultureText(langfile, "GarleVik", "statusMSG32", "Updating Please wait") + "...");
                        else
                            AddStatus("Updating Please wait...");

                        tsProgressBar.Enabled = true;
                        swElapsed.Reset();
                        swElapsed.Start();

                        tsProgressBar.Style = ProgressBarStyle.Marquee;

                        tsProgressBar.Minimum = 0;
                        tsProgressBar.Maximum = 100;
                        tsProgressBar.Value = 5;

                        Application.DoEvents();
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
                        Application.DoEvents();

                        EnableControls(true);

                        Manager.WriteLog("-----------------------------------------------------------------------------------------------", 4);
                    }
                    else if (Manager.Grid_ProcessA == false && Manager.Grid_ProcessB == false)
                    {
                        if (Manager.SubStatus == "GE-Started")
                        {
                            Manager.SubStatus = "GE-getCount";
                            if (Manager.RUN_Via_SourceCode == false)
                            {
                                thMain = new Thread(() => get_Marked_Count());
                                thMain.Start();
                            }
                            else
                                get_Marked_Count();
                            Application.DoEvents();
                        }
                    }
                }

                else if (Manager.Status == "BindGrid Complete")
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
                    Application.DoEvents();

                    EnableControls(true);

                    Manager.WriteLog("-----------------------------------------------------------------------------------------------",4);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the stack trace is not kept.
                Manager.WriteLog("Excp(tmrProgress_Tick) - " + ex.Message.ToString(), 0);

            }
        }

        #endregion ***** Tick  Event ************************************************

        /// <summary>
        /// Formats a span as days, hours, minutes and seconds, each with at least two digits and
        /// joined by colons. For example, 1 day 2 h 3 min 4 s gives '01:02:03:04'. D2 sets a
        /// minimum width, so 123 days prints as '123'. Returns an empty string if formatting
        /// throws.
        /// </summary>
        private string Format_Time(TimeSpan t)
        {
            string sFormat = "";
            try
            {
                sFormat = string.Format("{0:D2}:{1:D2}{2:D2}{3:D2}",
                                t.Days,
                                t.Hours,
                                t.Minutes,
                                t.Seconds);
                sFormat = string.Format("{0:D2}:{1:D2}:{2:D2}:{3:D2}",
                                t.Days,
                                t.Hours,
                                t.Minutes,
                                t.Seconds);
            }
            catch
            {

            }
            return sFormat;
        }

        #region Resume ************************************************

        /// <summary>
        /// Asks whether to reload the files still marked for deletion. It runs on the UI thread
        /// from the 'Resume Check' step. On Yes it restores the saved filters, counts the marked
        /// files and hands the tick the BIND-TREE pair; on No it clears Resume_Delete, removes the
        /// resume data and resets the marks.
        /// </summary>
        private void show_Resume_Prompt()
        {
            try
            {
                Manager.WriteLog("Calling show_Resume_Prompt()...");

                // Filters.USE_MULTICORE is forced off first; both branches below test it.
                Filters.USE_MULTICORE = false;

                sMsg1 = "You have some files marked for Delete, Do you want to load those files?";
                sMsg2 = "Resume Delete";

                // The bar is put into an idle continuous state so it is not animating behind the
                // question.
                tsProgressBar.Style = ProgressBarStyle.Continuous;
                tsProgressBar.Minimum = 0;
                tsProgressBar.Maximum = 100;
                tsProgressBar.Value = 0;
                tsProgressBar.Enabled = false;

                if (MessageBox.Show(sMsg1, sMsg2, MessageBoxButtons.YesNo) == DialogResult.Yes)
                {

                    tsProgressBar.Enabled = true;
                    swElapsed.Start();

                    tsProgressBar.Style = ProgressBarStyle.Marquee;

                    tsProgressBar.Minimum = 0;
                    tsProgressBar.Maximum = 100;
                    tsProgressBar.Value = 5;

                    Application.DoEvents();

                    // For an Access database, Add_Dynamic_Views runs before the filters are
                    // restored and the count starts.
                    if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                        Add_Dynamic_Views();

                    // get_Resume_Info fills the search controls from the INI, so they show the
                    // saved filters before the count and the folder query start.
                    get_Resume_Info();

                    if (Filters.USE_MULTICORE == false)
                    {
                        // bExecutingResumeQUery stops the tick from copying database totals into
                        // the selection counters while this count runs.
                        bExecutingResumeQUery = true;

                        if (Manager.RUN_Via_SourceCode == false)
                        {
                            thMain = new Thread(() => get_Marked_Count());
                            thMain.Priority = ThreadPriority.Normal;
                            thMain.Start();
                        }
                        else
                            get_Marked_Count();
                    }

                    // The pair is set last, so the next tick runs the folder query. Status goes
                    // straight to 'BuildQuery Start', which skips the BIND-TREE start and warning
                    // steps.
                    Manager.Status = "BIND-TREE";
                    Manager.SubStatus = "BuildQuery Start";

                    bShowProgress = true;
                }
                else
                {
                    // Clearing Resume_Delete means a later 'Resume Check' resets the marks without
                    // asking again.
                    Filters.Resume_Delete = false;

                    #region ***** Reset Marked Files *****

                    AddStatus("Reset Marked Files...");

                    string sIni_File = AppendBS(Application.StartupPath) + Filters.ResumeDelete_INI;

                    if (Delimon.Win32.IO.File.Exists(sIni_File))
                    {
                    }

                    tsProgressBar.Enabled = true;
                    swElapsed.Start();

                    tsProgressBar.Style = ProgressBarStyle.Marquee;

                    tsProgressBar.Minimum = 0;
                    tsProgressBar.Maximum = 100;
                    tsProgressBar.Value = 5;

                    Application.DoEvents();

                    // With SQL Server and multicore on, the databases named in Manager.lstDTemp
                    // are dropped one by one, then F_RBBACKUP, and then every row of the DTemp
                    // table is deleted.
                    if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL && Filters.USE_MULTICORE)
                    {
                        string sql = "";
                        int iRetVal1 = 0;

                        get_RTemp_Info();

                        if (Manager.lstDTemp != null)
                        {
                            if (Manager.lstDTemp.Count > 0)
                            {
                                foreach (DTemp dt in Manager.lstDTemp)
                                {
                                    try
                                    {
                                        string sDBName = dt.DBName ?? "";
                                        // The name is escaped twice: single quotes are doubled for
                                        // the string literal and ']' is doubled for the bracketed
                                        // identifier, so a]b becomes [a]]b]. A null name becomes
                                        // empty. A failure on one name is logged and the loop
                                        // moves on to the next.
                                        sql = "IF EXISTS(SELECT * FROM SYS.DATABASES  WHERE [NAME] = '" + sDBName.Replace("'", "''") + "') DROP DATABASE [" + sDBName.Replace("]", "]]") + "]";
                                        iRetVal1 = set_Data(sql);
                                    }
                                    catch (Exception ex)
                                    {
                                        Manager.WriteLog("Excp(show_Resume_Prompt) - " + ex.Message.ToString(), 0);
                                    }
                                }
                            }
                        }

                        sql = "IF EXISTS(SELECT * FROM SYS.DATABASES WHERE [NAME] = 'F_RBBACKUP ') DROP DATABASE F_RBBACKUP";
                        iRetVal1 = set_Data(sql);

                        // DTemp rows are deleted after the databases are dropped.
                        sql = "DELETE FROM [RBBACKUP].dbo.[DTemp];";
                        iRetVal1 = set_Data(sql);
                    }

                    //Delete _Resume_Gather INI file
                    try
                    {
                        // The resume INI is deleted so that get_Resume_Info finds nothing to
                        // restore. A failed delete is only logged, and the reset still runs.
                        sIni_File = AppendBS(Application.StartupPath) + Filters.ResumeDelete_INI;
                        if (Delimon.Win32.IO.File.Exists(sIni_File))
                        {
                            Manager.WriteLog("DELETING - " + sIni_File);
                            Delimon.Win32.IO.File.Delete(sIni_File);
                        }
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(show_Resume_Prompt) - " + ex.Message.ToString(), 0);
                    }

                    // Reset_Marked_Files starts last, after the resume data is gone.
                    if (Manager.RUN_Via_SourceCode == false)
                    {
                        thMain = new Thread(() => Reset_Marked_Files());
                        thMain.Start();
                    }
                    else
                        Reset_Marked_Files();
                    #endregion ***** Reset Marked Files *****

                }


            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(show_Resume_Prompt) - " + ex.Message.ToString(), 0);

            }
        }

        /// <summary>
        /// Copies the saved filters from the resume INI into the search controls. If
        /// Filters.ResumeDelete_INI is empty or the file is absent, nothing changes. Any exception,
        /// such as a non-numeric index for Convert.ToInt16 or an index beyond a combo's items, is
        /// logged and leaves the remaining controls as they were.
        /// </summary>
        private void get_Resume_Info()
        {
            try
            {
                Manager.WriteLog("Calling get_Resume_Info()...");

                if (string.IsNullOrEmpty(Filters.ResumeDelete_INI) == false)
                {
                    string sFilePath = AppendBS(Application.StartupPath) + Filters.ResumeDelete_INI;
                    if (Delimon.Win32.IO.File.Exists(sFilePath))
                    {
                        string sLoad = "";

                        sLoad = GetIniFileString(sFilePath, Filters.ResumeDelete_Section_Name, "SearchString", "");
                        // A blank saved search string falls back to '*.*', matching every file.
                        if (string.IsNullOrEmpty(sLoad.Trim()) == false)
                            txtSearchString.Text = sLoad.Trim();
                        else
                            txtSearchString.Text = "*.*";
                           
                        // Backupset
                        sLoad = GetIniFileString(sFilePath, Filters.ResumeDelete_Section_Name, "SetName", "");
                        // The saved set name is compared exactly with each item's displayed text,
                        // and the first match is selected. No match leaves the selection
                        // unchanged, while a blank name selects the first item.
                        if (string.IsNullOrEmpty(sLoad.Trim()) == false)
                        {
                            for (int i = 0; i < cmbBackupset.Items.Count; i++)
                            {
                                string sStr = cmbBackupset.GetItemText(cmbBackupset.Items[i]);
                                if (sStr == sLoad.Trim())
                                {
                                    cmbBackupset.SelectedIndex = i;
                                    break;
                                }
                            }
                        }
                        else
                            cmbBackupset.SelectedIndex = 0;

                        // PRDelete
                        sLoad = GetIniFileString(sFilePath, Filters.ResumeDelete_Section_Name, "DeleteLoc", "0");
                        // DeleteLoc and DateSearch are stored as combo indexes, so '2' selects the
                        // third item; a missing key reads as '0'.
                        if (string.IsNullOrEmpty(sLoad) == false)
                            cmbDeleteLocation.SelectedIndex = Convert.ToInt16(sLoad);
                        else
                            cmbDeleteLocation.SelectedIndex = 0;

                        // DateSearch
                        sLoad = GetIniFileString(sFilePath, Filters.ResumeDelete_Section_Name, "DateSearch", "0");
                        if (string.IsNullOrEmpty(sLoad.Trim()) == false)
                            cmbDate.SelectedIndex = Convert.ToInt16(sLoad);
                        else
                            cmbDate.SelectedIndex = 0;

                        // Index 0 means no date filter, so DateFrom is read only for other indexes
                        // and DateTo only for index 4. A blank date falls back to the current
                        // time, matching what set_Resume_Info writes.
                        if (cmbDate.SelectedIndex != 0)
                        {
                            sLoad = GetIniFileString(sFilePath, Filters.ResumeDelete_Section_Name, "DateFrom", "");
                            if (string.IsNullOrEmpty(sLoad.Trim()) == false)
                                dtpFrom.Text = sLoad;
                            else
                                dtpFrom.Text = DateTime.Now.ToString();

                            if (cmbDate.SelectedIndex == 4)
                            {
                                sLoad = GetIniFileString(sFilePath, Filters.ResumeDelete_Section_Name, "DateTo", "");
                                if (string.IsNullOrEmpty(sLoad.Trim()) == false)
                                    dtpTo.Text = sLoad;
                                else
                                    dtpTo.Text = DateTime.Now.ToString();
                            }
                        }

                        // ExceptMaxVer
                        chkLatest.Checked = Convert.ToBoolean(GetIniFileString(sFilePath, Filters.ResumeDelete_Section_Name, "OMRV", "False"));
                        // OMRV and EMRV hold the 'True' or 'False' text written by bool.ToString,
                        // and read as False when the key is absent. Convert.ToBoolean ignores case
                        // when it parses them.
                        chkExceptLatest.Checked = Convert.ToBoolean(GetIniFileString(sFilePath, Filters.ResumeDelete_Section_Name, "EMRV", "False"));
                    }
                }

            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(get_Resume_Info) - " + ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Writes the current search controls to the resume INI, the reverse of get_Resume_Info,
        /// using the same section and keys. The old file is deleted first, so a key not written
        /// this time, such as DateTo when the date index is not 4, cannot remain from an earlier
        /// save.
        /// </summary>
        private void set_Resume_Info()
        {
            try
            {
                Manager.WriteLog("Calling set_Resume_Info()...");

                //Delete _Resume_Gather INI file

                string sIni_File = AppendBS(Application.StartupPath) + Filters.ResumeDelete_INI;

                if (Delimon.Win32.IO.File.Exists(sIni_File))
                {
                    Manager.WriteLog("DELETING - " + sIni_File);
                    Delimon.Win32.IO.File.Delete(sIni_File);
                }


                // IniFile writes into the path just cleared, so the file is built fresh from the
                // values below.
                IniFile oINI = new IniFile(sIni_File);

                oINI.IniWriteValue(Filters.ResumeDelete_Section_Name, "SearchString", txtSearchString.Text.Trim());
                oINI.IniWriteValue(Filters.ResumeDelete_Section_Name, "SetName", cmbBackupset.Text.Trim());
                oINI.IniWriteValue(Filters.ResumeDelete_Section_Name, "DeleteLoc", cmbDeleteLocation.SelectedIndex.ToString());
                oINI.IniWriteValue(Filters.ResumeDelete_Section_Name, "DateSearch", cmbDate.SelectedIndex.ToString());
                // Dates are saved as the pickers' display text, and only when a date filter is
                // chosen, mirroring the indexes get_Resume_Info checks when reading them back.
                if (cmbDate.SelectedIndex != 0)
                {
                    oINI.IniWriteValue(Filters.ResumeDelete_Section_Name, "DateFrom", dtpFrom.Text.ToString());
                    if (cmbDate.SelectedIndex == 4)
                        oINI.IniWriteValue(Filters.ResumeDelete_Section_Name, "DateTo", dtpTo.Text.ToString());
                }

                // The checkboxes are stored as bool.ToString text, which Convert.ToBoolean reads
                // back in get_Resume_Info.
                oINI.IniWriteValue(Filters.ResumeDelete_Section_Name, "OMRV", chkLatest.Checked.ToString());
                oINI.IniWriteValue(Filters.ResumeDelete_Section_Name, "EMRV", chkExceptLatest.Checked.ToString());

            }
            catch (Exception ex)
            {
                // A failure partway through leaves a partly written INI, since the old file was
                // already deleted; the error is only logged.
                Manager.WriteLog("Excp(set_Resume_Info) - " + ex.Message.ToString(), 0);

            }
        }



        #endregion Resume ************************************************


    }
}
