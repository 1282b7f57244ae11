/*
 * Runs the Restore All dialog of a Windows Forms backup client. Loading it reads settings from a
 * config INI or the registry, builds an Access (Jet) or SQL Server connection string, adds any
 * missing catalog tables and columns, and fills the backup-set, date and location combos. OK
 * copies the choices into static members of Filters and Manager, saves a resume INI, builds a
 * catalog WHERE fragment and, for Access, rebuilds two views before opening RestoreProgress. All
 * queries go through get_Data and set_Data, which open a new connection per call and log errors
 * instead of throwing, so callers test for null or a zero count.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Delimon.Win32.IO;
using Microsoft.Win32;
using CryptoSysAPI;
using System.Linq;
using System.Text;
using RBExch2010;


namespace GarleVik
{
    public partial class RestoreAll : System.Windows.Forms.Form
    {
        #region Declarations

        private static string REMOTE_BACKUP_VERSION = "FennoVik, Inc.\\Versions";
        private static string REMOTE_BACKUP_SETTINGS = "Software\\Wow6432Node\\FennoVik, Inc.\\Remote Backup\\Settings";

        RBExch2010.session rExch2010 = null;

        private Thread thMain;
        private Thread thSub;
        private Thread th_BindGrid;
        /// <summary>
        /// The two constants name the same settings key in the normal registry view and in the
        /// Wow6432Node view that 32-bit programs see on 64-bit Windows; GetRegKeyValue and
        /// SetRegKeyValue apply the same two-view fallback to whatever path they are given.
        /// </summary>
        private const string REG_CLIENT_SETTINGS = "Software\\FennoVik, Inc.\\Remote Backup\\Settings";
        private const string REG_CLIENT_SETTINGS_64 = "Software\\Wow6432Node\\FennoVik, Inc.\\Remote Backup\\Settings";
        private string _ConnString;
        private string sMsg1;
        private static string strFName;
        /// <summary>
        /// Distance from the cursor's screen position to the form's top-left corner, captured on
        /// mouse-down in the header so that mouse-move can place the form without it jumping under
        /// the cursor.
        /// </summary>
        private System.Drawing.Point offset = new System.Drawing.Point();
        private static DataTable dsLongPaths = new DataTable();
        private static DataTable dsVMs = new DataTable();
        private static DataTable dsLPaths256 = new DataTable();
        private static DataTable dsTempPath = new DataTable();
        /// <summary>
        /// True when the culture is anything but English US; several methods then take their texts
        /// from the culture INI instead of the built-in English strings.
        /// </summary>
        private bool bLoadCustom = false;
        private static string strFleName = "";
        private bool isTopPanelDragged = false;

        //SESSION INFORMATION
        private DataTable dtFolders = null;
        private DataTable dtFiles = null;
        /// <summary>
        /// Lets the backup-location handler tell the selection made while the form loads from later
        /// user choices: only later non-Have-a-Disk selections clear the stored HaveDiskFolder
        /// registry value.
        /// </summary>
        private bool bCmbLoadFirstTime = false;
        /// <summary>
        /// Redirect folder chosen through the Change Location button; empty means restore to the
        /// original location, and UpdateRestoreLocation toggles between the two states.
        /// </summary>
        private string strRedirect = "";
        public string _DBPath = null;
        private string _sPatchRefPath = null;
        private string _sRefPath = null;
        private bool bSilentInterface = false;
        private bool bRestoreFinished = false;
        private int intFleCNT = 0;
        /// <summary>
        /// Set when the user resumes an earlier restore; RestoreAll_Activated then hides this form
        /// on every activation so only the progress window remains visible.
        /// </summary>
        private bool bHideRestoreAllUI = false;
        private frmAuthForm frmAuthentication = new frmAuthForm();

        /// <summary>
        /// Backing list for the backup-set combo, with an All entry of SetID 0 first; the same list
        /// instance is handed to Manager.lstSetNames.
        /// </summary>
        private List<Set_Names> lstSetNames = new List<Set_Names>();
        private List<Folders> lstFolders = new List<Folders>();
        private List<int> lstCatIDs_In_Grid = new List<int>();
        private List<RestoreList> cRestoreList = new List<RestoreList>();

        /// <summary>
        /// Fixed culture used to format dates placed inside SQL text, so the month/day order in the
        /// literals does not follow the machine's regional settings.
        /// </summary>
        System.Globalization.CultureInfo cEnglishCulture = new System.Globalization.CultureInfo("en-US");

        private string sMsg2 = "";
        private long lngFileIndexCatID = 0;

        //SQLDB
        private int intDBType = 0;
        private string sDBDatabase = null;
        private string sDBServer = null;
        private string sDBUser = null;
        private string sDBPass = null;

        //CULTURE
        private string gCulture = null;
        private string langfile = null;
        private string _sTemp = null;

        private bool bLocalRestore = false;
        private string _sRoot = null;

        //stop watch to calculate elapased time
        private Stopwatch swElapsed = new Stopwatch();

        public delegate void IdleDelegate();
        #endregion Declarations

        #region Constructor
        public RestoreAll()
        {
            InitializeComponent();
        }
        #endregion Constructor

        #region Regestry Info

        #region GetRegistryValue

        /// <summary>
        /// Unicode entry point of the Win32 INI reader: it copies the value of lpKeyName in section
        /// lpAppName into lpReturnString, cut to nSize characters, or lpDefault when the key is
        /// absent.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileStringW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnString, int nSize, string lpFilename);

        /// <summary>
        /// Unicode entry point of the Win32 INI writer; it creates the section and key as needed
        /// and returns nonzero on success.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "WritePrivateProfileStringW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFilename);
        #endregion GetRegistryValue

        #region GetRegKeyValue

        /// <summary>
        /// Reads a value under HKLM\SOFTWARE\&lt;Path&gt; and, if that yields nothing, under
        /// HKLM\SOFTWARE\Wow6432Node\&lt;Path&gt;. Only the second lookup uses sDefault, so a
        /// default never hides a value stored in the first view. Example: Path "A\Settings" reads
        /// SOFTWARE\A\Settings, then SOFTWARE\Wow6432Node\A\Settings, and returns sDefault if both
        /// are empty.
        /// </summary>
        public string GetRegKeyValue(string Path, string Key, string sDefault = "")
        {
            // Declaring RegKey  
            string regKey = "";
            try
            {
                // The empty default here is what lets an absent value fall through to the
                // Wow6432Node lookup.
                regKey = ReadRegistry(Registry.LocalMachine, "SOFTWARE\\" + Path, Key, "");
                if (regKey == "" || regKey == null)
                    regKey = ReadRegistry(Registry.LocalMachine, "SOFTWARE\\Wow6432Node\\" + Path, Key, sDefault);
            }
            catch (Exception )
            {
                regKey = "";
            }
            return regKey;
        }

        /// <summary>
        /// Returns the value as a string, or sDefault when the key is missing, the value is missing
        /// or empty, or reading fails. OpenSubKey returns null for a missing key; the exception
        /// that GetValue then raises is caught and turned into the default rather than propagated.
        /// </summary>
        public static string ReadRegistry(RegistryKey node, string nodepath, string keyname, string sDefault)
        {
            string RegKey = "";
            try
            {
                RegistryKey regNode = node.OpenSubKey(nodepath);
                RegKey = Convert.ToString(regNode.GetValue(keyname));
            }
            catch
            {
                RegKey = "";
            }
            if (string.IsNullOrEmpty(RegKey))
                RegKey = sDefault;
            return RegKey;
        }
        #endregion GetRegKeyValue

        #region WriteRegistry
        /// <summary>
        /// Opens the key for writing and sets a string value. It does not create the key: a missing
        /// key makes OpenSubKey return null and SetValue throw, and missing rights throw as well,
        /// both left to the caller.
        /// </summary>
        public void WriteRegistry(RegistryKey node, string nodepath, string keyname, string nodevalue)
        {
            RegistryKey regNode = node.OpenSubKey(nodepath, true);
            regNode.SetValue(keyname, nodevalue);
        }
        #endregion WriteRegistry

        #region SetRegKeyValue
        /// <summary>
        /// Writes to HKLM\SOFTWARE\&lt;Path&gt; and, on any exception, retries under the
        /// Wow6432Node view. An exception from the retry is not caught here and reaches the caller.
        /// </summary>
        public void SetRegKeyValue(string Path, string Key, string nodevalue)
        {
            try
            {
                WriteRegistry(Registry.LocalMachine, "SOFTWARE\\" + Path, Key, nodevalue);
            }
            catch (Exception )
            {
                WriteRegistry(Registry.LocalMachine, "SOFTWARE\\Wow6432Node\\" + Path, Key, nodevalue);
            }
        }
        #endregion SetRegKeyValue

        #endregion Regestry Info

        #region AppendBs

        /// <summary>
        /// Ensures a trailing backslash so a file or folder name can be appended. Example:
        /// "C:\Temp" becomes "C:\Temp\", while "C:\Temp\" is returned unchanged. A null argument
        /// throws.
        /// </summary>
        public static string AppendBS(string s)
        {
            if (!s.EndsWith("\\"))
            {
                s += "\\";
            }
            return s;
        }
        #endregion

        #region StartProcess

        /// <summary>
        /// Runs the given executable without the shell and blocks the calling thread until it
        /// exits, after first calling FindAndKillProcess with cmd.exe.
        /// </summary>
        protected void StartProcess(string FilePath)
        {
            FindAndKillProcess("cmd.exe");

            Process p = new Process();
            p.StartInfo.FileName = FilePath;
            p.StartInfo.UseShellExecute = false;
            p.Start();
            p.WaitForExit();
        }


        /// <summary>
        /// Walks a snapshot of all running processes and kills only the first whose ProcessName
        /// begins with name, returning true; false means nothing matched. Kill can throw, for
        /// example when access is denied, and that exception is not caught here.
        /// </summary>
        public bool FindAndKillProcess(string name)
        {
            //here we're going to get a list of all running processes on  
            //the computer  
            foreach (Process clsProcess in Process.GetProcesses())
            {
                if (clsProcess.ProcessName.StartsWith(name))
                {
                    clsProcess.Kill();
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region GetCustomINIValues

        /// <summary>
        /// Reads one key from an INI file through the IniFile helper, with no default value passed.
        /// </summary>
        protected string ReadCustomINIValues(string path, string section , string Key)
        {

            IniFile iniFile = new IniFile(path);
            string result = iniFile.IniReadValue(section, Key);
            return result;
        }
        #endregion

        #region COMPACT_DATABASE
        /// <summary>
        /// Compacts an Access database through the JRO COM engine. CompactDatabase writes a
        /// compacted copy to C:\tempdb.mdb; the original is then deleted and the copy moved into
        /// its place. A failure before the delete, including a failed compact, leaves the original
        /// untouched. Sizes before and after are logged, and any exception is logged rather than
        /// rethrown.
        /// </summary>
        public void Compact_DB(string connectionString, string mdwfilename)
        {

            try
            {
                Delimon.Win32.IO.FileInfo fi = new Delimon.Win32.IO.FileInfo(mdwfilename);
                Manager.WriteLog("Compacting Access DB... (Actual Size - " + fi.Length.ToString() + " Bytes).");

                object[] oParams;
                // Late binding through reflection: the JetEngine object is created from its
                // registered ProgID and its method invoked by name, so no interop reference is
                // needed.
                object objJRO = Activator.CreateInstance(Type.GetTypeFromProgID("JRO.JetEngine"));

                // The first parameter is the caller's source connection string, the second names
                // the fixed temporary target that is later moved over mdwfilename.
                oParams = new object[] { connectionString, "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=C:\\tempdb.mdb;Jet OLEDB:Engine Type=5" };

                //Compact And Repair Database  
                objJRO.GetType().InvokeMember("CompactDatabase", BindingFlags.InvokeMethod, null, objJRO, oParams);

                // The original is deleted only after CompactDatabase returned; if the move then
                // fails, only the compacted copy at C:\tempdb.mdb remains.
                System.IO.File.Delete(mdwfilename);
                System.IO.File.Move("C:\\tempdb.mdb", mdwfilename);



                // Releasing the COM object frees the engine reference now instead of at garbage
                // collection.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(objJRO);
                objJRO = null;

                Manager.WriteLog("Compacting DB completed.");
                Delimon.Win32.IO.FileInfo fi1 = new Delimon.Win32.IO.FileInfo(mdwfilename);
                Manager.WriteLog("Compacting Access DB... (Size after Compact - " + fi1.Length.ToString() + " Bytes).");

            }
            catch (Exception ex)
            {
                Manager.WriteLog("Error(CompactAccessDB) - " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message).ToString());            
            }
        }

        #endregion

        #region SETLOCATION
        /// <summary>
        /// Moves five labels to per-language positions so translated captions of different lengths
        /// line up with their controls. English US and any unlisted culture keep the designer
        /// positions; every arm keeps the same Y values and changes only X.
        /// </summary>
        private void SetLocation(string sCulture)
        {
            try
            {
                switch (sCulture)
                {
                    case "English US":
                        break;

                    case "French (Canadian)":
                        {
                            lblbackupset.Location = new System.Drawing.Point(56, 52);
                            lblDate.Location = new System.Drawing.Point(70, 88);
                            lblDtFrom.Location = new System.Drawing.Point(108, 122);
                            lblDtTo.Location = new System.Drawing.Point(121, 156);
                            lblrestoreloc.Location = new System.Drawing.Point(10, 5);
                        }
                        break;

                    case "German":
                        {
                            lblbackupset.Location = new System.Drawing.Point(77, 52);
                            lblDate.Location = new System.Drawing.Point(83, 88);
                            lblDtFrom.Location = new System.Drawing.Point(82, 122);
                            lblDtTo.Location = new System.Drawing.Point(101, 156);
                            lblrestoreloc.Location = new System.Drawing.Point(3, 5);
                        }
                        break;

                    case "Hungarian":
                        {
                            lblbackupset.Location = new System.Drawing.Point(61, 52);
                            lblDate.Location = new System.Drawing.Point(77, 88);
                            lblDtFrom.Location = new System.Drawing.Point(98, 122);
                            lblDtTo.Location = new System.Drawing.Point(119, 156);
                            lblrestoreloc.Location = new System.Drawing.Point(50, 5);

                        }
                        break;

                    case "Italian":
                        {
                            lblbackupset.Location = new System.Drawing.Point(84, 52);
                            lblDate.Location = new System.Drawing.Point(69, 88);
                            lblDtFrom.Location = new System.Drawing.Point(115, 122);
                            lblDtTo.Location = new System.Drawing.Point(122, 156);
                            lblrestoreloc.Location = new System.Drawing.Point(44, 5);

                        }
                        break;

                    case "Portuguese":
                        {
                            lblbackupset.Location = new System.Drawing.Point(49, 52);
                            lblDate.Location = new System.Drawing.Point(61, 88);
                            lblDtFrom.Location = new System.Drawing.Point(114, 122);
                            lblDtTo.Location = new System.Drawing.Point(104, 156);
                            lblrestoreloc.Location = new System.Drawing.Point(7, 5);

                        }
                        break;

                    case "Spanish (Spanish)":
                        {
                            lblbackupset.Location = new System.Drawing.Point(40, 52);
                            lblDate.Location = new System.Drawing.Point(53, 88);
                            lblDtFrom.Location = new System.Drawing.Point(108, 122);
                            lblDtTo.Location = new System.Drawing.Point(116, 156);
                            lblrestoreloc.Location = new System.Drawing.Point(11, 5);
                        }
                        break;

                    case "Swedish":
                        {
                            lblbackupset.Location = new System.Drawing.Point(97, 52);
                            lblDate.Location = new System.Drawing.Point(78, 88);
                            lblDtFrom.Location = new System.Drawing.Point(94, 122);
                            lblDtTo.Location = new System.Drawing.Point(102, 156);
                            lblrestoreloc.Location = new System.Drawing.Point(73, 5);
                        }
                        break;

                }
            }
            catch (Exception )
            {
                return;
            }
        }
        #endregion SETLOCATION

        #region GETCULTURETEXT

        /// <summary>
        /// culture ini text retrival
        /// </summary>
        /// <param name="sCulturelocation"></param>
        /// <param name="sSection"></param>
        /// <param name="sKey"></param>
        /// <param name="sdefaultValue"></param>
        /// <returns>text of ini section</returns>
        private string getcultureText(string sCulturelocation, string sSection, string sKey, string sdefaultValue)
        {
            // Looks up a translated string in the culture INI. When the IniFile helper reports no
            // path, sdefaultValue is returned; if creating or reading the file throws, the
            // exception is logged and the empty string is returned, not the default.
            IniFile iniFile = null;
            string result=string.Empty;
            try
            {             
                iniFile = new IniFile(sCulturelocation);
                if (iniFile.path != null)
                    result = iniFile.IniReadValue(sSection, sKey, sdefaultValue);
                else
                    result = sdefaultValue;
            }
            catch (Exception e1)
            {              
                iniFile = null;
                Manager.WriteLog("Exception[getcultureText()] : " + e1.Message, 0);
            }
            iniFile = null;
            return result;
        }
        #endregion GETCULTURETEXT

        #region LOADCULTUREDETAILS
        /// <summary>
        /// Sets the captions of the form's labels and buttons from the GarleVik section of the
        /// culture file, keys prefixed RA_, each with an English fallback. It needs langfile, which
        /// RestoreAll_Load sets just before calling it.
        /// </summary>
        private void Loadculture()
        {
            string sValue = string.Empty;
            try
            {

                lblBcakupLoc.Text = getcultureText(langfile, "GarleVik", "RA_lblBcakupLoc", "Backup Location");
                lblHeader.Text = getcultureText(langfile, "GarleVik", "RA_lblHeader", "Restore All");
                lblbackupset.Text = getcultureText(langfile, "GarleVik", "RA_lblbackupset", "Backup Set");
                lblDate.Text = getcultureText(langfile, "GarleVik", "RA_lblDate", "Date Search");
                lblDtFrom.Text = getcultureText(langfile, "GarleVik", "RA_lblDtFrom", "Date From");
                lblDtTo.Text = getcultureText(langfile, "GarleVik", "RA_lblDtTo", "Date To");
                lblrestoreloc.Text = getcultureText(langfile, "GarleVik", "RA_lblrestoreloc", "Restore Location");
                btnNext.Text = getcultureText(langfile, "GarleVik", "RA_btnNext", "Ok");
                btnCancel.Text = getcultureText(langfile, "GarleVik", "RA_btnCancel", "Cancel");
                btnChangeLocation.Text = getcultureText(langfile, "GarleVik", "RA_btnChangeLocation", "Change Location");
                lblHaveADiskLoc.Text = getcultureText(langfile, "GarleVik", "RA_lblHaveADiskLoc", "Have-A-Disk Location");
                lblWarning.Text = getcultureText(langfile, "GarleVik", "RA_lblWarning", "* Plugins will not be restored.");

            }
            catch (Exception e1)
            {               
                Manager.WriteLog("Exception[Loadculture()] : " + e1.Message, 0);
            }
        }
        #endregion LOADCULTUREDETAILS

        #region RESTORE ALL FORM HANDLERS
        /// <summary>
        /// Form Load runs the whole setup in a fixed order: configuration from the config INI if
        /// Filters.INI_ConfigDB names an existing file, otherwise from the registry; then culture,
        /// log file, combos, schema, preferences and the lock check; last the resume prompt if
        /// BindBackupSets found a set with nonzero RStatus. An exception in the main block is
        /// logged and leaves the form with whatever was set up so far.
        /// </summary>
        private void RestoreAll_Load(object sender, EventArgs e)
        {
            try
            {
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp() - " + ex.Message.ToString(), 0);
            }

            #region "Load and Bind values in to local variables"
            try
            {
                
                //SET FILTER DEFAULT
                dtpTo.Visible = false;
                lblDtTo.Visible = false;
                lblHaveADiskLoc.Visible = false;
                //END SET FILTER DEFAULT

                Filters.ResumeRestore_INI = "ResumeRestore.ini";
                // These are bare file names at first; the branch below turns the resume INI name
                // into a full path.
                Filters.ResumeRestore_Section_Name = "Resume";
                Manager.BkupSetUp_INI_Path = "BackupSetUp.ini";
                try
                {
                    // Disk and web restore types keep the resume file at the root of the drive the
                    // program runs from, using the first three characters of the startup path: a
                    // startup path of D:\Rest\Bin gives D:\ResumeRestore.ini. Other types keep it
                    // next to the executable.
                    if (Filters.RTYPE_DISK || Filters.RTYPE_WEB)
                        Filters.ResumeRestore_INI = System.Windows.Forms.Application.StartupPath.Substring(0,3) + Filters.ResumeRestore_INI;
                    else
                        Filters.ResumeRestore_INI = Path.Combine(System.Windows.Forms.Application.StartupPath, Filters.ResumeRestore_INI);
                }
                catch
                {

                }
                // With no log file assigned yet, a temporary one on the Windows drive catches the
                // messages below: windir C:\Windows gives C: and the log C:\Temp\RestoreTemp.log,
                // deleted first so each run starts a fresh file.
                if (string.IsNullOrEmpty(Manager.LogFile))
                {
                    string sDrive = Environment.GetEnvironmentVariable("windir").Substring(0, 2);
                    Manager.LogFile = Manager.AppendBS(sDrive + "\\Temp") + "RestoreTemp.log";
                    if (File.Exists(Manager.LogFile))
                        File.Delete(Manager.LogFile);
                    Manager.WriteLog("---------------------------------------------------", 0);
                    Manager.WriteLog("WELCOME", 0);
                    Manager.WriteLog("---------------------------------------------------", 0);
                    Manager.WriteLog("RTYPE_SERVER: " + Filters.RTYPE_SERVER.ToString(), 0);
                    Manager.WriteLog("RTYPE_DISK: " + Filters.RTYPE_DISK.ToString(), 0);
                    Manager.WriteLog("RTYPE_WEB: " + Filters.RTYPE_WEB.ToString(), 0);
                    Manager.WriteLog("RTYPE_CLIENT_RALL: " + Filters.RTYPE_CLIENT_RALL.ToString(), 0);
                    Manager.WriteLog("RTYPE_SERVER_RALL: " + Filters.RTYPE_SERVER_RALL.ToString(), 0);
                    Manager.WriteLog("INI_ConfigDB: " + Filters.INI_ConfigDB, 0);
                }

                
                // get_ConfigDB_INI_Info fills DBConn, RKey and the restore-type flags from the
                // INI; without the file, Load_Registry does the same from the registry.
                if (!string.IsNullOrEmpty(Filters.INI_ConfigDB))
                {
                    if (File.Exists(Filters.INI_ConfigDB))
                    {
                        Filters.INI_ConfigDB_Section = "Login";
                        get_ConfigDB_INI_Info();
                        // Disk and web types write their logs in the folder holding the config
                        // INI.
                        if (Filters.RTYPE_DISK || Filters.RTYPE_WEB)
                            RKey.LOGFolder = Path.GetDirectoryName(Filters.INI_ConfigDB);
                    }
                    else
                    {
                        Manager.WriteLog("File not exists: " + Filters.INI_ConfigDB, 0);
                        Load_Registry();
                    }
                }
                else
                {
                    Manager.WriteLog("ConfigDB path is empty: " + Filters.INI_ConfigDB, 0);
                    Load_Registry(); 
                }


                // Culture file path is <startup>\Culture\<culture name>.ini, for example
                // <startup>\Culture\German.ini. It must be set before Loadculture and the combo
                // binders, which read it.
                langfile = AppendBS(Application.StartupPath) + AppendBS("Culture") + RKey.strCulture + ".ini";
                if (RKey.strCulture != "English US")
                    bLoadCustom = true;
                Loadculture();

                // Timestamp suffix of month, day, year, hour (0-23), minute and second, each
                // zero-padded; Year.ToString("00") still prints all four digits, so names sort by
                // month before year.
                string fileVersion = DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00") + DateTime.Now.Year.ToString("00") + DateTime.Now.Hour.ToString("00") + DateTime.Now.Minute.ToString("00") + DateTime.Now.Second.ToString("00") + ".log";

                // If the config INI gave no LogFile and no temporary log was set, the log goes to
                // the log folder with the timestamp suffix.
                if (string.IsNullOrEmpty(Manager.LogFile))
                {
                    Manager.LogFile = Path.Combine(RKey.LOGFolder, "RestoreLog.log_" + fileVersion);
                }

                // Client restore types (none of disk, server, web or server restore-all) always
                // get a new timestamped log in RKey.LOGFolder, replacing even a name set by the
                // temporary log or the config INI.
                if (!(Filters.RTYPE_DISK || Filters.RTYPE_SERVER || Filters.RTYPE_WEB || Filters.RTYPE_SERVER_RALL))
                    Manager.LogFile = Path.Combine(RKey.LOGFolder, "RestoreLog.log_" + fileVersion);

                if(!string.IsNullOrEmpty(Manager.LogFile))
                {
                    Manager.WriteLog("---------------------------------------------------", 0);
                    Manager.WriteLog("WELCOME", 0);
                    Manager.WriteLog("---------------------------------------------------", 0);
                    Manager.WriteLog("RTYPE_SERVER: " + Filters.RTYPE_SERVER.ToString(), 0);
                    Manager.WriteLog("RTYPE_DISK: " + Filters.RTYPE_DISK.ToString(), 0);
                    Manager.WriteLog("RTYPE_WEB: " + Filters.RTYPE_WEB.ToString(), 0);
                    Manager.WriteLog("RTYPE_CLIENT_RALL: " + Filters.RTYPE_CLIENT_RALL.ToString(), 0);
                    Manager.WriteLog("RTYPE_SERVER_RALL: " + Filters.RTYPE_SERVER_RALL.ToString(), 0);
                    Manager.WriteLog("INI_ConfigDB: " + Filters.INI_ConfigDB, 0);
                }

                Manager.WriteLog("---------------------------------------------------");
                Manager.WriteLog("WELCOME (Restore ALL)");
                Manager.WriteLog("---------------------------------------------------");

                if (!Manager.RUN_Via_SourceCode)
                    Manager.WriteLog("THREAD ENABLED".PadRight(25) + " : FALSE");

                if (Filters.RTYPE_DISK || Filters.RTYPE_SERVER || Filters.RTYPE_WEB || Filters.RTYPE_SERVER_RALL)
                    Manager.WriteLog("SERVER_TEMP_PATH".PadRight(25) + " : " + Filters.SERVER_TEMP_PATH, 0);

                // Registers the zip DLL with regsvr32 on every load, before any restore work
                // starts.
                RegisterXceed();

                // DropDownList style stops typed text, so SelectedIndex always names one of the
                // fixed entries that the index-based logic in this form relies on.
                cmbBackupset.DropDownStyle = ComboBoxStyle.DropDownList;
                cmbBkupLocation.DropDownStyle = ComboBoxStyle.DropDownList;
                cmbDate.DropDownStyle = ComboBoxStyle.DropDownList;

                // ControlStyle applies colours and fonts first; EnableControls(false) then
                // re-creates the listed controls' fonts in Regular style.
                ControlStyle();
                EnableControls(false);

                // Reads BackupSetUp.ini; it relies on DBConn.DB_Type being set above, because the
                // temp-DB and multicore options are honoured only for SQL Server.
                get_BackupSetUpINI_Info();

                // The connection string must exist before BindBackupSets, the first caller of
                // get_Data, and get_Preferences_Info must run before the lock check because Switch
                // reads Preferences.HowHeardLocks.
                Initiate_Connection();
                BindBackupSets();
                BindDate();
                BindBackupLocation();
                get_Preferences_Info();

                #region Auth Check
                try
                {
                    // Only the client restore-all type is gated: an optional authentication
                    // dialog, then a lock flag from the preferences row.
                    if (Filters.RTYPE_CLIENT_RALL)
                    {

                        if (RKey.EnableAuth) frmAuthentication.ShowDialog();

                        // Switch(6) is true when character 6 of the preference lock string is 1 or
                        // 2; the module is then refused and the process ended.
                        if (Switch(6))
                        {
                            MessageBox.Show("Please contact admin to unlock restore module", RKey.PRODUCT_NAME, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                            try
                            {
                                if (rExch2010 != null)
                                {
                                    rExch2010.Close_RunSpace();
                                }
                            }
                            catch (Exception )
                            { }


                            // Environment.Exit ends the process; the later calls only matter if it
                            // throws, and each has its own try so one failure does not stop the
                            // next.
                            try { System.Environment.Exit(1); } catch { }
                            try { System.Windows.Forms.Application.ExitThread(); } catch { }
                            try { System.Windows.Forms.Application.Exit(); } catch { }
                            try { this.Close(); } catch { }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure during the lock check also ends the program instead of letting
                    // the restore go on.
                    Manager.WriteLog("Excp(Load-Auth) - " + ex.Message.ToString(), 0);
                    try { System.Environment.Exit(1); } catch { }
                    try { System.Windows.Forms.Application.ExitThread(); } catch { }
                    try { System.Windows.Forms.Application.Exit(); } catch { }
                    try { this.Close(); } catch { }
                }
                #endregion

                // Selecting index 2 (Have a Disk) raises the location combo's SelectedIndexChanged
                // event, which shows the stored folder and lays out the form again.
                if (!string.IsNullOrEmpty(RKey.HaveDisk_Folder))
                    cmbBkupLocation.SelectedIndex = 2;
                else
                {
                    lblHaveADiskLoc.Visible = false;
                    lblHaveadisklocation.Visible = false;
                }

                AddStatus("");
                Manager.Status = "LOAD";
                Manager.SubStatus = "LOAD-Start";

                #region Restore.strRedirect String filled preparation

                // Sets the restore-location label and button caption from strRedirect: empty shows
                // Original Location and offers Change Location; a path shows the path and offers a
                // return to Original Location.
                if (String.IsNullOrEmpty(strRedirect))
                {
                    if (bLoadCustom)
                        lblRestoreLocation.Text = getcultureText(langfile, "GarleVik", "RA_btnChangeLOC", "Original Location");
                    else
                        lblRestoreLocation.Text = "Original Location";


                    if (bLoadCustom)
                        btnChangeLocation.Text = getcultureText(langfile, "GarleVik", "RA_btnChangeLocation", "Change Location");
                    else
                        btnChangeLocation.Text = "Change Location";
                }
                else
                {
                    // Paths over 35 characters show their first 32 plus an ellipsis, so the label
                    // is 35 characters long; the full path goes to the assignment label and the
                    // tooltip. A 50-character path shows 32 characters and "...".
                    if (strRedirect.Length > 35)
                    {
                        lblRestoreLocation.Text = strRedirect.Substring(0, 32) + "...";
                        lblAssignRedirectLocation.Text = strRedirect;
                    }
                    else
                    {
                        lblRestoreLocation.Text = strRedirect;
                        lblAssignRedirectLocation.Text = strRedirect;
                    }


                    if (bLoadCustom)
                        btnChangeLocation.Text = getcultureText(langfile, "GarleVik", "RA_btnChangeLOC", "Original Location");
                    else
                        btnChangeLocation.Text = "Original Location";
                }
                #endregion

                // The tooltip carries the full redirect path, or nothing when restoring to the
                // original location.
                tooltipLocation.SetToolTip(lblRestoreLocation, strRedirect);

                // Filters.Resume_Restore is set by BindBackupSets when any set has an RStatus
                // above 0.
                if (Filters.Resume_Restore) show_Resume_Prompt();
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(RestoreAll_Load) - " + ex.Message.ToString(),0);    
            }
            #endregion
        }
        /// <summary>
        /// Turns the dialog's choices into restore settings and starts RestoreProgress. Google
        /// Drive credential files are prepared first and the old resume INI removed, then
        /// set_Filter_Variables decides whether the restore is to the original location. Only when
        /// the prompt below leaves bRedirect true are the Manager values stored, the Access views
        /// rebuilt, the new resume INI written and the form hidden.
        /// </summary>
        private void btnNext_Click(object sender, System.EventArgs e)
        {
            bool bFoldervalidation = false;
            string sMsg = "";
            string sCaption = "";
            bool bRedirect=true;
            // Runs first so missing Google Drive credentials are asked for up front; it can show
            // message boxes and run a test connection.
            WriteGdriveInfo();

            // Any resume file from an earlier run is removed before set_Resume_Info saves the new
            // selection.
            delete_ResumeRestoreINI();

            // After this call Filters.Original_Location is true exactly when no restore folder has
            // been chosen.
            set_Filter_Variables();

            if (Filters.Original_Location)
            {
                sMsg = "Warning, your program is set to restore files to their original location.\nDo you wish to redirect the restore to another location?";
                sCaption = "Redirect Restore";

                DialogResult dResult;
                // Disk, server, web and server restore-all types get an OK-only prompt and must
                // pick a folder. Client types get Yes (pick a folder), No (original location) or
                // Cancel (abort).
                if (Filters.RTYPE_DISK || Filters.RTYPE_SERVER || Filters.RTYPE_WEB || Filters.RTYPE_SERVER_RALL)
                {
                    sMsg = "Choose the restore location..";
                    sCaption = "Redirect Restore";
                    dResult = MessageBox.Show(sMsg, sCaption, MessageBoxButtons.OK, MessageBoxIcon.Question);
                }
                else
                    dResult = MessageBox.Show(sMsg, sCaption, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);

                // If the folder dialog is cancelled after Yes, Original_Location stays true and
                // the restore still goes ahead to the original location.
                if (DialogResult.Yes == dResult)
                {
                    if (DialogResult.OK == fldrRestore.ShowDialog())
                    {
                        Filters.Restore_Location = fldrRestore.SelectedPath;
                        Filters.Original_Location = false;
                    }
                }
                else if (DialogResult.OK == dResult)
                {
                    // OK comes only from the server-side prompt; cancelling the folder dialog
                    // there ends the whole click.
                    if (Filters.RTYPE_DISK || Filters.RTYPE_SERVER || Filters.RTYPE_WEB || Filters.RTYPE_SERVER_RALL)
                    {
                        if (DialogResult.OK == fldrRestore.ShowDialog())
                        {
                            Filters.Restore_Location = fldrRestore.SelectedPath;
                            Filters.Original_Location = false;
                        }
                        else
                        {
                            bRedirect = false;
                            return;
                        }
                    }
                }
                else if (DialogResult.No == dResult)
                {
                    // For server-side types this answer ends the click; client types keep the
                    // original location, with Restore_Location left empty.
                    if (Filters.RTYPE_DISK || Filters.RTYPE_SERVER || Filters.RTYPE_WEB || Filters.RTYPE_SERVER_RALL)
                    {
                        bRedirect = false;
                        return;
                    }
                    Manager.WriteLog("Restoring files to original location", 0);
                    //do nothing to restore location and will be restored to original location
                }
                else if (DialogResult.Cancel == dResult)
                {
                    // Cancel leaves the form open with nothing stored.
                    Manager.WriteLog("Cancel called..");
                    bRedirect = false;
                    return;
                }
            }


            if (bRedirect)
            {
                // Index 0 is the All entry; selected_SetNameText keeps its previous value in that
                // case.
                if (cmbBackupset.SelectedIndex != 0)
                    Manager.selected_SetNameText = cmbBackupset.SelectedItem.ToString();

                // Date index passed on: 0 All, 1 On Date, 2 Before Date, 3 After Date, 4 Between
                // Dates, the order BindDate adds them. The To date is stored only for Between
                // Dates.
                Manager.Date_Index_RA = 0;
                if (cmbDate.SelectedIndex != 0)
                {
                    Manager.Date_Index_RA = Convert.ToInt16(cmbDate.SelectedIndex);
                    Manager.dtpFrom = dtpFrom.Value;

                    if (cmbDate.SelectedIndex == 4)
                        Manager.dtpTo = dtpTo.Value;
                }

                // The assignment label holds the full path, not the shortened display; any
                // "Restore to: " prefix is removed. With no folder chosen it stores the literal
                // Original Location.
                string sRedirectLoc = lblAssignRedirectLocation.Text.Trim();
                Manager.RedirectLoc_RestoreAll = sRedirectLoc.Replace("Restore to: ","").Trim();
                Manager.sRedirectdisplay_Text = lblRestoreLocation.Text.Trim();

                // Index 0 (All) leaves BkupLoc_RestoreAll at its previous value; other indexes
                // store the combo's display text, which may be a translation.
                if (cmbBkupLocation.SelectedIndex != 0)
                {
                    Manager.BkupLoc_RestoreAll = cmbBkupLocation.Text;
                }

                // Indexes 1 to 3 are Cloud, Have a Disk and Local in BindBackupLocation's order;
                // these skip server authentication, while All (0) and Server (4) do not.
                if (cmbBkupLocation.SelectedIndex > 0 && cmbBkupLocation.SelectedIndex < 4)
                    Manager.SKIP_SERVER_AUTH = true;
                else
                    Manager.SKIP_SERVER_AUTH = false;

                // FULLCATALOG and FCLatest are Access views, rebuilt here so FCLatest carries the
                // current date and set filter.
                if(DBConn.DB_Type == (int)DB_TYPE.Access)
                        Add_Dynamic_Views();

                Filters.Restore_All = true;

                // The resume INI is written before the form hides, so an interrupted restore can
                // be offered again on the next load.
                set_Resume_Info();
                // checkFilters also sets Manager.SetNameID and the separate Filters_* parts as
                // side effects.
                Filters.RestoreAll_Filters = checkFilters();

                // The form is hidden, not closed, so this instance stays alive while
                // RestoreProgress runs.
                this.Hide();
                RestoreProgress frmRestore = new RestoreProgress();
                frmRestore.Show();
            }
        }
        
        /// <summary>
        /// Closes the rExch2010 session if one exists, ignoring any error, then closes the form.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            try
            {
                if (rExch2010 != null)
                {
                    rExch2010.Close_RunSpace();
                }
            }
            catch (Exception )
            { }
            this.Close();

        }
        private void btnChangeLocation_Click(object sender, EventArgs e)
        {
            UpdateRestoreLocation();
        }
        #endregion RESTORE ALL FORM HANDLERS

        #region LINK LABEL CONTROL HANDLERS
        private void lnklabelClose_Click(object sender, System.EventArgs e)
        {
        }
        private void lnklabelMinimize_Click(object sender, System.EventArgs e)
        {
            WindowState = FormWindowState.Minimized;
        }
        #endregion LINK LABEL CONTROL HANDLERS

        #region COMBO CONTROLS HANDLER

        /// <summary>
        /// Lays the form out again for the newly chosen date filter; errors are ignored.
        /// </summary>
        private void cmbDate_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                Dynamiccontrollocation();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Index 2 is Have a Disk: it uses RKey.HaveDisk_Folder when known, otherwise asks for a
        /// folder, and saves the choice in the registry for client types. Any other index hides the
        /// Have-a-Disk labels and, after the load-time selection, also clears HaveDiskFolder in the
        /// registry. The handler ends by laying out the form again; exceptions are swallowed.
        /// </summary>
        private void cmbBkupLocation_SelectedIndexChanged(object sender, EventArgs e)
        {


            string tempPath = string.Empty;
            try
            {
                if (cmbBkupLocation.SelectedIndex == 2)
                {
                    if (!string.IsNullOrEmpty(RKey.HaveDisk_Folder))
                    {
                        Manager.strHaveDiskPath = RKey.HaveDisk_Folder;
                        Manager.HaveADiskLoc_RestoreAll = RKey.HaveDisk_Folder;
                        Filters.HaveDisk_Location = RKey.HaveDisk_Folder;
                        Filters.Backup_Location = (int)BACKUP_LOCATION.HAVE_A_DISK;

                        tempPath = Manager.strHaveDiskPath;

                        lblHaveADiskLoc.Visible = true;
                        lblHaveadisklocation.Visible = true;

                        // Paths over 40 characters show their first 32 plus an ellipsis while the
                        // tooltip keeps the full path; a 45-character path shows 35 characters, a
                        // 40-character one appears in full.
                        lblHaveadisklocation.Text = tempPath.Length > 40 ? tempPath.Substring(0, 32)+"..." : Manager.strHaveDiskPath;
                        tooltipLocation.SetToolTip(lblHaveadisklocation, Manager.strHaveDiskPath);
                        // Only client restore types persist the folder in the registry.
                        if (Filters.RTYPE_CLIENT || Filters.RTYPE_CLIENT_RALL) SetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "HaveDiskFolder", RKey.HaveDisk_Folder);
                    }
                    else
                    {
                        if (DialogResult.OK == fldrRestore.ShowDialog())
                        {
                            Manager.strHaveDiskPath = fldrRestore.SelectedPath;
                            Manager.HaveADiskLoc_RestoreAll = fldrRestore.SelectedPath;
                            Filters.HaveDisk_Location = fldrRestore.SelectedPath;

                            tempPath = fldrRestore.SelectedPath;

                            lblHaveADiskLoc.Visible = true;
                            lblHaveadisklocation.Visible = true;

                            lblHaveadisklocation.Text = tempPath.Length > 40 ? tempPath.Substring(0, 32) + "..." : Manager.strHaveDiskPath;
                            tooltipLocation.SetToolTip(lblHaveadisklocation, Manager.strHaveDiskPath);
                            if (Filters.RTYPE_CLIENT || Filters.RTYPE_CLIENT_RALL) SetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "HaveDiskFolder", fldrRestore.SelectedPath);

                        }
                        else
                        {
                            // Cancelling the folder dialog falls back to All; setting
                            // SelectedIndex re-enters this handler with index 0, which takes the
                            // branch below.
                            Manager.strHaveDiskPath = "";
                            lblHaveADiskLoc.Visible = false;
                            lblHaveadisklocation.Visible = false;
                            lblHaveadisklocation.Text = "";
                            Filters.HaveDisk_Location = "";
                            cmbBkupLocation.SelectedIndex = 0;
                        }
                    }
                        
                }
                else
                {
                    // The first call with another index, normally BindBackupLocation's
                    // SelectedIndex = 0 during load, only clears the labels, so a stored
                    // HaveDiskFolder survives for the load code to preselect.
                    if (!bCmbLoadFirstTime)
                    {
                        bCmbLoadFirstTime = true;
                        Manager.strHaveDiskPath = "";
                        lblHaveADiskLoc.Visible = false;
                        lblHaveadisklocation.Visible = false;
                        lblHaveadisklocation.Text = "";
                        Filters.HaveDisk_Location = "";
                    }
                    else
                    {
                        // Later selections clear the remembered Have-a-Disk folder both in memory
                        // and in the registry, for every restore type.
                        RKey.HaveDisk_Folder = "";
                        SetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "HaveDiskFolder","");

                        Manager.strHaveDiskPath = "";
                        lblHaveADiskLoc.Visible = false;
                        lblHaveadisklocation.Visible = false;
                        lblHaveadisklocation.Text = "";
                        Filters.HaveDisk_Location = "";
                    }

                }
                // Layout depends on both combos, so it is recomputed after every location change.
                Dynamiccontrollocation();

            }
            catch (Exception)
            {
            }
        }
        #endregion COMBO CONTROLS HANDLER

        #region Status
        public void AddStatus(string strStatus)
        {
            try
            {
            }
            catch (Exception)
            {
            }
        }
        #endregion Status

        #region DateBinding
        /// <summary>
        /// Fills the date combo in the order All, On Date, Before Date, After Date, Between Dates;
        /// other methods read SelectedIndex by this order, so translations must keep it. Index 0 is
        /// selected and the drop-down widened to the longest entry.
        /// </summary>
        private void BindDate()
        {
            try
            {
                cmbDate.Items.Clear();

                if (bLoadCustom)
                {
                    cmbDate.Items.Add(getcultureText(langfile, "GarleVik", "cmbAll", "All"));
                    cmbDate.Items.Add(getcultureText(langfile, "GarleVik", "cmbondate", "On Date"));
                    cmbDate.Items.Add(getcultureText(langfile, "GarleVik", "cmbbeforedate", "Before Date"));
                    cmbDate.Items.Add(getcultureText(langfile, "GarleVik", "cmbafterdate", "After Date"));
                    cmbDate.Items.Add(getcultureText(langfile, "GarleVik", "cmbbetweendates", "Between Dates"));
                }
                else
                {
                    cmbDate.Items.Add(("All"));
                    cmbDate.Items.Add(("On Date"));
                    cmbDate.Items.Add(("Before Date"));
                    cmbDate.Items.Add(("After Date"));
                    cmbDate.Items.Add(("Between Dates"));
                }

                cmbDate.SelectedIndex = 0;
                cmbDate.DropDownWidth = ComboBoxDropDownWidth(cmbDate);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(BindDate) - " + ex.Message.ToString(), 0);
            }
        }
        #endregion DateBinding

        #region StyleFormControls
        /// <summary>
        /// Applies the shared colours and fonts to the form and its controls. It runs again at the
        /// end of every relayout, so it also replaces fonts that EnableControls set. Exceptions are
        /// rethrown to the caller.
        /// </summary>
        private void ControlStyle()
        {

            try
            {
                this.BackColor = Colors.BACK_COLOR_WHITE;
                lbtnClose.BackColor = Colors.BACK_COLOR_RGB;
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

                cmbBackupset.ForeColor = Colors.FORE_COLOR_BLACK;
                cmbBackupset.Font = Colors.FONT_INPUT_CONTROLS;
                cmbBackupset.BackColor = Colors.BACK_COLOR_WHITE;

                cmbDate.ForeColor = Colors.FORE_COLOR_BLACK;
                cmbDate.Font = Colors.FONT_INPUT_CONTROLS;
                cmbDate.BackColor = Colors.BACK_COLOR_WHITE;

                dtpFrom.ForeColor = Colors.FORE_COLOR_BLACK;
                dtpFrom.Font = Colors.FONT_INPUT_CONTROLS;
                dtpFrom.BackColor = Colors.BACK_COLOR_WHITE;


                dtpTo.ForeColor = Colors.FORE_COLOR_BLACK;
                dtpTo.Font = Colors.FONT_INPUT_CONTROLS;
                dtpTo.BackColor = Colors.BACK_COLOR_WHITE;

                lbtnClose.BackColor = Colors.BACK_COLOR_RGB;
                lbtnClose.Font = Colors.FONT_CLOSE_BTN;
                lbtnClose.ForeColor = Colors.FORE_COLOR_WHITE;
                lbtnClose.LinkColor = Colors.FORE_COLOR_WHITE;
                lbtnClose.ActiveLinkColor = Colors.FORE_COLOR_WHITE;

                lbtnMinimize.BackColor = Colors.BACK_COLOR_RGB;
                lbtnMinimize.Font = Colors.FONT_CLOSE_BTN;
                lbtnMinimize.ForeColor = Colors.FORE_COLOR_WHITE;
                lbtnMinimize.LinkColor = Colors.FORE_COLOR_WHITE;
                lbtnMinimize.ActiveLinkColor = Colors.FORE_COLOR_WHITE;


                lblbackupset.ForeColor = Colors.FORE_COLOR_BLACK;
                lblbackupset.Font = Colors.FONT_LABEL;
                lblbackupset.BackColor = Colors.FORE_COLOR_WHITE;

                lblDate.ForeColor = Colors.FORE_COLOR_BLACK;
                lblDate.Font = Colors.FONT_LABEL;
                lblDate.BackColor = Colors.FORE_COLOR_WHITE;

                lblDtFrom.ForeColor = Colors.FORE_COLOR_BLACK;
                lblDtFrom.Font = Colors.FONT_LABEL;
                lblDtFrom.BackColor = Colors.FORE_COLOR_WHITE;

                lblDtTo.ForeColor = Colors.FORE_COLOR_BLACK;
                lblDtTo.Font = Colors.FONT_LABEL;
                lblDtTo.BackColor = Colors.FORE_COLOR_WHITE;

                lblBcakupLoc.ForeColor = Colors.FORE_COLOR_BLACK;
                lblBcakupLoc.Font = Colors.FONT_LABEL;
                lblBcakupLoc.BackColor = Colors.FORE_COLOR_WHITE;
                
                lblrestoreloc.ForeColor = Colors.FORE_COLOR_BLACK;
                lblrestoreloc.Font = Colors.FONT_LABEL;
                lblrestoreloc.BackColor = Colors.FORE_COLOR_WHITE;

                lblRestoreLocation.ForeColor = Colors.FORE_COLOR_BLACK;
                lblRestoreLocation.Font = Colors.FONT_LABEL;
                lblRestoreLocation.BackColor = Colors.FORE_COLOR_WHITE;
                
                lblAssignRedirectLocation.ForeColor = Colors.FORE_COLOR_BLACK;
                lblAssignRedirectLocation.Font = Colors.FONT_LABEL;
                lblAssignRedirectLocation.BackColor = Colors.FORE_COLOR_WHITE;

                lblHaveADiskLoc.ForeColor = Colors.FORE_COLOR_BLACK;
                lblHaveADiskLoc.Font = Colors.FONT_LABEL;
                lblHaveADiskLoc.BackColor = Colors.FORE_COLOR_WHITE;
                lblHaveadisklocation.ForeColor = Colors.FORE_COLOR_BLACK;
                lblHaveadisklocation.Font = Colors.FONT_LABEL;
                lblHaveadisklocation.BackColor = Colors.FORE_COLOR_WHITE;
            }
            catch 
            {
                throw;                
            }
        }
        #endregion StyleFormControls

        #region INITIATE
        /// <summary>
        /// Registry-based configuration for client installs, read through GetRegKeyValue so both
        /// registry views are tried. The database folder falls back from ApplicationFolder to
        /// ClientDB to the startup folder, and the log folder to the database folder. Restore and
        /// Have-a-Disk folders that do not exist on disk are blanked so later code treats them as
        /// unset. Any exception stops reading at that point and is logged.
        /// </summary>
        private void Load_Registry()
        {
            try
            {
                string regValue = "";
                DBConn.DB_Path = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "ApplicationFolder", "");

                if (string.IsNullOrEmpty(DBConn.DB_Path))
                    DBConn.DB_Path = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "ClientDB", "");

                if (string.IsNullOrEmpty(DBConn.DB_Path))
                {
                    DBConn.DB_Path = System.Windows.Forms.Application.StartupPath;
                }

                regValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "LogFolder", "");
                RKey.LOGFolder = regValue;
                if (string.IsNullOrEmpty(RKey.LOGFolder))
                {
                    RKey.LOGFolder = DBConn.DB_Path;
                }

                regValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "RestoreFolder", "");
                RKey.Restore_Folder = regValue;
                if (!Directory.Exists(RKey.Restore_Folder))
                    RKey.Restore_Folder = "";

                regValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "HaveDiskFolder", "");
                RKey.HaveDisk_Folder = regValue;
                if (!Directory.Exists(RKey.HaveDisk_Folder))
                    RKey.HaveDisk_Folder = "";

                regValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "LocalTransferPath", "");
                Filters.Local_Location = regValue;

                regValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "CSPath", "");
                Filters.Cloud_Location = regValue;

                // LogLevel is reset before reading; a non-numeric value throws in Convert.ToInt16
                // and ends the method through the catch, leaving the later settings unread.
                Manager.LogLevel = 0;
                regValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "LogLevel", "0");
                if (!string.IsNullOrEmpty(regValue))
                    Manager.LogLevel = Convert.ToInt16(regValue);

                Manager.DLog = false;                
                regValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "DLog", "False");
                if (regValue.ToLower() == "true")
                    Manager.DLog = true;

                // Only "1" selects SQL Server; any other value leaves DB_Type as it was.
                regValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "DBType", "0");
                if (regValue == "1")
                    DBConn.DB_Type = (int)DB_TYPE.SQL;

                RKey.DISABLE_AES256 = false;
                regValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "DisAES256", "False");
                if (regValue.ToLower() == "true")
                    RKey.DISABLE_AES256 = true;

                RKey.PRODUCT_NAME = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "ProductName", "RBackup");

                DBConn.DB_Server = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "DBServer", "");
                DBConn.DB_User = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "DBUser", "");
                DBConn.DB_Pass = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "DBPass", "");
                // A provisional SQL string with Windows authentication; Initiate_Connection builds
                // the string actually used.
                DBConn.Conn_String = "Server=" + DBConn.DB_Server + ";Integrated security=SSPI;database=" + DBConn.DB_Name_SQL + "";



                // An empty Culture value falls back to English US, which also means no culture
                // texts are taken from the INI.
                RKey.strCulture = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "Culture", "English US");
                if (string.IsNullOrEmpty(RKey.strCulture)) RKey.strCulture = "English US";


                RKey.EnableAuth = false;
                regValue = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "EnableAuth", "False");
                if (regValue.ToLower() == "true")
                    RKey.EnableAuth = true;


            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Load_Registry) - " + ex.Message, 0);
            }
        }

        /// <summary>
        /// Builds DBConn.Conn_String from the DB type and the settings read earlier. SQL Server
        /// uses Windows authentication unless a user name is set, then SQL authentication with that
        /// user and password; MultipleActiveResultSets allows several open readers per connection
        /// and Connect Timeout=0 waits without limit. Access uses the Jet 4.0 OLE DB provider on
        /// &lt;DB_Path&gt;\&lt;DB_Name_OLDB&gt;.
        /// </summary>
        private void Initiate_Connection()
        {
            try
            {
                Manager.WriteLog("CALLING InitiateConnection(NGR)...");
                try
                {
                    // Database names are set afresh on every call: backup.mdb for Access and
                    // RBBACKUP for SQL Server.
                    DBConn.DB_Name_OLDB = "backup.mdb";
                    DBConn.DB_Name_SQL = "RBBACKUP";

                    if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                    {
                        DBConn.Conn_String = "Data Source=" + DBConn.DB_Server + ";Initial Catalog=" + DBConn.DB_Name_SQL + ";Integrated Security=SSPI;MultipleActiveResultSets=true;Connect Timeout=0;";

                        //If user is not blank, then it is SQL Authentication.
                        if (!string.IsNullOrEmpty(DBConn.DB_User))
                        {
                            DBConn.Conn_String = "Data Source=" + DBConn.DB_Server + ";user id=" + DBConn.DB_User + ";password=" + DBConn.DB_Pass + ";Initial Catalog=" + DBConn.DB_Name_SQL + ";MultipleActiveResultSets=true;Connect Timeout=0;";
                        }                       
                    }
                    else
                    {
                        Manager.WriteLog("STEP 2 - (DBPath) - " + DBConn.DB_Path);
                        if (DBConn.DB_Path == null)
                            DBConn.DB_Path = @"C:\Program Files\Remote Backup\" + DBConn.DB_Name_OLDB;


                        if (DBConn.DB_Type == (int)DB_TYPE.Access)
                            DBConn.Conn_String = @"Provider=Microsoft.Jet.OLEDB.4.0;User ID=Admin;Data Source=" + AppendBS(DBConn.DB_Path) + DBConn.DB_Name_OLDB;

                    }
                   
                }
                catch (Exception ex)
                {
                    Manager.WriteLog("Excp(Initiate_Connection) - " + ex.Message, 0);
                }
                if (DBConn.DB_Type.ToString() == "0")
                    Manager.WriteLog("DBType : MSAccess", 4);
                else
                    Manager.WriteLog("DBType : SQLServer", 4);
                // Reached when DB_Type matched neither branch or an exception left no string; this
                // fallback uses DB_Path as the whole file path, whereas the main branch appends
                // the file name.
                if (DBConn.Conn_String == null)
                {
                    if (DBConn.DB_Path == null)
                        DBConn.DB_Path = @"C:\Program Files\Remote Backup\" + DBConn.DB_Name_OLDB;


                    if (DBConn.DB_Type == (int)DB_TYPE.Access)
                        DBConn.Conn_String = @"Provider=Microsoft.Jet.OLEDB.4.0;User ID=Admin;Data Source=" + DBConn.DB_Path;

                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Initiate_Connection) - " + ex.Message, 0);
            }
        }

        /// <summary>
        /// Earlier form of BindBackupSets that leaves out the image and VM sets and reads only the
        /// SQL credential columns.
        /// </summary>
        private void BindBackupSets_old()
        {
            try
            {
                Manager.WriteLog("Calling BindBackupSets()...");           
                try
                {
                    string sSQL = "Select * FROM SetNames WHERE [NAME] Not In('Full Image Backup','VMware','Hyper-V') ORDER BY [NAME] ";

                    DataTable dtSetNames = get_Data(sSQL);
                    
                    if (dtSetNames != null)
                    {

                        if (dtSetNames.Rows.Count > 0)
                        {
                            
                            Filters.Resume_Restore = false;
                            lstSetNames.Add(new Set_Names() { SetID = 0, SetName = "All", RStatus = 0,IsPlugin=false, SQLInstance="",SQLUser="",SQLPass=""});
                            foreach (DataRow dRow in dtSetNames.Rows)
                            {
                                int intSetID = Convert.ToInt16(dRow["ID"].ToString());
                                string sSetName = dRow["Name"].ToString();
                                Int16 iRStatus = 0;
                                if (!dRow.IsNull("RStatus"))
                                    iRStatus = Convert.ToInt16(dRow["RStatus"]);
                                if (iRStatus > 0)
                                    Filters.Resume_Restore = true;

                                string sSQLInstance = Convert.ToString(dRow["SQLInstance"]);
                                string sSQLUser = Convert.ToString(dRow["SQLUser"]);
                                string sSQLPass = Convert.ToString(dRow["SQLPass"]);
                                lstSetNames.Add(new Set_Names() { SetID = intSetID, SetName = sSetName, RStatus = iRStatus, IsPlugin = false, SQLInstance=sSQLInstance, SQLUser = sSQLUser, SQLPass = sSQLPass });
                            }

                            cmbBackupset.Items.Clear();
                            cmbBackupset.ValueMember = "SetID";
                            cmbBackupset.DisplayMember = "SetName";
                            cmbBackupset.DataSource = lstSetNames;

                            Manager.lstSetNames = lstSetNames;
                        }
                    }                   
                   
                }
                catch (Exception ex)
                {
                    Manager.WriteLog("Excp(BindBackupSets) - " + ex.Message.ToString());                    
                }
                
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(BindBackupSets) - " + ex.Message.ToString());
            }

        }

        /// <summary>
        /// Builds the backup-set list and brings the schema up to date on the way: PSQL/MySQL
        /// columns in SetNames, four tables that may be missing, then missing columns, before
        /// SetNames is queried again with the new columns. The list starts with an All entry (SetID
        /// 0), and Filters.Resume_Restore becomes true when any row has RStatus above 0. If
        /// SetNames returns no rows the combo stays empty.
        /// </summary>
        private void BindBackupSets()
        {
            try
            {
                Manager.WriteLog("Calling BindBackupSets()...");

                try
                {
                    string sSQL = "Select * FROM SetNames ORDER BY [NAME]";
                    DataTable dtSetNames = get_Data(sSQL);
                    // This first query only serves as the column check for
                    // AddColumn_PSQL_In_SetNames.
                    AddColumn_PSQL_In_SetNames(dtSetNames);

                    // Tables are created before Add_Dynamic_Columns runs, because it also adds
                    // columns to Split_Data.
                    Add_Dynamic_Table("Split_Data");
                    Add_Dynamic_Table("CloudDrive");
                    Add_Dynamic_Table("BBCatalog");
                    Add_Dynamic_Table("HyperVCatalog");
                    
                    Add_Dynamic_Columns();

                    // Queried again because the table loaded above predates the columns just
                    // added; AddColumn_PSQL_In_SetNames reloads only its own parameter.
                    sSQL = "Select * FROM SetNames ORDER BY [NAME]";
                    dtSetNames = get_Data(sSQL);

                    if (dtSetNames != null)
                    {
                        Manager.WriteLog("SetNames Count - " + dtSetNames.Rows.Count);

                        if (dtSetNames.Rows.Count > 0)
                        {

                            Filters.Resume_Restore = false;
                            lstSetNames.Add(new Set_Names() { SetID = 0, SetName = "All", RStatus = 0, IsPlugin = false, SQLInstance = "", SQLUser = "", SQLPass = "", PSQLInstance="",PSQLPort="", PSQLUser="", PSQLPass="", MySQLInstance="", MySQLPort="", MySQLUser="", MySQLPass="" });
                            foreach (DataRow dRow in dtSetNames.Rows)
                            {
                                // Convert.ToInt16 limits set IDs to 32767; a larger ID throws, the
                                // catch below logs it, and the combo is not bound.
                                int intSetID = Convert.ToInt16(dRow["ID"].ToString());
                                string sSetName = dRow["Name"].ToString();
                                Int16 iRStatus = 0;
                                if (!dRow.IsNull("RStatus"))
                                    iRStatus = Convert.ToInt16(dRow["RStatus"]);
                                if (iRStatus > 0)
                                    Filters.Resume_Restore = true;

                                string sSQLInstance = "";
                                string sSQLUser = "";
                                string sSQLPass = "";
                                // Each credential group is read in its own try, so a missing
                                // column, which makes IsNull throw, leaves only that group empty.
                                try
                                {
                                    sSQLInstance = !dRow.IsNull("SQLInstance") ? dRow["SQLInstance"].ToString() : "";
                                    sSQLUser = !dRow.IsNull("SQLUser") ? dRow["SQLUser"].ToString() : "";
                                    sSQLPass = !dRow.IsNull("SQLPass") ? dRow["SQLPass"].ToString() : "";
                                }
                                catch { }

                                string sPSQLInstance = "";
                                string sPSQLPort = "";
                                string sPSQLUser = "";
                                string sPSQLPass = "";
                                try
                                {
                                    sPSQLInstance = !dRow.IsNull("PSQLInstance") ? dRow["PSQLInstance"].ToString() : "";
                                    sPSQLPort = !dRow.IsNull("PSQLPort") ? dRow["PSQLPort"].ToString() : "";
                                    sPSQLUser = !dRow.IsNull("PSQLUser") ? dRow["PSQLUser"].ToString() : "";
                                    sPSQLPass = !dRow.IsNull("PSQLPass") ? dRow["PSQLPass"].ToString() : "";
                                }
                                catch { }

                                string sMySQLInstance = "";
                                string sMySQLPort = "";
                                string sMySQLUser = "";
                                string sMySQLPass = "";
                                try
                                {
                                    sMySQLInstance = !dRow.IsNull("MySQLInstance") ? dRow["MySQLInstance"].ToString() : "";
                                    sMySQLPort = !dRow.IsNull("MySQLPort") ? dRow["MySQLPort"].ToString() : "";
                                    sMySQLUser = !dRow.IsNull("MySQLUser") ? dRow["MySQLUser"].ToString() : "";
                                    sMySQLPass = !dRow.IsNull("MySQLPass") ? dRow["MySQLPass"].ToString() : "";
                                }
                                catch { }

                                lstSetNames.Add(new Set_Names() { SetID = intSetID, SetName = sSetName, RStatus = iRStatus, IsPlugin = false, SQLInstance = sSQLInstance, SQLUser = sSQLUser, SQLPass = sSQLPass, 
                                    PSQLInstance=sPSQLInstance, PSQLPort=sPSQLPort, PSQLUser=sPSQLUser, PSQLPass=sPSQLPass
                                    , MySQLInstance = sMySQLInstance, MySQLPort = sMySQLPort, MySQLUser = sMySQLUser, MySQLPass = sMySQLPass
                                });
                            }

                            // Earlier items are cleared before binding; the combo shows SetName
                            // and returns SetID as SelectedValue, which checkFilters and
                            // Add_Dynamic_Views read.
                            cmbBackupset.Items.Clear();
                            cmbBackupset.ValueMember = "SetID";
                            cmbBackupset.DisplayMember = "SetName";
                            cmbBackupset.DataSource = lstSetNames;

                            Manager.lstSetNames = lstSetNames;
                        }
                    }
                    cmbBackupset.DropDownWidth = ComboBoxDropDownWidth(cmbBackupset);

                }
                catch (Exception ex)
                {
                    Manager.WriteLog("Excp(BindBackupSets) - " + ex.Message.ToString());
                }

            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(BindBackupSets) - " + ex.Message.ToString());
            }
            Manager.SubStatus = "Resume Check";
        }
        /// <summary>
        /// Returns the pixel width of the widest item text in the combo's font plus a vertical
        /// scroll bar, so the drop-down shows every entry unclipped. An empty combo returns just
        /// the scroll-bar width.
        /// </summary>
        public static int ComboBoxDropDownWidth(ComboBox myCombo)
        {
            int maxWidth = 0, temp = 0;
            try
            {
                foreach (var obj in myCombo.Items)
                {
                    temp = TextRenderer.MeasureText(myCombo.GetItemText(obj), myCombo.Font).Width;
                    if (temp > maxWidth)
                    {
                        maxWidth = temp;
                    }
                }
            }
            catch (Exception)
            { }
            return maxWidth + SystemInformation.VerticalScrollBarWidth;
        }
        /// <summary>
        /// Adds the eight PSQL and MySQL connection columns to SetNames in one ALTER when
        /// PSQLInstance is missing, nVarchar/Varchar on SQL Server and Text on Access, then fills
        /// them with empty strings. The check needs at least one row; an empty or unreadable table
        /// only logs a message. The reload at the end replaces the local parameter, not the
        /// caller's table.
        /// </summary>
        private void AddColumn_PSQL_In_SetNames(DataTable dtSetNames)
        {
            string sSQL = "";
            try
            {
                Manager.WriteLog("Calling AddColumn_PSQL_In_SetNames()...");

                if (dtSetNames != null)
                {
                    if (dtSetNames.Rows.Count > 0)
                    {
                        if (!Manager.CheckColumnExists(dtSetNames, "PSQLInstance"))
                        {
                            if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                                sSQL = "ALTER TABLE [SetNames] ADD PSQLInstance nVarchar(200), PSQLPort Varchar(10), PSQLUser nVarchar(100), PSQLPass nVarchar(100), MySQLInstance nVarchar(200), MySQLPort Varchar(10), MySQLUser nVarchar(100), MySQLPass nVarchar(100)";
                            else
                                sSQL = "ALTER TABLE [SetNames] ADD PSQLInstance Text(200), PSQLPort Text(10), PSQLUser Text(100), PSQLPass Text(100), MySQLInstance Text(200), MySQLPort Text(10), MySQLUser Text(100), MySQLPass Text(100)";
                            set_Data(sSQL);

                            //Update PSQL/MySQL values default
                            sSQL = "UPDATE [SetNames] SET [PSQLInstance] = '', [PSQLPort] = '', [PSQLUser] = '', [PSQLPass] = '', [MySQLInstance] = '', [MySQLPort] = '', [MySQLUser] = '', [MySQLPass] = ''";
                            if (set_Data(sSQL) > 0)
                            {
                                Manager.WriteLog("PSQL/MySQL columns added sucessfully in SetNames.");
                                sSQL = "Select * FROM SetNames ORDER BY [NAME]";
                                dtSetNames = get_Data(sSQL);
                            }
                            else
                                Manager.WriteLog("Unable to add PSQL columns in SetNames.", 0);
                        }
                    }
                    else
                        Manager.WriteLog("Unable to add PSQL columns in SetNames.", 0);
                }
                else
                    Manager.WriteLog("Unable to add PSQL columns in SetNames.", 0);

            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(AddColumn_PSQL_In_SetNames) - " + ex.Message.ToString());
            }

        }
        /// <summary>
        /// Same pattern for the single RStatus column of SetNames: int on SQL Server, Number on
        /// Access, then 0 written into every row.
        /// </summary>
        private void AddColumn_RStatus_In_SetNames(DataTable dtSetNames)
        {
            string sSQL = "";
            try
            {
                Manager.WriteLog("Calling AddColumn_RStatus_In_SetNames()...");

                if (dtSetNames != null)
                {
                    if (dtSetNames.Rows.Count > 0)
                    {
                        if(!Manager.CheckColumnExists(dtSetNames, "RStatus"))
                        {
                            if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                                sSQL = "ALTER TABLE [SetNames] ADD RStatus int";
                            else
                                sSQL = "ALTER TABLE [SetNames] ADD RStatus Number";
                            set_Data(sSQL);

                            //Update RStatus Value default
                            sSQL = "UPDATE [SetNames] SET [RStatus] = 0";
                            if (set_Data(sSQL) > 0)
                            {
                                Manager.WriteLog("RStatus column added sucessfully in SetNames.");
                                sSQL = "Select * FROM SetNames ORDER BY [NAME]";
                                dtSetNames = get_Data(sSQL);
                            }
                            else
                                Manager.WriteLog("Unable to add RStatus column in SetNames.", 0);
                        }
                    }
                    else
                        Manager.WriteLog("Unable to add RStatus column in SetNames.", 0);
                }
                else
                    Manager.WriteLog("Unable to add RStatus column in SetNames.", 0);

            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(AddColumn_RStatus_In_SetNames) - " + ex.Message.ToString());
            }

        }       

        /// <summary>
        /// Adds seven Catalog columns in one ALTER when GoogleDriveFileID is missing, that column
        /// standing for the whole group, then fills defaults; the check needs at least one Catalog
        /// row.
        /// </summary>
        private void AddColumn_RStatus_In_Catalog()
        {
            string sSQL = "";
            DataTable dtTemp = new DataTable();
            try
            {
                Manager.WriteLog("Calling AddColumn_RStatus_In_Catalog()...");               

                sSQL = "SELECT TOP 1 * FROM [CATALOG]";
                dtTemp = get_Data(sSQL);
                if (dtTemp != null)
                {
                    if (dtTemp.Rows.Count > 0)
                    {
                        if (!Manager.CheckColumnExists(dtTemp, "GoogleDriveFileID"))
                        {
                            if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                                sSQL = "ALTER TABLE [Catalog] ADD RStatus int,  BitBackupModule int, [Split] Bit, SplitCount int, GoogleDriveFileID Varchar(255),  OneDriveFileID Varchar(255), CloudBackupLocation Varchar(50)";
                            else
                                sSQL = "ALTER TABLE [Catalog] ADD RStatus Number,  BitBackupModule Number, [Split] Yes/No, SplitCount Number, GoogleDriveFileID Text(255),  OneDriveFileID Text(255), CloudBackupLocation Text(50)";

                            set_Data(sSQL);

                            //Update RStatus Value default
                            sSQL = "UPDATE [Catalog] SET [RStatus] = 0,  BitBackupModule = 0, [Split] = 0, SplitCount = 0, GoogleDriveFileID = '', OneDriveFileID = '', CloudBackupLocation = ''";
                            if (set_Data(sSQL) > 0)
                                Manager.WriteLog("RStatus column added sucessfully in Catalog.");
                            else
                                Manager.WriteLog("Unable to add RStatus column in Catalog.", 0);
                        }
                    }
                    else
                        Manager.WriteLog("Unable to add RStatus column in Catalog.", 0);
                }
                else
                    Manager.WriteLog("Unable to add RStatus column in Catalog.", 0);

            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(AddColumn_RStatus_In_Catalog) - " + ex.Message.ToString());
            }

            dtTemp = null;
        }
        /// <summary>
        /// Adds the split-threshold columns to Schedule when SplitThreshold is missing, using the
        /// same one-column test as the Catalog variant.
        /// </summary>
        private void AddColumn_Split_In_Schedule()
        {
            string sSQL = "";
            DataTable dtTemp = new DataTable();
            try
            {
                Manager.WriteLog("Calling AddColumn_Split_In_Schedule()...");

                sSQL = "SELECT TOP 1 * FROM [Schedule]";
                dtTemp = get_Data(sSQL);
                if (dtTemp != null)
                {
                    if (dtTemp.Rows.Count > 0)
                    {
                        if (!Manager.CheckColumnExists(dtTemp, "SplitThreshold"))
                        {
                            if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                                sSQL = "ALTER TABLE [Schedule] ADD  SplitThreshold int, ChunkThreshold int, [Split] Bit, CloudBackupLocation Varchar(50)";
                            else
                                sSQL = "ALTER TABLE [Schedule] ADD  SplitThreshold Number, ChunkThreshold Number, [Split] Yes/No, CloudBackupLocation Text(50)";

                            set_Data(sSQL);

                            sSQL = "UPDATE [Schedule] SET  SplitThreshold = 0, ChunkThreshold = 0, [Split] = , CloudBackupLocation = ''";
                            if (set_Data(sSQL) > 0)
                                Manager.WriteLog("SplitThreshold column added sucessfully in Schedule.");
                            else
                                Manager.WriteLog("Unable to add SplitThreshold column in Schedule.", 0);
                        }
                    }
                    else
                        Manager.WriteLog("Unable to add SplitThreshold column in Schedule.", 0);
                }
                else
                    Manager.WriteLog("Unable to add SplitThreshold column in Schedule.", 0);

            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(AddColumn_Split_In_Schedule) - " + ex.Message.ToString());
            }
            dtTemp = null;
        }

        /// <summary>
        /// Creates one of five known tables when a SELECT TOP 1 on it fails. get_Data returns null
        /// only when the query throws, which is taken to mean the table is missing; an existing
        /// empty table still returns a table and is left alone. SQL Server gets identity and
        /// primary keys, Access gets Number or Autoincrement columns; an unknown name leaves the
        /// statement empty.
        /// </summary>
        private void Add_Dynamic_Table(string sTableName)
        {
            DataTable dtTemp = new DataTable();
            try
            {
                Manager.WriteLog("Calling check_Split_table()...");
                string sSQL = "SELECT TOP 1 * FROM [" + sTableName + "]";
                dtTemp = get_Data(sSQL);
                if (dtTemp == null)
                {
                    string sQry = "";
                    if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                    {
                        if (sTableName == "Split_Data")
                        {
                            sQry = "CREATE TABLE [dbo].[Split_Data](";
                            sQry += "[SplitID] [BIGINT] IDENTITY(1,1) NOT NULL,";
                            // The foreign key ties each split piece to its Catalog row, so on SQL
                            // Server Catalog must already exist.
                            sQry += "[CatID] [BIGINT] NOT NULL FOREIGN KEY REFERENCES Catalog(ID),";
                            sQry += "[SplitName] nvarchar(255) NOT NULL,";
                            sQry += "[StoreName] nvarchar(255) NOT NULL,";
                            sQry += "[SplitSize] [BIGINT] NOT NULL,";
                            sQry += "[SplitType] Varchar(5) NOT NULL,";
                            sQry += "[CreatedDate] varchar(30) NOT NULL,";
                            sQry += "[RStatus] [int] NULL,";
                            sQry += "[GoogleDriveFileID] nvarchar(255) NULL,";
                            sQry += "[OneDriveFileID] nvarchar(255) NULL,";

                            sQry += "PRIMARY KEY (SplitID))";
                            sQry += " ON [PRIMARY]";
                        }
                        else if (sTableName == "CloudDrive")
                        {
                            sQry = "CREATE TABLE [dbo].[CloudDrive]([CloudID] [int] IDENTITY(1,1) NOT NULL,";
                            sQry += "[CloudType] [int] NOT NULL,";
                            sQry += "[SetID] [int] NOT NULL,";
                            sQry += "[AccessKey] [VARCHAR](255) NOT NULL,";
                            sQry += "[SecretKey] [VARCHAR](255) NULL,";
                            sQry += "[BucketName] [VARCHAR](255) NULL,";
                            sQry += "[Region] [VARCHAR](255) NULL,";
                            sQry += "[RootFolder] [VARCHAR](255) NULL,";
                            sQry += "[VersionNo] [VARCHAR](255) NULL,";
                            sQry += "[Status] [int] NOT NULL,";
                            sQry += "[CreatedDate] [datetime] NULL,";
                            sQry += "[UpdatedDate] [datetime] NULL,";

                            sQry += "PRIMARY KEY (CloudID))";
                            sQry += " ON [PRIMARY]";

                        }
                        else if (sTableName == "LongPaths256")
                        {
                            sQry = "CREATE TABLE [dbo].[LongPaths256]([LPathID] [BIGINT] IDENTITY(1,1) NOT NULL,";
                            sQry += "[SourceFolder] [nvarchar](MAX) NULL,";
                            sQry += "[SourceFile] [nvarchar](MAX) NULL,";
                            sQry += "[DestFolder] [nvarchar](MAX) NULL,";
                            sQry += "[DestFile] [nvarchar](MAX) NULL,";
                            sQry += "[SetNameID] [int] NULL,";
                            sQry += "[Extension] [VARCHAR](10) NULL,";
                            sQry += "PRIMARY KEY (LPathID))";
                            sQry += " ON [PRIMARY]";
                        }
                        else if (sTableName == "BBCatalog")
                        {
                            sQry = "CREATE TABLE [dbo].[BBCatalog]([BBCatID] [BIGINT] IDENTITY(1,1) NOT NULL,";
                            sQry += "[DateStamp] [datetime] NULL,";
                            sQry += "[FileName] nvarchar(1000) NULL,";
                            sQry += "[SetNameID] [int] NULL,";
                            sQry += "[FileCount] [int] NULL,";
                            sQry += "[FileSize] [BIGINT] NULL,";
                            sQry += "[Status] [int] NULL,";

                            sQry += "PRIMARY KEY (BBCatID))";
                            sQry += " ON [PRIMARY]";
                        }
                        else if (sTableName == "HyperVCatalog")
                        {
                            sQry = "CREATE TABLE [HyperVCatalog]([HyperVCatID] [BIGINT] IDENTITY(1,1) NOT NULL,";
                            sQry += "[StartDateStamp] [datetime] NULL,";
                            sQry += "[EndDateStamp] [datetime] NULL,";
                            sQry += "[HyperVName] nvarchar(1000) NULL,";
                            sQry += "[SetNameID] [int] NULL,";
                            sQry += "[FileCount] [BIGINT] NULL,";
                            sQry += "[FileSize] [BIGINT] NULL,";
                            sQry += "[IsDifferential] [BIT] NULL DEFAULT(0),";
                            sQry += "[FullRefID] [BIGINT] NULL,";                            
                            sQry += "[Status] [int] NULL,";

                            sQry += "PRIMARY KEY (HyperVCatID))";
                            sQry += " ON [PRIMARY]";
                        }
                    }
                    else
                    {
                        // The Access versions of Split_Data and CloudDrive have no keys or
                        // identities; their ID columns are plain numbers.
                        if (sTableName == "Split_Data")
                        {
                            sQry = "CREATE TABLE [Split_Data](";
                            sQry += "[SplitID] Number, ";
                            sQry += "[CatID] Number, ";
                            sQry += "[SplitName] Text(255), ";
                            sQry += "[StoreName] Text(255), ";
                            sQry += "[SplitSize] Number, ";
                            sQry += "[SplitType] Text(5), ";
                            sQry += "[CreatedDate] Text(30), ";
                            sQry += "[RStatus] Number, ";
                            sQry += "[GoogleDriveFileID] Text(255), ";
                            sQry += "[OneDriveFileID] Text(255))";
                        }
                        else if (sTableName == "CloudDrive")
                        {
                            sQry = "CREATE TABLE [CloudDrive](";
                            sQry += "[CloudID] Number,";
                            sQry += "[CloudType] Number,";
                            sQry += "[SetID] Number,";
                            sQry += "[AccessKey] Text(255), ";
                            sQry += "[SecretKey] Text(255), ";
                            sQry += "[BucketName] Text(255), ";
                            sQry += "[Region] Text(255), ";
                            sQry += "[RootFolder] Text(255), ";
                            sQry += "[VersionNo] Text(255), ";
                            sQry += "[Status] Number)";
                        }
                        else if (sTableName == "LongPaths256")
                        {
                            sQry = "CREATE TABLE [LongPaths256](";
                            sQry += "[LPathID] Autoincrement,";
                            sQry += "[SourceFolder] Memo,";
                            sQry += "[SourceFile] Memo,";
                            sQry += "[DestFolder] Memo,";
                            sQry += "[DestFile] Memo,";
                            sQry += "[SetNameID] Number,";
                            sQry += "[Extension] Text(10))";
                        }
                        else if (sTableName == "BBCatalog")
                        {
                            sQry = "CREATE TABLE [BBCatalog](";
                            sQry += "[BBCatID] Autoincrement,";
                            sQry += "[DateStamp] DateTime,";
                            sQry += "[FileName] Memo,";
                            sQry += "[SetNameID] Number,";
                            sQry += "[FileCount] Number,";
                            sQry += "[FileSize] Number,";
                            sQry += "[Status] Number)";
                        }
                        else if (sTableName == "HyperVCatalog")
                        {
                            sQry = "CREATE TABLE [HyperVCatalog](";
                            sQry += "[HyperVCatID] Autoincrement,";
                            sQry += "[StartDateStamp] DateTime,";
                            sQry += "[EndDateStamp] DateTime,";
                            sQry += "[HyperVName] Memo,";
                            sQry += "[SetNameID] Number,";
                            sQry += "[FileCount] Number,";
                            sQry += "[FileSize] Number,";                            
                            sQry += "[IsDifferential] Bit,";
                            sQry += "[FullRefID] Number,";
                            sQry += "[Status] Number)";
                        }
                        
                    }
                    // set_Data maps the -1 that ExecuteNonQuery returns for DDL to 1, so a
                    // successful CREATE counts as greater than 0 here.
                    if (set_Data(sQry) > 0)
                    {
                        Manager.WriteLog(sTableName + "Table added sucessfully.",1);
                    }

                }
                
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Add_Dynamic_Table) - " + ex.Message.ToString());
            }
            dtTemp = null;
        }

        /// <summary>
        /// Sets PType by backup-set name: 3 for Full Image Backup, 1 for vmbackup or vmware, 2 for
        /// hyperv or hyper-v; other sets keep their value. It runs once the PType column has been
        /// added and zeroed, so the named sets get their type at once.
        /// </summary>
        private void SetDefaultValue_Ptype()
        {
            int iRecCount = 0;
            try
            {
                Manager.WriteLog("Calling SetDefaultValue_Ptype()...");

                string sQry = "";
                sQry = "UPDATE [SetNames] SET [PType]= 3 WHERE [Name] = 'Full Image Backup'";
                iRecCount = set_Data(sQry);

                sQry = "UPDATE [SetNames] SET [PType]= 1 WHERE [Name] = 'vmbackup' OR [Name] = 'vmware'";
                iRecCount = set_Data(sQry);

                sQry = "UPDATE [SetNames] SET [PType]= 2 WHERE [Name] = 'hyperv' OR [Name] = 'hyper-v'";
                iRecCount = set_Data(sQry);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Reset_Marked_Files) - " + ex.Message.ToString(), 0);
            }
        }

        /*
         ADD COLUMN if default should be NIL, then Value - NIL
        */
        private void Add_Dynamic_Columns()
        {
            // Adds every column the restore code reads from SetNames, Catalog and Split_Data when
            // absent, typed per engine: int/Varchar/Bit for SQL Server, Number/Text/YesNo for
            // Access. The fourth argument chooses the value written into existing rows: NIL writes
            // the numeric fifth argument, always 0 here, and '' writes an empty string. Adding
            // PType also triggers SetDefaultValue_Ptype.
            try
            {
                if(DBConn.DB_Type == (int)DB_TYPE.SQL)
                {
                    Add_Missing_Columns("[SETNAMES]", "RStatus", "int", "NIL", 0);
                    Add_Missing_Columns("[SETNAMES]", "PType", "int", "NIL", 0);

                    Add_Missing_Columns("[CATALOG]", "[FileIndex]", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "[FileVersion]", "Varchar(50)", "''", 0);

                    Add_Missing_Columns("[CATALOG]", "RStatus", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "CloudBackupLocation", "Varchar(50)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "GoogleDriveFileID", "Varchar(255)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "OneDriveFileID", "Varchar(255)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "S3ID", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "DBXID", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "ODID", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "GDID", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "BitBackupModule", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "[Split]", "Bit", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "SplitCount", "int", "NIL", 0);


                    Add_Missing_Columns("[Split_Data]", "RStatus", "int", "NIL", 0);
                    Add_Missing_Columns("[Split_Data]", "GoogleDriveFileID", "Varchar(255)", "''", 0);
                    Add_Missing_Columns("[Split_Data]", "OneDriveFileID", "Varchar(255)", "''", 0);

                    Add_Missing_Columns("[CATALOG]", "BBCatID", "BIGINT", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "BBChunkCount", "BIGINT", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "OneDriveDownloadFileID", "Varchar(150)", "", 0);

                    Add_Missing_Columns("[CATALOG]", "HyperVCatID", "BIGINT", "NIL", 0);

                }
                else
                {
                    Add_Missing_Columns("[SETNAMES]", "RStatus", "Number", "NIL", 0);
                    Add_Missing_Columns("[SETNAMES]", "PType", "Number", "NIL", 0);

                    Add_Missing_Columns("[CATALOG]", "[FileIndex]", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "[FileVersion]", "Text(50)", "''", 0);

                    Add_Missing_Columns("[CATALOG]", "RStatus", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "CloudBackupLocation", "Text(50)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "GoogleDriveFileID", "Text(255)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "OneDriveFileID", "Text(255)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "S3ID", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "DBXID", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "ODID", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "GDID", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "BitBackupModule", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "[Split]", "YesNo", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "SplitCount", "Number", "NIL", 0);


                    Add_Missing_Columns("[Split_Data]", "RStatus", "Number", "NIL", 0);
                    Add_Missing_Columns("[Split_Data]", "GoogleDriveFileID", "Text(255)", "''", 0);
                    Add_Missing_Columns("[Split_Data]", "OneDriveFileID", "Text(255)", "''", 0);

                    Add_Missing_Columns("[CATALOG]", "BBCatID", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "BBChunkCount", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "OneDriveDownloadFileID", "Text(150)", "", 0);

                    Add_Missing_Columns("[CATALOG]", "HyperVCatID", "Number", "NIL", 0);

                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Add_Dynamic_Columns) - " + ex.Message.ToString(), 0);
            }
        }
        /// <summary>
        /// Earlier column list without FileIndex, FileVersion, DBXID, BBCatID, BBChunkCount and
        /// HyperVCatID; the same Add_Missing_Columns rules apply.
        /// </summary>
        private void Add_Dynamic_Columns_OLD()
        {
            try
            {
                if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                {
                    Add_Missing_Columns("[SETNAMES]", "RStatus", "int", "NIL", 0);
                    Add_Missing_Columns("[SETNAMES]", "PType", "int", "NIL", 0);

                    Add_Missing_Columns("[CATALOG]", "RStatus", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "CloudBackupLocation", "Varchar(50)", "", 0);
                    Add_Missing_Columns("[CATALOG]", "GoogleDriveFileID", "Varchar(255)", "", 0);
                    Add_Missing_Columns("[CATALOG]", "OneDriveFileID", "Varchar(255)", "", 0);
                    Add_Missing_Columns("[CATALOG]", "S3ID", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "ODID", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "GDID", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "BitBackupModule", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "[Split]", "Bit", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "SplitCount", "int", "NIL", 0);


                    Add_Missing_Columns("[Split_Data]", "RStatus", "int", "NIL", 0);
                    Add_Missing_Columns("[Split_Data]", "GoogleDriveFileID", "Varchar(255)", "", 0);
                    Add_Missing_Columns("[Split_Data]", "OneDriveFileID", "Varchar(255)", "", 0);

                    Add_Missing_Columns("[CATALOG]", "OneDriveDownloadFileID", "Varchar(150)", "", 0);

                }
                else
                {
                    Add_Missing_Columns("[SETNAMES]", "RStatus", "Number", "NIL", 0);
                    Add_Missing_Columns("[SETNAMES]", "PType", "Number", "NIL", 0);

                    Add_Missing_Columns("[CATALOG]", "RStatus", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "CloudBackupLocation", "Text(50)", "", 0);
                    Add_Missing_Columns("[CATALOG]", "GoogleDriveFileID", "Text(255)", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "OneDriveFileID", "Text(255)", "", 0);
                    Add_Missing_Columns("[CATALOG]", "S3ID", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "ODID", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "GDID", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "BitBackupModule", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "[Split]", "Yes/No", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "SplitCount", "Number", "NIL", 0);


                    Add_Missing_Columns("[Split_Data]", "RStatus", "Number", "NIL", 0);
                    Add_Missing_Columns("[Split_Data]", "GoogleDriveFileID", "Text(255)", "NIL", 0);
                    Add_Missing_Columns("[Split_Data]", "OneDriveFileID", "Text(255)", "", 0);

                    Add_Missing_Columns("[CATALOG]", "OneDriveDownloadFileID", "Text(150)", "", 0);

                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Add_Dynamic_Columns) - " + ex.Message.ToString(), 0);
            }
        }
        /// <summary>
        /// Adds one column to a table if absent, then fills existing rows with a default. Presence
        /// is judged from the schema of a SELECT TOP 1; a null result, meaning the table could not
        /// be read, only logs. Example: ("[CATALOG]", "S3ID", "int", "NIL", 0) runs ALTER TABLE
        /// [CATALOG] ADD S3ID int, then UPDATE [CATALOG] SET S3ID = 0.
        /// </summary>
        private void Add_Missing_Columns(string sTable, string sColName,string sColType, string sDefValue, int iDefValue)
        {
            DataTable dtTemp = new DataTable();
            try
            {
                string sSQL = "SELECT TOP 1 * FROM " + sTable;
                dtTemp = get_Data(sSQL);
                if (dtTemp != null)
                {
                    if (!Manager.CheckColumnExists(dtTemp, sColName))
                    {
                        string sQry = "";
                        sQry = "ALTER TABLE " + sTable + " ADD " + sColName + " " + sColType;
                        set_Data(sQry);

                        //Update default value; NIL uses the numeric default
                        if (sDefValue == "NIL")
                            sQry = "UPDATE " + sTable + " SET " + sColName + " = " + iDefValue;
                        else
                            sQry = "UPDATE " + sTable + " SET " + sColName + " = " + sDefValue;

                        // The success branch, including the PType defaults, runs only when the
                        // UPDATE touched at least one row; on an empty table the column is still
                        // added but the failure message is logged.
                        if (set_Data(sQry) > 0)
                        {
                            Manager.WriteLog(sColName + " column added sucessfully in " + sTable);

                            if(sColName.ToLower() == "ptype")
                            {
                                SetDefaultValue_Ptype();
                            }
                        }
                        else
                            Manager.WriteLog("Unable to add " + sColName + " column in " + sTable, 0);
                    }
                }
                else
                    Manager.WriteLog("Unable to add " + sColName + " column in " + sTable, 0);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Add_Missing_Columns) - " + ex.Message.ToString());
            }
            dtTemp = null;
        }
        /// <summary>
        /// Lays out the form for the current pair of indexes, date filter and backup location (2
        /// Have a Disk). Date 0 gives a 265-pixel form with no pickers, dates 1-3 a 310-pixel form
        /// with the From picker, date 4 a 335-pixel form with both; border lines move to match. The
        /// first matching branch wins, so the general branches at the end cover only pairs the
        /// earlier ones miss. Fonts and colours are reapplied; errors are ignored.
        /// </summary>
        private void Dynamiccontrollocation()
        {
            try
            {
                // These four positions are the same in every layout.
                lblbackupset.Location = new System.Drawing.Point(14, 54);
                lblDate.Location = new System.Drawing.Point(14, 83);

                cmbBackupset.Location = new Point(208, 51);
                cmbDate.Location = new Point(208, 80);



                if (cmbDate.SelectedIndex == 0 && cmbBkupLocation.SelectedIndex == 2)
                {

                    lblDtTo.Visible = false;
                    lblDtFrom.Visible = false;
                    dtpTo.Visible = false;
                    dtpFrom.Visible = false;

                    cmbBkupLocation.Location = new Point(208, 109);
                    lblBcakupLoc.Location = new Point(14, 112);

                    lblrestoreloc.Location = new System.Drawing.Point(14, 139);
                    lblRestoreLocation.Location = new System.Drawing.Point(205, 139);
                    lblAssignRedirectLocation.Location = new System.Drawing.Point(205, 139);


                    pnlbuttons.Location = new System.Drawing.Point(7, 196);

                    lblWarning.Location = new Point(14, 242);

                    lineB.Y1 = 264;
                    lineB.Y2 = 264;
                    lineL.Y2 = 265;
                    lineR.Y2 = 265;
                    this.Height = 265;
                    // The Have-a-Disk row sits 25 pixels below the restore-location row; with that
                    // row at Y 139 the Have-a-Disk labels land at Y 164.
                    lblHaveadisklocation.Location = new Point(lblRestoreLocation.Location.X, lblRestoreLocation.Location.Y + 25);
                    lblHaveADiskLoc.Location = new Point(lblrestoreloc.Location.X, lblrestoreloc.Location.Y + 25);
                }
                else if (cmbDate.SelectedIndex == 0 && cmbBkupLocation.SelectedIndex == 0)
                {

                    lblDtTo.Visible = false;
                    lblDtFrom.Visible = false;
                    dtpTo.Visible = false;
                    dtpFrom.Visible = false;


                    cmbBkupLocation.Location = new Point(208, 109);
                    lblBcakupLoc.Location = new Point(14, 112);

                    lblrestoreloc.Location = new System.Drawing.Point(14, 139);
                    lblRestoreLocation.Location = new System.Drawing.Point(205, 139);
                    lblAssignRedirectLocation.Location = new System.Drawing.Point(205, 139);


                    pnlbuttons.Location = new System.Drawing.Point(7, 196);

                    lblWarning.Location = new Point(14, 242);
                    lineB.Y1 = 264;
                    lineB.Y2 = 264;
                    lineL.Y2 = 265;
                    lineR.Y2 = 265;
                    this.Height = 265;

                }
                else if (cmbDate.SelectedIndex == 0 && cmbBkupLocation.SelectedIndex != 0)
                {

                    lblDtTo.Visible = false;
                    lblDtFrom.Visible = false;
                    dtpTo.Visible = false;
                    dtpFrom.Visible = false;

                    cmbBkupLocation.Location = new Point(208, 109);
                    lblBcakupLoc.Location = new Point(14, 112);

                    lblrestoreloc.Location = new System.Drawing.Point(14, 139);
                    lblRestoreLocation.Location = new System.Drawing.Point(205, 139);
                    lblAssignRedirectLocation.Location = new System.Drawing.Point(205, 139);

                    pnlbuttons.Location = new System.Drawing.Point(7, 196);

                    lblWarning.Location = new Point(14, 242);
                    lineB.Y1 = 264;
                    lineB.Y2 = 264;
                    lineL.Y2 = 265;
                    lineR.Y2 = 265;
                    this.Height = 265;


                }
                else if (cmbDate.SelectedIndex == 1 && cmbBkupLocation.SelectedIndex == 0)
                {
                    lblDtTo.Visible = false;
                    lblDtFrom.Visible = true;
                    dtpTo.Visible = false;
                    dtpFrom.Visible = true;

                    cmbBkupLocation.Location = new Point(208, 138);
                    lblBcakupLoc.Location = new Point(14, 144);

                    lblrestoreloc.Location = new System.Drawing.Point(14, 170);
                    lblRestoreLocation.Location = new System.Drawing.Point(205, 170);
                    lblAssignRedirectLocation.Location = new System.Drawing.Point(205, 170);

                    pnlbuttons.Location = new System.Drawing.Point(7, 238);

                    lblWarning.Location = new Point(14, 285);

                    lineB.Y1 = 309;
                    lineB.Y2 = 309;
                    lineL.Y2 = 310;
                    lineR.Y2 = 310;
                    this.Height = 310;
                    dtpFrom.Location = new Point(208, 109);
                    lblDtFrom.Location = new Point(14, 115);
                }
                else if (cmbDate.SelectedIndex == 2 && cmbBkupLocation.SelectedIndex == 0)
                {

                    lblDtTo.Visible = false;
                    lblDtFrom.Visible = true;
                    dtpTo.Visible = false;
                    dtpFrom.Visible = true;

                    cmbBkupLocation.Location = new Point(208, 138);
                    lblBcakupLoc.Location = new Point(14, 144);

                    lblrestoreloc.Location = new System.Drawing.Point(14, 170);
                    lblRestoreLocation.Location = new System.Drawing.Point(205, 170);
                    lblAssignRedirectLocation.Location = new System.Drawing.Point(205, 170);

                    pnlbuttons.Location = new System.Drawing.Point(7, 238);

                    lblWarning.Location = new Point(14, 285);

                    lineB.Y1 = 309;
                    lineB.Y2 = 309;
                    lineL.Y2 = 310;
                    lineR.Y2 = 310;
                    this.Height = 310;

                    dtpFrom.Location = new Point(208, 109);
                    lblDtFrom.Location = new Point(14, 115);
                }
                else if (cmbDate.SelectedIndex == 3 && cmbBkupLocation.SelectedIndex == 0)
                {

                    lblDtTo.Visible = false;
                    lblDtFrom.Visible = true;
                    dtpTo.Visible = false;
                    dtpFrom.Visible = true;

                    cmbBkupLocation.Location = new Point(208, 138);
                    lblBcakupLoc.Location = new Point(14, 144);

                    lblrestoreloc.Location = new System.Drawing.Point(14, 170);
                    lblRestoreLocation.Location = new System.Drawing.Point(205, 170);
                    lblAssignRedirectLocation.Location = new System.Drawing.Point(205, 170);

                    pnlbuttons.Location = new System.Drawing.Point(7, 238);

                    lblWarning.Location = new Point(14, 285);

                    lineB.Y1 = 309;
                    lineB.Y2 = 309;
                    lineL.Y2 = 310;
                    lineR.Y2 = 310;
                    this.Height = 310;

                    dtpFrom.Location = new Point(208, 109);
                    lblDtFrom.Location = new Point(14, 115);

                }
                else if (cmbDate.SelectedIndex == 4 && cmbBkupLocation.SelectedIndex == 0)
                {

                    lblDtTo.Visible = true;
                    lblDtFrom.Visible = true;
                    dtpTo.Visible = true;
                    dtpFrom.Visible = true;

                    // Between Dates inserts the To picker row at Y 138, pushing the location and
                    // restore rows about 30 pixels lower than in the single-date layouts.
                    lblDtTo.Location = new Point(14, 144);
                    dtpTo.Location = new Point(208, 138);

                    cmbBkupLocation.Location = new Point(208, 167);
                    lblBcakupLoc.Location = new Point(14, 173);

                    lblrestoreloc.Location = new System.Drawing.Point(14, 203);
                    lblRestoreLocation.Location = new System.Drawing.Point(205, 203);
                    lblAssignRedirectLocation.Location = new System.Drawing.Point(205, 203);

                    pnlbuttons.Location = new System.Drawing.Point(7, 264);

                    lblWarning.Location = new Point(14, 311);

                    dtpFrom.Location = new Point(208, 109);
                    lblDtFrom.Location = new Point(14, 115);
                    lineB.Y1 = 334;
                    lineB.Y2 = 334;
                    lineL.Y2 = 335;
                    lineR.Y2 = 335;
                    this.Height = 335;

                }
                else if (cmbDate.SelectedIndex == 4 && cmbBkupLocation.SelectedIndex == 2)
                {

                    lblDtTo.Visible = true;
                    lblDtFrom.Visible = true;
                    dtpTo.Visible = true;
                    dtpFrom.Visible = true;

                    lblDtTo.Location = new Point(14, 144);
                    dtpTo.Location = new Point(208, 138);

                    cmbBkupLocation.Location = new Point(208, 167);
                    lblBcakupLoc.Location = new Point(14, 173);

                    lblrestoreloc.Location = new System.Drawing.Point(14, 203);
                    lblRestoreLocation.Location = new System.Drawing.Point(205, 203);
                    lblAssignRedirectLocation.Location = new System.Drawing.Point(205, 203);

                    pnlbuttons.Location = new System.Drawing.Point(7, 264);

                    lblWarning.Location = new Point(14, 311);

                    dtpFrom.Location = new Point(208, 109);
                    lblDtFrom.Location = new Point(14, 115);
                    lineB.Y1 = 334;
                    lineB.Y2 = 334;
                    lineL.Y2 = 335;
                    lineR.Y2 = 335;
                    this.Height = 335;

                    lblHaveadisklocation.Location = new Point(lblRestoreLocation.Location.X, lblRestoreLocation.Location.Y + 25);
                    lblHaveADiskLoc.Location = new Point(lblrestoreloc.Location.X, lblrestoreloc.Location.Y + 25);

                }
                else if (cmbDate.SelectedIndex == 4 && (cmbBkupLocation.SelectedIndex == 4 || cmbBkupLocation.SelectedIndex == 3 || cmbBkupLocation.SelectedIndex == 1))
                {

                    // With Between Dates and Cloud, Local or Server selected, the Have-a-Disk path
                    // is cleared as well as hidden.
                    lblDtTo.Visible = true;
                    lblDtFrom.Visible = true;
                    dtpTo.Visible = true;
                    dtpFrom.Visible = true;

                    lblDtTo.Location = new Point(14, 144);
                    dtpTo.Location = new Point(208, 138);

                    cmbBkupLocation.Location = new Point(208, 167);
                    lblBcakupLoc.Location = new Point(14, 173);

                    lblrestoreloc.Location = new System.Drawing.Point(14, 203);
                    lblRestoreLocation.Location = new System.Drawing.Point(205, 203);
                    lblAssignRedirectLocation.Location = new System.Drawing.Point(205, 203);

                    pnlbuttons.Location = new System.Drawing.Point(7, 264);

                    lblWarning.Location = new Point(14, 311);

                    dtpFrom.Location = new Point(208, 109);
                    lblDtFrom.Location = new Point(14, 115);
                    lineB.Y1 = 334;
                    lineB.Y2 = 334;
                    lineL.Y2 = 335;
                    lineR.Y2 = 335;
                    this.Height = 335;

                    Manager.strHaveDiskPath = "";
                    lblHaveADiskLoc.Visible = false;
                    lblHaveadisklocation.Visible = false;
                    lblHaveadisklocation.Text = "";
                }
                else if (cmbDate.SelectedIndex != 4 && cmbDate.SelectedIndex != 0 && cmbBkupLocation.SelectedIndex == 2)
                {

                    lblDtTo.Visible = false;
                    lblDtFrom.Visible = true;
                    dtpTo.Visible = false;
                    dtpFrom.Visible = true;

                    cmbBkupLocation.Location = new Point(208, 138);
                    lblBcakupLoc.Location = new Point(14, 144);

                    lblrestoreloc.Location = new System.Drawing.Point(14, 170);
                    lblRestoreLocation.Location = new System.Drawing.Point(205, 170);
                    lblAssignRedirectLocation.Location = new System.Drawing.Point(205, 170);

                    pnlbuttons.Location = new System.Drawing.Point(7, 238);

                    lblWarning.Location = new Point(14, 285);

                    lineB.Y1 = 309;
                    lineB.Y2 = 309;
                    lineL.Y2 = 310;
                    lineR.Y2 = 310;
                    this.Height = 310;
                    dtpFrom.Location = new Point(208, 109);
                    lblDtFrom.Location = new Point(14, 115);

                    // The restore row is at Y 170 here, so the Have-a-Disk labels go to Y 195.
                    lblHaveadisklocation.Location = new Point(lblRestoreLocation.Location.X, lblRestoreLocation.Location.Y + 25);
                    lblHaveADiskLoc.Location = new Point(lblrestoreloc.Location.X, lblrestoreloc.Location.Y + 25);
                }
                else if (cmbDate.SelectedIndex != 4 && cmbDate.SelectedIndex != 0 && cmbBkupLocation.SelectedIndex != 2)
                {

                    lblDtTo.Visible = false;
                    lblDtFrom.Visible = true;
                    dtpTo.Visible = false;
                    dtpFrom.Visible = true;

                    cmbBkupLocation.Location = new Point(208, 138);
                    lblBcakupLoc.Location = new Point(14, 144);

                    lblrestoreloc.Location = new System.Drawing.Point(14, 170);
                    lblRestoreLocation.Location = new System.Drawing.Point(205, 170);
                    lblAssignRedirectLocation.Location = new System.Drawing.Point(205, 170);

                    pnlbuttons.Location = new System.Drawing.Point(7, 238);

                    lblWarning.Location = new Point(14, 285);

                    lineB.Y1 = 309;
                    lineB.Y2 = 309;
                    lineL.Y2 = 310;
                    lineR.Y2 = 310;
                    this.Height = 310;
                    dtpFrom.Location = new Point(208, 109);
                    lblDtFrom.Location = new Point(14, 115);

                    lblHaveadisklocation.Location = new Point(lblRestoreLocation.Location.X, lblRestoreLocation.Location.Y + 25);
                    lblHaveADiskLoc.Location = new Point(lblrestoreloc.Location.X, lblrestoreloc.Location.Y + 25);
                }

                ControlStyle();
            }
            catch (Exception)
            {
            }
        }       
        #endregion INITIATE

        #region Functions
        /// <summary>
        /// Offers to resume files still marked from an earlier restore, only when
        /// Filters.Restore_All is false. Yes loads the saved filters and counters and opens
        /// RestoreProgress. No clears the marks: for SQL Server in multicore mode it drops the
        /// temporary databases listed in RTemp and F_RBBACKUP and empties RTemp, then deletes the
        /// resume INI files and resets the Catalog and SetNames flags, on a worker thread unless
        /// Manager.RUN_Via_SourceCode is set.
        /// </summary>
        private void show_Resume_Prompt()
        {
            try
            {
                Manager.WriteLog("Calling show_Resume_Prompt()...");
                if (!Filters.Restore_All)
                {
                    if (bLoadCustom)
                    {
                        sMsg1 = getcultureText(langfile, "GarleVik", "Msg1", "You have some files marked for Restore, Do you want to load those files?");
                        sMsg2 = getcultureText(langfile, "GarleVik", "Msg2", "Resume Restore");
                    }
                    else
                    {
                        sMsg1 = "You have some files marked for Restore, Do you want to load those files?";
                        sMsg2 = "Resume Restore";
                    }

                    if (MessageBox.Show(sMsg1, sMsg2, MessageBoxButtons.YesNo)
                    == System.Windows.Forms.DialogResult.Yes)
                    {
                        Manager.IsDataResumeRestore = true;

                        // RestoreAll_Activated hides the form on every activation from now on, so
                        // only the progress window shows.
                        bHideRestoreAllUI = true;
                        Application.DoEvents();

                        get_Resume_Info();
                        // Counts are derived from the Catalog marks only outside multicore mode.
                        if(!Filters.USE_MULTICORE)
                            get_Restored_Info();
                        RestoreProgress frmRestore = new RestoreProgress();
                        frmRestore.Show();                        
                    }
                    else
                    {
                        if (bLoadCustom)
                            AddStatus(getcultureText(langfile, "GarleVik", "statusMSG1", "Reset Marked Files") + "...");
                        else
                            AddStatus("Reset Marked Files...");

                        if (DBConn.DB_Type == (int)DB_TYPE.SQL && Filters.USE_MULTICORE)
                        {
                            string sQry = "";
                            int iRecCount = 0;
                            get_RTemp_Info();
                            if (Manager.lstRTemp.Count > 0)
                            {
                                // Each DROP runs in its own try so one failing database does not
                                // stop the others.
                                foreach(RTemp r in Manager.lstRTemp)
                                {
                                    try
                                    {
                                        sQry = "DROP DATABASE " + r.DBName + ";";
                                        iRecCount = set_Data(sQry);
                                    }
                                    catch(Exception ex)
                                    {
                                        Manager.WriteLog("Excp(show_Resume_Prompt) - " + ex.Message.ToString(), 0);
                                    }
                                }
                            }

                            sQry = "DROP DATABASE F_RBBACKUP;";
                            iRecCount = set_Data(sQry);

                            sQry = "DELETE FROM [RBBACKUP].dbo.[RTemp];";
                            iRecCount = set_Data(sQry);
                        }

                        delete_ResumeRestoreINI();
                        Application.DoEvents();
                        
                        // The reset can take long on a large Catalog, so it runs on thMain to keep
                        // the form responsive; set_Data is then called from that thread.
                        if (!Manager.RUN_Via_SourceCode)
                        {
                            thMain = new Thread(() => Reset_Marked_Files());
                            thMain.Start();
                        }
                        else
                            Reset_Marked_Files();
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(show_Resume_Prompt) - " + ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Deletes ResumeRestore.ini from &lt;Windows drive&gt;\Temp and from the program folder;
        /// each location is tried separately so an error on one still lets the other be removed.
        /// </summary>
        private void delete_ResumeRestoreINI()
        {
            try
            {
                // windir C:\Windows gives C:, so the first file checked is
                // C:\Temp\ResumeRestore.ini.
                string sDrive = Environment.GetEnvironmentVariable("windir").Substring(0, 2);
                string filename = Manager.AppendBS(sDrive + "\\Temp") + @"ResumeRestore.ini";
        
                if(File.Exists(filename))
                {
                    Manager.WriteLog("DELETING - " + filename);
                    File.Delete(filename);
                }
                      
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(delete_ResumeRestoreINI) - " + ex.Message.ToString(), 0);
            }
            try
            {
                string filename = AppendBS(Application.StartupPath) + @"ResumeRestore.ini";

                if (File.Exists(filename))
                {
                    Manager.WriteLog("DELETING - " + filename);
                    File.Delete(filename);
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(delete_ResumeRestoreINI) - " + ex.Message.ToString(), 0);
            }
        }
        /// <summary>
        /// Loads RBBACKUP.dbo.RTEMP into RTemp objects, replacing NULL numbers with 0 and NULL
        /// names with an empty string. A row that fails to convert is logged and skipped.
        /// Manager.lstRTemp is replaced only when at least one row converted, so an empty result
        /// leaves the previous list in place.
        /// </summary>
        private void get_RTemp_Info()
        {
            try
            {
                Manager.WriteLog("CALLING get_RTemp_Info()...");

                string sQry = "SELECT [SNo], [DBName], [TableName], ID_From, ID_To, RecordsCount, RecordsSize,  RestoredCount, RestoredSize, [Status] FROM RBBACKUP.dbo.RTEMP";
                Manager.WriteLog("sQuery - " + sQry);
                DataTable dtRTemp = get_Data(sQry);
                List<RTemp> lstRTemp = new List<RTemp>();

                if (dtRTemp != null)
                {
                    Manager.WriteLog("dtRTemp.Count - " + dtRTemp.Rows.Count);
                    if (dtRTemp.Rows.Count > 0)
                    {
                        for (int i = 0; i < dtRTemp.Rows.Count; i++)
                        {
                            try
                            {
                                // Convert.ToInt64 of DBNull throws, hence the DBNull test before
                                // each conversion.
                                long lSNo = Convert.ToInt64(dtRTemp.Rows[i]["SNo"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[i]["SNo"]));
                                string sDBName = Convert.ToString(dtRTemp.Rows[i]["DBName"] == DBNull.Value ? "" : Convert.ToString(dtRTemp.Rows[i]["DBName"]));
                                string sTName = Convert.ToString(dtRTemp.Rows[i]["TableName"] == DBNull.Value ? "" : Convert.ToString(dtRTemp.Rows[i]["TableName"])); 
                                long lFrom = Convert.ToInt64(dtRTemp.Rows[i]["ID_From"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[i]["ID_From"]));
                                long lTo = Convert.ToInt64(dtRTemp.Rows[i]["ID_To"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[i]["ID_To"]));
                                long lCount = Convert.ToInt64(dtRTemp.Rows[i]["RecordsCount"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[i]["RecordsCount"]));
                                long lSize = Convert.ToInt64(dtRTemp.Rows[i]["RecordsSize"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[i]["RecordsSize"]));
                                long lRCount = Convert.ToInt64(dtRTemp.Rows[i]["RestoredCount"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[i]["RestoredCount"]));
                                long lRSize = Convert.ToInt64(dtRTemp.Rows[i]["RestoredSize"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[i]["RestoredSize"]));
                                int iStatus = Convert.ToInt32(dtRTemp.Rows[i]["Status"] == DBNull.Value ? 0 : Convert.ToInt32(dtRTemp.Rows[i]["Status"]));
                                lstRTemp.Add(new RTemp
                                (
                                    lSNo,
                                    sDBName,
                                    sTName,

                                    lFrom,
                                    lTo,

                                    lCount,
                                    lSize,

                                    lRCount,
                                    lRSize,

                                    iStatus
                                ));
                            }
                            catch (Exception ex)
                            {
                                Manager.WriteLog("Excp(get_RTemp_Info-1) - " + ex.Message.ToString(), 0);
                            }
                        }
                    }
                }
                Manager.WriteLog("RTemp Count - (" + dtRTemp.Rows.Count + "; " + lstRTemp.Count + ")");
                if (lstRTemp.Count > 0)
                {
                    Manager.lstRTemp = lstRTemp;
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(get_RTemp_Info) - " + ex.Message.ToString(), 0);
            }
        }
        /// <summary>
        /// Restores the filters and progress counters saved by set_Resume_Info. RestoreAll comes
        /// from BackupSetUp.ini, the rest from the resume INI that RestoreAll_Load made a full
        /// path. Dates are written with ToString and read with Convert.ToDateTime, both under the
        /// current culture, so resuming expects the same regional settings. A conversion failure
        /// stops reading at that key and is logged.
        /// </summary>
        private void get_Resume_Info()
        {
            try
            {
                Manager.WriteLog("Calling get_Resume_Info()...");
                if (!string.IsNullOrEmpty(Filters.ResumeRestore_INI))
                {
                    string fileName = AppendBS(System.Windows.Forms.Application.StartupPath) + Filters.ResumeRestore_INI;
                    // The full path held in Filters.ResumeRestore_INI is the name actually used.
                    fileName = Filters.ResumeRestore_INI;
                    if (File.Exists(fileName))
                    {
                        Filters.Restore_All = Convert.ToBoolean(GetIniFileString(Manager.BkupSetUp_INI_Path, Manager.ForceRestart_SectionName, "RestoreAll", "False"));
                        Filters.SearchString = GetIniFileString(fileName, Filters.ResumeRestore_Section_Name, "SearchString", "");
                        Filters.Backup_SetName = GetIniFileString(fileName, Filters.ResumeRestore_Section_Name, "SetName", "All");
                        string sBkupLoc = GetIniFileString(fileName, Filters.ResumeRestore_Section_Name, "BackupLoc", "0");
                        int iBkupLoc;
                        // A non-numeric BackupLoc keeps the current Filters.Backup_Location.
                        if (int.TryParse(sBkupLoc, out iBkupLoc))
                            Filters.Backup_Location = iBkupLoc;
                        Filters.HaveDisk_Location = GetIniFileString(fileName, Filters.ResumeRestore_Section_Name, "HaveDiskLoc", "");
                        Filters.Restore_Location = GetIniFileString(fileName, Filters.ResumeRestore_Section_Name, "RestoreLoc", "");
                        string sDateSearch = GetIniFileString(fileName, Filters.ResumeRestore_Section_Name, "DateSearch", "0");
                        Filters.Date_Search = Convert.ToInt32(sDateSearch);
                        // A disabled date search leaves the dates as they are; a range search also
                        // reads DateTo.
                        if(Filters.Date_Search != (int)DATE_SEARCH.DISABLED)
                        {
                            Filters.Date_From = Convert.ToDateTime(GetIniFileString(fileName, Filters.ResumeRestore_Section_Name, "DateFrom", DateTime.Now.ToString()));
                            if (Filters.Date_Search == (int)DATE_SEARCH.RANGE)
                                Filters.Date_To = Convert.ToDateTime(GetIniFileString(fileName, Filters.ResumeRestore_Section_Name, "DateTo", DateTime.Now.ToString()));
                        }
                        Filters.Most_Recent_Version = Convert.ToBoolean(GetIniFileString(fileName, Filters.ResumeRestore_Section_Name, "OMRV", "False"));                        
                        Counters.Files_Selected = Convert.ToInt32(GetIniFileString(fileName, Filters.ResumeRestore_Section_Name, "FilesSelected", "0"));
                        Counters.Bytes_Selected = Convert.ToDouble(GetIniFileString(fileName, Filters.ResumeRestore_Section_Name, "BytesSelected", "0"));
                        Counters.RES_Restore_Done_Count = Convert.ToInt32(GetIniFileString(fileName, Filters.ResumeRestore_Section_Name, "FilesSelected", "0"));
                        Counters.RES_Bytes_Restored = Convert.ToDouble(GetIniFileString(fileName, Filters.ResumeRestore_Section_Name, "BytesSelected", "0"));
                        // TimeSpan.Parse of the default "0" gives zero elapsed time; "01:30:00"
                        // gives an hour and a half.
                        Counters.RES_ElapsedTime = TimeSpan.Parse(GetIniFileString(fileName, Filters.ResumeRestore_Section_Name, "ElapsedTime", "0"));
                        Manager.WriteLog("Elapsed : " + Format_Time(Counters.RES_ElapsedTime));
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(get_Resume_Info) - " + ex.Message.ToString(),0);
            }
        }
        /// <summary>
        /// Reads restore options from BackupSetUp.ini in the program folder and stores its full
        /// path back in Manager.BkupSetUp_INI_Path. UseTempDB and UseMultiCore apply only to SQL
        /// Server, multicore only with the temp DB on; both stay false otherwise. GridBatchSize
        /// defaults to 500000, 0 keeps the current size, and the result is raised to at least
        /// Grid_PageSize: a page size of 1000 lifts a batch of 200 to 1000. A missing file leaves
        /// the path relative.
        /// </summary>
        private void get_BackupSetUpINI_Info()
        {
            try
            {
                Manager.WriteLog("Calling get_BackupSetUpINI_Info()...");
                if (!string.IsNullOrEmpty(Manager.BkupSetUp_INI_Path))
                {
                    string fileName = AppendBS(System.Windows.Forms.Application.StartupPath) + Manager.BkupSetUp_INI_Path;

                    if (File.Exists(fileName))
                    {
                        string sVal = "";
                        Manager.BkupSetUp_INI_Path = fileName;

                        Filters.USE_TEMP_DB = false; //SQL ONLY
                        Filters.USE_MULTICORE = false; //SQL ONLY
                        if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                        {
                            sVal = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "UseTempDB", "False");
                            if (!string.IsNullOrEmpty(sVal))
                            {
                                // Any value other than false, ignoring case and spaces, turns the
                                // temp DB on.
                                if (sVal.Trim().ToLower() == "false")
                                    Filters.USE_TEMP_DB = false;
                                else
                                    Filters.USE_TEMP_DB = true;
                            }


                            if (Filters.USE_TEMP_DB)
                            {
                                sVal = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "UseMultiCore", "False");
                                if (!string.IsNullOrEmpty(sVal))
                                {
                                    // Multicore, unlike the temp DB, is on only for the word true.
                                    if (sVal.Trim().ToLower() == "true")
                                        Filters.USE_MULTICORE = true;
                                    else
                                        Filters.USE_MULTICORE = false;
                                }
                            }
                        }


                        // GridBatchSize is read whatever the DB type; a non-numeric value throws
                        // and is logged by the catch.
                        sVal = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "GridBatchSize", "500000");
                        if (sVal != "0")
                            Manager.Grid_BatchSize = Convert.ToInt32(sVal);

                        if (Manager.Grid_BatchSize < Manager.Grid_PageSize)
                            Manager.Grid_BatchSize = Manager.Grid_PageSize;
                    }
                    else
                        Manager.WriteLog("File not exist - " + fileName);
                }

                Manager.WriteLog("USE_TEMP_DB   : " + Filters.USE_TEMP_DB.ToString());
                Manager.WriteLog("USE_MULTICORE : " + Filters.USE_MULTICORE.ToString());
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(get_BackupSetUpINI_Info) - " + ex.Message.ToString(), 0);
            }
        }
        /// <summary>
        /// Formats a span as days:hours:minutes:seconds, each at least two digits; 1 day, 2 h, 3
        /// min, 4 s gives 01:02:03:04.
        /// </summary>
        private string Format_Time(TimeSpan t)
        {
            string sFTime = "";
            try
            {
                sFTime = String.Format("{0:D2}:{1:D2}{2:D2}{3:D2}", t.Days, t.Hours, t.Minutes, t.Seconds);
                sFTime = String.Format("{0:D2}:{1:D2}:{2:D2}:{3:D2}", t.Days, t.Hours, t.Minutes, t.Seconds);
            }
            catch
            {
            }
            return sFTime;
        }
        /// <summary>
        /// Writes the current filters under the Resume section of the resume INI, the keys
        /// get_Resume_Info reads back, plus the restore log name. SearchString and HaveDiskLoc are
        /// written only when set, DateFrom and DateTo only when the date search needs them.
        /// </summary>
        private void set_Resume_Info()
        {
            try
            {
                Manager.WriteLog("Calling set_Resume_Info()...");
                string fileName = AppendBS(System.Windows.Forms.Application.StartupPath) + Filters.ResumeRestore_INI;
                if (File.Exists(fileName))
                { 
                }
                // IniFile gets the full path from Filters.ResumeRestore_INI, not the name built
                // above.
                IniFile MyIni = new IniFile(Filters.ResumeRestore_INI);

                MyIni.IniWriteValue(Filters.ResumeRestore_Section_Name, "RestoreAll", Filters.Restore_All.ToString());
                if (!string.IsNullOrEmpty(Filters.SearchString))
                    MyIni.IniWriteValue(Filters.ResumeRestore_Section_Name, "SearchString", Filters.SearchString);
                MyIni.IniWriteValue(Filters.ResumeRestore_Section_Name, "SetName", Filters.Backup_SetName);
                MyIni.IniWriteValue(Filters.ResumeRestore_Section_Name, "BackupLoc", Filters.Backup_Location.ToString());
                if (!string.IsNullOrEmpty(Filters.HaveDisk_Location))
                    MyIni.IniWriteValue(Filters.ResumeRestore_Section_Name, "HaveDiskLoc", Filters.HaveDisk_Location);
                MyIni.IniWriteValue(Filters.ResumeRestore_Section_Name, "RestoreLoc", Filters.Restore_Location);
                MyIni.IniWriteValue(Filters.ResumeRestore_Section_Name, "DateSearch", Filters.Date_Search.ToString());
                if(Filters.Date_Search != (int)DATE_SEARCH.DISABLED)
                {
                    MyIni.IniWriteValue(Filters.ResumeRestore_Section_Name, "DateFrom", Filters.Date_From.ToString());
                    if (Filters.Date_Search == (int)DATE_SEARCH.RANGE)
                        MyIni.IniWriteValue(Filters.ResumeRestore_Section_Name, "DateTo", Filters.Date_To.ToString());
                }                               
                MyIni.IniWriteValue(Filters.ResumeRestore_Section_Name, "OMRV",Filters.Most_Recent_Version.ToString());
                MyIni.IniWriteValue(Filters.ResumeRestore_Section_Name, "ElapsedTime", Filters.ElapsedTime.ToString());
                MyIni.IniWriteValue(Filters.ResumeRestore_Section_Name, "RestoreLogName", Manager.LogFile);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(set_Resume_Info) - " + ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Compares the total saved in the resume INI with what is still marked in Catalog
        /// ([Restore] 1 for SQL Server bits, -1 for Access Yes/No) to work out how much was
        /// restored already. With no saved total the marked files become the total; otherwise done
        /// = selected minus remaining. Example: 100 files selected and 40 still marked give 60
        /// done. Errors are ignored.
        /// </summary>
        private void get_Restored_Info()
        {
            try
            {
                string sQry = "SELECT Count(*) As [Files], Sum(OrigSize) As [Bytes] FROM [Catalog]  WHERE (([Restore] = 1) OR ([Restore] = -1))";
                Manager.WriteLog("sQuery - " + sQry);
                DataTable dtStrTemp = get_Data(sQry);

                if (dtStrTemp != null)
                {
                    if (dtStrTemp.Rows.Count > 0)
                    {
                        long lRemaFilesCount = 0;
                        double lRemaBytesCount = 0;

                        // Count(*) always has a value, but Sum is NULL when nothing is marked;
                        // that converts to an empty string and leaves 0.
                        string sResult = Convert.ToString(dtStrTemp.Rows[0]["Files"]);
                        if (!string.IsNullOrEmpty(sResult))
                            lRemaFilesCount = Convert.ToInt64(sResult);

                        sResult = Convert.ToString(dtStrTemp.Rows[0]["Bytes"]);
                        if (!string.IsNullOrEmpty(sResult))
                            lRemaBytesCount = Convert.ToInt64(sResult);

                        if (Counters.Files_Selected == 0)
                        {
                            Counters.Files_Selected = lRemaFilesCount;
                            Counters.Bytes_Selected = lRemaBytesCount;
                        }
                        else
                        {
                            Counters.RES_Restore_Done_Count = Counters.Files_Selected - lRemaFilesCount;
                            Counters.RES_Bytes_Restored = Counters.Bytes_Selected - lRemaBytesCount;
                            Manager.WriteLog("RES_Restore_Done_Count(gRI) - " + Counters.RES_Restore_Done_Count + " => Size: " + Counters.RES_Bytes_Restored);
                        }
                        
                    }
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// Fills the location combo as All, Cloud, Have a Disk, Local, Server; code elsewhere tests
        /// these indexes (2 Have a Disk, 1-3 skip server authentication), so the order must not
        /// change. Unlike BindDate, texts always go through the culture file with English defaults.
        /// </summary>
        private void BindBackupLocation()
        {
            try
            {
                cmbBkupLocation.Items.Clear();
                cmbBkupLocation.Items.Add(getcultureText(langfile, "GarleVik", "cmballloc", "All"));
                cmbBkupLocation.Items.Add(getcultureText(langfile, "GarleVik", "cmbcloud", "Cloud"));
                cmbBkupLocation.Items.Add(getcultureText(langfile, "GarleVik", "cmbhavedisk", "Have a Disk"));
                cmbBkupLocation.Items.Add(getcultureText(langfile, "GarleVik", "cmblocal", "Local"));
                cmbBkupLocation.Items.Add(getcultureText(langfile, "GarleVik", "cmbserver", "Server"));
                cmbBkupLocation.SelectedIndex = 0;

                cmbBkupLocation.DropDownWidth = ComboBoxDropDownWidth(cmbBkupLocation);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(BindBackupLocation) - " + ex.Message.ToString(), 0);
            }
        }
        
        /// <summary>
        /// Runs a SELECT and returns the first result table or null. A new connection is opened and
        /// disposed per call, and failures are logged, never thrown, so null means the query
        /// failed; Add_Dynamic_Table relies on this to detect a missing table. On SQL Server
        /// CommandTimeout 0 removes the time limit. A DB_Type other than Access or SQL Server also
        /// gives null.
        /// </summary>
        private DataTable get_Data(string sQuery)
        {
            Manager.WriteLog("CALLING get_Data()...");
            DataSet ds = new DataSet();
            
            try
            {
                Manager.WriteLog("QUERY - " + sQuery);
                if (DBConn.DB_Type == (int)DB_TYPE.Access)
                {
                    try
                    {
                        using (OleDbConnection objSQLConnection = new OleDbConnection(DBConn.Conn_String))
                        {

                            OleDbCommand objSQLCommand = new OleDbCommand(sQuery, objSQLConnection);

                            objSQLConnection.Open();
                            OleDbDataAdapter objSQLAdapter = new OleDbDataAdapter();
                            objSQLAdapter.SelectCommand = objSQLCommand;
                            objSQLAdapter.Fill(ds);

                            objSQLConnection.Close();
                            objSQLAdapter = null;
                            objSQLCommand = null;
                        }

                    }
                    catch (Exception ex)
                    { Manager.WriteLog("Excp(get_Data) - " + ex.Message.ToString(), 0); }
                }
                else if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                {
                    try
                    {


                        using (SqlConnection objSQLConnection = new SqlConnection(DBConn.Conn_String))
                        {

                            SqlCommand objSQLCommand = new SqlCommand(sQuery, objSQLConnection);
                            objSQLCommand.CommandTimeout = 0;
                            objSQLConnection.Open();
                            SqlDataAdapter objSQLAdapter = new SqlDataAdapter();
                            objSQLAdapter.SelectCommand = objSQLCommand;
                            objSQLAdapter.Fill(ds);

                            objSQLConnection.Close();
                            objSQLAdapter = null;
                            objSQLCommand = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(get_Data) - " + ex.Message.ToString(), 0);
                    }

                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(get_Data) - " + ex.Message.ToString(), 0);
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
        /// Executes a non-query statement and returns the affected row count, or 0 when it fails
        /// and the error is logged. ExecuteNonQuery returns -1 for statements such as CREATE, ALTER
        /// or DROP on SQL Server; that is mapped to 1 so callers can test greater than 0 for DDL
        /// and updates alike. DoEvents before and after keeps the form's messages pumping during
        /// long statements.
        /// </summary>
        private int set_Data(string sQuery)
        {

            Manager.WriteLog("CALLING set_Data()...");

            int iRecCount = 0;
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
                            using (OleDbConnection objSQLConnection = new OleDbConnection(DBConn.Conn_String))
                            {

                                OleDbCommand objSQLCommand = new OleDbCommand(sQuery, objSQLConnection);

                                objSQLConnection.Open();
                                iRecCount = objSQLCommand.ExecuteNonQuery();
                                Manager.WriteLog("Records Affected " + iRecCount.ToString());
                                objSQLConnection.Close();
                                objSQLCommand = null;
                            }

                        }
                        catch (Exception ex)
                        { Manager.WriteLog("Excp(set_Data) - " + ex.Message.ToString(), 0); }
                    }
                    else if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                    {
                        try
                        {
                            using (SqlConnection objSQLConnection = new SqlConnection(DBConn.Conn_String))
                            {

                                SqlCommand objSQLCommand = new SqlCommand(sQuery, objSQLConnection);
                                objSQLCommand.CommandTimeout = 0;
                                objSQLConnection.Open();
                                iRecCount = objSQLCommand.ExecuteNonQuery();
                                Manager.WriteLog("Records Affected " + iRecCount.ToString());
                                objSQLConnection.Close();
                                objSQLCommand = null;
                            }
                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp(set_Data) - " + ex.Message.ToString(), 0);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Manager.WriteLog("Excp(set_Data) - " + ex.Message.ToString(), 0);
                }
            }
            finally
            {

            }
            
            Application.DoEvents();

            if (iRecCount == -1)
                iRecCount = 1;

            return iRecCount;
        }
        /// <summary>
        /// Clears every restore mark in Catalog (1 for SQL Server, -1 for Access) and zeroes
        /// RStatus of all sets, so the next load finds nothing to resume.
        /// </summary>
        private void Reset_Marked_Files()
        {
            int iRecCount = 0;
            try
            {
                Manager.WriteLog("Calling Reset_Marked_Files()...");
                
                string sQry = "UPDATE [CATALOG] SET [RESTORE] = 0 WHERE (([RESTORE] = 1) OR ([RESTORE] = -1))";
                iRecCount = set_Data(sQry);

                sQry = "UPDATE [SETNAMES] SET [RStatus] = 0";
                iRecCount = set_Data(sQry);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Reset_Marked_Files) - " + ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Registers the zip DLL kept in the common RBS folder. On 64-bit Windows the DLL comes
        /// from Program Files (x86) and the 32-bit regsvr32 under SysWOW64 is used; otherwise
        /// Program Files and System32\regsvr32. A missing regsvr32 is logged; the DLL's presence is
        /// not checked here.
        /// </summary>
        private void RegisterXceed()
        {
            try
            {
                string sDLLPath = "";
                bool bFileExists = false;
                string sRegSVR32Path = "";
                if (Manager.Is64Bit == true)
                {
                    sDLLPath = "C:\\Program Files (x86)\\Common Files\\RBS\\";
                    sRegSVR32Path = Environment.GetEnvironmentVariable("windir") + "\\SysWOW64\\regsvr32.exe";
                }
                else
                {
                    sDLLPath = "C:\\Program Files\\Common Files\\RBS\\";
                    sRegSVR32Path = Environment.GetEnvironmentVariable("windir") + "\\System32\\regsvr32.exe";
                }

                if (File.Exists(sRegSVR32Path))
                    bFileExists = true;

                if (bFileExists)
                {
                    if (RunRegSvr32("XceedZip.dll", sDLLPath, sRegSVR32Path))
                    {
                        Manager.WriteLog("XceedZip dll registered successfully.",0);
                    }
                    else
                        Manager.WriteLog("XceedZip dll registeration failed.",0);
                }
                else
                    Manager.WriteLog("File not exists - " + sRegSVR32Path, 0);

            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(RegisterXceed) - " + ex.Message.ToString(),0);
            }
        }
        /// <summary>
        /// Runs regsvr32 silently (/s) on the quoted DLL path with no window and waits by reading
        /// its output to the end. It returns true whenever the process starts and that read
        /// finishes, since regsvr32's exit code is not read; a start failure is logged and gives
        /// false.
        /// </summary>
        private bool RunRegSvr32(string sFileName, string sFilePath, string sRegSvr32ExePath)
        {
            try
            {
                string sSwitch = "";
                ProcessStartInfo psi;
                Process p;
                bool bBSTPreUnDLL = false;

                if (bBSTPreUnDLL)
                {
                    sSwitch = "/s /u \"" + sFilePath + sFileName + "\"";
                }
                else
                {
                    // Quotes keep a path with spaces as one argument, giving for example /s
                    // "C:\Program Files\Common Files\RBS\<dll>".
                    sSwitch = "/s \"" + sFilePath + sFileName + "\"";
                }


                psi = new ProcessStartInfo(sRegSvr32ExePath, sSwitch);
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.UseShellExecute = false;

                if (Environment.OSVersion.Version.Major >= 6) // Windows Vista or higher
                {
                    psi.Verb = "runas";
                }

                p = Process.Start(psi);
                string tempOut = p.StandardOutput.ReadToEnd();

                return true;
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(RunRegSvr32) - " + ex.Message.ToString(),0);
                return false;
            }

        }
        /// <summary>
        /// Switches the fonts of the listed labels, combos, pickers and buttons between Regular
        /// (false) and Bold (true), creating new Font objects from the current ones; errors are
        /// ignored.
        /// </summary>
        public void EnableControls(bool bStatus)
        {
            Manager.WriteLog("Calling EnableControls() - " + bStatus.ToString());
            try
            {
                if(!bStatus)
                {
                    lblbackupset.Font = new Font(lblbackupset.Font, FontStyle.Regular);
                    cmbBackupset.Font = new Font(cmbBackupset.Font, FontStyle.Regular);

                    lblDate.Font = new Font(lblDate.Font, FontStyle.Regular);
                    cmbDate.Font = new Font(cmbDate.Font, FontStyle.Regular);

                    lblDtFrom.Font = new Font(lblDtFrom.Font, FontStyle.Regular);
                    dtpFrom.Font = new Font(dtpFrom.Font, FontStyle.Regular);

                    lblDtTo.Font = new Font(lblDtTo.Font, FontStyle.Regular);
                    dtpTo.Font = new Font(dtpTo.Font, FontStyle.Regular);

                    lblBcakupLoc.Font = new Font(lblBcakupLoc.Font, FontStyle.Regular);
                    cmbBkupLocation.Font = new Font(cmbBkupLocation.Font, FontStyle.Regular);

                    lblrestoreloc.Font = new Font(lblrestoreloc.Font, FontStyle.Regular);
                    lblRestoreLocation.Font = new Font(lblRestoreLocation.Font, FontStyle.Regular);

                    lblHaveADiskLoc.Font = new Font(lblHaveADiskLoc.Font, FontStyle.Regular);
                    lblHaveadisklocation.Font = new Font(lblHaveadisklocation.Font, FontStyle.Regular);

                    btnChangeLocation.Font = new Font(btnChangeLocation.Font, FontStyle.Regular);
                    btnNext.Font = new Font(btnNext.Font, FontStyle.Regular);
                    btnCancel.Font = new Font(btnCancel.Font, FontStyle.Regular);

                }
                else
                {
                    lblbackupset.Font = new Font(lblbackupset.Font, FontStyle.Bold);
                    cmbBackupset.Font = new Font(cmbBackupset.Font, FontStyle.Bold);

                    lblDate.Font = new Font(lblDate.Font, FontStyle.Bold);
                    cmbDate.Font = new Font(cmbDate.Font, FontStyle.Bold);

                    lblDtFrom.Font = new Font(lblDtFrom.Font, FontStyle.Bold);
                    dtpFrom.Font = new Font(dtpFrom.Font, FontStyle.Bold);

                    lblDtTo.Font = new Font(lblDtTo.Font, FontStyle.Bold);
                    dtpTo.Font = new Font(dtpTo.Font, FontStyle.Bold);

                    lblBcakupLoc.Font = new Font(lblBcakupLoc.Font, FontStyle.Bold);
                    cmbBkupLocation.Font = new Font(cmbBkupLocation.Font, FontStyle.Bold);

                    lblrestoreloc.Font = new Font(lblrestoreloc.Font, FontStyle.Bold);
                    lblRestoreLocation.Font = new Font(lblRestoreLocation.Font, FontStyle.Bold);

                    lblHaveADiskLoc.Font = new Font(lblHaveADiskLoc.Font, FontStyle.Bold);
                    lblHaveadisklocation.Font = new Font(lblHaveadisklocation.Font, FontStyle.Bold);

                    btnChangeLocation.Font = new Font(btnChangeLocation.Font, FontStyle.Bold);
                    btnNext.Font = new Font(btnNext.Font, FontStyle.Bold);
                    btnCancel.Font = new Font(btnCancel.Font, FontStyle.Bold);
                }

            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Reads only GridBatchSize from BackupSetUp.ini in the program folder, with the same 0 and
        /// page-size rules as get_BackupSetUpINI_Info.
        /// </summary>
        private void ReadValuesFromINI()
        {
            string sValue = "";
            try
            {
                string fileName = Path.Combine(System.Windows.Forms.Application.StartupPath, "BackupSetUp.ini");
                Manager.BkupSetUp_INI_Path = fileName;

                sValue = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "GridBatchSize", "500000");
                if (sValue != "0")
                    Manager.Grid_BatchSize = Convert.ToInt32(sValue);

                if (Manager.Grid_BatchSize < Manager.Grid_PageSize)
                    Manager.Grid_BatchSize = Manager.Grid_PageSize;

            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(ReadValuesFromINI) - " + ex.Message.ToString());
            }
        }
        /// <summary>
        /// Toggles the redirect: with none set it asks for a folder and stores it in Manager,
        /// Filters and, for client types, the registry; with one set it clears it. Cancelling the
        /// folder dialog resets the location combo to All and returns. The labels then show
        /// Original Location or the path, over 35 characters cut to 32 plus an ellipsis, and the
        /// button caption flips to offer the opposite action.
        /// </summary>
        private void UpdateRestoreLocation()
        {
            if (strRedirect == "")
            {
                if (DialogResult.OK == fldrRestore.ShowDialog())
                {
                    strRedirect = fldrRestore.SelectedPath;
                    Manager.strVMBackupPath = strRedirect; 
                    Manager.RestoreLocation = fldrRestore.SelectedPath;
                    Filters.Restore_Location = fldrRestore.SelectedPath;
                    if (Filters.RTYPE_CLIENT || Filters.RTYPE_CLIENT_RALL) SetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "RestoreFolder", fldrRestore.SelectedPath.ToString().Trim());
                }
                else
                {
                    cmbBkupLocation.SelectedIndex = 0;
                    return;
                }
            }
            else
            {
                strRedirect = "";
            }


            // After either branch an empty strRedirect means the original location, and client
            // types also blank the stored registry folder.
            if (strRedirect == "")
            {
                if (bLoadCustom)
                {
                    string val = GetIniFileString(langfile, "restore", "lblRedirect", "Restore to: Original Location");
                    lblRestoreLocation.Text = getcultureText(langfile, "NGRestore", "lblAssignRedirectLocation", "Original Location");
                    lblAssignRedirectLocation.Text = "Original Location";
                }
                else
                {
                    lblRestoreLocation.Text = "Original Location";
                    lblAssignRedirectLocation.Text = "Original Location";
                }
                if (Filters.RTYPE_CLIENT || Filters.RTYPE_CLIENT_RALL) SetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "RestoreFolder", "");
            }
            else
            {
                Manager.sDPathNew = strRedirect;
                Filters.Restore_Location = strRedirect;
                if (strRedirect.Length > 35)
                {
                    if (bLoadCustom)
                    {
                        lblAssignRedirectLocation.Text = strRedirect;
                        lblRestoreLocation.Text = strRedirect;
                    }
                    else
                    {
                        lblAssignRedirectLocation.Text = strRedirect;
                        lblRestoreLocation.Text = strRedirect;

                    }
                    // Only the shortened form stays in the display label; the assignment label
                    // keeps the full path that btnNext_Click reads.
                    lblRestoreLocation.Text = strRedirect.Substring(0, 32) + "...";

                }
                else
                {
                    if (bLoadCustom)
                    {
                        lblAssignRedirectLocation.Text = strRedirect;
                        lblRestoreLocation.Text = getcultureText(langfile, "NGRestore", "lblAssignRedirectLocation1", "Restore to:") + " " + strRedirect;
                    }
                    else
                    {
                        lblAssignRedirectLocation.Text = strRedirect;
                        lblRestoreLocation.Text = "Restore to: " + strRedirect;
                    }

                    lblRestoreLocation.Text = strRedirect;
                }
            }
            tooltipLocation.SetToolTip(lblRestoreLocation, strRedirect);
            // The caption follows the assignment label, which holds the literal English Original
            // Location whatever the culture.
            if (lblAssignRedirectLocation.Text == "Original Location")
            {
                if (bLoadCustom)
                    btnChangeLocation.Text = getcultureText(langfile, "GarleVik", "RA_btnChangeLocation", "Change Location");
                else
                    btnChangeLocation.Text = "Change Location";
            }
            else
            {
                if (bLoadCustom)
                    btnChangeLocation.Text = getcultureText(langfile, "GarleVik", "RA_btnChangeLOC", "Original Location");
                else
                    btnChangeLocation.Text = "Original Location";
            }

        }
        

        /// <summary>
        /// Reads a key through GetPrivateProfileString into a 1024-character buffer; longer values
        /// are cut, a missing file or key gives defaultValue, and an exception gives an empty
        /// string.
        /// </summary>
        private static string GetIniFileString(string iniFile, string category, string key, string defaultValue)
        {
            try
            {
                StringBuilder s = new StringBuilder(1024);
                GetPrivateProfileString(category, key, defaultValue, s, 1024, iniFile);
                return s.ToString();
            }
            catch (Exception )
            {
                return "";
            }
        }
        /// <summary>
        /// Copies the combo and picker values into Filters. Most_Recent_Version is always set;
        /// Original_Location becomes true only when Filters.Restore_Location is empty, so a folder
        /// chosen earlier through UpdateRestoreLocation or the config INI survives. The Have-a-Disk
        /// location is cleared unless index 2 is selected.
        /// </summary>
        private void set_Filter_Variables()
        {
            string sFilter = "";
            try
            {
                if (!string.IsNullOrEmpty(sFilter) || sFilter != "*.*")
                    Filters.SearchString = sFilter;

                Filters.Backup_SetName = cmbBackupset.Text.Trim();
                // Indexes are stored, not texts, so the numbers follow the order of
                // BindBackupLocation and BindDate.
                Filters.Backup_Location = cmbBkupLocation.SelectedIndex;
                Filters.Date_Search = cmbDate.SelectedIndex;
                Filters.Date_From = dtpFrom.Value;
                Filters.Date_To = dtpTo.Value;
                Filters.Most_Recent_Version = true;
                Filters.Original_Location = false;

                // A null Restore_Location is normalised to an empty string here.
                if (string.IsNullOrEmpty(Filters.Restore_Location))
                {
                    Filters.Original_Location = true;
                    Filters.Restore_Location = "";
                }

                if (cmbBkupLocation.SelectedIndex != 2)
                    Filters.HaveDisk_Location = "";

            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(set_Filter_Variables) - " + ex.Message.ToString(),0);
            }

        }

        /// <summary>
        /// Builds the catalog WHERE fragment from backup set and date filter joined with AND,
        /// storing the set and date parts separately in Manager. Dates are formatted en-US, quoted
        /// for SQL Server and wrapped in # for Access, and every [ then gets the alias C. (SQL
        /// Server) or FCL. (Access). Example on SQL Server with set 5 and After Date: "
        /// (C.[SetNameID] = 5) AND  (C.[DateStamp] &gt;='&lt;From midnight&gt;') ". An exception
        /// returns what was built so far.
        /// </summary>
        private string checkFilters()
        {
            string sRetVal = "";
            string sStrTemp, sStrTemp_SetName, sStrTemp_Date;

            try
            {
                sStrTemp = "";
                sStrTemp_SetName = "";
                sStrTemp_Date = "";


                // All maps to 0, meaning no set condition; otherwise SelectedValue is the SetID
                // bound through ValueMember, and IDs above 32767 throw in Convert.ToInt16.
                if (cmbBackupset.Text.Trim() == "All")
                    Manager.SetNameID = 0;
                else
                    Manager.SetNameID = Convert.ToInt16(cmbBackupset.SelectedValue);

                if (Manager.SetNameID > 0)
                    sStrTemp_SetName = " ([SetNameID] = " + Manager.SetNameID + ")";

                string sFDate, sTDate, sStartsDate, sTDT;

                sFDate = dtpFrom.Value.Date.ToString(cEnglishCulture);
                // The To bound is 23:59:59 on the To date and sStartsDate the same time on the
                // From date, so comparisons include the whole last day.
                sTDate = dtpTo.Value.Date.AddHours(23).AddMinutes(59).AddSeconds(59).ToString(cEnglishCulture);

                sStartsDate = dtpFrom.Value.Date.AddHours(23).AddMinutes(59).AddSeconds(59).ToString(cEnglishCulture);

                if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                {
                    sFDate = "'" + sFDate + "'";
                    sTDate = "'" + sTDate + "'";
                    sTDT = "'" + sStartsDate + "'";
                }
                else
                {
                    sFDate = "#" + sFDate + "#";
                    sTDate = "#" + sTDate + "#";
                    sTDT = "#" + sStartsDate + "#";
                }

                // 1 On Date: midnight to 23:59:59 of the From date. 2 Before Date: up to the end
                // of the From date. 3 After Date: from midnight of the From date. 4 Between: From
                // midnight to the end of the To date. 0 adds no date condition.
                switch (cmbDate.SelectedIndex)
                {
                    case 1:
                        //On Date
                        sStrTemp_Date = " (([DateStamp] >= " + sFDate + ")  AND ([DateStamp] <= " + sTDT + ")) ";
                        break;
                    case 2:
                        sStrTemp_Date = " ([DateStamp] <= " + sTDT + ") ";
                        break;
                    case 3:
                        sStrTemp_Date = " ([DateStamp] >=" + sFDate + ") ";
                        break;
                    case 4:
                        sStrTemp_Date = " (([DateStamp] >=" + sFDate + ") AND ([DateStamp] <= " + sTDate + "))";
                        break;
                    default:
                        sStrTemp_Date = "";
                        break;
                }

                string sMID;
                sMID = "";
                if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                    sMID = "SUBSTRING";
                else
                    sMID = "MID";

                sStrTemp = cmbBkupLocation.Text.Trim();
                Manager.Filters_Filename = "";


                Manager.Filters_SetName = "";
                if (!string.IsNullOrEmpty(sStrTemp_SetName))
                {
                    Manager.Filters_SetName = sStrTemp_SetName;
                    if (!string.IsNullOrEmpty(sRetVal))
                        sRetVal = sRetVal + " AND " + sStrTemp_SetName;
                    else
                        sRetVal = sStrTemp_SetName;
                }

                Manager.Filters_Date = "";
                if (!string.IsNullOrEmpty(sStrTemp_Date))
                {
                    Manager.Filters_Date = sStrTemp_Date;
                    if (!string.IsNullOrEmpty(sRetVal))
                        sRetVal = sRetVal + " AND " + sStrTemp_Date;
                    else
                        sRetVal = sStrTemp_Date;
                }

                Manager.Filters_BkupLoc = "";

                // Every opening bracket gets the alias, so the fragment fits a query that names
                // the catalog C or FCL.
                if (DBConn.DB_Type == (int)DB_TYPE.Access)
                    sRetVal = sRetVal.Replace("[", "FCL.[");
                else
                    sRetVal = sRetVal.Replace("[", "C.[");
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(checkFilters) - " + ex.Message.ToString());
            }
            return sRetVal;
        }
        #endregion Regestry Functions

        #region module forward logic
        /// <summary>
        /// Starts dragging the borderless form by its header with the left button; offset is the
        /// form's top-left minus the cursor's screen point. Example: form at (100, 100) and press
        /// at screen (150, 110) give offset (-50, -10).
        /// </summary>
        private void lblHeader_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isTopPanelDragged = true;

                Point pointStartPosition = this.PointToScreen(new Point(e.X, e.Y));
                offset = new Point();
                offset.X = this.Location.X - pointStartPosition.X;
                offset.Y = this.Location.Y - pointStartPosition.Y;
            }
            else
                isTopPanelDragged = false;
        }
        /// <summary>
        /// While dragging, the new top-left is the cursor's screen point plus offset: moving the
        /// cursor to (200, 160) with offset (-50, -10) puts the form at (150, 150).
        /// </summary>
        private void lblHeader_MouseMove(object sender, MouseEventArgs e)
        {
            if (isTopPanelDragged)
            {
                Point newPoint = pnltopPanel.PointToScreen(new Point(e.X, e.Y));
                newPoint.Offset(offset);
                Location = newPoint;
            }
        }
        /// <summary>
        /// Ends the drag so later moves no longer carry the form.
        /// </summary>
        private void lblHeader_MouseUp(object sender, MouseEventArgs e)
        {
            isTopPanelDragged = false;
        }
        /// <summary>
        /// Hover colours: filled background and white text on enter, white background and coloured
        /// text on leave; Cancel and Change Location follow the same pattern.
        /// </summary>
        private void btnNext_MouseEnter(object sender, EventArgs e)
        {
            btnNext.BackColor = Colors.BACK_COLOR_RGB;
            btnNext.Font = Colors.FONT_LABEL;
            btnNext.ForeColor = Colors.FORE_COLOR_WHITE;
        }
        private void btnNext_MouseLeave(object sender, EventArgs e)
        {

            btnNext.BackColor = Colors.BACK_COLOR_WHITE;
            btnNext.ForeColor = Colors.FORE_COLOR_RGB;
            btnNext.Font = Colors.FONT_LABEL;
        }
        private void btnCancel_MouseEnter(object sender, EventArgs e)
        {
            btnCancel.BackColor = Colors.BACK_COLOR_RGB;
            btnCancel.Font = Colors.FONT_LABEL;
            btnCancel.ForeColor = Colors.FORE_COLOR_WHITE;
        }
        private void btnCancel_MouseLeave(object sender, EventArgs e)
        {

            btnCancel.BackColor = Colors.BACK_COLOR_WHITE;
            btnCancel.ForeColor = Colors.FORE_COLOR_RGB;
            btnCancel.Font = Colors.FONT_LABEL;
        }
        /// <summary>
        /// Same drag start as the header label, for presses on the panel itself.
        /// </summary>
        private void pnltopPanel_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isTopPanelDragged = true;
                Point pointStartPosition = this.PointToScreen(new Point(e.X, e.Y));
                offset = new Point();
                offset.X = this.Location.X - pointStartPosition.X;
                offset.Y = this.Location.Y - pointStartPosition.Y;
            }
            else
            {
                isTopPanelDragged = false;
            }
        }
        private void pnltopPanel_MouseMove(object sender, MouseEventArgs e)
        {
            if (isTopPanelDragged)
            {
                Point newPoint = pnltopPanel.PointToScreen(new Point(e.X, e.Y));
                newPoint.Offset(offset);
                Location = newPoint;
            }
        }
        private void pnltopPanel_MouseUp(object sender, MouseEventArgs e)
        {
            isTopPanelDragged = false;
        }
        private void btnChangeLocation_MouseEnter(object sender, EventArgs e)
        {
            btnChangeLocation.BackColor = Colors.BACK_COLOR_RGB;
            btnChangeLocation.Font = Colors.FONT_LABEL;
            btnChangeLocation.ForeColor = Colors.FORE_COLOR_WHITE;
        }
        private void btnChangeLocation_MouseLeave(object sender, EventArgs e)
        {

            btnChangeLocation.BackColor = Colors.BACK_COLOR_WHITE;
            btnChangeLocation.ForeColor = Colors.FORE_COLOR_RGB;
            btnChangeLocation.Font = Colors.FONT_LABEL;
        }

        /// <summary>
        /// Access only: drops and recreates two views. FULLCATALOG joins Catalog to SetNames and,
        /// by a right join, to LongPaths256, keeping catalog rows without a long path, and keeps
        /// only Status 2 rows. FCLatest groups FULLCATALOG to one row per original file under the
        /// current date and set filters. Each part logs or ignores its errors and the next part
        /// still runs.
        /// </summary>
        private void Add_Dynamic_Views()
        {
            try
            {
                string sQry, sColumns;
                // DROP fails when the view is absent; set_Data logs that and returns 0, and the
                // CREATE still runs.
                sQry = "DROP VIEW FULLCATALOG";
                if (set_Data(sQry) > 0)
                    Manager.WriteLog("VIEW FULLCATALOG Dropped.");

                sColumns = ", [Catalog].[BBCatID] ";
                // OrigName is long folder, backslash and long file name when both exist, else
                // Filename; in Jet a + concatenation with NULL yields NULL, which IsNull then
                // detects.
                sQry = "SELECT [Catalog].[ID], [Catalog].[DateStamp], [Catalog].[SetNameID], [Catalog].[Extension], [Catalog].[File], [Catalog].[Restore], " +
                "[Catalog].[Status], [Catalog].[RStatus],  [Catalog].[Attributes], [Catalog].[Filename], [Catalog].[StoreMethod], [Catalog].[StoreName], [Catalog].[LongPathID], " +
                "[Catalog].[OrigSize], [Catalog].[PrepSize],  [Catalog].[TrfResult], [Catalog].[PrepResult], [Catalog].[Patch], [Catalog].[FullPFolder],  " +
                "IIf(IsNull(LongPaths256.[SourceFolder] + '\\' + LongPaths256.[SourceFile]), [Filename], LongPaths256.[SourceFolder] + '\\' + LongPaths256.[SourceFile]) AS OrigName,  " +
                "SetNames.[Name] AS SetName, [Catalog].[SubFolder], [Catalog].[EncryptMethod], [Catalog].[Plugin], [Catalog].[ModifiedDate], [Catalog].[PatchName], [Catalog].[DependentFolder], [Catalog].[DependentSN],  " +
                "[Catalog].[BackupLocation], [Catalog].[LPathID], [Catalog].[FileIndex], [Catalog].[BitBackupModule], [Catalog].[CloudBackupLocation], [Catalog].[S3ID], [Catalog].[DBXID], [Catalog].[ODID],  " +
                "[Catalog].[GDID], [Catalog].[OneDriveFileID], [Catalog].[GoogleDriveFileID], [Catalog].[SplitCount], [Catalog].[Split], LongPaths256.[SourceFolder], LongPaths256.[SourceFile],  [Catalog].[HyperVCatID] "+sColumns+
                " FROM SetNames  "+
                "INNER JOIN(LongPaths256 RIGHT JOIN[Catalog] ON LongPaths256.[LPathID] = [Catalog].[LPathID])  "+
                "ON SetNames.[ID] = [Catalog].[SetNameID]  "+
                "WHERE [Catalog].[Status] = 2";

                sQry = "CREATE VIEW FULLCATALOG AS " + sQry;
                if (set_Data(sQry) > 0)
                    Manager.WriteLog("VIEW FULLCATALOG Created.");
            }
            catch 
            { }

            try
            {
                string sQry;
                // Alias for FULLCATALOG inside FCLatest; the date fragment is rewritten with it.
                string sTemp = "FC.";
                
                
                string sDateQry = "";

                string sFDate, sTDate, sStartsDate;
                sFDate = dtpFrom.Value.Date.ToString(cEnglishCulture);
                sTDate = dtpTo.Value.Date.AddHours(23).AddMinutes(59).AddSeconds(59).ToString(cEnglishCulture);
                sStartsDate = dtpFrom.Value.Date.AddHours(23).AddMinutes(59).AddSeconds(59).ToString(cEnglishCulture);

                if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                {
                    sFDate = "'" + sFDate + "'";
                    sTDate = "'" + sTDate + "'";
                    sStartsDate = "'" + sStartsDate + "'";
                }
                else
                {
                    sFDate = "#" + sFDate + "#";
                    sTDate = "#" + sTDate + "#";
                    sStartsDate = "#" + sStartsDate + "#";
                }

                switch (cmbDate.SelectedIndex)
                {
                    case 1:
                        //On Date
                        sDateQry = " (([DateStamp] >= " + sFDate + ")  AND ([DateStamp] <= " + sStartsDate + ")) ";
                        break;
                    case 2:
                        sDateQry = " ([DateStamp] <= " + sStartsDate + ") ";
                        break;
                    case 3:
                        sDateQry = " ([DateStamp] >=" + sFDate + ") ";
                        break;
                    case 4:
                        sDateQry = " (([DateStamp] >=" + sFDate + ") AND ([DateStamp] <= " + sTDate + "))";
                        break;
                    default:
                        sDateQry = "";
                        break;
                }

                // The fragment is appended after Status = 2, for example AND  (FC.[DateStamp]
                // >=#<From midnight>#).
                if(!string.IsNullOrEmpty(sDateQry))
                    sDateQry = " AND "+sDateQry.Replace("[", sTemp + "[");

                sQry = "DROP VIEW FCLatest";
                if (set_Data(sQry) > 0)
                    Manager.WriteLog("VIEW FCLatest Dropped.");
                if (cmbBackupset.Text.Trim() == "All")
                    Manager.SetNameID = 0;
                else
                    Manager.SetNameID = Convert.ToInt16(cmbBackupset.SelectedValue);

                string sGroupBy;
                sGroupBy = " GROUP BY " + sTemp + "[OrigName]," + sTemp + "[SetNameID] ";
                sGroupBy = " GROUP BY " + sTemp + "[OrigName]," + sTemp + "[SetNameID]," + sTemp + "[LPathID] ";
                // For All, rows group by original name, long-path ID and HyperVCatID; for one set,
                // by name, set and long-path ID.
                if (Manager.SetNameID == 0)
                    sGroupBy = " GROUP BY " + sTemp + "[OrigName], " + sTemp + "[LPathID], " + sTemp + "[HyperVCatID] ";

                // For a single set the set condition is placed before GROUP BY so it lands in the
                // WHERE clause: with set 5 the tail reads AND FC.[SetNameID] = 5 GROUP BY ...
                if (Manager.SetNameID > 0)
                    sGroupBy = "AND " + sTemp + "[SetNameID] = " + Manager.SetNameID + sGroupBy + ", " + sTemp + "[SetNameID]";

                // Max gives the newest date and highest ID per group; First, a Jet aggregate,
                // takes the other columns from one row of the group, which need not be the row
                // with those maxima.
                sQry = "SELECT Max(" + sTemp + "[DateStamp]) AS [DateStamp], Max(" + sTemp + "[ID]) AS [ID], First(" + sTemp + "[OrigName]) AS [OrigName], " +
                " First(" + sTemp + "[SetNameID]) as [SetNameID], First(" + sTemp + "[Extension]) as [Extension], First(" + sTemp + "[File]) as [File], First(" + sTemp + "[Restore]) as [Restore], " +
                " First(" + sTemp + "[Status]) as [Status], First(" + sTemp + "[Attributes]) as [Attributes], First(" + sTemp + "[Filename]) as [Filename], " +
                " First(" + sTemp + "[StoreMethod]) as [StoreMethod], First(" + sTemp + "[StoreName]) as [StoreName], First(" + sTemp + "[LongPathID]) as [LongPathID], " +
                " First(" + sTemp + "[OrigSize]) as [OrigSize], First(" + sTemp + "[PrepSize]) as [PrepSize], First(" + sTemp + "[Patch]) as [Patch], First(" + sTemp + "[FullPFolder]) as [FullPFolder], " +
                " First(" + sTemp + "[SubFolder]) as [SubFolder], First(" + sTemp + "[EncryptMethod]) as [EncryptMethod], First(" + sTemp + "[Plugin]) as [Plugin], First(" + sTemp + "[PatchName]) as [PatchName], " +
                " First(" + sTemp + "[DependentFolder]) as [DependentFolder], First(" + sTemp + "[BackupLocation]) as [BackupLocation], First(" + sTemp + "[LPathID]) as [LPathID], " +
                " First(" + sTemp + "[BitBackupModule]) as [BitBackupModule], First(" + sTemp + "[CloudBackupLocation]) as [CloudBackupLocation], First(" + sTemp + "[S3ID]) as [S3ID], First(" + sTemp + "[DBXID]) as [DBXID], " +
                " First(" + sTemp + "[ODID]) as [ODID], First(" + sTemp + "[GDID]) as [GDID], First(" + sTemp + "[OneDriveFileID]) as [OneDriveFileID], First(" + sTemp + "[GoogleDriveFileID]) " +
                " as [GoogleDriveFileID], First(" + sTemp + "[SplitCount]) as [SplitCount], First(" + sTemp + "[Split]) as [Split], First(" + sTemp + "[BBCatID]) as [BBCatID], " +
                " First(" + sTemp + "[HyperVCatID]) as [HyperVCatID] FROM FullCatalog FC " +
                " WHERE " + sTemp + "[Status] = 2 " +sDateQry + sGroupBy;

                sQry = "CREATE VIEW FCLatest AS " + sQry;
                if (set_Data(sQry) > 0)
                    Manager.WriteLog("VIEW FCLatest Created.");
            }
            catch(Exception ex)
            {
                Manager.WriteLog("Excp(Add_Dynamic_Views) - " + ex.Message.ToString());
            }

        }

        private void lbtnMinimize_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            WindowState = FormWindowState.Minimized;
        }
        /// <summary>
        /// Asks for confirmation, closes the rExch2010 session if one exists, then kills every
        /// process named GarleVik and ends the program. Environment.Exit(0) ends the process, so
        /// the calls after it run only if it throws.
        /// </summary>
        private void lbtnClose_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            string message=string.Empty;
            if (bLoadCustom)
                message = getcultureText(langfile, "GarleVik", "Msg3", "Are you sure,do you want to close the restore window?");
            else
                message = "Are you sure,do you want to close the restore window?";
            DialogResult dialogResult = MessageBox.Show(message, RKey.PRODUCT_NAME, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (dialogResult == System.Windows.Forms.DialogResult.Yes)
            {
                try
                {
                    if (rExch2010 != null)
                    {
                        rExch2010.Close_RunSpace();
                    }
                }
                catch (Exception )
                { }
                // GetProcessesByName already filters on the name; the check inside the loop
                // repeats it.
                Process[] ps = null;
                 ps = Process.GetProcessesByName("GarleVik");
                foreach (Process p in ps)
                {
                    if(p.ProcessName == "GarleVik")
                    {
                        p.Kill();
                    }
                }
                ps = null;
                
                System.Windows.Forms.Application.ExitThread();
                System.Environment.Exit(0);
                System.Environment.Exit(Environment.ExitCode);
                System.Windows.Forms.Application.Exit();
                Close();
                
            }
        }
        private void lbtnMinimize_MouseEnter(object sender, EventArgs e)
        {
            lbtnMinimize.BackColor = Colors.BACK_COLOR_CONTROL_BOX_MOUSEOVER;
        }
        private void lbtnMinimize_MouseHover(object sender, EventArgs e)
        {
            lbtnMinimize.BackColor = Colors.BACK_COLOR_CONTROL_BOX_MOUSEOVER;
        }
        private void lbtnMinimize_MouseLeave(object sender, EventArgs e)
        {
            lbtnMinimize.BackColor = Colors.BACK_COLOR_CONTROL_BOX_MOUSELEAVE;
        }
        private void lbtnClose_MouseEnter(object sender, EventArgs e)
        {
            lbtnClose.BackColor = Colors.BACK_COLOR_CONTROL_BOX_MOUSEOVER;
        }

        #endregion

        /// <summary>
        /// Fires on each activation; once a resume was chosen it hides the form again so only
        /// RestoreProgress stays visible.
        /// </summary>
        private void RestoreAll_Activated(object sender, EventArgs e)
        {
            if(bHideRestoreAllUI)
                this.Hide();
        }

        private void lbtnClose_MouseLeave(object sender, EventArgs e)
        {
            lbtnClose.BackColor = Colors.BACK_COLOR_CONTROL_BOX_MOUSELEAVE;
        }
        
        private void lbtnClose_MouseHover(object sender, EventArgs e)
        {
            lbtnClose.BackColor = Colors.BACK_COLOR_CONTROL_BOX_MOUSEOVER;
        }

        /// <summary>
        /// Reads configuration from the config INI for disk, web and server restores instead of the
        /// registry: DB type and connection details, restore-type flags, Have-a-Disk root, log
        /// folder and level, server temp path, several switches and the log file name. For Access,
        /// DBPath holds the full .mdb path and is split: D:\Data\backup.mdb gives folder D:\Data
        /// and name backup.mdb. A missing file only logs.
        /// </summary>
        private void get_ConfigDB_INI_Info()
        {
            try
            {
                if (!string.IsNullOrEmpty(Filters.INI_ConfigDB))
                {
                    string fileName = Filters.INI_ConfigDB;
                    if (File.Exists(fileName))
                    {
                        DBConn.DB_Name_OLDB = "backup.mdb";
                        DBConn.DB_Name_SQL = "RBBACKUP";
                        // A non-numeric DBType throws here and stops the reading through the
                        // catch.
                        DBConn.DB_Type = Convert.ToInt32(GetIniFileString(fileName, Filters.INI_ConfigDB_Section, "DBType", "0"));
                        DBConn.RType = GetIniFileString(fileName, Filters.INI_ConfigDB_Section, "RType", "");
                        DBConn.ROOT_Folder = GetIniFileString(fileName, Filters.INI_ConfigDB_Section, "Root", "");
                        DBConn.IsLocal = GetIniFileString(fileName, Filters.INI_ConfigDB_Section, "IsLocal", "");
                        if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                        {
                            DBConn.DB_Name_SQL = GetIniFileString(fileName, Filters.INI_ConfigDB_Section, "DBName", "");
                            DBConn.DB_Server = GetIniFileString(fileName, Filters.INI_ConfigDB_Section, "DBServer", "");
                            DBConn.DB_User = GetIniFileString(fileName, Filters.INI_ConfigDB_Section, "DBUser", "");
                            DBConn.DB_Pass = GetIniFileString(fileName, Filters.INI_ConfigDB_Section, "DBPass", "");
                        }
                        else
                        {
                            DBConn.DB_Path = GetIniFileString(fileName, Filters.INI_ConfigDB_Section, "DBPath", "");
                            if (!string.IsNullOrEmpty(DBConn.DB_Path))
                            {
                                DBConn.DB_Name_OLDB = Path.GetFileName(DBConn.DB_Path);
                                DBConn.DB_Path = Path.GetDirectoryName(DBConn.DB_Path);
                            }

                            DBConn.DB_Name_SQL = "";
                            DBConn.DB_Server = "";
                            DBConn.DB_User = "";
                            DBConn.DB_Pass = "";
                        }

                        Filters.RTYPE_CLIENT = false;
                        Filters.RTYPE_CLIENT_RALL = false;
                        Filters.RTYPE_WEB = false;
                        Filters.RTYPE_DISK = false;
                        Filters.RTYPE_SERVER = false;
                        // RType web, disk or ser picks one flag; anything else leaves all five
                        // cleared. IsLocal true then forces disk and server on and web off,
                        // whatever RType said.
                        if (DBConn.RType.ToLower() == "web")
                            Filters.RTYPE_WEB = true;
                        else if (DBConn.RType.ToLower() == "disk")
                            Filters.RTYPE_DISK = true;
                        else if (DBConn.RType.ToLower() == "ser")
                            Filters.RTYPE_SERVER = true;

                        if (!string.IsNullOrEmpty(DBConn.IsLocal))
                        {
                            if (DBConn.IsLocal.ToLower() == "true")
                            {
                                Filters.RTYPE_WEB = false;
                                Filters.RTYPE_DISK = true;
                                Filters.RTYPE_SERVER = true;
                            }
                        }



                        // The INI's Root becomes the Have-a-Disk folder, which RestoreAll_Load
                        // uses to preselect that location.
                        RKey.HaveDisk_Folder = DBConn.ROOT_Folder;
                        
                        // Logs go to the database folder; RestoreAll_Load moves them next to the
                        // INI for disk and web types.
                        RKey.LOGFolder = DBConn.DB_Path;
                        string sValue = "";
                        RKey.LOG_LEVEL = 0;
                        try
                        {
                            sValue = GetIniFileString(fileName, Filters.INI_ConfigDB_Section, "LogLevel", "0");
                            if (!string.IsNullOrEmpty(sValue))
                                RKey.LOG_LEVEL = Convert.ToInt16(sValue);
                        }
                        catch { }

                        Manager.DLog = false;
                        sValue = GetIniFileString(fileName, Filters.INI_ConfigDB_Section, "DevLog", "False");
                        if (sValue.ToLower() == "true")
                            Manager.DLog = true;


                        try
                        {
                            // Without TempLoca the temp path is the startup folder minus its drive
                            // letter plus \Temp\RBackup, so it resolves on the current drive:
                            // D:\App gives \App\Temp\RBackup.
                            sValue = GetIniFileString(fileName, Filters.INI_ConfigDB_Section, "TempLoca", "");
                            if (!string.IsNullOrEmpty(sValue))
                                Filters.SERVER_TEMP_PATH = sValue;
                            else
                                Filters.SERVER_TEMP_PATH = System.Windows.Forms.Application.StartupPath.Substring(2)+ @"\Temp\RBackup";
                        }
                        catch { }
                        Manager.WriteLog("SERVER_TEMP_PATH : " + Filters.SERVER_TEMP_PATH, 0);

                        // ShowSearchPrompt stays on unless the value is false.
                        Manager.Show_Search_Prompt = true;
                        sValue = GetIniFileString(fileName, Filters.INI_ConfigDB_Section, "ShowSearchPrompt", "True");
                        if (!string.IsNullOrEmpty(sValue))
                        {
                            if (sValue.Trim().ToLower() == "false")
                                Manager.Show_Search_Prompt = false;
                            else
                                Manager.Show_Search_Prompt = true;
                        }
                        Manager.WriteLog("Show_Search_Prompt : " + Manager.Show_Search_Prompt.ToString(), 0);


                        Filters.REVERSE_SPLIT = true;
                        try
                        {
                            sValue = GetIniFileString(fileName, Filters.INI_ConfigDB_Section, "ReverseSplit", "True");
                            if (!string.IsNullOrEmpty(sValue))
                            {
                                if (sValue.Trim().ToLower() == "true")
                                    Filters.REVERSE_SPLIT = true;
                            }
                            Filters.REVERSE_SPLIT = true;
                        }
                        catch { }
                        Manager.WriteLog("REVERSE_SPLIT : " + Filters.REVERSE_SPLIT.ToString(), 0);


                        try
                        {
                            // UpdateFileIndex, like UpdateNulls below, is off unless set to
                            // something other than false.
                            Filters.UPDATE_FILEINDEX = false;
                            sValue = GetIniFileString(fileName, Filters.INI_ConfigDB_Section, "UpdateFileIndex", "False");
                            if (!string.IsNullOrEmpty(sValue))
                            {
                                if (sValue.Trim().ToLower() == "false")
                                    Filters.UPDATE_FILEINDEX = false;
                                else
                                    Filters.UPDATE_FILEINDEX = true;
                            }
                        }
                        catch { }
                        Manager.WriteLog("UPDATE_FILEINDEX : " + Filters.UPDATE_FILEINDEX.ToString(), 0);

                        try
                        {
                            Filters.UPDATE_NULL_VALUES = false;
                            sValue = GetIniFileString(fileName, Filters.INI_ConfigDB_Section, "UpdateNulls", "False");
                            if (!string.IsNullOrEmpty(sValue))
                            {
                                if (sValue.Trim().ToLower() == "false")
                                    Filters.UPDATE_NULL_VALUES = false;
                                else
                                    Filters.UPDATE_NULL_VALUES = true;
                            }
                        }
                        catch { }
                        Manager.WriteLog("UpdateNulls : " + Filters.UPDATE_NULL_VALUES.ToString(), 0);

                        Manager.WriteLog("ROOT_Folder : " + RKey.HaveDisk_Folder, 0);

                        try
                        {
                            // A RestoreLoc in the INI presets the restore folder, so
                            // set_Filter_Variables will not treat the restore as
                            // original-location.
                            sValue = GetIniFileString(fileName, Filters.INI_ConfigDB_Section, "RestoreLoc", "");
                            if (!string.IsNullOrEmpty(sValue))
                                Filters.Restore_Location = sValue;
                        }
                        catch { }
                        Manager.WriteLog("Restore_Location : " + Filters.Restore_Location, 0);

                        RKey.LOG_SIZE = 50;
                        Manager.LogLevel = RKey.LOG_LEVEL;

                        // An empty LogFile here leaves RestoreAll_Load to create the timestamped
                        // log.
                        Manager.LogFile = GetIniFileString(fileName, Filters.INI_ConfigDB_Section, "LogFile", "");
                    }
                    else
                    {
                        Manager.WriteLog("File not exists - " + Filters.INI_ConfigDB, 0);
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(get_ConfigDB_Info) - " + ex.Message.ToString(),0);
            }
        }

        /// <summary>
        /// Loads the first PREFERENCES row into Preferences, decrypting the FTP, server,
        /// authentication and override fields with DecryptString. A NULL EncCheck counts as 0; an
        /// unparsable one sets ENC_CHECK_ERR. Then the temp paths get defaults and trailing
        /// backslashes, and both patch-reference paths are made to end in a BitBackup folder unless
        /// they contain that word: D:\Ref becomes D:\Ref\BitBackup\. Query errors are ignored and
        /// only the defaults apply.
        /// </summary>
        private void get_Preferences_Info()
        {
            Manager.WriteLog("CALLING get_Preferences_Info()...");
            try
            {
                string sQry = "SELECT * FROM PREFERENCES";

                DataTable dtPreferences = get_Data(sQry);

                if (dtPreferences != null)
                {
                    if (dtPreferences.Rows.Count > 0)
                    {
                        Preferences.TempPath = Convert.ToString(dtPreferences.Rows[0]["TempPath"]);
                        Preferences.PatchRefPath = Convert.ToString(dtPreferences.Rows[0]["PatchRefPath"]);
                        Preferences.FTPLogin = DecryptString(Convert.ToString(dtPreferences.Rows[0]["FTPLogin"]));
                        Preferences.FTPPassword = DecryptString(Convert.ToString(dtPreferences.Rows[0]["FTPPassword"]));
                        Preferences.ServerURL = DecryptString(Convert.ToString(dtPreferences.Rows[0]["ServerURL"]));

                        
                        Preferences.FTPPort = Convert.ToString(dtPreferences.Rows[0]["FTPPort"]);
                        Preferences.Authentication = DecryptString(Convert.ToString(dtPreferences.Rows[0]["Authentication"]));
                        Preferences.FIBPatchRefPath = Convert.ToString(dtPreferences.Rows[0]["FIBTempPath"]);
                        // HowHeardLocks holds the lock flags that Switch reads character by
                        // character.
                        Preferences.HowHeardLocks = Convert.ToString(dtPreferences.Rows[0]["HowHeard"]);

                        Preferences.AdminOverridePassword = DecryptString(Convert.ToString(dtPreferences.Rows[0]["OverridePW"]));

                        try
                        {
                            Preferences.ENC_CHECK_ERR = false;
                            Preferences.ENC_CHECK = 0;
                            string sENCCheck = dtPreferences.Rows[0]["EncCheck"] != DBNull.Value ? Convert.ToString(dtPreferences.Rows[0]["EncCheck"]):"0";
                            if (!string.IsNullOrEmpty(sENCCheck))
                                Preferences.ENC_CHECK = Convert.ToInt16(sENCCheck);
                        }
                        catch (Exception)
                        {
                            Preferences.ENC_CHECK_ERR = true;
                        }



                    }
                }
            }
            catch (Exception)
            {
            }

            if (string.IsNullOrEmpty(Preferences.TempPath))
                Preferences.TempPath = @"C:\Temp\Rbackup\";

            if (!Preferences.TempPath.EndsWith("\\"))
                Preferences.TempPath += "\\";

            if (string.IsNullOrEmpty(Preferences.PatchRefPath))
                Preferences.PatchRefPath = @"C:\Temp\Rbackup\"; 

            if (string.IsNullOrEmpty(Preferences.FIBPatchRefPath))
                Preferences.FIBPatchRefPath = @"C:\Temp\Rbackup\";

            // Contains is case-sensitive, so a path holding bitbackup in lower case still gets
            // BitBackup\ appended.
            if (!Preferences.PatchRefPath.Contains("BitBackup"))
            {
                if (!Preferences.PatchRefPath.EndsWith("\\"))
                    Preferences.PatchRefPath = AppendBS(Preferences.PatchRefPath) + "BitBackup\\";
                else
                    Preferences.PatchRefPath += "BitBackup\\";
            }
            if (!Preferences.FIBPatchRefPath.Contains("BitBackup"))
            {
                if (!Preferences.FIBPatchRefPath.EndsWith("\\"))
                    Preferences.FIBPatchRefPath = AppendBS(Preferences.FIBPatchRefPath) + "BitBackup\\";
                else
                    Preferences.FIBPatchRefPath += "BitBackup\\";
            }

           
        }
        /// <summary>
        /// Encrypts with the DESBytes component; an empty input gives an empty string, and a
        /// failure is logged with the input length only and also returns an empty string.
        /// </summary>
        public static string EncryptString(string sIn)
        {
            string EncryptText=string.Empty;
            DESBytes.clsDESBytesClass clsDESBytes = new DESBytes.clsDESBytesClass();
            try{
           
                try
                {
                    if (sIn == "")
                        EncryptText = "";
                    else
                        EncryptText = clsDESBytes.EncryptBYTES(ref sIn);
                }
                catch (Exception ae)
                {
                    string bs;
                    bs = "Excp(EncryptString()). Ex. : " + ae.Message.ToString();
                    Manager.WriteLog(bs, 0);
                    Manager.WriteLog("EncryptString() => sIn length : " + (sIn == null ? 0 : sIn.Length), 0);
                }

            }
            finally {

            }
            return EncryptText;
        }
        /// <summary>
        /// Decrypts a stored value. Empty input returns empty. Input made only of hex digits goes
        /// to the DESBytes component; other text is treated as raw cipher characters, converted to
        /// hex with the key held in sKey, decrypted with CryptoSysAPI DES in ECB mode with no IV,
        /// turned back into text and stripped of trailing spaces and NUL padding. A null input
        /// makes the hex test throw; that and other failures log the input length and return empty.
        /// </summary>
        public string DecryptString(string sIn)
        {
            string bReturn="";
            char[] trimChars = { ' ', (char)0x0000 };
            try
            {
                DESBytes.clsDESBytesClass clsDESBytes = new DESBytes.clsDESBytesClass();
                string sKey = "YOUR_DES_KEY";

                if (sIn == "")
                {
                    return bReturn;
                }
                else
                {
                    if (OnlyHexInString(sIn))
                    {
                        bReturn = clsDESBytes.DecryptBYTES(ref sIn);
                    }
                    else
                    {
                        string sDecryptedText;
                        string sTemp = sIn;
                        string sTKey;
                        string sTCyphertext;
                        sTemp = sIn;

                        sTCyphertext = CryptoSysAPI.Cnv.ToHex(sTemp);
                        sTKey = CryptoSysAPI.Cnv.ToHex(sKey);

                        sDecryptedText = new string(' ', sTCyphertext.Length);
                        sDecryptedText = CryptoSysAPI.Des.Decrypt(sTCyphertext, sTKey, CryptoSysAPI.Mode.ECB, null);
                        string sPlainText;
                        sPlainText = CryptoSysAPI.Cnv.StringFromHex(sDecryptedText);
                        bReturn = sPlainText.TrimEnd(trimChars);
                    }
                }




            }
            catch (Exception ex)
            {
                if(string.IsNullOrEmpty(bReturn) || bReturn == "")
                {
                    Manager.WriteLog("Excp(DecryptString()). Ex : " + ex.Message.ToString(), 0);
                    Manager.WriteLog("DecryptString(). --> sIn length : " + (sIn == null ? 0 : sIn.Length), 0);
                }
                
            }
            return bReturn;
        }
        /// <summary>
        /// True when the whole string is hex digits, anchored at both ends by \A and \Z. Examples:
        /// 0A1F passes; 0x1F and an empty string do not. A null argument throws.
        /// </summary>
        private bool OnlyHexInString(string test)
        {

            // For C-style hex notation (0xFF) you can use @"\A\b(0[xX])?[0-9a-fA-F]+\b\Z"

            return Regex.IsMatch(test, @"\A\b[0-9a-fA-F]+\b\Z");
        }

        /// <summary>
        /// For each Google Drive entry (CloudType 2) in CloudDrive, writes its stored credential
        /// JSON to disk and checks for its token folder; without the folder it tells the user and
        /// runs GoogleDriveTestConnection. A failed query returns null and skips the loop; other
        /// errors are logged.
        /// </summary>
        public void WriteGdriveInfo()
        {
            string sQry = "";
            string sJsonFile = "";
            string sJsonText = "";
            string sCloudID = "";
            string sAccessKey = "";
            string sMsg = "";
            string sHead = "Restore";

            DataTable dtTempData = new DataTable();
            try
            {
                sQry = "SELECT [CloudID], [AccessKey], [GDriveJsonFile], [GDriveJsonText] FROM [CloudDrive] WHERE [CloudType] = 2";               
                dtTempData = get_Data(sQry);
                if (dtTempData != null)
                {
                    bool blResult = false;

                    if (dtTempData.Rows.Count > 0)
                    {
                        for (int i = 0; i < dtTempData.Rows.Count; i++)
                        {
                            sJsonFile = dtTempData.Rows[i]["GDriveJsonFile"] != DBNull.Value ? Convert.ToString(dtTempData.Rows[i]["GDriveJsonFile"]) : string.Empty;
                            sJsonText = dtTempData.Rows[i]["GDriveJsonText"] != DBNull.Value ? Convert.ToString(dtTempData.Rows[i]["GDriveJsonText"]) : string.Empty;
                            sCloudID = dtTempData.Rows[i]["CloudID"] != DBNull.Value ? Convert.ToString(dtTempData.Rows[i]["CloudID"]) : string.Empty;
                            sAccessKey = dtTempData.Rows[i]["AccessKey"] != DBNull.Value ? Convert.ToString(dtTempData.Rows[i]["AccessKey"]) : string.Empty;

                            // The JSON is written only when file name, text and cloud ID are all
                            // present.
                            if (!string.IsNullOrEmpty(sJsonFile) && !string.IsNullOrEmpty(sJsonText) && !string.IsNullOrEmpty(sCloudID))
                            {
                                CreateJsonFile(sJsonFile, sJsonText, sCloudID);
                            }

                            // The token path is a folder named <CloudID>_token.json under
                            // <startup>\Json; CreateJsonFile creates it, so the prompt appears
                            // only for rows without JSON data or when creating the folder failed.
                            if (Directory.Exists(AppendBS(Application.StartupPath) + AppendBS("Json") + AppendBS(sCloudID + "_token.json")))
                            {
                                blResult = true;
                            }
                            else
                            {
                                sMsg = "Enter the Google Drive details for \"" + sAccessKey + "\" to restore files from Google Drive";
                                System.Windows.Forms.MessageBox.Show(sMsg, sHead, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                blResult = GoogleDriveTestConnection(Convert.ToInt32(sCloudID));
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(WriteGdriveInfo()): " + ex.Message.ToString(), 0);
            }
        }
        /// <summary>
        /// Writes sJsonText to &lt;startup&gt;\Json\&lt;CloudID&gt;_token.json\&lt;sJsonFile&gt;,
        /// creating that folder first and replacing an existing file. Example: cloud 7 and
        /// cred.json give &lt;startup&gt;\Json\7_token.json\cred.json. If the folder cannot be
        /// created the write is skipped; other errors are logged.
        /// </summary>
        public void CreateJsonFile(string sJsonFile, string sJsonText, string CloudID)
        {
            string fileName = "";
            string strFolder = "";

            try
            {
                strFolder = AppendBS(Application.StartupPath) + AppendBS("Json") + AppendBS(CloudID + "_token.json");
                try
                {
                    if (!Directory.Exists(strFolder))
                    {
                        Directory.CreateDirectory(strFolder);
                    }
                }
                catch (Exception )
                {

                }

                if (Directory.Exists(strFolder))
                {
                    fileName = AppendBS(Application.StartupPath) + AppendBS("Json") + AppendBS(CloudID + "_token.json") + sJsonFile;

                    try
                    {
                        if (File.Exists(fileName))
                        {
                            File.Delete(fileName);
                        }
                    }
                    catch (Exception )
                    {

                    }

                    System.IO.File.WriteAllText(fileName, sJsonText);
                }

            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(CreateJsonFile()): " + ex.Message.ToString(), 0);
            }
        }
        /// <summary>
        /// Checks a Google Drive account end to end with the transfer plugin: creates the service,
        /// finds or creates a root folder named after Preferences.FTPLogin and a subfolder with
        /// _RBS appended, uploads a GUID-named text file from the temp path, downloads it into
        /// Temp\Cache, then deletes the file and subfolder on the drive and both local copies.
        /// Returns true only when every step succeeded; a failing step stops the chain, and
        /// exceptions are logged.
        /// </summary>
        public bool GoogleDriveTestConnection(int CloudID)
        {
            bool blResult = false;

            string sRootFile = "";
            string sSubFolder = ""; 
            string currTempFilePath = "";          
            string fileName = "";
            string strTempFile = "";

            rbTransferPlugins.rbTransferPlugin rbt = new rbTransferPlugins.rbTransferPlugin();
            try
            {

                // The plugin's settings are static, so they are set before each use and shared by
                // every plugin instance.
                rbTransferPlugins.rbTransferPlugin.ClientVersion = "(v" + Manager.VERSION + ") ";
                rbTransferPlugins.rbTransferPlugin.DebugLog = Manager.LogFile;
                rbTransferPlugins.rbTransferPlugin.BackupLog = Manager.LogFile;
                rbTransferPlugins.rbTransferPlugin.SessionLog = Manager.LogFile;
                rbTransferPlugins.rbTransferPlugin.LogLevel = Manager.LogLevel;
                rbTransferPlugins.rbTransferPlugin.LogSize = RKey.LOG_SIZE;
                rbTransferPlugins.rbTransferPlugin.GoogleDriveJasonName = CloudID + "_token.json";

                bool blGDSerice = rbt.CreateGoogleDriveService();

                if (blGDSerice)
                {
                    //Created Google Drive Service
                    Manager.WriteLog("Google Drive Serivce Creation Done");


                    sRootFile = rbt.GoogleDriveCheckFileOrFolderExists(Preferences.FTPLogin, true, "");
                    if (string.IsNullOrEmpty(sRootFile))
                    {
                        sRootFile = rbt.GoogleDriveCreateFolder(Preferences.FTPLogin, "");
                    }

                    if (!string.IsNullOrEmpty(sRootFile))
                    {
                        Manager.WriteLog("Google Drive Root Folder Creation Done");

                        //Text File Creation
                        Guid guidOutput = new Guid();
                        // A new GUID name keeps the test file from clashing with a leftover from
                        // an earlier run.
                        guidOutput = Guid.NewGuid();
                        strTempFile= guidOutput.ToString()+".txt";
                        currTempFilePath = AppendBS(Preferences.TempPath) + strTempFile;

                        // The file holds the UTF-8 bytes of Hello! then Test; GetBytes writes no
                        // byte-order mark even with the true flag.
                        using (System.IO.FileStream fs = System.IO.File.Create(currTempFilePath))
                        {
                            Byte[] title = new UTF8Encoding(true).GetBytes("Hello!");
                            fs.Write(title, 0, title.Length);

                            byte[] author = new UTF8Encoding(true).GetBytes("Test");
                            fs.Write(author, 0, author.Length);

                            fs.Close();
                            fs.Dispose();
                        }

                        //Create Sub Folder
                        sSubFolder = rbt.GoogleDriveCheckFileOrFolderExists(Preferences.FTPLogin + "_RBS", true, sRootFile);
                        if (string.IsNullOrEmpty(sSubFolder))
                            sSubFolder = rbt.GoogleDriveCreateFolder(Preferences.FTPLogin + "_RBS", sRootFile);

                        if (!string.IsNullOrEmpty(sSubFolder))
                            Manager.WriteLog("Google Drive Sub Folder Creation Done");

                        //Upload File
                        fileName = rbt.UploadFileToGoogleDriveTestConnection(sSubFolder, strTempFile, currTempFilePath, strTempFile);
                        if (!string.IsNullOrEmpty(fileName))
                        {
                            Manager.WriteLog("Google Drive File Upload Done");
                            string sCacheDir = AppendBS(Preferences.TempPath) + AppendBS("Cache") + strTempFile;

                            bool blDStatus = rbt.DownloadFileFromGoogleDrive(fileName, strTempFile, sCacheDir, strTempFile);

                            if (blDStatus)
                            {
                                Manager.WriteLog("Google Drive File Download Done");
                                // The first delete removes the uploaded file, the second the
                                // subfolder; the root folder stays on the drive.
                                bool blDFStatus = rbt.DeleteFileFromGoogleDrive(fileName, sCacheDir, strTempFile, strTempFile);

                                if (blDFStatus)
                                {
                                    Manager.WriteLog("Google Drive File Deletion Done");
                                    bool blSFStatus = rbt.DeleteFileFromGoogleDrive(sSubFolder, sCacheDir, strTempFile, strTempFile);

                                    if (blSFStatus)
                                    {
                                        Manager.WriteLog("Google Drive SubFolder Deletion Done");
                                        // Local copies are removed only on the fully successful
                                        // path; an earlier failed step leaves them in the temp
                                        // folder.
                                        if (File.Exists(currTempFilePath))
                                        {
                                            File.Delete(currTempFilePath);
                                        }

                                        if (File.Exists(sCacheDir))
                                        {
                                            File.Delete(sCacheDir);
                                        }
                                        Manager.WriteLog("Google Drive Test Connection Done");
                                        blResult = true;
                                    }
                                }
                            }
                        }


                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(GoogleDriveTestConnection()) - Ex : " + ex.Message.ToString(), 0);
            }
            return blResult;
        }

        /// <summary>
        /// Reads a one-character lock flag from Preferences.HowHeardLocks at the 1-based Index. The
        /// string must be longer than 20 characters; a flag of 1 or 2 gives true, anything else, a
        /// shorter string or an error gives false. Example: Index 6 on a string whose sixth
        /// character is 2 returns true.
        /// </summary>
        public static bool Switch(int Index)
        {
            bool Result = false;
            string sValue = "";
            try
            {
                try
                {
                    if (!string.IsNullOrEmpty(Preferences.HowHeardLocks))
                    {
                        if (Preferences.HowHeardLocks.Length > 20)
                        {
                            sValue = Mid(Preferences.HowHeardLocks, Index, 1);
                            if (sValue == "1" || sValue == "2")
                            {
                                Result = true;
                            }
                            else
                            {
                                Result = false;
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    Manager.WriteLog("Excp(Switch()) - Ex : " + ex.Message.ToString());
                }

            }
            finally
            {

            }

            return Result;
        }

        /// <summary>
        /// Clicking the shown Have-a-Disk path lets the user pick another folder; cancelling clears
        /// the location and returns the combo to All, which runs the location handler.
        /// </summary>
        private void lblHaveadisklocation_Click(object sender, EventArgs e)
        {
            try
            {
                
                if (DialogResult.OK == fldrRestore.ShowDialog())
                {
                    Manager.strHaveDiskPath = fldrRestore.SelectedPath;
                    Manager.HaveADiskLoc_RestoreAll = fldrRestore.SelectedPath;
                    Filters.HaveDisk_Location = fldrRestore.SelectedPath;

                    string tempPath = fldrRestore.SelectedPath;

                    lblHaveADiskLoc.Visible = true;
                    lblHaveadisklocation.Visible = true;

                    lblHaveadisklocation.Text = tempPath.Length > 40 ? tempPath.Substring(0, 32) + "..." : Manager.strHaveDiskPath;
                    tooltipLocation.SetToolTip(lblHaveadisklocation, Manager.strHaveDiskPath);

                    if (Filters.RTYPE_CLIENT || Filters.RTYPE_CLIENT_RALL) SetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "HaveDiskFolder", fldrRestore.SelectedPath);

                }
                else
                {
                    Manager.strHaveDiskPath = "";
                    lblHaveADiskLoc.Visible = false;
                    lblHaveadisklocation.Visible = false;
                    lblHaveadisklocation.Text = "";
                    Filters.HaveDisk_Location = "";
                    cmbBkupLocation.SelectedIndex = 0;
                }
                            
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 1-based substring through the Visual Basic Strings.Mid: Mid("abcdef", 2, 3) gives bcd. A
        /// start past the end gives an empty string, a start below 1 throws and the error is logged
        /// with the arguments, and null or empty input returns empty.
        /// </summary>
        public static string Mid(string param, int startIndex, int length)
        {
            string sResult = "";
            try
            {
                if (!string.IsNullOrEmpty(param))
                {
                    sResult = Microsoft.VisualBasic.Strings.Mid(param, startIndex, length);
                }

            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Mid()) - Ex : " + ex.Message.ToString());
                Manager.WriteLog("Mid() => param : " + param.ToString());
                Manager.WriteLog("Mid() => startIndex : " + startIndex.ToString());
                Manager.WriteLog("Mid() => length : " + length.ToString());
            }
            return sResult;
        }
    }
}
