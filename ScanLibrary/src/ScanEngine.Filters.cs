/*
 * Builds what a backup scan and preparation pass needs: encoded store file names for prepared
 * files, file-system filter sets made from the engine's skip, include and exclude settings, and
 * OLE DB connections. The connections go either to the database chosen in the registry (an Access
 * file or SQL Server) or to a temporary Access file. Event handlers pass the file-system library's
 * progress, item errors and over-long paths on to this engine's own events and log.
 * ParallelProcess is the per-item worker of a multi-threaded preparation run. Each call atomically
 * claims the next item index, checks the destination drive and the cancel or pause status, and
 * uses locked name lists so that no original name is prepared twice. The many plain properties
 * expose engine state to callers.
 */
namespace ScanLibrary
{
    using System;
    using System.Collections;
    using System.Data;
    using System.Data.OleDb;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.InteropServices;
    using Microsoft.VisualBasic;
    using Microsoft.VisualBasic.CompilerServices;
    using Microsoft.Win32;
    using rbCompress;
    using rbstam;
    using System.ServiceProcess;
    using Xceed.FileSystem;


    public partial class ScanEngine
    {
        // Methods
        public string StoreNameCreate(string strOrigName, string sExt, long lCount, int BackupType, int ResultCode, string PluginType, int LinkType, long lngSize)
        {
            clsLog.WriteLog("[Debug Prep] - StoreNameCreate: Begin", 3, 2);
            string fileName;
            string dateStamp;
            string extension;
            string pLUGINDigit;
            string backupTypeName;
            string countText;
            string sizeText;
            int intPos;
            checked
            {
                // A positive intStoreNameChars puts a shortened copy of the original file name at
                // the front of the store name. Zero or less gives an empty prefix, which selects
                // the shorter name form built at the end of this method.
                if (this.intStoreNameChars > 0)
                {
                    fileName = FileNameOnly(strOrigName);
                    // Names with Unicode characters first go through
                    // clsgen.ReplacedUnicodeFilename. Both branches then truncate and turn spaces
                    // into underscores, in that order. Example: My Report.docx with
                    // intStoreNameChars 6 becomes My Rep and then My_Rep.
                    if (!clsgen.ContainsUnicodeCharacter(fileName))
                    {
                        if (Strings.Len(fileName) > this.intStoreNameChars)
                        {
                            fileName = Strings.Left(fileName, this.intStoreNameChars);
                        }
                        fileName = Strings.Replace(fileName, " ", "_", 1, -1, CompareMethod.Text);

                    }
                    else
                    {
                        fileName = clsgen.ReplacedUnicodeFilename(fileName);
                        if (Strings.Len(fileName) > this.intStoreNameChars)
                        {
                            fileName = Strings.Left(fileName, this.intStoreNameChars);
                        }
                        fileName = Strings.Replace(fileName, " ", "_", 1, -1, CompareMethod.Text);
                    }
                }
                else
                {
                    fileName = "";
                }
                extension = sExt;
                // The CRC is taken over the path as given. CalculateCRC returns an empty string on
                // failure, and both that and a bare 0 become eight zeros, so the CRC field is
                // never empty.
                string crc = this.CalculateCRC(strOrigName);
                if (crc == "0")
                {
                    crc = "00000000";
                }
                else if (crc == "")
                {
                    crc = "00000000";
                }
                DateTime now = DateTime.Now;
                // Twelve digits, year through minute, in local time. Two calls within the same
                // minute get the same stamp, so only the later fields can tell such names apart.
                dateStamp = Strings.Format(now, "yyyyMMdd") + Strings.Format(now, "HHmm");

                // Zero-padded to at least seven digits, e.g. 42 gives 0000042. A count above seven
                // digits simply makes the field longer.
                countText = lCount.ToString("0000000");

                // Zero-padded to at least twelve digits, e.g. 1234 bytes gives 000000001234.
                sizeText = lngSize.ToString("000000000000");
                // strOrigName must contain a colon. With none, such as a path starting with two
                // backslashes, IndexOf gives -1 and Substring throws, and the exception reaches
                // the caller because nothing here catches it. Strings.Asc takes the character code
                // of the first character before the colon, so C:\Docs\a.txt gives 67 and D:\x
                // gives 68.
                intPos = strOrigName.IndexOf(":");

                pLUGINDigit = Strings.Asc(strOrigName.Substring(0, intPos).ToUpper()).ToString();
                // The backup-type field is the first letter of the word BackupTypeDescription
                // returns: type 3 gives F, 1 gives I, 2 gives D, and an unknown type gives an
                // empty field.
                backupTypeName = this.BackupTypeDescription(BackupType);
                string backupTypeLetter;
                // For BitBackup (type 4) the letter comes from ResultCode instead: 0 gives F, 1
                // gives B, 2 gives P, and any other value leaves the field empty. ResultCode is
                // compared as text, which for an int gives the same result as a numeric
                // comparison.
                if (!Operators.CompareString(backupTypeName, "BitBackup", false).Equals(0))
                {
                    backupTypeLetter = Strings.Left(backupTypeName, 1);
                }
                else
                {
                    backupTypeLetter = "";
                    if (Operators.CompareString(Conversions.ToString(ResultCode), "0", false).Equals(0))
                    {
                        backupTypeLetter = "F";
                    }
                    if (Operators.CompareString(Conversions.ToString(ResultCode), "1", false).Equals(0))
                    {
                        backupTypeLetter = "B";
                    }
                    if (Operators.CompareString(Conversions.ToString(ResultCode), "2", false).Equals(0))
                    {
                        backupTypeLetter = "P";
                    }
                }
                string pluginLetter;
                // The plugin name must match exactly, with case. Both Exchange VSS names map to C,
                // and a null or unlisted name falls to the default N.
                switch (PluginType)
                {
                    case "System State":
                        pluginLetter = "S";
                        break;
                    case "Active Directory":
                        pluginLetter = "A";
                        break;
                    case "SQL Server":
                        pluginLetter = "Q";
                        break;
                    case "Exchange Server":
                        pluginLetter = "X";
                        break;
                    case "SharePoint":
                        pluginLetter = "P";
                        break;
                    case "Exchange Server(VSS)":
                        pluginLetter = "C";
                        break;
                    case "Exchange Server-Database Level":
                        pluginLetter = "C";
                        break;
                    case "Active Directory(VSS)":
                        pluginLetter = "D";
                        break;
                    case "Outlook":
                        pluginLetter = "O";
                        break;
                    default:
                        pluginLetter = "N";
                        break;
                }
                string linkTypeLetter;
                // Link type 0 gives N, 1 gives F, 2 gives D. Any other value adds nothing, which
                // makes the name one character shorter.
                switch (LinkType)
                {
                    case 0:
                        linkTypeLetter = "N";
                        break;
                    case 1:
                        linkTypeLetter = "F";
                        break;
                    case 2:
                        linkTypeLetter = "D";
                        break;
                    default:
                        linkTypeLetter = string.Empty;
                        break;
                }
                // With a prefix, the name is: prefix, underscore, stamp, dot, then the fixed
                // fields with no separators, the last three characters of the extension (or all of
                // it if shorter), and .rbx. Example: prefix My_Rep, size 1234, count 42, drive C,
                // backup type 3, no plugin, link type 0 and extension .docx give
                // My_Rep_<stamp>.<crc>000000001234000004267FNNocx.rbx.
                if (!Operators.CompareString(fileName, "", false).Equals(0))
                {
                    string bases = fileName + "_";
                    bases = string.Concat(new string[]
                    {
                    bases,
                    dateStamp,
                     ".",
                    crc,
                    sizeText,
                    countText,
                    pLUGINDigit,
                    backupTypeLetter,
                    pluginLetter,
                    linkTypeLetter,
                    Strings.Right(extension, 3),
                    ".rbx"
                    });
                    return bases;
                }
                // Without a prefix the name starts directly with the stamp and has no underscore.
                // Every later field is built the same way.
                string bases2 = dateStamp + ".";
                bases2 = string.Concat(new string[]
                {
                bases2,
                crc,
                sizeText,
                countText,
                pLUGINDigit,
                backupTypeLetter,
                pluginLetter,
                linkTypeLetter,
                Strings.Right(extension, 3),
                ".rbx"
                });
                return bases2;
            }
        }

        /// <summary>
        /// Adds a backslash only when the path does not already end with one, e.g. D:\Data becomes
        /// D:\Data\ and D:\Data\ is returned unchanged. The argument must not be null, since
        /// EndsWith is called on it.
        /// </summary>
        public static string AppendBS(string strA)
        {
            string returnString;
            if (strA.EndsWith(@"\"))
            {
                returnString = strA;
            }
            else
            {
                returnString = strA + @"\";
            }
            return returnString;
        }

        /// <summary>
        /// Only 1 to 4 have names: 1 Incremental, 2 Differential, 3 Full, 4 BitBackup. Any other
        /// value returns an empty string, which StoreNameCreate turns into an empty type letter.
        /// </summary>
        public string BackupTypeDescription(int intType)
        {
            return intType != 3 ? (intType != 1 ? (intType != 4 ? (intType != 2 ? "" : "Differential") : "BitBackup") : "Incremental") : "Full";
        }

        /// <summary>
        /// Deletes the file if it exists, then deletes the folder that GetFilePath gives for it
        /// when that folder holds no files. The folder delete is not recursive, so it fails while
        /// subfolders remain. That failure and every other error are swallowed, so the caller gets
        /// no signal either way.
        /// </summary>
        private void DelFileAndFolder(string strFile)
        {
            checked
            {
                try
                {
                    FileInfo fileInfo = new FileInfo(strFile);
                    if (fileInfo.Exists)
                    {
                        fileInfo.Delete();
                    }
                    DirectoryInfo directoryInfo = new DirectoryInfo(GetFilePath(strFile));
                    if (directoryInfo.GetFiles().Length == 0)
                    {
                        directoryInfo.Delete();
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Delegates to rbmiscClass, passing the path by reference. Any exception is logged and
        /// turned into an empty string, which StoreNameCreate replaces with eight zeros.
        /// </summary>
        public string CalculateCRC(string strFilename)
        {
            string result;
            try
            {
                result = new rbstam.rbmiscClass().CalculateCRC(ref strFilename);
            }
            catch (Exception ex)
            {
                clsLog.WriteLog("Excp(CalculateCRC()): " + ex.Message, 0, 1);
                result = "";
            }
            return result;

        }

        /// <summary>
        /// Uses the same engine settings as GetFilters but without NotFilter wrappers, so the name
        /// and attribute filters select the listed names and attributes instead of leaving them
        /// out. The include list is not used. The ten-slot buffer has room for all nine possible
        /// filters. Exceptions are not caught here and reach the caller.
        /// </summary>
        public Filter[] GetFileFilters(string strExclude)
        {

            checked
            {
                Filter[] filters = new Filter[10];

                int filterCount = 0;
                if (Operators.CompareString(this.m_sASExcludeList, "", false) != 0)
                {
                    filters.SetValue(new NameFilter(this.m_sASExcludeList, FilterScope.File), filterCount);
                    filterCount++;
                }
                if (Operators.CompareString(strExclude, "", false) != 0)
                {
                    filters.SetValue(new NameFilter(strExclude, FilterScope.Folder), filterCount);
                    filterCount++;
                }
                if (this.m_bSkipHidden)
                {
                    filters.SetValue(new AttributeFilter(System.IO.FileAttributes.Hidden, FilterScope.File), filterCount);
                    filterCount++;
                }
                if (this.m_bSkipReadOnly)
                {
                    filters.SetValue(new AttributeFilter(System.IO.FileAttributes.ReadOnly, FilterScope.File), filterCount);
                    filterCount++;
                }
                if (this.m_bSkipSystem)
                {
                    filters.SetValue(new AttributeFilter(System.IO.FileAttributes.System, FilterScope.File), filterCount);
                    filterCount++;
                }
                if (this.m_bSkipTemp)
                {
                    filters.SetValue(new AttributeFilter(System.IO.FileAttributes.Temporary, FilterScope.File), filterCount);
                    filterCount++;
                }
                if (this.m_bSkipReparsePointFiles)
                {
                    filters.SetValue(new AttributeFilter(System.IO.FileAttributes.ReparsePoint, FilterScope.File), filterCount);
                    filterCount++;
                }
                if (this.m_bSizeFilter)
                {
                    filters.SetValue(new SizeFilter(this.m_MinFileSize, this.m_MaxFileSize), filterCount);
                    filterCount++;
                }
                if (this.m_bDateFilter)
                {
                    filters.SetValue(new DateTimeFilter(this.m_MinDate, this.m_MaxDate, DateTimeFilter.ApplicableDateTime.All, FilterScope.File), filterCount);
                    filterCount++;
                }
                // Slots are filled from index 0 upward, so the non-null entries are exactly the
                // first filterCount. Copying them gives GetFiltersFromParams an array with no null
                // gaps.
                Filter[] usedFilters = new Filter[filterCount];
                int index = 0;
                foreach (Filter filter in filters)
                {
                    if (filter != null)
                    {
                        usedFilters.SetValue(filter, index);
                        index++;
                    }
                }

                return Filter.GetFiltersFromParams(usedFilters);
            }
        }
        
        /// <summary>
        /// Builds the filter set for a scan. The exclude list, the folder patterns in strExclude
        /// and each enabled skip-attribute flag are wrapped in NotFilter so that matching items are
        /// left out. The include list, size range and date range select items directly. Any
        /// exception is logged and null is returned, so callers must handle a null result.
        /// </summary>
        public Filter[] GetFilters(string strExclude)
        {
            clsLog.WriteLog("[Debug Prep] - GetFilters: Begin", 3, 2);
            Filter[] filters;
            Filter[] result;
            checked
            {
                try
                {
                    // Ten slots match the ten possible filters exactly. One more condition would
                    // need a bigger buffer, or SetValue would throw and the method would return
                    // null.
                    filters = new Filter[10];
                    int filterCount = 0;

                    if (Operators.CompareString(this.m_sASExcludeList, "", false) != 0)
                    {
                        filters.SetValue(new NotFilter(new NameFilter(this.m_sASExcludeList, FilterScope.File)), filterCount);
                        filterCount++;

                    }
                    if (Operators.CompareString(this.m_sASIncludeList, "", false) != 0)
                    {
                        filters.SetValue(new NameFilter(this.m_sASIncludeList, FilterScope.File), filterCount);
                        filterCount++;

                    }
                    if (Operators.CompareString(strExclude, "", false) != 0)
                    {
                        // The patterns in strExclude are matched with folder scope, unlike the
                        // file-scope lists above.
                        filters.SetValue(new NotFilter(new NameFilter(strExclude, FilterScope.Folder)), filterCount);
                        filterCount++;
                    }

                   
                    if (this.m_bSkipHidden)
                    {
                        filters.SetValue(new NotFilter(new AttributeFilter(System.IO.FileAttributes.Hidden, FilterScope.File)), filterCount);
                        filterCount++;
                    }
                    if (this.m_bSkipReadOnly)
                    {
                        filters.SetValue(new NotFilter(new AttributeFilter(System.IO.FileAttributes.ReadOnly, FilterScope.File)), filterCount);
                        filterCount++;
                    }
                    if (this.m_bSkipSystem)
                    {
                        filters.SetValue(new NotFilter(new AttributeFilter(System.IO.FileAttributes.System, FilterScope.File)), filterCount);
                        filterCount++;
                    }
                    if (this.m_bSkipTemp)
                    {
                        filters.SetValue(new NotFilter(new AttributeFilter(System.IO.FileAttributes.Temporary, FilterScope.File)), filterCount);
                        filterCount++;
                    }
                    if (this.m_bSkipReparsePointFiles)
                    {
                        filters.SetValue(new NotFilter(new AttributeFilter(System.IO.FileAttributes.ReparsePoint, FilterScope.File)), filterCount);
                        filterCount++;
                    }
                    if (this.m_bSizeFilter)
                    {
                        filters.SetValue(new SizeFilter(this.m_MinFileSize, this.m_MaxFileSize), filterCount);
                        filterCount++;
                    }
                    // The date filter uses ApplicableDateTime.All with m_MinDate and m_MaxDate as
                    // the range. The size filter above uses m_MinFileSize and m_MaxFileSize.
                    if (this.m_bDateFilter)
                    {
                        filters.SetValue(new DateTimeFilter(this.m_MinDate, this.m_MaxDate, DateTimeFilter.ApplicableDateTime.All, FilterScope.File), filterCount);
                        filterCount++;
                    }
                    Filter[] usedFilters = new Filter[filterCount];

                    int index = 0;
                    // Same compaction as in GetFileFilters: filled slots run contiguously from 0,
                    // so nulls only sit at the end.
                    for (int i = 0; i < filters.Length; i++)
                    {
                        Filter filter = filters[i];
                        if (filter != null)
                        {
                            usedFilters.SetValue(filter, index);
                            index++;
                        }
                    }
                    result = Filter.GetFiltersFromParams(usedFilters);


                }
                catch (Exception ex)
                {
                    clsLog.WriteLog("Excp(GetFilters()): " + ex.Message, 0, 1);
                    result = null;
                }
            }
            return result;
        }

        

        /// <summary>
        /// When the file-system library reports item progress, raises FileSelectedEvent with the
        /// item's name, full hosted path and its write, access and creation times. Nothing happens
        /// when no handler is attached.
        /// </summary>
        public void fileEvents_ItemProgression(object sender, ItemProgressionEventArgs e)
        {
            if (this.FileSelectedEvent != null)
            {
                this.FileSelectedEvent(e.CurrentItem.Name, e.CurrentItem.HostedFullName, e.CurrentItem.LastWriteDateTime, e.CurrentItem.LastAccessDateTime, e.CurrentItem.CreationDateTime);
            }
        }

        /// <summary>
        /// Raises the same FileSelectedEvent from byte-progress notifications. Subscribers
        /// therefore receive items from both progress sources and may see one file more than once.
        /// </summary>
        public void fileEvents_ByteProgression(object sender, ByteProgressionEventArgs e)
        {
            if (this.FileSelectedEvent != null)
            {
                this.FileSelectedEvent(e.CurrentItem.Name, e.CurrentItem.HostedFullName, e.CurrentItem.LastWriteDateTime, e.CurrentItem.LastAccessDateTime, e.CurrentItem.CreationDateTime);
            }
        }

        /// <summary>
        /// Passes an item error to FException with the three timestamps turned into text and the
        /// whole exception text, stack trace included. e.Action is left alone, so the library's own
        /// handling of the error applies.
        /// </summary>
        public void fileEvents_ItemException(object sender, ItemExceptionEventArgs e)
        {
            if (this.FException != null)
            {
                this.FException(e.CurrentItem.Name, e.CurrentItem.HostedFullName, e.CurrentItem.LastWriteDateTime.ToString(), e.CurrentItem.LastAccessDateTime.ToString(), e.CurrentItem.CreationDateTime.ToString(), e.Exception.ToString());
            }
        }

        public void fileEvents_ScanningFolder(object sender, ScanningFolderEventArgs e)
        {
            if (this.FScan != null)
            {
                this.FScan(e.CurrentItem.Name, e.CurrentItem.HostedFullName);
            }
        }

        /// <summary>
        /// Only PathTooLongException is handled. The path is logged as a non-fatal warning twice,
        /// with third WriteLog arguments 0 and 2, and the item is set to Ignore so the scan goes
        /// on. Any other path exception leaves e.Action as the library set it.
        /// </summary>
        public void fileEvents_PathException(object sender, PathExceptionEventArgs e)
        {
            if (e.Exception is PathTooLongException)
            {
                string PathTooLongErrMsg = "Scan Warning: (non-fatal advisory) '"+ e.Path.ToString() + "' (328) A file was skipped because its resulting filename on disk would exceed 260 characters.";
                clsLog.WriteLog(PathTooLongErrMsg, 0, 0);
                clsLog.WriteLog(PathTooLongErrMsg, 0, 2);
                e.Action = Xceed.FileSystem.ItemExceptionAction.Ignore;
            }
        }

        /// <summary>
        /// Turns the exclusions that lie under selectFolder into a pipe-separated list of name
        /// patterns, each being the last path segment plus an asterisk. Example: selectFolder
        /// D:\Data with entries D:\Data\Temp\*, D:\Data\old.log and E:\x gives Temp*|old.log*. An
        /// empty result means no entry applies. Every list element must be a string, or the foreach
        /// cast throws.
        /// </summary>
        public string getCurrentExcludeList(string selectFolder, ArrayList excludeList)
        {
            
            clsLog.WriteLog("[Debug Prep] - getCurrentExcludeList: Begin", 0, 2);
            string strAppendedString = string.Empty;

            foreach (string excludeFile in excludeList)
            {
                string strExFile = excludeFile;
                // A trailing \* marks a whole-subfolder exclusion. It is cut off so that
                // Path.GetFileName gives the folder name; without this step the pattern would come
                // out as ** instead of Temp*.
                if (Strings.Right(strExFile, 2) == "\\*")
                {
                    strExFile = Strings.Left(excludeFile, strExFile.Length - 2); //to cut off "\*" in case this is a subdirectory exclusion
                }
                // StartsWith here is case-sensitive and culture-aware, so d:\data\x does not match
                // D:\Data. Deeper entries such as D:\Data\A\B also match, but add only their last
                // segment, B*.
                if (strExFile.StartsWith(ScanEngine.AppendBS(selectFolder)))
                {
                    strAppendedString += strAppendedString == string.Empty ? (Path.GetFileName(strExFile)) + "*" : "|" + (Path.GetFileName(strExFile)) + "*";
                }

            }
            return strAppendedString;
        }


        /// <summary>
        /// SetID and every property after it are plain get/set wrappers over private fields of this
        /// partial class, with no checks or side effects. Only the ones whose fields this file
        /// reads get their own note below.
        /// </summary>
        public long SetID
        {
            get
            {
                return this.lngSetID;
            }
            set
            {
                this.lngSetID = value;
            }
        }

        public string Extension
        {
            get
            {
                return this.strExtension;
            }
            set
            {
                this.strExtension = value;
            }
        }

        public string DBError
        {
            get
            {
                return this.strDBError;
            }
            set
            {
                this.strDBError = value;
            }
        }

        public string SecureKey
        {
            get
            {
                return this.strSecureKey;
            }
            set
            {
                this.strSecureKey = value;
            }
        }

        public int EncryptMethod
        {
            get
            {
                return this.intEncryptMethod;
            }
            set
            {
                this.intEncryptMethod = value;
            }
        }

        public string StoreName
        {
            get
            {
                return this.strStorename;
            }
            set
            {
                this.strStorename = value;
            }
        }

        public string PluginName
        {
            get
            {
                return this.strPluginName;
            }
            set
            {
                this.strPluginName = value;
            }
        }

        public string DepFolder
        {
            get
            {
                return this.strDepFolder;
            }
            set
            {
                this.strDepFolder = value;
            }
        }

        public string BackupStamp
        {
            get
            {
                return this.strBackupStamp;
            }
            set
            {
                this.strBackupStamp = value;
            }
        }

        public string BasePatchName
        {
            get
            {
                return this.strBasePatchName;
            }
            set
            {
                this.strBasePatchName = value;
            }
        }

        public long PatchCount
        {
            get
            {
                return this.lngPatchCount;
            }
            set
            {
                this.lngPatchCount = value;
            }
        }

        public long BaseRes
        {
            get
            {
                return this.lngBaseRes;
            }
            set
            {
                this.lngBaseRes = value;
            }
        }

        public long PatchResult
        {
            get
            {
                return this.lngPatchResult;
            }
            set
            {
                this.lngPatchResult = value;
            }
        }

        public string PatchName
        {
            get
            {
                return this.strPatchName;
            }
            set
            {
                this.strPatchName = value;
            }
        }

        public string FullPFolder
        {
            get
            {
                return this.strFullPFolder;
            }
            set
            {
                this.strFullPFolder = value;
            }
        }

        public long schFilesToProcess
        {
            get
            {
                return this.lngschFilesToProcess;
            }
            set
            {
                this.lngschFilesToProcess = value;
            }
        }

        public bool IsStartScan
        {
            get
            {
                return this.bIsStartScan;
            }
            set
            {
                this.bIsStartScan = value;
            }
        }

        public int schType
        {
            get
            {
                return this.intschType;
            }
            set
            {
                this.intschType = value;
            }
        }

        /// <summary>
        /// StoreNameCreate takes its link type as an argument, so setting this property by itself
        /// does not change generated names.
        /// </summary>
        public int LinkType
        {
            get
            {
                return this.intLinkType;
            }
            set
            {
                this.intLinkType = value;
            }
        }

        /// <summary>
        /// StoreNameCreate reads the backing field. A positive value caps the file-name prefix at
        /// that many characters; zero or less leaves the prefix out.
        /// </summary>
        public int StoreNameChars
        {
            get
            {
                return this.intStoreNameChars;
            }
            set
            {
                this.intStoreNameChars = value;
            }
        }

        public int PatchType
        {
            get
            {
                return this.intPatchType;
            }
            set
            {
                this.intPatchType = value;
            }
        }
        public string TargetFile
        {
            get
            {
                return strTargetFile;
            }

            set
            {
                strTargetFile = value;
            }
        }
        public long FilesSelected
        {
            get
            {
                return mlngFilesSelected;
            }

            set
            {
                mlngFilesSelected = value;
            }
        }
        public long BytesSelected
        {
            get
            {
                return mlngBytesSelected;
            }

            set
            {
                mlngBytesSelected = value;
            }
        }
        public long FullSize
        {
            get
            {
                return mfullsize;
            }

            set
            {
                mfullsize = value;
            }
        }
        public long FullCount
        {
            get
            {
                return mlngFullCount;
            }

            set
            {
                mlngFullCount = value;
            }
        }
        public string TempPathLocation
        {
            get { return TempPath; }
            set { TempPath = value; }
        }
        public string BitBackupTemp
        {
            get { return BitBackupRefPath; }
            set { BitBackupRefPath = value; }
        }

        /// <summary>
        /// ParallelProcess checks that the root of this path exists before preparing items for a
        /// C2D destination.
        /// </summary>
        public string TempPathLocation_C2D
        {
            get { return TempPath_C2D; }
            set { TempPath_C2D = value; }
        }

        public bool CatalogTemp
        {
            get { return bCatalogTemp; }
            set { bCatalogTemp = value; }
        }

        public string PrepSubFolder
        {
            get { return sPrepSubFolder; }
            set { sPrepSubFolder = value; }
        }

        public string TempLocation_C2D
        {
            get { return Temp_C2D; }
            set { Temp_C2D = value; }
        }
        public string UnsecureKey
        {
            get { return mUnsecurekey; }
            set { mUnsecurekey = value; }
        }

        public string Comment
        {
            get { return strComment; }
            set { strComment = value; }
        }

        public string HexKey
        {
            get { return strHexKey; }
            set { strHexKey = value; }
        }

        public long NumOfPatches
        {
            get { return this.mlngNumOfPatches; }
            set { this.mlngNumOfPatches = value; }
        }

        public long ThresholdSize
        {
            get { return this.mlngThresholdSize; }
            set { this.mlngThresholdSize = value; }
        }

        public long FilesPrepared
        {
            get { return this.mlngFilesPrepared; }
            set { this.mlngFilesPrepared = value; }
        }

        /// <summary>
        /// Opens oleDB on the main database. The connection string is built from the registry only
        /// while _ConnString is null, then reused. Initiate_TempDB_Connection overwrites that same
        /// field, so after it runs this method opens the temporary database without reading the
        /// registry. Every error, including a failed open, is only logged, so callers must not
        /// assume oleDB is open afterwards.
        /// </summary>
        public void InitiateConnection()
        {
            checked
            {
                try
                {
                    if (_ConnString == null)
                    {
                        RegistryKey registryKey = null;
                        // The Settings key is opened writable, first in the native view and then
                        // under Wow6432Node, where 32-bit software on 64-bit Windows keeps it. If
                        // both lookups fail, registryKey stays null and the next GetValue throws
                        // into the outer catch.
                        registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Quantum Tech, Inc.\\Remote Backup\\Settings", true);
                        if (registryKey == null)
                        {
                            registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\Quantum Tech, Inc.\\Remote Backup\\Settings", true);
                        }
                        // ClientDB holds a folder; backup.mdb is added after making sure the
                        // folder ends with a backslash.
                        this._DBPath = ScanEngine.AppendBS(Convert.ToString(registryKey.GetValue("ClientDB"))) + "backup.mdb";
                        if (this._DBPath == null)
                        {
                            this._DBPath = @"C:\Program Files\Remote Backup\backup.mdb";
                        }
                        try
                        {
                            // Convert.ToInt32 of a missing value gives 0, so an absent DBType
                            // selects the Access file. Only a value that cannot be converted
                            // reaches this catch.
                            this.intDBType = Convert.ToInt32(registryKey.GetValue("DBType"));
                        }
                        catch
                        {
                            this.intDBType = 0;
                        }
                        try
                        {
                            // A missing value makes ToString throw, which stops the remaining
                            // reads. Values read before it are kept, and the later fields keep
                            // whatever they held before.
                            this.sDBDatabase = registryKey.GetValue("DBName").ToString();
                            this.sDBServer = registryKey.GetValue("DBServer").ToString();
                            this.sDBUser = registryKey.GetValue("DBUser").ToString();
                            this.sDBPass = registryKey.GetValue("DBPass").ToString();
                        }
                        catch
                        {
                        }
                        // DBType 0 opens the Access file through the Jet provider. DBType 1 uses
                        // SQLOLEDB with Windows authentication when no user is set and a SQL login
                        // otherwise, both with intConnectionTimeOut. Any other value leaves
                        // _ConnString null, so the open below fails and is only logged.
                        if (this.intDBType == 0)
                        {

                            _ConnString = "Provider=Microsoft.Jet.OLEDB.4.0; Data Source=" + _DBPath + "; Mode=16";

                        }
                        else if (this.intDBType == 1)
                        {
                            if (Operators.CompareString(this.sDBUser, null, false) == 0 || Operators.CompareString(this.sDBUser, "", false) == 0)
                            {
                                this._ConnString = "Provider=SQLOLEDB;Data Source=" + this.sDBServer + ";Initial Catalog=" + this.sDBDatabase + ";Integrated Security=SSPI;Connection Timeout=" + this.intConnectionTimeOut.ToString() + ";";
                            }
                            else
                            {
                                this._ConnString = "Provider=SQLOLEDB;Data Source=" + this.sDBServer + ";Initial Catalog=" + this.sDBDatabase + ";User ID=" + this.sDBUser + ";Password=" + this.sDBPass + ";Connection Timeout=" + this.intConnectionTimeOut.ToString() + ";";
                            }
                        }
                    }
                    // Each call creates a new connection object and replaces the reference held in
                    // oleDB.
                    this.oleDB = new OleDbConnection(this._ConnString);
                    this.oleDB.Open();
                }
                catch (Exception ex)
                {
                    clsLog.WriteLog("Error in establishing connection to the database: " + ex.Message, 0, 1);
                }
            }
        }

        /// <summary>
        /// Always rebuilds _ConnString for the Access file at DBPath_MDB plus DBName_MDB and opens
        /// oleDB on it. On success it also gives the same string to xzip.TempDBConnectionString.
        /// Because _ConnString is shared, a later InitiateConnection call reuses this string.
        /// </summary>
        public void Initiate_TempDB_Connection()
        {
            this._DBFullPath = ScanEngine.AppendBS(this.DBPath_MDB) + this.DBName_MDB;
            // Debug lines are written only when strNpLog is Prep-DB, PrepP or True.
            // ParallelProcess checks for Prep instead of Prep-DB.
            if (this.strNpLog == "Prep-DB" || this.strNpLog == "PrepP" || this.strNpLog == "True")
            {
                clsLog.WriteLog("[Debug-Prep] - Initiate_TempDB_Connection: Begin", 0, 2);
            }
            try
            {
                _ConnString = @"Provider=Microsoft.Jet.OLEDB.4.0; Data Source=" + _DBFullPath + "; Mode=16";
                if (this.strNpLog == "Prep-DB" || this.strNpLog == "PrepP" || this.strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug-Prep] - Initiate_TempDB_Connection: _ConnString = " + _ConnString.ToString(), 0, 2);
                }
                this.oleDB = new OleDbConnection(this._ConnString);
                this.oleDB.Open();
                xzip.TempDBConnectionString = _ConnString;  
            }
            catch (Exception ex)
            {
                // Messages containing any of three fragments, matched case-insensitively, are
                // stored in sPrep_DBError and passed to WriteBackupErrorinSessioninfo. Every
                // failure, whether it matches or not, is also logged.
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }

                clsLog.WriteLog("Error in establishing connection to the database[TempDB_Connection] : " + ex.Message, 0, 1);
            }
        }
        /// <summary>
        /// Uses the same registry lookup as InitiateConnection, but caches the result in its own
        /// _ConnString_MainDB and opens oleDB_Main. It is therefore unaffected by the
        /// temporary-database string. Its SQL Server strings have no connection timeout and use the
        /// uid and pwd keywords.
        /// </summary>
        public void Initiate_MainDB_Connection()
        {
            if (this.strNpLog == "Prep-DB" || this.strNpLog == "PrepP" || this.strNpLog == "True")
            {
                clsLog.WriteLog("[Debug Prep] - Initiate_MainDB_Connection: Begin", 0, 2);
            }
            try
            {
                if (_ConnString_MainDB == null)
                {
                    RegistryKey registryKey = null;
                    registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Quantum Tech, Inc.\\Remote Backup\\Settings", true);
                    if (registryKey == null)
                    {
                        registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\Quantum Tech, Inc.\\Remote Backup\\Settings", true);
                    }
                    this._DBPath = ScanEngine.AppendBS(Convert.ToString(registryKey.GetValue("ClientDB"))) + "backup.mdb";
                    if (this._DBPath == null)
                    {
                        this._DBPath = @"C:\Program Files\Remote Backup\backup.mdb";
                    }
                    try
                    {
                        this.intDBType = Convert.ToInt32(registryKey.GetValue("DBType"));
                    }
                    catch
                    {
                        this.intDBType = 0;
                    }
                    try
                    {
                        this.sDBDatabase = registryKey.GetValue("DBName").ToString();
                        this.sDBServer = registryKey.GetValue("DBServer").ToString();
                        this.sDBUser = registryKey.GetValue("DBUser").ToString();
                        this.sDBPass = registryKey.GetValue("DBPass").ToString();
                    }
                    catch
                    {
                    }
                    if (this.intDBType == 0)
                    {
                        _ConnString_MainDB = "Provider=Microsoft.Jet.OLEDB.4.0; Data Source=" + _DBPath + "; Mode=16";
                    }
                    else if (this.intDBType == 1)
                    {
                        if (Operators.CompareString(this.sDBUser, null, false) == 0 || Operators.CompareString(this.sDBUser, "", false) == 0)
                        {
                            this._ConnString_MainDB = "Provider=SQLOLEDB;Data Source=" + this.sDBServer + ";Initial Catalog=" + this.sDBDatabase + ";Integrated Security=SSPI;";
                        }
                        else
                        {
                            this._ConnString_MainDB = "Provider=SQLOLEDB;Data Source=" + this.sDBServer + ";Initial Catalog=" + this.sDBDatabase + ";uid=" + this.sDBUser + ";pwd=" + this.sDBPass + ";";
                        }
                    }
                    if (this.strNpLog == "Prep-DB" || this.strNpLog == "PrepP" || this.strNpLog == "True")
                    {
                        clsLog.WriteLog("[Debug Prep] - Initiate_MainDB_Connection: intDBType = " + intDBType.ToString(), 0, 2);
                        // Every occurrence of the password in the string is replaced with
                        // asterisks before it is logged.
                        string sLogConnString = _ConnString_MainDB.ToString();
                        if (!string.IsNullOrEmpty(this.sDBPass))
                        {
                            sLogConnString = sLogConnString.Replace(this.sDBPass, "********");
                        }
                        clsLog.WriteLog("[Debug Prep] - Initiate_MainDB_Connection: _ConnString_MainDB = " + sLogConnString, 0, 2);
                    }
                }
                this.oleDB_Main = new OleDbConnection(this._ConnString_MainDB);
                this.oleDB_Main.Open();
            }
            catch (Exception ex)
            {
                // Same error handling as Initiate_TempDB_Connection: matching messages go to
                // sPrep_DBError and WriteBackupErrorinSessioninfo, and every failure is logged.
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }

                clsLog.WriteLog("Error in establishing connection to the database[MainDB_Connection] : " + ex.Message, 0, 1);
            }
        }
   
        /// <summary>
        /// Prepares one item of arrCompItems per call and can run on several threads at once.
        /// Locked shared lists stop two calls from preparing the same original name. sMPStatus is
        /// one field that every call writes: Running at the start, Completed at the end, Error
        /// after an exception. An early return for a duplicate name leaves it at Running.
        /// </summary>
        private void ParallelProcess()
        {
            try
            {
                // Interlocked.Increment gives each concurrent call its own index, the value after
                // incrementing: if IntFileProcess was 4, this call handles arrCompItems[5]. The
                // index is used up even when the call is cancelled or paused, and this method
                // never comes back to it.
                int intCurrIndex = System.Threading.Interlocked.Increment(ref IntFileProcess);
                this.sMPStatus = "Running";
                if (this.strNpLog == "Prep" || this.strNpLog == "PrepP" || this.strNpLog == "True")
                {
                    clsLog.WriteLog("[Debug-Prep] - ParallelProcess: sBackupProgressStatus --> " + sBackupProgressStatus.ToString(), 0, 2);
                }

                //Check for missing destination drive
                if (DestCount <= 1 && !bIsServerTrans)
                {
                    //Check if destination drive exists if destination is local, cloud or C2D. Server destination is not checked in this service.
                    if (bIsLocalTrans)
                    {
                        // The drive check runs only when DestCount is at most 1 and the transfer
                        // is not to a server. Only the first set flag among local, cloud and C2D
                        // is checked, and only for whether the path's root, such as D:\, exists.
                        string LocalPathRoot = Path.GetPathRoot(ScanEngine.AppendBS(this.LocalPath));
                        if (!System.IO.Directory.Exists(LocalPathRoot))
                        {
                            // A missing root sets bIsDriveMissing and puts the shared status to
                            // Cancel, so this call and later ones skip preparation.
                            this.bIsDriveMissing = true;
                            sBackupProgressStatus = "Cancel";
                            clsLog.WriteLog("WARN: Destination drive [" + LocalPathRoot + "] for " + this.LocalPath.ToString() + " not found or inaccessible ", 0, 1);
                        }
                    }
                    else if (bIsCloudTrans)
                    {
                        string CloudPathRoot = Path.GetPathRoot(ScanEngine.AppendBS(this.CloudPath));
                        if (!System.IO.Directory.Exists(CloudPathRoot))
                        {
                            this.bIsDriveMissing = true;
                            sBackupProgressStatus = "Cancel";
                            clsLog.WriteLog("WARN: Destination drive [" + CloudPathRoot + "] for " + this.CloudPath.ToString() + " not found or inaccessible ", 0, 1);
                        }
                    }
                    else if (bIsC2DTrans)
                    {
                        string C2DPathRoot = Path.GetPathRoot(ScanEngine.AppendBS(this.TempPathLocation_C2D));
                        if (!System.IO.Directory.Exists(C2DPathRoot))
                        {
                            this.bIsDriveMissing = true;
                            sBackupProgressStatus = "Cancel";
                            clsLog.WriteLog("WARN: Destination drive [" + C2DPathRoot + "] for " + this.TempPathLocation_C2D.ToString() + " not found or inaccessible ", 0, 1);
                        }
                    }
                }

                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                {
                    clsLog.WriteLog("ParallelProcess() --> sBackupProgressStatus : " + sBackupProgressStatus, 0, 2);
                    clsLog.WriteLog("ParallelProcess() --> bIsPausePrepration : " + this.bIsPausePrepration.ToString(), 0, 2);
                }


                // Cancel skips the item and sets bTransTmr. Pause skips it only while
                // bIsPausePrepration is also true; otherwise preparation goes on.
                if (sBackupProgressStatus != "Cancel")
                {
                    if (!(sBackupProgressStatus == "Pause" && bIsPausePrepration))
                    {
                        cFile currItem = new cFile();
                        currItem = (cFile)this.arrCompItems[intCurrIndex];
                        System.Threading.Thread.Sleep(10);

                        // The name is claimed under the lock, so when two threads get items with
                        // the same original name only one prepares it and the other returns at
                        // once. This method does not remove the name after a successful
                        // preparation.
                        lock (slstMPProcessingFiles)
                        {
                            if (!slstMPProcessingFiles.Exists(element => element == currItem.OriginalName.ToString()))
                            {
                                slstMPProcessingFiles.Add(currItem.OriginalName.ToString());
                            }
                            else
                            {
                                return;
                            }
                        }

                        // Once a VSS copy has been compressed, the copy at VssOriginalFilename is
                        // deleted. A failure is logged, and the item carries on.
                        if (currItem.CompressionCompleted && currItem.VssBackupRequired && currItem.VssBackupFinished)
                        {
                            try
                            {
                                clsLog.WriteLog("[DELETING VSS FILE] " + currItem.VssOriginalFilename, 0, 0);
                                if (File.Exists(currItem.VssOriginalFilename))
                                {
                                    File.Delete(currItem.VssOriginalFilename);
                                }
                            }
                            catch (Exception ex)
                            {
                                clsLog.WriteLog("[DEBUG] Error in vss file deletion, excp: " + ex.Message, 0, 1);
                            }
                        }

                        // Only an item that is neither in progress nor compressed is prepared. An
                        // item still waiting for its VSS copy gives back its claimed name, so a
                        // later call for the same name is not turned away.
                        if ((currItem.InProgress == false) && (currItem.CompressComplete == false))
                        {
                            if (!(currItem.VssBackupRequired && !currItem.VssBackupFinished))
                            {
                                // InProgress is set before any work starts, so a later call for
                                // this item skips it.
                                currItem.InProgress = true;
                                currItem.CompressionCompleted = false;

                                // sSubFolderforCompress is one shared field, so while several
                                // calls run it holds the subfolder of whichever item set it last.
                                sSubFolderforCompress = currItem.SubFolder.ToString();

                                if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                {
                                    clsLog.WriteLog("[Debug-Prep] - currItem.EncryptMethod = " + currItem.EncryptMethod.ToString(), 0, 2);
                                }

                                clsLog.WriteLog("PREPARE    : " + currItem.OriginalName.ToString(), 2, 1);

                                /*Copy Files*/
                                if (currItem.EncryptMethod == 1)
                                {
                                    // Only EncryptMethod 1 leads to work here, through
                                    // Copy_No_Enc_Comp_Files. Items with any other method are
                                    // marked in progress and counted without any copy call from
                                    // this method.
                                    if (strNpLog == "Prep" || strNpLog == "PrepP" || strNpLog == "True")
                                    {
                                        clsLog.WriteLog("[Debug-Prep] - Invoke Copy_No_Enc_Comp_Files()", 0, 2);
                                    }
                                    //start file copy process from here
                                    Copy_No_Enc_Comp_Files(currItem);
                                }

                                currThreadCount++;

                                // When mcPrepSet is null, no loaded-file count is kept.
                                if (this.mcPrepSet != null)
                                {
                                    this.mcPrepSet.IncrementFilesLoaded();
                                }
                            }
                            else
                            {
                                lock (slstMPProcessingFiles)
                                    slstMPProcessingFiles.Remove(currItem.OriginalName.ToString());
                            }
                        }

                        // Whether or not the item was prepared, its name is then added once to
                        // slstMPProcessedFiles under that list's own lock.
                        if (this.strNpLog == "Prep" || this.strNpLog == "PrepP" || this.strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug-Prep] - ParallelProcess: IntFileProcess --> " + this.IntFileProcess.ToString(), 0, 2);
                            clsLog.WriteLog("[Debug-Prep] - ParallelProcess: currItem.OriginalSize --> " + currItem.OriginalSize.ToString(), 0, 2);
                        }


                        //END: Preperation Process
                        lock (slstMPProcessedFiles)
                            if (Array.Exists(this.slstMPProcessedFiles.ToArray(), element => element == currItem.OriginalName.ToString()) == false)
                                this.slstMPProcessedFiles.Add(currItem.OriginalName.ToString());

                        if (this.strNpLog == "Prep" || this.strNpLog == "PrepP" || this.strNpLog == "True")
                        {
                            clsLog.WriteLog("[Debug-Prep] - ParallelProcess: currItem.OriginalName --> " + currItem.OriginalName.ToString() + " (" + currItem.OriginalSize.ToString() + ")", 0, 2);
                        }
                    }
                }
                else
                {
                    this.bTransTmr = true;
                }

                sMPStatus = "Completed";

            }
            catch (Exception ex)
            {
                // The exception is logged with third argument 2 and not rethrown, so one failing
                // item does not end the other calls.
                sMPStatus = "Error";
                clsLog.WriteLog("Excp(ParallelProcess) => Ex : " + ex.Message.ToString(), 0, 2);
            }
        }

    }
}
