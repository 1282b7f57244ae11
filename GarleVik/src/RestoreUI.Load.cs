/*
 * Sets up the restore window when it loads: it picks the log file, reads settings from a config
 * INI or the registry, checks the licence, and applies language text and window styling. Settings
 * go into the shared static holders Manager, Filters, RKey and DBConn, which the load sequence
 * reads back further on. The order matters: the log file, INI path and restore-type flags must be
 * settled before later steps use them. For the client restore types, the connection and
 * authentication run before any control is filled, and a locked module ends the process right
 * there. The file also declares the native imports and the hover colour handlers for the buttons.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using RBExch2010;

namespace GarleVik
{
    public partial class RestoreUI : Form
    {
        /// <summary>
        /// Timer field kept by the form; this file only declares it and does not start it.
        /// </summary>
        private System.Timers.Timer timerStallCheck;
        /// <summary>
        /// Full window size captured at load, after the form is stretched over the primary screen's
        /// working area.
        /// </summary>
        private Size frmsize;

        /// <summary>
        /// Point computed at load from the working area, stored next to frmsize; see the note where
        /// it is set.
        /// </summary>
        private Point frmLocation;
        private Rectangle sizeGripRectangle;

        /// <summary>
        /// Exchange session object; if it exists when the module turns out to be locked, its
        /// runspace is closed before exit.
        /// </summary>
        private RBExch2010.session rExch2010;

        /// <summary>
        /// Thread handles held by the form; none of them is started in this file.
        /// </summary>
        private System.Threading.Thread thMain;
        private System.Threading.Thread thSub;
        private System.Threading.Thread th_BindGrid;
        private System.Threading.Thread th_BindTreeView;

        private Point offset = new Point();

        private const string strTopNode = "Data Files";
        private string sMsg1;
        private TextBox txtSearchFile;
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
        private Label lblBottom;
        private Label lblLeft;
        private ToolStripStatusLabel tsDBType;
        private TreeView tvwSelection;
        private TableLayoutPanel tlpTop;
        private TableLayoutPanel tableLayoutPanel1;
        private TableLayoutPanel tableLayoutPanel5;
        private TableLayoutPanel tableLayoutPanel4;
        private TableLayoutPanel tableLayoutPanel3;
        private TableLayoutPanel tableLayoutPanel2;
        private TableLayoutPanel tableLayoutPanel10;
        private TableLayoutPanel tableLayoutPanel9;
        private TableLayoutPanel tableLayoutPanel8;
        private TableLayoutPanel tableLayoutPanel7;
        private TableLayoutPanel tableLayoutPanel6;
        private Panel pnlHiddenControls;
        private CheckBox chkRestorePermissionFile;
        private LinkLabel lbtnBytesNotRestored;
        private CheckBox chkShowPermission;
        private Label lblFileProgress;
        private LinkLabel lblFilesnotRestored;
        private Label lblRestored;
        private Label lblNotRestored;
        private Label lblFilesRestored;
        private Label lblBytesRestored;
        private CheckBox chkOnlyPlugin;
        private Label lblSelected;
        private TableLayoutPanel tlpBody;
        private TableLayoutPanel tableLayoutPanel11;
        private TableLayoutPanel tableLayoutPanel12;
        private TableLayoutPanel tableLayoutPanel13;
        private Label lblRight;
        private TableLayoutPanel tableLayoutPanel14;
        private TableLayoutPanel tableLayoutPanel15;
        private LinkLabel lbtnMaximize;
        private LinkLabel lbtnMaximize2;
        private Panel panel1;
        private StatusStrip statusStrip;
        internal Button btnGridSearch;
        internal Button btnGridClear;
        private TableLayoutPanel tableLayoutPanel16;
        private TableLayoutPanel tableLayoutPanel17;
        private TableLayoutPanel tableLayoutPanel18;

        /// <summary>
        /// Sends a window message whose lParam is marshalled as a UTF-16 string, so the text
        /// arrives as a pointer that is valid for the duration of the call.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, int wParam, [MarshalAs(UnmanagedType.LPWStr)] string lParam);

        /// <summary>
        /// Win32 theme call exposed for styling controls; it is not called from this file.
        /// </summary>
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int SetWindowTheme(IntPtr hwnd, string pszSubAppName, string pszSubIdList);

        [DllImport("user32.dll")]
        public static extern void DisableProcessWindowsGhosting();

        [DllImport("ADDLL.dll")]
        public static extern bool hasActiveDirectory(string ServerName);

        [DllImport("ADDLL.dll")]
        public static extern bool ADRestore(string ServerName, string BackupPath);

        [DllImport("rdll.dll")]
        public static extern bool Restore(string BackupPath);

   #region Patch


        [DllImport("PWCE2A.DLL")]
        public static extern void PwaEnableThreadMode(long bEnable);

        [DllImport("PWCE2A.DLL")]
        public static extern long PwaSetThreadPriority(long nPriority); 

        [DllImport("PWCE2A.DLL")]
        public static extern long PwaApplyPatch(string pszPatchFilePath, string pszOriginalFilePath, string pszOutputFilePath);

        [DllImport("PWCE2A.DLL")]
        public static extern long PwaGetRunningStatus(); 

        /// <summary>
        /// Binds directly to the wide-character entry point, so Unicode section, key and value
        /// names round-trip. The value is copied into lpReturnString up to nSize characters,
        /// lpDefault is used when the key is absent, and the return is the number of characters
        /// copied.
        /// </summary>
        [DllImport("KERNEL32.DLL",EntryPoint = "GetPrivateProfileStringW",SetLastError = true,CharSet = CharSet.Unicode,ExactSpelling = true,CallingConvention = CallingConvention.StdCall)]
        public static extern int GetPrivateProfileString(
                      string lpAppName, string lpKeyName, string lpDefault,
                      System.Text.StringBuilder lpReturnString, int nSize, string lpFilename);
        /// <summary>
        /// Wide-character INI writer; it returns nonzero on success, and with SetLastError the
        /// failure code can be read through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("KERNEL32.DLL",EntryPoint = "WritePrivateProfileStringW",SetLastError = true,CharSet = CharSet.Unicode,ExactSpelling = true,CallingConvention = CallingConvention.StdCall)]
        public static extern int WritePrivateProfileString(
                      string lpAppName, string lpKeyName, string lpString, string lpFilename);
        #endregion Patch

        /// <summary>
        /// Returns the pixel width needed to show the longest item of a combo box without clipping.
        /// Each item is measured in the combo's own font, and room for a vertical scroll bar is
        /// added.
        /// </summary>
        public static int ComboBoxDropDownWidth(ComboBox myCombo)
        {
            int maxWidth = 0;
            int itemWidth = 0;
            try
            {
                // Example: items measuring 80 and 120 px with a 17 px scroll bar give 137. An
                // empty list returns only the scroll bar width.
                foreach (object item in myCombo.Items)
                {
                    itemWidth = TextRenderer.MeasureText(myCombo.GetItemText(item), myCombo.Font).Width;
                    if (itemWidth > maxWidth) maxWidth = itemWidth;
                }
            }
            catch (Exception) { }
            return maxWidth + SystemInformation.VerticalScrollBarWidth;
        }

        /// <summary>
        /// Load handler that drives the whole startup sequence; any exception escaping the inner
        /// blocks is logged at the end, and the steps after it are skipped.
        /// </summary>
        private void RestoreUI_Load(object sender, EventArgs e)
        {
            try
            {

                btnRestore.Visible = false;

                // Builds the timestamp suffix for the session log name from month, day, year,
                // hour, minute and second. Each part is padded to at least two digits, and the
                // year keeps all four of its digits.
                string logIDT = DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00") + DateTime.Now.Year.ToString("00") +
                                                             DateTime.Now.Hour.ToString("00") + DateTime.Now.Minute.ToString("00") + DateTime.Now.Second.ToString("00") + ".log";


                Manager.RUN_Via_SourceCode = true;
                Manager.RUN_Via_SourceCode = false;
                // These names are relative here; the resume INI name is turned into a full path
                // further down, once the restore type is known.
                Filters.ResumeRestore_INI = "ResumeRestore.ini";
                Filters.ResumeRestore_Section_Name = "Resume";
                DBConn.DB_Name_OLDB = "backup.mdb";
                DBConn.DB_Name_SQL = "RBBACKUP";

                // Only when no log file was set beforehand: the preliminary log goes to a Temp
                // folder on the Windows drive. The drive is taken as the first two characters of
                // windir, for example "C:".
                if (String.IsNullOrEmpty(Manager.LogFile))
                {
                    string sdrive = Environment.GetEnvironmentVariable("windir").Substring(0, 2);
                    Manager.LogFile = Manager.AppendBS(sdrive + @"\Temp") + "RestoreTemp.log";

                    // Deletes the previous temp log so each start writes a fresh file.
                    if (global::Delimon.Win32.IO.File.Exists(Manager.LogFile)) global::Delimon.Win32.IO.File.Delete(Manager.LogFile);

                    Manager.WriteLog("---------------------------------------------------", Filters.LogType.File);
                    Manager.WriteLog("WELCOME", Filters.LogType.File);
                    Manager.WriteLog("---------------------------------------------------", Filters.LogType.File);
                    Manager.WriteLog("RTYPE_SERVER: " + Filters.RTYPE_SERVER.ToString(), Filters.LogType.File);
                    Manager.WriteLog("RTYPE_DISK: " + Filters.RTYPE_DISK.ToString(), Filters.LogType.File);
                    Manager.WriteLog("RTYPE_WEB: " + Filters.RTYPE_WEB.ToString(), Filters.LogType.File);
                    Manager.WriteLog("RTYPE_CLIENT_RALL: " + Filters.RTYPE_CLIENT_RALL.ToString(), Filters.LogType.File);
                    Manager.WriteLog("RTYPE_SERVER_RALL: " + Filters.RTYPE_SERVER_RALL.ToString(), Filters.LogType.File);

                    Manager.WriteLog("INI_ConfigDB: " + Filters.INI_ConfigDB, Filters.LogType.File);
                }

                // With an existing config INI, the login section is read from it. Without one, or
                // with an empty path, settings come from the registry instead, and the reason is
                // logged first.
                if (!String.IsNullOrEmpty(Filters.INI_ConfigDB))
                {
                    if (global::Delimon.Win32.IO.File.Exists(Filters.INI_ConfigDB))
                    {
                        Filters.INI_ConfigDB_Section = "Login";

                        get_ConfigDB_INI_Info();

                        // Disk, server, web and server-RALL types cannot restore to the original
                        // location. The checkbox is cleared and hidden, and the backup source is
                        // forced to the have-disk folder.
                        if ((Filters.RTYPE_DISK || Filters.RTYPE_SERVER || Filters.RTYPE_WEB) || Filters.RTYPE_SERVER_RALL)
                        {
                            // The flag is raised only while the checkbox is changed here and
                            // lowered right after, so code that reads it can tell this change from
                            // a user's click.
                            bSkip_OMRVCheckEvent = true;
                            cbRestoretoOG.Checked = false;
                            cbRestoretoOG.Visible = false;
                            cbRestoretoOG.Enabled = false;
                            bSkip_OMRVCheckEvent = false;

                            Filters.Backup_Location = (int)RKey.OG_USE_LOCAL_STORE.HAVEDISK;
                            Filters.HaveDisk_Location = RKey.HaveDisk_Folder;
                            // Disk and web runs keep logs beside the config INI. Server runs keep
                            // them in the application folder.
                            if (Filters.RTYPE_DISK || Filters.RTYPE_WEB) RKey.LOGFolder = global::System.IO.Path.GetDirectoryName(Filters.INI_ConfigDB);
                            else RKey.LOGFolder = Application.StartupPath;
                        }
                    }
                    else
                    {
                        Manager.WriteLog("File not exists: " + Filters.INI_ConfigDB, Filters.LogType.File);

                        Load_Registry();
                    }
                }
                else
                {
                    Manager.WriteLog("ConfigDB path is empty: " + Filters.INI_ConfigDB, Filters.LogType.File);

                    Load_Registry();
                }

                
                try
               {
                   // Disk and web runs put the resume INI at the root of the application's drive.
                   // For example, a startup path of D:\App gives D:\ResumeRestore.ini. Other types
                   // keep it in the application folder. A path shorter than three characters
                   // throws, and the empty catch leaves the bare name.
                   if (Filters.RTYPE_DISK || Filters.RTYPE_WEB)
                   {
                       Filters.ResumeRestore_INI = Application.StartupPath.Substring(0, 3) + Filters.ResumeRestore_INI;
                   }
                   else Filters.ResumeRestore_INI = Path.Combine(Application.StartupPath, Filters.ResumeRestore_INI);
               }
               catch { }

                if (String.IsNullOrEmpty(Manager.LogFile))
                {
                    Manager.LogFile = Path.Combine(RKey.LOGFolder, "RestoreLog.log_" + logIDT);
                }


                // For server, disk, web and server-RALL types, the log chosen earlier is kept. For
                // every other type, the log is replaced by a timestamped RestoreLog file in
                // RKey.LOGFolder.
                if((Filters.RTYPE_DISK || Filters.RTYPE_SERVER || Filters.RTYPE_WEB) || Filters.RTYPE_SERVER_RALL) { }
                else Manager.LogFile = Path.Combine(RKey.LOGFolder, "RestoreLog.log_" + logIDT);


                Manager.WriteLog("---------------------------------------------------", Filters.LogType.Box);
                Manager.WriteLog("WELCOME(UI)", Filters.LogType.Box);
                Manager.WriteLog("---------------------------------------------------", Filters.LogType.Box);

                if (!Manager.RUN_Via_SourceCode) Manager.WriteLog("THREAD ENABLED".PadRight(25) + " : " + "FALSE");
                if((Filters.RTYPE_DISK || Filters.RTYPE_SERVER || Filters.RTYPE_WEB) || Filters.RTYPE_SERVER_RALL)
                    Manager.WriteLog("SERVER_TEMP_PATH".PadRight(25) + " : " + Filters.SERVER_TEMP_PATH, Filters.LogType.File);

                try
                {
                    // Client restore types connect, load preferences, and show the authentication
                    // dialog when it is enabled. They then ask Switch(6) whether the restore
                    // module is locked.
                    if ((Filters.RTYPE_CLIENT || Filters.RTYPE_CLIENT_RALL))
                    {
                        Initiate_Connection();
                        get_Preferences_Info();
                        if (RKey.EnableAuth) frmAuthentication.ShowDialog();
                        if (Switch(6))
                        {
                            MessageBox.Show("Please contact admin to unlock restore module", RKey.PRODUCT_NAME, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            // Shutdown path: the Exchange runspace is closed first. Then several
                            // exit calls follow, each in its own try, so a failure in one does not
                            // stop the next from running.
                            try
                            {
                                if (rExch2010 != null)
                                {
                                    rExch2010.Close_RunSpace();
                                }
                            }
                            catch (Exception) { }

                            try
                            {
                                // Environment.Exit ends the process with code 1. The later calls
                                // only matter if this one throws.
                                System.Environment.Exit(1);
                            }
                            catch { }
                            try
                            {
                                Application.ExitThread();
                            }
                            catch { }
                            try
                            {
                                Application.Exit();
                            }
                            catch { }
                            try
                            {
                                Close();
                            }
                            catch { }
                        }
                    }
                }
                catch(Exception ex)
                {
                    Manager.WriteLog("Excp(Load-Auth) - " + ex.Message.ToString(), Filters.LogType.File);
                    try { System.Environment.Exit(1); } catch { }
                    try { Application.ExitThread(); } catch { }
                    try { Application.Exit(); } catch { }
                    try { Close(); } catch { }
                }

                RegisterXceed();
                Register_RBSysLibNet82();
            
                // DropDownList restricts these combos to their listed items, so free text cannot
                // be typed in.
                cmbBackupset.DropDownStyle = ComboBoxStyle.DropDownList;
                cmbBackupLocation.DropDownStyle = ComboBoxStyle.DropDownList;
                cmbDate.DropDownStyle = ComboBoxStyle.DropDownList;
                ControlStyle();

                // Any culture other than "English US" switches to localized text, read from
                // Culture\<culture>.ini under the application folder. Each lookup passes an
                // English default for when the key is missing.
                if (RKey.strCulture != "English US") bLoadCustom = true;
                langfile = AppendBS(Application.StartupPath) + AppendBS("Culture") + RKey.strCulture + ".ini";
                LoadMLControls(RKey.strCulture);
                LoadMLControls();
                EnableControls(false);
                // Saved INI values are applied only for client types, after the controls have been
                // disabled.
                if ((Filters.RTYPE_CLIENT || Filters.RTYPE_CLIENT_RALL)) 
                    ReadValuesFromINI();

                BindDate();
                BindBackupLocation();
                Reset_Progress();
                chkLatest.Checked = true;
                btnRestore.Enabled = false;

                if (bLoadCustom) sGridSearch_NoData_Msg = getcultureText(langfile, "GarleVik", "statusMSG36", "No items match your search.");
                else sGridSearch_NoData_Msg = "No items match your search.";

                AddStatus("");

                txtHaveDiskLocation.Text = "";
                // The enum value is used as the list index, so the order of the combo's items must
                // match the order of the enum. When no have-disk folder is set, its label and
                // browse button are hidden.
                if (!String.IsNullOrEmpty(RKey.HaveDisk_Folder)) cmbBackupLocation.SelectedIndex = (int)RKey.OG_USE_LOCAL_STORE.HAVEDISK;
                else
                {
                    lblHaveDiskLocation.Visible = false;
                    btnHDBrowse.Visible = false;
                }

                // The original-location default is set with the event flag raised. A restore
                // folder saved in the registry replaces that default and clears the checkbox.
                bSkip_OMRVCheckEvent = true;
                cbRestoretoOG.Checked = true;
                txtRestoreLocation.Text = "Original Location";
                if (!String.IsNullOrEmpty(RKey.Restore_Folder))
                {
                    Manager.WriteLog("Restore Folder(RegKey) - " + RKey.Restore_Folder);

                    cbRestoretoOG.Checked = false;
                    txtRestoreLocation.Text = RKey.Restore_Folder;
                    Filters.Restore_Location = RKey.Restore_Folder;

                    // Long paths are shortened for display only. A 40-character path shows its
                    // first 30 characters plus "..." (33 characters), while
                    // Filters.Restore_Location and the tooltip keep the full path.
                    if (Filters.Restore_Location.Length > 32) txtRestoreLocation.Text = Filters.Restore_Location.Substring(0, 30) + "...";
                    else txtRestoreLocation.Text = Filters.Restore_Location;
                    toolTipLocation.SetToolTip(txtRestoreLocation, Filters.Restore_Location);
                }
                bSkip_OMRVCheckEvent = false;

                if (bLoadCustom)
                {
                    // Sends the placeholder text to each search box's window handle, using the
                    // culture file's entry when localized and the English text otherwise.
                    SendMessage(txtSearchString.Handle, 0x1501, 1, getcultureText(langfile, "NGRestore", "sPlaceHolder1", "File/Folder name..."));
                    SendMessage(txtSearchFile.Handle, 0x1501, 1, getcultureText(langfile, "NGRestore", "sPlaceHolder2", "Find File..."));
                }
                else
                {
                    SendMessage(txtSearchString.Handle, 0x1501, 1, "File/Folder name...");
                    SendMessage(txtSearchFile.Handle, 0x1501, 1, "Find File...");
                }
                // The file search stays disabled at load; the progress timer starts ticking from
                // here.
                txtSearchFile.Enabled = false;
                lblFileProgress.Text = "";
                tmrProgress.Enabled = true;

                set_Defaults_To_Variables();
                // Marks the shared status as loading so other code that reads Manager.Status sees
                // the startup phase.
                Manager.Status = "LOAD";
                Manager.SubStatus = "LOAD-Start";

                #region FormStyle

                try
                {
                    // Renders the folder icon from an SVG within a 40 x 18 limit. If the file is
                    // missing or fails to parse, the buttons are left without an image.
                    SVGParser.MaximumSize = new Size(40, 18);
                    btnChangeLocation.Image = (global::System.Drawing.Image)SVGParser.GetBitmapFromSVG(AppendBS(Application.StartupPath) + AppendBS("images") + "openfolder.svg");
                    btnHDBrowse.Image = (global::System.Drawing.Image)SVGParser.GetBitmapFromSVG(AppendBS(Application.StartupPath) + AppendBS("images") + "openfolder.svg");
                }
                catch (Exception ex) { }

                // The window is borderless and covers the primary screen's working area, starting
                // at the top-left corner. The custom link labels take the place of the standard
                // caption buttons.
                FormBorderStyle = FormBorderStyle.None;
                int xx = this.Top = this.Left = 0;
                this.Width = Screen.PrimaryScreen.WorkingArea.Width;
                this.Height = Screen.PrimaryScreen.WorkingArea.Height;
                // Offset that would center a 1255 x 725 area in this window; with a working area
                // of 1920 x 1040 it is (332, 157). It is kept in frmLocation alongside the full size in
                // frmsize.
                int x = (this.Width - 1255) / 2;
                int y = (this.Height - 725) / 2;

                frmLocation = new Point(x, y);
                frmsize = this.Size;


                toolTipLocation.SetToolTip(lbtnClose, "Close");
                toolTipLocation.SetToolTip(lbtnMinimize, "Minimize");
                toolTipLocation.SetToolTip(lbtnMaximize, "Restore Down");
                toolTipLocation.SetToolTip(lbtnMaximize2, "Maximize");

                // The window state stays Normal; the full-screen size comes from the explicit
                // width and height set above.
                this.WindowState = FormWindowState.Normal;
                this.StartPosition = FormStartPosition.CenterScreen;

                lbtnMaximize.TextAlign = ContentAlignment.BottomCenter;
                lbtnMaximize.Padding = new Padding(0, 0, 0, 5);
                lbtnMaximize2.TextAlign = ContentAlignment.BottomCenter;
                lbtnMaximize2.Padding = new Padding(0, 0, 0, 5);
                lbtnClose.TextAlign = ContentAlignment.BottomCenter;
                lbtnClose.Padding = new Padding(0, 0, 0, 5);
                lbtnMinimize.TextAlign = ContentAlignment.BottomCenter;
                lbtnMinimize.Padding = new Padding(0, 0, 0, 5);
                // The form starts filling the screen, so only the "Restore Down" button is visible
                // and the "Maximize" one is hidden.
                lbtnMaximize2.Visible = false;
                btnRestore.Visible = false;
                #endregion FormStyle
            }
            catch (Exception ex)
            {
                // Only the message is logged; the form still opens with whatever setup finished
                // before the failure.
                Manager.WriteLog("Excp() - " + ex.Message.ToString(), Filters.LogType.File);
            }
        }
        #region Events
        #region Panel Events

        private void pnlInputControls_Paint(object sender, PaintEventArgs e)
        {

        }

        #endregion Panel Events

        #region Button Events

        private void btnHDBrowse_MouseLeave(object sender, EventArgs e)
        {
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
        /// <summary>
        /// Hover styling inverts the button: a coloured background with white text on enter, and a
        /// white background with coloured text on leave.
        /// </summary>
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
        }

        private void btnHDBrowse_MouseEnter(object sender, EventArgs e)
        {
        }

        private void btnAdd_MouseLeave(object sender, EventArgs e)
        {
            btnAdd.BackColor = colors.BACK_COLOR_WHITE;
            btnAdd.ForeColor = colors.FORE_COLOR_RGB;
            btnAdd.Font = colors.FONT_LABEL;
        }

        private void btnChangeLocation_MouseEnter(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Uses the same colour swap as the other buttons but keeps the restore-specific font in
        /// both states.
        /// </summary>
        private void btnRestore_MouseEnter(object sender, EventArgs e)
        {
            btnRestore.BackColor = colors.BACK_COLOR_RGB;
            btnRestore.Font = Colors.FONT_LABEL_RESTORE;
            btnRestore.ForeColor = colors.FORE_COLOR_WHITE;
        }

        private void btnRestore_MouseLeave(object sender, EventArgs e)
        {
            btnRestore.BackColor = colors.BACK_COLOR_WHITE;
            btnRestore.ForeColor = colors.FORE_COLOR_RGB;
            btnRestore.Font = Colors.FONT_LABEL_RESTORE;
        }

        private void pnl2_Paint(object sender, PaintEventArgs e)
        {

        }



        #endregion Button Events
        #endregion
    }
}
