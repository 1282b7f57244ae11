/*
 * Builds the names under which backed-up files are stored, the names of patch base and target
 * files, and the hex suffixes of patch folders. StoreNameCreate reads the file size from disk,
 * StoreNameCreate_BMR takes the size as an argument, and the two DummyStoreNameCreate overloads
 * write zeros for CRC and size. All four join an optional name prefix, a local timestamp, a CRC
 * from CalculateCRC, padded size and count, the character code of the drive letter, and
 * single-letter type, plugin and catalog flags. GenBaseFileName and GenTargetFileName form .rbb
 * and .rbp names from the same CRC and count parts. GetNextExt steps a hex counter. Every
 * store-name method needs a path with a drive colon.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.VisualBasic;
using System.IO;

namespace ZalroVel
{
    /// <summary>
    /// Builds the stored names for backed-up files. The StoreNameCreate layout is
    /// [name_]yyyyMMddHHmm.&lt;crc&gt;&lt;12-digit size&gt;&lt;7-digit count&gt;&lt;drive
    /// code&gt;&lt;type letter&gt;&lt;plugin letter&gt;&lt;N&gt;&lt;last 3 chars of sExt&gt;,
    /// ending in .rbx, or .vhd for BMR.
    /// </summary>
    public class GenerateStoreName
    {
         rbsstamina.usdfunc rbStam = new rbsstamina.usdfunc();
        /// <summary>
        /// Logger used by GenBaseFileName, GetNextExt and Right to record exceptions they catch.
        /// </summary>
        protected LogWriter log = new LogWriter();
        public string sSubfldr;
        /// <summary>
        /// Backs StoreNameChars. The DummyStoreNameCreate overloads use it as the prefix length,
        /// while StoreNameCreate and StoreNameCreate_BMR overwrite their local copy before using
        /// it.
        /// </summary>
        private int intStoreNameChars;

        

        [System.Runtime.InteropServices.DllImport("Stamin32.DLL", EntryPoint = "DxinstrBkwd")]
        public static extern Int64 DxinstrBkwd(Int64 PosistionFromEnd, string StringToSearch, string PatternToFind);

        /// <summary>
        /// Backup type codes read by BackupTypeDescription. Any other code gives an empty
        /// description and therefore an empty type letter.
        /// </summary>
        private const int BACKUP_FULL = 3;
        private const int BACKUP_INCREMENTAL = 1;
        private const int BACKUP_DIFFERENTIAL = 2;
        private const int BACKUP_PATCH = 4;

        /// <summary>
        /// Builds a store name for a file that exists at strOrigName. FileInfo.Length throws
        /// FileNotFoundException for a missing file, and Substring throws when there is no colon;
        /// neither exception is caught here. Example: C:\data\report.doc with 1536 bytes,
        /// lFileCount 42, BackupType 3, PluginType "" and RKey.StoreNameChars 0 gives the
        /// timestamp, a dot, the CRC, 000000001536, 0000042, 67, F, N, N, the last three characters
        /// of sExt, and .rbx.
        /// </summary>
        public string StoreNameCreate(string strOrigName, string sExt, long lFileCount, int BackupType, int BitBkup_Type, string PluginType)
        {
            int CompType = 0;
            int fpos;
            int Charslen;

            string sFname;  //strFileName
            string strdttm;
            string code8d;
            string sCount;  //"0000000"
            string sSizeCode;
            string sDriveCode;

            Charslen = intStoreNameChars;
        #region "Backup-Union added (10210)"
            // RKey.StoreNameChars replaces the value read from the StoreNameChars property, so
            // only the RKey setting sets the prefix length here.
            Charslen = RKey.StoreNameChars;
            // The CRC is taken of the full strOrigName text as passed in, so the same file reached
            // through a different path spelling can give a different code.
            code8d = CalculateCRC(strOrigName);
            // A "0" result and the empty string that CalculateCRC returns on an exception both
            // become eight zeros, so the CRC field is never blank. Any other result is used as
            // returned.
            if (code8d == "0")
            {
                code8d = "00000000";
            }
            else if (code8d == "")
            {
                code8d = "00000000";
            }
        #endregion

            // A Charslen of 0 or less means the name carries no readable prefix.
            if (Charslen > 0)
            {
                sFname = FileNameOnly(strOrigName);

                // A name with no character above 255 and no reserved path character is cut to
                // Charslen characters and its spaces become underscores. For example, "my
                // report.doc" with Charslen 6 becomes "my_rep".
                if (!ContainsUnicodeCharacter(sFname))
                {
                    if (Strings.Len(sFname) > Charslen)
                        sFname = Strings.Left(sFname, Charslen);
                    sFname = Strings.Replace(sFname, " ", "_");
                }
                else
                {
                    // Replacement keeps the length, so truncation afterwards counts the same
                    // characters as in the original name.
                    sFname = ReplacedUnicodeFilename(sFname);

                    if (Strings.Len(sFname) > Charslen)
                        sFname = Strings.Left(sFname, Charslen);
                    sFname = Strings.Replace(sFname, " ", "_");
                }
                // These two checks look at the whole path, not only the name, and they override
                // the work above. Any non-ASCII character or "?" anywhere in strOrigName, or an
                // apostrophe anywhere in it, leaves the prefix empty.
                if (HasUnicodeFile(strOrigName) == true)
                {
                    sFname = "";
                }
                if (HasSingleQuote(strOrigName) == true)
                {
                    sFname = "";
                }
            }
            else
            {
                sFname = "";
            }
            string sStoreName;
            string BAKname;
            string backuptype2;
            string sPluginCode;
            string catflag;
         

            #region "Changed 20110425-0310"
            // Local time to the minute. Names built in the same minute share this part and differ
            // only through the fields after the dot.
            DateTime dtNow = System.DateTime.Now;
            strdttm = Strings.Format(dtNow, "yyyyMMdd") + Strings.Format(dtNow, "HHmm");
            #endregion
            // Pads to at least seven digits, so 42 becomes 0000042. Counts of 10,000,000 or more
            // widen the field and shift every later field to the right.
            sCount = lFileCount.ToString("0000000");

            #region "Changed(2016/04/04-0-32)"
            FileInfo itmFinfo = new FileInfo(strOrigName);
            Int64 FSize = itmFinfo.Length;
            string FExt = itmFinfo.Extension;

            // A negative size gets 2,147,483,647 + 2,147,483,647 + 2 = 4,294,967,296 added in
            // three Int64 steps, so -1 becomes 4294967295.
            if (FSize < 0)
            {
                #region "Changed(20161215-2)"
                FSize = (Int64)(2147483647 + FSize);
                FSize = (Int64)(FSize + 2147483647);
                FSize = (Int64)(FSize + 2);
                #endregion
            }
            // At least twelve digits, so 1536 gives 000000001536. Sizes above twelve digits make
            // the field longer.
            sSizeCode = Strings.Format(FSize, "000000000000");
            #endregion

            // The text before the first colon is uppercased, and Strings.Asc returns the code of
            // its first character, so "c:" gives 67 and "D:" gives 68. With no colon, IndexOf
            // returns -1 and Substring(0, -1) throws.
            fpos = strOrigName.IndexOf(":");
            sDriveCode = Strings.Asc(strOrigName.Substring(0, fpos).ToUpper()).ToString();
            BAKname = BackupTypeDescription(BackupType);

            backuptype2 = "";
            if (BAKname == "BitBackup")
            {
                if (BitBkup_Type == 0)
                {
                    backuptype2 = "F";
                }

                if (BitBkup_Type == 1)
                {
                    backuptype2 = "B";
                }

                if (BitBkup_Type == 2)
                {
                    backuptype2 = "P";
                }
            }
            else
            {
                backuptype2 = Strings.Left(BAKname, 1);
            }
            // Both Exchange Server(VSS) and Exchange Server-Database Level give C. Any name not
            // listed, including BMR and the empty string, gives N.
            switch (PluginType)
            {
                case "System State":
                    sPluginCode = "S";
                    break;
                case "Active Directory":
                    sPluginCode = "A";
                    break;
                case "SQL Server":
                    sPluginCode = "Q";
                    break;
                case "Exchange Server":
                    sPluginCode = "X";
                    break;
                case "SharePoint":
                    sPluginCode = "P";
                    break;
                case "Exchange Server(VSS)":
                    sPluginCode = "C";
                    break;
                case "Exchange Server-Database Level":
                    sPluginCode = "C";
                    break;
                case "Active Directory(VSS)":
                    sPluginCode = "D";
                    break;
                case "Outlook":
                    sPluginCode = "O";
                    break;
                default:
                    sPluginCode = "N";
                    break;
            }

#region "Changed 20110313-1459 -> added backupselect 06024"
            catflag = "";
            // CompType is set to 0 at the top of the method, so catflag resolves to N.
            if (CompType == 0)
            {
                catflag = "N";
            }
            if (CompType == 1)
            {
                catflag = "F";
            }
            if (CompType == 2)
            {
                catflag = "D";
            }
#endregion
            // The underscore separates a non-empty prefix from the timestamp. With an empty
            // prefix, the name starts directly with the timestamp.
            if (sFname != "")
            {
                sFname = sFname + "_";
            }
            #region "Added 20121029 "
            // Every branch here uses the same field order. Within each branch, PluginType BMR
            // selects the .vhd suffix and anything else selects .rbx. Strings.Right keeps at most
            // the last three characters of sExt, so "docx" contributes "ocx".
            if (RKey.SVERSION == "")
            {
                Schedule sch = new Schedule();
                if (sch.EncryptMethod == 1)
                {
                    if (PluginType == "BMR")
                    {
                        sStoreName = sFname + strdttm + "." + code8d + sSizeCode + sCount + sDriveCode + backuptype2 + sPluginCode + catflag + Strings.Right(sExt, 3) + ".vhd";
                    }
                    else
                    {
                        sStoreName = sFname + strdttm + "." + code8d + sSizeCode + sCount + sDriveCode + backuptype2 + sPluginCode + catflag + Strings.Right(sExt, 3) + ".rbx";
                    }
                }
                else if (PluginType == "BMR")
                {
                    sStoreName = sFname + strdttm + "." + code8d + sSizeCode + sCount + sDriveCode + backuptype2 + sPluginCode + catflag + Strings.Right(sExt, 3) + ".vhd";
                }
                else
                {
                    sStoreName = sFname + strdttm + "." + code8d + sSizeCode + sCount + sDriveCode + backuptype2 + sPluginCode + catflag + Strings.Right(sExt, 3) + ".rbx";
                }
            }

            else if (RKey.EncryptionMethod == 1)
            {
                if (PluginType == "BMR")
                {
                    sStoreName = sFname + strdttm + "." + code8d + sSizeCode + sCount + sDriveCode + backuptype2 + sPluginCode + catflag + Strings.Right(sExt, 3) + ".vhd";
                }
                else
                {
                    sStoreName = sFname + strdttm + "." + code8d + sSizeCode + sCount + sDriveCode + backuptype2 + sPluginCode + catflag + Strings.Right(sExt, 3) + ".rbx";
                }
            }
            else
            {
                if (PluginType == "BMR")
                {
                    sStoreName = sFname + strdttm + "." + code8d + sSizeCode + sCount + sDriveCode + backuptype2 + sPluginCode + catflag + Strings.Right(sExt, 3) + ".vhd";
                }
                else
                {
                    sStoreName = sFname + strdttm + "." + code8d + sSizeCode + sCount + sDriveCode + backuptype2 + sPluginCode + catflag + Strings.Right(sExt, 3) + ".rbx";
                }

            }
            #endregion
            return sStoreName;
        }

        #region "Added 20110308-0204"
        /// <summary>
        /// Uses the same layout as StoreNameCreate, but takes the size from lngFilesize instead of
        /// from disk, so the file need not exist. The path must still contain a colon before the
        /// drive letter.
        /// </summary>
        public string StoreNameCreate_BMR(string strOrigName, string sExt, long lFileCount, int BackupType, int BitBkup_Type, string PluginType, long lngFilesize)
        {
            int CompType = 0;
            int fpos;
            int Charslen;

            string sFname;  //strFileName
            string strdttm;
            string code8d;
            string sCount;  //"0000000"
            string sSizeCode;
            string sDriveCode;

            Charslen = intStoreNameChars;
            Charslen = RKey.StoreNameChars;
            // The last assignment wins, so Charslen is 0 and the prefix is always empty in this
            // method. The truncation block below is never entered.
            Charslen = 0;
            // As in StoreNameCreate, a "0" or empty CRC becomes eight zeros.
            code8d = CalculateCRC(strOrigName);
            if (code8d == "0")
            {
                code8d = "00000000";
            }
            else if (code8d == "")
            {
                code8d = "00000000";
            }

            if (Charslen > 0)
            {
                sFname = FileNameOnly(strOrigName);

                if (!ContainsUnicodeCharacter(sFname))
                {
                    if (Strings.Len(sFname) > Charslen)
                        sFname = Strings.Left(sFname, Charslen);
                    sFname = Strings.Replace(sFname, " ", "_");
                }
                else
                {
                    sFname = ReplacedUnicodeFilename(sFname);

                    if (Strings.Len(sFname) > Charslen)
                        sFname = Strings.Left(sFname, Charslen);
                    sFname = Strings.Replace(sFname, " ", "_");
                }
                if (HasUnicodeFile(strOrigName) == true)
                {
                    sFname = "";
                }
                if (HasSingleQuote(strOrigName) == true)
                {
                    sFname = "";
                }
            }
            else
            {
                sFname = "";
            }
            string sStoreName;
            string BAKname;
            string backuptype2;
            string sPluginCode;
            string catflag;


            #region "Changed 20110425-0310"
            DateTime dtNow = System.DateTime.Now;
            strdttm = Strings.Format(dtNow, "yyyyMMdd") + Strings.Format(dtNow, "HHmm");
            #endregion
            // Seven-digit count, widened for counts of 10,000,000 and above.
            sCount = lFileCount.ToString("0000000");

            #region "Changed(2016/04/04-0-32)"
            Int64 FSize = lngFilesize;

            // A negative lngFilesize is shifted by 4,294,967,296 exactly as in StoreNameCreate,
            // for example -2 becomes 4294967294, and the result is then padded to twelve digits.
            if (FSize < 0)
            {
                #region "Changed(20161215-2)"
                FSize = (Int64)(2147483647 + FSize);
                FSize = (Int64)(FSize + 2147483647);
                FSize = (Int64)(FSize + 2);
                #endregion
            }
            sSizeCode = Strings.Format(FSize, "000000000000");
            #endregion

            // The drive code is the character code of the first character before the colon; no
            // colon makes Substring throw.
            fpos = strOrigName.IndexOf(":");
            sDriveCode = Strings.Asc(strOrigName.Substring(0, fpos).ToUpper()).ToString();
            BAKname = BackupTypeDescription(BackupType);

            backuptype2 = "";
            // BitBackup type letters F, B and P follow BitBkup_Type 0, 1 and 2, as in
            // StoreNameCreate.
            if (BAKname == "BitBackup")
            {
                if (BitBkup_Type == 0)
                {
                    backuptype2 = "F";
                }

                if (BitBkup_Type == 1)
                {
                    backuptype2 = "B";
                }

                if (BitBkup_Type == 2)
                {
                    backuptype2 = "P";
                }
            }
            else
            {
                backuptype2 = Strings.Left(BAKname, 1);
            }
            // Same plugin letters as StoreNameCreate. BMR itself falls to N, while the suffix test
            // further down still reads PluginType.
            switch (PluginType)
            {
                case "System State":
                    sPluginCode = "S";
                    break;
                case "Active Directory":
                    sPluginCode = "A";
                    break;
                case "SQL Server":
                    sPluginCode = "Q";
                    break;
                case "Exchange Server":
                    sPluginCode = "X";
                    break;
                case "SharePoint":
                    sPluginCode = "P";
                    break;
                case "Exchange Server(VSS)":
                    sPluginCode = "C";
                    break;
                case "Exchange Server-Database Level":
                    sPluginCode = "C";
                    break;
                case "Active Directory(VSS)":
                    sPluginCode = "D";
                    break;
                case "Outlook":
                    sPluginCode = "O";
                    break;
                default:
                    sPluginCode = "N";
                    break;
            }

            #region "Changed 20110313-1459 -> added backupselect 06024"
            catflag = "";
            // CompType is 0 here as well, so catflag is N.
            if (CompType == 0)
            {
                catflag = "N";
            }
            if (CompType == 1)
            {
                catflag = "F";
            }
            if (CompType == 2)
            {
                catflag = "D";
            }
            #endregion
            if (sFname != "")
            {
                sFname = sFname + "_";
            }
            #region "Added 20121029 "
            // The suffix is .vhd for PluginType BMR and .rbx otherwise, whichever encryption
            // branch is taken.
            if (RKey.SVERSION == "")
            {
                Schedule sch = new Schedule();
                if (sch.EncryptMethod == 1)
                {
                    if (PluginType == "BMR")
                    {
                        sStoreName = sFname + strdttm + "." + code8d + sSizeCode + sCount + sDriveCode + backuptype2 + sPluginCode + catflag + Strings.Right(sExt, 3) + ".vhd";
                    }
                    else
                    {
                        sStoreName = sFname + strdttm + "." + code8d + sSizeCode + sCount + sDriveCode + backuptype2 + sPluginCode + catflag + Strings.Right(sExt, 3) + ".rbx";
                    }
                }
                else if (PluginType == "BMR")
                {
                    sStoreName = sFname + strdttm + "." + code8d + sSizeCode + sCount + sDriveCode + backuptype2 + sPluginCode + catflag + Strings.Right(sExt, 3) + ".vhd";
                }
                else
                {
                    sStoreName = sFname + strdttm + "." + code8d + sSizeCode + sCount + sDriveCode + backuptype2 + sPluginCode + catflag + Strings.Right(sExt, 3) + ".rbx";
                }
            }

            else if (RKey.EncryptionMethod == 1)
            {
                if (PluginType == "BMR")
                {
                    sStoreName = sFname + strdttm + "." + code8d + sSizeCode + sCount + sDriveCode + backuptype2 + sPluginCode + catflag + Strings.Right(sExt, 3) + ".vhd";
                }
                else
                {
                    sStoreName = sFname + strdttm + "." + code8d + sSizeCode + sCount + sDriveCode + backuptype2 + sPluginCode + catflag + Strings.Right(sExt, 3) + ".rbx";
                }
            }
            else
            {
                if (PluginType == "BMR")
                {
                    sStoreName = sFname + strdttm + "." + code8d + sSizeCode + sCount + sDriveCode + backuptype2 + sPluginCode + catflag + Strings.Right(sExt, 3) + ".vhd";
                }
                else
                {
                    sStoreName = sFname + strdttm + "." + code8d + sSizeCode + sCount + sDriveCode + backuptype2 + sPluginCode + catflag + Strings.Right(sExt, 3) + ".rbx";
                }

            }
            #endregion
            return sStoreName;
        }
        #endregion
        /// <summary>
        /// Returns the DxCRC16CStr value of the text, formatted by DxHexStr. Any exception gives an
        /// empty string. StoreNameCreate turns that into eight zeros, but GenBaseFileName and
        /// GenTargetFileName only replace "0" and keep the empty string.
        /// </summary>
        public static string CalculateCRC(string strFilename)
        {
            try
            {
                return rbsstamina.usdfunc.DxHexStr(rbsstamina.usdfunc.DxCRC16CStr(strFilename));
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        /// <summary>
        /// Prefix length for the DummyStoreNameCreate overloads. StoreNameCreate and
        /// StoreNameCreate_BMR read it and then replace it locally.
        /// </summary>
        public int StoreNameChars
        {
            get
            {
                return intStoreNameChars;
            }
            set
            {
                intStoreNameChars = value;
            }
        }

        /// <summary>
        /// The name-and-extension part of the path, taken from FileInfo.Name, or an empty string
        /// when the FileInfo constructor throws, for example on null.
        /// </summary>
        private string FileNameOnly(string fname)
        {
            try
            {
                FileInfo fTest = new FileInfo(fname);
                return fTest.Name;
            }
            catch (Exception ex)
            {
                return "";
            }
        }


        /// <summary>
        /// The first letter of this result becomes the type letter in store names. "BitBackup"
        /// switches the callers to the BitBkup_Type or ResultCode mapping instead.
        /// </summary>
        public string BackupTypeDescription(int intType)
        {
            if (intType == BACKUP_FULL)
            {
                return "Full";
            }
            else if (intType == BACKUP_INCREMENTAL)
            {
                return "Incremental";
            }
            else if (intType == BACKUP_PATCH)
            {
                return "BitBackup";
            }
            else if (intType == BACKUP_DIFFERENTIAL)
            {
                return "Differential";
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// Returns true at the first character above 255 or the first of the nine characters \ / :
        /// * ? " &lt; &gt; |. An empty string gives false, and null throws.
        /// </summary>
        public bool ContainsUnicodeCharacter(string input)
        {
            foreach (char c in input.ToCharArray())
            {
                if (c > 255)
                {
                    return true;
                }

                if (c == '\\' || c == '/' || c == ':' || c == '*' || c == '?' || c == '"' || c == '<' || c == '>' || c == '|')
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Decoding the UTF-8 bytes as ASCII turns every byte above 127 into "?". Any non-ASCII
        /// character or a literal "?" therefore gives true; for example, "café.txt" encodes é as
        /// two such bytes. Null throws inside the try and gives false.
        /// </summary>
        public bool HasUnicodeFile(string input)
        {
            try
            {
                System.Text.ASCIIEncoding asciiEncoding = new System.Text.ASCIIEncoding();
                System.Text.UTF8Encoding utf8Encoding = new System.Text.UTF8Encoding();
                byte[] mybytes = utf8Encoding.GetBytes(input);
                string utftoascii = asciiEncoding.GetString(mybytes);
                if (utftoascii.Contains("?"))
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex) {
                return false;
            }
        }


        /// <summary>
        /// True when the text contains an apostrophe. Null throws inside the try and leaves the
        /// result false.
        /// </summary>
        public bool HasSingleQuote(string sFilename)
        {
            bool bResult = false;
            try
            {
                if (sFilename.Contains("\'") == true)
                {
                    bResult = true;
                }
            }
            catch (Exception ex) { }
            return bResult;
        }


        /// <summary>
        /// Copies the input into an array of the same length, writing "_" for each character above
        /// 255 and for each of the nine reserved characters tested by ContainsUnicodeCharacter. For
        /// example, "a:b?c" becomes "a_b_c". The length never changes, so callers can truncate
        /// afterwards. Null input ends in the catch and gives an empty string.
        /// </summary>
        public string ReplacedUnicodeFilename(string input)
        {
            try
            {
                int Leng = Strings.Len(input);
                int iPos = 0;
                char[] aChars = new char[Leng];
                char cReplacement = Convert.ToChar("_");

                foreach (char c in input.ToCharArray())
                {
                    if (c > 255)
                    {
                        aChars[iPos] = cReplacement;
                        iPos = iPos + 1;
                    }
                    else if (c == '\\' || c == '/' || c == ':' || c == '*' || c == '?' || c == '"' || c == '<' || c == '>' || c == '|')
                    {
                        aChars[iPos] = cReplacement;
                        iPos = iPos + 1;
                    }
                    else
                    {
                        aChars[iPos] = c;
                        iPos = iPos + 1;
                    }
                }

                return new string(aChars);
            }
            catch (Exception ex)
            {
                return "";
            }

        }


        #region "DUMMY METHODS"
        /// <summary>
        /// Builds a placeholder name in the store-name layout with an eight-zero CRC and a
        /// twelve-zero size, so the file need not exist; only the drive colon is required. Unlike
        /// StoreNameCreate, the prefix length comes from StoreNameChars and the path is not checked
        /// for non-ASCII text or apostrophes. Also, catflag is always N, sExt is appended whole and
        /// the suffix is always .rbx.
        /// </summary>
        public string DummyStoreNameCreate(string strOrigName, string sExt, long lCount, int BackupType, int ResultCode, string PluginType, int LinkType)        //VOL13.42x
        {
            // VOL13.42x <0>
            string sFname;  //strFileName
            string strdttm;
            string code8d;
            string sCount;  //"0000000"
            string sSizeCode;
            string sDriveCode;

            // VOL13.42x </0>

            int Charslen;
            int fpos;

            Charslen = intStoreNameChars;
            code8d = "00000000";

            if (Charslen > 0)
            {
                sFname = FileNameOnly(strOrigName);

                if (!ContainsUnicodeCharacter(sFname))
                {
                    if (Strings.Len(sFname) > Charslen)
                        sFname = Strings.Left(sFname, Charslen);
                    sFname = Strings.Replace(sFname, " ", "_");
                }
                else
                {
                    sFname = ReplacedUnicodeFilename(sFname);

                    if (Strings.Len(sFname) > Charslen)
                        sFname = Strings.Left(sFname, Charslen);
                    sFname = Strings.Replace(sFname, " ", "_");
                }

            }
            else
            {
                sFname = "";
            }

            string sStoreName;
            string BAKname;
            string backuptype2;
            string sPluginCode;
            string catflag;
            #region "Changed 20110425-0305"
            DateTime dtNow = System.DateTime.Now;
            strdttm = Strings.Format(dtNow, "yyyyMMdd") + Strings.Format(dtNow, "HHmm");
            #endregion
            // Seven-digit count, longer for counts of 10,000,000 or more.
            sCount = lCount.ToString("0000000");

            sSizeCode = "000000000000";

            // Drive code as in StoreNameCreate: the character code of the first character before
            // the colon.
            fpos = strOrigName.IndexOf(":");
            sDriveCode = Strings.Asc(strOrigName.Substring(0, fpos).ToUpper()).ToString();

            #region "ADDED 20080306"
            BAKname = BackupTypeDescription(BackupType);

            backuptype2 = "";
            if (BAKname == "BitBackup")
            {
                // ResultCode takes the place of BitBkup_Type: 0, 1 and 2 give F, B and P, and
                // other values give no letter.
                if (ResultCode == 0)
                {
                    backuptype2 = "F";
                }

                if (ResultCode == 1)
                {
                    backuptype2 = "B";
                }

                if (ResultCode == 2)
                {
                    backuptype2 = "P";
                }

            }
            else
            {
                backuptype2 = Strings.Left(BAKname, 1);
            }
            switch (PluginType)
            {
                case "System State":
                    sPluginCode = "S";
                    break;
                case "Active Directory":
                    sPluginCode = "A";
                    break;
                case "SQL Server":
                    sPluginCode = "Q";
                    break;
                case "Exchange Server":
                    sPluginCode = "X";
                    break;
                case "SharePoint":
                    sPluginCode = "P";
                    break;
                case "Exchange Server(VSS)":
                    sPluginCode = "C";
                    break;
                case "Exchange Server-Database Level":
                    sPluginCode = "C";
                    break;
                case "Active Directory(VSS)":
                    sPluginCode = "D";
                    break;
                case "Outlook":                 //Added 20151205-2-20
                    sPluginCode = "O";
                    break;
                default:
                    sPluginCode = "N";
                    break;
            }
            catflag = "N";
            #endregion

            if (sFname != "")
            {
                sFname = sFname + "_";
            }
            // Example: StoreNameChars 0, C:\a.txt, lCount 7, BackupType 1, PluginType "" and sExt
            // "txt" give the timestamp, a dot, twenty zeros, 0000007, 67, I, N, N, txt and .rbx.
            sStoreName = sFname + strdttm + "." + code8d + sSizeCode + sCount + sDriveCode + backuptype2 + sPluginCode + catflag + sExt + ".rbx";

            return sStoreName;

        }

        #region "Added 20131108"
        /// <summary>
        /// Base-file name made of the CRC, a seven-digit count, the stem and the extension without
        /// its dot. For example, C:\data\report.doc with lCount 5 gives the CRC followed by
        /// 0000005reportdoc.rbb. Unless OnlyName is true, it is prefixed by strExt and a backslash.
        /// Exceptions are logged and give an empty string.
        /// </summary>
        public string GenBaseFileName(string strFileName, string strExt, long lCount, bool OnlyName)
        {
            try
            {
                string code8d = CalculateCRC(strFileName);
                // Only a literal "0" CRC is replaced, by the directory path with colons and
                // backslashes removed, so C:\data\ becomes "Cdata". An empty CRC is kept as is.
                if (code8d == "0")
                {
                    code8d = Strings.Replace(Strings.Replace(GetFilePath(strFileName), ":", "", 1, -1, Microsoft.VisualBasic.CompareMethod.Text), "\\", "", 1, -1, Microsoft.VisualBasic.CompareMethod.Text).ToString();
                }
                string sCount = lCount.ToString("0000000");

                string sBaseName;
                if (OnlyName)
                {
                    sBaseName = code8d + sCount + OnlyFileName(FileNameOnly(strFileName)) + FileExtensionOnly(strFileName) + ".rbb";
                }
                else
                {
                    sBaseName = strExt + "\\" + code8d + sCount + OnlyFileName(FileNameOnly(strFileName)) + FileExtensionOnly(strFileName) + ".rbb";
                }

                return sBaseName;
            }
            catch (Exception ex)
            {
                log.WriteLog("(GenBaseFileName)" + ex.Message, 0, 3, "");
                return "";
            }


        }
        /// <summary>
        /// Patch-file counterpart of GenBaseFileName. It uses the same folder prefix, CRC fallback,
        /// count, stem and extension, then appends "patch", PatchCount and .rbp, so PatchCount 3
        /// ends in reportdocpatch3.rbp. There is no try block, so exceptions reach the caller.
        /// </summary>
        public string GenTargetFileName(string strFileName, long PatchCount, string strExt, long lCount)
        {
            string code8d = CalculateCRC(strFileName);
            if (code8d == "0")
            {
                code8d = Strings.Replace(Strings.Replace(GetFilePath(strFileName), ":", "", 1, -1, Microsoft.VisualBasic.CompareMethod.Text), "\\", "", 1, -1, Microsoft.VisualBasic.CompareMethod.Text).ToString();
            }
            string sCount = lCount.ToString("0000000");

            return strExt + "\\" + code8d + sCount + OnlyFileName(FileNameOnly(strFileName)) + FileExtensionOnly(strFileName) + "patch" + PatchCount.ToString() + ".rbp";


        }
        /// <summary>
        /// Builds the same name as the seven-argument overload. The size field stays twelve zeros
        /// whatever lngSize holds.
        /// </summary>
        public string DummyStoreNameCreate(string strOrigName, string sExt, long lCount, int BackupType, int ResultCode, string PluginType, int LinkType, long lngSize)        //VOL13.42x
        {
            // VOL13.42x <0>
            string sFname;  //strFileName
            string strdttm;
            string code8d;
            string sCount;  //"0000000"
            string sSizeCode;
            string sDriveCode;

            // VOL13.42x </0>

            int Charslen;
            int fpos;

            Charslen = intStoreNameChars;
            code8d = "00000000";

            // Prefix rules match the other overload: truncate to StoreNameChars, replace spaces
            // with underscores, and replace wide or reserved characters first.
            if (Charslen > 0)
            {
                sFname = FileNameOnly(strOrigName);

                if (!ContainsUnicodeCharacter(sFname))
                {
                    if (Strings.Len(sFname) > Charslen)
                        sFname = Strings.Left(sFname, Charslen);
                    sFname = Strings.Replace(sFname, " ", "_");
                }
                else
                {
                    sFname = ReplacedUnicodeFilename(sFname);

                    if (Strings.Len(sFname) > Charslen)
                        sFname = Strings.Left(sFname, Charslen);
                    sFname = Strings.Replace(sFname, " ", "_");
                }

            }
            else
            {
                sFname = "";
            }

            string sStoreName;
            string BAKname;
            string backuptype2;
            string sPluginCode;
            string catflag;
            #region "Changed 20110425-0305"
            DateTime dtNow = System.DateTime.Now;
            strdttm = Strings.Format(dtNow, "yyyyMMdd") + Strings.Format(dtNow, "HHmm");
            #endregion
            sCount = lCount.ToString("0000000");

            sSizeCode = "000000000000";

            // A path without a colon makes Substring throw here.
            fpos = strOrigName.IndexOf(":");
            sDriveCode = Strings.Asc(strOrigName.Substring(0, fpos).ToUpper()).ToString();

            #region "ADDED 20080306"
            BAKname = BackupTypeDescription(BackupType);

            backuptype2 = "";
            if (BAKname == "BitBackup")
            {
                if (ResultCode == 0)
                {
                    backuptype2 = "F";
                }

                if (ResultCode == 1)
                {
                    backuptype2 = "B";
                }

                if (ResultCode == 2)
                {
                    backuptype2 = "P";
                }

            }
            else
            {
                backuptype2 = Strings.Left(BAKname, 1);
            }
            switch (PluginType)
            {
                case "System State":
                    sPluginCode = "S";
                    break;
                case "Active Directory":
                    sPluginCode = "A";
                    break;
                case "SQL Server":
                    sPluginCode = "Q";
                    break;
                case "Exchange Server":
                    sPluginCode = "X";
                    break;
                case "SharePoint":
                    sPluginCode = "P";
                    break;
                case "Exchange Server(VSS)":
                    sPluginCode = "C";
                    break;
                case "Exchange Server-Database Level":
                    sPluginCode = "C";
                    break;
                case "Active Directory(VSS)":
                    sPluginCode = "D";
                    break;
                case "Outlook":                 //Added 20151205-2-20
                    sPluginCode = "O";
                    break;
                default:
                    sPluginCode = "N";
                    break;
            }
            catflag = "N";
            #endregion

            if (sFname != "")
            {
                sFname = sFname + "_";
            }
            sStoreName = sFname + strdttm + "." + code8d + sSizeCode + sCount + sDriveCode + backuptype2 + sPluginCode + catflag + sExt + ".rbx";

            return sStoreName;

        }
        #endregion

        /// <summary>
        /// Performs the same test as ContainsUnicodeCharacter: true for any character above 255 or
        /// any of the nine reserved path characters.
        /// </summary>
        public bool ContainsUnicodeCharacter_New(string input)        //Added 20151030-1 for UpdateLocalBackupInfo
        {
            foreach (char c in input.ToCharArray())
            {
                if (c > 255)
                {
                    return true;
                }

                if (c == '\\' || c == '/' || c == ':' || c == '*' || c == '?' || c == '"' || c == '<' || c == '>' || c == '|')
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Performs the same length-preserving replacement as ReplacedUnicodeFilename, with the
        /// same empty result on null.
        /// </summary>
        public string ReplacedUnicodeFilename_New(string input)        //Added 20151126-30 for UpdateLocalBackupInfo
        {
            try
            {
                int Leng = Strings.Len(input);
                int iPos = 0;
                char[] aChars = new char[Leng];
                char cReplacement = Convert.ToChar("_");

                foreach (char c in input.ToCharArray())
                {
                    if (c > 255)
                    {
                        aChars[iPos] = cReplacement;
                        iPos = iPos + 1;
                    }
                    else if (c == '\\' || c == '/' || c == ':' || c == '*' || c == '?' || c == '"' || c == '<' || c == '>' || c == '|')
                    {
                        aChars[iPos] = cReplacement;
                        iPos = iPos + 1;
                    }
                    else
                    {
                        aChars[iPos] = c;
                        iPos = iPos + 1;
                    }
                }

                return new string(aChars);
            }
            catch (Exception ex)
            {
                return "";
            }

        }

        /// <summary>
        /// Maps a folder label to a path. Windows and Winnt both read the windir variable, which is
        /// null if that variable is unset. The other labels use Environment.SpecialFolder or the
        /// Visual Basic temp directory. Unknown labels and exceptions give an empty string.
        /// </summary>
        private string GetSpecialFolderPath(string sfilter)
        {
            try
            {
                string sRetval;

                switch (sfilter)
                {
                    case "Windows":
                        {
                            sRetval = System.Environment.GetEnvironmentVariable("windir");
                            break;
                        }
                    case "Winnt":
                        {
                            sRetval = System.Environment.GetEnvironmentVariable("windir");
                            break;
                        }
                    case "System":
                        {

                            sRetval = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System);
                            break;
                        }
                    case "Temporary":
                        {
                            sRetval = Microsoft.VisualBasic.FileIO.SpecialDirectories.Temp;
                            break;
                        }
                    case "Temporary Internet Files":
                        {
                            sRetval = System.Environment.GetFolderPath(System.Environment.SpecialFolder.InternetCache);
                            break;
                        }
                    case "Cookies":
                        {
                            sRetval = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Cookies);
                            break;
                        }
                    case "History":
                        {

                            sRetval = System.Environment.GetFolderPath(System.Environment.SpecialFolder.History);

                            break;
                        }
                    case "Application Data":
                        {


                            sRetval = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                            break;
                        }
                    default:
                        {
                            return "";
                        }
                }
                return sRetval;
            }
            catch (Exception ex)
            {
                return "";
            }
        }


        /// <summary>
        /// Same as FileNameOnly: FileInfo.Name, or an empty string when the constructor throws.
        /// </summary>
        private string FileNameOnly_New(string fname)
        {
            try
            {
                FileInfo fTest = new FileInfo(fname);
                return fTest.Name;
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        /// <summary>
        /// Removes the last extension by scanning from the end down to position 2 for a dot, with
        /// Strings.Mid counting from 1. For example, "a.b.c" gives "a.b". A dot only in the first
        /// position, as in ".profile", or no dot at all leaves the text unchanged.
        /// </summary>
        private string OnlyFileName(string fname)
        {
            try
            {
                string strFname = fname;
                string wkstr = strFname;

                for (Int32 i = Strings.Len(wkstr); i > 1; i--)
                {
                    if (Strings.Mid(wkstr, i, 1) == ".")
                    {
                        strFname = Strings.Left(wkstr, i - 1);
                        break;
                    }
                }

                return strFname;
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        /// <summary>
        /// Directory of the path with a trailing backslash, so C:\data\a.txt gives C:\data\, and
        /// C:\a.txt gives C:\ unchanged. Any exception gives an empty string.
        /// </summary>
        private string GetFilePath(string strIn)
        {
            try
            {
                FileInfo fin = new FileInfo(strIn);
                return AppendBS(fin.DirectoryName);
            }
            catch (Exception ex)
            {
                return "";
            }
        }


        /// <summary>
        /// Adds a backslash only when one is missing. Null input throws.
        /// </summary>
        public string AppendBS(string strA)
        {
            string sRes;
            if (strA.EndsWith("\\"))
            {
                sRes = strA;
            }
            else
            {
                sRes = strA + "\\";
            }
            return sRes;
        }

        /// <summary>
        /// Extension including its leading dot, or an empty string when FileInfo throws.
        /// </summary>
        private string FileExtOnly(string fname)
        {
            try
            {
                FileInfo fTest = new FileInfo(fname);
                return fTest.Extension;
            }
            catch (Exception ex)
            {
                return "";
            }

        }

        /// <summary>
        /// Strings.Mid from position 2 drops the leading dot, so "x.tar.gz" gives "gz" and a name
        /// with no extension gives an empty string.
        /// </summary>
        private string FileExtensionOnly(string fname)
        {
            try
            {
                FileInfo fTest = new FileInfo(fname);
                return Strings.Mid(fTest.Extension, 2);
            }
            catch (Exception ex)
            {
                return "";
            }

        }


        /// <summary>
        /// Deletes the file if it exists, then deletes its folder when that folder holds no files.
        /// DirectoryInfo.Delete without recursion throws for a folder that still has subfolders.
        /// That exception, like every other one here, is swallowed.
        /// </summary>
        public void DelFileAndFolder(string strFile)
        {
            try
            {
                FileInfo fInfo = new FileInfo(strFile);
                if (fInfo.Exists)
                {
                    fInfo.Delete();
                }

                DirectoryInfo dInfo = new DirectoryInfo(GetFilePath(strFile));
                if (dInfo.GetFiles().Length == 0)
                {
                    dInfo.Delete();
                }
            }
            catch (Exception ex)
            {
            }

        }
        /// <summary>
        /// Steps a hex suffix as GetNextExt does, but cuts with Substring. At the end, a non-empty
        /// DBConn.NP_Ext replaces the computed value. Text that is not hex makes Convert.ToInt32
        /// throw, and that exception is not caught.
        /// </summary>
        public string GetNextExt_OLD(string strHex)
        {
            string fName = "";
            long n_num;
            int strLen;
            string strpad = "";

            if (string.IsNullOrEmpty(strHex))
            {
                fName = "001";
            }
            else
            {

                n_num = Convert.ToInt32(strHex, 16) + 1;

                int i;

                string strHex_num = n_num.ToString("X");
                strLen = strHex_num.Length;

                // Below 4095, two zeros of padding and the last three characters give a three-wide
                // result, so "009" gives "00A".
                if (n_num < 4095)
                {
                    strpad = "00";
                    strHex_num = strpad + strHex_num;
                    fName = strHex_num.Substring(strHex_num.Length - 3);
                }
                else
                {
                    for (i = 1; i <= (strLen - 1); i++)
                    {
                        strpad = strpad + "0";
                    }
                    strHex_num = strpad + strHex_num;
                    #region "Changed(20161216-2)"
                    try
                    {
                        // For results wider than three digits, a start of Length-3 plus strLen
                        // characters runs past the end and throws. The catch then takes the last
                        // strLen characters, so "FFF" yields "1000" from "0001000".
                        fName = strHex_num.Substring(strHex_num.Length - 3, strLen);
                    }
                    catch (Exception ex)
                    {
                        fName = strHex_num.Substring(strHex_num.Length - strLen, strLen);
                    }
                    #endregion
                }
            }
            try
            {
                if (DBConn.NP_Ext != "" && DBConn.NP_Ext != null)
                {
                    fName = DBConn.NP_Ext;
                }
            }
            catch (Exception ex) {
            
            }
           

            return fName;


        }
        /// <summary>
        /// Returns the next hex suffix: empty gives 001, 00A gives 00B, and FFE gives FFF. From
        /// 4095 up, the width follows the value, so FFF gives 1000. Text that is not hex is logged
        /// and gives an empty string.
        /// </summary>
        public string GetNextExt(string strHex)
        {
            string fName = "";
            try
            {
                long n_num;
                int strLen;
                string strpad = "";

                if (string.IsNullOrEmpty(strHex))
                {
                    fName = "001";
                }
                else
                {

                    n_num = Convert.ToInt32(strHex, 16) + 1;

                    int i;

                    string strHex_num = n_num.ToString("X");
                    strLen = strHex_num.Length;

                    // Values below 4095 are padded with two zeros and cut to their last three
                    // characters, so every result from 001 to FFE is three wide.
                    if (n_num < 4095)
                    {
                        strpad = "00";
                        strHex_num = strpad + strHex_num;
                        fName = Right(strHex_num, 3);
                    }
                    else
                    {
                        // Padding with strLen-1 zeros and keeping the last strLen characters
                        // returns the hex digits unchanged.
                        for (i = 1; i <= (strLen - 1); i++)
                        {
                            strpad = strpad + "0";
                        }
                        strHex_num = strpad + strHex_num;
                        fName = Right(strHex_num, strLen);
                    }
                }
            }
            catch (Exception ex)
            {
                log.WriteLog("GetNextExt() => Previous Folder : " + strHex.ToString(), 0, 0, "");
                log.WriteLog("Excp(GetNextExt()) => ex : " + ex.Message.ToString(), 0, 0, "");
            }
            return fName;
        }
        /// <summary>
        /// Wraps Strings.Right. Null or empty input gives an empty string. A negative length makes
        /// Strings.Right throw, which is logged and also gives an empty string.
        /// </summary>
        public string Right(string param, int length)
        {
            string result = "";
            try {
                if (!string.IsNullOrEmpty(param))
                {
                    result = Strings.Right(param, length);
                }
            }
            catch (Exception ex) {
                log.WriteLog("Excp(Right()) - Ex : " + ex.Message.ToString(), 0, 0, "");
                log.WriteLog("Right() => param : " + param.ToString(), 0, 0, "");
                log.WriteLog("Right() => length : " + length.ToString(), 0, 0, "");
            }
            return result;
        }
        #endregion
    }

}
