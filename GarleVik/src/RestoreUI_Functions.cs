/*
 * Partial form code for the restore window: a catalog search that fills the paged file grid,
 * handlers for the restore-location checkbox and the selection tree, Google Drive credential setup
 * with a round-trip connection test, a lock-string lookup, and Hyper-V catalog selection syncing.
 * SearchFile_InGrid builds a query for the active database type and runs it on a worker thread
 * that it joins at once. It then rewrites each returned row's display columns by plug-in type,
 * sorts the table and binds it. WriteGdriveInfo calls CreateJsonFile for each Google Drive account
 * and falls back to GoogleDriveTestConnection when no token folder exists. LoadHyperVCatalogInfo
 * caches HyperVCatalog rows in lstHypeVCat and updates the Restore flag of linked catalog entries,
 * while fields such as dtFiles, bGridSearchEvent and the tree flags are shared with the rest of
 * the form.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Data;
using System.Linq;

namespace GarleVik
{
    public partial class RestoreUI : Form
    {

        #region Custom Fileters functions

        /// <summary>
        /// Searches restorable records with Status 2 whose path contains the search box text, takes
        /// at most Manager.Grid_BatchSize rows, and shows them in sgFiles with paging. The grid and
        /// dtFiles are emptied first. When nothing matches and bGridSearchEvent is still set, the
        /// user is told, the search text is cleared and the grid is reloaded through
        /// BindGrid_NEW(false). Any exception is logged and the method returns without rethrowing.
        /// </summary>
        public void SearchFile_InGrid()
        {
            try
            {
                Manager.WriteLog("Calling SearchFile_InGrid()...");
                // With bLoadCustom set, the status text comes from the language file, and the
                // English strings are passed as fallback values.
                if (bLoadCustom)
                    AddStatus(getcultureText(langfile, "GarleVik", "statusMSG42", "Searching a file from") + " " + Counters.Files_Selected + " " + getcultureText(langfile, "GarleVik", "statusMSG43", "records."));
                else
                    AddStatus("Searching a file from " + Counters.Files_Selected + " records.");

                // Set before the query runs; the result branches below act on rows only while this
                // flag is still true after the worker thread has finished.
                bGridSearchEvent = true;

                // Lets the status message paint before the grid is torn down and the query blocks
                // the UI thread.
                Application.DoEvents();


                // The grid is reset in full, including its custom binding list, so no column or
                // row from the previous batch survives into the search result.
                sgFiles.Columns.Clear();
                sgFiles.DataSource = null;
                sgFiles.Rows.Clear();
                sgFiles.Clear_BindingList();


                // Emptying dtFiles means that a query yielding nothing leads to the no-match
                // branch below instead of showing the old rows.
                if (dtFiles != null && dtFiles.Rows.Count > 0)
                    dtFiles.Clear();


                //Clear Grid Datasource and Bindingsource
                if (sgFiles.Rows.Count > 0)
                {
                    sgFiles.DataSource = null;
                    sgFiles.Rows.Clear();

                    sgFiles.Clear_BindingList();
                    sgFiles.Refresh();
                    Application.DoEvents();
                }



                // Single quotes in the search text are doubled, so a term such as O'Neil becomes
                // O''Neil inside the LIKE literal; the term is wrapped in % so it matches anywhere
                // in the path.
                string sSql = "";
                string sWhere = "";
                // On SQLite the query reads FullCatalog, where a selected record has Restore = -1;
                // the other database reads Catalog, where selection is stored as 1.
                if (DBConn.DB_Type == (int)DB_TYPE.SQLite)
                {
                    sWhere = " AND ([Origname] LIKE '%" + txtSearchFile.Text.Trim().Replace("'", "''") + "%') ";
                    sSql = @"Select TOP " + Manager.Grid_BatchSize + " [Restore] AS [Select], [ID] AS CatID, '' AS [Filename], " +
                        @"[Origname] AS FullPath, [DateStamp],  PlugIn, '' AS FILES " +
                        @"FROM [FullCatalog]  " +
                        @"WHERE [Restore] = -1  " +
                        @"AND [Status] = 2 " + sWhere + " ORDER BY [ID], [Origname]";
                }
                else
                {
                    // The full path comes from LongPaths256 (folder plus backslash plus file) when
                    // the row has an LPathID and that long-path row has the same SetNameID;
                    // otherwise it comes from Catalog.Filename. The filter uses the same
                    // expression, so long paths are searched as well.
                    sWhere = " AND ((CASE WHEN C.LPathID > 0 AND C.SetNameID = L.SetNameID THEN (L.SourceFolder + '\\' + L.SourceFile) ELSE C.[Filename] END) LIKE N'%" + txtSearchFile.Text.Trim().Replace("'", "''") + "%') "; ;
                    sSql = @"SELECT TOP " + Manager.Grid_BatchSize + " [Restore] AS [Select], [ID] AS CatID, '' AS [FILENAME], " +
                         @" CASE WHEN C.LPathID > 0 AND C.SetNameID = L.SetNameID THEN (L.SourceFolder + '\' + L.SourceFile) " +
                         @" ELSE C.[Filename] END AS FullPath, [DateStamp], PlugIn, '' AS FILES " +
                        @" FROM [Catalog] C " +
                        @" LEFT OUTER JOIN LongPaths256 AS L ON C.LPathID = L.LPathID " +
                        @" WHERE ([Restore] = 1) " +
                        " AND ([Status] = 2) " + sWhere + " ORDER BY C.[ID], [FullPath] ";

                }
                // The query runs on th_BindTreeView through startThread, and Join blocks here
                // until that thread ends, so the dtFiles checks below see the finished result.
                th_BindTreeView = new Thread(startThread);
                th_BindTreeView.Start(sSql);
                th_BindTreeView.Join();


                Manager.WriteLog("GridSearchEvent(SFG) - " + bGridSearchEvent.ToString());
                if (dtFiles != null && dtFiles.Rows.Count > 0 && bGridSearchEvent)
                {
                    // The ID list and the min and max bounds from the previous batch are reset;
                    // the loop collects the IDs of the rows about to be shown.
                    lstCatIDs_In_Grid.Clear();
                    lngMaxCatID = 0;
                    lngMinCatID = 0;

                    // Each row's display columns are rewritten according to its PlugIn value. A
                    // failure in one row is logged and the loop moves on to the next row.
                    foreach (DataRow dr in dtFiles.Rows)
                    {
                        try
                        {
                            lstCatIDs_In_Grid.Add(Convert.ToInt32(dr["CatID"]));

                            #region "Grid_Populate"
                            string sFilename = "";
                            string sFullPath = "";
                            try
                            {
                                // Full image rows keep the whole path as their display name, and
                                // every other plug-in keeps only the last path segment. FILENAME
                                // receives the last segment in both cases. DataTable column lookup
                                // falls back to a case-insensitive match, so FILENAME and
                                // Filename, and FullPath and Fullpath, address the same columns.
                                if (Convert.ToString(dr["PlugIn"]) == "Full Image Backup")
                                    sFilename = Convert.ToString(dr["FullPath"]);
                                else
                                    sFilename = Path.GetFileName(Convert.ToString(dr["FullPath"]));

                                sFullPath = Convert.ToString(dr["FullPath"]);
                                dr["FILENAME"] = Path.GetFileName(Convert.ToString(dr["FullPath"]));
                            }
                            catch { }
                            // For any non-empty plug-in other than plain Exchange Server, the
                            // extension is stripped and the result becomes both Filename and
                            // Fullpath. Example: FullPath D:\Backups\db1.rbsqlx gives sFilename
                            // db1.rbsqlx and FILES db1.rbsqlx, and Filename and Fullpath both
                            // become db1. A name with no dot makes Substring throw; the inner
                            // catch swallows the exception and the name stays whole.
                            if (Convert.ToString(dr["PlugIn"]) != "" && Convert.ToString(dr["PlugIn"]) != "Exchange Server")
                            {
                                try
                                {
                                    dr["Fullpath"] = dr["Filename"];
                                    dr["FILES"] = sFilename;

                                    string sFiles = dr["FILES"].ToString();
                                    try
                                    {
                                        sFiles = sFiles.Substring(0, sFiles.LastIndexOf("."));
                                    }
                                    catch { }

                                    dr["Filename"] = sFiles;

                                    dr["Fullpath"] = sFiles;
                                }
                                catch { }
                            }

                            // SQL Server rows start again from FILES, the file name with its
                            // extension, and remove .rbsqlx and then .rbsql. The order matters:
                            // removing .rbsql first would turn db1.rbsqlx into db1x, while this
                            // order gives db1 for both Filename and Fullpath.
                            if (Convert.ToString(dr["PlugIn"]) == "SQL Server")
                            {

                                try
                                {
                                    try
                                    {
                                        dr["Filename"] = dr["FILES"].ToString().Replace(".rbsqlx", "");
                                    }
                                    catch { }

                                    try
                                    {
                                        dr["Filename"] = dr["Filename"].ToString().Replace(".rbsql", "");
                                    }
                                    catch { }
                                    dr["Fullpath"] = dr["Filename"].ToString();
                                }
                                catch { }
                            }
                            else if (Convert.ToString(dr["PlugIn"]) == "Full Image Backup")
                            {
                                try
                                {
                                    // Full image rows show the full path without its extension,
                                    // because the step above already trimmed it. For example,
                                    // D:\Images\disk1.vhdx is shown as D:\Images\disk1.
                                    dr["Filename"] = dr["Fullpath"].ToString();
                                    Manager.WriteLog("dr[Filename] - " + dr["Filename"].ToString());

                                }
                                catch { }
                            }
                            else if (Convert.ToString(dr["PlugIn"]) == "Hyperv")
                            {
                                // Hyper-V rows get their original full path back and display the
                                // path segment two levels below a folder named hyperv, in any
                                // case. Example: E:\Store\HyperV\Host1\VM01\disk.vhdx shows VM01.
                                // Without such a folder the Filename stays the full path. If fewer
                                // than two segments follow that folder, the index throws and the
                                // catch leaves Filename empty.
                                try
                                {
                                    dr["Fullpath"] = sFullPath;
                                    dr["Filename"] = sFullPath;
                                    string[] folderName1 = sFullPath.Split(new char[] { '\\' });

                                    for (int i = 0; i < folderName1.Length; i++)
                                    {

                                        if (folderName1[i].ToLower() == "hyperv")
                                        {
                                            dr["Filename"] = folderName1[i + 2];
                                            break;
                                        }

                                    }
                                }
                                catch { dr["Filename"] = ""; }
                            }
                            else if (Convert.ToString(dr["PlugIn"]) == "System State")
                            {
                                // System State rows show the plug-in name instead of a file name;
                                // the Database Level Exchange and Active Directory branches below
                                // do the same.
                                try
                                {
                                    dr["Filename"] = dr["PlugIn"].ToString();

                                }
                                catch { }
                            }
                            else if (Convert.ToString(dr["PlugIn"]) == "Exchange Server-Database Level")
                            {
                                try
                                {
                                    dr["Filename"] = dr["PlugIn"].ToString();

                                }
                                catch { }
                            }
                            else if (Convert.ToString(dr["PlugIn"]).Contains("Active Directory"))
                            {
                                try
                                {
                                    dr["Filename"] = dr["PlugIn"].ToString();

                                }
                                catch { }
                            }
                            else if (Convert.ToString(dr["PlugIn"]).Contains("Exchange Server"))
                            {
                                try
                                {

                                    // This branch handles the remaining plug-ins containing
                                    // Exchange Server, including plain Exchange Server, whose
                                    // Fullpath the extension step left untouched. Filename keeps
                                    // the item name before any '#', and Fullpath runs from the
                                    // Exchange Server folder to the item's parent. Example:
                                    // C:\Data\Exchange Server\Mailbox1\Inbox\msg#42 gives msg and
                                    // Exchange Server\Mailbox1\Inbox.
                                    dr["FILES"] = sFilename;
                                    sFullPath = dr["FILES"].ToString();
                                    if (sFullPath.Contains("#"))
                                        sFullPath = sFullPath.Substring(0, sFullPath.IndexOf('#'));

                                    dr["Filename"] = sFullPath;


                                    sFullPath = dr["Fullpath"].ToString();
                                    sFullPath = sFullPath.Substring(0, sFullPath.LastIndexOf("\\"));

                                    // If the \Exchange Server\ marker is absent, IndexOf returns
                                    // -1 and the +1 makes the start index 0, so the whole trimmed
                                    // path is kept.
                                    sFullPath = sFullPath.Substring(sFullPath.IndexOf("\\Exchange Server\\") + 1);

                                    dr["Fullpath"] = sFullPath;


                                }
                                catch { }
                            }
                            else
                                dr["PlugIn"] = "";
                            #endregion

                        }
                        catch (Exception ee)
                        {
                            Manager.WriteLog("Excp(BindGrid_NEW(1)) - " + ee.Message.ToString());
                        }


                    }

                    try
                    {
                        if (dtFiles.Rows.Count > 0)
                        {
                            sgFiles.Columns.Clear();
                            Grid_Add_Columns();
                            Add_Header_CheckBox();
                            // The header checkbox handler is detached before the box is unchecked,
                            // so the reset does not fire checkboxHeader_CheckedChanged; the
                            // handler is attached again after binding below.
                            checkboxHeader.CheckedChanged -= new System.EventHandler(this.checkboxHeader_CheckedChanged);
                            checkboxHeader.Checked = false;
                        }

                    }
                    catch { }

                    sgFiles.Enabled = true;


                    btnRestore.Enabled = true;

                    sgFiles.AutoGenerateColumns = false;
                    bindingNavigator1.Enabled = true;

                    Application.DoEvents();

                    Manager.WriteLog("Files count(SFG) - " + dtFiles.Rows.Count);

                    sgFiles.PageSize = Manager.Grid_PageSize;

                    #region "GRID_COL_WIDTH"
                    try
                    {
                        // The indexes assume the column order built by Grid_Add_Columns: columns 1
                        // and 5 to 8 are hidden, column 0 is shown, and columns 2 to 4 are shown
                        // read-only. The later width lines override the earlier ones, so column 0
                        // ends at 80 and column 4 at 125. A missing column throws, and the catch
                        // skips the remaining settings.
                        sgFiles.Columns[1].Visible = false;
                        sgFiles.Columns[5].Visible = false;
                        sgFiles.Columns[6].Visible = false;
                        sgFiles.Columns[0].Visible = true;
                        sgFiles.Columns[0].Width = GRID_CHECKBOX_COLUMN_WIDTH;
                        sgFiles.Columns[2].Visible = true;
                        sgFiles.Columns[2].ReadOnly = true;
                        sgFiles.Columns[3].Visible = true;
                        sgFiles.Columns[3].ReadOnly = true;
                        sgFiles.Columns[4].Visible = true;
                        sgFiles.Columns[4].Width = 120;
                        sgFiles.Columns[4].ReadOnly = true;
                        sgFiles.Columns[1].Visible = false;
                        sgFiles.Columns[6].Visible = false;
                        sgFiles.Columns[7].Visible = false;  // Need this for Grid Unlocking
                        sgFiles.Columns[8].Visible = false;  // Need this for Grid Unlocking

                        sgFiles.Columns[0].Width = 80;
                        sgFiles.Columns[2].Width = 320;
                        sgFiles.Columns[3].Width = 90;
                        sgFiles.Columns[4].Width = 125;

                    }
                    catch { }
                    #endregion
                    sgFiles.Visible = true;
                    txtSearchFile.Enabled = true;

                    btnRestore.Enabled = true;


                    DataTable dt1 = new DataTable();
                    //Datatable sorted by file name
                    dtFiles.DefaultView.Sort = "[Filename] ASC";
                    // DefaultView.ToTable returns a new table in view order, so dtFiles is
                    // replaced by a copy sorted by Filename ascending before binding.
                    dt1 = dtFiles.DefaultView.ToTable();

                    dtFiles = dt1;

                    dt1 = null;


                    // Any rows the grid still holds are dropped before the paged source is set.
                    if (sgFiles != null)
                    {
                        if (sgFiles.Rows.Count > 0)
                        {
                            sgFiles.DataSource = null;
                            sgFiles.Rows.Clear();
                        }
                    }

                    try
                    {
                        checkboxHeader.Visible = true;
                        Manager.WriteLog("bs.Count - " + sgFiles.bs.Count);

                    }
                    catch { }

                    Manager.WriteLog("Binding Grid(SFG)");
                    // SetPagedDataSource is marshalled to the UI thread when needed;
                    // ClearSelection and the handler reattachment run on the calling thread in
                    // both branches.
                    if (sgFiles.InvokeRequired)
                    {
                        sgFiles.Invoke((MethodInvoker)(() => sgFiles.SetPagedDataSource(dtFiles, bindingNavigator1)));
                        sgFiles.ClearSelection();
                        checkboxHeader.CheckedChanged += new System.EventHandler(this.checkboxHeader_CheckedChanged);
                    }
                    else
                    {
                        sgFiles.SetPagedDataSource(dtFiles, bindingNavigator1);
                        sgFiles.ClearSelection();
                        checkboxHeader.CheckedChanged += new System.EventHandler(this.checkboxHeader_CheckedChanged);
                    }

                    // When the row count differs from Counters.Files_Selected, the page-count
                    // label is rebuilt on the UI thread. The count uses integer division, so 250
                    // rows with a page size of 100 show "of 2". Each navigator handler is removed
                    // and then added, so it stays attached only once, and both handlers are then
                    // invoked in turn.
                    if (dtFiles.Rows.Count != Convert.ToInt32(Counters.Files_Selected))
                    {
                        try
                        {
                            this.BeginInvoke(new Action(() =>
                            {
                                iCustom_GridCounter = (dtFiles.Rows.Count) / Manager.Grid_PageSize;
                                bindingNavigatorCountItem.Text = "of " + iCustom_GridCounter.ToString();
                                bindingNavigatorMoveNextItem.Click -= bindingNavigatorMoveNextItem_Click;
                                bindingNavigatorMoveNextItem.Click += bindingNavigatorMoveNextItem_Click;
                                bindingNavigatorMovePreviousItem.Click -= bindingNavigatorMovePreviousItem_Click;
                                bindingNavigatorMovePreviousItem.Click += bindingNavigatorMovePreviousItem_Click;
                                bindingNavigatorMoveNextItem_Click(bindingNavigator1, EventArgs.Empty);
                                bindingNavigatorMovePreviousItem_Click(bindingNavigator1, EventArgs.Empty);
                            }));
                        }
                        catch { }
                    }

                    // The batch navigation buttons are hidden for search results, and a
                    // GRID-FILTER status is marked complete.
                    this.BeginInvoke(new Action(() =>
                    {
                        btnNextBatch.Visible = false;
                        btnPrevBatch.Visible = false;

                        if (Manager.Status == "GRID-FILTER")
                            Manager.SubStatus = "Search Complete";

                    }));
                }
                else if (bGridSearchEvent)
                {
                    Manager.WriteLog("No items match your search");
                    // After the no-match message is acknowledged, the search box is cleared, the
                    // grid is emptied on the UI thread, and the batch counter and ID bounds are
                    // set to zero before BindGrid_NEW(false) reloads the grid.
                    if (MessageBox.Show(sGridSearch_NoData_Msg, "", MessageBoxButtons.OK) == DialogResult.OK)
                    {
                        txtSearchFile.Text = "";
                        this.BeginInvoke(new Action(() =>
                        {
                            sgFiles.DataSource = null;
                            sgFiles.Rows.Clear();
                            sgFiles.Columns.Clear();
                            sgFiles.Clear_BindingList();
                            Manager.WriteLog("Grid Cleared(SFG)");
                            sgFiles.Refresh();
                        }));
                        iGridBatch_Counter = 0;
                        lngMinCatID = 0;
                        lngMaxCatID = 0;
                        BindGrid_NEW(false);
                    }
                }
                else
                {
                    // Reached only when bGridSearchEvent was cleared while the query ran. In that
                    // case the sub-status is completed and the grid is not rebound.
                    this.BeginInvoke(new Action(() =>
                    {
                        if (Manager.Status == "GRID-FILTER")
                            Manager.SubStatus = "Search Complete";

                    }));
                    Application.DoEvents();
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(SearchFile_InGrid) - " + ex.Message.ToString());
            }
        }
        #endregion

        #region "FILE SEARCH FILTER"

        /// <summary>
        /// When checked, the custom restore folder and the filter location are cleared, the
        /// change-location button is hidden and the Original location text is shown. For client
        /// restore types, the empty folder is also written to the RestoreFolder value of
        /// REMOTE_BACKUP_SETTINGS. Unchecking shows the button again and calls
        /// UpdateRestoreLocation. While bSkip_OMRVCheckEvent is set, a change is only logged.
        /// </summary>
        private void cbRestoretoOG_CheckedChanged(object sender, EventArgs e)
        {
            if (!bSkip_OMRVCheckEvent)
            {
                if (cbRestoretoOG.Checked)
                {
                    RKey.Restore_Folder = "";
                    Filters.Restore_Location = "";
                    btnChangeLocation.Visible = false;
                    if (bLoadCustom)
                        txtRestoreLocation.Text = getcultureText(langfile, "GarleVik", "RA_btnChangeLOC", "Original location");
                    else
                        txtRestoreLocation.Text = "Original location";

                    if (Filters.RTYPE_CLIENT || Filters.RTYPE_CLIENT_RALL)
                    {
                        RKey.Restore_Folder = "";
                        SetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "RestoreFolder", RKey.Restore_Folder);
                    }
                }
                else
                {
                    btnChangeLocation.Visible = true;
                    UpdateRestoreLocation();
                }
            }
            else
                Manager.WriteLog("bSkip_OMRVCheckEvent - " + bSkip_OMRVCheckEvent.ToString());
        }

        /// <summary>
        /// A click on the tree clears bUpdating_ChildNodes, the flag that tvwSelection_AfterExpand
        /// sets while child checks are propagated.
        /// </summary>
        void tvwSelection_Click(object sender, EventArgs e)
        {
            try
            {
                Manager.WriteLog("Calling tvwSelection_Click()...");

                bUpdating_ChildNodes = false;
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp- " + ex.Message.ToString(), (int)LOG_LEVEL.CRITICAL);
            }
        }


        /// <summary>
        /// Sets bTreeEvents for the duration of the click and reapplies the node's current state:
        /// Expand on an expanded node, Collapse on a collapsed one, the same for root and child
        /// nodes. The finally block clears bTreeEvents even on error.
        /// </summary>
        private void tvwSelection_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            try
            {
                Manager.WriteLog("Calling tvwSelection_NodeMouseClick()...");
                bTreeEvents = true;

                bUpdating_ChildNodes = false;

                // A backslash separator makes the FullPath values read by the expand and collapse
                // handlers use Windows-style paths.
                tvwSelection.PathSeparator = @"\";

                if (e.Node.Parent == null)         // Data Files
                {
                    if (e.Node.IsExpanded)
                    {
                        e.Node.Expand();
                    }
                    else
                    {
                        e.Node.Collapse();
                    }
                }
                else
                {
                    if (e.Node.IsExpanded)
                    {
                        e.Node.Expand();
                    }
                    else
                    {
                        e.Node.Collapse();
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog(ex.Message.ToString());
            }
            finally
            {
                bTreeEvents = false;
            }

        }

        private void tvwSelection_AfterExpand(object sender, TreeViewEventArgs e)
        {
            try
            {
                Manager.WriteLog("Calling tvwSelection_AfterExpand()...");
                bTreeEvents = true;
                // Nodes whose text contains a colon or the top-node text are treated as roots and
                // keep their image; other nodes under strTopNode get the open-folder image.
                if (!e.Node.Text.Contains(":") && !e.Node.Text.Contains(strTopNode))
                {
                    if (e.Node.FullPath.Contains(strTopNode))
                        e.Node.ImageIndex = (int)TVIMG.FOLDER_OPEN; // Folder Open
                }

            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(AE(1)) - " + ex.Message.ToString());
            }
            try
            {

                #region "Check Changed Event..."

                // Both counters are zeroed so the tallies made by getCountAtLevel for this node
                // start fresh.
                iSelectedNode_ChildCount = 0;
                iUpdated_ChildCount = 0;
                // Child propagation is considered only for a checked node, and not while a grid
                // double-click is being handled.
                if (e.Node.Checked && !GridView_DoubleClick)
                {
                    Manager.WriteLog("Node - " + e.Node.Text);
                    Manager.WriteLog("Checked - " + e.Node.Checked.ToString());
                    Manager.WriteLog("Level - " + e.Node.Level);


                    tnCurrentNode = e.Node;



                    iSelectedNode_ChildCount = 0;
                    iUpdated_ChildCount = 0;
                    getCountAtLevel(e.Node, tnCurrentNode.Level, e.Node.Checked);

                    // Propagation starts only when the node has children and the two counts
                    // differ; bUpdating_ChildNodes marks the update as in progress.
                    if (iSelectedNode_ChildCount > 0 && iSelectedNode_ChildCount != iUpdated_ChildCount)
                    {

                        bUpdating_ChildNodes = true;


                        // CheckChildrenNew runs on a new thread unless Manager.RUN_Via_SourceCode
                        // is set, in which case it runs inline and blocks this handler.
                        if (!Manager.RUN_Via_SourceCode)
                        {
                            thMain = new System.Threading.Thread(() => CheckChildrenNew(e.Node, e.Node.Checked, e.Node.Level));
                            thMain.Start();
                        }
                        else
                            CheckChildrenNew(e.Node, e.Node.Checked, e.Node.Level);
                    }

                }
                    Application.DoEvents();
                #endregion
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(AE(2)) - " + ex.Message.ToString());
            }
            finally
            {
                bTreeEvents = false;
            }



        }

        /// <summary>
        /// After a collapse, restores the closed image: ROOT_CLOSE for nodes whose text has a colon
        /// or the top-node text, FOLDER_CLOSE for others. Errors are ignored.
        /// </summary>
        private void tvwSelection_AfterCollapse(object sender, TreeViewEventArgs e)
        {
            try
            {
                Manager.WriteLog("Calling tvwSelection_AfterCollapse()...");
                if (e.Node.FullPath.Contains(strTopNode))
                    e.Node.ImageIndex = e.Node.Text.Contains(":") || e.Node.Text.Contains(strTopNode) ? (int)TVIMG.ROOT_CLOSE : (int)TVIMG.FOLDER_CLOSE;       // Folder Close

            }
            catch
            {

            }

        }

        #endregion

        #region "PREHEATING"
        /// <summary>
        /// For every Google Drive account row in CloudDrive, writes the stored JSON to disk through
        /// CreateJsonFile when the file name, the JSON text and the CloudID are all present. It
        /// then checks for the &lt;CloudID&gt;_token.json folder under Json in the startup folder.
        /// If that folder is missing, the user is asked to enter details for the account named by
        /// AccessKey, and GoogleDriveTestConnection runs for that ID. Failures, including a
        /// non-numeric CloudID, are logged.
        /// </summary>
        public void WriteGdriveInfo()
        {
            string sSql = "";
            string sJsonFileName = "";
            string sJsonFileContent = "";
            string sClouidId = "";

            string sName = "";
            string sErrMsg = "";

            string sCaption = "Restore";

            DataTable dtSQL = new DataTable();

            try
            {
                sSql = "SELECT [CloudID], [AccessKey], [GDriveJsonFile], [GDriveJsonText] FROM [CloudDrive] WHERE [CloudType] = " + (int)CLOUD_PROVIDERS.GOOGLE_DRIVE + "";

                dtSQL = get_Data(sSql);

                if (dtSQL != null)
                {
                    bool bIstrue = false;
                    if (dtSQL.Rows.Count > 0)
                    {
                        for (int i = 0; i < dtSQL.Rows.Count; i++)
                        {

                            // DBNull values become empty strings, so the presence check below
                            // treats them as missing.
                            sJsonFileName = dtSQL.Rows[i]["GDriveJsonFile"] != DBNull.Value ? Convert.ToString(dtSQL.Rows[i]["GDriveJsonFile"]) : string.Empty;
                            sJsonFileContent = dtSQL.Rows[i]["GDriveJsonText"] != DBNull.Value ? Convert.ToString(dtSQL.Rows[i]["GDriveJsonText"]) : string.Empty;
                            sClouidId = dtSQL.Rows[i]["CloudID"] != DBNull.Value ? Convert.ToString(dtSQL.Rows[i]["CloudID"]) : string.Empty;
                            sName = dtSQL.Rows[i]["AccessKey"] != DBNull.Value ? Convert.ToString(dtSQL.Rows[i]["AccessKey"]) : string.Empty;
                            if (!string.IsNullOrEmpty(sJsonFileName) && !string.IsNullOrEmpty(sJsonFileContent) && !string.IsNullOrEmpty(sClouidId))
                            {
                                CreateJsonFile(sJsonFileName, sJsonFileContent, sClouidId);

                            }
                            if (Directory.Exists(AppendBS(Application.StartupPath) + AppendBS("Json") + AppendBS(sClouidId + "_token.json")))
                            {
                                bIstrue = true;
                            }
                            else
                            {
                                sErrMsg = "Enter the Google Drive details for \"" + sName + "\" to restore files from Google Drive";
                                MessageBox.Show(sErrMsg, sCaption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                bIstrue = GoogleDriveTestConnection(Convert.ToInt32(sClouidId));
                            }
                        }
                    }
                }
            }
            catch (Exception ee)
            {
                Manager.WriteLog("Excp(WriteGdriveInfo()): " + ee.Message.ToString(), (int)LOG_LEVEL.EXCEPTION);
            }
        }


        /// <summary>
        /// Builds the path Json\&lt;CloudID&gt;_token.json under the startup folder, creates it as
        /// a directory if it is absent, and writes sJsonText to sJsonFile appended to that path,
        /// deleting any earlier copy first. If the directory cannot be created, the Exists check
        /// skips the write; other errors are logged.
        /// </summary>
        public void CreateJsonFile(string sJsonFile, string sJsonText, string CloudID)
        {
            string fullFileName = "";
            string sFilePath = "";


            try
            {
                sFilePath = AppendBS(Application.StartupPath) + AppendBS("Json") + AppendBS(CloudID + "_token.json");

                try
                {
                    if (!Directory.Exists(sFilePath))
                    {
                        System.IO.Directory.CreateDirectory(sFilePath);
                    }
                }
                catch (Exception)
                {


                }
                if (Directory.Exists(sFilePath))
                {
                    fullFileName = AppendBS(Application.StartupPath) + AppendBS("Json") + AppendBS(CloudID + "_token.json") + sJsonFile;


                    try
                    {
                        if (File.Exists(fullFileName))
                        {
                            File.Delete(fullFileName);
                        }
                    }
                    catch (Exception)
                    {

                    }
                    File.WriteAllText(fullFileName, sJsonText);


                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(CreateJsonFile()): " + ex.Message.ToString(), (int)LOG_LEVEL.EXCEPTION);

            }
        }

        /// <summary>
        /// Round-trip check of a Google Drive account. It configures the plug-in's shared logging
        /// and token name, creates the service, finds or creates a root folder named
        /// Preferences.FTPLogin and a subfolder FTPLogin_RBS inside it, uploads a small temp file,
        /// downloads it into Cache under TempPath, then deletes the uploaded file and the
        /// subfolder. Returns true only when every step succeeds; an exception is logged and yields
        /// false.
        /// </summary>
        public bool GoogleDriveTestConnection(int CloudID)
        {
            bool bResult = false;
            string FileName = "";
            rbTransferPlugins.rbTransferPlugin objrbplugins = new rbTransferPlugins.rbTransferPlugin();

            try
            {
                rbTransferPlugins.rbTransferPlugin.ClientVersion = "(v" + Manager.VERSION + ") ";
                rbTransferPlugins.rbTransferPlugin.DebugLog = Manager.LogFile;
                rbTransferPlugins.rbTransferPlugin.BackupLog = Manager.LogFile;
                rbTransferPlugins.rbTransferPlugin.SessionLog = Manager.LogFile;
                rbTransferPlugins.rbTransferPlugin.LogLevel = Manager.LogLevel;
                rbTransferPlugins.rbTransferPlugin.LogSize = RKey.LOG_SIZE;
                // The token name is set on the static plug-in configuration, so it applies to the
                // service created next.
                rbTransferPlugins.rbTransferPlugin.GoogleDriveJasonName = CloudID + "_token.json";

                bool bServiceCreated = objrbplugins.CreateGoogleDriveService();
                if (bServiceCreated)
                {
                    Manager.WriteLog("Google Drive Serivce Creation Done");

                    //Check Root Folder
                    FileName = objrbplugins.GoogleDriveCheckFileOrFolderExists(Preferences.FTPLogin, true, "");

                    if (string.IsNullOrEmpty(FileName))
                    {
                        FileName = objrbplugins.GoogleDriveCreateFolder(Preferences.FTPLogin, "");
                    }


                    if (!string.IsNullOrEmpty(FileName))
                    {
                        Manager.WriteLog("Google Drive Root Folder Creation Done");

                        // A GUID file name keeps the test file from clashing with existing files.
                        // The file holds the UTF-8 bytes of Hello! followed by Test; GetBytes
                        // writes no byte-order mark even with the BOM flag set.
                        Guid NewGuid = Guid.NewGuid();
                        string sFName = NewGuid + ".txt";
                        string sFilePath = AppendBS(Preferences.TempPath) + sFName;

                        using (FileStream fs = File.Create(sFilePath))
                        {
                            Byte[] title = new System.Text.UTF8Encoding(true).GetBytes("Hello!");
                            fs.Write(title, 0, title.Length);
                            byte[] heading = new System.Text.UTF8Encoding(true).GetBytes("Test");
                            fs.Write(heading, 0, heading.Length);

                            fs.Close();
                            fs.Dispose();
                        }

                        //Check Sub Folder
                        string sSubFolderId = objrbplugins.GoogleDriveCheckFileOrFolderExists(Preferences.FTPLogin + "_RBS", true, FileName);

                        //Create SubFolder
                        if (string.IsNullOrEmpty(sSubFolderId))
                            sSubFolderId = objrbplugins.GoogleDriveCreateFolder(Preferences.FTPLogin + "_RBS", FileName);

                        if (!string.IsNullOrEmpty(sSubFolderId))
                            Manager.WriteLog("Google Drive Sub Folder Creation Done");

                        //Upload File
                        string sUploadFilePath = objrbplugins.UploadFileToGoogleDriveTestConnection(sSubFolderId, sFName, sFilePath, sFName);

                        if (!string.IsNullOrEmpty(sUploadFilePath))
                        {
                            Manager.WriteLog("Google Drive File Upload Done");

                            string sDownloadFilePath = AppendBS(Preferences.TempPath) + AppendBS("Cache") + sFName;
                            //Download File

                            bool bDownloadIstrue = objrbplugins.DownloadFileFromGoogleDrive(sUploadFilePath, sFName, sDownloadFilePath, sFName);
                            if (bDownloadIstrue)
                            {
                                Manager.WriteLog("Google Drive File Download Done");

                                //Delete File
                                bool bFile = objrbplugins.DeleteFileFromGoogleDrive(sUploadFilePath, sDownloadFilePath, sFName, sFName);
                                if (bFile)
                                {
                                    Manager.WriteLog("Google Drive File Deletion Done");

                                    //Delete Sub Folder
                                    bool bFolder = objrbplugins.DeleteFileFromGoogleDrive(sSubFolderId, sDownloadFilePath, sFName, sFName);
                                    if (bFolder)
                                    {
                                        Manager.WriteLog("Google Drive SubFolder Deletion Done");
                                        // The local test file and its downloaded copy are removed
                                        // only on this fully successful path, just before the
                                        // result becomes true.
                                        if (Delimon.Win32.IO.File.Exists(sFilePath))
                                        {
                                            Delimon.Win32.IO.File.Delete(sFilePath);
                                        }
                                        if (Delimon.Win32.IO.File.Exists(sDownloadFilePath))
                                        {
                                            Delimon.Win32.IO.File.Delete(sDownloadFilePath);
                                        }

                                        Manager.WriteLog("Google Drive Test Connection Done");
                                        bResult = true;
                                    }
                                }
                            }



                        }

                    }
                }


            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(GoogleDriveTestConnection()) - Ex : " + ex.Message.ToString(), (int)LOG_LEVEL.EXCEPTION);
            }
            return bResult;
        }

        /// <summary>
        /// Returns true when the character at Index of Preferences.HowHeardLocks, read through Mid,
        /// is 1 or 2. A null or empty string, or a string of 20 characters or fewer, gives false
        /// without being read; an exception is logged and also gives false.
        /// </summary>
        public static bool Switch(int Index)
        {
            bool b = false;
            String strI;

            try
            {
                if (!string.IsNullOrEmpty(Preferences.HowHeardLocks))
                {
                    if (Preferences.HowHeardLocks.Length > 20)
                    {
                        strI = Mid(Preferences.HowHeardLocks, Index, 1);
                        if (strI == "1" || strI == "2")
                        {
                            b = true;
                        }
                        else
                        {
                            b = false;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Switch()) - Ex : " + ex.Message.ToString());
            }
            finally
            {
            }
            return b;
        }

        #endregion
        #region "HYPERV"
        /// <summary>
        /// Syncs the Restore flag across Hyper-V catalog entries. It finds the distinct HyperVCatID
        /// values of flagged Hyperv rows that match sWhere and loads the lstHypeVCat cache if it is
        /// empty. For each differential ID it updates the entry named by its FullRefID; on
        /// deselection it also clears the ID itself. sWhere is appended after other conditions, so
        /// it must be empty or begin with AND.
        /// </summary>
        private void LoadHyperVCatalogInfo(bool bStatus, string sWhere)
        {
            string sSQL = "";
            bool bResult = false;
            string sUpdate = "";
            try
            {
                // When bStatus is true, the selected value is written: -1 on SQLite and 1
                // otherwise. When it is false, 0 is written on both.
                sUpdate = "[Restore] = 0";
                if (bStatus)
                {
                    if (DBConn.DB_Type == (int)DB_TYPE.SQLite)
                        sUpdate = "[Restore] = -1";
                    else
                        sUpdate = "[Restore] = 1";
                }
                Manager.WriteLog("Calling LoadHyperVCatalogInfo()...");


                sWhere += @" AND [PlugIn] LIKE 'Hyperv'";
                // Only rows that are still flagged and linked to a Hyper-V catalog entry are
                // grouped, giving one row per HyperVCatID.
                sSQL = "SELECT HyperVCatID FROM [CATALOG] " +
                   " WHERE [Restore] <> 0 " +
                   " AND [HyperVCatID] <> 0 " + sWhere + " Group By HyperVCatID";





                DataTable dtHypeVinCat = new DataTable();
                dtHypeVinCat = get_Data(sSQL);

                if (dtHypeVinCat != null)
                {
                    if (dtHypeVinCat.Rows.Count > 0)
                    {
                        bResult = true;
                    }
                }

                if (bResult)
                {
                    try
                    {
                        // The cache is filled only while it is empty, so later calls reuse the
                        // rows read the first time. A row with an unconvertible value is logged
                        // and skipped.
                        if (lstHypeVCat.Count == 0)
                        {
                            string sSQL1 = "Select * FROM HyperVCatalog ORDER BY [HyperVCatID]";
                            DataTable dtHVCatalog = new DataTable();
                            dtHVCatalog = get_Data(sSQL1);
                            if (dtHVCatalog != null)
                            {
                                Manager.WriteLog("HyperVCatalog Count - " + dtHVCatalog.Rows.Count);
                                if (dtHVCatalog.Rows.Count > 0)
                                {
                                    for (int i = 0; i < dtHVCatalog.Rows.Count; i++)
                                    {
                                        long HyperVCatID = 0;
                                        long FullRefID = 0;
                                        long Filesize = 0;
                                        bool IsDifferential = false;
                                        string HyperVName = "";
                                        long FileCount = 0;
                                        try
                                        {
                                            HyperVCatID = Convert.ToInt64(dtHVCatalog.Rows[i]["HyperVCatID"]);
                                            FullRefID = Convert.ToInt64(dtHVCatalog.Rows[i]["FullRefID"]);
                                            IsDifferential = Convert.ToBoolean(dtHVCatalog.Rows[i]["IsDifferential"]);
                                            HyperVName = Convert.ToString(dtHVCatalog.Rows[i]["HyperVName"]);
                                            Filesize = Convert.ToInt64(dtHVCatalog.Rows[i]["Filesize"]);
                                            FileCount= Convert.ToInt64(dtHVCatalog.Rows[i]["FileCount"]);
                                            lstHypeVCat.Add(new HyperVCatalog(HyperVCatID, FullRefID, IsDifferential, HyperVName,Filesize,FileCount));
                                        }
                                        catch (Exception ex)
                                        {
                                            Manager.WriteLog("Excp(LoadHyperVCatalogInfo) - " + ex.Message.ToString());
                                        }
                                    }

                                }

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(LoadHyperVCatalogInfo) - " + ex.Message.ToString());
                    }
                    if (lstHypeVCat.Count > 0)
                    {
                        for (int iRow = 0; iRow < dtHypeVinCat.Rows.Count; iRow++)
                        {
                            try
                            {
                                long lngID = Convert.ToInt64(dtHypeVinCat.Rows[iRow]["HyperVCatID"]);

                                HyperVCatalog dtRow1 = lstHypeVCat.FirstOrDefault(x => x.HyperVCatID == lngID);

                                if (dtRow1 != null)
                                {
                                    // Example: selecting differential ID 12 with FullRefID 7 on
                                    // SQL Server runs UPDATE [CATALOG] SET [Restore] = 1 WHERE
                                    // HyperVCatID = 7, so the referenced entry is flagged together
                                    // with it.
                                    if (dtRow1.IsDifferential)
                                    {
                                        sSQL = "UPDATE [CATALOG] SET " + sUpdate + " WHERE HyperVCatID  = " + dtRow1.FullRefID + "";

                                        set_Data(sSQL);
                                    }
                                    // On deselection the ID itself is also reset to 0; on
                                    // selection it stays flagged as it already is. IDs not found
                                    // in the cache are skipped.
                                    if (bStatus == false)
                                    {
                                        sSQL = "UPDATE [CATALOG] SET " + sUpdate + " WHERE HyperVCatID  = " + lngID + "";
                                        set_Data(sSQL);
                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                Manager.WriteLog("Excp(LoadHyperVCatalogInfo) - " + ex.Message.ToString());
                            }

                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(LoadHyperVCatalogInfo) - " + ex.Message.ToString());
            }
        }
        #endregion
    }
}
