/*
 * Fetches pending file records for a batch from a temporary catalog, which lives either in a SQL
 * Server database or in a Jet (Access) file, and runs the batch-level start of a transfer for the
 * wider TransferLibrary class. StartBatchTransfer first tries to obtain a login record ID by
 * uploading the session INI file and downloading it back. It then honours a Cancel or Pause
 * request, and otherwise builds connection strings and hands the batch to the catalog-insert
 * routine for the configured database type. ST_GetTransDetails returns records in pages of up to
 * NoofFiles rows: stage 2 or 4 rows first, then stage 5 rows, and once the set has no temp rows
 * left it marks the batch Completed. All of these share instance state such as BatchStatus,
 * TransCompleted, isPrepCompleted, the active connection strings and the counters raised by the
 * Increment helpers, and their logging depends on strNpLog ("True"/"Trans" for step traces,
 * "DB"/"DB-Trans" for timing database work with swTransDB).
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.Sql;
using System.Data.OleDb;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Delimon.Win32.IO;
using Xceed.Compression;
using Xceed.FileSystem;
using Xceed.Zip;
using Dart.PowerTCP.Ftp;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Net.Security;
using System.Security.Authentication;
using rbTransferPlugins;

namespace VelreVel
{
	public partial class TransferLibrary
	{
        #region "Properties"
        
        #endregion

        #region "Transfer Methods"

        /// <summary>
        /// Static, so one value is shared by every TransferLibrary instance; StartBatchTransfer
        /// points it at Transfer.log inside ST_LOGFolder when that folder is set, otherwise it
        /// keeps whatever it held before.
        /// </summary>
        private static string strLog;

        /// <summary>
        /// Public static field that ST_SplitTemp also reads and writes, so both names reach the
        /// same value for all instances.
        /// </summary>
        public static string SplitTemp;
        /// <summary>
        /// Static property over the static SplitTemp field; unlike the other ST_ properties it is
        /// not tied to one instance.
        /// </summary>
        public static string ST_SplitTemp
        {
            get
            {
                return SplitTemp;
            }
            set
            {
                SplitTemp = value;
            }
        }
        
        /// <summary>
        /// StartBatchTransfer asks the server for a record ID only while this is blank or
        /// whitespace, then stores the RcdID it reads here; it calls Trim on the value, so a null
        /// here throws inside that method's try block and ends in its Error path.
        /// </summary>
        public string ST_LoginRcdID
        {
            get
            {
                return sLoginRcdID;
            }
            set
            {
                sLoginRcdID =  value;
            }
        }

        /// <summary>
        /// When null or empty, StartBatchTransfer leaves strLog as it was; otherwise the log path
        /// becomes this folder plus "\Transfer.log", so the value is expected without a trailing
        /// backslash.
        /// </summary>
        public string ST_LOGFolder
        {
            get
            {
                return sLOGFolder;
            }
            set
            {
                sLOGFolder = value;
            }
        }
        
        /// <summary>
        /// When true, StartBatchTransfer also reads the batch's catalog temp records after a
        /// successful catalog insert; the table read is not used further in this method and is
        /// disposed at once.
        /// </summary>
        public bool ST_BitBackup
        {
            get
            {
                return bBitBackup;
            }
            set
            {
                bBitBackup = value;
            }
        }
        
        public bool ST_EnableTrace
        {
            get
            {
                return bEnableTrace;
            }
            set
            {
                bEnableTrace = value;
            }
        }
        
        public bool ST_OverrideHS
        {
            get
            {
                return bOverrideHS;
            }
            set
            {
                bOverrideHS = value;
            }
        }

        public bool ST_VerifyEach
        {
            get
            {
                return bVerifyEach;
            }
            set
            {
                bVerifyEach = value;
            }
        }

        public bool ST_VerifyBaseFileinServer
        {
            get
            {
                return bVerifyBaseFileinServer;
            }
            set
            {
                bVerifyBaseFileinServer = value;
            }
        }

        public bool ST_VerifyFileinServer
        {
            get
            {
                return bVerifyFileinServer;
            }
            set
            {
                bVerifyFileinServer = value;
            }
        }

        public string ST_FileExt
        {
            get
            {
                return sFileExt;
            }
            set
            {
                sFileExt = value;
            }
        }

        public bool ST_WKey
        {
            get
            {
                return bWKey;
            }
            set
            {
                bWKey = value;
            }
        }

        public string ST_TransferProgress
        {
            get
            {
                return sTransferProgress;
            }
            set
            {
                sTransferProgress = value;
            }
        }

        /// <summary>
        /// Copied into lngLogSize at the start of every StartBatchTransfer call, so a change takes
        /// effect on the next batch, not midway through one.
        /// </summary>
        public long ST_LogSize
        {
            get
            {
                return mlngLogSize;
            }
            set
            {
                mlngLogSize = value;
            }
        }
        
        /// <summary>
        /// Plain accessor; the field is not read anywhere in the methods here.
        /// </summary>
        public int ST_IntegrityMaxRetry
        {
            get
            {
                return intIntegrityMaxRetry;
            }
            set
            {
                intIntegrityMaxRetry = value;
            }
        }        

        public int ST_DisconnectFTPAfter
        {
            get
            {
                return intDisconnectFTPAfter;
            }
            set
            {
                intDisconnectFTPAfter = value;
            }
        }

        public int CommandTimeOut
        {
            get
            {
                return intCommandTimeOut;
            }
            set
            {
                intCommandTimeOut = value;
            }
        }        

        public int ConnectionTimeOut
        {
            get
            {
                return intConnectionTimeOut;
            }
            set
            {
                intConnectionTimeOut = value;
            }
        }

        public bool ST_UsePassive
        {
            get
            {
                return bUsePassive;
            }
            set
            {
                bUsePassive = value;
            }
        }        

        public int ST_PatchMode
        {
            get
            {
                return intPatchMode;
            }
            set
            {
                intPatchMode = value;
            }
        }
        
        public string ST_AltSerialNo
        {
            get
            {
                return sAltSerialNo;
            }
            set
            {
                sAltSerialNo = value;
            }
        }

        /// <summary>
        /// Backed by strServerTransferStatus, whose name differs from the property's.
        /// </summary>
        public string ST_TransferStatus
        {
            get
            {
                return strServerTransferStatus;
            }
            set
            {
                strServerTransferStatus = value;
            }
        }

        public string ST_AttemptWindow
        {
            get
            {
                return sAttemptWindow;
            }
            set
            {
                sAttemptWindow = value;
            }
        }
        
        public string ST_WelcomeMessage
        {
            get
            {
                return sWelcomeMessage;
            }
            set
            {
                sWelcomeMessage = value;
            }
        }
        
        public string ST_ServerQuotaError
        {
            get
            {
                return sServerQuotaError;
            }
            set
            {
                sServerQuotaError = value;
            }
        }

        /// <summary>
        /// Same pattern as the other accessors, written in one-line form; backed by
        /// sServerQuotaErrordisplay.
        /// </summary>
        public string ST_ServerQuotaErrdisplay
        {
            get { return sServerQuotaErrordisplay; }
            set { sServerQuotaErrordisplay = value; }
        }

        public string TC_ServerQuotaError
        {
            get
            {
                return sTCServerQuotaError;
            }
            set
            {
                sTCServerQuotaError = value;
            }
        }

        public bool TC_bTestConn
        {
            get
            {
                return bTestConn;
            }
            set
            {
                bTestConn = value;
            }
        }
        
        public bool IsRestore
        {
            get
            {
                return bRestore;
            }
            set
            {
                bRestore = value;
            }
        }

        public string ST_ServerStatus
        {
            get
            {
                return sServerStatus;
            }
            set
            {
                sServerStatus = value;
            }
        }

        public string ST_ProductName
        {
            get
            {
                return sProductName;
            }
            set
            {
                sProductName = value;
            }
        }

        public string ST_ServerURL
        {
            get
            {
                return sServerURL;
            }
            set
            {
                sServerURL = value;
            }
        }

        public string ST_Port
        {
            get
            {
                return sPort;
            }
            set
            {
                sPort = value;
            }
        }        

        /// <summary>
        /// Raised by one per file through IncrementFilesTransferred and
        /// IncrementSplitFilesTransferred; the setter lets a caller reset or seed the count between
        /// runs.
        /// </summary>
        public long FilesTransferred
        {
            get
            {
                return mlngFilesTransferred;
            }
            set
            {
                mlngFilesTransferred = value;
            }
        }

        /// <summary>
        /// Running byte total added to by the first argument of the increment helpers.
        /// </summary>
        public long BytesTransferred
        {
            get
            {
                return mlngBytesTransferred;
            }
            set
            {
                mlngBytesTransferred = value;
            }
        }

        /// <summary>
        /// Reset to zero by each increment helper when a file finishes, so it tracks only the
        /// current file's progress.
        /// </summary>
        public long FTPBytesTransferred
        {
            get
            {
                return mlngFTPBytesTransferred;
            }
            set
            {
                mlngFTPBytesTransferred = value;
            }
        }

        public long FTPBytesDownloaded
        {
            get
            {
                return mlngFTPBytesDownloaded;
            }
            set
            {
                mlngFTPBytesDownloaded = value;
            }
        }

        public long FTPFileRetry
        {
            get
            {
                return mlngFTPFileRetry;
            }
            set
            {
                mlngFTPFileRetry = value;
            }
        }

        public int FTPFileRetryAfter
        {
            get
            {
                return mlngFileRetryAfter;
            }
            set
            {
                mlngFileRetryAfter = value;
            }
        }
        
        public bool ST_OverrideNGTransfer
        {
            get
            {
                return bOverrideNGTransfer;
            }
            set
            {
                bOverrideNGTransfer = value;
            }
        }

        /// <summary>
        /// Running total added to by the second argument of the increment helpers, kept separately
        /// from BytesTransferred.
        /// </summary>
        public long BytesPrepared
        {
            get
            {
                return mlngBytesPrepared;
            }
            set
            {
                mlngBytesPrepared = value;
            }
        }

        /// <summary>
        /// Raised by one per file through IncrementFilesNotTransferred.
        /// </summary>
        public long FilesNotTransferred
        {
            get
            {
                return mlngFilesNotTransferred;
            }
            set
            {
                mlngFilesNotTransferred = value;
            }
        }

        public long BytesNotTransferred
        {
            get
            {
                return mlngBytesNotTransferred;
            }
            set
            {
                mlngBytesNotTransferred = value;
            }
        }        

        /// <summary>
        /// Records one finished file: the first argument is added to the byte total, not the file
        /// count, which always grows by exactly one. Example: with FilesTransferred 3,
        /// BytesTransferred 1000 and BytesPrepared 2000, a call with (500, 600) leaves 4, 1500 and
        /// 2600, and FTPBytesTransferred becomes 0 for the next file.
        /// </summary>
        private void IncrementFilesTransferred(long filesTransferred, long filesPrepared)
        {
            // Zeroing the per-file counter first means progress for the next file starts from
            // nothing.
            FTPBytesTransferred = 0;
            mlngFilesTransferred++;
            mlngBytesTransferred += filesTransferred;
            mlngBytesPrepared += filesPrepared;
        }

        /// <summary>
        /// Does the same arithmetic as IncrementFilesTransferred, but any exception is swallowed,
        /// so a failure here never interrupts a split-file transfer and the counters may then be
        /// left partly updated.
        /// </summary>
        private void IncrementSplitFilesTransferred(long filesTransferred, long filesPrepared)
        {
            try
            {
                FTPBytesTransferred = 0;
                mlngFilesTransferred++;
                mlngBytesTransferred += filesTransferred;
                mlngBytesPrepared += filesPrepared;
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Counts one failed file and adds its size to BytesNotTransferred; unlike the success
        /// helpers it leaves FTPBytesTransferred alone.
        /// </summary>
        private void IncrementFilesNotTransferred(long filesNotTransferred)
        {
            mlngFilesNotTransferred++;
            mlngBytesNotTransferred += filesNotTransferred;
        }

        /// <summary>
        /// Masks the password in a connection string before it is logged; null or empty input is
        /// returned unchanged, with no regex run.
        /// </summary>
        private static string HidePasswordInConnString(string connString)
        {
            if (string.IsNullOrEmpty(connString))
                return connString;
            // Case-insensitive: group 1 keeps "pwd" and "=" with any spaces between them, and
            // everything up to the next semicolon is replaced. Example: "Server=s;uid=u;PWD =
            // abc;Trusted_Connection=False" becomes "Server=s;uid=u;PWD
            // =****;Trusted_Connection=False"; a final pwd with no semicolon after it is masked to
            // the end of the string.
            return Regex.Replace(connString, @"(pwd\s*=)[^;]*", "$1****", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Returns the next page of up to NoofFiles records for the current SetID, ordered by
        /// FileName. It first looks for rows at stage 2 or 4 and, when there are none, either
        /// fetches stage 5 rows or, if preparation is finished and the set has no temp rows left,
        /// updates the temp database and sets BatchStatus to "Completed" and TransCompleted to
        /// true. BatchDBPath and BatchDBName are used only in the Jet branch.
        /// </summary>
        private System.Data.DataTable ST_GetTransDetails(int NoofFiles, string BatchDBPath, string BatchDBName)
        {
            // In the DB timing modes the shared stopwatch starts here and is stopped on each way
            // out below, including the catch block.
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling ST_GetTransDetails() => Begin.", 0, 0);
                swTransDB.Start();
            }

            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling ST_GetTransDetails().", 0, 1);
                WriteLogFile("ST_GetTransDetails(). --> NoofFiles : " + NoofFiles, 0, 1);
            }

            // str and MDBString live outside the try so that the catch block can log the last
            // query and connection string attempted.
            string str = "";
            string MDBString = "";
            // Starts as an empty table, so an exception thrown before any query assigns dt returns
            // this empty table; a query helper that returns null hands that null back to the
            // caller unchanged.
            DataTable dt = new DataTable();
            try
            {
                // SQL Server branch: the temp table name is configurable and rows must also be
                // marked scanned and prepared.
                if (IsSQLTempDatabase)
                {
                    // Wraps the table name in brackets and doubles any closing bracket so the name
                    // cannot end the quoted identifier early. Example: a name of a]b becomes
                    // [a]]b]; a null name becomes [].
                    string _DBTable = "[" + (SqlTempTableName ?? "").Replace("]", "]]") + "]";

                    // Once preparation has finished, the SQL connection string is rebuilt and
                    // ActiveSQLTempDBConnString is replaced, so every query below in this call
                    // uses the freshly built string.
                    if (isPrepCompleted)
                    {
                        if (IsSQLTempDatabase)
                        {
                            MDBString = "Server=" + SQLServerName + ";Integrated security=SSPI;database=" + SqlTempDatabaseName + Conn_Timeout;

                            // SQL login is used only when both user name and password are
                            // non-empty; otherwise the integrated-security string built just above
                            // stays in place.
                            if (!string.IsNullOrEmpty(SQLUserName) && !string.IsNullOrEmpty(SQLPassword))
                                MDBString = "Server=" + SQLServerName + ";database=" + SqlTempDatabaseName + ";uid=" + SQLUserName +
                                                ";pwd=" + SQLPassword + ";Trusted_Connection=False" + Conn_Timeout;

                            ActiveSQLTempDBConnString = MDBString;
                        }
                        else
                        {
                            MDBString = "Provider=Microsoft.Jet.Oledb.4.0; Data Source=" + AppendBS(SR_TempDBLocation) + SR_TempDBName + "; Mode=16";
                        }
                    }                    

                    // SetID and NoofFiles are numeric values concatenated straight into the SQL;
                    // NoofFiles of 0 produces "TOP 0" and so an empty result.
                    str = "SELECT TOP " + NoofFiles + " * FROM " + _DBTable + " WHERE [IsScan] = 1 AND [IsPrep] = 1 AND ProcessStage In('2', '4') AND SetNameID = " + SetID + " ORDER BY [FileName]";
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("ST_GetTransDetails(). --> sSQL : " + str, 0, 1);
                        WriteLogFile("ST_GetTransDetails(). --> SqlTempDatabaseName : " + SqlTempDatabaseName, 0, 1);
                        WriteLogFile("ST_GetTransDetails(). --> SqlTempTableName : " + SqlTempTableName, 0, 1);
                    }

                    // Uses ActiveSQLTempDBConnString, which keeps its earlier value when
                    // isPrepCompleted is false and the string was not rebuilt above.
                    dt = GetData_TempSQL(ActiveSQLTempDBConnString, str, SqlTempTableName);
                    // Set to "Running" after every fetch, whether or not rows came back; only the
                    // completion path below changes it to "Completed".
                    BatchStatus = "Running";                    

                    if (dt != null && dt.Rows.Count > 0)
                    {
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("ST_GetTransDetails(). --> dt.Rows.Count : " + dt.Rows.Count, 0, 1);                            
                        }
                    }
                    else
                    {
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("ST_GetTransDetails(). --> isPrepCompleted : " + isPrepCompleted, 0, 1);                           
                        }
                        // With no stage 2 or 4 rows left, a finished preparation decides between
                        // finishing the batch and draining stage 5 rows; an unfinished one always
                        // goes to stage 5.
                        if (isPrepCompleted)
                        {
                            // Counts every temp row for the set, whatever its stage, to tell
                            // whether anything is still left to process.
                            str = "SELECT Count(*) FROM " + _DBTable + " Where SetNameID = " + SetID;
                            DataTable objdt = new DataTable();
                            objdt = GetData_TempSQL(ActiveSQLTempDBConnString, str, SqlTempTableName);
                            if (objdt != null && objdt.Rows.Count > 0)
                            {
                                if(strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("ST_GetTransDetails(). --> objdt.Rows.Count : " + objdt.Rows.Count, 0, 1);
                                }
                                // The batch counts as finished only when that count is exactly "0"
                                // as text.
                                if (objdt.Rows[0].ItemArray[0].ToString() == "0")
								{
                                    // Passes false here, while StartBatchTransfer's cancel path
                                    // passes true; the batch is marked Completed only if the
                                    // update reports success, otherwise the status stays
                                    // "Running".
                                    if (UpdateDBTemp_SQL(SQLBTempConnString, false))
                                    {
                                        BatchStatus = "Completed";
                                        TransCompleted = true;
                                        if (strNpLog == "True" || strNpLog == "Trans")
                                        {
                                            WriteLogFile("ST_GetTransDetails(). --> BatchStatus : " + BatchStatus, 0, 1);
                                            WriteLogFile("ST_GetTransDetails(). --> TransCompleted : " + TransCompleted, 0, 1);
                                        }
                                    }
                                }
                                else
                                {
                                    // Temp rows remain but none are at stage 2 or 4, so the page
                                    // is taken from stage 5 rows instead.
                                    str = "SELECT TOP " + NoofFiles + " * FROM " + _DBTable + " WHERE [IsScan] = 1 AND [IsPrep] = 1 AND ProcessStage = '5' AND SetNameID = " + SetID + " ORDER BY [FileName]";
                                    if (strNpLog == "True" || strNpLog == "Trans")
                                    {
                                        WriteLogFile("ST_GetTransDetails(). --> sSQL. : " + str, 0, 1);
                                    }
                                    dt = GetData_TempSQL(ActiveSQLTempDBConnString, str, SqlTempTableName);
                                    BatchStatus = "Running";

                                    if (dt != null && dt.Rows.Count > 0)
                                    {
                                        if (strNpLog == "True" || strNpLog == "Trans")
                                        {
                                            WriteLogFile("ST_GetTransDetails(). --> dt.Rows.Count : " + dt.Rows.Count, 0, 1);
                                        }                                        
                                    }
                                }
                            }
                            // The dispose is wrapped on its own so a failure there cannot skip the
                            // timing log or the return below.
                            try
                            {
                                objdt.Dispose();
                            }
                            catch (Exception ex)
                            {
                                // Only these three database error texts, matched in lower case,
                                // are stored in sTrans_DBError and written into the session info;
                                // any other dispose error is dropped silently.
                                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error")
                                    || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                {
                                    sTrans_DBError = ex.Message.ToString();
                                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                                }
                            }
                        }
                        else
                        {
                            // Preparation still running: stage 5 rows are fetched even though
                            // stage 2 or 4 rows may appear later.
                            str = "SELECT TOP " + NoofFiles + " * FROM " + _DBTable + " WHERE [IsScan] = 1 AND [IsPrep] = 1 AND ProcessStage = '5' AND SetNameID = " + SetID + " ORDER BY [FileName]";
                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("ST_GetTransDetails(). --> sSQL. : " + str, 0, 1);
                            }
                            dt = GetData_TempSQL(ActiveSQLTempDBConnString, str, SqlTempTableName);
                            BatchStatus = "Running";

                            if (dt != null && dt.Rows.Count > 0)
                            {
                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("ST_GetTransDetails(). --> dt.Rows.Count : " + dt.Rows.Count, 0, 1);
                                }
                            }
                        }
                    }

                    // Logged on every call, outside the strNpLog checks, so each page request
                    // leaves a status line.
                    WriteLogFile("ST_GetTransDetails(). --> BatchStatus : " + BatchStatus, 3, 1);                    

                    if (strNpLog == "DB" || strNpLog == "DB-Trans")
                    {
                        swTransDB.Stop();
                        string swTransDBDuration = FormattedTimeFromMilliSecond(swTransDB.Elapsed);

                        WriteLogFile("ST_GetTransDetails() => swTransDB : " + swTransDBDuration, 0, 0);
                        WriteLogFile("ST_GetTransDetails() => End.", 0, 0);
                        WriteLogFile(" ", 0, 0);
                    }
                }
                else
                {
                    // Jet branch: the table name is fixed and the queries below omit the IsScan
                    // and IsPrep filters used in the SQL branch.
                    string _DBTable = "[Catalog_Temp]";

                    // The string built here is not passed to the queries in this branch, which
                    // open the file from BatchDBPath and BatchDBName; it appears only in the catch
                    // block's log line.
                    if (isPrepCompleted)
                    {
                        if (IsSQLTempDatabase)
                        {
                            MDBString = "Server=" + SQLServerName + ";Integrated security=SSPI;database=" + SqlTempDatabaseName + Conn_Timeout;

                            if (!string.IsNullOrEmpty(SQLUserName) && !string.IsNullOrEmpty(SQLPassword))
                                MDBString = "Server=" + SQLServerName + ";database=" + SqlTempDatabaseName + ";uid=" + SQLUserName +
                                                ";pwd=" + SQLPassword + ";Trusted_Connection=False" + Conn_Timeout;

                            ActiveSQLTempDBConnString = MDBString;
                        }
                        else
                        {
                            MDBString = "Provider=Microsoft.Jet.Oledb.4.0; Data Source=" + AppendBS(SR_TempDBLocation) + SR_TempDBName + "; Mode=16";
                        }
                    }
                    
                    str = "SELECT TOP " + NoofFiles + " * FROM " + _DBTable + " WHERE ProcessStage In('2', '4') AND SetNameID = " + SetID + " ORDER BY [FileName]";
                    
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("ST_GetTransDetails(). --> sSQL : " + str, 0, 1);
                        WriteLogFile("ST_GetTransDetails(). --> BatchDBPath : " + BatchDBPath, 0, 1);
                        WriteLogFile("ST_GetTransDetails(). --> BatchDBName : " + BatchDBName, 0, 1);                        
                    }                    
                    
                    // Reads from the batch file named by the method's arguments rather than from a
                    // stored connection string.
                    dt = GetData_MDB(BatchDBPath, BatchDBName, str, "Catalog_Temp");
                    BatchStatus = "Running";                    

                    if (dt != null && dt.Rows.Count > 0)
                    {
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("ST_GetTransDetails(). --> dt.Rows.Count : " + dt.Rows.Count, 0, 1);
                        }
                    }
                    else
                    {
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("ST_GetTransDetails(). --> isPrepCompleted : " + isPrepCompleted, 0, 1);                           
                        }
                        if (isPrepCompleted)
                        {
                            str = "SELECT Count(*) FROM " + _DBTable + " Where SetNameID = " + SetID;
                            DataTable objdt = new DataTable();
                            objdt = GetData_MDB(BatchDBPath, BatchDBName, str, "Catalog_Temp");
                            if (objdt != null && objdt.Rows.Count > 0)
                            {
                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("ST_GetTransDetails(). --> objdt.Rows.Count : " + objdt.Rows.Count, 0, 1);
                                }
                                if (objdt.Rows[0].ItemArray[0].ToString() == "0")
                                {
                                    // For reverse split, the set's rows in [Catalog] of the split
                                    // temp database must also be gone before the batch can be
                                    // marked Completed; if any remain, no update is made and the
                                    // status stays "Running".
                                    if (IsReverseSplit)
                                    {
                                        str = "SELECT Count(*) FROM " + "[Catalog]" + " Where SetNameID = " + SetID ;
                                        DataTable objdtSplitTemp = new DataTable();
                                        // This count reads SR_TempDBLocation and SR_TempDBName,
                                        // not the batch file passed in.
                                        objdtSplitTemp = GetData_MDB(SR_TempDBLocation, SR_TempDBName, str, "Catalog_Temp");
                                        if (objdtSplitTemp != null && objdtSplitTemp.Rows.Count > 0)
                                        {
                                            if (objdtSplitTemp.Rows[0].ItemArray[0].ToString() == "0")
                                            {
                                                // Same completion update as the non-split path
                                                // below, done only after both counts come back zero.
                                                if (UpdateDBTemp_MDB(ST_DBTempConnString, false))
                                                {
                                                    BatchStatus = "Completed";
                                                    TransCompleted = true;
                                                    if (strNpLog == "True" || strNpLog == "Trans")
                                                    {
                                                        WriteLogFile("ST_GetTransDetails(). --> BatchStatus : " + BatchStatus, 0, 1);
                                                        WriteLogFile("ST_GetTransDetails(). --> TransCompleted : " + TransCompleted, 0, 1);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (UpdateDBTemp_MDB(ST_DBTempConnString, false))
                                        {
                                            BatchStatus = "Completed";
                                            TransCompleted = true;
                                            if (strNpLog == "True" || strNpLog == "Trans")
                                            {
                                                WriteLogFile("ST_GetTransDetails(). --> BatchStatus : " + BatchStatus, 0, 1);
                                                WriteLogFile("ST_GetTransDetails(). --> TransCompleted : " + TransCompleted, 0, 1);
                                            }
                                        }
                                    }
                                }
                                else
								{
                                    // Rows remain for the set but none are at stage 2 or 4, so
                                    // stage 5 rows make up the page.
                                    str = "SELECT TOP " + NoofFiles + " * FROM " + _DBTable + " WHERE ProcessStage = '5' AND SetNameID = " + SetID + " ORDER BY [FileName]";
                                    if (strNpLog == "True" || strNpLog == "Trans")
                                    {
                                        WriteLogFile("ST_GetTransDetails(). --> sSQL. : " + str, 0, 1);
                                    }
                                    dt = GetData_MDB(BatchDBPath, BatchDBName, str, "Catalog_Temp");
                                    BatchStatus = "Running";

                                    if (dt != null && dt.Rows.Count > 0)
                                    {
                                        if (strNpLog == "True" || strNpLog == "Trans")
                                        {
                                            WriteLogFile("ST_GetTransDetails(). --> dt.Rows.Count : " + dt.Rows.Count, 0, 1);
                                        }                                        
                                    }
                                }
                            }
                            // Dispose failures are filtered by the same three Jet error texts as
                            // in the SQL branch.
                            try
                            {
                                objdt.Dispose();
                            }
                            catch (Exception ex)
                            {
                                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error")
                                    || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                {
                                    sTrans_DBError = ex.Message.ToString();
                                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                                }
                            }
                        }
                        else
                        {
                            // Preparation not finished: the page comes from stage 5 rows.
                            str = "SELECT TOP " + NoofFiles + " * FROM " + _DBTable + " WHERE ProcessStage = '5' AND SetNameID = " + SetID + " ORDER BY [FileName]";
                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("ST_GetTransDetails(). --> sSQL. : " + str, 0, 1);
                            }
                            dt = GetData_MDB(BatchDBPath, BatchDBName, str, "Catalog_Temp");
                            BatchStatus = "Running";

                            if (dt != null && dt.Rows.Count > 0)
                            {
                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("ST_GetTransDetails(). --> dt.Rows.Count : " + dt.Rows.Count, 0, 1);
                                }
                            }
                        }
                    }

                    WriteLogFile("ST_GetTransDetails(). --> BatchStatus : " + BatchStatus, 3, 1);

                    if (strNpLog == "DB" || strNpLog == "DB-Trans")
                    {
                        swTransDB.Stop();
                        string swTransDBDuration = FormattedTimeFromMilliSecond(swTransDB.Elapsed);

                        WriteLogFile("ST_GetTransDetails() => swTransDB : " + swTransDBDuration, 0, 0);
                        WriteLogFile("ST_GetTransDetails() => End.", 0, 0);
                        WriteLogFile(" ", 0, 0);
                    }
                }
                // Returns whatever the last query assigned, which may be an empty table or null
                // even while BatchStatus is still "Running".
                return dt;
            }
            catch (Exception ex)
            {
                // Recognised resource or locking errors are also written to the session info so
                // they reach the backup error record; every error is logged with the current state
                // below.
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error")
                    || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                WriteLogFile("Excp(ST_GetTransDetails()). Ex -- " + ex.Message.ToString(), 0, 1);
                WriteLogFile("ST_GetTransDetails(). --> BatchStatus : " + BatchStatus, 0, 1);
                WriteLogFile("ST_GetTransDetails(). --> TransCompleted : " + TransCompleted, 0, 1);
                WriteLogFile("ST_GetTransDetails(). --> isPrepCompleted : " + isPrepCompleted, 0, 1);
                WriteLogFile("ST_GetTransDetails(). --> Query : " + str, 0, 1);
                // The connection string is masked because it may hold the SQL password.
                WriteLogFile("ST_GetTransDetails(). --> Batch ConnStrMDB : " + HidePasswordInConnString(MDBString), 0, 1);

                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string swTransDBDuration = FormattedTimeFromMilliSecond(swTransDB.Elapsed);

                    WriteLogFile("ST_GetTransDetails() => swTransDB : " + swTransDBDuration, 0, 0);
                    WriteLogFile("ST_GetTransDetails() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }
                // Returns dt as it stood when the exception happened: the starting empty table, a
                // table from an earlier query in this call, or null.
                return dt;
            }
        }

        /// <summary>
        /// Starts the batch transfer step and returns true when processing has stopped normally
        /// (completed, paused or cancelled), false when an exception occurred (BatchStatus "Error")
        /// or when a cancel could not update the temp database. Batch_MDBPath and Batch_MDBName
        /// name the Jet batch file used when the temp catalog is not on SQL Server.
        /// </summary>
        private bool StartBatchTransfer(string Batch_MDBPath, string Batch_MDBName)
        {
            // Sets the static log path, which all instances share.
            if (ST_LOGFolder != null && ST_LOGFolder != "")
            {
                strLog = ST_LOGFolder + "\\Transfer.log";
            }
            strBackupLog = BackupLogPath;
            lngLogSize = ST_LogSize;
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling StartBatchTransfer().", 0, 1);
                WriteLogFile("StartBatchTransfer(). --> Batch_MDBPath : " + Batch_MDBPath, 0, 1);
                WriteLogFile("StartBatchTransfer(). --> Batch_MDBName : " + Batch_MDBName, 0, 1);
                WriteLogFile("StartBatchTransfer(). --> DBType : " + DBType, 0, 1);                
            }

            // Set before any work so observers see "Running" even if the server connection or
            // record ID step takes time.
            BatchStatus = "Running";

            // Stays false unless a branch below ends processing; the cancel path keeps it false
            // when its update fails.
            bool StopProcess = false;

            try
            {               
                string MDBString = "";
                string TempMDBString = "";

                //RCD Process#
                if (ConnectHSFTP())
                {
                    // Requests a record ID only when none is known yet.
                    if (sLoginRcdID.Trim() == "")
                    {
                        // The INI object is created before the upload and download, and its values
                        // are read only after the downloaded copy has replaced the local file.
                        INIFile tempini = new INIFile(AppendBS(MDBPath) + "%session$info.ini");
                        // The session file is uploaded and then downloaded back to the same local
                        // path; the RcdID read below comes from the copy that came back from the
                        // server.
                        if (SendSessionInfo(AppendBS(MDBPath) + "%session$info.ini", "%session$info.ini"))
                        {
                            if (DownloadSessionInfo("%session$info.ini", AppendBS(MDBPath) + "%session$info.ini"))
                            {
                                string RcdID = "";

                                RcdID = tempini.IniReadValue("Session", "RcdID");

                                // An empty or missing RcdID leaves ST_LoginRcdID blank, so the
                                // next call tries again.
                                if (!string.IsNullOrEmpty(RcdID))
                                {
                                    ST_LoginRcdID = RcdID;
                                    WriteLogFile("RCDProcess(). --> RCDID : " + RcdID, 3, 1);
                                    // Writes the value back into the local session INI.
                                    tempini.IniWriteValue("Session", "RcdID", RcdID.ToString());
                                }
                                
                            }

                        }

                    }
                }

                // Cancel has priority over Pause and over normal processing; it updates the temp
                // database with true, against the false used when a batch finishes in
                // ST_GetTransDetails.
                if (BackupProgressStatus == "Cancel")
                {
                    // Uses SQLBTempConnString or ST_DBTempConnString as already set, since the
                    // strings are rebuilt only in the normal path below.
                    if (IsSQLTempDatabase)
                    {
                        if (UpdateDBTemp_SQL(SQLBTempConnString, true))
                        {
                            BatchStatus = "Completed";
                            TransCompleted = true;
                            StopProcess = true;
                        }
                    }
                    else
                    {
                        if (UpdateDBTemp_MDB(ST_DBTempConnString, true))
                        {
                            BatchStatus = "Completed";
                            TransCompleted = true;
                            StopProcess = true;
                        }
                    }
                }
                else if (BackupProgressStatus == "Pause")
                {
                    // Pause ends this call without touching the temp database and without setting
                    // TransCompleted.
                    BatchStatus = "Completed";
                    StopProcess = true;
                }
                else
                {                    
                    // DBType 1 sends the catalog to SQL Server through
                    // InsertPrimaryCatalogforTransBatch_SQL; any other value uses the Jet path.
                    if (DBType == 1)
                    {
                        // The batch source is the SQL temp database when one is configured,
                        // otherwise the Jet batch file named by the arguments.
                        if (IsSQLTempDatabase)
						{
                            MDBString = "Server=" + SQLServerName + ";Integrated security=SSPI;database=" + SqlTempDatabaseName + Conn_Timeout;

                            // SQL login replaces integrated security only when both user name and
                            // password are set.
                            if (!string.IsNullOrEmpty(SQLUserName) && !string.IsNullOrEmpty(SQLPassword))
                                MDBString = "Server=" + SQLServerName + ";database=" + SqlTempDatabaseName + ";uid=" + SQLUserName +
                                                ";pwd=" + SQLPassword + ";Trusted_Connection=False" + Conn_Timeout;

                            ActiveSQLTempDBConnString = MDBString;
                        }
						else
						{
							MDBString = "Provider=Microsoft.Jet.Oledb.4.0; Data Source=" + AppendBS(Batch_MDBPath) + Batch_MDBName + "; Mode=16";
						}

						// The target string always points at the RBBACKUP database on
						// SQLServerName, whichever store holds the batch records.
						TempMDBString = "Server=" + SQLServerName + ";Integrated security=SSPI;database=RBBACKUP" + Conn_Timeout;
                        if (!string.IsNullOrEmpty(SQLUserName) && !string.IsNullOrEmpty(SQLPassword))
                            TempMDBString = "Server=" + SQLServerName + ";database=RBBACKUP;uid=" + SQLUserName +
                                            ";pwd=" + SQLPassword + ";Trusted_Connection=False" + Conn_Timeout;
						
						// SQLBTempConnString, used by UpdateDBTemp_SQL, is replaced only in SQL
						// temp mode.
						if (IsSQLTempDatabase)
							SQLBTempConnString = TempMDBString;
						
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            // Both strings are masked before logging because either may contain
                            // the SQL password.
                            WriteLogFile("StartBatchTransfer(). --> sBatchConnString : " + HidePasswordInConnString(MDBString), 0, 1);
                            WriteLogFile("StartBatchTransfer(). --> sTransConnString : " + HidePasswordInConnString(TempMDBString), 0, 1);
                        }

                        // catID is reset to zero before each batch insert.
                        catID = Convert.ToInt64(0);

                        // Success or failure of the insert leads to the same "Completed" status
                        // and true return; only an exception changes the outcome.
                        if (InsertPrimaryCatalogforTransBatch_SQL(MDBString, SetID, TempMDBString))
                        {
                            if (ST_BitBackup)
                            {
                                DataTable objdt = new DataTable();
                                if (IsSQLTempDatabase)
                                {
                                    // The SQL and Jet readers are chosen to match where the batch
                                    // records are stored.
                                    objdt = GetCatalogTempRecordsforBatch_TempSQL(MDBString, SetID);
                                }
                                else
                                {
                                    objdt = GetCatalogTempRecordsforBatch(MDBString, SetID);
                                }

                                try
                                {
                                    // Disposal errors are ignored so they cannot turn a finished
                                    // batch into an error.
                                    objdt.Dispose();
                                }
                                catch (Exception)
                                { }
                            }
                            
                            BatchStatus = "Completed";
                            StopProcess = true;
                        }
                        else
                        {
                            BatchStatus = "Completed";
                            StopProcess = true;
                        }
                    }
                    else
                    {
                        // Non-SQL mode: the batch file comes from the arguments and the main
                        // catalog file from MDBPath and MDBName; both are opened with Mode=16.
                        MDBString = "Provider=Microsoft.Jet.Oledb.4.0; Data Source=" + AppendBS(Batch_MDBPath) + Batch_MDBName + "; Mode=16";
                        TempMDBString = "Provider=Microsoft.Jet.Oledb.4.0; Data Source=" + AppendBS(MDBPath) + MDBName + "; Mode=16";

                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("StartBatchTransfer(). --> sBatchConnString : " + MDBString, 0, 1);
                            WriteLogFile("StartBatchTransfer(). --> sTransConnString : " + TempMDBString, 0, 1);
                        }

                        catID = Convert.ToInt64(0);                        

                        // As in the SQL path, both outcomes of the insert end the batch with
                        // "Completed" and a true return.
                        if (InsertPrimaryCatalogforTransBatch_MDB(MDBString, SetID, TempMDBString))
                        {
                            if (ST_BitBackup)
                            {
                                DataTable objdt = new DataTable();
                                objdt = GetCatalogTempRecordsforBatch(MDBString, SetID);

                                try
                                {
                                    objdt.Dispose();
                                }
                                catch (Exception)
                                { }
                            }

                            BatchStatus = "Completed";
                            StopProcess = true;
                        }
                        else
                        {
                            BatchStatus = "Completed";
                            StopProcess = true;
                        }
                    }
                }
            }
            catch (Exception exMailConfig)
            {
                // Any exception in the steps above, including a null ST_LoginRcdID, lands here and
                // yields "Error" with a false return.
                WriteLogFile("Exch(StartBatchTransfer()). Ex -- " + exMailConfig.Message.ToString(), 0, 1);
                BatchStatus = "Error";
                StopProcess = false;
            }
            return StopProcess;
        }
        
        /// <summary>
        /// Uploads a local session file under the given server file name; a false result from
        /// Send_SessionInfoFile or any exception gives false, and the exception is logged rather
        /// than thrown.
        /// </summary>
        public bool SendSessionInfo(string strSourceFile, string strServerFilename)
        {
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling SendSessionInfo().", 0, 1);
                WriteLogFile("SendSessionInfo(). --> strSourceFile : " + strSourceFile, 0, 1);
                WriteLogFile("SendSessionInfo(). --> strServerFilename : " + strServerFilename, 0, 1);
            }

            try
            {
                if (Send_SessionInfoFile(strSourceFile, strServerFilename))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception exDownloadCatalog)
            {
                WriteLogFile("Exch(SendSessionInfo()). Ex -- " + exDownloadCatalog.Message.ToString(), 0, 1);
                WriteLogFile("SendSessionInfo(). --> strSourceFile : " + strSourceFile, 0, 1);
                WriteLogFile("SendSessionInfo(). --> strServerFilename : " + strServerFilename, 0, 1);
                return false;
            }
        }

        /// <summary>
        /// Downloads a server file to the given local path; StartBatchTransfer relies on this
        /// overwriting the local session INI before RcdID is read.
        /// </summary>
        public bool DownloadSessionInfo(string strRemoteFileName, string strLocalFileName)
        {
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling DownloadSessionInfo().", 0, 1);
                WriteLogFile("DownloadSessionInfo(). --> strRemoteFileName : " + strRemoteFileName, 0, 1);
                WriteLogFile("DownloadSessionInfo(). --> strLocalFileName : " + strLocalFileName, 0, 1);
            }

            try
            {
                if (Download_SessionInfoFile(strRemoteFileName, strLocalFileName))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception downloadCatalog)
            {
                WriteLogFile("Excp(DownloadSessionInfo()). Ex -- " + downloadCatalog.Message.ToString(), 0, 1);
                WriteLogFile("DownloadSessionInfo(). --> strRemoteFileName : " + strRemoteFileName, 0, 1);
                WriteLogFile("DownloadSessionInfo(). --> strLocalFileName : " + strLocalFileName, 0, 1);
                return false;
            }
        }

        /// <summary>
        /// Asks Check_SessionInfoFile about the server file; any exception is logged and reported
        /// as false.
        /// </summary>
        public bool CheckSessionInfo(string strServerFilename)
        {
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling CheckSessionInfo().", 0, 1);
                WriteLogFile("CheckSessionInfo(). --> strServerFilename : " + strServerFilename, 0, 1);
            }

            try
            {
                if (Check_SessionInfoFile(strServerFilename))
                { return true; }
                else
                { return false; }
            }
            catch (Exception DownloadCatalog)
            {
                WriteLogFile("Exch(CheckSessionInfo()). Ex -- " + DownloadCatalog.Message.ToString(), 0, 1);
                WriteLogFile("CheckSessionInfo(). --> strServerFilename : " + strServerFilename, 0, 1);
                return false;
            }
        }

        /// <summary>
        /// Returns true when at least one running process has the given name, which
        /// Process.GetProcessesByName matches without the ".exe" extension; an error while listing
        /// processes is logged and reported as false.
        /// </summary>
        public bool IsProcessOpen(string name)
        {
            bool blnIsProcessOpen;
            Process[] processlist;
            try
            {
                processlist = Process.GetProcessesByName(name);

                if (processlist.Length != 0)
                {
                    blnIsProcessOpen = true;
                }
                else
                {
                    blnIsProcessOpen = false;
                }
            }
            catch (Exception e)
            {
                WriteLogFile("Error in IsProcessOpen(): Process Name: " + name + " - Error: " + e.Message.ToString(), 0, 1);
                blnIsProcessOpen = false;
            }
            // Clears the local array only; the Process objects it held are not disposed here.
            processlist = null;
            return blnIsProcessOpen;
        }

        #endregion
                
    }   
}
