// Stand-in for the older Dart PowerTCP FTP for .NET (namespace Dart.PowerTCP.Ftp; third-party, not served by
// any registry). Only the members the product calls, on the same client core as Dart.Ftp (FtpControl.cs).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Dart.Ftp;

namespace Dart.PowerTCP.Ftp
{
    public enum FtpFileStatus { Sending, Receiving, Downloading, DownloadingData, Uploaded, Finished, Removed }
    public enum FtpCommand { MD, PBSZ }
    public enum EntryType { File, Directory, Link }
    public enum StoreType { Ascii, Binary }
    public enum FileType { Ascii, Octet }
    public enum FtpProxyType { None }

    public delegate void FtpProgressEventHandler(object sender, FtpProgressEventArgs e);
    public delegate void SegmentEventHandler(object sender, SegmentEventArgs e);
    public delegate void FileEventHandler(object sender, FileEventArgs e);

    public class Response
    {
        internal Response(Dart.Ftp.Response r) { Code = r.Code; Text = r.Text; raw = r.ToString(); }
        private readonly string raw;
        public int Code { get; }
        public string Text { get; }
        public override string ToString() => raw;
    }

    /// <summary>Firewall/proxy settings (plain connections only here).</summary>
    public class FtpProxy
    {
        public FtpProxyType Type { get; set; }
        public string Server { get; set; }
        public int ServerPort { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class FtpFile
    {
        public string LocalFile { get; internal set; }
        public string RemoteFile { get; internal set; }
        public FtpFileStatus Status { get; internal set; }
        /// <summary>Size of the file once the transfer ended.</summary>
        public long Length { get; internal set; }
        /// <summary>Bytes moved in this transfer.</summary>
        public long Count { get; internal set; }
    }

    public class ListEntry
    {
        public string Name { get; internal set; }
        public long Size { get; internal set; }
        /// <summary>The date part of the listing line as sent ("Mar 05 14:22" or "Mar 05 2024").</summary>
        public string TimeStamp { get; internal set; }
        public EntryType Type { get; internal set; }
        public string Text { get; internal set; }
        public override string ToString() => Text;
    }

    public class Listing : List<ListEntry> { }

    /// <summary>Data of a Get into memory.</summary>
    public class SegmentedStream : MemoryStream { }

    public class Segment
    {
        internal Segment(byte[] buffer, bool sent) { Buffer = buffer; Count = buffer.Length; Sent = sent; }
        public byte[] Buffer { get; }
        public int Offset { get; }
        public int Count { get; }
        public bool Sent { get; }
        public override string ToString() => FtpControl.Latin1.GetString(Buffer, Offset, Count);
    }

    public class SegmentEventArgs : EventArgs
    {
        internal SegmentEventArgs(Segment s) { Segment = s; }
        public Segment Segment { get; }
    }

    public class FtpProgressEventArgs : EventArgs
    {
        public string FileName { get; internal set; }
        public long Position { get; internal set; }
        public long Count { get; internal set; }
        public long Length { get; internal set; }
        public FtpFileStatus Status { get; internal set; }
        /// <summary>Bytes per second so far.</summary>
        public double TransferRate { get; internal set; }
    }

    public class FileEventArgs : EventArgs
    {
        public Stream Stream { get; internal set; }
        public Exception Exception { get; internal set; }
        public object State { get; internal set; }
    }

    public class Ftp : Component
    {
        private readonly FtpControl core = new FtpControl();

        public Ftp()
        {
            core.Log += (t, sent) => Trace?.Invoke(this, new SegmentEventArgs(new Segment(FtpControl.Latin1.GetBytes(t + "\r\n"), sent)));
            core.ConnectedChanged += _ => ConnectedChanged?.Invoke(this, EventArgs.Empty);
        }

        public string Server { get; set; } = "";
        public int ServerPort { get; set; } = 21;
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public string Account { get; set; } = "";
        public bool Passive { get => core.Passive; set => core.Passive = value; }
        /// <summary>Put continues a partial remote file, Get a partial local file.</summary>
        public bool Restart { get; set; }
        /// <summary>Milliseconds to wait for a reply or data.</summary>
        public int Timeout { get => core.Timeout; set => core.Timeout = value; }
        /// <summary>Bytes per second; 0 = no limit.</summary>
        public long MaxTransferRate { get => core.MaxRate; set => core.MaxRate = value; }
        public StoreType StoreType { get; set; } = StoreType.Binary;
        public FileType FileType { get; set; } = FileType.Octet;
        public bool Connected => core.Connected;

        public event FtpProgressEventHandler Progress;
        public event SegmentEventHandler Trace;
        public event EventHandler ConnectedChanged;
        /// <summary>Raised when an asynchronous get ends (never by the blocking Get, which writes the file itself).</summary>
        public event FileEventHandler EndGet;

        /// <summary>Opens the control connection only (no login) and returns the greeting.</summary>
        public Response RawConnect(string server, int port)
        {
            Server = server; ServerPort = port;
            return new Response(core.Connect(server, port));
        }

        /// <summary>Sends any command and returns the reply line(s), whatever the code.</summary>
        public string SendCommand(string command)
        {
            Login();
            return core.Command(command).ToString();
        }

        public string Invoke(FtpCommand command, string argument)
        {
            string verb = command == FtpCommand.MD ? "MKD" : command.ToString();
            Login();
            return core.Check(string.IsNullOrEmpty(argument) ? verb : verb + " " + argument).ToString();
        }

        /// <summary>Connects and logs in with Username/Password/Account when not connected yet.</summary>
        private void Login()
        {
            if (core.Connected) return;
            Dart.Ftp.Response r = core.Connect(Server, ServerPort);
            if (r.Code != 220) throw new FtpProtocolException(r, "");
            r = core.Check("USER " + Username);
            if (r.Code == 331) r = core.Check("PASS " + Password);
            if (r.Code == 332) r = core.Check("ACCT " + Account);
        }

        public FtpFile Put(string localFile, string remoteFile)
        {
            Login();
            var f = new FtpFile { LocalFile = localFile, RemoteFile = remoteFile, Status = FtpFileStatus.Sending };
            using (var fs = new FileStream(localFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                long offset = 0;
                if (Restart) { try { offset = Math.Min(core.Size(remoteFile), fs.Length); } catch (FtpProtocolException) { } }
                fs.Position = offset;
                Transfer(f, fs.Length, offset, FtpFileStatus.Sending, () => core.Store(fs, remoteFile, offset, "STOR"));
                f.Length = fs.Length;
            }
            f.Status = FtpFileStatus.Finished;
            return f;
        }

        public FtpFile Get(string remoteFile, string localFile)
        {
            Login();
            var f = new FtpFile { LocalFile = localFile, RemoteFile = remoteFile, Status = FtpFileStatus.Downloading };
            using (var fs = new FileStream(localFile, Restart ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.Write))
            {
                long offset = Restart ? fs.Length : 0;
                fs.Position = offset;
                Transfer(f, 0, offset, FtpFileStatus.DownloadingData, () => core.Retrieve(remoteFile, fs, offset));
                f.Length = fs.Length;
            }
            f.Status = FtpFileStatus.Finished;
            return f;
        }

        /// <summary>Downloads from offset into memory.</summary>
        public SegmentedStream Get(string remoteFile, long offset)
        {
            Login();
            var ms = new SegmentedStream();
            Transfer(new FtpFile { RemoteFile = remoteFile }, 0, offset, FtpFileStatus.DownloadingData, () => core.Retrieve(remoteFile, ms, offset));
            ms.Position = 0;
            return ms;
        }

        private void Transfer(FtpFile f, long length, long offset, FtpFileStatus status, Action work)
        {
            DateTime start = DateTime.UtcNow;
            Action<long> onProgress = n =>
            {
                f.Count = n;
                double secs = Math.Max(0.001, (DateTime.UtcNow - start).TotalSeconds);
                Progress?.Invoke(this, new FtpProgressEventArgs { FileName = f.RemoteFile, Position = offset + n, Count = n, Length = length, Status = status, TransferRate = n / secs });
            };
            core.Progress += onProgress;
            try { work(); }
            finally { core.Progress -= onProgress; }
        }

        public long GetSize(string remoteFile) { Login(); return core.Size(remoteFile); }
        public void Delete(string remoteFile) { Login(); core.Check("DELE " + remoteFile); }
        public void Rename(string from, string to) { Login(); core.Check("RNFR " + from); core.Check("RNTO " + to); }

        /// <summary>LIST (full) or NLST of a path or pattern.</summary>
        public Listing List(string spec, bool full)
        {
            Login();
            var l = new Listing();
            foreach (string line in core.ListLines(full ? "LIST" : "NLST", spec))
            {
                if (!full) { l.Add(new ListEntry { Name = line.Substring(line.LastIndexOf('/') + 1), Text = line, TimeStamp = "" }); continue; }
                Dart.Ftp.ListEntry e = Dart.Ftp.ListEntry.Parse(line, "");
                if (e == null || e.Name == "." || e.Name == "..") continue;
                string[] f = line.Split(new[] { ' ' }, 9, StringSplitOptions.RemoveEmptyEntries);
                l.Add(new ListEntry { Name = e.Name, Size = e.Length, TimeStamp = f[5] + " " + f[6] + " " + f[7], Text = line,
                    Type = e.Type == Dart.Ftp.EntryType.Directory ? EntryType.Directory : e.Type == Dart.Ftp.EntryType.Link ? EntryType.Link : EntryType.File });
            }
            return l;
        }

        /// <summary>QUIT and close.</summary>
        public void Close() => core.Close();
        /// <summary>Drops the connection at once.</summary>
        public void Abort() { core.AbortData(); core.Drop(); }
        /// <summary>Stops the running transfer; the control connection stays.</summary>
        public void AbortTransfer() => core.AbortData();

        protected override void Dispose(bool disposing)
        {
            if (disposing) core.Drop();
            base.Dispose(disposing);
        }
    }
}
