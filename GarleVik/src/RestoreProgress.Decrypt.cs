/*
 * Decrypts or copies one downloaded restore file into the temp folder, either for the item itself
 * or for its base file (the bs-prefixed fields chosen by bBase), and then starts decompression.
 * Split files go to decrypt_Chunks instead; other files are handled by the stored encryption
 * method, which tries up to three keys in turn: the stored key, the HKEY value and an empty key.
 * Success is judged by whether the destination file exists afterwards, not by the return codes
 * alone. Progress and failure are recorded in Stage/bsStage, DECRYPT_FAILED/bsDECRYPT_FAILED and
 * Exception on the shared RestoreList item, which later steps read.
 */
namespace GarleVik {
    using RBSysLibNet82;

    using System;

    public partial class RestoreProgress {
        /// <summary>
        /// Returns nothing; all results are written onto item, and failures are caught and recorded
        /// there rather than thrown.
        /// </summary>
        private void Decrypt_File_Normal(RestoreList item, bool bBase) {
            // For the EncNone and Xceed paths, 0 from the decrypt call means success and any other
            // value means failure.
            int status = 0;
            int iEncMethod = 0;

            long lngCatID = 0;

            string logcat = "",
                sKey = "",
                sStoreName = "",
                Destination = "",
                Source = "",
                sNewKey = "",
                DecryptStatus = "",
                iStatus = "";

            bool splitStatus = false;
            var sNewKey_N = "";

            try {
                Manager.WriteLog("Decrypt_File_Normal() => " + item.CatID + " => " + bBase);
                // In multicore mode the caller's bBase is overridden when this is a type-1 patch
                // whose main file is already past stage 3 and whose base file is waiting at stage
                // 2. In that case the base file is decrypted instead.
                if (Filters.USE_MULTICORE) {
                    if (item.Patch == 1 && item.bsStage == 2 && item.Stage >= 4) {
                        bBase = true;
                        Manager.WriteLog("DECRYPTING BASE-FILE : " + item.bsCatID);
                    }
                }

                // The stage of the selected file is set to 3 before any work. Every failure path
                // below leaves it at 3, so 3 means "decryption started or failed".
                if (!bBase) {
                    lngCatID = item.CatID;
                    splitStatus = item.Split;
                    item.Stage = 3;
                }
                else {
                    lngCatID = item.bsCatID;
                    splitStatus = item.bsSplit;
                    item.bsStage = 3;
                }

                Manager.WriteLog("DCRP-N => (" + lngCatID + ") => " + item.OrigName);

                // The fallback folder is written into the shared Preferences, so later calls also
                // use it. Paths below are built by plain concatenation, so TempPath must end with
                // a separator.
                if (string.IsNullOrEmpty(Preferences.TempPath))
                    Preferences.TempPath = "C:\\Temp\\Rbackup\\";

                show_Filename_InProgress("DCRP: " + item.OrigName);

                #region Check if the file is spllited

                Manager.WriteLog("Split(DCRP-N) => " + splitStatus, 3);
                // Split files are decrypted chunk by chunk elsewhere. The chunk work runs on a new
                // thread unless RUN_Via_SourceCode is set, and this method returns without waiting
                // for it. Each such call replaces thMain.
                if (splitStatus) {
                    if (!Manager.RUN_Via_SourceCode) {
                        this.thMain = new System.Threading.Thread(() => decrypt_Chunks(lngCatID, bBase), Filters.MAX_STACK_SIZE) {
                            Priority = System.Threading.ThreadPriority.Normal
                        };
                        this.thMain.Start();
                    }
                    else
                        decrypt_Chunks(lngCatID, bBase);

                    return;
                }
                #endregion

                #region Assign Variables for the Decryption

                // The whole block is repeated for the base file in the else branch. The temp
                // output path is stored in DCMP_SOURCE because decompression later reads it from
                // there. For example, TempPath "X\" and StoreName "f.dat" give "X\f.dat".
                if (!bBase) {
                    lngCatID = item.CatID;
                    logcat = "(" + lngCatID + ") ";
                    // Patch 2 items get a "P" prefix in log lines; the base branch instead logs
                    // both ids, as in "(12)(B)(7) ".
                    if (item.Patch == 2)
                        logcat = "P(" + lngCatID + ") ";

                    iEncMethod = item.EncryptMethod;
                    sKey = item.Attributes;
                    item.DCMP_SOURCE = Preferences.TempPath + item.StoreName;

                    sStoreName = item.StoreName;
                    Source = item.DCRP_SOURCE;
                    Destination = item.DCMP_SOURCE;
                    splitStatus = item.Split;
                    sNewKey = item.HKEY_VALUE;

                    // With bLoadCustom the status text comes from the language file, and the
                    // English text is the fallback. The size shown is OrigSize formatted by
                    // SizeSuffix.
                    if (bLoadCustom) {
                        if (iEncMethod != (int)EncryptionMethod.EncNormalCopy)
                            item.SubStatus = getcultureText(langfile, "GarleVik", "statusMSG20", "Decrypting file") + "(" +
                                SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")...";
                        else
                            item.SubStatus = getcultureText(langfile, "GarleVik", "statusMSG21", "Copying file") + "(" +
                                SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")...";
                    }
                    else {
                        if (iEncMethod != (int)EncryptionMethod.EncNormalCopy)
                            item.SubStatus = "Decrypting file(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")...";
                        else
                            item.SubStatus = "Copying file(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")...";
                    }
                }
                else {
                    lngCatID = item.bsCatID;
                    logcat = "(" + item.CatID + ")(B)(" + lngCatID + ") ";

                    iEncMethod = item.bsEncryptMethod;
                    sKey = item.bsAttributes;
                    item.bsDCMP_SOURCE = Preferences.TempPath + item.bsStoreName;

                    sStoreName = item.bsStoreName;
                    Source = item.bsDCRP_SOURCE;
                    Destination = item.bsDCMP_SOURCE;

                    splitStatus = item.bsSplit;
                    sNewKey = item.bsHKEY_VALUE;

                    if (bLoadCustom) {
                        if (iEncMethod != (int)EncryptionMethod.EncNormalCopy)
                            item.SubStatus = getcultureText(langfile, "GarleVik", "statusMSG20", "Decrypting file") + "(" +
                                SizeSuffix(Convert.ToInt64(item.bsOrigSize)) + ")...";
                        else
                            item.SubStatus = getcultureText(langfile, "GarleVik", "statusMSG21", "Copying file") + "(" +
                                SizeSuffix(Convert.ToInt64(item.bsOrigSize)) + ")...";
                    }
                    else {
                        if (iEncMethod != (int)EncryptionMethod.EncNormalCopy)
                            item.SubStatus = "Decrypting file(" + SizeSuffix(Convert.ToInt64(item.bsOrigSize)) + ")...";
                        else
                            item.SubStatus = "Copying file(" + SizeSuffix(Convert.ToInt64(item.bsOrigSize)) + ")...";
                    }
                }

                // The status text chosen above is appended to the progress display before
                // decryption starts.
                AddStatus(item.SubStatus);
                Manager.WriteLog("DCRP-SOURCE => " + logcat + Source, 3);
                Manager.WriteLog("DCRP-DEST   => " + logcat + Destination, 3);

                // Any leftover output is removed first, because the outcome is later judged by
                // whether Destination exists. A failed delete is ignored.
                try {
                    if (Delimon.Win32.IO.File.Exists(Destination)) {
                        Manager.WriteLog("DELE -  " + Destination);
                        Delimon.Win32.IO.File.Delete(Destination);
                    }
                }
                catch {
                }

                // For EncNone this single instance is used for all three key attempts.
                cCryptoSys c = new cCryptoSys();
                Manager.WriteLog("Encryption Method : " + Enum.GetName(typeof(EncryptionMethod), iEncMethod), 3);

                #endregion

                // The cases below deal with key retries, file copies and completion messages. The
                // shared validation block after the switch makes the final success or failure
                // decision.
                switch (iEncMethod) {
                    case (int)EncryptionMethod.EncNone: {
                        #region EncNone

                        #region Decrypt with User Registered Key

                        // If an earlier run found that the stored key fails for either the main or
                        // the base file, the HKEY value is tried first. Note that either flag is
                        // enough, whichever file is being processed.
                        if (item.InvalidDecryptionPasswordException || item.bsInvalidDecryptionPasswordException) {
                            status = c.DecryptFile(Source, Destination, sNewKey, ref DecryptStatus);
                        }
                        else {
                            status = c.DecryptFile(Source, Destination, sKey, ref DecryptStatus);
                        }

                        #endregion

                        #region Decrypt with Temp Key

                        // Second attempt with the HKEY value. If it works, the file's flag is set
                        // so that later runs start with that key.
                        if (status != 0) {
                            status = c.DecryptFile(Source, Destination, sNewKey, ref DecryptStatus);
                            if (status == 0) {
                                if (bBase)
                                    item.bsInvalidDecryptionPasswordException = true;
                                else
                                    item.InvalidDecryptionPasswordException = true;
                            }
                        }

                        // Last attempt with an empty key. Its result only matters if both keys
                        // above failed.
                        if (status != 0)
                            status = c.DecryptFile(Source, Destination, "", ref DecryptStatus);
                        #endregion

                        #region Check Completion
                        // Stage 4 is set only when the call reported 0 and the output file really
                        // exists.
                        if (status == 0) {
                            if (Delimon.Win32.IO.File.Exists(Destination)) {
                                if (bLoadCustom)
                                    item.SubStatus = getcultureText(langfile, "GarleVik", "statusMSG22", "Decryption Completed");
                                else
                                    item.SubStatus = "Decryption Completed";

                                if (!bBase)
                                    item.Stage = 4;
                                else
                                    item.bsStage = 4;
                            }
                        }
                        #endregion

                        break;
                        #endregion
                    }

                    // Normal copy does no decryption. The source is copied straight to the final
                    // restore path from set_Dest_Path, overwriting any file there, and the item is
                    // marked stage 6 with DCMP_STATUS 2. Despite its name, iStatus holds that
                    // path.
                    case (int)EncryptionMethod.EncNormalCopy: {
                        #region EncNormalCopy
                        iStatus = set_Dest_Path(item, bBase);
                        Manager.WriteLog("sDestPath - " + iStatus);
                        if (check_Directory_Exist(Delimon.Win32.IO.Path.GetDirectoryName(iStatus))) {
                            Delimon.Win32.IO.File.Copy(Source, iStatus, true);
                            // Destination is repointed so that the validation block checks the
                            // copied file rather than the temp path. If the directory check fails,
                            // only a log line is written and Destination keeps the temp path.
                            Destination = iStatus;
                            if (Delimon.Win32.IO.File.Exists(iStatus)) {
                                item.SubStatus = "File Copied";
                                if (!bBase) {
                                    item.DCMP_DEST = iStatus;
                                    item.DCMP_STATUS = 2;
                                    item.Stage = 6;
                                }
                                else {
                                    item.bsDCMP_DEST = iStatus;
                                    item.bsDCMP_STATUS = 2;
                                    item.bsStage = 6;
                                }
                            }
                        }
                        else
                            Manager.WriteLog("Directory not exist - " + iStatus, 1);
                        break;
                        #endregion
                    }

                    // Xceed AES uses the same key order as EncNone, but here either a 0 status or
                    // an existing output file counts as success.
                    case (int)EncryptionMethod.EncXceed256: {
                        #region EncXceed

                        if (item.InvalidDecryptionPasswordException || item.bsInvalidDecryptionPasswordException)
                            status = DecryptFile_XceedAES(Source, Destination, sNewKey, logcat);
                        else
                            status = DecryptFile_XceedAES(Source, Destination, sKey, logcat);

                        if (Delimon.Win32.IO.File.Exists(Destination) || status == 0) {
                            if (bLoadCustom)
                                item.SubStatus = getcultureText(langfile, "GarleVik", "statusMSG22", "Decryption Completed");
                            else
                                item.SubStatus = "Decryption Completed";

                            if (!bBase)
                                item.Stage = 4;
                            else
                                item.bsStage = 4;
                        }
                        else {
                            // If the first key failed, the HKEY value is tried. If that succeeds,
                            // the matching flag is set so later runs start with it.
                            Manager.WriteLog("DecryptStatus => " + logcat + status, 3);
                            status = DecryptFile_XceedAES(Source, Destination, sNewKey, logcat);
                            if (Delimon.Win32.IO.File.Exists(Destination) || status == 0) {
                                if (bBase)
                                    item.bsInvalidDecryptionPasswordException = true;
                                else
                                    item.InvalidDecryptionPasswordException = true;

                                if (bLoadCustom)
                                    item.SubStatus = getcultureText(langfile, "GarleVik", "statusMSG22", "Decryption Completed");
                                else
                                    item.SubStatus = "Decryption Completed";

                                if (!bBase)
                                    item.Stage = 4;
                                else
                                    item.bsStage = 4;
                            }
                            else
                                Manager.WriteLog("File not exist(DECRYPTED) => " + logcat + Destination, 3);
                        }

                        break;

                        #endregion
                    }

                    // Xceed_Copy files are copied unchanged to the temp destination and marked
                    // stage 4, so they still go through decompression like decrypted files.
                    case (int)EncryptionMethod.EncXceed_Copy: {
                        #region EncXceed_Copy

                        Delimon.Win32.IO.File.Copy(Source, Destination, true);
                        if (Delimon.Win32.IO.File.Exists(Destination)) {
                            item.SubStatus = "File Copied";
                            if (!bBase)
                                item.Stage = 4;
                            else
                                item.bsStage = 4;
                        }

                        break;
                        #endregion
                    }

                    // All remaining methods use the ref-argument overload of
                    // cCryptoSys.DecryptFile. That overload is passed the method number minus 2;
                    // for example, 5 becomes 3. A value outside the Int16 range makes
                    // Convert.ToInt16 throw, and the outer catch then marks the file failed.
                    default: {
                        #region OtherMethods

                        Boolean success = false, dummy = false;
                        c = new cCryptoSys();
                        Int16 iEncMethod_N = Convert.ToInt16(iEncMethod - (2));

                        string sKey_N = sKey;
                        // The stored key is passed hex-encoded, while the HKEY value below is
                        // passed as it is.
                        string sTempKey = c.StringToHex(ref sKey_N);
                        string sSource_N = Source,
                            sDestination_N = Destination;

                        Manager.WriteLog("iEncMethod : " + iEncMethod);
                        Manager.WriteLog("sEncMethod : " + iEncMethod_N);
                        // Key values are never written to the log; only whether they are empty is
                        // logged.
                        Manager.WriteLog("sKey : " + (string.IsNullOrEmpty(sKey_N) ? "<empty>" : "<hidden>"), 5);
                        Manager.WriteLog("sTempKey : " + (string.IsNullOrEmpty(sTempKey) ? "<empty>" : "<hidden>"), 4);
                        Manager.WriteLog("bDummy : " + dummy);

                        #region Decrypt with User Registered Key

                        // The HKEY value is copied into a local before being passed by ref, so the
                        // call can rebind only that local and not sNewKey.
                        if (item.InvalidDecryptionPasswordException || item.bsInvalidDecryptionPasswordException) {
                            var sNewKey_N_ = sNewKey;
                            Manager.WriteLog("sNewKey(N) - " + (string.IsNullOrEmpty(sNewKey_N_) ? "<empty>" : "<hidden>"), 4);
                            cCryptoSys tc = new cCryptoSys();
                            success = tc.DecryptFile(ref iEncMethod_N, ref sSource_N, ref sDestination_N,
                                ref dummy, ref sNewKey_N_, ref dummy);

                            Manager.WriteLog("bDecryptStatus(2.1) : " + success);
                        }
                        else {
                            // Here the key order is inverted in meaning: the code treats a true
                            // return as a failed attempt and moves on to the next key, and false
                            // as success.
                            success = c.DecryptFile(ref iEncMethod_N, ref sSource_N, ref sDestination_N,
                                ref dummy, ref sTempKey, ref dummy);
                        }


                        Manager.WriteLog("bDecryptStatus(1) : " + success);

                        #endregion

                        #region Decrypt with Temp Key

                        // If the first attempt returned true (failed), the HKEY value is tried on
                        // a fresh instance. A false result means it worked, so the flag is set for
                        // later runs.
                        if (success) {
                            sNewKey_N = sNewKey;

                            Manager.WriteLog("sNewKey(N) - " + (string.IsNullOrEmpty(sNewKey_N) ? "<empty>" : "<hidden>"), 4);
                            cCryptoSys c_ = new cCryptoSys();
                            success = c_.DecryptFile(ref iEncMethod_N, ref sSource_N, ref sDestination_N,
                                ref dummy, ref sNewKey_N, ref dummy);

                            Manager.WriteLog("bDecryptStatus(2) : " + success);
                            if (!success && bBase)
                                item.bsInvalidDecryptionPasswordException = true;
                            else if (!success)
                                item.InvalidDecryptionPasswordException = true;
                        }

                        #endregion

                        //empty the sKey : This scenario is to check whether the file is not encrypted with Empty Key
                        #region Decrypt with Empty Key

                        if (success) {
                            // If both keys failed, an empty key is tried. If that works, the
                            // item's stored key is overwritten with sTempKey, which was just set
                            // to empty before the call.
                            sTempKey = "";
                            success = c.DecryptFile(ref iEncMethod_N, ref sSource_N, ref sDestination_N,
                                ref dummy, ref sTempKey, ref dummy);

                            Manager.WriteLog("bDecryptStatus(3) : " + success);
                            if (!success) {
                                if (!bBase)
                                    item.Attributes = sTempKey;
                                else
                                    item.bsAttributes = sTempKey;
                            }
                        }

                        #endregion

                        #region Check Completion

                        // Completion is reached when the last attempt returned false and the
                        // output exists; a missing file is only logged, and validation below marks
                        // it failed.
                        if (!success) {
                            if (Delimon.Win32.IO.File.Exists(Destination)) {
                                if (bLoadCustom)
                                    item.SubStatus = getcultureText(langfile, "GarleVik", "statusMSG22", "Decryption Completed");
                                else
                                    item.SubStatus = "Decryption Completed";

                                if (!bBase)
                                    item.Stage = 4;
                                else
                                    item.bsStage = 4;
                            }
                            else
                                Manager.WriteLog("File not exist => " + logcat + Destination, 0);
                        }
                        else {
                            //delete the destination
                            try {
                                // Every attempt returned true, so any partial output is removed.
                                // This makes the validation block treat the file as not decrypted.
                                if (Delimon.Win32.IO.File.Exists(Destination)) {
                                    Manager.WriteLog("DELE -  " + Destination);
                                    Delimon.Win32.IO.File.Delete(Destination);
                                }
                            }
                            catch {
                            }
                        }

                        #endregion

                        break;

                        #endregion
                    }
                }

                #region Check Validate File of Decryption

                // This existence check decides the outcome for every method, whatever the return
                // codes were.
                if (!Delimon.Win32.IO.File.Exists(Destination)) {
                    Boolean qualify = true;
                    // For multi-session SQL transfers, the first failure of each file is not
                    // counted. The stage is reset to 0 and the flag ensures this happens only once
                    // per file, so a second failure is recorded normally.
                    if (Filters.IsMultipleSessionTransfer && DBConn.DB_Type == (int)DB_TYPE.SQL) {
                        Manager.WriteLog("NSDI => " + logcat + " => " + item.OrigName + " => SN: " + sStoreName, 0);
                        if (!bBase) {
                            if (!item.bNewServerDecryptIssue) {
                                qualify = false;
                                item.bNewServerDecryptIssue = true;

                                item.DECRYPT_FAILED = false;
                                item.Stage = 0;
                            }
                        }
                        else {
                            if (!item.bBSNewServerDecryptIssue) {
                                qualify = false;
                                item.bBSNewServerDecryptIssue = true;

                                item.bsDECRYPT_FAILED = false;
                                item.bsStage = 0;
                            }
                        }
                    }

                    if (!qualify) {
                        try {
                            if (Delimon.Win32.IO.File.Exists(Source)) {
                                // On that first-time reset the downloaded source is deleted only
                                // if it lies inside TempPath, and the method returns without
                                // marking a failure.
                                if (Source.Contains(Preferences.TempPath)) {
                                    Manager.WriteLog("DELE -  " + Source);
                                    Delimon.Win32.IO.File.Delete(Source);
                                }
                            }
                        }
                        catch {
                        }

                        return;
                    }

                    // From here on the file is marked failed at stage 3.
                    Manager.WriteLog("FAILED(DECRYPT) => " + logcat + item.OrigName + " => SN: " + sStoreName, 0);

                    if (!bBase) {
                        item.DECRYPT_FAILED = true;
                        item.Stage = 3;
                    }
                    else {
                        item.bsDECRYPT_FAILED = true;
                        item.bsStage = 3;
                    }

                    // If the downloaded source size differs from the prep size, the mismatch is
                    // recorded in Exception and the method returns before the source is deleted.
                    // Any error in this check is ignored.
                    try {
                        Delimon.Win32.IO.FileInfo fi = new Delimon.Win32.IO.FileInfo(Source);
                        if (fi.Exists) {
                            long sz = fi.Length;
                            if (bBase) {
                                if (sz != item.bsPrepSize) {
                                    Manager.WriteLog("Mismatch(Size) => (" + item.bsPrepSize + "; " + sz + ")", 0);
                                    item.Exception = "FileSize(prep) mismatch in server";
                                    return;
                                }
                            }
                            else {
                                if (sz != item.PrepSize) {
                                    Manager.WriteLog("Mismatch(Size) => (" + item.PrepSize + "; " + sz + ")", 0);
                                    item.Exception = "FileSize(prep) mismatch in server";
                                    return;
                                }
                            }
                        }
                    }
                    catch {
                    }

                    // Reached when the sizes matched, the source was missing or the size check
                    // threw. The downloaded file is deleted only if its name ends with ".zqx".
                    var sDCRP_SOURCE = item.DCRP_SOURCE;
                    if (bBase)
                        sDCRP_SOURCE = item.bsDCRP_SOURCE;

                    if (Delimon.Win32.IO.File.Exists(sDCRP_SOURCE)) {
                        #region Delete the Temporary File if there.
                        try {
                            if (sDCRP_SOURCE.EndsWith(".zqx")) {
                                Manager.WriteLog("DELETING : " + sDCRP_SOURCE);
                                Delimon.Win32.IO.File.Delete(sDCRP_SOURCE);
                            }
                        }
                        catch {
                        }
                        #endregion
                    }
                }
                else {
                    //Successfully Decrypted
                    if (iEncMethod != (int)EncryptionMethod.EncNormalCopy) {
                        // Normal copies keep stage 6; every other method moves to stage 4.
                        if (!bBase) {
                            item.DECRYPT_FAILED = false;
                            item.Stage = 4;
                        }
                        else {
                            item.bsDECRYPT_FAILED = false;
                            item.bsStage = 4;
                        }
                    }

                    if (iEncMethod == (int)EncryptionMethod.EncNormalCopy || iEncMethod == (int)EncryptionMethod.EncXceed_Copy)
                        Manager.WriteLog("COPIED       : " + item.OrigName + " => " + logcat, 0);
                    else
                        Manager.WriteLog("DECRYPTED    : " + item.OrigName + " => " + logcat, 0);
                    #region Delete the Temporary File if there.
                    // The loop runs once per deletion attempt. If the error message says the file
                    // is in use, it waits 5 seconds and retries up to 3 times, so there are at
                    // most 4 attempts and 15 seconds of waiting. This relies on the English
                    // message text. Any other error, a success or a missing destination ends the
                    // loop.
                    int count = 0;
                    while (true) {
                        if (Delimon.Win32.IO.File.Exists(Destination)) {
                            var sDCRP_SOURCE = item.DCRP_SOURCE;
                            if (bBase)
                                sDCRP_SOURCE = item.bsDCRP_SOURCE;

                            if (Delimon.Win32.IO.File.Exists(sDCRP_SOURCE)) {
                                try {
                                    if (sDCRP_SOURCE.EndsWith(".zqx")) {
                                        Delimon.Win32.IO.File.Delete(sDCRP_SOURCE);
                                        Manager.WriteLog("Deleted Downloaded File : " + sDCRP_SOURCE);
                                    }

                                    break;
                                }
                                catch (Exception ex) {
                                    if (ex.Message.ToString().Contains(
                                        "The process cannot access the file because it is being used by another process")) {
                                        if (count < 3) {
                                            count += 1;
                                            Do_While_Delay(5000);
                                            continue;
                                        }
                                        else {
                                            Manager.WriteLog("Excp(Decrypt_File_Normal-1) => Delete sSource - " + ex.Message.ToString(), 0);
                                        }
                                    }
                                    else {
                                        Manager.WriteLog("Excp(Decrypt_File_Normal-2) => Delete sSource - " + ex.Message.ToString(), 0);
                                    }

                                    break;
                                }
                            }
                        }

                        // Reached when Destination does not exist or the source is already gone;
                        // the loop never repeats without a retry.
                        break;
                    }

                    #endregion

                    try {
                        #region File Decompression
                        // The file to decompress is chosen from the stage values, not from bBase.
                        // When the main file is past stage 5 and the base file sits at 4, and the
                        // item is a patch or has a dependent file, the base file is decompressed
                        // at bsStage 5. Otherwise the main file is decompressed at Stage 5. For
                        // example, Stage 6, bsStage 4 and Patch 1 decompress the base file.
                        if (item.Stage > 5 && item.bsStage == 4 && item.Patch > 0) {
                            if (item.Stage > 5 && item.bsStage == 4) {
                                item.bsStage = 5;
                                show_Filename_InProgress("DCRP: " + item.OrigName);
                                Decompress_File(item, true);
                            }
                        }
                        else if (item.HasDependentFile && item.Stage > 5 && item.bsStage == 4) {
                            item.bsStage = 5;
                            show_Filename_InProgress("DCRP: " + item.OrigName);
                            Decompress_File(item, true);
                        }
                        else {
                            item.Stage = 5;
                            show_Filename_InProgress("DCRP: " + item.OrigName);
                            Decompress_File(item, false);
                        }
                        #endregion

                    } catch(Exception ex) {
                        #region Exception and Mismatch
                        // If decompression throws, the file just decrypted is marked failed at
                        // stage 3. The same prep-size comparison then runs, and on a mismatch it
                        // overwrites the exception text.
                        if (!bBase) {
                            item.DECRYPT_FAILED = true;
                            item.Stage = 3;
                        }
                        else {
                            item.bsDECRYPT_FAILED = true;
                            item.bsStage = 3;
                        }
                        Manager.WriteLog("Excp(Decrypt_File_Normal-3) - " + ex.Message.ToString(), 0);

                        try {
                            Delimon.Win32.IO.FileInfo fi = new Delimon.Win32.IO.FileInfo(Source);
                            if (fi.Exists) {
                                long sz = fi.Length;
                                if (bBase) {
                                    if (sz != item.bsPrepSize) {
                                        Manager.WriteLog("Mismatch(Size) => (" + item.bsPrepSize + "; " + sz + ")", 0);
                                        item.Exception = "FileSize(prep) mismatch in server";
                                        return;
                                    }
                                }
                                else {
                                    if (sz != item.PrepSize) {
                                        Manager.WriteLog("Mismatch(Size) => (" + item.PrepSize + "; " + sz + ")", 0);
                                        item.Exception = "FileSize(prep) mismatch in server";
                                        return;
                                    }
                                }
                            }
                        }
                        catch {
                        }
                        #endregion
                    }
                }
                #endregion

            } catch (Exception ex) {
                #region Exception and Mimatch
                // Any exception not caught inside marks the selected file failed and stores the
                // message in Exception.
                if (!bBase) {
                    item.DECRYPT_FAILED = true;
                    item.Stage = 3;
                }
                else {
                    item.bsDECRYPT_FAILED = true;
                    item.bsStage = 3;
                }
                item.Exception = ex.Message.ToString();

                Manager.WriteLog("Excp(Decrypt_File_Normal-4) => (" + item.OrigName + ") - " + ex.Message.ToString(), 0);

                // The size check can replace the stored message with the mismatch text. If Source
                // was never assigned, or anything here throws, the error is ignored.
                try {
                    Delimon.Win32.IO.FileInfo fi = new Delimon.Win32.IO.FileInfo(Source);

                    if (fi.Exists) {
                        long sz = fi.Length;
                        if (bBase) {
                            if (sz != item.bsPrepSize) {
                                Manager.WriteLog("Mismatch(Size) => (" + item.bsPrepSize + "; " + sz + ")", 0);
                                item.Exception = "FileSize(prep) mismatch in server";
                                return;
                            }
                        }
                        else {
                            if (sz != item.PrepSize) {
                                Manager.WriteLog("Mismatch(Size) => (" + item.PrepSize + "; " + sz + ")", 0);
                                item.Exception = "FileSize(prep) mismatch in server";
                                return;
                            }
                        }
                    }
                }
                catch {
                }
                #endregion
            }
        }
    }
}
