/*
 * Splits the catalog rows marked for restore into numbered staging databases and tables, records
 * each staging table in the RTemp index table, and starts the restore worker on the first batch
 * while the remaining batches are still being copied. On resume it skips that build, rebuilds the
 * progress counters from RTemp and the current staging table, and continues the worker from the
 * first RTemp row still open. Before building, it prepares the schema: RCatalogDflt is recreated
 * as the column template, RTemp is created if missing, and missing Catalog, SetNames and
 * Split_Data columns are added. The loop is driven by the shared fields iTempDBCounter,
 * iTempDBTableCounter, lngMaxCatID and lngMaxCatID_MainDB, and its progress is written to the
 * resume settings through Update_ResumeRestoreINI.
 */
using Microsoft.VisualBasic;
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace GarleVik
{
    public partial class RestoreProgress : Form
    {
        //AddingTempDB
        #region "Modules"

        #region "AddingTempDB"

        private void Add_Data_To_TempDB()
        {
            // Reused for every SQL statement built below, so each assignment replaces the previous
            // text.
            string sQuery = "";
            try
            {
                // The flag decides between two paths: false builds the staging databases from the
                // catalog, true takes the resume path in the else branch further down.
                Manager.WriteLog("Add_Data_To_TempDB - START - " + Filters.MULTICORE_UPDATE_TEMPDB_DONE.ToString());
                if (Filters.MULTICORE_UPDATE_TEMPDB_DONE == false)
                {
                    // The resume marker moves from Start to InProgress to End as the build
                    // advances, so an interrupted run can tell where it stopped.
                    this.Update_ResumeRestoreINI("UpdateTempDB", "Start");
                    DataTable dt = null;
                    try
                    {
                        // The order matters here: RCatalogDflt must exist before the SELECT INTO
                        // below clones its structure, and the Catalog columns must be added before
                        // the batch copy reads them. A failure is only logged, and the build goes
                        // on.
                        Add_Dynamic_Table("RCatalogDflt");
                        Add_Dynamic_Columns();
                        Add_Dynamic_Table("RTemp");


                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(Add_Data_To_TempDB) - " + ex.Message.ToString(), Manager.LOGLEVEL.LOG_TERSE);
                    }

                    #region "DECLARE"
                    // Old staging databases and RTemp rows are cleared only while the table
                    // counter is still 0. With a nonzero counter the existing databases and RTemp
                    // rows are kept, and numbering continues from the current counters.
                    if (iTempDBTableCounter == 0 || iTempDBTableCounter == 0)
                    {
                        // Delete Temp Database if exists.
                        sQuery = "SELECT Distinct(DBName) FROM [RTemp]";
                        // Each distinct DBName in RTemp names a staging database from an earlier
                        // build, and the loop below drops it.
                        DataTable dtDB = get_Data(sQuery);
                        if (dtDB != null)
                        {
                            if (dtDB.Rows.Count > 0)
                            {
                                for (int jj = 0; jj < dtDB.Rows.Count; jj++)
                                {
                                    // A failed drop is swallowed, so one database that can't be
                                    // dropped doesn't stop the others or the RTemp reset.
                                    try
                                    {
                                        string sDBName = Convert.ToString(dtDB.Rows[jj]["DBName"]);
                                        if (String.IsNullOrEmpty(sDBName) == false)
                                        #region "Drop DB"
                                        {
                                            // Single quotes are doubled for the string literal and
                                            // closing brackets are doubled for the bracketed
                                            // identifier, so the name stays intact in both places.
                                            sQuery = "IF EXISTS(SELECT * FROM SYS.DATABASES  WHERE [NAME] = '" + sDBName.Replace("'", "''") + "') DROP DATABASE [" + sDBName.Replace("]", "]]") + "]";
                                            iCount = set_Data(sQuery);
                                        }
                                        #endregion
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                        //Reset RTemp Table
                        sQuery = "DELETE FROM [RTemp]";
                        iCount = set_Data(sQuery);

                        //Reset
                        sQuery = "DBCC CHECKIDENT ('[RTemp]', RESEED, 0)";
                        // After the DELETE, reseeding to 0 makes the next inserted RTemp row get
                        // SNo 1, so batch numbering restarts with the new build.
                        iCount = set_Data(sQuery);
                    }

                    //Get max id from catalog
                    sQuery = "SELECT IsNull(MAX([ID]), 0) AS MaxCID FROM [RBBACKUP].dbo.[Catalog] WHERE [RESTORE] = 1 AND [STATUS] = 2";
                    // IsNull makes the result 0 when no catalog row is marked for restore, so the
                    // loop below never runs when lngMaxCatID is also 0.
                    dt = get_Data(sQuery);
                    if (dt != null)
                    {
                        if (dt.Rows.Count > 0)
                        {
                            lngMaxCatID_MainDB = Convert.ToInt32(dt.Rows[0]["MaxCID"]);
                        }
                    }
                    // Saved so a resumed run knows the highest catalog ID this build has to reach.
                    Update_ResumeRestoreINI("lngMaxCatID_MainDB", lngMaxCatID_MainDB.ToString());
                    #endregion
                    // Each pass copies the next batch of IDs above lngMaxCatID and then moves
                    // lngMaxCatID up to the largest copied ID. Example: starting from 0 with a
                    // catalog maximum of 12000, the first pass copies up to 5000 rows, and passes
                    // repeat until lngMaxCatID equals 12000.
                    while (lngMaxCatID_MainDB != lngMaxCatID)
                    {

                        Manager.WriteLog("TempDBCounter - " + iTempDBCounter);
                        Manager.WriteLog("TempDBTableCounter - " + iTempDBTableCounter);

                        this.Update_ResumeRestoreINI("UpdateTempDB", "InProgress");

                        // Each staging database holds tables 1 to 80. When the counter reaches 81,
                        // or is still 0 on a fresh build, a new database is created and numbering
                        // restarts at 1. Example: after table 80 the counter becomes 81, so the
                        // next pass creates database N+1 with table 1.
                        if (iTempDBTableCounter == 0 || iTempDBTableCounter > 80)
                        {
                            iTempDBCounter++;

                            // Drop Existing Temp DBs
                            sQuery = "IF EXISTS(SELECT * FROM SYS.DATABASES  WHERE [NAME] = '" + sTempDBName + iTempDBCounter + "') DROP DATABASE " + sTempDBName + iTempDBCounter;
                            Manager.WriteLog("SQLTDB => sQuery - " + sQuery);
                            iCount = set_Data(sQuery);
                            Manager.WriteLog("SQLTDB => Status - " + iCount);

                            // Create Temp DB
                            sQuery = "CREATE DATABASE " + sTempDBName + iTempDBCounter;
                            iCount = set_Data(sQuery);
                            Manager.WriteLog("TempDB added - " + sTempDBName + iTempDBCounter);

                            //Reset TableName
                            iTempDBTableCounter = 1;
                        }

                        // Create Temp Table
                        sQuery = "SELECT * INTO " + sTempDBName + iTempDBCounter + ".dbo." + sTempDBTableName + iTempDBTableCounter + " FROM RBBACKUP.dbo.[RCatalogDflt] WHERE 1 = 2";
                        iCount = set_Data(sQuery);

                        Manager.WriteLog("Table added - " + sTempDBName + iTempDBCounter + ".dbo." + sTempDBTableName + iTempDBTableCounter);

                        // Enter Temp Table Name to RTemp
                        sQuery = "INSERT INTO [RBBACKUP].dbo.[RTemp] VALUES('" + sTempDBName + iTempDBCounter + "', '" + sTempDBTableName + iTempDBTableCounter + "', 0, 0, 0, 0, 0, 0, 1)";
                        iCount = set_Data(sQuery);

                        // The very first table of the first database takes a fixed 5000 rows, or
                        // OverrideBatchCount when that is positive. Every later table takes
                        // iTempDBBatchSize.
                        iTempDBBatchCounter = iTempDBBatchSize;
                        if (iTempDBCounter == 1 && iTempDBTableCounter == 1)
                        {
                            iTempDBBatchCounter = 5000;
                            if (this.OverrideBatchCount > 0)
                                iTempDBBatchCounter = this.OverrideBatchCount;
                        }
                        else
                            iTempDBBatchCounter = iTempDBBatchSize;
                        string sRSplitQuery = ", 0 AS [BBCatID] ";
                        if (Filters.REVERSE_SPLIT == true)
                            sRSplitQuery = ", C.[BBCatID] ";

                        Manager.WriteLog("sRSplitQuery - " + sRSplitQuery);


                        // The INSERT has no column list, so the SELECT must list its columns in
                        // exactly the RCatalogDflt order. Adding or moving a column in one place
                        // means changing the other to match. TOP with ORDER BY ID and ID >
                        // lngMaxCatID takes the next contiguous block of IDs.
                        sQuery = " USE MASTER; INSERT INTO " + sTempDBName + iTempDBCounter + ".dbo." + sTempDBTableName + iTempDBTableCounter
                        + " SELECT TOP " + iTempDBBatchCounter + " C.[ID], C.[SetNameID], C.[Extension], C.[SubFolder], C.[File], C.[Filename], C.[LPathID], C.[LongPathID], "
                        + " CASE WHEN C.LPathID > 0 AND C.SetNameID = L.SetNameID THEN(L.SourceFolder + '\\' + L.SourceFile) ELSE C.[Filename] END AS OrigName, "
                        + " C.StoreMethod, C.[StoreName], C.[EncryptMethod], C.[Attributes], C.[Patch], C.[FullPFolder], "
                        + " C.[PatchName], P.[BasePatchName], C.[DependentFolder], C.[BitBackupModule], C.[Split], C.[SplitCount], "
                        + " C.[PlugIn], 0 AS[RStatus], C.[OrigSize], C.[PrepSize], C.[BackupLocation], C.[CloudBackupLocation], "
                        + " C.[S3ID], C.[ODID], C.[GDID], C.[OneDriveFileID], C.[GoogleDriveFileID], C.[BBCatID], C.[BBChunkCount], "
                        + " C.[OneDriveDownloadFileID], C.[DBXID], C.[HyperVCatID] "
                        + " FROM [RBBACKUP].dbo.[Catalog] C "
                        + " LEFT OUTER JOIN [RBBACKUP].dbo.LongPaths256 L ON C.LPathID = L.LPathID "
                        + " LEFT OUTER JOIN [RBBACKUP].dbo.SetNames S ON S.[ID] = C.SetNameID "
                        + " LEFT OUTER JOIN (SELECT DISTINCT SetNameID, CatalogID, BasePatchName FROM RBBACKUP.dbo.Patch) P ON P.SetNameID = C.SetNameID AND P.CatalogID = C.[ID] "
                        + " WHERE C.[RESTORE] = 1 AND C.[STATUS] = 2 AND C.[ID] > " + lngMaxCatID + " ORDER BY C.[ID] ";
                        // iCount holds the number of rows copied into this staging table, and the
                        // log line below reports it.
                        iCount = set_Data(sQuery);

                        Manager.WriteLog("Records Count - " + iCount + "(" + sTempDBName + iTempDBCounter + ".dbo." + sTempDBTableName + iTempDBTableCounter + ")");

                        this.Update_ResumeRestoreINI("UpdateTempDB", "InProgress");

                        // Must run while the counters still name the table just filled, because
                        // the index name and target are built from them.
                        UpdatingIndex();


                        try
                        {
                            //Get Min Max Records for Sub Table.
                            sQuery = "SELECT MIN([ID]) AS MinCatID, MAX([ID]) AS MaxCatID, COUNT(*) AS RecordsCount, SUM(OrigSize) AS RecordsSize " +
                                " FROM " + sTempDBName + iTempDBCounter + ".dbo." + sTempDBTableName + iTempDBTableCounter;
                            dt = get_Data(sQuery);
                            if (dt != null)
                            {
                                Manager.WriteLog("dtMaxID => " + dt.Rows.Count);

                                if (dt.Rows.Count > 0)
                                {
                                    lngMinCatID = Convert.ToInt64(dt.Rows[0]["MinCatID"]);
                                    lngMaxCatID = Convert.ToInt64(dt.Rows[0]["MaxCatID"]);
                                    lngRecordsCount = Convert.ToInt64(dt.Rows[0]["RecordsCount"]);
                                    lngRecordsSize = Convert.ToInt64(dt.Rows[0]["RecordsSize"]);

                                    int iTableStatus = 1;
                                    if (iTempDBCounter == 1 && iTempDBTableCounter == 1)
                                        iTableStatus = 1;

                                    //Update Record Count from Sub Table.
                                    try
                                    {
                                        // Stores the ID range, row count and total original size
                                        // of this staging table on its RTemp row, matched by
                                        // database and table name.
                                        sQuery = "UPDATE [RBBACKUP].dbo.[RTemp] SET [ID_From] = " + lngMinCatID + ", [ID_To] = " + lngMaxCatID + ", [RecordsCount] = " + lngRecordsCount + ","
                                        + " [RecordsSize] = " + lngRecordsSize + ", [Status] = " + iTableStatus
                                        + " WHERE [DBName] = '" + sTempDBName + iTempDBCounter + "' AND [TableName] = '" + sTempDBTableName + iTempDBTableCounter + "'";
                                        iCount = set_Data(sQuery);
                                    }
                                    catch(Exception ex)
                                    {
                                        Manager.WriteLog("Excp(Add_Data_To_TempDB) - " + ex.Message.ToString(), Manager.LOGLEVEL.LOG_TERSE);
                                    }
                                }
                            }
                            Manager.WriteLog("lngMaxCatID => " + lngMaxCatID);
                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp(Add_Data_To_TempDB) - " + ex.Message.ToString(), Manager.LOGLEVEL.LOG_TERSE);
                        }

                        //Create trigger to delete processed data.
                        try
                        {
                            sQuery = "CREATE TRIGGER tg_AfterDelete_" + sTempDBTableName + iTempDBTableCounter
                            + " ON " + sTempDBTableName + iTempDBTableCounter + " FOR DELETE AS "
                            + " UPDATE RBBACKUP.DBO.RTemp SET [RestoredCount]  = ([RestoredCount] + 1), [Status] = 1 "
                            + " WHERE [DBName] = ''" + sTempDBName + iTempDBCounter + "'' AND [TableName] = ''" + sTempDBTableName + iTempDBTableCounter + "''" ;
                        }
                        catch { }

                        // Only after the first table is filled does the restore worker start, so
                        // restoring runs alongside the copying of the remaining batches.
                        if (iTempDBCounter == 1 && iTempDBTableCounter == 1)
                        {
                            Manager.WriteLog("gRI-1");
                            // Loads RTemp into Manager.lstRTemp, and the first row with Status 1
                            // becomes the batch the worker reads.
                            get_RTemp_Info();

                            RTemp Curr_Item = Manager.lstRTemp.FirstOrDefault(obj => obj.Status == 1);
                            CURRENT_DB_NUMBER = Curr_Item.SNo;
                            this.Reset_Counters(0);
                            this.log_Status();

                            Manager.WriteLog("AL-1");

                            // Normally the worker runs on its own thread with
                            // Filters.MAX_STACK_SIZE. When run from source it runs inline, and the
                            // build loop waits until AppendList returns.
                            if (Manager.RUN_Via_SourceCode == false)
                            {
                                thMain = new Thread(() => AppendList(getData_TempDB(Curr_Item, false)), Filters.MAX_STACK_SIZE);
                                thMain.Start();
                            }
                            else
                                AppendList(getData_TempDB(Curr_Item, false));
                        }

                        // The increment comes after the table is recorded, so the next pass uses
                        // the next table number, or triggers a new database once it passes 80.
                        iTempDBTableCounter++;
                    }
                    this.Update_ResumeRestoreINI("UpdateTempDB", "End");
                    this.Update_ResumeRestoreINI("DB_Counter_Max", iTempDBCounter.ToString());
                    // The stored table counter is one past the last table created. Example: if the
                    // last table was 7, 8 is saved.
                    this.Update_ResumeRestoreINI("Table_Counter_Max", iTempDBTableCounter.ToString());
                    
                    Manager.WriteLog("TempDBCounter - " + iTempDBCounter);
                    Manager.WriteLog("TempDBTableCounter - " + iTempDBTableCounter);

                    Manager.WriteLog("Add_Data_To_TempDB - END");
                }
                else
                {
                    // Resume path: the staging databases already exist, so progress is rebuilt
                    // from RTemp rather than from the catalog.
                    Manager.WriteLog("Multicore TempDB update done - Resume routine..." + Counters.RES_Restore_Done_Count, Manager.LOGLEVEL.LOG_TERSE);
                    Manager.WriteLog("gRI-2");
                    get_RTemp_Info();
                    if (Manager.lstRTemp.Count > 0)
                    {
                        if (Counters.Files_Selected == 0)
                        {
                            // Totals are filled only when nothing is selected yet. Rows whose
                            // DBName is f_rbbackup, compared case-insensitively, are left out of
                            // every sum here.
                            Counters.Files_Selected = Manager.lstRTemp.Where(x => x.DBName.ToLower() != "f_rbbackup").Sum(x => x.RecordsCount);
                            Counters.Bytes_Selected = Manager.lstRTemp.Where(x => x.DBName.ToLower() != "f_rbbackup").Sum(x => x.RecordsSize);
                        }

                        //THIS IS THE FILES RESTORED IN THE LATEST GARLEVIK RUN.
                        long lngFilesCount = Manager.lstRTemp.Where(x => x.DBName.ToLower() != "f_rbbackup").Sum(x => x.RestoredCount) ;
                        // Restored size is summed over the same rows as the restored count above.
                        long lngSize = Manager.lstRTemp.Where(x => x.DBName.ToLower() != "f_rbbackup").Sum(x => x.RestoredSize);

                        Manager.WriteLog("Files_Selected - " + Counters.Files_Selected, Manager.LOGLEVEL.LOG_TERSE);
                        Manager.WriteLog("Bytes_Selected - " + Counters.Bytes_Selected, Manager.LOGLEVEL.LOG_TERSE);
                        // When restored equals selected, the earlier RES counters are left
                        // unchanged. Otherwise they are replaced with the RTemp sums.
                        if (Counters.Files_Selected != lngFilesCount)
                        {
                            Counters.RES_Restore_Done_Count = lngFilesCount;
                            Counters.RES_Bytes_Restored = lngSize;
                            Manager.WriteLog("RES_Restore_Done_Count(ADT) - " + Counters.RES_Restore_Done_Count + "=> Size: " + Counters.RES_Bytes_Restored, Manager.LOGLEVEL.LOG_VERBOSE);
                        }
                        else
                            Manager.WriteLog("lngFilesCount - " + lngFilesCount, Manager.LOGLEVEL.LOG_VERBOSE);

                        Manager.WriteLog("RES_Restore_Done_Count(ADT) - " + Counters.RES_Restore_Done_Count + "=> Size: " + Counters.RES_Bytes_Restored, Manager.LOGLEVEL.LOG_VERBOSE);

                        Manager.WriteLog("Elapsed : " + this.Format_Time(Counters.RES_ElapsedTime + this.sw.Elapsed));

                        Update_Progress();

                        // Batch_Count starts from the current done count, so the later progress
                        // figures build on it.
                        Counters.Batch_Count = Counters.Restore_Done_Count;


                        //Continue already in progress on second thread...
                        if (Counters.RETRY_FAILED_ROUTINE == false)
                        {
                            // The first RTemp row that is still open (Status 1) with a real SNo is
                            // the batch to continue.
                            RTemp Curr_Item = Manager.lstRTemp.FirstOrDefault(obj => obj.Status == 1 && obj.SNo > 0);
                            long lngSuccCount = 0;


                            if (Curr_Item != null)
                            {
                                //Get resume Success count... - FOR SUCCESS ONLY
                                DataTable dt = get_Count_TempDB(Curr_Item);
                                // The success count and size are read from the current staging
                                // table through get_Count_TempDB and added only when resuming.
                                if (dt != null)
                                {
                                    if (dt.Rows.Count > 0)
                                    {
                                        string sSuccCount = Convert.ToString(dt.Rows[0]["SuccCount"]);
                                        if (String.IsNullOrEmpty(sSuccCount) == false)
                                        {
                                            lngSuccCount = Convert.ToInt64(sSuccCount);
                                            long lngSuccSizeQ = 0;
                                            if (lngSuccCount > 0)
                                            {
                                                Manager.WriteLog("ADT=> lngSuccCount => " + lngSuccCount + "; RR-" + Filters.Resume_Restore + "; RRDC-" + Counters.RES_Restore_Done_Count);
                                                if (lngSuccCount > 0)
                                                {
                                                    if (Filters.Resume_Restore)
                                                    {
                                                        // If the restored count already equals the
                                                        // selection, the counters are set back to zero
                                                        // before adding this table's successes.
                                                        if (Counters.RES_Restore_Done_Count == Counters.Files_Selected)
                                                        {
                                                            Counters.RES_Restore_Done_Count = 0;
                                                            Counters.RES_Bytes_Restored = 0;
                                                        }
                                                        
                                                        // The addition is skipped when it would overshoot
                                                        // the selection. Example: with 1000 selected and 900
                                                        // done, 150 successes give 1050, so nothing is
                                                        // added. With 400 done they give 550.
                                                        if (Counters.RES_Restore_Done_Count + lngSuccCount > Counters.Files_Selected)
                                                        {
                                                            //DO NOT DO ANYTHING.
                                                        }
                                                        else
                                                        {
                                                            Counters.RES_Restore_Done_Count = Counters.RES_Restore_Done_Count + lngSuccCount;
                                                            sSuccCount = Convert.ToString(dt.Rows[0]["SuccSize"]);
                                                            if (String.IsNullOrEmpty(sSuccCount) == false)
                                                                lngSuccSizeQ = Convert.ToInt64(sSuccCount);
                                                            if (lngSuccSizeQ > 0)
                                                                Counters.RES_Bytes_Restored = Counters.RES_Bytes_Restored + lngSuccSizeQ;

                                                            Manager.WriteLog("RES_Restore_Done_Count - " + Counters.RES_Restore_Done_Count);
                                                            Update_Progress();
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                // In the inline branch below, CURRENT_DB_NUMBER, Reset_Counters
                                // and log_Status are not called before AppendList.
                                if (Manager.RUN_Via_SourceCode == false)
                                {
                                    CURRENT_DB_NUMBER = Curr_Item.SNo;
                                    Manager.WriteLog("CURRENT_DB_NUMBER - " + CURRENT_DB_NUMBER);
                                    this.Reset_Counters(0);
                                    this.log_Status();
                                    Manager.WriteLog("AL-2");
                                    thMain = new Thread(() => AppendList(getData_TempDB(Curr_Item, false)), Filters.MAX_STACK_SIZE);
                                    thMain.Start();
                                }
                                else
                                    AppendList(getData_TempDB(Curr_Item, false));
                            }
                            else
                            {
                                // With no open batch left, every selected file not counted as done
                                // is counted as an error. Example: 1000 selected, 0 done this run
                                // and 950 from earlier runs give 50 errors.
                                Counters.Restore_Error_Count = Counters.Files_Selected - (Counters.Restore_Done_Count + Counters.RES_Restore_Done_Count);

                                Manager.WriteLog("Restore_Error_Count(LB) => " + Counters.Restore_Error_Count);
                                bFetchingItemsFromDB = false;
                            }
                        }
                        else
                        {
                            // In the retry routine, the open-batch lookup is skipped and control
                            // passes to MoveToNextBatch.
                            MoveToNextBatch(0);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is only logged, so the caller can't tell whether the staging build
                // or the resume finished.
                Manager.WriteLog("Excp(Add_Data_To_TempDB) - " + ex.Message.ToString(), Manager.LOGLEVEL.LOG_TERSE);
            }
        }

        /// <summary>
        /// Makes sure a named table exists in RBBACKUP. On SQL Server, RCatalogDflt is dropped and
        /// recreated on every call, so its columns always match the layout written here. RTemp is
        /// created only when the probe query returns no table, which keeps existing batch rows.
        /// </summary>
        private void Add_Dynamic_Table(string sTableName)
        {
            DataTable dt = new DataTable();
            try
            {
                Manager.WriteLog("Calling Add_Dynamic_Table()...");
                {
                    // TOP 1 serves only as a probe: get_Data returning null is taken to mean the
                    // table is missing or unreadable.
                    string sQuery = "SELECT TOP 1 * FROM [RBBACKUP].[dbo].[" + sTableName + "]";
                    dt = get_Data(sQuery);
                    if (dt == null)
                    {
                        sQuery = "";
                        if (DBConn.DB_Type == DBConn.DATABASE_TYPE.SQL_SERVER)
                        {
                            if (sTableName == "RCatalogDflt")
                            {
                                sQuery = "DROP TABLE " + sTableName;
                                if (set_Data(sQuery) > 0)
                                {
                                    Manager.WriteLog(sTableName + " Table Droped sucessfully.");
                                }
                                // This column list and its order must stay in step with the SELECT
                                // in Add_Data_To_TempDB, which inserts into clones of this table
                                // by position.
                                sQuery = "CREATE TABLE [RBBACKUP].[dbo].[RCatalogDflt]( " +
                                "[ID] [bigint] NOT NULL,  [SetNameID] [int] NOT NULL,  [Extension] [varchar](15) NULL,  [SubFolder] [varchar](15) NULL,  " +
                                "[File] [nvarchar](255) NULL,  [Filename] [nvarchar](255) NULL,  [LPathID] [bigint] NULL,  [LongPathID] [bigint] NULL,  " +
                                "[OrigName] [nvarchar](Max) NULL,  [StoreMethod] [int] NULL,  [StoreName] [varchar](255) NULL,  [EncryptMethod] [int] NULL,  " +
                                "[Attributes] [nvarchar](255) NULL,  [Patch] [bigint] NULL,  [FullPFolder] [varchar](15) NULL,  [PatchName] [nvarchar](255) NULL,  " +
                                "[BasePatchName] [nvarchar](Max) NULL,  [DependentFolder] [varchar](15) NULL,  [BitBackupModule] [int] NULL,  [Split] [bit] NULL,  " +
                                "[SplitCount] [int] NULL,  [Plugin] [varchar](255) NULL,  [RStatus] [int] NULL,  [OrigSize] [bigint] NULL,  [PrepSize] [bigint] NULL,  " +
                                "[BackupLocation] [varchar](4) NULL,  [CloudBackupLocation] [varchar](50) NULL,  [S3ID] [int] NULL,  [ODID] [int] NULL,  [GDID] [int] NULL,  " +
                                "[OneDriveFileID] [nvarchar](Max) NULL,  [GoogleDriveFileID] [nvarchar](Max) NULL,  [BBCatID] [bigint] NULL,  " +
                                "[BBChunkCount] [bigint] NULL,  [OneDriveDownloadFileID] [nvarchar](Max) NULL,  [DBXID] [int] NULL,  [HyperVCatID] [bigint] NULL " +
                                ") ON [PRIMARY]";
                            }
                            else if (sTableName == "RTemp")
                            {
                                // SNo is an identity starting at 1. It is the batch number the
                                // resume path reads and the reseed in Add_Data_To_TempDB resets.
                                sQuery = "CREATE TABLE [RBBACKUP].[dbo].[RTemp]( " +
                                "[SNo] [bigint] IDENTITY(1,1) NOT NULL,  [DBName] [varchar](50) NULL,  [TableName] [varchar](50) NULL,  [ID_From] [bigint] NULL,  " +
                                "[ID_To] [bigint] NULL,  [RecordsCount] [bigint] NULL,  [RecordsSize] [bigint] NULL,  [RestoredCount] [bigint] NULL,  " +
                                "[RestoredSize] [bigint] NULL,  [Status] [int] NULL " +
                                ") ON [PRIMARY]";
                            }
                        }

                        // The success message depends on set_Data reporting a positive result.
                        if (set_Data(sQuery) > 0)
                        {
                            Manager.WriteLog(sTableName + "Table added sucessfully.", Manager.LOGLEVEL.LOG_ALL);
                        }
                    }
                    else
                    {

                        // The table already exists here. Only RCatalogDflt is rebuilt. For RTemp,
                        // sQuery stays empty, so the existing table and its rows are kept.
                        sQuery = "";
                        if (DBConn.DB_Type == DBConn.DATABASE_TYPE.SQL_SERVER)
                        {
                            if (sTableName == "RCatalogDflt")
                            {
                                //First delete.
                                sQuery = "DROP TABLE " + sTableName;
                                if (set_Data(sQuery) > 0)
                                {
                                    Manager.WriteLog(sTableName + " Table Droped sucessfully.");
                                }
                                sQuery = "CREATE TABLE [RBBACKUP].[dbo].[RCatalogDflt]( " +
                                "[ID] [bigint] NOT NULL,  [SetNameID] [int] NOT NULL,  [Extension] [varchar](15) NULL,  [SubFolder] [varchar](15) NULL,  " +
                                "[File] [nvarchar](255) NULL,  [Filename] [nvarchar](255) NULL,  [LPathID] [bigint] NULL,  [LongPathID] [bigint] NULL,  " +
                                "[OrigName] [nvarchar](Max) NULL,  [StoreMethod] [int] NULL,  [StoreName] [varchar](255) NULL,  [EncryptMethod] [int] NULL,  " +
                                "[Attributes] [nvarchar](255) NULL,  [Patch] [bigint] NULL,  [FullPFolder] [varchar](15) NULL,  [PatchName] [nvarchar](255) NULL,  " +
                                "[BasePatchName] [nvarchar](Max) NULL,  [DependentFolder] [varchar](15) NULL,  [BitBackupModule] [int] NULL,  [Split] [bit] NULL,  " +
                                "[SplitCount] [int] NULL,  [Plugin] [varchar](255) NULL,  [RStatus] [int] NULL,  [OrigSize] [bigint] NULL,  [PrepSize] [bigint] NULL,  " +
                                "[BackupLocation] [varchar](4) NULL,  [CloudBackupLocation] [varchar](50) NULL,  [S3ID] [int] NULL,  [ODID] [int] NULL,  [GDID] [int] NULL,  " +
                                "[OneDriveFileID] [nvarchar](Max) NULL,  [GoogleDriveFileID] [nvarchar](Max) NULL,  [BBCatID] [bigint] NULL,  " +
                                "[BBChunkCount] [bigint] NULL,  [OneDriveDownloadFileID] [nvarchar](Max) NULL,  [DBXID] [int] NULL,  [HyperVCatID] [bigint] NULL " +
                                ") ON [PRIMARY]";
                            }
                        }

                        if (set_Data(sQuery) > 0)
                        {
                            Manager.WriteLog(sTableName + "Table added sucessfully.", Manager.LOGLEVEL.LOG_ALL);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Add_Dynamic_Table) - " + ex.Message.ToString());
            }
            dt = null;
        }

        /// <summary>
        /// Brings older databases up to the current column set before the catalog copy reads them.
        /// The two branches add the same columns: SQL Server gets SQL Server types, and the other
        /// database type gets Number, Text and YesNo type names.
        /// </summary>
        private void Add_Dynamic_Columns()
        {
            try
            {
                // The column type strings must match the dialect of the connected database, so the
                // branch is chosen from DBConn.DB_Type.
                if (DBConn.DB_Type == DBConn.DATABASE_TYPE.SQL_SERVER)
                {
                    //Add Dynamic Database Changes- With zero defaultvalue Only PType Required
                    Add_Missing_Columns("[SETNAMES]", "RStatus", "int", "NIL", 0);
                    Add_Missing_Columns("[SETNAMES]", "PType", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "[FileIndex]", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "[FileVersion]", "Varchar(50)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "RStatus", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "CloudBackupLocation", "Varchar(50)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "GoogleDriveFileID", "Varchar(255)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "OneDriveFileID", "Varchar(255)", "''", 0);
                    //Adding new bit -S3 Upload routine
                    Add_Missing_Columns("[CATALOG]", "S3ID", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "DBXID", "int", "NIL", 0);

                    //Added this to check Upload completion status
                    Add_Missing_Columns("[CATALOG]", "ODID", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "GDID", "int", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "BitBackupModule", "int", "NIL", 0);

                    Add_Missing_Columns("[CATALOG]", "[Split]", "Bit", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "SplitCount", "int", "NIL", 0);
                    Add_Missing_Columns("[Split_Data]", "RStatus", "int", "NIL", 0);

                    Add_Missing_Columns("[Split_Data]", "GoogleDriveFileID", "Varchar(255)", "''", 0);
                    Add_Missing_Columns("[Split_Data]", "OneDriveFileID", "Varchar(255)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "BBCatID", "BIGINT", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "BBChunkCount", "BIGINT", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "OneDriveDownloadFileID", "Varchar(150)", "", 0);
                    
                }
                else
                {
                    //Add Dynamic Database Changes- With zero defaultvalue Only PType Required
                    Add_Missing_Columns("[SETNAMES]", "RStatus", "Number", "NIL", 0);
                    // Each call below is independent: a missing table or a failed ALTER is logged
                    // inside Add_Missing_Columns, and the remaining columns are still tried.
                    Add_Missing_Columns("[SETNAMES]", "PType", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "[FileIndex]", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "[FileVersion]", "Text(50)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "RStatus", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "CloudBackupLocation", "Text(50)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "GoogleDriveFileID", "Text(255)", "''", 0);
                    Add_Missing_Columns("[CATALOG]", "OneDriveFileID", "Text(255)", "''", 0);
                    //Adding new bit -S3 Upload routine
                    Add_Missing_Columns("[CATALOG]", "S3ID", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "DBXID", "Number", "NIL", 0);

                    //Added this to check Upload completion status
                    Add_Missing_Columns("[CATALOG]", "ODID", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "GDID", "Number", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "BitBackupModule", "Number", "NIL", 0);

                    Add_Missing_Columns("[CATALOG]", "[Split]", "YesNo", "NIL", 0);
                    Add_Missing_Columns("[CATALOG]", "SplitCount", "Number", "NIL", 0);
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
                Manager.WriteLog("Excp(Add_Dynamic_Columns) - " + ex.Message.ToString(), Manager.LOGLEVEL.LOG_TERSE);
            }
        }

        /// <summary>
        /// Adds a column only if the one-row probe shows it is missing, then fills every existing
        /// row with a default. "NIL" as sDefValue means the numeric iDefValue is written; any other
        /// value is put into the UPDATE as-is.
        /// </summary>
        private void Add_Missing_Columns(string sTable, string sColName, string sColType, string sDefValue, int iDefValue)
        {
            DataTable dt = new DataTable();
            try
            {
                // Only the column set of the result is needed, so one row or even an empty table
                // is enough for the check.
                string sQuery = "SELECT TOP 1 * FROM " + sTable;
                dt = get_Data(sQuery);
                if (dt != null)
                {
                    if (!Manager.CheckColumnExists(dt, sColName))
                    {
                        sQuery = "";
                        // sColName goes into the SQL exactly as passed, which is why some callers
                        // include the brackets themselves.
                        sQuery = "ALTER TABLE " + sTable + " ADD " + sColName + " " + sColType;
                        set_Data(sQuery);
                        //Update default value to the column.
                        if (sDefValue == "NIL")
                            sQuery = "UPDATE " + sTable + " SET " + sColName + " = " + iDefValue;
                        else
                            sQuery = "UPDATE " + sTable + " SET " + sColName + " = " + sDefValue;

                        // The success message depends on the default UPDATE touching at least one
                        // row.
                        if (set_Data(sQuery) > 0)
                        {
                            Manager.WriteLog(sColName + " column added sucessfully in " + sTable);
                        }
                        else
                            Manager.WriteLog("Unable to add " + sColName + " column in " + sTable, Manager.LOGLEVEL.LOG_TERSE);

                    }
                }
                else
                    Manager.WriteLog("Unable to add " + sColName + " column in " + sTable, Manager.LOGLEVEL.LOG_TERSE);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Add_Missing_Columns) - " + ex.Message.ToString());
            }
            dt = null;
        }

        /// <summary>
        /// Changes the type of an existing column after a one-row probe confirms the table can be
        /// read. Unlike Add_Missing_Columns, it wraps the column name in brackets itself, so
        /// callers pass it without them.
        /// </summary>
        private void Alter_Column(string sTable, string sColName, string sColType)
        {
            DataTable dt = new DataTable();
            try
            {
                string sQuery = "SELECT TOP 1 * FROM " + sTable;
                dt = get_Data(sQuery);
                if (dt != null)
                {
                    {
                        sQuery = "";
                        // ALTER COLUMN changes the type in place, so existing values must convert
                        // to sColType or the statement fails and a failure is logged.
                        sQuery = "ALTER TABLE " + sTable + " ALTER COLUMN [" + sColName + "] " + sColType;
                        set_Data(sQuery);

                        if (set_Data(sQuery) > 0)
                            Manager.WriteLog(sColName + " column altered sucessfully in " + sTable);
                        else
                            Manager.WriteLog("Unable to alter " + sColName + " column in " + sTable, Manager.LOGLEVEL.LOG_TERSE);

                    }
                }
                else
                    Manager.WriteLog("Unable to alter " + sColName + " column in " + sTable, Manager.LOGLEVEL.LOG_TERSE);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Alter_Column) - " + ex.Message.ToString());
            }
            dt = null;
        }

        /// <summary>
        /// Adds an ascending nonclustered index on ID to the staging table the counters currently
        /// point at. Add_Data_To_TempDB calls it right after each table is filled and before the
        /// counters move on. Errors are logged and don't stop the build.
        /// </summary>
        private void UpdatingIndex()
        {
            {
                // The index name is built from the table name alone, so tables with the same
                // number in different staging databases get the same index name, each in its own
                // database.
                string sIndexQuery = "CREATE NONCLUSTERED INDEX [IDX_" + sTempDBTableName + iTempDBTableCounter + "] ON " + sTempDBName + iTempDBCounter + ".dbo." + sTempDBTableName + iTempDBTableCounter + " ([ID] ASC)"
                + "WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, "
                + " DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]";
                try
                {
                    Manager.WriteLog("UpdatingIndex() Query :" + sIndexQuery.ToString());
                    var iAddIndex = set_Data(sIndexQuery);
                }
                catch (Exception ex)
                {
                    Manager.WriteLog("Excp(UpdatingIndex) - " + ex.Message.ToString(), Manager.LOGLEVEL.LOG_TERSE);
                }
            }
        }
        #endregion


        #endregion
    }
}
