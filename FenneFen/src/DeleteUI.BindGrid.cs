/*
 * Rebuilds the DeleteUI file grid from the catalog rows marked for deletion, one batch at a time.
 * BindGrid_NEW builds a TOP-batch SELECT that pages by catalog ID, using the ID bounds of the
 * previous batch when a Previous or Next click is flagged. It runs that query on a worker thread
 * and waits for it. When the batch is not full, it appends grouped reverse-split rows. It then
 * rewrites each row's display columns according to its plug-in value and keeps one row per
 * virtual-machine group. Finally it binds the sorted table to the paged grid and sets the batch
 * buttons and Manager.SubStatus. State is shared with other members through dtFiles, lngMinCatID,
 * lngMaxCatID, bPrevClick, bNextClick and iGridBatch_Counter.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualBasic;
namespace FenneFen
{
    public partial class DeleteUI : Form
    {
        /// <summary>
        /// bShowMsg only chooses which wait message is shown. UI work is done in two ways here:
        /// some is queued with BeginInvoke, so it runs after the current step, and some touches
        /// controls directly. Every exception is logged by the outer catch and not rethrown, so a
        /// caller cannot tell whether the bind succeeded.
        /// </summary>
        public void BindGrid_NEW(bool bShowMsg)
        {
            try
            {
                string sSelectSQL = string.Empty;
                // Marks a bind as in progress. The flag is read again at the end, for the Grid
                // Header Events status.
                bBindingGrid = true;
                Manager.WriteLog("ENH_Status    : " + Manager.Status);
                Manager.WriteLog("ENH_SubStatus : " + Manager.SubStatus);

                Manager.WriteLog("lngMinCatID   : " + lngMinCatID);
                Manager.WriteLog("lngMaxCatID   : " + lngMaxCatID);
                Manager.WriteLog("Grid_BatchSize: " + Manager.Grid_BatchSize);
                Manager.WriteLog("Grid_PageSize : " + Manager.Grid_PageSize);
                Manager.WriteLog("Batch-Counter : " + iGridBatch_Counter);
                Manager.WriteLog("PrevClick     : " + bPrevClick.ToString() + "; NextClick : " + bNextClick.ToString());

                Manager.WriteLog("Calling => BindGridNEW()...", 4);
                if (bShowMsg)
                    Manager.StatusMessage = "Loading file(s), Please Wait...";
                else
                    Manager.StatusMessage = "Please wait until the files are Cleared";

                Manager.WriteLog("BG 1", 4);
                // This is queued with BeginInvoke, not run inline, so it happens on the UI thread
                // after this method has moved on. The navigator sits further left (x 443) while
                // the Next Batch button is visible, to leave room for it, and at x 524 otherwise.
                this.BeginInvoke(new Action(() =>
                {
                    AddStatus(CultureText.sLoad);
                    if (btnNextBatch.Visible)
                    {
                        bindingNavigator1.Location = new System.Drawing.Point(443, 456);
                    }
                    else
                    {
                        bindingNavigator1.Location = new System.Drawing.Point(524, 456);
                    }
                    Application.DoEvents();
                }));

                Manager.WriteLog("BG 2", 4);
                // Navigation stays disabled while the grid is emptied and reloaded. It is enabled
                // again only after a non-empty table has been bound.
                Grid_Navigation_Controls_Enable(false);

                // Columns, data source, rows and the grid's own binding list are all cleared, so
                // that nothing from the previous batch stays visible while the new one loads.
                sgFiles.Columns.Clear();
                sgFiles.DataSource = null;
                sgFiles.Rows.Clear();
                sgFiles.Clear_BindingList();

                // DataTable.Clear removes rows but keeps the columns, so the table keeps its
                // schema for the query thread and for the NewRow calls below.
                if (dtFiles != null && dtFiles.Rows.Count > 0)
                    dtFiles.Clear();

                if (sgFiles.Rows.Count > 0)
                {
                    sgFiles.DataSource = null;
                    sgFiles.Rows.Clear();
                    sgFiles.Clear_BindingList();
                    sgFiles.Refresh();
                    Application.DoEvents();
                }

                Manager.WriteLog("BG 3", 4);

                string sFilter = "";
                string sSortResult = "";
                // Keyset paging on catalog ID. Next asks for IDs above the last batch's maximum in
                // ascending order. Previous asks for IDs below its minimum in descending order, so
                // TOP takes the IDs closest to the current batch. Example with batch size 100 and
                // a current batch of IDs 101..200: Next loads the first 100 IDs above 200, and
                // Previous loads 1..100. When lngMaxCatID is 0 or no click is flagged, the filter
                // stays empty and the first batch is loaded.
                if (lngMaxCatID > 0 && (bPrevClick || bNextClick))
                {
                    if (bPrevClick)
                    {
                        sSortResult = " DESC ";
                        if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                            sFilter = " AND ([ID] < " + lngMinCatID + ") ";
                        else
                            sFilter = " AND (C.[ID] < " + lngMinCatID + ") ";
                    }
                    else
                    {
                        if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                            sFilter = " AND ([ID] > " + lngMaxCatID + ") ";
                        else
                            sFilter = " AND (C.[ID] > " + lngMaxCatID + ") ";
                    }
                }
                else
                    sFilter = "";

                // The TYPE_ACCESS query reads FullCatalog, with no table alias and with Delete =
                // -1. The other query reads Catalog under alias C, with Delete = 1, which is why
                // the filter above carries a C. prefix for that case. Both queries return empty
                // placeholder columns (Filename, FileSize, FILES) that the row loop fills later.
                // The column order matters because reverse-split rows are added by position.
                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                {
                    sSelectSQL = "Select TOP " + Manager.Grid_BatchSize + " [Delete] AS [Select], " +
                                "[ID] AS CatID, '' AS [Filename], '' AS [FileSize], [Origname] AS FullPath, [DateStamp],  PlugIn, " +
                                "'' AS FILES, [OrigSize], [Patch], [Split], [HyperVCatID] " +
                                "FROM [FullCatalog]  WHERE [Delete] = -1 AND [Status] = 2 AND [BBCatID] = 0 " + sFilter + " ORDER BY [ID]" + sSortResult + ", [Origname]";
                }
                else
                {
                    // FullPath comes from the LongPaths256 folder and file joined by a backslash
                    // only when the row has an LPathID above zero and the same SetNameID.
                    // Otherwise it is Catalog.Filename.
                    sSelectSQL = "SELECT TOP " + Manager.Grid_BatchSize + " [Delete] AS [Select], [ID] AS CatID, '' AS [FILENAME], '' AS [FileSize], " +
                                " CASE WHEN C.LPathID > 0 AND C.SetNameID = L.SetNameID THEN (L.SourceFolder + '\\' + L.SourceFile) " +
                                " ELSE C.[Filename] END AS FullPath, [DateStamp], PlugIn, '' AS FILES, [OrigSize], [Patch], [Split], [HyperVCatID] " +
                                " FROM [Catalog] C " +
                                " LEFT OUTER JOIN LongPaths256 AS L ON C.LPathID = L.LPathID " +
                                " WHERE ([Delete] = 1) " +
                                " AND ([Status] = 2) AND [BBCatID] = 0 " + sFilter + " ORDER BY C.[ID]" + sSortResult + ", [FullPath] ";
                }

                // The SQL string is handed to startThread on a new thread, and Join makes the rest
                // of this method wait until that thread ends. Everything below therefore reads
                // dtFiles only after the query thread has finished.
                th_BindGrid = new Thread(startThread);
                th_BindGrid.Start(sSelectSQL);
                th_BindGrid.Join();

                // The click flags are cleared once the filter has used them. A later bind with no
                // new click then builds no ID filter and loads from the first batch.
                bNextClick = false;
                bPrevClick = false;

                Manager.WriteLog("BG 4", 4);

                Manager.WriteLog("BG 5", 4);

                // Reverse-split rows are added only when the batch came back with fewer rows than
                // the batch size, which is the final batch. They are grouped per BBCatID, file
                // name, date stamp and plug-in, with OrigSize summed. Example: three rows with
                // BBCatID 7 and sizes 10, 20 and 30 that share the other grouping columns become
                // one row of size 60. A differing DateStamp would give separate rows.
                if (Filters.REVERSE_SPLIT)
                {
                    if (dtFiles != null)
                    {
                        Manager.WriteLog("RS => (" + dtFiles.Rows.Count + "-" + Manager.Grid_BatchSize + ")", 4);
                        if (dtFiles.Rows.Count < Manager.Grid_BatchSize)
                        {
                            if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                            {
                                // Delete = 1 OR -1 accepts both ways a true flag is stored. The
                                // TYPE_ACCESS form uses RIGHT JOIN and the other form uses LEFT
                                // OUTER JOIN, but both keep the WHERE filter on C columns.
                                sSelectSQL = "SELECT C.BBCatID, BB.[FileName], SUM(C.[OrigSize]) AS [OrigSize], C.[DateStamp], C.[PlugIn] " +
                                        " FROM [Catalog] C " +
                                        " RIGHT JOIN BBCatalog BB ON C.BBCatID = BB.BBCatID AND C.SetNameID = BB.SetNameID" +
                                        " WHERE (C.[Status] = 2 AND C.[BBCatID] > 0) AND (C.[Delete] = 1 OR [Delete] = -1) " +
                                        " GROUP BY C.[BBCatID], BB.[FileName], C.[DateStamp], C.[PlugIn] " +
                                        " ORDER BY BB.[FileName]";
                            }
                            else
                            {
                                sSelectSQL = "SELECT C.BBCatID, BB.[FileName], SUM(C.[OrigSize]) AS [OrigSize], C.[DateStamp], C.[PlugIn] " +
                                        " FROM [Catalog] C " +
                                        " LEFT OUTER JOIN BBCatalog BB ON C.BBCatID = BB.BBCatID AND C.SetNameID = BB.SetNameID" +
                                        " WHERE (C.[Status] = 2 AND C.[BBCatID] > 0) AND (C.[Delete] = 1 OR [Delete] = -1) " +
                                        " GROUP BY C.[BBCatID], BB.[FileName], C.[DateStamp], C.[PlugIn] " +
                                        " ORDER BY BB.[FileName]";
                            }

                            DataTable dtRSSelected = get_Data(sSelectSQL);
                            if (dtRSSelected != null)
                            {
                                if (dtRSSelected.Rows.Count > 0)
                                {
                                    for (int i = 0; i < dtRSSelected.Rows.Count; i++)
                                    {
                                        // The row is filled by position to match the batch query's
                                        // columns. Select is set to true. CatID receives the
                                        // BBCatID. Filename and FullPath both receive the grouped
                                        // file name. FileSize receives the raw summed size, which
                                        // is reformatted in the row loop. FILES receives the
                                        // RSplit marker, which is how later code recognises these
                                        // rows.
                                        DataRow tempRow = dtFiles.NewRow();
                                        tempRow[0] = true;
                                        tempRow[1] = dtRSSelected.Rows[i]["BBCatID"];
                                        tempRow[2] = dtRSSelected.Rows[i]["FileName"];
                                        tempRow[3] = dtRSSelected.Rows[i]["OrigSize"];
                                        tempRow[4] = dtRSSelected.Rows[i]["FileName"];
                                        tempRow[5] = dtRSSelected.Rows[i]["DateStamp"];
                                        tempRow[6] = dtRSSelected.Rows[i]["PlugIn"];
                                        tempRow[7] = "RSplit";
                                        tempRow[8] = dtRSSelected.Rows[i]["OrigSize"];
                                        try
                                        {
                                            // Patch and Split are set to zero so that the size
                                            // suffix step falls through to the RSplit test. If the
                                            // table has no such columns, the failure is ignored
                                            // and the row is still added.
                                            tempRow[9] = 0;
                                            tempRow[10] = 0;
                                        }
                                        catch { }
                                        dtFiles.Rows.Add(tempRow);
                                        // AcceptChanges after each add leaves the new rows
                                        // Unchanged, like the queried ones.
                                        dtFiles.AcceptChanges();
                                    }
                                }
                            }
                        }
                    }
                }

                if (dtFiles != null && dtFiles.Rows.Count > 0)
                {
                    // lstCatIDs_In_Grid is rebuilt from every row, including reverse-split rows,
                    // whose CatID holds a BBCatID.
                    lstCatIDs_In_Grid.Clear();

                    // Min and max CatID become the keyset bounds for the next Previous or Next
                    // click. Appended reverse-split rows carry BBCatID in CatID, so they are
                    // left out of these bounds.
                    object objMax = dtFiles.AsEnumerable()
                                .Where(row => Convert.ToString(row["FILES"]) != "RSplit")
                                .Max(row => row["CatID"]);
                    // If every row is a reverse-split row, Max and Min over the empty object
                    // sequence return null, and Convert.ToInt32 turns that into 0. Both bounds are
                    // then 0, so the next bind loads from the first batch.
                    lngMaxCatID = Convert.ToInt32(objMax);

                    object objMin = dtFiles.AsEnumerable()
                                .Where(row => Convert.ToString(row["FILES"]) != "RSplit")
                                .Min(row => row["CatID"]);
                    lngMinCatID = Convert.ToInt32(objMin);

                    Manager.WriteLog("BG 6 => " + dtFiles.Rows.Count);

                    // Each row is rewritten on its own. An exception is logged and only skips the
                    // rest of that row.
                    foreach (DataRow dr in dtFiles.Rows)
                    {
                        try
                        {
                            lstCatIDs_In_Grid.Add(Convert.ToInt32(dr["CatID"]));
                            string sFileName = "";
                            string sFullPath = "";
                            string sAppName = "";
                            string actualPath = "";
                            try
                            {
                                // For Full Image Backup, sFileName keeps the whole FullPath. For
                                // every other plug-in it keeps just the last path segment.
                                // DataTable column lookups ignore case here, so Filename, FILENAME
                                // and Fullpath name the same columns as the query's FileName and
                                // FullPath.
                                if (Convert.ToString(dr["PlugIn"]) == "Full Image Backup")
                                    sFileName = Convert.ToString(dr["FullPath"]);
                                else
                                    sFileName = Path.GetFileName(Convert.ToString(dr["FullPath"]));

                                sFullPath = Convert.ToString(dr["FullPath"]);

                                dr["FILENAME"] = Path.GetFileName(Convert.ToString(dr["FullPath"]));
                                try
                                {
                                    actualPath = Convert.ToString(dr["PlugIn"]);
                                    // A row with an empty plug-in keeps only its folder in
                                    // FullPath. Example: D:\Docs\a.txt gives FILENAME a.txt and
                                    // FullPath D:\Docs. The Replace removes every occurrence of
                                    // the backslash plus the file name.
                                    if (string.IsNullOrEmpty(actualPath))
                                    {
                                        sAppName = Convert.ToString(dr["FullPath"]).Replace("\\" + sFileName, "");
                                        dr["FullPath"] = sAppName;
                                    }
                                }
                                catch { }
                            }
                            catch { }

                            try
                            {
                                string sPatchSplit = "";
                                int iPatch = 0;
                                try
                                {
                                    // The size suffix is chosen in priority order: Patch 1 gives
                                    // (B), Patch 2 gives (P), then any Split above 0 gives (S),
                                    // and finally an RSplit row gives (S). A DBNull Patch or Split
                                    // makes Convert.ToInt16 throw, which is caught, so that test
                                    // is skipped. Example: OrigSize 2048 with Patch 0 and Split 3
                                    // gives Manager.FileSize(2048) followed by (S).
                                    iPatch = Convert.ToInt16(dr["Patch"]);
                                    if (iPatch == 1) sPatchSplit = " (B) "; 
                                    else if (iPatch == 2) sPatchSplit = " (P) ";
                                }
                                catch { }

                                try
                                {
                                    if (string.IsNullOrEmpty(sPatchSplit))
                                    {
                                        iPatch = Convert.ToInt16(dr["Split"]);
                                        if (iPatch > 0) sPatchSplit = " (S) ";
                                    }
                                }
                                catch { }

                                try
                                {
                                    if (string.IsNullOrEmpty(sPatchSplit))
                                    {
                                        if (Convert.ToString(dr["Files"]) == "RSplit")
                                            sPatchSplit = " (S) ";
                                    }
                                }
                                catch { }

                                dr["FileSize"] = Manager.FileSize(Convert.ToDouble(dr["OrigSize"])) + sPatchSplit;
                            }
                            catch (Exception ex)
                            {
                                Manager.WriteLog("Excp(BG(size)) - " + ex.Message.ToString());
                            }


                            actualPath = Convert.ToString(dr["PlugIn"]);
                            // Applies to every non-empty plug-in except the exact value excluded
                            // here. FILES receives sFileName, and Filename and Fullpath receive it
                            // without its last extension. Example: db1.bak gives db1. When there
                            // is no dot, LastIndexOf returns -1 and Substring throws, so the catch
                            // leaves the full name. For Full Image Backup, sFileName is the whole
                            // path, so the extension is cut from the path.
                            if (!string.IsNullOrEmpty(actualPath) && actualPath.Trim() != "" && actualPath != "Exchange Server")
                            {
                                try
                                {
                                    if (Convert.ToString(dr["PlugIn"]) == "Full Image Backup")
                                    {
                                        // Reverse-split image rows keep their grouped name.
                                        // Filename is reduced to its last path segment.
                                        if (dr["FILES"].ToString() == "RSplit")
                                        {
                                            dr["Filename"] = Path.GetFileName(Convert.ToString(dr["FullPath"]));
                                            dr["Fullpath"] = dr["FullPath"];
                                        }
                                        else
                                        {
                                            dr["Fullpath"] = dr["Filename"];
                                            dr["FILES"] = sFileName;

                                            string sTemp = dr["FILES"].ToString();
                                            try { sTemp = sTemp.Substring(0, sTemp.LastIndexOf(".")); }
                                            catch { }
                                            dr["Filename"] = sTemp;
                                            dr["Fullpath"] = sTemp;
                                        }
                                    }
                                    else
                                    {
                                        dr["Fullpath"] = dr["Filename"];
                                        dr["FILES"] = sFileName;

                                        string sTemp = dr["FILES"].ToString();

                                        try { sTemp = sTemp.Substring(0, sTemp.LastIndexOf(".")); }
                                        catch { }

                                        dr["Filename"] = sTemp;
                                        dr["Fullpath"] = sTemp;
                                    }
                                }
                                catch { }
                            }

                            // Only one branch of this chain runs, chosen by the plug-in value. The
                            // Database Level value is tested before the broader Contains test
                            // further down, because it also contains that text. Any value not
                            // matched, including an empty one, is cleared to an empty string in
                            // the final else.
                            if (Convert.ToString(dr["PlugIn"]) == "SQL Server")
                            {
                                try
                                {
                                    // FILES holds the file name with its extension, set above.
                                    // Removing .rbsql turns orders.rbsql into orders, which
                                    // becomes both Filename and Fullpath.
                                    dr["Filename"] = dr["FILES"].ToString().Replace(".rbsql", "");
                                    dr["Fullpath"] = dr["Filename"].ToString();
                                }
                                catch { }
                            }
                            else if (Convert.ToString(dr["PlugIn"]) == "PostgreSQL")
                            {
                                try
                                {
                                    // For this plug-in, Fullpath and FILES both take the
                                    // extension-free name that was already placed in Filename.
                                    dr["Fullpath"] = dr["Filename"];
                                    dr["FILES"] = dr["Filename"];
                                }
                                catch { }
                            }
                            else if (Convert.ToString(dr["PlugIn"]) == "Full Image Backup")
                            {
                                try
                                {
                                    // Non-reverse-split image rows show the extension-free path
                                    // that was set above as their Filename.
                                    if (dr["FILES"].ToString() != "RSplit")
                                        dr["Filename"] = dr["Fullpath"].ToString();
                                    Manager.WriteLog("dr[Filename] - " + dr["Filename"].ToString());
                                }
                                catch { }
                            }
                            else if (Convert.ToString(dr["PlugIn"]) == "Hyperv")
                            {
                                try
                                {
                                    // Filename becomes the second segment after a segment equal,
                                    // ignoring case, to this plug-in's name. Example:
                                    // E:\S\HyperV\h1\VM01\d.vhdx gives VM01. With no such segment,
                                    // Filename stays the full path. If that segment is among the
                                    // last two, the index runs past the end, and the catch sets
                                    // Filename to empty.
                                    dr["Fullpath"] = sFullPath;
                                    dr["Filename"] = sFullPath;

                                    string[] tempPath = sFullPath.Split(new char[] { '\\' });

                                    for (int i = 0; i < tempPath.Length; i++)
                                    {
                                        if (tempPath[i].ToLower() == "hyperv")
                                        {
                                            dr["Filename"] = tempPath[i + 2];
                                            break;
                                        }
                                    }
                                }
                                catch { dr["Filename"] = ""; }
                            }
                            else if (Convert.ToString(dr["PlugIn"]) == "System State")
                            {
                                try
                                {
                                    // For this plug-in and the next two, the grid shows the
                                    // plug-in name itself as the file name.
                                    dr["Filename"] = dr["PlugIn"].ToString();
                                }
                                catch { }
                            }
                            else if (Convert.ToString(dr["PlugIn"]) == "Exchange Server-Database Level")
                            {
                                try
                                {
                                    dr["Filename"] = dr["PlugIn"].ToString();
                                }
                                catch { }
                            }
                            else if (Convert.ToString(dr["PlugIn"]).Contains("Active Directory"))
                            {
                                try
                                {
                                    dr["Filename"] = dr["PlugIn"].ToString();
                                }
                                catch { }
                            }
                            else if (Convert.ToString(dr["PlugIn"]).Contains("Exchange Server"))
                            {
                                try
                                {
                                    // Filename is cut at the first #, so item#3 becomes item.
                                    // Fullpath then drops its last segment and starts at the named
                                    // folder, with the leading backslash removed by the +1. If
                                    // that folder is absent, IndexOf returns -1 and the whole
                                    // string is kept. Only the exact value excluded from the
                                    // earlier block still has its full path in Fullpath at this
                                    // point.
                                    dr["FILES"] = sFileName;
                                    string sTempFileName = dr["FILES"].ToString();
                                    if (sTempFileName.Contains("#"))
                                        sTempFileName = sTempFileName.Substring(0, sTempFileName.IndexOf('#'));
                                    dr["Filename"] = sTempFileName;
                                    sTempFileName = dr["Fullpath"].ToString();
                                    sTempFileName = sTempFileName.Substring(0, sTempFileName.LastIndexOf("\\"));

                                    sTempFileName = sTempFileName.Substring(sTempFileName.IndexOf("\\Exchange Server\\") + 1);
                                    dr["Fullpath"] = sTempFileName;
                                }
                                catch { }
                            }
                            else
                                dr["PlugIn"] = "";
                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp(BindGrid_NEW(1)) - " + ex.Message.ToString());
                        }
                    }

                    try
                    {
                        // CopyToDataTable throws on an empty sequence. When the batch has no rows
                        // for this plug-in, the outer catch therefore skips the whole collapsing
                        // step.
                        DataTable dtHyperV = dtFiles.AsEnumerable().Where(row => row.Field<string>("PlugIn") == "Hyperv").CopyToDataTable();
                        // With chkLatest checked, only one row per VM name (Filename) is kept: the
                        // last one in dtFiles row order. Rows from the Select array can be deleted
                        // inside the loop because it iterates over an array of rows. AcceptChanges
                        // afterwards removes them from the table.
                        if (chkLatest.Checked)
                        {

                            DataTable result = dtHyperV
                                  .AsEnumerable()
                                  .GroupBy(r => r.Field<string>("Filename"))
                                  .Select(g => g.Last()).CopyToDataTable();

                            foreach (DataRow dr in dtFiles.Select("PlugIn = 'Hyperv'"))
                            {
                                try
                                {
                                    long lngID = Convert.ToInt32(dr["CatID"]);
                                    bool bIDExist = false;
                                    try
                                    {
                                        // Field<int> throws when the column holds a long value.
                                        // The catch retries the same test with long, so either
                                        // column type works.
                                        bIDExist = result.AsEnumerable().Any(row => lngID == row.Field<int>("CatID"));
                                    }
                                    catch { bIDExist = result.AsEnumerable().Any(row => lngID == row.Field<long>("CatID")); }

                                    if (!bIDExist)
                                        dr.Delete();
                                    else
                                    {
                                        string sVMName = dr["Filename"].ToString();
                                        string sTempPath = dr["FullPath"].ToString();
                                        // FullPath is cut where the VM folder begins. Example:
                                        // E:\S\HyperV\h1\VM01\d.vhdx with Filename VM01 gives
                                        // E:\S\HyperV\h1.
                                        dr["FullPath"] = sTempPath.Replace(sTempPath.Substring(sTempPath.IndexOf("\\" + sVMName + "\\")), "");

                                        //Get Size
                                        if (lstHypeVCat.Count > 0)
                                        {
                                            string sHyperVType = "";
                                            long lngHyperVSize = 0;

                                            long lngHypID = Convert.ToInt32(dr["HyperVCatID"]);
                                            if (lngHypID > 0)
                                            {
                                                var HypItem = lstHypeVCat.FirstOrDefault(x => x.HyperVCatID == lngHypID);
                                                if (HypItem != null)
                                                {
                                                    if (HypItem.IsDifferential)
                                                        sHyperVType = "(D)";
                                                    else
                                                        sHyperVType = "(F)";

                                                    // In this mode the size is the item's own Filesize
                                                    // plus that of the entry named by its FullRefID. If
                                                    // no such entry exists, Find returns null and the
                                                    // exception is caught, so the row keeps its earlier
                                                    // size text.
                                                    lngHyperVSize = HypItem.Filesize + lstHypeVCat.Find(x => x.HyperVCatID == HypItem.FullRefID).Filesize;

                                                    dr["FileSize"] = Manager.FileSize(lngHyperVSize) + sHyperVType;
                                                }
                                            }
                                        }

                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }

                            dtFiles.AcceptChanges();
                        }
                        else
                        {
                            // Without chkLatest, one row is kept per HyperVCatID. Unmatched rows
                            // are deleted only when their HyperVCatID is above 0. The size shown
                            // is the item's own Filesize, with a space before (D) or (F).
                            DataTable result = dtHyperV
                                  .AsEnumerable()
                                  .GroupBy(r => r.Field<object>("HyperVCatID"))
                                  .Select(g => g.Last()).CopyToDataTable();

                            foreach (DataRow dr in dtFiles.Select("PlugIn = 'Hyperv'"))
                            {
                                try
                                {
                                    long lngID = Convert.ToInt32(dr["CatID"]);
                                    // A DBNull HyperVCatID makes this conversion throw. The catch
                                    // then leaves the row exactly as it is.
                                    long lngHypID = Convert.ToInt32(dr["HyperVCatID"]);
                                    bool bIDExist = false;
                                    try
                                    {
                                        bIDExist = result.AsEnumerable().Any(row => lngID == row.Field<int>("CatID"));
                                    }
                                    catch { bIDExist = result.AsEnumerable().Any(row => lngID == row.Field<long>("CatID")); }

                                    if (!bIDExist)
                                    {
                                        if (lngHypID > 0)
                                            dr.Delete();
                                    }
                                    else
                                    {
                                        string sVMName = dr["Filename"].ToString();
                                        string sTempPath = dr["FullPath"].ToString();
                                        dr["FullPath"] = sTempPath.Replace(sTempPath.Substring(sTempPath.IndexOf("\\" + sVMName + "\\")), "");

                                        //Get Size
                                        if (lstHypeVCat.Count > 0)
                                        {
                                            string sHyperVType = "";
                                            long lngHyperVSize = 0;

                                            lngHypID = Convert.ToInt32(dr["HyperVCatID"]);
                                            if (lngHypID > 0)
                                            {
                                                var HypItem = lstHypeVCat.FirstOrDefault(x => x.HyperVCatID == lngHypID);
                                                if (HypItem != null)
                                                {
                                                    if (HypItem.IsDifferential)
                                                        sHyperVType = " (D)";
                                                    else
                                                        sHyperVType = " (F)";

                                                    lngHyperVSize = HypItem.Filesize;

                                                    dr["FileSize"] = Manager.FileSize(lngHyperVSize) + sHyperVType;
                                                }
                                            }
                                        }
                                    }
                                }
                                catch { }
                            }

                            dtFiles.AcceptChanges();
                        }
                    }
                    catch (Exception)
                    {
                    }

                    Manager.WriteLog("BG 7", 4);

                    try
                    {
                        // Columns are rebuilt before binding. The header checkbox handler is
                        // removed before Checked is set to true, so setting it does not fire the
                        // handler. The handler is added back right after the data source is set.
                        sgFiles.Columns.Clear();
                        Grid_Add_Columns();
                        Add_Header_CheckBox();
                        checkboxHeader.CheckedChanged -= new System.EventHandler(checkboxHeader_CheckedChanged);
                        checkboxHeader.Visible = true;
                        checkboxHeader.Checked = true;
                    }
                    catch { }

                    Manager.WriteLog("BG 8", 4);

                    sgFiles.AutoGenerateColumns = false;
                    Application.DoEvents();
                    Manager.WriteLog("Files count(BGN) - " + dtFiles.Rows.Count);
                    sgFiles.PageSize = Manager.Grid_PageSize;

                    try
                    {
                        Manager.WriteLog("BG 8.1", 4);

                        // These indexes are positions in the column set built by Grid_Add_Columns,
                        // so changing that method's column order changes which columns are hidden,
                        // read-only or resized here.
                        sgFiles.Columns[1].Visible = false;
                        sgFiles.Columns[6].Visible = false;
                        sgFiles.Columns[7].Visible = false;
                        sgFiles.Columns[0].Visible = true;
                        sgFiles.Columns[2].Visible = true;
                        sgFiles.Columns[3].Visible = true;
                        sgFiles.Columns[4].Visible = true;
                        sgFiles.Columns[5].Visible = true;

                        sgFiles.Columns[2].ReadOnly = true;
                        sgFiles.Columns[3].ReadOnly = true;
                        sgFiles.Columns[4].ReadOnly = true;
                        sgFiles.Columns[5].ReadOnly = true;

                        sgFiles.Columns[0].Width = 40;
                        sgFiles.Columns[2].Width = 240;
                        sgFiles.Columns[3].Width = 85;
                        sgFiles.Columns[4].Width = 125;

                        sgFiles.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                        sgFiles.Columns[0].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;

                        sgFiles.Columns[0].DefaultCellStyle.Padding = new Padding(10, 0, 0, 0);
                        sgFiles.Columns[3].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                        sgFiles.Columns[3].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

                        sgFiles.Columns[4].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                        sgFiles.Columns[4].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

                        sgFiles.Columns[5].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                    }
                    catch { }

                    Manager.WriteLog("BG 8.2", 4);

                    DataTable dtFileList = new DataTable();
                    // The view is sorted by Filename, and ToTable copies it into a new table that
                    // replaces dtFiles. dtFiles now refers to a different DataTable object in
                    // ascending name order.
                    dtFiles.DefaultView.Sort = "[Filename] ASC";
                    dtFileList = dtFiles.DefaultView.ToTable();
                    dtFiles = dtFileList;
                    dtFileList = null;

                    Manager.WriteLog("BG 8.3", 4);

                    if (sgFiles != null)
                    {
                        if (sgFiles.Rows.Count > 0)
                        {
                            sgFiles.DataSource = null;
                            sgFiles.Rows.Clear();
                        }
                    }

                    try
                    {
                        checkboxHeader.Visible = true;
                        Manager.WriteLog("bs.Count - " + sgFiles.bs.Count);
                    }
                    catch { }

                    Manager.WriteLog("BG 8.4", 4);
                    Manager.WriteLog("Binding Grid(BGN)");
                    Manager.WriteLog("SG Count : " + sgFiles.Rows.Count);
                    Manager.WriteLog("BG Count : " + dtFiles.Rows.Count);

                    Manager.WriteLog("BG PageSize : " + sgFiles.PageSize);

                    // SetPagedDataSource is marshalled to the UI thread when needed. The grid is
                    // then split into pages of Manager.Grid_PageSize rows and linked to
                    // bindingNavigator1.
                    if (sgFiles.InvokeRequired)
                    {
                        sgFiles.Invoke((MethodInvoker)delegate ()
                        {
                            sgFiles.SetPagedDataSource(dtFiles, bindingNavigator1);
                        });
                        sgFiles.ClearSelection();
                        checkboxHeader.CheckedChanged += new System.EventHandler(checkboxHeader_CheckedChanged);
                    }
                    else
                    {
                        sgFiles.SetPagedDataSource(dtFiles, bindingNavigator1);
                        sgFiles.ClearSelection();
                        checkboxHeader.CheckedChanged += new System.EventHandler(checkboxHeader_CheckedChanged);
                    }

                    Grid_Navigation_Controls_Enable(true);

                    Manager.WriteLog("BG 8.5", 4);

                    Manager.WriteLog("BG 9", 4);
                }
                else
                {
                    // With no rows, the search box is disabled and the header checkbox is hidden.
                    // Navigation controls stay disabled.
                    txtSearchFile.Enabled = false;
                    checkboxHeader.Visible = false;
                }

                Manager.WriteLog("BG 10", 4);

                try
                {
                    // The navigator refresh runs only when the row count differs from
                    // Counters.Files_Selected. iCustom_GridCounter is the whole number of full
                    // pages: 250 rows with a page size of 100 gives 2. A page size of 0 throws,
                    // and the inner catch logs it. Each handler is removed before it is added, so
                    // each stays subscribed only once.
                    if (dtFiles.Rows.Count != Counters.Files_Selected)
                    {
                        this.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                iCustom_GridCounter = dtFiles.Rows.Count / Manager.Grid_PageSize;
                                bindingNavigatorMoveNextItem.Click -= new EventHandler(bindingNavigatorMoveNextItem_Click);
                                bindingNavigatorMoveNextItem.Click += new EventHandler(bindingNavigatorMoveNextItem_Click);
                                bindingNavigatorMovePreviousItem.Click -= new EventHandler(bindingNavigatorMovePreviousItem_Click);
                                bindingNavigatorMovePreviousItem.Click += new EventHandler(bindingNavigatorMovePreviousItem_Click);
                                // The handlers are attached once per bind and then invoked
                                // once each, to refresh the navigator state for the new data.
                                bindingNavigatorMoveNextItem_Click(bindingNavigator1, EventArgs.Empty);
                                bindingNavigatorMovePreviousItem_Click(bindingNavigator1, EventArgs.Empty);
                            }
                            catch (Exception ex)
                            {
                                Manager.WriteLog("Excp(BindGrid_NEW(2)) - " + ex.Message.ToString());
                            }
                        }));
                    }
                }
                catch { }

                Manager.WriteLog("BG 11 - " + dtFiles.Rows.Count, 4);

                // Both branches apply the same button rules, in order. First, fewer rows than the
                // batch size hides Next and shows Prev. Then Prev is hidden when lngMinCatID is
                // below the batch size. Last, iGridBatch_Counter overrides Prev: above 0 shows it
                // and 0 hides it. Example: batch 100, 40 rows, minimum ID 350 and counter 3 give
                // Next hidden and Prev shown.
                if (Manager.Status == "GE-NextBatch")
                {
                    Manager.WriteLog("BG-Batch-1", 4);
                    if (dtFiles.Rows.Count != Counters.Files_Selected)
                    {
                        this.BeginInvoke(new Action(() =>
                        {
                            Manager.WriteLog("BG-Batch-2", 4);

                            if (dtFiles.Rows.Count < Manager.Grid_BatchSize)
                            {
                                btnNextBatch.Visible = false;
                                btnPrevBatch.Visible = true;
                            }
                            else
                            {
                                btnNextBatch.Visible = true;
                            }

                            Manager.WriteLog("BG-Batch-3(Min) - " + lngMinCatID, 4);

                            if (btnPrevBatch.Visible && lngMinCatID < Manager.Grid_BatchSize)
                                btnPrevBatch.Visible = false;


                            Manager.WriteLog("BG-Batch-4 - " + iGridBatch_Counter, 4);

                            if (iGridBatch_Counter > 0)
                                btnPrevBatch.Visible = true;
                            else if (iGridBatch_Counter == 0)
                                btnPrevBatch.Visible = false;
                        }));
                    }
                }
                else
                {
                    try
                    {
                        Manager.WriteLog("BG-Batch-1", 4);
                        if (dtFiles.Rows.Count != Counters.Files_Selected)
                        {
                            this.BeginInvoke(new Action(() =>
                            {
                                Manager.WriteLog("BG-Batch-2", 4);

                                if (dtFiles.Rows.Count < Manager.Grid_BatchSize)
                                {
                                    btnNextBatch.Visible = false;
                                    btnPrevBatch.Visible = true;
                                }
                                else
                                {
                                    btnNextBatch.Visible = true;
                                }

                                Manager.WriteLog("BG-Batch-3(Min) - " + lngMinCatID, 4);

                                if (btnPrevBatch.Visible && lngMinCatID < Manager.Grid_BatchSize)
                                    btnPrevBatch.Visible = false;


                                Manager.WriteLog("BG-Batch-4 - " + iGridBatch_Counter, 4);

                                if (iGridBatch_Counter > 0)
                                    btnPrevBatch.Visible = true;
                                else if (iGridBatch_Counter == 0)
                                    btnPrevBatch.Visible = false;
                            }));
                        }
                    }
                    catch { }

                    // On a forced restart the grid is re-enabled and SubStatus signals that the
                    // resume can start.
                    if (Manager.ForceRestart == true)
                    {
                        sgFiles.Enabled = true;
                        Manager.SubStatus = "Start ForceResume";
                    }
                }

                Manager.WriteLog("BG 12", 4);
                // The Prev Batch button is placed just left of the navigator: at 362 when Next is
                // visible, and at 442 otherwise.
                this.BeginInvoke(new Action(() =>
                {
                    if (btnNextBatch.Visible)
                    {
                        bindingNavigator1.Location = new System.Drawing.Point(443, 456);
                        if (btnPrevBatch.Visible)
                            btnPrevBatch.Location = new System.Drawing.Point(362, 457);
                    }
                    else
                    {
                        bindingNavigator1.Location = new System.Drawing.Point(524, 456);
                        if (btnPrevBatch.Visible)
                            btnPrevBatch.Location = new System.Drawing.Point(442, 457);
                    }

                    if (bPrevClick || bNextClick)
                    {
                        // This lambda runs on the UI thread, so the Sleep holds the UI for one
                        // second before the batch buttons are enabled again and SubStatus is set
                        // to NB-End.
                        System.Threading.Thread.Sleep(1000);
                        if (btnNextBatch.Visible)
                            btnNextBatch.Enabled = true;
                        if (btnPrevBatch.Visible)
                            btnPrevBatch.Enabled = true;
                        Manager.SubStatus = "NB-End";
                    }
                }));

                try
                {
                    // The search box is enabled only if the grid has rows by the time this queued
                    // action runs.
                    this.BeginInvoke(new Action(() =>
                    {
                        txtSearchFile.Enabled = false;

                        if (sgFiles != null)
                        {
                            if (sgFiles.Rows.Count > 0)
                            {
                                txtSearchFile.Enabled = true;
                            }
                        }
                    }));
                }
                catch { }

                // The final SubStatus depends on Manager.Status: GRID-FILTER and BIND-GRID report
                // BindGrid Complete, and GE-NextBatch reports NB-End. The value is set before any
                // of the queued UI actions above have run.
                if (Manager.Status == "GRID-FILTER")
                    Manager.SubStatus = "BindGrid Complete";

                if (Manager.Status == "GE-NextBatch")
                    Manager.SubStatus = "NB-End";

                if (Manager.Status == "BIND-GRID")
                {
                    Manager.SubStatus = "BindGrid Complete";
                    this.BeginInvoke(new Action(() =>
                    {
                    }));
                }

                if (Manager.Status == "Grid Header Events")
                {
                    // For Grid Header Events, completion is reported only when bBindingGrid is
                    // false at this point.
                    if (bBindingGrid == false)
                        Manager.SubStatus = "BindGrid Complete";
                }
            }
            catch (Exception ex)
            {
                // Any exception that is not caught in an inner block ends the bind here. It is
                // only logged, so the grid and buttons may be left partly updated.
                Manager.WriteLog("Excp(BindGrid_NEW) - " + ex.Message.ToString());
            }
        }
    }
}
