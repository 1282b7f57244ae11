using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FenneFen;
using GarleVik;
using Xunit;
using static Tests.Reflect;

namespace Tests.GarleVik
{
    /// <summary>
    /// The restore pipeline (RestoreProgress) as its timers join it: the catalog rows of the marked
    /// files go through Add_To_Collection, then Download_Routine, Decrypt_Routine, Decompress_Routine
    /// and Item_Status_Success run until each item is placed or failed. The files are prepared as the
    /// backup does it (rbCompress.xzip, AES with the catalog key) and put on the stand-in FTP server,
    /// in a local folder or behind a small HTTP listener. The catalog is the Access one: its updates
    /// fail at once under Mono and are logged.
    /// </summary>
    public class RestorePipelineTests
    {
        const string Key = "ENCRYPTION_KEY_PLACEHOLDER";
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "garlevik-restore");
        static readonly string ServerRoot = Path.Combine(Folder, "ftproot");
        static readonly string Out = Path.Combine(Folder, "out");
        static int port;
        static Process server;

        public RestorePipelineTests()
        {
            Directory.CreateDirectory(Folder);
            Manager.LogFile = Path.Combine(Folder, "RestoreLog.log");
            Manager.RUN_Via_SourceCode = true;
            Manager.IsHttpDownload = Manager.IsOtherFTPDownload = false;
            Manager.IsFTPDownload = true;
            Manager.NetFtpPingHost = "127.0.0.1";      // the INI's [http] NetFtpPingHost: the connection check pings it
            Manager.LogLevel = 4;
            DBConn.DB_Type = 0;
            Preferences.TempPath = Path.Combine(Folder, "temp") + "/";
            foreach (string dir in new[] { Out, Path.Combine(Folder, "temp") }) try { Directory.Delete(dir, true); } catch { }
            Directory.CreateDirectory(Path.Combine(Folder, "temp", "Cache"));     // as the window's load makes it
            Filters.Restore_Location = Out + "\\";
            Filters.Original_Location = false;
            Filters.HaveDisk_Location = Filters.Local_Location = Filters.Cloud_Location = "";
            Filters.IsMultipleSessionTransfer = false;
            Filters.RTYPE_DISK = Filters.RTYPE_SERVER = Filters.RTYPE_WEB = false;
            Filters.DOWNLOAD_IN_PROGRESS = false;
            Counters.Download_Done_Count = Counters.Download_Error_Count = Counters.Batch_Count = 0;
        }

        /// <summary>The stand-in backup server on 127.0.0.1 (account backup/backup/backup) and the client's settings for it.</summary>
        internal static void StartServer()
        {
            if (server == null || server.HasExited)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FtpServer.exe");
                server = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" port=" + port + " \"root=" + ServerRoot + "\" user=backup;backup;backup") { UseShellExecute = false, RedirectStandardOutput = true });
                server.StandardOutput.ReadLine();
                EventHandler stop = (s, e) => { try { server.Kill(); } catch { } };
                AppDomain.CurrentDomain.DomainUnload += stop;
                AppDomain.CurrentDomain.ProcessExit += stop;
            }
            Preferences.ServerURL = "127.0.0.1";
            Preferences.FTPPort = port.ToString();
            Preferences.FTPLogin = Preferences.FTPPassword = Preferences.Authentication = "backup";
        }

        /// <summary>A source file, prepared as the backup does (compressed, AES with the key) into folder\subFolder\store.</summary>
        static (byte[] data, long prepSize) Prepare(string folder, string subFolder, string store, int size)
        {
            var data = new byte[size];
            new Random(size).NextBytes(data);
            string src = Path.Combine(Folder, "src", store);
            Directory.CreateDirectory(Path.GetDirectoryName(src));
            File.WriteAllBytes(src, data);
            string dest = Path.Combine(folder, subFolder, store);
            new rbCompress.xzip { Source = src, FileCount = 1, EncryptMethod = 9, CompPassword = Key, Destination = dest }.ProcessZip();
            return (data, new FileInfo(dest).Length);
        }

        /// <summary>The catalog row of a marked file, as get_Data_MDB reads it (Attributes holds the file key, encrypted).</summary>
        static DataTable Rows(params (long id, string subFolder, string store, string origName, long origSize, long prepSize, string location)[] rows)
        {
            var dt = new DataTable();
            foreach (string c in new[] { "ID", "HyperVCatID", "LongPathID", "LPathID", "BBCatID", "DateStamp", "ModifiedDate", "SetNameID", "Extension", "SubFolder",
                "BackupLocation", "Restore", "RStatus", "OrigName", "File", "Filename", "Attributes", "StoreMethod", "StoreName", "EncryptMethod", "OrigSize", "PrepSize",
                "TrfResult", "PrepResult", "Patch", "DependentFolder", "FullPFolder", "PatchName", "BasePatchName", "Plugin", "BitBackupModule", "Split", "SplitCount",
                "CloudBackupLocation", "GoogleDriveFileID", "OneDriveFileID", "S3ID", "DBXID", "ODID", "GDID" }) dt.Columns.Add(c);
            string key = Key;
            string attributes = new DESBytes.clsDESBytesClass().EncryptBYTES(ref key);
            foreach (var r in rows)
            {
                var row = dt.NewRow();
                row["ID"] = r.id; row["SetNameID"] = 1; row["SubFolder"] = "/" + r.subFolder + "/"; row["BackupLocation"] = r.location; row["Restore"] = "True";
                row["OrigName"] = r.origName; row["Filename"] = Path.GetFileName(r.origName); row["Attributes"] = attributes; row["StoreMethod"] = 1;
                row["StoreName"] = r.store; row["EncryptMethod"] = 9; row["OrigSize"] = r.origSize; row["PrepSize"] = r.prepSize; row["Patch"] = 0;
                dt.Rows.Add(row);
            }
            return dt;
        }

        /// <summary>Loads the rows and runs the stages as tmrRestore_Tick joins them, until every item is placed or has failed.</summary>
        static List<RestoreList> Restore(RestoreProgress form, DataTable rows)
        {
            var list = Load(form, rows);
            for (int pass = 0; pass < 10 * list.Count && list.Any(i => i.Stage < 10 && !Failed(i)); pass++)
            {
                if (Filters.IsMultipleSessionTransfer) { Call(form, "Session_Download"); Thread.Sleep(500); }
                else Call(form, "Download_Routine");
                Call(form, "Decrypt_Routine", list.FindAll(i => i.Stage == 2));
                Call(form, "Decompress_Routine", list.FindAll(i => i.Stage == 4));
                Call(form, "Item_Status_Success");
            }
            return list;
        }

        /// <summary>The catalog reader: like OleDb's, the count read before the first row (RowCount, a column it lacks) throws IndexOutOfRange and leaves the reader usable (a DataTableReader turns invalid).</summary>
        class Reader : System.Data.Common.DbDataReader
        {
            readonly DataTableReader r;
            bool started;
            public Reader(DataTable dt) { r = dt.CreateDataReader(); }
            public override bool Read() { started = true; return r.Read(); }
            public override object this[string name] => started ? r[name] : throw new IndexOutOfRangeException(name);
            public override object this[int i] => r[i];
            public override int Depth => 0; public override int FieldCount => r.FieldCount; public override bool HasRows => r.HasRows;
            public override bool IsClosed => r.IsClosed; public override int RecordsAffected => -1; public override bool NextResult() => false;
            public override bool GetBoolean(int i) => r.GetBoolean(i); public override byte GetByte(int i) => r.GetByte(i); public override char GetChar(int i) => r.GetChar(i);
            public override long GetBytes(int i, long o, byte[] b, int bo, int n) => r.GetBytes(i, o, b, bo, n); public override long GetChars(int i, long o, char[] b, int bo, int n) => r.GetChars(i, o, b, bo, n);
            public override string GetDataTypeName(int i) => r.GetDataTypeName(i); public override DateTime GetDateTime(int i) => r.GetDateTime(i); public override decimal GetDecimal(int i) => r.GetDecimal(i);
            public override double GetDouble(int i) => r.GetDouble(i); public override Type GetFieldType(int i) => r.GetFieldType(i); public override float GetFloat(int i) => r.GetFloat(i);
            public override Guid GetGuid(int i) => r.GetGuid(i); public override short GetInt16(int i) => r.GetInt16(i); public override int GetInt32(int i) => r.GetInt32(i);
            public override long GetInt64(int i) => r.GetInt64(i); public override string GetName(int i) => r.GetName(i); public override int GetOrdinal(string n) => r.GetOrdinal(n);
            public override string GetString(int i) => r.GetString(i); public override object GetValue(int i) => r.GetValue(i); public override int GetValues(object[] v) => r.GetValues(v);
            public override bool IsDBNull(int i) => r.IsDBNull(i); public override System.Collections.IEnumerator GetEnumerator() => r.GetEnumerator();
        }

        /// <summary>The batch loader's part: the rows become the items of cRestoreList.</summary>
        static List<RestoreList> Load(RestoreProgress form, DataTable rows)
        {
            Counters.Files_Selected = rows.Rows.Count;
            Counters.Restore_Done_Count_Overall = Counters.Restore_Done_Count = Counters.Restore_Error_Count = 0;
            Call(form, "Add_To_Collection", new Reader(rows));
            return Get<List<RestoreList>>(form, "cRestoreList");
        }

        static bool Failed(RestoreList i) => i.DOWNLOAD_FAILED || i.DECRYPT_FAILED || i.DECOMPESS_FAILED;

        /// <summary>The restored file: restored elsewhere than its original place, it goes under a folder named for the restore's start.</summary>
        static byte[] Placed(string name) => File.ReadAllBytes(Directory.GetFiles(Out, name, SearchOption.AllDirectories).Single());

        [Theory]
        [InlineData(true)]      // the .NET FTP client (DownloadFile_NET_FTP)
        [InlineData(false)]     // the older client (DownloadFile_OLD_FTP)
        public void SingleSessionFtp_RestoresTheFileByteForByte(bool netFtp)
        {
            StartServer();
            Manager.IsFTPDownload = netFtp;
            string name = netFtp ? "a.doc" : "b.doc";
            var (data, prep) = Prepare(ServerRoot, "set1", name + ".rbx", 50000);
            using (var form = new RestoreProgress())
            {
                var list = Restore(form, Rows((101, "set1", name + ".rbx", @"C:\data\" + name, data.Length, prep, "1000")));
                Assert.Equal(10, list[0].Stage);        // placed; its catalog update (Access) fails here
                Assert.Equal(data, Placed(name));
            }
        }

        [Fact]
        public void Http_RestoresTheFileFromTheWebServer()
        {
            var (data, prep) = Prepare(ServerRoot, "set4", "f.pdf.rbx", 40000);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int httpPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var web = new HttpListener();       // the restore's HTTP server: the stored files under their set folders
            web.Prefixes.Add("http://127.0.0.1:" + httpPort + "/");
            web.Start();
            new Thread(() =>
            {
                while (web.IsListening)
                    try
                    {
                        var ctx = web.GetContext();
                        string file = Path.Combine(ServerRoot, ctx.Request.Url.AbsolutePath.TrimStart('/'));
                        if (File.Exists(file)) { byte[] b = File.ReadAllBytes(file); ctx.Response.ContentLength64 = b.Length; if (ctx.Request.HttpMethod != "HEAD") ctx.Response.OutputStream.Write(b, 0, b.Length); }
                        else if (!Directory.Exists(file)) ctx.Response.StatusCode = 404;
                        ctx.Response.Close();
                    }
                    catch { }
            }) { IsBackground = true }.Start();
            Manager.IsHttpDownload = true;
            Manager.HTTPURL = "http://127.0.0.1:" + httpPort + "/";      // restoreconfig.ini's URL
            try
            {
                using (var form = new RestoreProgress())
                {
                    var list = Restore(form, Rows((401, "set4", "f.pdf.rbx", @"C:\data\f.pdf", data.Length, prep, "1000")));
                    Assert.Equal(10, list[0].Stage);
                    Assert.Equal(data, Placed("f.pdf"));
                }
            }
            finally { web.Stop(); }
        }

        [Fact]
        public void MultiSessionFtp_RestoresTheQueuedFiles()
        {
            StartServer();
            Global.Ftpsessions = null;      // the sessions array is shared by the programs: none from another test's server
            var (g, gprep) = Prepare(ServerRoot, "set5", "g.bin.rbx", 30000);
            var (h, hprep) = Prepare(ServerRoot, "set5", "h.bin.rbx", 20000);
            Filters.IsMultipleSessionTransfer = true;
            Filters.MultipleSessionTransferCount = 2;
            try
            {
                using (var form = new RestoreProgress())
                {
                    var list = Restore(form, Rows((501, "set5", "g.bin.rbx", @"C:\data\g.bin", g.Length, gprep, "1000"), (502, "set5", "h.bin.rbx", @"C:\data\h.bin", h.Length, hprep, "1000")));
                    Assert.All(list, i => Assert.Equal(10, i.Stage));
                    Assert.Equal(g, Placed("g.bin"));
                    Assert.Equal(h, Placed("h.bin"));
                    // the restore's own Dart client (ftpClient, made by SetFtpProperties) logged in: only its ACCT's 230 lets Login
                    // fetch restoreconfig.ini with it, and that first fetch then drops the client, as the code does
                    Assert.False(Get<bool>(form, "bFirstTimeDoLogin"));
                    Assert.Null(Get<Dart.PowerTCP.Ftp.Ftp>(form, "ftpClient"));
                }
            }
            finally { Filters.IsMultipleSessionTransfer = false; }
        }

        [Fact]
        public void MultiSessionFtp_EmptyStoredFile_FailsAfterItsRetries()
        {
            StartServer();
            Global.Ftpsessions = null;
            Directory.CreateDirectory(Path.Combine(ServerRoot, "set5"));
            File.WriteAllBytes(Path.Combine(ServerRoot, "set5", "z.bin.rbx"), new byte[0]);      // the stored file is empty, its catalog row says 1000 bytes
            using (var form = new RestoreProgress())
            {
                var item = Load(form, Rows((503, "set5", "z.bin.rbx", @"C:\data\z.bin", 1000, 1000, "1000")))[0];
                // the session and its queue entry as Download_Server_N makes them
                var session = new global::GarleVik.FtpSession { sUName = "backup", sPassword = "backup", sAccount = "backup", sHost = "127.0.0.1", sPort = port.ToString(), str_MC_URL = "127.0.0.1", str_MC_Port = port.ToString() };
                session.downloadQueue.Enqueue(new global::GarleVik.FtpDownload { lngCatID = 503, RemotePath = "z.bin.rbx", Filename = "z.bin", FileSize = 1000, SubFolder = "set5", Download = true,
                    DownloadPath = Preferences.TempPath + "Cache\\z.bin.rbx.zqx", lstItem = item });
                var run = new Thread(() => session.AddToSessionQueue(false)) { IsBackground = true };
                run.Start();
                Assert.True(run.Join(TimeSpan.FromMinutes(2)));     // the zero-length download is retried up to its limit, not without end
                Assert.True(item.DOWNLOAD_FAILED);
            }
        }

        [Fact]
        public void InterruptedDownload_ResumesFromWhatTheCacheHolds()
        {
            StartServer();
            var (data, prep) = Prepare(ServerRoot, "set6", "k.doc.rbx", 60000);
            string stored = Path.Combine(ServerRoot, "set6", "k.doc.rbx");
            byte[] prepared = File.ReadAllBytes(stored);
            int half = prepared.Length / 2;
            File.WriteAllBytes(Path.Combine(Folder, "temp", "Cache", "k.doc.rbx.zqx"), prepared.Take(half).ToArray());    // what the broken restore left
            File.WriteAllBytes(stored, new byte[half].Concat(prepared.Skip(half)).ToArray());       // a full download would now give a broken file
            using (var form = new RestoreProgress())
            {
                Restore(form, Rows((601, "set6", "k.doc.rbx", @"C:\data\k.doc", data.Length, prep, "1000")));
                Assert.Equal(data, Placed("k.doc"));
            }
        }

        [Fact]
        public void SplitFile_IsRejoinedFromItsChunks()
        {
            StartServer();
            var data = new byte[200000];
            new Random(7).NextBytes(data);
            string src = Path.Combine(Folder, "src", "s.pst");
            Directory.CreateDirectory(Path.GetDirectoryName(src));
            File.WriteAllBytes(src, data);
            rbCompress.xzip.bSplit = true;          // the backup's split: a split zip of 64 KB parts, each encrypted, into the set's folder
            rbCompress.xzip.ChunkSize = 65536;
            try
            {
                new rbCompress.xzip { Source = src, FileCount = 1, EncryptMethod = 9, CompPassword = Key, SplitTemp = Path.Combine(Folder, "split"),
                    Destination = Path.Combine(Folder, "split", "s.pst.rbx"), TempPathLocation = ServerRoot, SubFolder = "set8" }.ProcessZip();
            }
            finally { rbCompress.xzip.bSplit = false; rbCompress.xzip.ChunkSize = 0; }
            string[] parts = Directory.GetFiles(Path.Combine(ServerRoot, "set8"), "s.pst.rbx.z*.zip").OrderBy(p => p, StringComparer.Ordinal).ToArray();
            using (var form = new RestoreProgress())
            {
                var rows = Rows((801, "set8", "s.pst.rbx", @"C:\data\s.pst", data.Length, parts.Sum(p => new FileInfo(p).Length), "1000"));
                rows.Rows[0]["Split"] = "True"; rows.Rows[0]["SplitCount"] = parts.Length;
                // the chunks' [Split_Data] rows, as get_ChunkNames reads them from the catalog (Access, which fails here)
                Get<List<Split_List>>(form, "SplitRestoreList").AddRange(parts.Select((p, n) =>
                    new Split_List(8010 + n, Path.GetFileName(p), Path.Combine(Folder, "split", Path.GetFileNameWithoutExtension(p)), new FileInfo(p).Length, 801, 0, "", "")));
                form.DoLogin(true);         // a restore's first login fetches restoreconfig.ini and drops its client (the chunk download would wait minutes for a new one)
                var list = Restore(form, rows);
                Assert.True(parts.Length > 1);
                Assert.Equal(data, Placed("s.pst"));
            }
        }

        [Fact]
        public void VersionedFile_BaseAndPatchAreRestoredForApplyPatch()
        {
            StartServer();
            Preferences.PatchRefPath = Path.Combine(Folder, "bitbackup") + "\\";
            try { Directory.Delete(Path.Combine(Folder, "bitbackup"), true); } catch { }
            Directory.CreateDirectory(Path.Combine(Folder, "bitbackup", "Restore"));      // as the window's load makes it
            Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Quantum Tech, Inc.\Remote Backup\Settings").Close();   // the client's settings key, where ApplyPatch reads Priority
            var (data, prep) = Prepare(ServerRoot, "set9", "v.doc.rbx", 30000);           // the base: the file's full backup
            var (patch, pprep) = Prepare(ServerRoot, "set9", "v.doc.2.rbx", 5000);        // the version's patch (any bytes: no patch engine runs here)
            Filters.Most_Recent_Version = true;         // the latest version (else each file goes under a folder for its date)
            try
            {
                using (var form = new RestoreProgress())
                {
                    var rows = Rows((902, "set9", "v.doc.2.rbx", @"C:\data\v.doc", patch.Length, pprep, "1000"));
                    rows.Rows[0]["Patch"] = 2;
                    var list = Load(form, rows);
                    var item = list[0];
                    // the base's FULLCATALOG row (no [Patch] row), as get_BaseFile_Info sets it from the catalog (Access, which fails here)
                    item.bsCatID = 901; item.bsExt = ".doc"; item.bsSubFolder = "/set9/"; item.bsStoreName = "v.doc.rbx"; item.bsEncryptMethod = 9;
                    item.bsAttributes = Key; item.bsBasePatchName = ""; item.bsBackupLocation = "1000"; item.bsOrigSize = data.Length; item.bsPrepSize = prep;
                    item.bsBASE_FILE = Preferences.PatchRefPath; item.bsPATCH_FILE = Preferences.PatchRefPath + "Restore\\v.doc.2.rbp";
                    // the stages as tmrRestore_Tick and tmrCounters_Tick pick them: a version's base before plain items
                    for (int pass = 0; pass < 12 && item.Stage < 7 && !Failed(item) && !item.bsDOWNLOAD_FAILED; pass++)
                    {
                        Call(form, "Download_Routine");
                        Call(form, "Decrypt_Routine", list.FindAll(i => i.Patch == 2 && i.Stage >= 4 && i.bsStage == 2 || i.Stage == 2));
                        Call(form, "Decompress_Routine", list.FindAll(i => i.Patch == 2 && i.Stage >= 6 && i.bsStage == 4 || i.Stage == 4));
                        Call(form, "Item_Status_Success");
                        Call(form, "Item_Staus_BitBackup", list.FindAll(i => i.Patch == 2 && i.bsStage >= 4 && i.Stage < 8));
                    }
                    Assert.Equal(data, File.ReadAllBytes(item.bsBASE_FILE));      // ApplyPatch's strSource
                    Assert.Equal(patch, File.ReadAllBytes(item.bsPATCH_FILE));    // ApplyPatch's strPatch
                    // ApplyPatch reads Priority and goes on to the patch engine: PwaApplyPatch (PWCE2A.DLL, BitBackupModule 0) is not
                    // here, so it returns false and Apply_Patch_Routine marks the item failed; it stays at Stage 7
                    Assert.Matches(@"Destfile  : .*\r?\n.*ApplyPatch failed : C:\\data\\v\.doc", File.ReadAllText(Manager.LogFile));
                    Assert.Equal(7, item.Stage);
                    Assert.True(item.BB_APPLYPATCH_FAILED);
                    Assert.Equal("ApplyPatch failed.", item.Exception);
                }
            }
            finally { Filters.Most_Recent_Version = false; }
        }

        [Fact]
        public void AllVersionsOfAFile_LoadUnderDistinctNames_AndARepeatedRowEndsTheLoad()
        {
            Filters.Most_Recent_Version = false;        // all versions: each is renamed apart from the others
            using (var form = new RestoreProgress())
            {
                // three versions of one file and a row the catalog gave twice, as getData_TempDB reads them
                var rows = Rows((1101, "set7", "r.doc.rbx", @"C:\data\r.doc", 900, 900, "1000"), (1102, "set7", "r.doc.2.rbx", @"C:\data\r.doc", 900, 900, "1000"),
                    (1103, "set7", "r.doc.3.rbx", @"C:\data\r.doc", 900, 900, "1000"), (1103, "set7", "r.doc.3.rbx", @"C:\data\r.doc", 900, 900, "1000"));
                var load = new Thread(() => Call(form, "AppendList", rows)) { IsBackground = true };     // the loader's thread (thMain)
                load.Start();
                Assert.True(load.Join(TimeSpan.FromMinutes(1)));
                var list = Get<List<RestoreList>>(form, "cRestoreList");
                Assert.Equal(new long[] { 1101, 1102, 1103 }, list.Select(i => i.CatID).ToArray());
                Assert.Equal(3, list.Select(i => i.OrigName).Distinct().Count());     // each version is placed under a name of its own
            }
        }

        [Fact]
        public void SplitAndVersionedItems_GoToTheirCatalogLookups()
        {
            using (var form = new RestoreProgress())
            {
                var rows = Rows((701, "set7", "s.pst.rbx", @"C:\data\s.pst", 9000, 9000, "1000"), (702, "set7", "v.doc.rbx", @"C:\data\v.doc", 9000, 9000, "1000"));
                rows.Rows[0]["Split"] = "True"; rows.Rows[0]["SplitCount"] = 3;
                rows.Rows[1]["Patch"] = 2;
                var list = Load(form, rows);
                Call(form, "Download_Routine");
                Filters.DOWNLOAD_IN_PROGRESS = false;
                list[1].bsStage = 0;
                Call(form, "Download_Routine");
                string log = File.ReadAllText(Manager.LogFile);
                Assert.True(list[0].Split_NotExistInBB);     // its chunks are looked up in [Split_Data] (the catalog: Access, which fails here)
                Assert.Contains("No split data found for ID => (701)", log);
                Assert.Matches(@"DOWNLOAD :: \(702\).*\r?\n.*Excp\(get_Data\)", log);     // a version: its base file is looked up (get_BaseFile_Info) before its own download
            }
        }

        [Fact]
        public void SplitItemWithoutChunks_FailsWhileAnotherCatalogsChunksDownload()
        {
            using (var form = new RestoreProgress())
            {
                var rows = Rows((701, "set7", "s.pst.rbx", @"C:\data\s.pst", 9000, 9000, "1000"));
                rows.Rows[0]["Split"] = "True"; rows.Rows[0]["SplitCount"] = 3;
                var list = Load(form, rows);
                // another catalog's chunk, still to download, and its chunk download running
                Get<List<Split_List>>(form, "SplitRestoreList").Add(new Split_List(8901, "o.pst.rbx.z01.zip", "o.pst.rbx.z01", 100, 890, 0, "", ""));
                Filters.DOWNLOAD_CHUNK_IN_PROGRESS = true;
                try { Call(form, "Download_Routine"); }
                finally { Filters.DOWNLOAD_CHUNK_IN_PROGRESS = false; }
                Assert.True(list[0].DOWNLOAD_FAILED);       // its own chunks are not in [Split_Data] (the catalog: Access, which fails here)
                Assert.Contains("No split data found for ID => (701)", File.ReadAllText(Manager.LogFile));
            }
        }

        [Fact]
        public void UnreadableCatalog_IsReadThreeMoreTimes_ThenTheLoadEnds()
        {
            Manager.LogFile = Path.Combine(Folder, "CatalogLog.log");
            File.Delete(Manager.LogFile);
            Counters.MDB_RETRY = 0;
            Counters.RETRY_FAILED_ROUTINE = false;
            try
            {
                using (var form = new RestoreProgress())
                {
                    // no reader: get_Data_MDB's result when the catalog (Access) can't be read, as here on each retry
                    Call(form, "Add_To_Collection", new object[] { null });
                    Assert.Equal(3, System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(Manager.LogFile), @"Excp\(get_Data_MDB\)").Count);
                    Assert.True(Counters.RETRY_FAILED_ROUTINE);
                }
            }
            finally { Counters.RETRY_FAILED_ROUTINE = false; }
        }

        [Fact]
        public void LocalAndHaveDiskCopies_AreRestoredWithoutTheServer()
        {
            Filters.Local_Location = Path.Combine(Folder, "local");
            var (local, lprep) = Prepare(Filters.Local_Location, "set2", "c.xls.rbx", 30000);
            using (var form = new RestoreProgress())
            {
                var list = Restore(form, Rows((201, "set2", "c.xls.rbx", @"C:\data\c.xls", local.Length, lprep, "0100")));
                Assert.Equal(10, list[0].Stage);
                Assert.Equal(local, Placed("c.xls"));
            }
            Filters.Local_Location = "";
            Filters.HaveDisk_Location = Path.Combine(Folder, "disk");
            var (disk, dprep) = Prepare(Filters.HaveDisk_Location, "set2", "d.xls.rbx", 20000);
            using (var form = new RestoreProgress())
            {
                Restore(form, Rows((202, "set2", "d.xls.rbx", @"C:\data\d.xls", disk.Length, dprep, "1000")));
                Assert.Equal(disk, Placed("d.xls"));
            }
        }

        [Fact]
        public void EmptyFileThatCannotBeMade_FailsAndTheNextFileIsStillRestored()
        {
            StartServer();
            var (data, prep) = Prepare(ServerRoot, "set10", "n.txt.rbx", 10000);
            Directory.CreateDirectory(Out);
            File.WriteAllText(Path.Combine(Out, "empty"), "");      // a file stands where the empty file's folder would go
            using (var form = new RestoreProgress())
            {
                var list = Restore(form, Rows((1001, "set10", "z.txt.rbx", @"C:\empty\z.txt", 0, 0, "1000"), (1002, "set10", "n.txt.rbx", @"C:\data\n.txt", data.Length, prep, "1000")));
                Assert.True(list[0].DOWNLOAD_FAILED);
                Assert.Equal(data, Placed("n.txt"));        // the failed empty file does not hold up the downloads
            }
        }

        [Theory]
        [InlineData(true)]      // the .NET FTP client (DownloadFile_NET_FTP)
        [InlineData(false)]     // the older client (DownloadFile_OLD_FTP)
        public void ServerDown_FailsTheDownloadInsteadOfWaiting(bool netFtp)
        {
            Manager.IsFTPDownload = netFtp;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int closed = ((IPEndPoint)probe.LocalEndpoint).Port;        // no server listens there
            probe.Stop();
            Preferences.ServerURL = "127.0.0.1";
            Preferences.FTPPort = closed.ToString();
            Preferences.FTPLogin = Preferences.FTPPassword = Preferences.Authentication = "backup";
            using (var form = new RestoreProgress())
            {
                var list = Load(form, Rows((303, "set3", "e.txt.rbx", @"C:\data\e.txt", 100, 100, "1000")));
                var download = new Thread(() => Call(form, "Download_Routine")) { IsBackground = true };
                download.Start();
                Assert.True(download.Join(TimeSpan.FromMinutes(2)));    // the logins fail and are counted as retries
                Assert.True(list[0].DOWNLOAD_FAILED);
            }
        }

        [Fact]
        public void WrongKeyAndMissingFile_FailTheirItems()
        {
            StartServer();
            var (data, prep) = Prepare(ServerRoot, "set3", "e.txt.rbx", 10000);
            using (var form = new RestoreProgress())
            {
                var rows = Rows((301, "set3", "e.txt.rbx", @"C:\data\e.txt", data.Length, prep, "1000"), (302, "set3", "gone.txt.rbx", @"C:\data\gone.txt", 100, 100, "1000"));
                string wrong = "another key";
                rows.Rows[0]["Attributes"] = new DESBytes.clsDESBytesClass().EncryptBYTES(ref wrong);
                var list = Restore(form, rows);
                Assert.True(list[0].DECRYPT_FAILED);
                Assert.True(list[1].DOWNLOAD_FAILED);
                Assert.False(Directory.Exists(Out) && Directory.GetFiles(Out, "*.txt", SearchOption.AllDirectories).Any());
            }
        }

        [Fact]
        public void CheckFileNameExists_GivesATakenNameACounter()
        {
            Directory.CreateDirectory(Path.Combine(Out, "log"));
            File.WriteAllText(Path.Combine(Out, "my_notes.txt"), "kept");        // files already at the split file's destination
            File.WriteAllText(Path.Combine(Out, "log", "log"), "kept");
            using (var form = new RestoreProgress())
            {
                Assert.Equal("my_notes_1.txt", Call(form, "CheckFileNameExists", Path.Combine(Out, "my_notes.txt")));
                Assert.Equal("log_1", Call(form, "CheckFileNameExists", Path.Combine(Out, "log", "log")));      // its name is in its folder's path too
            }
        }

        [Fact]
        public void UnicodeToAscii_WritesACharacterOutsideTheBmpAsOneReference()
        {
            using (var form = new RestoreProgress())
                Assert.Equal("&#233;&#128512;.txt", form.UnicodeToAscii("\u00e9\U0001F600.txt"));     // a placed file's new name
        }
    }
}
