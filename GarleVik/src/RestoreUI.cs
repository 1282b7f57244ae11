/*
 * Reads the program's settings from the local-machine registry, builds an SQL Server or Access
 * connection string, and keeps the restore form's file grid and selection counters in step with
 * the catalog database. Load_Registry has to run before Initiate_Connection, because the server,
 * credentials, database type and path it stores are what the connection string is built from.
 * Add_Dynamic_Views then rebuilds the FULLCATALOG view and, on top of it, the FCLatest view, which
 * applies the form's date and backup-set filters. Worker threads and the UI thread coordinate
 * through the shared Manager.Status and Manager.SubStatus strings, the Counters values and the
 * bBindingGrid flag, and every label change is marshalled back to the UI thread with BeginInvoke
 * or Invoke.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Data;
using System.Runtime.InteropServices;
using ADODB;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Reflection;
using Delimon.Win32.IO;



namespace GarleVik
{
	public partial class RestoreUI : System.Windows.Forms.Form
	{
        #region GLOBAL_VARIABLES
        private List<HyperVCatalog> lstHypeVCat = new List<HyperVCatalog>();

        private int tolerance = 16;
        private bool bSmallSize = false;
        private List<Set_Names> lstSetNames = new List<Set_Names>();
        private List<Folders> lstFolders = new List<Folders>();
        private List<int> lstCatIDs_In_Grid = new List<int>();
        private List<RestoreList> cRestoreList = new List<RestoreList>();
        private Stopwatch swElapsed = new Stopwatch();
        private DataTable dtFolders = null;
        /// <summary>
        /// Holds the rows of the last grid query; startThread fills it on a worker thread and
        /// btnAdd_Click empties it before a new search.
        /// </summary>
        private DataTable dtFiles = null;
        private bool isTopPanelDragged = false;
        /// <summary>
        /// Dates are formatted with this fixed culture so the literals placed in view SQL keep one
        /// month/day order whatever the user's regional settings are.
        /// </summary>
        private CultureInfo cEnglishCulture = new CultureInfo("en-US");
        private string sQuery_BindTree = "";
        private string sQuery_Filters = "";
        private bool bMailbox_SubItems = true;
        private bool bExchItemSelected = false;
        public bool bLoadCustom = false;
        private string gCulture = null;
        /// <summary>
        /// Path of the language file that getcultureText reads; when a key is missing, the default
        /// text passed alongside it is shown instead.
        /// </summary>
        private string langfile = null;
        private string sMsg2 = "";
        private string sStatusMain = "";
        private string sStatusSub = "";
        private System.ComponentModel.IContainer components = null;

        #endregion
                

        #region GLOBAL VARIABLES - SUPERGRID
                
        Button btnSelectAll = new Button();
        CheckBox checkboxHeader = new CheckBox();
        #endregion        

        public RestoreUI()
        {
            InitializeComponent();
        }

        #region BINDTREE RELATED WORK

        /// <summary>
        /// Resets the form for a new search: it hides the restore and select-all controls, disables
        /// grid navigation, and strips the grid of its columns, data source, rows and binding list.
        /// </summary>
        private void btnAdd_Click(object sender, EventArgs e)
        {
            try
            {
                Application.DoEvents();
                Application.DoEvents();

                // Reset_Other_Controls always runs on the UI thread, because the helper thread
                // only posts it back with Invoke. The helper then waits until the message loop is
                // pumped, which can happen in the DoEvents calls below or after this handler
                // returns.
                if (!Manager.RUN_Via_SourceCode)
                {
                    thMain = new Thread(new ThreadStart(() => this.Invoke((Action)(() => Reset_Other_Controls()))));
                    thMain.Start();
                }
                else
                    Reset_Other_Controls();

                btnRestore.Visible = false;
                btnSelectAll.Visible = false;
                checkboxHeader.Visible = false;
                Grid_Navigation_Controls_Enable(false);

                sgFiles.Columns.Clear();
                sgFiles.DataSource = null;
                sgFiles.Rows.Clear();
                sgFiles.Clear_BindingList();

                // The cached table is cleared only when it has rows, so a null or already empty
                // dtFiles is left as it is.
                if (dtFiles != null && dtFiles.Rows.Count > 0)
                    dtFiles.Clear();

                // If rows remain after the first clear, the grid is cleared again and repainted so
                // that no stale rows stay on screen.
                if (sgFiles.Rows.Count > 0)
                {
                    sgFiles.DataSource = null;
                    sgFiles.Rows.Clear();
                    sgFiles.Clear_BindingList();
                    sgFiles.Refresh();
                    Application.DoEvents();
                }
                Application.DoEvents();
            }
            catch (Exception er)
            {
                Manager.WriteLog("Excp- " + er.Message.ToString(), 4);
            }
        }

        private void tmrRestore_Tick(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Rebuilds two views in order. FULLCATALOG joins every catalog row to its set name and
        /// long path, and FCLatest, which selects from FULLCATALOG, reduces it to one row per file
        /// under the current date and backup-set filters. Each view is dropped before it is
        /// created. The two steps have separate try blocks, so an error in the first still lets the
        /// second run.
        /// </summary>
        private void Add_Dynamic_Views()
        {
            try
            {
                string sQuery = "DROP VIEW FULLCATALOG";
                if (set_Data(sQuery) > 0)
                    Manager.WriteLog("VIEW FULLCATALOG Dropped.");

                // When REVERSE_SPLIT is off the view still has a BBCatID column, filled with a
                // constant 0, so the First([BBCatID]) in FCLatest always has a column to read.
                string sBBCatID = ", 0 AS [BBCatID] ";
                if (Filters.REVERSE_SPLIT)
                    sBBCatID = ", [Catalog].[BBCatID] ";

                // The RIGHT JOIN keeps catalog rows that have no LongPaths256 entry. OrigName is
                // the joined long folder plus file when the join matched; otherwise the IIf/IsNull
                // test falls back to the short Filename. Only rows with Status 2 enter the view.
                sQuery = "SELECT [Catalog].[ID], [Catalog].[DateStamp], [Catalog].[SetNameID], [Catalog].[Extension], [Catalog].[File], [Catalog].[Restore], [Catalog].[Status], [Catalog].[RStatus], " +
                         " [Catalog].[Attributes], [Catalog].[Filename], [Catalog].[StoreMethod], [Catalog].[StoreName], [Catalog].[LongPathID], [Catalog].[OrigSize], [Catalog].[PrepSize], " +
                         " [Catalog].[TrfResult], [Catalog].[PrepResult], [Catalog].[Patch], [Catalog].[FullPFolder], " +
                         " IIf(IsNull(LongPaths256.[SourceFolder] + '\\' + LongPaths256.[SourceFile]), [Filename], LongPaths256.[SourceFolder] + '\\' + LongPaths256.[SourceFile]) AS OrigName, " +
                         " SetNames.[Name] AS SetName, [Catalog].[SubFolder], [Catalog].[EncryptMethod], [Catalog].[Plugin], [Catalog].[ModifiedDate], [Catalog].[PatchName], [Catalog].[DependentFolder], [Catalog].[DependentSN], " +
                         " [Catalog].[BackupLocation], [Catalog].[LPathID], [Catalog].[FileIndex], [Catalog].[BitBackupModule], [Catalog].[CloudBackupLocation], [Catalog].[S3ID], [Catalog].[DBXID], [Catalog].[ODID], " +
                         " [Catalog].[GDID], [Catalog].[OneDriveFileID], [Catalog].[GoogleDriveFileID], [Catalog].[SplitCount], [Catalog].[Split], LongPaths256.[SourceFolder], LongPaths256.[SourceFile], " +
                         " [Catalog].[HyperVCatID] " + sBBCatID + " FROM SetNames " +
                         " INNER JOIN(LongPaths256 RIGHT JOIN[Catalog] ON LongPaths256.[LPathID] = [Catalog].[LPathID]) " +
                         " ON SetNames.[ID] = [Catalog].[SetNameID] " +
                         " WHERE [Catalog].[Status] = 2";

                sQuery = "CREATE VIEW FULLCATALOG AS " + sQuery;
                if (set_Data(sQuery) > 0)
                    Manager.WriteLog("VIEW FULLCATALOG Created.");
            }
            catch (Exception er)
            {
                Manager.WriteLog("Excp- " + er.Message.ToString(), 4);
            }

            try
            {
                string sAlias = "FC.";
                string sDateFilter = "";

                // Three day bounds are built: the start of the From day, the last second of the To
                // day, and the last second of the From day. A From date therefore yields 00:00:00
                // and 23:59:59 bounds on that same day.
                string sFromStart = dtpFrom.Value.Date.ToString(cEnglishCulture);
                string sToEnd = dtpTo.Value.Date.AddHours(23).AddMinutes(59).AddSeconds(59).ToString(cEnglishCulture);
                string sFromEnd = dtpFrom.Value.Date.AddHours(23).AddMinutes(59).AddSeconds(59).ToString(cEnglishCulture);

                // SQL Server takes date literals in single quotes, while Access needs them wrapped
                // in # signs.
                if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                {
                    sFromStart = "'" + sFromStart + "'";
                    sToEnd = "'" + sToEnd + "'";
                    sFromEnd = "'" + sFromEnd + "'";
                }
                else
                {
                    sFromStart = "#" + sFromStart + "#";
                    sToEnd = "#" + sToEnd + "#";
                    sFromEnd = "#" + sFromEnd + "#";
                }

                // Index 1 matches only the From day, 2 everything up to the end of the From day, 3
                // everything from the start of the From day, and 4 the range from the start of the
                // From day through the end of the To day. Any other index means no date filter.
                switch (cmbDate.SelectedIndex)
                {
                    case 1:
                        sDateFilter = " (([DateStamp] >= " + sFromStart + ")  AND ([DateStamp] <= " + sFromEnd + ")) ";
                        break;
                    case 2:
                        sDateFilter = " ([DateStamp] <= " + sFromEnd + ") ";
                        break;
                    case 3:
                        sDateFilter = " ([DateStamp] >=" + sFromStart + ") ";
                        break;
                    case 4:
                        sDateFilter = " (([DateStamp] >=" + sFromStart + ") AND ([DateStamp] <= " + sToEnd + "))";
                        break;
                    default:
                        sDateFilter = "";
                        break;
                }

                // Every "[" gets the view alias in front of it, so " ([DateStamp] <= x) " becomes
                // " AND  (FC.[DateStamp] <= x) ". The date literals contain no brackets and are
                // left untouched.
                if (!string.IsNullOrEmpty(sDateFilter))
                    sDateFilter = " AND " + sDateFilter.Replace("[", sAlias + "[");

                string sQuery = "DROP VIEW FCLatest";
                if (set_Data(sQuery) > 0)
                    Manager.WriteLog("VIEW FCLatest Dropped.");

                // Choosing "All" stores SetNameID 0, which stands for every backup set. Otherwise
                // the combo's bound value is converted to a 16-bit integer.
                if (cmbBackupset.Text.Trim() == "All")
                    Manager.SetNameID = 0;
                else
                    Manager.SetNameID = Convert.ToInt16(cmbBackupset.SelectedValue);

                // With SetNameID 0, rows are grouped by OrigName, LPathID and HyperVCatID. With
                // SetNameID 5, the text becomes "AND FC.[SetNameID] = 5 GROUP BY FC.[OrigName],
                // FC.[SetNameID], FC.[LPathID] , FC.[SetNameID]". Because this text follows the
                // date filter, the set condition lands inside the WHERE clause.
                string sGroupBy = " GROUP BY " + sAlias + "[OrigName], " + sAlias + "[SetNameID], " + sAlias + "[LPathID] ";
                if (Manager.SetNameID == 0)
                    sGroupBy = " GROUP BY " + sAlias + "[OrigName], " + sAlias + "[LPathID], " + sAlias + "[HyperVCatID] ";
                if (Manager.SetNameID > 0)
                    sGroupBy = "AND " + sAlias + "[SetNameID] = " + Manager.SetNameID + sGroupBy + ", " + sAlias + "[SetNameID]";

                // Each group gives one row carrying the largest DateStamp and the largest ID,
                // while the remaining columns come from the Access First() aggregate.
                sQuery = "SELECT Max(" + sAlias + "[DateStamp]) AS [DateStamp], Max(" + sAlias + "[ID]) AS [ID], First(" + sAlias + "[OrigName]) AS [OrigName], " +
                         " First(" + sAlias + "[SetNameID]) as [SetNameID], First(" + sAlias + "[Extension]) as [Extension], First(" + sAlias + "[File]) as [File], First(" + sAlias + "[Restore]) as [Restore], " +
                         " First(" + sAlias + "[Status]) as [Status], First(" + sAlias + "[Attributes]) as [Attributes], First(" + sAlias + "[Filename]) as [Filename], " +
                         " First(" + sAlias + "[StoreMethod]) as [StoreMethod], First(" + sAlias + "[StoreName]) as [StoreName], First(" + sAlias + "[LongPathID]) as [LongPathID], " +
                         " First(" + sAlias + "[OrigSize]) as [OrigSize], First(" + sAlias + "[PrepSize]) as [PrepSize], First(" + sAlias + "[Patch]) as [Patch], First(" + sAlias + "[FullPFolder]) as [FullPFolder], " +
                         " First(" + sAlias + "[SubFolder]) as [SubFolder], First(" + sAlias + "[EncryptMethod]) as [EncryptMethod], First(" + sAlias + "[Plugin]) as [Plugin], First(" + sAlias + "[PatchName]) as [PatchName], " +
                         " First(" + sAlias + "[DependentFolder]) as [DependentFolder], First(" + sAlias + "[BackupLocation]) as [BackupLocation], First(" + sAlias + "[LPathID]) as [LPathID], " +
                         " First(" + sAlias + "[BitBackupModule]) as [BitBackupModule], First(" + sAlias + "[CloudBackupLocation]) as [CloudBackupLocation], First(" + sAlias + "[S3ID]) as [S3ID], First(" + sAlias + "[DBXID]) as [DBXID], " +
                         " First(" + sAlias + "[ODID]) as [ODID], First(" + sAlias + "[GDID]) as [GDID], First(" + sAlias + "[OneDriveFileID]) as [OneDriveFileID], First(" + sAlias + "[GoogleDriveFileID]) " +
                         " as [GoogleDriveFileID], First(" + sAlias + "[SplitCount]) as [SplitCount], First(" + sAlias + "[Split]) as [Split], First(" + sAlias + "[BBCatID]) as [BBCatID], " +
                         " First(" + sAlias + "[HyperVCatID]) as [HyperVCatID] FROM FullCatalog FC " +
                         " WHERE " + sAlias + "[Status] = 2 " + sDateFilter + sGroupBy;

                sQuery = "CREATE VIEW FCLatest AS " + sQuery;
                if (set_Data(sQuery) > 0)
                    Manager.WriteLog("VIEW FCLatest Created.");
            }
            catch (Exception er)
            {
                Manager.WriteLog("Excp(Add_Dynamic_Views) - " + er.Message.ToString());
            }
        }
                
        /// <summary>
        /// Counts the catalog rows marked for restore, stores the file and byte totals in Counters,
        /// and shows them on the labels. It then moves the grid state machine on according to
        /// Manager.Status and SubStatus. The restore button's visibility follows the final file
        /// count, even when an exception occurred.
        /// </summary>
        public void get_Marked_Count()
		{
            DataTable dtMarkedCount = new DataTable();
            try
            {                                                
                AddStatus("");

                Manager.WriteLog("Calling => get_Marked_Count()...");
                                                    
                string sQuery = "SELECT * FROM vwGetMarkedCount ";
                // This query replaces the one built on the line above. Restore is tested for both
                // 1 and -1 because SQL Server stores a true bit as 1 and Access stores a true
                // Yes/No value as -1. The count covers the whole Catalog table, not only the rows
                // in the grid.
                sQuery = "SELECT Count(*) As [Files], Sum(OrigSize) As [Bytes] FROM [Catalog] " +
		                    " WHERE (([Restore] = 1) OR ([Restore] = -1))";
                                                    
                Manager.WriteLog("sQuery - " + sQuery);
                                                    
                dtMarkedCount = get_Data(sQuery);
                if (dtMarkedCount != null)
                {
                    if (dtMarkedCount.Rows.Count > 0)
                    {
                        //Reset only when data is found
                        this.BeginInvoke((Action)(() =>
                        {
                            lblFilesSelected.Text = "0";
                            lblBytesSelected.Text = "0";
                        }));

                        Counters.Files_Selected = 0;
                        // When nothing is marked, Sum returns NULL, Convert.ToString turns the
                        // DBNull into an empty string, and the counter stays 0.
                        string sFileSelected = Convert.ToString(dtMarkedCount.Rows[0]["Files"]);
                        if (! string.IsNullOrEmpty(sFileSelected))
                            Counters.Files_Selected = Convert.ToInt64(sFileSelected);

                        Counters.Bytes_Selected = 0;
                        sFileSelected = Convert.ToString(dtMarkedCount.Rows[0]["Bytes"]);
                        if (!string.IsNullOrEmpty(sFileSelected))
                            Counters.Bytes_Selected = Convert.ToInt64(sFileSelected);

                        Manager.WriteLog("Files - (" + Counters.Files_Selected + ", " + Manager.FileSize(Counters.Bytes_Selected) + ")");
                                                        
                                                        
                        //Update label and display the data only after on the fly calculation
                        this.BeginInvoke((Action)(() =>
                        {
                            lblFilesSelected.Text = Counters.Files_Selected.ToString();
                            lblBytesSelected.Text = Manager.FileSize(Counters.Bytes_Selected);

                            lblFiles.Visible = true;
                            lblSize.Visible = true;
                            lblSelected.Visible = true;
                            lblFilesSelected.Visible = true;
                            lblBytesSelected.Visible = true;
                        }));


                        Filters.Backup_SetNameID = Manager.SetNameID;
                        // The restore button is enabled only when at least one file is marked, and
                        // the set-name status is updated with the current SetNameID.
                        if (Counters.Files_Selected > 0)
                        {
                            Update_SetNames_Status(1, Manager.SetNameID);
                            this.btnRestore.Enabled = true;
                        }
                        else
                            this.btnRestore.Enabled = false;

                        sMsg1 = getcultureText(langfile, "GarleVik", "statusMSG34", "Selected") + " - ";
                        sMsg2 = getcultureText(langfile, "GarleVik", "statusMSG35", "file(s).");
       
                        if (Counters.Files_Selected > 0)
                            AddStatus(sMsg1 + Counters.Files_Selected + " " + sMsg2);
                    }
                }

                // During a grid bind, the bind is declared complete only if the bind flag has
                // already been cleared.
                if (Manager.Status == "BIND-GRID")
                {
                    if (!bBindingGrid)
                        Manager.SubStatus = "BindGrid Complete";
                }
                else if (Manager.Status == "Grid Header Events")
                {
                    // When a header action leaves no file selected, every tree node is unchecked
                    // on the UI thread. bUpdating_ChildNodes is cleared again once the walk ends,
                    // while bOTHER_EVENT_IN_PROGRESS stays set.
                    if (Counters.Files_Selected == 0)
                    {
                        this.BeginInvoke((Action)(() =>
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
                // This closes a grid event that was waiting for the count: it clears both grid
                // flags, commits the grid's pending edit and moves SubStatus to "GE-End".
                if (Manager.GridEventsInProgress == true && Manager.SubStatus == "GE-getCount")
                {
                    Manager.GridEventsInProgress = false;
                    Manager.Grid_RowClick = false;
                    this.sgFiles.EndEdit();
                    Manager.SubStatus = "GE-End";
                }
            }
            catch (Exception er)
            {
                Manager.WriteLog("Excp(getMarked_Count) - " + er.Message.ToString());
            }
            finally
            {
                // Runs even after an exception. In that case the visibility uses whatever
                // Files_Selected held when the error happened.
                if (Counters.Files_Selected > 0)
                    this.btnRestore.Visible = true;
                else
                    this.btnRestore.Visible = false;
            }
		}


        /// <summary>
        /// Walks the collection depth-first and sets every node and all of its descendants to
        /// isCheck. The flag is set to true before each node but never reset here, so the caller
        /// must clear it afterwards, as get_Marked_Count does.
        /// </summary>
        private void CheckUncheckTreeNode(TreeNodeCollection trNodeCollection, bool isCheck)
        {
            foreach (TreeNode trNode in trNodeCollection)
            {
                bUpdating_ChildNodes = true;
                trNode.Checked = isCheck;
                if (trNode.Nodes.Count > 0)
                {
                    CheckUncheckTreeNode(trNode.Nodes, isCheck);
                }
            }
        }

        /// <summary>
        /// The parameter is an object so the method can serve as a ParameterizedThreadStart target.
        /// A non-string argument throws on the cast, and the catch below logs it.
        /// </summary>
        private void startThread(object Query)
        {
            try
            {
                dtFiles = get_Data((string)Query);
                // When rows are found during a grid bind, SubStatus moves to "Get-Marked-Count".
                // Any other status leaves SubStatus unchanged.
                if (dtFiles != null && dtFiles.Rows.Count > 0)
                {
                    if (Manager.Status == "BIND-GRID")
                        Manager.SubStatus = "Get-Marked-Count";
                }
                else
                {
                    // With no rows, the method shows the no-data message, resets the set status,
                    // clears both counters and their labels, and drops bBindingGrid so the
                    // progress display can stop.
                    Manager.WriteLog(sGridSearch_NoData_Msg);
                    AddStatus(sGridSearch_NoData_Msg);

                    try
                    {
                        // A failure while resetting the set-name status is ignored so that the
                        // counters and labels below are still reset.
                        Update_SetNames_Status(0, 0);
                    }
                    catch
                    {
                    }
                    this.BeginInvoke((Action)(() =>
                    {
                    lblFilesSelected.Text = "0";
                    lblBytesSelected.Text = "0";
                    }));
                    Counters.Files_Selected = 0;
                    Counters.Bytes_Selected = 0;

                    //Stop the progress bar in case there is no data
                    bBindingGrid = false;
                    if (Manager.Status == "BIND-GRID")
                        Manager.SubStatus = "BindGrid Complete";
                }
            }
            catch(Exception er)
            {
                Manager.WriteLog("Excp(startThread): " + er.Message.ToString());
            }
        }

        #endregion BINDTREE RELATED WORK

        #region HISTORY RELATED WORK

        long lngFileIndexCatID = 0;
        bool bCmbLoadFirstTime = false;
        List<Employee> empList = new List<Employee>();

        bool bExecutingResumeQUery = false;
        bool bShowProgress = false;

        bool bLoadingFirstTime_OMRV = false;
        bool bSkip_OMRVCheckEvent = false;
        bool bDBTypeWriteOnceInLog = false;


        #endregion HISTORY RELATED WORK
                
        #region AUTH_RELATED_WORK
        frmAuthForm frmAuthentication = new frmAuthForm();
        #endregion AUTH_RELATED_WORK

        #region REG_RELATED_CODE
        /// <summary>
        /// Returns "" when the key is missing: OpenSubKey then gives null, the GetValue call
        /// throws, and the inner catch supplies the empty string. A missing value also becomes "",
        /// because Convert.ToString of null gives an empty string.
        /// </summary>
        public string ReadRegistrySQL(RegistryKey node, string nodepath, string keyname)
        {
            string s = "";

            try
            {
                try
                {
                    RegistryKey nodereg;
                    nodereg = node.OpenSubKey(@nodepath);
                    s = Convert.ToString(nodereg.GetValue(keyname));
                }
                catch
                {
                    s = "";
                }
            }
            catch (Exception) { }
            return s;

        }

        /// <summary>
        /// Looks up SQLPath under the instance's Setup key, first in the native view and then under
        /// Wow6432Node. If both are empty, it creates the key chain under Wow6432Node and asks
        /// RegistryUtility for the value from the Wow6432Node key first and the native key second.
        /// Any exception yields "".
        /// </summary>
        public string GetRegKeyValueSQLPath(string sInstanceValue)
        {
            string sValue = "";
            try
            {
                sValue = ReadRegistrySQL(Registry.LocalMachine, @"SOFTWARE\Microsoft\Microsoft SQL Server\" + sInstanceValue + "\\Setup", "SQLPath");

                //sQuery: After moving to a 64 bit OS, the path changes
                if (sValue == "")
                {
                    sValue = ReadRegistrySQL(Registry.LocalMachine, @"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server\" + sInstanceValue + "\\Setup", "SQLPath");
                }


                if (sValue == "")
                {
                    #region CreateKeyMissingErrorHandling
                    // The parent key is created first and its Setup child second. CreateSubKey
                    // would build the whole chain anyway, so this order only makes each level
                    // explicit.
                    SetRegKeyValue_SQLDB(@"Microsoft" + "\\Microsoft SQL Server\\" + sInstanceValue);
                    SetRegKeyValue_SQLDB(@"Microsoft" + "\\Microsoft SQL Server\\" + sInstanceValue + "\\Setup");
                    #endregion CreateKeyMissingErrorHandling

                    RegistryKey baseRegistryKey = Registry.LocalMachine;
                    RegistryKey regKey1 = baseRegistryKey.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\" + sInstanceValue + "\\Setup");

                    RegistryKey baseRegistryKey1 = Registry.LocalMachine;
                    RegistryKey regKey2 = baseRegistryKey1.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server\" + sInstanceValue + "\\Setup");
                    
                    sValue = RegistryUtility.GetRegKey32(regKey2, "SQLPath");
                    if (sValue == "")
                        sValue = RegistryUtility.GetRegKey64(regKey1, "SQLPath");
                }
            }
            catch (Exception)
            {
                sValue = "";
            }
            return sValue;
        }

        /// <summary>
        /// Reads HKLM\SOFTWARE\Path first and falls back to the Wow6432Node copy. Because
        /// ReadRegistry already replaces a missing value with sDefault, the fallback runs only when
        /// sDefault is empty. With a default of "0", for example, only the native path is
        /// consulted.
        /// </summary>
        public string GetRegKeyValue(string Path, string Key, string sDefault = "")
        {
            string s = "";
            try
            {
                s = ReadRegistry(Registry.LocalMachine, @"SOFTWARE\" + Path, Key, sDefault);

                //sQuery: After moving to a 64 bit OS, the path changes
                if (s == "" || s == null)
                    s = ReadRegistry(Registry.LocalMachine, @"SOFTWARE\Wow6432Node\" + Path, Key, sDefault);
            }
            catch (Exception)
            {
                s = "";
            }
            return s;
        }

        /// <summary>
        /// Any failure, including a missing key, is swallowed, and an empty or absent value is
        /// replaced by sDefault. The caller therefore cannot tell a stored default from a missing
        /// entry.
        /// </summary>
        public static string ReadRegistry(RegistryKey node, string nodepath, string keyname, string sDefault)
        {
            string s = "";
            try
            {
                RegistryKey nodereg;
                nodereg = node.OpenSubKey(@nodepath);
                s = Convert.ToString(nodereg.GetValue(keyname));
            }
            catch (Exception)
            {
            }
            if (string.IsNullOrEmpty(s))
                s = sDefault;

            return s;
        }

        /// <summary>
        /// The key is opened for writing. If it does not exist, OpenSubKey returns null and
        /// SetValue throws. Nothing here catches that, so the exception goes to the caller.
        /// </summary>
        public void WriteRegistry(RegistryKey node, string nodepath, string keyname, string nodevalue)
        {
            RegistryKey nodereg;
            nodereg = node.OpenSubKey(@nodepath, true);
            nodereg.SetValue(keyname, nodevalue);
        }

        /// <summary>
        /// On any exception, the write is retried under Wow6432Node. If the retry also fails, its
        /// exception reaches the caller.
        /// </summary>
        public void SetRegKeyValue(string Path, string Key, string nodevalue)
        {
            try
            {
                WriteRegistry(Registry.LocalMachine, @"SOFTWARE\" + Path, Key, nodevalue);
            }
            catch (Exception)
            {
                #region CreateKeyMissingErrorHandling
                WriteRegistry(Registry.LocalMachine, @"SOFTWARE\Wow6432Node\" + Path, Key, nodevalue);
                #endregion CreateKeyMissingErrorHandling
            }
        }
        public void SetRegKeyValue_SQLDB(string Path)
        {
            try
            {
                RegistryKey rkRoot = Registry.LocalMachine;
                // CreateSubKey opens the key if it exists and otherwise creates every missing
                // level under Wow6432Node. Any exception is ignored.
                RegistryKey rkSubKey = rkRoot.CreateSubKey(@"SOFTWARE\Wow6432Node\" + Path);

            }
            catch (Exception)
            {
            }
        }

        #endregion

        /// <summary>
        /// Adds a trailing backslash only when it is missing, so "C:\Data" becomes "C:\Data\" and
        /// "C:\Data\" stays the same. A null argument throws.
        /// </summary>
        public static string AppendBS(string s)
        {
            if (!s.EndsWith(@"\"))
            {
                s += @"\";
            }
            return s;
        }

        protected void StartProcess(string FilePath)
        {
            // forcing the close of cmd.exe
            FindAndKillProcess("cmd.exe");

            // starting the actual process
            Process proc = new Process();
            // Without the shell, FileName has to name an executable rather than a document.
            // WaitForExit blocks the calling thread until that process ends.
            proc.StartInfo.FileName = FilePath;
            proc.StartInfo.UseShellExecute = false;
            proc.Start();
            proc.WaitForExit();
        }

        /// <summary>
        /// Matches by prefix on ProcessName and kills only the first process found, then returns
        /// true. It returns false when no process matches.
        /// </summary>
        public bool FindAndKillProcess(string name)
        {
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
        
        /// <summary>
        /// Opens the file with IniFile on every call and returns the value for the given section
        /// and key.
        /// </summary>
        protected string ReadCustomINIValues(string path, string section, string Key)
        {
            IniFile ini = new IniFile(path);
            string value = ini.IniReadValue(section, Key);
            return value;
        }

        /// <summary>
        /// Compacts an Access database through the JRO JetEngine COM object, called late-bound by
        /// reflection. The compacted copy is written to C:\tempdb.mdb, the original file
        /// mdwfilename is deleted, and the copy is moved into its place. The file size is logged
        /// before and after.
        /// </summary>
        public void Compact_DB(string connectionString, string mdwfilename)
        {
            try
            {
                System.IO.FileInfo fi = new System.IO.FileInfo(mdwfilename);
                Manager.WriteLog("Compacting Access DB... (Actual Size - " + fi.Length.ToString() + " Bytes).");
                object obj = Activator.CreateInstance(Type.GetTypeFromProgID("JRO.JetEngine"));
                // The first argument is the source connection string. The second names the
                // destination as Jet engine type 5.
                object[] paramArr = new object[] { connectionString, "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=C:\\tempdb.mdb;Jet OLEDB:Engine Type=5" };
                {
                    obj.GetType().InvokeMember("CompactDatabase", System.Reflection.BindingFlags.InvokeMethod, null, obj, paramArr);
                }

                Manager.WriteLog("DELETING : " + mdwfilename);
                System.IO.File.Delete(mdwfilename);
                System.IO.File.Move("C:\\tempdb.mdb", mdwfilename);

                System.Runtime.InteropServices.Marshal.ReleaseComObject(obj);
                obj = null;
                Manager.WriteLog("Compacting DB completed.");

                System.IO.FileInfo fi1 = new System.IO.FileInfo(mdwfilename);
                Manager.WriteLog("Compacting Access DB... (Size after Compact - " + fi1.Length.ToString() + " Bytes).");
            }
            catch (Exception e)
            {
                // Errors from InvokeMember arrive wrapped in a TargetInvocationException, so the
                // inner message, which holds the COM error, is logged when one is present.
                Manager.WriteLog("Error(CompactAccessDB) - " + (e.InnerException != null ? e.InnerException.Message : e.Message));
            }
        }

        /// <summary>
        /// Loads every setting from the program's registry key into static fields, with defaults
        /// where a value is missing. An exception, such as a non-numeric LogLevel, jumps to the
        /// catch, and every setting after it keeps its earlier value.
        /// </summary>
        private void Load_Registry()
        {
            try
            {
                //Read from registry to know the Current DB available in the Computer

                #region DBPath
                string sValue = "";
                // The database folder is taken from ApplicationFolder, then from ClientDB, then
                // from the application's startup folder. DB_Path is therefore never left empty.
                DBConn.DB_Path = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "ApplicationFolder", "");

                if (string.IsNullOrEmpty(DBConn.DB_Path))
                    DBConn.DB_Path = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "ClientDB", "");

                if (string.IsNullOrEmpty(DBConn.DB_Path))
                {
                    DBConn.DB_Path = Application.StartupPath;
                }
                #endregion DBPath

                #region LogFolder
                sValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "LogFolder", "");
                RKey.LOGFolder = sValue;

                // With no LogFolder set, logs go to the database folder resolved above.
                if (string.IsNullOrEmpty(RKey.LOGFolder))
                {
                    RKey.LOGFolder = DBConn.DB_Path;
                }
                #endregion LogFolder

                #region Restore_Folder
                sValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "RestoreFolder", "");
                RKey.Restore_Folder = sValue;

                //This registry value is not write back, if folder not exists, dont use it
                if (!Delimon.Win32.IO.Directory.Exists(RKey.Restore_Folder))
                    RKey.Restore_Folder = "";
                #endregion Restore_Folder

                #region HaveDisk_Folder
                sValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "HaveDiskFolder", "");
                RKey.HaveDisk_Folder = sValue;
                //This registry values is not corrected, if folder not exists
                if (!Delimon.Win32.IO.Directory.Exists(RKey.HaveDisk_Folder))
                    RKey.HaveDisk_Folder = "";
                #endregion HaveDisk_Folder

                #region LocalTransferPath
                sValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "LocalTransferPath", "");
                Filters.Local_Location = sValue;
                #endregion LocalTransferPath

                #region CSPath
                sValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "CSPath", "");
                Filters.Cloud_Location = sValue;
                #endregion CSPath

                #region LogLevel
                Manager.LogLevel = 0; //Default
                sValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "LogLevel", "0");
                if (!string.IsNullOrEmpty(sValue))
                    Manager.LogLevel = Convert.ToInt16(sValue);
                #endregion LogLevel

                #region DLog
                Manager.DLog = false;
                sValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "DLog", "False");
                if (sValue.ToLower() == "true")
                    Manager.DLog = true;
                #endregion DLog

                #region DBTYPE
                // Only "1" selects SQL Server. Any other value leaves DB_Type as it was.
                sValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "DBType", "0");

                if (sValue == "1")
                    DBConn.DB_Type = (int)DB_TYPE.SQL;
                #endregion DBTYPE                

                #region AES256
                RKey.DISABLE_AES256 = false;
                sValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "DisAES256", "False");
                if (sValue.ToLower() == "true")
                    RKey.DISABLE_AES256 = true;

                #endregion AES256

                #region PRODUCT_NAME
                RKey.PRODUCT_NAME = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "ProductName", "RBackup");
                #endregion PRODUCT_NAME

                #region DB_SERVER_USER_PASS
                DBConn.DB_Server = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "DBServer", "");
                DBConn.DB_User = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "DBUser", "");
                DBConn.DB_Pass = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "DBPass", "");

                //only assign sql connection string here
                DBConn.Conn_String = "Server=" + DBConn.DB_Server + ";Integrated security=SSPI;database=" + DBConn.DB_Name_SQL;
                #endregion DB_SERVER_USER_PASS

                #region Culture
                RKey.strCulture = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "Culture", "English US");
                if (string.IsNullOrEmpty(RKey.strCulture))
                    RKey.strCulture = "English US";
                #endregion Culture

                #region Auth
                RKey.EnableAuth = false;
                sValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "EnableAuth", "False");
                if (sValue.ToLower() == "true")
                    RKey.EnableAuth = true;
                #endregion Auth

            }
            catch (Exception er)
            {
                Manager.WriteLog("Excp(Load_Registry) - " + er.Message, 0);
            }
        }


        /// <summary>
        /// Builds DBConn.Conn_String for the configured database type and shows that type in the
        /// status strip, translated when bLoadCustom is set. If DB_Type is neither SQL nor Access,
        /// both branches are skipped and the connection string stays as it was.
        /// </summary>
        private void Initiate_Connection()
        {
            try
            {
                Manager.WriteLog("CALLING InitiateConnection(UI)...");
                
                try
                {
                    if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                    {
                        if (bLoadCustom)
                            tsDBType.Text = getcultureText(langfile, "GarleVik", "RUI_tsDBType", "Database") + " : MSSQL";
                        else
                            tsDBType.Text = "Database : MSSQL";

                        // Integrated Windows authentication is used by default. Connect Timeout=0
                        // makes the client wait without limit for a connection, and
                        // MultipleActiveResultSets lets several readers stay open on one
                        // connection.
                        DBConn.Conn_String = "Data Source=" + DBConn.DB_Server + ";Initial Catalog=" + DBConn.DB_Name_SQL + ";" +
                                                "Integrated Security=SSPI;MultipleActiveResultSets=true;Connect Timeout=0;";

                        // A stored user name switches the string to SQL Server login with the
                        // stored password.
                        if (!string.IsNullOrEmpty(DBConn.DB_User))
                        {
                            DBConn.Conn_String = "Data Source=" + DBConn.DB_Server + ";user id=" + DBConn.DB_User + ";password=" + DBConn.DB_Pass +
                                               ";Initial Catalog=" + DBConn.DB_Name_SQL + ";MultipleActiveResultSets=true;Connect Timeout=0;";
                        }
                    }
                    else if (DBConn.DB_Type == (int)DB_TYPE.Access)
                    {
                        if (bLoadCustom)
                            tsDBType.Text = getcultureText(langfile, "GarleVik", "RUI_tsDBType", "Database") + " : Access";
                        else
                            tsDBType.Text = "Database : Access";

                        
                        Manager.WriteLog("STEP 2 - (DBPath) - " + DBConn.DB_Path);

                        // Load_Registry always leaves DB_Path set, so this fallback applies only
                        // when it has not run. In that case, the fixed path chosen depends on
                        // whether an INI config database is named.
                        if (DBConn.DB_Path == null)
                        {
                            if (!string.IsNullOrEmpty(Filters.INI_ConfigDB))
                               DBConn.DB_Path = @"C:\Temp\DR\backup.mdb";
                            else
                                DBConn.DB_Path = @"C:\Program Files\Remote Backup\" + DBConn.DB_Name_OLDB;
                        }                       
                        // AppendBS makes sure a backslash separates the folder from the database
                        // file name.
                        DBConn.Conn_String = "Provider=Microsoft.Jet.OLEDB.4.0;User ID=Admin;Data Source=" + AppendBS(DBConn.DB_Path) + DBConn.DB_Name_OLDB;
                    }
                    
                    // The database type is logged once per form instance, although the connection
                    // string is rebuilt on every call.
                    if (!bDBTypeWriteOnceInLog)
                    {
                        Manager.WriteLog(tsDBType.Text, 0);
                        bDBTypeWriteOnceInLog = true;
                    }
                }
                catch(Exception er)
                {
                    Manager.WriteLog("Excp(Initiate_Connection) - " + er.Message, 0);
                }

            }
            catch (Exception e)
            {
                Manager.WriteLog("Excp(Initiate_Connection) - " + e.Message, 0);
            }
        }
    }
}
