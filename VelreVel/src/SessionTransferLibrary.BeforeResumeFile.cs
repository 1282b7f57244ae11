/*
 * Uploads a local file over an already opened Dart.Ftp connection in two routines: a first attempt
 * that sends the whole file and, on an exception, sorts the error message and hands off to
 * Session_RetryTransferFiletoServer, and a retry routine that waits, counts the attempt and, when
 * the server supports SIZE and REST, resumes by appending the missing tail. Both read shared class
 * fields: strNpLog chooses which log lines are written, BackupProgressStatus equal to "Cancel"
 * stops work, sFTPDirectory forms the remote path, and FTPFileRetryAfter, mlngFTPFileRetry and
 * FTPFileRetry drive the retry wait, logging and branching.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

using Dart.Ftp;

namespace VelreVel
{
    public partial class SessionTransferLibrary
    {
    /*
     * Parameters
     * 	ftp:ftp server
	 *	intFileID: Document ID
	 *	sFile: Local file name to be sent to ftp
	 *  sSubFolder: ftp-path
	 *	sDestFileName: Necessary only for uploads. Specifies the name of the resulting file. 
	 *  Throttle: Specifies the bandwidth limit in kilobits per second (kbps) to use for the upload or download. A value of 0 specifies that no bandwidth limit should be used.
	 *  Timeout: Specifies the time, in seconds, that the Put method should wait without detecting any activity for a transfer before aborting the transfer
	 * 		The Timeout method makes sure the Put method will abort the operation..
	 *  sOrgFilename: Document name
	 *  lngTraPrepSize: Tranfer size. 
	 *	mlngFileRetryCNT: Retry count
     * 
     */
    public bool Session_TransferFiletoServer_Before_Resume_File(Ftp ftp, int intFileID, string sFile, string sSubFolder, string sDestFileName, int Throttle, int Timeout, string sOrgFilename, long lngTraPrepSize, long mlngFileRetryCNT)
    {
        // strNpLog works as a log level: "True" and "Trans" write plain log lines, "MST" writes
        // through the WriteLogFile overload that also takes the file ID and subfolder, and any
        // other value writes nothing from this method.
        if (strNpLog == "True" || strNpLog == "Trans")
        {
            WriteLogFile("Calling Session_TransferFiletoServer().");
            WriteLogFile("Session_TransferFiletoServer(" + intFileID.ToString() + "). --> Restart Supported : " + bRestartSupported.ToString());
            WriteLogFile("Session_TransferFiletoServer(" + intFileID.ToString() + "). --> lngTraPrepSize : " + lngTraPrepSize.ToString());
        }

        // A cancel that is already requested makes the method report failure without touching the
        // connection or attaching any handlers.
        if (BackupProgressStatus == "Cancel")
        {
            return false;
        }
        // ServicePointManager.SecurityProtocol is process-wide, so this setting also applies to
        // every other .NET connection in the process; the empty catch lets the upload go on if the
        // platform rejects one of the flags.
        try
        {
            // TLS1.1 with latest S3.6 and Azure FTPS.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls
                            | SecurityProtocolType.Tls12;
        }
        catch { }
        try
        {
            // Handlers are attached before the transfer so that progress, errors, state changes
            // and control-channel traffic from this Put reach ftp_Progress and the other handlers;
            // if attaching fails, the exception is ignored and the upload still proceeds.
            ftp.Progress += new EventHandler<ProgressEventArgs>(ftp_Progress);
            ftp.Error += new EventHandler<Dart.Ftp.ErrorEventArgs>(ftp_Error);
            ftp.Connection.StateChanged += new EventHandler(ftp_Connection_StateChanged);
            ftp.Connection.Log += new EventHandler<DataEventArgs>(ftp_ControlConnection_Log);
        }
        catch (Exception e)
        {

        }
        try
        {
            // Under "MST" the connection state is logged before the check, so the log shows why a
            // call returned false.
            if (strNpLog == "MST")
            {
                WriteLogFile("Session_TransferFiletoServer(" + intFileID.ToString() + "). --> ftp.Connected : " + ftp.Connected.ToString(), 0, 1, intFileID, sSubFolder);
            }

			// Only an open connection is used. A closed one returns false at once, with no retry,
			// because the retry runs only from the catch block.
			if (ftp.Connected)
			{
                if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "MST")
                {
                    WriteLogFile("Ftp connected.");
                    WriteLogFile("Session_TransferFiletoServer step 1.");
                    WriteLogFile("Session_TransferFiletoServer(" + intFileID.ToString() + "). --> sFile : " + sFile);
                    WriteLogFile("Session_TransferFiletoServer(" + intFileID.ToString() + "). --> sSubFolder : " + sSubFolder);
                    WriteLogFile("Session_TransferFiletoServer(" + intFileID.ToString() + "). --> sDestFileName : " + sDestFileName);
                    WriteLogFile("Session_TransferFiletoServer(" + intFileID.ToString() + "). --> bUsePassive : " + bUsePassive.ToString());
                }
                if (strNpLog == "MST")
                {
                    WriteLogFile("Session_TransferFiletoServer(" + intFileID.ToString() + "). --> sFile : " + sFile, 0, 1, intFileID, sSubFolder);
                    WriteLogFile("Session_TransferFiletoServer(" + intFileID.ToString() + "). --> sSubFolder : " + sSubFolder, 0, 1, intFileID, sSubFolder);
                    WriteLogFile("Session_TransferFiletoServer(" + intFileID.ToString() + "). --> sDestFileName : " + sDestFileName, 0, 1, intFileID, sSubFolder);
                    WriteLogFile("Session_TransferFiletoServer(" + intFileID.ToString() + "). --> bUsePassive : " + bUsePassive.ToString(), 0, 1, intFileID, sSubFolder);
                }
				// Sends the whole file from its first byte. The remote path is sFTPDirectory
				// joined with sSubFolder through AppendFS, followed by sDestFileName, and any
				// exception thrown here goes to the catch below.
				ftp.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("TransferFiletoServer step 2.");
                }
				// True means Put returned without throwing; the remote size is not compared with
				// the local file.
				return true;
			}
			else
			{
				return false;
			}
		}
		catch(Exception ex)
		{
            // The message is matched by substring in this order, and the first match wins.
            // Messages about a closed, aborted or failed connection hand the connection to
            // Session_Logout, and only unmatched messages are logged in detail here.
            if (ex.Message.ToString().Contains("150 Opening Binary mode data connection"))
            {
            }
            else if (ex.Message.ToString().Contains("Request: PASV"))
            {
                // For a failed PASV request, a raw PASV command is sent on the control connection
                // before the retry; its reply is not examined.
                Response r = ftp.Send("PASV");
            }
            else if (ex.Message.ToString().Contains("Control connection unexpectedly closed"))
            {
                Session_Logout(ftp);
            }
            else if (ex.Message.ToString().Contains("An established connection was aborted"))
            {
                // The count is a by-value parameter, so decrementing it only changes the value
                // passed to Session_RetryTransferFiletoServer below; a caller's count of 2 arrives
                // there as 1.
                mlngFileRetryCNT--;
                Session_Logout(ftp);
            }
            else if (ex.Message.ToString().Contains("A connection attempt failed"))
            {
                Session_Logout(ftp);
            }
            else
            {
                if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "MST")
                {
                    WriteLogFile("Excp(Session_TransferFiletoServer(" + intFileID.ToString() + ")). Ex -- " + ex.Message.ToString());
                    WriteLogFile("Session_TransferFiletoServer(" + intFileID.ToString() + "). --> sFile : " + sFile);
                    WriteLogFile("Session_TransferFiletoServer(" + intFileID.ToString() + "). --> sSubFolder : " + sSubFolder);
                    WriteLogFile("Session_TransferFiletoServer(" + intFileID.ToString() + "). --> sDestFileName : " + sDestFileName);
                }
            }
            // A cancel requested while the upload was failing stops here, after the logout
            // handling above and before any retry.
            if (BackupProgressStatus == "Cancel")
			{
                return false;
			}
            if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "MST")
            {
                WriteLogFile("Excp(Session_TransferFiletoServer(" + intFileID.ToString() + ")). Ex -- " + ex.Message.ToString());
                WriteLogFile("Session_TransferFiletoServer(" + intFileID.ToString() + ") => Retrying... ");
            }

            // This method's result is whatever Session_RetryTransferFiletoServer returns for the
            // same file, path and settings plus the possibly lowered count; lngTraPrepSize is not
            // passed on.
            if (Session_RetryTransferFiletoServer(ftp, intFileID, sFile, sSubFolder, sDestFileName, Throttle, Timeout, sOrgFilename, mlngFileRetryCNT) == true)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }

    /*
     * Parameters
     * 	ftp:ftp server
	 *	intFileID: Document ID
	 *	sFile: Local file name to be sent to ftp
	 *  sSubFolder: ftp-path
	 *	sDestFileName: Necessary only for uploads. Specifies the name of the resulting file. 
	 *  Throttle: Specifies the bandwidth limit in kilobits per second (kbps) to use for the upload or download. A value of 0 specifies that no bandwidth limit should be used.
	 *  Timeout: Specifies the time, in seconds, that the Put method should wait without detecting any activity for a transfer before aborting the transfer
	 * 		The Timeout method makes sure the Put method will abort the operation..
	 *  sOrgFilename: Document name
	 *  mlngFileRetryCNT: Retry count
     * 
     */
    private bool Session_RetryTransferFiletoServer_Before_Resume_File(Ftp ftp, int intFileID, string sFile, string sSubFolder, string sDestFileName, int Throttle, int Timeout, string sOrgFilename, long mlngFileRetryCNT)
    {
        // Logs the retry settings read from shared fields, so the limits that apply to this
        // attempt appear in the log.
        if (strNpLog == "True" || strNpLog == "Trans")
        {
            WriteLogFile("Calling Session_RetryTransferFiletoServer().");
            WriteLogFile("Session_RetryTransferFiletoServer(" + intFileID.ToString() + "). --> intIntegrityMaxRetry : " + intIntegrityMaxRetry.ToString());
            WriteLogFile("Session_RetryTransferFiletoServer(" + intFileID.ToString() + "). --> mlngFTPFileRetry : " + mlngFTPFileRetry.ToString());
            WriteLogFile("Session_RetryTransferFiletoServer(" + intFileID.ToString() + "). --> FTPFileRetryAfter : " + FTPFileRetryAfter.ToString());
            WriteLogFile("Session_RetryTransferFiletoServer(" + intFileID.ToString() + "). --> FTPFileRetry : " + FTPFileRetry.ToString());
        }
        // A cancel stops the retry before the wait, so a cancelled backup does not sleep for
        // FTPFileRetryAfter.
        if (BackupProgressStatus == "Cancel")
        {
              return false;
        }
        try
        {
            // TLS1.1 with latest S3.6 and Azure FTPS.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls
                            | SecurityProtocolType.Tls12;
        }
        catch { }
        // Holds the reply to the raw SIZE command that is sent only when GetSize reports 0.
        Response response = null;

        // Starts true and is set false when the connection is closed or any exception is caught,
        // so true means the upload call finished without throwing.
        bool bRetryReult = true;
        try
        {
            // The attempt counter is raised before the wait and the limit check; because it is a
            // by-value parameter, the caller's variable stays unchanged.
            mlngFileRetryCNT++;
            // Waits FTPFileRetryAfter seconds and blocks the calling thread meanwhile; a value of
            // 5 sleeps 5 * 1000 = 5000 ms, and 0 or less skips the wait.
            if (FTPFileRetryAfter > 0)
            {
                System.Threading.Thread.Sleep(Convert.ToInt32(FTPFileRetryAfter) * 1000);
            }
            // The limit affects only the log text. Past mlngFTPFileRetry the message shows the
            // limit twice, so with a limit of 3 a fourth attempt logs "3 out of 3", and the
            // transfer below still runs either way.
            if (mlngFileRetryCNT > 0)
            {
                if (mlngFileRetryCNT > mlngFTPFileRetry)
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Session_RetryTransferFiletoServer(1)("+ intFileID.ToString() + ") => Retry Transfer: " + mlngFTPFileRetry + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString());
                    }
                }
                else
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Session_RetryTransferFiletoServer(2)(" + intFileID.ToString() + ") => Retry Transfer: " + mlngFileRetryCNT + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString());
                    }
                }
            }
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling Session_RetryTransferFiletoServer().");
            }
            if (strNpLog == "MST")
            {
                WriteLogFile("Session_RetryTransferFiletoServer(" + intFileID.ToString() + "). --> ftp.Connected : " + ftp.Connected.ToString(), 0, 1, intFileID, sSubFolder);
            }
			// As in the first attempt, only a connected client is used; otherwise the method
			// returns false without raising an exception.
			if (ftp.Connected)
			{
                try
                {
                    // Unlike the first attempt, no control-connection Log handler is attached
                    // here, so raw command traffic from the retry reaches no handler of this
                    // method.
                    ftp.Progress += new EventHandler<ProgressEventArgs>(ftp_Progress);
                    ftp.Error += new EventHandler<Dart.Ftp.ErrorEventArgs>(ftp_Error);
                    ftp.Connection.StateChanged += new EventHandler(ftp_Connection_StateChanged);
                }
                catch (Exception e)
                {

                }
                if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "MST")
                {
                    WriteLogFile("Ftp connected.");
                    // DoCheckRestart is called only to put its result in the log; the decision to
                    // resume uses ftp.Features below.
                    WriteLogFile("Session_RetryTransferFiletoServer(" + intFileID.ToString() + "). --> Restart Supported : " + DoCheckRestart().ToString());
                    WriteLogFile("Session_RetryTransferFiletoServer step 1.");
                    WriteLogFile("Session_RetryTransferFiletoServer(" + intFileID.ToString() + "). --> sFile : " + sFile);
                    WriteLogFile("Session_RetryTransferFiletoServer(" + intFileID.ToString() + "). --> sSubFolder : " + sSubFolder);
                    WriteLogFile("Session_RetryTransferFiletoServer(" + intFileID.ToString() + "). --> sDestFileName : " + sDestFileName);
                    WriteLogFile("Session_RetryTransferFiletoServer(" + intFileID.ToString() + "). --> bUsePassive : " + bUsePassive.ToString());
                }
				// A resume needs both commands: SIZE to learn how many bytes reached the server,
				// and REST to start the upload at that byte. Without either one, the whole file is
				// sent again.
				bool bSupport = true;
				//FTP Server supports SIZE and REST commands (Azure S3.6 and Serv-U OK)
                if (!(ftp.Features.Size && ftp.Features.Restart))
                {
					bSupport = false;
                }
				if (bSupport)
				{
					// Binary type is set before the size query so the server counts raw bytes,
					// which is what the local file offset needs.
					ftp.SetType(FileType.Binary);
					long offset = ftp.GetSize(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Session_RetryTransferFiletoServer(" + intFileID.ToString() + "). --> offset(1) : " + offset);
                    }
                    // A size of 0 is checked a second time with a raw SIZE command. A 213 reply
                    // carries the byte count as its text, which Convert.ToInt64 parses; text that
                    // is not a number throws into the catch below.
                    if (offset == 0)
                    {
                        response = ftp.Send("SIZE " + AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
                        if (response != null)
                        {
                            if (response.Code == 213)
                            {
                                offset = Convert.ToInt64(response.Text);
                                if (strNpLog == "True" || strNpLog == "Trans")
                                {
                                    WriteLogFile("Session_RetryTransferFiletoServer(" + intFileID.ToString() + "). --> offset(2) : " + offset);
                                }
                            }
                        }
                    }
                    // When part of the file is already on the server, the local file is opened
                    // read-only, positioned at the offset, and the remainder is appended. For a
                    // 10,000-byte file with 4,096 bytes already there, bytes 4,096 to 9,999 are
                    // sent, which is 5,904 bytes. The using block closes the stream even when Put
                    // throws.
                    if (offset > 0)
					{
						using (FileStream fs = File.OpenRead(sFile))
						{
							fs.Position = offset;
							ftp.Put(fs, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, offset, StoreType.Append);
						}
					}
                    else ftp.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
					
				}
				else 
				{
					// Without SIZE and REST support, the full file is uploaded again from the
					// start and replaces what is there.
					ftp.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
				}
                // Reached only after Put returned, so "step 2" in the log marks a completed retry.
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("Session_RetryTransferFiletoServer step 2.");
                }
			}
			else
			{
                // A closed connection fails this attempt, and these lines are logged whatever
                // strNpLog holds.
                bRetryReult = false;
                if (!ftp.Connected)
                {
                    WriteLogFile("Session_RetryTransferFiletoServer(). --> Re-try failed.");
                    WriteLogFile("Session_RetryTransferFiletoServer(). File : "+sFile.ToString());
                }
			}
		}
		catch(Exception ex)
		{
            // A cancel takes priority over error sorting and logout, so a cancelled backup returns
            // false before Session_Logout can run.
            if (BackupProgressStatus == "Cancel")
			{
                return false;
			}
            // Both branches set the result to false and sort the message the same way, passing
            // connection-loss messages to Session_Logout. Below FTPFileRetry, the fallback log
            // lines depend on strNpLog; at or above it, they are always written. FTPFileRetry is a
            // different field from mlngFTPFileRetry, which is used for the log text.
            if (mlngFileRetryCNT < FTPFileRetry)
            {
                if (ex.Message.ToString().Contains("150 Opening Binary mode data connection"))
                {
                    mlngFileRetryCNT--;
                }
                else if (ex.Message.ToString().Contains("Control connection unexpectedly closed"))
                {
                    mlngFileRetryCNT--;
                    Session_Logout(ftp);
                }
                else if (ex.Message.ToString().Contains("A connection attempt failed"))
                {
                    mlngFileRetryCNT--;
                    Session_Logout(ftp);
                }
                else if (ex.Message.ToString().Contains("An existing connection was forcibly closed"))
                {
                    mlngFileRetryCNT--;
                    Session_Logout(ftp);
                }
                else if (ex.Message.ToString().Contains("An established connection was aborted"))
                {
                    mlngFileRetryCNT--;
                    Session_Logout(ftp);
                }
                else if (ex.Message.ToString().Contains("Request: PASV"))
                {
                    // A failed PASV request is answered with a raw PASV command, and its reply is
                    // not examined.
                    Response r = ftp.Send("PASV");
                    mlngFileRetryCNT--;
                }
                else
                {
                    // Unmatched messages only log the attempt number, capped at mlngFTPFileRetry
                    // in the same way as the message before the transfer.
                    if (mlngFileRetryCNT > 0)
                    {
                        if (mlngFileRetryCNT > mlngFTPFileRetry)
                        {
                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("Session_RetryTransferFiletoServer(3)(" + intFileID.ToString() + ") => Retry Transfer: " + mlngFTPFileRetry + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 0, 0);
                            }
                        }
                        else
                        {
                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("Session_RetryTransferFiletoServer(4)(" + intFileID.ToString() + ") => Retry Transfer: " + mlngFileRetryCNT + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 0, 0);
                            }
                        }
                    }
                }
                bRetryReult = false;
            }
            else
            {
                // At or past FTPFileRetry the attempt is marked failed first, and the sorting
                // below only handles logout and logging.
                bRetryReult = false;
                if (ex.Message.ToString().Contains("150 Opening Binary mode data connection"))
                {
                    mlngFileRetryCNT--;
                }
                else if (ex.Message.ToString().Contains("Control connection unexpectedly closed"))
                {
                    mlngFileRetryCNT--;
                    Session_Logout(ftp);
                }
                else if (ex.Message.ToString().Contains("A connection attempt failed"))
                {
                    mlngFileRetryCNT--;
                    Session_Logout(ftp);
                }
                else if (ex.Message.ToString().Contains("An existing connection was forcibly closed"))
                {
                    mlngFileRetryCNT--;
                    Session_Logout(ftp);
                }
                else if (ex.Message.ToString().Contains("An established connection was aborted"))
                {
                    mlngFileRetryCNT--;
                    Session_Logout(ftp);
                }
                else if (ex.Message.ToString().Contains("Request: PASV"))
                {
                    mlngFileRetryCNT--;
                    Response r = ftp.Send("PASV");
                }
                else
                {
                    if (mlngFileRetryCNT > 0)
                    {
                        if (mlngFileRetryCNT > mlngFTPFileRetry)
                        {
                            // These lines use the "(T)" marker and ignore strNpLog, so a final
                            // unmatched failure is always logged.
                            WriteLogFile("Retry Transfer(T): " + mlngFTPFileRetry + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 0, 0);
                        }
                        else
                        {
                            WriteLogFile("Retry Transfer(T): " + mlngFileRetryCNT + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 0, 0);
                        }
                    }
                }
            }
		}

        // Returns true only when a connected client finished Put without an exception; every
        // failure path that does not return early leaves false here.
        return bRetryReult;
    }

  }
}
