/*
 * Drives the window for deleting backed-up files. On load it sets the resume-file and database
 * names, loads settings, opens the database connection, may show an authentication dialog, and
 * fills the date and location lists while the controls are disabled. The search button clears the
 * tree, grid and progress, sets filter values, and resets marked files on a background thread
 * unless RUN_Via_SourceCode is set; it also removes any saved resume file. After a Yes
 * confirmation, and only when the selected-file count is above zero, the delete button stores the
 * chosen location and resume data, hides this window and opens a progress window. Static settings
 * classes carry state between these steps.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;


using Dart.PowerTCP.Ftp;

namespace FenneFen
{
    public partial class DeleteUI : Form
    {
        /// <summary>
        /// Set by btnSearch_Click to the thread running Reset_Marked_Files. The thread is started
        /// without being joined, so the click handler returns while the reset may still be running.
        /// </summary>
        private Thread thMain = null;
        private Thread thSub = null;
        private Thread th_BindGrid = null;
        private Thread th_BindTreeView = null;
        private Point offset;
        private const string strTopNode = "Data Files";

        private Panel pnlImageMain;
        internal Button btnDelete;
        private Panel pnlInputControls;
        private LinkLabel lbtnBytesNotRestored;
        private Label lblSearch;
        private LinkLabel lblFilesnotRestored;
        private Label lblDate;
        private ComboBox cmbDate;
        private Label lblBytesRestored;
        private DateTimePicker dtpFrom;
        private Label lblBytesSelected;
        private Label lblDtFrom;
        private ComboBox cmbDeleteLocation;
        private Label lblSize;
        private CheckBox chkRestorePermissionFile;
        private Label lblFiles;
        private Label lblbackupset;
        private Label lblFileProgress;
        private Label lblDtTo;
        private Label txtRestoreLocation;
        private DateTimePicker dtpTo;
        private Label lblRestoreLocation;
        private ComboBox cmbBackupset;
        private Label txtHaveDiskLocation;
        private TextBox txtSearchString;
        private Label lblHaveDiskLocation;
        internal Button btnSearch;
        private Label lblFilesRestored;
        internal Button btnAdd;
        private Label lblFilesSelected;
        private CheckBox chkShowPermission;
        private Label lblNotRestored;
        private Label lblRestored;
        private CheckBox chkOnlyPlugin;
        private Label lblSelected;
        internal Button btnChangeLocation;
        private TextBox txtSearchFile;
        private Panel panel1;
        internal Button btnPrevBatch;
        internal Button btnNextBatch;
        private BindingNavigator bindingNavigator1;
        private ToolStripLabel bindingNavigatorCountItem;
        private ToolStripButton bindingNavigatorMoveFirstItem;
        private ToolStripButton bindingNavigatorMovePreviousItem;
        private ToolStripSeparator bindingNavigatorSeparator;
        private ToolStripTextBox bindingNavigatorPositionItem;
        private ToolStripSeparator bindingNavigatorSeparator1;
        private ToolStripButton bindingNavigatorMoveNextItem;
        private ToolStripButton bindingNavigatorMoveLastItem;
        private ToolStripSeparator bindingNavigatorSeparator2;
        private Panel pnlLeftControls;
        private Microsoft.VisualBasic.PowerPacks.ShapeContainer shapeContainer1;
        private Microsoft.VisualBasic.PowerPacks.ShapeContainer shapeContainer3;
        private Microsoft.VisualBasic.PowerPacks.ShapeContainer shapeContainer4;
        private Microsoft.VisualBasic.PowerPacks.ShapeContainer shapeContainer5;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel tsStatusMsg;
        private ToolStripProgressBar tsProgressBar;
        private ToolStripStatusLabel tsStatusTime;
        private System.Windows.Forms.Timer tmrProgress;
        private System.Windows.Forms.Timer tmrRestore;
        private SuperGrid sgFiles;
        private FolderBrowserDialog fldrChangeLocation;
        private ToolTip toolTipLocation;
        private Panel pnltopPanel;
        private LinkLabel lbtnClose;
        private LinkLabel lbtnMinimize;
        private Label lblHeader;
        private Microsoft.VisualBasic.PowerPacks.ShapeContainer shapeContainer6;
        private Label lblRight;
        private Label lblBottom;
        private Label lblLeft;
        private Microsoft.VisualBasic.PowerPacks.LineShape lineShape1;
        private Panel pnlHiddenControls;
        internal Button btnHDBrowse;
        private CheckBox cbRestoretoOG;
        private Label lblDeleteLocation;
        private Panel pnl1;
        private Panel pnl2;
        private ToolStripStatusLabel tsDBType;
        private TreeView tvwSelection;
        internal Button btnGridClear;
        internal Button btnGridSearch;

        /// <summary>
        /// Returns the drop-down width needed to show the widest item of a ComboBox.
        /// </summary>
        /// <param name="myCombo"></param>
        public static int ComboBoxDropDownWidth(System.Windows.Forms.ComboBox myCombo)
        {
            // Holds the widest measured item text. It starts at 0, so an empty Items list yields
            // only the scrollbar width.
            int result = 0;
            int newWidth = 0;

            // Any measuring failure is swallowed, which leaves the widest width found before it.
            try
            {
                foreach (object obj in myCombo.Items)
                {
                    // GetItemText applies the combo's display formatting, so the measured string
                    // is the one the user sees, measured in the combo's own font.
                    newWidth = TextRenderer.MeasureText(myCombo.GetItemText(obj), myCombo.Font).Width;

                    if (newWidth > result)
                    {
                        result = newWidth;
                    }
                }
            }
            catch (Exception ex)
            {
            }

            // Adds room for the drop-down's vertical scrollbar. Example: items measuring 80 and
            // 120 pixels with a 17-pixel scrollbar give 137.
            return result + SystemInformation.VerticalScrollBarWidth;
        }

        private void DeleteUI_Load(object sender, EventArgs e)
        {
            #region LOAD

            try
            {
                // The second assignment wins and leaves RUN_Via_SourceCode false. That makes the
                // log line below run and makes btnSearch_Click run Reset_Marked_Files on a new
                // thread.
                Manager.RUN_Via_SourceCode = true;
                Manager.RUN_Via_SourceCode = false;

                // Sets the resume INI file name, which btnSearch_Click later deletes from the
                // startup folder. Also sets the database names, one for each connection type.
                Filters.ResumeDelete_INI = "ResumeDelete.ini";
                Filters.ResumeDelete_Section_Name = "Resume";
                DBConn.DB_Name_OLDB = "backup.mdb";
                DBConn.DB_Name_SQL = "RBBACKUP";

                Load_Registry();

                if (string.IsNullOrEmpty(Manager.LogFile))
                {
                    // Builds the name as month, day, year, hour, minute and second. ToString("00")
                    // only sets a minimum of two digits, so the year keeps all four digits and the
                    // stem is 14 digits plus .log.
                    string strLogFile = DateTime.Now.Month.ToString("00") +
                                                DateTime.Now.Day.ToString("00") +
                                                DateTime.Now.Year.ToString("00") +
                                                DateTime.Now.Hour.ToString("00") +
                                                DateTime.Now.Minute.ToString("00") +
                                                DateTime.Now.Second.ToString("00") +
                                                ".log";

                    // A new log file is named only when none is already set, so an existing log
                    // path is kept.
                    Manager.LogFile = Path.Combine(RKey.LOGFolder, "DeleteLog_" + strLogFile);
                }

                Manager.WriteLog("---------------------------------------------------", 0);
                Manager.WriteLog("WELCOME", 0);
                Manager.WriteLog("---------------------------------------------------", 0);
                if (!Manager.RUN_Via_SourceCode)
                    Manager.WriteLog("THREAD ENABLED".PadRight(25) + " : FALSE");

                // DropDownList stops typing in these lists, so choices are limited to the bound
                // items and SelectedIndex stays meaningful for Filters.Delete_Location.
                cmbBackupset.DropDownStyle = ComboBoxStyle.DropDownList;
                cmbDeleteLocation.DropDownStyle = ComboBoxStyle.DropDownList;
                cmbDate.DropDownStyle = ComboBoxStyle.DropDownList;

                ControlStyle();

                // Any culture other than the exact string "English US" switches to texts read from
                // the culture file. English US uses the literals below.
                if (RKey.strCulture != "English US")
                {
                    bLoadCustom = true;
                }

                // Example: culture "English US" gives <startup folder>\Culture\English US.ini.
                langfile = AppendBS(Application.StartupPath) +
                           AppendBS("Culture") +
                           RKey.strCulture + ".ini"; ;

                LoadMLControls(RKey.strCulture);
                LoadMLControls();

                // Initialize Authentication
                try
                {
                    // Runs before the authentication check and before the lists further down are
                    // bound.
                    Initiate_Connection();
                    get_Preferences_Info();
                    // ShowDialog blocks until the authentication form closes, so loading continues
                    // only after that.
                    if (RKey.EnableAuth)
                        frmAuthentication.ShowDialog();
                    // When Switch(13) is true, the user is told the delete module is locked and
                    // the process is ended.
                    if (Switch(13))
                    {
                        System.Windows.Forms.MessageBox.Show("Please contact admin to unlock delete module",
                                                             RKey.PRODUCT_NAME,
                                                             MessageBoxButtons.OK,
                                                             MessageBoxIcon.Information);
                        // Environment.Exit ends the process, so the later calls run only if it
                        // throws. Each call is wrapped so that one failure does not stop the next.
                        try { Environment.Exit(1); } catch { }
                        try { Application.ExitThread(); } catch { }
                        try { Application.Exit(); } catch { }
                        try { this.Close(); } catch { }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in connection, preferences or authentication is logged and
                    // treated as fatal, with the same exit sequence.
                    Manager.WriteLog("Excp(Load-Auth) - " + ex.Message.ToString(), 0);
                    try { Environment.Exit(1); } catch { }
                    try { Application.ExitThread(); } catch { }
                    try { Application.Exit(); } catch { }
                    try { this.Close(); } catch { }
                }

                // Controls start disabled while INI values, dates and backup locations are loaded.
                EnableControls(false);

                ReadValuesFromINI();
                BindDate();
                BindBackupLocation();

                Reset_Progress();
                chkLatest.Checked = true;
                chkExceptLatest.Checked = false;
                btnDelete.Enabled = false;

                // The grid's no-match message is a static field, so every DeleteUI instance shares
                // it. The culture lookup falls back to the same English default.
                if (bLoadCustom)
                    FenneFen.DeleteUI.sGridSearch_NoData_Msg = getcultureText(langfile,
                        "GarleVik",
                        "statusMSG36",
                        "No items match your search."
                    );
                else
                    FenneFen.DeleteUI.sGridSearch_NoData_Msg = "No items match your search.";

                AddStatus("");

                txtHaveDiskLocation.Text = "";

                // The flag is held true only while Checked is set. Code that reads the flag can
                // then tell this programmatic change from a user click.
                bSkip_OMRVCheckEvent = true;
                cbRestoretoOG.Checked = true;
                bSkip_OMRVCheckEvent = false;

                if (bLoadCustom)
                {
                    // Sends each search box a window message whose string argument is its prompt
                    // text. The text comes from the culture file's NGRestore section or from the
                    // English literals.
                    SendMessage(txtSearchString.Handle, 0x1501, 1,
                            getcultureText(langfile, "NGRestore", "sPlaceHolder1", "File/Folder name...")
                        );
                    SendMessage(txtSearchFile.Handle, 0x1501, 1,
                            getcultureText(langfile, "NGRestore", "sPlaceHolder2", "Find File...")
                        );
                }
                else
                {
                    SendMessage(txtSearchString.Handle, 0x1501, 1, "File/Folder name...");
                    SendMessage(txtSearchFile.Handle, 0x1501, 1, "Find File...");
                }

                // The in-grid find box starts empty and disabled, and its search and clear buttons
                // start hidden.
                txtSearchFile.Text = "";
                txtSearchFile.Enabled = false;
                btnGridSearch.Visible = false;
                btnGridClear.Visible = false;
                lblFileProgress.Text = "";
                // The progress timer is enabled here. btnDelete_Click disables it again before
                // handing off to the progress window.
                tmrProgress.Enabled = true;

                set_Defaults_To_Variables();

                // Status and SubStatus record the current phase; btnSearch_Click moves them to
                // BIND-TREE.
                Manager.Status = "LOAD";
                Manager.SubStatus = "LOAD-Start";
            }
            catch (Exception ec)
            {
                // Failures outside the authentication block are only logged, and the form still
                // opens with whatever setup had completed.
                Manager.WriteLog("Excp(Load) - " + ec.Message.ToString(), 0);
            }

            #endregion LOAD
        }

        /// <summary>
        /// The string is marshalled as a wide-character pointer, matching the Unicode text sent to
        /// the search boxes.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd,
                 int Msg, int wParam, [MarshalAs(UnmanagedType.LPWStr)]
            string lParam);

        [DllImport("uxtheme.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private extern static Int32 SetWindowTheme(IntPtr hwnd, String pszSubAppName, String pszSubIdList);

        private void btnDelete_Click(object sender, EventArgs e)
        {
            try
            {
                string message = "You are about to delete backed up files. \nOnce you proceed with this you will not be able to restore the Deleted Files.";
                string caption = "Do you want to Delete?";

                // Only an explicit Yes proceeds; No leaves everything unchanged.
                if (DialogResult.Yes == MessageBox.Show(message, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation))
                {
                    // The timer is stopped before the file count is checked. If the user confirms
                    // with zero files selected, the timer stays stopped and nothing else happens.
                    tmrProgress.Enabled = false;

                    if (Counters.Files_Selected > 0)
                    {
                        Filters.Restore_All = false;
                        // Stores the location index for the delete run. ComboBox.SelectedIndex
                        // gives -1 when nothing is selected.
                        Filters.Delete_Location = cmbDeleteLocation.SelectedIndex;
                        // Resume data is saved before this window is hidden and the progress form
                        // takes over.
                        set_Resume_Info();
                        // Hide keeps this form and its state alive instead of closing it.
                        this.Hide();
                        DeleteProgress deleteProgress = new DeleteProgress();
                        deleteProgress.Show();
                    }
                }
            }
            catch (Exception EC)
            {
                // The log entry is labelled btnRestore_Click, so search the log for that text when
                // tracing this handler.
                Manager.WriteLog("Excp(btnRestore_Click) - " + EC.Message.ToString(), 0);
            }
        }

        private void btnSearch_Click(object sender, EventArgs e)
        {
            WriteGdriveInfo();

            // Shown only when RUN_Via_SourceCode is set, which Load leaves false.
            if (Manager.RUN_Via_SourceCode)
                MessageBox.Show("Threads-Mode disabled.");

            // Dynamic views are added only for the Access database type.
            if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                Add_Dynamic_Views();

            UpdateDefaultValues();

            // Captured again here so the search uses the location selected at click time.
            Filters.Delete_Location = cmbDeleteLocation.SelectedIndex;

            // Clears the tree, the grid columns, child controls, data source, rows and binding
            // list, so results from an earlier search cannot mix with the new ones.
            tvwSelection.Nodes.Clear();

            sgFiles.Columns.Clear();
            sgFiles.Controls.Clear();

            Reset_Progress();

            sgFiles.DataSource = null;
            sgFiles.Rows.Clear();
            sgFiles.Clear_BindingList();

            Manager.Status = "BIND-TREE";
            Manager.SubStatus = "BIND-TREE-Start";

            // Filter values are set from the current inputs before the catalog load and the
            // marked-file reset that follow.
            set_Filter_Variables();

            LoadHyperVCatalogInfo(false, "");

            if (!Manager.RUN_Via_SourceCode)
            {
                // Runs on a new thread and is not awaited. The code below, including deleting the
                // resume file, can run while the reset is still going. A second click starts
                // another thread and replaces thMain.
                thMain = new Thread(() => Reset_Marked_Files());
                thMain.Start();
            }
            else
            {
                Reset_Marked_Files();
            }

            // A new search discards any earlier resume: the flag is cleared and the resume INI
            // file is deleted if present.
            Filters.Resume_Delete = false;

            if (!string.IsNullOrEmpty(Filters.ResumeDelete_INI))
            {
                // The path is the startup folder plus the INI name set in Load, for example
                // <startup folder>\ResumeDelete.ini.
                string strResumeTextfile = AppendBS(Application.StartupPath) + Filters.ResumeDelete_INI;

                if (Delimon.Win32.IO.File.Exists(strResumeTextfile))
                {
                    Manager.WriteLog("DELETING - " + strResumeTextfile);
                    Delimon.Win32.IO.File.Delete(strResumeTextfile);
                }
            }
        }

        private void pnlInputControls_Paint(object sender, PaintEventArgs e)
        {

        }

        /// <summary>
        /// Hover styling: entering a button switches it to the RGB background with white text, and
        /// leaving restores the white background with RGB text. Every styled button has a matching
        /// enter and leave pair.
        /// </summary>
        private void btnHDBrowse_MouseLeave(object sender, EventArgs e)
        {
            btnHDBrowse.BackColor = colors.BACK_COLOR_WHITE;
            btnHDBrowse.ForeColor = colors.FORE_COLOR_RGB;
            btnHDBrowse.Font = colors.FONT_LABEL;
        }

        private void lblHaveDiskLocation_Click(object sender, EventArgs e)
        {

        }

        private void pnlLeftControls_Paint(object sender, PaintEventArgs e)
        {

        }

        private void timer1_Tick(object sender, EventArgs e)
        {

        }

        private void btnSearch_MouseEnter(object sender, EventArgs e)
        {
            btnSearch.BackColor = colors.BACK_COLOR_RGB;
            btnSearch.Font = colors.FONT_LABEL;
            btnSearch.ForeColor = colors.FORE_COLOR_WHITE;
        }

        private void btnSearch_MouseLeave(object sender, EventArgs e)
        {
            btnSearch.BackColor = colors.BACK_COLOR_WHITE;
            btnSearch.ForeColor = colors.FORE_COLOR_RGB;
            btnSearch.Font = colors.FONT_LABEL;
        }

        private void btnAdd_MouseEnter(object sender, EventArgs e)
        {
            btnAdd.BackColor = colors.BACK_COLOR_RGB;
            btnAdd.Font = colors.FONT_LABEL;
            btnAdd.ForeColor = colors.FORE_COLOR_WHITE;
        }

        private void btnChangeLocation_MouseLeave(object sender, EventArgs e)
        {
            btnChangeLocation.BackColor = colors.BACK_COLOR_WHITE;
            btnChangeLocation.ForeColor = colors.FORE_COLOR_RGB;
            btnChangeLocation.Font = colors.FONT_LABEL;
        }

        private void btnHDBrowse_MouseEnter(object sender, EventArgs e)
        {
            btnHDBrowse.BackColor = colors.BACK_COLOR_RGB;
            btnHDBrowse.Font = colors.FONT_LABEL;
            btnHDBrowse.ForeColor = colors.FORE_COLOR_WHITE;
        }

        private void btnAdd_MouseLeave(object sender, EventArgs e)
        {
            btnAdd.BackColor = colors.BACK_COLOR_WHITE;
            btnAdd.ForeColor = colors.FORE_COLOR_RGB;
            btnAdd.Font = colors.FONT_LABEL;
        }

        private void btnChangeLocation_MouseEnter(object sender, EventArgs e)
        {
            btnChangeLocation.BackColor = colors.BACK_COLOR_RGB;
            btnChangeLocation.Font = colors.FONT_LABEL;
            btnChangeLocation.ForeColor = colors.FORE_COLOR_WHITE;
        }

        /// <summary>
        /// This pair is named for restore but styles btnDelete.
        /// </summary>
        private void btnRestore_MouseEnter(object sender, EventArgs e)
        {
            btnDelete.BackColor = colors.BACK_COLOR_RGB;
            btnDelete.Font = colors.FONT_LABEL;
            btnDelete.ForeColor = colors.FORE_COLOR_WHITE;
        }

        private void btnRestore_MouseLeave(object sender, EventArgs e)
        {
            btnDelete.BackColor = colors.BACK_COLOR_WHITE;
            btnDelete.ForeColor = colors.FORE_COLOR_RGB;
            btnDelete.Font = colors.FONT_LABEL;
        }

        /// <summary>
        /// Stops Windows from replacing this process's windows with a ghost window when they stop
        /// responding.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern void DisableProcessWindowsGhosting();

        [DllImport("ADDLL.dll")]
        public static extern bool hasActiveDirectory(string ServerName);
        [DllImport("ADDLL.dll")]
        public static extern bool ADRestore(string ServerName, string BackupPath);

        [DllImport("rdll.dll")]
        public static extern bool Restore(string BackupPath);

        [DllImport("PWCE2A.DLL", CharSet = CharSet.None, ExactSpelling = false)]
        public static extern void PwaEnableThreadMode(long bEnable);

        [DllImport("PWCE2A.DLL", CharSet = CharSet.None, ExactSpelling = false)]
        public static extern long PwaSetThreadPriority(long nPriority);

        [DllImport("PWCE2A.DLL", CharSet = CharSet.None, ExactSpelling = false)]
        public static extern long PwaApplyPatch(string pszPatchFilePath, string pszOriginalFilePath,
        string pszOutputFilePath);

        [DllImport("PWCE2A.DLL", CharSet = CharSet.None, ExactSpelling = false)]
        public static extern long PwaGetRunningStatus();

        /// <summary>
        /// Unicode entry point for reading an INI value. It copies at most nSize characters into
        /// lpReturnString, uses lpDefault when the key is missing, and returns the number of
        /// characters copied.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileStringW", SetLastError = true,
        CharSet = CharSet.Unicode, ExactSpelling = true,
        CallingConvention = CallingConvention.StdCall)]

        public static extern Int32 GetPrivateProfileString(String lpAppName, String lpKeyName, String lpDefault,
            System.Text.StringBuilder lpReturnString,Int32 nSize, String lpFilename);

        /// <summary>
        /// Unicode entry point for writing a key in an INI section. It creates the file or section
        /// as needed, and a null lpString removes the key.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "WritePrivateProfileStringW", SetLastError = true,
        CharSet = CharSet.Unicode, ExactSpelling = true,
        CallingConvention = CallingConvention.StdCall)]

        public static extern Int32 WritePrivateProfileString(String lpAppName, String lpKeyName, String lpString,
            String lpFilename);

        /// <summary>
        /// Date-scope checkboxes; Load starts with chkLatest checked and chkExceptLatest cleared.
        /// </summary>
        private CheckBox chkLatest;
        private CheckBox chkExceptLatest;

        private void pnl2_Paint(object sender, PaintEventArgs e)
        {

        }
    }
}
