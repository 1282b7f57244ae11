/*
 * Runs TransferLibrary against a real FTP server process and checks what it leaves on the server's
 * folder, in its logs and in its result fields. FtpServerFixture starts one server per test class
 * on a free loopback port with a temporary root, and every test builds its client through Client,
 * which points it at that server. All tests share the served folder, so each one works in its own
 * subfolder or with its own file names. A few tests put a small TcpListener in front instead: a
 * server that refuses everything, or a relay that refuses listings. Non-public fields and methods
 * are reached through reflection to preset retry counters, read the transfer thread or call
 * private steps. ConnectHSFTP must succeed before any transfer call, and DisConnectFTP ends each
 * session.
 */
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
        /// <summary>
        /// Chosen once in the constructor and reused by Restart, so a client built before a restart
        /// still has the right address.
        /// </summary>
        public readonly int Port;
        /// <summary>
        /// Only the "ftp" subfolder is served; local source files, downloads and logs go beside it,
        /// and the whole tree is deleted by Dispose.
        /// </summary>
        public readonly string Root;
        /// <summary>
        /// Replaced on every Start, so Kill in Restart and Dispose always targets the newest
        /// process.
        /// </summary>
        private Process server;

        public FtpServerFixture()
        {
            // The "N" format gives a GUID with no separators, so the folder name is unique and
            // parallel runs never share files.
            Root = Path.Combine(Path.GetTempPath(), "velrevel_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Root, "ftp"));
            // Port 0 makes the OS pick a free port; the probe is stopped at once so the server
            // process can bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Start();
        }

        /// <summary>Stops the server and starts it again on the same port: every open connection is dropped.</summary>
        public void Restart()
        {
            // Killing the process drops every client connection without a proper FTP close;
            // waiting up to 5 seconds lets the old process release the port before the new one
            // binds it.
            server.Kill();
            server.WaitForExit(5000);
            Start();
        }

        private void Start()
        {
            // The server executable is expected next to the test assembly and runs under mono. The
            // two users go in as arguments; the suspended-account test expects a login as "held"
            // to be answered with a 531 reply.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FtpServer.exe");
            server = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" port=" + Port + " root=\"" + Path.Combine(Root, "ftp") +
                "\" user=backup;backup;backup user=held;held;held;531") { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the server prints its first line, so no test connects before the server
            // listens.
            server.StandardOutput.ReadLine(); // "listening on …"
        }

        public void Dispose()
        {
            // Each cleanup step has its own try, so a process that already ended doesn't stop the
            // folder from being removed, and cleanup errors never fail the run.
            try { server.Kill(); server.WaitForExit(5000); } catch { }
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    /// <summary>
    /// The fixture is built once for the whole class, so every test talks to the same server and
    /// the same root folder.
    /// </summary>
    public class TransferLibraryTests : IClassFixture<FtpServerFixture>
    {
        private readonly FtpServerFixture srv;

        public TransferLibraryTests(FtpServerFixture srv) { this.srv = srv; }

        /// <summary>The settings the restore and delete programs give TransferLibrary before ConnectHSFTP.</summary>
        private TransferLibrary Client(string user = "backup", string url = "127.0.0.1")
        {
            // Created on every call; CreateDirectory does nothing when the folder already exists.
            string logs = Path.Combine(srv.Root, "logs");
            Directory.CreateDirectory(logs);
            // The user name doubles as password and account group, so Client("held") logs in as
            // the second configured user. An empty ST_FileExt keeps remote names unchanged, which
            // the extension test relies on.
            return new TransferLibrary
            {
                IsRestore = true, strNpLog = "True", Version = "14.00.000", ST_LOGFolder = logs, BackupLogPath = Path.Combine(logs, "backup.log"),
                serverURL = url, ServerPort = srv.Port.ToString(), Username = user, Password = user, AccountGroup = user,
                bOverrideHS = true, bUsePassive = true, ST_LogSize = 1000000, ST_FileExt = ""
            };
        }

        private string LocalFile(string name, string text)
        {
            // Written outside the served folder, so the server can't see the file until the
            // library uploads it.
            string path = Path.Combine(srv.Root, name);
            File.WriteAllText(path, text);
            return path;
        }

        private string ServerFile(string path, string text)
        {
            // Sets up server state directly, without the library; the parent folders are created
            // for paths such as "rs/r.txt".
            string full = Path.Combine(srv.Root, "ftp", path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
            return full;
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
            // Nothing listens on port 1, so the first entry fails and the second has to be used;
            // ST_Port then holds the port that worked.
            var t = Client(url: "127.0.0.1:1;127.0.0.1:" + srv.Port);
            Assert.True(t.ConnectHSFTP());
            Assert.Equal(srv.Port.ToString(), t.ST_Port);
            t.DisConnectFTP();
        }

        [Fact]
        public void A_wrong_password_is_refused_on_every_call_and_on_a_server_list()
        {
            // A wrong password must fail on a repeated call and also through a server list, where
            // the failover mustn't turn the refusal into a success.
            var t = Client();
            t.Password = "wrong";
            Assert.False(t.ConnectHSFTP());
            Assert.Equal("530 Login incorrect.", t.TC_ServerQuotaError);
            Assert.False(t.IsFTPConnected());
            Assert.False(t.ConnectHSFTP());
            t = Client(url: "127.0.0.1:1;127.0.0.1:" + srv.Port);
            t.Password = "wrong";
            Assert.False(t.ConnectHSFTP());
        }

        /// <summary>A server that greets with 530 and answers every command with 530; the commands it got are kept.</summary>
        internal static TcpListener RefusingServer(System.Collections.Concurrent.ConcurrentQueue<string> got)
        {
            // Free loopback port; only one client is accepted, on a background thread, so a test
            // that never connects doesn't keep the process alive.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            new System.Threading.Thread(() =>
            {
                try
                {
                    using (TcpClient c = l.AcceptTcpClient())
                    {
                        var w = new StreamWriter(c.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                        var r = new StreamReader(c.GetStream());
                        w.WriteLine("530 Not logged in.");
                        // Each received line is queued before the reply goes out, so the test can
                        // inspect the commands once ConnectHSFTP returns; the loop ends when the
                        // client closes the connection.
                        for (string line; (line = r.ReadLine()) != null; ) { got.Enqueue(line); w.WriteLine("530 Not logged in."); }
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            return l;
        }

        [Fact]
        public void A_530_greeting_with_logging_on_keeps_its_message_and_still_tries_the_login()
        {
            var got = new System.Collections.Concurrent.ConcurrentQueue<string>();
            TcpListener l = RefusingServer(got);
            var t = Client();
            t.ServerPort = ((IPEndPoint)l.LocalEndpoint).Port.ToString();
            Assert.False(t.ConnectHSFTP());
            // Although the greeting is already a 530, REIN must appear among the commands sent,
            // and the error field must end up with this login failure text.
            Assert.Equal("530 Login incorrect.", t.TC_ServerQuotaError);
            Assert.Contains("REIN", got);
            l.Stop();
        }

        [Fact]
        public void A_suspended_account_gets_the_message_of_the_culture_file()
        {
            // The culture file holds the text that ST_ServerQuotaErrdisplay must show once the
            // server answers the login with 531.
            string ini = LocalFile("culture.ini", "[frmZalroVel]\r\nST_ServerQuotaError1=Konto gesperrt\r\n");
            var t = Client("held");
            t.sCulturePath = ini;
            t.sCulture = "Deutsch";
            Assert.False(t.ConnectHSFTP());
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
            // 11 is the byte count of "hello world"; the same size is expected back from the
            // server.
            Assert.True(t.TransferFiletoServer(file, "up", "a.txt", 0, 60, file, 11));
            Assert.Equal(11, t.sync_GetFilesizeinServer("up", "a.txt"));
            Assert.True(t.sync_VerifyFileinServer("up", "a.txt", 11));
            // A file that isn't on the server fails the check even when the expected size is
            // given.
            Assert.False(t.sync_VerifyFileinServer("up", "missing.txt", 11));
            t.DisConnectFTP();
        }

        [Fact]
        public void TC_TransferFiletoServer_stores_with_the_extension_and_TC_VerifyFileinServer_checks_the_size()
        {
            var t = Client();
            // With ST_FileExt "1" the upload is stored as "d.txt1", and it is verified under that
            // name.
            t.ST_FileExt = "1";
            Assert.True(t.ConnectHSFTP());
            t.DoMakeDirectory("tc");
            // "twelve bytes" is 12 bytes long, so the check passes for 12 and fails for 13,
            // setting sync_Errormsg.
            string file = LocalFile("d.txt", "twelve bytes");
            Assert.True(t.TC_TransferFiletoServer(file, "tc", "d.txt", 0, 60, file, 12));
            Assert.Equal("twelve bytes", File.ReadAllText(Path.Combine(srv.Root, "ftp", "tc", "d.txt1")));
            Assert.True(t.TC_VerifyFileinServer("tc", "d.txt1", 12));
            Assert.False(t.TC_VerifyFileinServer("tc", "d.txt1", 13));
            Assert.Equal("File not exist in server.", t.sync_Errormsg);
            t.DisConnectFTP();
        }

        [Fact]
        public void An_upload_resumes_at_the_size_already_on_the_server()
        {
            var t = Client();
            Assert.True(t.ConnectHSFTP());
            // The server already holds 5 bytes. The upload resumes at offset 5 and sends only "
            // world", so the result "XXXXX world" shows that existing bytes are kept, not
            // overwritten.
            string remote = ServerFile("rs/r.txt", "XXXXX");
            string file = LocalFile("r.txt", "hello world");
            Assert.True(t.TransferFiletoServer(file, "rs", "r.txt", 0, 60, file, 11));
            Assert.Equal("XXXXX world", File.ReadAllText(remote));
            t.DisConnectFTP();
        }

        [Fact]
        public void An_upload_after_a_dropped_connection_is_retried_on_a_new_login()
        {
            var t = Client();
            Assert.True(t.ConnectHSFTP());
            t.DoMakeDirectory("drop");
            // The restart drops the client's login, so the upload has to notice the broken
            // session, log in again and finish; the client is connected afterwards.
            srv.Restart();
            string file = LocalFile("e.txt", "sent again");
            Assert.True(t.TransferFiletoServer(file, "drop", "e.txt", 0, 60, file, 10));
            Assert.Equal("sent again", File.ReadAllText(Path.Combine(srv.Root, "ftp", "drop", "e.txt")));
            Assert.True(t.IsFTPConnected());
            t.DisConnectFTP();
        }

        [Fact]
        public void An_upload_that_fails_on_every_retry_is_reported_as_failed()
        {
            var t = Client();
            // The folder "nofolder" is never created, so every one of the 3 attempts fails and no
            // file appears.
            t.FTPFileRetry = 3;
            Assert.True(t.ConnectHSFTP());
            string file = LocalFile("n.txt", "never sent");
            Assert.False(t.TransferFiletoServer(file, "nofolder", "n.txt", 0, 60, file, 10));
            Assert.False(File.Exists(Path.Combine(srv.Root, "ftp", "nofolder", "n.txt")));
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
            // The renamed file must show up in the listing under its new name with its size of 10.
            Assert.Contains(t.sync_GetServerFiles("ops", true, true), f => f.Name == "c.txt" && f.Size == 10);
            Assert.Contains(t.sync_GetServerFolders(), f => f.Name == "ops");
            string back = Path.Combine(srv.Root, "c.txt");
            Assert.True(t.TC_DownloadFileinServer("ops", "c.txt", back));
            Assert.Equal("restore me", File.ReadAllText(back));
            Assert.True(t.sync_DeleteFileinServer("ops", "c.txt"));
            Assert.False(File.Exists(Path.Combine(srv.Root, "ftp", "ops", "c.txt")));
            // The file is already gone, so a second delete answers false.
            Assert.False(t.TC_DeleteFileinServer("ops", "c.txt"));
            // The folder is empty by now, so it can be removed.
            Assert.True(t.sync_DeleteFolderinServer("ops"));
            Assert.False(Directory.Exists(Path.Combine(srv.Root, "ftp", "ops")));
            t.DisConnectFTP();
        }

        [Fact]
        public void sync_DeleteFolderinServerSync_keeps_a_folder_that_holds_a_base_backup()
        {
            var t = Client();
            Assert.True(t.ConnectHSFTP());
            // While this file is present the folder must be kept along with its files; once it is
            // deleted, the same call removes the folder and what remains in it.
            string b = ServerFile("b1/backup!c}(B).b1", "base");
            ServerFile("b1/f.dat1", "data");
            Assert.False(t.sync_DeleteFolderinServerSync("b1"));
            Assert.True(File.Exists(b));
            File.Delete(b);
            Assert.True(t.sync_DeleteFolderinServerSync("b1"));
            Assert.False(Directory.Exists(Path.GetDirectoryName(b)));
            t.DisConnectFTP();
        }

        [Fact]
        public void sync_DeleteFolderinServerSync_keeps_a_folder_whose_catalog_is_listed_before_its_base_backup()
        {
            var t = Client();
            Assert.True(t.ConnectHSFTP());
            // Another file is listed ahead of the one that keeps the folder, and the folder must
            // still be kept.
            ServerFile("b2/backup!mdf{1}(B).b2", "catalog");
            string b = ServerFile("b2/backup!s}(B).b2", "base");
            Assert.False(t.sync_DeleteFolderinServerSync("b2"));
            Assert.True(File.Exists(b));
            t.DisConnectFTP();
        }

        /// <summary>A relay to the FTP stand-in that answers every LIST and NLST itself with 550, as a server whose listing fails.</summary>
        private TcpListener ListingRefusingRelay()
        {
            // Each accepted client gets its own connection to the real server. One thread copies
            // the server's replies back and the other forwards the client's lines, but answers
            // LIST and NLST itself with 550. Other replies pass through unchanged, so logins and
            // other commands work.
            var relay = new TcpListener(IPAddress.Loopback, 0);
            relay.Start();
            new System.Threading.Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // The loop runs until relay.Stop makes AcceptTcpClient throw, which ends
                        // the thread through the catch.
                        TcpClient c = relay.AcceptTcpClient(), s = new TcpClient("127.0.0.1", srv.Port);
                        new System.Threading.Thread(() => { try { s.GetStream().CopyTo(c.GetStream()); } catch { } c.Close(); }) { IsBackground = true }.Start();
                        new System.Threading.Thread(() =>
                        {
                            try
                            {
                                // The same encoding is used to read and to re-encode, so forwarded
                                // lines keep their bytes; ReadLine strips the line end, so CRLF is
                                // added back.
                                var r = new StreamReader(c.GetStream(), System.Text.Encoding.GetEncoding(28591));
                                for (string line; (line = r.ReadLine()) != null; )
                                {
                                    bool list = line.StartsWith("LIST") || line.StartsWith("NLST");
                                    byte[] b = System.Text.Encoding.GetEncoding(28591).GetBytes(list ? "550 Listing failed.\r\n" : line + "\r\n");
                                    (list ? c.GetStream() : s.GetStream()).Write(b, 0, b.Length);
                                }
                            }
                            catch { }
                            // Closing the server side when the client side ends also ends the copy
                            // thread, which then closes the client.
                            s.Close();
                        }) { IsBackground = true }.Start();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            return relay;
        }

        [Fact]
        public void sync_DeleteFolderinServerSync_keeps_a_folder_it_cannot_list_once_the_retries_are_spent()
        {
            TcpListener relay = ListingRefusingRelay();
            var t = Client();
            // Through the relay the login works but every listing fails.
            t.ServerPort = ((IPEndPoint)relay.LocalEndpoint).Port.ToString();
            Assert.True(t.ConnectHSFTP());
            string b = ServerFile("b3/backup!c}(B).b3", "base");
            // Both retry counts spent, as after earlier failed or empty listings on this connection.
            foreach (string counter in new[] { "SambaFileRetryCNT", "SambaRetryCNT" })
                typeof(TransferLibrary).GetField(counter, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(t, 5);
            // With both counters at 5 and the listing refused, the call must answer false and the
            // folder and its file must stay.
            Assert.False(t.sync_DeleteFolderinServerSync("b3"));
            Assert.True(File.Exists(b));
            t.DisConnectFTP();
            relay.Stop();
        }

        [Fact]
        public void GetServerLatestFolder_records_the_recovery_database_of_DR_ini()
        {
            var t = Client();
            t.MDBPath = Path.Combine(srv.Root, "mdb");
            Directory.CreateDirectory(t.MDBPath);
            // GetServerLatestFolder must return the SubFolder value and record the BaseMDB file in
            // Database.ini under MDBPath. The FileSize of 7 is the length of "catalog", and the
            // downloaded DR.ini must not be left there.
            ServerFile("DR.ini", "[DR]\r\nSubFolder=0425\r\nPatchDB=False\r\nBaseMDB=0425/base.mdb\r\nLastUpdated=2026-12-01 10:00\r\n");
            ServerFile("0425/base.mdb", "catalog");
            Assert.True(t.ConnectHSFTP());
            Assert.Equal("0425", t.GetServerLatestFolder());
            var ini = new INIFile(Path.Combine(t.MDBPath, "Database.ini"));
            Assert.Equal("Completed", ini.IniReadValue("Database", "Status"));
            Assert.Equal("base.mdb", ini.IniReadValue("Database", "LatestMDB"));
            Assert.Equal("7", ini.IniReadValue("Database", "FileSize"));
            Assert.False(File.Exists(Path.Combine(t.MDBPath, "DR.ini")));
            t.DisConnectFTP();
        }

        /// <summary>The upload pass (StartTransferThread) whose login is refused ends "Disconnected", not "Completed".</summary>
        [Fact]
        public void A_refused_login_ends_the_upload_pass_disconnected()
        {
            var t = Client();
            t.Password = "wrong";
            // Both folders point at the existing logs folder, so the pass can only fail at the
            // login.
            t.MDBPath = t.SR_TempDBLocation = Path.Combine(srv.Root, "logs");
            t.StartTransferThread();
            // The thread is read through reflection; Join is bounded at 60 seconds so a hung pass
            // fails the test instead of blocking it.
            var thread = (System.Threading.Thread)typeof(TransferLibrary).GetField("SR_TransferThread",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(t);
            Assert.True(thread.Join(60000));
            Assert.Equal("Disconnected", t.ST_TransferStatus);
        }

        [Fact]
        public void IncrementSplitFilesTransferred_adds_the_part_to_the_bytes_transferred()
        {
            var t = Client();
            t.FTPBytesTransferred = 100;
            // The private overload taking a long is chosen explicitly; 100 plus the part's 40
            // gives 140.
            typeof(TransferLibrary).GetMethod("IncrementSplitFilesTransferred", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
                null, new[] { typeof(long) }, null).Invoke(t, new object[] { 40L });
            Assert.Equal(140, t.FTPBytesTransferred);
        }

        /// <summary>The integrity retry hands the file to the helper program through BCTransfer.ini, which holds the password.</summary>
        [Fact]
        public void An_integrity_retry_whose_helper_has_ended_leaves_no_password_file()
        {
            var t = Client();
            // BCTransfer.ini is written under MDBPath, so this is where the test checks that it
            // has been removed.
            t.MDBPath = Path.Combine(srv.Root, "bc");
            Directory.CreateDirectory(t.MDBPath);
            Assert.True(t.ConnectHSFTP());
            string file = LocalFile("i.txt", "integrity");
            // The remote folder is empty, and 9 is the length of "integrity".
            Reflect.Call(t, "RetryIntegrityFailedFileswithOldClient", file, "", "i.txt", 0, 60, file, 9L);
            Assert.False(File.Exists(Path.Combine(t.MDBPath, "BCTransfer.ini")));
            t.DisConnectFTP();
        }

        /// <summary>The integrity retry ends (the helper never starts) with no file on the server: the server can't size it, so the retry answers false.</summary>
        [Fact]
        public void An_integrity_retry_answers_false_when_the_server_has_no_file()
        {
            var t = Client();
            t.MDBPath = Path.Combine(srv.Root, "bc");
            Directory.CreateDirectory(t.MDBPath);
            Assert.True(t.ConnectHSFTP());
            string file = LocalFile("gone.txt", "integrity");
            // Assert.Equal(false, …) compares the boxed result; the file was never uploaded, so
            // the server can't size it.
            Assert.Equal(false, Reflect.Call(t, "RetryIntegrityFailedFileswithOldClient", file, "", "gone.txt", 0, 60, file, 9L));
            t.DisConnectFTP();
        }

        /// <summary>A Dropbox upload that fails (no Dropbox login is set) before the FTP upload is logged as not done.</summary>
        [Fact]
        public void A_failed_Dropbox_upload_is_logged_as_not_done()
        {
            var t = Client();
            Assert.True(t.ConnectHSFTP());
            t.DoMakeDirectory("dbx");
            string file = LocalFile("x.txt", "dropbox");
            // IsDropboxTransfer is static and shared by every instance, so the finally resets it
            // even if the call throws, keeping other tests unaffected.
            TransferLibrary.IsDropboxTransfer = true;
            try { Reflect.Call(t, "FileTransfer", file, "dbx", "x.txt", file, 7L, false, 7L); }
            finally { TransferLibrary.IsDropboxTransfer = false; t.DisConnectFTP(); }
            // Transfer.log sits in ST_LOGFolder, and one of its lines must end with the failed
            // status.
            Assert.Contains(File.ReadAllLines(Path.Combine(srv.Root, "logs", "Transfer.log")), l => l.EndsWith("Dropbox Upload Status: False"));
        }

        [Fact]
        public void The_session_info_file_goes_up_is_checked_and_comes_back()
        {
            var t = Client();
            Assert.True(t.ConnectHSFTP());
            // The name holds % and $, and the same name is used for the upload, the check and the
            // download.
            string local = LocalFile("%session$info.ini", "[Session]\r\nRcdID=42\r\n");
            Assert.True(t.SendSessionInfo(local, "%session$info.ini"));
            Assert.True(t.CheckSessionInfo("%session$info.ini"));
            // A name that was never uploaded fails the check.
            Assert.False(t.CheckSessionInfo("none.ini"));
            string back = Path.Combine(srv.Root, "back.ini");
            Assert.True(t.DownloadSessionInfo("%session$info.ini", back));
            // The downloaded copy must match the uploaded file byte for byte as text.
            Assert.Equal(File.ReadAllText(local), File.ReadAllText(back));
            t.DisConnectFTP();
        }
    }
}
