/*
 * Keeps catalog database state for the DeleteUI form and rebuilds the catalog's FileIndex column.
 * Resume support reads DTemp progress rows into Manager.lstDTemp and derives the Counters totals
 * from rows still flagged for deletion, while reset routines clear deletion marks and RStatus
 * values. FileIndex is the zero-based position of the last backslash in a file name, or the folder
 * length for long-path rows; UpdateDefaultValues rebuilds it with set-based UPDATEs on SQL Server,
 * or on Access by paging 200000-row batches through two methods that share the form field
 * lngFileIndexCatID as a cursor, which the caller resets to 0 and loops on until it returns to 0.
 * Hyper-V catalog rows are grouped by HyperVCatID so their marks change together, and a date combo
 * box shows or hides its pickers. Reads go through get_Data and writes through set_Data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Windows.Forms;

using rbInstances;


namespace FenneFen
{
	public partial class DeleteUI: System.Windows.Forms.Form
	{
        /// <summary>
        /// Loads every row of the DTemp table into DTemp objects and publishes them as
        /// Manager.lstDTemp. NULL columns become 0 or an empty string, and the DeletedCount and
        /// DeletedSize columns feed the eighth and ninth constructor arguments. A row that fails to
        /// convert is logged and skipped, so the list can be shorter than the table.
        /// Manager.lstDTemp is replaced only when at least one row converted, so an empty read
        /// keeps the previous list.
        /// </summary>
        private void get_RTemp_Info()
        {
            try
            {
                Manager.WriteLog("CALLING get_RTemp_Info()...");
                // Three-part name: database RBBACKUP, schema dbo, so the query reads that database
                // whatever the connection's default database is.
                string sQuery = "SELECT [SNo], [DBName], [TableName], ID_From, ID_To, RecordsCount, RecordsSize,  DeletedCount, DeletedSize, [Status] FROM RBBACKUP.dbo.DTemp";
                Manager.WriteLog("sQuery - " + sQuery);
                DataTable dtRTemp = get_Data(sQuery);
                List<DTemp> lstRTemp = new List<DTemp>();
                if (dtRTemp != null)
                {
                    Manager.WriteLog("dtRTemp.Count - " + dtRTemp.Rows.Count);
                    if (dtRTemp.Rows.Count > 0)
                    {
                        for (int iIndex = 0; iIndex < dtRTemp.Rows.Count; iIndex++)
                        {
                            try
                            {
                                // Each column is tested against DBNull.Value before conversion
                                // because Convert.ToInt64 throws on DBNull; a throw on any column
                                // drops only this row.
                                long _Sno = Convert.ToInt64(dtRTemp.Rows[iIndex]["SNo"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[iIndex]["SNo"]));
                                string _DBName = Convert.ToString(dtRTemp.Rows[iIndex]["DBName"] == DBNull.Value ? "" : Convert.ToString(dtRTemp.Rows[iIndex]["DBName"]));
                                string _TableName = Convert.ToString(dtRTemp.Rows[iIndex]["TableName"] == DBNull.Value ? "" : Convert.ToString(dtRTemp.Rows[iIndex]["TableName"]));
                                long _ID_From = Convert.ToInt64(dtRTemp.Rows[iIndex]["ID_From"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[iIndex]["ID_From"]));
                                long _ID_To = Convert.ToInt64(dtRTemp.Rows[iIndex]["ID_To"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[iIndex]["ID_To"]));
                                long _RecordsCount = Convert.ToInt64(dtRTemp.Rows[iIndex]["RecordsCount"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[iIndex]["RecordsCount"]));
                                long _RecordsSize = Convert.ToInt64(dtRTemp.Rows[iIndex]["RecordsSize"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[iIndex]["RecordsSize"]));
                                long _RestoredCount = Convert.ToInt64(dtRTemp.Rows[iIndex]["DeletedCount"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[iIndex]["DeletedCount"]));
                                long _RestoredSize = Convert.ToInt64(dtRTemp.Rows[iIndex]["DeletedSize"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[iIndex]["DeletedSize"]));
                                int _Status = Convert.ToInt32(dtRTemp.Rows[iIndex]["Status"] == DBNull.Value ? 0 : Convert.ToInt32(dtRTemp.Rows[iIndex]["Status"]));

                                lstRTemp.Add(new DTemp(_Sno, _DBName, _TableName, _ID_From, _ID_To, _RecordsCount, _RecordsSize, _RestoredCount, _RestoredSize, _Status));
                            }
                            catch (Exception Ex)
                            {
                                Manager.WriteLog("Excp(get_RTemp_Info-1) - " + Ex.Message.ToString(), 0);
                            }
                        }
                    }
                }
                Manager.WriteLog("RTemp Count - (" + dtRTemp.Rows.Count + "; " + lstRTemp.Count + ")");
                if (lstRTemp.Count > 0)
                {
                    Manager.lstDTemp = lstRTemp;
                }
            }
            catch (Exception Ex)
            {
                Manager.WriteLog("Excp(get_RTemp_Info) - " + Ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Prepares the resume counters from the catalog. It counts Catalog rows still flagged for
        /// deletion with Status 2 and sums their OrigSize. On a fresh start, when
        /// Counters.Files_Selected is 0, those totals become the selection; otherwise they are what
        /// remains, and the done counters are the selection minus the remainder.
        /// </summary>
        private void get_Deleted_Info()
        {
            try
            {
                Manager.WriteLog("Calling get_Deleted_Info()...");

                Filters.USE_MULTICORE = false;
                if (!Filters.USE_MULTICORE)
                {
                    string sQuery = "SELECT Count(*) As [Files], Sum(OrigSize) As [Bytes] FROM [Catalog]  WHERE ([Delete] = 1) AND ([Status] = 2) ";
                    // Access stores a true Yes/No value as -1, so the flag test changes for
                    // TYPE_ACCESS; other database types compare with 1.
                    if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                        sQuery = "SELECT Count(*) As [Files], Sum(OrigSize) As [Bytes] FROM [Catalog]  WHERE ([Delete] = -1) AND ([Status] = 2) ";
                    Manager.WriteLog("sQuery - " + sQuery);
                    DataTable dtDel = get_Data(sQuery);
                    AddStatus("Preparing for Resume...");
                    if (dtDel != null)
                    {
                        if (dtDel.Rows.Count > 0)
                        {
                            long lngFilesCount = 0; double dblBytesCount = 0;
                            // COUNT(*) with no GROUP BY always yields one row, but SUM over no
                            // matching rows is NULL; Convert.ToString turns DBNull into an empty
                            // string, which the IsNullOrEmpty checks leave as a 0 total.
                            string sStatus = Convert.ToString(dtDel.Rows[0]["Files"]);
                            if (!string.IsNullOrEmpty(sStatus))
                                lngFilesCount = Convert.ToInt64(sStatus);

                            sStatus = Convert.ToString(dtDel.Rows[0]["Bytes"]);
                            if (!string.IsNullOrEmpty(sStatus))
                                dblBytesCount = Convert.ToInt64(sStatus);

                            if (Counters.Files_Selected == 0)
                            {
                                Counters.Files_Selected = lngFilesCount;
                                Counters.Bytes_Selected = dblBytesCount;
                                // The _FromDB copies hold the totals as first read from the
                                // database, apart from Files_Selected and Bytes_Selected.
                                Counters.Files_Selected_FromDB = lngFilesCount;
                                Counters.Bytes_Selected_FromDB = dblBytesCount;
                                Manager.WriteLog("Files_Selected_FromDB - " + Counters.Files_Selected);
                                Manager.WriteLog("Bytes_Selected_FromDB - " + Counters.Bytes_Selected);
                            }
                            else
                            {
                                Manager.WriteLog("Files_Selected - " + Counters.Files_Selected);
                                Manager.WriteLog("Bytes_Selected - " + Counters.Bytes_Selected);
                                Manager.WriteLog("lngFilesCount - " + lngFilesCount);
                                Manager.WriteLog("dblBytesCount - " + dblBytesCount);
                                // Done is the selection minus what is still flagged: 500 files
                                // selected and 120 still flagged gives RES_Restore_Done_Count 380,
                                // and bytes follow the same subtraction.
                                Counters.RES_Restore_Done_Count = Counters.Files_Selected - lngFilesCount;
                                Counters.RES_Bytes_Restored = Counters.Bytes_Selected - dblBytesCount;
                                Manager.WriteLog("RES_Restore_Done_Count - " + Counters.RES_Restore_Done_Count);
                                Manager.WriteLog("RES_Bytes_Restored - " + Counters.RES_Bytes_Restored);
                            }
                        }
                    }
                    // Cleared only when the query branch completes without throwing; an exception
                    // jumps to the outer catch and leaves the flag as it was.
                    bExecutingResumeQUery = false;
                }
                else    //USE_MULTICORE
                {
                    string sQuery = "SELECT * FROM [DTemp] ";
                    Manager.WriteLog("sQuery - " + sQuery);
                    DataTable dtRTemp = get_Data(sQuery);
                    List<DTemp> lstRTemp = new List<DTemp>();
                    AddStatus("Preparing for Resume...");

                    if (dtRTemp != null)
                    {
                        if (dtRTemp.Rows.Count > 0)
                        {
                            for (int iIndex = 0; iIndex < dtRTemp.Rows.Count; iIndex++)
                            {
                                try
                                {
                                    long _Sno = Convert.ToInt64(dtRTemp.Rows[iIndex]["SNo"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[iIndex]["SNo"]));
                                    string _DBName = Convert.ToString(dtRTemp.Rows[iIndex]["DBName"] == DBNull.Value ? "" : Convert.ToString(dtRTemp.Rows[iIndex]["DBName"]));
                                    string _TableName = Convert.ToString(dtRTemp.Rows[iIndex]["TableName"] == DBNull.Value ? "" : Convert.ToString(dtRTemp.Rows[iIndex]["TableName"]));
                                    long _ID_From = Convert.ToInt64(dtRTemp.Rows[iIndex]["ID_From"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[iIndex]["ID_From"]));
                                    long _ID_To = Convert.ToInt64(dtRTemp.Rows[iIndex]["ID_To"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[iIndex]["ID_To"]));

                                    long _RecordsCount = Convert.ToInt64(dtRTemp.Rows[iIndex]["RecordsCount"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[iIndex]["RecordsCount"]));
                                    long _RecordsSize = Convert.ToInt64(dtRTemp.Rows[iIndex]["RecordsSize"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[iIndex]["RecordsSize"]));
                                    long _RestoredCount = Convert.ToInt64(dtRTemp.Rows[iIndex]["DeletedCount"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[iIndex]["DeletedCount"]));
                                    long _RestoredSize = Convert.ToInt64(dtRTemp.Rows[iIndex]["DeletedSize"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[iIndex]["DeletedSize"]));
                                    int _Status = Convert.ToInt32(dtRTemp.Rows[iIndex]["Status"] == DBNull.Value ? 0 : Convert.ToInt32(dtRTemp.Rows[iIndex]["Status"]));

                                    lstRTemp.Add(new DTemp(_Sno, _DBName, _TableName, _ID_From, _ID_To, _RecordsCount, _RecordsSize, _RestoredCount, _RestoredSize, _Status));
                                }
                                catch (Exception Ex)
                                {
                                    Manager.WriteLog("Excp(get_Restored_Info-1) - " + Ex.Message.ToString(), 0);
                                }
                            }
                        }
                    }
                    Manager.lstDTemp = lstRTemp;

                    if (Counters.Files_Selected == 0)
                    {
                        Counters.Files_Selected = lstRTemp.Sum(x => x.RecordsCount);
                        Counters.Bytes_Selected = lstRTemp.Sum(x => x.RecordsSize);
                    }

                    long _FilesRestored = lstRTemp.Sum(x => x.DeletedCount);
                    long _BytesRestored = lstRTemp.Sum(x => x.DeletedSize);

                    Manager.WriteLog("Files_Selected - " + Counters.Files_Selected);
                    Manager.WriteLog("Bytes_Selected - " + Counters.Bytes_Selected);
                    Counters.RES_Restore_Done_Count = Counters.Files_Selected - _FilesRestored;
                    Counters.RES_Bytes_Restored = Counters.Bytes_Selected - _BytesRestored;
                    Manager.WriteLog("RES_Restore_Done_Count - " + Counters.RES_Restore_Done_Count);
                    Manager.WriteLog("RES_Bytes_Restored - " + Counters.RES_Bytes_Restored);
                }
            }
            catch (Exception Ex)
            {
                Manager.WriteLog("Excp(get_Deleted_Info) - " + Ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Returns every Catalog row to RStatus 0; the WHERE clause limits the write to rows whose
        /// value actually changes, and a failure is only logged.
        /// </summary>
        private void Reset_RStatus()
        {
            try
            {
                Manager.WriteLog("Calling Reset_RStatus()...");
                //Reset
                string sQuery = "UPDATE [CATALOG] SET [RStatus] = 0 WHERE [RStatus] != 0";
                int iAffectedRows = set_Data(sQuery);
                if (iAffectedRows > 0)
                {
                }
            }
            catch (Exception Ex)
            {
                Manager.WriteLog("Excp(Reset_RStatus) - " + Ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Processes one page of at most 200000 FullCatalog rows with LPathID above 0 and ID above
        /// the cursor lngFileIndexCatID, in ID order. For each row whose SourceFolder contains a
        /// backslash, Catalog.FileIndex is set to the length of SourceFolder. The caller repeats
        /// the call until the cursor comes back as 0: a first page ending at ID 200000 leaves the
        /// cursor there, the next call reads IDs above 200000, and an empty page sets it to 0.
        /// </summary>
        private void Update_FileIndex_MDB_LongPath256()
        {
            try
            {
                //Recalculate FileIndex
                Stopwatch sw = new Stopwatch();
                DataSet dsCat = new DataSet();
                sw.Start();

                // ORDER BY ID makes the last row of the page the highest ID, so the next page
                // starts right after it with no gaps or repeats.
                string sQuery = "SELECT Top 200000 [FullCatalog].[ID], [FullCatalog].[FileIndex], [FullCatalog].[SourceFolder] FROM [FullCatalog] WHERE ([FullCatalog].[ID] > " + lngFileIndexCatID + ") AND ([FullCatalog].[LPathID] > 0) ORDER BY [FullCatalog].[ID]";
                Manager.WriteLog("Calling(Update_FileIndex_MDB_LongPath256) - " + sQuery);

                OleDbConnection dbConnection1 = new OleDbConnection();  //ConnString to MDB
                dbConnection1.ConnectionString = DBConn.Conn_String;
                dbConnection1.Open();
                OleDbCommand cmd = new OleDbCommand(sQuery, dbConnection1);
                // A CommandTimeout of 0 makes the command wait without limit, so a long read of a
                // large page is not cut off by the default timeout.
                cmd.CommandTimeout = 0;
                OleDbDataAdapter da = new OleDbDataAdapter(cmd);
                Manager.WriteLog("Phase - 1 => " + lngFileIndexCatID);
                try
                {
                    // DoEvents pumps the form's message queue before the blocking Fill, and again
                    // for each row below, so the window keeps repainting during long batches.
                    Application.DoEvents();
                    da.Fill(dsCat, "Catlog");
                }
                catch (Exception ex)
                {
                    Manager.WriteLog("Excp(Update_FileIndex_MDB_LongPath256) OleDbDataAdapter Fill() - " + ex.Message.ToString(),0);
                }
                Manager.WriteLog("Phase - 2");

                string sFileName = "";


                // If Fill threw, the DataSet has no table, so the else branch sets
                // lngFileIndexCatID to 0 and the caller's loop ends.
                if ((dsCat != null) && (dsCat.Tables.Count > 0) && (dsCat.Tables[0].Rows.Count > 0))
                {
                    for (int iIndex = 0; iIndex < dsCat.Tables[0].Rows.Count; iIndex++)
                    {
                        Application.DoEvents();
                        try
                        {
                            sFileName = Convert.ToString(dsCat.Tables[0].Rows[iIndex]["SourceFolder"]);
                            // The cursor advances on the last row of the batch whatever its path
                            // is, so the paging loop moves past rows without a backslash.
                            if (iIndex == (dsCat.Tables[0].Rows.Count - 1))
                                lngFileIndexCatID = Convert.ToInt32(dsCat.Tables[0].Rows[iIndex]["ID"]);
                            // Rows whose SourceFolder is empty or has no backslash keep their
                            // stored FileIndex.
                            if (!string.IsNullOrEmpty(sFileName) && sFileName.Contains("\\"))
                            {
                                long iCatalogID = 0; int iFileIndex = 0;
                                // The long-path FileIndex is the full length of the folder text: a
                                // SourceFolder of D:\Long\Dir, 11 characters, gives 11.
                                iFileIndex = Convert.ToString(dsCat.Tables[0].Rows[iIndex]["SourceFolder"]).Length;
                                iCatalogID = Convert.ToInt64(dsCat.Tables[0].Rows[iIndex]["ID"]);
                                // Each qualifying row gets its own UPDATE through set_Data, keyed
                                // by its ID in Catalog; the page itself was read from FullCatalog.
                                string sQuery1 = "UPDATE [Catalog] SET [FileIndex] = " + iFileIndex + " WHERE [ID] = " + iCatalogID;
                                int iAffectedRows = set_Data(sQuery1);
                                if (iAffectedRows > 0)
                                {
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp(Update_FileIndex_MDB_LongPath256) FOR LOOP() - " + ex.Message.ToString(), 0);
                        }
                    }
                    Manager.WriteLog("Phase - 3 => " + "FileIndexCatID: " + lngFileIndexCatID);
                }
                else
                    lngFileIndexCatID = 0;

                sw.Stop();
                // Elapsed time is logged in seconds with one decimal, so 12345 ms prints as 12.3
                // seconds.
                Manager.WriteLog("Phase - 4 => " + string.Format("{0:0.0} seconds", sw.ElapsedMilliseconds / 1000.0));

                dbConnection1.Close();
                dbConnection1.Dispose();
                dsCat = null;
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Update_FileIndex_MDB_LongPath256) - " + ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Processes one page of at most 200000 Catalog rows with ID above the cursor, in ID order,
        /// setting FileIndex to the zero-based position of the last backslash in Filename. Changes
        /// are made in the filled DataTable and sent back in a single adapter Update at the end of
        /// the page. Rows without a backslash, or whose only backslash is the first character, keep
        /// their stored FileIndex. An empty or failed page sets the cursor to 0, which ends the
        /// caller's loop.
        /// </summary>
        private void Update_FileIndex_MDB()
        {
            try
            {
                //Recalculate FileIndex
                Stopwatch sw = new Stopwatch();
                DataSet dsCat = new DataSet();
                sw.Start();

                string sQuery = "SELECT Top 200000 [ID], [Filename], [FileIndex] FROM [Catalog] WHERE [ID] > " + lngFileIndexCatID + " ORDER BY [ID]";
                Manager.WriteLog("Calling(Update_FileIndex_MDB) - " + sQuery);

                OleDbConnection dbConnection1 = new OleDbConnection();  //ConnString to MDB
                dbConnection1.ConnectionString = DBConn.Conn_String;
                dbConnection1.Open();
                OleDbCommand cmd = new OleDbCommand(sQuery, dbConnection1);
                cmd.CommandTimeout = 0;
                OleDbDataAdapter da = new OleDbDataAdapter(cmd);
                Manager.WriteLog("Phase - 1 => " + lngFileIndexCatID);
                try
                {
                    Application.DoEvents();
                    // The table is named Catalog so that da.Update(dsCat, "Catalog") further down
                    // finds it under the same name.
                    da.Fill(dsCat, "Catalog");
                }
                catch (Exception ex)
                {
                    Manager.WriteLog("Excp(Update_FileIndex_MDB) OleDbDataAdapter Fill() - " + ex.Message.ToString(), 0);
                }
                Manager.WriteLog("Phase - 2");

                string sFileName = "";
                int iFileIndex = 0;


                if ((dsCat != null) && (dsCat.Tables.Count > 0) && (dsCat.Tables[0].Rows.Count > 0))
                {
                    for (int iIndex = 0; iIndex < dsCat.Tables[0].Rows.Count; iIndex++)
                    {
                        Application.DoEvents();
                        try
                        {
                            sFileName = Convert.ToString(dsCat.Tables[0].Rows[iIndex]["FileName"]);
                            if (!string.IsNullOrEmpty(sFileName) && sFileName.Contains("\\"))
                            {
                                if (iIndex == (dsCat.Tables[0].Rows.Count - 1))
                                    lngFileIndexCatID = Convert.ToInt32(dsCat.Tables[0].Rows[iIndex]["ID"]);
                                // C:\Data\a.txt has its last backslash at index 7, so FileIndex
                                // becomes 7, the length of the folder part without its trailing
                                // backslash.
                                iFileIndex = sFileName.LastIndexOf("\\");
                                iFileIndex = int.Parse(iFileIndex.ToString());
                                if (iFileIndex > 0)
                                    dsCat.Tables[0].Rows[iIndex]["FileIndex"] = iFileIndex.ToString();
                            }
                            try
                            {
                                // As in the long-path version, the cursor advances on the last
                                // row whatever its file name is. This is what lets the paging loop
                                // move past rows without a backslash.
                                if (iIndex == (dsCat.Tables[0].Rows.Count - 1))
                                    lngFileIndexCatID = Convert.ToInt32(dsCat.Tables[0].Rows[iIndex]["ID"]);
                            }
                            catch { }
                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp(Update_FileIndex_MDB) FOR LOOP() - " + ex.Message.ToString(), 0);
                        }
                    }
                    Manager.WriteLog("Phase - 3 => " + "FileIndexCatID: " + lngFileIndexCatID);
                    // The builder derives the UPDATE from the adapter's SELECT and needs the key
                    // column ID among the selected columns to build its WHERE clause; the prefix
                    // and suffix put brackets around each generated column name.
                    OleDbCommandBuilder MyCmdBdr = new OleDbCommandBuilder(da);
                    MyCmdBdr.QuotePrefix = " [";
                    MyCmdBdr.QuoteSuffix = "] ";
                    da.UpdateCommand = MyCmdBdr.GetUpdateCommand();
                    // Rows assigned in the loop are marked modified and Update writes those; rows
                    // the loop did not touch remain unchanged and are not sent.
                    da.Update(dsCat, "Catalog");
                }
                else
                    lngFileIndexCatID = 0;

                sw.Stop();
                Manager.WriteLog("Phase - 4 => " + string.Format("{0:0.0} seconds", sw.ElapsedMilliseconds / 1000.0));

                dbConnection1.Close();
                dbConnection1.Dispose();
                dsCat = null;
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Update_FileIndex_MDB) - " + ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Rebuilds FileIndex values when a reindex is requested through Filters.REINDEX and the
        /// user accepts the Yes/No prompt. Without a request, TOP 1 probes only check whether each
        /// group has a row lacking a positive FileIndex and log it. SQL Server does the rebuild
        /// with set-based UPDATEs; Access pages through Update_FileIndex_MDB and
        /// Update_FileIndex_MDB_LongPath256. The finally block clears the request in every case.
        /// </summary>
        private void UpdateDefaultValues()
        {
            DataTable dtCat = new DataTable();
            string sQuery = "";
            int iAffectedRows;
            bool _IsNFilesUpdate = false, _IsLFilesUpdate = false;

            try
            {
                try
                {
                    // A reindex request forces both the normal and the long-path pass, whether or
                    // not any FileIndex is missing.
                    if (Filters.REINDEX)
                    {
                        _IsNFilesUpdate = true;
                        _IsLFilesUpdate = true;
                    }

                    // Database types other than TYPE_SQL and TYPE_ACCESS skip the rebuild but
                    // still reach the finally block.
                    if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                    {
                        if (!Filters.REINDEX)
                        {
                            // Normal rows are those with LPathID 0 or NULL; TOP 1 is enough
                            // because only the presence of one such row matters, and the next
                            // probe does the same for long-path rows.
                            sQuery = "SELECT TOP 1 * FROM [Catalog] WHERE (([FileIndex] <= 0) OR ([FileIndex] IS NULL)) AND (([LPathID] = 0) OR ([LPathID] IS NULL))";
                            dtCat = get_Data(sQuery);
                            if (dtCat != null)
                            {
                                if (dtCat.Rows.Count > 0)
                                {
                                    Manager.WriteLog("FileIndex zero records(N) found - " + dtCat.Rows.Count, 1);
                                    _IsNFilesUpdate = true;
                                }
                            }

                            sQuery = "SELECT TOP 1 * FROM [Catalog] WHERE (([FileIndex] <= 0) OR ([FileIndex] IS NULL)) AND ([LPathID] > 0)";
                            dtCat = get_Data(sQuery);
                            if (dtCat != null)
                            {
                                if (dtCat.Rows.Count > 0)
                                {
                                    Manager.WriteLog("FileIndex zero records(LP) found - " + dtCat.Rows.Count, 1);
                                    _IsLFilesUpdate = true;
                                }
                            }
                        }

                        if (Filters.REINDEX)
                        {
                            if (_IsNFilesUpdate || _IsLFilesUpdate)
                            {
                                // Answering No skips the rebuild, yet the finally block still
                                // clears the request, so the prompt is not shown again for it.
                                if (MessageBox.Show("Reindex and Sort Folder List?", "Index", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes)
                                {
                                    EnableControls(false);
                                    AddStatus("Updating Indexes...");
                                    // NULL BBCatID and LPathID values are set to 0 first so the
                                    // later tests such as [BBCatID] = 0 and LPathID > 0 see every
                                    // row; a NULL would match neither comparison.
                                    sQuery = "UPDATE [CATALOG] SET [BBCatID] = 0 WHERE [BBCatID] IS NULL";
                                    iAffectedRows = set_Data(sQuery);

                                    sQuery = "UPDATE [CATALOG] SET [LPathID] = 0 WHERE [LPathID] IS NULL";
                                    iAffectedRows = set_Data(sQuery);

                                    if (_IsNFilesUpdate)
                                    {
                                        // LEN minus the position of the first backslash in the
                                        // reversed name is the zero-based index of the last
                                        // backslash: C:\Data\a.txt has length 13 and its reverse
                                        // has the backslash at position 6, so FileIndex is 7, the
                                        // value the Access pass computes. A name with no backslash
                                        // gets CHARINDEX 0 and therefore its full length.
                                        sQuery = "UPDATE [Catalog] SET [FileIndex] = (LEN([Filename]) - (CHARINDEX('\\', REVERSE([Filename]))))";
                                        iAffectedRows = set_Data(sQuery);
                                        // Full Image Backup rows with no BBCatID get the fixed
                                        // FileIndex 2; the LIKE pattern has no wildcard, so it
                                        // matches that plugin name as a whole.
                                        sQuery = "UPDATE [Catalog] SET [FileIndex] = 2 WHERE ([Plugin] LIKE 'Full Image Backup') AND (([BBCatID] = 0) OR ([BBCatID] IS NULL))";
                                        iAffectedRows = set_Data(sQuery);
                                    }
                                    // Runs after the Filename-based update so long-path rows end
                                    // with the length of their LongPaths256 SourceFolder; it runs
                                    // whenever the prompt is accepted, whichever flag is set.
                                    sQuery = "UPDATE [Catalog] SET [FileIndex] = (SELECT LEN(SourceFolder) FROM [LongPaths256] LP WHERE LP.LPathID = [Catalog].LPathID) WHERE [Catalog].LPathID > 0";
                                    iAffectedRows = set_Data(sQuery);

                                    AddStatus("");
                                    EnableControls(true);
                                }
                            }
                        }
                    }
                    else if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)               //MDB Special Case
                    {
                        //FileIndex zero records Count
                        if (!Filters.REINDEX)
                        {
                            sQuery = "SELECT TOP 1 * FROM [Catalog] WHERE (([FileIndex] <= 0) OR ([FileIndex] IS NULL)) AND (([LPathID] = 0) OR ([LPathID] IS NULL))";
                            dtCat = get_Data(sQuery);
                            if (dtCat != null)
                            {
                                if (dtCat.Rows.Count > 0)
                                {
                                    Manager.WriteLog("FileIndex zero records(N) found - " + dtCat.Rows.Count, 1);
                                    _IsNFilesUpdate = true;
                                }
                            }

                            sQuery = "SELECT TOP 1 * FROM [Catalog] WHERE (([FileIndex] <= 0) OR ([FileIndex] IS NULL)) AND ([LPathID] > 0)";
                            dtCat = get_Data(sQuery);
                            if (dtCat != null)
                            {
                                if (dtCat.Rows.Count > 0)
                                {
                                    Manager.WriteLog("FileIndex zero records(LP) found - " + dtCat.Rows.Count, 1);
                                    _IsLFilesUpdate = true;
                                }
                            }
                        }

                        if (Filters.REINDEX)
                        {
                            if (_IsNFilesUpdate || _IsLFilesUpdate)
                            {
                                if (MessageBox.Show("Reindex and Sort Folder List", "Index", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes)
                                {
                                    EnableControls(false);
                                    AddStatus("Updating Indexes...");
                                    sQuery = "UPDATE [CATALOG] SET [BBCatID] = 0 WHERE [BBCatID] IS NULL";
                                    iAffectedRows = set_Data(sQuery);

                                    sQuery = "UPDATE [CATALOG] SET [LPathID] = 0 WHERE [LPathID] IS NULL";
                                    iAffectedRows = set_Data(sQuery);

                                    if (_IsNFilesUpdate)
                                    {
                                        // Both paging methods share lngFileIndexCatID as their
                                        // cursor, so it is reset to 0 before each loop; each call
                                        // advances it to the last ID of its page and sets it to 0
                                        // on an empty or failed page, which ends the do-while.
                                        lngFileIndexCatID = 0;
                                        do
                                        {
                                            Update_FileIndex_MDB();
                                        }
                                        while (lngFileIndexCatID != 0);

                                        sQuery = "UPDATE [Catalog] SET [FileIndex] = 2 WHERE ([Plugin] LIKE 'Full Image Backup') AND (([BBCatID] = 0) OR ([BBCatID] IS NULL))";
                                        iAffectedRows = set_Data(sQuery);
                                    }

                                    // The long-path pass runs last so its folder-length values
                                    // replace those set from Filename, the same order as the SQL
                                    // Server branch.
                                    lngFileIndexCatID = 0;
                                    do
                                    {
                                        Update_FileIndex_MDB_LongPath256();
                                    }
                                    while (lngFileIndexCatID != 0);

                                    AddStatus("");
                                    EnableControls(true);
                                }
                            }
                        }
                    }
                }
                catch(Exception Ex)
                {
                    Manager.WriteLog("Excp(UpdateDefaultValues) - " + Ex.Message.ToString(), 0);
                }
            }
            finally
            {
                try
                {
                    // Runs in finally, so a request is consumed even when the user answered No or
                    // an update failed: the ReIndex key under Restore in BackupSetUp.ini beside
                    // the executable is set to False, and only if that file already exists.
                    string sPath = Path.Combine(Application.StartupPath, "BackupSetUp.ini");
                    if (Delimon.Win32.IO.File.Exists(sPath))
                    {
                        IniFile ini = new IniFile(sPath);
                        ini.IniWriteValue("Restore", "ReIndex", "False");
                    }
                }
                catch (Exception Ex)
                {
                    Manager.WriteLog("Excp(ReIndex) - " + Ex.Message.ToString(), 0);
                }
                // Cleared even when the ini write failed, so a later call of this method sees no
                // request and does not prompt.
                Filters.REINDEX = false;
            }
        }

        /// <summary>
        /// Clears every deletion mark in Catalog and resets DStatus on all SETNAMES rows. Access
        /// marks with -1 and other types with 1, so the Access query matches both values while the
        /// other branch matches 1 only.
        /// </summary>
        private void Reset_Marked_Files ()
        {
            int iAffectedRows = 0;

            try
            {
                Manager.WriteLog("Calling Reset_Marked_Files()...");
                string sQuery = "UPDATE [CATALOG] SET [Delete] = 0 WHERE (([Delete] = 1) OR ([Delete] = -1))";
                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                {
                    sQuery = "UPDATE [CATALOG] SET [Delete] = 0 WHERE (([Delete] = 1) OR ([Delete] = -1))";
                }
                else
                    sQuery = "UPDATE [CATALOG] SET [Delete] = 0 WHERE ([Delete] = 1)";
                iAffectedRows = set_Data (sQuery);

                sQuery = "UPDATE [SETNAMES] SET [DStatus] = 0";
                iAffectedRows = set_Data(sQuery);

                // When the manager is in the LOAD status its sub-status moves to LOAD-End after
                // the marks are cleared; an exception in either UPDATE skips this step.
                if (Manager.Status == "LOAD")
                    Manager.SubStatus = "LOAD-End";
            }
            catch(Exception Ex)
            {
                Manager.WriteLog("Excp(Reset_Marked_Files) - " + Ex.Message.ToString(), 0);
            }
        }
        
        /// <summary>
        /// Finds the distinct HyperVCatID values among marked Hyperv catalog rows and, when any
        /// exist, fills the lstHypeVCat cache from the HyperVCatalog table. The cache is loaded
        /// only while empty, so later calls reuse it instead of reading the table again. sWhere is
        /// appended straight after the fixed conditions, so it must be empty or start with a
        /// connective such as AND.
        /// </summary>
        private void LoadHyperVCatalogInfo(bool bStatus, string sWhere)
        {
            string sQuery = "", _sDelete = "";
            bool bHypervDetected = false;

            try
            {
                _sDelete = "[Delete] = 0";
                if (bStatus)
                {
                    if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                        _sDelete = "[Delete] = -1";
                    else
                        _sDelete = "[Delete] = 1";
                }

                Manager.WriteLog("Calling LoadHyperVCatalogInfo()...");

                sWhere += " AND [PlugIn] LIKE 'Hyperv'";
                // [Delete] <> 0 matches marked rows under both flag encodings, 1 and -1, and GROUP
                // BY returns each HyperVCatID once.
                sQuery = "SELECT HyperVCatID FROM [CATALOG]  WHERE [Delete] <> 0  AND [HyperVCatID] <> 0 " + sWhere + " Group By HyperVCatID";
                DataTable dt = new DataTable();
                dt = get_Data(sQuery);
                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        bHypervDetected = true;
                    }
                }

                if (bHypervDetected)
                {
                    try
                    {
                        if (lstHypeVCat.Count == 0)
                        {
                            sQuery = "Select * FROM HyperVCatalog ORDER BY [HyperVCatID]";
                            DataTable dtHyperVCat = new DataTable();
                            dtHyperVCat = get_Data(sQuery);
                            if (dtHyperVCat != null)
                            {
                                Manager.WriteLog("HyperVCatalog Count - " + dtHyperVCat.Rows.Count);
                                if (dtHyperVCat.Rows.Count > 0)
                                {
                                    for (int i = 0; i < dtHyperVCat.Rows.Count; i++)
                                    {
                                        long _CatalogID = 0, _FullBackupRefID = 0, _FileSize = 0;
                                        bool _IsDiffBackup = false;
                                        string _BackupSetName = "";
                                        // A row with a NULL or unconvertible column is logged and
                                        // left out of the cache while the remaining rows still
                                        // load.
                                        try
                                        {
                                            _CatalogID = Convert.ToInt64(dtHyperVCat.Rows[i]["HyperVCatID"]);
                                            _FullBackupRefID = Convert.ToInt64(dtHyperVCat.Rows[i]["FullRefID"]);
                                            _IsDiffBackup = Convert.ToBoolean(dtHyperVCat.Rows[i]["IsDifferential"]);
                                            _BackupSetName = Convert.ToString(dtHyperVCat.Rows[i]["HyperVName"]);
                                            _FileSize = Convert.ToInt64(dtHyperVCat.Rows[i]["Filesize"]);
                                            lstHypeVCat.Add(new HyperVCatalog(_CatalogID, _FullBackupRefID, _IsDiffBackup, _BackupSetName, _FileSize));
                                        }
                                        catch(Exception Ex)
                                        {
                                            Manager.WriteLog("Excp(LoadHyperVCatalogInfo) - " + Ex.Message.ToString());
                                        }
                                    }
                                }
                            }
                        }
                        
                    }
                    catch(Exception Ex)

                    {
                        Manager.WriteLog("Excp(LoadHyperVCatalogInfo) - " + Ex.Message.ToString());
                    }

                    if (lstHypeVCat.Count > 0)
                    {
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            try
                            {
                                long lngID = Convert.ToInt64(dt.Rows[i]["HyperVCatID"]);
                                HyperVCatalog objHyperV = lstHypeVCat.FirstOrDefault(x => x.HyperVCatID == lngID);
                                if (objHyperV != null)
                                {
                                }
                            }
                            catch(Exception Ex)
                            {
                                Manager.WriteLog("Excp(LoadHyperVCatalogInfo) - " + Ex.Message.ToString());
                            }
                        }
                    }
                }
            }
            catch(Exception Ex)
            {
                Manager.WriteLog("Excp(LoadHyperVCatalogInfo) - " + Ex.Message.ToString());
            }
        }

        /// <summary>
        /// Applies one mark state to whole Hyper-V groups: for each catalog ID given, it looks up
        /// that row's HyperVCatID and sets [Delete] on every Hyperv row sharing it, so the files of
        /// one group are marked or cleared together. bStatus true writes the mark, -1 for Access
        /// and 1 otherwise; false writes 0.
        /// </summary>
        private void CheckHypeVDependentFile(bool bStatus, string sName, long lngCatID, string sHypervIDs)
        {
            string sQuery = "", _sDelete = "";
            int iAffectedRows = 0;

            try
            {
                _sDelete = "[Delete] = 0";
                if (bStatus)
                {
                    if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                        _sDelete = "[Delete] = -1";
                    else
                        _sDelete = "[Delete] = 1";
                }

                Manager.WriteLog("Calling CheckHypeVDependentFile()...");
                // A positive lngCatID replaces sHypervIDs, so a single ID takes priority over the
                // comma-separated list.
                if (lngCatID > 0)
                    sHypervIDs = lngCatID.ToString();

                if (!string.IsNullOrEmpty(sHypervIDs))
                {
                    // The list "12, 15" splits into "12" and " 15", and Trim lets the second
                    // parse; an entry that fails to parse, such as the empty one in "12,,15", is
                    // logged and skipped while the rest are processed.
                    String[] strIDs = sHypervIDs.Split(',');
                    foreach (string strID in strIDs)
                    {
                        try
                        {
                            long lngID = Convert.ToInt64(strID.Trim());
                            sQuery = "SELECT HyperVCatID FROM [Catalog] WHERE [ID] = " + lngID;
                            DataTable dt = new DataTable();
                            dt = get_Data(sQuery);
                            if (dt != null)
                            {
                                Manager.WriteLog("Count: " + dt.Rows.Count);
                                if (dt.Rows.Count > 0)
                                {

                                    try
                                    {
                                        // A NULL HyperVCatID throws in this conversion and is
                                        // logged, so no rows are updated for that ID.
                                        long lngHypCatID = Convert.ToInt32(dt.Rows[0]["HyperVCatID"]);
                                        // LIKE without a wildcard compares the whole plugin name,
                                        // so only rows whose PlugIn equals Hyperv under the
                                        // database's collation change.
                                        sQuery = "UPDATE [CATALOG] SET " + _sDelete + " WHERE [PlugIn] LIKE 'Hyperv' AND HyperVCatID = " + lngHypCatID;
                                        iAffectedRows = set_Data(sQuery);
                                        Manager.WriteLog("RowsAffected: " + iAffectedRows);

                                        if (lstHypeVCat.Count > 0)
                                        {
                                            try
                                            {
                                                HyperVCatalog objHyperV = lstHypeVCat.FirstOrDefault(x => x.HyperVCatID == lngHypCatID);
                                                if (objHyperV != null)
                                                {
                                                }
                                            }
                                            catch (Exception Ex)
                                            {
                                                Manager.WriteLog("Excp(LoadHyperVCatalogInfo) - " + Ex.Message.ToString());
                                            }
                                        }
                                    }
                                    catch (Exception Ex)
                                    {
                                        Manager.WriteLog("Excp(CheckHypeVDependentFile) - " + Ex.Message.ToString());
                                    }
                                }
                            }
                        }
                        catch (Exception Ex)
                        {
                            Manager.WriteLog("Excp(CheckHypeVDependentFile) - " + Ex.Message.ToString());
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                Manager.WriteLog("Excp(CheckHypeVDependentFile) - " + Ex.Message.ToString());
            }
        }

        /// <summary>
        /// Shows the date pickers the selected option needs: index 0 hides both, indexes 1 to 3
        /// show only the From picker, and index 4 shows From and To. Any other index, such as -1
        /// when nothing is selected, leaves the visibility as it was.
        /// </summary>
        private void cmbDate_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                if (cmbDate.SelectedIndex == 0)
                {
                    lblDtFrom.Visible = false; dtpFrom.Visible = false;
                    lblDtTo.Visible = false; dtpTo.Visible = false;
                }
                else if (cmbDate.SelectedIndex == 1)
                {
                    lblDtFrom.Visible = true; dtpFrom.Visible = true;
                    lblDtTo.Visible = false; dtpTo.Visible = false;
                }
                else if (cmbDate.SelectedIndex == 2)
                {
                    lblDtFrom.Visible = true; dtpFrom.Visible = true;
                    lblDtTo.Visible = false; dtpTo.Visible = false;
                }
                else if (cmbDate.SelectedIndex == 3)
                {
                    lblDtFrom.Visible = true; dtpFrom.Visible = true;
                    lblDtTo.Visible = false; dtpTo.Visible = false;
                }
                else if (cmbDate.SelectedIndex == 4)
                {
                    lblDtFrom.Visible = true; dtpFrom.Visible = true;
                    lblDtTo.Visible = true; dtpTo.Visible = true;
                    // For the range option the To picker cannot go earlier than the day after
                    // From, so a From on the 10th gives a minimum To of the 11th; this handler
                    // sets the limit only when option 4 is chosen.
                    dtpTo.MinDate = dtpFrom.Value.AddDays(1);
                }
            }
            catch(Exception Ex)
            {
                Manager.WriteLog("Excp(cmbDate_SelectedIndexChanged) - " + Ex.Message.ToString(), 0);
            }
        }
    }
}
