// Stand-in for Xceed FileSystem for .NET (Xceed.FileSystem): licence key holder, the events object,
// its event args and delegates, and the exceptions that callers catch. Only the members that the
// code calls. The message texts are the ones callers test with Contains.
using System;
using System.IO;

namespace Xceed.FileSystem
{
    /// <summary>Holds the key the caller sets. The stand-in neither checks nor needs one.</summary>
    public static class Licenser
    {
        public static string LicenseKey { get; set; }
    }

    public enum ItemExceptionAction { Abort, Ignore, Retry }

    public class FileSystemEventArgs : EventArgs
    {
        internal FileSystemEventArgs(object userData) { UserData = userData; }
        public object UserData { get; }
    }

    public class ItemProgressionEventArgs : FileSystemEventArgs
    {
        internal ItemProgressionEventArgs(object userData, FileSystemItem current, FileSystemItem target) : base(userData) { CurrentItem = current; TargetItem = target; }
        public FileSystemItem CurrentItem { get; }
        public FileSystemItem TargetItem { get; }
    }

    public class ByteProgressionEventArgs : FileSystemEventArgs
    {
        internal ByteProgressionEventArgs(object userData, FileSystemItem current, FileSystemItem target) : base(userData) { CurrentItem = current; TargetItem = target; }
        public FileSystemItem CurrentItem { get; }
        public FileSystemItem TargetItem { get; }
    }

    public class ItemExceptionEventArgs : FileSystemEventArgs
    {
        internal ItemExceptionEventArgs(object userData, FileSystemItem current, FileSystemItem target, Exception exception) : base(userData) { CurrentItem = current; TargetItem = target; Exception = exception; }
        public FileSystemItem CurrentItem { get; }
        public FileSystemItem TargetItem { get; }
        public Exception Exception { get; }
        /// <summary>Abort (the default) rethrows the exception; Retry runs the item again; Ignore skips it.</summary>
        public ItemExceptionAction Action { get; set; }
    }

    public class ScanningFolderEventArgs : FileSystemEventArgs
    {
        internal ScanningFolderEventArgs(object userData, FileSystemItem current) : base(userData) { CurrentItem = current; }
        public FileSystemItem CurrentItem { get; }
    }

    public class PathExceptionEventArgs : FileSystemEventArgs
    {
        internal PathExceptionEventArgs(object userData, string path, Exception exception) : base(userData) { Path = path; Exception = exception; }
        public string Path { get; }
        public Exception Exception { get; }
        public ItemExceptionAction Action { get; set; }
    }

    public delegate void ItemProgressionEventHandler(object sender, ItemProgressionEventArgs e);
    public delegate void ByteProgressionEventHandler(object sender, ByteProgressionEventArgs e);
    public delegate void ItemExceptionEventHandler(object sender, ItemExceptionEventArgs e);
    public delegate void ScanningFolderEventHandler(object sender, ScanningFolderEventArgs e);
    public delegate void PathExceptionEventHandler(object sender, PathExceptionEventArgs e);

    /// <summary>Passed to copy operations; they raise these events on it while they work.</summary>
    public class FileSystemEvents
    {
        public event ItemProgressionEventHandler ItemProgression;
        public event ByteProgressionEventHandler ByteProgression;
        public event ItemExceptionEventHandler ItemException;
        public event ScanningFolderEventHandler ScanningFolder;
        public event PathExceptionEventHandler PathException;

        internal void OnByteProgression(ByteProgressionEventArgs e) { ByteProgression?.Invoke(this, e); }
        internal void OnScanningFolder(ScanningFolderEventArgs e) { ScanningFolder?.Invoke(this, e); }

        /// <summary>
        /// Runs one item's work. A failure goes to ItemException (when handled) or is thrown; a
        /// finished item raises ItemProgression with its target.
        /// </summary>
        internal static void Process(FileSystemEvents events, object userData, FileSystemItem current, FileSystemItem target, Action work)
        {
            while (true)
            {
                try { work(); break; }
                catch (Exception ex)
                {
                    if (events?.ItemException == null) throw;
                    var e = new ItemExceptionEventArgs(userData, current, target, ex);
                    events.ItemException(events, e);
                    if (e.Action == ItemExceptionAction.Retry) continue;
                    if (e.Action == ItemExceptionAction.Ignore) return;
                    throw;
                }
            }
            events?.ItemProgression?.Invoke(events, new ItemProgressionEventArgs(userData, current, target));
        }

        /// <summary>Builds a target path; a path error goes to PathException. Returns null when ignored.</summary>
        internal static T ResolvePath<T>(FileSystemEvents events, object userData, string path, Func<T> resolve) where T : class
        {
            try { return resolve(); }
            catch (Exception ex) when (ex is PathTooLongException || ex is ArgumentException || ex is NotSupportedException)
            {
                if (events?.PathException == null) throw;
                var e = new PathExceptionEventArgs(userData, path, ex);
                events.PathException(events, e);
                if (e.Action == ItemExceptionAction.Ignore) return null;
                throw;
            }
        }
    }

    public class FileSystemException : Exception
    {
        public FileSystemException(string message) : base(message) { }
        public FileSystemException(string message, Exception inner) : base(message, inner) { }
    }

    public class FileSystemIOException : FileSystemException
    {
        public FileSystemIOException(string message, Exception inner) : base(message, inner) { }
    }

    public class ItemIsReadOnlyException : FileSystemException
    {
        public ItemIsReadOnlyException(string message) : base(message) { }
    }
}
