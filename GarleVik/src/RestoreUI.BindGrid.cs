/*
 * Loads one batch of restorable catalog entries into the sgFiles paged grid and shapes each row
 * for display. BindGrid_NEW reads the batch size from an INI file and builds a TOP-n query for
 * Access or SQL Server. The query is keyset-paged: lngMinCatID and lngMaxCatID bound it, and
 * bPrevClick or bNextClick choose the direction. The query string goes to startThread on a worker
 * thread, and the method waits for it before working on dtFiles. Reverse-split rows can then be
 * appended, and file name, path and size text are derived per plugin type. Hyper-V rows are
 * reduced and their sizes totalled, the table is sorted by file name and bound to the grid, and
 * the batch buttons, pager and status values are updated on the form's thread.
 */
#region -Using directives-

using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO.Pipes;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Media;
using System.Resources;
using System.Linq;
using System.IO;

using System.Reflection;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;

using Microsoft.VisualBasic;

using GarleVik;

using Exchange;

#endregion

namespace GarleVik
{
    public partial class RestoreUI : System.Windows.Forms.Form
    {
        /// <summary>
        /// Rebuilds the grid for the current batch. bShowMsg only chooses which StatusMessage text
        /// is shown while loading. Any exception that escapes the inner try blocks ends up in the
        /// outer catch, which logs it and skips the rest of the load, so a failure part way through
        /// can leave the grid cleared and the navigation controls disabled.
        /// </summary>
        public void BindGrid_NEW(bool bShowMsg)
        {
            try
            {
                string sSQL = String.Empty;

                // The flag is raised before any work is done, so it reads as true for the whole
                // load, including while the worker thread started below is running.
                bBindingGrid = true;    // Using this var to either stop or continue thread

                #region -call get_Max_Files_To_Show()-
                // Reads the batch size from an INI file. The client restore types use the backup
                // setup file and the other types use the configuration database INI. A stored "0"
                // keeps the current Manager.Grid_BatchSize, and a value that will not convert is
                // swallowed by the empty catch, so the size is never changed to something unusable
                // here.
                try
                {
                    string sIni_File = "";
                    string Grid_OldBatchSize = "";

                    if (Filters.RTYPE_CLIENT || Filters.RTYPE_CLIENT_RALL)
                    {
                        // The existence check is made on BackupSetUp.ini under the application
                        // start-up folder, while the value itself is read through
                        // Manager.BkupSetUp_INI_Path.
                        sIni_File = System.IO.Path.Combine(Application.StartupPath, "BackupSetUp.ini");

                        if (Delimon.Win32.IO.File.Exists(sIni_File))
                        {
                            // "500000" is the default passed to GetIniFileString, so a missing key
                            // sets the batch size to 500000 rather than leaving it unchanged.
                            Grid_OldBatchSize = GetIniFileString(Manager.BkupSetUp_INI_Path, "Restore", "GridBatchSize", "500000");
                            if (Grid_OldBatchSize != "0")
                                Manager.Grid_BatchSize = Convert.ToInt32(Grid_OldBatchSize);
                        }
                    }
                    else
                    {
                        if (Delimon.Win32.IO.File.Exists(Filters.INI_ConfigDB))
                        {

                            Grid_OldBatchSize = GetIniFileString(Filters.INI_ConfigDB, Filters.INI_ConfigDB_Section, "GridBatchSize", "500000");
                            if (Grid_OldBatchSize != "0")
                                Manager.Grid_BatchSize = Convert.ToInt32(Grid_OldBatchSize);
                        }
                    }
                }
                catch { }
                #endregion -call get_Max_Files_To_Show()-

                #region -logic to bind grid with filtered files-

                // Records the paging state before the query is built, so the log shows which
                // keyset bounds, batch counter and click flags produced the batch that follows.
                Manager.WriteLog("ENH_Status    : " + Manager.Status);
                Manager.WriteLog("ENH_SubStatus : " + Manager.SubStatus);
                Manager.WriteLog("lngMinCatID   : " + lngMinCatID);
                Manager.WriteLog("lngMaxCatID   : " + lngMaxCatID);
                Manager.WriteLog("Grid_BatchSize: " + Manager.Grid_BatchSize);
                Manager.WriteLog("Grid_PageSize : " + Manager.Grid_PageSize);
                Manager.WriteLog("Batch-Counter : " + iGridBatch_Counter);
                Manager.WriteLog("PrevClick     : " + bPrevClick.ToString() + "; NextClick : " + bNextClick.ToString());
                Manager.WriteLog("BindingGrid   : " + bBindingGrid.ToString());

                // The numbered "BG" entries below mark progress through the load, so the last
                // marker in the log shows how far a failed load got.
                Manager.WriteLog("Calling => BindGridNEW()...", 4);
                if (bShowMsg)
                    Manager.StatusMessage = "Loading file(s), Please Wait...";
                else
                    Manager.StatusMessage = "Please wait until the files are Cleared";

                Manager.WriteLog("BG 1", 4);

                // BeginInvoke queues the status text and navigator placement on the form's thread
                // and returns without waiting, so this work may run after the grid is cleared
                // below.
                this.BeginInvoke((Action)(() =>
                {
                    AddStatus(CultureText.sLoad);
                    // The navigator sits further left while the Next batch button is visible,
                    // which leaves room for the button to its right.
                    if (btnNextBatch.Visible)
                    {
                        bindingNavigator1.Location = new System.Drawing.Point(443, 456);
                    }
                    else
                    {
                        bindingNavigator1.Location = new System.Drawing.Point(524, 456);
                    }

                    System.Windows.Forms.Application.DoEvents();
                }));
                Manager.WriteLog("BG 2", 4);

                // Paging controls stay disabled until the new data is bound, so a click cannot
                // start a second load against a half-built table.
                Grid_Navigation_Controls_Enable(false);

                // Columns, data source, rows and the control's own binding list are all cleared,
                // so nothing from the previous batch stays bound while dtFiles is refilled.
                sgFiles.Columns.Clear();
                sgFiles.DataSource = null;
                sgFiles.Rows.Clear();
                sgFiles.Clear_BindingList();

                // dtFiles keeps its schema and only loses its rows, so the column indexes used
                // further down stay valid.
                if (dtFiles != null)
                    if (dtFiles.Rows.Count > 0)
                        dtFiles.Clear();

                // A second clear runs only if rows are somehow still present, followed by a
                // refresh and a DoEvents so the empty grid is painted before the long query
                // starts.
                if (sgFiles.Rows.Count > 0)
                {
                    sgFiles.DataSource = null;
                    sgFiles.Rows.Clear();
                    sgFiles.Clear_BindingList();
                    sgFiles.Refresh();
                    System.Windows.Forms.Application.DoEvents();
                }

                try
                {
                    // Select All is hidden during the load. A failure here is only logged, so the
                    // load goes on.
                    btnSelectAll.Visible = false;
                }
                catch (System.Exception ex)
                {
                    Manager.WriteLog("Excp- " + ex.Message.ToString(), 4);
                }

                Manager.WriteLog("BG 3", 4);

                string sNext_Filter = string.Empty;
                string sMinMax_Desc = string.Empty;

                // Keyset paging: a click moves past the bounds of the batch on screen instead of
                // using an offset. For example, with lngMinCatID 501 and lngMaxCatID 1000, Next
                // asks for ID > 1000 in ascending order, and Previous asks for ID < 501 in
                // descending order, so the TOP rows are the ones just below the current batch.
                // With no click, or with lngMaxCatID 0, no filter is added and the first batch is
                // read.
                if (lngMaxCatID > 0 && (bPrevClick || bNextClick))
                {
                    if (bPrevClick)
                    {
                        sMinMax_Desc = " DESC ";
                        // Access queries the FullCatalog source without an alias, while the SQL
                        // Server query aliases Catalog as C, so the ID column is qualified to
                        // match each query.
                        if (DBConn.DB_Type == (int)DB_TYPE.Access)
                            sNext_Filter = " AND ([ID] < " + lngMinCatID + ") ";
                        else
                            sNext_Filter = " AND (C.[ID] < " + lngMinCatID + ") ";
                    }
                    else
                    {
                        if (DBConn.DB_Type == (int)DB_TYPE.Access)
                            sNext_Filter = " AND ([ID] > " + lngMaxCatID + ") ";
                        else
                            sNext_Filter = " AND (C.[ID] > " + lngMaxCatID + ") ";
                    }

                }
                else
                    sNext_Filter = "";

                // A batch size of 0 is replaced before it is put into TOP, because TOP 0 would
                // return no rows. The replacement is 1000000 for Access and 3000000 for SQL
                // Server, and it is stored back into Manager.Grid_BatchSize.
                if (DBConn.DB_Type == (int)DB_TYPE.Access)
                {
                    if (Manager.Grid_BatchSize == 0)
                        Manager.Grid_BatchSize = 1000000;

                    // Filename, FileSize and FILES come back as empty strings and TotalFiles as 1,
                    // so the columns exist in the result for the per-row code below to fill.
                    // Restore = -1 is the Access form of true. Status 2 and BBCatID 0 keep out the
                    // block-based rows, which the reverse-split step adds separately.
                    sSQL = @"Select TOP " + Manager.Grid_BatchSize + " [Restore] AS [Select], [ID] AS CatID, '' AS [Filename], '' AS [FileSize], [Origname] AS FullPath, [DateStamp],  PlugIn, '' AS FILES, [OrigSize], [Patch], [Split], [HyperVCatID], 1 AS TotalFiles, [SubFolder] " +
                        " FROM [FullCatalog] " +
                        " WHERE [Restore] = -1 AND [Status] = 2 AND [BBCatID] = 0 " + sNext_Filter  +
                        " ORDER BY [ID]" + sMinMax_Desc + ", [Origname]";
                }
                else
                {
                    if (Manager.Grid_BatchSize == 0)
                        Manager.Grid_BatchSize = 3000000;

                    // On SQL Server a long path held in LongPaths256 is rebuilt from SourceFolder
                    // and SourceFile, but only when the row points to one and both belong to the
                    // same backup set. In every other case the catalog Filename is used as
                    // FullPath.
                    sSQL = @"SELECT TOP " + Manager.Grid_BatchSize + " [Restore] AS [Select], [ID] AS CatID, '' AS [FILENAME], '' AS [FileSize], " +
                                    @" CASE WHEN C.LPathID > 0 AND C.SetNameID = L.SetNameID THEN (L.SourceFolder + '\' + L.SourceFile) " +
                                    @" ELSE C.[Filename] END AS FullPath," +
                                    @" [DateStamp], PlugIn, '' AS FILES, [OrigSize], [Patch], [Split], [HyperVCatID], 1 AS TotalFiles, [SubFolder] " +
                                    @" FROM [Catalog] C " +
                                    @" LEFT OUTER JOIN LongPaths256 AS L ON C.LPathID = L.LPathID " +
                                    @" WHERE ([Restore] = 1) " +
                                    @" AND ([Status] = 2) AND [BBCatID] = 0 " + sNext_Filter +
                                    @" ORDER BY C.[ID]" + sMinMax_Desc + ", [FullPath] ";
                }

                // The worker thread is joined at once, so the method blocks until startThread has
                // finished with sSQL. The code that follows then reads dtFiles.
                th_BindGrid = new Thread(new ParameterizedThreadStart(startThread));
                th_BindGrid.Start(sSQL);
                th_BindGrid.Join();

                // The click flags are cleared once the query has run, so a later load that does
                // not come from Next or Previous is not keyset-filtered.
                bNextClick = false;
                bPrevClick = false;

                Manager.WriteLog("BG 4", 4);

                #region -get filter info-

                try
                {
                    DataTable dt = null;
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            DataRow dr = dtFiles.NewRow();

                            dr[0] = true;
                            dr[1] = dt.Rows[i]["CATID"];
                            dr[2] = dt.Rows[i]["ORIGNAME"];
                            dr[3] = dt.Rows[i]["ORIGNAME"];
                            dr[4] = dt.Rows[i]["DATESTAMP"];
                            dr[5] = "Full Image Backup";
                            dr[6] = dt.Rows[i]["ORIGNAME"];

                            dtFiles.Rows.Add(dr);
                            dtFiles.AcceptChanges();
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    Manager.WriteLog("Excp- " + ex.Message.ToString(), 4);
                }
                #endregion -get filter info-

                

                Manager.WriteLog("BG 5", 4);

                // Reverse-split rows are only added when the batch came back smaller than the
                // batch size, which means the last batch of ordinary rows has been reached. For
                // example, 1200 rows with a batch size of 500000 get the BBCatalog entries
                // appended, but a full batch of 500000 does not.
                if (Filters.REVERSE_SPLIT)
                {
                    if (dtFiles != null)
                    {
                        Manager.WriteLog("RS => (" + dtFiles.Rows.Count + "-" + Manager.Grid_BatchSize + ")", 4);

                        if (dtFiles.Rows.Count < Manager.Grid_BatchSize)
                        {
                            #region -BBCatalog-
                            string sRSSQL = "";
                            if (DBConn.DB_Type == (int)DB_TYPE.Access)
                            {

                                // Rows sharing a BBCatID, file name, date, chunk count and plugin
                                // are grouped, so each block-based file shows once with the sum of
                                // its parts' OrigSize. Both Restore forms, 1 and -1, are accepted.
                                sRSSQL = @"SELECT C.BBCatID, BB.[FileName], SUM(C.[OrigSize]) AS [OrigSize], C.[DateStamp], C.[PlugIn], C.[BBChunkCount] " +
                                    @" FROM [Catalog] C " +
                                    " RIGHT JOIN BBCatalog BB ON C.BBCatID = BB.BBCatID AND C.SetNameID = BB.SetNameID" +
                                    @" WHERE (C.[Status] = 2 AND C.[BBCatID] > 0) AND (C.[Restore] = 1 OR [Restore] = -1) " +
                                    @" GROUP BY C.[BBCatID], BB.[FileName], C.[DateStamp], C.[BBChunkCount], C.[PlugIn] " +
                                    @" ORDER BY C.[BBCatID], BB.[FileName], C.[BBChunkCount]";
                            }
                            else
                            {
                                sRSSQL = @"SELECT C.BBCatID, BB.[FileName], SUM(C.[OrigSize]) AS [OrigSize], C.[DateStamp], C.[PlugIn], C.[BBChunkCount] " +
                                    @" FROM [Catalog] C " +
                                    @" LEFT OUTER JOIN BBCatalog BB ON C.BBCatID = BB.BBCatID AND C.SetNameID = BB.SetNameID" +
                                    @" WHERE (C.[Status] = 2 AND C.[BBCatID] > 0) AND (C.[Restore] = 1 OR [Restore] = -1) " +
                                    @" GROUP BY C.[BBCatID], BB.[FileName], C.[DateStamp], C.[BBChunkCount], C.[PlugIn] " +
                                    @" ORDER BY BB.[FileName]";
                            }

                            // get_Data may return null or no rows, and in either case nothing is
                            // appended.
                            DataTable dtRS = get_Data(sRSSQL);
                            if (dtRS != null)
                            {
                                if (dtRS.Rows.Count > 0)
                                {
                                    for (int i = 0; i < dtRS.Rows.Count; i++)
                                    {
                                        // Each appended row has its own try, so one bad record is
                                        // skipped and the others are still added.
                                        try
                                        {
                                            DataRow dr = dtFiles.NewRow();

                                            // Values are placed by column index, following the
                                            // select list order used above: Select, CatID,
                                            // Filename, FileSize, FullPath, DateStamp, PlugIn,
                                            // FILES, OrigSize. CatID holds the BBCatID, and FILES
                                            // is set to the "RSplit" marker that later steps test
                                            // for.
                                            dr[0] = true;
                                            dr[1] = dtRS.Rows[i]["BBCatID"];
                                            dr[2] = dtRS.Rows[i]["FileName"];
                                            dr[3] = dtRS.Rows[i]["OrigSize"];
                                            dr[4] = dtRS.Rows[i]["FileName"];
                                            dr[5] = dtRS.Rows[i]["DateStamp"];
                                            dr[6] = dtRS.Rows[i]["PlugIn"];
                                            dr[7] = "RSplit";
                                            dr[8] = dtRS.Rows[i]["OrigSize"];
                                            // Patch and Split are set to 0 so these rows take no
                                            // patch or split suffix from those columns. TotalFiles
                                            // takes the chunk count. The inner try lets the row
                                            // still be added if those columns cannot be set.
                                            try
                                            {
                                                dr[9] = 0;
                                                dr[10] = 0;
                                                dr[12] = dtRS.Rows[i]["BBChunkCount"];
                                            }
                                            catch { }
                                            dtFiles.Rows.Add(dr);
                                            dtFiles.AcceptChanges();

                                        }
                                        catch (Exception ex)  { }
                                    }
                                }
                            }
                            #endregion -BBCatalog-
                        }
                    }
                }

                if (dtFiles != null)
                {
                    // Everything from here to the batch controls runs only when the batch returned
                    // at least one row. An empty result falls through to the branch that disables
                    // search.
                    if (dtFiles.Rows.Count > 0)
                    {
                        // The list is rebuilt from scratch and gets one CatID per row,
                        // reverse-split rows included, since the loop below does not skip them.
                        lstCatIDs_In_Grid.Clear();

                        // The CatID min and max of the loaded rows become the keyset bounds for
                        // the next Previous or Next query. Reverse-split rows carry their BBCatID
                        // in CatID, so they are left out of these bounds. For example, rows with
                        // CatIDs 40, 41 and 95 give lngMinCatID 40 and lngMaxCatID 95.
                        object lngMax_CatID = dtFiles.AsEnumerable().Where(row => Convert.ToString(row["FILES"]) != "RSplit").Max(row => row["CatID"]);
                        // If every row is reverse-split, Max over no values returns null and
                        // Convert.ToInt32 turns that into 0. lngMaxCatID then becomes 0, and the
                        // next load is not keyset-filtered.
                        lngMaxCatID = Convert.ToInt32(lngMax_CatID);

                        object lngMin_CatID = dtFiles.AsEnumerable().Where(row => Convert.ToString(row["FILES"]) != "RSplit").Min(row => row["CatID"]);
                        lngMinCatID = Convert.ToInt32(lngMin_CatID);

                        Manager.WriteLog("BG 6 => " + dtFiles.Rows.Count);
                        // Derives the display name, folder and size text for each row. The outer
                        // try per row means a failure, such as a CatID that will not convert,
                        // skips the rest of that row only.
                        foreach (DataRow dr in dtFiles.Rows)
                        {
                            try
                            {
                                lstCatIDs_In_Grid.Add(Convert.ToInt32(dr["CatID"]));

                                string fName = "";
                                string fName_wExt = "";
                                string OldFullPath = "";
                                string sPlugin = "";

                                try
                                {
                                    // For Full Image Backup the whole stored path is kept in
                                    // fName. For other plugins only the last segment is kept, so
                                    // "C:\Data\a.txt" gives "a.txt".
                                    if (Convert.ToString(dr["PlugIn"]) == "Full Image Backup")
                                        fName = Convert.ToString(dr["FullPath"]);
                                    else
                                        fName = Path.GetFileName(Convert.ToString(dr["FullPath"]));

                                    // fName_wExt keeps the path as read, before any step below
                                    // rewrites FullPath. The Hyper-V branch needs the complete
                                    // path later.
                                    fName_wExt = Convert.ToString(dr["FullPath"]);

                                    dr["FILENAME"] = Path.GetFileName(Convert.ToString(dr["FullPath"]));

                                    try
                                    {
                                        sPlugin = Convert.ToString(dr["PlugIn"]);
                                        // A row with no plugin is an ordinary file, and FullPath
                                        // is cut back to its folder. For example, "C:\Data\a.txt"
                                        // becomes "C:\Data" while FILENAME stays "a.txt".
                                        if (string.IsNullOrEmpty(sPlugin))
                                        {
                                            OldFullPath = Convert.ToString(dr["FullPath"]).Replace("\\" + fName, "");
                                            dr["FullPath"] = OldFullPath;
                                        }
                                    }
                                    catch { }
                                }
                                catch { }

                                try
                                {
                                    string sRPB_Info = "";
                                    int iRPB = 0;
                                    try
                                    {
                                        // Patch 1 adds " (B) " and Patch 2 adds " (P) " to the
                                        // size text. If neither applies, a Split value above 0, or
                                        // an "RSplit" marker, adds " (S) ". Each test runs only
                                        // while no suffix has been chosen, so Patch wins over
                                        // Split.
                                        iRPB = Convert.ToInt16(dr["Patch"]);
                                        if (iRPB == 1)
                                            sRPB_Info = " (B) ";
                                        else if (iRPB == 2)
                                            sRPB_Info = " (P) ";
                                    }
                                    catch { }

                                    try
                                    {
                                        if (string.IsNullOrEmpty(sRPB_Info))
                                        {
                                            iRPB = Convert.ToInt16(dr["Split"]);
                                            if (iRPB > 0)
                                                sRPB_Info = " (S) ";
                                        }
                                    }
                                    catch { }

                                    try
                                    {
                                        if (string.IsNullOrEmpty(sRPB_Info))
                                        {
                                            if (Convert.ToString(dr["Files"]) == "RSplit")
                                                sRPB_Info = " (S) ";
                                        }
                                    }
                                    catch { }

                                    dr["FileSize"] = Manager.FileSize(Convert.ToDouble(dr["OrigSize"])) + sRPB_Info;

                                }
                                catch (System.Exception ex) { Manager.WriteLog("Excp(BG(size)) - " + ex.Message.ToString()); }

                                sPlugin = Convert.ToString(dr["PlugIn"]);

                                // Rows with a named plugin, apart from plain "Exchange Server",
                                // get FILES set from fName and lose the extension in Filename and
                                // Fullpath. Rows marked "RSplit" under Full Image Backup or SQL
                                // Server keep their path and only take the file name from it.
                                if (!string.IsNullOrEmpty(sPlugin) && sPlugin.Trim() != "" && sPlugin != "Exchange Server")
                                {
                                    try
                                    {
                                        if (Convert.ToString(dr["PlugIn"]) == "Full Image Backup")
                                        {
                                            if (dr["FILES"].ToString() == "RSplit")
                                            {
                                                dr["Filename"] = Path.GetFileName(Convert.ToString(dr["FullPath"]));
                                                dr["Fullpath"] = dr["FullPath"];
                                            }
                                            else
                                            {
                                                // Fullpath is first set to the file name and then
                                                // overwritten a few lines down with the name
                                                // stripped of its extension.
                                                dr["Fullpath"] = dr["Filename"];
                                                dr["FILES"] = fName;
                                                string sFormat = dr["FILES"].ToString();
                                                try
                                                {
                                                    // Everything from the last dot onward is removed, so
                                                    // "D:\Images\Disk1.vhd" becomes "D:\Images\Disk1". A
                                                    // name with no dot makes LastIndexOf return -1,
                                                    // Substring throws, and the empty catch keeps the
                                                    // name whole.
                                                    sFormat = sFormat.Substring(0, sFormat.LastIndexOf("."));
                                                }
                                                catch { }
                                                dr["Filename"] = sFormat;
                                                dr["Fullpath"] = sFormat;
                                            }
                                        }
                                        else if (Convert.ToString(dr["PlugIn"]) == "SQL Server")
                                        {
                                            if (dr["FILES"].ToString() == "RSplit")
                                            {
                                                dr["Filename"] = Path.GetFileName(Convert.ToString(dr["FullPath"]));
                                                dr["Fullpath"] = dr["FullPath"];
                                            }
                                            else
                                            {
                                                dr["Fullpath"] = dr["Filename"];
                                                dr["FILES"] = fName;
                                                string sFormat = dr["FILES"].ToString();
                                                try
                                                {
                                                    sFormat = sFormat.Substring(0, sFormat.LastIndexOf("."));
                                                }
                                                catch { }
                                                dr["Filename"] = sFormat;
                                                dr["Fullpath"] = sFormat;
                                            }
                                        }
                                        else
                                        {
                                            // Every other named plugin, Hyper-V included, takes
                                            // this generic form first. The plugin-specific
                                            // branches below may then overwrite the result.
                                            dr["Fullpath"] = dr["Filename"];
                                            dr["FILES"] = fName;
                                            string sFormat = dr["FILES"].ToString();
                                            try
                                            {
                                                sFormat = sFormat.Substring(0, sFormat.LastIndexOf("."));
                                            }
                                            catch { }
                                            dr["Filename"] = sFormat;
                                            dr["Fullpath"] = sFormat;
                                        }
                                    }
                                    catch { }

                                }
                                // This second pass is chosen by plugin value and runs after the
                                // generic step above, so for the listed types it sets the final
                                // Filename and Fullpath. A plugin matching none of them is blanked
                                // at the end.
                                if (Convert.ToString(dr["PlugIn"]) == "SQL Server")
                                {
                                    try
                                    {
                                        if (dr["FILES"].ToString() != "RSplit")
                                        {
                                            try
                                            {
                                                // ".rbsqlx" is removed before ".rbsql". The other
                                                // order would turn "Sales.rbsqlx" into "Salesx". The
                                                // replacement starts from FILES, so
                                                // "C:\bk\Sales.rbsqlx" ends as "Sales" in both
                                                // Filename and Fullpath.
                                                dr["Filename"] = dr["FILES"].ToString().Replace(".rbsqlx", "");
                                            }
                                            catch { }
                                            try
                                            {
                                                dr["Filename"] = dr["Filename"].ToString().Replace(".rbsql", "");
                                            }
                                            catch { }
                                            dr["Fullpath"] = dr["Filename"].ToString();
                                        }
                                    }
                                    catch { }
                                }
                                else if (Convert.ToString(dr["PlugIn"]) == "PostgreSQL")
                                {
                                    try
                                    {
                                        dr["Fullpath"] = dr["Filename"];
                                        dr["FILES"] = dr["Filename"];
                                    }
                                    catch { }
                                }
                                else if (Convert.ToString(dr["PlugIn"]) == "Full Image Backup")
                                {
                                    try
                                    {
                                        // For non-split image rows Filename is set to Fullpath,
                                        // which by now holds the extension-less path.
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
                                        // Hyper-V rows start again from the original full path and
                                        // take as their name the segment two places after a
                                        // "hyperv" folder, compared without regard to case. For
                                        // example, "E:\Bk\HyperV\Host1\VM01\disk.vhdx" gives
                                        // "VM01". If no segment exists at that position, the
                                        // exception clears Filename. If there is no "hyperv"
                                        // segment, Filename stays the full path.
                                        dr["Fullpath"] = fName_wExt;
                                        dr["Filename"] = fName_wExt;

                                        string[] fullname = fName_wExt.Split('\\');

                                        for (int xloop = 0; xloop < fullname.Length; xloop++)
                                        {
                                            if (fullname[xloop].ToLower() == "hyperv")
                                            {
                                                dr["Filename"] = fullname[xloop + 2];
                                                break;
                                            }
                                        }
                                    }
                                    catch
                                    {
                                        dr["Filename"] = "";
                                    }
                                }
                                else if (Convert.ToString(dr["PlugIn"]) == "System State")
                                {
                                    // System State, database-level Exchange and Active Directory
                                    // rows show the plugin name itself as their file name.
                                    try
                                    {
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
                                else if (Convert.ToString(dr["PlugIn"]).Contains("Exchange Server"))         //Mail Level
                                {
                                    try
                                    {
                                        dr["FILES"] = fName;
                                        string sFormat = dr["FILES"].ToString();

                                        if (sFormat.Contains("#"))
                                            sFormat = sFormat.Substring(0, sFormat.IndexOf('#'));

                                        dr["Filename"] = sFormat;

                                        sFormat = dr["Fullpath"].ToString();
                                        // The last path segment is dropped, and the path is then
                                        // made to start at "Exchange Server". For example,
                                        // "D:\Bk\Exchange Server\User1\Inbox\m#1.msg" becomes
                                        // "Exchange Server\User1\Inbox". If that folder is absent,
                                        // IndexOf gives -1, the start becomes 0 and the path stays
                                        // whole.
                                        sFormat = sFormat.Substring(0, sFormat.LastIndexOf("\\"));
                                        sFormat = sFormat.Substring(sFormat.IndexOf("\\Exchange Server\\") + 1);
                                        dr["Fullpath"] = sFormat;
                                    }
                                    catch { }
                                }
                                else
                                    dr["PlugIn"] = "";
                            }
                            catch (System.Exception ex)
                            {
                                Manager.WriteLog("Excp(BindGrid_NEW(1)) - " + ex.Message.ToString());
                            }
                        }

                        #region -Hyper-V logic-

                        try
                        {
                            // Setting the view sort does not change row order in dtFiles.Rows, and
                            // that is the order AsEnumerable and Select below walk through.
                            dtFiles.DefaultView.Sort = "CatID ASC";

                            // CopyToDataTable throws when no Hyper-V rows exist, which sends
                            // control to the catch at the end of this region and skips all Hyper-V
                            // processing.
                            DataTable dt1 = dtFiles.AsEnumerable()
                            .Where(row => row.Field<string>("PlugIn") == "Hyperv").CopyToDataTable();

                            if (chkLatest.Checked)
                            {
                                // With Latest checked, the rows are grouped by Filename, that is
                                // the VM name, and only the last row of each group in table order
                                // is kept as the match set.
                                DataTable dt_latest = (
                                 from r in dt1.AsEnumerable()
                                 group r by r.Field<string>("Filename") into g
                                 select g.Last()).CopyToDataTable();

                                // Select returns an array of rows, so rows can be deleted inside
                                // the loop. The AcceptChanges after the loop then removes them
                                // from the table.
                                foreach (DataRow dr in dtFiles.Select("PlugIn = 'Hyperv'"))
                                {
                                    try
                                    {
                                        long lngID = Convert.ToInt32(dr["CatID"]);

                                        bool bMatch = false;
                                        try
                                        {
                                            // Field<int> throws when the CatID column is not an
                                            // int, and the catch repeats the test with long, so
                                            // either column type is matched.
                                            bMatch = dt_latest.AsEnumerable().Any(row => lngID == row.Field<int>("CatID"));
                                        }
                                        catch
                                        {
                                            bMatch = dt_latest.AsEnumerable().Any(row => lngID == row.Field<long>("CatID"));
                                        }

                                        if (!bMatch)
                                            dr.Delete();
                                        else
                                        {
                                            #region -Hyper-V -LatestOnly=ON-
                                            string sFName = dr["Filename"].ToString();
                                            string sFullname = dr["FullPath"].ToString();

                                            // Everything from the "\VMname\" segment onward is
                                            // removed from FullPath, leaving the folder that holds
                                            // the VM. If the name is not found, IndexOf gives -1,
                                            // Substring throws, and the row keeps its old values.
                                            dr["FullPath"] = sFullname.Replace(sFullname.Substring(sFullname.IndexOf("\\" + sFName + "\\")), "");

                                            if (lstHypeVCat.Count > 0)
                                            {
                                                string isDiff = "";
                                                double hyper_FileSize = 0;
                                                long hyper_FileCount = 0;

                                                // A HyperVCatID of 0, or an empty lstHypeVCat, marks
                                                // the row with "(O)" and leaves its size unchanged.
                                                long lngHypID = Convert.ToInt32(dr["HyperVCatID"]);

                                                if (lngHypID > 0)
                                                {
                                                    HyperVCatalog HypItem = lstHypeVCat.FirstOrDefault(x => x.HyperVCatID == lngHypID);

                                                    if (HypItem != null)
                                                    {
                                                        if (HypItem.IsDifferential)
                                                            isDiff = "(D)";
                                                        else
                                                            isDiff = "(F)";

                                                        // The size and file count shown are the item's own
                                                        // values plus those of the full backup named by
                                                        // FullRefID. For example, a 2 GB differential based
                                                        // on a 10 GB full shows 12 GB with "(D)". If no
                                                        // reference item is found, Find returns null, and
                                                        // the row is left as it was when the exception is
                                                        // caught.
                                                        hyper_FileSize = HypItem.Filesize +
                                                            lstHypeVCat.Find(x => x.HyperVCatID == HypItem.FullRefID).Filesize;

                                                        dr["FileSize"] = Manager.FileSize(hyper_FileSize) + isDiff;

                                                        hyper_FileCount = HypItem.FileCount +
                                                            lstHypeVCat.Find(x => x.HyperVCatID == HypItem.FullRefID).FileCount;

                                                        dr["TotalFiles"] = hyper_FileCount;

                                                        dr["OrigSize"] = hyper_FileSize.ToString();
                                                    }
                                                }
                                                else
                                                {
                                                    dr["FileSize"] = dr["FileSize"] + "(O)";
                                                }
                                            }
                                            else
                                            {
                                                dr["FileSize"] = dr["FileSize"] + "(O)";
                                            }
                                            #endregion -Hyper-V -LatestOnly=ON-
                                        }

                                    }
                                    catch (Exception ex) { }
                                }

                                dtFiles.AcceptChanges();
                            }
                            else
                            {
                                #region -Hyper-V -LatestOnly=OFF-
                                // With Latest unchecked, one row is kept for each combination of
                                // file name, HyperVCatID and SubFolder, namely the last one of
                                // each group in table order.
                                DataTable dt_eachDisk = (
                                 from s in dt1.AsEnumerable()
                                 group s by new
                                 {
                                     F = s.Field<object>("FileName"),
                                     H = s.Field<object>("HyperVCatID"),
                                     S = s.Field<object>("SubFolder")
                                 } into s
                                 select s.Last()).CopyToDataTable();

                                dt_eachDisk.DefaultView.Sort = "CatID ASC";

                                // These running totals live across the loop and are shared by all
                                // rows. Rows that are dropped add to them, and a later kept row
                                // with no HyperVCatID reports them.
                                string sLastSFolder = "";
                                double hyper_FileSize = 0;
                                long hyper_FileCount = 0;

                                foreach (DataRow dr in dtFiles.Select("PlugIn = 'Hyperv'"))
                                {
                                    try
                                    {
                                        long lngID = Convert.ToInt32(dr["CatID"]);
                                        string sSF = Convert.ToString(dr["SubFolder"]);
                                        
                                        bool bMatch = false;

                                        try
                                        {
                                            // CatID is converted to long, so the match works
                                            // whichever column type the backend uses.
                                            bMatch = dt_eachDisk.AsEnumerable().Any(row => lngID == Convert.ToInt64(row["CatID"]));
                                        }
                                        catch { }

                                        if (!bMatch)
                                        {
                                            // Index 11 is HyperVCatID in the select list order.
                                            // Dropped rows that belong to a Hyper-V catalog entry
                                            // are simply deleted. Dropped rows with no entry add
                                            // to the totals before they are deleted.
                                            if (dr[11].ToString() != "0")
                                                dr.Delete();
                                            else
                                            {
                                                // The totals restart whenever SubFolder changes
                                                // between consecutive dropped rows. For example,
                                                // dropped rows of 100 and 200 bytes in one
                                                // subfolder, followed by a kept row of 300 with no
                                                // catalog entry, show 600 bytes and 3 files.
                                                if (sSF == sLastSFolder)
                                                {
                                                    // Get each initial/BP size and file count from * s.subfolder *
                                                    hyper_FileSize = hyper_FileSize + Convert.ToDouble(dr["OrigSize"]);
                                                    hyper_FileCount = hyper_FileCount + 1;
                                                }
                                                else
                                                {
                                                    sLastSFolder = sSF;
                                                    hyper_FileCount = 1;
                                                    hyper_FileSize = Convert.ToDouble(dr["OrigSize"]);
                                                }
                                                dr.Delete();
                                            }
                                        }
                                        else
                                        {
                                            #region -Hyper-V Logic-

                                            string sFName = dr["Filename"].ToString();
                                            string sFullname = dr["FullPath"].ToString();

                                            dr["FullPath"] = sFullname.Replace(sFullname.Substring(sFullname.IndexOf("\\" + sFName + "\\")), "");

                                            if (lstHypeVCat.Count > 0)
                                            {
                                                string isDiff = "";
                                                long hyper_FileSize_1 = 0;

                                                long lngHypID = Convert.ToInt32(dr["HyperVCatID"]);
                                                if (lngHypID > 0)
                                                {
                                                    HyperVCatalog HypItem = lstHypeVCat.FirstOrDefault(x => x.HyperVCatID == lngHypID);
                                                    if (HypItem != null)
                                                    {
                                                        if (HypItem.IsDifferential)
                                                        {
                                                            isDiff = " (D)";
                                                        }
                                                        else
                                                        {
                                                            isDiff = " (F)";
                                                        }
                                                        // A kept row with a catalog entry shows only that
                                                        // entry's own size and count, unlike the Latest
                                                        // path, which adds the full reference. It also sets
                                                        // the shared file count that later rows without an
                                                        // entry add to.
                                                        hyper_FileCount = HypItem.FileCount;

                                                        hyper_FileSize_1 = HypItem.Filesize;

                                                        dr["OrigSize"] = hyper_FileSize_1.ToString();

                                                        dr["FileSize"] = Manager.FileSize(hyper_FileSize_1) + isDiff;

                                                        dr["TotalFiles"] = hyper_FileCount.ToString();
                                                    }
                                                }
                                                else
                                                {
                                                    // A row without a catalog entry adds itself to the
                                                    // running totals and shows them with "(O)". OrigSize
                                                    // and TotalFiles are stored as text.
                                                    hyper_FileCount = hyper_FileCount + 1;
                                                    hyper_FileSize = hyper_FileSize + Convert.ToDouble(dr["OrigSize"]);
                                                    dr["FileSize"] = Manager.FileSize(hyper_FileSize) + "(O)" ;
                                                    dr["OrigSize"] = hyper_FileSize.ToString();
                                                    dr["TotalFiles"] = hyper_FileCount.ToString();
                                                }
                                            }
                                            else
                                            {
                                                hyper_FileCount = hyper_FileCount + 1;
                                                hyper_FileSize = hyper_FileSize + Convert.ToDouble(dr["OrigSize"]);
                                                dr["FileSize"] = Manager.FileSize(hyper_FileSize) + "(O)";
                                                dr["OrigSize"] = hyper_FileSize.ToString();
                                                dr["TotalFiles"] = hyper_FileCount.ToString();
                                            }
                                            
                                            #endregion -Hyper-V Logic-
                                        }
                                    }
                                    catch (Exception ex) { }
                                }

                                dtFiles.AcceptChanges();
                                #endregion -Hyper-V -LatestOnly=OFF-
                            }

                        }
                        catch (Exception ex) { }
                        #endregion -Hyper-V logic-

                        try
                        {
                            Application.DoEvents();

                            // The marked count is worked out on a separate thread unless
                            // RUN_Via_SourceCode is set, in which case it runs inline and this
                            // method waits for it.
                            if (!Manager.RUN_Via_SourceCode)
                            {
                                thMain = new System.Threading.Thread(() => get_Marked_Count_Grid());
                                thMain.Start();
                            }
                            else
                                get_Marked_Count_Grid();
                        }
                        catch { }

                        Manager.WriteLog("BG 7", 4);

                        #region -bindGrid-
                        try
                        {
                            if (dtFiles.Rows.Count > 0)
                            {
                                sgFiles.Columns.Clear();
                                // The header checkbox's handler is detached before Checked is set
                                // to true, so that assignment does not run the check-all logic.
                                // The handler is attached again after the data is bound.
                                Grid_Add_Columns();
                                Add_Header_CheckBox();
                                checkboxHeader.CheckedChanged -= new EventHandler(checkboxHeader_CheckedChanged);
                                checkboxHeader.Visible = true;
                                checkboxHeader.Checked = true;
                            }
                        }
                        catch (System.Exception ex)
                        {
                            Manager.WriteLog("Excp- " + ex.Message.ToString(), 4);
                        }

                        Manager.WriteLog("BG 8", 4);

                        // AutoGenerateColumns is off, so binding uses only the columns added above
                        // and does not create one per table column.
                        sgFiles.AutoGenerateColumns = false;
                        System.Windows.Forms.Application.DoEvents();

                        Manager.WriteLog("Files count(BGN) - " + dtFiles.Rows.Count);
                        sgFiles.PageSize = Manager.Grid_PageSize;
                        try
                        {
                            Manager.WriteLog("PageSize => " + sgFiles.PageSize, 4);

                            // These indexes refer to the columns that Grid_Add_Columns added
                            // above, so a change in its order changes which columns are hidden,
                            // read-only or resized here. A missing index only logs.
                            sgFiles.Columns[1].Visible = false;
                            sgFiles.Columns[6].Visible = false;
                            sgFiles.Columns[7].Visible = false;
                            sgFiles.Columns[8].Visible = false;


                            sgFiles.Columns[0].Visible = true;
                            sgFiles.Columns[2].Visible = true;
                            sgFiles.Columns[3].Visible = true;
                            sgFiles.Columns[4].Visible = true;
                            sgFiles.Columns[5].Visible = true;

                            sgFiles.Columns[2].ReadOnly = true;
                            sgFiles.Columns[3].ReadOnly = true;
                            sgFiles.Columns[4].ReadOnly = true;
                            sgFiles.Columns[5].ReadOnly = true;

                            sgFiles.Columns[0].Width = 80;
                            sgFiles.Columns[2].Width = 320;
                            sgFiles.Columns[3].Width = 90;
                            sgFiles.Columns[4].Width = 125;

                            sgFiles.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                            sgFiles.Columns[0].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                            sgFiles.Columns[3].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                            sgFiles.Columns[3].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                            sgFiles.Columns[4].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                            sgFiles.Columns[4].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                            sgFiles.Columns[5].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleLeft;
                        }
                        catch (System.Exception ex)
                        {
                            Manager.WriteLog("Excp- " + ex.Message.ToString(), 4);
                        }
                        #endregion -bindGrid-

                        Manager.WriteLog("BG 8.2", 4);

                        //Sort datatabe by FIlename - 21-09-2012
                        DataTable dtSort = new DataTable();
                        // The view is copied into a new table in Filename order and replaces
                        // dtFiles, so the grid is bound in name order, not CatID order. Rows
                        // deleted earlier were already accepted and are not copied.
                        dtFiles.DefaultView.Sort = "[Filename] ASC";
                        dtSort = dtFiles.DefaultView.ToTable();
                        dtFiles = dtSort;
                        dtSort = null;

                        Manager.WriteLog("BG 8.3", 4);

                        // Rows left in the grid are cleared once more before the sorted table is
                        // bound.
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
                        catch (System.Exception ex)
                        {
                            Manager.WriteLog("Excp- " + ex.Message.ToString(), 4);
                        }

                        Manager.WriteLog("BG 8.4", 4);

                        Manager.WriteLog("Binding Grid(BGN)");
                        Manager.WriteLog("SG Count : " + sgFiles.Rows.Count);
                        Manager.WriteLog("BG Count : " + dtFiles.Rows.Count);
                        Manager.WriteLog("BG PageSize : " + sgFiles.PageSize);

                        if (dtFiles.Rows.Count > 0)
                        {
                            // Binding is queued on the form's thread. Both branches bind the
                            // sorted table, clear the selection, attach the header handler again
                            // and clear GridEventsInProgress. They then recount the marked files
                            // only when the count reads 0.
                            this.BeginInvoke((Action)(() =>
                            {

                                if (sgFiles.InvokeRequired)
                                {
                                    sgFiles.Invoke((MethodInvoker)(() => sgFiles.SetPagedDataSource(dtFiles, bindingNavigator1)));

                                    sgFiles.ClearSelection();

                                    checkboxHeader.CheckedChanged += new EventHandler(checkboxHeader_CheckedChanged);

                                    try
                                    {
                                        Manager.GridEventsInProgress = false;
                                        if (Counters.Files_Selected == 0)
                                            get_Marked_Count_Grid();
                                    }
                                    catch { }
                                }
                                else
                                {
                                    sgFiles.SetPagedDataSource(dtFiles, bindingNavigator1);

                                    sgFiles.ClearSelection();

                                    checkboxHeader.CheckedChanged += new EventHandler(checkboxHeader_CheckedChanged);

                                    try
                                    {
                                        Manager.GridEventsInProgress = false;
                                        if (Counters.Files_Selected == 0)
                                            get_Marked_Count_Grid();
                                    }
                                    catch { }
                                }
                            }));
                        }

                        Manager.WriteLog("BG 8.5", 4);

                        // Navigation is enabled again here, even though the binding queued just
                        // above may not have run yet.
                        Grid_Navigation_Controls_Enable(true);

                        Manager.WriteLog("BG 9", 4);
                    }
                    else
                    {
                        // An empty batch turns off search and hides the header checkbox. Nothing
                        // is bound, and the grid stays cleared.
                        txtSearchFile.Enabled = false;
                        checkboxHeader.Visible = false;
                    }

                    Manager.WriteLog("BG 10", 4);

                    try
                    {
                        // When not every row is selected, the pager handlers are attached and then
                        // run as a Next followed by a Previous, which refreshes the current page.
                        // Any earlier attachment is removed first, so one later click runs each
                        // handler once.
                        if(dtFiles.Rows.Count != Counters.Files_Selected)
                        {
                            this.BeginInvoke((Action)(() =>
                            {
                                try
                                {
                                    // Integer division of rows by page size, so 1250 rows at 500
                                    // per page give 2. A page size of 0 throws, and the exception
                                    // is logged.
                                    iCustom_GridCounter = dtFiles.Rows.Count / Manager.Grid_PageSize;
                                    bindingNavigatorMoveNextItem.Click -= new EventHandler(bindingNavigatorMoveNextItem_Click);
                                    bindingNavigatorMovePreviousItem.Click -= new EventHandler(bindingNavigatorMovePreviousItem_Click);
                                    bindingNavigatorMoveNextItem.Click +=new EventHandler(bindingNavigatorMoveNextItem_Click);
                                    bindingNavigatorMovePreviousItem.Click += new EventHandler(bindingNavigatorMovePreviousItem_Click);

                                    // The handlers are called directly, Next first and then
                                    // Previous, which moves the pager forward one page and back
                                    // again.
                                    bindingNavigatorMoveNextItem_Click(bindingNavigator1, EventArgs.Empty);
                                    bindingNavigatorMovePreviousItem_Click(bindingNavigator1, EventArgs.Empty);
                                }
                                catch (System.Exception ex)
                                {
                                    Manager.WriteLog("Excp(BindGrid_NEW(2)) - " + ex.Message.ToString());
                                }
                            }));
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Manager.WriteLog("Excp- " + ex.Message.ToString(), 4);
                    }

                    Manager.WriteLog("BG 11 - " + dtFiles.Rows.Count, 4);

                    // Both branches place the batch buttons the same way, and the NextBatch status
                    // is handled first. The placement is skipped when every row is selected. The
                    // else branch also handles ForceRestart.
                    if (Manager.Status == "GE-NextBatch")
                    {
                        Manager.WriteLog("BG-Batch-1", 4);
                        if (dtFiles.Rows.Count != Counters.Files_Selected)
                        {
                            #region -Add Batch Controls-
                            this.BeginInvoke((Action)(() =>
                            {
                                Manager.WriteLog("BG-Batch-2", 4);
                                // A batch smaller than the batch size is the last one, so Next is
                                // hidden and Previous shown. A full batch shows Next.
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
                                // Previous is hidden when the lowest CatID is below the batch
                                // size. For example, a min of 120 with a size of 500000 hides it.
                                if (btnPrevBatch.Visible && lngMinCatID < Manager.Grid_BatchSize)
                                    btnPrevBatch.Visible = false;

                                Manager.WriteLog("BG-Batch-4 - " + iGridBatch_Counter, 4);
                                // The batch counter has the final word: above 0 shows Previous,
                                // and 0 hides it. A negative counter leaves the earlier choice in
                                // place.
                                if (iGridBatch_Counter > 0)
                                    btnPrevBatch.Visible = true;
                                else if (iGridBatch_Counter == 0)
                                    btnPrevBatch.Visible = false;
                            }));
                            #endregion -Add Batch Controls-
                        }
                    }
                    else
                    {
                        #region -Add Batch Controls-
                        try
                        {
                            Manager.WriteLog("BG-Batch-1", 4);
                            if (dtFiles.Rows.Count != Counters.Files_Selected)
                            {
                                this.BeginInvoke((Action)(() =>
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
                        catch (System.Exception ex)
                        {
                            Manager.WriteLog("Excp- " + ex.Message.ToString(), 4);
                        }
                        #endregion -Add Batch Controls-

                        #region -ForceResume-

                        if (!Manager.ForceRestart)
                        {

                        }
                        else if (Manager.ForceRestart)
                        {
                            // On a forced restart the grid is enabled, and SubStatus tells that
                            // the resume can begin.
                            sgFiles.Enabled = true;
                            Manager.SubStatus = "Start ForceResume";
                        }
                        #endregion -ForceResume-
                    }

                    Manager.WriteLog("BG 12", 4);
                    this.BeginInvoke((Action)(() =>
                    {
                        // The navigator and the Previous button move left together when Next is
                        // visible, so the three sit side by side without overlapping.
                        if (btnNextBatch.Visible)
                        {
                            bindingNavigator1.Location = new System.Drawing.Point(443, 456);
                            if(btnPrevBatch.Visible)
                                btnPrevBatch.Location = new System.Drawing.Point(362, 457);
                        }
                        else
                        {
                            bindingNavigator1.Location = new System.Drawing.Point(524, 456);
                            if (btnPrevBatch.Visible)
                                btnPrevBatch.Location = new System.Drawing.Point(442, 457);
                        }

                        // Enable Next/Prev batch controls
                        if (bPrevClick || bNextClick)
                        {
                            Thread.Sleep(1000);
                            if (btnNextBatch.Visible)
                                btnNextBatch.Enabled = true;
                            if (btnPrevBatch.Visible)
                                btnPrevBatch.Enabled = true;

                            Manager.SubStatus = "NB-End";
                        }
                    }));

                    try
                    {
                        // Search is enabled only when the grid holds rows at the time this queued
                        // action runs.
                        this.BeginInvoke((Action)(() =>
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
                    catch (System.Exception ex)
                    {
                        Manager.WriteLog("Excp- " + ex.Message.ToString(), 4);
                    }

                    // Sets the SubStatus that completes the operation named by Manager.Status. For
                    // BIND-GRID and Grid Header Events, completion is only reported when
                    // bBindingGrid is false at that point.
                    if (Manager.Status == "GRID-FILTER")
                        Manager.SubStatus = "BindGrid Complete";

                    if (Manager.Status == "GE-NextBatch")
                        Manager.SubStatus = "NB-End";

                    if (Manager.Status == "BIND-GRID")
                    {
                        if(!bBindingGrid)
                            Manager.SubStatus = "BindGrid Complete";

                        this.BeginInvoke((Action)(() =>
                        {
                        }));
                    }

                    if(Manager.Status == "Grid Header Events")
                    {
                        if (!bBindingGrid)
                            Manager.SubStatus = "BindGrid Complete";
                    }
                }
                #endregion -logic to bind grid with filtered files-
            }

            catch (System.Exception ex)
            {
                // Logs any exception not handled above. The finally block does nothing, so nothing
                // is reset when the load stops early.
                Manager.WriteLog("Excp(BindGrid_NEW) - " + ex.Message.ToString());
            }
            finally
            {
                
            }
        }
    }
}
