/*
 * Drives the frmDBConvert wizard without showing it. Open points the registry's ApplicationFolder
 * at a temp folder, builds the form and runs its Load handler through reflection. Each test then
 * raises button or radio handlers and reads the texts of private controls to see which page the
 * wizard is on. All tests share the folder, its DBConvertLog.log and backup.mdb, so the catalog
 * file is deleted or written explicitly where a test depends on it.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using DBConvert;
using Microsoft.Win32;
using Xunit;
using static Tests.Reflect;

namespace Tests.DBConvert
{
    // The wizard keeps its catalog folder and log file in static fields, so every test uses one folder.
    public class DBConvertTests
    {
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "dbconvert-test");
        /// <summary>
        /// The HKLM key whose ApplicationFolder value Load turns into the catalog path shown in
        /// txtFilename.
        /// </summary>
        const string Settings = @"SOFTWARE\FennoVik, Inc.\Remote Backup\Settings";

        static frmDBConvert Open()
        {
            // The folder must exist before Load runs, because Load writes DBConvertLog.log into
            // it.
            Directory.CreateDirectory(Folder);
            using (var key = Registry.LocalMachine.CreateSubKey(Settings))
                key.SetValue("ApplicationFolder", Folder);
            var form = new frmDBConvert();
            // Building the form does not run Load, so the handler is raised here in place of
            // showing the window.
            Raise(form, "frmDBConvert_Load");
            return form;
        }

        static string Text(Form form, string control) => Get<Control>(form, control).Text;

        [Fact]
        public void Load_TakesTheCatalogFolderFromTheRegistry()
        {
            using (var form = Open())
            {
                // Both sides are normalised to the local separator, so the check holds whichever
                // separator the form uses to join the path.
                Assert.Equal(Path.Combine(Folder, "backup.mdb").Replace('/', Path.DirectorySeparatorChar), Text(form, "txtFilename").Replace('\\', Path.DirectorySeparatorChar));
                Assert.Equal("RBBACKUP", Text(form, "txtDatabase"));
                Assert.Equal("Catalog Source", Text(form, "lblHeading"));
                Assert.False(Get<Button>(form, "btnBack").Enabled);
                Assert.Contains("Database Conversion:", File.ReadAllText(Path.Combine(Folder, "DBConvertLog.log")));
            }
        }

        [Fact]
        public void Next_WithoutTheAccessCatalog_StaysOnTheSourcePage()
        {
            // Removes any catalog left by another test, so that the first Next finds no file.
            File.Delete(Path.Combine(Folder, "backup.mdb"));
            using (var form = Open())
            {
                Raise(form, "btnNext_Click");
                Assert.Equal("Choose valid file path", Text(form, "lblError"));
                Assert.Equal("Choose a Source", Text(form, "lblHeading"));
            }
        }

        [Fact]
        public void Next_WithNoServerName_ListsTheInstalledInstances_AndBackReturns()
        {
            // With MSSQLSERVER and SQLEXPRESS installed, the expected list below is the bare
            // machine name for the default instance and machine\SQLEXPRESS for the named one.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server"))
                key.SetValue("InstalledInstances", new[] { "MSSQLSERVER", "SQLEXPRESS" }, RegistryValueKind.MultiString);
            using (var form = Open())
            {
                // An empty file at the path the form shows is enough to get past the source page's
                // file check.
                File.WriteAllText(Get<TextBox>(form, "txtFilename").Text, "");
                Raise(form, "btnNext_Click");
                var servers = Get<ComboBox>(form, "cmbServerName");
                Assert.Equal(new object[] { Environment.MachineName, Environment.MachineName + "\\SQLEXPRESS" }, servers.Items.Cast<object>());
                Assert.Equal("Microsoft SQL Server Connection Parameters", Text(form, "lblHeading"));
                Assert.True(Get<Button>(form, "btnBack").Enabled);

                Raise(form, "btnBack_Click");
                Assert.Equal("Catalog Source", Text(form, "lblHeading"));
                Assert.False(Get<Button>(form, "btnBack").Enabled);
            }
        }

        [Fact]
        public void Next_WithAServerThatIsNotThere_StopsBeforeAnyTableIsMade()
        {
            using (var form = Open())
            {
                File.WriteAllText(Get<TextBox>(form, "txtFilename").Text, "");
                Raise(form, "btnNext_Click");
                // In SQL Server's host,port form this is port 1 on the local machine, where no
                // server is expected to answer, so the connection attempt fails.
                Get<ComboBox>(form, "cmbServerName").Text = "127.0.0.1,1";
                Raise(form, "btnNext_Click");
                Assert.Equal("Unable to connect to SQL server", Text(form, "lblError"));
                // The log must not reach the table step, which shows the wizard stopped as soon as
                // the connection failed.
                Assert.DoesNotContain("Creating tables...", File.ReadAllText(Path.Combine(Folder, "DBConvertLog.log")));
            }
        }

        [Fact]
        public void Cancel_StartsTheClient_AndFailsWhenItIsMissing()
        {
            // The Cancel handler starts the client program; where it is not installed, starting it
            // throws Win32Exception, which Call unwraps from the reflection wrapper.
            using (var form = Open())
                Assert.Throws<Win32Exception>(() => Raise(form, "btnCancel_Click"));
        }

        [Fact]
        public void WindowsAuthentication_ClearsTheSqlLogin()
        {
            using (var form = Open())
            {
                // SQL authentication is chosen first and a login typed, so that switching back to
                // Windows authentication has something to clear.
                Get<RadioButton>(form, "rbUseSQLAuthentication").Checked = true;
                Get<TextBox>(form, "txtUsername").Text = "sa";
                Get<RadioButton>(form, "rbUseWindowsAuthentication").Checked = true;
                // The handler is raised explicitly, so the test does not depend on setting Checked
                // to fire it.
                Raise(form, "rbUseWindowsAuthentication_CheckedChanged");
                Assert.Equal("", Text(form, "txtUsername"));
                Assert.False(Get<TextBox>(form, "txtPassword").Enabled);
            }
        }
    }
}
