/*
 * Tests ScanEngine's preparation step by driving its private members through reflection. The
 * constructor points the logs and temp path at a fresh folder. Prepare builds a queued cFile item,
 * adds it to the engine's arrCompItems and calls CompressFiles_New. The tests then read the output
 * back with the Xceed Zip helpers Decrypt and Decompress, or check the engine's counters. The
 * static rbCompress.xzip.ChunkSize is reset in the constructor, and each test's folder is removed
 * in Dispose.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Xceed.FileSystem;
using Xceed.Zip;
using ScanLibrary;
using Xunit;

namespace Tests.ScanLibrary
{
    /// <summary>
    /// The preparation job as the engine runs it: CompressFiles_New hands one queued file to
    /// rbCompress.xzip, which writes it into the cache; the result is read back the way the
    /// restore (002) reads it: DecryptFile_XceedAES, then Decompress_Xceed, through Xceed Zip.
    /// </summary>
    public class ScanEngineTests : IDisposable
    {
        const string Key = "ENCRYPTION_KEY_PLACEHOLDER";
        /// <summary>
        /// A new GUID per instance gives each test its own folder under the temp path.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "sl" + Guid.NewGuid().ToString("N"));
        readonly ScanEngine engine = new ScanEngine();

        public ScanEngineTests()
        {
            Directory.CreateDirectory(root);
            // All three logs point to one file inside root, so log output is removed with the test
            // folder.
            clsLog.strScanLog = clsLog.strBackupLog = clsLog.strSessionLog = Path.Combine(root, "rbPrep.log");
            engine.TempPathLocation = root;
            engine.UnsecureKey = Key;
            engine.Active_TransDB_Name = "Trans1.mdb";
            engine.bIsServerTrans = true;
            // ChunkSize is static on xzip, so without this reset the split test's 65536 would
            // carry over into every later test.
            rbCompress.xzip.ChunkSize = 0;
            // The host's handlers (the engine raises its events without checking for them).
            engine.encProgress += (f, s) => { };
            engine.encComplete += (f, s, z, c, m, i) => { };
            engine.encError += (f, s, m, e) => { };
            engine.compressfinished += (f, p, t) => { };
            engine.compressexception += (f, c, m, e) => { };
        }

        public void Dispose()
        {
            // Failures are swallowed so a file still held open cannot fail an otherwise passing
            // test.
            try { Directory.Delete(root, true); } catch { }
        }

        string Source(string name, int size)
        {
            string path = Path.Combine(root, name);
            var data = new byte[size];
            // Seeding with the size makes the content depend only on the size: two 10-byte sources
            // get identical bytes.
            new Random(size).NextBytes(data);
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>Queues one file as AddFilestoProcessedMDB does and prepares it with CompressFiles_New.</summary>
        object Prepare(string source, int encryptMethod, bool split = false, long catId = 7, bool run = true)
        {
            // The engine and the item both get the method: 10 compresses only, 9 is checked as
            // Xceed AES, and 7 and 1 take other paths.
            engine.EncryptMethod = encryptMethod;
            // cFile is found by name in the ScanLibrary assembly, so every property is set through
            // reflection.
            var type = typeof(ScanEngine).Assembly.GetType("ScanLibrary.cFile");
            object item = Activator.CreateInstance(type);
            // GetProperty returns null for an unknown name, so a misspelt name here fails with
            // NullReferenceException.
            void Set(string name, object value) => type.GetProperty(name).SetValue(item, value);
            Set("OriginalName", source);
            Set("CompressedName", Path.GetFileName(source) + ".rbx");
            Set("EncryptedName", Path.GetFileName(source) + ".rbx");
            Set("OriginalSize", new FileInfo(source).Length);
            Set("EncryptMethod", encryptMethod);
            Set("SubFolder", "");
            Set("PluginName", "");
            Set("Split", split);
            Set("CatID", catId);
            // This is the engine's own list, so the item is queued inside the engine just as the
            // scan would queue it.
            var items = global::Tests.Reflect.Get<ArrayList>(engine, "arrCompItems");
            items.Add(item);
            // FileCount is taken after the Add, so the first item queued in a test gets 1.
            Set("FileCount", (long)items.Count);
            // With run false the item is only queued, which lets the ZipFileException and copy
            // tests act on an unprepared row.
            if (run) global::Tests.Reflect.Call(engine, "CompressFiles_New", item);
            return item;
        }

        /// <summary>002's DecryptFile_XceedAES: every entry of the AES archive into the target's folder.</summary>
        static void Decrypt(string encrypted, string targetFolder, string key)
        {
            // Every entry is extracted with the given password; a wrong password throws
            // InvalidDecryptionPasswordException, which the AES test expects.
            var archive = new ZipArchive(new DiskFile(encrypted)) { DefaultDecryptionPassword = key };
            archive.CopyFilesTo(new ZipEvents(), archive, new DiskFolder(targetFolder), true, true);
        }

        /// <summary>002's Decompress_Xceed: each zipped file copied into the one restored file.</summary>
        static byte[] Decompress(string compressed, string key)
        {
            // For "report.doc.rbx" the restored bytes go to "report.doc.rbx.restored" and are read
            // only after EndUpdate.
            string target = compressed + ".restored";
            var zip = new ZipArchive(new DiskFile(compressed)) { DefaultDecryptionPassword = key };
            zip.BeginUpdate();
            foreach (ZippedFile f in zip.GetFiles(true)) f.CopyTo(new FileSystemEvents(), false, new DiskFile(target), true);
            zip.EndUpdate();
            return File.ReadAllBytes(target);
        }

        [Fact]
        public void CompressFiles_New_PreparesAFileIntoTheCache()
        {
            string src = Source("report.doc", 5000);

            Prepare(src, 10);

            // Compression only (method 10) goes to the server cache, TempPath\Cache.
            string prepared = Path.Combine(root, "Cache", "report.doc.rbx");
            Assert.True(File.Exists(prepared));
            Assert.Equal(File.ReadAllBytes(src), Decompress(prepared, Key));
            // The counter holds the source's 5000 bytes, not the compressed size.
            Assert.Equal(5000L, global::Tests.Reflect.Get<long>(engine, "mlngBytesPrepared"));
        }

        [Fact]
        public void CompressFiles_New_EncryptsWithThePasswordInXceedAes()
        {
            string src = Source("ledger.xls", 3000);

            Prepare(src, 9);

            // Unlike compression only, the encrypted output lands directly in the temp path rather
            // than in its Cache folder.
            string prepared = Path.Combine(root, "ledger.xls.rbx");
            Assert.Throws<InvalidDecryptionPasswordException>(() => Decrypt(prepared, Path.Combine(root, "bad"), "wrong"));
            string restore = Path.Combine(root, "restore");
            Decrypt(prepared, restore, Key);
            // The AES archive holds the compressed file under the same .rbx name, so that
            // extracted file is what Decompress opens.
            Assert.Equal(File.ReadAllBytes(src), Decompress(Path.Combine(restore, "ledger.xls.rbx"), Key));
        }

        [Fact]
        public void CompressFiles_New_EncryptsOtherMethodsForTheRestoresFileDecrypt()
        {
            string src = Source("budget.csv", 3000);

            Prepare(src, 7);

            string err = "", zipped = Path.Combine(root, "budget.zip");
            // DecryptFile answers 0 on success; its output is the compressed archive, which
            // Decompress then restores.
            Assert.Equal(0, new RBSysLibNet82.cCryptoSys().DecryptFile(Path.Combine(root, "budget.csv.rbx"), zipped, Key, ref err));
            Assert.Equal(File.ReadAllBytes(src), Decompress(zipped, Key));
        }

        [Fact]
        public void CompressFiles_New_SplitsAFileOverTheSplitSizeIntoParts()
        {
            string src = Source("mail.pst", 200000);
            // Random bytes barely compress, so 200000 bytes in 65536-byte parts need about 200000
            // / 65536 ≈ 3.05, that is four parts, as the host example counts.
            rbCompress.xzip.ChunkSize = 65536;

            Prepare(src, 9, split: true);

            // a split zip (.z01 … .zip), each part encrypted on its own, read back as the restore's decrypt_Chunks and decompress_Chunks do
            var parts = Directory.GetFiles(root, "mail.pst.rbx.z*.zip");
            Assert.True(parts.Length > 1);
            string restore = Path.Combine(root, "Split");
            // All parts decrypt into one folder, so the .z parts sit beside the .zip that
            // Decompress opens.
            foreach (string part in parts) Decrypt(part, restore, Key);
            Assert.Equal(65536, new FileInfo(Path.Combine(restore, "mail.pst.rbx.z01")).Length);
            Assert.Equal(File.ReadAllBytes(src), Decompress(Path.Combine(restore, "mail.pst.rbx.zip"), Key));
        }

        [Fact]
        public void CompressFiles_New_LeavesAMissingSourceQueuedForTheNextPass()
        {
            // A first run succeeds. The test then deletes its output, marks the item in progress
            // as if mid-pass and removes the source, before calling CompressFiles_New again.
            object item = Prepare(Source("gone.txt", 10), 10);
            File.Delete(Path.Combine(root, "Cache", "gone.txt.rbx"));
            item.GetType().GetProperty("InProgress").SetValue(item, true);
            File.Delete(Path.Combine(root, "gone.txt"));

            global::Tests.Reflect.Call(engine, "CompressFiles_New", item);

            // InProgress going back to false is what leaves the row for the next pass.
            Assert.False((bool)item.GetType().GetProperty("InProgress").GetValue(item));
            Assert.False(File.Exists(Path.Combine(root, "Cache", "gone.txt.rbx")));
        }

        [Fact]
        public void ZipFileException_CountsAQueuedFileDeletedFromDiskAsNotPrepared()
        {
            string path = Source("deleted.txt", 10);
            Prepare(path, 10, run: false);
            File.Delete(path);

            // The report the compressor gives for a source that is gone.
            global::Tests.Reflect.Call(engine, "ZipFileException", path, "deleted.txt.rbx", DateTime.Now, "No File Exception", 1L);

            Assert.Equal(1L, global::Tests.Reflect.Get<long>(engine, "lngWarnCount"));
            Assert.Equal(1L, global::Tests.Reflect.Get<long>(engine, "mlngFilesNotPrepared"));
            // The skipped bytes come from OriginalSize recorded by Prepare, 10, even though the
            // file is gone.
            Assert.Equal(10L, global::Tests.Reflect.Get<long>(engine, "lngSkippedBytes"));
        }

        [Fact]
        public void Xzip_ReportsALockedSourceAsUnreadable()
        {
            string src = Source("locked.db", 100);
            string message = null;
            var zip = new rbCompress.xzip { Source = src, Destination = Path.Combine(root, "locked.db.rbx"), EncryptMethod = 10 };
            zip.zipfileexception += (f, c, d, msg, n) => message = msg;

            bool done;
            // The FileShare.None handle stays open for the whole ProcessZip call, so the source
            // cannot be opened for reading.
            using (new FileStream(src, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                done = zip.ProcessZip();

            Assert.False(done);
            Assert.Contains("could not be opened for reading", message);
        }

        [Theory]
        [InlineData("notes.tmp", false, FilterResult.Match)]
        [InlineData("notes.doc", true, FilterResult.Match)]
        [InlineData("notes.doc", false, FilterResult.NoMatch)]
        public void GetFileFilters_MatchesTheExcludedNamesAndAttributes(string name, bool readOnly, FilterResult excluded)
        {
            // Patterns are separated by "|". The three cases are a name match (.tmp), an attribute
            // match (read-only .doc with m_bSkipReadOnly set) and no match (plain .doc).
            engine.m_sASExcludeList = "*.tmp|*.bak";
            engine.m_bSkipReadOnly = true;
            string path = Source(name, 10);
            if (readOnly) File.SetAttributes(path, FileAttributes.ReadOnly);

            Filter[] filters = engine.GetFileFilters("");

            Assert.Equal(excluded, Filter.IsItemMatchingOne(new DiskFile(path), FilterScope.File, filters));
            // The attribute is cleared so the read-only file does not outlive the test in
            // Dispose's delete.
            File.SetAttributes(path, FileAttributes.Normal);
        }
    
        [Fact]
        public void AppendCatalog_CountsAFileTheCatalogRefusesButDoesNotQueueIt()
        {
            // The colon-bearing name matches the catalog path passed to AppendCatalog below.
            string src = Source("C:scan.txt", 42);
            engine.InitializeDB();

            engine.AppendCatalog("C:scan.txt", src, DateTime.Now, DateTime.Now, DateTime.Now, 42);

            Assert.Empty(global::Tests.Reflect.Get<ArrayList>(engine, "arrCompItems"));
            // The file and its 42 bytes are counted as selected even though nothing is queued.
            Assert.Equal(1, engine.FilesSelected);
            Assert.Equal(42, engine.BytesSelected);
        }

        [Theory]
        [InlineData("Copy_No_Enc_Comp_Files_old1")]
        [InlineData("Copy_No_Enc_Comp_Files")]
        public void CopyNoEncComp_CountsAFileItCouldNotCatalogAsNotPrepared(string method)
        {
            // Local transfer mode with LocalPath at root sends the method 1 item to the copy path
            // both theory methods take.
            engine.bIsServerTrans = false;
            engine.bIsLocalTrans = true;
            engine.LocalPath = root;
            object item = Prepare(Source("plain.txt", 10), 1, run: false);

            // no catalog database here: the pending row is not found and the catalog is not written
            global::Tests.Reflect.Call(engine, method, item);

            Assert.Equal(0L, global::Tests.Reflect.Get<long>(engine, "mlngFilesPrepared"));
            Assert.Equal(1L, global::Tests.Reflect.Get<long>(engine, "mlngFilesNotPrepared"));
        }
    }
}
