/*
 * Runs one upload pass for queued backup files. DoTransfers builds the temp-database and
 * transfer-database connection strings and connects through ConnectHSFTP. It reads pending rows
 * into objDTtransfer and turns each row into an FtpTransfer in one ConcurrentQueue. It then starts
 * StartTransfer once per Dart FTP session, so all sessions drain that shared queue in parallel,
 * and blocks until every worker task ends before setting ST_TransferStatus and clearing
 * bSessionTransferinProgress. Each worker hands its session and the queue to a SessionOperations
 * instance, and when that throws, the worker writes status "I" to the failed row's temp record
 * through UpdateDB_MDB or UpdateDB_SQL. The remaining members mask passwords for log output and
 * log events raised by the shared ftpClnt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using RBSysLibNet82;
using System.Data.OleDb;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Runtime.InteropServices.ComTypes;
using System.ServiceProcess;
using System.Drawing;
using System.Security.AccessControl;
using System.Security.Principal;
using Dart.PowerTCP.Ftp;
using Dart.Ftp;
using Xceed.Zip;
using Xceed.Compression;
using Xceed.FileSystem;
using System.Drawing.Imaging;
using System.Runtime.ConstrainedExecution;

namespace VelreVel
{
    public partial class SessionTransferLibrary
    {
        // Process the downloaded file
        public async void DoTransfers()
        {
            // Copies the version and log size into the fields the logging and login code read;
            // strVersion later becomes part of the FTP login name built for each session.
            strVersion = Version;
            lngLogSize = ST_LogSize;

            // The log path changes only when a log folder is set; with a null or empty
            // ST_LOGFolder, strLog keeps whatever value it already had.
            if (ST_LOGFolder != null && ST_LOGFolder != "") strLog = ST_LOGFolder + "\\Transfer.log";

            // strNpLog works as a log-level switch throughout: "True" and "Trans" enable the
            // step-by-step trace, "Session" enables only session-related lines, and "MST" sends
            // the per-file lines below with the file ID and subfolder.
            if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session")
            {
                WriteLogFile("Calling DoTransfers()...", 0, 1, 0, "");
                WriteLogFile("DoTransfers() => ST_TransferStatus : " + ST_TransferStatus, 0, 1, 0, "");
                WriteLogFile("DoTransfers() => ServerPort : " + ServerPort, 0, 1, 0, "");
            }
            // Reset at the start of each pass so a protocol error flag from an earlier run does
            // not carry into this one.
            bHasProtocolError = false;

            strBackupLog = BackupLogPath;
            string sBBOrigName = "";
            long lngBBCatID = 0;
            int NoofFiles = 500;
            string sDestFileName = "";
            string sSourcePath = "";
            string sorgFilePath = "";
            string sTfrSubFolder = "";
            int intFileID = 0;
            long intLPathID = 0;
            long lngTraOrigSize = 0;
            long lngTraPrepSize = 0;
            string sProcessStage = "";
            string sFilePathforBitBackup = "";
            string Extension = "";
            bool bRetryInteg = false;
            bool IsPluginFile = false;
            string sPlugin = "";

            if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("Calling DoTransfers().", 0, 1, 0, "");

            string sBatchConnStrMDB = string.Empty;
            string sTransConnStr = string.Empty;
            DataTable dtSplt = new DataTable();
            long CatID = 0;
            string sBasePatchName = "";
            int intPatchCount = 0;
            int intPatchStatus = 0;
            string sLastBaseName = "";
            bool bOwnSessionFlag = false;

            if (FTPQueueLimit > 0)
            {
                NoofFiles = FTPQueueLimit;
            }

            NoofFiles = 1000;

            try
            {
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("DoTransfers(). --> 1.1", 0, 1, 0, "");
                }

                // The batch connection string points either to the SQL Server temp database or to
                // an Access file through the Jet OLE DB provider; which one depends only on
                // IsSQLTempDatabase.
                if (IsSQLTempDatabase)
                {
                    sBatchConnStrMDB = "Server=" + SQLServerName + ";Integrated security=SSPI;database=" + SqlTempDatabaseName + Conn_Timeout;
                    // SQL authentication replaces integrated security only when both user name and
                    // password are non-empty; with just one of them set, the SSPI form built on
                    // the previous line stays in use. Conn_Timeout is appended as a raw suffix to
                    // both forms.
                    if (!string.IsNullOrEmpty(SQLUserName) && !string.IsNullOrEmpty(SQLPassword)) sBatchConnStrMDB = "Server=" + SQLServerName + ";database=" + SqlTempDatabaseName + ";uid=" + SQLUserName + ";pwd=" + SQLPassword + ";Trusted_Connection=False" + Conn_Timeout;
                    ActiveSQLTempDBConnString = sBatchConnStrMDB;
                }
                else
                {
                    sBatchConnStrMDB = "Provider=Microsoft.Jet.Oledb.4.0; Data Source=" + AppendBS(SR_TempDBLocation) + SR_TempDBName + "; Mode=16";
                }

                // DBType chooses the transfer catalog: 0 means the Access file at MDBPath plus
                // MDBName, and any other value means the RBBACKUP database on SQLServerName, with
                // the same credential rule as the temp database.
                if (DBType == 0)
                {
                    sTransConnStr = "Provider=Microsoft.Jet.Oledb.4.0; Data Source=" + AppendBS(MDBPath) + MDBName + "; Mode=16";
                }

                else
                {
                    sTransConnStr = "Server=" + SQLServerName + ";Integrated security=SSPI;database=RBBACKUP" + Conn_Timeout;
                    if (!string.IsNullOrEmpty(SQLUserName) && !string.IsNullOrEmpty(SQLPassword)) sTransConnStr = "Server=" + SQLServerName + ";database=RBBACKUP;uid=" + SQLUserName + ";pwd=" + SQLPassword + ";Trusted_Connection=False" + Conn_Timeout;
                }

                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("DoTransfers(). --> DBType : " + DBType, 0, 1, 0, "");
                    WriteLogFile("DoTransfers(). --> IsSQLTempDatabase : " + IsSQLTempDatabase, 0, 1, 0, "");
                    WriteLogFile("DoTransfers(). --> sTransConnStr : " + MaskConnStrPassword(sTransConnStr), 0, 1, 0, "");
                }

                // Later status updates on the SQL path pass SQLBTempConnString, so it is set here
                // to the transfer connection string whenever the SQL temp database is in use.
                if (IsSQLTempDatabase) SQLBTempConnString = sTransConnStr;

                // On a cancelled backup the temp data is updated through UpdateDBTemp_SQL or
                // UpdateDBTemp_MDB and the status becomes "Completed" only if that call reports
                // success. The pass still goes on to connect and queue files afterwards, because
                // nothing here returns early.
                if (BackupProgressStatus == "Cancel")
                {
                    if (IsSQLTempDatabase)
                    {
                        if (UpdateDBTemp_SQL(SQLBTempConnString, true)) ST_TransferStatus = "Completed";
                    }
                    else
                    {
                        if (UpdateDBTemp_MDB(ST_DBTempConnString, true)) ST_TransferStatus = "Completed";
                    }
                }
                if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("DoTransfers(). --> 1.2", 0, 1, 0, "");

                OriTransferStatus = "";

                // Trims the server address and credentials in place, then copies them into the
                // s-prefixed fields that the session login builder reads below.
                serverURL = serverURL.Trim();
                Username = Username.Trim();
                Password = Password.Trim();
                sUsername = Username;
                sPassword = Password;
                sAccount = AccountGroup;
                ST_AttemptWindow = DateTime.Now.ToString();
                ST_ServerStatus = "Connecting to server...";
                // One queue is shared by every FTP session started later. ConcurrentQueue lets
                // several worker tasks dequeue at the same time without handing the same item to
                // two of them.
                ConcurrentQueue<FtpTransfer> transferQueue = new ConcurrentQueue<FtpTransfer>(); // Create queue of FTP transfer tasks

                // Everything that loads rows depends on this connection succeeding. On failure,
                // objDTtransfer is set to null below, so the row loop and session start are
                // skipped.
                if (ConnectHSFTP())
                {
                    if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("DoTransfers(). --> ConnectHSFTP() : True", 0, 1, 0, "");
                    // The session info exchange runs only while sLoginRcdID is blank. The ini file
                    // is uploaded, downloaded back to the same local path, and its Session/RcdID
                    // value is then read. A non-empty value goes into ST_LoginRcdID, which later
                    // becomes part of every session login name.
                    if (sLoginRcdID.Trim() == "")
                    {
                        string RCDID = "";
                        INIFile ini = new INIFile(AppendBS(MDBPath) + "%session$info.ini");
                        if (SendSessionInfo(AppendBS(MDBPath) + "%session$info.ini", "%session$info.ini"))
                        {
                            if (DownloadSessionInfo("%session$info.ini", AppendBS(MDBPath) + "%session$info.ini"))
                            {
                                RCDID = ini.IniReadValue("Session", "RcdID");
                                if (!string.IsNullOrEmpty(RCDID))
                                {
                                    ST_LoginRcdID = RCDID;

                                    WriteLogFile("RCDProcess(). --> RCDID : " + RCDID, 3, 1, 0, "");
                                    ini.IniWriteValue("Session", "RcdID", RCDID.ToString());
                                }
                            }
                        }
                    }
                    // The SQL path reads through the batch connection string, so no location or
                    // name is passed. The Access path reads only when the temp file exists;
                    // without it, objDTtransfer keeps whatever value it had before this pass.
                    if (IsSQLTempDatabase)
                    {
                        objDTtransfer = ST_GetTransDetails(NoofFiles, "", "");//using batch connection string
                    }
                    else
                    {
                        if (File.Exists(AppendBS(SR_TempDBLocation) + SR_TempDBName)) objDTtransfer = ST_GetTransDetails(NoofFiles, SR_TempDBLocation, SR_TempDBName);//using batch conenction string
                    }


                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("DoTransfers(). --> sLoginRcdID : " + sLoginRcdID, 0, 1, 0, "");
                        WriteLogFile("DoTransfers(). --> ftp.Connected : " + ftpClnt.Connected, 0, 1, 0, "");
                        WriteLogFile("DoTransfers(). --> sSession_URL : " + sSession_URL, 0, 1, 0, "");
                        WriteLogFile("DoTransfers(). --> sSession_Port : " + sSession_Port, 0, 1, 0, "");
                    }
                }
                else
                {
                    // Even without a connection, a cancelled backup still updates the temp data
                    // and can be marked "Completed". Any other failure leaves the status at
                    // "Disconnected", which the final status line keeps.
                    if (BackupProgressStatus == "Cancel")
                    {
                        if (IsSQLTempDatabase)
                        {
                            if (UpdateDBTemp_SQL(SQLBTempConnString, true))
                            {
                                ST_TransferStatus = "Completed";
                            }
                        }
                        else
                        {
                            if (UpdateDBTemp_MDB(ST_DBTempConnString, true))
                            {
                                ST_TransferStatus = "Completed";
                            }
                        }
                    }
                    else
                    {
                        ST_TransferStatus = "Disconnected";
                    }
                    // Clearing the table makes the row check below false, so nothing is queued
                    // after a failed connect.
                    objDTtransfer = null;
                }
                if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("DoTransfers(). --> 1.3", 0, 1, 0, "");
                // Row loop: each pending row is read into locals and enqueued as one FtpTransfer.
                // No upload happens inside this loop.
                if (objDTtransfer != null && objDTtransfer.Rows.Count > 0)
                {
                    if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("DoTransfers(). --> 2.1", 0, 1, 0, "");
                    for (int j = 0; j < objDTtransfer.Rows.Count; j++)
                    {
                        sSourcePath = AppendBS(SR_TemPath) + objDTtransfer.Rows[j]["StoreName"].ToString();
                        // ID, OrigSize, PrepSize and LPathID go through Convert on the string form
                        // of the cell, so a DBNull cell (which gives an empty string) throws here
                        // and sends control to the outer catch, ending the whole pass.
                        intFileID = Convert.ToInt32(objDTtransfer.Rows[j]["ID"].ToString());
                        lngTraOrigSize = Convert.ToInt64(objDTtransfer.Rows[j]["OrigSize"].ToString());
                        lngTraPrepSize = Convert.ToInt64(objDTtransfer.Rows[j]["PrepSize"].ToString());
                        sorgFilePath = Convert.ToString(objDTtransfer.Rows[j]["Filename"].ToString());
                        // BBOrigName and BBCatID are optional columns: an empty or DBNull cell
                        // becomes "" or 0 instead of failing the conversion.
                        if (string.IsNullOrEmpty(objDTtransfer.Rows[j]["BBOrigName"].ToString()))
                        {
                            sBBOrigName = "";
                        }
                        else
                        {
                            sBBOrigName = Convert.ToString(objDTtransfer.Rows[j]["BBOrigName"].ToString());
                        }
                        if (string.IsNullOrEmpty(objDTtransfer.Rows[j]["BBCatID"].ToString()))
                        {
                            lngBBCatID = 0;
                        }
                        else
                        {
                            lngBBCatID = Convert.ToInt64(objDTtransfer.Rows[j]["BBCatID"].ToString());
                        }
                        sProcessStage = Convert.ToString(objDTtransfer.Rows[j]["ProcessStage"].ToString());
                        intLPathID = Convert.ToInt64(objDTtransfer.Rows[j]["LPathID"].ToString());
                        sFilePathforBitBackup = Convert.ToString(objDTtransfer.Rows[j]["Filename"].ToString());
                        Extension = Convert.ToString(objDTtransfer.Rows[j]["Extension"].ToString());
                        sTfrSubFolder = Convert.ToString(objDTtransfer.Rows[j]["SubFolder"].ToString());

                        // Slashes are removed from the subfolder, not converted; for example
                        // "2024/05" becomes "202405", and that value is used both in the local
                        // path and in the FtpTransfer.
                        sTfrSubFolder = sTfrSubFolder.Replace("/", "");

                        sDestFileName = objDTtransfer.Rows[j]["StoreName"].ToString();
                        // This is the source path that gets enqueued. It includes the subfolder
                        // and overwrites the value built at the top of the loop.
                        sSourcePath = AppendBS(SR_TemPath) + AppendBS(sTfrSubFolder) + objDTtransfer.Rows[j]["StoreName"].ToString();
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile(" ", 0, 1, 0, "");
                            WriteLogFile("DoTransfers(" + intFileID.ToString() + ") --> sBBOrigName: " + sBBOrigName, 0, 1, 0, "");
                            WriteLogFile("DoTransfers(" + intFileID.ToString() + ") --> lngBBCatID: " + lngBBCatID, 0, 1, 0, "");
                        }

                        try
                        {
                            // Reset for every row so that an ID from the previous row is not
                            // reused when this row's column is empty or cannot be read. Any
                            // exception, including a missing column, leaves the empty value in
                            // place.
                            sOneDriveDownloadFileID = "";
                            IsOneDriveDownloadFile = false;

                            if (string.IsNullOrEmpty(objDTtransfer.Rows[j]["OneDriveDownloadFileID"].ToString()))
                            {
                                sOneDriveDownloadFileID = "";
                            }
                            else
                            {
                                sOneDriveDownloadFileID = Convert.ToString(objDTtransfer.Rows[j]["OneDriveDownloadFileID"].ToString());
                            }
                        }
                        catch (Exception ex)
                        {

                        }

                        // Patch columns are read only for bit-level backup with the SQL temp
                        // database. Each read is wrapped on its own, so a missing or unreadable
                        // column falls back to an empty or zero value.
                        if (ST_BitBackup)
                        {
                            if (IsSQLTempDatabase)
                            {
                                try
                                {
                                    sBasePatchName = Convert.ToString(objDTtransfer.Rows[j]["BasePatchName"].ToString());
                                }
                                catch
                                {
                                    sBasePatchName = "";
                                }
                                try
                                {
                                    intPatchCount = Convert.ToInt32(objDTtransfer.Rows[j]["PatchCount"].ToString());
                                }
                                catch
                                {
                                    intPatchCount = 0;
                                }
                                try
                                {
                                    intPatchStatus = Convert.ToInt32(objDTtransfer.Rows[j]["PatchStatus"].ToString());
                                }
                                catch
                                {
                                    intPatchStatus = 0;
                                }
                                try
                                {
                                    sLastBaseName = Convert.ToString(objDTtransfer.Rows[j]["LastBaseName"].ToString());
                                }
                                catch
                                {
                                    sLastBaseName = "";
                                }
                            }
                        }

                        try
                        {
                            // A non-empty Plugin column marks the row as a plugin file. A missing
                            // column throws inside the try and falls back to false and "", so
                            // tables without the column still load.
                            if (string.IsNullOrEmpty(objDTtransfer.Rows[j]["Plugin"].ToString()))
                            {                                
                                IsPluginFile = false;
                            }
                            else
                            {
                                IsPluginFile = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            IsPluginFile = false;
                        }

                        try
                        {
                            if (string.IsNullOrEmpty(objDTtransfer.Rows[j]["Plugin"].ToString()))
                            {
                                sPlugin = "";
                            }
                            else
                            {
                                sPlugin = objDTtransfer.Rows[j]["Plugin"].ToString();
                            }
                        }
                        catch (Exception ex)
                        {
                            sPlugin = "";
                        }

                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("DoTransfers(" + intFileID.ToString() + "). --> sProcessStage : " + sProcessStage, 0, 1, 0, "");
                            WriteLogFile("DoTransfers(" + intFileID.ToString() + "). --> objDTtransfer.Rows.Count : " + objDTtransfer.Rows.Count, 0, 1, 0, "");
                            WriteLogFile("DoTransfers(" + intFileID.ToString() + "). --> sSourcePath : " + sSourcePath.ToString() + " (FileID : " + intFileID.ToString() + ")", 0, 1, 0, "");
                            WriteLogFile("DoTransfers(" + intFileID.ToString() + "). --> sorgFilePath : " + sorgFilePath.ToString() + " - (Orig Size : " + lngTraOrigSize.ToString() + ") - (Prep Size : " + lngTraPrepSize.ToString() + ")", 0, 1, 0, "");
                            WriteLogFile("DoTransfers(" + intFileID.ToString() + "). --> sDestFileName : " + sDestFileName.ToString() + " (FileID : " + intFileID.ToString() + ")", 0, 1, 0, "");
                            if (File.Exists(sSourcePath)) WriteLogFile("DoTransfers(" + intFileID.ToString() + "). --> File Exists : TRUE", 0, 1, 0, ""); else WriteLogFile("DoTransfers(" + intFileID.ToString() + "). --> File Exists : FALSE", 0, 1, 0, "");
                        }

                        if (strNpLog == "True" || strNpLog == "Trans")
                        {

                            WriteLogFile("DoTransfers(" + intFileID.ToString() + "). --> transferQueue.Enqueue begin", 0, 1, 0, "");
                            WriteLogFile("DoTransfers(" + intFileID.ToString() + "). --> j : " + j, 0, 1, 0, "");

                        }

                        // In "MST" mode the same details as above are logged again, with the file
                        // ID and subfolder passed to WriteLogFile instead of 0 and "".
                        if (strNpLog == "MST")
                        {

                            WriteLogFile("DoTransfers(" + intFileID.ToString() + "). --> sProcessStage : " + sProcessStage, 0, 1, intFileID, sTfrSubFolder);
                            WriteLogFile("DoTransfers(" + intFileID.ToString() + "). --> objDTtransfer.Rows.Count : " + objDTtransfer.Rows.Count, 0, 1, intFileID, sTfrSubFolder);
                            WriteLogFile("DoTransfers(" + intFileID.ToString() + "). --> sSourcePath : " + sSourcePath.ToString() + " (FileID : " + intFileID.ToString() + ")", 0, 1, intFileID, sTfrSubFolder);
                            WriteLogFile("DoTransfers(" + intFileID.ToString() + "). --> sorgFilePath : " + sorgFilePath.ToString() + " - (Orig Size : " + lngTraOrigSize.ToString() + ") - (Prep Size : " + lngTraPrepSize.ToString() + ")", 0, 1, intFileID, sTfrSubFolder);
                            WriteLogFile("DoTransfers(" + intFileID.ToString() + "). --> sDestFileName : " + sDestFileName.ToString() + " (FileID : " + intFileID.ToString() + ")", 0, 1, intFileID, sTfrSubFolder);

                            WriteLogFile("DoTransfers(" + intFileID.ToString() + "). --> transferQueue.Enqueue begin", 0, 1, intFileID, sTfrSubFolder);
                            WriteLogFile("DoTransfers(" + intFileID.ToString() + "). --> j : " + j, 0, 1, intFileID, sTfrSubFolder);

                        }
                        // dtID records the row index j, so each transfer can be traced back to its
                        // row in objDTtransfer. For SetNameID and CatID, DBNull becomes 0, and for
                        // Split, DBNull becomes false. CatID is read as Int64 and then narrowed to
                        // Int32, so a value above Int32.MaxValue throws OverflowException and ends
                        // the pass in the outer catch.
                        transferQueue.Enqueue(new FtpTransfer { dtID = j, LocalPath = sSourcePath, RemoteFileName = sDestFileName, LocalFileSize = lngTraPrepSize, SubFolder = sTfrSubFolder, StoreName = sDestFileName, ID = intFileID, OrigSize = lngTraOrigSize, PrepSize = lngTraPrepSize, Filename = sorgFilePath, BBOrigName = sBBOrigName, BBCatID = lngBBCatID, OneDriveDownloadFileID = sOneDriveDownloadFileID, ProcessStage = sProcessStage, Extension = Extension, BasePatchName = sBasePatchName, PatchCount = intPatchCount, PatchStatus = intPatchStatus, LastBaseName = sLastBaseName, Plugin = sPlugin, LPathID = intLPathID, SetNameID = Convert.ToInt32(objDTtransfer.Rows[j]["SetNameID"] == System.DBNull.Value ? 0 : Convert.ToInt32(objDTtransfer.Rows[j]["SetNameID"])), Split=Convert.ToBoolean(objDTtransfer.Rows[j]["Split"] != System.DBNull.Value && Convert.ToBoolean(objDTtransfer.Rows[j]["Split"])), CatID = Convert.ToInt32(objDTtransfer.Rows[j]["CatID"] == System.DBNull.Value ? 0 : Convert.ToInt64(objDTtransfer.Rows[j]["CatID"])) });

                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("DoTransfers(" + intFileID.ToString() + "). --> transferQueue.Enqueue end", 0, 1, 0, "");
                        }
                        if (strNpLog == "MST")
                        {
                            WriteLogFile("DoTransfers(" + intFileID.ToString() + "). --> transferQueue.Enqueue end", 0, 1, intFileID, sTfrSubFolder);
                            WriteLogFile("DoTransfers(). --> objDTtransfer.Rows.Count : " + objDTtransfer.Rows.Count, 0, 1, intFileID, sTfrSubFolder);
                        }

                    }
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile(" ", 0, 1, 0, "");
                        WriteLogFile("DoTransfers(). --> 2.2", 0, 1, 0, "");
                    }

                    // Patch details are loaded after the whole queue is built and before any
                    // session starts. The Access branch again depends on the temp file existing.
                    if (IsSQLTempDatabase)
                    {
                        objDTpatch = ST_GetPatchDetails("", ""); //using batch connection string
                    }
                    else
                    {
                        if (File.Exists(AppendBS(SR_TempDBLocation) + SR_TempDBName)) objDTpatch = ST_GetPatchDetails(SR_TempDBLocation, SR_TempDBName);//using batch conenction string
                    }

                    if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("DoTransfers(). --> 3.1", 0, 1, 0, "");

                    if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session")
                    {
                        WriteLogFile("DoTransfers(). --> objDTtransfer.Rows.Count : " + objDTtransfer.Rows.Count, 0, 1, 0, "");
                        WriteLogFile("DoTransfers(). --> bSessionTransferinProgress : " + bSessionTransferinProgress, 0, 1, 0, "");
                    }

                    if (objDTtransfer != null && objDTtransfer.Rows.Count > 0)
                    {
                        // This flag keeps a second overlapping call from starting another set of
                        // sessions. It is cleared after the upload wait below, or by the exception
                        // handler when this call set it.
                        if (!bSessionTransferinProgress)
                        {
                            bSessionTransferinProgress = true;
                            bOwnSessionFlag = true;

                            //Sessions to be run simultaneously
                            int maxSession = NumberOfConcurrentSessions;

                            // The session count is capped at the row count, so there are never
                            // more sessions than queued files. For example, 5 configured sessions
                            // and 3 rows give 3 sessions. If NumberOfConcurrentSessions is 0, the
                            // array is empty and Task.WhenAll below completes at once with nothing
                            // sent.
                            if (NumberOfConcurrentSessions > objDTtransfer.Rows.Count) maxSession = objDTtransfer.Rows.Count;

                            if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session")
                            {
                                WriteLogFile("DoTransfers(). --> maxSession : " + maxSession, 0, 1, 0, "");
                                WriteLogFile("DoTransfers(). --> objDTtransfer.Rows.Count : " + objDTtransfer.Rows.Count, 0, 1, 0, "");
                            }

                            // Each slot gets its own Ftp client, because the workers run in
                            // parallel and each needs its own control connection.
                            Dart.Ftp.Ftp[] sessions = new Dart.Ftp.Ftp[maxSession];

                            for (int i = 0; i < maxSession; i++)
                            {
                                if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session")
                                {
                                    WriteLogFile("DoTransfers(). --> i Count : " + i, 0, 1, 0, "");
                                }
                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("DoTransfers(). --> session(s) " + (i + 1) + " of " + maxSession, 0, 1, 0, "");
                                    WriteLogFile("DoTransfers(). --> 3.2", 0, 1, 0, "");
                                }
                                Dart.Ftp.Ftp ftpSession = new Dart.Ftp.Ftp();
                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("DoTransfers(). --> 3.3", 0, 1, 0, "");
                                }
                                // Sets the per-session transfer rate cap from Throttle; the same
                                // value is assigned again after the credentials.
                                ftpSession.Session.MaxRate = Throttle;
                                int port;
                                try
                                {
                                    // A session port that is missing or not numeric falls back to
                                    // 21, the standard FTP control port.
                                    port = Convert.ToInt32(sSession_Port);
                                }
                                catch
                                {
                                    port = 21;
                                }
                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("DoTransfers(). --> 3.4", 0, 1, 0, "");
                                }

                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("DoTransfers(). --> sSession_URL : " + sSession_URL, 0, 1, 0, "");
                                    WriteLogFile("DoTransfers(). --> sSession_Port : " + sSession_Port, 0, 1, 0, "");
                                }
                                // The sessions connect to sSession_URL and sSession_Port, not to
                                // serverURL and ServerPort, so they can target a different
                                // endpoint than the first connection.
                                ftpSession.Session.RemoteEndPoint = new Dart.Ftp.IPEndPoint(sSession_URL, port);

                                string sFinalLogin = "";
                                string sEncryptedName = "";
                                // The login name is built in layers. For a user "u", a version
                                // "9", an alternate serial "A" and a record ID "R", the result is
                                // "A$$$u$V.9[R]". Without the serial or the ID, that part is left
                                // out, which gives "u$V.9".
                                sFinalLogin = sUsername.Trim() + "$V." + strVersion;
                                if (ST_AltSerialNo.Trim() != "")
                                {
                                    sFinalLogin = ST_AltSerialNo + "$$$" + sFinalLogin;
                                }
                                if (ST_LoginRcdID.Trim() != "")
                                {
                                    sFinalLogin = sFinalLogin + "[" + ST_LoginRcdID.Trim() + "]";
                                }
                                string sFinalPassword = "";
                                string sEncryptedPass = "";
                                // The password is only trimmed here; it is never sent in plain
                                // form, because it is encrypted with the same per-session key as
                                // the name below.
                                sFinalPassword = sPassword.Trim();
                                string number = "00000";

                                try
                                {
                                    // Each session gets a fresh five-digit key. The random
                                    // unsigned value modulo 99999 lies in 0–99998, and "D5" pads
                                    // it. For example, 42 becomes "00042".
                                    using (RandomNumberGenerator rng = RandomNumberGenerator.Create())//for generating random rancolval
                                    {
                                        byte[] randomBytes = new byte[4];
                                        rng.GetBytes(randomBytes);
                                        int rancolval = (int)(BitConverter.ToUInt32(randomBytes, 0) % 99999);
                                        number = rancolval.ToString("D5");
                                    }
                                }
                                catch (Exception ex)
                                {

                                }
                                // Parsing the padded string drops the leading zeros, so for
                                // "00042" the key passed to stringEncrypt and appended to the name
                                // is "42", not "00042".
                                long orgEncrypKey = Convert.ToInt32(number);
                                sEncryptedName = LibObj.stringEncrypt(sFinalLogin, Convert.ToString(orgEncrypKey));
                                // The key travels in clear after the separator at the end of the
                                // encrypted user name, so the receiving side can read it and
                                // decrypt both the name and the password.
                                sEncryptedName = sEncryptedName + "x$$@$$" + orgEncrypKey;
                                sEncryptedPass = LibObj.stringEncrypt(sFinalPassword, Convert.ToString(orgEncrypKey));

                                ftpSession.Session.Username = sEncryptedName;
                                ftpSession.Session.Password = sEncryptedPass;
                                ftpSession.Session.Account = sAccount;
                                // Sets the connect timeout passed to the Dart session; the value
                                // is fixed and not taken from settings.
                                ftpSession.Session.ConnectTimeout = 30000;
                                ftpSession.Session.MaxRate = Throttle;
                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("DoTransfers(). --> 3.5", 0, 1, 0, "");
                                }

                                if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session")
                                {
                                    WriteLogFile("DoTransfers(). --> Before Session", 0, 1, 0, "");
                                }
                                // The session is only stored here. No connection is opened in this
                                // loop; connecting is left to the worker that receives the
                                // session.
                                sessions[i] = ftpSession;
                                if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session")
                                {
                                    WriteLogFile("DoTransfers(). --> After Session", 0, 1, 0, "");
                                }
                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("DoTransfers(). --> 3.6", 0, 1, 0, "");
                                    WriteLogFile(" ", 0, 1, 0, "");
                                }
                            }

                            // Every worker starts at the root remote path.
                            remotePath = "/";
                            // When a stored session array from an earlier pass exists, it replaces
                            // the array just built, and its length, not maxSession, decides how
                            // many workers run. The new Ftp objects are then not used.
                            if (Ftpsessions != null && Ftpsessions.Length != 0)
                            {
                                sessions = Ftpsessions;
                                isExistingFTPConn = true;
                                if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session")
                                {
                                    WriteLogFile("DoTransfers(). --> Ftpsessions.Length : " + Ftpsessions.Length, 0, 1, 0, "");
                                }
                            }
                            else
                            {
                                // The handlers are attached when a new session array is stored.
                                // They are detached first, so a client that already has them
                                // does not get them twice.
                                Ftpsessions = sessions;
                                if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session")
                                {
                                    WriteLogFile("DoTransfers(). --> sessions.Length : " + sessions.Length, 0, 1, 0, "");
                                }
                                try
                                {
                                    // Detaching before attaching keeps each handler registered
                                    // once on ftpClnt, even when this branch runs again in a later
                                    // pass. Removing a handler that was never added has no effect.
                                    // These handlers go on ftpClnt, not on the session objects in
                                    // the array.
                                    ftpClnt.Progress -= ftp_Progress;
                                    ftpClnt.Error -= ftp_Error;
                                    ftpClnt.Connection.StateChanged -= ftp_Connection_StateChanged;
                                    ftpClnt.Connection.Log -= ftp_ControlConnection_Log;
                                    ftpClnt.Progress += ftp_Progress;
                                    ftpClnt.Error += ftp_Error;
                                    ftpClnt.Connection.StateChanged += ftp_Connection_StateChanged;
                                    ftpClnt.Connection.Log += ftp_ControlConnection_Log;
                                }
                                catch (Exception ex)
                                {

                                }
                            }

                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("DoTransfers(). --> 2.4", 0, 1, 0, "");
                            }

                            if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session")
                            {
                                WriteLogFile("DoTransfers(). --> bSessionTransferinProgress : " + bSessionTransferinProgress, 0, 1, 0, "");
                                WriteLogFile("DoTransfers(). --> sessions count : " + sessions.Length, 0, 1, 0, "");
                                WriteLogFile("DoTransfers(). --> transferQueue Count : " + transferQueue.Count, 0, 1, 0, "");
                            }
                            // Starts one worker per session, and all of them read the same queue
                            // until it is empty. A session that finds the queue already empty ends
                            // its task without a transfer.
                            Task transfers = Task.WhenAll(sessions.Select(
                                session => StartTransfer(session, transferQueue, remotePath)));
                            // Wait blocks the calling thread until all workers finish. A fault
                            // that escapes a worker comes back as an AggregateException, and the
                            // outer catch then logs its inner message.
                            transfers.Wait();
                            if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session")
                                WriteLogFile("DoTransfers(). --> bSessionTransferinProgress(1) : " + bSessionTransferinProgress, 0, 1, 0, "");

                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("DoTransfers(). --> 2.5", 0, 1, 0, "");
                                WriteLogFile("DoTransfers(). --> bSessionTransferinProgress : " + bSessionTransferinProgress, 0, 1, 0, "");
                            }
                        }                            

                        if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session")
                        {
                            WriteLogFile("DoTransfers(). --> bSessionTransferinProgress : " + bSessionTransferinProgress, 0, 1, 0, "");
                        }                        
                    }
                    if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("DoTransfers(). --> 2.6", 0, 1, 0, "");
                }
                if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("DoTransfers(). --> 1.4", 0, 1, 0, "");

                // This line is reached whether or not any rows were processed, so the status reads
                // "Completed" even when nothing was queued; a pass that could not connect stays
                // "Disconnected".
                if (ST_TransferStatus != "Disconnected") ST_TransferStatus = "Completed";
                sTransferProgress = "";
                if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session")
                {
                    WriteLogFile("DoTransfers(). --> ST_TransferStatus... : " + ST_TransferStatus, 0, 1, 0, "");
                }


                // The flag is cleared at the end of every pass that reaches this line, including a
                // pass that did not set it because another call already held it.
                bSessionTransferinProgress = false;


                try
                {
                    // Releases the row table once the queue has been built and drained. The catch
                    // absorbs the NullReferenceException raised when no table was loaded.
                    objDTtransfer.Dispose();
                    objDTtransfer = null;
                }
                catch (Exception ex)
                {

                }
            }
            catch (Exception ex)
            {
                // Logs the inner exception's message when there is one, which is the useful part
                // of an AggregateException from transfers.Wait. Both connection strings are logged
                // with their passwords masked.
                if (ex.InnerException != null) WriteLogFile("Excp(DoTransfers()). Ex -- " + ex.InnerException.Message.ToString(), 0, 1, 0, ""); else WriteLogFile("Excp(DoTransfers()). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                WriteLogFile("DoTransfers(). --> Batch ConnStrMDB : " + MaskConnStrPassword(sBatchConnStrMDB), 0, 1, 0, "");
                WriteLogFile("DoTransfers(). --> Trans. ConnStr : " + MaskConnStrPassword(sTransConnStr), 0, 1, 0, "");
                ST_TransferStatus = "Error";
                sTransferProgress = string.Empty;
                // bSessionTransferinProgress is reset only when this call set it, so a failing
                // call cannot clear the flag of a pass that is still running.
                if (bOwnSessionFlag) bSessionTransferinProgress = false;

                try
                {
                    objDTtransfer.Dispose();
                    objDTtransfer = null;
                }
                catch (Exception ex1)
                {

                }

                ST_TransferStatus = "Completed";
            }
            // The end-of-pass trace runs after both the normal path and the catch block, so it
            // logs whichever status was set last.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("DoTransfers(). --> ST_TransferStatus : " + ST_TransferStatus, 0, 1, 0, "");
                WriteLogFile("DoTransfers(). --> End", 0, 1, 0, "");
                WriteLogFile("***", 0, 1, 0, "");
                WriteLogFile(" ", 0, 1, 0, "");
            }
        }

        /// <summary>
        /// Wraps one session's work in Task.Run so DoTransfers can await all sessions together. The
        /// real transfer loop lives in SessionOperations.StartTransfer, and this method handles
        /// only the failure path and the closing status.
        /// </summary>
        private Task StartTransfer(Dart.Ftp.Ftp ftp, ConcurrentQueue<FtpTransfer> transferQueue, string remotePath)
        {
            if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") WriteLogFile("Calling StartTransfer()...", 0, 1, 0, "");

            int iRecCount = 0;

            string sBBOrigName = "";
            long lngBBCatID = 0;
            int NoofFiles = 1000;
            string sDestFileName = "";
            string sSourcePath = "";
            string sorgFilePath = "";
            string sTfrSubFolder = "";
            int intFileID = 0;
            long intLPathID = 0;
            long lngTraOrigSize = 0;
            long lngTraPrepSize = 0;
            string sProcessStage = "";
            string sFilePathforBitBackup = "";
            string Extension = "";
            bool bRetryInteg = false;
            bool IsPluginFile = false;
            string sPlugin = "";

            string sBatchConnStrMDB = string.Empty;
            string sTransConnStr = string.Empty;
            DataTable dtSplt = new DataTable();
            long CatID = 0;
            string sBasePatchName = "";
            int intPatchCount = 0;
            int intPatchStatus = 0;
            string sLastBaseName = "";
            int id = 0;
            // A new SessionOperations is created per worker, so per-file state such as intFileID
            // is kept apart for each session and not shared between workers.
            SessionOperations ops = new SessionOperations(this);
            return Task.Run(() =>
            {
                try
                {
                    // Runs on a thread-pool thread. Any exception ends this session's work, while
                    // the other sessions keep draining the queue.
                    ops.StartTransfer(ftp, transferQueue, remotePath);
                }
                catch (Exception ex)
                {
                    // Takes the ID of the file that SessionOperations was handling when it threw,
                    // so the row update below targets that file.
                    intFileID = ops.intFileID;
                    WriteLogFile("Excp(StartTransfer()). Ex -- " + ex.ToString().ToString(), 0, 1, 3, "");
                    if (strNpLog == "True") WriteLogFile("StartTransfer() --> Begin (Ex. Block - Before sChgPath declaration)", 0, 1, 0, "");
                    string sReplyMessage;
                    string sChgPath = string.Empty;
                    FtpReply ftpReply;
                    bool retry = false;
                    string retryPath = remotePath;

                    if (strNpLog == "True")
                    {
                        WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> OTransferStatus : " + ST_TransferStatus, 0, 1, 0, "");
                        WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> ST_ReTransferCount : " + ST_ReTransferCount, 0, 1, 0, "");
                        WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> ST_SendRetryCount : " + ST_SendRetryCount, 0, 1, 0, "");
                    }

                    /*
                    * If socket error, reopen connection and write into temp as "I". This "I" status will be automatically
                    * picked up and transfered when connection is alive again.
                    */
                    if (ftp.Session != null)
                    {
                        if (strNpLog == "True")
                        {
                            WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> Ftp.Session != null", 0, 1, 0, "");
                            WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> ftpClnt.Connected : " + ftp.Session.Connected, 0, 1, 0, "");
                            WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> OTransferStatus : " + ST_TransferStatus, 0, 1, 0, "");
                        }
                        // The server status shown to the user reflects only this session's
                        // connection at the moment of the failure.
                        if (ftp.Session.Connected) ST_ServerStatus = "Connected"; else ST_ServerStatus = "Disconnected";
                        // The file is marked for retry when the transfer status is Transferred,
                        // Deleted, TransferFailed or OutsideSchedule and the session is Closed,
                        // Opened or not connected. Any other status leaves the row as it is.
                        if ((ftp.Session.State == SessionState.Closed && (ST_TransferStatus == "Transferred" || ST_TransferStatus == "Deleted" || ST_TransferStatus == "TransferFailed" || ST_TransferStatus == "OutsideSchedule")) ||
                        (ftp.Session.State == SessionState.Opened && (ST_TransferStatus == "Transferred" || ST_TransferStatus == "Deleted" || ST_TransferStatus == "TransferFailed" || ST_TransferStatus == "OutsideSchedule")) ||
                        (!ftp.Session.Connected && (ST_TransferStatus == "Transferred" || ST_TransferStatus == "Deleted" || ST_TransferStatus == "TransferFailed" || ST_TransferStatus == "OutsideSchedule")))
                        {
                            // DBType 0 updates the Access catalog through ST_DBTempConnString, and
                            // any other value updates the SQL table through SQLBTempConnString.
                            // Status "I" is the requeue marker described above, and the MSG codes
                            // only tag the failure log line.
                            if (DBType == 0) //MDB
                            {
                                // Only a successful update moves ST_TransferStatus to
                                // "Connecting". If no row was changed or the update failed, the
                                // status is left alone and a "Error updateDB" line is logged
                                // instead.
                                if (UpdateDB_MDB(ST_DBTempConnString, intFileID, 0, "I", DateTime.Now.ToString(), DateTime.Now.ToString(), string.Empty, string.Empty, "MSG1.1", "", 0))
                                {
                                    ST_TransferStatus = "Connecting";
                                    if (strNpLog == "True")
                                    {
                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> Temp Status Indicator: Re-Queue (#1)", 0, 1, 0, "");
                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> Status = I", 0, 1, 0, "");
                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> File = " + sFilePathforBitBackup.ToString(), 0, 1, 0, "");
                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> after If StartTransfer(" + intFileID.ToString() + ").  --> OTransferStatus : " + ST_TransferStatus, 0, 1, 0, "");
                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> ST_SendRetryCount : " + ST_SendRetryCount, 0, 1, 0, "");
                                    }
                                }
                                else
                                {
                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> Error updateDB", 3, 1, 4, "");
                                }
                            }
                            else
                            {
                                if (UpdateDB_SQL(SQLBTempConnString, intFileID, 0, "I", DateTime.Now.ToString(), DateTime.Now.ToString(), string.Empty, string.Empty, "MSG1.2", "", 0))
                                {
                                    ST_TransferStatus = "Connecting";
                                    if (strNpLog == "True")
                                    {
                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> Temp Status Indicator: Re-Queue (#1)", 0, 1, 0, "");
                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> Status = I", 0, 1, 0, "");
                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> File = " + sFilePathforBitBackup.ToString(), 0, 1, 0, "");
                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> after If StartTransfer(" + intFileID.ToString() + ").  --> OTransferStatus : " + ST_TransferStatus, 0, 1, 0, "");
                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> ST_SendRetryCount : " + ST_SendRetryCount, 0, 1, 0, "");
                                    }
                                }
                                else
                                {
                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> Error updateDB", 3, 1, 4, "");
                                }
                            }
                        }
                    }
                    else
                    {
                        if (strNpLog == "True")
                        {
                            WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> Ftp.Session == null", 0, 1, 0, "");
                            WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> OTransferStatus : " + ST_TransferStatus, 0, 1, 0, "");
                        }
                        // With no session object at all, the file is requeued for every status
                        // except Transferred and OutsideSchedule, which is a wider set than the
                        // connected case above.
                        if (ST_TransferStatus != "Transferred" && ST_TransferStatus != "OutsideSchedule")
                        {
                            if (DBType == 0) //MDB
                            {
                                if (UpdateDB_MDB(ST_DBTempConnString, intFileID, 0, "I", DateTime.Now.ToString(), DateTime.Now.ToString(), string.Empty, string.Empty, "MSG1.3", "", 0))
                                {
                                    ST_TransferStatus = "Connecting";
                                    if (strNpLog == "True")
                                    {
                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> Temp Status Indicator: Re-Queue (#2)", 0, 1, 0, "");
                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> Status = I", 0, 1, 0, "");
                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> File = " + sFilePathforBitBackup.ToString(), 0, 1, 0, "");
                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> after If StartTransfer(" + intFileID.ToString() + ").  --> OTransferStatus : " + ST_TransferStatus, 0, 1, 0, "");
                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> ST_SendRetryCount : " + ST_SendRetryCount, 0, 1, 0, "");
                                    }
                                }
                                else
                                {
                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> Error updateDB", 3, 1, 5, "");
                                }
                            }
                            else
                            {
                                if (UpdateDB_SQL(SQLBTempConnString, intFileID, 0, "I", DateTime.Now.ToString(), DateTime.Now.ToString(), string.Empty, string.Empty, "MSG1.4", "", 0))
                                {
                                    ST_TransferStatus = "Connecting";
                                    if (strNpLog == "True")
                                    {
                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> Temp Status Indicator: Re-Queue (#2)", 0, 1, 0, "");
                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> Status = I", 0, 1, 0, "");
                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> File = " + sFilePathforBitBackup.ToString(), 0, 1, 0, "");
                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> after If StartTransfer(" + intFileID.ToString() + ").  --> OTransferStatus : " + ST_TransferStatus, 0, 1, 0, "");
                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> ST_SendRetryCount : " + ST_SendRetryCount, 0, 1, 0, "");
                                    }
                                }
                                else
                                {
                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> Error updateDB", 3, 1, 5, "");
                                }
                            }
                        }
                    }
                    // Whether or not a requeue happened, every failed worker ends by logging the
                    // error and setting the server status to "Disconnected" and the transfer
                    // status to "Error". The final status line in DoTransfers later replaces
                    // "Error" with "Completed".
                    WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> Error stage", 3, 1, 6, "");
                    WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> Error." + ex.Message.ToString(), 3, 1, 6, "");
                    sTransferProgress = string.Empty;
                    ST_ServerStatus = "Disconnected";
                    ST_TransferStatus = "Error";
                }
                // Set after every worker finishes, whether it succeeded or failed.
                ST_BackupStatus = true;
                if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session")
                {
                    WriteLogFile("StartTransfer() --> End", 0, 1, 0, "");
                    WriteLogFile("***", 0, 1, 0, "");
                    WriteLogFile(" ", 0, 1, 0, "");
                }
            });
        }

        /// <summary>
        /// Used only for log output, so connection strings can be written without their SQL
        /// password. A null or empty input comes back unchanged.
        /// </summary>
        private string MaskConnStrPassword(string sConnStr)
        {
            if (string.IsNullOrEmpty(sConnStr)) return sConnStr;
            // Everything from "pwd=" up to the next semicolon is replaced, with the key matched in
            // any case. For example, "Server=s;uid=u;pwd=abc;Trusted_Connection=False" becomes
            // "Server=s;uid=u;pwd=****;Trusted_Connection=False". An uppercase "PWD=" is rewritten
            // as lowercase "pwd=****".
            return Regex.Replace(sConnStr, "pwd=[^;]*", "pwd=****", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Re-queues a temp-catalog row: sets its [Status] (for example "I") by [ID] in the Access
        /// temp catalog. Returns true when a row was changed.
        /// </summary>
        private bool UpdateDB_MDB(string sConnString, int intFileID, int iStage, string sStatus, string sStartTime, string sEndTime, string sError, string sErrorCode, string sMsgID, string sSubFolder, long lngSize)
        {
            try
            {
                using (OleDbConnection con = new OleDbConnection(sConnString))
                using (OleDbCommand cmd = new OleDbCommand("Update [Catalog_Temp] Set [Status] = ? Where [ID] = ?", con))
                {
                    // OLE DB binds "?" placeholders by position, not by name, so Status must be
                    // added before ID to match the order in the SQL text.
                    cmd.Parameters.AddWithValue("@Status", sStatus);
                    cmd.Parameters.AddWithValue("@ID", intFileID);
                    con.Open();
                    // ExecuteNonQuery returns the number of updated rows, so an ID with no
                    // matching row gives false, the same result as an exception.
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged with the caller's message ID and turned into false.
                // Callers therefore cannot tell a missing row from a failed connection.
                WriteLogFile("Excp(UpdateDB_MDB(" + sMsgID + ")). Ex -- " + ex.Message, 0, 1, intFileID, sSubFolder);
                return false;
            }
        }

        /// <summary>
        /// The same as UpdateDB_MDB on the SQL Server temp table.
        /// </summary>
        private bool UpdateDB_SQL(string sConnString, int intFileID, int iStage, string sStatus, string sStartTime, string sEndTime, string sError, string sErrorCode, string sMsgID, string sSubFolder, long lngSize)
        {
            try
            {
                using (SqlConnection con = new SqlConnection(sConnString))
                using (SqlCommand cmd = new SqlCommand("Update [" + (SqlTempTableName ?? "").Replace("]", "]]") + "] Set [Status] = @Status Where [ID] = @ID", con))
                {
                    // SqlClient binds the parameters by name, so the order of these two lines does
                    // not matter here.
                    cmd.Parameters.AddWithValue("@Status", sStatus);
                    cmd.Parameters.AddWithValue("@ID", intFileID);
                    con.Open();
                    // The table name is wrapped in brackets with any "]" doubled, so a name such
                    // as "a]b" becomes "[a]]b]". A null SqlTempTableName becomes "[]". Only Status
                    // and ID are sent as parameters.
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
            catch (Exception ex)
            {
                WriteLogFile("Excp(UpdateDB_SQL(" + sMsgID + ")). Ex -- " + ex.Message, 0, 1, intFileID, sSubFolder);
                return false;
            }
        }

        /// <summary>
        /// Reacts only to items whose status is Aborted or Failed, logging their remote path;
        /// progress updates for items still running are ignored.
        /// </summary>
        private void ftp_Progress(object sender, Dart.Ftp.ProgressEventArgs e)
        {
            try
            {
                if (e.Item.Status == CopyStatus.Aborted || e.Item.Status == CopyStatus.Failed)
                    WriteLogFile("ftp_Progress(A/F) => " + e.Item.RemotePath, 0, 1);
            }
            catch (Exception exi)
            {
                WriteLogFile("Excp(ftp_Progress) - " + exi.Message, 0, 1);
            }
        }

        /// <summary>
        /// Writes the event arguments as text. Any exception inside the handler is caught, so it
        /// does not reach the FTP component that raised the event.
        /// </summary>
        private void ftp_Error(object sender, Dart.Ftp.ErrorEventArgs e)
        {
            try
            {
                WriteLogFile("ftp_Error() - " + e.ToString(), 0, 1);
            }
            catch (Exception exi)
            {
                WriteLogFile("Excp(ftp_Error) - " + exi.Message, 0, 1);
            }
        }

        private void ftp_Connection_StateChanged(object sender, EventArgs e)
        {
            try
            {
                // The state change is logged only in "True" or "Session" mode. The sender is cast
                // to Dart.Ftp.Ftp; if the cast fails, the empty catch absorbs it.
                if (strNpLog == "True" || strNpLog == "Session")
                    WriteLogFile("ftp_Connection_StateChanged() => Connected : " + ((Dart.Ftp.Ftp)sender).Connected, 0, 1);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Adds each command and reply to the day's trace file when tracing is on, with the PASS
        /// argument masked.
        /// </summary>
        private void ftp_ControlConnection_Log(object sender, Dart.Ftp.DataEventArgs e)
        {
            try
            {
                // Tracing is off unless ST_EnableTrace is set. Each call opens and appends to the
                // file, so lines from several sessions go into the same file.
                if (ST_EnableTrace)
                {
                    string sLogData = e.Text;
                    // Only outgoing lines that start with "PASS " in any case are masked. Incoming
                    // replies and every other command are written as they are.
                    if (e.Sent && sLogData.StartsWith("PASS ", StringComparison.OrdinalIgnoreCase))
                        sLogData = "PASS *****";
                    // The file name includes the current day, month and four-digit year, so a new
                    // trace file starts each day. Lines are prefixed "SEND: " for commands and
                    // "RECV:" for replies, and failures such as a missing folder are swallowed by
                    // the catch below.
                    File.AppendAllText(AppendBS(ST_LOGFolder) + "Trace" + DateTime.Now.ToString("ddMMyyyy") + ".log", (e.Sent ? "SEND: " : "RECV:") + sLogData + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
