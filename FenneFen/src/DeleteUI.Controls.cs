/*
 * Partial DeleteUI form code that sets up the delete screen's text and styling and reads startup
 * settings from BackupSetUp.ini. It also holds the form's database helpers and registers the
 * XceedZip library. get_Data and set_Data are the shared query path: both read DBConn.DB_Type and
 * DBConn.Conn_String, open a fresh connection per call, log the query text and swallow failures.
 * The status, enable and progress helpers only change controls, so they must run on the thread
 * that owns the form. ReadValuesFromINI writes its results into the static Manager and Filters
 * settings that other code reads later.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Net.Sockets;
using System.IO;
using System.Xml.Serialization;
using Xceed.Zip;
using System.Drawing;
using System.Data.SqlTypes;

namespace FenneFen
{
    public partial class DeleteUI : Form
    {
        /// <summary>
        /// Sets the visible captions, using translated text when bLoadCustom is set and built-in
        /// English otherwise. Any exception stops the assignments at that point and is swallowed,
        /// so the remaining controls keep their designer text.
        /// </summary>
        private void LoadMLControls()
        {
            try
            {
                // Each getcultureText call passes langfile, the section "GarleVik", a key and an
                // English fallback, so a missing key still gives a readable caption.
                if (bLoadCustom)
                {
                    // The " :" suffix is added outside the lookup, so translated strings for label
                    // captions need no trailing colon of their own.
                    lblSearch.Text = getcultureText(langfile, "GarleVik", "RUI_lblSearch", "Search File") + " :";
                    lblbackupset.Text = getcultureText(langfile, "GarleVik", "RUI_lblbackupset", "Backup Set") + " :";
                    lblDeleteLocation.Text = getcultureText(langfile, "GarleVik", "RUI_lblBackupLocation", "Backup Location") + " :";
                    lblDate.Text = getcultureText(langfile, "GarleVik", "RUI_lblDate", "Date Search") + " :";
                    lblDtFrom.Text = getcultureText(langfile, "GarleVik", "RUI_lblDtFrom", "Date From") + " :";
                    // lblDtTo and the check boxes and buttons get no colon, matching the
                    // plain-English branch below.
                    lblDtTo.Text = getcultureText(langfile, "GarleVik", "RUI_lblDtTo", "To");
                    chkLatest.Text = getcultureText(langfile, "GarleVik", "RUI_chkLatest", "Only Most Recent Version");
                    chkExceptLatest.Text = getcultureText(langfile, "GarleVik", "chkExceptLatest", "Except Most Recent Version");
                    cbRestoretoOG.Text = getcultureText(langfile, "GarleVik", "RUI_cbRestoretoOG", "Restore to Original location");
                    lblRestoreLocation.Text = getcultureText(langfile, "GarleVik", "RUI_lblRestoreLocation", "Restore Location") + " :";
                    lblHaveDiskLocation.Text = getcultureText(langfile, "GarleVik", "RUI_lblHaveDiskLocation", "Have-A-Disk Location") + " :";
                    btnSearch.Text = getcultureText(langfile, "GarleVik", "RUI_btnSearch", "Search");
                    btnAdd.Text = getcultureText(langfile, "GarleVik", "RUI_btnAdd", "Clear");
                    btnDelete.Text = getcultureText(langfile, "GarleVik", "RUI_btnDelete", "Start Delete");
                    lblFiles.Text = getcultureText(langfile, "GarleVik", "RUI_lblFiles", "Selected File(s)");
                    lblSize.Text = getcultureText(langfile, "GarleVik", "RUI_lblSize", "Selected Size");
                    // The header uses its own RUI_lblDeleteHeader key, so its translation is kept
                    // apart from the other keys.
                    lblHeader.Text = getcultureText(langfile, "GarleVik", "RUI_lblDeleteHeader", "Delete Files");
                    btnPrevBatch.Text = getcultureText(langfile, "GarleVik", "RUI_btnPrevBatch", "Previous Batch");
                    btnNextBatch.Text = getcultureText(langfile, "GarleVik", "RUI_btnNextBatch", "Next Batch");
                }
                else
                {
                    // Fixed English captions used when no custom language file is loaded; keep
                    // them in step with the fallback strings above when adding a control.
                    lblSearch.Text = "Search File :";
                    lblbackupset.Text = "Backup Set :";
                    lblDeleteLocation.Text = "Delete Location :";
                    lblDate.Text = "Date Search :";
                    lblDtFrom.Text = "Date From :";
                    lblDtTo.Text = "To";
                    chkLatest.Text = "Only Most Recent Version";
                    chkExceptLatest.Text = "Except Most Recent Version";
                    cbRestoretoOG.Text = "Restore to Original location";
                    lblRestoreLocation.Text = "Restore Location :";
                    lblHaveDiskLocation.Text = "Have-A-Disk Location :";
                    btnSearch.Text = "Search";
                    btnAdd.Text = "Clear";
                    btnDelete.Text = "Start Delete";
                    lblFiles.Text = "Selected File(s)";
                    lblSize.Text = "Selected Size";
                    lblHeader.Text = "Delete Files";
                    btnPrevBatch.Text = "Previous Batch";
                    btnNextBatch.Text = "Next Batch";
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Applies the shared Colors theme to every control on the form. Unlike most methods here,
        /// its catch rethrows, so a styling failure reaches the caller instead of being hidden.
        /// </summary>
        private void ControlStyle()
        {
            try
            {
                // Labels and check boxes use white text on the theme colour, while input controls
                // use black text on white.
                lblSearch.ForeColor = Colors.FORE_COLOR_WHITE;
                lblSearch.Font = Colors.FONT_LABEL;
                lblSearch.BackColor = Colors.BACK_COLOR_RGB;
                txtSearchString.ForeColor = Colors.FORE_COLOR_BLACK;
                txtSearchString.Font = Colors.FONT_INPUT_CONTROLS;
                txtSearchString.BackColor = Colors.BACK_COLOR_WHITE;
                lblbackupset.ForeColor = Colors.FORE_COLOR_WHITE;
                lblbackupset.Font = Colors.FONT_LABEL;
                lblbackupset.BackColor = Colors.BACK_COLOR_RGB;
                cmbBackupset.ForeColor = Colors.FORE_COLOR_BLACK;
                cmbBackupset.Font = Colors.FONT_INPUT_CONTROLS;
                cmbBackupset.BackColor = Colors.BACK_COLOR_WHITE;
                lblDeleteLocation.ForeColor = Colors.FORE_COLOR_WHITE;
                lblDeleteLocation.Font = Colors.FONT_LABEL;
                lblDeleteLocation.BackColor = Colors.BACK_COLOR_RGB;
                cmbDeleteLocation.ForeColor = Colors.FORE_COLOR_BLACK;
                cmbDeleteLocation.Font = Colors.FONT_INPUT_CONTROLS;
                cmbDeleteLocation.BackColor = Colors.BACK_COLOR_WHITE;
                lblRestoreLocation.ForeColor = Colors.FORE_COLOR_WHITE;
                lblRestoreLocation.Font = Colors.FONT_LABEL;
                lblRestoreLocation.BackColor = Colors.BACK_COLOR_RGB;
                txtRestoreLocation.ForeColor = Colors.BACK_COLOR_WHITE;
                txtRestoreLocation.Font = Colors.FONT_LABEL;
                txtRestoreLocation.BackColor = Colors.BACK_COLOR_RGB;
                lblHaveDiskLocation.ForeColor = Colors.FORE_COLOR_WHITE;
                lblHaveDiskLocation.Font = Colors.FONT_LABEL;
                lblHaveDiskLocation.BackColor = Colors.BACK_COLOR_RGB;
                txtHaveDiskLocation.ForeColor = Colors.BACK_COLOR_WHITE;
                txtHaveDiskLocation.Font = Colors.FONT_LABEL;
                txtHaveDiskLocation.BackColor = Colors.BACK_COLOR_RGB;
                lblDate.ForeColor = Colors.FORE_COLOR_WHITE;
                lblDate.Font = Colors.FONT_LABEL;
                lblDate.BackColor = Colors.BACK_COLOR_RGB;
                cmbDate.ForeColor = Colors.FORE_COLOR_BLACK;
                cmbDate.Font = Colors.FONT_INPUT_CONTROLS;
                cmbDate.BackColor = Colors.BACK_COLOR_WHITE;
                lblDtFrom.ForeColor = Colors.FORE_COLOR_WHITE;
                lblDtFrom.Font = Colors.FONT_LABEL;
                lblDtFrom.BackColor = Colors.BACK_COLOR_RGB;
                dtpFrom.ForeColor = Colors.FORE_COLOR_BLACK;
                dtpFrom.Font = Colors.FONT_INPUT_CONTROLS;
                dtpFrom.BackColor = Colors.BACK_COLOR_WHITE;
                lblDtTo.ForeColor = Colors.FORE_COLOR_WHITE;
                lblDtTo.Font = Colors.FONT_LABEL;
                lblDtTo.BackColor = Colors.BACK_COLOR_RGB;
                dtpTo.ForeColor = Colors.FORE_COLOR_BLACK;
                dtpTo.Font = Colors.FONT_INPUT_CONTROLS;
                dtpTo.BackColor = Colors.BACK_COLOR_WHITE;
                chkLatest.ForeColor = Colors.FORE_COLOR_WHITE;
                chkLatest.Font = Colors.FONT_LABEL;
                chkLatest.BackColor = Colors.BACK_COLOR_RGB;
                chkExceptLatest.ForeColor = Colors.FORE_COLOR_WHITE;
                chkExceptLatest.Font = Colors.FONT_LABEL;
                chkExceptLatest.BackColor = Colors.BACK_COLOR_RGB;
                cbRestoretoOG.ForeColor = Colors.FORE_COLOR_WHITE;
                cbRestoretoOG.Font = Colors.FONT_LABEL;
                cbRestoretoOG.BackColor = Colors.BACK_COLOR_RGB;
                chkRestorePermissionFile.ForeColor = Colors.FORE_COLOR_WHITE;
                chkRestorePermissionFile.Font = Colors.FONT_LABEL;
                chkRestorePermissionFile.BackColor = Colors.BACK_COLOR_RGB;
                chkRestorePermissionFile.ForeColor = Colors.FORE_COLOR_WHITE;
                chkRestorePermissionFile.Font = Colors.FONT_LABEL;
                chkRestorePermissionFile.BackColor = Colors.BACK_COLOR_RGB;
                chkOnlyPlugin.ForeColor = Colors.FORE_COLOR_WHITE;
                chkOnlyPlugin.Font = Colors.FONT_LABEL;
                chkOnlyPlugin.BackColor = Colors.BACK_COLOR_RGB;

                // The progress counters use the larger header font so the running totals stand out
                // from the input labels.
                lblFiles.ForeColor = Colors.FORE_COLOR_WHITE;
                lblFiles.Font = Colors.FONT_LABEL_HEADER;
                lblFiles.BackColor = Colors.BACK_COLOR_RGB;
                lblSize.ForeColor = Colors.FORE_COLOR_WHITE;
                lblSize.Font = Colors.FONT_LABEL_HEADER;
                lblSize.BackColor = Colors.BACK_COLOR_RGB;
                lblSelected.ForeColor = Colors.FORE_COLOR_WHITE;
                lblSelected.Font = Colors.FONT_LABEL_HEADER;
                lblSelected.BackColor = Colors.BACK_COLOR_RGB;
                lblFilesSelected.ForeColor = Colors.FORE_COLOR_WHITE;
                lblFilesSelected.Font = Colors.FONT_LABEL_HEADER;
                lblFilesSelected.BackColor = Colors.BACK_COLOR_RGB;
                lblBytesSelected.ForeColor = Colors.FORE_COLOR_WHITE;
                lblBytesSelected.Font = Colors.FONT_LABEL_HEADER;
                lblBytesSelected.BackColor = Colors.BACK_COLOR_RGB;
                lblRestored.ForeColor = Colors.FORE_COLOR_WHITE;
                lblRestored.Font = Colors.FONT_LABEL_HEADER;
                lblRestored.BackColor = Colors.BACK_COLOR_RGB;
                lblFilesRestored.ForeColor = Colors.FORE_COLOR_WHITE;
                lblFilesRestored.Font = Colors.FONT_LABEL_HEADER;
                lblFilesRestored.BackColor = Colors.BACK_COLOR_RGB;
                lblBytesRestored.ForeColor = Colors.FORE_COLOR_WHITE;
                lblBytesRestored.Font = Colors.FONT_LABEL_HEADER;
                lblBytesRestored.BackColor = Colors.BACK_COLOR_RGB;
                lblNotRestored.ForeColor = Colors.FORE_COLOR_WHITE;
                lblNotRestored.Font = Colors.FONT_LABEL_HEADER;
                lblNotRestored.BackColor = Colors.BACK_COLOR_RGB;
                lblFilesnotRestored.ForeColor = Colors.FORE_COLOR_WHITE;
                lblFilesnotRestored.Font = Colors.FONT_LABEL_HEADER;
                lblFilesnotRestored.BackColor = Colors.BACK_COLOR_RGB;
                lbtnBytesNotRestored.ForeColor = Colors.FORE_COLOR_WHITE;
                lbtnBytesNotRestored.Font = Colors.FONT_LABEL_HEADER;
                lbtnBytesNotRestored.BackColor = Colors.BACK_COLOR_RGB;

                ///Main Screen Style
                this.BackColor = Colors.BACK_COLOR_WHITE;
                // Buttons reverse the label scheme, with the theme colour as text on a white
                // background.
                btnChangeLocation.BackColor = Colors.FORE_COLOR_WHITE;
                btnChangeLocation.Font = Colors.FONT_LABEL;
                btnChangeLocation.ForeColor = Colors.BACK_COLOR_RGB;
                btnHDBrowse.BackColor = Colors.FORE_COLOR_WHITE;
                btnHDBrowse.Font = Colors.FONT_LABEL;
                btnHDBrowse.ForeColor = Colors.BACK_COLOR_RGB;
                btnAdd.BackColor = Colors.FORE_COLOR_WHITE;
                btnAdd.Font = Colors.FONT_LABEL;
                btnAdd.ForeColor = Colors.BACK_COLOR_RGB;
                btnSearch.BackColor = Colors.FORE_COLOR_WHITE;
                btnSearch.Font = Colors.FONT_LABEL;
                btnSearch.ForeColor = Colors.BACK_COLOR_RGB;
                btnDelete.BackColor = Colors.FORE_COLOR_WHITE;
                btnDelete.Font = Colors.FONT_LABEL;
                btnDelete.ForeColor = Colors.BACK_COLOR_RGB;
                btnPrevBatch.BackColor = Colors.FORE_COLOR_WHITE;
                btnPrevBatch.Font = Colors.FONT_LABEL;
                btnPrevBatch.ForeColor = Colors.BACK_COLOR_RGB;
                btnNextBatch.BackColor = Colors.FORE_COLOR_WHITE;
                btnNextBatch.Font = Colors.FONT_LABEL;
                btnNextBatch.ForeColor = Colors.BACK_COLOR_RGB;
                pnlInputControls.BackColor = Colors.PANEL_BACK_COLOR_RGB;
                lblRight.BackColor = Colors.BACK_COLOR_RGB;
                lblLeft.BackColor = Colors.BACK_COLOR_RGB;
                lblBottom.BackColor = Colors.BACK_COLOR_RGB;

                //Top Bar
                lbtnClose.BackColor = Colors.BACK_COLOR_RGB;
                // The close and minimize link labels set LinkColor and ActiveLinkColor as well,
                // because a LinkLabel draws its text with those and ignores ForeColor.
                lbtnClose.Font = Colors.FONT_CLOSE_BTN;
                lbtnClose.ForeColor = Colors.FORE_COLOR_WHITE;
                lbtnClose.LinkColor = Colors.FORE_COLOR_WHITE;
                lbtnClose.ActiveLinkColor = Colors.FORE_COLOR_WHITE;
                lbtnMinimize.BackColor = Colors.BACK_COLOR_RGB;
                lbtnMinimize.Font = Colors.FONT_CLOSE_BTN;
                lbtnMinimize.ForeColor = Colors.FORE_COLOR_WHITE;
                lbtnMinimize.LinkColor = Colors.FORE_COLOR_WHITE;
                lbtnMinimize.ActiveLinkColor = Colors.FORE_COLOR_WHITE;
                lblHeader.ForeColor = Colors.FORE_COLOR_WHITE;
                lblHeader.Font = Colors.FONT_TOPBAR;
                lblHeader.BackColor = Colors.BACK_COLOR_RGB;
                pnltopPanel.BackColor = Colors.PANEL_BACK_COLOR_RGB;
                // The divider line is given a fixed mid-grey (171, 171, 171) rather than a Colors
                // constant.
                lineShape1.BorderColor = System.Drawing.Color.FromArgb(Convert.ToByte(171), Convert.ToByte(171), Convert.ToByte(171));
                pnltopPanel.BorderStyle = BorderStyle.None;
            }
            catch (Exception) { throw; }
        }
        /// <summary>
        /// Turns the main panel on or off and marks the change by switching control fonts between
        /// bold (enabled) and regular (disabled). The call and its argument are logged first, and
        /// any exception is swallowed.
        /// </summary>
        public void EnableControls(bool bStatus)
        {
            Manager.WriteLog("Calling EnableControls() - " + bStatus.ToString());

            try
            {
                // Disabling pnlImageMain also disables the controls it contains, which keeps the
                // user from starting a second action while one runs.
                pnlImageMain.Enabled = bStatus;
                if (!bStatus)
                {
                    // Each new Font is built from the control's current font, so family and size
                    // are kept and only the style changes.
                    btnAdd.Font = new System.Drawing.Font(btnAdd.Font, System.Drawing.FontStyle.Regular);
                    btnSearch.Font = new System.Drawing.Font(btnSearch.Font, System.Drawing.FontStyle.Regular);
                    btnChangeLocation.Font = new System.Drawing.Font(btnChangeLocation.Font, System.Drawing.FontStyle.Regular);
                    btnHDBrowse.Font = new System.Drawing.Font(btnHDBrowse.Font, System.Drawing.FontStyle.Regular);
                    btnDelete.Font = new System.Drawing.Font(btnDelete.Font, System.Drawing.FontStyle.Regular);
                    chkLatest.Font = new System.Drawing.Font(chkLatest.Font, System.Drawing.FontStyle.Regular);
                    chkExceptLatest.Font = new System.Drawing.Font(chkExceptLatest.Font, System.Drawing.FontStyle.Regular);
                    cbRestoretoOG.Font = new System.Drawing.Font(cbRestoretoOG.Font, System.Drawing.FontStyle.Regular);
                    chkRestorePermissionFile.Font = new System.Drawing.Font(chkRestorePermissionFile.Font, System.Drawing.FontStyle.Regular);
                    chkShowPermission.Font = new System.Drawing.Font(chkShowPermission.Font, System.Drawing.FontStyle.Regular);
                    lblSearch.Font = new System.Drawing.Font(lblSearch.Font, System.Drawing.FontStyle.Regular);
                    lblbackupset.Font = new System.Drawing.Font(lblbackupset.Font, System.Drawing.FontStyle.Regular);
                    lblDeleteLocation.Font = new System.Drawing.Font(lblDeleteLocation.Font, System.Drawing.FontStyle.Regular);
                    lblRestoreLocation.Font = new System.Drawing.Font(lblRestoreLocation.Font, System.Drawing.FontStyle.Regular);
                    txtRestoreLocation.Font = new System.Drawing.Font(txtRestoreLocation.Font, System.Drawing.FontStyle.Regular);
                    lblHaveDiskLocation.Font = new System.Drawing.Font(lblHaveDiskLocation.Font, System.Drawing.FontStyle.Regular);
                    txtHaveDiskLocation.Font = new System.Drawing.Font(txtHaveDiskLocation.Font, System.Drawing.FontStyle.Regular);
                    lblDate.Font = new System.Drawing.Font(lblDate.Font, System.Drawing.FontStyle.Regular);
                    lblDtFrom.Font = new System.Drawing.Font(lblDtFrom.Font, System.Drawing.FontStyle.Regular);
                    lblDtTo.Font = new System.Drawing.Font(lblDtTo.Font, System.Drawing.FontStyle.Regular);
                }
                else
                {
                    btnAdd.Font = new System.Drawing.Font(btnAdd.Font, System.Drawing.FontStyle.Bold);
                    btnSearch.Font = new System.Drawing.Font(btnSearch.Font, System.Drawing.FontStyle.Bold);
                    btnChangeLocation.Font = new System.Drawing.Font(btnChangeLocation.Font, System.Drawing.FontStyle.Bold);
                    btnHDBrowse.Font = new System.Drawing.Font(btnHDBrowse.Font, System.Drawing.FontStyle.Bold);
                    btnDelete.Font = new System.Drawing.Font(btnDelete.Font, System.Drawing.FontStyle.Bold);
                    chkLatest.Font = new System.Drawing.Font(chkLatest.Font, System.Drawing.FontStyle.Bold);
                    chkExceptLatest.Font = new System.Drawing.Font(chkExceptLatest.Font, System.Drawing.FontStyle.Bold);
                    cbRestoretoOG.Font = new System.Drawing.Font(cbRestoretoOG.Font, System.Drawing.FontStyle.Bold);
                    chkRestorePermissionFile.Font = new System.Drawing.Font(chkRestorePermissionFile.Font, System.Drawing.FontStyle.Bold);
                    chkShowPermission.Font = new System.Drawing.Font(chkShowPermission.Font, System.Drawing.FontStyle.Bold);
                    lblSearch.Font = new System.Drawing.Font(lblSearch.Font, System.Drawing.FontStyle.Bold);
                    lblbackupset.Font = new System.Drawing.Font(lblbackupset.Font, System.Drawing.FontStyle.Bold);
                    lblDeleteLocation.Font = new System.Drawing.Font(lblDeleteLocation.Font, System.Drawing.FontStyle.Bold);
                    lblRestoreLocation.Font = new System.Drawing.Font(lblRestoreLocation.Font, System.Drawing.FontStyle.Bold);
                    txtRestoreLocation.Font = new System.Drawing.Font(txtRestoreLocation.Font, System.Drawing.FontStyle.Bold);
                    lblHaveDiskLocation.Font = new System.Drawing.Font(lblHaveDiskLocation.Font, System.Drawing.FontStyle.Bold);
                    txtHaveDiskLocation.Font = new System.Drawing.Font(txtHaveDiskLocation.Font, System.Drawing.FontStyle.Bold);
                    lblDate.Font = new System.Drawing.Font(lblDate.Font, System.Drawing.FontStyle.Bold);
                    lblDtFrom.Font = new System.Drawing.Font(lblDtFrom.Font, System.Drawing.FontStyle.Bold);
                    lblDtTo.Font = new System.Drawing.Font(lblDtTo.Font, System.Drawing.FontStyle.Bold);
                }
                // The tree view is checked for null first because it may not exist yet when this
                // is called.
                if (tvwSelection != null)
                {
                    // The tree is re-enabled only when enabling and it holds nodes; on disable it
                    // is left as it is.
                    if (bStatus && tvwSelection.Nodes.Count > 0) tvwSelection.Enabled = true;
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Shows a status line in the status strip and writes it to the log. Failures are swallowed
        /// so status reporting can never stop the caller.
        /// </summary>
        public void AddStatus(string strStatus)
        {
            try
            {
                // Logs at level 4 only when the text differs from what is shown, so repeated
                // identical statuses are logged once.
                if (tsStatusMsg.Text != strStatus)
                    Manager.WriteLog("STATUS : " + strStatus, 4);

                // In silent mode nothing is shown, but the message is still logged and the form is
                // still refreshed below.
                if (!Manager.Silent_Interface)
                {
                    string toDisplay;
                    // Long messages are cut to fit the strip: a 75-character status shows only its
                    // first 60 characters, while the log above keeps the full text.
                    if (strStatus.Length > 60)
                    {
                        toDisplay = strStatus.Substring(0, 60);
                    }
                    else
                        toDisplay = strStatus;

                    tsStatusMsg.Text = toDisplay.ToString();
                    // DoEvents lets the status strip repaint while the caller keeps working on the
                    // UI thread.
                    Application.DoEvents();
                }
            }
            catch (Exception) { }
            // Refresh sits in its own try so it still runs when the block above throws, for
            // example on a null status string.
            try
            {
                this.Refresh();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs a SELECT against Access through OleDb or against SQL Server through SqlClient, as
        /// DBConn.DB_Type decides, and returns the first result table. On any failure, or an
        /// unknown DB_Type, it returns null; a query that matches no rows gives an empty table
        /// instead, so callers must check for null.
        /// </summary>
        private System.Data.DataTable get_Data(string sQuery)
        {
            System.Data.DataSet dsTemp = new System.Data.DataSet();

            try
            {
                Manager.WriteLog("QUERY - " + sQuery);
                
                // Any other DB_Type runs no query and falls through to the null return.
                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                {
                    try
                    {
                        // Access calls are serialised on this form instance, so two threads using
                        // this form never use the file at once; the SQL Server branch takes no
                        // lock.
                        lock (this)
                        {
                            // A new connection is opened for each query and disposed by the using
                            // block, so no connection state is kept between calls.
                            using (System.Data.OleDb.OleDbConnection cnTemp = new System.Data.OleDb.OleDbConnection(DBConn.Conn_String))
                            {
                                System.Data.OleDb.OleDbCommand objCmd = new System.Data.OleDb.OleDbCommand(sQuery, cnTemp);
                                cnTemp.Open();

                                System.Data.OleDb.OleDbDataAdapter MyReadOleDbAdapter = new System.Data.OleDb.OleDbDataAdapter();
                                MyReadOleDbAdapter.SelectCommand = objCmd;
                                MyReadOleDbAdapter.Fill(dsTemp);

                                cnTemp.Close();
                                MyReadOleDbAdapter = null;
                                objCmd = null;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors from a missing Jet table are not logged, so probing for a table
                        // that may not exist leaves no error entry.
                        if (!ex.Message.ToString().Contains("The Microsoft Jet database engine cannot find the input table"))
                            Manager.WriteLog("Excp(get_Data) - " + ex.Message.ToString(), 0);
                    }
                }
                else if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                {
                    try
                    {
                        using (System.Data.SqlClient.SqlConnection cnTemp = new System.Data.SqlClient.SqlConnection(DBConn.Conn_String))
                        {
                            System.Data.SqlClient.SqlCommand objCmd = new System.Data.SqlClient.SqlCommand(sQuery, cnTemp);
                            // A CommandTimeout of 0 lets SQL Server queries run with no time
                            // limit, so long catalog scans are not cut off.
                            objCmd.CommandTimeout = 0;

                            cnTemp.Open();

                            System.Data.SqlClient.SqlDataAdapter MyReadSqlAdapter = new System.Data.SqlClient.SqlDataAdapter();
                            MyReadSqlAdapter.SelectCommand = objCmd;
                            MyReadSqlAdapter.Fill(dsTemp);

                            cnTemp.Close();
                            MyReadSqlAdapter = null;
                            objCmd = null;
                        }
                    }
                    catch (Exception exe)
                    {
                        Manager.WriteLog("Excp(get_Data) - " + exe.Message.ToString(), 1);
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(get_Data) - " + ex.Message.ToString(), 0);
            }
            // Only the first table is returned; any further result sets from a batch query are
            // dropped.
            if (dsTemp != null && dsTemp.Tables.Count > 0)
            { return dsTemp.Tables[0]; }
            else
            { return null; }
        }

        /// <summary>
        /// Runs a non-query statement on the configured database and reports success as 1 or 0, not
        /// the real row count. Errors are logged and swallowed, so a failed statement also returns
        /// 0.
        /// </summary>
        private int set_Data(string sQuery)
        {
            int NoOfRows = 0;
            try
            {

                Manager.WriteLog("QUERY - " + sQuery);
                // DoEvents before and after the call keeps the form responsive around a statement
                // that may run for a long time.
                Application.DoEvents();

                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                {
                    try
                    {
                        lock (this)
                        {
                            using (System.Data.OleDb.OleDbConnection cnTemp = new System.Data.OleDb.OleDbConnection(DBConn.Conn_String))
                            {
                                System.Data.OleDb.OleDbCommand objCmd = new System.Data.OleDb.OleDbCommand(sQuery, cnTemp);
                                cnTemp.Open();


                                // The real affected-row count is logged here before it is reduced
                                // to a flag below.
                                NoOfRows = objCmd.ExecuteNonQuery();
                                Manager.WriteLog("Records Affected " + NoOfRows.ToString());

                                cnTemp.Close();
                                objCmd = null;
                                // A CREATE statement is forced to 1 so a successful table creation
                                // counts as success whatever row count the provider returns.
                                if (sQuery.StartsWith("CREATE"))
                                    NoOfRows = 1;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The Access error "Cannot find table or constraint." is not logged, so a
                        // DROP or ALTER on a missing object fails without an error entry.
                        if (ex.Message.ToString() != "Cannot find table or constraint.")
                            Manager.WriteLog("Excp(set_Data()DeleteUI()1) - " + ex.Message.ToString(), 0);
                    }
                }
                else if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                {
                    try
                    {
                        using (System.Data.SqlClient.SqlConnection cnTemp = new System.Data.SqlClient.SqlConnection(DBConn.Conn_String))
                        {
                            System.Data.SqlClient.SqlCommand objCmd = new System.Data.SqlClient.SqlCommand(sQuery, cnTemp);
                            objCmd.CommandTimeout = 0;
                            cnTemp.Open();

                            NoOfRows = objCmd.ExecuteNonQuery();
                            Manager.WriteLog("Records Affected " + NoOfRows.ToString());

                            cnTemp.Close();
                            objCmd = null;
                        }
                    }
                    catch (Exception e)
                    {
                        // On SQL Server failures the query text is logged along with the message
                        // so the failing statement can be found.
                        Manager.WriteLog("Excp(set_Data()DeleteUI()2) - sQuery: " + sQuery.ToString(), 0);
                        Manager.WriteLog("Excp(set_Data()DeleteUI()2) - " + e.Message.ToString(), 0);
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(set_Data()DeleteUI()3) - sQuery: " + sQuery.ToString(), 0);
                Manager.WriteLog("Excp(set_Data()DeleteUI()3) - " + ex.Message.ToString(), 0);
            }
            Application.DoEvents();
            // Any non-zero count becomes 1: 250 updated rows gives 1, -1 from a DDL statement
            // gives 1, and 0 rows or a caught failure gives 0.
            if (NoOfRows != 0) NoOfRows = 1; else NoOfRows = 0;
            return NoOfRows;
        }
        /// <summary>
        /// Sets a column default on the CATALOG table so RStatus is 0 for new rows that give no
        /// value. Errors are logged and not rethrown.
        /// </summary>
        private void SetDefaultValue_RStatus()
        {
            int iRecords = 0;
            try
            {
                Manager.WriteLog("Calling SetDefaultValue_RStatus()...");

                string sSqlQuery = "UPDATE [CATALOG] SET [RStatus] = 0 WHERE [RStatus] IS NULL";
                sSqlQuery = "ALTER TABLE [CATALOG] ALTER COLUMN [RStatus] SET DEFAULT 0";
                // Only the ALTER statement held in sSqlQuery at this point is sent; a column
                // default affects rows inserted later and leaves existing NULLs as they are.
                iRecords = set_Data(sSqlQuery);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Reset_Marked_Files) - " + ex.Message.ToString(), 0);
            }
        }
        /// <summary>
        /// Puts the progress counters back to placeholder dashes, clears the per-file progress text
        /// and hides the counter labels.
        /// </summary>
        private void Reset_Progress()
        {
            try
            {
                Manager.WriteLog("Calling Reset_Progress()...");

                // A dash placeholder is shown until counts are filled in, so an old run's totals
                // are never shown for a new one.
                lblFilesSelected.Text = " - ";
                lblBytesSelected.Text = " - ";
                lblFilesRestored.Text = " - ";
                lblBytesRestored.Text = " - ";
                lblFilesnotRestored.Text = " - ";
                lbtnBytesNotRestored.Text = " - ";
                lblFileProgress.Text = "";

                // lblFileProgress is cleared above but not hidden here, because Visible_Progress
                // does not include it.
                Visible_Progress(false);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Reset_Progress) - " + ex.Message.ToString(), 0);
            }
        }
        /// <summary>
        /// Shows or hides every selected, restored and not-restored counter label together so they
        /// never appear half shown.
        /// </summary>
        public void Visible_Progress(bool bStatus)
        {
            try
            {
                lblFiles.Visible = bStatus;
                lblSize.Visible = bStatus;
                lblSelected.Visible = bStatus;
                lblFilesSelected.Visible = bStatus;
                lblBytesSelected.Visible = bStatus;
                lblRestored.Visible = bStatus;
                lblFilesRestored.Visible = bStatus;
                lblBytesRestored.Visible = bStatus;
                lblNotRestored.Visible = bStatus;
                lblFilesnotRestored.Visible = bStatus;
                lbtnBytesNotRestored.Visible = bStatus;

            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Visible_Progress) - " + ex.Message.ToString(), 0);
            }
        }
        /// <summary>
        /// Reads the Restore and NGClient settings from BackupSetUp.ini in the application folder
        /// into Manager and Filters. Each flag is set to its default first, so an empty value keeps
        /// that default. An exception stops reading, and every later setting keeps whatever value
        /// it already held.
        /// </summary>
        private void ReadValuesFromINI()
        {
            //Added for BackupSetUp.ini settings - 03-03-2014
            string sTemp = "";
            try
            {
                // The path is stored on Manager so other code can read the same ini file without
                // building the path again.
                string StrINIPath = System.IO.Path.Combine(Application.StartupPath, "BackupSetUp.ini");
                Manager.BkupSetUp_INI_Path = StrINIPath;
                Manager.WriteLog("BkupSetUp_INI_Path : " + Manager.BkupSetUp_INI_Path, 3);


                // For ShowSearchPrompt, any value except "false" (case and spaces ignored) keeps
                // the prompt on, so a typo such as "flase" still means true.
                Manager.Show_Search_Prompt = true;
                sTemp = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "ShowSearchPrompt", "True");
                if (!string.IsNullOrEmpty(sTemp))
                {
                    if (sTemp.Trim().ToLower() == "false") Manager.Show_Search_Prompt = false;
                    else Manager.Show_Search_Prompt = true;
                }
                Manager.WriteLog("Show_Search_Prompt : " + Manager.Show_Search_Prompt.ToString());

                // Grid Batch size and Page Size to Display on grid
                sTemp = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "GridBatchSize", "500000");
                // A value of "0" leaves Grid_BatchSize unchanged; a non-numeric value throws in
                // Convert.ToInt32 and skips every setting below.
                if (sTemp != "0") Manager.Grid_BatchSize = Convert.ToInt32(sTemp);
                // The batch is never smaller than one grid page: a configured 100 with a page size
                // of 500 becomes 500.
                if (Manager.Grid_BatchSize < Manager.Grid_PageSize) Manager.Grid_BatchSize = Manager.Grid_PageSize;




                //Changed to default true - On 07/5/2013
                Filters.REVERSE_SPLIT = true;
                // Reverse split stays on unless the value is exactly "false".
                sTemp = GetIniFileString(Manager.BkupSetUp_INI_Path, "NGClient", "ReverseSplit", "True");
                // An empty value skips the check and keeps the true set just above.
                if (!string.IsNullOrEmpty(sTemp))
                {
                    if (sTemp.Trim().ToLower() == "false") Filters.REVERSE_SPLIT = false;
                    else Filters.REVERSE_SPLIT = true;
                }
                Manager.WriteLog("ReverseSplit : " + Filters.REVERSE_SPLIT.ToString());


                //Skip Re_Indexing in updation based on .INI value - 5/3/2014
                Filters.REINDEX = true;
                // ReIndex works like ReverseSplit: it stays true unless the value is "false".
                sTemp = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "ReIndex", "True");
                if (!string.IsNullOrEmpty(sTemp))
                {
                    if (sTemp.Trim().ToLower() == "false") Filters.REINDEX = false;
                    else Filters.REINDEX = true;
                }
                Manager.WriteLog("REINDEX : " + Filters.REINDEX.ToString());

                //Skip Update auto Increment in updation based on .INI value - 5/3/2014
                Filters.UPDATE_FILEINDEX = false;
                // UpdateFileIndex defaults to false, yet any value other than "false", such as
                // "yes" or "1", turns it on.
                sTemp = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "UpdateFileIndex", "False");
                if (!string.IsNullOrEmpty(sTemp))
                {
                    if (sTemp.Trim().ToLower() == "false") Filters.UPDATE_FILEINDEX = false;
                    else Filters.UPDATE_FILEINDEX = true;
                }
                Manager.WriteLog("UPDATE_FILEINDEX : " + Filters.UPDATE_FILEINDEX.ToString());

                //Update Fields based on .INI value - 29/07/2013
                Filters.UPDATE_NULL_VALUES = false;
                // UpdateNulls follows the same rule: off by default, and any value other than
                // "false" turns it on.
                sTemp = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "UpdateNulls", "False");
                if (!string.IsNullOrEmpty(sTemp))
                {
                    if (sTemp.Trim().ToLower() == "false") Filters.UPDATE_NULL_VALUES = false;
                    else Filters.UPDATE_NULL_VALUES = true;
                }
                Manager.WriteLog("UpdateNulls : " + Filters.UPDATE_NULL_VALUES.ToString());

            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(ReadValuesFromINI) - " + ex.Message.ToString());
            }
        }

        /// <summary>
        /// Registers XceedZip.dll from the LANRERO Common Files folder with regsvr32, choosing the
        /// folder and regsvr32 copy by Manager.Is64Bit. Each outcome is logged, and exceptions are
        /// logged and not rethrown.
        /// </summary>
        private void RegisterXceed()
        {
            try
            {
                string sLANREROPath = "";
                bool blOSPathExists = false;
                string sRegSrvPath = "";

                // On 64-bit Windows the 32-bit Common Files folder and the SysWOW64 regsvr32 are
                // used, since that copy registers 32-bit COM libraries.
                if (Manager.Is64Bit)
                {
                    sLANREROPath = "C:\\Program Files (x86)\\Common Files\\LANRERO\\";
                    // The Windows folder comes from the windir environment variable rather than a
                    // fixed drive letter, although the LANRERO folder above does assume drive C.
                    sRegSrvPath = Environment.GetEnvironmentVariable("windir") + "\\SysWOW64\\regsvr32.exe";
                }
                else
                {
                    sLANREROPath = "C:\\Program Files\\Common Files\\LANRERO\\";
                    sRegSrvPath = Environment.GetEnvironmentVariable("windir") + "\\System32\\regsvr32.exe";
                }
                // Registration runs only when that regsvr32 executable exists; otherwise the
                // missing path is logged.
                if (File.Exists(sRegSrvPath)) blOSPathExists = true;
                if (blOSPathExists)
                {
                    // RunRegSvr32 gets the library name, its folder and the regsvr32 path, and its
                    // true or false result decides which log message is written.
                    if (RunRegSvr32("XceedZip.dll", sLANREROPath, sRegSrvPath))
                    {
                        Manager.WriteLog("XceedZip dll registered successfully.", 3);
                    }
                    else
                        Manager.WriteLog("XceedZip dll registeration failed.", 0);
                }
                else
                    Manager.WriteLog("File not exists - " + sRegSrvPath, 0);


            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(RegisterXceed) - " + ex.Message.ToString(), 0);
            }

        }
    }
}
