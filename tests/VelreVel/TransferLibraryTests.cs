using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using VelreVel;
using Xunit;

namespace Tests.VelreVel
{
    /// <summary>The backup FTP server stand-in (stubs/FtpServer) on a free port, serving an empty folder.</summary>
    public sealed class FtpServerFixture : IDisposable
    {
        public readonly int Port;
        public readonly string Root;
        private readonly Process server;

        public FtpServerFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "velrevel_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Root, "ftp"));
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FtpServer.exe");
            server = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" port=" + Port + " root=\"" + Path.Combine(Root, "ftp") +
                "\" user=backup;backup;backup user=held;held;held;531") { UseShellExecute = false, RedirectStandardOutput = true });
            server.StandardOutput.ReadLine(); // "listening on …"
        }

        public void Dispose()
        {
            try { server.Kill(); server.WaitForExit(5000); } catch { }
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    public class TransferLibraryTests : IClassFixture<FtpServerFixture>
    {
        private readonly FtpServerFixture srv;

        public TransferLibraryTests(FtpServerFixture srv) { this.srv = srv; }

        /// <summary>The settings the restore and delete programs give TransferLibrary before ConnectHSFTP.</summary>
        private TransferLibrary Client(string user = "backup", string url = "127.0.0.1")
        {
            string logs = Path.Combine(srv.Root, "logs");
            Directory.CreateDirectory(logs);
            return new TransferLibrary
            {
                IsRestore = true, strNpLog = "True", Version = "14.00.000", ST_LOGFolder = logs, BackupLogPath = Path.Combine(logs, "backup.log"),
                serverURL = url, ServerPort = srv.Port.ToString(), Username = user, Password = user, AccountGroup = user,
                bOverrideHS = true, bUsePassive = true, ST_LogSize = 1000000, ST_FileExt = ""
            };
        }

        private string LocalFile(string name, string text)
        {
            string path = Path.Combine(srv.Root, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void ConnectHSFTP_logs_in_with_the_encrypted_login()
        {
            var t = Client();
            Assert.True(t.ConnectHSFTP());
            Assert.True(t.IsFTPConnected());
            t.DisConnectFTP();
        }

        [Fact]
        public void ConnectHSFTP_fails_over_to_the_next_server_of_the_list()
        {
            var t = Client(url: "127.0.0.1:1;127.0.0.1:" + srv.Port);
            Assert.True(t.ConnectHSFTP());
            t.DisConnectFTP();
        }

        [Fact]
        public void A_suspended_account_gets_the_message_of_the_culture_file()
        {
            string ini = LocalFile("culture.ini", "[frmZalroVel]\r\nST_ServerQuotaError1=Konto gesperrt\r\n");
            var t = Client("held");
            t.sCulturePath = ini;
            t.sCulture = "Deutsch";
            t.ConnectHSFTP();
            Assert.Equal("531 Account Suspended.", t.ST_ServerQuotaError);
            Assert.Equal("Konto gesperrt", t.ST_ServerQuotaErrdisplay);
        }

        [Fact]
        public void TransferFiletoServer_uploads_and_the_size_check_passes()
        {
            var t = Client();
            Assert.True(t.ConnectHSFTP());
            Assert.True(t.DoMakeDirectory("up"));
            string file = LocalFile("a.txt", "hello world");
            Assert.True(t.TransferFiletoServer(file, "up", "a.txt", 0, 60, file, 11));
            Assert.Equal(11, t.sync_GetFilesizeinServer("up", "a.txt"));
            Assert.True(t.sync_VerifyFileinServer("up", "a.txt", 11));
            Assert.False(t.sync_VerifyFileinServer("up", "missing.txt", 11));
            t.DisConnectFTP();
        }

        [Fact]
        public void Rename_list_download_and_delete_on_the_server()
        {
            var t = Client();
            Assert.True(t.ConnectHSFTP());
            Assert.True(t.DoMakeDirectory("ops"));
            string file = LocalFile("b.txt", "restore me");
            Assert.True(t.TransferFiletoServer(file, "ops", "b.txt", 0, 60, file, 10));
            Assert.True(t.sync_RenameFileinServer("ops", "b.txt", "c.txt"));
            Assert.Contains(t.sync_GetServerFiles("ops", true, true), f => f.Name == "c.txt" && f.Size == 10);
            string back = Path.Combine(srv.Root, "c.txt");
            Assert.True(t.TC_DownloadFileinServer("ops", "c.txt", back));
            Assert.Equal("restore me", File.ReadAllText(back));
            Assert.True(t.sync_DeleteFileinServer("ops", "c.txt"));
            Assert.False(File.Exists(Path.Combine(srv.Root, "ftp", "ops", "c.txt")));
            Assert.True(t.sync_DeleteFolderinServer("ops"));
            Assert.False(Directory.Exists(Path.Combine(srv.Root, "ftp", "ops")));
            t.DisConnectFTP();
        }
    }
}
