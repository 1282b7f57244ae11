/*
 * Wraps the Exchange management cmdlets in typed calls, and every one of them goes through Run.
 * Run opens one imported remote session on first use and turns each returned object into a
 * dictionary of property names to text. The list methods read those rows into Mailbox,
 * MailboxFolder or MailboxRequest objects. The export and import methods build a cmdlet line,
 * return it through their ref parameter and parse the request objects that come back. The runspace
 * and the PowerShell instance are the shared state: Connect creates them together, Close_RunSpace
 * releases them together, and the next call after that reconnects.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;

namespace Exchange.Mailbox.Backup
{
    /// <summary>
    /// Runs the Exchange 2010 management cmdlets on a server through PowerShell remoting: a local
    /// runspace opens a session to http://server/PowerShell/ with the user and password given, imports
    /// it, and every call runs one command line on it. The first call opens the session.
    /// The PowerShell types stay inside the method bodies, so the class loads where
    /// System.Management.Automation is missing and fails only when a command is run.
    /// </summary>
    public class RemoteExec
    {
        /// <summary>
        /// Kept as given so that Connect can build a fresh credential each time a session is opened
        /// again after Close_RunSpace.
        /// </summary>
        private readonly string m_Server;
        private readonly string m_User;
        private readonly string m_Password;
        /// <summary>
        /// Both fields stay null until Connect succeeds, and they are set together, so a null
        /// m_PowerShell means no session is open.
        /// </summary>
        private IDisposable m_Runspace;   // Runspace
        private IDisposable m_PowerShell; // PowerShell, one instance for all calls

        public RemoteExec(string server, string user, string password)
        {
            m_Server = server;
            m_User = user;
            m_Password = password;
        }

        public IEnumerable<string> GetExchangeServers()
        {
            List<string> servers = new List<string>();
            foreach (Dictionary<string, string> row in Run("Get-ExchangeServer | Where-Object { $_.IsHubTransportServer }", "Name"))
                servers.Add(row["Name"]);
            return servers;
        }

        public IList<Mailbox> GetMailboxes(string server)
        {
            List<Mailbox> list = new List<Mailbox>();
            // -ResultSize Unlimited makes Get-Mailbox return every mailbox instead of stopping at
            // its default limit.
            foreach (Dictionary<string, string> row in Run("Get-Mailbox -Server " + Quote(server) + " -ResultSize Unlimited", "Name", "Alias"))
                list.Add(new Mailbox { Name = row["Name"], Alias = row["Alias"] });
            return list;
        }

        public IList<MailboxFolder> GetMailBoxFolders(string mailbox)
        {
            List<MailboxFolder> list = new List<MailboxFolder>();
            foreach (Dictionary<string, string> row in Run("Get-MailboxFolderStatistics -Identity " + Quote(mailbox), "Name"))
                list.Add(new MailboxFolder { Name = row["Name"] });
            return list;
        }

        public IEnumerable<MailboxRequest> GetAllBackupRequest()
        {
            return Requests("Get-MailboxExportRequest");
        }

        public IEnumerable<MailboxRequest> GetAllRestoreRequest()
        {
            return Requests("Get-MailboxImportRequest");
        }

        public void RemoveAllBackupRequest(string guid)
        {
            // Removes each export request whose RequestGuid equals the given text, and
            // -Confirm:$false keeps the cmdlet from stopping to ask first.
            Run("Get-MailboxExportRequest | Where-Object { $_.RequestGuid -eq '" + guid + "' } | Remove-MailboxExportRequest -Confirm:$false");
        }

        public void RemoveAllImportRequest(string guid)
        {
            Run("Get-MailboxImportRequest | Where-Object { $_.RequestGuid -eq '" + guid + "' } | Remove-MailboxImportRequest -Confirm:$false");
        }

        /// <summary>
        /// The command is written to the ref parameter before Requests runs it, so the caller holds
        /// the exact line even when Run throws.
        /// </summary>
        public IList<MailboxRequest> CreateFullBackupRequest(string mailbox, string filePath, ref string command)
        {
            return Requests(command = ExportCommand(mailbox, filePath));
        }

        public IList<MailboxRequest> CreateFullBackupRequestWithExcludeFilter(string mailbox, string excludeFolders, string filePath, ref string command)
        {
            // With excludeFolders given as ",Deleted Items,Junk E-Mail" in quotes, this appends
            // -ExcludeFolders "Deleted Items","Junk E-Mail" to the export line.
            return Requests(command = ExportCommand(mailbox, filePath) + " -ExcludeFolders " + FolderList(excludeFolders));
        }

        public IList<MailboxRequest> CreateFullBackupRequestWithIncludeFilter(string mailbox, string includeFolders, string filePath, ref string command)
        {
            return Requests(command = ExportCommand(mailbox, filePath) + " -IncludeFolders " + FolderList(includeFolders));
        }

        public IList<MailboxRequest> CreateIncrementalBackupRequest(string mailbox, string filePath, DateTime from, DateTime to, ref string command)
        {
            // Only items received strictly between from and to are exported, so an item received
            // exactly at either bound is left out.
            return Requests(command = ExportCommand(mailbox, filePath) + DateFilter(from, to));
        }

        public IList<MailboxRequest> CreateIncrementalBackupRequestWithExcludeFilter(string mailbox, string excludeFolders, string filePath, DateTime from, DateTime to, ref string command)
        {
            return Requests(command = ExportCommand(mailbox, filePath) + " -ExcludeFolders " + FolderList(excludeFolders) + DateFilter(from, to));
        }

        public IList<MailboxRequest> CreateIncrementalBackupRequestIncludeWithFilter(string mailbox, string includeFolders, string filePath, DateTime from, DateTime to, ref string command)
        {
            return Requests(command = ExportCommand(mailbox, filePath) + " -IncludeFolders " + FolderList(includeFolders) + DateFilter(from, to));
        }

        public IList<MailboxRequest> CreateImportBackupRequest(string mailbox, string filePath, ref string command)
        {
            // As with exports, filePath is appended unchanged, so a path containing spaces must
            // already carry its quotes.
            return Requests(command = "New-MailboxImportRequest -Mailbox " + Quote(mailbox) + " -FilePath " + filePath);
        }

        /// <summary>Ends the remote session and closes the runspace; the next call opens a new one.</summary>
        public void Close_RunSpace()
        {
            // The remote session is removed while the PowerShell instance can still run commands,
            // and a failure there is swallowed so both objects still get disposed.
            if (m_PowerShell != null)
            {
                try { Run("Remove-PSSession $ExchSession"); } catch (Exception) { }
                m_PowerShell.Dispose();
                m_PowerShell = null;
            }
            if (m_Runspace != null)
            {
                m_Runspace.Dispose();
                m_Runspace = null;
            }
        }

        // The file path comes quoted from the session.
        private static string ExportCommand(string mailbox, string filePath)
        {
            return "New-MailboxExportRequest -Mailbox " + Quote(mailbox) + " -FilePath " + filePath;
        }

        private static string DateFilter(DateTime from, DateTime to)
        {
            // InvariantCulture writes the times month first (MM/dd/yyyy HH:mm:ss) whatever the
            // machine's culture is.
            return " -ContentFilter \"(Received -gt '" + from.ToString(CultureInfo.InvariantCulture) + "') -and (Received -lt '" + to.ToString(CultureInfo.InvariantCulture) + "')\"";
        }

        private static string Quote(string value)
        {
            // Quotes at either end are stripped before one pair is added, so John and "John" both
            // become "John"; quotes inside the value stay.
            return "\"" + value.Trim('"') + "\"";
        }

        // The session gives folder lists as one quoted, comma-separated string (",Deleted Items,Junk E-Mail");
        // the cmdlets take a list: "Deleted Items","Junk E-Mail".
        private static string FolderList(string folders)
        {
            List<string> list = new List<string>();
            // The quoted text ",Deleted Items,Junk E-Mail" loses its outer quotes and splits into
            // "", "Deleted Items" and "Junk E-Mail", and the blank piece is dropped. An empty
            // input gives an empty string.
            foreach (string folder in folders.Trim('"').Split(','))
                if (folder.Trim() != "")
                    list.Add(Quote(folder.Trim()));
            return string.Join(",", list.ToArray());
        }

        private IList<MailboxRequest> Requests(string command)
        {
            List<MailboxRequest> list = new List<MailboxRequest>();
            // An empty RequestGuid becomes Guid.Empty, and any other text that is not a guid makes
            // the Guid constructor throw.
            foreach (Dictionary<string, string> row in Run(command, "Status", "Mailbox", "RequestGuid"))
                list.Add(new MailboxRequest { Status = row["Status"], Mailbox = row["Mailbox"], RequestGuid = row["RequestGuid"] == "" ? Guid.Empty : new Guid(row["RequestGuid"]) });
            return list;
        }

        /// <summary>
        /// Runs one command line in the Exchange session and gives back, for each object it returns, the
        /// named properties as text. The first error the command writes is thrown with its message.
        /// </summary>
        protected virtual IList<Dictionary<string, string>> Run(string command, params string[] properties)
        {
            // Connect either sets both fields or throws with both still null, so after a failed
            // connect the next call tries again.
            if (m_PowerShell == null)
                Connect();

            PowerShell ps = (PowerShell)m_PowerShell;
            // The one instance serves every call, so the previous commands and error records are
            // cleared; otherwise commands would pile up and an old error would be thrown again.
            ps.Commands.Clear();
            ps.Streams.Error.Clear();
            ps.AddScript(command);
            Collection<PSObject> results = ps.Invoke();
            // Only the first error is reported, and the objects that came back are discarded.
            if (ps.Streams.Error.Count > 0)
                throw new Exception(ps.Streams.Error[0].Exception.Message);

            List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
            foreach (PSObject result in results)
            {
                Dictionary<string, string> row = new Dictionary<string, string>();
                // A property that is missing or null gives an empty string, and when no names are
                // asked for, each row is an empty dictionary.
                foreach (string name in properties)
                {
                    PSPropertyInfo prop = result.Properties[name];
                    row[name] = (prop == null || prop.Value == null) ? "" : prop.Value.ToString();
                }
                rows.Add(row);
            }
            return rows;
        }

        private void Connect()
        {
            // PSCredential takes the password as a SecureString, so the stored text is copied into
            // one character by character.
            SecureString password = new SecureString();
            foreach (char c in m_Password)
                password.AppendChar(c);

            Runspace runspace = RunspaceFactory.CreateRunspace();
            runspace.Open();
            PowerShell ps = PowerShell.Create();
            ps.Runspace = runspace;
            try
            {
                ps.AddCommand("New-PSSession")
                    .AddParameter("ConfigurationName", "Microsoft.Exchange")
                    .AddParameter("ConnectionUri", new Uri("http://" + m_Server + "/PowerShell/"))
                    .AddParameter("Credential", new PSCredential(m_User, password))
                    .AddParameter("Authentication", "Kerberos");
                Collection<PSObject> session = ps.Invoke();
                if (ps.Streams.Error.Count > 0 || session.Count == 0)
                    throw new Exception(ps.Streams.Error.Count > 0 ? ps.Streams.Error[0].Exception.Message : "No session to " + m_Server);

                // Stored as $ExchSession so that later scripts can refer to it: the import below
                // and Remove-PSSession in Close_RunSpace.
                runspace.SessionStateProxy.SetVariable("ExchSession", session[0]);
                ps.Commands.Clear();
                // Importing makes the remote cmdlets callable as local commands, and -AllowClobber
                // lets them replace commands that have the same name.
                ps.AddScript("Import-PSSession $ExchSession -AllowClobber -DisableNameChecking | Out-Null");
                ps.Invoke();
                if (ps.Streams.Error.Count > 0)
                    throw new Exception(ps.Streams.Error[0].Exception.Message);
            }
            catch (Exception)
            {
                // On any failure both objects are disposed and the exception is rethrown, so the
                // fields stay null.
                ps.Dispose();
                runspace.Dispose();
                throw;
            }
            m_Runspace = runspace;
            m_PowerShell = ps;
        }
    }
}
