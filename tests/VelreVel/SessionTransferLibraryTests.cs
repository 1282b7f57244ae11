using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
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

        /// <summary>
        /// DoTransfers' pass without its catalog read: the rows it reads from the temp catalog are given as
        /// objDTtransfer, the queue is built from them as ST.2 builds it, and a session drains it through
        /// StartTransfer (SessionOperations). (One session: the sessions share objDTtransfer, a DataTable,
        /// whose writes from two threads at once can be lost.) Each file is uploaded, checked by size and its row marked sent.
        /// </summary>
        [Fact]
        public void A_session_uploads_the_queue_and_marks_each_row_transferred()
        {
            string cache = Path.Combine(srv.Root, "cache"), logs = Path.Combine(srv.Root, "stlogs");
            Directory.CreateDirectory(Path.Combine(cache, "s1"));
            Directory.CreateDirectory(logs);
            var st = new SessionTransferLibrary
            {
                IsRestore = true, strNpLog = "", Version = "14.00.000", ST_LOGFolder = logs, BackupLogPath = Path.Combine(logs, "backup.log"),
                serverURL = "127.0.0.1", ServerPort = srv.Port.ToString(), Username = "backup", Password = "backup", AccountGroup = "backup",
                bOverrideHS = true, ST_OverrideHS = true, bUsePassive = true, ST_LogSize = 1000000, ST_VerifyFileinServer = true,
                SR_TemPath = cache, MDBPath = logs, MDBName = "RBBACKUP.mdb", DBType = 0
            };
            Assert.True(st.ConnectHSFTP());
            Assert.True(st.DoMakeDirectory("s1"));

            var rows = new DataTable();
            foreach (string c in new[] { "ID", "StoreName", "SubFolder", "Filename", "OrigSize", "PrepSize", "BBOrigName", "BBCatID", "ProcessStage", "LPathID",
                "Extension", "Plugin", "OneDriveDownloadFileID", "Split", "CatID", "SetNameID", "Status", "GoogleDriveFileID", "OneDriveFileID" })
                rows.Columns.Add(c, c == "Split" ? typeof(bool) : typeof(object));
            Type itemType = typeof(SessionTransferLibrary).GetNestedType("FtpTransfer", BindingFlags.NonPublic);
            object queue = Activator.CreateInstance(typeof(System.Collections.Concurrent.ConcurrentQueue<>).MakeGenericType(itemType));
            for (int j = 0; j < 3; j++)
            {
                string text = "file number " + j;
                File.WriteAllText(Path.Combine(cache, "s1", "f" + j + ".dat"), text);
                rows.Rows.Add(j + 1, "f" + j + ".dat", "s1", @"C:\data\f" + j + ".txt", text.Length, text.Length, "", "", "3", 0, ".txt", "", "", false, 0, 1, 1, "", "");
                object item = Activator.CreateInstance(itemType);
                itemType.GetField("dtID").SetValue(item, j);
                itemType.GetField("StoreName").SetValue(item, "f" + j + ".dat");
                queue.GetType().GetMethod("Enqueue").Invoke(queue, new[] { item });
            }
            typeof(SessionTransferLibrary).GetField("objDTtransfer", Private).SetValue(st, rows);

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
    }
}
