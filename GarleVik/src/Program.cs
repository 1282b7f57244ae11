using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Reflection;

namespace GarleVik
{
    /// <summary>
    /// Picks one of two forms to run from the first command-line argument and a one-time INI file
    /// under the DR folder, after resetting the shared Filters flags and recording the assembly
    /// version in Manager.VERSION. Every exception during startup is caught and ignored, so a
    /// failure ends the program without a message.
    /// </summary>
    static class Program
    {
        #region Native Methods

        /// <summary>
        /// Binds to the Unicode (W) export directly, so the strings are marshalled as UTF-16 and
        /// the value is written into the caller's StringBuilder.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileStringW", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
        public static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnString, int nSize, string lpFilename);

        #endregion

        #region Main

        [STAThread]
        static void Main(string[] args)
        {
            // Both calls must run before the first window is created; Application.Run comes later
            // for that reason.
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            #region vars
            string ConfigDB = "";
            string RESTOREALL = "";
            #endregion
            try
            {
                // All mode flags are cleared first, so only the one set below is true when the
                // chosen form starts.
                Filters.INI_ConfigDB = "";
                Filters.RTYPE_CLIENT = false;
                Filters.RTYPE_CLIENT_RALL = false;
                Filters.RTYPE_SERVER = false;
                Filters.RTYPE_DISK = false;
                Filters.RTYPE_WEB = false;
                Filters.RTYPE_SERVER_RALL = false;

                if (args.Length > 0)
                {
                    // The argument is only a starting value; a present INI file overwrites it,
                    // even with an empty string when the key is missing.
                    ConfigDB = args[0];
                }

                #region Get Ini Details
                string RES_qINIPath;
                try
                {
                    // The path is the startup folder, then a DR subfolder, then ResetRControl.ini.
                    RES_qINIPath = Manager.AppendBS(System.Windows.Forms.Application.StartupPath) + Manager.AppendBS("DR") + "ResetRControl.ini";
                    if (File.Exists(RES_qINIPath))
                    {
                        // The ConfingDBini key name is read exactly as written. RestoreALL
                        // defaults to "False", so a missing key never selects the restore-all
                        // path.
                        ConfigDB = GetIniFileString(RES_qINIPath, "Login", "ConfingDBini", "");
                        RESTOREALL = GetIniFileString(RES_qINIPath, "Login", "RestoreALL", "False");
                        // After a one-second wait the file is deleted, so its settings apply to
                        // this launch only. A delete failure is swallowed, and the values already
                        // read are kept.
                        System.Threading.Thread.Sleep(1000);
                        System.IO.File.Delete(RES_qINIPath);
                    }
                }
                catch (Exception ex)
                {

                }
                #endregion
                // An empty value marks a client run. This includes an INI file that has no
                // ConfingDBini key.
                if (string.IsNullOrEmpty(ConfigDB))
                {
                    Filters.RTYPE_CLIENT = true;
                }

                try
                {
                    System.Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                    string sv = v.Major.ToString() + "." + v.Revision.ToString();
                    if (v.Build.ToString() != "0")
                        sv = v.Major.ToString() + "." + v.Revision.ToString() + "." + v.Build.ToString();
                    Manager.VERSION = sv;
                }
                catch
                {

                }

                // START THE APPLICATION
                if (ConfigDB.ToLower() != "ra" && !string.IsNullOrEmpty(ConfigDB))
                    Filters.INI_ConfigDB = ConfigDB;

                // The comparison ignores case, and "ra" takes precedence over the INI RestoreALL
                // setting. In the "ra" case, INI_ConfigDB stays empty because of the check above.
                if (ConfigDB.ToLower() == "ra")
                {
                    Filters.RTYPE_CLIENT_RALL = true;
                    System.Windows.Forms.Application.Run(new RestoreAll());
                }
                else if (RESTOREALL.ToLower() == "true")
                {
                    Filters.RTYPE_SERVER_RALL = true;
                    System.Windows.Forms.Application.Run(new RestoreAll());
                }
                else
                    System.Windows.Forms.Application.Run(new RestoreUI());

            }
            catch
            {

            }
        }

        /// <summary>
        /// Returns the key's value, or defaultValue when the API finds no such key. An exception
        /// yields an empty string instead of defaultValue.
        /// </summary>
        private static string GetIniFileString(string iniFile, string category, string key, string defaultValue)
        {
            try
            {
                // The API writes a null-terminated value into this 1024-character buffer, and
                // the buffer's text is that value: a stored value of "ra" returns "ra".
                StringBuilder tmpString = new StringBuilder(1024);
                // The returned character count is ignored, so a value longer than the buffer comes
                // back truncated.
                GetPrivateProfileString(category, key, defaultValue, tmpString, 1024, iniFile);
                return tmpString.ToString();
            }
            catch (Exception ex)
            {
                return "";
            }
        }
        #endregion

        /// <summary>
        /// Prefixes a space, the current local time and another space, then appends the line to
        /// sLogPath. For example, "x" becomes " &lt;now&gt; x". If the write fails, the error goes
        /// to Manager.WriteLog instead.
        /// </summary>
        public static void WriteFailedLog(string strMessage, string sLogPath)
        {
            try
            {
                strMessage = " " + DateTime.Now.ToString() + " " + strMessage;
                // The true argument opens the file for appending and creates it if it does not
                // exist.
                StreamWriter sWriter = new StreamWriter(sLogPath, true);
                sWriter.WriteLine(strMessage);
                sWriter.Flush();
                sWriter.Close();
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(WriteFailedLog) - " + ex.Message.ToString());
            }
        }
    }

    #region RegistryConst

    /// <summary>
    /// Holds the predefined root-key handles passed as hKey to RegOpenKeyEx. The private
    /// constructor prevents instances.
    /// </summary>
    public sealed class RegistryConst
    {
        private RegistryConst()
        {
        }

        /// <summary>
        /// This is the Win32 success code that the registry functions return.
        /// </summary>
        internal static int ERROR_SUCCESS = 0;

        public static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(unchecked((UInt32)0x80000002u));
        public static UIntPtr HKEY_CURRENT_USER = new UIntPtr(unchecked((UInt32)0x80000001u));
    }

    #endregion

    #region RegistryNativeMethods

    /// <summary>
    /// Declares the registry P/Invoke signatures. A key opened with RegOpenKeyEx comes back as an
    /// int, which is then passed to the query, enumeration and close calls.
    /// </summary>
    internal sealed class RegistryNativeMethods
    {
        private RegistryNativeMethods()
        {
        }

        // For RegOpenKeyEx

        [DllImport(@"Advapi32.dll")]
        internal static extern uint RegOpenKeyEx(UIntPtr hKey, string lpSubKey, uint ulOptions, int samDesired, out int phkResult);

        /// <summary>
        /// Releases a handle obtained from RegOpenKeyEx.
        /// </summary>
        [DllImport(@"Advapi32.dll")]
        internal static extern uint RegCloseKey(int hKey);

        // For RegQueryValueEx
        [DllImport("advapi32.dll")]
        internal static extern int RegQueryValueEx(int hKey, string lpValueName, int lpReserved, ref Microsoft.Win32.RegistryValueKind lpType, System.Text.StringBuilder lpData, ref uint lpcbData);

        /// <summary>
        /// This overload reads raw bytes. lpcbData gives the buffer size in bytes on input and
        /// receives the byte count written.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueEx", CharSet = CharSet.Unicode)]
        internal static extern int RegQueryValueEx(int hKey, string lpValueName, int lpReserved, ref Microsoft.Win32.RegistryValueKind lpType, [Out] byte[] lpData, ref uint lpcbData);

        // For RegEnumValue

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern uint RegEnumValue(int hKey, uint dwIndex, StringBuilder lpValueName, ref uint lpcValueName, IntPtr lpReserved, IntPtr lpType, IntPtr lpData, IntPtr lpcbData);

        // For RegEnumKeyEx
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern int RegEnumKeyEx(int hKey, uint index, System.Text.StringBuilder lpName, ref uint lpcbName, IntPtr reserved, IntPtr lpClass, IntPtr lpcbClass, out long lpftLastWriteTime);


        // For RegQueryInfoKey
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern int RegQueryInfoKey(int hkey, System.Text.StringBuilder lpClass,
                                   IntPtr lpcbClass, IntPtr lpReserved,
                                   out uint lpcSubKeys, IntPtr lpcbMaxSubKeyLen,
                                   IntPtr lpcbMaxClassLen, out uint lpcValues,
                                   IntPtr lpcbMaxValueNameLen, IntPtr lpcbMaxValueLen,
                                   IntPtr lpcbSecurityDescriptor, IntPtr lpftLastWriteTime);

    }

    #endregion
}
