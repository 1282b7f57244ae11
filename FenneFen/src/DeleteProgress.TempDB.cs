/*
 * Stages catalog rows marked for deletion ([DELETE] = 1, [STATUS] = 2) into numbered SQL Server
 * databases and tables, records each staged table in the [DTemp] tracking table, and starts work
 * on the first one. Add_Data_To_TempDB drives both paths: a fresh run prepares schema, drops
 * earlier staging databases, then copies batches in ID order until the highest marked ID is
 * staged; a resume reloads [DTemp] and rebuilds progress counters. The counters, lngMaxCatID and
 * the sTempDB name prefixes are shared fields of the form and are read by UpdatingIndex. The
 * schema helpers must run before any batch is copied, because each staged table clones the layout
 * of [DCatalogDflt].
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Threading;
using System.Data;
using System.Net.Sockets;
using System.Linq;

namespace FenneFen
{
    public partial class DeleteProgress : Form
    {
        /// <summary>
        /// Chooses between a fresh staging run and a resume based on
        /// Filters.MULTICORE_UPDATE_TEMPDB_DONE, and writes its progress markers to the resume INI
        /// through Update_ResumeDeleteINI so a later run can tell where it stopped. Every failure
        /// is caught and logged, and none is rethrown to the caller.
        /// </summary>
        void Add_Data_To_TempDB()
        {
            string sQry = "";
            try
            {
                Manager.WriteLog("Add_Data_To_TempDB - START - " + Filters.MULTICORE_UPDATE_TEMPDB_DONE.ToString());

                if (Filters.MULTICORE_UPDATE_TEMPDB_DONE == false)
                {
                    // Writes "Start" before anything is changed, so an interrupted run leaves a
                    // marker that the staging had begun.
                    Update_ResumeDeleteINI("UpdateTempDB", "Start");

                    // [DCatalogDflt] must exist before the loop, because every staged table is
                    // cloned from it with SELECT INTO. Failures here are only logged, and staging
                    // still goes on.
                    try
                    {
                        Add_Dynamic_Table("DCatalogDflt");
                        Add_Dynamic_Columns();
                        Add_Dynamic_Table("DTemp");
                    }
                    catch (System.Exception ex)
                    {
                        Manager.WriteLog("Excp(Add_Data_To_TempDB) - " + ex.Message.ToString(), Manager.Mode.FullDebugView);
                    }

                    // Cleanup runs only while the table counter is still 0, as on a fresh start.
                    // Every database named in [DTemp] is dropped, then [DTemp] is emptied and its
                    // identity is reseeded, so the next inserted row gets SNo 1 again. Later code
                    // matches tables to CURRENT_DB_NUMBER through that SNo.
                    if (iTempDBTableCounter == 0 && iTempDBTableCounter == 0)
                    {
                        sQry = "SELECT Distinct(DBName) FROM [DTemp]";
                        DataTable dtMaxID = get_Data(sQry);
                        if (dtMaxID != null)
                        {
                            if (dtMaxID.Rows.Count > 0)
                            {
                                for (int i = 0; i < dtMaxID.Rows.Count; i++)
                                {
                                    try
                                    {
                                        string sDBName = Convert.ToString(dtMaxID.Rows[i]["DBName"]);
                                        if (string.IsNullOrEmpty(sDBName) == false)
                                        {
                                            // IF EXISTS keeps the drop harmless when the database
                                            // is already gone. The empty catch lets the remaining
                                            // names still be dropped when one of them fails.
                                            sQry = "IF EXISTS(SELECT * FROM SYS.DATABASES  WHERE [NAME] = '" + sDBName + "') DROP DATABASE " + sDBName;
                                            iCount = set_Data(sQry);
                                        }
                                    }
                                    catch
                                    { }
                                }
                            }
                        }
                        sQry = "DELETE FROM [DTemp]";
                        iCount = set_Data(sQry);
                        sQry = "DBCC CHECKIDENT ('[DTemp]', RESEED, 0)";
                        iCount = set_Data(sQry);
                    }

                    // This is the stop target for the loop below. It is the highest ID of all rows
                    // marked for deletion with STATUS 2, the same rows the batches copy.
                    sQry = "SELECT MAX([ID]) AS MaxCID FROM [RBBACKUP].dbo.[Catalog] WHERE [DELETE] = 1 AND [STATUS] = 2";
                    DataTable dtMaxCID = get_Data(sQry);
                    if (dtMaxCID != null)
                    {
                        if (dtMaxCID.Rows.Count > 0)
                        {
                            // A NULL MAX (no such rows marked for deletion) makes Convert.ToInt32 throw
                            // into the outer catch, so nothing is staged.
                            lngMaxCatID_MainDB = Convert.ToInt32(dtMaxCID.Rows[0]["MaxCID"]);
                        }
                    }
               
                    // Saves the stop target in the resume INI so it is available after a restart.
                    Update_ResumeDeleteINI("lngMaxCatID_MainDB", lngMaxCatID_MainDB.ToString());

                    // lngMaxCatID moves forward only at the MAX([ID]) read after each batch, so
                    // the loop ends once a staged table's highest ID equals the main catalog's
                    // highest marked ID. For example, with a target of 12000 the loop stops after
                    // the batch whose last row has ID 12000.
                    while (lngMaxCatID_MainDB != lngMaxCatID)
                    {
                        Manager.WriteLog("TempDBCounter - " + iTempDBCounter);
                        Manager.WriteLog("TempDBTableCounter - " + iTempDBTableCounter);

                        Update_ResumeDeleteINI("UpdateTempDB", "InProgress");
                        // A new database is created for the first table and whenever the table
                        // counter passes 80. Tables 1 to 80 go into database 1; at table 81 the
                        // database counter becomes 2 and the table counter goes back to 1.
                        if (iTempDBTableCounter == 0 || iTempDBTableCounter > 80)
                        {
                            iTempDBCounter += 1;

                            // Drops any database left over with the same name, so the CREATE
                            // DATABASE that follows does not fail on an existing name.
                            sQry = "IF EXISTS(SELECT * FROM SYS.DATABASES  WHERE [NAME] = '" + sTempDBName + iTempDBCounter + "') DROP DATABASE " + sTempDBName + iTempDBCounter;
                            Manager.WriteLog("SQLTDB => sQuery - " + sQry);
                            iCount = set_Data(sQry);
                            Manager.WriteLog("SQLTDB => Status - " + iCount);

                            sQry = "CREATE DATABASE " + sTempDBName + iTempDBCounter;
                            iCount = set_Data(sQry);
                            Manager.WriteLog("TempDB added - " + sTempDBName + iTempDBCounter);

                            iTempDBTableCounter = 1;
                        }

                        // WHERE 1 = 2 returns no rows, so this only copies the column layout of
                        // [DCatalogDflt] into an empty staged table. The column list of the INSERT
                        // below must stay in that same order.
                        sQry = "SELECT * INTO " + sTempDBName + iTempDBCounter + ".dbo." + sTempDBTableName + iTempDBTableCounter + " FROM RBBACKUP.dbo.[DCatalogDflt] WHERE 1 = 2";
                        iCount = set_Data(sQry);
                        Manager.WriteLog("Table added - " + sTempDBName + iTempDBCounter + ".dbo." + sTempDBTableName + iTempDBTableCounter);
                        // Registers the staged table in [DTemp] with zero range, count and size
                        // values and Status 1. With no column list, the nine values fill every
                        // column except the identity SNo, in table order: DBName, TableName,
                        // ID_From, ID_To, RecordsCount, RecordsSize, DeletedCount, DeletedSize,
                        // Status.
                        sQry = "INSERT INTO [RBBACKUP].dbo.[DTemp] VALUES('" + sTempDBName + iTempDBCounter + "', '" + sTempDBTableName + iTempDBTableCounter + "', 0, 0, 0, 0, 0, 0, 1)";
                        iCount = set_Data(sQry);

                        iTempDBBatchCounter = iTempDBBatchSize;
                        // The very first staged table gets a batch of 5000 rows, or
                        // OverrideBatchCount when that is positive. Every later table uses
                        // iTempDBBatchSize.
                        if (iTempDBCounter == 1 && iTempDBTableCounter == 1)
                        {
                            iTempDBBatchCounter = 5000;
                            if (OverrideBatchCount > 0) iTempDBBatchCounter = OverrideBatchCount;
                        }
                        else iTempDBBatchCounter = iTempDBBatchSize;

                        // Keeps the column count equal to [DCatalogDflt], whose last column is
                        // BBCatID. It carries the catalog's real BBCatID only when
                        // Filters.REVERSE_SPLIT is set, and 0 otherwise.
                        string sBBCatID = ", 0 AS [BBCatID] ";
                        if (Filters.REVERSE_SPLIT) sBBCatID = ", C.[BBCatID] ";

                        // Pages through the catalog by key: TOP n rows with ID above the last
                        // staged ID, ordered by ID. For example, if the first batch ends at ID
                        // 5200, the next batch starts after 5200. OrigName comes from the
                        // long-path source folder and file when LPathID > 0 and the set matches,
                        // otherwise from Filename. The LEFT JOINs keep catalog rows that have no
                        // path or patch row, and RStatus is staged as 0.
                        sQry = " USE MASTER; INSERT INTO " + sTempDBName + iTempDBCounter + ".dbo." + sTempDBTableName + iTempDBTableCounter + " SELECT TOP " + iTempDBBatchCounter + " C.[ID], C.[SetNameID], C.[Extension], C.[SubFolder], C.[File], C.[Filename], C.[LPathID], C.[LongPathID],  "
                            + " CASE WHEN C.LPathID > 0 AND C.SetNameID = L.SetNameID THEN  (L.SourceFolder + '\\' + L.SourceFile)   ELSE C.[Filename] END AS OrigName,  C.StoreMethod, C.[StoreName], C.[EncryptMethod], C.[Attributes],  "
                            + " C.[Patch], C.[FullPFolder], C.[PatchName], P.[BasePatchName], C.[DependentFolder], C.[BitBackupModule], C.[Split], C.[SplitCount], "
                            + " C.[PlugIn], 0 AS [RStatus],  C.[OrigSize], C.[PrepSize], "
                            + " C.[BackupLocation], C.[CloudBackupLocation], C.[S3ID], C.[DBXID], C.[ODID], C.[GDID], C.[OneDriveFileID], C.[GoogleDriveFileID]  " + sBBCatID
                            + " FROM [RBBACKUP].dbo.[Catalog] C LEFT OUTER JOIN [RBBACKUP].dbo.LongPaths256 L ON C.LPathID = L.LPathID " 
                            + " LEFT OUTER JOIN [RBBACKUP].dbo.SetNames S ON S.[ID] = C.SetNameID " 
                            + " LEFT OUTER JOIN [RBBACKUP].dbo.[Patch] P ON C.SetNameID = P.SetNameID AND P.CatalogID = C.[ID] " 
                            + " WHERE C.[DELETE] = 1 AND C.[STATUS] = 2 AND C.[ID] > "
                            + lngMaxCatID + " ORDER BY C.[ID] ";

                        iCount = set_Data(sQry);
                        Manager.WriteLog("sQuery - " + sQry);
                        Manager.WriteLog("Records Count - " + iCount + "(" + sTempDBName + iTempDBCounter + ".dbo." + sTempDBTableName + iTempDBTableCounter + ")");

                        Update_ResumeDeleteINI("UpdateTempDB", "InProgress");

                        // Builds the ID index on the table just filled. UpdatingIndex reads the
                        // same counters, so it has to run before iTempDBTableCounter is
                        // incremented.
                        UpdatingIndex();

                        try
                        {
                            // Reads the ID range, row count and total size of the staged table,
                            // both to fill its [DTemp] row and to advance lngMaxCatID. If
                            // SUM(OrigSize) is NULL, Convert.ToInt64 throws after lngMaxCatID has
                            // already been set, so the loop moves on but this [DTemp] row keeps
                            // its zeros.
                            sQry = "SELECT MIN([ID]) AS MinCatID, MAX([ID]) AS MaxCatID, COUNT(*) AS RecordsCount, SUM(OrigSize) AS RecordsSize  FROM " + sTempDBName + iTempDBCounter + ".dbo." + sTempDBTableName + iTempDBTableCounter + "";
                            DataTable dtMaxID = get_Data(sQry);
                            if (dtMaxID != null)
                            {
                                Manager.WriteLog("dtMaxID => " + dtMaxID.Rows.Count.ToString(), Manager.Mode.DetailedLog);
                                if (dtMaxID.Rows.Count > 0)
                                {
                                    lngMinCatID = Convert.ToInt64(dtMaxID.Rows[0]["MinCatID"]);
                                    lngMaxCatID = Convert.ToInt64(dtMaxID.Rows[0]["MaxCatID"]);
                                    lngRecordsCount = Convert.ToInt64(dtMaxID.Rows[0]["RecordsCount"]);
                                    lngRecordsSize = Convert.ToInt64(dtMaxID.Rows[0]["RecordsSize"]);

                                    // The Status written back is 1 in both cases, which is the
                                    // value the start and resume paths look for when choosing a
                                    // table to process.
                                    int iStep = 1;
                                    if (iTempDBCounter == 1 && iTempDBTableCounter == 1) iStep = 1;
                                    
                                    try
                                    {
                                        sQry = "UPDATE [RBBACKUP].dbo.[DTemp] SET [ID_From] = " + lngMinCatID + ", [ID_To] = " + lngMaxCatID + ", [RecordsCount] = " + lngRecordsCount + ", [RecordsSize] = " + lngRecordsSize + ", [Status] = " + iStep
                                        + " WHERE [DBName] = '" + sTempDBName + iTempDBCounter + "' AND [TableName] = '" + sTempDBTableName + iTempDBTableCounter + "'";
                                        iCount = set_Data(sQry);
                                    }
                                    catch (Exception ex)
                                    {
                                        Manager.WriteLog("Excp(Add_Data_To_TempDB) - " + ex.Message.ToString(), Manager.Mode.FullDebugView);
                                    }
                                }
                            }
                            Manager.WriteLog("lngMaxCatID => " + lngMaxCatID);
                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp(Add_Data_To_TempDB) - " + ex.Message.ToString(), Manager.Mode.FullDebugView);
                        }
                        // Processing starts right after the first table is staged, while the loop
                        // goes on copying later batches. get_RTemp_Info is called before
                        // Manager.lstDTemp is searched for the first entry with Status 1, and that
                        // entry's SNo becomes CURRENT_DB_NUMBER.
                        if (iTempDBCounter == 1 && iTempDBTableCounter == 1)
                        {
                            get_RTemp_Info();

                            DTemp Curr_Item = Manager.lstDTemp.FirstOrDefault(obj => obj.Status == 1);
                            CURRENT_DB_NUMBER = Curr_Item.SNo;

                            if (Manager.RUN_Via_SourceCode == false)
                            {
                                // Runs on its own thread with Filters.MAX_STACK_SIZE, so the
                                // staging loop continues. When Manager.RUN_Via_SourceCode is set,
                                // the same call runs inline and blocks the loop until it returns.
                                thMain = new Thread(() => AppendList(getData_TempDB(Curr_Item, false)), Filters.MAX_STACK_SIZE);
                                thMain.Start();
                            }
                            else AppendList(getData_TempDB(Curr_Item, false));
                        }

                        // Counts up after every table, so when the loop ends the counter is one
                        // past the last table created, and that is the value saved below.
                        iTempDBTableCounter += 1;
                    }

                    // Marks staging as finished and stores the final database and table counters
                    // for a later resume.
                    Update_ResumeDeleteINI("UpdateTempDB", "End");
                    Update_ResumeDeleteINI("DB_Counter_Max", iTempDBCounter.ToString());
                    Update_ResumeDeleteINI("Table_Counter_Max", iTempDBTableCounter.ToString());

                    Manager.WriteLog("TempDBCounter - " + iTempDBCounter);
                    Manager.WriteLog("TempDBTableCounter - " + iTempDBTableCounter);

                    Manager.WriteLog("Add_Data_To_TempDB - END");

                }
                else
                {
                    // Resume path: the progress counters are rebuilt from [DTemp] and the
                    // per-table RStatus counts instead of restaging anything.
                    Manager.WriteLog("Multicore TempDB update done - Resume routine..." + Counters.RES_Restore_Done_Count, Manager.Mode.DetailedLog);
                    get_RTemp_Info();
                    if (Manager.lstDTemp.Count > 0)
                    {
                        // Selected totals are filled from the staged row counts and sizes only
                        // when they have not been set yet.
                        if (Counters.Files_Selected == 0)
                        {
                            Counters.Files_Selected = Manager.lstDTemp.Sum(x => x.RecordsCount);
                            Counters.Bytes_Selected = Manager.lstDTemp.Sum(x => x.RecordsSize);
                        }

                        // DeletedCount and DeletedSize summed over all [DTemp] rows give the work
                        // already recorded as done.
                        long lngFilesCount = Manager.lstDTemp.Sum(x => x.DeletedCount);
                        long lngBytesCount = Manager.lstDTemp.Sum(x => x.DeletedSize);

                        Manager.WriteLog("Files_Selected - " + Counters.Files_Selected, Manager.Mode.DetailedLog);
                        Manager.WriteLog("Bytes_Selected - " + Counters.Bytes_Selected, Manager.Mode.DetailedLog);

                        // Resumed progress is taken over only while it differs from the selected
                        // total. For example, with 10000 selected and 10000 recorded as deleted,
                        // the counters stay as they are and only the count is logged.
                        if (Counters.Files_Selected != lngFilesCount)
                        {
                            Counters.RES_Restore_Done_Count = lngFilesCount;
                            Counters.RES_Bytes_Restored = lngBytesCount;
                        }
                        else Manager.WriteLog("lngFilesCount - " + lngFilesCount, Manager.Mode.DetailedLog);

                        Manager.WriteLog("RES_Restore_Done_Count - " + Counters.RES_Restore_Done_Count, Manager.Mode.DetailedLog);
                        Manager.WriteLog("RES_Bytes_Restored - " + Counters.RES_Bytes_Restored, Manager.Mode.DetailedLog);
                        Manager.WriteLog("Elapsed : " + Format_Time(Counters.RES_ElapsedTime + sw.Elapsed), Manager.Mode.DetailedLog);

                        Counters.Batch_Count = Counters.Restore_Done_Count;

                        // In normal mode, work resumes on the current staged table. In retry mode,
                        // MoveToNextBatch(0) is called instead.
                        if (Counters.RETRY_FAILED_ROUTINE == false)
                        {
                            // The first [DTemp] entry still at Status 1 with a positive SNo is the
                            // table to resume. If there is none, every table has been handled.
                            DTemp Curr_Item = Manager.lstDTemp.FirstOrDefault(obj => obj.Status == 1 && obj.SNo > 0);
                            if (Curr_Item != null)
                            {
                                // Adds the rows of the current staged table that already have
                                // RStatus 12 to the resumed totals. For example, 300 such rows
                                // with 1,200,000 bytes raise the done count by 300 and the bytes
                                // by 1,200,000.
                                DataTable dtMaxID = get_Count_TempDB(Curr_Item);
                                if (dtMaxID != null)
                                {
                                    if (dtMaxID.Rows.Count > 0)
                                    {
                                        // Convert.ToString turns a DBNull into an empty string, so
                                        // a NULL result skips the update and does not throw.
                                        // SuccSize is NULL when no row matches.
                                        string sTempMax = Convert.ToString(dtMaxID.Rows[0]["SuccCount"]);
                                        if (string.IsNullOrEmpty(sTempMax) == false)
                                        {
                                            long lngSuccCount = Convert.ToInt64(sTempMax);
                                            long lngSuccSize = 0;

                                            if (lngSuccCount > 0)
                                            {
                                                Manager.WriteLog("ADT=> lngSuccCount => " + lngSuccCount);
                                                Counters.RES_Restore_Done_Count += lngSuccCount;
                                                sTempMax = Convert.ToString(dtMaxID.Rows[0]["SuccSize"]);
                                                if (string.IsNullOrEmpty(sTempMax) == false) lngSuccSize = Convert.ToInt64(sTempMax);
                                                if (lngSuccSize > 0) Counters.RES_Bytes_Restored += lngSuccSize;
                                            }
                                        }
                                    }
                                }
                                if (Manager.RUN_Via_SourceCode == false)
                                {
                                    CURRENT_DB_NUMBER = Curr_Item.SNo;
                                    Manager.WriteLog("CURRENT_DB_NUMBER - " + CURRENT_DB_NUMBER);
                                    thMain = new Thread(() => AppendList(getData_TempDB(Curr_Item, false)), Filters.MAX_STACK_SIZE);
                                    thMain.Start();
                                }
                                else AppendList(getData_TempDB(Curr_Item, false));
                            }
                            else
                            {
                                // With no table left to process, the errors are what was selected
                                // minus what was done. For example, 10000 − (0 + 9950) gives 50.
                                Counters.Restore_Error_Count = Counters.Files_Selected - (Counters.Restore_Done_Count + Counters.RES_Restore_Done_Count);
                                Manager.WriteLog("Restore_Error_Count(LB) => " + Counters.Restore_Error_Count.ToString());
                                bFetchingItemsFromDB = false;
                            }
                        }
                        else
                        {
                            MoveToNextBatch(0);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Manager.WriteLog("Excp(Add_Data_To_TempDB) - " + ex.Message.ToString(), Manager.Mode.FullDebugView);
            }
        }

        /// <summary>
        /// Probes the table with SELECT TOP 1 and treats a null result from get_Data as "table
        /// missing". Only then does it build a CREATE TABLE, and only for the SQL type and the
        /// names DCatalogDflt and DTemp; for any other type or name no statement is built. The
        /// [DCatalogDflt] column order must match the batch INSERT, and the [DTemp] order must
        /// match its nine-value INSERT.
        /// </summary>
        void Add_Dynamic_Table(string sTableName)
        {
            DataTable dTable = new DataTable();
            try
            {
                Manager.WriteLog("Calling Add_Dynamic_Table()...");
                string strQuery = "SELECT TOP 1 * FROM [RBBACKUP].[dbo].[" + sTableName + "]";
                dTable = get_Data(strQuery);
                if (dTable == null)
                {
                    string sQry = "";
                    if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                    {
                        if (sTableName == "DCatalogDflt")
                        {
                            sQry = "CREATE TABLE [RBBACKUP].[dbo].[DCatalogDflt](" +
                            "[ID] [bigint] NOT NULL," +
                            "[SetNameID] [int] NOT NULL," +
                            "[Extension] [varchar](15) NULL," +
                            "[SubFolder] [varchar](15) NULL," +
                            "[File] [nvarchar](255) NULL," +
                            "[Filename] [nvarchar](255) NULL," +
                            "[LPathID] [bigint] NULL," +
                            "[LongPathID] [bigint] NULL," +
                            "[OrigName] [nvarchar](Max) NULL," +
                            "[StoreMethod] [int] NULL," +
                            "[StoreName] [varchar](255) NULL," +
                            "[EncryptMethod] [int] NULL," +
                            "[Attributes] [nvarchar](255) NULL," +
                            "[Patch] [bigint] NULL," +
                            "[FullPFolder] [varchar](15) NULL," +
                            "[PatchName] [nvarchar](255) NULL," +
                            "[BasePatchName] [nvarchar](Max) NULL," +
                            "[DependentFolder] [varchar](15) NULL," +
                            "[BitBackupModule] [int] NULL," +
                            "[Split] [bit] NULL," +
                            "[SplitCount] [int] NULL," +
                            "[Plugin] [varchar](255) NULL," +
                            "[RStatus] [int] NULL," +
                            "[OrigSize] [bigint] NULL," +
                            "[PrepSize] [bigint] NULL," +
                            "[BackupLocation] [varchar](4) NULL," +
                            "[CloudBackupLocation] [varchar](50) NULL," +
                            "[S3ID] [int] NULL," +
                            "[DBXID] [int] NULL," +
                            "[ODID] [int] NULL," +
                            "[GDID] [int] NULL," +
                            "[OneDriveFileID] [nvarchar](255) NULL," +
                            "[GoogleDriveFileID] [nvarchar](255) NULL," +
                            "[BBCatID] [bigint] NULL" +
                            ") ON [PRIMARY]";
                        }
                        else if (sTableName == "DTemp")
                        {
                            sQry = "CREATE TABLE [RBBACKUP].[dbo].[DTemp](" +
                            "[SNo] [bigint] IDENTITY(1,1) NOT NULL," +
                            "[DBName] [varchar](50) NULL," +
                            "[TableName] [varchar](50) NULL, " +
                            "[ID_From] [bigint] NULL," +
                            "[ID_To] [bigint] NULL, " +
                            "[RecordsCount] [bigint] NULL, " +
                            "[RecordsSize] [bigint] NULL, " +
                            "[DeletedCount] [bigint] NULL, " +
                            "[DeletedSize] [bigint] NULL, " +
                            "[Status] [int] NULL" +
                            ") ON [PRIMARY]";
                        }
                    }
                    if (set_Data(sQry) > 0)
                    {
                        Manager.WriteLog(sTableName + "Table added sucessfully.", Manager.Mode.AlertAndCompleteLog);
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Add_Dynamic_Table) - " + ex.Message.ToString());
            }
            dTable = null;
        }
        /// <summary>
        /// Brings older databases up to the columns the staging and resume code reads. On SQL
        /// Server it first retypes the [RCatalogDflt] columns, then adds any missing columns to
        /// [SETNAMES], [CATALOG], [Split_Data] and [RCatalogDflt]. On other database types it adds
        /// a smaller set using Number, Text and YesNo type names.
        /// </summary>
        void Add_Dynamic_Columns()
        {
            try
            {
                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                {
                    Alter_Column("[RCatalogDflt]", "Extension", "varchar(15)");
                    Alter_Column("[RCatalogDflt]", "LongPathID", "bigint");
                    Alter_Column("[RCatalogDflt]", "OrigName", "nvarchar(MAX)");
                    Alter_Column("[RCatalogDflt]", "BasePatchName", "nvarchar(MAX)");
                    Alter_Column("[RCatalogDflt]", "BBCatID", "bigint");

                    //SetNames table
                    Add_Missing_Columns("[SETNAMES]", "RStatus", "int", "NIL", 0);
                    Add_Missing_Columns("[SETNAMES]", "PType", "int", "NIL", 0);

                    //Catalog table
                    Add_Missing_Columns("[CATALOG]", "[FileIndex]", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "[FileVersion]", "Varchar(50)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "RStatus", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "CloudBackupLocation", "Varchar(50)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "GoogleDriveFileID", "Varchar(255)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "OneDriveFileID", "Varchar(255)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "S3ID", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "DBXID", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "ODID", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "GDID", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "BitBackupModule", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "[Split]","Bit", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "SplitCount", "int", "NIL", 0);

                    //Split_Data table
                    Add_Missing_Columns("[Split_Data]", "RStatus", "int", "NIL", 0);
                    Add_Missing_Columns("[Split_Data]", "GoogleDriveFileID", "Varchar(255)", "''", 0);
                    Add_Missing_Columns("[Split_Data]", "OneDriveFileID", "Varchar(255)", "''", 0);

                    Add_Missing_Columns("[CATALOG]", "BBCatID", "BIGINT", "NIL", 0);
                    Add_Missing_Columns("[RCatalogDflt]", "BBCatID", "BIGINT", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "BBChunkCount", "BIGINT", "NIL", 0);

                    Add_Missing_Columns("[CATALOG]", "OneDriveDownloadFileID", "Varchar(150)", "", 0);
                    Add_Missing_Columns("[RCatalogDflt]", "DBXID", "int", "NIL", 0);
                    Add_Missing_Columns("[RCatalogDflt]", "HyperVCatID", "BIGINT", "NIL", 0);
                }
                else
                {
                    //SetNames table
                    Add_Missing_Columns("[SETNAMES]", "RStatus", "Number", "NIL", 0);
                    Add_Missing_Columns("[SETNAMES]", "PType", "Number", "NIL", 0);

                    //Catalog table
                    Add_Missing_Columns("[CATALOG]", "[FileIndex]", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "[FileVersion]", "Text(50)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "RStatus", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "CloudBackupLocation", "Text(50)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "GoogleDriveFileID", "Text(255)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "OneDriveFileID", "Text(255)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "S3ID", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "DBXID", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "ODID", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "GDID", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "BitBackupModule", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "[Split]", "YesNo", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "SplitCount", "Number", "NIL", 0);

                    //Split_Data table
                    Add_Missing_Columns("[Split_Data]", "RStatus", "Number", "NIL", 0);
                    Add_Missing_Columns("[Split_Data]", "GoogleDriveFileID", "Text(255)", "''", 0);
                    Add_Missing_Columns("[Split_Data]", "OneDriveFileID", "Text(255)", "''", 0);

                    Add_Missing_Columns("[CATALOG]", "BBCatID", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "BBChunkCount", "Number", "NIL", 0);

                    Add_Missing_Columns("[CATALOG]", "OneDriveDownloadFileID", "Text(150)", "", 0);
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Add_Dynamic_Columns) - " + ex.Message.ToString(), Manager.Mode.FullDebugView);
            }
        }
        /// <summary>
        /// Adds the column only when the probe query succeeds and Manager.CheckColumnExists does
        /// not find it in the returned schema. It then fills every existing row: a default of "NIL"
        /// writes iDefValue as a number, and any other value is inserted as a literal SQL
        /// expression, so "''" stores an empty string.
        /// </summary>
        void Add_Missing_Columns(string sTable, string sColName, string sColType, string sDefValue, int iDefValue)
        {
            DataTable dTable = new DataTable();
            try
            {
                string strQuery = "SELECT TOP 1 * FROM " + sTable;
                dTable = get_Data(strQuery);
                if (dTable != null)
                {
                    if (Manager.CheckColumnExists(dTable, sColName) == false)
                    {
                        string sQry = "";
                        sQry = "ALTER TABLE " + sTable + " ADD " + sColName + " " + sColType;
                        set_Data(sQry);

                        if (sDefValue == "NIL") sQry = "UPDATE " + sTable + " SET " + sColName + " = " + iDefValue + "";
                        else sQry = "UPDATE " + sTable + " SET " + sColName + " = " + sDefValue + "";

                        // Success is judged by the backfill UPDATE. On an empty table no rows are
                        // affected, so the failure message is logged even though the ALTER ran.
                        if (set_Data(sQry) > 0)
                        {
                            Manager.WriteLog(sColName + " column added sucessfully in " + sTable);
                        }
                        else Manager.WriteLog("Unable to add " + sColName + " column in " + sTable, Manager.Mode.FullDebugView);
                    }
                }
                else Manager.WriteLog("Unable to add " + sColName + " column in " + sTable, Manager.Mode.FullDebugView);

            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Add_Missing_Columns) - " + ex.Message.ToString());
            }
            dTable = null;
        }

        /// <summary>
        /// Runs the same column retyping as Alter_Column, but against [DCatalogDflt], and only for
        /// the SQL database type.
        /// </summary>
        void Add_Dynamic_Columns_OLD()
        {
            try
            {
                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                {
                    Alter_Column("[DCatalogDflt]", "Extension", "varchar(15)");
                    Alter_Column("[DCatalogDflt]", "LongPathID", "bigint");
                    Alter_Column("[DCatalogDflt]", "OrigName", "nvarchar(MAX)");
                    Alter_Column("[DCatalogDflt]", "BasePatchName", "nvarchar(MAX)");
                    Alter_Column("[DCatalogDflt]", "BBCatID", "bigint");
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Add_Dynamic_Columns) - " + ex.Message.ToString(), Manager.Mode.FullDebugView);
            }
        }
        /// <summary>
        /// Retypes a column only when the table can be read. The statement is sent at the first
        /// set_Data call and sent again in the if, and the logged outcome reflects that second
        /// call.
        /// </summary>
        void Alter_Column(string sTable, string sColName, string sColType)
        {
            DataTable dTable = new DataTable();
            try
            {
                string strQuery = "SELECT TOP 1 * FROM " + sTable;
                dTable = get_Data(strQuery);
                if (dTable != null)
                {
                    string sQry = "";
                    sQry = "ALTER TABLE " + sTable + " ALTER COLUMN [" + sColName + "] " + sColType;
                    set_Data(sQry);

                    if (set_Data(sQry) > 0) Manager.WriteLog(sColName + " column altered sucessfully in " + sTable);
                    else Manager.WriteLog("Unable to alter " + sColName + " column in " + sTable, Manager.Mode.FullDebugView);
                }
                else Manager.WriteLog("Unable to alter " + sColName + " column in " + sTable, Manager.Mode.FullDebugView);

            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Alter_Column) - " + ex.Message.ToString());
            }
            dTable = null;
        }
        /// <summary>
        /// Creates a nonclustered index on [ID] for the current staged table, named IDX_ plus the
        /// table name and counter. It depends on the shared counters pointing at the table just
        /// filled. Errors are only logged.
        /// </summary>
        void UpdatingIndex()
        {
            string sQry = "CREATE NONCLUSTERED INDEX [IDX_" + sTempDBTableName + iTempDBTableCounter + "] ON " + sTempDBName + iTempDBCounter + ".dbo." + sTempDBTableName + iTempDBTableCounter + " ([ID] ASC)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF,  DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]";
            try
            {
                Manager.WriteLog("UpdatingIndex() Query :" + sQry.ToString());
                int iCount = set_Data(sQry);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(UpdatingIndex) - " + ex.Message.ToString(), Manager.Mode.FullDebugView);
            }
        }

        /// <summary>
        /// Counts the rows in the given staged table whose RStatus is 12 and sums their OrigSize.
        /// It uses its own SqlConnection instead of get_Data, and does this only for the SQL
        /// database type. Returns null when the query fails or the type is not SQL, because the
        /// DataSet then has no tables.
        /// </summary>
        DataTable get_Count_TempDB(DTemp item)
        {
            Manager.WriteLog("CALLING get_Count_TempDB()...");
            DataSet dSet = new DataSet();
            try
            {
                string sQuery = "SELECT Count(*) As SuccCount, Sum(OrigSize) As SuccSize  FROM " + item.DBName + ".dbo." + item.TableName + " WHERE [RStatus] = 12";
                Manager.WriteLog("QUERY - " + sQuery);
                if (string.IsNullOrEmpty(sQuery)) return null;
                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                {
                    try
                    {
                        using (SqlConnection conn = new SqlConnection(DBConn.Conn_String))
                        {
                            SqlCommand cmd = new SqlCommand(sQuery, conn);
                            // A CommandTimeout of 0 lets the count wait as long as it needs, with
                            // no ADO.NET time limit, which matters on large staged tables.
                            cmd.CommandTimeout = 0;
                            conn.Open();
                            SqlDataAdapter myAdapter = new SqlDataAdapter();
                            myAdapter.SelectCommand = cmd;
                            myAdapter.Fill(dSet);
                            conn.Close();
                            myAdapter = null;
                            cmd = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(get_Count_TempDB) - " + ex.Message.ToString(), Manager.Mode.FullDebugView);
                    }
                }

            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(get_Count_TempDB) - " + ex.Message.ToString(), Manager.Mode.FullDebugView);
            }
            if (dSet != null && dSet.Tables.Count > 0)
            {
                return dSet.Tables[0];
            }
            else
            {
                return null;
            }
        }
    }
}
