/*
 * Restores one catalog item by turning its stored archive back into a file at its destination
 * path. Decompress_Xceed_OLD reads the archive with the Xceed zip library. When no destination
 * file appears, it falls back to Decompress_RBSysLib. set_Dest_Path builds the full destination
 * path from the item and the restore settings. The bBase flag makes every method work on the
 * item's bs* fields instead of its primary ones. All three methods share state on the RestoreList
 * item: the destination path and the failure, status and stage fields. The decompress methods also
 * clear Counters.DecompressionInProgress when they finish normally.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using ADODB;
using Delimon.Win32.IO;
using VelreVel;
using Xceed.FileSystem;
using Xceed.Zip;
using File = Delimon.Win32.IO.File;
using Path = Delimon.Win32.IO.Path;

namespace GarleVik
{
	public partial class RestoreProgress : Form
	{
		/// <summary>
		/// Returns 0, 1 or 2. It returns 1 when the archive cannot be opened, or when a copy-back
		/// to the real folder throws. It returns 2 when the file is in place or the
		/// encryption-method-1 path runs. It stays 0 when the RBSysLib fallback runs, whatever that
		/// fallback's result. In that case the item's DECOMPESS_FAILED, DCMP_STATUS and Stage
		/// fields carry the outcome.
		/// </summary>
		private short Decompress_Xceed_OLD(RestoreList item, bool bBase)
		{
			// One event sink is handed to every CopyTo call, so the form's byte, item and
			// exception handlers receive the Xceed callbacks.
			var eventz = new FileSystemEvents();
			ZipArchive zpFile;
			DiskFolder oDestFolder;

			object OverwriteExistingItemsOption = bBase;
			// When set, the destination name is built from the item's store name instead of the
			// original name. It is switched on only by the invalid-characters handler at the
			// bottom of the loop.
			var UCode = false;
			var fCreated = false;
			var reTry = false;
			short iRetVal = 0;
			short iPhaseID = 0;
			string sDestPath;
			string sFilename;
			string CompressedFN;
			string sFilepath = "";
			string sStatus = "";
			string sRetFile = "";
			string sStageDetails = "";
			int iEncryptMethod;
			string Attributes;
			int iPatch;

			// The body runs at most twice: a first attempt, then one retry with UCode set after an
			// invalid-file-name error. Every other path reaches the break or a return.
			while (true)
			{
				// Values are re-read from the item on each pass. A retry therefore sees any
				// DCMP_DEST that the previous pass already rewrote.
				sDestPath = item.DCMP_DEST;
				sFilepath = item.OrigName;
				CompressedFN = item.DCMP_SOURCE;
				iEncryptMethod = item.EncryptMethod;
				Attributes = item.Attributes;
				iPatch = item.Patch;

				// Builds the log prefix. For CatID 42 at Stage 3 it reads "DX => (42) =>
				// =>[S:3]=>" followed by the size text.
				sStatus = "DX => (" + item.CatID + ") => ";
				sStageDetails = "(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ") => ";

				var sStage = "=>[S:" + item.Stage + "]=>";

				// In base mode iPatch is forced to 2, so the file name is taken from the base
				// destination path below.
				if (bBase)
				{
					sDestPath = item.bsDCMP_DEST;
					CompressedFN = item.bsDCMP_SOURCE;
					iEncryptMethod = item.bsEncryptMethod;
					Attributes = item.bsAttributes;
					iPatch = 2;
					sStatus = "DX => (" + item.CatID + ")B(" + item.bsCatID + ") => ";
					sStageDetails = "(" + SizeSuffix(Convert.ToInt64(item.bsOrigSize)) + ") => ";
					sStage = "=>[S:" + item.bsStage + "]=>";
				}

				sStatus = sStatus + sStage + sStageDetails;

				sFilename = Path.GetFileName(item.OrigName);
				// With Patch 2 the file name comes from the destination path itself; otherwise it
				// comes from the original name. Either way sDestPath keeps only the folder. For
				// example, DCMP_DEST "D:\R\a.rbp" gives sFilename "a.rbp" and sDestPath "D:\R".
				if (iPatch == 2)
				{
					sFilename = Path.GetFileName(sDestPath);
					sDestPath = Path.GetDirectoryName(sDestPath);
				}
				else sDestPath = Path.GetDirectoryName(sDestPath);
				// For plugin items whose original name contains ".vhd", colons are removed from
				// the whole original name to form the file name, so "C:.vhd" becomes "C.vhd".
				if (!string.IsNullOrEmpty(item.Plugin.Trim()))
				{
					if (sFilepath.Contains(".vhd"))
					{
						sFilename = sFilepath.Replace(":", "");
					}
				}

				Manager.WriteLog("Calling Decompress_Xceed()");
				Manager.WriteLog("sDestPath - " + sDestPath);
				Manager.WriteLog("sFilepath - " + sFilepath);
				Manager.WriteLog("sFilename - " + sFilename);
				Manager.WriteLog("CompressedFN - " + CompressedFN);

				eventz.ByteProgression += zEvents_ByteProgression;
				eventz.ItemProgression += zEvents_ItemProgression;
				eventz.ItemException += zEvents_ItemException;

				try
				{
					// Encryption method 1 opens no archive; the file is expected to be at the
					// destination already. If it is there, the item is marked done (status 2,
					// stage 6). The method returns 2 either way.
					if (iEncryptMethod == 1)
					{
						var sDestinationFileName = AppendBS(sDestPath) + sFilename;
						Manager.WriteLog("NE & NC Filename - " + sDestinationFileName, 3);

						if (File.Exists(sDestinationFileName))
						{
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
						}

						fCreated = true;
						iRetVal = 2;
					}
					else
					{
						// An open failure marks the item failed and returns 1. Two Xceed messages
						// are matched by text; the missing-central-header one also records "File
						// may be corrupted" on the item.
						try
						{
							// Open the zip file for reading
							zpFile = new ZipArchive(new DiskFile(CompressedFN));
						}
						catch (Exception e)
						{
							if (e.Message.ToString().Contains("The zip end header signature could not be found in the zip file"))
							{
								if (bBase)
									item.bsDECOMPESS_FAILED = true;
								else
									item.DECOMPESS_FAILED = true;
								Manager.WriteLog(sStatus + "Excp(Decompress_Xceed-1) => File: " + sFilepath + " Error: " + e.Message, 0);
								reTry = true;
								return 1;
							}

							if (e.Message.ToString().Contains("Could not find a central header where one was expected in the zip file."))
							{
								if (bBase)
									item.bsDECOMPESS_FAILED = true;
								else
									item.DECOMPESS_FAILED = true;
								Manager.WriteLog(sStatus + "Excp(Decompress_Xceed-1) => File: " + sFilepath + " Error: " + e.Message, 0);
								reTry = true;
								Manager.WriteLog("Failed => File : " + sFilepath, 3);
								Manager.WriteLog("Failed => Excp : " + e.Message, 3);
								item.Exception = "File may be corrupted";
								return 1;
							}

							if (bBase)
								item.bsDECOMPESS_FAILED = true;
							else
								item.DECOMPESS_FAILED = true;
							Manager.WriteLog(sStatus + "Excp(Decompress_Xceed-1) => File: " + sFilepath + " Error: " + e.Message, 0);
							return 1;
						}

						// Get the decryption info if available
						zpFile.DefaultDecryptionPassword = Attributes.Trim();

						var sCStr = sDestPath;

						var sLongDest = bBase ? item.bsDCMP_DEST : item.DCMP_DEST;
						// If the full destination is over 238 characters, extraction goes to
						// TempPath\LongPaths under the store name, and only this case sets
						// DestPathTooLong. For example, a 250-character DCMP_DEST takes this
						// branch. Items with a long-path id go to the same folder without setting
						// that flag.
						if (sLongDest.Length > 238)
						{
							Manager.WriteLog(sStatus + "Path exceeds 238 characters - " + sLongDest);
							sCStr = AppendBS(Preferences.TempPath) + "LongPaths";
							sFilename = bBase ? item.bsStoreName : item.StoreName;
							item.DestPathTooLong = true;
							Manager.WriteLog(sStatus + "NewPath - " + sCStr);
						}
						else if (item.LPathID > 0)
						{
							sCStr = AppendBS(Preferences.TempPath) + "LongPaths";
							sFilename = bBase ? item.bsStoreName : item.StoreName;
							Manager.WriteLog(sStatus + "LP-sDestPath - " + sLongDest);
							Manager.WriteLog(sStatus + "LP-Filename - " + sFilename);
						}

						try
						{
							// '?' characters are stripped from both the folder and the file name
							// before the path is built, since Windows paths cannot contain them.
							// Errors here are ignored.
							if (!string.IsNullOrEmpty(sCStr))
							{
								if (sCStr.Contains("?"))
								{
									Manager.WriteLog(sStatus + "Filepath contains ? character - " + sCStr, 0);
									sCStr = sCStr.Replace("?", "");
								}
							}

							if (!string.IsNullOrEmpty(sFilename))
							{
								if (sFilename.Contains("?"))
								{
									Manager.WriteLog(sStatus + "Filename contains ? character - " + sFilename, 0);
									sFilename = sFilename.Replace("?", "");
								}
							}
						}
						catch
						{
						}

						iPhaseID = 1;
						Manager.WriteLog(sStatus + "X-DCMP PHASE : " + iPhaseID);

						var sDestinationFileName = "";

						// Both branches pass the chosen full path through
						// Increment_Filename_If_Exists and write it back to DCMP_DEST or
						// bsDCMP_DEST. The success check near the end reads that same path.
						if (UCode)
						{
							Manager.WriteLog(sStatus + "Unicode File - " + sFilename, 3);
							if (bBase)
							{
								sFilename = item.bsStoreName;
								sDestinationFileName = Increment_Filename_If_Exists(AppendBS(sCStr) + sFilename);
								item.bsDCMP_DEST = sDestinationFileName;
							}
							else
							{
								sFilename = item.StoreName;
								sDestinationFileName = Increment_Filename_If_Exists(AppendBS(sCStr) + sFilename);
								item.DCMP_DEST = sDestinationFileName;
							}
						}
						else
						{
							sDestinationFileName = Increment_Filename_If_Exists(AppendBS(sCStr) + sFilename);
							if (bBase) item.bsDCMP_DEST = sDestinationFileName;
							else item.DCMP_DEST = sDestinationFileName;
						}

						Manager.WriteLog(sStatus + "NewDestPath => " + sDestinationFileName);

						var sComment = zpFile.Comment;
						var oDestFile = new DiskFile(sDestinationFileName);

						try
						{
							// A file already at the target is deleted before extraction, so its
							// existence afterwards reflects this run. A missing archive is only
							// logged, and any error is swallowed.
							if (oDestFile.Exists)
							{
								if (!File.Exists(CompressedFN))
								{
									Manager.WriteLog(sStatus + "CompressedFN not exist : " + CompressedFN, 0);
								}

								Manager.WriteLog(sStatus + "DELETING : " + oDestFile.FullName);
								File.Delete(oDestFile.FullName);
							}
						}
						catch (Exception)
						{
						}

						// EXTRACT ALL FILES TO: TARGET FOLDER
						iPhaseID = 2;
						Manager.WriteLog(sStatus + "X-DCMP PHASE : " + iPhaseID);
						try
						{
							try
							{
								// Every file in the archive, searched recursively, is copied onto
								// the one destination file. A failing entry is logged and the loop
								// moves to the next one; the "item that exists" message is
								// silenced. EndUpdate sits in the finally block, so it runs even
								// when enumeration throws.
								zpFile.BeginUpdate();

								foreach (var zfItem in zpFile.GetFiles(true))
								{
									try
									{
										zfItem.CopyTo(eventz, OverwriteExistingItemsOption, oDestFile, true);
									}
									catch (Exception ex)
									{
										if (ex is System.IO.IOException || ex is ZipIOException || ex is FileSystemIOException)
										{
											if (ex.Message.ToString().Contains(
												    "An I/O exception occurred while copying the data from the item to its destination."))
											{
												Manager.WriteLog(sStatus + "Decompress failed - File may be corrupted", 0);
											}
											else
											{
												if (ex.Message.ToString().Contains("Cannot perform the requested operation on an item that exists."))
												{
												}
												else Manager.WriteLog(sStatus + "Excp(Decompress_Xceed-2) - " + ex.Message);
											}
										}
										else
										{
											if (ex.Message.ToString().Contains("Cannot perform the requested operation on an item that exists."))
											{
											}
											else Manager.WriteLog(sStatus + "Excp(Decompress_Xceed-2) - " + ex.Message);
										}
									}
								}
							}
							catch (Exception e)
							{
								Manager.WriteLog(sStatus + "Excp(Decompress_Xceed_New-3) - " + e.Message, 0);
							}
						}
						finally
						{
							zpFile.EndUpdate();
						}

						iPhaseID = 3;
						Manager.WriteLog(sStatus + "X-DCMP PHASE : " + iPhaseID + " : " + oDestFile.FullName);

						// When the Xceed destination's full name differs from the requested path,
						// the file is copied into sDestPath under the original file name, with the
						// name incremented if taken. iRetVal stays 1 only if this block throws.
						if (oDestFile.Exists && oDestFile.FullName != sDestinationFileName)
						{
							iPhaseID = 4;
							Manager.WriteLog(sStatus + "X-DCMP PHASE : " + iPhaseID + " : " + sDestPath);
							iRetVal = 1;
							try
							{
								if (check_Directory_Exist(sDestPath))
								{
									sDestinationFileName = Increment_Filename_If_Exists(AppendBS(sDestPath) + Path.GetFileName(sFilepath));
									iPhaseID = 5;
									Manager.WriteLog(sStatus + "X-DCMP PHASE : " + iPhaseID + " : " + sDestinationFileName);
									File.Copy(oDestFile.FullName, sDestinationFileName, Filters.Most_Recent_Version);
									if (File.Exists(AppendBS(sDestPath) + sDestinationFileName))
									{
										item.DCMP_DEST = sDestinationFileName;
										sRetFile = AppendBS(sDestPath) + sDestinationFileName;
										iPhaseID = 6;
										Manager.WriteLog(sStatus + "X-DCMP PHASE : " + iPhaseID + " : " + sRetFile);
										Manager.WriteLog(sStatus + "DELETING : " + oDestFile.FullName);
										File.Delete(oDestFile.FullName);
									}
								}

								iRetVal = 2;
							}
							catch (Exception ex)
							{
								Manager.WriteLog(sStatus + "Excp(Decompress_Xceed-4) - " + ex.Message, 0);
							}
						}
						else
						{
							// If no destination file exists, the RBSysLib routine runs unless
							// reTry is set. A false result from it, or reTry being set, marks the
							// item failed. CryptoSys_Status goes to "InProgress" here, and that
							// routine sets it to "Completed".
							if (oDestFile.Exists) iRetVal = 2;
							else
							{
								Manager.WriteLog(sStatus + "Not exists - " + oDestFile.FullName, 0);

								item.CryptoSys_Status = "InProgress";
								if (!reTry && Decompress_RBSysLib(item, bBase)) { }
								else
								{
									Manager.WriteLog(sStatus + "DECOMPESS_FAILED - " + item.OrigName);
									if (bBase)
										item.bsDECOMPESS_FAILED = true;
									else
										item.DECOMPESS_FAILED = true;
								}

								Counters.DecompressionInProgress = false;
							}
						}

						// Final success is judged by whether sDestinationFileName exists. On
						// success the failure flag is cleared, status becomes 2 and stage 6, and
						// the archive source file is deleted. Otherwise the failure flag is set.
						if (File.Exists(sDestinationFileName))
						{
							if (bBase)
							{
								try
								{
									var basIDs = "(" + item.CatID + ")(B)(" + item.bsCatID + ")";
									if (item.bsSplit) Manager.WriteLog("DECOMPRESSED(xz)(S) => " + basIDs + item.bsDCMP_DEST, 1);
									else Manager.WriteLog("DECOMPRESSED(xz) => " + basIDs + item.bsDCMP_DEST, 1);
								}
								catch
								{
								}

								item.bsDECOMPESS_FAILED = false;
								item.bsDCMP_STATUS = 2;
								item.bsStage = 6;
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
									Manager.WriteLog(sStatus + "Excp(Decompress_Xceed_New-3) bsDCMP_SOURCE - " + ex.Message, 0);
								}
							}
							else
							{
								if (item.Split) Manager.WriteLog("DECOMPRESSED(xz)(S) => (" + item.CatID + ") - " + item.DCMP_DEST, 1);
								else Manager.WriteLog("DECOMPRESSED(xz) => (" + item.CatID + ") - " + item.DCMP_DEST, 1);

								item.DECOMPESS_FAILED = false;
								item.DCMP_STATUS = 2;
								item.Stage = 6;

								try
								{
									// Split items also go through Delete_Source_File before the
									// archive file itself is removed.
									if (item.Split)
									{
										Delete_Source_File(item);
									}
								}
								catch
								{
								}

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
									Manager.WriteLog(sStatus + "Excp(Decompress_Xceed_New-3) DCMP_SOURCE - " + ex.Message, 0);
								}
							}
						}
						else
						{
							if (bBase) item.bsDECOMPESS_FAILED = true;
							else item.DECOMPESS_FAILED = true;
						}
					}
				}
				catch (Exception e)
				{
					// Only the first invalid-characters error triggers the UCode retry. Any other
					// exception, or the same one during the retry, marks the item failed and exits
					// the loop with the current iRetVal.
					if (!UCode && e.Message.ToString().Contains("The file name contains invalid characters."))
					{
						Manager.WriteLog(sStatus + "Unicode file - " + sFilepath, 0);
						UCode = true;
						continue;
					}

					if (bBase) item.bsDECOMPESS_FAILED = true;
					else item.DECOMPESS_FAILED = true;
					Manager.WriteLog(sStatus + "Excp(Decompress_Xceed-5),  File: " + sFilepath + " Error: " + e.Message, 0);
				}

				break;
			}

			Counters.DecompressionInProgress = false;

			return iRetVal;
		}


		// Decompress using Syslib compatable
		private bool Decompress_RBSysLib(RestoreList item, bool bBase)
		{
			// Fallback extractor built on RBSysLibNet82.cCryptoSys. It tries Unzip_Nopath, then
			// Unzip with the stored attributes, then Unzip with a key from EncryptAndCheck, each
			// only if the previous attempt returned false. It returns true only when extraction
			// succeeded and, if the library reports another file name, sDest exists afterwards. It
			// always leaves CryptoSys_Status as "Completed" and clears DecompressionInProgress.
			var bStatus = false;
			var sEncKey = "";

			try
			{
				Manager.WriteLog("Calling Decompress_RBSysLib()");

				// Starts from the item's primary fields; the base branch swaps in the bs* source,
				// attributes, destination and size. The "P(" status marker applies only outside
				// base mode.
				var sSource = item.DCMP_SOURCE;
				var fields = item.Attributes;
				var sDest = item.DCMP_DEST;

				var sDestPath = "";
				var sStatus = "";
				var sStageDetails = "";

				sStatus = "DSys => (" + item.CatID + ") => ";
				if (item.Patch == 2) sStatus = "DSys => P(" + item.CatID + ") => ";
				sStageDetails = "(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ") => ";

				if (bBase)
				{
					sStatus = "DSys => (" + item.CatID + ")B(" + item.bsCatID + ") => ";
					sSource = item.bsDCMP_SOURCE;
					fields = item.bsAttributes;
					sDest = item.bsDCMP_DEST;
					sStageDetails = "(" + SizeSuffix(Convert.ToInt64(item.bsOrigSize)) + ") => ";
				}

				sStatus += sStageDetails;

				Manager.WriteLog(sStatus + "sSource - " + sSource);
				Manager.WriteLog(sStatus + "sDest   - " + sDest);

				var sReturnFile = "";
				var sFolder = "";

				sDestPath = Path.GetDirectoryName(sDest);

				// A destination over 238 characters is replaced by the root of the TempPath drive
				// plus the original file name. For example, TempPath "D:\Temp\" gives sDestPath
				// "D:\" and sDest "D:\" followed by the file name.
				if (sDest.Length > 238)
				{
					Manager.WriteLog(sStatus + "Longpath file(238) - " + sDest);
					sDest = Preferences.TempPath.Substring(0, 3) + Path.GetFileName(item.OrigName);
					sDestPath = Preferences.TempPath.Substring(0, 3);
				}

				Manager.WriteLog(sStatus + "sDestFolder - " + sDestPath);

				// An existing file at sDest is removed first, so that finding sDest later means
				// this run produced it.
				if (File.Exists(sDest))
				{
					Manager.WriteLog("DELE -  " + sDest);
					File.Delete(sDest);
				}

				var objSysLib = new RBSysLibNet82.cCryptoSys();
				try
				{
					// sEncKey is passed by reference and comes back holding error text. The
					// failure logs and the "SkippingFile" checks below read that text.
					bStatus = objSysLib.Unzip_Nopath(sSource, sDestPath, fields, ref sReturnFile, ref sFolder, ref sEncKey);
					Manager.WriteLog("Decompress_RBSysLib(1) bStatus - " + bStatus);

					if (!bStatus)
					{
						bStatus = objSysLib.Unzip(sSource, sDestPath, fields, ref sReturnFile, ref sFolder, ref sEncKey);
						Manager.WriteLog("Decompress_RBSysLib(2) bStatus - " + bStatus);
					}

					if (!bStatus)
					{
						// The last attempt derives a key from the attribute string through
						// EncryptAndCheck; the key is masked in the log.
						var sNewKey = EncryptAndCheck(fields);
						Manager.WriteLog("sEncKey(N) - ****", 4);

						bStatus = objSysLib.Unzip(sSource, sDestPath, sNewKey, ref sReturnFile, ref sFolder, ref sEncKey);
						Manager.WriteLog("Decompress_RBSysLib(3) bStatus - " + bStatus);
					}
				}
				catch
				{
					// Library exceptions are logged with sEncKey. A skipped-file message sets the
					// corrupted-file note, and bStatus keeps its last value.
					Manager.WriteLog(sStatus + "Excp(SysLib-1) - Filename : " + item.OrigName + "; Err: " + sEncKey, 0);
					if (sEncKey.Contains(
						    "At least one 'SkippingFile' event was triggered because an error prevented a file from being processed."))
					{
						item.Exception = "File may be corrupted.";
					}
				}

				Manager.WriteLog("Decompress_RBSysLib(4) bStatus - " + bStatus);
				if (bStatus)
				{
					Manager.WriteLog("sReturnFile - " + sReturnFile);
					// When the library's output name differs from sDest, the file is searched for
					// in order. First sDest itself, then the returned file's name inside
					// sDestPath, then the original name inside sDestPath, then the returned name
					// on the source drive's root. The first match found is moved to sDest, and
					// bStatus then reflects whether sDest exists.
					if (sReturnFile != sDest)
					{
						if (File.Exists(sDest))
						{
							Manager.WriteLog("Exist => " + sDest);
							sReturnFile = sDest;
						}
						else
						{
							var sOldPath = AppendBS(sDestPath) + Path.GetFileName(item.OrigName);
							var sNewPath1 = AppendBS(sDestPath) + item.StoreName;
							Manager.WriteLog("sOldPath => " + sOldPath);
							Manager.WriteLog("sNewPath => " + sNewPath1);
							var sCheck = System.IO.Path.GetFileName(sReturnFile);
							sCheck = AppendBS(sDestPath) + sCheck;
							if (File.Exists(sCheck))
							{
								Manager.WriteLog("Exist(sCheck) => " + sCheck);
								File.Move(sCheck, sDest);
							}
							else if (File.Exists(sOldPath))
							{
								File.Move(sOldPath, sDest);
								Manager.WriteLog("Exist(sOldPath) => " + sDest);
							}
							else
							{
								try
								{
									// Prefixes the source drive root. For example, sSource
									// "E:\Stage\x.rbx" and sReturnFile "Out\x.dat" give
									// "E:\Out\x.dat".
									sReturnFile = sSource.Substring(0, 3) + sReturnFile;
									if (File.Exists(sReturnFile))
									{
										File.Move(sReturnFile, sDest);
										if (File.Exists(sDest))
										{
											Manager.WriteLog("Exist(sReturnFile) => " + sDest);
										}
									}
								}
								catch
								{
								}
							}
						}

						bStatus = File.Exists(sDest);
					}
				}

				if (bStatus)
				{
					Manager.WriteLog(sStatus + "Decompressed(Syslib) - " + sDest, 0);
				// Outside base mode, the item's primary fields record success. For split items,
				// Delete_Source_File runs on a new thread kept in thMain, so this method returns
				// without waiting for it.
				if (!bBase) {
						Manager.WriteLog("DECOMPRESSED : " + item.OrigName + " => " + sStatus + " => " + sDest, 0);
						item.DCMP_DEST = sDest;
						item.DECOMPESS_FAILED = false;
						item.DCMP_STATUS = 2;
						item.Stage = 6;

						if (item.Split)
						{
							thMain = new Thread(() => Delete_Source_File(item), Filters.MAX_STACK_SIZE);
							thMain.Priority = ThreadPriority.Normal;
							thMain.Start();
						}
				} else {
					Manager.WriteLog(sStatus + "DECOMPRESSED : " + item.OrigName + " => " + sStatus + " => " + sDest, 0);
					item.bsDCMP_DEST = sDest;
					item.bsDECOMPESS_FAILED = false;
					item.bsDCMP_STATUS = 2;
					item.bsStage = 6;
				}
				
				// After any successful extraction the source archive is deleted, and a failed
				// delete is ignored.
				if (File.Exists(sSource))
					{
						try
						{
							Manager.WriteLog(sStatus + "DELETING(sys-DCRP) => " + sSource);
							File.Delete(sSource);
						}
						catch
						{
						}
					}
				}
				else
				{
					// Extraction failed without an exception. sEncKey is logged and checked for
					// the skipped-file message.
					Manager.WriteLog(sStatus + "Excp(SysLib-2) - Filename : " + item.OrigName + "; Err: " + sEncKey, 0);
					if (sEncKey.Contains(
						    "At least one 'SkippingFile' event was triggered because an error prevented a file from being processed."))
					{
						item.Exception = "File may be corrupted.";
					}
				}
			}
			catch (Exception e)
			{
				Manager.WriteLog("Failed(SysLib) - Filename : " + item.OrigName + "; Err: " + sEncKey, 0);
				if (e.Message.ToString().Contains(
					    "At least one 'SkippingFile' event was triggered because an error prevented a file from being processed."))
				{
					item.Exception = "File may be corrupted.";
				}
			}

			Counters.DecompressionInProgress = false;
			item.CryptoSys_Status = "Completed";
			return bStatus;
		}

		/// <summary>
		/// Builds an item's full destination path, then makes sure its folder exists. The path
		/// starts as the original location or a redirected one. Later blocks then apply in order:
		/// long-path, patch, plugin-specific, SQL Server, Hyper-V, full image and Exchange rules.
		/// Each matching block reassigns sPath, so the last rule that matches wins. An exception is
		/// logged, and whatever sPath held at that point is returned.
		/// </summary>
		private string set_Dest_Path(RestoreList item, bool bBase)
		{
			var sPath = "";
			try
			{
				Manager.WriteLog("Calling set_Dest_Path() - " + item.OrigName);
				if (!string.IsNullOrEmpty(Filters.Restore_Location) && !Filters.Original_Location)
				{
					// Redirect example: Restore_Location "E:\Restore\" plus
					// "C:\Data\a.txt".Substring(3) gives "E:\Restore\Data\a.txt". Without the
					// trailing backslash, Substring(2) keeps the leading "\" of "\Data\a.txt".
					if (Filters.Restore_Location.EndsWith("\\"))
						sPath = Filters.Restore_Location + item.OrigName.Substring(3);
					else
						sPath = Filters.Restore_Location + item.OrigName.Substring(2);
				}
				else
				{
					sPath = item.OrigName;
				}

				if (!bBase)
				{
					// Items with a long-path id, outside base mode, are placed in
					// TempPath\LongPaths under their store name.
					if (item.LPathID > 0)
					{
						sPath = AppendBS(Preferences.TempPath) + @"LongPaths\" + item.StoreName;
					}
				}

				if (item.Patch > 0)
				{
					// Patch 1 with a BBCatID places the file in an RSplit subfolder. It goes under
					// the restore location when not restoring to the original location, otherwise
					// beside the original file. For example, "C:\Data\a.txt" becomes
					// "C:\Data\RSplit\a.txt".
					if (item.Patch == 1)
					{
						if (item.BBCatID > 0)
						{
							Manager.WriteLog("Calling set_Dest_Path() - sDestPath1 " + sPath);

							if (!Filters.Original_Location)
							{
								sPath = System.IO.Path.Combine(Filters.Restore_Location, @"RSplit\" + Path.GetFileName(item.OrigName));
								Manager.WriteLog("Calling set_Dest_Path() - sDestPath2 " + sPath);
							}
							else
							{
								try
								{
									Manager.WriteLog("Calling set_Dest_Path() - sDestPath3 " + sPath);
									if (item.BBCatID > 0)
									{
										sPath = System.IO.Path.Combine(Manager.AppendBS(Path.GetDirectoryName(item.OrigName)),
											@"RSplit\" + Path.GetFileName(item.OrigName));
										Manager.WriteLog("Calling set_Dest_Path() - sDestPath4 " + sPath);
									}
								}
								catch (Exception)
								{
								}
							}
						}
					}
					else
					{
						// Any other patch value puts the store name under PatchRefPath\Restore\,
						// with every ".rbx" replaced by ".rbp" for the patch or ".rbb" for the
						// base.
						if (!bBase)
						{
							sPath = AppendBS(Preferences.PatchRefPath) + @"Restore\" + item.StoreName;
							sPath = sPath.Replace(".rbx", ".rbp");
						}
						else
						{
							sPath = AppendBS(Preferences.PatchRefPath) + @"Restore\" + item.bsStoreName;
							sPath = sPath.Replace(".rbx", ".rbb");
						}
					}
				}
				else
				{
					// Unpatched client restores keep the original path for PostgreSQL, and for
					// MySQL when Most_Recent_Version is set. Otherwise MySQL gets a timestamped
					// name beside the original, e.g. "shop_yyyyMMdd-HHmmss.mysql", also stored in
					// MySQL_DCMP_FileName. Both bBase branches produce the same path.
					var format = CultureInfo.InvariantCulture;
					if (Filters.RTYPE_CLIENT || Filters.RTYPE_CLIENT_RALL)
					{
						if (item.Plugin == "PostgreSQL")
							sPath = item.OrigName;
						if (item.Plugin == "MySQL")
						{
							if (Filters.Most_Recent_Version) sPath = item.OrigName;
							else
							{
								var sPathn = Path.GetDirectoryName(item.OrigName);
								var sFilename = Path.GetFileNameWithoutExtension(item.OrigName);
								var sDate = item.ModifiedDate.ToString("yyyyMMdd-HHmmss");
								Manager.WriteLog(@"//=>" + item.CatID + @" => " + item.ModifiedDate);
								item.MySQL_DCMP_FileName = sFilename + @"_" + sDate + ".mysql";
								if (bBase) sPath = AppendBS(sPathn) + sFilename + @"_" + sDate + ".mysql";
								else sPath = AppendBS(sPathn) + sFilename + @"_" + sDate + ".mysql";
							}
						}
					}
					else
					{
						// Non-client restores put PostgreSQL and MySQL files into their own
						// subfolders of Restore_Location. The MySQL rule below then overrides that
						// with the timestamped name beside the original when Most_Recent_Version
						// is off.
						if (item.Plugin == "PostgreSQL")
							sPath = AppendBS(Filters.Restore_Location) + @"PostgreSQL\" +
							        Path.GetFileName(item.OrigName);
						if (item.Plugin == "MySQL")
							sPath = AppendBS(Filters.Restore_Location) + @"MySQL\" +
							        Path.GetFileName(item.OrigName);
						if (item.Plugin == "MySQL")
						{
							if (Filters.Most_Recent_Version)
								sPath = AppendBS(Filters.Restore_Location) + @"MySQL\" +
								        Path.GetFileName(item.OrigName);
							else
							{
								var sPathn = Path.GetDirectoryName(item.OrigName);
								var sFilename = Path.GetFileNameWithoutExtension(item.OrigName);
								var sDate = item.ModifiedDate.ToString("yyyyMMdd-HHmmss");
								Manager.WriteLog(@"//=>" + item.CatID + @" => " + item.ModifiedDate);
								item.MySQL_DCMP_FileName = sFilename + @"_" + sDate + ".mysql";
								if (bBase) sPath = AppendBS(sPathn) + sFilename + @"_" + sDate + ".mysql";
								else sPath = AppendBS(sPathn) + sFilename + @"_" + sDate + ".mysql";
							}
						}
					}
				}

				// If db is restoring to client machine then dest path has to be temp and not from server path!!! 
				if (item.Plugin == "SQL Server")
				{
					// Client restores of top-level SQL Server items use PatchRefPath\Restore. The
					// base of an item with a dependent file goes directly into PatchRefPath.
					if (Filters.RTYPE_CLIENT || Filters.RTYPE_CLIENT_RALL)
					{
						if (item.BBCatID == 0)
						{
							sPath = AppendBS(Preferences.PatchRefPath) + "Restore\\" + Path.GetFileName(item.OrigName);
							if (item.HasDependentFile & bBase)
								sPath = AppendBS(Preferences.PatchRefPath) + Path.GetFileName(item.OrigName);
						}
					}
					else
					{
						// Server restores use Restore_Location\SQL Server, or TempPath\SQL Server
						// when not redirected. For the base of a dependent item, the name gets a
						// "B_" prefix or PatchRefPath is used instead.
						if (!string.IsNullOrEmpty(Filters.Restore_Location) && !Filters.Original_Location)
						{
							sPath = AppendBS(Filters.Restore_Location) + "SQL Server\\" + Path.GetFileName(item.OrigName);
							if (item.HasDependentFile & bBase)
								sPath = AppendBS(Filters.Restore_Location) + "SQL Server\\B_" + Path.GetFileName(item.OrigName);
						}
						else
						{
							sPath = AppendBS(Preferences.TempPath) + "SQL Server\\" + Path.GetFileName(item.OrigName);
							if (item.HasDependentFile & bBase)
								sPath = AppendBS(Preferences.PatchRefPath) + Path.GetFileName(item.OrigName);
						}
					}
				}

				if (item.Plugin == "Hyperv")
				{
					// Redirected Hyper-V items keep the original path from "Hyperv" onward. For
					// example, "C:\VMs\Hyperv\vm1\d.vhdx" becomes
					// Restore_Location\Hyperv\vm1\d.vhdx. A name without "Hyperv" makes Substring
					// throw, which the catch below logs.
					if (!string.IsNullOrEmpty(Filters.Restore_Location) && !Filters.Original_Location)
					{
						var sTmp = item.OrigName;
						sTmp = sTmp.Substring(sTmp.IndexOf("Hyperv"));
						sPath = AppendBS(Filters.Restore_Location) + sTmp;
					}
					else
					{
						sPath = item.OrigName;
					}
				}

				if (item.Plugin == "Full Image Backup")
				{
					// Top-level image items go to Restore_Location\FullImageBackup only for a VHD
					// restore with a location set. Otherwise they go to TempPath\FullImageBackup,
					// created if needed. ":.vhd" becomes ".vhd", so "C:.vhd" turns into "C.vhd".
					if (item.BBCatID == 0)
					{
						var sFolder = AppendBS(Preferences.TempPath) + "FullImageBackup";
						if (Filters.BMR_VHDRestore)
						{
							if (!string.IsNullOrEmpty(Filters.Restore_Location))
								sPath = AppendBS(Filters.Restore_Location) + @"FullImageBackup\" +
								        item.OrigName.Replace(@":.vhd", @".vhd");
							else
							{
								if (!System.IO.Directory.Exists(sFolder)) System.IO.Directory.CreateDirectory(sFolder);
								sPath = AppendBS(sFolder) + item.OrigName.Replace(@":.vhd", @".vhd");
							}
						}
						else
						{
							if (!System.IO.Directory.Exists(sFolder)) System.IO.Directory.CreateDirectory(sFolder);
							sPath = AppendBS(sFolder) + item.OrigName.Replace(@":.vhd", @".vhd");
						}
					}
				}

				if (item.Plugin == "Exchange Server")
				{
					sPath = item.OrigName;

					// When redirected, Exchange items end up at Restore_Location plus the original
					// name from its third character, e.g. "E:\R" plus "\Mail\db.edb".
					if (Filters.EXCH_REDIRECT)
					{
						if (!string.IsNullOrEmpty(Filters.Restore_Location) && !Filters.Original_Location)
						{
							var sTmp = item.OrigName;
							sTmp = sTmp.Replace(Preferences.TempPath, "");
							sPath = AppendBS(Filters.Restore_Location) + sTmp;
							sPath = Filters.Restore_Location + item.OrigName.Substring(2);
						}
						else
						{
							sPath = item.OrigName;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Manager.WriteLog("Excp(set_Dest_Path) - " + ex.Message.ToString(), 0);
			}

			// The folder is ensured twice, once through check_Directory_Exist and once through
			// Directory.CreateDirectory. Both failures are swallowed, so the path is returned even
			// if its folder could not be created.
			try
			{
				check_Directory_Exist(Path.GetDirectoryName(sPath));
			}
			catch
			{
			}

			// Confirm the folder in Destination is exists
			try
			{
				if (!Delimon.Win32.IO.Directory.Exists(Path.GetDirectoryName(sPath)))
					Delimon.Win32.IO.Directory.CreateDirectory(Path.GetDirectoryName(sPath));
			}
			catch
			{
			}

			Manager.WriteLog("set_Dest_Path() DP => " + sPath);
			return sPath;
		}
	}
}
