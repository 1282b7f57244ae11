/*
 * Searches the catalog of files marked for deletion and shows the matches in the paged grid
 * sgFiles. It also handles the selection tree's expand, collapse and check events, the
 * restore-location checkbox, and a Google Drive credential and connection check. Pressing Enter in
 * txtSearchFile filters the rows already held in dtFiles when that table holds every selected
 * record. Otherwise it flags Manager.Status as "GRID-FILTER", and SearchFile_InGrid then queries
 * the database, rewrites each row's Filename, FullPath and FILES according to its PlugIn value,
 * sorts by Filename and binds the result. Both paths share dtFiles, the bGridSearchEvent guard,
 * and the order of unhooking checkboxHeader's CheckedChanged handler before setting it and hooking
 * it again after binding.
 */
using System;
using System.IO;
using System.Data;
using System.Threading;
using System.Windows.Forms;
using System.Data.SqlClient;





namespace FenneFen
{
    public partial class DeleteUI : Form
    {
        #region Search File In Grid...

        
        /// <summary>
        /// Runs the database search for txtSearchFile's text and rebuilds the grid. It clears the
        /// grid and dtFiles' rows, runs the query on a worker thread and waits for it to finish,
        /// then rewrites each returned row per plugin type. It then sorts by Filename, binds a
        /// paged view and updates the batch navigator. If nothing matches, it shows
        /// sGridSearch_NoData_Msg, clears the search box and reloads the normal grid through
        /// BindGrid_NEW(false). Any exception is logged, and bGridSearchEvent is always reset to
        /// false at the end.
        /// </summary>
        public void SearchFile_InGrid()
        {
            try
            {
                Manager.WriteLog("Calling SearchFile_InGrid()...");

                // With bLoadCustom the status text comes from the language file through
                // getcultureText, with the English words as the fallback; otherwise the English
                // text is used directly.
                if (bLoadCustom)
                    AddStatus(this.getcultureText(langfile, "GarleVik", "statusMSG42", "Searching a file from") + " " + Counters.Files_Selected + " " + this.getcultureText(langfile, "GarleVik", "statusMSG43", "records."));
                else
                    AddStatus("Searching a file from " + Counters.Files_Selected + " records.");

                // Marks a search as running, so txtSearchFile_KeyDown refuses a second Enter until
                // this method clears the flag at the end. DoEvents then lets the status line
                // repaint before the grid is emptied.
                bGridSearchEvent = true;
                Application.DoEvents();

                // The grid's columns, data source, rows and binding list are all dropped before
                // the query, so no columns or rows from the previous binding remain once the new
                // data is bound.
                this.sgFiles.Columns.Clear();
                sgFiles.DataSource = null;
                sgFiles.Rows.Clear();
                sgFiles.Clear_BindingList();
            
                DateTime dtStart = DateTime.Now;
                
                // DataTable.Clear removes only rows, so dtFiles keeps its columns and its identity
                // for the code that fills it again.
                if (dtFiles != null)
                {
                    if (dtFiles.Rows.Count > 0)
                        dtFiles.Clear();
                }

                if (sgFiles.Rows.Count > 0)
                {
                    sgFiles.DataSource = null;
                    sgFiles.Rows.Clear(); 
                    sgFiles.Clear_BindingList();
                    sgFiles.Refresh();
                    Application.DoEvents();
                }
                
                string strSQL = "";
                string strWHERE = "";
                // Two SQL dialects are built. The Access branch reads the flat FullCatalog table,
                // and the other branch reads Catalog joined to LongPaths256.
                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS) //SQL...
                {
                    // The trimmed search text becomes a contains-pattern with single quotes
                    // doubled so it stays inside the literal; for example O'Brien becomes LIKE
                    // '%O''Brien%'.
                    strWHERE = " AND ([Origname] LIKE '%" + this.txtSearchFile.Text.Trim().Replace("'", "''") + "%') ";
                    // TOP Grid_BatchSize caps how many rows one search returns. [Delete] = -1 is
                    // how Access stores a true Yes/No value, and only rows with Status 2 are
                    // returned. Filename and FILES come back empty and are filled in by the
                    // per-row pass below.
                    strSQL = "Select TOP " + Manager.Grid_BatchSize + " [Delete] AS [Select], [ID] AS CatID, '' AS [Filename], [Origname] AS FullPath, [DateStamp],  PlugIn, '' AS FILES FROM [FullCatalog] "
                           + " WHERE [Delete] = -1 "
                           + " AND [Status] = 2 "
                           + strWHERE
                           + " ORDER BY [ID], [Origname]";
                }
                else
                {
                    // The filter tests the same path the select list builds. When the row has a
                    // long-path entry (LPathID > 0) from the same SetNameID, the path is
                    // SourceFolder + '\' + SourceFile; otherwise it is Catalog.Filename. The N
                    // prefix keeps the pattern a Unicode literal.
                    strWHERE = " AND ((CASE WHEN C.LPathID > 0 AND C.SetNameID = L.SetNameID THEN (L.SourceFolder + '\\' + L.SourceFile) ELSE C.[Filename] END) LIKE N'%" + this.txtSearchFile.Text.Trim().Replace("'", "''") + "%') ";
                    // The LEFT OUTER JOIN keeps catalog rows that have no LongPaths256 entry; for
                    // those, L's columns are NULL, the CASE condition fails and C.[Filename] is
                    // used. Here [Delete] = 1 is the bit-true value.
                    strSQL = "SELECT TOP " + Manager.Grid_BatchSize + " [Delete] AS [Select], [ID] AS CatID, '' AS [FILENAME], "
                                + " CASE WHEN C.LPathID > 0 AND C.SetNameID = L.SetNameID THEN (L.SourceFolder + '\\' + L.SourceFile) "
                                + " ELSE C.[Filename]"
                                + " END AS FullPath, [DateStamp], PlugIn, '' AS FILES "
                                + " FROM [Catalog] C "
                                + " LEFT OUTER JOIN LongPaths256 AS L ON C.LPathID = L.LPathID "
                                + " WHERE ([Delete] = 1) "
                                + " AND ([Status] = 2) "
                                + strWHERE
                                + " ORDER BY C.[ID], [FullPath] ";
                }

                // startThread receives the SQL text. Join blocks this thread until startThread
                // returns, so everything below sees whatever it produced in dtFiles.
                th_BindTreeView = new Thread(new ParameterizedThreadStart(startThread));
                th_BindTreeView.Start(strSQL);
                th_BindTreeView.Join();

                //ADD NORMAL FILES RECORDS TO THE GRID ALSO...
                try
                {
                    DataTable dtData = new DataTable();
                    if (dtData != null)
                    {
                        if (dtData.Rows.Count > 0)
                        {
                            for (int iNormalFiles = 0; iNormalFiles < dtData.Rows.Count; iNormalFiles++)
                            {
                                DataRow newRow = dtFiles.NewRow();
                                newRow[0] = true;
                                newRow[1] = dtData.Rows[iNormalFiles]["CATID"];
                                newRow[2] = dtData.Rows[iNormalFiles]["ORIGNAME"];
                                newRow[3] = dtData.Rows[iNormalFiles]["ORIGNAME"];
                                newRow[4] = dtData.Rows[iNormalFiles]["DATESTAMP"];
                                newRow[5] = "Full Image Backup";     //PLUGIN..
                                newRow[6] = dtData.Rows[iNormalFiles]["ORIGNAME"];     //FILES..
                                dtFiles.Rows.Add(newRow);
                                dtFiles.AcceptChanges();
                            }
                        }
                    }
                }
                catch { }

                Manager.WriteLog("GridSearchEvent(SFG) - " + bGridSearchEvent.ToString());
                // Rows are processed only when the guard is still set. If no rows are returned,
                // the guard decides between the no-match prompt and the plain status update
                // further down.
                if (dtFiles != null && dtFiles.Rows.Count > 0 && bGridSearchEvent)
                {
                    // The list of catalog IDs in the grid is rebuilt from this result. lngMinCatID
                    // and lngMaxCatID are zeroed here and not set again in this method.
                    lstCatIDs_In_Grid.Clear();
                    lngMaxCatID = 0;
                    lngMinCatID = 0;
                    foreach (DataRow dr in dtFiles.Rows)
                    {
                        try
                        {
                            // If CatID cannot be converted, the exception skips the rest of this
                            // row, is logged by the row's outer catch, and the loop continues with
                            // the next row.
                            lstCatIDs_In_Grid.Add(Convert.ToInt32(dr["CatID"]));
                            string strFull_FileName = "", strFullPath = "";
                            try
                            {
                                // For "Full Image Backup" rows strFull_FileName keeps the whole
                                // path; for other rows it is just the last path segment.
                                // strFullPath always keeps the untouched path for the Hyperv
                                // branch.
                                if (Convert.ToString(dr["PlugIn"]) == "Full Image Backup")
                                    strFull_FileName = Convert.ToString(dr["FullPath"]);
                                else
                                    strFull_FileName = Path.GetFileName(Convert.ToString(dr["FullPath"]));
                                strFullPath = Convert.ToString(dr["FullPath"]);
                                // DataTable column lookup ignores case when there is no exact
                                // match, so "FILENAME", "Filename" and "Fullpath" all address the
                                // query's Filename and FullPath columns.
                                dr["FILENAME"] = Path.GetFileName(Convert.ToString(dr["FullPath"]));
                            }
                            catch { }

                            // This first rewrite applies to every row whose PlugIn is not empty
                            // and not exactly "Exchange Server". It copies the file name into
                            // Fullpath, stores strFull_FileName in FILES, and then sets Filename
                            // and Fullpath to FILES without its extension. The type-specific
                            // branches below may overwrite these values.
                            if (Convert.ToString(dr["PlugIn"]) != "" && Convert.ToString(dr["PlugIn"]) != "Exchange Server")
                            {
                                try
                                {
                                    dr["Fullpath"] = dr["Filename"];
                                    dr["FILES"] = strFull_FileName;
                                    string strTempFilename = dr["FILES"].ToString();
                                    try
                                    {
                                        // Cuts at the last dot, so "report.final.docx" becomes
                                        // "report.final". A name with no dot gives LastIndexOf -1,
                                        // Substring throws, and the catch keeps the full name.
                                        strTempFilename = strTempFilename.Substring(0, strTempFilename.LastIndexOf("."));
                                    }
                                    catch { }
                                    dr["Filename"] = strTempFilename;
                                    dr["Fullpath"] = strTempFilename;
                                }
                                catch { }
                            }

                            // FILES already holds the file name from the block above, so for
                            // example "Sales.rbsql" becomes "Sales" in both Filename and Fullpath.
                            if (Convert.ToString(dr["PlugIn"]) == "SQL Server")
                            {
                                try
                                {
                                    dr["Filename"] = dr["FILES"].ToString().Replace(".rbsql", "");
                                    dr["Fullpath"] = dr["Filename"].ToString();
                                }
                                catch { }
                            }
                            else if (Convert.ToString(dr["PlugIn"]) == "Full Image Backup")
                            {
                                try
                                {
                                    // For image backups Fullpath already holds the full path with
                                    // its extension removed, so Filename shows the same text.
                                    dr["Filename"] = dr["Fullpath"].ToString();
                                    Manager.WriteLog("dr[Filename] - " + dr["Filename"].ToString());
                                }
                                catch { }
                            }
                            else if (Convert.ToString(dr["PlugIn"]) == "Hyperv")
                            {
                                try
                                {
                                    dr["Fullpath"] = strFullPath;
                                    dr["Filename"] = strFullPath;

                                    // The path is split on backslashes and the segment two places
                                    // after the first one equal to "hyperv" (any case) is used.
                                    // For example "D:\Backups\HyperV\Host1\VM01\disk.vhdx" shows
                                    // VM01. If fewer than two segments follow it, indexing throws
                                    // and the catch blanks Filename.
                                    string[] full_filepath_split = strFullPath.Split('\\');
                                    for (int iPath_Level = 0; iPath_Level < full_filepath_split.Length; iPath_Level++)
                                    {
                                        if (full_filepath_split[iPath_Level].ToLower() == "hyperv")
                                        {
                                            // ASSUMING ITS SOURCE HYERV FOLDER PATH..
                                            dr["Filename"] = full_filepath_split[iPath_Level + 2];

                                            break;
                                        }
                                    }
                                }
                                catch { dr["Filename"] = ""; }
                            }
                            else if (Convert.ToString(dr["PlugIn"]) == "System State")
                            {
                                try
                                {
                                    // For System State, database-level Exchange and Active
                                    // Directory rows, the plugin label itself is shown as the
                                    // name. "Exchange Server-Database Level" is tested before the
                                    // general Contains("Exchange Server") branch, so such rows
                                    // never reach that branch.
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
                                // For "Exchange Server" rows, Filename is the file name up to the
                                // first '#', and Fullpath is the folder from "Exchange Server"
                                // onward. For example "D:\Store\Exchange
                                // Server\Mailbox\Inbox\msg.eml#12" gives Filename "msg.eml" and
                                // Fullpath "Exchange Server\Mailbox\Inbox". If the marker is
                                // absent, IndexOf returns -1, the +1 makes it 0 and the whole
                                // folder path is kept.
                                try
                                {
                                    dr["FILES"] = strFull_FileName;
                                    string strTempFilename = dr["FILES"].ToString();
                                    if (strTempFilename.Contains("#"))
                                        strTempFilename = strTempFilename.Substring(0, strTempFilename.IndexOf('#'));
                                    dr["Filename"] = strTempFilename;

                                    strTempFilename = dr["Fullpath"].ToString();
                                    strTempFilename = strTempFilename.Substring(0, strTempFilename.LastIndexOf("\\"));
                                    strTempFilename = strTempFilename.Substring(strTempFilename.IndexOf("\\Exchange Server\\") + 1);
                                    dr["Fullpath"] = strTempFilename;
                                }
                                catch { }
                            }
                            else
                                dr["PlugIn"] = "";
                        }
                        catch (Exception ex) { Manager.WriteLog("Excp(BindGrid_NEW(1)) - " + ex.Message.ToString()); }
                    }

                    try
                    {
                        // Columns are rebuilt and the header checkbox is added. Its CheckedChanged
                        // handler is detached before Checked is set to true, so this assignment
                        // does not run checkboxHeader_CheckedChanged; the handler is attached
                        // again after binding.
                        this.sgFiles.Columns.Clear();
                        Grid_Add_Columns();
                        this.Add_Header_CheckBox();
                        this.checkboxHeader.CheckedChanged -= new EventHandler(this.checkboxHeader_CheckedChanged);
                        this.checkboxHeader.Checked = true;
                    }
                    catch { }

                    this.sgFiles.Enabled = true;
                    this.btnDelete.Enabled = true;
                    this.sgFiles.AutoGenerateColumns = false;
                    this.bindingNavigator1.Enabled = true;
                    System.Windows.Forms.Application.DoEvents();
                    Manager.WriteLog("Files count(SFG) - " + dtFiles.Rows.Count);

                    // The page size must be set before SetPagedDataSource below so the binding
                    // splits the rows into pages of Grid_PageSize.
                    this.sgFiles.PageSize = Manager.Grid_PageSize;

                    #region Labels...

                    try
                    {
                        // Columns 1, 5 and 6 are hidden, column 0 is narrowed to 20 pixels, and
                        // columns 2 to 4 are shown read-only. An index that does not exist throws,
                        // and the catch skips the remaining column settings.
                        this.sgFiles.Columns[1].Visible = false;
                        this.sgFiles.Columns[5].Visible = false;
                        this.sgFiles.Columns[6].Visible = false;

                        this.sgFiles.Columns[0].Visible = true;
                        this.sgFiles.Columns[0].Width = 20;

                        this.sgFiles.Columns[2].Visible = true;
                        this.sgFiles.Columns[2].ReadOnly = true;

                        this.sgFiles.Columns[3].Visible = true;
                        this.sgFiles.Columns[3].ReadOnly = true;

                        this.sgFiles.Columns[4].Visible = true;
                        this.sgFiles.Columns[4].Width = 120;
                        this.sgFiles.Columns[4].ReadOnly = true;
                    }
                    catch{ }

                    #endregion

                    this.sgFiles.Visible = true;
                    this.btnDelete.Enabled = true;

                    //Re-Sort as per Filename...
                    DataTable dt = new DataTable();
                    // DefaultView.ToTable returns a new table in the view's sort order, and
                    // dtFiles is replaced by it. Any code holding the old table reference keeps
                    // the unsorted rows.
                    dtFiles.DefaultView.Sort = "[Filename] ASC";
                    dt = dtFiles.DefaultView.ToTable();
                    dtFiles = dt;
                    dt = null;

                    // Any rows left in the grid are dropped so the paged source below starts from
                    // an empty grid.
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
                        this.checkboxHeader.Visible = true;
                        Manager.WriteLog("bs.Count - " + this.sgFiles.bs.Count);
                    }
                    catch { }

                    Manager.WriteLog("Binding Grid(SFG)");

                    // When called off the UI thread, only the binding itself is marshalled through
                    // Invoke. ClearSelection and re-attaching the header handler then run on the
                    // calling thread.
                    if (this.sgFiles.InvokeRequired)
                    {
                        this.sgFiles.Invoke(new MethodInvoker(() => this.sgFiles.SetPagedDataSource(this.dtFiles, this.bindingNavigator1)));

                        //--> FIX: After binding data in grid all checkboxes are getting checked..
                        this.sgFiles.ClearSelection();
                        // The handler detached before the header was set to checked is attached
                        // again here, after binding, so later user clicks on the header reach
                        // checkboxHeader_CheckedChanged.
                        this.checkboxHeader.CheckedChanged += new EventHandler(this.checkboxHeader_CheckedChanged);
                    }
                    else
                    {
                        this.sgFiles.SetPagedDataSource(this.dtFiles, this.bindingNavigator1);

                        //--> FIX: After binding data in grid all checkboxes are getting checked..
                        this.sgFiles.ClearSelection();
                        this.checkboxHeader.CheckedChanged += new EventHandler(this.checkboxHeader_CheckedChanged);
                    }


                    #region Next Grid Batch...

                    //ENSURE NO TO GET MULTIPLE CALLS...
                    if (dtFiles.Rows.Count != Counters.Files_Selected)
                    {
                        try
                        {
                            this.BeginInvoke(((Action)(() =>
                            {
                                // The count shown is whole pages by integer division, so 230 rows
                                // with a page size of 100 shows "of 2".
                                iCustom_GridCounter = dtFiles.Rows.Count / Manager.Grid_PageSize;
                                this.bindingNavigatorCountItem.Text = "of " + iCustom_GridCounter;

                                // Each time this block runs, the click handlers are removed before
                                // being added again, so a later click fires them only once.
                                this.bindingNavigatorMoveNextItem.Click -= new System.EventHandler(this.bindingNavigatorMoveNextItem_Click);
                                this.bindingNavigatorMovePreviousItem.Click -= new System.EventHandler(this.bindingNavigatorMovePreviousItem_Click);
                                this.bindingNavigatorMoveNextItem.Click += new System.EventHandler(this.bindingNavigatorMoveNextItem_Click);
                                this.bindingNavigatorMovePreviousItem.Click += new System.EventHandler(this.bindingNavigatorMovePreviousItem_Click);
                                
                                // The Next handler and then the Previous handler are called
                                // directly once each, in that order, on the UI thread.
                                bindingNavigatorMoveNextItem_Click(bindingNavigator1, EventArgs.Empty);
                                bindingNavigatorMovePreviousItem_Click(bindingNavigator1, EventArgs.Empty);
                            })));
                        }
                        catch { }
                    }
  
                    // This step runs after every non-empty result. It hides both batch buttons
                    // and, when the status is GRID-FILTER, sets the sub-status to "Search
                    // Complete".
                    this.BeginInvoke(((Action)(() =>
                    {
                        //'NEXT' BATCH NOT CLEARING/RESETTING ISSUE... REMOVE NEXT BATCH BUTTON..
                        this.btnNextBatch.Visible = false;
                        this.btnPrevBatch.Visible = false;

                        if (Manager.Status == "GRID-FILTER")
                            Manager.SubStatus = "Search Complete";
                    })));

                    #endregion
                }
                else if (bGridSearchEvent)
                {
                    // This is the no-match path. Only the OK button is offered, so the search box
                    // is then cleared, the grid clearing is queued on the UI thread, the batch
                    // counters are zeroed and the normal grid is reloaded.
                    Manager.WriteLog("No items match your search");
                    if (MessageBox.Show(sGridSearch_NoData_Msg, "", MessageBoxButtons.OK) == DialogResult.OK)
                    {
                        txtSearchFile.Text = "";

                        this.BeginInvoke((Action)(() =>
                            {
                                sgFiles.DataSource = null;
                                sgFiles.Rows.Clear();
                                sgFiles.Columns.Clear();
                                sgFiles.Clear_BindingList();
                                Manager.WriteLog("Grid Cleared(SFG)");
                                sgFiles.Refresh();
                            }));

                        // The batch counter and CatID bounds go back to zero before
                        // BindGrid_NEW(false) runs, so the reload starts from the first batch.
                        iGridBatch_Counter = 0;
                        lngMinCatID = 0;
                        lngMaxCatID = 0;

                        BindGrid_NEW(false);
                    }
                }
                else
                {
                    // This path is reached when no rows were processed and the guard is already
                    // false. It only marks a GRID-FILTER search as complete.
                    this.BeginInvoke((Action)(() =>
                        {
                            if (Manager.Status == "GRID-FILTER")
                                Manager.SubStatus = "Search Complete";
                        }));

                    Application.DoEvents();
                }
            }
            catch (Exception ex) { Manager.WriteLog("Excp(SearchFile_InGrid) - " + ex.Message.ToString()); }
            // This line is outside the try, so the guard is released even after a logged
            // exception.
            bGridSearchEvent = false;
        }


        /// <summary>
        /// Handles Enter in the search box when the text is not blank and no search is running.
        /// When dtFiles already holds exactly Counters.Files_Selected rows, it filters those rows
        /// in memory and binds the filtered copy. When that count is zero, it shows the no-data
        /// prompt instead. When the counts differ, it flags Manager.Status as "GRID-FILTER" with
        /// the sub-status "Search From DB".
        /// </summary>
        private void txtSearchFile_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.KeyCode == Keys.Return)
                {
                    // The guard is raised before any work is done, so a second Enter while a
                    // search is in progress is ignored.
                    if (txtSearchFile.Text.Trim() != "" && !bGridSearchEvent)
                    {
                        bGridSearchEvent = true;
                        if (dtFiles != null)
                        {
                            // Equal counts mean every selected record is already loaded, so no
                            // database query is needed and the rows can be filtered locally.
                            if (dtFiles.Rows.Count == Counters.Files_Selected)
                            {
                                if (dtFiles.Rows.Count > 0)
                                {
                                    // The grid is emptied through BeginInvoke, so it runs after
                                    // the current UI message handling finishes.
                                    this.BeginInvoke((Action)(() =>
                                    {
                                        this.sgFiles.DataSource = null;
                                        this.sgFiles.Rows.Clear();
                                        this.sgFiles.Clear_BindingList();
                                        this.sgFiles.Refresh();
                                    }));

                                    try
                                    {
                                        this.sgFiles.Columns.Clear();
                                        Grid_Add_Columns();
                                        this.Add_Header_CheckBox();
                                        // As in SearchFile_InGrid, the header handler is detached
                                        // before Checked is set and attached again after binding,
                                        // so this setup does not fire it.
                                        this.checkboxHeader.CheckedChanged -= new EventHandler(this.checkboxHeader_CheckedChanged);
                                        this.checkboxHeader.Checked = true;
                                    }
                                    catch { }

                                    this.sgFiles.Enabled = true;
                                    this.btnDelete.Enabled = true;
                                    this.sgFiles.AutoGenerateColumns = false;
                                    this.bindingNavigator1.Enabled = true;
                                    System.Windows.Forms.Application.DoEvents();
                                    Manager.WriteLog("Files count(KeyDown) - " + dtFiles.Rows.Count);

                                    this.sgFiles.PageSize = Manager.Grid_PageSize;

                                    #region Labels...

                                    try
                                    {
                                        this.sgFiles.Columns[1].Visible = false;
                                        this.sgFiles.Columns[5].Visible = false;
                                        this.sgFiles.Columns[6].Visible = false;

                                        this.sgFiles.Columns[0].Visible = true;
                                        this.sgFiles.Columns[0].Width = 20;

                                        this.sgFiles.Columns[2].Visible = true;
                                        this.sgFiles.Columns[2].ReadOnly = true;

                                        this.sgFiles.Columns[3].Visible = true;
                                        this.sgFiles.Columns[3].ReadOnly = true;

                                        this.sgFiles.Columns[4].Visible = true;
                                        this.sgFiles.Columns[4].Width = 120;
                                        this.sgFiles.Columns[4].ReadOnly = true;
                                    }
                                    catch { }

                                    #endregion

                                    this.sgFiles.Visible = true;
                                    this.btnDelete.Enabled = true;

                                    DataTable dtFilter = new DataTable();
                                    DataView dv = new DataView(dtFiles);
                                    dtFilter = dtFiles.DefaultView.ToTable();
                                    // The local filter matches FullPath only, while the DB query
                                    // matches the original name. Typed *, %, [ and ] characters
                                    // are bracketed so they match literally.
                                    dv.RowFilter = "[FullPath] LIKE '%" + System.Text.RegularExpressions.Regex.Replace(txtSearchFile.Text.Replace("'", "''"), @"[\[\]\*%]", "[$0]") + "%'";

                                    // Only the filtered copy is bound, and dtFiles keeps every
                                    // row, so the next search filters the full set again. For
                                    // example, typing a*b produces [FullPath] LIKE '%a[*]b%'.
                                    dtFilter = dv.ToTable();

                                    if (sgFiles != null)
                                    {
                                        try
                                        {
                                            sgFiles.DataSource = null;
                                            sgFiles.Rows.Clear();
                                        }
                                        catch { }
                                    }

                                    try
                                    {
                                        this.checkboxHeader.Visible = true;
                                        Manager.WriteLog("bs.Count - " + this.sgFiles.bs.Count);
                                    }
                                    catch { }

                                    Manager.WriteLog("Binding Grid(KeyDown)");

                                    if (this.sgFiles.InvokeRequired)
                                    {
                                        // Binding goes through Invoke when this handler is not on
                                        // the grid's thread; otherwise SetPagedDataSource is
                                        // called directly.
                                        this.sgFiles.Invoke(new MethodInvoker(() => this.sgFiles.SetPagedDataSource(dtFilter, this.bindingNavigator1)));

                                        //--> FIX: After binding data in grid all checkboxes are getting checked..
                                        this.sgFiles.ClearSelection();
                                        this.checkboxHeader.CheckedChanged += new EventHandler(this.checkboxHeader_CheckedChanged);
                                    }
                                    else
                                    {
                                        this.sgFiles.SetPagedDataSource(dtFilter, this.bindingNavigator1);

                                        //--> FIX: After binding data in grid all checkboxes are getting checked..
                                        this.sgFiles.ClearSelection();
                                        this.checkboxHeader.CheckedChanged += new EventHandler(this.checkboxHeader_CheckedChanged);
                                    }
                                }
                                else
                                {
                                    // This is reached when both counts are zero. The message is
                                    // logged, added to the status line and shown. After OK, the
                                    // search box is cleared and BindGrid_NEW(false) reloads the
                                    // grid.
                                    Manager.WriteLog(sGridSearch_NoData_Msg);
                                    AddStatus(sGridSearch_NoData_Msg);
                                    if (MessageBox.Show(sGridSearch_NoData_Msg, "", MessageBoxButtons.OK) == DialogResult.OK)
                                    {
                                        txtSearchFile.Text = "";

                                        this.BeginInvoke((Action)(() =>
                                        {
                                            sgFiles.DataSource = null;
                                            sgFiles.Columns.Clear();
                                            sgFiles.Rows.Clear();
                                            sgFiles.Clear_BindingList();
                                            Manager.WriteLog("Grid Cleared(KeyDown)");
                                            sgFiles.Refresh();
                                        }));

                                        BindGrid_NEW(false);
                                    }
                                }
                                // The guard is released for both in-memory outcomes: results bound
                                // or no data.
                                bGridSearchEvent = false;
                            }
                            else
                            {
                                // Nothing in this branch clears bGridSearchEvent;
                                // SearchFile_InGrid resets it to false when it finishes. The
                                // status is set only if the box still holds text when the queued
                                // action runs.
                                this.BeginInvoke((Action)(() =>
                                {
                                    if (txtSearchFile.Text.Trim() != "")
                                    {
                                        Manager.Status = "GRID-FILTER";
                                        Manager.SubStatus = "Search From DB";
                                    }
                                }));

                                //--> TRIGGER TO SEARCH FROM DB...
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { Manager.WriteLog("Excp(txtSearchFile_KeyDown) - " + ex.Message.ToString()); }
        }

        #endregion

        #region Files...

        /// <summary>
        /// While bSkip_OMRVCheckEvent is set, a change is only logged. When checked, the restore
        /// folder is cleared, the change-location button is hidden and "Original location"
        /// (localized when bLoadCustom) is shown. When unchecked, the button returns and
        /// UpdateRestoreLocation fills the location.
        /// </summary>
        private void cbRestoretoOG_CheckedChanged(object sender, EventArgs e)
        {
            if (!bSkip_OMRVCheckEvent)
            {
                if (cbRestoretoOG.Checked)
                {
                    RKey.Restore_Folder = "";
                    this.btnChangeLocation.Visible = false;

                    if (bLoadCustom)
                        this.txtRestoreLocation.Text = this.getcultureText(langfile, "GarleVik", "RA_btnChangeLOC", "Original location");
                    else
                        this.txtRestoreLocation.Text = "Original location";
                }
                else
                {
                    this.btnChangeLocation.Visible = true;
                    UpdateRestoreLocation();
                }
            }
            else
                Manager.WriteLog("bSkip_OMRVCheckEvent - " + bSkip_OMRVCheckEvent.ToString());
        }

        #endregion

        #region Checkbox Double Click...

        /// <summary>
        /// A plain click on the tree clears bUpdating_ChildNodes.
        /// </summary>
        private void tvwSelection_Click(object sender, EventArgs e)
        {
            try
            {
                Manager.WriteLog("Calling tvwSelection_Click()...");

                bUpdating_ChildNodes = false;
            }
            catch { }
        }

        /// <summary>
        /// Clears bUpdating_ChildNodes and sets the tree's path separator. Root and child nodes
        /// take the same path: an expanded node is sent Expand and a collapsed node Collapse.
        /// </summary>
        private void tvwSelection_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            try
            {
                Manager.WriteLog("Calling tvwSelection_NodeMouseClick()...");

                bUpdating_ChildNodes = false;
                // A backslash separator makes node FullPath values backslash-joined. AfterExpand
                // and AfterCollapse test those values for strTopNode.
                tvwSelection.PathSeparator = "\\";

                if (e.Node.Parent == null)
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
        }

        /// <summary>
        /// Sets image index 2 on an expanded node under strTopNode, except drive-like nodes (text
        /// with ':') and the top node itself. If the node is checked and no grid double-click is in
        /// progress, it counts the node's children and pushes the check state down through
        /// CheckChildrenNew when some children still differ.
        /// </summary>
        private void tvwSelection_AfterExpand(object sender, TreeViewEventArgs e)
        {
            try
            {
                Manager.WriteLog("Calling tvwSelection_AfterExpand()...");

                if (!e.Node.Text.Contains(":") && !e.Node.Text.Contains(strTopNode))
                {
                    if(e.Node.FullPath.Contains(strTopNode))
                        e.Node.ImageIndex = 2;
                }
            }
            catch (Exception ex) { Manager.WriteLog("Excp(AE(1)) - " + ex.Message.ToString()); }

            #region Checkbox...

            //CHECKBOX PROPERTIES.. Data ->> Host(Ticks) ->> HostName ->> Disks(all disks)..
            try
            {
                // Both counters are zeroed before getCountAtLevel runs, so counts from an earlier
                // node cannot affect the comparison below.
                iSelectedNode_ChildCount = 0;
                iUpdated_ChildCount = 0;
                if (e.Node.Checked && !GridView_DoubleClick)
                {
                    Manager.WriteLog("Node - " + e.Node.Text);
                    Manager.WriteLog("Checked - " + e.Node.Checked.ToString());
                    Manager.WriteLog("Level - " + e.Node.Level);

                    tnCurrentNode = e.Node;
                    iSelectedNode_ChildCount = 0;
                    iUpdated_ChildCount = 0;
                    getCountAtLevel(e.Node, tnCurrentNode.Level, e.Node.Checked);

                    // Propagation runs only when the node has children and the updated count
                    // differs from the child count. If every child already matches, nothing more
                    // is done.
                    if (iSelectedNode_ChildCount > 0 && iSelectedNode_ChildCount != iUpdated_ChildCount)
                    {
                        bUpdating_ChildNodes = true;

                        // CheckChildrenNew runs on a new thread unless Manager.RUN_Via_SourceCode
                        // is set, in which case it runs inline on this thread.
                        // bUpdating_ChildNodes is set first in both cases.
                        if (!Manager.RUN_Via_SourceCode)
                        {
                            thMain = new Thread(() => CheckChildrenNew(e.Node, e.Node.Checked, e.Node.Level));
                            thMain.Start();
                        }
                        else
                            CheckChildrenNew(e.Node, e.Node.Checked, e.Node.Level);
                    }
                    
                }

                Application.DoEvents();
            }
            catch (Exception ex) { Manager.WriteLog("Excp(AE(2)) - " + ex.Message.ToString()); }

            #endregion
        }

        /// <summary>
        /// Gives nodes under strTopNode image index 0 when they are drive-like or the top node, and
        /// 1 otherwise. For example, a node "C:" gets 0 and a folder node gets 1.
        /// </summary>
        private void tvwSelection_AfterCollapse(object sender, TreeViewEventArgs e)
        {
            try
            {
                Manager.WriteLog("Calling tvwSelection_AfterCollapse()...");

                if (e.Node.FullPath.Contains(strTopNode))
                    e.Node.ImageIndex = (e.Node.Text.Contains(":") || e.Node.Text.Contains(strTopNode)) ? 0 : 1;
            }
            catch { }
        }

        #endregion

        #region Gdrive Call ..

        /// <summary>
        /// WriteGdriveInfo..
        /// </summary>
        public void WriteGdriveInfo()
        {
            string DetailsQry = "";
            string sgdriveJson = "";
            string sgdriverJsonFileText = "";
            string sCloudID = "";
            string sAccessKey = "";
            string sErrMsg = "";
            string sCaption = "Delete";
            DataTable dtCloudDetailsTable = new DataTable();
            try
            {
                // Reads every CloudDrive row with CloudType 2. Each DBNull field becomes an empty
                // string.
                DetailsQry = "SELECT [CloudID], [AccessKey], [GDriveJsonFile], [GDriveJsonText] FROM [CloudDrive] WHERE [CloudType] = 2";
                dtCloudDetailsTable = get_Data(DetailsQry);
                if (dtCloudDetailsTable != null)
                {
                    bool connectionStatus = false;
                    if (dtCloudDetailsTable.Rows.Count > 0)
                    {
                        for (int icount = 0; icount < dtCloudDetailsTable.Rows.Count; icount++)
                        {
                            sgdriveJson = dtCloudDetailsTable.Rows[icount]["GDriveJsonFile"] != DBNull.Value ? Convert.ToString(dtCloudDetailsTable.Rows[icount]["GDriveJsonFile"]) : string.Empty;
                            sgdriverJsonFileText = dtCloudDetailsTable.Rows[icount]["GDriveJsonText"] != DBNull.Value ? Convert.ToString(dtCloudDetailsTable.Rows[icount]["GDriveJsonText"]) : string.Empty;
                            sCloudID = dtCloudDetailsTable.Rows[icount]["CloudID"] != DBNull.Value ? Convert.ToString(dtCloudDetailsTable.Rows[icount]["CloudID"]) : string.Empty;
                            sAccessKey = dtCloudDetailsTable.Rows[icount]["AccessKey"] != DBNull.Value ? Convert.ToString(dtCloudDetailsTable.Rows[icount]["AccessKey"]) : string.Empty;
                            // The JSON file is written only when the file name, the JSON text and
                            // the cloud ID are all present.
                            if (!string.IsNullOrEmpty(sgdriveJson) && !string.IsNullOrEmpty(sgdriverJsonFileText) && !string.IsNullOrEmpty(sCloudID))
                            {
                                CreateJsonFile(sgdriveJson, sgdriverJsonFileText, sCloudID);
                            }
                            // The same folder path that CreateJsonFile builds is checked here. If
                            // it exists, the row counts as connected. Otherwise the user is told
                            // which access key needs details, and the connection test runs for
                            // that cloud ID.
                            if (Directory.Exists(AppendBS(Application.StartupPath) + AppendBS("Json") + AppendBS(sCloudID + "_token.json")))
                            {
                                connectionStatus = true;
                            }
                            else
                            {
                                sErrMsg = "Enter the Google Drive details for \"" + sAccessKey + "\" to delete files from Google Drive";
                                MessageBox.Show(sErrMsg, sCaption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                // An empty or non-numeric CloudID makes Convert.ToInt32 throw. The
                                // outer catch logs it, and any remaining rows are not processed.
                                connectionStatus = GoogleDriveTestConnection(Convert.ToInt32(sCloudID));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(WriteGdriveInfo()): " + ex.Message.ToString(), (int)Logging.DEBUG_LOG_LEVEL.ERROR);
            }
        }


        /// <summary>
        /// CreateJsonFile This function is used to create json file using existing cloudID with value for google drive. It will check if file exists, it ignores the creation operation        
        /// </summary>
        /// <param name="sJsonFile"></param>
        /// <param name="sJsonText"></param>
        /// <param name="CloudID"></param>
        public void CreateJsonFile(string sJsonFile, string sJsonText, string CloudID)
        {
            string JsondirPath = "";
            string strJsonFilePath = "";
            try
            {
                // The target folder is Json under the startup path, named "<CloudID>_token.json",
                // with each part joined through AppendBS. For example, ID 7 gives a folder named
                // "7_token.json".
                strJsonFilePath = AppendBS(Application.StartupPath) + AppendBS("Json") + AppendBS(CloudID + "_token.json");

                try
                {
                    // A failure to create the folder is ignored here. The Directory.Exists check
                    // below then skips the write, so nothing is written.
                    if (!Directory.Exists(strJsonFilePath))
                    {
                        Directory.CreateDirectory(strJsonFilePath);
                    }
                }
                catch (Exception)
                {

                }

                if (Directory.Exists(strJsonFilePath))
                {
                    // The JSON file name from the database is appended to that folder path.
                    JsondirPath = AppendBS(Application.StartupPath) + AppendBS("Json") + AppendBS(CloudID + "_token.json") + sJsonFile;

                    try
                    {
                        if (File.Exists(JsondirPath))
                        {
                            // An existing file is deleted before the write, and a failed delete is
                            // ignored. WriteAllText then writes sJsonText into the file, and any
                            // failure there is logged by the outer catch.
                            File.Delete(JsondirPath);
                        }
                    }
                    catch (Exception)
                    {

                    }

                    File.WriteAllText(JsondirPath, sJsonText);
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(CreateJsonFile()): " + ex.Message.ToString(), (int)Logging.DEBUG_LOG_LEVEL.ERROR);
            }
        }


        /// <summary>
        /// GoogleDriveTestConnection will be used to generate access token using google drive verification screen. Using that token operations like
        /// Upload, Download and Delete of files will work.
        /// </summary>
        /// <returns></returns>
        public bool GoogleDriveTestConnection(int CloudID)
        {
            // Checks Google Drive access for one cloud ID with a full round trip. It creates the
            // service from "<CloudID>_token.json", finds or creates a folder named
            // Preferences.FTPLogin, and creates a sub-folder named FTPLogin + "_RBS" inside it. It
            // uploads a small temp file, downloads it into TempPath\Cache, deletes the uploaded
            // file and then the sub-folder, and removes both local copies. It returns true only if
            // every step succeeds; any failed step, or an exception, gives false.
            bool gDrivetestconnection = false;
            string sFolderID = "";
            rbTransferPlugins.rbTransferPlugin gDriveconnection = new rbTransferPlugins.rbTransferPlugin();
            try
            {
                // These settings are static on rbTransferPlugin, so they also apply to every other
                // instance of it in the process. The token file name must be set before
                // CreateGoogleDriveService.
                rbTransferPlugins.rbTransferPlugin.ClientVersion = "(v" + Manager.VERSION + ") ";
                rbTransferPlugins.rbTransferPlugin.DebugLog = Manager.LogFile;
                rbTransferPlugins.rbTransferPlugin.BackupLog = Manager.LogFile;
                rbTransferPlugins.rbTransferPlugin.SessionLog = Manager.LogFile;
                rbTransferPlugins.rbTransferPlugin.LogLevel = Manager.LogLevel;
                rbTransferPlugins.rbTransferPlugin.LogSize = RKey.LOG_SIZE;
                rbTransferPlugins.rbTransferPlugin.GoogleDriveJasonName = CloudID + "_token.json";
                bool isgDriveCreated = gDriveconnection.CreateGoogleDriveService();                
                if (isgDriveCreated)
                {
                    Manager.WriteLog("Google Drive Serivce Creation Done");
                    // An existing folder is reused; a folder is created only when the lookup
                    // returns an empty ID. An empty ID after both attempts ends the test with
                    // false.
                    sFolderID = gDriveconnection.GoogleDriveCheckFileOrFolderExists(Preferences.FTPLogin, true);                    
                    if (string.IsNullOrEmpty(sFolderID))
                    {
                        sFolderID = gDriveconnection.GoogleDriveCreateFolder(Preferences.FTPLogin);
                    }                    
                    if (!string.IsNullOrEmpty(sFolderID))
                    {
                        Manager.WriteLog("Google Drive Root Folder Creation Done");
                        // A GUID name keeps each test file unique, so two runs cannot collide in
                        // the temp folder or on Drive.
                        Guid PreviewFileName = Guid.NewGuid();
                        string filenameExtension = PreviewFileName + ".txt";
                        string localPreviewFileName = AppendBS(Preferences.TempPath) + filenameExtension;

                        using (FileStream fs = File.Create(localPreviewFileName))
                        {
                            // The two writes give the UTF-8 bytes of "Hello!Test", 10 bytes in
                            // all. The using block disposes the stream again after the explicit
                            // Close and Dispose calls.
                            byte[] text = new System.Text.UTF8Encoding().GetBytes("Hello!");
                            fs.Write(text, 0, text.Length);

                            byte[] text2 = new System.Text.UTF8Encoding().GetBytes("Test");
                            fs.Write(text2, 0, text2.Length);
                            fs.Close(); fs.Dispose();
                        }

                        // The sub-folder is looked up under sFolderID and created there if it is
                        // missing. Its ID is then used as the upload target.
                        string gDriveTestConnectionID = gDriveconnection.GoogleDriveCheckFileOrFolderExists(Preferences.FTPLogin + "_RBS", true, sFolderID);
                        if(string.IsNullOrEmpty(gDriveTestConnectionID))
                        gDriveTestConnectionID = gDriveconnection.GoogleDriveCreateFolder(Preferences.FTPLogin + "_RBS", sFolderID);
                        if (!string.IsNullOrEmpty(gDriveTestConnectionID))
                            Manager.WriteLog("Google Drive Sub Folder Creation Done");
                        // An empty upload ID ends the test here with false, and the local temp
                        // file stays in place.
                        string gdriveUploadFileID = gDriveconnection.UploadFileToGoogleDriveTestConnection(gDriveTestConnectionID, filenameExtension, localPreviewFileName, filenameExtension);
                        if (!string.IsNullOrEmpty(gdriveUploadFileID))
                        {
                            Manager.WriteLog("Google Drive File Upload Done");
                            string downloadFilePath = AppendBS(Preferences.TempPath) +
                                                            AppendBS("Cache") + filenameExtension;

                            // DOWNLOAD FILE...
                            bool isdownloadfileSuccess = gDriveconnection.DownloadFileFromGoogleDrive(gdriveUploadFileID, filenameExtension, downloadFilePath, filenameExtension);
                            if (isdownloadfileSuccess)
                            {
                                Manager.WriteLog("Google Drive File Download Done");
                                // The uploaded file is deleted first and the sub-folder second;
                                // both deletions use DeleteFileFromGoogleDrive, with the folder's
                                // ID in the second call.
                                bool isDeleteFileSuccessfull = gDriveconnection.DeleteFileFromGoogleDrive(gdriveUploadFileID, downloadFilePath, filenameExtension, filenameExtension);
                                if (isDeleteFileSuccessfull)
                                {
                                    Manager.WriteLog("Google Drive File Deletion Done");
                                    bool isDeleteFolderSuccessfull = gDriveconnection.DeleteFileFromGoogleDrive(gDriveTestConnectionID, downloadFilePath, filenameExtension, filenameExtension);
                                    if (isDeleteFolderSuccessfull)
                                    {
                                        Manager.WriteLog("Google Drive SubFolder Deletion Done");

                                        //DELETE TEST FILE FROM THE TEMP LOCATION AS WELL AS DOWNLOAD LOCATION...
                                        if (Delimon.Win32.IO.File.Exists(localPreviewFileName))
                                        {
                                            // The local test file and the downloaded copy are
                                            // removed only on this full-success path, just before
                                            // the result is set to true.
                                            Delimon.Win32.IO.File.Delete(localPreviewFileName);
                                        }

                                        if (Delimon.Win32.IO.File.Exists(downloadFilePath))
                                        {
                                            Delimon.Win32.IO.File.Delete(downloadFilePath);
                                        }

                                        Manager.WriteLog("Google Drive Test Connection Done");
                                        gDrivetestconnection = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { Manager.WriteLog("Excp(GoogleDriveTestConnection()) - Ex : " + ex.Message.ToString(), (int)Logging.DEBUG_LOG_LEVEL.ERROR); }
            // gDrivetestconnection starts false and is set to true only at the innermost step.
            return gDrivetestconnection;
        }
        #endregion

        /// <summary>
        /// Returns true only when Preferences.HowHeardLocks is non-empty, longer than 20
        /// characters, and the one-character string Mid returns for Index is "1" or "2". Any other
        /// value, a shorter string or an exception gives false.
        /// </summary>
        public static bool Switch(int Index)
        {
            bool bRetVal = false;
            string sByte = "";
            try
            {
                if (!string.IsNullOrEmpty(Preferences.HowHeardLocks))
                {
                    // Strings of 20 characters or fewer are not read at all, so the shortest
                    // string that can return true has 21 characters.
                    if (Preferences.HowHeardLocks.Length > 20)
                    {
                        sByte = Mid(Preferences.HowHeardLocks, Index, 1);
                        if (sByte == "1" || sByte == "2")
                        {
                            bRetVal = true;
                        }
                        else
                        {
                            bRetVal = false;
                        }
                    }
                }
            }
            catch (Exception ex) { Manager.WriteLog("Excp(Switch()) - Ex : " + ex.Message.ToString()); }
            finally
            {

            }

            return bRetVal;
        }

        #region Buttons....

        /// <summary>
        /// On hover, the search button switches to the colored background with white text;
        /// MouseLeave restores the white background and colored text. The font is reset to
        /// FONT_LABEL both times.
        /// </summary>
        private void btnGridSearch_MouseEnter(object sender, EventArgs e)
        {
            this.btnGridSearch.BackColor = colors.BACK_COLOR_RGB;
            this.btnGridSearch.Font = colors.FONT_LABEL;
            this.btnGridSearch.ForeColor = colors.FORE_COLOR_WHITE;
        }

        private void btnGridSearch_MouseLeave(object sender, EventArgs e)
        {
            this.btnGridSearch.BackColor = colors.BACK_COLOR_WHITE;
            this.btnGridSearch.ForeColor = colors.FORE_COLOR_RGB;
            this.btnGridSearch.Font = colors.FONT_LABEL;
        }

        /// <summary>
        /// The clear button uses the same hover color swap as the search button, reversed again in
        /// its MouseLeave handler.
        /// </summary>
        private void btnGridClear_MouseEnter(object sender, EventArgs e)
        {
            this.btnGridClear.BackColor = colors.BACK_COLOR_RGB;
            this.btnGridClear.Font = colors.FONT_LABEL;
            this.btnGridClear.ForeColor = colors.FORE_COLOR_WHITE;
        }

        private void btnGridClear_MouseLeave(object sender, EventArgs e)
        {
            this.btnGridClear.BackColor = colors.BACK_COLOR_WHITE;
            this.btnGridClear.ForeColor = colors.FORE_COLOR_RGB;
            this.btnGridClear.Font = colors.FONT_LABEL;
        }

        #endregion
    }
}
