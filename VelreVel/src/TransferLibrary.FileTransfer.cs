/*
 * Uploads backup files to an FTP server through a shared ftpClnt, optionally also sending them to
 * Amazon S3 or Wasabi, Google Drive and Dropbox through the rbTransferPlugin class, and reports
 * progress through the TransferStatus, OriTransferStatus and TransferProgress fields. FileTransfer
 * is the entry point for one file: it runs whichever cloud uploads are enabled, then one of the
 * FTP paths, and sets status and progress along the way. The FTP upload methods detach and
 * reattach the client's event handlers, reconnect through ConnectHSFTP when the link is down, and
 * pick a retry path by matching exception message text. The rest of the file reads FTP preferences
 * from Access or SQL Server, decrypts stored strings, creates server folders, and starts batch
 * transfers on a background thread. Verbose logging throughout is on only when strNpLog is "True"
 * or "Trans".
 */
using System;
 using System.Data;
 using System.IO;
 using System.Data.SqlClient;
 using System.Data.OleDb;
using RBSysLibNet82;
using DESBytes;
using System.Text;
using Dart.PowerTCP.Ftp;
using System.Threading.Tasks;
using System.Threading;
using System.Runtime.Remoting;
using System.Xml.Schema;
using System.Text.RegularExpressions;
using rbTransferPlugins;

 namespace VelreVel
{
	public partial class TransferLibrary
	{
		#region BATCH_PROCESS
		/// <summary>
		/// Uploads one file over FTP and returns true once Put completes without an exception. If
		/// the client is disconnected it reconnects once and retries. If Put throws, the exception
		/// message text chooses the recovery: socket send or connect timeouts lead to a disconnect
		/// and reconnect; "Operation in progress" leads to one immediate retry; a closed or reset
		/// control connection hands off to RetryTransferFiletoServer; any other message returns
		/// false.
		/// </summary>
		private bool CopyofTransferFiletoServer(string sFile, string sSubFolder, string sDestFileName, int Throttle,
		                                 int Timeout, string sOrgFilename )
		{
			if ((strNpLog == "True") | (strNpLog == "Trans"))
			{
				WriteLogFile("Calling TransferFiletoServer().", 0, 1);
			}
            try
            {                
                // Handlers are detached before being added again so that repeated calls don't
                // subscribe the same handler more than once. Any failure while wiring them is
                // ignored, and the upload goes ahead.
                DetachFtpHandlers();
                ftpClnt.Progress += ftpClient_Progress;
                ftpClnt.Trace    += ftpClnt_Trace ;
                ftpClnt.ConnectedChanged += ftpClnt_ConnectedChanged ;
            }
			catch (Exception Ex1)
			{
			}

			try
			{
				if (ftpClnt.Connected) 
				{
					if ((strNpLog == "True") | (strNpLog == "Trans"))
					{
						WriteLogFile("Ftp connected.", 0, 1);
					}

					if ((strNpLog == "True") | (strNpLog == "Trans"))
					{
						WriteLogFile("TransferFiletoServer step 1.", 0, 1);
						WriteLogFile("TransferFiletoServer(). --> sFile : " + sFile, 0, 1);
						WriteLogFile("TransferFiletoServer(). --> sSubFolder : " + sSubFolder, 0, 1);
						WriteLogFile("TransferFiletoServer(). --> sDestFileName : " + sDestFileName, 0, 1);
					}

					// A zero or negative Throttle or Timeout leaves the client's current value in
					// place.
					if (Throttle > 0)
					{
						ftpClnt.MaxTransferRate = Throttle;
                    }

					if (Timeout > 0)
					{
						ftpClnt.Timeout = Timeout;
					}

					ftpClnt.Passive = bUsePassive;
					ftpClnt.StoreType = StoreType.Binary;
					
					// The remote path is the subfolder passed through AppendBS followed by the
					// destination name. Binary mode keeps the bytes unchanged in transit.
					ftpClnt.Put(sFile, AppendBS(sSubFolder) + sDestFileName);
                    if ((strNpLog == "True") | (strNpLog == "Trans"))
					{
						WriteLogFile("TransferFiletoServer step 2.", 0, 1);
					}

					return true;
				}
				else
				{
					WriteLogFile("TransferFiletoServer(). --> Ftp is disconnected.", 0, 1);
					WriteLogFile("TransferFiletoServer(). --> Trying to reconnect ftp.", 0, 1);

					// Only one reconnect attempt is made here. If ConnectHSFTP returns false, the
					// method logs the failure and returns false without trying again.
					if (ConnectHSFTP())
					{
						WriteLogFile("TransferFiletoServer(). --> Ftp is re-connected.", 0, 1);
						try
						{
							if (Throttle > 0)
							{
								ftpClnt.MaxTransferRate = Throttle;
							}

							if (Timeout > 0)
							{
								ftpClnt.Timeout = Timeout;
							}

							ftpClnt.Passive = bUsePassive;
							ftpClnt.StoreType = StoreType.Binary;
							
							ftpClnt.Put(sFile, AppendBS(sSubFolder) + sDestFileName);

							return true;
						}
						catch (Exception Ex1)
						{
							WriteLogFile("Excp(TransferFiletoServer()).. Ex -- " + Ex1.Message.ToString(), 0, 1);
							WriteLogFile("TransferFiletoServer(). File : " + sFile.ToString(), 0, 1);
							return false;
						}
					}
					else
					{
						WriteLogFile("TransferFiletoServer(). --> Re-try failed.", 0, 1);
						WriteLogFile("TransferFiletoServer(). File : " + sFile.ToString(), 0, 1);
						return false;
					}
				}

				
			}
			catch (Exception ExT)
			{
				// FTPBytesTransferred is cleared because the failed Put leaves it meaningless. The
				// inputs are logged so the failing call can be traced.
				FTPBytesTransferred = 0;
				WriteLogFile("Excp(TransferFiletoServer()). Ex -- " + ExT.Message.ToString(), 0, 1);
				WriteLogFile("TransferFiletoServer(). --> sFile : " + sFile, 0, 1);
				WriteLogFile("TransferFiletoServer(). --> sSubFolder : " + sSubFolder, 0, 1);
				WriteLogFile("TransferFiletoServer(). --> sDestFileName : " + sDestFileName, 0, 1);
				WriteLogFile("TransferFiletoServer(). --> Th.e : " + Throttle, 0, 1);
				WriteLogFile("TransferFiletoServer(). --> T.ot : " + Timeout, 0, 1);

                // The comparison uses the exact exception text, so a message with any other
                // wording skips this branch and ends in a later branch or in the final false.
                if ((ExT.Message.ToString() == "Send failed at the Socket Level.  The Socket may have been closed abruptly or timed out.") | (ExT.Message.ToString() == "A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond"))
				{
					if (ftpClnt.Connected)
					{
						DisConnectFTP();
					}
					// This checks whether the client still reports a connection after the
					// disconnect attempt. If it does, Put is retried on the existing link. Only
					// StoreType is set again here; passive mode, throttle and timeout keep
					// whatever values ftpClnt already holds.
					if (ftpClnt.Connected)
					{
						WriteLogFile("TransferFiletoServer(). --> ftpClnt.Connected = True", 0, 1);
						try
						{
							ftpClnt.StoreType = StoreType.Binary;
							ftpClnt.Put(sFile, AppendBS(sSubFolder) + sDestFileName);
                            
							return true;
						}
						catch (Exception Ex1)
						{
							WriteLogFile("Excp(TransferFiletoServer()). Ex -- " + Ex1.Message.ToString(), 0, 1);
							WriteLogFile("TransferFiletoServer(). File : " + sFile.ToString(), 0, 1);
							return false;
						}
					}
					else
					{
						WriteLogFile("TransferFiletoServer(). --> Ftp is disconnected.", 0, 1);
						WriteLogFile("TransferFiletoServer(). --> Trying to reconnect ftp.", 0, 1);
						if (ConnectHSFTP())
						{
							WriteLogFile("TransferFiletoServer(). --> Ftp is re-connected.", 0, 1);
							try
							{
								ftpClnt.StoreType = StoreType.Binary;
								ftpClnt.Put(sFile, AppendBS(sSubFolder) + sDestFileName);

								return true;
							}
							catch (Exception Ex1)
							{
								WriteLogFile("Excp(TransferFiletoServer()). Ex -- " + Ex1.Message.ToString(), 0, 1);
								WriteLogFile("TransferFiletoServer(). File : " + sFile.ToString(), 0, 1);
								return false;
							}
						}
						else
						{
							WriteLogFile("TransferFiletoServer(). --> Re-try failed.", 0, 1);
							WriteLogFile("TransferFiletoServer(). File : " + sFile.ToString(), 0, 1);
							return false;
						}
					}
				}
				else if ((ExT.Message.ToString().Replace(".", "").Trim() == "Operation in progress") )
				{
					try
					{
						ftpClnt.StoreType = StoreType.Binary;
						WriteLogFile("TransferFiletoServer(). Retry the file again. Filename : " + sFile.ToString(), 0, 1);
						ftpClnt.Put(sFile, AppendBS(sSubFolder) + sDestFileName);
						return true;
					}
					catch (Exception Ex1)
					{
						WriteLogFile("Excp(TransferFiletoServer()). Ex -- " + Ex1.Message.ToString(), 0, 1);
						WriteLogFile("TransferFiletoServer(). File : " + sFile.ToString(), 0, 1);
						return false;
					}
				}
				else if ( ( ExT.Message.ToString().ToLower().Trim() == "control connection unexpectedly closed") ||
					( ExT.Message.ToString().Replace(".", "").Trim() == "An existing connection was forcibly closed by the remote host" ) )
				{
					if (RetryTransferFiletoServer(sFile, sSubFolder, sDestFileName, Throttle, Timeout, sOrgFilename))
					{
						return true;
					}
					else
					{
						WriteLogFile("TransferFiletoServer(). --> Re-try failed.", 0, 1);
						WriteLogFile("TransferFiletoServer(). File : " + sFile.ToString(), 0, 1);
						return false;
					}
				}
				else
				{
					return false;
				}

			}
		}

		/// <summary>
		/// Retries an FTP upload and counts each attempt in mlngFileRetryCNT. Returnvalue starts as
		/// true and stays true when Put finishes without throwing. It becomes false when the
		/// reconnect fails, or when Put throws and the counter has reached FTPFileRetry.
		/// </summary>
		private bool CopyofRetryTransferFiletoServer(string sFile, string sSubFolder, string sDestFileName, int Throttle,
												  int Timeout, string sOrgFilename)
		{
			try
			{
				DetachFtpHandlers();
				ftpClnt.Progress += ftpClient_Progress;
				ftpClnt.Trace += ftpClnt_Trace;
				ftpClnt.ConnectedChanged += ftpClnt_ConnectedChanged;
			}
			catch (Exception Ex1)
			{
			}
			bool Returnvalue = true;
			try
			{
				// The counter is incremented on every entry and is not reset in this method. With
				// FTPFileRetry at 3 and the counter starting at 0, the attempts count 1, 2 and 3,
				// and on the third failure 3 < 3 is false, so no further retry is made.
				mlngFileRetryCNT++;

				if ((strNpLog == "True") | (strNpLog == "Trans"))
				{
					WriteLogFile("Calling RetryTransferFiletoServer().", 0, 1);
				}
				if (ftpClnt.Connected)
				{
					if ((strNpLog == "True") | (strNpLog == "Trans"))
					{
						WriteLogFile("Ftp connected.", 0, 1);
					}

					if ((strNpLog == "True") | (strNpLog == "Trans"))
					{
						WriteLogFile("RetryTransferFiletoServer step 1.", 0, 1);
						WriteLogFile("RetryTransferFiletoServer(). --> sFile : " + sFile, 0, 1);
						WriteLogFile("RetryTransferFiletoServer(). --> sSubFolder : " + sSubFolder, 0, 1);
						WriteLogFile("RetryTransferFiletoServer(). --> sDestFileName : " + sDestFileName, 0, 1);
					}

					if (Throttle > 0)
					{
						ftpClnt.MaxTransferRate = Throttle;
					}

					if (Timeout > 0)
					{
						ftpClnt.Timeout = Timeout;
					}

					ftpClnt.Passive = bUsePassive;
					ftpClnt.StoreType = StoreType.Binary;

					ftpClnt.Put(sFile, AppendBS(sSubFolder) + sDestFileName);
					if ((strNpLog == "True") | (strNpLog == "Trans"))
					{
						WriteLogFile("RetryTransferFiletoServer step 2.", 0, 1);
					}
				}
				else
				{
					WriteLogFile("RetryTransferFiletoServer(). --> Ftp is disconnected.", 0, 1);
					WriteLogFile("RetryTransferFiletoServer(). --> Trying to reconnect ftp.", 0, 1);
					if (ConnectHSFTP())
					{
						WriteLogFile("RetryTransferFiletoServer(). --> Ftp is re-connected.", 0, 1);
						if (Throttle > 0)
						{
							ftpClnt.MaxTransferRate = Throttle;
						}

						if (Timeout > 0)
						{
							ftpClnt.Timeout = Timeout;
						}

						ftpClnt.Passive = bUsePassive;
						ftpClnt.StoreType = StoreType.Binary;

						ftpClnt.Put(sFile, AppendBS(sSubFolder) + sDestFileName);
					}
					else
					{
						WriteLogFile("RetryTransferFiletoServer(). --> Re-try failed.", 0, 1);
						WriteLogFile("RetryTransferFiletoServer(). File : " + sFile.ToString(), 0, 1);
						Returnvalue = false;
					}
				}
			}
			catch (Exception Ex2)
			{
				// Below the limit, the next attempt goes through RetryTransferFiletoServer, and
				// its result becomes this method's result.
				if (mlngFileRetryCNT < FTPFileRetry)
				{
					Returnvalue = RetryTransferFiletoServer(sFile, sSubFolder, sDestFileName, Throttle, Timeout, sOrgFilename);
				}
				else
				{
					Returnvalue = false;
				}
			}
			return Returnvalue;
		}

		/// <summary>
		/// Sends one file to every enabled destination and returns the result of the FTP step
		/// alone. Failures in the S3, Google Drive and Dropbox steps are logged but do not change
		/// bTranRetVal. Status moves from Started to Running to Completed, and progress moves 0,
		/// 10, 90, 100. Only an exception that reaches the outer catch sets status to Error, so
		/// status can read Completed while the return value is false.
		/// </summary>
		private bool FileTransfer(string sSourcePath, string sSubFolder, string sDestFileName, string sOrgFilename, 
								  long lngTraPrepSize, bool bIntegrityRetry, long lngTraOrigSize = 0)
		{
			if ((strNpLog == "True") | (strNpLog == "Trans"))
			{
				WriteLogFile("Calling FileTransfer().", 0, 1);
				WriteLogFile("FileTransfer(). --> sSourcePath : " + sSourcePath, 0, 1);
				WriteLogFile("FileTransfer(). --> sSubFolder : " + sSubFolder, 0, 1);
				WriteLogFile("FileTransfer(). --> sDestFileName : " + sDestFileName, 0, 1);
			}
			if ((strNpLog == "True") | (strNpLog == "Trans"))
			{
				WriteLogFile("FileTransfer(). --> TransferStatus : " + TransferStatus, 0, 1);
			}
			TransferStatus = "Started";
			OriTransferStatus = "Started";
            TransferProgress = 0;
			bool bTranRetVal = false;
			try
			{
				TransferStatus = "Running";
				OriTransferStatus = "Running";
				if ((strNpLog == "True") | (strNpLog == "Trans"))
				{
					WriteLogFile("FileTransfer(). --> TransferStatus : " + TransferStatus, 0, 1);
				}
				// The Drive IDs are cleared first so that a value left from an earlier file is
				// never reported for this one.
				GoogleDriveFileID = "";
				OneDriveFileID = "";

				if (IsS3Transfer)
				{
					if ((strNpLog == "True") | (strNpLog == "Trans"))
					{
						WriteLogFile("FileTransfer() S3 Start: " + sOrgFilename.ToString(), 0, 1);
					}
					// The plugin's settings are static, so they must be assigned before the
					// instance is created and used. Each branch reassigns them so that every
					// upload sees the current values.
					rbTransferPlugins.rbTransferPlugin.ClientVersion = strVersion;
					rbTransferPlugins.rbTransferPlugin.DebugLog = strLog;
					rbTransferPlugins.rbTransferPlugin.BackupLog = BackupLogPath;
					rbTransferPlugins.rbTransferPlugin.SessionLog = strLog;
					rbTransferPlugins.rbTransferPlugin.LogLevel = LogLevel;
					rbTransferPlugins.rbTransferPlugin.LogSize = ST_LogSize;

					rbTransferPlugins.rbTransferPlugin.rbAWSAccessKey = rbAWSAccessKey;
					rbTransferPlugins.rbTransferPlugin.rbAWSSecretKey = rbAWSSecretKey;
					rbTransferPlugins.rbTransferPlugin.rbAWSRegionEndpoint = rbAWSRegionEndpoint;
					rbTransferPlugins.rbTransferPlugin.rbAWSBucketName = rbAWSBucketName;
					rbTransferPlugins.rbTransferPlugin.FtpUsernName = FtpUsernName;

					rbTransferPlugins.rbTransferPlugin xferlib = new rbTransferPlugins.rbTransferPlugin();
					bool bAmazonxferrr = false;
					try
					{
						// A true return means the upload succeeded. Only then are the stored size
						// and integrity lines written, naming Wasabi or Amazon S3 according to
						// IsWasabiTransfer.
						bAmazonxferrr = xferlib.TransferUtilityUploadFileToAwsS3(sDestFileName, sSourcePath, sSubFolder, sOrgFilename);
						if (bAmazonxferrr == true)
						{
							if (IsWasabiTransfer)
							{
								WriteLogFile("STORED SIZE: " + sOrgFilename.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes) To Wasabi", 2);
								if (IsOneDriveDownloadFile)
									WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFilename.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes) To Wasabi" + sOneDriveDownloadFileText);
								else
									WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFilename.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes) To Wasabi");
							}
							else
							{
								WriteLogFile("STORED SIZE: " + sOrgFilename.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes) To Amazon S3", 2);
								if (IsOneDriveDownloadFile)
									WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFilename.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes) To Amazon S3" + sOneDriveDownloadFileText);
								else
									WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFilename.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes) To Amazon S3");
							}
								
						}
						if ((strNpLog == "True") | (strNpLog == "Trans"))
						{
							WriteLogFile("FileTransfer() S3 Upload Status: " + bAmazonxferrr.ToString(), 0, 1);
						}
					}
					catch (Exception ExGoog1)
					{
						WriteLogFile("Excp(FileTransfer()) S3. Ex -- " + ExGoog1.Message.ToString(), 0, 1);
					}

					if ((strNpLog == "True") | (strNpLog == "Trans"))
					{
						WriteLogFile("FileTransfer() S3 End: " + sOrgFilename.ToString(), 0, 1);
					}
				}

				if (IsGoogleDriveTransfer)
				{
					if ((strNpLog == "True") | (strNpLog == "Trans"))
					{
						WriteLogFile("FileTransfer() Google Start: " + sOrgFilename.ToString(), 0, 1);
					}

					rbTransferPlugins.rbTransferPlugin.ClientVersion = strVersion;
					rbTransferPlugins.rbTransferPlugin.DebugLog = strLog;
					rbTransferPlugins.rbTransferPlugin.BackupLog = BackupLogPath;
					rbTransferPlugins.rbTransferPlugin.SessionLog = strLog;
					rbTransferPlugins.rbTransferPlugin.LogLevel = LogLevel;
					rbTransferPlugins.rbTransferPlugin.LogSize = ST_LogSize;

					rbTransferPlugins.rbTransferPlugin.GoogleDriveJasonName = GoogleDriveJasonName;
					rbTransferPlugins.rbTransferPlugin xferlib = new rbTransferPlugins.rbTransferPlugin();
					try
					{
						// The subfolder is looked up under the configured root folder and created
						// when the lookup returns null or empty. The upload returns a file ID, and
						// a non-empty ID is treated as success.
						string strFolderID = xferlib.GoogleDriveCheckFileOrFolderExists(sSubFolder, true, GoogleDriveRootFolderID);
						if (string.IsNullOrEmpty(strFolderID))
							strFolderID = xferlib.GoogleDriveCreateFolder(sSubFolder, GoogleDriveRootFolderID);

						GoogleDriveFileID = xferlib.UploadFileToGoogleDrive(strFolderID, sDestFileName, sSourcePath, sOrgFilename);

                        
						if (!string.IsNullOrEmpty(GoogleDriveFileID))
						{
							WriteLogFile("STORED SIZE: " + sOrgFilename.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes) To Google Drive", 2);
							if (IsOneDriveDownloadFile)
								WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFilename.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes) To Google Drive" + sOneDriveDownloadFileText);
							else
								WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFilename.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes) To Google Drive");
						}

						if ((strNpLog == "True") | (strNpLog == "Trans"))
						{
							WriteLogFile("FileTransfer() Google Upload Status: " + GoogleDriveFileID.ToString(), 0, 1);
						}
					}
					catch (Exception ExGoog1)
					{
						WriteLogFile("Excp(FileTransfer()) Google. Ex -- " + ExGoog1.Message.ToString(), 0, 1);
					}

					if ((strNpLog == "True") | (strNpLog == "Trans"))
					{
						WriteLogFile("FileTransfer() Google End: " + sOrgFilename.ToString(), 0, 1);
					}
				}

				if (IsDropboxTransfer)
				{
					if ((strNpLog == "True") | (strNpLog == "Trans"))
					{
						WriteLogFile("FileTransfer() Dropbox Start: " + sOrgFilename.ToString(), 0, 1);
					}

					rbTransferPlugins.rbTransferPlugin.ClientVersion = strVersion;
					rbTransferPlugins.rbTransferPlugin.DebugLog = strLog;
					rbTransferPlugins.rbTransferPlugin.BackupLog = BackupLogPath;
					rbTransferPlugins.rbTransferPlugin.SessionLog = strLog;
					rbTransferPlugins.rbTransferPlugin.LogLevel = LogLevel;
					rbTransferPlugins.rbTransferPlugin.LogSize = ST_LogSize;

					rbTransferPlugins.rbTransferPlugin.Dropbox_AccessKey = Dropbox_AccessKey;
					rbTransferPlugins.rbTransferPlugin.Dropbox_SecretKey = Dropbox_SecretKey;
					rbTransferPlugins.rbTransferPlugin.Dropbox_RedirectUri = Dropbox_RedirectUri;
					rbTransferPlugins.rbTransferPlugin.Dropbox_RefreshToken = Dropbox_RefreshToken;
					rbTransferPlugins.rbTransferPlugin.Dropbox_AccessToken = Dropbox_AccessToken;
					rbTransferPlugins.rbTransferPlugin.Dropbox_RetryCount = Dropbox_RetryCount;
					rbTransferPlugins.rbTransferPlugin.Dropbox_ChunkSize = Dropbox_ChunkSize;

					rbTransferPlugins.rbTransferPlugin xferlib = new rbTransferPlugins.rbTransferPlugin();
					bool bDropxferrr = false;
					try
					{
						// The call blocks on the async Dropbox upload. GetAwaiter().GetResult()
						// rethrows the task's own exception, which the catch below logs.
						Task<bool> task1 =xferlib.UploadFileToDropboxAsync(sSubFolder, sSourcePath.ToString(), sOrgFilename);
						if (task1.GetAwaiter().GetResult())
						{
							bDropxferrr = true;
						}
                        
						if (bDropxferrr == true)
						{
							WriteLogFile("STORED SIZE: " + sOrgFilename.ToString() + " - (Comp.Size: " + lngTraPrepSize.ToString() + " Bytes) To Dropbox", 2);
							if (IsOneDriveDownloadFile)
								WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFilename.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes) To Dropbox" + sOneDriveDownloadFileText);
							else
								WriteLogFile("FILE INTEGRITY VERIFIED: " + sOrgFilename.ToString() + " - (Orig.Size: " + lngTraOrigSize.ToString() + " Bytes) To Dropbox");
						}

						if ((strNpLog == "True") | (strNpLog == "Trans"))
						{
							WriteLogFile("FileTransfer() Dropbox Upload Status: " + bDropxferrr.ToString(), 0, 1);
						}
					}
					catch (Exception ExGoog1)
					{
						WriteLogFile("Excp(FileTransfer()) Dropbox. Ex -- " + ExGoog1.Message.ToString(), 0, 1);
					}

					if ((strNpLog == "True") | (strNpLog == "Trans"))
					{
						WriteLogFile("FileTransfer() Dropbox End: " + sOrgFilename.ToString(), 0, 1);
					}
				}

				TransferProgress = 10;

				bool bIntegrityFailedFilesRetried = false;

				// The flag is cleared for each call. The integrity-retry path without
				// bOverrideTransfer sets it to true below before the old-client retry runs.
				bTransferwithOldClient = false;
				if (bTransferwithOldClient)
				{
					if (RetryIntegrityFailedFileswithOldClient(sSourcePath, sSubFolder, sDestFileName, Throttle, Timeout, 
							sOrgFilename, lngTraPrepSize))
					{
						bTranRetVal = true;
					}
					else
					{
						bTranRetVal = false;
					}
				}
				else if(bIntegrityRetry)
				{

					if (bOverrideTransfer)
					{

						if (RetryIntegrityFailedFiles(sSourcePath, sSubFolder, sDestFileName, Throttle, Timeout,
							sOrgFilename, lngTraPrepSize))
							
						{
							bTranRetVal = true;
						}
						else
						{
							bTranRetVal = false;
						}
					}
					else
					{
						bTransferwithOldClient = true;
						if (RetryIntegrityFailedFileswithOldClient(sSourcePath, sSubFolder, sDestFileName, Throttle, Timeout, 
							sOrgFilename, lngTraPrepSize))
						{
							bTranRetVal = true;
						}
						else
						{
							bTranRetVal = false;
						}
					}
				}
				else
				{

					if (TransferFiletoServer(sSourcePath, sSubFolder, sDestFileName, Throttle, Timeout, sOrgFilename, lngTraPrepSize))
					{
						bTranRetVal = true;
					}
					else
					{
						bTranRetVal = false;
					}
				}

				//If file transfer is done
				TransferStatus = "Running";
				OriTransferStatus = "Running";
				TransferProgress = 90;
				if ((strNpLog == "True") | (strNpLog == "Trans"))
				{
					WriteLogFile("FileTransfer(). --> TransferStatus : " + TransferStatus, 0, 1);
				}
				OriTransferStatus = "Completed";
				TransferStatus = "Completed";
				TransferProgress = 100;
				if ((strNpLog == "True") | (strNpLog == "Trans"))
				{
					WriteLogFile("FileTransfer(). --> TransferStatus : " + TransferStatus, 0, 1);
				}
			}
			catch (Exception ExF1)
			{
				// On an exception the progress resets to 0 and the message is kept in
				// TransferError for the caller to read.
				TransferStatus = "Error";
				OriTransferStatus = "Error";
                TransferProgress = 0;
				bTranRetVal = false;
				TransferError = ExF1.Message.ToString();
				WriteLogFile("Excp(FileTransfer()). Ex -- " + ExF1.Message.ToString(), 0, 1);
				WriteLogFile("FileTransfer(). --> Source Path : " + sSourcePath, 0, 1);
				WriteLogFile("FileTransfer(). --> Sub Folder : " + sSubFolder, 0, 1);
				WriteLogFile("FileTransfer(). --> Dest. FileName : " + sDestFileName, 0, 1);
			}
			return bTranRetVal;
		}

		/// <summary>
		/// Returns the status fields to their idle values before the next file. TransferProgress is
		/// left unchanged.
		/// </summary>
		private void ResetTransfer()
		{
			TransferStatus = "Ready";
			OriTransferStatus = "";
			TransferError = "";
		}

		/// <summary>
		/// Reads the FTP login, password, server URL, port, authentication and temp path from the
		/// Preferences table. DBType 0 reads from the Access file at MDBPath and MDBName; any other
		/// value reads from the RBBACKUP database on SQL Server. On an exception the details are
		/// logged and the DataTable is returned as it stands, which is the empty table created at
		/// the start if the read never finished.
		/// </summary>
		public DataTable GetFTPDetails()
		{
			if ((strNpLog == "True") | (strNpLog == "Trans"))
			{
				WriteLogFile("Calling GetFTPDetails().", 0, 1);
				WriteLogFile("GetFTPDetails(). --> DBType : " + DBType, 0, 1);
			}
			DataTable dtPreferences = new DataTable();
			string sSQL = "";

			try
			{
				sSQL = "SELECT FTPLogin, FTPPassword, ServerURL, FTPPort, Authentication, TempPath FROM Preferences";

				if ((strNpLog == "True") | (strNpLog == "Trans"))
				{
					WriteLogFile("GetFTPDetails(). --> sSQL : " + sSQL, 0, 1);
				}

				if (DBType == 0)
				{
					dtPreferences = GetData_MDB(MDBPath, MDBName, sSQL, "Preferences");
				}
				else
				{
					dtPreferences = GetData_SQL(sSQL, SQLServerName, SQLUserName, SQLPassword, "RBBACKUP", "Preferences");
				}
				return dtPreferences;
			}
			catch (Exception Ex7)
			{
				WriteLogFile("Excp(GetFTPDetails()). Ex -- " + Ex7.Message.ToString(), 0, 1);
				WriteLogFile("GetFTPDetails(). --> DBType : " + DBType, 0, 1);
				WriteLogFile("GetFTPDetails(). --> Query : " + sSQL, 0, 1);
				return dtPreferences;
			}

		}

		/// <summary>
		/// Returns the decrypted text, or an empty string for empty input or on any failure. Input
		/// made only of hex digits goes to desNEW.DecryptBYTES. Any other input is hex-encoded and
		/// decrypted with single DES in ECB mode under the fixed key in sKey1. The result is
		/// converted back from hex and has trailing spaces and NUL padding trimmed.
		/// </summary>
		public string DecryptString(string sIn)
		{
			if ((strNpLog == "True") | (strNpLog == "Trans"))
			{
				WriteLogFile("Calling DecryptString().", 0, 1);
				WriteLogFile("DecryptString(). --> sIn : " + sIn, 0, 1);
			}

			string strIn;
			string sHexIn;
			string sKey;
			string sOut;
			string sKey1;
			string sOut1;
			string sDESOut = "";
			char[] chTrim = { ' ', '\0' };

			try
			{
				//default key for encryption
				sKey1 = "CHANGEME";

				// An empty string is returned at once, so the hex test below never sees empty
				// input.
				if (sIn == "")
				{
					return sDESOut;
				}

				if (OnlyHexInString(sIn))
				{
					sDESOut = desNEW.DecryptBYTES(ref sIn);
				}
				else
				{
					strIn = sIn;
					sHexIn = CryptoSysAPI.Cnv.ToHex(strIn);
					sKey = CryptoSysAPI.Cnv.ToHex(sKey1);
					sOut = new string(' ', sHexIn.Length);
					// ECB mode takes no initialization vector, so null is passed.
					sOut = CryptoSysAPI.Des.Decrypt(sHexIn, sKey, CryptoSysAPI.Mode.ECB, null);
					sOut1 = CryptoSysAPI.Cnv.StringFromHex(sOut);
					sDESOut = sOut1.TrimEnd(chTrim);

				}
			}
			catch (Exception Ex1)
			{
				if ((sDESOut == null) || (sDESOut == ""))
				{
					WriteLogFile("Excp(DecryptString()). Ex : " + Ex1.Message.ToString(), 0, 1);
					WriteLogFile("DecryptString(). --> sIn : " + sIn, 0, 1);
				}
			}
			return sDESOut;
		}

		/// <summary>
		/// Matches when the whole string is one or more hex digits, in either letter case. "0A1f"
		/// matches and "0A1G" does not. \Z also lets one trailing newline through.
		/// </summary>
		bool OnlyHexInString(string test)
		{
			return System.Text.RegularExpressions.Regex.IsMatch(test, @"\A\b[0-9a-fA-F]+\b\Z");
		}

		/// <summary>
		/// Wraps DoMkdir and turns any exception into a false return with a log line, so callers
		/// only need to check the boolean.
		/// </summary>
		public bool DoMakeDirectory(string sSubFolder)
		{
			bool bMakeDirectory = false;
			if ((strNpLog == "True") | (strNpLog == "Trans"))
			{
				WriteLogFile("Calling DoMakeDirectory().", 0, 1);
				WriteLogFile("DoMakeDirectory(). --> sSubFolder : " + sSubFolder, 0, 1);
			}
			try
			{

				DoMkdir(sSubFolder);

				bMakeDirectory = true;
			}
			catch (Exception ex)
			{
				bMakeDirectory = false;

				WriteLogFile("Unable to create the folder for server backup. Exc1 : " + ex.Message.ToString(), 0, 1);
				WriteLogFile("DoMakeDirectory(). --> Sub Folder : " + sSubFolder, 0, 1);
			}
			return bMakeDirectory;
		}

		/// <summary>
		/// Copies the version, backup log path and log size into the fields the logger uses, then
		/// runs StartBatchTransfer on a new background thread. A true return means only that the
		/// thread started, not that the batch finished. Because the thread is a background thread,
		/// it does not keep the process alive once the foreground threads exit.
		/// </summary>
		public bool TransferBatchProcess(string Batch_MDBPath, string Batch_MDBName)
		{
			strVersion = Version;
			strBackupLog = BackupLogPath;
			lngLogSize = ST_LogSize;

			if ((strNpLog == "True") | (strNpLog == "Trans"))
			{
				WriteLogFile("Calling TransferBatchProcess().", 0, 1);
				WriteLogFile("TransferBatchProcess(). --> Batch_MDBPath : " + Batch_MDBPath, 0, 1);
				WriteLogFile("TransferBatchProcess(). --> Batch_MDBName : " + Batch_MDBName, 0, 1);
			}
			bool Returnvalue;
			try
			{
				//**MultiThreading**//
				BatchThread = new Thread(() => StartBatchTransfer(Batch_MDBPath, Batch_MDBName));
				BatchThread.IsBackground = true;
				BatchThread.Start();
				Returnvalue = true;
				//**MultiThreading**//
			}

			catch (Exception ExBat1)
			{
				WriteLogFile("Excp(TransferBatchProcess()). Ex -- " + ExBat1.Message.ToString(), 0, 1);

				Returnvalue = false;
			}
			return Returnvalue;
		}
		#endregion BATCH_PROCESS
	}
 }
