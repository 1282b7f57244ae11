/*
 * Holds the instance state and native imports for the RestoreProgress form. It declares static
 * entry points into KERNEL32, wininet, ADDLL and PWCE2A, and per-form lists, counters, flags,
 * connection settings, threads, timers and controls. Field initializers run before the constructor
 * body, so every list, stopwatch, plugin object and DataTable already exists when
 * InitializeComponent is called. Fields without an initializer start at their type's default:
 * null, zero or false.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Microsoft.Win32;
using System.Threading;
using Microsoft.VisualBasic;

using RBSysLibNet82;

using System.Runtime.InteropServices;
using System.IO.Compression;
using System.Diagnostics;
using System.Data;
using VelreVel;
using RBExch2010;

using System.Data.SqlClient;
using System.Windows.Forms.Design;
using System.Net.Mail;

using System.Xml.XPath;
using Xceed.Zip;


namespace GarleVik
{
	public partial class RestoreProgress : System.Windows.Forms.Form
	{
		//Constants
		private const int maxValue = 99998;

		#region WINAPI
		/// <summary>
		/// The import binds exactly to GetPrivateProfileStringW because ExactSpelling is set, and
		/// it marshals strings as UTF-16. The caller supplies a StringBuilder and passes its
		/// capacity as nSize. The return value is the number of characters copied. SetLastError
		/// lets Marshal.GetLastWin32Error read the failure code right after the call.
		/// </summary>
		[DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileStringW", SetLastError=true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
		public static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, System.Text.StringBuilder lpReturnString, int nSize, string lpFilename);
		
		//for AD Restore
		[DllImport("ADDLL.dll", EntryPoint="hasActiveDirectory")]
		public static extern bool hasActiveDirectory(string ServerName);
		
		//AD Restore
		[DllImport("ADDLL.dll", EntryPoint="ADRestore")]
		public static extern bool ADRestore(string ServerName, string BackupPath);


		//for Patch Restore
		[DllImport("PWCE2A.DLL",EntryPoint = "PwaEnableThreadMode")]
		public static extern void PwaEnableThreadMode(long bEnable);
		/// <summary>
		/// These PWCE2A.DLL imports bind by entry point name. The DLL is only loaded on the first
		/// call, so a missing file shows up as DllNotFoundException at that call, not when the form
		/// is created.
		/// </summary>
		[DllImport("PWCE2A.DLL",EntryPoint = "PwaSetThreadPriority")]
		public static extern long PwaSetThreadPriority(long nPriority);
		/// <summary>
		/// No CharSet is given, so the three path strings marshal with the default ANSI setting.
		/// </summary>
		[DllImport("PWCE2A.DLL",EntryPoint = "PwaApplyPatch")]
		public static extern long PwaApplyPatch(string pszPatchFilePath, string pszOriginalFilePath,string pszOutputFilePath);
		[DllImport("PWCE2A.DLL",EntryPoint = "PwaGetRunningStatus")]
		public static extern long PwaGetRunningStatus();

		//tmrConnectivity
		[DllImport("wininet.dll", EntryPoint = "InternetGetConnectedState")]
		private static extern bool InternetGetConnectedState(out int description, int reservedValue);

		#endregion

		#region Variables declaration
		/// <summary>
		/// Starts empty for each form instance. Nothing in this part adds HyperVCatalog entries.
		/// </summary>
		System.Collections.Generic.List<HyperVCatalog> lstHypeVCat = new System.Collections.Generic.List<HyperVCatalog>();

		/// <summary>
		/// The stall-check timer under the name the restore loop uses: the one the form creates
		/// and starts as timerStallCheck (it was a second, never-assigned timer).
		/// </summary>
		System.Timers.Timer tmrStallCheck => timerStallCheck;

		/// <summary>
		/// All four thread references stay null until they are assigned, so code using them has to
		/// allow for null.
		/// </summary>
		System.Threading.Thread thBase;
		System.Threading.Thread thSub;
		System.Threading.Thread thCounters;
		System.Threading.Thread thUpdateItems;
		/// <summary>
		/// Null until a session is assigned. gExch2010Connected starts false alongside it.
		/// </summary>
		RBExch2010.session rExch2010;
		private Dart.PowerTCP.Ftp.Ftp ftpClient;
		private rbFTPTransfer.FTPClient ftpClientNet;
		/// <summary>
		/// Both buffers are null until assigned. No size is fixed here.
		/// </summary>
		private byte[] bData;
		private byte[] bNewData;
		
		/// <summary>
		/// Starts at 50. It is an instance field, so each form can hold its own value.
		/// </summary>
		private int parallel_download_collection_size = 50;
		private bool bConnectingtoServer = false;
		private string sConnectStatus = "";
		private string stxtConnectServer = "";
		private bool bSess_Res_Comple = false;
		/// <summary>
		/// Captures the time the form object was created, not the time of a later check.
		/// </summary>
		private System.DateTime dtHTTPCheck = System.DateTime.Now;
		private string[] mIPArray;
		private bool gExch2010Connected = false;
		private bool bFirstTimeDoLogin = true;
		private string mFTPReplyCode;
		private string mFTPReplyString;
		private int iFileCompleteCount = 0;
		private int FtpReconnectCount = 0;

		//Stall-Check
		private bool STALL_CHECK_UPDATE = false;
		/// <summary>
		/// Eight long snapshots, all starting at zero, belong to the stall-check group together
		/// with STALL_CHECK_UPDATE and SC_Counter. Using long keeps large counts from overflowing.
		/// </summary>
		private long SC_LAST_RESTORE_DONE_COUNT = 0;
		private long SC_LAST_RESTORE_ERROR_COUNT = 0;
		private long SC_LAST_DOWNLOAD_DONE_COUNT = 0;
		private long SC_LAST_DECRYPT_DONE_COUNT = 0;
		private long SC_LAST_DECOMPRESS_DONE_COUNT = 0;
		private long SC_LAST_DOWNLOADED_COUNT = 0;
		private long SC_LAST_DECRYPTED_COUNT = 0;
		private long SC_LAST_DECOMPRESSED_COUNT = 0;
		private int SC_Counter = 0;
		private int OverrideBatchCount = 0;
		/// <summary>
		/// 4 * 60000 evaluates to 240000, a constant expression folded at compile time.
		/// </summary>
		private int OverrideStallInvterval = 4 * 60000;
		private bool bResumeCheck = false;
		private bool Multicore_Flags_Reset = false;
		private bool FTPDownload_In_Progress = false;
		/// <summary>
		/// A long byte total stays correct past int.MaxValue, which is 2,147,483,647 bytes.
		/// </summary>
		long FTP_Downloaded_Bytes = 0;
		string RestoreFailedlogPath = "";
		int FailedExcpCount = 0;
		private bool bLoginStatus = false;
		private bool bResetCounters = false;

		/// <summary>
		/// The size and count fields start at zero. lngCountersIdleInterval starts at 60000, a
		/// quarter of OverrideStallInvterval's 240000.
		/// </summary>
		private long lngDPrepSize = 0;
		private long lngDDownSize = 0;
		private long lngDDownSize_Old = 0;
		private long lngRestoreDoneCount_Old = 0;
		private long lngCountersIdleInterval = 60000;

		//for multiple instances
#pragma warning disable 0414
		rbInstances.Instances sqlInstances = new rbInstances.Instances();
#pragma warning restore 0414
		long BATCH_COUNTER_FORCE_RESUME = 0;
		private bool bRestoreSQLDB_InProgess = false;
		private bool bRestoreCompleed = false;
		private int iTempDBBatchSize = 0;

		/// <summary>
		/// Every Parallel_ completion flag starts true, so a stage reads as completed until
		/// something sets its flag false.
		/// </summary>
		private bool Parallel_Down_Completed = true;
		private bool Parallel_Down_Completed_Base = true;
		private bool Parallel_Plugin_Restore_Completed = true;
		private bool Parallel_Down_Serv_Completed = true;
		private bool Parallel_Dcrp_Completed = true;
		private bool Parallel_Dcrp_Completed_Split = true;
		private bool Parallel_Dcmp_Completed = true;
		private bool Parallel_Dcmp_Completed_Split = true;
		private bool Parallel_UpdateUI_Completed = true;
		private bool Parallel_UpdateFailed_Completed = true;
		/// <summary>
		/// Starts true, unlike the other bool flags in this group, which start false.
		/// </summary>
		private bool bSkipTempDBDelete = true;
		/// <summary>
		/// Zero until assigned. Nothing here derives it from the processor count.
		/// </summary>
		private int MULTICORE_MAX_THREAD_COUNT = 0;
		private long CURRENT_DB_NUMBER = 0;

		//Cross Plugin Restore
		rbTransferPlugins.rbTransferPlugin objGDrive = new rbTransferPlugins.rbTransferPlugin();
		/// <summary>
		/// objGDrive, objAWS3 and objDbx are three separate instances of the same plugin type, so
		/// each keeps its own state.
		/// </summary>
		rbTransferPlugins.rbTransferPlugin objAWS3 = new rbTransferPlugins.rbTransferPlugin();
		rbTransferPlugins.rbTransferPlugin objDbx = new rbTransferPlugins.rbTransferPlugin();

		List<gDrive_Info> gDriveList = new List<gDrive_Info>();

		/// <summary>
		/// AWS3_Info is a struct, so reading one from a list or array gives a copy. Changing a
		/// field on that copy leaves the stored element unchanged until the copy is written back.
		/// </summary>
		public struct AWS3_Info
		{
			public long RESID;
			public string dFILENAME;
			public string FILENAMEwithPath;
			public string destDbkFile;
			public string VERSIONINFO;
		}
		/// <summary>
		/// DBX_Info has the same five fields as AWS3_Info, but the two types are distinct and not
		/// interchangeable.
		/// </summary>
		public struct DBX_Info
		{
			public long RESID;
			public string dFILENAME;
			public string FILENAMEwithPath;
			public string destDbkFile;
			public string VERSIONINFO;
		}

		List<Split_List> SplitRestoreList = new List<Split_List>();

		RestoreList rlist = new RestoreList();

		public bool BcompressSucess = false;
		/// <summary>
		/// All these lists start empty. Each list of FinalList and its _Duplicate partner are
		/// separate lists, so adding to one never changes the other.
		/// </summary>
		List<RestoreList> cRestoreList = new List<RestoreList>();
		List<RestoreList> cRestoreList_Xceed = new List<RestoreList>();
		List<RestoreList> cCurrItem = new List<RestoreList>();
		List<Coll_Restore> collRestore = new List<Coll_Restore>(); 
		List<RestoreList> DecryptItem = new List<RestoreList>();
		List<FinalList> lstDownloaded = new List<FinalList>();
		List<FinalList> lstDecrypted = new List<FinalList>();
		List<FinalList> lstDecompressed = new List<FinalList>();
		List<FinalList> lstDecompressed_Duplicate = new List<FinalList>();
		List<FinalList> lstRestored = new List<FinalList>();
		List<FinalList> lstRestored_Duplicate = new List<FinalList>();
		List<FinalList> lstBaseRestore = new List<FinalList>();
		List<FinalList> lstDCMP_FNE = new List<FinalList>();
		/// <summary>
		/// gCulture and langfile start null and bLoadCustom starts false, so no custom language
		/// resource is chosen at construction.
		/// </summary>
		private string gCulture = null;
		private string langfile = null;
		private bool bLoadCustom = false; //load custom language resource
		/// <summary>
		/// An empty DataTable with no columns. Its columns have to be defined before rows can be
		/// added.
		/// </summary>
		private System.Data.DataTable objFTPDetails = new System.Data.DataTable();

		private VelreVel.TransferLibrary objTransfer = new VelreVel.TransferLibrary();
		private bool bLogin = false;
		private string sFtpError = null;

		/// <summary>
		/// Both stopwatches are created stopped, at zero elapsed time.
		/// </summary>
		System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
		System.Diagnostics.Stopwatch swCounters = new System.Diagnostics.Stopwatch();

		/// <summary>
		/// Passive mode, account use and force-passive start true. Secured login, timeout, firewall
		/// type and port start at false or zero, and the firewall host, login and password strings
		/// start null.
		/// </summary>
		private bool gbForcePassive = true;
		private bool gbUseAccount = true;
		private bool gbSecuredLogin = false;
		private int gFTPTimeout = 0;
		private bool gbUsePassive = true; // Setting in Preferences
		private int gintFirewall = 0;
		private string gstrFWHost = null;
		private string gstrFWLogin = null;
		private string gstrFWPass = null;
		private int glngFWPort = 0;

		private bool mbLoginSendVersion = true;
		/// <summary>
		/// The failsafe index, failsafe count and download retry count start at zero.
		/// </summary>
		private int miFailsafeIX = 0;
		private int miFailsafeCount = 0;
		private int intDownloadRetryCount = 0;
		private bool bRestoreinProgress = false;
		private bool bFirstTime = false;
		private bool bFetchingItemsFromDB = false;

		/// <summary>
		/// Connection strings start null, not empty. Code that builds on them has to allow for
		/// null.
		/// </summary>
		private string strFTPURL = null;
		private string strFTPPort = null;
		private string FtpError = "";
		private string sUsername = null;
		private string sPassword = null;
		private string sAccount = null;
		private string sPatchRefpath = null;
		private string sRefPath = null;
		private string welcomMess = null;


		private bool bDownloadProgress = false;
		private string strFileDownloadName = null;
		/// <summary>
		/// No stream is open at construction. intBufferSize of 8192 fixes the chunk size for reads
		/// or writes that use it.
		/// </summary>
		private FileStream fDownloadStream = null;
		private int intBufferSize = 8192;
		private bool bProgressRotating = false;
		private int ScanRotation = 0;

		/// <summary>
		/// offset starts as Point(0,0), and isTopPanelDragged starts false.
		/// </summary>
		private bool isTopPanelDragged = false;
		private System.Drawing.Point offset;

		private List<RestoreList> exchList = new List<RestoreList>(); //Exchange related

		//Exchange 2010
		private string sFTPDirectory = "";
		private bool bNewHorProgress = false;
		private DateTime dtFilesScanned = DateTime.Now;

		/// <summary>
		/// Two name prefixes, each paired with a counter that starts at zero.
		/// </summary>
		private string sTempDBName = "RBBACKUP_";
		private int iTempDBCounter = 0;
		private string sTempDBTableName = "C_";
		private int iTempDBTableCounter = 0;

		/// <summary>
		/// Starts at 10000. iTempDBBatchSize starts at 0 and is a separate field.
		/// </summary>
		private int iTempDBBatchCounter = 10000;
		private long lngMaxCatID_MainDB = 0;
		private long lngMaxCatID = 0;
		private long lngMinCatID = 0;

		private long lngRecordsCount = 0;
		private long lngRecordsSize = 0;

		/// <summary>
		/// iCurrentDBCounter starts at 1, while iCurrentDBTableCounter starts at 0.
		/// </summary>
		private int iCurrentDBCounter = 1;
		private int iCurrentDBTableCounter = 0;
		private int iCount = 0;
		private string CurrentDBName = "";
		private string CurrentDBTableName = "";

		/// <summary>
		/// No control or timer field has an initializer, so each is null until something creates
		/// it.
		/// </summary>
		private System.Windows.Forms.Timer tmrRestore;
		private System.Windows.Forms.ToolTip tooltipInfoRLocation;
		private System.Windows.Forms.ToolTip tooltipInfoFileInProgress;
		private System.Windows.Forms.ToolTip tooltipInfoBLocation;
		private System.Windows.Forms.Timer tmrProgress;
		private System.Windows.Forms.Timer tmrCounters;
		private System.Windows.Forms.Panel pnlMain;
		private System.Windows.Forms.Label lblpause;
		private System.Windows.Forms.Label lblWorkInProgress;
		/// <summary>
		/// btnPause is internal, unlike the other controls, so any class in the same assembly can
		/// reach it.
		/// </summary>
		internal System.Windows.Forms.Button btnPause;
		private System.Windows.Forms.ProgressBar pbStatus;
		private System.Windows.Forms.Label lblProgress;
		private System.Windows.Forms.Label StatuslblTime;
		private System.Windows.Forms.Label lblStatus;
		private System.Windows.Forms.Label lblLine3;
		private System.Windows.Forms.Label lblLine1;
		private System.Windows.Forms.Label lblRestored;
		private System.Windows.Forms.Label lblSelected;
		private CircularProgressBar cpRestored;
		private System.Windows.Forms.Panel pnltopPanel;
		private System.Windows.Forms.LinkLabel lnkNotRestored;
		private System.Windows.Forms.Label lblBLocationcolon;
		private System.Windows.Forms.CheckBox chkCloseRestoreFinish;
		private System.Windows.Forms.Label lblbackupsetcolon;
		private System.Windows.Forms.Label lblBackupLocation;
		private System.Windows.Forms.LinkLabel lbtnMinimize;
		private System.Windows.Forms.LinkLabel lbtnClose;
		private System.Windows.Forms.Label lblBackupSet;
		private System.Windows.Forms.Label lblBackupSetName;
		private CircularProgressBar cpSelected;
		private System.Windows.Forms.Label lblBLocation;
		private System.Windows.Forms.Label lblRlocationcolon;
		private System.Windows.Forms.LinkLabel lnklblRestoreLocation;
		private System.Windows.Forms.Label lblRLocation;
		private System.Windows.Forms.Label lblExpressRestore;
		private System.Windows.Forms.Timer tmrConnectivity;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		#endregion

		#region Initialize
		/// <summary>
		/// By the time InitializeComponent runs, all field initializers above have already
		/// executed.
		/// </summary>
		public RestoreProgress()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		~RestoreProgress()
		{
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}
		#endregion
	}// partial class
}// nmspce
