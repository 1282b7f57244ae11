/*
 * Tests the Exchange backup plug-in's session class against FakeExchange, a RemoteExec subclass
 * that records every command line and answers from in-memory mailbox lists and a settable request
 * status without contacting a server. Each test calls Open, which writes plug-in and catalog
 * settings into the registry and puts the fake into the session's private m_RExec field. The test
 * then drives listing, backup, restore or share checks and inspects the recorded commands and the
 * session's flags. Backups and restores finish in the background, so tests poll with WaitFor. Some
 * tests write shell scripts beside the plug-in assembly under the executable names it starts, and
 * delete them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Exchange.Mailbox.Backup;
using Microsoft.Win32;
using RBExch2010;
using Xunit;
using static Tests.Reflect;

namespace Tests.RBExch2010
{
    // Answers the command lines RemoteExec builds, in place of the Exchange server behind PowerShell remoting.
    class FakeExchange : RemoteExec
    {
        /// <summary>
        /// The GUID every request query reports; tests compare the session's RequestGUID with it to
        /// show the session read the request from the query result.
        /// </summary>
        public static readonly Guid Request = new Guid("6f1c2a34-5b6d-4e7f-8a9b-0c1d2e3f4a5b");
        /// <summary>
        /// Run appends under a lock because commands may be sent from a backup or restore running
        /// in the background while the test thread waits.
        /// </summary>
        public readonly List<string> Commands = new List<string>();
        /// <summary>
        /// Run derives each alias from the first word, lowercased, so "Bob Smith" answers as "bob".
        /// The discovery mailbox is listed so tests can check that the session drops it.
        /// </summary>
        public List<string> Mailboxes = new List<string> { "Bob Smith", "DiscoverySearchMailbox {D919BA05-46A6-415f-80AD-7E09334BB852}" };
        public string Status = "InProgress"; // null: the request is gone

        public FakeExchange() : base("srv", @"corp\admin", "pw") { }

        /// <summary>
        /// Chooses its answer from the command text alone and ignores the requested properties. Any
        /// command that mentions Request but not Remove-, including New-MailboxExportRequest, gets
        /// one status row. Remove- commands and anything unmatched get an empty list.
        /// </summary>
        protected override IList<Dictionary<string, string>> Run(string command, params string[] properties)
        {
            lock (Commands) Commands.Add(command);
            var rows = new List<Dictionary<string, string>>();
            if (command.StartsWith("Get-Mailbox -Server"))
                rows.AddRange(Mailboxes.Select(m => Row("Name", m, "Alias", m.Split(' ')[0].ToLower())));
            else if (command.StartsWith("Get-MailboxFolderStatistics"))
                rows.AddRange(new[] { "Inbox", "Sent Items" }.Select(f => Row("Name", f)));
            else if (!command.Contains("Remove-") && command.Contains("Request"))
            {
                // Throws the text Exchange gives for a request that no longer exists, so the
                // session meets that failure once a test sets Status to null.
                if (Status == null) throw new Exception("Couldn't find a request that matches the information provided. Reason: Insufficient information was supplied to GetObjects and the command couldn't find any requests.");
                // One row with the status, the mailbox identity and the fixed Request GUID as a
                // string.
                rows.Add(Row("Status", Status, "Mailbox", "corp.local/Users/Bob Smith", "RequestGuid", Request.ToString()));
            }
            return rows;
        }

        /// <summary>
        /// Pairs alternating key and value arguments and expects an even count; Row("Name",
        /// "Inbox") gives {Name: Inbox}.
        /// </summary>
        static Dictionary<string, string> Row(params string[] kv)
        {
            var row = new Dictionary<string, string>();
            for (int i = 0; i < kv.Length; i += 2) row[kv[i]] = kv[i + 1];
            return row;
        }
    }

    public class SessionTests
    {
        /// <summary>
        /// Open writes the exclusion list, time zone and share override under this key before each
        /// session is created.
        /// </summary>
        const string PluginKey = @"SOFTWARE\FennoVik, Inc.\Remote Backup\Plugins\Exchange Server";
        // \\<Server>\ExchTemp lands in the temp folder under MONO_IOMAP.
        static readonly string Server = Path.GetTempPath().Trim('/') + "/rbexch-test";
        /// <summary>
        /// Local path of the \\Server\ExchTemp share; tests create or check folders here to control
        /// what the session finds on the share.
        /// </summary>
        static readonly string Share = "/" + Server + "/ExchTemp";
        /// <summary>
        /// Temp folder handed to the session; restore paths are built below it, and the failed
        /// share check must leave it unchanged.
        /// </summary>
        const string ExchTemp = @"C:\Temp\Rbackup\Exchange Server\";

        /// <summary>
        /// All settings are written as strings. With a null exchange the session keeps its own
        /// remote executor, so calls go to real PowerShell remoting. The catalog points at a local
        /// address with a one-second timeout, so catalog work fails quickly instead of stalling a
        /// test.
        /// </summary>
        static session Open(FakeExchange exchange, string exclude = "", string tzone = "", string overrideShare = "true")
        {
            using (var key = Registry.LocalMachine.CreateSubKey(PluginKey))
            {
                key.SetValue("ExcludeItems", exclude);
                key.SetValue("TZone", tzone);
                key.SetValue("OverrideTempShare", overrideShare);
            }
            // The SQL Server catalog, which is not there: every query fails within a second.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\FennoVik, Inc.\Remote Backup\Settings"))
            {
                key.SetValue("DBType", "1");
                key.SetValue("DBServer", "127.0.0.1;Connect Timeout=1");
                key.SetValue("DBName", "RBBACKUP");
            }
            var s = new session { ExchServerName = Server, ExchUsername = @"corp\admin", ExchPassword = "pw", ExchTemp = ExchTemp, SetID = 1 };
            if (exchange != null)
                typeof(session).GetField("m_RExec", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(s, exchange);
            return s;
        }

        static void WaitFor(Func<bool> done)
        {
            // Polls up to 200 times at 100 ms, about 20 seconds, then asserts, so a condition that
            // never holds fails the test instead of hanging it.
            for (int i = 0; i < 200 && !done(); i++) Thread.Sleep(100);
            Assert.True(done());
        }

        [Fact]
        public void GetExchangeServers_WithoutPowerShellRemoting_StopsAtTheRemoteCall()
        {
            // With no fake, the remote call fails: the server list comes back empty, and an
            // [Error] line is logged.
            var s = Open(null);
            Assert.Equal("", s.GetExchangeServers());
            Assert.Contains("[Error]", s.Messages());
            s.Close_RunSpace();
        }

        [Fact]
        public void GetMailBoxes_ListsMailboxesWithoutTheDiscoveryMailbox_AndAMailboxsFolders()
        {
            var exchange = new FakeExchange();
            var s = Open(exchange);
            // An empty folder argument lists mailboxes without the discovery mailbox; null does
            // the same after the list is changed.
            Assert.Equal(new[] { "Bob Smith" }, s.GetMailBoxes("MailBoxes", ""));
            exchange.Mailboxes = new List<string> { "Bob Smith", "Ann Lee" };
            Assert.Equal(new[] { "Bob Smith", "Ann Lee" }, s.GetMailBoxes("MailBoxes", null));

            // A mailbox name lists its folders, queried by alias, so "Bob Smith" is sent as "bob".
            Assert.Equal(new[] { "Inbox", "Sent Items" }, s.GetMailBoxes("MailBoxes", "Bob Smith"));
            Assert.Equal("Get-MailboxFolderStatistics -Identity \"bob\"", exchange.Commands.Last());
            Assert.Equal("False", s.IsProcessing());
        }

        /// <summary>
        /// Completed and Failed both end the backup and send Remove- with the request GUID, but
        /// only Completed is a success. Null makes the request vanish, which counts as success with
        /// no Remove- sent.
        /// </summary>
        [Theory]
        [InlineData("Completed", true)]
        [InlineData("Failed", false)]
        [InlineData(null, true)]
        public void StartBackup_Mailbox_ExportsWithTheExcludeList_AndFollowsTheRequest(string finalStatus, bool success)
        {
            var exchange = new FakeExchange();
            // The colon-separated list becomes the quoted, comma-separated -ExcludeFolders
            // argument checked below.
            var s = Open(exchange, exclude: "Deleted Items:Junk E-Mail");
            s.StartBackup("Bob Smith", @"Exchange Server\MailBoxes\Bob Smith");
            // Waits until the session has read the request GUID from the fake, or has failed.
            WaitFor(() => s.RequestGUID == FakeExchange.Request || s.hasBackupErrors);

            string export = exchange.Commands.Single(c => c.StartsWith("New-MailboxExportRequest"));
            // The part of the file name between the # marks is not checked, only the share path
            // and alias around it.
            Assert.StartsWith("New-MailboxExportRequest -Mailbox \"bob\" -FilePath \"\\\\" + Server + "\\ExchTemp\\MailBoxes\\Bob Smith\\bob#", export);
            Assert.EndsWith("#.rbexag\" -ExcludeFolders \"Deleted Items\",\"Junk E-Mail\"", export);
            // The session creates the mailbox folder on the share before sending the export.
            Assert.True(Directory.Exists(Share + "/MailBoxes/Bob Smith"));
            Assert.True(s.isBackupRunning());

            // A final status ends the session's polling of the request.
            exchange.Status = finalStatus;
            WaitFor(() => !s.isBackupRunning());
            Assert.Equal(success, s.isBackupSuccess());
            Assert.Equal(!success, s.hasBackupErrors);
            Assert.Equal(finalStatus != null, exchange.Commands.Any(c => c.Contains(FakeExchange.Request.ToString()) && c.Contains("Remove-MailboxExportRequest")));
        }

        [Fact]
        public void StartBackup_MailboxNotOnTheServer_ReportsAFailure()
        {
            var exchange = new FakeExchange();
            var s = Open(exchange);
            // "Ann Lee" is not among the fake's mailboxes, so the backup fails before any New-
            // command is sent.
            s.StartBackup("Ann Lee", @"Exchange Server\MailBoxes\Ann Lee");
            WaitFor(() => !s.isBackupRunning());
            Assert.False(s.isBackupSuccess());
            Assert.True(s.hasBackupErrors);
            Assert.DoesNotContain(exchange.Commands, c => c.StartsWith("New-"));
        }

        [Fact]
        public void RunBackup_Incremental_ExportsTheFolderFromTheLastBackupTime()
        {
            var exchange = new FakeExchange();
            var s = Open(exchange);
            s.TempPathShared = @"\\" + Server + @"\ExchTemp";
            // Loads the mailbox list so getMailboxName can resolve "Bob Smith" to its alias.
            s.GetMailBoxes("MailBoxes", "");
            var culture = Thread.CurrentThread.CurrentCulture;
            // With en-US, the last backup time 1 March 2026 10:00 is written month-first as
            // '03/01/2026 10:00:00'.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US"); // not a day-first date format

            Assert.Equal("bob", Call(s, "getMailboxName", @"Bob Smith\Inbox"));
            // Call invokes private members by reflection; the arguments are alias, item,
            // full-backup flag and the time of the last backup.
            Call(s, "RunBackup", "bob", @"Bob Smith\Inbox", false, new DateTime(2026, 3, 1, 10, 0, 0));
            Thread.CurrentThread.CurrentCulture = culture;

            string export = exchange.Commands.Single(c => c.StartsWith("New-MailboxExportRequest"));
            // The upper bound of the date filter is left open, since it depends on the current
            // time.
            Assert.Contains("#.rbexag\" -IncludeFolders \"Inbox\" -ContentFilter \"(Received -gt '03/01/2026 10:00:00') -and (Received -lt '", export);
            Assert.Equal(FakeExchange.Request, s.RequestGUID);
        }

        [Fact]
        public void FullBackup_AfterAUKIncremental_FollowsItsOwnRequest()
        {
            var exchange = new FakeExchange();
            // With the "uk" time zone, incremental backups go to an external tool instead of a
            // direct export request.
            var s = Open(exchange, tzone: "uk");
            s.TempPathShared = @"\\" + Server + @"\ExchTemp";
            s.GetMailBoxes("MailBoxes", "");
            Call(s, "getMailboxName", "Bob Smith");

            // The UK incremental goes to rbRunPSScript.exe, which is not here.
            Call(s, "RunBackup", "bob", "Bob Smith", false, DateTime.Today);
            // The tool is absent, so the incremental fails without sending New- through the fake.
            Assert.True(s.hasBackupErrors);
            Assert.DoesNotContain(exchange.Commands, c => c.StartsWith("New-"));

            // A full backup ignores the time zone setting, goes through the fake, and picks up the
            // request GUID despite the earlier failure.
            Call(s, "RunBackup", "bob", "Bob Smith", true, DateTime.MinValue);
            Assert.Equal(FakeExchange.Request, s.RequestGUID);
        }

        [Fact]
        public void UKIncremental_OfAFolder_FindsTheMailboxsRequestAndEnds()
        {
            // rbRunPSScript.exe's stand-in: it has made the export request and says so in ExchUK.ini
            string dir = Path.GetDirectoryName(typeof(session).Assembly.Location);
            string tool = Path.Combine(dir, "rbRunPSScript.exe"), uk = Path.Combine(dir, "ExchUK.ini");
            // The script appends a BackupStatus section marked Running to ExchUK.ini in its own
            // folder; chmod makes it runnable.
            File.WriteAllText(tool, "#!/bin/sh\nprintf '[BackupStatus]\\nExchBackupStatus=Running\\n' >> \"$(dirname \"$0\")/ExchUK.ini\"\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + tool + "\"").WaitForExit();
            try
            {
                var s = Open(new FakeExchange { Status = "Completed" }, tzone: "uk");
                s.TempPathShared = @"\\" + Server + @"\ExchTemp";
                s.GetMailBoxes("MailBoxes", "");
                Call(s, "getMailboxName", @"Bob Smith\Inbox");
                // Sets the private mailbox item name so the session can match the request the tool
                // reported to this mailbox.
                typeof(session).GetField("sMailBxName", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(s, @"Bob Smith\Inbox");
                Call(s, "RunBackup", "bob", @"Bob Smith\Inbox", false, DateTime.Today);
                // The fake reports Completed, so following the mailbox's request ends in success.
                WaitFor(() => s.isBackupSuccess());
                Assert.Equal(FakeExchange.Request, s.RequestGUID);
            }
            finally
            {
                // Removes the script and the ini file, so later tests take the direct path again.
                File.Delete(tool);
                File.Delete(uk);
            }
        }

        [Fact]
        public void StartRestore_ImportsTheFileFromTheShare_AndReportsSuccess()
        {
            var exchange = new FakeExchange { Status = "Completed" };
            var s = Open(exchange);
            s.IsRestore = true;
            // The folder must exist on the share, or the restore stops with the missing-location
            // error.
            Directory.CreateDirectory(Share + "/MailBoxes/Bob Smith/Inbox");

            s.StartRestore(@"Exchange Server\MailBoxes\Bob Smith\Inbox", ExchTemp + @"MailBoxes\Bob Smith\Inbox", "bob#1#.rbexag");
            WaitFor(() => !s.isRestoreRunning());

            // sessionerror is shown as the failure message.
            Assert.True(s.isRestoreSucessful(), s.sessionerror());
            Assert.Contains("New-MailboxImportRequest -Mailbox \"bob\" -FilePath \"\\\\" + Server + "\\ExchTemp\\MailBoxes\\Bob Smith\\Inbox\\bob#1#.rbexag\"", exchange.Commands);
            Assert.Contains(exchange.Commands, c => c.Contains("Remove-MailboxImportRequest"));
        }

        [Fact]
        public void StartRestore_WithTheAlternateRestore_TakesThePasswordOutOfImportStatusWhenDone()
        {
            // beside the plug-in: the override on, and rbExchStatus.exe's stand-in, which starts the request and finds it done
            string dir = Path.GetDirectoryName(typeof(session).Assembly.Location);
            string setup = Path.Combine(dir, "BackupSetUp.ini"), tool = Path.Combine(dir, "rbExchStatus.exe"), status = Path.Combine(dir, "ImportStatus.ini");
            // ExchResOverride=true in BackupSetUp.ini switches the restore to the external status
            // tool.
            File.WriteAllText(setup, "[NGClient]\r\nExchResOverride=true\r\n");
            // The script appends a request id and a Completed status to ImportStatus.ini.
            File.WriteAllText(tool, "#!/bin/sh\nprintf 'RequestID=1\\nItemStatus=Completed\\n' >> \"$(dirname \"$0\")/ImportStatus.ini\"\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + tool + "\"").WaitForExit();
            try
            {
                var s = Open(new FakeExchange());
                Directory.CreateDirectory(Share + "/MailBoxes/Bob Smith");
                s.StartRestore(@"Exchange Server\MailBoxes\Bob Smith", ExchTemp + @"MailBoxes\Bob Smith", "bob#1#.rbexag");
                WaitFor(() => !s.isRestoreRunning());
                Assert.True(s.isRestoreSucessful(), s.sessionerror());
                // Afterwards the ini file keeps the server name but holds no password entry.
                Assert.Contains("ServerName=" + Server, File.ReadAllText(status));
                Assert.DoesNotContain("Password", File.ReadAllText(status));
            }
            finally
            {
                File.Delete(setup);
                File.Delete(tool);
                File.Delete(status);
            }
        }

        [Fact]
        public void StartRestore_WithoutTheFolderOnTheShare_ReportsIt()
        {
            var s = Open(new FakeExchange());
            // No test creates a Calendar folder on the share, so the restore finds no file
            // location.
            s.StartRestore(@"Exchange Server\MailBoxes\Bob Smith\Calendar", ExchTemp + @"MailBoxes\Bob Smith\Calendar", "bob#1#.rbexag");
            WaitFor(() => !s.isRestoreRunning());
            Assert.True(s.hasRestoreErrors);
            Assert.StartsWith("Temp file location not available.", s.sessionerror());
        }

        [Fact]
        public void CheckTempShare_WhenTheShareCannotBeMade_ReportsIt()
        {
            // With the override off, the session must create the share itself, and that fails
            // here.
            var s = Open(new FakeExchange(), overrideShare: "false");
            Assert.False(s.CheckTempShare());
            // The share path and temp folder are still set even though the check failed.
            Assert.Equal(@"\\" + Server + @"\ExchTemp", s.TempPathShared);
            Assert.Equal(ExchTemp, s.ExchTemp);

            // The share error is reported at once, without waiting for a background restore.
            s.StartRestore("Bob Smith", ExchTemp + @"MailBoxes\Bob Smith", "bob#1#.rbexag");
            Assert.Equal("Error in creating Exchange Temporary share", s.sessionerror());
        }

        /// <summary>
        /// Covers a full temp path, an "Exchange Server\MailBoxes\" path, mailbox\folder and a bare
        /// mailbox name. Every form resolves to the alias, and only the items without a folder are
        /// mailbox-level.
        /// </summary>
        [Theory]
        [InlineData(@"C:\Temp\Rbackup\Exchange Server\Mailboxes\Bob Smith\Inbox", "Inbox", false)]
        [InlineData(@"Exchange Server\MailBoxes\Bob Smith", "", true)]
        [InlineData(@"Bob Smith\Sent Items", "Sent Items", false)]
        [InlineData("Bob Smith", "", true)]
        public void GetMailboxName_TakesTheMailboxAndFolderFromEachItemForm(string item, string folder, bool mailboxLevel)
        {
            var s = Open(new FakeExchange());
            s.GetMailBoxes("MailBoxes", "");
            Assert.Equal("bob", Call(s, "getMailboxName", item));
            Assert.Equal(folder, Get<string>(s, "IncludeFolder"));
            Assert.Equal(mailboxLevel, Get<bool>(s, "bMailboxLevel"));
        }
    }
}
