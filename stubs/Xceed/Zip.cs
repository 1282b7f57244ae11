// Stand-in for Xceed Zip for .NET (Xceed.Zip) and Xceed.Compression, written on DotNetZip 1.16.0:
// ZipArchive (a zip file seen as a folder), ZippedFolder, ZippedFile, ZipEvents, the licence key
// holder, the encryption/compression enums and the exceptions that callers catch. Passwords work
// for reading and writing; EncryptionMethod.WinZipAes writes WinZip AES-256 (as DotNetZip writes
// it), Compatible writes the traditional PKZip encryption. The message texts are the ones callers
// test with Contains.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ionic.Zip;
using Xceed.FileSystem;
using CompressionLevel = Xceed.Compression.CompressionLevel;
using CompressionMethod = Xceed.Compression.CompressionMethod;

namespace Xceed.Compression
{
    public enum CompressionMethod { Stored, Deflated }

    public enum CompressionLevel { None, Lowest, Normal, Highest }
}

namespace Xceed.Zip
{
    /// <summary>Holds the key the caller sets. The stand-in neither checks nor needs one.</summary>
    public static class Licenser
    {
        public static string LicenseKey { get; set; }
    }

    public enum EncryptionMethod { Compatible, WinZipAes }

    public class ZipEvents : FileSystemEvents { }

    public class ZipIOException : FileSystemIOException
    {
        public ZipIOException(string message, Exception inner) : base(message, inner) { }
    }

    public class InvalidDecryptionPasswordException : FileSystemException
    {
        public InvalidDecryptionPasswordException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>A folder inside a zip archive (entry names under a "dir/" prefix).</summary>
    public class ZippedFolder : AbstractFolder
    {
        internal readonly ZipArchive Archive;
        internal readonly string Prefix;

        internal ZippedFolder(ZipArchive archive, string prefix) { Archive = archive ?? (ZipArchive)this; Prefix = prefix; }
        public override string FullName { get { return "\\" + Prefix.Replace('/', '\\'); } }
        public override string HostedFullName { get { return Archive.ZipFile.FullName + FullName.TrimEnd('\\'); } }
        public override bool Exists { get { return Prefix == "" ? Archive.ZipFile.Exists : Archive.EntryNames().Any(n => n.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)); } }
        public override FileAttributes Attributes { get { return FileAttributes.Directory; } set { } }
        public override DateTime LastWriteDateTime { get { return Archive.ZipFile.LastWriteDateTime; } }
        public override DateTime LastAccessDateTime { get { return Archive.ZipFile.LastAccessDateTime; } }
        public override DateTime CreationDateTime { get { return Archive.ZipFile.CreationDateTime; } }
        public override AbstractFile GetFile(string name) { return new ZippedFile(Archive, Prefix + name); }
        public override AbstractFolder GetFolder(string name) { return new ZippedFolder(Archive, Prefix + name + "/"); }
        /// <summary>
        /// Create has an empty body in this stub, so no entry is written and the folder counts as
        /// existing only once an entry is stored under its prefix; Xceed's ZippedFolder.Create adds
        /// the folder to the archive.
        /// </summary>
        public override void Create() { }

        public override void Delete()
        {
            Archive.Change(z => z.RemoveEntries(z.Entries.Where(e => e.FileName.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)).ToList()));
        }

        internal override IEnumerable<FileSystemItem> GetItems()
        {
            var rest = Archive.EntryNames().Where(n => n.Length > Prefix.Length && n.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)).Select(n => n.Substring(Prefix.Length)).ToList();
            foreach (string n in rest.Where(n => n.IndexOf('/') < 0)) yield return GetFile(n);
            foreach (string d in rest.Where(n => n.IndexOf('/') > 0).Select(n => n.Substring(0, n.IndexOf('/'))).Distinct(StringComparer.OrdinalIgnoreCase)) yield return GetFolder(d);
        }
    }

    /// <summary>
    /// A zip file opened as a folder. A missing or empty file is an empty archive; writing into it
    /// creates it. Between BeginUpdate and EndUpdate the archive stays open and changes are saved
    /// once, at EndUpdate; otherwise each change is saved at once.
    /// </summary>
    public class ZipArchive : ZippedFolder
    {
        internal readonly AbstractFile ZipFile;
        Ionic.Zip.ZipFile open;
        readonly Dictionary<Ionic.Zip.ZipFile, Stream> streams = new Dictionary<Ionic.Zip.ZipFile, Stream>();
        int updates;
        bool changed;
        readonly List<Action> afterSave = new List<Action>();

        public ZipArchive(AbstractFile zipFile) : base(null, "")
        {
            ZipFile = zipFile;
            Release(Open());
        }

        public string DefaultDecryptionPassword { get; set; }
        public string DefaultEncryptionPassword { get; set; }
        public EncryptionMethod DefaultEncryptionMethod { get; set; }
        public CompressionLevel DefaultCompressionLevel { get; set; } = CompressionLevel.Normal;
        public CompressionMethod DefaultCompressionMethod { get; set; } = CompressionMethod.Deflated;

        public string Comment
        {
            get { var z = Open(); try { return z.Comment ?? ""; } finally { Release(z); } }
            set { Change(z => z.Comment = value); }
        }

        public void BeginUpdate()
        {
            if (updates++ == 0) open = Open();
        }

        public void EndUpdate()
        {
            if (updates == 0 || --updates > 0) return;
            var z = open;
            open = null;
            try { if (changed) Save(z); }
            finally { changed = false; Close(z); }
        }

        internal IEnumerable<string> EntryNames()
        {
            var z = Open();
            try { return z.Entries.Where(e => !e.IsDirectory).Select(e => e.FileName).ToList(); }
            finally { Release(z); }
        }

        /// <summary>The open archive while updating, else a newly read one (release it with Release).</summary>
        internal Ionic.Zip.ZipFile Open()
        {
            if (open != null) return open;
            if (!ZipFile.Exists || ZipFile.Size == 0) return new Ionic.Zip.ZipFile();
            // a split archive (name.z01 … beside name.zip): its parts are read by their file names
            if (ZipFile is DiskFile && File.Exists(Path.ChangeExtension(ZipFile.FullName, ".z01")))
                return Ionic.Zip.ZipFile.Read(ZipFile.FullName);
            Stream stream;
            try { stream = ZipFile.OpenRead(); }
            catch (Exception ex) { throw new FileSystemIOException("The file item could not be opened for reading.", ex); }
            try
            {
                var z = Ionic.Zip.ZipFile.Read(stream);
                lock (streams) streams[z] = stream;
                return z;
            }
            catch (Exception ex)
            {
                stream.Dispose();
                throw new FileSystemException("The zip end header signature could not be found in the zip file.", ex);
            }
        }

        internal void Release(Ionic.Zip.ZipFile z)
        {
            if (z != open) Close(z);
        }

        void Close(Ionic.Zip.ZipFile z)
        {
            z.Dispose();
            Stream stream;
            lock (streams) { if (streams.TryGetValue(z, out stream)) streams.Remove(z); }
            stream?.Dispose();
        }

        internal void Change(Action<Ionic.Zip.ZipFile> change)
        {
            var z = Open();
            try
            {
                change(z);
                changed = true;
                if (z != open) Save(z);
            }
            finally { Release(z); }
        }

        void Save(Ionic.Zip.ZipFile z)
        {
            string temp = Path.GetTempFileName();
            try
            {
                z.UseZip64WhenSaving = Zip64Option.AsNecessary;
                z.AlternateEncoding = System.Text.Encoding.UTF8;
                z.AlternateEncodingUsage = ZipOption.AsNecessary;
                z.Save(temp);
                Close(z);
                using (Stream source = File.OpenRead(temp))
                using (Stream target = ZipFile.OpenWrite(true)) source.CopyTo(target);
            }
            finally
            {
                File.Delete(temp);
                afterSave.ForEach(a => a());
                afterSave.Clear();
                changed = false;
            }
        }

        /// <summary>Adds (or replaces) an entry with the data in a temp file, using the Default* settings.</summary>
        internal void AddEntry(string name, string tempFile)
        {
            Stream data = File.OpenRead(tempFile);
            afterSave.Add(() => { data.Dispose(); File.Delete(tempFile); });
            Change(z =>
            {
                if (z[name] != null) z.RemoveEntry(name);
                ZipEntry e = z.AddEntry(name, data);
                e.CompressionMethod = DefaultCompressionMethod == CompressionMethod.Stored || DefaultCompressionLevel == CompressionLevel.None ? Ionic.Zip.CompressionMethod.None : Ionic.Zip.CompressionMethod.Deflate;
                e.CompressionLevel = DefaultCompressionLevel == CompressionLevel.Highest ? Ionic.Zlib.CompressionLevel.BestCompression : DefaultCompressionLevel == CompressionLevel.Lowest ? Ionic.Zlib.CompressionLevel.BestSpeed : Ionic.Zlib.CompressionLevel.Default;
                if (!string.IsNullOrEmpty(DefaultEncryptionPassword))
                {
                    e.Encryption = DefaultEncryptionMethod == EncryptionMethod.WinZipAes ? EncryptionAlgorithm.WinZipAes256 : EncryptionAlgorithm.PkzipWeak;
                    e.Password = DefaultEncryptionPassword;
                }
            });
        }
    }

    /// <summary>A file (entry) inside a zip archive.</summary>
    public class ZippedFile : AbstractFile
    {
        readonly ZipArchive archive;
        readonly string entryName;

        internal ZippedFile(ZipArchive archive, string entryName) { this.archive = archive; this.entryName = entryName; }
        public override string FullName { get { return "\\" + entryName.Replace('/', '\\'); } }
        public override string HostedFullName { get { return archive.ZipFile.FullName + FullName; } }
        public override bool Exists { get { return Read(e => e != null, false); } }
        public override long Size { get { return Read(e => e.UncompressedSize); } }
        public override FileAttributes Attributes { get { return Read(e => e.Attributes); } set { archive.Change(z => z[entryName].Attributes = value); } }
        public override DateTime LastWriteDateTime { get { return Read(e => e.ModifiedTime.ToLocalTime()); } }
        public override DateTime LastAccessDateTime { get { return Read(e => e.AccessedTime.ToLocalTime()); } }
        public override DateTime CreationDateTime { get { return Read(e => e.CreationTime.ToLocalTime()); } }
        public override void Delete() { archive.Change(z => z.RemoveEntry(entryName)); }

        T Read<T>(Func<ZipEntry, T> read, bool mustExist = true)
        {
            var z = archive.Open();
            try
            {
                ZipEntry e = z[entryName];
                if (e == null && mustExist) throw new FileSystemException("The item does not exist: " + FullName);
                return read(e);
            }
            finally { archive.Release(z); }
        }

        /// <summary>Opens the entry's data, decrypted with DefaultDecryptionPassword (no CRC/MAC check; copies check them).</summary>
        public override Stream OpenRead()
        {
            var z = archive.Open();
            try
            {
                ZipEntry e = z[entryName] ?? throw new FileSystemException("The item does not exist: " + FullName);
                return new CallbackStream(Translate(() => e.OpenReader(archive.DefaultDecryptionPassword), e), () => archive.Release(z));
            }
            catch { archive.Release(z); throw; }
        }

        /// <summary>Data written goes to a temp file that becomes the entry when the stream is closed.</summary>
        public override Stream OpenWrite(bool overwrite)
        {
            if (!overwrite && Exists) throw new FileSystemException("Cannot perform the requested operation on an item that exists.");
            string temp = Path.GetTempFileName();
            return new CallbackStream(new FileStream(temp, FileMode.Create), () => archive.AddEntry(entryName, temp));
        }

        /// <summary>Extracts with DotNetZip's checks: the password before the target is opened, then CRC and AES MAC.</summary>
        internal override void WriteData(Func<Stream> openTarget, Action<long> progress)
        {
            var z = archive.Open();
            try
            {
                ZipEntry e = z[entryName] ?? throw new FileSystemException("The item does not exist: " + FullName);
                string password = archive.DefaultDecryptionPassword;
                if (e.UsesEncryption) Translate(() => { e.OpenReader(password).Dispose(); return 0; }, e);
                using (Stream target = openTarget())
                    Translate(() => { e.ExtractWithPassword(new CallbackStream(target, null, progress), password); return 0; }, e);
            }
            finally { archive.Release(z); }
        }

        static T Translate<T>(Func<T> work, ZipEntry e)
        {
            bool aes = e.Encryption == EncryptionAlgorithm.WinZipAes128 || e.Encryption == EncryptionAlgorithm.WinZipAes256;
            try { return work(); }
            catch (BadPasswordException ex)
            {
                throw new InvalidDecryptionPasswordException(aes ? "The provided password does not match the verifier key." : "The decryption password is invalid.", ex);
            }
            catch (ZipException ex) when (ex.Message.Contains("MAC") || aes && ex is BadCrcException)
            {
                // AES data that does not check out (DotNetZip's AE-1 entries are checked by CRC first).
                throw new ZipIOException("The calculated authentication value does not match the reported value.", ex);
            }
            catch (Exception ex) when (ex is ZipException || ex is IOException || ex is Ionic.Zlib.ZlibException)
            {
                throw new ZipIOException("An I/O exception occurred while copying the data from the item to its destination.", ex);
            }
        }
    }

    /// <summary>Passes reads/writes to an inner stream, counts written bytes and runs an action once when closed.</summary>
    class CallbackStream : Stream
    {
        readonly Stream inner;
        Action onClose;
        readonly Action<long> progress;
        long written;

        public CallbackStream(Stream inner, Action onClose, Action<long> progress = null) { this.inner = inner; this.onClose = onClose; this.progress = progress; }
        public override bool CanRead { get { return inner.CanRead; } }
        public override bool CanSeek { get { return inner.CanSeek; } }
        public override bool CanWrite { get { return inner.CanWrite; } }
        public override long Length { get { return inner.Length; } }
        public override long Position { get { return inner.Position; } set { inner.Position = value; } }
        public override void Flush() { inner.Flush(); }
        public override int Read(byte[] buffer, int offset, int count) { return inner.Read(buffer, offset, count); }
        public override long Seek(long offset, SeekOrigin origin) { return inner.Seek(offset, origin); }
        public override void SetLength(long value) { inner.SetLength(value); }

        public override void Write(byte[] buffer, int offset, int count)
        {
            inner.Write(buffer, offset, count);
            written += count;
            progress?.Invoke(written);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && onClose != null)
            {
                var action = onClose;
                onClose = null;
                inner.Dispose();
                action();
            }
            base.Dispose(disposing);
        }
    }
}
