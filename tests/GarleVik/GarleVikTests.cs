using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GarleVik;
using Microsoft.Win32;
using Xunit;
using static Tests.Reflect;

namespace Tests.GarleVik
{
    // The restore program's windows, opened the way Program.Main opens them. The catalog is the
    // Access one (DBType 0): under Mono its OleDb calls fail at once, so each window loads empty.
    public class GarleVikTests
    {
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "garlevik-test");

        /// <summary>The settings the programs read (the other parts' tests share the registry, so they are laid before each window).</summary>
        static void Settings()
        {
            // DB_Type is static and RestoreAll's Load only ever sets it to 1 (SQL Server, which waits without end here).
            global::FenneFen.DBConn.DB_Type = 0;
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("windir", @"C:\Windows");
            foreach (string vendor in new[] { "Quantum Tech, Inc.", "FennoVik, Inc." })
                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\" + vendor + @"\Remote Backup\Settings"))
                {
                    key.SetValue("ApplicationFolder", Folder);
                    key.SetValue("LogFolder", Folder);
                    key.SetValue("DBType", "0");
                    key.SetValue("Culture", "English US");
                }
        }

        /// <summary>Runs Program.Main with the arguments; returns the type of the window it opened (closed once shown).</summary>
        static string RunMain(params string[] args)
        {
            Settings();
            string opened = null;
            EventHandler idle = null;
            idle = (s, e) =>
            {
                // the window Main opened (another part's test may have left one of its own open)
                Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Assembly == typeof(RestoreUI).Assembly);
                if (form == null) return;
                Application.Idle -= idle;
                opened = form.GetType().Name;
                Assert.True(form.Visible);
                form.Close();
            };
            Application.Idle += idle;
            typeof(RestoreUI).Assembly.EntryPoint.Invoke(null, new object[] { args });
            Application.Idle -= idle;
            return opened;
        }

        static string ResetIni => Path.Combine(Application.StartupPath, "DR", "ResetRControl.ini");

        [Fact]
        public void Main_WithoutArgument_OpensTheRestoreWindow()
        {
            File.Delete(ResetIni);
            Assert.Equal("RestoreUI", RunMain());
            Assert.True(Filters.RTYPE_CLIENT);
        }

        [Fact]
        public void Main_WithRa_OpensRestoreAll()
        {
            File.Delete(ResetIni);
            Assert.Equal("RestoreAll", RunMain("ra"));
            Assert.True(Filters.RTYPE_CLIENT_RALL);
            Assert.Equal("", Filters.INI_ConfigDB);
        }

        [Fact]
        public void Main_ResetRControlIni_OverridesTheArgument_AndIsDeleted()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ResetIni));
            File.WriteAllText(ResetIni, "[Login]\r\nConfingDBini=\r\nRestoreALL=True\r\n");
            Assert.Equal("RestoreAll", RunMain("ra"));
            Assert.True(Filters.RTYPE_SERVER_RALL);
            Assert.False(File.Exists(ResetIni));

            File.WriteAllText(ResetIni, "[Login]\r\nRestoreALL=False\r\n");
            Assert.Equal("RestoreUI", RunMain("ra"));
            Assert.True(Filters.RTYPE_CLIENT);
        }

        [Fact]
        public void RestoreProgress_Opens()
        {
            Settings();
            using (var form = new RestoreProgress())
            {
                form.Show();
                Application.DoEvents();
                Assert.True(form.Visible);
                Assert.NotNull(Get<CircularProgressBar>(form, "cpRestored"));
                form.Close();
            }
        }

        [Fact]
        public void Login_WithoutAnAccountIsTakenAtThePassword()
        {
            Settings();
            using (var form = new RestoreProgress())
            {
                typeof(RestoreProgress).GetField("ftpClient", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, new Dart.PowerTCP.Ftp.Ftp());
                Assert.True((bool)Call(form, "Login", "127.0.0.1", Tests.FenneFen.FenneFenTests.NoAccountServer(), "backup", "backup", ""));
            }
        }

        [Fact]
        public void Switch_LocksTheModule_WhenItsLockCharacterIsSet()
        {
            Preferences.HowHeardLocks = "000001000000000000000";
            Assert.True(RestoreUI.Switch(6));
            Preferences.HowHeardLocks = "000002000000000000000";
            Assert.True(RestoreUI.Switch(6));
            Preferences.HowHeardLocks = "000000100000000000000";
            Assert.False(RestoreUI.Switch(6));
            Preferences.HowHeardLocks = "000001";
            Assert.False(RestoreUI.Switch(6));
            Preferences.HowHeardLocks = "";
        }

        [Fact]
        public void Session_ConnectHSFTP_ConnectsAndLogsIn()
        {
            RestorePipelineTests.StartServer();     // the stand-in server (backup/backup/backup)
            var session = new global::GarleVik.FtpSession { serverURL = "127.0.0.1", ServerPort = Preferences.FTPPort, Username = "backup", Password = "backup", AccountGroup = "backup" };
            var ftp = new Dart.Ftp.Ftp();
            try { Assert.True(session.Session_ConnectHSFTP(ftp)); }
            finally { ftp.Close(); }
        }

        /// <summary>The visible X windows with this name (Mono gives each control a window named by its text).</summary>
        static string[] Windows(string name) =>
            DbServers.Sh("xdotool search --onlyvisible --name '" + name + "' || true").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

        static string WaitFor(string name)
        {
            for (int i = 0; i < 240; i++, Thread.Sleep(500))
                if (Windows(name).Length > 0) return Windows(name)[0];
            throw new TimeoutException(name);
        }

        static void Click(string window) => DbServers.Sh("xdotool mousemove --window " + window + " 5 5 click 1");

        // The close job from the program's start: RestoreAll started by start.sh on the test's display, its X
        // link clicked through the X server, the question answered No, then Yes. Under Mono the process
        // ends by its own Kill (Mono names other managed processes mono-sgen, so only this one is found).
        [Fact]
        public void Close_AskedNo_KeepsTheWindow_Yes_EndsTheProgram()
        {
            string start = Path.Combine(DbServers.Scripts, "..", "..", "start.sh");
            string[] before = Windows("^X$");
            // in a process group of its own (setsid), so that only what this test started is ended below
            using (Process program = Process.Start(new ProcessStartInfo("setsid", "bash '" + start + "' GarleVik ra") { UseShellExecute = false }))
            try
            {
                WaitFor("^Restore All$");
                string close = Windows("^X$").Except(before).Single();
                Click(close);
                Click(WaitFor("^No$"));
                Assert.False(program.WaitForExit(3000));
                Click(close);
                Click(WaitFor("^Yes$"));
                Assert.True(program.WaitForExit(30000));
            }
            finally
            {
                DbServers.Sh("kill -- -" + program.Id + " 2>/dev/null || true");
            }
        }
    }
}
