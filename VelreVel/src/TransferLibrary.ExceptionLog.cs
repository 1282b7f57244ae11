/*
 * Records backup errors and checks or updates catalog and patch rows, either in an MDB database
 * through OleDb or in SQL Server, and rolls over an oversized log file. The database methods share
 * one shape. When strNpLog is "DB" or "DB-Trans" they start the shared swTransDB stopwatch and log
 * its elapsed time at the end; when it is "True" or "Trans" they log the masked connection string
 * and the query. The MDB methods sleep MDB_DELAY and retry, up to MDB_RETRY_COUNT times, when the
 * error text says the database is held by another user or locked. Errors whose text mentions an
 * exceeded resource, an unspecified error or a lock are copied to sTrans_DBError and passed to
 * WriteBackupErrorinSessioninfo, which records them in an INI file in MDBPath.
 */
using System;
using Delimon.Win32.IO;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Globalization;
using Xceed.Zip;
using Xceed.FileSystem;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using static VelreVel.S3Common;

namespace VelreVel
{
	public partial class TransferLibrary
	{
		/// <summary>
		/// Rolls a log over once it reaches lngLogSize bytes by renaming it to the first free
		/// "name(n).ext" in its own directory, so the next write starts a fresh file. For example,
		/// "trans.log" with "trans(1).log" already present is moved to "trans(2).log". Every
		/// failure is swallowed, including a missing file, because FileInfo.Length throws when the
		/// file does not exist.
		/// </summary>
		private static void Split_Logfile(string sFilename)
		{
			System.IO.FileInfo filInfo = new System.IO.FileInfo(sFilename);

			try
			{
				long size = filInfo.Length;
				if (size >= lngLogSize)
				{
					string estring = filInfo.Name;
					string newFname = estring.Replace(filInfo.Extension, string.Empty);
					string dir = filInfo.Directory.FullName;
					string ext = filInfo.Extension;
					if (filInfo.Exists == true)
					{
						int num = 0;
						// The counter starts at 1, so the suffix is never "(0)", and the loop
						// stops at the first number whose file is absent.
						do
						{
							num++;
							estring = "(" + num.ToString() + ")";

						} while (System.IO.File.Exists(dir + @"\" + newFname + estring + ext));
						newFname = newFname + estring;
					}
					// Because the target name was just found free in the same directory, this is a
					// plain rename and no existing file is overwritten.
					filInfo.MoveTo(dir + @"\" + newFname + ext);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Inserts one BackupAuditLog row with Status 1 for a failed file. The inner catch logs a
		/// failed insert and carries on, so true means the method reached its end, not that the row
		/// was written. False comes only from the outer catch, for example when opening the
		/// connection fails, once any retries there are used up.
		/// </summary>
		private bool WriteException_MDB(string sConnString, long iSetID, string sExtension, string sFile, string sFileName, string sErrorMessage, long sErrorCode)
		{
			if (strNpLog == "DB" || strNpLog == "DB-Trans")
			{
				WriteLogFile("Calling WriteException_MDB() => Begin.", 0, 0);
				// Stopwatch.Start resumes without resetting, so Elapsed includes earlier runs
				// unless swTransDB is reset elsewhere.
				swTransDB.Start();
			}

			if (strNpLog == "True" || strNpLog == "Trans")
			{
				WriteLogFile("Calling WriteException_MDB().", 0, 1);
			}

			string query = "";

			// retryCount counts "placed in a state by user" errors, which restart from a new
			// connection. retryCount_Lock counts lock errors, which rerun only the command on the
			// open connection. Each counter is capped separately at MDB_RETRY_COUNT.
			int retryCount = 0;
			int retryCount_Lock = 0;

		// A goto back to this label leaves the using block, so the current connection is disposed
		// before a new one is built.
		TryAgain:
			try
			{
				using (OleDbConnection con = new OleDbConnection(sConnString))
				{
					string sExt = string.Empty;
					string sTempExt = string.Empty;

					// Keeps at most three characters after "/" is removed; "/html" becomes "htm".
					sExt = sExtension.Replace("/", "");
					// Keeps at most three characters after "/" is removed. For example, "/html" is
					// stored as "htm".
					sTempExt = sExt.Length > 3 ? sExt.Substring(0, 3) : sExt;

					// The timestamp is formatted with the invariant culture in the "MM/dd/yyyy
					// h:mm:ss tt" pattern, so it does not depend on machine locale. OleDb binds
					// "?" placeholders by position and ignores the parameter names, so the four
					// AddWithValue calls below must stay in the order Extension, File, Filename,
					// Exception.
					query = "INSERT INTO [BackupAuditLog] ([DateStamp], [SetNameID], [Extension], [File], [Filename], [Exception], [ExcepCode], [Status]) Values ('" + DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture) + "'," + SetID + ",?,?,?,?," + sErrorCode + ", 1)";

					if (strNpLog == "True" || strNpLog == "Trans")
					{
						WriteLogFile("WriteException_MDB() --> sConnString : " + MaskConnStringPassword(sConnString), 0, 1);
						WriteLogFile("WriteException_MDB() --> query : " + query, 0, 1);
					}
					con.Open();

				// This label sits after Open and inside the using block, so a lock retry builds a
				// new command on the connection that is still open.
				retryCommand:
					try
					{
						using (OleDbCommand cmd = new OleDbCommand(query, con))
						{
							cmd.CommandTimeout = intCommandTimeOut;
							cmd.Parameters.AddWithValue("@Extension", sTempExt);
							cmd.Parameters.AddWithValue("@File", sFile);
							cmd.Parameters.AddWithValue("@Filename", sFileName);
							cmd.Parameters.AddWithValue("@Exception", sErrorMessage);
							// Holding the lock on this instance means threads sharing the object
							// do not run their inserts at the same moment.
							lock (this)
							{
								cmd.ExecuteNonQuery();
								cmd.Dispose();
							}
						}
					}
					catch (Exception ex)
					{
						// Errors are classified by matching lower-cased message text, so these
						// branches depend on the provider's wording.
						if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
						{
							if (retryCount < MDB_RETRY_COUNT)
							{
								Thread.Sleep(MDB_DELAY);
								retryCount++;
								// Leaving through TryAgain disposes this connection and opens a
								// new one on the next pass.
								goto TryAgain;
							}
							else
							{
								WriteLogFile("Excp(WriteException_MDB(DB))" + ".. Ex -- " + ex.Message.ToString(), 0, 1);
							}
						}
						else if (ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
						{
							if (retryCount_Lock < MDB_RETRY_COUNT)
							{
								Thread.Sleep(MDB_DELAY);
								retryCount_Lock++;
								goto retryCommand;
							}
							else
							{
								WriteLogFile("Excp(WriteException_MDB(DB))" + ".. Ex -- " + ex.Message.ToString(), 0, 1);
							}
						}
						else
						{
							// Errors that are neither retried nor lock errors still go to the
							// session INI file when their text matches one of the recorded
							// categories.
							if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
							{
								sTrans_DBError = ex.Message.ToString();
								WriteBackupErrorinSessioninfo(sTrans_DBError);
							}

						}
						// Runs for every failed insert, including after a retry limit is reached;
						// execution then falls through to closing the connection.
						WriteLogFile("Excp(WriteException_MDB(ExecuteNonQuery))" + ". Ex -- " + ex.Message.ToString(), 0, 1);

					}
					// Close failures are logged and recorded but do not change the true result.
					try
					{
						// Closing connection
						con.Close();
						con.Dispose();
					}
					catch (Exception ex)
					{
						if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
						{
							sTrans_DBError = ex.Message.ToString();
							WriteBackupErrorinSessioninfo(sTrans_DBError);
						}
						WriteLogFile("Excp(WriteException_MDB(con.Close))" + ". Ex -- " + ex.Message.ToString(), 0, 1);
					}
				}

				// The success path and the catch each stop swTransDB and log the timing, so the
				// stopwatch is stopped whichever way the method ends.
				if (strNpLog == "DB" || strNpLog == "DB-Trans")
				{
					swTransDB.Stop();
					string swTransDBInfo = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
					WriteLogFile("WriteException_MDB() => swTransDB : " + swTransDBInfo, 0, 0);
					WriteLogFile("WriteException_MDB() => End.", 0, 0);
					WriteLogFile(" ", 0, 0);
				}

				return true;
			}
			catch (Exception ex)
			{

				// The outer catch covers connection creation and Open. Only the "state by user"
				// text is retried here; lock errors at this level are logged without a retry.
				if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
				{
					if (retryCount < MDB_RETRY_COUNT)
					{
						Thread.Sleep(MDB_DELAY);
						retryCount++;
						goto TryAgain;
					}
					else
					{
						WriteLogFile("Excp(WriteException_MDB(DB))" + ".. Ex -- " + ex.Message.ToString(), 0, 1);
					}
				}
				else
				{
					if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
					{
						sTrans_DBError = ex.Message.ToString();
						WriteBackupErrorinSessioninfo(sTrans_DBError);
					}
				}

				WriteLogFile("Excp(WriteException_MDB())" + ". Ex -- " + ex.Message.ToString(), 0, 1);
				// On failure the masked connection string and the query are logged whatever
				// strNpLog is set to.
				WriteLogFile("WriteException_MDB() --> sConnString : " + MaskConnStringPassword(sConnString), 0, 1);
				WriteLogFile("WriteException_MDB() --> query : " + query, 0, 1);

				if (strNpLog == "DB" || strNpLog == "DB-Trans")
				{
					swTransDB.Stop();
					string swTransDBInfo = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
					WriteLogFile("WriteException_MDB() => swTransDB : " + swTransDBInfo, 0, 0);
					WriteLogFile("WriteException_MDB() => End.", 0, 0);
					WriteLogFile(" ", 0, 0);
				}

				return false;
			}
		}

		/// <summary>
		/// Writes the same audit row to SQL Server with named @ parameters, so the order of the Add
		/// calls does not matter. There is no retry. As in the MDB version, an insert failure is
		/// caught inside, so the result is still true.
		/// </summary>
		private bool WriteException_SQL(string sConnString, long iSetID, string sExtension, string sFile, string sFileName, string sErrorMessage, long sErrorCode)
		{
			if (strNpLog == "DB" || strNpLog == "DB-Trans")
			{
				WriteLogFile("Calling WriteException_SQL() => Begin.", 0, 0);
				swTransDB.Start();
			}

			if (strNpLog == "True" || strNpLog == "Trans")
			{
				WriteLogFile("Calling WriteException_SQL().", 0, 1);
			}

			string query = "";

			try
			{
				using (SqlConnection con = new SqlConnection(sConnString))
				{

					string sExt = string.Empty;
					string sTempExt = string.Empty;

					sExt = sExtension.Replace("/", "");
					sTempExt = sExt.Length > 3 ? sExt.Substring(0, 3) : sExt;


					// SqlClient binds these parameters by name, unlike the positional "?"
					// placeholders in the MDB query.
					query = "INSERT INTO [BackupAuditLog] ([DateStamp], [SetNameID], [Extension], [File], [Filename], [Exception], [ExcepCode], [Status]) Values ('" + DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture) + "'," + SetID + ",@Extension,@File,@Filename,@Exception," + sErrorCode + ", 1)";

					if (strNpLog == "True" || strNpLog == "Trans")
					{
						WriteLogFile("WriteException_SQL() --> sConnString : " + MaskConnStringPassword(sConnString), 0, 1);
						WriteLogFile("WriteException_SQL() --> query : " + query, 0, 1);
					}
					con.Open();
					try
					{
						using (SqlCommand cmd = new SqlCommand(query, con))
						{
							cmd.Parameters.AddWithValue("@Extension", sTempExt);
							cmd.Parameters.AddWithValue("@File", sFile);
							cmd.Parameters.AddWithValue("@Filename", sFileName);
							cmd.Parameters.AddWithValue("@Exception", sErrorMessage);

							// The timeout and the execute both happen inside the lock, so
							// concurrent callers on this instance run their inserts one at a time.
							lock (this)
							{
								cmd.CommandTimeout = intCommandTimeOut;
								cmd.ExecuteNonQuery();
							}
							cmd.Dispose();

						}
					}
					catch (Exception ex)
					{
						if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
						{
							sTrans_DBError = ex.Message.ToString();
							WriteBackupErrorinSessioninfo(sTrans_DBError);
						}
						WriteLogFile("Excp(WriteException_SQL(ExecuteNonQuery))" + ". Ex -- " + ex.Message.ToString(), 0, 1);
					}
					try
					{
						// Closing connection
						con.Close();
						con.Dispose();
					}
					catch (Exception ex)
					{
						// Close failures are recorded and logged but leave the method on its
						// success path.
						if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
						{
							sTrans_DBError = ex.Message.ToString();
							WriteBackupErrorinSessioninfo(sTrans_DBError);
						}
						WriteLogFile("Excp(WriteException_SQL(con.Close))" + ". Ex -- " + ex.Message.ToString(), 0, 1);
					}
				}

				if (strNpLog == "DB" || strNpLog == "DB-Trans")
				{
					swTransDB.Stop();
					string swTransDBInfo = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
					WriteLogFile("WriteException_SQL() => swTransDB : " + swTransDBInfo, 0, 0);
					WriteLogFile("WriteException_SQL() => End.", 0, 0);
					WriteLogFile(" ", 0, 0);
				}

				return true;

			}
			catch (Exception ex)
			{
				// Reached when the connection string is rejected or Open fails; the method then
				// returns false.
				if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
				{
					sTrans_DBError = ex.Message.ToString();
					WriteBackupErrorinSessioninfo(sTrans_DBError);
				}
				WriteLogFile("Excp(WriteException_SQL())" + ". Ex -- " + ex.Message.ToString(), 0, 1);
				WriteLogFile("WriteException_SQL() --> sConnString : " + MaskConnStringPassword(sConnString), 0, 1);
				WriteLogFile("WriteException_SQL() --> query : " + query, 0, 1);

				if (strNpLog == "DB" || strNpLog == "DB-Trans")
				{
					swTransDB.Stop();
					string swTransDBInfo = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
					WriteLogFile("WriteException_SQL() => swTransDB : " + swTransDBInfo, 0, 0);
					WriteLogFile("WriteException_SQL() => End.", 0, 0);
					WriteLogFile(" ", 0, 0);
				}


				return false;
			}
		}

		/// <summary>
		/// Returns true when the Catalog table holds at least one row for the set, file name and
		/// extension, and false otherwise. Errors, once any retries are used up, also give false,
		/// because functionReturnValue keeps its default.
		/// </summary>
		private bool CheckFileExist_MDB(string sConnString, int intSetNameID, string sFileName, string sExtension)
		{
			bool functionReturnValue = false;

			if (strNpLog == "DB" || strNpLog == "DB-Trans")
			{
				WriteLogFile("Calling CheckFileExist_MDB() => Begin.", 0, 0);
				swTransDB.Start();
			}

			if (strNpLog == "True" || strNpLog == "Trans")
			{
				WriteLogFile("Calling CheckFileExist_MDB().", 0, 1);
			}

			string query = "";

			int retryCount = 0;
			int retryCount_Lock = 0;


		TryAgain:
			try
			{
				using (OleDbConnection con = new OleDbConnection(sConnString))
				{
					// The placeholders bind by position, FileName first and then Extension, which
					// matches the order of the Add calls below.
					query = "Select Count(ID) from [Catalog] Where [SetNameID] = " + intSetNameID.ToString() + " and FileName = ? and Extension = ?";

					if (strNpLog == "True" || strNpLog == "Trans")
					{
						WriteLogFile("CheckFileExist_MDB() --> sConnString : " + MaskConnStringPassword(sConnString), 0, 1);
						WriteLogFile("CheckFileExist_MDB() --> query : " + query, 0, 1);
					}

					DataSet ds = new DataSet();

					con.Open();

					OleDbCommand cmd = null;
					OleDbDataAdapter adapter = null;

					try
					{
						cmd = new OleDbCommand(query, con);
						cmd.CommandTimeout = intCommandTimeOut;
						cmd.Parameters.AddWithValue("@FileName", sFileName);
						cmd.Parameters.AddWithValue("@Extension", sExtension);
						adapter = new OleDbDataAdapter(cmd);
						// COUNT always yields exactly one row, so Rows[0] holds the count. For
						// example, two matching catalog rows produce "2", which parses to 2 and
						// gives true.
						adapter.Fill(ds, "[Catalog]");

						if (ds != null && ds.Tables.Count > 0)
						{
							if (ds.Tables[0].Rows.Count > 0)
							{
								//CODE FOR CHECKING IF FILE EXIST.
								int iExist = Convert.ToInt32(ds.Tables[0].Rows[0].ItemArray[0].ToString());
								if (iExist > 0)
								{
									functionReturnValue = true;
								}
								else
								{
									functionReturnValue = false;
								}
							}
							else
							{
								functionReturnValue = false;
							}
						}
						else
						{
							functionReturnValue = false;
						}


					}
					catch (Exception ex)
					{
						if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
						{
							if (retryCount < MDB_RETRY_COUNT)
							{
								Thread.Sleep(MDB_DELAY);
								retryCount++;
								// Both retry kinds here return to TryAgain. On the way out the
								// finally block disposes the command, adapter and connection, and
								// the next pass opens a new connection.
								goto TryAgain;
							}
							else
							{
								WriteLogFile("Excp(CheckFileExist_MDB(DB))" + ".. Ex -- " + ex.Message.ToString(), 0, 1);
							}
						}
						else if (ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
						{

							if (retryCount_Lock < MDB_RETRY_COUNT)
							{
								Thread.Sleep(MDB_DELAY);
								retryCount_Lock++;
								goto TryAgain;
							}
							else
							{
								WriteLogFile("Excp(CheckFileExist_MDB(DB))" + ".. Ex -- " + ex.Message.ToString(), 0, 1);
							}
						}
						else
						{
							if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
							{
								sTrans_DBError = ex.Message.ToString();
								WriteBackupErrorinSessioninfo(sTrans_DBError);
							}
						}
						WriteLogFile("Error in CheckFileExist_MDB(adapter). ex.. -- " + ex.Message.ToString(), 0, 1);
					}
					finally
					{
						cmd.Dispose();
						adapter.Dispose();
						con.Close();
						con.Dispose();

						try
						{
							ds.Dispose();
						}
						catch (Exception ex)
						{
							if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
							{
								sTrans_DBError = ex.Message.ToString();
								WriteBackupErrorinSessioninfo(sTrans_DBError);
							}
						}
					}
				}

				if (strNpLog == "DB" || strNpLog == "DB-Trans")
				{
					swTransDB.Stop();
					string swTransDBInfo = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
					WriteLogFile("CheckFileExist_MDB() => swTransDB : " + swTransDBInfo, 0, 0);
					WriteLogFile("CheckFileExist_MDB() => End.", 0, 0);
					WriteLogFile(" ", 0, 0);
				}

				return functionReturnValue;

			}
			catch (Exception ex)
			{
				// Catches failures before the adapter runs, such as an Open error; only the "state
				// by user" text is retried at this level.
				if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
				{
					if (retryCount < MDB_RETRY_COUNT)
					{
						Thread.Sleep(MDB_DELAY);
						retryCount++;
						goto TryAgain;
					}
					else
					{
						WriteLogFile("Excp(CheckFileExist_MDB(DB))" + ".. Ex -- " + ex.Message.ToString(), 0, 1);
					}
				}
				else
				{
					if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
					{
						sTrans_DBError = ex.Message.ToString();
						WriteBackupErrorinSessioninfo(sTrans_DBError);
					}
				}
				WriteLogFile("Excp(CheckFileExist_MDB())" + ". Ex -- " + ex.Message.ToString(), 0, 1);

				WriteLogFile("CheckFileExist_MDB() --> sConnString : " + MaskConnStringPassword(sConnString), 0, 1);
				WriteLogFile("CheckFileExist_MDB() --> query : " + query, 0, 1);

				if (strNpLog == "DB" || strNpLog == "DB-Trans")
				{
					swTransDB.Stop();
					string swTransDBInfo = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
					WriteLogFile("CheckFileExist_MDB() => swTransDB : " + swTransDBInfo, 0, 0);
					WriteLogFile("CheckFileExist_MDB() => End.", 0, 0);
					WriteLogFile(" ", 0, 0);
				}

				return functionReturnValue;
			}
		}

		/// <summary>
		/// Counts SQL Server Catalog rows for the set whose StoreName and Extension match, and
		/// returns true when the count is above 0. The query is built as literal text and run
		/// through GetData_SQL against the "RBBACKUP" database with the class's SQLServerName,
		/// SQLUserName and SQLPassword.
		/// </summary>
		private bool CheckFileExist_SQL(int intSetNameID, string sFileName, string sExtension)
		{
			bool functionReturnValue = false;

			if (strNpLog == "DB" || strNpLog == "DB-Trans")
			{
				WriteLogFile("Calling CheckFileExist_SQL() => Begin.", 0, 0);
				swTransDB.Start();
			}

			//replace single quotes with two single quotes for the sql aggregator.
			sFileName = sFileName.Replace("'", "''");

			if (strNpLog == "True" || strNpLog == "Trans")
			{
				WriteLogFile("Calling CheckFileExist_SQL().", 0, 1);
			}

			string query = "";

			try
			{
				// The N prefix makes the file name a Unicode literal. A null extension is turned
				// into an empty string before its quotes are doubled.
				query = "Select Count(ID) from Catalog Where SetNameID = " + intSetNameID.ToString() + " and " + "StoreName = N'" + sFileName + "' and Extension = '" + (sExtension ?? string.Empty).Replace("'", "''") + "'";

				if (strNpLog == "True" || strNpLog == "Trans")
				{
					WriteLogFile("CheckFileExist_SQL(). --> query : " + query, 0, 1);
				}

				DataTable dt = new DataTable();
				dt = GetData_SQL(query, SQLServerName, SQLUserName, SQLPassword, "RBBACKUP", "Catalog");

				// A null table or a table with no rows is treated as "not found".
				if (dt != null && dt.Rows.Count > 0)
				{
					//CODE FOR CHECKING IF FILE EXIST.
					int iExist = Convert.ToInt32(dt.Rows[0].ItemArray[0].ToString());
					if (iExist > 0)
					{
						functionReturnValue = true;
					}
					else
					{
						functionReturnValue = false;
					}
				}
				else
				{
					functionReturnValue = false;
				}

				try
				{
					dt.Dispose();
				}
				catch (Exception ex)
				{
					if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
					{
						sTrans_DBError = ex.Message.ToString();
						WriteBackupErrorinSessioninfo(sTrans_DBError);
					}
				}

				if (strNpLog == "DB" || strNpLog == "DB-Trans")
				{
					swTransDB.Stop();
					string swTransDBInfo = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
					WriteLogFile("CheckFileExist_SQL() => swTransDB : " + swTransDBInfo, 0, 0);
					WriteLogFile("CheckFileExist_SQL() => End.", 0, 0);
					WriteLogFile(" ", 0, 0);
				}

				return functionReturnValue;

			}
			catch (Exception ex)
			{
				if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
				{
					sTrans_DBError = ex.Message.ToString();
					WriteBackupErrorinSessioninfo(sTrans_DBError);
				}
				WriteLogFile("Excp(CheckFileExist_SQL())" + ". Ex -- " + ex.Message.ToString(), 0, 1);
				WriteLogFile("CheckFileExist_SQL(). --> query : " + query, 0, 1);

				if (strNpLog == "DB" || strNpLog == "DB-Trans")
				{
					swTransDB.Stop();
					string swTransDBInfo = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
					WriteLogFile("CheckFileExist_SQL() => swTransDB : " + swTransDBInfo, 0, 0);
					WriteLogFile("CheckFileExist_SQL() => End.", 0, 0);
					WriteLogFile(" ", 0, 0);
				}

				return functionReturnValue;
			}
		}

		/// <summary>
		/// Clears the file's Archive attribute only when the file exists and none of these holds: a
		/// differential backup, ST_PatchMode equal to 1, or ST_ArchieveBit set to false. A missing
		/// file is logged, and every exception is logged rather than thrown.
		/// </summary>
		protected override void ResetArchieveBit(string filePath)
		{
			try
			{
				if (Delimon.Win32.IO.File.Exists(filePath) == true)
				{
					if (strNpLog == "True" || strNpLog == "Trans")
					{
						WriteLogFile("Calling ResetArchieveBit().", 0, 1);
						WriteLogFile("ResetArchieveBit(). --> filePath : " + filePath.ToString(), 0, 1);
					}

					try
					{
						if (ST_IsDifferential) //i.e. i'm trying for a "Differential backup"
						{
							//do nothing, no archive bit needed.	
						}
						else
						{
							if (ST_PatchMode == 1)
							{
								//do not reset archive bit in patch mode.
							}
							else
							{
								if (ST_ArchieveBit == false)
								{
									//don't reset archive bit
								}
								else
								{
									try
									{
										// Masking with the complement of Archive keeps every other
										// attribute. For example, ReadOnly|Archive becomes
										// ReadOnly.
										System.IO.File.SetAttributes(filePath, System.IO.File.GetAttributes(filePath) & ~System.IO.FileAttributes.Archive);
									}
									catch (Exception ex)
									{
										// If the System.IO call throws, the same change is tried
										// through Delimon.Win32.IO. A failure there is caught by
										// the catch below and logged.
										Delimon.Win32.IO.File.SetAttributes(filePath, Delimon.Win32.IO.File.GetAttributes(filePath) & ~Delimon.Win32.IO.FileAttributes.Archive);
									}

									if (strNpLog == "True" || strNpLog == "Trans")
									{
										WriteLogFile("ResetArchieveBit(). --> Successful.", 0, 1);
									}
								}
							}
						}
					}
					catch (Exception ex)
					{
						WriteLogFile("Excp(ResetArchieveBit())" + ". Ex -- " + ex.Message.ToString(), 0, 0);
						WriteLogFile("ResetArchieveBit(). --> File Path : " + filePath.ToString(), 0, 0);
					}

				}
				else
				{
					// A missing file is logged at level 0 whatever strNpLog is set to.
					WriteLogFile("ResetArchieveBit() --> File not exists : " + filePath.ToString(), 0, 0);
					WriteLogFile("ResetArchieveBit() --> filePath : " + filePath.ToString(), 0, 0);
				}
			}
			catch (Exception ex)
			{
				WriteLogFile("Excp(ResetArchieveBit())" + ". Ex1 -- " + ex.Message.ToString(), 0, 0);
				WriteLogFile("ResetArchieveBit(). --> File Path1 : " + filePath.ToString(), 0, 0);
			}
		}

		#region Write & Delete error in Session_info.INI File(RBACKUP.MDB)

		/// <summary>
		/// Writes an error category to section "Error" of "%session$info.ini" in MDBPath.
		/// BackupError gets the first category the text matches, checked in the order shown.
		/// ErrorMod is set to "Trans" for any non-empty text, even one that matches no category.
		/// Null or empty text writes nothing.
		/// </summary>
		protected override void WriteBackupErrorinSessioninfo(string strError)
		{
			try
			{
				if (!string.IsNullOrEmpty(strError))
				{
					string strFilePath = string.Empty;

					strFilePath = AppendBS(MDBPath) + "%session$info.ini";

					INIFile Inifile = new INIFile(strFilePath);

					//Check error meassage and put error type in BackupError
					if (strError.ToString().ToLower().Contains("system resource exceeded"))
					{
						Inifile.IniWriteValue("Error", "BackupError", "system resource exceeded");
					}
					else if (strError.ToString().ToLower().Contains("unspecified error"))
					{
						Inifile.IniWriteValue("Error", "BackupError", "unspecified error");
					}
					else if (strError.ToString().ToLower().Contains("could not update; currently locked"))
					{
						Inifile.IniWriteValue("Error", "BackupError", "could not update; currently locked");
					}

					//For Trans Error
					Inifile.IniWriteValue("Error", "ErrorMod", "Trans");


				}
			}
			catch (Exception ex)
			{
				WriteLogFile("Excp(WriteBackupErrorinSessioninfo) => Ex : " + ex.Message.ToString(), 0, 1);
			}
		}
		#endregion Write & Delete error in Session_info.INI File(RBACKUP.MDB)

		/// <summary>
		/// Updates the Patch row for a file. When LastBaseName is given, the update also sets
		/// CatalogID and BasePatchName. After the update succeeds, the previous patch and the last
		/// base are removed from ST_BITBACKUP_TEMPPATH.
		/// </summary>
		private bool UpdatePatch_MDB(string sTransConnStr, int intSetNameID, string sFileName, string sExtension, string BasePatchName, string LastBaseName, int PatchCount, int PatchStatus, string sFilePathforBitBackup)
		{
			long catalogId = 0;
			string lastPatchName = "";
			if (strNpLog == "DB" || strNpLog == "DB-Trans")
			{
				WriteLogFile("Calling UpdatePatch_MDB() => Begin.", 0, 0);
				swTransDB.Start();
			}

			// The catalog ID and, for any PatchCount other than 1, the previous patch name are
			// looked up once, before the retry label, so retries reuse these values.
			catalogId = GetCatalogID_MDB(sTransConnStr, intSetNameID, sFileName, sExtension);

			if (PatchCount != 1)
			{
				lastPatchName = GetPatchName_MDB(sTransConnStr, SetID, sFilePathforBitBackup, sExtension, catalogId);
			}

			string query = "";
			if (strNpLog == "True" || strNpLog == "Trans")
			{
				WriteLogFile("Calling UpdatePatch_MDB().", 0, 1);
			}

			int retryCount = 0;
			int retryCount_Lock = 0;

		TryAgain:

			try
			{
				using (OleDbConnection con = new OleDbConnection(sTransConnStr))
				{
					if (string.IsNullOrEmpty(LastBaseName))
					{
						// With no LastBaseName only the FileName placeholder exists, so only that
						// parameter is added below; otherwise BasePatchName binds first and
						// FileName second, by position.
						query = "Update [Patch] Set PatchCount = " + PatchCount.ToString() + " Where [SetNameID] = " + intSetNameID.ToString() + " and FileName = ?";
					}
					else
					{
						query = "Update [Patch] Set CatalogID = " + catalogId.ToString() + ", BasePatchName = ?, PatchCount = " + PatchCount.ToString() + " Where [SetNameID] = " + intSetNameID.ToString() + " and FileName = ?";
					}

					if (strNpLog == "True" || strNpLog == "Trans")
					{
						WriteLogFile("UpdatePatch_MDB() --> sConnString : " + MaskConnStringPassword(sTransConnStr), 0, 1);
						WriteLogFile("UpdatePatch_MDB() --> query : " + query, 0, 1);
					}

					// The Retry label below sits after Open, so a lock retry from the close
					// handler reruns the update and the deletions on this same connection.
					con.Open();

					//Patch Name reset Delete
				Retry:

					using (OleDbCommand cmd = new OleDbCommand(query, con))
					{
						cmd.CommandTimeout = intCommandTimeOut;
						// The check uses LastBaseName, but the value bound is BasePatchName, so it
						// must match the placeholder count chosen at query build time.
						if (!string.IsNullOrEmpty(LastBaseName))
						{
							cmd.Parameters.AddWithValue("@BasePatchName", BasePatchName);
						}
						cmd.Parameters.AddWithValue("@FileName", sFileName);
						// This call is not in its own try, so an update failure goes to the outer
						// catch. The deletions that follow run only after the update succeeds.
						cmd.ExecuteNonQuery();
						if (!string.IsNullOrEmpty(lastPatchName))
						{
							// Deleting the previous patch after the update means a failed update
							// leaves the old patch files in place.
							DelFileAndFolder(AppendBS(ST_BITBACKUP_TEMPPATH) + lastPatchName);
						}

						if (!string.IsNullOrEmpty(LastBaseName))
						{
							DelFileAndFolder(AppendBS(ST_BITBACKUP_TEMPPATH) + LastBaseName);
						}
						cmd.Dispose();
					}
					try
					{
						con.Close();
						con.Dispose();
					}
					catch (Exception ex)
					{
						// A "state by user" error on close restarts from TryAgain with a new
						// connection.
						if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
						{
							if (retryCount < MDB_RETRY_COUNT)
							{
								Thread.Sleep(MDB_DELAY);
								retryCount++;
								goto TryAgain;
							}
							else
							{
								WriteLogFile("Excp(UpdatePatch_MDB(DB))" + ".. Ex -- " + ex.Message.ToString(), 0, 1);
							}
						}
						else if (ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
						{

							if (retryCount_Lock < MDB_RETRY_COUNT)
							{
								Thread.Sleep(MDB_DELAY);
								retryCount_Lock++;
								// Jumping to Retry reruns the update and both deletions.
								goto Retry;
							}
							else
							{
								WriteLogFile("Excp(UpdatePatch_MDB(DB))" + ".. Ex -- " + ex.Message.ToString(), 0, 1);
							}
						}
						else
						{
							if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
							{
								sTrans_DBError = ex.Message.ToString();
								WriteBackupErrorinSessioninfo(sTrans_DBError);
							}
						}
						WriteLogFile("Excp(UpdatePatch_MDB(con.Close))" + ". Ex -- " + ex.Message.ToString(), 0, 1);
					}
				}

				if (strNpLog == "DB" || strNpLog == "DB-Trans")
				{
					swTransDB.Stop();
					string swTransDBInfo = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
					WriteLogFile("UpdatePatch_MDB() => swTransDB : " + swTransDBInfo, 0, 0);
					WriteLogFile("UpdatePatch_MDB() => End.", 0, 0);
					WriteLogFile(" ", 0, 0);
				}

				return true;

			}
			catch (Exception ex)
			{
				if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
				{
					if (retryCount < MDB_RETRY_COUNT)
					{
						Thread.Sleep(MDB_DELAY);
						retryCount++;
						goto TryAgain;
					}
					else
					{
						WriteLogFile("Excp(UpdatePatch_MDB(DB))" + ".. Ex -- " + ex.Message.ToString(), 0, 1);
					}
				}
				else if (ex.Message.ToString().ToLower().Contains("could not update; currently locked") && retryCount_Lock < MDB_RETRY_COUNT)
				{
					Thread.Sleep(MDB_DELAY);
					retryCount_Lock++;
					goto TryAgain;
				}
				else
				{
					if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
					{
						sTrans_DBError = ex.Message.ToString();
						WriteBackupErrorinSessioninfo(sTrans_DBError);
					}
				}
				WriteLogFile("Excp(UpdatePatch_MDB())" + ". Ex -- " + ex.Message.ToString(), 0, 1);
				WriteLogFile("UpdatePatch_MDB() --> sConnString : " + MaskConnStringPassword(sTransConnStr), 0, 1);
				WriteLogFile("UpdatePatch_MDB() --> query : " + query, 0, 1);

				if (strNpLog == "DB" || strNpLog == "DB-Trans")
				{
					swTransDB.Stop();
					string swTransDBInfo = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
					WriteLogFile("UpdatePatch_MDB() => swTransDB : " + swTransDBInfo, 0, 0);
					WriteLogFile("UpdatePatch_MDB() => End.", 0, 0);
					WriteLogFile(" ", 0, 0);
				}

				return false;
			}
		}

		/// <summary>
		/// Parses the connection string with the generic builder and replaces the values of
		/// "Password", "Pwd" and "Jet OLEDB:Database Password" with "*****". The builder's key
		/// lookup ignores case, so "PWD" is masked too. If the string cannot be parsed, the method
		/// returns an empty string instead of the input.
		/// </summary>
		private static string MaskConnStringPassword(string sConnString)
		{
			try
			{
				System.Data.Common.DbConnectionStringBuilder builder = new System.Data.Common.DbConnectionStringBuilder();
				builder.ConnectionString = sConnString;
				foreach (string key in new string[] { "Password", "Pwd", "Jet OLEDB:Database Password" })
				{
					if (builder.ContainsKey(key))
					{
						builder[key] = "*****";
					}
				}
				return builder.ConnectionString;
			}
			catch (Exception)
			{
				return string.Empty;
			}
		}
	}
}
