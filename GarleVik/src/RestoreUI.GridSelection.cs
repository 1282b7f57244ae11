/*
 * Lets the user choose catalog entries for restore in a paged grid and turns each choice into an
 * UPDATE on the [CATALOG] table through set_Data. A checkbox click reads the row's ID, path type
 * and date stamp from hidden grid columns and builds a path key. It then calls MarkFilesForRetore,
 * on a new thread unless Manager.RUN_Via_SourceCode is set, mirrors the new state into dtFiles,
 * refreshes the marked count and syncs the header checkbox. btnGridSearch_Click rebuilds the grid
 * from dtFiles sorted by Filename and filtered by the search box, then places the batch and
 * navigation buttons. The methods share dtFiles, thMain, checkboxHeader and the Manager flags
 * Status, SubStatus, Grid_ProcessA and Grid_RowClick, and UpdateFinalSelectionToDB writes every
 * selected dtFiles row back as -1.
 */
using System;
using System.Drawing;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Data.SqlClient;
using RBSysLibNet82;


namespace GarleVik {
    public partial class RestoreUI: Form {

            // This is to process the Files & Folders marked/unmarked for Restore based
            // on the user's selection when the check box is marked for each file or folder row
            private void sgFiles_CellContentClick(object sender, DataGridViewCellEventArgs e)
            {                
                long lngID = 0;

                try 
                {
                    Manager.WriteLog("sgFiles_CellContentClick");
                    string sPath = "";

                    // Only clicks in column 0, the checkbox column, are handled; clicks in any
                    // other column fall through and do nothing.
                    if (e.ColumnIndex == 0)
                    {
                        // Records in the shared Manager state that a grid event is under way,
                        // before any catalog update starts.
                        Manager.Status = "GRID-EVENTS";                        
                        Manager.SubStatus = "GE-Start";

                        Manager.GridEventsInProgress = true;
                                                
                        Manager.WriteLog("e.ColumnIndex : " + e.ColumnIndex);
                        
                        try {
                            // A failure to clear the highlighted selection is logged at level 4
                            // and ignored, so the mark or unmark still goes ahead.
                            sgFiles.ClearSelection();                            
                        }catch (Exception ex) { Manager.WriteLog("Excp- " + ex.Message.ToString(), 4); }

                        // The cast assumes the cell formats as a bool; anything else throws and
                        // ends the handler in the outer catch. A true value here leads to
                        // unmarking the entry (status "false", dtFiles value false), and a false
                        // value leads to marking it.
                        bool isChecked = (bool)sgFiles[0, e.RowIndex].FormattedValue;
                        
                        Manager.WriteLog("Checked : " + isChecked.ToString());

                        if (isChecked)
                        {
                            // Grid_ProcessA stays true until MarkFilesForRetore clears it in its
                            // last step, whether that call runs on a thread or inline.
                            Manager.Grid_ProcessA = true;
                            
                            // Column 1 holds the catalog ID, which is hidden in the grid but used
                            // for the database update and for the dtFiles lookup below.
                            lngID = Convert.ToInt32(sgFiles[1, e.RowIndex].Value);
                            
                            Manager.WriteLog("ID : " + lngID);

                            try 
                            {
                                // The path type comes from hidden column 6, and when that is
                                // blank, from hidden column 7.
                                sPath = Convert.ToString(sgFiles[6, e.RowIndex].Value);

                                try {
                                    if (string.IsNullOrEmpty(sPath.Trim()))
                                        sPath = Convert.ToString(sgFiles[7, e.RowIndex].Value);                                                                        
                                } catch (Exception ex) { Manager.WriteLog("Excp- " + ex.Message.ToString(), 4); }

                                // Only three path types survive; any other value becomes "" so
                                // MarkFilesForRetore updates by ID alone. For example, "Hyperv"
                                // with "disk1.vhdx" in column 2 gives "Hyperv-disk1.vhdx".
                                // "RSplit" gives "RSplit-" plus the column 4 date stamp, and "SQL
                                // Server" gives the same RSplit form only when column 7 reads
                                // "RSplit".
                                if (!string.IsNullOrEmpty(sPath))
                                {
                                    if (sPath == "Hyperv")
                                        sPath = sPath + "-" + Convert.ToString(sgFiles[2,e.RowIndex].Value);
                                    
                                    else if (sPath == "SQL Server")
                                    {
                                        // An exception while reading column 7 is swallowed here,
                                        // leaving sPath as "SQL Server", which MarkFilesForRetore
                                        // then treats as a plain path.
                                        try 
                                        {
                                            if (Convert.ToString(sgFiles[7, e.RowIndex].Value) == "RSplit")
                                                sPath = "RSplit-" + Convert.ToString(sgFiles[4, e.RowIndex].Value);                                                                                             
                                            else
                                                sPath = "";
                                        } 
                                        catch (Exception) { }
                                    }
                                    else if (sPath != "RSplit")
                                        sPath = "";
                                    else
                                        sPath = sPath + "-" + Convert.ToString(sgFiles[4, e.RowIndex].Value);                                    
                                }
                            } 
                            catch (Exception ex) { Manager.WriteLog("Excp- " + ex.Message.ToString(), 4); }

                            // Outside source-code runs the update goes to a new thread kept in
                            // thMain, and the handler continues without waiting for it; otherwise
                            // the update runs inline before the next step.
                            if (!Manager.RUN_Via_SourceCode) 
                            {
                                thMain = new Thread(() => MarkFilesForRetore(Convert.ToInt32(sgFiles[1, e.RowIndex].Value), "false", sPath));
                                thMain.Start();
                            } else {
                                MarkFilesForRetore(Convert.ToInt32(sgFiles[1, e.RowIndex].Value), "false", sPath);
                            }

                            // Stripping the "Hyperv-" prefix hands CheckHypeVDependentFile the
                            // bare file name from column 2, with false as the mark state to match
                            // the unmark above.
                            if (!string.IsNullOrEmpty(sPath))
                            {
                                // To process the dependent files of Hyper-V VHDs (Children files), if available
                                // Check HyperV First
                                if (sPath.StartsWith("Hyperv-"))
                                    CheckHypeVDependentFile(false, sPath.Replace("Hyperv-", ""), Convert.ToInt32(sgFiles[1,e.RowIndex].Value), "");
                            }

                            // Grid_RowClick is raised here and stays raised until the header
                            // checkbox has been synced further down.
                            Manager.Grid_RowClick = true;
                                                        
                            try 
                            {
                                // The dtFiles row is found by catalog ID plus the column 4 date
                                // stamp, because an ID alone can match several rows. If more than
                                // one row still matches, SingleOrDefault throws, the catch logs
                                // it, and no dtFiles value is changed.
                                DateTime sDtStamp = Convert.ToDateTime(sgFiles[4, e.RowIndex].Value);

                                // CatID is read as Int32 for Access and as Int64 for other
                                // database types; Field<T> must match the column's real type, or
                                // the cast throws and is logged by the catch below.
                                if (DBConn.DB_Type == (int)DB_TYPE.Access)
                                {
                                    DataRow row = dtFiles.AsEnumerable().Where(r => r.Field<Int32>("CatID") == lngID).SingleOrDefault(r => r.Field<DateTime>("DateStamp") == sDtStamp);

                                    if (row != null)
                                    {
                                        // Column 0 of dtFiles carries the row's selection state,
                                        // so the grid's data source reflects the unmark.
                                        row[0] = false;
                                    }
                                }
                                else
                                {
                                    DataRow row = dtFiles.AsEnumerable().Where(r => r.Field<Int64>("CatID") == lngID).SingleOrDefault(r => r.Field<DateTime>("DateStamp") == sDtStamp);

                                    if (row != null)
                                    {
                                        row[0] = false;
                                    }
                                }
                                                                
                                dtFiles.Rows[e.RowIndex].ItemArray[0] = !checkboxHeader.Checked;
                            }
                            catch (Exception ex) { Manager.WriteLog("Excp(sgFiles_CellContentClick) - " + ex.Message.ToString()); }

                            ((CheckBox)sgFiles.Controls.Find("cbSelect", true)[0]).Checked = false;
                        }
                        else
                        {
                            // This branch mirrors the one above with the opposite state. Here
                            // dtFiles is set to true before MarkFilesForRetore is called with
                            // "true", the reverse of the order used for unmarking.
                            Manager.Grid_ProcessA = true;
                            
                            lngID = Convert.ToInt32(sgFiles[1, e.RowIndex].Value);                            
                            Manager.WriteLog("ID : " + lngID);
                                                        
                            try 
                            {
                                // Same path-type resolution as in the unmark branch: column 6,
                                // then column 7 if blank, reduced to a "Hyperv-", "RSplit-" or
                                // empty key.
                                sPath = Convert.ToString(sgFiles[6, e.RowIndex].Value);

                                try {
                                    if (string.IsNullOrEmpty(sPath.Trim()))
                                        sPath = Convert.ToString(sgFiles[7, e.RowIndex].Value);
                                    
                                } catch (Exception ex) { Manager.WriteLog("Excp- " + ex.Message.ToString(), 4); }

                                if (!string.IsNullOrEmpty(sPath))
                                {
                                    if (sPath == "Hyperv")
                                    {
                                        sPath = sPath + "-" + Convert.ToString(sgFiles[2, e.RowIndex].Value);                                        
                                    }
                                    else if (sPath == "SQL Server")
                                    {
                                        try
                                        {
                                            if (Convert.ToString(sgFiles[7, e.RowIndex].Value) == "RSplit")
                                            {
                                                sPath = "RSplit-" + Convert.ToString(sgFiles[4, e.RowIndex].Value);                                                                                                
                                            }
                                            else
                                            {
                                                sPath = "";
                                            }
                                        }
                                        catch (Exception) { }
                                    }
                                    else if (sPath != "RSplit") {
                                        sPath = "";                                        
                                    }
                                    else
                                    {
                                        sPath = sPath + "-" + Convert.ToString(sgFiles[4, e.RowIndex].Value);                                        
                                    }
                                }
                            } 
                            catch (Exception ex) { Manager.WriteLog("Excp- " + ex.Message.ToString(), 4); }

                            try 
                            {
                                // Uses the same ID and date stamp lookup as the unmark branch, but
                                // stores true in the first column of the matching dtFiles row.
                                DateTime sDtStamp = Convert.ToDateTime(sgFiles[4, e.RowIndex].Value);

                                if (DBConn.DB_Type == (int)DB_TYPE.Access)
                                {
                                    DataRow row = dtFiles.AsEnumerable().Where(r => r.Field<Int32>("CatID") == lngID).SingleOrDefault(r => r.Field<DateTime>("DateStamp") == sDtStamp);

                                    if (row != null)
                                    {
                                        row[0] = true;
                                    }
                                }
                                else
                                {
                                    DataRow row = dtFiles.AsEnumerable().Where(r => r.Field<Int64>("CatID") == lngID).SingleOrDefault(r => r.Field<DateTime>("DateStamp") == sDtStamp);

                                    if (row != null)
                                    {
                                        row[0] = true;
                                    }
                                }
                                
                                dtFiles.Rows[e.RowIndex].ItemArray[0] = !checkboxHeader.Checked;
                            } 
                            catch (Exception ex) { Manager.WriteLog("Excp(sgFiles_CellContentClick) - " + ex.Message.ToString()); }
                            
                            // "true" becomes -1 in the [Restore] column inside MarkFilesForRetore;
                            // as above, the call runs on thMain unless RUN_Via_SourceCode is set.
                            if (!Manager.RUN_Via_SourceCode) 
                            {
                                thMain = new Thread(() => MarkFilesForRetore(Convert.ToInt32(sgFiles[1, e.RowIndex].Value), "true", sPath));
                                thMain.Start();
                            } else {
                                MarkFilesForRetore(Convert.ToInt32(sgFiles[1, e.RowIndex].Value), "true", sPath);
                            }
                            
                            // Dependent Hyper-V files are marked with true, matching the parent
                            // file just marked.
                            if (!string.IsNullOrEmpty(sPath))
                            {
                                // To process the dependent files of Hyper-V VHDs (Children files), if available
                                // Check HyperV First
                                if (sPath.StartsWith("Hyperv-"))
                                    CheckHypeVDependentFile(true, sPath.Replace("Hyperv-", ""), Convert.ToInt32(sgFiles[1,e.RowIndex].Value), "");
                            }
                        }

                        // Clears the shared Grid_ProcessB flag once either the mark or the unmark
                        // branch has finished.
                        Manager.Grid_ProcessB = false;

                        // The marked count is recounted after the update is queued, on its own
                        // thread stored in thMain unless RUN_Via_SourceCode is set.
                        if (!Manager.RUN_Via_SourceCode)  {
                            thMain = new Thread(() => get_Marked_Count_Grid());
                            thMain.Start();
                        } else {
                            get_Marked_Count_Grid(); 
                        }
                        
                        // Lets pending window messages run before the rows are scanned for the
                        // header checkbox state.
                        Application.DoEvents();

                        try
                        {
                            // The header checkbox ends up checked only if every row's edited value
                            // converts to true; the scan stops at the first false. An empty grid
                            // leaves it checked, and a row whose value fails to convert is logged
                            // and skipped, so it counts as checked.
                            bool isChecked2 = true;
                            foreach (DataGridViewRow row in sgFiles.Rows) // Loop through all rows
                            {
                                try {
                                    var checkStatus = Convert.ToBoolean(row.Cells[0].EditedFormattedValue);
                                    if (checkStatus != true) {
                                        isChecked2 = false;
                                        break;
                                    }
                                }
                                catch (Exception ex) { Manager.WriteLog("Excp- " + ex.Message.ToString(), 4); }
                            }
                            
                            // Grid_RowClick is true only for the time of the header assignment and
                            // is lowered right after, so the flag is false once the handler ends
                            // normally.
                            Manager.Grid_RowClick = true;
                            checkboxHeader.Checked = isChecked2;
                            Manager.Grid_RowClick = false;
                        } catch (Exception ex) { Manager.WriteLog("Excp- " + ex.Message.ToString(), 4); }
                    }
                }
                catch (Exception ex) { 
                    Manager.WriteLog("Excp(sgFiles_CellContentClick) - " + ex.Message.ToString()); 
                }
                finally
                {
                                                                                                                
                }
            }

            // This is to mark all files as Unmarked for default
            private void Grid_UncheckAll()
            {
                // Clears the restore marks on every catalog row and then recounts.
                long iCounter = 0;

                try 
                {
                    Manager.WriteLog("Calling Grid_UncheckAll()...");

                    // Both 1 and -1 count as marked in [RESTORE], so both are reset to 0, and
                    // [RStatus] is zeroed on the same rows.
                    string sQuery = "UPDATE [CATALOG] SET [RESTORE] = 0, [RStatus] = 0 WHERE (([RESTORE] = 1) OR ([RESTORE] = -1))";
                    
                    iCounter = set_Data(sQuery);

                    // Recounts on the calling thread, after the UPDATE has run.
                    get_Marked_Count_Grid();
                }
                catch (Exception ex) { Manager.WriteLog("Excp(Grid_UncheckAll) - " + ex.Message.ToString(), 0); }
            }


            // To check the Cell Click Event when Cell is Clicked and Tool Tip Message to be shown
            private void sgFiles_CellToolTipTextNeeded(object sender, DataGridViewCellToolTipTextNeededEventArgs e)
            {
                // Any exception is swallowed and leaves no tooltip text, for example a header cell
                // with row index -1 or a cell whose Value is null.
                try {
                    Manager.WriteLog("sgFiles_CellToolTipTextNeeded", 4);

                    // Column 2 is the file name and column 5 the server; when both tests pass, the
                    // column 5 text is the one left in the tooltip.
                    if (sgFiles.Rows[e.RowIndex].Cells[2].Value.ToString() == "") // Filename
                        e.ToolTipText = sgFiles.Rows[e.RowIndex].Cells[2].Value.ToString();

                    if (sgFiles.Rows[e.RowIndex].Cells[5].Value.ToString() == "") // Server
                        e.ToolTipText = sgFiles.Rows[e.RowIndex].Cells[5].Value.ToString();

                } catch (Exception) { }
            }


            // To mark or unmark particular file (or) entire folder based on the user's selections
            private void MarkFilesForRetore(long lngID, string sStatus, string sPath)
            {
                try {
                    // A call with no ID and no path has nothing to update and returns at once,
                    // with Grid_ProcessA still set.
                    if (lngID == 0 && string.IsNullOrEmpty(sPath))
                        return;

                    Manager.WriteLog("MarkFilesForRetore()- " + sStatus);

                    // Replace removes every "Data Files\" in the path, not only a leading one; for
                    // example "Data Files\Reports\a.doc" becomes "Reports\a.doc".
                    if (sPath.StartsWith("Data Files\\"))
                        sPath = sPath.Replace("Data Files\\", "");

                    // Any casing of "true" maps to -1 (marked); every other value maps to 0
                    // (unmarked).
                    if (sStatus.ToUpper() == "TRUE") sStatus = "-1";
                    else sStatus = "0";

                    string sQuery = "";

                    // An "RSplit-" key selects rows by their date stamp rather than by file name.
                    if (sPath.Contains("RSplit-"))  // RSplit
                    {
                        string sTemp = sPath.Replace("RSplit-", "");

                        // The date stamp is written as a literal in the database's own form:
                        // "RSplit-X" gives #X# for Access and 'X' for other types, with any single
                        // quote doubled.
                        if (DBConn.DB_Type == (int)DB_TYPE.Access) 
                            sTemp = "#" + sTemp + "#";
                        else
                            sTemp = "'" + sTemp.Replace("'", "''") + "'";

                        // With a positive ID, only the RSplit rows of that BBCatID at that date
                        // stamp change; without one, every row with BBCatID above 0 at that date
                        // stamp changes.
                        if (lngID > 0)
                            sQuery = "UPDATE [CATALOG] SET [Restore] = " + sStatus + " WHERE BBCatID > 0 AND [DateStamp] = " + sTemp + " AND BBCatID = " + lngID;
                        else                        
                            sQuery = "UPDATE [CATALOG] SET [Restore] = " + sStatus + " WHERE BBCatID > 0 AND [DateStamp] = " + sTemp;                        
                    }
                    else
                    {
                        // A positive ID updates that single row. Otherwise a non-empty path sets
                        // -1 on every row whose Filename starts with it, with quotes doubled, so
                        // "C:\Data" also matches "C:\Data\x.txt" and "C:\Database".
                        if (lngID > 0)
                            sQuery = "UPDATE [CATALOG] SET [Restore] = " + sStatus + " WHERE [ID] = " + lngID;
                        else if (!string.IsNullOrEmpty(sPath))
                            sQuery = "UPDATE [CATALOG] SET [Restore] = -1 WHERE [Filename] LIKE '" + sPath.Replace("'", "''") + "%'";                        
                    }

                    Manager.WriteLog("sQuery - " + sQuery);

                    // Runs the built statement through set_Data on the current thread, whether
                    // that is thMain or the caller.
                    set_Data(sQuery);
                }
                catch (Exception ex) 
                { 
                    Manager.WriteLog("Error in MarkFilesForRetore() - " + ex.Message.ToString()); 
                }
                // This line sits outside the try, so Grid_ProcessA is cleared after both a
                // successful update and a logged failure.
                Manager.Grid_ProcessA = false;
            }


            // This method is used to Show All Files on click with sorted order
            private void btnGridSearch_Click(object sender, EventArgs e)
            {
                // Here we are Binding the Grid for the First time with Import DataTable,
                // and Making sure to Clear the Already Loaded DataTable and Grid (if any).

                try
                {
                    // The loop rebinds the grid at most once more. If a non-empty search finds
                    // nothing and the user accepts the message, the search text is cleared and the
                    // unfiltered data is bound again.
                    try
                    {
                        bool bRetrySearch;

                        do
                        {
                            bRetrySearch = false;

                            // Navigation stays disabled while the grid is rebuilt, and is enabled
                            // again only when the filtered table has rows.
                            Grid_Navigation_Controls_Enable(false);

                            // Columns, data source, rows and the grid's binding list are all
                            // cleared, so nothing from an earlier bind remains.
                            sgFiles.Columns.Clear();
                            sgFiles.DataSource = null;
                            sgFiles.Rows.Clear();
                            sgFiles.Clear_BindingList();

                            DataTable dtFilter;

                            DateTime startTime;

                            DataTable dtNew;


                            startTime = DateTime.Now;

                            // A second clear with a refresh and a message pump runs only if rows
                            // are still present after the first clear.
                            if (sgFiles.Rows.Count > 0)
                            {
                                sgFiles.DataSource = null;
                                sgFiles.Rows.Clear();
                                sgFiles.Clear_BindingList();

                                sgFiles.Refresh();
                                Application.DoEvents();
                            }
                                                    
                            Manager.WriteLog("BG 3", 4);

                            try
                            {
                                // Columns and the header checkbox are rebuilt only when dtFiles
                                // has rows. With an empty dtFiles the grid has no columns, and the
                                // column setup below throws into its empty catch.
                                if (dtFiles.Rows.Count > 0)
                                {
                                    sgFiles.Columns.Clear();
                                    Grid_Add_Columns();
                                    Add_Header_CheckBox();
                                    
                                    
                                    // The handler is detached before the header is reset to false,
                                    // so the reset does not fire it; it is attached again right
                                    // after the data is bound.
                                    checkboxHeader.CheckedChanged -= new System.EventHandler(checkboxHeader_CheckedChanged);
                                    
                                    checkboxHeader.Visible = true;
                                    checkboxHeader.Checked = false;
                                }
                            } catch (Exception ex) { Manager.WriteLog("Excp- " + ex.Message.ToString(), 4); }

                            // Make sure SuperGrid Columns are Binded properly with hidden Columns
                            sgFiles.AutoGenerateColumns = false;
                            
                            Application.DoEvents();
                            
                            // The grid's page size comes from the shared Manager.Grid_PageSize.
                            sgFiles.PageSize = Manager.Grid_PageSize;

                            try
                            {                            
                                // The column layout: 0 is the checkbox, 1 the catalog ID, 2 the
                                // file name, 3 to 5 are visible read-only data with column 4
                                // holding the date stamp, and 6 to 8 are hidden path-type fields
                                // that the click handler reads.
                                sgFiles.Columns[1].Visible = false;     // CatID, 
                                sgFiles.Columns[6].Visible = false;     // PathName, 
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

                                // Widths are in pixels; columns 1 and 5 to 8 keep the widths set
                                // when the columns were added.
                                sgFiles.Columns[0].Width = 80;
                                sgFiles.Columns[2].Width = 320;
                                sgFiles.Columns[3].Width = 90;
                                sgFiles.Columns[4].Width = 125;

                                sgFiles.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;                                                        
                                sgFiles.Columns[0].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                                
                                sgFiles.Columns[3].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                                sgFiles.Columns[3].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                                
                                sgFiles.Columns[4].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                                sgFiles.Columns[4].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

                                sgFiles.Columns[5].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleLeft;

                            }                       
                            catch { }
                            
                            dtNew = new DataTable();
                            // dtFiles itself is replaced by the copy sorted by Filename, so later
                            // code that reads dtFiles sees rows in that order.
                            dtFiles.DefaultView.Sort = "[Filename] ASC";
                            
                            dtNew = dtFiles.DefaultView.ToTable();
                            dtFiles = dtNew;

                            dtNew = null;
                                                                            
                            dtFilter = new DataTable();

                            // The filter is a substring match with single quotes doubled; for
                            // example, typing O'Neil gives [Filename] LIKE '%O''Neil%'. An empty
                            // or blank search box binds the whole sorted table.
                            DataView dv = new DataView(dtFiles);
                            dtFilter = dtFiles.DefaultView.ToTable();
                            
                            if (!string.IsNullOrEmpty(txtSearchFile.Text.Trim()))
                                dv.RowFilter = "[Filename] LIKE '%" + txtSearchFile.Text.Replace("'", "''") + "%'";

                            dtFilter = dv.ToTable();

                            // Check if grid is loaded previously, then clear DataSource and rows properly                        
                            
                            if (sgFiles != null) {
                                if (sgFiles.Rows.Count > 0) {
                                    sgFiles.DataSource = null;                                
                                    sgFiles.Rows.Clear();
                                }
                            }

                            // When called off the UI thread, only the paged bind is marshalled;
                            // ClearSelection and the handler attach run on the calling thread
                            // either way.
                            if (sgFiles.InvokeRequired)
                            {
                                sgFiles.Invoke((MethodInvoker)(() => sgFiles.SetPagedDataSource(dtFilter, bindingNavigator1)));
                                sgFiles.ClearSelection();           
                                
                                checkboxHeader.CheckedChanged += new System.EventHandler(checkboxHeader_CheckedChanged);
                            }
                            else
                            {
                                sgFiles.SetPagedDataSource(dtFilter, bindingNavigator1);
                                sgFiles.ClearSelection();                                                                                                              
                                
                                checkboxHeader.CheckedChanged += new System.EventHandler(checkboxHeader_CheckedChanged);
                            }
                            
                            // When nothing matches and the search box was already empty, the loop
                            // ends after the message with navigation still disabled.
                            if (dtFilter.Rows.Count == 0)
                            {
                                Manager.WriteLog(sGridSearch_NoData_Msg);
                                
                                if (MessageBox.Show(sGridSearch_NoData_Msg, "BelroDor", MessageBoxButtons.OK) == DialogResult.OK
                                    && !string.IsNullOrEmpty(txtSearchFile.Text.Trim()))
                                {                                                                
                                    txtSearchFile.Text = ""; 
                                    bRetrySearch = true;
                                }
                            }
                            else
                                Grid_Navigation_Controls_Enable(true);                        
                        } while (bRetrySearch);

                        Manager.WriteLog("BG 8.5", 4);

                        try
                        {
                            // The pager setup runs only when the table's row count differs from
                            // Counters.Files_Selected, and it is queued to the UI thread.
                            if (dtFiles.Rows.Count != Counters.Files_Selected)
                            {
                                this.BeginInvoke(new Action(() =>
                                {
                                    try
                                    {                                   

                                        // Integer division gives the number of full pages; for
                                        // example, 2500 rows with a page size of 1000 give 2. A
                                        // page size of 0 throws and is logged by the catch below.
                                        iCustom_GridCounter = dtFiles.Rows.Count /  Manager.Grid_PageSize;
                                        
                                        // Removing and then adding each handler leaves exactly one
                                        // subscription, however many times the grid is rebound.
                                        bindingNavigatorMoveNextItem.Click -= bindingNavigatorMoveNextItem_Click;
                                        bindingNavigatorMoveNextItem.Click += bindingNavigatorMoveNextItem_Click;
                                        bindingNavigatorMovePreviousItem.Click -= bindingNavigatorMovePreviousItem_Click;
                                        bindingNavigatorMovePreviousItem.Click += bindingNavigatorMovePreviousItem_Click;

                                        // Runs the next-page handler and then the previous-page
                                        // handler once each, in that order.
                                        bindingNavigatorMoveNextItem_Click(bindingNavigator1, EventArgs.Empty);
                                        bindingNavigatorMovePreviousItem_Click(bindingNavigator1, EventArgs.Empty);
                                    }
                                    catch (Exception ex) { Manager.WriteLog("Excp(BindGrid_NEW(2)) - " + ex.Message.ToString()); }
                                }));
                            }
                        }
                        catch { }


                        Manager.WriteLog("BG 11 - " + dtFiles.Rows.Count, 4);


                        // Batch buttons, also gated on the same count check: fewer rows than
                        // Grid_BatchSize hides Next and shows Previous. Previous is then hidden
                        // again if lngMinCatID is below the batch size, and iGridBatch_Counter has
                        // the last word. For example, with a batch size of 5000, 3200 rows and a
                        // counter of 1, Next is hidden and Previous shown.
                        if (Manager.Status == "GE-NextBatch")
                        {
                            Manager.WriteLog("BG-Batch-1", 4);

                            if (dtFiles.Rows.Count != Counters.Files_Selected)
                            {
                                this.BeginInvoke(new Action(() =>
                                {
                                    Manager.WriteLog("BG-Batch-2", 4);

                                    if (dtFiles.Rows.Count < Manager.Grid_BatchSize)
                                    {
                                        btnNextBatch.Visible = false;
                                        btnPrevBatch.Visible = true;
                                    }
                                    else
                                    {
                                        btnNextBatch.Visible = true;
                                    }

                                    Manager.WriteLog("BG-Batch-3(Min) - " + lngMinCatID, 4);

                                    
                                    // This hide is overridden right below whenever
                                    // iGridBatch_Counter is 0 or more; only a negative counter
                                    // keeps its result.
                                    if (btnPrevBatch.Visible && lngMinCatID < Manager.Grid_BatchSize)
                                    {
                                        btnPrevBatch.Visible = false;
                                    }                                    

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
                            // The same batch-button logic as the GE-NextBatch branch, but any
                            // exception while queuing it is swallowed so the ForceRestart step
                            // still runs.
                            try
                            {
                                Manager.WriteLog("BG-Batch-1", 4);

                                if (dtFiles.Rows.Count != Counters.Files_Selected)
                                {
                                    this.BeginInvoke(new Action(() =>
                                    {
                                        Manager.WriteLog("BG-Batch-2", 4);

                                        if (dtFiles.Rows.Count < Manager.Grid_BatchSize)
                                        {
                                            btnNextBatch.Visible = false;
                                            btnPrevBatch.Visible = true;
                                        }
                                        else
                                        {
                                            btnNextBatch.Visible = true;
                                        }
                                                
                                        Manager.WriteLog("BG-Batch-3(Min) - " + lngMinCatID, 4);

                                        if (btnPrevBatch.Visible && lngMinCatID < Manager.Grid_BatchSize)
                                        {
                                            btnPrevBatch.Visible = false;
                                        }


                                        Manager.WriteLog("BG-Batch-4 - " + iGridBatch_Counter, 4);

                                        if (iGridBatch_Counter > 0) {
                                                btnPrevBatch.Visible = true;                                            
                                        }
                                        else if (iGridBatch_Counter == 0) {
                                            btnPrevBatch.Visible = false;                                            
                                        } 
                                    }));
                                }
                            }
                            catch { }

                            // On a forced restart the grid is re-enabled and SubStatus records
                            // that the resume can start.
                            if (Manager.ForceRestart)
                            {
                                sgFiles.Enabled = true;
                                Manager.SubStatus = "Start ForceResume";
                            }
                        }
                                                
                        Manager.WriteLog("BG 12", 4);

                        this.BeginInvoke(new Action(() =>
                        {
                            if (btnNextBatch.Visible) {
                                // With Next visible, the navigator sits at x 443 and Previous at
                                // 362. Without it, both move right by about 80 pixels into the
                                // freed space.
                                bindingNavigator1.Location = new Point(443, 456);

                                if (btnPrevBatch.Visible)
                                    btnPrevBatch.Location = new Point(362, 457);
                            }
                            else
                            {
                                bindingNavigator1.Location = new Point(524, 456);

                                if (btnPrevBatch.Visible)
                                    btnPrevBatch.Location = new Point(442, 457);
                            }
                            
                            if (bPrevClick || bNextClick)
                            {
                                // This sleep runs inside BeginInvoke, so it blocks the UI thread
                                // for one second before the batch buttons are re-enabled after a
                                // Previous or Next click.
                                System.Threading.Thread.Sleep(1000);

                                if (btnNextBatch.Visible)
                                    btnNextBatch.Enabled = true;

                                if (btnPrevBatch.Visible)
                                    btnPrevBatch.Enabled = true;

                                Manager.SubStatus = "NB-End";                                    
                            }
                        }));

                        try
                        {
                            this.BeginInvoke(new Action(() =>
                            {
                                // The search box is enabled only when the bound grid shows at
                                // least one row, and this runs after the earlier queued updates.
                                txtSearchFile.Enabled = false;

                                if (sgFiles != null) {
                                    if (sgFiles.Rows.Count > 0) {
                                        txtSearchFile.Enabled = true;
                                    }
                                }
                            }));
                        }
                        catch { }
                                                                        
                        // SubStatus reports completion for the current Status; for BIND-GRID and
                        // Grid Header Events it does so only when bBindingGrid is false.
                        if (Manager.Status == "GRID-FILTER")
                            Manager.SubStatus = "BindGrid Complete";

                        if (Manager.Status == "GE-NextBatch")
                            Manager.SubStatus = "NB-End";

                        if (Manager.Status == "BIND-GRID") {
                            if (!bBindingGrid)
                                Manager.SubStatus = "BindGrid Complete";

                            this.BeginInvoke(new Action(() =>
                            { 
                            }));
                        }

                        if (Manager.Status == "Grid Header Events") {
                            if (!bBindingGrid)
                                Manager.SubStatus = "BindGrid Complete";
                        }
                    }
                    catch (Exception ex) {  Manager.WriteLog("Excp(btnGridSearch_Click) - " + ex.Message.ToString()); }
                }
                finally
                {
                    // Runs even after an exception, so focus always returns to the search box.
                    txtSearchFile.Focus();
                }
            }


            private void BindGrid(bool bChecked)
            {
                try
                {
                    // ToList forces the lazy Select, whose lambda does the assignment; without it
                    // no row would change. A true argument clears every selected row, and a false
                    // argument selects every unselected row. A null "Select" value throws and is
                    // swallowed by the empty catch.
                    if (bChecked)
                        dtFiles.AsEnumerable().Where(row => row.Field<Boolean>("Select")).Select(b => b["Select"] = false).ToList();
                    else
                        dtFiles.AsEnumerable().Where(row => !row.Field<Boolean>("Select")).Select(b => b["Select"] = true).ToList();

                    // The grid is rebound from the updated dtFiles, then the selection is cleared
                    // and the marked count refreshed on the current thread.
                    GridBindingAndPagination(bChecked);

                    sgFiles.ClearSelection();
                    get_Marked_Count_Grid();
                }
                catch (Exception) { }
            }


            private void UpdateDBUsingAdapter()
            {
                try
                {
                    using (SqlConnection Conn = new SqlConnection(DBConn.Conn_String)) { }
                }
                catch (Exception) {  }
            }


            private void UpdateFinalSelectionToDB()
            {
                string sStatus = "";
                try
                {
                    if (dtFiles != null)
                    {
                        if (dtFiles.Rows.Count > 0)
                        {
                            // A selected row is written as -1 (marked) on every database type.
                            sStatus = "-1";

                            // The query is lazy: Count enumerates it once, and Parallel.ForEach
                            // enumerates it again.
                            var q = from r in dtFiles.AsEnumerable().Cast<DataRow>()
                                    where r.Field<bool>("Select")
                                    select r;

                            if (q.Count() > 0)
                            {

                                // Rows are written concurrently, so set_Data is called from
                                // several threads at once. Only selected rows are written, always
                                // as -1, and unselected rows are left untouched in [CATALOG].
                                Parallel.ForEach(q, SelectedFile =>
                                {
                                    try
                                    {
                                        string sQuery = "";

                                        // A CatID outside the Int32 range throws here, and that
                                        // row is skipped without any log entry.
                                        Int64 sSQLID = Convert.ToInt32(SelectedFile["CatID"].ToString());
                                        string sPlugIn = SelectedFile["PlugIn"].ToString();

                                        // 1) Update the Value in [CATALOG] table in Restore Column
                                        if (!string.IsNullOrEmpty(sPlugIn) && sPlugIn.Trim().ToLower() == "rsplit")
                                            sQuery = "UPDATE [CATALOG] SET [RESTORE] = " + sStatus + " WHERE [BBCatID] = " + sSQLID;
                                        else
                                            sQuery = "UPDATE [CATALOG] SET [RESTORE] = " + sStatus + " WHERE [ID] = " + sSQLID;

                                        set_Data(sQuery);

                                    }
                                    catch (Exception) { }
                                });
                            }
                        }                    
                    }
                }
                catch (Exception) {  }
            }
    }
}
