/*
 * Pins the layout of the store file names GenerateStoreName builds, along with its hex folder
 * counter and its CRC helper. Each expected name is assembled from pieces: the path's CRC, a size
 * padded to twelve digits, a number padded to seven, fixed codes, plugin letters and an extension.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;
using ZalroVel;

namespace Tests.ZalroVel
{
    public class GenerateStoreNameTests
    {
        private readonly GenerateStoreName oGen = new GenerateStoreName();

        [Theory]
        [InlineData(3, 0, "SQL Server", "FQ")]
        [InlineData(1, 0, "Outlook", "IO")]
        [InlineData(2, 0, "", "DN")]
        [InlineData(4, 0, "System State", "FS")]
        [InlineData(4, 1, "SharePoint", "BP")]
        [InlineData(4, 2, "Exchange Server(VSS)", "PC")]
        public void StoreNameCreate_NamesAFileByTypeAndPlugin(int iType, int iBitType, string sPlugin, string sLetters)
        {
            // The drive code is read from the text before the first ':', here the "/" of /tmp. A fixed
            // path keeps the CRC away from "0", which the product widens to eight zeros.
            string sDir = Path.Combine(Path.GetTempPath(), "zv-storename-" + iType + iBitType, "C:");
            Directory.CreateDirectory(sDir);
            string sFile = Path.Combine(sDir, "my report.doc");
            // The six bytes of "hello!" become the size field 000000000006, and 42 becomes
            // 0000042.
            File.WriteAllText(sFile, "hello!");

            string sName = oGen.StoreNameCreate(sFile, ".doc", 42, iType, iBitType, sPlugin);

            Assert.EndsWith("." + GenerateStoreName.CalculateCRC(sFile) + "000000000006" + "0000042" + "47" + sLetters + "N" + "doc.rbx", sName);
            // Removes the whole zv-storename folder, not just the C: folder inside it.
            Directory.Delete(Path.GetDirectoryName(sDir), true);
        }

        [Fact]
        public void StoreNameCreate_BMR_TakesTheGivenSizeAndEndsInVhd()
        {
            string sName = oGen.StoreNameCreate_BMR("C:/vm/disk.vhd", "vhd", 1, 4, 1, "BMR", 1234);

            // The size comes from the last argument, 1234, padded to twelve digits. The name
            // starts with twelve digits and ends in vhd.vhd rather than .rbx.
            Assert.Matches(@"^\d{12}\." + GenerateStoreName.CalculateCRC("C:/vm/disk.vhd") + "000000001234000000167BNNvhd\\.vhd$", sName);
        }

        [Fact]
        public void DummyStoreNameCreate_CutsThePrefixAndZeroesCrcAndSize()
        {
            // Keeps seven characters of the file name, so "my file" becomes the prefix my_file_
            // with the space turned into an underscore.
            oGen.StoreNameChars = 7;

            string sName = oGen.DummyStoreNameCreate("C:/data/my file.txt", "txt", 42, 3, 0, "Active Directory", 0);

            // The 25 zeros are eight for the CRC and twelve for the size, followed by 0000042.
            Assert.Matches(@"^my_file_\d{12}\.00000000000000000000000004267FANtxt\.rbx$", sName);
        }

        [Fact]
        public void GenBaseAndTargetFileName_NameBaseAndPatch()
        {
            string sCrc = GenerateStoreName.CalculateCRC("/data/a.log");

            // The folder 001 and a backslash lead the name unless the last argument is true. The 5
            // pads to 0000005, and a.log loses its dot.
            Assert.Equal("001\\" + sCrc + "0000005alog.rbb", oGen.GenBaseFileName("/data/a.log", "001", 5, false));
            Assert.Equal(sCrc + "0000005alog.rbb", oGen.GenBaseFileName("/data/a.log", "001", 5, true));
            Assert.Equal("001\\" + sCrc + "0000005alogpatch3.rbp", oGen.GenTargetFileName("/data/a.log", 3, "001", 5));
        }

        [Theory]
        [InlineData(null, "001")]
        [InlineData("00A", "00B")]
        [InlineData("FFE", "FFF")]
        [InlineData("FFF", "1000")]
        [InlineData("1000", "1001")]
        [InlineData("XYZ", "")]
        public void GetNextExt_CountsInHexAndRollsOverToFourDigits(string sPrev, string sNext)
        {
            Assert.Equal(sNext, oGen.GetNextExt(sPrev));
        }

        [Fact]
        public void CalculateCRC_GivesTheCrc16InHexAndEmptyOnFailure()
        {
            Assert.Equal("BB3D", GenerateStoreName.CalculateCRC("123456789"));
            Assert.Equal("0", GenerateStoreName.CalculateCRC(""));
            Assert.Equal("", GenerateStoreName.CalculateCRC(null));
        }
    }
}
