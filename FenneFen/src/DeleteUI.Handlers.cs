/*
 * Event handlers and helpers for a borderless form that marks catalog entries by writing the
 * [Delete] column of the CATALOG table. They let the user pick restore and have-disk folders,
 * toggle grid rows, find which plug-in types have marked rows, reset the form, drag the window and
 * step the grid between batches. A checkbox click in sgFiles leads to MarkFilesForRetore, which
 * builds one UPDATE and passes it to set_Data. That call runs on a new thread kept in thMain, or
 * directly when Manager.RUN_Via_SourceCode is set. State is shared through Filters, Manager,
 * Prompts and Counters and through form fields such as isTopPanelDragged, offset and
 * iGridBatch_Counter.
 */
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.Windows.Forms;
namespace FenneFen
{
    public partial class DeleteUI : Form
    {
        /// <summary>
        /// Lets the user pick a restore folder, which turns off restore-to-original; if the dialog
        /// is cancelled, the checkbox is ticked again when the text box still shows an
        /// original-location label.
        /// </summary>
        private void UpdateRestoreLocation()
        {
            if (DialogResult.OK == this.fldrChangeLocation.ShowDialog())
            {
                // The flag is raised only while the checkbox is unchecked from code and is lowered
                // right after, so code reading it during the change can tell it came from here and
                // not from the user.
                this.bSkip_OMRVCheckEvent = true;
                this.cbRestoretoOG.Checked = false;
                this.bSkip_OMRVCheckEvent = false;

                // Filters.Restore_Location keeps the full path; the text box may show a shortened
                // copy.
                Filters.Restore_Location = fldrChangeLocation.SelectedPath;
                // Paths over 28 characters show as their first 25 characters plus "...", which is
                // 28 in all; a 40-character path becomes 25 characters and the dots, and the full
                // path goes into the tooltip below.
                if (Filters.Restore_Location.Length > 28)
                    this.txtRestoreLocation.Text = Filters.Restore_Location.Substring(0, 25) + "...";
                else
                    this.txtRestoreLocation.Text = Filters.Restore_Location;

                this.toolTipLocation.ToolTipTitle = lblRestoreLocation.Text;
                this.toolTipLocation.SetToolTip(this.txtRestoreLocation, Filters.Restore_Location);
            }
            else
            {
                // The first test ignores case, while the second needs the exact text; either match
                // ticks the checkbox again.
                if (this.txtRestoreLocation.Text.ToLower() == "original location")
                    this.cbRestoretoOG.Checked = true;
                if (this.txtRestoreLocation.Text == "Restore to original location")
                    this.cbRestoretoOG.Checked = true;
            }
        }

        /// <summary>
        /// Only index 7 of cmbDeleteLocation shows the have-disk controls; any other index hides
        /// them and clears Filters.HaveDisk_Location.
        /// </summary>
        private void cmbBackupLocation_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Restore Documents : not using Have_Disk_Folder for this selection only;
            if (this.cmbDeleteLocation.SelectedIndex == 7)
            {
                // With RestoreAll on, the controls are left untouched even for index 7.
                if (!Manager.RestoreAll)
                {
                    // A stored RKey.HaveDisk_Folder is used without asking and is shown in full,
                    // unlike a dialog choice, which is shortened past 28 characters.
                    if (!string.IsNullOrEmpty(RKey.HaveDisk_Folder))
                    {
                        this.txtHaveDiskLocation.Text = RKey.HaveDisk_Folder;
                        this.lblHaveDiskLocation.Visible = true;
                        this.btnHDBrowse.Visible = true;
                        this.txtHaveDiskLocation.Visible = true;
                        Filters.HaveDisk_Location = RKey.HaveDisk_Folder;
                        this.toolTipLocation.ToolTipTitle = this.lblHaveDiskLocation.Text;
                        this.toolTipLocation.SetToolTip(this.txtHaveDiskLocation, Filters.HaveDisk_Location);
                    }
                    else if (DialogResult.OK == this.fldrChangeLocation.ShowDialog())
                    {
                        // The chosen folder is stored in full, and the controls appear before the
                        // text is set.
                        Filters.HaveDisk_Location = fldrChangeLocation.SelectedPath;
                        this.lblHaveDiskLocation.Visible = true;
                        this.btnHDBrowse.Visible = true;
                        this.txtHaveDiskLocation.Visible = true;
                        if (Filters.HaveDisk_Location.Length > 28)
                            this.txtHaveDiskLocation.Text = Filters.HaveDisk_Location.Substring(0, 25) + "...";
                        else
                            this.txtHaveDiskLocation.Text = Filters.HaveDisk_Location;

                        this.toolTipLocation.ToolTipTitle = this.lblHaveDiskLocation.Text;
                        this.toolTipLocation.SetToolTip(this.txtHaveDiskLocation, Filters.HaveDisk_Location);
                    }
                    else
                    {
                        // A cancelled dialog leaves no have-disk location: the filter is emptied
                        // and the controls hidden, the same as choosing another index.
                        Filters.HaveDisk_Location = "";
                        this.lblHaveDiskLocation.Visible = false;
                        this.txtHaveDiskLocation.Visible = false;
                        this.btnHDBrowse.Visible = false;
                        this.txtHaveDiskLocation.Text = "";
                    }
                }
            }
            else
            {
                Filters.HaveDisk_Location = "";
                this.lblHaveDiskLocation.Visible = false;
                this.txtHaveDiskLocation.Visible = false;
                this.btnHDBrowse.Visible = false;
                this.txtHaveDiskLocation.Text = "";
            }
        }

        /// <summary>
        /// Handles clicks in the checkbox column (column 0): it updates the row's [Delete] flag,
        /// may update Hyper-V dependent files, and syncs the header checkbox. Clicks in other
        /// columns only log the event name.
        /// </summary>
        private void sgFiles_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            try
            {
                Manager.WriteLog("sgFiles_CellContentClick");
                string sPath = "";
                if (e.ColumnIndex == 0)
                {
                    Manager.Status = "GRID-EVENTS";
                    Manager.SubStatus = "GE-Start";
                    Manager.GridEventsInProgress = true;
                    Manager.WriteLog("e.ColumnIndex : " + e.ColumnIndex);

                    // FormattedValue still holds the committed value, so r is the state before
                    // this click. A row that was checked is being unchecked and gets "false", and
                    // an unchecked row gets "true".
                    bool r = (bool)sgFiles[0, e.RowIndex].FormattedValue;
                    Manager.WriteLog("Checked : " + r.ToString());

                    if (r)
                    {
                        // Grid_ProcessA stays raised until MarkFilesForRetore finishes, which may
                        // be on another thread.
                        Manager.Grid_ProcessA = true;
                        Manager.WriteLog("ID : " + Convert.ToInt32(sgFiles[1, e.RowIndex].Value));
                        try
                        {
                            // The row's type comes from column 6, or from column 7 when column 6
                            // is blank. Only "Hyperv" and "RSplit" are kept, suffixed with column
                            // 2 or column 4. For example, "RSplit" with column 4 holding X becomes
                            // "RSplit-X", and any other value becomes empty.
                            sPath = Convert.ToString(sgFiles[6, e.RowIndex].Value);
                            try
                            {
                                if (String.IsNullOrEmpty(sPath.Trim()))
                                    sPath = Convert.ToString(sgFiles[7, e.RowIndex].Value);
                            }
                            catch { }
                            if (!string.IsNullOrEmpty(sPath))
                            {
                                if (sPath == "Hyperv")
                                    sPath = sPath + "-" + Convert.ToString(sgFiles[2, e.RowIndex].Value);
                                else if (sPath == "RSplit")
                                    sPath = sPath + "-" + Convert.ToString(sgFiles[4, e.RowIndex].Value);
                                else
                                    sPath = "";
                            }
                        }
                        catch { }

                        // The lambda reads the ID cell when the thread runs, not when it is
                        // created.
                        if (!Manager.RUN_Via_SourceCode)
                        {
                            thMain = new Thread(() => MarkFilesForRetore(Convert.ToInt32(sgFiles[1, e.RowIndex].Value), "false", sPath));
                            thMain.Start();
                        }
                        else
                            MarkFilesForRetore(Convert.ToInt32(sgFiles[1, e.RowIndex].Value), "false", sPath);


                        // Only Hyper-V rows update dependents, using the column 2 value, with the
                        // same new state (false) that was written for the row.
                        if (!string.IsNullOrEmpty(sPath))
                        {
                            if (sPath.StartsWith("Hyperv-"))
                                CheckHypeVDependentFile(false, sPath.Replace("Hyperv-", ""), Convert.ToInt32(sgFiles[1, e.RowIndex].Value), "");
                        }


                        // After a row is unchecked, the select-all checkbox found by name inside
                        // the grid is cleared; if no control named cbSelect exists, indexing [0]
                        // throws and the outer catch logs it.
                        Manager.Grid_RowClick = true;

                        CheckBox cbAll = (CheckBox)sgFiles.Controls.Find("cbSelect", true)[0];
                        cbAll.Checked = false;
                    }
                    else
                    {
                        // Mirror of the branch above for a box that is being checked: the same
                        // path rules apply, with "true" as the status.
                        Manager.Grid_ProcessA = true;
                        Manager.WriteLog("ID : " + Convert.ToInt32(sgFiles[1, e.RowIndex].Value));
                        try
                        {
                            sPath = Convert.ToString(sgFiles[6, e.RowIndex].Value);
                            try
                            {
                                if (String.IsNullOrEmpty(sPath.Trim()))
                                    sPath = Convert.ToString(sgFiles[7, e.RowIndex].Value);
                            }
                            catch { }
                            if (!string.IsNullOrEmpty(sPath))
                            {
                                if (sPath == "Hyperv")
                                    sPath = sPath + "-" + Convert.ToString(sgFiles[2, e.RowIndex].Value);
                                else if (sPath == "RSplit")
                                    sPath = sPath + "-" + Convert.ToString(sgFiles[4, e.RowIndex].Value);
                                else
                                    sPath = "";
                            }
                        }
                        catch { }

                        if (!Manager.RUN_Via_SourceCode)
                        {
                            thMain = new Thread(() => MarkFilesForRetore(Convert.ToInt32(sgFiles[1, e.RowIndex].Value), "true", sPath));
                            thMain.Start();
                        }
                        else
                            MarkFilesForRetore(Convert.ToInt32(sgFiles[1, e.RowIndex].Value), "true", sPath);

                        // Dependent Hyper-V files get true, matching the row; this call can
                        // overlap the threaded update started just above.
                        if (!string.IsNullOrEmpty(sPath))
                        {
                            if (sPath.StartsWith("Hyperv-"))
                                CheckHypeVDependentFile(true, sPath.Replace("Hyperv-", ""), Convert.ToInt32(sgFiles[1, e.RowIndex].Value), "");
                        }
                    }

                    Manager.Grid_ProcessB = false;

                    try
                    {
                        // The header ends up checked only if every row's EditedFormattedValue is
                        // true, which is the state after this click. An empty grid leaves it
                        // checked, and rows whose value does not convert are skipped.
                        bool bChkHeader = true;

                        foreach (DataGridViewRow chkrow in sgFiles.Rows)
                        {
                            try
                            {
                                bool bRestoreYesNo = Convert.ToBoolean(chkrow.Cells[0].EditedFormattedValue);
                                if (bRestoreYesNo == false)
                                {
                                    bChkHeader = false;
                                    break;
                                }
                            }
                            catch
                            {

                            }
                        }

                        // Grid_RowClick is raised before the header changes, so the header's state
                        // is known to come from a row click.
                        Manager.Grid_RowClick = true;
                        checkboxHeader.Checked = bChkHeader;
                    }
                    catch
                    {
                    }
                }
            
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(sgFiles_CellContentClick) - " + exp.Message.ToString());
            }
        }

        /// <summary>
        /// For rows whose column 5 is empty, the tooltip shows the text of column 3. Errors are
        /// swallowed, for example a header cell with row index -1 or a null cell value.
        /// </summary>
        private void sgFiles_CellToolTipTextNeeded(object sender, DataGridViewCellToolTipTextNeededEventArgs e)
        {
            try
            {
                Manager.WriteLog("sgFiles_CellToolTipTextNeeded", 4);
                if (sgFiles.Rows[e.RowIndex].Cells[5].Value.ToString() == "")
                    e.ToolTipText = sgFiles.Rows[e.RowIndex].Cells[3].Value.ToString();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds and runs one UPDATE on [CATALOG].[Delete]; sStatus "true" in any case becomes -1,
        /// and anything else becomes 0.
        /// </summary>
        private void MarkFilesForRetore(Int64 lngID, string sStatus, string sPath)
        {
            try
            {
                // This return sits inside the try, so the Grid_ProcessA reset at the end is
                // skipped and the flag stays as the caller set it.
                if (lngID == 0 && string.IsNullOrEmpty(sPath))
                    return;

                Manager.WriteLog("MarkFilesForRetore()- " + sStatus);
                
                // Replace removes every occurrence of the "Data Files\" text, not only the leading
                // one.
                if (sPath.StartsWith(@"Data Files\"))
                    sPath = sPath.Replace(@"Data Files\", "");

                if (sStatus.ToUpper() == "TRUE")
                    sStatus = "-1";
                else
                    sStatus = "0";

                string sQuery = "";
                // "RSplit-" paths match by DateStamp. Quotes are doubled, and the value is wrapped
                // in # for Access date literals or in single quotes for other databases. Every row
                // with BBCatID > 0 and that stamp is updated.
                if (sPath.Contains("RSplit-"))
                {
                    string sTemp = sPath.Replace("RSplit-", "").Replace("'", "''");
                    if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                        sTemp = "#" + sTemp + "#";
                    else
                        sTemp = "'" + sTemp + "'";
                    sQuery = "UPDATE [CATALOG] SET [Delete] = " + sStatus + " WHERE BBCatID > 0 AND [DateStamp] = " + sTemp;
                }
                else
                {
                    // Otherwise a positive ID updates that one row; with no ID, a non-empty path
                    // updates every Filename starting with it through LIKE 'path%'. When neither
                    // applies, sQuery stays empty and is still passed on.
                    if (lngID > 0)
                        sQuery = "UPDATE [CATALOG] SET [Delete] = " + sStatus + " WHERE [ID] = " + lngID;
                    else if (!string.IsNullOrEmpty(sPath))
                        sQuery = "UPDATE [CATALOG] SET [Delete] = " + sStatus + " WHERE [Filename] LIKE '" + sPath.Replace("'", "''") + "%'";
                }
                Manager.WriteLog("sQuery - " + sQuery);
                set_Data(sQuery);

              
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Error in MarkFilesForRetore() - " + ex.Message.ToString());
            }
            // Reached after success or a caught error, telling the grid handler the update has
            // ended.
            Manager.Grid_ProcessA = false;
        }
        /// <summary>
        /// Resets every Prompts plug-in flag, then sets one for each plug-in name found among rows
        /// marked for deletion. The flags reflect only the current CATALOG contents.
        /// </summary>
        private void check_PlugIns_Exist()
        {
            Prompts.SQLServer = false;
            Prompts.BMR = false;
            Prompts.EXCHANGE_MAILBOX = false;
            Prompts.FLAT_FILES = false;
            Prompts.PostgreSQL = false;
            Prompts.MySQL = false;
            Prompts.VMWare = false;
            try
            {
                Manager.WriteLog("Calling check_PlugIns_Exist()..");
                string sQuery = "SELECT [PlugIn] FROM [CATALOG] WHERE (([Delete] = 1) OR ([Delete] = -1)) GROUP BY [PlugIn] HAVING COUNT(*) > 0";
                // For Access, rows with [Delete] of 1 or -1 count, since an Access Yes/No true is
                // stored as -1; otherwise only 1 counts.
                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                {
                    sQuery = "SELECT [PlugIn] FROM [CATALOG] WHERE (([Delete] = 1) OR ([Delete] = -1)) GROUP BY [PlugIn] HAVING COUNT(*) > 0";
                }
                else
                {
                    sQuery = "SELECT [PlugIn] FROM [CATALOG] WHERE ([Delete] = 1) GROUP BY [PlugIn] HAVING COUNT(*) > 0";
                }

                DataTable dtBackupTypes = get_Data(sQuery);
                if (dtBackupTypes != null)
                {
                    Manager.WriteLog("RowsCount : " + dtBackupTypes.Rows.Count);
                    if (dtBackupTypes.Rows.Count > 0)
                    {
                        for (int c = 0; c < dtBackupTypes.Rows.Count; c++)
                        {
                            // Convert.ToString turns a DBNull plug-in value into an empty string,
                            // so rows with no plug-in name set FLAT_FILES. Names not listed here
                            // set no flag.
                            string strPlugInTypeID = Convert.ToString(dtBackupTypes.Rows[c]["PlugIn"] ?? "");
                            if (!string.IsNullOrEmpty(strPlugInTypeID))
                            {
                                if (strPlugInTypeID == "SQL Server")
                                    Prompts.SQLServer = true;
                                if (strPlugInTypeID == "Full Image Backup")
                                    Prompts.BMR = true;
                                if (strPlugInTypeID == "Exchange Server")
                                    Prompts.EXCHANGE_MAILBOX = true;
                                if (strPlugInTypeID == "VMBackup") // HyperV Support
                                    Prompts.VMWare = true;
                                if (strPlugInTypeID == "PostgreSQL")
                                    Prompts.PostgreSQL = true;
                                if (strPlugInTypeID == "MySQL")
                                    Prompts.MySQL = true;
                            }
                            else
                                Prompts.FLAT_FILES = true;
                        }
                    }
                }
                if (Prompts.SQLServer)
                    Manager.WriteLog("SQL Server : " + Prompts.SQLServer.ToString());
                if (Prompts.BMR)
                    Manager.WriteLog("Full Image Backup : " + Prompts.BMR.ToString());

                if (Prompts.VMWare)
                    Manager.WriteLog("VMWare : " + Prompts.VMWare.ToString());

                if (Prompts.EXCHANGE_MAILBOX)
                    Manager.WriteLog("Exchange Server : " + Prompts.EXCHANGE_MAILBOX.ToString());

                if (Prompts.FLAT_FILES)
                    Manager.WriteLog("Flat Files : " + Prompts.FLAT_FILES.ToString());
            }
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(check_PlugIns_Exist) - " + exp.Message.ToString(), 0);
            }
        }


        /// <summary>
        /// Builds a fixed in-memory list of seven Employee records in empList and logs names for
        /// four LINQ filters: Gender M, Gender F, Place CBE and Qual MCA. An employee who matches
        /// more than one filter is logged once for each.
        /// </summary>
        private void AddEmployee()
        {
            this.empList = new List<Employee>() {
            new Employee(){ EmpName="Dorin",Gender="M",Qual="BE",Place="CBE"},
            new Employee(){ EmpName="Falka",Gender="F",Qual="BE",Place="CHN"},
            new Employee(){ EmpName="Gorvan",Gender="M",Qual="BE",Place="CHN"},
            new Employee(){ EmpName="Harlo",Gender="M",Qual="MCA",Place="KYK"},
            new Employee(){ EmpName="Ivela",Gender="F",Qual="MCA",Place="CBE"},
            new Employee(){ EmpName="Jorna",Gender="F",Qual="MCA",Place="MDU"},
            new Employee(){ EmpName="Kestor",Gender="M",Qual="MCA",Place="KYK"}
            };

            List<Employee> _menEmployee = (from obj in empList where obj.Gender == "M" select obj).ToList();
            foreach (Employee emp in _menEmployee)
            {
                Manager.WriteLog(emp.EmpName);
            }
            List<Employee> _womenEmployee = (from obj in empList where obj.Gender == "F" select obj).ToList();
            foreach (Employee emp in _womenEmployee)
            {
                Manager.WriteLog(emp.EmpName);
            }
            List<Employee> _placeEmployee = (from obj in empList where obj.Place == "CBE" select obj).ToList();
            foreach (Employee emp in _placeEmployee)
            {
                Manager.WriteLog(emp.EmpName);
            }
            List<Employee> _qualEmployee = (from obj in empList where obj.Qual == "MCA" select obj).ToList();
            foreach (Employee emp in _qualEmployee)
            {
                Manager.WriteLog(emp.EmpName);
            }


        }

        /// <summary>
        /// On the threaded path, the new thread only marshals Reset_Other_Controls back to the UI
        /// thread with Invoke, so the reset itself, including its half-second sleep, runs on the UI
        /// thread.
        /// </summary>
        private void btnAdd_Click(object sender, EventArgs e)
        {
            Application.DoEvents();
            if (!Manager.RUN_Via_SourceCode)
            {
                thMain = new Thread(() => this.Invoke((Action)(() => Reset_Other_Controls())));
                thMain.Start();
            }
            else
                Reset_Other_Controls();
            Application.DoEvents();
        }

        /// <summary>
        /// Returns the form to its starting state: it clears restore flags, counters, the selection
        /// tree, restore list and batch bounds, then resets filters and combos to their first
        /// items. Any exception is swallowed, so steps after a failure do not run.
        /// </summary>
        private void Reset_Other_Controls()
        {
            try
            {
                Application.DoEvents();
                Thread.Sleep(500);
                Manager.RESTORE_COMPLETED = false;
                Manager.RESTORE_COMPLETED_WITH_ERRORS = false;
                this.txtSearchFile.Enabled = false;
                this.btnGridSearch.Enabled = false;
                this.btnGridClear.Enabled = false;
                this.tvwSelection.Nodes.Clear();
                this.cRestoreList.Clear();
                this.lblFilesSelected.Text = "";
                this.lblBytesSelected.Text = "";
                Counters.Bytes_Selected = 0D;
                Counters.Bytes_Restored = 0D;
                Counters.Files_Selected = 0L;
                Counters.Restore_Done_Count = 0L;
                this.btnNextBatch.Visible = false;
                this.btnPrevBatch.Visible = false;
                lngMinCatID = 0;
                lngMaxCatID = 0;
                // The grid's data source, rows, binding list, columns and child controls are
                // removed only when it has rows. An empty grid keeps its columns and enabled
                // state.
                if (this.sgFiles.Rows.Count > 0)
                {
                    this.sgFiles.DataSource = null;
                    this.sgFiles.Rows.Clear();
                    this.sgFiles.Clear_BindingList();
                    this.sgFiles.Refresh();
                    this.sgFiles.Enabled = false;
                    this.sgFiles.Columns.Clear();
                    this.sgFiles.Controls.Clear();
                }
                this.txtSearchFile.Text = "";
                this.txtSearchFile.Enabled = false;
                this.txtSearchString.Text = "*.*";
                // Setting SelectedIndex can raise the combos' change handlers, including the
                // have-disk handler for cmbDeleteLocation.
                this.cmbBackupset.SelectedIndex = 0;
                this.cmbDate.SelectedIndex = 0;
                this.cmbDeleteLocation.SelectedIndex = 0;
                this.chkLatest.Checked = true;
                this.chkExceptLatest.Checked = false;
                this.chkShowPermission.Checked = false;
                this.chkRestorePermissionFile.Checked = false;
                this.Reset_Marked_Files();
                this.Reset_Progress();
                this.btnDelete.Enabled = false;
                this.EnableControls(true);
                Filters.Resume_Delete = false;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Blanks the six count labels to " - ", clears the file progress text and hides all eleven
        /// summary labels.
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

                lblSelected.Visible = false;
                lblRestored.Visible = false;
                lblNotRestored.Visible = false;
                lblFiles.Visible = false;
                lblSize.Visible = false;
                lblFilesSelected.Visible = false;
                lblBytesSelected.Visible = false;
                lblFilesRestored.Visible = false;
                lblBytesRestored.Visible = false;
                lblFilesnotRestored.Visible = false;
                lbtnBytesNotRestored.Visible = false;
            }
            catch (Exception)
            {
            }
        }



        /// <summary>
        /// Starts a window drag with the left button; the offset is the form's location minus the
        /// pressed point in screen coordinates.
        /// </summary>
        private void pnltopPanel_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isTopPanelDragged = true;
                var point = PointToScreen(new Point(e.X, e.Y));
                offset.X = Location.X - point.X;
                offset.Y = Location.Y - point.Y;
            }
            else
            {
                isTopPanelDragged = false;
            }
        }

        /// <summary>
        /// Moves the form so that it keeps the offset from the pointer. For example, with the form
        /// at (100, 50) and the press mapped to (130, 60), the offset is (-30, -10); a move mapped
        /// to (200, 100) then puts the form at (170, 90).
        /// </summary>
        private void pnltopPanel_MouseMove(object sender, MouseEventArgs e)
        {
            if (isTopPanelDragged)
            {
                Point pt = pnltopPanel.PointToScreen(new Point(e.X, e.Y));
                pt.Offset(offset);
                Location = pt;
            }
        }

        /// <summary>
        /// Releasing any button ends the drag.
        /// </summary>
        private void pnltopPanel_MouseUp(object sender, MouseEventArgs e)
        {
            isTopPanelDragged = false;
        }

        /// <summary>
        /// The header label drives the same drag through the shared isTopPanelDragged and offset
        /// fields, so a drag started on either control continues on the other.
        /// </summary>
        private void lblHeader_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isTopPanelDragged = true;
                var point = PointToScreen(new Point(e.X, e.Y));
                offset.X = Location.X - point.X;
                offset.Y = Location.Y - point.Y;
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
                // Like the panel handler, this maps the point through pnltopPanel, not through the
                // label.
                Point pt = pnltopPanel.PointToScreen(new Point(e.X, e.Y));
                pt.Offset(offset);
                Location = pt;
            }
        }

        private void lblHeader_MouseUp(object sender, MouseEventArgs e)
        {
            isTopPanelDragged = false;
        }

        /// <summary>
        /// The minimize and close labels switch to the mouse-over colour on enter or hover and back
        /// on leave.
        /// </summary>
        private void lbtnMinimize_MouseEnter(object sender, EventArgs e)
        {
            lbtnMinimize.BackColor = Colors.BACK_COLOR_CONTROL_BOX_MOUSEOVER;
        }

        private void lbtnMinimize_MouseHover(object sender, EventArgs e)
        {
            lbtnMinimize.BackColor = Colors.BACK_COLOR_CONTROL_BOX_MOUSEOVER;
        }

        private void lbtnMinimize_MouseLeave(object sender, EventArgs e)
        {
            lbtnMinimize.BackColor = Colors.BACK_COLOR_CONTROL_BOX_MOUSELEAVE;
        }

        private void lbtnClose_MouseEnter(object sender, EventArgs e)
        {
            lbtnClose.BackColor = Colors.BACK_COLOR_CONTROL_BOX_MOUSEOVER;
        }

        private void lbtnClose_MouseHover(object sender, EventArgs e)
        {
            lbtnClose.BackColor = Colors.BACK_COLOR_CONTROL_BOX_MOUSEOVER;
        }

        private void lbtnClose_MouseLeave(object sender, EventArgs e)
        {
            lbtnClose.BackColor = Colors.BACK_COLOR_CONTROL_BOX_MOUSELEAVE;
        }

        private void lbtnMinimize_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            this.WindowState = FormWindowState.Minimized;
        }

        /// <summary>
        /// After a Yes answer, every process named FenneFen is killed and the application exits
        /// through Environment.Exit. A No answer, or any exception, leaves the form open.
        /// </summary>
        private void lbtnClose_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                string sMessage = string.Empty;
                sMessage = "Are you sure,do you want to close the delete window?";
                DialogResult drAnswer = MessageBox.Show(sMessage, RKey.PRODUCT_NAME, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (drAnswer == DialogResult.Yes)
                {
                    // This kills every process named FenneFen, which can include the one running
                    // this form.
                    Process[] runningFenneFens = Process.GetProcessesByName("FenneFen");
                    foreach (Process prc in runningFenneFens)
                    {
                        if (prc.ProcessName == "FenneFen")
                        {
                            prc.Kill();
                        }
                    }
                    runningFenneFens = null;

                    Application.ExitThread();
                    Environment.Exit(0);
                    Environment.Exit(Environment.ExitCode);
                    System.Windows.Forms.Application.Exit();
                    this.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Changes the have-disk folder. The full path is stored and shown shortened past 28
        /// characters, and a cancelled dialog changes nothing.
        /// </summary>
        private void btnHDBrowse_Click(object sender, EventArgs e)
        {
            if (DialogResult.OK == this.fldrChangeLocation.ShowDialog())
            {
                Filters.HaveDisk_Location = fldrChangeLocation.SelectedPath;
                if (Filters.HaveDisk_Location.Length > 28)
                    this.txtHaveDiskLocation.Text = Filters.HaveDisk_Location.Substring(0, 25) + "...";
                else
                    this.txtHaveDiskLocation.Text = Filters.HaveDisk_Location;

                this.toolTipLocation.ToolTipTitle = txtHaveDiskLocation.Text;
                this.toolTipLocation.SetToolTip(this.txtHaveDiskLocation, Filters.HaveDisk_Location);
            }
            else
            {
            }
        }

        /// <summary>
        /// Applies only when the grid has rows. It disables both batch buttons and the tree, then
        /// queues through BeginInvoke, to run after this handler returns, the direction flags, a
        /// status line (localized when bLoadCustom is set) and the counter increment. Nothing here
        /// enables the controls again.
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
                        btnNextBatch.Enabled = false;
                        btnPrevBatch.Enabled = false;                        
                        tvwSelection.Enabled = false;


                        this.BeginInvoke((Action)(() =>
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
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(btnNextBatch_Click) - " + exp.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Mirror of btnNextBatch_Click: bPrevClick is set and the counter goes down.
        /// Manager.Status and SubStatus get the same values as for a next batch, so the direction
        /// is carried only by the two flags.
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

                        this.BeginInvoke((Action)(() =>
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
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(btnPrevBatch_Click) - " + exp.Message.ToString(), 0);
            }
        }
    }
}
