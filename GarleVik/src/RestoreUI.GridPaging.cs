/*
 * Builds the paged file grid on the restore form and filters it from the search box.
 * GridBindingAndPagination sorts dtFiles by Filename, rebuilds the grid columns and the header
 * checkbox, and hands the table to sgFiles.SetPagedDataSource together with bindingNavigator1.
 * txtSearchFile_KeyDown repeats the same rebuild when Enter is pressed, but binds a LIKE-filtered
 * copy built with EscapeRowFilterLike. After binding, both methods queue work on the form's thread
 * through BeginInvoke: they rewire the navigator's next and previous handlers, set which batch
 * buttons are shown and where they sit, and enable the search box. They then report completion
 * through Manager.SubStatus, chosen by the current Manager.Status. The header checkbox's
 * CheckedChanged handler is detached while the columns are rebuilt and attached again after
 * binding, so setting its state in between does not run the handler.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace GarleVik
{
    public partial class RestoreUI : Form
    {

        #region Header_CheckBox
        /// <summary>
        /// Grid binding with pagination
        /// </summary>
        private void GridBindingAndPagination(bool bSelectAll)
        {
            // The outer try logs any failure under this method's name instead of throwing to the
            // caller, and the inner try blocks let the later steps still run when an earlier one
            // throws.
            try
            {
                // A null dtFiles and a dtFiles with no rows both take the else branches, which
                // disable the search box and hide the header checkbox; the batch, layout and
                // status steps further down still run in both cases.
                if (dtFiles != null)
                {
                    if (dtFiles.Rows.Count > 0)
                    {
                        Manager.WriteLog("GBP 2", 4);
                        // The navigation controls stay disabled for the whole teardown and
                        // rebuild, and are enabled again only after SetPagedDataSource has been
                        // called.
                        Grid_Navigation_Controls_Enable(false);
                        sgFiles.DataSource = null;
                        // The grid is unbound, its rows are cleared and its binding list is
                        // emptied. If rows still remain after that, the same clear is run again,
                        // followed by Refresh and DoEvents, so pending paint messages are handled
                        // before the columns are rebuilt.
                        sgFiles.Rows.Clear();
                        sgFiles.Clear_BindingList();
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
                            // Any exception from disposing btnSelectAll is swallowed, so it can
                            // never stop the rebinding.
                            btnSelectAll.Dispose();
                        }
                        catch
                        {
                        }
                        Manager.WriteLog("GBP 3", 4);

                        /********************************** PAGINATION *********************************/
                        // Grid events, behaviors & aesthetics
                        try
                        {
                            if (dtFiles.Rows.Count > 0)
                            {
                                // The columns are dropped and created again on every call, and
                                // Add_Header_CheckBox then places the header checkbox over the
                                // rebuilt grid.
                                sgFiles.Columns.Clear();
                                //Add columns
                                Grid_Add_Columns();
                                Add_Header_CheckBox();
                                // The handler is removed before Checked is set just below, so
                                // restoring the select-all state does not run
                                // checkboxHeader_CheckedChanged. Because every removal here is
                                // paired with one addition after binding, repeated rebinds leave a
                                // single subscription.
                                checkboxHeader.CheckedChanged -= new EventHandler(checkboxHeader_CheckedChanged);
                                checkboxHeader.Visible = true;

                            }
                            // Restoring the state of the select all/clear all checkbox
                            if (!GRID_SELECT_ALL_CHECKED)
                                checkboxHeader.Checked = true;
                            else
                                checkboxHeader.Checked = false;
                        }
                        catch (Exception ex)
                        {
                            // If the column rebuild fails, the error is logged and the method
                            // carries on to binding anyway.
                            Manager.WriteLog("Excp- " + ex.Message.ToString(), 4);
                        }
                        Manager.WriteLog("GBP 8", 4);
                        // With AutoGenerateColumns off, binding the DataTable adds no columns
                        // beyond those Grid_Add_Columns created; the column indexes used below
                        // rely on that.
                        sgFiles.AutoGenerateColumns = false;
                        Application.DoEvents();

                        Manager.WriteLog("Files count(GBP) - " + dtFiles.Rows.Count);


                        // The page size comes from configuration and is set before
                        // SetPagedDataSource is called, so the first bind already uses it.
                        sgFiles.PageSize = Manager.Grid_PageSize;
                        try
                        {
                            Manager.WriteLog("GBP 8.1", 4);
                            // The column layout is set by index. Columns 1, 6, 7 and 8 are hidden.
                            // Column 0 is shown 80 wide and centred, and is the only visible
                            // column left editable. Columns 2 to 5 are shown read-only, and
                            // columns 2, 3 and 4 get widths of 320, 90 and 125. If
                            // Grid_Add_Columns created fewer than nine columns, an index throws,
                            // the error is logged and the rest of this block is skipped.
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
                            sgFiles.Columns[0].Width = 80;
                            sgFiles.Columns[2].Width = 320;
                            sgFiles.Columns[3].Width = 90;
                            sgFiles.Columns[4].Width = 125;
                            // Headers default to left alignment. Columns 3 and 4 centre both the
                            // header and the cells, and column 5 sets its header to the left
                            // explicitly.
                            sgFiles.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                            sgFiles.Columns[0].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                            sgFiles.Columns[3].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                            sgFiles.Columns[3].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                            sgFiles.Columns[4].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                            sgFiles.Columns[4].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                            sgFiles.Columns[5].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleLeft;
                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp- " + ex.Message.ToString(), 4);
                        }
                        Manager.WriteLog("GBP 8.2", 4);
                        // dtFiles is replaced by a sorted copy. DefaultView.Sort orders the view
                        // and ToTable turns it into a new table, so every later step and every
                        // page sees the rows in Filename order. For example, rows b.txt and a.txt
                        // become a.txt, b.txt. A table without a Filename column makes the Sort
                        // assignment throw into the outer catch.
                        DataTable dtRefined = new DataTable();
                        dtFiles.DefaultView.Sort = "[Filename] ASC";
                        dtRefined = dtFiles.DefaultView.ToTable();
                        dtFiles = dtRefined;
                        dtRefined = null;
                        Manager.WriteLog("GBP 8.3", 4);
                        // The grid is cleared once more right before binding, so rows added since
                        // the first clear are not mixed with the new data source.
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
                            checkboxHeader.Visible = true;
                            // Logs the size of the grid's binding source before the new bind; a
                            // failure here is only logged.
                            Manager.WriteLog("bs.Count - " + sgFiles.bs.Count);
                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp- " + ex.Message.ToString(), 4);
                        }
                        Manager.WriteLog("GBP 8.4", 4);
                        Manager.WriteLog("Binding Grid(GBP)");
                        Manager.WriteLog("SG Count : " + sgFiles.Rows.Count);
                        Manager.WriteLog("GBP Count : " + dtFiles.Rows.Count);
                        Manager.WriteLog("GBP PageSize : " + sgFiles.PageSize);
                        // SetPagedDataSource runs on the grid's own thread, through Invoke when
                        // the caller is on another thread. ClearSelection and the reattaching of
                        // the header handler then follow on the calling thread in both branches.
                        if (dtFiles.Rows.Count > 0)
                        {
                            //Binding grid
                            if (this.sgFiles.InvokeRequired)
                            {
                                this.sgFiles.Invoke(new MethodInvoker(() => this.sgFiles.SetPagedDataSource(dtFiles, this.bindingNavigator1)));
                                this.sgFiles.ClearSelection();
                                checkboxHeader.CheckedChanged += new EventHandler(checkboxHeader_CheckedChanged);
                            }
                            else
                            {
                                this.sgFiles.SetPagedDataSource(dtFiles, this.bindingNavigator1);
                                this.sgFiles.ClearSelection();
                                checkboxHeader.CheckedChanged += new EventHandler(checkboxHeader_CheckedChanged);
                            }
                        }
                        // The controls are enabled again even when dtFiles had no rows to bind,
                        // because this line sits outside that row check.
                        Grid_Navigation_Controls_Enable(true);
                        Manager.WriteLog("GBP 8.5", 4);

                        /********************************** PAGINATION *********************************/

                        Manager.WriteLog("GBP 9", 4);
                    }
                    else
                    {
                        txtSearchFile.Enabled = false;
                        checkboxHeader.Visible = false;
                    }
                }
                else
                {
                    txtSearchFile.Enabled = false;
                    checkboxHeader.Visible = false;
                }

                // Everything from here runs for null, empty and filled dtFiles alike, and each
                // part guards itself or relies on a catch.
                Manager.WriteLog("GBP 10", 4);
                try
                {
                    // The paging rewiring is queued only when the number of loaded rows differs
                    // from Counters.Files_Selected. BeginInvoke puts it on the form's thread to
                    // run later, not inline.
                    if (dtFiles != null && dtFiles.Rows.Count != Counters.Files_Selected)
                    {
                        this.BeginInvoke((Action)(() =>
                        {
                            try
                            {
                                // Integer division drops any partial page. For example, 2500 rows
                                // with a page size of 1000 give 2, and 999 rows give 0. A page
                                // size of zero throws DivideByZeroException, which the catch below
                                // logs.
                                iCustom_GridCounter = (dtFiles.Rows.Count / Manager.Grid_PageSize);
                                // Each run removes one subscription of each handler before adding
                                // one, so repeated rebinds do not stack duplicate Click handlers.
                                bindingNavigatorMoveNextItem.Click -= new EventHandler(bindingNavigatorMoveNextItem_Click);
                                bindingNavigatorMovePreviousItem.Click -= new EventHandler(bindingNavigatorMovePreviousItem_Click);
                                bindingNavigatorMoveNextItem.Click += new EventHandler(bindingNavigatorMoveNextItem_Click);
                                bindingNavigatorMovePreviousItem.Click += new EventHandler(bindingNavigatorMovePreviousItem_Click);
                                // Both handlers are called directly, next first and then previous,
                                // with bindingNavigator1 as the sender, so they run once after
                                // every rebind in that order without a user click.
                                bindingNavigatorMoveNextItem_Click(this.bindingNavigator1, EventArgs.Empty);
                                bindingNavigatorMovePreviousItem_Click(bindingNavigator1, EventArgs.Empty);
                            }
                            catch (Exception ex)
                            {
                                // Failures inside the queued work cannot reach the outer catch,
                                // because it runs after this method has returned, so they are
                                // logged here.
                                Manager.WriteLog("Excp(BindGrid_NEW(2)) - " + ex.Message.ToString());
                            }
                        }));
                    }

                }
                catch (Exception ex)
                {
                    Manager.WriteLog("Excp- " + ex.Message.ToString(), 4);
                }

                Manager.WriteLog("GBP 11 - " + (dtFiles != null ? dtFiles.Rows.Count : 0), 4);

                /********************* BATCH ********************/
                if (Manager.Status == "GE-NextBatch")
                {
                        // Both branches of this Status check queue the same button logic. Only the
                        // non-batch branch wraps the queuing in a try and skips the null check on
                        // dtFiles.
                        Manager.WriteLog("GBP-Batch-1", 4);
                        if (dtFiles != null && dtFiles.Rows.Count != Counters.Files_Selected)
                        {
                            this.BeginInvoke((Action)(() =>
                            {
                                Manager.WriteLog("GBP-Batch-2", 4);//Next or Prev (94500) < Grid Batch Size (100000)
                                // The batch buttons are decided in three steps, and each step can
                                // override the one before. First, a batch smaller than
                                // Grid_BatchSize hides next and shows previous, while a full batch
                                // shows next. Second, previous is hidden again when lngMinCatID is
                                // below Grid_BatchSize. Third, iGridBatch_Counter has the last
                                // word: above zero shows previous, and zero hides it.
                                if (dtFiles.Rows.Count < Manager.Grid_BatchSize)
                                {
                                    btnNextBatch.Visible = false;
                                    btnPrevBatch.Visible = true;
                                }
                                else
                                {
                                    btnNextBatch.Visible = true;
                                }
                                Manager.WriteLog("GBP-Batch-3(Min) - " + lngMinCatID, 4);
                                // Worked case: 94500 rows with a batch size of 100000 hide next
                                // and show previous. If lngMinCatID is 50 this step hides
                                // previous, but an iGridBatch_Counter of 2 then shows it again in
                                // the next step.
                                if ((btnPrevBatch.Visible == true) && (lngMinCatID < Manager.Grid_BatchSize))
                                    btnPrevBatch.Visible = false;
                                Manager.WriteLog("GBP-Batch-4 - " + iGridBatch_Counter, 4);
                                // A negative counter matches neither test, so previous keeps
                                // whatever the earlier steps decided.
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
                        Manager.WriteLog("GBP-Batch-1", 4);
                        // Same three-step decision as the GE-NextBatch branch. Here a failure
                        // while queuing is logged, and the queued code itself runs unguarded.
                        if (dtFiles.Rows.Count != Counters.Files_Selected)
                        {
                            this.BeginInvoke((Action)(() =>
                            {
                                Manager.WriteLog("GBP-Batch-2", 4);//Next or Prev (94500) < Grid Batch Size (100000)
                                // Compares the sorted full list with the batch size, exactly as
                                // the batch branch does.
                                if (dtFiles.Rows.Count < Manager.Grid_BatchSize)
                                {
                                    btnNextBatch.Visible = false;
                                    btnPrevBatch.Visible = true;
                                }
                                else
                                {
                                    btnNextBatch.Visible = true;
                                }
                                Manager.WriteLog("GBP-Batch-3(Min) - " + lngMinCatID, 4);
                                if ((btnPrevBatch.Visible == true) && (lngMinCatID < Manager.Grid_BatchSize))
                                    btnPrevBatch.Visible = false;
                                Manager.WriteLog("GBP-Batch-4 - " + iGridBatch_Counter, 4);
                                if (iGridBatch_Counter > 0)
                                    btnPrevBatch.Visible = true;
                                else if (iGridBatch_Counter == 0)
                                    btnPrevBatch.Visible = false;
                            }));
                        }
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp- " + ex.Message.ToString(), 4);
                    }
                }
                Manager.WriteLog("GBP 12", 4);
                // Queued after the batch-button work, so it reads the visibility that work set, as
                // long as both run on the form's thread in order.
                this.BeginInvoke((Action)(() =>
                {
                    // When next is shown, the navigator sits at x 443 and previous at x 362. When
                    // next is hidden, the navigator moves right to x 524 and previous takes x 442.
                    // Previous is moved only while it is visible.
                    if (btnNextBatch.Visible)
                    {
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
                    // After a batch button click, the form's thread is blocked for one second.
                    // Then only the visible batch buttons are enabled again, and SubStatus is set
                    // to NB-End.
                    if ((bPrevClick == true) || (bNextClick == true))
                    {
                        Thread.Sleep(1000);
                        if (btnNextBatch.Visible == true)
                            btnNextBatch.Enabled = true;
                        if (btnPrevBatch.Visible == true)
                            btnPrevBatch.Enabled = true;
                        Manager.SubStatus = "NB-End";//Continue
                    }
                }));
                try
                {
                    // The search box is enabled only if the grid holds rows at the time this
                    // queued work runs, so an empty result leaves it disabled.
                    this.BeginInvoke((Action)(() =>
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
                catch (Exception ex)
                {
                    Manager.WriteLog("Excp- " + ex.Message.ToString(), 4);
                }

                // The completion signal depends on Status. GRID-FILTER reports BindGrid Complete,
                // GE-NextBatch reports NB-End, and BIND-GRID or Grid Header Events report BindGrid
                // Complete only while bBindingGrid is false. These values are set synchronously,
                // before the queued UI work has run.
                if (Manager.Status == "GRID-FILTER")
                    Manager.SubStatus = "BindGrid Complete";
                if (Manager.Status == "GE-NextBatch")
                    Manager.SubStatus = "NB-End";
                if (Manager.Status == "BIND-GRID")
                {
                    if (!bBindingGrid)
                        Manager.SubStatus = "BindGrid Complete";
                }

                if (Manager.Status == "Grid Header Events")
                {
                    if (!bBindingGrid)
                        Manager.SubStatus = "BindGrid Complete";
                }

            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(GridBindingAndPagination) - " + ex.Message.ToString());
            }
        }
        #endregion Header_CheckBox

        /// <summary>
        /// Escapes a value for use inside a LIKE pattern of a DataView row filter.
        /// </summary>
        private static string EscapeRowFilterLike(string value)
        {
            // Null and empty input are returned unchanged, so a null value passes through as null.
            if (string.IsNullOrEmpty(value))
                return value;
            StringBuilder sbEscaped = new StringBuilder();
            foreach (char c in value)
            {
                // Brackets, asterisk and percent are wrapped in brackets so that DataView LIKE
                // matches them as literal characters, and a single quote is doubled so it cannot
                // end the quoted string. For example, 50%[a]'s becomes 50[%][[]a[]]''s. All other
                // characters, underscore included, are copied as they are.
                if (c == '[' || c == ']' || c == '*' || c == '%')
                    sbEscaped.Append('[').Append(c).Append(']');
                else if (c == '\'')
                    sbEscaped.Append("''");
                else
                    sbEscaped.Append(c);
            }
            return sbEscaped.ToString();
        }

        /// <summary>
        /// Only the Enter key does anything. The loop rebuilds the grid, filters it and binds it,
        /// and it ends when the filter finds rows or when the dialog result is not OK. Focus always
        /// returns to the search box, whatever happens.
        /// </summary>
        private void txtSearchFile_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.KeyCode == Keys.Return)
                {
                    bool bHasData = false;
                    // Example: searching for zz with no match shows the no-data message and clears
                    // the text. The next pass has empty text, so it skips the RowFilter and binds
                    // all of dtFiles, and the loop ends if dtFiles has rows. If dtFiles has no
                    // rows, every pass finds none and the message is shown again each time.
                    while (true)
                    {
                        // Each pass tears the grid down the same way GridBindingAndPagination does
                        // before rebuilding it.
                        Grid_Navigation_Controls_Enable(false);
                        sgFiles.Columns.Clear();
                        sgFiles.DataSource = null;
                        sgFiles.Rows.Clear();
                        sgFiles.Clear_BindingList();
                        if (sgFiles.Rows.Count > 0)
                        {
                            sgFiles.DataSource = null;
                            sgFiles.Rows.Clear();
                            sgFiles.Clear_BindingList();
                            sgFiles.Refresh();
                            Application.DoEvents();
                        }

                        Manager.WriteLog("BG 3", 4);
                        /********************************** REFINFING GRID *********************************/
                        // Grid events, behaviors & aesthetics
                        try
                        {
                            if (dtFiles.Rows.Count > 0)
                            {
                                sgFiles.Columns.Clear();
                                //Add columns
                                Grid_Add_Columns();
                                Add_Header_CheckBox();
                                checkboxHeader.CheckedChanged -= new EventHandler(checkboxHeader_CheckedChanged);
                                checkboxHeader.Visible = true;
                                // Unlike GridBindingAndPagination, the header checkbox always
                                // starts unchecked after a search, whatever the earlier select-all
                                // state was.
                                checkboxHeader.Checked = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp- " + ex.Message.ToString(), 4);
                        }

                        // Columns are rebuilt by hand, so automatic generation stays off before
                        // the filtered table is bound.
                        sgFiles.AutoGenerateColumns = false;
                        Application.DoEvents();
                        sgFiles.PageSize = Manager.Grid_PageSize;
                        try
                        {
                            // Same index-based layout as the unfiltered bind. Here any failure is
                            // swallowed without logging and the rest of the layout is skipped.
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

                        // dtFiles is replaced by its copy sorted by Filename, so the filter below
                        // works on sorted rows and the result keeps that order.
                        DataTable dtRefined = new DataTable();
                        dtFiles.DefaultView.Sort = "[Filename] ASC";
                        dtRefined = dtFiles.DefaultView.ToTable();
                        dtFiles = dtRefined;
                        dtRefined = null;
                        /********************************** REFINFING GRID *********************************/

                        /********************************** FILTERING GRID *********************************/
                        DataTable dtFilter = new DataTable();
                        // dtFilter ends up as the copy of the filtered view over sorted dtFiles. A
                        // search made only of spaces counts as empty and binds every row.
                        // Otherwise the text is used untrimmed, so for example rep gives
                        // [Filename] LIKE '%rep%' and matches report.doc.
                        DataView dvFilter = new DataView(dtFiles);
                        dtFilter = dtFiles.DefaultView.ToTable();
                        if (!string.IsNullOrEmpty(txtSearchFile.Text.Trim()))
                            dvFilter.RowFilter = "[Filename] LIKE '%" + EscapeRowFilterLike(txtSearchFile.Text) + "%'";
                        dtFilter = dvFilter.ToTable();
                        /********************************** FILTERING GRID *********************************/

                        /********************************** BINDING GRID *********************************/
                        if (sgFiles != null)
                        {
                            // The grid is cleared just before binding so the filtered rows replace
                            // the old ones rather than being added to them.
                            if (sgFiles.Rows.Count > 0)
                            {
                                sgFiles.DataSource = null;
                                sgFiles.Rows.Clear();
                            }
                        }
                        // Binds the filtered copy, not dtFiles, so paging walks only the matching
                        // rows; dtFiles itself keeps the full sorted list.
                        if (this.sgFiles.InvokeRequired)
                        {
                            this.sgFiles.Invoke(new MethodInvoker(() => this.sgFiles.SetPagedDataSource(dtFilter, this.bindingNavigator1)));
                            this.sgFiles.ClearSelection();
                            checkboxHeader.CheckedChanged += new EventHandler(checkboxHeader_CheckedChanged);
                        }
                        else
                        {
                            this.sgFiles.SetPagedDataSource(dtFilter, this.bindingNavigator1);
                            this.sgFiles.ClearSelection();
                            checkboxHeader.CheckedChanged += new EventHandler(checkboxHeader_CheckedChanged);
                        }
                        /********************************** BINDING GRID *********************************/
                        if (dtFilter.Rows.Count != 0)
                        {
                            bHasData = true;
                            break;
                        }
                        else
                        {
                            /********************* REMOVE FILE FROM GRID FILTER ********************/
                            Manager.WriteLog(sGridSearch_NoData_Msg);
                            // Any result other than OK leaves the loop with bHasData false, so the
                            // navigation controls stay disabled. On OK the search text is cleared
                            // and the loop runs again.
                            if (MessageBox.Show(sGridSearch_NoData_Msg, "", MessageBoxButtons.OK) != DialogResult.OK)
                            {
                                break;
                            }
                            txtSearchFile.Text = "";
                        }
                    }
                    //Showing Navigation only if the search result contains files
                    if (bHasData)
                    {
                        // Navigation is enabled only when the loop ended with matching rows, never
                        // after leaving on the dialog.
                        Grid_Navigation_Controls_Enable(true);
                    }
                    Manager.WriteLog("BG 8.5", 4);

                    /********************************** PAGINATION *********************************/
                    try
                    {
                        // The page counter and rewiring use dtFiles, the full sorted list, not the
                        // filtered copy. So iCustom_GridCounter counts pages of all loaded rows
                        // even while a filter is shown.
                        if (dtFiles.Rows.Count != Counters.Files_Selected)
                        {
                            this.BeginInvoke((Action)(() =>
                            {
                                try
                                {
                                    // Integer division again: 1500 rows with a page size of 1000
                                    // give 1.
                                    iCustom_GridCounter = (dtFiles.Rows.Count / Manager.Grid_PageSize);
                                    bindingNavigatorMoveNextItem.Click -= new EventHandler(bindingNavigatorMoveNextItem_Click);
                                    bindingNavigatorMovePreviousItem.Click -= new EventHandler(bindingNavigatorMovePreviousItem_Click);
                                    bindingNavigatorMoveNextItem.Click += new EventHandler(bindingNavigatorMoveNextItem_Click);
                                    bindingNavigatorMovePreviousItem.Click += new EventHandler(bindingNavigatorMovePreviousItem_Click);
                                    bindingNavigatorMoveNextItem_Click(this.bindingNavigator1, EventArgs.Empty);
                                    bindingNavigatorMovePreviousItem_Click(bindingNavigator1, EventArgs.Empty);
                                }
                                catch (Exception ex)
                                {
                                    Manager.WriteLog("Excp(BindGrid_NEW(2)) - " + ex.Message.ToString());
                                }
                            }));
                        }

                    }
                    catch { }
                    /********************************** PAGINATION *********************************/

                    Manager.WriteLog("BG 11 - " + dtFiles.Rows.Count, 4);

                    /********************* BATCH ********************/
                    if (Manager.Status == "GE-NextBatch")
                    {
                            Manager.WriteLog("BG-Batch-1", 4);
                            // Same three-step batch-button decision as in
                            // GridBindingAndPagination, also based on the full dtFiles count.
                            if (dtFiles.Rows.Count != Counters.Files_Selected)
                            {
                                this.BeginInvoke((Action)(() =>
                                {
                                    Manager.WriteLog("BG-Batch-2", 4);//Next or Prev (94500) < Grid Batch Size (100000)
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
                                    if ((btnPrevBatch.Visible == true) && (lngMinCatID < Manager.Grid_BatchSize))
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
                                this.BeginInvoke((Action)(() =>
                                {
                                    Manager.WriteLog("BG-Batch-2", 4);//Next or Prev (94500) < Grid Batch Size (100000)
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
                                    if ((btnPrevBatch.Visible == true) && (lngMinCatID < Manager.Grid_BatchSize))
                                        btnPrevBatch.Visible = false;
                                    Manager.WriteLog("BG-Batch-4 - " + iGridBatch_Counter, 4);
                                    if (iGridBatch_Counter > 0)
                                        btnPrevBatch.Visible = true;
                                    else if (iGridBatch_Counter == 0)
                                        btnPrevBatch.Visible = false;
                                }));
                            }
                        }
                        catch
                        {
                        }
                        // On a forced restart the grid is enabled and SubStatus is set to Start
                        // ForceResume. The status checks further down run later and overwrite
                        // SubStatus when Status matches one of them.
                        if (Manager.ForceRestart == true)//For Force Resume
                        {
                            sgFiles.Enabled = true;
                            Manager.SubStatus = "Start ForceResume";
                        }
                    }
                    Manager.WriteLog("BG 12", 4);
                    // Same button placement and the same one-second wait after a batch click as in
                    // GridBindingAndPagination.
                    this.BeginInvoke((Action)(() =>
                    {
                        if (btnNextBatch.Visible)
                        {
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
                        if ((bPrevClick == true) || (bNextClick == true))
                        {
                            Thread.Sleep(1000);
                            if (btnNextBatch.Visible == true)
                                btnNextBatch.Enabled = true;
                            if (btnPrevBatch.Visible == true)
                                btnPrevBatch.Enabled = true;
                            Manager.SubStatus = "NB-End";//Continue
                        }
                    }));
                    try
                    {
                        // The search box is enabled again only when the bound grid has rows once
                        // this queued work runs.
                        this.BeginInvoke((Action)(() =>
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

                    // Completion signals follow the same Status rules as in
                    // GridBindingAndPagination.
                    if (Manager.Status == "GRID-FILTER")
                        Manager.SubStatus = "BindGrid Complete";
                    if (Manager.Status == "GE-NextBatch")
                        Manager.SubStatus = "NB-End";//Continue
                    if (Manager.Status == "BIND-GRID")
                    {
                        if (!bBindingGrid)
                            Manager.SubStatus = "BindGrid Complete";
                    }

                    if (Manager.Status == "Grid Header Events")
                    {
                        if (!bBindingGrid)
                            Manager.SubStatus = "BindGrid Complete";
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(txtSearchFile_KeyDown) - " + ex.Message.ToString());
            }
            finally
            {
                // Runs even after an exception, so the search box keeps focus for the next query.
                txtSearchFile.Focus();
            }
        }
  
        /// <summary>
        /// bGridSearchEvent blocks re-entry. It is set on entry and cleared only at the end of the
        /// branch where the loaded row count equals Counters.Files_Selected, so the other branch
        /// leaves it set.
        /// </summary>
        private void GridSearch_Old()
        {
            if (!bGridSearchEvent)
            {
                bGridSearchEvent = true;
                if (dtFiles != null)
                {
                    // When the loaded rows match the selected count, the search runs in memory
                    // against dtFiles. Otherwise, with non-blank search text, it sets Status to
                    // GRID-FILTER and SubStatus to Search From DB.
                    if (dtFiles.Rows.Count == Counters.Files_Selected)
                    {
                        if (dtFiles.Rows.Count > 0)
                        {
                            // The clear is queued. When this runs on the form's thread, the
                            // DoEvents call below lets it run before the columns are used and the
                            // table is bound.
                            this.BeginInvoke((Action)(() =>
                            {
                                sgFiles.DataSource = null;
                                sgFiles.Rows.Clear();
                                sgFiles.Clear_BindingList();
                                sgFiles.Refresh();
                            }));
                            try
                            {
                                sgFiles.Columns.Clear();
                                // Removes the controls hosted in the grid before
                                // Add_Header_CheckBox places the header checkbox again.
                                sgFiles.Controls.Clear();
                                Grid_Add_Columns();
                                Add_Header_CheckBox();
                                checkboxHeader.CheckedChanged -= new EventHandler(checkboxHeader_CheckedChanged);
                                checkboxHeader.Checked = false;
                            }
                            catch { }
                            sgFiles.Enabled = true;
                            btnRestore.Enabled = true;
                            sgFiles.AutoGenerateColumns = false;
                            bindingNavigator1.Enabled = true;
                            Application.DoEvents();
                            Manager.WriteLog("Files count(KeyDown) - " + dtFiles.Rows.Count);
                            sgFiles.PageSize = Manager.Grid_PageSize;

                            try
                            {
                                // Several settings here repeat, and the later assignments win:
                                // column 0 ends 80 wide and column 4 ends 125 wide. Column 5 is
                                // hidden here and never shown again, unlike in the other two
                                // layouts.
                                sgFiles.Columns[1].Visible = false;
                                sgFiles.Columns[5].Visible = false;
                                sgFiles.Columns[6].Visible = false;
                                sgFiles.Columns[0].Visible = true;
                                sgFiles.Columns[0].Width = RestoreUI.GRID_CHECKBOX_COLUMN_WIDTH;
                                sgFiles.Columns[2].Visible = true;
                                sgFiles.Columns[2].ReadOnly = true;
                                sgFiles.Columns[3].Visible = true;
                                sgFiles.Columns[3].ReadOnly = true;
                                sgFiles.Columns[4].Visible = true;
                                sgFiles.Columns[4].Width = 120;
                                sgFiles.Columns[4].ReadOnly = true;
                                sgFiles.Columns[1].Visible = false;
                                sgFiles.Columns[6].Visible = false;
                                sgFiles.Columns[7].Visible = false;
                                sgFiles.Columns[8].Visible = false;
                                sgFiles.Columns[0].Width = 80;
                                sgFiles.Columns[2].Width = 320;
                                sgFiles.Columns[3].Width = 90;
                                sgFiles.Columns[4].Width = 125;
                            }
                            catch { }

                            sgFiles.Visible = true;
                            btnRestore.Enabled = true;
                            //Binding data source
                            DataTable dtFilter = new DataTable();
                            DataView dvFilter = new DataView(dtFiles);
                            dtFilter = dtFiles.DefaultView.ToTable();
                            // Filters on FullPath rather than Filename, and applies the pattern
                            // without checking whether the text is empty.
                            dvFilter.RowFilter = "[FullPath] LIKE '%" + EscapeRowFilterLike(txtSearchFile.Text) + "%'";
                            dtFilter = dvFilter.ToTable();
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
                                checkboxHeader.Visible = true;
                                // Logs the binding source count before binding; any error is
                                // swallowed.
                                Manager.WriteLog("bs.Count - " + sgFiles.bs.Count);
                            }
                            catch { }
                            Manager.WriteLog("Binding Grid(KeyDown)");
                            // Binds the filtered copy through Invoke when needed, then clears the
                            // selection and reattaches the header handler on the calling thread.
                            if (this.sgFiles.InvokeRequired)
                            {
                                this.sgFiles.Invoke(new MethodInvoker(() => this.sgFiles.SetPagedDataSource(dtFilter, this.bindingNavigator1)));
                                this.sgFiles.ClearSelection();
                                checkboxHeader.CheckedChanged += new EventHandler(checkboxHeader_CheckedChanged);
                            }
                            else
                            {
                                this.sgFiles.SetPagedDataSource(dtFilter, this.bindingNavigator1);
                                this.sgFiles.ClearSelection();
                                checkboxHeader.CheckedChanged += new EventHandler(checkboxHeader_CheckedChanged);
                            }
                        }
                        else
                        {
                            // This branch runs when dtFiles has no rows at all, not when the
                            // filter finds nothing. The message is logged, added to the status
                            // list and shown.
                            Manager.WriteLog(RestoreUI.sGridSearch_NoData_Msg);
                            AddStatus(RestoreUI.sGridSearch_NoData_Msg);
                            if (MessageBox.Show(RestoreUI.sGridSearch_NoData_Msg, "", MessageBoxButtons.OK) == DialogResult.OK)
                            {
                                //remove from grid.
                                txtSearchFile.Text = "";
                                // On OK, the grid clear is queued on the form's thread and
                                // BindGrid_NEW(false) is called directly.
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
                        bGridSearchEvent = false;
                    }
                    else
                    {
                        // Only non-blank search text triggers the database search request, and it
                        // is queued on the form's thread.
                        this.BeginInvoke((Action)(() =>
                        {
                            if (txtSearchFile.Text.Trim() !="")
                            {
                                Manager.Status = "GRID-FILTER";
                                Manager.SubStatus = "Search From DB";
                            }
                        }));
                    }
                }
            }
        }




        #region "Control styles"

        /// <summary>
        /// Hover styling: on mouse enter the button takes the coloured back colour with white text.
        /// </summary>
        private void btnGridSearch_MouseEnter(object sender, EventArgs e)
        {
            this.btnGridSearch.BackColor = colors.BACK_COLOR_RGB; 
            this.btnGridSearch.Font = colors.FONT_LABEL;
            this.btnGridSearch.ForeColor = colors.FORE_COLOR_WHITE;
        }

        private void btnGridSearch_MouseLeave(object sender, EventArgs e)
        {
            // On mouse leave the white back colour and coloured text return; the font stays
            // FONT_LABEL in both states, so hovering does not change the size.
            this.btnGridSearch.BackColor = colors.BACK_COLOR_WHITE;
            this.btnGridSearch.ForeColor = colors.FORE_COLOR_RGB;
            this.btnGridSearch.Font = colors.FONT_LABEL;
        }

        #endregion "Control styles"
    }
}
