/*
 * Prepares the delete window and reads each batch of catalog rows. On load it resets the shared
 * Filters flags, loads culture texts and the [Restore] settings from BackupSetUp.ini, creates the
 * cloud plug-in clients and, as its last step, enables tmrDelete. Add_To_Collection turns each
 * catalog row into a DeleteList entry. It reads columns through S, L and D, which fall back to an
 * empty string, zero or the current time when a column is missing or null, and it decodes the
 * BackupLocation and CloudBackupLocation digit strings into per-place flags.
 * Delete_File_From_Server removes one stored file or chunk over the single FTP session, calling
 * connect_Server first. bFetchingItemsFromDB stays true from load until a batch has been read, so
 * the Activated handler does not redraw progress before then.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Dart.PowerTCP.Ftp;
using rbFTPTransfer;

namespace FenneFen
{
    /// <summary>
    /// The delete window's constructor, its controls (built by InitializeComponent), its job
    /// state, the handlers InitializeComponent wires, the batch loader and the single-session
    /// server delete.
    /// </summary>
    public partial class DeleteProgress : Form
    {
        #region Controls
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Timer tmrDelete;
        private ToolTip tooltipInfoRLocation, tooltipInfoFileInProgress, tooltipInfoBLocation;
        private Panel pnlMain, pnltopPanel;
        private Label lblpause, lblWorkInProgress, lblProgress, StatuslblTime, lblStatus, lblLine3, lblLine1, lblRestored, lblSelected;
        private Label lblRlocationcolon, lblRLocation, lblBLocationcolon, lblbackupsetcolon, lblBackupLocation, lblBLocation, lblBackupSet, lblBackupSetName;
        private System.Windows.Forms.Button btnPause;
        private LinkLabel lnkNotDeleted, lnklblRestoreLocation, lbtnMinimize, lbtnClose;
        private ProgressBar pbStatus;
        private CheckBox chkCloseDeleteFinish;
        private CircularProgressBar cpRestored, cpSelected;
        #endregion

        #region State
        // FTP login (single session: PowerTCP ftpClient; ftp is the same client)
        private Ftp ftpClient = new Ftp();
        /// <summary>
        /// An expression-bodied alias, so it always reads the current ftpClient field, including a
        /// client that SetFtpProperties creates when the field is null.
        /// </summary>
        private Ftp ftp => ftpClient;
        private FTPClient ftpClientNet;
        private VelreVel.TransferLibrary objTransfer;
        /// <summary>
        /// welcomMess keeps the banner from the last RawConnect that answered 220. DoLogin reads
        /// FtpError to spot a 530 reply. ConnectToServer refills sUsername, sPassword and sAccount
        /// from Preferences on every call.
        /// </summary>
        private string welcomMess = "", sFtpError = "", FtpError = "", sUsername = "", sPassword = "", sAccount = "";
        /// <summary>
        /// strFTPURL is the semicolon-separated server list that CurrentServer walks. strFTPPort is
        /// the port DoLogin uses when a list entry carries no ":port".
        /// </summary>
        private string strFTPURL = "", strFTPPort = "", sFTPDirectory = "", sConnectStatus = "", stxtConnectServer = "";
        private string mFTPReplyCode = "", mFTPReplyString = "";
        private string gstrFWHost = "", gstrFWLogin = "", gstrFWPass = "";
        /// <summary>
        /// gFTPTimeout is in seconds. SetFtpProperties raises it to at least 30 before turning it
        /// into milliseconds. miFailsafeIX and miFailsafeCount are the position in mIPArray and
        /// that array's length.
        /// </summary>
        private int gFTPTimeout = 30, gintFirewall = 0, glngFWPort = 0, miFailsafeIX = 0, miFailsafeCount = 0;
        /// <summary>
        /// LoadRegValues fills the g* and mbLoginSendVersion flags from the registry on every
        /// login. bLogin holds the last DoLogin result that connect_Server loops on.
        /// </summary>
        private bool gbForcePassive, gbSecuredLogin, gbUseAccount, gbUsePassive, mbLoginSendVersion, bLogin, bConnectingtoServer;
        /// <summary>
        /// Filled by CurrentServer(false) when it splits strFTPURL. CurrentServer(true) reads it by
        /// index during failover.
        /// </summary>
        private string[] mIPArray;
        // lists of the current batch
        private List<DeleteList> cPatchList = new List<DeleteList>();
        private List<Split_List> cChunksList = new List<Split_List>();
        private List<DeleteList> lstDelColl = new List<DeleteList>();
        private List<FinalList> lstDCMP_FNE = new List<FinalList>();
        private List<FinalList> lstDecompressed_Duplicate = new List<FinalList>();
        // temp-DB batching
        private long lngMinCatID, lngMaxCatID, lngMaxCatID_MainDB, lngRecordsSize, lngDPrepSize, lngDDownSize_Old;
        private int iTempDBBatchCounter, iTempDBBatchSize = 5000, OverrideBatchCount, FailedExcpCount;
        // download leftovers of the PowerTCP handlers
        private string strFileDownloadName = "";
        private FileStream fDownloadStream;
        private byte[] bData;
        // job state
        private bool bRestoreCompleed, bRestoreinProgress, bResetCounters, bDeleteCompleed, bFirstTime = true, isTopPanelDragged;
        private Point offset;
        private string DeleteFailedlogPath = "";
        #endregion

        /// <summary>
        /// Binds the wide-character Win32 INI reader. GetIniFileString calls it with a
        /// 1024-character buffer.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileStringW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 GetPrivateProfileString(String lpAppName, String lpKeyName, String lpDefault, System.Text.StringBuilder lpReturnString, Int32 nSize, String lpFilename);

        /// <summary>
        /// Only builds the controls. All job setup waits for the Load handler.
        /// </summary>
        public DeleteProgress()
        {
            InitializeComponent();
        }

        /// <summary>Sets up the job (settings, culture, logs, cloud clients) and starts the delete timer.</summary>
        private void DeleteProgress_Load(object sender, EventArgs e)
        {
            // The whole setup is one try block. An exception at any step skips the steps after it,
            // including enabling tmrDelete, and is only written to the log.
            try
            {
                ControlStyle();
                // These shared flags are reset so this run starts unpaused, with no delete or
                // patch delete marked as in progress.
                Filters.PAUSE_RESTORE = false;
                Filters.SESSION_BATCH_COMPLETED = true;
                Filters.DELETE_IN_PROGRESS = false;
                Filters.DELETE_PATCH_IN_PROGRESS = false;
                btnPause.Visible = false;
                lnkNotDeleted.Visible = false;
                // Stays true until Add_To_Collection finishes a batch. Until then
                // DeleteProgress_Activated does not call Update_Progress.
                bFetchingItemsFromDB = true;
                bFirstTime = true;

                Manager.WriteLog("---------------------------------------------------", 0);
                Manager.WriteLog("WELCOME(DELETE PROGRESS)", 0);
                Manager.WriteLog("---------------------------------------------------", 0);

                // The failed-delete log sits next to the main log and holds this run's failures only.
                DeleteFailedlogPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Manager.LogFile) ?? "", "Delete_Failed.log");
                // Errors are ignored, so a locked or missing old log never stops the load.
                try { if (System.IO.File.Exists(DeleteFailedlogPath)) System.IO.File.Delete(DeleteFailedlogPath); } catch { }

                // Any culture other than "English US" turns on bLoadCustom. LoadTMRMSG and DoLogin
                // then read their texts from the culture file instead of using fixed English.
                if (RKey.strCulture != "English US") bLoadCustom = true;
                // With a startup path of C:\App and culture French, this gives
                // C:\App\Culture\French.ini. AppendBS adds the backslashes only where they are
                // missing.
                langfile = AppendBS(Application.StartupPath) + AppendBS("Culture") + RKey.strCulture + ".ini";
                setuicontrolsML(RKey.strCulture);
                Loadculture();
                LoadTMRMSG();

                // BackupSetUp.ini [Restore] beside the program: batch size and the multi-session delete.
                string sSetup = System.IO.Path.Combine(Application.StartupPath, "BackupSetUp.ini");
                Manager.BkupSetUp_INI_Path = sSetup;
                // An absent key yields the "5000" default. An empty value leaves
                // Manager.Batch_Size as it was. Non-numeric text throws, and the outer catch then
                // ends the load.
                string strValue = GetIniFileString(sSetup, "Restore", "BatchSize", "5000");
                if (!string.IsNullOrEmpty(strValue)) Manager.Batch_Size = Convert.ToInt32(strValue);
                // The current value is passed as the default, so an absent key keeps it. After
                // trimming, only "true" in any letter case turns the setting on; any other text
                // turns it off.
                strValue = GetIniFileString(sSetup, "Restore", "IsMultipleSessionDelete", Filters.IsMultipleSessionDelete.ToString());
                Filters.IsMultipleSessionDelete = strValue.Trim().ToLower() == "true";
                strValue = GetIniFileString(sSetup, "Restore", "MultipleSessionDeleteCount", Filters.MultipleSessionDeleteCount.ToString());
                // A value that is not a valid Int16 is ignored, and the previous count stays.
                try { Filters.MultipleSessionDeleteCount = Convert.ToInt16(strValue); } catch { }
                get_Dynamic_Inputs();

                // The cloud plug-in clients and their account list.
                gDriveList = new List<gDrive_Info>();
                objGDrive = new rbTransferPlugins.rbTransferPlugin();
                objAWS3 = new rbTransferPlugins.rbTransferPlugin();
                objDbx = new rbTransferPlugins.rbTransferPlugin();

                lblBackupSetName.Text = Filters.Backup_SetName;
                // An index outside 0–8 leaves the link text empty. For example, Delete_Location 5
                // shows "GDrive".
                lnklblRestoreLocation.Text = Filters.Delete_Location >= 0 && Filters.Delete_Location < DeleteLocationNames.Length ? DeleteLocationNames[Filters.Delete_Location] : "";

                // Enabled last, so the timer cannot fire before the settings, culture texts and
                // clients above exist.
                tmrDelete.Enabled = true;
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(RestoreProgress_Load) - " + ex.Message, 0);
            }
        }

        /// <summary>The delete window's location list (DeleteUI's cmbDeleteLocation), by Filters.Delete_Location.</summary>
        private static readonly string[] DeleteLocationNames = { "All", "Local", "Cloud", "Server", "AmazonS3", "GDrive", "Wasabi", "HaveDisk", "Dropbox" };

        /// <summary>Refreshes the progress display each time the window regains focus.</summary>
        private void DeleteProgress_Activated(object sender, EventArgs e)
        {
            // Skipped while a batch is still loading or nothing is selected. Any exception is
            // ignored, so activating the window never fails.
            try { if (!bFetchingItemsFromDB && Counters.Files_Selected > 0) Update_Progress(); } catch { }
        }

        /// <summary>Manual check: writes the counters to the log.</summary>
        private void cpRestored_Click(object sender, EventArgs e)
        {
            Manager.WriteLog("=> MANUAL CHECK");
            Log_Counters_Info();
        }

        /// <summary>Opens the folder of the delete log.</summary>
        private void lnklblRestoreLocation_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Opens the folder that holds Manager.LogFile. A missing folder or any other failure
            // is ignored.
            try { System.Diagnostics.Process.Start(System.IO.Path.GetDirectoryName(Manager.LogFile)); } catch { }
        }

        /// <summary>
        /// Reads one batch of marked catalog rows (get_Data_SQL / get_Data_MDB) into cDeleteList,
        /// with the places that hold each file: BackupLocation 0/3 server, 1 local, 2 shared folder
        /// (Update_Catalog's order); CloudBackupLocation 0 S3, 1 Google Drive, 3 Wasabi, 4 Dropbox;
        /// the Have-a-Disk folder, when one is chosen, for every server copy.
        /// </summary>
        private void Add_To_Collection(DbDataReader reader)
        {
            // Reads rows until the reader is exhausted, then closes it. bFetchingItemsFromDB is
            // cleared at the end whether or not reading succeeded.
            Manager.WriteLog("CALLING Add_To_Collection()...");
            try
            {
                // A null reader adds nothing, but the flag at the end is still cleared.
                if (reader != null)
                {
                    while (reader.Read())
                    {
                        long lngCatID = L(reader, "ID");
                        string sStoreName = S(reader, "StoreName");
                        // A row whose CatID and StoreName pair is already in cDeleteList is
                        // skipped. Overlapping batches therefore neither add a second entry nor
                        // raise Batch_Count.
                        if (cDeleteList.Any(x => x.CatID == lngCatID && x.StoreName == sStoreName))
                            continue;
                        string sBkupLoc = S(reader, "BackupLocation");
                        // A blank BackupLocation becomes "1111", which sets the local,
                        // shared-folder and server flags below.
                        if (string.IsNullOrEmpty(sBkupLoc.Trim())) sBkupLoc = "1111";
                        // Padding to five characters makes absent trailing positions read as '0'.
                        // For example, "1" becomes "10000", which sets only the first cloud flag.
                        string sCloudLoc = S(reader, "CloudBackupLocation").PadRight(5, '0');
                        // True only when position i exists and holds '1', so a short string yields
                        // false instead of throwing.
                        Func<string, int, bool> flag = (s, i) => s.Length > i && s[i] == '1';
                        // Either position 0 or position 3 counts as a server copy. For example,
                        // "0001" sets bServer while "0110" does not.
                        bool bServer = flag(sBkupLoc, 0) || flag(sBkupLoc, 3);
                        string sFilename = S(reader, "Filename");
                        // A blank Filename falls back to the File column, and the Attributes text
                        // goes through DecryptString. Long columns are cast to int, and boolean
                        // columns arrive as 1 or 0 from L. The Have-a-Disk flag is set only for a
                        // server copy when Filters.HaveDisk_Location is non-empty. The cloud flags
                        // are passed from positions 0, 1, 4, 3 in that order, so this order must
                        // follow the constructor's parameters.
                        DeleteList item = new DeleteList(lngCatID, L(reader, "LongPathID"), L(reader, "LPathID"), D(reader, "DateStamp"), D(reader, "ModifiedDate"),
                            (int)L(reader, "SetNameID"), S(reader, "Extension"), S(reader, "SubFolder"), sBkupLoc, false, true, (int)L(reader, "RStatus"),
                            DecryptString(S(reader, "Attributes")), (int)L(reader, "StoreMethod"), (int)L(reader, "EncryptMethod"), S(reader, "File"),
                            sFilename == "" ? S(reader, "File") : sFilename, sStoreName, S(reader, "OrigName"), S(reader, "Plugin").Trim(), (int)L(reader, "TrfResult"),
                            (int)L(reader, "PrepResult"), (int)L(reader, "Patch"), S(reader, "PatchName"), S(reader, "FullPFolder"), S(reader, "DependentFolder"),
                            S(reader, "BasePatchName"), S(reader, "SetName"), L(reader, "OrigSize"), L(reader, "PrepSize"), (int)L(reader, "BitBackupModule"),
                            L(reader, "Split") != 0, (int)L(reader, "SplitCount"), sCloudLoc, S(reader, "GoogleDriveFileID"), S(reader, "OneDriveFileID"),
                            (int)L(reader, "S3ID"), (int)L(reader, "DBXID"), (int)L(reader, "ODID"), (int)L(reader, "GDID"), L(reader, "BBCatID"),
                            flag(sBkupLoc, 1), flag(sBkupLoc, 2), bServer, bServer && !string.IsNullOrEmpty(Filters.HaveDisk_Location),
                            flag(sCloudLoc, 0), flag(sCloudLoc, 1), flag(sCloudLoc, 4), flag(sCloudLoc, 3),
                            0, 0, L(reader, "HyperVCatID"), 0, 0);
                        cDeleteList.Add(item);
                        // Counts only rows actually added, not the duplicates skipped above.
                        Counters.Batch_Count++;
                    }
                    reader.Close();
                }
            }
            catch (Exception ex)
            {
                // An exception stops reading. The rows already added stay in cDeleteList.
                Manager.WriteLog("Excp(Add_To_Collection) - " + ex.Message, 0);
            }
            Manager.WriteLog("Batch_Count(A)       => " + Counters.Batch_Count);
            Manager.WriteLog("cDeleteList.Count(A) => " + cDeleteList.Count);
            bFetchingItemsFromDB = false;
        }

        /// <summary>
        /// Looks up the column by name, ignoring case, and uses the first match. It returns false
        /// both when the column is absent and when its value is DBNull, so S, L and D treat the two
        /// cases alike.
        /// </summary>
        private static bool Has(DbDataReader r, string col)
        {
            for (int i = 0; i < r.FieldCount; i++)
                if (string.Equals(r.GetName(i), col, StringComparison.OrdinalIgnoreCase)) return !r.IsDBNull(i);
            return false;
        }
        private static string S(DbDataReader r, string col) => Has(r, col) ? Convert.ToString(r[col]) : "";
        /// <summary>
        /// Boolean values are mapped to 1 or 0 before Convert.ToInt64. For example, a true Split
        /// column becomes 1, which the caller then tests with != 0.
        /// </summary>
        private static long L(DbDataReader r, string col) => Has(r, col) ? (r[col] is bool b ? (b ? 1 : 0) : Convert.ToInt64(r[col])) : 0;
        /// <summary>
        /// A missing or null date becomes the time at which the row is read.
        /// </summary>
        private static DateTime D(DbDataReader r, string col) => Has(r, col) ? Convert.ToDateTime(r[col]) : DateTime.Now;

        /// <summary>
        /// Deletes the item's stored file (or the chunk sSplitStoreName) from the backup server
        /// over the single PowerTCP session: DELE /SubFolder/StoreName. True when the server
        /// answers 250.
        /// </summary>
        private bool Delete_File_From_Server(DeleteList item, bool bPatch, string sSplitStoreName = "")
        {
            // Every "/" is removed from SubFolder before Manager.AppendFS joins it under the root,
            // so "a/b" names a single folder "ab". A non-empty sSplitStoreName replaces StoreName,
            // which lets one chunk be deleted at a time.
            string sRemote = Manager.AppendFS("/", item.SubFolder.Replace("/", "")) + (string.IsNullOrEmpty(sSplitStoreName) ? item.StoreName : sSplitStoreName);
            try
            {
                // connect_Server keeps calling DoLogin until it succeeds, so this call blocks for
                // as long as the server cannot be reached.
                connect_Server();
                string sReply = ftpClient.SendCommand("DELE " + sRemote);
                Manager.WriteLog("DELE " + sRemote + (bPatch ? " (P)" : "") + " => " + sReply, 3);
                // Only a reply beginning with "250" counts as deleted. Any other reply, or an
                // exception, returns false.
                return sReply.StartsWith("250");
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Delete_File_From_Server) - " + sRemote + " - " + ex.Message, 0);
                return false;
            }
        }
    }
}
