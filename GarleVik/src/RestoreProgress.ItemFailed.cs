/*
 * Reads one-time settings from Settings.ini next to the executable into the logging and
 * stall-check state, then deletes the file so the values are applied once. It also clears the temp
 * working folders under the preference paths. For lists of failed restore items, it resets each
 * item's marked files by CatID. For items waiting at stage 6, it starts one apply-patch routine at
 * a time, guarded by a shared in-progress flag. Each item handler clears its Counters flag once
 * its try block ends, even after a caught exception.
 */
namespace GarleVik
{
	using System;
	using System.Collections.Generic;
	using System.Windows.Forms;
	using System.Runtime.InteropServices;
	using System.Threading;
	using System.Linq;
	using Microsoft.VisualBasic.PowerPacks;
	using Delimon.Win32.IO;
	using System.ServiceProcess;
	using System.Management;
	using System.Transactions;

	public partial class RestoreProgress
	{
		/// <summary>
		/// Replaced by a new timer when stall checking is on; the Enabled check in
		/// get_Dynamic_Inputs keeps a repeat call from creating another timer while one is running.
		/// </summary>
		System.Timers.Timer timerStallCheck = new System.Timers.Timer();

		/// <summary>
		/// A missing key leaves its setting as it was. The INI file is deleted only at the end, so
		/// an exception thrown before that point is logged and the file stays in place.
		/// </summary>
		private void get_Dynamic_Inputs()
		{
			string sINITempVal = "";
			try
			{
				String INIFile = System.IO.Path.Combine(Application.StartupPath, "Settings.ini");
				if (System.IO.File.Exists(INIFile))
				{
					Manager.WriteLog("Settings.ini Exist.");
					Reset_Counters(0);
					Log_Counters_Info();

					// A non-numeric LogLevel throws from Convert.ToInt32; the outer catch logs it
					// and skips the remaining settings and the delete.
					sINITempVal = GetIniFileString(INIFile, "Restore", "LogLevel", "");
					if (!string.IsNullOrEmpty(sINITempVal))
						Manager.LogLevel = Convert.ToInt32(sINITempVal);

					sINITempVal = GetIniFileString(INIFile, "Restore", "DLog", "");
					if (!string.IsNullOrEmpty(sINITempVal))
					{
						// Accepts true or false in any case, with surrounding spaces trimmed; any
						// other text leaves DLog unchanged.
						if (sINITempVal.Trim().ToLower() == "true")
							Manager.DLog = true;
						else if (sINITempVal.Trim().ToLower() == "false")
							Manager.DLog = false;
					}

					try
					{
						// The INI value can only switch stall checking on; when it is already on,
						// the key is not read at all.
						if (!Filters.StallCheck)
						{
							sINITempVal = GetIniFileString(INIFile, "Restore", "StallCheck", "False");
							if (!string.IsNullOrEmpty(sINITempVal))
							{
								if (sINITempVal.ToLower().ToString() == "true")
									Filters.StallCheck = true;
							}
						}
						if (Filters.StallCheck)
						{
							sINITempVal = GetIniFileString(INIFile, "Restore", "StallCheckInterval", "120");
							if (!string.IsNullOrEmpty(sINITempVal))
							{
								try
								{
									// Text that is not a number, or falls outside the Int16 range,
									// is swallowed and the previous interval is kept.
									Filters.StallCheckInterval = Convert.ToInt16(sINITempVal);
								}
								catch { }
							}
							// Any interval below 60 seconds, including zero or a negative value,
							// falls back to 120; for example 45 becomes 120, while 90 stays 90.
							if (Filters.StallCheckInterval < 60)
								Filters.StallCheckInterval = 120;

							try
							{
								if (!timerStallCheck.Enabled)
								{
									if (Filters.StallCheckInterval < 60)
										Filters.StallCheckInterval = 120;
									// The interval is in seconds but Timer takes milliseconds, so
									// 120 becomes 120000 ms; Stall_Check_Routine is then raised on
									// each elapse.
									timerStallCheck = new System.Timers.Timer(TimeSpan.FromSeconds(Filters.StallCheckInterval).TotalMilliseconds);
									timerStallCheck.Elapsed += new System.Timers.ElapsedEventHandler(Stall_Check_Routine);
									timerStallCheck.Enabled = true;
									timerStallCheck.Start();
								}
								Manager.WriteLog("timerStallCheck started..");
							}
							catch { }
						}
					}
					catch { }

					Manager.WriteLog("DLog     - " + Manager.DLog.ToString());
					Manager.WriteLog("LogLevel - " + Manager.LogLevel);
					if (Filters.StallCheck)
						Manager.WriteLog("StallCheck - " + Filters.StallCheck.ToString() + " => " + Filters.StallCheckInterval + " Seconds.");

					Manager.WriteLog("DELETING - " + INIFile);
					System.IO.File.Delete(INIFile);
				}
			}
			catch (Exception ex)
			{
				Manager.WriteLog("Excp(get_Dynamic_Inputs) - " + ex.Message.ToString());
			}
		}

		/// <summary>
		/// Empties the Split, FullImageBackup, temp-root and LongPaths folders under
		/// Preferences.TempPath, removing the Split folder itself, then clears Restore under
		/// PatchRefPath. Every step swallows its own exceptions, so one failed deletion does not
		/// stop the rest.
		/// </summary>
		private void Clear_Temp_Folders(bool bDeleteAll = false)
		{
			try
			{
				Manager.WriteLog("CALLING Clear_Temp_Folders()...");
				string sTemp = Preferences.TempPath;
				if (!string.IsNullOrEmpty(sTemp))
				{
					if (Directory.Exists(sTemp))
					{
						Delete_Files_From_Directory(AppendBS(sTemp) + "Split", true);
						Delete_Files_From_Directory(AppendBS(sTemp) + "FullImageBackup", false);
						// Only files directly in the temp root are removed; its subfolders are
						// left in place.
						Delete_Files_From_Directory(sTemp, false);
						Delete_Files_From_Directory(AppendBS(sTemp) + "LongPaths", false);

						try
						{
							if (bDeleteAll)
							{
								string sDriveLetter = sTemp.Substring(3);
								sDriveLetter = sDriveLetter.Substring(0, sDriveLetter.IndexOf("\\"));

								if (!Filters.Original_Location)
									sDriveLetter = AppendBS(Filters.Restore_Location) + sDriveLetter;

								if (Directory.Exists(sDriveLetter))
								{
									if (System.IO.Directory.GetFiles(sDriveLetter).Length == 0)
									{
									}
								}
							}
						}
						catch { }
					}
				}

				// Kept in its own try so a failure here does not skip the RSplit cleanup below.
				try
				{
					sTemp = Preferences.PatchRefPath;
					if (!string.IsNullOrEmpty(sTemp))
					{
						if (Directory.Exists(sTemp))
						{
							Delete_Files_From_Directory(AppendBS(sTemp) + "Restore", false);
						}
					}
				}
				catch { }
				
				try
				{
					//Restore split folder
					if (bDeleteAll)
					{
						sTemp = Preferences.TempPath;
						// When restoring somewhere other than the original location, RSplit is
						// looked for under Filters.Restore_Location. It is removed with all its
						// contents only if it holds no files directly, since subfolders are not
						// counted.
						String sRestoreSplitLoc = AppendBS(sTemp) + "RSplit";
						if (!Filters.Original_Location)
							sRestoreSplitLoc = AppendBS(Filters.Restore_Location) + "RSplit";

						if (Directory.Exists(sRestoreSplitLoc))
						{
							if (System.IO.Directory.GetFiles(sRestoreSplitLoc).Length == 0)
							{
								Manager.WriteLog("DELETING - " + sRestoreSplitLoc);
								Directory.Delete(sRestoreSplitLoc, true);
							}
						}

						// This clears the files of RSplit under the temp path regardless of which
						// location was checked above.
						Delete_Files_From_Directory(AppendBS(sTemp) + "RSplit", false);
					}
				}
				catch { }
			}
			catch { }
		}

		/// <summary>
		/// Deletes each top-level file, skipping any that fail. With bDelDir the folder and
		/// everything beneath it is then removed; a missing folder does nothing.
		/// </summary>
		private void Delete_Files_From_Directory(string sDirPath, bool bDelDir)
		{
			try
			{
				if (Directory.Exists(sDirPath))
				{
					Manager.WriteLog("DELETING files from folder : " + sDirPath);
					string[] arrFiles = Directory.GetFiles(sDirPath);
					foreach (string f in arrFiles)
					{
						try
						{
							Manager.WriteLog("DELETING(DFF) - " + f);
							File.Delete(f);
						}
						catch { }
					}
				}

				if (bDelDir)
				{
					if (Directory.Exists(sDirPath))
					{
						Manager.WriteLog("DELE -  " + sDirPath);
						Directory.Delete(sDirPath, true);
					}
				}
			}
			catch { }
		}

		/// <summary>
		/// Handles only items whose DB update is not done and whose Stage is not 12. PAUSE_RESTORE
		/// is checked per item, so pausing stops the remaining items. Each failure kind triggers
		/// Reset_Marked_Files_New for the item's CatID.
		/// </summary>
		private void Item_Staus_Failed(List<RestoreList> Items_Failed)
		{
			try
			{
				if (Items_Failed != null)
				{
					Manager.WriteLog("=> Items_Failed.Count - " + Items_Failed.Count);
					// Where is evaluated lazily, so the filter runs as the loop advances.
					foreach (RestoreList item_Failed in Items_Failed.Where(obj => obj.DB_UPDATE_DONE == false && obj.Stage != 12))
					{
						if (!Filters.PAUSE_RESTORE)
						{
							// The download check stands apart from the chain below, so an item
							// flagged for both download and decryption failure is reset twice.
							// Decryption, decompression and patch failures are exclusive, with
							// decryption taken first.
							try
							{
								//Download Failed
								if (item_Failed.DOWNLOAD_FAILED == true || item_Failed.bsDOWNLOAD_FAILED == true)
								{
									Manager.WriteLog("Download failed - " + item_Failed.OrigName);
									// For SQLite the reset runs inline under lock(this), so only
									// one reset from this object uses the database at a time.
									// Other databases run it inline only when RUN_Via_SourceCode
									// is set; otherwise it runs on a new thread with
									// MAX_STACK_SIZE.
									if (DBConn.DB_Type == RBSettings.DB_Types.SQLite) //SQLite, else need to set auto commit off
									{
										lock (this)
										{
											Reset_Marked_Files_New(item_Failed.CatID, false);
										}
									}
									else
									{
										if (Manager.RUN_Via_SourceCode) //run via code
											Reset_Marked_Files_New(item_Failed.CatID, false);
										else
										{
											// Each started thread replaces the previous reference
											// in thMain, and this loop does not wait for it to
											// finish.
											thMain =
											new Thread(delegate()
											{
												Reset_Marked_Files_New(item_Failed.CatID, false);
											}, Filters.MAX_STACK_SIZE);
											thMain.Priority = ThreadPriority.Normal;
											thMain.Start();
										}
									}
								}
								//Decryption Failed
								if (item_Failed.DECRYPT_FAILED == true || item_Failed.bsDECRYPT_FAILED == true)
								{
									Manager.WriteLog("Decryption failed - " + item_Failed.OrigName);
									if (DBConn.DB_Type == RBSettings.DB_Types.SQLite) //SQLite, else need to set auto commit off
									{
										lock (this)
										{
											Reset_Marked_Files_New(item_Failed.CatID, false);
										}
									}
									else
									{
										if (Manager.RUN_Via_SourceCode) //run via code
											Reset_Marked_Files_New(item_Failed.CatID, false);
										else
										{
											thMain =
											new Thread(delegate()
											{
												Reset_Marked_Files_New(item_Failed.CatID, false);
											}, Filters.MAX_STACK_SIZE);
											thMain.Priority = ThreadPriority.Normal;
											thMain.Start();
										}
									}
								}
								else if (item_Failed.DECOMPESS_FAILED == true || item_Failed.bsDECOMPESS_FAILED == true)
								{
									Manager.WriteLog("Decompression failed - " + item_Failed.OrigName);
									if (DBConn.DB_Type == RBSettings.DB_Types.SQLite) //SQLite, else need to set auto commit off
									{
										lock (this)
										{
											Reset_Marked_Files_New(item_Failed.CatID, false);
										}
									}
									else
									{
										if (Manager.RUN_Via_SourceCode) //run via code
											Reset_Marked_Files_New(item_Failed.CatID, false);
										else
										{
											thMain =
											new Thread(delegate()
											{
												Reset_Marked_Files_New(item_Failed.CatID, false);
											}, Filters.MAX_STACK_SIZE);
											thMain.Priority = ThreadPriority.Normal;
											thMain.Start();
										}
									}
								}
								else if (item_Failed.Patch == 2 && item_Failed.BB_APPLYPATCH_FAILED == true)
								{
									Manager.WriteLog("Apply patch failed - " + item_Failed.OrigName);
									if (DBConn.DB_Type == RBSettings.DB_Types.SQLite) //SQLite, else need to set auto commit off
									{
										lock (this)
										{
											Reset_Marked_Files_New(item_Failed.CatID, false);
										}
									}
									else
									{
										if (Manager.RUN_Via_SourceCode) //run via code
											Reset_Marked_Files_New(item_Failed.CatID, false);
										else
										{
											thMain =
											new Thread(delegate()
											{
												Reset_Marked_Files_New(item_Failed.CatID, false);
											}, Filters.MAX_STACK_SIZE);
											thMain.Priority = ThreadPriority.Normal;
											thMain.Start();
										}
									}
								}
							}
							catch (StackOverflowException)
							{
								Manager.WriteLog("Excp(SOE)(ISF)");
								Force_Resume();
							}
							catch (OutOfMemoryException)
							{
								Manager.WriteLog("Excp(OME)(ISF)");
								Force_Resume();
							}
							catch (Exception ex)
							{
								// Other exceptions are logged here, and the loop moves on to the
								// next item.
								Manager.WriteLog("Excp(Item_Staus_Failed) - " + ex.Message.ToString());
							}
						}
					}
				}
			}
			catch (StackOverflowException)
			{
				Manager.WriteLog("Excp(SOE)(ISF)");
				Force_Resume();
			}
			catch (OutOfMemoryException)
			{
				Manager.WriteLog("Excp(OME)(ISF)");
				Force_Resume();
			}
			catch (Exception ex)
			{
				Manager.WriteLog("Excp(Item_Staus_Failed) - " + ex.Message.ToString());
			}
			// Set after the try ends, even when an exception was caught, marking this failed-item
			// pass as finished.
			Counters.UpdateFailedItemsInProgress = false;
		}

		/// <summary>
		/// Eligible items are at Stage 6 with bsStage 6 and neither decompress flag failed. Each
		/// one has its bsDCMP_SOURCE file deleted if present, even when no patch can start.
		/// </summary>
		private void Item_Staus_BitBackup(List<RestoreList> BBItem)
		{
			try
			{
				if (BBItem != null)
				{
					Manager.WriteLog("=> BBItem.Count - " + BBItem.Count);
					foreach (RestoreList BBitem in BBItem)
					{
						if (!Filters.PAUSE_RESTORE)
						{
							string debug_catid = "(" + BBitem.CatID + ")(B)(" + BBitem.bsCatID + ") => ";
							Manager.WriteLog("=> ISB => [" + BBitem.bsStage + "] => " + debug_catid + BBitem.OrigName, 4);
							if (BBitem.Stage == 6) //Apply Patch
							{
								if (BBitem.bsStage == 6) //Apply Patch
								{
									if (BBitem.DECOMPESS_FAILED == false && BBitem.bsDECOMPESS_FAILED == false)
									{
										Manager.WriteLog("=> ISB(AP) => [" + BBitem.bsStage + "] => " + debug_catid + BBitem.OrigName, 4);
										
										if (!String.IsNullOrEmpty(BBitem.bsDCMP_SOURCE))
										{
											if (File.Exists(BBitem.bsDCMP_SOURCE))
											{
												try
												{
													Manager.WriteLog("DELETING : " + BBitem.bsDCMP_SOURCE);
													File.Delete(BBitem.bsDCMP_SOURCE);
												}
												catch { }
											}
										}
										
										// Once the flag is set, later items in this loop see it
										// and stay at Stage 6, so at most one patch starts per
										// call.
										if (Filters.APPLYPATCH_IN_PROGRESS == false)
										{
											Filters.APPLYPATCH_IN_PROGRESS = true;
											// Moving to Stage 7 takes the item out of the Stage 6
											// test, so later calls do not start its patch again.
											BBitem.Stage = 7;
											Manager.WriteLog("ApplyPatch => " + debug_catid + BBitem.OrigName, 3);

											if (Manager.RUN_Via_SourceCode) //run via code
												Apply_Patch_Routine(BBitem.CatID);
											else
											{
												thMain =
												new Thread(delegate()
												{
													Apply_Patch_Routine(BBitem.CatID);
												}, Filters.MAX_STACK_SIZE);
												thMain.Priority = ThreadPriority.Normal;
												thMain.Start();
											}
										}
									}
								}
							}
						}
					}
				}
			}
			catch (StackOverflowException)
			{
				Manager.WriteLog("Excp(SOE)(ISF)");
				Force_Resume();
			}
			catch (OutOfMemoryException)
			{
				Manager.WriteLog("Excp(OME)(ISF)");
				Force_Resume();
			}
			catch (Exception ex)
			{
				Manager.WriteLog("Excp(Item_Staus_BitBackup) - " + ex.Message.ToString());
			}
			// Cleared once the try ends, even after a caught exception, so the bit-backup pass
			// counts as finished.
			Counters.UpdateBBItemsInProgress = false;
		}
	}
}
