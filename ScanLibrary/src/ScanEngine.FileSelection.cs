/*
 * Decides which files a scan picks up and queues the picked files for later processing.
 * FileSelectionMet first rejects repeats through FileList, then applies the globalfilters patterns
 * in CheckGlobalFilters, then a change test chosen by FileSelectionMethod. For intschType 4 it
 * also reads the Patch and Catalog tables to choose between a full base copy and a patch, and
 * leaves that choice in shared fields such as strBasePatchName, intPatchType or PatchType,
 * strTargetFile and strFullPFolder. The Add* methods mark matching Catalog or Catalog_Temp rows as
 * ProcessStage 1 and append cFile records to arrCompItems, arrNotCompItems or arrLongCompItems.
 * Small helpers split paths into name, extension and folder, and map plugin extensions to display
 * names.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.IO;
using Microsoft.VisualBasic;
using DBModule;
using rbCompress;
namespace ScanLibrary
{
    public partial class ScanEngine
    {
        /// <summary>
        /// Returns true when filename should be processed, and false when it is a repeat, is
        /// filtered out, fails the change test, or an exception occurs. Repeats are rejected before
        /// any other check, so each path is judged once for as long as FileList keeps it. With
        /// intschType 4 a true result also leaves the chosen plan in shared fields:
        /// strBasePatchName, intPatchType or PatchType, strTargetFile and strFullPFolder.
        /// </summary>
        private bool FileSelectionMet(string filename)
        {
            clsLog.WriteLog("[Debug Prep] - FileSelectionMet: Begin");
            // Progress marker for the intschType 4 path. The catch block logs it, so a failure can
            // be tied to the step that was running.
            int iPhase = 0;
            try
            {

                string strReason = "";
                bool boolExcluded = false;
                bool boolSelected = false;

                // Decide if this file has to be selected or not based on Prep DB
                // Do all the selection checking
                if ((FileList.Count) > 0)
                {
                    // FileList maps each path seen to the running count lngCount, so the first new
                    // path gets 1 and the next gets 2. A path already present returns false at
                    // once and is not counted again.
                    if (FileList.ContainsKey(filename) == false)
                    {
                        lngCount = lngCount + 1;
                        FileList.Add(filename, lngCount);
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    // With an empty list the path cannot be a repeat, so it is recorded straight
                    // away.
                    lngCount = lngCount + 1;
                    FileList.Add(filename, lngCount);
                }

                // Check the global filters
                if ((CheckGlobalFilters(filename)))
                {
                    // A filter hit ends the check. The exclusion is logged with its reason and
                    // nothing below runs.
                    boolExcluded = true;
                    strReason = "Excluded By Global Filter";
                    clsLog.WriteLog("FILE EXCLUDED: " + filename + " Reason: " + strReason);
                    return false;
                }

                if (!(boolExcluded))
                {
                    // folder/file selection for all
                    if (intschType == 3)
                    {
                        // intschType 3 selects every file that survived the repeat and filter
                        // checks. Attributes, timestamps and the database are not consulted.
                        return true;
                    }
                    // FileSelectionMethod picks the change test: 0 uses the archive attribute, 2
                    // compares timestamps with m_fastpickdate, and 1 asks dbMod. Any other value
                    // leaves boolSelected false, so intschType 1 and 2 then exclude the file.
                    boolSelected = false;

                        // Check the archive bits
                    if (FileSelectionMethod == 0)
                    {
                        // FirstBackupOverride selects the file whatever its archive attribute
                        // says.
                        if (FirstBackupOverride)
                        {
                            boolSelected = true;
                        }
                        else
                        {
                            FileInfo cfileinfo = new FileInfo(filename);
                            // The file is selected only when Archive is among its attributes.
                            // Reading the attributes queries the file system for this path.
                            if ((cfileinfo.Attributes & FileAttributes.Archive) == FileAttributes.Archive)
                            {
                                boolSelected = true;
                            }
                            else
                            {

                                strReason = "Archive Bit Reset";
                                boolSelected = false;
                            }
                        }
                    }
                      
                    if (FileSelectionMethod == 2)
                    {
                        FileInfo objfileinfo = new FileInfo(filename);
                        // The file is selected if either its last write time or its creation time,
                        // both in UTC, is later than m_fastpickdate. The non-short-circuit |
                        // evaluates both. For example, a file copied in after the cutoff keeps its
                        // old write time but gets a new creation time, so it is still picked.
                        if (objfileinfo.LastWriteTimeUtc > m_fastpickdate | objfileinfo.CreationTimeUtc > m_fastpickdate)
                        {
                            boolSelected = true;
                        }
                        else
                        {
                            boolSelected = false;
                            strReason = "File Not Modified";
                        }
                    }
                    

                    if (FileSelectionMethod == 1)
                    {
                        // dbMod.IsFileModified decides here. When it returns false, a SkipReason
                        // of "ERROR" means the check itself failed: that is logged with LastError
                        // and strReason stays empty. Any other SkipReason becomes the exclusion
                        // reason.
                        if (dbMod.IsFileModified(filename) == false)
                        {
                            if (dbMod.SkipReason == "ERROR")
                            {
                                clsLog.WriteLog("Exception encountered in IsFileModified() for file " + filename + ". Error: " + dbMod.LastError, 0, 2);
                            }
                            else
                            {
                                strReason = dbMod.SkipReason;
                            }
                            boolSelected = false;
                        }
                        else
                        {
                            boolSelected = true;
                        }
                    }

                    // For intschType 1 and 2 the change test alone is the answer. An unselected
                    // file is logged as excluded with whatever reason the chosen test left in
                    // strReason.
                    if (intschType == 2 | intschType == 1)
                    {
                        if (boolSelected == false)
                        {
                            boolExcluded = true;
                            clsLog.WriteLog("FILE EXCLUDED: " + filename + " Reason: " + strReason, 0, 0);
                            return boolSelected;
                        }
                        return boolSelected;
                        // If the file passed the general criteria then goto processing mode to select appropriate mode
                    }

                    // intschType 4 chooses between a fresh base copy (patch type 1) and a patch
                    // against an existing base (patch type 2), using this file's Patch row in set
                    // lngSetID. Every outcome below returns true except one: a file that has a
                    // Patch row but failed the change test.
                    if (intschType == 4)
                    {
                        System.Data.OleDb.OleDbDataReader dbrFiles, oleReader;
                        System.Data.OleDb.OleDbCommand mdbCommand = new System.Data.OleDb.OleDbCommand();
                        System.Data.OleDb.OleDbCommand mdbCommand2 = new System.Data.OleDb.OleDbCommand();

                        string szBasePatchName = "";
                        long lngCatID = 0;
                        long lngPatchCount = 0;

                        iPhase = 1;
                        // Reconnects when the shared connection is not open, for example after an
                        // Add* method has closed it.
                        if (oleDB.State != ConnectionState.Open)
                        {
                            InitiateConnection();
                        }

                        iPhase = 2;
                        mdbCommand.Connection = oleDB;
                        // Single quotes in the path are doubled so the name stays a valid SQL
                        // string literal; it's.txt becomes it''s.txt. lngSetID goes in as a
                        // number. Only rows with CatalogID above 0 count as earlier backups.
                        string strSql = "SELECT CatalogID, BasePatchName, PatchCount FROM Patch WHERE FileName = '" + filename.Replace("'", "''") + "' AND SetNameID = " + lngSetID + " AND CatalogID>0;";

                        mdbCommand.CommandText = strSql;
                        dbrFiles = mdbCommand.ExecuteReader();

                        iPhase = 3;
                        // A file under TempPath with a plugin extension goes to the final else,
                        // like a file with no Patch row, so it always gets a fresh base copy
                        // instead of a patch.
                        if (dbrFiles != null && dbrFiles.HasRows && !checkPluginExt(filename))
                        {
                            iPhase = 4;
                            if (boolSelected)
                            {
                                // Has been backed up before; just need a new patch to do it
                                iPhase = 5;
                                // Only the first matching Patch row is read; any further rows are
                                // ignored. The reader is closed before the Catalog query runs on
                                // the same connection.
                                dbrFiles.Read();
                                szBasePatchName = dbrFiles.GetString(dbrFiles.GetOrdinal("BasePatchName"));
                                lngPatchCount = dbrFiles.GetInt32(dbrFiles.GetOrdinal("PatchCount"));
                                lngCatID = dbrFiles.GetInt32(dbrFiles.GetOrdinal("CatalogID"));
                                // BasePatchFile points at the stored base copy inside
                                // BitBackupRefPath that the Patch row names. cfFile is the current
                                // file, whose length is compared with the base below.
                                FileInfo BasePatchFile = new FileInfo(AppendBS(BitBackupRefPath) + szBasePatchName);

                                FileInfo cfFile = new FileInfo(filename);
                                dbrFiles.Close();
                                try { dbrFiles.Dispose(); }
                                catch (Exception) { /* Do nothing */ }

                                iPhase = 6;
                                // Also check if the base patch still exist
                                if (BasePatchFile.Exists)
                                {
                                    //chec whether the base file size is zero or notas it file exists bt file size may be zero

                                    if (BasePatchFile.Length == 0 && cfFile.Length != 0)
                                    {
                                        // A zero-length base next to a non-empty current file is
                                        // discarded. The base is deleted, a new base name is
                                        // generated, and intPatchType becomes 1, so the file is
                                        // copied in full. An empty current file with an empty base
                                        // goes on to the Catalog check.
                                        iPhase = 7;
                                        // do full backup (BasePatchFile)
                                        DelFileAndFolder(AppendBS(BitBackupRefPath) + szBasePatchName);
                                        // GenBaseFileName builds the name of the new base copy,
                                        // and strBasePatchName publishes it for the later steps.
                                        szBasePatchName = GenBaseFileName(filename, strExtension, schFilesToProcess, false);
                                        strBasePatchName = szBasePatchName;

                                        intPatchType = 1;
                                        lngCatID = 0;
                                        return true;
                                    }

                                    // A patch is made only when the catalog table holds the base's
                                    // record with TrfResult 0. The table is Catalog_Temp when
                                    // CatalogTemp is set, otherwise Catalog. lngCatID is numeric,
                                    // so it is inserted unquoted.
                                    iPhase = 8;
                                    // Check also if Catalog table has a record for that file or had backup error
                                    string cattable = "[Catalog]";
                                    if (CatalogTemp)
                                        cattable = "[Catalog_Temp]";

                                    string strSql2 = "SELECT SubFolder FROM " + cattable + " WHERE ID = " + lngCatID + " AND TrfResult = 0;";
                                    mdbCommand2.Connection = oleDB;
                                    mdbCommand2.CommandText = strSql2;
                                    oleReader = mdbCommand2.ExecuteReader();

                                    if (oleReader != null && oleReader.HasRows)
                                    {
                                        // A patch is made while PatchCount is below
                                        // mlngNumOfPatches. With a limit of 5, counts 0 to 4 give
                                        // a patch, and a count of 5 starts a new base. The patch
                                        // goes into the base's SubFolder, and GenTargetFileName
                                        // receives the current count to name it.
                                        if (lngPatchCount < mlngNumOfPatches)
                                        {
                                            // Has exist before and has a record in catalog.. Gen a patch
                                            iPhase = 9;
                                            oleReader.Read();
                                            strFullPFolder = oleReader.GetString(oleReader.GetOrdinal("SubFolder"));
                                            strTargetFile = GenTargetFileName(filename, lngPatchCount, strExtension, schFilesToProcess);
                                            strBasePatchName = szBasePatchName;
                                            intPatchType = 2;

                                            oleReader.Close();
                                            try { oleReader.Dispose(); }
                                            catch (Exception) { /* Do nothing */ }
                                            return true;
                                        }
                                        // The patch limit is reached: the old base is deleted if
                                        // it is still on disk, a new base name is generated, and
                                        // the file is queued as a full copy.
                                        iPhase = 10;
                                        oleReader.Close();
                                        if (BasePatchFile.Exists)
                                        {
                                            DelFileAndFolder(AppendBS(BitBackupRefPath) + szBasePatchName);
                                        }
                                        szBasePatchName = GenBaseFileName(filename, strExtension, schFilesToProcess, false);
                                        PatchType = 1;
                                        clsLog.WriteLog("Number of Patches has reached Threshold Number specified. File: " + filename, 0, 0);

                                        strBasePatchName = szBasePatchName;
                                        return true;
                                    }
                                    else
                                    {
                                        // There is no catalog record with TrfResult 0 for the
                                        // base, so the file is backed up in full into the "Full"
                                        // folder.
                                        iPhase = 11;
                                        if (oleReader != null) oleReader.Close();
                                        // New file as Full Backup
                                        szBasePatchName = GenBaseFileName(filename, strExtension, schFilesToProcess, false);
                                        PatchType = 1;
                                        lngCatID = 0;
                                        strFullPFolder = "Full";
                                        strBasePatchName = szBasePatchName;
                                        return true;
                                    }
                                    // end of catalog check
                                }
                                else
                                {
                                    // The base copy named in the Patch table is missing from disk,
                                    // so a new full base is made instead.
                                    iPhase = 12;
                                    // Do a baes backup instead
                                    szBasePatchName = GenBaseFileName(filename, strExtension, schFilesToProcess, false);
                                    PatchType = 1;
                                    lngCatID = 0;

                                    strBasePatchName = szBasePatchName;
                                    return true;
                                }
                            }
                            else
                            {
                                // The file has a Patch row but failed the change test. It is
                                // excluded, and the reason left by that test is logged.
                                dbrFiles.Close();
                                boolExcluded = true;
                                clsLog.WriteLog("FILE EXCLUDED: " + filename + " Reason: " + strReason, 0, 0);
                                return boolSelected;
                            }
                        }
                        else
                        {
                            // With no Patch row, or for a plugin file under TempPath, the file is
                            // treated as new. It is selected for a full base copy whatever the
                            // change test said.
                            iPhase = 13;
                            if (dbrFiles != null) dbrFiles.Close();
                            // New file as Full Backup
                            szBasePatchName = GenBaseFileName(filename, strExtension, schFilesToProcess, false);
                            PatchType = 1;
                            lngCatID = 0;
                            strBasePatchName = szBasePatchName;
                            return true;
                        }
                    } //--- end if intschType
                }
                // Reached when intschType matches none of the handled values; the result of the
                // change test is returned.
                return boolSelected;
            }
            catch (Exception e)
            {
                // Any exception ends the check with false, including database errors on the
                // intschType 4 path. The path stays in FileList, so a later call for the same file
                // also returns false.
                clsLog.WriteLog("Exception encountered in FileSelectionMet(), Message: " + e.Message + " (Phase: " + iPhase.ToString() + ") File:" + filename, 0, 1);
                return false;
            }
        }

        /// <summary>
        /// Returns true only for a file inside TempPath whose extension is one of the seven plugin
        /// extensions. The path must be longer than TempPath and must start with it; that prefix is
        /// compared ignoring case. The extension comparison is case-sensitive: with TempPath
        /// C:\Temp\, C:\Temp\x.rbad matches but C:\Temp\x.RBAD does not.
        /// </summary>
        public bool checkPluginExt(string filename)
        {
            clsLog.WriteLog("[Debug Prep] - checkPluginExt: Begin");
            bool retVal = false;
            if (Strings.Len(filename) > Strings.Len(TempPath))
            {
                if ((Strings.LCase(Strings.Mid(filename, 1, Strings.Len(TempPath))) == Strings.LCase(TempPath)))
                {
                    // FileExtensionOnly returns the extension without its dot, which is the form
                    // the list below uses.
                    string FileExtension = FileExtensionOnly(filename);
                    if (FileExtension == "rbsss" || FileExtension == "rbad" || FileExtension == "rbexag" || FileExtension == "rbsp" || FileExtension == "rbexvss" || FileExtension == "rbadvss" || FileExtension == "rbsql")
                    { retVal = true; }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Maps a plugin extension to a display name, or returns an empty string for anything else.
        /// It also accepts rbss, which checkPluginExt and getPluginItemName do not, and it does not
        /// require the file to be under TempPath.
        /// </summary>
        public string getPluginFromExt(string filename)
        {
            clsLog.WriteLog("[Debug Prep] - getPluginFromExt: Begin");
            string retVal = "";
            string sExt = FileExtensionOnly(filename);

            switch (sExt)
            {
                case "rbss":
                case "rbsss":
                    retVal = "System State";
                    break;
                case "rbad":
                    retVal = "Active Directory";
                    break;
                case "rbsql":
                    retVal = "SQL Server";
                    break;
                case "rbexag":
                    retVal = "Exchange Server";
                    break;
                case "rbsp":
                    retVal = "SharePoint";
                    break;
                case "rbexvss":
                    retVal = "Exchange Server-Database Level";
                    break;
                case "rbadvss":
                    retVal = "Active Directory(VSS)";
                    break;
                default:
                    retVal = "";
                    break;
            }

            return retVal;
        }
        /// <summary>
        /// Returns the file name without its folder and last extension when that extension is a
        /// plugin one, and an empty string otherwise. For example, C:\Temp\Mail.db.rbexag gives
        /// Mail.db.
        /// </summary>
        public string getPluginItemName(string sfilename)
        {
            clsLog.WriteLog("[Debug Prep] - getPluginItemName: Begin");
            string retVal;
            string sFileName = "";
            retVal = FileExtensionOnly(sfilename);
            // check if the extension is a plugin extension first
            if (retVal == "rbsss" || retVal == "rbad" || retVal == "rbexag" || retVal == "rbsp" || retVal == "rbexvss" || retVal == "rbadvss" || retVal == "rbsql")
            {
                sFileName = OnlyFileName(FileNameOnly(sfilename));
            }
            return sFileName;
        }

        /// <summary>
        /// Returns true, meaning the file is excluded, as soon as any entry in globalfilters
        /// matches. For each filter the forms below are tried in order, and the first hit wins;
        /// matching ignores case. An exception anywhere ends the scan with false, so the file then
        /// counts as not excluded.
        /// </summary>
        private bool CheckGlobalFilters(string filename)
        {
            clsLog.WriteLog("[Debug Prep] - CheckGlobalFilters: Begin");
            bool retVal = false;
            try
            {
                foreach (string sFilter in globalfilters)
                {
                    //<Checking startswith/endswith/contains> global filters
                    if (Strings.Left(sFilter, 1) == "*" & Strings.Right(sFilter, 1) == "*" && Strings.Mid(sFilter, 2, 1) != ".")
                    {
                        // Form *text* with no dot after the star. Mid(…, 2, length-2) strips both
                        // stars, and the text is searched for in the bare file name, so *temp*
                        // matches report_temp.doc.
                        string new_sfilter = Strings.Mid(sFilter, 2, sFilter.Length - 2);
                        if (Strings.InStr(Strings.LCase(FileNameOnly(filename)), Strings.LCase(new_sfilter)) > 0)
                        {
                            retVal = true;
                            return retVal;
                        }
                    }
                    if (Strings.Left(sFilter, 1) == "*" & Strings.Right(sFilter, 1) == "*" && Strings.Mid(sFilter, 2, 1) == ".")
                    {
                        // Form *.text*. The star-dot prefix and the closing star are stripped, and
                        // the rest is searched for in the extension including its dot. So *.bak*
                        // gives bak, which matches .bak and .bak2.
                        string new_sfilter = Strings.Mid(sFilter, 3, sFilter.Length - 3);
                        if (Strings.InStr(Strings.LCase(FileExtOnly(filename)), Strings.LCase(new_sfilter), CompareMethod.Text) > 0)
                        {
                            retVal = true;
                            return retVal;
                        }
                    }
                    if (Strings.Left(sFilter, 2) == "*.")
                    {
                        // Form *.ext. Mid from position 3 takes the extension text, which must
                        // equal the whole extension without its dot. So *.tmp matches a.tmp but
                        // not a.tmp1.
                        string new_sfilter = Strings.Mid(sFilter, 3, sFilter.Length - 2);
                        if ((Strings.LCase(FileExtensionOnly(filename)) == Strings.LCase(new_sfilter)))
                        {
                            retVal = true;
                            return retVal;
                        }
                    }
                    if (Strings.Left(sFilter, 1) == "*")
                    {
                        // Form *suffix. The file name must end with everything after the star, so
                        // *~ matches notes.txt~.
                        string new_sfilter = Strings.Mid(sFilter, 2, sFilter.Length - 1);
                        if ((Strings.LCase(Strings.Right(FileNameOnly(filename), new_sfilter.Length)) == Strings.LCase(new_sfilter)))
                        {
                            retVal = true;
                            return retVal;
                        }
                    }
                    if (Strings.Right(sFilter, 1) == "*")
                    {
                        // Form prefix*. The file name must start with everything before the star,
                        // so ~$* matches ~$report.docx.
                        string new_sfilter = Strings.Left(sFilter, sFilter.Length - 1);
                        if ((Strings.LCase(Strings.Left(FileNameOnly(filename), new_sfilter.Length)) == Strings.LCase(new_sfilter)))
                        {
                            retVal = true;
                            return retVal;
                        }
                    }
                    if (Strings.Left(sFilter, 1) == "%")   //This is aspecial folder - we have to get the full path to the folder first and then check it
                    {
                        // Form %Name%. The inner name is resolved by GetSpecialFolderPath, and the
                        // file is excluded if that folder path appears anywhere in its full path.
                        // For example, %Temporary% matches files in the user's temp folder.
                        // Unknown names resolve to an empty string and never match.
                        string new_sfilter = Strings.Mid(sFilter, 2, sFilter.Length - 2);
                        string sfilterfolder = GetSpecialFolderPath(new_sfilter);

                        if (sfilterfolder != "" && Strings.InStr(Strings.LCase(filename), Strings.LCase(sfilterfolder)) > 0)
                        {
                            retVal = true;
                            return retVal;
                        }
                    }
                    if (Strings.Left(sFilter, 1) == "?" & Strings.Right(sFilter, 1) == "?")
                    {
                        // ?...? Checks for defined folders
                        //<Check if full defined path w/o (*) char
                        string new_sfilter = Strings.Mid(sFilter, 2, sFilter.Length - 2);
                        // Form ?...?, which matches against folders. When the inner text has no
                        // star and holds a backslash, it is searched for in the full path, so
                        // ?\Windows\Temp? matches any path containing that run.
                        if ((Strings.InStr(new_sfilter, "*", CompareMethod.Text) == 0))
                        {
                            if ((Strings.InStr(new_sfilter, @"\", CompareMethod.Text) > 0))
                            {
                                string sfilterfolder = Strings.Mid(sFilter, 2, sFilter.Length - 2);
                                if ((Strings.InStr(Strings.LCase(filename), Strings.LCase(sfilterfolder), CompareMethod.Text) > 0))
                                {
                                    retVal = true;
                                    return retVal;
                                }
                            }
                            else
                            {
                                //this is  a single directory name only

                                string sfilterfolder = Strings.Mid(sFilter, 2, sFilter.Length - 2);
                                // A bare folder name must equal one whole segment of the file's
                                // directory. So ?obj? matches C:\src\obj\a.dll but not
                                // C:\src\objects\a.dll.
                                FileInfo objfileinfo = new FileInfo(filename);
                                // DirectoryName is split on backslashes, so the drive part, such
                                // as C:, is also one of the segments compared.
                                string[] arr = Strings.Split(objfileinfo.DirectoryName, "\\", -1, CompareMethod.Text);
                                for(int i=0;i<arr.Length;i++) {
                                    if (Strings.LCase(arr[i]) == Strings.LCase(sfilterfolder))
                                    {
                                        retVal = true;
                                        return retVal;
                                    }
                                }
                            }
                        }
                        //Check if full defined path w/o (*) char-->

                        //Check if  <..*..> defined path
                        if (Strings.Left(new_sfilter, 1) != "*" & Strings.Right(new_sfilter, 1) == "*")
                        {
                            // Form ?name*?. Mid(…, 2, length-3) drops the question marks and the
                            // star, and the file matches if any directory segment starts with the
                            // rest. So ?cache*? matches a folder named Cache2.
                            string sfilterfolder = Strings.Mid(sFilter, 2, sFilter.Length - 3);
                            FileInfo objfileinfo = new FileInfo(filename);
                            string[] arr = Strings.Split(objfileinfo.DirectoryName, "\\",-1,CompareMethod.Text);
                            for (int i = 0; i < arr.Length; i++)
                            {
                                if (Strings.LCase(Strings.Left(arr[i], sfilterfolder.Length)) == Strings.LCase(sfilterfolder))
                                {
                                    retVal = true;
                                    return retVal;
                                }
                            }
                        }
                        //Check if  <..*..> defined path-->

                        //Check if <*...*> defined path
                        if (Strings.Left(new_sfilter, 1) == "*" & Strings.Right(new_sfilter, 1) == "*")
                        {
                            // Form ?*name*?. Both stars and both question marks are dropped, and
                            // any segment containing the text matches. So ?*temp*? matches a
                            // folder named mytempfiles.
                            string sfilterfolder = Strings.Mid(sFilter, 3, sFilter.Length - 4);
                            FileInfo objfileinfo = new FileInfo(filename);
                            string[] arr = Strings.Split(objfileinfo.DirectoryName, "\\", -1, CompareMethod.Text);
                            for (int i = 0; i < arr.Length; i++)
                            {
                                if (Strings.InStr(Strings.LCase(arr[i]), Strings.LCase(sfilterfolder), CompareMethod.Text) > 0)
                                {
                                    retVal = true;
                                    return retVal;
                                }
                            }
                        }
                        //Check if <*...*> defined path-->

                        if (Strings.Left(new_sfilter, 1) == "*" & Strings.Right(new_sfilter, 1) != "*")
                        {
                            // Form ?*name?. Any segment ending with the text matches, so ?*old?
                            // matches a folder named Backup_old.
                            string sfilterfolder = Strings.Mid(sFilter, 3, sFilter.Length - 3);
                            FileInfo objfileinfo = new FileInfo(filename);
                            string[] arr = Strings.Split(objfileinfo.DirectoryName, "\\", -1, CompareMethod.Text);
                            for (int i = 0; i < arr.Length; i++)
                            {
                                if (Strings.LCase(Strings.Right(arr[i], sfilterfolder.Length)) == Strings.LCase(sfilterfolder))
                                {
                                    retVal = true;
                                    return retVal;
                                }
                            }
                        }
                    }
                    else if (Strings.InStr(Strings.LCase(filename), Strings.LCase(sFilter), CompareMethod.Text) > 0)
                    {
                        // Any filter not of the ?...? form is finally searched for as plain text
                        // in the full path. This includes the star and percent forms that did not
                        // match above, and any star left in them is taken literally here.
                        retVal = true;
                        return retVal;
                    }
                }
                return retVal;
            }
            catch (Exception e)
            {
                clsLog.WriteLog("(CheckGlobalFilters() - excepion: " + e.Message, 0, 1);
                return false;
            }
        }
        /// <summary>
        /// Maps a special-folder label to a path. Labels match case-sensitively, and Windows and
        /// Winnt both return the windir environment variable. Unknown labels, and any exception,
        /// give an empty string.
        /// </summary>
        private string GetSpecialFolderPath(string sfilter)
        {
            clsLog.WriteLog("[Debug Prep] - GetSpecialFolderPath: Begin");
            try
            {
                string returnPath;
                switch (sfilter)
                {
                    case "Windows":
                        returnPath = System.Environment.GetEnvironmentVariable("windir");
                        break;
                    case "Winnt":
                        returnPath = System.Environment.GetEnvironmentVariable("windir");
                        break;
                    case "System":
                        returnPath = System.Environment.GetFolderPath(Environment.SpecialFolder.System);
                        break;
                    case "Temporary":
                        returnPath = Microsoft.VisualBasic.FileIO.SpecialDirectories.Temp;
                        break;
                    case "Temporary Internet Files":
                        returnPath = Environment.GetFolderPath(Environment.SpecialFolder.InternetCache);
                        break;
                    case "Cookies":
                        returnPath = Environment.GetFolderPath(Environment.SpecialFolder.Cookies);
                        break;
                    case "History":
                        returnPath = Environment.GetFolderPath(Environment.SpecialFolder.History);
                        break;
                    case "Application Data":
                        returnPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                        break;
                    default:
                        returnPath ="";
                        break;
                }
                return returnPath;
            }
            catch (Exception e)
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the last path segment including its extension, so C:\a\b.txt gives b.txt. It
        /// returns an empty string when FileInfo rejects the path. FileInfo only parses the path
        /// here, so the file need not exist.
        /// </summary>
        private string FileNameOnly(string fname)
        {
            clsLog.WriteLog("[Debug Prep] - FileNameOnly: Begin");
            try
            {
                FileInfo objFile = new FileInfo(fname);
                return objFile.Name;
            }
            catch (PathTooLongException e)
            {
                return "";
            }
            catch (Exception e)
            {
                return "";
            }
        }

        /// <summary>
        /// Strips the last extension by scanning backwards for a dot, so a.b.c gives a.b and a name
        /// without a dot comes back unchanged. The loop stops before position 1, so a leading dot
        /// is ignored and .profile stays .profile.
        /// </summary>
        private string OnlyFileName(string fname)
        {
            clsLog.WriteLog("[Debug Prep] - OnlyFileName: Begin");
            try
            {
                string retVal = fname;
                string sName = retVal;
                for (int iChar = Strings.Len(sName); iChar > 1; iChar += -1)
                {
                    if ((Strings.Mid(sName, iChar, 1) == "."))
                    {
                        retVal = Strings.Left(sName, iChar - 1);
                        break;
                    }
                }
                return retVal;
            }
            catch (PathTooLongException e)
            {
                return "";
            }
            catch (Exception e)
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the file's folder passed through AppendBS, or an empty string on any exception.
        /// </summary>
        private string GetFilePath(string strIn)
        {
            clsLog.WriteLog("[Debug Prep] - GetFilePath: Begin");
            try
            {
                FileInfo cFile = new FileInfo(strIn);
                return AppendBS(cFile.DirectoryName);
            }
            catch (PathTooLongException e1)
            {
                return "";
            }
            catch (Exception e2)
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the extension with its leading dot, so a.tar.gz gives .gz. It is empty when
        /// there is no extension or the path is rejected. CheckGlobalFilters and
        /// AddFilestoProcessedMDB use this dotted form.
        /// </summary>
        private string FileExtOnly(string fname)
        {
            clsLog.WriteLog("[Debug Prep] - FileExtOnly: Begin");
            try
            {
                FileInfo objFile = new FileInfo(fname);
                return objFile.Extension;
            }
            catch (PathTooLongException e)
            {
                return "";
            }
            catch (Exception e)
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the extension without its dot: Mid from position 2 drops the first character, so
        /// a.tar.gz gives gz. No extension gives an empty string, since Mid past the end returns
        /// one.
        /// </summary>
        private string FileExtensionOnly(string fname)
        {
            clsLog.WriteLog("[Debug Prep] - FileExtensionOnly: Begin");
            try
            {
                FileInfo objFile = new FileInfo(fname);
                return Strings.Mid(objFile.Extension, 2);
            }
            catch (PathTooLongException e)
            {
                return "";
            }
            catch (Exception e)
            {
                return "";
            }
        }

        /// <summary>
        /// Creates a zero-byte file, truncating one that already exists, and releases the handle at
        /// once. Failures are swallowed, so callers check File.Exists afterwards.
        /// </summary>
        public static void CreateEmptyFile(string filename)
        {
            clsLog.WriteLog("[Debug Prep] - CreateEmptyFile: Begin");
            try
            {
                System.IO.File.Create(filename).Dispose();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Marks this file's catalog row as taken into processing, then queues the file in
        /// arrCompItems. The update only changes rows still at ProcessStage 0 for set lngSetID with
        /// the given SubFolder and StoreName, so a second call updates no rows. A database failure
        /// does not stop the queueing step that follows.
        /// </summary>
        protected void AddFilestoProcessed(string fullname, string strStoreName, double size, int intEncryptMethod, long lschFilesToProcess, int iPatchType, string strSubFolder)
        {
            clsLog.WriteLog("[Debug Prep] - AddFilestoProcessed: Begin", 0, 2);
            string strSql = System.String.Empty;

            try
            {
                if (intDBType == 0)
                {
                    // intDBType 0 uses the shared OLE DB connection. intDBType 1, below, goes
                    // through RBDBModule with the stored server name and credentials.
                    if (oleDB.State != ConnectionState.Open)
                    {
                        InitiateConnection();
                    }
                    System.Data.OleDb.OleDbCommand mdbCommand = new System.Data.OleDb.OleDbCommand();
                    System.Data.OleDb.OleDbCommand mdbCommand2 = new System.Data.OleDb.OleDbCommand();
                    string cattable2 = "[Catalog]";
                    if (CatalogTemp)
                        cattable2 = "[Catalog_Temp]";

                    // Quotes inside SubFolder and StoreName are doubled, and null values become
                    // empty strings, before they are placed in the SQL text.
                    strSql = "Update " + cattable2 + " Set ProcessStage='1' Where SetNameID=" + lngSetID + " And SubFolder='" + (strSubFolder ?? "").Replace("'", "''") + "' And ProcessStage='0' And StoreName='" + (strStoreName ?? "").Replace("'", "''") + "'";
                    
                    clsLog.WriteLog("[Debug Prep] - strSql(MS Access) = " + strSql.ToString(), 3);
                    mdbCommand.Connection = oleDB;
                    mdbCommand.CommandText = strSql;
                    try
                    {
                        int iRowsAffected;
                        iRowsAffected = mdbCommand.ExecuteNonQuery();
                        mdbCommand.Dispose();
                        clsLog.WriteLog("[Debug Prep] - strSql(MS Access) = Update Status = " + iRowsAffected.ToString(), 3);
                    }
                    catch (Exception e2)
                    {
                        // Messages reading as resource exhaustion, an unspecified error or a
                        // locked record are stored in sPrep_DBError and written to the session
                        // info. Every update error, including these, is also logged.
                        if (e2.Message.ToString().ToLower().Contains("system resource exceeded") || e2.Message.ToString().ToLower().Contains("unspecified error") || e2.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sPrep_DBError = e2.Message.ToString();
                            WriteBackupErrorinSessioninfo(sPrep_DBError);
                        }
                        clsLog.WriteLog("[Debug Prep] - strSql(MS Access) = Update Error = " + e2.ToString(), 0, 1);
                    }
                    finally
                    {
                        // The shared connection is closed and disposed after each update attempt.
                        // Code that uses oleDB afterwards checks its State and calls
                        // InitiateConnection first.
                        oleDB.Close();
                        oleDB.Dispose();
                    }
                }
                if (intDBType == 1)
                {
                    RBDBModule.DBModule mod =new RBDBModule.DBModule();
                    string cattable3 = "[Catalog]";
                    if (CatalogTemp)
                        cattable3 = "[Catalog_Temp]";

                    strSql = "Update " + cattable3 + " Set ProcessStage='1' Where SetNameID=" + lngSetID + " And SubFolder='" + (strSubFolder ?? "").Replace("'", "''") + "' And ProcessStage='0' And StoreName='" + (strStoreName ?? "").Replace("'", "''") + "'";
                    // A return above 0 from UpdateRecordstoDB is logged as success; the count is
                    // not otherwise used.
                    if (mod.UpdateRecordstoDB(strSql, sDBDatabase, sDBServer, sDBUser, sDBPass) > 0)
                    {
                        clsLog.WriteLog("[Debug Prep] - strSql(MS Sql Server) = " + strSql.ToString(), 3);
                        clsLog.WriteLog("[Debug Prep] - strSql(MS Sql Server) = Update Status = True", 3);
                    }
                    else
                    {
                        clsLog.WriteLog("[Debug Prep] - strSql(MS Sql Server) = " + strSql.ToString(), 3);
                        clsLog.WriteLog("[Debug Prep] - strSql(MS Sql Server) = Update Status = False", 3);
                    }
                }
            }
            catch (Exception e2)
            {
                // Errors outside the inner update, such as from InitiateConnection, get the same
                // message check but are not written to the log.
                if (e2.Message.ToString().ToLower().Contains("system resource exceeded") || e2.Message.ToString().ToLower().Contains("unspecified error") || e2.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = e2.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
            }

            try
            {
                // The queued cFile takes its PatchType from the intPatchType field set during
                // selection. Convert.ToInt64 parses the text form of size, so a fractional size
                // such as 10.5 throws; the error is logged and the file is not queued.
                cFile objFile = new cFile();
                objFile.OriginalName = fullname;
                objFile.EncryptedName = strStoreName;
                objFile.CompressedName = strStoreName;
                objFile.OriginalSize = Convert.ToInt64(size.ToString());
                objFile.BackupStatus = 0;
                objFile.EncryptMethod = intEncryptMethod;
                objFile.FileCount = lschFilesToProcess;
                objFile.PatchType = intPatchType;
                objFile.CompressComplete = false;
                objFile.SubFolder = strSubFolder;
                arrCompItems.Add(objFile);
            }
            catch (Exception e2)
            {
                clsLog.WriteLog("[Debug Prep] - AddFilestoProcessed Error = " + e2.ToString(), 0, 1);
            }

        }

        /// <summary>
        /// Queues a file in arrCompItems with its plugin, long-path, catalog and split details,
        /// without touching the database. The opening log lines call ToString on the arguments. A
        /// null fullname, strStoreName, strPluginName or strPorcessStage therefore throws before
        /// anything is queued, and the error is only logged.
        /// </summary>
        protected void AddFilestoProcessedMDB(string fullname, string strStoreName, double size, int intEncryptMethod, long lschFilesToProcess, int iPatchType, string strSubFolder, double lngPathId, string lngPathName, string strPluginName, string strPorcessStage, long catid, bool split)
        {
            try
            {
                clsLog.WriteLog("[Debug-Prep] Lib - AddFilestoProcessedMDB() fullname : " + fullname.ToString(), 3);
                clsLog.WriteLog("[Debug-Prep] Lib - AddFilestoProcessedMDB() strStoreName : " + strStoreName.ToString(), 3);
                clsLog.WriteLog("[Debug-Prep] Lib - AddFilestoProcessedMDB() size : " + size.ToString().ToString(), 3);
                clsLog.WriteLog("[Debug-Prep] Lib - AddFilestoProcessedMDB() strPluginName : " + strPluginName.ToString().ToString(), 3);
                clsLog.WriteLog("[Debug-Prep] Lib - AddFilestoProcessedMDB() strPorcessStage : " + strPorcessStage.ToString().ToString(), 3);
                cFile files = new cFile();
                if (size == 0)
                {
                    string cNewfile = "";
                    // A zero-size entry is backed by a fresh empty file in VssTempFolder. It is
                    // named from the current tick count plus the original extension with its dot,
                    // e.g. <ticks>.edb.
                    cNewfile = AppendBS(VssTempFolder) + DateAndTime.Now.Ticks.ToString() + FileExtOnly(fullname);
                    clsLog.WriteLog("[Debug-Prep] Lib - AddFilestoProcessedMDB() sNewFile : " + cNewfile.ToString().ToString(), 3);
                    if (!Directory.Exists(AppendBS(VssTempFolder)))
                    {
                        Directory.CreateDirectory(AppendBS(VssTempFolder));
                    }

                    CreateEmptyFile(cNewfile);
                    // If the placeholder could not be created, the entry falls back to the
                    // original path.
                    if (File.Exists(cNewfile))
                    {
                        files.OriginalName = cNewfile;
                    }
                    else
                    {
                        files.OriginalName = fullname;
                    }

                }
                else
                {
                    files.OriginalName = fullname;
                }
                files.ProcessStage = strPorcessStage;
                files.Split = split;
                files.CatID = catid;
                files.EncryptedName = strStoreName;
                files.CompressedName = strStoreName;
                // Same ToInt64 parse as in AddFilestoProcessed: a fractional size throws, and the
                // entry is dropped.
                files.OriginalSize = Convert.ToInt64(size.ToString());
                files.BackupStatus = 0;
                files.EncryptMethod = intEncryptMethod;
                files.FileCount = lschFilesToProcess;
                files.PatchType = intPatchType;
                files.CompressComplete = false;
                files.SubFolder = strSubFolder;
                files.LongPathID = lngPathId;
                files.LongPathName = lngPathName;
                files.PluginName = strPluginName;
                clsLog.WriteLog("[Debug-Prep] Lib - AddFilestoProcessedMDB() strSubFolder : " + strSubFolder.ToString(), 3);
                // The entry is added only after every field is set, so a failure above leaves
                // arrCompItems unchanged.
                arrCompItems.Add(files);
            }
            catch (Exception e2)
            {
                clsLog.WriteLog("[Debug-Prep] Lib - AddFilestoProcessedMDB Error = " + e2.ToString(), 0, 1);
            }

        }

        /// <summary>
        /// Records a file in arrNotCompItems with only its names, size and SubFolder; nothing is
        /// written to the database.
        /// </summary>
        protected void AddFilesNotToProcessed(string fullname, string strStoreName, double size, string strSubFolder)
        {
            try
            {
                cFile objFile = new cFile();
                objFile.OriginalName = fullname;
                objFile.EncryptedName = strStoreName;
                objFile.CompressedName = strStoreName;
                objFile.OriginalSize = Convert.ToInt64(size.ToString());
                objFile.SubFolder = strSubFolder;
                clsLog.WriteLog("[Debug-Prep] Lib - AddFilesNotToProcessed() FileName : " + fullname.ToString(), 3);
                arrNotCompItems.Add(objFile);
            }
            catch (Exception e2)
            {
                clsLog.WriteLog("[Debug-Prep] Lib - AddFilesNotToProcessed Error = " + e2.ToString(), 0, 1);
            }
        }

        /// <summary>
        /// Same two steps as AddFilestoProcessed, for entries kept in arrLongCompItems. The catalog
        /// update matches SubFolder against the strExtension field instead of a folder argument,
        /// and the queued cFile carries no SubFolder.
        /// </summary>
        protected void AddLongFilestoProcessed(string fullname, string strStoreName, double size, int intEncryptMethod, long lschFilesToProcess, int iPatchType)
        {
            clsLog.WriteLog("[Debug Prep] - AddLongFilestoProcessed: Begin");
            string strSql = System.String.Empty;

            try
            {
                // isCompletedBatch is cleared before any database work, so it is reset even when
                // the update fails.
                isCompletedBatch = false;
                if (intDBType == 0)
                {
                    if (oleDB.State != ConnectionState.Open)
                    {
                        InitiateConnection();
                    }
                    string cattable = "[Catalog]";
                    if (CatalogTemp)
                        cattable = "[Catalog_Temp]";
                    System.Data.OleDb.OleDbCommand mdbCommand = new System.Data.OleDb.OleDbCommand();
                    System.Data.OleDb.OleDbCommand mdbCommand2 = new System.Data.OleDb.OleDbCommand();
                    // Null strExtension and strStoreName become empty strings, and their quotes
                    // are doubled, as in the other updates.
                    strSql = "Update " + cattable + " Set ProcessStage='1' Where SetNameID=" + lngSetID + " And SubFolder='" + (strExtension ?? "").Replace("'", "''") + "' And ProcessStage='0' And StoreName='" + (strStoreName ?? "").Replace("'", "''") + "'";
                    clsLog.WriteLog("[Debug Prep] - strSql(MS Access) = " + strSql.ToString(), 3);
                    mdbCommand.Connection = oleDB;
                    mdbCommand.CommandText = strSql;
                    try
                    {
                        int iRowsAffected = mdbCommand.ExecuteNonQuery();
                        mdbCommand.Dispose();
                        clsLog.WriteLog("[Debug Prep] - strSql(MS Access) = Update Status = " + iRowsAffected.ToString(), 3);
                    }
                    catch (Exception e2)
                    {
                        if (e2.Message.ToString().ToLower().Contains("system resource exceeded") || e2.Message.ToString().ToLower().Contains("unspecified error") || e2.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sPrep_DBError = e2.Message.ToString();
                            WriteBackupErrorinSessioninfo(sPrep_DBError);
                        }
                        clsLog.WriteLog("[Debug Prep] - strSql(MS Access) = Update Error = " + e2.ToString(), 0, 1);
                    }
                    finally
                    {
                        // As in AddFilestoProcessed, the shared connection is closed and disposed
                        // after every attempt.
                        oleDB.Close();
                        oleDB.Dispose();
                    }
                }
                if (intDBType == 1)
                {
                    string cattable1 = "[Catalog]";
                    if (CatalogTemp)
                        cattable1 = "[Catalog_Temp]";

                    RBDBModule.DBModule mod =new RBDBModule.DBModule();
                    strSql = "Update " + cattable1 + " Set ProcessStage='1' Where SetNameID=" + lngSetID + " And SubFolder='" + (strExtension ?? "").Replace("'", "''") + "' And ProcessStage='0' And StoreName='" + (strStoreName ?? "").Replace("'", "''") + "'";
                    clsLog.WriteLog("[Debug Prep] - strSql(MS Sql Server) = " + strSql.ToString(), 3);
                    if (mod.UpdateRecordstoDB(strSql, sDBDatabase, sDBServer, sDBUser, sDBPass) > 0)
                    {
                        clsLog.WriteLog("[Debug Prep] - strSql(MS Sql Server) = Update Status = True", 3);
                    }
                    else
                    {
                        clsLog.WriteLog("[Debug Prep] - strSql(MS Sql Server) = Update Status = False", 3);
                    }
                }
            }
            catch (Exception e2)
            {
                // Only the three recognised database messages are recorded in sPrep_DBError; other
                // errors at this level pass silently.
                if (e2.Message.ToString().ToLower().Contains("system resource exceeded") || e2.Message.ToString().ToLower().Contains("unspecified error") || e2.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sPrep_DBError = e2.Message.ToString();
                    WriteBackupErrorinSessioninfo(sPrep_DBError);
                }
            }

            try
            {
                clsLog.WriteLog("[Debug Prep] - AddLongFilestoProcessed = Start");
                cFile objFile = new cFile();
                objFile.OriginalName = fullname;
                objFile.EncryptedName = strStoreName;
                objFile.CompressedName = strStoreName;
                // A fractional size throws here as well, so the long-path entry is logged as an
                // error and not queued.
                objFile.OriginalSize = Convert.ToInt64(size.ToString());
                objFile.BackupStatus = 0;
                objFile.EncryptMethod = intEncryptMethod;
                objFile.FileCount = lschFilesToProcess;
                objFile.PatchType = intPatchType;
                objFile.CompressComplete = false;
                arrLongCompItems.Add(objFile);
                clsLog.WriteLog("[Debug Prep] - AddLongFilestoProcessed = End");
            }
            catch (Exception e2)
            {
                clsLog.WriteLog("[Debug Prep] - AddLongFilestoProcessed Error = " + e2.ToString(), 0, 1);
            }

        }

    }//End for "public class ScanEngine"
}
