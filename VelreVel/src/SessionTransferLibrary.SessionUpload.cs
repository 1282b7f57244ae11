/*
 * Uploads files to the session FTP server with the Dart Ftp component. Partial uploads are resumed
 * when the server supports SIZE and REST, and failed commands are recovered by reconnecting and
 * logging in again. Session_TransferFiletoServer compares local and remote sizes to choose a full
 * upload, a skip or an append from the remote offset. Every exception it catches goes through
 * ExcpHandler, which classifies the message text and may abort, close and call Reconnect_FTP; the
 * handler returns the Ftp object to retry with, or null. The session-info and rename helpers use
 * the shared ftpClnt connection, and strNpLog decides how much is logged.
 */
using System;
using System.IO;
using System.Data;
using System.Threading;
using Dart.Ftp;

namespace VelreVel
{
	/// <summary>
	/// Summary description for SessionTransferLibrary.
	/// </summary>
	public partial class SessionTransferLibrary
	{
		#region Functions related to FTP/START/Version7
		/// <summary>
		/// Uploads sFile to sDestFileName in sSubFolder under sFTPDirectory and returns true when
		/// the remote copy is judged complete. Throttle, Timeout, sOrgFilename and mlngFileRetryCNT
		/// are not read here. The ftp parameter is reassigned when ExcpHandler reconnects, but the
		/// caller's own variable still holds the reference it passed in.
		/// </summary>
		public bool Session_TransferFiletoServer(
			Ftp ftp, int intFileID, string sFile, string sSubFolder, string sDestFileName, int Throttle, int Timeout, string sOrgFilename, long lngTraPrepSize, long mlngFileRetryCNT)
		{
			bool restartSupported = true;
			long lngLocalFileSize = 0;
			long lngFtpFileSize = 0;
			Response response = null;
			// One retry counter is shared by every catch and by the post-append check. Each path
			// loops back only while it is below 2, so the method makes at most three passes.
			long iRetry = 0;
			string strHeader = "Session_TransferFiletoServer(" + intFileID.ToString() + ") => " + sDestFileName + "; ";
			// Each pass reads the remote size again from scratch, so a retry after an interrupted
			// append resumes from wherever the server copy now ends.
			while (true)
			{
				if( strNpLog == "True" || strNpLog=="Trans" )
				{
					WriteLogFile("Calling Session_TransferFiletoServer().", 0, 1);
					WriteLogFile("Session_TransferFiletoServer(" + intFileID.ToString() + "). --> lngTraPrepSize : " + lngTraPrepSize.ToString(), 0, 1);
				}
				// Checked at the start of each pass, so a cancel set elsewhere stops the upload
				// before the next attempt but not during a running Put.
				if( BackupProgressStatus == "Cancel" ) { return false; }

				try
				{
					// Turns on TLS 1.0, 1.1 and 1.2 for .NET network calls process-wide on every
					// pass; any failure to set it is ignored.
					System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
				}
				catch { }

				//--Solving more than one ftp connection--
				try
				{
					// Removing each handler before adding it leaves exactly one subscription per
					// event, even though this runs on every pass and on every call with the same
					// Ftp object. Without the removal, progress and log events would fire once for
					// each earlier subscription.
					ftp.Progress -= new EventHandler<ProgressEventArgs>(ftp_Progress);
					((ComponentBase)ftp).Error -= new EventHandler<Dart.Ftp.ErrorEventArgs>(ftp_Error);
					ftp.Connection.StateChanged -= new EventHandler(ftp_Connection_StateChanged);
					ftp.Connection.Log -= new EventHandler<DataEventArgs>(ftp_ControlConnection_Log);
					ftp.Progress += new EventHandler<ProgressEventArgs>(ftp_Progress);
					((ComponentBase)ftp).Error += new EventHandler<Dart.Ftp.ErrorEventArgs>(ftp_Error);
					ftp.Connection.StateChanged += new EventHandler(ftp_Connection_StateChanged);
					ftp.Connection.Log += new EventHandler<DataEventArgs>(ftp_ControlConnection_Log);
				}
				catch (Exception) { }
				//--END---
				try
				{
					if(strNpLog=="MST") WriteLogFile("Session_TransferFiletoServer(" + intFileID.ToString() + "). --> ftp.Connected : " + ftp.Connected.ToString(), 0, 1, intFileID, sSubFolder);
					if (ftp.Connected)
					{
						try
						{
							// Resuming needs both SIZE and REST support; if either is missing, or
							// reading Features throws, the file is sent whole.
							if( !ftp.Features.Size || !ftp.Features.Restart ) restartSupported = false;
						}
						catch(Exception) 
						{ 
							restartSupported = false; 
						}
						if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("Session_TransferFiletoServer() => Restart Supported: " + restartSupported.ToString(), 0, 1);
						if(strNpLog=="True" || strNpLog=="Trans" || strNpLog=="MST")
						{
							WriteLogFile("Ftp connected.", 0, 1);
							WriteLogFile("Session_TransferFiletoServer step 1.", 0, 1);
							WriteLogFile("Session_TransferFiletoServer(" + intFileID.ToString() + "). --> sFile : " + sFile, 0, 1);
							WriteLogFile("Session_TransferFiletoServer(" + intFileID.ToString() + "). --> sSubFolder : " + sSubFolder, 0, 1);
							WriteLogFile("Session_TransferFiletoServer(" + intFileID.ToString() + "). --> sDestFileName : " + sDestFileName, 0, 1);
							WriteLogFile("Session_TransferFiletoServer(" + intFileID.ToString() + "). --> bUsePassive : " + bUsePassive.ToString(), 0, 1);
						}
						if (strNpLog == "MST")
						{
							WriteLogFile("Session_TransferFiletoServer(" + intFileID.ToString() + "). --> sFile : " + sFile, 0, 1, intFileID, sSubFolder);
							WriteLogFile("Session_TransferFiletoServer(" + intFileID.ToString() + "). --> sSubFolder : " + sSubFolder, 0, 1, intFileID, sSubFolder);
							WriteLogFile("Session_TransferFiletoServer(" + intFileID.ToString() + "). --> sDestFileName : " + sDestFileName, 0, 1, intFileID, sSubFolder);
							WriteLogFile("Session_TransferFiletoServer(" + intFileID.ToString() + "). --> bUsePassive : " + bUsePassive.ToString(), 0, 1, intFileID, sSubFolder);
						}
						if (!restartSupported)//do not support partial
						{
							try
							{
								if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile(strHeader + " -- > ftp.Put(1) ", 0, 1);
								// This path has no retry: any exception from the Put returns
								// false.
								ftp.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, Synchronize.Off);
								return true;
							}
							catch (Exception)
							{
								return false;
							}
						}
						else
						{
							System.IO.FileInfo flInfo = new System.IO.FileInfo(sFile);
							// A missing local file counts as size 0 here instead of throwing.
							lngLocalFileSize = flInfo.Exists ? flInfo.Length : 0;
							if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile(strHeader + " --> lngLocalFileSize: " + lngLocalFileSize, 0, 1);
							//Get remote file size
							try
							{
								// If GetSize throws and a retry is allowed, the method reconnects
								// and starts a new pass. Otherwise lngFtpFileSize keeps its
								// earlier value (0 on the first pass), and the raw SIZE command
								// below is tried.
								lngFtpFileSize = ftp.GetSize(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
								if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile(strHeader + " --> lngFtpFileSize(1): " + lngFtpFileSize, 0, 1);
							}
							catch (Exception e1)
							{
								if (iRetry < 2)
								{
									iRetry++;
									ftp = ExcpHandler(ftp, e1, intFileID, "STFS-B", sSubFolder);
									if (ftp != null)
									{
										WriteLogFile(strHeader + " --> RETRY(B)=> " + lngLocalFileSize, 0, 1);
										continue;
									}
								}
							}
							// Fallback that sends a raw SIZE command and parses the text of a 213
							// reply. Any other reply code leaves the size at 0, which leads to
							// sending the whole file.
							if (lngFtpFileSize == 0)
							{
								try
								{
									response = ftp.Send("SIZE " + AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
									if (response != null)
									{
										if (response.Code == 213)
										{
											lngFtpFileSize = Convert.ToInt64(response.Text);
											if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile(strHeader + " --> lngFtpFileSize(2): " + lngFtpFileSize, 0, 1);
										}
									}
								}
								catch (Exception e2)
								{
									if (iRetry < 2)
									{
										iRetry++;
										ftp = ExcpHandler(ftp, e2, intFileID, "STFS-C", sSubFolder);
										if (ftp != null)
										{
											WriteLogFile(strHeader + " --> RETRY(C)=> " + lngLocalFileSize, 0, 1);
											continue;
										}
									}
								}
							}
							if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile("Session_TransferFiletoServer(" + intFileID.ToString() + ") => lngFtpFileSize: " + lngFtpFileSize + "; " + lngLocalFileSize, 0, 1);
							// There are three cases when the server already has bytes. If the
							// remote copy is larger than the local file (for example 900 against
							// 500), it is deleted and the file resent. Equal sizes count as done
							// with no upload. A smaller remote copy is resumed by appending.
							if (lngFtpFileSize > 0)
							{
								try
								{
									if (lngFtpFileSize > lngLocalFileSize)
									{
										//--- Send entire file
										ftp.Delete(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
										DelaySeconds(1);
										if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile(strHeader + " DELE --> ftp.Put(2) ", 0, 1);
										ftp.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, Synchronize.Off);
										return true;
									}
									else if (lngFtpFileSize > 0 && lngFtpFileSize == lngLocalFileSize)//No replace required
									{
										if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile(strHeader + " --> Size matched(" + lngFtpFileSize + "-" + lngLocalFileSize + ")", 0, 1);
										return true;
									}
									else //--- lngFtpFileSize < lngLocalFileSize -- Append remaning portion
									{
										// Files under 5 MiB (5242880 bytes) are resent whole
										// instead of appended; for example, local 3,000,000 with
										// remote 1,000,000 is deleted and resent.
										if (lngLocalFileSize < 5242880)
										{
											ftp.Delete(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
											DelaySeconds(1);
											if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile(strHeader + " DELE --> ftp.Put(2.1) ", 0, 1);
											ftp.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, Synchronize.Off);
											return true;
										}
										using (FileStream fs = new FileStream(sFile, FileMode.Open, FileAccess.Read))
										{
											// Setting the stream position to the remote length and
											// passing the same offset to Put sends only the
											// missing tail. For example, local 10,000,000 with
											// remote 6,000,000 sends the last 4,000,000 bytes.
											fs.Position = lngFtpFileSize;
											if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile(strHeader + " --> Append ", 0, 1);
											ftp.Put(fs, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, lngFtpFileSize, StoreType.Replace);
										}
										//--check at server after upload
										try
										{
											if (iRetry < 2)
											{
												DelaySeconds(2);
												WriteLogFile(strHeader + " Check  Append ", 0, 1);
												WriteLogFile(strHeader + " --> RETRY(CA)=> " + lngLocalFileSize + "; " + iRetry, 0, 1);
												iRetry++;
												continue;
											}
											return false;
										}
										catch (Exception e3)
										{
											//--try two times then return false
											if (iRetry < 2)
											{
												iRetry++;
												DelaySeconds(2);
												ftp = ExcpHandler(ftp, e3, intFileID, "STFS-AppendSize", sSubFolder);
												if (ftp != null)
												{
													WriteLogFile(strHeader + " --> RETRY(AS)=> " + lngLocalFileSize, 0, 1);
													continue;
												}
											}
											else
											{
												return false;
											}
										}
										return true;								
									}
								}
								catch (Exception e4)
								{
									// A failure in the delete, Put or append steps gets a
									// reconnect and another pass while iRetry is below 2. With the
									// retries used up, it returns false.
									if (iRetry < 2)
									{
										iRetry++;
										ftp = ExcpHandler(ftp, e4, intFileID, "STFS-E", sSubFolder);
										if (ftp != null)
										{
											WriteLogFile(strHeader + " --> RETRY(E)=> " + lngLocalFileSize, 0, 1);
											continue;
										}
									}
									else
									{
										return false;
									}
								}
							}
							else //----Send entire file
							{
								if (strNpLog == "True" || strNpLog == "Trans") WriteLogFile(strHeader + " --> ftp.Put(3) ", 0, 1);
								ftp.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, Synchronize.Off);
								return true;
							}
							if (strNpLog == "True" || strNpLog == "Trans")
							{
								WriteLogFile(strHeader + " step 2.", 0, 1);
							}
						}
						return true;
					}
					else
					{					
						// A disconnected Ftp object is not reconnected here; the caller gets
						// false.
						return false;
					}
				}
				catch (Exception ex1)
				{
					// This outer catch covers everything not caught above, including the full-send
					// Puts. It retries through ExcpHandler while iRetry is below 2, and otherwise
					// returns false.
					if (iRetry < 2)
					{
						iRetry++;
						ftp = ExcpHandler(ftp, ex1, intFileID, "STFS-F", sSubFolder);
						if (ftp != null)
						{
							WriteLogFile(strHeader + " --> RETRY(F)=> " + lngLocalFileSize, 0, 1);
							continue;
						}
					}
					return false;
				}
			}
		}

		/// <summary>
		/// Puts a local file to strFileName on the shared ftpClnt connection, with up to two
		/// reconnect-and-retry passes. It returns false at once when ftpClnt is not connected,
		/// without trying to connect.
		/// </summary>
		private bool Send_SessionInfoFile(string strSourceFile, string strFileName)
		{
			CallGC();
			bool blnSendSessInfoFile = false;
			int iRetry = 0;
			//-----------
			while (true)
			{
				if (strNpLog == "True" || strNpLog == "Trans")
				{
					WriteLogFile("Calling Send_SessionInfoFile().", 0, 1);
					WriteLogFile("Send_SessionInfoFile(). --> strSourceFile : " + strSourceFile, 0, 1);
					WriteLogFile("Send_SessionInfoFile(). --> strFileName : " + strFileName, 0, 1);
				}

				try
				{
					if (ftpClnt.Connected)
					{
						ftpClnt.Put(strSourceFile, strFileName, Synchronize.Off);
						blnSendSessInfoFile = true;
					}
					else
					{
						if (strNpLog == "True" || strNpLog == "Trans")
						{
							WriteLogFile("Ftp connection failed.", 0, 1);
						}
						blnSendSessInfoFile = false;
					}
					return blnSendSessInfoFile;
				}
				catch (Exception ex)
				{
					// An exception whose message contains this text gets no retry; control falls
					// through to return false.
					if (ex.Message.ToString().Contains("StartIndex cannot be less than zero"))
					{
					}
					else
					{
						// A local file-lock message leaves the loop at once and returns false
						// without a retry.
						if (ex.Message.ToString().Contains("process cannot access the file")) break;

						if (iRetry < 2)
						{
							// Closing first means that when ExcpHandler calls Reconnect_FTP, it
							// finds the connection down and logs in again. A null result from the
							// handler ends with false.
							if (ftpClnt != null && ftpClnt.Connected) ftpClnt.Close();
							ftpClnt = ExcpHandler(ftpClnt, ex, 0, "SSF");
							//--Try Again------
							if (ftpClnt != null)
							{
								WriteLogFile("RETRY(SSF)...", 0, 1);
								// Waits 5 seconds before the retry; ftpClnt now refers to whatever
								// ExcpHandler returned.
								DelaySeconds(5);
								iRetry++;
								continue;
							}
							//-----------
						}
					}
					blnSendSessInfoFile = false;
				}
				break;
			}
			return blnSendSessInfoFile;
		}

		/// <summary>
		/// Single-attempt variant that matches exact exception messages. For a login or
		/// dropped-connection message, it disconnects, reconnects through ConnectHSFTP if needed
		/// and tries the Put once more.
		/// </summary>
		private bool Send_SessionInfoFile_Old(string strSourceFile, string strFileName)
		{
			CallGC();
			if(strNpLog=="True" || strNpLog=="Trans" )
			{
				WriteLogFile("Calling Send_SessionInfoFile().", 0, 1);
				WriteLogFile("Send_SessionInfoFile(). --> strSourceFile : " + strSourceFile, 0, 1);
				WriteLogFile("Send_SessionInfoFile(). --> strFileName : " + strFileName, 0, 1);
			}
			bool blnSendSessInfoFile = false;
			try
			{
				if(ftpClnt.Connected)
				{
					ftpClnt.Put(strSourceFile, strFileName, Synchronize.Off);
					blnSendSessInfoFile = true;
				}
				else
				{
					if(strNpLog=="True" || strNpLog=="Trans" )
					{
						WriteLogFile("Ftp connection failed.", 0, 1);
					}
					blnSendSessInfoFile = false;
				}
				return blnSendSessInfoFile;
			}
			catch(Exception Ex)
			{
				// This is an exact comparison of the trimmed message, so any change in wording or
				// case falls to the else branch.
				if (Ex.Message.ToString().Trim() == "530 Please login with Endpoint and PASS.")
				{
					if (ftpClnt.Connected)
					{
						DisConnectFTP();
					}
					// Connected is checked again after DisConnectFTP to decide between reusing the
					// connection and reconnecting with ConnectHSFTP.
					if (ftpClnt.Connected)
					{
						WriteLogFile("Send_SessionInfoFile(). --> ftpClnt.Connected = True", 0, 1);
						try
						{
							ftpClnt.Put(strSourceFile, strFileName, Synchronize.Off);
							return true;
						}
						catch(Exception Ex1 )
						{
							WriteLogFile("Excp(Send_SessionInfoFile()). Ex -- " + Ex1.Message.ToString() , 0, 1);
							WriteLogFile("Send_SessionInfoFile(). File : " + strSourceFile.ToString(), 0, 1);
							return false;
						}
					}
					else
					{
						WriteLogFile("Send_SessionInfoFile(). --> Ftp is disconnected.", 0, 1);
						WriteLogFile("Send_SessionInfoFile(). --> Trying to reconnect ftp.", 0, 1);
						if (ConnectHSFTP())
						{
							WriteLogFile("Send_SessionInfoFile(). --> Ftp is re-connected.", 0, 1);
							try
							{
								ftpClnt.Put(strSourceFile, strFileName, Synchronize.Off);
								return true;
							}
							catch(Exception Ex1 )
							{
								WriteLogFile("Excp(Send_SessionInfoFile()). Ex -- " + Ex1.Message.ToString() , 0, 1);
								WriteLogFile("Send_SessionInfoFile(). File : " + strSourceFile.ToString(), 0, 1);
								return false;
							}
						}
						else
						{
							WriteLogFile("Send_SessionInfoFile(). --> Re-try failed.", 0, 1);
							WriteLogFile("Send_SessionInfoFile(). File : " + strSourceFile.ToString(), 0, 1);
							return false;
						}
					}
				}
				else
				{
					// The first two messages are compared lower-cased and trimmed; the last two
					// are compared exactly.
					if(Ex.Message.ToString().ToLower().Trim() == "an existing connection was forcibly closed by the remote host" ||
						Ex.Message.ToString().ToLower().Trim() == "control connection unexpectedly closed" ||
						Ex.Message.ToString() == "Send failed at the Socket Level.  The Socket may have been closed abruptly or timed out." ||
						Ex.Message.ToString() == "A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond"
					)
					{
						//--Reconnect ftp sending Session Info file----
						if(ftpClnt.Connected)
						{					
							DisConnectFTP();																	
						}

						if(ftpClnt.Connected)
						{
							WriteLogFile("Send_SessionInfoFile(). --> ftpClnt.Connected = True", 0, 1);
							try
							{
								ftpClnt.Put(strSourceFile, strFileName, Synchronize.Off);
								return true;
							}
							catch(Exception Ex1 )
							{ 
								WriteLogFile("Excp(Send_SessionInfoFile()). Ex -- " + Ex1.Message.ToString() , 0, 1);
								WriteLogFile("Send_SessionInfoFile(). File : " + strSourceFile.ToString(), 0, 1);
								return false; 
							}
						}
						else
						{
							WriteLogFile("Send_SessionInfoFile(). --> Ftp is disconnected.", 0, 1);
							WriteLogFile("Send_SessionInfoFile(). --> Trying to reconnect ftp.", 0, 1);
							if(ConnectHSFTP())
							{
								WriteLogFile("Send_SessionInfoFile(). --> Ftp is re-connected.", 0, 1);
								try
								{
									ftpClnt.Put(strSourceFile, strFileName, Synchronize.Off);
									return true;
								}
								catch(Exception Ex1 )
								{ 
									WriteLogFile("Excp(Send_SessionInfoFile()). Ex -- " + Ex1.Message.ToString() , 0, 1);
									WriteLogFile("Send_SessionInfoFile(). File : " + strSourceFile.ToString(), 0, 1);
									return false; 
								}
							}
							else
							{
								WriteLogFile("Send_SessionInfoFile(). --> Re-try failed.", 0, 1);
								WriteLogFile("Send_SessionInfoFile(). File : " + strSourceFile.ToString(), 0, 1);
								return false;
							}
						}
					}
					else
					{
						// A message that equals "Operation in progress" once its dots are removed
						// is not logged; the method still returns false.
						if(Ex.Message.ToString().Replace(".","").Trim() != "Operation in progress")
						{
							WriteLogFile("Excp(Send_SessionInfoFile()). Ex -- " + Ex.Message.ToString() , 0, 1);
						}
					}
					return false;
				}					
			}			
		}

		/// <summary>
		/// Classifies an FTP exception by substrings of its message and returns the Ftp object to
		/// retry with. That is the same or a reconnected object, or null if the handling itself
		/// throws, and callers treat null as the signal to stop retrying.
		/// </summary>
		private Ftp ExcpHandler(Ftp ftp, Exception ex, long lngFileID, string sMethod, string sSubFolder="")
		{
			bool retryDeleConn = false;
			try
			{
				WriteLogFile("ExcpHandler(" + lngFileID.ToString() + ") - " + sMethod + " => " + ex.Message.ToString(), 0, 1);
				
				// Checked first, so a PASV-related message only re-sends PASV and never
				// reconnects, even if it also contains a text from the next list.
				if (ex.Message.ToString().Contains("Request: PASV"))
				{
					try
					{
						ftp.Send("PASV");
					}
					catch { }
				}				
				else if (ex.Message.ToString().ToLower().Contains("a request to send or receive data was disallowed") ||
					ex.Message.Contains("Socket closed before finding specified delimiter(s)") ||
					ex.Message.ToString().ToLower().Contains("unable to read data from the transport connection") ||
					ex.Message.ToString().ToLower().Contains("unable to read data to the transport connection") ||
					ex.Message.ToString().ToLower().Contains("unable to write data from the transport connection") ||
					ex.Message.ToString().ToLower().Contains("unable to write data to the transport connection") ||
					ex.Message.Contains("Control connection unexpectedly closed") ||
					ex.Message.Contains("An established connection was aborted") ||
					ex.Message.Contains("an existing connection was forcibly closed by the remote host") ||
					ex.Message.Contains("A connection attempt failed") ||
					ex.Message.Contains("Send failed at the Socket Level.  The Socket may have been closed abruptly or timed out.") ||
					ex.Message.Contains("530 Please login with Endpoint and PASS") ||
					ex.Message.Contains("530 Login incorrect") ||
					ex.Message.Contains("A request to send or receive data was disallowed") ||
					ex.Message.Contains("Socket closed before finding specified delimiter") ||
					ex.Message.Contains("425 No data port configured, use PORT or PASV") ||
					ex.Message.Contains("seek backward to overwrite data that previously existed") ||
					ex.Message.Contains("425 Can't build data connection")
					)
				{
					// Each teardown step is tried on its own, so a failing Abort does not skip the
					// close. Reconnect_FTP then logs in again, followed by a 2-second pause.
					try { ftp.Abort(); } catch { }
					try { ftp.AbortData(); } catch { }
					try { if (ftp.Connected) ftp.Close(); } catch { }
					ftp = Reconnect_FTP(ftp, lngFileID);					
					DelaySeconds(2);
				}
				else if (ex.Message.ToString().Contains("213 ") ||
					ex.Message.ToString().Contains("550 ") ||
					ex.Message.ToString().Contains("150 Opening Binary mode data connection") ||
					ex.Message.Contains("332 Requires ACCT") ||
					ex.Message.Contains("Entering Passive Mode") ||
					ex.Message.Contains("215 Welcome to") ||
					ex.Message.Contains("350 Restarting at") ||
					ex.Message.Contains("230 Endpoint") ||
					ex.Message.Contains("is current directory") ||
					ex.Message.Contains("Switching to BINARY mode") ||
					ex.Message.ToString().ToLower().Contains("object reference not set to an instance of an object")
					)
				{
					// With a reply-code or null-reference message the connection is normally left
					// as it is. Only when the message also contains a missing-path or file-lock
					// text is it rebuilt, with 5-second pauses around Reconnect_FTP. For a missing
					// path, the subfolder is also created with DoMakeDirectory when one was given.
					if (ex.Message.ToString().Contains("Could not find a part of the path") ||
						ex.Message.Contains("The process cannot access the file"))
					{
						try { ftp.Abort(); } catch { }
						try { ftp.AbortData(); } catch { }
						try { if (ftp.Connected) ftp.Close(); } catch { }

						try
						{
							DelaySeconds(5);
							ftp = Reconnect_FTP(ftp, lngFileID);
							DelaySeconds(5);
						}
						catch { }

						try
						{
							if (ex.Message.ToString().Contains("Could not find a part of the path"))
							{
								if (!string.IsNullOrEmpty(sSubFolder)) DoMakeDirectory(sSubFolder);
							}
						}
						catch { }
					}
					retryDeleConn = true;
				}
				else
				{
					// Unrecognised messages are logged and lead to teardown and a reconnect; if
					// Reconnect_FTP throws, ftp keeps its old reference.
					WriteLogFile("ExcpHandler(" + lngFileID.ToString() + "). Ex -- " + ex.Message.ToString() , 0, 1);
					try { ftp.Abort(); } catch { }
					try { ftp.AbortData(); } catch { }
					try { if (ftp.Connected) ftp.Close(); } catch { }
					try { ftp = Reconnect_FTP(ftp, lngFileID); } catch { }
				}
			}
			catch(Exception Ex)
			{
				WriteLogFile("Excp(ExcpHandler(" + lngFileID.ToString() + ")). Ex -- " + Ex.Message.ToString() , 0, 1);
				// Any exception escaping the classification above, such as one from logging, turns
				// into a null result.
				ftp = null;
			}
			return ftp;
		}

		/// <summary>
		/// Loops until the connection is up. It connects to sSession_URL on sSession_Port, and
		/// after a 220 greeting sends REIN, USER, PASS and ACCT with encrypted credentials, then
		/// PWD and SYST, and returns. Any other greeting causes a 2-second wait and another
		/// connect. Any exception ends the loop and returns ftp as it stands.
		/// </summary>
		private Ftp Reconnect_FTP(Ftp ftp, long lngFileID)
		{			
			try
			{
				Response rp = null;
				string retVal = null, ftpcode = null, lastcommand = null;
				string UserName;
				string Password = "";
				string strServerReply = "";
				long dt = 0;
				string EncryptUserName = null;
				string EncryptPassword = null;
				if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Debug") WriteLogFile("Reconnect_FTP(" + lngFileID + ")...", 0, 1);
				while (true)
				{
					if (ftp != null && ftp.Connected)
					{
						break;
					}
					if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Debug")
					{
						WriteLogFile("Reconnect_FTP(" + lngFileID + ") => isExistingFTPConn : " + isExistingFTPConn.ToString(), 0, 1);
					}
					// Example: user "abc" with version "7" gives "abc$V.7"; with alt serial "S1"
					// and login id "9" this becomes "S1$$$abc$V.7[9]".
					UserName = sUsername.Trim() + "$V." + strVersion;
					if (ST_AltSerialNo.Trim() != "")
					{
						UserName = ST_AltSerialNo + "$$$" + UserName;
					}
					if (ST_LoginRcdID.Trim() != "")
					{
						UserName = UserName + "[" + ST_LoginRcdID.Trim() + "]";
					}
					Password = sPassword.Trim();
					ST_ServerStatus = "Connecting to server...";
					
					int reSessionPort;
					// A non-numeric or empty port string falls back to 21.
					try { reSessionPort = Convert.ToInt32(sSession_Port); }
					catch { reSessionPort = 21; }
					ftp.Session.RemoteEndPoint = new IPEndPoint(sSession_URL, reSessionPort);
					if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") 
						WriteLogFile("Reconnect_FTP(" + lngFileID + ") => Session connect begin...", 0, 1);
					rp = ftp.Connect(ftp.Session.RemoteEndPoint.HostNameOrAddress);
					//---Successful response from server, login
					if (rp.Code == 220)
					{
						strServerReply = rp.Text;
						ST_ServerStatus = "";
						string Key = "00000";
						try
						{
							byte[] keyBytes = new byte[4];
							using (System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create())
							{
								rng.GetBytes(keyBytes);
							}
							// A new key is made for each attempt: 4 random bytes read as an
							// unsigned value, modulo 99999, zero-padded to five digits. For
							// example, 123456 % 99999 = 23457 gives "23457", so the key lies
							// between 00000 and 99998.
							Key = (BitConverter.ToUInt32(keyBytes, 0) % 99999).ToString("D5");
						}
						catch (Exception) { }
						//Key must be different every time when one try LOGIN to the server
						if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session")
						{
							WriteLogFile(" ", 0, 1);
							WriteLogFile("Reconnect_FTP() --> Step 1", 0, 1);
						}
						dt = System.Convert.ToInt32(Key);
						// The same key encrypts both credentials, and it is also sent unencrypted
						// after the x$$@$$ marker on the user name.
						EncryptUserName = this.LibObj.stringEncrypt(UserName, System.Convert.ToString(dt));
						EncryptUserName = EncryptUserName + "x$$@$$" + dt.ToString();
						EncryptPassword = this.LibObj.stringEncrypt(Password, System.Convert.ToString(dt));

						//---REIN command---
						lastcommand = "REIN";
						// REIN reinitialises the control connection before USER is sent; ftpcode
						// and lastcommand are overwritten at each step.
						retVal = SendCommandToServer(ftp, "REIN");
						ftpcode = getFtpCode(retVal);

						//---USER command---
						lastcommand = "USER";
						retVal = SendCommandToServer(ftp, "USER " + EncryptUserName);
						ftpcode = getFtpCode(retVal);

						//---PASS command---
						lastcommand = "PASS";
						retVal = SendCommandToServer(ftp, "PASS " + EncryptPassword);
						ftpcode = getFtpCode(retVal);

						//---ACCT command---
						lastcommand = "ACCT";
						retVal = SendCommandToServer(ftp, "ACCT " + sAccount);
						ftpcode = getFtpCode(retVal);

						retVal = SendCommandToServer(ftp, "PWD");
						retVal = SendCommandToServer(ftp, "SYST");

						if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Session") 
							WriteLogFile("Reconnect_FTP(" + lngFileID + ") => Session connect end.", 0, 1);
						break;
					}
					if (strNpLog == "True" || strNpLog == "Trans" || strNpLog == "Debug")
						WriteLogFile("Retry(Reconnect_FTP(" + lngFileID + "))...", 0, 1);
					DelaySeconds(2);
				}
			}
			catch(Exception Ex)
			{
				WriteLogFile("Excp(Reconnect_FTP) - " + Ex.Message.ToString() , 0, 1);
			}	
			return ftp;
		}
		//---Delay
		private void DelaySeconds(double sec)
		{
			try
			{
				// Blocks the calling thread by polling the clock until sec seconds have passed,
				// keeping the thread busy the whole time; a zero or negative sec returns at once.
				DateTime dtNow = DateTime.Now;
				DateTime dtEnd = DateTime.Now.AddSeconds(sec);
				while (dtNow < dtEnd)
				{
					dtNow = DateTime.Now;
				}
			}
			catch { }
		}

		/// <summary>
		/// Renames a file inside one server folder on ftpClnt, connecting first through
		/// ConnectHSFTP if needed. sync_Errormsg is cleared on entry and afterwards holds the
		/// connect-failure text or the exception message, so callers can read it after a false
		/// result.
		/// </summary>
		public bool sync_RenameFileinServer(string sSubFolder, string sFileName, string sDestFileName)
		{
            sync_Errormsg = "";
			if (strNpLog == "True" || strNpLog == "Trans")
			{
				WriteLogFile("Calling sync_RenameFileinServer().", 0, 1);
				WriteLogFile("sync_RenameFileinServer(). --> sSubFolder : " + sSubFolder, 0, 1);
				WriteLogFile("sync_RenameFileinServer(). --> sFileName : " + sFileName, 0, 1);
			}
			try
			{
				if (ftpClnt.Connected)
				{
					ftpClnt.Rename(AppendFS(sFTPDirectory, sSubFolder) + sFileName, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
					return true;
				}
				else
				{
					if (ConnectHSFTP())
					{
						ftpClnt.Rename(AppendFS(sFTPDirectory, sSubFolder) + sFileName, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
						return true;
					}
					else
					{
						sync_Errormsg = "Unable to connect ftp server."; return false;
					}
				}
			}
			catch (Exception ex)
			{
				// There is no retry: any rename or connect exception is logged with both file
				// names and returns false.
				string strMsg = ex.Message.ToString();
                sync_Errormsg = strMsg;
				WriteLogFile("Excp(sync_RenameFileinServer()). -- Ex : " + strMsg, 0, 1);
				WriteLogFile("sync_RenameFileinServer(). --> sSubFolder : " + sSubFolder, 0, 1);
				WriteLogFile("sync_RenameFileinServer(). --> sFileName : " + sFileName, 0, 1);
				WriteLogFile("sync_RenameFileinServer(). --> sFileName : " + sDestFileName, 0, 1);
				return false;
			}
		}
		#endregion Functions related to FTP/END
	}
}
