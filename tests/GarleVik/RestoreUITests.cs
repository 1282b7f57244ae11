/*
 * Tests the restore window, the restore-all window and the progress window. Each test sets their
 * controls and calls their private handlers through the reflection helpers, then checks two
 * things: the SQL text written to a log file of the test's own, and the static state in Filters,
 * Manager and Counters. The constructor resets the registry values and static filters before every
 * test, and Dispose clears the Manager and Filters flags afterward. Window builds a loaded
 * RestoreUI with its progress timer stopped and logging turned on. Grid fills the file grid with a
 * fixed table, so the grid tests can compare the IDs in the logged UPDATE statements.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using FenneFen;
using GarleVik;
using Microsoft.Win32;
using Xunit;
using static Tests.Reflect;

namespace Tests.GarleVik
{
    // The restore window's jobs, driven through its own handlers. The catalog is the Access one
    // (DBType 0): under Mono its calls fail at once, so each job is checked up to the statements
    // it sends (logged before they run) and the window's own state.
    public class RestoreUITests : IDisposable
    {
        /// <summary>
        /// Scratch folder under the system temp path, holding the log file and the disk and
        /// destination folders some tests create.
        /// </summary>
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "garlevik-test");
        /// <summary>
        /// Window deletes this file each time it builds a form, so Logged holds only what the
        /// current test's window sent.
        /// </summary>
        static readonly string Log = Path.Combine(Folder, "RestoreUI-test.log");
        /// <summary>
        /// The settings key the window reads RestoreFolder and HaveDiskFolder from. It lives under
        /// LocalMachine, so writing it needs write access to that hive.
        /// </summary>
        const string SettingsKey = @"SOFTWARE\Quantum Tech, Inc.\Remote Backup\Settings";

        /// <summary>
        /// xUnit makes a new instance for each fact, so this reset runs before every test.
        /// </summary>
        public RestoreUITests()
        {
            // the settings GarleVikTests lays for Program.Main, then this window's own registry values
            typeof(GarleVikTests).GetMethod("Settings", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            using (var key = Registry.LocalMachine.CreateSubKey(SettingsKey))
            {
                // With false, DeleteValue does not throw when the value is absent. Every test
                // therefore starts without saved folders, and the two tests that write one see
                // only their own.
                key.DeleteValue("RestoreFolder", false);
                key.DeleteValue("HaveDiskFolder", false);
            }
            // Only client mode is on. The restore-all test switches to the "ra" mode itself.
            Filters.RTYPE_CLIENT = true;        // as Program.Main sets it without arguments
            Filters.RTYPE_CLIENT_RALL = Filters.RTYPE_SERVER_RALL = Filters.RTYPE_DISK = Filters.RTYPE_SERVER = Filters.RTYPE_WEB = false;
            Filters.INI_ConfigDB = "";
            Filters.Restore_Location = Filters.HaveDisk_Location = "";
            // Access catalog, as the class comment describes, so the statements are logged and
            // then fail.
            DBConn.DB_Type = 0;
        }

        /// <summary>
        /// Clears the static flags and locations the tests change, so a later test in the same
        /// process starts from the same values.
        /// </summary>
        public void Dispose()
        {
            Manager.RUN_Via_SourceCode = false;
            Manager.Status = Manager.SubStatus = "";
            Manager.Grid_RowClick = Manager.GridEventsInProgress = Manager.DLog = false;
            Filters.Restore_All = Filters.PAUSE_RESTORE = false;
            Filters.Restore_Location = Filters.HaveDisk_Location = "";
        }

        /// <summary>The window after its Load (the load's timer stopped), logging to a file of this test's own.</summary>
        static RestoreUI Window()
        {
            // Reading Handle creates the window and its child controls. ToString only discards the
            // value. The date pickers get their own handles before Load and the tests set their
            // Value.
            var form = new RestoreUI();
            form.Handle.ToString();
            foreach (string picker in new[] { "dtpFrom", "dtpTo" })
                Get<DateTimePicker>(form, picker).Handle.ToString();
            // Raise invokes the Load handler directly instead of showing the form.
            Raise(form, "RestoreUI_Load");
            // Stopped so the tests drive each step of the status machine by hand, with Raise on
            // the tick handler.
            Get<Timer>(form, "tmrProgress").Enabled = false;
            Manager.Status = Manager.SubStatus = "";
            // Logging points here only after Load has run. The delete that follows also drops
            // anything left by an earlier test.
            Manager.LogFile = Log;
            Manager.DLog = true;
            File.Delete(Log);
            // Index 0 is "All" with SetID 0, and index 1 is "Docs" with SetID 4. The tests pick
            // index 1 and expect SetNameID = 4 in the SQL and "Docs" as the set name.
            var sets = Get<ComboBox>(form, "cmbBackupset");       // the sets as BindBackupSets gives them
            sets.ValueMember = "SetID";
            sets.DisplayMember = "SetName";
            sets.DataSource = new List<Set_Names> { new Set_Names { SetID = 0, SetName = "All" }, new Set_Names { SetID = 4, SetName = "Docs" } };
            return form;
        }

        /// <summary>
        /// Empty text when nothing was logged, so DoesNotContain still passes on a window that sent
        /// no statement.
        /// </summary>
        static string Logged => File.Exists(Log) ? File.ReadAllText(Log) : "";

        [Fact]
        public void Search_TakesTheNameSetDateRangeAndLocation_AndStartsTheFolderListing()
        {
            // The range runs from 30 days back to 10 days ahead. en-US formatting matches how the
            // expected filter text writes the dates.
            DateTime from = DateTime.Today.AddDays(-30), to = DateTime.Today.AddDays(10);
            var en = new System.Globalization.CultureInfo("en-US");
            using (var form = Window())
            {
                // The location list order fixes the indexes the tests use: 2 is Have a Disk and 3
                // is Local.
                Assert.Equal(new[] { "All", "Cloud", "Have a Disk", "Local", "Server" }, Get<ComboBox>(form, "cmbBackupLocation").Items.Cast<string>());
                // Two patterns split on the semicolon. The expected filter turns "*.doc" into LIKE
                // '%.doc' and "report" into LIKE '%report%', joined by OR.
                Get<TextBox>(form, "txtSearchString").Text = "*.doc;report";
                Get<ComboBox>(form, "cmbBackupset").SelectedIndex = 1;
                Get<ComboBox>(form, "cmbBackupLocation").SelectedIndex = 3;
                // Date mode index 4 is stored as Date_Search 4. The expected filter shows it as a
                // from-to range.
                Get<ComboBox>(form, "cmbDate").SelectedIndex = 4;
                Get<DateTimePicker>(form, "dtpFrom").Value = from;
                Get<DateTimePicker>(form, "dtpTo").Value = to;
                // With no prompt and no reindex, the click goes straight to the tree without a
                // dialog.
                Manager.Show_Search_Prompt = false;      // BackupSetUp.ini: ShowSearchPrompt=False, ReIndex=False (no questions asked)
                Filters.REINDEX = false;
                // The click only copies the controls into Filters and sets the status. The work
                // continues on timer ticks.
                Raise(form, "btnSearch_Click");
                Assert.Equal("BIND-TREE", Manager.Status);
                Assert.Equal("Docs", Filters.Backup_SetName);
                Assert.Equal(3, Filters.Backup_Location);
                Assert.Equal(4, Filters.Date_Search);
                // Two ticks move the status machine on until the folder query is about to be
                // built.
                Raise(form, "tmrProgress_Tick");
                Raise(form, "tmrProgress_Tick");
                Assert.Equal("BuildQuery Start", Manager.SubStatus);      // next: the folder query, on these filters
                // The end date is pushed to 23:59:59, so files from the whole last day match.
                // Location 3 (Local) appears as a test on the second character of BackupLocation,
                // and set "Docs" appears as SetNameID 4.
                Assert.Equal("(([FileName] LIKE '%.doc') OR ([FileName] LIKE '%report%')) AND  ([SetNameID] = 4) AND  (([DateStamp] >=#" + from.ToString(en) + "#) AND ([DateStamp] <= #"
                    + to.AddHours(23).AddMinutes(59).AddSeconds(59).ToString(en) + "#)) AND  (MID([BackupLocation],2,1)='1') ", (string)Call(form, "get_Filters_Info"));
                // thMain may be null if no thread was started. Join keeps the background work from
                // running on after the form is disposed.
                Get<System.Threading.Thread>(form, "thMain")?.Join();        // the earlier marks' reset
            }
        }

        [Fact]
        public void LatestVersionsView_OnOrBeforeADay_TakesTheWholeDay()
        {
            DateTime day = DateTime.Today.AddDays(-3);
            var en = new System.Globalization.CultureInfo("en-US");
            using (var form = Window())
            {
                Get<ComboBox>(form, "cmbDate").SelectedIndex = 2;          // on or before
                Get<DateTimePicker>(form, "dtpFrom").Value = day;
                // Builds the latest-versions view. Its SQL is only logged, because the Access
                // calls fail.
                Call(form, "Add_Dynamic_Views");
                // On or before a day of 3 days ago: the bound is that day at 23:59:59, together
                // with FC.[Status] = 2.
                Assert.Contains("WHERE FC.[Status] = 2  AND  (FC.[DateStamp] <= #" + day.AddHours(23).AddMinutes(59).AddSeconds(59).ToString(en) + "#) ", Logged);
            }
        }

        [Fact]
        public void Search_OnOrBeforeADay_TakesTheWholeDay_AndLongPathFoldersOfTheSetOnly()
        {
            DateTime day = DateTime.Today.AddDays(-3);
            var en = new System.Globalization.CultureInfo("en-US");
            using (var form = Window())
            {
                Get<TextBox>(form, "txtSearchString").Text = "*.doc;report";
                Get<ComboBox>(form, "cmbBackupset").SelectedIndex = 1;
                Get<ComboBox>(form, "cmbDate").SelectedIndex = 2;          // on or before
                Get<DateTimePicker>(form, "dtpFrom").Value = day;
                // The same end-of-day bound must appear in both the file filter and the long-path
                // query.
                string end = "#" + day.AddHours(23).AddMinutes(59).AddSeconds(59).ToString(en) + "#";
                Assert.Contains("([DateStamp] <= " + end + ")", (string)Call(form, "get_Filters_Info"));
                // 4L is the set ID of "Docs", passed as a long.
                Call(form, "get_LongPathFolders", 4L);                      // the long-path folders of the same search
                // For long paths, each pattern is tried on both SourceFolder and SourceFile. The
                // date filter reaches LongPaths256 only through a subquery on the LPathID values
                // in CATALOG.
                Assert.Contains("From [LongPaths256]  WHERE ((([SourceFolder] LIKE '%.doc') OR ([SourceFile] LIKE '%.doc')) OR (([SourceFolder] LIKE '%report%') OR ([SourceFile] LIKE '%report%'))) AND  ([SetNameID] = 4)"
                    + " AND [LPathID] IN (SELECT LPathID FROM [CATALOG] WHERE  ([DateStamp] <= " + end + ") )", Logged);
            }
        }

        [Fact]
        public void Reindex_EndsItsBatchLoop_WhenTheCatalogCannotBeRead()
        {
            using (var form = Window())
            {
                var next = typeof(RestoreUI).GetField("lngFileIndexCatID", BindingFlags.NonPublic | BindingFlags.Instance);
                // The regular and the long-path reindex batches are both checked, each starting
                // from ID 500.
                foreach (string batch in new[] { "Update_FileIndex_MDB", "Update_FileIndex_MDB_LongPath256" })
                {
                    next.SetValue(form, 500L);          // a batch up to ID 500 was done; the catalog can't be opened now
                    Call(form, batch);
                    Assert.Equal(0L, next.GetValue(form));      // else UpdateDefaultValues' do-while calls it again without end
                }
            }
        }

        [Fact]
        public void TreeFolders_AreMarkedForRestore_AndTheTopNodeTakesEveryDrive()
        {
            using (var form = Window())
            {
                Manager.RUN_Via_SourceCode = true;      // the routines run on the calling thread
                // Latest-only unchecked, so the statements compared are those sent with that
                // option off.
                Get<CheckBox>(form, "chkLatest").Checked = false;
                var tree = Get<TreeView>(form, "tvwSelection");
                // Set to a backslash so the node paths join into real folder paths.
                tree.PathSeparator = "\\";              // as Bind_Folders builds it
                // Builds the tree from two folders on two drives. The top node is Data Files, its
                // children are the drives, and each drive holds its folders.
                Call(form, "Try_New", tree, new List<global::GarleVik.Folders> { new global::GarleVik.Folders { FolderName = @"C:\Data" }, new global::GarleVik.Folders { FolderName = @"D:\Docs" } }, "", false);
                tree.Nodes[0].Nodes[0].Nodes[0].Checked = true;         // Data Files\C:\Data
                // Carriage returns are removed so the trailing newline matches either line ending.
                // The newline also proves nothing followed the plug-in clause when there is no
                // search.
                Assert.Contains(@"UPDATE [CATALOG] SET [Restore] = -1 WHERE ([FileName] LIKE 'C:\Data\%')  AND (([Plugin] = '') Or ([Plugin] IS NULL))" + "\n", Logged.Replace("\r", ""));
                // Checking a folder marks its files and then moves the status machine to the grid
                // binding.
                Assert.Equal("BindGrid", Manager.SubStatus);              // the grid is bound next
                tree.Nodes[0].Checked = true;                              // Data Files: every drive
                // Checking and then unchecking the top node sends a reset whose condition covers
                // both drives, C: and D:, joined by OR.
                tree.Nodes[0].Checked = false;
                Assert.Contains(@"UPDATE [CATALOG] SET [Restore] = 0 WHERE (([FileName] LIKE 'C:\%') OR ([FileName] LIKE 'D:\%'))  AND (([Plugin] = '') Or ([Plugin] IS NULL))", Logged);
            }
        }

        [Fact]
        public void TreeFolder_WithASearch_MarksOnlyItsMatchingFilesOfTheSet()
        {
            using (var form = Window())
            {
                Manager.RUN_Via_SourceCode = true;
                Get<CheckBox>(form, "chkLatest").Checked = false;
                // The two patterns become Filename LIKE clauses joined by OR. Index 1 adds
                // SetNameID = 4 after the folder and plug-in conditions.
                Get<TextBox>(form, "txtSearchString").Text = "*.doc;*.xls";      // either pattern, in the folder and set only
                Get<ComboBox>(form, "cmbBackupset").SelectedIndex = 1;
                var tree = Get<TreeView>(form, "tvwSelection");
                tree.PathSeparator = "\\";
                Call(form, "Try_New", tree, new List<global::GarleVik.Folders> { new global::GarleVik.Folders { FolderName = @"C:\Data" } }, "", false);
                tree.Nodes[0].Nodes[0].Nodes[0].Checked = true;
                Assert.Contains(@"UPDATE [CATALOG] SET [Restore] = -1 WHERE ([FileName] LIKE 'C:\Data\%')  AND (([Plugin] = '') Or ([Plugin] IS NULL)) AND (([Filename] LIKE '%.doc') OR ([Filename] LIKE '%.xls')) AND SetNameID = 4", Logged);
            }
        }

        [Fact]
        public void TopNode_WithASearch_MarksOnlyTheMatchingPlainFiles()
        {
            using (var form = Window())
            {
                Manager.RUN_Via_SourceCode = true;
                Get<CheckBox>(form, "chkLatest").Checked = false;
                Get<TextBox>(form, "txtSearchString").Text = "*.doc";
                var tree = Get<TreeView>(form, "tvwSelection");
                tree.PathSeparator = "\\";
                Call(form, "Try_New", tree, new List<global::GarleVik.Folders> { new global::GarleVik.Folders { FolderName = @"C:\Data" } }, "", false);
                tree.Nodes[0].Checked = true;            // Data Files: the search's files of every drive, no plug-in's
                // With no folder prefix, the condition is the no-plug-in test followed by the
                // search patterns.
                Assert.Contains(@"UPDATE [CATALOG] SET [Restore] = -1 WHERE (([Plugin] = '') Or ([Plugin] IS NULL)) AND (([Filename] LIKE '%.doc'))", Logged);
            }
        }

        /// <summary>Fills the grid as BindGrid_NEW does with the rows of its query (Access types).</summary>
        static SuperGrid Grid(RestoreUI form)
        {
            // The column names and types follow the rows of the grid query, so Grid_Add_Columns
            // and the handlers find what they read.
            var dt = new DataTable();
            dt.Columns.Add("Select", typeof(bool));
            dt.Columns.Add("CatID", typeof(int));
            foreach (string c in new[] { "Filename", "FileSize", "FullPath" }) dt.Columns.Add(c);
            dt.Columns.Add("DateStamp", typeof(DateTime));
            foreach (string c in new[] { "PlugIn", "FILES" }) dt.Columns.Add(c);
            dt.Columns.Add("OrigSize", typeof(double));
            dt.Columns.Add("TotalFiles", typeof(int));
            // One stamp for all three rows, since no test checks dates in the grid.
            DateTime stamp = new DateTime(2026, 1, 5, 10, 0, 0);
            // Two plain files, IDs 71 and 72, each counting as 1 file.
            dt.Rows.Add(false, 71, "a.doc", "1 KB", @"C:\d", stamp, "", "", 1024.0, 1);
            dt.Rows.Add(false, 72, "b.doc", "2 KB", @"C:\d", stamp, "", "", 2048.0, 1);
            // A split file of plug-in "RSplit" counting 3 files. Marking all gives 1 + 1 + 3 = 5
            // selected. Its mark is sent by [BBCatID] instead of [ID].
            dt.Rows.Add(false, 73, "big.vhd", "9 KB", "big.vhd", stamp, "", "RSplit", 9216.0, 3);
            // The handlers read the rows from the private dtFiles field, not from the grid.
            typeof(RestoreUI).GetField("dtFiles", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, dt);
            var grid = Get<SuperGrid>(form, "sgFiles");
            Call(form, "Grid_Add_Columns");
            Call(form, "Add_Header_CheckBox");
            // Lets pending window messages from the column and header setup run before binding.
            Application.DoEvents();
            grid.AutoGenerateColumns = false;
            // Binds through the grid's paging with the form's navigator, as the window itself
            // binds.
            grid.SetPagedDataSource(dt, Get<BindingNavigator>(form, "bindingNavigator1"));
            return grid;
        }

        [Fact]
        public void GridRows_AreMarkedByTheHeaderBox_AndOneByOne()
        {
            using (var form = Window())
            {
                Manager.RUN_Via_SourceCode = true;
                var grid = Grid(form);
                // Cleared so the header box's change is taken as a mark-all and not as a row
                // click.
                Manager.Grid_RowClick = false;
                Get<CheckBox>(form, "checkboxHeader").Checked = true;      // mark all
                // Plain rows are marked together by ID, and the split row by its BBCatID.
                Assert.Contains("UPDATE [CATALOG] SET [Restore] = -1 WHERE [ID] IN (71,72)", Logged);
                Assert.Contains("UPDATE [CATALOG] SET [Restore] = -1 WHERE [BBCatID] IN (73)", Logged);
                // 1 + 1 + 3 = 5 files from the three rows.
                Assert.Equal(5, Counters.Files_Selected);
                grid.CurrentCell = grid[0, 1];        // then unmark b.doc: the click's edit, then its event
                grid.BeginEdit(false);
                ((DataGridViewCheckBoxCell)grid[0, 1]).EditingCellFormattedValue = false;
                Call(form, "sgFiles_CellContentClick", grid, new DataGridViewCellEventArgs(0, 1));
                Assert.Contains("UPDATE [CATALOG] SET [Restore] = 0 WHERE [ID] = 72", Logged);
                // Unmarking b.doc counts one file off: 5 - 1 = 4.
                Assert.Equal(4, Counters.Files_Selected);
                // Once any row is unmarked, the header box no longer shows all marked.
                Assert.False(Get<CheckBox>(form, "checkboxHeader").Checked);
            }
        }

        [Fact]
        public void SelectAll_MarksEveryGridRow_AndUnselectAll_ClearsTheCatalogMarks()
        {
            using (var form = Window())
            {
                Manager.RUN_Via_SourceCode = true;
                Grid(form);
                Manager.Grid_RowClick = false;
                // Runs the select-all step directly, skipping the confirmation the button asks
                // for.
                Call(form, "Grid_CheckAll");        // what the select-all button runs once confirmed
                Assert.Contains("UPDATE [CATALOG] SET [Restore] = -1 WHERE [ID] IN (71,72)", Logged);
                Assert.Contains("UPDATE [CATALOG] SET [Restore] = -1 WHERE [BBCatID] IN (73)", Logged);
                Call(form, "Grid_UncheckAll");
                // Unselect-all clears every mark of either value, 1 or -1, across the catalog and
                // resets RStatus. It is not limited to the grid rows.
                Assert.Contains("UPDATE [CATALOG] SET [RESTORE] = 0, [RStatus] = 0 WHERE (([RESTORE] = 1) OR ([RESTORE] = -1))", Logged);
            }
        }

        [Fact]
        public void SelectAll_AfterTheHeaderBoxTickedEveryRow_KeepsThemMarked()
        {
            using (var form = Window())
            {
                Manager.RUN_Via_SourceCode = true;
                Grid(form);
                Manager.Grid_RowClick = false;
                Get<CheckBox>(form, "checkboxHeader").Checked = true;      // mark all by the header box
                // The header box's statements are dropped, so the checks below see only what
                // select-all sends.
                File.Delete(Log);
                // Cleared again before select-all, as in the other grid tests.
                Manager.Grid_RowClick = false;
                Call(form, "Grid_CheckAll");        // then the select-all button, confirmed
                Assert.Contains("UPDATE [CATALOG] SET [Restore] = -1 WHERE [ID] IN (71,72)", Logged);
                Assert.Contains("UPDATE [CATALOG] SET [Restore] = -1 WHERE [BBCatID] IN (73)", Logged);
                // Rows already ticked by the header box must not be toggled off by select-all.
                Assert.DoesNotContain("SET [Restore] = 0", Logged);
            }
        }

        [Fact]
        public void NextAndPreviousBatch_PageTheCatalogByID()
        {
            using (var form = Window())
            {
                Manager.RUN_Via_SourceCode = true;
                Grid(form);
                // The batch bounds are private static fields shared by every RestoreUI instance.
                var ids = typeof(RestoreUI);
                ids.GetField("lngMinCatID", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 1L);     // a batch of IDs 1..500 is shown
                ids.GetField("lngMaxCatID", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 500L);
                // The click only sets the status. The query is sent on the next tick.
                Raise(form, "btnNextBatch_Click");
                Application.DoEvents();
                Assert.Equal("GE-NextBatch", Manager.Status);
                Raise(form, "tmrProgress_Tick");
                // The next batch takes marked, status-2 plain rows with an ID above the current
                // maximum of 500, in ascending order.
                Assert.Contains("WHERE [Restore] = -1 AND [Status] = 2 AND [BBCatID] = 0  AND ([ID] > 500)  ORDER BY [ID], [Origname]", Logged);
                // Refills the grid before the backward step.
                Grid(form);
                ids.GetField("lngMinCatID", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 501L);
                ids.GetField("lngMaxCatID", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 1000L);
                Raise(form, "btnPrevBatch_Click");
                Application.DoEvents();
                // The tick then runs the batch step this sub-status names.
                Manager.SubStatus = "NB-Start";
                Raise(form, "tmrProgress_Tick");
                // The previous batch takes IDs below the current minimum of 501, in descending
                // order, so the nearest earlier rows come first.
                Assert.Contains("AND ([ID] < 501)  ORDER BY [ID] DESC , [Origname]", Logged);
            }
        }

        [Fact]
        public void HaveDiskFolder_FromTheSettings_IsChosenAtLoad_AndClearedByAnotherLocation()
        {
            string disk = Path.Combine(Folder, "disk");
            Directory.CreateDirectory(disk);
            // Written before the window is built, so its Load reads the folder. The directory
            // exists for the same reason.
            using (var key = Registry.LocalMachine.CreateSubKey(SettingsKey)) key.SetValue("HaveDiskFolder", disk);
            using (var form = Window())
            {
                var locations = Get<ComboBox>(form, "cmbBackupLocation");
                Assert.Equal(2, locations.SelectedIndex);               // Have a Disk
                Assert.Equal(disk, Filters.HaveDisk_Location);
                Assert.Equal(disk, Get<Label>(form, "txtHaveDiskLocation").Text);
                // The search's filter copy keeps both the Have a Disk location and its folder.
                Call(form, "set_Filter_Variables");
                Assert.Equal(2, Filters.Backup_Location);
                Assert.Equal(disk, Filters.HaveDisk_Location);          // kept when the search starts
                // Choosing another location clears the folder in Filters, in RKey and in the
                // registry.
                locations.SelectedIndex = 3;                             // Local
                Assert.Equal("", Filters.HaveDisk_Location);
                Assert.Equal("", RKey.HaveDisk_Folder);
                // The value is left as an empty string, not deleted.
                using (var key = Registry.LocalMachine.OpenSubKey(SettingsKey)) Assert.Equal("", key.GetValue("HaveDiskFolder"));
            }
        }

        [Fact]
        public void RestoreFolder_FromTheSettings_IsTheDestination_UntilOriginalLocationIsChosen()
        {
            string dest = Path.Combine(Folder, "restored");
            Directory.CreateDirectory(dest);
            // The saved destination exists before Load, so Load takes it as the restore location.
            using (var key = Registry.LocalMachine.CreateSubKey(SettingsKey)) key.SetValue("RestoreFolder", dest);
            using (var form = Window())
            {
                var original = Get<CheckBox>(form, "cbRestoretoOG");
                Assert.False(original.Checked);
                Assert.Equal(dest, Filters.Restore_Location);
                Call(form, "set_Filter_Variables");
                Assert.False(Filters.Original_Location);
                // Choosing the original location clears the folder, shows the original-location
                // label and empties the saved value.
                original.Checked = true;
                Assert.Equal("", Filters.Restore_Location);
                Assert.Equal("Original location", Get<Label>(form, "txtRestoreLocation").Text);
                using (var key = Registry.LocalMachine.OpenSubKey(SettingsKey)) Assert.Equal("", key.GetValue("RestoreFolder"));
                // Only this copy of the filters records the choice in Original_Location.
                Call(form, "set_Filter_Variables");
                Assert.True(Filters.Original_Location);
            }
        }
        [Fact]
        public void ResumeCheck_WithForceResumeSetTo1_EndsTheLoad()
        {
            using (var form = Window())
            {
                Manager.RUN_Via_SourceCode = true;
                // A resume file with its section header and ForceResume=1, at the path Filters
                // gives.
                File.WriteAllText(Filters.ResumeRestore_INI, "[" + Filters.ResumeRestore_Section_Name + "]\r\nForceResume=1\r\n");
                try
                {
                    Filters.Resume_Restore = false;             // nothing left half restored: the earlier marks are reset
                    Manager.Status = "LOAD";
                    Manager.SubStatus = "Resume Check";          // as BindBackupSets leaves it
                    // One tick in the load's resume-check step reads the file, sets FORCE_RESUME
                    // and ends the load.
                    Raise(form, "tmrProgress_Tick");
                    Assert.True(Filters.FORCE_RESUME);
                    Assert.Equal("LOAD-End", Manager.SubStatus);
                }
                finally
                {
                    // Deleted and reset even when an assert fails, so no other test sees a forced
                    // resume.
                    File.Delete(Filters.ResumeRestore_INI);
                    Filters.FORCE_RESUME = false;
                }
            }
        }

        /// <summary>
        /// Sets a private instance field on the object's runtime type, for fields the helpers do
        /// not cover.
        /// </summary>
        static void Set(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);

        [Fact]
        public void RestoreAll_Ok_SavesTheChoiceForResume_AndOpensTheProgressWindow()
        {
            Filters.RTYPE_CLIENT = false;
            Filters.RTYPE_CLIENT_RALL = true;      // as Program.Main sets it with "ra"
            string dest = Path.Combine(Folder, "restored");
            Directory.CreateDirectory(dest);
            // The restore-all window is built by hand, without Window, so the restore window's
            // logging setup is not used here.
            using (var form = new RestoreAll())
            {
                form.Handle.ToString();
                foreach (string picker in new[] { "dtpFrom", "dtpTo" })
                    Get<DateTimePicker>(form, picker).Handle.ToString();
                Raise(form, "RestoreAll_Load");
                var sets = Get<ComboBox>(form, "cmbBackupset");
                sets.ValueMember = "SetID";
                sets.DisplayMember = "SetName";
                sets.DataSource = new List<Set_Names> { new Set_Names { SetID = 0, SetName = "All" }, new Set_Names { SetID = 4, SetName = "Docs" } };
                sets.SelectedIndex = 1;
                // Index 3 is saved as BackupLoc=3 and reported as "Local".
                Get<ComboBox>(form, "cmbBkupLocation").SelectedIndex = 3;          // Local
                Filters.Restore_Location = dest;                                     // as the change-location dialog leaves it
                Get<Label>(form, "lblAssignRedirectLocation").Text = dest;
                // The resume file path is read before the click, and the saved choices are checked
                // in it afterward.
                string resume = Filters.ResumeRestore_INI;
                Raise(form, "btnNext_Click");
                // The newest progress window, the one Next opened, is taken from the open forms.
                RestoreProgress progress = Application.OpenForms.OfType<RestoreProgress>().LastOrDefault();
                try
                {
                    Assert.NotNull(progress);
                    Assert.False(form.Visible);
                    Assert.True(Filters.Restore_All);
                    Assert.False(Filters.Original_Location);
                    Assert.Equal(dest, Manager.RedirectLoc_RestoreAll);
                    Assert.Equal("Local", Manager.BkupLoc_RestoreAll);
                    Assert.True(Manager.SKIP_SERVER_AUTH);                               // not from the server: no server login
                    // The set ID 4 from "Docs" reaches the filter the progress window uses.
                    Assert.Contains("(FCL.[SetNameID] = 4)", Filters.RestoreAll_Filters);       // what the progress window reads the catalog by
                    string saved = File.ReadAllText(resume);
                    Assert.Contains("RestoreAll=True", saved);
                    Assert.Contains("SetName=Docs", saved);
                    Assert.Contains("BackupLoc=3", saved);
                    Assert.Contains("RestoreLoc=" + dest, saved);
                }
                finally { progress?.Close(); progress?.Dispose(); }
            }
        }

        [Fact]
        public void Pause_HoldsTheRestoreLoop_UntilResumed()
        {
            using (var form = new RestoreProgress())
            {
                // The elapsed-time stopwatch is started by hand, so the test can check that
                // pausing stops it.
                var sw = Get<System.Diagnostics.Stopwatch>(form, "sw");
                sw.Start();
                Raise(form, "btnPause_Click");
                Assert.True(Filters.PAUSE_RESTORE);
                Assert.Equal("Resume", Get<Button>(form, "btnPause").Text);
                Assert.False(sw.IsRunning);
                // A first batch pending with the catalog update done: the state in which a tick
                // would start restoring.
                Set(form, "bFirstTime", true);
                Filters.Restore_All_DB_Update_Done = true;
                Raise(form, "tmrRestore_Tick");                     // paused: the first batch is not started
                // Still set after the tick, which shows that the paused tick did not start the
                // first batch.
                Assert.True(Get<bool>(form, "bFirstTime"));
                // A second click toggles the pause back off, restores the button text and restarts
                // the stopwatch.
                Raise(form, "btnPause_Click");
                Assert.False(Filters.PAUSE_RESTORE);
                Assert.Equal("Pause", Get<Button>(form, "btnPause").Text);
                Assert.True(sw.IsRunning);
            }
        }

        [Fact]
        public void FailedLog_ListsTheFilesNotRestored_ByStage()
        {
            string failed = Path.Combine(Folder, "Restore_Failed.log");
            // Earlier content that must not survive, because the list rewrites the file.
            File.WriteAllText(failed, "an earlier list\r\n");
            using (var form = new RestoreProgress())
            {
                Set(form, "RestoreFailedlogPath", failed);
                var items = Get<List<RestoreList>>(form, "cRestoreList");
                // a.doc failed to download with a reason, and b.doc failed to decrypt. c.doc has a
                // stage set but no failure flag.
                items.Add(new RestoreList { OrigName = @"C:\d\a.doc", OrigSize = 2048, DOWNLOAD_FAILED = true, Exception = "timed out" });
                items.Add(new RestoreList { OrigName = @"C:\d\b.doc", OrigSize = 10, DECRYPT_FAILED = true });
                items.Add(new RestoreList { OrigName = @"C:\d\c.doc", OrigSize = 10, Stage = 12 });
                // Raises the link handler with no link. The list is written before the viewer is
                // opened.
                Call(form, "lnkNotRestored_LinkClicked", form, new LinkLabelLinkClickedEventArgs(null));     // notepad is not here: the opening fails, logged
                // Only the two flagged rows count as errors. c.doc is not counted.
                Assert.Equal(2, Counters.Restore_Error_Count);
                string list = File.ReadAllText(failed);
                Assert.DoesNotContain("an earlier list", list);
                Assert.Contains("DOWNLOAD FAILED(1)", list);
                // Entry (1) is followed by a size starting with 2, from a.doc's 2048 bytes.
                Assert.Contains(@"(1) => (2", list);
                Assert.Contains(@"=> C:\d\a.doc", list);
                Assert.Contains("=> Reason : timed out", list);
                Assert.Contains("DECRYPT FAILED(1)", list);
                // Entry (2) is followed by b.doc's size of 10.
                Assert.Contains(@"(2) => (10", list);
                Assert.DoesNotContain("c.doc", list);
            }
        }
    }
}
