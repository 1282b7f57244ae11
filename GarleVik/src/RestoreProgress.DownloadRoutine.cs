/*
 * Moves each file of a restore batch through download, decryption and decompression by raising the
 * Stage and bsStage values of the RestoreList items in cRestoreList; the bs-prefixed fields track
 * a separate base file for each item. Download_Routine starts at most one item per call, and base
 * files come before new items. It loads the set's cloud settings through get_gDrive_Info and tries
 * a local copy with checkExist_In_BitBackup_Location and other locations. Only if the item is
 * still at stage 1 does it hand it to an HTTP or FTP downloader. Filters.DOWNLOAD_IN_PROGRESS is
 * shared: no new item starts while it is set, so each path either clears it or leaves it set after
 * handing the item on. Decrypt_Routine and Decompress_Routine then raise items from stage 2 to 3
 * and from 4 to 5 before calling Decrypt_File and Decompress_File.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using Delimon.Win32.IO;
using System.Data;

namespace GarleVik
{
    public partial class RestoreProgress : Form
    {
        /// <summary>
        /// Loads the cloud storage settings for one backup set from the CloudDrive table into
        /// gDriveList and decrypts the credential columns. It does nothing when gDriveList already
        /// holds any entry for iSetNameID. Rows whose CloudID is already listed are skipped. Any
        /// exception, from the query or from decryption, is logged and swallowed, and the list
        /// keeps whatever rows were added before the failure.
        /// </summary>
        void get_gDrive_Info(int iSetNameID)
        {
            try
            {
                Manager.WriteLog("CALLING get_gDrive_Info()...");
                // Each row returned for the set becomes its own gDrive_Info entry, so one set can
                // contribute several entries.
                string gDrive_SQlQuery = "SELECT CloudID, CloudType, SetID, AccessKey, SecretKey, BucketName, [Status], [Region], [RootFolder], [VersionNo], "
                                + " Dropbox_RedirectUri, Dropbox_AccessToken, Dropbox_RefreshToken "
                                + " FROM CloudDrive WHERE [SetID] = " + iSetNameID;
                // The cache check runs before the query, so a set that is already loaded costs no
                // database call; Download_Routine tests the same condition before calling.
                if (gDriveList.Count > 0)
                {
                    if (gDriveList.Count(item => item.SetID == iSetNameID) > 0)
                        return;
                }
                // A null table or zero rows leaves gDriveList unchanged, so a later call for the
                // same set queries again.
                DataTable dtSQLResults = get_Data(gDrive_SQlQuery);
                if (dtSQLResults != null)
                {
                    if (dtSQLResults.Rows.Count > 0)
                    {
                        // These hold one row at a time and are overwritten on each pass of the
                        // loop below.
                        int iCloudID = 0;
                        int iCloudType = 0;
                        int iSetID = 0;
                        string sAccessKey = "";
                        string sSecretKey = "";
                        string sBucketName = "";
                        int iStatus = 0;
                        string sRegion = "";
                        string sRootFolder = "";
                        string sVersionNo = "";
                        string sDropbox_RedirectUri = "";
                        string sDropbox_AccessToken = "";
                        string sDropbox_RefreshToken = "";

                        for (int i = 0; i < dtSQLResults.Rows.Count; i++)
                        {
                            // Each column maps DBNull to 0 for numbers or an empty string for
                            // text, so a partly filled row still produces an entry instead of
                            // throwing.
                            iCloudID = Convert.ToInt32(dtSQLResults.Rows[i]["CloudID"] == DBNull.Value ? 0 : Convert.ToInt32(dtSQLResults.Rows[i]["CloudID"]));
                            iCloudType = Convert.ToInt32(dtSQLResults.Rows[i]["CloudType"] == DBNull.Value ? 0 : Convert.ToInt32(dtSQLResults.Rows[i]["CloudType"]));
                            iSetID = Convert.ToInt32(dtSQLResults.Rows[i]["SetID"] == DBNull.Value ? 0 : Convert.ToInt32(dtSQLResults.Rows[i]["SetID"]));
                            sAccessKey = Convert.ToString(dtSQLResults.Rows[i]["AccessKey"] == DBNull.Value ? "" : Convert.ToString(dtSQLResults.Rows[i]["AccessKey"]));
                            sSecretKey = Convert.ToString(dtSQLResults.Rows[i]["SecretKey"] == DBNull.Value ? "" : Convert.ToString(dtSQLResults.Rows[i]["SecretKey"]));
                            sBucketName = Convert.ToString(dtSQLResults.Rows[i]["BucketName"] == DBNull.Value ? "" : Convert.ToString(dtSQLResults.Rows[i]["BucketName"]));
                            iStatus = Convert.ToInt32(dtSQLResults.Rows[i]["Status"] == DBNull.Value ? 0 : Convert.ToInt32(dtSQLResults.Rows[i]["Status"]));
                            sRegion = Convert.ToString(dtSQLResults.Rows[i]["Region"] == DBNull.Value ? "" : Convert.ToString(dtSQLResults.Rows[i]["Region"]));
                            sRootFolder = Convert.ToString(dtSQLResults.Rows[i]["RootFolder"] == DBNull.Value ? "" : Convert.ToString(dtSQLResults.Rows[i]["RootFolder"]));
                            sVersionNo = Convert.ToString(dtSQLResults.Rows[i]["VersionNo"] == DBNull.Value ? "" : Convert.ToString(dtSQLResults.Rows[i]["VersionNo"]));
                            sDropbox_RedirectUri = Convert.ToString(dtSQLResults.Rows[i]["Dropbox_RedirectUri"] == DBNull.Value ? "" : Convert.ToString(dtSQLResults.Rows[i]["Dropbox_RedirectUri"]));
                            sDropbox_AccessToken = Convert.ToString(dtSQLResults.Rows[i]["Dropbox_AccessToken"] == DBNull.Value ? "" : Convert.ToString(dtSQLResults.Rows[i]["Dropbox_AccessToken"]));
                            sDropbox_RefreshToken = Convert.ToString(dtSQLResults.Rows[i]["Dropbox_RefreshToken"] == DBNull.Value ? "" : Convert.ToString(dtSQLResults.Rows[i]["Dropbox_RefreshToken"]));

                            // Only the access key, secret key, bucket name, region and the two
                            // Dropbox tokens go through StringDecrypt. RootFolder, VersionNo and
                            // the redirect URI are stored as read, and an empty value from a
                            // DBNull column is still passed to StringDecrypt.
                            sAccessKey = Crypto.StringDecrypt(sAccessKey);
                            sSecretKey = Crypto.StringDecrypt(sSecretKey);
                            sBucketName = Crypto.StringDecrypt(sBucketName);
                            sRegion = Crypto.StringDecrypt(sRegion);
                            sDropbox_AccessToken = Crypto.StringDecrypt(sDropbox_AccessToken);
                            sDropbox_RefreshToken = Crypto.StringDecrypt(sDropbox_RefreshToken);

                            // Duplicates are detected by CloudID across the whole list, not by
                            // SetID. Both Add calls build the same entry; the empty-list branch
                            // only skips the lookup.
                            if (gDriveList.Count > 0)
                            {
                                if (gDriveList.Count(item => item.CloudID == iCloudID) == 0)
                                    gDriveList.Add(new gDrive_Info(iCloudID, iCloudType, iSetID, sAccessKey, sSecretKey, sBucketName, iStatus, sRegion, sRootFolder, sVersionNo, sDropbox_RedirectUri, sDropbox_AccessToken, sDropbox_RefreshToken));
                            }
                            else
                                gDriveList.Add(new gDrive_Info(iCloudID, iCloudType, iSetID, sAccessKey, sSecretKey, sBucketName, iStatus, sRegion, sRootFolder, sVersionNo, sDropbox_RedirectUri, sDropbox_AccessToken, sDropbox_RefreshToken));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(get_gDrive_Info) - " + ex.Message.ToString(), 0);
            }
        }
        /// <summary>
        /// Called repeatedly, it starts work on at most one item per call. It does nothing once
        /// done plus failed downloads reach Batch_Count, or while Filters.DOWNLOAD_IN_PROGRESS is
        /// set. Pending base files are served before new items at stage 0. Each candidate is first
        /// looked for in the BitBackup reference folders and in other locations. A server download
        /// starts only if the stage is still 1 after those checks.
        /// </summary>
        void Download_Routine()
        {
            try
            {
                Manager.WriteLog("Calling Download_Routine()...", 4);
                // Example: with Batch_Count 10, 7 done and 3 failed, 10 is not below 10, so the
                // call returns without touching any item.
                if (((Counters.Download_Done_Count + Counters.Download_Error_Count) < Counters.Batch_Count))
                {
                    Manager.WriteLog("=> Download_Routine() => " + Filters.DOWNLOAD_IN_PROGRESS, 4);
                    if (Filters.DOWNLOAD_IN_PROGRESS == false)
                    {
                        // Takes the first item whose main file is past stage 1, whose base file
                        // has not reached stage 2, which has a base catalog id, and whose base
                        // download has not failed. bsStage 8, set below for items without a base
                        // file, keeps an item out of this search.
                        var BasetItem = cRestoreList.FirstOrDefault(obj => obj.Stage > 1 && obj.bsStage < 2 && obj.bsCatID > 0 && !obj.bsDOWNLOAD_FAILED);

                        if (BasetItem != null)
                        {
                            // Size and log text are used only for logging; if formatting them
                            // fails, both are blanked and processing continues.
                            string sSize = "";
                            string sLOG = "";
                            try
                            {
                                sSize = "(" + SizeSuffix(Convert.ToInt64(BasetItem.bsOrigSize)) + ")";
                                sLOG = "(" + BasetItem.CatID + ")(B)(" + BasetItem.bsCatID + ") => " + sSize;
                                Manager.WriteLog("DOWNLOAD(B) :: " + sLOG + "; Filename - " + BasetItem.OrigName, 3);
                            }
                            catch
                            {
                                sSize = "";
                                sLOG = "";
                            }

                            // A split base file already handed to get_ChunkNames returns here
                            // before the flag is set, so later calls keep stopping on this item
                            // while it stays the first match.
                            if (BasetItem.bsSplit && BasetItem.bsSplit_NotExistInBB)
                            {
                                Manager.WriteLog("DR-1 => " + sLOG);
                                return;
                            }

                            try
                            {
                                // An empty bsBASE_FILE means the base lookup has not finished. The
                                // item keeps its bsStage and the flag is not set, so the next call
                                // checks it again.
                                if (string.IsNullOrEmpty(BasetItem.bsBASE_FILE))
                                {
                                    Manager.WriteLog(sLOG + " => BASE query execution in progress..");
                                    return;
                                }
                                else
                                    Manager.WriteLog(sLOG + " => BasePatchName : " + BasetItem.bsBasePatchName);
                            }
                            catch { }

                            // From here on, each path below either clears the flag or leaves it
                            // set after handing the item to get_ChunkNames or a downloader.
                            Filters.DOWNLOAD_IN_PROGRESS = true;
                            BasetItem.bsStage = 1;
                            show_Filename_InProgress(BasetItem.OrigName);

                            Manager.WriteLog("S3ID => " + BasetItem.S3ID);
                            Manager.WriteLog("DBXID => " + BasetItem.DBXID);
                            // cloudType ends true when any of S3ID, DBXID, GDID or ODID is
                            // positive; the else-if chain only stops testing once one matches.
                            bool cloudType = false;
                            if (BasetItem.S3ID > 0)
                                cloudType = true;
                            if (BasetItem.DBXID > 0)
                                cloudType = true;
                            else if (BasetItem.GDID > 0)
                                cloudType = true;
                            else if (BasetItem.ODID > 0)
                                cloudType = true;
                            if (cloudType)
                            {
                                // Cloud settings for the item's set are loaded only when
                                // gDriveList has no entry for that set yet.
                                if (gDriveList.Count(item => item.SetID == BasetItem.SetNameID) == 0)
                                {
                                    Manager.WriteLog("DR-2 => " + sLOG);
                                    get_gDrive_Info(BasetItem.SetNameID);
                                }
                            }
                            Manager.WriteLog("DR-3 => " + sLOG);
                            // On a hit, this copies the base file from the reference folder and
                            // sets bsStage to 6, which makes every later stage-1 test here false.
                            checkExist_In_BitBackup_Location(BasetItem, true);

                            if (BasetItem.bsStage == 1)
                            {
                                Manager.WriteLog("item.Split => " + BasetItem.bsSplit);
                                // A split base file missing from the reference folder is fetched
                                // in chunks. bsSplit_NotExistInBB makes later calls return early
                                // at the top, and DOWNLOAD_IN_PROGRESS stays set after
                                // get_ChunkNames is called.
                                if (BasetItem.bsSplit)
                                {
                                    BasetItem.bsSplit_NotExistInBB = true;
                                    get_ChunkNames(BasetItem, true);
                                    return;
                                }
                            }

                            Manager.WriteLog("DR-4 => " + sLOG);
                            // Other locations are checked only while the base file is still at
                            // stage 1, meaning the reference-folder copy did not complete it.
                            if (BasetItem.bsStage == 1)
                                checkExist_In_Other_Location(BasetItem, true);

                            Manager.WriteLog("DR-5 => " + sLOG);
                            // Only a base file still at stage 1 and not marked failed by the
                            // earlier checks can reach a server download.
                            if (BasetItem.bsStage == 1 & !BasetItem.bsDOWNLOAD_FAILED)
                            {
                                // When bsServer is false, nothing is downloaded: only the flag is
                                // cleared, and bsStage is left at 1.
                                if (BasetItem.bsServer)
                                {
                                    // With restore type disk or server, a server-held base file is
                                    // not downloaded. It is marked failed, the flag is cleared,
                                    // and Reset_Marked_Files_New runs for the item's CatID.
                                    if (Filters.RTYPE_DISK || Filters.RTYPE_SERVER)
                                    {
                                        Manager.WriteLog("DR-6 => " + sLOG);
                                        BasetItem.bsDOWNLOAD_FAILED = true;
                                        Filters.DOWNLOAD_IN_PROGRESS = false;

                                        try
                                        {
                                            // Locking on the form serializes this reset with any
                                            // other code that locks on this instance; exceptions
                                            // from it are ignored.
                                            lock (this)
                                            {
                                                Reset_Marked_Files_New(BasetItem.CatID, false);
                                            }
                                        }
                                        catch { }
                                    }
                                    else
                                    {
                                        Manager.WriteLog("DR-7 => " + sLOG);
                                        Manager.WriteLog("IsHttpDownload => " + Manager.IsHttpDownload);
                                        // HTTP takes precedence over FTP, and either FTP flag
                                        // selects the .NET FTP downloader; with none of them set,
                                        // the older FTP code is used. The true argument is the
                                        // same base-file flag that was passed to
                                        // checkExist_In_BitBackup_Location.
                                        if (Manager.IsHttpDownload)
                                            Download_File_HTTP(BasetItem, true);
                                        else if (Manager.IsFTPDownload || Manager.IsOtherFTPDownload)
                                            DownloadFile_NET_FTP(BasetItem, true);
                                        else
                                            DownloadFile_OLD_FTP(BasetItem, true);
                                    }
                                }
                                else
                                    Filters.DOWNLOAD_IN_PROGRESS = false;
                            }
                            else
                                Filters.DOWNLOAD_IN_PROGRESS = false;
                        }
                        else
                        {
                            // With no pending base file, the routine falls back to the first item
                            // at stage 0 whose download has not failed.
                            Manager.WriteLog("Download_Routine(N/P)..", 4);
                            var item = cRestoreList.FirstOrDefault(obj => obj.Stage == 0 && !obj.DOWNLOAD_FAILED);
                            if (item != null)
                            {
                                // An exception from formatting the size here goes to the outer
                                // catch before the item's Stage or the flag changes.
                                string sSize = "(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")";
                                string sLOG = "(" + item.CatID + ") => " + sSize;
                                // A split item already marked for chunk lookup returns here before
                                // its stage or the flag changes.
                                if (item.Split && item.Split_NotExistInBB)
                                {
                                    Manager.WriteLog("DR-1 => " + sLOG);
                                    return;
                                }

                                Manager.WriteLog("DOWNLOAD :: " + sLOG + "; Filename - " + item.OrigName, 3);
                                Filters.DOWNLOAD_IN_PROGRESS = true;
                                // Stage 1 marks the item as taken. The later tests compare against
                                // 1 to see whether a location check has already moved it to stage
                                // 6.
                                item.Stage = 1;
                                // A patch item (Patch 2) without a base catalog id starts
                                // get_BaseFile_Info. With RUN_Via_SourceCode set, the call runs
                                // inline; otherwise it runs on a new thread with a MAX_STACK_SIZE
                                // stack, held in thMain.
                                if (item.Patch == 2)
                                {
                                    if (item.Patch == 2 && item.bsCatID == 0)
                                    {
                                        Manager.WriteLog("DR-2 => " + sLOG);
                                        if (!Manager.RUN_Via_SourceCode)
                                        {
                                            thMain = new Thread(() => get_BaseFile_Info(item), Filters.MAX_STACK_SIZE);
                                            thMain.Priority = ThreadPriority.Normal;
                                            thMain.Start();
                                        }
                                        else
                                            get_BaseFile_Info(item);
                                    }
                                }
                                else
                                {
                                    // Items that are not patches and have no dependent file get
                                    // bsStage 8, which none of the bsStage tests in this file
                                    // match.
                                    if (!item.HasDependentFile)
                                        item.bsStage = 8;
                                }

                                // Items with a dependent file start get_SQLBaseFile_Info the same
                                // way. If both lookups start threads, thMain ends up referring to
                                // this one.
                                if (item.HasDependentFile)
                                {
                                    if (!Manager.RUN_Via_SourceCode)
                                    {
                                        thMain = new Thread(() => get_SQLBaseFile_Info(item), Filters.MAX_STACK_SIZE);
                                        thMain.Start();
                                    }
                                    else
                                        get_SQLBaseFile_Info(item);
                                }

                                show_Filename_InProgress(item.OrigName);

                                try
                                {
                                    // A zero-length item is not downloaded. An empty file is
                                    // created at the destination instead, with one retry.
                                    if (item.OrigSize == 0)
                                    {
                                        // bRetryCopy allows exactly two attempts: the first
                                        // failure sets it and loops, and the second marks the item
                                        // failed and leaves the loop.
                                        bool bRetryCopy = false;
                                        Manager.WriteLog("(Special Case) PrepSize & OrigSize is zero - CatID: " + sLOG);
                                        while (true)
                                        {
                                            try
                                            {
                                                string sCopyTo = set_Dest_Path(item, false);
                                                Manager.WriteLog("SC-1 => " + sLOG + sCopyTo);

                                                try
                                                {
                                                    // A failure to create the folder is only logged. The
                                                    // file steps below still run, and any failure from
                                                    // them takes the retry path.
                                                    if (!Directory.Exists(Path.GetDirectoryName(sCopyTo)))
                                                    {
                                                        Manager.WriteLog("SC-2 => " + sLOG + Path.GetDirectoryName(sCopyTo));
                                                        check_Directory_Exist(Path.GetDirectoryName(sCopyTo));
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    Manager.WriteLog("Excp(Zero bytes file) - " + ex.Message.ToString(), 0);
                                                }

                                                Manager.WriteLog("SC-3 => " + sLOG + sCopyTo);
                                                // Any existing file at the destination is deleted
                                                // first, so the result is a new empty file.
                                                if (File.Exists(sCopyTo))
                                                {
                                                    Manager.WriteLog("DELE -  " + sCopyTo);
                                                    File.Delete(sCopyTo);
                                                }
                                                Manager.WriteLog("SC-4 => " + sLOG + sCopyTo);
                                                CreateZeroBytesFile(sCopyTo);
                                                Manager.WriteLog("SC-5 => " + sLOG + sCopyTo);
                                                // Success is judged by the file existing afterwards.
                                                // Stage 6 with DCMP_STATUS 2 is the same finished
                                                // state that the BitBackup copy sets.
                                                if (File.Exists(sCopyTo))
                                                {
                                                    item.DCMP_STATUS = 2;
                                                    item.DCMP_DEST = sCopyTo;
                                                    item.Stage = 6;
                                                    item.DOWNLOAD_FAILED = false;
                                                    Filters.DOWNLOAD_IN_PROGRESS = false;
                                                    Manager.WriteLog("RESTORED    :(Zero bytes file) - " + sCopyTo, 0);
                                                }
                                                else
                                                    Manager.WriteLog("Unable to Create file - " + sCopyTo, 0);

                                                // An item still at stage 1 means the file was not
                                                // created. Example: the first miss sets bRetryCopy
                                                // and loops; the second miss sets DOWNLOAD_FAILED
                                                // and breaks.
                                                if (item.Stage == 1)
                                                {
                                                    if (!bRetryCopy)
                                                    {
                                                        bRetryCopy = true;
                                                        continue;
                                                    }
                                                    else
                                                        item.DOWNLOAD_FAILED = true;
                                                }
                                                break;
                                            }
                                            catch (Exception ex)
                                            {
                                                Manager.WriteLog("Excp(Zero bytes file) - " + ex.Message.ToString(), 0);
                                                if (item.Stage == 1)
                                                {
                                                    if (!bRetryCopy)
                                                    {
                                                        bRetryCopy = true;
                                                        continue;
                                                    }
                                                    else
                                                        item.DOWNLOAD_FAILED = true;
                                                }
                                                break;
                                            }
                                        }
                                        // A zero-size item always returns here, even when both
                                        // attempts failed. A failed item has DOWNLOAD_FAILED set
                                        // and DOWNLOAD_IN_PROGRESS cleared.
                                        Filters.DOWNLOAD_IN_PROGRESS = false;
                                        return;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Exceptions outside the retry loop are logged, and the item
                                    // continues down the normal download path.
                                    Manager.WriteLog("Excp(Zero bytes file) - " + ex.Message.ToString(), 0);
                                }

                                // Same four-way cloud test as in the base-file branch.
                                bool cloudType = false;
                                if (item.S3ID > 0)
                                    cloudType = true;
                                if (item.DBXID > 0)
                                    cloudType = true;
                                else if (item.GDID > 0)
                                    cloudType = true;
                                else if (item.ODID > 0)
                                    cloudType = true;
                                Manager.WriteLog(sLOG + " => DBXID : " + item.DBXID);
                                if (cloudType)
                                {
                                    if (gDriveList.Count(obj => obj.SetID == item.SetNameID) == 0)
                                    {
                                        Manager.WriteLog("DR-3 => " + sLOG);
                                        get_gDrive_Info(item.SetNameID);
                                    }
                                }
                                Manager.WriteLog("DR-4 => " + sLOG);
                                // Items with Patch 0 skip the BitBackup reference folders, because
                                // that method acts only on patch types 1 and 2.
                                if (item.Patch != 0) checkExist_In_BitBackup_Location(item, false);

                                // Unlike the base branch, a stage other than 1 clears the flag
                                // here right away, since the BitBackup copy has already moved the
                                // item on.
                                if (item.Stage == 1)
                                {
                                    Manager.WriteLog("item.Split => " + item.Split);
                                    // A split item not found locally is handed to get_ChunkNames
                                    // for chunk lookup, and the flag stays set.
                                    if (item.Split)
                                    {
                                        item.Split_NotExistInBB = true;
                                        get_ChunkNames(item, false);
                                        return;
                                    }
                                }
                                else
                                    Filters.DOWNLOAD_IN_PROGRESS = false;

                                Manager.WriteLog("DR-5 => " + sLOG);
                                // Other locations are tried next, again only while the item is
                                // still at stage 1.
                                if (item.Stage == 1)
                                    checkExist_In_Other_Location(item, false);

                                Manager.WriteLog("DR-6 => " + sLOG);
                                if (item.Stage == 1 & !item.DOWNLOAD_FAILED)
                                {
                                    // A non-server item with nothing found locally is not
                                    // downloaded: only the flag is cleared, and Stage stays 1.
                                    if (item.Server)
                                    {
                                        // Same rule as for base files: with restore type disk or
                                        // server, a server-held item is marked failed and reset
                                        // under the form lock.
                                        if (Filters.RTYPE_DISK || Filters.RTYPE_SERVER)
                                        {
                                            Manager.WriteLog("DR-7 => " + sLOG);
                                            item.DOWNLOAD_FAILED = true;
                                            Filters.DOWNLOAD_IN_PROGRESS = false;

                                            try
                                            {
                                                lock (this)
                                                {
                                                    Reset_Marked_Files_New(item.CatID, false);
                                                }
                                            }
                                            catch { }
                                        }
                                        else
                                        {
                                            Manager.WriteLog("DR-8 => " + sLOG);
                                            Manager.WriteLog("IsHttpDownload => " + Manager.IsHttpDownload);
                                            if (Manager.IsHttpDownload)
                                                Download_File_HTTP(item, false);
                                            else if (Manager.IsFTPDownload || Manager.IsOtherFTPDownload)
                                            {
                                                // For a main item, the .NET FTP call runs while
                                                // holding the item's monitor, so it does not overlap
                                                // other code that locks the same RestoreList; the
                                                // base-file call has no such lock.
                                                lock (item)
                                                {
                                                    DownloadFile_NET_FTP(item, false);
                                                }
                                            }
                                            else
                                                DownloadFile_OLD_FTP(item, false);
                                        }
                                    }
                                    else
                                        Filters.DOWNLOAD_IN_PROGRESS = false;
                                }
                                else
                                    Filters.DOWNLOAD_IN_PROGRESS = false;
                            }
                            else
                            {

                            }
                        }
                        // Pumps pending window messages so the form stays responsive. Every early
                        // return above skips this step.
                        Application.DoEvents();
                    }
                }
            }
            catch (StackOverflowException)
            {
                // Both resource exceptions log a short tag and call Force_Resume; any other
                // exception is only logged.
                Manager.WriteLog("SOE(DR)");
                Force_Resume();
            }
            catch (OutOfMemoryException)
            {
                Manager.WriteLog("OME(DR)");
                Force_Resume();
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Download_Routine) - " + ex.Message.ToString(), 0);
            }
        }
        /// <summary>
        /// Starts decryption for each item in DCRP_Items whose main and base decryption have not
        /// failed. A base file is handled once the main item is past stage 3 and bsStage is 2;
        /// otherwise a main item at stage 2 is decrypted. The stage is raised to 3 before
        /// Decrypt_File is called, so a later call does not pick the same item again.
        /// Counters.DecryptionInProgress is cleared when the method ends.
        /// </summary>
        void Decrypt_Routine(List<RestoreList> DCRP_Items)
        {
            try
            {
                if (DCRP_Items.Count > 0)
                {
                    Manager.WriteLog("Calling Decrypt_Routine()...");
                    string sLOG = "";
                    foreach (var item in DCRP_Items.Where(obj => !obj.DECRYPT_FAILED && !obj.bsDECRYPT_FAILED))
                    {
                        try
                        {
                            sLOG = "(" + item.CatID + ")";
                            // Once the main file is past stage 3, the log also shows the base
                            // catalog id, since the base file is what this pass may process.
                            if (item.Stage > 3)
                                sLOG += "B(" + item.bsCatID + ")";
                            Manager.WriteLog("DCRP-R => " + sLOG + "; Patch - " + item.Patch + "; SQL-Diff - " + item.HasDependentFile);

                            // Patch items and items with a dependent file both take the base path;
                            // the inner test repeats the outer one. Example: Stage 6, bsStage 2,
                            // Patch 2 sets bsStage 3 and decrypts the base file. Stage 2 with
                            // bsStage 8 instead sets Stage 3 and decrypts the main file.
                            if (item.Stage > 3 && item.bsStage == 2 && item.Patch > 0)
                            {
                                if (item.Stage > 3 && item.bsStage == 2)
                                {
                                    item.bsStage = 3;
                                    show_Filename_InProgress("DCRP: " + item.OrigName);
                                    Decrypt_File(item, true);
                                }
                            }
                            else if (item.HasDependentFile && (item.Stage > 3 && item.bsStage == 2))
                            {
                                item.bsStage = 3;
                                show_Filename_InProgress("DCRP: " + item.OrigName);
                                Decrypt_File(item, true);
                            }
                            else
                            {
                                // Any other combination, such as a main item already at stage 3 or
                                // a base file not yet at bsStage 2, is left alone.
                                if (item.Stage == 2)
                                {
                                    item.Stage = 3;
                                    show_Filename_InProgress("DCRP: " + item.OrigName);
                                    Decrypt_File(item, false);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one item is logged, and the loop moves on to the next
                            // item.
                            Manager.WriteLog("Excp(Decrypt_Routine-1) - " + ex.Message.ToString(), 0);
                        }
                    }
                }
            }
            catch (StackOverflowException)
            {
                Manager.WriteLog("SOE(DcrR)");
                Force_Resume();
            }
            catch (OutOfMemoryException)
            {
                Manager.WriteLog("OME(DcrR)");
                Force_Resume();
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Decrypt_Routine) - " + ex.Message.ToString(), 0);
            }
            // Reached after the try on every path, including caught exceptions, so the flag always
            // drops when the method ends.
            Counters.DecryptionInProgress = false;
        }
        /// <summary>
        /// Uses the same pattern for decompression. Main items move from stage 4 to 5 before
        /// Decompress_File, and base files move from bsStage 4 to 5 once the main item is past
        /// stage 5. Items whose main or base decompression failed are skipped. At the end it clears
        /// Counters.DecryptionInProgress, the same flag Decrypt_Routine clears.
        /// </summary>
        void Decompress_Routine(List<RestoreList> DCMP_Items)
        {
            try
            {
                if (DCMP_Items.Count > 0)
                {
                    Manager.WriteLog("Calling Decompress_Routine()...");
                    string sLOG = "";
                    foreach (var item in DCMP_Items.Where(obj => !obj.DECOMPESS_FAILED && !obj.bsDECOMPESS_FAILED))
                    {
                        try
                        {
                            sLOG = "(" + item.CatID + ")";
                            if (item.Stage > 3)
                                sLOG += "B(" + item.bsCatID + ")";
                            Manager.WriteLog("DCMP-R => " + sLOG + "; Patch - " + item.Patch + "; SQL-Diff - " + item.HasDependentFile);
                            Manager.WriteLog("DCMP-R => " + sLOG + "; Stage - " + item.Stage + "; bsStage - " + item.bsStage);

                            // Example: Stage 6, bsStage 4, Patch 1 decompresses the base file.
                            // Stage 4 with a bsStage that does not meet the base test decompresses
                            // the main file.
                            if (item.Stage > 5 && item.bsStage == 4 && item.Patch > 0)
                            {
                                if (item.Stage > 5 && item.bsStage == 4)
                                {
                                    item.bsStage = 5;
                                    show_Filename_InProgress("DCMP: " + item.OrigName);
                                    Decompress_File(item, true);
                                }
                            }
                            else if (item.HasDependentFile && (item.Stage > 5 && item.bsStage == 4))
                            {
                                item.bsStage = 5;
                                show_Filename_InProgress("DCMP: " + item.OrigName);
                                Decompress_File(item, true);
                            }
                            else
                            {
                                // Items at other stages, including those finished at stage 6 by a
                                // local copy, are left as they are.
                                if (item.Stage == 4)
                                {
                                    item.Stage = 5;
                                    show_Filename_InProgress("DCMP: " + item.OrigName);
                                    Decompress_File(item, false);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one item is logged, and the loop continues with the
                            // next item.
                            Manager.WriteLog("Excp(Decompress_Routine-1) - " + ex.Message.ToString(), 0);
                        }
                    }
                }
            }
            catch (StackOverflowException)
            {
                Manager.WriteLog("SOE(DcmR)");
                Force_Resume();
            }
            catch (OutOfMemoryException)
            {
                Manager.WriteLog("OME(DcmR)");
                Force_Resume();
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Decompress_Routine) - " + ex.Message.ToString(), 0);
            }
            Counters.DecryptionInProgress = false;
        }
        /// <summary>
        /// Looks for the file item would download, or its base file when bBase is true, in
        /// Preferences.PatchRefPath, or in FIBPatchRefPath for Full Image Backup items with a
        /// BBCatID. If found, it is copied to the destination from set_Dest_Path and the main or
        /// base stage becomes 6 with DCMP_STATUS 2. Download_Routine then skips the download, and
        /// the decrypt and decompress tests no longer match. For other restore types, other patch
        /// types, or a missing file or folder, it only logs. Exceptions are logged, possibly after
        /// a copy has already been made.
        /// </summary>
        void checkExist_In_BitBackup_Location(RestoreList item, bool bBase)
        {
            try
            {
                int iPatch = 0;
                long iCatId = 0;
                string sLOG = "";
                string sSize = "";
                string sBasePatchName = "";
                string sPatchName = "";
                string sDestPath = "";
                string sStatus = "";
                // Any restore type other than client or client-all returns before logging
                // anything.
                if (Filters.RTYPE_CLIENT || Filters.RTYPE_CLIENT_RALL)
                {
                }
                else
                    return;

                Manager.WriteLog("-------------------------------------------------------------------");
                Manager.WriteLog("CALLING checkExist_In_BitBackup_Location() => (" + item.CatID + ")");
                // For the main file, Patch 1 builds a full base name under the reference folder
                // here; other patch types keep only the bare patch name, which is prefixed further
                // down.
                if (!bBase)
                {
                    iCatId = item.CatID;
                    iPatch = item.Patch;
                    sStatus = "Copying file(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")...";
                    sSize = SizeSuffix(Convert.ToInt64(item.OrigSize));
                    sLOG = "(" + item.CatID + ") => ";
                    Manager.WriteLog(sLOG + item.OrigName);
                    if (iPatch == 1)
                    {
                        Manager.WriteLog("Patch-Type : 1 : BASEFILE");
                        // An empty or blank name leaves sBasePatchName empty, which skips the copy
                        // below.
                        if (!string.IsNullOrEmpty(item.BasePatchName.Trim()))
                        {
                            Manager.WriteLog(sLOG + "BasePatchName - " + item.BasePatchName);
                            if (item.Plugin == "Full Image Backup")
                            {
                                if (item.BBCatID > 0)
                                {
                                    sBasePatchName = AppendBS(Preferences.FIBPatchRefPath) + item.BasePatchName;
                                }
                                else
                                {
                                    sBasePatchName = AppendBS(Preferences.PatchRefPath) + item.BasePatchName;
                                }
                            }
                            else
                            {
                                sBasePatchName = AppendBS(Preferences.PatchRefPath) + item.BasePatchName;
                            }
                        }
                    }
                    else
                    {
                        Manager.WriteLog("Patch-Type : " + iPatch + " : PATCHFILE");
                        if (!string.IsNullOrEmpty(item.PatchName.Trim()))
                        {
                            Manager.WriteLog(sLOG + "PatchName - " + item.PatchName);
                            sPatchName = item.PatchName;
                        }
                    }
                    sLOG = "(" + item.CatID + ") => " + sSize;
                }
                else
                {
                    // For the base file, the patch type is forced to 1 and the bare
                    // bsBasePatchName is used; the reference folder is added below.
                    iCatId = item.bsCatID;
                    iPatch = 1;
                    sPatchName = "";
                    // When bLoadCustom is set, the status text comes from getcultureText for
                    // statusMSG21.
                    if (bLoadCustom)
                        sStatus = getcultureText(langfile, "GarleVik", "statusMSG21", "Copying file") + "(" + SizeSuffix(Convert.ToInt64(item.bsOrigSize)) + ")...";
                    else
                        sStatus = "Copying file(" + SizeSuffix(Convert.ToInt64(item.bsOrigSize)) + ")...";
                    sSize = SizeSuffix(Convert.ToInt64(item.bsOrigSize));
                    sLOG = "(" + item.CatID + ")(B)(" + item.bsCatID + ") => ";
                    Manager.WriteLog(sLOG + item.OrigName);
                    Manager.WriteLog("Patch-Type : 1 : BASEFILE");
                    if (!string.IsNullOrEmpty(item.bsBasePatchName.Trim()))
                    {
                        Manager.WriteLog(sLOG + "bsBasePatchName - " + item.bsBasePatchName);
                        sBasePatchName = item.bsBasePatchName;
                    }
                    sLOG = "(" + item.CatID + ")(B)(" + item.bsCatID + ") => " + sSize;
                }

                // Work happens only for patch type 1 with a base name or type 2 with a patch name;
                // any other combination does nothing.
                if (iPatch > 0)
                {
                    if (iPatch == 1 & !string.IsNullOrEmpty(sBasePatchName))
                    {
                        // The reference folder is prefixed only when the name does not already
                        // start with it, and the folder is chosen by the same rules as in the
                        // main-file branch.
                        if (item.Plugin == "Full Image Backup")
                        {
                            if (item.BBCatID > 0)
                            {
                                if (!sBasePatchName.StartsWith(Preferences.FIBPatchRefPath))
                                    sBasePatchName = Preferences.FIBPatchRefPath + sBasePatchName;
                            }
                            else
                            {
                                if (!sBasePatchName.StartsWith(Preferences.PatchRefPath))
                                    sBasePatchName = Preferences.PatchRefPath + sBasePatchName;
                            }
                        }
                        else
                        {
                            if (!sBasePatchName.StartsWith(Preferences.PatchRefPath))
                                sBasePatchName = Preferences.PatchRefPath + sBasePatchName;
                        }
                        Manager.WriteLog(":::OrigName      : " + item.OrigName);
                        Manager.WriteLog(":::sBasePatchName: " + sBasePatchName);

                        // A missing reference file is only logged, and the stage stays as the
                        // caller set it.
                        if (File.Exists(sBasePatchName))
                        {
                            AddStatus(sStatus);
                            sDestPath = set_Dest_Path(item, bBase);
                            Manager.WriteLog(":::sDestPath : " + sDestPath);
                            // The copy and the stage change happen only when check_Directory_Exist
                            // returns true for the destination folder; otherwise only a log line
                            // is written.
                            if (check_Directory_Exist(Path.GetDirectoryName(sDestPath)))
                            {
                                // File.Copy with overwrite set to true replaces any file already
                                // at the destination.
                                File.Copy(sBasePatchName, sDestPath, true);
                                Manager.WriteLog("BASE-FILE exist in BitBackup location => " + sBasePatchName, 1);

                                // Plugin items other than Full Image Backup get a second copy. SQL
                                // Server items with a BBCatID are copied next to the first copy
                                // under the store name, with .rbx changed to .rbb; every other
                                // plugin copies to item.OrigName. Example: store name db.rbx gives
                                // db.rbb in the destination folder, and that path becomes
                                // DCMP_DEST.
                                if (!string.IsNullOrEmpty(item.Plugin))
                                {
                                    if (item.Plugin != "Full Image Backup")
                                    {
                                        if (item.Plugin == "SQL Server")
                                        {
                                            if (item.BBCatID > 0)
                                            {
                                                if (bBase)
                                                {
                                                    sDestPath = AppendBS(System.IO.Path.GetDirectoryName(sDestPath)) + item.bsStoreName;
                                                    sDestPath = sDestPath.Replace(".rbx", ".rbb");
                                                }
                                                else
                                                {
                                                    sDestPath = AppendBS(System.IO.Path.GetDirectoryName(sDestPath)) + item.StoreName;
                                                    sDestPath = sDestPath.Replace(".rbx", ".rbb");
                                                }
                                                Manager.WriteLog(":::sDestPath(B) : " + sDestPath);
                                                System.IO.File.Copy(sBasePatchName, sDestPath, true);
                                            }
                                            else
                                                System.IO.File.Copy(sBasePatchName, item.OrigName, true);
                                        }
                                        else
                                            System.IO.File.Copy(sBasePatchName, item.OrigName, true);
                                        Manager.WriteLog("BASE-FILE(Plugin) exist in BitBackup location => " + sBasePatchName, 1);
                                    }
                                }

                                // Completion is recorded on the main or the base fields according
                                // to bBase; stage 6 with DCMP_STATUS 2 is the same finished state
                                // used for zero-byte files.
                                if (!bBase)
                                {
                                    item.DCMP_DEST = sDestPath;
                                    item.DCMP_STATUS = 2;
                                    item.Stage = 6;
                                }
                                else
                                {
                                    item.bsDCMP_DEST = sDestPath;
                                    item.bsDCMP_STATUS = 2;
                                    item.bsStage = 6;
                                }
                            }
                            else
                                Manager.WriteLog("Directory not exist => " + sDestPath, 0);
                        }
                        else
                            Manager.WriteLog("BASE-FILE not exist in BitBackup location => " + sBasePatchName, 1);
                    }
                    else if (iPatch == 2 & !string.IsNullOrEmpty(sPatchName))
                    {
                        // Patch files use the same folder rules. SQL Server items with a BBCatID
                        // are copied only under the store name with .rbx changed to .rbp, not to
                        // the set_Dest_Path name.
                        if (item.Plugin == "Full Image Backup")
                        {
                            if (item.BBCatID > 0)
                            {
                                if (!sPatchName.StartsWith(Preferences.FIBPatchRefPath))
                                    sPatchName = Preferences.FIBPatchRefPath + sPatchName;
                            }
                            else
                            {
                                if (!sPatchName.StartsWith(Preferences.PatchRefPath))
                                    sPatchName = Preferences.PatchRefPath + sPatchName;
                            }
                        }
                        else
                        {
                            if (!sPatchName.StartsWith(Preferences.PatchRefPath))
                                sPatchName = Preferences.PatchRefPath + sPatchName;
                        }
                        if (File.Exists(sPatchName))
                        {
                            AddStatus(sStatus);
                            sDestPath = set_Dest_Path(item, bBase);
                            if (check_Directory_Exist(Path.GetDirectoryName(sDestPath)))
                            {
                                if (item.Plugin == "SQL Server")
                                {
                                    if (item.BBCatID > 0)
                                    {
                                        if (bBase)
                                        {
                                            sDestPath = AppendBS(System.IO.Path.GetDirectoryName(sDestPath)) + item.bsStoreName;
                                            sDestPath = sDestPath.Replace(".rbx", ".rbp");
                                        }
                                        else
                                        {
                                            sDestPath = AppendBS(System.IO.Path.GetDirectoryName(sDestPath)) + item.StoreName;
                                            sDestPath = sDestPath.Replace(".rbx", ".rbp");
                                        }
                                        Manager.WriteLog(":::sDestPath(P) : " + sDestPath);
                                        // For store name db.rbx, the patch is copied as db.rbp in
                                        // the destination folder, and that path is recorded as
                                        // DCMP_DEST.
                                        File.Copy(sPatchName, sDestPath, true);
                                    }
                                    else
                                        File.Copy(sPatchName, sDestPath, true);
                                }
                                else
                                    File.Copy(sPatchName, sDestPath, true);
                                Manager.WriteLog("PATCH-FILE exist in BitBackup location => " + sPatchName, 1);
                                if (!bBase)
                                {
                                    item.DCMP_DEST = sDestPath;
                                    item.DCMP_STATUS = 2;
                                    item.Stage = 6;
                                }
                                else
                                {
                                    item.bsDCMP_DEST = sDestPath;
                                    item.bsDCMP_STATUS = 2;
                                    item.bsStage = 6;
                                }
                            }
                            else
                                Manager.WriteLog("Directory not exist => " + sDestPath, 0);
                        }
                        else
                            Manager.WriteLog("PATCH-FILE not exist in BitBackup location => " + sPatchName, 1);
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(checkExist_In_BitBackup_Location) - " + ex.Message.ToString(), 0);
            }
            Manager.WriteLog("-------------------------------------------------------------------");
        }
    }
}
