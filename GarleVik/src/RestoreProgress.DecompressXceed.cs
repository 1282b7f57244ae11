/*
 * Restores one item of a restore list by opening its compressed file with the Xceed zip library
 * and extracting it to a destination built from the item and the global Filters settings. With
 * bBase true it works on the item's base copy, reading and writing the bs-prefixed fields instead
 * of the main ones. An outer loop normally runs once and reruns only after an invalid-character
 * error; an inner loop reopens the archive and retries the copy after password or I/O errors. It
 * returns 2 on success and 1 on most failures, and leaves 0 either after a zip header error or
 * after a failure caught by the outer handler.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Data.SqlClient;
using Delimon.Win32.IO;
using MySql.Data.MySqlClient;
using MySql.Data.Types;
using Npgsql;

using Dart.PowerTCP.Ftp;
namespace GarleVik
{
	public partial class RestoreProgress : System.Windows.Forms.Form
	{
        /// <summary>
        /// Decompress the file using Xceed component
        /// </summary>
        /// <returns></returns>
		private short Decompress_Xceed(RestoreList item, bool bBase)
		{
			// Created once, before the outer loop, while the progress and exception handlers are
			// attached on every pass of that loop.
			Xceed.FileSystem.FileSystemEvents fsEvents = new Xceed.FileSystem.FileSystemEvents();

			//  decompression mode
			Xceed.Zip.ZipArchive zipFile;

			// State kept across both loops. bUnicode switches naming to StoreName on a rerun, and
			// bPreviewRecovered blocks the RBSysLib fallback. sReturn is only a phase number
			// written to the log, and ret is the value returned.
			bool bStartDecomp = false;
			bool bUnicode = false;
			bool bPreviewRecovered = false;
			short sReturn = 0;
			short ret = 0;
			string sDestPathTemp = "";

			// Once a retry starts, the password comes from strKeyEncrypted instead of the raw
			// attribute key. That value is computed on the first pass and replaced only by the
			// second password retry.
			bool bRetryDecompress = false;
			string strKeyEncrypted = "";

			// Only the invalid-character catch uses continue; every other path reaches the break
			// at the end or returns.
			while (true)
			{
				// These are read fresh on each pass, so a rerun starts from the DCMP_DEST that an
				// earlier pass may already have replaced with its renamed target.
				string sDestPath = item.DCMP_DEST;
				string sFilepath = item.OrigName;
				string CompressedFN = item.DCMP_SOURCE;
				int EncryptMethod = item.EncryptMethod;
				string sKey = item.Attributes;
				int Trail_patch = item.Patch;
				// Any exception from the key conversion is swallowed so it cannot stop the
				// restore; the converted value is not used afterwards.
				try
				{
					RBSysLibNet82.cCryptoSys oKey = new RBSysLibNet82.cCryptoSys();
					string sTempKey = oKey.StringToHex(ref sKey);
					Manager.WriteLog("sTempKey: (hidden)", 4);
				}
				catch
				{
				}


				// The flag is set by the zip header and password handling below just before the
				// method returns 0. On the next call the key is replaced with EncryptAndCheck's
				// result.
				if (item.InvalidDecryptionPasswordException)
				{
					sKey = EncryptAndCheck(sKey);
					Manager.WriteLog("sEncKey(N) - (hidden)", 4);
				}


				string sOrigDestPath = sDestPath;
				// Computed only while still empty, so it stays fixed across reruns of the outer
				// loop. It is built from bsAttributes or Attributes depending on which copy is
				// being restored.
				if (string.IsNullOrEmpty(strKeyEncrypted))
					strKeyEncrypted = EncryptString(bBase ? item.bsAttributes : item.Attributes);
				Manager.WriteLog("sKeyEncrypted(N) - (hidden)", 4);

				// Log prefix example: CatID 15 gives "(15) => ", or "P(15) => " when Patch is 2.
				// The stage and size suffixes are appended after the first log line.
				string sLogPrefix = "(" + item.CatID + ") => ";
				if (item.Patch == 2)
					sLogPrefix = "P(" + item.CatID + ") => ";

				string sLogSuffixSize = "(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ") => ";

				string sLogSuffix = "=>[S:" + item.Stage + "]=>";

				// The base copy overrides source, destination, method and key. Trail_patch is
				// forced to 2, so the output name comes from the base destination path.
				if (bBase)
				{
					sDestPath = item.bsDCMP_DEST;
					CompressedFN = item.bsDCMP_SOURCE;
					EncryptMethod = item.bsEncryptMethod;
					sKey = item.bsAttributes;
					Trail_patch = 2;
					sLogPrefix = "(" + item.CatID + ")B(" + item.bsCatID + ") => ";

					sLogSuffixSize = "(" + SizeSuffix(Convert.ToInt64(item.bsOrigSize)) + ") => ";

					sLogSuffix = "=>[S:" + item.bsStage + "]=>";
					if (item.bsInvalidDecryptionPasswordException)
					{
						sKey = EncryptAndCheck(sKey);
						Manager.WriteLog("sEncKey(N) - (hidden)", 4);
					}
				}


				Manager.WriteLog("Decompress_Xceed().. - " + sLogPrefix);
				sLogPrefix = sLogPrefix + sLogSuffix + sLogSuffixSize;

				// skDestPath ends up as the output file name and sDestPath as its folder. The name
				// defaults to the original file name; the SQL Server plugin and patch 2 take it
				// from the destination path instead.
				string skDestPath = Path.GetFileName(item.OrigName);
				if (item.Plugin == "SQL Server")
					skDestPath = Path.GetFileName(sDestPath);
				if (Trail_patch == 2)
				{
					skDestPath = Path.GetFileName(sDestPath);
					sDestPath = Path.GetDirectoryName(sDestPath);
				}
				else
					sDestPath = Path.GetDirectoryName(sDestPath);

				// Only items with a plugin reach this block. For a .vhd the name is the plain file
				// name when restoring to a custom location; otherwise colons are removed first, so
				// "C:\VM\disk.vhd" becomes "C\VM\disk.vhd" and then "disk.vhd".
				if (!string.IsNullOrEmpty(item.Plugin.Trim()))
				{
					if (sFilepath.Contains(".vhd") == true)
					{
						if ((!(string.IsNullOrEmpty(Filters.Restore_Location)) && !Filters.Original_Location))
						{
							string skPath2 = Path.GetFileName(sFilepath);
							skDestPath = skPath2;
						}
						else

						{
							string skPath2 = sFilepath.Replace(":", "");
							skDestPath = skPath2;
						}

						try
						{
							skDestPath = Path.GetFileName(skDestPath);
						}
						catch
						{
						}
					}
					else if (sFilepath.EndsWith(".mysql"))
					{
						// For .mysql files the name comes from the untouched destination read at
						// the start, but only when not restoring the most recent version.
						if (!Filters.Most_Recent_Version)
							skDestPath = Path.GetFileName(sOrigDestPath);
					}
				}

				// When restoring older versions, each restore gets a subfolder named after the
				// item's DateStamp. Its text form depends on the current culture, with spaces,
				// dashes, dots, commas, colons and slashes removed.
				if (!Filters.Most_Recent_Version)
				{
					try
					{
						string sDateFolder = item.DateStamp.ToString().Replace(" ", "");
						sDateFolder = sDateFolder.Replace("-", "");
						sDateFolder = sDateFolder.Replace(".", "");
						sDateFolder = sDateFolder.Replace(",", "");
						sDateFolder = sDateFolder.Replace(":", "");
						sDateFolder = sDateFolder.Replace("/", "");
						Manager.WriteLog("DateFolder => " + sDateFolder, 3);

						string sTempPath = sDestPath;

						// With an extension, the directory created is named after the file: a
						// verbatim "\\" puts two backslashes there. sDestPath then points to a
						// file of the same name inside it. Any failure is ignored, and sDestPath
						// keeps whatever value it had reached.
						if (Path.HasExtension(sDestPath))
						{
							sTempPath = Path.GetDirectoryName(sDestPath);
							string sXXFileName = Path.GetFileName(sDestPath);

							sDestPath = Path.Combine(sTempPath, sDateFolder) + @"\\" + sXXFileName;

							if (!Directory.Exists(sDestPath))
								Directory.CreateDirectory(sDestPath);

							sDestPath = Path.Combine(sDestPath, sXXFileName);
						}
						else
						{

							sDestPath = Path.Combine(sDestPath, sDateFolder);
							if (!Directory.Exists(sDestPath))
								Directory.CreateDirectory(sDestPath);
						}
					}
					catch
					{
					}
				}
				Manager.WriteLog("Calling Decompress_Xceed()");
				Manager.WriteLog("sDestPath - " + sDestPath);
				Manager.WriteLog("sFilepath - " + sFilepath);
				Manager.WriteLog("sFilename - " + skDestPath);
				Manager.WriteLog("CompressedFN - " + CompressedFN);

				// Progress and item exceptions from the copy are routed to this form's handlers.
				fsEvents.ByteProgression += new Xceed.FileSystem.ByteProgressionEventHandler(this.zEvents_ByteProgression);

				fsEvents.ItemProgression += new Xceed.FileSystem.ItemProgressionEventHandler(this.zEvents_ItemProgression);

				fsEvents.ItemException += new Xceed.FileSystem.ItemExceptionEventHandler(this.zEvents_ItemException);

				// bBase is boxed and passed to CopyTo as its user-data argument, alongside
				// fsEvents.
				object copyOptions = bBase;

				try
				{
					// EncryptMethod 1 means nothing is extracted: the file must already be at the
					// destination. If it exists the item is marked done (status 2, stage 6); if
					// not, it is marked failed and 1 is returned at once.
					if (EncryptMethod == 1)
					{
						//// Not encrypted => no decompress needed
						string checkFileDCMP_DESTFilename = AppendBS(sDestPath) + skDestPath;

						Manager.WriteLog("NE & NC Filename - " + checkFileDCMP_DESTFilename, 3);
						if (File.Exists(checkFileDCMP_DESTFilename))
						{
							Manager.WriteLog("NE & NC File Exists: True - " + checkFileDCMP_DESTFilename, 3);
							if (bBase)
							{
								item.bsDECOMPESS_FAILED = false;
								item.bsDCMP_STATUS = 2;
								item.bsStage = 6;
							}
							else
							{
								item.DECOMPESS_FAILED = false;
								item.DCMP_STATUS = 2;
								item.Stage = 6;
							}
							bStartDecomp = true;
							ret = 2;
						}
						else
						{
							Manager.WriteLog("NE & NC File Exists: False - " + checkFileDCMP_DESTFilename, 3);
							if (bBase)
								item.bsDECOMPESS_FAILED = true;
							else
								item.DECOMPESS_FAILED = true;

							return 1;
						}
					}
					else
					{
						// iTryCount is shared by the open retries and the copy retries, so
						// together they allow at most three retries for one call.
						int iTryCount = 0;
						string sReturnRename = "";
						Xceed.FileSystem.DiskFile fThisFileThose;
						///// Decompress process
						while (true)
						{
							bool bRetryCopy = false;
							if (bRetryDecompress)
							{
								sKey = strKeyEncrypted;
								Manager.WriteLog("** (hidden)", 4);
							}

							try
							{
								// Failures to open are told apart only by the text of the
								// exception message.
								zipFile = new Xceed.Zip.ZipArchive(new Xceed.FileSystem.DiskFile(CompressedFN));
							}
							catch (Exception ex)
							{
								#region <Catch Code>
								// A missing end header sends the item back for decryption twice.
								// With ZipHeaderIssue_RetryCount at 0 or 1, the retry flag is set,
								// the stage is reset to 0 and 0 is returned. On the third
								// occurrence the item is reported as possibly corrupted and 1 is
								// returned.
								if (ex.Message.ToString().Contains("The zip end header signature could not be found in the zip file"))
								{
									if (item.ZipHeaderIssue_RetryCount < 2)
									{
										item.ZipHeaderIssue_RetryCount += 1;
										if (bBase)
										{
											Manager.WriteLog("Retry Decrypt(zip header issue) - " + sFilepath, 0);
											item.bsInvalidDecryptionPasswordException = true;
											item.bsStage = 0;
										}
										else
										{
											Manager.WriteLog("Retry Decrypt(zip header issue) - " + sFilepath, 0);
											item.InvalidDecryptionPasswordException = true;
											item.Stage = 0;
										}

										return 0;
									}

									bPreviewRecovered = true;

									Manager.WriteLog("Failed => File : " + sFilepath, 0);
									Manager.WriteLog("Failed => Excp : " + ex.Message.ToString(), 0);

									item.Exception = "File may be corrupted";
									return 1;
								}
								else if (ex.Message.ToString().Contains("Could not find a central header where one was expected in the zip file.")) // (Microsoft)
								{
									// A missing central header is always a failure. The compressed
									// file's length is compared with PrepSize only to choose the
									// exception text.
									if (bBase)
										item.bsDECOMPESS_FAILED = true;
									else
										item.DECOMPESS_FAILED = true;

									try
									{
										FileInfo FileCompressed = new FileInfo(CompressedFN);
										if (FileCompressed.Exists)
										{
											long sCSMatchFileSize = FileCompressed.Length;

											if (bBase)
											{
												if (sCSMatchFileSize != item.bsPrepSize)
												{
													item.Exception = "FileSize(prep) mismatch in server";
													Manager.WriteLog("Mismatch(Size) => (" + item.bsPrepSize + "; " + sCSMatchFileSize + ")", 0);
												}
												else
													bPreviewRecovered = true;
											}
											else
											{
												if (sCSMatchFileSize != item.PrepSize)
												{
													item.Exception = "FileSize(prep) mismatch in server";
													Manager.WriteLog("Mismatch(Size) => (" + item.PrepSize + "; " + sCSMatchFileSize + ")", 0);
												}
												else
													bPreviewRecovered = true;
											}
										}
									}
									catch
									{
									}

									Manager.WriteLog(sLogPrefix + "Excp(Decompress_Xceed-2) => File: " + sFilepath + " Error: " + ex.Message.ToString(), 0);

									Manager.WriteLog("Failed => File : " + sFilepath, 3);
									Manager.WriteLog("Failed => Excp : " + ex.Message.ToString(), 3);
									return 1;
								}
								else if (ex.Message.ToString().Contains("The file item could not be opened for reading"))
								{
									// An unreadable archive is retried after a 2-second wait, up
									// to three times in total; after that the error is only
									// logged.
									if (iTryCount < 3)
									{
										iTryCount++;
										Do_While_Delay(2000);
										continue;
									}

									Manager.WriteLog(sLogPrefix + "Excp(Decompress_Xceed-3) => File: " + sFilepath + " Error: " + ex.Message.ToString(), 0);
								}
								else
								{
									if (bBase)
										item.bsDECOMPESS_FAILED = true;
									else
										item.DECOMPESS_FAILED = true;

									Manager.WriteLog(sLogPrefix + "Excp(Decompress_Xceed-4) => File: " + sFilepath + " Error: " + ex.Message.ToString(), 0);
									return 1;
								}

								#endregion ///////////
								zipFile = null;
							}

							// The password is trimmed, so surrounding whitespace in the stored key
							// is never part of it.
							zipFile.DefaultDecryptionPassword = sKey.Trim();
							Manager.WriteLog("Decompress Key: (hidden)", 4);

							string SDestPathTemp = sDestPath;

							// On a retry, a destination already placed in the temp LongPaths
							// folder by the previous pass is reused as the extraction folder.
							if (bRetryDecompress)
							{
								if (!string.IsNullOrEmpty(item.DCMP_DEST))
								{
									if (item.DCMP_DEST.Contains(AppendBS(Preferences.TempPath) + "LongPaths"))
									{
										SDestPathTemp = System.IO.Path.GetDirectoryName(item.DCMP_DEST);
									}
								}
							}

							Manager.WriteLog(sLogPrefix + "sTemp: " + SDestPathTemp + " => " + item.DCMP_DEST);
							string sLongDest = bBase ? item.bsDCMP_DEST : item.DCMP_DEST;
							// When the full destination is over 238 characters, or the item has an
							// LPathID, extraction goes to the temp LongPaths folder under
							// StoreName. Only the length case sets DestPathTooLong.
							if (sLongDest.Length > 238)
							{
								Manager.WriteLog(sLogPrefix + "Path exceeds 238 characters - " + sLongDest);
								SDestPathTemp = AppendBS(Preferences.TempPath) + "LongPaths";
								skDestPath = bBase ? item.bsStoreName : item.StoreName;
								item.DestPathTooLong = true;

								Manager.WriteLog(sLogPrefix + "NewPath - " + SDestPathTemp);
							}
							else if (item.LPathID > 0)
							{
								SDestPathTemp = AppendBS(Preferences.TempPath) + "LongPaths";
								skDestPath = bBase ? item.bsStoreName : item.StoreName;
								Manager.WriteLog(sLogPrefix + "LP-sDestPath - " + sLongDest);
								Manager.WriteLog(sLogPrefix + "LP-Filename - " + skDestPath);
							}

							#region unicode chech

							try
							{
								// Question marks are removed from both folder and name before they
								// are used as a path.
								if (!string.IsNullOrEmpty(SDestPathTemp))
								{
									if (SDestPathTemp.Contains("?"))
									{
										Manager.WriteLog(sLogPrefix + "Filepath contains ? character - " + SDestPathTemp, 0);

										SDestPathTemp = SDestPathTemp.Replace("?", "");
									}
								}

								if (!string.IsNullOrEmpty(skDestPath))
								{
									if (skDestPath.Contains("?"))
									{
										Manager.WriteLog(sLogPrefix + "Filename contains ? character - " + skDestPath, 0);
										skDestPath = skDestPath.Replace("?", "");
									}
								}
							}
							catch
							{}

							#endregion ///////

							sReturn = 1;

							Manager.WriteLog(sLogPrefix + "X-DCMP PHASE : " + sReturn);

							sReturnRename = "";



							// The incremented target name is written back into the item, so later
							// steps and reruns use it. After an invalid-character error, StoreName
							// replaces the original name.
							if (bUnicode)
							{
								Manager.WriteLog(sLogPrefix + "Unicode File - " + skDestPath, 3);

								if (bBase)
								{
									skDestPath = item.bsStoreName;
									sReturnRename = Increment_Filename_If_Exists(AppendBS(SDestPathTemp) + skDestPath);
									item.bsDCMP_DEST = sReturnRename;
								}
								else
								{
									skDestPath = item.StoreName;
									sReturnRename = Increment_Filename_If_Exists(AppendBS(SDestPathTemp) + skDestPath);
									item.DCMP_DEST = sReturnRename;
								}
							}
							else
							{
								sReturnRename = Increment_Filename_If_Exists(AppendBS(SDestPathTemp) + skDestPath);

								if (bBase)
									item.bsDCMP_DEST = sReturnRename;
								else
									item.DCMP_DEST = sReturnRename;
							}
							Manager.WriteLog(sLogPrefix + "NewDestPath => " + sReturnRename);

							string sComment = zipFile.Comment;
							fThisFileThose = new Xceed.FileSystem.DiskFile(sReturnRename);

							#region Delete if File Exists
							try
							{
								// An existing file at the target is deleted before extraction, and
								// deletion errors are ignored. A missing compressed source is
								// logged here but does not stop the copy.
								if (fThisFileThose.Exists)
								{
									if (!File.Exists(CompressedFN))
									{
										Manager.WriteLog(sLogPrefix + "CompressedFN not exist : " + CompressedFN, 0);
									}

									Manager.WriteLog(sLogPrefix + "DELETING : " + fThisFileThose.FullName);
									File.Delete(fThisFileThose.FullName);
								}
							}
							catch (Exception)
							{
								// Ignore
							}
							#endregion //////////

							#region Begin copy
							sReturn = 2;
							Manager.WriteLog(sLogPrefix + "X-DCMP PHASE : " + sReturn);
							try
							{
								try
								{
									// EndUpdate sits in the finally block, so it also runs when a
									// retry breaks out of the entry loop.
									zipFile.BeginUpdate();

									// Every entry, subfolders included, is copied onto the same
									// target file with replace set.
									foreach (Xceed.Zip.ZippedFile fZipped in zipFile.GetFiles(true))
									{
										try
										{
											fZipped.CopyTo(fsEvents, copyOptions, fThisFileThose, true);
										}
										catch (Exception exLongPath)
										{
											// An I/O copy error is retried up to three times with
											// a 1-second wait, and each retry switches to the
											// encrypted key. The "item exists" message is ignored,
											// and any other I/O error is only logged.
											if (exLongPath is System.IO.IOException || exLongPath is Xceed.FileSystem.FileSystemIOException || exLongPath is Xceed.Zip.ZipIOException)
											{

												if (exLongPath.Message.ToString().Contains("An I/O exception occurred while copying the data from the item to its destination."))
												{
													if (iTryCount < 3)
													{
														iTryCount++;
														Do_While_Delay(1000);
														bRetryDecompress = true;
														Manager.WriteLog("Retry decompress for 'An I/O exception occurred while copying the data from the item to its destination.'", 0);
														bRetryCopy = true;
														break;
													}
													else
													{
														Manager.WriteLog(sLogPrefix + "Decompress failed - File may be corrupted", 0);
													}
												}
												else if (exLongPath.Message.ToString().Contains("Cannot perform the requested operation on an item that exists."))
												{
												}
												else
													Manager.WriteLog(sLogPrefix + "Excp(Decompress_Xceed-5) - " + exLongPath.Message);
											}
											else
											{
												// An "item exists" message is ignored here too. An
												// invalid password is retried with the same
												// three-retry limit, and any other error is only
												// logged.
												if (exLongPath.Message.ToString().Contains("Cannot perform the requested operation on an item that exists."))
												{
												}
												else if (exLongPath.Message.ToString().Contains("The decryption password is invalid."))
												{
													if (iTryCount < 3)
													{
														iTryCount++;
														Do_While_Delay(1000);
														bRetryDecompress = true;
														Manager.WriteLog("Retry decompress for 'The decryption password is invalid'", 0);
														// Password trace: retry 1 uses strKeyEncrypted from
														// the start of the pass. Retry 2 replaces it with
														// EncryptAndCheck of that same key. Retry 3 reuses
														// it. After that, the header retry count resets the
														// stage as in the open path, but without returning.
														if (iTryCount == 2)
														{
															strKeyEncrypted = EncryptAndCheck(sKey);
															Manager.WriteLog(sLogPrefix + "sEncKey(NN) - (hidden) >> " + iTryCount, 4);
														}

														bRetryCopy = true;
														break;
													}
													else
													{
														if (item.ZipHeaderIssue_RetryCount < 2)
														{
															item.ZipHeaderIssue_RetryCount += 1;
															if (bBase)
															{
																Manager.WriteLog("Retry Decrypt(zip header issue) - " + sFilepath, 0);
																item.bsInvalidDecryptionPasswordException = true;
																item.bsStage = 0;
															}
															else
															{
																Manager.WriteLog("Retry Decrypt(zip header issue) - " + sFilepath, 0);
																item.InvalidDecryptionPasswordException = true;
																item.Stage = 0;
															}
														}
														else
															Manager.WriteLog(sLogPrefix + "Excp(Decompress_Xceed-6.0) - " + exLongPath.Message);
													}
												}
												else
													Manager.WriteLog(sLogPrefix + "Excp(Decompress_Xceed-6) - " + exLongPath.Message);
											}
										}
									}

								}
								catch (Exception ex)
								{
									Manager.WriteLog(sLogPrefix + "Excp(Decompress_Xceed_New-3) - " + ex.Message, 0);
								}
							}
							finally
							{
								zipFile.EndUpdate();
							}

							// Without a retry request the inner loop ends after a single copy
							// attempt.
							if (!bRetryCopy)
								break;
						}
						sReturn = 3;
						Manager.WriteLog(sLogPrefix + "X-DCMP PHASE : " + sReturn + " : " + fThisFileThose.FullName);

						// If the extracted file's full name differs from the requested name, it is
						// copied into sDestPath under an incremented original file name. ret stays
						// 1 only if that copy throws.
						if (fThisFileThose.Exists && fThisFileThose.FullName != sReturnRename)
						{
							sReturn = 4;
							Manager.WriteLog(sLogPrefix + "X-DCMP PHASE : " + sReturn + " : " + sDestPath);
							ret = 1;

							try
							{
								if (check_Directory_Exist(sDestPath))
								{
									sReturnRename = Increment_Filename_If_Exists(AppendBS(sDestPath) + Path.GetFileName(sFilepath));
									sReturn = 5;
									Manager.WriteLog(sLogPrefix + "X-DCMP PHASE : " + sReturn + " : " + sReturnRename);

									// Overwriting an existing file is allowed only when restoring
									// the most recent version.
									File.Copy(fThisFileThose.FullName, sReturnRename, Filters.Most_Recent_Version);

									if (File.Exists(AppendBS(sDestPath) + sReturnRename))
									{
										item.DCMP_DEST = sReturnRename;

										sDestPathTemp = AppendBS(sDestPath) + sReturnRename;
										sReturn = 6;
										Manager.WriteLog(sLogPrefix + "X-DCMP PHASE : " + sReturn + " : " + sDestPathTemp);

										Manager.WriteLog(sLogPrefix + "DELETING : " + fThisFileThose.FullName);
										File.Delete(fThisFileThose.FullName);
									}
								}

								ret = 2;

							}
							catch (Exception ex)
							{
								Manager.WriteLog(sLogPrefix + "Excp(Decompress_Xceed-7) - " + ex.Message, 0);
							}

						}
						else
						{

							// When no extracted file exists, extraction is retried through
							// Decompress_RBSysLib unless bPreviewRecovered is set. The item is
							// marked failed if that also fails.
							if (fThisFileThose.Exists)
								ret = 2;
							else
							{
								Manager.WriteLog(sLogPrefix + "Not exists - " + fThisFileThose.FullName, 0);
								item.CryptoSys_Status = "InProgress";

								if (!bPreviewRecovered && Decompress_RBSysLib(item, bBase))
								{
									// nothing to do
								}
								else
								{
									Manager.WriteLog(sLogPrefix + "DECOMPESS_FAILED - " + item.OrigName);
									if (bBase)
										item.bsDECOMPESS_FAILED = true;
									else
										item.DECOMPESS_FAILED = true;
								}
								Counters.DecompressionInProgress = false;


							}

						}
						#endregion ////

						#region Validate final file in request location

						// Success is decided by whether the last target name exists on disk. That
						// name may be the copy made above rather than the extraction target.
						if (File.Exists(sReturnRename))
						{
							string sDCMPLogSearch = "(" + item.CatID + ")";
							if (!bBase)
							{
								if (item.Patch == 2)
									sDCMPLogSearch = "P(" + item.CatID + ")";
								Manager.WriteLog("DECOMPRESSED : " + item.OrigName + " => " + sDCMPLogSearch, 0);
							}
							else
							{
								sDCMPLogSearch = "(" + item.CatID + ")(B)(" + item.bsCatID + ")";

								Manager.WriteLog("DECOMPRESSED : " + item.OrigName + " => " + sDCMPLogSearch, 0);
							}
							// For the base copy, success sets status 2 and stage 6, then deletes
							// the base compressed source from temp; a failed delete is only
							// logged.
							if (bBase)
							{
								try
								{
									if (item.bsSplit)
										Manager.WriteLog("DECOMPRESSED(xz)(S) : " + sDCMPLogSearch + item.bsDCMP_DEST, 1);
									else
										Manager.WriteLog("DECOMPRESSED(xz)    : " + sDCMPLogSearch + item.bsDCMP_DEST, 1);
								}
								catch
								{
								}

								item.bsDECOMPESS_FAILED = false;
								item.bsDCMP_STATUS = 2;
								item.bsStage = 6;

								////CLEAN UP FULL FILE FROM TEMP
								try
								{
									if (!string.IsNullOrEmpty(item.bsDCMP_SOURCE))
									{
										if (File.Exists(item.bsDCMP_SOURCE))
										{
											Manager.WriteLog("DELE -  " + item.bsDCMP_SOURCE);
											System.IO.File.Delete(item.bsDCMP_SOURCE);
										}
									}
								}
								catch (Exception ex)
								{
									Manager.WriteLog(sLogPrefix + "Excp(Decompress_Xceed_New-3) bsDCMP_SOURCE - " + ex.Message, 0);
								}

							}
							else
							{
								// For the main copy, success sets the same status and stage. Split
								// sources go through Delete_Source_File, and the compressed source
								// is deleted the same way.
								if (item.Split)
									Manager.WriteLog("DECOMPRESSED(xz)(S) : (" + item.CatID + ") - " + item.DCMP_DEST, 1);
								else
									Manager.WriteLog("DECOMPRESSED(xz)    : (" + item.CatID + ") - " + item.DCMP_DEST, 1);

								item.DECOMPESS_FAILED = false;
								item.DCMP_STATUS = 2;
								item.Stage = 6;

								////CLEAN UP COMP FILE FROM TEMP
								try
								{
									if (item.Split)
									{
										Delete_Source_File(item);
									}
								}
								catch
								{
								}

								////CLEAN UP FULL FILE FROM TEMP
								try
								{
									if (!string.IsNullOrEmpty(item.DCMP_SOURCE))
									{
										if (File.Exists(item.DCMP_SOURCE))
										{
											Manager.WriteLog("DELE -  " + item.DCMP_SOURCE);
											System.IO.File.Delete(item.DCMP_SOURCE);
										}
									}
								}
								catch (Exception ex)
								{
									Manager.WriteLog(sLogPrefix + "Excp(Decompress_Xceed_New-3) DCMP_SOURCE - " + ex.Message, 0);
								}

							}
						}
						else
						{
							// A missing final file only marks the copy failed; ret keeps whatever
							// value the steps above gave it.
							if (bBase)
								item.bsDECOMPESS_FAILED = true;
							else
								item.DECOMPESS_FAILED = true;
						}

						#endregion

					}
				}
				catch (Exception ex)
				{
					// An invalid-character error reruns the outer loop with bUnicode set. A second
					// such error is treated as a failure.
					if (!bUnicode && ex.Message.ToString().Contains("The file name contains invalid characters."))
					{
						Manager.WriteLog(sLogPrefix + "Unicode file - " + sFilepath, 0);
						bUnicode = true;
						continue;
					}

					// Any other exception marks the copy failed and leaves ret unchanged, which is
					// 0 unless an earlier step set it.
					if (bBase)
						item.bsDECOMPESS_FAILED = true;
					else
						item.DECOMPESS_FAILED = true;

					Manager.WriteLog(sLogPrefix + "Excp(Decompress_Xceed-8),  File: " + sFilepath + " Error: " + ex.Message, 0);
				}

				// One pass completes the work; reaching here always ends the outer loop.
				break;
			}

			// Reached only by paths that did not return early; the early returns leave this
			// counter flag untouched.
			Counters.DecompressionInProgress = false;
			return ret;
		}
    }
}
