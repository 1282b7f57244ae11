/*
 * Loads settings and data for a form that marks catalogue files for deletion. It reads registry
 * values into static settings, builds a SQL Server or Access connection string, adds missing
 * columns to SetNames, Catalog and Schedule, and fills the backup-set combo box.
 * Initiate_Connection reads the DBConn values that Load_Registry fills, and BindBackupSets queries
 * through get_Data, so these calls depend on that order. get_Marked_Count and startThread run
 * queries, then advance Manager.Status and SubStatus, string states that other grid code also
 * reads. Most control changes are queued with BeginInvoke, and the registry helpers retry under
 * the Wow6432Node view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Diagnostics;
using Xceed.FileSystem;
using Xceed.Zip;
using System.IO;
using System.Reflection;
using System.Data.SqlClient;
using System.Globalization;
using rbFTPTransfer;
using VelreVel;
using rbEncrypt;
using RBSysLibNet82;

namespace FenneFen
{
    public partial class DeleteUI : Form
    {
        #region "Public Methods"
        //*********************************************************************************************************************************************
        //Function Name     : get_Marked_Count()
        //Input Parameters  : None 
        //Description       : Function to get no of files count which matches selected filters
        //*********************************************************************************************************************************************
        public void get_Marked_Count()
        {
            // Counts catalogue rows marked for deletion and sums their OrigSize into Counters,
            // then shows both on the form. The delete button is enabled only when at least one
            // file is marked. It then advances the shared grid state in Manager. Any exception is
            // only logged, so labels and counters may keep earlier values.
            DataTable dt = new DataTable();

            try
            {
                AddStatus("");
                Manager.WriteLog("Calling => get_Marked_Count()...");

                string sQuery = "SELECT * FROM vwGetMarkedCount ";

                sQuery = "SELECT Count(*) As [Files], Sum(OrigSize) As [Bytes] FROM [Catalog]  WHERE (([Delete] = 1) OR ([Delete] = -1))";

                // Access stores a true Yes/No as -1 while a SQL Server bit is 1, so only the
                // Access query also accepts -1. Both queries count only rows whose Status is 2.
                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                    sQuery = "SELECT Count(*) As [Files], Sum(OrigSize) As [Bytes] FROM [Catalog]  WHERE (([Delete] = 1) OR ([Delete] = -1)) AND ([Status] = 2)";
                else
                    sQuery = "SELECT Count(*) As [Files], Sum(OrigSize) As [Bytes] FROM [Catalog]  WHERE ([Delete] = 1) AND ([Status] = 2)";

                Manager.WriteLog("sQuery - " + sQuery);
                dt = get_Data(sQuery);

                if (dt != null)
                {
                    // An aggregate query without GROUP BY returns one row even when nothing
                    // matches, so this branch normally runs; in that case Files is 0 and Bytes is
                    // NULL.
                    if (dt.Rows.Count > 0)
                    {
                        // The two queued BeginInvoke calls run on the UI thread in the order they
                        // were posted, so the reset to "0" always comes before the new values.
                        BeginInvoke((Action)(() => {
                            lblFilesSelected.Text = "0";
                            lblBytesSelected.Text = "0";
                        }));

                        // Counters are zeroed before parsing, so a blank column leaves 0 rather
                        // than the previous count.
                        Counters.Files_Selected = 0;
                        string sNum = Convert.ToString(dt.Rows[0]["Files"]);

                        if (!string.IsNullOrEmpty(sNum))
                            Counters.Files_Selected = Convert.ToInt64(sNum);

                        Counters.Bytes_Selected = 0;
                        // With no matching rows Sum returns NULL; Convert.ToString of DBNull gives
                        // "", so Bytes_Selected stays 0 and Convert.ToInt64 is never called on it.
                        sNum = Convert.ToString(dt.Rows[0]["Bytes"]);

                        if (!string.IsNullOrEmpty(sNum))
                            Counters.Bytes_Selected = Convert.ToInt64(sNum);

                        Manager.WriteLog("Files - (" + Counters.Files_Selected + ", " + Manager.FileSize(Counters.Bytes_Selected) + ")");
                        
                        // The lambda reads Counters when it runs on the UI thread, not when it is
                        // queued, so it shows whatever the counters hold at that moment.
                        BeginInvoke((Action)(() => {
                            lblFilesSelected.Text = Counters.Files_Selected.ToString();
                            lblBytesSelected.Text = Manager.FileSize(Counters.Bytes_Selected);
                            lblFiles.Visible = true;
                            lblSize.Visible = true;
                            lblSelected.Visible = true;
                            lblFilesSelected.Visible = true;
                            lblBytesSelected.Visible = true;
                        }));

                        Filters.Backup_SetNameID = Manager.SetNameID;
                        set_Resume_Info();

                        if (Counters.Files_Selected > 0)
                        {
                            // Update_SetNames_Status gets 1 and the current set ID only when files
                            // are marked; with none marked, the set's stored status is left as it
                            // was.
                            Update_SetNames_Status(1, Manager.SetNameID);
                            btnDelete.Enabled = true;
                        }
                        else
                            btnDelete.Enabled = false;

                        // With the English text, 12 marked files give the status line "Selected -
                        // 12 file(s).".
                        sMsg1 = getcultureText(langfile, "GarleVik", "statusMSG34", "Selected") + " - ";
                        sMsg2 = getcultureText(langfile, "GarleVik", "statusMSG35", "file(s).");

                        if (Counters.Files_Selected > 0)
                            AddStatus(sMsg1 + Counters.Files_Selected + " " + sMsg2);
                    }
                }

                // In BIND-GRID state this count is the last step, so it reports BindGrid Complete
                // unless a grid binding is still flagged as running in bBindingGrid.
                if (Manager.Status == "BIND-GRID")
                {
                    if (!bBindingGrid)
                        Manager.SubStatus = "BindGrid Complete";
                }
                else if (Manager.Status == "Grid Header Events")
                {
                    //Dummy check mark for invisible feature to show the child nodes

                    if (Counters.Files_Selected == 0)
                    {
                        // When no file is marked after a header event, every node in the selection
                        // tree is unchecked and the tree is re-enabled on the UI thread.
                        // bUpdating_ChildNodes is held true during the walk and cleared
                        // afterwards, while bOTHER_EVENT_IN_PROGRESS is left set.
                        BeginInvoke((Action)(() =>
                        {
                            bOTHER_EVENT_IN_PROGRESS = true;

                            bUpdating_ChildNodes = true;
                            CheckUncheckTreeNode(tvwSelection.Nodes, false);
                            tvwSelection.Enabled = true;

                            bUpdating_ChildNodes = false;
                        }));
                    }

                    if (!bBindingGrid)
                        Manager.SubStatus = "BindGrid Complete";
                }

                // Closes a grid event that is waiting for this count: the event flags are cleared,
                // pending cell edits are committed with EndEdit, and SubStatus becomes GE-End. It
                // runs after the status branches above, so they still see the earlier state.
                if ((Manager.GridEventsInProgress) && (Manager.SubStatus == "GE-getCount"))
                {
                    Manager.GridEventsInProgress = false;
                    Manager.Grid_RowClick = false;
                    sgFiles.EndEdit();
                    Manager.SubStatus = "GE-End";
                }
            }

            catch (Exception ex)
            {
                // The exception is swallowed, so the caller gets no signal and SubStatus keeps
                // whatever value it had when the error occurred.
                Manager.WriteLog("Excp(getMarked_Count) - " + ex.Message.ToString());
            }
        }

        private void CheckUncheckTreeNode(TreeNodeCollection trNodeCollection, bool isCheck)
        {
            // Walks the tree depth-first, setting each node before its children.
            // bUpdating_ChildNodes is set at every node and never cleared here; the caller clears
            // it after the whole walk.
            foreach (TreeNode trNode in trNodeCollection)
            {
                bUpdating_ChildNodes = true;
                trNode.Checked = isCheck;

                if (trNode.Nodes.Count > 0)
                    CheckUncheckTreeNode(trNode.Nodes, isCheck);
            }
        }

        //*********************************************************************************************************************************************
        //Function Name     : startThread()
        //Input Parameters  : 
        //Description       : Function to Start the Thread
        //*********************************************************************************************************************************************
        private void startThread(Object Query)
        {
            // The query arrives as an object and is cast to string; any other type throws
            // InvalidCastException, which the catch below only logs. In BIND-GRID state SubStatus
            // moves to Get-Marked-Count whether or not rows came back.
            try
            {
                dtFiles = get_Data((string)Query);
                if (dtFiles != null && dtFiles.Rows.Count > 0)
                {
                    if (Manager.Status == "BIND-GRID")
                        Manager.SubStatus = "Get-Marked-Count";
                }
                else
                {
                    Manager.WriteLog(sGridSearch_NoData_Msg);
                    AddStatus(sGridSearch_NoData_Msg);
                    if (Manager.Status == "BIND-GRID")
                        Manager.SubStatus = "Get-Marked-Count";

                    if (Manager.Status == "Grid Header Events")
                    {
                        // With no rows there is nothing to count, so header events go straight to
                        // BindGrid Complete.
                        Manager.SubStatus = "BindGrid Complete";
                    }
                }
            }
            catch (Exception ex)
            {
                // If get_Data throws, dtFiles keeps the table from the previous run and SubStatus
                // is not advanced.
                Manager.WriteLog("Excp(startThread): " + ex.Message.ToString());
            }
        }
        #endregion

        #region "Form Events"
        List<HyperVCatalog> lstHypeVCat = new List<HyperVCatalog>();
        frmAuthForm frmAuthentication = new frmAuthForm();

        long lngFileIndexCatID = 0;
        /// <summary>
        /// Lets Initiate_Connection write the database type to the log on its first call only.
        /// </summary>
        bool bDBTypeWriteOnceInLog = false;

        List<Employee> empList = new List<Employee>();
        bool bExecutingResumeQUery = false;
        bool bShowProgress = false;
        bool bLoadingFirstTime_OMRV = false;
        bool bSkip_OMRVCheckEvent = false;

        /// <summary>
        /// Backup sets for the combo box. BindBackupSets adds an "All" entry with SetID 0, then one
        /// entry per SetNames row, and hands the same list to Manager.lstSetNames.
        /// </summary>
        List<Set_Names> lstSetNames = new List<Set_Names>();
        List<Folders> lstFolders = new List<Folders>();
        List<int> lstCatIDs_In_Grid = new List<int>();

        List<DeleteList> cRestoreList = new List<DeleteList>();

        Stopwatch swElapsed = new Stopwatch();
        DataTable dtFolders = null;
        /// <summary>
        /// Result of the last grid query run by startThread; each run replaces it rather than
        /// adding to it.
        /// </summary>
        DataTable dtFiles = null;
        bool isTopPanelDragged = false;

        CultureInfo cEnglishCulture = new CultureInfo("en-US");
        String sQuery_BindTree = "";
        String sQuery_Filters = "";
        bool bMailbox_SubItems = true;
        bool bExchItemSelected = false;
        CheckBox checkboxHeader = new CheckBox();
        public bool bLoadCustom = false;

        string gCulture = null;
        /// <summary>
        /// Passed as the first argument to getcultureText whenever localized text is loaded.
        /// </summary>
        string langfile = null;
        /// <summary>
        /// Second half of the selection status message, set in get_Marked_Count.
        /// </summary>
        string sMsg2 = "";

        string sStatusMain = "";
        string sStatusSub = "";

        /// <summary>
        /// Designer-managed container for components that are disposed together with the form.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public DeleteUI()
        {
            // Only creates the designer controls; no registry or database access happens here.
            InitializeComponent();
        }

        #region "Methods for Reduce File Access"

        //*********************************************************************************************************************************************
        //Function Name     : GetRegKeyValue()
        //Input Parameters  : Path, Key
        //Description       : Function to read the Registry
        //Date              : 11/07/2008
        //*********************************************************************************************************************************************
        public String GetRegKeyValue(String Path, String Key, string sDefault = "")
        {
            // Reads a value under HKLM\SOFTWARE\Path and, if that yields an empty string, under
            // SOFTWARE\Wow6432Node\Path, the view 32-bit programs use on 64-bit Windows. The first
            // read passes an empty default so that a missing value falls through, and sDefault
            // applies only to the second read. For example, LogLevel absent in both places with
            // sDefault "0" returns "0". A value stored as an empty string in the native path also
            // falls through.
            string KeyValue = "";

            try
            {
                KeyValue = ReadRegistry(Registry.LocalMachine, "SOFTWARE\\" + Path, Key, "");

                //On 64 bit OS, registry path is pointing to "SOFTWARE\Wow6432Node"
                if ((KeyValue == "") || (KeyValue == null))
                    KeyValue = ReadRegistry(Registry.LocalMachine, "SOFTWARE\\Wow6432Node\\" + Path, Key, sDefault);
            }
            catch (Exception)
            {
                KeyValue = "";
            }

            return KeyValue;
        }

        //*********************************************************************************************************************************************
        //Function Name     : ReadRegistry()
        //Input Parameters  : node, nodepath, keyname
        //Description       : Function to read the Registry
        //Date              : 11/07/2008
        //*********************************************************************************************************************************************
        public static string ReadRegistry(RegistryKey node, string nodepath, string keyname,string sDefault)
        {
            // OpenSubKey returns null when the key is missing, so GetValue then throws. The catch
            // turns that, and any access error, into an empty string, which is then replaced by
            // sDefault.
            string value = "";

            try
            {
                RegistryKey key = node.OpenSubKey(nodepath);
                // A missing value name gives null, which Convert.ToString turns into an empty
                // string. A DWORD value comes back as its decimal text.
                value = Convert.ToString(key.GetValue(keyname));
            }
            catch
            {
                value = "";
            }

            if (string.IsNullOrEmpty(value))
                value = sDefault;

            return value;
        }

        //*********************************************************************************************************************************************
        //Function Name     : WriteRegistry()
        //Input Parameters  : node, nodepath, keyname
        //Description       : Function to Write in the Registry
        //Date              : 11/07/2008
        //*********************************************************************************************************************************************
        public void WriteRegistry(RegistryKey node, string nodepath, string keyname, string nodevalue)
        {
            // Opens the key writable; if the key does not exist, OpenSubKey returns null and
            // SetValue throws, which SetRegKeyValue catches in order to retry. A string value is
            // written as REG_SZ.
            RegistryKey key = node.OpenSubKey(nodepath, true);
            key.SetValue(keyname, nodevalue);
        }

        //*********************************************************************************************************************************************
        //Function Name     : SetRegKeyValue()
        //Input Parameters  : Path, Key
        //Description       : Function to Write to the Registry
        //Date              : 11/07/2008
        //*********************************************************************************************************************************************
        public void SetRegKeyValue(String Path, String Key, String nodevalue)
        {
            // Writes to the native SOFTWARE path first and, on any exception, to the Wow6432Node
            // path. An exception in that second write, for a missing key or no write access,
            // reaches the caller.
            try
            {
                WriteRegistry(Registry.LocalMachine, "SOFTWARE\\" + Path, Key, nodevalue);
            }
            catch (Exception)
            {
                //On 64 bit OS, registry path is pointing to "SOFTWARE\Wow6432Node"
                WriteRegistry(Registry.LocalMachine, "SOFTWARE\\Wow6432Node\\" + Path, Key, nodevalue);
            }
        }

        //*********************************************************************************************************************************************
        //Function Name     : AppendBS()
        //Input Parameters  : s
        //Description       : Function to Append Back Slash
        //Date              : 12/11/2008
        //*********************************************************************************************************************************************
        public static String AppendBS(String s)
        {
            // Example: "C:\Data" becomes "C:\Data\", while "C:\Data\" is returned unchanged. A
            // null argument throws.
            if (!s.EndsWith("\\"))
            {
                s += "\\";
            }
            return s;
        }

        //*********************************************************************************************************************************************
        //Function Name     : StartProcess()
        //Input Parameters  : FilePath
        //Description       : Function to Call Command Prompt
        //Date              : 12/17/2008
        //*********************************************************************************************************************************************
        protected void StartProcess(String FilePath)
        {
            // Ends one running process whose name matches the prefix, then starts the file and
            // blocks the calling thread until that program exits. With UseShellExecute false,
            // FilePath must name an executable, not a document opened by file association.
            FindAndKillProcess("cmd.exe");

            Process process = new Process();

            process.StartInfo.FileName = FilePath;
            process.StartInfo.UseShellExecute = false;
            process.Start();
            process.WaitForExit();
        }

        //*********************************************************************************************************************************************
        //Function Name     : FindAndKillProcess()
        //Input Parameters  : name
        //Description       : Function to Kill any Process
        //Date              : 12/17/2008
        //*********************************************************************************************************************************************
        public bool FindAndKillProcess(string name)
        {
            // Process.GetProcesses lists every process on the machine. The loop kills only the
            // first one whose ProcessName starts with name and returns true, or returns false when
            // none matches. An exception from Kill, such as a denied access, reaches the caller.
            foreach (Process clsProcess in Process.GetProcesses())
            {
                if (clsProcess.ProcessName.StartsWith(name))
                {
                    clsProcess.Kill();
                    return true;
                }
            }

            return false;
        }

        //*********************************************************************************************************************************************
        //Function Name     : ReadCustomINIValues()
        //Input Parameters  : path, section, Key
        //Description       : Function to read INI file
        //Date              : 12/17/2008
        //*********************************************************************************************************************************************
        protected string ReadCustomINIValues(string path, string section, string Key)
        {
            // Creates a new IniFile reader on each call and returns whatever IniReadValue gives
            // for the section and key; nothing is cached between calls.
            IniFile INI = new IniFile(path);
            string value = INI.IniReadValue(section, Key);

            return value;
        }


        //*********************************************************************************************************************************************
        //Function Name     : Compact_DB
        //Input Parameters  : connectionString, mdwfilename
        //Description       : Function to Compact DB
        //*********************************************************************************************************************************************
        public void Compact_DB(string connectionString, string mdwfilename)
        {
            // Compacts an Access database through the JRO.JetEngine COM object, called late-bound
            // by reflection. CompactDatabase writes the source named in connectionString into a
            // new Jet 4 file (engine type 5) at C:\tempdb.mdb. The original file is then deleted
            // and the copy moved into its place, and its size is logged before and after.
            try
            {
                System.IO.FileInfo fInfo = new System.IO.FileInfo(mdwfilename);
                Manager.WriteLog("Compacting Access DB... (Actual Size - " + fInfo.Length.ToString() + " Bytes).");

                object[] oPara;
                object oJetEngine;
                // GetTypeFromProgID returns null when JRO is not registered, and CreateInstance
                // then throws; the catch logs it before any file has been touched.
                oJetEngine = Activator.CreateInstance(Type.GetTypeFromProgID("JRO.JetEngine"));
                oPara = new object[2] { connectionString, "Provider=Microsoft.Jet.OLEDB.4.0;" + "Data Source=C:\\tempdb.mdb;Jet OLEDB:Engine Type=5" };
                oJetEngine.GetType().InvokeMember("CompactDatabase",
                     System.Reflection.BindingFlags.InvokeMethod, null,
                     oJetEngine, oPara);

                Manager.WriteLog("DELETING : " + mdwfilename);
                // The delete must come before the move because File.Move fails when the
                // destination exists. If either step throws, the compacted copy stays at
                // C:\tempdb.mdb.
                File.Delete(mdwfilename);
                File.Move("C:\\tempdb.mdb", mdwfilename);

                // Releases the COM reference at once instead of leaving it to the garbage
                // collector.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(oJetEngine);
                oJetEngine = null;
                Manager.WriteLog("Compacting DB completed.");

                System.IO.FileInfo fInfo1 = new System.IO.FileInfo(mdwfilename);
                Manager.WriteLog("Compacting Access DB... (Size after Compact - " + fInfo1.Length.ToString() + " Bytes).");
            }
            catch (Exception ex)
            {
                // Errors raised inside InvokeMember arrive wrapped in TargetInvocationException,
                // so the inner message is logged when one exists.
                Manager.WriteLog("Error(CompactAccessDB) - " + (ex.InnerException ?? ex).Message.ToString());
            }
        }
        #endregion

        #region "Initial Program Run"

        //*********************************************************************************************************************************************
        //Function Name     : Load_Registry()
        //Input Parameters  : None 
        //Description       : Function to Load RB Registry Entries
        //*********************************************************************************************************************************************
        private void Load_Registry()
        {
            // Copies settings from the product's registry key into the static DBConn, RKey,
            // Filters and Manager fields. One try covers every read in a fixed order, so an
            // exception leaves all later settings at their previous values. A non-numeric LogLevel
            // is one such case, since Convert.ToInt16 throws on it.
            try
            {
                string sValue = "";

                // The database folder falls back from ApplicationFolder to ClientDB to the
                // program's startup folder, so DB_Path is never empty once this block completes.
                DBConn.DB_Path = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "ApplicationFolder", "");

                if (string.IsNullOrEmpty(DBConn.DB_Path))
                    DBConn.DB_Path = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "ClientDB", "");

                if (string.IsNullOrEmpty(DBConn.DB_Path))
                {
                    DBConn.DB_Path = Application.StartupPath;
                }

                sValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "LogFolder", "");
                RKey.LOGFolder = sValue;

                // The log folder falls back to DB_Path, which is why the database path is resolved
                // first.
                if (string.IsNullOrEmpty(RKey.LOGFolder))
                {
                    RKey.LOGFolder = DBConn.DB_Path;
                }

                sValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "RestoreFolder", "");
                RKey.Restore_Folder = sValue;

                sValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "HaveDiskFolder", "");
                RKey.HaveDisk_Folder = sValue;

                sValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "LocalTransferPath", "");
                Filters.Local_Location = sValue;

                sValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "CSPath", "");
                Filters.Cloud_Location = sValue;

                // Each setting is reset before it is read, so a missing value means off or 0. For
                // the flags, only a case-insensitive "true" turns them on; any other text leaves
                // them false.
                Manager.LogLevel = 0;
                sValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "LogLevel", "0");
                if (!string.IsNullOrEmpty(sValue))
                    Manager.LogLevel = Convert.ToInt16(sValue);

                Manager.DLog = false;
                sValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "DLog", "False");
                if (sValue.ToLower() == "true")
                    Manager.DLog = true;

                sValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "DBType", "0");
                // Only "1" selects SQL Server. Any other value leaves DB_Type as it was, since it
                // is not reset here.
                if (sValue == "1")
                    DBConn.DB_Type = (int)DBConn.enumDBType.TYPE_SQL;

                //Disable AES 256 Bit
                RKey.DISABLE_AES256 = false;
                sValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "DisAES256", "False");
                if (sValue.ToLower() == "true")
                    RKey.DISABLE_AES256 = true;

                RKey.PRODUCT_NAME = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "ProductName", "RBackup");

                DBConn.DB_Server = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "DBServer", "");
                DBConn.DB_User = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "DBUser", "");
                DBConn.DB_Pass = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "DBPass", "");
                // This is an integrated-security string built from the loaded fields;
                // Initiate_Connection builds the final string from the same fields.
                DBConn.Conn_String = "Server=" + DBConn.DB_Server + ";Integrated security=SSPI;database=" + DBConn.DB_Name_SQL;

                RKey.strCulture = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "Culture", "English US");
                // Covers the empty string GetRegKeyValue returns from its catch, where the default
                // is not applied.
                if (string.IsNullOrEmpty(RKey.strCulture))
                    RKey.strCulture = "English US";

                //Enable/Disable AD Authentication
                RKey.EnableAuth = false;
                sValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "EnableAuth", "False");
                if (sValue.ToLower() == "true")
                    RKey.EnableAuth = true;
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Load_Registry) - " + ex.Message, 0);
            }
        }

        //*********************************************************************************************************************************************
        //Function Name     : Initiate_Connection()
        //Input Parameters  : None
        //Description       : Function to initate Database connection and Set OptionFilter, Status
        //Date              : 08/30/2017
        //*********************************************************************************************************************************************
        private void Initiate_Connection()
        {
            // Builds DBConn.Conn_String for the engine chosen by DB_Type and shows the engine in
            // the status strip, with localized text when bLoadCustom is set. It reads DB_Server,
            // DB_User, DB_Pass and DB_Path, so these values must already be loaded. A DB_Type that
            // is neither SQL nor Access leaves the string unchanged.
            try
            {
                Manager.WriteLog("CALLING InitiateConnection(UI)...");
                try
                {
                    if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                    {
                        if (bLoadCustom)
                            tsDBType.Text = getcultureText(langfile, "GarleVik", "RUI_tsDBType", "Database") + " : MSSQL";
                        else
                            tsDBType.Text = "Database : MSSQL";

                        // Windows authentication is the default. MultipleActiveResultSets lets
                        // several readers stay open on one connection, and Connect Timeout=0 makes
                        // the connection attempt wait without limit.
                        DBConn.Conn_String = "Data Source=" + DBConn.DB_Server + ";Initial Catalog=" + DBConn.DB_Name_SQL + ";Integrated Security=SSPI;MultipleActiveResultSets=true;Connect Timeout=0;";

                        // A non-empty DBUser switches the string to SQL Server authentication with
                        // DBPass in place of integrated security.
                        if (!String.IsNullOrEmpty(DBConn.DB_User))
                        {
                            DBConn.Conn_String = "Data Source=" + DBConn.DB_Server + ";user id=" + DBConn.DB_User + ";password=" + DBConn.DB_Pass + ";Initial Catalog=" + DBConn.DB_Name_SQL + ";MultipleActiveResultSets=true;Connect Timeout=0;";
                        }
                    }
                    else if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                    {
                        if (bLoadCustom)
                            tsDBType.Text = getcultureText(langfile, "GarleVik", "RUI_tsDBType", "Database") + " : Access";
                        else
                            tsDBType.Text = "Database : Access";

                        Manager.WriteLog("STEP 2 - (DBPath) - " + DBConn.DB_Path);

                        // Load_Registry always leaves DB_Path non-null, so this branch covers a
                        // path that was never loaded. A set Filters.INI_ConfigDB picks the first
                        // fixed location.
                        if (DBConn.DB_Path == null)
                        {
                            if (!string.IsNullOrEmpty(Filters.INI_ConfigDB))
                                DBConn.DB_Path = @"C:\Temp\DR\backup.mdb";
                            else
                                DBConn.DB_Path = @"C:\Program Files\Remote Backup\" + DBConn.DB_Name_OLDB;
                        }

                        // Example: DB_Path "D:\Data" gives Data Source=D:\Data\ followed by
                        // DB_Name_OLDB, because AppendBS adds the separator only when it is
                        // missing.
                        DBConn.Conn_String = "Provider=Microsoft.Jet.OLEDB.4.0;" + "User ID=Admin;Data Source=" + AppendBS(DBConn.DB_Path) + DBConn.DB_Name_OLDB;
                    }

                    // The flag stays set for the form's lifetime, so the engine text is logged
                    // only the first time this point is reached.
                    if (!bDBTypeWriteOnceInLog)
                    {
                        Manager.WriteLog(tsDBType.Text, 0);
                        bDBTypeWriteOnceInLog = true;
                    }
                }
                catch (Exception ex)
                {
                    Manager.WriteLog("Excp(Initiate_Connection) - " + ex.Message, 0);
                }
            }
            catch (Exception Ex)
            {
                Manager.WriteLog("Excp(Initiate_Connection) - " + Ex.Message, 0);
            }
        }

        //*********************************************************************************************************************************************
        //Function Name     : BindBackupSets()
        //Input Parameters  : None
        //Description       : Function to Bind Backup Sets list in Main Form
        //Date              : 10/3/2016
        //*********************************************************************************************************************************************
        private void BindBackupSets()
        {
            // Loads SetNames, upgrades the schema by adding any missing columns and tables, reads
            // SetNames again, and binds the result to cmbBackupset. Filters.Resume_Delete ends
            // true when any set has DStatus above 0. When it is false, the resume INI file in the
            // startup folder is deleted.
            try
            {
                Manager.WriteLog("Calling BindBackupSets()...");
                try
                {
                    string sQuery = "Select * FROM SetNames ORDER BY [NAME]";
                    DataTable dtSetNames = get_Data(sQuery);

                    //PSQL Columns
                    AddColumn_PSQL_In_SetNames(dtSetNames);

                    //DStatus
                    AddColumn_DStatus_In_SetNames(dtSetNames);

                    //Dynamic Tables Creation - Databases
                    Add_Dynamic_Table("Split_Data");
                    Add_Dynamic_Table("CloudDrive");
                    Add_Dynamic_Table("BBCatalog");
                    Add_Dynamic_Table("HyperVCatalog");

                    //Dynamic Columns Creation - Databases
                    Add_Dynamic_Columns();


                    if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                        SetDefaultValue_RStatus();

                    // The second read is needed because the AddColumn methods replace only their
                    // own parameter, so the table read above lacks any columns they just added.
                    sQuery = "Select * FROM SetNames ORDER BY [NAME]";
                    dtSetNames = get_Data(sQuery);

                    if (dtSetNames != null)
                    {
                        Manager.WriteLog("SetNames Count - " + dtSetNames.Rows.Count);
                        if (dtSetNames.Rows.Count > 0)
                        {
                            // Reset only when rows exist. If the query fails or returns nothing,
                            // Resume_Delete keeps its earlier value, and the file check at the end
                            // of the method uses that value.
                            Filters.Resume_Delete = false;
                                                        
                            lstSetNames.Add(new Set_Names() { SetID = 0, SetName = "All", DStatus = 0, IsPlugin = false, 
                                SQLInstance = "", SQLUser="", SQLPass="", PSQLInstance = "", PSQLPort = "", PSQLUser = "", PSQLPass = "", 
                                MySQLInstance = "", MySQLPort = "", MySQLUser = "", MySQLPass = "" } );

                            foreach (DataRow drName in dtSetNames.Rows)
                            {
                                // Convert.ToInt16 limits IDs to 32767. A larger ID throws, and the
                                // catch below ends the whole binding with the combo box left
                                // unfilled.
                                int iID = Convert.ToInt16(drName["ID"].ToString());
                                String sSetName = drName["Name"].ToString();
                                short bDStatus = 0;
                                if (!drName.IsNull("DStatus"))
                                    bDStatus = Convert.ToInt16(drName["DStatus"]);

                                if (bDStatus > 0)
                                    Filters.Resume_Delete = true;

                                string SQLInstance = "", SQLUser = "", SQLPass = "";
                                // Each group of connection columns is read in its own try, so a
                                // database missing, say, the PSQL columns still gets its SQL
                                // values. A missing column throws in IsNull and leaves that
                                // group's values empty.
                                try
                                {
                                    SQLInstance = (!drName.IsNull("SQLInstance")) ? drName["SQLInstance"].ToString() : "";
                                    SQLUser = (!drName.IsNull("SQLUser")) ? drName["SQLUser"].ToString() : "";
                                    SQLPass = (!drName.IsNull("SQLPass")) ? drName["SQLPass"].ToString() : "";
                                }
                                catch { }

                                string PSQLInstance = "", PSQLPort = "", PSQLUser = "", PSQLPass = "";
                                try
                                {
                                    PSQLInstance = (!drName.IsNull("PSQLInstance")) ? drName["PSQLInstance"].ToString() : "";
                                    PSQLPort = (!drName.IsNull("PSQLPort")) ? drName["PSQLPort"].ToString() : "";
                                    PSQLUser = (!drName.IsNull("PSQLUser")) ? drName["PSQLUser"].ToString() : "";
                                    PSQLPass = (!drName.IsNull("PSQLPass")) ? drName["PSQLPass"].ToString() : "";
                                }
                                catch { }

                                string MySQLInstance = "", MySQLPort = "", MySQLUser = "", MySQLPass = "";
                                try
                                {
                                    MySQLInstance = (!drName.IsNull("MySQLInstance")) ? drName["MySQLInstance"].ToString() : "";
                                    MySQLPort = (!drName.IsNull("MySQLPort")) ? drName["MySQLPort"].ToString() : "";
                                    MySQLUser = (!drName.IsNull("MySQLUser")) ? drName["MySQLUser"].ToString() : "";
                                    MySQLPass = (!drName.IsNull("MySQLPass")) ? drName["MySQLPass"].ToString() : "";
                                }
                                catch { }

                                lstSetNames.Add(new Set_Names()
                                {
                                    SetID = iID,
                                    SetName = sSetName,
                                    DStatus = bDStatus,
                                    IsPlugin = false,
                                    SQLInstance = SQLInstance,
                                    SQLUser = SQLUser,
                                    SQLPass = SQLPass,
                                    PSQLInstance = PSQLInstance,
                                    PSQLPort = PSQLPort,
                                    PSQLUser = PSQLUser,
                                    PSQLPass = PSQLPass,
                                    MySQLInstance = MySQLInstance,
                                    MySQLPort = MySQLPort,
                                    MySQLUser = MySQLUser,
                                    MySQLPass = MySQLPass
                                });
                            }

                            // Items.Clear runs before DataSource is set; the combo box displays
                            // SetName and uses SetID as its value.
                            BeginInvoke((Action)(() => {
                                cmbBackupset.Items.Clear();
                                cmbBackupset.ValueMember = "SetID";
                                cmbBackupset.DisplayMember = "SetName";
                                cmbBackupset.DataSource = lstSetNames;
                            }));

                            // Manager receives the same list object rather than a copy, so a
                            // change through either reference is seen by both.
                            Manager.lstSetNames = lstSetNames;
                        }
                    }

                    BeginInvoke((Action)(() => {
                        // Queued after the binding above on the same UI queue, so the width is
                        // measured against the bound set names.
                        cmbBackupset.DropDownWidth = ComboBoxDropDownWidth(cmbBackupset);
                    }));
                }
                catch (Exception ex)
                {
                    Manager.WriteLog("Excp(BindBackupSets) - " + ex.Message.ToString());
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(BindBackupSets) - " + ex.Message.ToString());
            }

            // Sits outside both try blocks, so it runs even when loading or binding failed.
            Manager.SubStatus = "Resume Check";

            if (!Filters.Resume_Delete)
            {
                string sFISFile = AppendBS(Application.StartupPath) + Filters.ResumeDelete_INI;
                if (Delimon.Win32.IO.File.Exists(sFISFile))
                {
                    Manager.WriteLog("DELETING - " + sFISFile);
                    Delimon.Win32.IO.File.Delete(sFISFile);
                }
            }
        }

        //*********************************************************************************************************************************************
        //Function Name     : AddColumn_PSQL_In_SetNames()
        //Input Parameters  : None
        //Description       : Function to Add Column PSQLInstance in Databases
        //Date              : 12/03/2019
        //*********************************************************************************************************************************************
        private void AddColumn_PSQL_In_SetNames(DataTable dtSetNames)
        {
            // Adds the eight PostgreSQL and MySQL connection columns to SetNames when PSQLInstance
            // is missing, as nVarchar or Varchar on SQL Server and Text on Access. The check needs
            // at least one row, so an empty SetNames table is only logged and gets no columns. New
            // columns are then set to empty strings so existing rows read "" instead of NULL, and
            // a positive result from set_Data counts as success.
            string sQuery = "";

            try
            {
                Manager.WriteLog("Calling AddColumn_PSQL_In_SetNames()...");

                if (dtSetNames != null)
                {
                    if (dtSetNames.Rows.Count > 0)
                    {
                        if (!Manager.CheckColumnExists(dtSetNames, "PSQLInstance"))
                        {
                            if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                                sQuery = "ALTER TABLE [SetNames] ADD PSQLInstance nVarchar(200), PSQLPort Varchar(10), PSQLUser nVarchar(100), PSQLPass nVarchar(100), MySQLInstance nVarchar(200), MySQLPort Varchar(10), MySQLUser nVarchar(100), MySQLPass nVarchar(100)";
                            else
                                sQuery = "ALTER TABLE [SetNames] ADD PSQLInstance Text(200), PSQLPort Text(10), PSQLUser Text(100), PSQLPass Text(100), MySQLInstance Text(200), MySQLPort Text(10), MySQLUser Text(100), MySQLPass Text(100)";

                            // The ALTER result is not checked; success is judged only by the
                            // UPDATE that follows.
                            set_Data(sQuery);

                            sQuery = "UPDATE [SetNames] SET [PSQLInstance] = '', [PSQLPort] = '', [PSQLUser] = '', [PSQLPass] = '', [MySQLInstance] = '', [MySQLPort] = '', [MySQLUser] = '', [MySQLPass] = ''";
                            if (set_Data(sQuery) > 0)
                            {
                                Manager.WriteLog("PSQL/MySQL columns added sucessfully in SetNames.");

                                string sQury = "Select * FROM SetNames ORDER BY [NAME]";
                                // This replaces only the local parameter; BindBackupSets reads
                                // SetNames again itself.
                                dtSetNames = get_Data(sQury);
                            }
                            else
                                Manager.WriteLog("Unable to add PSQL columns in SetNames.", 0);
                        }
                    }
                    else
                        Manager.WriteLog("Unable to add PSQL columns in SetNames.", 0);
                }
                else
                    Manager.WriteLog("Unable to add PSQL columns in SetNames.", 0);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(AddColumn_PSQL_In_SetNames) - " + ex.Message.ToString());
            }
        }

        //*********************************************************************************************************************************************
        //Function Name     : AddColumn_DStatus_In_SetNames()
        //Input Parameters  : None
        //Description       : Function to Add Column DStatus in SetNames
        //Date              : 12/03/2019
        //*********************************************************************************************************************************************
        private void AddColumn_DStatus_In_SetNames(DataTable dtSetNames)
        {
            // Follows the same pattern for a single DStatus column, created as int on SQL Server
            // and Number on Access. Every row is then set to 0, which BindBackupSets treats as no
            // pending deletion because only values above 0 set Resume_Delete.
            string sQuery = "";

            try
            {
                Manager.WriteLog("Calling AddColumn_DStatus_In_SetNames()...");
                if (dtSetNames != null)
                {
                    if (dtSetNames.Rows.Count > 0)
                    {
                        if (!Manager.CheckColumnExists(dtSetNames, "DStatus"))
                        {
                            if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                                sQuery = "ALTER TABLE [SetNames] ADD DStatus int";
                            else
                                sQuery = "ALTER TABLE [SetNames] ADD DStatus Number";

                            set_Data(sQuery);

                            sQuery = "UPDATE [SetNames] SET [DStatus] = 0";
                            if (set_Data(sQuery) > 0)
                            {
                                Manager.WriteLog("DStatus column added sucessfully in SetNames.");

                                string sQury = "Select * FROM SetNames ORDER BY [NAME]";
                                dtSetNames = get_Data(sQury);
                            }
                            else
                                Manager.WriteLog("Unable to add DStatus column in SetNames.", 0);
                        }
                    }
                    else
                        Manager.WriteLog("Unable to add DStatus column in SetNames.", 0);
                }
                else
                    Manager.WriteLog("Unable to add DStatus column in SetNames.", 0);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(AddColumn_DStatus_In_SetNames) - " + ex.Message.ToString());
            }
        }

        //*********************************************************************************************************************************************
        //Function Name     : AddColumn_RStatus_In_Catalog()
        //Input Parameters  : None
        //Description       : Function to Add Column RStatus in Catalog
        //Date              : 07/30/2019
        //*********************************************************************************************************************************************
        private void AddColumn_RStatus_In_Catalog()
        {
            // Adds seven columns to Catalog in one ALTER when GoogleDriveFileID is missing. That
            // single column stands for the whole group, so a table that already has it is not
            // altered, even if other columns of the group are missing. The TOP 1 probe needs at
            // least one Catalog row; with an empty table nothing is added. The Split column is Bit
            // on SQL Server and Yes/No on Access.
            string sQuery = "";
            DataTable dt = new DataTable();

            try
            {
                Manager.WriteLog("Calling AddColumn_RStatus_In_Catalog()...");

                string sQury = "SELECT TOP 1 * FROM [CATALOG]";
                dt = get_Data(sQury);

                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        if (!Manager.CheckColumnExists(dt, "GoogleDriveFileID"))
                        {
                            if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                                sQuery = "ALTER TABLE [Catalog] ADD RStatus int,  BitBackupModule int, [Split] Bit, SplitCount int, GoogleDriveFileID Varchar(255),  OneDriveFileID Varchar(255), CloudBackupLocation Varchar(50)";
                            else
                                sQuery = "ALTER TABLE [Catalog] ADD RStatus Number,  BitBackupModule Number, [Split] Yes/No, SplitCount Number, GoogleDriveFileID Text(255),  OneDriveFileID Text(255), CloudBackupLocation Text(50)";

                            set_Data(sQuery);

                            // [Split] is set to 0, as in the Schedule update at line 917, which
                            // both engines accept.
                            sQuery = "UPDATE [Catalog] SET [RStatus] = 0,  BitBackupModule = 0, [Split] = 0, SplitCount = 0, GoogleDriveFileID = '', OneDriveFileID = '', CloudBackupLocation = ''";
                            if (set_Data(sQuery) > 0)
                                Manager.WriteLog("RStatus column added sucessfully in Catalog.");
                            else
                                Manager.WriteLog("Unable to add RStatus column in Catalog.", 0);
                        }
                    }
                    else
                        Manager.WriteLog("Unable to add RStatus column in Catalog.", 0);
                }
                else
                    Manager.WriteLog("Unable to add RStatus column in Catalog.", 0);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(AddColumn_RStatus_In_Catalog) - " + ex.Message.ToString());
            }

            dt = null;
        }


        //*********************************************************************************************************************************************
        //Function Name     : AddColumn_Split_In_Schedule()
        //Input Parameters  : None
        //Description       : Function to Add Column Split in Schedule
        //Date              : 07/30/2019
        //*********************************************************************************************************************************************
        private void AddColumn_Split_In_Schedule()
        {
            // Follows the same pattern for Schedule: SplitThreshold marks the group of four
            // columns, and at least one Schedule row must exist. The new columns are filled with 0
            // or an empty string so existing rows hold no NULLs in them.
            string sQuery = "";
            DataTable dt = new DataTable();

            try
            {
                Manager.WriteLog("Calling AddColumn_Split_In_Schedule()...");

                string sQury = "SELECT TOP 1 * FROM [Schedule]";
                dt = get_Data(sQury);

                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        if (!Manager.CheckColumnExists(dt, "SplitThreshold"))
                        {
                            if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                                sQuery = "ALTER TABLE [Schedule] ADD  SplitThreshold int, ChunkThreshold int, [Split] Bit, CloudBackupLocation Varchar(50)";
                            else
                                sQuery = "ALTER TABLE [Schedule] ADD  SplitThreshold Number, ChunkThreshold Number, [Split] Yes/No, CloudBackupLocation Text(50)";

                            set_Data(sQuery);

                            // A positive result from set_Data is logged as success; anything else
                            // logs the failure message.
                            sQuery = "UPDATE [Schedule] SET  SplitThreshold = 0, ChunkThreshold = 0, [Split] = 0, CloudBackupLocation = ''";
                            if (set_Data(sQuery) > 0)
                                Manager.WriteLog("SplitThreshold column added sucessfully in Schedule.");
                            else
                                Manager.WriteLog("Unable to add SplitThreshold column in Schedule.", 0);
                        }
                    }
                    else
                        Manager.WriteLog("Unable to add SplitThreshold column in Schedule.", 0);
                }
                else
                    Manager.WriteLog("Unable to add SplitThreshold column in Schedule.", 0);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(AddColumn_Split_In_Schedule) - " + ex.Message.ToString());
            }

            dt = null;
        }

        #endregion
        #endregion
    }
}
