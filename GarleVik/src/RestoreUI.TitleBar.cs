/*
 * Runs the window controls of a borderless restore form and some of its selection and reset logic.
 * Mouse handlers on the top panel, header label and tableLayoutPanel14 share isTopPanelDragged and
 * offset to drag the window. Two link buttons and a double-click switch between a fixed 1049x725
 * layout and frmsize, with bSmallSize recording which one is showing. The backup-location combo
 * and browse button keep the have-disk folder in sync across Filters, RKey and, in client modes,
 * the registry. Other methods read the catalog's plug-in types into the Prompts flags, reset the
 * form for a new selection, and ask for the next or previous grid batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using System.Drawing.Drawing2D;
using System.Drawing;
using System.Data;
using System.Data.OleDb;
using System.Net.Sockets;

namespace GarleVik
{
    public partial class RestoreUI : Form
    {
        /// <summary>
        /// Index 2 is the have-disk choice. Choosing it shows the folder row and fills
        /// Filters.HaveDisk_Location, either from the saved RKey.HaveDisk_Folder or from a folder
        /// dialog. Any other index hides the row and clears the location. Exceptions are caught and
        /// ignored.
        /// </summary>
        private void cmbBackupLocation_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                if (cmbBackupLocation.SelectedIndex == 2)
                {
                    // When Manager.RestoreAll is set, choosing index 2 changes nothing, so the
                    // folder row stays as it was.
                    if (Manager.RestoreAll == false)
                    {
                        // A folder saved earlier is reused without opening the dialog. In client
                        // modes it is written back to the registry under HaveDiskFolder.
                        if (string.IsNullOrEmpty(RKey.HaveDisk_Folder) == false)
                        {
                            txtHaveDiskLocation.Text = RKey.HaveDisk_Folder;

                            lblHaveDiskLocation.Visible = true;
                            btnHDBrowse.Visible = true;
                            txtHaveDiskLocation.Visible = true;
                            Filters.HaveDisk_Location = RKey.HaveDisk_Folder;
                            toolTipLocation.SetToolTip(txtHaveDiskLocation, Filters.HaveDisk_Location);
                            if (Filters.RTYPE_CLIENT || Filters.RTYPE_CLIENT_RALL)
                                SetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "HaveDiskFolder", RKey.HaveDisk_Folder);
                        }
                        else if (DialogResult.OK == fldrChangeLocation.ShowDialog())
                        {
                            Filters.HaveDisk_Location = fldrChangeLocation.SelectedPath;
                            lblHaveDiskLocation.Visible = true;
                            btnHDBrowse.Visible = true;
                            txtHaveDiskLocation.Visible = true;

                            // A path longer than 28 characters is cut to its first 25 characters
                            // plus "...", which is 28 characters in all. A 40-character path
                            // therefore shows 25 characters and the ellipsis, while the tooltip
                            // holds the full path. A path of exactly 28 characters is shown whole.
                            if (Filters.HaveDisk_Location.Length > 28) txtHaveDiskLocation.Text = Filters.HaveDisk_Location.Substring(0, 25) + "..."; else txtHaveDiskLocation.Text = Filters.HaveDisk_Location;
                            toolTipLocation.SetToolTip(txtHaveDiskLocation, Filters.HaveDisk_Location);
                            if (Filters.RTYPE_CLIENT || Filters.RTYPE_CLIENT_RALL)
                                SetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "HaveDiskFolder", fldrChangeLocation.SelectedPath.ToString().Trim());
                        }
                        else
                        {
                            Filters.HaveDisk_Location = "";
                            lblHaveDiskLocation.Visible = false;
                            txtHaveDiskLocation.Visible = false;
                            btnHDBrowse.Visible = false;
                            txtHaveDiskLocation.Text = "";
                            // Cancelling the dialog moves the combo back to index 0. That change
                            // raises this handler again and it takes the non-have-disk branch
                            // below.
                            cmbBackupLocation.SelectedIndex = 0;
                        }
                    }
                }
                else
                {
                    // The first non-have-disk selection only hides the folder row and keeps
                    // RKey.HaveDisk_Folder. Every later one also deletes the saved folder, both in
                    // RKey and, in client modes, in the registry.
                    if (bCmbLoadFirstTime == false)
                    {
                        bCmbLoadFirstTime = true;
                        Filters.HaveDisk_Location = "";
                        lblHaveDiskLocation.Visible = false;
                        txtHaveDiskLocation.Visible = false;
                        btnHDBrowse.Visible = false;
                        txtHaveDiskLocation.Text = "";
                    }
                    else
                    {
                        RKey.HaveDisk_Folder = "";
                        if (Filters.RTYPE_CLIENT || Filters.RTYPE_CLIENT_RALL)
                            SetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "HaveDiskFolder", "");

                        Filters.HaveDisk_Location = "";
                        lblHaveDiskLocation.Visible = false;
                        txtHaveDiskLocation.Visible = false;
                        btnHDBrowse.Visible = false;
                        txtHaveDiskLocation.Text = "";
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Sets one Prompts flag for each plug-in type that has catalog rows marked for restore, so
        /// the rest of the form knows which backup types exist. The query and the flags are reset
        /// on every call.
        /// </summary>
        private void check_PlugIns_Exist()
        {
            // Every flag is cleared before the query so an empty catalog or a failed query leaves
            // all types reported as absent.
            Prompts.SQLServer = false; Prompts.BMR = false; Prompts.EXCHANGE_MAILBOX = false; Prompts.FLAT_FILES = false;
            Prompts.PostgreSQL = false;
            Prompts.MySQL = false;
            Prompts.VMWare = false; Prompts.HyperV = false;

            try
            {
                Manager.WriteLog("Calling check_PlugIns_Exist()..");
                // RESTORE is accepted as either 1 or -1. GROUP BY yields one row for each distinct
                // PlugIn value, so each name is checked once. Every group has at least one row, so
                // HAVING COUNT(*) > 0 removes none.
                string str = "SELECT [PlugIn] FROM [CATALOG] WHERE (([RESTORE] = 1) OR ([RESTORE] = -1)) GROUP BY [PlugIn] HAVING COUNT(*) > 0";
                DataTable dt = get_Data(str);
                if (dt != null)
                {
                    Manager.WriteLog("RowsCount : " + dt.Rows.Count);
                    if (dt.Rows.Count > 0)
                    {
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            // A database null comes back as DBNull.Value rather than null, so the
                            // ?? never applies. Convert.ToString turns DBNull into an empty
                            // string, which routes the row to FLAT_FILES.
                            string sPlugin = Convert.ToString(dt.Rows[i]["PlugIn"] ?? "");
                            if (string.IsNullOrEmpty(sPlugin) == false)
                            {
                                // Names are matched exactly and case-sensitively, for example
                                // "Hyperv" and not "HyperV". A name that matches none of these
                                // tests sets no flag.
                                if (sPlugin == "SQL Server") Prompts.SQLServer = true;
                                if (sPlugin == "Full Image Backup") Prompts.BMR = true;
                                if (sPlugin == "Exchange Server") Prompts.EXCHANGE_MAILBOX = true;
                                if (sPlugin == "VMBackup") Prompts.VMWare = true;
                                if (sPlugin == "Hyperv") Prompts.HyperV = true;
                                if (sPlugin == "PostgreSQL") Prompts.PostgreSQL = true;
                                if (sPlugin == "MySQL") Prompts.MySQL = true;
                            }
                            else
                                Prompts.FLAT_FILES = true;
                        }
                    }
                }

                // Only flags that are true are logged. PostgreSQL and MySQL are set above but not
                // logged here.
                if (Prompts.SQLServer) Manager.WriteLog("SQL Server : " + Prompts.SQLServer.ToString());
                if (Prompts.BMR) Manager.WriteLog("Full Image Backup : " + Prompts.BMR.ToString());
                if (Prompts.VMWare) Manager.WriteLog("VMWare : " + Prompts.VMWare.ToString());
                if (Prompts.HyperV) Manager.WriteLog("HyperV : " + Prompts.HyperV.ToString());
                if (Prompts.EXCHANGE_MAILBOX) Manager.WriteLog("Exchange Server : " + Prompts.EXCHANGE_MAILBOX.ToString());
                if (Prompts.FLAT_FILES) Manager.WriteLog("Flat Files : " + Prompts.FLAT_FILES.ToString());
            }
            catch (Exception ex) { Manager.WriteLog("Excp(check_PlugIns_Exist) - " + ex.Message.ToString(), 0); }
        }

        /// <summary>
        /// Builds a fixed list of seven Employee records and logs their names under four filters.
        /// Males log A, C, D and G. Females log B, E and F. Place CBE logs A and E. Qual MCA logs
        /// D, E, F and G. A name can appear under more than one filter, so 13 lines are written in
        /// all.
        /// </summary>
        private void AddEmployee()
        {
            empList = new List<Employee>()
                {
                    new Employee(){EmpName="A", Gender="M",Qual="BE", Place="CBE"},
                    new Employee(){EmpName="B",Gender="F",Qual="BE", Place="CHN"},
                    new Employee(){EmpName="C",Gender="M",Qual="BE", Place="CHN"},
                    new Employee(){EmpName="D",Gender="M",Qual="MCA",Place="KYK"},
                    new Employee(){EmpName="E",Gender="F",Qual="MCA",Place="CBE"},
                    new Employee(){EmpName="F",Gender="F",Qual="MCA",Place="MDU"},
                    new Employee(){EmpName="G",Gender="M",Qual="MCA",Place="KYK"}
                };

            List<Employee> _cMale = empList.Where(obj=> obj.Gender == "M").ToList();
            foreach(Employee x in _cMale)
            {
                Manager.WriteLog(x.EmpName);
            }

            var _cFemale = empList.Where(obj=> obj.Gender == "F").ToList();
            foreach(Employee x in _cFemale)
            {
                Manager.WriteLog(x.EmpName);	
            }

            var _cPlace = empList.Where(obj=> obj.Place == "CBE").ToList();
            foreach(Employee x in _cPlace)
            {
                Manager.WriteLog(x.EmpName);	
            }

            var _cMCA = empList.Where(obj=> obj.Qual == "MCA").ToList();
            foreach(Employee x in _cMCA)
            {
                Manager.WriteLog(x.EmpName);	
            }
        }

        /// <summary>
        /// Returns the form to its state before any selection. It clears the tree, restore list,
        /// counters, batch range and grid, puts the filters back to their defaults, and then calls
        /// the marked-file and progress resets. Any exception is logged at level 4, and the steps
        /// after it are skipped.
        /// </summary>
        private void Reset_Other_Controls()
        {
            try
            {
                // Pending window messages are processed and the thread pauses half a second before
                // anything is cleared. The UI thread is blocked during that pause.
                Application.DoEvents();
                Thread.Sleep(500);
                Manager.RESTORE_COMPLETED = false;
                Manager.RESTORE_COMPLETED_WITH_ERRORS = false;

                txtSearchFile.Enabled = false;
                btnGridSearch.Enabled = false;
                btnGridClear.Enabled = false;

                tvwSelection.Nodes.Clear();
                cRestoreList.Clear();
                lblFilesSelected.Text = "";
                lblBytesSelected.Text = "";
                Counters.Bytes_Selected = 0;
                Counters.Bytes_Restored = 0;
                Counters.Files_Selected = 0;
                Counters.Restore_Done_Count = 0;
                btnNextBatch.Visible = false;
                btnPrevBatch.Visible = false;
                // Zeroing the catalog-ID bounds together with hiding the batch buttons means batch
                // paging starts again from nothing after a reset.
                lngMinCatID = 0;
                lngMaxCatID = 0;

                // The grid is taken apart only when it holds rows. For an empty grid its columns,
                // controls and Enabled state are left as they are.
                if (sgFiles.Rows.Count > 0)
                {
                    sgFiles.DataSource = null;
                    sgFiles.Rows.Clear();
                    sgFiles.Clear_BindingList();
                    sgFiles.Refresh();
                    sgFiles.Enabled = false;
                    sgFiles.Columns.Clear();
                    sgFiles.Controls.Clear();
                }

                txtSearchFile.Text = "";
                txtSearchFile.Enabled = false;
                txtSearchString.Text = "*.*";
                // Setting index 0 throws if either list is empty. The catch then logs the error,
                // and the resets that follow do not run.
                cmbBackupset.SelectedIndex = 0;
                cmbDate.SelectedIndex = 0;
                // In client modes this can change the combo's index, which runs
                // cmbBackupLocation_SelectedIndexChanged. After the first time, that handler also
                // clears the saved have-disk folder.
                if (Filters.RTYPE_CLIENT || Filters.RTYPE_CLIENT_RALL)
                    cmbBackupLocation.SelectedIndex = 0;
                chkLatest.Checked = true;
                chkShowPermission.Checked = false;
                chkRestorePermissionFile.Checked = false;
                Reset_Marked_Files();
                Reset_Progress();

                btnRestore.Enabled = false;
                EnableControls(true);
                Manager.ResumeRestore = false;
                tsStatusMsg.Text = "";

                checkboxHeader.Visible = false;
            }
            catch (Exception ex) { Manager.WriteLog("Excp- " + ex.Message.ToString(), 4); }
        }

        /// <summary>
        /// Shows " - " as a placeholder in every count label and hides the whole progress block,
        /// including its headings. Exceptions are ignored.
        /// </summary>
        private void Reset_Progresss()
        {
            try
            {
                Manager.WriteLog("Calling Reset_Progress()...");
                lblFilesSelected.Text = " - ";
                lblBytesSelected.Text = " - ";
                lblFilesRestored.Text = " - ";
                lblBytesRestored.Text = " - ";
                lblFilesnotRestored.Text = " - ";
                lbtnBytesNotRestored.Text = " - ";
                lblFileProgress.Text = "";

                lblSelected.Visible = false; lblRestored.Visible = false; lblNotRestored.Visible = false;
                lblFiles.Visible = false; lblSize.Visible = false;
                lblFilesSelected.Visible = false; lblBytesSelected.Visible = false;
                lblFilesRestored.Visible = false; lblBytesRestored.Visible = false;
                lblFilesnotRestored.Visible = false; lbtnBytesNotRestored.Visible = false;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Begins a window drag with the left button only. offset is the form's top-left corner
        /// minus the cursor's screen point. For example, a form at (100,50) with the cursor at
        /// (130,60) gives an offset of (-30,-10). Any other button cancels a drag that is in
        /// progress.
        /// </summary>
        private void pnltopPanel_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isTopPanelDragged = true;
                Point pointStartPosition = this.PointToScreen(new Point(e.X, e.Y));
                offset = new Point();
                offset.X = this.Location.X - pointStartPosition.X;
                offset.Y = this.Location.Y - pointStartPosition.Y;
            }
            else
            {
                isTopPanelDragged = false;
            }
        }

        private void pnltopPanel_MouseMove(object sender, MouseEventArgs e)
        {
            if (isTopPanelDragged)
            {
                // The cursor's screen point plus offset gives the new top-left corner. With an
                // offset of (-30,-10), moving the cursor to (200,90) places the form at (170,80).
                Point newPoint = pnltopPanel.PointToScreen(new Point(e.X, e.Y));
                newPoint.Offset(offset);
                this.Location = newPoint;
            }
        }

        /// <summary>
        /// Releasing any button ends the drag, so later mouse moves stop moving the window.
        /// </summary>
        private void pnltopPanel_MouseUp(object sender, MouseEventArgs e)
        {
            isTopPanelDragged = false;
        }

        /// <summary>
        /// The header label uses the same drag state and arithmetic as the top panel, so a drag
        /// works whichever of the two the cursor is over.
        /// </summary>
        private void lblHeader_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isTopPanelDragged = true;
                Point pointStartPosition = this.PointToScreen(new Point(e.X, e.Y));
                offset = new Point();
                offset.X = this.Location.X - pointStartPosition.X;
                offset.Y = this.Location.Y - pointStartPosition.Y;
            }
            else
            {
                isTopPanelDragged = false;
            }
        }

        private void lblHeader_MouseMove(object sender, MouseEventArgs e)
        {
            if (isTopPanelDragged)
            {
                Point newPoint = pnltopPanel.PointToScreen(new Point(e.X, e.Y));
                newPoint.Offset(offset);
                this.Location = newPoint;
            }
        }

        private void lblHeader_MouseUp(object sender, MouseEventArgs e)
        {
            isTopPanelDragged = false;
        }

        private void lbtnMinimize_MouseEnter(object sender, EventArgs e)
        {
        }

        private void lbtnMinimize_MouseHover(object sender, EventArgs e)
        {
        }

        private void lbtnMinimize_MouseLeave(object sender, EventArgs e)
        {
        }

        private void lbtnClose_MouseEnter(object sender, EventArgs e)
        {
        }

        private void lbtnClose_MouseHover(object sender, EventArgs e)
        {
        }

        private void lbtnClose_MouseLeave(object sender, EventArgs e)
        {
        }

        private void lbtnMinimize_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            this.WindowState = FormWindowState.Minimized;
        }

        /// <summary>
        /// Asks for confirmation before closing. The prompt text comes from the language file when
        /// bLoadCustom is set, with the English text as the fallback.
        /// </summary>
        private void lbtnClose_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                string _msg = string.Empty;
                if (bLoadCustom)
                    _msg = getcultureText(langfile, "GarleVik", "Msg3", "Are you sure,do you want to close the restore window?");
                else
                    _msg = "Are you sure,do you want to close the restore window?";

                // Only Yes goes on to end the application. No leaves the window open and changes
                // nothing.
                DialogResult dialogResult = MessageBox.Show(_msg, RKey.PRODUCT_NAME, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (dialogResult == DialogResult.Yes)
                {
                    // Every process named GarleVik is killed, and that can include this one. The
                    // exits that follow end the process, so the steps after Environment.Exit(0) do
                    // not run.
                    Process[] _localByName = Process.GetProcessesByName("GarleVik");
                    foreach (Process process in _localByName)
                    {
                        if (process.ProcessName == "GarleVik")
                        {
                            process.Kill();
                        }
                    }
                    _localByName = null;
                    Application.ExitThread();
                    Environment.Exit(0);
                    Environment.Exit(Environment.ExitCode);
                    Application.Exit();
                    try
                    {
                        if (rExch2010 != null)
                        {
                            rExch2010.Close_RunSpace();
                        }
                    }
                    catch (Exception) { }

                    this.Close();
                }
            }
            catch (Exception ex) { Manager.WriteLog("Excp- " + ex.Message.ToString(), 4); }
        }

        /// <summary>
        /// The same drag logic as the top panel, but this handler also keeps the last position in
        /// frmLocation. The size toggles restore that position.
        /// </summary>
        private void tableLayoutPanel14_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isTopPanelDragged = true;
                Point pointStartPosition = this.PointToScreen(new Point(e.X, e.Y));
                offset = new Point();
                offset.X = this.Location.X - pointStartPosition.X;
                offset.Y = this.Location.Y - pointStartPosition.Y;
            }
            else
            {
                isTopPanelDragged = false;
            }
        }

        /// <summary>
        /// The new position uses the same offset arithmetic as the top-panel drag.
        /// </summary>
        private void tableLayoutPanel14_MouseMove(object sender, MouseEventArgs e)
        {
            if (isTopPanelDragged)
            {
                Point newPoint = pnltopPanel.PointToScreen(new Point(e.X, e.Y));
                newPoint.Offset(offset);
                this.Location = newPoint;
                // frmLocation only changes while dragging by this panel. The size toggles use it as the
                // window's place in the small layout.
                frmLocation = newPoint;
            }
        }

        private void tableLayoutPanel14_MouseUp(object sender, MouseEventArgs e)
        {
            isTopPanelDragged = false;
        }

        /// <summary>
        /// Switches to the small 1049x725 layout. Win_Default_Location runs first, and the form is
        /// then placed at frmLocation, the last spot it was dragged to by tableLayoutPanel14.
        /// Hiding this link and showing lbtnMaximize2 keeps only one size toggle visible.
        /// </summary>
        private void lbtnMaximize_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Win_Default_Location();
            lbtnMaximize.Visible = false;
            lbtnMaximize2.Visible = true;
            lbtnMinimize.Visible = true;
            this.Size = new System.Drawing.Size(1049, 725);
            // bSmallSize tells tableLayoutPanel14_DoubleClick which way to toggle next.
            bSmallSize = true;
            btnSearch.Size = new System.Drawing.Size(104, 25);
            btnAdd.Size = new System.Drawing.Size(104, 25);
            btnRestore.Size = new System.Drawing.Size(190, 27);
            btnRestore.Size = new System.Drawing.Size(110, 87);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Location = frmLocation;
        }

        /// <summary>
        /// Returns to the frmsize layout. The window moves to the screen origin only when its size
        /// actually changes, so clicking while it is already at frmsize keeps its position.
        /// </summary>
        private void lbtnMaximize2_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            if (this.Size != frmsize)
            {
                this.Location = new System.Drawing.Point(0, 0);
            }
            this.Size = frmsize;
            lbtnMaximize2.Visible = false;
            lbtnMaximize.Visible = true;
            lbtnMinimize.Visible = true;
            bSmallSize = false;
            btnSearch.Size = new System.Drawing.Size(100, 25);
            btnAdd.Size = new System.Drawing.Size(83, 25);
            btnRestore.Size = new System.Drawing.Size(190, 27);
            btnRestore.Size = new System.Drawing.Size(110, 87);
        }

        /// <summary>
        /// Rebuilds the window region to match the new client rectangle after every resize, so the
        /// visible shape follows the size. Invalidate then repaints the form in its new bounds.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Region formRegion = new Region(new Rectangle(0, 0, this.ClientRectangle.Width, this.ClientRectangle.Height));
            this.Region = formRegion;
            this.Invalidate();
        }

        /// <summary>
        /// Exceptions thrown during painting are caught here, so they do not leave this override.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)//To Draw Boundary Line
        {
            try
            {
                base.OnPaint(e);
                ControlPaint.DrawBorder(e.Graphics, this.ClientRectangle, Color.Transparent, ButtonBorderStyle.Solid);
            }
            catch { }
        }

        private void lbtnMaximize2_MouseHover(object sender, EventArgs e)
        {
        }

        private void lbtnMaximize2_MouseMove(object sender, MouseEventArgs e)
        {
        }

        private void lbtnMaximize_MouseHover(object sender, EventArgs e)
        {
        }

        private void lbtnMaximize_MouseLeave(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Double-clicking the panel does the same work as whichever size link is showing, with
        /// bSmallSize choosing the direction.
        /// </summary>
        private void tableLayoutPanel14_DoubleClick(object sender, EventArgs e)
        {
            if (!bSmallSize)
            {
                Win_Default_Location();
                lbtnMaximize.Visible = false;
                lbtnMaximize2.Visible = true;
                lbtnMinimize.Visible = true;
                this.Size = new System.Drawing.Size(1049, 725);
                bSmallSize = true;
                btnSearch.Size = new System.Drawing.Size(104, 25);
                btnAdd.Size = new System.Drawing.Size(104, 25);
                btnRestore.Size = new System.Drawing.Size(190, 27);
                btnRestore.Size = new System.Drawing.Size(110, 87);
                this.StartPosition = FormStartPosition.CenterScreen;
                this.Location = frmLocation;
            }
            else
            {
                // On the return to frmsize the window ends at the screen origin in every case,
                // because the last line of this branch sets (0,0) after any earlier move.
                if (this.Size != frmsize)
                {
                    this.Location = frmLocation;
                }
                this.Size = frmsize;
                lbtnMaximize2.Visible = false;
                lbtnMaximize.Visible = true;
                lbtnMinimize.Visible = true;
                bSmallSize = false;
                btnSearch.Size = new System.Drawing.Size(100, 25);
                btnAdd.Size = new System.Drawing.Size(83, 25);
                btnRestore.Size = new System.Drawing.Size(190, 27);
                btnRestore.Size = new System.Drawing.Size(110, 87);
                this.Location = new System.Drawing.Point(0, 0);
            }
        }

        private void pnltopPanel_Paint(object sender, PaintEventArgs e)
        {
        }

        /// <summary>
        /// Lets the user pick a different have-disk folder. The display, tooltip and, in client
        /// modes, the registry entry are updated in the same way as a first-time pick from the
        /// combo.
        /// </summary>
        private void btnHDBrowse_Click(object sender, EventArgs e)
        {
            if (DialogResult.OK == fldrChangeLocation.ShowDialog())
            {
                Filters.HaveDisk_Location = fldrChangeLocation.SelectedPath;
                if (Filters.HaveDisk_Location.Length > 28) txtHaveDiskLocation.Text = Filters.HaveDisk_Location.Substring(0, 25) + "..."; else txtHaveDiskLocation.Text = Filters.HaveDisk_Location;
                toolTipLocation.SetToolTip(txtHaveDiskLocation, Filters.HaveDisk_Location);
                if (Filters.RTYPE_CLIENT || Filters.RTYPE_CLIENT_RALL)
                    SetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "HaveDiskFolder", fldrChangeLocation.SelectedPath);
            }
            else
            {
                // Cancelling the dialog drops the have-disk choice. The combo's handler then hides
                // the folder row and, after its first run, clears the saved folder.
                cmbBackupLocation.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Requests the next grid batch. It does nothing when the grid is missing or has no rows.
        /// </summary>
        private void btnNextBatch_Click(object sender, EventArgs e)
        {
            try
            {
                if (sgFiles != null)
                {
                    if (sgFiles.Rows.Count > 0)
                    {
                        Manager.WriteLog("NB - " + iGridBatch_Counter);
                        // The paging buttons and the tree are disabled before the request is
                        // queued, so repeated clicks cannot queue more than one request. Nothing
                        // in this handler enables them again.
                        btnNextBatch.Enabled = false;
                        btnPrevBatch.Enabled = false;
                        tvwSelection.Enabled = false;

                        // BeginInvoke queues the state change on the UI thread after this click
                        // returns. The handler does not load rows itself. It records the
                        // direction, moves iGridBatch_Counter up by one, and sets Manager.Status
                        // to GE-NextBatch and SubStatus to NB-Start to mark that a batch load has
                        // been requested.
                        this.BeginInvoke(new System.Action(() =>
                        {
                            bPrevClick = false;
                            bNextClick = true;
                            if (bLoadCustom)
                                AddStatus(getcultureText(langfile, "GarleVik", "statusMSG10", "Loading Next Batch") + "...");
                            else
                                AddStatus("Loading Next Batch...");

                            Manager.Status = "GE-NextBatch";
                            Manager.SubStatus = "NB-Start";
                            iGridBatch_Counter++;
                        }));
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(btnNextBatch_Click) - " + ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// This is the backward version of btnNextBatch_Click. It sets bPrevClick and lowers
        /// iGridBatch_Counter by one, but uses the same GE-NextBatch status and NB-Start sub-status
        /// as a forward request.
        /// </summary>
        private void btnPrevBatch_Click(object sender, EventArgs e)
        {
            try
            {
                if (sgFiles != null)
                {
                    if (sgFiles.Rows.Count > 0)
                    {
                        Manager.WriteLog("PB - " + iGridBatch_Counter);
                        btnNextBatch.Enabled = false;
                        btnPrevBatch.Enabled = false;
                        tvwSelection.Enabled = false;

                        this.BeginInvoke(new System.Action(() =>
                       {
                           bPrevClick = true;
                           bNextClick = false;
                           if (bLoadCustom)
                               AddStatus(getcultureText(langfile, "GarleVik", "statusMSG41", "Loading Previous Batch") + "...");
                           else
                               AddStatus("Loading Previous Batch...");
                           
                           Manager.Status = "GE-NextBatch";
                           Manager.SubStatus = "NB-Start";
                           iGridBatch_Counter--;
                       }));
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(btnPrevBatch_Click) - " + ex.Message.ToString(), 0);
            }
        }
    }
}
