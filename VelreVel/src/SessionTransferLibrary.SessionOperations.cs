/*
 * Uploads queued backup items over an FTP session and records each finished item in a catalog
 * database. StartTransfer logs in when no connected session exists, sending a salted, encrypted
 * user name and password. It then drains the shared queue, where each FtpTransfer's dtID is a row
 * index into owner.objDTtransfer. For each row it copies the columns into SessionOperations
 * fields, builds the temp and main database connection strings, honours Cancel and Pause in
 * owner.BackupProgressStatus, and uploads either each pending split part or the single cached
 * file. Finished items get catalog rows, archive-bit resets, local cleanup and patch records;
 * NextSaltNumber draws the login salt.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using Delimon.Win32.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using Dart.Ftp;
using Xceed.Compression;
using Xceed.Zip;
using Xceed.FileSystem;

namespace VelreVel
{
    public partial class SessionTransferLibrary
    {
        /// <summary>
        /// One upload session's state: the outer library (owner) and the item being transferred.
        /// </summary>
        private sealed class SessionOperations
        {
            /// <summary>
            /// The outer library, whose fields carry nearly all shared state: the transfer
            /// DataTable, status strings, logging mode, counters and connection settings. Every
            /// write through it is seen by any other SessionOperations bound to the same owner. An
            /// example is setting objDTtransfer to null on cancel, so each such object must treat
            /// owner fields as liable to change between steps.
            /// </summary>
            private readonly SessionTransferLibrary owner;
            /// <summary>
            /// The ID column of the row being processed. StartTransfer sets it to 0 on entry, so
            /// log lines and the final exception handler report 0 until a row has been read. It is
            /// the only field not kept private.
            /// </summary>
            internal int intFileID;
            /// <summary>
            /// Holds the result of owner.ST_GetTransDetailsCNT() when the queue is nearly drained.
            /// A value above the remaining queue length makes this session log out.
            /// </summary>
            private int iRecCount = 0;
            /// <summary>
            /// The BBCatID column, or 0 when the column text is empty. A value above 0 gives a
            /// finished row Status 3; otherwise the row gets Status 2.
            /// </summary>
            private long lngBBCatID = 0;
            /// <summary>
            /// The StoreName column: the file name on the server under AppendFS(sFTPDirectory,
            /// sTfrSubFolder). It is used for the upload, for querying the server size and for
            /// deleting an oversized server copy before a retry.
            /// </summary>
            private string sDestFileName = "";
            /// <summary>
            /// The local cached copy of the item, built from SR_TemPath, the subfolder and
            /// StoreName. After a successful catalog insert it is deleted if it still exists.
            /// </summary>
            private string sSourcePath = "";
            /// <summary>
            /// The Filename column, replaced by the long-path lookup when LPathID is above 0.
            /// ResetArchieveBit receives this value, and the log lines name it as the original
            /// file.
            /// </summary>
            private string sorgFilePath = "";
            /// <summary>
            /// The SubFolder column with every '/' removed. It names both the local temp subfolder
            /// and the server subfolder. Comparing it with owner.ST_SubFolder decides when
            /// DoMakeDirectory runs. During login it still holds the previous item's value, or its
            /// initial value on a new instance.
            /// </summary>
            private string sTfrSubFolder = "";
            /// <summary>
            /// The LPathID column. A value above 0 means the real path is fetched with
            /// ST_GetFileName_256_MDB or ST_GetFileName_256_SQL. For the SQL catalog insert the
            /// Filename column is used again instead.
            /// </summary>
            private long intLPathID = 0;
            /// <summary>
            /// The OrigSize column. It feeds the progress text, the success log lines and
            /// IncrementFilesTransferred, and it is the original size passed to
            /// Session_FileTransfer for unsplit items.
            /// </summary>
            private long lngTraOrigSize = 0;
            /// <summary>
            /// The PrepSize column. When ST_VerifyFileinServer is on, the server copy of an unsplit
            /// item must report exactly this many bytes. It is also the size passed to
            /// Session_FileTransfer and to the SQL catalog insert.
            /// </summary>
            private long lngTraPrepSize = 0;
            /// <summary>
            /// The ProcessStage column, forced to "5" when owner.ST_OverrideNGTransfer is set. The
            /// value "5" is the only one that turns bRetryInteg on.
            /// </summary>
            private string sProcessStage = "";
            /// <summary>
            /// The Filename column, kept apart from sorgFilePath because sorgFilePath can be
            /// replaced by a long path. It is the key matched against the SplitId column of
            /// owner.objDTpatch, and the path handed to the patch insert and update calls.
            /// </summary>
            private string sFilePathforBitBackup = "";
            private string Extension = "";
            /// <summary>
            /// The retry flag passed to the first Session_FileTransfer call for an item or a split
            /// part. The single re-upload after a failed size check always passes false instead.
            /// </summary>
            private bool bRetryInteg = false;
            /// <summary>
            /// True when the Plugin column is non-empty. Items with this flag set never get
            /// ResetArchieveBit after upload.
            /// </summary>
            private bool IsPluginFile = false;
            /// <summary>
            /// The Plugin column text, or an empty string when the column is empty or absent. The
            /// value "Exchange Server" skips the patch bookkeeping after a successful catalog
            /// insert.
            /// </summary>
            private string sPlugin = "";
            /// <summary>
            /// The connection string for the temporary database: SQL Server or a Jet file,
            /// depending on owner.IsSQLTempDatabase. Split status updates,
            /// ClearCatalogTempforServerTransfer_MDB and the [Split] row delete all go through it.
            /// </summary>
            private string sBatchConnStrMDB = string.Empty;
            /// <summary>
            /// The connection string for the main catalog. It points to a Jet .mdb when
            /// owner.DBType is 0, and otherwise to the RBBACKUP database on owner.SQLServerName.
            /// </summary>
            private string sTransConnStr = string.Empty;
            /// <summary>
            /// The split rows of the current item. They are loaded for each split item and set to
            /// null in the finally block of split processing, so outside that block the field is
            /// null.
            /// </summary>
            private DataTable dtSplt = new DataTable();
            /// <summary>
            /// The key into the [Split] table: the row's ID column when the temp database is SQL
            /// Server, and its CatID column otherwise.
            /// </summary>
            private long CatID = 0;
            /// <summary>
            /// Patch values read from the row, but only when ST_BitBackup and IsSQLTempDatabase are
            /// both set. Each read has its own empty catch, so an absent or non-numeric column
            /// leaves the value held from the previous item. The SQL catalog paths use these four
            /// fields instead of searching owner.objDTpatch.
            /// </summary>
            private string sBasePatchName = "";
            private int intPatchCount = 0;
            private int intPatchStatus = 0;
            private string sLastBaseName = "";
            /// <summary>
            /// The BBOrigName column. An empty value is one of the conditions under which
            /// ResetArchieveBit runs for a transferred non-plugin item.
            /// </summary>
            private string sBBOrigName = "";

            /// <summary>
            /// Binds this operation object to its owner. Every other field starts at its
            /// initialiser, so all per-item state comes from StartTransfer.
            /// </summary>
            public SessionOperations(SessionTransferLibrary owner) { this.owner = owner; }

        /// <summary>
        /// Drains transferQueue on one FTP session until the queue is empty, the session drops, a
        /// cancel is seen or an exception escapes. It returns nothing: results reach the caller
        /// only through owner fields, the row table and the catalog databases. Items that are
        /// skipped or fail are not put back into the queue.
        /// </summary>
        public void StartTransfer(Ftp ftp, ConcurrentQueue<FtpTransfer> transferQueue, string remotePath)
        {
            // Reset so that log lines and the exception handler report file ID 0, not the previous
            // call's ID, until a row is read.
            intFileID = 0;
            try
            {
                Response response = null;
                string sftpResult = null;
                string strFTPCode = null;
                string strCmdText = null;
                // owner.strNpLog selects the diagnostics. "True" and "Trans" enable most lines,
                // while "Debug", "Session" and "MST" each add their own subset. These blocks only
                // write logs and change no state.
                if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog =="Debug")
                {
                    WriteLogFile("StartTransfer() => isExistingFTPConn : " + owner.isExistingFTPConn.ToString(), 0, 1);
                    WriteLogFile("StartTransfer() => ftp.Connected : " + ftp.Connected.ToString(), 0, 1);
                    WriteLogFile("StartTransfer() --> sSession_URL : " + owner.sSession_URL, 0, 1);
                    WriteLogFile("StartTransfer() --> sSession_Port : " + owner.sSession_Port, 0, 1);
                }
                // A new login happens only when the owner reports no reusable connection or the
                // socket is down. Otherwise the already authenticated session goes straight to the
                // queue.
                if (!(owner.isExistingFTPConn) || !(ftp.Connected))
                {
                    // The login name is the trimmed user name, then "$V.", then the library
                    // version: user1 and 5.2 give "user1$V.5.2". A non-empty alternate serial is
                    // prefixed with "$$$" ("S9$$$user1$V.5.2"). A trimmed login record ID is
                    // appended in brackets, giving "S9$$$user1$V.5.2[17]".
                    string sFinalLogin = owner.sUsername.Trim() + "$V." + SessionTransferLibrary.strVersion;
                    if (owner.ST_AltSerialNo.Trim() != "")
                        sFinalLogin = owner.ST_AltSerialNo + "$$$" + sFinalLogin;
                    if (owner.ST_LoginRcdID.Trim() != "")
                        sFinalLogin = sFinalLogin + "[" + owner.ST_LoginRcdID.Trim() + "]";
                    string strpass = owner.sPassword.Trim();
                    // Status text the owner exposes while connecting; it is cleared once the 220
                    // greeting arrives.
                    owner.ST_ServerStatus = "Connecting to server...";
                    int iSessionPort;
                    // Non-numeric or out-of-range port text falls back to 21. A null port string
                    // converts to 0 without throwing, so it does not take the fallback.
                    try { iSessionPort = Convert.ToInt32(owner.sSession_Port); }
                    catch { iSessionPort = 21; }
                    ((Dart.Ftp.Session)ftp.Session).RemoteEndPoint = new Dart.Ftp.IPEndPoint(owner.sSession_URL, iSessionPort);
                    if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                        WriteLogFile("StartTransfer() => Session connect begin...", 0, 1);
                    // The host is read back from the endpoint just assigned, so sSession_URL
                    // decides where Connect goes.
                    response = ftp.Connect(((Dart.Ftp.Session)ftp.Session).RemoteEndPoint.HostNameOrAddress); //connect to server                    
                    // 220 is the FTP service-ready greeting. Any other reply is logged and the
                    // method returns before the queue is touched, so every queued item stays for
                    // another session or a later call.
                    if (response.Code == 220)
                    {
                        sftpResult = response.Text;
                        owner.ST_ServerStatus = "";
                        // Preset salt text that stays in use if the random draw below throws.
                        string strRandomSALT = "00000";
                        try
                        {
                            // NextSaltNumber(99999) yields a value from 0 to 99998. "D5" left-pads
                            // it with zeros to five digits, so 42 becomes "00042" and 12345 stays
                            // "12345".
                            int randomNo = NextSaltNumber(99999);
                            strRandomSALT = randomNo.ToString("D5"); // pads up to 5 in length
                        }
                        catch (Exception ex)
                        { }
                        if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                        {
                            WriteLogFile(" ", 0, 1);
                            WriteLogFile("StartTransfer() --> Step 1", 0, 1);
                        }
                        // Parsing the padded text back to a number drops the leading zeros:
                        // "00042" becomes 42. The key given to stringEncrypt and the suffix sent
                        // after the user name are therefore "42", not "00042".
                        long longstrRandomSALT = Convert.ToInt32(strRandomSALT);
                        // Both credentials are encrypted with the same salt as the key. Only the
                        // user name carries the salt, appended in plain text after the "x$$@$$"
                        // separator, as in "<cipher>x$$@$$42".
                        string strUsername = owner.LibObj.stringEncrypt(sFinalLogin, Convert.ToString(longstrRandomSALT));
                        strUsername = strUsername + "x$$@$$" + longstrRandomSALT.ToString();
                        string strPass = owner.LibObj.stringEncrypt(strpass, Convert.ToString(longstrRandomSALT));
                        // The command order is REIN first, to reset login state on the connection,
                        // then USER, PASS and ACCT with the encrypted values and account, then PWD
                        // and SYST. Each SendCommandToServer reply replaces sftpResult, and the
                        // four login replies also pass through getFtpCode.
                        strCmdText = "REIN";
                        sftpResult = owner.SendCommandToServer(ftp, "REIN");
                        strFTPCode = owner.getFtpCode(sftpResult);
                        strCmdText = "USER";
                        sftpResult = owner.SendCommandToServer(ftp, "USER " + strUsername);
                        strFTPCode = owner.getFtpCode(sftpResult);
                        strCmdText = "PASS";
                        sftpResult = owner.SendCommandToServer(ftp, "PASS " + strPass);
                        strFTPCode = owner.getFtpCode(sftpResult);
                        strCmdText = "ACCT";
                        sftpResult = owner.SendCommandToServer(ftp, "ACCT " + owner.sAccount);
                        strFTPCode = owner.getFtpCode(sftpResult);
                        sftpResult = owner.SendCommandToServer(ftp, "PWD");
                        sftpResult = owner.SendCommandToServer(ftp, "SYST");
                        if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                        {
                            WriteLogFile("StartTransfer() --> ST_SubFolder : " + owner.ST_SubFolder, 0, 1);
                            WriteLogFile("StartTransfer() --> sTfrSubFolder : " + sTfrSubFolder, 0, 1);
                        }
                        // The server folder is created only when it differs from the folder the
                        // owner last used. At login time sTfrSubFolder still holds the value from
                        // the previous item this instance handled, because the row columns are
                        // read later.
                        if (owner.ST_SubFolder != sTfrSubFolder)
                        {
                            owner.ST_SubFolder = sTfrSubFolder;
                            owner.DoMakeDirectory(sTfrSubFolder);
                        }
                    }
                    else
                    {
                        // Nothing has been dequeued when the greeting fails, so returning here
                        // loses no items.
                        WriteLogFile("StartTransfer() --> Initial connection failed!", 0, 1);
                        return;
                    }
                }
                if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Debug")
                {
                    WriteLogFile("StartTransfer() --> Step 2", 0, 1);
                    WriteLogFile("StartTransfer() --> ftp.Connected : " + ftp.Connected.ToString(), 0, 1);
                }
                // Row index into owner.objDTtransfer for the current item. It comes from the
                // dequeued FtpTransfer and indexes every later read and write on that row.
                int i = 0;
                FtpTransfer currentOperation;
                // A protocol error recorded on the owner stops this session before it takes any
                // item from the queue.
                if (owner.bHasProtocolError)
                {
                    WriteLogFile("StartTransfer() --> bHasProtocolError : " + owner.bHasProtocolError.ToString(), 0, 1);
                    return;
                }
                // Login can finish without a connected socket. In that case the status goes back
                // to "Connecting to server..." and the queue is left intact.
                if (!(ftp.Connected))
                {
                    WriteLogFile("StartTransfer(.) => ftp.Connected is disconnected : return", 0, 1);
                    owner.ST_ServerStatus = "Connecting to server...";
                    return;
                }
                // Several sessions can drain the same queue, so another consumer can empty it
                // between the IsEmpty test and TryDequeue. A failed TryDequeue simply returns to
                // the loop test.
                while (!transferQueue.IsEmpty)
                {
                    // Checked before dequeuing, so a dropped connection here leaves the next item
                    // in the queue.
                    if (!(ftp.Connected))
                    {
                        WriteLogFile("StartTransfer(..) => ftp.Connected is disconnected : return", 0, 1);
                        return;
                    }
                    if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                    {
                        WriteLogFile("StartTransfer() --> Step 3", 0, 1);
                    }
                    if (transferQueue.TryDequeue(out currentOperation))
                    {
                        // Unless the memory threshold is overridden, a session may retire when few
                        // items remain. If the queue is non-empty but shorter than
                        // NumberOfConcurrentSessions, a pending-detail count above the queue
                        // length triggers Session_Logout. Example: 2 queued, 4 sessions, count 5
                        // gives 5 > 2, so the session logs out. If the socket is then closed the
                        // method returns, and the item already dequeued is not put back.
                        if (!owner.bOverrideMemoryThreshold)
                        {
                            if (transferQueue.Count > 0)
                            {
                                if (transferQueue.Count < owner.NumberOfConcurrentSessions)
                                {
                                    // The count query runs only when both queue-length conditions
                                    // above hold, not for every item.
                                    iRecCount = owner.ST_GetTransDetailsCNT();
                                    if (iRecCount > transferQueue.Count)
                                    {
                                        owner.Session_Logout(ftp);
                                        if (!(ftp.Connected))
                                        {
                                            return;
                                        }
                                    }
                                }
                            }
                        }
                        i = currentOperation.dtID;
                        if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                        {
                            WriteLogFile("StartTransfer() --> Step 4", 0, 1);
                        }
                        // objDTtransfer becomes null when any cancel path runs. Later items taken
                        // by sessions sharing this owner are then skipped here. For an index
                        // outside the table, DataRowCollection throws instead of returning null;
                        // that exception reaches the outer catch and ends the loop.
                        if (owner.objDTtransfer == null || owner.objDTtransfer.Rows[i] == null)
                        {
                            if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                            {
                                WriteLogFile("StartTransfer() --> (1)goto Next File. Because datatable is null or record count is 0.", 0, 1);
                            }
                        }
                        else
                        {
                            // The row's columns are copied into the fields. Convert.ToInt32 and
                            // Convert.ToInt64 throw on empty or non-numeric ID, OrigSize, PrepSize
                            // or LPathID text. The outer catch turns that exception into the end
                            // of the whole loop for this call.
                            sSourcePath = SessionTransferLibrary.AppendBS(owner.SR_TemPath) + owner.objDTtransfer.Rows[i]["StoreName"].ToString();
                            intFileID = Convert.ToInt32(owner.objDTtransfer.Rows[i]["ID"].ToString());
                            lngTraOrigSize = Convert.ToInt64(owner.objDTtransfer.Rows[i]["OrigSize"].ToString());
                            lngTraPrepSize = Convert.ToInt64(owner.objDTtransfer.Rows[i]["PrepSize"].ToString());
                            sorgFilePath = Convert.ToString(owner.objDTtransfer.Rows[i]["Filename"].ToString());
                            // DBNull.ToString() returns an empty string, so a database null in
                            // BBOrigName is handled the same way as empty text.
                            if (string.IsNullOrEmpty(owner.objDTtransfer.Rows[i]["BBOrigName"].ToString()))
                            {
                                sBBOrigName = "";
                            }
                            else
                                sBBOrigName = Convert.ToString(owner.objDTtransfer.Rows[i]["BBOrigName"].ToString());
                            // Empty BBCatID text would make Convert.ToInt64 throw, so it is mapped
                            // to 0 first.
                            if (string.IsNullOrEmpty(owner.objDTtransfer.Rows[i]["BBCatID"].ToString()))
                            {
                                lngBBCatID = 0;
                            }
                            else
                                lngBBCatID = Convert.ToInt64(owner.objDTtransfer.Rows[i]["BBCatID"].ToString());
                            sProcessStage = Convert.ToString(owner.objDTtransfer.Rows[i]["ProcessStage"].ToString());
                            intLPathID = Convert.ToInt64(owner.objDTtransfer.Rows[i]["LPathID"].ToString());
                            sFilePathforBitBackup = Convert.ToString(owner.objDTtransfer.Rows[i]["Filename"].ToString());
                            Extension = Convert.ToString(owner.objDTtransfer.Rows[i]["Extension"].ToString());
                            sTfrSubFolder = Convert.ToString(owner.objDTtransfer.Rows[i]["SubFolder"].ToString());
                            // Every '/' is removed, not only leading or trailing ones: "a/b/"
                            // becomes "ab". The same value then names the local and the server
                            // subfolder.
                            sTfrSubFolder = sTfrSubFolder.Replace("/", ""); //Remove forward slash
                            sDestFileName = owner.objDTtransfer.Rows[i]["StoreName"].ToString();
                            // Local path of the cached item: the temp root, the subfolder, then
                            // StoreName, joined with AppendBS.
                            sSourcePath = SessionTransferLibrary.AppendBS(owner.SR_TemPath) + SessionTransferLibrary.AppendBS(sTfrSubFolder) + owner.objDTtransfer.Rows[i]["StoreName"].ToString();
                            if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                            {
                                WriteLogFile("StartTransfer(" + intFileID + ") --> sBBOrigName: " + sBBOrigName, 0, 1);
                                WriteLogFile("StartTransfer(" + intFileID + ") --> lngBBCatID: " + lngBBCatID, 0, 1);
                            }
                            // "MST" logging passes the file ID and subfolder as extra WriteLogFile
                            // arguments; the other modes use the shorter form.
                            if (owner.strNpLog == "MST")
                            {
                                WriteLogFile("StartTransfer(" + intFileID + ") --> Before transfer.", 0, 1, intFileID,sTfrSubFolder);
                                WriteLogFile("StartTransfer(" + intFileID + ") --> sSourcePath: " + sSourcePath, 0, 1, intFileID, sTfrSubFolder);
                                WriteLogFile("StartTransfer(" + intFileID + ") --> sorgFilePath: " + sorgFilePath, 0, 1, intFileID, sTfrSubFolder);
                                WriteLogFile("StartTransfer(" + intFileID + ") --> lngTraOrigSize: " + lngTraOrigSize, 0, 1, intFileID, sTfrSubFolder);
                                WriteLogFile("StartTransfer(" + intFileID + ") --> lngTraPrepSize: " + lngTraPrepSize, 0, 1, intFileID, sTfrSubFolder);
                                WriteLogFile("StartTransfer(" + intFileID + ") --> objDTtransfer.Rows.Count: " + owner.objDTtransfer.Rows.Count, 0, 1, intFileID, sTfrSubFolder);
                                WriteLogFile("StartTransfer(" + intFileID + ") --> currentOperation.dtID: " + currentOperation.dtID, 0, 1, intFileID, sTfrSubFolder);
                            }

                            try
                            {
                                // The OneDrive state on the owner is reset for each item before
                                // reading. Reading an absent column throws from the DataRow
                                // indexer, and the empty catch then leaves the ID empty.
                                owner.sOneDriveDownloadFileID = "";
                                owner.IsOneDriveDownloadFile = false;
                                if (string.IsNullOrEmpty(owner.objDTtransfer.Rows[i]["OneDriveDownloadFileID"].ToString()))
                                {
                                    owner.sOneDriveDownloadFileID = "";
                                }
                                else
                                    owner.sOneDriveDownloadFileID = Convert.ToString(owner.objDTtransfer.Rows[i]["OneDriveDownloadFileID"].ToString());
                            }
                            catch (Exception ex)
                            {
                            }
                            if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                            {
                                WriteLogFile("StartTransfer() --> Step 5", 0, 1);
                            }
                            // Patch columns are read only for bit backups with a SQL temp
                            // database. Each read has its own catch, so one absent column does not
                            // stop the others.
                            if (owner.ST_BitBackup)
                            {
                                if (owner.IsSQLTempDatabase)
                                {
                                    try
                                    {
                                        sBasePatchName = Convert.ToString(owner.objDTtransfer.Rows[i]["BasePatchName"].ToString());
                                    }
                                    catch
                                    { }
                                    try
                                    {
                                        intPatchCount = Convert.ToInt32(owner.objDTtransfer.Rows[i]["PatchCount"].ToString());
                                    }
                                    catch
                                    { }
                                    try
                                    {
                                        intPatchStatus = Convert.ToInt32(owner.objDTtransfer.Rows[i]["PatchStatus"].ToString());
                                    }
                                    catch
                                    { }
                                    try
                                    {
                                        sLastBaseName = Convert.ToString(owner.objDTtransfer.Rows[i]["LastBaseName"].ToString());

                                    }
                                    catch
                                    { }
                                }
                            }
                            // Whether the Plugin column has text decides IsPluginFile. An absent
                            // column throws into the catch and counts as not a plugin. The same
                            // column is read again just below for its text.
                            try
                            {
                                if (string.IsNullOrEmpty(owner.objDTtransfer.Rows[i]["Plugin"].ToString()))
                                {
                                    IsPluginFile = false;
                                }
                                else
                                    IsPluginFile = true;
                            }
                            catch (Exception ex)
                            {
                                IsPluginFile = false;
                            }
                            try
                            {
                                if (string.IsNullOrEmpty(owner.objDTtransfer.Rows[i]["Plugin"].ToString()))
                                {
                                    sPlugin = "";
                                }
                                else
                                    sPlugin = owner.objDTtransfer.Rows[i]["Plugin"].ToString();
                            }
                            catch (Exception ex)
                            {
                                sPlugin = "";
                            }
                            if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                            {
                                WriteLogFile("StartTransfer(" + intFileID + ") --> Step 6", 0, 1);
                            }
                            // Temp-database connection. A SQL temp database uses Windows
                            // integrated security unless both SQLUserName and SQLPassword are
                            // non-empty, in which case SQL credentials are used. Conn_Timeout is
                            // appended directly after the database name, so its text must carry
                            // its own ';' separator.
                            if (owner.IsSQLTempDatabase)
                            {
                                sBatchConnStrMDB = "Server=" + owner.SQLServerName + ";Integrated security=SSPI;database=" + owner.SqlTempDatabaseName + owner.Conn_Timeout;
                                if (!string.IsNullOrEmpty(owner.SQLUserName) && !string.IsNullOrEmpty(owner.SQLPassword))
                                    sBatchConnStrMDB = "Server=" + owner.SQLServerName + ";database=" + owner.SqlTempDatabaseName + ";uid=" + owner.SQLUserName + ";pwd=" + owner.SQLPassword + ";Trusted_Connection=False" + owner.Conn_Timeout;
                                // Stored on the owner because the split queries below pass
                                // owner.ActiveSQLTempDBConnString to GetData_TempSQL.
                                owner.ActiveSQLTempDBConnString = sBatchConnStrMDB;
                            }
                            else
                                sBatchConnStrMDB = @"Provider=Microsoft.Jet.Oledb.4.0; Data Source=" + SessionTransferLibrary.AppendBS(owner.SR_TempDBLocation) + owner.SR_TempDBName + "; Mode=16";
                            // Main catalog connection. DBType 0 selects a Jet .mdb file; any other
                            // value selects the SQL Server database RBBACKUP, with the same
                            // credential rule as the temp connection.
                            if (owner.DBType == 0)
                                sTransConnStr = @"Provider=Microsoft.Jet.Oledb.4.0; Data Source=" + SessionTransferLibrary.AppendBS(owner.MDBPath) + owner.MDBName + "; Mode=16";
                            else
                            {
                                sTransConnStr = "Server=" + owner.SQLServerName + ";Integrated security=SSPI;database=RBBACKUP" + owner.Conn_Timeout;
                                if (!string.IsNullOrEmpty(owner.SQLUserName) && !string.IsNullOrEmpty(owner.SQLPassword))
                                    sTransConnStr = "Server=" + owner.SQLServerName + ";database=RBBACKUP;uid=" + owner.SQLUserName + ";pwd=" + owner.SQLPassword + ";Trusted_Connection=False" + owner.Conn_Timeout;
                            }
                            if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                            {
                                WriteLogFile("StartTransfer(" + intFileID + "). --> DBType : " + owner.DBType, 0, 1);
                                WriteLogFile("StartTransfer(" + intFileID + "). --> IsSQLTempDatabase : " + owner.IsSQLTempDatabase, 0, 1);
                                WriteLogFile("StartTransfer(" + intFileID + "). --> sTransConnStr : " + MaskConnectionPassword(sTransConnStr), 0, 1);
                            }
                            // With a SQL temp database, owner.SQLBTempConnString takes the main
                            // catalog string built above. The cancel paths pass this value to
                            // UpdateDBTemp_SQL.
                            if (owner.IsSQLTempDatabase)
                                owner.SQLBTempConnString = sTransConnStr;
                            if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                            {
                                WriteLogFile("StartTransfer(" + intFileID + ") --> Step 7", 0, 1);
                            }
                            // Set before any pause, cancel or upload step for this item, and
                            // cleared after the try/catch at the end of the method.
                            owner.bSessionTransferinProgress = true;
                        // Target of the pause loop. While BackupProgressStatus is "Pause", control
                        // jumps back here and re-reads the status on each pass. The item waits,
                        // doing no other work, until the status changes.
                        cancelChk:
                            if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                            {
                                WriteLogFile("StartTransfer(" + intFileID + "). --> 3.1", 0, 1);
                            }
                            // Cleared for each item. The catalog and cleanup steps for the item
                            // run only after an upload path sets it to true.
                            owner.IsFileTransferred = false;
                            if(owner.strNpLog == "True" || owner.strNpLog=="Trans")
                                WriteLogFile("StartTransfer(" + intFileID + "). --> BackupProgressStatus : " + owner.BackupProgressStatus, 0, 1);
                            // Cancel before uploading. The shared row table is dropped, and the
                            // temp database is updated through UpdateDBTemp_SQL or
                            // UpdateDBTemp_MDB with true. ST_TransferStatus becomes "Completed"
                            // only if that update reports success. break then leaves the queue
                            // loop with the remaining items still queued.
                            if (owner.BackupProgressStatus == "Cancel")
                            {
                                owner.objDTtransfer = null;
                                if (owner.IsSQLTempDatabase)
                                {
                                    bool update;
                                    update = owner.UpdateDBTemp_SQL(owner.SQLBTempConnString, true);
                                    if (update)
                                    {
                                        owner.ST_TransferStatus = "Completed";
                                    }
                                }
                                else
                                {
                                    bool update;
                                    update = owner.UpdateDBTemp_MDB(owner.ST_DBTempConnString, true);
                                    if (update)
                                    {
                                        owner.ST_TransferStatus = "Completed";
                                    }
                                }
                                break;
                            }
                            else if (owner.BackupProgressStatus == "Pause")
                            {
                                goto cancelChk;
                            }
                            if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                            {
                                WriteLogFile("StartTransfer(" + intFileID + "). --> 4.1", 0, 1);
                            }
                            if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                            {
                                WriteLogFile("StartTransfer(" + intFileID + ") --> Step 8", 0, 1);
                            }
                            // The OneDrive flag is raised only here, after the pause/cancel check,
                            // from the ID read earlier. It adds owner.sOneDriveDownloadFileText to
                            // the FILE INTEGRITY VERIFIED log lines.
                            if (!string.IsNullOrEmpty(owner.sOneDriveDownloadFileID))
                                owner.IsOneDriveDownloadFile = true;
                            if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                            {
                                WriteLogFile("StartTransfer(" + intFileID + ") --> sOneDriveDownloadFileID: " + owner.sOneDriveDownloadFileID, 0, 1);
                                WriteLogFile("StartTransfer(" + intFileID + ") --> IsOneDriveDownloadFile: " + owner.IsOneDriveDownloadFile, 0, 1);
                            }
                            // ProcessStage, Filename and Extension are read again from the same
                            // row after the pause/cancel check.
                            sProcessStage = Convert.ToString(owner.objDTtransfer.Rows[i]["ProcessStage"].ToString());
                            sFilePathforBitBackup = Convert.ToString(owner.objDTtransfer.Rows[i]["Filename"].ToString());
                            Extension = Convert.ToString(owner.objDTtransfer.Rows[i]["Extension"].ToString());
                            // The plugin flag and text are read again, with the same absent-column
                            // handling as before.
                            try
                            {
                                if (string.IsNullOrEmpty(owner.objDTtransfer.Rows[i]["Plugin"].ToString()))
                                {
                                    IsPluginFile = false;
                                }
                                else
                                    IsPluginFile = true;
                            }
                            catch (Exception ex)
                            {
                                IsPluginFile = false;
                            }
                            try
                            {
                                if (string.IsNullOrEmpty(owner.objDTtransfer.Rows[i]["Plugin"].ToString()))
                                {
                                    sPlugin = "";
                                }
                                else
                                    sPlugin = owner.objDTtransfer.Rows[i]["Plugin"].ToString();
                            }
                            catch (Exception ex)
                            {
                                sPlugin = "";
                            }
                            // A positive LPathID means the original path is looked up in the
                            // long-path store of the main catalog, through MDB or SQL depending on
                            // DBType, instead of taken from the Filename column.
                            intLPathID = Convert.ToInt64(owner.objDTtransfer.Rows[i]["LPathID"].ToString());
                            if (intLPathID > 0)
                            {
                                if (owner.DBType == 0)
                                {
                                    sorgFilePath = owner.ST_GetFileName_256_MDB(sTransConnStr, intLPathID);
                                }
                                else
                                {
                                    sorgFilePath = owner.ST_GetFileName_256_SQL(intLPathID);
                                }
                            }
                            if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                            {
                                WriteLogFile("StartTransfer(" + intFileID + ") --> Step 9", 0, 1);
                                WriteLogFile("StartTransfer(" + intFileID + ") --> Before split", 0, 1);
                            }
                            // The override forces stage "5". That sets bRetryInteg for the first
                            // upload attempt of the item, or of each split part.
                            if (owner.ST_OverrideNGTransfer)
                                sProcessStage = "5";

                            // bRetryInteg is assigned for every item from ProcessStage, so it
                            // never carries over from a previous item.
                            if (sProcessStage == "5")
                                bRetryInteg = true;
                            else
                                bRetryInteg = false;
                            // sOrgFileName appears only in split log lines. strSplitPath is the
                            // folder holding the parts and is removed after the catalog insert.
                            string sOrgFileName = "";
                            string strSplitPath = string.Empty;
                            // The Split column chooses between uploading separate parts and
                            // uploading one file. A DBNull value makes Convert.ToBoolean throw
                            // into the outer catch, which ends the loop.
                            if (Convert.ToBoolean(owner.objDTtransfer.Rows[i]["Split"]))
                            {
                                // Sum of the part sizes uploaded in this call.
                                long totCompSize = 0;
                                // Set on the owner and not cleared in this method. The cancel
                                // check after the parts loop requires it.
                                owner.bSplit = true;
                                if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                                {
                                    WriteLogFile("StartTransfer(" + intFileID + "). --> 4.2", 0, 1);
                                    WriteLogFile("StartTransfer(" + intFileID + ") --> bSplit : " + owner.bSplit, 0, 1);
                                }
                                string sDestFileName_Split = string.Empty;
                                // Size of the current part, taken from the local file.
                                long lngSplitCompSize = 0;
                                // Number of parts completed in this call. The catalog insert waits
                                // until it equals the number of pending parts loaded.
                                long lngSplitFilesDone = 0;
                                // Server names of the parts uploaded in this call. If a cancel
                                // arrives partway through the item, these are deleted from the
                                // server.
                                List<string> listOfFiles = new List<string>();
                                string sTempPath = string.Empty;
                                try
                                {                                    
                                    if (owner.IsSQLTempDatabase)
                                        CatID = Convert.ToInt64(owner.objDTtransfer.Rows[i]["ID"]);
                                    else
                                        CatID = Convert.ToInt64(owner.objDTtransfer.Rows[i]["CatID"]);
                                    // Only parts whose status is not '3' are loaded, so parts
                                    // finished in an earlier call are left out. Example: 5 parts
                                    // with 2 already marked '3' load 3 rows, and the catalog step
                                    // then waits for 3 completions.
                                    string qrySplt = "SELECT * from [Split] Where [status] <> '3' AND [CatID]= " + CatID + "";
                                    if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                                        WriteLogFile("StartTransfer(" + intFileID + ") --> SQL : " + qrySplt, 0, 1);
                                    // Loaded from the SQL temp database through the connection
                                    // string stored on the owner, or from the Jet file named by
                                    // SR_TempDBLocation and SR_TempDBName.
                                    if (owner.IsSQLTempDatabase)
                                        dtSplt = owner.GetData_TempSQL(owner.ActiveSQLTempDBConnString, qrySplt, "Split");
                                    else
                                        dtSplt = owner.GetData_MDB(owner.SR_TempDBLocation, owner.SR_TempDBName, qrySplt, "Split");
                                    if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                                    {
                                        WriteLogFile("StartTransfer(" + intFileID + ") => Transfer Split Data : CatID " + CatID, 0, 1);
                                        WriteLogFile("StartTransfer(" + intFileID + ") => Transfer Split Data : QUERY " + qrySplt, 0, 1);
                                        WriteLogFile("StartTransfer(" + intFileID + ") => Transfer Split Data : SR_TempDBLocation  " + owner.SR_TempDBLocation, 0, 1);
                                        WriteLogFile("StartTransfer(" + intFileID + ") => Transfer Split Data : SR_TempDBName  " + owner.SR_TempDBName, 0, 1);
                                    }
                                    if (owner.strNpLog == "MST")
                                    {
                                        WriteLogFile("StartTransfer(" + intFileID + ") => Transfer Split Data : CatID " + CatID, 0, 1, intFileID, sTfrSubFolder);
                                        WriteLogFile("StartTransfer(" + intFileID + ") => Transfer Split Data : QUERY " + qrySplt, 0, 1, intFileID, sTfrSubFolder);
                                        WriteLogFile("StartTransfer(" + intFileID + ") => Transfer Split Data : SR_TempDBLocation  " + owner.SR_TempDBLocation, 0, 1, intFileID, sTfrSubFolder);
                                        WriteLogFile("StartTransfer(" + intFileID + ") => Transfer Split Data : SR_TempDBName  " + owner.SR_TempDBName, 0, 1, intFileID, sTfrSubFolder);
                                    }
                                    // With no pending parts, the else branch continues with the
                                    // next queue item. The finally block still clears dtSplt and
                                    // listOfFiles.
                                    if (dtSplt != null && dtSplt.Rows.Count > 0)
                                    {
                                        // strSplitPath is the first part's SplitName cut at its
                                        // last backslash: "C:\sp\a\f.001" gives "C:\sp\a". A name
                                        // with no backslash makes LastIndexOf return -1, so
                                        // Substring throws. The split catch logs that and moves on
                                        // to the next queue item.
                                        strSplitPath = dtSplt.Rows[0]["SplitName"].ToString();
                                        if (!string.IsNullOrEmpty(strSplitPath))
                                        {
                                            strSplitPath = strSplitPath.Substring(0, strSplitPath.LastIndexOf(@"\"));
                                            if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                                                WriteLogFile("[splittemp] " + strSplitPath, 0, 1);
                                        }
                                        // Parts are uploaded in table order. Any goto Next inside
                                        // leaves both this loop and the item, and the finally
                                        // block runs on the way out.
                                        for (int j = 0; j < dtSplt.Rows.Count; j++)
                                        {
                                            int iSplitCounter = 0;
                                            // Cancel before a part. Besides the temp-database
                                            // update, every part already uploaded in this call is
                                            // deleted from the server. The deletes run only when
                                            // the update succeeded, each in its own try so one
                                            // failure does not stop the rest. break leaves the
                                            // parts loop, and the check after that loop then
                                            // breaks the queue loop.
                                            if (owner.BackupProgressStatus == "Cancel")
                                            {
                                                if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                                                    WriteLogFile("StartTransfer(" + intFileID + ") => Split Cancel Backup..", 0, 1);
                                                i = 0;
                                                owner.objDTtransfer = null;
                                                if (owner.IsSQLTempDatabase)
                                                {
                                                    bool update;
                                                    update = owner.UpdateDBTemp_SQL(owner.SQLBTempConnString, true);
                                                    if (update)
                                                    {
                                                        WriteLogFile("StartTransfer(1) => Revert the deleted files in Server Location", 0, 1);
                                                        foreach (var file in listOfFiles)
                                                        {
                                                            try
                                                            {
                                                                if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                                                                    WriteLogFile("StartTransfer(" + intFileID + ") => Split Cancel Backup.." + file.ToString(), 0, 1);
                                                                if (ftp.Connected)
                                                                {
                                                                    // The server path of a part is AppendFS of the FTP
                                                                    // root and the subfolder, followed by the part's
                                                                    // store name.
                                                                    ftp.Delete(SessionTransferLibrary.AppendFS(owner.sFTPDirectory, sTfrSubFolder) + file); //delete file in Server
                                                                    if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                                                                        WriteLogFile("StartTransfer(" + intFileID + ") => Split Cancel Backup.. Deleting File from Server" + file.ToString(), 0, 1);
                                                                }
                                                                else
                                                                {
                                                                    // When the socket has dropped, Session_ConnectHSFTP
                                                                    // is tried once, and the delete happens only if it
                                                                    // reports success.
                                                                    if (owner.Session_ConnectHSFTP(ftp, "StartTransfer(1)"))
                                                                    {
                                                                        ftp.Delete(SessionTransferLibrary.AppendFS(owner.sFTPDirectory, sTfrSubFolder) + file); //delete file in Server
                                                                    }
                                                                }
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1);
                                                            }
                                                        }
                                                        // Completed is set once the update has succeeded and
                                                        // every delete has been attempted, whatever the
                                                        // deletes returned.
                                                        owner.ST_TransferStatus = "Completed";
                                                    }
                                                }
                                                else
                                                {
                                                    bool update;
                                                    update = owner.UpdateDBTemp_MDB(owner.ST_DBTempConnString, true);
                                                    if (update)
                                                    {
                                                        WriteLogFile("StartTransfer(2) => Revert the deleted files in Server Location", 0, 1);
                                                        foreach (var file in listOfFiles)
                                                        {
                                                            try
                                                            {
                                                                if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                                                                    WriteLogFile("StartTransfer(" + intFileID + ") => Split Cancel Backup.." + file.ToString(), 0, 1);

                                                                if (ftp.Connected)
                                                                {
                                                                    ftp.Delete(SessionTransferLibrary.AppendFS(owner.sFTPDirectory, sTfrSubFolder) + file); //delete file in Server
                                                                    if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                                                                        WriteLogFile("StartTransfer(" + intFileID + ") => Split Cancel Backup.. Deleting File from Server" + file.ToString(), 3, 1);
                                                                }
                                                                else
                                                                {
                                                                    if (owner.Session_ConnectHSFTP(ftp, "StartTransfer(2)"))
                                                                    {
                                                                        ftp.Delete(SessionTransferLibrary.AppendFS(owner.sFTPDirectory, sTfrSubFolder) + file); //delete file in Server
                                                                    }
                                                                }
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1);
                                                            }
                                                        }
                                                        owner.ST_TransferStatus = "Completed";
                                                    }
                                                }
                                                break;
                                            }
                                            // Local path of this part, in the same temp subfolder
                                            // as the item. sTempPath holds just that folder.
                                            string sSourcePath_Split = SessionTransferLibrary.AppendBS(owner.SR_TemPath) + SessionTransferLibrary.AppendBS(sTfrSubFolder) + dtSplt.Rows[j]["Storename"].ToString();
                                            sTempPath = SessionTransferLibrary.AppendBS(owner.SR_TemPath) + SessionTransferLibrary.AppendBS(sTfrSubFolder);
                                            if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                                            {
                                                WriteLogFile("StartTransfer(" + intFileID + ") => Transfer Split Data : [SplitID] " + dtSplt.Rows[j]["SplitID"].ToString(), 0, 1);
                                                WriteLogFile("StartTransfer(" + intFileID + ") => Transfer Split Data : [CatID] " + dtSplt.Rows[j]["CatID"].ToString(), 0, 1);
                                                WriteLogFile("StartTransfer(" + intFileID + ") => Transfer Split Data : [StoreName] " + dtSplt.Rows[j]["Storename"].ToString(), 0, 1);
                                                WriteLogFile("StartTransfer(" + intFileID + ") => Transfer Split Data : [SplitName] " + dtSplt.Rows[j]["SplitName"].ToString(), 0, 1);
                                                WriteLogFile("StartTransfer(" + intFileID + ") => Transfer Split Data : [SplitSize] " + dtSplt.Rows[j]["SplitSize"].ToString(), 0, 1);
                                                WriteLogFile("StartTransfer(" + intFileID + ") => Transfer Split Data : [CreatedDate] " + dtSplt.Rows[j]["CreatedDate"].ToString(), 0, 1);
                                                WriteLogFile("StartTransfer(" + intFileID + ") => Transfer Split Data : [Createdname] " + SessionTransferLibrary.AppendBS(owner.SR_TemPath) + SessionTransferLibrary.AppendBS(sTfrSubFolder) + dtSplt.Rows[j]["Storename"].ToString(), 0, 1);
                                            }
                                            if (owner.strNpLog == "MST")
                                            {
                                                WriteLogFile("StartTransfer(" + intFileID + ") => Transfer Split Data : [SplitID] " + dtSplt.Rows[j]["SplitID"].ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                WriteLogFile("StartTransfer(" + intFileID + ") => Transfer Split Data : [CatID] " + dtSplt.Rows[j]["CatID"].ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                WriteLogFile("StartTransfer(" + intFileID + ") => Transfer Split Data : [StoreName] " + dtSplt.Rows[j]["Storename"].ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                WriteLogFile("StartTransfer(" + intFileID + ") => Transfer Split Data : [SplitName] " + dtSplt.Rows[j]["SplitName"].ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                WriteLogFile("StartTransfer(" + intFileID + ") => Transfer Split Data : [SplitSize] " + dtSplt.Rows[j]["SplitSize"].ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                WriteLogFile("StartTransfer(" + intFileID + ") => Transfer Split Data : [CreatedDate] " + dtSplt.Rows[j]["CreatedDate"].ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                WriteLogFile("StartTransfer(" + intFileID + ") => Transfer Split Data : [Createdname] " + SessionTransferLibrary.AppendBS(owner.SR_TemPath) + SessionTransferLibrary.AppendBS(sTfrSubFolder) + dtSplt.Rows[j]["Storename"].ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                WriteLogFile("StartTransfer() Checking source File => source : " + sSourcePath_Split, 0, 1);
                                            }
                                            // A part that is not cached locally stops the item.
                                            // The else branch logs "NE" and jumps to Next, so no
                                            // catalog rows are written for the item in this call.
                                            if (System.IO.File.Exists(sSourcePath_Split))
                                            {
                                                // new never returns null, so the English text is
                                                // chosen only when sCulturePath is empty or the
                                                // culture is "English US". Otherwise the text comes
                                                // from key sTransferProgress2 of section
                                                // frmZalroVel, defaulting to "Transferring". The
                                                // size shown is the whole item's OrigSize, not the
                                                // part's size.
                                                owner.ini_Culture = new INIFile(owner.sCulturePath);
                                                if (owner.ini_Culture == null || string.IsNullOrEmpty(owner.sCulturePath))
                                                    owner.sTransferProgress = "Transferring (" + FileSize(lngTraOrigSize) + ")";
                                                else
                                                {
                                                    if (owner.sCulture != "English US")
                                                        owner.sTransferProgress = owner.sTransferProgress = owner.ini_Culture.IniReadValue("frmZalroVel", "sTransferProgress2", "Transferring") + " (" + FileSize(lngTraOrigSize) + ")";
                                                    else
                                                        owner.sTransferProgress = "Transferring (" + FileSize(lngTraOrigSize) + ")";
                                                }
                                                // BCTransfer.ini under MDBPath is removed before
                                                // every upload; any error from the delete is
                                                // ignored.
                                                try { System.IO.File.Delete(SessionTransferLibrary.AppendBS(owner.MDBPath) + "BCTransfer.ini"); } catch { }
                                                System.IO.FileInfo fileInfo = new System.IO.FileInfo(sSourcePath_Split);
                                                // The file was just found, so the size normally
                                                // comes from disk. The SplitSize column is used only
                                                // if the file vanished between the two checks.
                                                lngSplitCompSize = (fileInfo.Exists == true) ? fileInfo.Length : Convert.ToInt64(dtSplt.Rows[j]["SplitSize"]);
                                                // The log name of a part is the original path plus
                                                // the part's extension. "C:\d\r.pdf" with SplitName
                                                // "C:\sp\r.001" gives "C:\d\r.pdf.001".
                                                sOrgFileName = sorgFilePath + System.IO.Path.GetExtension(dtSplt.Rows[j]["SplitName"].ToString()); //SplitName
                                                // Upload of one part. The part size is passed both
                                                // as the prepared size and as the original size,
                                                // with bRetryInteg as the retry flag. A false result
                                                // goes to the else branch much further down.
                                                if (owner.Session_FileTransfer(ftp, intFileID, sSourcePath_Split, sTfrSubFolder, dtSplt.Rows[j]["Storename"].ToString(), sorgFilePath, lngSplitCompSize, bRetryInteg, lngSplitCompSize))
                                                {
                                                    if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                                                    {
                                                        int counters = j + 1;
                                                        WriteLogFile("StartTransfer(" + intFileID + ") => Counters [J+1] " + counters, 0, 1);
                                                        WriteLogFile("StartTransfer(" + intFileID + ") => Counters [J+1] " + dtSplt.Rows.Count, 0, 1);
                                                        WriteLogFile("StartTransfer(" + intFileID + ") => source : " + sSourcePath_Split.ToString(), 0, 1);
                                                        WriteLogFile("StartTransfer(" + intFileID + ") => sTfrSubFolder : " + sTfrSubFolder.ToString(), 0, 1);
                                                        WriteLogFile("StartTransfer(" + intFileID + ") => Storename : " + dtSplt.Rows[j]["Storename"].ToString(), 0, 1);
                                                        WriteLogFile("StartTransfer(" + intFileID + ") => sorgFilePath : " + sorgFilePath.ToString(), 0, 1);
                                                        WriteLogFile("StartTransfer(" + intFileID + ") => lngSplitCompSize : " + lngSplitCompSize.ToString(), 0, 1);
                                                        WriteLogFile("StartTransfer(" + intFileID + ") => bRetryInteg : " + bRetryInteg.ToString(), 0, 1);
                                                        WriteLogFile("StartTransfer(" + intFileID + ") => lngTraOrigSize : " + lngTraOrigSize.ToString(), 0, 1);
                                                    }
                                                    if (owner.strNpLog == "MST")
                                                    {
                                                        int counters = j + 1;
                                                        WriteLogFile("StartTransfer(" + intFileID + ") => Counters [J+1] " + counters, 0, 1, intFileID, sTfrSubFolder);
                                                        WriteLogFile("StartTransfer(" + intFileID + ") => Counters [J+1] " + dtSplt.Rows.Count, 0, 1, intFileID, sTfrSubFolder);
                                                        WriteLogFile("StartTransfer(" + intFileID + ") => source : " + sSourcePath_Split.ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                        WriteLogFile("StartTransfer(" + intFileID + ") => sTfrSubFolder : " + sTfrSubFolder.ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                        WriteLogFile("StartTransfer(" + intFileID + ") => Storename : " + dtSplt.Rows[j]["Storename"].ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                        WriteLogFile("StartTransfer(" + intFileID + ") => sorgFilePath : " + sorgFilePath.ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                        WriteLogFile("StartTransfer(" + intFileID + ") => lngSplitCompSize : " + lngSplitCompSize.ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                        WriteLogFile("StartTransfer(" + intFileID + ") => bRetryInteg : " + bRetryInteg.ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                        WriteLogFile("StartTransfer(" + intFileID + ") => lngTraOrigSize : " + lngTraOrigSize.ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                    }
                                                    // Recorded only after a successful upload, so a
                                                    // later cancel deletes exactly these parts from the
                                                    // server.
                                                    totCompSize += lngSplitCompSize;
                                                    listOfFiles.Add(dtSplt.Rows[j]["Storename"].ToString());
                                                    if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                                                        WriteLogFile("StartTransfer(" + intFileID + ") => Start Transfer SplitModule File Transferred Sucessfully..." + sSourcePath_Split, 0, 1);
                                                    // Cancel after this part. The rollback is the same
                                                    // as before a part, and the part just uploaded is
                                                    // already in listOfFiles, so it is deleted from the
                                                    // server too.
                                                    if (owner.BackupProgressStatus == "Cancel")
                                                    {
                                                        if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                                                            WriteLogFile("StartTransfer(" + intFileID + ") => Split Cancel Backup..", 0, 1);
                                                        i = 0;
                                                        owner.objDTtransfer = null;
                                                        if (owner.IsSQLTempDatabase)
                                                        {
                                                           bool update;
                                                           update = owner.UpdateDBTemp_SQL(owner.SQLBTempConnString, true);
                                                            if (update)
                                                            {
                                                                WriteLogFile("StartTransfer(3) => Revert the deleted files in Server Location", 0, 1);
                                                                foreach (var file in listOfFiles)
                                                                {
                                                                    try
                                                                    {
                                                                        if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                                                                            WriteLogFile("StartTransfer(" + intFileID + ") => Split Cancel Backup.." + file.ToString(), 0, 1);
                                                                        if (ftp.Connected)
                                                                        {
                                                                            ftp.Delete(SessionTransferLibrary.AppendFS(owner.sFTPDirectory, sTfrSubFolder) + file); //delete file in Server
                                                                            if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                                                                                WriteLogFile("StartTransfer(" + intFileID + ") => Split Cancel Backup.. Deleting File from Server" + file.ToString(), 0, 1);
                                                                        }
                                                                        else
                                                                        {
                                                                            if (owner.Session_ConnectHSFTP(ftp, "StartTransfer(3)"))
                                                                            {
                                                                                ftp.Delete(SessionTransferLibrary.AppendFS(owner.sFTPDirectory, sTfrSubFolder) + file); //delete file in Server
                                                                            }
                                                                        }
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1);
                                                                    }
                                                                }
                                                                owner.ST_TransferStatus = "Completed";
                                                            }
                                                        }
                                                        else
                                                        {
                                                            bool update;
                                                            update = owner.UpdateDBTemp_MDB(owner.ST_DBTempConnString, true);
                                                            if (update)
                                                            {
                                                                WriteLogFile("StartTransfer(4) => Revert the deleted files in Server Location", 0, 1);
                                                                foreach (var file in listOfFiles)
                                                                {
                                                                    try
                                                                    {
                                                                        if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                                                                            WriteLogFile("StartTransfer(" + intFileID + ") => Split Cancel Backup.." + file.ToString(), 3, 1);
                                                                        if (ftp.Connected)
                                                                        {
                                                                            ftp.Delete(SessionTransferLibrary.AppendFS(owner.sFTPDirectory, sTfrSubFolder) + file); //delete file in Server
                                                                            if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                                                                                WriteLogFile("StartTransfer(" + intFileID + ") => Split Cancel Backup.. Deleting File from Server" + file.ToString(), 3, 1);
                                                                        }
                                                                        else
                                                                        {
                                                                            if (owner.Session_ConnectHSFTP(ftp, "StartTransfer(4)"))
                                                                            {
                                                                                ftp.Delete(SessionTransferLibrary.AppendFS(owner.sFTPDirectory, sTfrSubFolder) + file); //delete file in Server
                                                                            }
                                                                        }
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1);
                                                                    }
                                                                }
                                                                owner.ST_TransferStatus = "Completed";
                                                            }
                                                        }
                                                        break;
                                                    }
                                                    else if (owner.BackupProgressStatus == "Pause")
                                                    {
                                                        // Pause at this point only reassigns the same row
                                                        // index. The part goes on to verification without
                                                        // waiting.
                                                        i = currentOperation.dtID;
                                                    }
                                                    // With server verification on, the part's server
                                                    // size must equal its local size. On a mismatch a
                                                    // second Session_VerifyServer call is made, with the
                                                    // item's StoreName and the ID arguments in the other
                                                    // order, and its value replaces the first.
                                                    if (owner.ST_VerifyFileinServer)
                                                    {
                                                        sDestFileName_Split = dtSplt.Rows[j]["Storename"].ToString();
                                                        long verServerfile_split = 0;
                                                        verServerfile_split = owner.Session_VerifyServer(ftp, SessionTransferLibrary.AppendFS(owner.sFTPDirectory, sTfrSubFolder) + sDestFileName_Split, intFileID, 0);
                                                        if (verServerfile_split != lngSplitCompSize)
                                                        {
                                                            if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                                                                WriteLogFile("StartTransfer(" + intFileID + ") Recheck(S)--> lngFileSize: " + verServerfile_split + " - " + lngSplitCompSize, 0, 1);
                                                            verServerfile_split = owner.Session_VerifyServer(ftp, SessionTransferLibrary.AppendFS(owner.sFTPDirectory, sTfrSubFolder) + sDestFileName, 0, intFileID);
                                                        }
                                                        if (verServerfile_split != lngSplitCompSize)
                                                        {
                                                            if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                                                            {
                                                                WriteLogFile("StartTransfer(" + intFileID + ") => Start Transfer SplitModule File Size [sDestFileName_Split] ..." + sDestFileName_Split.ToString(), 0, 1);
                                                                WriteLogFile("StartTransfer(" + intFileID + ") => Start Transfer SplitModule File Size [sDestFileName] ..." + sDestFileName.ToString(), 0, 1);
                                                                WriteLogFile("StartTransfer(" + intFileID + ") => Start Transfer SplitModule File Size [lngFileSize] ..." + verServerfile_split.ToString(), 0, 1);
                                                                WriteLogFile("StartTransfer(" + intFileID + ") => Start Transfer SplitModule File Size [lngSplitCompSize] ..." + lngSplitCompSize.ToString(), 0, 1);
                                                            }
                                                            if (owner.strNpLog == "MST")
                                                            {
                                                                WriteLogFile("StartTransfer(" + intFileID + ") => Start Transfer SplitModule File Size [sDestFileName_Split] ..." + sDestFileName_Split.ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                                WriteLogFile("StartTransfer(" + intFileID + ") => Start Transfer SplitModule File Size [sDestFileName] ..." + sDestFileName.ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                                WriteLogFile("StartTransfer(" + intFileID + ") => Start Transfer SplitModule File Size [lngFileSize] ..." + verServerfile_split.ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                                WriteLogFile("StartTransfer(" + intFileID + ") => Start Transfer SplitModule File Size [lngSplitCompSize] ..." + lngSplitCompSize.ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                            }
                                                            // If owner.Ftpsessions is gone, the shared table and
                                                            // the connection flag are dropped and the whole
                                                            // method returns.
                                                            if (owner.Ftpsessions == null)
                                                            {
                                                                owner.objDTtransfer = null;
                                                                owner.isExistingFTPConn = false;
                                                                return;
                                                            }
                                                            // Only a server copy larger than the local part is
                                                            // deleted before the re-upload. A smaller copy is
                                                            // left for Session_FileTransfer to deal with.
                                                            if (verServerfile_split > lngSplitCompSize)
                                                            {
                                                                try
                                                                {
                                                                    if (ftp.Connected)
                                                                    {
                                                                        ftp.Delete(SessionTransferLibrary.AppendFS(owner.sFTPDirectory, sTfrSubFolder) + sDestFileName_Split); //delete file in Server
                                                                    }
                                                                    else
                                                                    {
                                                                        if (owner.Session_ConnectHSFTP(ftp, "StartTransfer(5)"))
                                                                            ftp.Delete(SessionTransferLibrary.AppendFS(owner.sFTPDirectory, sTfrSubFolder) + sDestFileName_Split); //delete file in Server
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1);
                                                                }
                                                            }
                                                            if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                                                                WriteLogFile("StartTransfer(" + intFileID + ") => StartTransfer(). --> Retry filetransfer...", 0, 1);
                                                            if (owner.strNpLog == "MST")
                                                            {
                                                                WriteLogFile("StartTransfer(" + intFileID + ") => StartTransfer(). --> Retry filetransfer...", 0, 1, intFileID, sTfrSubFolder);
                                                            }
                                                            bool bRetrysplt = true;
                                                            // for split it prevent retry process to avoid maximum retry throw split process...
                                                            bRetrysplt = false;
                                                            // One re-upload with the retry flag false, followed
                                                            // by the same two size queries. A remaining
                                                            // mismatch, or a failed re-upload, skips to Next, so
                                                            // the item gets no catalog rows in this call.
                                                            if (owner.Session_FileTransfer(ftp, intFileID, sSourcePath_Split, sTfrSubFolder, dtSplt.Rows[j]["Storename"].ToString(), sorgFilePath, lngSplitCompSize, bRetrysplt, lngSplitCompSize))
                                                            {
                                                                verServerfile_split = owner.Session_VerifyServer(ftp, SessionTransferLibrary.AppendFS(owner.sFTPDirectory, sTfrSubFolder) + sDestFileName_Split, intFileID, 0);
                                                                if (verServerfile_split != lngSplitCompSize)
                                                                {
                                                                    if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                                                                        WriteLogFile("StartTransfer(" + intFileID + ") Recheck(S)--> lngFileSize: " + verServerfile_split + " - " + lngSplitCompSize, 0, 1);
                                                                    verServerfile_split = owner.Session_VerifyServer(ftp, SessionTransferLibrary.AppendFS(owner.sFTPDirectory, sTfrSubFolder) + sDestFileName, 0, intFileID);
                                                                }
                                                                if (verServerfile_split != lngSplitCompSize)
                                                                {
                                                                    if (owner.Ftpsessions == null)
                                                                    {
                                                                        owner.objDTtransfer = null;
                                                                        owner.isExistingFTPConn = false;
                                                                        return;
                                                                    }
                                                                    goto Next;
                                                                }
                                                                // The part is accepted. Its cached file is removed
                                                                // with Delimon's Delete, whose bool result only
                                                                // controls the log line; exceptions are ignored.
                                                                owner.IsFileTransferred = true;
                                                                try
                                                                {
                                                                    if (Delimon.Win32.IO.File.Delete(sSourcePath_Split))
                                                                    {
                                                                        WriteLogFile("Split File Deleted from Cache" + sSourcePath_Split, 3, 1);
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                }
                                                                // Counters. The last part, where j + 1 equals the
                                                                // row count (which covers the single-part case),
                                                                // counts the whole item with its original and
                                                                // prepared sizes. Earlier parts only add their own
                                                                // size to FTPBytesTransferred. With 3 parts, parts 1
                                                                // and 2 add bytes and part 3 increments the file
                                                                // count.
                                                                if (dtSplt.Rows.Count == 1)
                                                                {
                                                                    owner.IncrementFilesTransferred(lngTraOrigSize, lngTraPrepSize);
                                                                }
                                                                else if ((j + 1) == dtSplt.Rows.Count)
                                                                {
                                                                    owner.IncrementFilesTransferred(lngTraOrigSize, lngTraPrepSize);
                                                                }
                                                                else
                                                                {
                                                                    owner.FTPBytesTransferred = owner.FTPBytesTransferred + lngSplitCompSize;
                                                                }
                                                                // The item row is marked after every part, so the
                                                                // values written for the last part remain. Those
                                                                // values are ProcessStage "4", Status 3 with a
                                                                // BBCatID or 2 without, and the cloud file IDs.
                                                                owner.objDTtransfer.Rows[i]["ProcessStage"] = "4";
                                                                if (lngBBCatID > 0)
                                                                {
                                                                    owner.objDTtransfer.Rows[i]["Status"] = 3;
                                                                }
                                                                else
                                                                {
                                                                    owner.objDTtransfer.Rows[i]["Status"] = 2;
                                                                }
                                                                // GoogleDriveFileID and OneDriveFileID are static
                                                                // fields shared by every instance; their current
                                                                // values are copied into the row.
                                                                owner.objDTtransfer.Rows[i]["GoogleDriveFileID"] = SessionTransferLibrary.GoogleDriveFileID;
                                                                owner.objDTtransfer.Rows[i]["OneDriveFileID"] = SessionTransferLibrary.OneDriveFileID;
                                                                // In split log lines both the comp size and the orig
                                                                // size shown are the part's size.
                                                                WriteLogFile("STORED as : " + SessionTransferLibrary.AppendBS(sTfrSubFolder) + sDestFileName.ToString() + " - (Comp.Size: " + lngSplitCompSize.ToString() + " Bytes)", 3, 1);
                                                                WriteLogFile("TRANSFERRED : " + sSourcePath.ToString() + " - (Orig.Size: " + lngSplitCompSize + " Bytes)", 3, 1);
                                                                WriteLogFile("STORED SIZE: " + sOrgFileName + " - (Comp.Size: " + lngSplitCompSize + " Bytes)", 2, 0);
                                                                if (owner.IsOneDriveDownloadFile)
                                                                    WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFileName + " - (Orig.Size: " + lngSplitCompSize + " Bytes)" + owner.sOneDriveDownloadFileText, 1, 0);
                                                                else
                                                                    WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFileName + " - (Orig.Size: " + lngSplitCompSize + " Bytes)", 1, 0);
                                                                WriteLogFile("Trans.Size : " + verServerfile_split, 3, 1);
                                                                WriteLogFile("File Transferred - [F.ID] = " + intFileID + " - [FileName] = " + sorgFilePath + "[" + owner.mlngFilesTransferred + "] - [Size] = " + lngTraOrigSize + " - [P.Stage] = " + sProcessStage, 3, 1);
                                                            }
                                                            else
                                                            {
                                                                goto Next;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Sizes matched on the first check, so the part goes
                                                            // through the same acceptance steps as after a
                                                            // successful retry.
                                                            owner.IsFileTransferred = true;
                                                            try
                                                            {
                                                                if (Delimon.Win32.IO.File.Delete(sSourcePath_Split))
                                                                {
                                                                    WriteLogFile("Split File Deleted from Cache" + sSourcePath_Split, 3, 1);
                                                                }
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                            }
                                                            if (dtSplt.Rows.Count == 1)
                                                            {
                                                                owner.IncrementFilesTransferred(lngTraOrigSize, lngTraPrepSize);
                                                            }
                                                            else if ((j + 1) == dtSplt.Rows.Count)
                                                            {
                                                                owner.IncrementFilesTransferred(lngTraOrigSize, lngTraPrepSize);
                                                            }
                                                            else
                                                            {
                                                                owner.FTPBytesTransferred = owner.FTPBytesTransferred + lngSplitCompSize;
                                                            }
                                                            owner.objDTtransfer.Rows[i]["ProcessStage"] = "4";
                                                            if (lngBBCatID > 0)
                                                            {
                                                                owner.objDTtransfer.Rows[i]["Status"] = 3;
                                                            }
                                                            else
                                                            {
                                                                owner.objDTtransfer.Rows[i]["Status"] = 2;
                                                            }
                                                            owner.objDTtransfer.Rows[i]["GoogleDriveFileID"] = SessionTransferLibrary.GoogleDriveFileID;
                                                            owner.objDTtransfer.Rows[i]["OneDriveFileID"] = SessionTransferLibrary.OneDriveFileID;
                                                            WriteLogFile("STORED as : " + SessionTransferLibrary.AppendBS(sTfrSubFolder) + sDestFileName.ToString() + " - (Comp.Size: " + lngSplitCompSize.ToString() + " Bytes)", 3, 1);
                                                            WriteLogFile("TRANSFERRED : " + sSourcePath.ToString() + " - (Orig.Size: " + lngSplitCompSize + " Bytes)", 3, 1);
                                                            WriteLogFile("STORED SIZE: " + sOrgFileName + " - (Comp.Size: " + lngSplitCompSize + " Bytes)", 2, 0);
                                                            if (owner.IsOneDriveDownloadFile)
                                                                WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFileName + " - (Orig.Size: " + lngSplitCompSize + " Bytes)" + owner.sOneDriveDownloadFileText, 1, 0);
                                                            else
                                                                WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFileName + " - (Orig.Size: " + lngSplitCompSize + " Bytes)", 1, 0);
                                                            WriteLogFile("Trans.Size : " + verServerfile_split, 3, 1);
                                                            WriteLogFile("File Transferred - [F.ID] = " + intFileID + " - [FileName] = " + sorgFilePath + "[" + owner.mlngFilesTransferred + "] - [Size] = " + lngTraOrigSize + " - [P.Stage] = " + sProcessStage, 3, 1);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // With verification off, the part is accepted as
                                                        // soon as the upload reports success. The
                                                        // user-facing line reads TRANSFERRED instead of FILE
                                                        // INTEGRITY VERIFIED.
                                                        owner.IsFileTransferred = true;
                                                        try
                                                        {
                                                            if (Delimon.Win32.IO.File.Delete(sSourcePath_Split))
                                                            {
                                                                WriteLogFile("Split File Deleted from Cache" + sSourcePath_Split, 3, 1);
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                        }
                                                        if (dtSplt.Rows.Count == 1)
                                                        {
                                                            owner.IncrementFilesTransferred(lngTraOrigSize, lngTraPrepSize);
                                                        }
                                                        else if ((j + 1) == dtSplt.Rows.Count)
                                                        {
                                                            owner.IncrementFilesTransferred(lngTraOrigSize, lngTraPrepSize);
                                                        }
                                                        else
                                                        {
                                                            owner.FTPBytesTransferred = owner.FTPBytesTransferred + lngSplitCompSize;
                                                        }
                                                        owner.objDTtransfer.Rows[i]["ProcessStage"] = "4";
                                                        if (lngBBCatID > 0)
                                                        {
                                                            owner.objDTtransfer.Rows[i]["Status"] = 3;
                                                        }
                                                        else
                                                        {
                                                            owner.objDTtransfer.Rows[i]["Status"] = 2;
                                                        }
                                                        owner.objDTtransfer.Rows[i]["GoogleDriveFileID"] = SessionTransferLibrary.GoogleDriveFileID;
                                                        owner.objDTtransfer.Rows[i]["OneDriveFileID"] = SessionTransferLibrary.OneDriveFileID;
                                                        WriteLogFile("STORED as : " + SessionTransferLibrary.AppendBS(sTfrSubFolder) + sDestFileName.ToString() + " - (Comp.Size: " + lngSplitCompSize.ToString() + " Bytes)", 3, 1);
                                                        WriteLogFile("TRANSFERRED : " + sSourcePath.ToString() + " - (Orig.Size: " + lngSplitCompSize + " Bytes)", 3, 1);
                                                        WriteLogFile("STORED SIZE: " + sOrgFileName + " - (Comp.Size: " + lngSplitCompSize + " Bytes)", 2, 0);
                                                        WriteLogFile("TRANSFERRED: " + sOrgFileName + " - (Orig.Size: " + lngSplitCompSize + " Bytes)", 1, 0);
                                                        WriteLogFile("File Transferred - [F.ID] = " + intFileID + " - [FileName] = " + sorgFilePath + "[" + owner.mlngFilesTransferred + "] - [Size] = " + lngTraOrigSize + " - [P.Stage] = " + sProcessStage, 3, 1);
                                                    }
                                                    if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                                                        WriteLogFile("StartTransfer(...) => IsFileTransferred : " + owner.IsFileTransferred.ToString(), 0, 1);
                                                    // Marks the part's temp row with status 3 and the
                                                    // cloud IDs, matched by SplitName with single quotes
                                                    // doubled. The same IDs go into dtSplt so that the
                                                    // SPLIT_DATA inserts carry them.
                                                    if (owner.IsFileTransferred)
                                                    {
                                                        try
                                                        {
                                                            // Counted before the update runs, so a part still
                                                            // counts as done even if the update throws.
                                                            lngSplitFilesDone++;
                                                            string strSplitUpdate = "UPDATE [Split] SET GoogleDriveFileID = '" + SessionTransferLibrary.GoogleDriveFileID.Replace("'", "''") + "',OneDriveFileID='" + SessionTransferLibrary.OneDriveFileID.Replace("'", "''") + "', [Status] = 3 WHERE [SplitName] = '" + dtSplt.Rows[j]["SplitName"].ToString().Replace("'", "''") + "'";
                                                            if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                                                                WriteLogFile("StartTransfer(...) => Query : " + strSplitUpdate, 0, 1);
                                                            dtSplt.Rows[j]["GoogleDriveFileID"] = SessionTransferLibrary.GoogleDriveFileID;
                                                            dtSplt.Rows[j]["OneDriveFileID"] = SessionTransferLibrary.OneDriveFileID;
                                                            // The update goes to the temp database through
                                                            // Docrudoperation; any exception is swallowed.
                                                            owner.Docrudoperation(sBatchConnStrMDB, strSplitUpdate);
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // A failed part upload while cancel is set. The temp
                                                    // database is updated and the loops end through the
                                                    // check after the parts loop. Parts already on the
                                                    // server are not deleted on this path.
                                                    if (owner.BackupProgressStatus == "Cancel")
                                                    {
                                                        i = 0;
                                                        owner.objDTtransfer = null;
                                                        if (owner.IsSQLTempDatabase)
                                                        {
                                                            bool update;
                                                            update = owner.UpdateDBTemp_SQL(owner.SQLBTempConnString, true);
                                                            if (update)
                                                                owner.ST_TransferStatus = "Completed";
                                                        }
                                                        else
                                                        {
                                                            bool update;
                                                            update = owner.UpdateDBTemp_MDB(owner.ST_DBTempConnString, true);
                                                            if (update)
                                                                owner.ST_TransferStatus = "Completed";
                                                        }
                                                        break;
                                                    }
                                                    else if (owner.BackupProgressStatus == "Pause")
                                                    {
                                                        i = i - 1;
                                                    }
                                                    // Any other failed part skips the rest of the item;
                                                    // the item is not queued again in this method.
                                                    goto Next;
                                                }
                                                long lngSplitRowsInserted = 0;
                                                // Runs inside the parts loop, but only once the done
                                                // count reaches the row count, that is, after the
                                                // last pending part. Any earlier failure has already
                                                // jumped to Next, so a partly uploaded item gets no
                                                // catalog entry in this call.
                                                if (lngSplitFilesDone == dtSplt.Rows.Count)
                                                {
                                                    if (owner.DBType == 0)
                                                    {
                                                        // The primary catalog insert sets owner.catID, which
                                                        // every SPLIT_DATA row then references.
                                                        if (owner.InsertPrimaryCatalogforServerTransfer_MDB(sTransConnStr, i))
                                                        {
                                                            // One SPLIT_DATA row per loaded part, each
                                                            // referencing owner.catID. Every value is quoted
                                                            // with its single quotes doubled, and successful
                                                            // inserts are counted.
                                                            for (int k = 0; k < dtSplt.Rows.Count; k++)
                                                            {
                                                                string strSplitInsert = "INSERT INTO [SPLIT_DATA] (CatID,SplitName,StoreName,SplitSize,SplitType,CreatedDate,GoogleDriveFileID,OneDriveFileID) VALUES (";
                                                                strSplitInsert = strSplitInsert + "'" + owner.catID + "','" + dtSplt.Rows[k]["SplitName"].ToString().Replace("'", "''") + "','" + dtSplt.Rows[k]["StoreName"].ToString().Replace("'", "''") + "','" + dtSplt.Rows[k]["SplitSize"].ToString().Replace("'", "''") + "','" + dtSplt.Rows[k]["SplitType"].ToString().Replace("'", "''") + "','" + dtSplt.Rows[k]["CreatedDate"].ToString().Replace("'", "''") + "','" + dtSplt.Rows[k]["GoogleDriveFileID"].ToString().Replace("'", "''") + "','" + dtSplt.Rows[k]["OneDriveFileID"].ToString().Replace("'", "''") + "')";
                                                                if (owner.Docrudoperation(sTransConnStr, strSplitInsert))
                                                                    lngSplitRowsInserted++;
                                                            }
                                                            // Reset so that a later item cannot reuse this
                                                            // catalog ID.
                                                            owner.catID = 0;
                                                            try
                                                            {
                                                                // Delimon's non-recursive delete is tried first. If
                                                                // it reports false, the folder is deleted
                                                                // recursively. Exceptions are swallowed.
                                                                if (!Delimon.Win32.IO.Directory.Delete(strSplitPath))
                                                                    Delimon.Win32.IO.Directory.Delete(strSplitPath, true);
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                            }
                                                            // The archive bit of the original file is reset only
                                                            // for a transferred item that is not a plugin item
                                                            // and has no BBOrigName.
                                                            if (!string.IsNullOrEmpty(sSourcePath))
                                                            {
                                                                if (owner.IsFileTransferred)
                                                                {
                                                                    if (!IsPluginFile)
                                                                    {
                                                                        if (string.IsNullOrEmpty(sBBOrigName))
                                                                        {
                                                                            owner.ResetArchieveBit(sorgFilePath);
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            // The unsplit cached copy, if any, is removed. A
                                                            // failure is logged with the path and does not stop
                                                            // the remaining steps.
                                                            try
                                                            {
                                                                if (System.IO.File.Exists(sSourcePath))
                                                                {
                                                                    System.IO.File.Delete(sSourcePath);
                                                                }
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                WriteLogFile("Excp(StartTransfer(File.Exists)). Ex -- " + ex.Message.ToString(), 0, 1);
                                                                WriteLogFile("StartTransfer(). -- sSourcePath : " + sSourcePath.ToString(), 0, 1);
                                                            }
                                                            // Patch bookkeeping, skipped for "Exchange Server"
                                                            // items. The first owner.objDTpatch row whose
                                                            // SplitId equals the Filename value supplies the
                                                            // patch values. A LastBaseName of "INS", in any
                                                            // letter case, inserts a patch row; anything else
                                                            // updates one, and with no matching row the defaults
                                                            // go to the update.
                                                            if (owner.ST_BitBackup && sPlugin != "Exchange Server")
                                                            {
                                                                #region... BIT IDENTIFICATION ...
                                                                string sBasePatchName1 = "";
                                                                string slaseBaseName1 = "";
                                                                int iPatchCount1 = 0;
                                                                int iPatchStatus1 = 0;
                                                                EnumerableRowCollection<DataRow> queryBitPatchName = owner.objDTpatch.AsEnumerable().Where(x => x["SplitId"].ToString() == sFilePathforBitBackup);
                                                                if (queryBitPatchName != null && queryBitPatchName.Any())
                                                                {
                                                                    // Any() is checked first because CopyToDataTable
                                                                    // throws on an empty sequence. A DBNull PatchCount
                                                                    // or PatchStatus makes Convert.ToInt32 throw.
                                                                    DataTable dt = queryBitPatchName.CopyToDataTable();
                                                                    if (dt != null && dt.Rows.Count > 0)
                                                                    {
                                                                        sBasePatchName1 = Convert.ToString(dt.Rows[0]["BasePatchName"] ?? "");
                                                                        slaseBaseName1 = Convert.ToString(dt.Rows[0]["LastBaseName"] ?? "");
                                                                        iPatchCount1 = Convert.ToInt32(dt.Rows[0]["PatchCount"] ?? "0");
                                                                        iPatchStatus1 = Convert.ToInt32(dt.Rows[0]["PatchStatus"] ?? "0");
                                                                    }
                                                                }
                                                                if (slaseBaseName1.ToUpper() == "INS")
                                                                    owner.InsertPatch_MDB(sTransConnStr, owner.SetID, sFilePathforBitBackup, Extension, sBasePatchName1, slaseBaseName1, iPatchCount1, iPatchStatus1);
                                                                else
                                                                    owner.UpdatePatch_MDB(sTransConnStr, owner.SetID, sFilePathforBitBackup, Extension, sBasePatchName1, slaseBaseName1, iPatchCount1, iPatchStatus1, sFilePathforBitBackup);
                                                                #endregion
                                                            }
                                                            // The condition holds whenever SR_TempDBName is
                                                            // non-empty, whether or not the file exists. In that
                                                            // case the item's temp catalog entry is cleared.
                                                            if (System.IO.File.Exists(SessionTransferLibrary.AppendBS(owner.SR_TempDBLocation) + owner.SR_TempDBName) || !string.IsNullOrEmpty(owner.SR_TempDBName))
                                                            {
                                                                owner.ClearCatalogTempforServerTransfer_MDB(sBatchConnStrMDB, intFileID, true, false, 0);
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        if (owner.strNpLog == "MST")
                                                        {
                                                            WriteLogFile("StartTransfer (" + intFileID + ") --> sTransConnStr : " + MaskConnectionPassword(sTransConnStr), 0, 1, intFileID, sTfrSubFolder);
                                                            WriteLogFile("StartTransfer (" + intFileID + ") --> i : " + i, 0, 1, intFileID, sTfrSubFolder);
                                                            WriteLogFile("StartTransfer (" + intFileID + ") --> FileName : " + owner.objDTtransfer.Rows[i]["Filename"].ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                            WriteLogFile("StartTransfer (" + intFileID + ") --> File : " + owner.objDTtransfer.Rows[i]["File"].ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                            WriteLogFile("StartTransfer(" + intFileID + ") --> sorgFilePath: " + sorgFilePath, 0, 1, intFileID, sTfrSubFolder);
                                                            WriteLogFile("StartTransfer(" + intFileID + ") --> lngTraPrepSize: " + lngTraPrepSize, 0, 1, intFileID, sTfrSubFolder);
                                                        }
                                                        // For the SQL catalog, a long-path item is recorded
                                                        // with the Filename column value, not the path that
                                                        // was looked up.
                                                        if (intLPathID > 0)
                                                        {
                                                            sorgFilePath = owner.objDTtransfer.Rows[i]["Filename"].ToString();
                                                        }
                                                        // The SPLIT_DATA rows below use owner.catID after
                                                        // this insert succeeds.
                                                        if (owner.InsertPrimaryCatalogforServerTransfer_SQL(sTransConnStr, i, intFileID, sDestFileName, sorgFilePath, sTfrSubFolder, lngTraPrepSize.ToString()))
                                                        {
                                                            // With a SQL temp database, all parts of the item
                                                            // are reloaded regardless of status, so every part
                                                            // gets a SPLIT_DATA row. With a Jet temp database,
                                                            // the pending rows loaded earlier are used instead.
                                                            if (owner.IsSQLTempDatabase)
                                                                CatID = Convert.ToInt64(owner.objDTtransfer.Rows[i]["ID"]);
                                                            string qrySplitAll = "SELECT * from [Split] Where [CatID] = " + CatID;
                                                            if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                                                                WriteLogFile("StartTransfer(" + intFileID + ") --> SQL1 : " + qrySplitAll, 0, 1);
                                                            if (owner.IsSQLTempDatabase)
                                                                dtSplt = owner.GetData_TempSQL(owner.ActiveSQLTempDBConnString, qrySplitAll, "Split");
                                                            for (int k = 0; k < dtSplt.Rows.Count; k++)
                                                            {
                                                                string strSplitInsert = "INSERT INTO [SPLIT_DATA] (CatID,SplitName,StoreName,SplitSize,SplitType,CreatedDate,GoogleDriveFileID,OneDriveFileID) VALUES (";
                                                                // N'' literals keep Unicode names and IDs intact in
                                                                // the SQL Server insert.
                                                                strSplitInsert = strSplitInsert + "'" + owner.catID + "',N'" + dtSplt.Rows[k]["SplitName"].ToString().Replace("'", "''") + "',N'" + dtSplt.Rows[k]["StoreName"].ToString().Replace("'", "''") + "','" + dtSplt.Rows[k]["SplitSize"].ToString().Replace("'", "''") + "','" + dtSplt.Rows[k]["SplitType"].ToString().Replace("'", "''") + "','" + dtSplt.Rows[k]["CreatedDate"].ToString().Replace("'", "''") + "',N'" + dtSplt.Rows[k]["GoogleDriveFileID"].ToString().Replace("'", "''") + "',N'" + dtSplt.Rows[k]["OneDriveFileID"].ToString().Replace("'", "''") + "')";
                                                                if (owner.Docrudoperation_SQL(sTransConnStr, strSplitInsert))
                                                                    lngSplitRowsInserted++;
                                                            }
                                                            // With a SQL temp database, reloading the pending
                                                            // parts replaces the table the parts loop is
                                                            // iterating. Once every part has been marked '3' it
                                                            // is empty, and the loop ends.
                                                            if (owner.IsSQLTempDatabase)
                                                                CatID = Convert.ToInt64(owner.objDTtransfer.Rows[i]["ID"]);
                                                            string qrySplitPending = "SELECT * from [Split] Where [status] <> '3' AND [CatID]= " + CatID;
                                                            if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                                                                WriteLogFile("StartTransfer(" + intFileID + ") --> SQL2 : " + qrySplitPending, 0, 1);
                                                            if (owner.IsSQLTempDatabase)
                                                                dtSplt = owner.GetData_TempSQL(owner.ActiveSQLTempDBConnString, qrySplitPending, "Split");
                                                            owner.catID = 0;
                                                            try
                                                            {
                                                                if (!Delimon.Win32.IO.Directory.Delete(strSplitPath))
                                                                    Delimon.Win32.IO.Directory.Delete(strSplitPath, true);
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                            }
                                                            if (!string.IsNullOrEmpty(sSourcePath))
                                                            {
                                                                if (owner.IsFileTransferred)
                                                                {
                                                                    if (!IsPluginFile)
                                                                    {
                                                                        if (string.IsNullOrEmpty(sBBOrigName))
                                                                        {
                                                                            owner.ResetArchieveBit(sorgFilePath);
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            try
                                                            {
                                                                if (System.IO.File.Exists(sSourcePath))
                                                                {
                                                                    System.IO.File.Delete(sSourcePath);
                                                                }
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                WriteLogFile("Excp(StartTransfer(File.Exists)). Ex -- " + ex.Message.ToString(), 0, 1);
                                                                WriteLogFile("StartTransfer(). -- sSourcePath : " + sSourcePath.ToString(), 0, 1);
                                                            }
                                                            if (owner.ST_BitBackup && sPlugin != "Exchange Server")
                                                            {
                                                                #region... BIT IDENTIFICATION ...
                                                                string sBasePatchName1 = "";
                                                                string slaseBaseName1 = "";
                                                                int iPatchCount1 = 0;
                                                                int iPatchStatus1 = 0;

                                                                // With a SQL temp database, the patch values read
                                                                // from the row are used. Otherwise owner.objDTpatch
                                                                // is searched as in the Jet branch.
                                                                if (owner.IsSQLTempDatabase)
                                                                {
                                                                    sBasePatchName1 = sBasePatchName;
                                                                    iPatchCount1 = intPatchCount;
                                                                    iPatchStatus1 = intPatchStatus;
                                                                    slaseBaseName1 = sLastBaseName;
                                                                }
                                                                else
                                                                {
                                                                    EnumerableRowCollection<DataRow> queryBitPatchName = owner.objDTpatch.AsEnumerable().Where(x => x["SplitId"].ToString() == sFilePathforBitBackup);
                                                                    if (queryBitPatchName != null && queryBitPatchName.Any())
                                                                    {
                                                                        DataTable dt = queryBitPatchName.CopyToDataTable();
                                                                        if (dt != null && dt.Rows.Count > 0)
                                                                        {
                                                                            sBasePatchName1 = Convert.ToString(dt.Rows[0]["BasePatchName"] ?? "");
                                                                            slaseBaseName1 = Convert.ToString(dt.Rows[0]["LastBaseName"] ?? "");
                                                                            iPatchCount1 = Convert.ToInt32(dt.Rows[0]["PatchCount"] ?? "0");
                                                                            iPatchStatus1 = Convert.ToInt32(dt.Rows[0]["PatchStatus"] ?? "0");
                                                                        }
                                                                    }
                                                                }
                                                                // Unlike InsertPatch_SQL, UpdatePatch_SQL receives
                                                                // no connection string.
                                                                if (slaseBaseName1.ToUpper() == "INS")
                                                                    owner.InsertPatch_SQL(sTransConnStr, owner.SetID, sFilePathforBitBackup, Extension, sBasePatchName1, slaseBaseName1, iPatchCount1, iPatchStatus1);
                                                                else
                                                                    owner.UpdatePatch_SQL(owner.SetID, sFilePathforBitBackup, Extension, sBasePatchName1, slaseBaseName1, iPatchCount1, iPatchStatus1, sFilePathforBitBackup);
                                                                #endregion
                                                            }
                                                            // Besides clearing the temp catalog entry, every
                                                            // [Split] row of this CatID, pending or not, is
                                                            // deleted from the temp database. A failure there is
                                                            // ignored.
                                                            if (System.IO.File.Exists(SessionTransferLibrary.AppendBS(owner.SR_TempDBLocation) + owner.SR_TempDBName) || !string.IsNullOrEmpty(owner.SR_TempDBName))
                                                            {
                                                                owner.ClearCatalogTempforServerTransfer_MDB(sBatchConnStrMDB, intFileID, true, false, 0);
                                                                try
                                                                {
                                                                    string strSpCat = "Delete from [Split] Where [CatID]=" + CatID;
                                                                    if (owner.Docrudoperation(sBatchConnStrMDB, strSpCat))
                                                                    {
                                                                        if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                                                                        {
                                                                            WriteLogFile("StartTransfer(" + intFileID + ") => Transfer [Split] IsFileTransferred " + owner.IsFileTransferred.ToString(), 0, 1);
                                                                            WriteLogFile("StartTransfer(" + intFileID + ") => Transfer [Split] query " + strSpCat, 0, 1);
                                                                            WriteLogFile("StartTransfer(" + intFileID + ") => Transfer [Split] Status Split temp data cleared sucessfully ", 0, 1);
                                                                        }
                                                                    }
                                                                }
                                                                catch (Exception ex) { }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // The part's cache file is absent. The item is
                                                // abandoned for this call, with a log line naming
                                                // the part and the original path.
                                                WriteLogFile("NE - " + sSourcePath_Split + " => " + sorgFilePath.ToString() + " :: " + iSplitCounter.ToString(), 0, 1);
                                                goto Next;
                                            }
                                        }
                                        // After the parts loop, a cancel seen while split
                                        // processing is set ends the queue loop as well.
                                        if (owner.BackupProgressStatus == "Cancel" && owner.bSplit)
                                        {
                                            break;
                                        }
                                    }
                                    else
                                        continue;
                                }
                                catch (Exception ex)
                                {
                                    // An exception during split processing ends only the current
                                    // item, and the queue loop goes on with the next one.
                                    // Exceptions elsewhere end the whole method.
                                    WriteLogFile("Start Transfer SplitModule " + ex.Message, 0, 1);
                                }
                                finally
                                {
                                    // Cleared on every exit from split processing, including goto
                                    // Next, continue and break.
                                    listOfFiles = null;
                                    dtSplt = null;
                                }
                            }
                            else
                            {
                                if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                                    WriteLogFile("StartTransfer(" + intFileID + ") --> Step 10", 0, 1);
                                // For an unsplit item with no cached local file, the item is
                                // skipped and only the Step 20 line is logged.
                                if (System.IO.File.Exists(sSourcePath))
                                {
                                    if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                                        WriteLogFile("StartTransfer(" + intFileID + ") --> Step 11", 0, 1);
                                    // ST_FileID collects the IDs of attempted items as a comma
                                    // list: 12 and then 15 give "12,15".
                                    if (string.IsNullOrEmpty(owner.ST_FileID))
                                        owner.ST_FileID = intFileID.ToString();
                                    else
                                        owner.ST_FileID = owner.ST_FileID + "," + intFileID;
                                    // Same folder-change rule as at login, now applied with this
                                    // item's subfolder.
                                    if (owner.ST_SubFolder != sTfrSubFolder)
                                    {
                                        owner.ST_SubFolder = sTfrSubFolder;
                                        owner.DoMakeDirectory(sTfrSubFolder);
                                    }
                                    // Progress text follows the same culture rule as for split
                                    // parts.
                                    owner.ini_Culture = new INIFile(owner.sCulturePath);
                                    if (owner.ini_Culture == null || string.IsNullOrEmpty(owner.sCulturePath))
                                        owner.sTransferProgress = "Transferring (" + FileSize(lngTraOrigSize) + ")";
                                    else
                                    {
                                        if (owner.sCulture != "English US")
                                            owner.sTransferProgress = owner.sTransferProgress = owner.ini_Culture.IniReadValue("frmZalroVel", "sTransferProgress2", "Transferring") + " (" + FileSize(lngTraOrigSize) + ")";
                                        else
                                            owner.sTransferProgress = "Transferring (" + FileSize(lngTraOrigSize) + ")";
                                    }
                                    try { System.IO.File.Delete(SessionTransferLibrary.AppendBS(owner.MDBPath) + "BCTransfer.ini"); } catch { }
                                    if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                                        WriteLogFile("StartTransfer(" + intFileID + ") --> Step 12", 0, 1);
                                    // Upload of the whole file with its prepared and original
                                    // sizes and bRetryInteg as the retry flag.
                                    if (owner.Session_FileTransfer(ftp, intFileID, sSourcePath, sTfrSubFolder, sDestFileName, sorgFilePath, lngTraPrepSize, bRetryInteg, lngTraOrigSize))
                                    {
                                        if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                                            WriteLogFile("StartTransfer(" + intFileID + ") --> Step 13", 0, 1);
                                        // Cancel after a successful upload. The rollback is as
                                        // before, but the uploaded file stays on the server.
                                        if (owner.BackupProgressStatus == "Cancel")
                                        {
                                            i = 0;
                                            owner.objDTtransfer = null;
                                            if (owner.IsSQLTempDatabase)
                                            {
                                                bool update;
                                                update = owner.UpdateDBTemp_SQL(owner.SQLBTempConnString, true);
                                                if (update)
                                                {
                                                    owner.ST_TransferStatus = "Completed";
                                                }
                                            }
                                            else
                                            {
                                                bool update;
                                                update = owner.UpdateDBTemp_MDB(owner.ST_DBTempConnString, true);
                                                if (update)
                                                {
                                                    owner.ST_TransferStatus = "Completed";
                                                }
                                            }
                                            break;
                                        }
                                        else if (owner.BackupProgressStatus == "Pause")
                                        {
                                            i = currentOperation.dtID;
                                        }
                                        // Written at every log level, recording whether
                                        // verification is on.
                                        WriteLogFile("StartTransfer(" + intFileID + ") --> ST_VerifyFileinServer : " + owner.ST_VerifyFileinServer.ToString(), 3, 1);
                                        if (owner.ST_VerifyFileinServer)
                                        {
                                            long lngFileSize = 0;
                                            // The server copy must report exactly PrepSize bytes.
                                            // On a mismatch the server is queried once more before
                                            // deciding.
                                            lngFileSize = owner.Session_VerifyServer(ftp, SessionTransferLibrary.AppendFS(owner.sFTPDirectory, sTfrSubFolder) + sDestFileName, 0, intFileID);
                                            if (lngFileSize != lngTraPrepSize)
                                            {
                                                if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                                                    WriteLogFile("StartTransfer(" + intFileID + ") Recheck--> lngFileSize: " + lngFileSize + " - " + lngTraPrepSize, 0, 1);
                                                lngFileSize = owner.Session_VerifyServer(ftp, SessionTransferLibrary.AppendFS(owner.sFTPDirectory, sTfrSubFolder) + sDestFileName, 0, intFileID);
                                            }
                                            if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                                            {
                                                WriteLogFile("StartTransfer(" + intFileID + "). --> sSourcePath : " + sSourcePath, 0, 1);
                                                WriteLogFile("StartTransfer(" + intFileID + "). --> sorgFilePath : " + sorgFilePath, 0, 1);
                                                WriteLogFile("StartTransfer(" + intFileID + "). --> sTfrSubFolder : " + sTfrSubFolder, 0, 1);
                                                WriteLogFile("StartTransfer(" + intFileID + "). --> sDestFileName : " + sDestFileName, 0, 1);
                                                WriteLogFile("StartTransfer(" + intFileID + "). --> lngFileSize : " + lngFileSize, 0, 1);
                                                WriteLogFile("StartTransfer(" + intFileID + "). --> lngTraPrepSize : " + lngTraPrepSize, 0, 1);
                                            }
                                            if (owner.strNpLog == "MST")
                                            {
                                                WriteLogFile("StartTransfer(" + intFileID + ") --> Before Verify server.", 0, 1, intFileID, sTfrSubFolder);
                                                WriteLogFile("StartTransfer(" + intFileID + "). --> sSourcePath : " + sSourcePath, 0, 1, intFileID, sTfrSubFolder);
                                                WriteLogFile("StartTransfer(" + intFileID + "). --> sorgFilePath : " + sorgFilePath, 0, 1, intFileID, sTfrSubFolder);
                                                WriteLogFile("StartTransfer(" + intFileID + "). --> sTfrSubFolder : " + sTfrSubFolder, 0, 1, intFileID, sTfrSubFolder);
                                                WriteLogFile("StartTransfer(" + intFileID + "). --> sDestFileName : " + sDestFileName, 0, 1, intFileID, sTfrSubFolder);
                                                WriteLogFile("StartTransfer(" + intFileID + "). --> lngFileSize : " + lngFileSize, 0, 1, intFileID, sTfrSubFolder);
                                                WriteLogFile("StartTransfer(" + intFileID + "). --> lngTraPrepSize : " + lngTraPrepSize, 0, 1, intFileID, sTfrSubFolder);
                                            }
                                            // Still mismatched. Stop if the session list is gone,
                                            // delete a larger server copy, then re-upload once
                                            // with the retry flag false.
                                            if (lngFileSize != lngTraPrepSize)
                                            {
                                                if (owner.Ftpsessions == null)
                                                {
                                                    owner.objDTtransfer = null;
                                                    owner.isExistingFTPConn = false;
                                                    return;
                                                }
                                                if (lngFileSize > lngTraPrepSize)
                                                {
                                                    try
                                                    {
                                                        if (ftp.Connected)
                                                        {
                                                            ftp.Delete(SessionTransferLibrary.AppendFS(owner.sFTPDirectory, sTfrSubFolder) + sDestFileName); //delete file in Server
                                                        }
                                                        else
                                                        {
                                                            if (owner.Session_ConnectHSFTP(ftp, "StartTransfer"))
                                                                ftp.Delete(SessionTransferLibrary.AppendFS(owner.sFTPDirectory, sTfrSubFolder) + sDestFileName); //delete file in Server
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1);
                                                    }
                                                }
                                                if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                                                    WriteLogFile("StartTransfer(" + intFileID + "). --> Retry filetransfer...", 0, 1);
                                                bool bRetry = true;
                                                bRetry = false;
                                                if (owner.Session_FileTransfer(ftp, intFileID, sSourcePath, sTfrSubFolder, sDestFileName, sorgFilePath, lngTraPrepSize, bRetry, lngTraOrigSize))
                                                {
                                                    // After the re-upload the size is checked twice
                                                    // again. A remaining mismatch ends the method when
                                                    // there is no session list or a protocol error is
                                                    // set. Otherwise it moves to the next item with
                                                    // IsFileTransferred false and no catalog entry.
                                                    lngFileSize = owner.Session_VerifyServer(ftp, SessionTransferLibrary.AppendFS(owner.sFTPDirectory, sTfrSubFolder) + sDestFileName, 0, intFileID);
                                                    if (lngFileSize != lngTraPrepSize)
                                                    {
                                                        if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                                                            WriteLogFile("StartTransfer(" + intFileID + ") Recheck--> lngFileSize: " + lngFileSize + " - " + lngTraPrepSize, 0, 1);
                                                        lngFileSize = owner.Session_VerifyServer(ftp, SessionTransferLibrary.AppendFS(owner.sFTPDirectory, sTfrSubFolder) + sDestFileName, 0, intFileID);
                                                    }
                                                    if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                                                        WriteLogFile("StartTransfer(" + intFileID + ") --> lngFileSize: " + lngFileSize + " - " + lngTraPrepSize, 0, 1);
                                                    if (lngFileSize != lngTraPrepSize)
                                                    {
                                                        if (owner.Ftpsessions == null || owner.bHasProtocolError)
                                                        {
                                                            owner.objDTtransfer = null;
                                                            owner.isExistingFTPConn = false;
                                                            return;
                                                        }
                                                        owner.IsFileTransferred = false;
                                                        continue;
                                                    }
                                                    if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                                                        WriteLogFile("StartTransfer(" + intFileID + "). ---> Size matched", 0, 1);
                                                    // Sizes agree after the retry. The row gets
                                                    // ProcessStage "4", Status 3 or 2 depending on
                                                    // BBCatID, and the cloud IDs.
                                                    owner.IsFileTransferred = true;
                                                    owner.objDTtransfer.Rows[i]["ProcessStage"] = "4";
                                                    if (lngBBCatID > 0)
                                                    {
                                                        owner.objDTtransfer.Rows[i]["Status"] = 3;
                                                    }
                                                    else
                                                    {
                                                        owner.objDTtransfer.Rows[i]["Status"] = 2;
                                                    }
                                                    owner.objDTtransfer.Rows[i]["GoogleDriveFileID"] = SessionTransferLibrary.GoogleDriveFileID;
                                                    owner.objDTtransfer.Rows[i]["OneDriveFileID"] = SessionTransferLibrary.OneDriveFileID;
                                                    WriteLogFile("STORED as : " + SessionTransferLibrary.AppendBS(sTfrSubFolder) + sDestFileName.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes)", 3, 1);
                                                    WriteLogFile("TRANSFERRED : " + sSourcePath.ToString() + " - (Orig.Size: " + lngTraOrigSize + " Bytes)", 3, 1);
                                                    WriteLogFile("STORED SIZE: " + sorgFilePath.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes)", 2, 0);
                                                    if (owner.IsOneDriveDownloadFile)
                                                        WriteLogFile("FILE INTEGRITY VERIFIED: " + sorgFilePath.ToString() + " - (Orig.Size: " + lngTraOrigSize + " Bytes)" + owner.sOneDriveDownloadFileText, 1, 0);
                                                    else
                                                        WriteLogFile("FILE INTEGRITY VERIFIED: " + sorgFilePath.ToString() + " - (Orig.Size: " + lngTraOrigSize + " Bytes)", 1, 0);
                                                    WriteLogFile("Trans.Size : " + lngFileSize.ToString(), 3, 1);
                                                    WriteLogFile("File Transferred - [F.ID] = " + intFileID + " - [FileName] = " + sorgFilePath + "[" + owner.mlngFilesTransferred+ "] - [Size] = " + lngTraOrigSize + " - [P.Stage] = " + sProcessStage, 3, 1);
                                                }
                                                else
                                                {
                                                    // Failed re-upload. The item is skipped whether or
                                                    // not the socket is still up; the connection check
                                                    // at the top of the loop handles a closed socket.
                                                    if (!(ftp.Connected))
                                                    {
                                                        WriteLogFile("StartTransfer(). --> ftp.Connected : " + ftp.Connected.ToString(), 3, 1);
                                                        if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                                                            WriteLogFile("StartTransfer(" + intFileID + ") --> (2)goto Next File.", 0, 1);
                                                        continue;
                                                    }
                                                    continue;
                                                }
                                            }
                                            else
                                            {
                                                if (owner.strNpLog == "True" || owner.strNpLog == "Trans")
                                                    WriteLogFile("StartTransfer(" + intFileID + "). --> Size matched", 0, 1);
                                                // Matched on the first check. The null test guards
                                                // against a cancel path having dropped the shared
                                                // table in the meantime. Without a table the item is
                                                // still flagged as transferred.
                                                owner.IsFileTransferred = true;
                                                if (owner.objDTtransfer != null && owner.objDTtransfer.Rows[i] != null)
                                                {
                                                    owner.objDTtransfer.Rows[i]["ProcessStage"] = "4";
                                                    if (lngBBCatID > 0)
                                                    {
                                                        owner.objDTtransfer.Rows[i]["Status"] = 3;
                                                    }
                                                    else
                                                    {
                                                        owner.objDTtransfer.Rows[i]["Status"] = 2;
                                                    }
                                                    owner.objDTtransfer.Rows[i]["GoogleDriveFileID"] = SessionTransferLibrary.GoogleDriveFileID;
                                                    owner.objDTtransfer.Rows[i]["OneDriveFileID"] = SessionTransferLibrary.OneDriveFileID;
                                                    WriteLogFile("STORED as : " + SessionTransferLibrary.AppendBS(sTfrSubFolder) + sDestFileName.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes)", 3, 1);
                                                    WriteLogFile("TRANSFERRED : " + sSourcePath.ToString() + " - (Orig.Size: " + lngTraOrigSize + " Bytes)", 3, 1);
                                                    WriteLogFile("STORED SIZE: " + sorgFilePath.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes)", 2, 0);
                                                    if (owner.IsOneDriveDownloadFile)
                                                        WriteLogFile("FILE INTEGRITY VERIFIED: " + sorgFilePath.ToString() + " - (Orig.Size: " + lngTraOrigSize + " Bytes)" + owner.sOneDriveDownloadFileText, 1, 0);
                                                    else
                                                        WriteLogFile("FILE INTEGRITY VERIFIED: " + sorgFilePath.ToString() + " - (Orig.Size: " + lngTraOrigSize + " Bytes)", 1, 0);
                                                    WriteLogFile("Trans.Size : " + lngFileSize.ToString(), 3, 1);
                                                    WriteLogFile("File Transferred - [F.ID] = " + intFileID + " - [FileName] = " + sorgFilePath + "[" + owner.mlngFilesTransferred+ "] - [Size] = " + lngTraOrigSize + " - [P.Stage] = " + sProcessStage, 3, 1);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                                                WriteLogFile("StartTransfer(" + intFileID + ") --> Step 14", 0, 1);
                                            // With verification off, a successful
                                            // Session_FileTransfer alone marks the item as
                                            // transferred.
                                            owner.IsFileTransferred = true;
                                            if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                                                WriteLogFile("StartTransfer(" + intFileID + ") --> Step 14-0", 0, 1);
                                            if (owner.objDTtransfer != null && owner.objDTtransfer.Rows[i] != null)
                                            {
                                                owner.objDTtransfer.Rows[i]["ProcessStage"] = "4";
                                                if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                                                    WriteLogFile("StartTransfer(" + intFileID + ") --> Step 14-1", 0, 1);
                                                if (lngBBCatID > 0)
                                                {
                                                    owner.objDTtransfer.Rows[i]["Status"] = 3;
                                                }
                                                else
                                                {
                                                    owner.objDTtransfer.Rows[i]["Status"] = 2;
                                                }
                                                owner.objDTtransfer.Rows[i]["GoogleDriveFileID"] = SessionTransferLibrary.GoogleDriveFileID;
                                                owner.objDTtransfer.Rows[i]["OneDriveFileID"] = SessionTransferLibrary.OneDriveFileID;
                                                if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                                                    WriteLogFile("StartTransfer(" + intFileID + ") --> Step 14-2", 0, 1);
                                                WriteLogFile("STORED as : " + SessionTransferLibrary.AppendBS(sTfrSubFolder) + sDestFileName.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes)", 3, 1);
                                                WriteLogFile("TRANSFERRED : " + sSourcePath.ToString() + " - (Orig.Size: " + lngTraOrigSize + " Bytes)", 3, 1);
                                                WriteLogFile("STORED SIZE: " + sorgFilePath.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes)", 2, 0);
                                                WriteLogFile("TRANSFERRED: " + sorgFilePath.ToString() + " - (Orig.Size: " + lngTraOrigSize + " Bytes)", 1, 0);
                                                if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                                                    WriteLogFile("StartTransfer(" + intFileID + ") --> Step 14-3", 0, 1);
                                                WriteLogFile("File Transferred - [F.ID] = " + intFileID + " - [FileName] = " + sorgFilePath + "[" + owner.mlngFilesTransferred+ "] - [Size] = " + lngTraOrigSize + " - [P.Stage] = " + sProcessStage, 3, 1);
                                                if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                                                    WriteLogFile("StartTransfer(" + intFileID + ") --> Step 15", 0, 1);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Failed upload while cancel is set: roll back and end the
                                        // queue loop. Any other failure skips to the next item
                                        // without a catalog entry.
                                        if (owner.BackupProgressStatus == "Cancel")
                                        {
                                            i = 0;
                                            owner.objDTtransfer = null;
                                            if (owner.IsSQLTempDatabase)
                                            {
                                                bool update;
                                                update = owner.UpdateDBTemp_SQL(owner.SQLBTempConnString, true);
                                                if (update)
                                                    owner.ST_TransferStatus = "Completed";
                                            }
                                            else
                                            {
                                                bool update;
                                                update = owner.UpdateDBTemp_MDB(owner.ST_DBTempConnString, true);
                                                if (update)
                                                    owner.ST_TransferStatus = "Completed";
                                            }
                                            break;
                                        }
                                        else if (owner.BackupProgressStatus == "Pause")
                                        {
                                            i = i - 1;
                                        }
                                        if (!(ftp.Connected))
                                        {
                                            if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                                                WriteLogFile("StartTransfer(" + intFileID + ") --> (3)goto Next File.", 0, 1);
                                            continue;
                                        }
                                        continue;
                                    }
                                    if (intLPathID > 0)
                                    {
                                        if (!owner.IsFileTransferred)
                                        {
                                            if (bRetryInteg)
                                            {
                                                if (owner.DBType == 0)
                                                    owner.DeleteLongPath256_MDB(sTransConnStr, intLPathID);
                                                else
                                                    owner.DeleteLongPath256_SQL(intLPathID);
                                            }
                                        }
                                    }
                                    // Catalog step for an unsplit item, chosen by the main catalog
                                    // type. The row index i tells
                                    // InsertPrimaryCatalogforServerTransfer_MDB which row to
                                    // record.
                                    if (owner.IsFileTransferred)
                                    {
                                        if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                                            WriteLogFile("StartTransfer(" + intFileID + ") --> Step 16", 0, 1);
                                        if (owner.DBType == 0)
                                        {
                                            if (owner.InsertPrimaryCatalogforServerTransfer_MDB(sTransConnStr, i))
                                            {
                                                // Same archive-bit rule as for split items.
                                                if (!string.IsNullOrEmpty(sSourcePath))
                                                {
                                                    if (owner.IsFileTransferred)
                                                    {
                                                        if (!IsPluginFile)
                                                        {
                                                            if (string.IsNullOrEmpty(sBBOrigName))
                                                            {
                                                                owner.ResetArchieveBit(sorgFilePath);
                                                            }
                                                        }
                                                    }
                                                }
                                                try
                                                {
                                                    if (System.IO.File.Exists(sSourcePath))
                                                    {
                                                        System.IO.File.Delete(sSourcePath);
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    WriteLogFile("Excp(StartTransfer(File.Exists)). Ex -- " + ex.Message.ToString(), 0, 1);
                                                    WriteLogFile("StartTransfer(" + intFileID + "). -- sSourcePath : " + sSourcePath.ToString(), 0, 1);
                                                }
                                                // Patch bookkeeping with the same objDTpatch lookup
                                                // and "INS" rule as in the split branch.
                                                if (owner.ST_BitBackup && sPlugin != "Exchange Server")
                                                {
                                                    #region... BIT IDENTIFICATION ...
                                                    string sBasePatchName1 = "";
                                                    string slaseBaseName1 = "";
                                                    int iPatchCount1 = 0;
                                                    int iPatchStatus1 = 0;
                                                    EnumerableRowCollection<DataRow> queryBitPatchName = owner.objDTpatch.AsEnumerable().Where(x => x["SplitId"].ToString() == sFilePathforBitBackup);
                                                    if (queryBitPatchName != null && queryBitPatchName.Any())
                                                    {
                                                        DataTable dt = queryBitPatchName.CopyToDataTable();
                                                        if (dt != null && dt.Rows.Count > 0)
                                                        {
                                                            sBasePatchName1 = Convert.ToString(dt.Rows[0]["BasePatchName"] ?? "");
                                                            slaseBaseName1 = Convert.ToString(dt.Rows[0]["LastBaseName"] ?? "");
                                                            iPatchCount1 = Convert.ToInt32(dt.Rows[0]["PatchCount"] ?? "0");
                                                            iPatchStatus1 = Convert.ToInt32(dt.Rows[0]["PatchStatus"] ?? "0");
                                                        }
                                                    }
                                                    if (slaseBaseName1.ToUpper() == "INS")
                                                        owner.InsertPatch_MDB(sTransConnStr, owner.SetID, sFilePathforBitBackup, Extension, sBasePatchName1, slaseBaseName1, iPatchCount1, iPatchStatus1);
                                                    else
                                                        owner.UpdatePatch_MDB(sTransConnStr, owner.SetID, sFilePathforBitBackup, Extension, sBasePatchName1, slaseBaseName1, iPatchCount1, iPatchStatus1, sFilePathforBitBackup);
                                                    #endregion
                                                }
                                                // Same temp-catalog clearing rule as for split
                                                // items.
                                                if (System.IO.File.Exists(SessionTransferLibrary.AppendBS(owner.SR_TempDBLocation) + owner.SR_TempDBName) || !string.IsNullOrEmpty(owner.SR_TempDBName))
                                                {
                                                    owner.ClearCatalogTempforServerTransfer_MDB(sBatchConnStrMDB, intFileID, true, false, 0);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                                            {
                                                WriteLogFile("StartTransfer(" + intFileID + ") --> Step 17", 0, 1);
                                                WriteLogFile("StartTransfer(" + intFileID + ") --> sTransConnStr : " + MaskConnectionPassword(sTransConnStr), 0, 1);
                                                WriteLogFile("StartTransfer(" + intFileID + ") --> i : " + i, 0, 1);
                                            }
                                            if (owner.strNpLog == "MST")
                                            {
                                                WriteLogFile("StartTransfer(" + intFileID + ") --> Before MainDB Insert.", 0, 1, intFileID, sTfrSubFolder);
                                                WriteLogFile("StartTransfer(" + intFileID + ") --> Step 17", 0, 1, intFileID, sTfrSubFolder);
                                                WriteLogFile("StartTransfer(" + intFileID + ") --> sTransConnStr : " + MaskConnectionPassword(sTransConnStr), 0, 1, intFileID, sTfrSubFolder);
                                                WriteLogFile("StartTransfer(" + intFileID + ") --> i : " + i, 0, 1, intFileID, sTfrSubFolder);
                                                WriteLogFile("StartTransfer(" + intFileID + ") --> objDTtransfer.Rows.Count : " + owner.objDTtransfer.Rows.Count, 0, 1, intFileID, sTfrSubFolder);
                                                WriteLogFile("StartTransfer (" + intFileID + ") --> FileName : " + owner.objDTtransfer.Rows[i]["Filename"].ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                WriteLogFile("StartTransfer (" + intFileID + ") --> File : " + owner.objDTtransfer.Rows[i]["File"].ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                WriteLogFile("StartTransfer(" + intFileID + ") --> sorgFilePath: " + sorgFilePath, 0, 1, intFileID, sTfrSubFolder);
                                                WriteLogFile("StartTransfer(" + intFileID + ") --> lngTraPrepSize: " + lngTraPrepSize, 0, 1, intFileID, sTfrSubFolder);
                                            }
                                            // Same long-path rule as in the split branch: the SQL
                                            // insert gets the Filename column value.
                                            if (intLPathID > 0)
                                            {
                                                sorgFilePath = owner.objDTtransfer.Rows[i]["Filename"].ToString();
                                            }
                                            // The SQL insert receives the row index, file ID,
                                            // store name, original path, subfolder and prepared
                                            // size as text.
                                            if (owner.InsertPrimaryCatalogforServerTransfer_SQL(sTransConnStr, i, intFileID, sDestFileName, sorgFilePath, sTfrSubFolder, lngTraPrepSize.ToString()))
                                            {
                                                // For unsplit items the counters are raised only in
                                                // this SQL branch; the Jet branch above does not
                                                // call IncrementFilesTransferred.
                                                owner.IncrementFilesTransferred(lngTraOrigSize, lngTraPrepSize);
                                                if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                                                    WriteLogFile("StartTransfer(" + intFileID + ") --> Step 18", 0, 1);
                                                if (!string.IsNullOrEmpty(sSourcePath))
                                                {
                                                    if (owner.IsFileTransferred)
                                                    {
                                                        if (!IsPluginFile)
                                                        {
                                                            if (string.IsNullOrEmpty(sBBOrigName))
                                                            {
                                                                owner.ResetArchieveBit(sorgFilePath);
                                                            }
                                                        }
                                                    }
                                                }
                                                try
                                                {
                                                    if (System.IO.File.Exists(sSourcePath))
                                                    {
                                                        System.IO.File.Delete(sSourcePath);
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    WriteLogFile("Excp(StartTransfer(File.Exists)). Ex -- " + ex.Message.ToString(), 0, 1);
                                                    WriteLogFile("StartTransfer(). -- sSourcePath : " + sSourcePath.ToString(), 0, 1);
                                                }
                                                if (owner.ST_BitBackup && sPlugin != "Exchange Server")
                                                {
                                                    #region... BIT IDENTIFICATION ...
                                                    string sBasePatchName1 = "";
                                                    string slaseBaseName1 = "";
                                                    int iPatchCount1 = 0;
                                                    int iPatchStatus1 = 0;

                                                    // With a SQL temp database, the patch values come
                                                    // from the row; otherwise owner.objDTpatch is
                                                    // searched.
                                                    if (owner.IsSQLTempDatabase)
                                                    {
                                                        sBasePatchName1 = sBasePatchName;
                                                        iPatchCount1 = intPatchCount;
                                                        iPatchStatus1 = intPatchStatus;
                                                        slaseBaseName1 = sLastBaseName;
                                                    }
                                                    else
                                                    {
                                                        EnumerableRowCollection<DataRow> queryBitPatchName = owner.objDTpatch.AsEnumerable().Where(x => x["SplitId"].ToString() == sFilePathforBitBackup);
                                                        if (queryBitPatchName != null && queryBitPatchName.Any())
                                                        {
                                                            DataTable dt = queryBitPatchName.CopyToDataTable();
                                                            if (dt != null && dt.Rows.Count > 0)
                                                            {
                                                                sBasePatchName1 = Convert.ToString(dt.Rows[0]["BasePatchName"] ?? "");
                                                                slaseBaseName1 = Convert.ToString(dt.Rows[0]["LastBaseName"] ?? "");
                                                                iPatchCount1 = Convert.ToInt32(dt.Rows[0]["PatchCount"] ?? "0");
                                                                iPatchStatus1 = Convert.ToInt32(dt.Rows[0]["PatchStatus"] ?? "0");
                                                            }
                                                        }
                                                    }
                                                    if (slaseBaseName1.ToUpper() == "INS")
                                                        owner.InsertPatch_SQL(sTransConnStr, owner.SetID, sFilePathforBitBackup, Extension, sBasePatchName1, slaseBaseName1, iPatchCount1, iPatchStatus1);
                                                    else
                                                        owner.UpdatePatch_SQL(owner.SetID, sFilePathforBitBackup, Extension, sBasePatchName1, slaseBaseName1, iPatchCount1, iPatchStatus1, sFilePathforBitBackup);
                                                    #endregion
                                                }
                                                if (System.IO.File.Exists(SessionTransferLibrary.AppendBS(owner.SR_TempDBLocation) + owner.SR_TempDBName) || !string.IsNullOrEmpty(owner.SR_TempDBName))
                                                {
                                                    owner.ClearCatalogTempforServerTransfer_MDB(sBatchConnStrMDB, intFileID, true, false, 0);
                                                }
                                                if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                                                {
                                                    WriteLogFile("StartTransfer(" + intFileID + ") --> intFileID : " + intFileID, 0, 1);
                                                    WriteLogFile("StartTransfer(" + intFileID + ") --> Step 19", 0, 1);
                                                }
                                            }
                                            else
                                            {
                                                // When the SQL insert fails, only a log line is
                                                // written. The cached file, the archive bit and the
                                                // temp catalog entry are left as they are.
                                                if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                                                    WriteLogFile("StartTransfer(" + intFileID + ") --> Step 17.1", 0, 1);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                                        WriteLogFile("StartTransfer(" + intFileID + ") --> Step 20", 0, 1);
                                }
                            }
                        }
                        // Common exit for a skipped item. A goto Next from inside the split try
                        // runs that block's finally before reaching here.
                        Next:
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception that escapes ends the queue loop for this call. A
                // refused-connection message aborts the control and data channels and logs out.
                // Index and null-reference messages are dropped without a log line, and anything
                // else is logged with the file ID.
                if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                    WriteLogFile("StartTransfer(" + intFileID + ") --> Step 24", 0, 1);
                if (ex.Message.Contains("No connection could be made because the target machine actively refused"))
                {
                    // Each abort has its own try, so a failure in the first does not prevent the
                    // second or the logout.
                    try { ftp.Abort(); }
                    catch { }
                    try { ftp.AbortData(); }
                    catch { }
                    owner.Session_Logout(ftp);
                }
                else if(ex.Message.Contains("Index was out of range") || ex.Message.Contains("Index was outside the bounds of the array") || ex.Message.Contains("Object reference not set to an instance of an object"))
                { }
                else
                {
                    WriteLogFile("Excp(StartTransfer((" + intFileID.ToString() + ")) => ex : " + ex.Message.ToString(), 0, 1);
                }
            }
            // Cleared when control reaches this point: after the loop ends, after a break, or
            // after the catch.
            owner.bSessionTransferinProgress = false;
            if ((owner.strNpLog == "True" || owner.strNpLog == "Trans") || owner.strNpLog == "Session")
                WriteLogFile("StartTransfer(" + intFileID + ") --> Step 25", 0, 1);
        }
        }

        /// <summary>
        /// Returns a uniformly distributed integer in [0, maxExclusive) from the cryptographic
        /// generator, using rejection sampling. maxExclusive must be positive; 0 makes the modulo
        /// throw DivideByZeroException.
        /// </summary>
        private static int NextSaltNumber(int maxExclusive)
        {
            // A new generator is created for each call and disposed on return.
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[4];
                // limit is the largest multiple of maxExclusive that does not exceed
                // uint.MaxValue. For 99999, uint.MaxValue % 99999 is 10245, so limit = 4294957050
                // = 99999 × 42950. Each result from 0 to 99998 then has exactly 42950 accepted raw
                // values.
                uint limit = uint.MaxValue - (uint.MaxValue % (uint)maxExclusive);
                uint value;
                // Raw values at or above limit fall in the incomplete last block and are drawn
                // again. For 99999 that is 10245 out of 2^32 values, so a redraw is rare.
                do
                {
                    rng.GetBytes(buffer);
                    // The four random bytes are read as an unsigned 32-bit integer.
                    value = BitConverter.ToUInt32(buffer, 0);
                } while (value >= limit);
                // value is below limit, so value % maxExclusive is uniform and smaller than
                // maxExclusive, which always fits in an int.
                return (int)(value % (uint)maxExclusive);
            }
        }

    }
}
