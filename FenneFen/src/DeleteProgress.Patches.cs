/*
 * Handles deletion of patch (version) entries and their split chunks, against either an Access or
 * a SQL Server catalog through get_Data and set_Data. Check_Eligible_For_Delete returns a quoted
 * list of datestamps, and get_PatchFiles_Info passes item.RS_EligibleDates, a list of that form,
 * to getPatchInfo_Query to narrow the patch rows it loads into the shared cPatchList.
 * get_xSplit_Chunks fills the shared cChunksList from Split_Data. Delete_Patches then walks a base
 * item's patches, deleting each through Delete_All_Locations or through Delete_Chunks, and deletes
 * the base last. Stage values 0, 1 and 2 on list entries track progress, and the static Filters
 * flags are cleared at the end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using System.Security.Cryptography;


namespace FenneFen
{
    public partial class DeleteProgress : Form
    {
        /// <summary>
        /// Keeps the Patch table in step when an entry is removed. When item.Patch is 2, it counts
        /// the other catalog rows in the same folder and writes that count minus one as PatchCount
        /// on the first row whose Patch is 1. For any other Patch value, it deletes this entry's
        /// own Patch row instead. Example: the query returns 4 rows, and the row with ID 12 has
        /// Patch 1, so PatchCount becomes 3 for CatalogID 12.
        /// </summary>
        private void Update_PatchCount(DeleteList item)
        {
            // Despite its name, lngBaseID first holds the number of matching rows and then that
            // number minus one. It is not a catalog ID.
            int lngBaseID = 0;
            int iRowID = 0;
            int iPatch = 0;
            try
            {
                string sSQL = "";
                if (item.Patch == 2)
                {
                    Manager.WriteLog("Update Patch - " + item.FullPFolder, Filters.LogType.DEBUG_LOG);
                    string sFilter = "";
                    DataTable dtSelPatches;
                    if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                    {
                        // Patch Count has to be distinguished on origname and not filename for versions
                        sFilter = " AND FC.[OrigName] = '" + (item.OrigName ?? "").Replace("'", "''") + "'";
                        // A positive BBCatID replaces the OrigName filter instead of adding to it.
                        // Those rows are then matched by BBCatID and folder only.
                        if (item.BBCatID > 0)
                            sFilter = " AND FC.[BBCatID] = " + item.BBCatID;

                        // A row counts as a sibling if either its FullPFolder or its SubFolder
                        // equals the item's FullPFolder. The item's own row is left out by ID.
                        // Ordering by ID makes the base found below the lowest-ID row with Patch
                        // 1.
                        sSQL = "SELECT FC.[ID], FC.[Patch], FC.OrigName FROM [FullCatalog] FC WHERE " + "FC.[ID] <> " + item.CatID + " AND ((FC.[FullPFolder] = '" + (item.FullPFolder ?? "").Replace("'", "''") + "') OR " + "(FC.[SubFolder] = '" + (item.FullPFolder ?? "").Replace("'", "''") + "'))" + sFilter + " ORDER BY FC.[ID]";
                    }
                    else
                    {
                        // Patch Count has to be distinguished on origname and not filename for versions
                        string sOrigFolder = Delimon.Win32.IO.Path.GetDirectoryName(item.OrigName);
                        // Unlike the Access branch, OrigName is not null-guarded here. A null
                        // OrigName throws during the path split or the Replace and ends in the
                        // outer catch, and nothing is updated. The folder and file parts match
                        // long-path rows, and the whole name matches short Filename rows.
                        string sOrigFile = Delimon.Win32.IO.Path.GetFileName(item.OrigName);
                        sFilter = " AND ((L.SourceFolder = '" + sOrigFolder.Replace("'", "''") + "' AND L.SourceFile = '" + sOrigFile.Replace("'", "''") + "') " + " OR (FC.[Filename] = '" + item.OrigName.Replace("'", "''") + "'))";
                        if (item.BBCatID > 0)
                            sFilter = " AND FC.[BBCatID] = " + item.BBCatID;

                        // The CASE rebuilds OrigName from LongPaths256 only when the row has a
                        // long-path ID and the same set. Otherwise it falls back to Filename.
                        sSQL = "SELECT [ID], [Patch], " + " CASE WHEN FC.LPathID > 0 AND FC.SetNameID = L.SetNameID THEN  (L.SourceFolder + '' + L.SourceFile) ELSE FC.Filename END AS [OrigName] " + " FROM [RBBACKUP].DBO.[CATALOG] FC " + " LEFT OUTER JOIN [RBBACKUP].DBO.LongPaths256 L ON FC.LPathID = L.LPathID" + " WHERE FC.[ID] <> " + item.CatID + " AND ((FC.[FullPFolder] = '" + (item.FullPFolder ?? "").Replace("'", "''") + "') OR " + "(FC.[SubFolder] = '" + (item.FullPFolder ?? "").Replace("'", "''") + "'))" + sFilter + " ORDER BY FC.[ID]";
                    }
                    dtSelPatches = get_Data(sSQL);
                    if (dtSelPatches != null)
                    {
                        // When the query finds no rows, the count stays 0, the inner block is
                        // skipped, and nothing is written or logged beyond the debug line.
                        lngBaseID = dtSelPatches.Rows.Count;
                        if (dtSelPatches.Rows.Count > 0)
                        {
                            // Find Base ID & Patch count
                            for (int i = 0; i < dtSelPatches.Rows.Count; i++)
                            {
                                // A null Patch value is read as 0, so such a row can never be
                                // chosen as the base.
                                iPatch = Convert.ToInt32(dtSelPatches.Rows[i]["Patch"] == DBNull.Value ? 0 : Convert.ToInt32(dtSelPatches.Rows[i]["Patch"]));
                                if (iPatch == 1)
                                {
                                    // The loop stops at the first base row. Any later rows with
                                    // Patch 1 do not affect which CatalogID is updated.
                                    iRowID = Convert.ToInt32(dtSelPatches.Rows[i]["ID"] == DBNull.Value ? 0 : Convert.ToInt32(dtSelPatches.Rows[i]["ID"]));
                                    // Get Base ID
                                    break;
                                }
                            }

                            // decrease count
                            lngBaseID = lngBaseID - 1;
                            Manager.WriteLog("Update_PatchCount - " + lngBaseID + "; BaseID => " + iRowID, Filters.LogType.DEBUG_LOG);
                            // If no row has Patch 1, iRowID stays 0 and no update is issued,
                            // although the reduced count is still logged.
                            if (iRowID > 0)
                            {
                                // The update is limited to the item's SetNameID, so a base row
                                // with the same CatalogID in another set is left alone.
                                sSQL = "UPDATE [Patch] SET PatchCount = " + lngBaseID + " WHERE [CatalogID] = " + iRowID + " AND [SetNameID] = " + item.SetNameID;

                                // Success is judged by the affected-row count from set_Data. Zero
                                // rows updated is logged as a failure but is not raised.
                                int nRet = set_Data(sSQL);
                                if (nRet > 0)
                                    Manager.WriteLog("PatchCount updated for CatID => " + iRowID + ", PatchCount => " + lngBaseID, Filters.LogType.FILE_AND_DEBUG_LOG);
                                else
                                    Manager.WriteLog("Unable to udpate PatchCount for CatID => " + iRowID + ", PatchCount => " + lngBaseID, Filters.LogType.FILE_AND_DEBUG_LOG);
                            }
                        }
                    }
                }
                else
                {
                    // This branch also covers base entries (Patch 1) and non-patch entries. Their
                    // Patch row is keyed on their own CatID and set.
                    sSQL = "DELETE FROM [Patch] WHERE [CatalogID] = " + item.CatID + " AND [SetNameID] = " + item.SetNameID;
                    int nRet = set_Data(sSQL);
                    if (nRet > 0)
                        Manager.WriteLog("Deleted Patch, CatID => " + item.CatID, Filters.LogType.FILE_AND_DEBUG_LOG);
                    else
                        Manager.WriteLog("Unable to delete Patch, CatID => " + item.CatID, Filters.LogType.FILE_AND_DEBUG_LOG);
                }
            }
            catch (Exception ex)
            {
                // Every failure, including a query error, is only logged. The caller cannot tell
                // whether the count was changed.
                Manager.WriteLog("Excp(Update_PatchCount) - " + ex.Message.ToString(), Filters.LogType.FILE_AND_DEBUG_LOG);
            }
        }
        /// <summary>
        /// Process.GetProcessesByName takes the process name without its extension. Because the try
        /// wraps the whole loop, the first Kill that throws stops the remaining kills, and the
        /// error is discarded.
        /// </summary>
        public void FindKillProcess(string name)
        {
            // Generic method for closing various programs
            try
            {
                foreach (Process clsProcess in Process.GetProcessesByName(name))
                {
                    clsProcess.Kill();
                }
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Terminates the running program itself by looking up its own process ID. Once Kill
        /// succeeds, nothing after the call in the caller runs.
        /// </summary>
        public void FindAndKillProcess()
        {
            try
            {
                System.Int32 dwPID = System.Diagnostics.Process.GetCurrentProcess().Id;
                if (dwPID > 0)
                {
                    System.Diagnostics.Process proc = System.Diagnostics.Process.GetProcessById(dwPID);
                    proc.Kill();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Deletes every not-yet-started patch of a base item, then the base item itself, provided
        /// each of those patches has reached Stage 2 and the base is not marked to skip. When the
        /// list is empty, the Stage 2 check compares 0 with 0 and passes, so a base with no pending
        /// patches is deleted directly.
        /// </summary>
        private void Delete_Patches(DeleteList item)
        {
            int i = 0;
            // Method to delete all patches
            try
            {
                Manager.WriteLog("Delete_Patches() - (" + item.CatID + ") => " + item.OrigName + "; Split => " + item.Split, Filters.LogType.DEBUG_LOG);
                // Only patches whose BaseCatID is this item's CatID and whose Stage is still 0 are
                // taken. Entries already being processed or finished are excluded.
                List<DeleteList> lstPatches = cPatchList.Where(x => x.BaseCatID == item.CatID && x.Stage == 0).ToList();
                // If patch exist then get the patch catalog info
                if (lstPatches != null)
                {
                    Manager.WriteLog("lstPatches count - (" + item.CatID + ") => " + lstPatches.Count, Filters.LogType.DEBUG_LOG_MED);
                    // Start deleting each patch
                    foreach (DeleteList itemP in lstPatches)
                    {
                        i++;
                        // CatID is the Patch ID's Catalog ID
                        Manager.WriteLog("Deleting patch(" + i + " of " + lstPatches.Count + ") => (" + item.CatID + ")P(" + itemP.CatID + ") => " + item.OrigName, Filters.LogType.FILE_AND_DEBUG_LOG);
                        // The base item's Split flag, not the patch's own, decides whether each
                        // patch is deleted whole or chunk by chunk.
                        if (item.Split == false)
                        {
                            // Normal 
                            Delete_All_Locations(itemP, true);
                        }
                        else
                        {
                            // Passing true keeps get_xSplit_Chunks from marking PatchInfo on
                            // cDeleteList. Delete_Chunks then uses the chunks just added for this
                            // patch's CatID.
                            get_xSplit_Chunks(itemP.CatID, item.OrigName, true);    // get chunk info for each patch and get ready to delete that chunk
                            Delete_Chunks(itemP);   // start deleting each chunk for this patch for the set provided
                        }
                    }
                }
                else
                {
                    if (item.Patch == 1)
                        Manager.WriteLog("No Patch exist - (" + item.CatID + ") => " + item.OrigName, Filters.LogType.FILE_AND_DEBUG_LOG);
                }

                // Each listed patch must have been moved to Stage 2 by the delete calls above. One
                // patch left at Stage 0 or 1 keeps the base file from being deleted.
                if (lstPatches.Count(x => x.Stage == 2) == lstPatches.Count)
                {
                    Manager.WriteLog("All Patches Deleted - (" + item.CatID + ") => " + item.OrigName, Filters.LogType.FILE_AND_DEBUG_LOG);
                    // Now delete the main file/folder
                    if (item.RS_SKIP_BASEFILE_DELETE == false)
                        Delete_All_Locations(item, false);
                    else
                    {
                        Manager.WriteLog("RS_SKIP_BASEFILE_DELETE - (" + item.CatID + ") => " + item.OrigName, Filters.LogType.FILE_AND_DEBUG_LOG);
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Delete_Patches) - " + ex.Message.ToString(), Filters.LogType.FILE_AND_DEBUG_LOG);
            }
            // These flags are cleared outside the try, so they are reset after both success and
            // failure.
            Filters.DELETE_PATCH_IN_PROGRESS = false;
            Filters.DELETE_IN_PROGRESS = false;
        }
        /// <summary>
        /// Builds a comma-separated list of datestamps whose patch versions are complete, in the
        /// literal syntax of the active database. Patch-2 rows with the same BBCatID, a later
        /// DateStamp and a FullPFolder ending in SubFolder are grouped. A group qualifies when its
        /// row count equals its positive BBChunkCount. Example: one group has 3 rows and a chunk
        /// count of 3, so it is added as #date#. Another has 2 rows and a count of 3, so the item
        /// is flagged to skip base deletion.
        /// </summary>
        private string Check_Eligible_For_Delete(DeleteList item)
        {
            string sSQL = "";
            string sEligibleDates = "";
            try
            {
                Manager.WriteLog("CALLING Check_Eligible_For_Delete()", Filters.LogType.DEBUG_LOG);
                Manager.WriteLog("BBCatID => " + item.BBCatID);
                Manager.WriteLog("DateStamp => " + item.DateStamp.ToString());
                // A null SubFolder throws here, and the method returns an empty string through the
                // outer catch.
                Manager.WriteLog("SubFolder => " + item.SubFolder.ToString());
                // Select all versions/verivied versions dates
                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                {
                    // Access needs #-delimited date literals. The LIKE with a leading % matches
                    // any FullPFolder that ends with the item's SubFolder.
                    sSQL = "SELECT DATESTAMP, FULLPFOLDER, Count(*) AS PatchCount, BBChunkCount " +
                        " FROM FULLCATALOG WHERE BBCATID = " + item.BBCatID + " AND PATCH = 2 " +
                        " AND [DateStamp] > #" + item.DateStamp.ToString() + "# AND FULLPFOLDER LIKE '%" + (item.SubFolder ?? "").Replace("'", "''") + "' " +
                        " GROUP BY DATESTAMP, FULLPFOLDER, BBChunkCount";
                }
                else
                {
                    // This query groups by FULLPFOLDER without selecting it. The same DATESTAMP
                    // can therefore appear in several rows and be added to the list more than
                    // once, which an IN list tolerates.
                    sSQL = "SELECT DATESTAMP, Count(*) AS PatchCount, BBChunkCount " +
                        " FROM [CATALOG] WHERE BBCATID = " + item.BBCatID + " AND PATCH = 2 " +
                        " AND [DateStamp] > '" + item.DateStamp.ToString() + "' AND FULLPFOLDER LIKE '%" + (item.SubFolder ?? "").Replace("'", "''") + "' " +
                        " GROUP BY DATESTAMP, FULLPFOLDER, BBChunkCount";
                }

                DataTable DelPatch_dt = get_Data(sSQL);
                // The count is read before the null check. A null result throws and ends in the
                // outer catch with an empty list.
                Manager.WriteLog("BBVersions Count => " + DelPatch_dt.Rows.Count);
                if (DelPatch_dt != null)
                {
                    if (DelPatch_dt.Rows.Count > 0)
                    {
                        // There are versions of this file
                        string strHash = "#";
                        // The delimiter matches the date literal syntax used in the query above,
                        // because the returned list is later placed into an SQL IN clause
                        // unchanged.
                        if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                            strHash = "'";

                        for (int i = 0; i < DelPatch_dt.Rows.Count; i++)
                        {
                            try
                            {
                                // Check PatchCount and ChunkCount are same
                                string sDateStamp = Convert.ToString(DelPatch_dt.Rows[i]["DATESTAMP"] == DBNull.Value ? "" : Convert.ToString(DelPatch_dt.Rows[i]["DATESTAMP"]));
                                int nPC = Convert.ToInt32(DelPatch_dt.Rows[i]["PatchCount"] == DBNull.Value ? 0 : Convert.ToInt32(DelPatch_dt.Rows[i]["PatchCount"]));
                                int nCC = Convert.ToInt32(DelPatch_dt.Rows[i]["BBChunkCount"] == DBNull.Value ? 0 : Convert.ToInt32(DelPatch_dt.Rows[i]["BBChunkCount"]));
                                // A chunk count of 0 or null never qualifies, even when the patch
                                // count is also 0.
                                if (nCC > 0 && nPC == nCC)
                                {
                                    Manager.WriteLog("Eligible DateStamp for Delete => " + sDateStamp + " => (" + nCC + "=" + nPC + ")", Filters.LogType.DEBUG_LOG_MED);
                                    if (string.IsNullOrEmpty(sEligibleDates))
                                        sEligibleDates = strHash + sDateStamp + strHash;
                                    else
                                        sEligibleDates = sEligibleDates + "," + strHash + sDateStamp + strHash;
                                }
                                else
                                {
                                    // there are some files that are NOT 100% backed up
                                    item.RS_SKIP_BASEFILE_DELETE = true;
                                    // A mismatch does not stop the loop. Other qualifying dates
                                    // are still returned, while both the item and the global
                                    // exclusion flag record that part of the data is incomplete.
                                    Filters.DELETE_EXCLUSIONS = true;
                                    Manager.WriteLog("Not eligible for delete, chunks count mismatch => " + sDateStamp + " => (" + nCC + "=" + nPC + ")", Filters.LogType.FILE_AND_DEBUG_LOG);
                                }
                            }
                            catch (Exception ex)
                            {
                                // The per-row catch lets one unreadable row be skipped without
                                // losing the dates already collected.
                                Manager.WriteLog("Excp(Check_Eligible_For_Delete) - " + ex.Message.ToString(), Filters.LogType.FILE_AND_DEBUG_LOG);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Check_Eligible_For_Delete) - " + ex.Message.ToString(), Filters.LogType.FILE_AND_DEBUG_LOG);
            }
            // An empty string means no date qualified or an error occurred, and getPatchInfo_Query
            // then applies no date filter.
            return sEligibleDates;
        }
        /// <summary>
        /// Loads every patch row of a base item into cPatchList, one DeleteList per row, and then
        /// marks the item's PatchInfo as 2. Each new entry carries the row's own catalog fields and
        /// copies set, path, plugin and module values from the base item, with item.CatID passed
        /// in. Delete_Patches later selects entries by a BaseCatID equal to the base's CatID.
        /// </summary>
        private void get_PatchFiles_Info(DeleteList item)
        {
            try
            {
                Manager.WriteLog("CALLING get_PatchFiles_Info() => (" + item.CatID + ") => " + item.OrigName, Filters.LogType.DEBUG_LOG);
                Manager.WriteLog(item.CatID + "-" + item.Extension);
                // The third argument is item.Extension, which getPatchInfo_Query receives as
                // sFullPFolder. The query therefore matches FullPFolder values starting with '/'
                // followed by this value.
                string sSQL = getPatchInfo_Query(item.OrigName, item.SetNameID, item.Extension, item.RS_EligibleDates);
                DataTable dtSelPatches = get_Data(sSQL);
                // A null result throws on this line, so the outer catch runs and PatchInfo is not
                // set to 2.
                Manager.WriteLog("PatchCount => " + dtSelPatches.Rows.Count);
                if (dtSelPatches != null)
                {
                    long lngPatchCatID = 0;
                    long lngLongPathID = 0;
                    bool bPSplit = false;
                    int iPSplit = 0;
                    string sPExt = "";
                    string sPSubFolder = "";
                    string sPOrigName = "";
                    string strP = "";
                    string strF = "";
                    int iP_LocID = 0;
                    string sP_Attribs = "";
                    string strPBUModle = "";
                    string strPDefWhere = "";
                    string strPPatchName = "";
                    string backup_loc_flags = "";
                    double nPOrigsize = 0.0;
                    double nPPrepsize = 0.0;
                    string sSplitStoreName = "";
                    DateTime dtP = DateTime.Now;
                    int nS3ID = 0;
                    int nDBXID = 0;
                    long nLngHyperVID = 0;
                    string sCloudBackupLocation = "";
                    string sCRP = "";
                    string sODP = "";

                    if (dtSelPatches.Rows.Count > 0)
                    {
                        try
                        {
                            for (int i = 0; i < dtSelPatches.Rows.Count; i++)
                            {
                                // Several columns land in locals with other names: EncryptMethod
                                // goes into iP_LocID, BBChunkCount into lngLongPathID, and
                                // PatchName into sPOrigName. Convert.ToInt32 throws for values
                                // beyond the int range, and the loop's catch then drops the
                                // remaining rows.
                                lngPatchCatID = Convert.ToInt32(dtSelPatches.Rows[i]["ID"] == DBNull.Value ? 0 : Convert.ToInt32(dtSelPatches.Rows[i]["ID"]));
                                // A null DateStamp is replaced by the current time, not left
                                // empty.
                                dtP = Convert.ToDateTime(dtSelPatches.Rows[i]["DateStamp"] == DBNull.Value ? DateTime.Now : Convert.ToDateTime(dtSelPatches.Rows[i]["DateStamp"]));
                                // A null Split column counts as not split.
                                bPSplit = Convert.ToBoolean(dtSelPatches.Rows[i]["Split"] != DBNull.Value && Convert.ToBoolean(dtSelPatches.Rows[i]["Split"]) == true);
                                iPSplit = Convert.ToInt32(dtSelPatches.Rows[i]["SplitCount"] == DBNull.Value ? 0 : Convert.ToInt32(dtSelPatches.Rows[i]["SplitCount"]));
                                sPExt = Convert.ToString(dtSelPatches.Rows[i]["Extension"] == DBNull.Value ? "" : Convert.ToString(dtSelPatches.Rows[i]["Extension"]));
                                sPSubFolder = Convert.ToString(dtSelPatches.Rows[i]["SubFolder"] == DBNull.Value ? "" : Convert.ToString(dtSelPatches.Rows[i]["SubFolder"]));
                                strF = Convert.ToString(dtSelPatches.Rows[i]["File"] == DBNull.Value ? "" : Convert.ToString(dtSelPatches.Rows[i]["File"]));
                                strP = Convert.ToString(dtSelPatches.Rows[i]["Filename"] == DBNull.Value ? "" : Convert.ToString(dtSelPatches.Rows[i]["Filename"]));
                                sSplitStoreName = Convert.ToString(dtSelPatches.Rows[i]["StoreName"] == DBNull.Value ? "" : Convert.ToString(dtSelPatches.Rows[i]["StoreName"]));
                                iP_LocID = Convert.ToInt32(dtSelPatches.Rows[i]["EncryptMethod"] == DBNull.Value ? 0 : Convert.ToInt32(dtSelPatches.Rows[i]["EncryptMethod"]));
                                lngLongPathID = Convert.ToInt32(dtSelPatches.Rows[i]["BBChunkCount"] == DBNull.Value ? 0 : Convert.ToInt32(dtSelPatches.Rows[i]["BBChunkCount"]));
                                // Attributes are stored encrypted and go through DecryptString
                                // before being kept on the entry.
                                sP_Attribs = DecryptString(Convert.ToString(dtSelPatches.Rows[i]["Attributes"] == DBNull.Value ? "" : Convert.ToString(dtSelPatches.Rows[i]["Attributes"])));
                                sPOrigName = Convert.ToString(dtSelPatches.Rows[i]["PatchName"] == DBNull.Value ? "" : Convert.ToString(dtSelPatches.Rows[i]["PatchName"]));
                                // A null BackupLocation defaults to "1111", so the local, RRI and
                                // FTP flags below all become true.
                                backup_loc_flags = Convert.ToString(dtSelPatches.Rows[i]["BackupLocation"] == DBNull.Value ? "1111" : Convert.ToString(dtSelPatches.Rows[i]["BackupLocation"]));
                                nPOrigsize = Convert.ToDouble(dtSelPatches.Rows[i]["OrigSize"] == DBNull.Value ? 0 : Convert.ToDouble(dtSelPatches.Rows[i]["OrigSize"]));
                                nPPrepsize = Convert.ToDouble(dtSelPatches.Rows[i]["PrepSize"] == DBNull.Value ? 0 : Convert.ToDouble(dtSelPatches.Rows[i]["PrepSize"]));
                                // This is written on every row, and rows arrive in descending ID
                                // order. The base item ends up with the SplitCount of the last
                                // row, the one with the lowest ID.
                                item.bsSplitCount = Convert.ToInt32(dtSelPatches.Rows[i]["SplitCount"] == DBNull.Value ? 0 : Convert.ToInt32(dtSelPatches.Rows[i]["SplitCount"]));
                                sCloudBackupLocation = Convert.ToString(dtSelPatches.Rows[i]["CloudBackupLocation"] == DBNull.Value ? "" : Convert.ToString(dtSelPatches.Rows[i]["CloudBackupLocation"]));
                                sCRP = Convert.ToString(dtSelPatches.Rows[i]["GoogleDriveFileID"] == DBNull.Value ? "" : Convert.ToString(dtSelPatches.Rows[i]["GoogleDriveFileID"]));
                                sODP = Convert.ToString(dtSelPatches.Rows[i]["OneDriveFileID"] == DBNull.Value ? "" : Convert.ToString(dtSelPatches.Rows[i]["OneDriveFileID"]));
                                nS3ID = Convert.ToInt32(dtSelPatches.Rows[i]["S3ID"] == DBNull.Value ? 0 : Convert.ToInt32(dtSelPatches.Rows[i]["S3ID"]));
                                nDBXID = Convert.ToInt32(dtSelPatches.Rows[i]["DBXID"] == DBNull.Value ? 0 : Convert.ToInt32(dtSelPatches.Rows[i]["DBXID"]));
                                nLngHyperVID = Convert.ToInt32(dtSelPatches.Rows[i]["HyperVCatID"] == DBNull.Value ? 0 : Convert.ToInt32(dtSelPatches.Rows[i]["HyperVCatID"]));

                                //Transfers
                                bool b_dstLocal = false, b_dstRRI = false, b_dstRRI2 = false, b_dstFTP = false, b_dstS3 = false,
                                         b_dstGD = false, b_dstOD_Biz = false, b_dstDBX = false;
                                // The local, RRI and FTP flags are read only when
                                // BackupLocation is not empty.
                                if (!string.IsNullOrEmpty(backup_loc_flags))
                                {
                                    try
                                    {
                                        // Each Substring throws if the string is too short, and
                                        // the empty catch keeps the flags already set. Example:
                                        // "1" sets the local flag, then position 1 throws, so RRI
                                        // and FTP stay false.
                                        if (backup_loc_flags.Substring(0, 1) == "1") b_dstLocal = true;
                                        if (backup_loc_flags.Substring(1, 1) == "1") b_dstRRI = true;
                                        if (backup_loc_flags.Substring(2, 1) == "1") b_dstFTP = true;
                                    }
                                    catch { }
                                }

                                // Positions are read in the order 0, 3, 4, 1 for S3, OD_Biz, GD
                                // and DBX, and position 2 is not read. Example: "1101" sets S3 and
                                // OD_Biz, then position 4 throws, so DBX stays false although
                                // position 1 is '1'.
                                if (!string.IsNullOrEmpty(sCloudBackupLocation))
                                {
                                    try
                                    {
                                        if (sCloudBackupLocation.Substring(0, 1) == "1") b_dstS3 = true;
                                        if (sCloudBackupLocation.Substring(3, 1) == "1") b_dstOD_Biz = true;
                                        if (sCloudBackupLocation.Substring(4, 1) == "1") b_dstGD = true;
                                        if (sCloudBackupLocation.Substring(1, 1) == "1") b_dstDBX = true;
                                    }
                                    catch { }
                                }

                                // Each patch is added as a new entry at Stage 0 with patch value
                                // 2. It is picked up later by Delete_Patches.
                                cPatchList.Add(new DeleteList(lngPatchCatID, item.LongPathID, item.LPathID, dtP,
                                    item.ModifiedDate, item.SetNameID, sPExt, sPSubFolder,
                                     backup_loc_flags, false, true, 0, sP_Attribs, item.StoreMethod, iP_LocID, strF,
                                     strP, sSplitStoreName, item.OrigName, item.Plugin,
                                     item.TrfResult, item.PrepResult,
                                     2, sPOrigName, item.FullPFolder, item.DependentFolder,
                                     item.BasePatchName, item.SetName, nPOrigsize, nPPrepsize,
                                     item.BitBackupModule, bPSplit, iPSplit,
                                     sCloudBackupLocation, sCRP, sODP, nS3ID, nDBXID, 0, 0, item.BBCatID,
                                     b_dstLocal, b_dstRRI, b_dstFTP, b_dstRRI2, b_dstS3, b_dstGD, b_dstDBX, b_dstOD_Biz, item.CatID, 0, nLngHyperVID, 0, lngLongPathID));

                                Manager.WriteLog("(" + item.CatID + ")(P)(" + lngPatchCatID + ") => " + item.OrigName + "; (P) => " + sPOrigName, Filters.LogType.DEBUG_LOG);
                                // Application.DoEvents lets the form process pending messages
                                // between rows, so the window stays responsive while many patches
                                // load.
                                Application.DoEvents();
                            }
                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp(get_PatchFiles_Info) - " + ex.Message.ToString(), Filters.LogType.FILE_AND_DEBUG_LOG);
                        }
                    }
                    else
                    {
                        Manager.WriteLog("=> No patches found => (ID:" + item.CatID + ") => " + item.OrigName, Filters.LogType.FILE_AND_DEBUG_LOG);
                    }
                }
                else
                {
                    Manager.WriteLog("=> No patches found => (ID:" + item.CatID + ") => " + item.OrigName, Filters.LogType.FILE_AND_DEBUG_LOG);
                }

                // PatchInfo is marked done even when no patch rows were found, which keeps callers
                // from asking for patch info again. It is not marked when an exception reaches the
                // outer catch.
                Manager.WriteLog("cPatchList  Count => " + cPatchList.Count, Filters.LogType.DEBUG_LOG);
                Manager.WriteLog("cDeleteList Count => " + cDeleteList.Count, Filters.LogType.DEBUG_LOG);
                // Mark patch info as DONE
                item.PatchInfo = 2;
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(get_PatchFiles_Info) - " + ex.Message.ToString(), Filters.LogType.FILE_AND_DEBUG_LOG);
            }
        }
        /// <summary>
        /// Returns a SELECT for the patch-2 rows of one set whose original name matches sOrigName
        /// and whose FullPFolder starts with '/' plus the third argument. The newest row comes
        /// first. A non-empty sEligibleDates adds a DATESTAMP IN filter. An empty string is
        /// returned when the database type is neither Access nor SQL or when building the query
        /// throws.
        /// </summary>
        private string getPatchInfo_Query(string sOrigName, int iSetID, string sFullPFolder, string sEligibleDates = "")
        {
            string strSQL = "";
            try
            {
                string strFilter2 = "";
                if (!string.IsNullOrEmpty(sOrigName))
                    Manager.WriteLog("gPIQ:N: " + sOrigName, Filters.LogType.FILE_AND_DEBUG_LOG);
                // An int's ToString is never empty, so the set ID is always logged.
                if (!string.IsNullOrEmpty(iSetID.ToString()))
                    Manager.WriteLog("gPIQ:S: " + iSetID.ToString(), Filters.LogType.FILE_AND_DEBUG_LOG);
                if (!string.IsNullOrEmpty(sFullPFolder))
                    Manager.WriteLog("gPIQ:F: " + sFullPFolder, Filters.LogType.FILE_AND_DEBUG_LOG);
                if (!string.IsNullOrEmpty(sEligibleDates))
                    Manager.WriteLog("gPIQ:D: " + sEligibleDates, Filters.LogType.FILE_AND_DEBUG_LOG);
                // sEligibleDates is inserted as given. It must already hold delimited literals, as
                // Check_Eligible_For_Delete produces.
                if (!string.IsNullOrEmpty(sEligibleDates))
                    strFilter2 = " AND (FC.[DATESTAMP] IN (" + sEligibleDates + "))";
                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                {
                    // The Patch table is joined on set and CatalogID only. Catalog rows without a
                    // Patch row still appear, with a null BasePatchName.
                    strSQL = "SELECT FC.[ID], FC.[Extension], FC.[StoreName], FC.[Attributes], FC.OrigSize, FC.PrepSize, FC.EncryptMethod, " + "FC.[BackupLocation],  FC.OrigName, FC.[File], FC.[Filename], FC.[DateStamp],  FC.[SubFolder], " + "FC.BitBackupModule, P.BasePatchName, FC.[Split], FC.[SplitCount], FC.BBChunkCount,  FC.CloudBackupLocation, " + "FC.S3ID, FC.DBXID, FC.ODID, FC.GDID, FC.OneDriveFileID, FC.GoogleDriveFileID, FC.PatchName " + "FROM FULLCATALOG FC " + "LEFT JOIN [Patch] P ON FC.SetNameID = P.SetNameID AND P.CatalogID = FC.[ID] " + "WHERE FC.[Patch] = 2 AND FC.SetNameID = " + iSetID + " AND FC.OrigName LIKE '" + (sOrigName ?? "").Replace("'", "''") + "'" + " AND [FullPFolder] LIKE '/" + (sFullPFolder ?? "").Replace("'", "''") + "%'" + strFilter2 + " ORDER BY FC.[ID] DESC";
                }
                else if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                {
                    // The name comparison uses folder, backslash, file for long-path rows, in an
                    // N'' Unicode literal. sOrigName is not null-guarded here, so a null name
                    // sends control to the catch and returns an empty string.
                    strSQL = "SELECT [ID], FC.[Extension], [SubFolder], " + "BitBackupModule, P.BasePatchName, FC.[File], FC.[DateStamp], FC.BBChunkCount,  " + " CASE WHEN FC.LPathID > 0 AND FC.SetNameID = L.SetNameID THEN  (L.SourceFolder + '' + L.SourceFile) ELSE FC.Filename END AS [OrigName], " + " FC.[Filename], [StoreName], [Attributes], OrigSize, PrepSize, EncryptMethod, BackupLocation, BitBackupModule, [Split], " + " FC.[SplitCount], FC.CloudBackupLocation, " + " FC.S3ID, FC.DBXID, FC.ODID, FC.GDID, FC.OneDriveFileID, FC.GoogleDriveFileID, FC.PatchName " + " FROM [RBBACKUP].DBO.[CATALOG] FC " + " LEFT OUTER JOIN [RBBACKUP].DBO.LongPaths256 L ON FC.LPathID = L.LPathID" + " LEFT OUTER JOIN [RBBACKUP].DBO.[Patch] P ON FC.SetNameID = P.SetNameID AND FC.[Filename] = P.[Filename] AND P.CatalogID = FC.[ID]" + " WHERE FC.[Patch] = 2 AND FC.SetNameID = " + iSetID + " AND CASE WHEN FC.LPathID > 0 AND FC.SetNameID = L.SetNameID THEN  (L.SourceFolder + '\\' + L.SourceFile) ELSE FC.Filename END LIKE N'" + sOrigName.Replace("'", "''") + "'" + " AND [FullPFolder] LIKE '/" + (sFullPFolder ?? "").Replace("'", "''") + "%'" + strFilter2 + " ORDER BY [ID] DESC";
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(getPatchInfo_Query) - " + ex.Message.ToString() + " => " + strSQL, Filters.LogType.FILE_AND_DEBUG_LOG);
            }
            return strSQL;
        }
        /// <summary>
        /// Reads the Split_Data rows for one catalog ID into cChunksList and skips any SplitID
        /// already in the list. Calling it twice for the same ID therefore adds no duplicates.
        /// Unless bPatch is true, it also marks the matching cDeleteList entry's PatchInfo as done.
        /// </summary>
        private void get_xSplit_Chunks(long lngCatID, string sOrigName, bool bPatch = false)
        {
            try
            {
                Manager.WriteLog("CALLING get_xSplit_Chunks() => (" + lngCatID + ") => " + sOrigName, Filters.LogType.DEBUG_LOG);
                string sSQL = "Select * from [Split_Data] Where [CatID]=" + lngCatID;
                DataTable dtSplit = get_Data(sSQL);
                // A null result throws here, and the outer catch skips both the chunk loading and
                // the PatchInfo mark.
                Manager.WriteLog("PatchCount => " + dtSplit.Rows.Count);
                if (dtSplit != null)
                {
                    long SplitID = 0, lngSCatID = 0, lngSSize = 0;
                    int iRStatus = 0;
                    string sStorename = "", sSplitname = "", sGDID = "", sODID = "";

                    if (dtSplit.Rows.Count > 0)
                    {
                        Manager.WriteLog("SplitCount - " + dtSplit.Rows.Count);
                        for (int i = 0; i < dtSplit.Rows.Count; i++)
                        {
                            SplitID = Convert.ToInt32(dtSplit.Rows[i]["splitID"] == DBNull.Value ? 0 : Convert.ToInt32(dtSplit.Rows[i]["splitID"]));
                            lngSCatID = Convert.ToInt32(dtSplit.Rows[i]["CatID"] == DBNull.Value ? 0 : Convert.ToInt32(dtSplit.Rows[i]["CatID"]));
                            lngSSize = Convert.ToInt32(dtSplit.Rows[i]["Splitsize"] == DBNull.Value ? 0 : Convert.ToInt32(dtSplit.Rows[i]["Splitsize"]));
                            sStorename = Convert.ToString(dtSplit.Rows[i]["Storename"] == DBNull.Value ? "" : Convert.ToString(dtSplit.Rows[i]["Storename"]));
                            sSplitname = Convert.ToString(dtSplit.Rows[i]["Splitname"] == DBNull.Value ? "" : Convert.ToString(dtSplit.Rows[i]["Splitname"]));
                            // These columns are read separately so that a failure does not drop
                            // the chunk. Because the variables live outside the loop, a failed
                            // read leaves the previous row's values, or the initial defaults on
                            // the first row.
                            try
                            {
                                iRStatus = Convert.ToInt16(dtSplit.Rows[i]["RStatus"] == DBNull.Value ? 0 : Convert.ToInt16(dtSplit.Rows[i]["RStatus"]));
                                sGDID = Convert.ToString(dtSplit.Rows[i]["GoogleDriveFileID"] == DBNull.Value ? "" : Convert.ToString(dtSplit.Rows[i]["GoogleDriveFileID"]));
                                sODID = Convert.ToString(dtSplit.Rows[i]["OneDriveFileID"] == DBNull.Value ? "" : Convert.ToString(dtSplit.Rows[i]["OneDriveFileID"]));
                            }
                            catch { }

                            // Add To list if this chunk not already added to this list
                            if (cChunksList.Count(chunk => chunk.SplitID == SplitID) == 0)
                                cChunksList.Add(new Split_List(SplitID, sStorename,
                                    sSplitname, lngSSize, lngSCatID, iRStatus, sGDID, sODID, 0));
                        }
                    }
                    else
                    {
                        Manager.WriteLog("=> No chunks found => (ID:" + lngCatID + ") => " + sOrigName, Filters.LogType.FILE_AND_DEBUG_LOG);
                    }
                }
                else
                {
                    Manager.WriteLog("=> No chunks found => (ID:" + lngCatID + ") => " + sOrigName, Filters.LogType.FILE_AND_DEBUG_LOG);
                }

                Manager.WriteLog("cChunksList Count => " + cChunksList.Count, Filters.LogType.DEBUG_LOG);
                // Patch chunks, loaded from Delete_Patches with bPatch true, do not mark any
                // cDeleteList entry. Those patch IDs are kept in cPatchList.
                if (bPatch == false)
                {
                    DeleteList itemDel = cDeleteList.FirstOrDefault(x => x.CatID == lngCatID);
                    if (itemDel != null)
                        itemDel.PatchInfo = 2;      // Mark as DONE for get patch_info    
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(get_xSplit_Chunks) - " + ex.Message.ToString(), Filters.LogType.FILE_AND_DEBUG_LOG);
            }
        }

        /// <summary>
        /// Deletes each pending chunk of one entry, moving each chunk from Stage 1 to Stage 2 and
        /// the entry itself to Stage 1. The last chunk is passed an extra true argument to
        /// Delete_All_Locations. If no chunk is pending, Last throws InvalidOperationException, and
        /// the catch moves the entry to Stage 2. A patch without chunks then counts as finished in
        /// Delete_Patches.
        /// </summary>
        private void Delete_Chunks(DeleteList item)
        {
            bool bResult = false;
            try
            {
                // Create a sublist based on chunk based on CatID of patch
                List<Split_List> lstChunks = cChunksList.Where(x => x.SplitCatID == item.CatID && x.Stage == 0).ToList();
                if (lstChunks != null)
                {
                    item.Stage = 1;
                    int i = 0;
                    // The last element is taken before the loop so the final chunk can be
                    // recognised during it.
                    Split_List itemC2 = lstChunks.Last();
                    foreach (Split_List itemC in lstChunks)
                    {
                        itemC.Stage = 1;

                        i++;
                        Manager.WriteLog("Deleting chunk - (" + i + " of " + lstChunks.Count + ") => (" + item.CatID + ")C(" + itemC.SplitID + ") => " + item.OrigName, Filters.LogType.FILE_AND_DEBUG_LOG);
                        // The result of each location delete is stored but not checked, so every
                        // chunk still moves to Stage 2.
                        if (itemC.Equals(itemC2))
                            bResult = Delete_All_Locations(item, false, itemC.splitStorename, true);
                        else
                            bResult = Delete_All_Locations(item, false, itemC.splitStorename);

                        itemC.Stage = 2;
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Delete_Chunks) - " + ex.Message.ToString(), Filters.LogType.FILE_AND_DEBUG_LOG);
                // This branch recognises the empty-sequence exception by its message text. It also
                // clears DELETE_IN_PROGRESS, which the normal path leaves alone.
                if (ex.Message.Contains("Sequence contains no elements"))
                {
                    item.Stage = 2;
                    Filters.DELETE_IN_PROGRESS = false;
                }
            }
            // The patch-in-progress flag is cleared on every exit, including after other
            // exceptions.
            Filters.DELETE_PATCH_IN_PROGRESS = false;
        }

        /// <summary>
        /// Looks for one catalog row with the given BBCatID and datestamp whose Filename ends in
        /// .EXE. If found, it deletes that row's Patch entries and then the catalog row. The method
        /// returns true when a deletion was attempted, when none or several such rows exist, or
        /// when the query returns null. It returns false when the found ID is 0 or an error occurs.
        /// </summary>
        private bool get_Patch_RS_EXE_CatID(string sDateStamp, long lngBBCatID)
        {
            string sSQL = "";
            bool bResult = false;
            try
            {
                Manager.WriteLog("CALLING get_Patch_RS_EXE_CatID() => BBCatID => (" + lngBBCatID + ") => " + sDateStamp, Filters.LogType.DEBUG_LOG);
                DataTable dtEXECatID = new DataTable();
                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                {
                    // Access gets a #-delimited date, SQL a quoted one. Doubled single quotes
                    // guard the SQL string literal.
                    sSQL = "SELECT [ID] FROM [CATALOG]  WHERE BBCatID = " + lngBBCatID + " AND [DATESTAMP] = #" + (sDateStamp ?? "").Replace("'", "''") + "# AND [Filename] LIKE '%.EXE'";
                }
                else
                {
                    sSQL = "SELECT [ID] FROM [CATALOG]  WHERE BBCatID = " + lngBBCatID + " AND [DATESTAMP] = '" + (sDateStamp ?? "").Replace("'", "''") + "' AND [Filename] LIKE '%.EXE'";
                }
                dtEXECatID = get_Data(sSQL);
                if (dtEXECatID != null)
                {
                    Manager.WriteLog("dtEXECatID Count => " + dtEXECatID.Rows.Count, Filters.LogType.DEBUG_LOG);
                    // Two or more matches are treated the same as none: nothing is deleted and
                    // true is returned.
                    if (dtEXECatID.Rows.Count == 1)
                    {
                        // Get Catalog ID of Patch_ReverseSplit_Exe
                        long lngEXE_CatID = Convert.ToInt32(dtEXECatID.Rows[0]["ID"] == DBNull.Value ? 0 : Convert.ToInt32(dtEXECatID.Rows[0]["ID"]));
                        // A null or zero ID leaves bResult false, so the caller sees a failure
                        // although nothing threw.
                        if (lngEXE_CatID > 0)
                        {
                            // delete the PATCH
                            sSQL = "DELETE FROM [PATCH] WHERE CatalogID = " + lngEXE_CatID;
                            // The Patch row is removed before the catalog row it refers to. Either
                            // delete can affect 0 rows and is only logged, and the method still
                            // returns true.
                            int nRet = set_Data(sSQL);
                            if (nRet > 0)
                                Manager.WriteLog("Deleted Patch, RS_ExeCatID => " + lngEXE_CatID, Filters.LogType.FILE_AND_DEBUG_LOG);
                            else
                                Manager.WriteLog("Unable to delete Patch, RS_ExeCatID => " + lngEXE_CatID, Filters.LogType.FILE_AND_DEBUG_LOG);

                            // delete the CATALOG
                            sSQL = "DELETE FROM [CATALOG] WHERE [ID] = " + lngEXE_CatID;
                            nRet = set_Data(sSQL);
                            if (nRet > 0)
                                Manager.WriteLog("DELETED => ID(EXE) => (" + lngEXE_CatID + ")", Filters.LogType.FILE_AND_DEBUG_LOG);
                            else
                                Manager.WriteLog("Unable to delete ID(EXE) => (" + lngEXE_CatID + ") from Caalog.", Filters.LogType.FILE_AND_DEBUG_LOG);
                            bResult = true;
                        }
                    }
                    else
                    {
                        bResult = true;
                        Manager.WriteLog("ReverseSplit EXE file ID not exist/deleted => " + dtEXECatID.Rows.Count, Filters.LogType.FILE_AND_DEBUG_LOG);
                    }
                }
                else
                {
                    // With a null table, the next line throws on Rows. Because bResult was already
                    // set to true, the method still returns true after the catch logs.
                    bResult = true;
                    Manager.WriteLog("ReverseSplit EXE file ID not exist/deleted => " + dtEXECatID.Rows.Count, Filters.LogType.FILE_AND_DEBUG_LOG);
                }

            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(get_Patch_RS_EXE_CatID) - " + ex.Message.ToString(), Filters.LogType.FILE_AND_DEBUG_LOG);
            }
            return bResult;
        }
    }
}
