/*
 * Fetches the stored chunks of one restore item, either by starting a session-based transfer or by
 * walking the chunks one by one across disk folders, Google Drive, Amazon S3, Dropbox and a server
 * reached over HTTP, FTP or a transfer library. Each chunk keeps its state in RStatus (1 while
 * being tried, 2 once obtained) and its local path in DCRP_SOURCE, and Update_Chunk_Status is
 * called when a chunk is obtained or given up. bBase switches the lookups, flags and stages to the
 * bs-prefixed fields of the same RestoreList entry. After an item, the method takes the next
 * Waiting entry from lstSplitIDs and jumps back to its start, so one call can work through a
 * queue. It ends by clearing DOWNLOAD_CHUNK_IN_PROGRESS and DOWNLOAD_IN_PROGRESS, and it relies on
 * shared fields of the class and on static fields of the transfer plugins set just before each
 * use.
 */
using System;
using System.Collections.Generic;
using Delimon.Win32.IO;
using System.Linq;
using System.Windows.Forms;

using RBSysLibNet82;
using Dart.PowerTCP.Ftp;
using rbFTPTransfer;
using rbEncrypt;

namespace GarleVik
{
    public partial class RestoreProgress
    {
        #region "DOWNLOAD_CHUNKS_LIST"
        /// <summary>
        /// lngCatID names the item: its CatID on the normal pass, its bsCatID when bBase is true.
        /// Nothing is returned; the outcome is left in the chunks' RStatus values, the item's Stage
        /// or bsStage, and its failure flags. Because the tail can jump back to the retry label
        /// with a new ID, one call may process several queued items before it returns.
        /// </summary>
        private void download_Chunks(long lngCatID, bool bBase)
        {
            Manager.WriteLog("download_Chunks() - " + lngCatID + "; Base: " + bBase);
            // Jump target for the queue handling at the end: lngCatID and bBase are replaced with
            // the next Waiting entry and control returns here, so every item passes through the
            // same lookup, loop and catch blocks.
            retry:;
            try
            {
                // The "DC[id] => n" log lines mark the step reached, 1 through 7, so an item can
                // be traced through this method in the log.
                Manager.WriteLog("DC[" + lngCatID + "]" + " => " + "1");
                // The CatID match is computed first and then replaced on the base pass, so with
                // bBase the item is found by bsCatID only. No match leaves DownloadItem null and
                // goes straight to the queue handling at the end.
                RestoreList DownloadItem = cRestoreList.FirstOrDefault(f => f.CatID == lngCatID);
                if (bBase) { DownloadItem = cRestoreList.FirstOrDefault(f => f.bsCatID == lngCatID); }

                if (DownloadItem != null)
                {
                    // An item whose Stage is already 2 is left alone; this test reads Stage on
                    // both passes.
                    if (DownloadItem.Stage != 2)
                    {
                        Manager.WriteLog("DC[" + lngCatID + "]" + " => " + "2 => " + DownloadItem.OrigName);
                        // Chunks are matched on SplitCatID against lngCatID, so on the base pass
                        // they are keyed by the bsCatID value. With no matches the list is empty,
                        // the chunk loop runs zero times, and the completion check at the end
                        // finds 0 of 0 chunks done, which counts as complete.
                        List<Split_List> lstSplit = SplitRestoreList.FindAll(f => f.SplitCatID == lngCatID);

                        if (lstSplit != null)
                        {
                            // In multi-session mode this method only starts a session and the
                            // per-chunk loop below is not used.
                            // DOWNLOAD_CHUNKS_SESSION_IN_PROGRESS admits one session at a time: if
                            // it is already set, nothing is done for this item here, its
                            // lstSplitIDs entry is not touched, and control falls to the tail,
                            // which waits for the flag to clear.
                            if (Filters.IsMultipleSessionTransfer)
                            {
                                Manager.WriteLog("DC[" + lngCatID + "]" + " => " + "DOWNLOAD_CHUNKS_SESSION_IN_PROGRESS: " + Filters.DOWNLOAD_CHUNKS_SESSION_IN_PROGRESS.ToString());
                                // The flag is raised before the entry is marked WIP and before
                                // Download_Server_Chunks_Session is called, so a later call
                                // reaching this test sees the session as taken. An error while
                                // marking WIP is ignored and the session still starts.
                                if (!Filters.DOWNLOAD_CHUNKS_SESSION_IN_PROGRESS) { Filters.DOWNLOAD_CHUNKS_SESSION_IN_PROGRESS = true; try { SplitIDs itemlinqsplit = lstSplitIDs.FirstOrDefault(f => f.ID == lngCatID); if (itemlinqsplit != null) { itemlinqsplit.Status = SplitStatus.WIP; } } catch { } Download_Server_Chunks_Session(lstSplit, DownloadItem, bBase); }
                            }
                            else
                            {
                                // bFileExist is reset for each chunk and tells the later sources
                                // to skip once one of them has supplied it. bStop records that a
                                // server transfer failure broke out of the chunk loop, which skips
                                // the completion check at the end.
                                bool bFileExist = false;
                                bool bStop = false;
                                Manager.WriteLog("DC[" + lngCatID + "]" + " => " + "Chunks count: " + lstSplit.Count);

                                //Status => WIP
                                try
                                {
                                    // The item's queue entry is marked WIP so the tail, which only
                                    // picks entries still Waiting, does not pick this item again;
                                    // errors here are ignored.
                                    SplitIDs itemlinqsplit = lstSplitIDs.FirstOrDefault(f => f.ID == lngCatID);
                                    if (itemlinqsplit != null) { itemlinqsplit.Status = SplitStatus.WIP; }
                                }
                                catch { }

                                try
                                {
                                    // Builds a log line of the chunk IDs, e.g. IDs 7, 8 and 9 give
                                    // "7; 8; 9". It feeds the log only, and any failure is
                                    // swallowed.
                                    string sspids = "";
                                    foreach (Split_List splu in lstSplit)
                                    {
                                        if (string.IsNullOrEmpty(sspids)) { sspids += splu.SplitID; } else { sspids += ("; " + splu.SplitID); }
                                    }
                                    if (!string.IsNullOrEmpty(sspids)) { Manager.WriteLog("DC[" + lngCatID + "]" + " => Split-IDs => " + sspids); }
                                }
                                catch (Exception) { }

                                // Per-item values for the chunk loop: cno and st are the log
                                // prefix and status text, OriginalSize feeds the progress text,
                                // SNB is the storage subfolder, and the seven flags receive where
                                // the backup lives. They stay empty or false unless the stage test
                                // below matches.
                                string cno = "";
                                string st = "";
                                double OriginalSize = 0;
                                bool Server = false;
                                bool Local = false;
                                bool Cloud = false;
                                bool HaveDisk = false;
                                bool GDrive = false;
                                bool AmazonS3 = false;
                                bool Dropbox = false;
                                string SNB = "";
                                // Location flags are worked out from the stored location strings
                                // only when the pass's stage is 1, and are copied onto the item
                                // (plain or bs fields), which is where the chunk loop reads them.
                                // For any other stage the loop uses whatever flags the item
                                // already holds, and cno, st and SNB stay empty.
                                if (!bBase && DownloadItem.Stage == 1)
                                {
                                    set_Backup_Location(DownloadItem.BackupLocation, DownloadItem.CloudBackupLocation, out Server, out Local, out Cloud, out HaveDisk, out GDrive, out AmazonS3, out Dropbox);
                                    DownloadItem.Server = Server; DownloadItem.Local = Local; DownloadItem.Cloud = Cloud; DownloadItem.HaveDisk = HaveDisk; DownloadItem.GDrive = GDrive; DownloadItem.AmazonS3 = AmazonS3; DownloadItem.Dropbox = Dropbox;
                                    SNB = DownloadItem.SubFolder.Trim('/');
                                    cno = "(" + DownloadItem.CatID + ") ";
                                    st = "Downloading file(" + SizeSuffix(Convert.ToInt64(DownloadItem.OrigSize)) + ")...";
                                    OriginalSize = DownloadItem.OrigSize;
                                }
                                else if (bBase && DownloadItem.bsStage == 1)
                                {
                                    set_Backup_Location(DownloadItem.bsBackupLocation, DownloadItem.bsCloudBackupLocation, out Server, out Local, out Cloud, out HaveDisk, out GDrive, out AmazonS3, out Dropbox);
                                    DownloadItem.bsServer = Server; DownloadItem.bsLocal = Local; DownloadItem.bsCloud = Cloud; DownloadItem.bsHaveDisk = HaveDisk; DownloadItem.bsGDrive = GDrive; DownloadItem.bsAmazonS3 = AmazonS3; DownloadItem.bsDropbox = Dropbox;
                                    SNB = DownloadItem.FullPFolder.Trim('/');
                                    SNB = DownloadItem.bsSubFolder.Trim('/');
                                    // cno carries the plain CatID, a (B) marker and the bsCatID,
                                    // e.g. "(12)(B)(40) " for CatID 12 and bsCatID 40, so
                                    // base-pass log lines can be told apart from normal ones.
                                    cno = "(" + DownloadItem.CatID + ")(B)(" + DownloadItem.bsCatID + ") ";
                                    st = "Downloading file(" + SizeSuffix(Convert.ToInt64(DownloadItem.bsOrigSize)) + ")...";
                                    OriginalSize = DownloadItem.bsOrigSize;
                                }


                                // When the restore type is disk or server, the plain Server flag
                                // is cleared. The server step in the chunk loop tests the same two
                                // filters and does nothing for either pass, so in this mode chunks
                                // can only come from the folder and cloud sources.
                                if (Filters.RTYPE_DISK || Filters.RTYPE_SERVER)
                                {
                                    Manager.WriteLog("RTYPE_DISK   : " + Filters.RTYPE_DISK);
                                    Manager.WriteLog("RTYPE_SERVER : " + Filters.RTYPE_SERVER);
                                    DownloadItem.Server = false;
                                }

                                // nSplitSize adds up the sizes of chunks fetched from the server
                                // and drives the objTransfer progress text; nChunkCount counts
                                // chunks fetched over HTTP or FTP and appears in the in-progress
                                // label. Chunks found in folders or clouds add to neither.
                                double nSplitSize = 0;
                                int nChunkCount = 0;

                                Manager.WriteLog("DC[" + lngCatID + "]" + " => " + "2.1 - " + DownloadItem.OrigName);
                                // iRetry is the local counter for the short FTP retries and is
                                // reset for each chunk; the longer FTP retry count is kept on the
                                // chunk itself in splits.iRetry.
                                int iRetry = 0;
                                int iIndex = 0;
                                string rc = "";
                                foreach (Split_List splits in lstSplit)
                                {
                                    iIndex++;
                                    rc = "[" + splits.SplitID.ToString() + "] => ";
                                    // Remote path of the chunk: subfolder plus store name, joined
                                    // through AppendBS. If SNB is still empty because the stage
                                    // test above did not match, the subfolder is read from the
                                    // item on the first chunk and kept for the rest.
                                    string DownloadFile = AppendBS(SNB) + splits.splitStorename;
                                    if (string.IsNullOrEmpty(SNB))
                                    {
                                        if (!bBase) { SNB = DownloadItem.SubFolder.Trim('/'); }
                                        else
                                        {
                                            SNB = DownloadItem.FullPFolder.Trim('/');
                                            SNB = DownloadItem.bsSubFolder.Trim('/');
                                        }
                                        DownloadFile = AppendBS(SNB) + splits.splitStorename;
                                    }
                                    string sspids = " [" + splits.SplitID + "] => " + DownloadFile + " => " + splits.Splitsize;

                                    // Progress log at level 3, e.g. "(2 of 5)" for the second of
                                    // five chunks, followed by the ID, path and recorded size.
                                    Manager.WriteLog("DOWNLOADING[" + lngCatID + "]" + " => " + "(" + iIndex + " of " + lstSplit.Count + ") => " + sspids, 3);
                                    iRetry = 0;
                                                                        
                                    bFileExist = false;
                                    Manager.WriteLog("DC[" + lngCatID + "]" + " => " + rc + "2.2 - " + DownloadFile);

                                    // RStatus 1 marks the chunk as being tried; it stays 1 if no
                                    // source supplies it, which makes the completion check at the
                                    // end fail. Each successful source sets it to 2, stores the
                                    // local path in DCRP_SOURCE and calls Update_Chunk_Status.
                                    splits.RStatus = 1;
                                    
                                    // Sources are tried in a fixed order: HaveDisk, Local and
                                    // Cloud folders, then Google Drive, Amazon S3 and Dropbox,
                                    // then the server. Each step runs only when its flag is set
                                    // for this pass and nothing earlier found the chunk. The three
                                    // folder sources need only the file to exist under their base
                                    // path; DCRP_SOURCE then points at it where it lies.
                                    if ((bBase ? DownloadItem.bsHaveDisk : DownloadItem.HaveDisk) && !bFileExist)
                                    {
                                        if (File.Exists(AppendBS(Filters.HaveDisk_Location) + DownloadFile))
                                        {
                                            Manager.WriteLog("File exist(HaveADisk) - " + AppendBS(Filters.HaveDisk_Location) + DownloadFile, 1);
                                            splits.DCRP_SOURCE = AppendBS(Filters.HaveDisk_Location) + DownloadFile;
                                            splits.RStatus = 2;
                                            Update_Chunk_Status(splits.SplitID, splits.RStatus, lngCatID, bBase);
                                            bFileExist = true;
                                        }
                                        else { Manager.WriteLog("File not exist(HaveADisk) - " + AppendBS(Filters.HaveDisk_Location) + DownloadFile, 1); }
                                    }

                                    if ((bBase ? DownloadItem.bsLocal : DownloadItem.Local) && !bFileExist)
                                    {
                                        if (File.Exists(AppendBS(Filters.Local_Location) + DownloadFile))
                                        {
                                            Manager.WriteLog("File exist(Local) - " + AppendBS(Filters.Local_Location) + DownloadFile, 1);
                                            splits.DCRP_SOURCE = AppendBS(Filters.Local_Location) + DownloadFile;
                                            splits.RStatus = 2;
                                            Update_Chunk_Status(splits.SplitID, splits.RStatus, lngCatID, bBase);
                                            bFileExist = true;
                                        }
                                        else { Manager.WriteLog("File not exist(Local) - " + AppendBS(Filters.Local_Location) + DownloadFile, 1); }
                                    }

                                    if ((bBase ? DownloadItem.bsCloud : DownloadItem.Cloud) && !bFileExist)
                                    {
                                        if (File.Exists(AppendBS(Filters.Cloud_Location) + DownloadFile))
                                        {
                                            Manager.WriteLog("File exist(Cloud) - " + AppendBS(Filters.Cloud_Location) + DownloadFile, 1);
                                            splits.DCRP_SOURCE = AppendBS(Filters.Cloud_Location) + DownloadFile;
                                            splits.RStatus = 2;
                                            Update_Chunk_Status(splits.SplitID, splits.RStatus, lngCatID, bBase);
                                            bFileExist = true;
                                        }
                                        else { Manager.WriteLog("File not exist(Cloud) - " + AppendBS(Filters.Cloud_Location) + DownloadFile, 1); }
                                    }

                                    // Google Drive writes to the cache path TempPath plus Cache\
                                    // plus store name plus .zqx, the same local path the S3,
                                    // Dropbox, HTTP and FTP steps use. The token file name is a
                                    // static field on the transfer plugin, so it is set just
                                    // before each call from the GDID of the pass in use. Errors
                                    // are logged and the chunk falls through to the next source.
                                    if ((bBase ? DownloadItem.bsGDrive : DownloadItem.GDrive) && !bFileExist)
                                    {
                                        try
                                        {
                                            string GoogleDriveFile = "";
                                            string sDownloadFilename = "";
                                            string TempPathFile = "";
                                            string sfilename = "";
                                            if (bBase)
                                            {
                                                rbTransferPlugins.rbTransferPlugin.GoogleDriveJasonName = DownloadItem.bsGDID + "_token.json";

                                                GoogleDriveFile = splits.bsGoogleDriveFileID;
                                                sfilename = splits.splitStorename;

                                                sDownloadFilename = splits.splitStorename + ".zqx";
                                                TempPathFile = AppendBS(Preferences.TempPath) + "Cache\\" + sDownloadFilename;
                                            }
                                            else
                                            {
                                                rbTransferPlugins.rbTransferPlugin.GoogleDriveJasonName = DownloadItem.GDID + "_token.json";

                                                GoogleDriveFile = splits.GoogleDriveFileID;
                                                sfilename = splits.splitStorename;

                                                sDownloadFilename = splits.splitStorename + ".zqx";
                                                TempPathFile = AppendBS(Preferences.TempPath) + "Cache\\" + sDownloadFilename;
                                            }

                                            Manager.WriteLog("FileID - " + splits.GoogleDriveFileID);
                                            Manager.WriteLog("sDownloadFilename - " + sDownloadFilename);
                                            Manager.WriteLog("sDownloadPath - " + TempPathFile);
                                            Manager.WriteLog("GoogleDriveJasonName - " + rbTransferPlugins.rbTransferPlugin.GoogleDriveJasonName);

                                            AddStatus(st);
                                            // Success needs both a true result and the cache file
                                            // on disk.
                                            if (objGDrive.DownloadFileFromGoogleDrive(GoogleDriveFile, sDownloadFilename, TempPathFile, DownloadItem.OrigName))
                                            {
                                                if (File.Exists(TempPathFile))
                                                {
                                                    Manager.WriteLog("DOWNLOADED   : (GD) : " + DownloadItem.OrigName + " => " + cno, 0);
                                                    splits.DCRP_SOURCE = TempPathFile;
                                                    splits.RStatus = 2;
                                                    Update_Chunk_Status(splits.SplitID, splits.RStatus, lngCatID, bBase);
                                                    bFileExist = true;
                                                }
                                                else { Manager.WriteLog("File not exist(GDrive) => " + cno + sDownloadFilename, 1); }
                                            }
                                            else
                                            {
                                                // After a failed first download the store name is
                                                // looked up on the drive; a non-empty answer earns
                                                // one more attempt with the same arguments, and an
                                                // empty one only logs.
                                                string sRes = objGDrive.GoogleDriveCheckFileOrFolderExists(sfilename, false, "");
                                                if (!string.IsNullOrEmpty(sRes))
                                                {
                                                    if (objGDrive.DownloadFileFromGoogleDrive(GoogleDriveFile, sDownloadFilename, TempPathFile, DownloadItem.OrigName))
                                                    {
                                                        if (File.Exists(TempPathFile))
                                                        {
                                                            Manager.WriteLog("DOWNLOADED   : (GD) : " + DownloadItem.OrigName + " => " + cno, 0);
                                                            splits.DCRP_SOURCE = TempPathFile;
                                                            splits.RStatus = 2;
                                                            Update_Chunk_Status(splits.SplitID, splits.RStatus, lngCatID, bBase);
                                                            bFileExist = true;
                                                        }
                                                        else { Manager.WriteLog("File not exist(GDrive) => " + cno + sDownloadFilename, 1); }
                                                    }
                                                    else { Manager.WriteLog("File not exist(GDrive) => " + cno + sDownloadFilename, 1); }
                                                }
                                                else { Manager.WriteLog("File not exist(GDrive) => " + cno + sDownloadFilename, 1); }
                                            }
                                        }
                                        catch (Exception ex) { Manager.WriteLog("Excp(GDrive) - " + ex.Message.ToString(), 0); }
                                    }

                                    if ((bBase ? DownloadItem.bsAmazonS3 : DownloadItem.AmazonS3) && !bFileExist)
                                    {
                                        try
                                        {
                                            // Cache file path, e.g. store name "abc" gives
                                            // TempPath (through AppendBS) followed by
                                            // Cache\abc.zqx. sDownloadFilename only appears in log
                                            // text.
                                            string TempPathFile = AppendBS(Preferences.TempPath) + "Cache\\" + splits.splitStorename + ".zqx";
                                            string sDownloadFilename = splits.splitStorename + ".zqx";

                                            // The S3 account is the gDriveList entry whose
                                            // AccessKey equals Preferences.AmazonS3_ID; with no
                                            // such entry the step only logs. Its key, secret,
                                            // bucket and region, plus the FTP login as user name,
                                            // are written into static plugin fields before the
                                            // download.
                                            gDrive_Info gDriveInfo = gDriveList.FirstOrDefault(f => f.AccessKey == Preferences.AmazonS3_ID);

                                            if (gDriveInfo != null)
                                            {
                                                rbTransferPlugins.rbTransferPlugin.rbAWSAccessKey = gDriveInfo.AccessKey;
                                                rbTransferPlugins.rbTransferPlugin.rbAWSSecretKey = gDriveInfo.SecretKey;
                                                rbTransferPlugins.rbTransferPlugin.rbAWSBucketName = gDriveInfo.BucketName;
                                                rbTransferPlugins.rbTransferPlugin.rbAWSRegionEndpoint = gDriveInfo.Region;
                                                rbTransferPlugins.rbTransferPlugin.FtpUsernName = Preferences.FTPLogin;
                                                
                                                Manager.WriteLog("FtpUsernName        : " + rbTransferPlugins.rbTransferPlugin.FtpUsernName);
                                                Manager.WriteLog("StoreName     - " + splits.splitStorename);
                                                Manager.WriteLog("sDownloadFile - " + TempPathFile);
                                                Manager.WriteLog("sSubFolder    - " + SNB);
                                                Manager.WriteLog("OrigName      - " + DownloadItem.OrigName);
                                                
                                                AddStatus(st);
                                                // SNB is passed as the folder in the bucket; a true
                                                // result still needs the cache file to exist before
                                                // the chunk counts as found.
                                                if (objAWS3.TransferUtilityDownloadFileFromAwsS3(splits.splitStorename, TempPathFile, SNB, DownloadItem.OrigName))
                                                {
                                                    if (File.Exists(TempPathFile))
                                                    {
                                                        Manager.WriteLog("DOWNLOADED   : (S3) : " + DownloadItem.OrigName + " => " + cno, 0);
                                                        splits.DCRP_SOURCE = TempPathFile;
                                                        splits.RStatus = 2;
                                                        Update_Chunk_Status(splits.SplitID, splits.RStatus, lngCatID, bBase);
                                                        bFileExist = true;
                                                    }
                                                    else { Manager.WriteLog("File not exist(AmazonS3) => " + cno + sDownloadFilename, 1); }
                                                }
                                                else { Manager.WriteLog("File not exist(AmazonS3) => " + cno + sDownloadFilename, 1); }
                                            }
                                            else { Manager.WriteLog("No info exist(AmazonS3) => " + cno + sDownloadFilename, 1); }
                                        }
                                        catch (Exception ex) { Manager.WriteLog("Excp(AmazonS3) - " + ex.Message.ToString(), 0); }
                                    }

                                    if ((bBase ? DownloadItem.bsDropbox : DownloadItem.Dropbox) && !bFileExist)
                                    {
                                        try
                                        {
                                            string TempPathFile = AppendBS(Preferences.TempPath) + "Cache\\" + splits.splitStorename + ".zqx";
                                            string sDownloadFilename = splits.splitStorename + ".zqx";

                                            // Dropbox settings come from the gDriveList entry
                                            // keyed by Preferences.Dropbox_ID in the same way; its
                                            // keys, redirect URI, access and refresh tokens are
                                            // set on the static plugin before the download.
                                            gDrive_Info gDriveInfo = gDriveList.FirstOrDefault(f => f.AccessKey == Preferences.Dropbox_ID);

                                            if (gDriveInfo != null)
                                            {
                                                rbTransferPlugins.rbTransferPlugin.Dropbox_AccessKey = gDriveInfo.AccessKey;
                                                rbTransferPlugins.rbTransferPlugin.Dropbox_SecretKey = gDriveInfo.SecretKey;
                                                rbTransferPlugins.rbTransferPlugin.Dropbox_RedirectUri = gDriveInfo.Dbx_RedirectURI;
                                                rbTransferPlugins.rbTransferPlugin.Dropbox_AccessToken = gDriveInfo.Dbx_AccessToken;
                                                rbTransferPlugins.rbTransferPlugin.Dropbox_RefreshToken = gDriveInfo.Dbx_RefreshToken;
                                                rbTransferPlugins.rbTransferPlugin.FtpUsernName = Preferences.FTPLogin;
                                                
                                                Manager.WriteLog("Dropbox_AccessKey   : " + rbTransferPlugins.rbTransferPlugin.Dropbox_AccessKey);
                                                Manager.WriteLog("Dropbox_RedirectUri : " + rbTransferPlugins.rbTransferPlugin.Dropbox_RedirectUri);
                                                Manager.WriteLog("FtpUsernName        : " + rbTransferPlugins.rbTransferPlugin.FtpUsernName);

                                                AddStatus(st);
                                                // Same success rule as the other clouds: a true
                                                // return and the cache file present.
                                                if (objDbx.DownloadFileFromDropbox(SNB, splits.splitStorename, TempPathFile, DownloadItem.OrigName))
                                                {
                                                    if (File.Exists(TempPathFile))
                                                    {
                                                        Manager.WriteLog("DOWNLOADED   : (Dropbox) : " + DownloadItem.OrigName + " => " + cno, 0);
                                                        splits.DCRP_SOURCE = TempPathFile;
                                                        splits.RStatus = 2;
                                                        Update_Chunk_Status(splits.SplitID, splits.RStatus, lngCatID, bBase);
                                                        bFileExist = true;
                                                    }
                                                    else { Manager.WriteLog("File not exist(Dropbox) => " + cno + sDownloadFilename, 1); }
                                                }
                                                else { Manager.WriteLog("File not exist(Dropbox) => " + cno + sDownloadFilename, 1); }
                                            }
                                            else { Manager.WriteLog("No info exist(Dropbox) => " + cno + sDownloadFilename, 1); }
                                        }
                                        catch (Exception ex) { Manager.WriteLog("Excp(Dropbox) - " + ex.Message.ToString(), 0); }
                                    }

                                    Manager.WriteLog("DC[" + lngCatID + "]" + " => " + rc + "3 - " + DownloadFile);

                                    // Server step, only when no earlier source found the chunk.
                                    // With RTYPE_DISK or RTYPE_SERVER set it does nothing, leaving
                                    // RStatus at 1; otherwise it runs when the pass's Server flag
                                    // is set, and a cleared flag only logs step 5.
                                    if (!bFileExist)
                                    {
                                        if (Filters.RTYPE_DISK || Filters.RTYPE_SERVER) { }
                                        else if (bBase ? DownloadItem.bsServer : DownloadItem.Server)
                                        {
                                            Manager.WriteLog("DC[" + lngCatID + "]" + " => " + rc + "4 - " + DownloadFile);
                                            Manager.WriteLog("DOWNLOADING => " + cno + DownloadItem.OrigName);

                                            if (bLoadCustom) { AddStatus(getcultureText(langfile, "GarleVik", "statusMSG19", "Downloading file") + "..."); }
                                            else { AddStatus("Downloading file..."); }
                                            try
                                            {
                                                Manager.WriteLog("IsHttpDownload: " + Manager.IsHttpDownload + "; IsFTPDownload: " + Manager.IsFTPDownload + "; IsOtherFTPDownload: " + Manager.IsOtherFTPDownload);
                                                // Three transfer modes, chosen by Manager flags in
                                                // this order: HTTP, then FTP (either FTP flag), else
                                                // the objTransfer library. Their failure branches
                                                // call Update_Chunk_Status with RStatus still 1, set
                                                // the plain DOWNLOAD_FAILED flag on either pass,
                                                // clear DOWNLOAD_IN_PROGRESS and break out of the
                                                // chunk loop with bStop set, so later chunks are not
                                                // tried.
                                                if (Manager.IsHttpDownload)
                                                {
                                                    // inpttxt shows chunks already fetched over HTTP or
                                                    // FTP against the total, e.g. " - 1 (of) 3" while
                                                    // fetching the second of three after one HTTP
                                                    // success.
                                                    string inpttxt = " - " + nChunkCount + " (of) " + lstSplit.Count;
                                                    string sDownloadFilename = AppendBS(Preferences.TempPath) + "Cache\\" + splits.splitStorename + ".zqx";
                                                    string sDownloadPath = DownloadFile;

                                                    show_Filename_InProgress("DWLD: " + DownloadItem.OrigName + inpttxt);

                                                    // The HTTP downloader is set up through static
                                                    // fields copied from Manager settings for every
                                                    // chunk; HTTPDownloadStatus is cleared before and
                                                    // after the call.
                                                    rbhttpdownload.rbhttpdownload.RestoreLog = Manager.LogFile;
                                                    rbhttpdownload.rbhttpdownload.VERSION = Manager.VERSION;
                                                    rbhttpdownload.rbhttpdownload.LOG_SIZE = RKey.LOG_SIZE;
                                                    rbhttpdownload.rbhttpdownload.LogLevel = Manager.LogLevel;
                                                    rbhttpdownload.rbhttpdownload.DLog = Manager.DLog;
                                                    rbhttpdownload.rbhttpdownload.HttpTimeOut = Manager.HttpTimeOut;
                                                    rbhttpdownload.rbhttpdownload.HttpRetryCount = Manager.HttpRetryCount;
                                                    rbhttpdownload.rbhttpdownload.HTTPURL = Manager.HTTPURL;
                                                    rbhttpdownload.rbhttpdownload.HTTPDownloadStatus = "";
                                                    // The chunk is written to the cache path. Success
                                                    // needs both a true result and that file on disk,
                                                    // after which its size is added to nSplitSize and
                                                    // nChunkCount goes up.
                                                    bool nRes = rbhttpdownload.rbhttpdownload.DownloadFileHTTP(sDownloadFilename, splits.splitStorename, SNB, splits.Splitsize, DownloadItem.OrigName);

                                                    rbhttpdownload.rbhttpdownload.HTTPDownloadStatus = "";
                                                    if (nRes)
                                                    {
                                                        if (System.IO.File.Exists(sDownloadFilename))
                                                        {
                                                            bFileExist = true;
                                                            splits.RStatus = 2;
                                                            Update_Chunk_Status(splits.SplitID, splits.RStatus, lngCatID, bBase);
                                                            splits.DCRP_SOURCE = AppendBS(Preferences.TempPath) + "Cache\\" + splits.splitStorename + ".zqx";
                                                            Manager.WriteLog("SplitID => (" + splits.SplitID + ") - " + splits.DCRP_SOURCE, 3);
                                                            Manager.WriteLog("(HTTP)DOWNLOADED   : " + DownloadItem.OrigName + "; => (" + splits.Splitsize + ")", 0);
                                                            nSplitSize += splits.Splitsize;
                                                            nChunkCount++;
                                                        }
                                                        else
                                                        {
                                                            Manager.WriteLog("FAILED(DOWNLOAD) - " + cno + DownloadItem.OrigName + " => SN: " + splits.splitStorename, 0);
                                                            Update_Chunk_Status(splits.SplitID, splits.RStatus, lngCatID, bBase);
                                                            DownloadItem.DOWNLOAD_FAILED = true;
                                                            Filters.DOWNLOAD_IN_PROGRESS = false;
                                                            bStop = true;
                                                            break;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        Manager.WriteLog("FAILED(DOWNLOAD) - " + cno + DownloadItem.OrigName + " => SN: " + splits.splitStorename, 0);
                                                        Update_Chunk_Status(splits.SplitID, splits.RStatus, lngCatID, bBase);
                                                        DownloadItem.DOWNLOAD_FAILED = true;
                                                        Filters.DOWNLOAD_IN_PROGRESS = false;
                                                        bStop = true;
                                                        break;
                                                    }
                                                }
                                                else if (Manager.IsFTPDownload || Manager.IsOtherFTPDownload)
                                                {
                                                    try
                                                    {
                                                        string inpttxt = " - " + nChunkCount + " (of) " + lstSplit.Count;
                                                        string sDownloadFilename = AppendBS(Preferences.TempPath) + "Cache\\" + splits.splitStorename + ".zqx";
                                                        string sDownloadPath = DownloadFile;
                                                        string sss = "DWLD: " + DownloadItem.OrigName + inpttxt;
                                                        // Chunk-level retry target. splits.iRetry lives on
                                                        // the chunk and counts each pass through here, and
                                                        // the cache file is deleted first so an old copy
                                                        // cannot pass the existence check. Starting from 0,
                                                        // a chunk gets at most four passes, as the tests
                                                        // below allow another only while splits.iRetry is
                                                        // below 4.
                                                        iRetryChunk:;
                                                        splits.iRetry++;
                                                        iRetry = 0;

                                                        Manager.WriteLog("SplitID:" + splits.SplitID + "; Subfolder: " + SNB + "; Storename:" + splits.splitStorename + "; DownloadFile:" + sDownloadFilename + "; Splitsize:" + splits.Splitsize + "; InP:" + Filters.DOWNLOAD_IN_PROGRESS, 3);
                                                        try { if (System.IO.File.Exists(sDownloadFilename)) { Manager.WriteLog("DELE -  " + sDownloadFilename, 3); System.IO.File.Delete(sDownloadFilename); } } catch { }
                                                        // Short retry target: repeats the transfer without
                                                        // raising splits.iRetry or deleting the cache file.
                                                        iRetryDownload:;
                                                        // A positive result counts as a transfer; 0 and
                                                        // negative values are failures, and only 0 qualifies
                                                        // for the short retries below.
                                                        int iResc = DownloadFile_NET_FTP_CHUNCKS(SNB, splits.splitStorename, sDownloadFilename, 0, splits.Splitsize, sss);
                                                        Manager.WriteLog(sspids + " => Status(D):" + iResc, 0);
                                                        if (iResc > 0)
                                                        {
                                                            if (System.IO.File.Exists(sDownloadFilename))
                                                            {
                                                                bFileExist = true;
                                                                splits.RStatus = 2;

                                                                try
                                                                {
                                                                    sspids = " [" + splits.SplitID + "] => " + DownloadFile + " => " + splits.Splitsize;
                                                                    // File here is a local FileInfo that hides the File
                                                                    // type within this block, so File.Exists is its
                                                                    // property. The size on disk is only logged beside
                                                                    // the database size, not compared.
                                                                    var File = new System.IO.FileInfo(sDownloadFilename);
                                                                    long size = File.Exists ? File.Length : 0;
                                                                    Manager.WriteLog("Size => (" + lngCatID + ") - " + sspids + " (FS:" + size + "-DB:" + splits.Splitsize + ")", 3);
                                                                }
                                                                catch { }

                                                                Update_Chunk_Status(splits.SplitID, splits.RStatus, lngCatID, bBase);
                                                                splits.DCRP_SOURCE = AppendBS(Preferences.TempPath) + "Cache\\" + splits.splitStorename + ".zqx";
                                                                Manager.WriteLog("DOWNLOADED => (" + lngCatID + ") - " + sspids, 3);
                                                                Manager.WriteLog("(NETFTP)DOWNLOADED   : " + DownloadItem.OrigName + "; => (" + splits.Splitsize + ")", 0);
                                                                nSplitSize += splits.Splitsize;
                                                                nChunkCount++;
                                                            }
                                                            else
                                                            {
                                                                sspids = " [" + splits.SplitID + "] => " + DownloadFile + " => " + splits.Splitsize;
                                                                // Positive result but no file: another pass from
                                                                // iRetryChunk while splits.iRetry is under 4,
                                                                // otherwise the chunk fails and the loop stops.
                                                                if (splits.iRetry < 4) { Manager.WriteLog("RETRY => (" + lngCatID + ") - " + sspids, 3); goto iRetryChunk; }
                                                                Manager.WriteLog("FAILED => (" + lngCatID + ") - " + sspids, 3);

                                                                Manager.WriteLog("FAILED(DOWNLOAD) - " + cno + DownloadItem.OrigName + " => SN: " + splits.splitStorename, 0);
                                                                Update_Chunk_Status(splits.SplitID, splits.RStatus, lngCatID, bBase);
                                                                DownloadItem.DOWNLOAD_FAILED = true;
                                                                Filters.DOWNLOAD_IN_PROGRESS = false;
                                                                bStop = true;
                                                                break;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            sspids = " [" + splits.SplitID + "] => " + DownloadFile + " => " + splits.Splitsize;
                                                            // First the chunk-level retries; once splits.iRetry
                                                            // reaches 4, a result of exactly 0 gets up to two
                                                            // more tries through iRetryDownload after a 3-second
                                                            // wait each, with DOWNLOAD_IN_PROGRESS cleared
                                                            // before each. Trace from splits.iRetry 0 with every
                                                            // call returning 0: four calls via iRetryChunk, then
                                                            // short retries with iRetry 0 and 1, six calls in
                                                            // all, then failure.
                                                            if (splits.iRetry < 4) { Manager.WriteLog("RETRY => (" + lngCatID + ") - " + sspids, 3); goto iRetryChunk; }
                                                            if (iRetry < 2 && iResc == 0)
                                                            {
                                                                Filters.DOWNLOAD_IN_PROGRESS = false;

                                                                Do_While_Delay(3000);
                                                                Manager.WriteLog("(Retry) - " + sspids);
                                                                iRetry++;
                                                                goto iRetryDownload;
                                                            }

                                                            sspids = " [" + splits.SplitID + "] => " + DownloadFile + " => " + splits.Splitsize;
                                                            Manager.WriteLog("FAILED(DOWNLOAD) - " + cno + sspids, 3);
                                                            Manager.WriteLog("FAILED(DOWNLOAD) - " + cno + DownloadItem.OrigName + " => SN: " + splits.splitStorename, 0);

                                                            Update_Chunk_Status(splits.SplitID, splits.RStatus, lngCatID, bBase);
                                                            DownloadItem.DOWNLOAD_FAILED = true;
                                                            Filters.DOWNLOAD_IN_PROGRESS = false;
                                                            bStop = true;
                                                            break;
                                                        }
                                                    }
                                                    catch (Exception)
                                                    { }
                                                }
                                                else
                                                {
                                                    // objTransfer mode: bretry allows one full repeat
                                                    // from retry_1, covering the connection check, size
                                                    // query and transfer, when the server size stays 0
                                                    // or the result does not match.
                                                    bool bretry = false;
                                                    retry_1:;

                                                    // The transfer library is created on first use and
                                                    // kept in the shared field; a dropped connection is
                                                    // re-established through ConnectToServer before the
                                                    // status check below.
                                                    if (objTransfer == null) { objTransfer = new VelreVel.TransferLibrary(); }
                                                    if (!objTransfer.IsFTPConnected())
                                                    {
                                                        Manager.WriteLog("IsFTPConnected(dc) - " + objTransfer.IsFTPConnected(), 0);
                                                        ConnectToServer();
                                                    }

                                                    // A non-empty server status is taken as not ready.
                                                    // It waits 500 ms and reconnects once; the check
                                                    // below then decides on the connection.
                                                    if (!string.IsNullOrEmpty(objTransfer.ST_ServerStatus))
                                                    {
                                                        Do_While_Delay(500);
                                                        Manager.WriteLog("ST_ServerStatus - " + objTransfer.ST_ServerStatus, 0);
                                                        ConnectToServer();
                                                    }

                                                    // If still not connected, nothing else happens for
                                                    // this chunk: RStatus stays 1, the loop moves on
                                                    // without setting bStop, and the completion check at
                                                    // the end reports the failure.
                                                    if (objTransfer.IsFTPConnected())
                                                    {
                                                        Manager.WriteLog("DOWNLOADING(C) - " + DownloadItem.OrigName);

                                                        show_Filename_InProgress(DownloadItem.OrigName);
                                                        string sDownloadFilename = AppendBS(Preferences.TempPath) + "Cache\\" + splits.splitStorename + ".zqx";
                                                        string sDownloadPath = DownloadFile;

                                                        // Server-side size of the chunk, read before the
                                                        // transfer and later compared with splits.Splitsize.
                                                        long nServerSize = objTransfer.sync_GetFilesizeinServer(SNB, splits.splitStorename);

                                                        // Progress text: before any server chunk has been
                                                        // fetched it shows only the total item size,
                                                        // afterwards the fetched size against the total,
                                                        // both through SizeSuffix. bLoadCustom swaps the
                                                        // leading words for the localized statusMSG19 text.
                                                        if (bLoadCustom)
                                                        {
                                                            if (nSplitSize == 0) { DownloadItem.SubStatus = getcultureText(langfile, "GarleVik", "statusMSG19", "Downloading file") + "(" + SizeSuffix(Convert.ToInt64(OriginalSize)) + ")..."; }
                                                            else { DownloadItem.SubStatus = getcultureText(langfile, "GarleVik", "statusMSG19", "Downloading file") + "(" + SizeSuffix(Convert.ToInt64(nSplitSize)) + ") / (" + SizeSuffix(Convert.ToInt64(OriginalSize)) + ")..."; }
                                                        }
                                                        else
                                                        {
                                                            if (nSplitSize == 0) { DownloadItem.SubStatus = "Downloading file(" + SizeSuffix(Convert.ToInt64(OriginalSize)) + ")..."; }
                                                            else { DownloadItem.SubStatus = "Downloading file(" + SizeSuffix(Convert.ToInt64(nSplitSize)) + ") / (" + SizeSuffix(Convert.ToInt64(OriginalSize)) + ")..."; }
                                                        }
                                                        AddStatus(DownloadItem.SubStatus);
                                                        // Its return value is not used; the chunk is judged
                                                        // afterwards only by the cache file being present
                                                        // and the server size matching.
                                                        objTransfer.DownloadSessionInfo(sDownloadPath, sDownloadFilename);

                                                        // A size of 0 is queried again after 500 ms; still 0
                                                        // sends control back to retry_1 once, and on the
                                                        // second time the chunk fails and the loop stops.
                                                        if (nServerSize == 0)
                                                        {
                                                            Do_While_Delay(500);
                                                            nServerSize = objTransfer.sync_GetFilesizeinServer(SNB, splits.splitStorename);
                                                            if (nServerSize == 0)
                                                            {
                                                                Manager.WriteLog("SIZE IS ZERO - " + DownloadItem.OrigName + "(" + nServerSize + ", " + splits.Splitsize + ")", 0);
                                                                if (!bretry)
                                                                {
                                                                    Manager.WriteLog("RETRY(DOWNLOAD) - " + DownloadItem.OrigName, 0);
                                                                    bretry = true;
                                                                    goto retry_1;
                                                                }
                                                                else
                                                                {
                                                                    Update_Chunk_Status(splits.SplitID, splits.RStatus, lngCatID, bBase);
                                                                    DownloadItem.DOWNLOAD_FAILED = true;
                                                                    Filters.DOWNLOAD_IN_PROGRESS = false;
                                                                    bStop = true;
                                                                    break;
                                                                }
                                                            }
                                                        }

                                                        // Success needs the cache file and an exact match
                                                        // between server size and the recorded Splitsize,
                                                        // e.g. 1048576 on both sides; a mismatch uses the
                                                        // single retry and then fails. nChunkCount is not
                                                        // raised in this mode.
                                                        if (System.IO.File.Exists(sDownloadFilename) && nServerSize == splits.Splitsize)
                                                        {
                                                            bFileExist = true;
                                                            splits.RStatus = 2;
                                                            Update_Chunk_Status(splits.SplitID, splits.RStatus, lngCatID, bBase);
                                                            splits.DCRP_SOURCE = AppendBS(Preferences.TempPath) + "Cache\\" + splits.splitStorename + ".zqx";
                                                            Manager.WriteLog("SplitID => (" + splits.SplitID + ") - " + splits.DCRP_SOURCE, 3);
                                                            Manager.WriteLog("DOWNLOADED   : " + DownloadItem.OrigName + "; => (" + nServerSize + ", " + splits.Splitsize + ")", 0);
                                                            nSplitSize += splits.Splitsize;
                                                        }
                                                        else
                                                        {
                                                            if (!bretry)
                                                            {
                                                                Manager.WriteLog("RETRY(DOWNLOAD) - " + cno + DownloadItem.OrigName, 1);
                                                                bretry = true;
                                                                goto retry_1;
                                                            }

                                                            Manager.WriteLog("FAILED(DOWNLOAD) - " + cno + DownloadItem.OrigName + " => SN: " + splits.splitStorename, 0);
                                                            Update_Chunk_Status(splits.SplitID, splits.RStatus, lngCatID, bBase);
                                                            DownloadItem.DOWNLOAD_FAILED = true;
                                                            Filters.DOWNLOAD_IN_PROGRESS = false;
                                                            bStop = true;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                            catch (Exception ex) { Manager.WriteLog("Excp(download_Chunks) - " + ex.Message.ToString(), 0); }
                                        }
                                        else { Manager.WriteLog("DC[" + lngCatID + "]" + " => " + rc + "5 - " + DownloadFile); }
                                    }
                                    else { Manager.WriteLog("DC[" + lngCatID + "]" + " => " + rc + "6 - File exist - " + bFileExist); }
                                }
                                // Completion check, skipped when a transfer failure broke the
                                // loop. Every chunk must have RStatus 2: e.g. 3 chunks with 2
                                // found locally and 1 left at 1 by an unconnected server give 2 of
                                // 3 and mark the pass failed.
                                if (!bStop)
                                {
                                    Manager.WriteLog("DC[" + lngCatID + "]" + " => " + "7 - End.");
                                    if (lstSplit.Count(f => f.RStatus == 2) == lstSplit.Count)
                                    {
                                        if (!bBase)
                                        {
                                            // The normal pass sets Stage 2, and when Patch is
                                            // below 2 and the item has no dependent file it sets
                                            // bsStage to 6 as well. The base pass sets bsStage to
                                            // 2 instead.
                                            DownloadItem.Stage = 2;
                                            if (DownloadItem.Patch < 2 && !DownloadItem.HasDependentFile) { DownloadItem.bsStage = 6; }
                                        }
                                        else { DownloadItem.bsStage = 2; }
                                        Manager.WriteLog("DOWNLOADED   : " + DownloadItem.OrigName + " => " + cno + " (ALL)", 0);
                                    }
                                    else
                                    {
                                        // Failure is recorded on the flag of the pass in use.
                                        if (!bBase) { DownloadItem.DOWNLOAD_FAILED = true; }
                                        else { DownloadItem.bsDOWNLOAD_FAILED = true; }
                                        Manager.WriteLog("Failed(DOWNLOAD) => DC => " + cno + DownloadItem.OrigName, 0);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Marks the pass in use as failed and logs that no split data exists
                            // for the ID.
                            if (!bBase) { DownloadItem.DOWNLOAD_FAILED = true; }
                            else { DownloadItem.bsDOWNLOAD_FAILED = true; }
                            Manager.WriteLog("No split-data found for ID => " + lngCatID + " => " + DownloadItem.OrigName, 0);
                        }
                    }
                }
            }
            catch (StackOverflowException) { Manager.WriteLog("Excp(SOE)(DC)"); }
            catch (OutOfMemoryException) { Manager.WriteLog("Excp(OME)(DC)"); }
            catch (Exception ex) { Manager.WriteLog("Excp(download_Chunks) - " + ex.Message.ToString(), 0); }

            // Queue handling, reached after every item, failed or not, since errors above are
            // caught and logged. It takes the first lstSplitIDs entry still Waiting, raises both
            // progress flags, adopts its ID and bBase, and jumps back to retry if the matching
            // RestoreList item exists. If not, that entry is set to FAILED and the method ends;
            // further Waiting entries are not looked at in this call.
            try
            {
                if (Filters.IsMultipleSessionTransfer)
                {
                    // Multi-session mode first waits, polling every 10 seconds, until
                    // DOWNLOAD_CHUNKS_SESSION_IN_PROGRESS reads false. The wait has no time limit,
                    // so the method returns only after that flag is cleared.
                    while (true)
                    {
                        if (!Filters.DOWNLOAD_CHUNKS_SESSION_IN_PROGRESS) { break; }
                        Do_While_Delay(10000);
                    }

                    // After the wait, the next item is chosen by the same rule as in the
                    // sequential branch.
                    SplitIDs itemlinqsplit = lstSplitIDs.FirstOrDefault(f => f.Status == SplitStatus.Waiting);
                    if (itemlinqsplit != null) { Filters.DOWNLOAD_CHUNK_IN_PROGRESS = true; Filters.DOWNLOAD_IN_PROGRESS = true; lngCatID = itemlinqsplit.ID; bBase = itemlinqsplit.bBase; Manager.WriteLog("Next file(DC) - " + lngCatID); RestoreList one = cRestoreList.FirstOrDefault(f => f.CatID == lngCatID); if (bBase) { one = cRestoreList.FirstOrDefault(f => f.bsCatID == lngCatID); } if (one != null) { goto retry; } itemlinqsplit.Status = SplitStatus.FAILED; }
                }
                else
                {
                    // Sequential mode moves to the next Waiting entry straight away.
                    SplitIDs itemlinqsplit = lstSplitIDs.FirstOrDefault(f => f.Status == SplitStatus.Waiting);
                    if (itemlinqsplit != null) { Filters.DOWNLOAD_CHUNK_IN_PROGRESS = true; Filters.DOWNLOAD_IN_PROGRESS = true; lngCatID = itemlinqsplit.ID; bBase = itemlinqsplit.bBase; Manager.WriteLog("Next file(DC) - " + lngCatID); RestoreList one = cRestoreList.FirstOrDefault(f => f.CatID == lngCatID); if (bBase) { one = cRestoreList.FirstOrDefault(f => f.bsCatID == lngCatID); } if (one != null) { goto retry; } itemlinqsplit.Status = SplitStatus.FAILED; }
                }
            }
            catch (Exception ex) { Manager.WriteLog("Excp(DC-1) - " + ex.Message.ToString(), 0); }

            // Reached when no further item is taken: both progress flags are cleared, including
            // when the queue lookups above threw.
            try
            {
                try
                {
                    Filters.DOWNLOAD_CHUNK_IN_PROGRESS = false;
                }
                catch { }
                Filters.DOWNLOAD_IN_PROGRESS = false;
            }
            catch (Exception ex) { Manager.WriteLog("Excp(DC-2) - " + ex.Message.ToString(), 0); }
        }

        #endregion
    }
}
