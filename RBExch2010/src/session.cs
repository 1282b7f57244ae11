/*
 * Runs one Exchange mailbox backup or restore for the plug-in's host: it turns an item path into a
 * mailbox alias and an optional top-level folder, publishes the temp folder as
 * \\ServerName\ExchTemp, and starts an export or import request on a background thread. Results
 * are not returned; a System.Timers timer polls the request, or an INI file written by a helper
 * executable, and sets the flags the caller reads through isBackupRunning, isBackupSuccess,
 * hasBackupErrors and their restore counterparts. GetExchangeServers builds the RemoteExec
 * connection that every Exchange call uses, so server, credentials and log paths are set and it
 * runs before mailboxes are listed or a job starts.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.Threading;
using System.Collections;
using System.IO;
using Microsoft.Win32;
using Microsoft.VisualBasic;
using System.Management;
using System.Diagnostics;
using System.Data;

using System.Globalization;

namespace RBExch2010
{
    public class session
    {
        #region CONSTANTS
        /// <summary>
        /// Log-type selectors passed to clsLog.WriteLog, matching its choice of 0 session, 1
        /// backup, 2 restore.
        /// </summary>
        const int SESSION_LOG = 0;
        const int BACKUP_LOG = 1;
        const int RESTORE_LOG = 2;
        #endregion CONSTANTS

        #region PRIVATE VARAIBLES
        /// <summary>
        /// Text the caller gets from sessionerror(); each Start method clears it, and the worker
        /// threads and timer callbacks overwrite it when a job fails.
        /// </summary>
        private string strSessionError = "";
        /// <summary>
        /// Exchange host and credentials from ExchServerName, ExchUsername and ExchPassword;
        /// GetExchangeServers builds RemoteExec from them, and the helper-driven restore copies
        /// them into ImportStatus.ini.
        /// </summary>
        private string ServerName;
        private string Username;
        private string Password;
        /// <summary>
        /// UNC form \\ServerName\ExchTemp of the temp folder; backups are written beneath it and
        /// RunRestore maps a local file path onto it.
        /// </summary>
        private string TempPathShare;
        /// <summary>
        /// Local temp folder, the catalog temp path ending in Exchange Server\. getMailboxName and
        /// RunRestore cut it off the front of item paths by length; while it is null,
        /// getMailboxName's Contains call throws and it returns an empty alias.
        /// </summary>
        private string ExchTempPath;

        /// <summary>
        /// True while GetMailBoxes(string, string) builds a listing; IsProcessing() reports it as
        /// "True" or "False".
        /// </summary>
        private bool bIsProcessing = false;
        /// <summary>
        /// Set by GetMailBoxes(): true before the fetch, false if it throws. While it is true the
        /// Start methods reuse ExchMailBoxes instead of fetching again.
        /// </summary>
        private bool bMailboxesAvailable = false;

        /// <summary>
        /// Backup state: InProgress holds from StartBackup until a failure path or a status check
        /// sees the request end; Successful is set only when the request is seen as finished;
        /// HasErrors on any failure. They are written from the caller's thread, BackupThread and
        /// timer threads.
        /// </summary>
        private bool bBackupInProgress = false;
        private bool bBackupHasErrors = false;
        private bool bBackupSuccessful = false;

        /// <summary>
        /// Restore counterparts of the backup flags, moved by StartRestore, RunRestore and the two
        /// restore status checks. bRestore only picks the restore log over the backup log in
        /// AddDebugMessage and is set through IsRestore.
        /// </summary>
        private bool bRestoreInProgress = false;
        private bool bRestoreHasErrors = false;
        private bool bRestoreSucessful = false;
        private bool bRestore = false;

        /// <summary>
        /// Guid of the current export or import request, set when RemoteExec returns the new
        /// request or, in the helper-driven backup, taken by OnStatusCheck from a request matched
        /// by mailbox name; the direct-path status checks compare against it.
        /// </summary>
        private Guid RequestID;

        /// <summary>
        /// One worker thread per job; each Start call replaces the field with a new thread.
        /// </summary>
        private Thread BackupThread;
        private Thread RestoreThread;

        /// <summary>
        /// ExcludeFolderList and strExcludeList come from the registry in LoadExcludeList.
        /// bMailboxLevel and IncludeFolder are reset by getMailboxName on each Start: a whole
        /// mailbox, or one top-level folder name from the item path, which RunBackup later wraps in
        /// quotes in place.
        /// </summary>
        private string[] ExcludeFolderList;
        private string strExcludeList;
        private bool bMailboxLevel;
        private string IncludeFolder;

        /// <summary>
        /// True once LoadExcludeList built a filter; RunBackup then uses the exclude-filter
        /// variants for whole-mailbox backups.
        /// </summary>
        private bool bExcludeListAvailable = false;

        private AD_ShareUtil shareutil = new AD_ShareUtil();
        /// <summary>
        /// Created only by GetExchangeServers; every Exchange query, request and status poll goes
        /// through it.
        /// </summary>
        private Exchange.Mailbox.Backup.RemoteExec m_RExec;

        /// <summary>
        /// Mailboxes from the last GetMailBoxes fetch, used to map a display name (Mailbox.Name) to
        /// the alias passed to Exchange commands.
        /// </summary>
        private IList<Exchange.Mailbox.Backup.Mailbox> ExchMailBoxes;

        /// <summary>
        /// Copies of the log settings; each property setter also pushes the value into clsLog's
        /// static fields, which WriteLog reads.
        /// </summary>
        private int intLogLevel = 0;
        private string strBackupLog;
        private string strSessionLog;
        private string strVersion;
        private string strRestoreLog;

        /// <summary>
        /// bShareAvailable holds the result of the last share creation; lngSetID is the backup set
        /// passed to DBModule.CheckBackupType to find the item's last catalog entry.
        /// </summary>
        private bool bShareAvailable = false;
        private long lngSetID;

        /// <summary>
        /// Every message given to AddDebugMessage, kept for the session's lifetime and joined by
        /// Messages().
        /// </summary>
        private List<Exchange.Mailbox.Backup.DebugMessage> m_DebugMsg = new List<Exchange.Mailbox.Backup.DebugMessage>();

        /// <summary>
        /// RunBackup and RunRestore create a new timer per request; the handler stops it by setting
        /// Enabled to false once the request ends.
        /// </summary>
        private System.Timers.Timer StatusCheckTimer;
        #endregion PRIVATE VARAIBLES

        /// <summary>
        /// Only the exclude list is read here; server, credentials, paths and SetID arrive later
        /// through properties.
        /// </summary>
        public session()
        {
            LoadExcludeList();
        }

        /// <summary>
        /// Reads ExcludeItems from the plug-in's registry key, trying the native view and then
        /// Wow6432Node, as colon-separated folder names: "Junk Email:Deleted Items" becomes two
        /// entries and the filter ",Junk Email,Deleted Items" inside double quotes. A missing key
        /// throws inside the try and leaves the filter off.
        /// </summary>
        private void LoadExcludeList()
        {
            try
            {
                RegistryKey ThisKey = null;
                // The key is opened for writing, so without write access the open throws and the
                // catch turns the filter off.
                ThisKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\FennoVik, Inc.\Remote Backup\Plugins\Exchange Server", true);

                if (ThisKey == null)
                {
                    ThisKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\FennoVik, Inc.\Remote Backup\Plugins\Exchange Server\", true);
                }

                // An absent value comes back null and Convert.ToString turns it into "", which
                // skips the filter.
                string regval = Convert.ToString(ThisKey.GetValue("ExcludeItems"));
                if (regval != "")
                {
                    ExcludeFolderList = Strings.Split(regval, ":", -1, CompareMethod.Text);
                    strExcludeList = GetExcludeString(ExcludeFolderList);
                    if (strExcludeList != "")
                    {
                        bExcludeListAvailable = true;
                    }
                }
            }
            catch (Exception Ex)
            {
                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Error, "Error in LoadExcludeList, " + Ex.Message);
                bExcludeListAvailable = false;
            }
        }
        bool isUKFormat = false;
        /// <summary>
        /// Reads TZone from the plug-in key; "uk" in any case, spaces trimmed, sets isUKFormat and
        /// returns true. This method only ever raises the field, so RunBackup clears it before each
        /// call. A missing key or value returns false.
        /// </summary>
        private bool IsUK()
        {
            try
            {
                RegistryKey ThisKey = null;
                ThisKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\FennoVik, Inc.\Remote Backup\Plugins\Exchange Server", true);

                if (ThisKey == null)
                {
                    ThisKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\FennoVik, Inc.\Remote Backup\Plugins\Exchange Server\", true);
                }

                string regval;
                try
                {
                    regval = Convert.ToString(ThisKey.GetValue("TZone"));
                    if (regval == "")
                    {
                        return false;
                    }
                    else if (regval.ToLower().Trim() == "uk")
                    {
                        isUKFormat = true;
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
            catch (Exception Ex)
            {
                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Error, "Error in IsUK, " + Ex.Message);
                return false;
            }
        }

        /// <summary>
        /// True only when the plug-in key's OverrideTempShare value reads "true" in any case with
        /// spaces trimmed; callers then take \\ServerName\ExchTemp as already shared and skip
        /// deleting and creating it. A missing key, value or a registry error gives false.
        /// </summary>
        private bool OverrideTempShare()
        {
            try
            {
                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "Calling OverrideTempShare()");
                RegistryKey ThisKey = null;
                ThisKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\FennoVik, Inc.\Remote Backup\Plugins\Exchange Server", true);

                if (ThisKey == null)
                {
                    ThisKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\FennoVik, Inc.\Remote Backup\Plugins\Exchange Server\", true);
                }

                string regval;
                try
                {
                    regval = Convert.ToString(ThisKey.GetValue("OverrideTempShare"));
                    AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "OverrideTempShare() --> strShare : " + regval.ToString());
                    if (regval == "")
                    {
                        return false;
                    }
                    else if (regval.ToLower().Trim() == "true")
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
            catch (Exception Ex)
            {
                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Error, "Error in OverrideTempShare, " + Ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Prefixes each name with a comma and wraps the result in double quotes: names A and B
        /// give ,A,B between quote characters. The leading comma stays, and an empty array gives
        /// just the two quotes.
        /// </summary>
        private string GetExcludeString(string[] listitems)
        {
            string strExcludeString = "";
            try
            {
                string strResult = "";
                foreach (string foldername in listitems)
                {
                    strResult += "," + foldername;
                }
                strExcludeString = "\"" + strResult + "\"";

                return strExcludeString;
            }
            catch
            {
                return strExcludeString;
            }
        }

        /// <summary>
        /// Creates the RemoteExec connection from ServerName and the credentials, replacing any
        /// earlier one, and returns the first server name it lists; null when it lists none, ""
        /// when anything throws.
        /// </summary>
        public string GetExchangeServers()
        {
            try
            {
                string HubServer = null;
                m_RExec = new Exchange.Mailbox.Backup.RemoteExec(ServerName, Username, Password);
                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Session, "Getting Exchange Server");
                foreach (string HubTransportServer in m_RExec.GetExchangeServers())
                {
                    HubServer = HubTransportServer;

                    return HubServer;
                }

                return HubServer;
            }
            catch (Exception Ex)
            {
                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Error, Ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Publishes the temp folder as \\ServerName\ExchTemp and records its local path in
        /// ExchTempPath. Unless overridden, it deletes an existing ExchTemp share and creates the
        /// share on ServerName over the catalog temp path minus its trailing backslash, e.g.
        /// C:\Temp\Rbackup\Exchange Server\ becomes C:\Temp\Rbackup\Exchange Server.
        /// CreateNetworkShare also counts an existing share as success.
        /// </summary>
        public bool CheckTempShare()
        {
            try
            {
                string TempPath = "";
                TempPath = DBModule.GetTempPath();
                // The override branch leaves ExchTempPath unchanged, so it keeps whatever the
                // ExchTemp property or an earlier call set.
                if (OverrideTempShare())
                {
                    AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "OverrideTempShare : True");
                    TempPathShare = @"\\" + ServerName + @"\ExchTemp";
                    return true;
                }
                else
                {
                    AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "OverrideTempShare : False");
                    // The return code is ignored; if WMI cannot bind the share, for example when
                    // none exists yet, DeleteShare throws and the catch below creates the share
                    // the same way.
                    DeleteShare("ExchTemp");
                    ExchTempPath = TempPath;

                    bShareAvailable = shareutil.CreateNetworkShare(ServerName, UnAppendBS(ExchTempPath), "ExchTemp", "Exchange Temp");
                    TempPathShare = @"\\" + ServerName + @"\ExchTemp";
                    if (!bShareAvailable)
                    {
                        AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Error, "Exchange Temp Share path not available");
                    }
                    return bShareAvailable;
                }
            }
            catch (Exception)
            {
                string TempPath = "";
                TempPath = DBModule.GetTempPath();
                ExchTempPath = TempPath;

                bShareAvailable = shareutil.CreateNetworkShare(ServerName, UnAppendBS(ExchTempPath), "ExchTemp", "Exchange Temp");
                TempPathShare = @"\\" + ServerName + @"\ExchTemp";
                if (!bShareAvailable)
                {
                    AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Error, "Exchange Temp Share path not available..");
                }
                return bShareAvailable;
            }
        }

        /// <summary>
        /// Calls Win32_Share.Delete in the root\cimv2 namespace of the machine this runs on and
        /// returns its code, 0 on success. The share name is placed inside single quotes in the WMI
        /// object path as given.
        /// </summary>
        public static int DeleteShare(string shareName)
        {
            using (ManagementObject share = new ManagementObject("root\\cimv2", "Win32_Share.Name='" + shareName + "'", null))
            {
                ManagementBaseObject outParams = share.InvokeMethod("delete", null, null);
                return (int)((uint)outParams.Properties["ReturnValue"].Value);
            }
        }

        /// <summary>
        /// Answers the host's browse requests. strObj "MailBoxes" with an empty or null path lists
        /// mailbox display names; a path without "/" is taken as a display name and that mailbox's
        /// folders are listed. Other input returns the one-entry placeholder "No Objects Found",
        /// and an exception returns null.
        /// </summary>
        public string[] GetMailBoxes(string strObj, string strExchPath)
        {
            string[] Templist = null;
            string[] EmailBoxes = new string[1];
            EmailBoxes[0] = "No Objects Found";

            // Refetched on every call, so the lookups below and later getMailboxName calls see the
            // current list; a failed fetch leaves null, the Count or loop throws, and the method
            // returns null.
            ExchMailBoxes = GetMailBoxes();
            try
            {
                if (strObj == "MailBoxes")
                {
                    if (strExchPath == null || strExchPath == "")
                    {
                        int i = 0;
                        AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Session, "Getting Exchange mailboxes");
                        bIsProcessing = true;
                        // Counting first sizes the array exactly: five mailboxes, one of them
                        // named with DiscoverySearchMailbox, give a four-entry array filled in
                        // list order.
                        Templist = new string[System.Linq.Enumerable.Count(ExchMailBoxes, m => !m.Name.Contains("DiscoverySearchMailbox"))];
                        foreach (Exchange.Mailbox.Backup.Mailbox Mailbox in ExchMailBoxes)
                        {
                            if (!Mailbox.Name.Contains("DiscoverySearchMailbox"))
                            {
                                Templist[i] = Mailbox.Name;
                                i++;
                            }
                        }
                        bIsProcessing = false;
                        return Templist;
                    }
                }

                // Both null returns the placeholder; a null path with any other strObj reaches
                // strExchPath.Contains below, throws and returns null.
                if (strObj == null && strExchPath == null) { return EmailBoxes; }

                // An empty path, or one containing "/", gets the placeholder.
                if (strExchPath != "" && !strExchPath.Contains(@"/"))
                {
                    int i = 0;
                    string strMailboxname = null;
                    AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Session, "Getting Exchange Folders for " + strExchPath);
                    bIsProcessing = true;
                    foreach (Exchange.Mailbox.Backup.Mailbox m in ExchMailBoxes)
                    {
                        if (m.Name == strExchPath)
                        {
                            strMailboxname = m.Alias;
                            break;
                        }
                    }
                    // A display name with no match leaves Templist null, which is returned as it
                    // is.
                    if (strMailboxname != null)
                    {
                        strMailboxname = "\"" + strMailboxname + "\"";
                        // The alias goes to RemoteExec wrapped in double quotes, and folder names
                        // are copied in the order RemoteExec returns them.
                        System.Collections.Generic.IList<Exchange.Mailbox.Backup.MailboxFolder> MbFolders = m_RExec.GetMailBoxFolders(strMailboxname);
                        Templist = new string[MbFolders.Count];
                        foreach (Exchange.Mailbox.Backup.MailboxFolder f in MbFolders)
                        {
                            Templist[i] = f.Name;
                            i++;
                        }
                        bIsProcessing = false;
                    }
                }
                else
                {
                    return EmailBoxes;
                }
                return Templist;
            }
            catch (Exception Ex)
            {
                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Error, Ex.Message);
                bIsProcessing = false;
                return null;
            }
        }

        /// <summary>
        /// Prepares one backup on the caller's thread and returns at once; the export itself starts
        /// on BackupThread. If setup fails here, the flags already show it on return: in progress
        /// false, errors true, sessionerror() set.
        /// </summary>
        public void StartBackup(string Item, string BackupFilename)
        {
            try
            {
                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Session, "Starting backup of Mailbox Item: " + Item);
                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Session, "BackupFilename: " + BackupFilename);
                bBackupHasErrors = false;
                bBackupSuccessful = false;
                bBackupInProgress = true;
                strSessionError = "";
                // Mailboxes are fetched only when no fetch has succeeded yet; that first fetch
                // also removes Completed export requests left on the server.
                if (!bMailboxesAvailable)
                {
                    ExchMailBoxes = GetMailBoxes();
                    ClearAllBackupRequests();
                }

                bool bShareCreated = false;
                // With the override set, the share is assumed and CheckTempShare is not called, so
                // ExchTempPath keeps its earlier value for getMailboxName.
                if (OverrideTempShare())
                {
                    AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "OverrideTempShare : True");
                    bShareCreated = true;
                    TempPathShare = @"\\" + ServerName + @"\ExchTemp";
                }
                else
                {
                    AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "OverrideTempShare : False");
                    bShareCreated = CheckTempShare();
                }

                // getMailboxName also sets bMailboxLevel and IncludeFolder, which the catalog
                // query and RunBackup need; sMailBxName keeps the raw item for the helper-driven
                // path and OnStatusCheck.
                string sMailboxname = getMailboxName(Item); sMailBxName = Item;


                if (bShareCreated)
                {
                    bool bFullBackup = false;
                    // The catalog is searched under the backup file path plus the alias or folder:
                    // BackupFilename D:\B and alias alee look for files LIKE D:\B\alee%. No entry,
                    // or a failed query, means a full backup; an entry leaves its newest time in
                    // DBModule.LastBackupTime.
                    if (bMailboxLevel)
                    {
                        bFullBackup = DBModule.CheckBackupType(AppendBS(BackupFilename) + sMailboxname, lngSetID);
                    }
                    else
                    {
                        bFullBackup = DBModule.CheckBackupType(AppendBS(BackupFilename) + IncludeFolder, lngSetID);
                    }

                    // The lambda reads the static DBModule.LastBackupTime when the thread runs,
                    // not when it is built; the captured locals are not changed after this point.
                    BackupThread = new Thread(new ThreadStart(() =>
                    {
                        RunBackup(sMailboxname, Item, bFullBackup, DBModule.LastBackupTime);
                    }));

                    // A background thread does not keep the process alive if the host exits
                    // mid-backup.
                    BackupThread.IsBackground = true;
                    BackupThread.Start();
                }
                else
                {
                    bBackupInProgress = false;
                    strSessionError = "Error in creating Exchange Temporary share";
                    bBackupHasErrors = true;
                }
            }
            catch (Exception Ex)
            {
                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Error, Ex.Message);
                strSessionError = Ex.Message;
                bBackupHasErrors = true;
                bBackupInProgress = false;
            }
        }
        /// <summary>
        /// Prepares a restore the way StartBackup prepares a backup and returns at once; the import
        /// starts on RestoreThread. It always calls CheckTempShare, which handles the override
        /// itself, and it leaves existing import requests on the server.
        /// </summary>
        public void StartRestore(string Item, string FilePath, string filename)
        {
            strSessionError = "";
            bRestoreSucessful = false;
            bRestoreHasErrors = false;
            try
            {
                bRestoreInProgress = true;
                if (!bMailboxesAvailable)
                {
                    ExchMailBoxes = GetMailBoxes();
                }

                // Sets bMailboxLevel and IncludeFolder from the item as for a backup; the alias is
                // passed on even when empty.
                string sMailboxname = getMailboxName(Item);
                bool bShareCreated = CheckTempShare();

                if (bShareCreated)
                {
                    RestoreThread = new Thread(new ThreadStart(() =>
                    {
                        RunRestore(sMailboxname, FilePath, filename);
                    }));
                    RestoreThread.IsBackground = true;
                    RestoreThread.Start();
                }
                else
                {
                    bRestoreInProgress = false;
                    bRestoreHasErrors = true;
                    strSessionError = "Error in creating Exchange Temporary share";
                }
            }
            catch (Exception Ex)
            {
                bRestoreInProgress = false;
                bRestoreSucessful = false;
                bRestoreHasErrors = true;
                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Error, "Error in StartRestore(), " + Ex.Message);
                strSessionError = Ex.Message;
            }
        }

        /// <summary>
        /// Runs on RestoreThread. It maps the local backup folder onto the share, then starts an
        /// import either through RemoteExec or, when BackupSetUp.ini's [NGClient] ExchResOverride
        /// is "true", through a helper executable that reads ImportStatus.ini and writes a
        /// RequestID back. PowerShell-state errors are retried up to three times, two seconds
        /// apart.
        /// </summary>
        private void RunRestore(string sItem, string Filepath, string exchFilename)
        {
            string spath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string sConfPath = AppendBS(spath) + "BackupSetUp.ini";
            INIFile oClsIniFile1 = new INIFile(sConfPath);
            // Any other value, a missing INI file or a read error keeps the direct RemoteExec
            // path.
            string sExchResOverride = "False";
            try
            {
                if (System.IO.File.Exists(sConfPath))
                {
                    sExchResOverride = oClsIniFile1.IniReadValue("NGClient", "ExchResOverride");
                }
            }
            catch (Exception)
            {

            }

            int retryCount = 0;

            try
            {

                string strCommand = String.Empty;
                // Cuts the ExchTempPath prefix off Filepath by length and appends the rest to the
                // share: ExchTempPath C:\T and Filepath C:\T\MailBoxes\Ann give start 6 and
                // MailBoxes\Ann (Mid stops at the end), so \\srv\ExchTemp\MailBoxes\Ann. The
                // prefix is not compared, so Filepath has to begin with the temp folder.
                string strTempPathShare = TempPathShare + "\\" + Strings.Mid(Filepath, Strings.Len(AppendBS(ExchTempPath)) + 1, Strings.Len(Filepath) - Strings.Len(AppendBS(ExchTempPath)) + 1);
                if (System.IO.Directory.Exists(strTempPathShare))
                {
                    string strFilepath;
                    if (bMailboxLevel)
                    {
                        // The file path is wrapped in double quotes before it is passed to the
                        // import request.
                        strFilepath = @"""" + strTempPathShare + "\\" + exchFilename + @"""";
                    }
                    else
                    {
                        strFilepath = @"""" + strTempPathShare + "\\" + exchFilename + @"""";
                    }
                    AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "Backup FilePath: " + strFilepath);

                    bool bRetry;
                    // Each pass tries once; only the PowerShell-state error sets bRetry, so at
                    // most four attempts are made.
                    do
                    {
                        bRetry = false;
                        try
                        {
                            if (sExchResOverride.ToLower() == "true")
                            {
                                string spath1 = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                                string scriptImportFile = AppendBS(spath1) + "ImportStatus.ini";
                                try
                                {
                                    // Removing the previous ImportStatus.ini means the RequestID
                                    // read after the helper exits comes from this run; a failed
                                    // delete is ignored.
                                    if (System.IO.File.Exists(scriptImportFile))
                                    {
                                        System.IO.File.Delete(scriptImportFile);
                                    }
                                }
                                catch (Exception)
                                {
                                }

                                INIFile oClsIniFile = new INIFile(scriptImportFile);

                                oClsIniFile.IniWriteValue("Exchange", "ServerName", ServerName);
                                oClsIniFile.IniWriteValue("Exchange", "Domainname", Username);
                                oClsIniFile.IniWriteValue("Exchange", "Password", Password);
                                oClsIniFile.IniWriteValue("Exchange", "ExchTempPath", ExchTempPath);
                                oClsIniFile.IniWriteValue("Exchange", "TempPathShare", TempPathShare);
                                // The helper gets the local path, Filepath plus the file name, not
                                // the share path built above.
                                oClsIniFile.IniWriteValue("Exchange", "FileName", AppendBS(Filepath) + exchFilename);
                                oClsIniFile.IniWriteValue("Exchange", "MailboxLevel", bMailboxLevel.ToString());
                                oClsIniFile.IniWriteValue("Exchange", "Mailbox", sItem.ToString());

                                ProcessStartInfo psi = new ProcessStartInfo(AppendBS(spath1) + "rbExchStatus.exe");
                                psi.UseShellExecute = true;
                                psi.CreateNoWindow = false;
                                psi.WindowStyle = ProcessWindowStyle.Hidden;

                                // WaitForExit blocks this worker thread until the helper ends; the
                                // two-second pause follows before its RequestID is read.
                                Process active = Process.Start(psi);
                                active.WaitForExit();
                                active.Close();

                                System.Threading.Thread.Sleep(2000);

                                string sReqID = "";
                                sReqID = oClsIniFile.IniReadValue("Exchange", "RequestID");

                                // A non-empty RequestID starts polling: OnAltRestoreStatusCheck
                                // reads ItemStatus from the same file every three seconds. The
                                // RequestID field is not set on this path.
                                if (sReqID != "")
                                {
                                    bRestoreInProgress = true;
                                    StatusCheckTimer = new System.Timers.Timer(3000);
                                    StatusCheckTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnAltRestoreStatusCheck);
                                    StatusCheckTimer.Start();
                                    AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "RequestID: " + sReqID);
                                }
                                else
                                {
                                    // Without a RequestID the job fails here, and null is written
                                    // over the Password entry of ImportStatus.ini.
                                    oClsIniFile.IniWriteValue("Exchange", "Password", null);
                                    bRestoreHasErrors = true;
                                    bRestoreInProgress = false;
                                    strSessionError = "Restore could not start for Mailbox: " + sItem;
                                }
                            }
                            else
                            {
                                IList<Exchange.Mailbox.Backup.MailboxRequest> ImportRequest;
                                if (bMailboxLevel)
                                {
                                    AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Session, "Starting restore of Mailbox Item: " + sItem);
                                    ImportRequest = m_RExec.CreateImportBackupRequest(sItem, strFilepath, ref strCommand);
                                }
                                else
                                {
                                    AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Session, "Starting restore of Mailbox Item: " + sItem + @"\" + IncludeFolder);
                                    ImportRequest = m_RExec.CreateImportBackupRequest(sItem, strFilepath, ref strCommand);
                                }
                                // The first returned request's guid is tracked, and
                                // OnRestoreStatusCheck matches it every three seconds. An empty
                                // list ends the job with an error and logs the command text
                                // RemoteExec reported.
                                if (ImportRequest.Count > 0)
                                {
                                    RequestID = ImportRequest[0].RequestGuid;
                                    StatusCheckTimer = new System.Timers.Timer(3000);
                                    StatusCheckTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnRestoreStatusCheck);
                                    StatusCheckTimer.Start();
                                    AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "RequestID: " + RequestID);
                                }
                                else
                                {
                                    bRestoreHasErrors = true;
                                    bRestoreInProgress = false;
                                    strSessionError = "Restore could not start for Mailbox: " + sItem;
                                    AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "CommandExecuted: " + strCommand);
                                }
                            }
                        }
                        catch (Exception Ex)
                        {
                            // Matched by message prefix; with retryCount 0, 1 and 2 the loop waits
                            // and tries again, and the fourth such failure sets the error flags.
                            if (Ex.Message.StartsWith("The state of the current PowerShell instance is not valid for this operation"))
                            {

                                if (retryCount < 3)
                                {
                                    retryCount++;
                                    System.Threading.Thread.Sleep(2000);
                                    AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "Retrying...restore attempt: " + retryCount.ToString());
                                    bRetry = true;
                                }
                                else
                                {
                                    AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Error, "Error in RunRestore(), Message: " + Ex.Message);
                                    bRestoreHasErrors = true;
                                    bRestoreInProgress = false;
                                    strSessionError = Ex.Message;
                                }
                            }
                            else
                            {
                                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Error, "Error in RunRestore(), Message: " + Ex.Message);
                                strSessionError = Ex.Message;
                                bRestoreHasErrors = true;
                                bRestoreInProgress = false;
                            }
                        }
                    } while (bRetry);
                }
                else
                {
                    // The share subfolder for this file has to exist already; nothing is created
                    // on restore.
                    AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Error, "Temp file location not available. Path: " + strTempPathShare);
                    strSessionError = "Temp file location not available. Path: " + strTempPathShare;
                    bRestoreHasErrors = true;
                    bRestoreInProgress = false;
                }
            }
            catch (Exception Ex)
            {
                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Error, "Error in RunRestore(), Message: " + Ex.Message);
                strSessionError = Ex.Message;
                bRestoreHasErrors = true;
                bRestoreInProgress = false;
            }
        }

        /// <summary>
        /// Runs on BackupThread. It checks the mailbox exists, creates MailBoxes\&lt;Item&gt; under
        /// the share, builds a quoted, timestamped .rbexag path and starts a full or incremental
        /// export. Incremental exports go through RemoteExec or, when isUKFormat ends up true,
        /// through a helper executable fed by ExchUK.ini. It ends by starting the one-second
        /// OnStatusCheck timer or by setting the failure flags.
        /// </summary>
        private void RunBackup(string Mailboxname, string Item, bool Full, DateTime LastTime)
        {
            try
            {
                // Cleared for each backup because IsUK only raises it; full backups keep it false,
                // since only the incremental branch sets it.
                isUKFormat = false;
                string[] tempText;
                string mailbxName = "";
                // A fresh list, separate from ExchMailBoxes, so the existence test sees mailboxes
                // as they are now.
                IList<Exchange.Mailbox.Backup.Mailbox> mailboxes = GetMailBoxes();
                bool bMailboxExists = false;

                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "Mailbox Name : " + Mailboxname.ToString());
                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "Item : " + Item.ToString());
                // Whole-mailbox items have to equal a display name exactly; folder items are
                // tested on the text before the first backslash, e.g. "Ann Lee\Inbox" tests "Ann
                // Lee". A folder item without a backslash never matches.
                if (bMailboxLevel)
                {
                    for (int i = 0; i < mailboxes.Count; i++)
                    {
                        if (Item == mailboxes[i].Name.ToString())
                        {
                            bMailboxExists = true;
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < mailboxes.Count; i++)
                    {
                        if (Item.Contains("\\"))
                        {
                            tempText = Strings.Split(Item, "\\", -1, CompareMethod.Text);
                            mailbxName = tempText[0];
                            if (mailbxName == mailboxes[i].Name.ToString())
                            {
                                bMailboxExists = true;
                            }
                        }
                    }
                }
                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "Mailbox Exist : " + bMailboxExists.ToString());

                if (bMailboxExists)
                {
                    string strFilepath;
                    string strCommand = string.Empty;
                    IList<Exchange.Mailbox.Backup.MailboxRequest> BackupRequest;

                    // CreateDirectory builds any missing levels, so a folder item Ann Lee\Inbox
                    // gets \\srv\ExchTemp\MailBoxes\Ann Lee\Inbox.
                    string strPath = TempPathShare + "\\MailBoxes\\" + Item;
                    if (!(System.IO.Directory.Exists(strPath)))
                    {
                        System.IO.Directory.CreateDirectory(strPath);
                    }

                    if (bMailboxLevel)
                    {
                        // The file name is the alias, or the folder name, plus the #...# timestamp
                        // and .rbexag, and the whole path is enclosed in double quotes.
                        strFilepath = @"""" + strPath + "\\" + Mailboxname + GetDateTimeString() + @".rbexag""";
                    }
                    else
                    {
                        strFilepath = @"""" + strPath + "\\" + IncludeFolder + GetDateTimeString() + @".rbexag""";
                    }
                    AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "Backup Path: " + strFilepath);

                    // Quoted in place after the file name is built, so the filters below get the
                    // folder inside quotes; getMailboxName resets the field on the next Start,
                    // which keeps it from being quoted twice.
                    IncludeFolder = @"""" + IncludeFolder + @"""";

                    if (Full)
                    {
                        #region "Full Backup Code"
                        // Three variants: whole mailbox, whole mailbox minus strExcludeList, or
                        // only IncludeFolder. Each leaves the executed command in strCommand for
                        // the log.
                        if (bMailboxLevel)
                        {
                            if (!bExcludeListAvailable)
                            {
                                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Session, "Starting backup of Mailbox Item: " + Item + ". BType: Full");
                                BackupRequest = m_RExec.CreateFullBackupRequest(Mailboxname, strFilepath, ref strCommand);
                                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "Command: " + strCommand);
                            }
                            else
                            {
                                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Session, "Starting backup of Mailbox Item: " + Item + ". BType: Full with Exclude Filter");
                                BackupRequest = m_RExec.CreateFullBackupRequestWithExcludeFilter(Mailboxname, strExcludeList.ToString(), strFilepath, ref strCommand);
                                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "Command: " + strCommand);
                            }
                        }
                        else
                        {
                            AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Session, "Starting backup of Mailbox\\Folder Item: " + Item + ". BType: Full with Include Filter");
                            BackupRequest = m_RExec.CreateFullBackupRequestWithIncludeFilter(Mailboxname, IncludeFolder, strFilepath, ref strCommand);
                            AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "Command: " + strCommand);
                        }
                        #endregion
                    }
                    else
                    {
                        #region "Incremental Backup Code"

                            // TZone "uk" forces the helper path; otherwise the current culture's
                            // short date pattern, lowercased, decides. A day-first or year-first
                            // pattern such as dd/MM/yyyy (dd/mm/yyyy) matches, while M/d/yyyy
                            // (m/d/yyyy) does not and keeps the direct RemoteExec path.
                            IsUK();
                            if (!isUKFormat)
                            {
                                CultureInfo DATECulture;
                                DATECulture = System.Globalization.CultureInfo.CurrentCulture;
                                string sdatepattern = DATECulture.DateTimeFormat.ShortDatePattern.ToLower();

                                if (sdatepattern == ("d/m/yyyy") ||
                                    sdatepattern == ("d-m-yyyy") ||
                                    sdatepattern == ("d.m.yyyy") ||
                                    sdatepattern == ("d/m/yy") ||
                                    sdatepattern == ("d-m-yy") ||
                                    sdatepattern == ("d.m.yy") ||
                                    sdatepattern == ("dd/mm/yyyy") ||
                                    sdatepattern == ("dd-mm-yyyy") ||
                                    sdatepattern == ("dd.mm.yyyy") ||
                                    sdatepattern == ("dd/mm/yy") ||
                                    sdatepattern == ("dd-mm-yy") ||
                                    sdatepattern == ("dd.mm.yy") ||
                                    sdatepattern == ("dd/mmm/yyyy") ||
                                    sdatepattern == ("dd-mmm-yyyy") ||
                                    sdatepattern == ("dd.mmm.yyyy") ||
                                    sdatepattern == ("dd/mmmm/yyyy") ||
                                    sdatepattern == ("dd-mmmm-yyyy") ||
                                    sdatepattern == ("dd.mmmm.yyyy") ||
                                    sdatepattern == ("yyyy/mm/dd") ||
                                    sdatepattern == ("yyyy-mm-dd") ||
                                    sdatepattern == ("yyyy.mm.dd"))
                                {
                                    isUKFormat = true;
                                }
                            }
                            AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "RunBackup() -->isUKFormat : " + isUKFormat.ToString());
                            // Leftover ExchUK.ini, scriptuk.bat and scriptuk.ps1 beside the
                            // assembly are deleted on every incremental backup, whichever path
                            // follows, so OnStatusCheck does not read a status left by an earlier
                            // run.
                            string spath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

                            if (System.IO.File.Exists(AppendBS(spath) + "ExchUK.ini"))
                            {
                                System.IO.File.Delete(AppendBS(spath) + "ExchUK.ini");
                            }

                            if (System.IO.File.Exists(AppendBS(spath) + "scriptuk.bat"))
                            {
                                System.IO.File.Delete(AppendBS(spath) + "scriptuk.bat");
                            }

                            if (System.IO.File.Exists(AppendBS(spath) + "scriptuk.ps1"))
                            {
                                System.IO.File.Delete(AppendBS(spath) + "scriptuk.ps1");
                            }

                            INIFile oClsIniFile1 = new INIFile(AppendBS(spath) + "ExchUK.ini");

                        if (bMailboxLevel)
                        {
                            if (!bExcludeListAvailable)
                            {
                                // LastTime is the newest catalog entry CheckBackupType found in
                                // StartBackup.
                                DateTime dtFrom = LastTime;
                                // added 1 day to make sure that to date > from date even if the dates are on the same date and time is between 12.00.00 AM and 01.59.59 AM    
                                DateTime dtTo = System.DateTime.Now.AddDays(1);

                                // The helper path writes the request into [MailBox] of ExchUK.ini
                                // and waits for the helper to finish; no request object comes
                                // back, so BackupRequest stays null. Type 1 marks this branch, 2
                                // the exclude-filter branch and 3 the include-folder branch.
                                if (isUKFormat)
                                {
                                    BackupRequest = null;

                                    //Creating data switch file
                                    if (string.IsNullOrEmpty(Mailboxname))
                                    {
                                        oClsIniFile1.IniWriteValue("MailBox", "MailboxName", sMailBxName);
                                    }
                                    else
                                    {
                                        oClsIniFile1.IniWriteValue("MailBox", "MailboxName", Mailboxname);
                                    }
                                    oClsIniFile1.IniWriteValue("MailBox", "StorePath", strFilepath);
                                    // Both dates are written with DateTime.ToString(), that is in
                                    // the current culture's format.
                                    oClsIniFile1.IniWriteValue("MailBox", "DateFrom", dtFrom.ToString());
                                    oClsIniFile1.IniWriteValue("MailBox", "DateTo", dtTo.ToString());
                                    oClsIniFile1.IniWriteValue("MailBox", "Type", "1");
                                    oClsIniFile1.IniWriteValue("MailBox", "IncludeFolder", IncludeFolder);
                                    oClsIniFile1.IniWriteValue("MailBox", "sMailBxName", sMailBxName);
                                    oClsIniFile1.IniWriteValue("MailBox", "ExcludeList", strExcludeList);

                                    ProcessStartInfo psi = new ProcessStartInfo(AppendBS(spath) + "rbRunPSScript.exe");
                                    psi.UseShellExecute = true;
                                    psi.CreateNoWindow = false;
                                    psi.WindowStyle = ProcessWindowStyle.Hidden;

                                    Process active = Process.Start(psi);
                                    active.WaitForExit();
                                    active.Close();
                                }
                                else
                                {
                                    // The direct path passes the DateTime values themselves to
                                    // RemoteExec.
                                    BackupRequest = m_RExec.CreateIncrementalBackupRequest(Mailboxname, strFilepath, dtFrom, dtTo, ref strCommand);
                                    AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "Command: " + strCommand);
                                }
                            }
                            else
                            {
                                // The same window as above, from the last catalog time to a day
                                // past now; only the filter and the Type value differ.
                                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Session, "Starting backup of Mailbox Item: " + Item + ". BType: Incremental(email/items after " + LastTime.ToString() + ",with Exclude Filter)");
                                DateTime dtFrom = LastTime;
                                // added 1 day to make sure that to date > from date even if the dates are on the same date and time is between 12.00.00 AM and 01.59.59 AM    
                                DateTime dtTo = System.DateTime.Now.AddDays(1);

                                if (isUKFormat)
                                {
                                    BackupRequest = null;

                                    //Creating data switch file
                                    oClsIniFile1.IniWriteValue("MailBox", "MailboxName", Mailboxname);
                                    oClsIniFile1.IniWriteValue("MailBox", "StorePath", strFilepath);
                                    oClsIniFile1.IniWriteValue("MailBox", "DateFrom", dtFrom.ToString());
                                    oClsIniFile1.IniWriteValue("MailBox", "DateTo", dtTo.ToString());
                                    oClsIniFile1.IniWriteValue("MailBox", "Type", "2");
                                    oClsIniFile1.IniWriteValue("MailBox", "IncludeFolder", IncludeFolder);
                                    oClsIniFile1.IniWriteValue("MailBox", "sMailBxName", sMailBxName);
                                    oClsIniFile1.IniWriteValue("MailBox", "ExcludeList", strExcludeList);

                                    ProcessStartInfo psi = new ProcessStartInfo(AppendBS(spath) + "rbRunPSScript.exe");
                                    psi.UseShellExecute = true;
                                    psi.CreateNoWindow = false;
                                    psi.WindowStyle = ProcessWindowStyle.Hidden;

                                    Process active = Process.Start(psi);
                                    active.WaitForExit();
                                    active.Close();
                                }
                                else
                                {
                                    BackupRequest = m_RExec.CreateIncrementalBackupRequestWithExcludeFilter(Mailboxname, strExcludeList, strFilepath, dtFrom, dtTo, ref strCommand);
                                    AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "Command: " + strCommand);
                                }
                            }
                        }
                        else
                        {
                            // Folder items always use the include filter; the exclude list is
                            // written to the INI, but the direct request names only the folder.
                            AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Session, "Starting backup of Mailbox\\Folder Item: " + Item + ". BType: Incremental(email/items after " + LastTime.ToString() + ",with Include Filter)");
                            DateTime dtFrom = LastTime;
                            // added 1 day to make sure that to date > from date even if the dates are on the same date and time is between 12.00.00 AM and 01.59.59 AM    
                            DateTime dtTo = System.DateTime.Now.AddDays(1);

                            if (isUKFormat)
                            {
                                BackupRequest = null;

                                //Creating data switch file
                                oClsIniFile1.IniWriteValue("MailBox", "MailboxName", Mailboxname);
                                oClsIniFile1.IniWriteValue("MailBox", "StorePath", strFilepath);
                                oClsIniFile1.IniWriteValue("MailBox", "DateFrom", dtFrom.ToString());
                                oClsIniFile1.IniWriteValue("MailBox", "DateTo", dtTo.ToString());
                                oClsIniFile1.IniWriteValue("MailBox", "Type", "3");
                                oClsIniFile1.IniWriteValue("MailBox", "IncludeFolder", IncludeFolder);
                                oClsIniFile1.IniWriteValue("MailBox", "sMailBxName", sMailBxName);
                                oClsIniFile1.IniWriteValue("MailBox", "ExcludeList", strExcludeList);

                                ProcessStartInfo psi = new ProcessStartInfo(AppendBS(spath) + "rbRunPSScript.exe");
                                psi.UseShellExecute = true;
                                psi.CreateNoWindow = false;
                                psi.WindowStyle = ProcessWindowStyle.Hidden;

                                Process active = Process.Start(psi);
                                active.WaitForExit();
                                active.Close();
                            }
                            else
                            {
                                BackupRequest = m_RExec.CreateIncrementalBackupRequestIncludeWithFilter(Mailboxname, IncludeFolder, strFilepath, dtFrom, dtTo, ref strCommand);
                                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "Command: " + strCommand);
                            }
                        }
                        #endregion
                    }

                    // The helper path is tested first because BackupRequest is null there;
                    // OnStatusCheck then finds the request through ExchUK.ini and the mailbox name
                    // instead of RequestID.
                    if (isUKFormat)
                    {
                        StatusCheckTimer = new System.Timers.Timer(1000);
                        StatusCheckTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnStatusCheck);
                        StatusCheckTimer.Start();
                    }
                    else if (BackupRequest.Count > 0)
                    {
                        RequestID = BackupRequest[0].RequestGuid;
                        StatusCheckTimer = new System.Timers.Timer(1000);
                        StatusCheckTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnStatusCheck);
                        StatusCheckTimer.Start();
                        AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "RequestID: " + RequestID);
                    }
                    else
                    {
                        // RemoteExec returned no request, so the job ends with an error and the
                        // command text is logged.
                        strSessionError = "Backup could not start for Mailbox: " + Mailboxname;
                        bBackupHasErrors = true;
                        bBackupInProgress = false;
                        AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "CommandExecuted: " + strCommand);
                    }
                }
                else
                {
                    strSessionError = "Mailbox not found: " + Item;
                    bBackupHasErrors = true;
                    bBackupInProgress = false;
                }
            }
            catch (Exception Ex)
            {
                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Error, Ex.Message);
                strSessionError = Ex.Message;
                bBackupHasErrors = true;
                bBackupInProgress = false;
            }
        }

        /// <summary>
        /// Concatenates the local month, day, year, hour, minute and second between # signs with no
        /// zero padding, so the length varies with the time.
        /// </summary>
        private string GetDateTimeString()
        {
            DateTime Now = DateTime.Now;
            return "#" + Now.Month.ToString() + Now.Day.ToString() + Now.Year.ToString() + Now.Hour.ToString() + Now.Minute.ToString() + Now.Second.ToString() + "#";
        }

        /// <summary>
        /// Timer callback on a pool thread, every three seconds. It lists all import requests and
        /// acts only on the one whose guid equals RequestID: Queued or InProgress keeps the job
        /// running, Completed or Failed stops the timer, sets the end flags and removes the
        /// request. Exceptions are only logged, so the next tick tries again.
        /// </summary>
        private void OnRestoreStatusCheck(object source, ElapsedEventArgs e)
        {
            try
            {

                foreach (Exchange.Mailbox.Backup.MailboxRequest restoreReqs in m_RExec.GetAllRestoreRequest())
                {
                    if (restoreReqs.RequestGuid == RequestID)
                    {
                        if (restoreReqs.Status == "InProgress" || restoreReqs.Status == "Queued")
                        {
                            bRestoreInProgress = true;
                            AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "Mailbox Restore is in progress");
                            break;

                        }
                        else if (restoreReqs.Status == "Completed")
                        {
                            bRestoreInProgress = false;
                            bRestoreSucessful = true;
                            StatusCheckTimer.Enabled = false;
                            AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Session, "Mailbox Restore Completed");
                            RemoveRestoreRequest(RequestID);
                            break;

                        }
                        else if (restoreReqs.Status == "Failed")
                        {
                            bRestoreInProgress = false;
                            bRestoreSucessful = false;
                            bRestoreHasErrors = true;
                            StatusCheckTimer.Enabled = false;
                            AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Session, "Mailbox Restore Failed");
                            RemoveRestoreRequest(RequestID);
                            break;
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Error, "Error in Restore Status Check: " + Ex.Message);
            }
        }

        /// <summary>
        /// Helper-driven restore poll: reads ItemStatus from ImportStatus.ini, the file the helper
        /// was given. An empty or other status changes nothing; Completed or Failed stops the timer
        /// and writes null over the stored password.
        /// </summary>
        private void OnAltRestoreStatusCheck(object source, ElapsedEventArgs e)
        {
            try
            {
                string spath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string scriptImportFile = AppendBS(spath) + "ImportStatus.ini";
                INIFile oClsIniFile = new INIFile(scriptImportFile);

                string sStatus = "";
                sStatus = oClsIniFile.IniReadValue("Exchange", "ItemStatus");

                if (sStatus == "InProgress" || sStatus == "Queued")
                {
                    bRestoreInProgress = true;
                    AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "Mailbox Restore is in progress");
                }
                else if (sStatus == "Completed")
                {
                    bRestoreInProgress = false;
                    bRestoreSucessful = true;
                    StatusCheckTimer.Enabled = false;
                    oClsIniFile.IniWriteValue("Exchange", "Password", null);
                    AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Session, "Mailbox Restore Completed");
                }
                else if (sStatus == "Failed")
                {
                    bRestoreInProgress = false;
                    bRestoreSucessful = false;
                    bRestoreHasErrors = true;
                    StatusCheckTimer.Enabled = false;
                    oClsIniFile.IniWriteValue("Exchange", "Password", null);
                    AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Session, "Mailbox Restore Failed");
                }
            }
            catch (Exception Ex)
            {
                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Error, "OnAltRestoreStatusCheck() => Error in Restore Status Check: " + Ex.Message);
            }
        }

        /// <summary>
        /// Raw item string saved by StartBackup; written to ExchUK.ini and used by OnStatusCheck to
        /// find the helper's request.
        /// </summary>
        private string sMailBxName = "";
        /// <summary>
        /// Backup status poll, every second. On the direct path it matches RequestID against all
        /// export requests. On the helper path it reads [BackupStatus] ExchBackupStatus from
        /// ExchUK.ini: Ready or Queued keep the job running, Error fails it, Running looks through
        /// the export requests by mailbox. A missing or other status changes nothing.
        /// </summary>
        private void OnStatusCheck(object source, ElapsedEventArgs e)
        {
            try
            {
                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "OnStatusCheck Begin().");
                if (isUKFormat)
                {
                    string spath1 = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    INIFile oClsIniFile = new INIFile(AppendBS(spath1) + "ExchUK.ini");
                    AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "OnStatusCheck --> spath : " + spath1);
                    if (oClsIniFile.IniReadValue("BackupStatus", "ExchBackupStatus") == "Ready")
                    {
                        AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "OnStatusCheck --> ExchBackupStatus : Ready");
                        bBackupInProgress = true;
                        AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "Mailbox Backup is in progress");
                    }
                    else if (oClsIniFile.IniReadValue("BackupStatus", "ExchBackupStatus") == "Queued")
                    {
                        AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "OnStatusCheck --> ExchBackupStatus : Queued");
                        bBackupInProgress = true;
                        AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "Mailbox Backup is in progress");
                    }
                    else if (oClsIniFile.IniReadValue("BackupStatus", "ExchBackupStatus") == "Error")
                    {
                        AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "OnStatusCheck --> ExchBackupStatus : Error");
                        strSessionError = "Mailbox Backup Failed";
                        bBackupHasErrors = true;
                        bBackupInProgress = false;
                        bBackupSuccessful = false;
                        StatusCheckTimer.Enabled = false;
                        AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Session, "Mailbox Backup Failed");
                    }
                    else if (oClsIniFile.IniReadValue("BackupStatus", "ExchBackupStatus") == "Running")
                    {
                        AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "OnStatusCheck --> ExchBackupStatus : Running");
                        foreach (Exchange.Mailbox.Backup.MailboxRequest backupReqs in m_RExec.GetAllBackupRequest())
                        {
                            AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "OnStatusCheck --> sMailBxName : " + sMailBxName);
                            // Matching uses the text before the first backslash of sMailBxName,
                            // e.g. "Ann Lee\Inbox" gives "Ann Lee", with Contains, so the first
                            // request whose mailbox text includes it is adopted and its guid
                            // stored in RequestID.
                            if (backupReqs.Mailbox.Contains(sMailBxName.Split('\\')[0]))
                            {
                                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "OnStatusCheck --> item.Mailbox : " + backupReqs.Mailbox);
                                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "OnStatusCheck --> item.Status : " + backupReqs.Status);
                                RequestID = backupReqs.RequestGuid;
                                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "OnStatusCheck --> RequestID : " + RequestID);

                                if (backupReqs.Status == "InProgress" || backupReqs.Status == "Queued")
                                {
                                    bBackupInProgress = true;
                                    AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "Mailbox Backup is in progress");
                                    break;
                                }
                                else if (backupReqs.Status == "Completed")
                                {
                                    bBackupInProgress = false;
                                    bBackupSuccessful = true;
                                    StatusCheckTimer.Enabled = false;
                                    AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Session, "Mailbox Backup Completed");
                                    RemoveBackupRequest(RequestID);
                                    break;
                                }
                                else if (backupReqs.Status == "Failed")
                                {
                                    strSessionError = "Mailbox Backup Failed";
                                    bBackupHasErrors = true;
                                    bBackupInProgress = false;
                                    bBackupSuccessful = false;
                                    StatusCheckTimer.Enabled = false;
                                    AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Session, "Mailbox Backup Failed");
                                    RemoveBackupRequest(RequestID);
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    foreach (Exchange.Mailbox.Backup.MailboxRequest backupReqs in m_RExec.GetAllBackupRequest())
                    {
                        if (backupReqs.RequestGuid == RequestID)
                        {

                            if (backupReqs.Status == "InProgress" || backupReqs.Status == "Queued")
                            {
                                bBackupInProgress = true;
                                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "Mailbox Backup is in progress");
                                break;
                            }
                            else if (backupReqs.Status == "Completed")
                            {
                                bBackupInProgress = false;
                                bBackupSuccessful = true;
                                StatusCheckTimer.Enabled = false;
                                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Session, "Mailbox Backup Completed");
                                RemoveBackupRequest(RequestID);
                                break;
                            }
                            else if (backupReqs.Status == "Failed")
                            {
                                strSessionError = "Mailbox Backup Failed";
                                bBackupHasErrors = true;
                                bBackupInProgress = false;
                                bBackupSuccessful = false;
                                StatusCheckTimer.Enabled = false;
                                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Session, "Mailbox Backup Failed");
                                RemoveBackupRequest(RequestID);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This exact Exchange text, reporting that no request matches, is taken as a
                // finished, successful backup; PowerShell-state errors are dropped without logging
                // so the next tick tries again, and other errors are logged while polling
                // continues.
                if (ex.Message.ToString() == "Couldn't find a request that matches the information provided. Reason: Insufficient information was supplied to GetObjects and the command couldn't find any requests.")
                {
                    bBackupInProgress = false;
                    bBackupSuccessful = true;
                    StatusCheckTimer.Enabled = false;
                }
                else if (!ex.Message.StartsWith("The state of the current PowerShell instance is not valid for this operation"))
                {
                    AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Error, "Error in Backup Status Check: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Removes only export requests in the Completed state; queued, running and failed ones
        /// stay. Errors are logged, not thrown.
        /// </summary>
        private void ClearAllBackupRequests()
        {
            try
            {
                foreach (Exchange.Mailbox.Backup.MailboxRequest Brequest in m_RExec.GetAllBackupRequest())
                {
                    if (Brequest.Status == "Completed")
                    {
                        RemoveBackupRequest(Brequest.RequestGuid);
                    }
                }
            }
            catch (Exception Ex)
            {
                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Error, "Error in ClearAllBackupRequests: " + Ex.Message);
            }
        }



        /// <summary>
        /// Removes the request with this guid through RemoteExec; errors are logged, so a status
        /// check that calls it still finishes its tick.
        /// </summary>
        private void RemoveBackupRequest(Guid sGuid)
        {
            try
            {
                m_RExec.RemoveAllBackupRequest(sGuid.ToString());
            }
            catch (Exception Ex)
            {
                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Error, "Error in RemoveBackupRequest: " + Ex.Message);
            }
        }

        private void RemoveRestoreRequest(Guid sGuid)
        {
            try
            {
                m_RExec.RemoveAllImportRequest(sGuid.ToString());
            }
            catch (Exception Ex)
            {
                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Error, "Error in RemoveRestoreRequest: " + Ex.Message);
            }
        }

        /// <summary>
        /// Lets the caller read or replace the tracked request guid; the direct-path status checks
        /// match against whatever it holds.
        /// </summary>
        public System.Guid RequestGUID
        {
            get { return RequestID; }
            set { RequestID = value; }
        }

        /// <summary>
        /// Splits an item into mailbox and folder and returns the mailbox's alias, setting
        /// bMailboxLevel and IncludeFolder on the way. Three shapes are read: a path under
        /// ExchTempPath, a path starting Exchange Server\, or plain Mailbox\Folder. Only the second
        /// segment becomes the folder, so Ann\Inbox\Sub gives Inbox. An unknown display name or any
        /// exception gives "".
        /// </summary>
        private string getMailboxName(string item)
        {
            string tempName;
            try
            {
                string strMbxName = "";
                string tempstring = "";
                IncludeFolder = "";
                if (item.Contains(ExchTempPath))
                {
                    // ExchTempPath\Mailboxes\ is removed by length: ExchTempPath C:\T and item
                    // C:\T\Mailboxes\Ann Lee\Inbox give start 16 and Ann Lee\Inbox. The test is
                    // Contains, not StartsWith, and the Mailboxes part is skipped by length, not
                    // compared.
                    tempstring = Strings.Mid(item, Strings.Len(AppendBS(ExchTempPath) + "Mailboxes\\") + 1, Strings.Len(item) - Strings.Len(AppendBS(ExchTempPath) + "Mailboxes\\") + 1);
                    if (Strings.InStr(tempstring, "\\", Microsoft.VisualBasic.CompareMethod.Text) > 0)
                    {
                        string[] templines = Strings.Split(tempstring, "\\", -1, Microsoft.VisualBasic.CompareMethod.Text);
                        strMbxName = templines[0];
                        // A trailing backslash, as in Ann Lee\, leaves an empty second segment and
                        // counts as the whole mailbox.
                        if (templines[1] != "")
                        {
                            IncludeFolder = templines[1];
                            AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "Include Folder: " + IncludeFolder);
                            bMailboxLevel = false;
                        }
                        else
                        {
                            bMailboxLevel = true;
                        }
                    }
                    else
                    {
                        strMbxName = tempstring;
                        bMailboxLevel = true;
                    }

                }
                else if (item.StartsWith("Exchange Server\\"))
                {
                    // The same cut for the Exchange Server\MailBoxes\ form, whose prefix is 26
                    // characters, so the mailbox name starts at character 27.
                    tempstring = Strings.Mid(item, Strings.Len("Exchange Server\\MailBoxes\\") + 1, Strings.Len(item) - Strings.Len("Exchange Server\\MailBoxes\\") + 1);
                    if (Strings.InStr(tempstring, "\\", Microsoft.VisualBasic.CompareMethod.Text) > 0)
                    {
                        string[] templines = Strings.Split(tempstring, "\\", -1, Microsoft.VisualBasic.CompareMethod.Text);
                        strMbxName = templines[0];
                        if (templines[1] != "")
                        {
                            IncludeFolder = templines[1];
                            AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "Include Folder: " + IncludeFolder);
                            bMailboxLevel = false;
                        }
                        else
                        {
                            bMailboxLevel = true;
                        }
                    }
                    else
                    {
                        strMbxName = tempstring;
                        bMailboxLevel = true;
                    }
                }
                else if (item.Contains("\\"))
                {
                    string[] templines = Strings.Split(item, "\\", -1, Microsoft.VisualBasic.CompareMethod.Text);
                    strMbxName = templines[0];
                    if (templines[1] != "")
                    {
                        IncludeFolder = templines[1];
                        AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "Include Folder: " + IncludeFolder);
                        bMailboxLevel = false;
                    }
                    else
                    {
                        bMailboxLevel = true;
                    }
                }
                else
                {
                    strMbxName = item;
                    bMailboxLevel = true;
                }
                string strName = "";
                if (strMbxName != "")
                {
                    // Display name to alias through ExchMailBoxes; a null list throws and the
                    // catch returns "".
                    foreach (Exchange.Mailbox.Backup.Mailbox Mailbox in ExchMailBoxes)
                    {
                        if (Mailbox.Name == strMbxName)
                        {
                            strName = Mailbox.Alias;
                            break;
                        }
                    }
                }
                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Debug, "Mailboxname:" + strName);
                tempName = strName;
            }
            catch
            {
                tempName = "";
            }
            return tempName;
        }

        /// <summary>
        /// Settable by the caller as well; StartBackup resets it to false on each call.
        /// </summary>
        public bool hasBackupErrors
        {
            get { return bBackupHasErrors; }
            set { bBackupHasErrors = value; }
        }

        /// <summary>
        /// Settable by the caller as well; StartRestore resets it to false on each call.
        /// </summary>
        public bool hasRestoreErrors
        {
            get { return bRestoreHasErrors; }
            set { bRestoreHasErrors = value; }
        }

        public string sessionerror()
        {
            return strSessionError;
        }

        /// <summary>
        /// Sets the flag before the call so the Start methods skip later fetches; if RemoteExec is
        /// missing or the call throws, the flag drops back and null is returned.
        /// </summary>
        public IList<Exchange.Mailbox.Backup.Mailbox> GetMailBoxes()
        {
            try
            {
                bMailboxesAvailable = true;
                return m_RExec.GetMailboxes(ServerName);
            }
            catch (Exception Ex)
            {
                AddDebugMessage(Exchange.Mailbox.Backup.TraceType.Error, Ex.Message);
                bMailboxesAvailable = false;
                return null;
            }
        }

        /// <summary>
        /// When this turns false, the path that ended the job has set either isBackupSuccess or
        /// hasBackupErrors.
        /// </summary>
        public bool isBackupRunning()
        {
            return bBackupInProgress;
        }

        public bool isBackupSuccess()
        {
            return bBackupSuccessful;
        }

        /// <summary>
        /// When this turns false, RunRestore or a restore status check has set either
        /// isRestoreSucessful or hasRestoreErrors.
        /// </summary>
        public bool isRestoreRunning()
        {
            return bRestoreInProgress;
        }

        public bool isRestoreSucessful()
        {
            return bRestoreSucessful;
        }

        /// <summary>
        /// Adds one trailing backslash when it is missing: C:\T becomes C:\T\, and C:\T\ is
        /// returned unchanged. A null argument throws.
        /// </summary>
        public static string AppendBS(string strA)
        {
            string tempstring;
            if (strA.EndsWith(@"\"))
            {
                tempstring = strA;
            }
            else
            {
                tempstring = strA + @"\";
            }
            return tempstring;
        }

        public string IsProcessing()
        {
            return bIsProcessing.ToString();
        }

        /// <summary>
        /// Removes at most one trailing backslash: C:\T\ becomes C:\T, and C:\T\\ becomes C:\T\.
        /// </summary>
        public static string UnAppendBS(string strA)
        {
            string tempstring;
            if (strA.EndsWith(@"\"))
            {
                tempstring = strA.Substring(0, strA.Length - 1);
            }
            else
            {
                tempstring = strA;
            }
            return tempstring;

        }


        /// <summary>
        /// Records every message, then writes it to the backup log, or to the restore log once
        /// IsRestore was set true. Errors and session messages use level 0; debug lines need a log
        /// level of 3 in the backup log but use level 0 in the restore log.
        /// </summary>
        private void AddDebugMessage(Exchange.Mailbox.Backup.TraceType traceType, string message)
        {
            m_DebugMsg.Add(Exchange.Mailbox.Backup.DebugMessage.Trace(traceType, message));
            switch (traceType)
            {
                case Exchange.Mailbox.Backup.TraceType.Error:
                    if (bRestore == false)
                        clsLog.WriteLog("[Error] " + message, 0, BACKUP_LOG);
                    else
                        clsLog.WriteLog("[Error] " + message, 0, RESTORE_LOG);
                    break;
                case Exchange.Mailbox.Backup.TraceType.Debug:
                    if (bRestore == false)
                        clsLog.WriteLog("[DEBUG] " + message, 3, BACKUP_LOG);
                    else
                        clsLog.WriteLog("[DEBUG] " + message, 0, RESTORE_LOG);
                    break;
                case Exchange.Mailbox.Backup.TraceType.Session:
                    if (bRestore == false)
                        clsLog.WriteLog(message, 0, BACKUP_LOG);
                    else
                        clsLog.WriteLog(message, 0, RESTORE_LOG);
                    break;
            }
        }

        /// <summary>
        /// Joins all recorded messages with no separator; with none recorded it returns null.
        /// </summary>
        public string Messages()
        {
            string tempmessage = null;
            foreach (Exchange.Mailbox.Backup.DebugMessage tempmsg in m_DebugMsg)
            {
                tempmessage += tempmsg.Message;
            }
            return tempmessage;
        }

        /// <summary>
        /// Read by GetExchangeServers and CheckTempShare; a change takes effect for the connection
        /// only when GetExchangeServers runs again.
        /// </summary>
        public string ExchServerName
        {
            get { return ServerName; }
            set { ServerName = value; }
        }

        public string ExchUsername
        {
            get { return Username; }
            set { Username = value; }
        }

        public string ExchPassword
        {
            get { return Password; }
            set { Password = value; }
        }

        /// <summary>
        /// Can be set directly, but CheckTempShare and StartBackup overwrite it with
        /// \\ServerName\ExchTemp.
        /// </summary>
        public string TempPathShared
        {
            get { return TempPathShare; }
            set { TempPathShare = value; }
        }

        /// <summary>
        /// Sets the local temp folder used to strip item paths; CheckTempShare replaces it unless
        /// the override is on.
        /// </summary>
        public string ExchTemp
        {
            get { return ExchTempPath; }
            set { ExchTempPath = value; }
        }

        /// <summary>
        /// The setter also stores the path in clsLog's static field, shared by every session in the
        /// process, so the last one set decides where all of them log.
        /// </summary>
        public string BackupLog
        {
            get { return strBackupLog; }
            set { strBackupLog = value; clsLog.strBackupLog = strBackupLog; }
        }

        public string Version
        {
            get { return strVersion; }
            set { strVersion = value; clsLog.strVersion = strVersion; }
        }

        /// <summary>
        /// Mirrored into clsLog.intLogLevel; debug lines in the backup log are written only at 3 or
        /// more, everything else at 0 or more.
        /// </summary>
        public int LogLevel
        {
            get { return intLogLevel; }
            set { intLogLevel = value; clsLog.intLogLevel = intLogLevel; }
        }

        public string SessionLog
        {
            get { return strSessionLog; }
            set { strSessionLog = value; clsLog.strSessionLog = strSessionLog; }
        }

        public string RestoreLog
        {
            get { return strRestoreLog; }
            set { strRestoreLog = value; clsLog.strRestoreLog = strRestoreLog; }
        }

        /// <summary>
        /// Backup set id passed to DBModule.CheckBackupType.
        /// </summary>
        public long SetID
        {
            get { return lngSetID; }
            set { lngSetID = value; }
        }

        /// <summary>
        /// Replaces only the array; the filter string and bExcludeListAvailable still come from the
        /// registry read in the constructor.
        /// </summary>
        public string[] ExcludeList
        {
            get { return ExcludeFolderList; }
            set { ExcludeFolderList = value; }
        }

        /// <summary>
        /// Write-only; true routes AddDebugMessage output to the restore log.
        /// </summary>
        public bool IsRestore
        {
            set { bRestore = value; }

        }

        /// <summary>
        /// Passes the close on to RemoteExec when one was created; before GetExchangeServers
        /// nothing happens.
        /// </summary>
        public void Close_RunSpace()
        {
            if (m_RExec != null)
            {
                m_RExec.Close_RunSpace();
            }
        }

    }
}
