/*
 * Deletes one backed-up catalog item from the storage locations it is recorded in, then brings the
 * catalog database in line with what was removed. Delete_Routine uses the item's Split, Patch,
 * PatchInfo, Stage and BBCatID values to choose a path. It either hands the item to patch or chunk
 * deletion, gathers patch or chunk information first (often on a worker thread), or calls
 * Delete_All_Locations directly. Delete_All_Locations tries each location enabled both on the item
 * and by Delete_Location, and clears the matching digit in the item's two location strings. It
 * then passes those strings to Update_Catalog, which either rewrites them or removes the catalog
 * row and its linked rows, using Delete_BBCatalog to drop an unreferenced BBCatalog record. Along
 * this path item.Stage moves from 1 to 2, and the form-wide flags DELETE_IN_PROGRESS,
 * DELETE_PATCH_IN_PROGRESS and MT_CHECK1 are cleared.
 */
using System;
using System.Data;
using System.Linq;
using System.Drawing;
using System.Threading;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data.OleDb;
using rbEncrypt;
using RBSysLibNet82;
using Microsoft.Win32;
using static GarleVik.Filters;
using Delimon.Win32.IO;

namespace FenneFen
{
    public partial class DeleteProgress : Form
    {
        /// <summary>
        /// Plugin instance used for Google Drive deletions. Its connection and log settings are
        /// static members of rbTransferPlugin, so they are assigned just before each call rather
        /// than held by this instance.
        /// </summary>
        rbTransferPlugins.rbTransferPlugin objGDrive;
        /// <summary>
        /// Plugin instance used for both Amazon S3 and Wasabi deletions. It receives the access
        /// key, secret key, bucket and region from the gDriveList record whose CloudID matches the
        /// item's S3ID.
        /// </summary>
        rbTransferPlugins.rbTransferPlugin objAWS3;
        /// <summary>
        /// Plugin instance used for Dropbox deletions. It receives keys, redirect URI and tokens
        /// from the gDriveList record whose CloudID matches the item's DbxID.
        /// </summary>
        rbTransferPlugins.rbTransferPlugin objDbx;
        /// <summary>
        /// Cache of cloud credential records. Records for a backup set are loaded by
        /// get_gDrive_Info the first time no entry with the item's SetNameID is present, and are
        /// then looked up by CloudID.
        /// </summary>
        List<gDrive_Info> gDriveList;

        private DeleteList cCurrItem;
        /// <summary>
        /// Chooses how to delete one item. Split items go to chunk or patch handling, patch items
        /// go to patch handling, and everything else goes to Delete_All_Locations. A patch or chunk
        /// item reaches Delete_Patches or Delete_Chunks only when PatchInfo is 2 and Stage is still
        /// 0. In every other case PatchInfo is reset to 1 and the patch or chunk information is
        /// gathered instead. Exceptions are logged, not rethrown.
        /// </summary>
        private void Delete_Routine(DeleteList item)
        {
            try
            {
                // Split items are stored as several chunks, so they never reach the whole-item
                // branches further down, whatever their BBCatID.
                if (item.Split)
                {
                    if (item.Patch == 1)
                    {
                        // Direct patch deletion needs both conditions. PatchInfo 2 with Stage
                        // above 0, or any other PatchInfo value, falls through to gathering patch
                        // file info again.
                        if (item.PatchInfo == 2 && item.Stage == 0)
                        {
                            DELETE_PATCH_IN_PROGRESS = true;
                            Delete_Patches(item);
                        }
                        else
                        {
                            // PatchInfo is set to 1 before the gathering starts. Until something
                            // sets it to 2, this item therefore cannot take the direct
                            // Delete_Patches branch on a later pass.
                            item.PatchInfo = 1;

                            if (!Manager.RUN_Via_SourceCode)
                            {
                                // The work runs on a new thread with MAX_STACK_SIZE unless
                                // RUN_Via_SourceCode is set, in which case it runs inline. In the
                                // threaded case this method returns at once, so the flag cleared
                                // below is cleared while get_PatchFiles_Info may still be running.
                                thMain = new Thread(() => get_PatchFiles_Info(item), MAX_STACK_SIZE);
                                thMain.Start();
                            }
                            else
                                get_PatchFiles_Info(item);

                            DELETE_IN_PROGRESS = false;
                        }
                    }
                    else
                    {
                        // Non-patch split item: the same PatchInfo/Stage test decides between
                        // deleting the chunks now and listing them first.
                        if (item.PatchInfo == 2 && item.Stage == 0)
                        {
                            DELETE_PATCH_IN_PROGRESS = true;
                            Delete_Chunks(item);
                        }
                        else
                        {
                            item.PatchInfo = 1;

                            if (!Manager.RUN_Via_SourceCode)
                            {
                                // Chunk listing is keyed by the item's CatID and OrigName; the
                                // third argument is passed as false on this path.
                                thMain = new Thread(() => get_xSplit_Chunks((item.CatID), (item.OrigName), false), MAX_STACK_SIZE);
                                thMain.Start();
                            }
                            else
                                get_xSplit_Chunks((item.CatID), (item.OrigName), false);

                            DELETE_IN_PROGRESS = false;
                        }
                    }
                }
                else if (item.BBCatID > 0)
                {
                    // For items with a BBCatID, Most_Recent_Version skips patch handling entirely
                    // and deletes the item itself from all its locations.
                    if (Most_Recent_Version)
                    {
                        Delete_All_Locations(item, false);
                    }
                    else if (item.Patch == 1)
                    {
                        // RS_EligibleDates is computed only when empty and is kept on the item, so
                        // a later pass over the same item reuses the earlier result.
                        if (string.IsNullOrEmpty(item.RS_EligibleDates))
                            item.RS_EligibleDates = Check_Eligible_For_Delete(item);

                        // A non-empty value lets the patch path proceed. An empty value means no
                        // eligible dependent patches were found, so the item is logged and deleted
                        // on its own instead.
                        if (!string.IsNullOrEmpty(item.RS_EligibleDates))
                        {
                            if (item.PatchInfo == 2 && item.Stage == 0)
                            {
                                DELETE_PATCH_IN_PROGRESS = true;
                                Delete_Patches(item);
                            }
                            else
                            {
                                item.PatchInfo = 1;

                                if (!Manager.RUN_Via_SourceCode)
                                {
                                    thMain = new Thread(() => get_PatchFiles_Info(item), MAX_STACK_SIZE);
                                    thMain.Start();
                                }
                                else
                                    get_PatchFiles_Info(item);

                                DELETE_IN_PROGRESS = false;
                            }
                        }
                        else
                        {
                            Manager.WriteLog("Dependent pactches not exist for BBCatID => " + (item.BBCatID) + " => (" + item.DateStamp + ")", 0);
                            Delete_All_Locations(item, false);
                        }
                    }
                    else
                    {
                        // A non-patch item with a BBCatID is deleted synchronously on the calling
                        // thread, unlike the plain item in the last branch, which gets a worker
                        // thread.
                        Delete_All_Locations(item, false);
                    }
                }
                else if (item.Patch == 1)
                {
                    // Patch item without a BBCatID: the same PatchInfo/Stage test as above, but
                    // without the eligibility check.
                    if (item.PatchInfo == 2 && item.Stage == 0)
                    {
                        DELETE_PATCH_IN_PROGRESS = true;
                        Delete_Patches(item);
                    }
                    else
                    {
                        item.PatchInfo = 1;

                        if (!Manager.RUN_Via_SourceCode)
                        {
                            thMain = new Thread(() => get_PatchFiles_Info(item), MAX_STACK_SIZE);
                            thMain.Start();
                        }
                        else
                            get_PatchFiles_Info(item);

                        DELETE_IN_PROGRESS = false;
                    }
                }
                else
                {
                    // Plain item with no split, patch or BBCatID: location deletion runs on a
                    // worker thread unless RUN_Via_SourceCode is set.
                    if (!Manager.RUN_Via_SourceCode)
                    {
                        thMain = new Thread(() => Delete_All_Locations(item, false), MAX_STACK_SIZE);
                        thMain.Start();
                    }
                    else
                        Delete_All_Locations(item, false);
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Delete_Routine) - " + ex.Message.ToString(), 0);
            }

            // Reset after the try/catch, so it happens on every path, including exceptions. When
            // Delete_Patches or Delete_Chunks ran, they ran synchronously, so the flag is cleared
            // only after they return.
            DELETE_PATCH_IN_PROGRESS = false;
        }

        /// <summary>
        /// Removes one stored file from every enabled location and records the outcome in the
        /// catalog. It returns false only when no location deletion changed either location string.
        /// An empty subfolder, or an exception in the outer block, leaves the result true. bPatch
        /// selects the patch log prefix and which cached patch file is removed. sSplitStoreName
        /// replaces item.StoreName for a single chunk, and bLastChunk controls whether that chunk's
        /// call updates the catalog.
        /// </summary>
        private bool Delete_All_Locations(DeleteList item, bool bPatch, string sSplitStoreName = "", bool bLastChunk = false)
        {
            bool bStatus = true;
            try
            {
                Manager.WriteLog("Calling Delete_All_Locations()...", 3);

                bool bServer = false;
                bool bLocal = false;
                bool bCloud = false;
                bool bGDrive = false;
                bool bS3 = false;
                bool bDbx = false;
                bool bWasabi = false;
                bool bServer1 = false;
                bool bLocal1 = false;
                bool bCloud1 = false;
                bool bGDrive1 = false;
                bool bS31 = false;
                bool bDbx1 = false;
                bool bWasabi1 = false;
                string sMTLog = "";
                string sLog = "";
                string sFilesize = "";
                string sSubFolder = "";

                // Stage 1 marks that location deletion has begun. Update_Catalog acts only while
                // Stage is below 2 and moves it to 2 once its statement succeeds.
                item.Stage = 1;

                if (!bPatch)
                {
                    sSubFolder = item.SubFolder.Trim('/');
                    sMTLog = "(" + item.CatID + ") => ";
                    sLog = "Deleting file(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")...";
                }
                else
                {
                    sSubFolder = item.SubFolder.Trim('/');
                    sMTLog = "(" + item.CatID + ") => ";
                    // The patch prefix replaces the one set just above. For example, BaseCatID 10
                    // and CatID 42 give "(10)(P)(42) => ", which tags every provider log line for
                    // this item.
                    sMTLog = "(" + item.BaseCatID + ")(P)(" + item.CatID + ") => ";
                    sLog = "Deleting file(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")...";
                }

                show_Filename_InProgress(item.OrigName);

                AddStatus(sLog);
                Application.DoEvents();

                string sStoreName = "";
                // When deleting one chunk of a split item, the chunk's own store name is used for
                // every location and path below.
                if (!string.IsNullOrEmpty(sSplitStoreName))
                    sStoreName = sSplitStoreName;
                else
                    sStoreName = item.StoreName;

                // Relative path of the stored file. SubFolder has '/' trimmed from both ends (so
                // "/ab/" becomes "ab") and is joined to the store name with AppendBS. The same
                // path is appended to each file-system root further down.
                string sDatasource = AppendBS(item.SubFolder.Trim('/')) + sStoreName;

                // With no subfolder, nothing is deleted and the catalog is left untouched. The
                // in-progress flags are still cleared, and the method reports success.
                if (string.IsNullOrEmpty(sSubFolder.Trim()))
                {
                    Manager.WriteLog("SubFolder is empty - " + sDatasource, 3);
                    DELETE_IN_PROGRESS = false;
                    MT_CHECK1 = false;
                    return bStatus;
                }

                Manager.WriteLog("=> Storename : " + sDatasource + "; Filename : " + item.OrigName, 2);

                // Delete_Location limits the run to one location, and 0 means all of them. The
                // codes are 1 Local, 2 Cloud, 3 Server, 4 AmazonS3, 5 GDrive, 6 Wasabi, 7 HaveDisk
                // and 8 Dropbox. Each block also requires the item's own flag for that location.
                if (Delete_Location == 0 || Delete_Location == 3)
                {
                    if (item.Server)
                    {
                        try
                        {
                            // In a multiple-session delete the server result is taken from
                            // item.DELETED_FROM_SERVER instead of calling Delete_File_From_Server
                            // here, and is logged with the MT prefix.
                            if (IsMultipleSessionDelete)
                            {
                                bServer = item.DELETED_FROM_SERVER;
                                Manager.WriteLog("MT-Status => " + sMTLog + " => " + sDatasource + " => " + bServer.ToString());
                            }
                            else
                            {
                                Manager.WriteLog("Deleting File(Server) - " + sDatasource, 3);
                                // A true result sets bServer, which later clears positions 0 and 3
                                // of BackupLocation.
                                if (Delete_File_From_Server(item, bPatch, sSplitStoreName))
                                {
                                    bServer = true;
                                }
                                else
                                {
                                    Manager.WriteLog("File not exist (or) unable to delete file from server - Storename: " + sDatasource, 3);
                                    Manager.WriteLog("File not exist (or) unable to delete file from server - FileName: " + item.OrigName, 0);

                                    bServer1 = true;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp(Server) - " + ex.Message.ToString(), 0);
                        }
                    }
                }

                if (Delete_Location == 0 || Delete_Location == 5)
                {
                    if (item.GDrive)
                    {
                        // Remote copies are addressed by store name plus ".zqx". The cache path
                        // built next is only written to the log in this block.
                        string sNetworkShareOrRealName = sStoreName + ".zqx";
                        string sDownloadFile = AppendBS(Preferences.TempPath) + "Cache\\" + sNetworkShareOrRealName;

                        try
                        {
                            // These settings are static and shared by all plugin instances, so
                            // every provider block sets them again before its own call.
                            rbTransferPlugins.rbTransferPlugin.ClientVersion = "(v" + Manager.VERSION + ") ";
                            rbTransferPlugins.rbTransferPlugin.DebugLog = Manager.LogFile;
                            rbTransferPlugins.rbTransferPlugin.BackupLog = Manager.LogFile;
                            rbTransferPlugins.rbTransferPlugin.SessionLog = Manager.LogFile;
                            rbTransferPlugins.rbTransferPlugin.LogLevel = Manager.LogLevel;
                            rbTransferPlugins.rbTransferPlugin.LogSize = RKey.LOG_SIZE;

                            // The Google Drive token file is chosen per item from its GDID, so
                            // items from different accounts can be deleted in one run.
                            rbTransferPlugins.rbTransferPlugin.GoogleDriveJasonName = item.GDID + "_token.json";

                            Manager.WriteLog("FileID - " + item.GoogleDriveFileID);
                            Manager.WriteLog("sDownloadFilename - " + sNetworkShareOrRealName);
                            Manager.WriteLog("sDownloadPath - " + sDownloadFile);
                            Manager.WriteLog("GoogleDriveJasonName - " + rbTransferPlugins.rbTransferPlugin.GoogleDriveJasonName);

                            Manager.WriteLog("Deleting File(GDrive) - " + sDatasource, 3);
                            // Deletion is identified by the Drive file ID, with the data source,
                            // remote name and original name passed along. Success sets bGDrive,
                            // which later clears position 1 of CloudBackupLocation.
                            if (objGDrive.DeleteFileFromGoogleDrive(item.GoogleDriveFileID, sDatasource, sNetworkShareOrRealName, item.OrigName))
                            {
                                bGDrive = true;
                            }
                            else
                            {
                                Manager.WriteLog("File not exist(GDrive) => " + sMTLog + sNetworkShareOrRealName, 0);
                            }
                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp(GDrive) - " + ex.Message.ToString(), 0);
                        }
                    }
                }

                if (Delete_Location == 0 || Delete_Location == 4)
                {
                    if (item.AmazonS3)
                    {
                        // Credentials for the item's set are loaded on first use. If loading adds
                        // no record with a matching CloudID, the lookup below returns null and
                        // only the "No info exist" line is logged.
                        if (gDriveList.Count(x => x.SetID == item.SetNameID) == 0)
                        {
                            Manager.WriteLog(sMTLog);
                            get_gDrive_Info(item.SetNameID);
                        }

                        string sDownloadFile = AppendBS(Preferences.TempPath) + "Cache\\" + sStoreName + ".zqx";
                        string sNetworkShareOrRealName = sStoreName + ".zqx";
                        try
                        {
                            Manager.WriteLog("Deleting File(AmazonS3) - " + sDatasource, 3);
                            Manager.WriteLog("StoreName     - " + sStoreName);
                            Manager.WriteLog("sDownloadFile - " + sDownloadFile);
                            Manager.WriteLog("sSubFolder    - " + sSubFolder);
                            Manager.WriteLog("OrigName      - " + item.OrigName);

                            AddStatus(sLog);

                            // The S3 record is chosen by CloudID equal to the item's S3ID, not by
                            // set, so one cached list serves several sets.
                            gDrive_Info aws = gDriveList.FirstOrDefault(obj => obj.CloudID == item.S3ID);
                            if (aws != null)
                            {
                                rbTransferPlugins.rbTransferPlugin.ClientVersion = "(v" + Manager.VERSION + ") ";
                                rbTransferPlugins.rbTransferPlugin.DebugLog = Manager.LogFile;
                                rbTransferPlugins.rbTransferPlugin.BackupLog = Manager.LogFile;
                                rbTransferPlugins.rbTransferPlugin.SessionLog = Manager.LogFile;
                                rbTransferPlugins.rbTransferPlugin.LogLevel = Manager.LogLevel;
                                rbTransferPlugins.rbTransferPlugin.LogSize = RKey.LOG_SIZE;

                                // The credentials are copied into static plugin fields. The secret
                                // key is the only one of them masked in the log lines that follow.
                                rbTransferPlugins.rbTransferPlugin.rbAWSAccessKey = aws.AccessKey;
                                rbTransferPlugins.rbTransferPlugin.rbAWSSecretKey = aws.SecretKey;
                                rbTransferPlugins.rbTransferPlugin.rbAWSBucketName = aws.BucketName;
                                rbTransferPlugins.rbTransferPlugin.rbAWSRegionEndpoint = aws.Region;

                                rbTransferPlugins.rbTransferPlugin.FtpUsernName = Preferences.FTPLogin;

                                Manager.WriteLog("rbAWSAccessKey      : " + rbTransferPlugins.rbTransferPlugin.rbAWSAccessKey);
                                Manager.WriteLog("rbAWSSecretKey      : ********");
                                Manager.WriteLog("rbAWSBucketName     : " + rbTransferPlugins.rbTransferPlugin.rbAWSBucketName);
                                Manager.WriteLog("rbAWSRegionEndpoint : " + rbTransferPlugins.rbTransferPlugin.rbAWSRegionEndpoint);
                                Manager.WriteLog("FtpUsernName        : " + rbTransferPlugins.rbTransferPlugin.FtpUsernName);
                                {
                                    // The object is addressed by store name, trimmed subfolder and
                                    // original name. Success sets bS3, which later clears position
                                    // 0 of CloudBackupLocation.
                                    if (objAWS3.DeleteFileFromAwsS3(sStoreName, sSubFolder, item.OrigName))
                                    {
                                        bS3 = true;
                                    }
                                    else
                                    {
                                        Manager.WriteLog("File not exist(AmazonS3) => " + sMTLog + sNetworkShareOrRealName, 0);
                                    }
                                }
                            }
                            else
                            {
                                Manager.WriteLog("No info exist(AmazonS3) => " + sMTLog + sNetworkShareOrRealName, 0);
                            }
                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp(AmazonS3) - " + ex.Message.ToString(), 0);
                        }
                    }
                }

                if (Delete_Location == 0 || Delete_Location == 8)
                {
                    if (item.Dropbox)
                    {
                        if (gDriveList.Count(x => x.SetID == item.SetNameID) == 0)
                        {
                            Manager.WriteLog(sMTLog);
                            get_gDrive_Info(item.SetNameID);
                        }

                        string sDownloadFile = AppendBS(Preferences.TempPath) + "Cache\\" + sStoreName + ".zqx";
                        string sNetworkShareOrRealName = sStoreName + ".zqx";
                        try
                        {
                            Manager.WriteLog("Deleting File(Dropbox) - " + sDatasource, 3);
                            Manager.WriteLog("StoreName     - " + sStoreName);
                            Manager.WriteLog("sDownloadFile - " + sDownloadFile);
                            Manager.WriteLog("sSubFolder    - " + sSubFolder);
                            Manager.WriteLog("OrigName      - " + item.OrigName);

                            AddStatus(sLog);

                            // The Dropbox record is found by DbxID in the same cache, and it also
                            // supplies the redirect URI, access token and refresh token.
                            gDrive_Info dbx = gDriveList.FirstOrDefault(obj => obj.CloudID == item.DbxID);
                            if (dbx != null)
                            {
                                rbTransferPlugins.rbTransferPlugin.ClientVersion = "(v" + Manager.VERSION + ") ";
                                rbTransferPlugins.rbTransferPlugin.DebugLog = Manager.LogFile;
                                rbTransferPlugins.rbTransferPlugin.BackupLog = Manager.LogFile;
                                rbTransferPlugins.rbTransferPlugin.SessionLog = Manager.LogFile;
                                rbTransferPlugins.rbTransferPlugin.LogLevel = Manager.LogLevel;
                                rbTransferPlugins.rbTransferPlugin.LogSize = RKey.LOG_SIZE;

                                rbTransferPlugins.rbTransferPlugin.Dropbox_AccessKey = dbx.AccessKey;
                                rbTransferPlugins.rbTransferPlugin.Dropbox_SecretKey = dbx.SecretKey;
                                rbTransferPlugins.rbTransferPlugin.Dropbox_RedirectUri = dbx.Dbx_RedirectURI;
                                rbTransferPlugins.rbTransferPlugin.Dropbox_AccessToken = dbx.Dbx_AccessToken;
                                rbTransferPlugins.rbTransferPlugin.Dropbox_RefreshToken = dbx.Dbx_RefreshToken;

                                rbTransferPlugins.rbTransferPlugin.FtpUsernName = Preferences.FTPLogin;

                                Manager.WriteLog("Dropbox_AccessKey   : " + rbTransferPlugins.rbTransferPlugin.Dropbox_AccessKey);
                                Manager.WriteLog("Dropbox_SecretKey   : ********");
                                Manager.WriteLog("Dropbox_RedirectUri : " + rbTransferPlugins.rbTransferPlugin.Dropbox_RedirectUri);
                                Manager.WriteLog("FtpUsernName        : " + rbTransferPlugins.rbTransferPlugin.FtpUsernName);
                                {
                                    // Success sets bDbx, which later clears position 4 of
                                    // CloudBackupLocation.
                                    if (objDbx.DeleteFileFromDropbox(sStoreName, sSubFolder, item.OrigName))
                                    {
                                        bDbx = true;
                                    }
                                    else
                                    {
                                        Manager.WriteLog("File not exist(Dropbox) => " + sMTLog + sNetworkShareOrRealName, 0);
                                    }
                                }
                            }
                            else
                            {
                                Manager.WriteLog("No info exist(Dropbox) => " + sMTLog + sNetworkShareOrRealName, 0);
                            }
                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp(Dropbox) - " + ex.Message.ToString(), 0);
                        }
                    }
                }

                if (Delete_Location == 0 || Delete_Location == 6)
                {
                    if (item.Wasabi)
                    {
                        // Wasabi uses the same S3ID lookup and the same objAWS3 plugin with
                        // AWS-style fields. Its success sets bWasabi rather than bS3, so it clears
                        // position 3 of CloudBackupLocation instead of position 0.
                        if (gDriveList.Count(x => x.SetID == item.SetNameID) == 0)
                        {
                            Manager.WriteLog(sMTLog);
                            get_gDrive_Info(item.SetNameID);
                        }

                        string sDownloadFile = AppendBS(Preferences.TempPath) + "Cache\\" + sStoreName + ".zqx";
                        string sNetworkShareOrRealName = sStoreName + ".zqx";
                        try
                        {
                            rbTransferPlugins.rbTransferPlugin.ClientVersion = "(v" + Manager.VERSION + ") ";
                            rbTransferPlugins.rbTransferPlugin.DebugLog = Manager.LogFile;
                            rbTransferPlugins.rbTransferPlugin.BackupLog = Manager.LogFile;
                            rbTransferPlugins.rbTransferPlugin.SessionLog = Manager.LogFile;
                            rbTransferPlugins.rbTransferPlugin.LogLevel = Manager.LogLevel;
                            rbTransferPlugins.rbTransferPlugin.LogSize = RKey.LOG_SIZE;

                            Manager.WriteLog("Deleting File(Wasabi) - " + sDatasource, 3);
                            Manager.WriteLog("StoreName     - " + sStoreName);
                            Manager.WriteLog("sDownloadFile - " + sDownloadFile);
                            Manager.WriteLog("sSubFolder    - " + sSubFolder);
                            Manager.WriteLog("OrigName      - " + item.OrigName);

                            AddStatus(sLog);

                            gDrive_Info aws = gDriveList.FirstOrDefault(obj => obj.CloudID == item.S3ID);
                            if (aws != null)
                            {
                                rbTransferPlugins.rbTransferPlugin.rbAWSAccessKey = aws.AccessKey;
                                rbTransferPlugins.rbTransferPlugin.rbAWSSecretKey = aws.SecretKey;
                                rbTransferPlugins.rbTransferPlugin.rbAWSBucketName = aws.BucketName;
                                rbTransferPlugins.rbTransferPlugin.rbAWSRegionEndpoint = aws.Region;

                                rbTransferPlugins.rbTransferPlugin.FtpUsernName = Preferences.FTPLogin;

                                Manager.WriteLog("rbAWSAccessKey      : " + rbTransferPlugins.rbTransferPlugin.rbAWSAccessKey);
                                Manager.WriteLog("rbAWSSecretKey      : ********");
                                Manager.WriteLog("rbAWSBucketName     : " + rbTransferPlugins.rbTransferPlugin.rbAWSBucketName);
                                Manager.WriteLog("rbAWSRegionEndpoint : " + rbTransferPlugins.rbTransferPlugin.rbAWSRegionEndpoint);
                                Manager.WriteLog("FtpUsernName        : " + rbTransferPlugins.rbTransferPlugin.FtpUsernName);
                                {
                                    if (objAWS3.DeleteFileFromAwsS3(sStoreName, sSubFolder, item.OrigName))
                                    {
                                        bWasabi = true;
                                    }
                                    else
                                    {
                                        Manager.WriteLog("File not exist(WASABI) => " + sMTLog + sNetworkShareOrRealName, 0);
                                    }
                                }

                            }
                            else
                            {
                                Manager.WriteLog("No info exist(WASABI) => " + sMTLog + sNetworkShareOrRealName, 0);
                            }
                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp(WASABI) - " + ex.Message.ToString(), 0);
                        }
                    }
                }

                // Cleared once the remote providers have been tried and before the file-system
                // locations are processed.
                DELETE_IN_PROGRESS = false;


                if (Delete_Location == 0 || Delete_Location == 7)
                {
                    // The HaveDisk outcome is only logged. No flag is set here, so this location
                    // does not change either location string or the failed-delete test below.
                    if (item.HaveDisk)
                    {
                        try
                        {
                            // The folder is checked before the file so the log tells a missing
                            // directory apart from a missing file.
                            if (Directory.Exists(AppendBS(Filters.HaveDisk_Location) + item.SubFolder.Trim('/')))
                            {
                                if (File.Exists(AppendBS(Filters.HaveDisk_Location) + sDatasource))
                                {
                                    Manager.WriteLog("Deleting File(HaveDisk) - Start: " + AppendBS(Filters.HaveDisk_Location) + sDatasource, 0);
                                    File.Delete(AppendBS(Filters.HaveDisk_Location) + sDatasource);
                                    Manager.WriteLog("Deleting File(HaveDisk) - End: " + AppendBS(Filters.HaveDisk_Location) + sDatasource, 3);
                                }
                                else
                                {
                                    Manager.WriteLog("File not exist(HaveADisk) => " + sMTLog + AppendBS(Filters.HaveDisk_Location) + sDatasource, 0);
                                }
                            }
                            else
                            {
                                Manager.WriteLog("Directory not exist(HaveADisk) => " + sMTLog + AppendBS(Filters.HaveDisk_Location) + item.SubFolder.Trim('/'), 0);
                            }
                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp(HaveADisk) - " + ex.Message.ToString(), 0);
                        }
                    }
                }

                if (Delete_Location == 0 || Delete_Location == 1)
                {
                    if (item.Local)
                    {
                        try
                        {
                            if (Directory.Exists(AppendBS(Filters.Local_Location) + item.SubFolder.Trim('/')))
                            {
                                // A local deletion sets bLocal, which later clears position 1 of
                                // BackupLocation.
                                if (File.Exists(AppendBS(Filters.Local_Location) + sDatasource))
                                {
                                    Manager.WriteLog("Deleting File(Local) - Start: " + AppendBS(Filters.Local_Location) + sDatasource, 0);
                                    File.Delete(AppendBS(Filters.Local_Location) + sDatasource);
                                    Manager.WriteLog("Deleting File(Local) - End: " + AppendBS(Filters.Local_Location) + sDatasource, 3);

                                    bLocal = true;
                                }
                                else
                                {
                                    Manager.WriteLog("File not exist(Local) => " + sMTLog + AppendBS(Filters.Local_Location) + sDatasource, 0);
                                }
                            }
                            else
                            {
                                Manager.WriteLog("Directory not exist(Local) => " + sMTLog + AppendBS(Filters.Local_Location) + item.SubFolder.Trim('/'), 0);
                            }
                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp(Local) - " + ex.Message.ToString(), 0);
                        }
                    }
                }


                if (Delete_Location == 0 || Delete_Location == 2)
                {
                    if (item.Cloud)
                    {
                        try
                        {
                            if (Directory.Exists(AppendBS(Filters.Cloud_Location) + item.SubFolder.Trim('/')))
                            {
                                // A cloud-folder deletion sets bCloud, which later clears position
                                // 2 of BackupLocation.
                                if (File.Exists(AppendBS(Filters.Cloud_Location) + sDatasource))
                                {
                                    Manager.WriteLog("Deleting File(Cloud) - Start: " + AppendBS(Filters.Cloud_Location) + sDatasource, 0);
                                    File.Delete(AppendBS(Filters.Cloud_Location) + sDatasource);
                                    Manager.WriteLog("Deleting File(Cloud) - End: " + AppendBS(Filters.Cloud_Location) + sDatasource, 3);
                                    bCloud = true;
                                }
                                else
                                {
                                    Manager.WriteLog("File not exist(Cloud) => " + sMTLog + AppendBS(Filters.Cloud_Location) + sDatasource, 0);
                                }
                            }
                            else
                            {
                                Manager.WriteLog("Directory not exist(Cloud) => " + sMTLog + AppendBS(Filters.Cloud_Location) + item.SubFolder.Trim('/'), 0);
                            }
                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp(Cloud) - " + ex.Message.ToString(), 0);
                        }
                    }
                }

                string sChgBkpLoc = "";
                string sChgCldLoc = "";
                string sChgBkpLoc_Info = "";
                string sChgCloudLoc_Info = "";
                string sMode = "";

                // Both start true and become false when the rewritten string still contains a '1',
                // meaning some location still holds the file.
                bool bBkpHaveZero = true;
                bool bCldHaveZero = true;

                try
                {
                    // Each location string has one digit per location. Every successful deletion
                    // sets its digit to '0', and the originals are kept so the result can be
                    // compared with them afterwards.
                    sChgBkpLoc = item.BackupLocation;
                    sChgCldLoc = item.CloudBackupLocation;

                    Manager.WriteLog("Before Backup Location: " + sChgBkpLoc.ToString(), 1);
                    Manager.WriteLog("Before Cloud Backup Location: " + sChgCldLoc.ToString(), 1);

                    // BackupLocation mapping: the server clears positions 0 and 3, local clears 1
                    // and cloud folder clears 2.
                    char[] cNewChars = sChgBkpLoc.ToCharArray();
                    if (bServer)
                    {
                        cNewChars[0] = '0';
                        cNewChars[3] = '0';
                    }

                    if (bLocal)
                        cNewChars[1] = '0';

                    if (bCloud)
                        cNewChars[2] = '0';

                    sChgBkpLoc_Info = new string(cNewChars);

                    // CloudBackupLocation mapping: S3 clears 0, GDrive clears 1, Wasabi clears 3
                    // and Dropbox clears 4. Position 2 is not changed by this method.
                    char[] cNewChars1 = sChgCldLoc.ToCharArray();
                    if (bS3)
                        cNewChars1[0] = '0';

                    if (bDbx)
                        cNewChars1[4] = '0';

                    if (bGDrive)
                        cNewChars1[1] = '0';

                    if (bWasabi)
                        cNewChars1[3] = '0';

                    sChgCloudLoc_Info = new string(cNewChars1);


                    Manager.WriteLog("After Backup Location: " + sChgBkpLoc_Info.ToString(), 1);
                    Manager.WriteLog("After Cloud Backup Location: " + sChgCloudLoc_Info.ToString(), 1);

                    // Example: BackupLocation "1100" with server and local deleted becomes "0000",
                    // and CloudBackupLocation "10000" with S3 deleted becomes "00000". Neither
                    // contains '1', so the mode becomes "Delete". Had the cloud string been
                    // "11000", it would become "01000" and only the strings would be updated.
                    if (sChgBkpLoc_Info.ToLower().Contains('1'))
                    {
                        bBkpHaveZero = false;
                    }
                    if (sChgCloudLoc_Info.ToLower().Contains('1'))
                    {
                        bCldHaveZero = false;
                    }

                    if (bBkpHaveZero && bCldHaveZero)
                        sMode = "Delete";

                    // ForceDeleteFiles removes the catalog row even when some location digit is
                    // still '1'.
                    if (Manager.ForceDeleteFiles)
                        sMode = "Delete";

                    // When the item is leaving the catalog, its cached patch reference file under
                    // PatchRefPath goes too. A Patch 1 item deleted outside patch deletion removes
                    // BasePatchName, and a Patch 2 item removes PatchName. Any other combination
                    // leaves the path empty.
                    if (sMode == "Delete" && item.Patch > 0)  //only delete file (xxxxxxx.ZQP / xxxxxxx.ZQX) from Bb-cache foldewr when patch file
                    {
                        string sFullName_Path = "";

                        if (item.Patch == 1 && !bPatch) //Delete the full, when patch is not null && if it is not from Patch deletion, while deleting full image
                            sFullName_Path = AppendBS(Preferences.PatchRefPath) + item.BasePatchName;
                        else if (item.Patch == 2) // there are two part of this deletion;  1) while deleting a patch; 2) while deleting as a dependent of another patch; 2nd case is handled in Patch Deletion;
                            sFullName_Path = AppendBS(Preferences.PatchRefPath) + item.PatchName;

                        Manager.WriteLog("BB-Cache Filepath => " + sFullName_Path, 3);

                        if (File.Exists(sFullName_Path))
                        {
                            Manager.WriteLog("BB-Cache Deleting file => " + sFullName_Path, 0);
                            File.Delete(sFullName_Path);
                        }
                    }

                    // Unchanged strings mean no counted location was deleted. The row is marked
                    // with status 4, the item is flagged DELETE_FAILED, and the method returns
                    // false.
                    if (sChgBkpLoc == sChgBkpLoc_Info && sChgCldLoc == sChgCloudLoc_Info)
                    {
                        Update_Catalog(item, sMode, sChgBkpLoc_Info, sChgCloudLoc_Info, 4);  //4-> delete failed

                        bStatus = false;
                        item.DELETE_FAILED = true;
                    }
                    else
                    {
                        // A whole item updates the catalog at once. A chunk updates only on the
                        // last chunk, so earlier chunks do not rewrite or remove the row while
                        // other chunks still exist.
                        if (string.IsNullOrEmpty(sSplitStoreName))  //this happens only sSplitStoreName is empty
                            Update_Catalog(item, sMode, sChgBkpLoc_Info, sChgCloudLoc_Info);
                        else
                        {
                            if (bLastChunk)  //do not update BackupLocation column/state, till we reach the last chunk;  
                                Update_Catalog(item, sMode, sChgBkpLoc_Info, sChgCloudLoc_Info);
                        }
                    }
                }
                catch (Exception)
                {

                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Delete_All_Locations) - " + ex.Message.ToString(), 0);
            }

            finally
            {
                // Cleared on every exit, including the early return and exceptions.
                MT_CHECK1 = false;
            }
            return bStatus;
        }

        /// <summary>
        /// Applies the result of a deletion to the database. iStatus 4 only sets Status to 4 on the
        /// catalog row. Otherwise, while Stage is below 2, "Delete" mode removes the row with its
        /// split, patch, BBCatalog, long-path and Hyper-V links, and any other mode writes back the
        /// two location strings. After the main statement succeeds Stage becomes 2, so later calls
        /// for the same item do nothing.
        /// </summary>
        public void Update_Catalog(DeleteList item, string sMode, string sBkupLoc, string sCloudLoc, int iStatus = 0)
        {
            int iRows = 0;
            bool bFileMap = false;

            try
            {
                //iStattus = 4 -> Delete Failed
                string sSqlStmt = "";
                if (iStatus == 4)
                {
                    sSqlStmt = "UPDATE [CATALOG] SET [Status] = 4 WHERE [ID] = " + item.CatID + "";
                    iRows = set_Data(sSqlStmt);
                    if (iRows > 0)
                        Manager.WriteLog("Status updated to 4 => ID => (" + item.CatID + ") - " + item.OrigName, 3);
                }
                else
                {
                    Manager.WriteLog("Update_Catalog() => ID => " + (item.CatID) + "; Mode - " + (sMode) + "; Split - " + item.Split.ToString(), 1);

                    // Stage 2 means a previous call already applied its statement for this item.
                    if (item.Stage < 2)
                    {
                        if (sMode == "Delete")
                        {
                            if (item.Split)
                            {
                                // Chunk rows are removed before the catalog row they reference.
                                // Whether any rows were removed is only logged and does not stop
                                // the catalog deletion.
                                sSqlStmt = "DELETE FROM [SPLIT_DATA] WHERE [CatID] = " + (item.CatID) + "";
                                int iRes = set_Data(sSqlStmt);
                                if (iRes > 0)
                                    Manager.WriteLog("DELETED-Chunk => ID => (" + item.CatID + ") - " + item.OrigName, 0);
                                else
                                    Manager.WriteLog("Unable to Delet-Chunk => ID => (" + item.CatID + ") - " + item.OrigName, 0);
                            }

                            if (item.Patch > 0)
                                Update_PatchCount(item);

                            // This runs before the catalog row is deleted, which is why
                            // Delete_BBCatalog's count excludes this CatID when deciding whether
                            // the BBCatalog record is still used.
                            if (item.BBCatID > 0) //Used in Reesource Saver; To check if Catid exist w/ current bbcatid  - if not found, remove record from BBCatalog
                                Delete_BBCatalog(item.BBCatID, item.CatID);

                            sSqlStmt = "DELETE FROM [CATALOG] WHERE [ID] = " + (item.CatID) + "";
                        }
                        else
                        {
                            // The item stays in the catalog with its reduced location strings.
                            // Single quotes are doubled for the SQL literal, null becomes an empty
                            // string, and the Delete column is reset to 0.
                            sSqlStmt = "UPDATE [CATALOG] SET [BackupLocation] = '" + (sBkupLoc ?? "").Replace("'", "''") + "',  [CloudBackupLocation] = '" + (sCloudLoc ?? "").Replace("'", "''") + "', [Delete] = 0 WHERE [ID] = " + (item.CatID) + "";
                        }

                        if (!string.IsNullOrEmpty(sSqlStmt))
                            iRows = set_Data(sSqlStmt);

                        // Linked rows are removed and Stage advanced only when the main statement
                        // affected a row. With 0 rows, Stage stays below 2.
                        if (iRows > 0)
                        {
                            if (sMode == "Delete")
                            {
                                if (item.LPathID > 0)
                                {
                                    // The long-path entry for this item is removed only when the
                                    // item has one, that is, when LPathID is above 0.
                                    sSqlStmt = "DELETE FROM [LONGPATHS256] WHERE [LPathID] = " + item.LPathID + "";
                                    iRows = set_Data(sSqlStmt);
                                }

                                Manager.WriteLog("DELETED => ID => (" + item.CatID + ") - " + item.OrigName, 0);


                                if (item.HyperVCatID > 0)   //make sure we have a valid HyperVCatID linked to this catalog record
                                {
                                    // The linked Hyper-V record is removed only when HyperVCatID
                                    // is above 0, and the log line is written only when a row was
                                    // actually deleted.
                                    sSqlStmt = "DELETE FROM [HyperVCatalog] WHERE [HyperVCatID] = " + (item.HyperVCatID) + "";
                                    iRows = set_Data(sSqlStmt);
                                    if (iRows > 0)
                                        Manager.WriteLog("DELETED => HyperVCatID => (" + item.HyperVCatID + ") - " + item.OrigName, 0);
                                }
                            }
                            else
                                Manager.WriteLog("UPDATED => ID => (" + item.CatID + ") - " + item.OrigName, 0);

                            // Once Stage is 2, later Update_Catalog calls for this item skip all
                            // database work.
                            item.Stage = 2;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Update_SetNames_Status) - " + ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Removes a BBCatalog record once no other catalog row refers to it. It counts catalog
        /// rows with the same BBCatID but a different ID. If the count is 0, or the query returns
        /// null or no rows, the BBCatalog row is deleted.
        /// </summary>
        private void Delete_BBCatalog(long lngBBCatID, long lngCatID)
        {
            bool bExist = false;
            try
            {
                string sSqlStmt = "";
                Manager.WriteLog("Delete_BBCatalog - " + lngBBCatID, 3);
                // The current CatID is excluded because its own catalog row still exists when this
                // runs from Update_Catalog.
                sSqlStmt = "SELECT COUNT(*) AS [Count] FROM [Catalog]  WHERE [BBCatID] = " + (lngBBCatID) + " AND [ID] <> " + (lngCatID) + "";

                DataTable dt = get_Data(sSqlStmt);
                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        // A DBNull count is treated as 0, which leads to deleting the BBCatalog
                        // record.
                        int iCount = Convert.ToInt32((dt.Rows[0]["Count"] == System.DBNull.Value) ? 0 : Convert.ToInt32(dt.Rows[0]["Count"]));
                        if (iCount > 0) bExist = true;
                    }
                }

                if (!bExist)
                {
                    Manager.WriteLog("No data exist in Catalog for BBCatID => " + (lngBBCatID) + "", 0);
                    sSqlStmt = "DELETE FROM [BBCatalog] WHERE [BBCatID] = " + (lngBBCatID) + "";
                    int iDelRow = set_Data(sSqlStmt);
                    if (iDelRow > 0)
                        Manager.WriteLog("Deleted from BBCatalog, BBCatID => " + (lngBBCatID) + "", 0);
                    else
                        Manager.WriteLog("Unable to delete from BBCatalog, BBCatID => " + (lngBBCatID) + "", 0);
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Delete_BBCatalog) - " + ex.Message.ToString(), 0);
            }
        }
    }
}
