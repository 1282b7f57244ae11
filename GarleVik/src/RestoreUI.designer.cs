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
                    checkboxHeader.CheckedChanged -= new EventHandler(checkboxHeader_CheckedChanged);
                    checkboxHeader.CheckedChanged += new EventHandler(checkboxHeader_CheckedChanged);
                }
                else
                {
                    sgFiles.SetPagedDataSource(dtFiles, bindingNavigator1);
                    sgFiles.ClearSelection();
                    checkboxHeader.CheckedChanged -= new EventHandler(checkboxHeader_CheckedChanged);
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

                                bindingNavigatorMoveNextItem.Click -= bindingNavigatorMoveNextItem_Click;
                                bindingNavigatorMovePreviousItem.Click -= bindingNavigatorMovePreviousItem_Click;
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

        #region Tree and grid state

        private bool bTreeEvents = false;
        private bool bUpdating_ChildNodes = false;
        static bool bOTHER_EVENT_IN_PROGRESS;
        private int iSelectedNode_ChildCount = 0;
        private int iUpdated_ChildCount = 0;
        private static long lngMaxCatID = 0;
        public static TreeNode tnCurrentNode;
        private bool GRID_SELECT_ALL_CHECKED = false;
        private bool bGridSearchEvent = false;
        /// <summary>   True while a grid double-click is checking its node, so AfterCheck skips the grid refresh. </summary>
        private bool GridView_DoubleClick = false;
        public static string sGridSearch_NoData_Msg = "";
        public const int GRID_CHECKBOX_COLUMN_WIDTH = 30;

        #endregion

        #region Windows Form Designer generated code

        /// <summary>
        /// The window's layout: the title bar (pnltopPanel), the selection rows (tlpTop), the folder
        /// tree beside the file grid with its search, paging and counters (tlpBody), the status
        /// strip, and the hidden options panel.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.pnltopPanel = new Panel();
            this.tableLayoutPanel14 = new TableLayoutPanel();
            this.lblHeader = new Label();
            this.lbtnMinimize = new LinkLabel();
            this.lbtnMaximize = new LinkLabel();
            this.lbtnMaximize2 = new LinkLabel();
            this.lbtnClose = new LinkLabel();
            this.tlpTop = new TableLayoutPanel();
            this.lblbackupset = new Label();
            this.cmbBackupset = new ComboBox();
            this.lblBackupLocation = new Label();
            this.cmbBackupLocation = new ComboBox();
            this.lblHaveDiskLocation = new Label();
            this.txtHaveDiskLocation = new Label();
            this.btnHDBrowse = new Button();
            this.btnAdd = new Button();
            this.lblDate = new Label();
            this.cmbDate = new ComboBox();
            this.lblDtFrom = new Label();
            this.dtpFrom = new DateTimePicker();
            this.lblDtTo = new Label();
            this.dtpTo = new DateTimePicker();
            this.chkLatest = new CheckBox();
            this.lblSearch = new Label();
            this.txtSearchString = new TextBox();
            this.btnSearch = new Button();
            this.lblRestoreLocation = new Label();
            this.txtRestoreLocation = new Label();
            this.btnChangeLocation = new Button();
            this.cbRestoretoOG = new CheckBox();
            this.btnRestore = new Button();
            this.tlpBody = new TableLayoutPanel();
            this.tvwSelection = new TreeView();
            this.tableLayoutPanel11 = new TableLayoutPanel();
            this.tableLayoutPanel12 = new TableLayoutPanel();
            this.txtSearchFile = new TextBox();
            this.btnGridSearch = new Button();
            this.btnGridClear = new Button();
            this.btnPrevBatch = new Button();
            this.btnNextBatch = new Button();
            this.bindingNavigator1 = new BindingNavigator(this.components);
            this.bindingNavigatorMoveFirstItem = new ToolStripButton();
            this.bindingNavigatorMovePreviousItem = new ToolStripButton();
            this.bindingNavigatorSeparator = new ToolStripSeparator();
            this.bindingNavigatorPositionItem = new ToolStripTextBox();
            this.bindingNavigatorCountItem = new ToolStripLabel();
            this.bindingNavigatorSeparator1 = new ToolStripSeparator();
            this.bindingNavigatorMoveNextItem = new ToolStripButton();
            this.bindingNavigatorMoveLastItem = new ToolStripButton();
            this.bindingNavigatorSeparator2 = new ToolStripSeparator();
            this.sgFiles = new SuperGrid();
            this.tableLayoutPanel13 = new TableLayoutPanel();
            this.lblFiles = new Label();
            this.lblFilesSelected = new Label();
            this.lblSize = new Label();
            this.lblBytesSelected = new Label();
            this.lblSelected = new Label();
            this.lblRestored = new Label();
            this.lblFilesRestored = new Label();
            this.lblBytesRestored = new Label();
            this.lblNotRestored = new Label();
            this.lblFilesnotRestored = new LinkLabel();
            this.lbtnBytesNotRestored = new LinkLabel();
            this.lblFileProgress = new Label();
            this.statusStrip = new StatusStrip();
            this.tsStatusMsg = new ToolStripStatusLabel();
            this.tsProgressBar = new ToolStripProgressBar();
            this.tsStatusTime = new ToolStripStatusLabel();
            this.tsDBType = new ToolStripStatusLabel();
            this.pnlHiddenControls = new Panel();
            this.chkRestorePermissionFile = new CheckBox();
            this.chkShowPermission = new CheckBox();
            this.chkOnlyPlugin = new CheckBox();
            this.lblBottom = new Label();
            this.lblLeft = new Label();
            this.lblRight = new Label();
            this.fldrChangeLocation = new FolderBrowserDialog();
            this.toolTipLocation = new ToolTip(this.components);
            this.tmrProgress = new System.Windows.Forms.Timer(this.components);
            this.tmrRestore = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // pnltopPanel: the title bar of the borderless window
            // 
            this.pnltopPanel.Dock = DockStyle.Top;
            this.pnltopPanel.Height = 32;
            this.pnltopPanel.Controls.Add(this.tableLayoutPanel14);
            this.pnltopPanel.MouseDown += new MouseEventHandler(this.pnltopPanel_MouseDown);
            this.pnltopPanel.MouseMove += new MouseEventHandler(this.pnltopPanel_MouseMove);
            this.pnltopPanel.MouseUp += new MouseEventHandler(this.pnltopPanel_MouseUp);
            this.pnltopPanel.Paint += new PaintEventHandler(this.pnltopPanel_Paint);
            this.tableLayoutPanel14.Dock = DockStyle.Fill;
            this.tableLayoutPanel14.ColumnCount = 5;
            this.tableLayoutPanel14.RowCount = 1;
            this.tableLayoutPanel14.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int i = 0; i < 4; i++) this.tableLayoutPanel14.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 28F));
            this.tableLayoutPanel14.Controls.Add(this.lblHeader, 0, 0);
            this.tableLayoutPanel14.Controls.Add(this.lbtnMinimize, 1, 0);
            this.tableLayoutPanel14.Controls.Add(this.lbtnMaximize, 2, 0);
            this.tableLayoutPanel14.Controls.Add(this.lbtnMaximize2, 3, 0);
            this.tableLayoutPanel14.Controls.Add(this.lbtnClose, 4, 0);
            this.tableLayoutPanel14.DoubleClick += new EventHandler(this.tableLayoutPanel14_DoubleClick);
            this.tableLayoutPanel14.MouseDown += new MouseEventHandler(this.tableLayoutPanel14_MouseDown);
            this.tableLayoutPanel14.MouseMove += new MouseEventHandler(this.tableLayoutPanel14_MouseMove);
            this.tableLayoutPanel14.MouseUp += new MouseEventHandler(this.tableLayoutPanel14_MouseUp);
            this.lblHeader.Dock = DockStyle.Fill;
            this.lblHeader.Text = "Restore";
            this.lblHeader.TextAlign = ContentAlignment.MiddleLeft;
            this.lblHeader.MouseDown += new MouseEventHandler(this.lblHeader_MouseDown);
            this.lblHeader.MouseMove += new MouseEventHandler(this.lblHeader_MouseMove);
            this.lblHeader.MouseUp += new MouseEventHandler(this.lblHeader_MouseUp);
            this.lbtnMinimize.Text = "_";
            this.lbtnMinimize.LinkClicked += new LinkLabelLinkClickedEventHandler(this.lbtnMinimize_LinkClicked);
            this.lbtnMinimize.MouseEnter += new EventHandler(this.lbtnMinimize_MouseEnter);
            this.lbtnMinimize.MouseHover += new EventHandler(this.lbtnMinimize_MouseHover);
            this.lbtnMinimize.MouseLeave += new EventHandler(this.lbtnMinimize_MouseLeave);
            this.lbtnMaximize.Text = "=";
            this.lbtnMaximize.LinkClicked += new LinkLabelLinkClickedEventHandler(this.lbtnMaximize_LinkClicked);
            this.lbtnMaximize.MouseHover += new EventHandler(this.lbtnMaximize_MouseHover);
            this.lbtnMaximize.MouseLeave += new EventHandler(this.lbtnMaximize_MouseLeave);
            this.lbtnMaximize2.Text = "[]";
            this.lbtnMaximize2.Visible = false;
            this.lbtnMaximize2.LinkClicked += new LinkLabelLinkClickedEventHandler(this.lbtnMaximize2_LinkClicked);
            this.lbtnMaximize2.MouseHover += new EventHandler(this.lbtnMaximize2_MouseHover);
            this.lbtnMaximize2.MouseMove += new MouseEventHandler(this.lbtnMaximize2_MouseMove);
            this.lbtnClose.Text = "X";
            this.lbtnClose.LinkClicked += new LinkLabelLinkClickedEventHandler(this.lbtnClose_LinkClicked);
            this.lbtnClose.MouseEnter += new EventHandler(this.lbtnClose_MouseEnter);
            this.lbtnClose.MouseHover += new EventHandler(this.lbtnClose_MouseHover);
            this.lbtnClose.MouseLeave += new EventHandler(this.lbtnClose_MouseLeave);
            // 
            // tlpTop: backup set, location, dates, search and destination, three rows of eight cells
            // 
            this.tlpTop.Dock = DockStyle.Top;
            this.tlpTop.AutoSize = true;
            this.tlpTop.ColumnCount = 8;
            this.tlpTop.RowCount = 3;
            Control[] aTop = { this.lblbackupset, this.cmbBackupset, this.lblBackupLocation, this.cmbBackupLocation, this.lblHaveDiskLocation, this.txtHaveDiskLocation, this.btnHDBrowse, this.btnAdd,
                               this.lblDate, this.cmbDate, this.lblDtFrom, this.dtpFrom, this.lblDtTo, this.dtpTo, this.chkLatest, null,
                               this.lblSearch, this.txtSearchString, this.btnSearch, this.lblRestoreLocation, this.txtRestoreLocation, this.btnChangeLocation, this.cbRestoretoOG, this.btnRestore };
            for (int i = 0; i < aTop.Length; i++)
            {
                if (aTop[i] == null) continue;
                aTop[i].Dock = DockStyle.Fill;
                aTop[i].AutoSize = aTop[i] is Label || aTop[i] is CheckBox;
                this.tlpTop.Controls.Add(aTop[i], i % 8, i / 8);
            }
            this.lblbackupset.Text = "Backup Set";
            this.lblBackupLocation.Text = "Backup Location";
            this.lblHaveDiskLocation.Text = "Have a Disk";
            this.lblHaveDiskLocation.Click += new EventHandler(this.lblHaveDiskLocation_Click);
            this.txtHaveDiskLocation.Click += new EventHandler(this.txtHaveDiskLocation_Click);
            this.btnHDBrowse.Text = "Browse";
            this.btnHDBrowse.Click += new EventHandler(this.btnHDBrowse_Click);
            this.btnHDBrowse.MouseEnter += new EventHandler(this.btnHDBrowse_MouseEnter);
            this.btnHDBrowse.MouseLeave += new EventHandler(this.btnHDBrowse_MouseLeave);
            this.btnAdd.Text = "Show Files";
            this.btnAdd.Click += new EventHandler(this.btnAdd_Click);
            this.btnAdd.MouseEnter += new EventHandler(this.btnAdd_MouseEnter);
            this.btnAdd.MouseLeave += new EventHandler(this.btnAdd_MouseLeave);
            this.cmbBackupLocation.SelectedIndexChanged += new EventHandler(this.cmbBackupLocation_SelectedIndexChanged);
            this.lblDate.Text = "Date";
            this.cmbDate.SelectedIndexChanged += new EventHandler(this.cmbDate_SelectedIndexChanged);
            this.lblDtFrom.Text = "From";
            this.lblDtTo.Text = "To";
            this.chkLatest.Text = "Latest";
            this.lblSearch.Text = "Search";
            this.btnSearch.Text = "Search";
            this.btnSearch.Click += new EventHandler(this.btnSearch_Click);
            this.btnSearch.MouseEnter += new EventHandler(this.btnSearch_MouseEnter);
            this.btnSearch.MouseLeave += new EventHandler(this.btnSearch_MouseLeave);
            this.lblRestoreLocation.Text = "Restore To";
            this.txtRestoreLocation.Click += new EventHandler(this.txtRestoreLocation_Click);
            this.btnChangeLocation.Text = "Change";
            this.btnChangeLocation.Click += new EventHandler(this.btnChangeLocation_Click);
            this.btnChangeLocation.MouseEnter += new EventHandler(this.btnChangeLocation_MouseEnter);
            this.btnChangeLocation.MouseLeave += new EventHandler(this.btnChangeLocation_MouseLeave);
            this.cbRestoretoOG.Text = "Original Location";
            this.cbRestoretoOG.CheckedChanged += new EventHandler(this.cbRestoretoOG_CheckedChanged);
            this.btnRestore.Text = "Restore";
            this.btnRestore.Click += new EventHandler(this.btnRestore_Click);
            this.btnRestore.MouseEnter += new EventHandler(this.btnRestore_MouseEnter);
            this.btnRestore.MouseLeave += new EventHandler(this.btnRestore_MouseLeave);
            // 
            // tlpBody: the folder tree (left) and the file grid with its rows of tools and counters (right)
            // 
            this.tlpBody.Dock = DockStyle.Fill;
            this.tlpBody.ColumnCount = 2;
            this.tlpBody.RowCount = 1;
            this.tlpBody.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
            this.tlpBody.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70F));
            this.tlpBody.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tlpBody.Controls.Add(this.tvwSelection, 0, 0);
            this.tlpBody.Controls.Add(this.tableLayoutPanel11, 1, 0);
            this.tvwSelection.Dock = DockStyle.Fill;
            this.tvwSelection.CheckBoxes = true;
            this.tvwSelection.AfterCheck += new TreeViewEventHandler(this.tvwSelection_AfterCheck);
            this.tvwSelection.AfterCollapse += new TreeViewEventHandler(this.tvwSelection_AfterCollapse);
            this.tvwSelection.AfterExpand += new TreeViewEventHandler(this.tvwSelection_AfterExpand);
            this.tvwSelection.Click += new EventHandler(this.tvwSelection_Click);
            this.tvwSelection.NodeMouseClick += new TreeNodeMouseClickEventHandler(this.tvwSelection_NodeMouseClick);
            this.tableLayoutPanel11.Dock = DockStyle.Fill;
            this.tableLayoutPanel11.ColumnCount = 1;
            this.tableLayoutPanel11.RowCount = 3;
            this.tableLayoutPanel11.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tableLayoutPanel11.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel11.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tableLayoutPanel11.Controls.Add(this.tableLayoutPanel12, 0, 0);
            this.tableLayoutPanel11.Controls.Add(this.sgFiles, 0, 1);
            this.tableLayoutPanel11.Controls.Add(this.tableLayoutPanel13, 0, 2);
            this.tableLayoutPanel12.Dock = DockStyle.Fill;
            this.tableLayoutPanel12.AutoSize = true;
            this.tableLayoutPanel12.ColumnCount = 6;
            this.tableLayoutPanel12.RowCount = 1;
            Control[] aTools = { this.txtSearchFile, this.btnGridSearch, this.btnGridClear, this.btnPrevBatch, this.btnNextBatch, this.bindingNavigator1 };
            for (int i = 0; i < aTools.Length; i++) this.tableLayoutPanel12.Controls.Add(aTools[i], i, 0);
            this.txtSearchFile.Width = 200;
            this.txtSearchFile.KeyDown += new KeyEventHandler(this.txtSearchFile_KeyDown);
            this.btnGridSearch.Text = "Find";
            this.btnGridSearch.Click += new EventHandler(this.btnGridSearch_Click);
            this.btnGridSearch.MouseEnter += new EventHandler(this.btnGridSearch_MouseEnter);
            this.btnGridSearch.MouseLeave += new EventHandler(this.btnGridSearch_MouseLeave);
            this.btnGridClear.Text = "Clear";
            this.btnGridClear.Click += new EventHandler(this.btnGridClear_Click);
            this.btnGridClear.MouseEnter += new EventHandler(this.btnGridClear_MouseEnter);
            this.btnGridClear.MouseLeave += new EventHandler(this.btnGridClear_MouseLeave);
            this.btnPrevBatch.Text = "<<";
            this.btnPrevBatch.Click += new EventHandler(this.btnPrevBatch_Click);
            this.btnNextBatch.Text = ">>";
            this.btnNextBatch.Click += new EventHandler(this.btnNextBatch_Click);
            this.bindingNavigator1.AddNewItem = null;
            this.bindingNavigator1.DeleteItem = null;
            this.bindingNavigator1.CountItem = this.bindingNavigatorCountItem;
            this.bindingNavigator1.MoveFirstItem = this.bindingNavigatorMoveFirstItem;
            this.bindingNavigator1.MovePreviousItem = this.bindingNavigatorMovePreviousItem;
            this.bindingNavigator1.MoveNextItem = this.bindingNavigatorMoveNextItem;
            this.bindingNavigator1.MoveLastItem = this.bindingNavigatorMoveLastItem;
            this.bindingNavigator1.PositionItem = this.bindingNavigatorPositionItem;
            this.bindingNavigator1.Dock = DockStyle.None;
            this.bindingNavigator1.Items.AddRange(new ToolStripItem[] {
                this.bindingNavigatorMoveFirstItem, this.bindingNavigatorMovePreviousItem, this.bindingNavigatorSeparator,
                this.bindingNavigatorPositionItem, this.bindingNavigatorCountItem, this.bindingNavigatorSeparator1,
                this.bindingNavigatorMoveNextItem, this.bindingNavigatorMoveLastItem, this.bindingNavigatorSeparator2 });
            this.bindingNavigatorMoveFirstItem.Text = "|<";
            this.bindingNavigatorMoveFirstItem.Click += new EventHandler(this.bindingNavigatorMoveFirstItem_Click);
            this.bindingNavigatorMovePreviousItem.Text = "<";
            this.bindingNavigatorPositionItem.Width = 50;
            this.bindingNavigatorCountItem.Text = "of {0}";
            this.bindingNavigatorMoveNextItem.Text = ">";
            this.bindingNavigatorMoveLastItem.Text = ">|";
            this.bindingNavigatorMoveLastItem.Click += new EventHandler(this.bindingNavigatorMoveLastItem_Click);
            this.sgFiles.Dock = DockStyle.Fill;
            this.sgFiles.AllowUserToAddRows = false;
            this.sgFiles.AllowUserToDeleteRows = false;
            this.sgFiles.RowHeadersVisible = false;
            this.sgFiles.CellContentClick += new DataGridViewCellEventHandler(this.sgFiles_CellContentClick);
            this.sgFiles.CellToolTipTextNeeded += new DataGridViewCellToolTipTextNeededEventHandler(this.sgFiles_CellToolTipTextNeeded);
            this.sgFiles.ColumnHeaderMouseClick += new DataGridViewCellMouseEventHandler(this.sgFiles_ColumnHeaderMouseClick);
            this.sgFiles.DataBindingComplete += new DataGridViewBindingCompleteEventHandler(this.sgFiles_DataBindingComplete);
            this.sgFiles.Sorted += new EventHandler(this.sgFiles_Sorted);
            this.tableLayoutPanel13.Dock = DockStyle.Fill;
            this.tableLayoutPanel13.AutoSize = true;
            this.tableLayoutPanel13.ColumnCount = 12;
            this.tableLayoutPanel13.RowCount = 1;
            Control[] aCounts = { this.lblSelected, this.lblFiles, this.lblFilesSelected, this.lblSize, this.lblBytesSelected, this.lblRestored,
                                  this.lblFilesRestored, this.lblBytesRestored, this.lblNotRestored, this.lblFilesnotRestored, this.lbtnBytesNotRestored, this.lblFileProgress };
            for (int i = 0; i < aCounts.Length; i++) { aCounts[i].AutoSize = true; this.tableLayoutPanel13.Controls.Add(aCounts[i], i, 0); }
            this.lblSelected.Text = "Selected:";
            this.lblFiles.Text = "Files";
            this.lblSize.Text = "Size";
            this.lblRestored.Text = "Restored:";
            this.lblNotRestored.Text = "Not Restored:";
            // 
            // statusStrip
            // 
            this.statusStrip.Items.AddRange(new ToolStripItem[] { this.tsStatusMsg, this.tsProgressBar, this.tsStatusTime, this.tsDBType });
            this.tsStatusMsg.Spring = true;
            this.tsStatusMsg.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // pnlHiddenControls: options the window keeps out of sight
            // 
            this.pnlHiddenControls.Visible = false;
            this.pnlHiddenControls.Controls.Add(this.chkRestorePermissionFile);
            this.pnlHiddenControls.Controls.Add(this.chkShowPermission);
            this.pnlHiddenControls.Controls.Add(this.chkOnlyPlugin);
            this.chkRestorePermissionFile.Text = "Restore Permission File";
            this.chkShowPermission.Text = "Show Permission";
            this.chkOnlyPlugin.Text = "Only Plug-in";
            // 
            // lblLeft, lblRight, lblBottom: the one-pixel border of the borderless window
            // 
            this.lblLeft.Dock = DockStyle.Left;
            this.lblLeft.Width = 1;
            this.lblRight.Dock = DockStyle.Right;
            this.lblRight.Width = 1;
            this.lblBottom.Dock = DockStyle.Bottom;
            this.lblBottom.Height = 1;
            this.tmrProgress.Interval = 1000;
            this.tmrProgress.Tick += new EventHandler(this.tmrProgress_Tick);
            this.tmrRestore.Interval = 1000;
            this.tmrRestore.Tick += new EventHandler(this.tmrRestore_Tick);
            // 
            // RestoreUI
            // 
            this.ClientSize = new Size(1255, 725);
            this.Controls.Add(this.tlpBody);
            this.Controls.Add(this.tlpTop);
            this.Controls.Add(this.pnltopPanel);
            this.Controls.Add(this.statusStrip);
            this.Controls.Add(this.pnlHiddenControls);
            this.Controls.Add(this.lblLeft);
            this.Controls.Add(this.lblRight);
            this.Controls.Add(this.lblBottom);
            this.Name = "RestoreUI";
            this.Text = "Restore";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Load += new EventHandler(this.RestoreUI_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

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
