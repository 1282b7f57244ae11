using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace GarleVik
{
    /// <summary>
    /// RestoreUI class which inherits Form
    /// </summary>
    public partial class RestoreUI : Form
    {
        #region Variable Initialization

        private ComboBox cmbBackupLocation;
        private Label txtHaveDiskLocation;
        private TextBox txtSearchFile;
        internal Button btnPrevBatch;
        internal Button btnNextBatch;
        private BindingNavigator bindingNavigator1;
        private ToolStripButton bindingNavigatorMovePreviousItem;
        private ToolStripButton bindingNavigatorMoveNextItem;
        private SuperGrid sgFiles;
        private FolderBrowserDialog fldrChangeLocation;
        private ToolTip toolTipLocation;
        internal Button btnGridSearch;
        internal Button btnGridClear;
        private DataTable dtFiles;
        private CheckBox checkboxHeader;
        private IContainer components;
        private static int newSortColumn;
        private static int newColumnDirection;
        /// <summary>
        /// MinCatID as 0
        /// </summary>
        private static long lngMinCatID = 0;
        /// <summary>
        /// Grid Batch_Counter as 0
        /// </summary>
        private static int iGridBatch_Counter = 0;
        /// <summary>
        /// Custom Grid Counter as 0
        /// </summary>
        private static int iCustom_GridCounter = 0;
        /// <summary>
        /// Boolean PrevClick as False
        /// </summary>
        private static bool bPrevClick = false;
        /// <summary>
        /// Boolean NextClick as False
        /// </summary>
        private static bool bNextClick = false;
        /// <summary>
        /// Boolean BindingGrid as False
        /// </summary>
        private static bool bBindingGrid = false;
        #endregion Variable Initialization

        #region Subroutines
        
        /// <summary>
        /// Event for Grid Clear
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnGridClear_Click(object sender, EventArgs e)
        {
            try
            {
                sgFiles.DataSource = null;
                sgFiles.Rows.Clear();
                sgFiles.Clear_BindingList();
                DateTime start_time = DateTime.Now;
                if (sgFiles.Rows.Count > 0)
                {
                    sgFiles.DataSource = null;
                    sgFiles.Rows.Clear();
                    sgFiles.Clear_BindingList();
                    sgFiles.Refresh();
                    Application.DoEvents();
                }
                try
                {
                }
                catch { }

                sgFiles.AutoGenerateColumns = false;
                
                Application.DoEvents();

                sgFiles.PageSize = Manager.Grid_PageSize;

                try
                {
                    sgFiles.Columns[1].Visible = false;
                    sgFiles.Columns[6].Visible = false;
                    sgFiles.Columns[7].Visible = false;
                    sgFiles.Columns[8].Visible = false;
                    sgFiles.Columns[0].Visible = true;
                    sgFiles.Columns[2].Visible = true;
                    sgFiles.Columns[3].Visible = true;
                    sgFiles.Columns[4].Visible = true;
                    sgFiles.Columns[5].Visible = true;
                    sgFiles.Columns[2].ReadOnly = true;
                    sgFiles.Columns[3].ReadOnly = true;
                    sgFiles.Columns[4].ReadOnly = true;
                    sgFiles.Columns[5].ReadOnly = true;
                    
                    sgFiles.Columns[0].Width = 40;
                    sgFiles.Columns[2].Width = 340;
                    sgFiles.Columns[3].Width = 90;
                    sgFiles.Columns[4].Width = 125;

                    sgFiles.Columns[0].Width = 80;
                    sgFiles.Columns[2].Width = 320;
                    sgFiles.Columns[3].Width = 90;
                    sgFiles.Columns[4].Width = 125;

                    sgFiles.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                    sgFiles.Columns[0].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                    sgFiles.Columns[0].DefaultCellStyle.Padding = new Padding(10, 0, 0, 0);
                    sgFiles.Columns[3].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                    sgFiles.Columns[3].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                    sgFiles.Columns[4].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                    sgFiles.Columns[4].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                    sgFiles.Columns[5].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleLeft;
                }
                catch
                {
                }

                DataTable dt1 = new DataTable();
                dtFiles.DefaultView.Sort = "[Filename] ASC";
                dt1 = dtFiles.DefaultView.ToTable();
                dtFiles = dt1;
                dt1 = null;

                if (sgFiles != null)
                {
                    if (sgFiles.Rows.Count > 0)
                    {
                        sgFiles.DataSource = null;
                        sgFiles.Rows.Clear();
                    }
                }

                if (sgFiles.InvokeRequired)
                {
                    sgFiles.Invoke(new MethodInvoker(delegate ()
                    {
                        sgFiles.SetPagedDataSource(dtFiles, bindingNavigator1);
                    }));
                    sgFiles.ClearSelection();
                    checkboxHeader.CheckedChanged += new EventHandler(checkboxHeader_CheckedChanged);
                }
                else
                {
                    sgFiles.SetPagedDataSource(dtFiles, bindingNavigator1);
                    sgFiles.ClearSelection();
                    checkboxHeader.CheckedChanged += new EventHandler(checkboxHeader_CheckedChanged);
                }

                Grid_Navigation_Controls_Enable(true);
                Manager.WriteLog("BG 8.5", 4);

                try
                {
                    if (dtFiles.Rows.Count != Counters.Files_Selected)
                    {
                        BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                Manager.Grid_RowClick = true;
                                checkboxHeader.Checked = false;
                                iCustom_GridCounter = dtFiles.Rows.Count / Manager.Grid_PageSize;

                                bindingNavigatorMoveNextItem.Click += bindingNavigatorMoveNextItem_Click;
                                bindingNavigatorMovePreviousItem.Click += bindingNavigatorMovePreviousItem_Click;

                                bindingNavigatorMoveNextItem_Click(this.bindingNavigator1, EventArgs.Empty);
                                bindingNavigatorMovePreviousItem_Click(this.bindingNavigator1, EventArgs.Empty);
                            }
                            catch (Exception Ex)
                            { Manager.WriteLog("Excp(BindGrid_NEW(2)) - " + Ex.Message.ToString()); }
                        }));
                    }
                }
                catch { }
                Manager.WriteLog("BG 11 - " + dtFiles.Rows.Count, 4);
                
                if (Manager.Status == "GE-NextBatch")
                {
                    Manager.WriteLog("BG-Batch-1", 4);
                    if (dtFiles.Rows.Count != Counters.Files_Selected)
                    {
                        BeginInvoke(new Action(() =>
                        {
                            Manager.WriteLog("BG-Batch-2", 4);
                            if (dtFiles.Rows.Count < Manager.Grid_BatchSize)
                            {
                                btnNextBatch.Visible = false;
                                btnPrevBatch.Visible = true;
                            }
                            else
                                btnNextBatch.Visible = true;

                            Manager.WriteLog("BG-Batch-3(Min) - " + lngMinCatID, 4);
                            if (btnPrevBatch.Visible == true && lngMinCatID < Manager.Grid_BatchSize)
                                btnPrevBatch.Visible = false;

                            Manager.WriteLog("BG-Batch-4 - " + iGridBatch_Counter, 4);
                            if (iGridBatch_Counter > 0)
                                btnPrevBatch.Visible = true;
                            else if (iGridBatch_Counter == 0)
                                btnPrevBatch.Visible = false;

                        }));
                    }
                }
                else
                {

                    try
                    {
                        Manager.WriteLog("BG-Batch-1", 4);
                        if (dtFiles.Rows.Count != Counters.Files_Selected)
                        {

                            BeginInvoke(new Action(() =>
                            {
                                Manager.WriteLog("BG-Batch-2", 4);
                                if (dtFiles.Rows.Count < Manager.Grid_BatchSize)
                                {
                                    btnNextBatch.Visible = false;
                                    btnPrevBatch.Visible = true;
                                }
                                else
                                    btnNextBatch.Visible = true;

                                Manager.WriteLog("BG-Batch-3(Min) - " + lngMinCatID, 4);
                                if (btnPrevBatch.Visible == true && lngMinCatID < Manager.Grid_BatchSize)
                                    btnPrevBatch.Visible = false;

                                Manager.WriteLog("BG-Batch-4 - " + iGridBatch_Counter, 4);
                                if (iGridBatch_Counter > 0)
                                    btnPrevBatch.Visible = true;
                                else if (iGridBatch_Counter == 0)
                                    btnPrevBatch.Visible = false;
                            }));
                        }
                    }
                    catch { }

                    if (Manager.ForceRestart == false)
                    {
                    }
                    else if (Manager.ForceRestart == true)
                    {
                        sgFiles.Enabled = true;

                        Manager.SubStatus = "Start ForceResume";
                    }
                }

                Manager.WriteLog("BG 12", 4);
                BeginInvoke(new Action(() =>
                {
                    if (btnNextBatch.Visible == true)
                    {
                        bindingNavigator1.Location = new Point(443, 456);
                        if (btnPrevBatch.Visible == true)
                            btnPrevBatch.Location = new Point(362, 457);
                    }
                    else
                    {
                        bindingNavigator1.Location = new Point(524, 456);
                        if (btnPrevBatch.Visible == true)
                            btnPrevBatch.Location = new Point(442, 457);
                    }

                    if (bPrevClick || bNextClick)
                    {
                        System.Threading.Thread.Sleep(1000);
                        if (this.btnNextBatch.Visible)
                            btnNextBatch.Enabled = true;
                        if (this.btnPrevBatch.Visible)
                            btnPrevBatch.Enabled = true;

                        Manager.SubStatus = "NB-End";
                    }
                }));

                try
                {
                    BeginInvoke(new Action(() =>
                    {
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
                catch { }

                if (Manager.Status == "GRID-FILTER")
                    Manager.SubStatus = "BindGrid Complete";

                if (Manager.Status == "GE-NextBatch")
                    Manager.SubStatus = "NB-End";

                if (Manager.Status == "BIND-GRID")
                {
                    if (!bBindingGrid)
                        Manager.SubStatus = "BindGrid Complete";

                    BeginInvoke(new Action(() =>
                    {
                    }));
                }
                if (Manager.Status == "Grid Header Events")
                {
                    if (!bBindingGrid)
                        Manager.SubStatus = "BindGrid Complete";
                }
            }
            catch (Exception Ex)
            { Manager.WriteLog("Excp(btnGridClear_Click) - " + Ex.Message.ToString()); }
            finally
            {
                txtSearchFile.Text = "";
                btnGridSearch.Enabled = false;
                btnGridClear.Enabled = false;
                Manager.Grid_RowClick = false;
                sgFiles.Focus();
            }
        }

        /// <summary>
        /// OnMouseEnter Event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnGridClear_MouseEnter(object sender, EventArgs e)
        {
            btnGridClear.BackColor = colors.BACK_COLOR_RGB;
            btnGridClear.Font = colors.FONT_LABEL;
            btnGridClear.ForeColor = colors.FORE_COLOR_WHITE;
        }

        /// <summary>
        /// OnMouseLeave Event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnGridClear_MouseLeave(object sender, EventArgs e)
        {
            btnGridClear.BackColor = colors.BACK_COLOR_WHITE;
            btnGridClear.ForeColor = colors.FORE_COLOR_RGB;
            btnGridClear.Font = colors.FONT_LABEL;
        }

        /// <summary>
        /// OnColumnHeaderMouseClick Event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void sgFiles_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            try
            {
                int iColIndex = 0;

                try
                {
                    if (sgFiles.Columns[e.ColumnIndex].SortMode != DataGridViewColumnSortMode.NotSortable)
                    {
                        if (e.ColumnIndex == newSortColumn)
                        {
                            if (newColumnDirection == 0)
                                newColumnDirection = 1;
                            else
                                newColumnDirection = 0;
                        }
                        newSortColumn = e.ColumnIndex;
                        iColIndex = e.ColumnIndex;
                        if (iColIndex == 3)
                            iColIndex = 8;

                        switch (newColumnDirection)
                        {
                            case 0:
                                sgFiles.Sort(sgFiles.Columns[iColIndex], ListSortDirection.Ascending);
                                sgFiles.Columns[newSortColumn].HeaderCell.SortGlyphDirection = SortOrder.Ascending;
                                break;
                            case 1:
                                sgFiles.Sort(sgFiles.Columns[iColIndex], ListSortDirection.Descending);
                                sgFiles.Columns[newSortColumn].HeaderCell.SortGlyphDirection = SortOrder.Descending;
                                break;
                        }
                    }
                    sgFiles.ClearSelection();
                }
                catch (Exception Ex)
                { Manager.WriteLog("Excp(sgFiles_ColumnHeaderMouseClick) - " + Ex.Message.ToString()); }
            }
            catch (Exception Ex)
            { Manager.WriteLog("Excp(sgFiles_ColumnHeaderMouseClick) - " + Ex.Message.ToString()); }
        }

        /// <summary>
        /// OnSorted Event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void sgFiles_Sorted(object sender, EventArgs e)
        {
            try
            {
            }
            catch (Exception Ex)
            { Manager.WriteLog("Excp(sgFiles_Sorted) - " + Ex.Message.ToString()); }
        }

        /// <summary>
        /// Event for MoveNextItem Click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bindingNavigatorMoveNextItem_Click(object sender, EventArgs e)
        {
            try
            {
                
                bool blValue = true;
                foreach (DataGridViewRow dr in sgFiles.Rows)
                {
                    try
                    {
                        if (Convert.ToBoolean(dr.Cells[0].EditedFormattedValue) == false) { blValue = false; break; }
                    }
                    catch (Exception Ex)
                    {
                        Manager.WriteLog("Excp- " + Ex.Message.ToString(), 4);
                    }
                }
                Manager.Grid_RowClick = true;
                checkboxHeader.Checked = blValue;
                Manager.Grid_RowClick = false;

            }
            catch (Exception Ex)
            { Manager.WriteLog("Excp(bindingNavigatorMoveNextItem_Click) - " + Ex.Message.ToString()); }
        }

        /// <summary>
        /// Event for MovePreviousItem Click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bindingNavigatorMovePreviousItem_Click(object sender, EventArgs e)
        {
            try
            {

                bool blValue = true;
                foreach (DataGridViewRow dr in sgFiles.Rows)
                {
                    try
                    {
                        if (Convert.ToBoolean(dr.Cells[0].EditedFormattedValue) == false) { blValue = false; break; }
                    }
                    catch (Exception Ex)
                    {
                        Manager.WriteLog("Excp- " + Ex.Message.ToString(), 4);
                    }
                }
                Manager.Grid_RowClick = true;
                checkboxHeader.Checked = blValue;
                Manager.Grid_RowClick = false;

            }
            catch (Exception Ex)
            { Manager.WriteLog("Excp(bindingNavigatorMovePreviousItem_Click) - " + Ex.Message.ToString()); }
        }

        /// <summary>
        /// Event for MoveLastItem Click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bindingNavigatorMoveLastItem_Click(object sender, EventArgs e)
        {
            try
            {
            }
            catch (Exception Ex)
            { Manager.WriteLog("Excp(bindingNavigatorMoveLastItem_Click) - " + Ex.Message.ToString()); }
        }

        /// <summary>
        /// Event for MoveFirstItem Click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bindingNavigatorMoveFirstItem_Click(object sender, EventArgs e)
        {
            try
            {
            }
            catch (Exception Ex)
            { Manager.WriteLog("Excp(bindingNavigatorMoveFirstItem_Click) - " + Ex.Message.ToString()); }
        }

        /// <summary>
        /// OnClick Event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void txtRestoreLocation_Click(object sender, EventArgs e)
        {
            try
            {
                UpdateRestoreLocation();
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// OnClick Event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void txtHaveDiskLocation_Click(object sender, EventArgs e)
        {
            try
            {
                if (DialogResult.OK == fldrChangeLocation.ShowDialog())
                {
                    Filters.HaveDisk_Location = fldrChangeLocation.SelectedPath;

                    if (Filters.HaveDisk_Location.Length > 28)
                        txtHaveDiskLocation.Text = Filters.HaveDisk_Location.Substring(0, 25) + "...";
                    else
                        txtHaveDiskLocation.Text = Filters.HaveDisk_Location;

                    toolTipLocation.SetToolTip(txtHaveDiskLocation, Filters.HaveDisk_Location);

                    if (Filters.RTYPE_CLIENT || Filters.RTYPE_CLIENT_RALL)
                        SetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "HaveDiskFolder", fldrChangeLocation.SelectedPath);
                }
                else
                {
                    cmbBackupLocation.SelectedIndex = 0;
                    return;
                }
            }
            catch (Exception)
            { }
        }

        #endregion Subroutines

        #region Function

        /// <summary>
        /// public static Mid string function with 3 parameters
        /// </summary>
        /// <param name="param"></param>
        /// <param name="startIndex"></param>
        /// <param name="length"></param>
        /// <returns>string</returns>
        public static string Mid(string param, int startIndex, int length)
        {
            string result = "";
            try
            {
                if (!string.IsNullOrEmpty(param))
                {
                    //start at startIndex and grab a number of characters
                    result = Microsoft.VisualBasic.Strings.Mid(param, startIndex, length);
                }
                else { }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Mid()) - Ex : " + ex.Message.ToString());
                Manager.WriteLog("Mid() => param : " + param.ToString());
                Manager.WriteLog("Mid() => startIndex : " + startIndex.ToString());
                Manager.WriteLog("Mid() => length : " + length.ToString());
            }
            return result;
        }
        #endregion Function        

        #region Dispose

        /// <summary>
        /// Default Dispose Method
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion
    }
}
