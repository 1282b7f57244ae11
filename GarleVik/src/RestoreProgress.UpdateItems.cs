/*
 * Finishes restore items on a WinForms restore progress form. It moves decompressed files to their
 * final place, writes each item's restore status to SQL Server and flags items that failed.
 * Parallel_Update_Items_Normal moves a batch of RestoreList entries through stage numbers: 6 to 8
 * to 12, or back to 2 or on to 5 when the decompressed file is missing. Along the way it joins
 * split files once their last part arrives, copies long-path files and renames Unicode-named ones.
 * Delete_Data and Delete_Data_Last write an RSTATUS of 12 or more to the current table in a
 * transaction, and Update_Success_RStatus writes every Stage 12 item not yet marked done, while
 * Parallel_Update_Failed passes failed items to Parallel_Failed_Items ten at a time. All of them
 * read and change the shared cRestoreList and the Counters and Filters flags, and they report
 * through Manager.WriteLog and Update_Progress.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using Win32 = Delimon.Win32.IO;
namespace GarleVik
{
    public partial class RestoreProgress : Form
    {
        /// <summary>
        /// Handles one batch and picks the work from each item's Stage. Stage 8 items get their
        /// decompressed file placed, or their split parts joined. Items above Stage 9 other than 12
        /// get only their final database write, and all other stages are left alone. Each item runs
        /// in its own try, so an exception on one item is swallowed and the loop moves on, but the
        /// returns in the split-file branch leave the method and end the whole batch.
        /// </summary>
        private void Parallel_Update_Items_Normal(List<RestoreList> DCMP_Items)
        {
            try
            {
                foreach (RestoreList update_Item in DCMP_Items)
                {
                    try
                    {
                        Manager.WriteLog("CALLING Parallel_Update_Items_Normal()...");
                        // A Patch value of 2 keeps a Stage 6 item at 6, so the rest of this method
                        // does nothing for it; any other Patch value moves Stage 6 straight to 8.
                        if (update_Item.Patch != 2)
                            if (update_Item.Stage == 6)
                                update_Item.Stage = 8;
                        // sItem labels every log line for this item as (CatID) => [S:stage] =>
                        // name, using the stage after the 6-to-8 step above.
                        string sItem = "(" + update_Item.CatID + ") => [S:" + update_Item.Stage + "] => " + update_Item.OrigName;
                        Manager.WriteLog("=> PN => [" + update_Item.Stage + "] => " + sItem, 3);
                        // Cleared for every item on entry; only the split-join and the above-9
                        // database branches set it back to true, and Update_Success_RStatus treats
                        // a Stage 12 item with this still false as needing its RSTATUS write.
                        update_Item.DB_UPDATE_DONE = false;
                        if (update_Item.Stage == 8)
                        {
                            // Items sharing a positive BBCatID are parts that Unite_RSplitFile
                            // joins into one file.
                            if (update_Item.BBCatID > 0)
                            {
                                long lngBBCatID = update_Item.BBCatID;
                                Manager.WriteLog("=> PN => RS => " + sItem + " => BBCatID => " + lngBBCatID, 3);
                                try
                                {
                                    // Remembers the part whose original name ends in .exe,
                                    // compared in lower case, so the lookup after a successful
                                    // join can find and delete that file; a null OrigName ends in
                                    // the empty catch.
                                    if (update_Item.OrigName.ToLower().EndsWith(".exe"))
                                        update_Item.RSExeFile = update_Item.OrigName;
                                }
                                catch { }
                                // The join runs only when this is the last part of the group still
                                // below Stage 12. With three parts of BBCatID 40, two of them
                                // already at 12, the count is 1 and the join starts. While other
                                // parts remain the count is above 1, and the item falls through to
                                // the normal placement below.
                                if (cRestoreList.Count(item => item.Stage < 12 && item.BBCatID == lngBBCatID) == 1)
                                {
                                    // RS_UNITE_IN_PROGRESS is shared, so only one join runs at a
                                    // time; it is set before Unite_RSplitFile and cleared on both
                                    // the success and the failure path.
                                    if (!Filters.RS_UNITE_IN_PROGRESS)
                                    {
                                        Filters.RS_UNITE_IN_PROGRESS = true;
                                        Manager.WriteLog("=> PN => RS => " + sItem + " => Unite Start => " + lngBBCatID, 3);
                                        if (Unite_RSplitFile(lngBBCatID, update_Item.DCMP_DEST))
                                        {
                                            try
                                            {
                                                // Picks the first part of the group whose RSExeFile
                                                // is not the empty string and deletes that file
                                                // after the join. If no part matches, bs is null and
                                                // the exception from reading it is caught here, so
                                                // the join result still stands.
                                                RestoreList bs = cRestoreList.FirstOrDefault(obj => obj.BBCatID == update_Item.BBCatID && obj.RSExeFile != "");
                                                Manager.WriteLog("RS => RSExeFile - " + bs.RSExeFile, 3);
                                                if (Win32.File.Exists(bs.RSExeFile))
                                                {
                                                    Manager.WriteLog("RS => " + sItem + " => DELE - " + bs.RSExeFile, 3);
                                                    Win32.File.Delete(bs.RSExeFile);
                                                }
                                            }
                                            catch { }
                                            // Writes RSTATUS 12 and blocks until the task ends;
                                            // Stage and DB_UPDATE_DONE change only after the wait,
                                            // and the return below ends the whole batch, not just
                                            // this item.
                                            Task ex = Delete_Data(update_Item, 12);
                                            ex.Wait();
                                            if (ex.IsCompleted)
                                            {
                                                update_Item.Stage = 12;
                                                update_Item.DB_UPDATE_DONE = true;
                                            }
                                            Filters.RS_UNITE_IN_PROGRESS = false;
                                            return;
                                        }
                                        else
                                        {
                                            // A failed join leaves the item at Stage 8 with
                                            // RS_UNITE_FAILED set, which Parallel_Update_Failed
                                            // selects later; Stage 8 is below 12, so this
                                            // Delete_Data call returns without any query.
                                            update_Item.Exception = "Unite Failed.";
                                            Manager.WriteLog("=> RSplit Unite failed - " + sItem, 0);
                                            Task ex = Delete_Data(update_Item, update_Item.Stage);
                                            update_Item.RS_UNITE_FAILED = true;
                                            Filters.RS_UNITE_IN_PROGRESS = false;
                                            return;
                                        }
                                    }
                                    else
                                        Manager.WriteLog("=> PN => RS => " + sItem + " => RS_UNITE_IN_PROGRESS => " + Filters.RS_UNITE_IN_PROGRESS.ToString(), 3);
                                    // Reached only when another join is already running: the item
                                    // keeps Stage 8 and the method returns, ending this batch.
                                    return;
                                }
                                
                            }

                            // Only items whose trimmed Plugin value is empty are placed here;
                            // Stage 8 items with a plugin get no handling in this method.
                            if (string.IsNullOrEmpty(update_Item.Plugin.Trim()))
                            {
                                Manager.WriteLog("=> PN => DB => " + sItem, 3);
                                Manager.WriteLog("=> PN => DB => " + update_Item.DCMP_DEST, 3);
                                #region FILE Exist Check

                                // Set when placement failed, or was settled in the exception path,
                                // so the item skips the Stage 12 update below and keeps its
                                // current Stage.
                                bool bSkipItem = false;
                                bool bExist = Win32.File.Exists(update_Item.DCMP_DEST);
                                int iExistChkCount = 0;
                                // Waits for the decompressed file in 10-second steps. Each miss
                                // adds one, so three misses in a row (about 30 seconds) end the
                                // loop with bExist false. A hit resets the count to 0 and
                                // re-checks, and the loop ends as soon as that re-check sees the
                                // file.
                                while (!bExist && iExistChkCount < 3)
                                {
                                    bool bFound = false;
                                    try
                                    {
                                        Do_While_Delay(10000);
                                        bFound = Win32.File.Exists(update_Item.DCMP_DEST);
                                    }
                                    catch { }
                                    if (bFound)
                                    {
                                        iExistChkCount = 0;
                                        bExist = Win32.File.Exists(update_Item.DCMP_DEST);
                                    }
                                    else
                                        iExistChkCount += 1;
                                }

                                if (bExist)
                                {
                                    Manager.WriteLog("=> PN => Exist => " + sItem);
                                    // The file is present, so any earlier decompress-failure flag
                                    // is cleared before placement.
                                    update_Item.DECOMPESS_FAILED = false;
                                    try
                                    {
                                        #region Long Path & Unicode Restore
                                        // Placement runs only when the decompressed path contains
                                        // the item's StoreName; otherwise the file stays where it
                                        // is and the item goes straight to the database update.
                                        if (update_Item.DCMP_DEST.Contains(update_Item.StoreName))
                                        {
                                            Manager.WriteLog("LPathID: " + update_Item.LPathID + "; DestPathTooLong: " + update_Item.DestPathTooLong);
                                            // Long-path items are copied to their restore target;
                                            // other items under the store go to the Unicode rename
                                            // branch below.
                                            if (update_Item.LPathID > 0 || update_Item.DestPathTooLong)
                                            {
                                                string sDestionation = "";
                                                // With a custom Restore_Location and
                                                // Original_Location off, the first two characters of
                                                // OrigName are dropped and the rest appended:
                                                // OrigName C:\Data\a.txt with Restore_Location
                                                // D:\Out gives D:\Out\Data\a.txt. Otherwise the file
                                                // goes back to OrigName itself.
                                                if (!string.IsNullOrEmpty(Filters.Restore_Location) && !Filters.Original_Location)
                                                    sDestionation = Filters.Restore_Location + update_Item.OrigName.Substring(2);
                                                else
                                                    sDestionation = update_Item.OrigName;
                                                Manager.WriteLog("=> PN => LP => " + sDestionation);
                                                // Allows up to two retries, three attempts in all,
                                                // after a file-in-use error; every other outcome
                                                // leaves bLPRetry false and ends the loop.
                                                int iLPRetryCount = 0;
                                                bool bLPRetry = true;
                                                while (bLPRetry)
                                                {
                                                    bLPRetry = false;
                                                    try
                                                    {
                                                        string sDirPath = Win32.Path.GetDirectoryName(sDestionation);
                                                        Manager.WriteLog("=> PN => LP => sDirPath => " + sDirPath);
                                                        try
                                                        {
                                                            // Joining the root and the original path can double
                                                            // a separator. Every "\\" is collapsed, but a
                                                            // leading UNC "\\" is kept.
                                                            sDirPath = (sDirPath.StartsWith(@"\\") ? @"\" : "") + sDirPath.Replace(@"\\", @"\");
                                                            // The same rule applies to the full path:
                                                            // \\srv\x\\a.txt becomes \srv\x\a.txt after Replace,
                                                            // then \\srv\x\a.txt once the prefix is added back.
                                                            sDestionation = (sDestionation.StartsWith(@"\\") ? @"\" : "") + sDestionation.Replace(@"\\", @"\");
                                                            Manager.WriteLog("=> PN => LP => sDestPath => " + sDestionation);
                                                        }
                                                        catch { }

                                                        // Creates the missing target folder through
                                                        // check_Directory_Exist; if the folder still does
                                                        // not exist, the copy is skipped and the existence
                                                        // check below reports the miss.
                                                        if (!Win32.Directory.Exists(sDirPath))
                                                        {
                                                            Manager.WriteLog("=> PN => LP-1");
                                                            check_Directory_Exist(sDirPath);
                                                        }

                                                        // The old target is removed before the copy; if it
                                                        // is locked, the exception goes to the catch below,
                                                        // where file-in-use errors are retried.
                                                        if (Win32.File.Exists(sDestionation))
                                                        {
                                                            Manager.WriteLog("DELE -  " + sDestionation);
                                                            Win32.File.Delete(sDestionation);
                                                        }

                                                        if (Win32.Directory.Exists(sDirPath))
                                                        {
                                                            Win32.File.Copy(update_Item.DCMP_DEST, sDestionation, true);
                                                        }
                                                        Manager.WriteLog("=> PN => LP-2");
                                                        // For disk, server, web and server-all restore
                                                        // types, a missing target is only logged and
                                                        // bSkipItem stays false, so the item still reaches
                                                        // Stage 12 below; other types record a long-path
                                                        // failure and skip the item.
                                                        if (!Win32.File.Exists(sDestionation))
                                                        {
                                                            Manager.WriteLog("=> PN => LP-Not Restored : " + sDestionation);
                                                            if (Filters.RTYPE_DISK || Filters.RTYPE_SERVER || Filters.RTYPE_WEB || Filters.RTYPE_SERVER_RALL)
                                                            {
                                                            }
                                                            else
                                                            {
                                                                update_Item.LONGPATH_RESTORE_FAILED = true;
                                                                update_Item.Exception = "Longpath restore failed";
                                                                bSkipItem = true;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Status 12 is set, but Stage is still 8, so
                                                            // Update_Success_RStatus, which selects by Stage,
                                                            // writes only items that reached Stage 12 earlier.
                                                            // The temporary decompressed file is deleted only
                                                            // after the target is confirmed.
                                                            Manager.WriteLog("=> PN => LP-Restored : " + sDestionation);
                                                            update_Item.Status = 12;
                                                            Update_Success_RStatus();
                                                            Manager.WriteLog("DELE -  " + update_Item.DCMP_DEST);
                                                            Win32.File.Delete(update_Item.DCMP_DEST);
                                                        }
                                                    }
                                                    catch (Exception xp)
                                                    {
                                                        Manager.WriteLog("=> ISS => Excp(LP) - " + xp.Message.ToString(), 0);
                                                        if (xp.Message.Contains("The process cannot access the file"))
                                                        {
                                                            // A file-in-use message gets up to two 3-second
                                                            // retries. Once they are used up, the result depends
                                                            // on whether the target exists now.
                                                            if (iLPRetryCount < 2)
                                                            {
                                                                iLPRetryCount += 1;
                                                                Do_While_Delay(3000);
                                                                Manager.WriteLog("=> ISS => LP-Retry : " + sDestionation);
                                                                bLPRetry = true;
                                                            }
                                                            else
                                                            {
                                                                // For the four listed restore types, a target that
                                                                // exists counts as restored and the decompressed
                                                                // file is kept; other types delete it on success or
                                                                // record a long-path failure. In every case
                                                                // bSkipItem is set, so no Stage 12 update follows in
                                                                // this call.
                                                                if (Filters.RTYPE_DISK || Filters.RTYPE_SERVER || Filters.RTYPE_WEB || Filters.RTYPE_SERVER_RALL)
                                                                {
                                                                    if (Win32.File.Exists(sDestionation))
                                                                    {
                                                                        Manager.WriteLog("=> ISS => LP-Restored : " + sDestionation);
                                                                        update_Item.Status = 12;
                                                                        Update_Success_RStatus();
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    if (Win32.File.Exists(sDestionation))
                                                                    {
                                                                        Manager.WriteLog("=> ISS => LP-Restored : " + sDestionation);
                                                                        update_Item.Status = 12;
                                                                        Update_Success_RStatus();
                                                                        Manager.WriteLog("DELE -  " + update_Item.DCMP_DEST);
                                                                        Win32.File.Delete(update_Item.DCMP_DEST);
                                                                    }
                                                                    else
                                                                    {
                                                                        update_Item.LONGPATH_RESTORE_FAILED = true;
                                                                        update_Item.Exception = "Longpath restore failed";
                                                                    }
                                                                }
                                                                bSkipItem = true;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Any exception other than file-in-use gets the same
                                                            // outcome rules as the exhausted-retry case, with no
                                                            // retry.
                                                            if (Filters.RTYPE_DISK || Filters.RTYPE_SERVER || Filters.RTYPE_WEB || Filters.RTYPE_SERVER_RALL)
                                                            {
                                                                if (Win32.File.Exists(sDestionation))
                                                                {
                                                                    Manager.WriteLog("=> ISS => LP-Restored : " + sDestionation);
                                                                    update_Item.Status = 12;
                                                                    Update_Success_RStatus();
                                                                }
                                                            }
                                                            else
                                                            {
                                                                if (Win32.File.Exists(sDestionation))
                                                                {
                                                                    Manager.WriteLog("=> ISS => LP-Restored : " + sDestionation);
                                                                    update_Item.Status = 12;
                                                                    Update_Success_RStatus();
                                                                    Manager.WriteLog("DELE -  " + update_Item.DCMP_DEST);
                                                                    Win32.File.Delete(update_Item.DCMP_DEST);
                                                                }
                                                                else
                                                                {
                                                                    update_Item.LONGPATH_RESTORE_FAILED = true;
                                                                    update_Item.Exception = "Longpath restore failed";
                                                                }
                                                            }
                                                            bSkipItem = true;
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Unicode branch: the file name after the last
                                                // backslash goes through UnicodeToAscii, then each
                                                // of the nine characters Windows forbids in file
                                                // names becomes an underscore, so a?b:c.txt turns
                                                // into a_b_c.txt.
                                                string sDestFileName = update_Item.OrigName.Substring((update_Item.OrigName.LastIndexOf(@"\") + 1));
                                                sDestFileName = UnicodeToAscii(sDestFileName);
                                                try
                                                {
                                                    sDestFileName = sDestFileName.Replace(@"\", "_");
                                                    sDestFileName = sDestFileName.Replace(@"/", "_");
                                                    sDestFileName = sDestFileName.Replace(@":", "_");
                                                    sDestFileName = sDestFileName.Replace(@"?", "_");
                                                    sDestFileName = sDestFileName.Replace(@"*", "_");
                                                    sDestFileName = sDestFileName.Replace(@"""", "_");
                                                    sDestFileName = sDestFileName.Replace(@"<", "_");
                                                    sDestFileName = sDestFileName.Replace(@">", "_");
                                                    sDestFileName = sDestFileName.Replace(@"|", "_");
                                                }
                                                catch { }
                                                // The renamed file stays in the decompressed file's
                                                // own folder, joined via AppendBS. The file is
                                                // moved, not copied, so DCMP_DEST no longer exists
                                                // after a successful move.
                                                string sDestinationToRestore = AppendBS(Win32.Path.GetDirectoryName(update_Item.DCMP_DEST)) + sDestFileName;
                                                try
                                                {
                                                    string sDirPath = Win32.Path.GetDirectoryName(update_Item.DCMP_DEST);
                                                    if (!Win32.Directory.Exists(sDirPath))
                                                    {
                                                        Manager.WriteLog("=> PN => UC-1");
                                                        check_Directory_Exist(sDirPath);
                                                    }
                                                    if (Win32.File.Exists(sDestinationToRestore))
                                                    {
                                                        Manager.WriteLog("DELE -  " + sDestinationToRestore);
                                                        Win32.File.Delete(sDestinationToRestore);
                                                    }
                                                    // An exception here sets LONGPATH_RESTORE_FAILED
                                                    // with the Unicode message, but bSkipItem stays
                                                    // false, so the item still reaches Stage 12 below.
                                                    Win32.File.Move(update_Item.DCMP_DEST, sDestinationToRestore);
                                                    if (!Win32.File.Exists(sDestinationToRestore))
                                                        Manager.WriteLog("=> PN => UC-Not Restored : " + sDestinationToRestore);
                                                    else
                                                    {
                                                        Manager.WriteLog("=> PN => UC-Restored : " + sDestinationToRestore);
                                                        // Status 11 marks a Unicode rename, where a
                                                        // long-path copy sets 12.
                                                        update_Item.Status = 11;
                                                    }
                                                }
                                                catch (Exception xp)
                                                {
                                                    update_Item.LONGPATH_RESTORE_FAILED = true;
                                                    update_Item.Exception = "Unicode restore failed";
                                                    Manager.WriteLog("Excp(Unicode) - " + xp.Message.ToString(), 0);
                                                }
                                            }
                                        }

                                        #endregion
                                    }
                                    catch { }
                                    if (bSkipItem)
                                        continue;
                                    // The per-item RSTATUS write and the RTEMP totals run only in
                                    // the retry-failed routine or when fewer than 5000 files are
                                    // selected. Larger runs only set Stage 12, which leaves
                                    // DB_UPDATE_DONE false, so Update_Success_RStatus writes the
                                    // item later when USE_MULTICORE is on.
                                    if (Counters.RETRY_FAILED_ROUTINE || Counters.Files_Selected < 5000)
                                    {
                                        Task tkCmp = Delete_Data(update_Item, 12);
                                        tkCmp.Wait();
                                        try
                                        {
                                            update_Item.Stage = 12;
                                            // Totals cover the whole cRestoreList, not this batch:
                                            // three Stage 12 items of sizes 100, 200 and 700 give
                                            // RestoredCount 3 and RestoredSize 1000 for the
                                            // current database and table. Single quotes in the
                                            // names are doubled for the SQL literal.
                                            long cRequired = cRestoreList.Count(item => item.Stage == 12);
                                            if (cRequired > 0)
                                            {
                                                double dbCount = cRestoreList.Where(item => item.Stage == 12).Sum(item => item.OrigSize);
                                                string sSubQuery = "UPDATE RBBACKUP.dbo.RTEMP SET  [RestoredCount] = " + cRequired + ", [RestoredSize] = " + dbCount + " WHERE [DBName] = '" + (CurrentDBName ?? "").Replace("'", "''") + "' AND [TableName] = '" + (CurrentDBTableName ?? "").Replace("'", "''") + "'";
                                                Manager.WriteLog("sQuery : " + sSubQuery);
                                                iCount = set_Data(sSubQuery);
                                            }
                                        }
                                        catch (Exception exS)
                                        {
                                            Manager.WriteLog("Excp(FailedUpdate) - " + exS.Message.ToString(), 0);
                                        }
                                    }
                                    else
                                        update_Item.Stage = 12;
                                    // Progress is refreshed for every item that reaches this
                                    // point, whichever database path was taken.
                                    Update_Progress();
                                }
                                else
                                {
                                    Manager.WriteLog("=> PN => Not Exist => " + sItem, 3);
                                    // On the first miss the item goes back to Stage 2 with Retry
                                    // set, and items with Patch below 2 and no dependent file also
                                    // get bsStage 6. On a second miss it gives up with Stage 5 and
                                    // DECOMPESSED_FILE_NOT_EXIST, which Parallel_Update_Failed
                                    // selects.
                                    if (!update_Item.Retry)
                                    {
                                        update_Item.Retry = true;
                                        update_Item.Stage = 2;
                                        if (update_Item.Patch < 2 && !update_Item.HasDependentFile)
                                            update_Item.bsStage = 6;
                                    }
                                    else
                                    {
                                        Manager.WriteLog("=> PN => FNE => " + sItem + " => " + update_Item.DCMP_DEST, 3);
                                        update_Item.DECOMPESSED_FILE_NOT_EXIST = true;
                                        update_Item.Stage = 5;
                                        try
                                        {
                                            // During the retry-failed routine, each CatID and name
                                            // pair is recorded once in lstDCMP_FNE, and later
                                            // misses of the same pair only raise its Duplicate
                                            // count.
                                            if (Counters.RETRY_FAILED_ROUTINE)
                                            {
                                                if (!lstDCMP_FNE.Any(x => x.CatID == update_Item.CatID && x.Filename == update_Item.OrigName))
                                                    lstDCMP_FNE.Add(new FinalList(update_Item.CatID, update_Item.OrigName));
                                                else
                                                {
                                                    FinalList unique = lstDCMP_FNE.FirstOrDefault(x => x.CatID == update_Item.CatID && x.Filename == update_Item.OrigName);
                                                    if (unique != null)
                                                        unique.Duplicate += 1;
                                                }
                                            }
                                        }
                                        catch { }
                                    }
                                }
                                #endregion
                            }
                        }
                        else
                        {
                            // Items above Stage 9 other than 12 only need their final database
                            // write; Stage 12 items and stages 9 and below, other than 8, are left
                            // untouched.
                            if (update_Item.Stage > 9)
                            {
                                Manager.WriteLog("=> PN => DB => " + sItem, 3);
                                if (update_Item.Stage != 12)
                                {
                                    try
                                    {
                                        // Single throws when no entry, or more than one, has this
                                        // CatID, and the empty catch then leaves lstRestored
                                        // unchanged, so only a lone match is removed.
                                        FinalList lstContain = lstRestored.Single(r => r.CatID == update_Item.CatID);
                                        if (lstContain != null)
                                            lstRestored.Remove(lstContain);
                                    }
                                    catch { }
                                    // Same 5000-file rule as in the placement path, but here
                                    // DB_UPDATE_DONE is set once the wait completes, and no RTEMP
                                    // totals are written.
                                    if (Counters.RETRY_FAILED_ROUTINE || Counters.Files_Selected < 5000)
                                    {
                                        Task tkCmp = Delete_Data(update_Item, 12);
                                        tkCmp.Wait();
                                        if (tkCmp.IsCompleted)
                                        {
                                            update_Item.Stage = 12;
                                            update_Item.DB_UPDATE_DONE = true;
                                        }
                                    }
                                    else
                                        update_Item.Stage = 12;
                                    Update_Progress();
                                    // The source file is deleted only after Stage 12 is set; a
                                    // failed delete is ignored and does not change the item's
                                    // stage.
                                    if (!string.IsNullOrEmpty(update_Item.DCMP_SOURCE) && Win32.File.Exists(update_Item.DCMP_SOURCE))
                                    {
                                        try
                                        {
                                            Manager.WriteLog("DELETING : " + update_Item.DCMP_SOURCE);
                                            Win32.File.Delete(update_Item.DCMP_SOURCE);
                                        }
                                        catch { }
                                    }
                                }
                            }

                        }
                    }
                    catch (Exception) { }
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
            catch (Exception exP)
            {
                Manager.WriteLog("Excp(Parallel_Update_Items) - " + exP.Message.ToString(), 0);
            }
        }
        /// <summary>
        /// Clears the RESTORE and RStatus marks of one CATALOG row and counts the item as done.
        /// Returns true only when the item is in cRestoreList and set_Data returns a positive
        /// value. An unknown CatID returns false at once, without refreshing progress.
        /// </summary>
        private bool Parallel_Reset_Marked_Files(long lngCatID)
        {
            string sQuery = "";
            bool ret = false;
            try
            {
                RestoreList lstItem = cRestoreList.FirstOrDefault(obj => obj.CatID == lngCatID);
                if (lstItem == null)
                    return false;
                Manager.WriteLog("CALLING Parallel_Reset_Marked_Files() - " + lstItem.OrigName, 3);
                sQuery = "UPDATE [CATALOG] SET [RESTORE] = 0, [RStatus] = 0 WHERE [ID] = " + lngCatID +"";
                if (set_Data(sQuery) > 0)
                {
                    Counters.DB_Update_Count += 1;
                    lstItem.Stage = 12;
                    // When RUN_Via_SourceCode is false, the temp database update runs on a new
                    // thread with Filters.MAX_STACK_SIZE, so this method does not wait for it;
                    // otherwise it runs inline. thMain keeps only the most recently started
                    // thread.
                    if (Filters.USE_TEMP_DB)
                    {
                        if (!Manager.RUN_Via_SourceCode)
                        {
                            thMain = new Thread(() => set_Data_TempDB(lngCatID), Filters.MAX_STACK_SIZE);
                            thMain.Start();
                        }
                        else
                            set_Data_TempDB(lngCatID);
                    }
                    ret = true;
                    Manager.WriteLog("RESET DONE(P) - " + lngCatID);
                    Manager.WriteLog("DB_Update_Count - " + Counters.DB_Update_Count);
                    try
                    {
                        // Done counts add the _Overall counter to the Stage 12 items in
                        // cRestoreList: 50 overall plus 4 items at Stage 12 gives 54.
                        Counters.Restore_Done_Count = Counters.Restore_Done_Count_Overall + cRestoreList.Count(item => item.Stage == 12);
                    }
                    catch { }
                    try
                    {
                        // Bytes_Restored follows the same rule with summed OrigSize; a failure in
                        // either total is ignored and leaves the old value.
                        Counters.Bytes_Restored = Counters.Bytes_Restored_Overall + cRestoreList.Where(item => item.Stage == 12).Sum(item => item.OrigSize);
                    }
                    catch { }
                }
                Update_Progress();
            }
            catch (Exception exP)
            {
                Manager.WriteLog("Excp(Parallel_Reset_Marked_Files) - " + exP.Message.ToString(), 0);
            }
            return ret;
        }
        /// <summary>
        /// Collects failed items and passes them to Parallel_Failed_Items. Each call takes at most
        /// 100 items that have RStatus 0 and at least one failure flag. The list is then cut to
        /// items whose DB_UPDATE_DONE is false, so fewer than 100 may run.
        /// </summary>
        private void Parallel_Update_Failed()
        {
            try
            {
                Manager.WriteLog("CALLING Parallel_Update_Failed()...");
                List<RestoreList> lst100Items = cRestoreList.FindAll(
                    item => item.RStatus == 0 && 
                    (item.DOWNLOAD_FAILED || item.bsDOWNLOAD_FAILED || item.DECRYPT_FAILED ||
                    item.bsDECRYPT_FAILED || item.DECOMPESS_FAILED || item.bsDECOMPESS_FAILED || item.BB_APPLYPATCH_FAILED || 
                    item.PLUGIN_RESTORE_FAILED || item.DECOMPESSED_FILE_NOT_EXIST || item.LONGPATH_RESTORE_FAILED || item.RS_UNITE_FAILED)
                    ).Take(100).ToList();
                if (lst100Items != null)
                {
                    if (lst100Items.Count > 0)
                    {
                        Manager.WriteLog("MC-UF => " + lst100Items.Count);
                        lst100Items = lst100Items.FindAll(x => x.DB_UPDATE_DONE == false);
                        Parallel_UpdateFailed_Completed = false;
                        // Up to ten items run at once on thread-pool threads, and Parallel.ForEach
                        // blocks until all have finished. The flag is set false first, so it reads
                        // false while the loop runs and true after a normal finish.
                        Parallel_UpdateFailed_Completed =
                            Parallel.ForEach(lst100Items, new ParallelOptions { MaxDegreeOfParallelism = 10 }, update_Item =>
                            {
                                Parallel_Failed_Items(update_Item);
                            }).IsCompleted;

                    }
                }
                // DoEvents lets the form handle pending messages after the blocking loop, before
                // the progress display is refreshed.
                Application.DoEvents();
                Update_Progress();
            }
            catch (Exception exP)
            {
                Manager.WriteLog("Excp(Parallel_Update) - " + exP.Message.ToString(), 0);
            }
        }
        /// <summary>
        /// Maps one failed item's flags to a status code and passes it to Delete_Data, and does
        /// nothing while Filters.PAUSE_RESTORE is set. The download check stands alone. Decrypt,
        /// decompress, patch (Patch 2 only) and plugin failures are exclusive and checked in that
        /// order, so an item flagged for both decrypt and decompress is sent with 3.
        /// </summary>
        private void Parallel_Failed_Items(RestoreList item_Failed)
        {
            try
            {
                Manager.WriteLog("Calling Parallel_Failed_Items => " + item_Failed.CatID);
                string sQueryTrace = "Failed ID => " + item_Failed.CatID;
                if (item_Failed != null)
                {
                    if (!Filters.PAUSE_RESTORE)
                    {
                        #region If Failed
                        try
                        {
                            if (item_Failed.DOWNLOAD_FAILED || item_Failed.bsDOWNLOAD_FAILED)
                            {
                                Manager.WriteLog("Not exist/Download failed - " + item_Failed.OrigName);
                                // Delete_Data writes only codes of 12 or more, so with 1 here, as
                                // with 3, 5, 7 and 9 below, it returns before any await, and the
                                // task is already complete when IsCompleted is logged.
                                Task dtCmp = Delete_Data(item_Failed, 1);
                                Manager.WriteLog(sQueryTrace + "(1) => " + dtCmp.IsCompleted.ToString());
                            }
                            if (item_Failed.DECRYPT_FAILED || item_Failed.bsDECRYPT_FAILED)
                            {
                                Manager.WriteLog("Decryption failed - " + item_Failed.OrigName);
                                Task dtCmp = Delete_Data(item_Failed, 3);
                                Manager.WriteLog(sQueryTrace + "(3) => " + dtCmp.IsCompleted.ToString());
                            }
                            else if (item_Failed.DECOMPESS_FAILED || item_Failed.bsDECOMPESS_FAILED)
                            {
                                Manager.WriteLog("Decompression failed - " + item_Failed.OrigName);
                                Task dtCmp = Delete_Data(item_Failed, 5);
                                Manager.WriteLog(sQueryTrace + "(5) => " + dtCmp.IsCompleted.ToString());
                            }
                            else if (item_Failed.Patch == 2 && item_Failed.BB_APPLYPATCH_FAILED)
                            {
                                Manager.WriteLog("Apply patch failed - " + item_Failed.OrigName);
                                Task dtCmp = Delete_Data(item_Failed, 7);
                                Manager.WriteLog(sQueryTrace + "(7) => " + dtCmp.IsCompleted.ToString());
                            }
                            else if (item_Failed.PLUGIN_RESTORE_FAILED)
                            {
                                Manager.WriteLog("Plugin restore failed - " + item_Failed.OrigName);
                                Task dtCmp = Delete_Data(item_Failed, 9);
                                Manager.WriteLog(sQueryTrace + "(9) => " + dtCmp.IsCompleted.ToString());
                            }
                        }
                        catch (OutOfMemoryException)
                        {
                            Manager.WriteLog("Excp(OME)(ISF)");
                            Force_Resume();
                        }
                        catch (Exception exp)
                        {
                            Manager.WriteLog("Excp(Item_Staus_Failed) - " + exp.Message.ToString(), 0);
                        }
                        #endregion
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
            catch (Exception exp)
            {
                Manager.WriteLog("Excp(Item_Staus_Failed) - " + exp.Message.ToString(), 0);
            }
            // Every call clears this shared counter flag as it ends, whether it paused, failed or
            // finished; with up to ten calls running at once, the first to end clears it.
            Counters.UpdateFailedItemsInProgress = false;
        }
        /// <summary>
        /// Writes iStatus to the RSTATUS column of the current database table for the item's CatID,
        /// inside a transaction. Returns without touching the database when either name is empty or
        /// iStatus is below 12. Callers in this file either block on the returned task with Wait or
        /// only log IsCompleted.
        /// </summary>
        private async Task Delete_Data(RestoreList item_Failed, int iStatus)
        {
            string sQuery = "";
            try
            {
                if (string.IsNullOrEmpty(CurrentDBName) || string.IsNullOrEmpty(CurrentDBTableName))
                {
                    Manager.WriteLog("DD: DB/Table name is empty");
                    return;
                }
                if (iStatus < 12)
                    return;
                sQuery = "UPDATE " + CurrentDBName + ".dbo." + CurrentDBTableName + " SET [RSTATUS] = " + iStatus + " WHERE [ID] = " + item_Failed.CatID + "";
                Manager.WriteLog("DD-Query - " + sQuery);
                using (SqlConnection sqlConn = new SqlConnection(DBConn.Conn_String))
                {
                    SqlCommand sqlCmd = new SqlCommand(sQuery, sqlConn);
                    // If the connection fails to open, no transaction starts and the outer catch
                    // logs both the message and the query text.
                    await sqlConn.OpenAsync();
                    using (SqlTransaction tran = sqlConn.BeginTransaction())
                    {
                        using (SqlCommand command = new SqlCommand(sQuery, sqlConn, tran))
                        {
                            try
                            {
                                await command.ExecuteNonQueryAsync();
                                // RStatus changes on the item only after the update runs, and
                                // before Commit, so a Commit that throws goes to the rollback path
                                // while the item already holds the new status.
                                item_Failed.RStatus = iStatus;
                                tran.Commit();
                            }
                            catch (Exception ex)
                            {
                                tran.Rollback();
                                Manager.WriteLog("Excp(Delete_Data) - " + ex.Message.ToString(), 0);
                            }
                        }
                    }
                }
            }
            catch (Exception exP)
            {
                Manager.WriteLog("Excp(Delete_Data) - " + exP.Message.ToString(), 0);
                Manager.WriteLog("Excp(Delete_Data) - sQuery: " + sQuery.ToString(), 0);
            }
        }
        /// <summary>
        /// Writes RSTATUS 12 for every Stage 12 item not yet marked DB_UPDATE_DONE, using one
        /// connection per item, then reads the table's count of rows with RSTATUS 12. Returns at
        /// once for an Access database, and the write loop runs only when Filters.USE_MULTICORE is
        /// on.
        /// </summary>
        private void Update_Success_RStatus()
        {
            #region SUCCESS
            try
            {
                if (DBConn.DB_Type == (int)DB_TYPE.Access)
                    return;
                if (Filters.USE_MULTICORE)
                {
                    List<RestoreList> lstSuccess = cRestoreList.FindAll(item => item.Stage == 12 && !item.DB_UPDATE_DONE).ToList();
                    if (lstSuccess != null)
                    {
                        if (lstSuccess.Count > 0)
                        {
                            Manager.WriteLog("Update_Success_RStatus - " + lstSuccess.Count);
                            foreach (RestoreList item_Success in lstSuccess)
                            {
                                try
                                {
                                    string sQuery = "UPDATE " + CurrentDBName + ".dbo." + CurrentDBTableName + " SET [RSTATUS] = 12 WHERE [ID] = " + item_Success.CatID + "";
                                    using (SqlConnection sConn = new SqlConnection(DBConn.Conn_String))
                                    {
                                        SqlCommand slCmd = new SqlCommand(sQuery, sConn);
                                        // A CommandTimeout of 0 lets each update wait with no time
                                        // limit.
                                        slCmd.CommandTimeout = 0;
                                        try
                                        {
                                            sConn.Open();
                                            int iResult = slCmd.ExecuteNonQuery();
                                            // Only a completed ExecuteNonQuery marks the item. A
                                            // failed open or update is swallowed for that item
                                            // alone, so it stays unmarked and is selected again on
                                            // the next call.
                                            item_Success.DB_UPDATE_DONE = true;
                                            sConn.Close();
                                        }
                                        finally
                                        {
                                            slCmd.Dispose();
                                            sConn.Dispose();
                                        }
                                    }
                                }
                                catch { }
                            }
                        }
                        lstSuccess = null;
                    }
                }
            }
            catch { }
            try
            {
                DataSet dSet = new DataSet();
                // The count query runs whether or not the multicore write loop ran, and its
                // timeout is also unlimited.
                string queryString = "SELECT COUNT(*) AS SuccCount FROM " + CurrentDBName + ".dbo." + CurrentDBTableName + " WHERE [RSTATUS] = 12;";
                try
                {
                    using (SqlConnection conn = new SqlConnection(DBConn.Conn_String))
                    {
                        SqlCommand cmd = new SqlCommand(queryString, conn);
                        cmd.CommandTimeout = 0;
                        conn.Open();
                        SqlDataAdapter adp = new SqlDataAdapter();
                        adp.SelectCommand = cmd;
                        adp.Fill(dSet);
                        conn.Close();
                        adp = null;
                        cmd = null;
                    }
                    if (dSet != null)
                    {
                        if (dSet.Tables.Count > 0)
                        {
                            DataTable dTable = dSet.Tables[0];
                            if (dTable != null)
                            {
                                if (dTable.Rows.Count > 0)
                                {
                                    string dSuccCount = Convert.ToString(dTable.Rows[0]["SuccCount"]);
                                }
                            }

                        }
                    }

                }
                catch (Exception exdb)
                {
                    // Errors are logged only while bRestoreCompleed is false, and a
                    // database-in-recovery message is never logged.
                    if (!bRestoreCompleed)
                    {
                        if (!string.IsNullOrEmpty(exdb.Message.ToString()))
                        {
                            if (exdb.Message.ToString().Contains("is being recovered. Waiting until recovery is finished"))
                            {

                            }
                            else
                                Manager.WriteLog("Excp(Update_Success_RStatus) - " + exdb.Message.ToString(), 0);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            #endregion
        }
        /// <summary>
        /// Synchronous form of Delete_Data. It has the same early returns for empty names and codes
        /// below 12, the same transaction, and sets RStatus the same way. The only difference is
        /// that its query is logged at level 0.
        /// </summary>
        private void Delete_Data_Last(RestoreList item_Failed, int iStatus)
        {
            string sQuery = "";
            try
            {
                if (string.IsNullOrEmpty(CurrentDBName) || string.IsNullOrEmpty(CurrentDBTableName))
                {
                    Manager.WriteLog("DD: DB/Table name is empty");
                    return;
                }
                if (iStatus < 12)
                    return;
                sQuery = "UPDATE " + CurrentDBName + ".dbo." + CurrentDBTableName + " SET [RSTATUS] = " + iStatus + " WHERE [ID] = " + item_Failed.CatID + "";
                Manager.WriteLog("DD-Query(DDL) - " + sQuery, 0);
                using (SqlConnection sqlConn = new SqlConnection(DBConn.Conn_String))
                {
                    SqlCommand sqlCmd = new SqlCommand(sQuery, sqlConn);
                    sqlConn.Open();
                    using (SqlTransaction tran = sqlConn.BeginTransaction())
                    {
                        using (SqlCommand command = new SqlCommand(sQuery, sqlConn, tran))
                        {
                            try
                            {
                                command.ExecuteNonQuery();
                                item_Failed.RStatus = iStatus;
                                tran.Commit();
                            }
                            catch (Exception ex)
                            {
                                tran.Rollback();
                                Manager.WriteLog("Excp(Delete_Data_Last) - " + ex.Message.ToString(), 0);
                            }
                        }
                    }
                }
            }
            catch (Exception exP)
            {
                Manager.WriteLog("Excp(Delete_Data_Last) - " + exP.Message.ToString(), 0);
                Manager.WriteLog("Excp(Delete_Data_Last) - sQuery: " + sQuery.ToString(), 0);
            }
        }
    }
}
