/*
 * Writes values into a fresh temporary INI file through INIFile and reads them back, covering
 * overwriting a key, missing keys with and without a default, and the length limit of the
 * two-argument read. Every test gets its own GUID-named path from NewIni, so tests never share a
 * file.
 */
using System;
using System.IO;
using Xunit;

namespace Tests.Lib
{
    /// <summary>INI values written and read back through INIFile (FenneFen.IniFile) and the kernel32 stand-in.</summary>
    public class INIFileTests
    {
        private static string NewIni() => Path.Combine(Path.GetTempPath(), "lib_ini_" + Guid.NewGuid().ToString("N") + ".ini");

        [Fact]
        public void WrittenValuesReadBack()
        {
            string sPath = NewIni();
            INIFile ini = new INIFile(sPath);
            ini.IniWriteValue("Backup", "ftpurl", "127.0.0.1");
            ini.IniWriteValue("Backup", "port", "21");
            // A second write to the same key replaces the value; the file text below must hold the
            // new one.
            ini.IniWriteValue("Backup", "port", "2121");

            Assert.Equal("127.0.0.1", ini.IniReadValue("Backup", "ftpurl"));
            Assert.Equal("2121", ini.IniReadValue("Backup", "port"));
            Assert.Contains("port=2121", File.ReadAllText(sPath));
            File.Delete(sPath);
        }

        [Fact]
        public void MissingKeyGivesEmptyOrTheDefault()
        {
            INIFile ini = new INIFile(NewIni());
            // Nothing has been written to this path, so neither the section nor the key exists.
            Assert.Equal("", ini.IniReadValue("Backup", "none"));
            Assert.Equal("0", ini.IniReadValue("Backup", "none", "0"));
        }

        [Fact]
        public void TwoArgumentReadCutsLongValues()
        {
            string sPath = NewIni();
            INIFile ini = new INIFile(sPath);
            string sLong = new string('x', 300);
            ini.IniWriteValue("S", "K", sLong);

            // The two-argument read returns only the first 254 of the 300 characters, while the
            // three-argument overload returns the full value.
            Assert.Equal(254, ini.IniReadValue("S", "K").Length);
            Assert.Equal(sLong, ini.IniReadValue("S", "K", ""));
            File.Delete(sPath);
        }
    }
}
