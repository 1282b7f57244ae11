/*
 * Reads and writes a settings file at path, in one of two ways. As a Windows INI file, it goes
 * through the kernel32 private-profile functions, which do the parsing. As plain text of quoted
 * key=value lines, TxtReadValue and ReplaceString scan the file themselves. Those two find a key
 * only when it starts after the first character of a line, as in the "key"="value" format that
 * ReplaceString writes. path must be set, through the constructor or directly, before any other
 * method is called.
 */
using System;
using System.Text;
using System.IO;

using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FenneFen { 
    public class IniFile
    {
        public string path;

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
        [DllImport("kernel32")]
        private static extern int WritePrivateProfileSection(string lpAppName, string lpString, string lpFileName);
        public IniFile() { }
        public IniFile(string INIPath) { path = INIPath; }
        public void IniWriteValue(string Section, string Key, string Value) { WritePrivateProfileString(Section, Key, Value, this.path); }
        /// <summary>
        /// Reads into a 255-character buffer, so longer values come back cut short. A missing key
        /// or section gives an empty string.
        /// </summary>
        public string IniReadValue(string Section, string Key)
        {
            StringBuilder temp = new StringBuilder(255);
            int i = GetPrivateProfileString(Section, Key, "", temp, 255, this.path);
            return temp.ToString();
        }
        /// <summary>
        /// The same lookup with a 2048-character buffer, returning sDefault when the key or section
        /// is missing.
        /// </summary>
        public string IniReadValue(string Section, string Key, string sDefault)
        {
            StringBuilder temp = new StringBuilder(2048);
            int i = GetPrivateProfileString(Section, Key, sDefault, temp, 2048, this.path);
            return temp.ToString();
        }
        /// <summary>
        /// WritePrivateProfileSection replaces the whole section with value, whose key=value pairs
        /// are separated by null characters and end with two of them. It returns nonzero on
        /// success.
        /// </summary>
        public int WriteSection(string section, string value) { return WritePrivateProfileSection(section, value, this.path); }
        public string TxtReadValue(string Key)
        {
            string temp = null;
            try
            {
                StreamReader sr = new StreamReader(this.path);
                temp = sr.ReadLine();
                while (temp != null)
                {
                    // The IndexOf > 0 test skips a key at column 0, so a line like Key=1 is not
                    // found, while "Key"="1" is. The first matching line wins, and a key that sits
                    // inside another key's text also matches.
                    if (temp.IndexOf(Key) > 0) { break; }
                    temp = sr.ReadLine();
                }
                sr.Close();
                if (temp != null)
                {
                    // Everything after the first '=' is returned, quotes included: "Name"="abc"
                    // gives "abc" with its quotes. A matching line without '=' makes IndexOf
                    // return -1, so the whole line comes back.
                    int length = temp.IndexOf("=");
                    temp = temp.Substring(length + 1, temp.Length - length - 1);
                }
                else { temp = ""; }
            }
            catch (Exception Ex) { }
            return temp;
        }//public string TxtReadValue
        /// <summary>
        /// Rewrites the file through tmpPath in code page 1252. Every line containing searchStr
        /// after its first character is replaced by a freshly built quoted line. If nothing
        /// matched, one such line is appended at the end. For example, searchStr Name and
        /// replaceStr abc turn each matching line into "Name"="abc".
        /// </summary>
        public void ReplaceString(string tmpPath, string searchStr, string replaceStr, int backup)
        {
            string pathTxt = tmpPath;
            StreamReader srTxt = null;
            srTxt = new StreamReader(this.path, Encoding.GetEncoding(1252));
            StreamWriter swTxt = null;
            swTxt = new StreamWriter(pathTxt, false, Encoding.GetEncoding(1252));
            String line;
            StringBuilder sb = new StringBuilder(); 
            Boolean flag = false;

            while ((line = srTxt.ReadLine()) != null)
            {
                string newline = line;

                if (line.IndexOf(searchStr) > 0)
                {
                    flag = true;
                    // When searchStr already contains '=' after its first character, no '=' is
                    // added. The caller's text supplies it, and only quotes are placed around the
                    // two parts.
                    if (searchStr.IndexOf("=") > 0) 
                    {
                        newline = "\"" + searchStr + "\"" + replaceStr + "\"";
                    }
                    else
                    {
                        newline = "\"" + searchStr + "\"=\"" + replaceStr + "\"";
                    }

                }

                swTxt.WriteLine((newline));
            }
            if (flag == false)
            {
                swTxt.WriteLine("\"" + searchStr + "\"=\"" + replaceStr + "\"");
            }
            srTxt.Close();
            swTxt.Close();

            // With backup equal to 1, the old file becomes path_bak, replacing any earlier backup.
            // Without it, the old file is deleted before the final Move.
            if (backup == 1)
            {
                if (System.IO.File.Exists(this.path + "_bak")) 
                { 
                    Manager.WriteLog("DELETING : " + this.path + "_bak");
                    System.IO.File.Delete(this.path + "_bak"); 
                }
                System.IO.File.Move(this.path, this.path + "_bak");
            }
            else
            {
                System.IO.File.Delete(this.path);
            }

            // By this point the old file has left path, so this Move can take its name.
            System.IO.File.Move(pathTxt, this.path);
        }//public void ReplaceString
        /// <summary>
        /// Takes the date from the file name, not the file system. After dropping the first
        /// character and everything from the extension on, characters 6–9 of the rest are the year,
        /// 10–11 the month and 12–13 the day. The range test is inclusive against a midnight date.
        /// A ToDate on that same day at any time still includes it, while a FromDate later than
        /// midnight excludes it.
        /// </summary>
        private Boolean ValidateCreatedDate(string filepath, DateTime FromDate, DateTime ToDate, out string CreatedDate)
        {
            Boolean bFlag = false;
            // CreatedDate stays empty unless the date falls in range.
            CreatedDate = "";
            System.IO.FileInfo tempfile = new System.IO.FileInfo(filepath);
            string sTemp = tempfile.Name.Substring(1, tempfile.Name.IndexOf(tempfile.Extension) - 1);
            // A name that is too short throws ArgumentOutOfRangeException, and non-digits throw
            // FormatException. Neither is caught here.
            int iyear = Convert.ToInt32(sTemp.Substring(6, 4).ToString());
            int imonth = Convert.ToInt32(sTemp.Substring(10, 2).ToString());
            int iday = Convert.ToInt32(sTemp.Substring(12, 2).ToString());
            DateTime tempdate = new DateTime(iyear, imonth, iday);
            if (tempdate >= FromDate && tempdate <= ToDate)
            {
                bFlag = true;
                CreatedDate = tempdate.ToString();
            }
            return bFlag;
        }
    }
}
