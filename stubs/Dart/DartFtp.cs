// Stand-in for Dart PowerTCP FTP for .NET 4.x (namespace Dart.Ftp; third-party, not served by any registry).
// Only the members the product calls, on the one client core in FtpControl.cs.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Dart.Ftp
{
    public enum Synchronize { Off, None }
    public enum StoreType { Store, Replace, Append, StoreUnique }
    public enum FileType { Binary, Image }
    public enum ListType { Full }
    public enum EntryType { File, Directory, Link }
    public enum CopyStatus { Active, Completed, Aborted, Failed }
    public enum SessionState { Closed, Opened }

    /// <summary>One server reply: its code and its text (the reply without the code).</summary>
    public class Response
    {
        private readonly string raw;
        internal Response(int code, string raw) { Code = code; this.raw = raw; }
        public int Code { get; }
        public string Text => raw.Length > 4 ? raw.Substring(4) : "";
        public override string ToString() => raw;
    }

    /// <summary>A server reply, as a type; the callers only declare it.</summary>
    public class FtpReply { }

    public class ProtocolException : Exception
    {
        public ProtocolException(string message) : base(message) { }
    }

    /// <summary>A negative reply (4xx/5xx). The message is the reply; for the PASV of a transfer it also names the request.</summary>
    public class FtpProtocolException : ProtocolException
    {
        public FtpProtocolException(Response response, string request)
            : base(response + (request == "PASV" ? Environment.NewLine + "Request: PASV" : "")) { Response = response; }
        public Response Response { get; }
    }

    public class IPEndPoint
    {
        public IPEndPoint() { }
        public IPEndPoint(string hostNameOrAddress, int port) { HostNameOrAddress = hostNameOrAddress; Port = port; }
        public string HostNameOrAddress { get; set; } = "";
        public int Port { get; set; } = 21;
        public override string ToString() => HostNameOrAddress + ":" + Port;
    }

    /// <summary>Security settings of a session (plain FTP only here: nothing is read from it).</summary>
    public class ClientSecurity { }

    public class Session
    {
        public IPEndPoint RemoteEndPoint { get; set; } = new IPEndPoint();
        public int ConnectTimeout { get; set; } = 60000;
        internal Func<bool> IsConnected;
        public bool Connected => IsConnected != null && IsConnected();
        public SessionState State => Connected ? SessionState.Opened : SessionState.Closed;
    }

    public class FtpSession : Session
    {
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public string Account { get; set; } = "";
        /// <summary>Bytes per second; 0 = no limit.</summary>
        public long MaxRate { get; set; }
        /// <summary>Bytes between Progress events; 0 = every block.</summary>
        public int ProgressSize { get; set; }
        public ClientSecurity Security { get; set; } = new ClientSecurity();
    }

    public class SocketOption
    {
        public int SendTimeout { get; set; }
        public int ReceiveTimeout { get; set; }
    }

    public class DataEventArgs : EventArgs
    {
        internal DataEventArgs(string text, bool sent) { Text = text; Sent = sent; }
        public string Text { get; }
        public bool Sent { get; }
        public override string ToString() => (Sent ? "> " : "< ") + Text;
    }

    /// <summary>The control connection: its state and its log of commands and replies.</summary>
    public class Connection
    {
        private readonly Ftp owner;
        internal Connection(Ftp owner) { this.owner = owner; }
        public SocketOption SocketOption { get; } = new SocketOption();
        public event EventHandler StateChanged;
        public event EventHandler<DataEventArgs> Log;
        public event EventHandler UserState;
        internal void OnState() => StateChanged?.Invoke(owner, EventArgs.Empty);
        internal void OnLog(string text, bool sent) => Log?.Invoke(owner, new DataEventArgs(text, sent));
    }

    public class Features
    {
        public bool Restart { get; internal set; }
        public bool Size { get; internal set; }
    }

    /// <summary>The file being copied and how far the copy is.</summary>
    public class CopyItem
    {
        public string LocalPath { get; internal set; }
        public string RemotePath { get; internal set; }
        public long Length { get; internal set; }
        public long Count { get; internal set; }
        public CopyStatus Status { get; internal set; }
        public Exception Exception { get; internal set; }
        public int Percentage => Length > 0 ? (int)(Count * 100 / Length) : 0;
    }

    public class ProgressEventArgs : EventArgs
    {
        internal ProgressEventArgs(CopyItem item) { Item = item; }
        public CopyItem Item { get; }
    }

    public class ErrorEventArgs : EventArgs
    {
        internal ErrorEventArgs(Exception ex) { Exception = ex; }
        public Exception Exception { get; }
        public override string ToString() => Exception.ToString();
    }

    public class ListEntry
    {
        public string Name { get; internal set; }
        public string FullName { get; internal set; }
        public string DirectoryName { get; internal set; }
        public EntryType Type { get; internal set; }
        public long Length { get; internal set; }
        public DateTime LastModified { get; internal set; }
        public string Text { get; internal set; }
        public override string ToString() => Text;

        /// <summary>Reads one line of a Unix-style LIST ("drwxr-xr-x 1 owner group size Mon dd hh:mm name").</summary>
        internal static ListEntry Parse(string line, string dir)
        {
            // Only Unix-style lines are read here: a line with fewer than nine fields, such as a
            // DOS/IIS-style listing line, gives null and List drops it, whereas the Dart Listing
            // also parses other common listing formats.
            string[] f = line.Split(new[] { ' ' }, 9, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 9) return null;
            var e = new ListEntry { Text = line, Name = f[8], DirectoryName = dir ?? "" };
            e.Type = f[0][0] == 'd' ? EntryType.Directory : f[0][0] == 'l' ? EntryType.Link : EntryType.File;
            long len; long.TryParse(f[4], out len); e.Length = len;
            DateTime t;
            string[] fmt = { "MMM d HH:mm", "MMM d yyyy" };
            if (DateTime.TryParseExact(f[5] + " " + f[6] + " " + f[7], fmt, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out t))
                e.LastModified = t;
            e.FullName = (e.DirectoryName.EndsWith("/") || e.DirectoryName == "" ? e.DirectoryName : e.DirectoryName + "/") + e.Name;
            return e;
        }
    }

    public class Listing : List<ListEntry> { }

    public static class UnixPath
    {
        public static string ConvertToWindows(string path) => (path ?? "").TrimStart('/').Replace('/', '\\');
    }

    /// <summary>Runs work on the thread pool and hands results back to the caller's synchronization context.</summary>
    public class ComponentBase : Component
    {
        private readonly SynchronizationContext context = SynchronizationContext.Current;
        public event EventHandler UserState;
        public event EventHandler<ErrorEventArgs> Error;

        protected void OnError(Exception ex) => Error?.Invoke(this, new ErrorEventArgs(ex));

        public void Start(WaitCallback worker, object state) => ThreadPool.QueueUserWorkItem(worker, state);

        public void Marshal(object data, string message, object userState)
        {
            // The message and userState arguments are dropped in this stub: the handler gets data
            // as sender and EventArgs.Empty, whereas Dart's UserState event carries them in its
            // own event arguments.
            if (context != null) context.Post(_ => UserState?.Invoke(data, EventArgs.Empty), null);
            else UserState?.Invoke(data, EventArgs.Empty);
        }
    }

    public class Ftp : ComponentBase
    {
        private readonly FtpControl core = new FtpControl();
        private Features features;

        public Ftp()
        {
            Connection = new Connection(this);
            Session = new FtpSession();
            core.Log += (t, s) => Connection.OnLog(t, s);
            core.ConnectedChanged += _ => Connection.OnState();
        }

        private FtpSession session;
        public FtpSession Session
        {
            get => session;
            set { session = value; if (value != null) value.IsConnected = () => core.Connected; }
        }
        public Connection Connection { get; }
        public bool Connected => core.Connected;
        public bool DataIsBusy { get; private set; }
        /// <summary>Milliseconds to wait for a reply or data.</summary>
        public int Timeout { get => core.Timeout; set => core.Timeout = value; }

        public event EventHandler<ProgressEventArgs> Progress;
        public event EventHandler DataIsBusyChanged;

        public Features Features
        {
            get
            {
                if (features == null)
                {
                    string feat = core.Command("FEAT").ToString().ToUpperInvariant();
                    features = new Features { Restart = feat.Contains("REST"), Size = feat.Contains("SIZE") };
                }
                return features;
            }
        }

        public Response Connect() => Connect(Session.RemoteEndPoint.HostNameOrAddress);

        /// <summary>Opens the control connection to host on the session's port and returns the greeting.</summary>
        public Response Connect(string host)
        {
            Session.RemoteEndPoint.HostNameOrAddress = host;
            features = null;
            return Run(() => core.Connect(host, Session.RemoteEndPoint.Port, Session.ConnectTimeout));
        }

        /// <summary>USER, PASS and (when asked with 332) ACCT from the session.</summary>
        public Response Authenticate()
        {
            return Run(() =>
            {
                Response r = core.Check("USER " + Session.Username);
                if (r.Code == 331) r = core.Check("PASS " + Session.Password);
                if (r.Code == 332) r = core.Check("ACCT " + Session.Account);
                if (r.Code != 230 && r.Code != 202) throw new FtpProtocolException(r, "USER");
                return r;
            });
        }

        /// <summary>Sends any command and returns the reply, whatever its code.</summary>
        public Response Send(string command) => Run(() => core.Command(command));

        public void Close() => core.Close();
        public void Abort() { core.AbortData(); core.Drop(); }
        public void AbortData() => core.AbortData();
        public void SetType(FileType type) => Run(() => core.Check("TYPE I"));
        public void SetDirectory(string path) => Run(() => core.Check("CWD " + path));
        public void ChangeDirectoryUp() => Run(() => core.Check("CDUP"));
        public string GetDirectory()
        {
            string t = Run(() => core.Check("PWD")).Text;
            int a = t.IndexOf('"'), z = t.IndexOf('"', a + 1);
            return a >= 0 && z > a ? t.Substring(a + 1, z - a - 1) : t.Trim();
        }
        public long GetSize(string remotePath) => Run(() => core.Size(remotePath));
        public Response Delete(string remotePath) => Run(() => core.Check("DELE " + remotePath));
        public Response DeleteDirectory(string remotePath) => Run(() => core.Check("RMD " + remotePath));
        public Response CreateDirectory(string remotePath) => Run(() => core.Check("MKD " + remotePath));
        public Response Rename(string from, string to) => Run(() => { core.Check("RNFR " + from); return core.Check("RNTO " + to); });

        public Listing List(string remotePath, string pattern, ListType type)
        {
            return Run(() =>
            {
                var list = new Listing();
                foreach (string line in core.ListLines("LIST", remotePath))
                {
                    ListEntry e = ListEntry.Parse(line, remotePath);
                    if (e != null && e.Name != "." && e.Name != ".." && Matches(e.Name, pattern)) list.Add(e);
                }
                return list;
            });
        }

        /// <summary>Every entry under remoteRoot, folders walked down to the bottom when recurse is set.</summary>
        public List<ListEntry> ListDirectoryTree(string remoteRoot, string pattern, bool recurse)
        {
            var all = new List<ListEntry>();
            foreach (ListEntry e in List(remoteRoot, "", ListType.Full))
            {
                if (e.Type == EntryType.Directory) { if (recurse) all.AddRange(ListDirectoryTree(e.FullName, pattern, true)); }
                else if (Matches(e.Name, pattern)) all.Add(e);
            }
            return all;
        }

        private static bool Matches(string name, string pattern)
        {
            if (string.IsNullOrEmpty(pattern) || pattern == "*" || pattern == "*.*") return true;
            string rx = "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return System.Text.RegularExpressions.Regex.IsMatch(name, rx, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        public CopyItem Put(string localPath, string remotePath) => Put(localPath, remotePath, Synchronize.Off);

        public CopyItem Put(string localPath, string remotePath, Synchronize sync)
        {
            using (var fs = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return Copy(localPath, remotePath, fs.Length, 0, () => core.Store(fs, remotePath, 0, "STOR"));
        }

        /// <summary>Uploads from the stream's current position; offset is where the data goes on the server.</summary>
        public CopyItem Put(Stream stream, string remotePath, long offset, StoreType storeType)
        {
            string verb = storeType == StoreType.Append ? "APPE" : storeType == StoreType.StoreUnique ? "STOU" : "STOR";
            return Copy(null, remotePath, stream.CanSeek ? stream.Length : 0, offset, () => core.Store(stream, remotePath, offset, verb));
        }

        /// <summary>Uploads a file or a whole folder (localRoot null: localPattern is the path) into remoteRoot.</summary>
        public void Put(string localRoot, string localPattern, string remoteRoot, Synchronize sync)
        {
            string src = localRoot == null ? localPattern : Path.Combine(localRoot, localPattern);
            string dst = remoteRoot.TrimEnd('/') + "/" + Path.GetFileName(src.TrimEnd('\\', '/'));
            if (!Directory.Exists(src)) { Put(src, dst, sync); return; }
            try { CreateDirectory(dst); } catch (FtpProtocolException) { }
            foreach (string entry in Directory.GetFileSystemEntries(src)) Put(null, entry, dst, sync);
        }

        public CopyItem Get(string remotePath, string localPath, Synchronize sync)
        {
            using (var fs = new FileStream(localPath, FileMode.Create, FileAccess.Write))
                return Copy(localPath, remotePath, 0, 0, () => core.Retrieve(remotePath, fs, 0));
        }

        /// <summary>Downloads remotePath from offset (REST) into the stream.</summary>
        public CopyItem Get(string remotePath, long offset, Stream stream)
            => Copy(null, remotePath, 0, offset, () => core.Retrieve(remotePath, stream, offset));

        /// <summary>Downloads a file or a whole folder (remoteRoot null: remotePattern is the path) to localRoot.</summary>
        public void Get(string remoteRoot, string remotePattern, string localRoot, Synchronize sync)
        {
            string src = remoteRoot == null ? remotePattern : remoteRoot.TrimEnd('/') + "/" + remotePattern;
            Listing l = List(src, "", ListType.Full);
            bool isFile = l.Count == 1 && l[0].Type == EntryType.File && src.TrimEnd('/').EndsWith("/" + l[0].Name);
            if (isFile || l.Count == 0 && !src.EndsWith("/")) { Get(src, localRoot, sync); return; }
            Directory.CreateDirectory(localRoot);
            foreach (ListEntry e in l)
                if (e.Type == EntryType.Directory) Get(null, src.TrimEnd('/') + "/" + e.Name, Path.Combine(localRoot, e.Name), sync);
                else Get(src.TrimEnd('/') + "/" + e.Name, Path.Combine(localRoot, e.Name), sync);
        }

        private CopyItem Copy(string local, string remote, long length, long start, Action work)
        {
            var item = new CopyItem { LocalPath = local, RemotePath = remote, Length = length, Count = start, Status = CopyStatus.Active };
            long last = start;
            Action<long> onProgress = n =>
            {
                item.Count = start + n;
                if (Session.ProgressSize <= 0 || item.Count - last >= Session.ProgressSize) { last = item.Count; Progress?.Invoke(this, new ProgressEventArgs(item)); }
            };
            core.MaxRate = Session.MaxRate;
            core.Progress += onProgress;
            SetBusy(true);
            try
            {
                Run(work);
                item.Status = CopyStatus.Completed;
            }
            catch (Exception ex)
            {
                item.Status = ex is IOException && ex.Message == "Transfer aborted" ? CopyStatus.Aborted : CopyStatus.Failed;
                item.Exception = ex;
                throw;
            }
            finally
            {
                core.Progress -= onProgress;
                SetBusy(false);
                Progress?.Invoke(this, new ProgressEventArgs(item));
            }
            return item;
        }

        private void SetBusy(bool busy) { DataIsBusy = busy; DataIsBusyChanged?.Invoke(this, EventArgs.Empty); }

        private void Run(Action a) => Run(() => { a(); return 0; });

        private T Run<T>(Func<T> f)
        {
            try { return f(); }
            catch (Exception ex) { OnError(ex); throw; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) core.Drop();
            base.Dispose(disposing);
        }
    }
}
