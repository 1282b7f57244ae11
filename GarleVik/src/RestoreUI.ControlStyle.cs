/*
 * Sets up the restore window's look, captions and helpers, and reads its settings. LoadMLControls
 * fills captions from a language file or fixed English text. ControlStyle applies the shared
 * Colors palette, and EnableControls switches fonts between bold and regular to show whether the
 * form is active. AddStatus mirrors progress text to the log and the status strip. get_Data and
 * set_Data run raw SQL on an Access (OleDb) or SQL Server connection, chosen by DBConn.DB_Type;
 * other helpers send fixed statements through them, and ReadValuesFromINI loads restore options
 * from BackupSetUp.ini into static fields on Manager and Filters.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace GarleVik
{
    public partial class RestoreUI : Form
    {
        /// <summary>
        /// Sets every visible caption. With bLoadCustom, each text comes from getcultureText using
        /// langfile, section "GarleVik", a key starting with RUI_ and an English default text. The
        /// whole body shares one try with an empty catch, so if a lookup fails part-way, the
        /// earlier controls keep their new captions and the later ones keep their designer text.
        /// </summary>
        private void LoadMLControls()
        {
            try
            {
                if (bLoadCustom)
                {
                    // The " :" suffix is added here, not taken from the language file, so
                    // translated entries should hold only the bare words.
                    lblSearch.Text = getcultureText(langfile, "GarleVik", "RUI_lblSearch", "Search File") + " :";
                    lblbackupset.Text = getcultureText(langfile, "GarleVik", "RUI_lblbackupset", "Backup Set") + " :";
                    lblBackupLocation.Text = getcultureText(langfile, "GarleVik", "RUI_lblBackupLocation", "Backup Location") + " :";
                    lblDate.Text = getcultureText(langfile, "GarleVik", "RUI_lblDate", "Date Search") + " :";
                    lblDtFrom.Text = getcultureText(langfile, "GarleVik", "RUI_lblDtFrom", "Date From") + " :";
                    lblDtTo.Text = getcultureText(langfile, "GarleVik", "RUI_lblDtTo", "To");
                    chkLatest.Text = getcultureText(langfile, "GarleVik", "RUI_chkLatest", "Only Most Recent Version");
                    cbRestoretoOG.Text = getcultureText(langfile, "GarleVik", "RUI_cbRestoretoOG", "Restore to Original location");
                    lblRestoreLocation.Text = getcultureText(langfile, "GarleVik", "RUI_lblRestoreLocation", "Restore Location") + " :";
                    lblHaveDiskLocation.Text = getcultureText(langfile, "GarleVik", "RUI_lblHaveDiskLocation", "Have-A-Disk Location") + " :";
                    btnSearch.Text = getcultureText(langfile, "GarleVik", "RUI_btnSearch", "Search");
                    // btnAdd is captioned "Clear" under the key RUI_btnAdd, so the key name and
                    // the caption differ on purpose in the language file.
                    btnAdd.Text = getcultureText(langfile, "GarleVik", "RUI_btnAdd", "Clear");
                    btnRestore.Text = getcultureText(langfile, "GarleVik", "RUI_btnRestore", "Start Restore");
                    // lblFiles and lblSize get " : " with a trailing space, unlike the other
                    // labels, which leaves a gap before the count that sits next to them.
                    lblFiles.Text = getcultureText(langfile, "GarleVik", "RUI_lblFiles", "Selected File(s)") + " : ";
                    lblSize.Text = getcultureText(langfile, "GarleVik", "RUI_lblSize", "Selected Size") + " : ";
                    lblHeader.Text = getcultureText(langfile, "GarleVik", "RUI_lblHeader", "Restore Files");
                    btnPrevBatch.Text = getcultureText(langfile, "GarleVik", "RUI_btnPrevBatch", "Previous Batch");
                    btnNextBatch.Text = getcultureText(langfile, "GarleVik", "RUI_btnNextBatch", "Next Batch");
                    // The grid buttons reuse the RUI_btnSearch and RUI_btnAdd keys, so they always
                    // show the same words as btnSearch and btnAdd.
                    btnGridSearch.Text = getcultureText(langfile, "GarleVik", "RUI_btnSearch", "Search");
                    btnGridClear.Text = getcultureText(langfile, "GarleVik", "RUI_btnAdd", "Clear");
                }
                else
                {
                    // This is the fixed English fallback. btnGridSearch and btnGridClear are not
                    // set in this branch, so they keep whatever text the designer gave them.
                    lblSearch.Text = "Search File :";
                    lblbackupset.Text = "Backup Set :";
                    lblBackupLocation.Text = "Backup Location :";
                    lblDate.Text = "Date Search :";
                    lblDtFrom.Text = "Date From :";
                    lblDtTo.Text = "To";
                    chkLatest.Text = "Only Most Recent Version";
                    cbRestoretoOG.Text = "Restore to Original location";
                    lblRestoreLocation.Text = "Restore Location :";
                    lblHaveDiskLocation.Text = "Have-A-Disk Location :";
                    btnSearch.Text = "Search";
                    btnAdd.Text = "Clear";
                    btnRestore.Text = "Start Restore";
                    lblFiles.Text = "Selected File(s) : ";
                    lblSize.Text = "Selected Size : ";
                    lblHeader.Text = "Restore Files";
                    btnPrevBatch.Text = "Previous Batch";
                    btnNextBatch.Text = "Next Batch";
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Applies the palette. Labels and check boxes get white text on BACK_COLOR_RGB, input
        /// boxes get black text on white, and buttons invert the band colours. Unlike the other
        /// helpers here, this method rethrows, so a styling failure reaches the caller instead of
        /// being hidden.
        /// </summary>
        private void ControlStyle()
        {
            try
            {
                //SEARCH UI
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

                lblBackupLocation.ForeColor = Colors.FORE_COLOR_WHITE;
                lblBackupLocation.Font = Colors.FONT_LABEL;
                lblBackupLocation.BackColor = Colors.BACK_COLOR_RGB;
                cmbBackupLocation.ForeColor = Colors.FORE_COLOR_BLACK;
                cmbBackupLocation.Font = Colors.FONT_INPUT_CONTROLS;
                cmbBackupLocation.BackColor = Colors.BACK_COLOR_WHITE;

                lblRestoreLocation.ForeColor = Colors.FORE_COLOR_WHITE;
                lblRestoreLocation.Font = Colors.FONT_LABEL;
                lblRestoreLocation.BackColor = Colors.BACK_COLOR_RGB;
                // The restore and Have-A-Disk path boxes are styled like labels, not like inputs.
                // They take BACK_COLOR_WHITE as the text colour, the label font, and the band
                // colour behind them.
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

                cbRestoretoOG.ForeColor = Colors.FORE_COLOR_WHITE;
                cbRestoretoOG.Font = Colors.FONT_LABEL;
                cbRestoretoOG.BackColor = Colors.BACK_COLOR_RGB;

                // The permission-file check box gets the same three settings twice; the second set
                // leaves the result unchanged.
                chkRestorePermissionFile.ForeColor = Colors.FORE_COLOR_WHITE;
                chkRestorePermissionFile.Font = Colors.FONT_LABEL;
                chkRestorePermissionFile.BackColor = Colors.BACK_COLOR_RGB;
                chkRestorePermissionFile.ForeColor = Colors.FORE_COLOR_WHITE;
                chkRestorePermissionFile.Font = Colors.FONT_LABEL;
                chkRestorePermissionFile.BackColor = Colors.BACK_COLOR_RGB;

                chkOnlyPlugin.ForeColor = Colors.FORE_COLOR_WHITE;
                chkOnlyPlugin.Font = Colors.FONT_LABEL;
                chkOnlyPlugin.BackColor = Colors.BACK_COLOR_RGB;

                lblFiles.ForeColor = Colors.FORE_COLOR_WHITE;
                lblFiles.Font = Colors.FONT_LABEL_HEADER;
                lblFiles.BackColor = Colors.BACK_COLOR_RGB;
                lblSize.ForeColor = Colors.FORE_COLOR_WHITE;
                lblSize.Font = Colors.FONT_LABEL_HEADER;
                lblSize.BackColor = Colors.BACK_COLOR_RGB;
                lblSelected.ForeColor = Colors.FORE_COLOR_WHITE;
                lblSelected.Font = Colors.FONT_LABEL_HEADER;
                lblSelected.BackColor = Colors.BACK_COLOR_RGB;
                // Only the "selected" figures are drawn in FORE_COLOR_YELLOW2. The restored and
                // not-restored figures below stay white.
                lblFilesSelected.ForeColor = Colors.FORE_COLOR_YELLOW2;
                lblFilesSelected.Font = Colors.FONT_LABEL_HEADER;
                lblFilesSelected.BackColor = Colors.BACK_COLOR_RGB;
                lblBytesSelected.ForeColor = Colors.FORE_COLOR_YELLOW2;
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

                // The form itself is white. The coloured band comes from the backgrounds of the
                // labels, tlpTop, the edge labels and the status strip set below.
                this.BackColor = Colors.BACK_COLOR_WHITE;

                // Buttons use white as background and BACK_COLOR_RGB as text, the reverse of the
                // labels. Only btnRestore gets its own font, FONT_LABEL_RESTORE.
                btnAdd.BackColor = Colors.FORE_COLOR_WHITE;
                btnAdd.Font = Colors.FONT_LABEL;
                btnAdd.ForeColor = Colors.BACK_COLOR_RGB;

                btnSearch.BackColor = Colors.FORE_COLOR_WHITE;
                btnSearch.Font = Colors.FONT_LABEL;
                btnSearch.ForeColor = Colors.BACK_COLOR_RGB;

                btnGridSearch.BackColor = Colors.FORE_COLOR_WHITE;
                btnGridSearch.Font = Colors.FONT_LABEL;
                btnGridSearch.ForeColor = Colors.BACK_COLOR_RGB;

                btnGridClear.BackColor = Colors.FORE_COLOR_WHITE;
                btnGridClear.Font = Colors.FONT_LABEL;
                btnGridClear.ForeColor = Colors.BACK_COLOR_RGB;

                btnRestore.BackColor = Colors.FORE_COLOR_WHITE;
                btnRestore.Font = Colors.FONT_LABEL_RESTORE;
                btnRestore.ForeColor = Colors.BACK_COLOR_RGB;

                btnPrevBatch.BackColor = Colors.FORE_COLOR_WHITE;
                btnPrevBatch.Font = Colors.FONT_LABEL;
                btnPrevBatch.ForeColor = Colors.BACK_COLOR_RGB;

                btnNextBatch.BackColor = Colors.FORE_COLOR_WHITE;
                btnNextBatch.Font = Colors.FONT_LABEL;
                btnNextBatch.ForeColor = Colors.BACK_COLOR_RGB;

                lblSearch.BackColor = Colors.BACK_COLOR_RGB;
                tlpTop.BackColor = Colors.BACK_COLOR_RGB;
                lblRight.BackColor = Colors.BACK_COLOR_RGB;
                lblLeft.BackColor = Colors.BACK_COLOR_RGB;
                lblBottom.BackColor = Colors.BACK_COLOR_RGB;
                // The window buttons are link labels. Link labels draw their text with LinkColor
                // and ActiveLinkColor rather than ForeColor, so those are set too, or the default
                // link blue would show.
                lbtnClose.BackColor = Colors.FORE_COLOR_WHITE;
                lbtnClose.Font = Colors.FONT_CLOSE_BTN;
                lbtnClose.ForeColor = Colors.BACK_COLOR_RGB;
                lbtnClose.LinkColor = Colors.BACK_COLOR_RGB;
                lbtnClose.ActiveLinkColor = Colors.FORE_COLOR_WHITE;
                lbtnMinimize.BackColor = Colors.FORE_COLOR_WHITE;
                lbtnMinimize.Font = Colors.FONT_CLOSE_BTN;
                lbtnMinimize.ForeColor = Colors.BACK_COLOR_RGB;
                lbtnMinimize.LinkColor = Colors.BACK_COLOR_RGB;
                lbtnMinimize.ActiveLinkColor = Colors.FORE_COLOR_WHITE;
                // The two maximise links get colours but no font, so they keep the font set in the
                // designer.
                lbtnMaximize.BackColor = Colors.FORE_COLOR_WHITE;
                lbtnMaximize.ForeColor = Colors.BACK_COLOR_RGB;
                lbtnMaximize.LinkColor = Colors.BACK_COLOR_RGB;
                lbtnMaximize.ActiveLinkColor = Colors.FORE_COLOR_WHITE;

                lbtnMaximize2.BackColor = Colors.FORE_COLOR_WHITE;
                lbtnMaximize2.ForeColor = Colors.BACK_COLOR_RGB;
                lbtnMaximize2.LinkColor = Colors.BACK_COLOR_RGB;
                lbtnMaximize2.ActiveLinkColor = Colors.FORE_COLOR_WHITE;

                lblHeader.ForeColor = Colors.FORE_COLOR_WHITE;
                lblHeader.Font = Colors.FONT_TOPBAR;
                lblHeader.BackColor = Colors.BACK_COLOR_RGB;
                // The top panel gets a single-line border so the white panel stands out from the
                // white form.
                pnltopPanel.BackColor = Colors.PANEL_BACK_COLOR_WHITE;
                pnltopPanel.BorderStyle = BorderStyle.FixedSingle;


                // These overwrite the lblHeader colours set a few lines above, and the later
                // values win. The header ends with BACK_COLOR_RGB text on PANEL_BACK_COLOR_WHITE
                // and keeps FONT_TOPBAR.
                lblHeader.BackColor = Colors.PANEL_BACK_COLOR_WHITE;
                lblHeader.ForeColor = Colors.BACK_COLOR_RGB;
                statusStrip.BackColor = Colors.BACK_COLOR_RGB;
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Toggles between the saved size frmsize and the full primary-screen working area. The
        /// saved location frmLocation is restored before shrinking back, so the window returns to where it
        /// was.
        /// </summary>
        private void Win_Default_Location()
        {
            // This test runs before the size changes. A window that is currently maximised is
            // moved back to frmLocation before it gets frmsize again.
            if (this.Size != frmsize)
            {
                this.Location = frmLocation;
            }
            // For example, with frmsize at 900x600 on a 1920x1080 screen whose taskbar is 40
            // pixels tall, one call grows the window to 1920x1040 and the next call returns it to
            // 900x600. Growing does not change the location.
            this.Size = (this.Size == frmsize) ? new Size(Screen.PrimaryScreen.WorkingArea.Width, Screen.PrimaryScreen.WorkingArea.Height) : frmsize;
            // The second maximise link shows only while the window is enlarged, so it can serve as
            // the restore control in that state.
            this.lbtnMaximize2.Visible = (this.Size == frmsize) ? false : true;
            // Moves the real pointer one pixel right and one pixel down, so each toggle leaves the
            // cursor that far from where it was.
            Cursor.Position = new Point(System.Windows.Forms.Cursor.Position.X + 1, System.Windows.Forms.Cursor.Position.Y + 1);
            // StartPosition only matters when a form is first shown. Setting it here does not move
            // a window that is already open.
            this.StartPosition = FormStartPosition.CenterScreen;
        }

        /// <summary>
        /// Despite its name, this changes Enabled only on tvwSelection. For the other controls,
        /// true makes their fonts bold and false makes them regular. Each call builds new Font
        /// objects from the current fonts, so family and size carry over. Any exception is
        /// swallowed after the entry log line.
        /// </summary>
        public void EnableControls(bool bStatus)
        {
            Manager.WriteLog("Calling EnableControls() - " + bStatus.ToString());
            try
            {
                if (!bStatus)
                {
                    btnAdd.Font = new Font(btnAdd.Font, FontStyle.Regular);
                    btnSearch.Font = new Font(btnSearch.Font, FontStyle.Regular);
                    // The grid buttons are rebuilt from btnSearch.Font, which was made regular one
                    // line earlier, so they take on btnSearch's family and size. The bold branch
                    // does not touch them, so they stay regular after the form is enabled again.
                    btnGridSearch.Font = new Font(btnSearch.Font, FontStyle.Regular);
                    btnGridClear.Font = new Font(btnSearch.Font, FontStyle.Regular);

                    btnRestore.Font = new Font(btnRestore.Font, FontStyle.Regular);
                    chkLatest.Font = new Font(chkLatest.Font, FontStyle.Regular);
                    cbRestoretoOG.Font = new Font(cbRestoretoOG.Font, FontStyle.Regular);
                    chkRestorePermissionFile.Font = new Font(chkRestorePermissionFile.Font, FontStyle.Regular);
                    chkShowPermission.Font = new Font(chkShowPermission.Font, FontStyle.Regular);

                    lblSearch.Font = new Font(lblSearch.Font, FontStyle.Regular);
                    lblbackupset.Font = new Font(lblbackupset.Font, FontStyle.Regular);
                    lblBackupLocation.Font = new Font(lblBackupLocation.Font, FontStyle.Regular);

                    lblRestoreLocation.Font = new Font(lblRestoreLocation.Font, FontStyle.Regular);
                    txtRestoreLocation.Font = new Font(txtRestoreLocation.Font, FontStyle.Regular);
                    lblHaveDiskLocation.Font = new Font(lblHaveDiskLocation.Font, FontStyle.Regular);
                    txtHaveDiskLocation.Font = new Font(txtHaveDiskLocation.Font, FontStyle.Regular);

                    lblDate.Font = new Font(lblDate.Font, FontStyle.Regular);
                    lblDtFrom.Font = new Font(lblDtFrom.Font, FontStyle.Regular);
                    lblDtTo.Font = new Font(lblDtTo.Font, FontStyle.Regular);
                }
                else
                {
                    btnAdd.Font = new Font(btnAdd.Font, FontStyle.Bold);
                    btnSearch.Font = new Font(btnSearch.Font, FontStyle.Bold);
                    btnRestore.Font = new Font(btnRestore.Font, FontStyle.Bold);

                    chkLatest.Font = new Font(chkLatest.Font, FontStyle.Bold);
                    cbRestoretoOG.Font = new Font(cbRestoretoOG.Font, FontStyle.Bold);
                    chkRestorePermissionFile.Font = new Font(chkRestorePermissionFile.Font, FontStyle.Bold);
                    chkShowPermission.Font = new Font(chkShowPermission.Font, FontStyle.Bold);

                    lblSearch.Font = new Font(lblSearch.Font, FontStyle.Bold);
                    lblbackupset.Font = new Font(lblbackupset.Font, FontStyle.Bold);
                    lblBackupLocation.Font = new Font(lblBackupLocation.Font, FontStyle.Bold);
                    lblRestoreLocation.Font = new Font(lblRestoreLocation.Font, FontStyle.Bold);
                    txtRestoreLocation.Font = new Font(txtRestoreLocation.Font, FontStyle.Bold);
                    lblHaveDiskLocation.Font = new Font(lblHaveDiskLocation.Font, FontStyle.Bold);
                    txtHaveDiskLocation.Font = new Font(txtHaveDiskLocation.Font, FontStyle.Bold);

                    lblDate.Font = new Font(lblDate.Font, FontStyle.Bold);
                    lblDtFrom.Font = new Font(lblDtFrom.Font, FontStyle.Bold);
                    lblDtTo.Font = new Font(lblDtTo.Font, FontStyle.Bold);
                }
                if (tvwSelection != null)
                {
                    // The tree is switched on only when enabling and only if it holds nodes. A
                    // false call never disables it here, and an empty tree stays as it was.
                    if (bStatus && tvwSelection.Nodes.Count > 0) tvwSelection.Enabled = true;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Logs a status message and shows it in the status strip. The log write, at level 4, is
        /// skipped when the text equals what the strip already shows, which keeps repeated short
        /// messages out of the log.
        /// </summary>
        public void AddStatus(string strStatus)
        {
            try
            {
                if (tsStatusMsg.Text != strStatus) Manager.WriteLog("STATUS : " + strStatus, 4);
                else { }
                if (!Manager.Silent_Interface)
                {
                    string sMessage;
                    // The strip holds at most 60 characters. A 75-character message shows only its
                    // first 60, so the next identical call compares 75 characters against 60,
                    // finds them different and logs the message again. A null message fails on
                    // Length, and the exception is swallowed silently.
                    if (strStatus.Length > 60) { sMessage = strStatus.Substring(0, 60); }
                    else sMessage = strStatus;

                    tsStatusMsg.Text = sMessage.ToString();
                    // DoEvents lets the strip repaint while long work runs on the UI thread. It
                    // also processes queued clicks, so event handlers can run in the middle of the
                    // caller's work.
                    Application.DoEvents();
                }
            }
            catch (Exception) { }
        }

        
        /// <summary>
        /// Runs sQuery exactly as given and returns the first table of the result, or null. Null
        /// comes back when the query fails, returns no result set, or DB_Type matches neither
        /// Access nor SQL. Errors are logged, not thrown, so callers must check for null.
        /// </summary>
        private DataTable get_Data(string sQuery)
        {
            DataSet ds = new DataSet();
            try
            {
                Manager.WriteLog("QUERY - " + sQuery);
                if (DBConn.DB_Type == (int)DB_TYPE.Access)
                {
                    try
                    {
                        using (OleDbConnection Conn = new OleDbConnection(DBConn.Conn_String))
                        {
                            OleDbCommand cmd = new OleDbCommand(sQuery, Conn);
                            Conn.Open();

                            OleDbDataAdapter da = new OleDbDataAdapter();
                            da.SelectCommand = cmd;
                            da.Fill(ds);
                            Conn.Close();

                            da = null;
                            cmd = null;
                        }
                        
                    }
                    catch (Exception e)
                    {
                        // A missing Access table is treated as a normal outcome and not logged, so
                        // such a query quietly returns null. The test matches the English message
                        // text, so localised engine messages would still be logged.
                        if(!e.Message.ToString().Contains("The Microsoft Jet database engine cannot find the input table"))
                            Manager.WriteLog("Excp(get_Data) - " + e.Message.ToString(), 0);
                    }
                }
                else if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                {
                    try
                    {
                        using (SqlConnection Conn = new SqlConnection(DBConn.Conn_String))
                        {
                            SqlCommand cmd = new SqlCommand(sQuery, Conn);
                            // A CommandTimeout of 0 means the SQL Server command waits with no
                            // time limit, so a long catalogue query never times out here.
                            cmd.CommandTimeout = 0;
                            Conn.Open();

                            SqlDataAdapter da = new SqlDataAdapter();
                            da.SelectCommand = cmd;
                            da.Fill(ds);
                            Conn.Close();

                            da = null;
                            cmd = null;
                        }
                    }
                    catch (Exception e)
                    {
                        
                        // SQL Server errors are logged at level 1, while Access errors and outer
                        // errors use level 0.
                        Manager.WriteLog("Excp(get_Data) - " + e.Message.ToString(), 1);
                    }
                }
            }
            catch (Exception e)
            {
                Manager.WriteLog("Excp(get_Data) - " + e.Message.ToString(), 0);
            }
            if (ds != null && ds.Tables.Count > 0)
            {
                return ds.Tables[0];
            }
            else
            {
                return null;
            } 
        }
        
        /// <summary>
        /// Runs a statement that returns no rows and gives back the number of rows affected, or 0
        /// when it fails or DB_Type matches neither engine. Errors are logged and swallowed. The
        /// DoEvents calls before and after keep the window responsive between statements.
        /// </summary>
        private int set_Data(string sQuery)
        {
            int iRows = 0;
            try
            {
                try
                {
                    Manager.WriteLog("QUERY - " + sQuery);
                    Application.DoEvents();
                    if (DBConn.DB_Type == (int)DB_TYPE.Access)
                    {
                        try
                        {
                            using (OleDbConnection Conn = new OleDbConnection(DBConn.Conn_String))
                            {
                                OleDbCommand cmd = new OleDbCommand(sQuery, Conn);
                                Conn.Open();

                                iRows = cmd.ExecuteNonQuery();
                                Manager.WriteLog("Records Affected " + iRows.ToString());
                                Conn.Close();

                                cmd = null;
                                // On Access, a statement starting with "CREATE" (the test is
                                // case-sensitive) is reported as 1 whatever ExecuteNonQuery
                                // returned, so callers can treat a successful create as one row.
                                if (sQuery.StartsWith("CREATE")) iRows = 1;
                            }
                            
                        }
                        catch (Exception e)
                        {
                            // Access's "Cannot find table or constraint." is not logged, so
                            // dropping or altering something missing fails quietly and returns 0.
                            if (e.Message.ToString() != "Cannot find table or constraint.")
                                Manager.WriteLog("Excp(set_Data) - " + e.Message.ToString(), 0);
                        }
                    }
                    else if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                    {
                        try
                        {
                            using (SqlConnection Conn = new SqlConnection(DBConn.Conn_String))
                            {
                                SqlCommand cmd = new SqlCommand(sQuery, Conn);
                                cmd.CommandTimeout = 0;
                                Conn.Open();

                                iRows = cmd.ExecuteNonQuery();
                                Manager.WriteLog("Records Affected " + iRows.ToString());
                                Conn.Close();
                                cmd = null;
                            }

                        }
                        catch (Exception e)
                        {
                            Manager.WriteLog("Excp(set_Data) - " + e.Message.ToString(), 0);
                        }
                    }
                }
                catch (Exception e)
                {
                    Manager.WriteLog("Excp(set_Data) - " + e.Message.ToString(), 0);
                }
            }
            finally
            {
            }
            Application.DoEvents();
            // ExecuteNonQuery returns -1 for statements that touch no rows, such as DDL. For
            // example, an ALTER TABLE on SQL Server gives -1, which is reported here as 1 so it
            // counts as success.
            if (iRows == -1) iRows = 1;
            return iRows;
        }
        
        /// <summary>
        /// Sets PType in SetNames to fixed codes by exact set name: 3 for 'Full Image Backup', 1
        /// for the VMware names and 2 for the Hyper-V names. Each UPDATE is separate, so a failure
        /// in one is logged inside set_Data and the next still runs. Row counts are not checked.
        /// </summary>
        private void SetDefaultValue_Ptype()
        {
            int iRows = 0;
            try
            {
                Manager.WriteLog("Calling SetDefaultValue_Ptype()...");
                string sQry = "";
                sQry = "UPDATE [SetNames] SET [PType]= 3 WHERE [Name] = 'Full Image Backup'";
                iRows = set_Data(sQry);
                sQry = "UPDATE [SetNames] SET [PType]= 1 WHERE [Name] = 'vmbackup' OR [Name] = 'vmware'";
                iRows = set_Data(sQry);
                sQry = "UPDATE [SetNames] SET [PType]= 2 WHERE [Name] = 'hyperv' OR [Name] = 'hyper-v'";
                iRows = set_Data(sQry);
            }
            catch (Exception e)
            {
                Manager.WriteLog("Excp(Reset_Marked_Files) - " + e.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Sets the default value of CATALOG.RStatus to 0 through set_Data. Failures are logged
        /// there, so the catch here sees only exceptions raised outside set_Data.
        /// </summary>
        private void SetDefaultValue_RStatus()
        {
            int iRows = 0;
            try
            {
                Manager.WriteLog("Calling SetDefaultValue_RStatus()...");
                string sQry = "UPDATE [CATALOG] SET [RStatus] = 0 WHERE [RStatus] IS NULL";
                sQry = "ALTER TABLE [CATALOG] ALTER COLUMN [RStatus] SET DEFAULT 0";
                iRows = set_Data(sQry);
            }
            catch (Exception e)
            {
                Manager.WriteLog("Excp(Reset_Marked_Files) - " + e.Message.ToString(), 0);
            }
        }
        
        /// <summary>
        /// Puts the counter labels back to the " - " placeholder and hides them. lblFileProgress is
        /// emptied but is not in Visible_Progress's list, so it stays visible with no text.
        /// </summary>
        private void Reset_Progress()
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

                Visible_Progress(false);
            }
            catch (Exception e)
            {
                Manager.WriteLog("Excp(Reset_Progress) - " + e.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Shows or hides the eleven labels of the selected, restored and not-restored summary
        /// together, so the captions and their values always appear and disappear as one block.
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
            catch (Exception e)
            {
                Manager.WriteLog("Excp(Visible_Progress) - " + e.Message.ToString(), 0);
            }
        }
        
        /// <summary>
        /// Reads restore options from BackupSetUp.ini in the application's startup folder and
        /// stores that path in Manager.BkupSetUp_INI_Path. Each flag is first set to its default
        /// and then overwritten only when the INI returns a non-empty value. If an exception
        /// occurs, the settings after it are not read and keep whatever values they held before.
        /// </summary>
        private void ReadValuesFromINI()
        {
            string sResult = "";
            try
            {
                string sBKSU_File = Path.Combine(Application.StartupPath, "BackupSetUp.ini");
                Manager.BkupSetUp_INI_Path = sBKSU_File;

                Manager.WriteLog("BkupSetUp_INI_Path : " + Manager.BkupSetUp_INI_Path, 3);

                Manager.Show_Search_Prompt = true;
                sResult = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "ShowSearchPrompt", "True");
                if (!string.IsNullOrEmpty(sResult))
                {
                    // The value is trimmed and lower-cased before the test, so "FALSE " turns the
                    // prompt off. Any other non-empty text, such as "no", leaves it on.
                    if (sResult.Trim().ToLower() == "false") Manager.Show_Search_Prompt = false;
                    else Manager.Show_Search_Prompt = true;
                }
                Manager.WriteLog("Show_Search_Prompt : " + Manager.Show_Search_Prompt.ToString());

                sResult = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "GridBatchSize", "500000");
                // A value of "0" leaves Grid_BatchSize unchanged. Text that is not a number makes
                // Convert.ToInt32 throw, which jumps to the catch and skips every setting below.
                if (sResult != "0") Manager.Grid_BatchSize = Convert.ToInt32(sResult);
                // The batch is never smaller than one page. For example, with Grid_PageSize at
                // 1000 and GridBatchSize=200 in the INI, the batch becomes 1000.
                if (Manager.Grid_BatchSize < Manager.Grid_PageSize) Manager.Grid_BatchSize = Manager.Grid_PageSize;

                Filters.REVERSE_SPLIT = true;
                // ReverseSplit is read from the NGClient section, not the Restore section used by
                // the other keys.
                sResult = GetIniFileString(Manager.BkupSetUp_INI_Path, "NGClient", "ReverseSplit", "True");
                if (!string.IsNullOrEmpty(sResult))
                {
                    if (sResult.Trim().ToLower() == "false") Filters.REVERSE_SPLIT = false;
                    else Filters.REVERSE_SPLIT = true;
                }
                Manager.WriteLog("ReverseSplit : " + Filters.REVERSE_SPLIT.ToString());

                Filters.REINDEX = true;
                sResult = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "ReIndex", "True");
                if (!string.IsNullOrEmpty(sResult))
                {
                    if (sResult.Trim().ToLower() == "false") Filters.REINDEX = false;
                    else Filters.REINDEX = true;
                }
                Manager.WriteLog("REINDEX : " + Filters.REINDEX.ToString());
                
                // These two flags default to off, but any value other than "false" turns them on.
                // For example, UpdateFileIndex=0 in the INI sets UPDATE_FILEINDEX to true.
                Filters.UPDATE_FILEINDEX = false;
                sResult = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "UpdateFileIndex", "False");
                if (!string.IsNullOrEmpty(sResult))
                {
                    if (sResult.Trim().ToLower() == "false") Filters.UPDATE_FILEINDEX = false;
                    else Filters.UPDATE_FILEINDEX = true;
                }
                Manager.WriteLog("UPDATE_FILEINDEX : " + Filters.UPDATE_FILEINDEX.ToString());

                Filters.UPDATE_NULL_VALUES = false;
                sResult = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "UpdateNulls", "False");
                if (!string.IsNullOrEmpty(sResult))
                {
                    if (sResult.Trim().ToLower() == "false") Filters.UPDATE_NULL_VALUES = false;
                    else Filters.UPDATE_NULL_VALUES = true;
                }
                Manager.WriteLog("UpdateNulls : " + Filters.UPDATE_NULL_VALUES.ToString());
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(ReadValuesFromINI) - " + ex.Message.ToString());
            }
        }
    }
}
