// Stand-in for the FTP client engine inside Dart PowerTCP FTP (third-party, not served by any registry).
// One small client core over sockets that both stand-in APIs (Dart.Ftp and Dart.PowerTCP.Ftp) sit on:
// control connection, passive data connections (PASV), TYPE I, REST resume, SIZE, LIST, raw commands.
// Errors come back with the texts the product's retry code looks for (Windows socket texts, server replies).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Dart.Ftp
{
    internal sealed class FtpControl
    {
        internal static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        private TcpClient control;
        private NetworkStream stream;
        private TcpClient data;
        private TcpListener portListener;
        private volatile bool aborting;

        public int Timeout = 60000;     // ms; 0 = wait forever
        public long MaxRate;            // bytes per second; 0 = no limit
        public string Host = "";
        public int Port = 21;
        public bool Passive = true;     // false: PORT, the server connects back

        /// <summary>Each command sent (true) and each reply line received (false).</summary>
        public event Action<string, bool> Log;
        /// <summary>Bytes moved so far in the running transfer.</summary>
        public event Action<long> Progress;
        public event Action<bool> ConnectedChanged;

        public bool Connected => control != null && control.Client != null && control.Connected;

        public Response Connect(string host, int port, int connectTimeout = 0)
        {
            if (control != null) Drop();
            Host = host; Port = port;
            control = Open(host, port, connectTimeout > 0 ? connectTimeout : Timeout);
            stream = control.GetStream();
            ConnectedChanged?.Invoke(true);
            return ReadReply();
        }

        /// <summary>Sends one command line and returns the server's reply, whatever its code.</summary>
        public Response Command(string line)
        {
            if (stream == null) throw WinSocket.Error(SocketError.NotConnected);
            Log?.Invoke(line.StartsWith("PASS ", StringComparison.OrdinalIgnoreCase) ? "PASS ****" : line, true);
            byte[] b = Latin1.GetBytes(line + "\r\n");
            try { stream.Write(b, 0, b.Length); }
            catch (Exception ex) { Drop(); throw WinSocket.Translate(ex, "Send failed at the Socket Level.  The Socket may have been closed abruptly or timed out."); }
            return ReadReply();
        }

        /// <summary>Sends a command and throws FtpProtocolException unless the reply is positive (1xx-3xx).</summary>
        public Response Check(string line)
        {
            Response r = Command(line);
            if (r.Code >= 400) throw new FtpProtocolException(r, line);
            return r;
        }

        private Response ReadReply()
        {
            string first = ReadLine();
            var all = new StringBuilder(first);
            if (first.Length > 3 && first[3] == '-')
            {
                string end = first.Substring(0, 3) + " ";
                string line;
                do { line = ReadLine(); all.Append("\r\n").Append(line); } while (!line.StartsWith(end));
            }
            int code;
            int.TryParse(first.Length >= 3 ? first.Substring(0, 3) : "", out code);
            return new Response(code, all.ToString());
        }

        private string ReadLine()
        {
            var buf = new List<byte>();
            while (true)
            {
                int c;
                try
                {
                    stream.ReadTimeout = Timeout > 0 ? Timeout : System.Threading.Timeout.Infinite;
                    c = stream.ReadByte();
                }
                catch (Exception ex) { Drop(); throw WinSocket.Translate(ex, null); }
                if (c < 0) { Drop(); throw new IOException("Control connection unexpectedly closed"); }
                if (c == '\n') break;
                if (c != '\r') buf.Add((byte)c);
            }
            string s = Latin1.GetString(buf.ToArray());
            Log?.Invoke(s, false);
            return s;
        }

        private TcpClient Open(string host, int port, int wait)
        {
            var tcp = new TcpClient();
            try
            {
                IAsyncResult ar = tcp.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(wait > 0 ? wait : System.Threading.Timeout.Infinite))
                {
                    tcp.Close();
                    throw new SocketException((int)SocketError.TimedOut);
                }
                tcp.EndConnect(ar);
            }
            catch (Exception ex) { tcp.Close(); throw WinSocket.Translate(ex, null); }
            tcp.SendTimeout = Timeout;
            return tcp;
        }

        /// <summary>
        /// Passive: PASV and the connection to the address the server gave. Active: a listener and PORT.
        /// The returned function gives the data stream once the transfer command has been answered.
        /// </summary>
        private Func<NetworkStream> OpenData()
        {
            aborting = false;
            if (!Passive)
            {
                var local = (System.Net.IPEndPoint)control.Client.LocalEndPoint;
                var listener = portListener = new TcpListener(local.Address, 0);
                listener.Start();
                int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
                Response pr = Command("PORT " + local.Address.ToString().Replace('.', ',') + "," + (port / 256) + "," + (port % 256));
                if (pr.Code >= 400) { listener.Stop(); throw new FtpProtocolException(pr, "PORT"); }
                return () =>
                {
                    try
                    {
                        IAsyncResult ar = listener.BeginAcceptTcpClient(null, null);
                        if (!ar.AsyncWaitHandle.WaitOne(Timeout > 0 ? Timeout : System.Threading.Timeout.Infinite))
                            throw WinSocket.Error(SocketError.TimedOut);
                        data = listener.EndAcceptTcpClient(ar);
                    }
                    finally { listener.Stop(); portListener = null; }
                    return DataStream();
                };
            }
            Response r = Command("PASV");
            if (r.Code != 227) throw new FtpProtocolException(r, "PASV");
            int a = r.Text.IndexOf('('), z = r.Text.IndexOf(')', a + 1);
            string[] p = r.Text.Substring(a + 1, z - a - 1).Split(',');
            data = Open(string.Join(".", p, 0, 4), int.Parse(p[4]) * 256 + int.Parse(p[5]), Timeout);
            return DataStream;
        }

        private NetworkStream DataStream()
        {
            NetworkStream ds = data.GetStream();
            ds.ReadTimeout = Timeout > 0 ? Timeout : System.Threading.Timeout.Infinite;
            return ds;
        }

        /// <summary>Uploads src to remote with STOR/APPE/STOU; offset > 0 with STOR sends REST first.</summary>
        public Response Store(Stream src, string remote, long offset, string verb)
        {
            Check("TYPE I");
            Func<NetworkStream> open = OpenData();
            if (offset > 0 && verb == "STOR") Begin("REST " + offset);
            Begin(verb + " " + remote);
            Move(open, src, null);
            CloseData();
            return Final("STOR");
        }

        /// <summary>Downloads remote into dst; offset > 0 sends REST first.</summary>
        public Response Retrieve(string remote, Stream dst, long offset)
        {
            Check("TYPE I");
            Func<NetworkStream> open = OpenData();
            if (offset > 0) Begin("REST " + offset);
            Begin("RETR " + remote);
            Move(open, null, dst);
            CloseData();
            return Final("RETR");
        }

        /// <summary>LIST (or NLST) of a path; returns the lines of the listing.</summary>
        public List<string> ListLines(string verb, string path)
        {
            Check("TYPE A");
            var lines = new List<string>();
            Func<NetworkStream> open = OpenData();
            Begin(string.IsNullOrEmpty(path) ? verb : verb + " " + path);
            var ms = new MemoryStream();
            Move(open, null, ms);
            foreach (string l in Latin1.GetString(ms.ToArray()).Split('\n'))
                if (l.TrimEnd('\r').Length > 0) lines.Add(l.TrimEnd('\r'));
            CloseData();
            Final(verb);
            return lines;
        }

        public long Size(string remote)
        {
            Response r = Check("SIZE " + remote);
            return long.Parse(r.Text.Trim());
        }

        /// <summary>A command of a transfer; when it is refused the data connection is closed.</summary>
        private void Begin(string line)
        {
            try { Check(line); }
            catch { CloseData(); throw; }
        }

        private Response Final(string verb)
        {
            Response r = ReadReply();
            if (r.Code >= 400) throw new FtpProtocolException(r, verb);
            if (aborting) throw new IOException("Transfer aborted");
            return r;
        }

        /// <summary>
        /// Moves the data over the data connection. When that fails (or is aborted) the server's
        /// closing reply is still read, so the next command gets its own reply.
        /// </summary>
        private void Move(Func<NetworkStream> open, Stream src, Stream dst)
        {
            try
            {
                using (NetworkStream ds = open()) Copy(src ?? ds, dst ?? ds);
            }
            catch (Exception)
            {
                CloseData();
                try { if (Connected) ReadReply(); } catch { }
                if (aborting) throw new IOException("Transfer aborted");
                throw;
            }
        }

        private void Copy(Stream from, Stream to)
        {
            byte[] buf = new byte[65536];
            long done = 0;
            DateTime start = DateTime.UtcNow;
            try
            {
                int n;
                while (!aborting && (n = from.Read(buf, 0, MaxRate > 0 ? (int)Math.Min(buf.Length, Math.Max(1, MaxRate / 10)) : buf.Length)) > 0)
                {
                    to.Write(buf, 0, n);
                    done += n;
                    Progress?.Invoke(done);
                    if (MaxRate > 0)
                    {
                        double ahead = done * 1000.0 / MaxRate - (DateTime.UtcNow - start).TotalMilliseconds;
                        if (ahead > 0) Thread.Sleep((int)ahead);
                    }
                }
            }
            catch (Exception ex)
            {
                CloseData();
                throw WinSocket.Translate(ex, null);
            }
        }

        private void CloseData()
        {
            try { portListener?.Stop(); } catch { }
            portListener = null;
            try { data?.Close(); } catch { }
            data = null;
        }

        /// <summary>Stops a running transfer: the data connection is dropped and ABOR sent.</summary>
        public void AbortData()
        {
            aborting = true;
            CloseData();
        }

        /// <summary>QUIT when connected, then both connections are closed.</summary>
        public void Close()
        {
            if (Connected) { try { Command("QUIT"); } catch { } }
            Drop();
        }

        /// <summary>Closes the sockets without any command.</summary>
        public void Drop()
        {
            CloseData();
            bool was = control != null;
            try { control?.Close(); } catch { }
            control = null; stream = null;
            if (was) ConnectedChanged?.Invoke(false);
        }
    }

    /// <summary>Socket failures with the Windows texts the product's retry code matches.</summary>
    internal sealed class WinSocket : SocketException
    {
        private readonly string text;
        private WinSocket(int code, string text) : base(code) { this.text = text; }
        public override string Message => text;
        public override string ToString() => "System.Net.Sockets.SocketException (0x80004005): " + text + Environment.NewLine + StackTrace;

        internal static Exception Error(SocketError e) => Translate(new SocketException((int)e), null);

        internal static Exception Translate(Exception ex, string sendText)
        {
            if (ex is WinSocket || ex is FtpProtocolException) return ex;
            SocketException se = ex as SocketException ?? ex.InnerException as SocketException;
            if (se == null) return ex is ObjectDisposedException ? new IOException("Control connection unexpectedly closed", ex) : ex;
            string t;
            // The texts are fixed English Windows texts whatever the OS or its language, unlike a
            // real SocketException, whose message comes from the system and can be localized or
            // worded differently off Windows.
            switch (se.SocketErrorCode)
            {
                case SocketError.TimedOut: t = "A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond"; break;
                case SocketError.ConnectionRefused: t = "No connection could be made because the target machine actively refused it"; break;
                case SocketError.ConnectionReset: t = "An existing connection was forcibly closed by the remote host"; break;
                case SocketError.ConnectionAborted: t = "An established connection was aborted by the software in your host machine"; break;
                case SocketError.NotConnected: t = "A request to send or receive data was disallowed because the socket is not connected and (when sending on a datagram socket using a sendto call) no address was supplied"; break;
                case SocketError.HostNotFound: t = "No such host is known"; break;
                case SocketError.HostUnreachable: t = "A socket operation was attempted to an unreachable host"; break;
                case SocketError.NetworkUnreachable: t = "A socket operation was attempted to an unreachable network"; break;
                default: t = se.Message; break;
            }
            var w = new WinSocket(se.ErrorCode, sendText != null ? sendText + " " + t : t);
            if (ex is IOException)
                return new IOException((ex.Message.StartsWith("Unable to write") ? "Unable to write data to the transport connection: " : "Unable to read data from the transport connection: ") + t + ".", w);
            return w;
        }
    }
}
