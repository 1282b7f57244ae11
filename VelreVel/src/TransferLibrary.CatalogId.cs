/*
 * Looks up the numeric ID of a Catalog row for one file in one set, and updates the matching Patch
 * row on SQL Server. The lookups read either an Access file through OleDb or the SQL Server
 * database "RBBACKUP", and some match on Storename while others match on FileName. UpdatePatch_SQL
 * first gets the catalog ID, then the patch name to remove, then runs the UPDATE, and deletes
 * superseded files from ST_BITBACKUP_TEMPPATH only after the UPDATE reports affected rows. All
 * methods share the stopwatch swTransDB, the log switch strNpLog, the SQL credentials and
 * sTrans_DBError. A missing row yields 0; GetCatalogID_SQL rethrows errors, while the other
 * lookups log them and return 0.
 */
using System;
using System.Data;
using System.Xml.XPath;
using System.Windows.Forms;
using System.Threading;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Data.Common;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Linq;
using System.Runtime.ExceptionServices;
using Dart.PowerTCP.Ftp;
using System.Windows.Forms.VisualStyles;
using VelreVel;

namespace VelreVel
{		
	public partial class TransferLibrary
	{
        /// <summary>
        /// Rewrites the Patch row keyed by SetNameID and FileName and returns true only when the
        /// UPDATE affected at least one row. Any exception, including one rethrown by
        /// GetCatalogID_SQL, is logged and turned into false. On success it deletes the previous
        /// patch file and the last base file from the temp folder, so those files go only when the
        /// database already points past them.
        /// </summary>
        private bool UpdatePatch_SQL(int intSetNameID,string sFileName,string sExtension,string BasePatchName,string LastBaseName, int PatchCount, int PatchStatus,string sFilePathforBitBackup)
        {   //--Update Patch--
            //--Function to Write Update Patch Information to SQLDB

            try
            {
                //SWATCH START..
                if (strNpLog == "DB" || strNpLog =="DB-Trans")
                {
                    // When strNpLog is "DB" or "DB-Trans", the whole call is timed on the shared
                    // swTransDB. The catalog lookups also Start and Stop that stopwatch, and a
                    // Stopwatch keeps adding to Elapsed across Start/Stop pairs until it is reset.
                    // Every exit path below repeats the same stop-and-log block, so any new return
                    // needs it too.
                    WriteLogFile("Calling UpdatePatch_SQL() => Begin.", 0, 0);
                    swTransDB.Start();
                }

                long lCatalogID = 0;
                string PatchNametoremove = "";
                //Get CatalogID
                lCatalogID = GetCatalogID_SQL(intSetNameID,sFileName,sExtension);
                // A patch count of 1 means there is no earlier patch to replace, so the name
                // lookup is skipped and PatchNametoremove stays "". With a count of 2 or more, the
                // name found becomes the file deleted after a successful update.
                if (PatchCount != 1)
                {
                    PatchNametoremove = GetPatchName_SQL(SetID, sFilePathforBitBackup, sExtension, lCatalogID);
                }
                //Handling  Single quotes
                sFileName = sFileName.Replace("'","''");


                // sFileName was quote-escaped only after the lookups above because
                // GetCatalogID_SQL doubles quotes itself. Escaping before the calls would double
                // them twice, so "O'Brien" would become "O''''Brien" and match nothing.
                string sSQL = "";
                // With no LastBaseName only PatchCount changes, for example "Set PatchCount = 3"
                // for set 12 and the file name. With a LastBaseName the row also takes the new
                // CatalogID and BasePatchName, the latter escaped inline.
                if (string.IsNullOrEmpty(LastBaseName)) 
                {
                    sSQL = "Update [Patch] Set PatchCount = " + PatchCount + " Where [SetNameID] = " + intSetNameID + " and FileName = N'" + sFileName + "'";
                }
                else
                {
                    sSQL = "Update [Patch] Set CatalogID = " + lCatalogID + ", BasePatchName = N'" + BasePatchName.Replace("'","''") + "', PatchCount = " + PatchCount + " Where [SetNameID] = " + intSetNameID + " and FileName = N'" + sFileName + "'";
                }
                // The UPDATE runs against "RBBACKUP" with the stored server credentials. A result
                // of 0, such as when no Patch row matches the set and file name, takes the false
                // branch, and no file is deleted.
                if (UpdateRecordstoSQLDB(sSQL, "RBBACKUP", SQLServerName, SQLUserName, SQLPassword) > 0)
                {
                    // The file name removed is the one the patch lookup returned, joined to the
                    // temp folder with a backslash added by AppendBS when needed.
                    if (!String.IsNullOrEmpty(PatchNametoremove))
                    {
                        DelFileAndFolder(AppendBS(ST_BITBACKUP_TEMPPATH) + PatchNametoremove);
                    }
                    // A non-empty LastBaseName is the same condition that chose the longer UPDATE,
                    // so the old base file is deleted only when BasePatchName was rewritten.
                    if (!string.IsNullOrEmpty(LastBaseName))
                    {
                        DelFileAndFolder(AppendBS(ST_BITBACKUP_TEMPPATH) + LastBaseName);
                    }
                    if (strNpLog == "DB" || strNpLog == "DB-Trans")
                    {
                        swTransDB.Stop();
                        string sTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                        WriteLogFile("UpdatePatch_SQL() => swTransDB : " + sTime, 0, 0);
                        WriteLogFile("UpdatePatch_SQL() => End.", 0, 0);
                        WriteLogFile(" ", 0, 0);
                    }
                    return true;
                    
                }
                else
                {
                    if (strNpLog == "DB" || strNpLog == "DB-Trans")
                    {
                        swTransDB.Stop();
                        string sTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                        WriteLogFile("UpdatePatch_SQL() => swTransDB : " + sTime, 0, 0);
                        WriteLogFile("UpdatePatch_SQL() => End.", 0, 0);
                        WriteLogFile(" ", 0, 0);
                    }
                    return false;
                }
            
            }
            #region Exception_UpdatePatchInfo
            catch (Exception ex)
            {

                // The message is lower-cased and matched on three substrings. Only those errors
                // are copied into sTrans_DBError and written to the session info; every exception
                // is still logged and returns false.
                if ((ex.Message.ToString().ToLower().Contains("system resource exceeded")) || (ex.Message.ToString().ToLower().Contains("unspecified error")) || (ex.Message.ToString().ToLower().Contains("could not update; currently locked")))


                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }

                WriteLogFile("Excp(UpdatePatch_SQL()). Ex -- " + ex.Message.ToString(), 0, 1);
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("UpdatePatch_SQL() => swTransDB : " + sTime, 0, 0);
                    WriteLogFile("UpdatePatch_SQL() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }
                return false;
            }
            #endregion

        }

        /// <summary>
        /// Picks the store by DBType: 0 reads the Access file MDBPath/MDBName, and any other value
        /// reads SQL Server. The match is on Storename rather than FileName. Null name or extension
        /// become "" first. Any error is logged with DBType and the query, and 0 is returned.
        /// </summary>
        private long GetCatalogID_Split(int intSetNameID,string sFileName,string sExtension)
        {
            //SWATCH START.. 

            if (strNpLog == "DB" || strNpLog == "DB-Trans")
             {
                WriteLogFile("Calling GetCatalogID_Split() => Begin.", 0, 0);
                swTransDB.Start();
             }

            long lCatID = 0;
            
            // The "True" and "Trans" values turn on tracing of the inputs, the query and the
            // result. These values are distinct from the "DB" timing values, so one setting of
            // strNpLog turns on either tracing or timing here, not both.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling GetCatalogID_Split().", 0, 1);
                WriteLogFile("GetCatalogID_Split(). --> SetnameID : " + intSetNameID, 3, 1);
                WriteLogFile("GetCatalogID_Split(). --> StoreName : " + sFileName, 3, 1);
                WriteLogFile("GetCatalogID_Split(). --> SubfolderExtension  : " + sExtension, 3, 1);
            }
            //Handling Single Quotes
            sFileName = (sFileName ?? "").Replace("'", "''");
            sExtension = (sExtension ?? "").Replace("'", "''");
            DataTable ldt = new DataTable();
            string sSQL = "";            

            try
            {
                // The Access branch brackets its identifiers and uses plain quotes. The SQL Server
                // branch prefixes the file name with N so it is compared as Unicode; the extension
                // is not prefixed.
                if (DBType == 0) // MDB
                {
                    sSQL = "Select [ID] from [Catalog] Where [SetNameID] = " + intSetNameID + " and Storename = '" + sFileName + "' and Extension = '" + sExtension + "'";
                    ldt = GetData_MDB(MDBPath, MDBName, sSQL, "Catalog");
                }
                else //SQL
                {
                    sSQL = "Select ID from Catalog Where SetNameID = " + intSetNameID + " and Storename = N'" + sFileName + "' and Extension = '" + sExtension + "'";
                    ldt = GetData_SQL(sSQL, SQLServerName, SQLUserName, SQLPassword, "RBBACKUP", "Catalog");
                }
                if (strNpLog == "True" || strNpLog == "Trans")
                    WriteLogFile("GetCatalogID_Split(). --> sSQL : " + sSQL, 0, 1);
                // Only the first row counts when several rows match. A DBNull ID becomes ""
                // through ToString, and Convert.ToInt64 then throws, so the catch below returns 0.
                if (ldt != null && ldt.Rows.Count > 0)
                    lCatID = Convert.ToInt64(ldt.Rows[0]["ID"].ToString());

                if (strNpLog == "True" || strNpLog == "Trans")
                    WriteLogFile("GetCatalogID_Split(). --> CatID : " + lCatID, 3, 1);

                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogID_Split() => swTransDB : " + sTime, 0, 0);
                    WriteLogFile("GetCatalogID_Split() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }

                return lCatID;
            }
            catch (Exception ex)
            {
                // lCatID is still 0 here, because it is assigned only after a successful
                // conversion, so the caller can't tell a failed query from a missing row.
                WriteLogFile("Excp(GetCatalogID_Split()). Ex -- " + ex.Message, 0, 1);
                WriteLogFile("GetCatalogID_Split(). --> DBType : " + DBType, 0, 1);
                WriteLogFile("GetCatalogID_Split(). --> Query : " + sSQL, 0, 1);
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                 {
                    swTransDB.Stop();
                    string sTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogID_Split() => swTransDB : " + sTime, 0, 0);
                    WriteLogFile("GetCatalogID_Split() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                 }
                return lCatID;
            }
        }

        /// <summary>
        /// Runs the Storename lookup against an Access file through a connection string supplied by
        /// the caller, not through the shared MDB helpers. The file name is escaped before the try,
        /// so a null sFileName throws to the caller; a null extension becomes "". Errors raised
        /// during the fill are logged there, and 0 is returned.
        /// </summary>
        private long GetCatalogID_MDB_Split(string sConnString, int intSetNameID,string sFileName,string sExtension)
        {   
            //SWATCH START.. 
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling GetCatalogID_MDB_Split() => Begin.", 0, 0);
                swTransDB.Start();
            }

            DataTable ldt = new DataTable();
            long lCatID = 0;
            //Handling Single Quotes
            sFileName = sFileName.Replace("'", "''");
            // The connection string goes to the log in trace mode, including any password it
            // contains.
            sExtension = (sExtension ?? "").Replace("'", "''");

            if (strNpLog == "True" || strNpLog == "Trans") //---Log SubfolderExt---
            {
                WriteLogFile("Calling GetCatalogID_MDB_Split().", 0, 1);
                WriteLogFile("Connection String " + sConnString, 0, 0);
                WriteLogFile("SetNameID ." + intSetNameID.ToString(), 0, 1);
                WriteLogFile("FileName ." + sFileName, 0, 1);
                WriteLogFile("Extension ." + sExtension, 0, 1);
            }
            string sSQL = "";
            try
            {
                // Each call opens its own connection, so nothing is shared with other calls except
                // the log and timing state.
                using (OleDbConnection con = new OleDbConnection(sConnString))
                {
                    
                    sSQL = "Select [ID] from [Catalog] Where [SetNameID] = " + intSetNameID + " and Storename = '" + sFileName + "' and Extension = '" + sExtension + "'";
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("GetCatalogID_MDB_Split() --> sConnString : " + sConnString, 0, 1);
                        WriteLogFile("GetCatalogID_MDB_Split() --> query : " + sSQL, 0, 1);
                    }
                    con.Open();

                    OleDbDataAdapter adapter = new OleDbDataAdapter(sSQL, con);
                    try
                    {
                        // Errors from the fill are handled by the inner catch and go no further.
                        // Control then reaches the normal return with lCatID still 0, and the
                        // outer catch is left for failures such as con.Open.
                        adapter.Fill(ldt);
                        if (ldt != null && ldt.Rows.Count > 0)
                        {
                            lCatID = Convert.ToInt64(ldt.Rows[0]["ID"].ToString());
                        }
                        else
                            WriteLogFile("GetCatalogID_MDB_Split() : " + ldt.Rows.Count, 0, 1);
                    }
                    catch (Exception ex)
                    {

                        if ((ex.Message.ToString().ToLower().Contains("system resource exceeded")) || (ex.Message.ToString().ToLower().Contains("unspecified error")) || (ex.Message.ToString().ToLower().Contains("could not update; currently locked")))


                        {
                            sTrans_DBError = ex.Message.ToString();
                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                        }

                        WriteLogFile("Excp(GetCatalogID_MDB_Split(adapter)). Err.. -- " + ex.Message.ToString(), 0, 1);
                    }
                    finally
                    {
                        // Releases the adapter, connection and table as soon as the ID has been
                        // read. The using block disposes the connection again when it ends.
                        adapter.Dispose();
                       
                        con.Close();
                        con.Dispose();

                        try
                        {
                            ldt.Dispose();
                        }
                        catch (Exception ex)
                        {

                            if ((ex.Message.ToString().ToLower().Contains("system resource exceeded")) || (ex.Message.ToString().ToLower().Contains("unspecified error")) || (ex.Message.ToString().ToLower().Contains("could not update; currently locked")))


                            {
                                sTrans_DBError = ex.Message.ToString();
                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }

                        }
                    }

                }

                // This timing block runs on both the success path and the inner-catch path,
                // because the inner catch does not rethrow.
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogID_MDB_Split() => swTransDB : " + sTime, 0, 0);
                    WriteLogFile("GetCatalogID_MDB_Split() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }
                return lCatID;
            }
            catch (Exception ex)
            {

                if ((ex.Message.ToString().ToLower().Contains("system resource exceeded")) || (ex.Message.ToString().ToLower().Contains("unspecified error")) || (ex.Message.ToString().ToLower().Contains("could not update; currently locked")))


                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }

                WriteLogFile("Excp(GetCatalogID_MDB_Split()). Ex -- " + ex.Message.ToString(), 0, 1);
                WriteLogFile("GetCatalogID_MDB_Split() --> sConnString : " + sConnString, 0, 1);
                WriteLogFile("GetCatalogID_MDB_Split() --> query : " + sSQL, 0, 1);
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogID_MDB_Split() => swTransDB : " + sTime, 0, 0);
                    WriteLogFile("GetCatalogID_MDB_Split() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }
                return lCatID;
            }
        }

        /// <summary>
        /// Same Storename lookup as the SQL branch of GetCatalogID_Split, but always against SQL
        /// Server. A null sFileName throws before the try. A null table or empty result returns 0,
        /// and errors are logged and also return 0 instead of being rethrown.
        /// </summary>
        private long GetCatalogID_SQL_Split(int intSetNameID, string sFileName, string sExtension)
        {
            long lCatID = 0;
            //SWATCH START.. 
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling GetCatalogID_SQL_Split() => Begin.", 0, 0);
                swTransDB.Start();
            }

            sFileName = sFileName.Replace("'", "''");
            sExtension = (sExtension ?? "").Replace("'", "''");
            
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling GetCatalogID_SQL_Split().", 0, 1);
            }
            string sSQL = "";
            try
            {
                sSQL = "Select ID from Catalog Where SetNameID = " + intSetNameID + " and Storename = N'" + sFileName + "' and Extension = '" + sExtension + "'";
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("GetCatalogID_SQL_Split(). --> query : " + sSQL, 0, 1);
                }
                DataTable ldt = new DataTable();
                ldt = GetData_SQL(sSQL, SQLServerName, SQLUserName, SQLPassword, "RBBACKUP", "Catalog");

                // A null result from GetData_SQL is treated here as "no match", unlike in
                // GetCatalogID_SQL, where it becomes an exception.
                if (ldt != null && ldt.Rows.Count > 0)
                {
                    lCatID = Convert.ToInt64(ldt.Rows[0]["ID"].ToString());
                }

                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogID_SQL_Split() => swTransDB : " + sTime, 0, 0);
                    WriteLogFile("GetCatalogID_SQL_Split() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }
                return lCatID;     
            }
            catch (Exception ex)
            {

                if ((ex.Message.ToString().ToLower().Contains("system resource exceeded")) || (ex.Message.ToString().ToLower().Contains("unspecified error")) || (ex.Message.ToString().ToLower().Contains("could not update; currently locked")))


                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }

                WriteLogFile("Excp(GetCatalogID_SQL_Split()). Ex -- " + ex.Message.ToString(), 0, 1);
                WriteLogFile("GetCatalogID_SQL_Split(). --> query : " + sSQL, 0, 1);
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                 {
                     swTransDB.Stop();
                    string sTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogID_SQL_Split() => swTransDB : " + sTime, 0, 0);
                    WriteLogFile("GetCatalogID_SQL_Split() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                 }
                return lCatID;
            }
        }

        /// <summary>
        /// Looks up the catalog ID by FileName in an Access file and retries on the two contention
        /// messages. The outer loop makes a fresh connection for each attempt. The inner loop runs
        /// the query once and breaks; it either sets reconnect so the outer loop tries again or
        /// lets the method return. After a retry limit is reached or any other error occurs, it
        /// logs and returns 0.
        /// </summary>
        private long GetCatalogID_MDB(string sConnString,int intSetNameID,string sFileName,string sExtension)
        {   
            DataSet ldt = new DataSet();
            long lCatID = 0;
            //SWATCH START.. 
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling GetCatalogID_MDB() => Begin.", 0, 0);
                swTransDB.Start();
            }
           //Handling Single Quotes
            sFileName = sFileName.Replace("'", "''");
            sExtension = (sExtension ?? "").Replace("'", "''");

            if (strNpLog == "True" || strNpLog == "Trans") //---Log SubfolderExt---
            {
                WriteLogFile("Calling GetCatalogID_MDB().", 0, 1);
            }
            string sSQL = "";
            // retryCount counts retries for the "placed in a state by user" error, and retryCount_Lock counts
            // retries for "currently locked". Each is capped separately at MDB_RETRY_COUNT. With a
            // count of 3, the query can therefore run up to 1 + 3 + 3 = 7 times, each retry after
            // a MDB_DELAY sleep.
            int retryCount = 0;
            int retryCount_Lock = 0;
            // Leaving this loop takes a return: each path in the body either returns or continues.
            while (true)
            {

                try
                {
                    bool reconnect = false;
                    using (var con = new OleDbConnection(sConnString))
                    {
                        // Both ID and PatchName are selected, but only the first column, ID, is
                        // read below through ItemArray[0]. Reordering the select list would change
                        // what is returned.
                        sSQL = "Select [ID], [PatchName] from [Catalog] Where [SetNameID] = " + intSetNameID + " and FileName = '" + sFileName + "' and Extension = '" + sExtension + "'";
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("GetCatalogID_MDB() --> sConnString : " + sConnString, 0, 1);
                            WriteLogFile("GetCatalogID_MDB() --> query : " + sSQL, 0, 1);
                        }
                        con.Open();

                        // Each path in this loop ends in break, so the query runs once per
                        // connection. A retry is signalled through reconnect and done by the outer
                        // loop on a new connection.
                        while (true)
                        {
                            OleDbCommand cmd = null;
                            OleDbDataAdapter adapter = null;
                            try
                            {
                                cmd = new OleDbCommand(sSQL, con);
                                cmd.CommandTimeout = intCommandTimeOut;
                                adapter = new OleDbDataAdapter(cmd);
                                // Fill adds a table named "[Catalog]" to the DataSet, and
                                // Tables[0] reads it back. Only the first row's ID is used.
                                adapter.Fill(ldt, "[Catalog]");
                                if (ldt != null && ldt.Tables.Count > 0)
                                {
                                    if (ldt.Tables[0].Rows.Count > 0)
                                        lCatID = Convert.ToInt64(ldt.Tables[0].Rows[0].ItemArray[0].ToString());
                                }
                                break;
                            }
                            catch (Exception ex)
                            {
                                // The error is told apart by substring on the lower-cased message.
                                // A retryable case sleeps MDB_DELAY, bumps its own counter, sets
                                // reconnect and breaks, and the finally below closes this
                                // connection before the next attempt.
                                if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                                {
                                    if (retryCount < MDB_RETRY_COUNT)
                                    {
                                        Thread.Sleep(MDB_DELAY);
                                        retryCount++;
                                        reconnect = true;
                                        break;
                                    }

                                    // The retries for this message are used up. The error is
                                    // logged here and then falls through to the general log line,
                                    // and the method returns 0.
                                    WriteLogFile("Excp(GetCatalogID_MDB(DB)).. Ex -- " + ex.Message.ToString(), 0, 1);
                                }
                                else if (ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                {
                                    if (retryCount_Lock < MDB_RETRY_COUNT)
                                    {
                                        Thread.Sleep(MDB_DELAY);
                                        retryCount_Lock++;
                                        reconnect = true;
                                        break;
                                    }

                                    WriteLogFile("Excp(GetCatalogID_MDB(DB)).. Ex -- " + ex.Message.ToString(), 0, 1);
                                }

                                else if ((ex.Message.ToString().ToLower().Contains("system resource exceeded")) || (ex.Message.ToString().ToLower().Contains("unspecified error")) || (ex.Message.ToString().ToLower().Contains("could not update; currently locked")))


                                {
                                    sTrans_DBError = ex.Message.ToString();
                                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                                }

                                // Non-retryable errors, and retryable ones whose counter is
                                // exhausted, end the attempt with reconnect still false, so the
                                // method returns whatever lCatID holds, normally 0.
                                WriteLogFile("Excp(GetCatalogID_MDB(adapter)). Err.. -- " + ex.Message.ToString(), 0, 1);
                                break;
                            }
                            finally
                            {
                                // The finally runs on every attempt, including a retry break. It
                                // closes and disposes the connection before the using block ends,
                                // so the next attempt never reuses it.
                                cmd.Dispose();
                                adapter.Dispose();
                                con.Close();
                                con.Dispose();
                                try
                                {
                                    ldt.Dispose();
                                }
                                catch (Exception ex)
                                {

                                    if ((ex.Message.ToString().ToLower().Contains("system resource exceeded")) || (ex.Message.ToString().ToLower().Contains("unspecified error")) || (ex.Message.ToString().ToLower().Contains("could not update; currently locked")))


                                    {
                                        sTrans_DBError = ex.Message.ToString();
                                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                                    }

                                }
                            }
                        }
                    }

                    // A retry leaves the using block first, so the old connection is disposed
                    // before continue opens a new one.
                    if (reconnect)
                        continue;

                    if (strNpLog == "DB" || strNpLog == "DB-Trans")
                    {
                        swTransDB.Stop();
                        string sTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                        WriteLogFile("GetCatalogID_MDB() => swTransDB : " + sTime, 0, 0);
                        WriteLogFile("GetCatalogID_MDB() => End.", 0, 0);
                        WriteLogFile(" ", 0, 0);
                    }
                    return lCatID;
                }
                catch (Exception ex)
                {
                    // Exceptions raised outside the fill, such as from con.Open, get their own
                    // retry for the exclusive-state message. That retry shares the retryCount counter
                    // with the inner handler.
                    if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                    {
                        if (retryCount < MDB_RETRY_COUNT)
                        {
                            Thread.Sleep(MDB_DELAY);
                            retryCount++;
                            continue;
                        }

                        // The exclusive-state retries are exhausted here, so the error falls
                        // through to the full logging below and 0 is returned.
                        WriteLogFile("Excp(GetCatalogID_MDB(DB)).. Ex -- " + ex.Message.ToString(), 0, 1);
                    }
                    else if ((ex.Message.ToString().ToLower().Contains("system resource exceeded")) || (ex.Message.ToString().ToLower().Contains("unspecified error")) || (ex.Message.ToString().ToLower().Contains("could not update; currently locked")))


                    {
                        sTrans_DBError = ex.Message.ToString();
                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                    }

                    WriteLogFile("Excp(GetCatalogID_MDB()). Ex -- " + ex.Message.ToString(), 0, 1);
                    WriteLogFile("GetCatalogID_MDB() --> sConnString : " + sConnString, 0, 1);
                    WriteLogFile("GetCatalogID_MDB() --> query : " + sSQL, 0, 1);
                    if (strNpLog == "DB" || strNpLog == "DB-Trans")
                    {
                        swTransDB.Stop();
                        string sTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                        WriteLogFile("GetCatalogID_MDB() => swTransDB : " + sTime, 0, 0);
                        WriteLogFile("GetCatalogID_MDB() => End.", 0, 0);
                        WriteLogFile(" ", 0, 0);
                    }
                    return lCatID;
                }
            }
            

        }

        /// <summary>
        /// This is the SQL Server lookup by FileName in RBBACKUP. It is the lookup UpdatePatch_SQL
        /// uses to fill CatalogID. Returns 0 on no match; an error is passed on to the caller.
        /// </summary>
        private long GetCatalogID_SQL(int intSetNameID, string sFileName, string sExtension)
        {
            long lCatID = 0;
            //SWATCH START.. 
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling GetCatalogID_SQL() => Begin.", 0, 0);
                swTransDB.Start();
            }

            sFileName = sFileName.Replace("'", "''");
            sExtension = (sExtension ?? "").Replace("'", "''");

            if (strNpLog == "True" || strNpLog == "Trans") //---Log SubfolderExt---
            {
                WriteLogFile("Calling GetCatalogID_SQL().", 0, 1);
            }
            string sSQL = "";
            try
            {
                // This SQL lookup matches FileName, while the _Split lookups match Storename, so
                // the two can return different IDs for the same name.
                sSQL = "Select ID from Catalog Where SetNameID = " + intSetNameID + " and FileName = N'" + sFileName + "' and Extension = '" + sExtension + "'";
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("GetCatalogID_SQL(). --> query : " + sSQL, 0, 1);
                }
                DataTable ldt = new DataTable();
                ldt = GetData_SQL(sSQL, SQLServerName, SQLUserName, SQLPassword, "RBBACKUP", "Catalog");
                // GetData_SQL answers null when the query failed; that is an error, not "no match".
                if (ldt == null)
                    throw new Exception("GetData_SQL() failed.");

                if (ldt != null && ldt.Rows.Count > 0)
                {
                    // Only the first column of the first row is read; the query selects ID alone,
                    // so this is the ID. A DBNull or empty value makes Convert.ToInt64 throw, and
                    // the catch below rethrows that to UpdatePatch_SQL.
                    lCatID = Convert.ToInt64(ldt.Rows[0].ItemArray[0].ToString());
                }
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogID_SQL() => swTransDB : " + sTime, 0, 0);
                    WriteLogFile("GetCatalogID_SQL() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }

                return lCatID;
            }
            catch (Exception ex)
            {

                if ((ex.Message.ToString().ToLower().Contains("system resource exceeded")) || (ex.Message.ToString().ToLower().Contains("unspecified error")) || (ex.Message.ToString().ToLower().Contains("could not update; currently locked")))


                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }

                WriteLogFile("Excp(GetCatalogID_SQL()). Ex -- " + ex.Message.ToString(), 0, 1);
                WriteLogFile("GetCatalogID_SQL(). --> query : " + sSQL, 0, 1);
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string sTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogID_SQL() => swTransDB : " + sTime, 0, 0);
                    WriteLogFile("GetCatalogID_SQL() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }
                // A bare throw rethrows with the original stack trace, after logging and stopping
                // the timer, so UpdatePatch_SQL sees the real failure and returns false.
                throw;
            }
        }

        /// <summary>
        /// Reads all Patch rows for the current set from an Access batch database and returns them
        /// as a DataTable. The set comes from the SetID field, not from a parameter. On an
        /// exception the caller gets the empty table created at the start, not null.
        /// </summary>
        public DataTable ST_GetPatchDetails(string BatchDBPath, string BatchDBName)
        {
            //SWATCH START..

            if (strNpLog == "DB" || strNpLog == "DB-Trans")
             {
                WriteLogFile("Calling ST_GetPatchDetails() => Begin.", 0, 0);
                swTransDB.Start();
             }

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling ST_GetPatchDetails().", 0, 1);
            }
            DataTable ldt = new DataTable();
            string sSQL = "";
            string connstring = "";
            try
            {
                // For a SQL temp database the connection uses integrated security unless both a
                // user name and a password are set, in which case SQL login is used. Conn_Timeout
                // is appended as given, so it must supply its own leading separator. The string is
                // kept in ActiveSQLTempDBConnString for other code.
                if (IsSQLTempDatabase)
                {
                    connstring = "Server=" + SQLServerName + ";Integrated security=SSPI;database=" + SqlTempDatabaseName + Conn_Timeout;

                    if (!string.IsNullOrEmpty(SQLUserName) && !string.IsNullOrEmpty(SQLPassword))
                        connstring = "Server=" + SQLServerName + ";database=" + SqlTempDatabaseName + ";uid=" + SQLUserName +
                                                     ";pwd=" + SQLPassword + ";Trusted_Connection=False" + Conn_Timeout;

                    ActiveSQLTempDBConnString = connstring;
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {

                        WriteLogFile("ST_GetPatchDetails(). --> sSQL : " + sSQL.ToString(), 0, 1);
                        // The password is masked by replacing every occurrence of it in the string
                        // with "****". An empty password skips the replacement, since Replace
                        // cannot take an empty search string.
                        WriteLogFile("ST_GetPatchDetails(). --> ActiveSQLTempDBConnString : " + (string.IsNullOrEmpty(SQLPassword) ? ActiveSQLTempDBConnString : ActiveSQLTempDBConnString.Replace(SQLPassword, "****")), 0, 1);

                    }
                }
                else
                {
                    connstring = "Provider=Microsoft.Jet.Oledb.4.0; Data Source=" + AppendBS(SR_TempDBLocation) + SR_TempDBName + "; Mode=16";
                    
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("ST_GetPatchDetails(). --> sSQL : " + sSQL.ToString(), 0, 1);
                        WriteLogFile("ST_GetPatchDetails(). --> BatchDBPath : " + BatchDBPath.ToString(), 0, 1);
                        WriteLogFile("ST_GetPatchDetails(). --> BatchDBName : " + BatchDBName.ToString(), 0, 1);
                    }
                }

                // The set filter is the class field SetID, joined into the SQL as a number.
                sSQL = "SELECT * FROM [Patch] WHERE SetNameID = " + SetID;
                if (IsSQLTempDatabase)
                {
                    return ldt;
                }
                // The Access read uses the folder and file passed by the caller, through
                // GetData_MDB, and the Patch table name.
                ldt = GetData_MDB(BatchDBPath, BatchDBName, sSQL, "Patch");

                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                 {
                     swTransDB.Stop();
                     string sTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("ST_GetPatchDetails() => swTransDB : " + sTime, 0, 0);
                    WriteLogFile("ST_GetPatchDetails() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                 }
                return ldt;
            }
            catch (Exception ex)
            {

                if ((ex.Message.ToString().ToLower().Contains("system resource exceeded")) || (ex.Message.ToString().ToLower().Contains("unspecified error")) || (ex.Message.ToString().ToLower().Contains("could not update; currently locked")))


                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }

                WriteLogFile("Excp(ST_GetTransDetails()). Ex -- " + ex.Message.ToString(), 0, 1);
                WriteLogFile("ST_GetPatchDetails(). --> sSQL : " + sSQL.ToString(), 3, 1);
                WriteLogFile("ST_GetPatchDetails(). --> BatchDBPath : " + BatchDBPath.ToString(), 3, 1);
                WriteLogFile("ST_GetPatchDetails(). --> BatchDBName : " + BatchDBName.ToString(), 3, 1);

                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                 {
                     swTransDB.Stop();
                     string sTime = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                     WriteLogFile("ST_GetPatchDetails() => swTransDB : " + sTime, 0, 0);
                     WriteLogFile("ST_GetPatchDetails() => End.", 0, 0);
                     WriteLogFile(" ", 0, 0);
                 }
                // The temp-folder and file names are logged above on failure, and the table
                // returned is the one built at the start unless GetData_MDB had already returned a
                // result.
                return ldt;
            }
        }

    }
}
