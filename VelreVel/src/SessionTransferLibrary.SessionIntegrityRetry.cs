/*
 * Retries the upload of one file whose size check failed, one pass per call, by recursion. Each
 * pass waits FTPFileRetryAfter seconds, then either re-sends the whole file or, when the server
 * advertises SIZE and restart support, resumes from the remote file's current length. It then
 * compares Session_VerifyServer's result for the remote path with lngTraPrepSize. The pass count
 * is a by-value parameter, so each nested call gets its own copy, while Ftpsessions is the shared
 * field set to null whenever the caller must reconnect; strNpLog only selects how much is logged.
 */
using System;
using System.Linq;
using System.IO;
using System.Net;
using Dart.Ftp;
using System.Windows.Forms;

namespace VelreVel
{
	public partial class SessionTransferLibrary
	{
		/// <summary>
		/// Re-sends one file after its size check failed, calling itself again until the count
		/// reaches FTPFileRetry. It returns false on cancel, and true when the session was dropped
		/// and the caller should reconnect. Otherwise it returns the nested retry's answer, true
		/// once the size matches, or false once the retry limit is hit.
		/// </summary>
		private bool Session_RetryIntegrityFailedFiles(Dart.Ftp.Ftp ftp, int intFileID, string sFile, string sSubFolder, string sDestFileName, int Throttle, int Timeout, 
			string sOrgFilename, long lngTraPrepSize, long mlngFileRetryCNT)
		{
			// Stays true only when the server reports both the Size and Restart features, which
			// enables the resume path below; otherwise every pass re-sends the whole file.
			bool tmpFileRetry = true;
			long lngLocalFileSize = 0;
			long lngFtpFileSize = 0;
			// Holds the raw reply to the SIZE command, used only when GetSize gives no usable
			// size.
			Dart.Ftp.Response szSize = null;
			// Starts true, so a pass whose verified size matches lngTraPrepSize returns true
			// without recursing; the limit branches set it to false and the recursive branches
			// replace it with the nested result.
			bool blnAgainTry = true;
			try
			{
				// Checked before any waiting or network work, so a cancelled backup returns false
				// without touching the connection.
				if(BackupProgressStatus == "Cancel")
				{
					return false;
				}
				try
				{
					// ServicePointManager.SecurityProtocol is a process-wide setting; this allows
					// TLS 1.0, 1.1 and 1.2, and any failure while setting it is swallowed so the
					// retry still goes ahead.
					System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls |
						System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
				}
				catch { }
				// "True", "Trans" and "MST" all write these values to the general log; "MST"
				// additionally writes them with intFileID and sSubFolder in the block below.
				if ((strNpLog == "True") | (strNpLog == "Trans") | (strNpLog == "MST"))
				{
					WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> intIntegrityMaxRetry : " + intIntegrityMaxRetry, 0, 1, 0, "");
					WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> mlngFTPFileRetry : " + mlngFTPFileRetry, 0, 1, 0, "");
					WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> mlngFileRetryCNT : " + mlngFileRetryCNT, 0, 1, 0, "");
					WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> FTPFileRetryAfter : " + FTPFileRetryAfter, 0, 1, 0, "");
				}
				if (strNpLog == "MST")
				{
					WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> intIntegrityMaxRetry : " + intIntegrityMaxRetry, 0, 1, intFileID, sSubFolder);
					WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> mlngFTPFileRetry : " + mlngFTPFileRetry, 0, 1, intFileID, sSubFolder);
					WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> mlngFileRetryCNT : " + mlngFileRetryCNT, 0, 1, intFileID, sSubFolder);
					WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> FTPFileRetryAfter : " + FTPFileRetryAfter, 0, 1, intFileID, sSubFolder);
				}
				// Incremented before any limit check, so a caller passing 0 makes this pass number
				// 1, and the nested calls receive 2, 3 and so on.
				mlngFileRetryCNT = mlngFileRetryCNT + 1;
				// The delay is in seconds and blocks the calling thread; for example, 5 sleeps
				// 5000 ms before the connection is checked.
				if (FTPFileRetryAfter > 0)
				{
					System.Threading.Thread.Sleep(FTPFileRetryAfter * 1000);
				}
				if (strNpLog == "MST")
				{
					WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> ftp.Connected : " + ftp.Connected.ToString(), 0, 1, intFileID, sSubFolder);
				}
				// A connection lost during the wait ends the pass at once with true and
				// Ftpsessions cleared, so the caller reconnects instead of this method uploading.
				if (ftp.Connected == false)
				{
					WriteLogFile("Session_RetryIntegrityFailedFiles(1) => FTP is disconnected for the file - " + sFile.ToString(), 0, 1, 0, "");
					Ftpsessions = null;
					return true;
				}
				if (mlngFileRetryCNT > 0)
				{
					// When the count has passed mlngFTPFileRetry, the limit is logged as both
					// numbers, so the log never reads like "5 out of 3".
					if(mlngFileRetryCNT > mlngFTPFileRetry)
					{
						WriteLogFile("Retry Transfer: " + mlngFTPFileRetry + " out of " + mlngFTPFileRetry + " for File = " + sOrgFilename.ToString(), 1, 0, 0, "");
					}
					else
					{
						WriteLogFile("Retry Transfer: " + mlngFileRetryCNT + " out of " + mlngFTPFileRetry + " for File = " + sOrgFilename.ToString(), 1, 0, 0, "");
					}
					if (strNpLog == "MST")
					{
						WriteLogFile("Retry Transfer(" + intFileID.ToString() + "): " + mlngFileRetryCNT + " out of " + mlngFTPFileRetry + " for File = " + sOrgFilename.ToString(), 3, 1, 0, "");
					}
				}
				if ((strNpLog == "True") | (strNpLog == "Trans"))
				{
					WriteLogFile("Calling Session_RetryIntegrityFailedFiles().", 0, 1, 0, "");
				}
				// The earlier check returned if Connected was false, so the else branch is reached
				// only if Connected turns false between the two reads.
				if (ftp.Connected)
				{
					try
					{
						// Handlers are attached again on every pass, including each nested retry;
						// any exception while attaching is ignored.
						ftp.Progress += new System.EventHandler<Dart.Ftp.ProgressEventArgs>(ftp_Progress);
						ftp.Error += new System.EventHandler<Dart.Ftp.ErrorEventArgs>(ftp_Error);
						ftp.Connection.StateChanged += new System.EventHandler(ftp_Connection_StateChanged);
					}
					catch (System.Exception)
					{
					}
					try
					{
						// The empty branch keeps tmpFileRetry true; a missing feature or an
						// exception while reading Features switches to the whole-file upload.
						if (ftp.Features.Size & ftp.Features.Restart)
						{ }
						else
						{
							tmpFileRetry = false;
						}
					}
					catch (System.Exception)
					{
						tmpFileRetry = false;
					}
					if (strNpLog == "True" | strNpLog == "Trans")
					{
						WriteLogFile("Session_RetryIntegrityFailedFiles() => Restart Supported: " + tmpFileRetry.ToString(), 0, 1, 0, "");
					}
					if ((strNpLog == "True") | (strNpLog == "Trans") | (strNpLog == "MST"))
					{
						WriteLogFile("Ftp connected.", 0, 1, 0, "");
						WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> Restart Supported : " + DoCheckRestart().ToString(), 0, 1, 0, "");
						WriteLogFile("Session_RetryIntegrityFailedFiles step 1.", 0, 1, 0, "");
						WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> sFile : " + sFile, 0, 1, 0, "");
						WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> sSubFolder : " + sSubFolder, 0, 1, 0, "");
						WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> sDestFileName : " + sDestFileName, 0, 1, 0, "");
						WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> bUsePassive : " + bUsePassive.ToString(), 0, 1, 0, "");
						WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> mlngFileRetryCNT : " + mlngFileRetryCNT.ToString(), 0, 1, 0, "");
						WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> FTPFileRetry : " + FTPFileRetry.ToString(), 0, 1, 0, "");
					}
					if (strNpLog == "MST")
					{
						WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> sFile : " + sFile, 0, 1, intFileID, sSubFolder);
						WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> sSubFolder : " + sSubFolder, 0, 1, intFileID, sSubFolder);
						WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> sDestFileName : " + sDestFileName, 0, 1, intFileID, sSubFolder);
						WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> bUsePassive : " + bUsePassive.ToString(), 0, 1, intFileID, sSubFolder);
						WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> mlngFileRetryCNT : " + mlngFileRetryCNT.ToString(), 0, 1, intFileID, sSubFolder);
						WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> FTPFileRetry : " + FTPFileRetry.ToString(), 0, 1, intFileID, sSubFolder);
					}
					if (tmpFileRetry == false)
					{
						if ((strNpLog == "True") | (strNpLog == "Trans"))
							WriteLogFile("Session_RetryIntegrityFailedFiles(). --> ftp.Put(1) ", 0, 1, 0, "");
						// Whole-file upload with Synchronize.Off, used when resume is not
						// available.
						ftp.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, Dart.Ftp.Synchronize.Off);
					}
					else
					{
						System.IO.FileInfo oFile = new System.IO.FileInfo(sFile);
						// A missing local file gives a local size of 0.
						lngLocalFileSize = oFile.Exists ? lngLocalFileSize = oFile.Length : 0;
						if ((strNpLog == "True") | (strNpLog == "Trans"))
							WriteLogFile("Session_RetryIntegrityFailedFiles(). --> lngLocalFileSize: " + lngLocalFileSize, 0, 1, 0, "");
						try
						{
							// Remote path is the folder built by AppendFS from sFTPDirectory and
							// sSubFolder, plus the destination name; a failed GetSize is swallowed
							// and leaves the size at 0.
							lngFtpFileSize = ftp.GetSize(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
							if ((strNpLog == "True") | (strNpLog == "Trans"))
								WriteLogFile("Session_RetryIntegrityFailedFiles(). --> offset(1) lngFtpFileSize: " + lngFtpFileSize, 0, 1, 0, "");
						}
						catch (System.Exception) { }
						// Falls back to a raw SIZE command; 213 is the FTP success reply for SIZE,
						// and its text is parsed as the byte count. A non-numeric reply throws,
						// the exception is swallowed, and the size stays 0.
						if (lngFtpFileSize == 0)
						{
							try
							{
								szSize = ftp.Send("SIZE " + AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
								if (szSize != null)
								{
									if (szSize.Code == 213)
									{
										lngFtpFileSize = System.Convert.ToInt64(szSize.Text);
										if ((strNpLog == "True") | (strNpLog == "Trans"))
											WriteLogFile("Session_RetryIntegrityFailedFiles(). --> offset(2) lngFtpFileSize: " + lngFtpFileSize, 0, 1, 0, "");
									}
								}
							}
							catch (System.Exception) { }
						}
						// A remote size of 0 (empty, missing or unknown) takes the whole-file
						// upload further down.
						if (lngFtpFileSize > 0)
						{
							// A remote copy longer than the local file cannot be resumed, so it is
							// deleted, with a one-second pause, and the whole file is sent. For
							// example, remote 12,000 and local 10,000 bytes takes this branch.
							if (lngFtpFileSize > lngLocalFileSize)
							{
								ftp.Delete(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
								System.Threading.Thread.Sleep(1000);

								if ((strNpLog == "True") | (strNpLog == "Trans"))
									WriteLogFile("Session_RetryIntegrityFailedFiles(). --> ftp.Put(2) ", 0, 1, 0, "");
								ftp.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, Dart.Ftp.Synchronize.Off);
							}
							else
							{
								// Reached when the remote size is at most the local size; the
								// using block closes the local file after Put returns or throws.
								using (System.IO.FileStream fStrm = new FileStream(sFile, FileMode.Open, FileAccess.Read))
								{
									// The local stream starts at the remote length, and the same
									// offset is passed to Put. For example, local 10,000 and
									// remote 4,096 bytes reads from byte 4,096, leaving 5,904
									// bytes; equal sizes leave the stream at its end.
									fStrm.Position = lngFtpFileSize;
									if ((strNpLog == "True") | (strNpLog == "Trans"))
										WriteLogFile("Session_RetryIntegrityFailedFiles(). --> ftp.Put(3) ", 0, 1, 0, "");
									ftp.Put(fStrm, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, lngFtpFileSize, Dart.Ftp.StoreType.Replace);
								}
							}
						}
						else
						{
							if ((strNpLog == "True") | (strNpLog == "Trans"))
								WriteLogFile("Session_RetryIntegrityFailedFiles(). --> ftp.Put(4) ", 0, 1, 0, "");
							ftp.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, Dart.Ftp.Synchronize.Off);
						}
					}
					long lngTraPrepSizeAfterBackup = 0;
					// The same check runs after all three upload routes; its result decides
					// whether this pass succeeded.
					lngTraPrepSizeAfterBackup = Session_VerifyServer(ftp, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, 0, 0);
					if (lngTraPrepSizeAfterBackup == lngTraPrepSize)
					{
					}
					else
					{
						//Delete target File
						if (lngTraPrepSizeAfterBackup > lngTraPrepSize)
						{
							// A result larger than expected means the remote copy is deleted,
							// reconnecting first if needed, so the next pass cannot resume onto
							// it; a smaller result keeps the file, so the next pass can resume
							// from its length. Delete failures are swallowed.
							try
							{
								if (ftp.Connected)
								{
									ftp.Delete(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
								}
								else
								{
									if (SessioN_ConnectFTP(ftp, "Session_RetryIntegrityFailedFiles"))
									{
										ftp.Delete(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
									}
								}
							}
							catch (System.Exception) { }
						}
						// FTPFileRetry bounds the recursion, while mlngFTPFileRetry is only used
						// in the log text. With FTPFileRetry 3 and a first call passing 0,
						// mismatches give passes 1, 2 and 3, and pass 3 stops because 3 < 3 is
						// false.
						if (mlngFileRetryCNT < FTPFileRetry)
						{
							blnAgainTry = Session_RetryIntegrityFailedFiles(ftp, intFileID, sFile, sSubFolder, sDestFileName, Throttle, Timeout, sOrgFilename, lngTraPrepSize, mlngFileRetryCNT);
						}
						else
						{
							// At the limit the method reports failure to its caller and logs the
							// final count.
							blnAgainTry = false;
							if (mlngFileRetryCNT > 0)
							{
								if(mlngFileRetryCNT > mlngFTPFileRetry)
								{
									WriteLogFile("Retry Transfer: " + mlngFTPFileRetry + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 1, 0, 0, "");
								}
								else
								{
									WriteLogFile("Retry Transfer: " + mlngFileRetryCNT + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 1, 0, 0, "");
								}
								if (strNpLog == "MST")
								{
									WriteLogFile("Retry Transfer(" + intFileID + "): " + mlngFTPFileRetry + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 0, 1, intFileID, sSubFolder);
								}
							}
						}
					}
					if (strNpLog == "True" || strNpLog == "Trans")
					{
						WriteLogFile("Session_RetryIntegrityFailedFiles step 2.", 0, 1, 0, "");
					}
				}
				else
				{
					// Runs the same upload, verify and retry steps as the connected branch, but
					// only after SessioN_ConnectFTP succeeds.
					if (strNpLog == "True" || strNpLog == "Trans")
					{
						WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> Ftp is disconnected.", 0, 1, 0, "");
						WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> Trying to reconnect ftp.", 0, 1, 0, "");
					}
					// If the reconnect fails, the branch at the end logs the file and returns true
					// with Ftpsessions cleared.
					if (SessioN_ConnectFTP(ftp, "Session_RetryIntegrityFailedFiles"))
					{
						try
						{
							ftp.Progress += new System.EventHandler<Dart.Ftp.ProgressEventArgs>(ftp_Progress);
							ftp.Error += new System.EventHandler<Dart.Ftp.ErrorEventArgs>(ftp_Error);
							ftp.Connection.StateChanged += new System.EventHandler(ftp_Connection_StateChanged);
						}
						catch (System.Exception)
						{
						}
						try
						{
							// Same feature check as the connected branch: Size and Restart must
							// both be reported, or tmpFileRetry becomes false.
							if (ftp.Features.Size & ftp.Features.Restart)
							{ }
							else
							{
								tmpFileRetry = false;
							}
						}
						catch (System.Exception)
						{
							tmpFileRetry = false;
						}
						if (strNpLog == "True" | strNpLog == "Trans")
						{
							WriteLogFile("Session_RetryIntegrityFailedFiles[Else Part]() => Restart Supported: " + tmpFileRetry.ToString(), 0, 1, 0, "");
						}
						if (strNpLog == "True" || strNpLog == "Trans")
						{
							WriteLogFile("Session_RetryIntegrityFailedFiles(" + intFileID.ToString() + "). --> Ftp is re-connected.", 0, 1, 0, "");
						}
						if (tmpFileRetry == false)
						{
							if ((strNpLog == "True") | (strNpLog == "Trans"))
								WriteLogFile("Session_RetryIntegrityFailedFiles[Else Part](). --> ftp.Put(1) ", 0, 1, 0, "");
							ftp.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, Dart.Ftp.Synchronize.Off);
						}
						else
						{
							// Same size probing and upload choice as the connected branch:
							// GetSize, then the SIZE fallback, then delete and re-send, resume, or
							// a whole-file upload.
							System.IO.FileInfo oFile = new System.IO.FileInfo(sFile);
							lngLocalFileSize = oFile.Exists ? lngLocalFileSize = oFile.Length : 0;
							if ((strNpLog == "True") | (strNpLog == "Trans"))
								WriteLogFile("Session_RetryIntegrityFailedFiles[Else Part](). --> lngLocalFileSize: " + lngLocalFileSize, 0, 1, 0, "");
							try
							{
								lngFtpFileSize = ftp.GetSize(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
								if ((strNpLog == "True") | (strNpLog == "Trans"))
									WriteLogFile("Session_RetryIntegrityFailedFiles[Else Part](). --> offset(1) lngFtpFileSize: " + lngFtpFileSize, 0, 1, 0, "");
							}
							catch (System.Exception) { }
							if (lngFtpFileSize == 0)
							{
								try
								{
									szSize = ftp.Send("SIZE " + AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
									if (szSize != null)
									{
										if (szSize.Code == 213)
										{
											lngFtpFileSize = System.Convert.ToInt64(szSize.Text);
											if ((strNpLog == "True") | (strNpLog == "Trans"))
												WriteLogFile("Session_RetryIntegrityFailedFiles[Else Part](). --> offset(2) lngFtpFileSize: " + lngFtpFileSize, 0, 1, 0, "");
										}
									}
								}
								catch (System.Exception) { }
							}
							if (lngFtpFileSize > 0)
							{
								if (lngFtpFileSize > lngLocalFileSize)
								{
									ftp.Delete(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
									System.Threading.Thread.Sleep(1000);
									if ((strNpLog == "True") | (strNpLog == "Trans"))
										WriteLogFile("Session_RetryIntegrityFailedFiles[Else Part](). --> ftp.Put(2) ", 0, 1, 0, "");
									ftp.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, Dart.Ftp.Synchronize.Off);
								}
								else
								{
									using (System.IO.FileStream fStrm = new FileStream(sFile, FileMode.Open, FileAccess.Read))
									{
										fStrm.Position = lngFtpFileSize;
										if ((strNpLog == "True") | (strNpLog == "Trans"))
											WriteLogFile("Session_RetryIntegrityFailedFiles[Else Part](). --> ftp.Put(3) ", 0, 1, 0, "");
										ftp.Put(fStrm, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, lngFtpFileSize, Dart.Ftp.StoreType.Replace);
									}
								}
							}
							else
							{
								if ((strNpLog == "True") | (strNpLog == "Trans"))
									WriteLogFile("Session_RetryIntegrityFailedFiles[Else Part](). --> ftp.Put(4) ", 0, 1, 0, "");
								ftp.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, Dart.Ftp.Synchronize.Off);
							}
						}
						long lngTraPrepSizeAfterBackup = 0;
						// Same comparison as the connected branch; a match returns true, and a
						// mismatch deletes only an oversized remote copy before retrying or
						// stopping at the limit.
						lngTraPrepSizeAfterBackup = Session_VerifyServer(ftp, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, 0, 0);
						if (lngTraPrepSizeAfterBackup == lngTraPrepSize)
						{
						}
						else
						{
							//Delete target File
							if (lngTraPrepSizeAfterBackup > lngTraPrepSize)
							{
								try
								{
									if (ftp.Connected)
									{
										ftp.Delete(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
									}
									else
									{
										if (SessioN_ConnectFTP(ftp, "Session_RetryIntegrityFailedFiles"))
										{
											ftp.Delete(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
										}
									}
								}
								catch (System.Exception) { }
							}
							// Passes this call's incremented count on, so the nested pass
							// continues the same numbering.
							if (mlngFileRetryCNT < FTPFileRetry)
							{
								blnAgainTry = Session_RetryIntegrityFailedFiles(ftp, intFileID, sFile, sSubFolder, sDestFileName, Throttle, Timeout, sOrgFilename, lngTraPrepSize, mlngFileRetryCNT);
							}
							else
							{
								blnAgainTry = false;
								if (mlngFileRetryCNT > 0)
								{
									if (mlngFileRetryCNT > mlngFTPFileRetry)
									{
										WriteLogFile("Retry Transfer: " + mlngFTPFileRetry + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 1, 0, 0, "");
									}
									else
									{
										WriteLogFile("Retry Transfer: " + mlngFileRetryCNT + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 1, 0, 0, "");
									}
									if (strNpLog == "MST")
									{
										WriteLogFile("Retry Transfer(" + intFileID + "): " + mlngFTPFileRetry + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 0, 1, intFileID, sSubFolder);
									}
								}
							}
						}
					}
					else // Retry failed.
					{
						WriteLogFile("Session_RetryIntegrityFailedFiles(). --> Re-try failed.", 0, 1, 0, "");
						WriteLogFile("Session_RetryIntegrityFailedFiles(). File : " + sFile.ToString(), 0, 1, 0, "");
						// Cleared so the caller knows the session is gone; true tells it to
						// reconnect rather than treat the file as failed.
						Ftpsessions = null;
						return true;
					}
				}
			}
			catch (System.Exception ex)
			{
				// Checked again here, so a cancel that makes an FTP call throw returns false
				// instead of asking for a reconnect.
				if(BackupProgressStatus == "Cancel")
				{
					return false;
				}
				// ToString includes the exception's type name and its inner exceptions, so a
				// protocol or socket exception anywhere in that chain takes this reconnect path:
				// the session is cleared, logged out, and true is returned.
				if (ex.ToString().Contains("Dart.Ftp.FtpProtocolException"))
				{
					Ftpsessions = null;
					mlngFileRetryCNT--;
					Session_Logout(ftp);
					return true;
				}
				else if (ex.ToString().Contains("System.Net.Sockets.SocketException"))
				{
					Ftpsessions = null;
					mlngFileRetryCNT--;
					Session_Logout(ftp);
					return true;
				}
				else
				{
					// Below the limit, the method either asks for a reconnect or retries at once;
					// at or above it, the else branch further down handles the exception without
					// recursing.
					if (mlngFileRetryCNT < FTPFileRetry)
					{
						// A dropped connection is handed back to the caller rather than retried on
						// a dead session.
						if (!ftp.Connected)
						{
							WriteLogFile("Session_RetryIntegrityFailedFiles(2) => FTP is disconnected for the file - " + sFile.ToString(), 0, 1, 0, "");
							Ftpsessions = null;
							return true;
						}
						else if (ex.Message.ToString().Contains("Dart.Ftp.FtpProtocolException: 530 Please login with Endpoint and PASS"))
						{
							// This exact login reply ends the pass with Ftpsessions cleared, so
							// the caller reconnects.
							Ftpsessions = null;
							return true;
						}
						else
						{
							// The nested retry runs before the message is inspected. The checks
							// below keep its result for the "150", PASV and other messages, but
							// replace it with true for the connection-loss messages.
							blnAgainTry = Session_RetryIntegrityFailedFiles(ftp, intFileID, sFile, sSubFolder, sDestFileName, Throttle, Timeout, sOrgFilename, lngTraPrepSize, mlngFileRetryCNT);
							if (ex.Message.ToString().Contains("150 Opening Binary mode data connection"))
							{
								mlngFileRetryCNT--;
							}
							else if (ex.Message.ToString().Contains("Control connection unexpectedly closed"))
							{
								// Each connection-loss message logs out, clears Ftpsessions and
								// returns true, whatever the nested retry returned.
								mlngFileRetryCNT--;
								Session_Logout(ftp);
								Ftpsessions = null;
								return true;
							}
							else if (ex.Message.ToString().Contains("A connection attempt failed"))
							{
								mlngFileRetryCNT--;
								Session_Logout(ftp);
								Ftpsessions = null;
								return true;
							}
							else if (ex.Message.ToString().Contains("An existing connection was forcibly closed"))
							{
								mlngFileRetryCNT--;
								Session_Logout(ftp);
								Ftpsessions = null;
								return true;
							}
							else if (ex.Message.ToString().Contains("An established connection was aborted"))
							{
								mlngFileRetryCNT--;
								Session_Logout(ftp);
								Ftpsessions = null;
								return true;
							}
							else if (ex.Message.ToString().Contains("Request: PASV"))
							{
								// Sends PASV on the current connection; the reply is not
								// inspected, and blnAgainTry from the nested retry is returned.
								Dart.Ftp.Response rep = ftp.Send("PASV");
								mlngFileRetryCNT--;
							}
							else
							{
							// Messages matching none of the cases only log the retry count, capped
							// at mlngFTPFileRetry as in the earlier log line.
							if (mlngFileRetryCNT > 0)
							{
								if (mlngFileRetryCNT > mlngFTPFileRetry)
								{
									WriteLogFile("Retry Transfer: " + mlngFTPFileRetry + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 1, 0, 0, "");
								}
								else
								{
									WriteLogFile("Retry Transfer: " + mlngFileRetryCNT + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 1, 0, 0, "");
								}
							}
							if (strNpLog == "MST")
							{
								WriteLogFile("Re-try Transfer(" + intFileID.ToString() + "): " + mlngFileRetryCNT + " out of " + mlngFTPFileRetry + " for File = " + sOrgFilename.ToString(), 3, 1, 0, "");
							}
							}
						}
					}
					else
					{
						// At the limit the result is false, unless a connection-loss message below
						// turns it into true to request a reconnect.
						blnAgainTry = false;
						if (ex.Message.ToString().Contains("150 Opening Binary mode data connection"))
						{
							mlngFileRetryCNT--;
						}
						else if (ex.Message.ToString().Contains("Control connection unexpectedly closed"))
						{

							// Same connection-loss handling as below the limit, but with no retry
							// pass first.
							mlngFileRetryCNT--;
							Session_Logout(ftp);
							Ftpsessions = null;
							return true;
						}
						else if (ex.Message.ToString().Contains("A connection attempt failed"))
						{
							mlngFileRetryCNT--;
							Session_Logout(ftp);
							Ftpsessions = null;
							return true;
						}
						else if (ex.Message.ToString().Contains("An existing connection was forcibly closed"))
						{
							mlngFileRetryCNT--;
							Session_Logout(ftp);
							Ftpsessions = null;
							return true;
						}
						else if (ex.Message.ToString().Contains("An established connection was aborted"))
						{
							mlngFileRetryCNT--;
							Session_Logout(ftp);
							Ftpsessions = null;
							return true;
						}
						else if (ex.Message.ToString().Contains("Request: PASV"))
						{
							// Sends PASV without reading the reply, and the method then returns
							// false.
							mlngFileRetryCNT--;
							Dart.Ftp.Response rep = ftp.Send("PASV");
						}
						else
						{
						// An unrecognised error at the limit is final: the count is logged,
						// followed by the full exception text and a short "not transferred" entry
						// for the file.
						if (mlngFileRetryCNT > 0)
						{
							if (mlngFileRetryCNT > mlngFTPFileRetry)
							{
								WriteLogFile("Retry Transfer(I): " + mlngFTPFileRetry + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 1, 0, 0, "");
							}
							else
							{
								WriteLogFile("Retry Transfer(I): " + mlngFileRetryCNT + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename.ToString(), 1, 0, 0, "");
							}
							WriteLogFile("FILE NOT TRANSFERRED. FILE NAME = " + sOrgFilename.ToString() + " REASON: " + ex.ToString(), 0, 1, 0, "");
							WriteLogFile("FILE NOT TRANSFERRED. FILE NAME = " + sOrgFilename.ToString(), 0, 0, 0, "");
						}
						}
					}
				}
			}
			// Reaches here with the nested retry's result, false at the retry limit, or true after a pass whose size matched.
			return blnAgainTry;
		}
	}
}
