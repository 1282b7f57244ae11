/*
 * Tests drive the FenneFen delete program's two forms, DeleteUI for the search and marking and
 * DeleteProgress for the deletes, through the Reflect helpers Call, Get and Raise. Most settings
 * live in static fields of Filters, Preferences, DBConn, Manager and RKey, which every test
 * shares. The constructor resets the common ones, and tests that change others restore them in
 * finally blocks. Because the catalog calls fail, the SQL checks read the statements that the
 * forms write to Manager.LogFile. StartServer launches one FTP server process on a fixed port, and
 * later tests reuse it while it runs.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using FenneFen;
using GarleVik;
using Microsoft.Win32;
using Xunit;
using static Tests.Reflect;

namespace Tests.FenneFen
{
    /// <summary>
    /// The delete program (FenneFen) through its own forms and routines. The catalog (SQL Server or
    /// Access) does not run here, so the tests give DeleteProgress its work items directly, as its
    /// batch loader does, and check the stored copies it removes: on the stand-in FTP server
    /// (stubs/FtpServer), in the local, shared and have-a-disk folders.
    /// </summary>
    public class FenneFenTests : IDisposable
    {
        /// <summary>
        /// A fixed folder under the temp path, so it is reused from run to run; each test writes
        /// its own set subfolders.
        /// </summary>
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "fennefen-test");
        static readonly string ServerRoot = Path.Combine(Folder, "ftproot");
        const int Port = 2127;
        /// <summary>
        /// One server process for the whole test run. StartServer leaves it running between tests.
        /// </summary>
        static Process server;

        /// <summary>
        /// xUnit runs this before every test, so these static settings start the same in each one.
        /// </summary>
        public FenneFenTests()
        {
            Directory.CreateDirectory(Folder);
            Manager.LogFile = Path.Combine(Folder, "DeleteLog.log");
            Manager.RUN_Via_SourceCode = true;      // the routines run on the calling thread
            // No catalog server runs here: the catalog updates after each delete fail at once and are logged.
            DBConn.DB_Type = 1;
            // Port 1 on the loopback address and a one-second timeout keep every failing catalog
            // connection short.
            DBConn.Conn_String = "Data Source=127.0.0.1,1;Initial Catalog=RBBACKUP;User ID=sa;Password=none;Connect Timeout=1";
            // Index 0 of the delete window's location list, "All", as the list checked in
            // DeleteWindow_IsBuiltWithItsControlsAndLocations shows.
            Filters.Delete_Location = 0;
            Filters.IsMultipleSessionDelete = false;
            // Empty locations mean a test touches only the folders it sets itself.
            Filters.HaveDisk_Location = Filters.Local_Location = Filters.Cloud_Location = "";
        }

        public void Dispose() { }

        /// <summary>The stand-in backup server on 127.0.0.1:Port, account backup/backup/backup, and the client's settings for it.</summary>
        static void StartServer()
        {
            // The client settings are written on every call, because some tests change them and
            // restore them afterwards.
            Preferences.ServerURL = "127.0.0.1";
            Preferences.FTPPort = Port.ToString();
            Preferences.FTPLogin = Preferences.FTPPassword = Preferences.Authentication = "backup";
            // The settings key's ClientDB value points at the test folder.
            using (var key = Registry.LocalMachine.CreateSubKey(@"Software\FennoVik, Inc.\Remote Backup\Settings")) key.SetValue("ClientDB", Folder);     // as an installed client's
            if (server != null && !server.HasExited) return;
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FtpServer.exe");
            // Unlike in PurgeServer, the whole "root=..." argument is quoted, so the path may hold
            // spaces.
            server = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" port=" + Port + " \"root=" + ServerRoot + "\" user=backup;backup;backup") { UseShellExecute = false });
            // No fixture disposes the process, so it is killed when the domain unloads or the
            // process exits.
            EventHandler stop = (s, e) => { try { server.Kill(); } catch { } };
            AppDomain.CurrentDomain.DomainUnload += stop;
            AppDomain.CurrentDomain.ProcessExit += stop;
            // Polls up to 50 times, 100 ms apart (about 5 s), and returns at the first accepted
            // connection. If none is accepted, it returns without an error and the test fails
            // later.
            for (int i = 0; i < 50; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) return; } catch (SocketException) { Thread.Sleep(100); }
            }
        }

        /// <summary>A stored file as Add_To_Collection makes it, with the places that hold it.</summary>
        static DeleteList Item(long catID, string subFolder, string storeName, bool server = false, bool local = false, bool cloud = false, bool haveDisk = false)
        {
            // The sub-folder is wrapped as "/set1/". The four trailing flags local, cloud, server
            // and haveDisk say which places hold the copy.
            return new DeleteList(catID, 0, 0, DateTime.Now, DateTime.Now, 1, ".txt", "/" + subFolder + "/", "1111", false, true, 0, "", 0, 0, "a.txt", @"C:\data\a.txt",
                storeName, @"C:\data\a.txt", "", 0, 0, 0, "", "", "", "", "Set1", 10, 10, 0, false, 0, "00000", "", "", 0, 0, 0, 0, 0,
                local, cloud, server, haveDisk, false, false, false, false, 0, 0, 0, 0, 0);
        }

        /// <summary>
        /// Builds root/subFolder/storeName, for example ServerRoot/set1/S1.zqx, which is the path
        /// the server sees for an item with sub-folder "/set1/".
        /// </summary>
        static string Stored(string root, string subFolder, string storeName)
        {
            string dir = Path.Combine(root, subFolder);
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, storeName);
            File.WriteAllText(file, "stored copy");
            return file;
        }

        [Fact]
        public void DeleteWindow_IsBuiltWithItsControlsAndLocations()
        {
            using (var form = new DeleteUI())
            {
                Call(form, "BindBackupLocation");
                var locations = Get<ComboBox>(form, "cmbDeleteLocation");
                // This order fixes the indices the other tests use: 1 is Local, 3 is Server and 7
                // is HaveDisk.
                Assert.Equal(new[] { "All", "Local", "Cloud", "Server", "AmazonS3", "GDrive", "Wasabi", "HaveDisk", "Dropbox" }, locations.Items.Cast<string>());
                Assert.NotNull(Get<SuperGrid>(form, "sgFiles"));
                Assert.NotNull(Get<TreeView>(form, "tvwSelection"));
            }
        }

        [Fact]
        public void SingleSession_DeletesTheFileFromTheServer()
        {
            StartServer();
            string file = Stored(ServerRoot, "set1", "S1.zqx");
            using (var form = new DeleteProgress())
            {
                // Index 3, Server, so only the server copy is deleted.
                Filters.Delete_Location = 3;
                var item = Item(11, "set1", "S1.zqx", server: true);
                Call(form, "Delete_All_Locations", item, false, "", false);
                Assert.False(File.Exists(file));
            }
        }

        [Fact]
        public void MultiSession_DeletesTheQueuedFilesFromTheServer()
        {
            StartServer();
            Global.Ftpsessions = null;      // the sessions array is shared by the programs: none from another test's server
            string f1 = Stored(ServerRoot, "set2", "M1.zqx"), f2 = Stored(ServerRoot, "set2", "M2.zqx");
            using (var form = new DeleteProgress())
            {
                Filters.Delete_Location = 3;
                // Two sessions for the two queued items.
                Filters.IsMultipleSessionDelete = true;
                Filters.MultipleSessionDeleteCount = 2;
                var items = new[] { Item(21, "set2", "M1.zqx", server: true), Item(22, "set2", "M2.zqx", server: true) }.ToList();
                // The items go straight into lstDelColl, as the batch loader would leave them.
                Get<System.Collections.Generic.List<DeleteList>>(form, "lstDelColl").AddRange(items);
                Call(form, "MultipleSessionDelete");
                // The deletes may finish after MultipleSessionDelete returns, so this waits up to
                // 100 × 100 ms (10 s) for both files to go.
                for (int i = 0; i < 100 && (File.Exists(f1) || File.Exists(f2)); i++) Thread.Sleep(100);
                Assert.False(File.Exists(f1));
                Assert.False(File.Exists(f2));
                Assert.True(Filters.SESSION_BATCH_COMPLETED);
            }
        }

        [Fact]
        public void MultiSession_StillDeletesWhileAnEarlierQueueIsPending()
        {
            Filters.Local_Location = Path.Combine(Folder, "local");
            string local = Stored(Filters.Local_Location, "set8", "Q1.zqx");
            using (var form = new DeleteProgress())
            {
                Filters.IsMultipleSessionDelete = true;
                // Cleared first, so a true value at the end shows that this run set it.
                Filters.SESSION_BATCH_COMPLETED = false;
                var queue = Get<global::FenneFen.FtpSession>(form, "objSession").deleteQueue;      // an earlier batch's server item still queued
                // The queued server item needs no server; only its presence in the queue matters.
                queue.Enqueue(new global::FenneFen.FtpDownload { RemotePath = "P1.zqx", SubFolder = "set8", lstItem = Item(80, "set8", "P1.zqx", server: true) });
                try
                {
                    Get<System.Collections.Generic.List<DeleteList>>(form, "lstDelColl").Add(Item(81, "set8", "Q1.zqx", local: true));
                    Call(form, "MultipleSessionDelete");
                }
                finally { while (queue.TryDequeue(out _)) { } }
                Assert.False(File.Exists(local));
                Assert.True(Filters.SESSION_BATCH_COMPLETED);
            }
        }

        [Fact]
        public void LocalSharedAndHaveDiskCopies_AreDeleted()
        {
            Filters.Local_Location = Path.Combine(Folder, "local");
            Filters.Cloud_Location = Path.Combine(Folder, "shared");
            Filters.HaveDisk_Location = Path.Combine(Folder, "disk");
            string local = Stored(Filters.Local_Location, "set3", "L1.zqx"), shared = Stored(Filters.Cloud_Location, "set3", "L1.zqx"), disk = Stored(Filters.HaveDisk_Location, "set3", "L1.zqx");
            using (var form = new DeleteProgress())
            {
                var item = Item(31, "set3", "L1.zqx", local: true, cloud: true, haveDisk: true);
                // Delete_Location is still 0 (All) from the constructor, so all three flagged
                // copies are deleted, and the call returns true.
                Assert.True((bool)Call(form, "Delete_All_Locations", item, false, "", false));
                Assert.False(File.Exists(local) || File.Exists(shared) || File.Exists(disk));
            }
        }

        [Fact]
        public void OneLocationChosen_LeavesTheOtherCopies()
        {
            Filters.Local_Location = Path.Combine(Folder, "local");
            Filters.HaveDisk_Location = Path.Combine(Folder, "disk");
            string local = Stored(Filters.Local_Location, "set4", "H1.zqx"), disk = Stored(Filters.HaveDisk_Location, "set4", "H1.zqx");
            using (var form = new DeleteProgress())
            {
                Filters.Delete_Location = 7;     // HaveDisk in the delete window's location list
                Call(form, "Delete_All_Locations", Item(41, "set4", "H1.zqx", local: true, haveDisk: true), false, "", false);
                Assert.False(File.Exists(disk));
                // The local copy stays because only HaveDisk was chosen.
                Assert.True(File.Exists(local));
            }
        }

        [Fact]
        public void BatchLoader_TakesThePlacesFromTheLocationFlags()
        {
            var dt = new DataTable();
            foreach (string c in new[] { "ID", "StoreName", "SubFolder", "BackupLocation", "CloudBackupLocation", "OrigName", "Patch" }) dt.Columns.Add(c);
            dt.Rows.Add("51", "A.zqx", "/s/", "1000", "10010", @"C:.txt", "0");     // server; S3 and Wasabi
            dt.Rows.Add("52", "B.zqx", "/s/", "0110", "00001", @"C:.txt", "1");     // local and shared; Dropbox
            // With a HaveDisk folder set, the assertions expect HaveDisk on the row that has the
            // server flag and not on the other row.
            Filters.HaveDisk_Location = Path.Combine(Folder, "disk");
            using (var form = new DeleteProgress())
            {
                Call(form, "Add_To_Collection", dt.CreateDataReader());
                var list = Get<System.Collections.Generic.List<DeleteList>>(form, "cDeleteList");
                Assert.Equal(2, list.Count);
                Assert.True(list[0].Server && list[0].HaveDisk && list[0].AmazonS3 && list[0].Wasabi && !list[0].Local && !list[0].Dropbox);
                Assert.True(list[1].Local && list[1].Cloud && list[1].Dropbox && !list[1].Server && !list[1].HaveDisk && list[1].Patch == 1);
                // The loader clears its fetching flag once the rows are read.
                Assert.False(Get<bool>(form, "bFetchingItemsFromDB"));
            }
        }

        [Fact]
        public void TempDBBatch_IsLoadedIntoTheDeleteList()
        {
            var dt = new DataTable();       // the columns of getData_TempDB's query
            foreach (string c in ("ID SetNameID Extension File Attributes Filename OrigName StoreName LongPathID OrigSize PrepSize EncryptMethod SubFolder Patch PatchName FullPFolder " +
                "Plugin BackupLocation DependentFolder LPathID Split BitBackupModule RStatus SplitCount CloudBackupLocation S3ID DBXID ODID GDID OneDriveFileID GoogleDriveFileID BasePatchName BBCatID").Split(' '))
                dt.Columns.Add(c);
            // Row 91's BackupLocation "0100" gives Local, and its CloudBackupLocation "00010"
            // gives Wasabi, as in the batch loader test. Row 92 has an empty CloudBackupLocation.
            dt.Rows.Add("91", "1", ".txt", "a.txt", null, "a.txt", @"C:\d\a.txt", "T1.zqx", "0", "10", "10", "0", "/s/", "0", "", "", "", "0100", "", "0", "false", "0", "0", "0", "00010", "0", "0", "0", "0", "", "", "", "0");
            dt.Rows.Add("92", "1", ".txt", "b.txt", null, "b.txt", @"C:\d\b.txt", "T2.zqx", "0", "10", "10", "0", "/s/", "0", "", "", "", "1000", "", "0", "false", "0", "0", "0", "", "0", "0", "0", "0", "", "", "", "0");
            using (var form = new DeleteProgress())
            {
                Call(form, "AppendList", dt);
                var list = Get<System.Collections.Generic.List<DeleteList>>(form, "cDeleteList");
                Assert.Equal(new long[] { 91, 92 }, list.Select(x => x.CatID));
                Assert.True(list[0].Local && list[0].Wasabi && !list[0].Server && list[0].StoreName == "T1.zqx");
                Assert.True(list[1].Server && !list[1].Local);
            }
        }

        [Fact]
        public void Pause_StopsTheDeleteTimer()
        {
            using (var form = new DeleteProgress())
            {
                // The pause flag is static, so it is cleared in finally even when the tick throws.
                Filters.PAUSE_RESTORE = true;
                try { Call(form, "tmrDelete_Tick", form, EventArgs.Empty); }
                finally { Filters.PAUSE_RESTORE = false; }
                // bFirstTime is still set after the paused tick, which is how the test tells that
                // the tick did no work.
                Assert.True(Get<bool>(form, "bFirstTime"));
            }
        }

        [Fact]
        public void VersionedFile_ReadsItsOwnVersions()
        {
            using (var form = new DeleteProgress())
            {
                var item = Item(61, "set6", "V1.zqx", local: true);
                item.Patch = 1;
                Call(form, "Delete_Routine", item);
                Assert.Equal(1, item.PatchInfo);      // its versions are being read (the catalog query itself fails here)
                Assert.Contains("gPIQ:N: " + item.OrigName, File.ReadAllText(Manager.LogFile));    // the version query is built for this item
            }
        }

        [Fact]
        public void Login_FailsOverToTheNextServerOfTheList()
        {
            StartServer();
            // The first address on port 1 refuses the connection, so DoLogin succeeds only by
            // moving on to the second entry of the ';' list.
            Preferences.ServerURL = "127.0.0.1:1;127.0.0.1:" + Port;
            try
            {
                using (var form = new DeleteProgress())
                    Assert.True((bool)Call(form, "DoLogin", false));
            }
            finally { Preferences.ServerURL = "127.0.0.1"; }
        }

        [Fact]
        public void Login_WithAWrongPasswordIsNotConnected()
        {
            StartServer();
            Preferences.FTPPassword = "wrong";      // the server answers the ACCT with 530
            try
            {
                using (var form = new DeleteProgress())
                {
                    // Loads the wrong password into the form before ConnectToServer uses it.
                    Call(form, "SetFtpProperties");
                    Assert.False(form.ConnectToServer("127.0.0.1", Port));
                }
            }
            finally { Preferences.FTPPassword = "backup"; }
        }

        /// <summary>A server that takes the login at PASS (230), asking no account; returns its port.</summary>
        internal static int NoAccountServer()
        {
            // Port 0 lets the system pick a free port for this one-off server.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            // The thread serves a single connection and then stops the listener.
            new Thread(() =>
            {
                using (var c = listener.AcceptTcpClient())
                {
                    var r = new StreamReader(c.GetStream());
                    var w = new StreamWriter(c.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                    w.WriteLine("220 ready");
                    // Answers USER with 331, PASS with 230 and any other command with 200, until
                    // the client closes the connection.
                    for (string l; (l = r.ReadLine()) != null;) w.WriteLine(l.StartsWith("USER") ? "331 password" : l.StartsWith("PASS") ? "230 logged in" : "200 ok");
                }
                listener.Stop();
            }) { IsBackground = true }.Start();
            // The listener is already started, so the port is valid and a client can connect
            // before the thread reaches AcceptTcpClient.
            return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Fact]
        public void Login_WithoutAnAccountIsTakenAtThePassword()
        {
            // The empty last argument is the account, which this server never asks for.
            using (var form = new DeleteProgress())
                Assert.True((bool)Call(form, "Login", "127.0.0.1", NoAccountServer(), "backup", "backup", ""));
        }

        [Fact]
        public void FtpSettings_AreReadFromTheSettingsKeyValues()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"Software\FennoVik, Inc.\Remote Backup\Settings"))
            using (var form = new DeleteProgress())
            {
                key.SetValue("Timeout", 90);     // the key holds values and no subkeys
                try { Call(form, "LoadRegValues"); }
                finally { key.DeleteValue("Timeout"); }
                // The value written under the settings key must reach the form's gFTPTimeout
                // field.
                Assert.Equal(90, Get<int>(form, "gFTPTimeout"));
            }
        }

        [Fact]
        public void Load_PreparesTheCloudClientsAndStartsTheTimer()
        {
            using (var form = new DeleteProgress())
            {
                Raise(form, "DeleteProgress_Load");
                Assert.NotNull(Get<object>(form, "objAWS3"));
                Assert.NotNull(Get<object>(form, "objGDrive"));
                Assert.NotNull(Get<object>(form, "objDbx"));
                Assert.True(Get<System.Windows.Forms.Timer>(form, "tmrDelete").Enabled);
                // Stops the timer so that it does not tick after the form is disposed.
                Get<System.Windows.Forms.Timer>(form, "tmrDelete").Enabled = false;
            }
        }

        /// <summary>The delete window with its lists bound as its load does: the sets as BindBackupSets gives them.</summary>
        static DeleteUI Window()
        {
            var form = new DeleteUI();
            foreach (string picker in new[] { "dtpFrom", "dtpTo" })
                Get<DateTimePicker>(form, picker).Handle.ToString();     // made as in the shown window: Mono's picker has no Text before
            // Fills the date choices; Choose later picks index 4, which uses the two pickers.
            Call(form, "BindDate");
            Call(form, "BindBackupLocation");
            var sets = Get<ComboBox>(form, "cmbBackupset");
            sets.ValueMember = "SetID";
            sets.DisplayMember = "SetName";
            // Index 0 is "All" and index 1 is "Docs" with SetID 4, which is the source of
            // [SetNameID] = 4 in the search filter.
            sets.DataSource = new System.Collections.Generic.List<Set_Names> { new Set_Names { SetID = 0, SetName = "All" }, new Set_Names { SetID = 4, SetName = "Docs" } };
            return form;
        }

        /// <summary>Search for *.doc in set Docs, on the local disk, between two dates.</summary>
        static void Choose(DeleteUI form, DateTime from, DateTime to)
        {
            Get<TextBox>(form, "txtSearchString").Text = "*.doc";
            Get<ComboBox>(form, "cmbBackupset").SelectedIndex = 1;
            // Index 1 of the location list is Local.
            Get<ComboBox>(form, "cmbDeleteLocation").SelectedIndex = 1;
            Get<ComboBox>(form, "cmbDate").SelectedIndex = 4;
            Get<DateTimePicker>(form, "dtpFrom").Value = from;
            Get<DateTimePicker>(form, "dtpTo").Value = to;
        }

        [Fact]
        public void Search_FiltersBySetDateRangeAndLocation()
        {
            DateTime from = DateTime.Today.AddDays(-30), to = DateTime.Today.AddDays(10);
            var en = new System.Globalization.CultureInfo("en-US");
            using (var form = Window())
            {
                Choose(form, from, to);
                string where = (string)Call(form, "get_Filters_Info");
                // "*.doc" becomes LIKE N'%.doc%', set Docs becomes [SetNameID] = 4, the end date
                // is moved to 23:59:59, and Local tests the second character of BackupLocation.
                // Dates are formatted in en-US.
                Assert.Equal("([FileName] LIKE N'%.doc%') AND  ([SetNameID] = 4) AND  (([DateStamp] >='" + from.ToString(en) + "') AND ([DateStamp] <= '"
                    + to.AddHours(23).AddMinutes(59).AddSeconds(59).ToString(en) + "')) AND  (SUBSTRING([BackupLocation],2,1)='1') ", where);
            }
        }

        [Fact]
        public void LatestView_TakesAFilesFieldsFromItsLatestRecordOnly()
        {
            using (var form = Window())
            {
                // The log is emptied so that the check sees only the view query built by this
                // call.
                File.WriteAllText(Manager.LogFile, "");
                Call(form, "Add_Dynamic_Views");
                // Keeps only the highest ID with Status 2 for each OrigName, LPathID and
                // HyperVCatID group.
                Assert.Contains("FC.[ID] IN (SELECT Max(F2.[ID]) FROM FullCatalog F2 WHERE F2.[Status] = 2  GROUP BY F2.[OrigName], F2.[LPathID], F2.[HyperVCatID] )", File.ReadAllText(Manager.LogFile));
            }
        }

        [Fact]
        public void ClearWithAPartialList_ReadsTheListAgainFromTheCatalog()
        {
            using (var form = Window())
            {
                // Creates the window handle so that posted work can run when DoEvents processes
                // messages.
                form.Handle.ToString();
                var dt = new DataTable();
                dt.Columns.Add("FullPath").Table.Rows.Add(@"C:\d\a.doc");
                // dtFiles is private, so it is set through reflection, with one row in memory.
                typeof(DeleteUI).GetField("dtFiles", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(form, dt);
                Counters.Files_Selected = 2;        // one of the two selected files is in memory
                try { Raise(form, "btnGridClear_Click"); Application.DoEvents(); }
                finally { Counters.Files_Selected = 0; }
                string status = Manager.Status + "; " + Manager.SubStatus;
                // Manager's status fields are static, so they are read and then cleared for other
                // tests.
                Manager.Status = Manager.SubStatus = "";
                Assert.Equal("GRID-FILTER; Search From DB", status);
            }
        }

        [Fact]
        public void HaveDiskLocation_IsKeptWhenTheSearchStarts()
        {
            RKey.HaveDisk_Folder = Path.Combine(Folder, "disk");
            try
            {
                using (var form = Window())
                {
                    Get<ComboBox>(form, "cmbDeleteLocation").SelectedIndex = 7;     // HaveDisk: its folder comes from the settings
                    Call(form, "set_Filter_Variables");
                    // Both the chosen index and the HaveDisk folder from RKey must survive
                    // set_Filter_Variables.
                    Assert.Equal(7, Filters.Backup_Location);
                    Assert.Equal(RKey.HaveDisk_Folder, Filters.HaveDisk_Location);
                }
            }
            finally { RKey.HaveDisk_Folder = ""; }
        }

        [Fact]
        public void GridRows_AreMarkedForDeleteByTheirCatalogIDs()
        {
            var dt = new DataTable();       // the columns of the grid query
            dt.Columns.Add("Select", typeof(bool));
            foreach (string c in new[] { "CatID", "Filename", "FullPath", "DateStamp", "PlugIn", "FILES" }) dt.Columns.Add(c);
            dt.Rows.Add(false, "71", "a.doc", @"C:\d\a.doc", "", "", "a.doc");
            dt.Rows.Add(false, "72", "b.doc", @"C:\d\b.doc", "", "", "b.doc");
            // Row 73 has PlugIn "RSplit" and no path. The assertions expect it to be marked by
            // BBCatID rather than by ID.
            dt.Rows.Add(false, "73", "chain", "", "", "RSplit", "");
            using (var form = Window())
            {
                form.Handle.ToString();
                var grid = Get<SuperGrid>(form, "sgFiles");
                Call(form, "Grid_Add_Columns");         // bound as the window's grid binder does
                Call(form, "Add_Header_CheckBox");
                Application.DoEvents();
                grid.AutoGenerateColumns = false;
                // Binds the rows with the window's paging navigator, as the grid binder does.
                grid.SetPagedDataSource(dt, Get<BindingNavigator>(form, "bindingNavigator1"));
                Manager.Grid_RowClick = false;
                Get<CheckBox>(form, "checkboxHeader").Checked = true;      // mark all
                // Column 0 is the Select check box, and row 1 is b.doc, so 72 is unmarked.
                Call(form, "sgFiles_CellContentClick", grid, new DataGridViewCellEventArgs(0, 1));     // then unmark b.doc
                string log = File.ReadAllText(Manager.LogFile);
                // Marking all writes 71 and 72 by ID and 73 by BBCatID; unmarking then sets
                // [Delete] = 0 for 72 alone.
                Assert.Contains("UPDATE [CATALOG] SET [Delete] = -1 WHERE [ID] IN (71,72)", log);
                Assert.Contains("UPDATE [CATALOG] SET [Delete] = -1 WHERE [BBCatID] IN (73)", log);
                Assert.Contains("UPDATE [CATALOG] SET [Delete] = 0 WHERE [ID] = 72", log);
            }
        }

        /// <summary>Marks the rows of one tree node as the window's tree check does, with the filters of the search box; returns the log it writes.</summary>
        static string Mark(DeleteUI form, string path, string plugIn)
        {
            // Builds the search filters first, because MarkFilesForDelete appends them to its
            // update.
            Call(form, "get_Filters_Info");
            Manager.SetNameID = 0;
            File.WriteAllText(Manager.LogFile, "");
            Call(form, "MarkFilesForDelete", path, true, plugIn);
            return File.ReadAllText(Manager.LogFile);
        }

        [Fact]
        public void TopNodeWithASearch_MarksNoPlugInRows()
        {
            using (var form = Window())
            {
                Get<TextBox>(form, "txtSearchString").Text = "*.doc";
                Get<CheckBox>(form, "chkLatest").Checked = false;
                // the top node keeps the plug-in rows out, and the search's filter is added to it
                Assert.Contains("UPDATE [CATALOG] SET [Delete] = 1 WHERE (([Plugin] = '') Or ([Plugin] IS NULL)) AND ([FileName] LIKE N'%.doc%')", Mark(form, "", ""));
            }
        }

        [Fact]
        public void AllButLatest_MarksOnlyTheChosenFolder()
        {
            using (var form = Window())
            {
                Get<CheckBox>(form, "chkExceptLatest").Checked = true;
                // on the SQL Server catalog the rows marked are the folder's, not the whole catalog's
                Assert.Contains(" AND [ID] IN  (SELECT [ID] FROM [CATALOG]  WHERE ([FileName] LIKE N'C:\\Docs\\%') ", Mark(form, @"Data Files\C:\Docs", ""));
            }
        }

        [Fact]
        public void ReverseSplitLatest_MarksOnlyTheChosenChains()
        {
            // A static flag, reset in finally so later tests run without reverse split.
            Filters.REVERSE_SPLIT = true;
            try
            {
                using (var form = Window())
                {
                    Get<CheckBox>(form, "chkLatest").Checked = true;
                    // rows of the latest backup time are marked only in the folder's reverse-split chains
                    Assert.Contains(" GROUP BY [BBCatID]) AND  BBCatID IN ( SELECT BBCatID FROM BBCatalog  WHERE ([FileName] LIKE N'C:\\Docs\\%') ) ", Mark(form, @"Data Files\C:\Docs", ""));
                }
            }
            finally { Filters.REVERSE_SPLIT = false; }
        }

        [Fact]
        public void Resume_BringsBackTheFiltersSavedAtDelete()
        {
            Filters.ResumeDelete_INI = "ResumeDelete.ini";      // as the window's load names it
            Filters.ResumeDelete_Section_Name = "Resume";
            DateTime from = DateTime.Today.AddDays(-30), to = DateTime.Today.AddDays(10);
            using (var form = Window())
            {
                Choose(form, from, to);
                Get<CheckBox>(form, "chkLatest").Checked = false;
                Get<CheckBox>(form, "chkExceptLatest").Checked = true;
                // Saves the window's choices to the resume file in Application.StartupPath.
                Call(form, "set_Resume_Info");
            }
            Assert.True(File.Exists(Path.Combine(Application.StartupPath, "ResumeDelete.ini")));
            // A new window starts from its default choices, so every value checked below must come
            // from the resume file.
            using (var form = Window())
            {
                Call(form, "get_Resume_Info");
                Assert.Equal("*.doc", Get<TextBox>(form, "txtSearchString").Text);
                Assert.Equal("Docs", Get<ComboBox>(form, "cmbBackupset").Text);
                Assert.Equal(1, Get<ComboBox>(form, "cmbDeleteLocation").SelectedIndex);
                Assert.Equal(4, Get<ComboBox>(form, "cmbDate").SelectedIndex);
                Assert.Equal(from, Get<DateTimePicker>(form, "dtpFrom").Value.Date);
                Assert.Equal(to, Get<DateTimePicker>(form, "dtpTo").Value.Date);
                Assert.False(Get<CheckBox>(form, "chkLatest").Checked);
                Assert.True(Get<CheckBox>(form, "chkExceptLatest").Checked);
            }
        }

        [Theory]
        [InlineData("000000000000100000000", true)]
        [InlineData("000000000000200000000", true)]
        [InlineData("000000000000000000000", false)]
        [InlineData("0000000000001", false)]     // 20 characters or fewer: no lock data
        public void ModuleLock_IsTheThirteenthFlagOfHowHeard(string howHeard, bool locked)
        {
            // Switch(13) reads the thirteenth character (index 12): '1' or '2' locks, '0' does
            // not, and a string of 20 characters or fewer never locks. For example,
            // "0000000000001" has '1' there but is only 13 long, so the result is false.
            Preferences.HowHeardLocks = howHeard;
            try { Assert.Equal(locked, DeleteUI.Switch(13)); }
            finally { Preferences.HowHeardLocks = null; }
        }
    }
}
