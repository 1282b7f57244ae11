// Stand-in for the backup FTP server the product uploads to and restores from (not available here).
// A small FTP server on 127.0.0.1 serving one folder, written from what the client code sends and expects:
// the greeting carries the login key (ÿÿ<key*13>.), the login is REIN, USER/PASS encrypted with the
// product's own cCryptoSys under that key (or the key sent after "$$@$$"), then ACCT; plus PASV/EPSV/PORT,
// TYPE, STOR/APPE/RETR with REST, SIZE, MDTM, DELE, RNFR/RNTO, MKD/RMD, RMDF (folder with its contents),
// LIST/NLST (Unix format), CWD/CDUP/PWD, PBSZ, FEAT, SYST, NOOP, ABOR, QUIT.
//
// Settings: FtpServer.conf beside the exe (or the file given as first argument), lines key=value:
//   port=2121            listening port on 127.0.0.1
//   root=ftproot         folder served (relative to the settings file)
//   user=LOGIN;PASSWORD;ACCOUNT[;CODE]   one line per account; CODE (531, 532, 536, 538, 334) refuses it with that reply
// Arguments of the form key=value override or add to the file's lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;

namespace FtpServer
{
    internal class Account
    {
        public string Login, Password, Group;
        public int RefuseCode;
    }

    internal static class Program
    {
        internal static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        internal static string Root;
        internal static List<Account> Accounts = new List<Account>();
        private static TcpListener listener;

        private static int Main(string[] args)
        {
            string conf = args.Length > 0 && !args[0].Contains("=") ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FtpServer.conf");
            var lines = new List<string>();
            if (File.Exists(conf)) lines.AddRange(File.ReadAllLines(conf));
            lines.AddRange(args.Where(a => a.Contains("=")));
            int port = 2121;
            Root = "ftproot";
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int eq = line.IndexOf('=');
                string key = line.Substring(0, eq).Trim().ToLowerInvariant(), val = line.Substring(eq + 1).Trim();
                if (key == "port") port = int.Parse(val);
                else if (key == "root") Root = val;
                else if (key == "user")
                {
                    string[] f = val.Split(';');
                    Accounts.Add(new Account { Login = f[0], Password = f.Length > 1 ? f[1] : "", Group = f.Length > 2 ? f[2] : "", RefuseCode = f.Length > 3 ? int.Parse(f[3]) : 0 });
                }
            }
            Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(conf)), Root));
            Directory.CreateDirectory(Root);

            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Console.WriteLine("FtpServer: listening on 127.0.0.1:" + port + ", root " + Root + ", " + Accounts.Count + " account(s)");
            // Ctrl+C and kill (SIGINT, SIGTERM) close the listener; the accept loop then ends.
            var signals = new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
            new Thread(() => { UnixSignal.WaitAny(signals); Stop(); }) { IsBackground = true }.Start();
            try
            {
                while (true)
                {
                    TcpClient c = listener.AcceptTcpClient();
                    new Thread(() => new Session(c).Run()) { IsBackground = true }.Start();
                }
            }
            catch (Exception) when (listener == null) { }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            Console.WriteLine("FtpServer: stopped");
            return 0;
        }

        private static void Stop()
        {
            TcpListener l = listener;
            listener = null;
            try { l?.Stop(); } catch { }
        }
    }

    internal class Session
    {
        private readonly TcpClient client;
        private readonly NetworkStream ctl;
        private readonly string peer;
        private readonly long key = new Random(Guid.NewGuid().GetHashCode()).Next(10000, 100000);
        private string cwd = "/";
        private string user, pass;
        private bool loggedIn;
        private long restart;
        private string renameFrom;
        private TcpListener pasv;
        private IPEndPoint port;

        public Session(TcpClient c)
        {
            client = c;
            ctl = c.GetStream();
            peer = c.Client.RemoteEndPoint.ToString();
        }

        private void Reply(string text)
        {
            byte[] b = Program.Latin1.GetBytes(text + "\r\n");
            ctl.Write(b, 0, b.Length);
        }

        private static void Log(string s) => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + s);

        private string ReadLine()
        {
            var buf = new List<byte>();
            int c;
            while ((c = ctl.ReadByte()) >= 0 && c != '\n') if (c != '\r') buf.Add((byte)c);
            return c < 0 && buf.Count == 0 ? null : Program.Latin1.GetString(buf.ToArray());
        }

        public void Run()
        {
            Log(peer + " connected");
            try
            {
                Reply("220 FTP server ready \u00FF\u00FF" + (key * 13) + ".");
                string line;
                while ((line = ReadLine()) != null)
                {
                    int sp = line.IndexOf(' ');
                    string cmd = (sp < 0 ? line : line.Substring(0, sp)).ToUpperInvariant();
                    string arg = sp < 0 ? "" : line.Substring(sp + 1);
                    if (cmd == "QUIT") { Reply("221 Goodbye."); break; }
                    try { Handle(cmd, arg); }
                    catch (IOException ex) when (!(ex.InnerException is SocketException)) { Reply("550 " + ex.Message); }
                    catch (UnauthorizedAccessException ex) { Reply("550 " + ex.Message); }
                }
            }
            catch (Exception ex) { Log(peer + " " + ex.Message); }
            finally
            {
                try { pasv?.Stop(); } catch { }
                client.Close();
                Log(peer + " closed");
            }
        }

        private void Handle(string cmd, string arg)
        {
            switch (cmd)
            {
                case "REIN": loggedIn = false; user = pass = null; cwd = "/"; Reply("220 Service ready for new user."); return;
                case "USER": loggedIn = false; user = arg; pass = null; Reply("331 Password required for " + arg + "."); return;
                case "PASS":
                    if (user == null) { Reply("503 Login with USER first."); return; }
                    pass = arg; Reply("332 Requires ACCT"); return;
                case "ACCT": Login(arg); return;
                case "NOOP": Reply("200 NOOP command successful."); return;
                case "SYST": Reply("215 UNIX Type: L8"); return;
                case "FEAT": Reply("211-Features:\r\n SIZE\r\n MDTM\r\n REST STREAM\r\n PASV\r\n EPSV\r\n211 End"); return;
            }
            if (!loggedIn) { Reply("530 Please login with Endpoint and PASS."); return; }
            string path = arg;
            switch (cmd)
            {
                case "PWD": case "XPWD": Reply("257 \"" + cwd + "\" is current directory."); return;
                case "CWD": case "XCWD":
                    if (!Directory.Exists(Local(Virtual(path)))) { Reply("550 Could not find a part of the path '" + path + "'."); return; }
                    cwd = Virtual(path); Reply("250 CWD command successful. \"" + cwd + "\" is current directory."); return;
                case "CDUP": case "XCUP": cwd = Virtual(".."); Reply("250 CDUP command successful. \"" + cwd + "\" is current directory."); return;
                case "TYPE": Reply(arg.ToUpperInvariant().StartsWith("A") ? "200 Switching to ASCII mode." : "200 Switching to BINARY mode."); return;
                case "PBSZ": Reply("200 PBSZ=" + arg); return;
                case "MODE": case "STRU": case "ALLO": case "OPTS": Reply("200 " + cmd + " command successful."); return;
                case "PASV": case "EPSV": OpenPassive(cmd); return;
                case "PORT":
                    string[] p = arg.Split(',');
                    port = new IPEndPoint(IPAddress.Parse(string.Join(".", p, 0, 4)), int.Parse(p[4]) * 256 + int.Parse(p[5]));
                    pasv?.Stop(); pasv = null;
                    Reply("200 PORT command successful."); return;
                case "REST": restart = long.Parse(arg); Reply("350 Restarting at " + restart + ". Send STORE or RETRIEVE."); return;
                case "ABOR": Reply("226 ABOR command successful."); return;
                case "SIZE": case "MDTM":
                    {
                        string f = Local(Virtual(path));
                        if (!File.Exists(f)) { Reply("550 Could not open file."); return; }
                        Reply("213 " + (cmd == "SIZE" ? new FileInfo(f).Length.ToString() : File.GetLastWriteTimeUtc(f).ToString("yyyyMMddHHmmss"))); return;
                    }
                case "STOR": case "APPE": case "STOU": Store(cmd, path); return;
                case "RETR": Retrieve(path); return;
                case "LIST": case "NLST": List(cmd, path); return;
                case "DELE":
                    {
                        string f = Local(Virtual(path));
                        if (!File.Exists(f)) { Reply("550 File does not exist."); return; }
                        File.Delete(f); Log(peer + " DELE " + Virtual(path)); Reply("250 DELE command successful."); return;
                    }
                case "RNFR":
                    {
                        string f = Local(Virtual(path));
                        if (!File.Exists(f) && !Directory.Exists(f)) { Reply("550 File does not exist."); return; }
                        renameFrom = f; Reply("350 File exists, ready for destination name."); return;
                    }
                case "RNTO":
                    {
                        if (renameFrom == null) { Reply("503 Bad sequence of commands."); return; }
                        string to = Local(Virtual(path));
                        if (Directory.Exists(renameFrom)) Directory.Move(renameFrom, to);
                        else { if (File.Exists(to)) File.Delete(to); File.Move(renameFrom, to); }
                        Log(peer + " RNTO " + Virtual(path)); renameFrom = null;
                        Reply("250 RNTO command successful."); return;
                    }
                case "MKD": case "XMKD":
                    {
                        string d = Local(Virtual(path));
                        if (Directory.Exists(d) || File.Exists(d)) { Reply("550 Cannot create a file when that file already exists."); return; }
                        Directory.CreateDirectory(d); Log(peer + " MKD " + Virtual(path)); Reply("257 \"" + Virtual(path) + "\" directory created."); return;
                    }
                case "RMD": case "XRMD": case "RMDF":
                    {
                        string d = Local(Virtual(path));
                        if (!Directory.Exists(d) || Virtual(path) == "/") { Reply("550 Could not find a part of the path '" + path + "'."); return; }
                        Directory.Delete(d, cmd == "RMDF");
                        Log(peer + " " + cmd + " " + Virtual(path)); Reply("250 " + cmd + " command successful."); return;
                    }
            }
            Reply("502 Command not implemented.");
        }

        /// <summary>
        /// USER was "[AltSerial$$$]login$V.version[[RcdID]]" encrypted with cCryptoSys under the greeting's key,
        /// with "x[ÿtoken]$$@$$key" after it when the client chose or repeats the key; PASS the password the same way.
        /// DxxDecrypt-scrambled and plain values are taken too.
        /// </summary>
        private void Login(string account)
        {
            if (user == null || pass == null) { Reply("503 Login with USER and PASS first."); return; }
            string u = user, k = key.ToString();
            int at = u.LastIndexOf("$$@$$");
            if (at >= 0) { k = u.Substring(at + 5); u = u.Substring(0, at); }
            int tok = u.IndexOf("x\u00FF");
            if (tok >= 0) u = u.Substring(0, tok);
            else if (at >= 0 && u.EndsWith("x")) u = u.Substring(0, u.Length - 1);
            string p = pass;
            at = p.LastIndexOf("$$@$$");
            if (at >= 0) p = p.Substring(0, at);
            string login = null;
            Account a = null;
            // cCryptoSys' string cipher, else its DxxDecrypt scrambler (the older greeting path), else plain.
            foreach (Func<string, string> decode in new Func<string, string>[] { t => Decrypt(t, k), t => new RBSysLibNet82.cCryptoSys().DxxDecrypt(t, k), t => t })
            {
                string password = decode(p);
                login = decode(u);
                if (login == null || password == null) continue;
                int s = login.IndexOf("$$$");
                if (s >= 0) login = login.Substring(s + 3);
                int v = login.IndexOf("$V.");
                if (v >= 0) login = login.Substring(0, v);
                a = Program.Accounts.FirstOrDefault(x => x.Login.Equals(login, StringComparison.OrdinalIgnoreCase) && x.Password == password && x.Group == account);
                if (a != null) break;
            }
            if (a == null) { Log(peer + " login refused for '" + (login ?? user) + "'"); Reply("530 Login incorrect."); return; }
            if (a.RefuseCode != 0) { Log(peer + " login of '" + login + "' refused with " + a.RefuseCode); Reply(a.RefuseCode + " " + Refusal(a.RefuseCode)); return; }
            loggedIn = true; cwd = "/";
            Log(peer + " logged in as '" + login + "' (" + account + ")");
            Reply("230 Endpoint " + login + " logged in.");
        }

        private static string Refusal(int code)
        {
            switch (code)
            {
                case 531: return "Account Suspended.";
                case 532: return "User Deleted.";
                case 536: return "Quota Exceeded.";
                case 538: return "User Quota Exceeded.";
                case 334: return "Trial Expired.";
                default: return "Login incorrect.";
            }
        }

        /// <summary>The product's own string decryption (cCryptoSys); null for a value it cannot read.</summary>
        private static string Decrypt(string text, string key)
        {
            try { return new RBSysLibNet82.cCryptoSys().stringDecrypt(text, key); }
            catch { return null; }
        }

        private void OpenPassive(string cmd)
        {
            pasv?.Stop();
            port = null;
            pasv = new TcpListener(IPAddress.Loopback, 0);
            pasv.Start();
            int p = ((IPEndPoint)pasv.LocalEndpoint).Port;
            if (cmd == "EPSV") Reply("229 Entering Extended Passive Mode (|||" + p + "|)");
            else Reply("227 Entering Passive Mode (127,0,0,1," + (p / 256) + "," + (p % 256) + ").");
        }

        /// <summary>The data connection set up by PASV/EPSV or PORT, or null after a 425 reply.</summary>
        private TcpClient OpenData(string what)
        {
            if (pasv == null && port == null) { Reply("425 No data port configured, use PORT or PASV"); return null; }
            Reply("150 Opening Binary mode data connection for " + what + ".");
            try
            {
                if (port != null) { var c = new TcpClient(); c.Connect(port); return c; }
                IAsyncResult ar = pasv.BeginAcceptTcpClient(null, null);
                if (!ar.AsyncWaitHandle.WaitOne(30000)) throw new TimeoutException();
                return pasv.EndAcceptTcpClient(ar);
            }
            catch (Exception)
            {
                Reply("425 Can't build data connection");
                return null;
            }
            finally
            {
                try { pasv?.Stop(); } catch { }
                pasv = null; port = null;
            }
        }

        private void Store(string cmd, string path)
        {
            if (cmd == "STOU") path = Virtual(path).TrimEnd('/') + "." + Guid.NewGuid().ToString("N").Substring(0, 8);
            string f = Local(Virtual(path));
            if (!Directory.Exists(Path.GetDirectoryName(f))) { Reply("550 Could not find a part of the path '" + path + "'."); restart = 0; return; }
            long offset = restart; restart = 0;
            using (TcpClient data = OpenData(Path.GetFileName(f)))
            {
                if (data == null) return;
                using (var fs = new FileStream(f, cmd == "APPE" ? FileMode.Append : FileMode.OpenOrCreate, FileAccess.Write))
                {
                    if (cmd != "APPE") { fs.SetLength(Math.Min(offset, fs.Length)); fs.Position = fs.Length; }
                    data.GetStream().CopyTo(fs);
                }
            }
            Log(peer + " " + cmd + " " + Virtual(path) + (offset > 0 ? " from " + offset : "") + ", now " + new FileInfo(f).Length + " bytes");
            Reply("226 Transfer complete.");
        }

        private void Retrieve(string path)
        {
            string f = Local(Virtual(path));
            long offset = restart; restart = 0;
            if (!File.Exists(f)) { Reply("550 File does not exist."); return; }
            using (var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (TcpClient data = OpenData(Path.GetFileName(f)))
            {
                if (data == null) return;
                fs.Position = Math.Min(offset, fs.Length);
                try { fs.CopyTo(data.GetStream()); }
                catch (IOException) { Reply("426 Connection closed; transfer aborted."); return; }
            }
            Log(peer + " RETR " + Virtual(path) + (offset > 0 ? " from " + offset : ""));
            Reply("226 Transfer complete.");
        }

        /// <summary>LIST in Unix form ("-rw-r--r-- 1 owner group size Mon dd hh:mm name") or NLST names; the last part may hold * and ?.</summary>
        private void List(string cmd, string path)
        {
            while (path.StartsWith("-")) { int sp = path.IndexOf(' '); path = sp < 0 ? "" : path.Substring(sp + 1); }
            string v = Virtual(path), dir = Local(v), pattern = "*";
            if (!Directory.Exists(dir))
            {
                if (File.Exists(dir)) { pattern = Path.GetFileName(dir); dir = Path.GetDirectoryName(dir); }
                else if (Directory.Exists(Path.GetDirectoryName(dir)) && (v.Contains("*") || v.Contains("?"))) { pattern = Path.GetFileName(dir); dir = Path.GetDirectoryName(dir); }
                else { Reply("550 Could not find a part of the path '" + path + "'."); return; }
            }
            var sb = new StringBuilder();
            var info = new DirectoryInfo(dir);
            foreach (FileSystemInfo e in info.GetFileSystemInfos(pattern).OrderBy(x => x.Name, StringComparer.Ordinal))
            {
                if (cmd == "NLST") { sb.Append(e.Name).Append("\r\n"); continue; }
                bool isDir = e is DirectoryInfo;
                DateTime t = e.LastWriteTime;
                string date = t.ToString("MMM dd", CultureInfo.InvariantCulture) + " " + (t > DateTime.Now.AddMonths(-6) ? t.ToString("HH:mm") : t.ToString(" yyyy"));
                sb.Append(isDir ? "drwxr-xr-x" : "-rw-r--r--").Append(" 1 owner group ")
                  .Append((isDir ? 0 : ((FileInfo)e).Length).ToString().PadLeft(12)).Append(' ').Append(date).Append(' ').Append(e.Name).Append("\r\n");
            }
            using (TcpClient data = OpenData("file list"))
            {
                if (data == null) return;
                byte[] b = Program.Latin1.GetBytes(sb.ToString());
                data.GetStream().Write(b, 0, b.Length);
            }
            Reply("226 Transfer complete.");
        }

        /// <summary>A path made absolute against the current folder, with "." and ".." resolved inside the root.</summary>
        private string Virtual(string path)
        {
            path = (path ?? "").Replace('\\', '/');
            var parts = new List<string>(path.StartsWith("/") ? new string[0] : cwd.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
            foreach (string s in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (s == ".") continue;
                if (s == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
                else parts.Add(s);
            }
            return "/" + string.Join("/", parts);
        }

        private static string Local(string virtualPath) => Path.Combine(Program.Root, virtualPath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
    }
}
