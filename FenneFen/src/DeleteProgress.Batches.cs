/*
 * Loads catalog rows from temporary SQL Server tables into cDeleteList one batch at a time, and
 * moves from one batch to the next while keeping the progress counters in line. getData_TempDB
 * runs the query and hands its first table to AppendList. AppendList turns each row into a
 * DeleteList entry, kept unique by CatID, then recalculates batch, base, patch and done counters.
 * MoveToNextBatch purges finished rows from the batch just handled and records its totals in
 * DTemp. When the retry routine is on, it builds F_RBBACKUP.dbo.F_CATALOG from the rows left over
 * and reloads through the same two methods. Shared form fields and Manager.lstDTemp, refreshed by
 * get_RTemp_Info, carry state between these calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace FenneFen
{
    public partial class DeleteProgress : Form
    {

        /// <summary>
        /// Thread that MoveToNextBatch creates to run AppendList over the retry table when
        /// Manager.RUN_Via_SourceCode is false; a new thread replaces it on each such start.
        /// </summary>
        Thread thMain;
        /// <summary>
        /// AppendList resets this to false in multicore mode once a batch has been loaded.
        /// </summary>
        bool Parallel_Down_Completed;
        /// <summary>
        /// SNo of the DTemp row in use. getData_TempDB sets it from its item and writes it to the
        /// resume INI; MoveToNextBatch overwrites it with the SNo of the F_CATALOG row when one
        /// exists.
        /// </summary>
        long CURRENT_DB_NUMBER;
        /// <summary>
        /// The current batch. AppendList rebuilds it on every call, and it holds at most one entry
        /// per CatID.
        /// </summary>
        List<DeleteList> cDeleteList = new List<DeleteList>();
        /// <summary>
        /// Per-stage lists. AppendList clears this one and the next two once a batch is loaded, so
        /// they only ever describe the current batch.
        /// </summary>
        List<FinalList> lstDownloaded = new List<FinalList>();
        List<FinalList> lstDecrypted = new List<FinalList>();
        List<FinalList> lstDecompressed = new List<FinalList>();
        List<FinalList> lstRestored = new List<FinalList>();
        /// <summary>
        /// Only its count is logged here, in the multicore retry branch of AppendList.
        /// </summary>
        List<FinalList> lstRestored_Duplicate = new List<FinalList>();
        List<FinalList> lstBaseRestore = new List<FinalList>();
        /// <summary>
        /// Its Elapsed time is added to Counters.RES_ElapsedTime for the elapsed-time log line in
        /// MoveToNextBatch.
        /// </summary>
        Stopwatch sw = new Stopwatch();
        /// <summary>
        /// Set at the start of getData_TempDB and cleared near the end of AppendList, so it spans
        /// both the query and the load. It stays true if an exception leaves AppendList before the
        /// point where it is cleared.
        /// </summary>
        bool bFetchingItemsFromDB;

        /// <summary>
        /// Language file passed to getcultureText. Status texts are localised through it only while
        /// bLoadCustom is true; otherwise fixed English texts are shown.
        /// </summary>
        string langfile = "";
        bool bLoadCustom;

        #region "Temp db"
        /// <summary>
        /// Temp name parts and counters. In this code they are only read, in a log line of
        /// MoveToNextBatch.
        /// </summary>
        string sTempDBName;
        int iTempDBCounter;
        string sTempDBTableName;
        int iTempDBTableCounter;

        long lngRecordsCount;
        /// <summary>
        /// Receives the row counts returned by set_Data in MoveToNextBatch. AppendList declares a
        /// local iCount of its own, which hides this field.
        /// </summary>
        int iCount;
    
        /// <summary>
        /// Database and table of the batch in progress. getData_TempDB sets them from its item; the
        /// retry routine sets them to F_RBBACKUP and F_CATALOG, and MoveToNextBatch uses the table
        /// name to find the matching DTemp row.
        /// </summary>
        string CurrentDBName;
        string CurrentDBTableName;
        #endregion

        /// <summary>
        /// Gets the data from TEMPDB
        /// </summary>
        /// <param name="item"></param>
        /// <param name="bRetryRoutine"></param>
        System.Data.DataTable getData_TempDB(DTemp item, bool bRetryRoutine=false)
        {           
            DataSet ds = new DataSet();
            try { ds.Tables.Clear(); } catch { }
           
            try
            {
                // Cleared by AppendList, not here, so the flag covers both the fetch and the
                // conversion of rows into the list.
                bFetchingItemsFromDB = true;

                if (bLoadCustom) AddStatus(getcultureText(langfile, "GarleVik", "statusMSG4", "Querying database, Please wait") + "...");
                else AddStatus("Querying database, Please wait...");

                Manager.WriteLog("xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx");
                Manager.WriteLog("CALLING getData_TempDB()..." + bRetryRoutine.ToString());
                // Processes pending window messages so the status text can repaint before the
                // query blocks.
                Application.DoEvents();

                string sQuery = "";
                // The retry read always targets F_RBBACKUP.dbo.F_CATALOG and ignores item. It
                // leaves CURRENT_DB_NUMBER and the resume INI unchanged. Both queries select the
                // same columns, which AppendList reads by name. RStatus < 12 also drops rows whose
                // RStatus is NULL, because a comparison with NULL is never true.
                if (bRetryRoutine)
                {
                    sQuery = "SELECT " +
                             "[ID], SetNameID, [Extension], [File], Attributes, [Filename], [OrigName], StoreName, LongPathID, OrigSize, PrepSize, EncryptMethod, SubFolder, " +
                             "Patch, PatchName, FullPFolder, Plugin, BackupLocation, DependentFolder, LPathID, Split, BitBackupModule, RStatus, SplitCount, CloudBackupLocation, " +
                             "S3ID, DBXID, ODID, GDID, OneDriveFileID, GoogleDriveFileID, BasePatchName, BBCatID " +
                             "FROM F_RBBACKUP.dbo.F_CATALOG WHERE [RStatus] < 12 ORDER BY [ID] ";
                }
                else
                {
                    // If item is null and this is not a retry, sQuery stays empty. The fill then
                    // throws, the inner catch logs the error, ds has no tables, and the method
                    // returns null.
                    if (item != null)
                    {
                        sQuery = "SELECT " +
                                "[ID], SetNameID, [Extension], [File], Attributes, [Filename], [OrigName], StoreName, LongPathID, OrigSize, PrepSize, EncryptMethod, SubFolder, " +
                                "Patch, PatchName, FullPFolder, Plugin, BackupLocation, DependentFolder, LPathID, Split, BitBackupModule, RStatus, SplitCount, CloudBackupLocation, " +
                                "S3ID, DBXID, ODID, GDID, OneDriveFileID, GoogleDriveFileID, BasePatchName, BBCatID " +
                                "FROM " + item.DBName + ".dbo." + item.TableName + " WHERE [RStatus] < 12 ORDER BY [ID] ";

                        CURRENT_DB_NUMBER = item.SNo;
                        // Records the SNo of the temp table about to be read under the key
                        // TempDB_No before the query runs.
                        Update_ResumeDeleteINI("TempDB_No", CURRENT_DB_NUMBER.ToString());
                        CurrentDBName = item.DBName;
                        CurrentDBTableName = item.TableName;
                    }
                }
                
                Manager.WriteLog("sQuery - " + sQuery);
                try
                {
                    System.Data.SqlClient.SqlConnection sqlCon = new System.Data.SqlClient.SqlConnection(DBConn.Conn_String);
                    System.Data.SqlClient.SqlCommand sqlCmd = new System.Data.SqlClient.SqlCommand(sQuery, sqlCon);
                    // 600 seconds, so a large temp table can take up to ten minutes to be read
                    // before the command times out.
                    sqlCmd.CommandTimeout = 600;

                    sqlCon.Open();
                    System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter();
                    da.SelectCommand = sqlCmd;
                    // Fill puts the result set into ds.Tables[0], which is the table returned
                    // below.
                    da.Fill(ds);
                    sqlCon.Close();

                    da = null;
                    sqlCmd = null;
                }
                catch (Exception ex)
                {
                    Manager.WriteLog("Excp(getData_TempDB) - " + ex.Message.ToString());
                }

                Application.DoEvents();
                Manager.WriteLog("xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx");
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(getData_TempDB) - " + ex.Message.ToString());
            }

            // Returns the first table, or null when the query failed or returned no result set. A
            // table with zero rows is still returned as a table.
            if (ds != null)
            {
                if (ds.Tables.Count > 0)
                {
                    return ds.Tables[0];
                }
                else return null;
            }
            else return null;
        }

        /// <summary>
        /// Adds items to Delete
        /// </summary>
        /// <param name="dtFiles"></param>
        void AppendList(System.Data.DataTable dtFiles)
        {
            // Allows exactly one re-read of dtFiles when the row count and the list count
            // disagree.
            bool bRetryCodeReader = false;
            // True only when every row produced its own entry. When it stays false, the list is
            // passed through Distinct and sorted by CatID afterwards.
            bool bCountMatched = false;

            try
            {
                // Runs at most twice. The first pass fills the list; on a mismatch the list is
                // cleared and the rows are read once more. A second mismatch ends the loop and
                // keeps the list built on that pass.
                while (true)
                {
                    cDeleteList.Clear();
                    // Reset on every pass and recalculated from the final list after the loop.
                    Counters.BASE_COUNT = 0;
                    Counters.PATCH_COUNT = 0;

                    // Counts only the CatIDs added to the list; duplicates are not counted. The
                    // value appears in the log and in the status text.
                    long iCount = 0;
                    if (dtFiles != null)
                    {
                        if (dtFiles.Rows.Count > 0)
                        {
                            cDeleteList.Clear();
                            #region "Loop by each"

                            Manager.WriteLog("CALLING AppendList() => Count => " + dtFiles.Rows.Count + "; DBNo => " + CURRENT_DB_NUMBER);
                            Manager.WriteLog("DeleteList Count => " + cDeleteList.Count + "; DBNo => " + CURRENT_DB_NUMBER);
                            
                            for (int z = 0; z < dtFiles.Rows.Count; z++)
                            {
                                try
                                {
                                    // Each column falls back to 0, "" or false when it is DBNull.
                                    // Values too large for Convert.ToInt16, such as SetNameID,
                                    // RStatus or Patch, throw OverflowException. The row is then
                                    // skipped and logged by the catch around the row.
                                    Int64 CatID = dtFiles.Rows[z]["ID"] == DBNull.Value ? 0 : Convert.ToInt64(dtFiles.Rows[z]["ID"]);

                                    Int64 lngLongPathID = dtFiles.Rows[z]["LongPathID"] == DBNull.Value ? 0 : Convert.ToInt64(dtFiles.Rows[z]["LongPathID"]);
                                    Int64 lngLPathID = dtFiles.Rows[z]["LPathID"] == DBNull.Value ? 0 : Convert.ToInt64(dtFiles.Rows[z]["LPathID"]);

                                    // Neither date is read from the table; both carry the time at
                                    // which the row is read.
                                    DateTime dtLastBackup = System.DateTime.Now, dtLastModified = System.DateTime.Now;
                                    int iSetNameID = dtFiles.Rows[z]["SetNameID"] == DBNull.Value ? 0 : Convert.ToInt16(dtFiles.Rows[z]["SetNameID"]);
                                    string sFileExtension = dtFiles.Rows[z]["Extension"] == DBNull.Value ? "" : Convert.ToString(dtFiles.Rows[z]["Extension"]);
                                    string sSubFolder = dtFiles.Rows[z]["SubFolder"] == DBNull.Value ? "" : Convert.ToString(dtFiles.Rows[z]["SubFolder"]);
                                    string sBackupLocation = dtFiles.Rows[z]["BackupLocation"] == DBNull.Value ? "" : Convert.ToString(dtFiles.Rows[z]["BackupLocation"]);
                                    string sStoreName = dtFiles.Rows[z]["StoreName"] == DBNull.Value ? "" : Convert.ToString(dtFiles.Rows[z]["StoreName"]);
                                    bool bCatFile = false, bExternalSource = false;

                                    int iRestoreStatus = dtFiles.Rows[z]["RStatus"] == DBNull.Value ? 0 : Convert.ToInt16(dtFiles.Rows[z]["RStatus"]);

                                    string sFile = dtFiles.Rows[z]["File"] == DBNull.Value ? "" : Convert.ToString(dtFiles.Rows[z]["File"]);
                                    string sFilename = dtFiles.Rows[z]["Filename"] == DBNull.Value ? "" : Convert.ToString(dtFiles.Rows[z]["Filename"]);
                                    string sOrigName = dtFiles.Rows[z]["OrigName"] == DBNull.Value ? "" : Convert.ToString(dtFiles.Rows[z]["OrigName"]);
                                    // Fixed at 1, since neither query selects a StoreMethod
                                    // column.
                                    int iStoreMethod = 1;
                                    // Attributes are passed through DecryptString before they are
                                    // stored, so DeleteList holds the decrypted text.
                                    string sAttributes = dtFiles.Rows[z]["Attributes"] == DBNull.Value ? "" : DecryptString(Convert.ToString(dtFiles.Rows[z]["Attributes"]));
                                    int iEncryptMethod = dtFiles.Rows[z]["EncryptMethod"] == DBNull.Value ? 0 : Convert.ToInt16(dtFiles.Rows[z]["EncryptMethod"]);
                                    double dblOriginalSize = dtFiles.Rows[z]["OrigSize"] == DBNull.Value ? 0 : Convert.ToDouble(dtFiles.Rows[z]["OrigSize"]);
                                    double dblPreparedSize = dtFiles.Rows[z]["PrepSize"] == DBNull.Value ? 0 : Convert.ToDouble(dtFiles.Rows[z]["PrepSize"]);
                                    int iBlockSize = 0, iMaxBlock = 0;

                                    string sDependentFolder = dtFiles.Rows[z]["DependentFolder"] == DBNull.Value ? "" : Convert.ToString(dtFiles.Rows[z]["DependentFolder"]);
                                    string sFullPatch = dtFiles.Rows[z]["FullPFolder"] == DBNull.Value ? "" : Convert.ToString(dtFiles.Rows[z]["FullPFolder"]);
                                    int iPatch = dtFiles.Rows[z]["Patch"] == DBNull.Value ? 0 : Convert.ToInt16(dtFiles.Rows[z]["Patch"]);
                                    string sPatchName = dtFiles.Rows[z]["PatchName"] == DBNull.Value ? "" : Convert.ToString(dtFiles.Rows[z]["PatchName"]);
                                    string sBasePatchName = dtFiles.Rows[z]["BasePatchName"] == DBNull.Value ? "" : Convert.ToString(dtFiles.Rows[z]["BasePatchName"]);
                                    string CatFileName = "";
                                    string sPlugInName = dtFiles.Rows[z]["Plugin"] == DBNull.Value ? "" : Convert.ToString(dtFiles.Rows[z]["Plugin"]);

                                    int iBitBackupModule = dtFiles.Rows[z]["BitBackupModule"] == DBNull.Value ? 0 : Convert.ToInt16(dtFiles.Rows[z]["BitBackupModule"]);
                                    bool bSplit = dtFiles.Rows[z]["Split"] == DBNull.Value ? false : Convert.ToBoolean(dtFiles.Rows[z]["Split"]);
                                    int iSplitCount = dtFiles.Rows[z]["SplitCount"] == DBNull.Value ? 0 : Convert.ToInt32(dtFiles.Rows[z]["SplitCount"]);

                                    string sCloudBackupLocation = dtFiles.Rows[z]["CloudBackupLocation"] == DBNull.Value ? "" : Convert.ToString(dtFiles.Rows[z]["CloudBackupLocation"]);
                                    string sGoogleDriveFileID = dtFiles.Rows[z]["GoogleDriveFileID"] == DBNull.Value ? "" : Convert.ToString(dtFiles.Rows[z]["GoogleDriveFileID"]);
                                    string sOneDriveFileID = dtFiles.Rows[z]["OneDriveFileID"] == DBNull.Value ? "" : Convert.ToString(dtFiles.Rows[z]["OneDriveFileID"]);

                                    int iS3ID = dtFiles.Rows[z]["S3ID"] == DBNull.Value ? 0 : Convert.ToInt32(dtFiles.Rows[z]["S3ID"]);
                                    int iDBXID = dtFiles.Rows[z]["DBXID"] == DBNull.Value ? 0 : Convert.ToInt32(dtFiles.Rows[z]["DBXID"]);
                                    int iODID = dtFiles.Rows[z]["ODID"] == DBNull.Value ? 0 : Convert.ToInt32(dtFiles.Rows[z]["ODID"]);
                                    int iGDID = dtFiles.Rows[z]["GDID"] == DBNull.Value ? 0 : Convert.ToInt32(dtFiles.Rows[z]["GDID"]);

                                    long iBBCatID = dtFiles.Rows[z]["BBCatID"] == DBNull.Value ? 0 : Convert.ToInt64(dtFiles.Rows[z]["BBCatID"]);

                                    string _File = "";
                                    try
                                    {
                                        #region "Baseline check"

                                        // Patch 1 gives the log prefix "(B)" and Patch 2 gives
                                        // "(P)"; any other value gives no prefix. The same two
                                        // values feed BASE_COUNT and PATCH_COUNT later on.
                                        if (iPatch == 2) _File = "(P)";
                                        else if (iPatch == 1) _File = "(B)";
                                        #endregion
                                    }
                                    catch { }
                                    
                                    try
                                    {
                                        int iDSNo = 0;
                                        // Only status 12 does anything here: it writes a log line.
                                        // Statuses 8 and 6 take no action at this point.
                                        if (iRestoreStatus == 12)
                                        {
                                            #region "Restore Status = 12 => Delete"
                                            Manager.WriteLog("[" + CatID + "] => RStatus = 12");
                                            iDSNo = 12;
                                            #endregion
                                        }
                                        else if (iRestoreStatus == 8)
                                        {
                                        }
                                        else if (iRestoreStatus == 6)
                                        {
                                        }

                                        #region "Files to be Deleted"
                                        // A CatID already present in cDeleteList is not added or
                                        // counted again. The count drives the "Loading files(n)"
                                        // status text. The places that hold the file are read as
                                        // Add_To_Collection reads them.
                                        if (!cDeleteList.Any(x => (x.CatID == CatID)))
                                        {
                                            iCount++;
                                            Manager.WriteLog("=>(" + iCount + ") " + _File + " : [" + CatID + "] - " + sOrigName);
                                            // A blank location becomes "1111", so all four
                                            // location flags read below come out true.
                                            if (string.IsNullOrEmpty(sBackupLocation.Trim())) sBackupLocation = "1111";
                                            // Padding makes sure indexes 0 to 4 exist. For
                                            // example, "1" becomes "10000", so only cloud flag 0
                                            // is true; longer strings stay unchanged.
                                            sCloudBackupLocation = sCloudBackupLocation.PadRight(5, '0');
                                            // True only when the string has a character at index i
                                            // and that character is '1'. For example, flag("0101",
                                            // 3) is true and flag("01", 3) is false.
                                            Func<string, int, bool> flag = (s, i) => s.Length > i && s[i] == '1';
                                            // Server is true if position 0 or position 3 is '1'.
                                            // For example, "1000" and "0001" give true, while
                                            // "0110" gives false.
                                            bool bServer = flag(sBackupLocation, 0) || flag(sBackupLocation, 3);
                                            // Filename falls back to File when it is empty. Flags
                                            // are passed positionally: location indexes 1 and 2,
                                            // then bServer, then bServer only when
                                            // Filters.HaveDisk_Location is set, then cloud indexes
                                            // 0, 1, 4 and 3 in that order. The DeleteList
                                            // constructor's parameter order decides what each one
                                            // means.
                                            cDeleteList.Add(new DeleteList(CatID, lngLongPathID, lngLPathID, dtLastBackup, dtLastModified, iSetNameID, sFileExtension, sSubFolder, sBackupLocation,
                                                false, true, iRestoreStatus, sAttributes, iStoreMethod, iEncryptMethod, sFile, sFilename == "" ? sFile : sFilename, sStoreName, sOrigName,
                                                sPlugInName.Trim(), 0, 0, iPatch, sPatchName, sFullPatch, sDependentFolder, sBasePatchName, "", dblOriginalSize, dblPreparedSize, iBitBackupModule,
                                                bSplit, iSplitCount, sCloudBackupLocation, sGoogleDriveFileID, sOneDriveFileID, iS3ID, iDBXID, iODID, iGDID, iBBCatID,
                                                flag(sBackupLocation, 1), flag(sBackupLocation, 2), bServer, bServer && !string.IsNullOrEmpty(Filters.HaveDisk_Location),
                                                flag(sCloudBackupLocation, 0), flag(sCloudBackupLocation, 1), flag(sCloudBackupLocation, 4), flag(sCloudBackupLocation, 3), 0, 0, 0, 0, 0));
                                        }
                                        #endregion
                                    }
                                    catch { }

                                    // Shown for every row, duplicates included, and always with
                                    // the count of unique entries so far.
                                    if (bLoadCustom) AddStatus(getcultureText(langfile, "GarleVik", "statusMSG5", "Loading files") + "(" + iCount + "), " + getcultureText(langfile, "GarleVik", "statusMSG6", "please wait") + "...");
                                    else AddStatus("Loading files(" + iCount + "), please wait...");
                                }

                                catch (Exception ex)
                                {
                                    // A row that fails conversion is left out while the loop goes
                                    // on. The list then ends up shorter than the table, which
                                    // triggers the single re-read below.
                                    Manager.WriteLog("Excp(AppendList) - " + ex.Message.ToString(), 0);
                                }
                            }
                            #endregion
                        }
                    }
                    
                    Manager.WriteLog("Batch Count - (" + dtFiles.Rows.Count + "; " + cDeleteList.Count + "); DBNo => " + CURRENT_DB_NUMBER);
                    // For example, 100 rows with two repeated CatIDs give 98 entries. That is a
                    // mismatch, so the rows are read once more, give 98 again, and the loop ends
                    // with bCountMatched still false.
                    if (dtFiles.Rows.Count == cDeleteList.Count)
                    {
                        #region "Count Equal"
                        bCountMatched = true;
                        #endregion
                        break;
                    }
                    else
                    {
                        #region "Count NOT Equal"
                        // On the second pass a mismatch ends the loop and keeps the list just
                        // built.
                        if (bRetryCodeReader) break;

                        cDeleteList.Clear();
                        Manager.WriteLog("cDeleteList(After Clear) - " + cDeleteList.Count);
                        bRetryCodeReader = true;
                        #endregion
                    }
                }

                #region "Grouping by CatId(DoubleUp)"
                
                // Only after a mismatch is the list passed through Distinct, which uses
                // DeleteList's own equality, and ordered by CatID. A matched list keeps the row
                // order of dtFiles.
                if (!bCountMatched)
                {
                    List<DeleteList> UniqueList = cDeleteList.Distinct().OrderBy(x => x.CatID).ToList();
                    Manager.WriteLog("UniqueList - " + UniqueList.Count);

                    cDeleteList = UniqueList;
                    Manager.WriteLog("cDeleteList - " + cDeleteList.Count);
                }
            #endregion

                Int64 count = 0;

                #region "Check BASE and PATCH count"
                // Base and patch totals are taken from the final list, after any Distinct step.
                count = cDeleteList.Count(item => item.Patch == 1);
                Counters.BASE_COUNT = count;
                if (count > 0) Manager.WriteLog("BASE COUNT  => " + Counters.BASE_COUNT, 0);

                count = cDeleteList.Count(item => item.Patch == 2);
                Counters.PATCH_COUNT = count;
                if (count > 0) Manager.WriteLog("PATCH COUNT => " + Counters.PATCH_COUNT, 0);
                #endregion

                #region "Check to show message"

                // During the retry routine Batch_Count is set to the full selection rather than
                // added to, because that routine reloads all rows left over in one batch.
                if (Counters.RETRY_FAILED_ROUTINE)
                {
                    Counters.Batch_Count = Counters.Files_Selected;

                    Manager.WriteLog("RETRY_FAILED_ROUTINE => " + Counters.RETRY_FAILED_ROUTINE.ToString());
                    Manager.WriteLog("Batch_Count => " + Counters.Batch_Count);

                    if (Filters.USE_MULTICORE)
                    {
                        try
                        {
                            // Brings the overall byte counter into line with the selection. For
                            // example, with Bytes_Selected 1000, RES_Bytes_Restored 400 and a
                            // batch of 250, Bytes_Restored_Overall becomes 350, so 400 + 350 + 250
                            // = 1000.
                            double dblRestored_Bytes = Counters.RES_Bytes_Restored + Counters.Bytes_Restored_Overall + cDeleteList.Sum(item => item.OrigSize);
                            if (Counters.Bytes_Selected != dblRestored_Bytes)
                            {
                                Manager.WriteLog("Bytes_Selected         => " + Counters.Bytes_Selected);
                                Manager.WriteLog("dblRestored_Bytes      => " + dblRestored_Bytes);
                                Manager.WriteLog("Bytes_Restored_Overall => " + Counters.Bytes_Restored_Overall);

                                Counters.Bytes_Restored_Overall = Counters.Bytes_Selected - (Counters.RES_Bytes_Restored + cDeleteList.Sum(item => item.OrigSize));

                                Manager.WriteLog("RES_Bytes_Restored     => " + Counters.RES_Bytes_Restored);
                                Manager.WriteLog("Bytes_Restored_Overall => " + Counters.Bytes_Restored_Overall);
                            }
                        }
                        catch { }

                        try
                        {
                            Manager.WriteLog("(lstDecompressing) => " + lstDecompressed.Count);
                            lstDecompressed.Clear();
                            Manager.WriteLog("(lstDecompressing(AfterCleared)) => " + lstDecompressed.Count);
                        }
                        catch { }

                        try
                        {
                            Manager.WriteLog("(lstRestored)  => " + lstRestored.Count);

                            Manager.WriteLog("(lstRestored(Duplicate)) => " + lstRestored_Duplicate.Count);
                        }
                        catch { }
                    }
                }
                else Counters.Batch_Count += cDeleteList.Count;
                #endregion

                #region "Check to reset Done_Count"
                // Keeps the done count plus the new batch from exceeding the selection. For
                // example, with 1000 selected, 900 done and a batch of 200, the done count is
                // lowered to 800 and the download done count is set to the same value.
                if ((Counters.Restore_Done_Count_Overall + cDeleteList.Count) > Counters.Files_Selected)
                {
                    Counters.Restore_Done_Count_Overall = Counters.Files_Selected - cDeleteList.Count;
                    Counters.Download_Done_Count_Overall = Counters.Restore_Done_Count_Overall;
                }
                #endregion

                Manager.WriteLog("BATCH COUNT => " + Counters.Batch_Count, 0);

                dtFiles = null;
                // Stage lists and error counters are reset here so each batch starts its counting
                // from empty.
                lstDownloaded.Clear();
                lstDecrypted.Clear();
                lstDecompressed.Clear();
                lstBaseRestore.Clear();

                Counters.Download_Error_Count = 0;
                Counters.Restore_Error_Count = 0;

                if (Counters.RETRY_FAILED_ROUTINE) Log_Counters_Info();

                // Cleared here only on the normal path; if an exception lands in the outer catch,
                // the flag keeps its earlier value.
                bFetchingItemsFromDB = false;

                #region "Load to Delete"
                // In multicore mode, items still at the NOT_RESTORED stage are counted for the
                // log, and Parallel_Down_Completed is reset.
                if (Filters.USE_MULTICORE)
                {
                    List<DeleteList> lst = cDeleteList.FindAll(item => item.Stage == (int)Counters.STAGES.NOT_RESTORED).ToList();
                    if (lst != null)
                    {
                        Manager.WriteLog("Items count - " + lst.Count);
                        Parallel_Down_Completed = false;
                    }
                }
                #endregion
                
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(AppendList) - " + ex.Message.ToString(), 0);
            }
            // Clears the status text on every path, including after an exception.
            AddStatus(" ");
        }

        /// <summary>
        /// Closes the batch whose DTemp SNo is OldSNo and, when the retry routine is on, builds and
        /// loads the F_CATALOG retry table. It then recalculates the resume counters from DTemp. It
        /// relies on get_RTemp_Info refreshing Manager.lstDTemp before each lookup.
        /// </summary>
        void MoveToNextBatch(long OldSNo)
        {
            string sQuery = "";

            try
            {
                Manager.WriteLog("CALLING MoveToNextBatch()..." + OldSNo);

                try
                {
                    #region "Implementation for delete temp db after retry routine"

                    //Check this to avoid the CURRENT_DB_NUMBER reassignment (VERY IMP)
                    //If retry done then the number should not change
                    //F_Catalog info in the case of Retry routine
                    get_RTemp_Info();

                    // If an F_CATALOG row exists, its SNo becomes the current number. If none
                    // exists while MC_RES_FAILED_RETRY is set, the flag is turned off so that the
                    // normal purge below runs.
                    DTemp item = Manager.lstDTemp.FirstOrDefault(obj => obj.TableName == "F_CATALOG");
                    if (item == null)
                    {
                        if (Filters.MC_RES_FAILED_RETRY)
                        {
                            Manager.WriteLog("MNB=>F_Catalog tempDB not exist in RTemp - " + Filters.MC_RES_FAILED_RETRY.ToString());
                            Filters.MC_RES_FAILED_RETRY = false;
                        }
                    }
                    else
                    {
                        Manager.WriteLog("MNB=>CURRENT_DB_NUMBER(FCatalog) - " + item.SNo);
                        CURRENT_DB_NUMBER = item.SNo;
                    }

                    // The purge runs only outside failed-retry mode and never on the F_CATALOG
                    // table; the table name is compared without regard to case.
                    if (!Filters.MC_RES_FAILED_RETRY)
                    {
                        Manager.WriteLog("MNB=>RETRY_FAILED_ROUTINE - " + Counters.RETRY_FAILED_ROUTINE.ToString());

                        DTemp Curr_Item = Manager.lstDTemp.FirstOrDefault(obj => obj.SNo == OldSNo);
                        if (Curr_Item != null)
                        {
                            if (Curr_Item.TableName.ToLower() != "f_catalog")
                            {
                                #region "Delete Restored records from tempDBs"
                                // Rows whose RSTATUS is NULL, 0 or 12 are removed. Rows with 1
                                // through 11 stay in the table for a later retry.
                                sQuery = "DELETE FROM " + Curr_Item.DBName + ".dbo." + Curr_Item.TableName + " WHERE ([RSTATUS] IS NULL OR [RSTATUS] = 0 OR [RSTATUS] = 12)";
                                iCount = set_Data(sQuery);
                                #endregion

                                #region "Update RTEMP => restored status"
                                // Counts the rows left in the table and totals their ORIGSIZE.
                                sQuery = "SELECT COUNT(*) AS REC_COUNT, SUM(ORIGSIZE) AS RES_SIZE " +
                                         " FROM " + Curr_Item.DBName + ".dbo." + Curr_Item.TableName +
                                         " WHERE ([RSTATUS] > 0 AND [RSTATUS] < 12)";
                                DataTable dt = get_Data(sQuery);

                                long lngRecCount = 0, lngRecSize = 0;
                                if (dt != null)
                                {
                                    if (dt.Rows.Count > 0)
                                    {
                                        lngRecCount = Convert.ToInt64(dt.Rows[0]["REC_COUNT"]);
                                        // The size is read only when rows remain. SUM over no rows
                                        // returns NULL, and Convert.ToInt64 on DBNull throws.
                                        if (lngRecCount > 0) lngRecSize = Convert.ToInt64(dt.Rows[0]["RES_SIZE"]);
                                    }
                                }

                                // For example, RecordsCount 1000 with 30 rows remaining writes
                                // status 2 with DeletedCount 970. With nothing remaining, status 3
                                // is written with the full counts and sizes.
                                if (lngRecCount > 0)
                                    sQuery = "UPDATE RBBACKUP.dbo.DTemp SET [STATUS] = 2, [DeletedCount] = " + (Curr_Item.RecordsCount - lngRecCount) + ", [DeletedSize] = " + (Curr_Item.RecordsSize - lngRecSize) + " WHERE SNo = " + Curr_Item.SNo;
                                else
                                    sQuery = "UPDATE RBBACKUP.dbo.DTemp SET [STATUS] = 3, [DeletedCount] = " + Curr_Item.RecordsCount + ", [DeletedSize] = " + Curr_Item.RecordsSize + " WHERE SNo = " + Curr_Item.SNo;

                                iCount = set_Data(sQuery);
                                #endregion

                                try
                                {
                                    // Once no DTemp row has Status below 2, the retry routine is
                                    // switched on, so F_CATALOG is built further down in this same
                                    // call.
                                    get_RTemp_Info();
                                    if (Manager.lstDTemp.Count(obj => obj.Status < 2) == 0)
                                    {
                                        if (!Counters.RETRY_FAILED_ROUTINE)
                                        {
                                            Manager.WriteLog("MNB=>No temp tables exist with Status=1 so force to update F_Catalog.");
                                            Counters.RETRY_FAILED_ROUTINE = true;
                                        }
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                    #endregion
                }
                catch (Exception exx)
                {
                    Manager.WriteLog("Excp(MoveToNextBatch) - " + exx.Message.ToString(), 0);
                }

                #region "To Move to Next Batch"

                #region "Code to check retry failed condition"

                // From here on, the leftover rows of every status-2 table are gathered into
                // F_RBBACKUP.dbo.F_CATALOG and loaded as one batch.
                if (Counters.RETRY_FAILED_ROUTINE)
                {
                    #region "Code to create F_Catalog-tempDB"

                    //Added the F_CATALOG(TempDB) information to the restore list
                    CurrentDBName = "F_RBBACKUP";
                    CurrentDBTableName = "F_CATALOG";

                    Manager.WriteLog("MNB=>RTemp Count - " + Manager.lstDTemp.Count);
                    // F_CATALOG is built only when lstDTemp has no row for F_RBBACKUP and
                    // F_CATALOG; otherwise the existing one is reused.
                    if (!Manager.lstDTemp.Any(obj => (obj.DBName == CurrentDBName && obj.TableName == CurrentDBTableName)))
                    {
                        // Only tables with status 2 still hold rows left over. If there are none,
                        // nothing is built and no DTemp row is added.
                        sQuery = "SELECT * FROM [DTemp] WHERE [STATUS] = 2";
                        DataTable dt = get_Data(sQuery);
                        if (dt != null)
                        {
                            if (dt.Rows.Count > 0)
                            {
                                // Drops any earlier F_RBBACKUP first, so that the CREATE below
                                // does not fail.
                                sQuery = "IF EXISTS(SELECT * FROM SYS.DATABASES  WHERE [NAME] = 'F_RBBACKUP') DROP DATABASE F_RBBACKUP";
                                Manager.WriteLog("SQLTDB => sQuery - " + sQuery);

                                iCount = set_Data(sQuery);
                                Manager.WriteLog("SQLTDB => Status - " + iCount);

                                sQuery = "CREATE DATABASE F_RBBACKUP";
                                iCount = set_Data(sQuery);
                                Manager.WriteLog("TempDB added - F_RBBACKUP");

                                // The WHERE 1 = 2 condition copies the column layout of
                                // DCatalogDflt without copying any rows.
                                sQuery = "SELECT * INTO F_RBBACKUP.dbo.F_CATALOG FROM RBBACKUP.dbo.[DCatalogDflt] WHERE 1 = 2";
                                iCount = set_Data(sQuery);

                                Manager.WriteLog("MNB=>Table added - " + sTempDBName + iTempDBCounter + ".dbo." + sTempDBTableName + iTempDBTableCounter);

                                for (int i = 0; i < dt.Rows.Count; i++)
                                {
                                    try
                                    {
                                        #region "Create F_Cat-TempDB with the items remaining"

                                        // The INSERT maps columns by position, so the order of
                                        // this SELECT must match the DCatalogDflt layout. OrigName
                                        // is taken from Filename, BasePatchName is empty, and a
                                        // literal 1 fills its column. A table that fails is logged
                                        // and the loop moves on.
                                        sQuery = " USE MASTER; INSERT INTO F_RBBACKUP.dbo.F_CATALOG " +
                                                    " SELECT C.[ID], C.[SetNameID], C.[Extension], C.[SubFolder], C.[File], C.[Filename], C.[LPathID], C.[LongPathID],  " +
                                                    " C.[Filename] AS OrigName, " +
                                                    " C.StoreMethod, C.[StoreName], C.[EncryptMethod], C.[Attributes], " +
                                                    " C.[Patch], C.[FullPFolder], C.[PatchName], '' AS [BasePatchName], C.[DependentFolder], C.[BitBackupModule], C.[Split], C.[SplitCount], " +
                                                    " C.[PlugIn], 1, " +
                                                    " C.[OrigSize], C.[PrepSize], " +
                                                    " C.[BackupLocation], C.[CloudBackupLocation], C.[S3ID], C.[DBXID], C.[ODID], C.[GDID], C.[OneDriveFileID], C.[GoogleDriveFileID], BBCatID " +
                                                    " FROM " + Convert.ToString(dt.Rows[i]["DBName"]) + ".dbo." + Convert.ToString(dt.Rows[i]["TableName"]) + " C " +
                                                    " WHERE ([RStatus] > 0 AND [RStatus] < 12 AND [RStatus] IS NOT NULL)";
                                        iCount = set_Data(sQuery);
                                        #endregion
                                    }
                                    catch (Exception ex)
                                    {
                                        Manager.WriteLog("Excp(MoveToNextBatch) - " + ex.Message.ToString(), 0);
                                    }
                                }

                                // Registers the new table in DTemp with positional values, so the
                                // refresh below can find it by its table name.
                                sQuery = "INSERT INTO [RBBACKUP].dbo.[DTemp] VALUES('" + CurrentDBName + "', '" + CurrentDBTableName + "', 0, 0, 0, 0, 0, 0, 1)";
                                iCount = set_Data(sQuery);
                            }
                        }
                    }
                    else
                        Manager.WriteLog("MNB=>F_Catalog already exist.");
                    #endregion

                    #region "Code to load rest of the recordsets from Single batch(except F_Catalog)"

                    get_RTemp_Info();
                    // Picks the Status 1 row whose SNo is the current number or whose table is
                    // F_CATALOG, the one just registered or the one already there.
                    DTemp Curr_Item = Manager.lstDTemp.FirstOrDefault(obj => (obj.Status == 1 && (obj.SNo == CURRENT_DB_NUMBER || obj.TableName == CurrentDBTableName)));
                    if (Curr_Item != null)
                    {
                        #region "Update Successful count"
                        // Success counts and sizes already present in that table are added to the
                        // RES counters. Empty values are skipped, and the size is read only when
                        // the count is above zero.
                        DataTable dtCount = get_Count_TempDB(Curr_Item);
                        if (dtCount != null)
                        {
                            if (dtCount.Rows.Count > 0)
                            {
                                String sCount = Convert.ToString(dtCount.Rows[0]["SuccCount"]);
                                if (!string.IsNullOrEmpty(sCount))
                                {
                                    long lngSuccCount = Convert.ToInt64(sCount), dblSuccSize = 0;
                                    if (lngSuccCount > 0)
                                    {
                                        Manager.WriteLog("MNB=> lngSuccCount => " + lngSuccCount);
                                        Counters.RES_Restore_Done_Count += lngSuccCount;

                                        sCount = Convert.ToString(dtCount.Rows[0]["SuccSize"]);
                                        if (!string.IsNullOrEmpty(sCount)) dblSuccSize = Convert.ToInt64(sCount);
                                        if (dblSuccSize > 0) Counters.RES_Bytes_Restored += dblSuccSize;
                                    }
                                }
                            }
                        }
                        #endregion

                        // Both branches read F_RBBACKUP.dbo.F_CATALOG, because the retry flag is
                        // passed as true. The thread runs with Filters.MAX_STACK_SIZE; when
                        // running via source code, the load runs inline on the current thread
                        // instead.
                        if (!Manager.RUN_Via_SourceCode)
                        {
                            thMain = new Thread(() => AppendList(getData_TempDB(Curr_Item, true)), Filters.MAX_STACK_SIZE);
                            thMain.Start();
                        }
                        else
                            AppendList(getData_TempDB(Curr_Item, true));
                    }
                    #endregion
                }
                #endregion
                
                #region "Big Calc of RESUME & RETRY COUNTERS"
                // Rebuilds the resume counters from the last copy of Manager.lstDTemp. For
                // example, RecordsCount 600 and 400 give Files_Selected 1000 when it was 0.
                // DeletedCount 970 and 0 then set RES_Restore_Done_Count to 970; if the totals are
                // equal, they are only logged.
                if (Filters.MC_RES_FAILED_RETRY)
                {
                    if (Manager.lstDTemp.Count > 0)
                    {
                        if (Counters.Files_Selected == 0)
                        {
                            Counters.Files_Selected = Manager.lstDTemp.Sum(x => x.RecordsCount);
                            Counters.Bytes_Selected = Manager.lstDTemp.Sum(x => x.RecordsSize);
                        }

                        Int64 lngDeletedCount = Manager.lstDTemp.Sum(x => x.DeletedCount);
                        Int64 lngDeletedSize = Manager.lstDTemp.Sum(x => x.DeletedSize);
                        
                        Manager.WriteLog("Files_Selected - " + Counters.Files_Selected, 3);
                        Manager.WriteLog("Bytes_Selected - " + Counters.Bytes_Selected, 3);

                        if (Counters.Files_Selected != lngDeletedCount)
                        {
                            Counters.RES_Restore_Done_Count = lngDeletedCount;
                            Counters.RES_Bytes_Restored = lngDeletedSize;
                        }
                        else
                            Manager.WriteLog("lngFilesCount - " + lngDeletedCount, 3);

                        Manager.WriteLog("RES_Restore_Done_Count - " + Counters.RES_Restore_Done_Count, 3);
                        Manager.WriteLog("RES_Bytes_Restored - " + Counters.RES_Bytes_Restored, 3);

                        Manager.WriteLog("Elapsed : " + Format_Time(Counters.RES_ElapsedTime + sw.Elapsed), 3);

                        // Batch_Count is overwritten with Restore_Done_Count rather than added to.
                        Counters.Batch_Count = Counters.Restore_Done_Count;
                    }
                }
                #endregion
                #endregion
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(MoveToNextBatch) - " + ex.Message.ToString(), 0);
            }
        }

        #region "Delete Temp db"
        /// <summary>
        /// Returns true when sysdatabases has a row with that name. A null name is bound as DBNull,
        /// and = NULL matches no row, so the result is false. Any error also yields false and is
        /// logged.
        /// </summary>
        public bool CheckDatabaseExists(string database)
        {
            string Query = "SELECT * FROM master.dbo.sysdatabases WHERE [name] = @name";
            bool exist;

            System.Data.SqlClient.SqlConnection sqlConnection = new System.Data.SqlClient.SqlConnection(DBConn.Conn_String);
            System.Data.SqlClient.SqlCommand sqlCommand = new System.Data.SqlClient.SqlCommand(Query, sqlConnection);
            sqlCommand.Parameters.AddWithValue("@name", (object)database ?? DBNull.Value);

            try
            {
                sqlConnection.Open();
                System.Data.SqlClient.SqlDataReader dataReader = sqlCommand.ExecuteReader();
                exist = dataReader.HasRows;
            }
            catch (Exception ex)
            {
                exist = false;
                Manager.WriteLog("Excp(CheckDatabaseExists) - " + ex.Message.ToString(), 0);
            }
            finally
            {
            }

            try
            {
                // Closing happens outside the first try so it runs on both the success and the
                // failure path; errors while closing are ignored.
                sqlConnection.Close();
                sqlCommand.Dispose();
            }
            catch (Exception rr) { }

            return exist;
        }

        /// <summary>
        /// Quotes the name as an identifier and doubles any embedded double quotes, so ab"c becomes
        /// "ab""c"; a null name becomes "". The affected row count is ignored and failures are only
        /// logged.
        /// </summary>
        public void MakeDatabaseOnline(string database)
        {
            string sSQL = String.Concat("ALTER DATABASE \"" + (database ?? "").Replace("\"", "\"\""), "\" SET ONLINE");

            System.Data.SqlClient.SqlConnection sqlConnection = new System.Data.SqlClient.SqlConnection(DBConn.Conn_String);
            System.Data.SqlClient.SqlCommand sqlCommand = new System.Data.SqlClient.SqlCommand(sSQL, sqlConnection);

            try
            {
                sqlConnection.Open();
                int iResult = sqlCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(MakeDatabaseOnline) - " + ex.Message.ToString(), 0);
            }
            finally
            {
            }

            try
            {
                sqlConnection.Close();
                sqlCommand.Dispose();
            }
            catch (Exception r) { }
        }
        #endregion
    }
}
