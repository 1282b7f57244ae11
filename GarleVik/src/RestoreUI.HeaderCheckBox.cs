/*
 * Drives the select-all controls of the restore file grid sgFiles. A header button and a header
 * check box are placed over the grid's first header cell, and choosing either marks or unmarks the
 * grid rows and their records in dtFiles. Both paths walk the grid rows, find each row's dtFiles
 * record by CatID and DateStamp, set column 0 of that record, and gather the row IDs into three
 * comma-joined lists by block type, which go to GHEvents_MarkFiles. get_Marked_Count_Grid then
 * sums the selected records to refresh the counters, labels, Restore button and set-name status.
 * Manager.Grid_RowClick, Manager.Status and Manager.SubStatus are shared between these methods to
 * gate re-entry and to pass completion states between them.
 */
using Microsoft.VisualBasic.PowerPacks;
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace GarleVik
{
    public partial class RestoreUI : System.Windows.Forms.Form
    {
        #region -------------- Button Select All ------------------

        /// <summary>
        /// Rebuilds the header controls. The grid's child controls are cleared first, so calling
        /// this again replaces the previous button and check box instead of stacking them. The
        /// button is a new instance on each call, so its Click handler is attached once per
        /// instance.
        /// </summary>
        private void Add_Header_CheckBox()
        {
            try
            {
                sgFiles.Controls.Clear();

                // Only the rectangle's location is used, and both of its coordinates are
                // overwritten, so the button sits at 12,8 inside the grid wherever the header cell
                // is drawn.
                Rectangle rect = sgFiles.GetCellDisplayRectangle(0, -1, true);
                rect.X = 12;        //Padding X
                rect.Y = 8;         //Padding Y

                btnSelectAll = new System.Windows.Forms.Button();
                try
                {
                    // The button image follows GRID_SELECT_ALL_CHECKED: false shows checkall.png
                    // at 25x20, and true shows uncheckall.png at 22x20. An image file that cannot
                    // be loaded throws inside this inner try. The error is logged and the check
                    // box setup below still runs, but the button's Location is not set.
                    if (!GRID_SELECT_ALL_CHECKED)
                    {
                        btnSelectAll.Size = new Size(25, 20);
                        btnSelectAll.Image = Image.FromFile(AppendBS(Application.StartupPath) + AppendBS("images") + "checkall.png");
                    }
                    else
                    {
                        btnSelectAll.Size = new Size(22, 20);
                        btnSelectAll.Image = Image.FromFile(AppendBS(Application.StartupPath) + AppendBS("images") + "uncheckall.png");
                    }
                    btnSelectAll.Location = rect.Location;
                }
                catch (Exception ex)
                {
                    Manager.WriteLog("Excp(Add_Header_CheckBox-1) - " + ex.Message.ToString(), 0);
                }

                // The name cbSelect is what checkboxHeader_CheckedChanged and Grid_CheckAll look
                // up with Controls.Find, so it must stay in step with those lookups.
                checkboxHeader.Name = "cbSelect";
                checkboxHeader.Size = new Size(22, 20);
                checkboxHeader.Location = new Point(50, 10);
                checkboxHeader.BackColor = colors.FORE_COLOR_RGB;
                // checkboxHeader is reused across calls while the button is not. Removing the
                // handler before adding it keeps a single subscription however often this method
                // runs.
                checkboxHeader.CheckedChanged -= new EventHandler(checkboxHeader_CheckedChanged);
                checkboxHeader.CheckedChanged += new EventHandler(checkboxHeader_CheckedChanged);
                btnSelectAll.Click += new EventHandler(btnSelectAll_Click);

                // The Controls.Add calls are queued to the form's message loop with BeginInvoke,
                // so they run after this method returns. The Visible assignments below therefore
                // execute before the controls are in the grid.
                BeginInvoke((Action)(() => sgFiles.Controls.Add(btnSelectAll)));
                BeginInvoke((Action)(() => sgFiles.Controls.Add(checkboxHeader)));

                btnSelectAll.Visible = true;
                checkboxHeader.Visible = true;
            }
            catch (Exception ex0)
            {
                Manager.WriteLog("Excp(Add_Header_CheckBox-2) - " + ex0.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Applies the header check box state to the grid rows and their dtFiles records, then
        /// starts marking and recounting. Work happens only while Manager.Grid_RowClick is false
        /// and the grid has rows. Above 1000 rows the per-row pass, marking and recount are all
        /// skipped, and only the enable and reset steps at the end run.
        /// </summary>
        private void checkboxHeader_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                Manager.WriteLog("Calling checkboxHeader_CheckedChanged()...");
                // GridEventsInProgress is raised before the guards below. It is lowered near the
                // end of the rows branch.
                Manager.GridEventsInProgress = true;
                if (Manager.Grid_RowClick == false)
                {
                    if (sgFiles.RowCount > 0)
                    {
                        // bOTHER_EVENT_IN_PROGRESS and the disabled navigation controls cover the
                        // whole update. Both are restored after the row pass.
                        bOTHER_EVENT_IN_PROGRESS = true;
                        Grid_Navigation_Controls_Enable(false);

                        // Status "Grid Header Events" is what get_Marked_Count_Grid checks to run
                        // its header-specific completion steps.
                        Manager.Status = "Grid Header Events";
                        Manager.SubStatus = "GH-Start";

                        // bLoadCustom selects localised text through getcultureText, with the
                        // English text passed as its fallback argument.
                        if (bLoadCustom)
                            AddStatus(getcultureText(langfile, "GarleVik", "statusMSG32", "Updating Please wait") + "...");
                        else
                            AddStatus("Updating Please wait...");

                        // DoEvents lets the status text paint before the row loop occupies the UI
                        // thread.
                        Application.DoEvents();
                        sgFiles.ClearSelection();
                        if (sgFiles.RowCount <= 1000)
                        {
                            String sCatIDs = "";
                            String sBBCatIDs = "";
                            String sHypCatIDs = "";

                            try
                            {
                                // Each level of try around the row work logs its error and moves
                                // on, so one bad row is skipped without stopping the loop.
                                foreach (DataGridViewRow row in sgFiles.Rows)
                                {
                                    try
                                    {
                                        // Column 0 is the row's check box. It takes the header's
                                        // state before the record lookup, so it is updated even
                                        // when no dtFiles record is found.
                                        DataGridViewCheckBoxCell chkRow = (row.Cells[0] as DataGridViewCheckBoxCell);
                                        chkRow.Value = checkboxHeader.Checked;

                                        try
                                        {
                                            DataGridViewTextBoxCell catid_value = (row.Cells[1] as DataGridViewTextBoxCell);
                                            DataGridViewTextBoxCell bBlock = (row.Cells[6] as DataGridViewTextBoxCell);

                                            DataRow dr = null;

                                            try
                                            {
                                                DataGridViewTextBoxCell stamp_value = (row.Cells[4] as DataGridViewTextBoxCell);

                                                // The grid row is matched to its dtFiles record by
                                                // CatID together with DateStamp. Access stores CatID
                                                // as int and other databases as long, so Field<T>
                                                // must use the matching type or it throws.
                                                // SingleOrDefault returns null when nothing matches
                                                // and throws when more than one matches. Both cases
                                                // leave dr null, and the row still goes into the
                                                // plain or RSplit ID lists below.
                                                DateTime sDtStamp = Convert.ToDateTime(stamp_value.Value);
                                                long lngCatID = Convert.ToInt32(catid_value.Value);

                                                if (DBConn.DB_Type == (int)DB_TYPE.Access)
                                                    dr = dtFiles.AsEnumerable().Where(r => r.Field<int>("CatID") == lngCatID).Where(r => r.Field<DateTime>("DateStamp") == sDtStamp).SingleOrDefault();
                                                else
                                                    dr = dtFiles.AsEnumerable().Where(r => r.Field<long>("CatID") == lngCatID).Where(r => r.Field<DateTime>("DateStamp") == sDtStamp).SingleOrDefault();
                                            }
                                            catch (Exception ex1)
                                            {
                                                Manager.WriteLog("Excp(checkboxHeader_CheckedChanged) - Invalid cast" + ex1.Message.ToString());
                                            }

                                            // Column 6 holds the block type. When it is empty, the
                                            // Source value in column 7 decides the list instead.
                                            if (string.IsNullOrEmpty(bBlock.Value.ToString()))
                                            {
                                                bBlock = (row.Cells[7] as DataGridViewTextBoxCell);     //Source
                                            }

                                            // Hyperv rows contribute dr[11] from the matched
                                            // record rather than the grid CatID, and they are
                                            // skipped when no record matched. This list is joined
                                            // with a comma and a space, while the other two lists
                                            // use a bare comma.
                                            if (bBlock.Value.ToString() == "Hyperv")
                                            {
                                                if (dr != null)
                                                {
                                                    if (string.IsNullOrEmpty(sHypCatIDs))
                                                        sHypCatIDs = dr[11].ToString();
                                                    else
                                                        sHypCatIDs = sHypCatIDs + ", " + dr[11].ToString();
                                                }
                                            }
                                            else if (bBlock.Value.ToString() == "RSplit")
                                            {
                                                // Example: RSplit rows with CatIDs 12 and 15 give
                                                // sBBCatIDs "12,15". Every other row that is not
                                                // Hyperv goes into sCatIDs the same way.
                                                if (string.IsNullOrEmpty(sBBCatIDs))
                                                    sBBCatIDs = sBBCatIDs + catid_value.Value;
                                                else
                                                    sBBCatIDs = sBBCatIDs + "," + catid_value.Value;
                                            }
                                            else
                                            {
                                                if (string.IsNullOrEmpty(sCatIDs))
                                                    sCatIDs = sCatIDs + catid_value.Value;
                                                else
                                                    sCatIDs = sCatIDs + "," + catid_value.Value;
                                            }

                                            try
                                            {
                                                // Column 0 of the matched record takes the same
                                                // state as the grid check box, so the record follows
                                                // the grid.
                                                if (dr != null)
                                                {
                                                    dr[0] = checkboxHeader.Checked;
                                                }
                                                else
                                                    Manager.WriteLog("dr value is null");
                                            }
                                            catch (Exception ex3)
                                            {
                                                Manager.WriteLog("Excp(checkboxHeader_CheckedChanged) - " + ex3.Message.ToString());
                                            }
                                        }
                                        catch (Exception ex4)
                                        {
                                            Manager.WriteLog("Excp(checkboxHeader_CheckedChanged) - " + ex4.Message.ToString());
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Manager.WriteLog("Excp(checkboxHeader_CheckedChanged) - " + ex.Message.ToString());
                                    }
                                }
                            }
                            catch (Exception ex2)
                            {
                                Manager.WriteLog("Excp(checkboxHeader_CheckedChanged) - " + ex2.Message.ToString());
                            }

                            // Grid_RowClick is set true once the pass is done. This handler and
                            // Grid_CheckAll do nothing while it stays true. get_Marked_Count_Grid
                            // sets it back to false when GridEventsInProgress is raised and
                            // SubStatus is GE-getCount.
                            Manager.Grid_RowClick = true;

                            // bStatus is read from the control found by the name cbSelect. This
                            // relies on Add_Header_CheckBox having named the check box so and
                            // added it to the grid. If Find returns no match, the indexing throws
                            // and the outer catch logs it.
                            Boolean bStatus = ((System.Windows.Forms.CheckBox)sgFiles.Controls.Find("cbSelect", true)[0]).Checked;
                            // GHEvents_MarkFiles runs only when the plain or RSplit list has IDs,
                            // so a selection made only of Hyperv rows does not start it. It runs
                            // on a new thread held in thMain, or inline when
                            // Manager.RUN_Via_SourceCode is set.
                            if (!string.IsNullOrEmpty(sCatIDs) || !string.IsNullOrEmpty(sBBCatIDs))
                            {
                                Manager.WriteLog("SG-HeaderCheck Count : " + lstCatIDs_In_Grid.Count);
                                if (!Manager.RUN_Via_SourceCode)
                                {
                                    thMain = new Thread(() => GHEvents_MarkFiles(bStatus.ToString(), sCatIDs, sBBCatIDs, sHypCatIDs));
                                    thMain.Start();
                                }
                                else
                                    GHEvents_MarkFiles(bStatus.ToString(), sCatIDs, sBBCatIDs, sHypCatIDs);
                            }
                            if (Manager.Status == "Grid Header Events")
                                Manager.SubStatus = "GH-GetFilesCount";

                            Manager.SubStatus = "GH-Start";

                            // The recount reads the state already written to dtFiles above, so it
                            // does not depend on GHEvents_MarkFiles having finished. It follows
                            // the same thread-or-inline rule, and afterwards thMain refers to this
                            // thread.
                            if (!Manager.RUN_Via_SourceCode)
                            {
                                thMain = new Thread(() => get_Marked_Count_Grid());
                                thMain.Start();
                            }
                            else
                                get_Marked_Count_Grid();
                            Application.DoEvents();
                        }
                        Application.DoEvents();

                        // These reset steps run for any grid with rows, including the case of more
                        // than 1000 rows that skipped the row pass.
                        Grid_Navigation_Controls_Enable(true);
                        bOTHER_EVENT_IN_PROGRESS = false;

                        Manager.GridEventsInProgress = false;
                        sgFiles.EndEdit();
                    }
                }
            }
            catch (Exception ex5)
            {
                Manager.WriteLog("Excp(checkboxHeader_CheckedChanged) - " + ex5.Message.ToString());
            }
        }

        /// <summary>
        /// Asks for confirmation, then checks or unchecks all records. GRID_SELECT_ALL_CHECKED is
        /// flipped before the prompt is answered. When it is true, the prompt offers Check All and
        /// the flag becomes false; a Yes then calls Grid_CheckAll and BindGrid(false). When it is
        /// false, the prompt offers UnCheck All and the flag becomes true; a Yes calls
        /// Grid_UncheckAll and BindGrid(true). A No leaves the flag flipped.
        /// </summary>
        private void btnSelectAll_Click(object sender, EventArgs e)
        {
            try
            {
                String sMsg = "";

                if (GRID_SELECT_ALL_CHECKED)
                {
                    sMsg = "Are you sure, do you want to Check All the records ?";
                    GRID_SELECT_ALL_CHECKED = false;
                }
                else
                {
                    sMsg = "Are you sure, do you want to UnCheck All the records ?";
                    GRID_SELECT_ALL_CHECKED = true;
                }

                DialogResult result = MessageBox.Show(sMsg, RKey.PRODUCT_NAME, MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                if (result == DialogResult.Yes)
                {
                    // The grid, tree and navigation controls stay disabled, and
                    // GridEventsInProgress stays raised, for the whole mark and rebind. This keeps
                    // user input away from those controls in the meantime.
                    sgFiles.Enabled = false;
                    tvwSelection.Enabled = false;
                    Grid_Navigation_Controls_Enable(false);

                    Manager.GridEventsInProgress = true;
                    if (GRID_SELECT_ALL_CHECKED)
                        Grid_UncheckAll();
                    else
                        Grid_CheckAll();
                    // BindGrid receives the flag's new value after the check or uncheck has
                    // updated the records.
                    BindGrid(GRID_SELECT_ALL_CHECKED);
                    try
                    {
                        Manager.GridEventsInProgress = false;
                        sgFiles.Enabled = true;
                        tvwSelection.Enabled = true;
                        Grid_Navigation_Controls_Enable(true);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(btnSelectAll_Click) - " + ex.Message.ToString());
            }
        }

        #endregion

        #region ------------ Select All & DeSelect All Files ------------

        /// <summary>
        /// Sets column 0 of every matched dtFiles record to true and passes the collected IDs to
        /// GHEvents_MarkFiles. It follows checkboxHeader_CheckedChanged step for step, with three
        /// differences. There is no 1000-row limit, and the record's column 0 is set to true
        /// instead of the header's state. It also neither starts get_Marked_Count_Grid nor lowers
        /// GridEventsInProgress; btnSelectAll_Click lowers that flag around its call.
        /// </summary>
        private void Grid_CheckAll()
        {
            try
            {
                Manager.WriteLog("Calling Grid_CheckAll()...");
                // This is the same gate as the header handler: nothing happens while Grid_RowClick
                // is true or the grid is empty.
                if (Manager.Grid_RowClick == false)
                {
                    if (sgFiles.RowCount > 0)
                    {
                        bOTHER_EVENT_IN_PROGRESS = true;
                        Grid_Navigation_Controls_Enable(false);

                        Manager.Status = "Grid Header Events";
                        Manager.SubStatus = "GH-Start";

                        if (bLoadCustom)
                            AddStatus(getcultureText(langfile, "GarleVik", "statusMSG32", "Updating Please wait") + "...");
                        else
                            AddStatus("Updating Please wait...");

                        Application.DoEvents();
                        sgFiles.ClearSelection();
                        // This repeats the row-count test just made, so the block runs for any
                        // non-empty grid.
                        if (sgFiles.RowCount > 0)
                        {
                            String sCatIDs = "";
                            String sBBCatIDs = "";
                            String sHypCatIDs = "";

                            try
                            {
                                foreach (DataGridViewRow row in sgFiles.Rows)
                                {
                                    try
                                    {
                                        DataGridViewCheckBoxCell chkRow = (row.Cells[0] as DataGridViewCheckBoxCell);
                                        // The grid check box takes the header check box's current
                                        // state here, while the record below is always set to
                                        // true.
                                        chkRow.Value = checkboxHeader.Checked;

                                        try
                                        {
                                            DataGridViewTextBoxCell catid_value = (row.Cells[1] as DataGridViewTextBoxCell);
                                            DataGridViewTextBoxCell bBlock = (row.Cells[6] as DataGridViewTextBoxCell);
                                            DataRow dr = null;
                                            try
                                            {
                                                DataGridViewTextBoxCell stamp_value = (row.Cells[4] as DataGridViewTextBoxCell);

                                                // The record is looked up by CatID and DateStamp
                                                // with the database-specific CatID type, as in the
                                                // header handler. A failed or ambiguous lookup
                                                // leaves dr null.
                                                DateTime sDtStamp = Convert.ToDateTime(stamp_value.Value);
                                                long lngCatID = Convert.ToInt32(catid_value.Value);
                                                if (DBConn.DB_Type == (int)DB_TYPE.Access)
                                                    dr = dtFiles.AsEnumerable().Where(r => r.Field<int>("CatID") == lngCatID).Where(r => r.Field<DateTime>("DateStamp") == sDtStamp).SingleOrDefault();
                                                else
                                                    dr = dtFiles.AsEnumerable().Where(r => r.Field<long>("CatID") == lngCatID).Where(r => r.Field<DateTime>("DateStamp") == sDtStamp).SingleOrDefault();
                                            }
                                            catch (Exception ex1)
                                            {
                                                Manager.WriteLog("Excp(Grid_CheckAll) - " + ex1.Message.ToString());
                                            }

                                            // The block type from column 6, or else the Source
                                            // from column 7, chooses one of the three ID lists
                                            // exactly as in the header handler.
                                            if (string.IsNullOrEmpty(bBlock.Value.ToString()))
                                            {
                                                bBlock = (row.Cells[7] as DataGridViewTextBoxCell);     //Source
                                            }

                                            if (bBlock.Value.ToString() == "Hyperv")
                                            {
                                                if (dr != null)
                                                {
                                                    if (string.IsNullOrEmpty(sHypCatIDs))
                                                        sHypCatIDs = dr[11].ToString();
                                                    else
                                                        sHypCatIDs = sHypCatIDs + ", " + dr[11].ToString();
                                                }
                                            }
                                            else if (bBlock.Value.ToString() == "RSplit")
                                            {
                                                if (string.IsNullOrEmpty(sBBCatIDs))
                                                    sBBCatIDs = sBBCatIDs + catid_value.Value;
                                                else
                                                    sBBCatIDs = sBBCatIDs + "," + catid_value.Value;
                                            }
                                            else
                                            {
                                                if (string.IsNullOrEmpty(sCatIDs))
                                                    sCatIDs = sCatIDs + catid_value.Value;
                                                else
                                                    sCatIDs = sCatIDs + "," + catid_value.Value;
                                            }

                                            try
                                            {
                                                if (dr != null)
                                                {
                                                    // Column 0 of the matched record is forced to true
                                                    // whatever the header state.
                                                    dr[0] = true;
                                                }
                                                else
                                                    Manager.WriteLog("dr value is null");
                                            }
                                            catch (Exception ex3)
                                            {
                                                Manager.WriteLog("Excp(Grid_CheckAll) - " + ex3.Message.ToString());
                                            }
                                        }
                                        catch (Exception ex4)
                                        {
                                            Manager.WriteLog("Excp(Grid_CheckAll) - " + ex4.Message.ToString());
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Manager.WriteLog("Excp(Grid_CheckAll) - " + ex.Message.ToString());
                                    }
                                }
                            }
                            catch (Exception ex2)
                            {
                                Manager.WriteLog("Excp(Grid_CheckAll) - " + ex2.Message.ToString());
                            }

                            // Grid_RowClick is left true, so a further call returns at the gate
                            // above until get_Marked_Count_Grid clears it.
                            Manager.Grid_RowClick = true;

                            // The lookup needs cbSelect to be among the grid's controls. When Find
                            // returns no match, the indexing throws and the outer catch logs it,
                            // skipping the reset steps at the end.
                            Boolean bStatus = ((System.Windows.Forms.CheckBox)sgFiles.Controls.Find("cbSelect", true)[0]).Checked;
                            if (!string.IsNullOrEmpty(sCatIDs) || !string.IsNullOrEmpty(sBBCatIDs))
                            {
                                // The value passed to GHEvents_MarkFiles is always true, matching
                                // the records set to selected above.
                                bStatus = true;

                                Manager.WriteLog("SG-HeaderCheck Count : " + lstCatIDs_In_Grid.Count);
                                if (!Manager.RUN_Via_SourceCode)
                                {
                                    thMain = new Thread(() => GHEvents_MarkFiles(bStatus.ToString(), sCatIDs, sBBCatIDs, sHypCatIDs));
                                    thMain.Start();
                                }
                                else
                                    GHEvents_MarkFiles(bStatus.ToString(), sCatIDs, sBBCatIDs, sHypCatIDs);
                            }
                            if (Manager.Status == "Grid Header Events")
                                Manager.SubStatus = "GH-GetFilesCount";

                            Manager.SubStatus = "GH-Start";
                            Application.DoEvents();
                        }
                        Application.DoEvents();

                        Grid_Navigation_Controls_Enable(true);
                        bOTHER_EVENT_IN_PROGRESS = false;
                        sgFiles.EndEdit();
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Grid_CheckAll) - " + ex.Message.ToString());
            }
        }

        /// <summary>
        /// Recomputes the selected file count and byte total from dtFiles and pushes them to the
        /// labels, the Restore button and the set-name status. It can run on a worker thread
        /// started by the header handler, so every label and button change goes through
        /// BeginInvoke. The finally block runs whatever the summing did, and it also completes the
        /// Status/SubStatus exchange with the callers.
        /// </summary>
        public void get_Marked_Count_Grid()
        {
            DataTable dtSelected = new DataTable();

            try
            {
                AddStatus("");

                Manager.WriteLog("Calling => get_Marked_Count_Grid()...");

                // The labels are zeroed first. The real values are queued from the finally block
                // once the sums are done.
                BeginInvoke((Action)(() =>
                {
                    lblFilesSelected.Text = "0";
                    lblBytesSelected.Text = "0";
                }));

                // A null or empty dtFiles gives zero for both counters.
                if (dtFiles != null)
                {
                    if (dtFiles.Rows.Count > 0)
                    {
                        if (DBConn.DB_Type == (int)DB_TYPE.Access)
                        {
                            // Only records whose Select column is true are summed. Example: two
                            // selected records with TotalFiles 3 and 4 and OrigSize 1024 and 2048
                            // give Files_Selected 7 and Bytes_Selected 3072. OrigSize is read as
                            // Double for Access and Int64 otherwise. A column of another type, or
                            // a null in any column read, throws to the outer catch, which leaves
                            // the counters at their previous values for the finally block to show.
                            String sFilesTotal = dtFiles.AsEnumerable().Where(x => x.Field<Boolean>("Select") == true).Sum(x => x.Field<Int32>("TotalFiles")).ToString();
                            String sSizeTotal = dtFiles.AsEnumerable().Where(x => x.Field<Boolean>("Select") == true).Sum(x => x.Field<Double>("OrigSize")).ToString();

                            // Each counter is reset just before its conversion, so a failed
                            // conversion leaves it at 0 rather than at an older value.
                            Counters.Files_Selected = 0;
                            try { if (!string.IsNullOrEmpty(sFilesTotal)) Counters.Files_Selected = Convert.ToInt32(sFilesTotal); }
                            catch (Exception ex1) { Manager.WriteLog("Excp- " + ex1.Message.ToString(), 0); }

                            Counters.Bytes_Selected = 0;
                            try { if (!string.IsNullOrEmpty(sFilesTotal)) Counters.Bytes_Selected = Convert.ToDouble(sSizeTotal); }
                            catch (Exception ex1) { Manager.WriteLog("Excp- " + ex1.Message.ToString(), 0); }
                        }
                        else
                        {
                            String sFilesTotal = dtFiles.AsEnumerable().Where(x => x.Field<Boolean>("Select") == true).Sum(x => x.Field<Int32>("TotalFiles")).ToString();
                            String sSizeTotal = dtFiles.AsEnumerable().Where(x => x.Field<Boolean>("Select") == true).Sum(x => x.Field<Int64>("OrigSize")).ToString();

                            Counters.Files_Selected = 0;
                            try { if (!string.IsNullOrEmpty(sFilesTotal)) Counters.Files_Selected = Convert.ToInt32(sFilesTotal); }
                            catch (Exception ex1) { Manager.WriteLog("Excp- " + ex1.Message.ToString(), 4); }

                            Counters.Bytes_Selected = 0;
                            try { if (!string.IsNullOrEmpty(sFilesTotal)) Counters.Bytes_Selected = Convert.ToDouble(sSizeTotal); }
                            catch (Exception ex1) { Manager.WriteLog("Excp- " + ex1.Message.ToString(), 4); }
                        }
                        Manager.WriteLog("Files - (" + Counters.Files_Selected + ", " + Manager.FileSize(Counters.Bytes_Selected) + ")");
                    }
                    else
                    {
                        Counters.Files_Selected = 0;
                        Counters.Bytes_Selected = 0;
                    }
                }
                else
                {
                    Counters.Files_Selected = 0;
                    Counters.Bytes_Selected = 0;
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(get_Marked_Count_Grid) - " + ex.Message.ToString(), 0);
            }
            finally
            {
                BeginInvoke((Action)(() =>
                {
                    lblFilesSelected.Text = Counters.Files_Selected.ToString();
                    lblBytesSelected.Text = Manager.FileSize(Counters.Bytes_Selected);

                    lblFiles.Visible = true;
                    lblSize.Visible = true;
                    lblSelected.Visible = true;

                    lblFilesSelected.Visible = true;
                    lblBytesSelected.Visible = true;
                }));

                // The current Manager.SetNameID is copied to Filters.Backup_SetNameID on every
                // recount.
                Filters.Backup_SetNameID = Manager.SetNameID;

                // With any selected files, the current set is given status 1 and Restore is
                // enabled. With none, status 0 with set 0 is recorded, any error from that call is
                // ignored, and Restore is disabled.
                if (Counters.Files_Selected > 0)
                {
                    Update_SetNames_Status(1, Manager.SetNameID);
                    BeginInvoke((Action)(() => btnRestore.Enabled = true));
                }
                else
                {
                    BeginInvoke((Action)(() => btnRestore.Enabled = false));

                    try
                    {
                        Update_SetNames_Status(0, 0);
                    }
                    catch
                    { }
                }

                // The status message is built from localised text with English fallbacks and is
                // shown only when files are selected. With none selected, the empty status set at
                // the start remains.
                sMsg1 = getcultureText(langfile, "GarleVik", "statusMSG34", "Selected") + " - ";
                sMsg2 = getcultureText(langfile, "GarleVik", "statusMSG35", "file(s).");

                if (Counters.Files_Selected > 0)
                    AddStatus(sMsg1 + Counters.Files_Selected + " " + sMsg2);

                #region ----
                Manager.WriteLog("MCG: bBindingGrid - " + bBindingGrid.ToString());

                Manager.WriteLog("MCG: Status - " + Manager.Status + "; " + Manager.SubStatus);
                // Status BIND-GRID marks a recount that follows a grid bind, and that bind is
                // completed here. For Grid Header Events with nothing selected, every tree node is
                // unchecked on the UI thread, with bOTHER_EVENT_IN_PROGRESS and
                // bUpdating_ChildNodes set around the call. Bind completion is reported here only
                // when bBindingGrid is false.
                if (Manager.Status == "BIND-GRID")
                {
                    Manager.SubStatus = "BindGrid Complete";
                }
                else if (Manager.Status == "Grid Header Events")
                {
                    if (Counters.Files_Selected == 0)
                    {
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

                // When this recount belongs to a grid event waiting in GE-getCount, the row-click
                // gate is released and SubStatus moves to GE-End, which ends that event's
                // exchange.
                if (Manager.GridEventsInProgress && Manager.SubStatus == "GE-getCount")
                {
                    Manager.Grid_RowClick = false;
                    sgFiles.EndEdit();
                    Manager.SubStatus = "GE-End";
                }

                // The Restore button's visibility follows the same count as its enabled state
                // above.
                BeginInvoke((Action)(() =>
                {
                    if (Counters.Files_Selected > 0)
                        btnRestore.Visible = true;
                    else
                        btnRestore.Visible = false;
                }));
                #endregion
            }
        }

        #endregion
    }
}
