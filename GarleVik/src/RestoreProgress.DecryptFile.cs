/*
 * Runs the per-item restore stages that follow a download: it decrypts a downloaded file into the
 * temp folder, then decompresses that temp file to its restore path. Each RestoreList item carries
 * two parallel field sets, plain fields for the file itself and bs-prefixed fields for its base
 * file, and a bBase flag picks which set a method reads and writes. Decrypt_File chooses a
 * decryption path from the item's encryption method, moves the stage to DECOMPRESSING (or to
 * FINISHED for EMUC copies) and removes the downloaded ".zqx" source. DecompressFile and
 * Decompress_File then pass the temp file to Decompress_Xceed and record the outcome. Split items
 * go to decrypt_Chunks or decompress_Chunks instead, sometimes on a new thread kept in thMain.
 * Counters.DecompressionInProgress and the lstDecompressed list are shared across calls, and the
 * list keeps a file from being decompressed twice.
 */
#pragma warning disable IDE1006 // Naming Styles
#pragma warning disable CA1861 // Avoid constant arrays as arguments
using RBSysLibNet82;
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Delimon.Win32.IO;
using Xceed.FileSystem;
using Xceed.Zip;

namespace GarleVik
{
    public partial class RestoreProgress : Form
    {
        // ------------------- FILE DECRYPTION Method -----------------------

        private void Decrypt_File(RestoreList item, bool bBase)
        {
            // Decrypts one item, or its base file when bBase is true, into Preferences.TempPath
            // under the store name. The result is reported only through the item's stage,
            // SubStatus and DECRYPT_FAILED fields, since the method returns nothing. Split items
            // are handed to decrypt_Chunks and the method returns at once. Any exception is caught
            // at the end and marks the chosen side failed.
            int i = 0;
            // iTry counts retries of the whole decryption. With the check at the end of the loop,
            // a file gets at most three attempts, with iTry at 0, 1 and 2.
            int iTry = 0;
            // Holds the RBCore.EncryptionMethod value as an int, taken from EncryptMethod or
            // bsEncryptMethod. The completion code after the loop reads it again to decide between
            // the copy and decrypt outcomes.
            int iEncryptMethod = 0;

            long lngCatID = 0L;
            string sCatID = "";
            string sOrigSize = "";
            string sEncFilename = "";
            string sFilename = "";
            string sDecFilename = "";
            string sEncAttributes = "";
            string strErrMsg = "";
            string sHKEY_VALUE = "";
            bool bSplit = false;

            try
            {
                Manager.WriteLog("Decrypt_File() => " + item.CatID + " => " + bBase.ToString());

                // ---------------------------------------------
                // Base File Decryption
                // ---------------------------------------------
                if (Filters.USE_MULTICORE)
                {
                    // With multicore on, a patch item (Patch == 1) whose own stage is already
                    // DECOMPRESSING or later, while its base file is still at DOWNLOADING, is
                    // switched to its base file whatever bBase the caller passed.
                    if (item.Patch == 1 && item.bsStage == (int)mdlRestore.STAGE.DOWNLOADING && !(item.Stage < (int)mdlRestore.STAGE.DECOMPRESSING))
                    {
                        bBase = true;
                        Manager.WriteLog("DECRYPTING BASE-FILE : " + item.bsCatID);
                    }
                }

                // From here on bBase decides which field set is used: the plain fields for the
                // file, the bs-prefixed ones for its base file.
                if (!bBase)
                {
                    lngCatID = item.CatID;
                    bSplit = item.Split;
                    item.Stage = (int)mdlRestore.STAGE.DECRYPTING;
                }
                else
                {
                    lngCatID = item.bsCatID;
                    bSplit = item.bsSplit;
                    item.bsStage = (int)mdlRestore.STAGE.DECRYPTING;
                }
                // ---------------------------------------------

                Manager.WriteLog("DCRP => (" + lngCatID + ") => " + item.OrigName);
                // An empty temp path falls back to a fixed folder. The fallback is written back to
                // the setting, so later calls and the decompress methods build the same paths.
                if (string.IsNullOrEmpty(Preferences.TempPath))
                    Preferences.TempPath = @"C:\Temp\Evvanex\";

                show_Filename_InProgress("DCRP: " + item.OrigName);
                Manager.WriteLog("Split(DCRP) => " + bSplit.ToString(), 3);
                // ---------------------------------------------------------------

                if (bSplit)
                {
                    // ==============================================================
                    // Multi-thread the chunked file decryption
                    // ==============================================================
                    if (!Manager.RUN_Via_SourceCode)
                    {
                        // The thread runs decrypt_Chunks with the captured lngCatID and bBase, and
                        // this method returns without waiting for it. thMain is a shared field, so
                        // a later split item replaces the reference.
                        thMain = new Thread(() => decrypt_Chunks(lngCatID, bBase), Filters.MAX_STACK_SIZE);
                        thMain.Priority = ThreadPriority.Normal;
                        thMain.Start();
                    }
                    else { decrypt_Chunks(lngCatID, bBase); } // CHUNKED
                    // ==============================================================
                    return;
                }

                // bDecrypted is set only when the output file exists after an attempt. It decides
                // between the failure cleanup and the success path after the loop.
                bool bDecrypted = false;
                while (true)
                {
                    // Every pass reloads paths, keys and flags from the item. A password flag set
                    // by one attempt is therefore picked up by the next.
                    if (!bBase)
                    {
                        lngCatID = item.CatID;
                        // Builds a log prefix such as "(42) " for CatID 42, or "P(42) " for a
                        // Patch 2 item.
                        sCatID = "(" + lngCatID + ") ";

                        if (item.Patch == 2) sCatID = "P(" + lngCatID + ") ";
                        sOrigSize = "(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ") ";
                        sEncFilename = item.DCRP_SOURCE;
                        // The decrypted output goes to TempPath plus the store name. It is also
                        // saved in DCMP_SOURCE, which the decompress methods read as their input.
                        sFilename = Preferences.TempPath + item.StoreName;
                        item.DCMP_SOURCE = sFilename;
                        sDecFilename = item.DCMP_SOURCE;
                        bSplit = item.Split;

                        iEncryptMethod = item.EncryptMethod;
                        sEncAttributes = item.Attributes;
                        sHKEY_VALUE = item.HKEY_VALUE;

                        // bLoadCustom selects localized text from langfile. EMUC items are
                        // described as a copy, because they are not decrypted.
                        if (bLoadCustom)
                        {
                            if (iEncryptMethod != (int)RBCore.EncryptionMethod.EMUC)
                            {
                                item.SubStatus = getcultureText(langfile, "GarleVik", "statusMSG20", "Decrypting file") + "(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")...";
                            }
                            else item.SubStatus = getcultureText(langfile, "GarleVik", "statusMSG21", "Copying file") + "(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")...";
                        }
                        else
                        {
                            if (iEncryptMethod != (int)RBCore.EncryptionMethod.EMUC)
                            {
                                item.SubStatus = "Decrypting file(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")...";
                            }
                            else item.SubStatus = "Copying file(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")...";
                        }
                    }
                    else
                    {
                        lngCatID = item.bsCatID;
                        // The base-file log prefix shows both ids, for example "(42)(B)(17) " for
                        // item 42 with base file 17.
                        sCatID = "(" + item.CatID + ")(B)(" + lngCatID + ") ";
                        sOrigSize = "(" + SizeSuffix(Convert.ToInt64(item.bsOrigSize)) + ") ";
                        sEncFilename = item.bsDCRP_SOURCE;
                        sFilename = Preferences.TempPath + item.bsStoreName;
                        item.bsDCMP_SOURCE = sFilename;
                        sDecFilename = item.bsDCMP_SOURCE;
                        bSplit = item.bsSplit;

                        iEncryptMethod = item.bsEncryptMethod;
                        sEncAttributes = item.bsAttributes;
                        sHKEY_VALUE = item.bsHKEY_VALUE;

                        if (bLoadCustom)
                        {
                            if (iEncryptMethod != (int)RBCore.EncryptionMethod.EMUC)
                            {
                                item.SubStatus = getcultureText(langfile, "GarleVik", "statusMSG20", "Decrypting file") + "(" + SizeSuffix(Convert.ToInt64(item.bsOrigSize)) + ")...";
                            }
                            else item.SubStatus = getcultureText(langfile, "GarleVik", "statusMSG21", "Copying file") + "(" + SizeSuffix(Convert.ToInt64(item.bsOrigSize)) + ")...";
                        }
                        else
                        {
                            if (iEncryptMethod != (int)RBCore.EncryptionMethod.EMUC)
                            {
                                item.SubStatus = "Decrypting file(" + SizeSuffix(Convert.ToInt64(item.bsOrigSize)) + ")...";
                            }
                            else item.SubStatus = "Copying file(" + SizeSuffix(Convert.ToInt64(item.bsOrigSize)) + ")...";
                        }
                    }

                    // --------------------------------------------------
                    // Decrypt
                    // --------------------------------------------------
                    AddStatus(item.SubStatus);
                    Manager.WriteLog("DCRP-SOURCE => " + sCatID + sEncFilename, 3);
                    Manager.WriteLog("DCRP-DEST   => " + sCatID + sDecFilename, 3);

                    // Any old output file is removed first, so the File.Exists checks below only
                    // see output from this attempt. A failed delete is ignored.
                    try
                    {
                        if (File.Exists(sDecFilename))
                        {
                            Manager.WriteLog("DELE -  " + sDecFilename);
                            File.Delete(sDecFilename);
                        }
                    }
                    catch
                    {
                    }

                    cCryptoSys cCrypto = new cCryptoSys();

                    // Enum.GetName returns null for a value outside the enum, and the
                    // concatenation then logs it as empty text.
                    Manager.WriteLog("Encryption Method : " + Enum.GetName(typeof(RBCore.EncryptionMethod), iEncryptMethod), 3);
                    switch (iEncryptMethod)
                    {
                        // EM0 tries up to three keys in turn, where a return of 0 means success.
                        // The first key is HKEY_VALUE when either password flag is set, whatever
                        // bBase is, and Attributes otherwise. The second is HKEY_VALUE and the
                        // third an empty key.
                        case (int)RBCore.EncryptionMethod.EM0:
                            {
                                if (item.InvalidDecryptionPasswordException || item.bsInvalidDecryptionPasswordException)
                                {
                                    i = cCrypto.DecryptFile(sEncFilename, sDecFilename, sHKEY_VALUE, ref strErrMsg);
                                }
                                else i = cCrypto.DecryptFile(sEncFilename, sDecFilename, sEncAttributes, ref strErrMsg);
                                // When HKEY_VALUE works after the first key failed, the flag of
                                // the chosen side is set. Later attempts and later calls then
                                // start with HKEY_VALUE.
                                if (i != 0)
                                {
                                    Manager.WriteLog("DecryptStatus(1) => " + sCatID + i);
                                    i = cCrypto.DecryptFile(sEncFilename, sDecFilename, sHKEY_VALUE, ref strErrMsg);
                                    if (i == 0)
                                    {
                                        if (bBase) { item.bsInvalidDecryptionPasswordException = true; }
                                        else { item.InvalidDecryptionPasswordException = true; }
                                    }
                                }
                                if (i != 0)
                                {
                                    Manager.WriteLog("DecryptStatus(2) => " + sCatID + i);
                                    i = cCrypto.DecryptFile(sEncFilename, sDecFilename, "", ref strErrMsg);
                                }
                                // Both a 0 result and an existing output file are needed before
                                // the stage moves to DECOMPRESSING.
                                if (i == 0) { if (File.Exists(sDecFilename)) { if (bLoadCustom) { item.SubStatus = getcultureText(langfile, "GarleVik", "statusMSG22", "Decryption Completed"); } else item.SubStatus = "Decryption Completed"; if (!bBase) { item.Stage = (int)mdlRestore.STAGE.DECOMPRESSING; } else item.bsStage = (int)mdlRestore.STAGE.DECOMPRESSING; } }
                                // -------------------------------------------------------------
                                break;
                            }

                        // EMUC files are copied straight to the final restore path from
                        // set_Dest_Path, skipping the temp folder and decompression. On success
                        // the side gets DCMP_STATUS COMPLETED and stage FINISHED.
                        case (int)RBCore.EncryptionMethod.EMUC:
                            {
                                string sDestPath = set_Dest_Path(item, bBase);
                                Manager.WriteLog("sDestPath - " + sDestPath);

                                // If the directory check fails, nothing is copied. The existence
                                // check after the switch then fails and the attempt is repeated.
                                if (check_Directory_Exist(Path.GetDirectoryName(sDestPath)))
                                {
                                    // A copy exception is not caught inside the loop. It reaches
                                    // the outer catch, which ends all attempts and marks the side
                                    // failed.
                                    File.Copy(sEncFilename, sDestPath, true);
                                    // Pointing sDecFilename at the destination makes the existence
                                    // check after the switch, and the source cleanup at the end,
                                    // look at the copied file.
                                    sDecFilename = sDestPath;

                                    if (File.Exists(sDestPath))
                                    {
                                        item.SubStatus = "File Copied";
                                        if (!bBase)
                                        {
                                            item.DCMP_DEST = sDestPath;
                                            item.DCMP_STATUS = (int)mdlRestore.STATUS.COMPLETED;
                                            item.Stage = (int)mdlRestore.STAGE.FINISHED;
                                        }
                                        else
                                        {
                                            item.bsDCMP_DEST = sDestPath;
                                            item.bsDCMP_STATUS = (int)mdlRestore.STATUS.COMPLETED;
                                            item.bsStage = (int)mdlRestore.STAGE.FINISHED;
                                        }
                                    }
                                }
                                else Manager.WriteLog("Directory not exist - " + sDestPath, 1);
                                // -------------------------------------------------------------
                                break;
                            }

                        // MYENC goes through DecryptFile_XceedAES, which extracts a
                        // password-protected zip. Either an existing output file or a 0 result
                        // counts as success.
                        case (int)RBCore.EncryptionMethod.MYENC:
                            {
                                Manager.WriteLog("sHKEY_VALUE => ***" + i);
                                Manager.WriteLog("sAttributes => ***" + i);

                                if (item.InvalidDecryptionPasswordException || item.bsInvalidDecryptionPasswordException)
                                {
                                    i = DecryptFile_XceedAES(sEncFilename, sDecFilename, sHKEY_VALUE, sCatID);
                                }
                                else i = DecryptFile_XceedAES(sEncFilename, sDecFilename, sEncAttributes, sCatID);
                                // The first key follows the same flag rule as EM0. If it fails, a
                                // second try below uses HKEY_VALUE.
                                if (File.Exists(sDecFilename) || i == 0)
                                {
                                    if (bLoadCustom) { item.SubStatus = getcultureText(langfile, "GarleVik", "statusMSG22", "Decryption Completed"); } else item.SubStatus = "Decryption Completed";

                                    if (!bBase) { item.Stage = (int)mdlRestore.STAGE.DECOMPRESSING; } else item.bsStage = (int)mdlRestore.STAGE.DECOMPRESSING;
                                }
                                else
                                {
                                    Manager.WriteLog("DecryptStatus => " + sCatID + i, 3);
                                    // When HKEY_VALUE succeeds, the flag of the chosen side is
                                    // set, so later calls begin with that key.
                                    i = DecryptFile_XceedAES(sEncFilename, sDecFilename, sHKEY_VALUE, sCatID);
                                    if (File.Exists(sDecFilename) || i == 0)
                                    {
                                        if (bBase) { item.bsInvalidDecryptionPasswordException = true; }
                                        else { item.InvalidDecryptionPasswordException = true; }
                                        if (bLoadCustom) { item.SubStatus = getcultureText(langfile, "GarleVik", "statusMSG22", "Decryption Completed"); } else item.SubStatus = "Decryption Completed";

                                        if (!bBase) { item.Stage = (int)mdlRestore.STAGE.DECOMPRESSING; } else item.bsStage = (int)mdlRestore.STAGE.DECOMPRESSING;
                                    }
                                    else Manager.WriteLog("File not exist(DECRYPTED) => " + sCatID + sDecFilename, 3);
                                }
                                break;
                            }

                        // MYENC2 copies the downloaded file unchanged to the temp output. It then
                        // goes on to decompression like a decrypted file.
                        case (int)RBCore.EncryptionMethod.MYENC2:
                            {
                                // File.Copy with overwrite true replaces any existing output. A
                                // copy exception ends all attempts through the outer catch.
                                File.Copy(sEncFilename, sDecFilename, true);
                                if (File.Exists(sDecFilename))
                                {
                                    item.SubStatus = "File Copied";
                                    if (!bBase) item.Stage = (int)mdlRestore.STAGE.DECOMPRESSING; else item.bsStage = (int)mdlRestore.STAGE.DECOMPRESSING;
                                }
                                break;
                            }

                        // Every other method value maps to a cCryptoSys block cipher number by
                        // subtracting 2, so method 5 gives cipher 3.
                        default:
                            {
                                short snBlockCipher;
                                bool bDecryptStatus = false; bool bDummy = false;

                                cCrypto = new cCryptoSys();
                                // Convert.ToInt16 throws OverflowException if the difference falls
                                // outside the short range. The outer catch then marks the item
                                // failed.
                                snBlockCipher = Convert.ToInt16(iEncryptMethod - 2);

                                string sKey = sEncAttributes;
                                // The Attributes value is hex-encoded before use as a key, while
                                // the HKEY_VALUE calls below pass their value as stored.
                                string sHexKey = cCrypto.StringToHex(ref sKey);
                                string sEFilename = sEncFilename;
                                string sDFilename = sDecFilename;

                                Manager.WriteLog("iEncMethod : " + iEncryptMethod);
                                Manager.WriteLog("sEncMethod : " + snBlockCipher);
                                Manager.WriteLog("sKey : ***", 5);
                                Manager.WriteLog("sTempKey : ***", 4);
                                Manager.WriteLog("bDummy : " + bDummy.ToString());

                                // In this branch bDecryptStatus true means the attempt failed, as
                                // the checks below read it: true leads to the next key, and false
                                // leads to the completed path.
                                if (item.InvalidDecryptionPasswordException || item.bsInvalidDecryptionPasswordException)
                                {
                                    string sNewKey = sHKEY_VALUE;
                                    Manager.WriteLog("sNewKey(N) - ***", 4);

                                    cCryptoSys cCrypto2 = new cCryptoSys();
                                    // This call uses the stored key of the part being decrypted.
                                    bDecryptStatus = cCrypto2.DecryptFile(ref snBlockCipher, ref sEFilename, ref sDFilename, ref bDummy, ref sNewKey, ref bDummy);
                                    Manager.WriteLog("bDecryptStatus(2.1) : " + bDecryptStatus.ToString());
                                }
                                else bDecryptStatus = cCrypto.DecryptFile(ref snBlockCipher, ref sEFilename, ref sDFilename, ref bDummy, ref sHexKey, ref bDummy);
                                Manager.WriteLog("bDecryptStatus(1) : " + bDecryptStatus.ToString());

                                // On failure the second try uses HKEY_VALUE, reloaded from the
                                // field of the chosen side.
                                if (bDecryptStatus)
                                {
                                    if (!bBase) sHKEY_VALUE = item.HKEY_VALUE; else sHKEY_VALUE = item.bsHKEY_VALUE;
                                    Manager.WriteLog("sNewKey(N) - ***", 4);

                                    cCryptoSys cCrypto3 = new cCryptoSys();
                                    bDecryptStatus = cCrypto3.DecryptFile(ref snBlockCipher, ref sEFilename, ref sDFilename, ref bDummy, ref sHKEY_VALUE, ref bDummy);
                                    Manager.WriteLog("bDecryptStatus(2) : " + bDecryptStatus.ToString());

                                    // The flag is set only when the stored-key attempt worked.
                                    if (!bDecryptStatus) { if (bBase) item.bsInvalidDecryptionPasswordException = true; else item.InvalidDecryptionPasswordException = true; }
                                }
                                // The last try uses an empty key. If that succeeds, the key string
                                // as it stands after the call is stored back in Attributes or
                                // bsAttributes.
                                if (bDecryptStatus)
                                {
                                    sHexKey = "";
                                    bDecryptStatus = cCrypto.DecryptFile(ref snBlockCipher, ref sEFilename, ref sDFilename, ref bDummy, ref sHexKey, ref bDummy);
                                    Manager.WriteLog("bDecryptStatus(3) : " + bDecryptStatus.ToString());
                                    if (!bDecryptStatus) { if (!bBase) item.Attributes = sHexKey; else item.bsAttributes = sHexKey; }
                                }
                                // Success needs both a false status and an existing output file
                                // before the stage moves to DECOMPRESSING.
                                if (!bDecryptStatus) { if (File.Exists(sDecFilename)) { if (bLoadCustom) { item.SubStatus = getcultureText(langfile, "GarleVik", "statusMSG22", "Decryption Completed"); } else item.SubStatus = "Decryption Completed"; if (!bBase) { item.Stage = (int)mdlRestore.STAGE.DECOMPRESSING; } else item.bsStage = (int)mdlRestore.STAGE.DECOMPRESSING; } else Manager.WriteLog("File not exist => " + sCatID + sDecFilename, 0); }
                                // -------------------------------------------------------------
                                break;
                            }
                    }

                    // The output file's existence decides whether the attempt counts, not the
                    // method's own status. For EMUC the file checked is the destination copy.
                    if (File.Exists(sDecFilename))
                    {
                        bDecrypted = true;
                        break;
                    }
                    // After the third failed attempt the loop stops, leaving bDecrypted false.
                    if (iTry == 2) break;
                    Manager.WriteLog("RETRY(DECRYPT) => " + sCatID + item.OrigName, 0);
                    iTry = iTry + 1;
                }

                // On final failure the side is marked DECRYPT_FAILED and left at DECRYPTING. The
                // downloaded source is deleted when its name ends in ".zqx", so that file is gone
                // for any later attempt.
                if (!bDecrypted)
                {
                    Manager.WriteLog("FAILED(DECRYPT) => " + sCatID + item.OrigName + " => SN: " + item.StoreName, 0);

                    if (!bBase) { item.DECRYPT_FAILED = true; item.Stage = (int)mdlRestore.STAGE.DECRYPTING; }
                    else { item.bsDECRYPT_FAILED = true; item.bsStage = (int)mdlRestore.STAGE.DECRYPTING; }

                    string sDecrFilename = item.DCRP_SOURCE;
                    if (bBase) sDecrFilename = item.bsDCRP_SOURCE;
                    if (File.Exists(sDecrFilename))
                    {
                        try
                        {
                            if (sDecrFilename.EndsWith(".zqx")) { Manager.WriteLog("DELETING : " + sDecrFilename); File.Delete(sDecrFilename); }
                        }
                        catch
                        {
                        }
                    }
                    return;
                }
                // Ended - Decrypt
                // --------------------


                // --------------------
                // Completed
                if (!bBase) { if (iEncryptMethod != (int)RBCore.EncryptionMethod.EMUC) { item.DECRYPT_FAILED = false; item.Stage = (int)mdlRestore.STAGE.DECOMPRESSING; } }
                else { if (iEncryptMethod != (int)RBCore.EncryptionMethod.EMUC) { item.bsDECRYPT_FAILED = false; item.bsStage = (int)mdlRestore.STAGE.DECOMPRESSING; } }

                // The EMUC stage was set to FINISHED in the switch, and the block above does not
                // move it back. EMUC and MYENC2 are logged as copies, all other methods as
                // decryptions.
                if (iEncryptMethod == (int)RBCore.EncryptionMethod.EMUC || iEncryptMethod == (int)RBCore.EncryptionMethod.MYENC2) Manager.WriteLog("COPIED       : " + item.OrigName + " => " + sCatID, 0);
                else Manager.WriteLog("DECRYPTED    : " + item.OrigName + " => " + sCatID, 0);
                // --------------------

                // --------------------
                // Delete downloaded file
                // --------------------
                int iSlock = 0;
                // Removes the downloaded source only while both the output and the source exist.
                // Only names ending in ".zqx" are deleted, and the loop ends either way.
                while (true)
                {
                    if (!File.Exists(sDecFilename)) break;
                    string sDecrFilename2 = item.DCRP_SOURCE;
                    if (bBase) sDecrFilename2 = item.bsDCRP_SOURCE;
                    if (!File.Exists(sDecrFilename2)) break;
                    try
                    {
                        if (sDecrFilename2.EndsWith(".zqx")) { File.Delete(sDecrFilename2); Manager.WriteLog("Deleted Downloaded File : " + sDecrFilename2); }
                        break;
                    }
                    catch (Exception exx)
                    {
                        // A sharing violation, matched by its message text, is retried up to three
                        // times with a 5 second wait each time, giving at most four delete
                        // attempts. Any other error is logged and ends the loop.
                        if (exx.Message.ToString().Contains("The process cannot access the file because it is being used by another process"))
                        {
                            if (iSlock < 3)
                            {
                                iSlock = iSlock + 1;
                                Do_While_Delay(5000);
                                continue;
                            }
                            else Manager.WriteLog("Excp(Decrypt_File-1) => Delete sSource - " + exx.Message.ToString(), 0);
                        }
                        else
                        {
                            Manager.WriteLog("Excp(Decrypt_File-2) => Delete sSource - " + exx.Message.ToString(), 0);
                        }
                        break;
                    }
                }
                // --------------------
            }
            catch (Exception ex)
            {
                // Any exception above marks the chosen side failed at DECRYPTING and keeps the
                // message in item.Exception.
                if (!bBase) { item.DECRYPT_FAILED = true; item.Stage = (int)mdlRestore.STAGE.DECRYPTING; }
                else { item.bsDECRYPT_FAILED = true; item.bsStage = (int)mdlRestore.STAGE.DECRYPTING; }

                item.Exception = ex.Message.ToString();
                Manager.WriteLog("Excp(Decrypt_File) => (" + item.OrigName + ") - " + ex.Message.ToString(), 0);
            }
        }

        /// <summary>
        /// Single-attempt form of DecryptFile_XceedAES. It opens sDecryptSource as a zip archive
        /// with sKey as the default password and extracts it into the directory of
        /// sDecompressSource. It returns 0 on success, and 1 on a missing source or any exception.
        /// </summary>
        private int DecryptFile_XceedAES_OLD(string sDecryptSource, string sDecompressSource, string sKey, string sCatID = "")
        {
            try
            {
                Manager.WriteLog("Calling DecryptFile_XceedAES()");
                Manager.WriteLog("Source : " + sDecryptSource);
                Manager.WriteLog("Dest   : " + sDecompressSource);

                AbstractFile ZipFile = new DiskFile(sDecryptSource);
                // A missing archive returns 1 before any extraction.
                if (!ZipFile.Exists)
                {
                    Manager.WriteLog("ZipFile Not Exists, FileName : " + sDecryptSource, 0);
                    return 1;
                }

                // --------------------------------------
                string sDestDir = Path.GetDirectoryName(sDecompressSource);
                // Only the directory part of sDecompressSource is used. The extracted files take
                // the names stored inside the archive.
                AbstractFolder DestFolder = new DiskFolder(sDestDir);
                // --------------------------------------

                Manager.WriteLog("DFX - " + sDestDir);

                ZipArchive oArchive = new ZipArchive(ZipFile);
                oArchive.DefaultDecryptionPassword = sKey;

                ZipEvents events = new ZipEvents();

                Manager.WriteLog("DFX - CopyFilesTo");
                // Extracts the archive's files into DestFolder with both flags true, passing the
                // archive itself as the user-data argument.
                oArchive.CopyFilesTo(events, oArchive, DestFolder, true, true);
                return 0;
            }
            catch (Exception ex)
            {
                // A password mismatch is logged in a short form. Every exception returns 1.
                if (ex.Message.ToString().Contains("The provided password does not match the verifier key."))
                {
                    Manager.WriteLog("Excp(DecryptFile_XceedAES) " + sCatID + " Password does not match.", 0);
                }
                else Manager.WriteLog("Excp(DecryptFile_XceedAES) " + sCatID + ex.Message.ToString(), 0);
                return 1;
            }
        }

        /// <summary>
        /// Extracts the zip archive sDecryptSource into the directory of sDecompressSource with
        /// sKey as password. It retries on a password mismatch or an authentication-value mismatch,
        /// and returns 0 on success or 1 otherwise. Decrypt_File also counts an existing output
        /// file as success when 1 comes back.
        /// </summary>
        private int DecryptFile_XceedAES(string sDecryptSource, string sDecompressSource, string sKey, string sCatID = "")
        {
            // i counts retries and is shared by both retryable errors. Together they allow at most
            // three retries, so four attempts in all. bretry stays true once set.
            string r = ""; bool bretry = false; int i = 0, iRet = 0;
            while (true)
            {
                try
                {
                    Manager.WriteLog("Calling DecryptFile_XceedAES(): " + i + " => " + sDecryptSource);
                    // Each pass DES-encrypts the current key through EncryptString. After a
                    // password mismatch the key is replaced by that result, and because bretry
                    // stays set, each later pass encrypts it again: retry 1 uses EncryptString(k),
                    // retry 2 EncryptString(EncryptString(k)). Partial output is deleted first.
                    r = EncryptString(sKey);
                    if (bretry) { sKey = r; if (System.IO.File.Exists(sDecompressSource)) { try { Manager.WriteLog("DELE -  " + sDecompressSource); System.IO.File.Delete(sDecompressSource); } catch (Exception) { } } }
                    Manager.WriteLog("Source : " + sDecryptSource);
                    Manager.WriteLog("Dest   : " + sDecompressSource);
                    Manager.WriteLog("Decrypt Key : ***", 4);

                    AbstractFile ZipFile = new DiskFile(sDecryptSource);
                    // A missing archive ends the loop at once with 1, without any retry.
                    if (!ZipFile.Exists)
                    {
                        Manager.WriteLog("ZipFile Not Exists, FileName : " + sDecryptSource, 0);
                        iRet = 1;
                        break;
                    }

                    // --------------------------------------
                    string sDestDir = Path.GetDirectoryName(sDecompressSource);
                    AbstractFolder DestFolder = new DiskFolder(sDestDir);
                    // --------------------------------------

                    Manager.WriteLog("DFX - " + sDestDir);

                    ZipArchive oArchive = new ZipArchive(ZipFile);
                    oArchive.DefaultDecryptionPassword = sKey;

                    ZipEvents events = new ZipEvents();

                    Manager.WriteLog("DFX - CopyFilesTo");
                    oArchive.CopyFilesTo(events, oArchive, DestFolder, true, true);
                    iRet = 0;
                }
                catch (Exception ex)
                {
                    Manager.WriteLog("Excp - " + sDecryptSource, 0);
                    // The retryable errors are recognised only by their message text. Each retry
                    // waits one second first.
                    if (ex.Message.ToString().Contains("The provided password does not match the verifier key."))
                    {
                        if (i < 3) { i = i + 1; Do_While_Delay(1000); bretry = true; Manager.WriteLog("Retry decrypt for 'password does not match the verifier key'", 0); continue; }
                        else Manager.WriteLog(sCatID + "Excp(DecryptFile_XceedAES-3) => Error: " + ex.Message.ToString(), 0);
                    }
                    else if (ex.Message.ToString().Contains("The calculated authentication value does not match the reported value."))
                    {
                        // An authentication mismatch is retried with the same key, unless a
                        // password retry already set bretry, in which case the key is encrypted
                        // once more.
                        if (i < 3) { i = i + 1; Do_While_Delay(1000); Manager.WriteLog("Retry(" + i + ") => The calculated authentication value does not match the reported value => " + sDecryptSource, 0); continue; }
                        else Manager.WriteLog("Excp(DecryptFile_XceedAES) " + sCatID + ex.Message.ToString(), 0);
                    }
                    else Manager.WriteLog("Excp(DecryptFile_XceedAES) " + sCatID + ex.Message.ToString(), 0);
                    // Any other exception, or a retryable one after three retries, returns 1.
                    iRet = 1;
                }
                // A successful pass reaches this break and ends the loop. Only the continue
                // statements in the catch block repeat it.
                break;
            }
            return iRet;
        }

        // Function to encrypt a string
        public static string EncryptString(string sIn)
        {
            // DES-encrypts a string through DESBytes.clsDESBytesClass. An empty input returns an
            // empty string without calling the encryptor. An exception is logged without the input
            // and also yields an empty string. DecryptFile_XceedAES uses the result as a
            // replacement password.
            string EncryptString = string.Empty; DESBytes.clsDESBytesClass objDESBYTES = new DESBytes.clsDESBytesClass();
            try
            {
                try
                {
                    if (sIn == "") EncryptString = ""; else EncryptString = objDESBYTES.EncryptBYTES(ref sIn);
                }
                catch (Exception exc)
                {
                    string str = "Excp(EncryptString()). Ex. : " + exc.Message.ToString();
                    Manager.WriteLog(str, 0);
                    Manager.WriteLog("EncryptString() => sIn : ***", 0);
                }
            }
            finally { }
            return EncryptString;
        }

        // --------------------------- DECOMPRESS Method -----------------------

        private void DecompressFile(long lngCatID)
        {
            // Decompresses the temp file of the non-base item with this CatID to its restore path.
            // It takes the first matching item not marked DECOMPESS_FAILED, skips it if
            // lstDecompressed already holds it, and sends split items to decompress_Chunks; other
            // items go to Decompress_Xceed with an RBSysLib fallback. bRBSSuccess records a
            // fallback success, which counts even when DCMP_STATUS is not COMPLETED.
            bool bRBSSuccess = false;

            try
            {
                // Set at once. The early returns and the failure branch below clear it again.
                Counters.DecompressionInProgress = true;

                Manager.WriteLog("=> DecompressFile() => " + lngCatID);
                // Items that already failed decompression are skipped. When nothing matches, the
                // method clears DecompressionInProgress and returns.
                RestoreList DCompItem = (cRestoreList.Where(obj => obj.CatID.Equals(lngCatID) && !obj.DECOMPESS_FAILED)).FirstOrDefault();
                if (DCompItem == null)
                {
                    Counters.DecompressionInProgress = false;
                    return;
                }

                try
                {
                    // lstDecompressed holds CatID and file-name pairs. A pair already present
                    // means another call has taken this file, so this one returns. An exception
                    // here is swallowed and processing goes on.
                    if (!lstDecompressed.Any(x => x.CatID.Equals(lngCatID) && x.Filename.Equals(DCompItem.OrigName))) lstDecompressed.Add(new FinalList(lngCatID, DCompItem.OrigName));
                    else
                    {
                        Counters.DecompressionInProgress = false;
                        return;
                    }
                }
                catch
                {
                }
                // ---------------------------------------------------------

                if (DCompItem.Split)
                {
                    // ==============================================================
                    // Multi-thread the chunked file decompression
                    // ==============================================================
                    if (!Manager.RUN_Via_SourceCode)
                    {
                        // Only the threaded path marks the stage DECOMPRESSING_CHUNKS before
                        // starting. The inline path calls decompress_Chunks directly.
                        DCompItem.Stage = (int)mdlRestore.STAGE.DECOMPRESSING_CHUNKS;
                        thMain = new Thread(() => decompress_Chunks(lngCatID, false), Filters.MAX_STACK_SIZE);
                        thMain.Priority = ThreadPriority.Normal;
                        thMain.Start();
                    }
                    else
                    {
                        decompress_Chunks(lngCatID, false);
                    } // CHUNKED
                    // ==============================================================
                }
                else
                {
                    Manager.WriteLog("Calling DecompressFile() - " + DCompItem.OrigName);

                    if (string.IsNullOrEmpty(Preferences.TempPath))
                        Preferences.TempPath = @"C:\Temp\Evvanex\";
                    // The source is rebuilt from TempPath and the store name, the same path
                    // Decrypt_File writes its output to.
                    DCompItem.DCMP_SOURCE = Preferences.TempPath + DCompItem.StoreName;

                    cCryptoSys cCrypto = new cCryptoSys();
                    // The downloaded encrypted file is removed here if it is still present and its
                    // name ends in ".zqx". A failed delete is ignored.
                    if (File.Exists(DCompItem.DCRP_SOURCE))
                    {
                        try
                        {
                            if (DCompItem.DCRP_SOURCE.EndsWith(".zqx")) { Manager.WriteLog("DELETING : " + DCompItem.DCRP_SOURCE); File.Delete(DCompItem.DCRP_SOURCE); }
                        }
                        catch
                        {
                        }
                    }

                    show_Filename_InProgress("DCMP: " + DCompItem.OrigName);
                    if (bLoadCustom) DCompItem.SubStatus = getcultureText(langfile, "GarleVik", "statusMSG25", "Decompressing file") + "(" + SizeSuffix(Convert.ToInt64(DCompItem.OrigSize)) + ")..."; else DCompItem.SubStatus = "Decompressing file(" + SizeSuffix(Convert.ToInt64(DCompItem.OrigSize)) + ")...";
                    AddStatus(DCompItem.SubStatus);

                    // set_Dest_Path with false builds the non-base restore path, which is kept in
                    // DCMP_DEST.
                    string sDestFilename = set_Dest_Path(DCompItem, false);
                    DCompItem.DCMP_DEST = sDestFilename;

                    Manager.WriteLog("DCMP SOURCE => " + DCompItem.DCMP_SOURCE, 3);
                    Manager.WriteLog("DCMP DEST   => " + DCompItem.DCMP_DEST, 3);
                    // With Most_Recent_Version set, an existing destination is deleted before
                    // decompressing, except for EMUC items.
                    if (File.Exists(DCompItem.DCMP_DEST) && Filters.Most_Recent_Version)
                    {
                        if (DCompItem.EncryptMethod != (int)RBCore.EncryptionMethod.EMUC)
                        {
                            Manager.WriteLog("DELE - " + DCompItem.DCMP_DEST);
                            File.Delete(DCompItem.DCMP_DEST);
                        }
                    }

                    // The Xceed result is stored straight into DCMP_STATUS and compared with
                    // mdlRestore.STATUS values below.
                    DCompItem.DCMP_STATUS = Decompress_Xceed(DCompItem, false);
                    // An UNKNOWN result from Xceed starts the RBSysLib fallback once per item,
                    // with CryptoSys_Status acting as a guard. A success there sets bRBSSuccess,
                    // and the result is then handled by the branches below.
                    if (DCompItem.DCMP_STATUS == (int)mdlRestore.STATUS.UNKNOWN)
                    {
                        try
                        {
                            if (string.IsNullOrEmpty(DCompItem.CryptoSys_Status))
                            {
                                Manager.WriteLog("Trying CryptoSys-2");
                                DCompItem.CryptoSys_Status = "InProgress";
                                if (Decompress_RBSysLib(DCompItem, false))
                                {
                                    bRBSSuccess = true;
                                    DCompItem.DCMP_STATUS = (int)mdlRestore.STATUS.COMPLETED;
                                }
                            }
                            else if (DCompItem.CryptoSys_Status == "InProgress")
                            {
                                // If another call already set InProgress, this waits in steps of 1
                                // second while the status reads InProgress.
                                do
                                {
                                    Do_While_Delay(1000);
                                } while (DCompItem.CryptoSys_Status == "InProgress");
                            }
                            else if (DCompItem.CryptoSys_Status == "Completed" && !DCompItem.DECOMPESS_FAILED)
                            {
                                // Decompress_Xceed already ran the fallback for this item, and it
                                // worked.
                                bRBSSuccess = true;
                            }
                        }
                        catch
                        {
                        }
                    }
                    // On success only the temp source is deleted, and the restored file stays at
                    // DCMP_DEST.
                    if (DCompItem.DCMP_STATUS == (int)mdlRestore.STATUS.COMPLETED || bRBSSuccess)
                    {
                        // Ignore, Proceed with the file
                        if (File.Exists(DCompItem.DCMP_SOURCE))
                        {
                            try
                            {
                                Manager.WriteLog("DELETING : " + DCompItem.DCMP_SOURCE);
                                File.Delete(DCompItem.DCMP_SOURCE);
                            }
                            catch
                            {
                            }
                        }
                    }
                    else
                    {
                        // FAILED

                        Counters.DecompressionInProgress = false;

                        // FILECORRUPT gets its own message in item.Exception. Other failures are
                        // only logged.
                        if (DCompItem.DCMP_STATUS == (int)mdlRestore.STATUS.FILECORRUPT)
                        {
                            DCompItem.Exception = "File may be corrupted";
                            Manager.WriteLog("FAILED(DECOMPRESS) => File may be corrupted : " + DCompItem.OrigName + " => SN: " + DCompItem.StoreName, 0);
                        }
                        else Manager.WriteLog("FAILED(DECOMPRESS) => " + DCompItem.OrigName + " => SN: " + DCompItem.StoreName, 0);
                        // The temp file is deleted on failure too, so no decrypted copy stays in
                        // the temp folder.
                        if (File.Exists(DCompItem.DCMP_SOURCE))
                        {
                            try
                            {
                                Manager.WriteLog("DELETING : " + DCompItem.DCMP_SOURCE);
                                File.Delete(DCompItem.DCMP_SOURCE);
                            }
                            catch
                            {
                            }
                        }

                        Manager.WriteLog("DECOMPESS_FAILED - " + lngCatID);
                        // DECOMPESS_FAILED also makes the lookup at the top skip this item on
                        // later calls.
                        DCompItem.DECOMPESS_FAILED = true;
                    }
                }
            }
            catch (StackOverflowException)
            {
                // Stack-overflow and out-of-memory exceptions call Force_Resume. Any other
                // exception is only logged.
                Manager.WriteLog("SOE(DcmF)");
                Force_Resume();
            }
            catch (OutOfMemoryException)
            {
                Manager.WriteLog("OME(DcmF)");
                Force_Resume();
            }
            catch (Exception exs)
            {
                Manager.WriteLog("Excp(DecompressFile) - " + exs.Message.ToString(), 0);
            }
        }

        void Decompress_File(RestoreList item, bool bBase)
        {
            // Decompresses the item, or its base file when bBase is true, from the temp folder to
            // its restore path via Decompress_Xceed. Unlike DecompressFile it works on the given
            // item and checks duplicates on CatID alone. It also runs split files inline, has no
            // fallback step of its own, and does not delete the temp file afterwards.
            short i = 0;

            try
            {
                Manager.WriteLog("Calling Decompress_File() - " + item.OrigName);
                show_Filename_InProgress("DCMP: " + item.OrigName);
                Counters.DecompressionInProgress = true;

                if (string.IsNullOrEmpty(Preferences.TempPath))
                    Preferences.TempPath = @"C:\Temp\Evvanex\";

                // -----------------------------------------
                // Base File Decompress
                // -----------------------------------------
                if (Filters.USE_MULTICORE)
                {
                    // With multicore on, a patch item (Patch == 1) whose own stage has reached
                    // FINISHED while its base file has not is switched to the base file.
                    if (item.Patch == 1 && item.bsStage < (int)mdlRestore.STAGE.FINISHED && !(item.Stage < (int)mdlRestore.STAGE.FINISHED))
                    {
                        bBase = true;
                    }
                }
                // -----------------------------------------

                long lngCatID = 0L;
                string sLogCatID = "";
                string sOrigSize = "";
                string sSourceFile = "";
                string sSourceFile2 = "";
                string sDestPath = "";
                string strStage = "";
                try
                {
                    // Duplicates are checked on CatID only. A repeat is recorded in
                    // lstDecompressed_Duplicate, and the method clears DecompressionInProgress and
                    // returns. An exception here is swallowed.
                    if (!lstDecompressed.Any(x => x.CatID.Equals(item.CatID))) lstDecompressed.Add(new FinalList(lngCatID, item.OrigName)); else
                    {
                        lstDecompressed_Duplicate.Add(new FinalList(lngCatID, item.OrigName));
                        Manager.WriteLog("=> Exist(lstDecompressed) => " + item.CatID + " => " + item.OrigName);
                        Counters.DecompressionInProgress = false;
                        return;
                    }
                }
                catch
                {
                }
                if (!bBase)
                {
                    // -----------
                    // Non-Base
                    // -----------
                    lngCatID = item.CatID;
                    strStage = "[S:" + item.Stage.ToString() + "]";
                    sLogCatID = "(" + lngCatID + ")";
                    if (item.Patch == 2) sLogCatID = "P(" + lngCatID + ")"; // Patch shows P(CatID)
                    sOrigSize = "(" + SizeSuffix(Convert.ToInt64(item.OrigSize)) + ")";
                    // The log id becomes, for example, "(42)=>[S:" plus the stage number, then
                    // "]=>" and the size text in parentheses.
                    sLogCatID = sLogCatID + "=>" + strStage + "=>" + sOrigSize;
                    // sSourceFile is the decrypted temp file and sSourceFile2 the downloaded
                    // encrypted file. An empty DCMP_SOURCE is rebuilt from TempPath and the store
                    // name and saved back.
                    sSourceFile = item.DCMP_SOURCE;
                    sSourceFile2 = item.DCRP_SOURCE;
                    if (string.IsNullOrEmpty(item.DCMP_SOURCE))
                    {
                        sSourceFile = Preferences.TempPath + item.StoreName;
                        item.DCMP_SOURCE = sSourceFile;
                    }
                    sDestPath = set_Dest_Path(item, false);
                    item.DCMP_DEST = sDestPath;
                }
                else
                {
                    // -----------
                    // Base
                    // -----------
                    lngCatID = item.bsCatID;
                    strStage = "[S:" + item.bsStage.ToString() + "]";
                    // The base-file log id shows both ids, for example "(42)(B)(17)" for item 42
                    // with base file 17.
                    sLogCatID = "(" + item.CatID + ")(B)(" + lngCatID + ")";
                    sOrigSize = "(" + SizeSuffix(Convert.ToInt64(item.bsOrigSize)) + ")";
                    sLogCatID = sLogCatID + "=>" + strStage + "=>" + sOrigSize;
                    sSourceFile = item.bsDCMP_SOURCE;
                    sSourceFile2 = item.bsDCRP_SOURCE;
                    if (string.IsNullOrEmpty(item.bsDCMP_SOURCE))
                    {
                        sSourceFile = Preferences.TempPath + item.bsStoreName;
                        item.bsDCMP_SOURCE = sSourceFile;
                    }
                    sDestPath = set_Dest_Path(item, true);
                    item.bsDCMP_DEST = sDestPath;
                }

                // The split flag comes from the chosen side. Split files are decompressed inline,
                // and Application.DoEvents then lets the form process pending messages before
                // returning.
                bool bSplit = item.Split;
                if (bBase) bSplit = item.bsSplit;
                Manager.WriteLog("bSplit(DF) : " + bSplit.ToString());
                if (bSplit)
                {
                    decompress_Chunks(lngCatID, bBase); // CHUNKED
                    Application.DoEvents();
                    return;
                }

                try
                {
                    // Removes the downloaded file before decompressing, and ignores any delete
                    // error.
                    if (File.Exists(sSourceFile2))
                    {
                        if (sSourceFile.EndsWith(".zqx")) { Manager.WriteLog("DELETING : " + sSourceFile2); File.Delete(sSourceFile2); }
                    }
                }
                catch
                {
                }

                try
                {
                    // As in DecompressFile, an existing destination is deleted under
                    // Most_Recent_Version unless the item's method is EMUC. Errors are ignored.
                    if (File.Exists(sDestPath) && Filters.Most_Recent_Version)
                    {
                        if (item.EncryptMethod != (int)RBCore.EncryptionMethod.EMUC)
                        {
                            Manager.WriteLog("DELE - " + sDestPath);
                            File.Delete(sDestPath);
                        }
                    }
                }
                catch
                {
                }

                if (bLoadCustom)
                {
                    // The status shows the size text built above, which is also appended to the
                    // log id.
                    item.SubStatus = getcultureText(langfile, "GarleVik", "statusMSG25", "Decompressing file") + " " + sOrigSize + "...";
                }
                else item.SubStatus = "Decompressing file " + sOrigSize + "...";
                AddStatus(item.SubStatus);
                Manager.WriteLog("DCMP SOURCE => " + sLogCatID + " => " + sSourceFile, 3);
                Manager.WriteLog("DCMP DEST   => " + sLogCatID + " => " + sDestPath, 3);

                // -------------------------------------
                // Decompress
                // -------------------------------------
                i = Decompress_Xceed(item, bBase);
            }
            catch (OutOfMemoryException)
            {
                // Out-of-memory calls Force_Resume. Any other exception is only logged, and the
                // item fields keep whatever was set before it.
                Manager.WriteLog("OME(Dcm-F)");
                Force_Resume();
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Decompress_File) - " + ex.Message.ToString(), 0);
            }
        }
    }
}
