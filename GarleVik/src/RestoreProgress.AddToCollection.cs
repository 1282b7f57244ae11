/*
 * Loads one batch of restore catalogue rows from a database reader into cRestoreList, filling in a
 * default for every null or empty column. It then decides whether to query again or accept the
 * batch. Add_To_Collection counts base and patch rows in the shared Counters. In retry mode it
 * also removes each loaded CatID from the stage lists so the file goes through the pipeline again.
 * When the reader is null or too few rows arrive, it bumps Counters.MDB_RETRY and calls itself
 * with get_Data_MDB(), either on a new thread or directly. Once the counter has reached 3 it sets
 * RETRY_FAILED_ROUTINE instead. Helper methods decrypt stored attribute text, update the status
 * label, and read localised text from an INI file and values from the registry.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Timers;
using Microsoft.Win32;
using CryptoSysAPI;
using Delimon.Win32.IO;
namespace GarleVik
{
    public partial class RestoreProgress : Form
    {
        /// <summary>
        /// Rebuilds cRestoreList from the rows of oleReader and updates the shared Counters. Every
        /// path that starts a re-query returns at once, so the stage-list reset and timer start at
        /// the end run only in the call that accepts a batch. Callers must expect the work to
        /// continue on a new thread held in thMain when Manager.RUN_Via_SourceCode is false.
        /// </summary>
        private void Add_To_Collection(System.Data.Common.DbDataReader oleReader)
        {
            // Counts rows actually added in this call; rows skipped as duplicates are not counted.
            // After the loop it is compared with Manager.Batch_Size and Counters.Files_Selected to
            // decide whether to query again.
            long l_valid_count = 0;
            try
            {
                // cc is replaced with a new instance at each row before StringToHex is called, so
                // this first instance is never used for conversion.
                RBSysLibNet82.cCryptoSys cc = new RBSysLibNet82.cCryptoSys();
                Manager.WriteLog("CALLING Add_To_Collection(MDB)...");
                // The base and patch tallies restart for each call. Batch_Count is not reset here
                // and keeps growing across calls and re-queries.
                Counters.BASE_COUNT = 0;
                Counters.PATCH_COUNT = 0;
                // The list is cleared on every call, re-queries included, so a retry never mixes
                // rows from an earlier attempt with the new result set.
                cRestoreList.Clear();
                Manager.WriteLog("Batch_Count(B)        => " + Counters.Batch_Count);
                Manager.WriteLog("cRestoreList.Count(B) => " + cRestoreList.Count);

                if (oleReader != null)
                {
                    // RowCount is read only for the log line. If the column is missing or is not a
                    // boxed int, the cast throws and the empty catch lets the row loop start
                    // anyway.
                    try
                    {
                        long lngV = (int)oleReader["RowCount"];
                        Manager.WriteLog("lngV => " + lngV);
                    }
                    catch
                    {
                    }
                    // Each row runs inside its own try below, so one bad conversion logs and skips
                    // that row while the loop moves on to the next.
                    while (oleReader.Read())
                    {
                        // All per-row values are declared inside the loop, so nothing carries over
                        // from the previous row. Note that DateStamp and ModifiedDate start as UTC
                        // but fall back to local time when their column is null.
                        bool bSplit = false;
                        int iSplitCount = 0;
                        long lngBBCatID = 0;
                        long lngLongPathID = 0;
                        long lngLPathID = 0;
                        DateTime DateStamp = DateTime.UtcNow;
                        DateTime ModifiedDate = DateTime.UtcNow;
                        int lngSetNameID = 0;
                        string sExtension = "";
                        string sSubFolder = "";
                        string sBackupLocation = "";
                        int llStore = 0;
                        bool bRestore = false;
                        bool bGD = false;
                        int iRStatus = 0;
                        string sAttributes = "";
                        int iStoreMethod = 0;
                        int iEncryptMethod = 0;
                        string sFile = "";
                        string sFileName = "";
                        string sStoreName = "";
                        string sOrigName = "";
                        string sPlugin = "";
                        int iTrfResult = 0;
                        int iPrepResult = 0;
                        int iPatch = 0;
                        string sPatchName = "";
                        string sFullPFolder = "";
                        string sAfolder = "";
                        string sBasePatch = "";
                        string sMD5 = "";
                        double lngOrigSize = 0;
                        double lngPrepSize = 0;
                        int lngBitBackupModule = 0;
                        string sCBL = "";
                        string sGIDName = "";
                        string sOIDName = "";
                        int iS3ID = 0;
                        int iDBXID = 0;
                        int iODID = 0;
                        int iGDID = 0;
                        long lngCatID = 0;
                        long lngHyperVCatID = 0;
                        // Every column is read the same way: DBNull or an empty string gives a
                        // default, anything else is converted. This read sits outside the per-row
                        // try, so a missing ID column or a value beyond Int32 range ends the whole
                        // loop through the outer catch.
                        if (!oleReader["ID"].Equals(DBNull.Value) && Convert.ToString(oleReader["ID"]) != "")
                            lngCatID = Convert.ToInt32(oleReader["ID"]);
                        else
                            lngCatID = 0;
                        try
                        {
                            // HyperVCatID is optional. If the result set lacks the column, the
                            // exception is swallowed and the value stays 0.
                            if (!oleReader["HyperVCatID"].Equals(DBNull.Value) && Convert.ToString(oleReader["HyperVCatID"]) != "")
                                lngHyperVCatID = Convert.ToInt32(oleReader["HyperVCatID"]);
                            else
                                lngHyperVCatID = 0;
                        }
                        catch
                        {
                        }
                        // Any failing conversion from here on jumps to the catch at the loop's
                        // end, so the row is logged and left out rather than added half-filled.
                        try
                        {
                            if (!oleReader["LongPathID"].Equals(DBNull.Value) && Convert.ToString(oleReader["LongPathID"]) != "")
                                lngLongPathID = Convert.ToInt32(oleReader["LongPathID"]);
                            else
                                lngLongPathID = 0;

                            if (!oleReader["LPathID"].Equals(DBNull.Value) && Convert.ToString(oleReader["LPathID"]) != "")
                                lngLPathID = Convert.ToInt32(oleReader["LPathID"]);
                            else
                                lngLPathID = 0;

                            if (!oleReader["BBCatID"].Equals(DBNull.Value) && Convert.ToString(oleReader["BBCatID"]) != "")
                                lngBBCatID = Convert.ToInt32(oleReader["BBCatID"]);
                            else
                                lngBBCatID = 0;

                            if (!oleReader["DateStamp"].Equals(DBNull.Value) && Convert.ToString(oleReader["DateStamp"]) != "")
                                DateStamp = Convert.ToDateTime(oleReader["DateStamp"]);
                            else
                                DateStamp = DateTime.Now;

                            if (!oleReader["ModifiedDate"].Equals(DBNull.Value) && Convert.ToString(oleReader["ModifiedDate"]) != "")
                                ModifiedDate = Convert.ToDateTime(oleReader["ModifiedDate"]);
                            else
                                ModifiedDate = DateTime.Now;

                            if (!oleReader["SetNameID"].Equals(DBNull.Value) && Convert.ToString(oleReader["SetNameID"]) != "")
                                lngSetNameID = Convert.ToInt32(oleReader["SetNameID"]);
                            else
                                lngSetNameID = 0;

                            if (!oleReader["Extension"].Equals(DBNull.Value) && Convert.ToString(oleReader["Extension"]) != "")
                                sExtension = Convert.ToString(oleReader["Extension"]);
                            else
                                sExtension = "";

                            if (!oleReader["SubFolder"].Equals(DBNull.Value) && Convert.ToString(oleReader["SubFolder"]) != "")
                                sSubFolder = Convert.ToString(oleReader["SubFolder"]);
                            else
                                sSubFolder = "";

                            // A null or empty BackupLocation becomes "1000". A value made only of
                            // spaces passes this test and is later replaced with "1111" at the
                            // trim check below.
                            if (!oleReader["BackupLocation"].Equals(DBNull.Value) && Convert.ToString(oleReader["BackupLocation"]) != "")
                                sBackupLocation = Convert.ToString(oleReader["BackupLocation"]);
                            else
                                sBackupLocation = "1000";

                            if (!oleReader["Restore"].Equals(DBNull.Value) && Convert.ToString(oleReader["Restore"]) != "")
                                bRestore = Convert.ToBoolean(oleReader["Restore"]);
                            else
                                bRestore = false;

                            // bGD is never read from the reader; every entry is added with it
                            // false.
                            bGD = false;

                            if (!oleReader["RStatus"].Equals(DBNull.Value) && Convert.ToString(oleReader["RStatus"]) != "")
                                iRStatus = Convert.ToInt16(oleReader["RStatus"]);
                            else
                                iRStatus = 0;

                            if (!oleReader["OrigName"].Equals(DBNull.Value) && Convert.ToString(oleReader["OrigName"]) != "")
                                sOrigName = Convert.ToString(oleReader["OrigName"]);
                            else
                                sOrigName = "";

                            // A positive LPathID means the original path is rebuilt from
                            // SourceFolder and SourceFile joined by a backslash. For example
                            // "C:\Data" and "a.txt" give "C:\Data\a.txt". A missing folder gives
                            // "\a.txt", because the empty piece is still joined.
                            if (lngLPathID > 0)
                            {
                                Manager.WriteLog("(OrigName) => " + sOrigName);
                                string sLFolder = "";
                                string sLFile = "";
                                if (!oleReader["SourceFolder"].Equals(DBNull.Value) && Convert.ToString(oleReader["SourceFolder"]) != "")
                                    sLFolder = Convert.ToString(oleReader["SourceFolder"]);

                                if (!oleReader["SourceFile"].Equals(DBNull.Value) && Convert.ToString(oleReader["SourceFile"]) != "")
                                    sLFile = Convert.ToString(oleReader["SourceFile"]);

                                Manager.WriteLog("(sLFolder) => " + sLFolder);
                                Manager.WriteLog("(sLFile)   => " + sLFile);

                                sOrigName = sLFolder + "\\" + sLFile;

                                Manager.WriteLog("(OrigName(N)) => " + sOrigName);
                            }
                            

                            if (!oleReader["File"].Equals(DBNull.Value) && Convert.ToString(oleReader["File"]) != "")
                                sFile = Convert.ToString(oleReader["File"]);
                            else
                                sFile = "";

                            // When Filename is empty, the File value stands in, so sFileName is
                            // only empty if both columns are.
                            if (!oleReader["Filename"].Equals(DBNull.Value) && Convert.ToString(oleReader["Filename"]) != "")
                                sFileName = Convert.ToString(oleReader["Filename"]);
                            else
                                sFileName = sFile;

                            // Attributes are stored encrypted and decrypted here. The plain text
                            // is encrypted again in two forms further down before the entry is
                            // added.
                            if (!oleReader["Attributes"].Equals(DBNull.Value) && Convert.ToString(oleReader["Attributes"]) != "")
                                sAttributes = DecryptString(Convert.ToString(oleReader["Attributes"]));
                            else
                                sAttributes = "";

                            if (!oleReader["StoreMethod"].Equals(DBNull.Value) && Convert.ToString(oleReader["StoreMethod"]) != "")
                                iStoreMethod = Convert.ToInt16(oleReader["StoreMethod"]);
                            else
                                iStoreMethod = 0;

                            // With StoreMethod 0 the store name is built as Filename + "." +
                            // Extension, for example "abc" and "zip" give "abc.zip", and an empty
                            // extension leaves "abc.". This reads the Filename column directly, so
                            // a null Filename gives an empty store name even when File was set.
                            if (iStoreMethod == 0)
                            {
                                if (!oleReader["Filename"].Equals(DBNull.Value) && Convert.ToString(oleReader["Filename"]) != "")
                                    sStoreName = Convert.ToString(oleReader["Filename"]) + "." + sExtension;
                                else
                                    sStoreName = "";
                            }
                            else
                            {
                                if (!oleReader["StoreName"].Equals(DBNull.Value) && Convert.ToString(oleReader["StoreName"]) != "")
                                    sStoreName = Convert.ToString(oleReader["StoreName"]);
                                else
                                    sStoreName = "";
                            }

                            if (!oleReader["EncryptMethod"].Equals(DBNull.Value) && Convert.ToString(oleReader["EncryptMethod"]) != "")
                                iEncryptMethod = Convert.ToInt16(oleReader["EncryptMethod"]);
                            else
                                iEncryptMethod = 0;

                            // Sizes are kept as double, so values beyond the Int32 range convert
                            // without overflow.
                            if (!oleReader["OrigSize"].Equals(DBNull.Value) && Convert.ToString(oleReader["OrigSize"]) != "")
                                lngOrigSize = Convert.ToDouble(oleReader["OrigSize"]);
                            else
                                lngOrigSize = 0;

                            if (!oleReader["PrepSize"].Equals(DBNull.Value) && Convert.ToString(oleReader["PrepSize"]) != "")
                                lngPrepSize = Convert.ToDouble(oleReader["PrepSize"]);
                            else
                                lngPrepSize = 0;

                            if (!oleReader["TrfResult"].Equals(DBNull.Value) && Convert.ToString(oleReader["TrfResult"]) != "")
                                iTrfResult = Convert.ToInt16(oleReader["TrfResult"]);
                            else
                                iTrfResult = 0;

                            if (!oleReader["PrepResult"].Equals(DBNull.Value) && Convert.ToString(oleReader["PrepResult"]) != "")
                                iPrepResult = Convert.ToInt16(oleReader["PrepResult"]);
                            else
                                iPrepResult = 0;

                            if (!oleReader["Patch"].Equals(DBNull.Value) && Convert.ToString(oleReader["Patch"]) != "")
                                iPatch = Convert.ToInt16(oleReader["Patch"]);
                            else
                                iPatch = 0;
                            if (!oleReader["DependentFolder"].Equals(DBNull.Value) && Convert.ToString(oleReader["DependentFolder"]) != "")
                                sAfolder = Convert.ToString(oleReader["DependentFolder"]);
                            else
                                sAfolder = "";

                            // bAuxPatch is true for any non-empty DependentFolder other than
                            // exactly "Full". The comparison is case-sensitive, so "full" also
                            // counts as auxiliary.
                            bool bAuxPatch = false;
                            if (!string.IsNullOrEmpty(sAfolder))
                            {
                                if (sAfolder != "Full")
                                    bAuxPatch = true;
                            }

                            if (!oleReader["FullPFolder"].Equals(DBNull.Value) && Convert.ToString(oleReader["FullPFolder"]) != "")
                                sFullPFolder = Convert.ToString(oleReader["FullPFolder"]);
                            else
                                sFullPFolder = "";
                            sPatchName =  "";
                            if (!oleReader["PatchName"].Equals(DBNull.Value) && Convert.ToString(oleReader["PatchName"]) != "")
                            {
                                sPatchName = Convert.ToString(oleReader["PatchName"]);
                            }
                            sBasePatch = "";
                            // BasePatchName is only taken for rows with Patch 1, which are counted
                            // as base rows further down. Every other Patch value leaves sBasePatch
                            // empty.
                            if (iPatch == 1)
                            {
                                if (!oleReader["BasePatchName"].Equals(DBNull.Value) && Convert.ToString(oleReader["BasePatchName"]) != "")
                                    sBasePatch = Convert.ToString(oleReader["BasePatchName"]);
                            }

                            if (!oleReader["Plugin"].Equals(DBNull.Value) && Convert.ToString(oleReader["Plugin"]) != "")
                                sPlugin = Convert.ToString(oleReader["Plugin"]);
                            else
                                sPlugin = "";

                            lngBitBackupModule = 0;
                            if (!oleReader["BitBackupModule"].Equals(DBNull.Value) && Convert.ToString(oleReader["BitBackupModule"]) != "")
                                lngBitBackupModule = Convert.ToInt16(oleReader["BitBackupModule"]);
                            else
                                lngBitBackupModule = 0;

                            // Split and SplitCount are stored as read; no check ties the count to
                            // the flag.
                            bSplit = false;
                            if (!oleReader["Split"].Equals(DBNull.Value) && Convert.ToString(oleReader["Split"]) != "")
                                bSplit = Convert.ToBoolean(oleReader["Split"]);
                            else
                                bSplit = false;

                            iSplitCount = 0;
                            if (!oleReader["SplitCount"].Equals(DBNull.Value) && Convert.ToString(oleReader["SplitCount"]) != "")
                                iSplitCount = Convert.ToInt16(oleReader["SplitCount"]);
                            else
                                iSplitCount = 0;

                            // The cloud columns share one try. If one read fails, the columns
                            // after it keep their declared defaults of 0 or empty, and the row is
                            // still added.
                            try
                            {
                                sCBL = "00000000000000000000000000000000";
                                if (!oleReader["CloudBackupLocation"].Equals(DBNull.Value) && Convert.ToString(oleReader["CloudBackupLocation"]) != "")
                                    sCBL = Convert.ToString(oleReader["CloudBackupLocation"]);
                                else
                                    sCBL = "00000000000000000000000000000000";

                                sGIDName = "";
                                if (!oleReader["GoogleDriveFileID"].Equals(DBNull.Value) && Convert.ToString(oleReader["GoogleDriveFileID"]) != "")
                                    sGIDName = Convert.ToString(oleReader["GoogleDriveFileID"]);
                                else
                                    sGIDName = "";

                                sOIDName = "";
                                if (!oleReader["OneDriveFileID"].Equals(DBNull.Value) && Convert.ToString(oleReader["OneDriveFileID"]) != "")
                                    sOIDName = Convert.ToString(oleReader["OneDriveFileID"]);
                                else
                                    sOIDName = "";

                                iS3ID = 0;
                                if (!oleReader["S3ID"].Equals(DBNull.Value) && Convert.ToString(oleReader["S3ID"]) != "")
                                    iS3ID = Convert.ToInt32(oleReader["S3ID"]);
                                else
                                    iS3ID = 0;

                                iDBXID = 0;
                                if (!oleReader["DBXID"].Equals(DBNull.Value) && Convert.ToString(oleReader["DBXID"]) != "")
                                    iDBXID = Convert.ToInt32(oleReader["DBXID"]);
                                else
                                    iDBXID = 0;

                                iODID = 0;
                                if (!oleReader["ODID"].Equals(DBNull.Value) && Convert.ToString(oleReader["ODID"]) != "")
                                    iODID = Convert.ToInt32(oleReader["ODID"]);
                                else
                                    iODID = 0;

                                iGDID = 0;
                                if (!oleReader["GDID"].Equals(DBNull.Value) && Convert.ToString(oleReader["GDID"]) != "")
                                    iGDID = Convert.ToInt32(oleReader["GDID"]);
                                else
                                    iGDID = 0;
                            }
                            catch (Exception exx)
                            {
                                Manager.WriteLog("Excp(Add_To_Collection(MDB)) - " + exx.Message.ToString(), 0);
                            }
                            

                            // Trimmed here so that the plugin test in the naming step sees a
                            // whitespace-only plugin as empty.
                            sPlugin = sPlugin.Trim();
                            try
                            {
                                // A whitespace-only BackupLocation or CloudBackupLocation is
                                // replaced with a fixed default, so both fields never go into the
                                // list blank.
                                if (string.IsNullOrEmpty(sBackupLocation.Trim()))
                                    sBackupLocation = "1111";
                                if (string.IsNullOrEmpty(sCBL.Trim()))
                                    sCBL = "000000000000000000000000000000";
                            }
                            catch
                            {
                            }
                            // When older versions may be restored, two rows can share one original
                            // path. The later one gets its DateStamp inserted before the
                            // extension, so "C:\Docs\report.pdf" becomes
                            // "C:\Docs\report(yyyyMMdd-HHmmss).pdf" with the row's time filled in.
                            if (!Filters.Most_Recent_Version)
                            {
                                try
                                {
                                    string sTempName = sOrigName;
                                    // The match is against names already in the list, so the first
                                    // row of a path keeps the plain name. A row with the same
                                    // CatID never counts as a clash.
                                    if (cRestoreList.Exists(x => x.OrigName == sTempName && x.CatID != lngCatID))
                                    {
                                        string neededPath = Path.GetDirectoryName(sOrigName);
                                        string sFilenameWOExtension = Path.Combine(neededPath, Path.GetFileNameWithoutExtension(sOrigName));
                                        string sExtn = Path.GetExtension(sOrigName);
                                        string sdt = DateStamp.ToString("yyyyMMdd-HHmmss");
                                        sTempName = String.Format("{0}({1}){2}", sFilenameWOExtension, sdt, sExtn);
                                    }

                                    // Rows with a plugin or with a Patch value above 0 keep their
                                    // original name. Only plain full-file rows take the
                                    // timestamped name.
                                    if (!string.IsNullOrEmpty(sPlugin.Trim()) || iPatch > 0)
                                    {
                                    }
                                    else
                                    {
                                            sOrigName = sTempName;
                                    }
                                }
                                catch
                                {
                                }
                            }
                            // Two encrypted forms of the decrypted attributes are kept: one of the
                            // text itself and one of its hex form. If either step throws, both
                            // keep whatever was already assigned, at worst the empty string.
                            string sAttributesE = "";
                            string sAttributesM = "";
                            try
                            {
                                sAttributesE = EncryptAndCheck(sAttributes);
                                cc = new RBSysLibNet82.cCryptoSys();
                                string sTemp7 = sAttributes;
                                sAttributesM = EncryptAndCheck(cc.StringToHex(ref sTemp7));
                            }
                            catch
                            {

                            }
                            // The pair CatID and StoreName decides duplicates. A repeated pair
                            // adds nothing and moves no counter or status text.
                            if (!cRestoreList.Any(x => x.CatID == lngCatID && x.StoreName == sStoreName))
                            {
                                // The arguments are positional, so their order must match the
                                // RestoreList constructor exactly. Adding or moving a field here
                                // needs the same change there.
                                cRestoreList.Add(new RestoreList(
                                 lngCatID
                                , lngLongPathID
                                , lngLPathID
                                , DateStamp
                                , ModifiedDate
                                , lngSetNameID
                                , sExtension
                                , sSubFolder
                                , sBackupLocation
                                , bRestore
                                , bGD
                                , iRStatus
                                , sAttributes
                                , iStoreMethod
                                , iEncryptMethod
                                , sFile
                                , sFileName
                                , sStoreName
                                , sOrigName
                                , sPlugin.Trim()
                                , iTrfResult
                                , iPrepResult
                                , iPatch
                                , sPatchName
                                , sFullPFolder
                                , sAfolder
                                , sBasePatch
                                , sMD5
                                , lngOrigSize
                                , lngPrepSize
                                , lngBitBackupModule
                                , bSplit
                                , iSplitCount
                                , sCBL
                                , sGIDName
                                , sOIDName
                                , iS3ID
                                , iDBXID
                                , iODID
                                , iGDID
                                , lngBBCatID
                                , lngHyperVCatID
                                , 0
                                , bAuxPatch
                                , sAttributesE
                                , sAttributesM
                                ));
                                l_valid_count++;
                                // In retry mode, any stage record for this CatID is dropped from
                                // the downloaded, decrypted, decompressed and restored lists, so
                                // the file is processed again from the start. SingleOrDefault
                                // throws when a list holds two records for one CatID. The catch
                                // then leaves the remaining lists untouched for this row.
                                if (Counters.RETRY_FAILED_ROUTINE)
                                {
                                    try
                                    {
                                        FinalList _to_check = lstDownloaded.SingleOrDefault(r => r.CatID == lngCatID);
                                        if (_to_check != null)
                                            lstDownloaded.Remove(_to_check);

                                        _to_check = lstDecrypted.SingleOrDefault(r => r.CatID == lngCatID);
                                        if (_to_check != null)
                                            lstDecrypted.Remove(_to_check);

                                        _to_check = lstDecompressed.SingleOrDefault(r => r.CatID == lngCatID);
                                        if (_to_check != null)
                                            lstDecompressed.Remove(_to_check);

                                        _to_check = lstRestored.SingleOrDefault(r => r.CatID == lngCatID);
                                        if (_to_check != null)
                                            lstRestored.Remove(_to_check);
                                    }
                                    catch
                                    {
                                    }
                                    if (!Counters.RETRY_FAILED_ROUTINE)
                                    {
                                        if (bLoadCustom)
                                            AddStatus(getcultureText(langfile, "GarleVik", "statusMSG5", "Loading files") + "(" + l_valid_count + "), " + getcultureText(langfile, "GarleVik", "statusMSG6", "please wait") + "...");
                                        else
                                            AddStatus("Loading files(" + l_valid_count + "), " + "please wait...");
                                    }
                                    else
                                    {
                                        // In retry mode the localised message leaves out the
                                        // running count, while the built-in English text still
                                        // shows it.
                                        if (bLoadCustom)
                                            AddStatus(getcultureText(langfile, "GarleVik", "statusMSG5", "Loading files") + ", " + getcultureText(langfile, "GarleVik", "statusMSG6", "please wait") + "...");
                                        else
                                            AddStatus("Loading files(" + l_valid_count + "), " + "please wait...");
                                    }
                                }
                                // Patch 1 counts as a base row and Patch 2 as a patch row. Any
                                // other value counts as neither.
                                if (iPatch == 1)
                                    Counters.BASE_COUNT++;
                                else if (iPatch == 2)
                                    Counters.PATCH_COUNT++;

                                // Grows by one for every row added, across calls, so after a
                                // re-query it includes rows loaded by earlier attempts.
                                Counters.Batch_Count++;
                                // The log prefix marks the row type with its CatID. For example a
                                // patch row with CatID 42 logs as "(P)(42)=> " followed by the
                                // original name, and anything not Patch 1 or 2 is marked "(F)".
                                string sFlags1 = "(F)(" + lngCatID + ")=> ";
                                if (iPatch == 2)
                                    sFlags1 = "(P)(" + lngCatID + ")=> ";
                                else if (iPatch == 1)
                                    sFlags1 = "(B)(" + lngCatID + ")=> ";

                                if (!Counters.RETRY_FAILED_ROUTINE)
                                    Manager.WriteLog("(" + l_valid_count + ") => " + sFlags1 + sOrigName);
                                else
                                    Manager.WriteLog("(RETRY)=>(" + l_valid_count + ") => " + sFlags1 + sOrigName);

                                    // The status is refreshed for every added row. Because
                                    // AddStatus pumps messages and repaints, a large batch
                                    // repaints the form once per row.
                                    if (bLoadCustom)
                                        AddStatus(getcultureText(langfile, "GarleVik", "statusMSG5", "Loading files") + "(" + l_valid_count + "), " + getcultureText(langfile, "GarleVik", "statusMSG6", "please wait") + "...");
                                    else
                                        AddStatus("Loading files(" + l_valid_count + "), " + "please wait...");
                            }
                        }

                        catch (Exception exx)
                        {
                            Manager.WriteLog("Excp(Add_To_Collection(MDB)) - " + exx.Message.ToString(), 0);
                        }
                    }

                    Manager.WriteLog("ATC: end");
                    // The reader is closed only when the loop finishes; the retry branches below
                    // open a new one through get_Data_MDB().
                    oleReader.Close();
                }
                else
                {
                    // A null reader means the query gave nothing. Below 3 attempts the method
                    // queries again and returns. At 3 it sets the retry flags and falls through to
                    // the checks after the try.
                    Manager.WriteLog("ATC: no data.");
                    if (Counters.MDB_RETRY == 3)
                    {
                        Counters.RETRY_FAILED_ROUTINE = true;
                        if (Filters.Resume_Restore)
                            Counters.RETRY_FAILED_MDB = true;

                        Manager.WriteLog("RETRY_FAILED_ROUTINE(ATC1):" + Counters.RETRY_FAILED_ROUTINE);
                    }
                    else
                    {
                        Counters.MDB_RETRY++;

                        if (!Manager.RUN_Via_SourceCode)
                        {
                            // The re-query runs on a new thread with the configured stack size and
                            // replaces thMain. Otherwise it runs as a direct recursive call.
                            // Either way the return keeps this call from reaching the batch
                            // acceptance code.
                            thMain = new Thread(() => Add_To_Collection(get_Data_MDB()), Filters.MAX_STACK_SIZE);
                            thMain.Start();
                        }
                        else
                            Add_To_Collection(get_Data_MDB());
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Add_To_Collection(MDB)) - " + ex.Message.ToString(), 0);
            }

            // This comparison only chooses whether to write an extra log line; it does not change
            // any state.
            if (!(Counters.Files_Selected > Counters.Batch_Count + cRestoreList.Count))
            {
                Manager.WriteLog("BATCH COUNT(N) => " + Counters.Batch_Count);
            }
            Manager.WriteLog("Batch_Count(A)        => " + Counters.Batch_Count);
            Manager.WriteLog("cRestoreList.Count(A) => " + cRestoreList.Count + " => " + l_valid_count);
            // With no rows at all and retry mode not yet on, the method always queries again.
            // Trace: MDB_RETRY goes 0, 1, 2, 3; at 3 the flag is set and one more query runs. If
            // that one is also empty, this branch is skipped because the flag is now on, and the
            // batch is accepted empty.
            if (cRestoreList.Count == 0 && l_valid_count == 0)
            {
                if (!Counters.RETRY_FAILED_ROUTINE)
                {
                    if (Counters.MDB_RETRY == 3)
                    {
                        Counters.RETRY_FAILED_ROUTINE = true;
                        if (Filters.Resume_Restore)
                            Counters.RETRY_FAILED_MDB = true;

                        Manager.WriteLog("RETRY_FAILED_ROUTINE(ATC2):" + Counters.RETRY_FAILED_ROUTINE);
                    }
                    else
                        Counters.MDB_RETRY++;

                    if (!Manager.RUN_Via_SourceCode)
                    {
                        thMain = new Thread(() => Add_To_Collection(get_Data_MDB()), Filters.MAX_STACK_SIZE);
                        thMain.Start();
                    }
                    else
                        Add_To_Collection(get_Data_MDB());
                    return;
                }
            }
            else if (l_valid_count < Manager.Batch_Size)
            {
                if ((Counters.Files_Selected - Counters.Restore_Done_Count_Overall) < Manager.Batch_Size)
                {
                    if (!Counters.RETRY_FAILED_ROUTINE)
                    {
                        if (Counters.Files_Selected != l_valid_count)
                        {
                            if (Counters.MDB_RETRY == 3)
                            {
                                Manager.WriteLog("RETRY_FAILED_ROUTINE(ATC3):" + Counters.RETRY_FAILED_ROUTINE);
                                Counters.RETRY_FAILED_ROUTINE = true;
                            }
                            else
                                Counters.MDB_RETRY++;

                            if (!Manager.RUN_Via_SourceCode)
                            {
                                thMain = new Thread(() => Add_To_Collection(get_Data_MDB()), Filters.MAX_STACK_SIZE);
                                thMain.Start();
                            }
                            else
                                Add_To_Collection(get_Data_MDB());

                            return;
                        }
                    }
                }            
            }

            // Reaching here means the batch is accepted. The retry counter restarts so the next
            // batch gets its own attempts.
            Counters.MDB_RETRY = 0;
            if (Counters.BASE_COUNT > 0)
                Manager.WriteLog("BASE_COUNT        => " + Counters.BASE_COUNT, 4);

            if (Counters.PATCH_COUNT > 0)
                Manager.WriteLog("PATCH_COUNT       => " + Counters.PATCH_COUNT, 4);

            // The stage lists are cleared before processing the new batch; lstRestored is left as
            // it is. The counts logged below are taken after this reset, so the three cleared
            // lists and both error counters log 0.
            lstDownloaded.Clear();
            lstDecrypted.Clear();
            lstDecompressed.Clear();
            lstBaseRestore.Clear();
            Counters.Download_Error_Count = 0;
            Counters.Restore_Error_Count = 0;

            // The extra status log is written only in retry mode.
            if (Counters.RETRY_FAILED_ROUTINE)
            {
                log_Status();
            }

            Manager.WriteLog("Download_Done_Count         - " + Counters.Download_Done_Count, 4);
            Manager.WriteLog("Download_Error_Count        - " + Counters.Download_Error_Count, 4);
            Manager.WriteLog("Restore_Done_Count          - " + Counters.Restore_Done_Count, 4);
            Manager.WriteLog("Restore_Error_Count         - " + Counters.Restore_Error_Count, 4);
            Manager.WriteLog("lstDownloaded.Count         - " + lstDownloaded.Count, 4);
            Manager.WriteLog("lstDecrypted.Count          - " + lstDecrypted.Count, 4);
            Manager.WriteLog("lstDecompressed.Count       - " + lstDecompressed.Count, 4);
            Manager.WriteLog("lstRestored.Count           - " + lstRestored.Count, 4);
            Manager.WriteLog("lstBaseRestore.Count        - " + lstBaseRestore.Count, 4);
            AddStatus("");
            // Clears the flag that marks a database fetch in progress. The stall timer is started
            // afterwards, and any exception from it is ignored.
            bFetchingItemsFromDB = false;

            try
            {
                tmrStallCheck.Enabled = true;
            }
            catch
            {
            }

            // Unlike the empty string sent a few lines earlier, this single space always differs
            // from it, so AddStatus logs it when the interface is not silent.
            AddStatus(" ");
        }
        /// <summary>
        /// Turns a stored attribute string back into plain text and returns "" for empty input.
        /// Input made only of hex digits goes to the DESBytes decryptor. Other input is converted
        /// to hex and DES-decrypted in ECB mode, using the key string converted to hex the same
        /// way. The result is converted back from hex with trailing spaces and NULs removed. On any
        /// exception the input is logged and the result so far, normally "", is returned.
        /// </summary>
        private string DecryptString(string sIn)
        {
            string sOut;
            long i;
            string key, hexin, sout1, hexout, hexresult;
            int key_length;
            string result = "";
            // DES works on 8-byte blocks, so decrypted text can end in padding. Trimming spaces
            // and NUL characters removes it, and also removes any real trailing spaces in the
            // value.
            char[] charsToTrim = { ' ', '\x0000' };
            try
            {
                DESBytes.clsDESBytesClass cls = new DESBytes.clsDESBytesClass();
                key = "XXXXXXXX";

                if (sIn == "")
                {
                    return result;
                }
                if (OnlyHexInString(sIn))
                {
                    // The hex test decides which decryptor runs, so a plain-text value made only
                    // of hex digits, such as "CAFE", is sent down this path.
                    result = cls.DecryptBYTES(ref sIn);
                }
                else
                {
                    sOut = sIn;
                    hexin = CryptoSysAPI.Cnv.ToHex(sOut);
                    hexout = CryptoSysAPI.Cnv.ToHex(key);
                    sout1 = new string(' ', hexin.Length);
                    sout1 = CryptoSysAPI.Des.Decrypt(hexin, hexout, CryptoSysAPI.Mode.ECB, null);
                    hexresult = CryptoSysAPI.Cnv.StringFromHex(sout1);
                    // The trimmed text is the plain attribute string that Add_To_Collection stores
                    // and then encrypts again in two forms.
                    result = hexresult.TrimEnd(charsToTrim);
                }
            }
            catch (Exception er)
            {
                if (result == null || result == "")
                {
                    Manager.WriteLog("Excp(DecryptString()). Ex : " + er.Message.ToString(), 0);
                    Manager.WriteLog("DecryptString(). --> sIn : " + sIn, 0);
                }
            }
            return result;
        }
        /// <summary>
        /// True only when the whole string is one or more hex digits. For example "0A1F" matches,
        /// while "0A 1F" and "" do not. Because \Z also matches before a final newline, "0A1F\n"
        /// matches too.
        /// </summary>
        private bool OnlyHexInString(string test)
        {
            return Regex.IsMatch(test, @"\A\b[0-9a-fA-F]+\b\Z");
        }
        /// <summary>
        /// Shows a status message unless the restore is already complete, logging it only when it
        /// differs from the label's current text. In silent mode the label never changes, so a
        /// repeated message is logged every time. Text longer than 60 characters is cut on screen,
        /// but the log keeps the full string. Exceptions from either stage are swallowed.
        /// </summary>
        public void AddStatus(string strStatus)
        {
            try
            {
                if (bRestoreCompleed)
                    return;

                if (lblStatus.Text != strStatus)
                    Manager.WriteLog("STATUS : " + strStatus, 5);
                else
                {
                }
                if (!Manager.Silent_Interface)
                {
                    if (strStatus.Length > 60)
                    {
                        var sStatus = strStatus.Substring(0, 60);
                        lblStatus.Text = sStatus.ToString();
                    }
                    else
                        lblStatus.Text = strStatus.ToString();
                    // DoEvents lets the form handle pending messages, so the new text appears
                    // during long loops that call this method.
                    Application.DoEvents();
                }
            }
            catch (Exception)
            {
            }
            try
            {
                this.Refresh();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the path with one trailing backslash, so "C:\Data" becomes "C:\Data\" and
        /// "C:\Data\" is returned unchanged. A null argument throws.
        /// </summary>
        private static string AppendBS(string s)
        {
            if (!s.EndsWith("\\"))
            {
                s += "\\";
            }
            return s;
        }
        
        /// <summary>
        /// Sets the form's captions from the GarleVik section of the language file, with English
        /// defaults. Each getcultureText call opens the file again. The pause button is only
        /// localised when bLoadCustom is set; otherwise it stays in English.
        /// </summary>
        private void Loadculture()
        {
            try
            {

                lblRLocation.Text = getcultureText(langfile, "GarleVik", "lblRLocation", "Restore Location");
                lblBackupSet.Text = getcultureText(langfile, "GarleVik", "RA_lblbackupset", "Backup Set");
                lblBLocation.Text = getcultureText(langfile, "GarleVik", "RP_lblBLocation", "Backup Location");
                lblSelected.Text = getcultureText(langfile, "GarleVik", "RP_lblSelected", "Selected");
                lblRestored.Text = getcultureText(langfile, "GarleVik", "RP_lblRestored", "Restored");
                ML_NOT_RESTORED = getcultureText(langfile, "GarleVik", "RP_lnkNotRestored", "Not Restored");
                chkCloseRestoreFinish.Text = getcultureText(langfile, "GarleVik", "RP_chkCloseRestoreFinish", "Close when restore finishes");
                lblWorkInProgress.Text = getcultureText(langfile, "GarleVik", "RP_lblWorkInProgress", "Restoring") + " :";
                if (bLoadCustom)
                    btnPause.Text = getcultureText(langfile, "GarleVik", "RP_btnPause", "Pause");
                else
                    btnPause.Text = "Pause";
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Exception[Loadculture()] : " + ex.Message, 0);
            }
        }
        /// <summary>
        /// Fills the shared CultureText messages, either from the language file or as fixed English
        /// text.
        /// </summary>
        private void LoadTMRMSG()
        {
            try
            {
                Manager.WriteLog("CALLING LoadTMRMSG()...");
                if (bLoadCustom)
                {
                    CultureText.sCompleteStatus = getcultureText(langfile, "NGRestore", "toolStripStatusLabel15", "Restore Complete.");
                    CultureText.sLoad = getcultureText(langfile, "NGRestore", "toolStripStatusLabel22", "Loading file(s) please wait") + "...";
                    CultureText.sFileIndex = getcultureText(langfile, "NGRestore", "toolStripStatusLabel18", "Adding  File Index,Please Wait") + "...";
                    CultureText.sFileindex_Reset = getcultureText(langfile, "NGRestore", "toolStripStatusLabel19", "File Index reset") + "...";
                    CultureText.sFileindex_Update = getcultureText(langfile, "NGRestore", "toolStripStatusLabel20", "Updating File Index, Please Wait") + "...";
                    CultureText.sLoad_Folders = getcultureText(langfile, "NGRestore", "toolStripStatusLabel21", "Loading folder(s) please wait") + "...";
                    CultureText.sConnected = getcultureText(langfile, "NGRestore", "toolStripStatusLabel30", "Connected to server");
                    CultureText.s_NotConnected = getcultureText(langfile, "NGRestore", "toolStripStatusLabel26", "Failed to connect to server");
                    CultureText.s_Restoreinprogress = getcultureText(langfile, "NGRestore", "toolStripStatusLabel27", "Restore in Progress") + "...";
                    CultureText.s_Unabletoconnect = getcultureText(langfile, "NGRestore", "toolStripStatusLabel28", "Unable to connect to server") + "..";
                    CultureText.sConnecting = getcultureText(langfile, "NGRestore", "toolStripStatusLabel29", "Connecting to server") + "...";
                    CultureText.s_SysstateRestore = getcultureText(langfile, "NGRestore", "sMsg18", "The Machine has to be restarted for the System State Restore to take effect.");
                    CultureText.s_SysstateRestoreTitle = getcultureText(langfile, "NGRestore", "sMsg19", "System State Restore");

                    // These lines run after the first set and overwrite sLoad, sConnected,
                    // s_NotConnected, sConnecting and sLoad_Folders. Their values come from the
                    // later keys, so moving these lines above the first set would change which
                    // text wins.
                    CultureText.sLoad = getcultureText(langfile, "GarleVik", "statusMSG5", "Loading files") + " " + getcultureText(langfile, "GarleVik", "statusMSG6", "please wait") + "...";
                    CultureText.sConnected = getcultureText(langfile, "GarleVik", "statusMSG8", "Connected to server");
                    CultureText.s_NotConnected = getcultureText(langfile, "GarleVik", "statusMSG9", "Failed to connect to server");
                    CultureText.sConnecting = getcultureText(langfile, "GarleVik", "statusMSG7", "Connecting to server") + "...";
                    CultureText.sLoad_Folders = getcultureText(langfile, "NGRestore", "toolStripStatuslblBLocationcolon1", "Loading folder(s) please wait") + "...";
                }
                else
                {
                    CultureText.sCompleteStatus = "Restore Complete.";
                    CultureText.sLoad = "Loading file(s) please wait...";
                    CultureText.sFileIndex = "Adding  File Index,Please Wait...";
                    CultureText.sFileindex_Reset = "File Index reset...";
                    CultureText.sFileindex_Update = "Updating File Index, Please Wait...";
                    CultureText.sLoad_Folders = "Loading folder(s) please wait...";
                    CultureText.sConnected = "Connected to server";
                    CultureText.s_NotConnected = "Failed to connect to server";
                    CultureText.s_Restoreinprogress = "Restore in Progress...";
                    CultureText.s_Unabletoconnect = "Unable to connect to server..";
                    CultureText.sConnecting = "Connecting to server...";
                    CultureText.s_SysstateRestore = "The Machine has to be restarted for the System State Restore to take effect.";
                    CultureText.s_SysstateRestoreTitle = "System State Restore";
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Exception[LoadTMRMSG()] : " + ex.Message, 0);
            }
        }
        /// <summary>
        /// Returns the value of one key in one section of the given INI file, or the supplied
        /// default when the IniFile has no path. If opening or reading throws, the result is an
        /// empty string rather than the default, so callers receive "" in that case.
        /// </summary>
        public string getcultureText(string sCulturelocation, string sSection, string sKey, string sdefaultValue)
        {
            IniFile objIniFile = null;
            string strLblText = string.Empty;

            try
            {
                objIniFile = new IniFile(sCulturelocation);
                strLblText = (objIniFile.path != null) ? objIniFile.IniReadValue(sSection, sKey, sdefaultValue) : sdefaultValue;
            }
            catch (Exception ex)
            {
                objIniFile = null;
                Manager.WriteLog("Exception[getcultureText()] : " + ex.Message, 0);
            }
            objIniFile = null;
            return strLblText;
        }

        /// <summary>
        /// Looks a value up first through GetRegKeyValueNew. If that gives nothing, it tries
        /// HKLM\SOFTWARE\ plus the path, then HKLM\SOFTWARE\Wow6432Node\ plus the path. For a path
        /// "X\Y" those are "SOFTWARE\X\Y" and then "SOFTWARE\Wow6432Node\X\Y". Any exception makes
        /// the result "", not sDefault.
        /// </summary>
        public string GetRegKeyValue(string Path, string Key, string sDefault = "")
        {
            string val = "";
            try
            {
                val = GetRegKeyValueNew(Path, Key, sDefault);
                if (string.IsNullOrEmpty(val))
                {
                    val = ReadRegistry(Registry.LocalMachine, @"SOFTWARE\" + Path, Key, sDefault);
                    // Both null and "" send the lookup on to the 32-bit registry view. A non-empty
                    // default returned by the first ReadRegistry stops the search there.
                    if (val == "" || val == null)
                        val = ReadRegistry(Registry.LocalMachine, @"SOFTWARE\Wow6432Node\" + Path, Key, sDefault);
                }
            }
            catch (Exception)
            {
                val = "";
            }
            return val;
        }
    }
}
