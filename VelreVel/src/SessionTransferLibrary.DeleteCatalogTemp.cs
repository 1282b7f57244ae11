/*
 * Records and looks up patch entries in a catalog database, either SQL Server or an OLE DB (MDB)
 * file, sets status values in the DBNames table, deletes rows from a temp catalog, and removes a
 * file along with its folder once that folder holds no files. The methods share instance state:
 * strNpLog picks the logging mode, swTransDB times database calls in the "DB" and "DB-Trans"
 * modes, intCommandTimeOut is set on each command created here, and sTrans_DBError keeps the text
 * of resource, unspecified or lock errors before WriteBackupErrorinSessioninfo is called. The MDB
 * methods loop while an error says the database is "placed in a state by user" or "currently
 * locked", sleeping MDB_DELAY between tries and counting each kind up to MDB_RETRY_COUNT. Errors
 * are caught and logged, and callers see a false or empty-string result.
 */
using System;
using System.IO;
using System.Data;
using System.Data.OleDb;
using Xceed.Zip;
using Dart.PowerTCP.Ftp;
using Xceed.Compression;
using Xceed.FileSystem;
using System.Windows.Forms;
using System.Threading;
using System.Data.SqlClient;
using System.Linq;


namespace VelreVel
{
	public partial class SessionTransferLibrary
    {
		#region "Methods..."
		#region "Private Methods"
		/// <summary>
		/// Looks up the catalog ID with GetCatalogID_SQL, then inserts one row into Patch holding
		/// that ID together with the set, file name, base patch name, count and status. Returns
		/// true once the insert has run, even if closing the connection then fails. Returns false
		/// when the lookup, the open or the insert throws, after the error has been logged.
		/// </summary>
		private bool InsertPatch_SQL(string sConnString, int intSetNameID, string sFileName, string sExtension, string BasePatchName, string LastBaseName, int PatchCount, int PatchStatus)
        {
            // In the DB modes the call is timed with the shared swTransDB. Start resumes the
            // stopwatch without resetting it, so the time logged at the end covers every running
            // span since its last reset. Both return paths stop it again.
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling InsertPatch_SQL() => Begin.",0,0,0,"");
                swTransDB.Start();
            }
            // The "True" and "Trans" modes write trace lines with 1 as the second argument to
            // WriteLogFile. The DB modes pass 0.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling InsertPatch_SQL().",0,1,0,"");
            }
			string sQry = "";
            try
            {
                long intCatalogID = 0;
                // The ID is fetched before any connection is opened. If this lookup throws, no
                // insert is tried and the outer catch logs an empty query string.
                intCatalogID = GetCatalogID_SQL(intSetNameID, sFileName, sExtension);


                using (SqlConnection con=new SqlConnection(sConnString))
                {

                    // Single quotes in the file and patch names are doubled so they stay inside
                    // the N'...' Unicode literals. For example, O'Brien.txt becomes
                    // N'O''Brien.txt'. The numeric values are concatenated as they are.
                    sQry = "INSERT INTO [Patch] ([SetNameID], [CatalogID], [FileName], [BasePatchName], [PatchCount], [PatchStatus]) Values (" + intSetNameID + ", " + intCatalogID + ", N'" + sFileName.Replace("'", "''") + "', N'" + BasePatchName.Replace("'", "''") + "', " + PatchCount + ", " + PatchStatus + ")";
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        // Trace modes log the full connection string and query before the
                        // connection opens.
                        WriteLogFile("InsertPatch_SQL() --> sConnString : " + sConnString, 0, 1, 0, "");
                        WriteLogFile("InsertPatch_SQL() --> query : " + sQry, 0, 1, 0, "");
                    }
                    // An open failure skips the inner catch and goes straight to the outer one.
                    con.Open();
                    try
                    {
                        using (SqlCommand command=new SqlCommand(sQry,con))
                        {
                            command.CommandTimeout = intCommandTimeOut;
                            // A failure here is logged and rethrown, so the outer catch returns
                            // false. It also returns false when the catalog lookup, the connection
                            // open or code outside this inner try throws.
                            command.ExecuteNonQuery();
                            command.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        // The message is lowercased before the tests, so they match regardless of
                        // case. A match is stored in sTrans_DBError and reported before the
                        // general log line is written.
                        if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sTrans_DBError = ex.Message.ToString();
                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                        }
                        WriteLogFile("Excp(InsertPatch_SQL(ExecuteNonQuery)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                        throw;
                    }
                    try
                    {
                        // Close and dispose errors are only logged here. They don't change the
                        // true result, because the insert has already run.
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
                        WriteLogFile("Excp(InsertPatch_SQL()). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                    }


                }
                // This is the success path: the stopwatch stops and the elapsed time and an end
                // marker are logged before returning true.
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string strTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("InsertPatch_SQL() => swTransDB : " + strTime, 0, 0, 0, "");
                    WriteLogFile("InsertPatch_SQL() => End.", 0, 0, 0, "");
                    WriteLogFile(" ", 0, 0, 0, "");
                }
                return true;
            }
            catch (Exception ex)
            {
                // The outer catch receives errors from the catalog lookup, from the open and the
                // ones rethrown by the inner catch. It records matching messages, logs the
                // connection string and the query as far as it was built, stops the timer in the
                // DB modes, and returns false.
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                WriteLogFile("Excp(InsertPatch_SQL()). Ex -- " + ex.Message.ToString(),0,1,0,"");
                WriteLogFile("InsertPatch_SQL() --> sConnString : " + sConnString, 0, 1, 0, "");
                WriteLogFile("InsertPatch_SQL() --> query : " + sQry, 0, 1, 0, "");
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string strTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("InsertPatch_SQL() => swTransDB : " + strTime, 0, 0, 0, "");
                    WriteLogFile("InsertPatch_SQL() => End.", 0, 0, 0, "");
                    WriteLogFile(" ", 0, 0, 0, "");
                }
                return false;
            }
		}
		/// <summary>
		/// Returns the PatchName of the newest Catalog row for the same SetNameID and FileName that
		/// has Patch = 2 and an ID other than intCatalogID, or "" when no row matches or the errors
		/// run out of retries. An outer loop opens a new connection after "placed in a state"
		/// errors. An inner loop reruns the query on the same open connection after lock errors.
		/// </summary>
		private string GetPatchName_MDB(string sConnString, int intSetNameID, string sFileName, string sExtension, long intCatalogID)
		{
			DataSet ds = new DataSet ();
			string strRet = "";

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling GetPatchName_MDB().",0,1,0,"");
            }

            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling GetPatchName_MDB() => Begin.",0,0,0,"");
                swTransDB.Start();
            }
			string sQry = "";
			// There are two independent counters, and both persist across outer passes, so the
			// total number of waits is bounded. For example, if MDB_RETRY_COUNT were 3, a file
			// that stays locked is retried three times with a sleep before each try, and the
			// fourth lock error is logged.
			int iRetryCount = 0;
			int intLockRetryCount = 0;

			while (true)
			{
				// bReopen is cleared on each outer pass. Only the inner catch sets it, to ask for
				// a fresh connection.
				bool bReopen = false;
				try 
				{
	                using (OleDbConnection con=new OleDbConnection(sConnString))
	                {
					// Top 1 with ORDER BY [ID] DESC picks the row with the highest ID. Access
					// literals take no N prefix, and quotes in the file name are doubled.
					sQry = "SELECT Top 1 [PatchName] FROM [Catalog] WHERE [Patch] = 2 AND SetNameID = " + intSetNameID + " AND [ID] <> " + intCatalogID + " AND [FileName] = '" + sFileName.Replace("'", "''") + "' ORDER BY [ID] DESC ";
	                    if (strNpLog == "True" || strNpLog == "Trans")
	                    {
	                        WriteLogFile("GetPatchName_MDB() --> sConnString : " + sConnString, 0, 1, 0, "");
	                        WriteLogFile("GetPatchName_MDB() --> query : " + sQry, 0, 1, 0, "");
	                    }
						// A failure in Open is not caught by the inner handlers. It goes to the
						// outer catch, which applies the same "placed in a state" retry.
						con.Open();
						while (true)
						{
							OleDbCommand sq = null;
							bool bLockRetry = false;
							OleDbDataAdapter da = null;
							try
							{
								sq=new OleDbCommand (sQry,con );
								sq.CommandTimeout=intCommandTimeOut;
								da=new OleDbDataAdapter (sq );
								// Fill adds a table named "[Catalog]". Because ds starts empty,
								// Tables[0] is that result, and with no rows strRet stays "".
								da.Fill (ds,"[Catalog]");
								if(ds !=null && ds.Tables.Count >0)
								{
									if(ds.Tables[0].Rows.Count >0) strRet=Convert.ToString(ds.Tables[0].Rows[0]["PatchName"]);
								}
							}

							catch (Exception ex)
							{
								// "Placed in a state" sleeps, counts, sets bReopen and breaks out
								// of the inner loop. The using block then disposes the connection,
								// and the outer loop opens a new one.
								if(ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
								{
									if(iRetryCount < MDB_RETRY_COUNT)
									{
										System.Threading.Thread.Sleep(MDB_DELAY);
										iRetryCount ++;
										bReopen = true;
										break;
									}
									else
									{
										WriteLogFile("Excp(GetPatchName_MDB(DB)).. Ex -- " + ex.Message.ToString(),0,1,0,"");
									}
								}
								else if(ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
								{
									// A lock error sleeps and continues the inner loop on the same
									// connection. bLockRetry tells the finally block to leave that
									// connection open for the next try.
									if(intLockRetryCount < MDB_RETRY_COUNT)
									{
										System.Threading.Thread.Sleep(MDB_DELAY) ;
										intLockRetryCount ++;
										bLockRetry = true;
										continue;
									}
									else
									{
										WriteLogFile("Excp(GetPatchName_MDB(DB))..  Ex -- " + ex.Message.ToString(),0,1,0,"");
									}
								}
								else if(ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
								{
									// Matching resource or unspecified errors are recorded for the
									// session before the general log line.
									sTrans_DBError = ex.Message.ToString();
									WriteBackupErrorinSessioninfo(sTrans_DBError);
								}
								// Any failure that is not retried, including one whose retries are
								// used up, is logged here. The loop then breaks, and the method
								// returns whatever strRet holds, normally "".
								WriteLogFile("Excp(GetPatchName_MDB(adapter)). Err.. -- " + ex.Message.ToString(),0,1,0,"");
							}
							finally
							{
								// The finally block runs on every exit from the try, including the
								// break and continue taken in the catch.
								sq.Dispose();
								da.Dispose();
								// The connection is closed here unless a lock retry is about to
								// reuse it.
								if (!bLockRetry)
								{
	                            con.Close();
	                            con.Dispose();
								}
								try
								{
								 
									// Errors from disposing the DataSet are recorded if they match
									// the known messages and are otherwise ignored.
									ds.Dispose();
								}
								catch(Exception ex)
								{
									if(ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
									{
										sTrans_DBError = ex.Message.ToString();
										WriteBackupErrorinSessioninfo(sTrans_DBError);
									}
								}
							}
							// Success and unretried failures both leave the inner loop here.
							break;
						}
					
					}
					// A reopen request restarts the outer loop with the same counters.
					if (bReopen) continue;

	                if (strNpLog == "DB" || strNpLog == "DB-Trans")
	                {
	                    swTransDB.Stop();
	                    string strTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
	                    WriteLogFile("GetPatchName_MDB() => swTransDB : " + strTime, 0, 0, 0, "");
	                    WriteLogFile("GetPatchName_MDB() => End.", 0, 0, 0, "");
	                    WriteLogFile(" ", 0, 0, 0, "");
	                }
	                return strRet;
				}
				catch(Exception ex)
				{
					// The outer catch handles open failures and anything else that escapes the
					// inner loop. "Placed in a state" retries with a new connection under the
					// shared counter. Other errors are logged and return the current strRet.
					if(ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
					{
						if(iRetryCount < MDB_RETRY_COUNT)
						{
							System.Threading.Thread.Sleep(MDB_DELAY);
							iRetryCount ++;
							continue;
						}
						else
						{
							WriteLogFile("Excp(GetPatchName_MDB(DB)).. Ex -- " + ex.Message.ToString(),0,1,0,"");
						}
					}
					else if(ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
					{
						sTrans_DBError = ex.Message.ToString();
						WriteBackupErrorinSessioninfo(sTrans_DBError);
					}
					WriteLogFile("Excp(GetPatchName_MDB()). Ex -- " + ex.Message.ToString(),0,1,0,"");
	                WriteLogFile("GetPatchName_MDB() --> sConnString : " + sConnString, 0, 1, 0, "");
	                WriteLogFile("GetPatchName_MDB() --> query : " + sQry, 0, 1, 0, "");
					if(strNpLog == "DB" || strNpLog == "DB-Trans")
					{
						swTransDB.Stop();
						string strTime = FormattedTimeFromMilliSecond (swTransDB.Elapsed);
						WriteLogFile("GetPatchName_MDB() => swTransDB : " + strTime,0,0,0,"");
						WriteLogFile("GetPatchName_MDB() => End.",0,0,0,"");
						WriteLogFile(" ",0,0,0,"");
					}
					return strRet;
				}
			}
		}

		/// <summary>
		/// This is the SQL Server form of the MDB lookup above, with the same filter and ordering.
		/// It runs through GetData_SQL with this instance's server name, user name and password,
		/// the fixed argument "RBBACKUP" and the table name "Catalog". There is no retry. Any
		/// exception is logged, and the value returned is strRet, which is normally "".
		/// </summary>
		private string GetPatchName_SQL(int intSetNameID, string sFileName, string sExtension, long intCatalogID)
		{
			string strRet = "";
			if(strNpLog == "DB" || strNpLog == "DB-Trans")
			{
				WriteLogFile("Calling GetPatchName_SQL() => Begin.",0,0,0,"");
				swTransDB.Start();
			}
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling GetPatchName_SQL().", 0, 1, 0, "");
            }
			string sQry = "";
			try
			{
				// The N prefix keeps Unicode file names intact on SQL Server, and quotes in the
				// name are doubled.
				sQry = "SELECT Top 1 [PatchName] FROM [Catalog] WHERE [Patch] = 2 AND SetNameID = " + intSetNameID + " AND [ID] <> " + intCatalogID + " AND [FileName] = N'" + sFileName.Replace("'", "''") + "' ORDER BY [ID] DESC ";
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("GetPatchName_SQL(). --> query : " + sQry, 0, 1, 0, "");
                }
				// The empty DataTable is replaced by whatever GetData_SQL returns. A null or empty
				// result leaves strRet as "".
				DataTable dt=new DataTable ();
				dt=GetData_SQL (sQry,this.SQLServerName,SQLUserName,SQLPassword,"RBBACKUP","Catalog");
				if(dt!=null && dt.Rows.Count>0)
				{
					strRet = Convert.ToString(dt.Rows[0]["PatchName"]);
				}
				// If GetData_SQL returned null, Dispose throws here. This catch absorbs the error
				// and records it only when the message matches the known texts, so the result is
				// still returned.
				try
				{
					dt.Dispose();
				}
				catch(Exception ex)
				{
					if(ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
					{
						sTrans_DBError = ex.Message.ToString();
						WriteBackupErrorinSessioninfo(sTrans_DBError);
					}
				}

				if(strNpLog == "DB" || strNpLog == "DB-Trans")
				{
					swTransDB.Stop();
					string strTime = FormattedTimeFromMilliSecond (swTransDB.Elapsed);
					WriteLogFile("GetPatchName_SQL() => swTransDB : " + strTime,0,0,0,"");
					WriteLogFile("GetPatchName_SQL() => End.",0,0,0,"");
					WriteLogFile(" ",0,0,0,"");
				}
				return strRet;
			}
			catch(Exception ex)
			{
				if(ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
				{
					sTrans_DBError = ex.Message.ToString();
					WriteBackupErrorinSessioninfo(sTrans_DBError);
				}
				WriteLogFile("Excp(GetPatchName_SQL()). Ex -- " + ex.Message.ToString(),0,1,0,"");
				WriteLogFile("GetPatchName_SQL(). --> query : " + sQry, 0, 1, 0, "");
				if(strNpLog == "DB" || strNpLog == "DB-Trans")
				{
					swTransDB.Stop();
					string strTime = FormattedTimeFromMilliSecond (swTransDB.Elapsed);
					WriteLogFile("GetPatchName_SQL() => swTransDB : " + strTime,0,0,0,"");
					WriteLogFile("GetPatchName_SQL() => End.",0,0,0,"");
					WriteLogFile(" ",0,0,0,"");
				}
				return strRet;
			}
		}

		/// <summary>
		/// Deletes strFile if it exists, then deletes its folder when GetFiles finds no files left
		/// in it. Each step has its own try, so a failed file delete doesn't stop the folder check.
		/// Because Delete here is not recursive, a folder that holds only subfolders throws, and
		/// that error is logged.
		/// </summary>
		private void DelFileAndFolder (string strFile)
		{
			try
			{
				if(strNpLog == "True" || strNpLog == "Trans")
				{
					WriteLogFile("Calling DelFileAndFolder().",0,1,0,"");
					WriteLogFile("DelFileAndFolder(). --> strFile : " + strFile, 0, 1, 0, "");
				}
				string strPath;
				try
				{
					FileInfo fi = new FileInfo (strFile);
					if(fi.Exists) fi.Delete ();
				}
				catch(Exception ex)
				{
					WriteLogFile("Excp(DelFileAndFolder()). File Ex : " + ex.Message.ToString (),0,1,0,"");
				}
				// GetFilePath returns "" on error. DirectoryInfo then throws on the empty path,
				// and the folder catch logs it.
				strPath=GetFilePath (strFile);
				try
				{
					DirectoryInfo di=new DirectoryInfo (strPath);
					if(di.Exists)
					{
						if(di.GetFiles ().Length ==0)
						{
							di.Delete();
						}
					}
				}
				catch(Exception ex)
				{
					WriteLogFile("Excp(DelFileAndFolder()). Folder Ex : " + ex.Message.ToString (),0,1,0,"");
				}
			}
			catch(Exception ex)
			{
				WriteLogFile("Excp(DelFileAndFolder()). Ex -- " + ex.Message.ToString (),0,1,0,"");
			}
		}
		/// <summary>
		/// Returns the directory part of strIn, passed through AppendBS. For example, C:\Temp\a.zip
		/// gives AppendBS("C:\Temp"). Any exception, such as one from an invalid path, is logged
		/// and returns "".
		/// </summary>
		private string GetFilePath (string strIn)
		{
			try
			{
				if(strNpLog == "True" || strNpLog == "Trans")
				{
					WriteLogFile("Calling GetFilePath().",0,1,0,"");
					WriteLogFile("GetFilePath(). --> Filepath : " + strIn, 0, 1, 0, "");
				}
				string strRet;
				FileInfo fi = new FileInfo (strIn);
				strRet = AppendBS (fi.DirectoryName);
				return strRet;
			}
			catch(Exception ex)
			{
				WriteLogFile("Excp(GetFilePath()). Ex -- " + ex.Message.ToString (),0,1,0,"");
				return "";
			}
			
		}
		#endregion
		#region "Public Methods"
		/// <summary>
		/// These are plain get and set accessors for mlngFTPQueueLimit and, below,
		/// sDBTempConnString, with no checks on the values.
		/// </summary>
		public int FTPQueueLimit
		{
			get
			{
				return mlngFTPQueueLimit;
			}
			set
			{
				mlngFTPQueueLimit = value;
			}
		}
		public string ST_DBTempConnString
		{
			get
			{
				return sDBTempConnString;
			}
			set
			{
				sDBTempConnString = value;
			}
		}

		/// <summary>
		/// Runs one of two updates on the DBNames table of an MDB file. With isCancel, every row
		/// whose Status is not '4' gets '5'. Otherwise the row whose DBName equals SR_TempDBName
		/// gets '4'. Returns true after the update. Returns false when an error other than a
		/// retried "placed in a state" or lock error reaches the outer catch.
		/// </summary>
		private bool UpdateDBTemp_MDB (string sConnString, bool isCancel)
		{
			string sQry = "";
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling UpdateDBTemp_MDB().",0,1,0,"");
            }
			int iRetryCount = 0;
			int intLockRetryCount = 0;
            while (true)
            {
                bool bReopen = false;
                try
                {
                    //can open to mdb file.
                    using (OleDbConnection con=new OleDbConnection(sConnString))
                    {

                        if (isCancel)
                        {
                            // Status is compared and stored as text. For example, rows with
                            // statuses '1', '4' and '3' end as '5', '4' and '5'.
                            sQry = "Update [DBNames] Set [Status] = '5' Where [Status] <> '4'";
                        }
                        else
                        {
                            sQry = "Update [DBNames] Set [Status] = '4' Where [DBName] = ?";
                        }
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("UpdateDBTemp_MDB() --> sConnString : " + sConnString, 0, 1, 0, "");
                            WriteLogFile("UpdateDBTemp_MDB() --> query : " + sQry, 0, 1, 0, "");
                        }
				        con.Open();
				        while (true)
				        {
						    //execute a query
						    using(OleDbCommand cmd=new OleDbCommand(sQry,con))
						    {
							    cmd.CommandTimeout=intCommandTimeOut;
							    // OLE DB binds the ? placeholder by position. A null SR_TempDBName
							    // is sent as "", so only rows with an empty DBName would match.
							    if (!isCancel) cmd.Parameters.AddWithValue("?", SR_TempDBName ?? "");
							    // Exceptions from this call are not caught inside the inner loop.
							    // They go to the outer catch, where the "placed in a state by user"
							    // and "currently locked" cases are retried with a new connection.
							    cmd.ExecuteNonQuery();
							    cmd.Dispose();
						    }
						    // Close errors are handled inside the loop. Rerunning either update on
						    // a reopened connection gives the same table state, so a reopen retry
						    // is harmless.
						    try
						    {
							    //close con
							    con.Close();
							    con.Dispose();
							    // A clean close leaves the inner loop with bReopen false, so the
							    // method returns true.
							    break;
						    }
						    catch(Exception ex)
						    {
							    if(ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
							    {
								    // "Placed in a state" on close sleeps, counts and asks the
								    // outer loop to reopen, which runs the update again.
								    if(iRetryCount < MDB_RETRY_COUNT)
								    {
									    System.Threading.Thread.Sleep(MDB_DELAY);
									    iRetryCount ++;
									    bReopen = true;
									    break;
								    }
								    else
								    {
									    WriteLogFile("Excp(UpdateDBTemp_MDB(DB)).. Ex -- " + ex.Message.ToString(),0,1,0,"");
								    }
							    }
							    else if(ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
							    {
								    if(intLockRetryCount < MDB_RETRY_COUNT)
								    {
									    Thread.Sleep(MDB_DELAY);
									    intLockRetryCount ++;
									    continue;
								    }
								    else
								    {
									    WriteLogFile("Excp(UpdateDBTemp_MDB(DB)).. Ex -- " + ex.Message.ToString(),0,1,0,"");
								    }
							    }
							    else if(ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
							    {
								    sTrans_DBError = ex.Message.ToString();
								    WriteBackupErrorinSessioninfo(sTrans_DBError);
							    }
							    // Other close errors are logged and end the loop. The method still
							    // returns true, because the update itself succeeded.
							    WriteLogFile("Excp(UpdateDBTemp_MDB(con.Close)). Ex -- " + ex.Message.ToString(),0,1,0,"");
							    break;
						    }
				        }
                    }
                    // A reopen request restarts the outer loop and rebuilds the query from
                    // isCancel.
                    if (bReopen) continue;
                    return true;
                }
                catch (Exception ex)
                {
                    // A "placed in a state" or "currently locked" failure to open the file or run
                    // the update gets the bounded reopen retry. Any other error returns false after
                    // logging the connection string and query.
                    if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                    {
                        if (iRetryCount < MDB_RETRY_COUNT)
                        {
                            System.Threading.Thread.Sleep(MDB_DELAY);
                            iRetryCount++;
                            continue;
                        }
                        else
                        {
                            WriteLogFile("Excp(UpdateDBTemp_MDB(DB)).. Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                        }
                    }
                    else if (ex.Message.ToString().ToLower().Contains("could not update; currently locked") && intLockRetryCount < MDB_RETRY_COUNT)
                    {
                        // This is the lock retry on the outer level. Once intLockRetryCount
                        // reaches the limit, the error falls to the branches below and returns
                        // false.
                        System.Threading.Thread.Sleep(MDB_DELAY);
                        intLockRetryCount++;
                        continue;
                    }
                    else if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sTrans_DBError = ex.Message.ToString();
                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                    }
                    WriteLogFile("Excp(UpdateDBTemp_MDB()). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                    WriteLogFile("UpdateDBTemp_MDB() --> sConnString : " + sConnString, 0, 1, 0, "");
                    WriteLogFile("UpdateDBTemp_MDB() --> query : " + sQry, 0, 1, 0, "");
                    // Returns false after the message, connection string and query have been
                    // logged.
                    return false;
                }
            }
		}
		/// <summary>
		/// Deletes the temp-catalog row whose ID is intFileID. When IsSQLTempDatabase is set, the
		/// row is deleted on SQL Server from the table named by SqlTempTableName. Otherwise it is
		/// deleted from Catalog_Temp in an MDB file through OLE DB, with the same retry counters as
		/// the other MDB methods. An ID that no longer exists affects no rows and still returns
		/// true. False comes only from the outer catch, once retries no longer apply.
		/// </summary>
		private bool DeleteCatalogTempforTranspBatch_MDB (string sConnString, int intFileID)
		{
			if(strNpLog == "True" || strNpLog == "Trans")
			{
				WriteLogFile("Calling DeleteCatalogTempforTranspBatch_MDB().",0,1,0,"");
			}
			string sQry = "";
			int iRetryCount = 0;
			int intLockRetryCount = 0;
			while (true)
			{
				bool bReopen = false;
				try 
				{
					//delete record from Catalog_Temp where id = intFileID
	                if (IsSQLTempDatabase)
	                {
	                    #region "Delete Temp Catalog SQL"
	                    using (SqlConnection con = new SqlConnection(sConnString))
	                    {
	                        // The table name is set in brackets, and the integer ID is
	                        // concatenated straight into the statement.
	                        sQry = "Delete from [" + SqlTempTableName + "] Where [ID] = " + intFileID + "";
	                        if (strNpLog == "True" || strNpLog == "Trans")
	                        {
	                            WriteLogFile("DeleteCatalogTempforTranspBatch_MDB() --> sConnString : " + sConnString, 0, 1, 0, "");
	                            WriteLogFile("DeleteCatalogTempforTranspBatch_MDB() --> query : " + sQry, 0, 1, 0, "");
	                            WriteLogFile("DeleteCatalogTempforTranspBatch_MDB() --> intFileID : " + intFileID.ToString(), 0, 1, 0, "");
	                        }
	                        con.Open();
	                        try
	                        {
	                            //can execute a query
	                            using (SqlCommand can = new SqlCommand(sQry, con))
	                            {
	                                can.CommandTimeout = intCommandTimeOut;
	                                // iReturn is the number of rows deleted. Zero is logged in
	                                // trace modes but is not treated as a failure.
	                                int iReturn = can.ExecuteNonQuery();
	                                if (strNpLog == "True" || strNpLog == "Trans")
	                                {
	                                    WriteLogFile("DeleteCatalogTempforTranspBatch_MDB() --> query Results: iReturn : " + iReturn, 0, 1, 0, "");
	                                }
	                                can.Dispose();
	                            }
	                        }
	                        catch (Exception ex)
	                        {
	                            if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
	                            {
	                                sTrans_DBError = ex.Message.ToString();
	                                WriteBackupErrorinSessioninfo(sTrans_DBError);
	                            }
	                            WriteLogFile("Excp(DeleteCatalogTempforTranspBatch_MDB(command)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
	                            //Retry once
	                            con.Close();
	                            // The second attempt reuses the same SqlConnection after a close
	                            // and open. If it fails as well, the exception is rethrown to the
	                            // outer catch, which returns false.
	                            con.Open();
	                            //can execute a query
	                            try
	                            {
	                                using (SqlCommand can = new SqlCommand(sQry, con))
	                                {
	                                    can.CommandTimeout = intCommandTimeOut;
	                                    can.ExecuteNonQuery();
	                                    can.Dispose();
	                                }
	                            }
	                            catch (Exception ex2)
	                            {
	                                if (ex2.Message.ToString().ToLower().Contains("system resource exceeded") || ex2.Message.ToString().ToLower().Contains("unspecified error") || ex2.Message.ToString().ToLower().Contains("could not update; currently locked"))
	                                {
	                                    sTrans_DBError = ex.Message.ToString();
	                                    WriteBackupErrorinSessioninfo(sTrans_DBError);
	                                }
	                                throw;
	                            }
	                        }
	                        // Close errors after the delete are logged only, and the method goes
	                        // on to return true.
	                        try
	                        {
	                            //close conection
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
	                            WriteLogFile("Excp(DeleteCatalogTempforTranspBatch_MDB(con.Close)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
	                        }
	                    }
	                    #endregion
	                }
	                else
	                {
	                    using (OleDbConnection con = new OleDbConnection(sConnString))
	                    {
	                        // The MDB branch binds the ID as a positional OLE DB parameter rather
	                        // than concatenating it.
	                        sQry = "Delete from [Catalog_Temp] Where [ID] = ?";
	                        if (strNpLog == "True" || strNpLog == "Trans")
	                        {
	                            WriteLogFile("DeleteCatalogTempforTranspBatch_MDB() --> sConnString : " + sConnString, 0, 1, 0, "");
	                            WriteLogFile("DeleteCatalogTempforTranspBatch_MDB() --> query : " + sQry, 0, 1, 0, "");
	                            WriteLogFile("DeleteCatalogTempforTranspBatch_MDB() --> intFileID : " + intFileID.ToString(), 0, 1, 0, "");
	                        }
	                        // An open failure here goes to the outer catch, which applies the
	                        // "placed in a state" retry.
	                        con.Open();
	                        while (true)
	                        {
	                            try
	                            {
	                                using (OleDbCommand can = new OleDbCommand(sQry, con))
	                                {
	                                    can.CommandTimeout = intCommandTimeOut;
	                                    // Convert.ToInt32 of an int returns the same value, so the
	                                    // parameter carries intFileID unchanged.
	                                    can.Parameters.AddWithValue("?", Convert.ToInt32(intFileID));
	                                    int iReturn = can.ExecuteNonQuery();
	                                    if (strNpLog == "True" || strNpLog == "Trans")
	                                    {
	                                        WriteLogFile("DeleteCatalogTempforTranspBatch_MDB() --> query Results: iReturn : " + iReturn, 0, 1, 0, "");
	                                    }
	                                    can.Dispose();
	                                }
	                                break;
	                            }
	                            catch (Exception ex)
	                            {
	                                // "Placed in a state" sets bReopen and leaves the command
	                                // loop. The check after the loop then restarts the outer loop,
	                                // whose new using block opens a fresh connection.
	                                if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
	                                {
	                                    if (iRetryCount < MDB_RETRY_COUNT)
	                                    {
	                                        System.Threading.Thread.Sleep(MDB_DELAY);
	                                        iRetryCount++;
	                                        bReopen = true;
	                                        break;
	                                    }
	                                    else
	                                    {
	                                        WriteLogFile("Excp(DeleteCatalogTempforTranspBatch_MDB(DB)).. Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
	                                    }
	                                }
	                                if (ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
	                                {
	                                    // A lock error reruns the delete on the same open
	                                    // connection until intLockRetryCount reaches
	                                    // MDB_RETRY_COUNT.
	                                    if (intLockRetryCount < MDB_RETRY_COUNT)
	                                    {
	                                        Thread.Sleep(MDB_DELAY);
	                                        intLockRetryCount++;
	                                        continue;
	                                    }
	                                    else
	                                    {
	                                        WriteLogFile("Excp(DeleteCatalogTempforTranspBatch_MDB(DB)).. Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
	                                    }
	                                }
	                                else if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
	                                {
	                                    sTrans_DBError = ex.Message.ToString();
	                                    WriteBackupErrorinSessioninfo(sTrans_DBError);
	                                }
	                                WriteLogFile("Excp(DeleteCatalogTempforTranspBatch_MDB(command)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
	                                // An error that is not retried above is logged, the connection
	                                // is closed, and a recovery loop reopens it and runs the same
	                                // delete again.
	                                con.Close();
	                                bool bRetryDone = false;
	                                // bRetryDone ends the reopen loop. It is set after a
	                                // successful delete; an error that is not retried is rethrown.
	                                while (!bRetryDone)
	                                {
	                                    //reopen connection
	                                    con.Open();
	                                    while (true)
	                                    {
	                                        try
	                                        {
	                                            using (OleDbCommand can = new OleDbCommand(sQry, con))
	                                            {
	                                                can.CommandTimeout = intCommandTimeOut;
	                                                can.Parameters.AddWithValue("?", Convert.ToInt32(intFileID));
	                                                can.ExecuteNonQuery();
	                                                can.Dispose();
	                                            }
	                                            bRetryDone = true;
	                                            break;
	                                        }
	                                        catch (Exception exe)
	                                        {
	                                            if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
	                                            {
	                                                if (iRetryCount < MDB_RETRY_COUNT)
	                                                {
	                                                    System.Threading.Thread.Sleep(MDB_DELAY);
	                                                    iRetryCount++;
	                                                    break;
	                                                }
	                                                else
	                                                {
	                                                    WriteLogFile("Excp(DeleteCatalogTempforTranspBatch_MDB(DB)).. Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
	                                                }
	                                            }
	                                            if (ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
	                                            {
	                                                if (intLockRetryCount < MDB_RETRY_COUNT)
	                                                {
	                                                    Thread.Sleep(MDB_DELAY);
	                                                    intLockRetryCount++;
	                                                    continue;
	                                                }
	                                                else
	                                                {
	                                                    WriteLogFile("Excp(DeleteCatalogTempforTranspBatch_MDB(DB)).. Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
	                                                }
	                                            }
	                                            else if (exe.Message.ToString().ToLower().Contains("system resource exceeded") || exe.Message.ToString().ToLower().Contains("unspecified error") || exe.Message.ToString().ToLower().Contains("could not update; currently locked"))
	                                            {
	                                                sTrans_DBError = ex.Message.ToString();
	                                                WriteBackupErrorinSessioninfo(sTrans_DBError);
	                                                WriteLogFile("Excp(DeleteCatalogTempforTranspBatch_MDB()).. Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
	                                            }
	                                            throw;
	                                        }
	                                    }
	                                }
	                                // After a successful recovery attempt the command loop ends.
	                                break;
	                            }
	                        }
	                        // Leaving the using block through continue disposes the current
	                        // connection before the outer loop opens another.
	                        if (bReopen) continue;

	                        // Closing after a finished delete gets its own handler, so a close
	                        // error can't turn a completed delete into a false result.
	                        try
	                        {
	                            //close conection
	                            con.Close();
	                            con.Dispose();
	                        }
	                        catch (Exception ex)
	                        {
	                            if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
	                            {
	                                // A reopen here repeats the delete. The row is already gone,
	                                // so the repeat affects no rows and then closes again.
	                                if (iRetryCount < MDB_RETRY_COUNT)
	                                {
	                                    System.Threading.Thread.Sleep(MDB_DELAY);
	                                    iRetryCount++;
	                                    continue;
	                                }
	                                else
	                                {
	                                    WriteLogFile("Excp(DeleteCatalogTempforTranspBatch_MDB(DB)).. Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
	                                }
	                            }
	                            else if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
	                            {
	                                sTrans_DBError = ex.Message.ToString();
	                                WriteBackupErrorinSessioninfo(sTrans_DBError);
	                            }
	                            // Other close errors are logged, and the method still returns
	                            // true.
	                            WriteLogFile("Excp(DeleteCatalogTempforTranspBatch_MDB(con.Close)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
	                        }
	                    }
	                }

	                // Either branch reaches this point after its delete and close steps.
	                return true;
				}
				catch(Exception ex)
				{
					// The outer catch sees open failures and errors rethrown by the recovery
					// steps. "Placed in a state" restarts the whole method body under the shared
					// counter. Anything else records matching messages, logs the connection string
					// and query, and returns false.
					if(ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
					{
						if(iRetryCount < MDB_RETRY_COUNT)
						{
							System.Threading.Thread.Sleep(MDB_DELAY);
							iRetryCount ++;
							continue;
						}
						else
						{
							WriteLogFile("Excp(DeleteCatalogTempforTranspBatch_MDB(DB)).. Ex -- " + ex.Message.ToString(),0,1,0,"");
						}
					}
					else if(ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
					{
						sTrans_DBError = ex.Message.ToString();
						WriteBackupErrorinSessioninfo(sTrans_DBError);
					}
					WriteLogFile("Excp(DeleteCatalogTempforTranspBatch_MDB()). Ex -- " + ex.Message.ToString(),0,1,0,"");
	                WriteLogFile("DeleteCatalogTempforTranspBatch_MDB() --> sConnString : " + sConnString, 0, 1, 0, "");
	                WriteLogFile("DeleteCatalogTempforTranspBatch_MDB() --> query : " + sQry, 0, 1, 0, "");
					return false;
				}
			}
		}
		#endregion
		#endregion
	}
}
