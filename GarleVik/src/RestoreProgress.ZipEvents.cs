/*
 * Sets up restore-time location flags, checks a DES encryption round trip, reacts to Xceed zip
 * item events during decompression, and downloads one restore item over the transfer library.
 * Primary-side work uses plain fields of a RestoreList entry, and base-side work uses the
 * bs-prefixed fields. The zip event handlers find the entry in cRestoreList whose DCMP_DEST or
 * bsDCMP_DEST equals the event's target path, update that side's stage, status and failure flags,
 * and clear the shared Counters.DecompressionInProgress flag. DownloadFile_TL connects through
 * ConnectToServer when needed and fetches the remote file into the Cache folder under
 * Preferences.TempPath with a .zqx suffix. On success it moves the side to stage 2, and on failure
 * it clears Filters.DOWNLOAD_IN_PROGRESS and FTPDownload_In_Progress.
 */
#region
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using System.IO;
using Xceed.Zip;
using Xceed.FileSystem;
using System.Security.Principal;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using Microsoft.Win32;
using Delimon.Win32.IO;
using Dart.PowerTCP.Ftp;
using Svg;
using NpgsqlTypes;
using System.Linq;
using System.Xml.Serialization;
#endregion

namespace GarleVik
{
    public partial class RestoreProgress : Form
    {
        /// <summary>
        /// Reads '1' characters at fixed positions of two location strings into out flags. In
        /// sBkupLoc, position 0 means server (suppressed when a HaveDisk location is set), 1 means
        /// local and 2 means cloud. For example, "101" with an empty Filters.HaveDisk_Location
        /// gives bServer and bCloud true and bLocal false.
        /// </summary>
        private void set_Backup_Location(string sBkupLoc, string sGCLoc, out bool bServer, out bool bLocal, out bool bCloud, out bool bHaveDisk, out bool bGDrive, out bool bAmazonS3, out bool bDropbox) {
            // Every out parameter is assigned before the try, so if a Substring throws part way,
            // the method still returns with each flag either false or as set up to that point.
            bServer = false; bLocal = false; bCloud = false; bHaveDisk = false; bGDrive = false; bAmazonS3 = false; bDropbox = false; 
            try {
                Manager.WriteLog("Backup Loc - " + sBkupLoc);
                Manager.WriteLog("gCloud Loc - " + sGCLoc);
                // This is computed before the server flag because bHaveDisk decides whether
                // position 0 of sBkupLoc may set bServer.
                if (!string.IsNullOrEmpty(Filters.HaveDisk_Location)) { bHaveDisk = true; }

                // A null sBkupLoc, or one shorter than three characters, makes a Substring call
                // throw; the outer catch logs it and the flags already set are kept.
                if (sBkupLoc.Substring(0, 1) == "1") { if(bHaveDisk == false) { bServer = true; } }

                if (sBkupLoc.Substring(1, 1) == "1") { bLocal = true; }

                if (sBkupLoc.Substring(2, 1) == "1") { bCloud = true; }

                // In sGCLoc, position 0 (logged as Amazon S3) or 3 (logged as Wasabi) sets
                // bAmazonS3, position 4 sets bDropbox and position 1 sets bGDrive. Position 2 is
                // not read.
                if (!string.IsNullOrEmpty(sGCLoc)) {
                    // A short sGCLoc throws inside this try, and the empty catch keeps whatever
                    // flags were set before the throw. "1000" sets bAmazonS3 and then throws at
                    // position 4, leaving bDropbox and bGDrive false. "10" throws at the
                    // position-3 log line before bAmazonS3 is set.
                    try{
                        if(sGCLoc.Substring(0, 1) == "1" || sGCLoc.Substring(3, 1) == "1") {
                            if(sGCLoc.Substring(0, 1) == "1") { Manager.WriteLog("Amazon S3 Backup"); }
                            if(sGCLoc.Substring(3, 1) == "1") { Manager.WriteLog("Wasabi Backup"); }
                            bAmazonS3 = true;
                        }
                        if(sGCLoc.Substring(4, 1) == "1") { Manager.WriteLog("Dropbox Backup"); bDropbox = true; }
                        
                        if(sGCLoc.Substring(1, 1) == "1") { bGDrive = true; }
                    } catch { }
                    // The static plugin logging settings are applied only when an S3-type or
                    // Google Drive target is flagged; Dropbox alone does not trigger them.
                    if(bAmazonS3 | bGDrive) {
                        rbTransferPlugins.rbTransferPlugin.ClientVersion = "(v" + Manager.VERSION + ") ";
                        rbTransferPlugins.rbTransferPlugin.DebugLog = Manager.LogFile;
                        rbTransferPlugins.rbTransferPlugin.BackupLog = Manager.LogFile;
                        rbTransferPlugins.rbTransferPlugin.SessionLog = Manager.LogFile;
                        rbTransferPlugins.rbTransferPlugin.LogLevel = Manager.LogLevel;
                    }
                    Manager.WriteLog("G-Drive : " + bGDrive.ToString() + "; Amazon-S3 : " + bAmazonS3.ToString() + "; Dropbox : " + bDropbox.ToString());
                }                
                Manager.WriteLog("HAVE-DISK : " + bHaveDisk.ToString() + "; SERVER : " + bServer.ToString() + "; LOCAL : " + bLocal.ToString() + "; CLOUD : " + bCloud.ToString());
            }catch(Exception Ex) { Manager.WriteLog("Excp(set_Backup_Location) - " + Ex.Message.ToString(), 0); }
        }

        /// <summary>
        /// Encrypts sIn, decrypts the result and compares it with sIn. If the round trip does not
        /// reproduce the input, it encrypts sIn again with one trailing space appended and returns
        /// that second result without checking it. It returns an empty string if anything throws.
        /// </summary>
        public string EncryptAndCheck(string sIn)
        {

            string sOut = string.Empty;
            string sOut1 = string.Empty;
            string sOut2 = string.Empty;
            try
            {
                DESBytes.clsDESBytesClass objDES = new DESBytes.clsDESBytesClass();
                string sStringToEnc = sIn;
                // Passing the local copy by ref lets the DES object rewrite its argument without
                // touching sIn; the local is then reset to the ciphertext before decryption.
                sOut1 = objDES.EncryptBYTES(ref sStringToEnc);
                sStringToEnc = sOut1;
                sOut2 = objDES.DecryptBYTES(ref sStringToEnc);
                if (sOut2 != sIn)
                {
                    // Chr(32) is the space character, since Latin-1 maps byte 32 to U+0020.
                    sStringToEnc = sIn + Chr(32).ToString();
                    sOut1 = objDES.EncryptBYTES(ref sStringToEnc);
                }

                // sOut is assigned only here, so an exception in any earlier step leaves the
                // return value empty.
                sOut = sOut1;
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(EncryptAndCheck) - " + ex.Message.ToString(), 0);
            }
            finally
            {

            }
            return sOut;
        }

        /// <summary>
        /// ISO-8859-1 maps each byte 0–255 to the char with the same code point, so this returns
        /// (char)src for any byte.
        /// </summary>
        public char Chr(byte src) { return System.Text.Encoding.GetEncoding("iso-8859-1").GetChars(new byte[] { src })[0]; }

        private void zEvents_ByteProgression(object source, ByteProgressionEventArgs e)
        {
        }
        
        /// <summary>
        /// Handles an Xceed item-progression event after an item is written. It runs only when the
        /// target file exists on disk, finds the matching RestoreList entry, and marks the primary
        /// or base side as decompressed with status 2, stage 6 and failed false. Split primary
        /// items then get their source parts deleted on a new thread.
        /// </summary>
        private void zEvents_ItemProgression_OLD(object source, ItemProgressionEventArgs e)
        {
            try
            {
                // The cast requires UserData to be a boxed bool; any other value throws here and
                // ends up in the general catch at the end, which logs it.
                bool extracting = (bool)((Xceed.FileSystem.FileSystemEventArgs)e).UserData;
                if (System.IO.File.Exists(e.TargetItem.FullName))
                {
                    Manager.WriteLog("zEvents_ItemProgression - " + e.TargetItem.FullName);
                    // FirstOrDefault takes the first entry in list order when several share the
                    // path, and returns null when none match, in which case nothing is updated.
                    RestoreList DCompItem = cRestoreList
                    .Where(obj => obj.DCMP_DEST == e.TargetItem.FullName || obj.bsDCMP_DEST == e.TargetItem.FullName)
                    .FirstOrDefault();
                    if (DCompItem != null)
                    {
                        // The primary side is tested first, so if DCMP_DEST and bsDCMP_DEST both
                        // equal the target path, only the primary fields change.
                        if (DCompItem.DCMP_DEST == e.TargetItem.FullName && Delimon.Win32.IO.File.Exists(DCompItem.DCMP_DEST))
                        {
                            {
                                if (DCompItem.Split)
                                { Manager.WriteLog("DECOMPRESSED(xz)(S) => (" + DCompItem.CatID + ") - " + DCompItem.DCMP_DEST, 1); }
                                else { Manager.WriteLog("DECOMPRESSED(xz) => (" + DCompItem.CatID + ") - " + DCompItem.DCMP_DEST, 1); }
                                DCompItem.DECOMPESS_FAILED = false;
                                DCompItem.DCMP_STATUS = 2;
                                DCompItem.Stage = 6;
                                // The shared in-progress flag is cleared on success for either
                                // side.
                                Counters.DecompressionInProgress = false;
                                try
                                {
                                    if(DCompItem.Split)
                                    { 
                                        // The deletion runs on its own thread with
                                        // Filters.MAX_STACK_SIZE, so the zip event returns without
                                        // waiting for the file deletes. thMain is a field and is
                                        // replaced on each call. The lambda captures this
                                        // DCompItem.
                                        thMain = new Thread(() => Delete_Source_File(DCompItem), Filters.MAX_STACK_SIZE);
                                        thMain.Priority = ThreadPriority.Normal;
                                        thMain.Start();
                                    }
                                    else
                                    {
                                        if (!string.IsNullOrEmpty(DCompItem.DCMP_SOURCE) && Delimon.Win32.IO.File.Exists(DCompItem.DCMP_SOURCE))
                                        {
                                            try
                                            {
                                            }
                                            catch (Exception ex)
                                            {
                                                Manager.WriteLog("Excp(zEvents_ItemProgression) DELETING(DCRP) - " + ex.Message.ToString(), 0);
                                            }
                                        }
                                    }
                                }catch { }
                            }
                        }else if (DCompItem.bsDCMP_DEST == e.TargetItem.FullName && Delimon.Win32.IO.File.Exists(DCompItem.bsDCMP_DEST))
                        {
                            { 
                                try
                                {
                                    string sSuffixText = "(" + DCompItem.CatID + ")(B)(" + DCompItem.bsCatID + ")";
                                    if (DCompItem.bsSplit)
                                    { Manager.WriteLog("DECOMPRESSED(xz)(S) => " + sSuffixText + DCompItem.bsDCMP_DEST, 1); }
                                    else{ Manager.WriteLog("DECOMPRESSED(xz) => " + sSuffixText + DCompItem.bsDCMP_DEST, 1); }
                                }catch { }
                                DCompItem.bsDECOMPESS_FAILED = false;
                                DCompItem.bsDCMP_STATUS = 2;
                                DCompItem.bsStage = 6;
                                // Base-side success clears the same shared flag as the primary
                                // branch.
                                Counters.DecompressionInProgress = false;
                                if (!string.IsNullOrEmpty(DCompItem.bsDCMP_SOURCE) && Delimon.Win32.IO.File.Exists(DCompItem.bsDCMP_SOURCE))
                                {
                                    try
                                    {                                        
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                }
            }
            catch (OutOfMemoryException)
            {
                // Out-of-memory is handled apart from other exceptions: it is logged and
                // Force_Resume is called, while every other exception is only logged at level 0.
                Manager.WriteLog("Excp(OME)(zEIP)");
                Force_Resume();
            }
            catch (Exception Ex)
            {
                Manager.WriteLog("Excp(zEvents_ItemProgression) - " + Ex.Message.ToString(), 0);
            }
        }
        private void zEvents_ItemProgression(object source, ItemProgressionEventArgs e)
        {
            try
            {
            }
            catch (OutOfMemoryException)
            {

            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Removes the downloaded source parts of a split item. It finds every Split_List entry in
        /// SplitRestoreList whose SplitCatID equals the item's CatID, sets each entry's RStatus to
        /// 6, and deletes both its DCMP_SOURCE and bsDCMP_SOURCE files when they exist. A null item
        /// does nothing, and all exceptions are swallowed.
        /// </summary>
        void Delete_Source_File(RestoreList delItem)
        {
            try
            {
                if (delItem != null)
                {
                    List<Split_List> delList = SplitRestoreList
                            .FindAll(OBJ => OBJ.SplitCatID == delItem.CatID);
                    if (delList != null)
                    {
                        foreach (var item in delList)
                        {
                            // RStatus becomes 6 before any delete is tried, so it is set even when
                            // the files are missing or a delete fails.
                            item.RStatus = 6;
                            if (!string.IsNullOrEmpty(item.DCMP_SOURCE) && Delimon.Win32.IO.File.Exists(item.DCMP_SOURCE))
                            {
                                try {
                                    Manager.WriteLog("DELETING : " + item.DCMP_SOURCE);
                                    // Each delete has its own empty catch, so a file that cannot
                                    // be removed does not stop the other deletes in the list.
                                    Delimon.Win32.IO.File.Delete(item.DCMP_SOURCE);
                                }
                                catch { }
                            }
                            if (!string.IsNullOrEmpty(item.bsDCMP_SOURCE) && Delimon.Win32.IO.File.Exists(item.bsDCMP_SOURCE))
                            {
                                try
                                {
                                    Manager.WriteLog("DELETING : " + item.bsDCMP_SOURCE);
                                    Delimon.Win32.IO.File.Delete(item.bsDCMP_SOURCE);
                                }
                                catch { }
                            }
                        }
                    }
                    else {
                        if (!string.IsNullOrEmpty(delItem.DCMP_SOURCE) && Delimon.Win32.IO.File.Exists(delItem.DCMP_SOURCE))
                        {
                            try {
                                Manager.WriteLog("DELETING : " + delItem.DCMP_SOURCE);
                                Delimon.Win32.IO.File.Delete(delItem.DCMP_SOURCE);
                            }
                            catch { }
                        }
                    }
                }
            }catch { }
        }

        /// <summary>
        /// Handles an Xceed item-exception event during decompression. It logs the error against
        /// the matching RestoreList entry and records invalid-password cases. Read-only items are
        /// made writable and retried. It then branches on the exception type to decide between
        /// logging, returning early or collecting garbage. Unless it returns early, it marks the
        /// matching side's DECOMPESS_FAILED as true.
        /// </summary>
        private void zEvents_ItemException(object source, ItemExceptionEventArgs e)
        {
            try
            {
                // As in the progression handler, UserData must be a boxed bool or the cast throws
                // into the general catch below.
                bool extracting = (bool)((Xceed.FileSystem.FileSystemEventArgs)e).UserData;
                RestoreList DCompItem = cRestoreList
                    .Where(obj => obj.DCMP_DEST == e.TargetItem.FullName || obj.bsDCMP_DEST == e.TargetItem.FullName)
                    .FirstOrDefault();
                // With no matching entry, the later member accesses on DCompItem throw, and
                // control moves to the general catch, which logs from e.Exception.
                if (DCompItem != null)
                {
                    Manager.WriteLog("Excp(zEvents_ItemException) Ex: " + e.Exception.Message.ToString() + ", FileName: " + e.TargetItem.FullName, 3);
                    try
                    {
                        // The per-side flag is set from the message text before the type checks
                        // below. Once set, it makes the InvalidDecryptionPasswordException branch
                        // log the error instead of returning early.
                        if (e.Exception.Message.ToString().Contains("The decryption password is invalid"))
                        {
                            if (DCompItem.DCMP_DEST == e.TargetItem.FullName)
                                DCompItem.InvalidDecryptionPasswordException = true;
                            else if (DCompItem.bsDCMP_DEST == e.TargetItem.FullName)
                                DCompItem.bsInvalidDecryptionPasswordException = true;
                        }
                    }
                    catch { }
                }
                if (e.Exception is ItemIsReadOnlyException)
                {
                    // Clearing the ReadOnly attribute and choosing Retry asks Xceed to process the
                    // item again. Control still reaches the end of the method, so this side is
                    // also marked DECOMPESS_FAILED.
                    e.TargetItem.Attributes &= ~System.IO.FileAttributes.ReadOnly;
                    e.Action = ItemExceptionAction.Retry;
                }
                else if (e.Exception is InvalidDecryptionPasswordException)
                {
                    // A password exception whose message did not set the flag above is treated as
                    // not failed for that side. The shared flag is cleared, the failure flag is
                    // set false, and the method returns before the final failure marking.
                    if (DCompItem.DCMP_DEST == e.TargetItem.FullName && !DCompItem.InvalidDecryptionPasswordException)
                    {
                        Counters.DecompressionInProgress = false;
                        DCompItem.DECOMPESS_FAILED = false;
                        return;
                    }
                    else if (DCompItem.bsDCMP_DEST == e.TargetItem.FullName && !DCompItem.bsInvalidDecryptionPasswordException)
                    {
                        Counters.DecompressionInProgress = false;
                        DCompItem.bsDECOMPESS_FAILED = false;
                        return;
                    }
                    // Reached when the flag was set from the message. The type name is always
                    // logged, and when Manager.DLog is on, the message, stack trace and each inner
                    // exception are logged too.
                    Manager.WriteLog("Excp(ItemException) - TypeName : " + e.Exception.GetType().Name, 0);
                    if (Manager.DLog)
                    {
                        Manager.WriteLog("Excp(ItemException) - Message : " + e.Exception.Message);
                        Manager.WriteLog("Excp(ItemException) - StackTrace : " + e.Exception.StackTrace);
                        // Follows the InnerException chain until it reaches null, logging type,
                        // message and stack trace at each level.
                        for (Exception iEx = e.Exception.InnerException; iEx != null; iEx = iEx.InnerException)
                        {
                            Manager.WriteLog("Excp(InnerException) - TypeName : " + iEx.GetType().Name);
                            Manager.WriteLog("Excp(InnerException) - Message : " + iEx.Message);
                            Manager.WriteLog("Excp(InnerException) - StackTrace : " + iEx.StackTrace);
                        }
                    }
                }
                else if (e.Exception is System.IO.IOException || e.Exception is ZipIOException || e.Exception is FileSystemIOException)
                {
                    // This copy-failure message returns before the final marking, so the item is
                    // logged as possibly corrupted but its DECOMPESS_FAILED flag is left
                    // unchanged.
                    if (e.Exception.Message.ToString().Contains("An I/O exception occurred while copying the data from the item to its destination."))
                    {
                        Manager.WriteLog("Decompress failed - File may be corrupted", 3);
                        return;
                    }
                    // Any other I/O-type message is logged with UserData and then falls through,
                    // so the side is marked failed.
                    Manager.WriteLog("Excp(ItemException(IO)) - " + e.Exception.Message.ToString() + ", Error: " + ((Xceed.FileSystem.FileSystemEventArgs)e).UserData.ToString(), 3);
                }
                else
                {
                    // For every exception type not matched above, the shared in-progress flag is
                    // cleared. Out-of-memory is detected from the exception text and answered with
                    // GC.Collect. Two known messages are passed over silently, and any other
                    // exception is logged at level 0.
                    Counters.DecompressionInProgress = false;
                    if (e.Exception.ToString().Contains("System.OutOfMemoryException"))
                    {
                        GC.Collect();
                    }
                    else
                    {
                        if (e.Exception.ToString().Contains("The file item could not be opened for writing."))
                        {
                        }
                        else if (e.Exception.ToString().Contains("Cannot perform the requested operation on an item that exists"))
                        {
                        }
                        else
                        {
                            Manager.WriteLog("Excp(ItemException(1)) - " + e.Exception.Message.ToString() + ", Error: " + ((Xceed.FileSystem.FileSystemEventArgs)e).UserData.ToString(), 0);
                        }
                    }
                }
                // The primary path is compared first; an entry whose base path matches gets only
                // bsDECOMPESS_FAILED set.
                if (DCompItem.DCMP_DEST == e.TargetItem.FullName)
                    DCompItem.DECOMPESS_FAILED = true;
                else if (DCompItem.bsDCMP_DEST == e.TargetItem.FullName)
                    DCompItem.bsDECOMPESS_FAILED = true;
            }
            catch (OutOfMemoryException)
            {
                // An out-of-memory error inside the handler itself only triggers a collection, and
                // no failure flag is set.
                GC.Collect();
            }
            catch (Exception Ex)
            {
                // Handles an exception thrown by this handler's own code. It repeats the
                // type-based logging using the event's exception e.Exception rather than Ex, and
                // sets no failure flags.
                if (e.Exception.ToString().Contains("The file item could not be opened for writing."))
                {
                }
                else if (e.Exception.ToString().Contains("Cannot perform the requested operation on an item that exists"))
                {
                }
                else
                {
                    if (e.Exception is InvalidDecryptionPasswordException)
                    {
                        Manager.WriteLog("Excp(ItemException) - TypeName : " + e.Exception.GetType().Name, 0);
                        Manager.WriteLog("Excp(ItemException) - Message : " + e.Exception.Message, 0);
                        if (Manager.DLog)
                        {
                            Manager.WriteLog("Excp(ItemException) - StackTrace : " + e.Exception.StackTrace, 0);
                            for (Exception iEx = e.Exception.InnerException; iEx != null; iEx = iEx.InnerException)
                            {
                                Manager.WriteLog("Excp(InnerException) - TypeName : " + iEx.GetType().Name, 0);
                                Manager.WriteLog("Excp(InnerException) - Message : " + iEx.Message, 0);
                                Manager.WriteLog("Excp(InnerException) - StackTrace : " + iEx.StackTrace, 0);
                            }
                        }
                    }
                    else if (e.Exception is System.IO.IOException || e.Exception is ZipIOException || e.Exception is FileSystemIOException)
                    {
                        if (e.Exception.Message.ToString().Contains("An I/O exception occurred while copying the data from the item to its destination."))
                        {
                            Manager.WriteLog("Decompress failed - File may be corrupted", 3);
                            return;
                        }
                        Manager.WriteLog("Excp(ItemException(IO)) - " + e.Exception.Message.ToString() + ", Error: " + ((Xceed.FileSystem.FileSystemEventArgs)e).UserData.ToString(), 3);
                    }
                    else
                    Manager.WriteLog("Excp(ItemException) - " + e.Exception.ToString() + ", Error: " + ((Xceed.FileSystem.FileSystemEventArgs)e).UserData.ToString(), 3);
                }
            }
        }

        /// <summary>
        /// Downloads one side of a RestoreList item, chosen by bBase, into the local cache and
        /// loops with at most one retry. The side's paths and sizes are filled in only when that
        /// side is at stage 1. Success sets the stage to 2 and records the cached file as the
        /// decrypt source for the next step. Each failure path sets the side's DOWNLOAD_FAILED flag
        /// and clears the download-in-progress flags.
        /// </summary>
        void DownloadFile_TL(RestoreList item, bool bBase)
        {
            string sSuffixText = "DfTL=>";
            try
            {
                string SMSG = "";
                string sFullPath = "";
                string sprogressMsg = "";
                double origSize = 0;
                long catid = 0;
                string sSubStore = "";
                
                if (!bBase && item.Stage == 1)
                {
                    catid = item.CatID;
                    sSubStore = item.SubFolder.Trim('/');
                    sFullPath = item.StoreName;
                    SMSG = "(" + item.CatID + ") ";
                    sprogressMsg = "Downloading file(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")...";
                    origSize = item.OrigSize;
                }
                else if (bBase && item.bsStage == 1)
                {
                    catid = item.bsCatID;
                    sSubStore = item.FullPFolder.Trim('/');
                    sSubStore = item.bsSubFolder.Trim('/');
                    sFullPath = item.bsStoreName;
                    // The base label shows both the primary CatID and bsCatID, for example
                    // "(12)(B)(7) ".
                    SMSG = "(" + item.CatID + ")(B)(" + item.bsCatID + ") ";
                    sprogressMsg = "Downloading file(" + SizeSuffix(Convert.ToInt64(item.bsOrigSize)) + ")...";
                    origSize = item.bsOrigSize;
                }

                Manager.WriteLog(sSuffixText + "DownloadFile_TL START => " + SMSG);
                try
                {
                    // One bRetryonce covers both the zero-size and the size-mismatch paths, so
                    // there is at most one retry in total: a second failure of either kind ends
                    // the download.
                    bool bRetryonce = false;
                    // Resetting this field makes the first status line show only the total size,
                    // not a transferred/total pair.
                    FTP_Downloaded_Bytes = 0;
                    while (true)
                    {
                        // The transfer object is created lazily and kept in a field, so later
                        // calls reuse the same connection.
                        if (objTransfer == null)
                            objTransfer = new VelreVel.TransferLibrary();
                        if (!objTransfer.IsFTPConnected())
                        {
                            Manager.WriteLog(sSuffixText + "IsFTPConnected - " + objTransfer.IsFTPConnected().ToString(), 0);
                            // The return value is not used; readiness is judged from
                            // objTransfer.ST_ServerStatus just below.
                            ConnectToServer();
                        }

                        // A non-empty ST_ServerStatus is treated as not ready. Reconnection is
                        // retried once after 500 ms; if it stays non-empty, the item is marked failed.
                        if (!string.IsNullOrEmpty(objTransfer.ST_ServerStatus))
                        {
                            Do_While_Delay(500);
                            Manager.WriteLog(sSuffixText + "ST_ServerStatus - " + objTransfer.ST_ServerStatus, 0);
                            ConnectToServer();
                            if (!string.IsNullOrEmpty(objTransfer.ST_ServerStatus))
                            {
                                Manager.WriteLog(sSuffixText + "FAILED(DOWNLOAD) - " + SMSG + item.OrigName, 0);
                                if (bBase)
                                    item.bsDOWNLOAD_FAILED = true;
                                else
                                    item.DOWNLOAD_FAILED = true;
                                Filters.DOWNLOAD_IN_PROGRESS = false;
                                FTPDownload_In_Progress = false;
                                Manager.WriteLog(sSuffixText + "DownloadFile_TL END");
                                return;
                            }
                        }
                        // The remote path is the trimmed sub-store folder joined by AppendBS with
                        // the store name. The same two parts are also passed separately to the
                        // size query.
                        var sRemoteFile = AppendBS(sSubStore) + sFullPath;
                        // If the connection is still down here, execution goes to the break at the
                        // end of the loop. No failure flag is set, and only
                        // FTPDownload_In_Progress is cleared after the loop.
                        if (objTransfer.IsFTPConnected())
                        {
                            Manager.WriteLog(sSuffixText + "DOWNLOADING... - " + item.OrigName);
                            show_Filename_InProgress(item.OrigName);
                            // The local target is TempPath\Cache\<store name>.zqx, the same path
                            // later stored as the decrypt source.
                            var sDownloadFile = AppendBS(Preferences.TempPath) + "Cache\\" + sFullPath + ".zqx";
                            // The server-side size is read before the transfer and is what the
                            // final check compares with the expected original size.
                            Int64 fSize = objTransfer.sync_GetFilesizeinServer(sSubStore, sFullPath);
                            Manager.WriteLog(sSuffixText + "fSize - " + fSize);
                            Manager.WriteLog(sSuffixText + "sRemoteFile - " + sRemoteFile);
                            Manager.WriteLog(sSuffixText + "sDownloadFile - " + sDownloadFile);
                            // With bLoadCustom set, getcultureText supplies localized text with
                            // the English fallback. Otherwise the English text is used directly.
                            if (bLoadCustom)
                            {
                                if (FTP_Downloaded_Bytes == 0)
                                    item.SubStatus = getcultureText(langfile, "GarleVik", "statusMSG19", "Downloading file") + "(" + SizeSuffix(Convert.ToInt64(origSize)) + ")...";
                                else
                                   item.SubStatus = getcultureText(langfile, "GarleVik", "statusMSG19", "Downloading file") + "(" + SizeSuffix(Convert.ToInt64(FTP_Downloaded_Bytes)) + ") / (" + SizeSuffix(Convert.ToInt64(origSize)) + ")...";
                            }
                            else
                            {
                                if (FTP_Downloaded_Bytes == 0)
                                    item.SubStatus = "Downloading file(" + SizeSuffix(Convert.ToInt64(origSize)) + ")...";
                                else
                                    item.SubStatus = "Downloading file(" + SizeSuffix(Convert.ToInt64(FTP_Downloaded_Bytes)) + ") / (" + SizeSuffix(Convert.ToInt64(origSize)) + ")...";
                            }
                            AddStatus(item.SubStatus);

                            FTPDownload_In_Progress = true;
                            objTransfer.DownloadSessionInfo(sRemoteFile, sDownloadFile);
                            // A zero size gets one re-query after 500 ms. If it is still zero, the
                            // whole loop runs again once, including the connection check and the
                            // download, and on the second zero-size result the side is marked
                            // failed.
                            if (fSize == 0)
                            {
                                Do_While_Delay(500);
                                fSize = objTransfer.sync_GetFilesizeinServer(sSubStore, sFullPath);
                                if (fSize == 0)
                                {
                                    Manager.WriteLog(sSuffixText + "SIZE IS ZERO - " + item.OrigName + "(" + fSize + ", " + origSize + ")", 0);
                                    if (!bRetryonce)
                                    {
                                        Manager.WriteLog(sSuffixText + "RETRY(DOWNLOAD) - " + item.OrigName, 0);
                                        bRetryonce = true;
                                        continue;
                                    }
                                    else
                                    {
                                        if (bBase)
                                            item.bsDOWNLOAD_FAILED = true;
                                        else
                                            item.DOWNLOAD_FAILED = true;
                                        Filters.DOWNLOAD_IN_PROGRESS = false;
                                        FTPDownload_In_Progress = false;
                                        Manager.WriteLog(sSuffixText + "DownloadFile_TL END");
                                        return;
                                    }
                                }
                            }
                            else
                            {
                                Manager.WriteLog(sSuffixText + "fSize.. - " + fSize);
                                try
                                {
                                    Manager.WriteLog(sSuffixText + "FTPBytesTransferred - " + objTransfer.FTPBytesTransferred);
                                    Manager.WriteLog(sSuffixText + "sTransferProgress - " + objTransfer.sTransferProgress);
                                    Manager.WriteLog(sSuffixText + "intTransferProgress - " + objTransfer.intTransferProgress);
                                    Manager.WriteLog(sSuffixText + "ST_TransferProgress - " + objTransfer.ST_TransferProgress);
                                    Manager.WriteLog(sSuffixText + "TransferProgress - " + objTransfer.TransferProgress);
                                }
                                catch { }
                            }
                            // Success needs the cached file to exist and the server size to equal
                            // the expected size, compared as long against double. For example,
                            // 1048576 against 1048576.0 passes, while 1048575 causes one retry and
                            // then a failure. The local file's size is not checked.
                            if (System.IO.File.Exists(sDownloadFile) && fSize == origSize)
                            {
                                if (bBase)
                                {
                                    item.bsStage = 2;
                                    // Recording the cache path in the decrypt-source field lets
                                    // the next stage find the downloaded file.
                                    item.bsDCRP_SOURCE = AppendBS(Preferences.TempPath) + "Cache\\" + sFullPath + ".zqx";
                                }
                                else
                                {
                                    item.Stage = 2;
                                    item.DCRP_SOURCE = AppendBS(Preferences.TempPath) + "Cache\\" + sFullPath + ".zqx";
                                }
                                Manager.WriteLog(sSuffixText + "DOWNLOADED   : " + item.OrigName + "; => (" + fSize + ", " + origSize + ")", 0);
                                break;
                            }
                            else
                            {
                                if (!bRetryonce)
                                {
                                    Manager.WriteLog("RETRY(DOWNLOAD) - " + SMSG + item.OrigName, 1);
                                    bRetryonce = true;
                                    continue;
                                }
                                else
                                {
                                    Manager.WriteLog(sSuffixText + "FAILED(DOWNLOAD) - " + SMSG + item.OrigName, 0);
                                    if (bBase)
                                        item.bsDOWNLOAD_FAILED = true;
                                    else
                                        item.DOWNLOAD_FAILED = true;
                                    Filters.DOWNLOAD_IN_PROGRESS = false;
                                    FTPDownload_In_Progress = false;
                                    Manager.WriteLog(sSuffixText + "DownloadFile_TL END");
                                    return;
                                }
                            }
                        }
                        // Reached only when the connection check at the top of the block fails.
                        break;
                    }
                }
                catch (Exception Ex)
                {
                    // Exceptions inside the loop are only logged here. They set no DOWNLOAD_FAILED
                    // flag, so the outer catch handles only errors from the field setup above,
                    // such as a null folder name.
                    Manager.WriteLog(sSuffixText + "Excp(DownloadFile_TL-1) - " + Ex.Message.ToString(), 0);
                }
            }
            catch (Exception Ex)
            {
                // The message is kept on the item for later display. "Operation in progress"
                // errors are not logged, but the side is still marked failed and the global
                // download flag is cleared.
                item.Exception = Ex.Message.ToString();
                if (Ex.Message.ToString().Contains("Operation in progress"))
                {

                }
                else
                    Manager.WriteLog(sSuffixText + "Excp(DownloadFile_TL-2) - " + Ex.Message.ToString(), 0);
                if (bBase)
                    item.bsDOWNLOAD_FAILED = true;
                else
                    item.DOWNLOAD_FAILED = true;
                Filters.DOWNLOAD_IN_PROGRESS = false;
            }
            // Runs on every path except the early returns, each of which clears this flag and
            // writes the END log line itself.
            FTPDownload_In_Progress = false;
            Manager.WriteLog(sSuffixText + "DownloadFile_TL END");
        }
        void ftpDownload_Progress(object sender, FtpProgressEventArgs e)
        {

        }

        /// <summary>
        /// Configures the transfer object from Preferences and registry settings, calls
        /// ConnectHSFTP, waits 500 ms and returns ST_ServerStatus. An empty string is what
        /// DownloadFile_TL treats as ready. The method expects objTransfer to exist, and any
        /// exception is logged and also yields an empty string.
        /// </summary>
        string ConnectToServer()
        {
            string sret = "";
            try
            {
                Manager.WriteLog("Connecting to Server...");
                if (bLoadCustom)
                    AddStatus(getcultureText(langfile, "GarleVik", "statusMSG7", "Connecting to server") + "...");
                else
                    AddStatus("Connecting to server...");
                objTransfer.IsRestore = true;
                objTransfer.strNpLog = "True";
                // This early value is overwritten at the later ST_EnableTrace assignment by the
                // registry Trace setting, which decides whether tracing is on.
                objTransfer.ST_EnableTrace = true;
                objTransfer.BackupLogPath = Manager.LogFile;
                objTransfer.ST_LOGFolder = Application.StartupPath;
                objTransfer.Version = "14.00.000";
                objTransfer.serverURL = Preferences.ServerURL;
                objTransfer.ServerPort = Preferences.FTPPort;
                objTransfer.Username = Preferences.FTPLogin;
                objTransfer.Password = Preferences.FTPPassword;
                objTransfer.AccountGroup = Preferences.Authentication;
                objTransfer.bOverrideHS = true;
                // Passive mode starts off and is turned on only by the registry check below.
                objTransfer.bUsePassive = false;

                // Only a registry value equal to "true", ignoring case, turns passive mode on. The
                // default "False", an empty value or any other text leaves it off.
                string strTemp = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "UsePassive", "False");
                if (!string.IsNullOrEmpty(strTemp))
                {
                    if (strTemp.ToLower() == "true")
                    { objTransfer.bUsePassive = true; }
                }

                strTemp = GetRegKeyValue(RKey.REMOTE_BACKUP_SETTINGS, "Trace", "False");
                bool bTrace = false;
                if (!string.IsNullOrEmpty(strTemp))
                {
                    if (strTemp.ToLower() == "true")
                    { bTrace = true; }
                }
                objTransfer.ST_EnableTrace = bTrace;
                objTransfer.ST_LogSize = (long)RKey.LOG_SIZE;

                objTransfer.Throttle = 8388608;

                objTransfer.ConnectHSFTP();
                // A fixed 500 ms pause follows the connect call, and only then is ST_ServerStatus
                // read, logged and returned.
                Do_While_Delay(500);
                Manager.WriteLog("ST_ServerStatus - " + objTransfer.ST_ServerStatus);
                sret = objTransfer.ST_ServerStatus;
            }
            catch (Exception Ex)
            {
                Manager.WriteLog("Excp(ConnectToServer) - " + Ex.Message.ToString(), 0);
            }
            return sret;
        }
    }
}
