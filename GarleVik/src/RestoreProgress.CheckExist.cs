/*
 * Locates the stored file behind a restore item and makes it available locally, either for the
 * item itself or, when bBase is true, for its base file, whose data sits in the bs-prefixed
 * fields. checkExist_In_Other_Location first looks for the file under the configured disk, local
 * and cloud folders. It then tries downloads from Google Drive, Amazon S3 and Dropbox into the
 * Cache folder under Preferences.TempPath. checkExist_In_Server instead fetches the file over the
 * FTP session held in objTransfer, retrying when the server reports a zero size or the download
 * does not match. Both methods record a found file by writing its path to DCRP_SOURCE or
 * bsDCRP_SOURCE and setting Stage or bsStage to 2, so callers read the outcome from the item
 * rather than from a return value.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO;
using ADODB;
using Delimon.Win32.IO;
using Npgsql;
using MySql.Data.MySqlClient;
using Microsoft.VisualBasic;

namespace GarleVik
{
    public partial class RestoreProgress : Form
    {
        /// <summary>
        /// Works only on an item whose relevant stage is 1: Stage when bBase is false, bsStage when
        /// bBase is true. With any other stage both search branches are skipped and only the
        /// closing Patch step runs. Sources are tried in a fixed order: disk folder, local folder,
        /// cloud folder, Google Drive, S3, Dropbox. A file found in one of the three folders sets
        /// bOtherLoc, so nothing is downloaded for it. Exceptions are caught and logged, never
        /// rethrown.
        /// </summary>
        private void checkExist_In_Other_Location(RestoreList item, bool bBase)
        {
            // proc records how far the method got, and the outer catch writes it into the log as
            // P:n. For example, an exception in the base-file S3 step, which has no catch of its
            // own, is logged with P:511.
            int proc = 0;

            try
            {
                Manager.WriteLog("=> checkExist_In_Other_Location()");

                // ST_CatID prefixes log lines with the item's CatID, and also bsCatID for a base
                // file. ST_STOREF is the status text shown before each download; both stay empty
                // when neither stage is 1.
                string ST_CatID = "";
                string ST_STOREF = "";

                // These flags receive the source kinds that set_Backup_Location derives from the
                // backup location fields. They are then copied onto the item, and the checks below
                // read the item's copies.
                bool bServer = false;
                bool bLocal = false;
                bool bCloud = false;
                bool bHasDisk = false;
                bool bGDrive = false;
                bool bS3 = false;
                bool bDbx = false;

                // sSubFolder is the remote folder handed to the S3 and Dropbox downloads; it stays
                // empty when neither branch runs.
                string sSubFolder = "";

                // Item branch: the plain fields describe where the item's own file was stored.
                if (!bBase && item.Stage == 1)
                {
                    proc = 1;
                    set_Backup_Location(item.BackupLocation, item.CloudBackupLocation, out bServer, out bLocal, out bCloud, out bHasDisk, out bGDrive, out bS3, out bDbx);
                    item.Server = bServer;
                    item.Local = bLocal;
                    item.Cloud = bCloud;
                    item.HaveDisk = bHasDisk;
                    item.GDrive = bGDrive;
                    item.AmazonS3 = bS3;
                    item.Dropbox = bDbx;
                    proc = 2;

                    // Trim('/') removes only leading and trailing slashes, so "/Docs/A/" becomes
                    // "Docs/A" and inner slashes stay.
                    sSubFolder = item.SubFolder.Trim('/');

                    // With CatID 42 this gives "(42) "; the base form below gives "(42)(B)(7) "
                    // when bsCatID is 7.
                    ST_CatID = "(" + item.CatID + ") ";
                    // Convert.ToInt64 throws on a value it cannot convert, which lands in the
                    // outer catch and is logged as P:2.
                    ST_STOREF = "Downloading file(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")...";
                }
                else if(bBase && item.bsStage == 1)
                {
                    proc = 3;
                    // Base branch: the same decoding uses the bs location fields and writes the bs
                    // flags, leaving the item's own flags untouched.
                    set_Backup_Location(item.bsBackupLocation, item.bsCloudBackupLocation, out bServer, out bLocal, out bCloud, out bHasDisk, out bGDrive, out bS3, out bDbx);
                    item.bsServer = bServer;
                    item.bsLocal = bLocal;
                    item.bsCloud = bCloud;
                    item.bsHaveDisk = bHasDisk;
                    item.bsGDrive = bGDrive;
                    item.bsAmazonS3 = bS3;
                    item.bsDropbox = bDbx;
                    proc = 4;

                    sSubFolder = item.FullPFolder.Trim('/');
                    // sSubFolder ends up holding the trimmed bsSubFolder, which the base-file S3
                    // and Dropbox downloads use.
                    sSubFolder = item.bsSubFolder.Trim('/');

                    // The "(B)" marker separates the item's CatID from the base file's bsCatID in
                    // every log line of this call.
                    ST_CatID = "(" + item.CatID + ")(B)(" + item.bsCatID + ") ";
                    ST_STOREF = "Downloading file(" + SizeSuffix(Convert.ToInt64(item.bsOrigSize)) + ")...";
                }

                proc = 5;

                // bOtherLoc turns true once a folder copy or a Google Drive download has produced
                // the file. Every later source in the chain checks it and is skipped once it is
                // set.
                bool bOtherLoc = false;
                string ST_F = ""; 

                if (!bBase && item.Stage == 1)
                {
                    // ST_F is the file path relative to a storage root. With SubFolder "/Docs/"
                    // and StoreName "X1", it is AppendBS("Docs") followed by "X1".
                    ST_F = AppendBS(item.SubFolder.Trim('/')) + item.StoreName;

                    // Both the item flag and a non-empty Filters.HaveDisk_Location are needed. An
                    // empty location skips the check silently, with no log line.
                    if (item.HaveDisk && !string.IsNullOrEmpty(Filters.HaveDisk_Location))
                    {
                        // The candidate path is the configured root joined to ST_F. Only a file
                        // that exists there is accepted, and its full path becomes the decryption
                        // source.
                        if (Delimon.Win32.IO.File.Exists(AppendBS(Filters.HaveDisk_Location) + ST_F))
                        { 
                            item.DCRP_SOURCE = AppendBS(Filters.HaveDisk_Location) + ST_F;
                            // Stage 2 is the marker the closing Patch step and the final log read
                            // to tell that the file was found.
                            item.Stage = 2;
                            bOtherLoc = true;
                        }
                        else
                        {
                            Manager.WriteLog("File not exist(HaveADisk) => " + ST_CatID + AppendBS(Filters.HaveDisk_Location) + ST_F, 1);
                        }
                    }

                    // The local folder is tried only when the disk folder did not yield the file.
                    if (item.Local && !bOtherLoc && !string.IsNullOrEmpty(Filters.Local_Location))
                    {
                        if (Delimon.Win32.IO.File.Exists(AppendBS(Filters.Local_Location) + ST_F))
                        {
                            item.DCRP_SOURCE = AppendBS(Filters.Local_Location) + ST_F;
                            item.Stage = 2;
                            bOtherLoc = true;
                        }
                        else
                        {
                            Manager.WriteLog("File not exist(Local) => " + ST_CatID + AppendBS(Filters.Local_Location) + ST_F, 1);
                        }
                    }

                    // The cloud folder is the last location on the file system; after it, only
                    // downloads remain.
                    if (item.Cloud && !bOtherLoc && !string.IsNullOrEmpty(Filters.Cloud_Location))
                    {
                        if (Delimon.Win32.IO.File.Exists(AppendBS(Filters.Cloud_Location) + ST_F))
                        {
                            item.DCRP_SOURCE = AppendBS(Filters.Cloud_Location) + ST_F;
                            item.Stage = 2;
                            bOtherLoc = true;
                        }
                        else
                        {
                            Manager.WriteLog("File not exist(Cloud) => " + ST_CatID + AppendBS(Filters.Cloud_Location) + ST_F, 1);
                        }
                    }

                    proc = 51;
                    // Google Drive download, used only when no folder had the file.
                    if (item.GDrive && !bOtherLoc)
                    {
                        // Every download target is Preferences.TempPath plus "Cache\" plus
                        // StoreName with ".zqx" appended. Google Drive, S3 and Dropbox therefore
                        // all write to the same local path.
                        string FileName = item.StoreName + ".zqx";
                        string DownloadPath = AppendBS(Preferences.TempPath) + "Cache\\" + FileName;

                        try
                        {
                            // The token file name is built from the item's GDID and placed on the
                            // shared rbTransferPlugin setting before any download call. A later
                            // item with another GDID replaces it.
                            rbTransferPlugins.rbTransferPlugin.GoogleDriveJasonName = item.GDID + "_token.json";

                            Manager.WriteLog("FileID - " + item.GoogleDriveFileID);
                            Manager.WriteLog("sDownloadFilename - " + FileName);
                            Manager.WriteLog("sDownloadPath - " + DownloadPath);

                            Manager.WriteLog("GoogleDriveJasonName - " + rbTransferPlugins.rbTransferPlugin.GoogleDriveJasonName);

                            AddStatus(ST_STOREF);
                            // The first attempt uses the file ID stored on the item. A true result
                            // is still confirmed by checking that the file exists at DownloadPath
                            // before the item is marked.
                            if (objGDrive.DownloadFileFromGoogleDriveFS(item.GoogleDriveFileID, FileName, DownloadPath, item.OrigName))
                            {
                                if (Delimon.Win32.IO.File.Exists(DownloadPath))
                                {
                                    Manager.WriteLog("DOWNLOADED   : (GD) : " + item.OrigName + " => " + ST_CatID, 0);
                                    item.DCRP_SOURCE = DownloadPath;
                                    item.Stage = 2;
                                    bOtherLoc = true;
                                }
                                else
                                    Manager.WriteLog("File not exist(GDrive) => " + ST_CatID + FileName, 1);
                            }
                            else
                            {
                                // When the stored ID fails, the file is searched for by StoreName.
                                // A null or empty ID means it was not found, and that case is
                                // logged the same way as a failed second download.
                                string gFileID = objGDrive.GoogleDriveCheckFileOrFolderExists(item.StoreName, false, "");

                                if(!string.IsNullOrEmpty(gFileID))
                                {
                                    if (objGDrive.DownloadFileFromGoogleDriveFS(gFileID, FileName, DownloadPath, item.OrigName))
                                    {
                                        if (Delimon.Win32.IO.File.Exists(DownloadPath))
                                        {
                                            Manager.WriteLog("DOWNLOADED   : (GD) : " + item.OrigName + " => " + ST_CatID, 0);
                                            item.DCRP_SOURCE = DownloadPath;
                                            item.Stage = 2;
                                            bOtherLoc = true;
                                        }
                                        else
                                            Manager.WriteLog("File not exist(GDrive) => " + ST_CatID + FileName, 1);
                                    }
                                    else
                                        Manager.WriteLog("File not exist(GDrive) => " + ST_CatID + FileName, 1);
                                }
                                else
                                    Manager.WriteLog("File not exist(GDrive) => " + ST_CatID + FileName, 1);
                            }
                        }
                        catch (StackOverflowException)
                        {
                            // Stack overflow and out-of-memory errors call Force_Resume after
                            // logging. Any other exception is only logged, and the search moves on
                            // to S3 and Dropbox.
                            Manager.WriteLog("Excp(SOE)(CEOL)");
                            Force_Resume();
                        }
                        catch (OutOfMemoryException)
                        {
                            Manager.WriteLog("Excp(OME)(CEOL)");
                            Force_Resume();
                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp(GDrive) - " + ex.Message.ToString(), 0);
                        }
                    }

                    proc = 52;
                    // S3 download, tried when the folders and Google Drive did not supply the
                    // file.
                    if (item.AmazonS3 && !bOtherLoc)
                    {
                        string sDownloadFile = AppendBS(Preferences.TempPath) + "Cache\\" + item.StoreName + ".zqx";
                        string ST_FN = item.StoreName + ".zqx";

                        try
                        {
                            Manager.WriteLog("StoreName     - " + item.StoreName);
                            Manager.WriteLog("sDownloadFile - " + sDownloadFile);
                            Manager.WriteLog("sSubFolder    - " + sSubFolder);
                            Manager.WriteLog("OrigName      - " + item.OrigName);

                            AddStatus(ST_STOREF);

                            // Credentials are looked up in gDriveList by the item's S3ID, and the
                            // first entry with that CloudID is used. With no match, nothing is
                            // downloaded and "No info exist" is logged.
                            gDrive_Info gInfo = gDriveList.FirstOrDefault(obj => obj.CloudID == item.S3ID);
                            if (gInfo != null)
                            {
                                // Credentials go into shared rbTransferPlugin properties accessed
                                // through the type, so each S3 item overwrites the values left by
                                // the previous one.
                                rbTransferPlugins.rbTransferPlugin.rbAWSAccessKey = gInfo.AccessKey;
                                rbTransferPlugins.rbTransferPlugin.rbAWSSecretKey = gInfo.SecretKey;
                                rbTransferPlugins.rbTransferPlugin.rbAWSBucketName = gInfo.BucketName;
                                rbTransferPlugins.rbTransferPlugin.rbAWSRegionEndpoint = gInfo.Region;

                                rbTransferPlugins.rbTransferPlugin.FtpUsernName = Preferences.FTPLogin;

                                // Arguments are the remote name, the local target, the remote
                                // folder in sSubFolder and the original name. A true result counts
                                // only if the target file then exists.
                                if (objAWS3.TransferUtilityDownloadFileFromAwsS3(item.StoreName, sDownloadFile, sSubFolder, item.OrigName))
                                {
                                    if (Delimon.Win32.IO.File.Exists(sDownloadFile))
                                    {
                                        Manager.WriteLog("DOWNLOADED   : (S3) : " + item.OrigName + " => " + ST_CatID, 0);
                                        item.DCRP_SOURCE = sDownloadFile;
                                        item.Stage = 2;
                                    }
                                    else
                                        Manager.WriteLog("File not exist(AmazonS3) => " + ST_CatID + ST_FN, 1);
                                }
                                else
                                    Manager.WriteLog("File not exist(AmazonS3) => " + ST_CatID + ST_FN, 1);
                            }
                            else
                                Manager.WriteLog("No info exist(AmazonS3) => " + ST_CatID + ST_FN, 1);
                        }
                        catch (StackOverflowException)
                        {
                            Manager.WriteLog("Excp(SOE)(CEOL)");
                            Force_Resume();
                        }
                        catch (OutOfMemoryException)
                        {
                            Manager.WriteLog("Excp(OME)(CEOL)");
                            Force_Resume();
                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp(AmazonS3) - " + ex.Message.ToString(), 0);
                        }
                    }

                    proc = 53;
                    // Dropbox download, the last source in the chain.
                    if (item.Dropbox && !bOtherLoc)
                    {
                        string sDownloadFile = AppendBS(Preferences.TempPath) + "Cache\\" + item.StoreName + ".zqx";
                        string ST_FN = item.StoreName + ".zqx";

                        try
                        {
                            Manager.WriteLog("StoreName     - " + item.StoreName);
                            Manager.WriteLog("sDownloadFile - " + sDownloadFile);
                            Manager.WriteLog("sSubFolder    - " + sSubFolder);
                            Manager.WriteLog("OrigName      - " + item.OrigName);

                            AddStatus(ST_STOREF);

                            // Dropbox credentials come from the gDriveList entry whose CloudID
                            // equals DBXID, as with S3 above.
                            gDrive_Info gInfo = gDriveList.FirstOrDefault(obj => obj.CloudID == item.DBXID);
                            if (gInfo != null)
                            {
                                rbTransferPlugins.rbTransferPlugin.Dropbox_AccessKey = gInfo.AccessKey;
                                rbTransferPlugins.rbTransferPlugin.Dropbox_SecretKey = gInfo.SecretKey;

                                // Besides the key pair, the redirect URI and the access and
                                // refresh tokens are copied, all into shared settings that the
                                // next item will overwrite.
                                rbTransferPlugins.rbTransferPlugin.Dropbox_RedirectUri = gInfo.Dbx_RedirectURI;
                                rbTransferPlugins.rbTransferPlugin.Dropbox_AccessToken = gInfo.Dbx_AccessToken;
                                rbTransferPlugins.rbTransferPlugin.Dropbox_RefreshToken = gInfo.Dbx_RefreshToken;

                                rbTransferPlugins.rbTransferPlugin.FtpUsernName = Preferences.FTPLogin;

                                Manager.WriteLog("Dropbox_AccessKey   : " + rbTransferPlugins.rbTransferPlugin.Dropbox_AccessKey);
                                // The secret key is written to the log only as asterisks, while
                                // the access key and redirect URI are logged in full.
                                Manager.WriteLog("Dropbox_SecretKey   : ****");
                                Manager.WriteLog("Dropbox_RedirectUri : " + rbTransferPlugins.rbTransferPlugin.Dropbox_RedirectUri);
                                Manager.WriteLog("FtpUsernName        : " + rbTransferPlugins.rbTransferPlugin.FtpUsernName);

                                // The remote folder comes first here, unlike the S3 call, where
                                // the store name leads.
                                if (objDbx.DownloadFileFromDropbox(sSubFolder, item.StoreName, sDownloadFile, item.OrigName))
                                {
                                    if (Delimon.Win32.IO.File.Exists(sDownloadFile))
                                    {
                                        Manager.WriteLog("DOWNLOADED   : (Dropbox) : " + item.OrigName + " => " + ST_CatID, 0);
                                        item.DCRP_SOURCE = sDownloadFile;
                                        item.Stage = 2;
                                    }
                                    else
                                        Manager.WriteLog("File not exist(Dropbox) => " + ST_CatID + ST_FN, 1);
                                }
                                else
                                    Manager.WriteLog("File not exist(Dropbox) => " + ST_CatID + ST_FN, 1);
                            }
                            else
                                Manager.WriteLog("No info exist(Dropbox) => " + ST_CatID + ST_FN, 1);
                        }
                        catch (StackOverflowException)
                        {
                            Manager.WriteLog("Excp(SOE)(CEOL)");
                            Force_Resume();
                        }
                        catch (OutOfMemoryException)
                        {
                            Manager.WriteLog("Excp(OME)(CEOL)");
                            Force_Resume();                            
                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp(Dropbox) - " + ex.Message.ToString(), 0);
                        }
                    }

                    // Stage 2 here means one of the sources supplied the file. Otherwise
                    // DCRP_SOURCE is logged with whatever value it held before this call.
                    if (item.Stage == 2)
                        Manager.WriteLog("File exist => " + ST_CatID + item.DCRP_SOURCE);
                    else
                        Manager.WriteLog("File not exist(OL) => " + ST_CatID + item.DCRP_SOURCE);
                }
                else if (bBase && item.bsStage == 1)
                {
                    // Base branch: the same chain of sources runs on the bs fields, writing
                    // bsDCRP_SOURCE and bsStage.
                    proc = 511;
                    // The relative folder depends on HasDependentFile. With HasDependentFile true
                    // and bsSubFolder "/Base/", ST_F is AppendBS("Base") followed by bsStoreName;
                    // with it false, FullPFolder is used instead.
                    if (item.HasDependentFile)
                        ST_F = AppendBS(item.bsSubFolder.Trim('/')) + item.bsStoreName;
                    else
                        ST_F = AppendBS(item.FullPFolder.Trim('/')) + item.bsStoreName;

                    // Disk, local and cloud folders are checked in the same order as for the item
                    // itself, each gated on the bs flags and a non-empty configured root.
                    if (item.bsHaveDisk && !string.IsNullOrEmpty(Filters.HaveDisk_Location))
                    {
                        if (Delimon.Win32.IO.File.Exists(AppendBS(Filters.HaveDisk_Location) + ST_F))
                        {
                            item.bsDCRP_SOURCE = AppendBS(Filters.HaveDisk_Location) + ST_F;
                            item.bsStage = 2;
                            bOtherLoc = true;
                        }
                        else
                        {
                            Manager.WriteLog("File not exist(HaveADisk) => " + ST_CatID + AppendBS(Filters.HaveDisk_Location) + ST_F, 1);
                        }
                    }

                    if (item.bsLocal && !bOtherLoc && !string.IsNullOrEmpty(Filters.Local_Location))
                    {
                        if (Delimon.Win32.IO.File.Exists(AppendBS(Filters.Local_Location) + ST_F))
                        {
                            item.bsDCRP_SOURCE = AppendBS(Filters.Local_Location) + ST_F;
                            item.bsStage = 2;
                            bOtherLoc = true;
                        }
                        else
                        {
                            Manager.WriteLog("File not exist(Local) => " + ST_CatID + AppendBS(Filters.Local_Location) + ST_F, 1);
                        }
                    }


                    if (item.bsCloud && !bOtherLoc && !string.IsNullOrEmpty(Filters.Cloud_Location))
                    {
                        if (Delimon.Win32.IO.File.Exists(AppendBS(Filters.Cloud_Location) + ST_F))
                        {
                            item.bsDCRP_SOURCE = AppendBS(Filters.Cloud_Location) + ST_F;
                            item.bsStage = 2;
                            bOtherLoc = true;
                        }
                        else
                        {
                            Manager.WriteLog("File not exist(Cloud) => " + ST_CatID + AppendBS(Filters.Cloud_Location) + ST_F, 1);
                        }
                    }

                    // The base Google Drive step uses the bsGDID token, bsGoogleDriveFileID and
                    // DownloadFileFromGoogleDrive. Any exception in it is dropped without a log
                    // entry, and the search goes on to S3.
                    if (item.bsGDrive && !bOtherLoc)
                    {
                        string FileName = item.bsStoreName + ".zqx";
                        string DownloadPath = AppendBS(Preferences.TempPath) + "Cache\\" + FileName;

                        try
                        {
                            rbTransferPlugins.rbTransferPlugin.GoogleDriveJasonName = item.bsGDID + "_token.json";
                            Manager.WriteLog("FileID - " + item.GoogleDriveFileID);
                            Manager.WriteLog("sDownloadFilename - " + FileName);
                            Manager.WriteLog("sDownloadPath - " + DownloadPath);

                            Manager.WriteLog("GoogleDriveJasonName - " + rbTransferPlugins.rbTransferPlugin.GoogleDriveJasonName);

                            AddStatus(ST_STOREF);
                            if (objGDrive.DownloadFileFromGoogleDrive(item.bsGoogleDriveFileID, FileName, DownloadPath, item.OrigName))
                            {
                                if (Delimon.Win32.IO.File.Exists(DownloadPath))
                                {
                                    Manager.WriteLog("DOWNLOADED   : (GD) : " + item.OrigName + " => " + ST_CatID, 0);
                                    item.bsDCRP_SOURCE = DownloadPath;
                                    item.bsStage = 2;
                                    bOtherLoc = true;
                                }
                                else
                                    Manager.WriteLog("File not exist(GDrive) => " + ST_CatID + FileName, 1);
                            }
                            else
                            {
                                // The fallback search uses bsStoreName, and a found ID gets one
                                // more download attempt.
                                string gFileID = objGDrive.GoogleDriveCheckFileOrFolderExists(item.bsStoreName, false, "");

                                if (!string.IsNullOrEmpty(gFileID))
                                {
                                    if (objGDrive.DownloadFileFromGoogleDrive(gFileID, FileName, DownloadPath, item.OrigName))
                                    {
                                        if (Delimon.Win32.IO.File.Exists(DownloadPath))
                                        {
                                            Manager.WriteLog("DOWNLOADED   : (GD) : " + item.OrigName + " => " + ST_CatID, 0);
                                            item.bsDCRP_SOURCE = DownloadPath;
                                            item.bsStage = 2;
                                            bOtherLoc = true;
                                        }
                                        else
                                            Manager.WriteLog("File not exist(GDrive) => " + ST_CatID + FileName, 1);
                                    }
                                    else
                                        Manager.WriteLog("File not exist(GDrive) => " + ST_CatID + FileName, 1);
                                }
                                else
                                    Manager.WriteLog("File not exist(GDrive) => " + ST_CatID + FileName, 1);
                            }
                        }
                        catch { }
                    }

                    // This step has no try of its own. An exception here goes to the outer catch,
                    // logged with P:511, and skips the base Dropbox step and the Patch step.
                    if (item.bsAmazonS3 && !bOtherLoc)
                    {
                        string sDownloadFile = AppendBS(Preferences.TempPath) + "Cache\\" + item.bsStoreName + ".zqx";
                        string ST_FN = item.bsStoreName + ".zqx";

                        Manager.WriteLog("StoreName - " + item.StoreName);
                        Manager.WriteLog("sDownloadFile - " + sDownloadFile);
                        Manager.WriteLog("sSubFolder - " + sSubFolder);
                        Manager.WriteLog("sSubFolder - " + sSubFolder);

                        AddStatus(ST_STOREF);

                        // Base S3 credentials are looked up by bsS3ID; a missing entry only logs
                        // "No info exist".
                        gDrive_Info gInfo = gDriveList.FirstOrDefault(obj => obj.CloudID == item.bsS3ID);
                        if (gInfo != null)
                        {
                            rbTransferPlugins.rbTransferPlugin.rbAWSAccessKey = gInfo.AccessKey;
                            rbTransferPlugins.rbTransferPlugin.rbAWSSecretKey = gInfo.SecretKey;
                            rbTransferPlugins.rbTransferPlugin.rbAWSBucketName = gInfo.BucketName;
                            rbTransferPlugins.rbTransferPlugin.rbAWSRegionEndpoint = gInfo.Region;

                            rbTransferPlugins.rbTransferPlugin.FtpUsernName = Preferences.FTPLogin;

                            // The base file is fetched by bsStoreName into the shared Cache path,
                            // and it is accepted only if that path then exists.
                            if (objAWS3.TransferUtilityDownloadFileFromAwsS3(item.bsStoreName, sDownloadFile, sSubFolder, item.OrigName))
                            {
                                if (Delimon.Win32.IO.File.Exists(sDownloadFile))
                                {
                                    Manager.WriteLog("DOWNLOADED   : (S3) : " + item.OrigName + " => " + ST_CatID, 0);
                                    item.bsDCRP_SOURCE = sDownloadFile;
                                    item.bsStage = 2;
                                }
                                else
                                    Manager.WriteLog("File not exist(AmazonS3) => " + ST_CatID + ST_FN, 1);
                            }
                            else
                                Manager.WriteLog("File not exist(AmazonS3) => " + ST_CatID + ST_FN, 1);
                        }
                        else
                            Manager.WriteLog("No info exist(AmazonS3) => " + ST_CatID + ST_FN, 1);
                    }

                    // Base Dropbox step, reached only when bOtherLoc is still false.
                    if (item.bsDropbox && !bOtherLoc)
                    {
                        string sDownloadFile = AppendBS(Preferences.TempPath) + "Cache\\" + item.bsStoreName + ".zqx";
                        string ST_FN = item.bsStoreName + ".zqx";

                        try
                        {
                            Manager.WriteLog("StoreName     - " + item.bsStoreName);
                            Manager.WriteLog("sDownloadFile - " + sDownloadFile);
                            Manager.WriteLog("sSubFolder    - " + sSubFolder);
                            Manager.WriteLog("OrigName      - " + item.OrigName);

                            AddStatus(ST_STOREF);

                            // Credentials come from the gDriveList entry matching bsDBXID and are
                            // copied into the same shared Dropbox settings as for items.
                            gDrive_Info gInfo = gDriveList.FirstOrDefault(obj => obj.CloudID == item.bsDBXID);
                            if (gInfo != null)
                            {
                                rbTransferPlugins.rbTransferPlugin.Dropbox_AccessKey = gInfo.AccessKey;
                                rbTransferPlugins.rbTransferPlugin.Dropbox_SecretKey = gInfo.SecretKey;

                                rbTransferPlugins.rbTransferPlugin.Dropbox_RedirectUri = gInfo.Dbx_RedirectURI;
                                rbTransferPlugins.rbTransferPlugin.Dropbox_AccessToken = gInfo.Dbx_AccessToken;
                                rbTransferPlugins.rbTransferPlugin.Dropbox_RefreshToken = gInfo.Dbx_RefreshToken;

                                rbTransferPlugins.rbTransferPlugin.FtpUsernName = Preferences.FTPLogin;

                                Manager.WriteLog("Dropbox_AccessKey   : " + rbTransferPlugins.rbTransferPlugin.Dropbox_AccessKey);
                                Manager.WriteLog("Dropbox_SecretKey   : ****");
                                Manager.WriteLog("Dropbox_RedirectUri : " + rbTransferPlugins.rbTransferPlugin.Dropbox_RedirectUri);
                                Manager.WriteLog("FtpUsernName        : " + rbTransferPlugins.rbTransferPlugin.FtpUsernName);

                                if (objDbx.DownloadFileFromDropbox(sSubFolder, item.bsStoreName, sDownloadFile, item.OrigName))
                                {
                                    if (Delimon.Win32.IO.File.Exists(sDownloadFile))
                                    {
                                        Manager.WriteLog("DOWNLOADED   : (Dropbox) : " + item.OrigName + " => " + ST_CatID, 0);
                                        item.bsDCRP_SOURCE = sDownloadFile;
                                        item.bsStage = 2;
                                    }
                                    else
                                        Manager.WriteLog("File not exist(Dropbox) => " + ST_CatID + ST_FN, 1);
                                }
                                else
                                    Manager.WriteLog("File not exist(Dropbox) => " + ST_CatID + ST_FN, 1);
                            }
                            else
                                Manager.WriteLog("No info exist(Dropbox) => " + ST_CatID + ST_FN, 1);
                        }
                        catch(StackOverflowException)
                        {
                            Manager.WriteLog("Excp(SOE)(CEOL)");
                            Force_Resume();
                        }
                        catch (OutOfMemoryException)
                        {
                            Manager.WriteLog("Excp(OME)(CEOL)");
                            Force_Resume(); 
                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp(Dropbox) - " + ex.Message.ToString(), 0);
                        }
                    }

                    // Final log for the base file, read from bsStage and bsDCRP_SOURCE.
                    if (item.bsStage == 2)
                        Manager.WriteLog("File exist => " + ST_CatID + item.bsDCRP_SOURCE);
                    else
                        Manager.WriteLog("File not exist(OL) => " + ST_CatID + item.bsDCRP_SOURCE);
                }

                // Runs after either branch, and also when neither stage was 1.
                proc = 6;
                // With Patch below 2, bsStage is set to 6 when the item has no dependent file, or
                // when its own Stage is 2. For example, Patch 1 with HasDependentFile true and
                // Stage 1 leaves bsStage unchanged, while Patch 2 or more never changes it here.
                if (item.Patch < 2)
                {
                    if (!item.HasDependentFile)
                    {
                        item.bsStage = 6;
                    }

                    if (item.Stage == 2)
                    {
                        item.bsStage = 6;
                    }
                }
            }
            catch (StackOverflowException)
            {
                // Stack overflow and out-of-memory errors call Force_Resume after logging; other
                // exceptions are only logged.
                Manager.WriteLog("Excp(SOE)(CEOL)");
                Force_Resume();
            }
            catch (OutOfMemoryException)
            {
                Manager.WriteLog("Excp(OME)(CEOL)");
                Force_Resume();
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred when there is one, and proc shows the
                // last step reached.
                if (ex.InnerException != null)
                    Manager.WriteLog("Excp(checkExist_In_Other_Location) - (P:" + proc + ") => " + ex.InnerException.Message.ToString(), 0);
                else
                    Manager.WriteLog("Excp(checkExist_In_Other_Location) - (P:" + proc + ") => " + ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Downloads the item's file, or its base file when bBase is true, from the FTP server into
        /// the Cache folder. It accepts the file only when the server size equals the prepared
        /// size. Each pass deletes any earlier local copy, ensures a connection, reads the server
        /// size and downloads. At most three passes run before DOWNLOAD_FAILED is set; without a
        /// connection, the loop ends with no failure flag and no stage change.
        /// </summary>
        private void checkExist_In_Server(RestoreList item, bool bBase)
        {
            try
            {
                Manager.WriteLog("=> checkExist_In_Server()");

                string ST_FN = "";
                string ST_STATUS = "";
                string ST_STATUSDONE = "";
                string sDownloadLocationFile = "";

                long nSourceSize = 0;
                long nDestSize = 0;

                double nDestSizeX = 0;
                string sSourceSize = "";
                string sDestSize = "";

                string sDownPath = "";

                // autoRetry is shared by both retry paths, the zero-size one and the size-mismatch
                // one. Values 0 and 1 allow another pass, and 2 ends the method, so at most three
                // passes run in any mix.
                int autoRetry = 0;

                string ST_CattCheck;

                // The loop has no exit condition of its own; it ends only through break, return or
                // an exception.
                do
                {
                    // The status and log tags are rebuilt on every pass, with the base form
                    // replacing the item form when bBase is true.
                    ST_STATUS = "(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")";
                    ST_CattCheck = "(" + item.CatID + ") => " + ST_STATUS;

                    if(bBase)
                    {
                        ST_STATUS = "(" + SizeSuffix(Convert.ToInt64(item.bsOrigSize)) + ")";
                        ST_CattCheck = "(" + item.CatID + ")(B)(" + item.bsCatID + ") => " + ST_STATUS;
                    }

                    Manager.WriteLog("DWN-1 => " + ST_CattCheck);

                    // objTransfer is created on first use and kept on the form, so its FTP session
                    // carries over between calls.
                    if (objTransfer == null)
                        objTransfer = new VelreVel.TransferLibrary();

                    if (!bBase)
                    {
                        nSourceSize = item.CatID;
                        // Item values: local target Cache plus StoreName with ".zqx" appended,
                        // remote folder from the trimmed SubFolder, remote name StoreName,
                        // expected size PrepSize.
                        sDownloadLocationFile = AppendBS(Preferences.TempPath) + "Cache\\" + item.StoreName + ".zqx";
                        ST_FN = item.SubFolder.Trim('/');
                        ST_STATUSDONE = item.StoreName;
                        nDestSizeX = item.PrepSize;

                        sSourceSize = SizeSuffix(Convert.ToInt64(item.OrigSize));
                        sDestSize = SizeSuffix(Convert.ToInt64(item.PrepSize));
                    }
                    else
                    {
                        // Base values: remote folder from the trimmed FullPFolder, remote name
                        // bsStoreName, expected size bsPrepSize.
                        nSourceSize = item.bsCatID;
                        sDownloadLocationFile = AppendBS(Preferences.TempPath) + "Cache\\" + item.bsStoreName + ".zqx";
                        ST_FN = item.FullPFolder.Trim('/');
                        ST_STATUSDONE = item.bsStoreName;
                        nDestSizeX = item.bsPrepSize;

                        sSourceSize = SizeSuffix(Convert.ToInt64(item.bsOrigSize));
                        sDestSize = SizeSuffix(Convert.ToInt64(item.bsPrepSize));
                    }

                    try
                    {
                        // Removing an earlier copy makes the later existence check depend on this
                        // pass's download alone. Errors while deleting are ignored.
                        if (Delimon.Win32.IO.File.Exists(sDownloadLocationFile))
                        {
                            Manager.WriteLog("DELE -  " + sDownloadLocationFile);
                            Delimon.Win32.IO.File.Delete(sDownloadLocationFile);
                        }
                    }
                    catch { }

                    Manager.WriteLog("DWN-2 => " + ST_CattCheck);

                    // A connect is attempted only when the FTP session is down. The status check
                    // below then reconnects once if the server status is still set.
                    if (!objTransfer.IsFTPConnected())
                    {
                        Manager.WriteLog("IsFTPConnected - " + objTransfer.IsFTPConnected().ToString(), 0);

                        // bLoadCustom selects text from langfile through getcultureText, with the
                        // quoted English text as the fallback.
                        if (bLoadCustom)
                            AddStatus(getcultureText(langfile, "GarleVik", "statusMSG7", "Connecting to server") + "...");
                        else
                            AddStatus("Connecting to server...");
                        ConnectToServer();
                    }

                    // A non-empty server status is taken as not ready. It waits half a second and
                    // reconnects once; the check below then decides on the connection.
                    if (!string.IsNullOrEmpty(objTransfer.ST_ServerStatus))
                    {
                        Do_While_Delay(500);
                        Manager.WriteLog("ST_ServerStatus - " + objTransfer.ST_ServerStatus, 1);
                        ConnectToServer();
                    }

                    Manager.WriteLog("DWN-3 => " + ST_CattCheck);

                    // If the session is still down after both connect attempts, the else branch
                    // ends the loop without marking the item.
                    if (objTransfer.IsFTPConnected())
                    {
                        // The remote path is the folder joined to the store name. With ST_FN
                        // "Docs/A" and store name "X1", it is AppendBS("Docs/A") followed by "X1".
                        sDownPath = AppendBS(ST_FN) + ST_STATUSDONE;

                        Manager.WriteLog("DWNG - " + ST_CattCheck + " => " + item.OrigName + "; " + sDownPath);

                        // SubStatus holds the download message on the item as well as in the
                        // status list.
                        if (bLoadCustom)
                            item.SubStatus = getcultureText(langfile, "GarleVik", "statusMSG19", "Downloading file") + "(" + sSourceSize + ")...";
                        else
                            item.SubStatus = "Downloading file(" + sSourceSize + ")...";

                        AddStatus(item.SubStatus);

                        Manager.WriteLog("DWN-4 => " + ST_CattCheck + " => " + sDownPath);

                        // The server size is read before the download and becomes the figure
                        // compared with the prepared size below.
                        nDestSize = objTransfer.sync_GetFilesizeinServer(ST_FN, ST_STATUSDONE);

                        Manager.WriteLog("DWN-5 => " + ST_CattCheck + " => " + sDownloadLocationFile);

                        objTransfer.DownloadSessionInfo(sDownPath, sDownloadLocationFile);

                        Manager.WriteLog("DWN-6 => " + ST_CattCheck + " => " + sDownloadLocationFile);

                        // A zero size is read once more after the download. Only a second zero
                        // counts as missing and takes the retry path.
                        if (nDestSize == 0)
                        {
                            nDestSize = objTransfer.sync_GetFilesizeinServer(ST_FN, ST_STATUSDONE);
                            if (nDestSize == 0)
                            {
                                Manager.WriteLog("DWN-7 => " + ST_CattCheck);

                                // continue jumps to the while(true) test and starts the next pass
                                // after a one-second wait. On the third zero-size pass, autoRetry
                                // is 2 and the method returns with DOWNLOAD_FAILED set.
                                if (autoRetry != 2)
                                {
                                    autoRetry = autoRetry + 1;
                                    Manager.WriteLog("Retry(Download) - " + ST_CattCheck + " => " + item.OrigName + "; " + sDownPath, 1);
                                    Do_While_Delay(1000);
                                    continue;
                                }

                                Manager.WriteLog("DWN-8 => " + ST_CattCheck);

                                // The progress flag is cleared before the failure return, so it
                                // does not stay set after this item.
                                Filters.DOWNLOAD_IN_PROGRESS = false;

                                Manager.WriteLog("FILE (Not Exist) / (Size is Zero) - " + item.OrigName + "(" + nDestSize + ", " + sDestSize + ")", 0);
                                item.DOWNLOAD_FAILED = true;
                                return;
                            }
                        }

                        Manager.WriteLog("DWN-9 => " + ST_CattCheck);

                        // The file must exist locally and the server size must equal the prepared
                        // size. For example, server size 1048576 with PrepSize 1048576 passes,
                        // while 1048000 goes to the retry branch even though the file exists.
                        if (System.IO.File.Exists(sDownloadLocationFile) && nDestSize == nDestSizeX)
                        {
                            Manager.WriteLog("DWN-10 => " + ST_CattCheck);

                            Filters.DOWNLOAD_IN_PROGRESS = false;

                            if(!bBase)
                            {
                                item.DCRP_SOURCE = AppendBS(Preferences.TempPath) + "Cache\\" + ST_STATUSDONE + ".zqx";
                                item.Stage = 2;

                                // This repeats the closing Patch step of
                                // checkExist_In_Other_Location for an item without a dependent
                                // file.
                                if (item.Patch < 2 && !item.HasDependentFile) item.bsStage = 6;
                            }
                            else
                            {
                                item.bsDCRP_SOURCE = AppendBS(Preferences.TempPath) + "Cache\\" + ST_STATUSDONE + ".zqx";
                                // For a base file, only bsDCRP_SOURCE and bsStage change.
                                item.bsStage = 2; 
                            }

                            Manager.WriteLog("DOWNLOADED   : " + item.OrigName + " => " + ST_CattCheck + " => (" + nDestSize + ", " + sDestSize + ")", 0);

                            break;
                        }
                        else
                        {
                            Manager.WriteLog("DWN-11 => " + ST_CattCheck);

                            // After two earlier retries, the third mismatch marks the item failed
                            // and ends the loop.
                            if (autoRetry == 2)
                            {
                                Manager.WriteLog("DWN-12 => " + ST_CattCheck);

                                Filters.DOWNLOAD_IN_PROGRESS = false;

                                Manager.WriteLog("FAILED(DOWNLOAD) - " + ST_CattCheck + " => " + item.OrigName + " => SN: " + item.StoreName, 0);
                                item.DOWNLOAD_FAILED = true;

                                break;
                            }

                            // Otherwise the counter rises, and the loop waits one second before
                            // the next pass, which deletes the partial file and downloads again.
                            autoRetry = autoRetry + 1;
                            Manager.WriteLog("Retry(Download) - " + ST_CattCheck + " => " + item.OrigName + "; " + sDownPath, 1);
                            Do_While_Delay(1000);
                        }
                    }
                    else
                    {
                        // No connection: the loop ends without DOWNLOAD_FAILED, and the stage
                        // fields keep their values.
                        break;
                    }
                } while (true);
            }
            catch (Exception ex)
            {
                // Any exception ends the method after logging and leaves DOWNLOAD_FAILED and the
                // stage fields as they were.
                Manager.WriteLog("Excp(checkExist_In_Server) - " + ex.Message.ToString(), 0);
            }
        }
    }
}
