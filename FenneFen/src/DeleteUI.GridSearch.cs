/*
 * Filters the delete form's file grid in memory by a path substring, and shows the full list again
 * when the filter is cleared. Both button handlers share the guard flag bGridSearchEvent, so a
 * second click is ignored while one is running. Both filter locally only when dtFiles holds as
 * many rows as Counters.Files_Selected; otherwise they pass the search to Manager by setting its
 * status. The local path rebuilds the columns and header checkbox, builds a LIKE filter through
 * EscapeLikeValue, and rebinds the grid page by page through sgFiles.SetPagedDataSource. Small
 * helpers keep two checkboxes exclusive, wrap Visual Basic Mid, and dispose the form's components.
 */
using System;
using System.Data;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xceed.Zip;
using Xceed.FileSystem;
using Xceed.Compression;

namespace FenneFen
{
    public partial class DeleteUI : System.Windows.Forms.Form
    {
        #region GRID SEARCH

        /// <summary>
        /// Runs only when the search text is not blank and no other search or clear is in progress;
        /// text made only of spaces does nothing.
        /// </summary>
        private void btnGridSearch_Click(object sender, EventArgs e)
        {
            try
            {
                if (txtSearchFile.Text.Trim() != "" && !bGridSearchEvent)
                {
                    // Set before any work, so a click that arrives during the work, for example
                    // while Application.DoEvents runs below, is turned away by the check above.
                    bGridSearchEvent = true;

                    if (dtFiles != null)
                    {
                        // The in-memory table is filtered only when it holds every selected file;
                        // a mismatch means the table is partial, so the search goes to the
                        // database branch at the end.
                        if (dtFiles.Rows.Count == Counters.Files_Selected)
                        {
                            if (dtFiles.Rows.Count > 0)
                            {
                                {
                                    // Queued with BeginInvoke, so the clearing runs when the UI
                                    // thread next processes messages, at the latest during
                                    // Application.DoEvents below, rather than at this point.
                                    this.BeginInvoke(new System.Action(() =>
                                    {
                                        sgFiles.DataSource = null;
                                        sgFiles.Rows.Clear();
                                        sgFiles.Clear_BindingList();
                                        sgFiles.Refresh();
                                    }
                                    ));
                                }

                                try
                                {
                                    // Columns and the header checkbox are rebuilt each time, so
                                    // the column indexes set further down match what
                                    // Grid_Add_Columns creates.
                                    sgFiles.Columns.Clear();
                                    Grid_Add_Columns();
                                    Add_Header_CheckBox();

                                    // The handler is detached before Checked is set, so checking
                                    // the header box here does not fire
                                    // checkboxHeader_CheckedChanged; it is attached again only
                                    // after the new data is bound.
                                    checkboxHeader.CheckedChanged -= checkboxHeader_CheckedChanged;
                                    checkboxHeader.Checked = true;
                                }
                                catch
                                {
                                }

                                sgFiles.Enabled = true;
                                btnDelete.Enabled = true;

                                sgFiles.AutoGenerateColumns = false;

                                bindingNavigator1.Enabled = true;

                                // Pumps pending messages, which lets the queued clear above run
                                // before the columns are configured and the filtered data is
                                // bound.
                                Application.DoEvents();

                                Manager.WriteLog("Files count(KeyDown) - " + dtFiles.Rows.Count);

                                sgFiles.PageSize = Manager.Grid_PageSize;

                                try
                                {
                                    // Indexes follow the order Grid_Add_Columns creates: 1, 5 and
                                    // 6 are hidden, 0 is the narrow 20-pixel column, and 2 to 4
                                    // are shown read-only. An exception from a missing index is
                                    // swallowed, and the settings after it are then skipped.
                                    sgFiles.Columns[1].Visible = false;
                                    sgFiles.Columns[5].Visible = false;
                                    sgFiles.Columns[6].Visible = false;

                                    sgFiles.Columns[0].Visible = true;
                                    sgFiles.Columns[0].Width = 20;

                                    sgFiles.Columns[2].Visible = true;
                                    sgFiles.Columns[2].ReadOnly = true;

                                    sgFiles.Columns[3].Visible = true;
                                    sgFiles.Columns[3].ReadOnly = true;

                                    sgFiles.Columns[4].Visible = true;
                                    sgFiles.Columns[4].Width = 120;
                                    sgFiles.Columns[4].ReadOnly = true;
                                }
                                catch
                                {
                                }

                                sgFiles.Visible = true;

                                btnDelete.Enabled = true;

                                System.Data.DataTable dtFilter = new System.Data.DataTable();
                                // The view is built on dtFiles itself, so setting its RowFilter
                                // does not change dtFiles.DefaultView.
                                System.Data.DataView view = new System.Data.DataView(dtFiles);

                                dtFilter = dtFiles.DefaultView.ToTable();

                                // Example: typing a'b% gives [FullPath] LIKE '%a''b[%]%', so the
                                // quote and the percent sign match literally, and any path
                                // containing that text passes.
                                view.RowFilter = "[FullPath] LIKE '%" + EscapeLikeValue(txtSearchFile.Text) + "%'";

                                // ToTable copies the matching rows into a new table, so the grid
                                // binds to a snapshot; later changes to dtFiles show only after
                                // the next search or clear.
                                dtFilter = view.ToTable();

                                if (sgFiles != null)
                                {
                                    try
                                    {
                                        sgFiles.DataSource = null;
                                        sgFiles.Rows.Clear();
                                    }
                                    catch
                                    {
                                    }
                                }

                                try
                                {
                                    checkboxHeader.Visible = true;

                                    Manager.WriteLog("bs.Count - " + sgFiles.bs.Count);
                                }
                                catch
                                {
                                }

                                Manager.WriteLog("Binding Grid(KeyDown)");

                                // SetPagedDataSource runs on the thread that owns sgFiles, through
                                // Invoke when called from elsewhere; Invoke waits until binding is
                                // done before the lines after it run.
                                if (sgFiles.InvokeRequired)
                                {
                                    sgFiles.Invoke(new MethodInvoker(() => sgFiles.SetPagedDataSource(dtFilter, bindingNavigator1)));
                                    // Clearing the selection after binding leaves no row selected
                                    // when the new page appears.
                                    sgFiles.ClearSelection();

                                    // Reattached last, so the user's clicks on the header box
                                    // check or uncheck rows again, while the Checked = true set
                                    // above stayed silent.
                                    checkboxHeader.CheckedChanged += checkboxHeader_CheckedChanged;
                                }
                                else
                                {
                                    sgFiles.SetPagedDataSource(dtFilter, bindingNavigator1);
                                    sgFiles.ClearSelection();

                                    checkboxHeader.CheckedChanged += checkboxHeader_CheckedChanged;
                                }
                            }
                            else
                            {
                                // Reached when every selected file was loaded and there are none,
                                // so there is nothing to filter.
                                Manager.WriteLog(sGridSearch_NoData_Msg);
                                AddStatus(sGridSearch_NoData_Msg);

                                if (MessageBox.Show(sGridSearch_NoData_Msg, "", MessageBoxButtons.OK) == System.Windows.Forms.DialogResult.OK)
                                {
                                    txtSearchFile.Text = "";

                                    // Unlike the clear at the start, this one also removes the
                                    // columns. Because it is queued, it runs after the synchronous
                                    // BindGrid_NEW(false) call below unless messages are pumped in
                                    // between.
                                    this.BeginInvoke(new System.Action(() =>
                                    {
                                        sgFiles.DataSource = null;
                                        sgFiles.Columns.Clear();
                                        sgFiles.Rows.Clear();
                                        sgFiles.Clear_BindingList();

                                        Manager.WriteLog("Grid Cleared(KeyDown)");

                                        sgFiles.Refresh();

                                    }
                                    ));

                                    BindGrid_NEW(false);
                                }
                            }

                            // Cleared here for both local outcomes, rows found or none.
                            bGridSearchEvent = false;
                        }
                        else
                        {
                            // The search is passed to Manager through its status values. The text
                            // is checked again inside the queued action because it may have
                            // changed before the action runs.
                            this.BeginInvoke(new System.Action(() =>
                            {
                                if (txtSearchFile.Text.Trim() != "")
                                {
                                    Manager.Status = "GRID-FILTER";
                                    Manager.SubStatus = "Search From DB";
                                }
                            }
                            ));
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any exception is only logged; the click has no other visible effect.
                Manager.WriteLog("Excp(btnGridSearch_Click) - " + ex.Message.ToString());
            }
        }

        /// <summary>
        /// Empties the search box and shows the full list again, following the same steps as
        /// btnGridSearch_Click but without requiring any text.
        /// </summary>
        private void btnGridClear_Click(object sender, EventArgs e)
        {
            try
            {
                // Emptied before the guard check, so the box is cleared even when another search
                // is still running.
                txtSearchFile.Text = "";

                if (!bGridSearchEvent)
                {
                    bGridSearchEvent = true;

                    if (dtFiles != null)
                    {
                        // Same rule as the search: the list is restored locally only when dtFiles
                        // holds every selected file.
                        if (dtFiles.Rows.Count == Counters.Files_Selected)
                        {
                            if (dtFiles.Rows.Count > 0)
                            {
                                {
                                    this.BeginInvoke(new System.Action(() =>
                                    {
                                        sgFiles.DataSource = null;
                                        sgFiles.Rows.Clear();
                                        sgFiles.Clear_BindingList();
                                        sgFiles.Refresh();
                                    }
                                    ));
                                }

                                try
                                {
                                    sgFiles.Columns.Clear();
                                    Grid_Add_Columns();
                                    Add_Header_CheckBox();

                                    checkboxHeader.CheckedChanged -= checkboxHeader_CheckedChanged;
                                    checkboxHeader.Checked = true;
                                }
                                catch
                                {
                                }

                                sgFiles.Enabled = true;
                                btnDelete.Enabled = true;

                                sgFiles.AutoGenerateColumns = false;

                                bindingNavigator1.Enabled = true;

                                Application.DoEvents();

                                Manager.WriteLog("Files count(KeyDown) - " + dtFiles.Rows.Count);

                                sgFiles.PageSize = Manager.Grid_PageSize;

                                try
                                {
                                    sgFiles.Columns[1].Visible = false;
                                    sgFiles.Columns[5].Visible = false;
                                    sgFiles.Columns[6].Visible = false;

                                    sgFiles.Columns[0].Visible = true;
                                    sgFiles.Columns[0].Width = 20;

                                    sgFiles.Columns[2].Visible = true;
                                    sgFiles.Columns[2].ReadOnly = true;

                                    sgFiles.Columns[3].Visible = true;
                                    sgFiles.Columns[3].ReadOnly = true;

                                    sgFiles.Columns[4].Visible = true;
                                    sgFiles.Columns[4].Width = 120;
                                    sgFiles.Columns[4].ReadOnly = true;
                                }
                                catch
                                {
                                }

                                sgFiles.Visible = true;

                                btnDelete.Enabled = true;

                                System.Data.DataTable dtFilter = new System.Data.DataTable();
                                System.Data.DataView view = new System.Data.DataView(dtFiles);

                                dtFilter = dtFiles.DefaultView.ToTable();

                                // The box was emptied above, so EscapeLikeValue returns "" and the
                                // filter becomes LIKE '%%', which matches any FullPath text and
                                // shows every loaded row again.
                                view.RowFilter = "[FullPath] LIKE '%" + EscapeLikeValue(txtSearchFile.Text) + "%'";

                                dtFilter = view.ToTable();

                                if (sgFiles != null)
                                {
                                    try
                                    {
                                        sgFiles.DataSource = null;
                                        sgFiles.Rows.Clear();
                                    }
                                    catch
                                    {
                                    }
                                }

                                try
                                {
                                    checkboxHeader.Visible = true;

                                    Manager.WriteLog("bs.Count - " + sgFiles.bs.Count);
                                }
                                catch
                                {
                                }

                                Manager.WriteLog("Binding Grid(KeyDown)");

                                if (sgFiles.InvokeRequired)
                                {
                                    sgFiles.Invoke(new MethodInvoker(() => sgFiles.SetPagedDataSource(dtFilter, bindingNavigator1)));
                                    sgFiles.ClearSelection();

                                    checkboxHeader.CheckedChanged += checkboxHeader_CheckedChanged;
                                }
                                else
                                {
                                    sgFiles.SetPagedDataSource(dtFilter, bindingNavigator1);
                                    sgFiles.ClearSelection();

                                    checkboxHeader.CheckedChanged += checkboxHeader_CheckedChanged;
                                }
                            }
                            else
                            {
                                Manager.WriteLog(sGridSearch_NoData_Msg);
                                AddStatus(sGridSearch_NoData_Msg);

                                if (MessageBox.Show(sGridSearch_NoData_Msg, "", MessageBoxButtons.OK) == System.Windows.Forms.DialogResult.OK)
                                {
                                    txtSearchFile.Text = "";

                                    this.BeginInvoke(new System.Action(() =>
                                    {
                                        sgFiles.DataSource = null;
                                        sgFiles.Columns.Clear();
                                        sgFiles.Rows.Clear();
                                        sgFiles.Clear_BindingList();

                                        Manager.WriteLog("Grid Cleared(KeyDown)");

                                        sgFiles.Refresh();

                                    }
                                    ));

                                    BindGrid_NEW(false);
                                }
                            }

                            bGridSearchEvent = false;
                        }
                        else
                        {
                            // The list is read again from the database, where the emptied box
                            // matches every row.
                            this.BeginInvoke(new System.Action(() =>
                            {
                                // Set with no text check, since this handler emptied the box at
                                // its start.
                                Manager.Status = "GRID-FILTER";
                                Manager.SubStatus = "Search From DB";
                            }
                            ));
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any exception is only logged, and the box stays empty.
                Manager.WriteLog("Excp(btnGridClear_Click) - " + ex.Message.ToString());
            }
        }

        #endregion

        /// <summary>
        /// Keeps chkLatest and chkExceptLatest exclusive, so checking one unchecks the other. The
        /// uncheck fires the other handler, which does nothing because its box is then unchecked,
        /// so the two never loop.
        /// </summary>
        private void chkLatest_CheckedChanged(object sender, EventArgs e)
        {
            if (chkLatest.Checked)
                chkExceptLatest.Checked = false;
        }

        /// <summary>
        /// Mirror of chkLatest_CheckedChanged for the other box.
        /// </summary>
        private void chkExceptLatest_CheckedChanged(object sender, EventArgs e)
        {
            if (chkExceptLatest.Checked)
                chkLatest.Checked = false;
        }

        #region Functions

        /// <summary>
        /// Returns part of param by Visual Basic Mid rules: startIndex is 1-based, and a length
        /// past the end is cut short. So Mid("abcdef", 2, 3) gives "bcd" and Mid("abcdef", 5, 10)
        /// gives "ef". Null or empty input gives "".
        /// </summary>
        public static string Mid(string param, int startIndex, int length)
        {
            string result = "";
            // Strings.Mid throws ArgumentException when startIndex is below 1 or length is
            // negative; that is logged here and "" is returned instead.
            try
            {
                if (!string.IsNullOrEmpty(param))
                {
                    result = Microsoft.VisualBasic.Strings.Mid(param, startIndex, length);
                }
                else
                {
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Mid()) - Ex : " + ex.Message.ToString());
                // param is non-empty here, since Strings.Mid is called only after the
                // IsNullOrEmpty check.
                Manager.WriteLog("Mid() => param : " + param.ToString());
                Manager.WriteLog("Mid() => startIndex : " + startIndex.ToString());
                Manager.WriteLog("Mid() => length : " + length.ToString());
            }
            return result;
        }

        /// <summary>
        /// Escapes text for a DataColumn LIKE expression inside single quotes. Quotes are doubled,
        /// and the wildcards * and % and both brackets are wrapped in brackets so each matches
        /// itself. Null becomes "" and empty stays "".
        /// </summary>
        private static string EscapeLikeValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value ?? "";

            // The capacity is only a starting size; each escaped character grows the output, for
            // example "50%" becomes "50[%]".
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\'':
                        sb.Append("''");
                        break;
                    case '*':
                    case '%':
                    case '[':
                    case ']':
                        sb.Append('[').Append(ch).Append(']');
                        break;
                    default:
                        sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }

        #endregion

        /// <summary>
        /// Standard form disposal: components, the designer's container, is disposed only when
        /// disposing is true, that is from Dispose() rather than the finalizer. The base Form then
        /// releases its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
