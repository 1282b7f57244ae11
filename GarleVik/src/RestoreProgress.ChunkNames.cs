/*
 * Prepares restore entries for the restore form. It escapes text as XML character references,
 * resets an entry's marked files, reads modified dates for MySQL entries from the CATALOG table,
 * and loads chunk rows from Split_Data into the shared SplitRestoreList, starting a chunk download
 * when any are pending. Background work runs on new threads created with Filters.MAX_STACK_SIZE,
 * except when Manager.RUN_Via_SourceCode is set; then the same calls run inline. SplitRestoreList,
 * lstSplitIDs, the Filters download flags and thMain are shared state. Errors are written to
 * Manager.WriteLog and are not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualBasic;

namespace GarleVik
{
    public partial class RestoreProgress : Form
    {
        /// <summary>
        /// Holds the most recently started worker thread. Update_Status and get_ChunkNames both
        /// assign it, so each start replaces the reference to the previous thread, and neither
        /// method joins it.
        /// </summary>
        Thread thMain = null;

        /// <summary>
        /// Escapes text for XML as decimal character references: code units below 32, the five
        /// markup characters (" ' &amp; &lt; &gt;) and anything above 127, a surrogate pair as one
        /// reference to its code point. For example "é&lt;" becomes "&amp;#233;&amp;#60;". Any
        /// exception is swallowed and "" is returned, because the result is only assigned after
        /// the loop finishes.
        /// </summary>
        public string UnicodeToAscii(string sText)
        {
            string UnicodeToAscii = "";
            string sIn = "";
            int nIn = 0;

            try
            {
                // For empty text the loop below runs zero times anyway, so this check changes
                // nothing. Null behaves the same way: Strings.Len treats null as length 0, and the
                // result stays "".
                if (Strings.Len(sText + " ") == 1)
                {
                    UnicodeToAscii = "";
                }

                sIn = "";

                // n counts from 1 because Strings.Mid is 1-based. The .NET char calls below take n
                // - 1 as the 0-based index.
                for (int n = 1; n <= Strings.Len(sText); n++)
                {
                    // AscW yields a UTF-16 code unit. A character outside the BMP is a surrogate
                    // pair, and it takes one reference to its code point.
                    nIn = Strings.AscW(Strings.Mid(sText, n, 1));
                    if (nIn < 0)
                    {
                        nIn = 65536 + nIn;
                    }
                    else if (nIn < 32)
                    {
                        sIn = sIn + "&#" + nIn + ";";
                    }
                    else if (nIn == 34 | nIn == 39 | nIn == 38 | nIn == 60 | nIn == 62)
                    {
                        sIn = sIn + "&#" + nIn + ";";
                    }
                    else if (nIn > 127)
                    {
                        // Example: U+1F600 is the two code units 55357 and 56832. The pair
                        // converts to 128512, n++ skips the low unit, and the output is
                        // "&#128512;".
                        if (char.IsSurrogatePair(sText, n - 1)) { nIn = char.ConvertToUtf32(sText, n - 1); n++; }
                        sIn = sIn + "&#" + nIn + ";";
                    }
                    else
                    {
                        // Code units 32 to 127 other than the five markup characters are copied
                        // unchanged.
                        sIn += Strings.Mid(sText, n, 1);
                    }
                }

                UnicodeToAscii = sIn;
            }
            catch
            {
            }

            return UnicodeToAscii;
        }

        /// <summary>
        /// Logs the entry and resets its marked files by CatID. With an Access database the reset
        /// runs inline under lock(this), so concurrent callers take turns. Other database types run
        /// it on a new thread, unless Manager.RUN_Via_SourceCode forces an inline call.
        /// </summary>
        private void Update_Status(RestoreList USitem, bool bStatus)
        {
            try
            {
                Manager.WriteLog("Update_Status - " + USitem.OrigName + "; " + bStatus.ToString());

                if (DBConn.DB_Type == (int)DB_TYPE.Access)
                {
                    lock (this)
                    {
                        Reset_Marked_Files_New(USitem.CatID, bStatus);
                    }
                }
                else
                {
                    if (!Manager.RUN_Via_SourceCode)
                    {
                        // On this path the method returns before the reset finishes. Exceptions
                        // thrown inside the reset are not seen by the catch below, which only
                        // covers creating and starting the thread.
                        thMain = new Thread(() => Reset_Marked_Files_New(USitem.CatID, bStatus), Filters.MAX_STACK_SIZE);
                        thMain.Priority = ThreadPriority.Normal;
                        thMain.Start();
                    }
                    else
                    {
                        Reset_Marked_Files_New(USitem.CatID, bStatus);
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Update_Failed) - " + ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Fills ModifiedDate for every cRestoreList entry whose Plugin is "mysql" in any letter
        /// case, using a single CATALOG query for all of their IDs. An entry whose ID returns no
        /// row keeps its previous date.
        /// </summary>
        private void getModifiedDate()
        {
            try
            {
                // A null Plugin throws here and ends the method through the outer catch, so no
                // date is filled for any entry.
                List<RestoreList> lcRestoreList = cRestoreList.Where(x => x.Plugin.ToLower() == "mysql").ToList();
                if (lcRestoreList != null && lcRestoreList.Count() > 0)
                {
                    Manager.WriteLog("Calling => getModifiedDate()...");
                    // Builds a comma-separated ID list. For example, CatIDs 12 and 15 give "12,
                    // 15" and the clause IN (12, 15).
                    string sIDs = "";

                    foreach (RestoreList item in lcRestoreList.ToList())
                    {
                        try
                        {
                            if (string.IsNullOrEmpty(sIDs))
                            {
                                sIDs = item.CatID.ToString();
                            }
                            else
                            {
                                sIDs = sIDs + ", " + item.CatID.ToString();
                            }
                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp(getModifiedDate-1) - " + ex.Message.ToString(), 0);
                        }
                    }

                    if (!string.IsNullOrEmpty(sIDs))
                    {
                        string strSQL = "SELECT [ID], [ModifiedDate] FROM [CATALOG] WHERE [ID] IN (" + sIDs + ")";
                        System.Data.DataTable mrsRead = new System.Data.DataTable();
                        mrsRead = get_Data(strSQL);

                        if (mrsRead != null && mrsRead.Rows.Count > 0)
                        {
                            for (int i = 0; i < mrsRead.Rows.Count; i++)
                            {
                                try
                                {
                                    // A null ID becomes 0 and the row is skipped. An ID beyond the
                                    // Int32 range throws, and only that row is logged and skipped.
                                    long lngID = Convert.ToInt32(mrsRead.Rows[i]["ID"] == DBNull.Value ? 0 : Convert.ToInt32(mrsRead.Rows[i]["ID"]));
                                    if (lngID > 0)
                                    {
                                        // If several mysql entries share a CatID, only the first
                                        // one gets the date.
                                        RestoreList dr = lcRestoreList.FirstOrDefault(x => x.CatID == lngID);
                                        if (dr != null)
                                        {
                                            // A null ModifiedDate in the database is replaced with
                                            // the current local time.
                                            dr.ModifiedDate = Convert.ToDateTime(mrsRead.Rows[i]["ModifiedDate"] == DBNull.Value ? DateTime.Now : Convert.ToDateTime(mrsRead.Rows[i]["ModifiedDate"]));
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Manager.WriteLog("Excp(getModifiedDate-2) - " + ex.Message.ToString(), 0);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(getModifiedDate) - " + ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Loads the chunk records for one catalog, checks them against the expected chunk count,
        /// starts download_Chunks when any chunk still needs it, and finally records the catalog in
        /// lstSplitIDs. bBase switches every step to the entry's base copy: bsCatID, bsSplitCount
        /// and bsDOWNLOAD_FAILED. Any exception restarts the whole sequence after two seconds.
        /// iRetryCount is shared with the inner retry loop, so at most four retries are made in
        /// total across both loops.
        /// </summary>
        private void get_ChunkNames(RestoreList obj, bool bBase)
        {
            int iRetryCount = 0;
            long lngCatID = 0;

            while (true)
            {
                try
                {
                    string strFnTag = "get_ChunkNames - ";
                    lngCatID = obj.CatID;
                    int iSplitCount = obj.SplitCount;

                    if (bBase)
                    {
                        lngCatID = obj.bsCatID;
                        iSplitCount = obj.bsSplitCount;
                    }

                    Manager.WriteLog("GCN-1" + SplitRestoreList.Count);
                    // Locking obj serializes calls for the same entry. Calls for different entries
                    // can run this block at the same time, and all of them touch the shared
                    // SplitRestoreList and lstSplitIDs.
                    lock (obj)
                    {
                        Manager.WriteLog("Calling => get_ChunkNames()..." + lngCatID);

                        List<Split_List> oSplitList = SplitRestoreList.ToList();
                        // Split_Data is queried only when no chunk of this catalog is cached yet.
                        // A later call for the same catalog reuses the rows loaded before,
                        // including their RStatus.
                        if (oSplitList.Count(x => x.SplitCatID == lngCatID) == 0)
                        {
                            string strSQL = "Select * from [Split_Data] Where [CatID]=" + lngCatID;
                            System.Data.DataTable mrsRead = new System.Data.DataTable();
                            mrsRead = get_Data(strSQL);

                            if (mrsRead != null)
                            {
                                long lngSplitID = 0;
                                long lngCID = 0;
                                long lngFilesize = 0;
                                int iRStatus = 0;
                                string strSName = "";
                                string strFName = "";
                                string strGID = "";
                                string strMSID = "";

                                if (mrsRead.Rows.Count > 0)
                                {
                                    // A SplitCount of 0 skips this check. Example: SplitCount 4
                                    // with 3 rows marks the entry failed. The break then leaves
                                    // the outer loop, so no download starts and the catalog is not
                                    // added to lstSplitIDs.
                                    if (iSplitCount > 0 && !(iSplitCount == mrsRead.Rows.Count))
                                    {
                                        Manager.WriteLog("Download Failed: Chunk count mismatch(Catalog ID: " + lngCatID + ") => (" + iSplitCount + ", " + mrsRead.Rows.Count + ") => Filename: " + obj.OrigName.ToString(), 0);
                                        if (!bBase)
                                        {
                                            obj.DOWNLOAD_FAILED = true;
                                        }
                                        else
                                        {
                                            obj.bsDOWNLOAD_FAILED = true;
                                        }
                                        break;
                                    }

                                    Manager.WriteLog(strFnTag + "3 : SplitCount - " + mrsRead.Rows.Count);
                                    for (int i = 0; i < mrsRead.Rows.Count; i++)
                                    {
                                        lngSplitID = Convert.ToInt32(mrsRead.Rows[i]["splitID"] == DBNull.Value ? 0 : Convert.ToInt32(mrsRead.Rows[i]["splitID"]));
                                        lngCID = Convert.ToInt32(mrsRead.Rows[i]["CatID"] == DBNull.Value ? 0 : Convert.ToInt32(mrsRead.Rows[i]["CatID"]));
                                        lngFilesize = Convert.ToInt32(mrsRead.Rows[i]["Splitsize"] == DBNull.Value ? 0 : Convert.ToInt32(mrsRead.Rows[i]["Splitsize"]));
                                        strSName = Convert.ToString(mrsRead.Rows[i]["Storename"] == DBNull.Value ? "" : Convert.ToString(mrsRead.Rows[i]["Storename"]));
                                        strFName = Convert.ToString(mrsRead.Rows[i]["Splitname"] == DBNull.Value ? "" : Convert.ToString(mrsRead.Rows[i]["Splitname"]));
                                        // The status and cloud file ID columns are read in their
                                        // own try, so a failure there is only logged. The chunk is
                                        // still added, with iRStatus, strGID and strMSID as the
                                        // previous row left them, or at their initial 0 and "".
                                        try
                                        {
                                            iRStatus = Convert.ToInt16(mrsRead.Rows[i]["RStatus"] == DBNull.Value ? 0 : Convert.ToInt16(mrsRead.Rows[i]["RStatus"]));
                                            strGID = Convert.ToString(mrsRead.Rows[i]["GoogleDriveFileID"] == DBNull.Value ? "" : Convert.ToString(mrsRead.Rows[i]["GoogleDriveFileID"]));
                                            strMSID = Convert.ToString(mrsRead.Rows[i]["OneDriveFileID"] == DBNull.Value ? "" : Convert.ToString(mrsRead.Rows[i]["OneDriveFileID"]));
                                        }
                                        catch (Exception ex)
                                        {
                                            Manager.WriteLog("Excp(get_ChunkNames-1) - " + ex.Message.ToString(), 0);
                                        }

                                        // Chunks are deduplicated by SplitID across all catalogs.
                                        // A SplitID already in the list is not added again, even
                                        // under another CatID.
                                        if (SplitRestoreList.Count(x => x.SplitID == lngSplitID) == 0)
                                            SplitRestoreList.Add(new Split_List(lngSplitID, strSName, strFName, lngFilesize, lngCID, iRStatus, strGID, strMSID));
                                    }
                                }
                            }
                        }

                        while (true)
                        {
                            Manager.WriteLog("GCN-2: " + lngCatID + " => " + Filters.DOWNLOAD_CHUNK_IN_PROGRESS.ToString());
                            try
                            {
                                List<Split_List> oChunkList = SplitRestoreList.ToList();
                                // SplitRestoreList holds chunks of every catalog loaded so far;
                                // only this catalog's are counted. Any of them not at Status 1
                                // triggers a download; otherwise the entry is marked failed.
                                if (oChunkList.Count(x => x.SplitCatID == lngCatID && x.RStatus != 1) > 0)
                                {
                                    lock (obj)
                                    {
                                        // Only one chunk download is started at a time,
                                        // process-wide. If the flag is already set, nothing is
                                        // started for this catalog and the loop still breaks. The
                                        // nested lock on obj does not block, since Monitor locks
                                        // are re-entrant and this thread already holds it.
                                        if (!Filters.DOWNLOAD_CHUNK_IN_PROGRESS)
                                        {
                                            AddStatus("");
                                            Manager.WriteLog(strFnTag + "5 : SplitRestoreList - " + SplitRestoreList.Count);
                                            // The flag is set before the thread starts, so a
                                            // concurrent call that reaches the check above sees it
                                            // as set.
                                            Filters.DOWNLOAD_CHUNK_IN_PROGRESS = true;
                                            obj.bChunkDownloadTriggered = true;
                                            if (!Manager.RUN_Via_SourceCode)
                                            {
                                                thMain = new Thread(() => download_Chunks(lngCatID, bBase), Filters.MAX_STACK_SIZE);
                                                thMain.Priority = ThreadPriority.Normal;
                                                thMain.Start();
                                            }
                                            else
                                            {
                                                download_Chunks(lngCatID, bBase);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // This branch runs when the catalog has no cached chunks, for
                                    // example because Split_Data returned no rows, or when all of
                                    // its chunks have RStatus 1. The status update passes the
                                    // entry's own or base catalog ID, depending on bBase.
                                    if (!bBase)
                                    {
                                        Update_Chunk_Status(0, 0, obj.CatID, bBase);
                                    }
                                    else
                                    {
                                        Update_Chunk_Status(0, 0, obj.bsCatID, bBase);
                                    }

                                    if (!bBase)
                                    {
                                        obj.DOWNLOAD_FAILED = true;
                                    }
                                    else
                                    {
                                        obj.bsDOWNLOAD_FAILED = true;
                                    }
                                    // This clears Filters.DOWNLOAD_IN_PROGRESS, which is a
                                    // different flag from the DOWNLOAD_CHUNK_IN_PROGRESS checked
                                    // above.
                                    Filters.DOWNLOAD_IN_PROGRESS = false;
                                    Manager.WriteLog("No split data found for ID => (" + lngCatID + ") - " + obj.OrigName, 0);
                                }
                                break;
                            }
                            catch (Exception ex)
                            {
                                // The retry case is chosen by matching the exception message text:
                                // a list modified during enumeration, or a thread that cannot be
                                // started. Each waits via Do_While_Delay(2000) and retries while
                                // iRetryCount is below 4. Any other message, or a used-up count,
                                // logs and leaves the loop.
                                if (ex.Message.ToString().Contains("Collection was modified"))
                                {
                                    if (iRetryCount < 4)
                                    {
                                        Application.DoEvents();
                                        iRetryCount++;
                                        Do_While_Delay(2000);
                                        continue;
                                    }
                                }
                                else if (ex.Message.ToString().Contains("Thread is running or terminated"))
                                {
                                    if (iRetryCount < 4)
                                    {
                                        Application.DoEvents();
                                        iRetryCount++;
                                        Do_While_Delay(2000);
                                        continue;
                                    }
                                }
                                Manager.WriteLog("Excp(get_ChunkNames-2) - " + ex.Message.ToString(), 0);
                                break;
                            }
                        }

                        Manager.WriteLog("GCN-3: " + lngCatID);
                        try
                        {
                            // Registers the catalog only once, together with its bBase flag. This
                            // also runs after the failure branch above, so failed catalogs are
                            // listed too.
                            if (lstSplitIDs.ToList().Count(x => x.SplitCatID == lngCatID) == 0)
                            {
                                lstSplitIDs.Add(new SplitIDs(lngCatID, bBase));
                                Manager.WriteLog("lstSplitIDs count - " + lstSplitIDs.Count.ToString(), 0);
                            }
                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp(get_ChunkNames-3) - " + ex.Message.ToString(), 0);
                        }
                    }

                    Manager.WriteLog("GCN-4: " + lngCatID);
                    break;
                }
                catch (Exception ex)
                {
                    // A retry re-runs everything from reading CatID onward. Thread.Sleep blocks
                    // the calling thread for the two seconds.
                    if (iRetryCount < 4)
                    {
                        Application.DoEvents();
                        iRetryCount++;
                        Thread.Sleep(2000);
                        continue;
                    }
                    else
                    {
                        Manager.WriteLog("Excp(get_ChunkNames) - " + ex.Message.ToString() + " => " + lngCatID, 0);
                    }
                }
                // Reached only when the retry budget is used up and the exception has been logged;
                // the method then returns.
                break;
            }
        }
    }
}
