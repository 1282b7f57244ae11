using System;
using System.Text;
using System.Runtime.InteropServices;

namespace ScanLibrary
{
    /// <summary>
    /// A thin wrapper over the Win32 private profile functions for the INI file at path.
    /// </summary>
    class IniReadWrite
    {
        public string path;

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        [DllImport("kernel32")]
        private static extern int WritePrivateProfileSection(string lpAppName, string lpString, string lpFileName);

        //Default Constructor
        public IniReadWrite() {}
        /// <summary>
        /// Parameterized Constructor
        /// </summary>
        /// <param name="INIPath"></param>
        public IniReadWrite(string INIPath)
        {
            path = INIPath;
        }

        /// <summary>
        /// Write data to the INI File
        /// </summary>
        /// <param name="Section">Section Name</param>
        /// <param name="Key">Key Name</param>
        /// <param name="Value">Value Name</param>
        public void IniWriteValue(string Section, string Key, string Value)
        {
            // section=config, key=iterations, val=10, filepath=c:\ini.ini
            WritePrivateProfileString(Section, Key, Value, this.path);

        }


        /// <summary>
        /// Read Data from the INI File
        /// </summary>
        /// <param name="Key">The Key Name</param>
        /// <param name="Section">Section name</param>
        /// <returns></returns>
        public string IniReadValue(string Section, string Key)
        {
            // Results are cut to fit a 255-character buffer. A missing key returns "".
            StringBuilder temp = new StringBuilder(255);
            int i = GetPrivateProfileString(Section, Key, "", temp, 255, this.path);
            return temp.ToString();
        }

        /// <summary>
        /// Calling with only two arguments picks the overload above instead, so this one is used
        /// only when a default is passed. It allows values up to about 2048 characters.
        /// </summary>
        public string IniReadValue(string Section, string Key, string sDefault = "")
        {
            StringBuilder temp = new StringBuilder(2048);
            GetPrivateProfileString(Section, Key, sDefault, temp, 2048, this.path);
            return temp.ToString();
        }

        /// <summary>
        /// Per the Win32 API, this replaces the whole section. Keys are given as "key=value" pairs
        /// separated by NUL characters.
        /// </summary>
        public Int32 WriteSection(string section, string value)
        {
            return WritePrivateProfileSection(section, value, path);
        }

       
    }
}
