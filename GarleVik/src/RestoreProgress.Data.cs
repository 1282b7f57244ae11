/*
 * Lets the restore window be dragged by its top panel, colours its minimise and close links on
 * hover, and reads the catalog rows still to restore. The drag handlers share isTopPanelDragged
 * and offset: a left-button press stores the gap from pointer to form corner, each move puts the
 * form at pointer plus gap, and release ends the drag. get_Data_SQL and get_Data_MDB set
 * bFetchingItemsFromDB, post a status line and return an open reader over one batch, or null after
 * logging. Closing that reader also closes its connection. Shrink_DB compacts SQL Server files and
 * caches, logging errors rather than throwing.
 */
using System;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace GarleVik
{
    public partial class RestoreProgress : Form
    {
        #region Move Form / control box
        private void pnltopPanel_MouseDown(object sender, MouseEventArgs e)
        {
            // Only the left button starts a drag; a press of any other button clears the flag.
            if (e.Button == MouseButtons.Left)
            {
                isTopPanelDragged = true;
                Point point = this.PointToScreen(new Point(e.X, e.Y));
                // Example: form at screen (250,100) and pointer at screen (300,120) give offset
                // (-50,-20); moving the pointer to (400,200) then places the form at (350,180).
                offset = new Point(this.Location.X - point.X, this.Location.Y - point.Y);
            }
            else
                isTopPanelDragged = false;
        }

        private void pnltopPanel_MouseMove(object sender, MouseEventArgs e)
        {
            if (isTopPanelDragged)
            {
                Point p = pnltopPanel.PointToScreen(new Point(e.X, e.Y));
                p.Offset(offset);
                this.Location = p;
            }
        }

        private void pnltopPanel_MouseUp(object sender, MouseEventArgs e)
        {
            // Releasing any button ends the drag, so later moves leave the form in place.
            isTopPanelDragged = false;
        }

        private void lbtnMinimize_MouseEnter(object sender, EventArgs e)
        {
            lbtnMinimize.BackColor = colors.BACK_COLOR_CONTROL_BOX_MOUSEOVER;
        }

        private void lbtnMinimize_MouseLeave(object sender, EventArgs e)
        {
            lbtnMinimize.BackColor = colors.BACK_COLOR_CONTROL_BOX_MOUSELEAVE;
        }

        private void lbtnClose_MouseEnter(object sender, EventArgs e)
        {
            lbtnClose.BackColor = colors.BACK_COLOR_CONTROL_BOX_MOUSEOVER;
        }

        private void lbtnClose_MouseLeave(object sender, EventArgs e)
        {
            lbtnClose.BackColor = colors.BACK_COLOR_CONTROL_BOX_MOUSELEAVE;
        }
        #endregion

        /// <summary>
        /// Shrinks the catalog's log and tempdb and clears the SQL Server caches before a large
        /// catalog update or query. Errors are logged and ignored.
        /// </summary>
        private void Shrink_DB()
        {
            try
            {
                Manager.WriteLog("CALLING Shrink_DB()...");
                // With bLoadCustom the text comes from getcultureText under key statusMSG3;
                // otherwise the English text is shown.
                if (bLoadCustom)
                    AddStatus(getcultureText(langfile, "GarleVik", "statusMSG3", "Shrink Database files") + "...");
                else
                    AddStatus("Shrink Database files...");
                Application.DoEvents();
                // In one batch, shrinks the RBBACKUP_log file toward 1 MB and empties the
                // server-wide clean buffer pool and plan cache. It then switches to tempdb and
                // shrinks TEMPDEV toward 1 MB.
                string sQuery = " DBCC SHRINKFILE (RBBACKUP_log, 1)  DBCC DROPCLEANBUFFERS  DBCC FREEPROCCACHE  USE TEMPDB DBCC SHRINKFILE (TEMPDEV, 1) ";
                using (SqlConnection conn = new SqlConnection(DBConn.Conn_String))
                {
                    // Timeout 0 waits without limit, since shrinking a large file can run long.
                    SqlCommand cmd = new SqlCommand(sQuery, conn) { CommandTimeout = 0 };
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
                // Clears the status line only on success; after an error the shrink message stays.
                AddStatus("");
                Application.DoEvents();
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Shrink_DB) - " + ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// One batch (Manager.Batch_Size rows) of the catalog rows marked for restore, as an open
        /// reader for Add_To_Collection (its connection closes with the reader); null on error.
        /// </summary>
        private SqlDataReader get_Data_SQL()
        {
            SqlDataReader sqlReader = null;
            try
            {
                bFetchingItemsFromDB = true;
                if (bLoadCustom)
                    AddStatus(getcultureText(langfile, "GarleVik", "statusMSG4", "Querying database, Please wait") + "...");
                else
                    AddStatus("Querying database, Please wait...");
                Manager.WriteLog("CALLING get_Data_SQL()...");
                // An empty sort defaults to [PREPSIZE] and is written back to Filters. SORT_ORDER
                // is pasted into ORDER BY as SQL text, so it must be a valid column expression.
                if (string.IsNullOrEmpty(Filters.SORT_ORDER)) Filters.SORT_ORDER = "[PREPSIZE]";
                // Without REVERSE_SPLIT the column is a constant 0, so the reader has a BBCatID
                // column either way.
                string sBBCatID = Filters.REVERSE_SPLIT ? ", C.[BBCatID] " : ", 0 AS [BBCatID] ";
                // Takes at most Batch_Size rows with Status 2, Restore 1 and RStatus below 12,
                // lowest RStatus first, so a later call sees only rows whose RStatus is still
                // under 12. OrigName joins the LongPaths256 folder and file only when LPathID is
                // positive and the long path has the same SetNameID; for example, D:\Data and
                // a.txt give D:\Data\a.txt. Otherwise OrigName is C.Filename.
                string sQuery = "SELECT TOP " + Manager.Batch_Size
                    + " C.[ID], C.DateStamp, C.SetNameID, C.Extension, C.[File], C.[Restore], C.Attributes, C.[Filename], "
                    + " C.StoreMethod, C.StoreName, C.LongPathID, C.OrigSize, C.PrepSize, C.TrfResult, C.PrepResult, C.[Patch], C.FullPFolder, "
                    + " '' AS LongPath, CASE WHEN C.LPathID > 0 AND C.SetNameID = L.SetNameID THEN (L.SourceFolder + '\\' + L.SourceFile) ELSE C.[Filename] END AS OrigName, "
                    + " L.SourceFolder, L.SourceFile, C.SubFolder, C.EncryptMethod, C.[Plugin], C.ModifiedDate, C.PatchName, C.DependentFolder, C.BackupLocation, C.LPathID, "
                    + " S.[Name] AS SetName, C.[RStatus], P.BasePatchName, C.[BitBackupModule], C.Split, C.SplitCount, P.PatchCount, "
                    + " C.CloudBackupLocation, C.S3ID, C.DBXID, C.ODID, C.GDID, C.OneDriveFileID, C.GoogleDriveFileID, C.[HyperVCatID] " + sBBCatID
                    + " FROM [Catalog] C LEFT OUTER JOIN LongPaths256 L ON C.LPathID = L.LPathID "
                    + " LEFT OUTER JOIN SetNames S ON S.[ID] = C.SetNameID "
                    + " LEFT OUTER JOIN [Patch] P ON C.SetNameID = P.SetNameID AND C.[Filename] = P.[Filename] AND P.CatalogID = C.[ID] "
                    + " WHERE (C.[Status] = 2) AND (C.[Restore] = 1) AND (C.[RStatus] < 12) ORDER BY C.[RStatus], " + Filters.SORT_ORDER;
                Manager.WriteLog("sQuery - " + sQuery);
                // The connection is not disposed here because the reader needs it open;
                // CommandBehavior.CloseConnection closes it when the reader is closed.
                SqlConnection conn = new SqlConnection(DBConn.Conn_String);
                SqlCommand cmd = new SqlCommand(sQuery, conn) { CommandTimeout = 600 };
                conn.Open();
                sqlReader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(get_Data_SQL) - " + ex.Message.ToString(), 0);
            }
            // Null after any error, so callers must check before reading.
            return sqlReader;
        }

        /// <summary>   The Access version of get_Data_SQL, over the FULLCATALOG query. </summary>
        private OleDbDataReader get_Data_MDB()
        {
            OleDbDataReader oleReader = null;
            try
            {
                bFetchingItemsFromDB = true;
                if (bLoadCustom)
                    AddStatus(getcultureText(langfile, "GarleVik", "statusMSG4", "Querying database, Please wait") + "...");
                else
                    AddStatus("Querying database, Please wait...");
                Manager.WriteLog("CALLING get_Data_MDB()...");
                string sBBCatID = Filters.REVERSE_SPLIT ? ", FC.[BBCatID] " : ", 0 AS [BBCatID] ";
                // Access form of the query: Restore is -1 because Access stores a true Yes/No as
                // -1, rows come in ID order with SORT_ORDER ignored, and SetName is empty.
                // OrigName, SourceFolder and SourceFile come from FULLCATALOG. Column order
                // differs from get_Data_SQL's, so only lookups by name line up between the two
                // readers.
                string sQuery = "SELECT TOP " + Manager.Batch_Size
                    + " FC.[ID], FC.[DateStamp], FC.[SetNameID], FC.[Extension], FC.[File], FC.[Restore], FC.[Attributes], FC.[Filename], "
                    + " FC.[StoreMethod], FC.[StoreName], FC.[LongPathID], FC.[OrigSize], FC.[PrepSize], FC.[TrfResult], FC.[PrepResult], FC.[Patch], FC.[FullPFolder], "
                    + " '' AS LongPath, FC.[OrigName], FC.[SubFolder], FC.EncryptMethod, FC.[Plugin], FC.[Split], FC.[SplitCount], [PatchCount], "
                    + " FC.[ModifiedDate], FC.[PatchName], FC.[DependentFolder], FC.[BackupLocation], FC.[LPathID], '' AS SetName, FC.[RStatus], "
                    + " P.[BasePatchName], FC.[BitBackupModule], FC.[CloudBackupLocation], FC.[S3ID], FC.[DBXID], FC.[ODID], FC.[GDID], "
                    + " FC.[OneDriveFileID], FC.[GoogleDriveFileID], FC.[SourceFolder], FC.[SourceFile], FC.[HyperVCatID] " + sBBCatID
                    + " FROM FULLCATALOG FC LEFT JOIN [Patch] P ON FC.[SetNameID] = P.[SetNameID] AND P.[CatalogID] = FC.[ID] "
                    + " WHERE FC.[Status] = 2 AND FC.[Restore] = -1 AND FC.[RStatus] < 12 ORDER BY FC.[ID];";
                Manager.WriteLog("sQuery - " + sQuery);
                OleDbConnection conn = new OleDbConnection(DBConn.Conn_String);
                // No CommandTimeout is set, so the OleDb default of 30 seconds applies.
                OleDbCommand cmd = new OleDbCommand(sQuery, conn);
                conn.Open();
                oleReader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(get_Data_MDB) - " + ex.Message.ToString(), 0);
            }
            return oleReader;
        }
    }
}
