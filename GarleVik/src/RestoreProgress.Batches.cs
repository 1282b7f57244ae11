/*
 * Tracks and advances a restore that is split into batches held in SQL Server temp tables, each
 * batch being a row of RBBACKUP.dbo.RTemp. get_RTemp_Info reloads that list into the shared
 * Manager.lstRTemp and rebuilds the selected and restored totals. MoveToNextBatch reads that list
 * to record how much of the finished batch was restored. Once no batch below status 2 is left, it
 * gathers every unrestored row into F_RBBACKUP.dbo.F_CATALOG and loads that table through
 * getData_TempDB for a retry pass. get_Count_TempDB and get_FCatalog_Success_Info count rows with
 * RStatus 12 as restored, and Drop_TempDBs with the database helpers tears the temp databases down
 * and clears restore marks in the main catalog.
 */
using Delimon.Win32.IO;

using Microsoft.VisualBasic.Devices;

using Npgsql;

using RBSysLibNet82;

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace GarleVik
{
	public partial class RestoreProgress : System.Windows.Forms.Form
	{
		// Count restored items in a temp DB table
		private DataTable get_Count_TempDB(RTemp item)
		{
			// Returns one row with the count and OrigSize sum of rows whose RStatus is 12. It
			// returns null when the query fails or the connection is not SQL Server, because no
			// table is then filled.
			Manager.WriteLog("CALLING get_Count_TempDB()...");
			DataSet dsData = new DataSet();
			try
			{
				string sQuery = "SELECT Count(*) As SuccCount, Sum(OrigSize) As SuccSize "
					+ " FROM " + item.DBName + ".dbo." + item.TableName + " WHERE [RStatus] = 12";
				Manager.WriteLog("QUERY - " + sQuery);

				if (!String.IsNullOrEmpty(sQuery))
				{
					// Only SQL Server connections run the query; any other DB_Type leaves the
					// DataSet empty, so the method returns null.
					if (DBConn.DB_Type == (int)DB_TYPE.SQL)
					{
						try
						{
							using (SqlConnection connection = new SqlConnection(DBConn.Conn_String))
							{
								SqlCommand myCommand = new SqlCommand(sQuery, connection);
								// A timeout of 0 lets the count run without a time limit on large
								// temp tables.
								myCommand.CommandTimeout = 0;
								connection.Open();
								SqlDataAdapter sda = new SqlDataAdapter();
								sda.SelectCommand = myCommand;
								sda.Fill(dsData);
								connection.Close();
								sda = null;
								myCommand = null;
							}
						}
						catch (Exception ex)
						{
							Manager.WriteLog("Excp(get_Count_TempDB) - " + ex.Message.ToString(), 0);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Manager.WriteLog("Excp(get_Count_TempDB) - " + ex.Message.ToString(), 0);
			}
			if (dsData != null && dsData.Tables.Count > 0)
			{
				return dsData.Tables[0];
			}
			return null;
		}

		// Load restore list from temp DB tables
		private DataTable getData_TempDB(RTemp item, bool bRetryRoutine = false)
		{
			DataSet dsData = new DataSet();
			try
			{
				dsData.Tables.Clear();
			}
			catch
			{
			}
			try
			{
				bFetchingItemsFromDB = true;
				if (bLoadCustom)
					AddStatus(getcultureText(langfile, "GarleVik",
						"statusMSG4", "Querying database, Please wait") + "...");
				else
					AddStatus("Querying database, Please wait...");

				Manager.WriteLog("xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx");
				Manager.WriteLog("CALLING getData_TempDB()..." + bRetryRoutine.ToString());
				// Lets the form repaint the status text before the blocking query runs on this
				// thread.
				Application.DoEvents();

				string sQuery = "";
				// The retry pass always reads F_RBBACKUP.dbo.F_CATALOG, ignores item and leaves
				// the current batch number and names unchanged. The normal pass reads item's own
				// table. Both load only rows below RStatus 12, smallest PrepSize first.
				if (bRetryRoutine)
				{
					sQuery = "SELECT [ID], SetNameID, [Extension], [File], Attributes, [Filename], [OrigName],"
					+ " StoreName, LongPathID, OrigSize, PrepSize, EncryptMethod, SubFolder, "
					+ " Patch, PatchName, FullPFolder, Plugin, BackupLocation, DependentFolder, LPathID, Split, BitBackupModule, RStatus, SplitCount, CloudBackupLocation, "
					+ " S3ID, DBXID, ODID, GDID, OneDriveFileID, GoogleDriveFileID, BasePatchName, BBCatID, HyperVCatID "
					+ " FROM F_RBBACKUP.dbo.F_CATALOG WHERE [RStatus] < 12 ORDER BY [PrepSize] ";
				}
				else
				{
					// With a null item and no retry, sQuery stays empty, the fill below fails into
					// its catch, and the method returns null.
					if (item != null)
					{
						sQuery = "SELECT [ID], SetNameID, [Extension], [File], Attributes, [Filename], [OrigName],"
							+ " StoreName, LongPathID, OrigSize, PrepSize, EncryptMethod, SubFolder, "
							+ " Patch, PatchName, FullPFolder, Plugin, BackupLocation, DependentFolder, LPathID, Split, BitBackupModule, RStatus,"
							+ " SplitCount, CloudBackupLocation, "
							+ " S3ID, DBXID, ODID, GDID, OneDriveFileID, GoogleDriveFileID, BasePatchName, BBCatID, HyperVCatID "
						+ " FROM " + item.DBName + ".dbo." + item.TableName + " WHERE [RStatus] < 12 ORDER BY [PrepSize] ";

						// Records the batch being loaded and saves its number under TempDB_No in
						// the resume INI.
						CURRENT_DB_NUMBER = item.SNo;
						Update_ResumeRestoreINI("TempDB_No", CURRENT_DB_NUMBER.ToString());
						CurrentDBName = item.DBName;
						CurrentDBTableName = item.TableName;
					}
				}
				Manager.WriteLog("sQuery - " + sQuery);

				try
				{
					SqlConnection connection = new SqlConnection(DBConn.Conn_String);
					SqlCommand myCommand = new SqlCommand(sQuery, connection);
					// Allows up to 600 seconds for loading a batch.
					myCommand.CommandTimeout = 600;
					connection.Open();
					SqlDataAdapter sda = new SqlDataAdapter();
					sda.SelectCommand = myCommand;
					sda.Fill(dsData);
					connection.Close();
					sda = null;
					myCommand = null;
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
			// An exception during the fill leaves no table in the DataSet, which gives null here.
			if (dsData != null && dsData.Tables.Count > 0)
			{
				return dsData.Tables[0];
			} 
			return null;
		}

		/// <summary>
		/// Called when the batch with SNo OldSNo ends. It records that batch's progress in RTemp
		/// and switches to the retry pass over F_CATALOG once no unfinished batch is left, then
		/// starts loading the next rows. In failed-retry mode it also refreshes the progress
		/// counters from RTemp.
		/// </summary>
		private void MoveToNextBatch(long OldSNo)
		{
			string sQuery = "";
			try
			{
				Manager.WriteLog("CALLING MoveToNextBatch()..." + OldSNo);

				try
				{
					log_Status();
					if (Manager.RUN_Via_SourceCode == false)
					{
						// Temp folders are cleared on a thread that is not awaited, so the rest of
						// this method runs alongside it. With RUN_Via_SourceCode set, the clearing
						// runs inline instead.
						thMain = new Thread(() => Clear_Temp_Folders(false), Filters.MAX_STACK_SIZE);
						thMain.Start();
					}
					else
						Clear_Temp_Folders(false);
					
					Log_Counters_Info();
					Manager.WriteLog("gRI-3");
					// Reloads Manager.lstRTemp so the lookups below see the current status of each
					// table.
					get_RTemp_Info();
					RTemp Curr_Item = Manager.lstRTemp.FirstOrDefault(obj => obj.TableName == "F_CATALOG");
					if (Curr_Item == null)
					{
						// Without an F_CATALOG row there is nothing to retry, so failed-retry mode
						// is switched off and the batch bookkeeping below runs.
						if (Filters.MC_RES_FAILED_RETRY == true)
						{
							Manager.WriteLog("MNB=>F_Catalog tempDB not exist in RTemp - " + Filters.MC_RES_FAILED_RETRY);
							Filters.MC_RES_FAILED_RETRY = false;
						}
					}
					else
					{
						Manager.WriteLog("MNB=>CURRENT_DB_NUMBER(FCatalog) - " + Curr_Item.SNo);
						CURRENT_DB_NUMBER = Curr_Item.SNo;
					}

					if (Filters.MC_RES_FAILED_RETRY == false)
					{
						Manager.WriteLog("MNB=>RETRY_FAILED_ROUTINE - " + Counters.RETRY_FAILED_ROUTINE);

							RTemp rtemp_Info = Manager.lstRTemp.FirstOrDefault(obj => obj.SNo == OldSNo);
							if (rtemp_Info != null)
							{
								// Only normal batches are summarised back into RTemp here; the
								// F_CATALOG retry table is not.
								if (rtemp_Info.TableName.ToLower() != "f_catalog")
								{
									iCount = 0;
									// Counts the rows of the finished batch that are not restored;
									// IsNull makes a NULL RStatus count as not restored.
									sQuery = "SELECT COUNT(*) AS REC_COUNT, SUM(ORIGSIZE) AS RES_SIZE "
										+ " FROM " + rtemp_Info.DBName + ".dbo." + rtemp_Info.TableName
										+ " WHERE (IsNull([RSTATUS], 0) != 12)";


									DataTable dtData = get_Data(sQuery);
									long lngFilesCount = 0;
									long lngBytesRestored = 0;
									if (dtData != null)
									{
										// SUM is NULL when no row matches, so RES_SIZE is read
										// only for a positive count, which keeps Convert.ToInt64
										// away from DBNull.
										if (dtData.Rows.Count > 0)
										{
											lngFilesCount = Convert.ToInt64(dtData.Rows[0]["REC_COUNT"]);
											if (lngFilesCount > 0)
												lngBytesRestored = Convert.ToInt64(dtData.Rows[0]["RES_SIZE"]);
										}
									}
									Manager.WriteLog(rtemp_Info.DBName + " => " + rtemp_Info.TableName
										+ " => Count => " + lngFilesCount, 3);
									// If rows are left, the batch gets status 2 and its restored
									// count is the total minus the remainder: RecordsCount 100
									// with 7 left stores 93. If none are left, it gets status 3
									// with the whole count and size. lngBytesRestored holds the
									// size of the remaining rows.
									if (lngFilesCount > 0)
										sQuery = "UPDATE RBBACKUP.dbo.RTEMP SET [STATUS] = 2, [RestoredCount] = "
											+ (rtemp_Info.RecordsCount - lngFilesCount)
											+ ", [RestoredSize] = " + (rtemp_Info.RecordsSize - lngBytesRestored)
											+ " WHERE SNo = " + rtemp_Info.SNo;
									else
										sQuery = "UPDATE RBBACKUP.dbo.RTEMP SET [STATUS] = 3, [RestoredCount] = "
											+ rtemp_Info.RecordsCount + ", [RestoredSize] = " + rtemp_Info.RecordsSize
											+ " WHERE SNo = " + rtemp_Info.SNo;

									iCount = set_Data(sQuery);
									try
									{
										Manager.WriteLog("gRI-4");
										get_RTemp_Info();
										// Status below 2 marks a batch not yet finished. When none
										// is left and the retry pass is not yet on, it is switched
										// on and SplitRestoreList is emptied.
										if (Manager.lstRTemp.Count(obj => obj.Status < 2) == 0)
										{
											if (Counters.RETRY_FAILED_ROUTINE == false)
											{
												Manager.WriteLog("MNB=>No temp tables exist with Status=1 so force to update F_Catalog.");
												Counters.RETRY_FAILED_ROUTINE = true;
												Manager.WriteLog("RETRY_FAILED_ROUTINE(MTNB1):"
													+ Counters.RETRY_FAILED_ROUTINE);
												SplitRestoreList.Clear();
											}
										}
									}
									catch { }
								}
							}
					}
				}
				catch (Exception ex)
				{
					Manager.WriteLog("Excp(MoveToNextBatch) - " + ex.Message.ToString(), 0);
				}

				// The retry pass gathers every row still unrestored into F_RBBACKUP.dbo.F_CATALOG
				// and restores from that table.
				if (Counters.RETRY_FAILED_ROUTINE)
				{
					if (String.IsNullOrEmpty(Filters.ResumeRestore_INI) == false)
					{
						try
						{
							// A failure to open or write the resume INI is ignored, and the retry
							// still proceeds.
							IniFile oIni = new IniFile(Filters.ResumeRestore_INI);
							oIni.IniWriteValue(Filters.ResumeRestore_Section_Name,
								"RetryFailed", "True");
						}
						catch (Exception) { }
					}

					CurrentDBName = "F_RBBACKUP";
					CurrentDBTableName = "F_CATALOG";

					Manager.WriteLog("MNB=>RTemp Count - " + Manager.lstRTemp.Count);
					// F_CATALOG is built only when RTemp does not list it yet; otherwise the
					// existing table and its progress are reused.
					if (Manager.lstRTemp.Any(obj => obj.DBName == CurrentDBName && obj.TableName == CurrentDBTableName) == false)
					{
						// Only batches left at status 2, which still have unrestored rows, feed
						// the retry table; with none, nothing is built.
						sQuery = "SELECT * FROM [RTEMP] WHERE [STATUS] = 2";
						DataTable dtData = get_Data(sQuery);
						if (dtData != null)
						{
							if (dtData.Rows.Count > 0)
							{
								// Drops any earlier F_RBBACKUP so the retry catalog is rebuilt
								// from scratch.
								sQuery = "IF EXISTS(SELECT * FROM SYS.DATABASES "
									+ " WHERE [NAME] = 'F_RBBACKUP') DROP DATABASE F_RBBACKUP";
								Manager.WriteLog("SQLTDB => sQuery - " + sQuery);
								iCount = set_Data(sQuery);
								Manager.WriteLog("SQLTDB => Status - " + iCount);

								sQuery = "CREATE DATABASE F_RBBACKUP";
								iCount = set_Data(sQuery);
								Manager.WriteLog("TempDB added - F_RBBACKUP");

								// WHERE 1 = 2 matches no row, so SELECT INTO copies only the
								// column layout of RCatalogDflt into an empty F_CATALOG.
								sQuery = "SELECT * INTO F_RBBACKUP.dbo.F_CATALOG FROM RBBACKUP.dbo.[RCatalogDflt] WHERE 1 = 2";
								iCount = set_Data(sQuery);
								Manager.WriteLog("MNB=>Table added - " + sTempDBName + iTempDBCounter
									+ ".dbo." + sTempDBTableName + iTempDBTableCounter);

								long lngSuccCount = 0;
								for (int id = 0; id < dtData.Rows.Count; id++)
								{
									try
									{
										// Copies each status-2 batch's unrestored rows, reusing
										// Filename as OrigName and an empty BasePatchName. A batch
										// whose insert fails is logged and skipped while the
										// others still load.
										sQuery = " USE MASTER; "
											+ " INSERT INTO F_RBBACKUP.dbo.F_CATALOG "
											+ " SELECT C.[ID], C.[SetNameID], C.[Extension], C.[SubFolder], C.[File], C.[Filename], C.[LPathID], C.[LongPathID],  "
											+ " C.[Filename] AS OrigName, "
											+ " C.StoreMethod, C.[StoreName], C.[EncryptMethod], C.[Attributes], "
											+ "  C.[Patch], C.[FullPFolder], C.[PatchName], '' AS [BasePatchName], C.[DependentFolder], C.[BitBackupModule], C.[Split], C.[SplitCount], "
											+ " C.[PlugIn], 1, "
											+ " C.[OrigSize], C.[PrepSize], "
											+ " C.[BackupLocation], C.[CloudBackupLocation], "
											+ " C.[S3ID], C.[ODID], C.[GDID], C.[OneDriveFileID], C.[GoogleDriveFileID], BBCatID, BBChunkCount, OneDriveDownloadFileID, C.[DBXID], HyperVCatID "
											+ "  FROM " + Convert.ToString(dtData.Rows[id]["DBName"]) + ".dbo." + Convert.ToString(dtData.Rows[id]["TableName"]) + " C "
											+ " WHERE (IsNull([RSTATUS], 0) != 12)";

										iCount = set_Data(sQuery);
										// Adds each set_Data result to the total written into the
										// new RTemp row.
										lngSuccCount = lngSuccCount + iCount;

										Manager.WriteLog("MNB=>F_Catalog records count - " + lngSuccCount);
									}
									catch (Exception ex)
									{
										Manager.WriteLog("Excp(MoveToNextBatch) - " + ex.Message.ToString(), 0);
									}
								}
								// Registers F_CATALOG in RTemp with the collected count, so a
								// later call finds it and skips this rebuild.
								sQuery = "INSERT INTO [RBBACKUP].dbo.[RTemp] VALUES('"
									+ CurrentDBName + "', '" + CurrentDBTableName + "', 0, 0, " + lngSuccCount + ", 0, 0, 0, 1)";
								iCount = set_Data(sQuery);
							}
						}
					}
					else
						Manager.WriteLog("MNB=>F_Catalog already exist.");

					Manager.WriteLog("gRI-5");
					get_RTemp_Info();
					// Picks the status-1 table to restore next, matched by the current batch
					// number or by the F_CATALOG name set above.
					RTemp Curr_Item = Manager.lstRTemp.FirstOrDefault(obj => obj.Status == 1
						&& (obj.SNo == CURRENT_DB_NUMBER || obj.TableName == CurrentDBTableName));
					if (Curr_Item != null)
					{
						DataTable dtSweccCount = get_Count_TempDB(Curr_Item);
						if (dtSweccCount != null)
						{
							if (dtSweccCount.Rows.Count > 0)
							{
								// Convert.ToString turns a DBNull into an empty string, which the
								// check below skips.
								String sCount = Convert.ToString(dtSweccCount.Rows[0]["SuccCount"]);
								if (!String.IsNullOrEmpty(sCount))
								{
									long lngSuccCount = Convert.ToInt64(sCount);
									long lngSuccSize = 0;
									if (lngSuccCount > 0)
									{
										Manager.WriteLog("MNB=> lngSuccCount => " + lngSuccCount);
										// Rows already restored in this table are added to the
										// counters only while RES_Restore_Done_Count is still 0.
										// With a nonzero count they are not added.
										if (Counters.RES_Restore_Done_Count == 0)
										{
											Counters.RES_Restore_Done_Count = lngSuccCount;

											sCount = Convert.ToString(dtSweccCount.Rows[0]["SuccSize"]);
											if (!String.IsNullOrEmpty(sCount))
												lngSuccSize = Convert.ToInt64(sCount);

											if (lngSuccSize > 0)
												Counters.RES_Bytes_Restored = Counters.RES_Bytes_Restored + lngSuccSize;

											if (lngSuccCount > 0)
											{
												lngTotalFilesRestored = lngTotalFilesRestored + lngSuccCount;
												lngTotalBytesRestored = lngTotalBytesRestored + lngSuccSize;
											}
										}
									}
								}
							}
						}

						Manager.WriteLog("AL-3");

						if (Manager.RUN_Via_SourceCode == false)
						{
							// Counters are reset and the status logged only on the threaded path;
							// the inline path skips both. Both paths pass the retry flag, so rows
							// come from F_RBBACKUP.dbo.F_CATALOG whatever Curr_Item holds.
							Reset_Counters(0);
							log_Status();
							thMain = new Thread(() => AppendList(getData_TempDB(Curr_Item, true)), Filters.MAX_STACK_SIZE);
							thMain.Start();
						}
						else
							AppendList(getData_TempDB(Curr_Item, true));
					}
				}
				
				Manager.WriteLog("MC_RES_FAILED_RETRY - " + Filters.MC_RES_FAILED_RETRY);
				if (Filters.MC_RES_FAILED_RETRY == true)
				{
					if (Manager.lstRTemp.Count > 0)
					{
						if (Counters.Files_Selected == 0)
						{
							// Files_Selected is filled once from RTemp, leaving out the F_RBBACKUP
							// row, whose rows were copied from other batches.
							Counters.Files_Selected = Manager.lstRTemp.Where(x => x.DBName.ToLower() != "f_rbbackup").Sum(x => x.RecordsCount);
							Counters.Bytes_Selected = Manager.lstRTemp.Where(x => x.DBName.ToLower() != "f_rbbackup").Sum(x => x.RecordsSize);
						}
						// These restored sums include every RTemp row, F_RBBACKUP too. They
						// replace the done counters only when they differ from Files_Selected;
						// when equal, the counters are kept.
						long lngFilesCount = Manager.lstRTemp.Sum(x => x.RestoredCount);
						long lngBytesCount = Manager.lstRTemp.Sum(x => x.RestoredSize);

						Manager.WriteLog("Files_Selected - " + Counters.Files_Selected, 0);
						Manager.WriteLog("Bytes_Selected - " + Counters.Bytes_Selected, 0);

						if (Counters.Files_Selected != lngFilesCount)
						{
							Counters.RES_Restore_Done_Count = lngFilesCount;
							Counters.RES_Bytes_Restored = lngBytesCount;
							Manager.WriteLog("RES_Restore_Done_Count(MTN) - " + Counters.RES_Restore_Done_Count, 3);
						}
						else
							Manager.WriteLog("lngFilesCount - " + lngFilesCount, 3);

						Manager.WriteLog("RES_Restore_Done_Count(MTN) - " + Counters.RES_Restore_Done_Count
							+ "=> Size: " + Counters.RES_Bytes_Restored, 3);
						Manager.WriteLog("Elapsed : " + Format_Time(Counters.RES_ElapsedTime + sw.Elapsed));

						// Batch_Count takes Restore_Done_Count before the progress display is
						// refreshed.
						Counters.Batch_Count = Counters.Restore_Done_Count;
						Update_Progress();
					}
				}
			}
			catch (Exception ex)
			{
				Manager.WriteLog("Excp(MoveToNextBatch) - " + ex.Message.ToString(), 0);
			}
        }

        public bool CheckDatabaseExists(string database)
        {
            // Looks the name up in master.dbo.sysdatabases as a parameter; a null name is sent as
            // an empty string. Any error is logged and reported as false, which ends
            // PurgeDatabase's loop.
            var selectString = @"SELECT * FROM master.dbo.sysdatabases WHERE [name] = @name";

            Boolean status;

            SqlConnection connection = new SqlConnection(DBConn.Conn_String);
            SqlCommand command = new SqlCommand(selectString, connection);
            command.Parameters.AddWithValue("@name", database ?? string.Empty);
            try
            {
                connection.Open();
                var reader = command.ExecuteReader();
                status = reader.HasRows;
            }
            catch (Exception ex)
            {
                status = false;
                Manager.WriteLog("Excp(CheckDatabaseExists) - " + ex.Message.ToString(), 0);
            }

	        try
	        {
		        connection.Close();
		        command.Dispose();
	        }
	        catch (Exception )
	        {
		        // ignored
	        }
	        return status;
        }

        public void MakeDatabaseOnline(string database)
        {
            // Doubling embedded double quotes keeps the name one delimited identifier. Errors are
            // only logged and not returned.
            var frCommandText = @"ALTER DATABASE """ + (database ?? "").Replace("\"", "\"\"") + @""" SET ONLINE";

            SqlConnection connection = new SqlConnection(DBConn.Conn_String);
            SqlCommand command = new SqlCommand(frCommandText, connection);
            try
            {
                connection.Open();
                var status = command.ExecuteNonQuery() ;
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(MakeDatabaseOnline) - " + ex.Message.ToString(), 0);
            }

	        try
	        {
		        connection.Close();
		        command.Dispose();
	        }
	        catch (Exception )
	        {
		        // ignored
	        }
        }

        public bool DropDatabase(string database)
        {
            string quotedName = (database ?? "").Replace("\"", "\"\"");
            // SINGLE_USER WITH ROLLBACK IMMEDIATE rolls back and disconnects other sessions, so
            // the DROP in the same batch is not blocked by open connections. The result is true
            // when the batch runs without an exception.
            var frCommandText = @"ALTER DATABASE """ + quotedName + @""" SET SINGLE_USER WITH ROLLBACK IMMEDIATE;"
            + @" DROP DATABASE """ + quotedName + @"""";

            bool retval;
            SqlConnection connection = new SqlConnection(DBConn.Conn_String);
            SqlCommand command = new SqlCommand(frCommandText, connection);
            try
            {
                connection.Open();
                var status = command.ExecuteNonQuery();
                retval = true;
            }
            catch (Exception ex)
            {
                retval = false;
                Manager.WriteLog("Excp(DropDatabase) - " + ex.Message.ToString(), 0);
            }
	        try
	        {
		        connection.Close();
		        command.Dispose();
	        }
	        catch (Exception )
	        {
		        // ignored
	        }
	        return retval;
        }

        public bool PurgeDatabase(string database)
        {
            bool retval = true;
	        int retryCnt = 0;
			try
			{
				// Tries at most four drops. retryCnt is checked after each failure: values 0, 1
				// and 2 allow another try, and 3 ends the loop. The loop also ends once the
				// database no longer exists or the check fails. retval reports only an exception
				// reaching this method, not whether the database is gone.
				while (CheckDatabaseExists(database))
				{
					MakeDatabaseOnline(database);
					bool dbDropStatus = DropDatabase(database);
					if (dbDropStatus)
					{
						break;
					}
					if (retryCnt > 2)
						break;
					retryCnt++;
				}
			}
			catch (Exception ex)
			{
				retval = false;
				Manager.WriteLog("Excp(DropDatabase) - " + ex.Message.ToString(), 0);
			}
			return retval;
        }

		private void Drop_TempDBs()
		{
			try
			{
				string sQuery;
					// Drops the retry database, empties RTemp and clears restore marks. It then
					// purges every database still named in the in-memory Manager.lstRTemp, which
					// keeps its entries though the RTemp table was just emptied.
					sQuery = "IF EXISTS(SELECT * FROM SYS.DATABASES "
						+ " WHERE [NAME] = 'F_RBBACKUP') DROP DATABASE F_RBBACKUP;";
					iCount = set_Data(sQuery);

					sQuery = "DELETE FROM [RBBACKUP].dbo.[RTemp];";
					iCount = set_Data(sQuery);

					if (Manager.RUN_Via_SourceCode == false)
					{
						// Reset_MainDB runs on its own thread, not awaited, while the purges below
						// continue.
						thMain = new Thread(() => Reset_MainDB(), Filters.MAX_STACK_SIZE);
						thMain.Start();
					}
					else
						Reset_MainDB();
					
				foreach (RTemp rtemp_Info in Manager.lstRTemp)
				{
					// A database already gone, such as F_RBBACKUP dropped above, fails the
					// existence check and is skipped without a drop.
					PurgeDatabase(rtemp_Info.DBName);
				}
			}
			catch (Exception ex)
			{
				Manager.WriteLog("Excp(Drop_TempDBs) - " + ex.Message.ToString(), 0);
			}
		}

		private void Reset_MainDB()
		{
			// This local iCount shadows the class field, so this method, which may run on its own
			// thread, leaves the field alone.
			int iCount = 0;
			try
			{
				Manager.WriteLog("Calling Reset_Marked_Files()...");
				// Clears restore marks of both 1 and -1 in the main catalog, then resets every
				// set's RStatus to 0.
				string sQuery = "UPDATE [RBBACKUP].dbo.[CATALOG] SET [RESTORE] = 0 "
					+ "WHERE (([RESTORE] = 1) OR ([RESTORE] = -1))";
				iCount = set_Data(sQuery);

				sQuery = "UPDATE [RBBACKUP].dbo.[SETNAMES] SET [RStatus] = 0";
				iCount = set_Data(sQuery);

				// Split_Data is reset in its own try, so a failure there is ignored silently and
				// never reaches the outer log.
				try
				{
					sQuery = "UPDATE [RBBACKUP].dbo.[Split_Data] SET [RStatus] = 0";
					iCount = set_Data(sQuery);
				}
				catch { }
			}
			catch (Exception ex)
			{
				Manager.WriteLog("Excp(Reset_MainDB) - " + ex.Message.ToString(), 0);
			}
		}

		private void get_RTemp_Info()
		{
			try
			{
				Manager.WriteLog("CALLING get_RTemp_Info()...");
				// Rebuilds Manager.lstRTemp and the selected and restored totals from RTEMP, in
				// SNo order.
				string sQuery = "SELECT [SNo], [DBName], [TableName], ID_From, ID_To, RecordsCount, RecordsSize, "
					+ " RestoredCount, RestoredSize, [Status] "
					+ " FROM RBBACKUP.dbo.RTEMP "
					+ " ORDER BY SNo";
				Manager.WriteLog("sQuery - " + sQuery);

				bool bResume = false;
				try
				{
					// bResume is true only when the resume INI holds UpdateTempDB=End; a read
					// error leaves it false.
					if (GetIniFileString(Filters.ResumeRestore_INI
						, Filters.ResumeRestore_Section_Name, "UpdateTempDB", "") == "End")
					{
						bResume = true;
					}
				}
				catch { }

				DataTable dt = get_Data(sQuery);
				List<RTemp> lstRTemp = new List<RTemp>();
				if (dt != null)
				{
					Manager.WriteLog("dtRTemp.Count - " + dt.Rows.Count);
					// Totals are reset only when the query returned a table, so a failed query
					// keeps the previous totals.
					lngTotalFilesSelected = 0;
					lngTotalBytesSelected = 0;
					lngTotalFilesRestored = 0;
					lngTotalBytesRestored = 0;
					if (dt.Rows.Count > 0)
					{
						for (int i = 0; i < dt.Rows.Count; i++)
						{
							try
							{
								// NULL columns read as 0 or an empty string. A row that still
								// fails to convert is logged and left out of the list and of every
								// total, since all conversions precede the sums.
								long lngSNo = Convert.ToInt64(dt.Rows[i]["SNo"] == DBNull.Value ? 0 : Convert.ToInt64(dt.Rows[i]["SNo"]));
								string sDBName = Convert.ToString(dt.Rows[i]["DBName"] == DBNull.Value ? "" : Convert.ToString(dt.Rows[i]["DBName"]));
								string sTableName = Convert.ToString(dt.Rows[i]["TableName"] == DBNull.Value ? "" : Convert.ToString(dt.Rows[i]["TableName"]));
								long lngID_From = Convert.ToInt64(dt.Rows[i]["ID_From"] == DBNull.Value ? 0 : Convert.ToInt64(dt.Rows[i]["ID_From"]));
								long lngID_To = Convert.ToInt64(dt.Rows[i]["ID_To"] == DBNull.Value ? 0 : Convert.ToInt64(dt.Rows[i]["ID_To"]));
								long lngRecordsCount = Convert.ToInt64(dt.Rows[i]["RecordsCount"] == DBNull.Value ? 0 : Convert.ToInt64(dt.Rows[i]["RecordsCount"]));
								long lngRecordsSize = Convert.ToInt64(dt.Rows[i]["RecordsSize"] == DBNull.Value ? 0 : Convert.ToInt64(dt.Rows[i]["RecordsSize"]));
								long lngRestoredCount = Convert.ToInt64(dt.Rows[i]["RestoredCount"] == DBNull.Value ? 0 : Convert.ToInt64(dt.Rows[i]["RestoredCount"]));
								long lngRestoredSize = Convert.ToInt64(dt.Rows[i]["RestoredSize"] == DBNull.Value ? 0 : Convert.ToInt64(dt.Rows[i]["RestoredSize"]));
								int iStatus = Convert.ToInt32(dt.Rows[i]["Status"] == DBNull.Value ? 0 : Convert.ToInt32(dt.Rows[i]["Status"]));
								// The F_RBBACKUP retry table is left out of the selected totals,
								// since its rows were copied from other batches.
								if (sDBName.ToLower() != "f_rbbackup")
								{
									lngTotalFilesSelected = lngTotalFilesSelected + lngRecordsCount;
									lngTotalBytesSelected = lngTotalBytesSelected + lngRecordsSize;
								}
								// Only tables whose status is not 1 add to the restored totals.
								// For example, batches at status 2 and 3 holding 93 and 100
								// restored rows give 193.
								if (iStatus != 1)
								{
									if (sDBName.ToLower() != "f_rbbackup")
									{
										lngTotalFilesRestored = lngTotalFilesRestored + lngRestoredCount;
										lngTotalBytesRestored = lngTotalBytesRestored + lngRestoredSize;
									}
									if (iStatus == 2)
									{
										Manager.WriteLog("SNo-" + lngSNo + "; DBName-" + sDBName + "; TableName-"
											+ sTableName + "; ID_From-" + lngID_From + "; ID_To-" + lngID_To, 4);
										Manager.WriteLog("RecordsCount-" + lngRecordsCount + "; RecordsSize-"
											+ lngRecordsSize + "; RestoredCount-" + lngRestoredCount
											+ "; RestoredSize-" + lngRestoredSize + "; Status-" + iStatus, 4);
									}
								}
								else
								{
									if (sDBName.ToLower() == "f_rbbackup")
									{
										Manager.WriteLog("SNo-" + lngSNo + "; DBName-" + sDBName + "; TableName-"
											+ sTableName + "; ID_From-" + lngID_From + "; ID_To-" + lngID_To, 3);
										Manager.WriteLog("RecordsCount-" + lngRecordsCount + "; RecordsSize-"
											+ lngRecordsSize + "; RestoredCount-" + lngRestoredCount
											+ "; RestoredSize-" + lngRestoredSize + "; Status-" + iStatus, 3);
									}
								}
								lstRTemp.Add(new RTemp(lngSNo, sDBName, sTableName, lngID_From, lngID_To,
									lngRecordsCount, lngRecordsSize, lngRestoredCount, lngRestoredSize, iStatus));
							}
							catch (Exception ex)
							{
								Manager.WriteLog("Excp(get_RTemp_Info-1) - " + ex.Message.ToString(), 0);
							}
						}
						// The selected file count is kept only when the resume INI shows
						// UpdateTempDB=End. Otherwise it is reset to 0. The byte total is not
						// reset here and keeps this call's sum.
						if (!bResume)
							lngTotalFilesSelected = 0;
						Manager.WriteLog("TotalFilesSelected: " + lngTotalFilesSelected + " => Size: " + lngTotalBytesSelected);
						Manager.WriteLog("TotalFilesRestored: " + lngTotalFilesRestored + " => Size: " + lngTotalBytesRestored);
					}
					Manager.WriteLog("RTemp Count - (" + dt.Rows.Count + "; " + lstRTemp.Count + ")");
				}
				
				// The shared list is replaced only when at least one row was read; an empty RTEMP
				// or a failed query leaves Manager.lstRTemp as it was.
				if (lstRTemp != null)
				{
					if (lstRTemp.Count > 0)
					{
						Manager.lstRTemp = lstRTemp;
					}
				}
			}
			catch(Exception ex) 
			{
				Manager.WriteLog("Excp(get_RTemp_Info) - " + ex.Message.ToString(), 0);
			}
		}

		private void get_FCatalog_Success_Info(RTemp Curr_Item)
		{
			try
			{
				// Both results are zeroed first, so they stay 0 when no RStatus-12 row is found or
				// the count query fails.
				lngFCFilesRestored = 0;
				lngFCBytesRestored = 0;

				DataTable dtSweccCount = get_Count_TempDB(Curr_Item);
				if (dtSweccCount != null)
				{
					if (dtSweccCount.Rows.Count > 0)
					{
						String sCount = Convert.ToString(dtSweccCount.Rows[0]["SuccCount"]);
						if (!String.IsNullOrEmpty(sCount))
						{
							long lngSuccCount = Convert.ToInt64(sCount);
							long lngSuccSize = 0;
							if (lngSuccCount > 0)
							{
								Manager.WriteLog("FcSI=> lngSuccCount => " + lngSuccCount);

								// With every OrigSize NULL the SUM is NULL, which Convert.ToString
								// turns into an empty string, leaving the size at 0.
								sCount = Convert.ToString(dtSweccCount.Rows[0]["SuccSize"]);
								if (!String.IsNullOrEmpty(sCount))
									lngSuccSize = Convert.ToInt64(sCount);

								if (lngSuccCount > 0)
								{
									lngFCFilesRestored = lngSuccCount;
									lngFCBytesRestored = lngSuccSize;
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Manager.WriteLog("Excp(get_FCatalog_Success_Info) - " + ex.Message.ToString(), 0);
			}
		}
	}
}
