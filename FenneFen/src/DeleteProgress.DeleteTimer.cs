/*
 * Runs a batched delete from a WinForms timer. Each tick loads a batch of DeleteList items from
 * the SQL or non-SQL source into cDeleteList, then hands them to Delete_Routine one at a time, or
 * in groups of up to 50 through concurrent FTP sessions. When done plus error counts reach
 * Batch_Count, it rolls batch counters into overall totals and loads the next batch; when they
 * reach Files_Selected, it stops the timer and logs a summary. Helper methods reset restore flags
 * in RBBACKUP, read and drop the temporary databases listed in DTemp, and write each item's
 * RSTATUS back to the current table. Work starts on new threads sized by Filters.MAX_STACK_SIZE,
 * or inline when Manager.RUN_Via_SourceCode is set, and the static Filters and Counters flags
 * carry the state each tick reads.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using rbFTPTransfer;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using Delimon.Win32.IO;

namespace FenneFen
{
    public partial class DeleteProgress : Form
    {
        /// <summary>
        /// Forces the database into single-user mode, rolling back other connections' open
        /// transactions, and then drops it in the same batch. Returns true only when
        /// ExecuteNonQuery completes; any exception from opening or executing is logged and gives
        /// false.
        /// </summary>
        public bool DropDatabase(string database)
        {
            // A null name becomes empty, and each double quote is doubled so the name stays inside
            // the double-quoted identifier: a"b becomes "a""b".
            string sName = (database ?? "").Replace("\"", "\"\"");
            // For the name sales the batch reads ALTER DATABASE "sales" SET SINGLE_USER WITH
            // ROLLBACK IMMEDIATE; DROP DATABASE "sales".
            string queryString = string.Concat("ALTER DATABASE \"" + sName, "\" SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE \"", sName, "\"");
            bool bStatus;
            using (SqlConnection connection = new SqlConnection(DBConn.Conn_String))
            {
                SqlCommand command = new SqlCommand(queryString, connection);
                try
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                    bStatus = true;
                }
                catch (Exception ex)
                {
                    bStatus = false;
                    Manager.WriteLog("Excp(DropDatabase) - " + ex.Message.ToString(), 0);
                }
                // Close and Dispose errors are swallowed so that the status set above is what gets
                // returned; the using block also disposes the connection.
                try
                {
                    connection.Close();
                    command.Dispose();
                }
                catch (Exception)
                {
                }
            }
            return bStatus;
        }

        /// <summary>
        /// Each pass rechecks that the database exists, brings it online and attempts the drop. The
        /// loop ends on a successful drop, when the database is gone, or after the fourth failure.
        /// The return value only says whether an exception escaped, so a database that failed all
        /// four drops still returns true.
        /// </summary>
        public bool PurgeDatabase(string database)
        {
            bool bStatus;
            int iCount = 0;
            try
            {
                while (true)
                {
                    if (CheckDatabaseExists(database))
                    {
                        MakeDatabaseOnline(database);
                        bool bRtn = DropDatabase(database);
                        if (bRtn)
                        {
                            break;
                        }
                        else
                        {
                            // Trace of the failure limit: failures one to three raise iCount to 1,
                            // 2 and 3; the fourth failure finds 3 > 2 and breaks, giving four drop
                            // attempts at most.
                            if (iCount > 2)
                            {
                                break;
                            }
                            else
                            {
                                iCount += 1;
                            }
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                bStatus = true;
            }
            catch (Exception ex)
            {
                bStatus = false;
                Manager.WriteLog("Excp(DropDatabase) - " + ex.Message.ToString(), 0);
            }
            return bStatus;
        }

        /// <summary>
        /// Drops F_RBBACKUP if present and empties DTemp, then resets the restore flags and purges
        /// every database named in Manager.lstDTemp. The DTemp table is emptied before the list is
        /// walked, so the databases purged are those already loaded into Manager.lstDTemp, for
        /// example by get_RTemp_Info.
        /// </summary>
        void Drop_TempDBs()
        {
            try
            {
                string sQuery = "";
                sQuery = "IF EXISTS(SELECT * FROM SYS.DATABASES  WHERE [NAME] = 'F_RBBACKUP') DROP DATABASE F_RBBACKUP;";
                iCount = set_Data(sQuery);

                sQuery = "DELETE FROM [RBBACKUP].dbo.[DTemp];";
                iCount = set_Data(sQuery);

                // Outside source mode Reset_MainDB runs on its own thread, so its updates overlap
                // with the purge loop below instead of finishing first.
                if (!Manager.RUN_Via_SourceCode)
                {
                    thMain = new Thread(() => Reset_MainDB(), Filters.MAX_STACK_SIZE);
                    thMain.Start();
                }
                else
                {
                    Reset_MainDB();
                }

                foreach (DTemp item in Manager.lstDTemp)
                {
                    PurgeDatabase(item.DBName);
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Drop_TempDBs) - " + ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Clears restore marks: catalog rows whose RESTORE is 1 or -1 go back to 0, other values
        /// stay, and every row of SETNAMES and Split_Data gets RStatus 0.
        /// </summary>
        void Reset_MainDB()
        {
            int iCount = 0;
            try
            {
                Manager.WriteLog("Calling Reset_Marked_Files()...");
                string sQuery = "UPDATE [RBBACKUP].dbo.[CATALOG] SET [RESTORE] = 0 WHERE (([RESTORE] = 1) OR ([RESTORE] = -1))";
                iCount = set_Data(sQuery);

                sQuery = "UPDATE [RBBACKUP].dbo.[SETNAMES] SET [RStatus] = 0";
                iCount = set_Data(sQuery);

                // The Split_Data update has its own empty catch, so any exception from it is
                // dropped without a log entry, and the two earlier updates still stand.
                try
                {
                    sQuery = "UPDATE [RBBACKUP].dbo.[Split_Data] SET [RStatus] = 0";
                    iCount = set_Data(sQuery);
                }
                catch
                {

                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Reset_MainDB) - " + ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Reads every DTemp row in SNo order into DTemp objects and, when at least one row
        /// converts, replaces Manager.lstDTemp with them. An empty table or a failed read leaves
        /// the previous list in place.
        /// </summary>
        void get_RTemp_Info()
        {
            try
            {
                Manager.WriteLog("CALLING get_RTemp_Info()...");
                string sQuery = @"SELECT [SNo], [DBName], [TableName], ID_From, ID_To, RecordsCount, RecordsSize,  DeletedCount, DeletedSize, [Status] " +
                @" FROM RBBACKUP.dbo.DTemp " +
                " ORDER BY SNo";
                Manager.WriteLog("sQuery - " + sQuery);

                DataTable dtRTemp = get_Data(sQuery);
                List<DTemp> lstDTemp = new List<DTemp>();
                if (dtRTemp != null)
                {
                    Manager.WriteLog("dtRTemp.Count - " + dtRTemp.Rows.Count);
                    if (dtRTemp.Rows.Count > 0)
                    {
                        for (int iRowCnt = 0; iRowCnt < dtRTemp.Rows.Count; iRowCnt++)
                        {
                            try
                            {
                                // DBNull turns into 0 for numeric columns and into an empty string
                                // for text columns, so a partly filled row still produces an
                                // entry.
                                long lSNo = Convert.ToInt64(dtRTemp.Rows[iRowCnt]["SNo"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[iRowCnt]["SNo"]));
                                string sDBName = Convert.ToString(dtRTemp.Rows[iRowCnt]["DBName"] == DBNull.Value ? "" : Convert.ToString(dtRTemp.Rows[iRowCnt]["DBName"]));
                                string sTableName = Convert.ToString(dtRTemp.Rows[iRowCnt]["TableName"] == DBNull.Value ? "" : Convert.ToString(dtRTemp.Rows[iRowCnt]["TableName"]));
                                long lID_From = Convert.ToInt64(dtRTemp.Rows[iRowCnt]["ID_From"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[iRowCnt]["ID_From"]));
                                long lID_To = Convert.ToInt64(dtRTemp.Rows[iRowCnt]["ID_To"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[iRowCnt]["ID_To"]));
                                long lRecordsCount = Convert.ToInt64(dtRTemp.Rows[iRowCnt]["RecordsCount"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[iRowCnt]["RecordsCount"]));
                                long lRecordsSize = Convert.ToInt64(dtRTemp.Rows[iRowCnt]["RecordsSize"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[iRowCnt]["RecordsSize"]));
                                // The DeletedCount and DeletedSize columns are held and logged
                                // under the Restored labels and passed to DTemp in those
                                // positions.
                                long lRestoredCount = Convert.ToInt64(dtRTemp.Rows[iRowCnt]["DeletedCount"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[iRowCnt]["DeletedCount"]));
                                long lRestoredSize = Convert.ToInt64(dtRTemp.Rows[iRowCnt]["DeletedSize"] == DBNull.Value ? 0 : Convert.ToInt64(dtRTemp.Rows[iRowCnt]["DeletedSize"]));
                                int iStatus = Convert.ToInt32(dtRTemp.Rows[iRowCnt]["Status"] == DBNull.Value ? 0 : Convert.ToInt32(dtRTemp.Rows[iRowCnt]["Status"]));
                                Manager.WriteLog("SNo-" + lSNo + "; DBName-" + sDBName + "; TableName-" + sTableName  + "; ID_From-" + lID_From + "; ID_To-" + lID_To);
                                Manager.WriteLog("RecordsCount-" + lRecordsCount + "; RecordsSize-" + lRecordsSize + "; RestoredCount-" + lRestoredCount
                                    + "; RestoredSize-" + lRestoredSize + "; Status-" + iStatus);
                                lstDTemp.Add(new DTemp(lSNo, sDBName, sTableName, lID_From, lID_To, lRecordsCount, lRecordsSize, lRestoredCount, lRestoredSize, iStatus));
                            }
                            catch (Exception ex)
                            {
                                Manager.WriteLog("Excp(get_DTemp_Info-1) - " + ex.Message.ToString(), 0);
                            }
                        }
                    }
                    Manager.WriteLog("RTemp Count - (" + dtRTemp.Rows.Count + "; " + lstDTemp.Count + ")");
                }
                if (lstDTemp != null)
                {
                    if (lstDTemp.Count > 0)
                    {
                        Manager.lstDTemp = lstDTemp;
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(get_RTemp_Info) - " + ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Writes one key and value under Filters.ResumeDelete_Section_Name in the resume INI in
        /// the startup folder. It does nothing when no INI name is configured, and a write failure
        /// is logged, not thrown.
        /// </summary>
        void Update_ResumeDeleteINI(string sKey, string sValue)
        {
            try
            {
                Manager.WriteLog("Update_ResumeDeleteINI()- Key : " + sKey + "; Value : " + sValue);
                if (!string.IsNullOrEmpty(Filters.ResumeDelete_INI))
                {
                    try
                    {
                        string sFilename = AppendBS(Application.StartupPath) + Filters.ResumeDelete_INI;
                        IniFile IniFile = new IniFile(sFilename);
                        IniFile.IniWriteValue(Filters.ResumeDelete_Section_Name, sKey, sValue);
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(Update_ResumeDeleteINI) - " + ex.Message.ToString());
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        async Task Delete_Data(DeleteList item_Failed, int iStatus)
        {
            string sQuery = "";
            try
            {
                if (string.IsNullOrEmpty(CurrentDBName) || string.IsNullOrEmpty(CurrentDBTableName))
                {
                    Manager.WriteLog("DD: DB/Table name is empty");
                    return;
                }
                sQuery = @"UPDATE " + CurrentDBName + ".dbo." + CurrentDBTableName + " SET [RSTATUS] = " + iStatus + @" WHERE [ID] = @ID";
                Manager.WriteLog("DD-Query - " + sQuery);
                using (SqlConnection sqlConn = new SqlConnection(DBConn.Conn_String))
                {
                    SqlCommand sqlCmd = new SqlCommand(sQuery, sqlConn);
                    await sqlConn.OpenAsync();
                    using (SqlTransaction tran = sqlConn.BeginTransaction())
                    {
                        using (SqlCommand command = new SqlCommand(sQuery, sqlConn, tran))
                        {
                            command.Parameters.AddWithValue("@ID", item_Failed.CatID);
                            try
                            {
                                // The in-memory RStatus changes only after the update returns
                                // without an exception, so a failed update leaves the item's old
                                // status.
                                await command.ExecuteNonQueryAsync();

                                item_Failed.RStatus = iStatus;
                            }
                            catch (Exception ex)
                            {
                                // On a failed update the transaction is rolled back and the error
                                // logged; exceptions from the outer steps are logged together with
                                // the query text.
                                tran.Rollback();
                                Manager.WriteLog("Excp(Delete_Data) - " + ex.Message.ToString(), 0);
                            }
                            tran.Commit();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Delete_Data) - " + ex.Message.ToString(), 0);
                Manager.WriteLog("Excp(Delete_Data) - sQuery: " + sQuery.ToString(), 0);
            }
        }

        /// <summary>
        /// Synchronous form of Delete_Data with the same query and parameter.
        /// MC_Update_Success_Items uses it so that each row is written before the item is marked as
        /// done.
        /// </summary>
        void Delete_Data_Last(DeleteList item_Failed, int iStatus)
        {
            string sQuery = "";
            try
            {
                if (string.IsNullOrEmpty(CurrentDBName) || string.IsNullOrEmpty(CurrentDBTableName))
                {
                    Manager.WriteLog("DD: DB/Table name is empty");
                    return;
                }
                sQuery = @"UPDATE " + CurrentDBName + ".dbo." + CurrentDBTableName + " SET [RSTATUS] = " + iStatus + @" WHERE [ID] = @ID";
                Manager.WriteLog("DD-Query - " + sQuery);
                using (SqlConnection sqlConn = new SqlConnection(DBConn.Conn_String))
                {
                    SqlCommand sqlCmd = new SqlCommand(sQuery, sqlConn);
                    sqlConn.Open();
                    using (SqlTransaction tran = sqlConn.BeginTransaction())
                    {
                        using (SqlCommand command = new SqlCommand(sQuery, sqlConn, tran))
                        {
                            command.Parameters.AddWithValue("@ID", item_Failed.CatID);
                            try
                            {
                                command.ExecuteNonQuery();
                                item_Failed.RStatus = iStatus;
                            }
                            catch (Exception ex)
                            {
                                tran.Rollback();
                                Manager.WriteLog("Excp(Delete_Data_Last) - " + ex.Message.ToString(), 0);
                            }
                            tran.Commit();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Delete_Data_Last) - " + ex.Message.ToString(), 0);
                Manager.WriteLog("Excp(Delete_Data_Last) - sQuery: " + sQuery.ToString(), 0);
            }
        }

        /// <summary>
        /// Runs only when Filters.USE_MULTICORE is set. Takes every item at STAGE_16 not yet
        /// written back, stores its stage as RSTATUS and sets DB_UPDATE_DONE, so a later call skips
        /// it.
        /// </summary>
        void MC_Update_Success_Items()
        {
            try
            {
                if (Filters.USE_MULTICORE)
                {
                    List<DeleteList> tmp_List = cDeleteList.FindAll(item => (item.Stage == (int)DeleteStage.STAGE_16) && (item.DB_UPDATE_DONE == false)).ToList();
                    if (tmp_List != null)
                    {
                        if (tmp_List.Count > 0)
                        {
                            Manager.WriteLog("MC_Update_Success_Items - " + tmp_List.Count);
                            foreach (var item in tmp_List)
                            {
                                try
                                {
                                    // Delete_Data_Last catches its own errors, so DB_UPDATE_DONE
                                    // is set even when the row update failed and was only logged.
                                    Delete_Data_Last(item, item.Stage);
                                    item.DB_UPDATE_DONE = true;
                                }
                                catch { }
                            }
                        }
                        tmp_List = null;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Timer handler that acts as the run's state machine. While Filters.PAUSE_RESTORE is true
        /// it only pumps messages, so elapsed time, progress and dispatch all stand still. On the
        /// first tick it starts the first load; on later ticks it moves to the next batch, finishes
        /// the run, or hands out more work.
        /// </summary>
        void tmrDelete_Tick(object sender, EventArgs e)
        {
            try
            {
                Application.DoEvents();
                if (Filters.PAUSE_RESTORE == false)
                {
                    // First tick only. It clears the routine and progress flags, switches the bar
                    // to marquee and starts the stopwatch. It also sets bFetchingItemsFromDB,
                    // which blocks the INI write and every dispatch branch below until it is
                    // cleared; this handler only ever sets that flag to true.
                    if (bFirstTime)
                    {
                        Manager.WriteLog("Routine - First Batch", 2);
                        bFirstTime = false;
                        Filters.Restore_All_DB_Update_Done = true;
                        bFetchingItemsFromDB = true;
                        Counters.Download_Routine = false;
                        Counters.Decrypt_Routine = false;
                        Counters.Decompress_Routine = false;
                        Counters.DownloadInProgress = false;
                        Counters.DecryptionInProgress = false;
                        Counters.DecompressionInProgress = false;
                        pbStatus.Enabled = true;
                        pbStatus.Minimum = 0;
                        pbStatus.Maximum = 100;
                        pbStatus.Style = ProgressBarStyle.Marquee;
                        sw.Start();

                        Application.DoEvents();
                        // Preferences are loaded only when no FTP login is held yet, so the FTP
                        // settings exist before any session work.
                        if (string.IsNullOrEmpty(Preferences.FTPLogin))
                            get_Preferences_Info();
                        btnPause.Visible = true;
                        if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                        {
                            // With Filters.USE_TEMP_DB the first SQL load goes through
                            // Add_Data_To_TempDB. Otherwise rows from get_Data_SQL go straight
                            // into the collection, and non-SQL sources use get_Data_MDB.
                            if (!Filters.USE_TEMP_DB)
                            {
                                if (!Manager.RUN_Via_SourceCode)
                                {
                                    thMain = new Thread(() => Add_To_Collection(get_Data_SQL()), Filters.MAX_STACK_SIZE);
                                    thMain.Start();
                                }
                                else
                                {
                                    Add_To_Collection(get_Data_SQL());
                                }
                            }
                            else
                            {
                                if (!Manager.RUN_Via_SourceCode)
                                {
                                    thMain = new Thread(() => Add_Data_To_TempDB(), Filters.MAX_STACK_SIZE);
                                    thMain.Start();
                                }
                                else
                                {
                                    Add_Data_To_TempDB();
                                }
                            }
                        }
                        else
                        {
                            if (!Manager.RUN_Via_SourceCode)
                            {
                                thMain = new Thread(() => Add_To_Collection(get_Data_MDB()), Filters.MAX_STACK_SIZE);
                                thMain.Start();
                            }
                            else
                            {
                                Add_To_Collection(get_Data_MDB());
                            }
                        }
                    }

                    Application.DoEvents();
                    // The INI keeps RES_ElapsedTime plus the stopwatch, so a resumed run keeps
                    // counting from its earlier total. The write is skipped while a batch is
                    // loading, and its errors are ignored.
                    if (!string.IsNullOrEmpty(Filters.ResumeDelete_INI) && (bFetchingItemsFromDB == false))
                    {
                        try
                        {
                            string sFilename = AppendBS(Application.StartupPath) + Filters.ResumeDelete_INI;
                            IniFile IniFile = new IniFile(sFilename);
                            IniFile.IniWriteValue(Filters.ResumeDelete_Section_Name, "ElapsedTime", (Counters.RES_ElapsedTime + sw.Elapsed).ToString());
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // bLoadCustom picks the label text from the language file; otherwise the fixed
                    // English label is used.
                    if (bLoadCustom)
                        StatuslblTime.Text = getcultureText(langfile, "GarleVik", "RP_StatuslblTime", "Elapsed") + " : " + Format_Time(Counters.RES_ElapsedTime + sw.Elapsed);
                    else
                        StatuslblTime.Text = "Elapsed : " + Format_Time(Counters.RES_ElapsedTime + sw.Elapsed);

                    try
                    {
                        // Dispatch waits until loading is finished and Files_Selected is positive;
                        // with zero files selected the tick only logs the count.
                        if ((bFetchingItemsFromDB == false) && (Counters.Files_Selected > 0))
                        {
                            try
                            {
                                // Outside source mode each tick starts a new thread for
                                // Update_Progress, so the progress update does not block the
                                // timer.
                                if (!Manager.RUN_Via_SourceCode)
                                {
                                    thMain = new Thread(() => Update_Progress(), Filters.MAX_STACK_SIZE);
                                    thMain.Start();
                                }
                                else
                                {
                                    Update_Progress();
                                }
                            }
                            catch { }

                            Application.DoEvents();

                            if (Manager.DLog)
                            {
                                Manager.WriteLog("Delete_Done_Count         - " + Counters.Delete_Done_Count, 0);
                                Manager.WriteLog("Delete_Error_Count        - " + Counters.Delete_Error_Count, 0);
                                Manager.WriteLog("Delete_Done_Count_Overall - " + Counters.Delete_Done_Count_Overall, 0);
                                Manager.WriteLog("Delete_Error_Count_Overall - " + Counters.Delete_Error_Count_Overall, 0);
                                Manager.WriteLog("Batch_Count               - " + Counters.Batch_Count, 0);
                                Manager.WriteLog("RETRY_FAILED_ROUTINE      - " + Counters.RETRY_FAILED_ROUTINE.ToString(), 0);
                                Manager.WriteLog("Files_Selected            - " + Counters.Files_Selected, 0);
                            }
                            // Next-batch test. The batch and overall done and error counts must
                            // sum to Batch_Count, Batch_Count must differ from Files_Selected, and
                            // no retry routine may be running. Example: Batch_Count 500 and
                            // Files_Selected 1000 with 480 done and 20 errors gives 500 = 500, so
                            // the next batch loads.
                            if (((Counters.Delete_Done_Count + Counters.Delete_Error_Count + Counters.Delete_Done_Count_Overall + Counters.Delete_Error_Count_Overall) == Counters.Batch_Count)
                                && (Counters.Batch_Count != Counters.Files_Selected)
                                && (Counters.RETRY_FAILED_ROUTINE == false))
                            {
                                AddStatus("");
                                Manager.WriteLog("Routine - Next Batch", 0);
                                // Setting the fetch flag again stops dispatch on later ticks until
                                // the new batch is in, and clearing DELETE_IN_PROGRESS lets the
                                // first item of the new batch start.
                                bFetchingItemsFromDB = true;
                                Filters.DELETE_IN_PROGRESS = false;
                                AddStatus("Loading Next Batch...");
                                show_Filename_InProgress("");

                                // Batch counts move into the overall totals before being zeroed,
                                // so the sum tested above is unchanged: 480 + 20 + 0 + 0 becomes 0
                                // + 0 + 480 + 20.
                                Counters.Delete_Error_Count_Overall += Counters.Delete_Error_Count;
                                Counters.Delete_Done_Count_Overall += Counters.Delete_Done_Count;
                                Counters.Bytes_Deleted_Overall += Counters.Bytes_Deleted;
                                Counters.Delete_Error_Count = 0;
                                Counters.Delete_Done_Count = 0;
                                Counters.Bytes_Deleted = 0;

                                // The three working collections are emptied before the reload.
                                // This reload uses get_Data_SQL or get_Data_MDB directly, never
                                // the temp-database path used on the first tick.
                                cDeleteList.Clear();
                                cPatchList.Clear();
                                cChunksList.Clear();

                                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                                {
                                    if (!Manager.RUN_Via_SourceCode)
                                    {
                                        thMain = new Thread(() => Add_To_Collection(get_Data_SQL()), Filters.MAX_STACK_SIZE);
                                        thMain.Start();
                                    }
                                    else
                                    {
                                        Add_To_Collection(get_Data_SQL());
                                    }
                                }
                                else
                                {
                                    if (!Manager.RUN_Via_SourceCode)
                                    {
                                        thMain = new Thread(() => Add_To_Collection(get_Data_MDB()), Filters.MAX_STACK_SIZE);
                                        thMain.Start();
                                    }
                                    else
                                    {
                                        Add_To_Collection(get_Data_MDB());
                                    }
                                }
                            }
                            else if ((Counters.Delete_Done_Count + Counters.Delete_Error_Count + Counters.Delete_Done_Count_Overall + Counters.Delete_Error_Count_Overall) == Counters.Files_Selected)
                            {
                                Manager.WriteLog("Routine - Delete Complete/Error");
                                // Stopping the timer here ends all later ticks, so the summary and
                                // cleanup below run once.
                                tmrDelete.Enabled = false;
                                bDeleteCompleed = true;
                                if ((Counters.Delete_Error_Count == 0) && (Counters.Delete_Error_Count_Overall == 0))
                                {
                                    if (Filters.DELETE_EXCLUSIONS)
                                        AddStatus("Delete Completed, with Exclusion(s).");
                                    else
                                        AddStatus("Delete Completed.");
                                }
                                else
                                {
                                    AddStatus("Delete Completed with error(s).");
                                }
                                lblWorkInProgress.Visible = false;
                                lblProgress.Text = "";
                                sw.Stop();
                                pbStatus.Style = ProgressBarStyle.Continuous;
                                cpRestored.Value = 100;
                                pbStatus.Value = 100;
                                btnPause.Text = "Close";

                                Manager.WriteLog("------------------------------------------", 0);
                                Manager.WriteLog("Files Selected - " + ToFormattedThousands(Counters.Files_Selected.ToString()) + " File(s)", 0);
                                Manager.WriteLog("Files Deleted  - " + ToFormattedThousands((Counters.Delete_Done_Count + Counters.Delete_Done_Count_Overall).ToString()) + " File(s)", 0);
                                Manager.WriteLog("Bytes Selected - " + SizeSuffix(Convert.ToInt64(Counters.Bytes_Selected)), 0);
                                Manager.WriteLog("Bytes Deleted  - " + SizeSuffix(Convert.ToInt64(Counters.Bytes_Deleted + Counters.Bytes_Deleted_Overall)), 0);
                                if ((Counters.Delete_Error_Count > 0) || (Counters.Delete_Error_Count_Overall > 0))
                                {
                                    long lData = Counters.Delete_Error_Count + Counters.Delete_Error_Count_Overall;
                                    Manager.WriteLog("Files Not Deleted - " + lData.ToString() + " File(s)", 0);
                                }
                                Manager.WriteLog("------------------------------------------", 0);
                                
                                // Only a run with no errors in any batch deletes the resume INI
                                // and calls Update_SetNames_Status(0, 0); a run with errors keeps
                                // the INI for a later resume.
                                if ((Counters.Delete_Error_Count == 0) && (Counters.Delete_Error_Count_Overall == 0))
                                {
                                    //---Updating flag in Table Source
                                    string sIniFile = AppendBS(Application.StartupPath) + Filters.ResumeDelete_INI;
                                    if (Delimon.Win32.IO.File.Exists(sIniFile))
                                    {
                                        Manager.WriteLog("DELETING - " + sIniFile);
                                        Delimon.Win32.IO.File.Delete(sIniFile);
                                    }
                                    Update_SetNames_Status(0, 0);
                                    //---Updating flag in Table Source
                                }

                                CheckErrorInDeleteFiles();

                                // When close-on-finish is checked, processes are killed by name
                                // and the process exits with code 1; each later exit call is
                                // wrapped so that a throw does not stop the next one.
                                if (chkCloseDeleteFinish.Checked)
                                {
                                    FindKillProcess("FenneFen");
                                    FindAndKillProcess();
                                    try
                                    {
                                        System.Environment.Exit(1);
                                    }
                                    catch { }
                                    try
                                    {
                                        Application.ExitThread();
                                    }
                                    catch { }
                                    try
                                    {
                                        Application.Exit();
                                    }
                                    catch { }
                                    try
                                    {
                                        Close();
                                    }
                                    catch { }
                                }
                            }
                            else if (Filters.IsMultipleSessionDelete)
                            {
                                if (Filters.SESSION_BATCH_COMPLETED)
                                {
                                    Filters.SESSION_BATCH_COMPLETED = false;
                                    // Takes up to 50 items still at STAGE_0 that have not failed.
                                    // With none left, the flag goes straight back to true, so the
                                    // next tick checks again.
                                    lstDelColl = cDeleteList.Where(x => (x.Stage == (int)DeleteStage.STAGE_0) && (x.DELETE_FAILED == false)).Take(50).ToList();
                                    if (lstDelColl.Count > 0)
                                    {
                                        if (!Manager.RUN_Via_SourceCode)
                                        {
                                            thMain = new Thread(() => MultipleSessionDelete(), Filters.MAX_STACK_SIZE);
                                            thMain.Start();
                                        }
                                        else
                                        {
                                            MultipleSessionDelete();
                                        }
                                    }
                                    else
                                    {
                                        Filters.SESSION_BATCH_COMPLETED = true;
                                    }
                                }
                                else
                                {
                                    Manager.WriteLog("SESSION_BATCH_COMPLETED - " + Filters.SESSION_BATCH_COMPLETED.ToString());
                                }
                            }
                            else if (((Filters.DELETE_IN_PROGRESS == false) && (Filters.DELETE_PATCH_IN_PROGRESS == false)))
                            {
                                Filters.DELETE_IN_PROGRESS = true;
                                try
                                {
                                    // Picks the first STAGE_0 item that has not failed; cCurrItem
                                    // is a field, and the thread lambda reads that field when it
                                    // runs.
                                    cCurrItem = cDeleteList.FirstOrDefault(x => ((x.Stage == (int)DeleteStage.STAGE_0) && (x.DELETE_FAILED == false)));
                                    if (cCurrItem != null)
                                    {
                                        if (!Manager.RUN_Via_SourceCode)
                                        {
                                            thMain = new Thread(() => Delete_Routine(cCurrItem), Filters.MAX_STACK_SIZE);
                                            thMain.Start();
                                        }
                                        else
                                        {
                                            Delete_Routine(cCurrItem);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Manager.WriteLog("Excp(tmrDelete_Tick-1) - " + ex.Message.ToString(), 0);
                                }
                            }
                            else
                            {
                                // While an item or a patch is still being deleted, the tick only
                                // logs both flags and waits for the next tick.
                                Manager.WriteLog("DELETE_IN_PROGRESS       - " + Filters.DELETE_IN_PROGRESS.ToString());
                                Manager.WriteLog("DELETE_PATCH_IN_PROGRESS - " + Filters.DELETE_PATCH_IN_PROGRESS.ToString());
                            }
                        }
                        else if (Counters.Files_Selected == 0)
                            Manager.WriteLog("Files_Selected - " + Counters.Files_Selected, 0);
                        Application.DoEvents();
                    }
                    catch (StackOverflowException)
                    {
                        Manager.WriteLog("SOE(DT)");
                    }
                    catch (OutOfMemoryException)
                    {
                        Manager.WriteLog("Excp(OME)(DT)");
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(tmrDelete_Tick) - " + ex.Message.ToString(), 0);
                    }
                }
            }
            catch (StackOverflowException)
            {
                Manager.WriteLog("SOE(DT)");
            }
            catch (OutOfMemoryException)
            {
                Manager.WriteLog("Excp(OME)(DT)");
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(tmrDelete_Tick) - " + ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Prepares the concurrent FTP sessions and queues the server items of lstDelColl, then
        /// runs Delete_Routine for every item in the group one after another. Each item waits until
        /// MT_CHECK1 is cleared elsewhere. SESSION_BATCH_COMPLETED is set at the end even after an
        /// exception, which lets the timer start the next group.
        /// </summary>
        void MultipleSessionDelete()
        {
            try
            {
                if (Filters.IsMultipleSessionDelete)
                {
                    Manager.WriteLog("IsMultipleSessionDelete => " + Filters.IsMultipleSessionDelete.ToString(), 3);
                    if (ftpClientNet == null)
                        ftpClientNet = new FTPClient();
                    strFTPPort = Preferences.FTPPort;
                    strFTPURL = Preferences.ServerURL;

                    // For the two listed locations a live login is ensured first. A null or empty
                    // session array triggers ConnectivityChck; a disconnected first session
                    // triggers ConnectivityChck and then a reset of the session array to null.
                    if ((Filters.Delete_Location == (int)Filters.FT.HELIOS_FTP) || (Filters.Delete_Location == (int)Filters.FT.S3))
                    {
                        if(Global.Ftpsessions == null)
                        {
                            ConnectivityChck();
                        }
                        else if ((Global.Ftpsessions != null) && (Global.Ftpsessions.Length > 0))
                        {
                            if(!Global.Ftpsessions[0].Connected)
                            {
                                ConnectivityChck();
                               
                                Global.Ftpsessions = null;
                            }
                                
                        }  
                        else
                        {
                            ConnectivityChck();
                        }

                        sConnectStatus = "";
                    }
                    // Session count and credentials are copied from the filters and preferences
                    // each time, so a change in settings applies to the next group.
                    FtpSession.NumberOfConcurrentSessions = Filters.MultipleSessionDeleteCount;
                    Manager.WriteLog("MultipleSessionDeleteCount => " + Filters.MultipleSessionDeleteCount);
                    objSession.sUName = Preferences.FTPLogin;
                    objSession.sPassword = Preferences.FTPPassword;
                    objSession.sHost = Preferences.ServerURL;
                    objSession.sPort = Preferences.FTPPort;
                    objSession.sAccount = Preferences.Authentication;
                    Thread.Sleep(500);
                    Manager.WriteLog("DeleteQueue Count => " + objSession.deleteQueue.Count);
                    // Items are queued only when the delete queue was empty on entry. If entries
                    // remain from before, nothing new is added, but the loop further down still
                    // calls Delete_Routine for this group's items.
                    bool bQueuePending = objSession.deleteQueue.Count > 0;
                    if (!bQueuePending)
                    foreach (DeleteList stItem in lstDelColl)
                    {
                        try
                        {
                            // Only items marked Server are queued, and queuing moves them from
                            // STAGE_0 to STAGE_1 so the timer's STAGE_0 selection no longer picks
                            // them.
                            if (stItem.Server)
                            {
                                stItem.Stage = (int)DeleteStage.STAGE_1;

                                // Every slash is removed from SubFolder, and PrepSize is converted
                                // to a 64-bit size for the queue entry.
                                objSession.deleteQueue.Enqueue(new FtpDownload
                                {
                                    RemotePath = stItem.StoreName,
                                    Filename = stItem.Filename,
                                    FileSize = Convert.ToInt64(stItem.PrepSize),
                                    SubFolder = stItem.SubFolder.Replace("/", ""),
                                    Download = true,
                                    lstItem = stItem,
                                    bBase = false
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp(MultipleSessionDelete) - " + ex.Message.ToString(), 0);
                        }
                    }
                    Manager.WriteLog("Queue.Count(S) => " + objSession.deleteQueue.Count);
                    // The sessions receive the queue only when this call added to an empty queue;
                    // items already waiting were handed over by an earlier call.
                    if (!bQueuePending && objSession.deleteQueue.Count > 0)
                    {
                        objSession.AddToSessionQueue();
                        Manager.WriteLog("Added to Queue => " + objSession.deleteQueue.Count);
                    }
                }

                Manager.WriteLog("lstDelColl => " + lstDelColl.Count);
                // Runs for every item in the group, server or not. The 100 ms polling keeps this
                // thread on one item until MT_CHECK1 goes false, so items finish in list order.
                foreach (DeleteList item in lstDelColl)
                {
                    try
                    {
                        MT_CHECK1 = true;
                        show_Filename_InProgress(item.OrigName);
                        Delete_Routine(item);
                        while (MT_CHECK1)
                        {
                            Manager.WriteLog("MT_CHECK1 => " + MT_CHECK1.ToString());
                            System.Threading.Thread.Sleep(100);
                        }
                        Manager.WriteLog("MT_CHECK1(E) => " + MT_CHECK1.ToString());
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(MultipleSessionDelete) - " + ex.Message.ToString(), 0);
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(MultipleSessionDelete) - " + ex.Message.ToString(), 0);
            }
            Filters.SESSION_BATCH_COMPLETED = true;
        }

        /// <summary>
        /// Retries the login until bLogin is true, with no limit on attempts. Each pass waits 2 s,
        /// logs in only if no other login holds bConnectingtoServer, and waits 0.5 s more. While
        /// another caller holds that flag, this loop just waits for the shared bLogin to become
        /// true; an exception from DoLogin ends the loop and is logged.
        /// </summary>
        private void ConnectivityChck()
        {
            try
            {
                stxtConnectServer = "";
                do
                {
                    sConnectStatus = "Connecting to server";
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(2000);
                    Manager.WriteLog("Multi-Thread FTP => Connecting to server...", 3);
                    Manager.WriteLog("Multi-Thread FTP => bConnectingtoServer 1 : " + bConnectingtoServer.ToString(), 3);
                    // The flag is set before DoLogin and cleared after it, so a second caller
                    // looping at the same time skips its own login attempt.
                    if (!bConnectingtoServer)
                    {
                        bConnectingtoServer = true;
                        Manager.WriteLog("Multi-Thread FTP => bConnectingtoServer 2 : " + bConnectingtoServer.ToString(), 3);
                        Manager.WriteLog("Multi-Thread FTP => b4 DoLogin", 3);
                        bLogin = DoLogin(false);
                        Manager.WriteLog("Multi-Thread FTP => after DoLogin", 3);
                        bConnectingtoServer = false;
                        Manager.WriteLog("Multi-Thread FTP => bConnectingtoServer 3 : " + bConnectingtoServer.ToString(), 3);
                    }
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(500);
                    sConnectStatus = "";
                } while (!bLogin);
                Manager.WriteLog("Multi-Thread FTP => Connected to server", 3);
                Manager.WriteLog("Connected to server", 0);
                sConnectStatus = "Connected to server";
                stxtConnectServer = "";
               
                // After a successful login the status reads connected and the thread pauses 1 s
                // before the caller builds its sessions.
                System.Threading.Thread.Sleep(1000);
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(ConnectivityChck) - " + ex.Message.ToString(),0);
            }
        }
    }
}
