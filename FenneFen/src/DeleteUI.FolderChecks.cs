/*
 * Turns tree-view folder checks and grid-header checks on the delete form into catalog updates,
 * and also builds the file grid, reads preferences and decrypts stored settings. Folders_Check
 * runs after a tree node is checked. It counts the children that will change with getCountAtLevel,
 * queues the visible-child cascade through Check_All_Expanded_Nodes, and then passes the work to
 * UpdateFiles or MarkFilesForDelete. The shared counters iSelectedNode_ChildCount and
 * iUpdated_ChildCount, and the flags bUpdating_ChildNodes and bOTHER_EVENT_IN_PROGRESS, tie these
 * steps together, and the grid and tree controls are re-enabled only when the two counters meet.
 * The header checkbox follows a similar path: it collects catalog IDs from the grid rows and sends
 * them to GHEvents_MarkFiles as SQL updates. Manager.RUN_Via_SourceCode chooses whether that work
 * runs inline or on the thMain thread.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Net.Security;
using System.Threading;
using System.Windows.Forms;
using VelreVel;
using Control = System.Windows.Forms.Control;
using NotifyIcon = System.Windows.Forms.NotifyIcon;

namespace FenneFen
{
    public partial class DeleteUI : Form
    {
        /// <summary>
        /// Entry point after a tree node's check changes. The outer try holds two inner tries, so
        /// the completion check in the second one still runs when the update step in the first one
        /// throws. Errors are only logged and never reach the caller.
        /// </summary>
        public void Folders_Check(TreeViewEventArgs e)
        {
            try
            {
                try
                {
                    Application.DoEvents();

                    Manager.WriteLog("FC-bUpdating_ChildNodes     : " + bUpdating_ChildNodes.ToString(), 4);
                    Manager.WriteLog("FC-bOTHER_EVENT_IN_PROGRESS : " + bOTHER_EVENT_IN_PROGRESS.ToString(), 4);

                    // Setting Checked in code raises the tree's check event again for each node.
                    // bUpdating_ChildNodes is set during those cascades and
                    // bOTHER_EVENT_IN_PROGRESS during header-checkbox work, so the node changes
                    // they cause do not each start a new update.
                    if (!bUpdating_ChildNodes && !Manager.ResumeRestore && !bOTHER_EVENT_IN_PROGRESS)
                    {
                        Manager.WriteLog("FC-Update");
                        swElapsed.Restart();
                        Application.DoEvents();

                        // Both counters restart from zero so the completion check at the end
                        // compares counts from this click only.
                        iSelectedNode_ChildCount = 0;
                        iUpdated_ChildCount = 0;

                        // BeginInvoke only posts these actions to the UI message queue. The
                        // DoEvents call below runs them, disabling the controls first and then
                        // running the cascade, in the order they were posted.
                        this.BeginInvoke(
                            (Action)(() =>
                            {
                                Grid_Navigation_Controls_Enable(false);
                            }));

                        this.BeginInvoke(
                            (Action)(() =>
                            {
                                // e.Node.Checked is read when the queued action runs, not when it
                                // is posted.
                                Check_All_Expanded_Nodes(e.Node, e.Node.Checked);
                            }));

                        Application.DoEvents();

                        if (!Manager.ResumeRestore)
                        {
                            Manager.Status = "BIND-GRID";
                            Manager.SubStatus = "Mark Files";

                            // Blocks the UI thread for 200 ms before the controls are disabled.
                            Thread.Sleep(200);

                            EnableControls(false);
                        }

                        Manager.TVChecked = e.Node.Checked;
                        Manager.WriteLog("FC-Node - " + e.Node);
                        // sPath is the node's full path joined by the tree's PathSeparator.
                        // sPlugIn stays empty when the node carries no Tag.
                        string sPath = e.Node.FullPath.ToString();
                        string sPlugIn = "";
                        if (e.Node.Tag != null)
                            sPlugIn = e.Node.Tag.ToString();

                        // Resets the batch counter and the catalog ID range before a new marking
                        // pass.
                        iGridBatch_Counter = 0;
                        lngMinCatID = 0;
                        lngMaxCatID = 0;

                        // The top node is passed to UpdateFiles as a TreeNode. Every other node is
                        // passed to MarkFilesForDelete by path string.
                        if (e.Node.FullPath.ToString() == strTopNode)
                        {
                            TreeNode tn = e.Node;
                            tnCurrentNode = tn;
                            iSelectedNode_ChildCount = 0;
                            iUpdated_ChildCount = 0;

                            string sParam = txtSearchString.Text.Trim();

                            Application.DoEvents();
                            // Children are counted only when a real filter is typed. With a blank
                            // search or "*.*", iSelectedNode_ChildCount stays 0, equals
                            // iUpdated_ChildCount (also 0), and the completion block below
                            // re-enables the controls at once.
                            if (!string.IsNullOrEmpty(sParam) && sParam != "*.*")
                            {
                                if (!Manager.RUN_Via_SourceCode)
                                {
                                    // The counting thread is joined right away, so the UI thread
                                    // waits and the count is final before the update starts.
                                    thMain = new Thread(() =>
                                        getCountAtLevel(tn, tnCurrentNode.Level, e.Node.Checked));

                                    thMain.Start();
                                    thMain.Join();
                                }                                
                                else
                                    getCountAtLevel(tn, tnCurrentNode.Level, e.Node.Checked);
                            }
                            Application.DoEvents();

                            if (bLoadCustom)
                                AddStatus(getcultureText(langfile, "GarleVik", 
                                        "statusMSG31", "Updating Files, Please wait") + "...");
                            else
                                AddStatus("Updating Files, Please wait...");

                            if (!Manager.RUN_Via_SourceCode)
                            {
                                // This thread is not joined. UpdateFiles runs while this method
                                // goes on to the completion check, and thMain now refers only to
                                // this newest thread.
                                thMain = new Thread(() =>
                                    UpdateFiles(tn, e.Node.Checked, sPlugIn));

                                thMain.Start();
                            }
                            else
                                UpdateFiles(tn, e.Node.Checked, sPlugIn);

                            Application.DoEvents();
                        }
                        else
                        {
                            Application.DoEvents();
                            // Manager.UpdateInProgress is set only on this non-top-node branch.
                            Manager.UpdateInProgress = true;
                                        
                            if (bLoadCustom)
                                AddStatus(getcultureText(langfile, "GarleVik", "statusMSG31", "Updating Files, Please wait") + "...");
                            else
                                AddStatus("Updating Files, Please wait...");

                            string sParam = txtSearchString.Text.Trim();
                            
                            Manager.WriteLog("SearchString : " + sParam);
                            Manager.WriteLog("Path : " + sPath);

                            if (!string.IsNullOrEmpty(sParam) && sParam != "*.*")
                            {
                                sPath = e.Node.FullPath.ToString();
                                Manager.WriteLog("Path-1 : " + sPath);
                            }

                            TreeNode tn = e.Node;
                            tnCurrentNode = tn;
                            iSelectedNode_ChildCount = 0;
                            iUpdated_ChildCount = 0;

                            // The search text is read again here and decides whether children are
                            // counted for this branch.
                            string sParam1 = txtSearchString.Text.Trim();

                            Application.DoEvents();
                            if (!string.IsNullOrEmpty(sParam1) && sParam1 != "*.*")
                            {
                                if (!Manager.RUN_Via_SourceCode)
                                {
                                    thMain = new Thread(() =>
                                        getCountAtLevel(tn, tnCurrentNode.Level, e.Node.Checked));

                                    thMain.Start();
                                    thMain.Join();
                                }                                
                                else
                                    getCountAtLevel(tn, tnCurrentNode.Level, e.Node.Checked);
                            }
                            Application.DoEvents();

                            if (!Manager.RUN_Via_SourceCode)
                            {
                                // As with UpdateFiles, the marking thread is started but not
                                // joined.
                                thMain = new Thread(() =>
                                    MarkFilesForDelete(sPath, e.Node.Checked, sPlugIn));

                                thMain.Start();
                            }                            
                            else
                                MarkFilesForDelete(sPath, e.Node.Checked, sPlugIn);

                            Application.DoEvents();
                        }


                        // bExchItemSelected is only ever set to true here, on a check. Unchecking
                        // does not clear it.
                        if (sPlugIn == "Exchange Server" && e.Node.Checked)
                            bExchItemSelected = true;
                    }
                }
                catch (Exception exp)
                {
                    Manager.WriteLog(exp.Message.ToString(), 4);
                }

                try
                {
                    // The counters match when no children were counted (0 and 0) or once
                    // CheckChildrenNew has caught up. For example, a count of 3 with 0 updated
                    // leaves the controls disabled here.
                    if (iSelectedNode_ChildCount == iUpdated_ChildCount)
                    {
                        AddStatus("");
                        Manager.WriteLog("FC-ChildComplete");

                        // The collapse runs later on the UI thread and tests Manager.Status at
                        // that time, not at the time it was posted.
                        this.BeginInvoke((Action)(() =>
                        {
                            if (Manager.Status == "Bind Grid")
                            {
                                tnCurrentNode.Collapse();
                            }
                        }));

                        if (Manager.Status == "Bind Grid")
                            if (Manager.SubStatus == "Updating SubFolders")
                                Manager.SubStatus = "BindGrid Complete";

                        this.BeginInvoke(
                                (Action)(() =>
                                {
                                    Grid_Navigation_Controls_Enable(true);
                                }));

                        // Clearing the flag lets later node checks run Folders_Check again.
                        bUpdating_ChildNodes = false;
                    }
                }
                catch (Exception exp2)
                {
                    Manager.WriteLog("Excp(tvwSelection_AfterCheck) - " + exp2.Message.ToString(), 4);
                }
            }
            catch (Exception exp3)
            {
                Manager.WriteLog("Excp(Folders_Check) - " + exp3.Message.ToString());
            }
        }

        /// <summary>
        /// Acts only when the node is expanded and the next visible node, which is its first child
        /// when it has any, differs from the wanted state. The flag is held true around the cascade
        /// so each child's check event skips Folders_Check. Any error is swallowed.
        /// </summary>
        private void Check_All_Expanded_Nodes(TreeNode tnActive, bool bChecked)
        {
            try
            {
                Manager.WriteLog("Calling Check_All_Expanded_Nodes()...");
                if (tnActive.IsExpanded && tnActive.NextVisibleNode != null)
                {
                    if (tnActive.NextVisibleNode.Checked != bChecked)
                    {
                        bUpdating_ChildNodes = true;

                        UpdateChildNodes(tnActive, bChecked);

                        bUpdating_ChildNodes = false;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Sets every child of an expanded node to bChecked and recurses, so checks reach down only
        /// through expanded branches. tn.Parent is tnActive, so the IsExpanded test gives the same
        /// answer for each child in one loop. The flag is set again before each change because
        /// CheckChildrenNew clears it when its counters meet. Errors on a single child are
        /// swallowed and the loop goes on.
        /// </summary>
        private void UpdateChildNodes(TreeNode tnActive, bool bChecked)
        {
            try
            {
                Manager.WriteLog("Calling UpdateChildNodes()...");
                foreach (TreeNode tn in tnActive.Nodes)
                {
                    try
                    {
                        if (tn.Parent.IsExpanded)
                        {
                            bUpdating_ChildNodes = true;

                            tn.Checked = bChecked;

                            UpdateChildNodes(tn, bChecked);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Recursively sets children to bChecked while iUpdated_ChildCount counts up toward
        /// iSelectedNode_ChildCount. When the two match, it clears the status, sets Status when
        /// empty, re-enables the controls and clears bUpdating_ChildNodes. Nothing happens unless
        /// tnCurrentNode is set and a child count was found earlier.
        /// </summary>
        public void CheckChildrenNew(TreeNode tnCurrent, bool bChecked, int iLevel)
        {
            bUpdating_ChildNodes = true;

            try
            {
                Manager.WriteLog("Calling CheckChildrenNew()...");

                this.BeginInvoke((Action)(() =>
                {
                    Grid_Navigation_Controls_Enable(false);
                }));

                Manager.WriteLog("CCN : iSelectedNode_ChildCount : " + iSelectedNode_ChildCount);
                Manager.WriteLog("CCN : iUpdated_ChildCount : " + iUpdated_ChildCount);

                if (tnCurrentNode != null && iSelectedNode_ChildCount > 0)
                {
                    if (iSelectedNode_ChildCount > 0 && iUpdated_ChildCount > 0)
                    {                    
                        // The progress text is shown only while the updated count has not passed
                        // the selected count, for example "Updating (#2 of #5) Folders".
                        if(iSelectedNode_ChildCount >= iUpdated_ChildCount)
                            AddStatus("Updating (#" + iUpdated_ChildCount + 
                                    " of #" + iSelectedNode_ChildCount + ") Folders, Please wait . .");
                    }

                    foreach (TreeNode tnChild in tnCurrent.Nodes)
                    {
                        try
                        {
                            // iLevel is passed on unchanged through the recursion, so only nodes
                            // at levels up to iLevel + 1 are changed. With iLevel 1, children at
                            // level 2 pass (2 < 3) and grandchildren at level 3 are skipped.
                            if (tnChild.Level < (iLevel + 2))
                            {
                                if (tnChild.Checked != bChecked)
                                {
                                    Manager.WriteLog("CCN : " + tnChild.Text, 4);

                                    //Added the next IF condition as failsafe for verified used catalog with wrong counts
                                    if (iUpdated_ChildCount < iSelectedNode_ChildCount)
                                        iUpdated_ChildCount++;

                                    // The check event raised here sees bUpdating_ChildNodes set,
                                    // so Folders_Check does not run for this child.
                                    tnChild.Checked = bChecked;

                                    // Each changed child is collapsed through a queued UI action.
                                    this.BeginInvoke(
                                        (Action)(() =>
                                        {
                                            tnChild.Collapse();
                                        }));


                                    // The call recurses only when the child has descendants, and
                                    // the level limit above keeps it from changing them.
                                    if (tnChild.GetNodeCount(true) != 0)
                                    {
                                        CheckChildrenNew(tnChild, bChecked, iLevel);
                                    }
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp(CheckChildren(1)) - " + ex.Message.ToString(), 0);
                        }
                    }
                }

                // This test runs at every level of the recursion, so the controls are re-enabled
                // as soon as the counts match at any depth.
                if (iSelectedNode_ChildCount == iUpdated_ChildCount)
                {                    
                    AddStatus("");

                    if(Manager.Status == "")
                        Manager.Status = "BindGrid Complete";

                    Grid_Navigation_Controls_Enable(true);

                    bUpdating_ChildNodes = false;
                }
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(CheckChildren) - " + exp.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Adds to iSelectedNode_ChildCount one for each child at levels up to iLevel + 1 whose
        /// check state differs from bStatus. For a level-0 node with four children, three of them
        /// unchecked, checking it adds 3. Errors are swallowed, so the count can be partial.
        /// </summary>
        private void getCountAtLevel(TreeNode tnNew, int iLevel, bool bStatus)
        {
            try
            {
                Manager.WriteLog("Calling getCountAtLevel()...");
                foreach (TreeNode tnChild in tnNew.Nodes)
                {
                    if (tnChild.Level < (iLevel + 2))
                    {
                        if (tnChild.Checked != bStatus)
                        {
                            iSelectedNode_ChildCount++;

                            getCountAtLevel(tnChild, iLevel, bStatus);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Turns the grid, tree, header checkbox, binding navigator and batch buttons on or off
        /// together. Errors are swallowed, so a failure stops only the remaining assignments.
        /// </summary>
        private void Grid_Navigation_Controls_Enable(bool bStatus)
        {
            try
            {
                Manager.WriteLog("Grid_Navigation_Controls_Enable - " + bStatus.ToString());
                sgFiles.Enabled = bStatus;
                tvwSelection.Enabled = bStatus;
                checkboxHeader.Enabled = bStatus;
                bindingNavigator1.Enabled = bStatus;
                btnPrevBatch.Enabled = bStatus;
                btnNextBatch.Enabled = bStatus;
            }
            catch { }
        }

        /// <summary>
        /// Removes every child control from the grid and then places the header checkbox at a fixed
        /// point (14, 8) over column 0's header. The header cell rectangle is used only as a
        /// Rectangle to carry that location. Each call adds another CheckedChanged subscription.
        /// </summary>
        private void Add_Header_CheckBox()
        {
            try
            {
                sgFiles.Controls.Clear();

                Rectangle rect = sgFiles.GetCellDisplayRectangle(0, -1, true); // the column header of column 0
                rect.X = 14;
                rect.Y = 8;
                checkboxHeader.Name = "cbSelect";
                checkboxHeader.Size = new System.Drawing.Size(12, 12);
                checkboxHeader.Location = rect.Location;
                checkboxHeader.CheckedChanged += new EventHandler(checkboxHeader_CheckedChanged);
                // The checkbox is added to the grid later, through a queued UI action.
                this.BeginInvoke((Action)(() =>
                {
                    sgFiles.Controls.Add(checkboxHeader);
                }));                
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(Add_Header_CheckBox) - " + exp.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Inserts eight columns at positions 0 to 7. checkboxHeader_CheckedChanged reads cells 0,
        /// 1 and 6 by index, so this order has to stay the same. Each DataPropertyName must match a
        /// column in the bound data. Errors, including any rethrown by GridStyle, are swallowed.
        /// </summary>
        private void Grid_Add_Columns()
        {
            try
            {
                //CheckBox field (0)
                DataGridViewCheckBoxColumn ckBoxColumn1 = new DataGridViewCheckBoxColumn();
                ckBoxColumn1.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                ckBoxColumn1.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                ckBoxColumn1.DataPropertyName = "Select";
                sgFiles.Columns.Insert(0, ckBoxColumn1);

                //Catalog Id (1)
                DataGridViewTextBoxColumn column0 = new DataGridViewTextBoxColumn();
                column0.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                column0.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                column0.DataPropertyName = "CatID";
                sgFiles.Columns.Insert(1, column0);

                //Filename (2)
                DataGridViewTextBoxColumn column1 = new DataGridViewTextBoxColumn();
                column1.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                column1.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                column1.DataPropertyName = "Filename";
                column1.HeaderText = getcultureText(langfile, "NGRestore", "gdColumn1", "FileName");
                sgFiles.Columns.Insert(2, column1);

                //Size (3)
                DataGridViewTextBoxColumn column2 = new DataGridViewTextBoxColumn();
                column2.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                column2.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                column2.DataPropertyName = "FileSize";
                string stFilesize = getcultureText(langfile, "NGRestore", "lblSize", "FileSize");
                // The test is case-sensitive. A localized "Size" becomes "FileSize", while any
                // text that already contains "File" is kept as it is.
                if (!stFilesize.Contains("File"))
                    column2.HeaderText = "File" + stFilesize;
                else
                    column2.HeaderText = stFilesize;
                sgFiles.Columns.Insert(3, column2);

                //Datestamp (4)
                DataGridViewTextBoxColumn column3 = new DataGridViewTextBoxColumn();
                column3.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                column3.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                column3.DataPropertyName = "DateStamp";
                column3.HeaderText = getcultureText(langfile, "NGRestore", "gdDatestamp", "DateStamp");
                sgFiles.Columns.Insert(4, column3);

                //FullPath (5)
                DataGridViewTextBoxColumn column4 = new DataGridViewTextBoxColumn();
                column4.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                column4.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                column4.DataPropertyName = "FullPath";
                column4.HeaderText = getcultureText(langfile, "NGRestore", "gdFilePath", "FilePath");
                sgFiles.Columns.Insert(5, column4);

                //PlugIn (6)
                DataGridViewTextBoxColumn column5 = new DataGridViewTextBoxColumn();
                column5.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                column5.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                column5.DataPropertyName = "PlugIn";
                sgFiles.Columns.Insert(6, column5);

                //DBFiles (7)
                DataGridViewTextBoxColumn column6 = new DataGridViewTextBoxColumn();
                column6.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                column6.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                column6.DataPropertyName = "FILES";
                // Column 7 uses the same localized header text as the file name column.
                column6.HeaderText = getcultureText(langfile, "NGRestore", "gdColumn1", "FileName");
                sgFiles.Columns.Insert(7, column6);

                sgFiles.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Raised;
                // GridStyle runs next and sets the header height to 25, and that value is the one
                // that stays.
                sgFiles.ColumnHeadersHeight = 30;

                GridStyle();
            }
            catch (Exception) { }           
        }

        /// <summary>
        /// Applies fonts, borders and the Colors palette to sgFiles. Errors are rethrown to
        /// Grid_Add_Columns, which swallows them.
        /// </summary>
        private void GridStyle()
        {
            //Grid Generic Styles
            //=============================================
            try
            {
                // Builds a bold copy of the current header font, keeping its family and size.
                sgFiles.ColumnHeadersDefaultCellStyle.Font = new Font(sgFiles.ColumnHeadersDefaultCellStyle.Font, FontStyle.Bold);
                sgFiles.AllowUserToAddRows = false;
                sgFiles.EnableHeadersVisualStyles = false;
                sgFiles.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
                sgFiles.ColumnHeadersHeight = 25;
                sgFiles.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;

                sgFiles.BorderStyle = BorderStyle.Fixed3D;
                sgFiles.CellBorderStyle = DataGridViewCellBorderStyle.Raised;

                sgFiles.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Raised;
                sgFiles.RowHeadersBorderStyle = DataGridViewHeaderBorderStyle.Raised;

                sgFiles.BackgroundColor = Colors.GRID_BACKGROUNDCOLOR;
                sgFiles.GridColor = Colors.GRID_COLOR;
                sgFiles.DefaultCellStyle.SelectionBackColor = Colors.GRID_SELECTION_BACKCOLOR;
                sgFiles.DefaultCellStyle.SelectionForeColor = Colors.GRID_SELECTION_FORECOLOR;
                sgFiles.RowsDefaultCellStyle.BackColor = Colors.GRID_ROW_DCS_BACKCOLOR;
                sgFiles.ColumnHeadersDefaultCellStyle.SelectionBackColor = Colors.GRID_COLHEAD_DCS_SELECTION_BKCOLOR;
                sgFiles.RowHeadersDefaultCellStyle.SelectionBackColor = Colors.GRID_ROWHEAD_DCS_SELECTION_BKCOLOR;
                sgFiles.ColumnHeadersDefaultCellStyle.SelectionForeColor = Colors.GRID_COLHEAD_DCS_SELECTION_FCOLOR;
                sgFiles.RowHeadersDefaultCellStyle.SelectionForeColor = Colors.GRID_ROWHEAD_DCS_SELECTION_FCOLOR;
                sgFiles.AlternatingRowsDefaultCellStyle.BackColor = Colors.GRID_ALT_RDFS_BACKCOLOR;
                sgFiles.ColumnHeadersDefaultCellStyle.BackColor = Colors.GRID_COLHEAD_BACKCOLOR;
                sgFiles.RowHeadersDefaultCellStyle.BackColor = Colors.GRID_ROWHEAD_BACKCOLOR;
            }
            catch(Exception) { throw; }
        }

        private void bindingNavigatorMoveNextItem_Click(object sender, EventArgs e)
        {
            try
            {
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(bindingNavigatorMoveNextItem_Click) - " + exp.Message.ToString());
            }
        }

        private void bindingNavigatorMovePreviousItem_Click(object sender, EventArgs e)
        {
            try
            {
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(bindingNavigatorMovePreviousItem_Click) - " + exp.Message.ToString());
            }
        }

        //To mark/Unmark files from Grid Header Checkbox
        private void checkboxHeader_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                Manager.WriteLog("Calling checkboxHeader_CheckedChanged()...");

                // Does nothing while Manager.Grid_RowClick is set or the grid is empty.
                // bOTHER_EVENT_IN_PROGRESS keeps Folders_Check from starting while this handler
                // runs.
                if (!Manager.Grid_RowClick && sgFiles.RowCount > 0)
                {
                    bOTHER_EVENT_IN_PROGRESS = true;

                    Grid_Navigation_Controls_Enable(false);

                    Manager.Status = "Grid Header Events";
                    Manager.SubStatus = "GH-Start";
                    sgFiles.ClearSelection();

                    // Rows whose plugin is "RSplit" go into sBBCatIDs, and all other rows go into
                    // sCatIDs. "Hyperv" rows are also added to sHyperVCatIDs. For example, rows
                    // (5, Files), (7, RSplit), (9, Hyperv) give "5,9", "7" and "9".
                    string sCatIDs = "";
                    string sBBCatIDs = "";
                    string sHyperVCatIDs = "";

                    try
                    {
                        foreach (DataGridViewRow grdRow in sgFiles.Rows)
                        {
                            try
                            {
                                DataGridViewCheckBoxCell cell = grdRow.Cells[0] as DataGridViewCheckBoxCell;
                                // The row's checkbox is set before its IDs are read. A row whose
                                // plugin value is null throws in the inner try, so it is checked
                                // in the grid but left out of every ID list.
                                cell.Value = checkboxHeader.Checked;

                                #region CatIDs_For_DBUpdate

                                try
                                {
                                    DataGridViewTextBoxCell cellCatID = grdRow.Cells[1] as DataGridViewTextBoxCell;
                                    DataGridViewTextBoxCell cellPlugin = grdRow.Cells[6] as DataGridViewTextBoxCell;

                                    if (cellPlugin.Value.ToString() == "RSplit")
                                    {
                                        if (string.IsNullOrEmpty(sBBCatIDs))
                                            sBBCatIDs = sBBCatIDs + cellCatID.Value;
                                        else
                                            sBBCatIDs = sBBCatIDs + "," + cellCatID.Value;
                                    }
                                    else
                                    {
                                        if (string.IsNullOrEmpty(sCatIDs))
                                            sCatIDs = sCatIDs + cellCatID.Value;
                                        else
                                            sCatIDs = sCatIDs + "," + cellCatID.Value;
                                    }

                                    if (cellPlugin.Value.ToString() == "Hyperv")
                                    {
                                        if (string.IsNullOrEmpty(sHyperVCatIDs))
                                            sHyperVCatIDs = sHyperVCatIDs + cellCatID.Value;
                                        else
                                            sHyperVCatIDs = sHyperVCatIDs + "," + cellCatID.Value;
                                    }

                                }
                                catch { }

                                #endregion
                            }
                            catch { }
                        }
                    }
                    catch { }

                    // The checkbox is found by the name Add_Header_CheckBox gives it. If it is
                    // missing, indexing [0] throws, and the outer catch logs the error.
                    bool bStatus = ((CheckBox)sgFiles.Controls.Find("cbSelect", true)[0]).Checked;

                    if (!string.IsNullOrEmpty(sCatIDs) || !string.IsNullOrEmpty(sBBCatIDs))
                    {
                        Manager.WriteLog("SG-HeaderCheck Count : " + lstCatIDs_In_Grid.Count);

                        // The database update is not joined, so the controls are re-enabled and
                        // the flag is cleared below while it may still be running.
                        if (!Manager.RUN_Via_SourceCode)
                        {
                            thMain = new Thread(() =>
                                GHEvents_MarkFiles(bStatus.ToString(), sCatIDs, sBBCatIDs));

                            thMain.Start();
                        }                            
                        else
                            GHEvents_MarkFiles(bStatus.ToString(), sCatIDs, sBBCatIDs);
                    }

                    // The Hyper-V IDs are handled on the UI thread after the update has been
                    // started.
                    if (!string.IsNullOrEmpty(sHyperVCatIDs))
                        CheckHypeVDependentFile(bStatus, "", 0, sHyperVCatIDs);

                    Application.DoEvents();

                    Grid_Navigation_Controls_Enable(true);

                    bOTHER_EVENT_IN_PROGRESS = false;

                    sgFiles.EndEdit();
                }
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(checkboxHeader_CheckedChanged) - " + exp.Message.ToString());
            }
        }

        /// <summary>
        /// Accepts comma-separated integers, each with an optional minus sign and surrounding
        /// spaces. "5, -3,12" passes, while "5,,6" and "" fail. GHEvents_MarkFiles builds its IN
        /// clause only from lists that pass.
        /// </summary>
        private static bool IsIDList(string sIDs)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(sIDs, @"^\s*-?\d+\s*(,\s*-?\d+\s*)*$");
        }

        /// <summary>
        /// Sets the Delete column for the collected IDs, with one statement by ID and one by
        /// BBCatID, each run only when its list is non-empty and passes IsIDList. It then moves
        /// SubStatus forward, and on unmark it resets DStatus on every SETNAMES row.
        /// </summary>
        private void GHEvents_MarkFiles(string sStatus, string sCatIDs, string sBBCatIDs)
        {
            int iUpdatecount = 0;
            // bUnmark is computed before sStatus is overwritten. The test ignores case, so "False"
            // and "false" both unmark.
            bool bUnmark = sStatus.ToUpper() == "FALSE";

            try
            {
                string sQuery = "";
                Manager.WriteLog("Calling GHEvents_MarkFiles()...");

                // "True" becomes -1. "False" and any other text become 0.
                if (sStatus.ToUpper() == "TRUE")
                    sStatus = "-1";
                else
                    sStatus = "0";

                if (!string.IsNullOrEmpty(sCatIDs) && IsIDList(sCatIDs))
                {
                    sQuery = "UPDATE [CATALOG] SET [Delete] = " + sStatus + " WHERE [ID] IN (" + sCatIDs + ")";
                    Manager.WriteLog("sQuery - " + sQuery);
                    set_Data(sQuery);
                }

                if (!string.IsNullOrEmpty(sBBCatIDs) && IsIDList(sBBCatIDs))
                {
                    sQuery = "UPDATE [CATALOG] SET [Delete] = " + sStatus + " WHERE [BBCatID] IN (" + sBBCatIDs + ")";
                    Manager.WriteLog("sQuery - " + sQuery);
                    set_Data(sQuery);
                }
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(GHEvents_MarkFiles) - " + exp.Message.ToString());
            }

            if (bUnmark)
                Manager.WriteLog("GH-MarkFiles : Unmarked -" + iUpdatecount);
            else
                Manager.WriteLog("GH-MarkFiles : Marked -" + iUpdatecount);

            // SubStatus is advanced only when Status still holds the header-event value set by
            // checkboxHeader_CheckedChanged.
            if (Manager.Status == "Grid Header Events")
                Manager.SubStatus = "GH-UpdateGrid";

            //Update SetNames to Waiting for delete
            if (bUnmark)
                Update_SetNames_Status(0, 0);
        }
        
        /// <summary>
        /// Reads a value from the INI file at sCulturelocation and returns sdefaultValue when
        /// IniFile has no path. If reading throws, it returns the empty string instead of the
        /// default, so callers that append text get only that text.
        /// </summary>
        public string getcultureText(String sCulturelocation, String sSection, String sKey
                                        , String sdefaultValue)
        {
            IniFile objIni = null;
            String sReturnStr = string.Empty;
            
            try
            {
                objIni = new IniFile(sCulturelocation);
                if (objIni.path != null)
                    sReturnStr = objIni.IniReadValue(sSection, sKey, sdefaultValue);
                else
                    sReturnStr = sdefaultValue;
            }
            catch (Exception objExcp)
            {
                objIni = null;
                Manager.WriteLog("Exception[getcultureText()] : " + objExcp.Message, 0);

            }
            objIni = null;
            return sReturnStr;
        }

        /// <summary>
        /// A set ID of 0 or less adds no WHERE clause and updates every SETNAMES row. The number of
        /// affected rows returned by set_Data is only logged.
        /// </summary>
        public void Update_SetNames_Status(int iStatus, long lngSetID)
        {
            try
            {
                Manager.WriteLog("Calling Update_SetNames_Status()...");

                string sQuery = "UPDATE SETNAMES SET [DStatus] = " + iStatus;

                if (lngSetID > 0)
                    sQuery = sQuery + " WHERE [ID] = " + lngSetID;

                int iUpdates = set_Data(sQuery);

                Manager.WriteLog("SetNames records affected - " + iUpdates);
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(Update_SetNames_Status) - " + exp.Message.ToString());
            }
        }

        /// <summary>
        /// Fills Preferences from the first row of PREFERENCES and decrypts the stored login,
        /// password, server, authentication and override fields. Errors while reading are
        /// swallowed, and the path defaults and BitBackup suffixes below are applied in every case.
        /// </summary>
        private void get_Preferences_Info()
        {
            Manager.WriteLog("CALLING get_Preferences_Info()...");

            try
            {
                string sQuery = "";
                
                    sQuery = "SELECT * FROM PREFERENCES";

                DataTable dt = new DataTable();                

                    dt = get_Data(sQuery);

                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        Preferences.TempPath = Convert.ToString(dt.Rows[0]["TempPath"]);
                        Preferences.PatchRefPath = Convert.ToString(dt.Rows[0]["PatchRefPath"]);
                        Preferences.FTPLogin = DecryptString(Convert.ToString(dt.Rows[0]["FTPLogin"]));
                        Preferences.FTPPassword = DecryptString(Convert.ToString(dt.Rows[0]["FTPPassword"]));
                        Preferences.ServerURL = DecryptString(Convert.ToString(dt.Rows[0]["ServerURL"]));
                        Preferences.FTPPort = Convert.ToString(dt.Rows[0]["FTPPort"]);
                        Preferences.Authentication = DecryptString(Convert.ToString(dt.Rows[0]["Authentication"]));
                        Preferences.FIBPatchRefPath = Convert.ToString(dt.Rows[0]["FIBTempPath"]);
                        Preferences.HowHeardLocks = Convert.ToString(dt.Rows[0]["HowHeard"]);
                        Preferences.AdminOverridePassword = DecryptString(Convert.ToString(dt.Rows[0]["OverridePW"]));

                        try
                        { 
                            Preferences.ENC_CHECK_ERR = false;
                            Preferences.ENC_CHECK = 0;
                            // A DBNull value becomes "0". Text that is not a number, or is outside
                            // the Int16 range, sets ENC_CHECK_ERR and leaves ENC_CHECK at 0.
                            string stEncCheck = dt.Rows[0]["EncCheck"] != DBNull.Value ? Convert.ToString(dt.Rows[0]["EncCheck"]) : "0";

                            //If string is empty throws exception thats  why we have to check for empty.
                            if (!string.IsNullOrEmpty(stEncCheck))
                                Preferences.ENC_CHECK = Convert.ToInt16(stEncCheck);
                        }
                        catch (Exception)
                        {
                            Preferences.ENC_CHECK_ERR = true;
                        }
                    }
                }
            }
            catch(Exception)
            {
            }

            // An empty temp path falls back to a fixed folder under C:\Temp and always ends with a
            // backslash.
            if (string.IsNullOrEmpty(Preferences.TempPath))
                Preferences.TempPath = @"C:\Temp\Evvanex\";

            if (!Preferences.TempPath.EndsWith("\\"))
                Preferences.TempPath+="\\";

            if (string.IsNullOrEmpty(Preferences.PatchRefPath))
                Preferences.PatchRefPath = @"C:\Temp\Evvanex\";

            if (string.IsNullOrEmpty(Preferences.FIBPatchRefPath))
                Preferences.FIBPatchRefPath = @"C:\Temp\Evvanex\";

            // The BitBackup subfolder is added unless the path already contains "BitBackup", and
            // the test is case-sensitive. For example, "D:\Ref\" becomes "D:\Ref\BitBackup\", and
            // a path with no trailing backslash goes through AppendBS first.
            if (!Preferences.PatchRefPath.Contains("BitBackup"))
            {
                if (!Preferences.PatchRefPath.EndsWith("\\"))
                    Preferences.PatchRefPath =
                        AppendBS(Preferences.PatchRefPath) + @"BitBackup\";
                else
                    Preferences.PatchRefPath += @"BitBackup\";
            }

            // Applies the same BitBackup rule to the FIB path.
            if (!Preferences.FIBPatchRefPath.Contains("BitBackup"))
            {
                if(!Preferences.FIBPatchRefPath.EndsWith("\\"))
                Preferences.FIBPatchRefPath = 
                        AppendBS(Preferences.FIBPatchRefPath)+@"BitBackup\";
                else
                    Preferences.FIBPatchRefPath += @"BitBackup\";
            }
        }

        /// <summary>
        /// Decrypts stored settings. Empty input returns "". Input made only of hex digits goes to
        /// the DESBytes engine, and any other input is decrypted with CryptoSysAPI single DES in
        /// ECB mode using the hex form of both the text and the key. Null input makes the regex
        /// throw, and the catch returns "".
        /// </summary>
        public string DecryptString(string sIn)
        {
            string sOut;
            string sHexCipherText;
            string sHexKey;
            string sOutHex;

            string sOutputString = "";
            char[] charsToTrim = { ' ', '\0' };

            try
            {
                DESBytes.clsDESBytesClass objDESBytes = new DESBytes.clsDESBytesClass();

                string sKey = "YOUR_DES_KEY";

                if (sIn == "")
                {
                    return sOutputString;
                }

                //If string is having only hex then skip old decryption engine.
                if (OnlyHexInString(sIn))
                {
                    sOutputString = objDESBytes.DecryptBYTES(ref sIn);
                }
                else
                {
                    sOut = sIn;

                    // Convert the cipher text and Triple-DES key from strings to Hex
                    sHexCipherText = CryptoSysAPI.Cnv.ToHex(sOut);
                    sHexKey = CryptoSysAPI.Cnv.ToHex(sKey);

                    sOutHex = new String(' ', sHexCipherText.Length); // enough space for Hex output

                    // Perform decryption
                    sOutHex = CryptoSysAPI.Des.Decrypt(sHexCipherText, sHexKey, CryptoSysAPI.Mode.ECB, null);
                    // Convert ciphertext from hex to string
                    string s = CryptoSysAPI.Cnv.StringFromHex(sOutHex);
                    // DES works on 8-byte blocks, so trailing spaces and NUL characters left in
                    // the last block are removed.
                    sOutputString=  s.TrimEnd(charsToTrim);
                }
            }
            catch (Exception exp)
            {
                // The error is logged only when nothing was decrypted. Only the input length is
                // logged, never the input itself.
                if (sOutputString == null || sOutputString == "")
                {
                    Manager.WriteLog("Excp(DecryptString()). Ex : " + exp.Message.ToString(), 0);
                    Manager.WriteLog("DecryptString(). --> sIn length : " + (sIn == null ? 0 : sIn.Length), 0);
                }
            }

            return sOutputString;
        }

        /// <summary>
        /// True only when the whole string is hex digits. "0A1F" passes, while "0A 1F" and "" fail.
        /// </summary>
        private bool OnlyHexInString(string test)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(test, @"\A\b[0-9a-fA-F]+\b\Z");
        }

        /// <summary>
        /// Copies the filter controls into the static Filters settings. Errors are logged and stop
        /// the remaining assignments.
        /// </summary>
        private void set_Filter_Variables()
        {
            string sParam = "";

            try
            {
                sParam = txtSearchString.Text.Trim();

                if (!string.IsNullOrEmpty(sParam) || sParam != "*.*")
                    Filters.SearchString = sParam;

                Filters.Backup_SetName = cmbBackupset.Text.Trim();
                Filters.Backup_Location = cmbDeleteLocation.SelectedIndex;
                Filters.Date_Search = cmbDate.SelectedIndex;
                Filters.Date_From = dtpFrom.Value;
                Filters.Date_To = dtpTo.Value;
                Filters.Most_Recent_Version = chkLatest.Checked;
                Filters.Original_Location = false;



                // An empty restore location is taken to mean the original location.
                if (string.IsNullOrEmpty(Filters.Restore_Location))
                {
                    Filters.Original_Location = true;
                    Filters.Restore_Location = "";
                }

                // HaveDisk_Location is cleared unless the delete-location box has index 7
                // selected.
                if (cmbDeleteLocation.SelectedIndex != 7)
                    Filters.HaveDisk_Location = "";
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(set_Filter_Variables) - " + exp.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Clears bBindingGrid once the grid has finished binding its data source.
        /// </summary>
        private void sgFiles_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            bBindingGrid = false;
        }

        private void btnChangeLocation_Click(object sender, EventArgs e)
        {
            UpdateRestoreLocation();
        }
    }
}
