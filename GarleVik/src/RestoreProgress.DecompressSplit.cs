/*
 * Restores one backed-up file to its destination folder. It either copies the stored file
 * unchanged or extracts it from an Xceed zip archive, working through numbered phases that it
 * logs. It shares the form's cRestoreList entries: it reads their retry flags to choose the key
 * and writes the chosen target back into DCMP_DEST or bsDCMP_DEST. On recognised zip errors it
 * re-queues the entry by setting Stage or bsStage to Queued_For_Decompression and returns early.
 * Progress and item errors reach the form through the zEvents handlers. An enclosing loop repeats
 * the whole pass when the archive is busy or the target name has invalid characters.
 */
using System;
using System.IO;
using System.Linq;

namespace GarleVik
{
public partial class RestoreProgress : System.Windows.Forms.Form
{
    /// <summary>
    /// Returns a RestoreFunctions.RestoreStatus value cast to short, or the initial 0 when an early
    /// return or unhandled failure leaves no status set. On success, sUnZipFile receives the
    /// restored file's path; otherwise it stays empty. bBase selects the bs-prefixed fields of the
    /// list entry instead of the plain ones, both for lookup and for every flag, stage and
    /// destination written back. sPlugIn must be non-null, since it is trimmed before its emptiness
    /// is tested.
    /// </summary>
    private short Decompress_Xceed_Split(string sDestPath, int iEncMethod, bool bBase, string sFilepath, string CompressedFN, string sKey, int iPatch, string sPlugIn, out string sUnZipFile)
    {
        string sFilename = string.Empty;
        Xceed.FileSystem.FileSystemEvents zEvents = new Xceed.FileSystem.FileSystemEvents();
        Xceed.Zip.ZipArchive zipArc;
        Xceed.FileSystem.DiskFolder df;
        Xceed.FileSystem.AbstractFile af = default(Xceed.FileSystem.AbstractFile);
        bool bReturnStatus = false;
        bool bUnicodeDest = false;
        short iReturnStatus = 0;
        short iPhase = 0;
        sUnZipFile = "";
        string sEncKey = "";
        int iOpenRetry = 0;

        // sDestPathVHD keeps the trimmed full destination path, so each pass of the loop
        // re-derives sDestPath and sFilename from the same value rather than from what an earlier
        // pass left behind.
        sDestPath = sDestPath.Trim();
        string sDestPathVHD = sDestPath;

        // Each pass ends at the break at the bottom. Only the busy-archive retry and the
        // invalid-character retry use continue to start another pass.
        while (true)
        {
            sFilename = Delimon.Win32.IO.Path.GetFileName(sFilepath);
            // With iPatch 2 the file name is taken from the destination path; otherwise it is the
            // source file's name. In both cases sDestPath becomes the destination's directory.
            if (iPatch == 2)
            {
                sFilename = Delimon.Win32.IO.Path.GetFileName(sDestPathVHD);
                sDestPath = Delimon.Win32.IO.Path.GetDirectoryName(sDestPathVHD);
            }
            else
                sDestPath = Delimon.Win32.IO.Path.GetDirectoryName(sDestPathVHD);

            Manager.WriteLog("sPlugIn - " + sPlugIn);
            if (!string.IsNullOrEmpty(sPlugIn.Trim()))
            {
                // The test is Contains, not EndsWith, so ".vhd" anywhere in the path matches. The
                // colon-stripped name computed next only survives if the GetFileName call after it
                // throws. Otherwise the plain source file name replaces it.
                if (sFilepath.Contains(".vhd"))
                {
                    if (!string.IsNullOrEmpty(Filters.Restore_Location))
                    {
                        if (Filters.Original_Location)
                            sFilename = sFilepath.Replace(":", "");
                    }
                    else
                        sFilename = sFilepath.Replace(":", "");
                    try{ sFilename = Delimon.Win32.IO.Path.GetFileName(sFilepath);}
                    catch{}
                }
                else if (sFilepath.EndsWith(".mysql"))
                {
                    // For .mysql sources, the destination's file name is used unless the most
                    // recent version is being restored, in which case the source name stays.
                    if (!Filters.Most_Recent_Version)
                        sFilename = Delimon.Win32.IO.Path.GetFileName(sDestPathVHD);
                }
            }

            Manager.WriteLog("Calling Decompress_Xceed_Split()");
            Manager.WriteLog("sDestPath - " + sDestPath);
            // The result of this check is not used here; the same call is repeated later before
            // the staged file is moved.
            check_Directory_Exist(sDestPath);
            Manager.WriteLog("sFilepath - " + sFilepath);
            Manager.WriteLog("sFilename - " + sFilename);
            Manager.WriteLog("CompressedFN - " + CompressedFN);
            
            // zEvents is passed to every CopyTo call below. This is how byte progress, item
            // progress and per-item exceptions raised during extraction reach the form's handlers.
            zEvents.ByteProgression += new Xceed.FileSystem.ByteProgressionEventHandler(zEvents_ByteProgression);
            zEvents.ItemProgression += new Xceed.FileSystem.ItemProgressionEventHandler(zEvents_ItemProgression);
            zEvents.ItemException += new Xceed.FileSystem.ItemExceptionEventHandler(zEvents_ItemException);

            // bBase is boxed and given to each CopyTo call as its state object, so the event
            // handlers receive it with every progress and exception event.
            object asyncState = bBase;
            RestoreList cRestoreList_OBJ = null;
            // Entries are matched by their compressed source path. For a base restore, the match
            // uses the original name together with bsDCMP_SOURCE instead, replacing the first
            // lookup. The result may be null when nothing matches.
            cRestoreList_OBJ = cRestoreList.FirstOrDefault(obj => obj.DCMP_SOURCE == CompressedFN);
            if (bBase)
                cRestoreList_OBJ = cRestoreList.FirstOrDefault(obj => obj.OrigName == sFilename && obj.bsDCMP_SOURCE == CompressedFN);

            if (cRestoreList_OBJ != null)
            {
                // Either flag is set when an earlier call re-queued this entry after a decryption
                // or end-header failure. The key is then passed through EncryptAndCheck before
                // use, and the log lines show a placeholder instead of the key.
                if (cRestoreList_OBJ.InvalidDecryptionPasswordException || cRestoreList_OBJ.bsInvalidDecryptionPasswordException)
                {
                    Manager.WriteLog("DXS: sEncKey(O) - <hidden>", 4);
                    sEncKey = EncryptAndCheck(sKey);
                    Manager.WriteLog("sEncKey(N) - <hidden>", 4);
                    sKey = sEncKey;
                }
            }

            // The empty catch absorbs the case of a null list entry, so logging never stops the
            // restore.
            try
            {
                Manager.WriteLog("OrigName-1: " + cRestoreList_OBJ.OrigName, 3);
                Manager.WriteLog("DCMP_DEST-1: " + cRestoreList_OBJ.DCMP_DEST, 3);

                if (cRestoreList_OBJ.LPathID > 0)
                    Manager.WriteLog("LPathID: " + cRestoreList_OBJ.LPathID, 3);
            }
            catch
            {
            }

            try
            {
                if (iEncMethod == 1)        // NE & NC
                {
                    // This branch opens no archive; CompressedFN is copied to the destination
                    // folder as it is.
                    if (sDestPath == "Full Image Backup")
                    {
                    }
                    else
                    {
                        // CheckFileNameExists' result is treated as a bare file name and
                        // re-prefixed with the folder. File.Copy with overwrite false throws if
                        // the final path already exists, and that lands in the outer catch.
                        string FilePath = AppendBS(sDestPath) + sFilename;
                        FilePath = CheckFileNameExists(FilePath);
                        FilePath = AppendBS(sDestPath) + FilePath;
                        Manager.WriteLog("NE & NC Filename - " + FilePath, 3);

                        Delimon.Win32.IO.File.Copy(CompressedFN, FilePath, false);

                        sUnZipFile = FilePath;
                    }

                    // Reached only when no copy threw, so Restored here means the copy finished.
                    bReturnStatus = true;
                    iReturnStatus = (short)RestoreFunctions.RestoreStatus.Restored;
                }
                else                        // NE & C
                {
                    try
                    {
                        // Opening the archive reads its directory, so a wrong key or a damaged or
                        // incomplete archive can fail at this point rather than during extraction.
                        zipArc = new Xceed.Zip.ZipArchive(new Xceed.FileSystem.DiskFile(CompressedFN));
                    }
                    catch (Exception excp)
                    {
                        // Errors are recognised by their message text. Each entry may be re-queued
                        // at most twice across calls: with ZipHeaderIssue_RetryCount at 0 or 1 the
                        // count rises, the decrypt flag and stage are set, and 0 is returned. At 2
                        // the exception falls through to the log below.
                        if (excp.Message.ToString().Contains("The decryption password is invalid."))
                        {
                            if (cRestoreList_OBJ.ZipHeaderIssue_RetryCount < 2)
                            {
                                cRestoreList_OBJ.ZipHeaderIssue_RetryCount += 1;
                                if (bBase)
                                {
                                    Manager.WriteLog("Retry Decrypt(zip header issue) - " + sFilepath, 0);
                                    cRestoreList_OBJ.bsInvalidDecryptionPasswordException = true;
                                    cRestoreList_OBJ.bsStage = (int)RestoreFunctions.RestoreStage.Queued_For_Decompression;
                                }
                                else
                                {
                                    Manager.WriteLog("Retry Decrypt(zip header issue) - " + sFilepath, 0);
                                    cRestoreList_OBJ.InvalidDecryptionPasswordException = true;
                                    cRestoreList_OBJ.Stage = (int)RestoreFunctions.RestoreStage.Queued_For_Decompression;
                                }
                                return iReturnStatus;     // Return Status
                            }
                        }
                        else if (excp.Message.ToString().Contains("The zip end header signature could not be found in the zip file"))
                        {
                            if (cRestoreList_OBJ.ZipHeaderIssue_RetryCount < 2)
                            {
                                cRestoreList_OBJ.ZipHeaderIssue_RetryCount += 1;
                                if (bBase)
                                {
                                    Manager.WriteLog("Retry Decrypt(zip header issue) - " + sFilepath, 0);
                                    cRestoreList_OBJ.bsInvalidDecryptionPasswordException = true;
                                    cRestoreList_OBJ.bsStage = (int)RestoreFunctions.RestoreStage.Queued_For_Decompression;
                                }
                                else
                                {
                                    Manager.WriteLog("Retry Decrypt(zip header issue) - " + sFilepath, 0);
                                    cRestoreList_OBJ.InvalidDecryptionPasswordException = true;
                                    cRestoreList_OBJ.Stage = (int)RestoreFunctions.RestoreStage.Queued_For_Decompression;
                                }
                                return iReturnStatus;     // Return Status
                            }
                        }
                        else if (excp.Message.ToString().Contains("The file item could not be opened for reading"))
                        {
                            // The archive can still be held open by another process, so wait and
                            // start the whole pass again, at most twice.
                            if (iOpenRetry < 2)
                            {
                                iOpenRetry += 1;
                                DelaySeconds(10);
                                continue;
                            }
                        }

                        // Reached for unrecognised messages, when the re-queue count is spent, or
                        // when the busy-archive retries are used up.
                        Manager.WriteLog("Excp(Decompress_Xceed_Split-1) => File: " + sFilepath + " Error: " + excp.Message.ToString(), 0);

                        zipArc = null;
                    }

                    // DefaultDecryptionPassword applies to every entry read from this archive. The
                    // key is trimmed, so surrounding spaces in the stored key are ignored.
                    zipArc.DefaultDecryptionPassword = sKey.Trim();

                    // 238 characters is the cutoff used throughout this method. Above it, the
                    // folder is rooted at the first three characters of the destination, for
                    // example "D:\".
                    if (sDestPath.Length > 238)
                        df = new Xceed.FileSystem.DiskFolder(sDestPath.Substring(0, 3));
                    else
                        df = new Xceed.FileSystem.DiskFolder(sDestPath);

                    string sComment = zipArc.Comment;
                    string sTemp = "";

                    // sTemp is the folder extraction actually writes to. If the full target path
                    // exceeds 238 characters, the next step switches sTemp to the folder holding
                    // CompressedFN; for example, "C:\Stage\a.zip" gives "C:\Stage". If
                    // CompressedFN has no backslash, LastIndexOf returns -1, Substring throws, and
                    // sTemp keeps the two-character prefix set here, such as "E:".
                    if ((AppendBS(sDestPath) + sFilename).Length > 238)
                        sTemp = sDestPath.Substring(0, 2);
                    else
                        sTemp = sDestPath;

                    Manager.WriteLog("sTemp:1- " + sTemp, 3);

                    try
                    {
                        if ((AppendBS(sDestPath) + sFilename).Length > 238)
                            sTemp = CompressedFN.Substring(0, CompressedFN.LastIndexOf("\\"));
                        else
                            sTemp = sDestPath;
                    }
                    catch{}

                    Manager.WriteLog("sTemp:2- " + sTemp, 3);

                    // A name that is still too long in the staging folder is replaced by a GUID
                    // that keeps only the last extension. For example, "report.final.docx" becomes
                    // a GUID plus ".docx", while "README" becomes the GUID alone.
                    if ((AppendBS(sTemp) + sFilename).Length > 238)
                    {
                        Manager.WriteLog("Long filename - " + sFilename, 3);
                        sFilename = Guid.NewGuid().ToString() + (sFilename.LastIndexOf('.') >= 0 ? sFilename.Substring(sFilename.LastIndexOf('.')) : "");
                    }

                    // bUnicodeDest is set only by the outer catch on an invalid-character error.
                    // On the repeat pass, the source file's own name overrides any GUID or
                    // plugin-chosen name.
                    if (bUnicodeDest)
                    {
                        Manager.WriteLog("Unicode Filepath - " + sTemp, 3);
                        sFilename = Delimon.Win32.IO.Path.GetFileName(sFilepath);
                    }

                    iPhase = 1;
                    Manager.WriteLog("X-DCMP PHASE : " + iPhase + " - " + AppendBS(sTemp) + sFilename, 2);

                    // Increment File name if exists
                    string sNewDestfile = Increment_Filename_If_Exists(AppendBS(sTemp) + sFilename);
                    Manager.WriteLog("sNewDestfile:1- " + sNewDestfile, 3);

                    try
                    {
                        // Together with the af delete below, this makes extraction start with
                        // nothing at its target path. Failures to delete are ignored here.
                        if (Delimon.Win32.IO.File.Exists(sNewDestfile))
                            Delimon.Win32.IO.File.Delete(sNewDestfile);
                    }
                    catch (Exception){}

                    try
                    {
                        // The target is recorded before extraction, so the list entry names it
                        // even if extraction fails. The empty catch covers a null entry.
                        if (!bBase)
                            cRestoreList_OBJ.DCMP_DEST = sNewDestfile;
                        else
                            cRestoreList_OBJ.bsDCMP_DEST = sNewDestfile;
                    }
                    catch
                    {
                    }

                    // af is the single destination file that every archive entry is copied onto.
                    af = new Xceed.FileSystem.DiskFile(sNewDestfile);

                    try
                    {
                        if (af.Exists)
                        {
                            Manager.WriteLog("DELETING : " + af.FullName, 3);
                            af.Delete();
                        }
                    }
                    catch (Exception excp)
                    {
                        // The same message-based re-queue rules as for opening apply here. For
                        // other messages the error is only logged, and extraction still goes
                        // ahead.
                        Manager.WriteLog("Excp(catch) => " + excp.Message.ToString(), 0);

                        if (excp.Message.ToString().Contains("The decryption password is invalid."))
                        {
                            if (cRestoreList_OBJ.ZipHeaderIssue_RetryCount < 2)
                            {
                                cRestoreList_OBJ.ZipHeaderIssue_RetryCount += 1;
                                if (bBase)
                                {
                                    Manager.WriteLog("Retry Decrypt(zip header issue) - " + sFilepath, 0);
                                    cRestoreList_OBJ.bsInvalidDecryptionPasswordException = true;
                                    cRestoreList_OBJ.bsStage = (int)RestoreFunctions.RestoreStage.Queued_For_Decompression;
                                }
                                else
                                {
                                    Manager.WriteLog("Retry Decrypt(zip header issue) - " + sFilepath, 0);
                                    cRestoreList_OBJ.InvalidDecryptionPasswordException = true;
                                    cRestoreList_OBJ.Stage = (int)RestoreFunctions.RestoreStage.Queued_For_Decompression;
                                }
                                return iReturnStatus;     // Return Status
                            }
                            else
                            {
                                Manager.WriteLog("Excp(Decompress_Xceed_Split-2) => File: " + sFilepath + " Error: " + excp.Message.ToString(), 0);
                            }
                        }
                        else if (excp.Message.ToString().Contains("The zip end header signature could not be found in the zip file"))
                        {
                            if (cRestoreList_OBJ.ZipHeaderIssue_RetryCount < 2)
                            {
                                cRestoreList_OBJ.ZipHeaderIssue_RetryCount += 1;
                                if (bBase)
                                {
                                    Manager.WriteLog("Retry Decrypt(zip header issue) - " + sFilepath, 0);
                                    cRestoreList_OBJ.bsInvalidDecryptionPasswordException = true;
                                    cRestoreList_OBJ.bsStage = (int)RestoreFunctions.RestoreStage.Queued_For_Decompression;
                                }
                                else
                                {
                                    Manager.WriteLog("Retry Decrypt(zip header issue) - " + sFilepath, 0);
                                    cRestoreList_OBJ.InvalidDecryptionPasswordException = true;
                                    cRestoreList_OBJ.Stage = (int)RestoreFunctions.RestoreStage.Queued_For_Decompression;
                                }
                                return iReturnStatus;     // Return Status
                            }
                            else
                            {
                                Manager.WriteLog("Excp(Decompress_Xceed_Split-2) => File: " + sFilepath + " Error: " + excp.Message.ToString(), 0);
                            }
                        }
                        else
                            Manager.WriteLog("Excp(Decompress_Xceed_Split-2) => File: " + sFilepath + " Error: " + excp.Message.ToString(), 0);
                    }

                    iPhase = 2;
                    Manager.WriteLog("X-DCMP PHASE : " + iPhase, 3);

                    // The inner loop runs at most twice. The first pass extracts normally. Only if
                    // that pass hits the specific copy I/O message does a second pass run, holding
                    // AppendBS(sTemp)+sFilename open for reading with ReadWrite sharing while it
                    // extracts again. Any failure in that second pass returns immediately.
                    bool errorTypeI = false;
                    try
                    {
                        while (true)
                        {
                            if (errorTypeI)
                            {
                                using (System.IO.FileStream fs = System.IO.File.Open(AppendBS(sTemp) + sFilename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                                {
                                    // GetFiles(true) recurses into folders. Every entry is copied
                                    // onto af with overwrite on, so with several entries af ends
                                    // up holding the last one copied.
                                    foreach (Xceed.Zip.ZippedFile zippedFile in zipArc.GetFiles(true, new object[0]))
                                    {
                                        try
                                        {
                                            zippedFile.CopyTo(zEvents, asyncState, af, true);
                                        }
                                        catch (Exception exception)
                                        {
                                            Manager.WriteLog("Excp(Decompress_Xceed_Split(bErrorTypeI)) - " + exception.Message, 0);
                                            Manager.WriteLog("Decompress failed - File may be corrupted", 0);

                                            // Returns the status still at its initial 0, so the
                                            // entry is neither marked restored nor re-queued here.
                                            return iReturnStatus;     // Return Status
                                        }
                                    }
                                }
                            }
                            else
                            {
                                foreach (Xceed.Zip.ZippedFile zippedFile in zipArc.GetFiles(true, new object[0]))
                                {
                                    try
                                    {
                                        zippedFile.CopyTo(zEvents, asyncState, af, true);
                                    }
                                    catch (Exception excp)
                                    {
                                        // Only the exact copy-I/O message switches to the second
                                        // pass; break leaves the foreach without trying further
                                        // entries. Other I/O errors are logged, and the loop
                                        // continues with the next entry.
                                        if (excp is IOException || excp is Xceed.Zip.ZipIOException || excp is Xceed.FileSystem.FileSystemIOException)
                                        {
                                            if (excp.Message.ToString().Contains("An I/O exception occurred while copying the data from the item to its destination."))
                                            {
                                                errorTypeI = true;
                                                break;
                                            }
                                            else
                                                Manager.WriteLog("Excp(Decompress_Xceed_Split-1) - " + excp.Message, 0);

                                            // A missing inner exception makes the first log line
                                            // throw. The empty catch absorbs this, and the stack
                                            // trace is then skipped.
                                            try
                                            {
                                                Manager.WriteLog("Excp() - " + excp.InnerException.Message, 0);
                                                Manager.WriteLog("Excp() - " + excp.StackTrace, 0);
                                            }
                                            catch { }
                                        }
                                        else if (excp.Message.ToString().Contains("The decryption password is invalid."))
                                        {
                                            if (cRestoreList_OBJ.ZipHeaderIssue_RetryCount < 2)
                                            {
                                                cRestoreList_OBJ.ZipHeaderIssue_RetryCount += 1;
                                                if (bBase)
                                                {
                                                    Manager.WriteLog("Retry Decrypt(zip header issue) - " + sFilepath, 0);
                                                    cRestoreList_OBJ.bsInvalidDecryptionPasswordException = true;
                                                    cRestoreList_OBJ.bsStage = (int)RestoreFunctions.RestoreStage.Queued_For_Decompression;
                                                }
                                                else
                                                {
                                                    Manager.WriteLog("Retry Decrypt(zip header issue) - " + sFilepath, 0);
                                                    cRestoreList_OBJ.InvalidDecryptionPasswordException = true;
                                                    cRestoreList_OBJ.Stage = (int)RestoreFunctions.RestoreStage.Queued_For_Decompression;
                                                }
                                                return iReturnStatus;     // Return Status
                                            }
                                            else
                                            {
                                                Manager.WriteLog("Excp(Decompress_Xceed_Split-3) - " + excp.Message, 0);
                                            }
                                        }
                                        else if (excp.Message.ToString().Contains("The zip end header signature could not be found in the zip file"))
                                        {
                                            if (cRestoreList_OBJ.ZipHeaderIssue_RetryCount < 2)
                                            {
                                                cRestoreList_OBJ.ZipHeaderIssue_RetryCount += 1;
                                                if (bBase)
                                                {
                                                    Manager.WriteLog("Retry Decrypt(zip header issue) - " + sFilepath, 0);
                                                    cRestoreList_OBJ.bsInvalidDecryptionPasswordException = true;
                                                    cRestoreList_OBJ.bsStage = (int)RestoreFunctions.RestoreStage.Queued_For_Decompression;
                                                }
                                                else
                                                {
                                                    Manager.WriteLog("Retry Decrypt(zip header issue) - " + sFilepath, 0);
                                                    cRestoreList_OBJ.InvalidDecryptionPasswordException = true;
                                                    cRestoreList_OBJ.Stage = (int)RestoreFunctions.RestoreStage.Queued_For_Decompression;
                                                }
                                                return iReturnStatus;     // Return Status
                                            }
                                            else
                                            {
                                                Manager.WriteLog("Excp(Decompress_Xceed_Split-3) - " + excp.Message, 0);
                                            }
                                        }
                                        else
                                            Manager.WriteLog("Excp(Decompress_Xceed_Split-3) - " + excp.Message, 0);
                                    }
                                }

                                // continue re-enters the while loop with errorTypeI set, which
                                // selects the held-open second pass.
                                if (errorTypeI)
                                    continue;
                            }

                            // Without the I/O switch, a single pass is all that runs.
                            break;
                        }
                    }
                    catch (Exception excp)
                    {
                        // This catch receives failures from GetFiles itself and from opening the
                        // FileStream in the second pass. It applies the same re-queue rules and
                        // logs with suffix 4.
                        if (excp.Message.ToString().Contains("The decryption password is invalid."))
                        {
                            if (cRestoreList_OBJ.ZipHeaderIssue_RetryCount < 2)
                            {
                                cRestoreList_OBJ.ZipHeaderIssue_RetryCount += 1;
                                if (bBase)
                                {
                                    Manager.WriteLog("Retry Decrypt(zip header issue) - " + sFilepath, 0);
                                    cRestoreList_OBJ.bsInvalidDecryptionPasswordException = true;
                                    cRestoreList_OBJ.bsStage = (int)RestoreFunctions.RestoreStage.Queued_For_Decompression;
                                }
                                else
                                {
                                    Manager.WriteLog("Retry Decrypt(zip header issue) - " + sFilepath, 0);
                                    cRestoreList_OBJ.InvalidDecryptionPasswordException = true;
                                    cRestoreList_OBJ.Stage = (int)RestoreFunctions.RestoreStage.Queued_For_Decompression;
                                }
                                return iReturnStatus;     // Return Status
                            }
                            else
                            {
                                Manager.WriteLog("Excp(Decompress_Xceed_Split-4) - " + excp.Message, 0);
                            }
                        }
                        else if (excp.Message.ToString().Contains("The zip end header signature could not be found in the zip file"))
                        {
                            if (cRestoreList_OBJ.ZipHeaderIssue_RetryCount < 2)
                            {
                                cRestoreList_OBJ.ZipHeaderIssue_RetryCount += 1;
                                if (bBase)
                                {
                                    Manager.WriteLog("Retry Decrypt(zip header issue) - " + sFilepath, 0);
                                    cRestoreList_OBJ.bsInvalidDecryptionPasswordException = true;
                                    cRestoreList_OBJ.bsStage = (int)RestoreFunctions.RestoreStage.Queued_For_Decompression;
                                }
                                else
                                {
                                    Manager.WriteLog("Retry Decrypt(zip header issue) - " + sFilepath, 0);
                                    cRestoreList_OBJ.InvalidDecryptionPasswordException = true;
                                    cRestoreList_OBJ.Stage = (int)RestoreFunctions.RestoreStage.Queued_For_Decompression;
                                }
                                return iReturnStatus;     // Return Status
                            }
                            else
                            {
                                Manager.WriteLog("Excp(Decompress_Xceed_Split-4) - " + excp.Message, 0);
                            }
                        }
                        else
                            Manager.WriteLog("Excp(Decompress_Xceed_Split-4) - " + excp.Message, 0);
                    }

					try
                    {
                        // This makes sure the folder of the extracted file exists before it is
                        // checked and possibly moved; failures are ignored.
                        check_Directory_Exist(Delimon.Win32.IO.Path.GetDirectoryName(af.FullName));
                    }
                    catch { }

                    iPhase = 3;
                    Manager.WriteLog("X-DCMP PHASE : " + iPhase + " : " + af.FullName, 3);
                    Manager.WriteLog("sTemp : " + sTemp + "; sDestPath : " + sDestPath, 3);

                    try
                    {
                        // The recorded destination is refreshed only when the extracted file is
                        // actually present.
                        if (File.Exists(sNewDestfile))
                        {
                            Manager.WriteLog("Exist-1: " + sNewDestfile, 3);

                            if (!bBase)
                                cRestoreList_OBJ.DCMP_DEST = sNewDestfile;
                            else
                                cRestoreList_OBJ.bsDCMP_DEST = sNewDestfile;
                        }
                    }
                    catch { }

                    // af existing while sTemp differs from sDestPath means the file was extracted
                    // into a staging folder because of the length cutoff. It must now be moved
                    // into the real destination. The status is first set to ErrorWhileRestoring,
                    // so any exception in the move leaves that value.
                    if (af.Exists && sTemp != sDestPath)
                    {
                        iPhase = 4;
                        Manager.WriteLog("X-DCMP PHASE : " + iPhase + " : " + sDestPath, 3);
                        iReturnStatus = (short)RestoreFunctions.RestoreStatus.ErrorWhileRestoring;

                        try
                        {
                            if (check_Directory_Exist(sDestPath))
                            {
                                string sFilenameB = Delimon.Win32.IO.Path.GetFileName(sFilepath);
                                string sStagedFile = sNewDestfile;
                                // The final name comes from the source file, dropping any GUID
                                // name used for staging, and is incremented if a file with that
                                // name is already in the destination.
                                sNewDestfile = Increment_Filename_If_Exists(AppendBS(sDestPath) + sFilenameB);

                                iPhase = 5;
                                Manager.WriteLog("X-DCMP PHASE : " + iPhase + " : " + sNewDestfile);

                                // Copy overwrites, and the catch rethrows, so a failed copy
                                // reaches the phase catch below. sUnZipFile is set only when the
                                // copied file can be seen afterwards.
                                if (sStagedFile != sNewDestfile)
                                {
                                    Manager.WriteLog("filename differs..");
                                    try
                                    {
                                        Delimon.Win32.IO.File.Copy(sStagedFile, sNewDestfile, true);

                                        if (Delimon.Win32.IO.File.Exists(sNewDestfile))
                                        {
                                            sUnZipFile = sNewDestfile;
                                            iPhase = 6;
                                            Manager.WriteLog("X-DCMP PHASE : " + iPhase + " : " + sUnZipFile);
                                        }
                                    }
                                    catch { throw; }
                                }
                                else
                                    sUnZipFile = sStagedFile;

                                try
                                {
                                    Manager.WriteLog("DELETING : " + sStagedFile);
                                    Delimon.Win32.IO.File.Delete(sStagedFile);
                                }
                                catch{}
                            }

                            // Reached only when nothing above threw. The earlier
                            // ErrorWhileRestoring survives only through the catch below.
                            iReturnStatus = (short)RestoreFunctions.RestoreStatus.Restored;
                            
                            if (!bBase)
                                Manager.WriteLog(string.Concat(new object[] { "DECOMPRESSED : ", cRestoreList_OBJ.OrigName, " => (", cRestoreList_OBJ.CatID, ")" }), 0);
                            else
                                Manager.WriteLog(string.Concat(new object[] { "DECOMPRESSED : ", cRestoreList_OBJ.OrigName, " => (", cRestoreList_OBJ.CatID, ")(B)(", cRestoreList_OBJ.bsCatID, ")" }), 0);
                        }
                        catch (System.Exception excp)
                        {
                            // The status stays ErrorWhileRestoring, and sUnZipFile stays empty
                            // unless the copy already finished.
                            Manager.WriteLog("Excp(Decompress_Xceed_Split) - " + excp.Message, 0);
                            try
                            {
                                Manager.WriteLog("Excp() - " + excp.InnerException.Message, 0);
                                Manager.WriteLog("Excp() - " + excp.StackTrace, 0);
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        try
                        {
                            // In this branch extraction wrote straight to its target, or produced
                            // nothing.
                            if (File.Exists(sNewDestfile))
                            {
                                Manager.WriteLog("DCMP_DEST: " + cRestoreList_OBJ.DCMP_DEST, 3);
                                Manager.WriteLog("Exist-2: " + sNewDestfile, 3);
                                sUnZipFile = sNewDestfile;
                            }
                        }
                        catch { }

                        // When the extracted file is missing, the status stays 0.
                        if (!af.Exists)
                        {
                            Manager.WriteLog("File(Decompressed) not exists - " + af.FullName, 0);
                        }
                        else
                        {
                            iReturnStatus = (short)RestoreFunctions.RestoreStatus.Restored;

                            // The null check guards the logging, which reads fields of the list
                            // entry.
                            if (cRestoreList_OBJ != null)
                            {
                                if (!bBase)
                                    Manager.WriteLog(string.Concat(new object[] { "DECOMPRESSED : ", cRestoreList_OBJ.OrigName, " => (", cRestoreList_OBJ.CatID, ")" }), 0);
                                else
                                    Manager.WriteLog(string.Concat(new object[] { "DECOMPRESSED : ", cRestoreList_OBJ.OrigName, " => (", cRestoreList_OBJ.CatID, ")(B)(", cRestoreList_OBJ.bsCatID, ")" }), 0);
                            }
                        }
                    }
                }
            }
            catch (Exception excp)
            {
                // An invalid-character error sets bUnicodeDest and starts a new pass that uses the
                // source file's own name. The flag stays set for every later pass.
                if (excp.Message.ToString().Contains("The file name contains invalid characters."))
                {
                    Manager.WriteLog("Filename contains unicode characters - " + sFilepath, 0);
                    bUnicodeDest = true;
                    continue;
                }
                // Any other failure is only logged, and the status keeps whatever value it had
                // reached.
                Manager.WriteLog("Excp(Decompress_Xceed_Split),  File: " + sFilepath + " Error: " + excp.Message, 0);
            }

            // A pass that did not continue ends the loop here, whatever its outcome.
            break;
        }

        // The early re-queue and failure returns inside the loop skip this line, each returning
        // the status as it stood then.
        return iReturnStatus;
    }
}
}
