/*
 * Rebuilds two saved queries in the catalog database. FULLCATALOG flattens every catalog record
 * with status 2 together with its set name and long source path. FCLatest reduces FULLCATALOG to
 * the newest record per original file, optionally limited to the backup set chosen in
 * cmbBackupset. Each view is dropped and recreated through set_Data, and a log line is written
 * only when set_Data returns a positive result. The SQL relies on Jet/Access functions such as
 * IIf, IsNull and First.
 */
using System;
using System.Data.Odbc;
using System.Data.OleDb;
using System.IO;
using System.Windows.Forms;

namespace FenneFen
{
    public partial class DeleteUI
    {
        private void tmrRestore_Tick(object sender, EventArgs e)
        {
            try
            {
            }
            catch (Exception Ex)
            {
                Manager.WriteLog("Excp(tmrRestore_Tick) - " + Ex.Message.ToString(), 0);
            }
        }
        /// <summary>
        /// FULLCATALOG must be built before FCLatest, because FCLatest selects from it. A failure
        /// in the first block is swallowed without any log entry, while a failure in the second
        /// block is logged.
        /// </summary>
        private void Add_Dynamic_Views()
        {
            //DP7.1.2 Dynamic VIEW Vs Dynamic Table usage here
            try
            {
                // The view is dropped before being recreated; on a first run the drop fails
                // inside set_Data, which catches it, and the view is still created.
                String Q1 = "DROP VIEW FULLCATALOG";
                if (set_Data(Q1) > 0) Manager.WriteLog("VIEW FULLCATALOG Dropped.");

                String S1 = ", 0 AS [BBCatID] ";
                // The BBCatID column is always present so that FCLatest's First([BBCatID])
                // resolves. It carries the catalog value only under REVERSE_SPLIT and is otherwise
                // the constant 0.
                if (Filters.REVERSE_SPLIT)
                    S1 = ", [Catalog].[BBCatID] ";
                // The RIGHT JOIN keeps catalog rows that have no LongPaths256 match. For those
                // rows the joined path is Null, because Access + propagates Null, so OrigName
                // falls back to Filename. The INNER JOIN to SetNames drops catalog rows whose
                // SetNameID has no matching set.
                Q1 = "SELECT [Catalog].[ID], [Catalog].[DateStamp], [Catalog].[SetNameID], [Catalog].[Extension], [Catalog].[File], [Catalog].[Delete], [Catalog].[Status], [Catalog].[RStatus], " +
                    " [Catalog].[Attributes], [Catalog].[Filename], [Catalog].[StoreMethod], [Catalog].[StoreName], [Catalog].[LongPathID], [Catalog].[OrigSize], [Catalog].[PrepSize], " +
                    " [Catalog].[TrfResult], [Catalog].[PrepResult], [Catalog].[Patch], [Catalog].[FullPFolder], " +
                    " IIf(IsNull(LongPaths256.[SourceFolder] + '\\' + LongPaths256.[SourceFile]), [Filename], LongPaths256.[SourceFolder] + '\\' + LongPaths256.[SourceFile]) AS OrigName, " +
                    " SetNames.[Name] AS SetName, [Catalog].[SubFolder], [Catalog].[EncryptMethod], [Catalog].[Plugin], [Catalog].[ModifiedDate], [Catalog].[PatchName], [Catalog].[DependentFolder], [Catalog].[DependentSN], " +
                    " [Catalog].[BackupLocation], [Catalog].[LPathID], [Catalog].[FileIndex], [Catalog].[BitBackupModule], [Catalog].[CloudBackupLocation], [Catalog].[S3ID], [Catalog].[DBXID], [Catalog].[ODID], " +
                    " [Catalog].[GDID], [Catalog].[OneDriveFileID], [Catalog].[GoogleDriveFileID], [Catalog].[SplitCount], [Catalog].[Split], LongPaths256.[SourceFolder], LongPaths256.[SourceFile], " +
                    " [Catalog].[HyperVCatID] " + S1 +
                    " FROM SetNames " +
                    " INNER JOIN(LongPaths256 RIGHT JOIN[Catalog] ON LongPaths256.[LPathID] = [Catalog].[LPathID]) " +
                    " ON SetNames.[ID] = [Catalog].[SetNameID] " +
                    " WHERE [Catalog].[Status] = 2";

                Q1 = "CREATE VIEW FULLCATALOG AS " + Q1;
                if (set_Data(Q1) > 0) Manager.WriteLog("VIEW FULLCATALOG Created.");
            }
            catch { }

            try
            {
                String SQLQ = "DROP VIEW FCLatest";
                if (set_Data(SQLQ) > 0) Manager.WriteLog("VIEW FCLatest Dropped.");

                // The comparison is case-sensitive on the trimmed text. Any other selection
                // converts SelectedValue to Int16; a null or out-of-range value throws into the
                // catch below after FCLatest has already been dropped, so the view stays absent.
                if (cmbBackupset.Text.Trim() == "All")
                    Manager.SetNameID = 0;
                else
                    Manager.SetNameID = Convert.ToInt16(cmbBackupset.SelectedValue);

                String SQLQ1 = "FC.";

                // Grouping decides what counts as one file. With all sets shown, rows group by
                // OrigName, LPathID and HyperVCatID, so the same file backed up in different sets
                // collapses to a single latest row; with a set chosen, grouping stays per set.
                String Cond = " GROUP BY " + SQLQ1 + "[OrigName], " + SQLQ1 + "[SetNameID], " + SQLQ1 + "[LPathID] ";
                if (Manager.SetNameID == 0)
                    Cond = " GROUP BY " + SQLQ1 + "[OrigName], " + SQLQ1 + "[LPathID], " + SQLQ1 + "[HyperVCatID] ";

                // For example, SetNameID 3 gives "AND FC.[SetNameID] = 3 GROUP BY FC.[OrigName],
                // FC.[SetNameID], FC.[LPathID] , FC.[SetNameID]". A negative value matches neither
                // branch, so no set filter is added.
                if (Manager.SetNameID > 0)
                    Cond = "AND " + SQLQ1 + "[SetNameID] = " + Manager.SetNameID + Cond + ", " + SQLQ1 + "[SetNameID]";

                // Only each group's latest record (its highest ID) is read, so Max and First
                // take every column from that one catalog record.
                SQLQ = "SELECT Max(" + SQLQ1 + "[DateStamp]) AS [DateStamp], Max(" + SQLQ1 + "[ID]) AS [ID], First(" + SQLQ1 + "[OrigName]) AS [OrigName], " +
                    " First(" + SQLQ1 + "[SetNameID]) as [SetNameID], First(" + SQLQ1 + "[Extension]) as [Extension], First(" + SQLQ1 + "[File]) as [File], First(" + SQLQ1 + "[Delete]) as [Delete], " +
                    " First(" + SQLQ1 + "[Status]) as [Status], First(" + SQLQ1 + "[Attributes]) as [Attributes], First(" + SQLQ1 + "[Filename]) as [Filename], " +
                    " First(" + SQLQ1 + "[StoreMethod]) as [StoreMethod], First(" + SQLQ1 + "[StoreName]) as [StoreName], First(" + SQLQ1 + "[LongPathID]) as [LongPathID], " +
                    " First(" + SQLQ1 + "[OrigSize]) as [OrigSize], First(" + SQLQ1 + "[PrepSize]) as [PrepSize], First(" + SQLQ1 + "[Patch]) as [Patch], First(" + SQLQ1 + "[FullPFolder]) as [FullPFolder], " +
                    " First(" + SQLQ1 + "[SubFolder]) as [SubFolder], First(" + SQLQ1 + "[EncryptMethod]) as [EncryptMethod], First(" + SQLQ1 + "[Plugin]) as [Plugin], First(" + SQLQ1 + "[PatchName]) as [PatchName], " +
                    " First(" + SQLQ1 + "[DependentFolder]) as [DependentFolder], First(" + SQLQ1 + "[BackupLocation]) as [BackupLocation], First(" + SQLQ1 + "[LPathID]) as [LPathID], " +
                    " First(" + SQLQ1 + "[BitBackupModule]) as [BitBackupModule], First(" + SQLQ1 + "[CloudBackupLocation]) as [CloudBackupLocation], First(" + SQLQ1 + "[S3ID]) as [S3ID], First(" + SQLQ1 + "[DBXID]) as [DBXID], " +
                    " First(" + SQLQ1 + "[ODID]) as [ODID], First(" + SQLQ1 + "[GDID]) as [GDID], First(" + SQLQ1 + "[OneDriveFileID]) as [OneDriveFileID], First(" + SQLQ1 + "[GoogleDriveFileID]) " +
                    " as [GoogleDriveFileID], First(" + SQLQ1 + "[SplitCount]) as [SplitCount], First(" + SQLQ1 + "[Split]) as [Split], First(" + SQLQ1 + "[BBCatID]) as [BBCatID], " +
                    " First(" + SQLQ1 + "[HyperVCatID]) as [HyperVCatID] " +
                    " FROM FullCatalog FC " +
                    " WHERE " + SQLQ1 + "[Status] = 2 AND " + SQLQ1 + "[ID] IN (SELECT Max(F2.[ID]) FROM FullCatalog F2 WHERE F2.[Status] = 2 " + Cond.Replace(SQLQ1, "F2.") + ") " + Cond;

                // The subquery reuses Cond with every "FC." prefix rewritten to "F2.", so it takes
                // the Max ID of each group under the same filter. The outer WHERE then keeps only
                // those IDs and groups them again with Cond.
                SQLQ = "CREATE VIEW FCLatest AS " + SQLQ;
                if (set_Data(SQLQ) > 0) Manager.WriteLog("VIEW FCLatest Created.");

            }
            catch (Exception Ex)
            {
                Manager.WriteLog("Excp(Add_Dynamic_Views) - " + Ex.Message.ToString());
            }
        }
    }
}
