using System;
using System.Data.OleDb;
using System.Diagnostics;
using System.IO;
using Xceed.FileSystem;
using Xceed.Zip;

namespace rbCompress
{
    /// <summary>
    /// The product's preparation DLL: prepares one source file into the cache for transfer, the
    /// way the restore (002) reads it back through Xceed Zip.
    ///  - Compression: Destination becomes a zip with the one file (its path kept when
    ///    PreservePath), which the restore's Decompress_Xceed extracts with the catalog key.
    ///  - Encryption, by EncryptMethod: 9 = Xceed AES: the zip is wrapped in an AES-256 zip
    ///    (password CompPassword) that DecryptFile_XceedAES extracts; 10 = compression only;
    ///    other methods: the zip is encrypted with RBSysLibNet82.cCryptoSys.EncryptFile (key
    ///    CompPassword), which the restore's cCryptoSys.DecryptFile reads.
    ///  - Split: a split file (bSplit, SplitTemp set) is saved as a split zip of ChunkSize parts
    ///    in SplitTemp ("&lt;store&gt;.z01" … "&lt;store&gt;.zip", which the restore's decompress_Chunks
    ///    opens by its .zip part), each part encrypted on its own (".z01.zip" for AES, ".z01.enc"
    ///    for the others) into the cache folder (TempPathLocation\SubFolder), with a [Split] row
    ///    each in the temp DB (SplitName: the part, StoreName: its prepared name).
    ///  - The prepared file (or parts) is copied to each chosen destination (local, cloud, C2D).
    /// Progress and results go back through the events; a source that cannot be read raises
    /// zipfileexception with the file-system message, an encryption failure encError.
    /// </summary>
    public class xzip
    {
        public delegate void ZipProgess(string fname, long processedbytes, long totalbytes);
        public delegate void ZipFileException(string fname, string compname, DateTime moddate, string ExcepMessage, long fcount);
        public delegate void ZipComplete(string fname, long processedbytes, long totalbytes, long fcount);
        public delegate void EncryptInProgess(string filename, string storename, long size);
        public delegate void EncryptError(string filename, string storename, string excpmessage, DateTime moddate, bool bsplit, bool bretry);
        public delegate void EncryptComplete(string filename, string storename, long size, long cbytes, DateTime moddate, long fcount, string googledrivefileid, string onedrivefileid);

        public event ZipProgess zipprogressevent;
        public event ZipFileException zipfileexception;
        public event ZipComplete zipfinished;
        public event EncryptInProgess encProgress;
        public event EncryptError encError;
        public event EncryptComplete encComplete;

        public string Source, Destination, SplitTemp, TempPath, TempPathLocation, TempPathLocation_C2D, LocalPath, CloudPath, SubFolder;
        public string CompPassword, StrHexKey, Comment, LPathName, ProcessStage;
        public string BackupLog, SessionLog, ClientLogPath, ClientVersion, NPLog;
        public int EncryptMethod, intCompressionLevel, LogLevel;
        public long EncryptBytes, FileCount;
        public double LPathId, LogSize;
        public bool PreservePath, IsPluginBackup, IsBitBackup, IsDifferential, IsMultiProcessor, IsOneLocation;
        public bool IsLocalTrans, IsCloudTrans, IsC2DTrans, IsServerTrans;
        public Stopwatch swCompDB = new Stopwatch();

        // Settings of the whole session, and the file being split (set by the engine).
        public static string BackupType, sFileExtension, sPluginType, Bit_BackupType, sFileCount;
        public static long ChunkSize;
        public static string TempDBConnectionString;
        public static long catid;
        public static bool bSplit;
        public static long Lngsplitbytes;
        public static bool Zipcomplete;
        public static bool IsS3Transfer, IsGoogleDriveTransfer, IsOneDriveTransfer;
        public static string rbAWSAccessKey, rbAWSSecretKey, rbAWSRegionEndpoint, rbAWSBucketName, FtpUsernName;
        public static string GoogleDriveJasonName, GoogleDriveRootFolderID;

        public const int XCEED_AES = 9, COMPRESS_ONLY = 10;

        /// <summary>Prepares Source into Destination; false when the source could not be compressed.</summary>
        public bool ProcessZip()
        {
            DateTime moddate = File.Exists(Source) ? File.GetLastWriteTime(Source) : DateTime.Now;
            string store = Path.GetFileName(Destination);
            Directory.CreateDirectory(Path.GetDirectoryName(Destination));
            string zipped = Destination + ".tmp";
            long size = 0, zsize;
            try
            {
                if (File.Exists(zipped)) File.Delete(zipped);
                var archive = new ZipArchive(new DiskFile(zipped)) { DefaultCompressionLevel = intCompressionLevel == 0 ? Xceed.Compression.CompressionLevel.None : Xceed.Compression.CompressionLevel.Highest };
                if (!string.IsNullOrEmpty(Comment)) archive.Comment = Comment;
                var source = new DiskFile(Source);
                size = source.Size;
                AbstractFolder folder = archive;
                if (PreservePath)
                {
                    foreach (string part in Path.GetDirectoryName(Source).Replace(":", "").Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
                        folder = folder.GetFolder(part);
                }
                source.CopyTo(folder, true);
                zsize = new FileInfo(zipped).Length;
                zipprogressevent?.Invoke(Source, size, size);
            }
            catch (Exception ex)
            {
                try { File.Delete(zipped); } catch { }
                zipfileexception?.Invoke(Source, store, moddate, ex.Message, FileCount);
                return false;
            }
            zipfinished?.Invoke(Source, size, zsize, FileCount);

            long cbytes = 0;
            try
            {
                encProgress?.Invoke(Source, store, size);
                if (bSplit && !string.IsNullOrEmpty(SplitTemp))
                {
                    string cache = Path.Combine(TempPathLocation ?? Path.GetDirectoryName(Destination), SubFolder ?? "");
                    Directory.CreateDirectory(cache);
                    string spanned = Path.Combine(SplitTemp, store + ".zip");
                    Directory.CreateDirectory(SplitTemp);
                    int parts;
                    using (var split = Ionic.Zip.ZipFile.Read(zipped))
                    {
                        split.MaxOutputSegmentSize = (int)Math.Min(ChunkSize, int.MaxValue);     // 0: one part
                        split.Save(spanned);
                        parts = Math.Max(1, split.NumberOfSegmentsForMostRecentSave);
                    }
                    for (int n = 1; n <= parts; n++)
                    {
                        string part = n < parts ? Path.ChangeExtension(spanned, ".z" + n.ToString("00")) : spanned;
                        string prepared = Encrypt(part, part + (EncryptMethod == XCEED_AES ? ".zip" : EncryptMethod == COMPRESS_ONLY ? "" : ".enc"));
                        string name = Path.GetFileName(prepared);
                        long psize = new FileInfo(prepared).Length;
                        File.Copy(prepared, Path.Combine(cache, name), true);
                        CopyToDestinations(prepared);
                        cbytes += psize;
                        AddSplitRow(part, name, psize);
                    }
                    File.Delete(zipped);
                }
                else
                {
                    Encrypt(zipped, Destination);
                    cbytes = new FileInfo(Destination).Length;
                    CopyToDestinations(Destination);
                }
            }
            catch (Exception ex)
            {
                try { File.Delete(zipped); } catch { }
                encError?.Invoke(Source, store, ex.Message, moddate, bSplit, false);
                return true;
            }
            encComplete?.Invoke(Source, Destination, size, cbytes, moddate, FileCount, "", "");
            return true;
        }

        /// <summary>Encrypts the zip at source into target by EncryptMethod and deletes source; returns target.</summary>
        string Encrypt(string source, string target)
        {
            if (File.Exists(target) && target != source) File.Delete(target);
            if (EncryptMethod == XCEED_AES)
            {
                // The entry carries the store name (a split part: its part name), which the
                // restore's decrypt step extracts to TempPath\<store>.
                string folder = target + ".enc";
                string inner = Path.Combine(folder, Path.GetFileName(target.EndsWith(".zip") ? target.Substring(0, target.Length - 4) : target));
                Directory.CreateDirectory(folder);
                File.Move(source, inner);
                var archive = new ZipArchive(new DiskFile(target))
                {
                    DefaultEncryptionPassword = CompPassword,
                    DefaultEncryptionMethod = EncryptionMethod.WinZipAes,
                    DefaultCompressionLevel = Xceed.Compression.CompressionLevel.None
                };
                new DiskFile(inner).CopyTo(archive, true);
                Directory.Delete(folder, true);
            }
            else if (EncryptMethod == COMPRESS_ONLY)
            {
                if (target != source) File.Move(source, target);
            }
            else
            {
                string err = "";
                if (new RBSysLibNet82.cCryptoSys().EncryptFile(source, target, CompPassword, ref err) != 0) throw new IOException("Encryption failed: " + err);
                File.Delete(source);
            }
            return target;
        }

        void CopyToDestinations(string prepared)
        {
            string name = Path.GetFileName(prepared);
            if (IsLocalTrans && !string.IsNullOrEmpty(LocalPath)) { Directory.CreateDirectory(LocalPath); File.Copy(prepared, Path.Combine(LocalPath, name), true); }
            if (IsCloudTrans && !string.IsNullOrEmpty(CloudPath)) { Directory.CreateDirectory(CloudPath); File.Copy(prepared, Path.Combine(CloudPath, name), true); }
            if (IsC2DTrans && !string.IsNullOrEmpty(TempPathLocation_C2D)) { Directory.CreateDirectory(TempPathLocation_C2D); File.Copy(prepared, Path.Combine(TempPathLocation_C2D, name), true); }
        }

        /// <summary>One [Split] row in the temp DB for a part; the engine copies them to SPLIT_DATA.</summary>
        void AddSplitRow(string splitName, string storeName, long splitSize)
        {
            if (string.IsNullOrEmpty(TempDBConnectionString)) return;
            using (var conn = new OleDbConnection(TempDBConnectionString))
            using (var cmd = new OleDbCommand("INSERT INTO [Split] ([CatID], [SplitName], [StoreName], [SplitSize], [SplitType], [CreatedDate], [GoogleDriveFileID], [OneDriveFileID]) VALUES (?, ?, ?, ?, ?, ?, '', '')", conn))
            {
                cmd.Parameters.AddWithValue("CatID", catid);
                cmd.Parameters.AddWithValue("SplitName", splitName);
                cmd.Parameters.AddWithValue("StoreName", storeName);
                cmd.Parameters.AddWithValue("SplitSize", splitSize);
                cmd.Parameters.AddWithValue("SplitType", EncryptMethod.ToString());
                cmd.Parameters.AddWithValue("CreatedDate", DateTime.Now.ToString());
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }
    }
}
