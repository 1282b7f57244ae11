/*
 * Turns a table of catalogue rows into the restore list for one batch, then resets and adjusts the
 * shared counters before restoring starts. AppendList starts a background count of files already
 * in the restore folder, then parses every row into a RestoreList entry in cRestoreList. It checks
 * that each row produced one entry and, if not, rebuilds the list once. After that it sets the
 * base and patch counts and the batch totals, clears the per-batch lists and re-arms stall
 * checking. When USE_MULTICORE is on, it downloads the waiting items in parallel. The helpers give
 * it pumped and busy waits, the folder file count and the FTP connection setup that ConnectServer
 * returns a status from.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using ADODB;
using Delimon.Win32.IO;
using RBExch2010;
using rbFTPTransfer;
using rbhttpdownload;
using rbInstances;
using rbsBMR;
using RBSysLibNet82;
using VelreVel;
using VssLibrary;
using System.Data.SqlClient;

namespace GarleVik
{
    public partial class RestoreProgress : Form
    {
        /// <summary>
        /// Builds cRestoreList from dtFiles and prepares shared state for the batch, so callers
        /// must pass the full batch table before downloads begin. Every failure is caught somewhere
        /// inside, so the method always reaches the final AddStatus call. When the multicore branch
        /// runs, the method does not return until the parallel downloads finish.
        /// </summary>
        private void AppendList(DataTable dtFiles)
        {
            // Set to true after the first mismatched pass, so the rebuild in the outer loop is
            // tried at most once.
            bool bReturn = false;

            try
            {
                // This instance is replaced for each row before the attributes are hex-encoded, so
                // this first one only matters if the per-row setup is never reached.
                cCryptoSys cs = new cCryptoSys();
                #region Destination Server Files
                try
                {
                    // The count runs on its own thread with the stack size from
                    // Filters.MAX_STACK_SIZE, so listing a large restore folder does not hold up
                    // building the list. Its result is only written to the log.
                    thMain = new Thread(() => get_FilesCount_Destination(), Filters.MAX_STACK_SIZE);
                    thMain.Start();
                }
                catch { }
                #endregion

                // Each pass rebuilds the list from the same dtFiles table; the check after the row
                // loop decides whether to leave or to make one more pass.
                while (true)
                {
                    // Emptying the list at the start of each pass makes a second pass start from
                    // scratch instead of adding to the first pass's entries.
                    cRestoreList.Clear();

                    #region Base And Patch Count
                    // The base and patch counters go to zero here and are filled from the finished
                    // list only after the loop ends. lSNo restarts for each pass, so the "Loading
                    // files" status counts entries added in the current pass.
                    Counters.BASE_COUNT = 0;
                    Counters.PATCH_COUNT = 0;
                    long lSNo = 0;
                    #endregion

                    long CatID = 0;
                    long LongPathID = 0;
                    long LPathID = 0;
                    // Both dates are set to the current time, not read from the row, and are
                    // refreshed for each row before being stored in the entry.
                    DateTime ModDate = DateTime.Now;
                    DateTime FileDate = DateTime.Now;
                    if (dtFiles != null)
                    {
                        if (dtFiles.Rows.Count > 0)
                        {
                            Manager.WriteLog("CALLING AppendList() => Count => " + dtFiles.Rows.Count + "; DBNo => " + CURRENT_DB_NUMBER);
                            Manager.WriteLog("RestoreList Count => " + cRestoreList.Count + "; DBNo => " + CURRENT_DB_NUMBER);
                            #region Iterating all rows
                            for (int i = 0; i < dtFiles.Rows.Count; i++)
                            {
                                try
                                {
                                    // Each column read maps DBNull to 0, an empty string or false.
                                    // A column missing from the table makes the DataRow indexer
                                    // throw, which aborts only this row through the catch at the
                                    // end of the loop body.
                                    CatID = dtFiles.Rows[i]["ID"] == DBNull.Value ? 0 : Convert.ToInt64(dtFiles.Rows[i]["ID"]);
                                    #region To Be Used
                                    LongPathID = dtFiles.Rows[i]["LongPathID"] == DBNull.Value ? 0 : Convert.ToInt64(dtFiles.Rows[i]["LongPathID"]);
                                    LPathID = dtFiles.Rows[i]["LPathID"] == DBNull.Value ? 0 : Convert.ToInt64(dtFiles.Rows[i]["LPathID"]);
                                    ModDate = DateTime.Now;
                                    FileDate = DateTime.Now;
                                    #endregion

                                    #region Required
                                    // SetNameID, RStatus, EncryptMethod, Patch and BitBackupModule
                                    // go through Convert.ToInt16, so a stored value outside
                                    // -32768..32767 throws OverflowException and the row is logged
                                    // and skipped.
                                    short SetNameID = Convert.ToInt16(dtFiles.Rows[i]["SetNameID"] == DBNull.Value ? 0 : Convert.ToInt16(dtFiles.Rows[i]["SetNameID"]));
                                    string Extn = dtFiles.Rows[i]["Extension"] == DBNull.Value ? "" : Convert.ToString(dtFiles.Rows[i]["Extension"]);
                                    string SubFolder = dtFiles.Rows[i]["SubFolder"] == DBNull.Value ? "" : Convert.ToString(dtFiles.Rows[i]["SubFolder"]);
                                    string BuLocation = dtFiles.Rows[i]["BackupLocation"] == DBNull.Value ? "" : Convert.ToString(dtFiles.Rows[i]["BackupLocation"]);
                                    string StoreName = dtFiles.Rows[i]["StoreName"] == DBNull.Value ? "" : Convert.ToString(dtFiles.Rows[i]["StoreName"]);
                                    // These three values are fixed for every row: not Outlook,
                                    // mail not sent, archive 1.
                                    bool bIsOutlook = false;
                                    bool bMailSent = false;
                                    int RStatus = Convert.ToInt16(dtFiles.Rows[i]["RStatus"] == DBNull.Value ? 0 : Convert.ToInt16(dtFiles.Rows[i]["RStatus"]));
                                    string File = dtFiles.Rows[i]["File"] == DBNull.Value ? "" : Convert.ToString(dtFiles.Rows[i]["File"]);
                                    string Filename = dtFiles.Rows[i]["Filename"] == DBNull.Value ? "" : Convert.ToString(dtFiles.Rows[i]["Filename"]);
                                    string OrigName = dtFiles.Rows[i]["OrigName"] == DBNull.Value ? "" : Convert.ToString(dtFiles.Rows[i]["OrigName"]);
                                    int Archive = 1;
                                    // The Attributes column is stored encrypted and is passed
                                    // through DecryptString before use. The plain text kept in
                                    // Attrb is later re-encoded into strAttribs and
                                    // strEncrAttribs.
                                    string Attrb = dtFiles.Rows[i]["Attributes"] == DBNull.Value ? "" : DecryptString(Convert.ToString(dtFiles.Rows[i]["Attributes"]));
                                    int EncMethod = Convert.ToInt16(dtFiles.Rows[i]["EncryptMethod"] == DBNull.Value ? 0 : Convert.ToInt16(dtFiles.Rows[i]["EncryptMethod"]));
                                    double OrigSize = dtFiles.Rows[i]["OrigSize"] == DBNull.Value ? 0 : Convert.ToDouble(dtFiles.Rows[i]["OrigSize"]);
                                    double PrepSize = dtFiles.Rows[i]["PrepSize"] == DBNull.Value ? 0 : Convert.ToDouble(dtFiles.Rows[i]["PrepSize"]);
                                    #endregion

                                    #region Unused
                                    int States = 0;
                                    int BULevel = 0;

                                    string DepFolder = dtFiles.Rows[i]["DependentFolder"] == DBNull.Value ? "" : Convert.ToString(dtFiles.Rows[i]["DependentFolder"]);
                                    string DepFull = dtFiles.Rows[i]["FullPFolder"] == DBNull.Value ? "" : Convert.ToString(dtFiles.Rows[i]["FullPFolder"]);
                                    // BUPatch chooses the "(B)" or "(P)" tag in the log. Any value
                                    // above 0 also keeps the duplicate rename below from being
                                    // applied.
                                    int BUPatch = Convert.ToInt16(dtFiles.Rows[i]["Patch"] == DBNull.Value ? 0 : Convert.ToInt16(dtFiles.Rows[i]["Patch"]));
                                    string PatchName = dtFiles.Rows[i]["PatchName"] == DBNull.Value ? "" : Convert.ToString(dtFiles.Rows[i]["PatchName"]);
                                    string BasePatch = dtFiles.Rows[i]["BasePatchName"] == DBNull.Value ? "" : Convert.ToString(dtFiles.Rows[i]["BasePatchName"]);
                                    string MD5 = "";
                                    #endregion

                                    #region Cloud
                                    string Plugin = dtFiles.Rows[i]["Plugin"] == DBNull.Value ? "" : Convert.ToString(dtFiles.Rows[i]["Plugin"]);
                                    int BitBckupModule = Convert.ToInt16(dtFiles.Rows[i]["BitBackupModule"] == DBNull.Value ? 0 : Convert.ToInt16(dtFiles.Rows[i]["BitBackupModule"]));
                                    bool bSplit = Convert.ToBoolean(dtFiles.Rows[i]["Split"] == DBNull.Value ? false : Convert.ToBoolean(dtFiles.Rows[i]["Split"]));
                                    int SplitCount = dtFiles.Rows[i]["SplitCount"] == DBNull.Value ? 0 : Convert.ToInt32(dtFiles.Rows[i]["SplitCount"]);
                                    string strAmazonKey = dtFiles.Rows[i]["CloudBackupLocation"] == DBNull.Value ? "" : Convert.ToString(dtFiles.Rows[i]["CloudBackupLocation"]);
                                    string strGoogleKey = dtFiles.Rows[i]["GoogleDriveFileID"] == DBNull.Value ? "" : Convert.ToString(dtFiles.Rows[i]["GoogleDriveFileID"]);
                                    string strOneDriveKey = dtFiles.Rows[i]["OneDriveFileID"] == DBNull.Value ? "" : Convert.ToString(dtFiles.Rows[i]["OneDriveFileID"]);
                                    int s3ID = dtFiles.Rows[i]["S3ID"] == DBNull.Value ? 0 : Convert.ToInt32(dtFiles.Rows[i]["S3ID"]);
                                    int dbxID = dtFiles.Rows[i]["DBXID"] == DBNull.Value ? 0 : Convert.ToInt32(dtFiles.Rows[i]["DBXID"]);
                                    int odID = dtFiles.Rows[i]["ODID"] == DBNull.Value ? 0 : Convert.ToInt32(dtFiles.Rows[i]["ODID"]);
                                    int gdID = dtFiles.Rows[i]["GDID"] == DBNull.Value ? 0 : Convert.ToInt32(dtFiles.Rows[i]["GDID"]);

                                    long lngBBCatID = dtFiles.Rows[i]["BBCatID"] == DBNull.Value ? 0 : Convert.ToInt64(dtFiles.Rows[i]["BBCatID"]);
                                    long lngHypVCatID = 0;
                                    // HyperVCatID is read inside its own try, so if the column is
                                    // absent or unreadable the value stays 0 and the row is still
                                    // kept.
                                    try { lngHypVCatID = dtFiles.Rows[i]["HyperVCatID"] == DBNull.Value ? 0 : Convert.ToInt64(dtFiles.Rows[i]["HyperVCatID"]); } catch { }
                                    #endregion
                                    string strAttribs = "";
                                    string strEncrAttribs = "";

                                    string sFileType = "";

                                    // Patch 1 is tagged "(B)" and 2 is tagged "(P)". Any other
                                    // value leaves the tag empty, and the tag is used only in the
                                    // log line for an added entry.
                                    try { if (BUPatch == 2) sFileType = "(P)"; else if (BUPatch == 1) sFileType = "(B)"; }
                                    catch { }
                                    try
                                    {
                                        int iSTemp = 0;

                                        // A row already marked DownloadError passes that status on
                                        // as the last-but-two constructor argument; every other
                                        // row passes 0 there.
                                        if (RStatus == (int)Mode.DownloadError)
                                        {
                                            Manager.WriteLog("[" + CatID + "] => RStatus = 12");
                                            iSTemp = (int)Mode.DownloadError;
                                        }

                                        #region Change Name for Duplicate Files
                                        // Name clashes are resolved only when all versions are
                                        // restored. With Most_Recent_Version on, entries keep
                                        // their stored names.
                                        if (!Filters.Most_Recent_Version)
                                        {
                                            try
                                            {
                                                string sTempName = OrigName;
                                                // The check ignores entries with the same CatID, so
                                                // a repeated row does not cause a rename; that row
                                                // is dropped further down instead. With no clash,
                                                // sTempName stays equal to OrigName.
                                                if (cRestoreList.Exists(x => (x.OrigName == sTempName) && (x.CatID != CatID)))
                                                {
                                                    string sDir = Delimon.Win32.IO.Path.GetDirectoryName(OrigName);
                                                    string sFile = Delimon.Win32.IO.Path.Combine(sDir, Delimon.Win32.IO.Path.GetFileNameWithoutExtension(OrigName));
                                                    string sExt = Delimon.Win32.IO.Path.GetExtension(OrigName);
                                                    // ModDate is always DateTime.Now here, so the suffix
                                                    // is the load time, not the file's date; for example
                                                    // "C:\a\b.txt" loaded at 14:05:09 on 2 March becomes
                                                    // "C:\a\b(yyyyMMdd-140509).txt" with that day's
                                                    // date. Two duplicates renamed within the same
                                                    // second get a further counter in the suffix.
                                                    string sDate = ModDate.ToString("yyyyMMdd-HHmmss");
                                                    sTempName = String.Format("{0}({1}){2}", sFile, sDate, sExt);
                                                    int iDup = 1;
                                                    // Each further clash tries a numbered suffix, so the
                                                    // name goes from "(date-time)" to "(date-time-1)",
                                                    // then "(date-time-2)", until no listed entry uses
                                                    // it.
                                                    while (cRestoreList.Exists(x => x.OrigName == sTempName))
                                                        sTempName = String.Format("{0}({1}-{2}){3}", sFile, sDate, iDup++, sExt);
                                                }
                                                // An entry with a non-blank Plugin, or with BUPatch
                                                // above 0, keeps its original name even if it
                                                // clashes. Only plain files take the renamed path.
                                                if (!string.IsNullOrEmpty(Plugin.Trim()) || BUPatch > 0)
                                                {
                                                }
                                                else
                                                    OrigName = sTempName;
                                            }
                                            catch { }
                                        }
                                        #endregion

                                        // The flag is true for any non-empty DependentFolder other
                                        // than "Full". Both an empty value and "Full" leave it
                                        // false.
                                        bool bIsSentItemsBox = false;
                                        if (!string.IsNullOrEmpty(DepFolder))
                                        {
                                            if (DepFolder != "Full") bIsSentItemsBox = true;
                                        }
                                        try
                                        {
                                            // strAttribs encodes the plain attributes and
                                            // strEncrAttribs encodes their hex form from
                                            // StringToHex. If the second step throws, strAttribs
                                            // keeps its value and strEncrAttribs stays empty.
                                            strAttribs = EncryptAndCheck(Attrb);
                                            cs = new cCryptoSys();
                                            string encAttrb = Attrb;
                                            strEncrAttribs = EncryptAndCheck(cs.StringToHex(ref encAttrb));
                                        }
                                        catch { }

                                        //This means duplit records are there in DB - we should check and remove
                                        if (!cRestoreList.Any(x => x.CatID == CatID))
                                        {
                                            // A row whose CatID is already listed is skipped here,
                                            // so lSNo and the list grow only for new CatIDs. The
                                            // count check after the loop then sees the difference.
                                            lSNo = lSNo + 1;
                                            Manager.WriteLog("=>(" + lSNo + ") " + sFileType + " : [" + CatID + "] - " + OrigName + " => (ps:" + PrepSize + "; os:" + OrigSize + ") => " + StoreName, 0);
                                            Manager.WriteLog("CatID: " + CatID +  "; lngHypVCatID: " + lngHypVCatID + "; BBCatID: " + lngBBCatID + "; Split: " + bSplit + "; SplitCount: " + SplitCount);
                                            cRestoreList.Add(new RestoreList(CatID, LongPathID, LPathID, ModDate, FileDate, SetNameID, Extn, SubFolder, BuLocation, bIsOutlook, bMailSent,
                                                                             RStatus, Attrb, Archive, EncMethod, File, Filename, StoreName, OrigName, Plugin.Trim(), States, BULevel, BUPatch,
                                                                             PatchName, DepFull, DepFolder, BasePatch, MD5, OrigSize, PrepSize, BitBckupModule, bSplit, SplitCount,
                                                                             strAmazonKey, strGoogleKey, strOneDriveKey, s3ID, dbxID, odID, gdID, lngBBCatID, lngHypVCatID, iSTemp, bIsSentItemsBox, strAttribs, strEncrAttribs));
                                        }
                                    }
                                    catch { }
                                    #region Form Display
                                    // With bLoadCustom set, both halves of the status text come
                                    // from the language file, falling back to the English defaults
                                    // shown.
                                    if (bLoadCustom)
                                        AddStatus(getcultureText(langfile, "GarleVik", "statusMSG5", "Loading files") + "(" + lSNo + "), " + getcultureText(langfile, "GarleVik", "statusMSG6", "please wait") + "...");
                                    else
                                        AddStatus("Loading files(" + lSNo + "), please wait...");
                                    #endregion
                                }
                                catch (Exception ex)
                                {
                                    // A failed row is logged with its index and left out, which
                                    // makes the list shorter than the table and sets off the
                                    // rebuild pass below.
                                    Manager.WriteLog("Excp(AppendList) - Row " + i + " - " + ex.Message.ToString(), 0);
                                }
                            }
                            #endregion
                        }
                    }

                    Manager.WriteLog("Batch Count - (" + dtFiles.Rows.Count + "; " + cRestoreList.Count + "); DBNo => " + CURRENT_DB_NUMBER);
                    // The outer loop only ends when every row of the table produced exactly one
                    // entry; if duplicate CatIDs or rows that failed to parse make the counts
                    // differ, the list is logged, cleared and rebuilt once after a three second wait.
                    // Because the same table is re-read each pass, a mismatch on the second pass
                    // ends the loop keeping the distinct entries built.
                    if (dtFiles.Rows.Count == cRestoreList.Count)
                    {
                        // Equal counts mean every row was added once, so the list is final and no
                        // wait happens.
                        break;
                    }
                    else
                    {
                        //Distinct
                        var lstTemp = cRestoreList.Distinct().OrderBy(x => x.CatID).ToList();
                        // The list is ordered by CatID. Whether Distinct drops any entry depends
                        // on how RestoreList defines equality.
                        Manager.WriteLog("UniqueList - " + lstTemp.Count);
                        cRestoreList = lstTemp;
                        Manager.WriteLog("cRestoreList - " + cRestoreList.Count);
                        string sTemp = "";
                        foreach (RestoreList item in cRestoreList)
                        {
                            if (string.IsNullOrEmpty(sTemp))
                                sTemp = item.CatID.ToString();
                            else
                                sTemp = sTemp + "; " + item.CatID;
                        }
                        Manager.WriteLog("IDs => " + sTemp);

                        // On the second mismatched pass this exits with the distinct, ordered list
                        // just logged, instead of clearing it again.
                        if (bReturn)
                            break;
                        cRestoreList.Clear();
                        // The wait pumps Windows messages, so the form keeps redrawing during the
                        // three second pause before the rebuild.
                        Do_While_Delay(3000);

                        Manager.WriteLog("cRestoreList(After Clear) - " + cRestoreList.Count);
                        bReturn = true;
                    }
                }

                try
                {
                    // As with renaming, this runs only when all versions are restored, not just
                    // the most recent one.
                    if (!Filters.Most_Recent_Version)
                        getModifiedDate();
                }
                catch
                { }

                try
                {
                    // In the retry routine, a current database named f_rbbackup (compared in lower
                    // case) sets the stall interval to 120. The database is found by matching SNo
                    // to CURRENT_DB_NUMBER. Further down, the retry branch sets 120 again whatever
                    // the database is.
                    if (Counters.RETRY_FAILED_ROUTINE)
                    {
                        Manager.WriteLog("RETRY_FAILED_ROUTINE => " + Counters.RETRY_FAILED_ROUTINE);
                        Manager.WriteLog("CURRENT_DB_NUMBER: " + CURRENT_DB_NUMBER);
                        RTemp cTemp = Manager.lstRTemp.FirstOrDefault(obj => obj.SNo == CURRENT_DB_NUMBER);
                        if (cTemp != null)
                        {
                            Manager.WriteLog("CURRENT_DB_NAME: " + cTemp.DBName.ToLower());
                            if (cTemp.DBName.ToLower() == "f_rbbackup")
                            {
                                Filters.StallCheckInterval = 120;
                            }
                        }
                    }
                }
                catch { }
                long Count = 0;
                // Entries with Patch 1 count as bases and Patch 2 as patches; other values are in
                // neither count. Each count is logged only when it is non-zero.
                Count = cRestoreList.Count(item => item.Patch == 1);
                Counters.BASE_COUNT = Count;
                if (Count > 0)
                    Manager.WriteLog("BASE COUNT  => " + Counters.BASE_COUNT, 3);
                Count = cRestoreList.Count(item => item.Patch == 2);
                Counters.PATCH_COUNT = Count;
                if (Count > 0)
                    Manager.WriteLog("PATCH COUNT => " + Counters.PATCH_COUNT, 3);
                Manager.WriteLog("BATCH COUNT(B) => " + Counters.Batch_Count);
                if (Counters.RETRY_FAILED_ROUTINE)
                {
                    // In the retry routine the batch count is replaced by the total files
                    // selected. Otherwise the list size is added to it, so 100 with 40 new entries
                    // gives 140.
                    Counters.Batch_Count = Counters.Files_Selected;
                    Manager.WriteLog("RETRY_FAILED_ROUTINE => " + Counters.RETRY_FAILED_ROUTINE);
                    Manager.WriteLog("Batch_Count => " + Counters.Batch_Count);
                    if (Filters.USE_MULTICORE)
                    {
                        try
                        {
                            // The three byte figures are expected to add up to Bytes_Selected. If
                            // they do not, Bytes_Restored_Overall is set to make them match: with
                            // 1000 selected, 200 restored here and 400 still listed, it becomes
                            // 1000 - (200 + 400) = 400, whatever it held before.
                            double dblRestored_Bytes = Counters.RES_Bytes_Restored + Counters.Bytes_Restored_Overall +
                                                       cRestoreList.Sum(item => item.OrigSize);
                            if (Counters.Bytes_Selected != dblRestored_Bytes)
                            {
                                Manager.WriteLog("Bytes_Selected         => " + Counters.Bytes_Selected);
                                Manager.WriteLog("dblRestored_Bytes      => " + dblRestored_Bytes);
                                Manager.WriteLog("Bytes_Restored_Overall => " + Counters.Bytes_Restored_Overall);
                                Counters.Bytes_Restored_Overall = Counters.Bytes_Selected -
                                                                  (Counters.RES_Bytes_Restored +
                                                                  cRestoreList.Sum(item => item.OrigSize));
                                Manager.WriteLog("RES_Bytes_Restored     => " + Counters.RES_Bytes_Restored);
                                Manager.WriteLog("Bytes_Restored_Overall => " + Counters.Bytes_Restored_Overall);
                            }
                        }
                        catch { }

                        #region CHECK Logic
                        try
                        {
                            if (Counters.RETRY_FAILED_ROUTINE)
                            {
                                RTemp cTemp = Manager.lstRTemp.FirstOrDefault(obj => obj.SNo == CURRENT_DB_NUMBER);
                                if (cTemp != null)
                                {
                                    if (cTemp.DBName.ToLower() == "f_rbbackup")
                                    {
                                        // For f_rbbackup in retry, the done count is set so that
                                        // done plus listed equals selected, and the per-run
                                        // counters go to zero. For example, 50 selected, 20 listed
                                        // and 25 done gives 45, not 50, so the done count becomes
                                        // 30.
                                        if (Counters.Restore_Done_Count_Overall + cRestoreList.Count !=
                                            Counters.Files_Selected)
                                        {
                                            Counters.Restore_Done_Count_Overall = Counters.Files_Selected -
                                                                                  cRestoreList.Count;
                                            Counters.Download_Done_Count = 0;
                                            Counters.Download_Error_Count = 0;
                                            Counters.Restore_Error_Count = 0;
                                            Counters.RES_Restore_Done_Count = 0;
                                            Manager.WriteLog("***Restore_Done_Count_Overall => " +
                                                              Counters.Restore_Done_Count_Overall);
                                        }
                                    }
                                }
                            }
                        }
                        catch
                        { }
                        #endregion

                        try
                        {
                            // Cleared here in the multicore retry path and again below for every
                            // path, so no decompressed state carries into the new batch.
                            lstDecompressed.Clear();
                        }
                        catch
                        { }
                    }
                }
                else
                {
                    Manager.WriteLog("BATCH COUNT(1) => " + Counters.Batch_Count);
                    Counters.Batch_Count = Counters.Batch_Count + cRestoreList.Count;
                    Manager.WriteLog("BATCH COUNT(2) => " + Counters.Batch_Count);
                }

                Manager.WriteLog("BATCH COUNT(A) => " + Counters.Batch_Count);
                try
                {
                    if (!Counters.RETRY_FAILED_ROUTINE)
                    {
                        RTemp cTemp = Manager.lstRTemp.FirstOrDefault(obj => obj.SNo == CURRENT_DB_NUMBER);
                        if (cTemp != null)
                        {
                            if (cTemp.DBName.ToLower() == "f_rbbackup")
                            {
                                #region F_RBBACKUP
                                // Outside the retry routine, only an f_rbbackup database sets the
                                // stall interval here and adds the catalogue's restored files and
                                // bytes to the running totals. The totals change only when the
                                // file figure is positive.
                                Filters.StallCheckInterval = 120;

                                get_FCatalog_Success_Info(cTemp);
                                if (lngFCFilesRestored > 0)
                                {
                                    lngTotalFilesRestored = lngTotalFilesRestored + lngFCFilesRestored;
                                    lngTotalBytesRestored = lngTotalBytesRestored + lngFCBytesRestored;
                                }
                                #endregion
                            }
                        }
                    }
                    else
                        Filters.StallCheckInterval = 120;
                }
                catch { }

                Manager.WriteLog("Restore_Done_Count_Overall  => " + Counters.Restore_Done_Count_Overall);
                Manager.WriteLog("Download_Done_Count_Overall  => " + Counters.Restore_Done_Count_Overall);
                dtFiles = null;
                // These per-batch lists and the error counters are cleared after the list is
                // built, so leftovers from an earlier batch are not counted against this one.
                lstDownloaded.Clear();
                lstDecrypted.Clear();
                lstDecompressed.Clear();
                lstBaseRestore.Clear();
                Counters.Download_Error_Count = 0;
                Counters.Restore_Error_Count = 0;

                try
                {
                    // thMain now points to the stall-check thread, so it no longer refers to the
                    // folder-count thread started at the top. This thread uses the default stack
                    // size.
                    thMain = new Thread(() => VerifyStallCheck());
                    thMain.Start();
                }
                catch { }
                log_Status();
                try
                {
                    // Stall checking is turned on only after the flag shows that fetching from the
                    // database is done, so the time spent building the list is not seen as a
                    // stall.
                    bFetchingItemsFromDB = false;
                    tmrStallCheck.Enabled = true;
                }
                catch { }
                #region USE_MULTICORE
                if (Filters.USE_MULTICORE)
                {
                    // Only entries whose Stage is WaitingForRestore are downloaded, at most five
                    // at a time, each with bBase false. Parallel.ForEach blocks until they all
                    // finish. The flag is reset first so that it stays false if the loop throws
                    // and the outer catch takes over.
                    var RestoreItems = cRestoreList.FindAll(item => item.Stage == (int)Mode.WaitingForRestore).ToList();
                    if (RestoreItems != null)
                    {
                        Manager.WriteLog("Items count - " + RestoreItems.Count);
                        Parallel_Down_Completed = false;
                        Parallel_Down_Completed = Parallel.ForEach(RestoreItems, new ParallelOptions { MaxDegreeOfParallelism = 5 }, item => Parallel_Download(item, false)).IsCompleted;
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
            }
            // Runs after success or a caught failure alike, clearing the "Loading files" status.
            AddStatus(" ");
        }

        /// <summary>
        /// Sleeps in 100 ms steps and calls DoEvents between them so the form keeps handling
        /// messages. The counter starts at 100, so 3000 makes 29 steps, about 2.9 s, and 500 makes
        /// 4 steps, about 0.4 s. Any value of 100 or less returns at once.
        /// </summary>
        private void Do_While_Delay(int iSec)
        {
            try
            {
                Manager.WriteLog("Do_While_Delay: " + iSec);
                int i = 100;
                while (i < iSec)
                {
                    System.Windows.Forms.Application.DoEvents();
                    i = i + 100;
                    Thread.Sleep(100);
                }
            }
            catch { }
        }

        /// <summary>
        /// Spins on DateTime.Now until sec seconds have passed, without sleeping or pumping
        /// messages, so the calling thread is fully busy. A value of zero or less returns at once.
        /// </summary>
        private void DelaySeconds(double sec)
        {
            try
            {
                DateTime tdStart = DateTime.Now;
                DateTime tdNow = DateTime.Now.AddSeconds(sec);
                while (tdStart < tdNow)
                {
                    tdStart = DateTime.Now;
                }
            }
            catch { }
        }

        /// <summary>
        /// Counts every file under Filters.Restore_Location, subfolders included, and only logs the
        /// number. A missing or unreadable folder makes Directory.GetFiles throw; the exception
        /// message is logged, and the END line is written in every case.
        /// </summary>
        private void get_FilesCount_Destination()
        {
            try
            {
                Manager.WriteLog("get_FilesCount_Destination - START");
                long iCount = System.IO.Directory.GetFiles(Filters.Restore_Location, "*.*",
                                                      System.IO.SearchOption.AllDirectories).Length;
                Manager.WriteLog("FilesCount(Dest) => " + iCount);

            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(get_FilesCount_Destination) - " + ex.Message.ToString(), 0);
            }
            finally
            {
                Manager.WriteLog("get_FilesCount_Destination - END");
            }
        }

        private void DownloadFile_NET_FTP_MT(RestoreList item, bool bBase)
        {
        }

        /// <summary>
        /// Configures the shared objTransfer from preferences and registry settings, tries the
        /// HSFTP connection, and returns the server status text. An exception is logged and gives
        /// an empty string.
        /// </summary>
        private string ConnectServer()
        {
            string sTemp = "";
            try
            {
                Manager.WriteLog("Connecting to Server...");
                if (bLoadCustom)
                    AddStatus(getcultureText(langfile, "GarleVik", "statusMSG7", "Connecting to server") + "...");
                else
                    AddStatus("Connecting to server...");

                #region NetLibrary
                objTransfer.IsRestore = true;
                objTransfer.strNpLog = "True";
                // This true value is replaced further down by the registry Trace setting, which
                // defaults to "False", so tracing is on only when that value is "true" in any
                // letter case.
                objTransfer.ST_EnableTrace = true;
                objTransfer.BackupLogPath = Manager.LogFile;
                objTransfer.ST_LOGFolder = Application.StartupPath;
                objTransfer.Version = "14.00.000";
                objTransfer.serverURL = Preferences.ServerURL;
                objTransfer.ServerPort = Preferences.FTPPort;
                objTransfer.Username = Preferences.FTPLogin;
                objTransfer.Password = Preferences.FTPPassword;
                objTransfer.AccountGroup = Preferences.Authentication;
                objTransfer.bOverrideHS = true;
                objTransfer.bUsePassive = false;
                // Passive mode is on only when UsePassive reads "true" in any letter case; any
                // other value leaves it off.
                string sTemp1 = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "UsePassive", "False");
                if (!string.IsNullOrEmpty(sTemp1))
                {
                    if (sTemp1.ToLower() == "true")
                        objTransfer.bUsePassive = true;
                    else
                        objTransfer.bUsePassive = false;
                }
                sTemp1 = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "Trace", "False");
                bool bEnableTrace = false;
                if (!string.IsNullOrEmpty(sTemp1))
                {
                    if (sTemp1.ToLower() == "true")
                        bEnableTrace = true;
                    else
                        bEnableTrace = false;
                }
                objTransfer.ST_EnableTrace = bEnableTrace;
                objTransfer.ST_LogSize = RKey.LOG_SIZE;
                // The throttle is 8 × 1,048,576 = 8,388,608.
                objTransfer.Throttle = (8 * 1048576);
                #endregion

                // A failed connect is not logged here; the status read after the wait is returned
                // either way.
                if (objTransfer.ConnectHSFTP())
                {
                    Manager.WriteLog("ConnectServer - True");
                }

                // The message-pumping wait, about 0.4 s with this argument, comes before
                // ST_ServerStatus is read and returned.
                Do_While_Delay(500);
                Manager.WriteLog("ST_ServerStatus - " + objTransfer.ST_ServerStatus);
                sTemp = objTransfer.ST_ServerStatus;
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(ConnectServer) - " + ex.Message.ToString(), 0);
            }
            return sTemp;
        }
    }
}
