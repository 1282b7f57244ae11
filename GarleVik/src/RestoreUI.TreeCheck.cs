/*
 * Handles check-box changes in the restore form's folder tree and turns them into restore marks on
 * the catalog. Folders_Check counts the affected child folders, disables the grid and tree, and
 * starts either UpdateFiles (top node) or MarkFilesForRestore (any other node), on a new thread
 * unless the app runs from source. UpdateChildNodes and CheckChildrenNew change child check states
 * while bUpdating_ChildNodes is set, so the check events they raise do not start another marking
 * pass. iSelectedNode_ChildCount and iUpdated_ChildCount are the shared progress counters; when
 * they match, the controls are enabled again. The rest builds and styles the file grid, runs
 * catalog and set-name updates, loads and decrypts stored preferences, fills the search filters,
 * and picks the restore location.
 */
using Microsoft.Win32;
using Microsoft.VisualBasic;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Data;
using System.Threading;
using System.Windows.Forms;

using System.Net.Sockets;
using System.IO;
using Microsoft.VisualBasic.PowerPacks;
using System.Security.Cryptography;
using System.Resources;
using System.Text.RegularExpressions;

namespace GarleVik
{
    public partial class RestoreUI : Form
    {
        /// <summary>
        /// Runs after a tree node's check state changes and e.Node.Checked is already the new
        /// value. All work is skipped while child nodes are being changed in code, while a restore
        /// is resuming, or while another event is in progress. Errors in the marking part are
        /// logged, and the completion check below still runs.
        /// </summary>
        public void Folders_Check(System.Windows.Forms.TreeViewEventArgs e)
        {
            try
            {
                try
                {
                    Manager.WriteLog("Calling Folders_Check()...");                
                    Application.DoEvents();               
                    // While this is true, sgFiles_DataBindingComplete does not refresh the marked
                    // count or enable the controls itself.
                    bTreeEvents = true;                
                    Manager.WriteLog("FC-bUpdating_ChildNodes     : " + bUpdating_ChildNodes.ToString(), 4);
                    Manager.WriteLog("FC-bOTHER_EVENT_IN_PROGRESS : " + bOTHER_EVENT_IN_PROGRESS.ToString(), 4);

                    // bUpdating_ChildNodes is true while UpdateChildNodes or CheckChildrenNew set
                    // Checked on child nodes, so the check events they raise stop here.
                    if (!bUpdating_ChildNodes && !Manager.ResumeRestore && !bOTHER_EVENT_IN_PROGRESS)
                    {                   
                        Manager.WriteLog("FC-Update");
                        swElapsed.Restart();                    
                        Application.DoEvents();    
                     
                        // Both progress counters start at zero for this pass; getCountAtLevel
                        // fills the first and CheckChildrenNew advances the second.
                        iSelectedNode_ChildCount = 0;
                        iUpdated_ChildCount = 0;
                        
                        // BeginInvoke only posts these delegates to the message queue, so they run
                        // in order at the next message pump (the DoEvents below).
                        // Grid_Navigation_Controls_Enable posts again, so the controls are
                        // actually disabled one pump after Check_All_Expanded_Nodes runs.
                        this.BeginInvoke(new Action(() => {
                            Grid_Navigation_Controls_Enable(false);
                        }));

                        this.BeginInvoke(new Action(() =>
                        {
                            Check_All_Expanded_Nodes(e.Node, e.Node.Checked);
                        }));

                        Application.DoEvents();

                        if (!Manager.ResumeRestore)
                        {
                            // "BIND-GRID" is the status that the completion block and
                            // sgFiles_DataBindingComplete test before collapsing the node or
                            // reporting "BindGrid Complete".
                            Manager.Status = "BIND-GRID";
                            Manager.SubStatus = "Mark Files";
                            Thread.Sleep(200);
                            EnableControls(false);
                        }                     
                       
                        Manager.TVChecked = e.Node.Checked;

                        Manager.WriteLog("FC-Node - " + e.Node);
                        string sPath = e.Node.FullPath.ToString();
                        string sPlugIn = "";
                        // The node Tag holds the plug-in name. It stays empty for untagged nodes
                        // and is compared with "Exchange Server" at the end.
                        if (e.Node.Tag != null) sPlugIn = e.Node.Tag.ToString();
                        iGridBatch_Counter = 0;
                        lngMinCatID = 0;
                        lngMaxCatID = 0;

                        // When the checked node is the top node, the whole tree goes through
                        // UpdateFiles. Any other node marks only the files under its path through
                        // MarkFilesForRestore.
                        if (e.Node.FullPath.ToString() == strTopNode)
                        {
                            TreeNode tn = e.Node;
                            tnCurrentNode = tn;
                            iSelectedNode_ChildCount = 0;
                            iUpdated_ChildCount = 0;

                            // Children are counted only for a real search pattern. With an empty
                            // box or "*.*" both counters stay 0, so the completion block below
                            // runs at once.
                            string sSearchString = txtSearchString.Text.Trim();
                            Application.DoEvents();
                            if (!string.IsNullOrEmpty(sSearchString))
                            {
                                if (!sSearchString.Equals("*.*"))
                                {
                                    getCountAtLevel(tn, tnCurrentNode.Level, e.Node.Checked);
                                }
                            }                                                    

                            Application.DoEvents();
                            if (bLoadCustom)
                                AddStatus(getcultureText(langfile, "GarleVik", "statusMSG31", "Updating Files, Please wait") + "...");
                            else
                                AddStatus("Updating Files, Please wait...");

                            // With RUN_Via_SourceCode set, marking runs on the UI thread and this
                            // handler waits for it. Otherwise it runs on a new thread kept in
                            // thMain, and the lambda reads e.Node.Checked from that thread.
                            if (!Manager.RUN_Via_SourceCode)
                            {
                                thMain = new Thread(() => UpdateFiles(tn, e.Node.Checked, sPlugIn));
                                thMain.Start();
                            }
                            else
                            {
                                UpdateFiles(tn, e.Node.Checked, sPlugIn);
                            }
                            
                            Application.DoEvents();
                        }
                        else
                        {
                            Application.DoEvents();
                            // UpdateInProgress is raised only on this sub-folder path, not for the
                            // top node.
                            Manager.UpdateInProgress = true;
                            if (bLoadCustom)
                                AddStatus(getcultureText(langfile, "GarleVik", "statusMSG31", "Updating Files, Please wait") + "...");
                            else
                                AddStatus("Updating Files, Please wait...");

                            string sSearchString = txtSearchString.Text.Trim();

                            Manager.WriteLog("SearchString : " + sSearchString);
                            Manager.WriteLog("Path : " + sPath);

                            if (!string.IsNullOrEmpty(sSearchString))
                            {
                                if (!sSearchString.Equals("*.*"))
                                {
                                    sPath = e.Node.FullPath.ToString();
                                    Manager.WriteLog("Path-1 : " + sPath);
                                }
                            }                       

                            // Same counting as the top-node branch: with a search pattern,
                            // iSelectedNode_ChildCount becomes the number of direct children whose
                            // check state differs from the node's new state.
                            TreeNode tn = e.Node;
                            tnCurrentNode = tn;
                            iSelectedNode_ChildCount = 0;
                            iUpdated_ChildCount = 0;

                            string sSearchString1 = txtSearchString.Text.Trim();
                            Application.DoEvents();
                            if (!string.IsNullOrEmpty(sSearchString1))
                            {
                                if (!sSearchString1.Equals("*.*"))
                                {
                                    getCountAtLevel(tn, tnCurrentNode.Level, e.Node.Checked);
                                }
                            }

                            Application.DoEvents();
                            if (!Manager.RUN_Via_SourceCode)                        
                            {
                                // The path passed is e.Node.FullPath, built from node texts joined
                                // by the tree's path separator.
                                thMain = new Thread(() => MarkFilesForRestore(sPath, e.Node.Checked, sPlugIn));
                                thMain.Start();
                            }
                            else
                            {
                                MarkFilesForRestore(sPath, e.Node.Checked, sPlugIn);
                            }
                            Application.DoEvents();                        
                        }
                        
                        // The flag is only ever set here, on a check. Unchecking an Exchange node
                        // leaves it as it was.
                        if (sPlugIn == "Exchange Server" && e.Node.Checked) bExchItemSelected = true;
                    }                
                }
                catch (System.Exception exFTC)
                {
                    Manager.WriteLog(exFTC.Message.ToString(),4);
                }

                try
                {
                    // Equal counters mean no counted child update is pending. With nothing counted
                    // (0 == 0), this runs right after marking is started.
                    if (iSelectedNode_ChildCount == iUpdated_ChildCount)
                    {
                        AddStatus("");
                        Manager.WriteLog("FC-ChildComplete");

                        this.BeginInvoke(new Action(() => {
                            // The status is read when the posted delegate runs, so the node
                            // collapses only if it is still "BIND-GRID" at that point.
                            if (Manager.Status == "BIND-GRID")
                            {
                                tnCurrentNode.Collapse();

                            }
                        }));
                             
                        // Moves "Updating SubFolders" on to "BindGrid Complete"; any other
                        // SubStatus is left alone.
                        if (Manager.Status == "BIND-GRID")
                            if (Manager.SubStatus == "Updating SubFolders")  Manager.SubStatus = "BindGrid Complete";

                        this.BeginInvoke(new Action(() => { 
                            Grid_Navigation_Controls_Enable(true);
                        }));
                        
                        // This clear matters only when the counters match; otherwise the flag
                        // keeps its value until CheckChildrenNew finishes.
                        bUpdating_ChildNodes = false;
                    }
                }
                catch (Exception exEtc)
                {
                    Manager.WriteLog("Excp(tvwSelection_AfterCheck) - " + exEtc.Message.ToString(), 4);
                }            
            }
            catch (Exception exFC)
            {
                Manager.WriteLog("Excp(Folders_Check) - " + exFC.Message.ToString());
            }
        }

        /// <summary>
        /// Copies the node's new state onto its visible descendants, but only if the node is
        /// expanded and the next visible node does not already carry that state. For an expanded
        /// node with children, NextVisibleNode is its first child, so a first child that already
        /// matches skips the whole update.
        /// </summary>
        private void Check_All_Expanded_Nodes(TreeNode tnActive, bool bChecked)
        {
            try
            {
                Manager.WriteLog("Calling Check_All_Expanded_Nodes()...");
                if (tnActive.IsExpanded == true)
                {
                    if (tnActive.NextVisibleNode != null)
                    {                        
                        //Check or uncheck child nodes if visible child nodes exist.
                        if (tnActive.NextVisibleNode.Checked != bChecked)
                        {
                            // Raised around the recursive update so the AfterCheck events raised
                            // by each child are ignored by Folders_Check, then cleared once the
                            // whole subtree is done.
                            bUpdating_ChildNodes = true;
                            UpdateChildNodes(tnActive, bChecked);
                            bUpdating_ChildNodes = false;
                        }
                    }
                }
            }
            catch (Exception ecaen)
            {
                Manager.WriteLog("Excp- " + ecaen.Message.ToString(), 4);
            }
        }

        /// <summary>
        /// Recursive depth-first walk. A child's Checked is set only when its parent (tnActive) is
        /// expanded. Descendants of a collapsed node keep their state, although the collapsed node
        /// itself is set by its parent's loop.
        /// </summary>
        private void UpdateChildNodes(TreeNode tnActive, bool bChecked)
        {
            try
            {
                Manager.WriteLog("Calling UpdateChildNodes()...");
                //Check or uncheck selected node's child node(s)'                  
                foreach (TreeNode tnChild in tnActive.Nodes)
                {
                    
                    try
                    {
                        //Check and expand the parent nodes of the child nodes of Tree View.
                        if (tnChild.Parent.IsExpanded == true)
                        {
                            // Set again for each child in case this is reached without
                            // Check_All_Expanded_Nodes. Only that caller clears it afterwards.
                            bUpdating_ChildNodes = true;
                            tnChild.Checked = bChecked;                        
                            UpdateChildNodes(tnChild, bChecked);
                        }
                    }
                    catch (Exception exUCN)
                    {
                        // Errors on one child are logged and the loop moves on to its siblings.
                        Manager.WriteLog("Excp- " + exUCN.Message.ToString(), 4);
                    }
                }
            }
            catch (Exception exEtc)
            {
                Manager.WriteLog("Excp- " + exEtc.Message.ToString(), 4);
            }
        }
        
        /// <summary>
        /// Sets child check states and advances iUpdated_ChildCount toward the total counted by
        /// getCountAtLevel. Nothing is walked unless tnCurrentNode is set and that total is above
        /// zero. The completion block at the end runs in every recursive call, but it fires only
        /// once the counters match.
        /// </summary>
        public void CheckChildrenNew(TreeNode tnCurrent, bool bChecked, Int32 iLevel)
        {
            try
            {
                // The flag stays true until the counters match at the end, so check events stay
                // muted for the whole run.
                bUpdating_ChildNodes = true;

                Manager.WriteLog("Calling CheckChildrenNew()...");

                this.BeginInvoke(new Action(() => {
                    Grid_Navigation_Controls_Enable(false);
                }));
                

                Manager.WriteLog("CCN : iSelectedNode_ChildCount : " + iSelectedNode_ChildCount);

                Manager.WriteLog("CCN : iUpdated_ChildCount : " + iUpdated_ChildCount);
            if (tnCurrentNode != null && iSelectedNode_ChildCount > 0)
            {
                if (iSelectedNode_ChildCount > 0 && iUpdated_ChildCount > 0)
                {
                    // The progress text shows only after at least one update, e.g. "Updating (#3
                    // of #8) Folders".
                    if (iSelectedNode_ChildCount >= iUpdated_ChildCount)
                        AddStatus("Updating (#" + iUpdated_ChildCount + " of #" + iSelectedNode_ChildCount + ") Folders, Please wait . .");
                }
                foreach (TreeNode tnChild in tnCurrent.Nodes)
                { 

                    try
                    {
                            // iLevel is passed unchanged to the recursive call, so only nodes
                            // above level iLevel+2 are touched. With iLevel 1, level-2 nodes are
                            // updated and their level-3 children are skipped.
                            if (tnChild.Level < iLevel + 2)
                            {
                                if (tnChild.Checked != bChecked)
                                {
                      
                                    Manager.WriteLog("CCN : " + tnChild.Text, 4);
                                    // The counter is capped at the counted total, so extra changed
                                    // nodes cannot push it past the total and block the equality
                                    // test below.
                                    if (iUpdated_ChildCount < iSelectedNode_ChildCount)
                                        iUpdated_ChildCount++;

                                    tnChild.Checked = bChecked;
                                    // The collapse is posted to the UI thread because this method
                                    // can run on a worker thread.
                                    this.BeginInvoke(new Action(() => {
                                        tnChild.Collapse();
                                    }));

                                    if (tnChild.GetNodeCount(true) > 0)
                                        CheckChildrenNew(tnChild, bChecked, iLevel);
                                }
                            }
                    }
                    catch (Exception exUCN)
                    {
                        Manager.WriteLog("Excp(CheckChildren(1)) - " + exUCN.Message.ToString(), 0);
                    }
                }
            }

            // When the counts match, the status line is cleared, a blank Status becomes "BindGrid
            // Complete", and the tree and grid controls are enabled again.
            if (iSelectedNode_ChildCount == iUpdated_ChildCount)
            {
                AddStatus("");

                if (Manager.Status == "")
                    Manager.Status = "BindGrid Complete";               
                Grid_Navigation_Controls_Enable(true);

                bUpdating_ChildNodes = false;
            }
            }
            catch (Exception exUCN)
            {
                Manager.WriteLog("Excp(CheckChildren) - " + exUCN.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Adds to iSelectedNode_ChildCount each node below tnNew whose check state differs from
        /// bStatus and whose level is below iLevel+2. With iLevel kept fixed, calling this with a
        /// node at iLevel counts only its direct children, e.g. 2 unchecked of 3 children gives 2
        /// when checking.
        /// </summary>
        private void getCountAtLevel(TreeNode tnNew, Int32 iLevel, bool bStatus)
        {
            try
            {
                Manager.WriteLog("Calling getCountAtLevel()...");
                foreach (TreeNode tnChild in tnNew.Nodes)
                {
                    if (tnChild.Level < iLevel + 2)
                    {
                        if (tnChild.Checked != bStatus)
                        {
                            iSelectedNode_ChildCount = iSelectedNode_ChildCount + 1;
                            getCountAtLevel(tnChild, iLevel, bStatus);
                        }
                    }
                }
            }
            catch (Exception exETC)
            {
                Manager.WriteLog("Excp- " + exETC.Message.ToString(), 4);
            }
        }

        /// <summary>
        /// The control changes are posted through BeginInvoke, so this can be called from the
        /// marking threads. The change therefore happens at a later message pump, not before this
        /// method returns.
        /// </summary>
        private void Grid_Navigation_Controls_Enable(bool bStatus)
        {
            try
            {
                this.BeginInvoke(new Action(() =>
                {
                    Manager.WriteLog("Grid_Navigation_Controls_Enable - " + bStatus.ToString());
                    sgFiles.Enabled = bStatus;

                    tvwSelection.Enabled = bStatus;
                    checkboxHeader.Enabled = bStatus;
                    bindingNavigator1.Enabled = bStatus;
                    btnPrevBatch.Enabled = bStatus;
                    btnNextBatch.Enabled = bStatus;
                }));                                                    
            }
            catch (System.Exception ex)
            {
                Manager.WriteLog("Excp- " + ex.Message.ToString(),4);
            }

        }

        /// <summary>
        /// Adds nine columns at positions 0 to 8. Each is bound by DataPropertyName to a field of
        /// the grid's data source. The select, CatID, PlugIn and OrigSize columns get no header
        /// text here. Errors, including those rethrown by GridStyle, are dropped silently.
        /// </summary>
        private void Grid_Add_Columns()
        {
            try
            {
                DataGridViewCheckBoxColumn dgvChkBoxColumn = new DataGridViewCheckBoxColumn();
                dgvChkBoxColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                dgvChkBoxColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                dgvChkBoxColumn.DataPropertyName = "Select";
                sgFiles.Columns.Insert(0, dgvChkBoxColumn);

                DataGridViewTextBoxColumn dgvIDTextColumn = new DataGridViewTextBoxColumn();
                dgvIDTextColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                dgvIDTextColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                dgvIDTextColumn.DataPropertyName = "CatID";
                sgFiles.Columns.Insert(1, dgvIDTextColumn);

                DataGridViewTextBoxColumn dgvFNameColumn = new DataGridViewTextBoxColumn();
                dgvFNameColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                dgvFNameColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                dgvFNameColumn.DataPropertyName = "Filename";
                dgvFNameColumn.HeaderText = getcultureText(langfile, "NGRestore", "gdColumn1", "FileName");
                sgFiles.Columns.Insert(2, dgvFNameColumn);

                DataGridViewTextBoxColumn dgvSizeColumn = new DataGridViewTextBoxColumn();
                dgvSizeColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                dgvSizeColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                dgvSizeColumn.DataPropertyName = "FileSize";

                // If the translated label lacks "File", it is prefixed, e.g. "Size" becomes
                // "FileSize". A label that already contains "File" is used as is.
                String sSize = getcultureText(langfile, "NGRestore", "lblSize", "FileSize");
                if (!sSize.Contains("File"))
                    dgvSizeColumn.HeaderText = "File" + sSize;
                else
                    dgvSizeColumn.HeaderText = sSize;

                sgFiles.Columns.Insert(3, dgvSizeColumn);

                DataGridViewTextBoxColumn dgvDateTimeColumn = new DataGridViewTextBoxColumn();
                dgvDateTimeColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                dgvDateTimeColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                dgvDateTimeColumn.DataPropertyName = "DateStamp";
                dgvDateTimeColumn.HeaderText = getcultureText(langfile, "NGRestore", "gdDatestamp", "DateStamp");
                sgFiles.Columns.Insert(4, dgvDateTimeColumn);

                DataGridViewTextBoxColumn dgvPathColumn = new DataGridViewTextBoxColumn();
                dgvPathColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                dgvPathColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                dgvPathColumn.DataPropertyName = "FullPath";
                dgvPathColumn.HeaderText = getcultureText(langfile, "NGRestore", "gdFilePath", "FilePath");
                sgFiles.Columns.Insert(5, dgvPathColumn);

                DataGridViewTextBoxColumn dgvPlugInColumn = new DataGridViewTextBoxColumn();
                dgvPlugInColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                dgvPlugInColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                dgvPlugInColumn.DataPropertyName = "PlugIn";
                sgFiles.Columns.Insert(6, dgvPlugInColumn);

                //Search Column
                DataGridViewTextBoxColumn dgvSearchColumn = new DataGridViewTextBoxColumn();
                dgvSearchColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                dgvSearchColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                dgvSearchColumn.DataPropertyName = "FILES";
                dgvSearchColumn.HeaderText = getcultureText(langfile, "NGRestore", "gdColumn1", "FileName");
                sgFiles.Columns.Insert(7, dgvSearchColumn);

                DataGridViewTextBoxColumn dgvOSizeColumn = new DataGridViewTextBoxColumn();
                dgvOSizeColumn.DataPropertyName = "OrigSize";
                sgFiles.Columns.Insert(8, dgvOSizeColumn);

                sgFiles.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Raised;
                // GridStyle runs next and sets the header height to 34, which replaces this value.
                sgFiles.ColumnHeadersHeight = 30;
                GridStyle();
                return;
            }
            catch (System.Exception ex)
            {
            }
        }

        /// <summary>
        /// Applies fonts, borders, header sizing and the colours held in Colors to sgFiles. Any
        /// error is rethrown to the caller.
        /// </summary>
        private void GridStyle()
        {
            try
            {
                sgFiles.ColumnHeadersDefaultCellStyle.Font = new Font(sgFiles.ColumnHeadersDefaultCellStyle.Font, FontStyle.Bold);
                sgFiles.AllowUserToAddRows = false; // Disable user from adding a new row.                
                sgFiles.EnableHeadersVisualStyles = false;

                // Set the column header style.
                sgFiles.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
                sgFiles.ColumnHeadersHeight = 34;

                sgFiles.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                sgFiles.BorderStyle = BorderStyle.Fixed3D;
                sgFiles.CellBorderStyle = DataGridViewCellBorderStyle.Raised;
                sgFiles.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Raised;
                sgFiles.RowHeadersBorderStyle = DataGridViewHeaderBorderStyle.Raised;

                // Set the Colors of the Database Grid
                //========================= GRID BACKGROUND COLOR =============================
                sgFiles.BackgroundColor = Colors.GRID_BACKGROUNDCOLOR;

                //======================== GRID BORDER COLOR ==================================
                 sgFiles.GridColor = Colors.GRID_COLOR;
                
                //======================== GRID SELECTION COLOR ==================================
                sgFiles.DefaultCellStyle.SelectionBackColor = Colors.GRID_SELECTION_BACKCOLOR;
                sgFiles.DefaultCellStyle.SelectionForeColor = Colors.GRID_SELECTION_FORECOLOR;

                //======================== GRID ROW DEFAULT CELL ==================================
                sgFiles.RowsDefaultCellStyle.BackColor = Colors.GRID_ROW_DCS_BACKCOLOR;

                //======================== GRID COLUMN HEADER DEFAULT CELL ==================================
                
                sgFiles.ColumnHeadersDefaultCellStyle.SelectionBackColor = Colors.GRID_COLHEAD_DCS_SELECTION_BKCOLOR;

                //======================== GRID ROW HEADER DEFAULT CELL ==================================              
                sgFiles.RowHeadersDefaultCellStyle.SelectionBackColor = Colors.GRID_ROWHEAD_DCS_SELECTION_BKCOLOR;
                sgFiles.ColumnHeadersDefaultCellStyle.SelectionForeColor = Colors.GRID_COLHEAD_DCS_SELECTION_FCOLOR;
                sgFiles.RowHeadersDefaultCellStyle.SelectionForeColor = Colors.GRID_ROWHEAD_DCS_SELECTION_FCOLOR;
             
                //======================== GRID EVEN ROW DEFAULT CELL ==================================                
                sgFiles.AlternatingRowsDefaultCellStyle.BackColor = Colors.GRID_ALT_RDFS_BACKCOLOR;

                //======================== GRID COLUMN HEADER DEFAULT CELL BACKCOLOR ==================================                
                sgFiles.ColumnHeadersDefaultCellStyle.BackColor = Colors.GRID_COLHEAD_BACKCOLOR;

                //======================== GRID ROW HEADER DEFAULT CELL BACKCOLOR ==================================                
                sgFiles.RowHeadersDefaultCellStyle.BackColor = Colors.GRID_ROWHEAD_BACKCOLOR;
            }
            catch (Exception)
            {
                throw;
            }
        }       

        /// <summary>
        /// Sets the Restore flag in CATALOG for up to three comma lists of IDs, each matched on its
        /// own column: ID, BBCatID or HypeVCatID. A null or empty list runs no update for that
        /// column.
        /// </summary>
        private void GHEvents_MarkFiles(string sStatus, string sCatIDs, string sBBCatIDs, string sHypVCatIDs)
        {
            int iTotalMarked = 0;
            try
            {
                string sQuery = "";

                Manager.WriteLog("Calling GHEvents_MarkFiles()...");

                // Any casing of "TRUE" is stored as -1 and every other value as 0.
                if (sStatus.ToUpper() == "TRUE") sStatus = "-1"; else sStatus = "0";

                if (!string.IsNullOrEmpty(sCatIDs))
                {
                    // Get_Numeric_IDList keeps only the entries that parse as whole numbers, so
                    // only digits, signs and commas reach the IN list.
                    sQuery = "UPDATE [CATALOG] SET [Restore] = " + sStatus + " WHERE [ID] IN (" + Get_Numeric_IDList(sCatIDs) + ")"; 
                    Manager.WriteLog("sQuery - " + sQuery);

                    set_Data(sQuery);
                }

                if (!string.IsNullOrEmpty(sBBCatIDs))
                {
                    sQuery = "UPDATE [CATALOG] SET [Restore] = " + sStatus + " WHERE [BBCatID] IN (" + Get_Numeric_IDList(sBBCatIDs) + ")";
                    Manager.WriteLog("sQuery - " + sQuery);

                    set_Data(sQuery);
                }

                if (!string.IsNullOrEmpty(sHypVCatIDs))
                {
                    sQuery = "UPDATE [CATALOG] SET [Restore] = " + sStatus + " WHERE [HypeVCatID] IN (" + Get_Numeric_IDList(sHypVCatIDs) + ")";
                    Manager.WriteLog("sQuery - " + sQuery);

                    set_Data(sQuery);
                }                
            }
            catch (System.Exception ex)
            {
                Manager.WriteLog("Excp(GHEvents_MarkFiles) - " + ex.Message.ToString());

            }


            if (sStatus.ToUpper() == "FALSE")
                Manager.WriteLog("GH-MarkFiles : Unmarked -" + iTotalMarked);
            else
                Manager.WriteLog("GH-MarkFiles : Marked -" + iTotalMarked);
            
            // Moves the grid-header event flow on to its grid update step; other statuses are left
            // alone.
            if (Manager.Status == "Grid Header Events")  Manager.SubStatus = "GH-UpdateGrid";

        }

        /// <summary>
        /// Splits on commas, trims each entry and keeps only entries that parse as a long. It
        /// rejoins them with commas, e.g. "12, x, 7 ,-3" becomes "12,7,-3". Null or empty input
        /// returns "".
        /// </summary>
        private static string Get_Numeric_IDList(string sIDs)
        {
            List<string> lstIDs = new List<string>();
            if (string.IsNullOrEmpty(sIDs)) return "";
            foreach (string sID in sIDs.Split(','))
            {
                long lngID;
                if (long.TryParse(sID.Trim(), out lngID)) lstIDs.Add(lngID.ToString());
            }
            return string.Join(",", lstIDs);
        }

        /// <summary>
        /// Reads a translated string from the INI file at sCulturelocation. The default is returned
        /// when the key is missing, per IniReadValue, or when the INI path is null. If an exception
        /// is thrown, the result is an empty string, not the default.
        /// </summary>
        public string getcultureText(string sCulturelocation, string sSection, string sKey, string sdefaultValue)
        {
            IniFile ini = null;
            string retVal = string.Empty;
            try
            {
                ini = new IniFile(sCulturelocation);
                retVal = ini.path != null ? ini.IniReadValue(sSection, sKey, sdefaultValue) : sdefaultValue;
            }
            catch (Exception ec)
            {
                ini = null;
                Manager.WriteLog("Exception[getcultureText()] : " + ec.Message, 0);
            }
            ini = null;
            return retVal;
        }

        /// <summary>
        /// Sets RStatus for one set when lngSetID is above zero; zero or a negative ID updates
        /// every SETNAMES row.
        /// </summary>
        public void Update_SetNames_Status(Int32 iStatus, long lngSetID)
        {
            try
            {
                Manager.WriteLog("Calling Update_SetNames_Status()...");

                string sQuery = "UPDATE SETNAMES SET [RStatus] = " + iStatus;
                if (lngSetID > 0) sQuery = sQuery + " WHERE [ID] = " + lngSetID;

                int iVal = set_Data(sQuery);
                Manager.WriteLog("SetNames records affected - " + iVal);
            }
            catch (System.Exception ex)
            {
                Manager.WriteLog("Excp(Update_SetNames_Status) - " + ex.Message.ToString());
            }
        }

        /// <summary>
        /// Loads the first PREFERENCES row into the static Preferences class. Login, password,
        /// server URL, authentication and override password pass through DecryptString. If the
        /// query fails or returns no rows, Preferences keeps what it held before, and the defaults
        /// below are still applied.
        /// </summary>
        private void get_Preferences_Info()
        {
            Manager.WriteLog("CALLING get_Preferences_Info()...");
            try
            {
                string sQuery = "SELECT * FROM PREFERENCES";
                DataTable dt = get_Data(sQuery);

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

                            // A DBNull EncCheck becomes "0". A value that does not fit Int16 sets
                            // ENC_CHECK_ERR and leaves ENC_CHECK at 0.
                            string sValue = dt.Rows[0]["EncCheck"] != System.DBNull.Value ? Convert.ToString(dt.Rows[0]["EncCheck"]) : "0";
                            if (!string.IsNullOrEmpty(sValue)) Preferences.ENC_CHECK = Convert.ToInt16(sValue);

                        }
                        catch (System.Exception ex)
                        {
                            Preferences.ENC_CHECK_ERR = true;
                        }
                    }
                }

            }
            catch (System.Exception ex)
            {
            }

            #region Default Values

            // The defaults run on every call, after the database read. They guarantee a TempPath
            // that ends in a backslash.
            if (string.IsNullOrEmpty(Preferences.TempPath)) Preferences.TempPath = "C:\\Temp\\Rbackup\\";
            if (!Preferences.TempPath.EndsWith("\\")) Preferences.TempPath = Preferences.TempPath + "\\";

            if (string.IsNullOrEmpty(Preferences.PatchRefPath)) Preferences.PatchRefPath = "C:\\Temp\\Rbackup\\";
            if (string.IsNullOrEmpty(Preferences.FIBPatchRefPath)) Preferences.FIBPatchRefPath = "C:\\Temp\\Rbackup\\";

            // A path without "BitBackup" gets that folder appended, e.g. "D:\\Ref\\" becomes
            // "D:\\Ref\\BitBackup\\". A path without the final backslash goes through AppendBS
            // first.
            if (!Preferences.PatchRefPath.Contains("BitBackup"))
            {
                if (!Preferences.PatchRefPath.EndsWith("\\")) Preferences.PatchRefPath = AppendBS(Preferences.PatchRefPath) + "BitBackup\\"; else Preferences.PatchRefPath = Preferences.PatchRefPath + "BitBackup\\";
            }

            if (!Preferences.FIBPatchRefPath.Contains("BitBackup"))
            {
                if (!Preferences.FIBPatchRefPath.EndsWith("\\")) Preferences.FIBPatchRefPath = AppendBS(Preferences.FIBPatchRefPath) + "BitBackup\\"; else Preferences.FIBPatchRefPath = Preferences.FIBPatchRefPath + "BitBackup\\";
            }            
            #endregion
        }

      
        /// <summary>
        /// Encrypts through the DESBytes object, which takes the input by ref. An empty input
        /// returns "" without encrypting, and a failure is logged and returns "".
        /// </summary>
        public static string EncryptString(string sIn)
        {
            string sRetVal = string.Empty;

            DESBytes.clsDESBytesClass desObj = new DESBytes.clsDESBytesClass();

            try
            {
                if (sIn == "")
                    sRetVal = "";
                else
                    sRetVal = desObj.EncryptBYTES(ref sIn);
            }
            catch (Exception ex)
            {
                string sError = "Excp(EncryptString()). Ex. : " + ex.Message.ToString();
                Manager.WriteLog(sError, 0);
                Manager.WriteLog("EncryptString() => sIn length : " + (sIn == null ? 0 : sIn.Length), 0);
            }
            return sRetVal;
        }

        /// <summary>
        /// Input made only of hex digits is decrypted by DESBytes. Any other text is turned into
        /// hex and decrypted with CryptoSysAPI DES in ECB mode using sKey. The result is turned
        /// back from hex, and trailing spaces and NUL padding are trimmed. An empty input or a
        /// failure returns "".
        /// </summary>
        public string DecryptString(string sIn)
        {
            string sRetVal = "";

            const string TrimChars = " \0";

            try
            {
                DESBytes.clsDESBytesClass desObj = new DESBytes.clsDESBytesClass();

                string sKey = "<DES_KEY>";

                if (sIn == "") return sRetVal;

                if (OnlyHexInString(sIn))
                {
                    sRetVal = desObj.DecryptBYTES(ref sIn);                    
                }
                else
                {
                    string HexValue = CryptoSysAPI.Cnv.ToHex(sIn);
                    string HexKey = CryptoSysAPI.Cnv.ToHex(sKey);

                    string DecryptedHex = new string(' ', HexValue.Length);
                    DecryptedHex = CryptoSysAPI.Des.Decrypt(HexValue, HexKey, CryptoSysAPI.Mode.ECB, null);

                    string RetVal = CryptoSysAPI.Cnv.StringFromHex(DecryptedHex);
                    sRetVal = RetVal.TrimEnd(TrimChars.ToCharArray());
                }


            }
            catch (System.Exception ex)
            {
                // The failure is logged only when no result was produced before the exception.
                if (sRetVal == null || (sRetVal == string.Empty))
                {
                    Manager.WriteLog("Excp(DecryptString()). Ex : " + ex.Message.ToString(), 0);
                    Manager.WriteLog("DecryptString(). --> sIn length : " + (sIn == null ? 0 : sIn.Length), 0);
                }

            }
            return sRetVal;
        }

        /// <summary>
        /// True only when the whole string is one or more hex digits, e.g. "0A1F" is true, "0A1G"
        /// is false and "" is false.
        /// </summary>
        private bool OnlyHexInString(string test)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(test, @"\A\b[0-9a-fA-F]+\b\Z");
        }

        #region "FILTERS - Setter Methods"
        /// <summary>
        /// Copies the search box, backup set, location, date range and latest-version choice into
        /// the static Filters. Restore to the original location is assumed whenever no
        /// Restore_Location has been chosen.
        /// </summary>
        private void set_Filter_Variables()
        {
            string sValues = "";
            try
            {
                sValues = txtSearchString.Text.Trim();
                if (!string.IsNullOrEmpty(sValues) || sValues != "*.*")
                    Filters.SearchString = sValues;

                Filters.Backup_SetName = cmbBackupset.Text.Trim();
                Filters.Backup_Location = cmbBackupLocation.SelectedIndex;
                Filters.Date_Search = cmbDate.SelectedIndex;
                Filters.Date_From = dtpFrom.Value;
                Filters.Date_To = dtpTo.Value;
                Filters.Most_Recent_Version = chkLatest.Checked;
                Filters.Original_Location = false;
                if (string.IsNullOrEmpty(Filters.Restore_Location))
                {
                    Filters.Original_Location = true;
                    Filters.Restore_Location = "";
                }

                // HaveDisk_Location is kept only for backup location index 2 and cleared for any
                // other choice.
                if (cmbBackupLocation.SelectedIndex != 2) Filters.HaveDisk_Location = "";
            }
            catch (System.Exception ex)
            {
                Manager.WriteLog("Excp(set_Filter_Variables) - " + ex.Message.ToString(), 0);
            }
        }
        #endregion



        /// <summary>
        /// Runs after the grid finishes binding. The marked count is refreshed and the controls are
        /// enabled only when the bind was not caused by a tree check or grid-header event and
        /// produced rows.
        /// </summary>
        private void sgFiles_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            //We are unable to use grid events while filling the grid
            //hence capturing the same after the same is completed and 
            //enabling the same
            try
            {
                bBindingGrid = false;
                Manager.WriteLog("DBC=>" + bTreeEvents.ToString() + " => " + Manager.GridEventsInProgress.ToString());

                if (!bTreeEvents && !Manager.GridEventsInProgress && sgFiles.RowCount > 0)
                {
                    Manager.WriteLog("Calling sgFiles_DataBindingComplete()...");

                    try
                    {
                        get_Marked_Count_Grid();
                        Grid_Navigation_Controls_Enable(true);
                    }
                    catch
                    {
                    }

                    if (Manager.Status == "BIND-GRID")                    
                    {
                            if (!bBindingGrid)
                                Manager.SubStatus = "BindGrid Complete";
                    }
                }

                try
                {
                    // The file search box is posted to be enabled only when the grid has at least
                    // one row, and disabled otherwise.
                    this.BeginInvoke(new Action(()=> { 
                        txtSearchFile.Enabled = false;
                        if (sgFiles != null)
                        {
                            if (sgFiles.Rows.Count > 0)
                            {
                                txtSearchFile.Enabled = true;
                            }
                        }
                    }));
                }
                catch (System.Exception exU)
                {                    

                }
                

            }
            catch
            {               
            }
        }

        private void btnChangeLocation_Click(object sender, EventArgs e)
        {
            UpdateRestoreLocation();
        }

        /// <summary>
        /// On OK, unchecks restore-to-original with bSkip_OMRVCheckEvent raised, so the handler
        /// that reads that flag can ignore the change. It then stores the chosen folder in Filters
        /// and shows it in the text box. On cancel, the restore-to-original box is checked again if
        /// the text box still shows the original location.
        /// </summary>
        private void UpdateRestoreLocation()
        {
            if (DialogResult.OK == fldrChangeLocation.ShowDialog())
            {
                bSkip_OMRVCheckEvent = true;
                cbRestoretoOG.Checked = false;
                bSkip_OMRVCheckEvent = false;

                Filters.Restore_Location = fldrChangeLocation.SelectedPath;

                // Paths longer than 32 characters are cut to their first 30 plus "...", e.g. a
                // 40-character path shows as 33 characters. The tooltip keeps the full path.
                if (Filters.Restore_Location.Length > 32)
                    txtRestoreLocation.Text = Filters.Restore_Location.Substring(0, 30) + "...";
                else
                    txtRestoreLocation.Text = Filters.Restore_Location;

                toolTipLocation.SetToolTip(txtRestoreLocation, Filters.Restore_Location); 

                // For client restore types, the folder is also saved as RestoreFolder under the
                // remote backup settings registry key.
                if (Filters.RTYPE_CLIENT || Filters.RTYPE_CLIENT_RALL)
                    SetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "RestoreFolder", fldrChangeLocation.SelectedPath.ToString().Trim());
            }
            else
            {
                if (txtRestoreLocation.Text.ToLower() == "original location") cbRestoretoOG.Checked = true;
                if (txtRestoreLocation.Text == "Restore to original location") cbRestoretoOG.Checked = true;
            }
        }
    }    
}
