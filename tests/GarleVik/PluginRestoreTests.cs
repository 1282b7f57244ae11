using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FenneFen;
using GarleVik;
using Microsoft.Win32;
using RBSysLibNet82;
using Xunit;
using static Tests.Reflect;

namespace Tests.GarleVik
{
    /// <summary>Private PostgreSQL and MariaDB servers on 127.0.0.1 (dbservers.sh), stopped when the class's tests end.</summary>
    public sealed class DbServers : IDisposable
    {
        public static readonly string Scripts = Path.Combine(Environment.GetEnvironmentVariable("TEST_ROOT") ?? FindRoot(), "tests", "GarleVik");
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "rb-dbservers-" + Guid.NewGuid().ToString("N"));
        public readonly Dictionary<string, string> Env;

        public DbServers()
        {
            string output = Sh($"bash '{Scripts}/dbservers.sh' start '{Dir}' {Process.GetCurrentProcess().Id}", 120);
            Env = output.Split('\n').Where(l => l.Contains("=")).ToDictionary(l => l.Split('=')[0], l => l.Substring(l.IndexOf('=') + 1).Trim());
        }

        public void Dispose() => Sh($"bash '{Scripts}/dbservers.sh' stop '{Dir}'", 60);

        static string FindRoot()
        {
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "tests", "GarleVik", "dbservers.sh"))) return d.FullName;
            return ".";
        }

        /// <summary>Runs a bash command line (bounded); returns its output, throws on a non-zero exit.</summary>
        public static string Sh(string command, int seconds = 60)
        {
            string script = Path.GetTempFileName();
            File.WriteAllText(script, command + "\n");
            var psi = new ProcessStartInfo("bash", script) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            try
            {
                var err = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(seconds * 1000)) { p.Kill(); throw new TimeoutException(command); }
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception(command + " => " + p.ExitCode + ": " + err.Result);
                return output.Result;
            }
            finally { File.Delete(script); }
        }
    }

    // The PostgreSQL and MySQL plug-in restores, through RestoreProgress.Other_SQL_Restore as the
    // pipeline calls it for a downloaded dump, into the servers above: the backup set's instance,
    // port and encrypted user/password come from Manager.lstSetNames, the client's path from
    // BackupSetUp.ini [NGClient] beside the program, the database's name from the dump's.
    public class PluginRestoreTests : IClassFixture<DbServers>, IDisposable
    {
        readonly DbServers servers;
        readonly string work = Path.Combine(Path.GetTempPath(), "rb-plugin-" + Guid.NewGuid().ToString("N"));
        readonly string bin;
        readonly string setupIni = Path.Combine(Application.StartupPath, "BackupSetUp.ini");
        readonly string path = Environment.GetEnvironmentVariable("PATH"), log = Manager.LogFile;
        readonly int logLevel = Manager.LogLevel;
        readonly bool dLog = Manager.DLog, mostRecent = Filters.Most_Recent_Version;
        readonly List<Set_Names> setNames = Manager.lstSetNames;

        public PluginRestoreTests(DbServers servers)
        {
            this.servers = servers;
            bin = Path.Combine(work, "client", "bin");
            Directory.CreateDirectory(bin);
            // the client folder as the program finds it: mysql.exe and pg_restore.exe (Debian's); cmd.exe's stand-in on PATH, as start.sh puts it
            DbServers.Sh($"ln -s \"$(command -v mariadb)\" '{bin}/mysql.exe' && ln -s '{servers.Env["PGBIN"]}/pg_restore' '{bin}/pg_restore.exe'");
            Environment.SetEnvironmentVariable("PATH", Path.Combine(DbServers.Scripts, "..", "..", "stubs", "cmd") + ":" + path);
            // mysql.exe's folder in Windows form: the batch is built from its '\\' segments
            File.WriteAllText(setupIni, $"[NGClient]\r\nMySQLExePath={bin.Replace('/', '\\')}\\mysql.exe\r\nPSQLExePath={bin}/pg_restore.exe\r\n");
            Filters.Most_Recent_Version = true;
            Manager.LogFile = Path.Combine(work, "restore.log");
            Manager.LogLevel = 4;
            Manager.DLog = true;
        }

        public void Dispose()
        {
            Manager.LogFile = log;
            Manager.LogLevel = logLevel;
            Manager.DLog = dLog;
            Filters.Most_Recent_Version = mostRecent;
            Manager.lstSetNames = setNames;
            Environment.SetEnvironmentVariable("PATH", path);
            File.Delete(setupIni);
            Directory.Delete(work, true);
        }

        /// <summary>Runs Other_SQL_Restore for one dump of backup set 81 on the given server.</summary>
        bool Restore(string plugin, string dump, string port, string user, string pass)
        {
            var crypto = new cCryptoSys();
            string u = crypto.stringEncrypt(user, ""), p = crypto.stringEncrypt(pass, "");
            return Restore(new Set_Names { SetID = 81, SetName = "db", PSQLInstance = "127.0.0.1", PSQLPort = port, PSQLUser = u, PSQLPass = p,
                MySQLInstance = "127.0.0.1", MySQLPort = port, MySQLUser = u, MySQLPass = p }, new RestoreList { Plugin = plugin, OrigName = dump }, "Other_SQL_Restore", plugin, 7L);
        }

        /// <summary>Runs one plug-in restore routine of RestoreProgress on one item (CatID 7) of backup set 81.</summary>
        static bool Restore(Set_Names set, RestoreList item, string routine, params object[] args)
        {
            Manager.lstSetNames = new List<Set_Names> { set };
            item.CatID = 7;
            item.SetNameID = 81;
            using (var form = new RestoreProgress())
            {
                Get<List<RestoreList>>(form, "cRestoreList").Add(item);
                Assert.NotEqual(IntPtr.Zero, form.Handle); // its window, as the running program has it: status lines go through Invoke
                return (bool)Call(form, routine, args);
            }
        }

        [Fact]
        public void PostgreSqlRestore_LoadsTheDumpIntoADatabaseOfItsName()
        {
            string port = servers.Env["PGPORT"], pg = $"PGPASSWORD=rbtest '{servers.Env["PGBIN"]}/psql' -h 127.0.0.1 -p {port} -U postgres -v ON_ERROR_STOP=1 -Atq";
            string dump = Path.Combine(work, "rbpg_sales.pgsql");
            DbServers.Sh($"{pg} -d postgres -c 'CREATE DATABASE rbpg_src' && {pg} -d rbpg_src -c \"CREATE TABLE t(id int, name text); INSERT INTO t VALUES (1,'one'),(2,'two')\"" +
                         $" && PGPASSWORD=rbtest '{servers.Env["PGBIN"]}/pg_dump' -h 127.0.0.1 -p {port} -U postgres -Ft -f '{dump}' rbpg_src");

            Assert.True(Restore("PostgreSQL", dump, port, "postgres", "rbtest"), File.ReadAllText(Manager.LogFile));
            Assert.Equal("one,two", DbServers.Sh($"{pg} -d rbpg_sales -c \"SELECT string_agg(name, ',' ORDER BY id) FROM t\"").Trim());
            Assert.False(File.Exists(dump));

            // again over the database now there: it is dropped and made anew
            DbServers.Sh($"{pg} -d rbpg_src -c \"DELETE FROM t WHERE id=1\" && PGPASSWORD=rbtest '{servers.Env["PGBIN"]}/pg_dump' -h 127.0.0.1 -p {port} -U postgres -Ft -f '{dump}' rbpg_src");
            Assert.True(Restore("PostgreSQL", dump, port, "postgres", "rbtest"), File.ReadAllText(Manager.LogFile));
            Assert.Equal("two", DbServers.Sh($"{pg} -d rbpg_sales -c \"SELECT string_agg(name, ',' ORDER BY id) FROM t\"").Trim());
        }

        [Fact]
        public void PostgreSqlRestore_EndsWhenTheClientWritesMoreThanAPipeHolds()
        {
            // a database of 1500 tables: pg_restore --verbose writes some 150 KB to stderr while it loads them
            string port = servers.Env["PGPORT"], pg = $"PGPASSWORD=rbtest '{servers.Env["PGBIN"]}/psql' -h 127.0.0.1 -p {port} -U postgres -v ON_ERROR_STOP=1 -Atq";
            string dump = Path.Combine(work, "rbpg_many.pgsql");
            DbServers.Sh($"{pg} -d postgres -c 'CREATE DATABASE rbpg_manysrc' && {pg} -d rbpg_manysrc -c \"DO \\$\\$ BEGIN FOR i IN 1..1500 LOOP EXECUTE format('CREATE TABLE t%s(id int)', i); END LOOP; END \\$\\$\"" +
                         $" && PGPASSWORD=rbtest '{servers.Env["PGBIN"]}/pg_dump' -h 127.0.0.1 -p {port} -U postgres -Ft -f '{dump}' rbpg_manysrc", 300);

            bool restored = false;
            var run = new System.Threading.Thread(() => restored = Restore("PostgreSQL", dump, port, "postgres", "rbtest")) { IsBackground = true };
            run.Start();
            Assert.True(run.Join(TimeSpan.FromMinutes(5)), "the restore still waits for pg_restore");
            Assert.True(restored, File.ReadAllText(Manager.LogFile));
            Assert.Equal("1500", DbServers.Sh($"{pg} -d rbpg_many -c \"SELECT count(*) FROM pg_tables WHERE schemaname = 'public'\"").Trim());
        }

        [Fact]
        public void MySqlRestore_LoadsTheDumpIntoADatabaseOfItsName()
        {
            string port = servers.Env["MYPORT"], my = $"mariadb --no-defaults -h 127.0.0.1 -P {port} -u rbtest -prbtest -N";
            string dump = Path.Combine(work, "rbmy_sales.sql");
            DbServers.Sh($"{my} -e \"CREATE DATABASE rbmy_src; CREATE TABLE rbmy_src.t(id int, name text); INSERT INTO rbmy_src.t VALUES (1,'one'),(2,'two')\"" +
                         $" && mysqldump --no-defaults -h 127.0.0.1 -P {port} -u rbtest -prbtest rbmy_src > '{dump}'");
            // the batch's client line names no server: the local one is found from the environment
            Environment.SetEnvironmentVariable("MYSQL_HOST", "127.0.0.1");
            Environment.SetEnvironmentVariable("MYSQL_TCP_PORT", port);
            try
            {
                Assert.True(Restore("MySQL", dump, port, "rbtest", "rbtest"), File.ReadAllText(Manager.LogFile));
            }
            finally
            {
                Environment.SetEnvironmentVariable("MYSQL_HOST", null);
                Environment.SetEnvironmentVariable("MYSQL_TCP_PORT", null);
            }
            Assert.Equal("one,two", DbServers.Sh($"{my} -e \"SELECT group_concat(name ORDER BY id) FROM rbmy_sales.t\"").Trim());
            Assert.False(File.Exists(dump));
        }

        [Fact]
        public void SqlServerRestore_RunsTheRestoreQueryThroughSqlClient()
        {
            // the server's one instance, listed as SQL Server lists it; its data folder under the test's own
            string backup = Path.Combine(work, "sales.zip"), sqlPath = RKey.SQL_Path;
            using (var zip = new Ionic.Zip.ZipFile(backup)) { zip.AddEntry("sales.rbsql", "backup"); zip.Save(); }
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server"))
                key.SetValue("InstalledInstances", new[] { "MSSQLSERVER" }, RegistryValueKind.MultiString);
            RKey.SQL_Path = work;
            try
            {
                Assert.False(Restore(new Set_Names { SetID = 81, SQLInstance = Environment.MachineName, SQLUser = "sa", SQLPass = "x" },
                    new RestoreList { Plugin = "SQL Server", OrigName = @"C:\Data\sales.bak", DCMP_DEST = backup }, "RestoreSQLDB", 7L));
            }
            finally
            {
                RKey.SQL_Path = sqlPath;
                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server"))
                    key.DeleteValue("InstalledInstances");
            }
            string log = File.ReadAllText(Manager.LogFile);
            // the stand-in grants no licence, so UnZip_File answers false and the query is run with an empty disk path
            Assert.Contains("sQuery - RESTORE DATABASE [sales]  FROM DISK = N''  WITH REPLACE", log);
            Assert.Contains("Excp(ExecQuery)", log);
            Assert.Contains("Database restore failed - sales", log);
        }

        [Fact]
        public void ExchangeRestore_ConnectsThroughTheExchangePowerShellSession()
        {
            // the plug-in's settings (Exchange 2010, plain credentials); no redirect folder: the restore goes to the server
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\" + RKey.REMOTE_BACKUP_EXCHANGE_SERVER))
                foreach (var v in new[] { "ServerName=exch01", "UNEncrypt=true", @"Username=corp\admin", "Password=pw", "exch2010=true" })
                    key.SetValue(v.Split('=')[0], v.Split('=')[1]);
            Filters.Restore_Location = Filters.EXCH_REDIRECT_LOCATION = "";
            string temp = Preferences.TempPath;
            Preferences.TempPath = @"C:\Temp\Rbackup\"; // the program's default
            Counters.ExchRestoreCount = 1; // the pipeline counts the item before the call
            try
            {
                // true: the restore failed
                Assert.True(Restore(new Set_Names { SetID = 81 }, new RestoreList { Plugin = "Exchange Server", File = "Bob", OrigName = @"C:\Temp\Exchange Server\MailBoxes\Bob.rbexag" }, "ExchangeRestore", 7L));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\" + RKey.REMOTE_BACKUP_EXCHANGE_SERVER);
                Counters.ExchRestoreCount = 0;
                Preferences.TempPath = temp;
            }
            string log = File.ReadAllText(Manager.LogFile);
            Assert.True(log.Contains("Exchange 2010 detected") && log.Contains(@"strUser : corp.local\admin"), log);
            Assert.True(log.Contains("Error connecting to Exchange 2010: "), log);
            Assert.Contains("System.Management.Automation", log); // Windows PowerShell, which opens the runspace, is not here
        }

        [Fact]
        public void ExchangeRestore_ToARedirectFolder_MovesThePst_AndFailsWhereItCannot()
        {
            // a redirect folder: the unpacked mailbox is moved there as a PST; a second restore finds the first one's PST in its way
            string folder = Path.Combine(work, "pst"), unpacked = Path.Combine(work, "Bob.rbexag"), pst = Path.Combine(folder, "Bob.pst");
            var item = new RestoreList { Plugin = "Exchange Server", File = "Bob", OrigName = @"C:\Temp\Exchange Server\MailBoxes\Bob.rbexag", DCMP_DEST = unpacked };
            Filters.EXCH_REDIRECT_LOCATION = folder;
            Counters.ExchRestoreCount = 1;
            try
            {
                File.WriteAllText(unpacked, "first");
                Assert.False(Restore(new Set_Names { SetID = 81 }, item, "ExchangeRestore", 7L)); // false: restored
                Assert.Equal("first", File.ReadAllText(pst));

                File.WriteAllText(unpacked, "second");
                item.EXCH_STAGE = 0;
                Assert.True(Restore(new Set_Names { SetID = 81 }, item, "ExchangeRestore", 7L)); // true: the move failed
                Assert.Equal("first", File.ReadAllText(pst));
            }
            finally
            {
                Filters.EXCH_REDIRECT_LOCATION = "";
                Counters.ExchRestoreCount = 0;
            }
        }

        [Fact]
        public void HyperVRestore_ImportsTheMachineThroughPowerShell()
        {
            // a full backup's files all placed: the pipeline passes the .vmcx's path and no differential
            var item = new RestoreList { Plugin = "Hyperv", File = "VM1", OrigName = @"C:\Temp\VM1\Virtual Machines\1.vmcx" };
            Assert.False(Restore(new Set_Names { SetID = 81 }, item, "RestoreHyperVMachine", item, "VM1", item.OrigName, ""));
            string log = File.ReadAllText(Manager.LogFile);
            Assert.True(log.Contains("Hyperv: sDiffVmcxPath is empty."), log);
            Assert.Contains("Hyperv: HV_Status - Failed: ", log); // powershell.exe (Import-VM) is not on this machine
        }

        [Fact]
        public void FullImageRestore_StartsTheImageRestoreTool()
        {
            // the downloaded image of D:, and the BMR tool where the settings name it: a file, but no program this machine runs
            string image = Path.Combine(work, "D.vhd"), tool = Path.Combine(work, "rbBMR.exe"), settings = @"SOFTWARE\" + RKey.REMOTE_BACKUP_SETTINGS;
            File.WriteAllText(image, "vhd");
            File.WriteAllText(tool, "");
            using (var key = Registry.LocalMachine.CreateSubKey(settings)) key.SetValue("bmrFilePath", tool);
            try
            {
                Assert.False(Restore(new Set_Names { SetID = 81 }, new RestoreList { Plugin = "Full Image Backup", OrigName = "D:.vhd", DCMP_DEST = image }, "FIBRestore", 7L));
            }
            finally
            {
                using (var key = Registry.LocalMachine.CreateSubKey(settings)) key.DeleteValue("bmrFilePath");
            }
            string log = File.ReadAllText(Manager.LogFile);
            Assert.True(log.Contains("BMR-ExePath      : " + tool) && log.Contains("BMR-VolumeName   : D:\n"), log);
            Assert.Contains("Volume Restore failed - 2 => D:.vhd", log); // 2: the tool could not be started
        }
    }
}
