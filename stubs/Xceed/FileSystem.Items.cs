// Stand-in for Xceed FileSystem for .NET (Xceed.FileSystem): the item classes FileSystemItem,
// AbstractFile, AbstractFolder, DiskFile and DiskFolder, with the copy operations the code calls.
// Paths are kept exactly as given (callers compare FullName strings).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Xceed.FileSystem
{
    public abstract class FileSystemItem
    {
        public abstract string FullName { get; }
        public virtual string Name { get { return LastSegment(FullName); } }
        public virtual string HostedFullName { get { return FullName; } }
        public abstract bool Exists { get; }
        public abstract FileAttributes Attributes { get; set; }
        public abstract DateTime LastWriteDateTime { get; }
        public abstract DateTime LastAccessDateTime { get; }
        public abstract DateTime CreationDateTime { get; }
        public abstract void Delete();
        public override string ToString() { return FullName; }

        internal static string LastSegment(string path)
        {
            string p = path.TrimEnd('\\', '/');
            return p.Substring(p.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        }

        /// <summary>Joins with a backslash when the folder path has one (as the callers build paths), else the platform separator.</summary>
        internal static string Join(string folder, string name)
        {
            char sep = folder.IndexOf('\\') >= 0 ? '\\' : Path.DirectorySeparatorChar;
            return folder.TrimEnd('\\', '/') + sep + name;
        }
    }

    public abstract class AbstractFile : FileSystemItem
    {
        public abstract long Size { get; }
        public abstract Stream OpenRead();
        /// <summary>Creates the file (or truncates it when overwrite is true) and opens it for writing.</summary>
        public abstract Stream OpenWrite(bool overwrite);

        public AbstractFile CopyTo(AbstractFolder destinationFolder, bool replaceExistingFiles)
        {
            return CopyTo(null, null, destinationFolder, replaceExistingFiles);
        }

        public AbstractFile CopyTo(FileSystemEvents events, object userData, AbstractFolder destinationFolder, bool replaceExistingFiles)
        {
            AbstractFile target = destinationFolder.GetFile(Name);
            CopyTo(events, userData, target, replaceExistingFiles);
            return target;
        }

        public void CopyTo(AbstractFile destinationFile, bool replaceExistingFiles)
        {
            CopyTo(null, null, destinationFile, replaceExistingFiles);
        }

        /// <summary>Copies the data of this file into destinationFile (for a zipped file: extracts it there).</summary>
        public void CopyTo(FileSystemEvents events, object userData, AbstractFile destinationFile, bool replaceExistingFiles)
        {
            FileSystemEvents.Process(events, userData, this, destinationFile, () =>
            {
                if (destinationFile.Exists)
                {
                    // An existing target throws a plain FileSystemException here, and OpenWrite
                    // does the same; Xceed raises its more specific ItemAlreadyExistsException,
                    // which derives from FileSystemException.
                    if (!replaceExistingFiles) throw new FileSystemException("Cannot perform the requested operation on an item that exists.");
                    if ((destinationFile.Attributes & FileAttributes.ReadOnly) != 0) throw new ItemIsReadOnlyException("The item is read-only: " + destinationFile.FullName);
                }
                Action<long> progress = null;
                // The byte count n is dropped and the event args carry only the two items, unlike
                // Xceed, whose ByteProgression args also report how many bytes have been
                // processed.
                if (events != null) progress = n => events.OnByteProgression(new ByteProgressionEventArgs(userData, this, destinationFile));
                WriteData(() =>
                {
                    try { return destinationFile.OpenWrite(true); }
                    catch (Exception ex) when (!(ex is FileSystemException)) { throw new FileSystemIOException("The file item could not be opened for writing.", ex); }
                }, progress);
            });
        }

        public AbstractFile MoveTo(AbstractFolder destinationFolder, bool replaceExistingFiles)
        {
            AbstractFile target = CopyTo(destinationFolder, replaceExistingFiles);
            Delete();
            return target;
        }

        /// <summary>Writes this file's data into the stream that openTarget opens.</summary>
        internal virtual void WriteData(Func<Stream> openTarget, Action<long> progress)
        {
            Stream source;
            try { source = OpenRead(); }
            catch (Exception ex) when (!(ex is FileSystemException)) { throw new FileSystemIOException("The file item could not be opened for reading.", ex); }
            using (source)
            using (Stream target = openTarget())
            {
                try { Pump(source, target, progress); }
                catch (IOException ex) { throw new FileSystemIOException("An I/O exception occurred while copying the data from the item to its destination.", ex); }
            }
        }

        internal static void Pump(Stream source, Stream target, Action<long> progress)
        {
            byte[] buffer = new byte[81920];
            long done = 0;
            int n;
            while ((n = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                target.Write(buffer, 0, n);
                done += n;
                progress?.Invoke(done);
            }
        }
    }

    public abstract class AbstractFolder : FileSystemItem
    {
        /// <summary>The file of that name in this folder; it need not exist.</summary>
        public abstract AbstractFile GetFile(string name);
        /// <summary>The sub-folder of that name; it need not exist.</summary>
        public abstract AbstractFolder GetFolder(string name);
        public abstract void Create();
        internal abstract IEnumerable<FileSystemItem> GetItems();

        public AbstractFile CreateFile(string name, bool overwrite)
        {
            AbstractFile file = GetFile(name);
            file.OpenWrite(overwrite).Close();
            return file;
        }

        /// <summary>
        /// The files of this folder (and of its sub-folders when recursive). A file is listed when
        /// it matches every file filter; a sub-folder is entered when it matches every folder
        /// filter. A string filter is a name mask.
        /// </summary>
        public AbstractFile[] GetFiles(bool recursive, params object[] filters)
        {
            var found = new List<KeyValuePair<AbstractFile, string[]>>();
            Walk(found, new string[0], recursive, Filter.GetFiltersFromParams(filters), null, null);
            return found.Select(f => f.Key).ToArray();
        }

        public void CopyFilesTo(AbstractFolder destinationFolder, bool recursive, bool replaceExistingFiles, params object[] filters)
        {
            CopyFilesTo(null, null, destinationFolder, recursive, replaceExistingFiles, filters);
        }

        /// <summary>Copies the matching files, keeping their sub-folder paths under destinationFolder.</summary>
        public void CopyFilesTo(FileSystemEvents events, object userData, AbstractFolder destinationFolder, bool recursive, bool replaceExistingFiles, params object[] filters)
        {
            var found = new List<KeyValuePair<AbstractFile, string[]>>();
            Walk(found, new string[0], recursive, Filter.GetFiltersFromParams(filters), events, userData);
            foreach (var f in found)
            {
                AbstractFolder folder = FileSystemEvents.ResolvePath(events, userData, f.Key.FullName, () =>
                {
                    AbstractFolder d = destinationFolder;
                    foreach (string part in f.Value) d = d.GetFolder(part);
                    if (!d.Exists) d.Create();
                    return d;
                });
                if (folder != null) f.Key.CopyTo(events, userData, folder, replaceExistingFiles);
            }
        }

        void Walk(List<KeyValuePair<AbstractFile, string[]>> found, string[] path, bool recursive, Filter[] filters, FileSystemEvents events, object userData)
        {
            foreach (FileSystemItem item in GetItems())
            {
                if (item is AbstractFile file)
                {
                    if (Filter.IsItemMatchingAll(file, FilterScope.File, filters)) found.Add(new KeyValuePair<AbstractFile, string[]>(file, path));
                }
                else if (recursive && item is AbstractFolder sub && Filter.IsItemMatchingAll(sub, FilterScope.Folder, filters))
                {
                    events?.OnScanningFolder(new ScanningFolderEventArgs(userData, sub));
                    sub.Walk(found, path.Concat(new[] { sub.Name }).ToArray(), true, filters, events, userData);
                }
            }
        }
    }

    public class DiskFile : AbstractFile
    {
        readonly string path;
        public DiskFile(string fullName) { path = fullName; }
        public override string FullName { get { return path; } }
        public override bool Exists { get { return File.Exists(path); } }
        public override long Size { get { return new FileInfo(path).Length; } }
        public override FileAttributes Attributes { get { return File.GetAttributes(path); } set { File.SetAttributes(path, value); } }
        public override DateTime LastWriteDateTime { get { return File.GetLastWriteTime(path); } }
        public override DateTime LastAccessDateTime { get { return File.GetLastAccessTime(path); } }
        public override DateTime CreationDateTime { get { return File.GetCreationTime(path); } }
        public override void Delete() { File.Delete(path); }
        public override Stream OpenRead() { return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); }

        public override Stream OpenWrite(bool overwrite)
        {
            if (!overwrite && Exists) throw new FileSystemException("Cannot perform the requested operation on an item that exists.");
            string parent = path.Substring(0, Math.Max(0, path.TrimEnd('\\', '/').LastIndexOfAny(new[] { '\\', '/' })));
            if (parent.Length > 0) Directory.CreateDirectory(parent);
            return new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        }
    }

    public class DiskFolder : AbstractFolder
    {
        readonly string path;
        public DiskFolder(string fullName) { path = fullName; }
        public override string FullName { get { return path; } }
        public override bool Exists { get { return Directory.Exists(path); } }
        public override FileAttributes Attributes { get { return File.GetAttributes(path); } set { File.SetAttributes(path, value); } }
        public override DateTime LastWriteDateTime { get { return Directory.GetLastWriteTime(path); } }
        public override DateTime LastAccessDateTime { get { return Directory.GetLastAccessTime(path); } }
        public override DateTime CreationDateTime { get { return Directory.GetCreationTime(path); } }
        public override void Delete() { Directory.Delete(path, true); }
        public override void Create() { Directory.CreateDirectory(path); }
        public override AbstractFile GetFile(string name) { return new DiskFile(Join(path, name)); }
        public override AbstractFolder GetFolder(string name) { return new DiskFolder(Join(path, name)); }

        internal override IEnumerable<FileSystemItem> GetItems()
        {
            foreach (string f in Directory.GetFiles(path)) yield return GetFile(LastSegment(f));
            foreach (string d in Directory.GetDirectories(path)) yield return GetFolder(LastSegment(d));
        }
    }
}
