/*
 * Signs in to an FTP server unless a live connection is being reused, then drains a queue of row
 * indexes into the shared objDTtransfer table. For each row it uploads the prepared temp file
 * either whole or as split pieces. An upload can be checked against the remote size and retried
 * once, and on failure or cancel any pieces already sent are deleted from the server. A successful
 * row gets ProcessStage "4", a main-catalog insert, a ResetArchieveBit call, temp cleanup and
 * patch bookkeeping. A failed row gets ProcessStage "3" and Status 1, and on a final attempt an
 * exception record. Class members are read and written throughout, so statement order matters.
 */
using Dart.Ftp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace VelreVel
{
    public partial class SessionTransferLibrary
    {
        /// <summary>
        /// Returns as soon as the lambda is queued on the thread pool. Sign-in, the queue loop and
        /// all row work run inside the returned Task. The Task ends on an empty queue, a lost
        /// connection, a cancel, a fatal session state or any of the early returns. Exceptions
        /// thrown inside are caught by the lambda's outer handler, so callers normally see the Task
        /// complete rather than fault. The single ftp client carries every command, upload, size
        /// check and delete that this task issues, so nothing else should drive it while the Task
        /// runs.
        /// </summary>
        private Task StartTransfer_Old(Ftp ftp, ConcurrentQueue<FtpTransfer> transferQueue, string remotePath)
        {
            // This guard pattern repeats throughout. strNpLog picks the diagnostic detail: "True"
            // and "Trans" enable most lines, "Session" the numbered Step markers, "Debug" the
            // connection-state lines, and "MST" a separate set. The MST WriteLogFile calls pass
            // intFileID and sTfrSubFolder where the other calls pass 0 and an empty string.
            if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") WriteLogFile("Calling StartTransfer()...", 0, 1, 0, "");
            // Everything declared here, outside Task.Run, is captured by the lambda. These locals
            // therefore keep their values from one queue item to the next within one call, and
            // each call gets its own set. A row that does not reassign one of them carries the
            // previous row's value forward. Examples are the patch fields when their guarded reads
            // fail, and CatID for rows that never reach the split query.
            int iRecCount = 0;
            String sBBOrigName = "";
            long lngBBCatID = 0;
            int i = 0;
            int maxciThreads = 1000;
            string sDestFileName = "";
            string sSourcePath = "";
            string sorgFilePath = "";
            string sTfrSubFolder = "";
            int intFileID = 0;
            long intLPathID = 0;
            long lngTraOrigSize = 0;
            long lngTraPrepSize = 0;
            String sProcessStage = "";
            String sFilePathforBitBackup = "";
            String Extension = "";
            bool bRetryInteg = false;
            bool IsPluginFile = false;
            String sPlugin = "";
            string sBatchConnStrMDB = string.Empty;
            string sTransConnStr = string.Empty;
            // Holds the pending split rows for the current queue item. Each split query replaces
            // it, and the split branch's finally block sets it to null after every split row, so
            // piece rows never leak into the next item.
            DataTable dtSplt = new DataTable();
            Int64 CatID = 0;
            String sBasePatchName = "";
            int intPatchCount = 0;
            int intPatchStatus = 0;
            String sLastBaseName = "";
            int t = 0;

            // Task.Run starts the lambda on a thread-pool thread. Inside it, return ends only this
            // task. break and continue act on the queue loop or the inner piece loop, never on the
            // caller.
            return Task.Run(() =>
            {
                try
                {
                    // Scratch values for the sign-in exchange. ftpResponse_Msg and
                    // ftpResponse_Code are overwritten by each command in turn, so after sign-in
                    // they hold only the last reply's text and code.
                    Response ftpResponse = null;
                    string ftpResponse_Msg = null;
                    string ftpResponse_Code = null;
                    string ftpCmd_Nm = null;
                    string ftpCmd_usrPasscode = null;
                    string ftpCmd_Usrname = null;
                    string ftpCmd_Password = null;
                    string ftpCmd_Account = null;
                    string ftpCmd_Port = null;
                    string ftpCmd_Url = null;
                    string randomizeID;
                    int port;
                    string sServer_Url;
                    Random rndnum;
                    int tfrnum;

                    if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Debug")
                    {
                        // Logged before sign-in so the log shows which way the reuse test below
                        // will go. Sign-in is skipped only when isExistingFTPConn is true and the
                        // client also reports Connected.
                        WriteLogFile("StartTransfer() => isExistingFTPConn : " + isExistingFTPConn.ToString(), 0, 1, 0, "");
                        WriteLogFile("StartTransfer() => ftp.Connected : " + ftp.Connected.ToString(), 0, 1, 0, "");
                        WriteLogFile("StartTransfer() --> sSession_URL : " + sSession_URL, 0, 1, 0, "");
                        WriteLogFile("StartTransfer() --> sSession_Port : " + sSession_Port, 0, 1, 0, "");

                    }

                    // If either flag fails, the code attempts a full sign-in on this client. So a
                    // false isExistingFTPConn always leads to Connect followed by the REIN, USER,
                    // PASS and ACCT sequence, even when the client still reports a connection.
                    if (!isExistingFTPConn || !ftp.Connected)
                    {
                        // Builds the user string from parts: the trimmed sUsername, the literal
                        // "$V." and strVersion. ST_AltSerialNo plus "$$$" can be prefixed, and
                        // ST_LoginRcdID in brackets can be suffixed. For example, user "abc",
                        // version "5", alt serial "S1" and login record "7" give
                        // "S1$$$abc$V.5[7]". With both optional parts blank the result is
                        // "abc$V.5". The alt serial is inserted untrimmed, while the login record
                        // is trimmed before insertion.
                        ftpCmd_usrPasscode = sUsername.Trim() + "$V." + strVersion;
                        if (ST_AltSerialNo.Trim() != "")
                        {
                            ftpCmd_usrPasscode = ST_AltSerialNo + "$$$" + ftpCmd_usrPasscode;
                        }
                        if (ST_LoginRcdID.Trim() != "")
                        {
                            ftpCmd_usrPasscode = ftpCmd_usrPasscode + "[" + ST_LoginRcdID.Trim() + "]";
                        }
                        ftpCmd_Password = sPassword.Trim();

                        // Shown while connecting. It is cleared only after the server answers 220.
                        // The disconnected-after-sign-in check further down sets the same text
                        // again before returning.
                        ST_ServerStatus = "Connecting to server...";
                        try
                        {
                            // A port that Convert.ToInt32 rejects, such as "abc" or "70000000000"
                            // (overflow), falls into the bare catch and becomes 21, the standard
                            // FTP control port.
                            port = Convert.ToInt32(sSession_Port);
                        }
                        catch
                        {
                            port = 21;
                        }
                        // Only the host name is passed to Connect. The port reaches the client
                        // solely through the RemoteEndPoint stored on ftp.Session here, so both
                        // assignments must stay in this order.
                        ftp.Session.RemoteEndPoint = new IPEndPoint(sSession_URL, port);
                        if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") WriteLogFile("StartTransfer() => Session connect begin...", 0, 1, 0, "");

                        ftpResponse = ftp.Connect(ftp.Session.RemoteEndPoint.HostNameOrAddress);
                        // 220 is the FTP reply for service ready for a new user. Any other first
                        // reply goes to the else branch, which logs "Initial connection failed!"
                        // and returns, ending the task before anything is dequeued.
                        if (ftpResponse.Code == 220)
                        {
                            ftpResponse_Msg = ftpResponse.Text;
                            ST_ServerStatus = "";
                            // Five-digit random token used as the encryption key. Next(99999)
                            // yields 0 through 99998 and "D5" pads it with zeros, so 42 becomes
                            // "00042". The "00000" default is kept only if the try block throws.
                            randomizeID = "00000";
                            try
                            {
                                rndnum = new Random();
                                tfrnum = rndnum.Next(99999);
                                randomizeID = tfrnum.ToString("D5");
                            }
                            catch (Exception)
                            {
                                ;
                            }
                            if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session")
                            {
                                WriteLogFile(" ", 0, 1, 0, "");
                                WriteLogFile("StartTransfer() --> Step 1", 0, 1, 0, "");
                            }
                            // Converting back to a number drops the padding, so "00042" becomes 42
                            // and the key text handed to stringEncrypt is "42", not "00042". That
                            // same number is appended after the "x$$@$$" marker on the encrypted
                            // user name, giving text of the form cipher + "x$$@$$42".
                            long iOutTxtLength = Convert.ToInt32(randomizeID);
                            ftpCmd_Usrname = LibObj.stringEncrypt(ftpCmd_usrPasscode, Convert.ToString(iOutTxtLength));
                            ftpCmd_Usrname = ftpCmd_Usrname + "x$$@$$" + iOutTxtLength.ToString();
                            // The password is encrypted with the same key. Because the key is
                            // random, both transmitted values differ on every sign-in.
                            ftpCmd_Password = LibObj.stringEncrypt(ftpCmd_Password, Convert.ToString(iOutTxtLength));
                            ftpCmd_Nm = "REIN";
                            ftpResponse_Msg = SendCommandToServer(ftp, "REIN");  // Reinitialize the connection. All parameter are set to default values
                            ftpResponse_Code = getFtpCode(ftpResponse_Msg);
                            // USER carries the encrypted user string with its key suffix, PASS the
                            // encrypted password, and ACCT the plain sAccount value. ftpCmd_Nm
                            // records which command is in flight, and getFtpCode pulls the numeric
                            // code out of each reply text.
                            ftpCmd_Nm = "USER";
                            ftpResponse_Msg = SendCommandToServer(ftp, "USER " + ftpCmd_Usrname);
                            ftpResponse_Code = getFtpCode(ftpResponse_Msg);
                            ftpCmd_Nm = "PASS";
                            ftpResponse_Msg = SendCommandToServer(ftp, "PASS " + ftpCmd_Password);
                            ftpResponse_Code = getFtpCode(ftpResponse_Msg);
                            ftpCmd_Nm = "ACCT";
                            ftpResponse_Msg = SendCommandToServer(ftp, "ACCT " + sAccount);
                            ftpResponse_Code = getFtpCode(ftpResponse_Msg);

                            // PWD and SYST follow the account command. Their reply texts land in
                            // ftpResponse_Msg and are overwritten in turn.
                            ftpResponse_Msg = SendCommandToServer(ftp, "PWD");

                            ftpResponse_Msg = SendCommandToServer(ftp, "SYST");

                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("StartTransfer() --> ST_SubFolder : " + ST_SubFolder, 0, 1, 0, "");
                                WriteLogFile("StartTransfer() --> sTfrSubFolder : " + sTfrSubFolder, 0, 1, 0, "");
                            }

                            // sTfrSubFolder is assigned per row only inside the queue loop, so
                            // during sign-in it still holds the value it was initialised with.
                            // When that differs from ST_SubFolder, the shared member is updated
                            // and DoMakeDirectory is called with it. The whole-file path repeats
                            // this comparison per row with the row's real subfolder.
                            if (ST_SubFolder != sTfrSubFolder)
                            {
                                ST_SubFolder = sTfrSubFolder;
                                DoMakeDirectory(sTfrSubFolder);
                            }
                        }
                        else
                        {
                            WriteLogFile("StartTransfer() --> Initial connection failed!", 0, 1, 0, "");
                            return;
                        }
                    }

                    // Step 2 marks the end of sign-in. The connection flag is logged again because
                    // the sign-in branch may have been skipped.
                    if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Debug")
                    {
                        WriteLogFile("StartTransfer() --> Step 2", 0, 1, 0, "");
                        WriteLogFile("StartTransfer() --> ftp.Connected : " + ftp.Connected.ToString(), 0, 1, 0, "");
                    }

                    // ci only stages the row index when a pause status lowers i by one in the
                    // branches below.
                    int ci = 0;

                    // bHasProtocolError is not set anywhere in this method. When it is already
                    // true, the task stops here before taking any queue item, so the queue is left
                    // exactly as it was.
                    if (bHasProtocolError)
                    {
                        WriteLogFile("StartTransfer() --> bHasProtocolError : " + bHasProtocolError.ToString(), 0, 1, 0, "");
                        return;
                    }

                    // If sign-in did not leave the client connected, the status text goes back to
                    // "Connecting to server..." and the task ends with the queue untouched.
                    if (!ftp.Connected)
                    {
                        WriteLogFile("StartTransfer(.) => ftp.Connected is disconnected : return", 0, 1, 0, "");
                        ST_ServerStatus = "Connecting to server...";
                        return;
                    }

                    // Runs until the queue is empty. The connection is re-tested at the top of
                    // every pass, so a disconnect, or a continue issued after one, ends the task
                    // at the next pass if the client is still down. The remaining items are left
                    // queued.
                    while (!transferQueue.IsEmpty)
                    {
                        if (!ftp.Connected)
                        {
                            WriteLogFile("StartTransfer(..) => ftp.Connected is disconnected : return", 0, 1, 0, "");
                            return;
                        }

                        if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") WriteLogFile("StartTransfer() --> Step 3", 0, 1, 0, "");

                        FtpTransfer currentOperation;
                        // TryDequeue can fail when another consumer takes the last item between
                        // the IsEmpty test and this call. The pass then does nothing, and the
                        // IsEmpty test ends the loop.
                        if (transferQueue.TryDequeue(out currentOperation))
                        {
                            // Unless bOverrideMemoryThreshold is set, a task may give up its
                            // session when work runs low. With items still queued but fewer than
                            // NumberOfConcurrentSessions, it compares ST_GetTransDetailsCNT with
                            // the queue length. For example, with 4 sessions, 2 items left and a
                            // count of 3, 3 > 2 triggers Session_Logout.
                            if (!bOverrideMemoryThreshold)
                            {
                                if (transferQueue.Count > 0)
                                {
                                    if (transferQueue.Count < NumberOfConcurrentSessions)
                                    {
                                        iRecCount = ST_GetTransDetailsCNT();
                                        if (iRecCount > transferQueue.Count)
                                        {
                                            // The logout ends the task only if the client reports
                                            // disconnected afterwards. The item already taken from
                                            // the queue is then not processed by this task.
                                            Session_Logout(ftp);
                                            if (!ftp.Connected)
                                            {
                                                return;
                                            }
                                        }
                                    }
                                }
                            }

                            // dtID is the row index into objDTtransfer for every read and write
                            // below. The same i is lowered by one on pause and reset to 0 on
                            // cancel.
                            i = currentOperation.dtID;

                            if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") WriteLogFile("StartTransfer() --> Step 4", 0, 1, 0, "");

                            // A null table, as a cancel leaves it, makes this pass skip the item
                            // and go straight back to the next dequeue.
                            if (objDTtransfer == null || objDTtransfer.Rows[i] == null)
                            {
                                if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") WriteLogFile("StartTransfer() --> (1)goto Next File. Because datatable is null or record count is 0.", 0, 1, 0, "");
                            }
                            else
                            {
                                // First version of the source path, without the subfolder. It is
                                // recomputed once SubFolder has been read, and that later value is
                                // the one used everywhere.
                                sSourcePath = AppendBS(SR_TemPath) + objDTtransfer.Rows[i]["StoreName"].ToString();
                                // ID, OrigSize and PrepSize are converted from their text. A blank
                                // DBNull value becomes "" and throws FormatException, which leaves
                                // the queue loop entirely through the outer catch.
                                intFileID = Convert.ToInt32(objDTtransfer.Rows[i]["ID"].ToString());
                                lngTraOrigSize = Convert.ToInt64(objDTtransfer.Rows[i]["OrigSize"].ToString());
                                lngTraPrepSize = Convert.ToInt64(objDTtransfer.Rows[i]["PrepSize"].ToString());
                                sorgFilePath = Convert.ToString(objDTtransfer.Rows[i]["Filename"].ToString());

                                // DBNull.ToString() returns an empty string, so a null BBOrigName
                                // ends up as "". A non-empty value later stops ResetArchieveBit
                                // from being called for this row.
                                if (string.IsNullOrEmpty(objDTtransfer.Rows[i]["BBOrigName"].ToString()))
                                {
                                    sBBOrigName = "";
                                }
                                else
                                {
                                    sBBOrigName = Convert.ToString(objDTtransfer.Rows[i]["BBOrigName"].ToString());
                                }

                                // A blank BBCatID becomes 0. Any positive value makes a successful
                                // upload record catSkiped instead of catTransferred as the row
                                // Status.
                                if (string.IsNullOrEmpty(objDTtransfer.Rows[i]["BBCatID"].ToString()))
                                {
                                    lngBBCatID = 0;
                                }
                                else
                                {
                                    lngBBCatID = Convert.ToInt64(objDTtransfer.Rows[i]["BBCatID"].ToString());
                                }

                                // ProcessStage, Filename and Extension are read here and read
                                // again after the pause wait. The later reads are the ones that
                                // drive the retry flag and the patch lookup.
                                sProcessStage = Convert.ToString(objDTtransfer.Rows[i]["ProcessStage"].ToString());
                                // LPathID goes through Convert.ToInt64 on its text, so a blank
                                // value throws FormatException in the same way as the ID
                                // conversion above.
                                intLPathID = Convert.ToInt64(objDTtransfer.Rows[i]["LPathID"].ToString());
                                sFilePathforBitBackup = Convert.ToString(objDTtransfer.Rows[i]["Filename"].ToString());
                                Extension = Convert.ToString(objDTtransfer.Rows[i]["Extension"].ToString());

                                // All forward slashes are removed, so "/sub/x" becomes "subx". The
                                // result names both the local temp subfolder and the remote folder
                                // under sFTPDirectory, which is built with AppendFS.
                                sTfrSubFolder = Convert.ToString(objDTtransfer.Rows[i]["SubFolder"].ToString());
                                sTfrSubFolder = sTfrSubFolder.Replace("/", "");

                                // The store name is both the local temp file name and the remote
                                // file name given to the upload, size-check and delete calls for a
                                // whole-file row.
                                sDestFileName = objDTtransfer.Rows[i]["StoreName"].ToString();
                                // Final local path: SR_TemPath, the subfolder and the store name,
                                // each joined through AppendBS. This replaces the path computed
                                // above.
                                sSourcePath = AppendBS(SR_TemPath) + AppendBS(sTfrSubFolder) + objDTtransfer.Rows[i]["StoreName"].ToString();

                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> sBBOrigName: " + sBBOrigName, 0, 1, 0, "");
                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> lngBBCatID: " + lngBBCatID, 0, 1, 0, "");
                                }

                                if (strNpLog == "MST")
                                {
                                    // MST logging writes the row's paths, sizes, table row count
                                    // and queue index under the row's own file ID and subfolder
                                    // arguments, one line per value.
                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> Before transfer.", 0, 1, intFileID, sTfrSubFolder);
                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> sSourcePath: " + sSourcePath, 0, 1, intFileID, sTfrSubFolder);
                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> sorgFilePath: " + sorgFilePath, 0, 1, intFileID, sTfrSubFolder);
                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> lngTraOrigSize: " + lngTraOrigSize, 0, 1, intFileID, sTfrSubFolder);
                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> lngTraPrepSize: " + lngTraPrepSize, 0, 1, intFileID, sTfrSubFolder);
                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> objDTtransfer.Rows.Count: " + objDTtransfer.Rows.Count, 0, 1, intFileID, sTfrSubFolder);
                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> currentOperation.dtID: " + currentOperation.dtID, 0, 1, intFileID, sTfrSubFolder);
                                }

                                try
                                {
                                    // These two members are reset for every row before the column
                                    // read. A row without the column, or a failing read, therefore
                                    // cannot inherit the previous row's download ID or flag.
                                    sOneDriveDownloadFileID = "";
                                    IsOneDriveDownloadFile = false;
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[i]["OneDriveDownloadFileID"].ToString()))
                                    {
                                        sOneDriveDownloadFileID = "";
                                    }
                                    else
                                    {
                                        sOneDriveDownloadFileID = Convert.ToString(objDTtransfer.Rows[i]["OneDriveDownloadFileID"].ToString());
                                    }

                                }
                                catch (Exception)
                                {
                                    ;
                                }

                                if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") WriteLogFile("StartTransfer() --> Step 5", 0, 1, 0, "");

                                // The four patch fields are read from the row only when bit backup
                                // is on and the temp store is SQL. Each read has its own guard, so
                                // a missing column or a non-numeric count keeps whatever the
                                // captured local held before. The MDB temp path reads patch data
                                // from objDTpatch instead.
                                if (ST_BitBackup)
                                {
                                    if (IsSQLTempDatabase)
                                    {
                                        try
                                        {
                                            sBasePatchName = Convert.ToString(objDTtransfer.Rows[i]["BasePatchName"].ToString());
                                        }
                                        catch
                                        {
                                            ;
                                        }

                                        try
                                        {
                                            intPatchCount = Convert.ToInt32(objDTtransfer.Rows[i]["PatchCount"].ToString());
                                        }
                                        catch
                                        {
                                            ;
                                        }

                                        try
                                        {
                                            intPatchStatus = Convert.ToInt32(objDTtransfer.Rows[i]["PatchStatus"].ToString());
                                        }
                                        catch
                                        {
                                            ;
                                        }

                                        try
                                        {
                                            sLastBaseName = Convert.ToString(objDTtransfer.Rows[i]["LastBaseName"].ToString());
                                        }
                                        catch
                                        {
                                            ;
                                        }
                                    }
                                }

                                try
                                {
                                    // IsPluginFile is true for any non-empty Plugin text. A
                                    // missing column throws inside the try and counts as no
                                    // plugin.
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[i]["Plugin"].ToString()))
                                    {
                                        IsPluginFile = false;
                                    }
                                    else
                                    {
                                        IsPluginFile = true;
                                    }
                                }
                                catch (Exception)
                                {
                                    IsPluginFile = false;
                                }

                                try
                                {
                                    // The plugin text itself goes into sPlugin under the same
                                    // rule: empty or missing gives "". This value later decides
                                    // whether patch bookkeeping runs.
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[i]["Plugin"].ToString()))
                                    {
                                        sPlugin = "";
                                    }
                                    else
                                    {
                                        sPlugin = objDTtransfer.Rows[i]["Plugin"].ToString();
                                    }
                                }
                                catch (Exception)
                                {
                                    sPlugin = "";
                                }

                                if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> Step 6", 0, 1, 0, "");
                                // Temp catalog connection string. By default it is SQL Server with
                                // integrated security. It switches to SQL authentication only when
                                // both SQLUserName and SQLPassword are non-empty, and Conn_Timeout
                                // is appended last. For a SQL temp store the string is also
                                // published as ActiveSQLTempDBConnString, which the split query
                                // reads.
                                if (IsSQLTempDatabase)
                                {
                                    sBatchConnStrMDB = "Server=" + SQLServerName + ";Integrated security=SSPI;database=" + SqlTempDatabaseName + Conn_Timeout;
                                    if (!string.IsNullOrEmpty(SQLUserName) && !string.IsNullOrEmpty(SQLPassword))
                                        sBatchConnStrMDB = "Server=" + SQLServerName + ";database=" + SqlTempDatabaseName + ";uid=" + SQLUserName + ";pwd=" + SQLPassword + ";Trusted_Connection=False" + Conn_Timeout;
                                    ActiveSQLTempDBConnString = sBatchConnStrMDB;
                                }
                                else
                                {
                                    // Otherwise the temp catalog is the Jet OLE DB file
                                    // SR_TempDBName in SR_TempDBLocation. Mode=16 is the ADO
                                    // share-deny-none mode.
                                    sBatchConnStrMDB = "Provider=Microsoft.Jet.Oledb.4.0; Data Source=" + AppendBS(SR_TempDBLocation) + SR_TempDBName + "; Mode=16";
                                }

                                // DBType 0 selects the Jet main catalog at MDBPath plus MDBName.
                                // Any other value selects the RBBACKUP database on SQLServerName,
                                // with the same authentication switch as the temp string.
                                if (DBType == 0)
                                {
                                    sTransConnStr = "Provider=Microsoft.Jet.Oledb.4.0; Data Source=" + AppendBS(MDBPath) + MDBName + "; Mode=16";
                                }
                                else
                                {
                                    sTransConnStr = "Server=" + SQLServerName + ";Integrated security=SSPI;database=RBBACKUP" + Conn_Timeout;
                                    if (!string.IsNullOrEmpty(SQLUserName) && !string.IsNullOrEmpty(SQLPassword))
                                        sTransConnStr = "Server=" + SQLServerName + ";database=RBBACKUP;uid=" + SQLUserName + ";pwd=" + SQLPassword + ";Trusted_Connection=False" + Conn_Timeout;
                                }

                                // The log copy replaces every occurrence of the password text with
                                // asterisks. The empty test is required because String.Replace
                                // throws on an empty search string.
                                string sTransConnStrLog = string.IsNullOrEmpty(SQLPassword) ? sTransConnStr : sTransConnStr.Replace(SQLPassword, "********");

                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> DBType : " + DBType, 0, 1, 0, "");
                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> IsSQLTempDatabase : " + IsSQLTempDatabase.ToString(), 0, 1, 0, "");
                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> sTransConnStr : " + sTransConnStrLog, 0, 1, 0, "");
                                }

                                // With a SQL temp store, SQLBTempConnString is set to the
                                // main-catalog string just built. The cancel paths below pass this
                                // member to UpdateDBTemp_SQL.
                                if (IsSQLTempDatabase)
                                    SQLBTempConnString = sTransConnStr;

                                if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> Step 7", 0, 1, 0, "");
                                // Raised here, before the pause wait, and lowered only at the very
                                // end of the lambda. The return statements inside the try skip
                                // that final line and leave the flag raised.
                                bSessionTransferinProgress = true;

                                bool bTransferCancelled = false;
                                // Wait loop. Each pass clears IsFileTransferred and re-reads
                                // BackupProgressStatus, repeating with no delay while the status
                                // is "Pause". Any other value falls through to the transfer, and
                                // "Cancel" breaks out and marks the task for exit.
                                do
                                {
                                    if (strNpLog == "True" || strNpLog == "Trans")
                                    {
                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> 3.1", 0, 1, 0, "");
                                    }

                                    IsFileTransferred = false;

                                    if (strNpLog == "True" || strNpLog == "Trans")
                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> BackupProgressStatus : " + BackupProgressStatus, 0, 1, 0, "");

                                    if (BackupProgressStatus == "Cancel")
                                    {
                                        // Nulling the shared table makes any later pass of this
                                        // method take the skip branch. UpdateDBTemp_* is called
                                        // with true, and ST_TransferStatus becomes "Completed"
                                        // only if that call reports success.
                                        objDTtransfer = null;

                                        if (IsSQLTempDatabase)
                                        {
                                            if (UpdateDBTemp_SQL(SQLBTempConnString, true))
                                                ST_TransferStatus = "Completed";
                                        }
                                        else
                                        {
                                            if (UpdateDBTemp_MDB(ST_DBTempConnString, true))
                                                ST_TransferStatus = "Completed";
                                        }

                                        bTransferCancelled = true;
                                        break;
                                    }
                                } while (BackupProgressStatus == "Pause");

                                // Leaves the queue loop. Items not yet dequeued stay in
                                // transferQueue.
                                if (bTransferCancelled)
                                    break;

                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> 4.1", 0, 1, 0, "");
                                }

                                if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session")
                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> Step 8", 0, 1, 0, "");

                                // A non-empty download ID, read before the wait, turns on the flag
                                // that appends sOneDriveDownloadFileText to the integrity log
                                // lines.
                                if (!string.IsNullOrEmpty(sOneDriveDownloadFileID))
                                    IsOneDriveDownloadFile = true;

                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> sOneDriveDownloadFileID: " + sOneDriveDownloadFileID, 0, 1, 0, "");
                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> IsOneDriveDownloadFile: " + IsOneDriveDownloadFile, 0, 1, 0, "");
                                }

                                // Fresh reads after the wait. ProcessStage decides bRetryInteg,
                                // while Filename and Extension feed the patch lookup and patch
                                // calls.
                                sProcessStage = Convert.ToString(objDTtransfer.Rows[i]["ProcessStage"].ToString());
                                sFilePathforBitBackup = Convert.ToString(objDTtransfer.Rows[i]["Filename"].ToString());
                                Extension = Convert.ToString(objDTtransfer.Rows[i]["Extension"].ToString());

                                try
                                {
                                    // The plugin flag and text are re-read after the wait under
                                    // the same rules as before, and these are the values the
                                    // archive-bit and patch steps use.
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[i]["Plugin"].ToString()))
                                    {
                                        IsPluginFile = false;
                                    }
                                    else
                                    {
                                        IsPluginFile = true;
                                    }
                                }
                                catch (Exception)
                                {
                                    IsPluginFile = false;
                                }

                                try
                                {
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[i]["Plugin"].ToString()))
                                    {
                                        sPlugin = "";
                                    }
                                    else
                                    {
                                        sPlugin = objDTtransfer.Rows[i]["Plugin"].ToString();
                                    }
                                }
                                catch (Exception)
                                {
                                    sPlugin = "";
                                }

                                // A positive LPathID replaces sorgFilePath with the name returned
                                // by the ST_GetFileName_256_* helper for the main catalog type. A
                                // value of 0 or less keeps the Filename column. The SQL
                                // catalog-insert paths later reset sorgFilePath to Filename before
                                // inserting.
                                intLPathID = Convert.ToInt64(objDTtransfer.Rows[i]["LPathID"].ToString());

                                if (intLPathID > 0)
                                {
                                    if (DBType == 0)
                                    {
                                        sorgFilePath = ST_GetFileName_256_MDB(sTransConnStr, intLPathID);
                                    }
                                    else
                                    {
                                        sorgFilePath = ST_GetFileName_256_SQL(intLPathID);
                                    }
                                }

                                if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session")
                                {
                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> Step 9", 0, 1, 0, "");
                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> Before split", 0, 1, 0, "");
                                }

                                // ST_OverrideNGTransfer forces stage "5", and stage "5" is what
                                // turns on bRetryInteg. With it on, most failure paths treat a
                                // failed upload as final: they count it, mark the row and write an
                                // exception. With it off, a failure mostly just clears temp state.
                                if (ST_OverrideNGTransfer) sProcessStage = "5";

                                if (sProcessStage == "5")
                                    bRetryInteg = true;
                                else
                                    bRetryInteg = false;

                                string SplitComp = "";
                                string DBSplit = string.Empty;
                                // Split rows upload each piece listed in the [Split] temp table,
                                // and other rows upload the single prepared file.
                                // Convert.ToBoolean on a DBNull Split value throws, which ends the
                                // queue loop through the outer catch.
                                if (Convert.ToBoolean(objDTtransfer.Rows[i]["Split"]))
                                {
                                    // Counts the pieces confirmed in this pass. The final catalog
                                    // insert runs only when this counter equals the number of
                                    // pending pieces fetched.
                                    long lngSplitsTransferred;
                                    lngSplitsTransferred = 0;

                                    // bSplit is a class member. After the piece loop, it combines
                                    // with a "Cancel" status to end the whole queue loop.
                                    bSplit = true;

                                    if (strNpLog == "True" || strNpLog == "Trans")
                                    {
                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> 4.2", 0, 1, 0, "");
                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> bSplit : " + bSplit, 0, 1, 0, "");
                                    }

                                    String sDestFileName_Split = string.Empty;
                                    String sSplitSourcePath = string.Empty;
                                    long lngSplitCompSize = 0;

                                    long lngTotalSplitSize;
                                    lngTotalSplitSize = 0;
                                    // Holds the remote store names of the pieces uploaded so far
                                    // for this row, in upload order. Each rollback deletes them
                                    // from sFTPDirectory plus the subfolder, reconnecting through
                                    // Session_ConnectHSFTP when the client is down.
                                    List<string> stackObj = new List<string>();
                                    string sTempLocationDodirectoryName = string.Empty;

                                    try
                                    {
                                        // The split key depends on the temp store: the row's ID
                                        // column for a SQL temp store, and its CatID column for
                                        // the MDB temp file.
                                        if (IsSQLTempDatabase) //IsSQLTempDatabase
                                            CatID = Convert.ToInt64(objDTtransfer.Rows[i]["ID"]);
                                        else
                                            CatID = Convert.ToInt64(objDTtransfer.Rows[i]["CatID"]);


                                        // Status '3' marks a piece already uploaded, which the
                                        // code sets after each success below. A row resumed later
                                        // therefore fetches only the pieces still pending. CatID
                                        // is numeric, so plain concatenation gives text such as
                                        // "[CatID]= 57".
                                        DBSplit = "SELECT * from [Split] Where [status] <> '3' AND [CatID]= " + CatID;
                                        if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> SQL : " + DBSplit.ToString(), 0, 1, 0, "");
                                        // Pending pieces come from the SQL temp store through
                                        // ActiveSQLTempDBConnString, or from the MDB temp file
                                        // located by folder and name.
                                        if (IsSQLTempDatabase)
                                        {
                                            dtSplt = GetData_TempSQL(ActiveSQLTempDBConnString, DBSplit, "Split");

                                        }
                                        else
                                        {
                                            dtSplt = GetData_MDB(SR_TempDBLocation, SR_TempDBName, DBSplit, "Split");
                                        }

                                        if (strNpLog == "True" || strNpLog == "Trans")
                                        {
                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer Split Data : CatID " + CatID.ToString(), 0, 1, 0, "");
                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer Split Data : QUERY " + DBSplit, 0, 1, 0, "");
                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer Split Data : SR_TempDBLocation  " + SR_TempDBLocation, 0, 1, 0, "");
                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer Split Data : SR_TempDBName  " + SR_TempDBName, 0, 1, 0, "");
                                        }

                                        if (strNpLog == "MST")
                                        {
                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer Split Data : CatID " + CatID.ToString(), 0, 1, intFileID, sTfrSubFolder);
                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer Split Data : QUERY " + DBSplit, 0, 1, intFileID, sTfrSubFolder);
                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer Split Data : SR_TempDBLocation  " + SR_TempDBLocation, 0, 1, intFileID, sTfrSubFolder);
                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer Split Data : SR_TempDBName  " + SR_TempDBName, 0, 1, intFileID, sTfrSubFolder);
                                        }

                                        // With no pending pieces, the else branch near the end of
                                        // this block treats the row as having no temp data.
                                        if (dtSplt != null && dtSplt.Rows.Count > 0)
                                        {
                                            // The temp directory to remove after success comes
                                            // from the first piece's SplitName, cut at its last
                                            // backslash, so "C:\t\job\a.001" gives "C:\t\job". A
                                            // name with no backslash makes Substring(0, -1) throw
                                            // ArgumentOutOfRangeException. The split handler
                                            // catches it and abandons the row.
                                            sTempLocationDodirectoryName = dtSplt.Rows[0]["SplitName"].ToString();

                                            if (!string.IsNullOrEmpty(sTempLocationDodirectoryName))
                                            {
                                                sTempLocationDodirectoryName = sTempLocationDodirectoryName.Substring(0, sTempLocationDodirectoryName.LastIndexOf("\\"));

                                                // PATH OF DELETION
                                                if (strNpLog == "True" || strNpLog == "Trans")
                                                    WriteLogFile("[splittemp] " + sTempLocationDodirectoryName, 0, 1, 0, "");

                                            }

                                            // Pieces are handled in table order. Every failure or
                                            // cancel inside breaks this loop. A success falls
                                            // through to the all-pieces check at the end of the
                                            // iteration.
                                            for (int j = 0; j < dtSplt.Rows.Count; j++)
                                            {
                                                // A cancel seen before a piece starts nulls the
                                                // shared table, resets i to 0 and updates temp
                                                // state. Only when that update succeeds is each
                                                // piece already on the server deleted and the status
                                                // set to "Completed".
                                                if (BackupProgressStatus == "Cancel")
                                                {
                                                    if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Split Cancel Backup..", 0, 1, 0, "");
                                                    i = 0;
                                                    objDTtransfer = null;

                                                    if (IsSQLTempDatabase)//Sql
                                                    {
                                                        if (UpdateDBTemp_SQL(SQLBTempConnString, true))
                                                        {
                                                            WriteLogFile("StartTransfer(1) => Revert the deleted files in Server Location", 0, 1, 0, "");
                                                            // Each delete runs on the live client, or after
                                                            // Session_ConnectHSFTP reconnects. A failed delete
                                                            // is logged and the loop goes on, so one bad piece
                                                            // does not stop the rest.
                                                            foreach (var filelist in stackObj)
                                                            {
                                                                try
                                                                {
                                                                    if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Split Cancel Backup.." + filelist.ToString(), 0, 1, 0, "");

                                                                    if (ftp.Connected)
                                                                    {
                                                                        ftp.Delete(AppendFS(sFTPDirectory, sTfrSubFolder) + filelist);
                                                                        if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Split Cancel Backup.. Deleting File from Server" + filelist.ToString(), 0, 1, 0, "");
                                                                    }
                                                                    else
                                                                    {
                                                                        if (Session_ConnectHSFTP(ftp, "StartTransfer(1)"))
                                                                        {
                                                                            ftp.Delete(AppendFS(sFTPDirectory, sTfrSubFolder) + filelist);
                                                                        }
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                                                                }
                                                            }
                                                            ST_TransferStatus = "Completed";

                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Same rollback for the MDB temp file, gated on
                                                        // UpdateDBTemp_MDB with ST_DBTempConnString instead
                                                        // of the SQL call.
                                                        if (UpdateDBTemp_MDB(ST_DBTempConnString, true))
                                                        {
                                                            WriteLogFile("StartTransfer(2) => Revert the deleted files in Server Location", 0, 1, 0, "");

                                                            foreach (var filelist in stackObj)
                                                            {
                                                                try
                                                                {
                                                                    if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Split Cancel Backup.." + filelist.ToString(), 0, 1, 0, "");

                                                                    if (ftp.Connected)
                                                                    {
                                                                        ftp.Delete(AppendFS(sFTPDirectory, sTfrSubFolder) + filelist);
                                                                        if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Split Cancel Backup.. Deleting File from Server" + filelist.ToString(), 3, 1, 0, "");
                                                                    }
                                                                    else
                                                                    {
                                                                        if (Session_ConnectHSFTP(ftp, "StartTransfer(2)"))
                                                                        {
                                                                            ftp.Delete(AppendFS(sFTPDirectory, sTfrSubFolder) + filelist);
                                                                        }
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                                                                }
                                                            }
                                                            ST_TransferStatus = "Completed";
                                                        }
                                                    }
                                                    // Exits the piece loop. The cancel test after the
                                                    // loop then ends the queue loop as well.
                                                    break;
                                                }

                                                // The local piece path is the temp root, the
                                                // subfolder and the piece's Storename. SplitComp
                                                // gets a provisional folder value here and is
                                                // renamed once the piece exists.
                                                sSplitSourcePath = AppendBS(SR_TemPath) + AppendBS(sTfrSubFolder) + dtSplt.Rows[j]["Storename"].ToString();
                                                SplitComp = AppendBS(SR_TemPath) + AppendBS(sTfrSubFolder);

                                                if (strNpLog == "True" || strNpLog == "Trans")
                                                {
                                                    // Debug dump of the piece row's columns. These are
                                                    // the same columns the SPLIT_DATA insert copies
                                                    // later.
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer Split Data : [SplitID] " + dtSplt.Rows[j]["SplitID"].ToString(), 0, 1, 0, "");
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer Split Data : [CatID] " + dtSplt.Rows[j]["CatID"].ToString(), 0, 1, 0, "");
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer Split Data : [StoreName] " + dtSplt.Rows[j]["Storename"].ToString(), 0, 1, 0, "");
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer Split Data : [SplitName] " + dtSplt.Rows[j]["SplitName"].ToString(), 0, 1, 0, "");
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer Split Data : [SplitSize] " + dtSplt.Rows[j]["SplitSize"].ToString(), 0, 1, 0, "");
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer Split Data : [CreatedDate] " + dtSplt.Rows[j]["CreatedDate"].ToString(), 0, 1, 0, "");
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer Split Data : [Createdname] " + AppendBS(SR_TemPath) + AppendBS(sTfrSubFolder) + dtSplt.Rows[j]["Storename"].ToString(), 0, 1, 0, "");
                                                }

                                                if (strNpLog == "MST")
                                                {
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer Split Data : [SplitID] " + dtSplt.Rows[j]["SplitID"].ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer Split Data : [CatID] " + dtSplt.Rows[j]["CatID"].ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer Split Data : [StoreName] " + dtSplt.Rows[j]["Storename"].ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer Split Data : [SplitName] " + dtSplt.Rows[j]["SplitName"].ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer Split Data : [SplitSize] " + dtSplt.Rows[j]["SplitSize"].ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer Split Data : [CreatedDate] " + dtSplt.Rows[j]["CreatedDate"].ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer Split Data : [Createdname] " + AppendBS(SR_TemPath) + AppendBS(sTfrSubFolder) + dtSplt.Rows[j]["Storename"].ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                    WriteLogFile("StartTransfer() Checking source File => source : " + sSplitSourcePath, 0, 1, 0, "");
                                                }

                                                // A missing local piece sends the row to the else
                                                // branch far below. That branch deletes uploaded
                                                // pieces and records the file as missing.
                                                if (File.Exists(sSplitSourcePath))
                                                {
                                                    // The progress text shows the whole file's original
                                                    // size, not the piece size. With an empty
                                                    // sCulturePath, or with the "English US" culture, it
                                                    // is built-in English. Otherwise key
                                                    // sTransferProgress2 of section frmZalroVel is read,
                                                    // defaulting to "Transferring".
                                                    ini_Culture = new INIFile(sCulturePath);
                                                    if (ini_Culture == null || string.IsNullOrEmpty(sCulturePath))
                                                        sTransferProgress = "Transferring (" + FileSize(lngTraOrigSize) + ")";
                                                    else
                                                    {
                                                        if (sCulture != "English US")
                                                            sTransferProgress = ini_Culture.IniReadValue("frmZalroVel", "sTransferProgress2", "Transferring") + " (" + FileSize(lngTraOrigSize) + ")";
                                                        else
                                                            sTransferProgress = "Transferring (" + FileSize(lngTraOrigSize) + ")";
                                                    }

                                                    try
                                                    {
                                                        // BCTransfer.ini next to the main catalog is removed
                                                        // before each upload. File.Delete does not throw for
                                                        // a missing file, and any other delete error is
                                                        // ignored.
                                                        File.Delete(AppendBS(MDBPath) + "BCTransfer.ini");
                                                    }
                                                    catch
                                                    {
                                                        ;
                                                    }

                                                    // The piece size comes from the file on disk. The
                                                    // SplitSize column is used only if the file
                                                    // disappears between the existence check and this
                                                    // read.
                                                    FileInfo file_1 = new FileInfo(sSplitSourcePath);
                                                    lngSplitCompSize = file_1.Exists ? file_1.Length : Convert.ToInt64(dtSplt.Rows[j]["SplitSize"]);

                                                    // Display name for the result logs: the original
                                                    // path plus the piece's extension. For example,
                                                    // "D:\r\a.xlsx" with SplitName ending "a.xlsx.003"
                                                    // gives "D:\r\a.xlsx.003".
                                                    SplitComp = sorgFilePath + Path.GetExtension(dtSplt.Rows[j]["SplitName"].ToString());
                                                    // The piece size fills both size arguments. The
                                                    // remote name is the piece's Storename, not
                                                    // sDestFileName.
                                                    if (Session_FileTransfer(ftp, intFileID, sSplitSourcePath, sTfrSubFolder, dtSplt.Rows[j]["Storename"].ToString().ToString(), sorgFilePath, lngSplitCompSize, bRetryInteg, lngSplitCompSize))
                                                    {
                                                        if (strNpLog == "True" || strNpLog == "Trans")
                                                        {
                                                            // Logs j + 1 against the row count so progress reads
                                                            // as, for example, 2 of 3.
                                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Counters [J+1] " + (j + 1), 0, 1, 0, "");
                                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Counters [J+1] " + dtSplt.Rows.Count, 0, 1, 0, "");
                                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => source : " + sSplitSourcePath.ToString(), 0, 1, 0, "");
                                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => sTfrSubFolder : " + sTfrSubFolder.ToString(), 0, 1, 0, "");
                                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Storename : " + dtSplt.Rows[j]["Storename"].ToString(), 0, 1, 0, "");
                                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => sorgFilePath : " + sorgFilePath.ToString(), 0, 1, 0, "");
                                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => lngSplitCompSize : " + lngSplitCompSize.ToString(), 0, 1, 0, "");
                                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => bRetryInteg : " + bRetryInteg, 0, 1, 0, "");
                                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => lngTraOrigSize : " + lngTraOrigSize, 0, 1, 0, "");

                                                        }

                                                        if (strNpLog == "MST")
                                                        {
                                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Counters [J+1] " + (j + 1), 0, 1, intFileID, sTfrSubFolder);
                                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Counters [J+1] " + dtSplt.Rows.Count, 0, 1, intFileID, sTfrSubFolder);
                                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => source : " + sSplitSourcePath.ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => sTfrSubFolder : " + sTfrSubFolder.ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Storename : " + dtSplt.Rows[j]["Storename"].ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => sorgFilePath : " + sorgFilePath.ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => lngSplitCompSize : " + lngSplitCompSize.ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => bRetryInteg : " + bRetryInteg, 0, 1, intFileID, sTfrSubFolder);
                                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => lngTraOrigSize : " + lngTraOrigSize, 0, 1, intFileID, sTfrSubFolder);

                                                        }

                                                        // Running total of uploaded piece bytes. If the row
                                                        // later fails, this is what
                                                        // IncrementFilesNotTransferred receives; pieces of
                                                        // 100 and 40 bytes give 140.
                                                        lngTotalSplitSize += lngSplitCompSize;

                                                        // Recorded only after the upload call succeeds, so a
                                                        // rollback deletes only pieces that actually reached
                                                        // the server.
                                                        stackObj.Add(dtSplt.Rows[j]["Storename"].ToString());

                                                        if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Start Transfer SplitModule File Transferred Sucessfully..." + sSplitSourcePath, 0, 1, 0, "");

                                                        #region //SERVER VALIDATION
                                                        // A cancel seen right after a piece lands runs the
                                                        // same gated rollback as above, now including the
                                                        // piece just added to stackObj.
                                                        if (BackupProgressStatus == "Cancel")
                                                        {
                                                            if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Split Cancel Backup..", 0, 1, 0, "");
                                                            i = 0;
                                                            objDTtransfer = null;

                                                            if (IsSQLTempDatabase)//Sql
                                                            {
                                                                if (UpdateDBTemp_SQL(SQLBTempConnString, true))
                                                                {
                                                                    WriteLogFile("StartTransfer(3) => Revert the deleted files in Server Location", 0, 1, 0, "");
                                                                    foreach (var filelist in stackObj)
                                                                    {
                                                                        try
                                                                        {
                                                                            if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Split Cancel Backup.." + filelist.ToString(), 0, 1, 0, "");

                                                                            if (ftp.Connected)
                                                                            {
                                                                                ftp.Delete(AppendFS(sFTPDirectory, sTfrSubFolder) + filelist);
                                                                                if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Split Cancel Backup.. Deleting File from Server" + filelist.ToString(), 0, 1, 0, "");
                                                                            }
                                                                            else
                                                                            {
                                                                                if (Session_ConnectHSFTP(ftp, "StartTransfer(3)"))
                                                                                {
                                                                                    ftp.Delete(AppendFS(sFTPDirectory, sTfrSubFolder) + filelist);
                                                                                }
                                                                            }
                                                                        }
                                                                        catch (Exception ex)
                                                                        {
                                                                            WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                                                                        }
                                                                    }
                                                                    ST_TransferStatus = "Completed";

                                                                }
                                                            }
                                                            else
                                                            {
                                                                if (UpdateDBTemp_MDB(ST_DBTempConnString, true))
                                                                {
                                                                    WriteLogFile("StartTransfer(4) => Revert the deleted files in Server Location", 0, 1, 0, "");

                                                                    foreach (var filelist in stackObj)
                                                                    {
                                                                        try
                                                                        {
                                                                            // This MDB-side rollback logs at level 3, where the
                                                                            // SQL-side copy above logs at level 0.
                                                                            if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Split Cancel Backup.." + filelist.ToString(), 3, 1, 0, "");

                                                                            if (ftp.Connected)
                                                                            {
                                                                                ftp.Delete(AppendFS(sFTPDirectory, sTfrSubFolder) + filelist);
                                                                                if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Split Cancel Backup.. Deleting File from Server" + filelist.ToString(), 3, 1, 0, "");
                                                                            }
                                                                            else
                                                                            {
                                                                                if (Session_ConnectHSFTP(ftp, "StartTransfer(4)"))
                                                                                {
                                                                                    ftp.Delete(AppendFS(sFTPDirectory, sTfrSubFolder) + filelist);
                                                                                }
                                                                            }
                                                                        }
                                                                        catch (Exception ex)
                                                                        {
                                                                            WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                                                                        }
                                                                    }
                                                                    ST_TransferStatus = "Completed";
                                                                }
                                                            }
                                                            break;
                                                        }
                                                        if (BackupProgressStatus == "Pause")
                                                        {
                                                            // A pause status lowers i by one through ci; for
                                                            // example, i = 7 gives ci = 7 and then i = 6.
                                                            ci = i;
                                                            i = ci - 1;
                                                        }

                                                        #region SERVER VALIDATION
                                                        // SERVER VALIDATION

                                                        if (ST_VerifyFileinServer)
                                                        {
                                                            // Server check. The value Session_VerifyServer
                                                            // returns for the remote piece path must equal the
                                                            // local piece size, and a mismatch gets one retry.
                                                            sDestFileName_Split = dtSplt.Rows[j]["Storename"].ToString();
                                                            long lngFileSize_Split = 0;
                                                            lngFileSize_Split = Session_VerifyServer(ftp, AppendFS(sFTPDirectory, sTfrSubFolder) + sDestFileName_Split, 0, 0);
                                                            if (lngFileSize_Split != lngSplitCompSize)
                                                            {
                                                                if (strNpLog == "True" || strNpLog == "Trans")
                                                                {
                                                                    // Mismatch logs show the piece name, the whole-file
                                                                    // destination name and both sizes, so the failing
                                                                    // piece can be matched to its file.
                                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Start Transfer SplitModule File Size [sDestFileName_Split] ..." + sDestFileName_Split.ToString(), 0, 1, 0, "");
                                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Start Transfer SplitModule File Size [sDestFileName] ..." + sDestFileName.ToString(), 0, 1, 0, "");
                                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Start Transfer SplitModule File Size [lngFileSize] ..." + lngFileSize_Split, 0, 1, 0, "");
                                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Start Transfer SplitModule File Size [lngSplitCompSize] ..." + lngSplitCompSize, 0, 1, 0, "");
                                                                }
                                                                if (strNpLog == "MST")
                                                                {
                                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Start Transfer SplitModule File Size [sDestFileName_Split] ..." + sDestFileName_Split.ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Start Transfer SplitModule File Size [sDestFileName] ..." + sDestFileName.ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Start Transfer SplitModule File Size [lngFileSize] ..." + lngFileSize_Split, 0, 1, intFileID, sTfrSubFolder);
                                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Start Transfer SplitModule File Size [lngSplitCompSize] ..." + lngSplitCompSize, 0, 1, intFileID, sTfrSubFolder);
                                                                }

                                                                // With Ftpsessions null the task stops outright. The
                                                                // shared table is nulled and isExistingFTPConn
                                                                // cleared, so the next call signs in again. Pieces
                                                                // already uploaded stay on the server.
                                                                if (Ftpsessions == null)
                                                                {
                                                                    objDTtransfer = null;
                                                                    isExistingFTPConn = false;
                                                                    return;
                                                                }

                                                                // A remote copy larger than the local piece, for
                                                                // example 1200 bytes against 1000, is deleted before
                                                                // the retry. A smaller remote copy is left for the
                                                                // retry upload.
                                                                if (lngFileSize_Split > lngSplitCompSize)
                                                                {
                                                                    try
                                                                    {
                                                                        if (ftp.Connected)
                                                                        {
                                                                            ftp.Delete(AppendFS(sFTPDirectory, sTfrSubFolder) + sDestFileName_Split);
                                                                        }
                                                                        else
                                                                        {
                                                                            if (Session_ConnectHSFTP(ftp, "StartTransfer(5)"))
                                                                                ftp.Delete(AppendFS(sFTPDirectory, sTfrSubFolder) + sDestFileName_Split);
                                                                        }
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                                                                    }
                                                                }

                                                                if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => StartTransfer(). --> Retry filetransfer...", 0, 1, 0, "");
                                                                if (strNpLog == "MST")
                                                                {
                                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => StartTransfer(). --> Retry filetransfer...", 0, 1, intFileID, sTfrSubFolder);
                                                                }

                                                                bool bRetrySplit = true;
                                                                // The retry passes bRetrySplit, which is always
                                                                // true. If the size still differs afterwards, the
                                                                // row is recorded as failed instead of being left
                                                                // for another attempt.
                                                                if (Session_FileTransfer(ftp, intFileID, sSplitSourcePath, sTfrSubFolder, dtSplt.Rows[j]["Storename"].ToString(), sorgFilePath, lngSplitCompSize, bRetrySplit, lngSplitCompSize))
                                                                {
                                                                    // Second size check after the retry upload. A
                                                                    // mismatch here ends the row as failed.
                                                                    lngFileSize_Split = Session_VerifyServer(ftp, AppendFS(sFTPDirectory, sTfrSubFolder) + sDestFileName_Split, 0, 0);
                                                                    if (lngFileSize_Split != lngSplitCompSize)
                                                                    {
                                                                        // Same early exit as the first check if Ftpsessions
                                                                        // became null while retrying.
                                                                        if (Ftpsessions == null)
                                                                        {
                                                                            objDTtransfer = null;
                                                                            isExistingFTPConn = false;
                                                                            return;
                                                                        }

                                                                        IsFileTransferred = false;
                                                                        // The temp catalog entry is cleared, passing true
                                                                        // and CatID. Then every [Split] row for CatID is
                                                                        // deleted from the temp store, so no pending piece
                                                                        // remains listed for this CatID.
                                                                        ClearCatalogTempforServerTransfer_MDB(sBatchConnStrMDB, intFileID, bRetrySplit, true, CatID);

                                                                        try
                                                                        {
                                                                            string strSQl = "Delete from [Split] Where [CatID]=" + CatID;
                                                                            if (Docrudoperation(sBatchConnStrMDB, strSQl))
                                                                            {
                                                                                if (strNpLog == "True" || strNpLog == "Trans")
                                                                                {
                                                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer [Split] IsFileTransferred " + IsFileTransferred, 3, 1, 0, "");
                                                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer [Split] query " + strSQl, 3, 1, 0, "");
                                                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer [Split] Status Split temp data cleared sucessfully ", 3, 1, 0, "");
                                                                                }
                                                                            }
                                                                        }
                                                                        catch (Exception)
                                                                        {
                                                                            ;
                                                                        }

                                                                        // bRetrySplit was set true just above, so this block
                                                                        // always runs. It deletes every uploaded piece,
                                                                        // counts the uploaded byte total as not transferred,
                                                                        // marks the row ProcessStage "3" with Status 1, and
                                                                        // writes exception 504 to the main catalog of the
                                                                        // current DBType.
                                                                        if (bRetrySplit)
                                                                        {
                                                                            WriteLogFile("StartTransfer(5) => Revert the deleted files in Server Location", 0, 1, 0, "");
                                                                            WriteLogFile("StartTransfer() => File is not transferred. FileName(7) : " + sDestFileName.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes)", 0, 1, 0, "");
                                                                            WriteLogFile("FILE INTEGRITY VERIFIED FAILED(" + intFileID.ToString() + "): " + sorgFilePath.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes)", 0, 0, 0, "");

                                                                            foreach (var filelist in stackObj)
                                                                            {
                                                                                try
                                                                                {
                                                                                    if (ftp.Connected)
                                                                                        ftp.Delete(AppendFS(sFTPDirectory, sTfrSubFolder) + filelist);
                                                                                    else
                                                                                    {
                                                                                        if (Session_ConnectHSFTP(ftp, "StartTransfer(6)"))
                                                                                            ftp.Delete(AppendFS(sFTPDirectory, sTfrSubFolder) + filelist);
                                                                                    }
                                                                                }
                                                                                catch (Exception ex)
                                                                                {
                                                                                    WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                                                                                }
                                                                            }

                                                                            IncrementFilesNotTransferred(lngTotalSplitSize);
                                                                            objDTtransfer.Rows[i]["ProcessStage"] = "3";
                                                                            objDTtransfer.Rows[i]["Status"] = 1;
                                                                            WriteLogFile("StartTransfer(). --> State : 2", 3, 1, 0, "");
                                                                            WriteLogFile("StartTransfer(). --> lngFileSize : " + lngFileSize_Split, 3, 1, 0, "");
                                                                            WriteLogFile("StartTransfer(). --> lngTraPrepSize : " + lngTraPrepSize, 3, 1, 0, "");

                                                                            // SetNameID goes through Convert.ToInt32. Filename
                                                                            // is passed twice, and Extension identifies the
                                                                            // entry in the exception table.
                                                                            if (DBType == 0)
                                                                                WriteException_MDB(sTransConnStr, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE INTEGRITY VERIFIED FAILED.", 504);
                                                                            else
                                                                                WriteException_SQL(sTransConnStr, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE INTEGRITY VERIFIED FAILED.", 504);
                                                                        }

                                                                        // Stops the piece loop. Remaining pieces of this row
                                                                        // are not attempted.
                                                                        break;
                                                                    }
                                                                    else
                                                                    {
                                                                        // Matched after the retry. The local piece is
                                                                        // deleted through the Delimon file API, whose
                                                                        // boolean result only controls the log line. A
                                                                        // delete exception is ignored.
                                                                        IsFileTransferred = true;
                                                                        try
                                                                        {
                                                                            if (Delimon.Win32.IO.File.Delete(sSplitSourcePath))
                                                                            {
                                                                                WriteLogFile("Split File Deleted from Cache" + sSplitSourcePath, 3, 1, 0, "");
                                                                            }
                                                                        }
                                                                        catch (Exception)
                                                                        {
                                                                            ;
                                                                        }

                                                                        // Counters: a single-piece row, or the last of
                                                                        // several pieces, counts the whole file once with
                                                                        // its original and prepared sizes. Earlier pieces
                                                                        // only add their bytes to FTPBytesTransferred. With
                                                                        // pieces of 100, 100 and 40 bytes, the first two add
                                                                        // 200 bytes and the third counts the file.
                                                                        if (dtSplt.Rows.Count == 1)
                                                                            IncrementFilesTransferred(lngTraOrigSize, lngTraPrepSize);
                                                                        else
                                                                        {
                                                                            if ((j + 1) == dtSplt.Rows.Count)
                                                                                IncrementFilesTransferred(lngTraOrigSize, lngTraPrepSize);
                                                                            else
                                                                            {
                                                                                FTPBytesTransferred = FTPBytesTransferred + lngSplitCompSize;
                                                                            }
                                                                        }
                                                                        // The row is marked stage "4" after every successful
                                                                        // piece, not only the last. Status is catSkiped when
                                                                        // BBCatID is positive, otherwise catTransferred. The
                                                                        // drive IDs are copied from the class members of the
                                                                        // same names.
                                                                        objDTtransfer.Rows[i]["ProcessStage"] = "4";
                                                                        if (lngBBCatID > 0)
                                                                            objDTtransfer.Rows[i]["Status"] = RBCommon.catEntryStatus.catSkiped; // ok
                                                                        else
                                                                            objDTtransfer.Rows[i]["Status"] = RBCommon.catEntryStatus.catTransferred; // ok

                                                                        objDTtransfer.Rows[i]["GoogleDriveFileID"] = GoogleDriveFileID;
                                                                        objDTtransfer.Rows[i]["OneDriveFileID"] = OneDriveFileID;
                                                                        // These log lines name the whole file (sDestFileName
                                                                        // and sSourcePath) with the piece size. SplitComp
                                                                        // provides the user-facing piece name.
                                                                        WriteLogFile("STORED as : " + AppendBS(sTfrSubFolder) + sDestFileName.ToString() + " - (Comp.Size: " + lngSplitCompSize.ToString() + " Bytes)", 3, 1, 0, "");
                                                                        WriteLogFile("TRANSFERRED : " + sSourcePath.ToString() + " - (Orig.Size: " + lngSplitCompSize.ToString() + " Bytes)", 3, 1, 0, "");
                                                                        WriteLogFile("STORED SIZE: " + SplitComp.ToString() + " - (Comp.Size: " + lngSplitCompSize.ToString() + " Bytes)", 2, 0, 0, "");
                                                                        if (IsOneDriveDownloadFile)
                                                                            WriteLogFile("FILE INTEGRITY VERIFIED: " + SplitComp.ToString() + " - (Orig.Size: " + lngSplitCompSize.ToString() + " Bytes)" + sOneDriveDownloadFileText, 1, 0, 0, "");
                                                                        else
                                                                            WriteLogFile("FILE INTEGRITY VERIFIED: " + SplitComp.ToString() + " - (Orig.Size: " + lngSplitCompSize.ToString() + " Bytes)", 1, 0, 0, "");
                                                                        WriteLogFile("Trans.Size : " + lngFileSize_Split, 3, 1, 0, "");
                                                                        WriteLogFile("File Transferred - [F.ID] = " + intFileID.ToString() + " - [FileName] = " + sorgFilePath + "[" + mlngFilesTransferred.ToString() + "] - [Size] = " + lngTraOrigSize.ToString() + " - [P.Stage] = " + sProcessStage.ToString(), 3, 1, 0, "");
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    IsFileTransferred = false;
                                                                    // The retry upload itself failed. Temp state is
                                                                    // cleared using the row's own bRetryInteg, and the
                                                                    // [Split] rows for CatID are deleted.
                                                                    ClearCatalogTempforServerTransfer_MDB(sBatchConnStrMDB, intFileID, bRetryInteg, true, CatID);

                                                                    try
                                                                    {
                                                                        string strSQl = "Delete from [Split] Where [CatID]=" + CatID;
                                                                        if (Docrudoperation(sBatchConnStrMDB, strSQl))
                                                                        {
                                                                            if (strNpLog == "True" || strNpLog == "Trans")
                                                                            {
                                                                                WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer [Split] IsFileTransferred " + IsFileTransferred, 0, 1, 0, "");
                                                                                WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer [Split] query " + strSQl, 0, 1, 0, "");
                                                                                WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer [Split] Status Split temp data cleared sucessfully ", 0, 1, 0, "");
                                                                            }
                                                                        }
                                                                    }
                                                                    catch (Exception)
                                                                    {
                                                                        ;
                                                                    }

                                                                    // Only with bRetryInteg on are the pieces rolled
                                                                    // back and the row recorded as failed with exception
                                                                    // 504. Otherwise the row keeps its stage, and the
                                                                    // piece loop still ends below.
                                                                    if (bRetryInteg)
                                                                    {
                                                                        if (strNpLog == "True" || strNpLog == "Trans")
                                                                        {
                                                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> State : 1", 0, 1, 0, "");
                                                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> lngFileSize : " + lngFileSize_Split, 0, 1, 0, "");
                                                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> lngTraPrepSize : " + lngTraPrepSize, 0, 1, 0, "");
                                                                        }

                                                                        IncrementFilesNotTransferred(lngTotalSplitSize);
                                                                        WriteLogFile("StartTransfer(6) => Revert the deleted files in Server Location", 0, 1, 0, "");
                                                                        WriteLogFile("File is not transferred. FileName(8) : " + sDestFileName.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes)", 0, 1, 0, "");
                                                                        WriteLogFile("FILE INTEGRITY VERIFIED FAILED(" + intFileID.ToString() + "): " + sorgFilePath.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes)", 0, 0, 0, "");

                                                                        foreach (var filelist in stackObj)
                                                                        {
                                                                            try
                                                                            {
                                                                                if (ftp.Connected)
                                                                                    ftp.Delete(AppendFS(sFTPDirectory, sTfrSubFolder) + filelist);
                                                                                else
                                                                                {
                                                                                    if (Session_ConnectHSFTP(ftp, "StartTransfer(7)"))
                                                                                        ftp.Delete(AppendFS(sFTPDirectory, sTfrSubFolder) + filelist);
                                                                                }
                                                                            }
                                                                            catch (Exception ex)
                                                                            {
                                                                                WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                                                                            }
                                                                        }

                                                                        objDTtransfer.Rows[i]["ProcessStage"] = "3";
                                                                        objDTtransfer.Rows[i]["Status"] = 1;

                                                                        if (DBType == 0)
                                                                            WriteException_MDB(sTransConnStr, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE INTEGRITY VERIFIED FAILED.", 504);
                                                                        else
                                                                            WriteException_SQL(sTransConnStr, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE INTEGRITY VERIFIED FAILED.", 504);
                                                                    }

                                                                    // Ends the piece loop whether or not the failure was
                                                                    // recorded.
                                                                    break;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // The first size check matched, so this is the same
                                                                // success handling as after a retry: delete the
                                                                // local piece, update the counters, and mark the row
                                                                // stage "4" with its status and drive IDs.
                                                                IsFileTransferred = true;
                                                                try
                                                                {
                                                                    if (Delimon.Win32.IO.File.Delete(sSplitSourcePath))
                                                                    {
                                                                        WriteLogFile("Split File Deleted from Cache" + sSplitSourcePath, 3, 1, 0, "");
                                                                    }
                                                                }
                                                                catch (Exception)
                                                                {
                                                                    ;
                                                                }

                                                                if (dtSplt.Rows.Count == 1)
                                                                    IncrementFilesTransferred(lngTraOrigSize, lngTraPrepSize);
                                                                else
                                                                {
                                                                    if ((j + 1) == dtSplt.Rows.Count)
                                                                        IncrementFilesTransferred(lngTraOrigSize, lngTraPrepSize);
                                                                    else
                                                                    {
                                                                        FTPBytesTransferred = FTPBytesTransferred + lngSplitCompSize;
                                                                    }
                                                                }

                                                                objDTtransfer.Rows[i]["ProcessStage"] = "4";
                                                                if (lngBBCatID > 0)
                                                                    objDTtransfer.Rows[i]["Status"] = RBCommon.catEntryStatus.catSkiped; // ok
                                                                else
                                                                    objDTtransfer.Rows[i]["Status"] = RBCommon.catEntryStatus.catTransferred; // ok

                                                                objDTtransfer.Rows[i]["GoogleDriveFileID"] = GoogleDriveFileID;
                                                                objDTtransfer.Rows[i]["OneDriveFileID"] = OneDriveFileID;
                                                                WriteLogFile("STORED as : " + AppendBS(sTfrSubFolder) + sDestFileName.ToString() + " - (Comp.Size: " + lngSplitCompSize.ToString() + " Bytes)", 3, 1, 0, "");
                                                                WriteLogFile("TRANSFERRED : " + sSourcePath.ToString() + " - (Orig.Size: " + lngSplitCompSize.ToString() + " Bytes)", 3, 1, 0, "");
                                                                WriteLogFile("STORED SIZE: " + SplitComp.ToString() + " - (Comp.Size: " + lngSplitCompSize.ToString() + " Bytes)", 2, 0, 0, "");
                                                                if (IsOneDriveDownloadFile)
                                                                    WriteLogFile("FILE INTEGRITY VERIFIED: " + SplitComp.ToString() + " - (Orig.Size: " + lngSplitCompSize.ToString() + " Bytes)" + sOneDriveDownloadFileText, 1, 0, 0, "");
                                                                else
                                                                    WriteLogFile("FILE INTEGRITY VERIFIED: " + SplitComp.ToString() + " - (Orig.Size: " + lngSplitCompSize.ToString() + " Bytes)", 1, 0, 0, "");
                                                                WriteLogFile("Trans.Size : " + lngFileSize_Split, 3, 1, 0, "");
                                                                WriteLogFile("File Transferred - [F.ID] = " + intFileID.ToString() + " - [FileName] = " + sorgFilePath + "[" + mlngFilesTransferred.ToString() + "] - [Size] = " + lngTraOrigSize.ToString() + " - [P.Stage] = " + sProcessStage.ToString(), 3, 1, 0, "");
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // No server check: a successful upload call alone
                                                            // counts as success. The last user-facing log line
                                                            // says TRANSFERRED instead of FILE INTEGRITY
                                                            // VERIFIED.
                                                            IsFileTransferred = true;
                                                            try
                                                            {
                                                                if (Delimon.Win32.IO.File.Delete(sSplitSourcePath))
                                                                {
                                                                    WriteLogFile("Split File Deleted from Cache" + sSplitSourcePath, 3, 1, 0, "");
                                                                }
                                                            }
                                                            catch (Exception)
                                                            {
                                                                ;
                                                            }

                                                            if (dtSplt.Rows.Count == 1)
                                                                IncrementFilesTransferred(lngTraOrigSize, lngTraPrepSize);
                                                            else
                                                            {
                                                                if ((j + 1) == dtSplt.Rows.Count)
                                                                    IncrementFilesTransferred(lngTraOrigSize, lngTraPrepSize);
                                                                else
                                                                {
                                                                    FTPBytesTransferred = FTPBytesTransferred + lngSplitCompSize;
                                                                }
                                                            }
                                                            objDTtransfer.Rows[i]["ProcessStage"] = "4";
                                                            if (lngBBCatID > 0)
                                                                objDTtransfer.Rows[i]["Status"] = RBCommon.catEntryStatus.catSkiped; // ok
                                                            else
                                                                objDTtransfer.Rows[i]["Status"] = RBCommon.catEntryStatus.catTransferred; // ok

                                                            objDTtransfer.Rows[i]["GoogleDriveFileID"] = GoogleDriveFileID;
                                                            objDTtransfer.Rows[i]["OneDriveFileID"] = OneDriveFileID;
                                                            WriteLogFile("STORED as : " + AppendBS(sTfrSubFolder) + sDestFileName.ToString() + " - (Comp.Size: " + lngSplitCompSize.ToString() + " Bytes)", 3, 1, 0, "");
                                                            WriteLogFile("TRANSFERRED : " + sSourcePath.ToString() + " - (Orig.Size: " + lngSplitCompSize.ToString() + " Bytes)", 3, 1, 0, "");
                                                            WriteLogFile("STORED SIZE: " + SplitComp.ToString() + " - (Comp.Size: " + lngSplitCompSize.ToString() + " Bytes)", 2, 0, 0, "");
                                                            WriteLogFile("TRANSFERRED: " + SplitComp.ToString() + " - (Orig.Size: " + lngSplitCompSize.ToString() + " Bytes)", 1, 0, 0, "");
                                                            WriteLogFile("File Transferred - [F.ID] = " + intFileID.ToString() + " - [FileName] = " + sorgFilePath + "[" + mlngFilesTransferred.ToString() + "] - [Size] = " + lngTraOrigSize.ToString() + " - [P.Stage] = " + sProcessStage.ToString(), 3, 1, 0, "");
                                                        }
                                                        if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("StartTransfer(...) => IsFileTransferred : " + IsFileTransferred, 0, 1, 0, "");
                                                        // After any success branch, the piece counter rises,
                                                        // and the [Split] row gets status 3 along with the
                                                        // drive IDs. The in-memory dtSplt row receives the
                                                        // same IDs so the SPLIT_DATA insert below can copy
                                                        // them.
                                                        if (IsFileTransferred)
                                                        {
                                                            try
                                                            {
                                                                lngSplitsTransferred++;
                                                                // Single quotes are doubled for SQL string literals,
                                                                // so O'Neil becomes O''Neil. The row is matched by
                                                                // SplitName. A failed update is swallowed, but the
                                                                // counter was already raised, so the piece still
                                                                // counts.
                                                                string strUpdateQuery = "UPDATE [Split] SET GoogleDriveFileID = '" + GoogleDriveFileID.Replace("'", "''") + "',OneDriveFileID='" + OneDriveFileID.Replace("'", "''") + "', [Status] = 3 WHERE [SplitName] = '" + dtSplt.Rows[j]["SplitName"].ToString().Replace("'", "''") + "'";
                                                                if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("StartTransfer(...) => Query : " + strUpdateQuery, 0, 1, 0, "");
                                                                dtSplt.Rows[j]["GoogleDriveFileID"] = GoogleDriveFileID;
                                                                dtSplt.Rows[j]["OneDriveFileID"] = OneDriveFileID;
                                                                Docrudoperation(sBatchConnStrMDB, strUpdateQuery);
                                                            }
                                                            catch (Exception)
                                                            {
                                                                ;
                                                            }
                                                        }
                                                        #endregion

                                                        #endregion
                                                    }
                                                    else
                                                    {
                                                        // The upload call failed. A cancel here nulls the
                                                        // table, resets i, updates temp state, sets
                                                        // "Completed" on success and leaves the piece loop.
                                                        if (BackupProgressStatus == "Cancel")
                                                        {
                                                            i = 0;
                                                            objDTtransfer = null;
                                                            if (IsSQLTempDatabase)//Sql
                                                            {
                                                                if (UpdateDBTemp_SQL(SQLBTempConnString, true))
                                                                    ST_TransferStatus = "Completed";
                                                            }
                                                            else
                                                            {
                                                                if (UpdateDBTemp_MDB(ST_DBTempConnString, true))
                                                                    ST_TransferStatus = "Completed";
                                                            }

                                                            break;
                                                        }

                                                        if (BackupProgressStatus == "Pause")
                                                        {
                                                            ci = i;
                                                            i = ci - 1;
                                                        }
                                                        // Failure without cancel. ClearCatalogTemp gets
                                                        // false and 0, meaning no CatID, and the [Split]
                                                        // rows for CatID are still deleted.
                                                        IsFileTransferred = false;
                                                        ClearCatalogTempforServerTransfer_MDB(sBatchConnStrMDB, intFileID, bRetryInteg, false, 0);

                                                        try
                                                        {
                                                            string strSQl = "Delete from [Split] Where [CatID]=" + CatID;
                                                            if (Docrudoperation(sBatchConnStrMDB, strSQl))
                                                            {
                                                                if (strNpLog == "True" || strNpLog == "Trans")
                                                                {
                                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer [Split] IsFileTransferred " + IsFileTransferred, 0, 1, 0, "");
                                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer [Split] query " + strSQl, 0, 1, 0, "");
                                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer [Split] Status Split temp data cleared sucessfully ", 0, 1, 0, "");
                                                                }
                                                            }
                                                        }
                                                        catch (Exception)
                                                        {
                                                            ;
                                                        }

                                                        // With bRetryInteg on, the remote object named
                                                        // sDestFileName is deleted. The uploaded byte total
                                                        // is then counted as not transferred, the row is
                                                        // marked stage "3" with Status 1, and exception 604
                                                        // follows.
                                                        if (bRetryInteg)
                                                        {
                                                            try
                                                            {
                                                                if (ftp.Connected)
                                                                {
                                                                    ftp.Delete(AppendFS(sFTPDirectory, sTfrSubFolder) + sDestFileName);
                                                                }
                                                                else
                                                                {
                                                                    if (Session_ConnectHSFTP(ftp, "StartTransfer(8)"))
                                                                    {
                                                                        ftp.Delete(AppendFS(sFTPDirectory, sTfrSubFolder) + sDestFileName);
                                                                    }
                                                                }
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                                                            }

                                                            IncrementFilesNotTransferred(lngTotalSplitSize);
                                                            WriteLogFile("File is not transferred. FileName(9) : " + sDestFileName.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes)", 0, 1, 0, "");
                                                            WriteLogFile("FILE NOT TRANSFERRED: " + sDestFileName.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes)", 0, 0, 0, "");
                                                            objDTtransfer.Rows[i]["ProcessStage"] = "3";
                                                            objDTtransfer.Rows[i]["Status"] = 1;

                                                            // A positive LPathID also has its long-path record
                                                            // deleted through the DeleteLongPath256_* helper for
                                                            // the current DBType.
                                                            if (intLPathID > 0)
                                                            {
                                                                if (DBType == 0)
                                                                    DeleteLongPath256_MDB(sTransConnStr, intLPathID);
                                                                else
                                                                    DeleteLongPath256_SQL(intLPathID);
                                                            }

                                                            // The exception 604 text repeats FTPFileRetry twice;
                                                            // a value of 3 gives "Maximum retry count reached (3
                                                            // out of 3)".
                                                            if (DBType == 0)
                                                            {
                                                                WriteException_MDB(sTransConnStr, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE NOT TRANSFERRED. Maximum retry count reached (" + FTPFileRetry.ToString() + " out of " + FTPFileRetry.ToString() + ")", 604);
                                                            }
                                                            else
                                                            {
                                                                WriteException_SQL(sTransConnStr, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE NOT TRANSFERRED. Maximum retry count reached (" + FTPFileRetry.ToString() + " out of " + FTPFileRetry.ToString() + ")", 604);
                                                            }
                                                        }

                                                        // The rollback here runs regardless of bRetryInteg,
                                                        // so the pieces sent for this row are removed from
                                                        // the server before the loop ends.
                                                        WriteLogFile("StartTransfer(7) => Revert the deleted files in Server Location", 0, 1, 0, "");
                                                        foreach (var filelist in stackObj)
                                                        {
                                                            try
                                                            {
                                                                if (ftp.Connected)
                                                                    ftp.Delete(AppendFS(sFTPDirectory, sTfrSubFolder) + filelist);
                                                                else
                                                                {
                                                                    if (Session_ConnectHSFTP(ftp, "StartTransfer(9)"))
                                                                        ftp.Delete(AppendFS(sFTPDirectory, sTfrSubFolder) + filelist);
                                                                }
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                                                            }
                                                        }
                                                        break;
                                                    }

                                                    // intSedChk counts SPLIT_DATA rows inserted
                                                    // successfully. It is declared per iteration and
                                                    // only accumulated.
                                                    Int64 intSedChk = 0;

                                                    // Commit happens once, on the iteration that brings
                                                    // the counter up to the pending-piece count. With
                                                    // three pending pieces, that is j = 2, when the
                                                    // counter reaches 3. A row with a failed piece never
                                                    // gets here, because failures break the loop first.
                                                    if (lngSplitsTransferred == dtSplt.Rows.Count)
                                                    {
                                                        if (DBType == 0)
                                                        {
                                                            // MDB main catalog. The primary entry for row i is
                                                            // inserted first, and only if that succeeds are
                                                            // SPLIT_DATA rows written, one per pending piece,
                                                            // all carrying the catID member value.
                                                            if (InsertPrimaryCatalogforServerTransfer_MDB(sTransConnStr, i))
                                                            {
                                                                for (int lvl = 0; lvl < dtSplt.Rows.Count; lvl++)
                                                                {
                                                                    string strQuery = "INSERT INTO [SPLIT_DATA] (CatID,SplitName,StoreName,SplitSize,SplitType,CreatedDate,GoogleDriveFileID,OneDriveFileID) VALUES (";
                                                                    // Every value is written as quoted text. SplitName,
                                                                    // StoreName and the drive IDs have their single
                                                                    // quotes doubled. SplitSize, SplitType and
                                                                    // CreatedDate are inserted as their default string
                                                                    // forms.
                                                                    strQuery = strQuery + "'" + catID + "','" + dtSplt.Rows[lvl]["SplitName"].ToString().Replace("'", "''") + "','" + dtSplt.Rows[lvl]["StoreName"].ToString().Replace("'", "''") + "','" + dtSplt.Rows[lvl]["SplitSize"]
                                                                        + "','" + dtSplt.Rows[lvl]["SplitType"] + "','" + dtSplt.Rows[lvl]["CreatedDate"] + "','" + dtSplt.Rows[lvl]["GoogleDriveFileID"].ToString().Replace("'", "''") + "','" + dtSplt.Rows[lvl]["OneDriveFileID"].ToString().Replace("'", "''") + "')";
                                                                    if (Docrudoperation(sTransConnStr, strQuery))
                                                                        intSedChk = intSedChk + 1;
                                                                }

                                                                // catID is set to 0 once its SPLIT_DATA rows are
                                                                // written.
                                                                catID = 0;

                                                                try
                                                                {
                                                                    // The temp split directory is first removed
                                                                    // non-recursively. If that call returns false, it is
                                                                    // removed recursively. Any exception is ignored.
                                                                    if (Delimon.Win32.IO.Directory.Delete(@sTempLocationDodirectoryName))
                                                                    {
                                                                    }
                                                                    else
                                                                    {
                                                                        Delimon.Win32.IO.Directory.Delete(@sTempLocationDodirectoryName, true);
                                                                    }
                                                                }
                                                                catch (Exception)
                                                                {
                                                                    ; ;
                                                                }

                                                                // ResetArchieveBit runs on the original path only
                                                                // when all of these hold: the temp path is set, the
                                                                // row counts as transferred, it is not a plugin
                                                                // file, and BBOrigName is empty.
                                                                if (string.IsNullOrEmpty(sSourcePath))
                                                                {
                                                                }
                                                                else
                                                                {
                                                                    if (IsFileTransferred)
                                                                    {
                                                                        if (!IsPluginFile)
                                                                        {
                                                                            if (!string.IsNullOrEmpty(sBBOrigName))
                                                                            {
                                                                            }
                                                                            else
                                                                            {
                                                                                ResetArchieveBit(sorgFilePath);
                                                                            }
                                                                        }
                                                                    }
                                                                }

                                                                // Removes the whole-file temp copy at sSourcePath if
                                                                // one is present. Split pieces were already deleted
                                                                // one by one after upload.
                                                                try
                                                                {
                                                                    if (File.Exists(sSourcePath))
                                                                    {
                                                                        File.Delete(sSourcePath);
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    WriteLogFile("Excp(StartTransfer(File.Exists)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                                                                    WriteLogFile("StartTransfer(). -- sSourcePath : " + sSourcePath.ToString(), 0, 1, 0, "");
                                                                }

                                                                //update patch
                                                                if (ST_BitBackup && sPlugin != "Exchange Server")
                                                                {
                                                                    // Patch bookkeeping runs for bit backup unless
                                                                    // sPlugin matches the excluded name in the
                                                                    // condition. Values start as empty and 0, so a file
                                                                    // with no objDTpatch row takes the update path with
                                                                    // empty names.
                                                                    string sPatchBaseName = "";
                                                                    String sPatchLastBaseName = "";
                                                                    int intPatchCnt = 0;
                                                                    int intPatchStat = 0;

                                                                    // objDTpatch is filtered by exact match between its
                                                                    // FileName column and the Filename read after the
                                                                    // wait. Only the first matching row supplies values.
                                                                    var rows = objDTpatch.AsEnumerable().Where(myRow => myRow.Field<string>("FileName") == sFilePathforBitBackup);

                                                                    if (rows != null && rows.Any())
                                                                    {
                                                                        DataTable myNewTable = rows.CopyToDataTable();
                                                                        if (myNewTable != null && myNewTable.Rows.Count > 0)
                                                                        {
                                                                            sPatchBaseName = System.Convert.ToString(myNewTable.Rows[0]["BasePatchName"] ?? "");
                                                                            sPatchLastBaseName = System.Convert.ToString(myNewTable.Rows[0]["LastBaseName"] ?? "");
                                                                            intPatchCnt = System.Convert.ToInt32(myNewTable.Rows[0]["PatchCount"] ?? "0");
                                                                            intPatchStat = System.Convert.ToInt32(myNewTable.Rows[0]["PatchStatus"] ?? "0");
                                                                        }
                                                                    }

                                                                    // A LastBaseName of "INS", in any letter case,
                                                                    // inserts a new patch record. Anything else,
                                                                    // including the empty default, updates one. The
                                                                    // results of both calls are ignored.
                                                                    if (sPatchLastBaseName.ToUpper() == "INS")
                                                                    {
                                                                        if (InsertPatch_MDB(sTransConnStr, SetID, sFilePathforBitBackup, Extension, sPatchBaseName, sPatchLastBaseName, intPatchCnt, intPatchStat))
                                                                        {
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        if (UpdatePatch_MDB(sTransConnStr, SetID, sFilePathforBitBackup, Extension, sPatchBaseName, sPatchLastBaseName, intPatchCnt, intPatchStat, sFilePathforBitBackup))
                                                                        {
                                                                        }
                                                                    }
                                                                }

                                                                //Clear temp catalog
                                                                if (File.Exists(AppendBS(SR_TempDBLocation) + SR_TempDBName) || !string.IsNullOrEmpty(SR_TempDBName))
                                                                {
                                                                    ClearCatalogTempforServerTransfer_MDB(sBatchConnStrMDB, intFileID, true, false, 0);
                                                                }
                                                            }
                                                        }
                                                        else //sql
                                                        {
                                                            // SQL main catalog. The MST lines log the row's
                                                            // Filename and File columns before the insert.
                                                            if (strNpLog == "MST")
                                                            {
                                                                WriteLogFile("StartTransfer (" + intFileID.ToString() + ") --> sTransConnStr : " + sTransConnStrLog, 0, 1, intFileID, sTfrSubFolder);
                                                                WriteLogFile("StartTransfer (" + intFileID.ToString() + ") --> i : " + i.ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                                WriteLogFile("StartTransfer (" + intFileID.ToString() + ") --> FileName : " + objDTtransfer.Rows[i]["Filename"].ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                                WriteLogFile("StartTransfer (" + intFileID.ToString() + ") --> File : " + objDTtransfer.Rows[i]["File"].ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                                WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> sorgFilePath: " + sorgFilePath, 0, 1, intFileID, sTfrSubFolder);
                                                                WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> lngTraPrepSize: " + lngTraPrepSize, 0, 1, intFileID, sTfrSubFolder);
                                                            }

                                                            // Long-path rows fall back to the Filename column
                                                            // for the SQL insert, overriding the long name
                                                            // looked up earlier.
                                                            if (intLPathID > 0)
                                                            {
                                                                sorgFilePath = Convert.ToString(objDTtransfer.Rows[i]["Filename"].ToString());
                                                            }

                                                            // The primary entry is inserted with the destination
                                                            // name, subfolder and prepared size. SPLIT_DATA rows
                                                            // follow only when this succeeds.
                                                            if (InsertPrimaryCatalogforServerTransfer_SQL(sTransConnStr, i, intFileID, sDestFileName, sorgFilePath, sTfrSubFolder, lngTraPrepSize.ToString()))
                                                            {

                                                                // For a SQL temp store, the pieces are re-read
                                                                // without the status filter. Pieces finished in
                                                                // earlier runs (status 3) are therefore included in
                                                                // SPLIT_DATA. For the MDB temp file, dtSplt keeps
                                                                // the pending list fetched above.
                                                                if (IsSQLTempDatabase) //IsSQLTempDatabase
                                                                    CatID = Convert.ToInt64(objDTtransfer.Rows[i]["ID"]);
                                                                string strQuery1 = "SELECT * from [Split] Where [CatID] = " + CatID;
                                                                if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> SQL1 : " + strQuery1.ToString(), 0, 1, 0, "");
                                                                if (IsSQLTempDatabase) //IsSQLTempDatabase
                                                                    dtSplt = GetData_TempSQL(ActiveSQLTempDBConnString, strQuery1, "Split");

                                                                for (int k = 0; k < dtSplt.Rows.Count; k++)
                                                                {

                                                                    string strQuery = "INSERT INTO [SPLIT_DATA] (CatID,SplitName,StoreName,SplitSize,SplitType,CreatedDate,GoogleDriveFileID,OneDriveFileID) VALUES (";
                                                                    // The N prefix makes the text columns Unicode
                                                                    // literals for SQL Server. Quoting otherwise matches
                                                                    // the MDB insert.
                                                                    strQuery = strQuery + "'" + catID + "',N'" + dtSplt.Rows[k]["SplitName"].ToString().Replace("'", "''") + "',N'" + dtSplt.Rows[k]["StoreName"].ToString().Replace("'", "''") + "','" + dtSplt.Rows[k]["SplitSize"]
                                                                        + "','" + dtSplt.Rows[k]["SplitType"] + "','" + dtSplt.Rows[k]["CreatedDate"] + "',N'" + dtSplt.Rows[k]["GoogleDriveFileID"].ToString().Replace("'", "''") + "',N'" + dtSplt.Rows[k]["OneDriveFileID"].ToString().Replace("'", "''") + "')";
                                                                    if (Docrudoperation_SQL(sTransConnStr, strQuery))
                                                                        intSedChk = intSedChk + 1;
                                                                }

                                                                // Re-reads the pending pieces for a SQL temp store,
                                                                // so after the inserts dtSplt holds that filtered
                                                                // list.
                                                                if (IsSQLTempDatabase) CatID = Convert.ToInt64(objDTtransfer.Rows[i]["ID"]); //IsSQLTempDatabase
                                                                string strQuery2 = "SELECT * from [Split] Where [status] <> '3' AND [CatID]= " + CatID;
                                                                if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> SQL2 : " + strQuery2.ToString(), 0, 1, 0, "");
                                                                if (IsSQLTempDatabase) dtSplt = GetData_TempSQL(ActiveSQLTempDBConnString, strQuery2, "Split");

                                                                catID = 0;

                                                                // Same directory cleanup as the MDB branch: a
                                                                // non-recursive delete first, then a recursive one,
                                                                // with errors ignored.
                                                                try
                                                                {
                                                                    if (Delimon.Win32.IO.Directory.Delete(@sTempLocationDodirectoryName))
                                                                    {
                                                                    }
                                                                    else
                                                                    {
                                                                        Delimon.Win32.IO.Directory.Delete(@sTempLocationDodirectoryName, true);
                                                                    }
                                                                }
                                                                catch (Exception)
                                                                {
                                                                    ; ;
                                                                }

                                                                if (string.IsNullOrEmpty(sSourcePath))
                                                                {
                                                                }
                                                                else
                                                                {
                                                                    if (IsFileTransferred)
                                                                    {
                                                                        if (!IsPluginFile)
                                                                        {
                                                                            if (!string.IsNullOrEmpty(sBBOrigName))
                                                                            {
                                                                            }
                                                                            else
                                                                            {
                                                                                ResetArchieveBit(sorgFilePath);
                                                                            }
                                                                        }
                                                                    }
                                                                }

                                                                try
                                                                {
                                                                    if (File.Exists(sSourcePath))
                                                                    {
                                                                        File.Delete(sSourcePath);
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    WriteLogFile("Excp(StartTransfer(File.Exists)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                                                                    WriteLogFile("StartTransfer(). -- sSourcePath : " + sSourcePath.ToString(), 0, 1, 0, "");
                                                                }

                                                                //update patch
                                                                if (ST_BitBackup && sPlugin != "Exchange Server")
                                                                {
                                                                    string sPatchBaseName = "";
                                                                    String sPatchLastBaseName = "";
                                                                    int intPatchCnt = 0;
                                                                    int intPatchStat = 0;

                                                                    // The SQL temp store uses the patch fields read from
                                                                    // the transfer row earlier. The MDB temp file looks
                                                                    // them up in objDTpatch.
                                                                    if (IsSQLTempDatabase) //IsSQLTempDatabase
                                                                    {
                                                                        sPatchBaseName = sBasePatchName;
                                                                        intPatchCnt = intPatchCount;
                                                                        intPatchStat = intPatchStatus;
                                                                        sPatchLastBaseName = sLastBaseName;
                                                                    }
                                                                    else
                                                                    {
                                                                        var rows = objDTpatch.AsEnumerable().Where(myRow => myRow.Field<string>("FileName") == sFilePathforBitBackup);

                                                                        if (rows != null && rows.Any())
                                                                        {
                                                                            DataTable myNewTable = rows.CopyToDataTable();
                                                                            if (myNewTable != null && myNewTable.Rows.Count > 0)
                                                                            {
                                                                                sPatchBaseName = System.Convert.ToString(myNewTable.Rows[0]["BasePatchName"] ?? "");
                                                                                sPatchLastBaseName = System.Convert.ToString(myNewTable.Rows[0]["LastBaseName"] ?? "");
                                                                                intPatchCnt = System.Convert.ToInt32(myNewTable.Rows[0]["PatchCount"] ?? "0");
                                                                                intPatchStat = System.Convert.ToInt32(myNewTable.Rows[0]["PatchStatus"] ?? "0");
                                                                            }
                                                                        }
                                                                    }

                                                                    // Insert or update follows the same "INS" rule, here
                                                                    // through the SQL helpers. UpdatePatch_SQL takes no
                                                                    // connection string.
                                                                    if (sPatchLastBaseName.ToUpper() == "INS")
                                                                    {
                                                                        if (InsertPatch_SQL(sTransConnStr, SetID, sFilePathforBitBackup, Extension, sPatchBaseName, sPatchLastBaseName, intPatchCnt, intPatchStat))
                                                                        {
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        if (UpdatePatch_SQL(SetID, sFilePathforBitBackup, Extension, sPatchBaseName, sPatchLastBaseName, intPatchCnt, intPatchStat, sFilePathforBitBackup))
                                                                        {
                                                                        }
                                                                    }
                                                                }

                                                                //Clear temp catalog
                                                                if (File.Exists(AppendBS(SR_TempDBLocation) + SR_TempDBName) || !string.IsNullOrEmpty(SR_TempDBName))
                                                                {
                                                                    // Besides the temp catalog entry, the [Split] rows
                                                                    // for CatID are deleted from the temp store, so a
                                                                    // finished split leaves no pieces listed.
                                                                    ClearCatalogTempforServerTransfer_MDB(sBatchConnStrMDB, intFileID, true, false, 0);

                                                                    try
                                                                    {
                                                                        string strSQl = "Delete from [Split] Where [CatID]=" + CatID;
                                                                        if (Docrudoperation(sBatchConnStrMDB, strSQl))
                                                                        {
                                                                            if (strNpLog == "True" || strNpLog == "Trans")
                                                                            {
                                                                                WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer [Split] IsFileTransferred " + IsFileTransferred, 0, 1, 0, "");
                                                                                WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer [Split] query " + strSQl, 0, 1, 0, "");
                                                                                WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer [Split] Status Split temp data cleared sucessfully ", 0, 1, 0, "");
                                                                            }
                                                                        }
                                                                    }
                                                                    catch (Exception)
                                                                    {
                                                                        ;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // The local piece is missing. Pieces already sent
                                                    // are deleted from the server first, then the main
                                                    // catalog is asked whether it knows the file.
                                                    WriteLogFile("StartTransfer(8) => Revert the deleted files in Server Location", 0, 1, 0, "");
                                                    foreach (var filelist in stackObj)
                                                    {
                                                        try
                                                        {
                                                            if (ftp.Connected)
                                                            {
                                                                ftp.Delete(AppendFS(sFTPDirectory, sTfrSubFolder) + filelist);
                                                            }
                                                            else
                                                            {
                                                                if (Session_ConnectHSFTP(ftp, "StartTransfer(10)"))
                                                                {
                                                                    ftp.Delete(AppendFS(sFTPDirectory, sTfrSubFolder) + filelist);
                                                                }
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                                                        }
                                                    }

                                                    if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") =>  DBType = " + DBType, 0, 1, 0, "");
                                                    bool bChkFileExists = false;

                                                    if (DBType == 0)
                                                    {
                                                        // The MDB check looks the file up by Filename, the
                                                        // SQL check by StoreName. Both also use SetNameID
                                                        // and Extension.
                                                        bChkFileExists = CheckFileExist_MDB(sTransConnStr, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Extension"].ToString());
                                                        // sListWarning holds the filenames already warned
                                                        // about. The warning line, the 404 exception and the
                                                        // not-transferred count therefore happen once per
                                                        // filename across all rows.
                                                        bool IsWarnNotExistsAlready = sListWarning.Exists(element => element == objDTtransfer.Rows[i]["Filename"].ToString());
                                                        if (!IsWarnNotExistsAlready)
                                                        {
                                                            if (!bChkFileExists)
                                                            {
                                                                WriteLogFile("WARN: FILE NOT EXIST IN TEMP LOCATION. FILENAME = " + sorgFilePath.ToString(), 0, 0, 0, "");
                                                                WriteException_MDB(sTransConnStr, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE NOT EXIST IN TEMP LOCATION.", 404);
                                                                IncrementFilesNotTransferred(lngTraOrigSize);
                                                                sListWarning.Add(objDTtransfer.Rows[i]["Filename"].ToString());
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        bChkFileExists = CheckFileExist_SQL(Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), Convert.ToString(objDTtransfer.Rows[i]["StoreName"].ToString()), Convert.ToString(objDTtransfer.Rows[i]["Extension"].ToString()));

                                                        bool IsWarnNotExistsAlready = sListWarning.Exists(element => element == objDTtransfer.Rows[i]["Filename"].ToString());
                                                        if (!IsWarnNotExistsAlready)
                                                        {
                                                            if (!bChkFileExists)
                                                            {
                                                                WriteLogFile("WARN: FILE NOT EXIST IN TEMP LOCATION. FILENAME = " + sorgFilePath.ToString(), 0, 0, 0, "");
                                                                WriteException_SQL(sTransConnStr, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE NOT EXIST IN TEMP LOCATION.", 404);
                                                                IncrementFilesNotTransferred(lngTraOrigSize);
                                                                sListWarning.Add(objDTtransfer.Rows[i]["Filename"].ToString());
                                                            }
                                                        }
                                                    }

                                                    // When the catalog does not know the file, its
                                                    // long-path record is deleted for a positive
                                                    // LPathID. The row is then marked stage "3" with
                                                    // Status 1, and its temp state is cleared in every
                                                    // case.
                                                    if (!bChkFileExists)
                                                    {
                                                        if (intLPathID > 0)
                                                        {
                                                            if (DBType == 0)
                                                                DeleteLongPath256_MDB(sTransConnStr, intLPathID);
                                                            else
                                                                DeleteLongPath256_SQL(intLPathID);
                                                        }
                                                        if (strNpLog == "True" || strNpLog == "Trans")
                                                        {
                                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> File not exist in temp location. Filename = " + sSourcePath + ". P.Stage (" + sProcessStage + ")", 0, 1, 0, "");
                                                            WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> Org. Filename = " + sorgFilePath, 0, 1, 0, "");
                                                        }
                                                    }

                                                    IsFileTransferred = false;
                                                    objDTtransfer.Rows[i]["ProcessStage"] = "3";
                                                    objDTtransfer.Rows[i]["Status"] = 1;
                                                    // The temp catalog entry and the [Split] rows for
                                                    // CatID are cleared, so the row is not retried from
                                                    // stale piece data.
                                                    ClearCatalogTempforServerTransfer_MDB(sBatchConnStrMDB, intFileID, bRetryInteg, false, 0);
                                                    try
                                                    {
                                                        string strSQl = "Delete from [Split] Where [CatID]=" + CatID;
                                                        if (Docrudoperation(sBatchConnStrMDB, strSQl))
                                                        {
                                                            if (strNpLog == "True" || strNpLog == "Trans")
                                                            {
                                                                WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer [Split] IsFileTransferred " + IsFileTransferred, 0, 1, 0, "");
                                                                WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer [Split] query " + strSQl, 0, 1, 0, "");
                                                                WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer [Split] Status Split temp data cleared sucessfully ", 0, 1, 0, "");
                                                            }
                                                        }
                                                    }
                                                    catch (Exception)
                                                    {
                                                        ;
                                                    }
                                                    // Sets "Completed" and breaks out of this row's
                                                    // piece loop.
                                                    ST_TransferStatus = "Completed";
                                                    break;
                                                }
                                            }
                                            // After the piece loop, a "Cancel" status with bSplit
                                            // set ends the queue loop for this task.
                                            if (BackupProgressStatus == "Cancel" && bSplit)
                                            {
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            // No pending pieces were found. The row goes through
                                            // the same catalog existence check and
                                            // once-per-filename warning as a missing piece.
                                            WriteLogFile("StartTransfer(). --> DBType = " + DBType, 3, 1, 0, "");
                                            bool bChkFileExists = false;

                                            if (DBType == 0)
                                            {
                                                bChkFileExists = CheckFileExist_MDB(sTransConnStr, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Extension"].ToString());

                                                bool IsWarnNotExistsAlready = sListWarning.Exists(element => element == objDTtransfer.Rows[i]["Filename"].ToString());
                                                if (!IsWarnNotExistsAlready)
                                                {
                                                    if (!bChkFileExists)
                                                    {
                                                        WriteLogFile("WARN: FILE NOT EXIST IN TEMP LOCATION. FILENAME = " + sorgFilePath.ToString(), 0, 0, 0, "");
                                                        WriteException_MDB(sTransConnStr, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE NOT EXIST IN TEMP LOCATION.", 404);
                                                        IncrementFilesNotTransferred(lngTraOrigSize);
                                                        sListWarning.Add(objDTtransfer.Rows[i]["Filename"].ToString());
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                bChkFileExists = CheckFileExist_SQL(Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), Convert.ToString(objDTtransfer.Rows[i]["StoreName"].ToString()), Convert.ToString(objDTtransfer.Rows[i]["Extension"].ToString()));

                                                bool IsWarnNotExistsAlready = sListWarning.Exists(element => element == objDTtransfer.Rows[i]["Filename"].ToString());
                                                if (!IsWarnNotExistsAlready)
                                                {
                                                    if (!bChkFileExists)
                                                    {
                                                        WriteLogFile("WARN: FILE NOT EXIST IN TEMP LOCATION. FILENAME = " + sorgFilePath.ToString(), 0, 0, 0, "");
                                                        WriteException_SQL(sTransConnStr, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE NOT EXIST IN TEMP LOCATION.", 404);
                                                        IncrementFilesNotTransferred(lngTraOrigSize);
                                                        sListWarning.Add(objDTtransfer.Rows[i]["Filename"].ToString());
                                                    }
                                                }
                                            }

                                            if (!bChkFileExists)
                                            {
                                                if (intLPathID > 0)
                                                {
                                                    if (DBType == 0)
                                                        DeleteLongPath256_MDB(sTransConnStr, intLPathID);
                                                    else
                                                        DeleteLongPath256_SQL(intLPathID);
                                                }
                                                WriteLogFile("StartTransfer(). --> File not exist in temp location. Filename = " + sSourcePath + ". P.Stage (" + sProcessStage + ")", 3, 1, 0, "");
                                                WriteLogFile("StartTransfer(). --> Org. Filename = " + sorgFilePath, 3, 1, 0, "");
                                            }

                                            // The row is then marked failed, its temp catalog
                                            // entry and [Split] rows cleared, and
                                            // ST_TransferStatus set to "Completed".
                                            WriteLogFile("StartTransfer(9) => Revert the deleted files in Server Location", 0, 1, 0, "");
                                            foreach (var filelist in stackObj)
                                            {
                                                try
                                                {
                                                    if (ftp.Connected)
                                                    {
                                                        ftp.Delete(AppendFS(sFTPDirectory, sTfrSubFolder) + filelist);
                                                    }
                                                    else
                                                    {
                                                        if (Session_ConnectHSFTP(ftp, "StartTransfer(11)"))
                                                        {
                                                            ftp.Delete(AppendFS(sFTPDirectory, sTfrSubFolder) + filelist);
                                                        }
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                                                }
                                            }

                                            ST_TransferStatus = "Completed";
                                            IsFileTransferred = false;
                                            objDTtransfer.Rows[i]["ProcessStage"] = "3";
                                            objDTtransfer.Rows[i]["Status"] = 1;
                                            ClearCatalogTempforServerTransfer_MDB(sBatchConnStrMDB, intFileID, bRetryInteg, false, 0);
                                            try
                                            {
                                                string strSQl = "Delete from [Split] Where [CatID]=" + CatID;
                                                if (Docrudoperation(sBatchConnStrMDB, strSQl))
                                                {
                                                    if (strNpLog == "True" || strNpLog == "Trans")
                                                    {
                                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer [Split] IsFileTransferred " + IsFileTransferred, 0, 1, 0, "");
                                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer [Split] query " + strSQl, 0, 1, 0, "");
                                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer [Split] Status Split temp data cleared sucessfully ", 0, 1, 0, "");
                                                    }
                                                    if (strNpLog == "MST")
                                                    {
                                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer [Split] IsFileTransferred " + IsFileTransferred, 0, 1, intFileID, sTfrSubFolder);
                                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer [Split] query " + strSQl, 0, 1, intFileID, sTfrSubFolder);
                                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + ") => Transfer [Split] Status Split temp data cleared sucessfully ", 0, 1, intFileID, sTfrSubFolder);
                                                    }
                                                }
                                            }
                                            catch (Exception)
                                            {
                                                ;
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Any exception in the split branch, such as a bad
                                        // SplitName path or a failed conversion, is logged here.
                                        // The queue loop then continues with the next item, and
                                        // the row keeps whatever stage and status it had reached.
                                        WriteLogFile("Start Transfer SplitModule " + ex.Message, 0, 1, 0, "");
                                        // wrong split catalogging path may cause this error
                                    }
                                    finally
                                    {
                                        // Both are dropped after every split row, whether it
                                        // succeeded or not.
                                        stackObj = null;
                                        dtSplt = null;
                                    }
                                }
                                //no Split
                                else
                                {
                                    // Whole-file path: uploads the single prepared file at
                                    // sSourcePath.
                                    if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> Step 10", 0, 1, 0, "");

                                    if (File.Exists(sSourcePath))
                                    {
                                        if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> Step 11", 0, 1, 0, "");
                                        // ST_FileID collects the file IDs of this run as a comma
                                        // list; empty becomes "12", then "12,15".
                                        if (string.IsNullOrEmpty(ST_FileID))
                                            ST_FileID = intFileID.ToString();
                                        else
                                            ST_FileID = ST_FileID + "," + intFileID.ToString();

                                        // Calls DoMakeDirectory when this row's subfolder differs
                                        // from the last one recorded in ST_SubFolder, before the
                                        // upload starts.
                                        if (ST_SubFolder != sTfrSubFolder)
                                        {
                                            ST_SubFolder = sTfrSubFolder;
                                            DoMakeDirectory(sTfrSubFolder);
                                        }

                                        // Progress text uses the same culture rule as the split
                                        // path, with the file's original size.
                                        ini_Culture = new INIFile(sCulturePath);
                                        if (ini_Culture == null || string.IsNullOrEmpty(sCulturePath))
                                            sTransferProgress = "Transferring (" + FileSize(lngTraOrigSize) + ")";
                                        else
                                        {
                                            if (sCulture != "English US")
                                                sTransferProgress = ini_Culture.IniReadValue("frmZalroVel", "sTransferProgress2", "Transferring") + " (" + FileSize(lngTraOrigSize) + ")";
                                            else
                                                sTransferProgress = "Transferring (" + FileSize(lngTraOrigSize) + ")";
                                        }

                                        try
                                        {
                                            File.Delete(AppendBS(MDBPath) + "BCTransfer.ini");
                                        }
                                        catch
                                        {
                                            ;
                                        }

                                        if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> Step 12", 0, 1, 0, "");
                                        // The upload passes the prepared size and the original
                                        // size. The retry flag is bRetryInteg, taken from the
                                        // process stage.
                                        if (Session_FileTransfer(ftp, intFileID, sSourcePath, sTfrSubFolder, sDestFileName, sorgFilePath, lngTraPrepSize, bRetryInteg, lngTraOrigSize))
                                        {
                                            if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> Step 13", 0, 1, 0, "");
                                            // A cancel after a successful upload ends the queue
                                            // loop before the catalog insert, so the file stays on
                                            // the server without a catalog entry.
                                            if (BackupProgressStatus == "Cancel")
                                            {
                                                i = 0;
                                                objDTtransfer = null;

                                                if (IsSQLTempDatabase)//Sql
                                                {
                                                    if (UpdateDBTemp_SQL(SQLBTempConnString, true))
                                                        ST_TransferStatus = "Completed";
                                                }
                                                else
                                                {
                                                    if (UpdateDBTemp_MDB(ST_DBTempConnString, true))
                                                        ST_TransferStatus = "Completed";
                                                }

                                                break;
                                            }

                                            // A pause status lowers i by one through ci, exactly
                                            // as in the split path.
                                            if (BackupProgressStatus == "Pause")
                                            {
                                                ci = i;
                                                i = ci - 1;
                                            }
                                            WriteLogFile("StartTransfer(). --> ST_VerifyFileinServer : " + ST_VerifyFileinServer, 3, 1, 0, "");

                                            // SERVER VALIDATION
                                            if (ST_VerifyFileinServer)
                                            {
                                                long lngFileSize = 0;
                                                // The remote size must equal lngTraPrepSize, the
                                                // prepared size rather than the original one.
                                                lngFileSize = Session_VerifyServer(ftp, AppendFS(sFTPDirectory, sTfrSubFolder) + sDestFileName, 0, 0);
                                                if (strNpLog == "True" || strNpLog == "Trans")
                                                {
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> sSourcePath : " + sSourcePath, 0, 1, 0, "");
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> sorgFilePath : " + sorgFilePath, 0, 1, 0, "");
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> sTfrSubFolder : " + sTfrSubFolder, 0, 1, 0, "");
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> sDestFileName : " + sDestFileName, 0, 1, 0, "");
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> lngFileSize : " + lngFileSize, 0, 1, 0, "");
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> lngTraPrepSize : " + lngTraPrepSize, 0, 1, 0, "");
                                                }
                                                if (strNpLog == "MST")
                                                {
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> Before Verify server.", 0, 1, intFileID, sTfrSubFolder);
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> sSourcePath : " + sSourcePath, 0, 1, intFileID, sTfrSubFolder);
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> sorgFilePath : " + sorgFilePath, 0, 1, intFileID, sTfrSubFolder);
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> sTfrSubFolder : " + sTfrSubFolder, 0, 1, intFileID, sTfrSubFolder);
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> sDestFileName : " + sDestFileName, 0, 1, intFileID, sTfrSubFolder);
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> lngFileSize : " + lngFileSize, 0, 1, intFileID, sTfrSubFolder);
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> lngTraPrepSize : " + lngTraPrepSize, 0, 1, intFileID, sTfrSubFolder);
                                                }

                                                if (lngFileSize != lngTraPrepSize)
                                                {
                                                    // With Ftpsessions null, the task nulls the shared
                                                    // table, clears isExistingFTPConn and returns.
                                                    if (Ftpsessions == null)
                                                    {
                                                        objDTtransfer = null;
                                                        isExistingFTPConn = false;
                                                        return;
                                                    }

                                                    // A larger remote copy is deleted before the retry,
                                                    // for example 1200 bytes against a prepared 1000. A
                                                    // smaller one is left for the retry upload.
                                                    if (lngFileSize > lngTraPrepSize)
                                                    {
                                                        try
                                                        {
                                                            if (ftp.Connected)
                                                            {
                                                                ftp.Delete(AppendFS(sFTPDirectory, sTfrSubFolder) + sDestFileName);
                                                            }
                                                            else
                                                            {
                                                                if (Session_ConnectHSFTP(ftp, "StartTransfer"))
                                                                    ftp.Delete(AppendFS(sFTPDirectory, sTfrSubFolder) + sDestFileName);
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                                                        }
                                                    }
                                                    if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> Retry filetransfer...", 0, 1, 0, "");

                                                    // The retry always runs with the retry flag set.
                                                    bool bRetryVerify = true;
                                                    if (Session_FileTransfer(ftp, intFileID, sSourcePath, sTfrSubFolder, sDestFileName, sorgFilePath, lngTraPrepSize, bRetryVerify, lngTraOrigSize))
                                                    {
                                                        // Second size check after the retry upload.
                                                        lngFileSize = Session_VerifyServer(ftp, AppendFS(sFTPDirectory, sTfrSubFolder) + sDestFileName, 0, 0);
                                                        if (lngFileSize != lngTraPrepSize)
                                                        {
                                                            // After a second mismatch, a null Ftpsessions or a
                                                            // protocol error ends the task before any failure is
                                                            // recorded.
                                                            if (Ftpsessions == null || bHasProtocolError)
                                                            {
                                                                objDTtransfer = null;
                                                                isExistingFTPConn = false;
                                                                return;
                                                            }

                                                            // Otherwise the temp state is cleared with the retry
                                                            // flag. Because that flag is true, the row is
                                                            // counted as not transferred by its original size,
                                                            // marked stage "3" with Status 1, and given
                                                            // exception 504.
                                                            IsFileTransferred = false;
                                                            ClearCatalogTempforServerTransfer_MDB(sBatchConnStrMDB, intFileID, bRetryVerify, false, 0);

                                                            if (bRetryVerify)
                                                            {
                                                                if (Ftpsessions == null || bHasProtocolError)
                                                                {
                                                                    objDTtransfer = null;
                                                                    isExistingFTPConn = false;
                                                                    return;
                                                                }

                                                                IncrementFilesNotTransferred(lngTraOrigSize);
                                                                WriteLogFile("File is not transferred. FileName(10) : " + sDestFileName.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes)", 0, 1, 0, "");
                                                                WriteLogFile("FILE INTEGRITY VERIFIED FAILED(" + intFileID.ToString() + "): " + sorgFilePath.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes)", 0, 0, 0, "");

                                                                objDTtransfer.Rows[i]["ProcessStage"] = "3";
                                                                objDTtransfer.Rows[i]["Status"] = 1;

                                                                if (strNpLog == "True" || strNpLog == "Trans")
                                                                {
                                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> State : 2", 0, 1, 0, "");
                                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> lngFileSize : " + lngFileSize, 0, 1, 0, "");
                                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + "). --> lngTraPrepSize : " + lngTraPrepSize, 0, 1, 0, "");
                                                                }

                                                                if (DBType == 0)
                                                                    WriteException_MDB(sTransConnStr, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE INTEGRITY VERIFIED FAILED.", 504);
                                                                else
                                                                    WriteException_SQL(sTransConnStr, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE INTEGRITY VERIFIED FAILED.", 504);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // The retry matched. The row gets stage "4", its
                                                            // status and its drive IDs. The catalog insert
                                                            // further down runs because IsFileTransferred is now
                                                            // true.
                                                            IsFileTransferred = true;
                                                            objDTtransfer.Rows[i]["ProcessStage"] = "4";
                                                            if (lngBBCatID > 0)
                                                                objDTtransfer.Rows[i]["Status"] = RBCommon.catEntryStatus.catSkiped;
                                                            else
                                                                objDTtransfer.Rows[i]["Status"] = RBCommon.catEntryStatus.catTransferred;

                                                            objDTtransfer.Rows[i]["GoogleDriveFileID"] = GoogleDriveFileID;
                                                            objDTtransfer.Rows[i]["OneDriveFileID"] = OneDriveFileID;
                                                            WriteLogFile("STORED as : " + AppendBS(sTfrSubFolder) + sDestFileName.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes)", 3, 1, 0, "");
                                                            WriteLogFile("TRANSFERRED : " + sSourcePath.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes)", 3, 1, 0, "");
                                                            WriteLogFile("STORED SIZE: " + sorgFilePath.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes)", 2, 0, 0, "");
                                                            if (IsOneDriveDownloadFile)
                                                                WriteLogFile("FILE INTEGRITY VERIFIED: " + sorgFilePath.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes)" + sOneDriveDownloadFileText, 1, 0, 0, "");
                                                            else
                                                                WriteLogFile("FILE INTEGRITY VERIFIED: " + sorgFilePath.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes)", 1, 0, 0, "");
                                                            WriteLogFile("Trans.Size : " + lngFileSize, 3, 1, 0, "");
                                                            WriteLogFile("File Transferred - [F.ID] = " + intFileID.ToString() + " - [FileName] = " + sorgFilePath + "[" + mlngFilesTransferred.ToString() + "] - [Size] = " + lngTraOrigSize.ToString() + " - [P.Stage] = " + sProcessStage.ToString(), 3, 1, 0, "");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // The retry upload failed and the client is
                                                        // disconnected. continue returns to the top of the
                                                        // queue loop, whose connection test ends the task if
                                                        // the client is still down. This row keeps its
                                                        // current stage.
                                                        if (!ftp.Connected)
                                                        {
                                                            WriteLogFile("StartTransfer(). --> ftp.Connected : " + ftp.Connected, 3, 1, 0, "");
                                                            if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> (2)goto Next File.", 0, 1, 0, "");
                                                            continue;
                                                        }
                                                        // The client is connected but the retry failed. Temp
                                                        // state is cleared, and only with bRetryInteg on is
                                                        // the row recorded as failed with exception 504.
                                                        IsFileTransferred = false;
                                                        ClearCatalogTempforServerTransfer_MDB(sBatchConnStrMDB, intFileID, bRetryInteg, false, 0);
                                                        if (bRetryInteg)
                                                        {
                                                            WriteLogFile("StartTransfer(). --> State : 1", 3, 1, 0, "");
                                                            WriteLogFile("StartTransfer(). --> lngFileSize : " + lngFileSize, 3, 1, 0, "");
                                                            WriteLogFile("StartTransfer(). --> lngTraPrepSize : " + lngTraPrepSize, 3, 1, 0, "");
                                                            IncrementFilesNotTransferred(lngTraOrigSize);
                                                            WriteLogFile("File is not transferred. FileName(11) : " + sDestFileName.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes)", 0, 1, 0, "");
                                                            WriteLogFile("FILE INTEGRITY VERIFIED FAILED(" + intFileID.ToString() + "): " + sorgFilePath.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes)", 0, 0, 0, "");
                                                            objDTtransfer.Rows[i]["ProcessStage"] = "3";
                                                            objDTtransfer.Rows[i]["Status"] = 1;

                                                            if (DBType == 0)
                                                                WriteException_MDB(sTransConnStr, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE INTEGRITY VERIFIED FAILED.", 504);
                                                            else
                                                                WriteException_SQL(sTransConnStr, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE INTEGRITY VERIFIED FAILED.", 504);
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // The first size check matched. objDTtransfer is
                                                    // re-tested because the cancel paths of this method
                                                    // set it to null, and writing to a null table would
                                                    // throw.
                                                    IsFileTransferred = true; //ok
                                                    if (objDTtransfer != null && objDTtransfer.Rows[i] != null)
                                                    {
                                                        objDTtransfer.Rows[i]["ProcessStage"] = "4";
                                                        if (lngBBCatID > 0)
                                                            objDTtransfer.Rows[i]["Status"] = RBCommon.catEntryStatus.catSkiped;
                                                        else
                                                            objDTtransfer.Rows[i]["Status"] = RBCommon.catEntryStatus.catTransferred;

                                                        objDTtransfer.Rows[i]["GoogleDriveFileID"] = GoogleDriveFileID;
                                                        objDTtransfer.Rows[i]["OneDriveFileID"] = OneDriveFileID;
                                                        WriteLogFile("STORED as : " + AppendBS(sTfrSubFolder) + sDestFileName.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes)", 3, 1, 0, "");
                                                        WriteLogFile("TRANSFERRED : " + sSourcePath.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes)", 3, 1, 0, "");
                                                        WriteLogFile("STORED SIZE: " + sorgFilePath.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes)", 2, 0, 0, "");
                                                        if (IsOneDriveDownloadFile)
                                                            WriteLogFile("FILE INTEGRITY VERIFIED: " + sorgFilePath.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes)" + sOneDriveDownloadFileText, 1, 0, 0, "");
                                                        else
                                                            WriteLogFile("FILE INTEGRITY VERIFIED: " + sorgFilePath.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes)", 1, 0, 0, "");
                                                        WriteLogFile("Trans.Size : " + lngFileSize, 3, 1, 0, "");
                                                        WriteLogFile("File Transferred - [F.ID] = " + intFileID.ToString() + " - [FileName] = " + sorgFilePath + "[" + mlngFilesTransferred.ToString() + "] - [Size] = " + lngTraOrigSize.ToString() + " - [P.Stage] = " + sProcessStage.ToString(), 3, 1, 0, "");
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // No server check: the upload call's result alone
                                                // marks success, behind the same null test.
                                                if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> Step 14", 0, 1, 0, "");
                                                IsFileTransferred = true; //ok

                                                if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> Step 14-0", 0, 1, 0, "");
                                                if (objDTtransfer == null || objDTtransfer.Rows[i] == null)
                                                {
                                                }
                                                else
                                                {
                                                    objDTtransfer.Rows[i]["ProcessStage"] = "4";
                                                    if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> Step 14-1", 0, 1, 0, "");
                                                    if (lngBBCatID > 0)
                                                        objDTtransfer.Rows[i]["Status"] = RBCommon.catEntryStatus.catSkiped; // ok
                                                    else
                                                        objDTtransfer.Rows[i]["Status"] = RBCommon.catEntryStatus.catTransferred; // ok

                                                    objDTtransfer.Rows[i]["GoogleDriveFileID"] = GoogleDriveFileID;
                                                    objDTtransfer.Rows[i]["OneDriveFileID"] = OneDriveFileID;
                                                    if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> Step 14-2", 0, 1, 0, "");
                                                    WriteLogFile("STORED as : " + AppendBS(sTfrSubFolder) + sDestFileName.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes)", 3, 1, 0, "");
                                                    WriteLogFile("TRANSFERRED : " + sSourcePath.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes)", 3, 1, 0, "");
                                                    WriteLogFile("STORED SIZE: " + sorgFilePath.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes)", 2, 0, 0, "");
                                                    WriteLogFile("TRANSFERRED: " + sorgFilePath.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes)", 1, 0, 0, "");
                                                    if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> Step 14-3", 0, 1, 0, "");
                                                    WriteLogFile("File Transferred - [F.ID] = " + intFileID.ToString() + " - [FileName] = " + sorgFilePath + "[" + mlngFilesTransferred.ToString() + "] - [Size] = " + lngTraOrigSize.ToString() + " - [P.Stage] = " + sProcessStage.ToString(), 3, 1, 0, "");

                                                    if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> Step 15", 0, 1, 0, "");


                                                }
                                            }
                                        }
                                        else
                                        {
                                            // The upload call failed. Cancel is handled first, by
                                            // updating temp state and leaving the queue loop.
                                            if (BackupProgressStatus == "Cancel")
                                            {
                                                i = 0;
                                                objDTtransfer = null;

                                                if (IsSQLTempDatabase)//Sql
                                                {
                                                    if (UpdateDBTemp_SQL(SQLBTempConnString, true))
                                                        ST_TransferStatus = "Completed";
                                                }
                                                else
                                                {
                                                    if (UpdateDBTemp_MDB(ST_DBTempConnString, true))
                                                        ST_TransferStatus = "Completed";
                                                }

                                                break;
                                            }

                                            if (BackupProgressStatus == "Pause")
                                            {
                                                ci = i;
                                                i = ci - 1;
                                            }

                                            // A disconnect moves on to the next pass of the queue
                                            // loop, where the connection test decides whether the
                                            // task ends.
                                            if (!ftp.Connected)
                                            {
                                                if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> (3)goto Next File.", 0, 1, 0, "");
                                                continue;
                                            }

                                            // Temp state is cleared. With bRetryInteg on, the
                                            // partial remote file is deleted, the row is counted
                                            // as not transferred, marked stage "3" with Status 1,
                                            // and given exception 604 along with its long-path
                                            // cleanup.
                                            IsFileTransferred = false;
                                            ClearCatalogTempforServerTransfer_MDB(sBatchConnStrMDB, intFileID, bRetryInteg, false, 0);

                                            if (bRetryInteg)
                                            {
                                                try
                                                {
                                                    if (ftp.Connected)
                                                    {
                                                        ftp.Delete(AppendFS(sFTPDirectory, sTfrSubFolder) + sDestFileName);
                                                    }
                                                    else
                                                    {
                                                        if (Session_ConnectHSFTP(ftp, "StartTransfer(13)"))
                                                        {
                                                            ftp.Delete(AppendFS(sFTPDirectory, sTfrSubFolder) + sDestFileName);
                                                        }
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                                                }

                                                IncrementFilesNotTransferred(lngTraOrigSize);
                                                WriteLogFile("File is not transferred. FileName(12) : " + sDestFileName.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes)", 0, 1, 0, "");
                                                WriteLogFile("FILE NOT TRANSFERRED: " + sDestFileName.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes)", 0, 0, 0, "");
                                                objDTtransfer.Rows[i]["ProcessStage"] = "3";
                                                objDTtransfer.Rows[i]["Status"] = 1;

                                                if (intLPathID > 0)
                                                {
                                                    if (DBType == 0)
                                                        DeleteLongPath256_MDB(sTransConnStr, intLPathID);
                                                    else
                                                        DeleteLongPath256_SQL(intLPathID);
                                                }

                                                if (DBType == 0)
                                                {
                                                    WriteException_MDB(sTransConnStr, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE NOT TRANSFERRED. Maximum retry count reached (" + FTPFileRetry.ToString() + " out of " + FTPFileRetry.ToString() + ")", 604);
                                                }
                                                else
                                                {
                                                    WriteException_SQL(sTransConnStr, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE NOT TRANSFERRED. Maximum retry count reached (" + FTPFileRetry.ToString() + " out of " + FTPFileRetry.ToString() + ")", 604);
                                                }
                                            }
                                        }

                                        // A failed row on its final attempt with a positive
                                        // LPathID has its long-path record deleted here too.
                                        if (intLPathID > 0)
                                        {
                                            if (!IsFileTransferred)
                                            {
                                                if (bRetryInteg)
                                                {
                                                    if (DBType == 0)
                                                        DeleteLongPath256_MDB(sTransConnStr, intLPathID);
                                                    else
                                                        DeleteLongPath256_SQL(intLPathID);
                                                }
                                            }
                                        }

                                        // Catalog commit. It is reached only when one of the
                                        // success branches above set IsFileTransferred to true.
                                        if (IsFileTransferred)
                                        {
                                            if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> Step 16", 0, 1, 0, "");
                                            if (DBType == 0)
                                            {
                                                // MDB main catalog. On a successful primary insert,
                                                // the archive-bit, temp-file, patch and temp-catalog
                                                // steps follow in that order. A failed insert skips
                                                // all of them and leaves the temp file in place.
                                                if (InsertPrimaryCatalogforServerTransfer_MDB(sTransConnStr, i))
                                                {
                                                    if (string.IsNullOrEmpty(sSourcePath))
                                                    {
                                                    }
                                                    else
                                                    {
                                                        if (IsFileTransferred)
                                                        {
                                                            if (!IsPluginFile)
                                                            {
                                                                if (!string.IsNullOrEmpty(sBBOrigName))
                                                                {
                                                                }
                                                                else
                                                                {
                                                                    ResetArchieveBit(sorgFilePath);
                                                                }
                                                            }
                                                        }
                                                    }


                                                    try
                                                    {
                                                        if (File.Exists(sSourcePath))
                                                        {
                                                            File.Delete(sSourcePath);
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        WriteLogFile("Excp(StartTransfer(File.Exists)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + "). -- sSourcePath : " + sSourcePath.ToString(), 0, 1, 0, "");
                                                    }

                                                    //update patch
                                                    if (ST_BitBackup && sPlugin != "Exchange Server")
                                                    {
                                                        string sPatchBaseName = "";
                                                        String sPatchLastBaseName = "";
                                                        int intPatchCnt = 0;
                                                        int intPatchStat = 0;

                                                        // In the MDB branch, patch values come from
                                                        // objDTpatch whatever the temp store is.
                                                        var rows = objDTpatch.AsEnumerable().Where(myRow => myRow.Field<string>("FileName") == sFilePathforBitBackup);

                                                        if (rows != null && rows.Any())
                                                        {
                                                            DataTable myNewTable = rows.CopyToDataTable();
                                                            if (myNewTable != null && myNewTable.Rows.Count > 0)
                                                            {
                                                                sPatchBaseName = System.Convert.ToString(myNewTable.Rows[0]["BasePatchName"] ?? "");
                                                                sPatchLastBaseName = System.Convert.ToString(myNewTable.Rows[0]["LastBaseName"] ?? "");
                                                                intPatchCnt = System.Convert.ToInt32(myNewTable.Rows[0]["PatchCount"] ?? "0");
                                                                intPatchStat = System.Convert.ToInt32(myNewTable.Rows[0]["PatchStatus"] ?? "0");
                                                            }
                                                        }

                                                        if (sPatchLastBaseName.ToUpper() == "INS")
                                                        {
                                                            if (InsertPatch_MDB(sTransConnStr, SetID, sFilePathforBitBackup, Extension, sPatchBaseName, sPatchLastBaseName, intPatchCnt, intPatchStat))
                                                            {
                                                            }
                                                        }
                                                        else
                                                        {
                                                            if (UpdatePatch_MDB(sTransConnStr, SetID, sFilePathforBitBackup, Extension, sPatchBaseName, sPatchLastBaseName, intPatchCnt, intPatchStat, sFilePathforBitBackup))
                                                            {
                                                            }
                                                        }
                                                    }

                                                    //Clear temp catalog
                                                    if (File.Exists(AppendBS(SR_TempDBLocation) + SR_TempDBName) || !string.IsNullOrEmpty(SR_TempDBName))
                                                    {
                                                        // The temp catalog entry for this file ID is cleared
                                                        // with true, under the same either-test condition as
                                                        // the split path.
                                                        ClearCatalogTempforServerTransfer_MDB(sBatchConnStrMDB, intFileID, true, false, 0);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session")
                                                {
                                                    // Step 17 starts the SQL main-catalog branch. The
                                                    // logged connection string is the masked copy.
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> Step 17", 0, 1, 0, "");
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> sTransConnStr : " + sTransConnStrLog, 0, 1, 0, "");
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> i : " + i.ToString(), 0, 1, 0, "");
                                                }

                                                if (strNpLog == "MST")
                                                {
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> Before MainDB Insert.", 0, 1, intFileID, sTfrSubFolder);
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> Step 17", 0, 1, intFileID, sTfrSubFolder);
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> sTransConnStr : " + sTransConnStrLog, 0, 1, intFileID, sTfrSubFolder);
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> i : " + i.ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> objDTtransfer.Rows.Count : " + objDTtransfer.Rows.Count, 0, 1, intFileID, sTfrSubFolder);
                                                    WriteLogFile("StartTransfer (" + intFileID.ToString() + ") --> FileName : " + objDTtransfer.Rows[i]["Filename"].ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                    WriteLogFile("StartTransfer (" + intFileID.ToString() + ") --> File : " + objDTtransfer.Rows[i]["File"].ToString(), 0, 1, intFileID, sTfrSubFolder);
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> sorgFilePath: " + sorgFilePath, 0, 1, intFileID, sTfrSubFolder);
                                                    WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> lngTraPrepSize: " + lngTraPrepSize, 0, 1, intFileID, sTfrSubFolder);
                                                }

                                                // Long-path rows revert sorgFilePath to the Filename
                                                // column before the SQL insert.
                                                if (intLPathID > 0)
                                                {
                                                    sorgFilePath = Convert.ToString(objDTtransfer.Rows[i]["Filename"].ToString());
                                                }

                                                // SQL main-catalog insert with the destination name,
                                                // subfolder and prepared size. The file is counted
                                                // as transferred only when this insert succeeds.
                                                if (InsertPrimaryCatalogforServerTransfer_SQL(sTransConnStr, i, intFileID, sDestFileName, sorgFilePath, sTfrSubFolder, lngTraPrepSize.ToString()))
                                                {
                                                    IncrementFilesTransferred(lngTraOrigSize, lngTraPrepSize);
                                                    if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> Step 18", 0, 1, 0, "");

                                                    if (string.IsNullOrEmpty(sSourcePath))
                                                    {
                                                    }
                                                    else
                                                    {
                                                        if (IsFileTransferred)
                                                        {
                                                            if (!IsPluginFile)
                                                            {
                                                                if (!string.IsNullOrEmpty(sBBOrigName))
                                                                {
                                                                }
                                                                else
                                                                {
                                                                    ResetArchieveBit(sorgFilePath);
                                                                }
                                                            }
                                                        }
                                                    }

                                                    try
                                                    {
                                                        if (File.Exists(sSourcePath))
                                                        {
                                                            File.Delete(sSourcePath);
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        WriteLogFile("Excp(StartTransfer(File.Exists)). Ex -- " + ex.Message.ToString(), 0, 1, 0, "");
                                                        WriteLogFile("StartTransfer(). -- sSourcePath : " + sSourcePath.ToString(), 0, 1, 0, "");
                                                    }

                                                    //update patch
                                                    if (ST_BitBackup && sPlugin != "Exchange Server")
                                                    {
                                                        string sPatchBaseName = "";
                                                        String sPatchLastBaseName = "";
                                                        int intPatchCnt = 0;
                                                        int intPatchStat = 0;

                                                        // A SQL temp store uses the patch fields read from
                                                        // the row earlier. The MDB temp file uses
                                                        // objDTpatch.
                                                        if (IsSQLTempDatabase) //IsSQLTempDatabase
                                                        {
                                                            sPatchBaseName = sBasePatchName;
                                                            intPatchCnt = intPatchCount;
                                                            intPatchStat = intPatchStatus;
                                                            sPatchLastBaseName = sLastBaseName;
                                                        }
                                                        else
                                                        {
                                                            var rows = objDTpatch.AsEnumerable().Where(myRow => myRow.Field<string>("FileName") == sFilePathforBitBackup);

                                                            if (rows != null && rows.Any())
                                                            {
                                                                DataTable myNewTable = rows.CopyToDataTable();
                                                                if (myNewTable != null && myNewTable.Rows.Count > 0)
                                                                {
                                                                    sPatchBaseName = System.Convert.ToString(myNewTable.Rows[0]["BasePatchName"] ?? "");
                                                                    sPatchLastBaseName = System.Convert.ToString(myNewTable.Rows[0]["LastBaseName"] ?? "");
                                                                    intPatchCnt = System.Convert.ToInt32(myNewTable.Rows[0]["PatchCount"] ?? "0");
                                                                    intPatchStat = System.Convert.ToInt32(myNewTable.Rows[0]["PatchStatus"] ?? "0");
                                                                }
                                                            }
                                                        }

                                                        if (sPatchLastBaseName.ToUpper() == "INS")
                                                        {
                                                            if (InsertPatch_SQL(sTransConnStr, SetID, sFilePathforBitBackup, Extension, sPatchBaseName, sPatchLastBaseName, intPatchCnt, intPatchStat))
                                                            {
                                                            }
                                                        }
                                                        else
                                                        {
                                                            if (UpdatePatch_SQL(SetID, sFilePathforBitBackup, Extension, sPatchBaseName, sPatchLastBaseName, intPatchCnt, intPatchStat, sFilePathforBitBackup))
                                                            {
                                                            }
                                                        }
                                                    }

                                                    //Clear temp catalog
                                                    if (File.Exists(AppendBS(SR_TempDBLocation) + SR_TempDBName) || !string.IsNullOrEmpty(SR_TempDBName))
                                                    {
                                                        // The temp catalog entry is cleared after the patch
                                                        // step, so a failure in the patch calls cannot keep
                                                        // it listed.
                                                        ClearCatalogTempforServerTransfer_MDB(sBatchConnStrMDB, intFileID, true, false, 0);
                                                    }

                                                    if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session")
                                                    {
                                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> intFileID : " + intFileID, 0, 1, 0, "");
                                                        WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> Step 19", 0, 1, 0, "");
                                                    }

                                                }
                                                else
                                                {
                                                    // A failed SQL insert is only logged here. The temp
                                                    // file and the temp catalog entry stay.
                                                    if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> Step 17.1", 0, 1, 0, "");
                                                }

                                            }
                                        }
                                    }
                                    else
                                    {
                                        // The temp file is missing for a whole-file row. The main
                                        // catalog is consulted, and a warning plus a 404 exception
                                        // are recorded once per filename.
                                        if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> Step 20", 0, 1, 0, "");

                                        WriteLogFile("StartTransfer(). --> DBType = " + DBType, 3, 1, 0, "");
                                        bool bChkFileExists = false;

                                        if (DBType == 0)
                                        {
                                            bChkFileExists = CheckFileExist_MDB(sTransConnStr, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Extension"].ToString());

                                            bool IsWarnNotExistsAlready = sListWarning.Exists(element => element == objDTtransfer.Rows[i]["Filename"].ToString());
                                            if (!IsWarnNotExistsAlready)
                                            {
                                                if (!bChkFileExists)
                                                {
                                                    WriteLogFile("WARN: FILE NOT EXIST IN TEMP LOCATION. FILENAME = " + sorgFilePath.ToString(), 0, 0, 0, "");
                                                    WriteException_MDB(sTransConnStr, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE NOT EXIST IN TEMP LOCATION.", 404);
                                                    IncrementFilesNotTransferred(lngTraOrigSize);
                                                    sListWarning.Add(objDTtransfer.Rows[i]["Filename"].ToString());
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> Step 21", 0, 1, 0, "");
                                            bChkFileExists = CheckFileExist_SQL(Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), Convert.ToString(objDTtransfer.Rows[i]["StoreName"].ToString()), Convert.ToString(objDTtransfer.Rows[i]["Extension"].ToString()));
                                            bool IsWarnNotExistsAlready = sListWarning.Exists(element => element == objDTtransfer.Rows[i]["Filename"].ToString());
                                            if (!IsWarnNotExistsAlready)
                                            {
                                                if (!bChkFileExists)
                                                {
                                                    WriteLogFile("WARN: FILE NOT EXIST IN TEMP LOCATION. FILENAME = " + sorgFilePath.ToString(), 0, 0, 0, "");
                                                    WriteException_SQL(sTransConnStr, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE NOT EXIST IN TEMP LOCATION.", 404);
                                                    IncrementFilesNotTransferred(lngTraOrigSize);
                                                    sListWarning.Add(objDTtransfer.Rows[i]["Filename"].ToString());
                                                }
                                            }
                                            if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> Step 22", 0, 1, 0, "");
                                        }

                                        // If the catalog does not know the file, its long-path
                                        // record is removed for a positive LPathID. Either way the
                                        // row is marked stage "3", and its temp catalog entry is
                                        // cleared.
                                        if (!bChkFileExists)
                                        {
                                            if (intLPathID > 0)
                                            {
                                                if (DBType == 0)
                                                    DeleteLongPath256_MDB(sTransConnStr, intLPathID);
                                                else
                                                    DeleteLongPath256_SQL(intLPathID);
                                            }
                                            WriteLogFile("StartTransfer(). --> File not exist in temp location. Filename = " + sSourcePath + ". P.Stage (" + sProcessStage + ")", 3, 1, 0, "");
                                            WriteLogFile("StartTransfer(). --> Org. Filename = " + sorgFilePath, 3, 1, 0, "");
                                        }

                                        IsFileTransferred = false;

                                        objDTtransfer.Rows[i]["ProcessStage"] = "3";
                                        objDTtransfer.Rows[i]["Status"] = 1; //catHasException

                                        ClearCatalogTempforServerTransfer_MDB(sBatchConnStrMDB, intFileID, bRetryInteg, false, 0);

                                        if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> Step 23", 0, 1, 0, "");
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception not caught further in ends the queue loop. The file ID in
                    // these lines is the one from the last row reached.
                    if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> Step 24", 0, 1, 0, "");


                    // Matching is on English message text, so where runtime messages are
                    // localized, the exception falls through to the logging branch instead.
                    if (ex.Message.Contains("No connection could be made because the target machine actively refused"))
                    {
                        try
                        {
                            // A refused connection aborts the control and data channels, each
                            // ignoring its own exception, then logs the session out.
                            ftp.Abort();
                        }
                        catch
                        {
                            ;
                        }

                        try
                        {
                            ftp.AbortData();
                        }
                        catch
                        {
                            ;
                        }

                        Session_Logout(ftp);
                    }
                    else if (ex.Message.Contains("Index was out of range"))
                    {
                        // These three common runtime messages are dropped silently, without a log
                        // line.
                        ;
                    }
                    else if (ex.Message.Contains("Index was outside the bounds of the array"))
                    {
                        ;
                    }
                    else if (ex.Message.Contains("Object reference not set to an instance of an object"))
                    {
                        ;
                    }
                    else
                    {
                        // Every other exception is logged with its message and the last file ID.
                        WriteLogFile("Excp(StartTransfer((" + intFileID.ToString() + ")) => ex : " + ex.Message.ToString(), 0, 1, 0, "");
                    }
                }

                // Reached after the queue drains, after a break, or after the catch. The return
                // statements inside the try bypass it.
                bSessionTransferinProgress = false;
                if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") WriteLogFile("StartTransfer(" + intFileID.ToString() + ") --> Step 25", 0, 1, 0, "");
            });

        }
    }
}
