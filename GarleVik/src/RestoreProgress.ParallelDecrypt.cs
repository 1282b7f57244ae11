/*
 * Finds batches of restore items in cRestoreList by their stage fields, hands them to the decrypt
 * and decompress routines, and then finalizes each item once its output file is ready.
 * Parallel_Decrypt and Parallel_Decompress each take at most 100 items per query, and patched
 * items are tried first when Counters.PATCH_COUNT is above zero. The completion flags
 * Parallel_Dcrp_Completed, Parallel_Dcrp_Completed_Split and Parallel_Dcmp_Completed_Split are
 * cleared while a batch runs, so a later call starts no overlapping batch. The worker methods set
 * their flag back when they finish. Split batches run on a new thread stored in the shared thMain
 * field, or inline when Manager.RUN_Via_SourceCode is true. Parallel_Update_Items moves one item
 * toward Stage 12 by joining split sets, placing the restored file, clearing its database data and
 * updating the RTEMP totals.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Delimon.Win32.IO;
using RBSysLibNet82;

namespace GarleVik
{
	public partial class RestoreProgress
		: Form
	{
		#region functions
        /// <summary>
        /// Runs a non-split decrypt batch, then a split decrypt batch. Each is gated by its own
        /// completion flag, so one pass can still run while the other is busy. The non-split batch
        /// runs synchronously on the caller's thread.
        /// </summary>
        private void Parallel_Decrypt()
		{
			try
			{
				// Each branch that fills SplitItems sets this again: true means the base (bs*)
				// side of the item is split, false means the item itself is split.
				var bSplitBase = true;
				List<RestoreList> SplitItems = null;
				List<RestoreList> Mc_Items = null;

				Manager.WriteLog("Parallel_Decrypt()...");
				if (Parallel_Dcrp_Completed)
				{
					if (Counters.PATCH_COUNT > 0)
					{
						Manager.WriteLog("MC-DCRP => 1");
						// The patch query asks for patched items whose own stage is 4 or more and
						// whose base is at bsStage 2, with neither side split. Take(100) caps the
						// batch size.
						Mc_Items = cRestoreList.FindAll(item => item.Patch == 2 && item.Stage >= 4 && item.bsStage == 2 && item.Split == false && item.bsSplit == false).Take(100).ToList();
					}

					// The queries are tried in order: patched items, then items with a dependent
					// file, then plain Stage 2 items. Each later query runs only when the earlier
					// one found nothing.
					if (Mc_Items == null || Mc_Items.Count == 0)
					{
						Manager.WriteLog("MC-DCRP => SQL-Diff");
						Mc_Items = cRestoreList.FindAll(item => item.HasDependentFile && item.Stage >= 4 && item.bsStage == 2 && item.Split == false && item.bsSplit == false).Take(100).ToList();
					}

					if (Mc_Items == null || Mc_Items.Count == 0)
					{
						Manager.WriteLog("MC-DCRP => 2");
						// This last fallback picks items still at Stage 2 whose base has reached
						// bsStage 2 or beyond.
						Mc_Items = cRestoreList.FindAll(item => item.Stage == 2 && item.bsStage >= 2 && item.Split == false && item.bsSplit == false).Take(100).ToList();
					}

					if (Mc_Items != null)
					{
						if (Mc_Items.Count > 0)
						{
							Manager.WriteLog("MC-DCRP COUNT => " + Mc_Items.Count + " => " + MULTICORE_MAX_THREAD_COUNT);
							// The flag stays false for the whole synchronous call, so a later call
							// that comes in while this batch is running skips the non-split pass.
							Parallel_Dcrp_Completed = false;
							Decrypt_Routine_Normal(Mc_Items);
						    Parallel_Dcrp_Completed = true;
						}
					}
				}

				Manager.WriteLog("MC-DCRP => 4 => " + Parallel_Dcrp_Completed_Split);
				// The split flag is cleared at once. It goes back to true either at the end of
				// Parallel_Decrypt_Split or right here when no split items are found.
				if (Parallel_Dcrp_Completed_Split)
				{
					Parallel_Dcrp_Completed_Split = false;
					if (Counters.PATCH_COUNT > 0)
					{
						Manager.WriteLog("MC-DCRP(S) => 5");
						// In this query only the base is split, so bSplitBase true tells the
						// worker to decrypt by bsCatID.
						SplitItems = cRestoreList.FindAll(item => item.Patch == 2 && item.Stage >= 4 && item.bsStage == 2 && item.bsSplit == true).Take(100).ToList();
					    bSplitBase = true;
					}

					if (SplitItems == null || SplitItems.Count == 0)
					{
						Manager.WriteLog("MC-DCRP(S) => 6 => ");
					    try
					    {
					        // The fallback takes items that are themselves split and still at
					        // Stage 2. Any exception from the query is swallowed, and SplitItems
					        // then stays as the patch query left it.
					        SplitItems = cRestoreList.FindAll(item => item.Stage == 2 && item.bsStage >= 2 && item.Split == true).Take(100).ToList();
					    }
					    catch {}
					    bSplitBase = false;
					}

					if (SplitItems != null)
					{
						if (SplitItems.Count > 0)
						{
							Manager.WriteLog("MC-DCRP(S) COUNT => " + SplitItems.Count + " => " + "; (Base) - " + bSplitBase);
							// Off the source-code run mode, the batch goes to a new thread with
							// Filters.MAX_STACK_SIZE, and thMain keeps only the latest thread
							// started here or in Parallel_Decompress. Otherwise the batch runs
							// inline.
							if (Manager.RUN_Via_SourceCode == false)
							{
								thMain = new Thread(() =>
								{
									Parallel_Decrypt_Split(SplitItems, bSplitBase);
								}, Filters.MAX_STACK_SIZE);
								thMain.Start();
							}
							else Parallel_Decrypt_Split(SplitItems, bSplitBase);
						}
						else Parallel_Dcrp_Completed_Split = true;
					}
					else Parallel_Dcrp_Completed_Split = true;
				}
			}
			catch (Exception dr)
			{
				Manager.WriteLog("Excp(Parallel_Decrypt) - " + dr.Message, 0);
			}
		}

        /// <summary>
        /// Decrypts the chunks of each item in turn. It uses bsCatID when bBase is true and CatID
        /// otherwise. A failure on one item is logged and the loop moves on to the next.
        /// </summary>
        private void Parallel_Decrypt_Split(List<RestoreList> Items, bool bBase)
        {
            try
            {
	            Manager.WriteLog("Parallel_Decrypt_Split(S) => Start => " + Items.Count + " => " + Parallel_Dcrp_Completed_Split);
                foreach (var Item in Items)
                {
                    try
                    {
                        // OrigSize goes through Convert.ToInt64 and SizeSuffix only to build the
                        // log text. On the base side, bsOrigSize is used instead.
                        var sFileSize = "(" + SizeSuffix(Convert.ToInt64(Item.OrigSize)) + ")";
                        var sFNDisp = "(" + Item.CatID + ") => " + sFileSize;
                        if (bBase)
                        {
                            sFileSize = "(" + SizeSuffix(Convert.ToInt64(Item.bsOrigSize)) + ")";
                            sFNDisp = "(" + Item.CatID + ")(B)(" + Item.bsCatID + ") => " + sFileSize;
                            Manager.WriteLog("Parallel-Decrypt_Split ID => " + sFNDisp);
                            decrypt_Chunks(Item.bsCatID, bBase);
                        }
                        else
                        {
                            Manager.WriteLog("Parallel-Decrypt_Split ID => " + sFNDisp);
                            decrypt_Chunks(Item.CatID, bBase);
                        }
                    }
                    catch (Exception dr)
                    {
                        Manager.WriteLog("Excp(Parallel_Decrypt_Split) - " + dr.Message);
                    }
                }
            }
            catch (Exception dr)
            {
                Manager.WriteLog("Excp(Parallel_Decrypt_Split) - " + dr.Message);
            }
            // This runs after either catch block too. So once the method returns, Parallel_Decrypt
            // can start the next split batch.
            Parallel_Dcrp_Completed_Split = true;
            Manager.WriteLog("Parallel_Decrypt_Split(S) => End => " + Parallel_Dcrp_Completed_Split);
        }

        /// <summary>
        /// Works like the split pass of Parallel_Decrypt, one stage further on, and has no
        /// non-split pass. Patched items need Stage 6 and bsStage 4 with a split base. The fallback
        /// takes items that are split themselves, at Stage 4 with bsStage 4 or above.
        /// </summary>
        private void Parallel_Decompress()
		{
			try
			{
				var bSplitBase = true;
				List<RestoreList> Split_Items = null;
				if (Parallel_Dcmp_Completed_Split)
				{
				    // The flag is cleared before the search. It is set back to true further down
				    // when nothing is found, or by Parallel_Decompress_Split when the batch ends.
				    Parallel_Dcmp_Completed_Split = false;
					if (Counters.PATCH_COUNT > 0)
					{
						Manager.WriteLog("MC-DCMP(S) => 4");
						Split_Items = cRestoreList.FindAll(item => item.Patch == 2 && item.Stage == 6 && item.bsStage == 4 && item.bsSplit == true).Take(100).ToList();
                        bSplitBase = true;
					}

					if (Split_Items == null || Split_Items.Count == 0)
					{
						Manager.WriteLog("MC-DCMP(S) => 5");
						Split_Items = cRestoreList.FindAll(item => item.Stage == 4 && item.bsStage >= 4 && item.Split == true).Take(100).ToList();
                        bSplitBase = false;
					}

					if (Split_Items != null && Split_Items.Count > 0)
					{
						Manager.WriteLog("MC-DCMP(S) COUNT => " + Split_Items.Count);
						// The threading choice is the same as in Parallel_Decrypt: a new thMain
						// thread, or an inline call in source-code run mode.
						if (Manager.RUN_Via_SourceCode == false)
						{
							thMain = new Thread(() =>
							{
								Parallel_Decompress_Split(Split_Items, bSplitBase);
							}, Filters.MAX_STACK_SIZE);
							thMain.Start();
						}
						else Parallel_Decompress_Split(Split_Items, bSplitBase);
					}
					else Parallel_Dcmp_Completed_Split = true;
				}
			}
			catch (Exception dr)
			{
				Manager.WriteLog("Excp(Parallel_Decompress) - " + dr.Message);
			}
		}

		/// <summary>
		/// Passes each item and the bBase flag to Decompress_File. Per-item exceptions are logged
		/// and the loop continues, and Parallel_Dcmp_Completed_Split is set back to true at the
		/// end.
		/// </summary>
		private void Parallel_Decompress_Split(List<RestoreList> Items, bool bBase)
		{
			try
			{
				Manager.WriteLog("calling Parallel_Decompress_Split() => " + Items.Count);
				foreach (var Item in Items)
				{
				    try
				    {
				        var sFileSize = "(" + SizeSuffix(Convert.ToInt64(Item.OrigSize)) + ")";
				        var sFNDisp = "(" + Item.CatID + ") => " + sFileSize;
				        if (bBase)
				        {
				            sFileSize = "(" + SizeSuffix(Convert.ToInt64(Item.bsOrigSize)) + ")";
				            sFNDisp = "(" + Item.CatID + ")(B)(" + Item.bsCatID + ") => " + sFileSize;
				        }

				        Manager.WriteLog("Parallel-Decompress_Split ID => " + sFNDisp);
				        // While another decompression is in progress, the item is skipped. This
				        // method does not change the item's stage, so a later Parallel_Decompress
				        // call can select it again.
				        if (!Counters.DecompressionInProgress)
				        {
				            Manager.WriteLog("Stage => " + Item.Stage);
				            if (bBase == true) Decompress_File(Item, bBase);
				            else Decompress_File(Item, bBase);
				        }
				    }
				    catch (Exception dr)
				    {
				        Manager.WriteLog("Excp(Parallel_Decompress_Split) - " + dr.Message);
				    }
				}
			}
			catch (Exception dr)
			{
				Manager.WriteLog("Excp(Parallel_Decompress_Split) - " + dr.Message);
			}
			Parallel_Dcmp_Completed_Split = true;
		}

		/// <summary>
		/// Finalizes one item. Non-patched items at Stage 6 are first moved to 8. Stage 8 items are
		/// joined as a split set or placed as a file. Items above Stage 9 other than 12 only get
		/// their records and source file cleaned up.
		/// </summary>
		private void Parallel_Update_Items(RestoreList update_Item)
		{
			try
			{
				Manager.WriteLog("CALLING Parallel_Update_Items()...");
				// Patched items (Patch 2) are not moved here, so they reach Stage 8 only by some
				// other route.
				if (update_Item.Patch != 2)
				{
					if (update_Item.Stage == 6) update_Item.Stage = 8;
				}
				var sFNDisp = "(" + update_Item.CatID + ") => [S:" + update_Item.Stage + "] => " + update_Item.OrigName;
				Manager.WriteLog("=> PUI => [" + update_Item.Stage + "] => " + sFNDisp, 3);
				// DB_UPDATE_DONE becomes true again only where a Delete_Data task is known to have
				// completed.
				update_Item.DB_UPDATE_DONE = false;
				if (update_Item.Stage == 8)
				{
					// A positive BBCatID ties this item to a set of items that share it and are
					// joined by Unite_RSplitFile.
					if (update_Item.BBCatID > 0)
					{
						long lngBBCatID = update_Item.BBCatID;
						Manager.WriteLog("=> PUI => RS => " + sFNDisp + " => BBCatID => " + lngBBCatID, 3);

                        try
                        {
                            // Records an .exe original name, compared case-insensitively, so that
                            // it can be found and deleted after the set is joined.
                            if(update_Item.OrigName.ToLower().EndsWith(".exe")) update_Item.RSExeFile = update_Item.OrigName;
                        }
                        catch { }

						// The set is joined only when this item is the last member still below
						// Stage 12. For example, in a set of three with two already at 12, the
						// count is 1. With a count of 2 or more, control falls through to the
						// single-file handling below.
						if (cRestoreList.Count(item => item.Stage < 12 && item.BBCatID == lngBBCatID) == 1)
						{
							// Only one join runs at a time, through this global flag. If it is
							// busy, the item stays at Stage 8 and is tried again on a later call.
							if (Filters.RS_UNITE_IN_PROGRESS == false)
							{
								Filters.RS_UNITE_IN_PROGRESS = true;
								Manager.WriteLog("=> PUI => RS => " + sFNDisp + " => Unite Start => " + lngBBCatID, 3);

								if (Unite_RSplitFile(lngBBCatID, update_Item.DCMP_DEST))
								{
                                    try
                                    {
                                        // If no member has an RSExeFile, oRS is null, the
                                        // exception is swallowed, and the delete is skipped.
                                        var oRS = cRestoreList.FirstOrDefault(obj => obj.BBCatID == update_Item.BBCatID && obj.RSExeFile != "" );
                                        Manager.WriteLog("RS => RSExeFile - " + oRS.RSExeFile, 3);

                                        if (Delimon.Win32.IO.File.Exists(oRS.RSExeFile))
                                        {
                                                Manager.WriteLog("RS => " + sFNDisp + " => DELE - " + oRS.RSExeFile, 3);
                                                Delimon.Win32.IO.File.Delete(oRS.RSExeFile);
                                        }
                                    }
                                    catch { }

									var task = Delete_Data(update_Item, 12);
									// The task is waited on, so the united set leaves Stage 8
									// for 12 and is not united again on a later call.
									task.Wait();
									if (task.IsCompleted)
									{
										update_Item.Stage = 12;
										update_Item.DB_UPDATE_DONE = true;
									}
									Filters.RS_UNITE_IN_PROGRESS = false;
								}
								else
								{
									// On failure the item keeps its stage, and the data is cleared
									// with that stage through Delete_Data, whose task is not
									// waited on. RS_UNITE_FAILED marks the set, and the flag is
									// released so another join can run.
									update_Item.Exception = "Unite Failed.";
									Manager.WriteLog("=> RSplit Unite failed - " + sFNDisp, 0);
									var task = Delete_Data(update_Item, update_Item.Stage);
									update_Item.RS_UNITE_FAILED = true;
									Filters.RS_UNITE_IN_PROGRESS = false;
								}
							}
							else
							{
								Manager.WriteLog("=> PUI => RS => " + sFNDisp + " => RS_UNITE_IN_PROGRESS => " + Filters.RS_UNITE_IN_PROGRESS, 3);
							}
							// This return happens whether the join succeeded, failed or was
							// skipped as busy. It keeps the set's last item out of the single-file
							// path.
							return;
						}
					}

					// Only items with an empty Plugin get a file check here. On the Stage 8 path,
					// items with a plugin are left unchanged.
					if (string.IsNullOrEmpty(update_Item.Plugin.Trim()))
					{
						Manager.WriteLog("=> PUI => DB => " + sFNDisp, 3);
						Manager.WriteLog("=> ISS => DB => " + update_Item.DCMP_DEST, 3);
						// If the decompressed file exists, it is placed and the item goes to Stage
						// 12. If not, the retry branch below handles it.
						if (Delimon.Win32.IO.File.Exists(update_Item.DCMP_DEST))
						{
							Manager.WriteLog("=> ISS => Exist => " + sFNDisp);
							update_Item.DECOMPESS_FAILED = false;						
                            try
                            {
                                // Placement only happens when the decompressed path contains
                                // StoreName. In every case the item still goes on to Stage 12.
                                if (update_Item.DCMP_DEST.Contains(update_Item.StoreName))
                                {
                                    //- validate LongPath
                                    if (update_Item.LPathID > 0 || update_Item.DestPathTooLong)
                                    {
                                        // Substring(2) drops the first two characters of OrigName,
                                        // for example "C:\Data\a.txt" becomes "\Data\a.txt" before
                                        // Restore_Location is prepended.
                                        var sDestination = "";
                                        if (!string.IsNullOrEmpty(Filters.Restore_Location) && Filters.Original_Location == false)
                                            sDestination = Filters.Restore_Location + update_Item.OrigName.Substring(2);
                                        else
                                            sDestination = update_Item.OrigName;

                                        Manager.WriteLog("=> ISS => LP => " + sDestination);
                                        try
                                        {
                                            var sDestinationDir = Path.GetDirectoryName(sDestination);
                                            if (!Directory.Exists(sDestinationDir))
                                            {
                                                Manager.WriteLog("=> ISS => LP-1");
                                                check_Directory_Exist(sDestinationDir);
                                            }

                                            // Any old file at the destination is deleted first.
                                            // The copy only happens when the directory exists, and
                                            // Status 11 is set only if the destination exists
                                            // afterwards. The decompressed file stays where it is.
                                            if (File.Exists(sDestination))
                                            {
                                                Manager.WriteLog("DELE -  " + sDestination);
                                                File.Delete(sDestination);
                                            }

                                            if (Directory.Exists(sDestinationDir))
                                            {
                                                File.Copy(update_Item.DCMP_DEST, sDestination, true);
                                            }
                                            Manager.WriteLog("=> ISS => LP-2");

                                            if (!File.Exists(sDestination))
                                                Manager.WriteLog("=> ISS => LP-Not Restored : " + sDestination);
                                            else
                                            {
                                                Manager.WriteLog("=> ISS => LP-Restored : " + sDestination);
                                                update_Item.Status = 11;
                                            }

                                        }
                                        catch (Exception)
                                        {
                                            // Even if placement fails here, the item still moves
                                            // to Stage 12 below, and this flag and the Exception
                                            // text record the failure.
                                            update_Item.LONGPATH_RESTORE_FAILED = true;
                                            update_Item.Exception = "Longpath restore failed";
                                        }
                                    }
                                    else
                                    {
                                        // Takes the text after the last backslash, or the whole
                                        // name when there is none, since -1 + 1 is 0. After
                                        // UnicodeToAscii, each character Windows forbids in a file
                                        // name becomes "_", so "a:b?.txt" turns into "a_b_.txt".
                                        var sUnicodeTemp = update_Item.OrigName.Substring(update_Item.OrigName.LastIndexOf("\\", StringComparison.Ordinal) + 1);
                                        sUnicodeTemp = UnicodeToAscii(sUnicodeTemp);
                                        try
                                        {
                                            sUnicodeTemp = sUnicodeTemp.Replace("\\", "_");
                                            sUnicodeTemp = sUnicodeTemp.Replace("/", "_");
                                            sUnicodeTemp = sUnicodeTemp.Replace(":", "_");
                                            sUnicodeTemp = sUnicodeTemp.Replace("?", "_");
                                            sUnicodeTemp = sUnicodeTemp.Replace("*", "_");
                                            sUnicodeTemp = sUnicodeTemp.Replace("\"", "_");
                                            sUnicodeTemp = sUnicodeTemp.Replace("<", "_");
                                            sUnicodeTemp = sUnicodeTemp.Replace(">", "_");
                                            sUnicodeTemp = sUnicodeTemp.Replace("|", "_");
                                        }
                                        catch { }

                                        var sFileName1 = AppendBS(Path.GetDirectoryName(update_Item.DCMP_DEST)) + sUnicodeTemp;
                                        try
                                        {
                                            var FileDir = Path.GetDirectoryName(update_Item.DCMP_DEST);
                                            if (!Directory.Exists(FileDir))
                                            {
                                                Manager.WriteLog("=> ISS => UC-1");
                                                check_Directory_Exist(FileDir);
                                            }

                                            if (File.Exists(sFileName1))
                                            {
                                                Manager.WriteLog("DELE -  " + sFileName1);
                                                File.Delete(sFileName1);
                                            }

                                            // The decompressed file is renamed in its own
                                            // directory, so it is no longer at its old DCMP_DEST
                                            // path.
                                            File.Move(update_Item.DCMP_DEST, sFileName1);

                                            if (!File.Exists(sFileName1))
                                                Manager.WriteLog("=> ISS => UC-Not Restored : " + sFileName1);
                                            else
                                            {
                                                Manager.WriteLog("=> ISS => UC-Restored : " + sFileName1);
                                                update_Item.Status = 11;
                                            }

                                        }
                                        catch (Exception dr)
                                        {
                                            update_Item.LONGPATH_RESTORE_FAILED = true;
                                            update_Item.Exception = "Unicode restore failed";
                                            Manager.WriteLog("Excp(Unicode) - " + dr.Message, 0);
                                        }
                                    }
                                }
                            }
                            catch { }

							// Delete_Data is waited on, and the RTEMP totals are written only in
							// the retry routine or when fewer than 5000 files are selected. For
							// example, 4999 files does this, and 5000 only sets Stage 12.
							if (Counters.RETRY_FAILED_ROUTINE || Counters.Files_Selected < 5000)
							{
								var task = Delete_Data(update_Item, 12);
							    task.Wait();
							    try
							    {
							        // The stage is set before counting, so both the count and the
							        // OrigSize sum include this item.
							        update_Item.Stage = 12;
							        var intCount = cRestoreList.Count(item => item.Stage == 12);
							        if (intCount > 0)
							        {
							            var fReStoreSize = cRestoreList.Where(item => item.Stage == 12).Sum(item => item.OrigSize);
							            // Single quotes in the database and table names are
							            // doubled so they stay inside the SQL string literals.
							            var sQuery = "UPDATE RBBACKUP.dbo.RTEMP SET  [RestoredCount] = " + intCount + ", [RestoredSize] = " + fReStoreSize + " WHERE [DBName] = '" + (CurrentDBName ?? "").Replace("'", "''") + "' AND [TableName] = '" + (CurrentDBTableName ?? "").Replace("'", "''") + "'";
							            Manager.WriteLog("sQuery : " + sQuery);
							            iCount = set_Data(sQuery);
							        }
							    }
							    catch(Exception dr)
							    {
							        Manager.WriteLog("Excp(FailedUpdate) - " + dr.Message, 0);
							    }
							}
							else update_Item.Stage = 12;

							Update_Progress();
						}
						else
						{
							Manager.WriteLog("=> ISS => Not Exist => " + sFNDisp);
							// On the first miss, the item goes back to Stage 2 to be decrypted
							// again, and items with Patch below 2 also get bsStage 6. On a second
							// miss, it is marked as missing and set to Stage 5.
							if (update_Item.Retry == false)
							{
								update_Item.Retry = true;
								update_Item.Stage = 2;
                                if (update_Item.Patch < 2)
                                    update_Item.bsStage = 6;
							}
							else
							{
								Manager.WriteLog("=> PUI => FNE => " + sFNDisp + " => " + update_Item.DCMP_DEST, 3);
								update_Item.DECOMPESSED_FILE_NOT_EXIST = true;
							    update_Item.Stage = 5;
							    try
							    {
							        if (Counters.RETRY_FAILED_ROUTINE)
							        {
							            // In the retry routine, each CatID and name pair is listed
							            // once, and repeat misses only increase that entry's
							            // Duplicate count.
							            if (!lstDCMP_FNE.Any(x => x.CatID == update_Item.CatID && x.Filename == update_Item.OrigName))
							                lstDCMP_FNE.Add(new FinalList(update_Item.CatID, update_Item.OrigName));
							            else
							            {
							                var fnew = lstDCMP_FNE.FirstOrDefault(x => x.CatID == update_Item.CatID && x.Filename == update_Item.OrigName);
							                if (fnew != null) fnew.Duplicate += 1;
							            }
							        }
							    }
							    catch {}
							}
						}
					}
				}
				else
				{
					if (update_Item.Stage > 9)
					{
						Manager.WriteLog("=> PUI => DB => " + sFNDisp, 3);
						if (update_Item.Stage != 12)
						{
						    try
						    {
						        // Single throws when there are zero or several matches, and the
						        // catch swallows that, so an entry is removed only when exactly
						        // one matches.
						        var f = lstRestored.Single(r => r.CatID == update_Item.CatID);
                                if (f != null) lstRestored.Remove(f);
						    }
						    catch {}
							
							if (Counters.RETRY_FAILED_ROUTINE || Counters.Files_Selected < 5000)
							{
								var task = Delete_Data(update_Item, 12);
								// Stage 12 is only set when the delete task has already
								// completed. Otherwise the item returns here on a later call.
								if (task.IsCompleted)
								{
									update_Item.Stage = 12;
									update_Item.DB_UPDATE_DONE = true;
								}
							}
							else update_Item.Stage = 12;

							// The progress display is refreshed on every call that reaches this
							// point, even while Stage 12 is still waiting on the delete task.
							Update_Progress();

							// The decompression source file is deleted on each such call, whether
							// or not the item has reached Stage 12 yet.
							if (string.IsNullOrEmpty(update_Item.DCMP_SOURCE) == false)
							{
								if (Delimon.Win32.IO.File.Exists(update_Item.DCMP_SOURCE))
								{
									try
									{
										Manager.WriteLog("DELETING : " + update_Item.DCMP_SOURCE);
										Delimon.Win32.IO.File.Delete(update_Item.DCMP_SOURCE);
									}
									catch { }
								}
							}
						}
					}
				}
			}
			catch (StackOverflowException)
			{
				Manager.WriteLog("Excp(SOE)(PUI)");
			}
			catch (OutOfMemoryException)
			{
				Manager.WriteLog("Excp(OME)(PUI)");
			}
			catch (Exception dr)
			{
				Manager.WriteLog("Excp(Parallel_Update_Items) - " + dr.Message, 0);
			}
		}
	    #endregion
	}
}
