using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using VelreVel;
using Xunit;

namespace Tests.VelreVel
{
    public class SessionTransferLibraryTests : IClassFixture<FtpServerFixture>
    {
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        private readonly FtpServerFixture srv;

        public SessionTransferLibraryTests(FtpServerFixture srv) { this.srv = srv; }

        private string Cache => Path.Combine(srv.Root, "cache");

        private SessionTransferLibrary Client(string password)
        {
            string logs = Path.Combine(srv.Root, "stlogs");
            Directory.CreateDirectory(logs);
            return new SessionTransferLibrary
            {
                IsRestore = true, strNpLog = "", Version = "14.00.000", ST_LOGFolder = logs, BackupLogPath = Path.Combine(logs, "backup.log"),
                serverURL = "127.0.0.1", ServerPort = srv.Port.ToString(), Username = "backup", Password = password, AccountGroup = "backup",
                bOverrideHS = true, ST_OverrideHS = true, bUsePassive = true, ST_LogSize = 1000000, ST_VerifyFileinServer = true,
                SR_TemPath = Cache, MDBPath = logs, MDBName = "RBBACKUP.mdb", DBType = 0
            };
        }

        /// <summary>The rows DoTransfers reads from the temp catalog, given as its objDTtransfer: one per file written to the cache's folder.</summary>
        private DataTable Rows(SessionTransferLibrary st, string folder, int count)
        {
            Directory.CreateDirectory(Path.Combine(Cache, folder));
            var rows = new DataTable();
            foreach (string c in new[] { "ID", "StoreName", "SubFolder", "Filename", "OrigSize", "PrepSize", "BBOrigName", "BBCatID", "ProcessStage", "LPathID",
                "Extension", "Plugin", "OneDriveDownloadFileID", "Split", "CatID", "SetNameID", "Status", "GoogleDriveFileID", "OneDriveFileID" })
                rows.Columns.Add(c, c == "Split" ? typeof(bool) : typeof(object));
            for (int j = 0; j < count; j++)
            {
                string text = "file number " + j;
                File.WriteAllText(Path.Combine(Cache, folder, "f" + j + ".dat"), text);
                rows.Rows.Add(j + 1, "f" + j + ".dat", folder, @"C:\data\f" + j + ".txt", text.Length, text.Length, "", "", "3", 0, ".txt", "", "", false, 0, 1, 1, "", "");
            }
            typeof(SessionTransferLibrary).GetField("objDTtransfer", Private).SetValue(st, rows);
            return rows;
        }

        /// <summary>
        /// DoTransfers' pass without its catalog read: the rows it reads from the temp catalog are given as
        /// objDTtransfer, the queue is built from them as ST.2 builds it, and a session drains it through
        /// StartTransfer (SessionOperations). (One session: the sessions share objDTtransfer, a DataTable,
        /// whose writes from two threads at once can be lost.) Each file is uploaded, checked by size and its row marked sent.
        /// </summary>
        [Fact]
        public void A_session_uploads_the_queue_and_marks_each_row_transferred()
        {
            var st = Client("backup");
            Assert.True(st.ConnectHSFTP());
            Assert.True(st.DoMakeDirectory("s1"));

            DataTable rows = Rows(st, "s1", 3);
            Type itemType = typeof(SessionTransferLibrary).GetNestedType("FtpTransfer", BindingFlags.NonPublic);
            object queue = Activator.CreateInstance(typeof(System.Collections.Concurrent.ConcurrentQueue<>).MakeGenericType(itemType));
            for (int j = 0; j < 3; j++)
            {
                object item = Activator.CreateInstance(itemType);
                itemType.GetField("dtID").SetValue(item, j);
                itemType.GetField("StoreName").SetValue(item, "f" + j + ".dat");
                queue.GetType().GetMethod("Enqueue").Invoke(queue, new[] { item });
            }

            MethodInfo start = typeof(SessionTransferLibrary).GetMethod("StartTransfer", Private, null,
                new[] { typeof(Dart.Ftp.Ftp), queue.GetType(), typeof(string) }, null);
            var sessions = new List<Task>();
            for (int s = 0; s < 1; s++)
                sessions.Add((Task)start.Invoke(st, new object[] { new Dart.Ftp.Ftp(), queue, "/" }));
            Assert.True(Task.WhenAll(sessions).Wait(60000));

            for (int j = 0; j < 3; j++)
            {
                Assert.Equal("file number " + j, File.ReadAllText(Path.Combine(srv.Root, "ftp", "s1", "f" + j + ".dat")));
                Assert.Equal("4", rows.Rows[j]["ProcessStage"].ToString());
                Assert.Equal("2", rows.Rows[j]["Status"].ToString());
            }
            st.DisConnectFTP();
        }

        /// <summary>The user pauses while the first file uploads and resumes later: that file's own row is marked sent, and the pass goes on.</summary>
        [Fact]
        public void A_pause_during_an_upload_marks_that_files_row_and_the_pass_resumes()
        {
            var st = Client("backup");
            Assert.True(st.ConnectHSFTP());
            Assert.True(st.DoMakeDirectory("p1"));
            DataTable rows = Rows(st, "p1", 2);
            Type itemType = typeof(SessionTransferLibrary).GetNestedType("FtpTransfer", BindingFlags.NonPublic);
            object queue = Activator.CreateInstance(typeof(System.Collections.Concurrent.ConcurrentQueue<>).MakeGenericType(itemType));
            for (int j = 0; j < 2; j++)
            {
                object item = Activator.CreateInstance(itemType);
                itemType.GetField("dtID").SetValue(item, j);
                itemType.GetField("StoreName").SetValue(item, "f" + j + ".dat");
                queue.GetType().GetMethod("Enqueue").Invoke(queue, new[] { item });
            }
            var ftp = new Dart.Ftp.Ftp();
            ftp.Progress += (s, e) => { if (e.Item.RemotePath.EndsWith("f0.dat")) st.BackupProgressStatus = "Pause"; };

            MethodInfo start = typeof(SessionTransferLibrary).GetMethod("StartTransfer", Private, null,
                new[] { typeof(Dart.Ftp.Ftp), queue.GetType(), typeof(string) }, null);
            var session = (Task)start.Invoke(st, new object[] { ftp, queue, "/" });
            for (int t = 0; t < 600 && !session.IsCompleted && rows.Rows[0]["ProcessStage"].ToString() != "4"; t++)
                Thread.Sleep(100);
            st.BackupProgressStatus = "";
            Assert.True(session.Wait(60000));

            for (int j = 0; j < 2; j++)
            {
                Assert.Equal("file number " + j, File.ReadAllText(Path.Combine(srv.Root, "ftp", "p1", "f" + j + ".dat")));
                Assert.Equal("4", rows.Rows[j]["ProcessStage"].ToString());
            }
            st.DisConnectFTP();
        }

        [Fact]
        public void A_refused_login_ends_the_pass_refused_with_nothing_uploaded()
        {
            var st = Client("wrong");
            Rows(st, "r1", 1);
            st.StartTransferThread();
            Assert.True(((Thread)typeof(SessionTransferLibrary).GetField("SR_TransferThread", Private).GetValue(st)).Join(60000));
            Assert.NotEqual("Completed", st.ST_TransferStatus);
            Assert.Equal("530 Login incorrect.", st.TC_ServerQuotaError);
            Assert.False(File.Exists(Path.Combine(srv.Root, "ftp", "r1", "f0.dat")));
        }

        /// <summary>After a traced upload pass (StartTransferThread) the client's QUIT is written to the trace file once.</summary>
        [Fact]
        public void After_a_traced_pass_the_trace_holds_the_clients_QUIT_once()
        {
            var st = Client("backup");
            st.ST_LOGFolder = Path.Combine(srv.Root, "trace");
            Directory.CreateDirectory(st.ST_LOGFolder);
            st.ST_EnableTrace = true;
            Rows(st, "t1", 1);
            st.StartTransferThread();
            Assert.True(((Thread)typeof(SessionTransferLibrary).GetField("SR_TransferThread", Private).GetValue(st)).Join(60000));
            Assert.True(File.Exists(Path.Combine(srv.Root, "ftp", "t1", "f0.dat")));
            string trace = Path.Combine(st.ST_LOGFolder, "Trace" + DateTime.Now.ToString("ddMMyyyy") + ".log");
            int before = File.ReadAllLines(trace).Length;
            st.DisConnectFTP();
            Assert.Single(File.ReadAllLines(trace).Skip(before), l => l == "SEND: QUIT");
        }

        /// <summary>An upload the server refuses (its folder isn't there) fails again in the retry, below the retry limit: the transfer answers false.</summary>
        [Fact]
        public void An_upload_that_fails_in_its_retry_answers_false()
        {
            var st = Client("backup");
            st.FTPFileRetry = 3;
            st.FTPFileRetryAfter = 0;
            Assert.True(st.ConnectFTP());
            var ftp = (Dart.Ftp.Ftp)typeof(SessionTransferLibrary).GetField("ftpClnt", Private).GetValue(st);
            string file = Path.Combine(srv.Root, "refused.dat");
            File.WriteAllText(file, "refused");
            Assert.False(st.Session_TransferFiletoServer_Before_Resume_File(ftp, 1, file, "nofolder", "refused.dat", 0, 60, file, 7, 0));
            st.DisConnectFTP();
        }

        /// <summary>An upload the server keeps refusing, with a retry limit of 2: RetryTransferFiletoServer gives up after the second attempt and answers false.</summary>
        [Fact]
        public void RetryTransferFiletoServer_stops_at_the_retry_limit_and_answers_false()
        {
            var st = Client("backup");
            st.FTPFileRetry = 2;
            st.FTPFileRetryAfter = 1;
            Assert.True(st.ConnectFTP());
            string file = Path.Combine(srv.Root, "refused.dat");
            File.WriteAllText(file, "refused");
            object answer = null;
            var retry = new Thread(() =>
            {
                try { answer = Reflect.Call(st, "RetryTransferFiletoServer", file, "nofolder", "refused.dat", 0, 60, file, 0L); }
                catch (Exception e) { answer = e; }
            });
            retry.Start();
            bool ended = retry.Join(10000);
            st.BackupProgressStatus = "Cancel";
            retry.Join(10000);
            st.DisConnectFTP();
            Assert.True(ended);
            Assert.Equal(false, answer);
        }

        /// <summary>With the integrity retry flag, Session_FileTransfer checks the server copy against the prepared size: a cache file shorter than its prepared size answers false.</summary>
        [Fact]
        public void Session_FileTransfer_with_the_integrity_flag_checks_the_prepared_size()
        {
            var st = Client("backup");
            st.FTPFileRetry = 2;
            st.FTPFileRetryAfter = 0;
            Assert.True(st.ConnectFTP());
            Assert.True(st.DoMakeDirectory("i1"));
            var ftp = (Dart.Ftp.Ftp)typeof(SessionTransferLibrary).GetField("ftpClnt", Private).GetValue(st);
            string file = Path.Combine(srv.Root, "short.dat");
            File.WriteAllText(file, "short");
            Assert.False((bool)Reflect.Call(st, "Session_FileTransfer", ftp, 1, file, "i1", "short.dat", file, 9L, true, 9L));
            st.DisConnectFTP();
        }

        /// <summary>A Dropbox upload that fails (no Dropbox login is set) before the FTP upload is logged as not done.</summary>
        [Fact]
        public void A_failed_Dropbox_upload_is_logged_as_not_done()
        {
            var st = Client("backup");
            st.strNpLog = "Trans";
            Assert.True(st.ConnectFTP());
            Assert.True(st.DoMakeDirectory("x1"));
            string file = Path.Combine(srv.Root, "x.dat");
            File.WriteAllText(file, "dropbox");
            SessionTransferLibrary.IsDropboxTransfer = true;
            try { Reflect.Call(st, "FileTransfer", file, "x1", "x.dat", file, 7L, false, 7L); }
            finally { SessionTransferLibrary.IsDropboxTransfer = false; st.DisConnectFTP(); }
            Assert.Contains(File.ReadAllLines(Path.Combine(srv.Root, "stlogs", "Transfer.log")), l => l.EndsWith("Dropbox Upload Status: False"));
        }

        /// <summary>The old-client integrity retry hands the login to rbTransfer in BCTransfer.ini; once rbTransfer is gone (here it never starts), the file with the password is deleted.</summary>
        [Fact]
        public void The_old_client_retry_deletes_BCTransfer_ini_once_rbTransfer_has_exited()
        {
            var st = Client("backup");
            Assert.True(st.ConnectHSFTP());
            string ini = Path.Combine(st.MDBPath, "BCTransfer.ini");
            string file = Path.Combine(srv.Root, "old.dat");
            File.WriteAllText(file, "old client");
            var retry = new Thread(() => Reflect.Call(st, "RetryIntegrityFailedFileswithOldClient", file, "", "old.dat", 0, 60, file, 10L));
            retry.Start();
            Assert.True(retry.Join(60000));
            st.DisConnectFTP();
            Assert.False(File.Exists(ini));
        }

        /// <summary>The old-client retry ends (rbTransfer never starts) with no file on the server: the server can't size it, so the retry answers false.</summary>
        [Fact]
        public void The_old_client_retry_answers_false_when_the_server_has_no_file()
        {
            var st = Client("backup");
            Assert.True(st.ConnectHSFTP());
            string file = Path.Combine(srv.Root, "gone.dat");
            File.WriteAllText(file, "old client");
            Assert.Equal(false, Reflect.Call(st, "RetryIntegrityFailedFileswithOldClient", file, "", "gone.dat", 0, 60, file, 10L));
            st.DisConnectFTP();
        }

        /// <summary>Session_VerifyServer answers 0, not the size it was given, when the server can't size a file it does not have.</summary>
        [Fact]
        public void Session_VerifyServer_answers_0_when_the_server_has_no_file()
        {
            var st = Client("backup");
            Assert.True(st.ConnectFTP());
            var ftp = (Dart.Ftp.Ftp)typeof(SessionTransferLibrary).GetField("ftpClnt", Private).GetValue(st);
            Assert.Equal(0L, Reflect.Call(st, "Session_VerifyServer", ftp, "gone2.dat", 10L, 0L));
            st.DisConnectFTP();
        }

        /// <summary>ConnectFTP logs in through Session_ConnectToServer: a refused login answers false, also on a second call, and the right password true.</summary>
        [Fact]
        public void ConnectFTP_answers_false_for_a_wrong_password_and_true_for_the_right_one()
        {
            var st = Client("wrong");
            Assert.False(st.ConnectFTP());
            Assert.False(st.ConnectFTP());
            var ok = Client("backup");
            Assert.True(ok.ConnectFTP());
            ok.DisConnectFTP();
        }

        /// <summary>A 530 greeting with logging on: ConnectFTP keeps the server's message and still tries the login.</summary>
        [Fact]
        public void A_530_greeting_with_logging_on_keeps_its_message_and_still_tries_the_login()
        {
            var got = new System.Collections.Concurrent.ConcurrentQueue<string>();
            var l = TransferLibraryTests.RefusingServer(got);
            var st = Client("backup");
            st.strNpLog = "True";
            st.ServerPort = ((System.Net.IPEndPoint)l.LocalEndpoint).Port.ToString();
            Assert.False(st.ConnectFTP());
            Assert.Equal("530 Login incorrect.", st.TC_ServerQuotaError);
            Assert.Contains("REIN", got);
            l.Stop();
        }

        /// <summary>With the key flag off no key is sent after the login, so both logins encrypt under the greeting's key, which the server reads.</summary>
        [Fact]
        public void With_the_key_flag_off_ConnectFTP_and_ConnectHSFTP_log_in_with_the_greeting_key()
        {
            var st = Client("backup");
            st.ST_WKey = false;
            Assert.True(st.ConnectFTP());
            st.DisConnectFTP();
            var hs = Client("backup");
            hs.ST_WKey = false;
            Assert.True(hs.ConnectHSFTP());
            hs.DisConnectFTP();
        }
    }
}
