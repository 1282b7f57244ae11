/*
 * Tests drive the CalreNor purge engine against an FTP server process that PurgeServer starts once
 * for the whole class and that serves a temporary folder. Backup files are plain files under that
 * folder, so each test checks with File.Exists whether the engine removed them. The constructor
 * points the log at the same folder and sets the engine's transfer settings through reflection.
 * Private members are reached through the Reflect helpers and Set. Tests read the log to see which
 * sets were purged, and read each version's Remarks to see what was kept.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using CalreNor;
using VelreVel;
using Xunit;
using Engine = global::CalreNor.CalreNor;

namespace Tests.CalreNor
{
    /// <summary>The backup FTP server stand-in (stubs/FtpServer) on a free port, serving a folder of its own.</summary>
    public sealed class PurgeServer : IDisposable
    {
        /// <summary>
        /// The port is found by binding a listener to port 0 and then releasing it for the server
        /// to take.
        /// </summary>
        public readonly int Port;
        public readonly string Root;
        private readonly Process server;

        public PurgeServer()
        {
            // A GUID in the name gives every fixture its own root, so runs never share stored
            // files.
            Root = Path.Combine(Path.GetTempPath(), "calrenor_" + Guid.NewGuid().ToString("N"));
            // The "ftp" subfolder is the server's root; Put writes other subfolders beside it as
            // local copy locations.
            Directory.CreateDirectory(Path.Combine(Root, "ftp"));
            var probe = new TcpListener(IPAddress.Loopback, 0);
            // With port 0 the system picks a free port. The probe is stopped before the server
            // starts so that the server can bind that port.
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FtpServer.exe");
            // The server runs under mono with the port, the root folder and one account, all three
            // parts "backup". Standard output is redirected so the next line can read it.
            server = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" port=" + Port + " root=\"" + Path.Combine(Root, "ftp") +
                "\" user=backup;backup;backup") { UseShellExecute = false, RedirectStandardOutput = true });
            // This blocks until the server writes its first line, so no test connects before the
            // server listens.
            server.StandardOutput.ReadLine(); // "listening on …"
        }

        /// <summary>A stored backup file: on the server (folder "ftp") or in a local copy folder.</summary>
        public string Put(string where, string ext, string storename)
        {
            // Files go to Root/where/ext, for example Root/ftp/005/a.rbz, which the server sees as
            // /005/a.rbz.
            string dir = Path.Combine(Root, where, ext);
            Directory.CreateDirectory(dir);
            // The content is never read back; only the file's existence is checked.
            File.WriteAllText(Path.Combine(dir, storename), "data");
            return Path.Combine(dir, storename);
        }

        public void Dispose()
        {
            // Errors are swallowed so that the folder delete below is still tried. The wait lets
            // the process end and release its files first.
            try { server.Kill(); server.WaitForExit(5000); } catch { }
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    public class CalreNorTests : IClassFixture<PurgeServer>
    {
        /// <summary>
        /// Reaches private and static members, which Set and Reflect need for the engine's internal
        /// state.
        /// </summary>
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private readonly PurgeServer srv;
        private readonly Engine engine;

        /// <summary>
        /// xUnit passes the same PurgeServer to every test in the class but builds this class anew
        /// for each test, so each test gets a new engine.
        /// </summary>
        public CalreNorTests(PurgeServer srv)
        {
            this.srv = srv;
            // The log goes into the fixture's root, where Log reads it back for the assertions.
            LogWriter.DEBUG_LOG_PATH = Path.Combine(srv.Root, "CalreNor.log");
            engine = new Engine();
            // The settings Load_Registry reads from HKLM: the Access catalog in DB_Path, absent here (no Jet under Mono).
            DBConn.DB_Path = srv.Root;
            DBConn.DB_Type = 0;
            // Runs the engine's private connection setup after DB_Path and DB_Type are set, since
            // it reads them.
            Reflect.Call(engine, "Initiate_Connection");
            // The server details that TransferLibrary.GetFTPDetails reads from the catalog's Preferences row.
            var t = Reflect.Get<TransferLibrary>(Reflect.Get<FTPClient>(engine, "objFtp"), "objTransfer");
            t.serverURL = "127.0.0.1";
            t.ServerPort = srv.Port.ToString();
            t.Username = t.Password = t.AccountGroup = "backup";
            // The trailing comment gives the reason: IsRestore skips a 30-second wait before
            // connecting.
            t.IsRestore = true; // no 30 s wait before the connect
        }

        private void Set(string name, object value)
        {
            // Looks for a field first, then a property of the same name, so callers need not know
            // which the engine uses.
            var f = typeof(Engine).GetField(name, All);
            if (f != null) f.SetValue(engine, value);
            else typeof(Engine).GetProperty(name, All).SetValue(engine, value);
        }

        /// <summary>
        /// Sets the engine's retention rules. Set 1 with extension "003" is the current set that
        /// the purge compares against.
        /// </summary>
        private void Rules(bool klv, int klvKeep, int method, int sets, int days, int buType = 1, short location = 1)
        {
            Set("KLV_Enabled", klv); Set("Purge_KLV_Versions_To_Keep", klvKeep); Set("SyncMethod", method);
            Set("Purge_Sets_To_Keep", sets); Set("Purge_Days_To_Keep", days); Set("BUType", buType); Set("Purge_Location", location);
            BackupSet_Info.SetNameID = 1;
            BackupSet_Info.Extension = "003";
        }

        /// <summary>Versions newest first, each "ext/age in days[/patch]"; patch 2 is a patch file, 1 its full base.</summary>
        private List<File_Versions> Versions(string spec) => spec.Split(' ').Select((v, i) =>
        {
            // For example "003/0/2" gives extension 003, age 0 days and patch "2". That version
            // gets PatchName "a.patch" and type "patch", store name "a003.rbz" and subfolder
            // "//003". Index i+1 numbers the versions from 1, newest first.
            string[] p = v.Split('/');
            string patch = p.Length > 2 ? p[2] : "0";
            return new File_Versions(i + 1, "C:\\data\\a.txt", p[0], 0, "", "a" + p[0] + ".rbz", 4, "//" + p[0], "1111",
                DateTime.Now.AddDays(-int.Parse(p[1])), patch, patch == "2" ? "a.patch" : "", patch == "2" ? "patch" : "full", "");
        }).ToList();

        private string Log() => File.ReadAllText(LogWriter.DEBUG_LOG_PATH);

        [Fact]
        public void Start_Sync_runs_the_set_through_and_reports_with_no_catalog_reachable()
        {
            // Start_Sync must return true and report a purge count even though no catalog can be
            // reached.
            Assert.True(engine.Start_Sync(1, "003"));
            Assert.EndsWith("file(s) purged successfully.", engine.get_Status_Message());
        }

        [Fact]
        public void A_non_numeric_LogLevel_still_gives_an_engine_that_runs_the_set_through()
        {
            string settings = @"SOFTWARE\" + RKey.REMOTE_BACKUP_SETTINGS;
            // A text value where a number is expected, written before the engine below is built,
            // since the engine reads it on construction.
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(settings))
                key.SetValue("LogLevel", "high");
            try
            {
                var e = new Engine();
                e.Start_Sync(1, "003");
                Assert.EndsWith("file(s) purged successfully.", e.get_Status_Message());
            }
            finally
            {
                // The value is removed even when the test fails, so other tests never see it.
                using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(settings))
                    key.DeleteValue("LogLevel");
            }
        }

        [Fact]
        public void A_catalog_delete_that_cannot_reach_the_catalog_counts_no_row() =>
            Assert.Equal(0, CalreNorDAL.delete_Entry("DELETE FROM [CATALOG] WHERE [ID] = 1"));

        [Fact]
        public void Sync_FTP_purges_a_stored_file_then_its_folder_on_the_server()
        {
            var ftp = Reflect.Get<FTPClient>(engine, "objFtp");
            string file = srv.Put("ftp", "005", "a.rbz");
            // A store name that is not on the server makes Sync_FTP return false.
            Assert.False(ftp.Sync_FTP("005", "missing.rbz", 4));
            Assert.True(ftp.Sync_FTP("005", "a.rbz", 4));
            Assert.False(File.Exists(file));
            // An empty store name with the trailing true removes the folder 005 itself, as the
            // next assertion checks.
            Assert.True(ftp.Sync_FTP("005", "", 0, true));
            Assert.False(Directory.Exists(Path.GetDirectoryName(file)));
        }

        [Theory]
        [InlineData(false, 0, 2, 0, "002 001")]   // sets to keep: the two newest stay
        [InlineData(false, 1, 0, 20, "001")]      // days to keep: sets older than 20 days go
        [InlineData(true, 0, 2, 0, "002 001")]    // keep last versions: every expired set is walked file by file
        public void examine_BackupSet_purges_the_sets_past_the_retention_rule(bool klv, int method, int sets, int days, string purged)
        {
            Rules(klv, 1, method, sets, days);
            var audit = new DataTable();
            foreach (string c in new[] { "DateStamp", "Extension", "SubFolder", "Status", "Transferred", "Skipped", "Permanent", "StartTimeStamp" })
                audit.Columns.Add(c);
            // Rows run newest first, from 004 (today) to 001 (40 days old). With two sets to keep,
            // 004 and 003 stay and 002 and 001 are purged. With 20 days to keep, only 001 is older
            // and goes.
            foreach (var (ext, age) in new[] { ("004", 0), ("003", 2), ("002", 10), ("001", 40) })
                audit.Rows.Add(DateTime.Now.AddDays(-age), ext, "//" + ext, 1, 1, 0, "False", DateTime.Now.AddDays(-age).ToString());
            Set("dtBackupAuditInfo", audit);
            Reflect.Call(engine, "examine_BackupSet");
            string log = Log();
            // Takes the last three characters of each "PURGE EXT : " line, that is the extension,
            // in the order logged.
            Assert.Equal(purged, string.Join(" ", log.Split('\n').Where(l => l.Contains("PURGE EXT : ")).Select(l => l.Trim().Substring(l.Trim().Length - 3))));
            // get_Files_List is logged only when the keep-versions rule is on.
            Assert.Equal(klv, log.Contains("calling get_Files_List()"));
        }

        [Theory]
        [InlineData(true, 1, 0, 1, 0, 1, "003/0 002/5 001/9", "V1 S1 P")]          // keep last version, then one set
        [InlineData(false, 0, 0, 5, 0, 1, "002/0 001/5", "S1 P")]                  // file not in the current set: its oldest version goes
        [InlineData(true, 2, 1, 0, 7, 1, "003/0 002/30 001/40", "V1 V2 P")]        // keep last versions before days
        [InlineData(false, 0, 1, 0, 7, 1, "003/0 002/3 001/30", "D0 D3 P")]        // days to keep
        [InlineData(false, 0, 0, 1, 0, 4, "003/0/2 002/5/1", "S1 B2")]             // a full base with a patch on it stays
        public void examine_File_keeps_or_purges_each_version_on_the_server(bool klv, int keep, int method, int sets, int days, int buType, string spec, string remarks)
        {
            Rules(klv, keep, method, sets, days, buType);
            var versions = Versions(spec);
            // Each version's file is stored on the server under its extension folder, for example
            // Root/ftp/003/a003.rbz.
            var files = versions.Select(v => srv.Put("ftp", v.Extension, v.Storename)).ToList();
            Set("lstFileVersions", versions);
            Reflect.Call(engine, "examine_File");
            Assert.Equal(remarks, string.Join(" ", versions.Select(v => v.Remarks)));
            // A version remarked "P" must be gone from the server; every other remark means the
            // file stays.
            for (int i = 0; i < versions.Count; i++)
                Assert.Equal(versions[i].Remarks != "P", File.Exists(files[i]));
        }

        [Fact]
        public void A_deleted_file_loses_every_version_on_the_server_and_in_the_other_locations()
        {
            // An existing file (the log) is not deleted; a path with no file is.
            Assert.False((bool)Reflect.Call(engine, "check_If_File_Deleted", LogWriter.DEBUG_LOG_PATH));
            Assert.True((bool)Reflect.Call(engine, "check_If_File_Deleted", Path.Combine(srv.Root, "gone.txt")));
            // The last argument, 2, sets Purge_Location for the extra locations below.
            Rules(false, 0, 0, 3, 0, 1, 2);
            var sch = Reflect.Get<Schedule>(engine, "Sch_Prop");
            // The mirror, cloud and copy-to-disk paths end with "/" and use the same folder names
            // that Put writes to.
            sch.LocalMirror_Path = Path.Combine(srv.Root, "mirror") + "/";
            sch.CloudServices_Path = Path.Combine(srv.Root, "cloud") + "/";
            sch.Copy2Disk_Path = Path.Combine(srv.Root, "c2d") + "/";
            var versions = Versions("007/0 006/1");
            // Two versions in four places each give eight files, and all of them must be gone
            // after the purge.
            var files = versions.SelectMany(v => new[] { "ftp", "mirror", "cloud", "c2d" }.Select(w => srv.Put(w, v.Extension, v.Storename))).ToList();
            Set("lstFileVersions", versions);
            Reflect.Call(engine, "purge_All_Versions");
            Assert.DoesNotContain(files, File.Exists);
        }
    }
}
