/*
 * Finishes restore queue items that have reached the download-done stages, treating each item's
 * numeric Stage as a state machine. It takes a snapshot of queue items in stages 6 to 11 and sends
 * each stage 8 item down one of three paths: RSplit chunk groups are united or moved, plug-in
 * items run their database, image, Exchange or Hyper-V restore, and plain files are renamed or
 * copied into place. Stage 10 and 11 items are cleaned up instead. Most finishing paths set Stage
 * to 11 and call Reset_Marked_Files_New for the catalog ID, either inline, under a lock or on a
 * new thread. Flags in Filters, Counters and form fields make a second item of the same kind wait
 * while one is being handled, and the method clears Counters.UpdateSuccessItemsInProgress as it
 * leaves.
 */
using ADODB;
using Delimon.Win32.IO;
using RBSysLibNet82;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GarleVik
{
    public partial class RestoreProgress : Form
    {
        /// <summary>
        /// Makes one pass over the queue and does not wait for items that are not ready. Such an
        /// item keeps its Stage, or is skipped with continue, so a later call picks it up again.
        /// The loop body reads counts from the live cRestoreList while it iterates a snapshot, so a
        /// Stage change made for one item can change what a later item in the same pass decides.
        /// </summary>
        private void Item_Status_Success()
        {
            // This outer try covers the whole pass. Its catches log the error, and for
            // stack-overflow and out-of-memory exceptions they call Force_Resume. Control then
            // always reaches the delay and the flag reset at the end of the method.
            try
            {
                // The pass runs only while the finished and failed counts do not yet add up to the
                // selection. For example, with Files_Selected 10, Restore_Done_Count 7,
                // Restore_Error_Count 2 and RES_Restore_Done_Count 1, the sum is 10. Nothing is
                // processed, and the method goes straight to the final delay and flag reset.
                if (Counters.Restore_Done_Count + Counters.Restore_Error_Count + Counters.RES_Restore_Done_Count != Counters.Files_Selected)
                {
                    Manager.WriteLog("=> Item_Status_Success()");

                    // Selects stages 6 through 11 only: stages up to 5 are still downloading or
                    // cancelled, and stage 12 is done. ToList makes a separate list to iterate.
                    // The entries are the same objects as in cRestoreList (Stage is assigned
                    // through the foreach variable, so RestoreList is a reference type). Changes
                    // made here are therefore seen by the Count and FirstOrDefault queries on
                    // cRestoreList later in the same pass.
                    List<RestoreList> BBL = this.cRestoreList.FindAll(item => item.Stage > 5 && item.Stage < 12).ToList();
                    
                    
                    if (BBL != null)
                    {
                        // Each item is handled on its own, inside its own try. An exception in one
                        // item is logged and the loop moves on to the next item. A continue
                        // anywhere outside the plain-file check loop skips the rest of the current
                        // item only.
                        foreach (RestoreList Item_Status in BBL)
                        {
                                // The pause flag is read again for every item. Setting it during a
                                // pass stops further items from being worked on, but the loop
                                // still runs to the end of the snapshot without doing anything for
                                // them.
                                if (Filters.PAUSE_RESTORE == false)
                                {
                                    try
                                    {
                                        // The three strings below are built only for log lines.
                                        // fName has the form "(CatID) => (size) => OrigName", and
                                        // the size text comes from SizeSuffix applied to OrigSize
                                        // after it is converted to a 64-bit integer.
                                        string Stage = "[S:" + Item_Status.Stage + "]";
                                        string FileSize = "(" + SizeSuffix(System.Convert.ToInt64(Item_Status.OrigSize)) + ")" + " => ";
                                        string fName = "(" + Item_Status.CatID + ")" + " => " + FileSize + Item_Status.OrigName;

                                        // Logs at level 4, tagged ISS, with the stage the item has
                                        // before this pass changes anything.
                                        Manager.WriteLog("=> ISS => [" + Item_Status.Stage + "] => " + fName, 4);

                                        #region Successfully downloaded the patch file

                                        // A stage 6 item goes straight to the stage 8 handling in
                                        // this same pass, unless its Patch value is 2. A stage 6
                                        // item with Patch 2 matches neither the stage 8 branch nor
                                        // the "above 9" branch below, so it stays untouched until
                                        // something else moves its Stage.
                                        if (Item_Status.Patch != 2 && Item_Status.Stage == 6) Item_Status.Stage = 8;

                                        // Stage 8 is the main finishing path. Only stage 8 items
                                        // are completed here. Stage 7 and stage 9 items fall
                                        // through both branches and are left as they are. Stage 9
                                        // is the stage a plug-in restore sets while it runs.
                                        if (Item_Status.Stage == 8)
                                        {
                                            // These two counts are recomputed from cRestoreList
                                            // for each chunk group. They are used only for the log
                                            // lines in the RSplit block.
                                            long lngTotalBBChunks = 0;
                                            long lngDone_Decompress = 0;

                                            // RSplit file. Need to unite the file
                                            if (Item_Status.BBCatID > 0)
                                            {
                                                // Every chunk of one split file shares this BBCatID.
                                                // The group queries below filter cRestoreList on it,
                                                // so chunks from other groups never affect this
                                                // group's counts.
                                                long lngBBCatID = Item_Status.BBCatID;

                                                // Logs at level 3 that this item belongs to an
                                                // RSplit group.
                                                Manager.WriteLog("=> ISS => RS => " + fName + " => BBCatID => " + lngBBCatID, 3);

                                                #region Has to unite the file and do not move

                                                // The exception handler around this step is empty,
                                                // so a failure to classify the chunk still leaves
                                                // the rest of the group logic to run.
                                                try
                                                {
                                                    // The .exe chunk's path is recorded in RSExeFile, so
                                                    // that after a successful unite the code can find it
                                                    // through FirstOrDefault and delete it. For a SQL
                                                    // Server group, each non-exe chunk is moved to stage
                                                    // 12 at once. This matters for the completion test
                                                    // further down, which counts stage 12 chunks.
                                                    if (Item_Status.OrigName.ToLower().EndsWith(".exe"))
                                                        Item_Status.RSExeFile = Item_Status.OrigName;
                                                    else
                                                    {
                                                        // The plug-in name is compared with an exact string
                                                        // here, so the value must match "SQL Server" in full
                                                        // for this step to apply.
                                                        if (Item_Status.Plugin == "SQL Server")
                                                        {
                                                            // Setting stage 12 here makes this chunk count as
                                                            // completed in the group query at the next block. It
                                                            // also keeps the chunk out of later snapshots,
                                                            // because the snapshot takes stages below 12 only.
                                                            if (Item_Status.Stage == 8) Item_Status.Stage = 12;
                                                        }
                                                    }
                                                }
                                                catch { }

                                                // A chunk whose stage is still below 8 is left for a
                                                // later pass, before any group counting starts.
                                                if (Item_Status.BBCatID > 0 && Item_Status.Stage < 8) continue;

                                                // Get total chunks of same BBCatID
                                                lngTotalBBChunks = this.cRestoreList.Count(obj => obj.BBCatID == lngBBCatID);

                                                // A BBChunkCount of 0 means the group's chunk count
                                                // has not been set yet. It is looked up once from
                                                // the catalog through get_BBChunkCount. If the
                                                // lookup gives 0 or less, the number of queue
                                                // entries with this BBCatID is used instead. For
                                                // example, if the lookup returns 0 while four
                                                // entries share the BBCatID, BBChunkCount becomes 4.
                                                if (Item_Status.BBChunkCount == 0)
                                                {
                                                    // get_BBChunkCount is called with the chunk's own
                                                    // CatID, not with the group ID.
                                                    long BBChunkCount = get_BBChunkCount(Item_Status.CatID);

                                                    // The normal case is logged at level 3 as
                                                    // "(count/entries in queue)". The fallback case also
                                                    // logs a level 0 message first.
                                                    if (BBChunkCount > 0)
                                                        Manager.WriteLog("=> ISS => RS => BBCatID => " + lngBBCatID + " => BBChunkCount => (" + BBChunkCount + "/" + lngTotalBBChunks + ")", 3);
                                                    else
                                                    {
                                                        // When the lookup fails, the queue count stands in
                                                        // for the group's real chunk total. A group that is
                                                        // only partly queued is therefore treated as
                                                        // complete once all its queued entries are done.
                                                        BBChunkCount = lngTotalBBChunks;
                                                        Manager.WriteLog("=> ISS => RS => " + fName + " => BBCatID => " + lngBBCatID + " => Unable to get BBChunkCount.", 0);
                                                        Manager.WriteLog("=> ISS => RS => " + fName + " => BBCatID => " + lngBBCatID + " => BBChunkCount => (" + BBChunkCount + "/" + lngTotalBBChunks + ")", 3);
                                                    }
                                                    
                                                    // The count is copied to every member of the group.
                                                    // Later chunks of the same BBCatID then find a
                                                    // non-zero BBChunkCount and skip the lookup. The
                                                    // unite test below also relies on BBChunkCount > 1
                                                    // being set on all of them.
                                                    List<RestoreList> lstBBCat = this.cRestoreList.FindAll(obj => obj.BBCatID == lngBBCatID).ToList();

                                                    foreach (RestoreList item in lstBBCat)
                                                        item.BBChunkCount = BBChunkCount;
                                                }

                                                // Count stage == 8 of same BBCatID
                                                lngDone_Decompress = this.cRestoreList.Count(obj => obj.BBCatID == lngBBCatID && obj.Stage == 8);
                                                // The count logged here is the number of group
                                                // chunks at stage 8 against the group size. It is
                                                // for logging only and does not affect any decision.
                                                Manager.WriteLog("=> ISS => RS => " + fName + " => BBCatID => " + lngBBCatID + " => (" + lngDone_Decompress + "/" + lngTotalBBChunks + ")", 3);
                                                
                                                
                                                // Get 'Stage == 12' chunk files
                                                long lngCompleted = this.cRestoreList.Count(obj => obj.BBCatID == lngBBCatID && obj.Stage == 12);

                                                // lngInProgress repeats the stage 8 count, and
                                                // lngPending counts chunks not yet downloaded. Both
                                                // values appear only in the log line below.
                                                long lngInProgress = this.cRestoreList.Count(obj => obj.BBCatID == lngBBCatID && obj.Stage == 8);
                                                long lngPending = this.cRestoreList.Count(obj => obj.BBCatID == lngBBCatID && obj.Stage < 8);

                                                // The total is counted again after the chunk-count
                                                // propagation, so the log line and the SQL Server
                                                // test use the latest value.
                                                lngTotalBBChunks = this.cRestoreList.Count(obj => obj.BBCatID == lngBBCatID);

                                                // This log line has the form "(total/completed) =>
                                                // InP => (in progress/pending)". For example, 4
                                                // chunks with 2 at stage 12, 1 at stage 8 and 1
                                                // below 8 log "(4/2) => InP => (1/1)".
                                                Manager.WriteLog("=> ISS => RS => BBCatID(" + lngBBCatID + ") => (" + lngTotalBBChunks + "/" + lngCompleted + ") => InP => (" + lngInProgress + "/" + lngPending + ")");

                                                #region Chunk file count check
                                                // For SQL Server the non-exe chunks are already at
                                                // stage 12, so the group may go on only when exactly
                                                // one chunk is left below 12. For example, with 4
                                                // chunks: 3 completed gives 3 + 1 = 4 and the group
                                                // proceeds, while 2 completed gives 3 ≠ 4 and the
                                                // item waits for a later pass.
                                                if (Item_Status.Plugin == "SQL Server")
                                                {
                                                    if ((lngCompleted + 1) != lngTotalBBChunks)
                                                        continue;
                                                }                                                

                                                // A unite starts only when exactly one chunk of a
                                                // multi-chunk group is still below stage 12.
                                                // Otherwise the else branch finishes this chunk
                                                // alone. For example, with 3 chunks all at stage 8,
                                                // the first two items in the pass see counts 3 and
                                                // then 2, and each is marked done by itself. The
                                                // third sees 1 and triggers the unite.
                                                if (this.cRestoreList.Count(obj => obj.Stage < 12 && obj.BBCatID == lngBBCatID && obj.BBChunkCount > 1) == 1)
                                                {
                                                    // RS_UNITE_IN_PROGRESS lets only one group be united
                                                    // at a time. A second group that reaches this point
                                                    // while the flag is set only logs and is tried again
                                                    // on a later pass. The flag is cleared below when
                                                    // the unite fails, or when it succeeds and the
                                                    // catalog update changes a row.
                                                    if (!Filters.RS_UNITE_IN_PROGRESS)
                                                    {
                                                        Filters.RS_UNITE_IN_PROGRESS = true;

                                                        // Logs at level 3 the start of the unite for this
                                                        // BBCatID.
                                                        Manager.WriteLog("=> ISS => RS => " + fName + " => Unite Start => " + lngBBCatID, 3);

                                                        // Unite from tmp restore path
                                                        if (Unite_RSplitFile(lngBBCatID, Item_Status.DCMP_DEST) == true)
                                                        {
                                                            // lstData is the group entry that has a non-empty
                                                            // RSExeFile, which is normally the .exe chunk
                                                            // recorded above. If no entry has one,
                                                            // FirstOrDefault gives null. Reading RSExeFile then
                                                            // throws, and the empty catch ends the deletion step
                                                            // without affecting the catalog update.
                                                            RestoreList lstData;

                                                            // Remove RSPlit file
                                                            try
                                                            {
                                                                // The group is searched on the live list, not on the
                                                                // snapshot, so the .exe chunk is found even if it
                                                                // was marked in an earlier pass.
                                                                lstData = this.cRestoreList.FirstOrDefault(obj => obj.BBCatID == lngBBCatID && obj.RSExeFile != "");

                                                                // Logs at level 3 the RSExeFile path that is about
                                                                // to be checked.
                                                                Manager.WriteLog("RS => RSExeFile - " + lstData.RSExeFile, 3);

                                                                // The .exe chunk file is deleted only if it exists.
                                                                // The deletion uses the Delimon long-path file API
                                                                // like the other file steps in this method.
                                                                if (Delimon.Win32.IO.File.Exists(lstData.RSExeFile))
                                                                {
                                                                    // Logs at level 3 the deletion of the .exe chunk.
                                                                    Manager.WriteLog("RS => " + fName + " => DELE - " + lstData.RSExeFile, 3);
                                                                    Delimon.Win32.IO.File.Delete(lstData.RSExeFile);
                                                                }
                                                            }
                                                            catch { }

                                                            // The catalog row of the item that triggered the
                                                            // unite gets Restore and RStatus set to 0. CatID is
                                                            // joined directly into the SQL text, so the query
                                                            // depends on CatID being a number.
                                                            string sQry = "UPDATE [CATALOG] SET [Restore] = 0, [RStatus] = 0 WHERE [ID] = " + Item_Status.CatID;

                                                            // The stage change and the flag reset happen only
                                                            // when set_Data reports at least one affected row.
                                                            // If no row changes, the item stays at stage 8 and
                                                            // RS_UNITE_IN_PROGRESS stays set.
                                                            if (set_Data(sQry) > 0)
                                                            {
                                                                // A non-SQL Server chunk goes to stage 12 and leaves
                                                                // the queue's active range. For SQL Server the stage
                                                                // is not changed here. Instead the code waits 5
                                                                // seconds after the update, and the item goes on to
                                                                // the plug-in branch below in this same pass.
                                                                if (Item_Status.Plugin != "SQL Server")
                                                                    Item_Status.Stage = 12;
                                                                else
                                                                    Do_While_Delay(5000); // After DB update, wait till all child files are removed

                                                                // Clearing the flag here lets the next waiting group
                                                                // begin its unite on a later item or pass.
                                                                Filters.RS_UNITE_IN_PROGRESS = false;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // The error text is kept on the item, and the flag
                                                            // is released right away so that other groups are
                                                            // not blocked.
                                                            Item_Status.Exception = "Unite Failed.";
                                                            Filters.RS_UNITE_IN_PROGRESS = false;

                                                            // Logs the failed unite at level 0.
                                                            Manager.WriteLog("=> RSplit Unite failed - " + fName, 0);

                                                            // The failure update runs under a lock on the form
                                                            // instance, so it is serialized with the other
                                                            // lock(this) blocks in this class. RStatus is
                                                            // written with the item's current stage, so the
                                                            // catalog records how far the chunk got.
                                                            lock (this)
                                                            {
                                                                // Restore = 1 keeps the row marked for restore,
                                                                // unlike the success query, which writes 0.
                                                                string sQry = "UPDATE [CATALOG] SET [Restore] = 1, [RStatus] = " + Item_Status.Stage + " WHERE [ID] = " + Item_Status.CatID;

                                                                // RS_UNITE_FAILED is set only when the update
                                                                // changed a row.
                                                                if (set_Data(sQry) > 0)
                                                                {
                                                                    // Item can be removed from queue 
                                                                    Item_Status.RS_UNITE_FAILED = true;
                                                                }
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Logs at level 0 that another group's unite is
                                                        // still in progress. Nothing else is done, so this
                                                        // chunk keeps its stage and is tried again on a
                                                        // later pass.
                                                        Manager.WriteLog("=> ISS => RS => RS_UNITE_IN_PROGRESS - " + Filters.RS_UNITE_IN_PROGRESS.ToString(), 0);
                                                    }
                                                }
                                                else
                                                {
                                                    #region Single RSPLit File - Move file to original location

                                                    // A group of one chunk needs no unite. Its
                                                    // decompressed file is moved into place instead.
                                                    // Multi-chunk groups also reach this else branch
                                                    // while more than one chunk is still below stage 12.
                                                    // For them this move is skipped and only the catalog
                                                    // update below runs.
                                                    if (Item_Status.BBChunkCount == 1)
                                                    {
                                                        // get_RS_OrigName gives the original path recorded
                                                        // for the group. An empty result skips the move, but
                                                        // the catalog update below still runs.
                                                        string sRSOrigName = get_RS_OrigName(lngBBCatID);

                                                        if (!String.IsNullOrEmpty(sRSOrigName))
                                                        {
                                                            // The destination starts empty and is filled only
                                                            // when an alternate restore location is chosen. With
                                                            // Original_Location set, or no Restore_Location, no
                                                            // move happens here.
                                                            string sDestPath = "";

                                                            // Logs at level 3 the original name found for the
                                                            // group.
                                                            Manager.WriteLog("RS => " + fName + " => RSOrigName => " + sRSOrigName, 3);

                                                            // Move file
                                                            if (!String.IsNullOrEmpty(Filters.Restore_Location) && Filters.Original_Location == false)
                                                            {
                                                                // A path under the temp folder is re-rooted by
                                                                // removing the TempPath prefix. Any other path drops
                                                                // its first two characters. For example, with
                                                                // Restore_Location "D:\R", the path "C:\Data\a.txt"
                                                                // becomes "D:\R" + "\Data\a.txt" =
                                                                // "D:\R\Data\a.txt".
                                                                if (sRSOrigName.Contains(Preferences.TempPath))
                                                                    sDestPath = Filters.Restore_Location + "\\" + sRSOrigName.Replace(Preferences.TempPath, "");
                                                                else
                                                                    sDestPath = Filters.Restore_Location + sRSOrigName.Substring(2);

                                                                // Logs at level 3 the source and destination paths
                                                                // of the move.
                                                                Manager.WriteLog("RS => " + fName + " => DCMP_DEST => " + Item_Status.DCMP_DEST, 3);
                                                                // Logs at level 3 the computed destination path.
                                                                Manager.WriteLog("RS => " + fName + " => sDestPath => " + sDestPath, 3);

                                                                // The move needs both the source file and the
                                                                // destination folder, the folder as reported by
                                                                // check_Directory_Exist. If either is missing,
                                                                // nothing moves and no error is logged.
                                                                if (Delimon.Win32.IO.File.Exists(Item_Status.DCMP_DEST))
                                                                {
                                                                    // If the destination file already exists, File.Move
                                                                    // may throw. That exception reaches the per-item
                                                                    // catch, and the catalog update below is then
                                                                    // skipped for this item.
                                                                    if (check_Directory_Exist(Delimon.Win32.IO.Path.GetDirectoryName(sDestPath)))
                                                                        Delimon.Win32.IO.File.Move(Item_Status.DCMP_DEST, sDestPath);
                                                                }
                                                            }
                                                        }
                                                    }
                                                    #endregion

                                                    // Each chunk finished outside a unite is marked in
                                                    // the catalog under the same lock as the failure
                                                    // path. This is what moves the chunks of a
                                                    // multi-chunk group to stage 12 one by one, until
                                                    // only the last one is left to trigger the unite.
                                                    lock (this)
                                                    {
                                                        // Uses the same reset query as the unite success
                                                        // path: Restore and RStatus set to 0 for this CatID.
                                                        string sQry = "UPDATE [CATALOG] SET [Restore] = 0, [RStatus] = 0 WHERE [ID] = " + Item_Status.CatID;

                                                        // As in the unite path, the stage change and the
                                                        // flag reset depend on at least one affected row.
                                                        if (set_Data(sQry) > 0)
                                                        {
                                                            // Non-SQL Server chunks go to stage 12. SQL Server
                                                            // chunks wait 5 seconds and keep their stage, so
                                                            // they go on to the SQL Server plug-in handling
                                                            // below in this same pass.
                                                            if (Item_Status.Plugin != "SQL Server")
                                                                Item_Status.Stage = 12;
                                                            else
                                                                Do_While_Delay(5000); // After DB update, wait till all child files are removed

                                                            // The flag is cleared here as well, even though this
                                                            // branch does not set it. A flag left set by an
                                                            // earlier unite is released once any chunk gets
                                                            // through this update.
                                                            Filters.RS_UNITE_IN_PROGRESS = false;
                                                        }
                                                    }
                                                }


                                                #endregion
                                                #endregion
                                            }

                                            #region Plugin restore operations

                                            // Items with a plug-in name take the plug-in path, and
                                            // all others go to the individual file path. RSplit
                                            // items reach this test after the block above unless
                                            // it skipped them, so their plug-in handling can run
                                            // in the same pass as their chunk handling.
                                            if (Item_Status.Plugin.Trim() != "")
                                            {
                                                // Logs at level 3 the plug-in name and current
                                                // stage.
                                                Manager.WriteLog("=> ISS => PG => [S:" + Item_Status.Stage + "] => " + fName + " => " + Item_Status.Plugin, 3);

                                            #region Plug-In must be restored at the client side
                                            // Plug-in data cannot be restored when the restore
                                            // runs on the disk, server or web side. The item is
                                            // only reset to stage 11 with its catalog marks
                                            // cleared, and nothing is restored.
                                            if (Filters.RTYPE_DISK || Filters.RTYPE_SERVER || Filters.RTYPE_WEB)
                                                {
                                                    // Only the file name part is logged, not the full
                                                    // path.
                                                    string strFName = Delimon.Win32.IO.Path.GetFileName(Item_Status.OrigName);

                                                    // Logs at level 0 that the plug-in file cannot be
                                                    // restored on the server side.
                                                    Manager.WriteLog("Unable to restore plug-in files in server side  - " + strFName, 0);

                                                    // ************************** Reset database & update log messages *******************
                                                    if (DBConn.DB_Type == (int)DBConnType.RX_SQ_DBF)
                                                    {
                                                        // This reset pattern is repeated after each finished
                                                        // restore in the method. With the RX_SQ_DBF database
                                                        // type the stage change and Reset_Marked_Files_New
                                                        // run inline under the form lock. With other types
                                                        // the stage is set first and the reset runs inline
                                                        // when RUN_Via_SourceCode is set, or otherwise on a
                                                        // new thread.
                                                        lock (this)
                                                        {
                                                            // Stage 11 is set before the reset call, so the item
                                                            // is seen as finished even while the reset is still
                                                            // running.
                                                            Item_Status.Stage = 11;
                                                            // true is passed as the second argument in every
                                                            // call in this method.
                                                            Reset_Marked_Files_New(Item_Status.CatID, true);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Outside the lock, the stage change comes before
                                                        // the reset thread is started.
                                                        Item_Status.Stage = 11;

                                                        // RUN_Via_SourceCode makes the reset run inline on
                                                        // the calling thread instead of on a background
                                                        // thread.
                                                        if (Manager.RUN_Via_SourceCode)
                                                            Reset_Marked_Files_New(Item_Status.CatID, true);
                                                        else
                                                        {
                                                            // The new thread gets the stack size from
                                                            // Filters.MAX_STACK_SIZE. thMain keeps only the
                                                            // latest thread started, so the reference to any
                                                            // earlier reset thread is replaced. The lambda
                                                            // captures this item's foreach variable, which in C#
                                                            // is a new variable for each iteration, so it resets
                                                            // this item's CatID.
                                                            thMain = new Thread(() => Reset_Marked_Files_New(Item_Status.CatID, true), Filters.MAX_STACK_SIZE);
                                                            // The priority is set to Normal before the thread is
                                                            // started.
                                                            thMain.Priority = ThreadPriority.Normal;
                                                            thMain.Start();
                                                        }
                                                    }
                                                }
                                            #endregion
                                            else
                                            {
                                                #region Plugin restore - SQL Server
                                                // SQL Server items restore the database only for
                                                // client-side restore types. Other types only move
                                                // the backup files to a folder and then reset.
                                                if (Item_Status.Plugin == "SQL Server") // For SQL Server Backup
                                                {
                                                    if (Filters.RTYPE_CLIENT || Filters.RTYPE_CLIENT_RALL)
                                                    {
                                                        #region Restore process must be started
                                                        // A backup with a dependent file waits until that
                                                        // file's bsStage reaches 6. Until then the item is
                                                        // skipped and stays at stage 8, so it is retried on
                                                        // later passes.
                                                        if (Item_Status.HasDependentFile == true)
                                                        {
                                                            if (Item_Status.bsStage < 6)
                                                            {
                                                                // Logs at level 3 the dependent file's bsStage while
                                                                // the item waits.
                                                                Manager.WriteLog("=> ISS => PG => " + fName + " bsStage - " + Item_Status.bsStage, 3);
                                                                continue;
                                                            }
                                                        }

                                                        // bRestoreSQLDB_InProgess allows one database
                                                        // restore at a time. A second SQL Server item that
                                                        // arrives while it is set stays at stage 8 and is
                                                        // retried later.
                                                        if (bRestoreSQLDB_InProgess == false)
                                                        {
                                                            // The flag is set and the item moved to stage 9
                                                            // before the long restore call. Stage 9 is outside
                                                            // both dispatch branches, so the item is not picked
                                                            // up again while it runs.
                                                            bRestoreSQLDB_InProgess = true;
                                                            Item_Status.Stage = 9;

                                                            // bLoadCustom selects the localized status text.
                                                            // getcultureText is given "Restoring Database" as
                                                            // the default, and the same text goes to the item's
                                                            // SubStatus and to the form's status line.
                                                            if (bLoadCustom)
                                                            {
                                                                Item_Status.SubStatus = getcultureText(langfile, "GarleVik", "statusMSG14", "Restoring Database") + "(" + SizeSuffix(System.Convert.ToInt64(Item_Status.OrigSize)) + ")...";
                                                                AddStatus(getcultureText(langfile, "GarleVik", "statusMSG14", "Restoring Database") + "(" + SizeSuffix(System.Convert.ToInt64(Item_Status.OrigSize)) + ")...");
                                                            }
                                                            else
                                                            {
                                                                // When no custom language is loaded, the same
                                                                // wording is used with the size text added.
                                                                Item_Status.SubStatus = "Restoring Database(" + SizeSuffix(System.Convert.ToInt64(Item_Status.OrigSize)) + ")...";
                                                                AddStatus("Restoring Database(" + SizeSuffix(System.Convert.ToInt64(Item_Status.OrigSize)) + ")...");
                                                            }

                                                            // Logs the start of the database restore with the
                                                            // item's original name.
                                                            Manager.WriteLog("=> Restoring Database - " + Item_Status.OrigName);

                                                            // RestoreSQLDB is called with the catalog ID. On
                                                            // success the item passes through stage 10 on its
                                                            // way to 11, and the gate is released before the
                                                            // catalog reset.
                                                            if (RestoreSQLDB(Item_Status.CatID))
                                                            {
                                                                // Stage 10 is set for a moment only, because both
                                                                // branches below overwrite it with 11.
                                                                Item_Status.Stage = 10;
                                                                bRestoreSQLDB_InProgess = false;
                                                                // Logs the successful restore at level 0.
                                                                Manager.WriteLog("Database Restored - " + Item_Status.OrigName, 0);

                                                                // ************************** Reset database & update log messages *******************
                                                                if (DBConn.DB_Type == (int)DBConnType.RX_SQ_DBF)
                                                                {
                                                                    // Same reset pattern as above, here following a
                                                                    // successful database restore.
                                                                    lock (this)
                                                                    {
                                                                        // Stage 11 is set inside the lock, together with the
                                                                        // reset call.
                                                                        Item_Status.Stage = 11;
                                                                        Reset_Marked_Files_New(Item_Status.CatID, true);
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    // Stage 11 is set before the reset, which may run on
                                                                    // another thread.
                                                                    Item_Status.Stage = 11;

                                                                    // RUN_Via_SourceCode runs the reset inline here too.
                                                                    if (Manager.RUN_Via_SourceCode)
                                                                        Reset_Marked_Files_New(Item_Status.CatID, true);
                                                                    else
                                                                    {
                                                                        // Starts the reset thread for this catalog ID, with
                                                                        // the shared stack size.
                                                                        thMain = new Thread(() => Reset_Marked_Files_New(Item_Status.CatID, true), Filters.MAX_STACK_SIZE);
                                                                        thMain.Priority = ThreadPriority.Normal;
                                                                        thMain.Start();
                                                                    }
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // On a failed database restore the downloaded backup
                                                                // files are kept. They are moved to a "SQL Server"
                                                                // folder under the restore location, or under the
                                                                // temp path when no alternate location is chosen, so
                                                                // the database can be restored by hand.
                                                                try
                                                                {
                                                                    // sFName receives the target of each move in turn.
                                                                    // After a move of the dependent file it holds the B_
                                                                    // target.
                                                                    string sFName = "";
                                                                    // The moved file keeps the file name part of
                                                                    // OrigName.
                                                                    string fn = Delimon.Win32.IO.Path.GetFileName(Item_Status.OrigName);

                                                                    // If the main backup file is missing, only a log
                                                                    // line is written and the code goes on to the
                                                                    // dependent file.
                                                                    if (Delimon.Win32.IO.File.Exists(Item_Status.DCMP_DEST))
                                                                    {
                                                                        #region Move SQL Server backup file to temp location
                                                                        try
                                                                        {
                                                                            // The alternate location is used only when
                                                                            // Restore_Location is set and Original_Location is
                                                                            // off. In every other case the file goes under
                                                                            // Preferences.TempPath.
                                                                            if (!String.IsNullOrEmpty(Filters.Restore_Location) && Filters.Original_Location == false)
                                                                                sFName = AppendBS(Filters.Restore_Location) + "SQL Server\\" + fn;
                                                                            else
                                                                                sFName = AppendBS(Preferences.TempPath) + "SQL Server\\" + fn;

                                                                            // The result of check_Directory_Exist is not checked
                                                                            // here. If the folder is not there, File.Move throws
                                                                            // and the empty catch skips the rest of the move.
                                                                            check_Directory_Exist(Delimon.Win32.IO.Path.GetDirectoryName(sFName));

                                                                            // The decompressed file is moved, so after this step
                                                                            // it no longer exists at DCMP_DEST.
                                                                            Delimon.Win32.IO.File.Move(Item_Status.DCMP_DEST, sFName);
                                                                            // Logs at level 0 the moved file's new path.
                                                                            Manager.WriteLog("=> ISS => PG => SS => File Copied - " + sFName, 0);
                                                                        }
                                                                        catch { }
                                                                        #endregion
                                                                    }
                                                                    else
                                                                        Manager.WriteLog("=> ISS => PG => SS => File not exist - " + Item_Status.DCMP_DEST, 0);

                                                                    // The dependent backup file goes to the same folder
                                                                    // under the same name with a "B_" prefix. For
                                                                    // example, "db.bak" becomes "B_db.bak".
                                                                    if (Item_Status.HasDependentFile)
                                                                    {
                                                                        // The dependent file is moved from its own
                                                                        // decompressed path, bsDCMP_DEST, and only if that
                                                                        // file exists.
                                                                        if (Delimon.Win32.IO.File.Exists(Item_Status.bsDCMP_DEST))
                                                                        {
                                                                            #region Move SQL Server backup B file to temp location
                                                                            try
                                                                            {
                                                                                // The folder is chosen by the same rule as for the
                                                                                // main file, so both files end up side by side.
                                                                                if (!String.IsNullOrEmpty(Filters.Restore_Location) && Filters.Original_Location == false)
                                                                                    sFName = AppendBS(Filters.Restore_Location) + "SQL Server\\B_" + fn;
                                                                                else
                                                                                    sFName = AppendBS(Preferences.TempPath) + "SQL Server\\B_" + fn;

                                                                                // Again the folder check result is ignored, and a
                                                                                // failed move is dropped by the empty catch.
                                                                                check_Directory_Exist(Delimon.Win32.IO.Path.GetDirectoryName(sFName));

                                                                                // Moves the dependent file to its B_ target.
                                                                                Delimon.Win32.IO.File.Move(Item_Status.bsDCMP_DEST, sFName);
                                                                                // Logs at level 0 the dependent file's new path.
                                                                                Manager.WriteLog("=> ISS => PG => SS => File Copied - " + sFName, 0);
                                                                            }
                                                                            catch { }
                                                                            #endregion
                                                                        }
                                                                        else
                                                                            Manager.WriteLog("=> ISS => PG => SS => File not exist - " + Item_Status.bsDCMP_DEST, 0);
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    // Logs at level 0 any error from the file moves.
                                                                    Manager.WriteLog("Excp(Item_Status_Success) - " + ex.Message.ToString(), 0);
                                                                }

                                                                // The gate is released on the failure path as well,
                                                                // so the next SQL Server item can start. The item
                                                                // itself stays at stage 9, which neither dispatch
                                                                // branch handles.
                                                                bRestoreSQLDB_InProgess = false;
                                                                // Logs at level 0 the failed restore with the
                                                                // catalog ID and original name.
                                                                Manager.WriteLog("(4) Database Restored failed - (" + Item_Status.CatID + ") => " + Item_Status.OrigName, 0);

                                                                // The item is left with DB_UPDATE_DONE false and
                                                                // PLUGIN_RESTORE_FAILED true.
                                                                Item_Status.DB_UPDATE_DONE = false;
                                                                // Logs the failure once more with the item's
                                                                // original name.
                                                                Manager.WriteLog("Download failed - " + Item_Status.OrigName);
                                                                // Marks the plug-in restore as failed on the item.
                                                                Item_Status.PLUGIN_RESTORE_FAILED = true;
                                                            }
                                                        }
                                                        #endregion
                                                    }
                                                    else
                                                    {
                                                        #region Move SQL Server backup file to temp location
                                                        // For non-client restore types there is no database
                                                        // restore at all. The files are moved by the same
                                                        // folder rules as the failure path above, and the
                                                        // reset follows only if the last target file exists.
                                                        try
                                                        {
                                                            // sFName keeps the last target set. If only the main
                                                            // file moved, it is the main target. If the
                                                            // dependent branch ran, it is the B_ target. If no
                                                            // target was set, the existence check below fails.
                                                            string sFName = "";
                                                            // The file name part of OrigName is used for both
                                                            // targets.
                                                            string fn = Delimon.Win32.IO.Path.GetFileName(Item_Status.OrigName);

                                                            // The main file is moved only if it exists.
                                                            // Otherwise a level 0 line is logged.
                                                            if (Delimon.Win32.IO.File.Exists(Item_Status.DCMP_DEST))
                                                            {
                                                                #region Move SQL Server backup file to temp location
                                                                try
                                                                {
                                                                    // Same location rule as above: the alternate restore
                                                                    // location when one is chosen, otherwise the temp
                                                                    // path.
                                                                    if (!String.IsNullOrEmpty(Filters.Restore_Location) && Filters.Original_Location == false)
                                                                        sFName = AppendBS(Filters.Restore_Location) + "SQL Server\\" + fn;
                                                                    else
                                                                        sFName = AppendBS(Preferences.TempPath) + "SQL Server\\" + fn;

                                                                    // The folder check result is not tested before the
                                                                    // move.
                                                                    check_Directory_Exist(Delimon.Win32.IO.Path.GetDirectoryName(sFName));

                                                                    // Moves the main backup file to its target.
                                                                    Delimon.Win32.IO.File.Move(Item_Status.DCMP_DEST, sFName);
                                                                    // Logs at level 0 the main file's new path.
                                                                    Manager.WriteLog("=> ISS => PG => SS => File Copied - " + sFName, 0);
                                                                }
                                                                catch { }
                                                                #endregion
                                                            }
                                                            else
                                                                Manager.WriteLog("=> ISS => PG => SS => File not exist - " + Item_Status.DCMP_DEST, 0);

                                                            // The dependent file is handled only when the item
                                                            // has one.
                                                            if (Item_Status.HasDependentFile)
                                                            {
                                                                // The dependent file is moved only if it exists at
                                                                // bsDCMP_DEST.
                                                                if (Delimon.Win32.IO.File.Exists(Item_Status.bsDCMP_DEST))
                                                                {
                                                                    #region Move SQL Server backup B file to temp location
                                                                    try
                                                                    {
                                                                        // The B_ target is built by the same folder rule as
                                                                        // the main target.
                                                                        if (!String.IsNullOrEmpty(Filters.Restore_Location) && Filters.Original_Location == false)
                                                                            sFName = AppendBS(Filters.Restore_Location) + "SQL Server\\B_" + fn;
                                                                        else
                                                                            sFName = AppendBS(Preferences.TempPath) + "SQL Server\\B_" + fn;

                                                                        // The folder check result is not tested before the
                                                                        // move.
                                                                        check_Directory_Exist(Delimon.Win32.IO.Path.GetDirectoryName(sFName));

                                                                        // Moves the dependent file to its B_ target.
                                                                        Delimon.Win32.IO.File.Move(Item_Status.bsDCMP_DEST, sFName);
                                                                        // Logs at level 0 the dependent file's new path.
                                                                        Manager.WriteLog("=> ISS => PG => SS => File Copied - " + sFName, 0);
                                                                    }
                                                                    catch { }
                                                                    #endregion
                                                                }
                                                                else
                                                                    Manager.WriteLog("=> ISS => PG => SS => File not exist - " + Item_Status.bsDCMP_DEST, 0);
                                                            }

                                                            // ************************** Reset database & update log messages *******************
                                                            if (Delimon.Win32.IO.File.Exists(sFName))
                                                            {
                                                                // The item is finished at stage 11 only when the
                                                                // checked target exists. If it does not, the item
                                                                // stays at stage 8 and the moves are tried again on
                                                                // a later pass.
                                                                Item_Status.Stage = 11;

                                                                // Same reset pattern, except that Stage was already
                                                                // set to 11 above, outside the lock.
                                                                if (DBConn.DB_Type == (int)DBConnType.RX_SQ_DBF)
                                                                {
                                                                    // The lock covers only the reset call here.
                                                                    lock (this)
                                                                    {
                                                                        // Clears the catalog marks for this item inline
                                                                        // while the lock is held.
                                                                        Reset_Marked_Files_New(Item_Status.CatID, true);
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    // RUN_Via_SourceCode selects the inline reset.
                                                                    if (Manager.RUN_Via_SourceCode)
                                                                        Reset_Marked_Files_New(Item_Status.CatID, true);
                                                                    else
                                                                    {
                                                                        // Starts the reset thread for this catalog ID.
                                                                        thMain = new Thread(() => Reset_Marked_Files_New(Item_Status.CatID, true), Filters.MAX_STACK_SIZE);
                                                                        thMain.Priority = ThreadPriority.Normal;
                                                                        thMain.Start();
                                                                    }
                                                                }

                                                                // This path also clears bRestoreSQLDB_InProgess and
                                                                // sets DB_UPDATE_DONE false and
                                                                // PLUGIN_RESTORE_FAILED true, the same flags as a
                                                                // failed restore. A file-only SQL Server item is
                                                                // therefore reported in the same way.
                                                                bRestoreSQLDB_InProgess = false;
                                                                // Logs at level 0 with the "(5)" tag, which tells
                                                                // this path apart from the "(4)" client-side
                                                                // failure.
                                                                Manager.WriteLog("(5) Database Restored failed - (" + Item_Status.CatID + ") => " + Item_Status.OrigName, 0);

                                                                // DB_UPDATE_DONE is set to false on this path too.
                                                                Item_Status.DB_UPDATE_DONE = false;
                                                                // Logs the same "Download failed" line as the
                                                                // client-side failure path.
                                                                Manager.WriteLog("Download failed - " + Item_Status.OrigName);
                                                                // PLUGIN_RESTORE_FAILED is set on this path too.
                                                                Item_Status.PLUGIN_RESTORE_FAILED = true;
                                                            }
                                                            else
                                                                Manager.WriteLog("=> ISS => PG => File not exist - " + sFName, 0);
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // Logs at level 0 any error from the file-only path.
                                                            Manager.WriteLog("Excp(Item_Status_Success) - " + ex.Message.ToString(), 0);
                                                        }
                                                        #endregion
                                                    }

                                                }
                                                #endregion
                                                #region Plugin restore - MySQL
                                                else if (Item_Status.Plugin == "PostgreSQL" || Item_Status.Plugin == "MySQL") // For MySQL/PostgreSQL Backup
                                                {
                                                    // MySQL and PostgreSQL items share the single
                                                    // Counters.MYSQLDB_RESTORE_IN_PROGRESS gate. An item
                                                    // that arrives while it is set stays at stage 8 for
                                                    // a later pass.
                                                    if (!Counters.MYSQLDB_RESTORE_IN_PROGRESS)
                                                    {
                                                        // The gate is taken and the item moved to stage 9
                                                        // before the restore runs.
                                                        Counters.MYSQLDB_RESTORE_IN_PROGRESS = true;

                                                        // Stage 9 keeps the item out of both dispatch
                                                        // branches while Other_SQL_Restore runs.
                                                        Item_Status.Stage = 9;

                                                        // Only the form's status line is updated here.
                                                        // Unlike the SQL Server path, SubStatus is not set.
                                                        if (bLoadCustom)
                                                        {
                                                            AddStatus(getcultureText(langfile, "GarleVik", "statusMSG14", "Restoring Database") + "(" + SizeSuffix(System.Convert.ToInt64(Item_Status.OrigSize)) + ")...");
                                                        }
                                                        else
                                                        {
                                                            // Status text used when no custom language is
                                                            // loaded.
                                                            AddStatus("Restoring Database(" + SizeSuffix(System.Convert.ToInt64(Item_Status.OrigSize)) + ")...");
                                                        }

                                                        // Logs the start of the database restore.
                                                        Manager.WriteLog("=> Restoring Database - " + Item_Status.OrigName);

                                                        // Other_SQL_Restore is given both the plug-in name
                                                        // and the catalog ID, so one routine serves both
                                                        // engines.
                                                        if (Other_SQL_Restore(Item_Status.Plugin, Item_Status.CatID))
                                                        {
                                                            // Stage 10 is passed through on the way to 11.
                                                            Item_Status.Stage = 10;
                                                            // Logs the restored database at level 0.
                                                            Manager.WriteLog("Database Restored - " + Item_Status.OrigName, 0);

                                                            // ************************** Reset database & update log messages *******************
                                                            if (DBConn.DB_Type == (int)DBConnType.RX_SQ_DBF)
                                                            {
                                                                // Same reset pattern as the other successful
                                                                // restores.
                                                                lock (this)
                                                                {
                                                                    // Stage 11 is set inside the lock, together with the
                                                                    // reset.
                                                                    Item_Status.Stage = 11;
                                                                    Reset_Marked_Files_New(Item_Status.CatID, true);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // Stage 11 is set before the reset starts.
                                                                Item_Status.Stage = 11;

                                                                // RUN_Via_SourceCode runs the reset inline.
                                                                if (Manager.RUN_Via_SourceCode)
                                                                    Reset_Marked_Files_New(Item_Status.CatID, true);
                                                                else
                                                                {
                                                                    // Starts the reset thread for this catalog ID.
                                                                    thMain = new Thread(() => Reset_Marked_Files_New(Item_Status.CatID, true), Filters.MAX_STACK_SIZE);
                                                                    thMain.Priority = ThreadPriority.Normal;
                                                                    thMain.Start();
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            #region Copy restored files to restore location
                                                            // On failure the dump is moved away from its
                                                            // original path. This happens only when a restore
                                                            // location is set. Without one the file is left
                                                            // where it is, and only the failure flags are set.
                                                            Manager.WriteLog("Database restore failed - " + Item_Status.OrigName, 0);

                                                            // Requires only that Restore_Location is set. Unlike
                                                            // the SQL Server moves, Original_Location is not
                                                            // checked here.
                                                            if (!String.IsNullOrEmpty(Filters.Restore_Location))
                                                            {
                                                                try
                                                                {
                                                                    // Works on the file at OrigName, not at DCMP_DEST,
                                                                    // because that is where this path expects the
                                                                    // restored dump to be.
                                                                    if (Delimon.Win32.IO.File.Exists(Item_Status.OrigName))
                                                                    {
                                                                        // Both engines use the "MySQL" subfolder, and it is
                                                                        // created on demand.
                                                                        string sFName = AppendBS(Filters.Restore_Location) + "MySQL";

                                                                        if (!Delimon.Win32.IO.Directory.Exists(sFName))
                                                                            Delimon.Win32.IO.Directory.CreateDirectory(sFName);

                                                                        // The target keeps the dump's file name. For
                                                                        // example, "C:\dumps\shop.sql" becomes
                                                                        // "<Restore_Location>\MySQL\shop.sql".
                                                                        sFName = AppendBS(Filters.Restore_Location) + "MySQL\\" + Delimon.Win32.IO.Path.GetFileName(Item_Status.OrigName);

                                                                        // An existing file at the target is deleted first,
                                                                        // so the move does not fail on a name clash.
                                                                        if (Delimon.Win32.IO.File.Exists(sFName))
                                                                        {
                                                                            Delimon.Win32.IO.File.Delete(sFName);
                                                                        }

                                                                        // Moves the dump into the MySQL folder.
                                                                        Delimon.Win32.IO.File.Move(Item_Status.OrigName, sFName);

                                                                        // Logs at level 0 the dump's new path.
                                                                        Manager.WriteLog("Database file copied - " + sFName, 0);

                                                                        // Deletes the source if it still exists after the
                                                                        // move.
                                                                        if (Delimon.Win32.IO.File.Exists(Item_Status.OrigName))
                                                                        {
                                                                            Delimon.Win32.IO.File.Delete(Item_Status.OrigName);
                                                                        }
                                                                    }
                                                                }
                                                                catch { }
                                                            }
                                                            #endregion

                                                            // The gate is released and the failure flags are
                                                            // set. The item stays at stage 9.
                                                            Counters.MYSQLDB_RESTORE_IN_PROGRESS = false;
                                                            // DB_UPDATE_DONE is set to false.
                                                            Item_Status.DB_UPDATE_DONE = false;
                                                            // PLUGIN_RESTORE_FAILED is set.
                                                            Item_Status.PLUGIN_RESTORE_FAILED = true;
                                                        }
                                                    }
                                                }
                                                #endregion
                                                #region Plugin restore - Full Image Backup
                                                else if (Item_Status.Plugin == "Full Image Backup") // For Full Volume Restore
                                                {
                                                    // Single disk file is downloaded already by the code

                                                    if (Item_Status.BBCatID == 0)
                                                    {
                                                        // Only a full image that is not split into RSplit
                                                        // chunks is handled here. If its decompressed file
                                                        // is missing, the item is marked as a failed plug-in
                                                        // restore and keeps its stage.
                                                        if (Delimon.Win32.IO.File.Exists(Item_Status.DCMP_DEST))
                                                        {
                                                            // Logs at level 3 the value of the BMR_VHDRestore
                                                            // flag.
                                                            Manager.WriteLog("VHD Restore - " + Filters.BMR_VHDRestore.ToString(), 3);

                                                            // When BMR_VHDRestore is set, the downloaded image
                                                            // is left in place for the bare-metal restore, and
                                                            // the item is only reset to stage 11. The status
                                                            // line is cleared first.
                                                            if (Filters.BMR_VHDRestore == true) // For BMR Only
                                                            {
                                                                // Clears the status line.
                                                                AddStatus("");
                                                                // Stage 11 is set here and again by the reset
                                                                // pattern below.
                                                                Item_Status.Stage = 11;

                                                                // Same reset pattern as the other branches.
                                                                if (DBConn.DB_Type == (int)DBConnType.RX_SQ_DBF)
                                                                {
                                                                    // Lock for the RX_SQ_DBF database type.
                                                                    lock (this)
                                                                    {
                                                                        // Stage 11 is set together with the reset call.
                                                                        Item_Status.Stage = 11;
                                                                        Reset_Marked_Files_New(Item_Status.CatID, true);
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    // Stage 11 is set before the reset runs.
                                                                    Item_Status.Stage = 11;

                                                                    // RUN_Via_SourceCode selects the inline reset.
                                                                    if (Manager.RUN_Via_SourceCode)
                                                                        Reset_Marked_Files_New(Item_Status.CatID, true);
                                                                    else
                                                                    {
                                                                        // Starts the reset thread for this catalog ID.
                                                                        thMain = new Thread(() => Reset_Marked_Files_New(Item_Status.CatID, true), Filters.MAX_STACK_SIZE);
                                                                        thMain.Priority = ThreadPriority.Normal;
                                                                        thMain.Start();
                                                                    }
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // Filters.FIB_IN_PROGRESS allows one volume restore
                                                                // at a time. A second image waits at stage 8 while
                                                                // the flag is set.
                                                                if (!Filters.FIB_IN_PROGRESS)
                                                                {
                                                                    // The flag is set before the restore starts.
                                                                    Filters.FIB_IN_PROGRESS = true;

                                                                    // Stage 9 keeps the item out of the dispatch while
                                                                    // FIBRestore runs.
                                                                    Item_Status.Stage = 9;

                                                                    // Status text with the localized "Restoring volume"
                                                                    // default and the size text.
                                                                    if (bLoadCustom)
                                                                        AddStatus(getcultureText(langfile, "GarleVik", "statusMSG15", "Restoring volume") + "(" + SizeSuffix(System.Convert.ToInt64(Item_Status.OrigSize)) + ")...");
                                                                    else
                                                                        AddStatus("Restoring volume(" + SizeSuffix(System.Convert.ToInt64(Item_Status.OrigSize)) + ")...");

                                                                    // FIBRestore is called with the catalog ID. On
                                                                    // success the item goes straight to stage 11,
                                                                    // without stage 10.
                                                                    if (FIBRestore(Item_Status.CatID))
                                                                    {
                                                                        // Stage 11 is set right after a successful volume
                                                                        // restore.
                                                                        Item_Status.Stage = 11;

                                                                        // Logs the restored volume at level 0.
                                                                        Manager.WriteLog("Volume Restored - " + Item_Status.OrigName, 0);

                                                                        // ************************** Reset database & update log messages *******************
                                                                        if (DBConn.DB_Type == (int)DBConnType.RX_SQ_DBF)
                                                                        {
                                                                            // Same reset pattern as elsewhere.
                                                                            lock (this)
                                                                            {
                                                                                // Stage 11 is set again inside the lock.
                                                                                Item_Status.Stage = 11;
                                                                                Reset_Marked_Files_New(Item_Status.CatID, true);
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            // Stage 11 is set before the reset runs.
                                                                            Item_Status.Stage = 11;

                                                                            // RUN_Via_SourceCode selects the inline reset.
                                                                            if (Manager.RUN_Via_SourceCode)
                                                                                Reset_Marked_Files_New(Item_Status.CatID, true);
                                                                            else
                                                                            {
                                                                                // Starts the reset thread for this catalog ID.
                                                                                thMain = new Thread(() => Reset_Marked_Files_New(Item_Status.CatID, true), Filters.MAX_STACK_SIZE);
                                                                                thMain.Priority = ThreadPriority.Normal;
                                                                                thMain.Start();
                                                                            }
                                                                        }

                                                                        #region Delete restored files
                                                                        // After a successful volume restore the decompressed
                                                                        // image file is deleted. A failed deletion is
                                                                        // ignored.
                                                                        try
                                                                        {
                                                                            // Logs the image file's path before it is deleted.
                                                                            Manager.WriteLog("DELE -  " + Item_Status.DCMP_DEST);
                                                                            Delimon.Win32.IO.File.Delete(Item_Status.DCMP_DEST);
                                                                        }

                                                                        catch { }
                                                                        #endregion
                                                                    }
                                                                    else
                                                                    {
                                                                        // Logs the failed volume restore at level 0.
                                                                        Manager.WriteLog("Volume Restored failed - " + Item_Status.OrigName, 0);
                                                                        // The item is left at stage 9 with DB_UPDATE_DONE
                                                                        // false.
                                                                        Item_Status.DB_UPDATE_DONE = false;
                                                                        // PLUGIN_RESTORE_FAILED is set on the item.
                                                                        Item_Status.PLUGIN_RESTORE_FAILED = true;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Logs at level 0 that the image file is missing.
                                                            Manager.WriteLog("File not exists - " + Item_Status.DCMP_DEST, 0);
                                                            // DB_UPDATE_DONE is set to false.
                                                            Item_Status.DB_UPDATE_DONE = false;
                                                            // PLUGIN_RESTORE_FAILED is set.
                                                            Item_Status.PLUGIN_RESTORE_FAILED = true;
                                                        }
                                                    }
                                                }
                                                #endregion
                                                #region Plugin restore - Exchange
                                                else if (Item_Status.Plugin == "Exchange Server") // For Exchange Server Backup
                                                {
                                                    // Exchange Restore
                                                    if (!Filters.EXCHRESTORE_IN_PROGRESS)
                                                    {
                                                        // EXCHRESTORE_IN_PROGRESS allows one Exchange
                                                        // restore at a time. Later Exchange items wait at
                                                        // stage 8 while it is set.
                                                        Filters.EXCHRESTORE_IN_PROGRESS = true;

                                                        // Stage 9 is set before the restore runs.
                                                        Item_Status.Stage = 9;

                                                        // Status text with the localized "Restoring exchange
                                                        // file" default and the size text.
                                                        if (bLoadCustom)
                                                            AddStatus(getcultureText(langfile, "GarleVik", "statusMSG16", "Restoring exchange file") + "(" + SizeSuffix(System.Convert.ToInt64(Item_Status.OrigSize)) + ")...");
                                                        else
                                                            AddStatus("Restoring exchange file(" + SizeSuffix(System.Convert.ToInt64(Item_Status.OrigSize)) + ")...");

                                                        // The counter goes up once for each restore attempt,
                                                        // before the outcome is known.
                                                        Counters.ExchRestoreCount++;

                                                        // ExchangeRestore is called with the catalog ID, and
                                                        // its return value chooses between the cleanup and
                                                        // reset path and the failure flags.
                                                        if (!ExchangeRestore(Item_Status.CatID))
                                                        {
                                                            // Logs at level 0 that the Exchange file was
                                                            // restored.
                                                            Manager.WriteLog("Exchange file Restored - " + Item_Status.OrigName, 0);

                                                            #region Delete file
                                                            // The source at OrigName is deleted if it exists. A
                                                            // failed deletion is logged at level 3 and does not
                                                            // stop the reset.
                                                            try
                                                            {
                                                                if (Delimon.Win32.IO.File.Exists(Item_Status.OrigName))
                                                                {
                                                                    // Logs at level 3 the file about to be deleted.
                                                                    Manager.WriteLog("Deleting - " + Item_Status.OrigName, 3);

                                                                    // Deletes the file at OrigName.
                                                                    Delimon.Win32.IO.File.Delete(Item_Status.OrigName);
                                                                }
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                // Logs at level 3 the deletion error, and processing
                                                                // goes on.
                                                                Manager.WriteLog("Unable to delete - " + Item_Status.OrigName + " => " + ex.Message.ToString(), 3);
                                                            }
                                                            #endregion

                                                            // Stage 10 is passed through before stage 11.
                                                            Item_Status.Stage = 10;

                                                            // ************************** Reset database & update log messages *******************
                                                            if (DBConn.DB_Type == (int)DBConnType.RX_SQ_DBF)
                                                            {
                                                                // Same reset pattern.
                                                                lock (this)
                                                                {
                                                                    // Stage 11 is set inside the lock.
                                                                    Item_Status.Stage = 11;
                                                                    Reset_Marked_Files_New(Item_Status.CatID, true);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // Stage 11 is set before the reset runs.
                                                                Item_Status.Stage = 11;

                                                                // RUN_Via_SourceCode selects the inline reset.
                                                                if (Manager.RUN_Via_SourceCode)
                                                                    Reset_Marked_Files_New(Item_Status.CatID, true);
                                                                else
                                                                {
                                                                    // Starts the reset thread for this catalog ID.
                                                                    thMain = new Thread(() => Reset_Marked_Files_New(Item_Status.CatID, true), Filters.MAX_STACK_SIZE);
                                                                    thMain.Priority = ThreadPriority.Normal;
                                                                    thMain.Start();
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Logs the failed Exchange restore.
                                                            Manager.WriteLog("=> Exchange file Restored failed - " + Item_Status.OrigName);
                                                            // The item is left at stage 9 with DB_UPDATE_DONE
                                                            // false.
                                                            Item_Status.DB_UPDATE_DONE = false;
                                                            // PLUGIN_RESTORE_FAILED is set.
                                                            Item_Status.PLUGIN_RESTORE_FAILED = true;
                                                        }
                                                    }
                                                }
                                                #endregion
                                                #region Plugin restore - Hyper-V
                                                else if (Item_Status.Plugin == "Hyperv" || Item_Status.Plugin == "VMBackup") // For Hyper-V Backup
                                                {
                                                    // UPDATE_DB decides whether this item is reset at
                                                    // the end of the branch. Server-side restores, VMs
                                                    // without a HyperVCatID, and VMs whose import has
                                                    // finished all set it. A VM still waiting for its
                                                    // files does not.
                                                    bool UPDATE_DB = false;

                                                    // Hyper-V Restore
                                                    if (Filters.RTYPE_CLIENT || Filters.RTYPE_CLIENT_RALL)
                                                    {
                                                        // A HyperVCatID above 0 marks a VM backup set. Its
                                                        // restore starts only after every queued file of the
                                                        // set has reached stage 8 or above. For a
                                                        // differential, the full set it refers to must be
                                                        // complete as well.
                                                        if (Item_Status.HyperVCatID > 0)
                                                        {
                                                            // Called before lstHypeVCat is read below.
                                                            LoadHyperVCatInfo();

                                                            // DIV_INC becomes true once the full and
                                                            // differential .vmcx paths have been worked out and
                                                            // all needed files are present.
                                                            bool DIV_INC = false;
                                                            // The paths to the full and differential .vmcx files
                                                            // start empty.
                                                            string sFULL_VMCXPath = "", sDIFF_VMCXPath = "";
                                                            // STR_VMC_PATH holds the item's File value, which
                                                            // the branches below also use to match entries of
                                                            // the same VM.
                                                            string STR_VMC_PATH = Item_Status.File;

                                                            // For example, if 5 queue entries share this
                                                            // HyperVCatID and 4 are at stage 8 or above, the log
                                                            // shows (4/5), and the VM waits for a later pass.
                                                            long lngTotalcountHType = this.cRestoreList.Count(x => x.HyperVCatID == Item_Status.HyperVCatID);
                                                            long lngDonecountHType = this.cRestoreList.Count(x => x.HyperVCatID == Item_Status.HyperVCatID && x.Stage >= 8);

                                                            // Logs the set's progress, including the HyperVCatID
                                                            // and File.
                                                            Manager.WriteLog("Hyperv: [" + Item_Status.HyperVCatID + "] - " + Item_Status.File + " - (" + lngDonecountHType + "/" + lngTotalcountHType + ")");

                                                            // Continues only when every file of this set has
                                                            // been downloaded.
                                                            if (lngTotalcountHType == lngDonecountHType)
                                                            {
                                                                // Without catalog info nothing is set here, and the
                                                                // VM is not restored in this pass.
                                                                if (lstHypeVCat.Count > 0)
                                                                {
                                                                    // Get differential info
                                                                    HyperVCatalog HypItem = lstHypeVCat.FirstOrDefault(x => x.HyperVCatID == Item_Status.HyperVCatID);

                                                                    // A set with no matching catalog entry leaves
                                                                    // DIV_INC false.
                                                                    if (HypItem != null)
                                                                    {
                                                                        // A differential set also needs its full set, the
                                                                        // one named by FullRefID, to be complete. Both .vmcx
                                                                        // paths are then cut off just after the VM's File
                                                                        // segment. For example, "D:\VM\Guest1\Virtual
                                                                        // Machines\x.vmcx" with File "Guest1" becomes
                                                                        // "D:\VM\Guest1".
                                                                        if (HypItem.IsDifferential)
                                                                        {
                                                                            // Counts the full set's entries and how many of them
                                                                            // are at stage 8 or above.
                                                                            lngTotalcountHType = this.cRestoreList.Count(x => x.HyperVCatID == HypItem.FullRefID);
                                                                            lngDonecountHType = this.cRestoreList.Count(x => x.HyperVCatID == HypItem.FullRefID && x.Stage >= 8);

                                                                            // Logs at level 3 the full set's progress.
                                                                            Manager.WriteLog("Hyperv: (F) : [" + HypItem.FullRefID + "] - " + Item_Status.File + " - (" + lngDonecountHType + "/" + lngTotalcountHType + ")", 3);

                                                                            // The .vmcx paths are looked up only when every file
                                                                            // of the full set has been downloaded.
                                                                            if (lngTotalcountHType == lngDonecountHType)
                                                                            {
                                                                                // Get .vmcx file name
                                                                                RestoreList DiffExist = this.cRestoreList.FirstOrDefault(x => x.HyperVCatID == Item_Status.HyperVCatID && x.OrigName.Contains(".vmcx"));

                                                                                // If no .vmcx entry is found, the differential path
                                                                                // stays empty.
                                                                                if (DiffExist != null)
                                                                                {
                                                                                    sDIFF_VMCXPath = DiffExist.OrigName;
                                                                                    // The path is cut at the first place where File
                                                                                    // appears, so a File value that also occurs earlier
                                                                                    // in the path shortens it at that earlier place.
                                                                                    sDIFF_VMCXPath = sDIFF_VMCXPath.Substring(0, sDIFF_VMCXPath.IndexOf(DiffExist.File) + DiffExist.File.Length);
                                                                                }

                                                                                // Looks up the .vmcx entry of the full set.
                                                                                DiffExist = this.cRestoreList.FirstOrDefault(x => x.HyperVCatID == HypItem.FullRefID && x.OrigName.Contains(".vmcx"));

                                                                                // If none is found, the full path stays empty.
                                                                                if (DiffExist != null)
                                                                                {
                                                                                    sFULL_VMCXPath = DiffExist.OrigName;
                                                                                    // The full path is cut the same way as the
                                                                                    // differential path.
                                                                                    sFULL_VMCXPath = sFULL_VMCXPath.Substring(0, sFULL_VMCXPath.IndexOf(DiffExist.File) + DiffExist.File.Length);
                                                                                }

                                                                                // Both sets are present, so the restore can go
                                                                                // ahead.
                                                                                DIV_INC = true;
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            // For a full set, another queued set with the same
                                                                            // File is taken as that VM's differential. If one is
                                                                            // found, it must also be complete before the
                                                                            // restore, and the roles are filled the other way
                                                                            // round: this set gives the full path and the other
                                                                            // set the differential path.
                                                                            RestoreList DiffExist = this.cRestoreList.FirstOrDefault(x => x.File == Item_Status.File && x.HyperVCatID > 0 && x.HyperVCatID != Item_Status.HyperVCatID);

                                                                            if (DiffExist != null)
                                                                            {
                                                                                // Counts the other set's entries and how many of
                                                                                // them are at stage 8 or above.
                                                                                lngTotalcountHType = this.cRestoreList.Count(x => x.HyperVCatID == DiffExist.HyperVCatID);
                                                                                lngDonecountHType = this.cRestoreList.Count(x => x.HyperVCatID == DiffExist.HyperVCatID && x.Stage >= 8);

                                                                                // Logs at level 3 the other set's progress.
                                                                                Manager.WriteLog("Hyperv: (D) : [" + DiffExist.HyperVCatID + "] - " + Item_Status.File + " - (" + lngDonecountHType + "/" + lngTotalcountHType + ")", 3);

                                                                                // The paths are looked up only when every file of
                                                                                // the other set has been downloaded.
                                                                                if (lngTotalcountHType == lngDonecountHType)
                                                                                {
                                                                                    RestoreList FullExist = this.cRestoreList.FirstOrDefault(x => x.HyperVCatID == Item_Status.HyperVCatID && x.OrigName.Contains(".vmcx"));

                                                                                    // If this set has no .vmcx entry, the full path
                                                                                    // stays empty.
                                                                                    if (FullExist != null)
                                                                                    {
                                                                                        sFULL_VMCXPath = FullExist.OrigName;
                                                                                        // The full path is cut off just after the File
                                                                                        // segment.
                                                                                        sFULL_VMCXPath = sFULL_VMCXPath.Substring(0, sFULL_VMCXPath.IndexOf(FullExist.File) + FullExist.File.Length);
                                                                                    }

                                                                                    // Looks up the .vmcx entry of the other set.
                                                                                    FullExist = this.cRestoreList.FirstOrDefault(x => x.HyperVCatID == DiffExist.HyperVCatID && x.OrigName.Contains(".vmcx"));

                                                                                    // If the other set has no .vmcx entry, the
                                                                                    // differential path stays empty.
                                                                                    if (FullExist != null)
                                                                                    {
                                                                                        sDIFF_VMCXPath = FullExist.OrigName;
                                                                                        // The differential path is cut off just after the
                                                                                        // File segment.
                                                                                        sDIFF_VMCXPath = sDIFF_VMCXPath.Substring(0, sDIFF_VMCXPath.IndexOf(FullExist.File) + FullExist.File.Length);
                                                                                    }

                                                                                    // Both sets are present, so the restore can go
                                                                                    // ahead.
                                                                                    DIV_INC = true;
                                                                                }
                                                                            }
                                                                            else
                                                                            {
                                                                                // A full set with no differential queued uses its
                                                                                // own .vmcx entry. Its OrigName is passed in full,
                                                                                // without cutting, and the differential path is
                                                                                // empty.
                                                                                RestoreList FullExist = this.cRestoreList.FirstOrDefault(x => x.HyperVCatID == Item_Status.HyperVCatID && x.OrigName.Contains(".vmcx"));

                                                                                if (FullExist != null)
                                                                                {
                                                                                    sFULL_VMCXPath = FullExist.OrigName;
                                                                                    sDIFF_VMCXPath = "";
                                                                                }

                                                                                // DIV_INC is set even if no .vmcx entry was found.
                                                                                // In that case the restore is called with an empty
                                                                                // full path.
                                                                                DIV_INC = true;
                                                                            }
                                                                        }
                                                                    }
                                                                }

                                                                // Status 1 means another item of the same VM has
                                                                // already started the import in this pass or an
                                                                // earlier one. This item is skipped and keeps its
                                                                // stage.
                                                                if (Item_Status.HyperVExportStatus == 1)
                                                                {
                                                                    continue;
                                                                }

                                                                if (DIV_INC)
                                                                {
                                                                    // Only an item whose status is still 0 starts the
                                                                    // import, so the VM is imported once even though
                                                                    // each of its files reaches this code.
                                                                    if (Item_Status.HyperVExportStatus == 0)
                                                                    {
                                                                        // Prevents double call
                                                                        Parallel.ForEach(this.cRestoreList.Where(x => x.File == Item_Status.File), l => l.HyperVExportStatus = 1);

                                                                        // Logs at level 0 the HYPERV_RESTORE_IN_PROGRESS
                                                                        // flag and both .vmcx paths before the restore.
                                                                        Manager.WriteLog("Hyper: HYPERV_RESTORE_IN_PROGRESS => " + HYPERV_RESTORE_IN_PROGRESS.ToString(), 0);
                                                                        // Logs at level 0 the full .vmcx path.
                                                                        Manager.WriteLog("Hyper: sFULL_VMCXPath => " + sFULL_VMCXPath, 0);
                                                                        // Logs at level 0 the differential .vmcx path.
                                                                        Manager.WriteLog("Hyper: sDIFF_VMCXPath => " + sDIFF_VMCXPath, 0);

                                                                        // The flag is set here before the restore call. No
                                                                        // test of it is made in this branch.
                                                                        HYPERV_RESTORE_IN_PROGRESS = true;

                                                                        // RestoreHyperVMachine gets the item, its File value
                                                                        // and both .vmcx paths.
                                                                        if (RestoreHyperVMachine(Item_Status, STR_VMC_PATH, sFULL_VMCXPath, sDIFF_VMCXPath))
                                                                        {
                                                                            // Status 2 on all of the VM's entries lets each of
                                                                            // them set UPDATE_DB when it is next processed.
                                                                            Parallel.ForEach(this.cRestoreList.Where(x => x.File == Item_Status.File), l => l.HyperVExportStatus = 2);

                                                                            // ************************** Reset database & update log messages *******************
                                                                            UPDATE_DB = true;
                                                                        }
                                                                        else
                                                                        {
                                                                            // On failure all of the VM's entries get status 3
                                                                            // and PLUGIN_RESTORE_FAILED. Status 3 matches
                                                                            // neither the skip nor the status 2 test, so those
                                                                            // entries are not reset here.
                                                                            Parallel.ForEach(this.cRestoreList.Where(x => x.File == Item_Status.File), l => l.HyperVExportStatus = 3);
                                                                            // Marks every entry of the VM as a failed plug-in
                                                                            // restore.
                                                                            Parallel.ForEach(this.cRestoreList.Where(x => x.File == Item_Status.File), l => l.PLUGIN_RESTORE_FAILED = true);

                                                                            // Logs at level 0 the failed restore with the VM's
                                                                            // File value.
                                                                            Manager.WriteLog("Hyperv: Restore failed => " + Item_Status.File, 0);
                                                                        }
                                                                    }
                                                                }
                                                            }

                                                            // This covers the VM's other files, which are not
                                                            // the item that ran the import. Once status 2 is
                                                            // set, each of them is reset when it comes through.
                                                            if (Item_Status.HyperVExportStatus == 2)
                                                                UPDATE_DB = true; // Import completed
                                                        }
                                                        else
                                                            UPDATE_DB = true; // Single VM
                                                    }
                                                    else
                                                        UPDATE_DB = true; // Auto check restore from cloud

                                                    // Resets the item to stage 11 and then skips the
                                                    // rest of the loop body for it.
                                                    if (UPDATE_DB)
                                                    {
                                                        // ************************** Reset database & update log messages *******************
                                                        if (DBConn.DB_Type == (int)DBConnType.RX_SQ_DBF)
                                                        {
                                                            // Lock for the RX_SQ_DBF database type.
                                                            lock (this)
                                                            {
                                                                // Stage 11 is set together with the reset call.
                                                                Item_Status.Stage = 11;
                                                                Reset_Marked_Files_New(Item_Status.CatID, true);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Stage 11 is set before the reset runs.
                                                            Item_Status.Stage = 11;

                                                            // RUN_Via_SourceCode selects the inline reset.
                                                            if (Manager.RUN_Via_SourceCode)
                                                                Reset_Marked_Files_New(Item_Status.CatID, true);
                                                            else
                                                            {
                                                                // Starts the reset thread for this catalog ID.
                                                                thMain = new Thread(() => Reset_Marked_Files_New(Item_Status.CatID, true), Filters.MAX_STACK_SIZE);
                                                                thMain.Priority = ThreadPriority.Normal;
                                                                thMain.Start();
                                                            }
                                                        }

                                                        // This continue moves on to the next item in the
                                                        // snapshot.
                                                        continue;
                                                    }
                                                }
                                                #endregion
                                                #region Plugin restore - Exchange Server Database Level
                                                else if (Item_Status.Plugin.Trim().ToLower() == "exchange server-database level") // For Exchange DB Backup
                                                {
                                                    // Exchange Database Level Restore
                                                    Manager.WriteLog("Exchange DB => " + Item_Status.DCMP_DEST);

                                                    // .rbexvss GUI extension will represent file type as zip file. User can select it
                                                    // to restore and manually restore it to original location.

                                                    if (Delimon.Win32.IO.File.Exists(Item_Status.DCMP_DEST))
                                                    {
                                                        // The downloaded file keeps its content and is only
                                                        // renamed to .zip. By default the .zip sits next to
                                                        // the download. With a restore location set, it goes
                                                        // into an "Exchange Database" subfolder there, which
                                                        // is created on demand.
                                                        string sFName = Delimon.Win32.IO.Path.GetFileName(Item_Status.DCMP_DEST);
                                                        // The default name replaces ".rbexvss" anywhere in
                                                        // the path.
                                                        string sZipName = Item_Status.DCMP_DEST.Replace(".rbexvss", ".zip");

                                                        if (!String.IsNullOrEmpty(Filters.Restore_Location))
                                                        {
                                                            // The subfolder path is built under the restore
                                                            // location.
                                                            sZipName = AppendBS(Filters.Restore_Location) + "Exchange Database";

                                                            // Creates the subfolder when it does not exist.
                                                            if (!Delimon.Win32.IO.Directory.Exists(sZipName))
                                                                Delimon.Win32.IO.Directory.CreateDirectory(sZipName);

                                                            if (Delimon.Win32.IO.Directory.Exists(sZipName))
                                                            {
                                                                // For example, "x.rbexvss" becomes
                                                                // "<Restore_Location>\Exchange Database\x.zip".
                                                                sZipName = AppendBS(Filters.Restore_Location) + "Exchange Database\\" + sFName.Replace(".rbexvss", ".zip");
                                                            }
                                                        }

                                                        // Logs the chosen .zip path.
                                                        Manager.WriteLog("ZipName => " + sZipName);

                                                        // This move is not wrapped in its own try. If it
                                                        // throws, the per-item catch logs the error, and the
                                                        // item keeps its stage for a later pass.
                                                        Delimon.Win32.IO.File.Move(Item_Status.DCMP_DEST, sZipName);

                                                        // ************************** Reset database & update log messages *******************
                                                        if (DBConn.DB_Type == (int)DBConnType.RX_SQ_DBF)
                                                        {
                                                            // Same reset pattern, reached after the move
                                                            // succeeds.
                                                            lock (this)
                                                            {
                                                                // Stage 11 is set inside the lock.
                                                                Item_Status.Stage = 11;
                                                                Reset_Marked_Files_New(Item_Status.CatID, true);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Stage 11 is set before the reset runs.
                                                            Item_Status.Stage = 11;

                                                            // RUN_Via_SourceCode selects the inline reset.
                                                            if (Manager.RUN_Via_SourceCode)
                                                                Reset_Marked_Files_New(Item_Status.CatID, true);
                                                            else
                                                            {
                                                                // Starts the reset thread for this catalog ID.
                                                                thMain = new Thread(() => Reset_Marked_Files_New(Item_Status.CatID, true), Filters.MAX_STACK_SIZE);
                                                                thMain.Priority = ThreadPriority.Normal;
                                                                thMain.Start();
                                                            }
                                                        }

                                                        // Moves on to the next item in the snapshot.
                                                        continue;
                                                    }
                                                    else
                                                        Manager.WriteLog("File not exist => " + Item_Status.DCMP_DEST);
                                                }
                                                #endregion
                                                #endregion
                                            }
                                            }
                                            #endregion

                                            #region Individual restore operations
                                            else
                                            {
                                                #region Individual restore operations

                                                // Logs at level 3 that this is a plain file with no
                                                // plug-in, together with its decompressed path.
                                                Manager.WriteLog("=> ISS => DB(1) => " + fName, 3);
                                                // Logs at level 3 the decompressed path.
                                                Manager.WriteLog("=> ISS => DB => " + Item_Status.DCMP_DEST, 3);

                                                // This loop runs once if the file is there, and up
                                                // to once more if it appears during the retries. A
                                                // continue inside it restarts this loop, not the
                                                // foreach, and the break at the end leaves it.
                                                while (true) // Check loop
                                                {
                                                    // Only a file that exists at DCMP_DEST is finished
                                                    // and reset. A missing file goes to the retry
                                                    // branch.
                                                    if (Delimon.Win32.IO.File.Exists(Item_Status.DCMP_DEST))
                                                    {
                                                        try
                                                        {
                                                            #region Add to Completed list
                                                            // The catalog ID is added to lstRestored only if it
                                                            // is not already there, so running this again for
                                                            // the same item adds no duplicate.
                                                            try
                                                            {
                                                                // Each entry holds the catalog ID and original name.
                                                                if (!this.lstRestored.Any(x => x.CatID == Item_Status.CatID))
                                                                    this.lstRestored.Add(new FinalList(Item_Status.CatID, Item_Status.OrigName));
                                                            }
                                                            catch { }
                                                            #endregion

                                                            // Move file - Mail File
                                                            if (Item_Status.DCMP_DEST.Contains(Item_Status.StoreName))
                                                            {
                                                                // Files whose decompressed path contains StoreName
                                                                // are copied or renamed here. Other files skip this
                                                                // block and are only reset below. Long-path items,
                                                                // with LPathID above 0 or DestPathTooLong set, are
                                                                // copied to the original or alternate path. The rest
                                                                // are renamed to a name that is valid on the file
                                                                // system, in their current folder.
                                                                if (Item_Status.LPathID > 0 || Item_Status.DestPathTooLong)
                                                                {
                                                                    // sLPath holds the long-path destination.
                                                                    string sLPath = "";

                                                                    // Prepare original path

                                                                    #region Destination Path
                                                                    if (!String.IsNullOrEmpty(Filters.Restore_Location) && Filters.Original_Location == false)
                                                                        sLPath = Filters.Restore_Location + Item_Status.OrigName.Substring(2);
                                                                    else
                                                                        sLPath = Item_Status.OrigName;

                                                                    // Logs the long-path destination.
                                                                    Manager.WriteLog("=> ISS => LP => " + sLPath);

                                                                    try
                                                                    {
                                                                        // The destination folder is checked first, and
                                                                        // check_Directory_Exist is called when the folder is
                                                                        // missing.
                                                                        string sDirName = Delimon.Win32.IO.Path.GetDirectoryName(sLPath);

                                                                        if (!Delimon.Win32.IO.Directory.Exists(sDirName))
                                                                        {
                                                                            // Logs a marker before the folder check.
                                                                            Manager.WriteLog("=> ISS => LP-1");
                                                                            // Its result is not used. The Directory.Exists test
                                                                            // below decides whether the copy runs.
                                                                            check_Directory_Exist(sDirName);
                                                                        }

                                                                        // An existing file at the destination is deleted
                                                                        // first.
                                                                        if (Delimon.Win32.IO.File.Exists(sLPath))
                                                                        {
                                                                            // Logs the path of the file about to be deleted.
                                                                            Manager.WriteLog("DELE -  " + sLPath);
                                                                            Delimon.Win32.IO.File.Delete(sLPath);
                                                                        }

                                                                        if (Delimon.Win32.IO.Directory.Exists(sDirName))
                                                                        {
                                                                            // The file is copied, not moved, with overwrite on,
                                                                            // so the decompressed file is kept at DCMP_DEST.
                                                                            Delimon.Win32.IO.File.Copy(Item_Status.DCMP_DEST, sLPath, true);
                                                                        }

                                                                        // Logs a marker after the copy step.
                                                                        Manager.WriteLog("=> ISS => LP-2");

                                                                        // Success is judged only by the destination file
                                                                        // existing. Status is set to success only in that
                                                                        // case.
                                                                        if (!(Delimon.Win32.IO.File.Exists(sLPath)))
                                                                            Manager.WriteLog("=> ISS => LP-Not Restored : " + sLPath);
                                                                        else
                                                                        {
                                                                            // Logs the restored path.
                                                                            Manager.WriteLog("=> ISS => LP-Restored : " + sLPath);
                                                                            // Marks the item's Status as success.
                                                                            Item_Status.Status = (int)StatusTypes.Success;
                                                                        }
                                                                    }
                                                                    catch (Exception)
                                                                    {
                                                                        // Any error in the long-path copy sets
                                                                        // LONGPATH_RESTORE_FAILED and an error text. The
                                                                        // item is still reset below.
                                                                        Item_Status.LONGPATH_RESTORE_FAILED = true;
                                                                        // Stores the error text on the item.
                                                                        Item_Status.Exception = "Longpath restore failed";
                                                                    }

                                                                    #endregion
                                                                }
                                                                else
                                                                {
                                                                    #region Rename Unicode to Ascii if available

                                                                    // Takes the file name after the last backslash of
                                                                    // OrigName. If OrigName has no backslash,
                                                                    // LastIndexOf gives -1, so the whole name is used.
                                                                    string sUFile = Item_Status.OrigName.Substring(Item_Status.OrigName.LastIndexOf("\\") + 1);
                                                                    // UnicodeToAscii converts the name before the
                                                                    // replacements below.
                                                                    sUFile = UnicodeToAscii(sUFile);

                                                                    try
                                                                    {
                                                                        // Logs the converted name.
                                                                        Manager.WriteLog("sUFile => " + sUFile);

                                                                        // Each character Windows does not allow in file
                                                                        // names is replaced with "_". For example, if
                                                                        // UnicodeToAscii leaves "Re: Budget?.msg" as it is,
                                                                        // the name becomes "Re_ Budget_.msg".
                                                                        sUFile = sUFile.Replace("\\", "_");
                                                                        sUFile = sUFile.Replace("/", "_");
                                                                        sUFile = sUFile.Replace(":", "_");
                                                                        sUFile = sUFile.Replace("?", "_");
                                                                        sUFile = sUFile.Replace("*", "_");
                                                                        sUFile = sUFile.Replace("\"", "_");
                                                                        sUFile = sUFile.Replace("<", "_");
                                                                        sUFile = sUFile.Replace(">", "_");
                                                                        sUFile = sUFile.Replace("|", "_");
                                                                    }
                                                                    catch { }

                                                                    // The new name stays in the folder of the
                                                                    // decompressed file, so this is a rename in place
                                                                    // and not a move to the original location.
                                                                    string sUnicodeName = AppendBS(Delimon.Win32.IO.Path.GetDirectoryName(Item_Status.DCMP_DEST)) + sUFile;

                                                                    try
                                                                    {
                                                                        // Logs the new path.
                                                                        Manager.WriteLog("sUnicodeName => " + sUnicodeName);

                                                                        // The folder of the decompressed file is checked,
                                                                        // and check_Directory_Exist is called when it is
                                                                        // missing.
                                                                        string sDirName = Delimon.Win32.IO.Path.GetDirectoryName(Item_Status.DCMP_DEST);

                                                                        if (!Delimon.Win32.IO.Directory.Exists(sDirName))
                                                                        {
                                                                            // Logs a marker before the folder check.
                                                                            Manager.WriteLog("=> ISS => UC-1");
                                                                            // Its result is not used here.
                                                                            check_Directory_Exist(sDirName);
                                                                        }

                                                                        // A file already at the new name is deleted so that
                                                                        // the move can go ahead.
                                                                        if (Delimon.Win32.IO.File.Exists(sUnicodeName))
                                                                        {
                                                                            // Logs the path of the file about to be deleted.
                                                                            Manager.WriteLog("DELE -  " + sUnicodeName);
                                                                            Delimon.Win32.IO.File.Delete(sUnicodeName);
                                                                        }

                                                                        // Unlike the long-path copy, this moves the file, so
                                                                        // DCMP_DEST no longer exists afterwards.
                                                                        Delimon.Win32.IO.File.Move(Item_Status.DCMP_DEST, sUnicodeName);

                                                                        // Status is set to success only if the renamed file
                                                                        // exists.
                                                                        if (!Delimon.Win32.IO.File.Exists(sUnicodeName))
                                                                            Manager.WriteLog("=> ISS => UC-Not Restored : " + sUnicodeName);
                                                                        else
                                                                        {
                                                                            // Logs the renamed path.
                                                                            Manager.WriteLog("=> ISS => UC-Restored : " + sUnicodeName);
                                                                            // Marks the item's Status as success.
                                                                            Item_Status.Status = (int)StatusTypes.Success;
                                                                        }
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        // A rename failure reuses LONGPATH_RESTORE_FAILED,
                                                                        // with its own error text, and is logged at level 0.
                                                                        Item_Status.LONGPATH_RESTORE_FAILED = true;
                                                                        // Stores the error text on the item.
                                                                        Item_Status.Exception = "UC restore failed";

                                                                        // Logs at level 0 the rename error.
                                                                        Manager.WriteLog("Excp(Unicode) - " + ex.Message.ToString(), 0);
                                                                    }

                                                                    #endregion
                                                                }
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // Logs at level 0 any error from the copy or rename
                                                            // block.
                                                            Manager.WriteLog("Excp(Item_Status_Success) - " + ex.Message.ToString(), 0);
                                                        }

                                                        // ************************** Reset database & update log messages *******************
                                                        if (DBConn.DB_Type == (int)DBConnType.RX_SQ_DBF)
                                                        {
                                                            // The reset runs whatever the copy or rename block
                                                            // did, so a plain file reaches stage 11 even when
                                                            // its move failed.
                                                            lock (this)
                                                            {
                                                                // Stage 11 is set together with the reset call.
                                                                Item_Status.Stage = 11;
                                                                Reset_Marked_Files_New(Item_Status.CatID, true);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Stage 11 is set before the reset runs.
                                                            Item_Status.Stage = 11;

                                                            // RUN_Via_SourceCode selects the inline reset.
                                                            if (Manager.RUN_Via_SourceCode)
                                                                Reset_Marked_Files_New(Item_Status.CatID, true);
                                                            else
                                                            {
                                                                // Starts the reset thread for this catalog ID.
                                                                thMain = new Thread(() => Reset_Marked_Files_New(Item_Status.CatID, true), Filters.MAX_STACK_SIZE);
                                                                thMain.Priority = ThreadPriority.Normal;
                                                                thMain.Start();
                                                            }
                                                        }
                                                    }
                                                    else // Else of 'File.Exists()'
                                                    {
                                                        // A missing file is checked three more times, 5
                                                        // seconds apart, so the item can wait up to about 15
                                                        // seconds inside this pass.
                                                        bool bFileFound = false;

                                                        // The loop stops early as soon as the file appears.
                                                        for (int i = 0; i < 3; i++)
                                                        {
                                                            try
                                                            {
                                                                // Waits 5 seconds before each check.
                                                                Do_While_Delay(5000);

                                                                // The same existence check as at the top of the
                                                                // check loop.
                                                                if (Delimon.Win32.IO.File.Exists(Item_Status.DCMP_DEST))
                                                                {
                                                                    // Records that the file was found.
                                                                    bFileFound = true;
                                                                    break;
                                                                }
                                                            }
                                                            catch { }
                                                        }

                                                        // When the file shows up, the check loop starts
                                                        // again and goes through the file-exists branch in
                                                        // this same pass.
                                                        if (bFileFound)
                                                            continue;

                                                        // After three failed checks the item is only logged
                                                        // at level 3. It keeps stage 8 and is checked again
                                                        // on the next pass.
                                                        Manager.WriteLog("=> ISS => FNE => File not exists - " + Item_Status.DCMP_DEST, 3);
                                                    } // File not found

                                                    // Both branches leave the check loop here, except a
                                                    // found file, which restarted it through the
                                                    // continue.
                                                    break;
                                                }
                                                #endregion
                                            }
                                            #endregion
                                        }
                                        else if (Item_Status.Stage > 9)
                                        {
                                            // Items at stage 10 or 11 come here, including items
                                            // moved to 11 in an earlier pass. Stage 12 items are
                                            // not selected by the snapshot.
                                            Manager.WriteLog("=> ISS => DB(2) => " + fName, 3);

                                            // Cancelled files have set stage to it's minimum value (5) after restore stopped.
                                            // After Resume, CheckForRestoreFiles() function will reset such cancelled files to continue restore again.

                                            if (Item_Status.Stage != 12)
                                            {
                                                // ************************** Remove from Completed list - use single list **********************
                                                try
                                                {
                                                    // Single throws when no entry, or more than one
                                                    // entry, has this catalog ID. The empty catch then
                                                    // leaves lstRestored unchanged. Only a single match
                                                    // is removed.
                                                    FinalList lstRes = lstRestored.Single(r => r.CatID == Item_Status.CatID);

                                                    // Removes the matched entry.
                                                    if (lstRes != null)
                                                        lstRestored.Remove(lstRes);
                                                }
                                                catch { }

                                                // ************************** Reset database & update log messages *******************
                                                if (DBConn.DB_Type == (int)DBConnType.RX_SQ_DBF)
                                                {
                                                    // Same reset pattern. Stage 10 items are moved to 11
                                                    // here.
                                                    lock (this)
                                                    {
                                                        // Stage 11 is set together with the reset call.
                                                        Item_Status.Stage = 11;
                                                        Reset_Marked_Files_New(Item_Status.CatID, true);
                                                    }
                                                }
                                                else
                                                {
                                                    // Stage 11 is set before the reset runs.
                                                    Item_Status.Stage = 11;

                                                    // RUN_Via_SourceCode selects the inline reset.
                                                    if (Manager.RUN_Via_SourceCode)
                                                        Reset_Marked_Files_New(Item_Status.CatID, true);
                                                    else
                                                    {
                                                        // Starts the reset thread for this catalog ID.
                                                        thMain = new Thread(() => Reset_Marked_Files_New(Item_Status.CatID, true), Filters.MAX_STACK_SIZE);
                                                        thMain.Priority = ThreadPriority.Normal;
                                                        thMain.Start();
                                                    }
                                                }

                                                // ************************** Delete source files to avoid restart error *******************
                                                if (!String.IsNullOrEmpty(Item_Status.DCMP_SOURCE) && Delimon.Win32.IO.File.Exists(Item_Status.DCMP_SOURCE))
                                                {
                                                    // Deletes the compressed source, DCMP_SOURCE, if it
                                                    // is set and exists. A failed deletion is ignored.
                                                    try
                                                    {
                                                        // Logs the path before it is deleted.
                                                        Manager.WriteLog("DELETING : " + Item_Status.DCMP_SOURCE);
                                                        // Deletes the compressed source file.
                                                        Delimon.Win32.IO.File.Delete(Item_Status.DCMP_SOURCE);
                                                    }
                                                    catch { }
                                                }
                                            }
                                        }

                                    }
                                    catch (OutOfMemoryException)
                                    {
                                        // Out-of-memory in one item is logged, and Force_Resume is
                                        // called. The loop then goes on with the next item.
                                        Manager.WriteLog("Excp(OME)(ISS)");
                                        // Force_Resume is called right after the log line.
                                        Force_Resume();
                                    }
                                    catch (Exception ex)
                                    {
                                        // Logs at level 0 any other error for this item. The loop
                                        // goes on with the next one.
                                        Manager.WriteLog("Excp(Item_Status_Success) - " + ex.Message.ToString(), 0);
                                    }
                                }
                        } // End of foreach-loop
                    }
                }
            }
            catch (StackOverflowException)
            {
                // Logs the error and calls Force_Resume.
                Manager.WriteLog("Excp(SOE)(ISS)");
                Force_Resume();
            }
            catch (OutOfMemoryException)
            {
                // Out-of-memory outside the per-item handler is treated the same way: logged, then
                // Force_Resume.
                Manager.WriteLog("Excp(OME)(ISS)");
                Force_Resume();
            }
            catch (Exception ex)
            {
                // Logs at level 0 any other error from the pass.
                Manager.WriteLog("Excp(Item_Status_Success) - " + ex.Message.ToString(), 0);
            }

            // The 1-second delay and the flag reset come after the outer try/catch. They run after
            // every pass, a skipped pass or one that ended in a handled exception.
            // Counters.UpdateSuccessItemsInProgress is cleared only after the delay.
            Do_While_Delay(1000);
            Counters.UpdateSuccessItemsInProgress = false;
        }
    }
}
