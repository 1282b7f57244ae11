using System;
using System.Drawing;
using System.Windows.Forms;

namespace FenneFen
{
    /// <summary>
    /// The delete window's controls (declared in DeleteUI.cs) laid out plainly, and its event
    /// handlers wired to the control and event each one's name and body imply.
    /// </summary>
    public partial class DeleteUI
    {
        // grid paging and tree-marking state
        private int iSelectedNode_ChildCount = 0;
        private int iUpdated_ChildCount = 0;
        private bool bUpdating_ChildNodes = false;
        private static int iGridBatch_Counter = 0;
        private static int iCustom_GridCounter = 0;
        private bool bGridSearchEvent = false;
        private static long lngMinCatID = 0;
        private static long lngMaxCatID = 0;
        private static bool bPrevClick = false;
        private static bool bNextClick = false;
        private static bool bBindingGrid = false;
        private bool GridView_DoubleClick = false;
        public static string sGridSearch_NoData_Msg = "";

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            pnltopPanel = new Panel(); lblHeader = new Label(); lbtnMinimize = new LinkLabel(); lbtnClose = new LinkLabel();
            pnlImageMain = new Panel(); pnlInputControls = new Panel(); pnlLeftControls = new Panel(); panel1 = new Panel();
            pnl1 = new Panel(); pnl2 = new Panel(); pnlHiddenControls = new Panel();
            lblbackupset = new Label(); cmbBackupset = new ComboBox(); lblSearch = new Label(); txtSearchString = new TextBox();
            lblDate = new Label(); cmbDate = new ComboBox(); lblDtFrom = new Label(); dtpFrom = new DateTimePicker(); lblDtTo = new Label(); dtpTo = new DateTimePicker();
            lblDeleteLocation = new Label(); cmbDeleteLocation = new ComboBox(); chkLatest = new CheckBox(); chkExceptLatest = new CheckBox(); chkOnlyPlugin = new CheckBox();
            lblHaveDiskLocation = new Label(); txtHaveDiskLocation = new Label(); btnHDBrowse = new Button();
            btnSearch = new Button(); btnAdd = new Button(); btnDelete = new Button();
            tvwSelection = new TreeView(); sgFiles = new SuperGrid();
            txtSearchFile = new TextBox(); btnGridSearch = new Button(); btnGridClear = new Button(); btnPrevBatch = new Button(); btnNextBatch = new Button();
            bindingNavigator1 = new BindingNavigator(components); bindingNavigatorCountItem = new ToolStripLabel(); bindingNavigatorMoveFirstItem = new ToolStripButton();
            bindingNavigatorMovePreviousItem = new ToolStripButton(); bindingNavigatorSeparator = new ToolStripSeparator(); bindingNavigatorPositionItem = new ToolStripTextBox();
            bindingNavigatorSeparator1 = new ToolStripSeparator(); bindingNavigatorMoveNextItem = new ToolStripButton(); bindingNavigatorMoveLastItem = new ToolStripButton();
            bindingNavigatorSeparator2 = new ToolStripSeparator();
            lblSelected = new Label(); lblFilesSelected = new Label(); lblBytesSelected = new Label(); lblRestored = new Label(); lblFilesRestored = new Label();
            lblBytesRestored = new Label(); lblNotRestored = new Label(); lblFilesnotRestored = new LinkLabel(); lbtnBytesNotRestored = new LinkLabel();
            lblFiles = new Label(); lblSize = new Label(); lblFileProgress = new Label();
            statusStrip = new StatusStrip(); tsStatusMsg = new ToolStripStatusLabel(); tsProgressBar = new ToolStripProgressBar(); tsStatusTime = new ToolStripStatusLabel(); tsDBType = new ToolStripStatusLabel();
            chkRestorePermissionFile = new CheckBox(); chkShowPermission = new CheckBox(); cbRestoretoOG = new CheckBox(); btnChangeLocation = new Button();
            lblRestoreLocation = new Label(); txtRestoreLocation = new Label();
            lblRight = new Label(); lblBottom = new Label(); lblLeft = new Label();
            shapeContainer1 = new Microsoft.VisualBasic.PowerPacks.ShapeContainer(); shapeContainer3 = new Microsoft.VisualBasic.PowerPacks.ShapeContainer();
            shapeContainer4 = new Microsoft.VisualBasic.PowerPacks.ShapeContainer(); shapeContainer5 = new Microsoft.VisualBasic.PowerPacks.ShapeContainer();
            shapeContainer6 = new Microsoft.VisualBasic.PowerPacks.ShapeContainer(); lineShape1 = new Microsoft.VisualBasic.PowerPacks.LineShape();
            tmrProgress = new Timer(components); tmrRestore = new Timer(components);
            fldrChangeLocation = new FolderBrowserDialog(); toolTipLocation = new ToolTip(components);

            SuspendLayout();

            // top bar: title, minimise, close (the window has no border of its own)
            pnltopPanel.Dock = DockStyle.Top; pnltopPanel.Height = 36;
            lblHeader.Text = "Delete"; lblHeader.Location = new Point(10, 9); lblHeader.AutoSize = true;
            lbtnMinimize.Text = "_"; lbtnMinimize.Location = new Point(990, 9); lbtnMinimize.AutoSize = true; lbtnMinimize.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lbtnClose.Text = "X"; lbtnClose.Location = new Point(1020, 9); lbtnClose.AutoSize = true; lbtnClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lineShape1.X1 = 0; lineShape1.Y1 = 0; lineShape1.X2 = 1000; lineShape1.Y2 = 0;
            shapeContainer6.Dock = DockStyle.Bottom; shapeContainer6.Height = 2;
            shapeContainer6.Shapes.Add(lineShape1);
            pnltopPanel.Controls.AddRange(new Control[] { lblHeader, lbtnMinimize, lbtnClose, shapeContainer6 });

            // filters (LoadMLControls sets each culture's sizes and places): search, set, location and
            // dates on the left (pnl1); version options, have-a-disk folder, buttons and the selected
            // counts on the right (pnl2)
            pnlInputControls.Dock = DockStyle.Top; pnlInputControls.Height = 145;
            pnl1.SetBounds(2, 3, 306, 138); pnl2.SetBounds(310, 5, 732, 132);
            Place(lblSearch, "Search File :", 30, 7); txtSearchString.SetBounds(105, 3, 196, 23);
            Place(lblbackupset, "Backup Set :", 29, 33); cmbBackupset.SetBounds(105, 30, 196, 23);
            Place(lblDeleteLocation, "Delete Location :", 1, 60); cmbDeleteLocation.SetBounds(105, 57, 196, 23);
            Place(lblDate, "Date Search :", 23, 88); cmbDate.SetBounds(105, 84, 196, 23);
            Place(lblDtFrom, "Date From :", 29, 114); dtpFrom.SetBounds(105, 111, 87, 23);
            Place(lblDtTo, "To", 195, 115); dtpTo.SetBounds(215, 111, 86, 23);
            dtpFrom.Format = dtpTo.Format = DateTimePickerFormat.Short;
            pnl1.Controls.AddRange(new Control[] { lblSearch, txtSearchString, lblbackupset, cmbBackupset, lblDeleteLocation, cmbDeleteLocation,
                lblDate, cmbDate, lblDtFrom, dtpFrom, lblDtTo, dtpTo });
            Place(chkLatest, "Only Most Recent Version", 7, 4);
            Place(chkExceptLatest, "Except Most Recent Version", 7, 30);
            Place(chkOnlyPlugin, "Only Plug-ins", 400, 4);
            Place(lblHaveDiskLocation, "Have-A-Disk Location :", 21, 54); lblHaveDiskLocation.Visible = false;
            txtHaveDiskLocation.SetBounds(155, 54, 170, 18); txtHaveDiskLocation.Visible = false;
            btnHDBrowse.Text = "..."; btnHDBrowse.SetBounds(331, 49, 30, 24); btnHDBrowse.Visible = false;
            btnSearch.Text = "Search"; btnSearch.SetBounds(158, 77, 100, 24);
            btnAdd.Text = "Clear"; btnAdd.SetBounds(264, 78, 84, 24);
            btnDelete.Text = "Start Delete"; btnDelete.SetBounds(158, 104, 190, 24);
            Place(lblFiles, "Selected File(s)", 615, 6); Place(lblFilesSelected, "0", 615, 31);
            Place(lblSize, "Selected Size", 615, 59); Place(lblBytesSelected, "0", 615, 86);
            shapeContainer1.Dock = DockStyle.Bottom; shapeContainer1.Height = 2;
            pnl2.Controls.AddRange(new Control[] { chkLatest, chkExceptLatest, chkOnlyPlugin, lblHaveDiskLocation, txtHaveDiskLocation, btnHDBrowse,
                btnSearch, btnAdd, btnDelete, lblFiles, lblFilesSelected, lblSize, lblBytesSelected });
            pnlInputControls.Controls.AddRange(new Control[] { pnl1, pnl2, shapeContainer1 });

            // left: the folder tree with check boxes
            pnlLeftControls.Dock = DockStyle.Left; pnlLeftControls.Width = 300;
            tvwSelection.Dock = DockStyle.Fill; tvwSelection.CheckBoxes = true; tvwSelection.HideSelection = false;
            shapeContainer3.Dock = DockStyle.Right; shapeContainer3.Width = 2;
            pnlLeftControls.Controls.AddRange(new Control[] { tvwSelection, shapeContainer3 });

            // right: find-in-grid and batch buttons, the paged file grid and its navigator
            panel1.Dock = DockStyle.Fill;
            Panel pnlGridTools = new Panel { Dock = DockStyle.Top, Height = 32 };
            txtSearchFile.SetBounds(6, 5, 220, 21);
            btnGridSearch.Text = "Find"; btnGridSearch.SetBounds(230, 4, 60, 24);
            btnGridClear.Text = "Clear"; btnGridClear.SetBounds(294, 4, 60, 24);
            btnPrevBatch.Text = "Previous Batch"; btnPrevBatch.SetBounds(370, 4, 110, 24); btnPrevBatch.Visible = false;
            btnNextBatch.Text = "Next Batch"; btnNextBatch.SetBounds(484, 4, 110, 24); btnNextBatch.Visible = false;
            pnlGridTools.Controls.AddRange(new Control[] { txtSearchFile, btnGridSearch, btnGridClear, btnPrevBatch, btnNextBatch });
            sgFiles.Dock = DockStyle.Fill; sgFiles.AllowUserToAddRows = false; sgFiles.AllowUserToDeleteRows = false; sgFiles.RowHeadersVisible = false;
            bindingNavigator1.Dock = DockStyle.Bottom;
            bindingNavigator1.CountItem = bindingNavigatorCountItem; bindingNavigatorCountItem.Text = "of {0}";
            bindingNavigator1.MoveFirstItem = bindingNavigatorMoveFirstItem; bindingNavigatorMoveFirstItem.Text = "|<";
            bindingNavigator1.MovePreviousItem = bindingNavigatorMovePreviousItem; bindingNavigatorMovePreviousItem.Text = "<";
            bindingNavigator1.PositionItem = bindingNavigatorPositionItem; bindingNavigatorPositionItem.AutoSize = false; bindingNavigatorPositionItem.Width = 50;
            bindingNavigator1.MoveNextItem = bindingNavigatorMoveNextItem; bindingNavigatorMoveNextItem.Text = ">";
            bindingNavigator1.MoveLastItem = bindingNavigatorMoveLastItem; bindingNavigatorMoveLastItem.Text = ">|";
            bindingNavigator1.AddNewItem = null; bindingNavigator1.DeleteItem = null;
            bindingNavigator1.Items.AddRange(new ToolStripItem[] { bindingNavigatorMoveFirstItem, bindingNavigatorMovePreviousItem, bindingNavigatorSeparator,
                bindingNavigatorPositionItem, bindingNavigatorCountItem, bindingNavigatorSeparator1, bindingNavigatorMoveNextItem, bindingNavigatorMoveLastItem, bindingNavigatorSeparator2 });
            panel1.Controls.AddRange(new Control[] { sgFiles, pnlGridTools, bindingNavigator1 });

            // bottom: deleted / not deleted counts and the file in progress
            Panel pnlCounts = new Panel { Dock = DockStyle.Bottom, Height = 44 };
            Place(lblSelected, "Selected", 10, 4); Place(lblRestored, "Deleted", 200, 4); Place(lblFilesRestored, "0", 280, 4); Place(lblBytesRestored, "0", 360, 4);
            Place(lblNotRestored, "Not Deleted", 480, 4); Place(lblFilesnotRestored, "0", 580, 4); Place(lbtnBytesNotRestored, "0", 660, 4);
            Place(lblFileProgress, "", 10, 24);
            shapeContainer4.Dock = DockStyle.Top; shapeContainer4.Height = 2;
            shapeContainer5.Dock = DockStyle.Bottom; shapeContainer5.Height = 2;
            pnlCounts.Controls.AddRange(new Control[] { lblSelected, lblRestored, lblFilesRestored, lblBytesRestored, lblNotRestored, lblFilesnotRestored,
                lbtnBytesNotRestored, lblFileProgress, shapeContainer4, shapeContainer5 });

            // status bar
            tsStatusMsg.Spring = true; tsStatusMsg.TextAlign = ContentAlignment.MiddleLeft;
            tsProgressBar.Size = new Size(150, 16);
            statusStrip.Items.AddRange(new ToolStripItem[] { tsStatusMsg, tsProgressBar, tsStatusTime, tsDBType });

            // controls of the restore window that the delete window keeps hidden
            pnlHiddenControls.Visible = false; pnlHiddenControls.SetBounds(0, 0, 10, 10);
            chkRestorePermissionFile.Text = "Restore Permission File"; chkShowPermission.Text = "Show Permission"; cbRestoretoOG.Text = "Restore to original location";
            btnChangeLocation.Text = "Change"; lblRestoreLocation.Text = "Restore Location";
            pnlHiddenControls.Controls.AddRange(new Control[] { chkRestorePermissionFile, chkShowPermission, cbRestoretoOG, btnChangeLocation, lblRestoreLocation, txtRestoreLocation });

            // one-pixel frame
            lblLeft.Dock = DockStyle.Left; lblLeft.Width = 1; lblLeft.BackColor = Color.Gray;
            lblRight.Dock = DockStyle.Right; lblRight.Width = 1; lblRight.BackColor = Color.Gray;
            lblBottom.Dock = DockStyle.Bottom; lblBottom.Height = 1; lblBottom.BackColor = Color.Gray;

            pnlImageMain.Dock = DockStyle.Fill;
            pnlImageMain.Controls.AddRange(new Control[] { panel1, pnlLeftControls, pnlCounts, pnlInputControls, pnlHiddenControls });

            tmrProgress.Interval = 250;
            tmrRestore.Interval = 1000;

            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1046, 680);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            Name = "DeleteUI";
            Text = "Delete";
            Controls.AddRange(new Control[] { pnlImageMain, statusStrip, pnltopPanel, lblLeft, lblRight, lblBottom });

            // events
            Load += DeleteUI_Load;
            tmrProgress.Tick += tmrProgress_Tick;
            tmrRestore.Tick += tmrRestore_Tick;
            btnDelete.Click += btnDelete_Click; btnDelete.MouseEnter += btnRestore_MouseEnter; btnDelete.MouseLeave += btnRestore_MouseLeave;
            btnSearch.Click += btnSearch_Click; btnSearch.MouseEnter += btnSearch_MouseEnter; btnSearch.MouseLeave += btnSearch_MouseLeave;
            btnAdd.Click += btnAdd_Click; btnAdd.MouseEnter += btnAdd_MouseEnter; btnAdd.MouseLeave += btnAdd_MouseLeave;
            btnChangeLocation.Click += btnChangeLocation_Click; btnChangeLocation.MouseEnter += btnChangeLocation_MouseEnter; btnChangeLocation.MouseLeave += btnChangeLocation_MouseLeave;
            btnHDBrowse.Click += btnHDBrowse_Click; btnHDBrowse.MouseEnter += btnHDBrowse_MouseEnter; btnHDBrowse.MouseLeave += btnHDBrowse_MouseLeave;
            btnGridSearch.Click += btnGridSearch_Click; btnGridSearch.MouseEnter += btnGridSearch_MouseEnter; btnGridSearch.MouseLeave += btnGridSearch_MouseLeave;
            btnGridClear.Click += btnGridClear_Click; btnGridClear.MouseEnter += btnGridClear_MouseEnter; btnGridClear.MouseLeave += btnGridClear_MouseLeave;
            btnNextBatch.Click += btnNextBatch_Click; btnPrevBatch.Click += btnPrevBatch_Click;
            sgFiles.CellContentClick += sgFiles_CellContentClick; sgFiles.CellToolTipTextNeeded += sgFiles_CellToolTipTextNeeded; sgFiles.DataBindingComplete += sgFiles_DataBindingComplete;
            cmbDeleteLocation.SelectedIndexChanged += cmbBackupLocation_SelectedIndexChanged;
            cmbDate.SelectedIndexChanged += cmbDate_SelectedIndexChanged;
            txtSearchFile.KeyDown += txtSearchFile_KeyDown;
            pnlInputControls.Paint += pnlInputControls_Paint; pnlLeftControls.Paint += pnlLeftControls_Paint; pnl2.Paint += pnl2_Paint;
            lblHaveDiskLocation.Click += lblHaveDiskLocation_Click;
            chkLatest.CheckedChanged += chkLatest_CheckedChanged; chkExceptLatest.CheckedChanged += chkExceptLatest_CheckedChanged; cbRestoretoOG.CheckedChanged += cbRestoretoOG_CheckedChanged;
            pnltopPanel.MouseDown += pnltopPanel_MouseDown; pnltopPanel.MouseMove += pnltopPanel_MouseMove; pnltopPanel.MouseUp += pnltopPanel_MouseUp;
            lblHeader.MouseDown += lblHeader_MouseDown; lblHeader.MouseMove += lblHeader_MouseMove; lblHeader.MouseUp += lblHeader_MouseUp;
            lbtnMinimize.LinkClicked += lbtnMinimize_LinkClicked; lbtnMinimize.MouseEnter += lbtnMinimize_MouseEnter; lbtnMinimize.MouseHover += lbtnMinimize_MouseHover; lbtnMinimize.MouseLeave += lbtnMinimize_MouseLeave;
            lbtnClose.LinkClicked += lbtnClose_LinkClicked; lbtnClose.MouseEnter += lbtnClose_MouseEnter; lbtnClose.MouseHover += lbtnClose_MouseHover; lbtnClose.MouseLeave += lbtnClose_MouseLeave;
            tvwSelection.Click += tvwSelection_Click; tvwSelection.NodeMouseClick += tvwSelection_NodeMouseClick; tvwSelection.AfterExpand += tvwSelection_AfterExpand;
            tvwSelection.AfterCollapse += tvwSelection_AfterCollapse; tvwSelection.AfterCheck += tvwSelection_AfterCheck;

            ResumeLayout(false);
            PerformLayout();
        }

        private static void Place(Control c, string sText, int x, int y)
        {
            c.Text = sText;
            c.Location = new Point(x, y);
            c.AutoSize = true;
        }
    }
}
